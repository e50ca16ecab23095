/*
 * Pins the pure brush rules with fixed inputs: how many ground spots a brush of a given size and
 * shape covers and where they sit, the step between sizes, and how stamina, durability and
 * extra-spot charges trim or price a patch.
 */
using CyriBex.Farming;
using Xunit;

public class TerrainBrushRulesTests
{
    [Fact]
    public void Spots_LeanPositiveForEvenSizesAndDropCornersWhenRound()
    {
        // A size of 4 has no centre cell, so its 16 spots run from -1 to 2 on each axis: (2, 2) is
        // present, -2 never is, and the first spot is the origin.
        var four = TerrainBrushRules.Spots(4, false, 1f);
        Assert.Equal(16, four.Count);
        Assert.Equal((0f, 0f), (four[0].X, four[0].Z));
        Assert.Contains(four, spot => spot.X == 2f && spot.Z == 2f);
        Assert.DoesNotContain(four, spot => spot.X == -2f);
        // A round brush of 5 keeps 21 of the 25 square spots, the four corners removed.
        Assert.Equal(21, TerrainBrushRules.Spots(5, true, 1f).Count);
        Assert.Single(TerrainBrushRules.Spots(3, false, 0f));
        Assert.Equal(4f, TerrainBrushRules.Step(2f, true));
        Assert.Equal(0.5f, TerrainBrushRules.Step(0.1f, false));
    }

    [Fact]
    public void Costs_TrimThePatchToWhatStaminaAndWearCoverAndChargeOnlyExtraSpots()
    {
        Assert.Equal(5, TerrainBrushRules.StaminaSpots(9, 50f, 10f, 1f));
        Assert.Equal(9, TerrainBrushRules.StaminaSpots(9, 0f, 10f, 0f));
        Assert.Equal(3, TerrainBrushRules.DurabilitySpots(true, 9, 30f, 10f));
        Assert.Equal(9, TerrainBrushRules.DurabilitySpots(false, 9, 0f, 10f));
        Assert.Equal(2, TerrainBrushRules.ExtraSpots(3));
        Assert.Equal(10f, TerrainBrushRules.ChargeExtraDurability(30f, 10f, 2));
        // A NaN size falls back to 1.
        Assert.Equal(1, TerrainBrushRules.Size(float.NaN));
    }
}

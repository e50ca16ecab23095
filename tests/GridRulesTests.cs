/*
 * Checks the grid planting rules with plain values: the one-time default migration, the slope
 * check, which refusal a cell reports, how many cells can be paid for, snapping to the lattice,
 * and the snap points for vine pieces. Every call is static and needs no world.
 */
using System.Linq;
using CyriBex.Farming;
using Xunit;

public class GridRulesTests
{
    [Fact]
    public void MigrateDefault_TurnsOnlyAnUnmigratedOneByOneIntoFiveByFive()
    {
        // Migrate changes only a 1 by 1 grid whose migrated flag is false, and writes 5 by 5.
        Assert.True(GridDefaultRules.Migrate(false, 1, 1, out int r, out int c));
        Assert.Equal((5, 5), (r, c));
        // When the flag is set or the size differs, it returns false and passes the inputs through
        // unchanged.
        Assert.False(GridDefaultRules.Migrate(true, 1, 1, out r, out c));
        Assert.Equal((1, 1), (r, c));
        Assert.False(GridDefaultRules.Migrate(false, 3, 1, out r, out c));
        Assert.Equal((3, 1), (r, c));
    }

    [Fact]
    public void Tilted_RefusesGroundSteeperThanTheLimitOnlyWhenTheCheckIsOn()
    {
        // These arguments give a normal steep enough to count as tilted; the flat normal below
        // does not.
        float steep = GridFitRules.NormalY(1f, 0f, 0f, 0f, 0.5f);
        Assert.True(GridFitRules.Tilted(true, steep));
        Assert.False(GridFitRules.Tilted(false, steep));
        Assert.False(GridFitRules.Tilted(true, GridFitRules.NormalY(0f, 0f, 0f, 0f, 1f)));
    }

    [Fact]
    public void CellRefusal_ReportsTheFirstFailureInItsOrderAndTheGrowthMessage()
    {
        // The site is unhoed, 9 away, with a reach of 5, so it fails two checks at once.
        var site = new PlaceSite { CultivatedGroundOnly = true, HasGround = true, WardAccess = true, LimitReach = true, Distance = 9f, Reach = 5f };
        // Unhoed and out of reach: the ground is named first.
        Assert.Equal(PlantRefusal.NeedCultivated, PlantFitRules.Place(site));
        site.Cultivated = true;
        Assert.Equal(PlantRefusal.OutOfReach, PlantFitRules.Place(site));
        site.Distance = 5f;
        // Reach is strict: a distance equal to the reach of 5 is still out, and 4 is in.
        Assert.Equal(PlantRefusal.OutOfReach, PlantFitRules.Place(site));
        site.Distance = 4f;
        Assert.Equal(PlantRefusal.None, PlantFitRules.Place(site));
        // Covered ground refuses only pieces bound to the ground.
        Assert.Equal(PlantRefusal.None, PlantFitRules.Place(new PlaceSite { Covered = true, WardAccess = true }));
        // The site has both a roof and no grow space; NoSun is reported first.
        var grow = new GrowSite { HasGround = true, Biome = 1, PlantBiome = 1, Roof = true, GrowSpace = false };
        Assert.Equal(PlantRefusal.NoSun, PlantFitRules.Health(grow));
        Assert.Equal("$piece_plant_nosun", PlantFitRules.Message(PlantRefusal.NoSun));
        grow.Roof = false;
        Assert.Equal(PlantRefusal.NoGrowSpace, PlantFitRules.Health(grow));
        // A biome other than the plant's gives WitherBiome even under a roof, ahead of NoSun.
        Assert.Equal(PlantRefusal.WitherBiome, PlantFitRules.Health(new GrowSite { HasGround = true, Biome = 2, PlantBiome = 1, Roof = true }));
        Assert.True(PlantFitRules.Withers(PlantRefusal.WitherGround));
        Assert.False(PlantFitRules.Withers(PlantRefusal.NeedCultivated));
        // Cell reports the placement refusal ahead of the health refusal.
        Assert.Equal(PlantRefusal.Covered, PlantFitRules.Cell(PlantRefusal.Covered, PlantRefusal.NoSun, true, true));
        // With neither refusal, the false flag gives NoGrowSpace.
        Assert.Equal(PlantRefusal.NoGrowSpace, PlantFitRules.Cell(PlantRefusal.None, PlantRefusal.None, false, true));
    }

    [Fact]
    public void SeedCount_PaysTheCellsThatSeedsStaminaAndWearAllReach()
    {
        Assert.Equal(5, SeedRules.Sets(3, 8, 2));
        // With all zeros nothing limits the count, so Sets returns int.MaxValue.
        Assert.Equal(int.MaxValue, SeedRules.Sets(0, 0, 0));
        Assert.Equal(1, SeedRules.PlacementSets(25, 0));
        // PlacementSets gives 1 when its second value is 0, and that value otherwise.
        Assert.Equal(20, SeedRules.PlacementSets(25, 20));
        Assert.False(SeedRules.Enough(1, 2, 2, true));
        Assert.True(SeedRules.Proceeds(SeedRules.Ready));
        Assert.False(SeedRules.Proceeds(SeedRules.Waiting));
        Assert.Equal(5, PlantFitRules.StaminaCells(25, 50f, 10f, 5f, 2f, false));
        Assert.Equal(0, PlantFitRules.StaminaCells(25, 10f, 10f, 5f, 2f, false));
        Assert.Equal(20, PlantFitRules.Payable(25, false, 20, 100f, 0f, 0f, 1f, false, false, 0f, 0f));
        Assert.Equal(25, PlantFitRules.Payable(25, true, 0, 100f, 0f, 0f, 1f, false, false, 0f, 0f));
        Assert.Equal(4, PlantFitRules.Payable(25, true, 0, 100f, 0f, 0f, 1f, false, true, 10f, 3f));
        // A count of -1 gives 0 payable cells rather than a negative number.
        Assert.Equal(0, PlantFitRules.Payable(25, false, -1, 100f, 0f, 0f, 1f, false, false, 0f, 0f));
    }

    [Fact]
    public void Snapping_PutsAPointOnTheNearestCellOfTheLatticeAlongItsHeading()
    {
        // SnapAxis moves to the nearest point of offset plus whole spacings: 3.1 on 0, 2, 4 goes
        // to 4, and 2.9 on 1, 3, 5 goes to 3.
        Assert.Equal(4f, PlantingRules.SnapAxis(3.1f, 0f, 2f));
        Assert.Equal(3f, PlantingRules.SnapAxis(2.9f, 1f, 2f));
        // With heading (0, 1), the point (0.9, 3.2) lands on (0, 4).
        PlantingRules.Snap(0.9f, 3.2f, 0f, 0f, 0f, 1f, 2f, out float x, out float z);
        Assert.Equal(0f, x, 3);
        Assert.Equal(4f, z, 3);
        // A heading turned a quarter lays the rows across x.
        PlantingRules.Snap(3.2f, 0.9f, 0f, 0f, 1f, 0f, 2f, out x, out z);
        Assert.Equal(4f, x, 3);
        Assert.Equal(0f, z, 3);
        // SameSpacing accepts a 0.005 difference but treats two zero spacings as unequal.
        Assert.True(PlantingRules.SameSpacing(0.5f, 0.505f));
        Assert.False(PlantingRules.SameSpacing(0f, 0f));
    }

    [Fact]
    public void VineSnapPoints_SitAtTheBoxCentreAndFacesFallBackForAThinBoxAndGiveWayToOwnPoints()
    {
        // For the box x -1 to 1, y 0 to 2, z -0.1 to 0.1, the centre (0, 1, 0) comes first, then
        // the face centres in the order x, y, z.
        SnapPoint[] points = VineSnapRules.Points(false, true, -1f, 1f, 0f, 2f, -0.1f, 0.1f);
        Assert.Equal(new[] { (0f, 1f, 0f), (1f, 1f, 0f), (-1f, 1f, 0f), (0f, 2f, 0f), (0f, 0f, 0f), (0f, 1f, 0.1f), (0f, 1f, -0.1f) },
            points.Select(p => (p.X, p.Y, p.Z)));
        // A box 0.04 on each side places its first x face at 0.5, not at the box edge.
        Assert.Equal(0.5f, VineSnapRules.Points(false, true, 0f, 0.04f, 0f, 0.04f, 0f, 0.04f)[1].X);
        // When the first flag is true, no points are made at all.
        Assert.Empty(VineSnapRules.Points(true, true, -1f, 1f, 0f, 2f, -0.1f, 0.1f));
    }
}

/*
 * Checks area-harvest matching and the bookkeeping for pickup claims, using plain values.
 * Qualifies decides whether a nearby node joins a harvest started from a given prefab and style.
 * HarvestPickupRules matches each expected drop to a peer and token before a claim may take it,
 * and credits a Summary that settles after its window.
 */
using CyriBex.Farming;
using Xunit;

public class HarvestRulesTests
{
    [Fact]
    public void Qualifies_AllCropsWidensOnlyFromACropAndHivesMatchOnlyHives()
    {
        // The other node is a ready, planted turnip. It joins a carrot's harvest only under
        // AllCrops from a crop source.
        var other = new HarvestNode { Prefab = "Pickable_Turnip", Ready = true, Planted = true };
        Assert.False(AreaHarvestRules.Qualifies("Pickable_Carrot", false, true, HarvestStyle.SameKind, other));
        Assert.True(AreaHarvestRules.Qualifies("Pickable_Carrot", false, true, HarvestStyle.AllCrops, other));
        // A non-crop source does not widen to other kinds.
        Assert.False(AreaHarvestRules.Qualifies("Pickable_Mushroom", false, false, HarvestStyle.AllCrops, other));
        // A node that is not ready is refused, even under AllCrops.
        Assert.False(AreaHarvestRules.Qualifies("Pickable_Turnip", false, true, HarvestStyle.AllCrops, new HarvestNode { Prefab = "Pickable_Turnip", Ready = false }));
        Assert.False(AreaHarvestRules.Qualifies("Beehive", true, false, HarvestStyle.SameKind, other));
        // The text "all crops" does not parse as AllCrops and falls back to SameKind.
        Assert.Equal(HarvestStyle.SameKind, AreaHarvestRules.ParseStyle("all crops"));
    }

    [Fact]
    public void Claim_TakesEachDropOnceForTheRightPeerAndTokenAndCreditsTheSummary()
    {
        var rules = new HarvestPickupRules<int>();
        var summary = new AreaHarvestRules.Summary();
        Assert.True(rules.Expect(1, 7L, 3L, 0f, summary));
        // A second Expect for the same id with another token is refused.
        Assert.False(rules.Expect(1, 7L, 4L, 0f));
        // Claims with the wrong peer or the wrong token fail.
        Assert.False(rules.Claim(1, 8L, 100, 3L, 1f, "$item_carrot", 1));
        Assert.False(rules.Claim(1, 7L, 100, 4L, 1f, "$item_carrot", 1));
        Assert.True(rules.Claim(1, 7L, 100, 3L, 1f, "$item_carrot", 2));
        // The matching claim succeeds only once.
        Assert.False(rules.Claim(1, 7L, 100, 3L, 1f, "$item_carrot", 2));
        // A claim made at the Window age is refused.
        Assert.False(rules.Claim(1, 7L, 101, 3L, HarvestPickupRules<int>.Window, "$item_carrot", 1));
        summary.Seal();
        // After Seal, the summary settles only once Window has elapsed, listing the two credited
        // carrots as x2.
        Assert.False(summary.TrySettle(HarvestPickupRules<int>.Window - 1f, out _));
        Assert.True(summary.TrySettle(HarvestPickupRules<int>.Window, out string yields));
        Assert.Equal("$item_carrot x2", yields);
    }
}

/*
 * Checks three small rule sets with literal inputs: the cultivator's seed return percent and
 * counts, the growth time left and how it prints, and which picked remains the hoe's debris sweep
 * may clear.
 */
using CyriBex.Farming;
using Xunit;

public class PlantCareRulesTests
{
    [Fact]
    public void CultivatorReturn_ScalesByAFlooredPercentAndGivesUnplacedPlantsAThird()
    {
        // Percent floors 37.9 to 37 and treats NaN as 100.
        Assert.Equal(37, CultivatorReturnRules.Percent(37.9f));
        Assert.Equal(100, CultivatorReturnRules.Percent(float.NaN));
        // Count floors the share: 3 at 50 percent is 1.5, giving 1, and 1 at 99 percent gives 0.
        Assert.Equal(1, CultivatorReturnRules.Count(3, 50));
        Assert.Equal(0, CultivatorReturnRules.Count(1, 99));
        // For this case Preview returns a third, 9 to 3.
        Assert.Equal(3, CultivatorReturnRules.Preview(true, true, false, false, false, 9, 100));
        Assert.Equal(0, CultivatorReturnRules.Preview(true, true, false, true, true, 9, 100));
        Assert.False(CultivatorReturnRules.Lend(true, false, true));
    }

    [Fact]
    public void GrowthTimes_CountDownFromTheTotalAndPrintFromDaysToSeconds()
    {
        // Remaining is total minus elapsed and may go negative; a negative elapsed counts as none,
        // leaving the full 60.
        Assert.Equal(-15d, GrowthRules.Remaining(60d, 75d));
        Assert.Equal(60d, GrowthRules.Remaining(60d, -5d));
        Assert.True(double.IsNaN(GrowthRules.Remaining(double.NaN, 1d)));
        Assert.Equal("1h 1m 1s", GrowthRules.Format(3661d));
        // 4777200 s is 55 days (4752000) plus 7 hours (25200); the smaller units are dropped.
        Assert.Equal("55d 7h", GrowthRules.Format(4777200d));
        // A negative time prints as 0s.
        Assert.Equal("0s", GrowthRules.Format(-1d));
        Assert.False(GrowthRules.Settled(9.9d));
    }

    [Fact]
    public void DebrisClear_TakesOnlyPickedRemainsThatDoNotRegrowWithinACappedRadius()
    {
        Assert.True(DebrisClearRules.IsRemains(true, 0f));
        Assert.False(DebrisClearRules.IsRemains(true, 30f));
        Assert.False(DebrisClearRules.IsRemains(false, 0f));
        // SweepRadius caps 12 at 10 and turns NaN into 0.
        Assert.Equal(10f, DebrisClearRules.SweepRadius(12f));
        Assert.Equal(0f, DebrisClearRules.SweepRadius(float.NaN));
    }
}

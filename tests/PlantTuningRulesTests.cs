/*
 * Checks parsing and editing of the comma-separated name=value lists used by plant tuning and the
 * plant picker.
 */
using System.Collections.Generic;
using CyriBex.Farming;
using Xunit;

public class PlantTuningRulesTests
{
    [Fact]
    public void Ints_SkipAndReportMalformedEntriesAndKeepTheLastOfARepeat()
    {
        var problems = new List<string>();
        // Names match regardless of case, so Sapling_Carrot=4 overrides the earlier 2. "bad" and
        // "sapling_turnip=x" make the two reported problems; the empty entry after the last comma
        // is not reported.
        Dictionary<string, int> yields = PlantTuningRules.Ints("sapling_carrot=2, bad, Sapling_Carrot=4,sapling_turnip=x,", problems);
        Assert.Equal(4, yields["sapling_carrot"]);
        Assert.Single(yields);
        Assert.Equal(2, problems.Count);
    }

    [Fact]
    public void PickerSetAndRemove_ReplaceAnEntryInPlaceAndLeaveTheOthers()
    {
        // Set removes every "a" entry and writes a=5 after the remaining ones.
        Assert.Equal("b=2, a=5", PlantPickerRules.Set("a=1, b=2, a=3", "a", "5"));
        Assert.Equal("a=1, c=3", PlantPickerRules.Set("a=1", "c", "3"));
        Assert.Equal("b=2", PlantPickerRules.Remove("a=1, b=2", "a"));
        Assert.Equal(3, PlantPickerRules.ReadInt("a=1, b=3", "b", 0));
        // ReadInt returns the fallback when the key is absent.
        Assert.Equal(7, PlantPickerRules.ReadInt("a=1", "b", 7));
    }
}

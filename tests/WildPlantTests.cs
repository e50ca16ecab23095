/*
 * Tests how planted wild plants behave inside the started plug-in. They reach plug-in settings
 * through the core settings registry and put changed values back in finally blocks, so later tests
 * see the usual setup. One helper places a mushroom with the cultivator and another moves game
 * time forward, so the tests can follow a plant through picking, regrowth, reloading, undo and
 * removal. The later tests call the static rule classes directly with chosen inputs.
 */
using System.Linq;
using CyriBex.Farming;
using CyriBex.Farming.Example;
using UnityEngine;
using Xunit;
using static PluginStartTests;

/// <summary>
/// xUnit runs tests of one collection one after another, so these tests never change the shared
/// settings at the same time.
/// </summary>
[Collection("Started plug-in")]
public class WildPlantTests
{
    /// <summary>
    /// The key gets the "farming." prefix, and the cast throws InvalidCastException if the setting
    /// found is not of type T.
    /// </summary>
    static T Setting<T>(string key) => ((CyriBex.Core.Setting<T>)CyriBex.Core.Settings.Find("farming." + key)).Value;
    static void Set<T>(string key, T value) => ((CyriBex.Core.Setting<T>)CyriBex.Core.Settings.Find("farming." + key)).Value = value;

    /// <summary>Plants a wild mushroom with the cultivator at (x, z), grid planting off, and gives back the planted pickable.</summary>
    static Pickable PlantMushroom(float x, float z)
    {
        Vector3 at = Ground(x, z);
        ExampleHost.LocalPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Mushroom").GetComponent<ItemDrop>().m_itemData.Clone());
        // Grid planting stays off only for this placement and is switched back on even if Place
        // throws, because the search below expects the plant within 0.1 of the requested point.
        Set("plant_grid", false);
        try { Place("$item_cultivator", "Pickable_Mushroom", at, 1f); }
        finally { Set("plant_grid", true); }
        // Single throws unless exactly one wild pickable stands there, so each test plants at its
        // own coordinates (2100, 2200, 2300) to keep plants from earlier tests out of the match.
        return Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
            .Single(pick => pick.GetComponent<WildPlant>() != null && Utils.DistanceXZ(pick.transform.position, at) < 0.1f);
    }

    /// <summary>Lets game minutes pass and runs a frame long enough for the respawn check to come round.</summary>
    static void Minutes(double minutes)
    {
        // AdvanceTime takes seconds, so 9 minutes becomes 540.
        ZNet.instance.AdvanceTime(minutes * 60d);
        EngineLoop.Tick(61f);
    }

    [Fact]
    public void PlantedWildPlant_StartsPickedAndRegrowsAfterThePlantedRegrowMinutesAfterEveryPick()
    {
        float was = Setting<float>("planted_regrow_minutes");
        // With 10 minutes set, the checks at 9 and then 11 minutes fall on either side of the
        // regrow time.
        Set("planted_regrow_minutes", 10f);
        try
        {
            Pickable planted = PlantMushroom(2100f, -2100f);
            Assert.True(planted.GetPicked());
            // Reloaded from its ZDO, as the zone system makes it again, it is the planted wild plant still.
            ZDO zdo = planted.GetComponent<ZNetView>().GetZDO();
            // Destroying the object and building it again from the same ZDO checks that the
            // planted marker survives a reload.
            Object.Destroy(planted.gameObject);
            planted = ZNetScene.instance.CreateObject(zdo).GetComponent<Pickable>();
            Assert.NotNull(planted.GetComponent<WildPlant>());
            Minutes(9);
            Assert.True(planted.GetPicked());
            Minutes(2);
            Assert.False(planted.GetPicked());
            // Picked again, it stays in the world, picked, and regrows once more.
            Assert.True(planted.Interact(ExampleHost.LocalPlayer, false, false));
            // The extra frame lets a destroy take effect, and Unity's null check on a destroyed
            // object would then fail the assertion.
            EngineLoop.Tick();
            Assert.True(planted != null && planted.GetPicked());
            Minutes(11);
            Assert.False(planted.GetPicked());
            // With plant tuning off, a listed regrow time of its own is not used.
            Set("plant_grow_time", "Pickable_Mushroom=5");
            Set("plant_tuning", false);
            Assert.True(planted.Interact(ExampleHost.LocalPlayer, false, false));
            Minutes(6);
            Assert.True(planted.GetPicked());
            Minutes(5);
            Assert.False(planted.GetPicked());
        }
        finally { Set("planted_regrow_minutes", was); Set("plant_tuning", true); Set("plant_grow_time", ""); }
    }

    [Fact]
    public void PickedPlantedWildPlant_ShowsSmallAndUnpickableUntilItRegrowsOrTheFeatureIsUndone()
    {
        Pickable planted = PlantMushroom(2200f, -2200f);
        Assert.Equal(GrowingPlantRules.GrowingScale, planted.transform.localScale.x, 3);
        // While it is small and regrowing, Interact refuses the plant.
        Assert.False(planted.Interact(ExampleHost.LocalPlayer, false, false));
        Minutes(61);
        Assert.Equal(1f, planted.transform.localScale.x, 3);
        Assert.True(planted.Interact(ExampleHost.LocalPlayer, false, false));
        Assert.True(planted.GetPicked());
        Assert.Equal(GrowingPlantRules.GrowingScale, planted.transform.localScale.x, 3);
        // Single throws unless exactly one ledger entry has this name, and undoing it brings a
        // picked plant back to full scale.
        CyriBex.Core.Ledger.Entries.Single(entry => entry.Name == "farming growing plants").Undo();
        Assert.Equal(1f, planted.transform.localScale.x, 3);
    }

    [Fact]
    public void RemovingAPlantedWildPlantWithWildReturnOn_ReturnsItsCost()
    {
        Player player = ExampleHost.LocalPlayer;
        Pickable planted = PlantMushroom(2300f, -2300f);
        // Wild return is switched on only after placing, so it affects the removal and not the
        // planting.
        Set("plant_return_wild", true);
        player.m_hovering = planted.gameObject;
        player.EquipItem(Item("$item_cultivator"));
        try { Assert.True(player.RemovePiece()); }
        finally { Set("plant_return_wild", false); player.m_hovering = null; player.m_rightItem = null; }
        // DistanceXZ ignores height, so the y of 0 in the expected point does not matter.
        Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None),
            drop => drop.m_itemData.m_shared.m_name == "$item_mushroom" && Utils.DistanceXZ(drop.transform.position, new Vector3(2300f, 0f, -2300f)) < 1f);
    }

    [Fact]
    public void GroupTable_OffersListedPlantsOfGroupsSwitchedOnButNeverVinesOrUnknownNames()
    {
        // A lower-case name still matches, and a null group filter lets the plant through.
        Assert.True(PlantGroupRules.Offered("pickable_mushroom", null));
        Assert.False(PlantGroupRules.Offered("Pickable_Mushroom", group => group != PlantGroupRules.Mushrooms));
        // A vine is refused even when the filter accepts every group.
        Assert.False(PlantGroupRules.Offered("VineGreen", group => true));
        Assert.False(PlantGroupRules.Offered("Pickable_Unknown", null));
        Assert.False(PlantGroupRules.DefaultOn(PlantGroupRules.Resources));
        Assert.True(PlantGroupRules.OneShot("Pickable_Carrot"));
        Assert.Equal(PlantGroupRules.TableEdit.None, PlantGroupRules.Edit(true, true));
        Assert.Equal(PlantGroupRules.TableEdit.Remove, PlantGroupRules.Edit(false, true));
        // The listing first seen is what is kept, whatever the table shows later.
        Assert.False(PlantGroupRules.Remember(true, false, true));
    }

    [Fact]
    public void WildPickableRules_ListFloraAndGroupsAndSkipWhatCannotBePlanted()
    {
        // A null reason means the pickable is not skipped.
        Assert.Null(WildPickableRules.SkipReason("Pickable_Mushroom", false, false, true, true, false));
        Assert.Equal("not listed", WildPickableRules.SkipReason("Pickable_Unknown", false, true, false, false, false));
        Assert.Equal("already a plant", WildPickableRules.SkipReason("Pickable_Flax_Wild", true, true, true, false, true));
        // Stones are listed even though the next test shows they do not start picked when placed.
        Assert.True(WildPickableRules.IsListed("Pickable_Stone"));
    }

    [Fact]
    public void WildPickableRules_TimedPlantsTakeThePlantedMinutesAndStartPickedAndMarkedCopiesReload()
    {
        // A NaN regrow time counts as needing one.
        Assert.True(WildPickableRules.NeedsRegrow(float.NaN));
        Assert.False(WildPickableRules.NeedsRegrow(30f));
        Assert.Equal(10f, WildPickableRules.RegrowBasis(45f, true, 10f));
        Assert.Equal(45f, WildPickableRules.RegrowBasis(45f, false, 10f));
        // A negative planted time is raised to 0.
        Assert.Equal(0f, WildPickableRules.RegrowBasis(45f, true, -5f));
        // With the third argument true, 9999 is lowered to MaxGrowMinutes, while with it false the
        // first argument of 10 comes back unchanged.
        Assert.Equal(PlantTuningRules.MaxGrowMinutes, WildPickableRules.Regrow(10f, 9999f, true));
        Assert.Equal(0f, WildPickableRules.Regrow(0f, 30f, true));
        Assert.Equal(10f, WildPickableRules.Regrow(10f, 30f, false));
        Assert.True(WildPickableRules.PickedOnPlacement(true, "pickable_dandelion"));
        Assert.False(WildPickableRules.PickedOnPlacement(true, "Pickable_Stone"));
        Assert.False(WildPickableRules.PickedOnPlacement(false, "Pickable_Mushroom"));
        Assert.True(WildPickableRules.ReleaseSavedStone("pickable_stone", true, 0f, false));
        Assert.False(WildPickableRules.ReleaseSavedStone("Pickable_Stone", true, 0f, true));
        // The " (Clone)" suffix, with its space, is removed to give the prefab name.
        Assert.Equal("RaspberryBush", WildReloadRules.PrefabOf("RaspberryBush (Clone)"));
        Assert.True(WildReloadRules.NeedsPiece(1, false));
        Assert.False(WildReloadRules.NeedsWildPlant(0, false));
    }

    [Fact]
    public void GrowingAndRefundRules_ShrinkOnlyTimedNonVinesAndRefundOnlyPlacedSmallPlants()
    {
        // A zero first argument and a true second argument each make a plant ineligible for
        // shrinking.
        Assert.False(GrowingPlantRules.Eligible(0f, false));
        Assert.False(GrowingPlantRules.Eligible(60f, true));
        Assert.False(GrowingPlantRules.Pickable(true, true));
        Assert.True(GrowingPlantRules.Pickable(false, true));
        Assert.True(GrowingPlantRules.ScalesRoot(false, 0));
        Assert.False(GrowingPlantRules.ScalesRoot(false, 2));
        Assert.True(GrowingPlantRules.KeepsHiddenOn(true, false, true));
        // A size of 2 with the flag set gives 5.
        Assert.Equal(5f, GrowingPlantRules.LodSizeFor(2f, true), 3);
        Assert.False(WildReloadRules.PlacedSmall(2));
        Assert.False(CultivatorReturnRules.RefundsWild(true, true, true, false));
        // Three true flags give 1 when the fourth is false, and 0 when it is true.
        Assert.Equal(0, CultivatorReturnRules.PreviewWild(true, true, true, true, 3, 100));
        Assert.Equal(1, CultivatorReturnRules.PreviewWild(true, true, true, false, 3, 50));
    }
}

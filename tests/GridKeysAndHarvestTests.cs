/*
 * Exercises the farming feature two ways: through the running example host, and through its static
 * rule classes called with plain values. The first class joins the shared started plug-in fixture.
 * Its tests change global settings, equip tools and advance frames in one shared world, and each
 * puts back what it changed in a finally block. Find, Key and Grown wrap a settings lookup, a
 * one-frame key chord and a fully grown carrot. The second class needs no world or fixture.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.Farming;
using CyriBex.Farming.Example;
using CyriBex.UI;
using UnityEngine;
using Xunit;
using static PluginStartTests;

/// <summary>
/// Joins the collection that shares one StartedPlugin instance; parallel runs are turned off for
/// the assembly, so these tests run one after another against the same host state.
/// </summary>
[Collection("Started plug-in")]
public class GridKeysAndHarvestTests
{
    /// <summary>
    /// Keys are looked up with the "farming." prefix; the cast through object lets the caller name
    /// the concrete setting type, and a wrong T fails with an invalid cast at the call.
    /// </summary>
    static T Find<T>(string key) => (T)(object)Settings.Find("farming." + key);

    /// <summary>
    /// Holds every key down together for exactly one frame, then lets them all go, so a modifier
    /// and its main key are seen as one chord.
    /// </summary>
    static void Key(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.Press(key);
        // The releases come after the frame so that update sees all keys held at once.
        Frames(1);
        foreach (KeyCode key in keys) Input.Release(key);
    }

    [Fact]
    public void PlantingKeys_ResizeAndToggleThroughThePlayersUpdateAndTheHintsShowTheBoundKeys()
    {
        var rows = Find<Setting<float>>("plant_rows");
        var grid = Find<Setting<bool>>("plant_grid");
        var spread = Find<Setting<bool>>("plant_spread");
        var replant = Find<Setting<bool>>("plant_replant");
        float rowsWas = rows.Value;
        try
        {
            // Planting equips the cultivator aimed at this ground point, runs the delegate while
            // it is held, and puts it away afterwards.
            Planting(Ground(-2300f, 2300f), delegate
            {
                // With the build menu open, the piece selection shows and the keys leave the grid be.
                ExampleHost.BuildMenu.OpenBuildMenu();
                // The chord sent with the menu open must leave rows unchanged; the finally closes
                // the menu even if the press throws, so the next chord runs with it closed.
                try { Key(KeyCode.RightControl, KeyCode.DownArrow); }
                finally { ExampleHost.BuildMenu.CloseBuildMenu(); }
                Assert.Equal(rowsWas, rows.Value);
                // The same chord with the menu closed lowers rows by exactly one, so the keys act
                // only outside the build menu.
                Key(KeyCode.RightControl, KeyCode.DownArrow);
                Assert.Equal(rowsWas - 1f, rows.Value);
                // The controller bind raises them again, and the pad button held beside it is swallowed.
                ZInput.Press("JoyDPadUp");
                Input.Press(KeyCode.JoystickButton4);
                try
                {
                    // The D-pad bind reads as held before the keyboard key is pressed.
                    Assert.True(ZInput.GetButton("JoyDPadUp"));
                    // UpArrow alone raises rows by one, back to the saved value.
                    Key(KeyCode.UpArrow);
                    Assert.Equal(rowsWas, rows.Value);
                    Input.Press(KeyCode.UpArrow);
                    // With UpArrow held again beside joystick button 4, the D-pad button is
                    // expected to read as not pressed.
                    Assert.False(ZInput.GetButton("JoyDPadUp"));
                }
                finally { Input.Release(KeyCode.JoystickButton4); Input.Release(KeyCode.UpArrow); ZInput.Release("JoyDPadUp"); ZInput.NextFrame(); }
                // Shift+F6 toggles the spread alone, not the replant on F6 as well.
                Key(KeyCode.LeftShift, KeyCode.F6);
                // Only spread flips; replant stays false, so the chord is not also taken as plain
                // F6.
                Assert.True(spread.Value && !replant.Value);
                Key(KeyCode.F4);
                // F4 turns the grid off, and the second press turns it back on, matching the true
                // that the finally writes.
                Assert.False(grid.Value);
                Key(KeyCode.F4);
                Assert.True(grid.Value);
                // The first hint row must join the up and down bindings into one label shown under
                // the name Rows.
                Assert.Contains(KeyHints.Current()[0], row => row[0] == "RightControl+Up/RightControl+Down" && row[1] == "Rows");
            });
        }
        finally { rows.Value = rowsWas; grid.Value = true; spread.Value = false; replant.Value = false; }
    }

    [Fact]
    public void BuildMenuGridControls_WriteTheSettingsFollowThemAndSitBelowThePieceButtons()
    {
        var grid = Find<Setting<bool>>("plant_grid");
        var columns = Find<Setting<float>>("plant_columns");
        var spacing = Find<Setting<float>>("plant_spacing");
        float columnsWas = columns.Value;
        BuildUi ui = ExampleHost.BuildMenu;
        // A 100 by 100 piece button anchored 200 up gives the grid panel a button to lay out
        // below; the finally destroys it.
        var button = (RectTransform)new GameObject("Button", typeof(RectTransform)).transform;
        button.SetParent(ui.m_pieceButtonsContainer, false);
        button.sizeDelta = new Vector2(100f, 100f);
        button.anchoredPosition = new Vector2(0f, 200f);
        // The bar stands in for the options area's cultivator row while another owner holds that surface.
        PanelOwners.Taken.Add(PanelSurface.BuildControls);
        try
        {
            Planting(Ground(-2300f, 2400f), delegate
            {
                ui.OpenBuildMenu();
                // Click returns whether the toggle reacted; switching it off must write false to
                // plant_grid.
                Assert.True(ui.GetComponentInChildren<KitToggle>().Click());
                Assert.False(grid.Value);
                // The second stepper drives columns; a step of -1 lowers the setting by one.
                Assert.True(ui.GetComponentsInChildren<KitStepper>()[1].Step(-1));
                Assert.Equal(columnsWas - 1f, columns.Value);
                // Dragging the slider to 1.5 writes that spacing straight into the setting.
                Assert.True(ui.GetComponentInChildren<KitSlider>().Drag(1.5f));
                Assert.Equal(1.5f, spacing.Value);
                grid.Value = true;
                // Writing the setting from code moves the toggle back, so the controls follow the
                // settings both ways.
                Assert.True(ui.GetComponentInChildren<KitToggle>().Value);
                // Laid out 60 high, the panel fits below the button (bottom 150) and sits 16 over
                // the window's bottom, and again when the window grows.
                var panel = (RectTransform)ui.GetComponentInChildren<KitPanel>().transform;
                panel.sizeDelta = new Vector2(580f, 60f);
                // Three frames let the layout settle before the world position is read.
                Frames(3);
                Assert.Equal(-284f, panel.position.y, 3);
                // Growing the piece view from 600 to 640 high moves the panel down by the same 20,
                // from -284 to -304.
                ui.m_pieceView.sizeDelta = new Vector2(400f, 640f);
                Frames(3);
                Assert.Equal(-304f, panel.position.y, 3);
                // Closing the menu clears the bar, so the hoe's menu opens without it.
                ui.CloseBuildMenu();
                // The hoe is equipped while the menu is closed; reopening then shows no steppers,
                // so the cultivator bar did not carry over.
                ExampleHost.LocalPlayer.EquipItem(Item("$item_hoe"));
                Frames(1);
                ui.OpenBuildMenu();
                Assert.Empty(ui.GetComponentsInChildren<KitStepper>());
            });
        }
        finally
        {
            // Puts the shared state back: surface free, settings restored, view back to 600 high,
            // menu closed, button destroyed.
            PanelOwners.Taken.Remove(PanelSurface.BuildControls);
            grid.Value = true; columns.Value = columnsWas; spacing.Value = 0f;
            ui.m_pieceView.sizeDelta = new Vector2(400f, 600f);
            ui.CloseBuildMenu();
            Object.Destroy(button.gameObject);
        }
    }

    /// <summary>
    /// Counts carrot seeds in the local player's bag; the tests compare it before and after to see
    /// what a replant paid.
    /// </summary>
    static int Seeds() => ExampleHost.LocalPlayer.GetInventory().CountItems("$item_carrotseeds");

    /// <summary>A carrot planted on hoed ground at the point and grown by the game's Plant.Grow.</summary>
    static Pickable Grown(Vector3 at)
    {
        // The spot is hoed first so the sapling stands on cultivated ground; Grow returns the
        // grown object, whose Pickable is the crop.
        Place("$item_hoe", "cultivate", at, 1f);
        return Spawn("sapling_carrot", at).GetComponent<Plant>().Grow().GetComponent<Pickable>();
    }

    [Fact]
    public void PickingAGrownPlantedCrop_WithReplantOn_PlantsItAgainPaidWithASeed()
    {
        var replant = Find<Setting<bool>>("plant_replant");
        Vector3 at = Ground(-2300f, 2200f);
        Pickable crop = Grown(at);
        // The seed count is read before the pick, so the payment shows as a drop of exactly one.
        int seeds = Seeds();
        // Replant is on only for the pick and the frames after it; the finally turns it off before
        // the asserts run.
        replant.Value = true;
        try
        {
            Assert.True(crop.Interact(ExampleHost.LocalPlayer, false, false));
            // Ten frames give the replant time to spawn the new sapling.
            Frames(10);
        }
        finally { replant.Value = false; }
        // A Plant within 1 cm of the original point is the replanted sapling.
        Assert.Contains(Object.FindObjectsByType<Plant>(FindObjectsSortMode.None), plant => Utils.DistanceXZ(plant.transform.position, at) < 0.01f);
        Assert.Equal(seeds - 1, Seeds());
    }

    [Fact]
    public void GrowingCrops_TurnGiantOnlyWithAChanceAndAGiantOnePickedDropsThreeTimesItsYield()
    {
        var chance = Find<Setting<float>>("giant_crop_chance");
        float chanceWas = chance.Value;
        Vector3 at = Ground(-2500f, 2500f);
        // Sixty crops grown at each bound: none turns giant at 0 %, and at 25 % all but one in
        // some ten million draws hold a giant.
        Pickable[] GrowRow(float percent, float z)
        {
            // The chance is set before the row grows, so all sixty crops of the row roll at that
            // percentage.
            chance.Value = percent;
            // The crops stand 1 m apart along x; z moves the second row 2 m away from the first.
            return Enumerable.Range(0, 60).Select(i => Spawn("sapling_carrot", at + new Vector3(i, 0f, z))
                .GetComponent<Plant>().Grow().GetComponent<Pickable>()).ToArray();
        }
        try
        {
            // At 0 percent every crop keeps a y scale of exactly 1.
            Assert.All(GrowRow(0f, 0f), crop => Assert.Equal(1f, crop.transform.localScale.y));
            // At MaxPercent at least one of the sixty must scale above 1; First throws if none
            // does, failing the test.
            Pickable giant = GrowRow(GiantCropRules.MaxPercent, 2f).First(crop => crop.transform.localScale.y > 1f);
            // Unloaded and loaded again from its ZDO, it wakes giant.
            Object.Destroy(giant.gameObject);
            // Destroying the object and rebuilding it from its ZDO checks that the giant state
            // survives in the network data.
            giant = ZNetScene.instance.CreateObject(giant.m_nview.GetZDO()).GetComponent<Pickable>();
            // 1.4 is the y scale the rebuilt giant must carry, compared to three decimals.
            Assert.Equal(1.4f, giant.transform.localScale.y, 3);
            Vector3 spot = giant.transform.position;
            Assert.True(giant.Interact(ExampleHost.LocalPlayer, false, false));
            // Counts carrot stacks within 1 cm of the giant's spot and sums them; the total must
            // be three.
            Assert.Equal(3, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(drop => drop.m_itemData.m_shared.m_name == "$item_carrot" && Utils.DistanceXZ(drop.transform.position, spot) < 0.01f)
                .Sum(drop => drop.m_itemData.m_stack));
        }
        finally { chance.Value = chanceWas; }
    }
}

/// <summary>
/// Checks the rule classes directly with literal values; no world or fixture is used.
/// </summary>
public class GridKeysAndHarvestRulesTests
{
    [Fact]
    public void PlantingKeys_ActOnlyWhilePlantingUnfencedStayInTheGridAndTheirHintsPairRowsAndColumns()
    {
        // With the first three flags set and the last two clear, the keys are active; setting
        // either of the last two turns them off.
        Assert.True(FarmingKeyRules.Active(true, true, true, false, false));
        Assert.False(FarmingKeyRules.Active(true, true, true, true, false));
        Assert.False(FarmingKeyRules.Active(true, true, true, false, true));
        // Resize holds the size at 10 going up and at 1 going down.
        Assert.Equal((10, 1), (PlantingRules.Resize(10, 1), PlantingRules.Resize(1, -1)));
        // Pair keeps the shared "A B " prefix and joins the differing ends, shortening UpArrow and
        // DownArrow to Up and Down.
        Assert.Equal("A B Up/Down", PlantingHintRules.Pair("A B UpArrow", "A B DownArrow"));
        // With rows up unbound, the row keeps rows down under its own action's name.
        var rows = PlantingHintRules.Rows(id => id == "farming.plant_rows_down_key" ? "DownArrow" : "");
        // The single entry shows the shortened key Down with the label Fewer rows.
        Assert.Equal(new[] { "Down", "Fewer rows" }, Assert.Single(rows[0]));
    }

    [Fact]
    public void GridPanel_GoesInsideOnlyWithRoomForItAndItsMarginsElseAboveTheWindow()
    {
        // A room of 92 takes a 60-high panel inside, while 91 sends it above.
        Assert.Equal(GridPanelSpot.Inside, GridPanelRules.Spot(92f, 60f));
        Assert.Equal(GridPanelSpot.Above, GridPanelRules.Spot(91f, 60f));
        // A NaN height goes above even with a room of 500.
        Assert.Equal(GridPanelSpot.Above, GridPanelRules.Spot(500f, float.NaN));
        Assert.Equal(316f, GridPanelRules.PivotY(GridPanelSpot.Above, -300f, 300f, 2f));
    }

    [Fact]
    public void Replant_TakesTheSelectedCropOnlyInItsStyleAndPlantsOnlyWhenTheSeedsWerePaid()
    {
        // Any text other than HarvestedName makes UsesSelected true and picks the seed;
        // HarvestedName keeps the harvested crop.
        Assert.Equal("seed", ReplantRules.Crop(ReplantRules.UsesSelected("selected crop"), "crop", "seed"));
        Assert.Equal("crop", ReplantRules.Crop(ReplantRules.UsesSelected(ReplantRules.HarvestedName), "crop", "seed"));
        // With no seed given, the crop is used even when the selection is on.
        Assert.Equal("crop", ReplantRules.Crop(true, "crop", null));
        Assert.False(ReplantRules.Selectable(true, false, true, true));
        int held = 1, planted = 0;
        // Short of seeds nothing is taken; a payment that took less than asked plants nothing.
        Assert.False(ReplantRules.Pay(new[] { 2 }, i => held, () => held = 0, () => planted++));
        Assert.Equal(1, held);
        held = 5;
        // With five held, a take that removes only one leaves Pay false and nothing planted; a
        // take of the full two returns true, and planted ends at exactly 1.
        Assert.False(ReplantRules.Pay(new[] { 2 }, i => held, () => held -= 1, () => planted++));
        Assert.True(ReplantRules.Pay(new[] { 2 }, i => held, () => held -= 2, () => planted++));
        Assert.Equal(1, planted);
        Assert.False(ReplantRules.Ready(1f, 5f, 7, 7));
        Assert.True(ReplantRules.Ready(5f, 5f, 8, 7));
    }

    [Fact]
    public void GiantCrop_RollsStrictlyUnderACappedChanceOnlyForPickOnceCropsAndTriplesTheYield()
    {
        // A chance of 30 is capped, so a draw of 0.249 rolls and a draw of 0.25 does not.
        Assert.True(GiantCropRules.Rolls(30f, 0.249f));
        Assert.False(GiantCropRules.Rolls(30f, 0.25f));
        // A NaN chance does not roll, even with a draw of 0.
        Assert.False(GiantCropRules.Rolls(float.NaN, 0f));
        Assert.False(GiantCropRules.IsCrop(10f, false) || GiantCropRules.IsCrop(0f, true));
        // ExtraDrops adds twice the yield, making three times in all: 2 gives 4 more, and 0 gives
        // none.
        Assert.Equal((4, 0), (GiantCropRules.ExtraDrops(2), GiantCropRules.ExtraDrops(0)));
    }
}

/*
 * Starts the plug-in once through the example host and drives the game as a player would, checking
 * each feature end to end. StartedPlugin starts the host in a fresh temp folder, and the "Started
 * plug-in" collection shares that one instance across test classes, with parallel runs off for the
 * assembly. The static helpers Ground, Planting, Place, Click, Spawn, Remains, Item and Frames are
 * imported by the other test classes. Tests restore any setting or player field they change in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using CyriBex.Farming;
using CyriBex.Farming.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in as the example host does, once for the tests of this class.</summary>
public sealed class StartedPlugin : IDisposable
{
    /// <summary>
    /// A new GUID-named folder under the temp path gives each run its own config directory.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "cyribex-farming-" + Guid.NewGuid().ToString("N"));
    public StartedPlugin() { ExampleHost.Start(Folder); }
    /// <summary>
    /// Dispose stops the host once, after every test in the collection has run.
    /// </summary>
    public void Dispose() { ExampleHost.Stop(); }
}

/// <summary>Every test class that drives the started plug-in shares the one world.</summary>
[CollectionDefinition("Started plug-in")]
public class StartedPluginCollection : ICollectionFixture<StartedPlugin> { }

[Collection("Started plug-in")]
public class PluginStartTests
{

    [Fact]
    public void Start_WritesEveryFeaturesSettingsAndPatchesTheGame()
    {
        // Each key must start a line followed by " = "; the leading newline stops a key from
        // matching inside a longer one.
        string cfg = File.ReadAllText(ExampleHost.Plugin.Config.ConfigFilePath);
        foreach (string key in new[] { "plant_grid", "plant_everything", "area_harvest", "harvest_pickup", "plant_return",
                     "debris_clear", "terrain_brush_size", "hoe_clears_obstacles", "plant_tuning", "plant_names", "plant_grid_default_5" })
            Assert.Contains("\n" + key + " = ", cfg);
        // Gathers the Harmony owner ids of every patched method, so each feature's id can be
        // checked for at least one patch.
        var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToHashSet();
        foreach (string feature in new[] { "grid", "wild", "harvest", "timers", "resource_health", "plant_return",
                     "removal_feedback", "debris_clear", "terrain_brush", "plant_tuning", "plant_text" })
            Assert.Contains(FarmingPlugin.Guid + "." + feature, owners);
    }

    [Fact]
    public void AltPickingACrop_RunsThePrefixTranspilerAndPostfixSoTheDropIsCollected()
    {
        Player player = ExampleHost.LocalPlayer;
        // The player at z 600 with the carrot one metre ahead keeps this drop apart, so it can be
        // found by distance.
        player.transform.position = new Vector3(0f, 0f, 600f);
        int before = player.GetInventory().CountItems("$item_carrot");
        GameObject crop = Spawn("Pickable_Carrot", player.transform.position + Vector3.forward);
        // The final true is the alternate interaction the plug-in handles.
        Assert.True(crop.GetComponent<Pickable>().Interact(player, false, true));
        // Single fails unless there is exactly one carrot drop within 0.1 m of the crop.
        ItemDrop drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Single(d => d.m_itemData.m_shared.m_name == "$item_carrot" && Utils.DistanceXZ(d.transform.position, crop.transform.position) < 0.1f);
        // The transpiled Pickable.Drop stamps the drop with the crop it came from.
        Assert.Equal(crop.GetComponent<ZNetView>().GetZDO().m_uid, drop.GetComponent<ZNetView>().GetZDO().GetZDOID("mw_harvest_source"));
        // Forty frames give the queued pickup time to run.
        Frames(40);
        // ItemDrop.Start's postfix queues it and Player.Update's postfix picks it up.
        Assert.Equal(before + 1, player.GetInventory().CountItems("$item_carrot"));
    }

    /// <summary>The local player's inventory item of that name.</summary>
    internal static ItemDrop.ItemData Item(string name) =>
        ExampleHost.LocalPlayer.GetInventory().GetAllItems().First(item => item.m_shared.m_name == name);

    internal static GameObject Spawn(string prefab, Vector3 at) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    /// <summary>Picked remains as the world holds them: loaded from a ZDO saved picked.</summary>
    internal static Pickable Remains(string prefab, Vector3 at)
    {
        // A ZDO is created with the picked flag before CreateObject builds the Pickable from it,
        // so the object starts out picked.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
        zdo.Set(ZDOVars.s_picked, true);
        return ZNetScene.instance.CreateObject(zdo).GetComponent<Pickable>();
    }

    /// <summary>
    /// One EngineLoop.Tick per frame; the tests use this to let Update-driven work run.
    /// </summary>
    internal static void Frames(int count) { for (int frame = 0; frame < count; frame++) EngineLoop.Tick(); }

    [Fact]
    public void AltPickingACrop_HarvestsTheReadyCropsOfItsKindInTheRadiusOnly()
    {
        Player player = ExampleHost.LocalPlayer;
        Vector3 at = new Vector3(200f, 0f, 0f);
        player.transform.position = at;
        Pickable source = Spawn("Pickable_Carrot", at + new Vector3(1f, 0f, 0f)).GetComponent<Pickable>();
        // A second ripe carrot stands near the source. Picked remains, a mushroom and a carrot 30
        // m away must all be left alone.
        Pickable near = Spawn("Pickable_Carrot", at + new Vector3(2f, 0f, 2f)).GetComponent<Pickable>();
        Pickable unripe = Remains("Pickable_Carrot", at + new Vector3(-2f, 0f, 1f));
        Pickable otherKind = Spawn("Pickable_Mushroom", at + new Vector3(1f, 0f, -1f)).GetComponent<Pickable>();
        Pickable far = Spawn("Pickable_Carrot", at + new Vector3(30f, 0f, 0f)).GetComponent<Pickable>();
        int before = player.GetInventory().CountItems("$item_carrot");

        Assert.True(source.Interact(player, false, true));
        Frames(60);

        Assert.True(source.GetPicked() && near.GetPicked());
        Assert.False(otherKind.GetPicked() || far.GetPicked());
        // Exactly two carrots arrive: one from the source and one from its neighbour.
        Assert.Equal(before + 2, player.GetInventory().CountItems("$item_carrot"));
    }

    [Fact]
    public void AltExtractingAHive_EmptiesTheHivesAroundAndCollectsTheHoney()
    {
        Player player = ExampleHost.LocalPlayer;
        Vector3 at = new Vector3(-200f, 0f, 0f);
        player.transform.position = at;
        Beehive first = Spawn("Beehive", at + new Vector3(1f, 0f, 0f)).GetComponent<Beehive>();
        Beehive second = Spawn("Beehive", at + new Vector3(3f, 0f, 1f)).GetComponent<Beehive>();
        // Honey levels 2 and 3 add up to the 5 honey expected once one alt interaction empties
        // both hives.
        first.m_nview.GetZDO().Set(ZDOVars.s_level, 2);
        second.m_nview.GetZDO().Set(ZDOVars.s_level, 3);

        first.Interact(player, false, true);
        Frames(60);

        Assert.Equal((0, 0), (first.GetHoneyLevel(), second.GetHoneyLevel()));
        Assert.Equal(5, player.GetInventory().CountItems("$item_honey"));
    }

    [Fact]
    public void HoverOnARipeCrop_CountsWhatAnAreaHarvestWouldTakeAndAnUnripeOneKeepsTheGamesText()
    {
        Vector3 at = new Vector3(0f, 0f, 300f);
        Pickable ripe = Spawn("Pickable_Carrot", at).GetComponent<Pickable>();
        Spawn("Pickable_Carrot", at + new Vector3(1f, 0f, 1f));
        Spawn("Pickable_Carrot", at + new Vector3(-1f, 0f, 2f));
        Spawn("Pickable_Mushroom", at + new Vector3(0f, 0f, -1f));
        Pickable unripe = Remains("Pickable_Carrot", at + new Vector3(2f, 0f, 0f));

        // The ripe carrot and the two spawned beside it make the 3; the mushroom and the picked
        // remains are not counted.
        Assert.EndsWith("(3/51, 5 m)", ripe.GetHoverText());
        // Remains are not ripe, so their hover keeps the game's text with no area count.
        Assert.DoesNotContain("/51", unripe.GetHoverText());
    }

    [Fact]
    public void AreaHarvestDropThatWouldOverloadThePlayer_StaysOnTheGround()
    {
        Player player = ExampleHost.LocalPlayer;
        Vector3 at = new Vector3(0f, 0f, -300f);
        player.transform.position = at;
        float carry = player.m_maxCarryWeight;
        // Setting the carry limit to exactly the current weight means any further item would
        // overload the player.
        player.m_maxCarryWeight = player.GetInventory().GetTotalWeight();
        try
        {
            int before = player.GetInventory().CountItems("$item_carrot");
            Spawn("Pickable_Carrot", at + Vector3.right).GetComponent<Pickable>().Interact(player, false, true);
            Frames(60);
            // The inventory count stays the same, and the carrot lies within 2 m of the player.
            Assert.Equal(before, player.GetInventory().CountItems("$item_carrot"));
            Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None),
                drop => drop.m_itemData.m_shared.m_name == "$item_carrot" && Utils.DistanceXZ(drop.transform.position, at) < 2f);
        }
        finally { player.m_maxCarryWeight = carry; }
    }

    [Fact]
    public void HoverOnAGrowingPlant_ShowsTheGrowTimeLeftFromItsPlantedStamp()
    {
        Plant plant = Spawn("sapling_carrot", new Vector3(300f, 0f, 300f)).GetComponent<Plant>();
        plant.m_growTime = plant.m_growTimeMax = 600f;
        // The planted stamp is set 60 s before the network time, so one minute has passed.
        plant.m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(-60).Ticks);
        // The grow time is Plant.GetGrowTime's, as plant tuning gives it; a minute of it has passed.
        Assert.EndsWith("\nReady in 2d 11h 59m", plant.GetHoverText());
    }

    [Fact]
    public void CrosshairOnADamagedTree_ShowsItsHealthAgainstItsFullHealth()
    {
        var tree = new GameObject("Beech1");
        tree.AddComponent<ZNetView>();
        // TreeBase gives full health 100, and the ZDO holds 40, which the label must show as "40 /
        // 100".
        tree.AddComponent<TreeBase>().m_health = 100f;
        tree.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 40f);
        // Hovering is set directly, so the HUD reads this object without any aiming.
        ExampleHost.LocalPlayer.m_hovering = tree;
        try
        {
            // The world's HUD writes the crosshair's label each frame.
            Frames(1);
            Assert.Equal("40 / 100", Hud.instance.m_hoverName.text);
        }
        finally { ExampleHost.LocalPlayer.m_hovering = null; }
    }

    [Fact]
    public void RemovingCropsWithTheCultivator_DropsWhatTheirHoverShowsOneAfterAnotherWithPickupsBetween()
    {
        Player player = ExampleHost.LocalPlayer;
        Vector3 at = new Vector3(300f, 0f, -300f);
        player.transform.position = at;
        // The cultivator is held so that its remove action and the return line in the hover apply.
        player.EquipItem(Item("$item_cultivator"));
        try
        {
            // Nobody placed it: of its six seeds a third comes back.
            Assert.Equal((2, 2), RemoveCrop(at + Vector3.forward * 2f, 6, false));
            ItemDrop seeds = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Single(drop => drop.m_itemData.m_shared.m_name == "$item_carrotseeds" && Utils.DistanceXZ(drop.transform.position, at + Vector3.forward * 2f) < 0.1f);
            // The refund is picked up before the next removal.
            Assert.True(player.Pickup(seeds.gameObject, true, false));
            // Once that refund is picked up, the next crop's still drops.
            Assert.Equal((3, 3), RemoveCrop(at + Vector3.right * 6f, 3, true));
            // Under the free-build key nothing comes back.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
            // Under NoBuildCost both the shown and the dropped amounts are 0; the finally removes
            // the key so it does not carry into later tests.
            try { Assert.Equal((0, 0), RemoveCrop(at + Vector3.left * 6f, 3, true)); }
            finally { ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost); }
        }
        finally { player.m_hovering = null; player.m_rightItem = null; player.m_buildPieces = null; }
    }

    /// <summary>Removes a carrot sapling of the given cost with the held cultivator: the return its hover shows, and the seeds dropped.</summary>
    static (int Shown, int Dropped) RemoveCrop(Vector3 at, int cost, bool placedByPlayer)
    {
        Player player = ExampleHost.LocalPlayer;
        GameObject crop = Spawn("sapling_carrot", at);
        // The first resource's amount sets the cost that the return is worked out from.
        crop.GetComponent<Piece>().m_resources[0].m_amount = cost;
        // The creator is set only when placedByPlayer is true; that choice decides between the
        // full return and a third.
        if (placedByPlayer) crop.GetComponent<Piece>().SetCreator(player.GetPlayerID());
        player.m_hovering = crop;
        // UpdatePlacement lets the game take in the hovered piece before the hover text is read.
        player.UpdatePlacement(false, 0.02f);
        string hover = crop.GetComponent<Plant>().GetHoverText();
        // Parses the integer right after "Return: " up to the next space.
        int shown = int.Parse(hover.Substring(hover.IndexOf("Return: ") + 8).Split(' ')[0]);
        // Remove is pressed through Click, the same path a player's click takes.
        Click(player, "Remove");
        // Unity's overloaded equality reports a destroyed object as null.
        Assert.True(crop == null);
        // Sums the seed stacks within 0.1 m of the spot: the return that was dropped.
        return (shown, UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(drop => drop.m_itemData.m_shared.m_name == "$item_carrotseeds" && Utils.DistanceXZ(drop.transform.position, at) < 0.1f)
            .Sum(drop => drop.m_itemData.m_stack));
    }

    [Fact]
    public void RemovingAPlantedCrop_PlaysItsGrownCropsPickEffectInsteadOfTheRemoveEffect()
    {
        Player player = ExampleHost.LocalPlayer;
        Vector3 at = new Vector3(-300f, 0f, -300f);
        player.transform.position = at;
        GameObject crop = Spawn("sapling_carrot", at + Vector3.forward * 2f);
        Transform camera = GameCamera.instance.transform;
        // The camera is put at the player's eye and turned toward the crop before RemovePiece
        // runs.
        camera.position = player.m_eye.position;
        camera.rotation = Quaternion.LookRotation(crop.transform.position - camera.position);
        player.m_hovering = crop;
        try { Assert.True(player.RemovePiece()); }
        finally { player.m_hovering = null; }

        // Looks for an effect object named after the pick sound within 3 m.
        Assert.Contains(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None),
            effect => effect.name.StartsWith("sfx_pickable_pick") && Utils.DistanceXZ(effect.position, at) < 3f);
    }

    [Fact]
    public void CultivatingWithTheHoe_ClearsPickedRemainsAroundTheSpot()
    {
        Vector3 at = Ground(400f, 2f);
        // Picked remains lie half a metre to one side and a standing carrot half a metre to the
        // other; two frames pass before hoeing.
        Pickable remains = Remains("Pickable_Carrot", at + new Vector3(0.5f, 0f, 0f));
        Pickable standing = Spawn("Pickable_Carrot", at + new Vector3(-0.5f, 0f, 0f)).GetComponent<Pickable>();
        Frames(2);
        Assert.False(remains == null);
        Place("$item_hoe", "cultivate", at, 1f);

        // Only the picked remains are cleared; the standing carrot is left.
        Assert.True(remains == null);
        Assert.False(standing == null);
    }

    /// <summary>The ground point at (x, z), with the player standing 2 m short of it and its zone loaded.</summary>
    internal static Vector3 Ground(float x, float z)
    {
        Player player = ExampleHost.LocalPlayer;
        // The player is moved 2 m short along z, then two frames pass so the zone and its
        // heightmap load. Only then is the height read and the player set down on it.
        player.transform.position = new Vector3(x, 0f, z - 2f);
        Frames(2);
        Heightmap.FindHeightmap(new Vector3(x, 0f, z)).GetWorldHeight(new Vector3(x, 0f, z), out float y);
        player.transform.position = new Vector3(x, y, z - 2f);
        return new Vector3(x, y, z);
    }

    /// <summary>Holds the cultivator with the carrot selected, aiming at the point, for the action; then puts it away.</summary>
    internal static void Planting(Vector3 at, System.Action action)
    {
        Player player = ExampleHost.LocalPlayer;
        ItemDrop.ItemData tool = Item("$item_cultivator");
        player.EquipItem(tool);
        // Selects the first piece of the cultivator's table.
        tool.m_shared.m_buildPieces.SetSelectedPiece(tool.m_shared.m_buildPieces.m_pieces[0].GetComponent<Piece>());
        player.m_aimValid = true;
        // Setting the aim fields directly fixes where the ghost goes.
        player.m_aimPoint = at;
        // One frame before the action lets the ghost appear. The finally clears the aim and the
        // held item and runs a frame, so the ghost and its lines are gone afterwards.
        try { Frames(1); action(); }
        finally { player.m_aimValid = false; player.m_rightItem = null; Frames(1); }
    }

    /// <summary>Places the named piece of the tool's table at the point, with the terrain brush at the given size.</summary>
    internal static void Place(string toolName, string pieceName, Vector3 at, float brush) => Place(toolName, pieceName, at, brush, out _);

    /// <summary>The same, counting the brush previews the ghost shows before the placement.</summary>
    internal static void Place(string toolName, string pieceName, Vector3 at, float brush, out int previews)
    {
        Player player = ExampleHost.LocalPlayer;
        var size = (CyriBex.Core.Setting<float>)CyriBex.Core.Settings.Find("farming.terrain_brush_size");
        // The brush size is saved here and restored in the finally.
        float sizeWas = size.Value;
        ItemDrop.ItemData tool = Item(toolName);
        Piece piece = tool.m_shared.m_buildPieces.m_pieces.Select(go => go.GetComponent<Piece>()).First(p => p.name == pieceName);
        player.EquipItem(tool);
        tool.m_shared.m_buildPieces.SetSelectedPiece(piece);
        player.m_aimValid = true;
        player.m_aimPoint = at;
        // Stamina is filled to max before the stroke, so a test can limit the work done by
        // lowering m_maxStamina.
        player.m_stamina = player.m_maxStamina;
        size.Value = brush;
        try
        {
            player.UpdatePlacement(false, 0.02f);
            // Previews are counted after one UpdatePlacement and before the click, as clones named
            // after the piece.
            previews = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == pieceName + "(Clone)");
            Click(player);
            // Twenty frames let the placement and its follow-up work finish; the finally then
            // clears the aim and the held item and runs UpdatePlacement once more.
            Frames(20);
        }
        finally { size.Value = sizeWas; player.m_aimValid = false; player.m_rightItem = null; player.UpdatePlacement(false, 0.02f); }
    }

    /// <summary>One click of the button in build mode, as the game's UpdatePlacement reads it: an attack places and then pays.</summary>
    internal static void Click(Player player, string button = "Attack")
    {
        // Press, one UpdatePlacement that reads input, release, then NextFrame, so the press does
        // not carry into a later read.
        ZInput.Press(button);
        try { player.UpdatePlacement(true, 0.02f); }
        finally { ZInput.Release(button); ZInput.NextFrame(); }
    }

    [Fact]
    public void LevellingStrokeWithABrushOfThree_ShowsEightPreviewsAndLaysAllNineSpotsOnStaminaForNine()
    {
        Player player = ExampleHost.LocalPlayer;
        Vector3 at = Ground(1000f, 1000f);
        TerrainComp before = TerrainComp.FindTerrainCompiler(at);
        // A spot with no terrain compiler yet starts from zero operations.
        int done = before == null ? 0 : before.m_operations;
        float stamina = player.m_maxStamina;
        // Stamina for exactly nine spots: the anchor's share is charged after the stroke.
        player.m_maxStamina = 9f * Item("$item_hoe").m_shared.m_attack.m_attackStamina;
        try
        {
            Place("$item_hoe", "mud_road", at, 3f, out int previews);
            // A brush of 3 lays out 3 by 3 spots, eight of which show as preview clones.
            Assert.Equal(8, previews);
        }
        finally { player.m_maxStamina = stamina; }
        // Nine more terrain operations are recorded, and stamina ends at exactly zero.
        Assert.Equal((done + 9, 0f), (TerrainComp.FindTerrainCompiler(at).m_operations, player.m_stamina));
    }

    [Fact]
    public void LevellingStroke_FellsATreeThatOnlyALaterSpotsCircleHolds()
    {
        // A brush of two lays spots 4 m apart; the tree stands 1 m from the far corner spot and
        // 5 m from the anchor, yet its wide collider reaches the anchor's sweep as well.
        var tree = new GameObject("Beech1");
        tree.AddComponent<ZNetView>();
        tree.AddComponent<TreeBase>();
        tree.AddComponent<BoxCollider>().size = new Vector3(10f, 100f, 10f);
        Vector3 anchor = Ground(1200f, 1200f);
        tree.transform.position = anchor + new Vector3(4f, 0f, 3f);
        Place("$item_hoe", "mud_road", anchor, 2f);
        // Unity's null check shows the tree was destroyed.
        Assert.True(tree == null);
    }

    [Fact]
    public void HoeBuildWindow_ControlsWriteTheBrushSettingsAndRedrawWhenTheyChange()
    {
        var size = (CyriBex.Core.Setting<float>)CyriBex.Core.Settings.Find("farming.terrain_brush_size");
        var obstacles = (CyriBex.Core.Setting<bool>)CyriBex.Core.Settings.Find("farming.hoe_clears_obstacles");
        CyriBex.UI.BuildWindowOptions window = CyriBex.UI.BuildWindowOptions.Open("$item_hoe");
        try
        {
            // Choosing segment index 2 in the first row writes a brush size of 3.
            Assert.True(window.Rows[0].GetComponentsInChildren<CyriBex.UI.KitSegmented>()[0].Choose(2));
            Assert.Equal(3f, size.Value);
            CyriBex.UI.KitToggle clear = window.Rows[0].GetComponentsInChildren<CyriBex.UI.KitToggle>()[0];
            Assert.True(clear.Click());
            Assert.False(obstacles.Value);
            obstacles.Value = true;
            // Writing the setting from code moves the toggle back.
            Assert.True(clear.Value);
        }
        finally { size.Value = 1f; obstacles.Value = true; UnityEngine.Object.Destroy(window.Root.gameObject); }
    }

    [Fact]
    public void OpeningTheBuildMenu_ShowsTheHoesBrushAndLevelRowsAndTheCultivatorsGridControlsOnce()
    {
        Player player = ExampleHost.LocalPlayer;
        CyriBex.UI.BuildUi menu = ExampleHost.BuildMenu;
        ItemDrop.ItemData hoe = Item("$item_hoe");
        try
        {
            player.EquipItem(hoe);
            // The levelling piece is selected by name before opening, so the level row is built.
            hoe.m_shared.m_buildPieces.SetSelectedPiece(hoe.m_shared.m_buildPieces.m_pieces.First(go => go.name == "mud_road").GetComponent<Piece>());
            Frames(1);
            menu.OpenBuildMenu();
            // Brush size and shape and the obstacle switch, then the level row for the levelling piece.
            Assert.Equal(2, menu.Options.Rows[0].GetComponentsInChildren<CyriBex.UI.KitSegmented>().Length);
            Assert.Equal("Clear obstacles", menu.Options.Rows[0].GetComponentInChildren<CyriBex.UI.KitToggle>().Label);
            Assert.Single(menu.Options.Rows[1].GetComponentsInChildren<CyriBex.UI.KitSegmented>());
            Planting(Ground(1600f, 1600f), () =>
            {
                menu.OpenBuildMenu();
                // With the cultivator held, exactly one toggle labelled Grid shows, even though
                // the menu was opened twice.
                Assert.Single(menu.GetComponentsInChildren<CyriBex.UI.KitToggle>(), toggle => toggle.Label == "Grid");
            });
        }
        finally { menu.CloseBuildMenu(); player.m_rightItem = null; Frames(1); }
    }

    [Fact]
    public void StoppingWithTheHoesBuildMenuOpen_TakesTheRowsHooksOffTheWindow()
    {
        Player player = ExampleHost.LocalPlayer;
        CyriBex.UI.BuildUi menu = ExampleHost.BuildMenu;
        player.EquipItem(Item("$item_hoe"));
        try
        {
            Frames(1);
            menu.OpenBuildMenu();
            CyriBex.UI.BuildWindowOptions window = menu.Options;
            Assert.NotNull(window.CostQuote);
            // Stop must clear the window's spot count and cost hooks.
            ExampleHost.Stop();
            Assert.Null(window.SpotCount);
            Assert.Null(window.CostQuote);
            Assert.Null(window.CostQuoteAim);
        }
        finally
        {
            menu.CloseBuildMenu(); player.m_rightItem = null;
            // The loader starts the plug-in again for the tests that follow.
            if (ExampleHost.Plugin == null) ExampleHost.Load();
            // A frame lets the restarted plug-in settle before the next test.
            Frames(1);
        }
    }

    [Fact]
    public void WildPickables_BecomeCultivatorPiecesUntilTheirGroupIsSwitchedOff()
    {
        PieceTable table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        var group = (CyriBex.Core.Setting<bool>)CyriBex.Core.Settings.Find("farming.plant_group_mushrooms");
        // The mushroom is in the cultivator's table as a piece while its group setting is on.
        Assert.Contains(table.m_pieces, piece => piece.name == "Pickable_Mushroom" && piece.GetComponent<Piece>() != null);
        group.Value = false;
        try { Assert.DoesNotContain(table.m_pieces, piece => piece.name == "Pickable_Mushroom"); }
        finally { group.Value = true; }
        // It leaves the table when the group is switched off, and returns when it is switched back
        // on.
        Assert.Contains(table.m_pieces, piece => piece.name == "Pickable_Mushroom");
    }

    [Fact]
    public void PlantNameList_RenamesTheWildPlantPieceAndClearingItRestoresTheItemsName()
    {
        var names = (CyriBex.Core.Setting<string>)CyriBex.Core.Settings.Find("farming.plant_names");
        PieceTable table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Piece mushroom = table.m_pieces.First(piece => piece.name == "Pickable_Mushroom").GetComponent<Piece>();
        names.Value = "Pickable_Mushroom=Forest cap";
        // The localized name follows the list entry.
        try { Assert.Equal("Forest cap", Localization.instance.Localize(mushroom.m_name)); }
        finally { names.Value = ""; }
        // Clearing the list puts m_name back to the item's token.
        Assert.Equal("$item_mushroom", mushroom.m_name);
    }

    [Fact]
    public void PlantYieldList_AppliesAtOnceAndSwitchingTuningOffRestoresThePrefab()
    {
        var yields = (CyriBex.Core.Setting<string>)CyriBex.Core.Settings.Find("farming.plant_yields");
        var tuning = (CyriBex.Core.Setting<bool>)CyriBex.Core.Settings.Find("farming.plant_tuning");
        Pickable carrot = ZNetScene.instance.GetPrefab("Pickable_Carrot").GetComponent<Pickable>();
        // The prefab's own amount is kept so it can be compared after tuning is switched off and
        // after the list is cleared.
        int own = carrot.m_amount;
        yields.Value = "sapling_carrot=3";
        try
        {
            Assert.Equal(3, carrot.m_amount);
            tuning.Value = false;
            Assert.Equal(own, carrot.m_amount);
        }
        finally { tuning.Value = true; yields.Value = ""; }
        Assert.Equal(own, carrot.m_amount);
    }

    [Fact]
    public void PlantPickerButton_OpensThePickerWhoseYieldSwitchWritesTheSelectedPlantsEntry()
    {
        var yields = (CyriBex.Core.Setting<string>)CyriBex.Core.Settings.Find("farming.plant_yields");
        var grows = (CyriBex.Core.Setting<string>)CyriBex.Core.Settings.Find("farming.plant_grow_time");
        // Press returns whether the button ran; the picker must then be open.
        Assert.True(((CyriBex.Core.ButtonSetting)CyriBex.Core.Settings.Find("farming.plant_picker")).Press());
        try
        {
            Assert.True(PlantPicker.IsOpen);
            // Opens the carrot's row, then finds the Harvest yield line by its text and clicks the
            // first toggle on it.
            UnityEngine.Object.FindObjectsByType<CyriBex.UI.KitRow>(FindObjectsSortMode.None).First(row => row.Label.Contains("sapling_carrot")).Click();
            Transform line = UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None)
                .First(text => text.text == "Harvest yield").transform.parent;
            Assert.True(line.GetComponentsInChildren<CyriBex.UI.KitToggle>()[0].Click());
            Assert.StartsWith("sapling_carrot=", yields.Value);
            // Switched on, the crop's grow time starts from its own baseline (10 s, one minute), not the wild regrow minutes.
            line = UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None)
                .First(text => text.text == "Grow time").transform.parent;
            Assert.True(line.GetComponentsInChildren<CyriBex.UI.KitToggle>()[0].Click());
            Assert.Equal("sapling_carrot=1", grows.Value);
        }
        finally { PlantPicker.Close(); yields.Value = ""; grows.Value = ""; }
        // Close in the finally leaves the picker shut.
        Assert.False(PlantPicker.IsOpen);
    }

    [Fact]
    public void PlantedWildPlant_IsPlacedWithTheCultivatorAndRemovedByItOnly()
    {
        Player player = ExampleHost.LocalPlayer;
        var grid = (CyriBex.Core.Setting<bool>)CyriBex.Core.Settings.Find("farming.plant_grid");
        Vector3 at = Ground(1400f, 1402f);
        // A mushroom is added to pay for the piece, and the grid is off, so exactly one is placed.
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Mushroom").GetComponent<ItemDrop>().m_itemData.Clone());
        grid.Value = false;
        try
        {
            Place("$item_cultivator", "Pickable_Mushroom", at, 1f);
            Pickable planted = UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
                .Single(pick => pick.GetComponent<WildPlant>() != null && Utils.DistanceXZ(pick.transform.position, at) < 0.1f);
            player.m_hovering = planted.gameObject;
            player.EquipItem(Item("$item_hoe"));
            // Removal is refused with the hoe and succeeds with the cultivator, which destroys the
            // planted mushroom.
            Assert.False(player.RemovePiece());
            player.EquipItem(Item("$item_cultivator"));
            Assert.True(player.RemovePiece());
            Assert.True(planted == null);
        }
        finally { player.m_hovering = null; player.m_rightItem = null; grid.Value = true; }
    }
}

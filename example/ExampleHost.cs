// The example host: does what BepInEx and the game do for the plug-in, and no more. It sets the
// config folder, registers the core plug-in as loaded, sets up a small world (a local player with
// a cultivator, a hoe and seeds; plant, pickable and beehive prefabs in ZNetScene; the HUD and the
// build menu), adds FarmingPlugin to a GameObject so that Awake starts it, and destroys it as the
// game shuts down.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CyriBex.Core;
using CyriBex.Farming;
using CyriBex.UI;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Farming.Example
{
    public static class ExampleHost
    {
        public const string CoreGuid = "miteren.cyribex.core";

        public static GameObject PluginObject;
        public static FarmingPlugin Plugin;
        public static Player LocalPlayer;
        public static BuildUi BuildMenu;
        static GameObject Prefabs;

        /// <summary>Loads the plug-in as the loader does, with its config in configFolder.</summary>
        public static FarmingPlugin Start(string configFolder)
        {
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = configFolder;
            Chainloader.PluginInfos[CoreGuid] = new PluginInfo { Metadata = new BepInPlugin(CoreGuid, "CyriBex Core", "1.0.0") };
            // BepInEx reads its shortcuts from Unity's key input.
            BepInEx.Configuration.KeyboardShortcut.KeyHeld = Input.GetKey;
            BepInEx.Configuration.KeyboardShortcut.KeyDown = Input.GetKeyDown;
            // The loader starts plug-ins before the game loads its world.
            Load();
            LocalPlayer = MakeWorld();
            LocalPlayer.OnSpawned();
            // The game's first frame: ZoneSystem.Start and the first updates.
            EngineLoop.Tick();
            return Plugin;
        }

        /// <summary>Adds the plug-in to a GameObject of its own, as the loader does, so that Awake starts it.</summary>
        public static FarmingPlugin Load()
        {
            PluginObject = new GameObject("CyriBex.Farming");
            return Plugin = PluginObject.AddComponent<FarmingPlugin>();
        }

        /// <summary>Shuts the plug-in down as the game does at exit: OnDisable, then OnDestroy.</summary>
        public static void Stop()
        {
            if (PluginObject != null) Object.Destroy(PluginObject);
            PluginObject = null;
            Plugin = null;
        }

        /// <summary>The game's managers, item and plant prefabs, and the local player.</summary>
        static Player MakeWorld()
        {
            new ZDOMan();
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<Game>();
            main.AddComponent<EnvMan>();
            // The host loads the world's saved objects; a new world has none.
            ZDOMan.instance.LoadSave();

            // Prefabs are templates kept under an inactive root, as mods keep theirs: they do not
            // wake, and their copies do.
            Prefabs = new GameObject("_Prefabs");
            Prefabs.SetActive(false);
            GameObject carrot = Item("Carrot", "$item_carrot", 50);
            GameObject seeds = Item("CarrotSeeds", "$item_carrotseeds", 100);
            GameObject honey = Item("Honey", "$item_honey", 50);
            GameObject cultivator = Item("Cultivator", "$item_cultivator", 1);
            GameObject hoe = Item("Hoe", "$item_hoe", 1);
            GameObject stone = Item("Stone", "$item_stone", 50);
            GameObject mushroom = Item("Mushroom", "$item_mushroom", 50);

            GameObject pickable = Prefab("Pickable_Carrot");
            pickable.AddComponent<Pickable>().m_itemPrefab = carrot;
            GameObject pickSound = new GameObject("sfx_pickable_pick");
            pickSound.transform.SetParent(Prefabs.transform, false);
            pickable.GetComponent<Pickable>().m_pickEffector.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = pickSound } };
            pickable.AddComponent<SphereCollider>().radius = 0.5f;
            GameObject wild = Prefab("Pickable_Mushroom");
            wild.AddComponent<Pickable>().m_itemPrefab = mushroom;
            wild.AddComponent<SphereCollider>().radius = 0.5f;
            GameObject sapling = Prefab("sapling_carrot");
            Piece crop = sapling.AddComponent<Piece>();
            crop.m_name = "$piece_sapling_carrot";
            crop.m_cultivatedGroundOnly = true;
            crop.m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
            Plant plant = sapling.AddComponent<Plant>();
            plant.m_name = "$piece_sapling_carrot";
            plant.m_needCultivatedGround = true;
            plant.m_biome = Heightmap.Biome.Meadows;
            plant.m_grownPrefabs = new[] { pickable };
            sapling.AddComponent<BoxCollider>();
            GameObject hive = Prefab("Beehive");
            hive.AddComponent<Piece>().m_name = "$piece_beehive";
            hive.AddComponent<Beehive>().m_honeyItem = honey.GetComponent<ItemDrop>();
            hive.AddComponent<BoxCollider>();

            GameObject cultivatorTable = Prefab("_CultivatorPieceTable");
            cultivatorTable.AddComponent<PieceTable>().m_pieces.Add(sapling);
            // The game's cultivator removes nothing by itself.
            cultivatorTable.GetComponent<PieceTable>().m_canRemovePieces = false;
            cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = cultivatorTable.GetComponent<PieceTable>();
            GameObject paths = Prefab("cultivate");
            paths.AddComponent<Piece>().m_name = "$piece_cultivate";
            paths.AddComponent<TerrainOp>().m_settings.m_paintType = TerrainModifier.PaintType.Cultivate;
            GameObject hoeTable = Prefab("_HoePieceTable");
            GameObject road = Prefab("mud_road");
            Piece levelling = road.AddComponent<Piece>();
            levelling.m_name = "$piece_levelground";
            levelling.m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 1 } };
            TerrainOp.Settings level = road.AddComponent<TerrainOp>().m_settings;
            level.m_level = true;
            level.m_paintType = TerrainModifier.PaintType.Dirt;
            hoeTable.AddComponent<PieceTable>().m_pieces.AddRange(new[] { paths, road });
            GameObject compiler = Prefab("_TerrainCompiler");
            compiler.AddComponent<TerrainComp>();
            hoe.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hoeTable.GetComponent<PieceTable>();

            foreach (GameObject prefab in new[] { carrot, seeds, honey, cultivator, hoe, stone, mushroom, pickable, wild, sapling, hive, paths, road, compiler })
                ZNetScene.instance.AddPrefab(prefab);
            ObjectDB.instance.m_items.AddRange(new[] { carrot, seeds, honey, cultivator, hoe, stone, mushroom });

            // The zones loaded around the player make their terrain compilers from this prefab.
            ZoneSystem.instance.m_terrainCompilerPrefab = compiler;

            var body = new GameObject("Player");
            body.AddComponent<ZNetView>();
            Player player = body.AddComponent<Player>();
            player.m_eye = new GameObject("Eye").transform;
            player.m_eye.SetParent(body.transform, false);
            player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            // The player's body is also the "Player" prefab the host reads place distance and eye height from.
            ZNetScene.instance.AddPrefab(body);
            new GameObject("Main Camera").AddComponent<GameCamera>();
            MakeHud();
            Player.m_localPlayer = player;
            Inventory bag = player.GetInventory();
            bag.AddItem(Stack(cultivator, 1));
            bag.AddItem(Stack(hoe, 1));
            bag.AddItem(Stack(seeds, 20));
            bag.AddItem(Stack(stone, 50));
            return player;
        }

        /// <summary>The game's HUD: the crosshair's hover label, the build piece info with its requirement rows, the
        /// centre messages and the build menu (its piece view holding the piece buttons).</summary>
        static void MakeHud()
        {
            var root = new GameObject("Hud");
            Hud hud = root.AddComponent<Hud>();
            hud.m_hoverName = Text(root.transform, "HoverName");
            hud.m_buildSelection = Text(root.transform, "BuildSelection");
            hud.m_pieceDescription = Text(root.transform, "PieceDescription");
            hud.m_requirementItems = Enumerable.Range(0, 4).Select(i => Text(root.transform, "Requirement" + i).transform).ToArray();
            root.AddComponent<MessageHud>();
            BuildMenu = new GameObject("BuildHud", typeof(RectTransform)).AddComponent<BuildUi>();
            BuildMenu.transform.SetParent(root.transform, false);
            BuildMenu.m_pieceView = Rect(BuildMenu.transform, "PieceView", new Vector2(400f, 600f));
            BuildMenu.m_pieceButtonsContainer = Rect(BuildMenu.m_pieceView, "Buttons", Vector2.zero);
            BuildMenu.gameObject.SetActive(false);
        }

        static TMPro.TextMeshProUGUI Text(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<TMPro.TextMeshProUGUI>();
        }

        static RectTransform Rect(Transform parent, string name, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            return rect;
        }

        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform, false);
            go.AddComponent<ZNetView>();
            return go;
        }

        static GameObject Item(string prefab, string name, int maxStack)
        {
            GameObject go = Prefab(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_shared.m_itemType = maxStack == 1 ? ItemDrop.ItemData.ItemType.Tool : ItemDrop.ItemData.ItemType.Material;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        static ItemDrop.ItemData Stack(GameObject prefab, int amount)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        /// <summary>What the example prints: settings by page, the patches in place and the config path.</summary>
        public static IEnumerable<string> Report()
        {
            foreach (SettingsPage page in Settings.Pages)
            {
                yield return "Settings page " + page.PageKey + " (" + page.Title + "):";
                foreach (Setting setting in page.Settings)
                    yield return "  " + setting.Key + " = " + setting.Text;
            }
            yield return "Harmony patches:";
            foreach (var original in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType?.Name + "." + m.Name))
                foreach (string owner in Harmony.GetPatchInfo(original).Owners.Distinct().OrderBy(o => o))
                    yield return "  " + owner + " -> " + original.DeclaringType?.Name + "." + original.Name;
            yield return "Config file: " + Plugin.Config.ConfigFilePath;
        }
    }
}

/*
 * Registers the planting settings and keybinds on a settings page, points each bind at a grid
 * resize or a setting flip, and patches the game so the keys are pumped once a frame for the local
 * player. Every bind is gated by Active, which hands FarmingKeyRules the held tool's build table,
 * the selected piece, place-mode input, open windows and text typing. Init must run first: it
 * fills the four pad bind fields that Suppress reads, and its Ledger entry later nulls every field
 * it set. The two ZInput prefixes ask Suppress whether a pad button should read as untouched.
 */
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using Ledger = CyriBex.Core.Ledger;
using Setting = CyriBex.Core.Setting;

namespace CyriBex.Farming
{
    /// <summary>
    /// The planting settings and keybinds.
    ///
    /// RightControl+arrows resize the grid: Up/Down the rows, Right/Left the columns. The
    /// controller binds pair the arrows with a joystick button; while one of them is held,
    /// the game's own pad buttons are swallowed so they do not act beside it.
    ///
    /// Function keys toggle grid planting, snapping, replanting, random spread and rotation.
    /// All binds only fire while <see cref="Active"/> holds.
    /// </summary>
    internal static class PlantingControls
    {
        internal static Setting<bool> Snapping;
        internal static Setting<bool> Replant;
        internal static Setting<bool> Spread;
        internal static Setting<bool> Rotation;
        internal static Setting<bool> WorldGrid;
        internal static Setting<string> ReplantStyle;

        /// <summary>
        /// The controller binds are kept in fields only so Suppress can ask whether any of them is
        /// held; the keyboard binds are not read again after registration.
        /// </summary>
        static ShortcutSetting _padRowsUp;
        static ShortcutSetting _padRowsDown;
        static ShortcutSetting _padColumnsUp;
        static ShortcutSetting _padColumnsDown;

        internal static void Init(SettingsPage page, Harmony harmony)
        {
            Snapping = page.Toggle("plant_snap", "Grid snapping", true, SettingPolicy.Synced);
            WorldGrid = page.Toggle("plant_world_grid", "World grid", false, SettingPolicy.Synced, true);
            // World grid is registered as depending on Snapping, as Replant style is on Replant
            // below.
            page.Depends(WorldGrid, Snapping);
            Replant = page.Toggle("plant_replant", "Replant on harvest", false, SettingPolicy.Synced);
            ReplantStyle = page.Choice("plant_replant_style", "Replant style", "Harvested crop", ReplantRules.Styles,
                SettingPolicy.Synced, true);
            page.Depends(ReplantStyle, Replant);
            Spread = page.Toggle("plant_spread", "Random spread", false, SettingPolicy.Synced);
            Rotation = page.Toggle("plant_rotation", "Random rotation", true, SettingPolicy.Synced);
            // Each bind takes Active as its gate and a delegate; Resize(true, 1) steps the rows
            // up, Resize(false, -1) the columns down.
            page.Key("plant_rows_up_key", "Increase rows",
                new KeyboardShortcut(KeyCode.UpArrow, KeyCode.RightControl), Active, delegate { Resize(true, 1); });
            page.Key("plant_rows_down_key", "Decrease rows",
                new KeyboardShortcut(KeyCode.DownArrow, KeyCode.RightControl), Active, delegate { Resize(true, -1); });
            page.Key("plant_columns_up_key", "Increase columns",
                new KeyboardShortcut(KeyCode.RightArrow, KeyCode.RightControl), Active, delegate { Resize(false, 1); });
            page.Key("plant_columns_down_key", "Decrease columns",
                new KeyboardShortcut(KeyCode.LeftArrow, KeyCode.RightControl), Active, delegate { Resize(false, -1); });
            // Controller resize binds: an arrow held with a joystick button.
            _padRowsUp = page.Key("plant_pad_rows_up_key", "Controller increase rows",
                new KeyboardShortcut(KeyCode.UpArrow, KeyCode.JoystickButton4), Active, delegate { Resize(true, 1); });
            _padRowsDown = page.Key("plant_pad_rows_down_key", "Controller decrease rows",
                new KeyboardShortcut(KeyCode.DownArrow, KeyCode.JoystickButton4), Active, delegate { Resize(true, -1); });
            _padColumnsUp = page.Key("plant_pad_columns_up_key", "Controller increase columns",
                new KeyboardShortcut(KeyCode.RightArrow, KeyCode.JoystickButton4), Active, delegate { Resize(false, 1); });
            _padColumnsDown = page.Key("plant_pad_columns_down_key", "Controller decrease columns",
                new KeyboardShortcut(KeyCode.LeftArrow, KeyCode.JoystickButton4), Active, delegate { Resize(false, -1); });

            // F6 and F10 each serve two binds: plain F6 flips Replant and LeftShift+F6 Spread,
            // plain F10 Snapping and LeftShift+F10 Rotation.
            page.Key("plant_grid_key", "Toggle grid planting",
                new KeyboardShortcut(KeyCode.F4), Active, delegate { Toggle(GridPlanting.EnabledSetting); });
            page.Key("plant_snap_key", "Toggle grid snapping",
                new KeyboardShortcut(KeyCode.F10), Active, delegate { Toggle(Snapping); });
            page.Key("plant_replant_key", "Toggle replant on harvest",
                new KeyboardShortcut(KeyCode.F6), Active, delegate { Toggle(Replant); });
            page.Key("plant_spread_key", "Toggle random spread",
                new KeyboardShortcut(KeyCode.F6, KeyCode.LeftShift), Active, delegate { Toggle(Spread); });
            page.Key("plant_rotation_key", "Toggle random rotation",
                new KeyboardShortcut(KeyCode.F10, KeyCode.LeftShift), Active, delegate { Toggle(Rotation); });
            PlantingHints.Init();
            // Only the prefixes inside the nested Patches class are applied here.
            harmony.PatchAll(typeof(Patches));

            // After this runs, _padRowsUp is null, so Suppress returns false at once and no pad
            // button is swallowed.
            Ledger.Add("farming planting controls", delegate
            {
                WorldGrid = null;
                Rotation = null;
                Spread = null;
                Replant = null;
                Snapping = null;
                ReplantStyle = null;
                _padColumnsDown = null;
                _padColumnsUp = null;
                _padRowsDown = null;
                _padRowsUp = null;
            });
        }

        internal static bool Active()
        {
            var player = Player.m_localPlayer;
            var tool = player == null ? null : player.GetRightItem();
            // The tool test needs the build table both equal to the cultivator table and non-null,
            // so a tool with no table never matches even if the cultivator table also comes back
            // null.
            return player != null && FarmingKeyRules.Active(
                tool?.m_shared?.m_buildPieces == WildPlants.CultivatorTable() && tool?.m_shared?.m_buildPieces != null,
                GridPlanting.IsCrop(player.GetSelectedPiece()),
                player.TakeInput() && player.InPlaceMode() && !Hud.IsPieceSelectionVisible(),
                WindowInput.AnyWindowOpen,
                Keys.TextInputActive || KitTextField.Typing);
        }

        static void Resize(bool rows, int delta)
        {
            // The current count and the step go to PlantingRules.Resize, and the result is written
            // through SettingsWindow.Write as an invariant-culture string, the same path a
            // settings edit takes.
            var setting = rows ? GridPlanting.RowsSetting : GridPlanting.ColumnsSetting;
            var current = rows ? GridPlanting.Rows : GridPlanting.Columns;
            SettingsWindow.Write(setting, PlantingRules.Resize(current, delta).ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        }

        static void Toggle(Setting<bool> setting)
        {
            // The write is the text opposite of the current value, so a true setting receives
            // "false".
            SettingsWindow.Write(setting, setting.Value ? "false" : "true");
        }

        /// <summary>While a controller resize bind is held, the game's pad buttons are swallowed.</summary>
        static bool Suppress(string name)
        {
            // Testing _padRowsUp alone for null covers all four fields, since Init sets them
            // together and the Ledger entry clears them together; nothing is swallowed unless
            // Active holds and at least one pad bind is held.
            if (_padRowsUp == null || !Active()
                || !(_padRowsUp.IsHeld || _padRowsDown.IsHeld || _padColumnsUp.IsHeld || _padColumnsDown.IsHeld))
                return false;
            switch (name)
            {
                // Only these named pad buttons are swallowed; any other name passes through to the
                // game.
                case "JoyDPadUp":
                case "JoyDPadDown":
                case "JoyDPadLeft":
                case "JoyDPadRight":
                case "JoyHotbarUse":
                case "JoyCamZoomIn":
                case "JoyHotbarLeft":
                case "JoyCamZoomOut":
                case "JoyHotbarRight":
                case "JoyGP":
                case "JoySit":
                case "JoyMiniMapZoomIn":
                case "JoyMiniMapZoomOut":
                    return true;

                default:
                    return false;
            }
        }

        static class Patches
        {
            /// <summary>Pumps the planting keys once a frame for the local player.</summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "Update"), HarmonyPriority(Priority.High)]
            static void Input(Player __instance)
            {
                // Only the local player's Update pumps the keys, so other Player instances do not
                // pump them again in the same frame.
                if (__instance != Player.m_localPlayer) return;
                Keys.PumpFarmingPlanting();
            }

            /// <summary>A held resize bind swallows the pad button presses.</summary>
            [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
            static bool Down(string name, ref bool __result, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, this one skips too and
                // leaves __result as that prefix set it.
                if (!__runOriginal) return false;
                // Returning false skips ZInput.GetButtonDown with __result false, so the game
                // reads the button as not pressed.
                if (!Suppress(name)) return true;
                __result = false;
                return false;
            }

            /// <summary>A held resize bind swallows the pad buttons held.</summary>
            [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
            static bool Held(string name, ref bool __result, bool __runOriginal = true)
            {
                // Same rule as the press prefix, applied to GetButton so a held pad button also
                // reads as released.
                if (!__runOriginal) return false;
                if (!Suppress(name)) return true;
                __result = false;
                return false;
            }
        }
    }
}

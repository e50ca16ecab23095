/*
 * Adds settings controls to the build window: a hoe row with brush and obstacle options, a second
 * row with level mode and undo when terrain tools are available, and a cultivator row with grid
 * and spacing options. Each control writes its setting through Write, which then calls Sync. Bind
 * stores the window, a refresh delegate and the settings to watch, and hooks Sync to each
 * setting's Changed event, so any change redraws the controls and notifies the window. OnDisable
 * removes those subscriptions and clears the window hooks this component set. The teardown
 * registered by Init disables every instance.
 */
#pragma warning disable CS0626
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Farming
{
    internal sealed class BuildControls : MonoBehaviour
    {
        private BuildWindowOptions _window;
        /// <summary>
        /// Settings whose Changed events call Sync. This is null before Bind and after OnDisable,
        /// and OnDisable returns early when it is null.
        /// </summary>
        private Setting[] _settings;
        private Action _refresh;
        /// <summary>
        /// Set only on the terrain-tools path, so a non-null value tells OnDisable that the history
        /// and selection handlers were attached.
        /// </summary>
        private GameObject _level;
        /// <summary>
        /// The level and undo row comes from its own AddRow call, so teardown hides it separately.
        /// </summary>
        private GameObject _levelRow;

        /// <summary>
        /// The teardown unsubscribes Open and then deactivates each live BuildControls object,
        /// which makes Unity run OnDisable and drop that instance's subscriptions.
        /// </summary>
        internal static void Init()
        {
            BuildWindowOptions.Opening += Open;
            Ledger.Add("farming build controls", delegate
            {
                BuildWindowOptions.Opening -= Open;
                foreach (BuildControls control in
                         Object.FindObjectsByType<BuildControls>(
                             FindObjectsSortMode.None))
                {
                    if (control._levelRow != null)
                    {
                        control._levelRow.SetActive(false);
                    }

                    control.gameObject.SetActive(false);
                }
            });
        }

        /// <summary>
        /// Each matching call adds a new row with its own component. The hoe always gets one. The
        /// cultivator gets one only when the panel surface is permitted and a grid setting exists.
        /// </summary>
        private static void Open(string tool, BuildWindowOptions window)
        {
            if (tool == "$item_hoe")
            {
                window.AddRow().gameObject
                    .AddComponent<BuildControls>().Hoe(window);
            }

            if (tool == "$item_cultivator"
                && PanelOwners.CanUse(PanelSurface.BuildControls)
                && GridPlanting.EnabledSetting != null)
            {
                window.AddRow().gameObject
                    .AddComponent<BuildControls>().Cultivator(window);
            }
        }

        private void Cultivator(BuildWindowOptions window)
        {
            Setting<bool> gridSetting = GridPlanting.EnabledSetting;
            Setting<float> rowsSetting = GridPlanting.RowsSetting;
            Setting<float> columnsSetting = GridPlanting.ColumnsSetting;
            Setting<float> spacingSetting = PlantSpacing.Setting;

            // The callback stores the bool as the text "true" or "false".
            KitToggle grid = Kit.Toggle(transform, FarmWords.Get("Grid"), GridPlanting.On,
                value => Write(gridSetting, value ? "true" : "false"));
            Kit.Label(transform, "Rows", FarmWords.Get("Rows"));
            // Both steppers are limited to 1 through 10 and write whole numbers using the
            // invariant culture.
            KitStepper rows = Kit.Stepper(transform, GridPlanting.Rows, PlantGrid.Min, PlantGrid.Max,
                value => Write(rowsSetting, value.ToString(CultureInfo.InvariantCulture)));
            Kit.Label(transform, "Columns", FarmWords.Get("Columns"));
            KitStepper columns = Kit.Stepper(transform, GridPlanting.Columns, PlantGrid.Min, PlantGrid.Max,
                value => Write(columnsSetting, value.ToString(CultureInfo.InvariantCulture)));
            TextMeshProUGUI spacingLabel = Kit.Label(transform, "Spacing", FarmWords.Get("Wild plant spacing"));
            // The slider runs from 0 to 3 in 0.25 steps. The format "0.##" drops trailing zeros,
            // so 1.25 is stored as "1.25" and 2 as "2", whatever the player's locale.
            KitSlider spacing = Kit.Slider(transform, 0f, PlantSpacingRules.Max, PlantSpacing.Value, PlantSpacingRules.Step,
                value => Write(spacingSetting, value.ToString("0.##", CultureInfo.InvariantCulture)));
            spacing.ZeroLabel = FarmWords.Get("Auto");
            spacing.Unit = "m";

            // The refresh reads values back from the settings instead of keeping control state, so
            // a write that was refused puts the control back. The wild plants setting is watched
            // because the spacing controls are shown only while it is on.
            Bind(window, delegate
            {
                grid.SetValueWithoutNotify(GridPlanting.On);
                grid.Locked = !gridSetting.Editable;
                grid.Interactable = gridSetting.Editable;
                rows.Value = GridPlanting.Rows;
                rows.Interactable = rowsSetting.Editable;
                columns.Value = GridPlanting.Columns;
                columns.Interactable = columnsSetting.Editable;
                spacingLabel.gameObject.SetActive(WildPlants.On);
                spacing.gameObject.SetActive(WildPlants.On);
                spacing.Value = PlantSpacing.Value;
                spacing.Locked = !spacingSetting.Editable;
            }, gridSetting, rowsSetting, columnsSetting, spacingSetting, WildPlants.EnabledSetting);
        }

        private void Hoe(BuildWindowOptions window)
        {
            Setting<float> sizeSetting = TerrainBrush.SizeSetting;
            Setting<string> shapeSetting = TerrainBrush.ShapeSetting;
            Setting<bool> obstaclesSetting = ObstacleClear.EnabledSetting;

            TextMeshProUGUI brushLabel = Kit.Label(transform, "Brush", FarmWords.Get("Brush"));
            // Index i is shown as i + 1, so the five segments map to sizes 1 to 5. Labels use the
            // current culture, but the written value uses the invariant culture.
            string[] sizes = new string[TerrainBrushRules.MaxSize];
            for (int i = 0; i < sizes.Length; i++)
            {
                sizes[i] = (i + 1).ToString(CultureInfo.CurrentCulture);
            }

            KitSegmented size = Kit.Segmented(transform, sizes, 0,
                index => Write(sizeSetting, (index + 1).ToString(CultureInfo.InvariantCulture)));
            KitSegmented shape = Kit.Segmented(transform,
                new[] { FarmWords.Get("Square"), FarmWords.Get("Round") }, 0,
                index => Write(shapeSetting, TerrainBrushRules.Shapes[index]));
            KitToggle obstacles = Kit.Toggle(transform, FarmWords.Get("Clear obstacles"), ObstacleClear.On,
                value => Write(obstaclesSetting, value ? "true" : "false"));
            window.SpotCount = TerrainBrush.SpotCount;

            // The rules turn the stored size and shape into segment indices. Their shapeEdit
            // result, not shapeSetting.Editable, decides whether the shape control can be used.
            Action brush = () =>
            {
                (int index, int shapeIndex, bool shapeEdit) = TerrainBrushRules.Controls(
                    sizeSetting.Value, shapeSetting.Value, shapeSetting.Editable);
                size.Index = index;
                size.Interactable = sizeSetting.Editable;
                shape.Index = shapeIndex;
                shape.Interactable = shapeEdit;
                obstacles.SetValueWithoutNotify(obstaclesSetting.Value);
                obstacles.Locked = !obstaclesSetting.Editable;
                obstacles.Interactable = obstaclesSetting.Editable;
            };

            // Without terrain tools only the three brush settings are bound, and _level stays
            // null, so OnDisable skips the extra unsubscriptions.
            if (!TerrainTools.Available)
            {
                Bind(window, brush, sizeSetting, shapeSetting, obstaclesSetting);
                return;
            }

            window.CostQuoteAim = TerrainTools.CardQuoteAim;
            window.CostQuote = TerrainTools.CardQuote;

            Setting<string> modeSetting = TerrainTools.ModeSetting;
            ButtonSetting undoSetting = TerrainTools.UndoSetting;

            // The terrain options get a row of their own, with the
            // labels of both rows sharing one width.
            RectTransform line = window.AddRow();
            TextMeshProUGUI levelLabel = Kit.Label(line, "Level", FarmWords.Get("Level"));
            // Both labels get the wider of their preferred widths, rounded up. For example, 41.3
            // and 37.8 give 42, so the controls in both rows line up.
            float width = Mathf.Ceil(Mathf.Max(
                brushLabel.GetPreferredValues().x, levelLabel.GetPreferredValues().x));
            TipParts.Size(brushLabel, 0f, width, 0f);
            TipParts.Size(levelLabel, 0f, width, 0f);

            KitSegmented level = Kit.Segmented(line,
                new[] { FarmWords.Get("Native"), FarmWords.Get("Lower"), FarmWords.Get("Reset"), FarmWords.Get("Ramp") }, 0,
                index => Write(modeSetting, TerrainToolRules.Modes[index]));
            TipParts.Size(TipParts.Stack(line, "Spacer", true), 1f, 0f, 0f);

            KitButton undo = Kit.Button(line, FarmWords.Get("Undo"), undoSetting.Click);
            undo.Glyph = "undo";
            undo.Compact = true;
            undo.Fit = true;

            TextMeshProUGUI count = Kit.Label(line, "UndoCount", "");
            Theme.StyleText(count, TextRole.Caption);
            count.color = Theme.TextDim;

            // _level also tells OnDisable that the three handlers below were attached.
            _level = level.gameObject;
            _levelRow = line.gameObject;
            // Undo changes arrive through this event rather than a setting subscription, since
            // undoSetting is not among the bound settings.
            TerrainTools.HistoryChanged += Sync;
            TerrainTools.TerrainMapChanged += RefreshTerrainQuote;
            window.SelectionChanged += Selected;
            Bind(window, () =>
            {
                // The brush controls are refreshed first. The rules then use the selected piece's
                // name, or null, to decide whether the level row shows and what undo displays.
                brush();
                (bool shown, int index, bool editable, bool undoAvailable, int history) = TerrainToolRules.Controls(
                    window.Selected != null ? window.Selected.m_name : null,
                    modeSetting.Value, undoSetting.Editable, TerrainTools.UndoCount);
                // Visibility and text are compared before they are assigned, so each refresh skips
                // updates that would change nothing.
                if (levelLabel.gameObject.activeSelf != shown)
                {
                    levelLabel.gameObject.SetActive(shown);
                }

                if (level.gameObject.activeSelf != shown)
                {
                    level.gameObject.SetActive(shown);
                }

                level.Index = index;
                level.Interactable = modeSetting.Editable;
                undo.Interactable = editable;
                // With history 3 this reads "3 of 5" in the fallback format.
                string text = undoAvailable
                    ? Lang.T("farming.terrain_undo_count", "{0} of {1}", history, TerrainToolRules.HistoryLimit) : "";
                if (count.text != text)
                {
                    count.text = text;
                }
            }, sizeSetting, shapeSetting, obstaclesSetting, modeSetting);
            // This runs last, after Sync is hooked to HistoryChanged and the refresh is bound.
            TerrainTools.RefreshUndoCount();
        }

        /// <summary>
        /// Selecting another piece can show or hide the level control. The window is notified only
        /// when that visibility actually changed between before and after the refresh.
        /// </summary>
        private void Selected(Piece piece)
        {
            bool wasShown = _level.activeSelf;
            _refresh();
            if (_level.activeSelf != wasShown)
            {
                _window.Changed();
            }
        }

        /// <summary>
        /// Sync depends on _refresh and _window, so it works only after this has set them. The
        /// closing Sync draws the initial values.
        /// </summary>
        private void Bind(BuildWindowOptions window, Action refresh,
            params Setting[] settings)
        {
            _window = window;
            _refresh = refresh;
            _settings = settings;
            foreach (Setting setting in settings)
            {
                setting.Changed += Sync;
            }

            Sync();
        }

        /// <summary>
        /// A setting that can't be edited is left unwritten, but Sync still runs, so the control is
        /// redrawn from the unchanged value and the user's choice is undone.
        /// </summary>
        private void Write(Setting setting, string value)
        {
            if (setting.Editable)
            {
                SettingsWindow.Write(setting, value);
            }

            Sync();
        }

        private void Sync()
        {
            _refresh();
            _window.Changed();
        }

        /// <summary>
        /// The window is redrawn only when the quote's aim point lies inside the changed heightmap
        /// within the brush radius. The 2D point's y becomes the world z. A null aim ignores the
        /// change.
        /// </summary>
        private void RefreshTerrainQuote(Heightmap map)
        {
            Vector2? aim = TerrainTools.CardQuoteAim(Player.m_localPlayer, _window.Selected);
            if (aim is { } point && map.IsPointInside(new Vector3(point.x, 0f, point.y),
                    TerrainToolRules.BrushRadius(TerrainBrush.Size)))
            {
                _window.Changed();
            }
        }

        /// <summary>
        /// Each window hook is cleared only if it still equals this component's delegate, so a hook
        /// set by something else stays in place. The closing Changed call redraws the window
        /// without these hooks.
        /// </summary>
        private void OnDisable()
        {
            if (_settings == null)
            {
                return;
            }

            foreach (Setting setting in _settings)
            {
                setting.Changed -= Sync;
            }

            _settings = null;
            TerrainTools.TerrainMapChanged -= RefreshTerrainQuote;
            if (_level != null)
            {
                TerrainTools.HistoryChanged -= Sync;
                _window.SelectionChanged -= Selected;
                _level = null;
            }

            // Casting the method group gives a delegate, so == compares delegates by target and
            // method.
            if (_window.SpotCount == (Func<Piece, int>)TerrainBrush.SpotCount)
            {
                _window.SpotCount = null;
            }

            if (_window.CostQuoteAim == (Func<Player, Piece, Vector2?>)TerrainTools.CardQuoteAim)
            {
                _window.CostQuoteAim = null;
            }

            if (_window.CostQuote
                == (Func<Player, Piece, Vector2?, (int?, IReadOnlyList<(ItemDrop.ItemData Item, int Count, int Had)>)?>)
                TerrainTools.CardQuote)
            {
                _window.CostQuote = null;
            }

            _window.Changed();
        }
    }
}

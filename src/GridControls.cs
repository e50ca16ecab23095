using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Farming
{
    // Grid and spacing controls shown on the build menu while the cultivator
    // is held. Added fresh every time the menu opens.
    sealed class GridControls : MonoBehaviour
    {
        GameObject _row;
        GameObject _spacingRow;
        KitSlider _spacing;
        // A bar of its own, holding the controls.
        KitPanel _fallback;
        KitToggle _on;
        KitStepper _rows, _columns;

        // The window these controls are sitting on.
        BuildUi _ui;
        RectTransform _plank;
        bool _settling;

        internal static void Init(Harmony harmony)
        {
            harmony.PatchAll(typeof(Patches));
            Ledger.Add("farming grid controls", () =>
            {
                // Inactive copies are found too, so none outlive the teardown.
                foreach (var c in UnityEngine.Object.FindObjectsByType<GridControls>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    UnityEngine.Object.Destroy(c);
            });
        }

        // Any earlier copy is cleared first, so a second open does not find the
        // first one still holding its listeners.
        static void Open(BuildUi ui)
        {
            // Only while the held tool's build table is the cultivator's, and only as the fallback
            // for the options area's cultivator row (BuildControls), which holds the surface when free.
            if (ui == null || Player.m_localPlayer == null || PanelOwners.CanUse(PanelSurface.BuildControls) ||
                Player.m_localPlayer.m_buildPieces != WildPlants.CultivatorTable()) return;
            var old = ui.GetComponent<GridControls>();
            // Destroy is deferred to the end of the frame, so Clear runs now to drop the old
            // listeners and watch before the new copy adds its own.
            if (old != null) { old.Clear(); UnityEngine.Object.Destroy(old); }

            var self = ui.gameObject.AddComponent<GridControls>();
            self._ui = ui;
            var panel = self._fallback = Kit.Panel(ui.transform, null, 580f);
            var rect = (RectTransform)panel.transform;
            // Not stretched, so it settles by its own size; pivoted at its
            // bottom centre so Place can set where its bottom edge goes.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // With this pivot the panel's position is the middle of its bottom edge.
            rect.pivot = new Vector2(0.5f, 0f);
            self.Build(panel.Content);
            self.Watch();
            self.Again();
        }

        static RectTransform Plank(BuildUi ui)
        {
            // The piece view's ancestor that sits directly on the window.
            var plank = ui.m_pieceView;
            if (plank == null) return null;
            // A parent that is not a RectTransform ends the walk at null, and then no plank is
            // returned.
            while (plank.parent != null && plank.parent != ui.transform)
                plank = plank.parent as RectTransform;
            return plank != null && plank.parent == ui.transform ? plank : null;
        }

        // Places the panel again whenever the window's size changes.
        void Watch()
        {
            _plank = Plank(_ui);
            if (_plank == null) return;
            // A watch of its own: an earlier copy's Clear has already set its watch to be destroyed
            // at the end of the frame.
            var watch = _plank.gameObject.AddComponent<WindowWatch>();
            watch.Changed = Again;
        }

        // A few frames apart rather than one: a building row's own size settles
        // over these.
        void Again()
        {
            // Repeated size changes fold into one pending placement. A coroutine cannot start on
            // an inactive object.
            if (_settling || !isActiveAndEnabled) return;
            _settling = true;
            StartCoroutine(Settle());
        }

        IEnumerator Settle()
        {
            yield return null;
            yield return null;
            _settling = false;
            Place();
        }

        // Decides whether the panel fits inside the window between its bottom
        // and the lowest piece button, or goes above it, and moves it there.
        void Place()
        {
            if (_fallback == null || _ui == null) return;
            if (_plank == null) _plank = Plank(_ui);
            if (_plank == null) return;

            // World corners come in the order bottom left, top left, top right, bottom right.
            _plank.GetWorldCorners(Corners);
            // Dividing by the window's scale turns world distances into window units. A zero scale
            // would divide by zero.
            var scale = _ui.transform.lossyScale.y;
            if (scale <= 0f) return;

            var rect = (RectTransform)_fallback.transform;
            // Measured, not given, in the window's own units.
            var height = rect.rect.height * rect.lossyScale.y / scale;

            // The lowest bottom edge of the active piece buttons.
            var buttons = _ui.m_pieceButtonsContainer;
            // NaN stands for no active button seen. Then the plank's whole height counts as free.
            float top = float.NaN;
            if (buttons != null)
                for (int i = 0; i < buttons.childCount; i++)
                {
                    var child = buttons.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeSelf) continue;
                    child.GetWorldCorners(ButtonCorners);
                    top = float.IsNaN(top) ? ButtonCorners[0].y : Mathf.Min(top, ButtonCorners[0].y);
                }
            var bottom = Corners[0].y;
            // With the bottom at y 100, the lowest button at 400 and scale 2, there are 150 units
            // free.
            var free = float.IsNaN(top) ? (Corners[1].y - bottom) / scale : (top - bottom) / scale;
            var spot = GridPanelRules.Spot(free, height);

            var centre = (Corners[0].x + Corners[3].x) * 0.5f;
            var at = GridPanelRules.PivotY(spot, bottom, Corners[1].y, scale);
            rect.position = new Vector3(centre, at, rect.position.z);
            // Drawn last means drawn on top.
            rect.SetAsLastSibling();  // On top of whatever it now overlaps.
        }

        // Two bars: the grid's switch, rows and columns first, then the wild
        // plant spacing when there is one to change.
        void Build(Transform parent)
        {
            _row = new GameObject("Farming grid controls", typeof(RectTransform));
            _row.transform.SetParent(parent, false);
            var layout = _row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;

            _on = Kit.Toggle(_row.transform, FarmWords.Get("Grid"), GridPlanting.On,
                (bool value) => SettingsWindow.Write(GridPlanting.EnabledSetting,
                                  value ? "true" : "false"));

            Kit.Label(_row.transform, "Rows", FarmWords.Get("Rows"));
            // Rows and columns step from 1 to 10.
            _rows = Kit.Stepper(_row.transform, GridPlanting.Rows, PlantGrid.Min, PlantGrid.Max,
                                (int n) => SettingsWindow.Write(GridPlanting.RowsSetting,
                                  n.ToString(CultureInfo.InvariantCulture)));

            Kit.Label(_row.transform, "Columns", FarmWords.Get("Columns"));
            _columns = Kit.Stepper(_row.transform, GridPlanting.Columns, PlantGrid.Min, PlantGrid.Max,
                                (int n) => SettingsWindow.Write(GridPlanting.ColumnsSetting,
                                  n.ToString(CultureInfo.InvariantCulture)));

            // Spacing only while wild plants are on, so it is not offered when
            // the thing it changes is not there either.
            if (PlantSpacing.Setting != null && WildPlants.On)
            {
                _spacingRow = new GameObject("Farming spacing controls", typeof(RectTransform));
                _spacingRow.transform.SetParent(parent, false);
                var row = _spacingRow.AddComponent<HorizontalLayoutGroup>();
                row.spacing = 8f;
                row.childAlignment = TextAnchor.MiddleLeft;
                row.childControlWidth = row.childControlHeight = true;
                row.childForceExpandWidth = row.childForceExpandHeight = false;

                Kit.Label(_spacingRow.transform, "Spacing", FarmWords.Get("Wild plant spacing"));
                _spacing = Kit.Slider(_spacingRow.transform, 0f, 3f,
                    PlantSpacing.Value, 0.25f,
                    (float v) => SettingsWindow.Write(PlantSpacing.Setting, v.ToString("0.##",
                        CultureInfo.InvariantCulture)));
                // Zero shows as a word rather than a distance.
                _spacing.ZeroLabel = FarmWords.Get("Auto");
                _spacing.Unit = "m";
            }

            Sync();
            Listen(true);
        }

        // Reads the settings back into the controls, so a change made elsewhere
        // while the window is open is shown.
        void Sync()
        {
            // A settings event can still arrive after the controls were destroyed. This copy then
            // removes itself.
            if (_row == null) { Destroy(this); return; }
            _on.SetValueWithoutNotify(GridPlanting.On);
            _rows.Value = GridPlanting.Rows;
            _columns.Value = GridPlanting.Columns;
            if (_spacing != null && PlantSpacing.Setting != null)
            {
                // The tolerance keeps a value that barely differs from being written back to the
                // slider.
                if (Mathf.Abs(_spacing.Value - PlantSpacing.Value) > 0.001f)
                    _spacing.Value = PlantSpacing.Value;
                var locked = !PlantSpacing.Setting.Editable;
                if (_spacing.Locked != locked) _spacing.Locked = locked;
            }
        }

        void Listen(bool on)
        {
            Hear(GridPlanting.EnabledSetting, on);
            Hear(GridPlanting.RowsSetting, on);
            Hear(GridPlanting.ColumnsSetting, on);
            Hear(PlantSpacing.Setting, on);
        }

        void Hear(Setting setting, bool on)
        {
            // The spacing setting may be null, and then there is nothing to hear.
            if (setting == null) return;
            if (on) setting.Changed += Sync;
            else setting.Changed -= Sync;
        }

        void Clear()
        {
            Listen(false);
            if (_plank != null)
            {
                var watch = _plank.GetComponent<WindowWatch>();
                // The handler is dropped first because the deferred Destroy leaves the watch able
                // to fire for the rest of this frame.
                if (watch != null) { watch.Changed = null; Destroy(watch); }
                _plank = null;
            }
            // Hidden now, since Destroy only happens at the end of the frame.
            if (_row != null) { _row.SetActive(false); Destroy(_row); }
            if (_spacingRow != null) { _spacingRow.SetActive(false); Destroy(_spacingRow); }
            _spacing = null;
            if (_fallback != null) { _fallback.gameObject.SetActive(false); Destroy(_fallback.gameObject); }
        }

        /// <summary>
        /// Disabling tears the controls down just as destroying does. Nothing rebuilds them until
        /// the menu opens again.
        /// </summary>
        void OnDisable() { Clear(); }
        void OnDestroy() { Clear(); }

        // On the window's plank, reporting when its size changes.
        sealed class WindowWatch : MonoBehaviour
        {
            internal Action Changed;
            void OnRectTransformDimensionsChange() { if (Changed != null) Changed(); }
        }

        /// <summary>
        /// Shared buffers, so placing does not allocate corner arrays each time.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        static readonly Vector3[] ButtonCorners = new Vector3[4];

        static class Patches
        {
            // Postfix, so the view is already built.
            [HarmonyPostfix, HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
            static void Opened(BuildUi __instance) { Open(__instance); }
        }
    }
}

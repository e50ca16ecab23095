using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming {
    /// <summary>
    /// How far wild plants are kept apart: by the setting, or at Auto by each plant's known kind or
    /// its measured width.
    /// </summary>
    public static class PlantSpacing {
        private static Setting<float> _spacing;

        /// <summary>The setting itself, so the page shows how it stands as the others do.</summary>
        internal static Setting<float> Setting => _spacing;

        /// <summary>
        /// The setting's value right now. Zero before it is set up.
        /// </summary>
        public static float Value => _spacing == null ? 0f : _spacing.Value;

        public static void Init(SettingsPage page) {
            // Zero is shown as Auto, and Resolve reads zero as each plant's own block; otherwise
            // the slider moves in steps of 0.25 up to 3.
            _spacing = page.LabelZero(page.Slider("plant_spacing", "Wild plant spacing", 0f, 0f, PlantSpacingRules.Max, PlantSpacingRules.Step, SettingPolicy.Restart, false),
                "Auto");

            // Spacing is applied again whenever the setting moves.
            _spacing.Changed += WildPlants.ApplySpacing;
            // On the way out the handler is taken off and the measured widths forgotten, so a
            // later Init measures afresh.
            Ledger.Add("farming plant spacing", () => {
                if (_spacing != null) _spacing.Changed -= WildPlants.ApplySpacing;
                _spacing = null;
                Widths.Clear();
            });
        }

        /// <summary>The block a plant with this prefab keeps, from the setting or, at Auto, from its kind or its measured width.</summary>
        public static float Of(string prefab) {
            float width;
            // A prefab not measured yet reads as width zero, which Measured turns into the
            // Fallback block of 1.
            if (string.IsNullOrEmpty(prefab) || !Widths.TryGetValue(prefab, out width)) width = 0f;
            return PlantSpacingRules.Resolve(Value, PlantSpacingRules.Auto(prefab, width));
        }

        /// <summary>The radius a plant with this prefab keeps clear, its block less the gap.</summary>
        public static float BlockRadius(string prefab) {
            return PlantSpacingRules.BlockRadius(Of(prefab));
        }

        /// <summary>
        /// The widest level span of a prefab's model, measured once per prefab. Only enabled mesh
        /// renderers that are active under the root are counted.
        /// </summary>
        internal static void Measure(string prefab, GameObject root) {
            // Each prefab is measured once. A known kind is never measured, since its fixed block
            // wins over any width.
            if (string.IsNullOrEmpty(prefab) || root == null || Widths.ContainsKey(prefab)) return;
            float known;
            if (PlantSpacingRules.Known(prefab, out known)) return;
            Transform rootTransform = root.transform;
            Vector3 lossy = rootTransform.lossyScale;
            bool any = false;
            float minX = 0, maxX = 0, minZ = 0, maxZ = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) {
                // Only mesh and skinned mesh renderers count, so particles, trails and the like
                // add nothing to the width.
                if (r == null || !r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // Inactive children are fetched above only to be sorted out here, by whether they
                // are active under the root.
                if (!WildPlants.ActiveUnder(root, r.gameObject)) continue;
                Bounds b = r.localBounds;
                // The eight corners of each renderer's local box are taken into the root's space
                // and scaled back by the root's world scale, so the span is in world units along
                // the root's own axes.
                for (int corner = 0; corner < 8; corner++) {
                    Vector3 point = b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 p = Vector3.Scale(rootTransform.InverseTransformPoint(r.transform.TransformPoint(point)), lossy);
                    // The first corner seeds the bounds, so a model away from the origin is not
                    // stretched to reach zero.
                    if (!any) { minX = maxX = p.x; minZ = maxZ = p.z; any = true; continue; }
                    if (p.x < minX) minX = p.x;
                    if (p.x > maxX) maxX = p.x;
                    if (p.z < minZ) minZ = p.z;
                    if (p.z > maxZ) maxZ = p.z;
                }
            }

            // With nothing counted the width is zero, and Measured then gives the Fallback block.
            Widths[prefab] = any ? PlantSpacingRules.Footprint(minX, maxX, minZ, maxZ) : 0f;
        }

        private static readonly Dictionary<string, float> Widths = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The decisions behind how far wild plants are kept apart, on their own with nothing of the game
    /// behind them.
    /// </summary>
    public static class PlantSpacingRules {
        public const float Min = 0.25f;
        public const float Max = 3f;
        public const float Step = 0.25f;

        /// <summary>The block a plant we cannot measure is kept apart by.</summary>
        public const float Fallback = 1f;

        /// <summary>The smallest and largest block a plant is measured as keeping to its own.</summary>
        public const float MeasuredMin = 0.5f;
        public const float MeasuredMax = 2f;

        /// <summary>The share of the measured width a block takes.</summary>
        public const float WidthShare = 0.6f;

        /// <summary>Gap taken off a block for its radius, and the smallest radius there is.</summary>
        public const float Gap = 0.05f;

        /// <summary>
        /// True when the prefab is one of the kinds with a fixed block, which is then given out.
        /// </summary>
        public static bool Known(string prefab, out float spacing) {
            spacing = 0f;
            return !string.IsNullOrEmpty(prefab) && Kinds.TryGetValue(prefab, out spacing);
        }

        /// <summary>The width and depth a model spans, taking the wider of the two since the block is the same every way round.</summary>
        public static float Footprint(float minX, float maxX, float minZ, float maxZ) {
            float width = maxX - minX;
            float depth = maxZ - minZ;
            float widest = width > depth ? width : depth;
            // Zero, negative, NaN and infinite spans all come out as zero.
            return widest > 0f && !float.IsNaN(widest) && !float.IsInfinity(widest) ? widest : 0f;
        }

        /// <summary>The block for a plant of this width, rounded up to a step and kept within the measured range.</summary>
        public static float Measured(float width) {
            // The negated test also catches NaN.
            if (!(width > 0f) || float.IsInfinity(width)) return Fallback;
            // The block is 0.6 of the width, rounded up to a step; taking off 0.001 keeps an exact
            // step from going one up on float error. Width 1.3 gives 0.78, rounded up to 1; width
            // 2.5 gives 1.5 exactly.
            float block = (float)System.Math.Ceiling(width * WidthShare / Step - 0.001f) * Step;
            // Width 0.3 gives 0.25, raised to 0.5; width 4 gives 2.5, held to 2.
            if (block < MeasuredMin) return MeasuredMin;
            return block > MeasuredMax ? MeasuredMax : block;
        }

        /// <summary>The block a plant is kept apart by at Auto, from its prefab and its measured width.</summary>
        public static float Auto(string prefab, float width) {
            float spacing;
            return Known(prefab, out spacing) ? spacing : Measured(width);
        }

        /// <summary>
        /// The block a plant is read as keeping to its own, whichever the setting asks, pinned to the
        /// range the page shows. Zero or less keeps it to each plant's own block.
        /// </summary>
        public static float Resolve(float setting, float auto) {
            // Zero, negative and NaN settings all mean Auto.
            if (!(setting > 0f)) return auto;
            // A setting between zero and 0.25 is raised to 0.25, not read as Auto.
            if (setting < Min) return Min;
            return setting > Max ? Max : setting;
        }

        /// <summary>The radius a plant keeps clear, its block less the gap, never below the gap.</summary>
        public static float BlockRadius(float spacing) {
            float radius = spacing - Gap;
            // A block of 1 keeps a radius of 0.95; a block of 0.1 or less keeps 0.05.
            return radius > Gap ? radius : Gap;
        }

        /// <summary>
        /// True when both the cell and the hit are wild plants of the same kind.
        /// </summary>
        public static bool SeesThrough(bool cellIsWildPlant, bool hitIsWildPlant, bool sameKind) {
            return cellIsWildPlant && hitIsWildPlant && sameKind;
        }

        /// <summary>
        /// Looked up without case. A prefab listed here is never measured.
        /// </summary>
        private static readonly Dictionary<string, float> Kinds = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase) {
            { "RaspberryBush", 1.5f },
            { "BlueberryBush", 1.5f },
            { "LingonberryBush", 1.5f },
            { "CloudberryBush", 1f },
            { "Pickable_Mushroom", 0.5f },
            { "Pickable_Mushroom_yellow", 0.5f },
            { "Pickable_Mushroom_blue", 0.5f },
            { "Pickable_SmokePuff", 1f },
            { "Pickable_Thistle", 0.75f },
            { "Pickable_Dandelion", 0.75f },
            { "Pickable_Fiddlehead", 1f }
        };
    }
}

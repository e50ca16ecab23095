/*
 * After a successful placement of a piece whose TerrainOp paints Cultivate, a Harmony postfix
 * sweeps a sphere around the placement ghost and destroys pickables that are already picked and
 * never respawn. Only network objects this client owns are destroyed, and the return value counts
 * those. Init must run before any of this: it creates the toggle, applies the patches and
 * registers ledger entries, one of which sets the setting back to null so On turns false. Hits and
 * Seen are static and are reused and overwritten by every Sweep call.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    public static class DebrisClear
    {
        // Opt-out.
        private static Setting<bool> _on;

        private static Harmony _harmony;

        // Overlap mask computed on first use.
        private static int _mask;

        // Buffer for OverlapSphereNonAlloc.
        private static readonly Collider[] Hits = new Collider[64];

        /// <summary>
        /// A pickable with several child colliders is hit more than once, so this set lets it be
        /// handled only once per sweep.
        /// </summary>
        private static readonly HashSet<Pickable> Seen = new HashSet<Pickable>();

        /// <summary>
        /// False before Init and after the ledger callback nulls _on.
        /// </summary>
        public static bool On => _on != null && _on.Value;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("debris_clear", "Debris removal", true, SettingPolicy.Recommend, false);

            _harmony = new Harmony(FarmingPlugin.Guid + ".debris_clear");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "farming debris clear");
            Ledger.Add("farming debris clear state", () => _on = null);
        }

        public static int Sweep(Vector3 point, float radius, Piece exclude)
        {
            if (!On) return 0;

            float sweep = DebrisClearRules.SweepRadius(radius);
            // SweepRadius returns 0 for NaN, infinite or non-positive radii, so those end the
            // sweep with nothing cleared.
            if (!(sweep > 0f)) return 0;

            var cleared = 0;
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

            int count = Physics.OverlapSphereNonAlloc(point, sweep, Hits, _mask);
            Seen.Clear();
            for (var i = 0; i < count; i++)
            {
                // GetComponentInParent lets a collider on a child object lead back to the Pickable
                // higher up the hierarchy.
                Pickable pickable = Hits[i] == null ? null : Hits[i].GetComponentInParent<Pickable>();
                if (pickable == null || !Seen.Add(pickable)) continue;
                if (exclude != null && pickable.transform.IsChildOf(exclude.transform)) continue;

                // The && means Destroy runs only for remains, and only a destroy that succeeds
                // adds to the count.
                if (DebrisClearRules.IsRemains(pickable.GetPicked(), pickable.m_respawnTimeMinutes) && Destroy(pickable.GetComponent<ZNetView>()))
                    cleared++;
            }

            return cleared;
        }

        private static bool Destroy(ZNetView view)
        {
            // A view this client does not own is left alone and returns false, so it is not
            // counted.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNetScene.instance == null) return false;

            ZNetScene.instance.Destroy(view.gameObject);
            return true;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece)), HarmonyPostfix]
            private static void AfterPlace(Player __instance, Piece piece, bool __result)
            {
                // A false __result means the original call placed nothing.
                if (!__result || !On || __instance == null || piece == null) return;

                var op = piece.GetComponent<TerrainOp>();
                if (op == null || op.m_settings == null || op.m_settings.m_paintType != TerrainModifier.PaintType.Cultivate) return;

                GameObject ghost = __instance.m_placementGhost;
                if (ghost == null) return;

                // The sphere is centred on the ghost, and the TerrainOp radius is capped at
                // MaxRadius by SweepRadius.
                Sweep(ghost.transform.position, op.GetRadius(), null);
            }
        }
    }
}

using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>
    /// Extends one terrain placement to a patch of spots. Vanilla places the aimed spot. The other
    /// spots are queued and applied a few per frame from the local player's update.
    /// </summary>
    internal static class TerrainBrush
    {
        /// <summary>
        /// At most this many queued spots are applied per frame. A 5 by 5 brush has 24 extra spots,
        /// so it spreads over at least six frames.
        /// </summary>
        private const int PerFrame = 4;
        private static Setting<float> _size;
        private static Setting<string> _shape;
        private static readonly Queue<Job> Queue = new Queue<Job>();
        private static readonly List<GameObject> Previews = new List<GameObject>();
        private static readonly List<Heightmap> Maps = new List<Heightmap>();
        private static Plan _plan;
        /// <summary>
        /// -1 means the head of the queue is not waiting. Otherwise it holds the time that job was
        /// first found not ready.
        /// </summary>
        private static float _waitSince = -1f;
        /// <summary>
        /// The name of the ghost the previews were cloned from. A different ghost discards them.
        /// </summary>
        private static string _previewName;

        internal static int Size
        {
            // Before Init, or after the ledger reset nulls the setting, the brush acts as size 1,
            // which Refresh treats as off.
            get { return _size != null ? TerrainBrushRules.Size(_size.Value) : 1; }
        }

        internal static Setting<float> SizeSetting { get { return _size; } }

        internal static void Init(SettingsPage page)
        {
            _size = page.Slider("terrain_brush_size", "Terrain brush size",
                1f, 1f, TerrainBrushRules.MaxSize, 1f, SettingPolicy.Client, true);
            _shape = page.Choice("terrain_brush_shape", "Terrain brush shape",
                TerrainBrushRules.SquareName, TerrainBrushRules.Shapes, SettingPolicy.Client, true);
            page.Depends(_shape, _size);
            var harmony = new Harmony("miteren.cyribex.farming.terrain_brush");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "farming terrain brush");
            // The reset returns every static here to empty so a later Init starts fresh. Previews
            // are destroyed here, not just hidden.
            Ledger.Add("farming terrain brush state", delegate
            {
                Queue.Clear();
                _waitSince = -1f;
                ClearPreviews();
                _plan = null;
                _size = null;
                _shape = null;
            });
        }

        private static TerrainOp Brushable(Player player, Piece piece)
        {
            if (piece == null || player == null) return null;
            var op = piece.GetComponent<TerrainOp>();
            var table = player.GetRightItem()?.m_shared?.m_buildPieces;
            // The cultivator's build table is excluded. Cultivate paint does not count either, so
            // only level, raise, smooth or other paint qualifies.
            if (op == null || op.m_settings == null || table == null || table == WildPlants.CultivatorTable())
                return null;
            var set = op.m_settings;
            bool paint = set.m_paintCleared && set.m_paintType != TerrainModifier.PaintType.Cultivate;
            return (set.m_level || set.m_raise || set.m_smooth || paint) ? op : null;
        }

        private static void ClearPreviews()
        {
            for (int i = 0; i < Previews.Count; i++)
            {
                if (Previews[i] != null) Object.Destroy(Previews[i]);
            }
            Previews.Clear();
            _previewName = null;
        }

        private static void HidePreviews()
        {
            for (int i = 0; i < Previews.Count; i++)
            {
                if (Previews[i] != null && Previews[i].activeSelf) Previews[i].SetActive(false);
            }
        }

        private static float Ground(Vector3 point)
        {
            // Without a zone system the point's own height is used. Every spot then lands on the
            // anchor height.
            return ZoneSystem.instance == null ? point.y : ZoneSystem.instance.GetGroundHeight(point);
        }

        private static Plan Build(Player player, TerrainOp op, Piece piece, Vector3 anchor)
        {
            // Size and shape are recorded so Refresh can tell when the settings change.
            var plan = new Plan { Anchor = anchor, Size = Size, Round = TerrainBrushRules.IsRound(_shape == null ? null : _shape.Value), Piece = piece.name };
            var set = op.m_settings;
            plan.Level = set.m_level;
            float radius;
            bool square;
            TerrainBrushRules.Tile(set.m_level, set.m_levelRadius, set.m_raise, set.m_raiseRadius,
                set.m_smooth, set.m_smoothRadius,
                set.m_paintCleared && set.m_paintType != TerrainModifier.PaintType.Cultivate,
                set.m_paintRadius, set.m_square, out radius, out square);
            float step = TerrainBrushRules.Step(radius, square);
            var offsets = TerrainBrushRules.Spots(plan.Size, plan.Round, step);
            float anchorGround = Ground(anchor);
            for (int i = 0; i < offsets.Count; i++)
            {
                var point = anchor + new Vector3(offsets[i].X, 0f, offsets[i].Z);
                // Spot 0 keeps the ghost's own height. The other spots follow SpotHeight.
                point.y = i == 0 ? anchor.y : TerrainBrushRules.SpotHeight(plan.Level, anchor.y, anchorGround, Ground(point));
                plan.Spots.Add(point);
                // The aimed spot is left to vanilla's own zone checks. Only the extra spots are
                // tested here.
                if (i == 0) continue;
                if (Location.IsInsideNoBuildLocation(point))
                {
                    plan.Refusal = Player.PlacementStatus.NoBuildZone;
                    // Building stops at the first refused spot, so Spots ends there and the
                    // refusal is kept for Refresh.
                    break;
                }
                if (!PrivateArea.CheckAccess(point, 0f, false, false))
                {
                    plan.Refusal = Player.PlacementStatus.PrivateZone;
                    break;
                }
            }
            return plan;
        }

        private static bool Free(Player player, Piece piece)
        {
            // Costs are waived when placement cost is disabled, when there is no zone system, or
            // when the piece's free-build key is set.
            return player.PlacementCostDisabled || ZoneSystem.instance == null
                || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        }

        private static bool CanPay(Player player, Piece piece, int spots)
        {
            if (piece.m_resources == null || piece.m_resources.Length == 0 || Free(player, piece)) return true;
            var have = new int[piece.m_resources.Length];
            var perSpot = new int[piece.m_resources.Length];
            for (int i = 0; i < have.Length; i++)
            {
                var req = piece.m_resources[i];
                // A missing requirement keeps zero per spot, which CanPay skips.
                if (req == null || req.m_resItem == null) continue;
                perSpot[i] = req.m_amount;
                have[i] = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, false);
            }
            return TerrainBrushRules.CanPay(have, perSpot, spots);
        }

        private static void Refresh(Player player)
        {
            var ghost = player.m_placementGhost;
            var piece = player.GetSelectedPiece();
            var op = ghost == null ? null : Brushable(player, piece);
            if (op == null || Size <= 1 || !player.InPlaceMode())
            {
                _plan = null;
                HidePreviews();
                return;
            }
            Vector3 anchor = ghost.transform.position;
            // The plan is rebuilt only when the piece, size or shape changes, or when the anchor
            // moves more than 1 cm (0.0001 is 0.01 squared).
            if (_plan == null || _plan.Piece != piece.name || _plan.Size != Size
                || _plan.Round != TerrainBrushRules.IsRound(_shape == null ? null : _shape.Value)
                || (_plan.Anchor - anchor).sqrMagnitude > 0.0001f)
            {
                _plan = Build(player, op, piece, anchor);
            }
            var status = _plan.Refusal;
            // Costs are checked only when the zones allow the plan. Each check can only turn Valid
            // into Invalid.
            if (status == Player.PlacementStatus.Valid && !CanPay(player, piece, _plan.Spots.Count)) status = Player.PlacementStatus.Invalid;
            if (status == Player.PlacementStatus.Valid && !TerrainBrushRules.StaminaCovers(
                _plan.Spots.Count, player.GetStamina(), player.GetBuildStamina(), Game.m_staminaRate))
                status = Player.PlacementStatus.Invalid;
            var item = player.GetRightItem();
            if (status == Player.PlacementStatus.Valid && item != null && item.m_shared != null
                && !TerrainBrushRules.DurabilityCovers(item.m_shared.m_useDurability, _plan.Spots.Count,
                    item.m_durability, player.GetPlaceDurability(item) * Game.m_durabilityRate))
                status = Player.PlacementStatus.Invalid;
            // Only a vanilla Valid status is overwritten, so vanilla's own refusal reason stays
            // visible.
            if (player.m_placementStatus == Player.PlacementStatus.Valid && status != Player.PlacementStatus.Valid)
            {
                player.m_placementStatus = status;
                player.SetPlacementGhostValid(false);
            }
            ShowPreviews(player, ghost);
        }

        private static void ShowPreviews(Player player, GameObject ghost)
        {
            // Spot 0 is the ghost itself, so previews cover spots 1 onward.
            int want = _plan.Spots.Count - 1;
            if (_previewName != ghost.name)
            {
                ClearPreviews();
                _previewName = ghost.name;
            }
            for (int i = 0; i < want; i++)
            {
                if (i >= Previews.Count)
                {
                    // The flags are raised only around cloning and lowered in finally, so a
                    // throwing clone never leaves them set for other objects.
                    TerrainOp.m_forceDisableTerrainOps = true;
                    ZNetView.m_forceDisableInit = true;
                    try
                    {
                        var clone = GhostParts.Clone(ghost);
                        GhostParts.Dress(player, clone);
                        Previews.Add(clone);
                    }
                    finally
                    {
                        ZNetView.m_forceDisableInit = false;
                        TerrainOp.m_forceDisableTerrainOps = false;
                    }
                }
                var shown = Previews[i];
                // A preview destroyed elsewhere leaves a null slot, which is skipped rather than
                // recreated.
                if (shown == null) continue;
                shown.transform.SetPositionAndRotation(_plan.Spots[i + 1], ghost.transform.rotation);
                if (!shown.activeSelf) shown.SetActive(true);
            }
            // Previews left over from a larger earlier plan are hidden and kept for reuse.
            for (int i = want; i < Previews.Count; i++)
            {
                if (Previews[i] != null && Previews[i].activeSelf) Previews[i].SetActive(false);
            }
        }

        private static void Placed(Player player, Piece piece, bool placed)
        {
            if (!placed || player != Player.m_localPlayer || piece == null || player.m_placementGhost == null) return;
            var op = Brushable(player, piece);
            if (op == null) return;
            var origin = player.m_placementGhost.transform;
            // The plan is used only if it matches the placed piece, has extra spots and the ghost
            // has not moved since. Otherwise only the aimed spot is swept.
            bool reviewed = _plan != null && _plan.Piece == piece.name && _plan.Spots.Count >= 2
                && (_plan.Anchor - origin.position).sqrMagnitude <= 0.0001f;
            var spots = reviewed ? _plan.Spots : new List<Vector3> { origin.position };
            ObstacleClear.Sweep(player, op, spots);
            if (!reviewed) return;
            // Vanilla placement paid the first spot; pay for whatever the brush will repeat.
            int staminaSpots = TerrainBrushRules.StaminaSpots(_plan.Spots.Count, player.GetStamina(),
                player.GetBuildStamina(), Game.m_staminaRate);
            var item = player.GetRightItem();
            float wear = 0f;
            bool useDurability = item != null && item.m_shared != null && item.m_shared.m_useDurability;
            // Durability can lower the count further, and the smaller limit wins. With 21 spots,
            // stamina for 10 and durability for 7, six extra spots are charged and queued.
            if (useDurability)
            {
                wear = player.GetPlaceDurability(item) * Game.m_durabilityRate;
                int afforded = TerrainBrushRules.DurabilitySpots(true, _plan.Spots.Count, item.m_durability, wear);
                if (afforded < staminaSpots) staminaSpots = afforded;
            }
            // The extra count leaves out the aimed spot. It matches the jobs queued below, i from
            // 1 to staminaSpots - 1.
            int extra = TerrainBrushRules.ExtraSpots(staminaSpots);
            if (extra > 0 && piece.m_resources != null && piece.m_resources.Length > 0 && !Free(player, piece))
                player.ConsumeResources(piece.m_resources, 0, -1, extra);
            if (extra > 0) player.UseStamina(player.GetBuildStamina() * extra);
            if (useDurability) item.m_durability = TerrainBrushRules.ChargeExtraDurability(item.m_durability, wear, extra);
            for (int i = 1; i < staminaSpots; i++)
            {
                Queue.Enqueue(new Job { Prefab = piece.gameObject, Position = _plan.Spots[i], Rotation = origin.rotation });
            }
            // Clearing the plan forces a rebuild for the next placement, even at the same anchor.
            _plan = null;
        }

        private static void Drain()
        {
            // Jobs are taken in order, so a waiting head job holds back everything behind it.
            for (int i = 0; i < PerFrame && Queue.Count > 0; i++)
            {
                var job = Queue.Peek();
                if (job.Prefab == null)
                {
                    Queue.Dequeue();
                    continue;
                }
                bool ready = ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(job.Position);
                // The wait timer starts at the first not-ready check. It resets once a spot
                // applies or the queue is dropped.
                if (!ready && _waitSince < 0f) _waitSince = Time.time;
                var pace = TerrainBrushRules.Next(ready, ready ? 0f : Time.time - _waitSince);
                if (pace == TerrainBrushRules.Pace.Wait) break;
                if (pace == TerrainBrushRules.Pace.Drop)
                {
                    MwLog.Debug("terrain brush: zone never finished loading, " + Queue.Count + " spots left unedited");
                    Queue.Clear();
                    _waitSince = -1f;
                    break;
                }
                _waitSince = -1f;
                Queue.Dequeue();
                Apply(job);
            }
        }

        private static void Apply(Job job)
        {
            // The flags are lowered in finally, so a throwing Instantiate never leaves them set.
            TerrainOp.m_forceDisableTerrainOps = true;
            ZNetView.m_forceDisableInit = true;
            GameObject probe;
            try { probe = Object.Instantiate(job.Prefab, job.Position, job.Rotation); }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
            }
            try
            {
                var op = probe.GetComponent<TerrainOp>();
                if (op == null) return;
                // Maps is shared across calls. It is cleared first so heightmaps from an earlier
                // job are not edited again.
                Maps.Clear();
                Heightmap.FindHeightmap(job.Position, op.GetRadius(), Maps);
                foreach (var map in Maps) map.GetAndCreateTerrainCompiler().ApplyOperation(op);
            }
            finally
            {
                // The probe only carries its TerrainOp settings. It is destroyed even if the edit
                // throws.
                Object.Destroy(probe);
            }
        }

        private struct Job
        {
            internal GameObject Prefab;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        private sealed class Plan
        {
            internal Vector3 Anchor;
            internal int Size;
            internal bool Round;
            internal string Piece;
            internal bool Level;
            internal Player.PlacementStatus Refusal;
            internal readonly List<Vector3> Spots = new List<Vector3>();
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            [HarmonyPostfix]
            private static void GhostAfter(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Refresh(__instance);
            }

            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            [HarmonyPostfix]
            private static void AfterPlace(Player __instance, Piece piece, bool __result)
            {
                // Placed ignores a false result, so a failed vanilla placement brushes nothing.
                Placed(__instance, piece, __result);
            }

            [HarmonyPatch(typeof(Player), "Update")]
            [HarmonyPostfix]
            private static void Updated(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // The queue drains every frame, even outside place mode, so queued spots still
                // finish after the player leaves build mode.
                Drain();
                if (!__instance.InPlaceMode())
                {
                    _plan = null;
                    HidePreviews();
                }
            }
        }
    }
}

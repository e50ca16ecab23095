/*
 * Widens a terrain tool's single placement into a square or round grid of spots around the
 * placement ghost. The ghost-update postfix calls Refresh, which rebuilds the cached plan only
 * when the piece, size, shape or anchor changes. Refresh downgrades a valid ghost when the plan is
 * refused or can't be paid, and moves pooled preview clones onto the extra spots. After a
 * successful placement, Placed trims the plan to what stamina and wear allow, charges the extra
 * spots at once and queues them. The Update postfix then drains that queue a few jobs a frame,
 * stamping each operation straight into the heightmaps once its area is ready.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>Widens a terrain tool's stroke to a square or round patch of spots. Re-pointing re-plans
    /// the patch and its preview ghosts. A placement charges material, stamina and durability for the extra
    /// spots up front, then queues them. The queue is worked a few a frame once each area has loaded.</summary>
    internal static class TerrainBrush
    {
        // placements a frame
        private const int PerFrame = 4;
        private const string SizeKey = "terrain_brush_size";
        private const string ShapeKey = "terrain_brush_shape";
        /// <summary>
        /// Pending extra-spot jobs, filled by Placed and emptied by Drain; it outlives the plan, so
        /// queued spots still land after the ghost moves.
        /// </summary>
        private static readonly Queue<Job> Queue = new Queue<Job>();
        /// <summary>
        /// Pool of preview clones, grown on demand and reused across frames; entry i previews plan
        /// spot i + 1.
        /// </summary>
        private static readonly List<GameObject> Previews = new List<GameObject>();
        /// <summary>
        /// Scratch list reused by Apply for every spot instead of allocating a new one.
        /// </summary>
        private static readonly List<Heightmap> Maps = new List<Heightmap>();
        /// <summary>
        /// Cached plan for the current ghost; null means no brush applies or the next Refresh must
        /// rebuild it.
        /// </summary>
        private static Plan plan;
        /// <summary>
        /// Name of the ghost the pool was cloned from; a different ghost makes ShowPreviews discard
        /// the pool.
        /// </summary>
        private static string previewName;
        /// <summary>
        /// Time.time when the job at the head of the queue first found its area not ready; -1 means
        /// no wait is running.
        /// </summary>
        private static float waitSince = -1f;
        internal static Setting<float> SizeSetting { get; private set; }
        internal static Setting<string> ShapeSetting { get; private set; }
        /// <summary>
        /// Before Init, or after the reset callback nulls the setting, Size is 1, and Refresh
        /// treats that as no brush.
        /// </summary>
        internal static int Size => SizeSetting != null ? TerrainBrushRules.Size(SizeSetting.Value) : 1;
        /// <summary>
        /// A null or unknown shape string is not Round, so the brush falls back to a square.
        /// </summary>
        private static bool Round => TerrainBrushRules.IsRound(ShapeSetting?.Value);

        internal static void Init(SettingsPage page)
        {
            // Whatever value gets stored, TerrainBrushRules.Size rounds and clamps it, so Size
            // stays within 1..MaxSize.
            SizeSetting = page.Slider(SizeKey, "Terrain brush size", 1, 1, TerrainBrushRules.MaxSize, 1, default, true);
            ShapeSetting = page.Choice(ShapeKey, "Terrain brush shape", TerrainBrushRules.SquareName,
                TerrainBrushRules.Shapes, default, true);
            Harmony harmony = new Harmony("miteren.cyribex.farming.terrain_brush");
            // PatchAll applies the nested Patches class: the ghost-update postfix, both
            // TryPlacePiece hooks and the Update postfix.
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "farming terrain brush");
            // Reset callback: drops queued jobs, stops any area wait, destroys the previews,
            // forgets the plan and nulls both settings so Size reverts to 1.
            Ledger.Add("farming terrain brush state", () =>
            {
                Queue.Clear();
                waitSince = -1f;
                ClearPreviews();
                plan = null;
                SizeSetting = null;
                ShapeSetting = null;
            });
            // TerrainTools shares this Harmony instance. Whenever TerrainTools.Selected is true,
            // Refresh stands down and BeforePlace hands placement over to it.
            TerrainTools.Init(page, harmony);
        }

        // the terrain operation a brush can widen: a levelling, raising, smoothing or clearing tool
        // outside the cultivator
        private static TerrainOp Brushable(Player player, Piece piece)
        {
            // Null when the tool can't be widened. The caller then leaves placement to the game.
            if (piece == null || player == null) return null;
            TerrainOp op = piece.GetComponent<TerrainOp>();
            PieceTable table = player.GetRightItem()?.m_shared?.m_buildPieces;
            // The cultivator is excluded by comparing the held item's piece table. Holding no item
            // that has a piece table excludes the tool as well.
            if (op == null || op.m_settings == null || table == null || table == WildPlants.CultivatorTable())
                return null;
            TerrainOp.Settings settings = op.m_settings;
            // Painting counts only when it is not cultivate paint, the same test BrushStep uses
            // when picking a radius.
            bool paints = settings.m_paintCleared && settings.m_paintType != TerrainModifier.PaintType.Cultivate;
            // A tool that neither levels, raises, smooths nor paints has nothing to widen.
            if (!(settings.m_level || settings.m_raise || settings.m_smooth || paints)) return null;
            return op;
        }

        /// <summary>
        /// Destroys every clone and clears previewName, so the next ShowPreviews clones a fresh
        /// pool.
        /// </summary>
        private static void ClearPreviews()
        {
            foreach (GameObject preview in Previews)
                if (preview != null) Object.Destroy(preview);
            Previews.Clear();
            previewName = null;
        }

        /// <summary>
        /// Only deactivates clones, keeping them for reuse when the brush applies again.
        /// </summary>
        private static void HidePreviews()
        {
            for (int i = 0; i < Previews.Count; i++)
                if (Previews[i] != null && Previews[i].activeSelf) Previews[i].SetActive(false);
        }

        /// <summary>
        /// Without a ZoneSystem the point's own height is returned. Every spot then keeps the
        /// anchor's height, because SpotHeight adds a zero offset.
        /// </summary>
        private static float Ground(Vector3 point) =>
            ZoneSystem.instance == null ? point.y : ZoneSystem.instance.GetGroundHeight(point);

        /// <summary>
        /// Counts spots including the anchor: 0 when the piece can't be brushed, 1 when Size is 1.
        /// </summary>
        internal static int SpotCount(Piece piece)
        {
            TerrainOp op = Brushable(Player.m_localPlayer, piece);
            return op == null ? 0 : TerrainBrushRules.Spots(Size, Round, BrushStep(op.m_settings)).Count;
        }

        /// <summary>
        /// Spacing comes from the smallest active radius. Example: levelling at radius 2 with a
        /// square tool gives step 4; smoothing alone at radius 3 gives 4.2.
        /// </summary>
        private static float BrushStep(TerrainOp.Settings settings)
        {
            TerrainBrushRules.Tile(settings.m_level, settings.m_levelRadius, settings.m_raise, settings.m_raiseRadius,
                settings.m_smooth, settings.m_smoothRadius,
                settings.m_paintCleared && settings.m_paintType != TerrainModifier.PaintType.Cultivate,
                settings.m_paintRadius, settings.m_square, out float radius, out bool square);
            return TerrainBrushRules.Step(radius, square);
        }

        private static Plan Build(Player player, TerrainOp op, Piece piece, Vector3 anchor)
        {
            var built = new Plan
            {
                Anchor = anchor, Size = Size, Round = Round, Piece = piece.name, Level = op.m_settings.m_level
            };
            // Spot 0 is always the anchor at offset (0, 0); the rest follow in row order.
            List<TerrainBrushRules.Spot> spots = TerrainBrushRules.Spots(built.Size, built.Round, BrushStep(op.m_settings));
            float anchorGround = Ground(anchor);
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 spot = anchor + new Vector3(spots[i].X, 0f, spots[i].Z);
                // The anchor keeps the ghost's height. Example of a non-levelling spot: anchor y
                // 10.5 over ground 10, spot ground 12, giving y 12.5. A levelling tool puts every
                // spot at the anchor's y.
                spot.y = i == 0 ? anchor.y : TerrainBrushRules.SpotHeight(built.Level, anchor.y, anchorGround, Ground(spot));
                built.Spots.Add(spot);
                // Only extra spots can set Refusal.
                if (i == 0) continue;
                // The first refused spot stops the loop, so a refused plan holds spots only up to
                // and including that one.
                if (Location.IsInsideNoBuildLocation(spot))
                {
                    built.Refusal = Player.PlacementStatus.NoBuildZone;
                    break;
                }
                if (!PrivateArea.CheckAccess(spot, 0f, false, false))
                {
                    built.Refusal = Player.PlacementStatus.PrivateZone;
                    break;
                }
            }
            return built;
        }

        /// <summary>
        /// Nothing is charged when placement cost is disabled, when there is no ZoneSystem, or when
        /// the piece's free-build global key is set.
        /// </summary>
        internal static bool Free(Player player, Piece piece) =>
            player.PlacementCostDisabled || ZoneSystem.instance == null
            || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

        // whether enough material is carried for every spot in the plan
        private static bool CanPay(Player player, Piece piece, int spots)
        {
            // A piece with no requirements, or a free one, is always payable.
            if (piece.m_resources == null || piece.m_resources.Length == 0 || Free(player, piece)) return true;
            int[] have = new int[piece.m_resources.Length];
            int[] perSpot = new int[piece.m_resources.Length];
            for (int i = 0; i < have.Length; i++)
            {
                Piece.Requirement requirement = piece.m_resources[i];
                // Null requirements keep a per-spot need of 0 and never block payment.
                if (requirement == null || requirement.m_resItem == null) continue;
                perSpot[i] = requirement.m_amount;
                // Example: 3 stone per spot over 9 spots needs 27 stone carried.
                have[i] = player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, false);
            }
            return TerrainBrushRules.CanPay(have, perSpot, spots);
        }

        private static void Refresh(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            Piece piece = player.GetSelectedPiece();
            TerrainOp op = ghost == null ? null : Brushable(player, piece);
            // Whenever the brush doesn't apply, the plan is dropped and the previews hidden, but
            // the game's own ghost status is left alone.
            if (op == null || Size <= 1 || TerrainTools.Selected(player, piece) || !player.InPlaceMode())
            {
                plan = null;
                HidePreviews();
                return;
            }
            Vector3 anchor = ghost.transform.position;
            // Rebuilding is keyed on piece name, size, shape and anchor. A squared distance of
            // 0.0001 is a 1 cm move.
            if (plan == null || plan.Piece != piece.name || plan.Size != Size || plan.Round != Round
                || (plan.Anchor - anchor).sqrMagnitude > 0.0001f)
                plan = Build(player, op, piece, anchor);
            // The checks run in order: zone refusal, then materials, then stamina, then
            // durability. The first failure decides the status.
            Player.PlacementStatus status = plan.Refusal;
            if (status == Player.PlacementStatus.Valid && !CanPay(player, piece, plan.Spots.Count))
                status = Player.PlacementStatus.Invalid;
            if (status == Player.PlacementStatus.Valid && !TerrainBrushRules.StaminaCovers(plan.Spots.Count,
                    player.GetStamina(), player.GetBuildStamina(), Game.m_staminaRate))
                status = Player.PlacementStatus.Invalid;
            ItemDrop.ItemData tool = player.GetRightItem();
            if (status == Player.PlacementStatus.Valid && tool?.m_shared != null
                && !TerrainBrushRules.DurabilityCovers(tool.m_shared.m_useDurability, plan.Spots.Count,
                    tool.m_durability, player.GetPlaceDurability(tool) * Game.m_durabilityRate))
                status = Player.PlacementStatus.Invalid;
            // Only a ghost the game already judged valid is downgraded, so the game's own refusal
            // reasons are never overwritten.
            if (player.m_placementStatus == Player.PlacementStatus.Valid && status != Player.PlacementStatus.Valid)
            {
                player.m_placementStatus = status;
                player.SetPlacementGhostValid(false);
            }
            // Previews are shown even when the patch is invalid, so the player sees what was
            // refused.
            ShowPreviews(player, ghost);
        }

        private static void ShowPreviews(Player player, GameObject ghost)
        {
            // The ghost itself marks the anchor, so one clone is needed for each extra spot.
            int count = plan.Spots.Count - 1;
            if (previewName != ghost.name)
            {
                ClearPreviews();
                previewName = ghost.name;
            }
            for (int i = 0; i < count; i++)
            {
                if (i >= Previews.Count)
                {
                    // Both flags are raised while cloning so the clone neither runs its terrain
                    // operation nor starts network setup. The finally block lowers them even if
                    // cloning throws.
                    TerrainOp.m_forceDisableTerrainOps = true;
                    ZNetView.m_forceDisableInit = true;
                    try
                    {
                        GameObject clone = GhostParts.Clone(ghost);
                        GhostParts.Dress(player, clone);
                        Previews.Add(clone);
                    }
                    finally
                    {
                        ZNetView.m_forceDisableInit = false;
                        TerrainOp.m_forceDisableTerrainOps = false;
                    }
                }
                GameObject preview = Previews[i];
                // Clones destroyed elsewhere read as null in Unity and are skipped, not
                // re-created.
                if (preview == null) continue;
                preview.transform.SetPositionAndRotation(plan.Spots[i + 1], ghost.transform.rotation);
                if (!preview.activeSelf) preview.SetActive(true);
            }
            // Pool entries beyond this plan's spot count are hidden, not destroyed.
            for (int i = count; i < Previews.Count; i++)
                if (Previews[i] != null && Previews[i].activeSelf) Previews[i].SetActive(false);
        }

        private static void Placed(Player player, Piece piece, bool placed)
        {
            // Failed placements, other players and ghostless placements are ignored.
            if (!placed || player != Player.m_localPlayer || piece == null || player.m_placementGhost == null) return;
            TerrainOp op = Brushable(player, piece);
            if (op == null) return;
            Transform ghost = player.m_placementGhost.transform;
            // The plan counts only if it was built for this piece at the ghost's current position
            // and has at least one extra spot.
            bool matches = plan != null && plan.Piece == piece.name && plan.Spots.Count >= 2
                && (plan.Anchor - ghost.position).sqrMagnitude <= 0.0001f;
            // Obstacle clearing always runs, either over the whole patch or over the single placed
            // spot.
            ObstacleClear.Sweep(player, op, matches ? plan.Spots : new List<Vector3> { ghost.position });
            if (!matches) return;
            // the patch shrinks to what stamina and tool wear still cover
            int spots = TerrainBrushRules.StaminaSpots(plan.Spots.Count, player.GetStamina(),
                player.GetBuildStamina(), Game.m_staminaRate);
            ItemDrop.ItemData tool = player.GetRightItem();
            float wear = 0f;
            bool wears = tool?.m_shared != null && tool.m_shared.m_useDurability;
            if (wears)
            {
                wear = player.GetPlaceDurability(tool) * Game.m_durabilityRate;
                int durable = TerrainBrushRules.DurabilitySpots(true, plan.Spots.Count, tool.m_durability, wear);
                if (durable < spots) spots = durable;
            }
            // Example: 9 spots, 50 stamina, build stamina 10 at rate 1 leaves 5 spots; durability
            // 30 at wear 10 then cuts it to 3, so 2 extra spots are charged. The anchor is left
            // out of this charge.
            int extra = TerrainBrushRules.ExtraSpots(spots);
            if (extra > 0 && piece.m_resources != null && piece.m_resources.Length != 0 && !Free(player, piece))
                player.ConsumeResources(piece.m_resources, 0, -1, extra);
            if (extra > 0) player.UseStamina(player.GetBuildStamina() * extra);
            if (wears) tool.m_durability = TerrainBrushRules.ChargeExtraDurability(tool.m_durability, wear, extra);
            // Trimming keeps the first spots in plan order and drops the rest of the rows.
            for (int i = 1; i < spots; i++)
                Queue.Enqueue(new Job { Prefab = piece.gameObject, Position = plan.Spots[i], Rotation = ghost.rotation });
            // Clearing the plan makes the next ghost update rebuild it at the new position.
            plan = null;
        }

        private static void Drain()
        {
            // At most PerFrame jobs are applied per frame. A not-ready job at the head blocks all
            // jobs behind it.
            for (int i = 0; i < PerFrame && Queue.Count > 0; i++)
            {
                Job job = Queue.Peek();
                // A job whose prefab has been destroyed is discarded without using up the wait
                // clock.
                if (job.Prefab == null)
                {
                    Queue.Dequeue();
                    continue;
                }
                ZNetScene scene = ZNetScene.instance;
                // With no ZNetScene, every area counts as ready.
                bool ready = scene == null || scene.IsAreaReady(job.Position);
                if (!ready && waitSince < 0f) waitSince = Time.time;
                // Next returns Wait until AreaWaitSeconds (15 s) have passed since waitSince, then
                // Drop, which abandons the whole queue, not just the stuck job.
                switch (TerrainBrushRules.Next(ready, ready ? 0f : Time.time - waitSince))
                {
                    case TerrainBrushRules.Pace.Wait:
                        return;
                    case TerrainBrushRules.Pace.Drop:
                        MwLog.Debug("terrain brush: zone never finished loading, " + Queue.Count + " spots left unedited");
                        Queue.Clear();
                        waitSince = -1f;
                        return;
                }
                // The clock resets after each ready job, so a later wait is timed from its own
                // start.
                waitSince = -1f;
                Queue.Dequeue();
                Apply(job);
            }
        }

        // applies one spot's operation straight to the heightmaps under it, without a networked instance
        private static void Apply(Job job)
        {
            GameObject instance;
            // The flags stop the temporary instance from applying itself or starting network
            // setup. Only the explicit ApplyOperation below edits terrain.
            TerrainOp.m_forceDisableTerrainOps = true;
            ZNetView.m_forceDisableInit = true;
            try
            {
                instance = Object.Instantiate(job.Prefab, job.Position, job.Rotation);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
            }
            try
            {
                TerrainOp op = instance.GetComponent<TerrainOp>();
                if (op == null) return;
                // The shared list is cleared first so heightmaps from the previous job aren't
                // edited again.
                Maps.Clear();
                // Every heightmap within the operation's radius of the spot is edited, so a spot
                // on a tile border changes both tiles.
                Heightmap.FindHeightmap(job.Position, op.GetRadius(), Maps);
                foreach (Heightmap map in Maps) map.GetAndCreateTerrainCompiler().ApplyOperation(op);
            }
            finally
            {
                // The instance is destroyed even if applying throws or the prefab lacks a
                // TerrainOp.
                Object.Destroy(instance);
            }
        }

        /// <summary>
        /// The inputs a plan was built from, used by Refresh and Placed to tell whether it still
        /// matches, plus its spot positions with the anchor at index 0.
        /// </summary>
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
                if (__instance != Player.m_localPlayer) return;
                Refresh(__instance);
            }

            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            [HarmonyPrefix]
            [HarmonyBefore("miteren.cyribex.crafting.chests")]
            private static bool BeforePlace(Player __instance, Piece piece, bool __runOriginal = true)
            {
                if (!__runOriginal || __instance == null) return __runOriginal;
                if (__instance != Player.m_localPlayer || !TerrainTools.Selected(__instance, piece)) return true;
                TerrainTools.Place(__instance, piece);
                return false;
            }

            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            [HarmonyPostfix]
            private static void AfterPlace(Player __instance, Piece piece, bool __result) =>
                Placed(__instance, piece, __result);

            [HarmonyPatch(typeof(Player), "Update")]
            [HarmonyPostfix]
            private static void Updated(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Draining runs every frame even outside place mode, so queued spots still finish
                // after the player leaves build mode.
                Drain();
                if (!__instance.InPlaceMode())
                {
                    plan = null;
                    HidePreviews();
                }
            }
        }

        /// <summary>
        /// One queued extra spot: the prefab to stamp and where and how to orient it.
        /// </summary>
        private struct Job
        {
            internal GameObject Prefab;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }
    }
}

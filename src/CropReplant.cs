/*
 * When the local player picks a one-time crop with replanting on, a replant request is recorded
 * under the pickable's ZDO id, and Confirm moves it into a ready queue. Each local Player.Update
 * drains that queue, and every request passes seed supply, refusal and resource checks before
 * GridPlanting places the crop at the picked position. Plant.Grow hooks stamp the grown pickable's
 * ZDO with the prefab name of the crop that grew it, which Source reads back later. Unstamped
 * pickables fall back to a cached scan of the cultivator table, and a piece selected with the
 * cultivator may be used instead. Requests expire 5 seconds after the pick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    internal static class CropReplant
    {
        /// <summary>
        /// One replant in flight: who picked, which piece to place, the pose to place it at, its
        /// deadline, whether payment has been committed, and the frame on which Confirm accepted
        /// it.
        /// </summary>
        private sealed class Request
        {
            internal Player Player;
            internal Piece Piece;
            internal Vector3 Position;
            internal Quaternion Rotation;
            /// <summary>
            /// Absolute Time.time deadline, set to pick time plus 5 seconds; Confirm, Drain, Place
            /// and the seed validator all give up once it has passed.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Set just before paying, so a Place re-entered through the SeedSupply retry callback
            /// returns without placing a second time.
            /// </summary>
            internal bool Finished;
            internal int ConfirmedFrame;
            internal GridPlanting.GridStamp Grid;
        }

        /// <summary>
        /// ZDO key holding the prefab name of the crop piece that grew a pickable, written by Grown
        /// and read by Source.
        /// </summary>
        private static readonly int CropKey = StringExtensionMethods.GetStableHashCode("mw.farming.crop");
        /// <summary>
        /// Requests awaiting Confirm, at most one per pickable ZDO; Expect stops adding at 128
        /// entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, Request> Pending = new Dictionary<ZDOID, Request>();
        private static readonly Queue<Request> Ready = new Queue<Request>();
        /// <summary>
        /// Scratch list reused by Drain, so expired keys are removed after enumerating Pending
        /// rather than during the foreach, which would throw.
        /// </summary>
        private static readonly List<ZDOID> Expired = new List<ZDOID>();
        /// <summary>
        /// Cache from grown pickable prefab hash to the cultivator piece that grows it, rebuilt by
        /// ExistingCrop when the table or its piece count changes.
        /// </summary>
        private static readonly Dictionary<int, Piece> Crops = new Dictionary<int, Piece>();
        /// <summary>
        /// Last cultivator piece accepted by Select; ReplantRules.Crop may choose it over the crop
        /// the pickable came from.
        /// </summary>
        private static Piece _selected;
        private static PieceTable _table;
        private static int _pieceCount;

        internal static void Init(Harmony harmony)
        {
            harmony.PatchAll(typeof(Patches));
            // Reset clears every queue and cache; nulling _table alone forces ExistingCrop to
            // rebuild Crops even though _pieceCount keeps its old value.
            Ledger.Add("farming crop replant", delegate
            {
                Pending.Clear();
                Ready.Clear();
                Expired.Clear();
                Crops.Clear();
                _table = null;
                _selected = null;
            });
        }

        /// <summary>
        /// Prefers the crop name stamped by Grown; an empty string means no stamp, so the
        /// cultivator-table lookup is used instead. Returns null when the stamped prefab is no
        /// longer registered or has no Piece.
        /// </summary>
        internal static Piece Source(Pickable pick)
        {
            if (pick == null || pick.m_nview == null || !pick.m_nview.IsValid() || ZNetScene.instance == null) return null;
            string prefab = pick.m_nview.GetZDO().GetString(CropKey);
            if (prefab.Length == 0) return ExistingCrop(pick);
            GameObject item = ZNetScene.instance.GetPrefab(prefab);
            return item == null ? null : item.GetComponent<Piece>();
        }

        private static Piece Replacement(Pickable pick)
        {
            // Passes the replant-style verdict, the pickable's source piece and the remembered
            // selection to ReplantRules.Crop, which picks the piece to plant.
            return ReplantRules.Crop(ReplantRules.UsesSelected(PlantingControls.ReplantStyle == null ? null : PlantingControls.ReplantStyle.Value),
                Source(pick), _selected == null ? null : _selected);
        }

        /// <summary>
        /// Runs after the placement ghost is set up, only for the local player holding the
        /// cultivator table. ReplantRules.Selectable judges whether the piece is a Plant, a
        /// WildPlant, attaching (attach distance above 0), and grows a Pickable. A rejected
        /// selection leaves the previous _selected in place.
        /// </summary>
        private static void Select(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.m_buildPieces == null
                || player.m_buildPieces != WildPlants.CultivatorTable()) return;
            Piece selected = player.GetSelectedPiece();
            Plant target = selected == null ? null : selected.GetComponent<Plant>();
            bool growsPickable = false;
            // Stops at the first grown prefab that carries a Pickable.
            if (target != null && target.m_grownPrefabs != null)
                for (int i = 0; i < target.m_grownPrefabs.Length && !growsPickable; i++)
                    growsPickable = target.m_grownPrefabs[i] != null && target.m_grownPrefabs[i].GetComponent<Pickable>() != null;
            if (ReplantRules.Selectable(target != null, selected != null && selected.GetComponent<WildPlant>() != null,
                target != null && target.m_attachDistance > 0f, growsPickable))
                _selected = selected;
        }

        /// <summary>
        /// Only one-shot pickables qualify: those with a respawn timer or a hide-on-pick object
        /// return null, so replanting never targets bushes that regrow.
        /// </summary>
        private static Piece ExistingCrop(Pickable pick)
        {
            if (pick.m_respawnTimeMinutes > 0f || pick.m_hideWhenPicked != null) return null;
            PieceTable table = WildPlants.CultivatorTable();
            if (table == null) return null;
            // The cache is invalidated when the cultivator table object changes or its piece count
            // differs from the last scan.
            if (_table != table || _pieceCount != table.m_pieces.Count)
            {
                _table = table;
                _pieceCount = table.m_pieces.Count;
                Crops.Clear();
                foreach (GameObject source in table.m_pieces)
                {
                    // Wild plants and attaching plants are skipped, so only ordinary ground crops
                    // enter the map.
                    if (source == null || source.GetComponent<WildPlant>() != null) continue;
                    Plant plant = source.GetComponent<Plant>();
                    Piece crop = source.GetComponent<Piece>();
                    if (plant == null || crop == null || plant.m_attachDistance > 0f) continue;
                    foreach (GameObject grown in plant.m_grownPrefabs)
                        if (grown != null && grown.GetComponent<Pickable>() != null)
                            Crops[grown.name.GetStableHashCode()] = crop;
                }
            }
            Piece result;
            return Crops.TryGetValue(pick.m_nview.GetZDO().GetPrefab(), out result) ? result : null;
        }

        /// <summary>
        /// Returns the plant's own prefab name when that prefab is a Piece and does not attach;
        /// null makes Grown skip stamping.
        /// </summary>
        private static string Growing(Plant plant)
        {
            if (plant == null || plant.m_nview == null || !plant.m_nview.IsValid() || ZNetScene.instance == null) return null;
            GameObject source = ZNetScene.instance.GetPrefab(plant.m_nview.GetZDO().GetPrefab());
            return source == null || source.GetComponent<Piece>() == null || plant.m_attachDistance > 0f ? null : source.name;
        }

        /// <summary>
        /// The crop name is written only by the ZDO owner, while GiantCrops.Roll and the grid stamp
        /// run on every client where Grow returned a pickable.
        /// </summary>
        private static void Grown(Growth state, GameObject grown)
        {
            if (string.IsNullOrEmpty(state.Crop) || grown == null || grown.GetComponent<Pickable>() == null) return;
            ZNetView view = grown.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(CropKey, state.Crop);
            GiantCrops.Roll(grown);
            GridPlanting.WriteGrid(grown.transform, state.Grid);
        }

        /// <summary>
        /// Prefix of Pickable.Interact, so it sees the pickable before the pick; repeat
        /// interactions, other characters, already-picked or disabled pickables, regrowing ones and
        /// places without private-area access are ignored.
        /// </summary>
        private static void Expect(Pickable pick, Humanoid character, bool repeat)
        {
            if (PlantingControls.Replant == null || !PlantingControls.Replant.Value || repeat
                || character != Player.m_localPlayer || pick == null || pick.GetPicked() || pick.GetEnabled == 0
                || pick.m_respawnTimeMinutes > 0f || pick.m_hideWhenPicked != null) return;
            Piece crop = Replacement(pick);
            if (crop == null || !PrivateArea.CheckAccess(pick.transform.position, 0f, false, false)) return;
            ZDOID id = pick.m_nview.GetZDO().m_uid;
            // A second pick of the same ZDO while a request waits is ignored, as is any pick while
            // 128 requests are pending.
            if (!Pending.ContainsKey(id) && Pending.Count < 128)
            {
                // Example: a pick at Time.time 100 gives Until 105, so Confirm must arrive and
                // placement must happen by 105.
                Pending[id] = new Request
                {
                    Player = (Player)character,
                    Piece = crop,
                    Position = pick.transform.position,
                    Rotation = pick.transform.rotation,
                    Until = Time.time + 5f,
                    Grid = GridPlanting.ReadGrid(pick)
                };
                AreaHarvestPickup.Expect(pick, (Player)character);
            }
        }

        /// <summary>
        /// Accepts only a request that is still pending, recording the frame for
        /// ReplantRules.Ready; a request confirmed after its deadline is dropped.
        /// </summary>
        internal static void Confirm(ZDOID id)
        {
            Request request;
            if (!Pending.TryGetValue(id, out request)) return;
            Pending.Remove(id);
            request.ConfirmedFrame = Time.frameCount;
            if (Time.time <= request.Until) Ready.Enqueue(request);
        }

        /// <summary>
        /// Runs from each Player.Update but acts only for the local player: purges expired pending
        /// requests, then processes the ready queue.
        /// </summary>
        private static void Drain(Player player)
        {
            if (player != Player.m_localPlayer) return;
            Expired.Clear();
            foreach (KeyValuePair<ZDOID, Request> item in Pending)
                if (Time.time > item.Value.Until) Expired.Add(item.Key);
            foreach (ZDOID id in Expired) Pending.Remove(id);
            // Handles at most 8 requests, counted from the queue size at the start, so requests
            // re-enqueued here wait for the next frame. Example: 10 ready gives 8 handled and 2
            // left.
            int count = Math.Min(8, Ready.Count);
            for (int i = 0; i < count; i++)
            {
                Request request = Ready.Dequeue();
                if (Time.time > request.Until) continue;
                // Requests ReplantRules.Ready turns down go back to the tail of the queue until
                // their deadline passes.
                if (!ReplantRules.Ready(Time.time, request.Until, Time.frameCount, request.ConfirmedFrame))
                    Ready.Enqueue(request);
                else Place(request);
            }
        }

        /// <summary>
        /// May run twice for one request: once from Drain and again via the SeedSupply retry
        /// callback, so every guard is re-checked on each entry.
        /// </summary>
        private static void Place(Request request)
        {
            Player player = request.Player;
            Piece piece = request.Piece;
            if (request.Finished || Time.time > request.Until || player == null || player != Player.m_localPlayer
                || player.IsDead() || !player.TakeInput() || PlantingControls.Replant == null
                || !PlantingControls.Replant.Value || piece == null) return;
            GridPlanting.PrepareReplant(player);
            if (GridPlanting.Refusal(player, piece, request.Position, request.Position, false) != PlantRefusal.None) return;
            Vector3 origin = player.transform.position;
            // Secure receives a retry callback and a validator; the validator returns null when
            // the player died, lost input, finished, ran past the deadline, turned replanting off,
            // or moved more than 1 unit (squared distance above 1) from origin. Placement
            // continues only on SeedRules.Ready.
            if (SeedSupply.Secure(player, piece, 1, delegate { Place(request); }, request, delegate
            {
                return player == null || player != Player.m_localPlayer || player.IsDead() || !player.TakeInput()
                    || request.Finished || Time.time > request.Until || PlantingControls.Replant?.Value != true
                    || (player.transform.position - origin).sqrMagnitude > 1f ? null : new object[] { player, piece, request };
            }) != SeedRules.Ready) return;
            Piece.Requirement[] requirements = piece.m_resources;
            if (requirements == null || requirements.Length == 0) return;
            int[] required = new int[requirements.Length];
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement requirement = requirements[i];
                // Any empty or non-positive requirement aborts before Finished is set, so no
                // partial payment starts.
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0) return;
                required[i] = requirement.m_amount;
            }
            request.Finished = true;
            // Pay gets the required amounts, a counter of inventory plus direct SeedSupply stock
            // per index, a consume action and the placement action.
            ReplantRules.Pay(required, delegate(int i)
                {
                    string item = requirements[i].m_resItem.m_itemData.m_shared.m_name;
                    return player.GetInventory().CountItems(item) + SeedSupply.CountDirect(player, item);
                }, delegate { player.ConsumeResources(requirements, 0, -1, 1); },
                delegate { GridPlanting.PlaceReplant(player, piece, request.Position, request.Rotation, request.Grid); });
        }

        /// <summary>
        /// Appends a line naming the replacement crop only when replanting is on and the game
        /// produced hover text.
        /// </summary>
        private static void Hover(Pickable pick, ref string text)
        {
            if (PlantingControls.Replant == null || !PlantingControls.Replant.Value || string.IsNullOrEmpty(text)) return;
            Piece crop = Replacement(pick);
            if (crop != null) text += "\n" + FarmWords.Get("Replant") + ": " + Localization.instance.Localize(crop.m_name)
                + " (" + FarmWords.Get("Requires seeds") + ")";
        }

        /// <summary>
        /// Grow state captured in the prefix from the plant instance, which the postfix does not
        /// receive; it only gets the grown object.
        /// </summary>
        private struct Growth
        {
            internal string Crop;
            internal GridPlanting.GridStamp Grid;
        }

        private static class Patches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Plant), "Grow")]
            private static void BeforeGrow(Plant __instance, out Growth __state)
            {
                __state = new Growth { Crop = Growing(__instance), Grid = GridPlanting.ReadGrid(__instance) };
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Plant), "Grow")]
            private static void AfterGrow(GameObject __result, Growth __state)
            {
                Grown(__state, __result);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Pickable), "Interact")]
            private static void BeforePick(Pickable __instance, Humanoid character, bool repeat)
            {
                Expect(__instance, character, repeat);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "Update")]
            private static void Updated(Player __instance)
            {
                // Drain runs before GridPlanting.StepJob on every player update.
                Drain(__instance);
                GridPlanting.StepJob(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
            private static void Chosen(Player __instance)
            {
                // Hooked after SetupPlacementGhost, so _selected follows the player's current
                // build selection.
                Select(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Pickable), "GetHoverText")]
            private static void Hovered(Pickable __instance, ref string __result)
            {
                Hover(__instance, ref __result);
            }
        }
    }
}

/*
 * Harmony hooks change the local player's piece removal only for the length of one RemovePiece
 * call. The prefix finds the aimed piece and asks RemovalFeedbackRules which effect applies. It
 * passes the player's original remove effects to the finalizer through Harmony state and empties
 * the piece's place effect, and the finalizer restores both. A wild plant chosen to be picked
 * first is marked, so the DropResources hook sends it a pick request.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>
    /// When a plant is pulled up it should sound like a plant rather than thud like a crate. A wild plant
    /// that can still be picked is picked first, silently. Otherwise the order is: the plant's own pick
    /// effect, the pick effect of a grown object, a common plant pick effect, the native removal sound.
    /// </summary>
    public static class RemovalFeedback
    {
        private static Harmony _harmony;
        /// <summary>
        /// The wild plant marked in BeforeRemove to be picked when its resources drop. Only the
        /// prefix sets it, and the finalizer and the drop hook clear it, so at most one pick
        /// follows each removal.
        /// </summary>
        private static Piece _picking;
        /// <summary>
        /// The piece whose place effect was emptied, with its original effect in _quietPlace, so it
        /// can be put back.
        /// </summary>
        private static Piece _quiet;
        private static EffectList _quietPlace;
        /// <summary>
        /// Common() caches its answer per ZNetScene instance. A null answer is cached too, so a
        /// scene with no usable flora effect is not scanned again.
        /// </summary>
        private static ZNetScene _commonScene;
        private static EffectList _common;

        public static void Init()
        {
            _harmony = new Harmony("miteren.cyribex.farming.removal_feedback");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "farming removal feedback");
            // The registered reset first gives any piece that is still quieted its place effect
            // back, then drops all cached state.
            Ledger.Add("farming removal feedback state", () =>
            {
                _picking = null;
                if (_quiet != null) _quiet.m_placeEffect = _quietPlace;
                _quiet = null;
                _quietPlace = null;
                _commonScene = null;
                _common = null;
            });
        }

        /// <summary>
        /// True when at least one entry in the list has a prefab to spawn.
        /// </summary>
        private static bool Has(EffectList effect)
        {
            if (effect == null || effect.m_effectPrefabs == null) return false;
            for (int i = 0; i < effect.m_effectPrefabs.Length; i++)
                if (effect.m_effectPrefabs[i] != null && effect.m_effectPrefabs[i].m_prefab != null) return true;
            return false;
        }

        private static EffectList Common()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            if (_commonScene == scene) return _common;

            _commonScene = scene;
            _common = null;
            // The first WildPlantTable flora entry whose pickable prefab has a usable pick effect
            // wins.
            for (int i = 0; i < WildPlantTable.Flora.Length; i++)
            {
                GameObject prefab = scene.GetPrefab(WildPlantTable.Flora[i].Pickable);
                Pickable pickable = prefab == null ? null : prefab.GetComponent<Pickable>();
                if (pickable == null || !Has(pickable.m_pickEffector)) continue;
                _common = pickable.m_pickEffector;
                break;
            }

            return _common;
        }

        private static EffectList Grown(Plant plant)
        {
            if (plant == null || plant.m_grownPrefabs == null) return null;

            for (int i = 0; i < plant.m_grownPrefabs.Length; i++)
            {
                GameObject prefab = plant.m_grownPrefabs[i];
                Pickable pickable = prefab == null ? null : prefab.GetComponent<Pickable>();
                if (pickable != null && Has(pickable.m_pickEffector)) return pickable.m_pickEffector;
            }

            return null;
        }

        private static Piece Target(Player player)
        {
            if (player == null || GameCamera.instance == null || player.m_eye == null) return null;

            Transform camera = GameCamera.instance.transform;
            // A camera ray of up to 50 units against the player's remove mask. The hit is rejected
            // when it lies at or beyond the place distance from the eye.
            if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f,
                player.m_removeRayMask) || Vector3.Distance(hit.point, player.m_eye.position) >=
                player.m_maxPlaceDistance)
            {
                return null;
            }

            return hit.collider.GetComponentInParent<Piece>();
        }

        /// <summary>
        /// A shared empty EffectList, used both for a silent removal and to blank the quieted
        /// piece's place effect.
        /// </summary>
        private static readonly EffectList Nothing = new EffectList();

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), "RemovePiece")]
            [HarmonyPrefix]
            private static void BeforeRemove(Player __instance, out EffectList __state)
            {
                __state = null;
                _picking = null;
                if (__instance == null || __instance != Player.m_localPlayer) return;

                Piece piece = Target(__instance);
                if (piece == null) return;

                bool wild = piece.GetComponent<WildPlant>() != null;
                Plant plant = piece.GetComponent<Plant>();
                // Pieces with WearNTear keep their native feedback, as do pieces that are neither
                // wild nor native plants.
                if (!RemovalFeedbackRules.Applies(wild, plant != null,
                    piece.GetComponent<WearNTear>() != null)) return;

                Pickable pickable = piece.GetComponent<Pickable>();
                bool picksFirst = RemovalFeedbackRules.PicksFirst(wild, pickable != null,
                    pickable != null && pickable.GetPicked(), pickable != null && pickable.GetEnabled == 1);
                EffectList own = pickable != null && Has(pickable.m_pickEffector) ? pickable.m_pickEffector : null;
                // Each fallback is looked up only when the earlier choice is missing, so Common's
                // scene scan runs only for plants with neither their own nor a grown pick effect.
                EffectList grown = own == null ? Grown(plant) : null;
                EffectList common = own == null && grown == null ? Common() : null;
                EffectList replacement;
                // Applies was checked above, so true is passed here. A Native answer returns
                // before any swap, which leaves __state null.
                switch (RemovalFeedbackRules.Choose(true, picksFirst, own != null, grown != null, common != null))
                {
                    case RemovalFeedbackRules.Effect.Silent: replacement = Nothing; break;
                    case RemovalFeedbackRules.Effect.Own: replacement = own; break;
                    case RemovalFeedbackRules.Effect.Grown: replacement = grown; break;
                    case RemovalFeedbackRules.Effect.Common: replacement = common; break;
                    default: return;
                }

                if (picksFirst) _picking = piece;

                __state = __instance.m_removeEffects;
                __instance.m_removeEffects = replacement;
                _quiet = piece;
                _quietPlace = piece.m_placeEffect;
                piece.m_placeEffect = Nothing;
            }

            [HarmonyPatch(typeof(Player), "RemovePiece")]
            [HarmonyFinalizer]
            private static void AfterRemove(Player __instance, EffectList __state)
            {
                _picking = null;
                if (__state != null && __instance != null) __instance.m_removeEffects = __state;
                if (_quiet != null) _quiet.m_placeEffect = _quietPlace;
                _quiet = null;
                _quietPlace = null;
            }

            [HarmonyPatch(typeof(Piece), "DropResources")]
            [HarmonyPrefix]
            private static void BeforeDrop(Piece __instance)
            {
                // Acts only on the piece marked by BeforeRemove and clears the mark first, so a
                // second drop for the same piece does not pick it again.
                if (_picking == null || __instance != _picking) return;

                _picking = null;
                Pickable pickable = __instance.GetComponent<Pickable>();
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner of a valid view sends the pick, and not when the plant was picked
                // in the meantime.
                if (pickable == null || view == null || !view.IsValid() || !view.IsOwner() ||
                    pickable.GetPicked()) return;

                view.InvokeRPC("RPC_Pick", 0);
            }
        }
    }
}

/*
 * Refunds a scaled share of a cultivated plant's seed materials when it is removed; wild plants
 * refund only through Accepted and their own setting. RemovePiece is bracketed by a prefix and
 * finalizer that raise and restore _removing, and DropResources swaps m_resources for a scaled
 * copy and restores the original afterwards. While a cultivator hovers a native plant,
 * UpdatePlacement lends removability to the table and piece, and TargetPatches lend it to the
 * raycast target inside RemovePiece. Hover builds the same refund preview the removal would pay.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>Returns seed materials when a cultivated plant or crop is removed.
    /// Wild plants refund only with their own setting; other pieces refund nothing.</summary>
    public static class CultivatorReturn
    {
        /// <summary>
        /// Original removability flags saved before a loan so the finalizer can put them back.
        /// </summary>
        private sealed class Loan
        {
            public PieceTable Table;
            public bool TableWas;
            public Piece Piece;
            public bool PieceWas;
        }

        private static Setting<bool> _on, _wild;
        private static Setting<float> _percent;
        private static Harmony _harmony;
        /// <summary>
        /// True only inside RemovePiece while this feature or DebrisClear is on; DropResources
        /// refunds nothing outside it.
        /// </summary>
        private static bool _removing;
        /// <summary>
        /// Wild piece approved by Accepted for one refund; BeforeDrop consumes it and the
        /// RemovePiece finalizer clears it.
        /// </summary>
        private static Piece _accepted;
        /// <summary>
        /// Loan active during the current UpdatePlacement; TargetPatches lend only while it is set
        /// and skip its own piece.
        /// </summary>
        private static Loan _cultivatorRemoving;

        public static bool On { get { return _on != null && _on.Value; } }
        public static bool WildOn { get { return _wild != null && _wild.Value; } }
        /// <summary>
        /// A missing setting passes NaN, which the rules treat as 100; other values are clamped to
        /// 0 through 100 and floored, e.g. 37.8 gives 37.
        /// </summary>
        public static int Percent { get { return CultivatorReturnRules.Percent(_percent == null ? float.NaN : _percent.Value); } }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("plant_return", "Plant return", true);
            _percent = page.Slider("plant_return_percent", "Plant return percent", 100f, 0f, 100f, 5f);
            _wild = page.Toggle("plant_return_wild", "Wild plant return", false, advanced: true);
            page.Depends(_wild, _on);

            _harmony = new Harmony("miteren.cyribex.farming.plant_return");
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(TargetPatches));
            LedgerTrack.Patch(_harmony, "farming plant return");
            Ledger.Add("farming plant return state", delegate
            {
                _on = null; _wild = null; _percent = null;
                _removing = false; _accepted = null; _cultivatorRemoving = null;
            });
        }

        /// <summary>
        /// Clears any prior approval first, so a rejected call leaves none. Approval needs an
        /// active removal, both settings on and a small-placed wild plant; with wearNTear set and
        /// no ownership here, ownership is claimed first.
        /// </summary>
        internal static void Accepted(Component plant, ZNetView view, bool wearNTear)
        {
            _accepted = null;
            Piece piece = plant == null ? null : plant.GetComponent<Piece>();
            if (piece == null || view == null || !view.IsValid()) return;
            if (!CultivatorReturnRules.AcceptsRefund(_removing, CultivatorReturnRules.RefundsWild(On, WildOn, true, WildPlants.PlacedSmall(plant)))) return;
            if (CultivatorReturnRules.ClaimsFirst(wearNTear, view.IsOwner())) view.ClaimOwnership();
            _accepted = piece;
        }

        internal static string Hover(Component target)
        {
            Player player = Player.m_localPlayer;
            // No preview unless refunds are on and the local player holds the cultivator table.
            if (!On || player == null || player.m_buildPieces != WildPlants.CultivatorTable() || target == null) return null;
            Piece piece = target.GetComponent<Piece>();
            if (piece == null) return null;
            bool wild = target.GetComponent<WildPlant>() != null;
            bool plant = target.GetComponent<Plant>() != null;
            if (!plant && !wild) return null;
            bool freeBuild = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            var parts = new List<string>();
            bool placedSmall = wild && WildPlants.PlacedSmall(target);
            foreach (Piece.Requirement requirement in piece.m_resources ?? new Piece.Requirement[0])
            {
                if (requirement == null || requirement.m_resItem == null) continue;
                // Wild pieces use PreviewWild; plants use Preview, which gives a third (at least
                // 1) for pieces not placed by a player. Example: amount 3 at 50% gives floor(1.5)
                // = 1; not player-placed gives max(1, 0) = 1. A free-build global key previews 0.
                int count = wild ? CultivatorReturnRules.PreviewWild(On, WildOn, placedSmall, freeBuild, requirement.m_amount, Percent)
                    : CultivatorReturnRules.Preview(On, plant, wild, freeBuild, piece.IsPlacedByPlayer(), requirement.m_amount, Percent);
                string item = requirement.m_resItem.m_itemData.m_shared.m_name;
                parts.Add(count + " " + (Localization.instance == null ? item : Localization.instance.Localize(item)));
            }
            string text = FarmWords.Get("Return") + ": " + (parts.Count == 0 ? "0" : string.Join(", ", parts.ToArray()));
            // Outside private-area access the amounts are still shown, followed by a blocked
            // notice.
            return PrivateArea.CheckAccess(target.transform.position, 0f, false, false) ? text
                : text + " — " + FarmWords.Get("Removal blocked");
        }

        /// <summary>
        /// Builds fresh requirement objects, so the piece's own array is never edited; null entries
        /// stay null, amounts scale down (5 at 50% gives 2) and m_recover is forced true.
        /// </summary>
        private static Piece.Requirement[] Scaled(Piece.Requirement[] full, int percent)
        {
            var result = new Piece.Requirement[full.Length];
            for (int i = 0; i < full.Length; i++)
            {
                Piece.Requirement requirement = full[i];
                if (requirement == null) continue;
                result[i] = new Piece.Requirement
                {
                    m_resItem = requirement.m_resItem,
                    m_amount = CultivatorReturnRules.Count(requirement.m_amount, percent),
                    m_extraAmountOnlyOneIngredient = requirement.m_extraAmountOnlyOneIngredient,
                    m_amountPerLevel = requirement.m_amountPerLevel,
                    m_upgraderResource = requirement.m_upgraderResource,
                    m_recover = true
                };
            }
            return result;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
            [HarmonyPrefix]
            private static void BeforeRemove(out bool? __state)
            {
                // Saves the outer value so nested removals keep it true; the finalizer restores it
                // even if RemovePiece throws.
                __state = _removing;
                _removing = _removing || On || DebrisClear.On;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
            [HarmonyFinalizer]
            private static void AfterRemove(bool? __state)
            {
                _accepted = null;
                if (__state.HasValue) _removing = __state.Value;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
            [HarmonyPrefix]
            private static void BeforePlacement(Player __instance, out Loan __state)
            {
                __state = null;
                if (!On || __instance == null || __instance != Player.m_localPlayer) return;
                ItemDrop.ItemData tool = __instance.GetRightItem();
                PieceTable table = tool == null || tool.m_shared == null ? null : tool.m_shared.m_buildPieces;
                if (table == null) return;
                // Loan the removal capability to only this vanilla action and restore its stored state after.
                Piece hovered = __instance.GetHoveringPiece();
                if (hovered == null) return;
                bool plant = hovered.GetComponent<Plant>() != null && hovered.GetComponent<WildPlant>() == null;
                bool cultivator = table == WildPlants.CultivatorTable();
                if (!CultivatorReturnRules.Lend(true, cultivator, plant)) return;
                __state = new Loan { Table = table, TableWas = table.m_canRemovePieces, Piece = hovered, PieceWas = hovered.m_canBeRemoved };
                table.m_canRemovePieces = true;
                hovered.m_canBeRemoved = true;
                _cultivatorRemoving = __state;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
            [HarmonyFinalizer]
            private static void AfterPlacement(Loan __state)
            {
                _cultivatorRemoving = null;
                if (__state == null) return;
                if (__state.Table != null) __state.Table.m_canRemovePieces = __state.TableWas;
                if (__state.Piece != null) __state.Piece.m_canBeRemoved = __state.PieceWas;
            }

            [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
            [HarmonyPrefix]
            private static void BeforeDrop(Piece __instance, out Piece.Requirement[] __state)
            {
                __state = null;
                // Only drops inside a removal are touched; pieces without Plant or WildPlant keep
                // their normal drops.
                if (!_removing || __instance == null) return;
                Plant plant = __instance.GetComponent<Plant>();
                bool wild = __instance.GetComponent<WildPlant>() != null;
                if (plant == null && !wild) return;
                // Debris sweep uses the plant's grow radius around its position and excludes the
                // plant itself.
                if (plant != null && DebrisClear.On) DebrisClear.Sweep(__instance.transform.position, plant.m_growRadius, __instance);
                if (wild)
                {
                    // The approval is spent here, so a wild piece refunds at most once per
                    // Accepted call.
                    bool accepted = _accepted != null && __instance == _accepted;
                    if (accepted) _accepted = null;
                    if (!CultivatorReturnRules.DropRefunds(_removing, accepted)) return;
                }
                else if (!CultivatorReturnRules.Refunds(On, true, false)) return;
                int percent = Percent;
                Piece.Requirement[] full = __instance.m_resources;
                if (full == null || full.Length == 0) return;
                // The full array is kept in __state and restored by AfterDrop, so the scaled copy
                // only affects this drop.
                Piece.Requirement[] scaled = Scaled(full, percent);
                __state = full;
                __instance.m_resources = scaled;
            }

            [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
            [HarmonyFinalizer]
            private static void AfterDrop(Piece __instance, Piece.Requirement[] __state)
            {
                if (__state != null && __instance != null) __instance.m_resources = __state;
            }
        }

        private static class TargetPatches
        {
            // Player.RemovePiece checks the removability of the piece it hits. Loan the capability
            // for exactly that call, locating the same target the method is about to inspect.
            [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
            [HarmonyPrefix]
            private static void BeforeTarget(Player __instance, out Piece __state)
            {
                __state = null;
                // Acts only while UpdatePlacement holds a loan; raycasts 50 units from the camera
                // along the remove mask, then requires the hit within max place distance of the
                // eye.
                if (_cultivatorRemoving == null || __instance == null || GameCamera.instance == null || __instance.m_eye == null) return;
                Transform view = GameCamera.instance.transform;
                RaycastHit hit;
                if (!Physics.Raycast(view.position, view.forward, out hit, 50f, __instance.m_removeRayMask)
                    || Vector3.Distance(hit.point, __instance.m_eye.position) >= __instance.m_maxPlaceDistance) return;
                Piece target = hit.collider.GetComponentInParent<Piece>();
                // Pieces already removable and the piece the placement loan covers are left alone,
                // so only a flag this prefix changes gets reset.
                if (target == null || target.m_canBeRemoved || target == _cultivatorRemoving.Piece)
                    return;
                if (target.GetComponent<Plant>() == null || target.GetComponent<WildPlant>() != null) return;
                target.m_canBeRemoved = true;
                __state = target;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
            [HarmonyFinalizer]
            private static void AfterTarget(Piece __state)
            {
                // The target was lent only when its flag was false, so resetting to false restores
                // it, even if RemovePiece throws.
                if (__state != null) __state.m_canBeRemoved = false;
            }
        }
    }
}

/*
 * Optionally links farming to a crafting assembly's chest supply through reflection, so seed
 * counts and seed securing for a planting go through delegates bound in Init. Every wrapper has a
 * fallback when nothing was bound or a call throws: counts become 0, and securing returns Ready
 * when unbound and Short on an exception. The Ledger callback unbinds the planting predicate and
 * clears every delegate.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Farming
{
    internal static class SeedSupply
    {
        /// <summary>
        /// Either all five delegates are set or none are, because they are assigned only after
        /// every Bind succeeds.
        /// </summary>
        static Func<Player, string, int> _count, _countDirect;
        static Func<Player, Piece, int, Action, object, Func<object[]>, int> _secure;
        static Action<Player, Piece> _again;
        static Action<Func<Player, Piece, bool>> _bindPlanting;

        internal static void Init()
        {
            Ledger.Add("farming seed supply", () =>
            {
                _bindPlanting?.Invoke(null);
                _bindPlanting = null;
                _count = _countDirect = null;
                _secure = null;
                _again = null;
            });
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Assemblies are scanned from last loaded to first; the first one with the name prefix
            // and a ChestSupply type ends the scan, whether binding succeeds or not.
            for (int i = assemblies.Length - 1; i >= 0; i--)
            {
                Assembly assembly = assemblies[i];
                if (!assembly.GetName().Name.StartsWith("cyribex.crafting", StringComparison.Ordinal))
                    continue;
                Type supply = assembly.GetType("CyriBex.Crafting.ChestSupply", false);
                if (supply == null)
                    continue;
                try
                {
                    var count = SeedRules.Bind<Func<Player, string, int>>(supply, "Count");
                    var direct = SeedRules.Bind<Func<Player, string, int>>(supply, "CountDirect");
                    var secure = SeedRules.Bind<Func<Player, Piece, int, Action, object, Func<object[]>, int>>(supply, "Secure");
                    var again = SeedRules.Bind<Action<Player, Piece>>(supply, "PlaceAgain");
                    var bind = SeedRules.Bind<Action<Func<Player, Piece, bool>>>(supply, "BindPlanting");
                    // The predicate handed over decides whether a placement counts as grid crop
                    // planting: the feature is on, the piece is a crop, and a placement ghost
                    // exists.
                    bind(delegate(Player player, Piece piece)
                    {
                        return GridPlanting.On && GridPlanting.IsCrop(piece) && player.m_placementGhost != null;
                    });
                    _bindPlanting = bind;
                    _count = count;
                    _countDirect = direct;
                    _secure = secure;
                    _again = again;
                }
                catch (Exception e)
                {
                    // A failed bind only logs the exception type; the fields stay null and the
                    // fallbacks apply.
                    MwLog.Warn("Chest seed integration: " + e.GetType().Name);
                }
                return;
            }
        }

        internal static int Count(Player player, string name)
        {
            try { return _count == null ? 0 : _count(player, name); }
            catch (Exception) { return 0; }
        }

        internal static int CountDirect(Player player, string name)
        {
            try { return _countDirect == null ? 0 : _countDirect(player, name); }
            catch (Exception) { return 0; }
        }

        internal static int Secure(Player player, Piece piece, int sets, bool unpaidGrid)
        {
            // With no chest supply the placement goes ahead as if seeds were on hand; with no
            // ghost it is Short.
            if (_secure == null)
                return SeedRules.Ready;
            GameObject ghost = player.m_placementGhost;
            if (ghost == null)
                return SeedRules.Short;
            // The ghost's position and rotation and the player's position are captured so a later
            // callback can tell whether the same placement is still pending.
            Vector3 position = ghost.transform.position;
            Vector3 playerOrigin = player.transform.position;
            Quaternion rotation = ghost.transform.rotation;
            return Secure(player, piece, sets, delegate { _again(player, piece); }, piece, delegate
            {
                // Returns null when the placement is no longer the same: the player moved over 1
                // unit, the ghost moved over 0.1 (0.01 squared) or rotated over 1 degree, the
                // piece or ghost changed, input was lost, or the placement is invalid and
                // unpaidGrid does not allow that.
                if (player == null || player != Player.m_localPlayer || player.IsDead() || !player.TakeInput()
                    || !player.InPlaceMode() || !GridPlanting.On || player.GetSelectedPiece() != piece
                    || player.m_placementGhost != ghost || ghost == null
                    || player.m_placementStatus != Player.PlacementStatus.Valid && !unpaidGrid
                    || (player.transform.position - playerOrigin).sqrMagnitude > 1f
                    || (ghost.transform.position - position).sqrMagnitude > 0.01f
                    || Quaternion.Angle(ghost.transform.rotation, rotation) > 1f)
                    return null;
                // Otherwise it describes the job: player, piece, ghost, set count, and the current
                // grid rows, columns and whole-only setting.
                return new object[] { player, piece, ghost, sets, GridPlanting.Rows, GridPlanting.Columns, GridPlanting.WholeOnly };
            });
        }

        internal static int Secure(Player player, Piece piece, int sets, Action resume, object job, Func<object[]> identify)
        {
            try { return _secure == null ? SeedRules.Ready : _secure(player, piece, sets, resume, job, identify); }
            catch (Exception e)
            {
                // An inert foreign half downgrades the feature without blaming players or this mod.
                MwLog.Debug("seed fetch failed: " + e.GetType().Name);
                return SeedRules.Short;
            }
        }
    }
}

using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>
    /// Lets a hoe stroke also take down trees, logs and destructibles standing on the worked
    /// ground. Each spot sweeps the colliders within the stroke's radius; every obstacle the
    /// tier rules allow, inside the circle and outside denied private areas, takes
    /// overwhelming damage from the player. On by default.
    /// </summary>
    internal static class ObstacleClear
    {
        static Setting<bool> _on;
        static int _mask;

        internal static bool On { get { return _on != null && _on.Value; } }
        internal static Setting<bool> EnabledSetting => _on;

        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("hoe_clears_obstacles", "Hoe clears obstacles", true);
            // The reset drops both the setting and the seen set, after which On reads false and
            // Sweep returns 0 at once.
            Ledger.Add("farming obstacle clear state", delegate { _on = null; Seen.Clear(); });
        }

        /// <summary>
        /// OverlapSphereNonAlloc fills at most this buffer, so past 128 colliders at one spot the
        /// rest go unchecked for that spot.
        /// </summary>
        static readonly Collider[] Hits = new Collider[128];
        /// <summary>
        /// One obstacle often has several colliders and can lie under overlapping spots. This set
        /// makes it take damage and count once per sweep.
        /// </summary>
        static readonly HashSet<Component> Seen = new HashSet<Component>();

        /// <summary>Hit every obstacle at the spots, returning how many were touched.</summary>
        internal static int Sweep(Player player, TerrainOp op, IList<Vector3> spots)
        {
            if (!On || player == null || op == null || op.m_settings == null || spots == null) return 0;
            var settings = op.m_settings;
            if (!DebrisClearRules.ClearsOnOperation(settings.m_level, settings.m_raise, settings.m_smooth)) return 0;

            var radius = DebrisClearRules.SweepRadius(op.GetRadius());
            if (!(radius > 0f)) return 0;
            // The mask is built once, on the first sweep; zero means it has not been built yet.
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

            // Cleared per sweep so an obstacle that survived an earlier stroke can be struck
            // again.
            Seen.Clear();
            var cleared = 0;
            // RoomLeft is tested in both loops so the cap stops mid-spot instead of finishing the
            // spot's hits.
            for (var spotIndex = 0; spotIndex < spots.Count && DebrisClearRules.RoomLeft(cleared); ++spotIndex)
                for (int n = Physics.OverlapSphereNonAlloc(spots[spotIndex], radius, Hits, _mask), i = 0;
                    i < n && DebrisClearRules.RoomLeft(cleared); ++i)
                    if (Hits[i] != null && Clear(player, Hits[i], spots[spotIndex], radius)) ++cleared;
            return cleared;
        }

        static bool Clear(Player player, Collider hit, Vector3 spot, float radius)
        {
            var tier = 0;
            var plainTree = false;
            // The first match wins, in the order tree, log, destructible, and that component
            // supplies the tier.
            Component obstacle = hit.GetComponentInParent<TreeBase>();
            if (obstacle != null) { tier = ((TreeBase)obstacle).m_minToolTier; plainTree = true; }
            else
            {
                var log = hit.GetComponentInParent<TreeLog>();
                obstacle = log;
                if (log != null) { tier = log.m_minToolTier; plainTree = true; }
                else
                {
                    var destructible = hit.GetComponentInParent<Destructible>();
                    obstacle = destructible;
                    if (destructible != null)
                    {
                        tier = destructible.m_minToolTier;
                        plainTree = destructible.m_destructibleType == DestructibleType.Tree
                            && destructible.m_spawnWhenDestroyed == null;
                    }
                }
            }
            if (obstacle == null || Seen.Contains(obstacle)) return false;

            var view = obstacle.GetComponent<ZNetView>();
            // Distance is taken on X and Z only. The sphere can catch a collider whose root lies
            // outside the circle, and this test refuses it. Only an obstacle within the circle is
            // marked Seen, so a later spot whose circle holds it can still strike it.
            var flat = new Vector2(obstacle.transform.position.x - spot.x, obstacle.transform.position.z - spot.z);
            if (flat.sqrMagnitude > radius * radius || view == null || !view.IsValid() || !Seen.Add(obstacle)) return false;

            if (!DebrisClearRules.IsObstacle(plainTree, obstacle.GetComponentInParent<Piece>() != null,
                view.IsOwner(), tier)) return false;

            // With a zero radius, only wards covering the obstacle's own position deny it.
            if (!PrivateArea.CheckAccess(obstacle.transform.position, 0f, false, false)) return false;

            var tool = player.GetRightItem();
            var level = Game.m_worldLevel;
            var lockedTools = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.WorldLevelLockedTools);
            var hitLevel = DebrisClearRules.ClearingHitWorldLevel(
                tool == null ? 0 : tool.m_worldLevel, level, lockedTools, tier);
            if (!DebrisClearRules.TierAllows(0, tier, hitLevel, level, lockedTools, true)) return false;

            var data = new HitData();
            data.m_point = obstacle.transform.position;
            data.m_dir = Vector3.up;
            // The hit carries tool tier 0; tier was judged above through TierAllows with hitLevel.
            data.m_toolTier = 0;
            data.m_itemWorldLevel = (byte)hitLevel;
            data.m_attacker = player.GetZDOID();
            // Every damage kind is set to the same large value, whichever kinds the target reads.
            data.m_damage.m_chop = data.m_damage.m_pickaxe = data.m_damage.m_blunt = 100000f;
            data.m_damage.m_slash = data.m_damage.m_pierce = data.m_damage.m_damage = 100000f;
            ((IDestructible)obstacle).Damage(data);
            return true;
        }
    }
}

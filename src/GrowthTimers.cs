/*
 * Adds growth timer lines to the hover text of plants and pickables through Harmony postfixes on
 * their GetHoverText. PlantText reads a plant's status and planted time, PickText reads a
 * pickable's picked time and its tuned respawn minutes, and both hand the figures to GrowthRules
 * to turn them into a translatable line. Since converts a tick stamp stored on the object's ZDO
 * into seconds elapsed by network time. Init must run first: it applies the patches, sets the flag
 * exposed by On, and registers an undo entry that clears that flag.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>
    /// Hover growth timers. Reads the planted and picked times stored on each plant and pickable and shows the time left to grow or regrow, or what blocks growth.
    /// </summary>
    public static class GrowthTimers
    {
        /// <summary>
        /// Set by Init and cleared by the ledger undo entry; read only through On.
        /// </summary>
        static bool _on;
        static Harmony _harmony;
        /// <summary>
        /// Cached reflection handle for the plant grow time. _growLooked ensures the lookup runs
        /// once, and a throwing call sets this to null for good.
        /// </summary>
        static MethodInfo _growTime;
        static bool _growLooked;

        public static bool On
        {
            get { return _on; }
        }

        public static void Init()
        {
            _on = true;
            _harmony = new Harmony("miteren.cyribex.farming.timers");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "farming growth timers");
            Ledger.Add("farming growth timers state", delegate { _on = false; });
        }

        /// <summary>
        /// One diagnostic line for the nearest plant to a point. Debug tooling, no translation needed.
        /// </summary>
        public static string Nearest(Vector3 point)
        {
            List<Piece> near = new List<Piece>();
            // The radius of 12 matches the starting best of 144 (12 squared), since distances are
            // compared squared; a piece 5 units away gives 25 and is taken.
            Piece.GetAllPiecesInRadius(point, 12f, near);
            Component best = null;
            float bestDist = 144f;
            for (int i = 0; i < near.Count; i++)
            {
                Piece piece = near[i];
                if (piece == null)
                {
                    continue;
                }
                // A piece holding both a Plant and a Pickable is judged as a Plant.
                Component comp = piece.GetComponent<Plant>();
                if (comp == null)
                {
                    comp = piece.GetComponent<Pickable>();
                }
                if (comp == null)
                {
                    continue;
                }
                float dist = (piece.transform.position - point).sqrMagnitude;
                // Only strictly farther pieces are skipped, so on a tie the later piece replaces
                // the earlier one.
                if (dist > bestDist)
                {
                    continue;
                }
                bestDist = dist;
                best = comp;
            }
            if (best == null)
            {
                return "none";
            }
            Plant plant = best as Plant;
            string text = plant != null ? PlantText(plant) : PickText((Pickable)best);
            if (string.IsNullOrEmpty(text))
            {
                return "none";
            }
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        /// <summary>
        /// Growth line for a plant, or null while the plant has not been planted for the settle gate.
        /// </summary>
        public static string PlantText(Plant plant)
        {
            if (plant == null)
            {
                return null;
            }
            string status = plant.GetStatus().ToString();
            // A blocker such as NoSun shows its reason at once, before the planted time or the
            // settle gate are checked.
            if (GrowthRules.Reason(status) != null)
            {
                return GrowthRules.PlantLine(status, double.NaN, 0d);
            }
            // With missingIsNow set, an unset planted time counts as elapsed zero, which fails the
            // settle gate below. When Since fails, the NaN total makes PlantLine return null.
            if (!Since(plant, ZDOVars.s_plantTime, true, out double elapsed))
            {
                return GrowthRules.PlantLine(status, double.NaN, 0d);
            }
            if (!GrowthRules.Settled(elapsed))
            {
                return null;
            }
            // If the grow time cannot be read, GrowSeconds gives NaN and PlantLine returns null.
            return GrowthRules.PlantLine(status, GrowSeconds(plant), elapsed);
        }

        /// <summary>
        /// Regrowth line for a picked pickable, or null when it is standing, not loaded or does not regrow. The respawn minutes come from the plant tuning, for a wild or a cultivated plant.
        /// </summary>
        public static string PickText(Pickable pick)
        {
            if (pick == null || pick.m_nview == null || !pick.m_nview.IsValid() || pick.m_nview.GetZDO() == null || !pick.GetPicked())
            {
                return null;
            }
            string prefab = WildReloadRules.PrefabOf(pick.name);
            // A ZDO int of 1 under this hashed key marks the pickable as cultivated rather than
            // wild.
            bool cultivated = pick.m_nview.GetZDO().GetInt("cyribex.farming.planted".GetStableHashCode(), 0) == 1;
            float minutes = PlantTuning.Durations.PickMinutes(ModuleSetParity.ServerLacksCyriBex, cultivated, prefab, pick.m_respawnTimeMinutes);
            // Written as !(minutes > 0) so a NaN duration is rejected along with zero and
            // negatives.
            if (!(minutes > 0f))
            {
                return null;
            }
            // Unlike plants, an unset picked time shows nothing.
            if (!Since(pick, ZDOVars.s_pickedTime, false, out double elapsed))
            {
                return null;
            }
            // Minutes become seconds: 30 minutes gives 1800, and with 600 elapsed the line reads
            // Regrows in 20m.
            return GrowthRules.RegrowLine(true, minutes * 60d, elapsed);
        }

        static double GrowSeconds(Plant plant)
        {
            if (!_growLooked)
            {
                _growLooked = true;
                _growTime = AccessTools.Method(typeof(Plant), "GetGrowTime");
            }
            if (_growTime != null)
            {
                try
                {
                    object grow = _growTime.Invoke(plant, null);
                    // Only a finite, non-negative float counts as a grow time.
                    if (grow is float value && !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f)
                    {
                        return value;
                    }
                }
                catch (Exception)
                {
                    _growTime = null;
                }
            }
            return double.NaN;
        }

        static bool Since(Component thing, int key, bool missingIsNow, out double seconds)
        {
            seconds = 0d;
            ZNetView view = thing.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || ZNet.instance == null)
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }
            long ticks = zdo.GetLong(key, 0L);
            // A stamp of 0 or 1 counts as unset.
            if (ticks <= 1L)
            {
                return missingIsNow;
            }
            // The stamp is read as DateTime ticks against the network clock; a stamp in the future
            // clamps to zero seconds.
            double diff = (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
            seconds = double.IsNaN(diff) || double.IsInfinity(diff) || diff < 0d ? 0d : diff;
            return true;
        }

        static void Append(ref string hover, string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return;
            }
            if (Localization.instance != null)
            {
                line = Localization.instance.Localize(line);
            }
            // Each appended line goes on its own row below any existing hover text.
            hover = string.IsNullOrEmpty(hover) ? line : hover + "\n" + line;
        }

        static string NameOf(Pickable pick)
        {
            // An override name wins; otherwise the shared name of the dropped item is used, and
            // null when neither exists.
            if (!string.IsNullOrEmpty(pick.m_overrideName))
            {
                return pick.m_overrideName;
            }
            ItemDrop item = pick.m_itemPrefab == null ? null : pick.m_itemPrefab.GetComponent<ItemDrop>();
            return item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_name : null;
        }

        static class Patches
        {
            [HarmonyPatch(typeof(Plant), "GetHoverText")]
            [HarmonyPostfix]
            static void PlantHover(Plant __instance, ref string __result)
            {
                Append(ref __result, PlantText(__instance));
                Append(ref __result, CultivatorReturn.Hover(__instance));
            }

            [HarmonyPatch(typeof(Pickable), "GetHoverText")]
            [HarmonyPostfix]
            static void PickHover(Pickable __instance, ref string __result)
            {
                string line = PickText(__instance);
                // The name is only considered for a picked, enabled plant that is marked WildPlant
                // or has a regrow line.
                if (GrowingPlantRules.ShowsName(__instance.GetComponent<WildPlant>() != null, __instance.GetPicked(), __instance.GetEnabled == 1, !string.IsNullOrEmpty(line)))
                {
                    string name = NameOf(__instance);
                    if (name != null && Localization.instance != null)
                    {
                        name = Localization.instance.Localize(name);
                    }
                    // A missing name passes false, so the vanilla text is kept; a present name
                    // replaces the vanilla text only when that text is empty.
                    __result = GrowingPlantRules.HoverText(name != null, __result, name);
                }
                // The name comes first, then the regrow line, then the cultivator line, each
                // localized by Append.
                Append(ref __result, line);
                Append(ref __result, CultivatorReturn.Hover(__instance));
            }
        }
    }
}

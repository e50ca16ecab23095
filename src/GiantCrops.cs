/*
 * Roll lets the owner of a freshly grown qualifying pickable mark its ZDO with GiantKey and scale
 * it up by 1.4. A postfix on Pickable.Awake reapplies the scale locally to marked pickables whose
 * view does not sync initial scale. A prefix on RPC_Pick raises the bonus so a giant drops three
 * times its amount. The chance setting is null before Init and after the ledger callback, and then
 * Roll does nothing, while picks still check the ZDO flag.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Farming
{
    // A mutation, not a bigger setting.
    internal static class GiantCrops
    {
        private static Setting<float> _chance;

        // The flag lives on the ZDO.
        private static readonly int GiantKey = StringExtensionMethods.GetStableHashCode("mw.farming.giant");

        internal static void Init(SettingsPage page, Harmony harmony)
        {
            _chance = page.Slider("giant_crop_chance", "Giant crop chance", GiantCropRules.DefaultPercent, 0f, GiantCropRules.MaxPercent, 1f, SettingPolicy.Recommend, false);

            harmony.PatchAll(typeof(Patches));
            Ledger.Add("farming giant crops state", () => _chance = null);
        }

        // The ZDO's own flag.
        private static bool IsGiant(Pickable pick)
        {
            return pick != null && pick.m_nview != null && pick.m_nview.IsValid() && pick.m_nview.GetZDO().GetInt(GiantKey, 0) == 1;
        }

        internal static void Roll(GameObject grown)
        {
            if (_chance == null || grown == null) return;

            Pickable pick = grown.GetComponent<Pickable>();
            ZNetView view = grown.GetComponent<ZNetView>();
            // Only the owner writes the flag and the scale, so each grown object is rolled only by
            // its owner.
            if (pick == null || view == null || !view.IsValid() || !view.IsOwner()) return;

            if (!GiantCropRules.IsCrop(pick.m_respawnTimeMinutes, pick.m_hideWhenPicked != null)) return;
            if (!GiantCropRules.Rolls(_chance.Value, Random.value)) return;

            view.GetZDO().Set(GiantKey, 1);
            view.SetLocalScale(view.transform.localScale * GiantCropRules.Scale);
        }

        private static void Loaded(Pickable pick)
        {
            // Views with m_syncInitialScale set are left alone. For others, only the ZDO flag
            // persists, so the factor is applied again each time the Pickable wakes.
            if (!IsGiant(pick) || pick.m_nview.m_syncInitialScale) return;

            pick.transform.localScale *= GiantCropRules.Scale;
        }

        private static void Picking(Pickable pick, ref int bonus)
        {
            // Only the owner adds a bonus, and only while the pickable is still unpicked, so a
            // pick gains it once.
            if (!IsGiant(pick) || !pick.m_nview.IsOwner() || pick.GetPicked()) return;

            // Uses the raw m_amount when m_dontScale is set, and otherwise the scaled drop amount
            // with m_minAmountScaled as its floor. For an amount of 2, the bonus grows by 4.
            int amount = pick.m_dontScale ? pick.m_amount : Mathf.Max(pick.m_minAmountScaled, Game.instance.ScaleDrops(pick.m_itemPrefab, pick.m_amount));

            bonus += GiantCropRules.ExtraDrops(amount);
        }

        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
            private static void Awoke(Pickable __instance) => Loaded(__instance);

            [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
            private static void BeforePick(Pickable __instance, ref int bonus) => Picking(__instance, ref bonus);
        }
    }
}

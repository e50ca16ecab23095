/*
 * Decision rules for removal feedback that take plain flags instead of game objects.
 */
namespace CyriBex.Farming
{
    public static class RemovalFeedbackRules
    {
        public enum Effect
        {
            Native,
            Silent,
            Own,
            Grown,
            Common
        }

        public static bool Applies(bool wildPlant, bool nativePlant, bool wearNTear)
        {
            return (wildPlant || nativePlant) && !wearNTear;
        }

        public static bool PicksFirst(bool wildPlant, bool hasPickable, bool picked, bool enabled)
        {
            // Picking first needs a wild plant with an enabled pickable that has not been picked
            // yet.
            return wildPlant && hasPickable && !picked && enabled;
        }

        public static bool PicksOnRemoved(bool wearNTear, bool picksFirst)
        {
            return wearNTear && picksFirst;
        }

        /// <summary>
        /// The priority is fixed: Native when the rules do not apply, then Silent for a pick-first
        /// plant, then the own, grown and common effects in turn. With none of them available, the
        /// native sound stays.
        /// </summary>
        public static Effect Choose(bool applies, bool picksFirst, bool ownEffect, bool grownEffect, bool commonEffect)
        {
            if (!applies) return Effect.Native;
            if (picksFirst) return Effect.Silent;
            if (ownEffect) return Effect.Own;
            if (grownEffect) return Effect.Grown;
            return commonEffect ? Effect.Common : Effect.Native;
        }
    }
}

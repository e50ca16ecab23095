/*
 * Pure numbers for giant crops: which pickables qualify, the chance of a mutation, and the extra
 * yield it gives.
 */
namespace CyriBex.Farming
{
    // A rare mutation, not a bigger setting.
    public static class GiantCropRules
    {
        public const float MaxPercent = 25f;
        public const float DefaultPercent = 5f;

        public const float Scale = 1.4f;
        public const int YieldMultiplier = 3;

        public static bool IsCrop(float respawnMinutes, bool hidesWhenPicked) => !(respawnMinutes > 0f) && !hidesWhenPicked;

        // 0 for NaN.
        public static float Chance(float percent)
        {
            if (float.IsNaN(percent) || percent <= 0f) return 0f;

            // The percent is capped at 25 and turned into a fraction, so 40 gives 0.25 and 5 gives
            // 0.05.
            return (percent > MaxPercent ? MaxPercent : percent) / 100f;
        }

        public static bool Rolls(float percent, float roll)
        {
            float chance = Chance(percent);

            return chance > 0f && roll < chance;
        }

        /// <summary>
        /// Gives the drops beyond the normal amount: 4 gives 12 - 4 = 8 extra, for three times the
        /// yield in all.
        /// </summary>
        public static int ExtraDrops(int amount) => amount > 0 ? amount * YieldMultiplier - amount : 0;
    }
}

/*
 * Pure decisions for debris and obstacle clearing, taken from plain values rather than game
 * objects.
 */
namespace CyriBex.Farming
{
    public static class DebrisClearRules
    {
        public const float MaxRadius = 10f;

        public const int MaxObstacles = 30;

        // Picked and never respawning.
        public static bool IsRemains(bool picked, float respawnMinutes) => picked && !(respawnMinutes > 0f);

        public static float SweepRadius(float radius)
        {
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f) return 0f;

            // For example, 12 becomes 10, 4 stays 4, and NaN or -1 give 0.
            return radius > MaxRadius ? MaxRadius : radius;
        }

        public static bool IsObstacle(bool wood, bool builtPiece, bool owned, int minToolTier) =>
            wood && !builtPiece && owned && minToolTier <= 0;

        // Any operation clears.
        public static bool ClearsOnOperation(bool level, bool raise, bool smooth) => level || raise || smooth;

        /// <summary>
        /// With MaxObstacles at 30, a count of 29 still leaves room and 30 does not.
        /// </summary>
        public static bool RoomLeft(int cleared) => cleared < MaxObstacles;

        public static int HitWorldLevel(int hoeWorldLevel)
        {
            if (hoeWorldLevel < 0) return 0;

            // Clamps to 0..255, so -3 gives 0 and 300 gives 255.
            return hoeWorldLevel > 255 ? 255 : hoeWorldLevel;
        }

        public static bool TierAllows(int toolTier, int minToolTier, int itemWorldLevel, int worldLevel, bool locked, bool alwaysAllowTierZero)
        {
            // A locked hit from a lower world level is refused unless the tier required is 0 and
            // tier zero is exempt; otherwise only the tool tier is compared.
            if (itemWorldLevel < worldLevel && locked && (minToolTier > 0 || !alwaysAllowTierZero)) return false;

            return toolTier >= minToolTier;
        }

        public static int ClearingHitWorldLevel(int hoeWorldLevel, int worldLevel, bool locked, int minToolTier)
        {
            int level = HitWorldLevel(hoeWorldLevel);
            // For a tier-0 tool, if the hit passes only because of the tier-zero exemption, it is
            // raised to the world level. Example: hoe 2, world 5, locked, minToolTier 0: the first
            // call passes and the second fails, so 5 is returned.
            if (TierAllows(0, minToolTier, level, worldLevel, locked, true) && !TierAllows(0, minToolTier, level, worldLevel, locked, false))
                return HitWorldLevel(worldLevel);

            return level;
        }
    }
}

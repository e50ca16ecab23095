using System;

namespace CyriBex.Farming
{
    /// <summary>
    /// Pure rules for wild pickables: which prefabs are listed, why one is skipped, and the
    /// regrow time a wild plant carries.
    /// </summary>
    public static class WildPickableRules
    {
        /// <summary>The cost of one wild item.</summary>
        public const int Cost = 1;

        /// <summary>Default regrow time in minutes.</summary>
        public const float RegrowDefault = 60f;

        /// <summary>True for a pickable prefab in the wild plant table.</summary>
        public static bool IsFlora(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // Exact, case-sensitive match, unlike PlantTimerRules.Timed.
            for (int i = 0; i < WildPlantTable.Flora.Length; i++)
                if (WildPlantTable.Flora[i].Pickable == prefab) return true;
            return false;
        }

        /// <summary>Either in the wild plant table or in a plant group.</summary>
        public static bool IsListed(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            return IsFlora(prefab) || PlantGroupRules.Find(prefab) != null;
        }

        /// <summary>True when the token is named and its item was found.</summary>
        public static bool KeepToken(bool named, bool itemFound)
        {
            // Both operands are plain bools, so & gives the same result as &&.
            return named & itemFound;
        }

        /// <summary>True when the respawn time is missing or not positive.</summary>
        public static bool NeedsRegrow(float respawnMinutes)
        {
            // Written as !(x > 0) so NaN also counts as missing.
            return !(respawnMinutes > 0f);
        }

        /// <summary>
        /// The ledger message for a skipped pickable, or null for a kept one.
        /// </summary>
        public static string SkipReason(string prefab, bool hasItem,
            bool hasNetView, bool hasPlant, bool hasPiece, bool listed)
        {
            if (string.IsNullOrEmpty(prefab)) return "no name";
            // Table entries are kept before any other check, so they never report a missing item
            // or net view. The order fixes which reason wins when several apply.
            if (IsFlora(prefab)) return null;
            if (!listed) return "not listed";
            if (!hasItem) return "no item";
            if (!hasNetView) return "no net view";
            if (hasPlant) return "already a plant";
            if (hasPiece) return "already a piece";
            return null;
        }

        /// <summary>
        /// The regrow basis: the wild minutes for an untimed plant, the planted minutes for a
        /// timed one, zero when that value is not positive.
        /// </summary>
        public static float RegrowBasis(float wildMinutes, bool timed, float plantedMinutes)
        {
            // Negative or NaN minutes become 0.
            if (!timed) return wildMinutes > 0f ? wildMinutes : 0f;
            return plantedMinutes > 0f ? plantedMinutes : 0f;
        }

        /// <summary>
        /// The minute count a wild plant regrows on: for a timed plant with a positive basis and
        /// its own value, <see cref="PlantTuningRules.ClampGrowMinutes"/> of that value, else the basis.
        /// </summary>
        public static float Regrow(float basis, float? own, bool timed)
        {
            // The plant's own value is ignored unless the plant is timed and the basis is
            // positive.
            return timed && basis > 0f && own != null
                ? PlantTuningRules.ClampGrowMinutes(own.Value) : basis;
        }

        /// <summary>True when a timed prefab is set to start picked.</summary>
        public static bool PickedOnPlacement(bool startPicked, string prefab)
        {
            return startPicked && PlantTimerRules.Timed(prefab);
        }

        /// <summary>
        /// True for a picked stone pickable with no hide flag and no positive native regrow time.
        /// </summary>
        public static bool ReleaseSavedStone(string prefab, bool picked,
            float nativeMinutes, bool hasHide)
        {
            // The stone name is matched ignoring case.
            return picked && !hasHide && nativeMinutes <= 0f
                && string.Equals(prefab, "Pickable_Stone", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when a timed prefab was grown from a piece.</summary>
        public static bool MarkGrownVine(bool grownFromPiece, string prefab)
        {
            return grownFromPiece && PlantTimerRules.Timed(prefab);
        }

        /// <summary>True unless a vine is not picked.</summary>
        public static bool OverridePickedOnPlacement(bool vine, bool picked)
        {
            // A vine gives false only when not picked. A non-vine always gives true.
            return !vine | picked;
        }
    }
}

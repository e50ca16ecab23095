/*
 * Answers yes-or-no and numeric questions about a wild plant's pickable from plain inputs: whether
 * it is listed, skipped, timed or placed picked, what regrow time it gets, how much it yields and
 * costs, and whether it drops. Names are checked against the flora table, the plant groups and the
 * timer list in PlantTimerRules. The regrow helpers chain: RegrowBasis picks the minutes, and
 * Regrow may then replace them with a plant's own clamped time.
 */
using System;

namespace CyriBex.Farming
{
    // Decisions about a wild plant's pickable at the points the game touches it.
    // Pure values in, pure values out, so each answer has a test of its own.
    public static class WildPickableRules
    {
        // One fruit.
        public const int Cost = 1;

        // How long a wild pickable takes to make a new fruit when nothing else says, in minutes.
        public const float RegrowDefault = 60f;

        // Whether the name is one of the flora table's pickables.
        public static bool IsFlora(string prefab)
        {
            // The name check here is exact and case-sensitive, unlike PlantTimerRules.Timed and
            // WildPlantTable.Find, and it sees only Flora, not entries added through Register.
            if (string.IsNullOrEmpty(prefab))
                return false;
            for (int i = 0; i < WildPlantTable.Flora.Length; i++)
                if (WildPlantTable.Flora[i].Pickable == prefab)
                    return true;
            return false;
        }

        // Whether the name is in the flora table or in the plant groups.
        public static bool IsListed(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return false;
            return IsFlora(prefab) || PlantGroupRules.Find(prefab) != null;
        }

        // Whether a token is kept: only when it is named and its item was found.
        public static bool KeepToken(bool named, bool itemFound)
        {
            return named && itemFound;
        }

        // Whether a wild pickable still needs a regrow time of its own.
        public static bool NeedsRegrow(float respawnMinutes)
        {
            // Negated so that zero, negative and NaN minutes all count as missing, e.g. 0 or -5
            // gives true and 30 gives false.
            return !(respawnMinutes > 0f);
        }

        // The planted minutes when timed, else the wild minutes; zero when the chosen one is not positive.
        public static float RegrowBasis(float wildMinutes, bool timed, float plantedMinutes)
        {
            // Example: timed with planted minutes -5 gives 0, and untimed with wild minutes 45
            // gives 45 whatever the planted minutes are.
            if (!timed)
                return wildMinutes > 0f ? wildMinutes : 0f;
            return plantedMinutes > 0f ? plantedMinutes : 0f;
        }

        // A timed plant with a basis and a time of its own takes its own, clamped; otherwise the basis.
        public static float Regrow(float basis, float? own, bool timed)
        {
            // An untimed plant or a zero basis keeps the basis even when an own time is given,
            // e.g. basis 0 with own 30 stays 0.
            if (timed && basis > 0f && own.HasValue)
                return PlantTuningRules.ClampGrowMinutes(own.Value);
            return basis;
        }

        // Whether a timed pickable is placed already picked.
        public static bool PickedOnPlacement(bool startPicked, string prefab)
        {
            return startPicked && PlantTimerRules.Timed(prefab);
        }

        // Whether a picked stone with no hide and no native time of its own is released.
        public static bool ReleaseSavedStone(string prefab, bool picked, float nativeMinutes, bool hasHide)
        {
            // The name match ignores case, and a NaN native time counts as none.
            return picked && !hasHide && !(nativeMinutes > 0f) &&
                string.Equals(prefab, "Pickable_Stone", StringComparison.OrdinalIgnoreCase);
        }

        // Whether a vine grown from a piece is marked, which only timed plants are.
        public static bool MarkGrownVine(bool grownFromPiece, bool vine, string prefab)
        {
            return grownFromPiece && vine && PlantTimerRules.Timed(prefab);
        }

        /// <summary>True when a timed prefab was grown from a piece.</summary>
        public static bool MarkGrownVine(bool grownFromPiece, string prefab)
        {
            return grownFromPiece && PlantTimerRules.Timed(prefab);
        }

        // Whether a marked pickable that was not grown as a crop takes the planted regrow.
        public static bool TakesPlantedRegrow(bool marked, bool grownCrop)
        {
            return marked && !grownCrop;
        }

        // Anything but a vine keeps its picked state; a vine only when it is picked.
        public static bool OverridePickedOnPlacement(bool vine, bool picked)
        {
            return !vine || picked;
        }

        // The first pick's yield: the amount, plus the guaranteed extras when they are the same item.
        public static int FirstPickYield(int amount, bool extrasSameItem, float extraChance, int extraMin, int extraStackMin)
        {
            // Example: amount 2 with same-item extras at chance 1, extraMin 3 and extraStackMin 0
            // gives 2 + 3 × 1 = 5; a chance of 0.9 leaves 2, since those extras are not
            // guaranteed. A negative amount counts as 0.
            int yield = amount < 0 ? 0 : amount;
            if (extrasSameItem && extraChance >= 1f && extraMin > 0)
                yield += extraMin * (extraStackMin < 1 ? 1 : extraStackMin);
            return yield;
        }

        // An unpicked placement costs at least what its first pick yields.
        public static int PlacedCost(int listCost, bool startsPicked, int firstPickYield)
        {
            // Example: a list cost of 1 with an unpicked first yield of 5 costs 5, while the same
            // plant placed picked costs 1.
            if (!startsPicked && firstPickYield > listCost)
                return firstPickYield;
            return listCost;
        }

        // Everything drops when destroyed, except a placed pickable that is picked.
        public static bool DropsWhenDestroyed(bool placed, bool picked)
        {
            return !(placed && picked);
        }

        // Why a pickable is skipped, or null when it is not.
        public static string SkipReason(string prefab, bool hasItem, bool hasNetView, bool hasPlant, bool hasPiece, bool listed)
        {
            // Checks run in this order and the first that fails names the reason, e.g. an unlisted
            // plant without an item reports "not listed"; a flora name passes whatever the other
            // flags say.
            if (string.IsNullOrEmpty(prefab))
                return "no name";
            if (IsFlora(prefab))
                return null;
            if (!listed)
                return "not listed";
            if (!hasItem)
                return "no item";
            if (!hasNetView)
                return "no net view";
            if (hasPlant)
                return "already a plant";
            if (hasPiece)
                return "already a piece";
            return null;
        }
    }
}

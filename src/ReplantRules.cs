using System;

namespace CyriBex.Farming
{
    /// <summary>
    /// Pure rules for replanting: which crop is selectable, which crop is planted, and whether the cost
    /// was really paid before the crop is placed.
    /// </summary>
    public static class ReplantRules
    {
        public const string HarvestedName = "Harvested crop";
        public const string SelectedName = "Selected crop";
        public static readonly string[] Styles = { HarvestedName, SelectedName };

        public static bool UsesSelected(string style)
        {
            return string.Equals(style, SelectedName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Selectable(bool plant, bool wildPlant, bool needsWall, bool growsPickable)
        {
            return plant && !wildPlant && !needsWall && growsPickable;
        }

        /// <summary>
        /// The selected crop when that style is used and both crops exist, the harvested crop otherwise.
        /// Pay consumes only when every required count is available, and plants only when the counts dropped
        /// by at least the required amounts.
        /// </summary>
        public static T Crop<T>(bool usesSelected, T harvested, T selected) where T : class
        {
            return usesSelected && harvested != null && selected != null ? selected : harvested;
        }

        public static bool Pay(int[] required, Func<int, int> count, Action consume, Action plant)
        {
            // Nothing is consumed unless every requirement is positive and already covered.
            if (required == null || required.Length == 0) return false;

            int[] initial = new int[required.Length];
            for (int i = 0; i < required.Length; i++)
            {
                if (required[i] <= 0) return false;
                initial[i] = count(i);
                if (initial[i] < required[i]) return false;
            }

            // Counts are taken before consume and again after it. Example: required 2 with 5
            // before and 4 after is a drop of 1, so the crop is not planted.
            consume();
            for (int i = 0; i < required.Length; i++)
                if (initial[i] - count(i) < required[i]) return false;

            plant();
            return true;
        }

        public static bool Ready(float now, float until, int frame, int confirmedFrame)
        {
            // True only before the deadline and on a later frame than the confirmed one, never on
            // that same frame.
            return now <= until && frame > confirmedFrame;
        }
    }
}

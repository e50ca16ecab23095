using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Farming
{
    /// <summary>
    /// Ends of a size range. The struct does not order them; ClampScale is what raises Max to Min.
    /// </summary>
    public struct PlantScale
    {
        public float  Min;
        public float  Max;

        public PlantScale(float min, float max)
        {
            Min = min;
            Max = max;
        }
    }

    /// <summary>
    /// A farming plant's growth time, size, radius, biomes, requirements and cost can be set in config.
    /// These functions parse those settings and clamp them so that invalid edits cannot produce broken values.
    /// </summary>
    public static class PlantTuningRules
    {
        public const int MinCost = 1;
        public const int MaxCost = 25;
        public const int MinYield = 1;
        public const int MaxYield = 25;
        public const float MinRadius = 0.1f;
        public const float MaxRadius = 10f;
        public const float MinScale = 0.1f;
        public const float MaxScale = 3f;

        // Grow times are configured in minutes: 1 minute through 10 hours.
        public const float MinGrowMinutes = 1f;
        public const float MaxGrowMinutes = 600f;

        /// <summary>
        /// NaN and infinity must be caught first. Every comparison with NaN is false, so NaN would
        /// slip past both bounds and be returned.
        /// </summary>
        public static float ClampGrowMinutes(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return MinGrowMinutes;
            if (value < MinGrowMinutes) return MinGrowMinutes;
            if (value > MaxGrowMinutes) return MaxGrowMinutes;
            return value;
        }

        /// <summary>
        /// <paramref name="originalMin"/> and <paramref name="originalMax"/> are the plant's native grow range,
        /// in seconds. A plant with neither end above 0 keeps its native range. Otherwise the minimum becomes
        /// the plant's own minutes when tuning is on and it has a setting, the general minutes otherwise, and
        /// the maximum keeps the native ratio to the minimum. Answers the range in seconds.
        /// </summary>
        public static void GrowTime(bool tuning, float? ownMinutes, float generalMinutes, float originalMin,
            float originalMax, out float min, out float max)
        {
            min = originalMin;
            max = originalMax;
            // Written as "not above 0" so that NaN ends count as unset too. A plant with no
            // positive end keeps its native numbers untouched.
            if (!(originalMin > 0f) && !(originalMax > 0f)) return;

            // Example: with tuning on, an own setting of 30 gives min 1800 s. A native range of
            // 3000 to 4500 s has ratio 1.5, so max becomes 2700 s.
            float minutes = tuning && ownMinutes.HasValue ? ownMinutes.Value : generalMinutes;
            min = ClampGrowMinutes(minutes) * 60f;
            // Without a positive native minimum or a real spread, the range collapses to the
            // minimum, which also avoids dividing by zero.
            max = originalMin > 0f && originalMax > originalMin ? min * (originalMax / originalMin) : min;
        }

        /// <summary>
        /// Where a native grow time lands inside a new range: its position across the native range is kept.
        /// A new minimum that is not above 0 leaves native values alone.
        /// </summary>
        public static float MappedGrow(float nativeSeconds, float nativeMin, float nativeMax, float newMin,
            float newMax)
        {
            if (!(newMin > 0f)) return nativeSeconds;

            // Example: a native range of 3000 to 4500 s and a native time of 3750 s give stage
            // 0.5, so a new range of 1800 to 2700 s answers 2250 s. A zero-width native range maps
            // every time to newMin.
            float stage = nativeMax > nativeMin ? (nativeSeconds - nativeMin) / (nativeMax - nativeMin) : 0f;
            // Times outside the native range land on the nearer end of the new range.
            if (stage < 0f) stage = 0f;
            if (stage > 1f) stage = 1f;
            return newMin + (newMax - newMin) * stage;
        }

        /// <summary>
        /// A grow time in seconds as whole minutes, clamped to the configurable range.
        /// </summary>
        public static float GrowMinutes(float seconds)
        {
            if (float.IsNaN(seconds) || float.IsInfinity(seconds)) return MinGrowMinutes;
            // Math.Round rounds halves to even: 90 s (1.5) gives 2 minutes, and 150 s (2.5) also
            // gives 2.
            return ClampGrowMinutes((float) Math.Round(seconds / 60f));
        }

        /// <summary>Answers the plant's own radius when tuning is off or this plant has no setting, the clamped
        /// setting otherwise.</summary>
        public static float Radius(bool tuning, float? configured, float original)
        {
            return tuning && configured.HasValue ? ClampRadius(configured.Value) : original;
        }

        /// <summary>Answers the clamped setting when tuning is on and the plant has one, the original scale
        /// otherwise.</summary>
        public static PlantScale Scale(bool tuning, PlantScale? configured, PlantScale original)
        {
            return tuning && configured.HasValue ? ClampScale(configured.Value) : original;
        }

        public static int Cost(bool tuning, int? configured, int original)
        {
            return tuning && configured.HasValue ? ClampCost(configured.Value) : original;
        }

        /// <summary>
        /// One plant's requirement setting against the general default. With tuning, a plant's own setting
        /// decides; a plant without a setting gets what the general default says. Without tuning nothing is
        /// skipped.
        /// </summary>
        public static bool SkipCondition(bool tuning, bool globalSkip, bool? requirement)
        {
            if (!tuning) return false;
            if (!requirement.HasValue) return globalSkip;
            // A plant set to true keeps its requirement, so it is not skipped.
            return !requirement.Value;
        }

        /// <summary>
        /// The biome flags a plant should keep. With tuning, a configured value wins, and without one the
        /// global switch gives all biomes. Without tuning the original flags stay.
        /// </summary>
        public static int Biome(bool tuning, bool global, int? configured, int original, int all)
        {
            if (!tuning) return original;
            if (configured.HasValue) return configured.Value;
            return global ? all : original;
        }

        public static int ClampCost(int value)
        {
            return Math.Max(MinCost, Math.Min(MaxCost, value));
        }

        public static int ClampYield(int value)
        {
            return Math.Max(MinYield, Math.Min(MaxYield, value));
        }

        public static float ClampRadius(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return MinRadius;
            // Math.Min and Math.Max pass NaN through, hence the explicit check.
            return Math.Min(MaxRadius, Math.Max(MinRadius, value));
        }

        public static PlantScale ClampScale(PlantScale scale)
        {
            float min = ClampScaleEnd(scale.Min);
            float max = ClampScaleEnd(scale.Max);
            // An inverted range such as 2:1 becomes 2:2, so the minimum wins.
            if (max < min) max = min;
            return new PlantScale(min, max);
        }

        private static float ClampScaleEnd(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return MinScale;
            return Math.Min(MaxScale, Math.Max(MinScale, value));
        }

        public static Dictionary<string, int> Ints(string text, List<string> problems)
        {
            // Names match case-insensitively, and a repeated name keeps the last value.
            Dictionary<string, int> parsed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in Parts(text))
            {
                string name;
                string value;
                int number;
                // A malformed entry is reported and skipped, and the other entries still load.
                if (!Pair(part, out name, out value) || !int.TryParse(value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out number)) Problem(problems, part);
                else parsed[name] = number;
            }
            return parsed;
        }

        public static Dictionary<string, float> Floats(string text, List<string> problems)
        {
            Dictionary<string, float> parsed = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in Parts(text))
            {
                string name;
                string value;
                float number;
                if (!Pair(part, out name, out value) || !float.TryParse(value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number)) Problem(problems, part);
                else parsed[name] = number;
            }
            return parsed;
        }

        public static Dictionary<string, PlantScale> Scales(string text, List<string> problems)
        {
            Dictionary<string, PlantScale> parsed = new Dictionary<string, PlantScale>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in Parts(text))
            {
                string name;
                string value;
                if (!Pair(part, out name, out value)) { Problem(problems, part); continue; }

                // "0.5:1.5" sets both ends and "1.2" sets both to 1.2. An empty end or a third
                // piece is a problem. Ends are not clamped here.
                string[] ends = value.Split(':');
                float min;
                float max;
                if (ends.Length == 2 && TryScale(ends[0], out min) && TryScale(ends[1], out max))
                    parsed[name] = new PlantScale(min, max);
                else if (ends.Length == 1 && TryScale(ends[0], out min))
                    parsed[name] = new PlantScale(min, min);
                else Problem(problems, part);
            }
            return parsed;
        }

        public static string FormatScale(PlantScale scale)
        {
            string min = scale.Min.ToString("0.###", CultureInfo.InvariantCulture);
            string max = scale.Max.ToString("0.###", CultureInfo.InvariantCulture);
            // This gives a single number when both ends print alike, so Scales reads the text back
            // as the same range.
            return min == max ? min : min + ":" + max;
        }

        public static Dictionary<string, int> BiomeFlags(string text, Dictionary<string, int> named,
            List<string> problems)
        {
            Dictionary<string, int> parsed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in Parts(text))
            {
                string name;
                string value;
                if (!Pair(part, out name, out value)) { Problem(problems, part); continue; }

                int mask = 0;
                // An empty value is rejected. One unknown name in "A|B" rejects the whole entry
                // rather than giving a partial mask.
                bool ok = value.Length > 0;
                foreach (string piece in value.Split('|'))
                {
                    int flag;
                    if (!named.TryGetValue(piece.Trim(), out flag)) { ok = false; break; }
                    mask |= flag;
                }
                if (!ok) Problem(problems, part);
                else parsed[name] = mask;
            }
            return parsed;
        }

        public static Dictionary<string, bool> Switches(string text, List<string> problems)
        {
            Dictionary<string, bool> parsed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in Parts(text))
            {
                string name;
                string value;
                bool switchValue;
                if (!Pair(part, out name, out value) || !TrySwitch(value, out switchValue)) Problem(problems, part);
                else parsed[name] = switchValue;
            }
            return parsed;
        }

        private static bool TrySwitch(string text, out bool value)
        {
            value = true;
            // Only these exact, case-sensitive words are accepted, so "On" or "yes" is a problem.
            // Pair has already trimmed the value.
            if (text == "on" || text == "true" || text == "1") return true;

            value = false;
            return text == "off" || text == "false" || text == "0";
        }

        private static bool TryScale(string text, out float value)
        {
            value = 0f;
            return !string.IsNullOrEmpty(text) && float.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        internal static List<string> Parts(string text)
        {
            List<string> parts = new List<string>();
            if (string.IsNullOrEmpty(text)) return parts;

            // Blank parts, such as from a trailing comma, are dropped without being reported. Kept
            // parts stay untrimmed for Pair.
            string[] raw = text.Split(',');
            for (int i = 0; i < raw.Length; i++)
            {
                if (!string.IsNullOrEmpty(raw[i].Trim())) parts.Add(raw[i]);
            }
            return parts;
        }

        internal static bool Pair(string part, out string name, out string value)
        {
            name = null;
            value = null;
            // Splits at the first '=', so the value may contain further '='. An empty name fails,
            // but an empty value passes here.
            int split = part.IndexOf('=');
            if (split < 0) return false;

            name = part.Substring(0, split).Trim();
            value = part.Substring(split + 1).Trim();
            return name.Length > 0;
        }

        internal static void Problem(List<string> problems, string part)
        {
            // A null list means problems are not collected.
            if (problems != null) problems.Add(part.Trim());
        }
    }
}

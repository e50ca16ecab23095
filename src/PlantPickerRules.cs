using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using CyriBex.Core;

namespace CyriBex.Farming {
    /// <summary>
    /// The reading and writing of one plant's tuning line, and the numbers that may be asked for, on
    /// its own with nothing of the game behind it. It answers for the whole range at once, so a row in
    /// the screen never ships a range the file would not take.
    /// </summary>
    public static class PlantPickerRules {
        /// <summary>
        /// What the growing-time box says for a plant that grows once. A plant that regrows says
        /// RegrowTip instead.
        /// </summary>
        public const string GrowTip = "The shortest time this plant takes to grow, in minutes. Off uses Planted regrow minutes, and the longest keeps the proportion the game gave it.";
        public const string RegrowTip = "Minutes a planted one takes to grow back after it is picked. Off uses Planted regrow minutes, and plants growing wild keep their own time.";

        /// <summary>
        ///     The value this name carries, or null when the line does not carry it, from a line as the
        ///     Settings file stores it. A bare name counts as carrying its own name.
        /// </summary>
        public static string Get(string text, string name) {
            // When the line names the same plant more than once, the last part wins, because each
            // match overwrites what an earlier one found.
            string found = null;
            foreach (string part in PlantTuningRules.Parts(text)) {
                string key;
                string raw;
                if (PlantTuningRules.Pair(part, out key, out raw)) {
                    if (string.Equals(key, name, System.StringComparison.OrdinalIgnoreCase)) found = raw;
                } else if (Named(part, name)) {
                    found = part.Trim();
                }
            }
            return found;
        }

        /// <summary>The line with this name carrying that value, in the place it kept, or last if it had none.</summary>
        public static string Set(string text, string name, string value) {
            List<string> parts = PlantTuningRules.Parts(text);
            int spot = -1;
            // spot ends on the last part carrying the name, so the new value lands where that part
            // stood and every earlier part with the name is dropped. For "a=1, b=2, a=3", setting
            // a to 5 gives "b=2, a=5".
            for (int i = 0; i < parts.Count; i++) if (Named(parts[i], name)) spot = i;
            List<string> kept = new List<string>();
            for (int i = 0; i < parts.Count; i++) {
                if (i == spot) kept.Add(name + "=" + value);
                else if (!Named(parts[i], name)) kept.Add(parts[i].Trim());
            }
            // A name the line did not carry goes on the end.
            if (spot < 0) kept.Add(name + "=" + value);
            return string.Join(", ", kept.ToArray());
        }

        /// <summary>The line with every part carrying this name taken out.</summary>
        public static string Remove(string text, string name) {
            List<string> kept = new List<string>();
            // A bare name is taken out along with every name=value part of the same name, case
            // aside.
            foreach (string part in PlantTuningRules.Parts(text)) if (!Named(part, name)) kept.Add(part.Trim());
            return string.Join(", ", kept.ToArray());
        }

        /// <summary>The number this name carries, or the fallback when the line does not carry one.</summary>
        public static int ReadInt(string text, string name, int fallback) {
            int value;
            // Only this name's last value reaches the parser, rebuilt as one name=value part, and
            // no problem list is passed, so nothing about the rest of the line is reported here.
            return PlantTuningRules.Ints(Single(text, name), null).TryGetValue(name, out value) ? value : fallback;
        }

        public static float ReadFloat(string text, string name, float fallback) {
            float value;
            return PlantTuningRules.Floats(Single(text, name), null).TryGetValue(name, out value) ? value : fallback;
        }

        public static PlantScale ReadScale(string text, string name, PlantScale fallback) {
            PlantScale value;
            return PlantTuningRules.Scales(Single(text, name), null).TryGetValue(name, out value) ? value : fallback;
        }

        /// <summary>The switch this name carries, or null when the line keeps no decision on it.</summary>
        public static bool? ReadSwitch(string text, string name) {
            bool value;
            return PlantTuningRules.Switches(Single(text, name), null).TryGetValue(name, out value) ? value : (bool?)null;
        }

        /// <summary>
        ///     The habitat names this name carries, in the order the known list gives them, every one
        ///     when the line says All. Empty when the line keeps none.
        /// </summary>
        public static List<string> ReadBiomes(string text, string name, IList<string> known) {
            List<string> picked = new List<string>();
            string value = Get(text, name);
            // A line that does not carry the name picks nothing; it never means every habitat.
            if (value == null) return picked;
            HashSet<string> wanted = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string part in value.Split(new[] { '|' })) wanted.Add(part.Trim());
            for (int i = 0; i < known.Count; i++) {
                // The result follows the known list, so a name the line repeats comes out once and
                // a name the list does not know is dropped. "All" anywhere in the value, in any
                // case, picks every one.
                if (wanted.Contains("All") || wanted.Contains(known[i])) picked.Add(known[i]);
            }

            return picked;
        }

        /// <summary>The text this name carries, or null when the line keeps none.</summary>
        public static string ReadText(string text, string name) {
            string value;
            return PlantTextRules.Words(Single(text, name), null).TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The text as the Settings file stores it: one line, words apart by single spaces, none around.</summary>
        public static string TextValue(string typed) {
            // Commas become spaces because the line keeps its parts apart by commas, and a comma
            // inside the text would split it on reading back. "  Tall,\n red " becomes "Tall red",
            // and null becomes "".
            return Regex.Replace((typed ?? "").Replace(',', ' '), @"\s+", " ").Trim();
        }

        /// <summary>Every distinct name the lines carry, in the order they first appear.</summary>
        public static List<string> Names(IEnumerable<string> lists) {
            HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            List<string> names = new List<string>();
            foreach (string list in lists) {
                foreach (string part in PlantTuningRules.Parts(list)) {
                    string key;
                    string raw;
                    // A bare part counts as its own name, as Get and Named read it.
                    if (!PlantTuningRules.Pair(part, out key, out raw)) key = part.Trim();
                    // Names compare without case, so the spelling seen first is the one listed:
                    // "Rasp, rasp=2" gives only "Rasp".
                    if (seen.Add(key)) names.Add(key);
                }
            }

            return names;
        }

        /// <summary>True when a part naming this plant is there but cannot be read as a name and a value.</summary>
        public static bool Malformed(string text, string name) {
            foreach (string part in PlantTuningRules.Parts(text)) {
                string key;
                string raw;
                // Named is true for a bare name too, so this is true when the plant appears as a
                // bare name with no value after it.
                if (Named(part, name) && !PlantTuningRules.Pair(part, out key, out raw)) return true;
            }

            return false;
        }

        /// <summary>True when this row is one the person asked to see, by its name or by the name the game shows.</summary>
        public static bool Matches(string query, string name, string label) {
            // A blank query shows every row. Otherwise the trimmed query has to appear, case
            // aside, inside the name or the label. A null name or label never matches.
            return string.IsNullOrWhiteSpace(query)
                   || (name ?? "").IndexOf(query.Trim(), System.StringComparison.OrdinalIgnoreCase) >= 0
                   || (label ?? "").IndexOf(query.Trim(), System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        ///     The one amount all the given amounts agree on, or null when they do not or any is below one.
        /// </summary>
        public static int? UniformYield(int[] amounts) {
            if (amounts == null || amounts.Length == 0) return null;
            // {2, 2, 2} gives 2; {2, 3} gives null because they differ, and {0, 0} because they
            // are below one.
            for (int i = 0; i < amounts.Length; i++) if (amounts[i] != amounts[0] || amounts[i] < 1) return null;
            return amounts[0];
        }

        /// <summary>True when this is null, standing for putting the game's own number back, or reads as a number inside the range.</summary>
        public static bool ValidNumber(string raw, bool whole, float min, float max) {
            // Null passes without a range check, since it stands for the game's own number.
            if (raw == null) return true;
            if (whole) {
                int integer;
                // A whole number must read as an int first, so "1.5" fails here even though it
                // reads as a float inside the range.
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer)) return false;
            }

            float value;
            // The invariant culture means a comma is never a decimal point, so "1,5" fails
            // whatever language the game is in.
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
        }

        /// <summary>True when this is null or a growth proportion inside the range, two ends apart the way the line takes them.</summary>
        public static bool ValidScale(string raw) {
            if (raw == null) return true;
            string[] ends = raw.Split(':');
            // At most two ends, as "low:high"; "0.5:1:2" fails.
            if (ends.Length < 1 || ends.Length > 2) return false;
            for (int i = 0; i < ends.Length; i++) if (!ValidNumber(ends[i], false, PlantTuningRules.MinScale, PlantTuningRules.MaxScale)) return false;
            // Both ends already read as numbers above, so Parse cannot throw here. The low end may
            // equal the high end but not pass it: "0.5:1.5" and "1:1" pass, "1.5:0.5" fails.
            return ends.Length == 1 || float.Parse(ends[0], CultureInfo.InvariantCulture) <= float.Parse(ends[1], CultureInfo.InvariantCulture);
        }

        public static string CostValue(int value) {
            return PlantTuningRules.ClampCost(value).ToString(CultureInfo.InvariantCulture);
        }

        public static string YieldValue(int value) {
            return PlantTuningRules.ClampYield(value).ToString(CultureInfo.InvariantCulture);
        }

        public static string RadiusValue(float value) {
            // Up to three decimals with no trailing zeros, so 1.5 is written "1.5" and 2 is
            // written "2".
            return PlantTuningRules.ClampRadius(value).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>The tip a plant's growing-time box shows, naming the right one of the two times the line offers.</summary>
        public static string TimeTip(bool growsOnce) {
            return growsOnce ? Lang.T("farming.grow_tip", GrowTip) : Lang.T("farming.regrow_tip", RegrowTip);
        }

        /// <summary>Minutes, to the precision the line keeps.</summary>
        public static string GrowValue(float value) {
            // Two decimals at most: 30 is written "30" and 12.5 "12.5".
            return PlantTuningRules.ClampGrowMinutes(value).ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string ScaleValue(PlantScale value) {
            return PlantTuningRules.FormatScale(PlantTuningRules.ClampScale(value));
        }

        public static string BiomeValue(IList<string> names) {
            // Joined by the bar ReadBiomes splits on, so what is written here reads back as the
            // same names.
            return string.Join("|", new List<string>(names).ToArray());
        }

        public static string SwitchValue(bool on) {
            return on ? "on" : "off";
        }

        private static bool Named(string part, string name) {
            string key;
            string raw;
            // The key when the part splits into a name and a value, else the whole trimmed part,
            // compared without case.
            return string.Equals(PlantTuningRules.Pair(part, out key, out raw) ? key : part.Trim(), name, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One listed setting read on its own, named the way the file names it.</summary>
        private static string Single(string text, string name) {
            string raw = Get(text, name);
            // An empty string when absent, so the parser finds nothing and the caller's fallback
            // stands.
            return raw == null ? "" : name + "=" + raw;
        }
    }
}

using System;
using System.Globalization;

namespace CyriBex.Farming
{
    /// <summary>Pure rule for ResourceHealth.</summary>
    public static class ResourceHealthRules
    {
        public static string Line(float current, float max)
        {
            // Rejects a non-positive max and any NaN or infinity. A negative current is shown as
            // 0.
            if (!(max > 0f) || float.IsNaN(current) || float.IsNaN(max) || float.IsInfinity(current) || float.IsInfinity(max))
                return null;
            if (current < 0f)
                current = 0f;
            // Example: 79.5 against 120 gives "80 / 120".
            return Num(current) + " / " + Num(max);
        }

        /// <summary>The hover label with the health inside its first body line, so the health takes the hover's own shader and colour.</summary>
        public static string WithName(string hover, string health)
        {
            if (string.IsNullOrEmpty(health))
                return hover;
            if (string.IsNullOrEmpty(hover))
                return health; // no label: just the health
            int lineBreak = hover.IndexOf('\n');
            // Example: "Rock\n[E] Mine" becomes "Rock 80 / 120\n[E] Mine".
            return lineBreak >= 0 ? hover.Insert(lineBreak, " " + health) : hover + " " + health;
        }

        static string Num(float value)
        {
            // Halves round up (2.5 gives 3). Invariant culture keeps the digits free of locale
            // separators.
            long rounded = (long)Math.Round(value, MidpointRounding.AwayFromZero);
            if (rounded < 0)
                rounded = 0;
            return rounded.ToString(CultureInfo.InvariantCulture);
        }
    }
}

using System;
using System.Collections.Generic;

namespace CyriBex.Farming
{
    /// <summary>
    /// Pure arithmetic and text for the hover growth timers. No Game access so these are provable.
    /// </summary>
    public static class GrowthRules
    {
        /// <summary>
        /// Seconds a plant must have been planted before its growth timer shows.
        /// </summary>
        public const double SettleSeconds = 10;

        /// <summary>
        /// True once the elapsed time has reached the settle gate. NaN never settles.
        /// </summary>
        public static bool Settled(double elapsedSeconds)
        {
            // Elapsed must be at least 10 seconds.
            return !double.IsNaN(elapsedSeconds) && elapsedSeconds >= SettleSeconds;
        }

        /// <summary>
        /// Seconds left on a timer, or NaN when the total is not real. A negative, NaN or infinite elapsed counts as none yet.
        /// </summary>
        public static double Remaining(double totalSeconds, double elapsedSeconds)
        {
            // A NaN or infinite total stays NaN so callers show nothing.
            if (double.IsNaN(totalSeconds) || double.IsInfinity(totalSeconds))
            {
                return double.NaN;
            }
            if (double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds < 0d)
            {
                elapsedSeconds = 0d;
            }
            // Can go negative once the elapsed time passes the total: total 60 with elapsed 75
            // gives -15. Callers read zero or below as pending.
            return totalSeconds - elapsedSeconds;
        }

        /// <summary>
        /// Seconds for a plant to grow, the min and max grow time blended by t. A bad min reads zero, a bad max reads the min, and t is held between zero and one.
        /// </summary>
        public static double GrowSeconds(float minSeconds, float maxSeconds, float t)
        {
            if (float.IsNaN(minSeconds) || float.IsInfinity(minSeconds) || minSeconds < 0f)
            {
                minSeconds = 0f;
            }
            // A max below the min reads as the min: min 100 with max 50 gives 100.
            if (float.IsNaN(maxSeconds) || float.IsInfinity(maxSeconds) || maxSeconds < minSeconds)
            {
                maxSeconds = minSeconds;
            }
            // Positive infinity counts as above one and becomes one.
            if (float.IsNaN(t) || t < 0f)
            {
                t = 0f;
            }
            else if (t > 1f)
            {
                t = 1f;
            }
            // min 100, max 300, t 0.25 gives 100 + 200 × 0.25 = 150.
            return minSeconds + (double)(maxSeconds - minSeconds) * t;
        }

        /// <summary>
        /// Displayed hover text for a countdown in days, hours, minutes and seconds. Zero parts are dropped, so a long countdown reads 55d 7h. NaN, infinite or negative reads 0s; ten years or longer gives null.
        /// </summary>
        public static string Format(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0d)
            {
                seconds = 0d;
            }
            // Ten years is 315,360,000 seconds.
            if (seconds >= 10d * 365d * 24d * 3600d)
            {
                return null;
            }
            // Fractions are dropped: 59.9 reads 59s. 4,777,200 gives 55d 7h, and 3661 gives 1h 1m
            // 1s.
            long whole = (long)Math.Floor(seconds);
            long days = whole / 86400L;
            long remDay = whole % 86400L;
            long hrs = remDay / 3600L;
            long remHr = remDay % 3600L;
            long mins = remHr / 60L;
            long secs = remHr % 60L;
            string result = null;
            if (days > 0)
            {
                result = days + "d";
            }
            if (hrs > 0)
            {
                result = Join(result, hrs + "h");
            }
            if (mins > 0)
            {
                result = Join(result, mins + "m");
            }
            // The seconds part is also written when nothing else was, so zero reads 0s.
            if (secs > 0 || result == null)
            {
                result = Join(result, secs + "s");
            }
            return result;
        }

        /// <summary>
        /// Translatable line for a grow verdict, null for the verdicts that name no blocker.
        /// </summary>
        public static string Reason(string status)
        {
            switch (status)
            {
                case "NoSun":
                    return "$mwfarm_grow_nosun";
                case "TooCold":
                    return "$mwfarm_grow_toocold";
                case "NoSpace":
                    return "$mwfarm_grow_nospace";
                case "WrongBiome":
                    return "$mwfarm_grow_wrongbiome";
                case "NotCultivated":
                    return "$mwfarm_grow_notcultivated";
                case "TooHot":
                    return "$mwfarm_grow_toohot";
                case "NoAttachPiece":
                    return "$mwfarm_grow_noattach";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Line for a plant hover timer, the blocker, a countdown or growth pending, or null when it should show nothing.
        /// </summary>
        public static string PlantLine(string status, double growSeconds, double elapsedSeconds)
        {
            string reason = Reason(status);
            if (reason != null)
            {
                return reason;
            }
            // Any other named verdict gives no line.
            if (!string.IsNullOrEmpty(status) && status != StatusHealthy)
            {
                return null;
            }
            double left = Remaining(growSeconds, elapsedSeconds);
            if (double.IsNaN(left) || double.IsInfinity(left))
            {
                return null;
            }
            if (left <= 0d)
            {
                // The grow time has passed but the plant has not grown yet.
                return "$mwfarm_grow_pending";
            }
            string time = Format(left);
            return time == null ? null : "$mwfarm_grow_ready " + time;
        }

        /// <summary>
        /// Line for a pick timer, null while the plant is standing or the figure is not real.
        /// </summary>
        public static string RegrowLine(bool picked, double respawnSeconds, double elapsedSeconds)
        {
            // !(x > 0) also turns away a NaN respawn.
            if (!picked || !(respawnSeconds > 0d) || double.IsInfinity(respawnSeconds))
            {
                return null;
            }
            double left = Remaining(respawnSeconds, elapsedSeconds);
            if (double.IsNaN(left))
            {
                return null;
            }
            if (left <= 0d)
            {
                return "$mwfarm_grow_pending";
            }
            string time = Format(left);
            return time == null ? null : "$mwfarm_grow_regrows " + time;
        }

        static string Join(string text, string part)
        {
            return text == null ? part : text + " " + part;
        }

        const string StatusHealthy = "Healthy";

        /// <summary>
        /// Fallback English text for the growth tokens.
        /// </summary>
        public readonly static Dictionary<string, string> Words = new Dictionary<string, string> {
            { "mwfarm_grow_nosun", "Needs sun" },
            { "mwfarm_grow_toocold", "Too cold" },
            { "mwfarm_grow_nospace", "Not enough space" },
            { "mwfarm_grow_wrongbiome", "Wrong biome" },
            { "mwfarm_grow_notcultivated", "Not cultivated" },
            { "mwfarm_grow_toohot", "Too hot" },
            { "mwfarm_grow_noattach", "Needs a wall" },
            { "mwfarm_grow_pending", "Growth pending" },
            { "mwfarm_grow_ready", "Ready in" },
            { "mwfarm_grow_regrows", "Regrows in" }
        };
    }
}

using System;

namespace CyriBex.Farming
{
    /// <summary>Pure cultivation-return decisions.</summary>
    public static class CultivatorReturnRules
    {
        public const int NonePercent = 0;
        public const int FullPercent = 100;

        /// <summary>Configured percentage, integrally scaled.</summary>
        public static int Percent(float value)
        {
            // A missing or non-finite setting gives the full return. Other values are clamped to
            // 0..100 and floored, so 37.9 becomes 37.
            if (float.IsNaN(value) || float.IsInfinity(value)) return FullPercent;
            if (value <= 0f) return NonePercent;
            if (value >= FullPercent) return FullPercent;
            return (int)Math.Floor(value);
        }

        /// <summary>Lend removability only to the Cultivator's native plant/crop action.</summary>
        public static bool Lend(bool on, bool toolIsCultivator, bool nativePlant)
        {
            return on && toolIsCultivator && nativePlant;
        }

        /// <summary>Refund only a confirmed native Plant, never a WildPlant.</summary>
        public static bool Refunds(bool on, bool nativePlant, bool wildPlant)
        {
            return on && nativePlant && !wildPlant;
        }

        /// <summary>Only the Cultivator's small-cultivation action may refund wild plants.</summary>
        public static bool RefundsWild(bool on, bool wildOn, bool wildPlant, bool placedSmall)
        {
            return on && wildOn && wildPlant && placedSmall;
        }

        public static bool AcceptsRefund(bool insideOwnRemoval, bool refundsWild)
        {
            return insideOwnRemoval && refundsWild;
        }

        public static bool ClaimsFirst(bool wearNTear, bool ownedHere)
        {
            // True only on the wear-and-tear path when this client does not own the object.
            return wearNTear && !ownedHere;
        }

        /// <summary>Drop-moment fail-safe: only the captured cultivation object may refund.</summary>
        public static bool DropRefunds(bool insideOwnRemoval, bool acceptedThisPlant)
        {
            return insideOwnRemoval && acceptedThisPlant;
        }

        /// <summary>Hover preview combining free-build, native and wild-plant rules.</summary>
        public static int PreviewWild(bool on, bool wildOn, bool placedSmall, bool freeBuild, int full, int percent)
        {
            return !freeBuild && RefundsWild(on, wildOn, true, placedSmall)
                ? Count(full, percent) : 0;
        }

        public static int Preview(bool on, bool nativePlant, bool wildPlant, bool freeBuild, bool placedByPlayer, int full, int percent)
        {
            if (freeBuild || !Refunds(on, nativePlant, wildPlant)) return 0;
            int count = Count(full, percent);
            // Plants not placed by a player return a third, at least one: 9 gives 3, 2 gives 1,
            // and zero stays zero.
            return count > 0 && !placedByPlayer ? Math.Max(1, count / 3) : count;
        }

        /// <summary>Integer count scaled by the whole-number percentage.</summary>
        public static int Count(int full, int percent)
        {
            if (full <= 0 || percent <= 0) return 0;
            if (percent >= FullPercent) return full;
            // Floored: 3 seeds at 50% give 1, and 1 seed at 99% gives 0.
            return (int)Math.Floor(full * percent / 100.0);
        }
    }
}

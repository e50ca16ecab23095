/*
 * Decides, without touching game state, how terrain edits are priced and written into receipts,
 * and how those receipts are matched for undo. It also decides when a held payment may be
 * committed, settled or refunded, based on the edit's outcome, and provides a reach check and the
 * width range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Farming
{
    /// <summary>
    /// Pure decisions for deferring material payment until an edit's outcome is final.
    /// Receipts carry exact payments so Undo never gives back something not actually paid.
    /// </summary>
    public static class TerrainPaymentRules
    {
        public static bool AddCost(IDictionary<string, int> bill, string name, int perUnit, int units)
        {
            // Units above WorkUnits(MaxCells), which is 24, are refused, and on any refusal the
            // bill is left as it was.
            if (string.IsNullOrEmpty(name) || perUnit <= 0 || units <= 0 || units > TerrainToolRules.WorkUnits(TerrainToolRules.MaxCells)) return false;
            bill.TryGetValue(name, out int existing);
            // The sum is taken as long so that a total past int.MaxValue is caught.
            long sum = existing + (long)perUnit * units;
            if (sum > int.MaxValue) return false;
            bill[name] = (int)sum;
            return true;
        }
        internal static bool RequiresDeferredPayment(IDictionary<string, int> bill)
        {
            return bill.Count > 0;
        }
        public static string Receipt(int units, IDictionary<string, int> bill)
        {
            // Example: units 0 with Wood 6 and Stone 2 gives "0;5:Stone:2;4:Wood:6;" because names
            // sort ordinally; an empty bill gives "0;".
            return units.ToString(CultureInfo.InvariantCulture) + ";" +
                string.Concat(bill.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key.Length.ToString(CultureInfo.InvariantCulture) + ":" + p.Key + ":" +
                    p.Value.ToString(CultureInfo.InvariantCulture) + ";"));
        }
        public static bool Matches(string expected, string reported)
        {
            // A null or empty expected value never matches, even when the reported value is equal.
            return !string.IsNullOrEmpty(expected) && string.Equals(expected, reported, StringComparison.Ordinal);
        }
        /// <summary>
        /// A change may be undone only if it stored exactly the payment receipt.
        /// </summary>
        public static bool CanUndo(string receipt, IEnumerable<(string Name, int Amount)> paid)
        {
            // Paid amounts are summed per name, so Wood payments of 2 and 3 expect "0;4:Wood:5;".
            // A null list expects "0;", and any invalid entry refuses the undo.
            Dictionary<string, int> bill = new Dictionary<string, int>(StringComparer.Ordinal);
            if (paid != null)
                foreach ((string name, int amount) in paid)
                    if (!AddCost(bill, name, amount, 1)) return false;
            string expected = Receipt(0, bill);
            return Matches(expected, receipt);
        }
        public static bool CanCommit(Guid expectedTicket, Guid submittedTicket, bool currentEpoch, float now, float expires)
        {
            // The empty Guid never commits, and the expiry is inclusive.
            return expectedTicket != Guid.Empty && expectedTicket == submittedTicket && currentEpoch && now <= expires;
        }
        public static Outcome MissingReceipt(bool loaded, bool unreadable, bool currentEpoch)
        {
            // Only a receipt missing from a loaded, readable record of an older epoch counts as
            // refused; every other case stays Unknown.
            return loaded && !unreadable && !currentEpoch ? Outcome.Refused : Outcome.Unknown;
        }
        public static bool CanSettle(bool undo, Outcome outcome)
        {
            // Refused settles either kind. Otherwise an undo needs an undone outcome and an edit
            // needs an applied one, saved or not.
            return outcome == Outcome.Refused || (undo ? outcome == Outcome.Undone || outcome == Outcome.UndoneSaved
                : outcome == Outcome.Applied || outcome == Outcome.AppliedSaved);
        }
        public static bool Final(Outcome outcome)
        {
            // Unsaved Applied and Undone outcomes are not final.
            return outcome == Outcome.Refused || outcome == Outcome.AppliedSaved || outcome == Outcome.UndoneSaved;
        }
        /// <summary>Only a positively refused edit may return its bill to the player.</summary>
        public static bool RefundEdit(Outcome outcome)
        {
            return outcome == Outcome.Refused;
        }
        public static bool RefundUndo(Outcome outcome)
        {
            // Undo refunds only once the undone result is saved.
            return outcome == Outcome.UndoneSaved;
        }

        /// <summary>The outcome of spending a pass on terrain.</summary>
        public enum Outcome
        {
            Waiting, Applied, Refused, Undone, Unknown, AppliedSaved, UndoneSaved
        }
        public static bool InRange(float dx, float dy, float dz, float reach)
        {
            // Comparing squared lengths avoids a square root, and a reach of zero or less never
            // passes.
            return reach > 0 && dx * dx + dy * dy + dz * dz <= reach * reach;
        }

        /// <summary>The allowed footprint width, from one to five.</summary>
        public static bool ValidWidth(int width)
        {
            return width >= 1 && width <= TerrainBrushRules.MaxSize;
        }
    }
}

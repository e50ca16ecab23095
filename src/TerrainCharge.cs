/*
 * Holds one pending paid terrain edit or undo and writes it as a pipe-separated string for a
 * per-character key/value store. Optional leading markers flag a paid-batch record ("3|"), a
 * pay-on-confirm record ("4|") and a wear section ("2|", durability before and amount charged),
 * and TryDecode reads them in the order Encode writes them. WearHoe lowers the tool's durability
 * and tags it with a per-ticket mark. SettleWear later finds that one tagged tool and sets its
 * final durability from the recorded Outcome. Status and Commit build short messages naming the
 * ticket and epoch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Farming
{
    /// <summary>One paid touch or one undo, as the character ledger carries it.</summary>
    internal sealed class TerrainCharge
    {
        /// <summary>
        /// The invariant culture keeps decimal separators the same in every locale, so floats
        /// round-trip.
        /// </summary>
        private static readonly CultureInfo WireCulture = CultureInfo.InvariantCulture;
        internal Guid Ticket, Edit, Epoch;
        internal string Receipt;
        internal int Records;
        internal bool UsesPaidBatch, PayOnConfirm;
        internal float BeforeWear, ChargedWear;
        internal TerrainPaymentRules.Outcome Outcome;

        /// <summary>
        /// A non-empty Edit id marks an undo.
        /// </summary>
        internal bool Undo => Edit != Guid.Empty;
        internal Guid KeptTicket => UsesPaidBatch ? Edit : Ticket;

        internal static TerrainCharge PrepareUndo(Guid ticket, Guid edit, Guid epoch, string receipt,
            IReadOnlyList<ItemDrop.ItemData> paid)
        {
            // Returns null when there is no edit to undo or TerrainPaymentRules refuses the paid
            // items against the receipt.
            if (edit == Guid.Empty || !TerrainPaymentRules.CanUndo(receipt, paid.Select(item =>
                    (item.m_shared.m_name, item.m_stack)))) return null;
            return new TerrainCharge { Ticket = ticket, Edit = edit, Epoch = epoch, Receipt = receipt,
                Records = paid.Count, UsesPaidBatch = paid.Count != 0 };
        }

        internal bool TryBegin(IDictionary<string, string> character, string key)
        {
            // An existing entry is never overwritten, so only the first TryBegin under a key
            // succeeds.
            if (character.ContainsKey(key)) return false;
            character[key] = Encode();
            return true;
        }

        internal void RecordOutcomeAcknowledgement(IDictionary<string, string> character, string prefix)
        {
            // Only saved outcomes of records that don't pay on confirm are acknowledged.
            if (!PayOnConfirm && (Outcome == TerrainPaymentRules.Outcome.AppliedSaved
                || Outcome == TerrainPaymentRules.Outcome.UndoneSaved))
                character[prefix + Ticket.ToString("N")] = "1";
        }

        internal string Encode()
        {
            // The "R" format writes floats so they parse back to the same value. The wear section
            // appears only when wear was charged.
            string wear = ChargedWear > 0
                ? "2|" + BeforeWear.ToString("R", WireCulture) + "|" + ChargedWear.ToString("R", WireCulture)
                    + "|" : "";
            // Receipt goes last so it may itself contain pipes; TryDecode's six-way split leaves
            // it whole.
            return (PayOnConfirm ? "4|" : UsesPaidBatch ? "3|" : "") + wear + Ticket.ToString("N") + "|"
                + Edit.ToString("N") + "|" + Epoch.ToString("N") + "|" + Records.ToString(WireCulture) + "|"
                + ((int)Outcome).ToString(WireCulture) + "|" + Receipt;
        }

        internal static bool TryDecode(string encoded, out TerrainCharge pending)
        {
            pending = null;
            bool batch = encoded.StartsWith("3|", StringComparison.Ordinal);
            bool payOnConfirm = encoded.StartsWith("4|", StringComparison.Ordinal);
            // Only one of the two markers can lead, and it is stripped before the wear section is
            // read.
            if (batch || payOnConfirm) encoded = encoded.Substring(2);
            float before = 0f, charged = 0f;
            if (encoded.StartsWith("2|", StringComparison.Ordinal))
            {
                // The split limit of 4 keeps everything after the two wear numbers intact in
                // wear[3].
                var wear = encoded.Split(new[] { '|' }, 4);
                if (wear.Length != 4 || !float.TryParse(wear[1], NumberStyles.Float, WireCulture, out before)
                    || !float.TryParse(wear[2], NumberStyles.Float, WireCulture, out charged) || !(before > 0f)
                    || !(before < float.PositiveInfinity) || !(charged > 0f) || charged > before) return false;
                encoded = wear[3];
            }
            var fields = encoded.Split(new[] { '|' }, 6);
            if (fields.Length != 6
                || !Guid.TryParseExact(fields[0], "N", out var ticket) || ticket == Guid.Empty
                || !Guid.TryParseExact(fields[1], "N", out var edit)
                || !Guid.TryParseExact(fields[2], "N", out var epoch) || epoch == Guid.Empty
                || !int.TryParse(fields[3], NumberStyles.None, WireCulture, out var records)
                || !Enum.TryParse(fields[4], out TerrainPaymentRules.Outcome outcome)
                || batch && (edit == Guid.Empty || records == 0)
                || payOnConfirm && (edit != Guid.Empty || records != 0)) return false;
            pending = new TerrainCharge { Ticket = ticket, Edit = edit, Epoch = epoch, Records = records,
                Outcome = outcome, Receipt = fields[5], BeforeWear = before, ChargedWear = charged,
                UsesPaidBatch = batch, PayOnConfirm = payOnConfirm };
            return true;
        }

        private string WearMark => "mw.farming.terrain-wear:" + Ticket.ToString("N");
        private float AfterWear => Math.Max(0f, BeforeWear - ChargedWear);
        /// <summary>
        /// While a charge is pending, the tool stays at 0.01 or above even when the charge used up
        /// all of its durability.
        /// </summary>
        private float PendingDurability => Math.Max(0.01f, AfterWear);

        internal void WearHoe(ItemDrop.ItemData hoe)
        {
            if (!(ChargedWear > 0f)) return;
            // The mark lets SettleWear find this tool among the items later.
            hoe.m_customData[WearMark] = "1";
            hoe.m_durability = PendingDurability;
        }

        internal bool SettleWear(IEnumerable<ItemDrop.ItemData> items, Func<ItemDrop.ItemData, float> maximum)
        {
            if (!(ChargedWear > 0f)) return true;
            // Exactly one tagged item must exist. Otherwise nothing changes, the mark stays, and
            // false is returned.
            var hoes = items.Where(item => item.m_customData.ContainsKey(WearMark)).Take(2).ToArray();
            if (hoes.Length != 1) return false;
            var hoe = hoes[0];
            float pending = PendingDurability;
            // A refused edit gives back the wear; any other outcome keeps it.
            float accountedAfter = Outcome == TerrainPaymentRules.Outcome.Refused ? BeforeWear : AfterWear;
            float correction = accountedAfter - pending;
            if (correction != 0f)
            {
                // The target is the pending value truncated to hundredths. Example: before 5,
                // charged 5, pending 0.01; a tool still at 0.01 drops to exactly 0.
                float target = (int)(pending * 100f) * 0.01f;
                // A tool untouched since WearHoe gets the accounted value exactly. A tool used
                // since then is shifted by the correction and clamped to [0, maximum]. Example:
                // refused, before 40, charged 5, tool now at 33, giving 38.
                if (hoe.m_durability == pending || hoe.m_durability == target)
                    hoe.m_durability = accountedAfter;
                else hoe.m_durability = Math.Max(0f, Math.Min(maximum(hoe), hoe.m_durability + correction));
            }
            // The mark is removed only once the tool has been settled.
            hoe.m_customData.Remove(WearMark);
            return true;
        }

        /// <summary>
        /// Both messages carry the ticket and epoch; Commit adds the receipt as its last field.
        /// </summary>
        internal string Status() => "s|" + Ticket.ToString("N") + "|" + Epoch.ToString("N");
        internal string Commit() => "c|" + Ticket.ToString("N") + "|" + Epoch.ToString("N") + "|" + Receipt;
    }
}

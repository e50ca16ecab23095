/*
 * Holds the material side of a terrain edit. TerrainDebt keeps one preview's bill under a ticket
 * until it is confirmed or cancelled, records on a character's data that the ticket was paid so
 * the debit happens once, and parses receipts back into bills. TerrainPayment quotes a piece's
 * cost, reserves matching stacks in the player's bag, checks that later moves leave the
 * reservation intact, debits the reserved stacks, and returns refunded stacks. BagSnapshot
 * captures the bag's list so a caller can put it back when a refund cannot be completed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Farming
{
    /// <summary>
    /// The server's custody of one preview's terrain bill.
    /// </summary>
    internal sealed class TerrainDebt
    {
        /// <summary>Receipt for a terrain pass that changed nothing and costs nothing to undo.</summary>
        internal const string NoRefund = "0;";
        internal readonly Guid Ticket;
        internal readonly string Bill;
        /// <summary>
        /// Starts true and turns false exactly once, on the first Confirm or Cancel with the
        /// matching ticket.
        /// </summary>
        internal bool Outstanding { get; private set; } = true;
        internal TerrainDebt(Guid ticket, string bill) { Ticket = ticket; Bill = bill; }
        internal bool Owes(Guid ticket) { return Outstanding && Ticket == ticket; }
        /// <summary>
        /// Confirm and Cancel share one path here; after either succeeds, a second call of either
        /// returns false.
        /// </summary>
        internal bool Confirm(Guid ticket) { return Settle(ticket); }
        internal bool Cancel(Guid ticket) { return Settle(ticket); }
        private bool Settle(Guid ticket)
        {
            if (!Owes(ticket)) return false;
            Outstanding = false;
            return true;
        }
        /// <summary>The receipt survives once the edit is paid, so Undo refunds it but doing nothing does not.</summary>
        internal string UndoReceipt(Guid edit, string paid)
        {
            // The edit Guid is compared with this debt's ticket, so a receipt for any other edit
            // passes through unchanged.
            return Owes(edit) ? NoRefund : paid;
        }
        /// <summary>
        /// A payment counts as made once the character holds the prefix plus the ticket in N
        /// format, which is 32 hex digits with no hyphens; the stored value is never read.
        /// </summary>
        internal bool PaymentDue(IDictionary<string, string> character, string ackPrefix)
        {
            return !character.ContainsKey(ackPrefix + Ticket.ToString("N"));
        }
        internal bool RecordPayment(IDictionary<string, string> character, string ackPrefix, Func<bool> debit)
        {
            // The check comes before the debit and the record comes after it, so a ticket already
            // paid never debits again, and a failed or throwing debit leaves the payment still
            // due.
            if (!PaymentDue(character, ackPrefix) || !debit()) return false;
            character[ackPrefix + Ticket.ToString("N")] = "1";
            return true;
        }
        /// <summary>
        /// Clears both the pending acknowledgement and its durable record.
        /// </summary>
        internal static bool CompleteAcknowledgement(IDictionary<string, string> character, string prefix,
            ISet<(string Key, Guid Ticket)> ready, (string Key, Guid Ticket) ack)
        {
            // Short-circuits: the character record is removed only if the pending entry was in the
            // set, and the result is true only when both removals succeed.
            return ready.Remove(ack) && character.Remove(prefix + ack.Ticket.ToString("N"));
        }
        /// <summary>
        /// Reads back a bill this mod wrote. Every item string is length-prefixed because a name
        /// may contain the very characters used to delimit the list.
        /// </summary>
        internal static bool TryReadBill(string receipt, out Dictionary<string, int> bill)
        {
            // The bill is filled as parsing goes, so after a false result it may hold a partial
            // bill that callers should ignore.
            bill = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only receipts with zero units can be read, so the text must begin with exactly the
            // NoRefund prefix.
            if (receipt == null || !receipt.StartsWith(NoRefund, StringComparison.Ordinal)) return false;
            int index = NoRefund.Length;
            while (index < receipt.Length)
            {
                int colon = receipt.IndexOf(':', index);
                int length;
                // Each entry is length:name:amount;. The bound check keeps colon + 1 + length
                // inside the string, so the separator after the name can be indexed.
                // NumberStyles.None admits only digits, with no sign or spaces.
                if (colon < 0 || !int.TryParse(receipt.Substring(index, colon - index),
                    NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 1 || colon >= receipt.Length - length - 1)
                    return false;
                // Example: in "0;4:Wood:3;" the first colon is at 3 and the length is 4, so nameEnd
                // is 8, the next ';' is at 10, and the entry reads Wood = 3.
                int nameEnd = colon + 1 + length;
                if (receipt[nameEnd] != ':') return false;
                int end = receipt.IndexOf(';', nameEnd + 1);
                int amount;
                if (end < 0 || !int.TryParse(receipt.Substring(nameEnd + 1, end - nameEnd - 1),
                    NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount < 1) return false;
                string name = receipt.Substring(colon + 1, length);
                // Duplicate names are refused rather than summed.
                if (bill.ContainsKey(name)) return false;
                bill.Add(name, amount);
                index = end + 1;
            }
            // Serialising the bill again and comparing it rejects anything Receipt would not
            // write, such as unsorted names or an amount written "03". A bare "0;" fails because
            // its bill is empty.
            return bill.Count > 0 && TerrainPaymentRules.Matches(TerrainPaymentRules.Receipt(0, bill), receipt);
        }
    }

    /// <summary>The stacks set aside for one bill, debited only once the builder agrees.</summary>
    internal sealed class TerrainPayment
    {
        private readonly Inventory _bag;
        /// <summary>
        /// _parts holds the live stacks in the bag with the amount taken from each, while Paid
        /// holds detached clones that carry those amounts.
        /// </summary>
        private readonly List<(ItemDrop.ItemData Stack, int Amount)> _parts = new List<(ItemDrop.ItemData, int)>();
        internal readonly List<ItemDrop.ItemData> Paid = new List<ItemDrop.ItemData>();
        private TerrainPayment(Inventory bag) { _bag = bag; }
        /// <summary>A piece's own materials scaled by how many swings it takes, or null when something is amiss.</summary>
        internal static Dictionary<string, int> Quote(Piece piece, int units, bool free)
        {
            Dictionary<string, int> bill = new Dictionary<string, int>(StringComparer.Ordinal);
            // Free edits and pieces without resources yield an empty bill, which needs no payment.
            if (free || piece.m_resources == null) return bill;
            foreach (Piece.Requirement req in piece.m_resources)
            {
                // Upgrade-only requirements and non-positive amounts add nothing to the bill.
                if (req?.m_resItem == null || req.m_upgraderResource) continue;
                int amount = req.GetAmount(0);
                if (amount <= 0) continue;
                string name = req.m_resItem.m_itemData?.m_shared?.m_name;
                // AddCost fails for units outside 1 to 24 or a total past int.MaxValue, and the
                // quote then becomes null. Example: 2 per unit over 3 units bills 6.
                if (name == null || !TerrainPaymentRules.AddCost(bill, name, amount, units)) return null;
            }
            return bill;
        }
        /// <summary>Sets stacks aside pack-first, then falls back to what the chests hold.</summary>
        internal static TerrainPayment Plan(Inventory bag, Dictionary<string, int> bill, Func<CyriBex.Core.CostLine, int> inChests = null)
        {
            // A null bill plans nothing. For each cost the bag is walked in order, taking from
            // eligible, payable stacks until nothing is owed. Example: owing 5 from stacks of 3
            // and 4 reserves 3 and then 2.
            if (bill == null) return null;
            TerrainPayment payment = new TerrainPayment(bag);
            foreach (KeyValuePair<string, int> cost in bill)
            {
                int owed = cost.Value;
                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                {
                    if (!Eligible(item, cost.Key) || !CyriBex.Core.MaterialGuard.Payable(bag, item)) continue;
                    int amount = Math.Min(owed, item.m_stack);
                    // A partial take from an item that cannot stack is skipped, so such items are
                    // only ever reserved whole.
                    if (amount != item.m_stack && !CyriBex.Core.InventoryStackRules.MayStack(item)) continue;
                    // The clone records the amount taken, while the original stack stays in the
                    // bag and in _parts for the later debit.
                    ItemDrop.ItemData reserved = item.Clone();
                    reserved.m_stack = amount;
                    payment.Paid.Add(reserved);
                    payment._parts.Add((item, amount));
                    owed -= amount;
                    if (owed == 0) break;
                }
                if (owed == 0) continue;
                // Whatever the pack lacks is accepted if the chests report at least that much, but
                // that remainder is not reserved here and TryDebit does not take it.
                if (inChests != null && inChests(Line(cost.Key, owed)) >= owed) continue;
                return null;
            }
            return payment;
        }
        internal static CyriBex.Core.CostLine Line(string name, int amount)
        {
            return new CyriBex.Core.CostLine(name, amount, item => Eligible(item, name), null);
        }
        internal static bool Eligible(ItemDrop.ItemData item, string name)
        {
            // Equipped items, quest items, stacks below the current world level and empty stacks
            // never count toward a bill.
            return item?.m_shared != null && item.m_shared.m_name == name && !item.m_equipped &&
                !item.m_shared.m_questItem && item.m_worldLevel >= Game.m_worldLevel && item.m_stack > 0;
        }
        internal int Reserved(string name)
        {
            return _parts.Where(part => part.Stack.m_shared.m_name == name).Sum(part => part.Amount);
        }
        /// <summary>The portion of a name that the station would actually accept as currency.</summary>
        internal int ReservedPayable(string name, int quality = -1, bool matchWorldLevel = true)
        {
            // A negative quality matches any quality, matchWorldLevel false drops the world level
            // filter, and stacks that are no longer payable are left out.
            return _parts.Where(part => part.Stack.m_shared.m_name == name && (quality < 0 || part.Stack.m_quality == quality)
                && (!matchWorldLevel || part.Stack.m_worldLevel >= Game.m_worldLevel)
                && CyriBex.Core.MaterialGuard.Payable(_bag, part.Stack)).Sum(part => part.Amount);
        }
        /// <summary>
        /// Whether a holding would leave this one short — the guard on taking an item or dropping
        /// it, which still has to leave enough behind to finish the work it was promised to pay for.
        /// </summary>
        internal bool Blocks(ItemDrop.ItemData item, int amount)
        {
            // Example: with 5 reserved and 7 eligible in the bag, moving 3 leaves 4 and is
            // blocked, while moving 2 is not. Items that are not eligible, or have nothing
            // reserved under their name, are never blocked, and the total is summed as long so it
            // cannot overflow.
            string name = item?.m_shared?.m_name;
            if (!Eligible(item, name)) return false;
            int reserved = Reserved(name);
            if (reserved == 0) return false;
            long total = _bag.GetAllItems().Where(stack => Eligible(stack, name)).Sum(stack => (long)stack.m_stack);
            return total - amount < reserved;
        }
        internal bool TryDebit()
        {
            // Every part is checked before anything changes, so the debit is all or nothing. A
            // stack moved out of the bag, shrunk below its share or no longer payable fails the
            // whole debit.
            foreach ((ItemDrop.ItemData stack, int amount) in _parts)
                if (!_bag.ContainsItem(stack) || stack.m_stack < amount ||
                    !CyriBex.Core.MaterialGuard.Payable(_bag, stack)) return false;
            Debit();
            return true;
        }
        private void Debit()
        {
            // Works on the list GetAllItems returns: a stack taken whole is removed from it, and a
            // partly used one is reduced in place.
            List<ItemDrop.ItemData> all = _bag.GetAllItems();
            foreach ((ItemDrop.ItemData stack, int amount) in _parts)
                if (amount == stack.m_stack) all.Remove(stack);
                else stack.m_stack -= amount;
        }
        /// <summary>
        /// Retire runs only after insert succeeds, and restore runs if either fails or throws. When
        /// the refund did not go in, releaseToPlayer decides the result. If insert or retire
        /// throws, the exception passes on after restore and releaseToPlayer is not called.
        /// </summary>
        internal static bool SettleRefund(Func<bool> insert, Func<bool> retire, Action restore, Func<bool> releaseToPlayer)
        {
            bool replaced = false;
            try { replaced = insert() && retire(); }
            finally { if (!replaced) restore(); }
            return replaced || releaseToPlayer();
        }
        /// <summary>
        /// Gives paid stacks back, merging into matching stacks first. Returns false when the
        /// pack has no room for what is left over.
        /// </summary>
        internal static bool TryReturn(Inventory bag, IEnumerable<ItemDrop.ItemData> paid)
        {
            List<ItemDrop.ItemData> items = bag.GetAllItems();
            foreach (ItemDrop.ItemData refund in paid)
            {
                int left = refund.m_stack;
                foreach (ItemDrop.ItemData target in items)
                {
                    // Only stacks that match in crafter, durability, cheat flag, pick-up flag and
                    // every custom data pair receive merges, so a refund never takes on another
                    // stack's properties.
                    if (CyriBex.Core.InventoryStackRules.CanMerge(refund, target) &&
                        refund.m_cheated == target.m_cheated && refund.m_durability.Equals(target.m_durability) &&
                        refund.m_crafterID == target.m_crafterID && refund.m_crafterName == target.m_crafterName &&
                        refund.m_pickedUp == target.m_pickedUp &&
                        refund.m_customData.Count == target.m_customData.Count &&
                        !refund.m_customData.Any(pair => !target.m_customData.TryGetValue(pair.Key, out string value) || value != pair.Value))
                    {
                        // Room is the maximum stack size minus the current stack, floored at zero
                        // for overfull stacks. Example: refunding 30 onto a stack of 40 with a
                        // maximum of 50 merges 10 and leaves 20 for an empty slot.
                        int merged = Math.Min(left, Math.Max(0, target.m_shared.m_maxStackSize - target.m_stack));
                        target.m_stack += merged;
                        left -= merged;
                        if (left == 0) break;
                    }
                }
                if (left == 0) continue;
                Vector2i at = bag.FindEmptySlot(bag.TopFirst(refund));
                // A false return leaves earlier merges and placed stacks in the bag.
                if (at.x < 0) return false;
                ItemDrop.ItemData placed = refund.Clone();
                placed.m_gridPos = at;
                placed.m_stack = left;
                // Adding the placed stack to the list lets later refunds in the same call merge
                // into it.
                items.Add(placed);
            }
            return true;
        }
        /// <summary>Everything held at the time of the snapshot, so it can be restored.</summary>
        internal sealed class BagSnapshot
        {
            private readonly List<ItemDrop.ItemData> _items;
            private readonly (ItemDrop.ItemData Stack, int Amount)[] _before;
            internal BagSnapshot(Inventory bag)
            {
                // Keeps the same item objects with their stack counts; no other fields are copied.
                _items = bag.GetAllItems();
                _before = _items.Select(item => (item, item.m_stack)).ToArray();
            }
            internal void Restore()
            {
                // The list is emptied first, so stacks added after the snapshot are dropped and
                // removed ones come back with their old counts.
                _items.Clear();
                foreach ((ItemDrop.ItemData item, int amount) in _before) { item.m_stack = amount; _items.Add(item); }
            }
        }
    }
}

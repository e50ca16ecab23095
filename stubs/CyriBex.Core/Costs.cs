// Working replacement of the maker's core mod (CyriBex.Core): costs paid from the bag and nearby
// chests, items kept aside per source, material locks, stacking rules, world-save receipts and
// small name rules.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>One cost: an amount of an item name, with the test deciding which stacks may pay it.</summary>
    public class CostLine
    {
        public string Key { get; }
        public int Amount { get; }
        public Func<ItemDrop.ItemData, bool> Match { get; }
        /// <summary>Optional extra test; null accepts every matching stack.</summary>
        public Func<ItemDrop.ItemData, bool> Payable { get; }

        public CostLine(string key, int amount, Func<ItemDrop.ItemData, bool> match, Func<ItemDrop.ItemData, bool> payable)
        {
            Key = key;
            Amount = amount;
            Match = match ?? (item => item != null && item.m_shared.m_name == key);
            Payable = payable;
        }

        public bool Accepts(ItemDrop.ItemData item) => item != null && Match(item) && (Payable == null || Payable(item));

        public CostLine WithAmount(int amount) => new CostLine(Key, amount, Match, Payable);
    }

    public enum CostPress { Go, Waiting, Blocked }

    public enum CostStep { Waiting, Ready, Short }

    public static class NearbyCostRules
    {
        /// <summary>Units on hand: bag plus chests, never below zero.</summary>
        public static int Total(int local, int chests) => Math.Max(0, local) + Math.Max(0, chests);
    }

    /// <summary>Pays costs from the bag first and then from the chests the host lists near the player.</summary>
    public static class NearbyCost
    {
        /// <summary>Chest inventories usable by a player; the host sets it (none by default).</summary>
        public static Func<Player, IEnumerable<Inventory>> Chests = player => Enumerable.Empty<Inventory>();

        private sealed class Fetch
        {
            public Inventory From;
            public ItemDrop.ItemData Item;
            public string Key;
        }

        /// <summary>Debts in progress by ticket.</summary>
        public static readonly Dictionary<string, object> Active = new Dictionary<string, object>();
        private static readonly Dictionary<object, List<Fetch>> Fetched = new Dictionary<object, List<Fetch>>();

        public static int Units(Inventory bag, CostLine line)
        {
            if (bag == null || line == null) return 0;
            return bag.GetAllItems().Where(line.Accepts).Where(item => MaterialGuard.Payable(bag, item)).Sum(item => item.m_stack);
        }

        public static int InChests(Player player, CostLine line)
        {
            if (player == null || line == null) return 0;
            return (Chests(player) ?? Enumerable.Empty<Inventory>()).Sum(chest => Units(chest, line));
        }

        /// <summary>Starts paying a debt: Waiting while the same debt is already going, Blocked for another debt on the ticket.</summary>
        public static CostPress Begin(object debt, string ticket, bool force)
        {
            if (Active.TryGetValue(ticket, out object current) && !force)
                return ReferenceEquals(current, debt) ? CostPress.Waiting : CostPress.Blocked;
            Active[ticket] = debt;
            return CostPress.Go;
        }

        /// <summary>
        /// Takes what the bag lacks out of the chests and holds it for the debt. Short (and nothing
        /// held) when bag and chests together cannot cover a line or the debt is no longer current.
        /// </summary>
        public static CostStep Secure(Player player, object debt, List<CostLine> lines, Func<bool> stillCurrent, Action retry)
        {
            if (stillCurrent != null && !stillCurrent()) return CostStep.Short;
            Inventory bag = player.GetInventory();
            var taken = new List<Fetch>();
            foreach (CostLine line in lines)
            {
                int need = line.Amount - Units(bag, line);
                foreach (Inventory chest in Chests(player) ?? Enumerable.Empty<Inventory>())
                {
                    foreach (ItemDrop.ItemData item in chest.GetAllItems().Where(line.Accepts).ToList())
                    {
                        if (need <= 0) break;
                        int amount = Math.Min(need, item.m_stack);
                        ItemDrop.ItemData part = item.Clone();
                        part.m_stack = amount;
                        chest.RemoveItem(item, amount);
                        taken.Add(new Fetch { From = chest, Item = part, Key = line.Key });
                        need -= amount;
                    }
                }
                if (need > 0)
                {
                    Return(taken);
                    return CostStep.Short;
                }
            }
            Fetched[debt] = taken;
            return CostStep.Ready;
        }

        /// <summary>Calls pay with the lines left for the bag and the items fetched from chests.</summary>
        public static bool Pay(Player player, List<CostLine> lines, Func<IList<CostLine>, IReadOnlyList<ItemDrop.ItemData>, bool> pay)
        {
            object debt = Active.Values.FirstOrDefault(d => Fetched.ContainsKey(d));
            List<Fetch> fetched = debt != null ? Fetched[debt] : new List<Fetch>();
            var bagLines = lines.Select(line => line.WithAmount(line.Amount - fetched.Where(f => f.Key == line.Key).Sum(f => f.Item.m_stack)))
                .Where(line => line.Amount > 0).ToList();
            return pay(bagLines, fetched.Select(f => f.Item).ToList());
        }

        /// <summary>Puts items fetched for the debt back into their chests.</summary>
        public static void ReleaseFetched(object debt)
        {
            if (debt != null && Fetched.TryGetValue(debt, out var fetched)) Return(fetched);
            if (debt != null) Fetched.Remove(debt);
        }

        /// <summary>Ends the debt's payment; unpaid fetched items go back to their chests.</summary>
        public static void Settle(object debt, bool paid)
        {
            if (!paid) ReleaseFetched(debt);
            else Fetched.Remove(debt);
            foreach (string ticket in Active.Where(p => ReferenceEquals(p.Value, debt)).Select(p => p.Key).ToList())
                Active.Remove(ticket);
        }

        private static void Return(List<Fetch> fetched)
        {
            foreach (Fetch f in fetched) f.From.AddItem(f.Item);
            fetched.Clear();
        }
    }

    /// <summary>Items a feature holds aside for a player under a source name (e.g. paid for an edit).</summary>
    public static class InventoryPersistence
    {
        public struct KeptItem
        {
            public ItemDrop.ItemData Item;
            public string Source;
        }

        public static readonly Dictionary<(Player, string), List<KeptItem>> Store = new Dictionary<(Player, string), List<KeptItem>>();
        public static bool PlayerProjection { get; private set; }

        public static void RequirePlayerProjection() { PlayerProjection = true; }

        public static IReadOnlyList<KeptItem> Kept(Player player, string source)
        {
            return Store.TryGetValue((player, source), out var list) ? list.ToList() : new List<KeptItem>();
        }

        /// <summary>Keeps the items, then runs commit; when commit fails or throws the kept items are dropped again.</summary>
        public static bool CommitKeptBatch(Player player, string source, IEnumerable<ItemDrop.ItemData> items, Func<bool> commit)
        {
            var key = (player, source);
            if (!Store.TryGetValue(key, out var list)) Store[key] = list = new List<KeptItem>();
            int before = list.Count;
            list.AddRange(items.Select(item => new KeptItem { Item = item.Clone(), Source = source }));
            bool ok = false;
            try { ok = commit == null || commit(); }
            finally
            {
                if (!ok)
                {
                    list.RemoveRange(before, list.Count - before);
                    if (list.Count == 0) Store.Remove(key);
                }
            }
            return ok;
        }

        /// <summary>Drops the first count kept records; false when fewer are kept.</summary>
        public static bool ClearKept(Player player, string source, int count)
        {
            var key = (player, source);
            if (count <= 0) return true;
            if (!Store.TryGetValue(key, out var list) || list.Count < count) return false;
            list.RemoveRange(0, count);
            if (list.Count == 0) Store.Remove(key);
            return true;
        }

        /// <summary>Gives the first count kept items back to the player's bag, then drops them.</summary>
        public static bool ReleaseKeptToPlayer(Player player, string source, int count)
        {
            var key = (player, source);
            if (count <= 0) return true;
            if (!Store.TryGetValue(key, out var list) || list.Count < count) return false;
            Inventory bag = player.GetInventory();
            foreach (KeptItem kept in list.Take(count))
                if (!bag.AddItem(kept.Item.Clone())) return false;
            return ClearKept(player, source, count);
        }
    }

    public static class KeptRules
    {
        /// <summary>A kept source name unique to the world: "id@worldUid".</summary>
        public static string Source(string id, long worldUid) => id + "@" + worldUid.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Stacks that must not be spent (e.g. equipped or marked), tracked per item.</summary>
    public static class MaterialGuard
    {
        public static readonly HashSet<ItemDrop.ItemData> Locked = new HashSet<ItemDrop.ItemData>();

        public static bool Payable(Inventory bag, ItemDrop.ItemData item)
        {
            return item != null && !Locked.Contains(item) && !item.m_equipped && (bag == null || bag.ContainsItem(item));
        }

        /// <summary>Counts the name's items, locked stacks included.</summary>
        public static int CountWithLocked(Inventory bag, string name, int quality, bool matchWorldLevel)
        {
            if (bag == null) return 0;
            return bag.GetAllItems().Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
                .Sum(item => item.m_stack);
        }
    }

    public static class InventoryStackRules
    {
        /// <summary>Bag spend check set by a feature: (bag, item, amount) -> allowed.</summary>
        public static Func<Inventory, ItemDrop.ItemData, int, bool> BagSpendGuard;

        public static bool MayStack(ItemDrop.ItemData item) => item != null && item.m_shared.m_maxStackSize > 1;

        public static bool CanMerge(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a != null && b != null && a != b && MayStack(a) && a.m_shared.m_name == b.m_shared.m_name &&
                   a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
        }

        public static void GuardBagSpend(Func<Inventory, ItemDrop.ItemData, int, bool> guard)
        {
            BagSpendGuard = guard;
            Ledger.Add("bag spend guard", delegate { if (BagSpendGuard == guard) BagSpendGuard = null; });
        }

        public static bool MaySpend(Inventory bag, ItemDrop.ItemData item, int amount) => BagSpendGuard == null || BagSpendGuard(bag, item, amount);
    }

    public static class GraveCommitRules
    {
        /// <summary>Tokens handed to an owner from a source when a world save commits.</summary>
        public class Delivery
        {
            public string Source;
            public long Owner;
            public string[] Tokens = new string[0];
        }
    }

    /// <summary>Readers that attach their own records to world saves, keyed by prefix.</summary>
    public static class WorldSaveReceipts
    {
        public class Reader
        {
            public string Prefix;
            public Func<ZDO, bool> Eligible;
            public Func<ZDOID, int, List<KeyValuePair<int, byte[]>>, IEnumerable<GraveCommitRules.Delivery>> Saved;
            public Func<ZDO, IEnumerable<GraveCommitRules.Delivery>> Loaded;
            public Action BeginLoaded;
            public Action EndLoaded;
            public Func<bool, IEnumerable<GraveCommitRules.Delivery>> Preparing;
            public Action<IEnumerable<GraveCommitRules.Delivery>> Committed;
            public Action<string, long, string, bool> Confirm;
        }

        public static readonly List<Reader> Readers = new List<Reader>();
        private static Harmony _hooks;

        public static void Register(Reader reader)
        {
            Readers.RemoveAll(r => r.Prefix == reader.Prefix);
            Readers.Add(reader);
            Ledger.Add("world save receipts " + reader.Prefix, delegate { Readers.Remove(reader); });
            if (_hooks != null) return;
            // The host's world save and load run the readers.
            _hooks = new Harmony("miteren.cyribex.core.world_save_receipts");
            _hooks.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.SaveWorld)), postfix: new HarmonyMethod(typeof(WorldSaveReceipts), nameof(WorldSaved)));
            _hooks.Patch(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.LoadSave)), postfix: new HarmonyMethod(typeof(WorldSaveReceipts), nameof(WorldLoaded)));
        }

        private static void WorldSaved(ZNet __instance) { if (__instance.IsServer()) Save(false); }
        private static void WorldLoaded(ZDOMan __instance) { Load(__instance.m_objectsByID.Values.ToList()); }

        /// <summary>Runs every reader over loaded objects (host entry point).</summary>
        public static List<GraveCommitRules.Delivery> Load(IEnumerable<ZDO> zdos)
        {
            var all = new List<GraveCommitRules.Delivery>();
            foreach (Reader r in Readers) r.BeginLoaded?.Invoke();
            foreach (ZDO zdo in zdos)
                foreach (Reader r in Readers)
                    if (r.Loaded != null && (r.Eligible == null || r.Eligible(zdo))) all.AddRange(r.Loaded(zdo));
            foreach (Reader r in Readers) r.EndLoaded?.Invoke();
            return all;
        }

        /// <summary>
        /// Collects what each reader delivers for a save, its own list and what it reads from each
        /// saved object, then commits it (host entry point).
        /// </summary>
        public static void Save(bool shutdown)
        {
            List<ZDO> saved = ZDOMan.instance?.m_saveData ?? new List<ZDO>();
            foreach (Reader r in Readers)
            {
                var deliveries = r.Preparing?.Invoke(shutdown)?.ToList() ?? new List<GraveCommitRules.Delivery>();
                if (r.Saved != null)
                    foreach (ZDO zdo in saved.Where(zdo => r.Eligible == null || r.Eligible(zdo)))
                        deliveries.AddRange(r.Saved(zdo.m_uid, zdo.m_prefab, zdo.m_byteArrays.ToList()));
                r.Committed?.Invoke(deliveries);
            }
        }
    }

    public static class WildReloadRules
    {
        /// <summary>The prefab name of an instance: "(Clone)" and anything after a space or '(' removed.</summary>
        public static string PrefabOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cut >= 0) name = name.Substring(0, cut);
            return name.Trim();
        }

        /// <summary>The stored small marker is set (non-zero).</summary>
        public static bool PlacedSmall(int marker) => marker != 0;

        public static bool NeedsPiece(int marked, bool hasPiece) => marked != 0 && !hasPiece;

        public static bool NeedsWildPlant(int marked, bool knownPlant) => marked != 0 && !knownPlant;
    }

    public static class ItemIcons
    {
        /// <summary>Icons by item name; the host fills it. Items without one share the blank icon.</summary>
        public static readonly Dictionary<string, Sprite> ByName = new Dictionary<string, Sprite>();
        public static readonly Sprite Blank = new Sprite();

        public static Sprite Default(ItemDrop drop)
        {
            string name = drop?.m_itemData?.m_shared?.m_name;
            return name != null && ByName.TryGetValue(name, out var icon) ? icon : Blank;
        }
    }

    public static class HudResourceRules
    {
        /// <summary>A name counts when it is set and is not just the raw prefab name or an untranslated token.</summary>
        public static bool HasDisplayName(string name, string prefab)
        {
            return !string.IsNullOrEmpty(name) && name != prefab && !name.StartsWith("$", StringComparison.Ordinal);
        }
    }
}

/*
 * Pure rules for area harvest that touch no game objects. They parse the harvest style, cap
 * counts, clamp the radius, judge hive readiness and pending sends, decide which nodes qualify and
 * pick the nearest ones. Select combines Qualifies and InRadius to fill an index array ordered by
 * distance. Summary totals confirmed yields until it can be settled into one line of text.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Farming;

// Every fact that affects ownership is copied into `HarvestNode` by Unity
// code at the boundary; the rule itself has no world, menu or ZDO calls.
public static class AreaHarvestRules
{
    /// <summary>
    /// Most nearby targets that Select returns and that TargetCount adds.
    /// </summary>
    public const int Cap = 50;
    public const float MinRadius = 1f;
    public const float MaxRadius = 10f;
    public const float DefaultRadius = 5f;
    public const string SameKindName = "Same kind";
    public const string AllCropsName = "All crops";
    public const float PendingSeconds = 3f;
    public static readonly string[] StyleNames = { SameKindName, AllCropsName };
    /// <summary>
    /// Anything other than the exact All crops name, including null, falls back to same-kind.
    /// </summary>
    public static HarvestStyle ParseStyle(string name) =>
        string.Equals(name, AllCropsName, StringComparison.Ordinal)
            ? HarvestStyle.AllCrops : HarvestStyle.SameKind;

    /// Base harvest confirmation plus nearby confirmations. The normal hit
    /// animation is reserved only when this exact total is known.
    public static int TargetCount(int nearby) =>
        1 + Math.Max(0, Math.Min(Cap, nearby));

    public static bool Starts(bool enabled, bool alt) => enabled && alt;

    /// <summary>
    /// Picks the name of the binding to read for the alternate action, by gamepad use and layout.
    /// </summary>
    public static string AltBinding(bool gamepad, bool nonClassic) =>
        gamepad ? (nonClassic ? "JoyAltKeys" : "JoyAltPlace") : "AltPlace";

    /// Full honey is visible inside the hive's key screen too. That screen's
    /// completion callback is the normal product-consuming harvest RPC.
    public static bool HiveReady(int honey, bool access, bool pending) =>
        honey > 0 && access && !pending;

    /// <summary>
    /// True only for an age in [0, 3) seconds; e.g. sent at 10, a now of 12.5 is pending, 13 is
    /// not, and a now earlier than sentAt is not.
    /// </summary>
    public static bool Pending(float sentAt, float now)
    {
        float age = now - sentAt;
        return age >= 0 && age < PendingSeconds;
    }

    /// <summary>
    /// NaN and anything below 1 become 1, anything above 10 becomes 10; e.g. 0.5 gives 1, 12 gives
    /// 10, and 4 stays 4.
    /// </summary>
    public static float ClampRadius(float metres) =>
        float.IsNaN(metres) || metres < MinRadius ? MinRadius :
        (metres > MaxRadius ? MaxRadius : metres);

    /// <summary>
    /// Null or empty names never match, not even each other.
    /// </summary>
    public static bool SamePrefab(string a, string b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.Ordinal);

    /// WildPlant is deliberately outside the configurable plant whitelist,
    /// so ordinary world identity detects cultivated wild plants too. Trees
    /// and debris stay out of the entire-group rule; the user's own pieces
    /// are never eligible merely because Pieces pools them.
    public static bool IsWildPrefab(string prefab) =>
        !string.IsNullOrEmpty(prefab) &&
        PlantGroupRules.Find(prefab) is { OwnPiece: false, Group: not "debris" };

    public static bool IsCrop(bool container, bool planted, bool cultivated, bool wild)
    {
        // Containers are excluded before any crop flag is checked.
        if (container) return false;
        return planted || cultivated || wild;
    }

    public static bool Qualifies(string pickedPrefab, HarvestNode node) =>
        Qualifies(pickedPrefab, pickedHive: false, pickedCrop: false,
            HarvestStyle.SameKind, node);

    public static bool Qualifies(string pickedPrefab, bool pickedHive,
        bool pickedCrop, HarvestStyle style, HarvestNode node)
    {
        // Self, unready and container nodes are excluded whatever the style.
        if (node.Self || !node.Ready || node.Container) return false;
        // A hive may legitimately use informative name/status context from
        // another tree. Keep that as a hive-only rule rather than treating
        // every tree as a crop for All Crops mode.
        if (pickedHive || node.Hive) return pickedHive && node.Hive;
        // All crops widens matching only when the picked node is itself a crop; otherwise the
        // exact prefab must match.
        if (pickedCrop && style == HarvestStyle.AllCrops)
            return IsCrop(node.Container, node.Planted, node.Cultivated, node.Wild);
        return SamePrefab(pickedPrefab, node.Prefab);
    }

    public static bool InRadius(float dx, float dy, float dz, float radius)
    {
        // Compares squared distances, so no square root is needed; with radius 12 clamped to 10,
        // an offset of (6, 0, 8) gives 100 <= 100 and is inside.
        float r = ClampRadius(radius);
        return dx * dx + dy * dy + dz * dz <= r * r;
    }

    /// Preserves the supplied registry order for exact tie breaking. Fifty
    /// selected candidates use a small insertion list instead of sorting or
    /// allocating the full registry in Unity's tick-time path.
    public static int Select(HarvestNode[] nodes, int count, string pickedPrefab,
        float x, float y, float z, float radius, int[] chosen) =>
        Select(nodes, count, pickedPrefab, false, false, HarvestStyle.SameKind,
            x, y, z, radius, chosen);

    public static int Select(HarvestNode[] nodes, int count, string pickedPrefab,
        bool pickedHive, bool pickedCrop, HarvestStyle style,
        float x, float y, float z, float radius, int[] chosen)
    {
        if (nodes == null || chosen == null || count <= 0 || chosen.Length == 0)
            return 0;
        // Returns at most min(chosen.Length, 50) results, scanned from min(count, nodes.Length)
        // nodes.
        int limit = chosen.Length < Cap ? chosen.Length : Cap;
        int scan = count < nodes.Length ? count : nodes.Length;
        var distances = new float[limit];
        int found = 0;
        for (int i = 0; i < scan; i++)
        {
            var node = nodes[i];
            if (!Qualifies(pickedPrefab, pickedHive, pickedCrop, style, node)) continue;
            float dx = node.X - x, dy = node.Y - y, dz = node.Z - z;
            if (!InRadius(dx, dy, dz, radius)) continue;
            float distance = dx * dx + dy * dy + dz * dz;
            // Keeps chosen sorted by ascending squared distance. When the array is full, a
            // candidate no closer than the last is skipped; otherwise it takes the last slot and
            // shifts past farther entries. Strict < keeps the earlier index ahead on a tie: with
            // room for 2 and squared distances 9, 4, 4, the result is indices 1, 2.
            int slot = found;
            if (found == limit)
            {
                if (distance >= distances[found - 1]) continue;
                slot = found - 1;
            }
            else found++;
            while (slot > 0 && distance < distances[slot - 1])
            {
                distances[slot] = distances[slot - 1];
                chosen[slot] = chosen[slot - 1];
                slot--;
            }
            distances[slot] = distance;
            chosen[slot] = i;
        }
        // Entries of chosen from index found onward are left as they were.
        return found;
    }

    public sealed class Summary
    {
        private readonly SortedDictionary<string, int> _counts =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// TrySettle refuses before this time.
        /// </summary>
        private float _until;
        private bool _sealed;
        private bool _settled;

        /// <summary>
        /// Keeps the latest deadline seen.
        /// </summary>
        internal void ExpectUntil(float until) { _until = Math.Max(_until, until); }
        internal void Confirm(string itemName, int stack)
        {
            // Empty names and non-positive stacks are ignored; stacks for the same name add up.
            if (string.IsNullOrEmpty(itemName) || stack <= 0) return;
            _counts.TryGetValue(itemName, out int old);
            _counts[itemName] = old + stack;
        }
        public void Seal() { _sealed = true; }
        public bool TrySettle(float now, out string yields)
        {
            yields = "";
            // Settles only once, only after Seal, and only once now reaches the deadline. Names
            // come out in ordinal order: Carrot 2, Carrot 1 and Barley 4 give "Barley x4, Carrot
            // x3". With no confirmations, yields stays empty.
            if (!_sealed || _settled || now < _until) return false;
            _settled = true;
            var parts = new string[_counts.Count];
            int i = 0;
            foreach (var item in _counts)
                parts[i++] = item.Key + " x" + item.Value;
            yields = string.Join(", ", parts);
            return true;
        }
    }
}

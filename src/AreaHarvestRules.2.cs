using System;

namespace CyriBex.Farming;

// Every fact that affects ownership is copied into `HarvestNode` by Unity
// code at the boundary; the rule itself has no world, menu or ZDO calls.
public static class AreaHarvestRules
{
  public const int Cap = 50;
  public const float MinRadius = 1f, MaxRadius = 10f, DefaultRadius = 5f;
  public const string SameKindName = "Same kind";
  public const string AllCropsName = "All crops";
  public const float PendingSeconds = 3f;
  public static readonly string[] StyleNames = { SameKindName, AllCropsName };
  /// <summary>
  /// Any name other than the exact ordinal "All crops" falls back to SameKind.
  /// </summary>
  public static HarvestStyle ParseStyle(string name) =>
    string.Equals(name, AllCropsName, StringComparison.Ordinal) ?
      HarvestStyle.AllCrops : HarvestStyle.SameKind;
  /// <summary>
  /// The picked node plus at most 50 neighbours: 80 gives 51, and -3 gives 1.
  /// </summary>
  public static int TargetCount(int nearby) =>
    1 + Math.Max(0, Math.Min(Cap, nearby));
  public static bool Starts(bool enabled, bool alt) => enabled && alt;
  public static string AltBinding(bool gamepad, bool nonClassic) =>
    gamepad ? nonClassic ? "JoyAltKeys" : "JoyAltPlace" : "AltPlace";
  public static bool HiveReady(int honey, bool access, bool pending) =>
    honey > 0 && access && !pending;
  /// <summary>
  /// A send time later than now is not pending. The window is [0, 3) seconds.
  /// </summary>
  public static bool Pending(float sentAt, float now) =>
    now - sentAt >= 0f && now - sentAt < PendingSeconds;
  /// <summary>
  /// NaN becomes 1 and positive infinity becomes 10.
  /// </summary>
  public static float ClampRadius(float metres) =>
    float.IsNaN(metres) || metres < MinRadius ? MinRadius :
    metres > MaxRadius ? MaxRadius : metres;
  /// <summary>
  /// An empty or null prefab never matches, not even another empty one.
  /// </summary>
  public static bool SamePrefab(string a, string b) =>
    !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.Ordinal);
  public static bool IsWildPrefab(string prefab)
  {
    if (string.IsNullOrEmpty(prefab)) return false;
    var entry = PlantGroupRules.Find(prefab);
    // debris is not an agricultural repeatedly harvestable population
    return entry != null && !entry.OwnPiece && entry.Group != "debris";
  }
  public static bool IsCrop(bool container, bool planted, bool cultivated, bool wild)
  {
    if (container) return false;
    return planted || cultivated || wild;
  }
  public static bool Qualifies(string pickedPrefab, HarvestNode node) =>
    Qualifies(pickedPrefab, false, false, HarvestStyle.SameKind, node);
  public static bool Qualifies(string pickedPrefab, bool pickedHive,
                               bool pickedCrop, HarvestStyle style,
                               HarvestNode node)
  {
    if (node.Self || !node.Ready || node.Container) return false;
    // Hives only ever match hives.
    if (pickedHive || node.Hive)
      return pickedHive && node.Hive;
    // AllCrops ignores the prefab and accepts any non-container crop.
    if (pickedCrop && style == HarvestStyle.AllCrops)
      return IsCrop(node.Container, node.Planted, node.Cultivated, node.Wild);
    return SamePrefab(pickedPrefab, node.Prefab);
  }
  public static bool InRadius(float dx, float dy, float dz, float radius)
  {
    var r = ClampRadius(radius);
    // Squared distances, inclusive: at radius 5 a node 5 m away counts.
    return dx * dx + dy * dy + dz * dz <= r * r;
  }

  public static int Select(HarvestNode[] nodes, int count, string pickedPrefab,
                           float x, float y, float z, float radius,
                           int[] chosen)
  {
    return Select(nodes, count, pickedPrefab, false, false, HarvestStyle.SameKind,
                  x, y, z, radius, chosen);
  }
  public static int Select(HarvestNode[] nodes, int count, string pickedPrefab,
                           bool pickedHive, bool pickedCrop, HarvestStyle style,
                           float x, float y, float z, float radius,
                           int[] chosen)
  {
    if (nodes == null || chosen == null || count <= 0 || chosen.Length == 0) return 0;
    // At most 50 results, however large chosen is.
    var limit = chosen.Length < Cap ? chosen.Length : Cap;
    var available = count < nodes.Length ? count : nodes.Length;
    var dist = new float[limit];
    var size = 0;
    // bounded insertion sort with a constant cap
    for (var index = 0; index < available; index++)
    {
      var node = nodes[index];
      if (!Qualifies(pickedPrefab, pickedHive, pickedCrop, style, node)) continue;
      var dx = node.X - x; var dy = node.Y - y; var dz = node.Z - z;
      if (!InRadius(dx, dy, dz, radius)) continue;
      var d = dx * dx + dy * dy + dz * dz;
      var at = size;
      if (size == limit)
      {
        // An equal distance does not displace the current farthest, so earlier indices win ties.
        if (d >= dist[size - 1]) continue;
        at = size - 1;
      }
      else size++;
      while (at > 0 && d < dist[at - 1]) { dist[at] = dist[at - 1]; chosen[at] = chosen[at - 1]; at--; }
      dist[at] = d; chosen[at] = index;
    }
    // Entries of chosen past the returned size are left untouched.
    return size;
  }
}

// Stand-in for the game's ZoneSystem: the world's 64 m zones. A zone is generated once and loaded
// as a heightmap tile while near the reference point; a loaded zone's time-to-live grows while it
// is away from the reference point and it unloads past m_zoneTTL. Also keeps the global keys and
// the placed location instances.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius = 20f;
        public float m_interiorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    /// <summary>One zone's entry in a zone search, so a zone is searched once.</summary>
    public readonly struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly int x, y;
        public SectorIndex(Vector2s zone) { x = zone.x; y = zone.y; }
        public bool Equals(SectorIndex other) { return x == other.x && y == other.y; }
        public override bool Equals(object obj) { return obj is SectorIndex other && Equals(other); }
        public override int GetHashCode() { return x * 397 ^ y; }
    }

    public const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_zoneSize = ZoneSize;
    public int m_activeArea = 2;
    public float m_zoneTTL = 4f;
    public GameObject m_terrainCompilerPrefab;
    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public bool m_started;

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { m_started = true; }

    /// <summary>Keeps zones around the reference point loaded and unloads the others after their TTL.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZNet.instance == null) return;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
                PokeLocalZone(new Vector2s(x, y));
        var unload = new List<Vector2s>();
        foreach (var pair in m_zones)
        {
            if (ZNetScene.InActiveArea(pair.Key, center)) continue;
            pair.Value.m_ttl += Time.deltaTime;
            if (pair.Value.m_ttl > m_zoneTTL) unload.Add(pair.Key);
        }
        foreach (Vector2s zone in unload) UnloadZone(zone);
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize),
            Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s zone) { return new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize); }

    public bool IsZoneGenerated(Vector2s zone) { return m_generatedZones.Contains(zone); }
    public bool IsZoneLoaded(Vector2s zone) { return m_zones.ContainsKey(zone); }
    public bool IsZoneLoaded(Vector3 point) { return IsZoneLoaded(GetZone(point)); }

    /// <summary>Loads the zone (generating it the first time) or keeps an already loaded one alive.</summary>
    public bool PokeLocalZone(Vector2s zone)
    {
        if (m_zones.TryGetValue(zone, out ZoneData loaded))
        {
            loaded.m_ttl = 0f;
            return true;
        }
        m_generatedZones.Add(zone);
        var root = new GameObject("Zone " + zone);
        root.transform.position = GetZonePos(zone);
        Heightmap map = root.AddComponent<Heightmap>();
        map.m_terrainCompilerPrefab = m_terrainCompilerPrefab;
        map.Generate();
        m_zones[zone] = new ZoneData { m_root = root };
        return true;
    }

    public void UnloadZone(Vector2s zone)
    {
        if (!m_zones.TryGetValue(zone, out ZoneData data)) return;
        m_zones.Remove(zone);
        if (data.m_root != null) Destroy(data.m_root);
    }

    /// <summary>The ground height under the point, or the point's own height off loaded terrain.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        Heightmap map = Heightmap.FindHeightmap(p);
        return map != null && map.GetWorldHeight(p, out float height) ? height : p.y;
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }
    public void SetGlobalKey(GlobalKeys key) { SetGlobalKey(key.ToString()); }
    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name.ToLowerInvariant()); }
    public void RemoveGlobalKey(GlobalKeys key) { RemoveGlobalKey(key.ToString()); }

    public Dictionary<Vector2s, LocationInstance>.ValueCollection GetLocationList() { return m_locationInstances.Values; }

    public void RegisterLocation(ZoneLocation location, Vector3 position, bool placed)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position, m_placed = placed };
    }
}

/// <summary>World-wide switches kept as ZoneSystem global keys.</summary>
public enum GlobalKeys
{
    NoBuildCost,
    DungeonBuild,
    WorldLevelLockedTools,
    NoCraftCost,
    PlayerDamage,
    EnemyDamage
}

// Stand-in for the game's ZNetScene: the prefab registry (by name and by name hash) and the live
// instance of each ZDO that has one. It creates instances for ZDOs near the reference point and
// destroys an object together with its ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        m_instances = new Dictionary<ZDO, ZNetView>();
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[GetPrefabHash(prefab)] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab != null) m_namedPrefabs[GetPrefabHash(prefab)] = prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Adds a prefab after Awake, as mods do.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[GetPrefabHash(prefab)] = prefab;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }
    public int GetPrefabHash(GameObject go) { return PrefabName(go.name).GetStableHashCode(); }

    /// <summary>An instance's name without the "(Clone)" suffix or a " (n)" counter.</summary>
    public static string PrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        int counter = name.IndexOf(" (", StringComparison.Ordinal);
        return counter >= 0 ? name.Substring(0, counter) : name;
    }

    public void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    public bool HaveInstance(ZDO zdo) { return m_instances.ContainsKey(zdo); }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    /// <summary>Instantiates the ZDO's prefab at its position; the new ZNetView takes this ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>Creates the instances still missing for the near ZDOs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects)
            if (!HaveInstance(zdo) && zdo.IsValid()) CreateObject(zdo);
    }

    /// <summary>
    /// Splits the ZDOs into those in the active area around the reference point and the rest,
    /// creates the near ones, and drops instances whose ZDO is gone.
    /// </summary>
    public void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        Vector3 reference = ZNet.instance.GetReferencePosition();
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            (InActiveArea(zdo.GetPosition(), reference) ? near : distant).Add(zdo);
        CreateObjects(near, distant);
        var gone = new List<ZDO>();
        foreach (var pair in m_instances)
            if (!pair.Key.IsValid() || pair.Value == null) gone.Add(pair.Key);
        foreach (ZDO zdo in gone)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view != null) { view.ResetZDO(); Destroy(view.gameObject); }
        }
    }

    /// <summary>Removes the object; an owned ZDO is destroyed with it.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() || !zdo.HasOwner()) ZDOMan.instance?.DestroyZDO(zdo);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>True once the zone holding the point is loaded.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        return ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point));
    }

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        return InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
    }
}

// Stand-in for the game's Plant: a sapling that, once its grow time has passed since planting
// (ZDOVars.s_plantTime), replaces itself with one of m_grownPrefabs, provided its status is
// Healthy (right biome, cultivated ground if needed, open sky, free space). Also Vine, the marker
// component on vine plants.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status
    {
        Healthy,
        NoSun,
        NoSpace,
        WrongBiome,
        NotCultivated,
        NoAttachPiece,
        TooHot,
        TooCold
    }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public bool m_needCultivatedGround;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public float m_attachDistance;
    public Heightmap.Biome m_biome;
    public ZNetView m_nview;
    public Status m_status;
    public static Collider[] s_colliders = new Collider[30];
    public static int m_spaceMask;
    public static int m_roofMask;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating("SUpdate", 10f, 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + (m_status == Status.Healthy ? " ( $piece_plant_healthy )" : " ( " + m_status + " )");
    }

    public string GetHoverName() { return m_name; }

    public Status GetStatus() { return m_status; }

    public double TimeSincePlanted()
    {
        long ticks = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        return (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds;
    }

    /// <summary>Owner side: refreshes the status and grows once healthy and old enough.</summary>
    public void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateHealth();
        if (m_status == Status.Healthy && TimeSincePlanted() > GetGrowTime()) Grow();
    }

    /// <summary>Seconds to grow: between m_growTime and m_growTimeMax, fixed per plant by its planting time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        long ticks = m_nview == null || m_nview.GetZDO() == null ? 0L : m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L);
        double share = new System.Random(ticks.GetHashCode()).NextDouble();
        return (float)(m_growTime + (m_growTimeMax - m_growTime) * share);
    }

    public void UpdateHealth()
    {
        Vector3 position = transform.position;
        Heightmap map = Heightmap.FindHeightmap(position);
        if (map == null) { m_status = Status.WrongBiome; return; }
        Heightmap.Biome biome = map.GetBiome(position, 0.02f, false);
        if (m_biome != Heightmap.Biome.None && (biome & m_biome) == 0) m_status = Status.WrongBiome;
        else if (m_needCultivatedGround && !map.IsCultivated(position)) m_status = Status.NotCultivated;
        else if (HaveRoof()) m_status = Status.NoSun;
        else if (!HaveGrowSpace()) m_status = Status.NoSpace;
        else m_status = Status.Healthy;
    }

    /// <summary>Whether anything solid lies straight above the plant.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof()
    {
        if (m_roofMask == 0) m_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        return Physics.Raycast(transform.position, Vector3.up, 100f, m_roofMask);
    }

    /// <summary>Whether no other plant stands within m_growRadius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveGrowSpace()
    {
        if (m_spaceMask == 0) m_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        int hits = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, s_colliders, m_spaceMask);
        for (int i = 0; i < hits; i++)
        {
            Plant other = s_colliders[i].GetComponent<Plant>();
            if (other != null && other != this) return false;
        }
        return true;
    }

    /// <summary>The nearest piece within m_attachDistance of p: its position and rotation, with an upward normal.</summary>
    public bool GetClosestAttachPosRot(Vector3 p, ref Vector3 pos, ref Quaternion rot, ref Vector3 normal)
    {
        float best = float.MaxValue;
        bool found = false;
        foreach (Collider collider in Physics.OverlapSphere(p, m_attachDistance))
        {
            Piece piece = collider.GetComponentInParent<Piece>();
            if (piece == null) continue;
            float distance = Vector3.Distance(p, piece.transform.position);
            if (distance >= best) continue;
            best = distance;
            pos = piece.transform.position;
            rot = piece.transform.rotation;
            normal = Vector3.up;
            found = true;
        }
        return found;
    }

    /// <summary>Replaces the plant with a randomly chosen grown prefab at a random scale; returns the new object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        grown.transform.localScale = new Vector3(scale, scale, scale);
        m_nview.Destroy();
        return grown;
    }
}

public class Vine : MonoBehaviour
{
    public BoxCollider m_supportCollider;
}

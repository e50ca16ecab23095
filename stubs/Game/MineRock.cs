// Stand-in for the game's MineRock and MineRock5: rocks broken apart hit area by hit area.
// MineRock keeps each area's health in its ZDO under "Health" + index; MineRock5 keeps all of them
// as one base64 package (count, then one float per area) in ZDOVars.s_health.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public Collider[] m_hitAreas;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>The full health of one hit area.</summary>
    public float GetHealth() { return m_health; }

    /// <summary>Hits the first area still standing; the rock is destroyed once every area is at zero.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int count = m_hitAreas != null ? m_hitAreas.Length : GetComponentsInChildren<Collider>().Length;
        bool standing = false;
        for (int i = 0; i < count; i++)
        {
            float health = zdo.GetFloat("Health" + i, GetHealth());
            if (!(health > 0f)) continue;
            if (hit != null)
            {
                health -= hit.GetTotalDamage();
                zdo.Set("Health" + i, health);
                hit = null;
            }
            standing |= health > 0f;
        }
        if (!standing) m_nview.Destroy();
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public ZNetView m_nview;

    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        LoadHealth();
    }

    /// <summary>Reads area healths from the ZDO; areas the stored package does not cover start full.</summary>
    public void LoadHealth()
    {
        string stored = m_nview == null || m_nview.GetZDO() == null ? "" : m_nview.GetZDO().GetString(ZDOVars.s_health, "");
        int loaded = 0;
        if (!string.IsNullOrEmpty(stored))
        {
            ZPackage package = new ZPackage(Convert.FromBase64String(stored));
            int count = package.ReadInt();
            for (; loaded < count && loaded < m_hitAreas.Count; loaded++) m_hitAreas[loaded].m_health = package.ReadSingle();
        }
        for (int i = loaded; i < m_hitAreas.Count; i++) m_hitAreas[i].m_health = m_health;
    }

    public void SaveHealth()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZPackage package = new ZPackage();
        package.Write(m_hitAreas.Count);
        foreach (HitArea area in m_hitAreas) package.Write(area.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, Convert.ToBase64String(package.GetArray()));
    }

    /// <summary>Hits the first area still standing; the rock is destroyed once every area is at zero.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        LoadHealth();
        HitArea target = m_hitAreas.Find(area => area.m_health > 0f);
        if (target != null) target.m_health -= hit.GetTotalDamage();
        SaveHealth();
        if (!m_hitAreas.Exists(area => area.m_health > 0f)) m_nview.Destroy();
    }
}

// Stand-in for the game's PrivateArea (ward): while enabled it denies others access inside m_radius,
// unless they are its creator or permitted. Every awake ward is listed in m_allAreas.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public ZNetView m_nview;
    public List<long> m_permitted = new List<long>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() { m_allAreas.Remove(this); }

    public bool IsEnabled()
    {
        return m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    public long GetCreator()
    {
        return m_nview == null || m_nview.GetZDO() == null ? 0L : m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public bool HaveLocalAccess()
    {
        long id = Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();
        return GetCreator() == id || m_permitted.Contains(id);
    }

    /// <summary>
    /// False when an enabled ward the local player has no access to covers the circle. With
    /// flash set the refusal would be shown; wardCheck limits the test to enabled wards.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        return true;
    }
}

// Stand-in for the game's Location: a placed point of interest (every awake one is in
// s_allLocations) that may forbid building within its radius.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;

    public void Awake() { s_allLocations.Add(this); }

    public void OnDestroy() { s_allLocations.Remove(this); }

    public float GetMaxRadius() { return Mathf.Max(m_exteriorRadius, m_interiorRadius); }

    /// <summary>Whether a circle of the given radius overlaps the no-build radius (flat, on X and Z).</summary>
    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        float reach = buildCheck && m_noBuildRadiusOverride > 0f ? m_noBuildRadiusOverride : GetMaxRadius();
        return Utils.DistanceXZ(transform.position, point) < reach + radius;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
            if (location != null && location.m_noBuild && location.IsInside(point, 0f, true)) return true;
        return false;
    }
}

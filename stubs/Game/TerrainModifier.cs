// Stand-in for the game's TerrainModifier: the older kind of terrain change that sits in the world
// as its own object (e.g. under a location) instead of being compiled into a tile.
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset
    }

    public static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public int m_sortOrder;
    public bool m_playerModifiction;
    public float m_levelOffset;
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;

    public void Awake() { s_instances.Add(this); }
    public void OnDestroy() { s_instances.Remove(this); }
    public static List<TerrainModifier> GetAllInstances() { return s_instances; }

    public float GetRadius()
    {
        float radius = 0f;
        if (m_level && m_levelRadius > radius) radius = m_levelRadius;
        if (m_smooth && m_smoothRadius > radius) radius = m_smoothRadius;
        if (m_paintCleared && m_paintRadius > radius) radius = m_paintRadius;
        return radius;
    }
}

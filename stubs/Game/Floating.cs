// Stand-in for the game's Floating: buoyancy for objects in water or tar. It tracks the liquid
// level under it (set by the liquid volume it sits in) and which liquid that is.
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar,
    All = 10
}

public class Floating : MonoBehaviour
{
    public LiquidType m_liquidType = LiquidType.Water;
    public float m_waterLevel = -10000f;

    /// <summary>Liquid levels per liquid kind, as the world's liquid volumes report them.</summary>
    public static float s_waterLevel = 30f;
    public static float s_tarLevel = -10000f;

    /// <summary>Whether the object sits below the surface of tar.</summary>
    public bool IsInTar()
    {
        return m_liquidType == LiquidType.Tar && m_waterLevel > transform.position.y;
    }

    /// <summary>The liquid surface height at a point, the higher of the kinds asked for.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Water) return s_waterLevel;
        if (type == LiquidType.Tar) return s_tarLevel;
        return Mathf.Max(s_waterLevel, s_tarLevel);
    }
}

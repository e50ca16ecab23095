// Stand-in for the game's destructible world objects: TreeBase (standing tree), TreeLog (felled
// log), Destructible (bushes, stumps, debris) and WearNTear (built pieces). Each keeps its health
// in its ZDO (ZDOVars.s_health, full when unset), loses a hit's total damage, and is destroyed
// at zero.
using UnityEngine;

public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit) { DestructibleHealth.Take(m_nview, m_health, hit); }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit) { DestructibleHealth.Take(m_nview, m_health, hit); }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit)
    {
        if (DestructibleHealth.Take(m_nview, m_health, hit) && m_spawnWhenDestroyed != null)
            UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public Heightmap.Biome m_requiredBiome;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit) { DestructibleHealth.Take(m_nview, m_health, hit); }
}

/// <summary>Shared health bookkeeping: the owner subtracts the hit and destroys the object at zero.</summary>
public static class DestructibleHealth
{
    /// <summary>Returns true when this hit destroyed the object.</summary>
    public static bool Take(ZNetView view, float full, HitData hit)
    {
        if (view == null || !view.IsValid() || !view.IsOwner()) return false;
        ZDO zdo = view.GetZDO();
        float left = zdo.GetFloat(ZDOVars.s_health, full) - hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, left);
        if (left > 0f) return false;
        view.Destroy();
        return true;
    }
}

// Stand-in for the game's session object and its small helpers: Game (world modifiers and the
// player's profile), Utils, EnvMan, EffectArea, SaveSystem, ZDOExtraData (a ZDO's saved data),
// the build station extension, and the light, sound and material components that ghosts strip.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    public static float m_staminaRate = 1f;
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier = 1f;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    /// <summary>The stand-in does not scale drops.</summary>
    public int ScaleDrops(GameObject item, int amount) { return amount; }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static string GetPrefabName(GameObject gameObject) { return ZNetScene.PrefabName(gameObject.name); }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_interiorBuildingOverride;

    public void Awake() { instance = this; }

    public bool CheckInteriorBuildingOverride() { return m_interiorBuildingOverride; }
}

/// <summary>A sphere that gives its kind to the points inside it (a teleport area, for one).</summary>
public class EffectArea : MonoBehaviour
{
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 5f;

    public void Awake() { s_allAreas.Add(this); }
    public void OnDestroy() { s_allAreas.Remove(this); }

    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius)
    {
        return s_allAreas.FirstOrDefault(area => area != null && (area.m_type & type) != 0 &&
            Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
    }
}

public enum SaveSystemSessionFlags { None = 0, ForceNoSave = 1 }

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_sessionFlags;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) { return (s_sessionFlags & flag) != 0; }
}

public static class ZDOExtraData
{
    /// <summary>The saved values of a ZDO, one list of key and value per type.</summary>
    public static void GetSaveData(ZDOID id, out List<KeyValuePair<int, float>> floats,
        out List<KeyValuePair<int, Vector3>> vecs, out List<KeyValuePair<int, Quaternion>> quats,
        out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays,
        out ZDOID connection)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id) ?? new ZDO(id, Vector3.zero);
        floats = zdo.m_floats.ToList(); vecs = zdo.m_vec3.ToList(); quats = zdo.m_quats.ToList();
        ints = zdo.m_ints.ToList(); longs = zdo.m_longs.ToList(); strings = zdo.m_strings.ToList();
        byteArrays = zdo.m_byteArrays.ToList();
        connection = ZDOID.None;
    }
}

public class StationExtension : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
public class LightLod : MonoBehaviour { }
public class ZSFX : MonoBehaviour { }
public class MaterialManNotifier : MonoBehaviour { }

public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetStableHashCode();
}

/// <summary>Per-object shader values: kept by object and property, no renderer behind them.</summary>
public class MaterialMan
{
    public static readonly MaterialMan instance = new MaterialMan();
    public readonly Dictionary<(GameObject, int), object> m_values = new Dictionary<(GameObject, int), object>();

    public void SetValue<T>(GameObject go, int nameID, T value, bool keep) { m_values[(go, nameID)] = value; }
    public void ResetValue(GameObject go, int nameID) { m_values.Remove((go, nameID)); }
}

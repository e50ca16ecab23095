// Stand-in for the game's EffectList: prefabs spawned together (sound, particles) at a point.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Create instantiates each enabled prefab at the given pose and parents only attached ones; this
/// stub ignores scale and variant, unlike the game.
/// </summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null) continue;
            GameObject go = Object.Instantiate(data.m_prefab, basePos, baseRot);
            if (data.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }

    public bool HasEffects()
    {
        foreach (EffectData data in m_effectPrefabs) if (data != null && data.m_enabled && data.m_prefab != null) return true;
        return false;
    }
}

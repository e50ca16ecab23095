// Stand-in for the game's ClutterSystem: the grass layer. There is no grass here; ResetGrass
// records the areas whose grass would be rebuilt.
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public readonly List<(Vector3 Center, float Radius)> m_resetAreas = new List<(Vector3, float)>();

    public void Awake() { instance = this; }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ResetGrass(Vector3 center, float radius) { m_resetAreas.Add((center, radius)); }
}

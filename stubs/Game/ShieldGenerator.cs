// Stand-in for the game's ShieldGenerator: a dome of m_radius around the generator while it has
// fuel. Every awake generator is listed in m_instances.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public static List<ShieldGenerator> m_instances = new List<ShieldGenerator>();
    public float m_radius = 20f;
    public float m_fuel = 1f;

    public void Awake() { m_instances.Add(this); }

    public void OnDestroy() { m_instances.Remove(this); }

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator shield in m_instances)
            if (shield != null && shield.m_fuel > 0f && Vector3.Distance(shield.transform.position, point) < shield.m_radius)
                return true;
        return false;
    }
}

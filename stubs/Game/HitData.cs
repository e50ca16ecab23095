// Stand-in for the game's HitData: one hit (where, which way, by whom, how hard, with which tool
// tier), with its DamageTypes.
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_toolTier;
    public byte m_itemWorldLevel;
    public ZDOID m_attacker;

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;

        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe; }
    }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}

// Stand-in for the game's Beehive: collects honey over time (one unit per m_secPerUnit, up to
// m_maxHoney) and hands it out as m_honeyItem drops when extracted.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Honey is read from the ZDO level. Interact sends RPC_Extract, which the owner answers by
/// spawning one stack and resetting to zero. No code here ever raises that level, unlike the game,
/// where honey accrues over time.
/// </summary>
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public Transform m_spawnPoint;
    public EffectList m_extractEffect = new EffectList();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + " ( " + m_honeyItem?.m_itemData.m_shared.m_name + " x " + GetHoneyLevel() + " )"
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract";
    }

    public string GetHoverName() { return m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || GetHoneyLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    /// <summary>Owner side: spawns every stored unit of honey as one stack and empties the hive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0 || m_honeyItem == null) return;
        Vector3 position = (m_spawnPoint != null ? m_spawnPoint.position : transform.position) + Vector3.up * 0.25f;
        ItemDrop honey = UnityEngine.Object.Instantiate(m_honeyItem, position, Quaternion.identity);
        honey.SetStack(level);
        m_extractEffect.Create(position, Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    public int GetHoneyLevel()
    {
        return m_nview == null || m_nview.GetZDO() == null ? 0 : m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);
    }
}

// Stand-in for the game's Pickable: a harvestable world object that drops its item once and
// regrows after m_respawnTimeMinutes; SetPicked removes one with no respawn time and nothing to
// hide. Picked state and picked time live in the object's ZDO; one loaded picked from it stays.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;
    public string m_overrideName = "";
    public bool m_tarPreventsPicking;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public ZNetView m_nview;
    public bool m_picked;
    public int m_enabled = 1;
    public bool m_defaultEnabled = true;

    /// <summary>1 when the pickable is switched on, 0 when not.</summary>
    public int GetEnabled => m_enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!m_picked);
        if (m_respawnTimeMinutes > 0f) InvokeRepeating("UpdateRespawn", 1f, 60f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_picked) return "";
        return GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || !CanBePicked()) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBePicked()
    {
        return m_enabled != 0 && !m_picked && m_itemPrefab != null;
    }

    public bool GetPicked() { return m_picked; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        m_pickEffector.Create(transform.position, Quaternion.identity);
        int amount = m_dontScale || Game.instance == null ? m_amount : Math.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount));
        int total = amount + bonus;
        for (int i = 0; i < total; i++) Drop(m_itemPrefab, i, 1);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    void Remove() { if (m_nview != null) m_nview.Destroy(); }

    public void RPC_SetPicked(long sender, bool picked) { SetPicked(picked); }

    /// <summary>Spawns one stack of the prefab above the pickable, each offset a little higher.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop(GameObject prefab, int offset, int stack)
    {
        Vector3 position = transform.position + Vector3.up * (m_spawnOffset + 0.1f * offset);
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        ItemDrop drop = spawned.GetComponent<ItemDrop>();
        if (drop != null) drop.SetStack(stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_picked, picked);
        if (picked) zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        // One that neither regrows nor hides is taken away after this frame, as the engine destroys.
        if (picked && !(m_respawnTimeMinutes > 0f) && m_hideWhenPicked == null) Invoke(nameof(Remove), 0f);
    }

    /// <summary>True once the picked time lies m_respawnTimeMinutes or more in the past.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldRespawn()
    {
        if (!(m_respawnTimeMinutes > 0f)) return false;
        long ticks = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        return (ZNet.instance.GetTime() - new DateTime(ticks)).TotalMinutes >= m_respawnTimeMinutes;
    }

    public void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked) return;
        if (ShouldRespawn()) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }
}

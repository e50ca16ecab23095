// Stand-in for the game's Character and Humanoid: a living body in the world (list of all, health,
// stamina-free basics) and one that carries an inventory and holds items in its hands.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static List<Character> s_characters = new List<Character>();
    // Points above this height count as inside (interiors sit high above the world).
    public static float s_interiorHeight = 3000f;
    public float m_health = 100f;
    public bool m_teleporting;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    public virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public static bool InInterior(Vector3 point) { return point.y > s_interiorHeight; }

    public bool InInterior() { return InInterior(transform.position); }

    public bool IsDead() { return m_health <= 0f; }

    public bool IsTeleporting() { return m_teleporting; }

    public CapsuleCollider GetCollider() { return GetComponent<CapsuleCollider>(); }

    public Heightmap.Biome GetCurrentBiome()
    {
        Heightmap map = Heightmap.FindHeightmap(transform.position);
        return map == null ? Heightmap.Biome.None : map.GetBiome(transform.position, 0.02f, false);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() { return m_inventory; }

    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }

    // Puts the item in the right hand; it must be in the inventory. Its prefab's hash goes into the ZDO.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        if (m_nview != null && m_nview.GetZDO() != null && item.m_dropPrefab != null)
            m_nview.GetZDO().Set(ZDOVars.s_rightItem, item.m_dropPrefab.name.GetStableHashCode());
        return true;
    }

    // Moves the whole drop into the inventory and removes it from the world.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go); else Object.Destroy(go);
        return true;
    }

    // Takes amount of the item out of the inventory and drops it in front of the body.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        inventory = inventory ?? m_inventory;
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (item == m_rightItem && amount == item.m_stack) { m_rightItem = null; item.m_equipped = false; }
        ItemDrop.ItemData dropped = item.Clone();
        if (!inventory.RemoveItem(item, amount)) return false;
        if (dropped.m_dropPrefab != null)
            ItemDrop.DropItem(dropped, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }
}

// Stand-in for the game's ItemDrop: an item lying in the world (m_itemData), with the nested
// ItemData (one stack of an item) and SharedData (what every stack of that item shares).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public float m_spawnTime;
    public ZNetView m_nview;

    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo,
            Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }

        /// <summary>A copy of this stack with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() { return m_shared.m_weight * m_stack; }

        public float GetMaxDurability() { return GetMaxDurability(m_quality); }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // The item drops as its own prefab again, not as this copy.
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        m_itemData.m_dropPrefab = prefab != null ? prefab : gameObject;
        if (m_nview != null && m_nview.GetZDO() != null) Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        AutoStackItems();
    }

    /// <summary>Merges nearby drops of the same item into this one, up to the max stack size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize)
            return;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, 4f))
        {
            ItemDrop other = collider.GetComponent<ItemDrop>();
            if (other == null || other == this || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name ||
                other.m_itemData.m_quality != m_itemData.m_quality || other.m_nview == null ||
                !other.m_nview.IsValid() || !other.m_nview.IsOwner()) continue;
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (room <= 0) break;
            int moved = Math.Min(room, other.m_itemData.m_stack);
            SetStack(m_itemData.m_stack + moved);
            other.SetStack(other.m_itemData.m_stack - moved);
            if (other.m_itemData.m_stack <= 0) other.m_nview.Destroy();
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Math.Max(0, stack);
        Save();
    }

    public string GetHoverText() { return m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : ""); }

    public string GetHoverName() { return m_itemData.m_shared.m_name; }

    /// <summary>
    /// Interacting with a drop in this stub always returns false and never picks the drop up,
    /// unlike the game, where interacting with an item drop picks it up.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) { return false; }

    public bool UseItem(Humanoid user, ItemData item) { return false; }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_nview.IsOwner();
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public bool IsPiece() { return GetComponent<Piece>() != null; }

    public bool InTar()
    {
        Floating floating = GetComponent<Floating>();
        return floating != null && floating.IsInTar();
    }

    /// <summary>Writes the stack's changing values into the ZDO.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    /// <summary>Reads the values Save wrote; missing keys keep the current values.</summary>
    public void Load()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    /// <summary>Spawns amount of item's prefab at pos, carrying a copy of the item's data.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject spawned = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = spawned.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

// Stand-in for the game's Attack: the attack settings an item carries; only its stamina cost is read.
public class Attack
{
    public float m_attackStamina = 20f;
}

// Stand-in for the game's Inventory: a width x height grid of item stacks (m_inventory), with
// stacking, counting, removal and moves between inventories.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public int m_changes;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() { return m_width; }

    public int GetHeight() { return m_height; }

    /// <summary>The live list of stacks; changing it changes the inventory.</summary>
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool HaveEmptySlot() { return m_inventory.Count < m_width * m_height; }

    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    /// <summary>Whether stacks of this item fill from the top row.</summary>
    public bool TopFirst(ItemDrop.ItemData item)
    {
        return item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material &&
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable;
    }

    /// <summary>The first free cell, scanning rows top-down or bottom-up; (-1, -1) when full.</summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Room for the stack: free space on matching stacks plus empty cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (Stacks(other, item)) room += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
        return room >= stack;
    }

    /// <summary>Adds the stack, topping up matching stacks first; false when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left == 0) break;
            if (!Stacks(other, item)) continue;
            int moved = Math.Min(left, Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack));
            other.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_gridPos = FindEmptySlot(TopFirst(item));
            placed.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            left -= placed.m_stack;
            m_inventory.Add(placed);
        }
        Changed();
        return true;
    }

    /// <summary>Puts the stack into a given cell, merging with a matching stack already there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (Stacks(there, item) && there.m_stack + amount <= there.m_shared.m_maxStackSize)
            there.m_stack += amount;
        else return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes amount off the stack, removing it when nothing is left.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes amount of the named item, from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> matches = m_inventory.FindAll(item => Matches(item, name, itemQuality, worldLevelBased));
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, -1, matchWorldLevel)) return true;
        return false;
    }

    /// <summary>Whether any stack a requirement list would take from was spawned by cheating.</summary>
    public bool ItemCheated(Piece.Requirement[] resources, int qualityLevel, bool matchWorldLevel)
    {
        foreach (Piece.Requirement requirement in resources)
        {
            if (requirement.m_resItem == null) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            foreach (ItemDrop.ItemData item in m_inventory)
                if (item.m_cheated && Matches(item, name, qualityLevel, matchWorldLevel)) return true;
        }
        return false;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Moves every stack that fits out of fromInventory into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
            if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed();
    }

    /// <summary>Moves only items this inventory already holds a stack of; returns how many moved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (!m_inventory.Exists(other => Stacks(other, item)) || !AddItem(item)) continue;
            fromInventory.RemoveItem(item);
            moved += item.m_stack;
        }
        return moved;
    }

    /// <summary>Counts a change and tells the listener.</summary>
    public void Changed(bool sortItems = false, bool quiet = false)
    {
        m_changes++;
        if (!quiet) m_onChanged?.Invoke();
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality &&
            a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
            (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
    }
}

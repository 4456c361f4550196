// Stand-in for the game's item grid (Inventory, Vector2i): stacks that merge, cells that fill top-left first, weights, and the package form a chest keeps in its ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Vector2i is a grid cell with value equality; Inventory holds ItemData entries, each placed at
/// its own m_gridPos in a width by height grid. The AddItem overloads first fill matching stacks,
/// then take an empty cell, and GetItemAt and FindEmptySlot search the list to find cells. Every
/// change goes through Changed, which sums the weight again and calls m_onChanged. Save writes a
/// version and then each item's fields in a fixed order, and Load reads them back in that same
/// order, rebuilding each item from its prefab.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Inventory
{
    private const int Version = 1;
    public Action m_onChanged;
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;
    private float m_totalWeight;

    /// <summary>
    /// The bkg sprite is ignored here, unlike the game's Inventory, which keeps it as the grid's
    /// background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    // Weight and listeners follow every change; the game's own methods call this, and so may anyone who edited items in place.
    public void Changed()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
        m_onChanged?.Invoke();
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    private static bool TopFirst(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs
            || t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Utility || t == ItemDrop.ItemData.ItemType.Trinket
            || t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Tool
            || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Ammo;
    }

    // Gear goes to the top row first; everything else from the second row, wrapping round to the top.
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst || m_height == 1 ? i : (i + 1) % m_height;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int room = 0;
        foreach (ItemDrop.ItemData have in m_inventory)
            if (have.m_shared.m_name == item.m_shared.m_name && have.m_quality == item.m_quality && have.m_worldLevel == item.m_worldLevel)
                room += Mathf.Max(0, have.m_shared.m_maxStackSize - have.m_stack);
        return room + GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    // Tops up matching stacks first, then puts what is left in one empty cell; false when some of it found no room.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        bool all = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            ItemDrop.ItemData stack;
            while (item.m_stack > 0 && (stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null)
            {
                int n = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += n;
                item.m_stack -= n;
            }
        }
        if (item.m_stack > 0)
        {
            Vector2i cell = FindEmptySlot(TopFirst(item));
            if (cell.x >= 0)
            {
                item.m_gridPos = cell;
                m_inventory.Add(item);
            }
            else all = false;
        }
        Changed();
        return all;
    }

    // Into one given cell: empty, or a stack of the same item with room. True when all of amount went in.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        bool all;
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality) return false;
            int n = Mathf.Min(there.m_shared.m_maxStackSize - there.m_stack, amount);
            there.m_stack += n;
            all = n == amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            all = true;
        }
        Changed();
        return all;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    // By prefab name, as crafting makes things.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    // Takes amount of item out of fromInventory into the cell (x, y) here; the source stack shrinks by what moved.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || fromInventory == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        int moved;
        if (there == null)
        {
            // Within one inventory a whole stack just changes cell; from another, a copy lands here and the source empties.
            if (amount == item.m_stack && fromInventory == this)
            {
                fromInventory.m_inventory.Remove(item);
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
                if (fromInventory != this) fromInventory.Changed();
                Changed();
                return true;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
            moved = amount;
        }
        else
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality) return false;
            moved = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (moved <= 0) return false;
            there.m_stack += moved;
        }
        item.m_stack -= moved;
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        if (fromInventory != this) fromInventory.Changed();
        Changed();
        return moved == amount;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool ContainsItemByName(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                n += item.m_stack;
        return n;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    // Takes amount by name from the matching stacks in list order.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)
                || (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)) continue;
            int n = Mathf.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
        }
        m_inventory.RemoveAll(i => i.m_stack <= 0);
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        var saved = m_inventory.FindAll(i => i.m_dropPrefab != null);
        pkg.Write(saved.Count);
        foreach (ItemDrop.ItemData item in saved)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_cheated);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        if (pkg.Size() > 0)
        {
            // The version is read and thrown away, so only the layout Save writes can be read
            // back; the game's Inventory.Load checks this version to read older save layouts.
            pkg.ReadInt();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                int stack = pkg.ReadInt();
                float durability = pkg.ReadSingle();
                Vector2i pos = pkg.ReadVector2i();
                bool equipped = pkg.ReadBool();
                int quality = pkg.ReadInt();
                int variant = pkg.ReadInt();
                long crafterID = pkg.ReadLong();
                string crafterName = pkg.ReadString();
                var data = new Dictionary<string, string>();
                for (int n = pkg.ReadInt(); n > 0; n--) data[pkg.ReadString()] = pkg.ReadString();
                int worldLevel = pkg.ReadInt();
                bool pickedUp = pkg.ReadBool();
                bool cheated = pkg.ReadBool();
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Debug.LogWarning("inventory " + m_name + ": no item prefab " + name + ", left out");
                    continue;
                }
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = stack;
                item.m_durability = durability;
                item.m_gridPos = pos;
                item.m_equipped = equipped;
                item.m_quality = quality;
                item.m_variant = variant;
                item.m_crafterID = crafterID;
                item.m_crafterName = crafterName;
                item.m_customData = data;
                item.m_worldLevel = worldLevel;
                item.m_pickedUp = pickedUp;
                item.m_cheated = cheated;
                m_inventory.Add(item);
            }
        }
        Changed();
    }
}

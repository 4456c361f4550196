// Stand-in for the game's items (ItemDrop with ItemData and SharedData, ObjectDB, Recipe): item data, drops on the ground kept in their ZDO, the item and recipe registry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// ItemData is one stack of an item: its per-stack values, plus a SharedData that all copies of the
/// same kind share. ItemDrop is that stack lying in the world, and it keeps those values in its ZDO
/// through SaveToZDO and LoadFromZDO. It reloads only when the ZDO's data revision changes, and the
/// owner merges nearby matching drops into itself once. ObjectDB looks up item prefabs by the
/// stable hash of their name, and it finds recipes by item name.
/// </summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_scaleByQuality;
            public float m_food;
            public float m_foodBurnTime;
            public PieceTable m_buildPieces;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_pickedUp;
        public bool m_cheated;
        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;

        // A copy that shares the item's kind (SharedData) and owns its own custom data.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
        public int GetSpaceLeftInStack() => m_shared.m_maxStackSize - m_stack;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max); }
        public Vector3 GetScale(float quality) { float s = 1f + (quality - 1f) * m_shared.m_scaleByQuality; return new Vector3(s, s, s); }
        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch || t == ItemType.Attach_Atgeir;
        }

        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return IsWeapon() || t == ItemType.Tool || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs
                || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Utility || t == ItemType.Trinket || t == ItemType.Hands;
        }

        // The lines the game shows in an item's tooltip, as localization tokens.
        public string GetTooltip(int stackOverride = -1)
        {
            var sb = new StringBuilder(m_shared.m_description);
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            sb.Append("\n");
            if (!string.IsNullOrEmpty(m_crafterName)) sb.Append("\n$item_crafter: <color=orange>").Append(m_crafterName).Append("</color>");
            if (m_shared.m_maxStackSize > 1) sb.Append("\n$item_stack: <color=orange>").Append(stack).Append("/").Append(m_shared.m_maxStackSize).Append("</color>");
            if (m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: <color=orange>").Append(m_quality).Append("</color>");
            if (m_shared.m_useDurability)
                sb.Append("\n$item_durability: <color=orange>").Append(Mathf.CeilToInt(GetDurabilityPercentage() * 100f)).Append("%</color>");
            if (m_shared.m_food > 0f)
                sb.Append("\n$item_food_health: <color=orange>").Append(m_shared.m_food).Append("</color>\n$item_food_duration: <color=orange>")
                    .Append(Mathf.RoundToInt(m_shared.m_foodBurnTime)).Append("s</color>");
            sb.Append("\n$item_weight: <color=orange>").Append((m_shared.m_weight * stack).ToString("0.0")).Append("</color>");
            return sb.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private uint m_loadedRevision = uint.MaxValue;
    [NonSerialized] private bool m_haveAutoStacked;
    [NonSerialized] private float m_slowTimer = 1f;
    private static readonly Collider[] s_neighbours = new Collider[256];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The drop remembers which prefab it was made from, for saving and for picking it up.
        string prefabName = Utils.GetPrefabName(gameObject);
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
        m_itemData.m_dropPrefab = prefab;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RPC_RequestOwn", RPC_RequestOwn);
        ZDO zdo = m_nview.GetZDO();
        // A new drop writes what it holds; one made again from its ZDO reads it.
        if (m_nview.IsOwner() && !zdo.GetInt(ZDOVars.s_stack, out int _)) Save();
        else Load();
    }

    private void Update()
    {
        if (m_nview == null || (m_slowTimer -= Time.deltaTime) > 0f) return;
        m_slowTimer = 1f;
        SlowUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (!m_nview.IsValid()) return;
        Load();
        if (m_nview.IsOwner()) AutoStackItems();
    }

    // Once after landing, stacks of the same item lying close by are poured into this one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize || m_haveAutoStacked) return;
        m_haveAutoStacked = true;
        int count = Physics.OverlapSphereNonAlloc(transform.position, 4f, s_neighbours, LayerMask.GetMask("item"));
        bool changed = false;
        for (int i = 0; i < count; i++)
        {
            ItemDrop other = s_neighbours[i].GetComponent<ItemDrop>();
            if (other == null || other == this || other.m_nview == null || !other.m_nview.IsValid() || !other.m_nview.IsOwner()) continue;
            ItemData data = other.m_itemData;
            if (data.m_shared.m_name != m_itemData.m_shared.m_name || data.m_quality != m_itemData.m_quality
                || data.m_worldLevel != m_itemData.m_worldLevel || data.m_customData.Count > 0 || m_itemData.m_customData.Count > 0) continue;
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (room <= 0) break;
            other.Load();
            int n = Mathf.Min(room, data.m_stack);
            if (n <= 0) continue;
            m_itemData.m_stack += n;
            data.m_stack -= n;
            changed = true;
            if (data.m_stack <= 0) other.m_nview.Destroy();
            else other.Save();
        }
        if (changed) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO());
        m_loadedRevision = m_nview.GetZDO().DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_loadedRevision) return;
        m_loadedRevision = zdo.DataRevision;
        LoadFromZDO(m_itemData, zdo);
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_durability, item.m_durability);
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        zdo.Set(ZDOVars.s_variant, item.m_variant);
        zdo.Set(ZDOVars.s_crafterID, item.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, item.m_crafterName ?? "");
        zdo.Set(ZDOVars.s_worldLevel, item.m_worldLevel);
        zdo.Set(ZDOVars.s_pickedUp, item.m_pickedUp);
        zdo.Set(ZDOVars.s_cheated, item.m_cheated);
        zdo.Set(ZDOVars.s_dataCount, item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in item.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i++, kv.Value ?? "");
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat(ZDOVars.s_durability, item.m_durability);
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        item.m_quality = zdo.GetInt(ZDOVars.s_quality, item.m_quality);
        item.m_variant = zdo.GetInt(ZDOVars.s_variant, item.m_variant);
        item.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, item.m_crafterID);
        item.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, item.m_crafterName);
        item.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool(ZDOVars.s_pickedUp, item.m_pickedUp);
        item.m_cheated = zdo.GetBool(ZDOVars.s_cheated, item.m_cheated);
        int count = zdo.GetInt(ZDOVars.s_dataCount, 0);
        item.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    // Every drop the world makes passes through here once it holds what it should: it takes the world's level and is saved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        if (item == null) return;
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        item.m_itemData.m_cheated |= cheated;
        item.Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("RPC_RequestOwn", ZNet.GetUID());
    }

    private void RPC_RequestOwn(long sender, long uid)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }

    public bool CanPickup() => m_nview != null && m_nview.IsValid();

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        Load();
        return user.Pickup(gameObject);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;
    public static ObjectDB instance => s_instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    [NonSerialized] private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        s_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    // Indexes the item prefabs and tells each item which prefab it drops as.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
        {
            if (go == null) continue;
            m_itemByHash[go.name.GetStableHashCode()] = go;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = go;
        }
    }

    public GameObject GetItemPrefab(int hash)
    {
        // On a miss, this stub rebuilds the index and looks again, unlike the game's ObjectDB,
        // which only looks up the hash.
        if (!m_itemByHash.TryGetValue(hash, out GameObject go) || go == null || go.name.GetStableHashCode() != hash)
        {
            // Items added to m_items after waking are picked up here.
            UpdateRegisters();
            m_itemByHash.TryGetValue(hash, out go);
        }
        return go;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

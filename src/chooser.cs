using System.Collections.Generic;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// The item categories a chest can be given as its role.
    /// </summary>
    internal static class Categories
    {
        /// <summary>
        /// Stored roles outside 1 to Count - 1 read back as Category.Any.
        /// </summary>
        public const int Count = 9;

        public static string Shown(Category c)
        {
            // The text key comes from the member name, e.g. Category.Food gives
            // "quavevio_category_food". Renaming a member changes the key.
            return Txt.T("quavevio_category_" + c.ToString().ToLowerInvariant());
        }

        public static Category Of(ItemDrop.ItemData item)
        {
            // A null item or one without shared data counts as Misc.
            if (item == null || item.m_shared == null) return Category.Misc;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                    return Category.Materials;
                case ItemDrop.ItemData.ItemType.Consumable:
                // Fish are grouped with food.
                case ItemDrop.ItemData.ItemType.Fish:
                    return Category.Food;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                // Torches count as weapons.
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Category.Weapons;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                // Utility items and trinkets count as armor.
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Category.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Ammo;
                case ItemDrop.ItemData.ItemType.Tool:
                    return Category.Tools;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return Category.Trophies;
                // Any item type not named above falls to Misc.
                default:
                    return Category.Misc;
            }
        }
    }

    /// <summary>
    /// The role a chest has been given, as a number on the chest itself.
    ///
    /// Zero is unset and every chest is exactly as it was before there was such a thing.
    /// </summary>
    internal static class Role
    {
        public const string Key = "quavevio_role";

        public static Category Get(Container c)
        {
            ZDO zdo = Writeback.Zdo(c);
            int v = zdo != null ? zdo.GetInt(Key, 0) : 0;
            // Values at or above Count read as unset, as zero does.
            if (v <= 0 || v >= Categories.Count) return Category.Any;
            return (Category)v;
        }

        public static void Set(Container c, Category role, System.Action then = null)
        {
            // Clamped before storing, e.g. a role cast from 12 is stored as 8, and a negative one
            // as 0.
            int next = UnityEngine.Mathf.Clamp((int)role, 0, Categories.Count - 1);
            Handoff.Flag(c, zdo => zdo.Set(Key, next), then);
        }

        /// <summary>
        /// How much an item wants to be in this chest: 2 for a chest of its category or
        /// one that decides for itself what goes into it, 1 for a plain chest, 0 for a
        /// chest of another category.
        /// </summary>
        public static int Affinity(Container c, ItemDrop.ItemData item)
        {
            Category role = Get(c);

            if (role == Category.Any)
            {
                // A chest that decides for itself what goes into it ranks with one given
                // the item's category.
                return Picky.Is(c) ? 2 : 1;
            }
            // An item of another category scores 0 here.
            if (role != Categories.Of(item)) return 0;

            // Above a plain chest, which is what puts an item of the category into it
            // rather than into another chest that is simply not full.
            return 2;
        }

    }

    /// <summary>
    /// Whether a chest decides for itself what goes into it.
    ///
    /// Decided by asking the chest whether it takes a few ordinary items, and remembered
    /// per chest once answered.
    /// </summary>
    internal static class Picky
    {
        public static bool Is(Container c)
        {
            if (c == null) return false;

            // Keyed by instance ID and never cleared, so a rebuilt chest is asked again and the
            // old entry stays.
            int id = c.GetInstanceID();
            bool known;
            if (Known.TryGetValue(id, out known)) return known;

            Inventory inv = c.GetInventory();
            // A full chest cannot be probed. It answers false without being remembered, so it is
            // asked again once it has room.
            if (inv == null || inv.GetEmptySlots() == 0) return false;

            // Asked for each of a few different kinds of item; any one of them refused
            // makes the chest picky.
            List<ItemDrop.ItemData> probes = ProbeItems();
            // With no probe items yet the answer is false and not remembered.
            if (probes.Count == 0) return false;

            bool picky = false;
            foreach (ItemDrop.ItemData probe in probes)
            {
                // A single refusal is enough. The rest are not asked.
                if (inv.CanAddItem(probe, 1)) continue;
                picky = true;
                break;
            }

            Known[id] = picky;
            return picky;
        }

        private static List<ItemDrop.ItemData> _probes;

        private static readonly string[] Probes = { "Wood", "Stone", "CopperOre", "RawMeat",
                                                    "ArrowWood", "Coins" };

        private static readonly Dictionary<int, bool> Known = new Dictionary<int, bool>();

        private static List<ItemDrop.ItemData> ProbeItems()
        {
            // Kept only when non-empty, so a call before the item table is loaded builds the list
            // again next time.
            if (_probes != null) return _probes;

            List<ItemDrop.ItemData> made = new List<ItemDrop.ItemData>();
            if (ObjectDB.instance == null) return made;

            // Taken from the game's own table rather than made out of nothing, because
            // an item missing a field goes wrong somewhere else. The list is kept only
            // once something was found in it.
            foreach (string name in Probes)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Names the table does not know are skipped. The others still serve.
                if (drop == null) continue;

                // A single one, with the prefab it came from.
                ItemDrop.ItemData probe = drop.m_itemData.Clone();
                probe.m_dropPrefab = prefab;
                probe.m_stack = 1;
                made.Add(probe);
            }

            if (made.Count > 0) _probes = made;
            return made;
        }
    }
}

// Stand-in for the game's characters (Character, Humanoid, Player): health in the ZDO, falling with fall damage, pushback, the bag, gear, food, known things, building and paying for recipes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    private const float Gravity = 20f;
    public string m_name = "";
    public float m_health = 100f;
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] private Vector3 m_velocity;
    [NonSerialized] private float m_maxAirAltitude = -10000f;
    [NonSerialized] private bool m_groundContact;
    [NonSerialized] private float m_staggerUntil;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && !m_nview.GetZDO().GetFloat(ZDOVars.s_health, out float _)) SetHealth(GetMaxHealth());
    }

    // The body moves under pushes and gravity over the ground, then lands.
    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        Vector3 p = transform.position;
        float ground = ZoneSystem.Ground(p);
        if (p.y > ground + 0.001f || m_velocity.sqrMagnitude > 0f)
        {
            m_velocity.y -= Gravity * dt;
            p += m_velocity * dt;
            if (p.y <= ground)
            {
                p.y = ground;
                m_velocity = Vector3.zero;
            }
            transform.position = p;
        }
        UpdateGroundContact(dt);
    }

    // The highest point since leaving the ground decides the fall damage on landing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        float y = transform.position.y;
        bool onGround = y <= ZoneSystem.Ground(transform.position) + 0.001f && m_velocity.y <= 0f;
        if (!onGround)
        {
            m_groundContact = false;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        if (!m_groundContact)
        {
            float fall = m_maxAirAltitude - y;
            if (fall > 4f) SetHealth(GetHealth() - (fall - 4f) * 8f);
        }
        m_groundContact = true;
        m_maxAirAltitude = y;
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public virtual float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : 0f;

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public void ApplyPushback(Vector3 dir, float force)
    {
        // The push becomes a speed, lighter for a heavier body (the game's characters weigh about this).
        m_velocity += dir * (force / 20f);
    }

    /// <summary>
    /// This stub only records a time, and no shown code reads it. The game's Stagger also plays the
    /// stagger animation and interrupts what the character is doing.
    /// </summary>
    public void Stagger(Vector3 forceDirection) => m_staggerUntil = Time.time + 1f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false) { }
}

public class Humanoid : Character
{
    [NonSerialized] protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] private readonly Dictionary<string, ItemDrop.ItemData> m_gear = new Dictionary<string, ItemDrop.ItemData>();

    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged += OnInventoryChanged;
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;

    protected virtual void OnInventoryChanged()
    {
        // Gear that left the bag is no longer worn.
        foreach (string slot in new List<string>(m_gear.Keys))
            if (!m_inventory.ContainsItem(m_gear[slot])) { m_gear[slot].m_equipped = false; m_gear.Remove(slot); }
    }

    // Where an item is worn; both hands for two-handed ones.
    private static string Slot(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Bow: return "left";
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Attach_Atgeir: return "both";
            case ItemDrop.ItemData.ItemType.Helmet: return "head";
            case ItemDrop.ItemData.ItemType.Chest: return "chest";
            case ItemDrop.ItemData.ItemType.Legs: return "legs";
            case ItemDrop.ItemData.ItemType.Shoulder: return "shoulder";
            case ItemDrop.ItemData.ItemType.Utility: return "utility";
            case ItemDrop.ItemData.ItemType.Trinket: return "trinket";
            case ItemDrop.ItemData.ItemType.Ammo: return "ammo";
            case ItemDrop.ItemData.ItemType.Hands: return "hands";
            default: return "right";
        }
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_gear.ContainsValue(item);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        string slot = Slot(item);
        var freed = slot == "both" ? new[] { "both", "left", "right" } : slot == "left" || slot == "right" ? new[] { slot, "both" } : new[] { slot };
        foreach (string s in freed)
            if (m_gear.TryGetValue(s, out ItemDrop.ItemData old)) UnequipItem(old, false);
        m_gear[slot] = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        foreach (string slot in new List<string>(m_gear.Keys))
            if (m_gear[slot] == item) m_gear.Remove(slot);
        item.m_equipped = false;
    }

    public void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public virtual bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return false;
        if (item.IsEquipable())
        {
            ToggleEquipped(item);
            return true;
        }
        return false;
    }

    // Picks a drop up into the bag; the drop is gone for everyone once it is in.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup()) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null || !m_inventory.CanAddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        int stack = item.m_stack;
        item.m_pickedUp = true;
        m_inventory.AddItem(item);
        ZNetScene.instance.Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stack, item.GetIcon());
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
    }

    private const float BaseHealth = 25f;
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_noPlacementCost;
    [NonSerialized] private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized] private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    [NonSerialized] private readonly List<Food> m_foods = new List<Food>();

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        // The stand-in's only player is the local one unless the host says otherwise.
        if (m_localPlayer == null) m_localPlayer = this;
        if (m_nview != null && m_nview.IsOwner() && GetPlayerID() == 0L) SetPlayerID(Utils.GenerateUID(), string.IsNullOrEmpty(m_name) ? "Player" : m_name);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFront);
    }

    public bool NoCostCheat() => m_noPlacementCost;

    // ---- what the player knows: every material held once, and every recipe whose materials are all known.

    protected override void OnInventoryChanged()
    {
        base.OnInventoryChanged();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddKnownItem(item);
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_knownMaterial.Add(item.m_shared.m_name)) return;
        if (this == m_localPlayer) Message(MessageHud.MessageType.TopLeft, "$msg_newitem " + item.m_shared.m_name, 0, item.GetIcon());
        UpdateKnownRecipesList();
    }

    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || recipe.m_item == null || !recipe.m_enabled || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) continue;
            if (HaveRequirementItems(recipe, true, 1, 1)) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        }
    }

    public bool IsMaterialKnown(string sharedItemName) => m_knownMaterial.Contains(sharedItemName);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    // ---- building and crafting

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (piece.m_craftingStation != null && mode == RequirementMode.CanBuild
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(name)
                : mode == RequirementMode.CanAlmostBuild ? !m_inventory.ContainsItemByName(name)
                : m_inventory.CountItems(name) < req.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        if (piece == null) return false;
        foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (req == null || req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (req.m_amount > 0 && !m_knownMaterial.Contains(name)) return false;
            }
            else if (m_inventory.CountItems(name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements ?? new Piece.Requirement[0])
        {
            if (req == null || req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // Builds the piece two metres ahead on the ground, facing the way the player faces, and pays for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        // The game places the piece at its placement ghost's position and rotation. Here there is
        // no ghost, and the only checks are ward access and requirements.
        Vector3 at = transform.position + transform.forward * 2f;
        at.y = ZoneSystem.Ground(at);
        if (!PrivateArea.CheckAccess(at, 0f, true, false))
        {
            Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject built = Object.Instantiate(piece.gameObject, at, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
        Piece placed = built.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }

    // ---- food

    public override float GetMaxHealth()
    {
        float hp = BaseHealth;
        foreach (Food f in m_foods) hp += f.m_health;
        return hp;
    }

    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (checkWorldLevel && item.m_worldLevel < Game.m_worldLevel)
        {
            Message(MessageHud.MessageType.Center, "$msg_itemworldlevel");
            return false;
        }
        if (item.m_shared.m_food <= 0f) return true;
        // A food still more than half there cannot be eaten again, and three foods fill the stomach.
        bool halfGone(Food f) => f.m_time < f.m_item.m_shared.m_foodBurnTime * 0.5f;
        Food same = m_foods.Find(f => f.m_name == item.m_shared.m_name);
        if (same != null && !halfGone(same))
        {
            Message(MessageHud.MessageType.Center, "$msg_nomore");
            return false;
        }
        if (same == null && m_foods.Count >= 3 && !m_foods.Exists(halfGone))
        {
            Message(MessageHud.MessageType.Center, "$msg_isfull");
            return false;
        }
        return true;
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel) || !inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_food > 0f)
        {
            Food food = m_foods.Find(f => f.m_name == item.m_shared.m_name);
            if (food == null && m_foods.Count >= 3)
            {
                Food oldest = m_foods[0];
                foreach (Food f in m_foods) if (f.m_time < oldest.m_time) oldest = f;
                m_foods.Remove(oldest);
            }
            if (food == null) m_foods.Add(food = new Food { m_name = item.m_shared.m_name });
            food.m_item = item.Clone();
            food.m_item.m_stack = 1;
            food.m_time = item.m_shared.m_foodBurnTime;
            food.m_health = item.m_shared.m_food;
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    public override bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return ConsumeItem(inventory, item);
        return base.UseItem(inventory, item, fromInventoryGui);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_foods.Count == 0) return;
        float dt = Time.deltaTime;
        foreach (Food f in m_foods) f.m_time -= dt;
        if (m_foods.RemoveAll(f => f.m_time <= 0f) > 0 && GetHealth() > GetMaxHealth()) SetHealth(GetMaxHealth());
    }
}

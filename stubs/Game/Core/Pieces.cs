// Stand-in for the game's built things (Piece, WearNTear, EffectList, PrivateArea, Container, Vagon): creators, removal that gives back the cost, wards, chests kept in their ZDO, carts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // Level 0 and 1 cost the base amount; each upgrade beyond costs the per-level amount.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsOwner() && GetCreator() == 0L) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    // What the piece was built from lies on the ground where it stood.
    public void DropResources()
    {
        int n = 0;
        foreach (Requirement req in m_resources ?? new Requirement[0])
        {
            if (req == null || req.m_resItem == null || !req.m_recover) continue;
            ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = req.m_resItem.gameObject;
            for (int left = req.m_amount; left > 0; n++)
            {
                int stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
                ItemDrop.DropItem(item, stack, transform.position + Scatter(n), Quaternion.identity);
                left -= stack;
            }
        }
    }

    internal static Vector3 Scatter(int i) => new Vector3((i % 3 - 1) * 0.3f, 0.5f + i / 9 * 0.3f, (i / 3 % 3 - 1) * 0.3f);
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // The effects fade by themselves after a while, as the game's do.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            // The variant argument is ignored here, so every enabled effect is made; the game's
            // list also skips an effect whose own variant differs from the one asked for.
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = e.m_attach && baseParent != null ? Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent) : Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            Object.Destroy(go, 10f);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class WearNTear : MonoBehaviour
{
    /// <summary>
    /// This stub keeps no health, so the new, worn, broken and wet models are never switched, while
    /// the game swaps them as a piece takes damage or gets wet.
    /// </summary>
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    /// <summary>
    /// This flag is not read in the stub: debris is made from m_fragmentRoots whenever any are set,
    /// whereas the game makes fragments on destruction only when it is on.
    /// </summary>
    public bool m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("RPC_Remove", RPC_Remove);
    }

    // Asks the owner to take the piece down.
    public void Remove(bool blockDrop = false)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove", blockDrop);
    }

    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        m_onDestroyed?.Invoke();
        // The parts named as fragments stay behind a few seconds as debris.
        if (m_fragmentRoots != null)
            foreach (GameObject root in m_fragmentRoots)
            {
                if (root == null || !root.activeInHierarchy) continue;
                GameObject debris = Object.Instantiate(root, root.transform.position, root.transform.rotation);
                debris.name = root.name + "_fragments";
                Object.Destroy(debris, 5f);
            }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "$piece_guardstone";
    public float m_radius = 10f;
    public bool m_enabledByDefault;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
        m_nview.Register<long, string>("TogglePermitted", RPC_TogglePermitted);
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, m_enabledByDefault);

    public void SetEnabled(bool enabled)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    }

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public long GetCreator() => m_piece != null ? m_piece.GetCreator() : 0L;

    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        var list = new List<KeyValuePair<long, string>>();
        if (m_nview == null || !m_nview.IsValid()) return list;
        ZDO zdo = m_nview.GetZDO();
        int n = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < n; i++) list.Add(new KeyValuePair<long, string>(zdo.GetLong("pu_id" + i, 0L), zdo.GetString("pu_name" + i, "")));
        return list;
    }

    private void SetPermittedPlayers(List<KeyValuePair<long, string>> users)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_permitted, users.Count);
        for (int i = 0; i < users.Count; i++)
        {
            zdo.Set("pu_id" + i, users[i].Key);
            zdo.Set("pu_name" + i, users[i].Value);
        }
    }

    public bool IsPermitted(long playerID) => GetPermittedPlayers().Exists(p => p.Key == playerID);

    public bool HaveLocalAccess()
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return GetCreator() == me || IsPermitted(me);
    }

    // The local player may act at the point unless an enabled ward covers it and none of the covering wards lets them in.
    // A refusing ward would flash its dome; there is no dome to light here.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool covered = false, allowed = false;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.HaveLocalAccess()) allowed = true;
            else covered = true;
        }
        return !covered || allowed;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        // The game's ward hover also names its builder and the permitted players; this one shows
        // only whether it is active and the use prompt.
        string text = m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )");
        Player local = Player.m_localPlayer;
        if (local != null && GetCreator() == local.GetPlayerID())
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsEnabled() ? "$piece_guardstone_deactivate" : "$piece_guardstone_activate");
        else if (!IsEnabled())
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (local != null && IsPermitted(local.GetPlayerID()) ? "$piece_guardstone_remove" : "$piece_guardstone_add");
        return Localization.instance.Localize(text);
    }

    // The builder switches it on and off; anyone else adds or removes themselves while it is off.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || player == null || m_nview == null || !m_nview.IsValid()) return false;
        if (GetCreator() == player.GetPlayerID()) m_nview.InvokeRPC("ToggleEnabled", player.GetPlayerID());
        else if (!IsEnabled()) m_nview.InvokeRPC("TogglePermitted", player.GetPlayerID(), player.GetPlayerName());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_ToggleEnabled(long uid, long playerID)
    {
        if (m_nview.IsOwner() && GetCreator() == playerID) SetEnabled(!IsEnabled());
    }

    private void RPC_TogglePermitted(long uid, long playerID, string name)
    {
        if (!m_nview.IsOwner() || IsEnabled()) return;
        List<KeyValuePair<long, string>> users = GetPermittedPlayers();
        if (users.RemoveAll(p => p.Key == playerID) == 0) users.Add(new KeyValuePair<long, string>(playerID, name));
        SetPermittedPlayers(users);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    [NonSerialized] private Vagon m_wagon;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Piece m_piece;
    [NonSerialized] private Inventory m_inventory;
    [NonSerialized] private uint m_lastRevision = uint.MaxValue;
    [NonSerialized] private string m_lastDataString = "";
    [NonSerialized] private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_wagon = GetComponentInParent<Vagon>();
        m_piece = GetComponentInParent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        WearNTear wear = GetComponentInParent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        Load();
    }

    // Follows the ZDO whenever its data has moved on.
    private void Update()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsOwner()) Save();
    }

    // The inventory goes into the ZDO key "items" as a base64 package.
    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = pkg.GetBase64();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, data);
        m_lastRevision = zdo.DataRevision;
        m_lastDataString = data;
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString(ZDOVars.s_items, "");
        if (data == m_lastDataString) return;
        m_lastDataString = data;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    // A private chest opens for its builder alone; a chest nobody built opens for everyone.
    private bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public || m_piece == null) return true;
        return m_piece.GetCreator() == playerID;
    }

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    private void OnDestroyed()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            ItemDrop.DropItem(item, 0, transform.position + Piece.Scatter(n++), Quaternion.identity);
        m_inventory.RemoveAll();
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        text += CheckAccess(me) ? "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open" : "\n$piece_noaccess";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Player player = character as Player;
        if (hold || player == null || m_nview == null || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        long id = player.GetPlayerID();
        if (!CheckAccess(id))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", id);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The owner hands the chest over to whoever may open it and is not kept out by someone else using it.
    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool busy = (IsInUse() || (m_wagon != null && m_wagon.InUse())) && uid != ZNet.GetUID();
        if (busy || !CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "OpenRespons", false);
            return;
        }
        ZDOMan.instance?.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted) player.Message(MessageHud.MessageType.Center, "$msg_inuse");
        else if (InventoryGui.instance != null) InventoryGui.instance.Show(this, 1);
    }
}

// A cart: whoever takes its handle pulls it along behind them, and it is in use while held.
public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$tool_cart";
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Character m_attachedTo;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsAttached() => m_attachedTo != null;

    public bool InUse()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        return m_nview.IsOwner() ? IsAttached() : m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    private void SetAttached(Character who)
    {
        m_attachedTo = who;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, who != null ? 1 : 0);
    }

    private void Update()
    {
        // Here the cart is set 2 m behind its holder and turned as they are, every frame, so a
        // holder at the origin facing +z puts it at (0, 0, -2); the game's cart hangs on a physics
        // joint and rolls after the player instead.
        if (m_attachedTo == null) return;
        Transform t = m_attachedTo.transform;
        transform.position = t.position - t.forward * 2f;
        transform.rotation = t.rotation;
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_attachedTo == character) SetAttached(null);
        else if (!InUse())
        {
            m_nview.ClaimOwnership();
            SetAttached(character);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Stand-in for the game's fire (Fireplace): fuel kept in the ZDO burns down over time; the flame shows while it lasts.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_firepit";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_playerBaseObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public GameObject m_fullObject;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        UpdateState();
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    public bool IsBurning() => m_infiniteFuel || (m_nview != null && m_nview.IsValid() && GetFuel() > 0f);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || m_fuelItem == null || item == null || !m_nview.IsValid()
            || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return false; }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (Mathf.CeilToInt(fuel) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + 1f, 0f, m_maxFuel));
        UpdateState();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_infiniteFuel && m_secPerFuel > 0f)
        {
            float fuel = GetFuel();
            // Fuel drops here by frame time, so it burns only while this fire is loaded and owned.
            // The game's fire burns by the world time passed since a stored last update, so fuel
            // is also used up while no one is near.
            if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
        UpdateState();
    }

    private void UpdateState()
    {
        bool burning = IsBurning();
        float fuel = m_infiniteFuel ? m_maxFuel : GetFuel();
        Show(m_enabledObject, burning);
        Show(m_enabledObjectHigh, burning && fuel > m_maxFuel * 0.5f);
        Show(m_enabledObjectLow, burning && fuel <= m_maxFuel * 0.5f);
        Show(m_fullObject, fuel > m_maxFuel * 0.5f);
        Show(m_halfObject, fuel > 0f && fuel <= m_maxFuel * 0.5f);
        Show(m_emptyObject, fuel <= 0f);
    }

    private static void Show(GameObject go, bool on)
    {
        if (go != null && go.activeSelf != on) go.SetActive(on);
    }

    // Pressing the fire puts one fuel item from the bag on it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null) return false;
        foreach (var item in user.GetInventory().GetAllItems())
            if (item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name) return UseItem(user, item);
        return false;
    }

    public string GetHoverName() => m_name;

    /// <summary>
    /// The game's fire also shows a key hint for adding fuel; this one shows only the name and the
    /// fuel count.
    /// </summary>
    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name) + " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
    }
}

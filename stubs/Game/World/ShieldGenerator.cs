// Stand-in for the game's shield generator (ShieldGenerator): fuel in the ZDO keeps the dome up; hits on the dome use it up.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_shieldgenerator";
    public float m_maxFuel = 10f;
    public float m_defaultFuel;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public GameObject m_shieldDome;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_defaultFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : 0f;

    public bool IsFuel(ItemDrop.ItemData item)
    {
        foreach (var fuel in m_fuelItems)
            if (fuel != null && item != null && fuel.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsFuel(item) || GetFuel() > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel > m_maxFuel - 1f) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }

    private void Update()
    {
        // Nothing in this stub ever lowers the fuel, and hits on the dome cost nothing; in the
        // game, attacks on the dome use fuel up.
        if (m_shieldDome != null && m_shieldDome.activeSelf != GetFuel() > 0f) m_shieldDome.SetActive(GetFuel() > 0f);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        foreach (var item in user.GetInventory().GetAllItems())
            if (IsFuel(item)) return UseItem(user, item);
        return false;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => Localization.instance.Localize(m_name) + " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
}

// Stand-in for the game's smelter (Smelter): ore queued in the ZDO turns into bars over time, burning fuel, dropped at the output point.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "$piece_smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
    }

    public ItemConversion GetItemConversion(string ore)
    {
        foreach (var c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name == ore) return c;
        return null;
    }

    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0);

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    // The player's own way in: an ore from the bag goes into the queue, the fuel item into the fire.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || !m_nview.IsValid()) return false;
        if (m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            if (GetFuel() > m_maxFuel - 1) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
            user.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        if (GetItemConversion(item.m_dropPrefab.name) == null || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null) return;
        var zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        if (queued >= m_maxOre) return;
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || m_fuelItem == null) return;
        float fuel = GetFuel();
        if (fuel > m_maxFuel - 1) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateSmelter(Time.deltaTime);
    }

    // The first queued ore bakes while there is fuel for it; when its time is up it leaves the queue as a bar.
    private void UpdateSmelter(float dt)
    {
        var zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        if (queued <= 0) { zdo.Set(ZDOVars.s_bakeTimer, 0f); return; }
        if (m_fuelItem != null && GetFuel() < m_fuelPerProduct) return;
        // The timer grows only by frame time while this client owns the ZDO and runs Update; the
        // game's smelter works from stored world time, so it also catches up on time that passed
        // with no one nearby.
        float timer = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f) + dt;
        if (timer < m_secPerProduct) { zdo.Set(ZDOVars.s_bakeTimer, timer); return; }
        zdo.Set(ZDOVars.s_bakeTimer, 0f);
        string ore = zdo.GetString("item0", "");
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
        if (m_fuelItem != null) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - m_fuelPerProduct));
        Spawn(ore, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(string ore, int stack)
    {
        var conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null) return;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        var drop = Instantiate(conversion.m_to.gameObject, at.position, at.rotation).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = stack;
        ItemDrop.OnCreateNew(drop, false);
    }

    // Pressing the smelter feeds it from the bag what it lacks: fuel when it has too little for a bar, else ore, else fuel.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        bool fuelFirst = m_fuelItem != null && GetFuel() < m_fuelPerProduct;
        for (int pass = 0; pass < 3; pass++)
        {
            bool fuel = pass == 0 ? fuelFirst : pass == 1 ? !fuelFirst : true;
            foreach (var item in user.GetInventory().GetAllItems())
            {
                bool match = fuel ? m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name
                    : item.m_dropPrefab != null && GetItemConversion(item.m_dropPrefab.name) != null;
                if (match && UseItem(user, item)) return true;
            }
        }
        return false;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name) + " (" + GetQueueSize() + "/" + m_maxOre + ", "
            + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
    }
}

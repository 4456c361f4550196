// Stand-in for the game's cooking station (CookingStation): raw food in its slots (ZDO "slot<i>") cooks over time, then burns.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status { NotDone, Done, Burnt }

    public string m_name = "$piece_cookingstation";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_spawnFullDurability;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public bool m_requireFire = true;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        if (m_useFuel) m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        for (int i = 0; i < m_slots.Length; i++) RPC_SetSlotVisual(0L, i, m_nview.GetZDO().GetString("slot" + i, ""));
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (var c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name == itemName || c.m_to != null && c.m_to.gameObject.name == itemName) return c;
        return null;
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_nview.GetZDO().GetString("slot" + i, "") == "") return i;
        return -1;
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    // Cooking needs a burning fire under the station (within 1.5 m), or fuel of its own when it has a fuel store.
    public bool IsFireLit()
    {
        // The game tests for a burning effect area at the station's fire check points; this stub
        // instead searches every Fireplace in the scene for a burning one within 1.5 m.
        if (m_useFuel) return GetFuel() > 0f;
        if (!m_requireFire) return true;
        foreach (var fire in FindObjectsOfType<Fireplace>())
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= 1.5f) return true;
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || !m_nview.IsValid()) return false;
        if (m_useFuel && m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            if (GetFuel() > m_maxFuel - 1) return false;
            user.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        var c = GetItemConversion(item.m_dropPrefab.name);
        if (c == null || c.m_from.gameObject.name != item.m_dropPrefab.name || GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    // Takes the first finished (or burnt) food off the station into the player's bag, else puts raw food on.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            string held = zdo.GetString("slot" + i, "");
            if (held == "" || zdo.GetInt("slotstatus" + i, 0) == (int)Status.NotDone) continue;
            if (user.GetInventory().AddItem(held, 1, 1, 0, 0L, "") == null) return false;
            SetSlot(i, "", 0f, Status.NotDone);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            return true;
        }
        foreach (var item in user.GetInventory().GetAllItems())
            if (UseItem(user, item)) return true;
        return false;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel > m_maxFuel - 1) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName ?? "");
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
    }

    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        if (slot < 0 || slot >= m_slots.Length || m_slots[slot] == null) return;
        foreach (Transform child in new List<Transform>(EachChild(m_slots[slot]))) Destroy(child.gameObject);
        var prefab = string.IsNullOrEmpty(item) || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(item);
        if (prefab == null) return;
        var attach = ItemStand.GetAttachPrefab(prefab);
        var shown = Instantiate(attach != null ? attach : prefab, m_slots[slot], false);
        shown.name = item;
        shown.SetActive(true);
        foreach (var view in shown.GetComponentsInChildren<ZNetView>(true)) DestroyImmediate(view);
    }

    private static IEnumerable<Transform> EachChild(Transform t)
    {
        for (int i = 0; i < t.childCount; i++) yield return t.GetChild(i);
    }

    // Food cooks for its time into the cooked item, and burns if left as long again.
    private void Update()
    {
        // Cooking moves on every frame by Time.deltaTime here, while the game steps it on a timer
        // that fires once a second.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        var zdo = m_nview.GetZDO();
        if (m_useFuel && GetFuel() > 0f && m_secPerFuel > 0f)
        {
            bool cooking = false;
            for (int i = 0; i < m_slots.Length; i++) cooking |= zdo.GetString("slot" + i, "") != "";
            if (cooking) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        }
        if (!IsFireLit()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string held = zdo.GetString("slot" + i, "");
            var c = held == "" ? null : GetItemConversion(held);
            if (c == null) continue;
            float time = zdo.GetFloat("slot" + i, 0f) + dt;
            var status = (Status)zdo.GetInt("slotstatus" + i, 0);
            if (held == c.m_from.gameObject.name && time > c.m_cookTime)
            {
                SetSlot(i, c.m_to.gameObject.name, time, Status.Done);
                m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, c.m_to.gameObject.name);
            }
            else if (m_overCookedItem != null && held == c.m_to.gameObject.name && time > c.m_cookTime * 2f)
            {
                SetSlot(i, m_overCookedItem.gameObject.name, time, Status.Burnt);
                m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, m_overCookedItem.gameObject.name);
            }
            else SetSlot(i, held, time, status);
        }
    }

    public string GetHoverName() => m_name;

    // The station's name and what lies in each slot, with "(done)" or "(burnt)" when it is no longer cooking.
    public string GetHoverText()
    {
        var parts = new List<string>();
        for (int i = 0; i < m_slots.Length && m_nview != null && m_nview.IsValid(); i++)
        {
            string held = m_nview.GetZDO().GetString("slot" + i, "");
            var prefab = held == "" ? null : ObjectDB.instance.GetItemPrefab(held);
            var status = (Status)m_nview.GetZDO().GetInt("slotstatus" + i, 0);
            parts.Add(prefab == null ? "empty" : prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name + (status == Status.Done ? " (done)" : status == Status.Burnt ? " (burnt)" : ""));
        }
        string fuel = m_useFuel ? ", " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel : "";
        return Localization.instance.Localize(m_name + " (" + string.Join(", ", parts) + fuel + ")");
    }
}

// Stand-in for the game's item stand (ItemStand): shows an item's "attach" form at m_attachOther; the item is kept in the ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class OrientationSettings
    {
        public int m_orientations;
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
    }

    public string m_name = "$piece_itemstand";
    public Transform m_attachOther;
    public int m_orientationType = 1;
    public bool m_canBeRemoved = true;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    private ZNetView m_nview;
    private GameObject m_visualItem;
    private string m_visualName = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_SetVisualItem", RPC_SetVisualItem);
        m_nview.Register("RPC_DropItem", RPC_DropItem);
    }

    // The part of an item prefab a stand shows: its "attach" child.
    public static GameObject GetAttachPrefab(GameObject item)
    {
        var attach = item != null ? item.transform.Find("attach") : null;
        return attach != null ? attach.gameObject : null;
    }

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;

    private bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || GetAttachPrefab(item.m_dropPrefab) == null) return false;
        foreach (var no in m_unsupportedItems)
            if (no != null && no.m_itemData.m_shared.m_name == item.m_shared.m_name) return false;
        if (m_supportedTypes.Count > 0 && !m_supportedTypes.Contains(item.m_shared.m_itemType)) return false;
        if (m_supportedItems.Count == 0) return true;
        foreach (var yes in m_supportedItems)
            if (yes != null && yes.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    public bool HaveAttachment() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_item0, "") != "";

    // Hangs an item from the player's bag on the stand.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || !CanAttach(item)) return false;
        string name = item.m_dropPrefab.name;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_SetVisualItem", name);
        return true;
    }

    // Takes the item off the stand back into the bag.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        // Only the prefab name lives in the ZDO, so the item comes back at quality 1 and variant
        // 0; the game's stand also keeps the hung item's quality and variant.
        if (user.GetInventory().AddItem(m_nview.GetZDO().GetString(ZDOVars.s_item0, ""), 1, 1, 0, 0L, "") == null) return false;
        m_nview.InvokeRPC("RPC_DropItem");
        return true;
    }

    private void RPC_SetVisualItem(long sender, string name)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_item0, name);
    }

    private void RPC_DropItem(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_item0, "");
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string name = m_nview.GetZDO().GetString(ZDOVars.s_item0, "");
        if (name == m_visualName) return;
        m_visualName = name;
        if (m_visualItem != null) Destroy(m_visualItem);
        var prefab = name == "" || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
        var attach = GetAttachPrefab(prefab);
        if (attach == null || m_attachOther == null) return;
        m_visualItem = Instantiate(attach, m_attachOther, false);
        m_visualItem.SetActive(true);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => Localization.instance.Localize(m_name);
}

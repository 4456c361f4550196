// Stand-in for the game's inventory screen (InventoryGui, InventoryGrid, InventoryElement, UITooltip, SplitDialog) with its crafting panel.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    internal static int s_hiddenFrame = -1;
    public GameObject m_player;
    public InventoryGrid m_playerGrid;
    public GameObject m_container;
    public InventoryGrid m_containerGrid;
    public SplitDialog m_splitDialog;
    public GameObject m_crafting;
    public TMP_Text m_recipeName;
    public Transform[] m_recipeRequirementList = new Transform[0];
    public Button m_craftButton;
    public Recipe m_craftRecipe;
    public float m_craftDuration = 0.5f;
    public int m_craftMultiplier = 1;
    private float m_craftTimer = -1f;
    private bool m_hideAfterCraft;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_craftButton.onClick.RemoveAllListeners();
        m_craftButton.onClick.AddListener(OnCraftPressed);
        Hide();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (Player.m_localPlayer == null) return;
        m_visible = true;
        m_player.SetActive(true);
        m_crafting.SetActive(true);
        m_currentContainer = container;
        m_container.SetActive(container != null);
        UpdateCraftingPanel();
        UpdateGrids();
    }

    public void Hide()
    {
        if (m_visible) s_hiddenFrame = Time.frameCount;
        m_visible = false;
        m_currentContainer = null;
        m_craftTimer = -1f;
        m_player.SetActive(false);
        m_container.SetActive(false);
        m_crafting.SetActive(false);
        if (m_splitDialog != null) m_splitDialog.SetActive(false);
    }

    // Host side: picks the recipe the crafting panel shows, as a click on the recipe list does.
    public void SetRecipe(Recipe recipe)
    {
        m_craftRecipe = recipe;
        m_craftTimer = -1f;
        UpdateCraftingPanel();
    }

    public void OnCraftPressed()
    {
        if (m_craftRecipe != null && Player.m_localPlayer != null) m_craftTimer = 0f;
    }

    // Host side: a player opens the screen, picks the recipe and presses craft; the screen closes again once made.
    public void Craft(Player player, Recipe recipe)
    {
        m_hideAfterCraft = !m_visible;
        if (!m_visible) Show(null);
        SetRecipe(recipe);
        OnCraftPressed();
    }

    // Tab or I toggles the screen, Escape closes it; the craft button's timer runs while it is shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.I))
        {
            if (m_visible) Hide(); else if (!Menu.IsVisible()) Show(null);
            return;
        }
        if (!m_visible) return;
        if (Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        if (m_currentContainer == null && m_container.activeSelf) Hide();
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += Time.deltaTime;
            if (m_craftTimer >= m_craftDuration)
            {
                m_craftTimer = -1f;
                DoCrafting(Player.m_localPlayer);
                UpdateCraftingPanel();
                if (m_hideAfterCraft) { m_hideAfterCraft = false; Hide(); return; }
            }
        }
        UpdateGrids();
    }

    private void UpdateGrids()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory());
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
    }

    private void UpdateCraftingPanel()
    {
        var player = Player.m_localPlayer;
        var recipe = m_craftRecipe;
        m_recipeName.text = recipe != null && recipe.m_item != null ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : "";
        bool all = recipe != null && player != null;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var req = recipe != null && recipe.m_resources != null && i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            if (req == null || player == null) { m_recipeRequirementList[i].gameObject.SetActive(false); continue; }
            // Requirements are always shown for quality 1, so the panel never shows the cost of an
            // upgrade, which the game's crafting panel does for items of higher quality.
            all &= SetupRequirement(m_recipeRequirementList[i], req, player, true, 1, m_craftMultiplier);
        }
        m_craftButton.interactable = all;
    }

    // One line of the recipe: the item's icon and name, and how many are held against how many it takes.
    // Public, as the plug-in sees it through the publicized game assembly (it names it with nameof).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        var icon = elementRoot.Find("res_icon").GetComponent<Image>();
        var name = elementRoot.Find("res_name").GetComponent<TMP_Text>();
        var amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        if (req.m_resItem == null) { elementRoot.gameObject.SetActive(false); return true; }
        elementRoot.gameObject.SetActive(true);
        icon.sprite = req.m_resItem.m_itemData.GetIcon();
        name.text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        int need = req.GetAmount(quality) * craftMultiplier;
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        amount.text = have + "/" + need;
        bool enough = have >= need;
        amount.color = enough ? Color.white : Color.red;
        return enough;
    }

    // Makes the chosen recipe: the station and the items are checked, the items paid, the made item put in the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null || player == null) return;
        if (recipe.m_craftingStation != null)
        {
            var station = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, player.transform.position);
            if (station == null || station.GetLevel() < recipe.m_minStationLevel)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return;
            }
        }
        if (!player.NoCostCheat() && !player.HaveRequirementItems(recipe, false, 1, m_craftMultiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        var inventory = player.GetInventory();
        if (!inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount * m_craftMultiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return;
        }
        if (!player.NoCostCheat()) player.ConsumeResources(recipe.m_resources, 1, -1, m_craftMultiplier);
        // The made item always gets quality 1 and variant 0, and no held item is upgraded, whereas
        // the game's crafting can also raise an item's quality.
        inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount * m_craftMultiplier, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        player.Message(MessageHud.MessageType.Center, "$msg_crafted " + recipe.m_item.m_itemData.m_shared.m_name);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    // One element per cell, each showing the item that lies there and its count.
    public void UpdateInventory(Inventory inventory)
    {
        int w = inventory.GetWidth(), h = inventory.GetHeight();
        if (m_inventory != inventory || m_elements.Count != w * h)
        {
            foreach (var old in m_elements) if (old != null) Destroy(old.gameObject);
            m_elements.Clear();
            m_inventory = inventory;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.SetActive(true);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    var element = go.GetComponent<InventoryElement>();
                    element.m_pos = new Vector2i(x, y);
                    m_elements.Add(element);
                }
        }
        foreach (var element in m_elements)
        {
            var item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item != null ? item.GetIcon() : null;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            element.m_equiped.enabled = item != null && item.m_equipped;
            if (item != null) element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip());
            else element.m_tooltip.Set("", "");
        }
    }

}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    /// <summary>
    /// Nothing in this stub writes m_quality; the game's grid shows an item's quality in this text.
    /// </summary>
    public TMP_Text m_quality;
    public Image m_equiped;
    public UITooltip m_tooltip;
    public Vector2i m_pos;
}

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private static GameObject m_tooltip;
    private static UITooltip m_current;
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        if (m_current == this && m_tooltip != null) Fill();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (string.IsNullOrEmpty(m_topic) && string.IsNullOrEmpty(m_text) || m_tooltipPrefab == null) return;
        HideTooltip();
        var canvas = GetComponentInParent<Canvas>();
        m_tooltip = Instantiate(m_tooltipPrefab, canvas != null ? canvas.transform : transform.parent);
        m_tooltip.SetActive(true);
        m_tooltip.transform.position = transform.position;
        m_current = this;
        Fill();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    private void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    private void Fill()
    {
        foreach (var text in m_tooltip.GetComponentsInChildren<TMP_Text>(true))
            if (text.gameObject.name == "Topic") text.text = Localization.instance.Localize(m_topic);
            else if (text.gameObject.name == "Text") text.text = Localization.instance.Localize(m_text);
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}

public class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider;
    public TMP_Text m_splitAmount;
    public Image m_splitIcon;
    public TMP_Text m_splitName;
    public Button m_splitOkButton;
    public Button m_splitCancelButton;
    private RectTransform _panel;
    public event Action SplitAccepted;
    public event Action SplitCanceled;

    public float SliderValue => m_splitSlider.value;

    private void Awake()
    {
        _panel = (RectTransform)transform.Find("panel");
        m_splitSlider.onValueChanged.RemoveAllListeners();
        m_splitSlider.onValueChanged.AddListener(v => ShowAmount());
        m_splitOkButton.onClick.RemoveAllListeners();
        m_splitOkButton.onClick.AddListener(() => SplitAccepted?.Invoke());
        m_splitCancelButton.onClick.RemoveAllListeners();
        m_splitCancelButton.onClick.AddListener(() => SplitCanceled?.Invoke());
    }

    // The slider runs from one to max, starting halfway, or at max when the whole stack is offered.
    public void UpdateLimits(int max, bool allOfInventory)
    {
        m_splitSlider.wholeNumbers = true;
        m_splitSlider.minValue = 1f;
        m_splitSlider.maxValue = Mathf.Max(1, max);
        m_splitSlider.value = allOfInventory ? max : Mathf.CeilToInt(max / 2f);
        ShowAmount();
    }

    public void UpdateIcon(Sprite icon, string name)
    {
        m_splitIcon.sprite = icon;
        m_splitName.text = name;
    }

    public void SetActive(bool active) { gameObject.SetActive(active); }

    private void ShowAmount() { m_splitAmount.text = Mathf.RoundToInt(m_splitSlider.value) + "/" + Mathf.RoundToInt(m_splitSlider.maxValue); }
}

// Stand-in for the game's screen parts (Hud, Menu, HotkeyBar, ButtonSfx) and a small kit that builds their UI objects.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public Image m_crosshair;
    private TextMeshProUGUI m_hoverName;
    private static readonly Collider[] s_hits = new Collider[32];

    private void Awake()
    {
        instance = this;
        m_rootObject = gameObject;
        m_crosshair = GuiKit.Image("crosshair", transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4f, 4f), Color.white);
        m_hoverName = GuiKit.Label("HoverName", transform, new Vector2(0.5f, 0.5f), new Vector2(0f, -40f), new Vector2(600f, 60f), "", 18);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null) UpdateCrosshair(player, 0f);
    }

    // What the player looks at: the hover text of the nearest thing within reach in front of them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // bowDrawPercentage is ignored, and Update always passes 0; the game's Hud uses it to fill
        // the bow draw indicator.
        Hoverable hover = null;
        float nearest = float.MaxValue;
        Vector3 eye = player.transform.position + Vector3.up * 1.5f + player.transform.forward;
        // The target is the nearest non-trigger collider with a Hoverable parent inside this
        // overlap sphere; the game's Hud instead takes the target from the player's current hover
        // object.
        int count = Physics.OverlapSphereNonAlloc(eye, 2f, s_hits, LayerMask.GetMask("piece", "piece_nonsolid", "item"));
        for (int i = 0; i < count; i++)
        {
            if (s_hits[i].isTrigger) continue;
            var found = s_hits[i].GetComponentInParent<Hoverable>();
            float d = (s_hits[i].transform.position - eye).sqrMagnitude;
            if (found != null && d < nearest) { hover = found; nearest = d; }
        }
        m_hoverName.text = hover != null ? Localization.instance.Localize(hover.GetHoverText()) : "";
        m_crosshair.color = hover != null ? Color.yellow : Color.white;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = GuiKit.Panel("MenuRoot", transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 200f));
        GuiKit.Label("title", m_root.transform, new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(280f, 40f), "Menu", 24);
        m_root.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    public void Show() { m_root.SetActive(true); }

    public void Hide() { m_root.SetActive(false); }

    // Escape opens the menu unless the inventory takes it (it closes first), and closes it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible()) Hide();
        else if (!InventoryGui.IsVisible() && InventoryGui.s_hiddenFrame != Time.frameCount) Show();
    }
}

public class HotkeyBar : MonoBehaviour
{
    private static readonly KeyCode[] Keys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8 };

    // The number keys use the item in that cell of the bag's top row.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || InventoryGui.IsVisible() || Menu.IsVisible()) return;
        for (int i = 0; i < Keys.Length; i++)
        {
            if (!Input.GetKeyDown(Keys[i])) continue;
            var item = player.GetInventory().GetItemAt(i, 0);
            if (item != null) player.UseItem(player.GetInventory(), item, false);
        }
    }
}

public class ButtonSfx : MonoBehaviour, ISelectHandler
{
    public GameObject m_sfxPrefab;
    public GameObject m_selectSfxPrefab;

    private void Start()
    {
        var button = GetComponent<Button>();
        if (button != null) button.onClick.AddListener(() => Play(m_sfxPrefab));
    }

    public void OnSelect(BaseEventData eventData) { Play(m_selectSfxPrefab); }

    private void Play(GameObject sfx)
    {
        if (sfx != null) Destroy(Instantiate(sfx, transform.position, Quaternion.identity), 1f);
    }
}

// Builds the stand-in's screen objects: anchored rects, panels, labels, buttons and a slider.
internal static class GuiKit
{
    public static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    public static Image Image(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color colour)
    {
        var image = Rect(name, parent, anchor, pos, size).gameObject.AddComponent<Image>();
        image.color = colour;
        return image;
    }

    public static GameObject Panel(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        return Image(name, parent, anchor, pos, size, new Color(0f, 0f, 0f, 0.8f)).gameObject;
    }

    public static TextMeshProUGUI Label(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string text, float fontSize)
    {
        var label = Rect(name, parent, anchor, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = fontSize;
        label.raycastTarget = false;
        return label;
    }

    public static Button Button(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string text)
    {
        var image = Image(name, parent, anchor, pos, size, new Color(0.35f, 0.25f, 0.15f, 1f));
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        Label("Text", image.transform, new Vector2(0.5f, 0.5f), Vector2.zero, size, text, 16);
        return button;
    }

    public static Slider Slider(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var back = Image(name, parent, anchor, pos, size, new Color(0.2f, 0.2f, 0.2f, 1f));
        var fill = Image("Fill", back.transform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(0f, size.y), new Color(0.9f, 0.6f, 0.2f, 1f));
        var handle = Image("Handle", back.transform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(size.y, size.y), Color.white);
        var slider = back.gameObject.AddComponent<Slider>();
        slider.targetGraphic = handle;
        slider.fillRect = fill.rectTransform;
        slider.handleRect = handle.rectTransform;
        return slider;
    }
}

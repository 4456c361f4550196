using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUAVEVIO
{
    // The pieces the terminal window is built from: plain uGUI rects, Images and Texts in the
    // game's fonts and colours. Positions are panel units from the parent's top-left, y down,
    // unless an anchor is passed.
    internal static class Widgets
    {
        public static readonly Color Dim = new Color(0.62f, 0.57f, 0.47f);
        public static readonly Color Amber = new Color(1f, 0.72f, 0.25f);
        public static readonly Color BoxEdge = new Color(0.45f, 0.37f, 0.25f);
        public static readonly Color BoxWell = new Color(0.1f, 0.085f, 0.065f);
        public static readonly Color SlotHover = new Color(1f, 0.78f, 0.4f, 0.3f);
        public static readonly Color Unticked = new Color(0.55f, 0.55f, 0.55f);
        static readonly Color SlotIdle = new Color(0f, 0f, 0f, 0.5f);
        static readonly Color PopColour = new Color(0.06f, 0.05f, 0.04f, 0.95f);
        static readonly Vector2 TopLeft = new Vector2(0f, 1f);
        static readonly Vector2 Middle = new Vector2(0.5f, 0.5f);

        // One grid cell: a 56 slot with 2 of air on every side.
        internal const float Cell = 60f;
        const float SlotSize = 56f;

        // --- text -------------------------------------------------------------

        public static Text Label(Transform parent, Vector2 pos, Vector2 size, int fontSize, Color colour,
            TextAnchor align = TextAnchor.MiddleLeft, float anchorX = 0f)
        {
            Text text = MakeText(parent, null, fontSize, colour, align);
            Place(text.rectTransform, new Vector2(anchorX, 1f), TopLeft, pos, size);
            return text;
        }

        // One line, pivoted at its own anchor, so a right-anchored readout grows leftwards and a
        // centred title stays centred.
        public static Text LabelAt(string words, Transform parent, Vector2 anchor, Vector2 pos, int fontSize, Color colour,
            float width, TextAnchor align = TextAnchor.MiddleCenter)
        {
            Text text = MakeText(parent, null, fontSize, colour, align);
            Place(text.rectTransform, anchor, anchor, pos, new Vector2(width, 24f));
            text.text = words;
            return text;
        }

        // A wrapped, centred block placed by its centre from the parent's centre. The height comes
        // before the width, as every caller passes them.
        public static Text Words(string words, Transform parent, Vector2 pos, Font font, int fontSize, Color colour,
            float height, float width)
        {
            Text text = MakeText(parent, font, fontSize, colour, TextAnchor.MiddleCenter);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            Place(text.rectTransform, Middle, Middle, pos, new Vector2(width, height));
            text.text = words;
            return text;
        }

        public static Text LabelOf(Button button) => button.GetComponentInChildren<Text>(true);

        // Labels never take the pointer, so a click on a caption still reaches the button or band
        // underneath. Overflowing vertically keeps a line that is a little taller than its box
        // showing instead of dropping it.
        static Text MakeText(Transform parent, Font font, int fontSize, Color colour, TextAnchor align)
        {
            GameObject go = new GameObject("text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            GUIManager.Instance.ApplyTextStyle(text, font != null ? font : GUIManager.Instance.AveriaSerifBold, colour, fontSize, true);
            text.alignment = align;
            text.raycastTarget = false;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        // --- placing ----------------------------------------------------------

        // Without a size the rect keeps the one it has.
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2? size = null)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            if (size.HasValue) rt.sizeDelta = size.Value;
            rt.anchoredPosition = pos;
        }

        public static void Stretch(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        // The slots made into it find their own cells, so the area is only a sized rect.
        public static RectTransform Area(Transform parent, float top, int columns, int rows, float anchorX = 0f)
        {
            GameObject go = new GameObject("area", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            Place(rt, new Vector2(anchorX, 1f), new Vector2(anchorX, 1f), new Vector2(0f, top),
                new Vector2(columns * Cell, rows * Cell));
            return rt;
        }

        // The sunken well as the area's first child, so it draws behind whatever the area holds.
        // It stands out 2 past the area: the pagers hang 4 below their grids.
        public static void Inset(RectTransform area)
        {
            Image well = Fill("well", area, new Color(0f, 0f, 0f, 0.35f), false);
            Skinned(well, Skin.Panel);
            well.transform.SetAsFirstSibling();
            Stretch(well.rectTransform, -2f);
        }

        public static Image Overlay(Transform parent, Sprite sprite)
        {
            Image image = Fill("frame", parent, Color.white, false);
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            Stretch(image.rectTransform);
            return image;
        }

        // The box takes the pointer, so a click inside it never reaches a dim cover behind that
        // closes the dialog. Its children are laid out in the box itself.
        public static Image Dialog(string name, Transform parent, Vector2 size, out Transform body)
        {
            Image box = Fill(name, parent, new Color(0.13f, 0.11f, 0.08f, 0.97f), true);
            Skinned(box, Skin.Backing);
            Edge(box, 2f);
            Place(box.rectTransform, Middle, Middle, Vector2.zero, size);
            body = box.transform;
            return box;
        }

        // A pop-up opens under the pointer, so it must not take it: the slot beneath would see
        // the pointer leave and close it again at once.
        public static RectTransform PopBox(string name, Transform parent, Vector2 pivot)
        {
            Image box = Fill(name, parent, PopColour, false);
            Edge(box, 1f);
            CanvasGroup group = box.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            Place(box.rectTransform, pivot, pivot, Vector2.zero);
            return box.rectTransform;
        }

        // A skin image that loaded takes the place of the plain colour; one that did not leaves
        // the colour showing.
        static void Skinned(Image image, Sprite skin)
        {
            if (skin == null) return;
            image.sprite = skin;
            image.type = Image.Type.Sliced;
            image.color = Color.white;
        }

        static void Edge(Image box, float width)
        {
            Outline edge = box.gameObject.AddComponent<Outline>();
            edge.effectColor = BoxEdge;
            edge.effectDistance = new Vector2(width, -width);
        }

        // --- controls ---------------------------------------------------------

        public static Image Fill(string name, Transform parent, Color colour, bool raycast = true)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = colour;
            image.raycastTarget = raycast;
            return image;
        }

        // Placed by its centre, which is what every caller measures to.
        public static Button MakeButton(Transform parent, Vector2 pos, float width, string text, System.Action onClick)
        {
            GameObject go = GUIManager.Instance.CreateButton(text, parent, TopLeft, TopLeft, pos, width, 28f);
            Place((RectTransform)go.transform, TopLeft, Middle, pos);
            Button button = go.GetComponent<Button>();
            GUIManager.Instance.ApplyButtonStyle(button, 14);
            button.onClick.AddListener(() => onClick());
            return button;
        }

        // Centred across the parent with its middle at y. The listener goes on last, so building
        // it fires nothing.
        public static Slider MakeSlider(Transform parent, float width, float y, UnityAction<float> onChange)
        {
            GameObject go = new GameObject("slider", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, new Vector2(0.5f, 1f), Middle, new Vector2(0f, y), new Vector2(width, 20f));

            // The track is the whole width and takes the pointer, so a click anywhere on it moves
            // the handle there.
            Image track = Fill("track", go.transform, BoxWell, true);
            Stretch(track.rectTransform);
            track.rectTransform.offsetMin = new Vector2(0f, 6f);
            track.rectTransform.offsetMax = new Vector2(0f, -6f);
            Image fill = Fill("fill", track.transform, Dim, false);
            Stretch(fill.rectTransform);

            // The handle's room is inset by half its width, so at either end it stays on the track.
            GameObject room = new GameObject("handle area", typeof(RectTransform));
            room.transform.SetParent(go.transform, false);
            RectTransform roomRt = (RectTransform)room.transform;
            Stretch(roomRt);
            roomRt.offsetMin = new Vector2(6f, 0f);
            roomRt.offsetMax = new Vector2(-6f, 0f);
            Image handle = Fill("handle", room.transform, GUIManager.Instance.ValheimOrange, true);
            handle.rectTransform.anchorMin = Vector2.zero;
            handle.rectTransform.anchorMax = new Vector2(0f, 1f);
            handle.rectTransform.sizeDelta = new Vector2(12f, 0f);

            Slider slider = go.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.onValueChanged.AddListener(onChange);
            return slider;
        }

        // Only the drawing: the caller's band around it is the click target. The tick starts
        // hidden; its enabled is the ticked state.
        public static Image TickBox(Transform parent, float x, float size)
        {
            Image box = Fill("tickbox", parent, BoxEdge, false);
            Place(box.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(size, size));
            Stretch(Fill("well", box.transform, BoxWell, false).rectTransform, 2f);
            Image tick = Fill("tick", box.transform, Amber, false);
            Stretch(tick.rectTransform, 4f);
            tick.enabled = false;
            return tick;
        }

        public static Image Gauge(Transform parent, Vector2 pos, Vector2 size, Color colour, out Text text, out GameObject root)
        {
            Image back = Fill("gauge", parent, new Color(0f, 0f, 0f, 0.5f), false);
            Place(back.rectTransform, TopLeft, TopLeft, pos, size);
            root = back.gameObject;
            Image bar = Fill("bar", back.transform, colour, false);
            Stretch(bar.rectTransform);
            SetBar(bar, 0f);
            text = MakeText(back.transform, null, 10, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
            Stretch(text.rectTransform);
            return bar;
        }

        // The bar's right anchor is the fraction. A machine reporting no maximum gives NaN, which
        // shows as empty rather than as a broken rect.
        public static void SetBar(Image bar, float fraction)
        {
            bar.rectTransform.anchorMax = new Vector2(float.IsNaN(fraction) ? 0f : Mathf.Clamp01(fraction), 1f);
        }

        // Three short bars across the middle of the grip.
        public static void GripLines(Transform parent, Color colour)
        {
            for (int i = -1; i <= 1; i++)
            {
                RectTransform line = Fill("grip", parent, colour, false).rectTransform;
                line.anchorMin = new Vector2(0f, 0.5f);
                line.anchorMax = new Vector2(1f, 0.5f);
                line.offsetMin = new Vector2(5f, i * 6f - 1f);
                line.offsetMax = new Vector2(-5f, i * 6f + 1f);
            }
        }

        // --- slots ------------------------------------------------------------

        // Every field the window reads is set here and nowhere else, and the slot's handlers use
        // Owner unchecked. The slot takes cell index of its parent, row-major; an area is exactly
        // its columns wide, and the core socket, the ladder and the recipe cells are placed again
        // by their callers.
        public static QuavevioSlot MakeSlot(TerminalGui owner, Transform parent, SlotKind kind, int index)
        {
            Image back = Fill("slot" + index, parent, SlotIdle, true);
            int columns = Mathf.Max(1, Mathf.FloorToInt(((RectTransform)parent).rect.width / Cell + 0.01f));
            Place(back.rectTransform, TopLeft, Middle,
                new Vector2((index % columns + 0.5f) * Cell, -(index / columns + 0.5f) * Cell), new Vector2(SlotSize, SlotSize));

            // Under the icon, so hovering lights the cell without tinting the item.
            Image hover = Fill("hover", back.transform, SlotHover, false);
            Stretch(hover.rectTransform);
            hover.gameObject.SetActive(false);

            Image icon = Fill("icon", back.transform, Color.white, false);
            Stretch(icon.rectTransform, 6f);
            icon.preserveAspect = true;
            icon.enabled = false;

            GameObject amount = new GameObject("amount", typeof(RectTransform));
            amount.transform.SetParent(back.transform, false);
            TextMeshProUGUI count = amount.AddComponent<TextMeshProUGUI>();
            Stretch(count.rectTransform, 4f);
            count.fontSize = 16f;
            count.alignment = TextAlignmentOptions.BottomRight;
            count.color = Color.white;
            count.raycastTarget = false;
            count.text = "";

            // The game's own element lends the count its font and the window its item tooltip.
            // MakeTipBox reads TipPrefab and nothing else sets it.
            GameObject prefab = ElementPrefab();
            InventoryElement game = prefab != null ? prefab.GetComponent<InventoryElement>() : null;
            if (game != null)
            {
                if (game.m_amount != null) count.font = game.m_amount.font;
                if (TerminalGui.TipPrefab == null && game.m_tooltip != null) TerminalGui.TipPrefab = game.m_tooltip.m_tooltipPrefab;
            }

            QuavevioSlot slot = back.gameObject.AddComponent<QuavevioSlot>();
            slot.Owner = owner;
            slot.Kind = kind;
            slot.Index = index;
            slot.Background = back;
            slot.Icon = icon;
            slot.Count = count;
            slot.Idle = back.color;
            slot.Highlight = hover.gameObject;
            return slot;
        }

        // Null outside a world, before the game has made its inventory screen.
        public static GameObject ElementPrefab()
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
        }

        // Switched off rather than destroyed: a disabled handler gets no events, and the
        // caller can still reach the parts it keeps.
        public static void Strip(InventoryElement element)
        {
            foreach (MonoBehaviour part in element.GetComponentsInChildren<MonoBehaviour>(true))
                if (part is IEventSystemHandler) part.enabled = false;
        }

        // --- paging -----------------------------------------------------------

        // Never 0, so a caller clamping its page to pages - 1 stays at page 0 when empty.
        public static int Pages(int count, int perPage)
        {
            perPage = Mathf.Max(1, perPage);
            return Mathf.Max(1, (count + perPage - 1) / perPage);
        }

        public static T OnPage<T>(List<T> rows, int page, int perPage, int index) where T : class
        {
            int at = page * perPage + index;
            return rows != null && at >= 0 && at < rows.Count ? rows[at] : null;
        }
    }
}

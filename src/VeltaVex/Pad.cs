using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VeltaVex;

// The window played with a gamepad: a focused control moved with the d-pad or left stick,
// pressed with A, and the window's own layers, paging and hints reached through callbacks.
internal class Pad : MonoBehaviour
{
    /// <summary>
    /// The tokens the "_pad" wordings use, each with the game's button name behind it.
    /// </summary>
    private static readonly Dictionary<string, string> Buttons = new Dictionary<string, string>
    {
        { "%A%", "JoyButtonA" }, { "%B%", "JoyButtonB" }, { "%X%", "JoyButtonX" }, { "%Y%", "JoyButtonY" },
        { "%LB%", "JoyLBumper" }, { "%RB%", "JoyRBumper" }, { "%LT%", "JoyLTrigger" }, { "%RT%", "JoyRTrigger" },
        { "%BACK%", "JoyBack" }, { "%START%", "JoyStart" }, { "%LS%", "JoyLStick" }, { "%RS%", "JoyRStick" }
    };

    // A held stick repeats its step after this long, so one push is one step.
    private const float Repeat = 0.25f;

    public Func<Transform> Layer;
    public Action Back, Close, Confirm;
    public Func<GameObject, int, bool> Page;
    public Func<string> Hints;
    public Func<Transform, GameObject> Default;
    public Func<GameObject, Vector2, bool> AtEnd;
    public Func<Vector2, bool> Steer;
    public RectTransform HintArea;

    private static GameObject _focused;
    private float _nextStep;
    private Text _hint;

    public GameObject Focus => Shown;

    // The focused control, while it is still on screen.
    private static GameObject Shown => _focused != null && _focused.activeInHierarchy ? _focused : null;

    public static bool Active => ZInput.IsGamepadActive();
    public static bool Split => IsHeld("JoyLTrigger");
    public static bool Move => IsHeld("JoyRTrigger");
    public static bool AltHeld => IsHeld("JoyButtonY");
    public static Vector2 RightStick => Active ? new Vector2(ZInput.GetJoyRightStickX(), ZInput.GetJoyRightStickY()) : Vector2.zero;

    /// <summary>
    /// The mouse, or while a pad is in use the middle of the focused control, so that what
    /// follows the pointer follows the focus.
    /// </summary>
    public static Vector3 Pointer
    {
        get
        {
            GameObject at = Active ? Shown : null;
            if (at != null && at.transform is RectTransform rt)
            {
                return rt.TransformPoint(rt.rect.center);
            }
            return Input.mousePosition;
        }
    }

    public static bool IsHeld(string button) => Active && ZInput.GetButton(button);

    public static string Named(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('%') < 0) return text;
        // The hint line is named afresh every frame, so only the buttons it names are looked up.
        foreach (KeyValuePair<string, string> b in Buttons)
            if (text.Contains(b.Key)) text = text.Replace(b.Key, "[" + ZInput.GetBoundKeyString(b.Value) + "]");
        if (!text.Contains("%DPAD%")) return text;
        // The d-pad as a whole is named by what its four buttons' names share.
        string up = ZInput.GetBoundKeyString("JoyDPadUp"), down = ZInput.GetBoundKeyString("JoyDPadDown");
        int same = 0;
        while (same < Mathf.Min(up.Length, down.Length) && up[same] == down[same]) same++;
        return text.Replace("%DPAD%", "[" + up.Substring(0, same).Trim() + "]");
    }

    private void OnDisable()
    {
        SetFocus(null);
        if (_hint != null) _hint.gameObject.SetActive(false);
    }

    private void Update()
    {
        ShowHints();
        Transform layer = Layer != null ? Layer() : null;
        if (!Active || layer == null) return;
        // Focus that left the layer (a dialog opened or closed) starts again at the layer's
        // default, or at its first control.
        if (Focus == null || !Focus.transform.IsChildOf(layer))
        {
            GameObject start = Default != null ? Default(layer) : null;
            SetFocus(start != null ? start : First(layer));
        }
        if (ZInput.GetButtonDown("JoyButtonB"))
        {
            Back?.Invoke();
            return;
        }
        if (ZInput.GetButtonDown("JoyStart"))
        {
            Close?.Invoke();
            return;
        }
        if (ZInput.GetButtonDown("JoyLBumper") && Page != null) Page(Focus, -1);
        if (ZInput.GetButtonDown("JoyRBumper") && Page != null) Page(Focus, 1);
        if (ZInput.GetButtonDown("JoyButtonA")) Press(PointerEventData.InputButton.Left);
        if (ZInput.GetButtonDown("JoyButtonX")) Press(PointerEventData.InputButton.Right);
        Vector2 dir = Direction();
        if (dir != Vector2.zero) Walk(layer, dir);
    }

    private Vector2 Direction()
    {
        if (ZInput.GetButtonDown("JoyDPadUp")) return Vector2.up;
        if (ZInput.GetButtonDown("JoyDPadDown")) return Vector2.down;
        if (ZInput.GetButtonDown("JoyDPadLeft")) return Vector2.left;
        if (ZInput.GetButtonDown("JoyDPadRight")) return Vector2.right;
        Vector2 stick = new Vector2(ZInput.GetJoyLeftStickX(), ZInput.GetJoyLeftStickY());
        if (stick.magnitude < 0.5f)
        {
            _nextStep = 0f;
            return Vector2.zero;
        }
        if (Time.unscaledTime < _nextStep) return Vector2.zero;
        _nextStep = Time.unscaledTime + Repeat;
        return Mathf.Abs(stick.x) > Mathf.Abs(stick.y) ? new Vector2(Mathf.Sign(stick.x), 0f) : new Vector2(0f, Mathf.Sign(stick.y));
    }

    private void Walk(Transform layer, Vector2 dir)
    {
        if (Steer != null && Steer(dir)) return;
        // A slider takes left and right as its own value.
        Slider slider = Focus != null ? Focus.GetComponent<Slider>() : null;
        if (slider != null && dir.x != 0f && slider.interactable)
        {
            slider.value += Mathf.Sign(dir.x) * (slider.wholeNumbers ? 1f : (slider.maxValue - slider.minValue) / 20f);
            return;
        }
        GameObject next = Nearest(layer, dir);
        if (next != null) SetFocus(next);
        else AtEnd?.Invoke(Focus, dir);
    }

    private static Vector2 Centre(GameObject go)
    {
        RectTransform rt = go.transform as RectTransform;
        return rt != null ? (Vector2)rt.TransformPoint(rt.rect.center) : (Vector2)go.transform.position;
    }

    // The controls that focus can rest on: slots and interactable selectables that show.
    private static List<GameObject> Targets(Transform layer)
    {
        List<GameObject> found = new List<GameObject>();
        foreach (QUAVEVIO.QuavevioSlot slot in layer.GetComponentsInChildren<QUAVEVIO.QuavevioSlot>())
            found.Add(slot.gameObject);
        // A cover as large as its layer only closes it when clicked; it is no control to rest on.
        Vector2 whole = layer is RectTransform lr ? lr.rect.size : new Vector2(float.MaxValue, float.MaxValue);
        foreach (Selectable s in layer.GetComponentsInChildren<Selectable>())
        {
            Vector2 size = ((RectTransform)s.transform).rect.size;
            if (s.interactable && !found.Contains(s.gameObject) && !(s is Scrollbar) && (size.x < whole.x || size.y < whole.y)) found.Add(s.gameObject);
        }
        return found;
    }

    private static GameObject First(Transform layer)
    {
        GameObject best = null;
        Vector2 at = Vector2.zero;
        foreach (GameObject go in Targets(layer))
        {
            Vector2 c = Centre(go);
            // Top-left first, as a reader would start.
            if (best == null || c.y > at.y + 1f || (Mathf.Abs(c.y - at.y) <= 1f && c.x < at.x))
            {
                best = go;
                at = c;
            }
        }
        return best;
    }

    // The nearest target that way, with sideways distance counting double so that a straight
    // neighbour wins over a nearer diagonal one.
    private GameObject Nearest(Transform layer, Vector2 dir)
    {
        if (Focus == null) return First(layer);
        Vector2 from = Centre(Focus);
        GameObject best = null;
        float bestScore = float.MaxValue;
        foreach (GameObject go in Targets(layer))
        {
            if (go == Focus) continue;
            Vector2 d = Centre(go) - from;
            float along = Vector2.Dot(d, dir);
            if (along <= 1f) continue;
            float across = Mathf.Abs(Vector2.Dot(d, new Vector2(-dir.y, dir.x)));
            if (across > along * 2f) continue;
            float score = along + across * 2f;
            if (score < bestScore)
            {
                bestScore = score;
                best = go;
            }
        }
        return best;
    }

    // Focus is shown as hover: the old control is told the pointer left and the new one that
    // it came, so slots light up and show their tooltips as they do for the mouse.
    private void SetFocus(GameObject go)
    {
        if (go == _focused) return;
        PointerEventData e = new PointerEventData(EventSystem.current);
        if (_focused != null)
            foreach (IPointerExitHandler h in _focused.GetComponents<IPointerExitHandler>()) h.OnPointerExit(e);
        _focused = go;
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(go);
        if (go != null)
            foreach (IPointerEnterHandler h in go.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(e);
    }

    // A press is the click the mouse would give, so every control answers it through its own
    // click handling.
    private void Press(PointerEventData.InputButton button)
    {
        GameObject at = Focus;
        if (at == null) return;
        InputField field = at.GetComponent<InputField>();
        if (field != null)
        {
            field.ActivateInputField();
            return;
        }
        // A dial has no click of its own, so A on it confirms its dialog, as Return does.
        if (button == PointerEventData.InputButton.Left && at.GetComponent<Slider>() != null)
        {
            Confirm?.Invoke();
            return;
        }
        PointerEventData e = new PointerEventData(EventSystem.current) { button = button, position = Centre(at) };
        IPointerClickHandler[] clicks = at.GetComponents<IPointerClickHandler>();
        foreach (IPointerClickHandler h in clicks) h.OnPointerClick(e);
        if (clicks.Length > 0 || button != PointerEventData.InputButton.Left) return;
        Toggle toggle = at.GetComponent<Toggle>();
        if (toggle != null) toggle.isOn = !toggle.isOn;
        Button b = at.GetComponent<Button>();
        if (b != null) b.onClick.Invoke();
    }

    private void ShowHints()
    {
        if (HintArea == null) return;
        if (_hint == null)
        {
            GameObject go = new GameObject("pad_hint", typeof(RectTransform));
            go.transform.SetParent(HintArea, false);
            QUAVEVIO.Widgets.Stretch((RectTransform)go.transform);
            _hint = go.AddComponent<Text>();
            _hint.font = GUIManager.Instance.AveriaSerifBold;
            _hint.fontSize = 16;
            _hint.alignment = TextAnchor.MiddleCenter;
            _hint.color = GUIManager.Instance.ValheimOrange;
            _hint.raycastTarget = false;
        }
        bool on = Active && Hints != null;
        if (_hint.gameObject.activeSelf != on) _hint.gameObject.SetActive(on);
        if (on) _hint.text = Named(Hints());
    }
}

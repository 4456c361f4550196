// Stand-in for the Unity engine's UI (UnityEngine.UI Selectable, Button, Toggle, Slider, Scrollbar): controls driven by the event system's pointer events.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
                    selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
                };
            }
        }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation { get { return new Navigation { mode = Mode.Automatic }; } }
    }

    // Transition and colours are kept as data; nothing is tinted.
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        protected bool isPointerInside, isPointerDown;

        // Interactable unless switched off here or by an enclosing CanvasGroup.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None) Select();
            isPointerDown = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) isPointerDown = false; }
        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }

        internal bool LeftClickable(PointerEventData e) { return e.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable(); }

        // Anchors the rect from lo to hi along the axis and across the whole other way.
        internal static void Span(RectTransform rt, bool vertical, float lo, float hi)
        {
            rt.anchorMin = vertical ? new Vector2(0f, lo) : new Vector2(lo, 0f);
            rt.anchorMax = vertical ? new Vector2(1f, hi) : new Vector2(hi, 1f);
        }

        // The pointer in the rect's own space.
        internal static Vector2 Local(RectTransform rt, Vector2 screen)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out Vector2 p);
            return p;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (LeftClickable(eventData)) onClick.Invoke();
        }
    }

    // The check graphic is shown by enabling it while the toggle is on.
    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public bool isOn { get { return _isOn; } set { Set(value, true); } }
        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

        private void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            Show();
            if (notify) onValueChanged.Invoke(value);
        }

        /// <summary>
        /// Unity leaves the check graphic enabled and cross-fades its alpha to 0 or 1. Here enabled
        /// follows isOn instead, and the graphic's alpha is left untouched.
        /// </summary>
        private void Show() { if (graphic != null) graphic.enabled = _isOn; }
        protected virtual void OnEnable() { Show(); }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (LeftClickable(eventData)) isOn = !isOn;
        }
    }

    // Pressing or dragging in the handle's parent rect sets the value from the pointer along the slider's axis.
    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        private float _min, _max = 1f, _value;
        private bool _whole;
        private RectTransform _fill, _handle;
        private Direction _direction;
        private Vector2 _offset;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get { return _fill; } set { _fill = value; Show(); } }
        public RectTransform handleRect { get { return _handle; } set { _handle = value; Show(); } }
        public Direction direction { get { return _direction; } set { _direction = value; Show(); } }
        public float minValue { get { return _min; } set { _min = value; Set(_value, true); Show(); } }
        public float maxValue { get { return _max; } set { _max = value; Set(_value, true); Show(); } }
        public bool wholeNumbers { get { return _whole; } set { _whole = value; Set(_value, true); Show(); } }
        public float value { get { return _whole ? Mathf.Round(_value) : _value; } set { Set(value, true); } }
        public float normalizedValue
        {
            get { return Mathf.Approximately(_min, _max) ? 0f : Mathf.InverseLerp(_min, _max, value); }
            set { this.value = Mathf.Lerp(_min, _max, value); }
        }
        public void SetValueWithoutNotify(float input) { Set(input, false); }

        private bool Vertical { get { return _direction == Direction.BottomToTop || _direction == Direction.TopToBottom; } }
        private bool Reversed { get { return _direction == Direction.RightToLeft || _direction == Direction.TopToBottom; } }

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(_min, _max), Mathf.Max(_min, _max));
            if (_whole) v = Mathf.Round(v);
            if (v == _value) return;
            _value = v;
            Show();
            if (notify) onValueChanged.Invoke(v);
        }

        // The fill stretches from the start to the value and the handle sits at the value.
        private void Show()
        {
            float n = Reversed ? 1f - normalizedValue : normalizedValue;
            // The fill is always sized through its anchors. Unity sets fillAmount instead when the
            // fill is an Image of the Filled type.
            if (_fill != null) Span(_fill, Vertical, Reversed ? n : 0f, Reversed ? 1f : n);
            if (_handle != null) Span(_handle, Vertical, n, n);
        }

        private RectTransform Area
        {
            get
            {
                RectTransform r = _handle != null ? _handle.parent as RectTransform : null;
                if (r == null && _fill != null) r = _fill.parent as RectTransform;
                // With neither a handle parent nor a fill parent, the slider's own rect takes
                // presses and drags. Unity's Slider ignores them in that case.
                return r != null ? r : (RectTransform)transform;
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!LeftClickable(eventData)) return;
            base.OnPointerDown(eventData);
            _offset = Vector2.zero;
            if (_handle != null && RectTransformUtility.RectangleContainsScreenPoint(_handle, eventData.position, null))
                _offset = Local(_handle, eventData.position) - _handle.rect.center;
            else Drag(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData) { if (LeftClickable(eventData)) Drag(eventData); }

        private void Drag(PointerEventData e)
        {
            RectTransform area = Area;
            Rect r = area.rect;
            Vector2 p = Local(area, e.position) - _offset;
            float size = Vertical ? r.height : r.width;
            if (size <= 0f) return;
            float n = Mathf.Clamp01(((Vertical ? p.y - r.yMin : p.x - r.xMin)) / size);
            normalizedValue = Reversed ? 1f - n : n;
        }
    }

    // The handle covers size of the track and moves along it with the value; dragging it moves the value, pressing beside it pages by size.
    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        private float _value, _size = 0.2f;
        /// <summary>
        /// No member here assigns _steps, so it stays 0 and value is never stepped. Unity exposes
        /// this setting as numberOfSteps.
        /// </summary>
        private int _steps;
        private RectTransform _handle;
        private Direction _direction;
        private Vector2 _offset;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public RectTransform handleRect { get { return _handle; } set { _handle = value; Show(); } }
        public Direction direction { get { return _direction; } set { _direction = value; Show(); } }
        public float size { get { return _size; } set { _size = Mathf.Clamp01(value); Show(); } }
        public float value
        {
            get { return _steps > 1 ? Mathf.Round(_value * (_steps - 1)) / (_steps - 1) : _value; }
            set { Set(value, true); }
        }
        public void SetValueWithoutNotify(float input) { Set(input, false); }

        private bool Vertical { get { return _direction == Direction.BottomToTop || _direction == Direction.TopToBottom; } }
        private bool Reversed { get { return _direction == Direction.RightToLeft || _direction == Direction.TopToBottom; } }

        private void Set(float input, bool notify)
        {
            float before = value;
            _value = Mathf.Clamp01(input);
            if (before == value) return;
            Show();
            if (notify) onValueChanged.Invoke(value);
        }

        private void Show()
        {
            if (_handle == null) return;
            float start = value * (1f - _size);
            if (Reversed) start = 1f - start - _size;
            Span(_handle, Vertical, start, start + _size);
        }

        private RectTransform Track { get { return _handle != null ? _handle.parent as RectTransform : null; } }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!LeftClickable(eventData)) return;
            base.OnPointerDown(eventData);
            if (_handle == null || RectTransformUtility.RectangleContainsScreenPoint(_handle, eventData.position, null)) return;
            // A press beside the handle pages towards the pointer.
            Vector2 p = Local(_handle, eventData.position) - _handle.rect.center;
            float along = Vertical ? p.y : p.x;
            bool up = along > 0f != Reversed;
            // This pages once per press. Unity's Scrollbar keeps repeating the step while the
            // button stays held beside the handle.
            value += up ? _size : -_size;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (!LeftClickable(eventData) || _handle == null) return;
            // The grip is measured where the press was, not where the drag was noticed.
            Vector2 at = eventData.pressPosition;
            _offset = RectTransformUtility.RectangleContainsScreenPoint(_handle, at, null) ? Local(_handle, at) - _handle.rect.center : Vector2.zero;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            RectTransform track = Track;
            if (!LeftClickable(eventData) || track == null) return;
            Rect r = track.rect;
            Vector2 p = Local(track, eventData.position) - _offset;
            float length = Vertical ? r.height : r.width;
            float room = length * (1f - _size);
            if (room <= 0f) return;
            float corner = (Vertical ? p.y - r.yMin : p.x - r.xMin) - length * _size * 0.5f;
            float n = Mathf.Clamp01(corner / room);
            value = Reversed ? 1f - n : n;
        }
    }
}

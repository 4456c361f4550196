// Stand-in for the Unity engine's UI (UnityEngine.EventSystems): the event system that raycasts the pointer over the UI each frame and sends enter/exit, press, click, drag, drop and scroll events up the hierarchy.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is dropped, unlike Unity, whose BaseEventData keeps it so the
        /// event can report the current selection and input module.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() { used = true; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        internal GameObject lastPress;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject currentSelectedGameObject { get; private set; }

        private readonly PointerEventData[] _buttons = new PointerEventData[3];
        private readonly List<GameObject> _hovered = new List<GameObject>();
        private bool _selecting;

        protected virtual void OnEnable() { if (current == null) current = this; }
        protected virtual void OnDisable() { if (current == this) current = null; }

        /// <summary>
        /// A selection request that arrives while another is being handled returns here without a
        /// message, whereas Unity also logs an error.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            // A handler that changes the selection again while being told of a change is ignored, as in the engine.
            if (_selecting || selected == currentSelectedGameObject) return;
            _selecting = true;
            try
            {
                var data = new BaseEventData(this);
                Execute<IDeselectHandler>(currentSelectedGameObject, h => h.OnDeselect(data));
                currentSelectedGameObject = selected;
                Execute<ISelectHandler>(selected, h => h.OnSelect(data));
            }
            finally { _selecting = false; }
        }

        // The GameObjects of every raycast target under the point, topmost first: root canvases by sortingOrder,
        // nested canvases with overrideSorting by theirs, and otherwise later in the hierarchy drawn on top.
        public static List<GameObject> Raycast(Vector2 screenPoint)
        {
            var hits = new List<(int sort, int seq, GameObject go)>();
            int seq = 0;
            // Every root canvas is hit-tested here, whether or not it carries a GraphicRaycaster,
            // which Unity requires. Mask or RectMask2D clipping never removes a hit.
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>())
            {
                if (!c.isRootCanvas) continue;
                Transform t = c.transform;
                bool screen = t is RectTransform rt && rt.IsScreen;
                // Only overlay canvases map the screen point as Unity does. For other render modes
                // the point is used directly as a world position, with no camera projection.
                Matrix4x4 up = screen || t.parent == null ? Matrix4x4.identity : t.parent.localToWorldMatrix;
                Rect r = !screen && t.parent is RectTransform prt ? prt.rect : new Rect(0f, 0f, 0f, 0f);
                Walk(t, up, r, screen, c.sortingOrder, true, screenPoint, hits, ref seq);
            }
            hits.Sort((a, b) => a.sort != b.sort ? b.sort.CompareTo(a.sort) : b.seq.CompareTo(a.seq));
            var result = new List<GameObject>(hits.Count);
            foreach (var h in hits) result.Add(h.go);
            return result;
        }

        // Each object's placement is built from its parent's as the walk goes down, rather than again from the root.
        private static void Walk(Transform t, Matrix4x4 up, Rect upRect, bool screen, int sort, bool blocks, Vector2 p, List<(int, int, GameObject)> hits, ref int seq)
        {
            if (!t.gameObject.activeSelf) return;
            Canvas canvas = t.GetComponent<Canvas>();
            if (canvas != null)
            {
                if (!canvas.enabled) return;
                if (canvas.overrideSorting) sort = canvas.sortingOrder;
            }
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) blocks = group.blocksRaycasts && (blocks || group.ignoreParentGroups);
            RectTransform rt = t as RectTransform;
            Rect r = rt != null ? rt.RectIn(upRect, screen) : new Rect(0f, 0f, 0f, 0f);
            Matrix4x4 m = (screen ? Matrix4x4.identity : up) * Matrix4x4.TRS(rt != null ? rt.PivotIn(upRect, screen) : t.localPosition, t.localRotation, t.localScale);
            Graphic g = t.GetComponent<Graphic>();
            if (blocks && g != null && g.enabled && g.raycastTarget)
            {
                Vector3 l = m.inverse.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
                if (l.x >= r.xMin && l.x <= r.xMax && l.y >= r.yMin && l.y <= r.yMax) hits.Add((sort, seq, t.gameObject));
            }
            seq++;
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), m, r, false, sort, blocks, p, hits, ref seq);
        }

        // One frame of the pointer: press and release per button, hover, drag while held, then the wheel.
        protected virtual void Update()
        {
            if (current == null) current = this;
            if (current != this) return;
            // Unity leaves this work to an input module component. Here the event system reads the
            // mouse itself through Input, so touches and keyboard or gamepad navigation send no
            // events.
            Vector2 pos = Input.mousePosition;
            List<GameObject> hits = Raycast(pos);
            GameObject over = hits.Count > 0 ? hits[0] : null;
            for (int b = 0; b < 3; b++)
            {
                PointerEventData e = _buttons[b] ?? (_buttons[b] = new PointerEventData(this) { button = (PointerEventData.InputButton)b, position = pos });
                e.delta = pos - e.position;
                e.position = pos;
                if (Input.GetMouseButtonDown(b)) Press(e, over);
                if (Input.GetMouseButtonUp(b)) Release(e, over);
                if (b == 0) Hover(e, over);
                if (Input.GetMouseButton(b)) Drag(e);
            }
            Vector2 wheel = Input.mouseScrollDelta;
            if (wheel.x != 0f || wheel.y != 0f)
            {
                PointerEventData e = _buttons[0];
                e.scrollDelta = wheel;
                ExecuteHierarchy<IScrollHandler>(over, h => h.OnScroll(e));
            }
        }

        private void Press(PointerEventData e, GameObject over)
        {
            e.eligibleForClick = true;
            e.dragging = false;
            e.pressPosition = e.position;
            // Pressing anything that cannot take the selection clears it, ending an edit in an input field.
            if (GetHandler<ISelectHandler>(over) != currentSelectedGameObject) SetSelectedGameObject(null);
            GameObject press = ExecuteHierarchy<IPointerDownHandler>(over, h => h.OnPointerDown(e));
            if (press == null) press = GetHandler<IPointerClickHandler>(over);
            float now = Time.unscaledTime;
            e.clickCount = press != null && press == e.lastPress && now - e.clickTime < 0.3f ? e.clickCount + 1 : 1;
            e.clickTime = now;
            e.lastPress = press;
            e.pointerPress = press;
            e.pointerDrag = GetHandler<IDragHandler>(over);
        }

        // The click goes to the pressed object if the release is over it; a drag that was going drops on what is under the pointer.
        private void Release(PointerEventData e, GameObject over)
        {
            Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
            if (e.eligibleForClick && e.pointerPress != null && e.pointerPress == GetHandler<IPointerClickHandler>(over))
                Execute<IPointerClickHandler>(e.pointerPress, h => h.OnPointerClick(e));
            if (e.pointerDrag != null && e.dragging) ExecuteHierarchy<IDropHandler>(over, h => h.OnDrop(e));
            e.eligibleForClick = false;
            e.pointerPress = null;
            if (e.pointerDrag != null && e.dragging) Execute<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
            e.dragging = false;
            e.pointerDrag = null;
        }

        // Exit goes to the objects the pointer left and enter to those it came to, each along its parents.
        private void Hover(PointerEventData e, GameObject over)
        {
            var chain = new List<GameObject>();
            for (Transform t = over != null ? over.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject g in _hovered.ToArray())
                if (!chain.Contains(g))
                {
                    _hovered.Remove(g);
                    Execute<IPointerExitHandler>(g, h => h.OnPointerExit(e));
                }
            e.pointerEnter = over;
            foreach (GameObject g in chain)
                if (!_hovered.Contains(g))
                {
                    _hovered.Add(g);
                    Execute<IPointerEnterHandler>(g, h => h.OnPointerEnter(e));
                }
        }

        private void Drag(PointerEventData e)
        {
            if (e.pointerDrag == null || (e.delta.x == 0f && e.delta.y == 0f)) return;
            if (!e.dragging && (e.pressPosition - e.position).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold)
            {
                Execute<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
                e.dragging = true;
            }
            if (!e.dragging) return;
            // Once a drag starts on something other than the pressed object, that press can no longer click.
            if (e.pointerPress != e.pointerDrag)
            {
                Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
                e.eligibleForClick = false;
                e.pointerPress = null;
            }
            Execute<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
        }

        // Handlers are the active and enabled components of the object that implement T.
        internal static bool Execute<T>(GameObject go, Action<T> call) where T : class
        {
            if (go == null) return false;
            bool any = false;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (!(c is T h) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                any = true;
                try { call(h); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            return any;
        }

        internal static GameObject GetHandler<T>(GameObject go) where T : class
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                foreach (Component c in t.GetComponents<Component>())
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call) where T : class
        {
            GameObject h = GetHandler<T>(go);
            Execute(h, call);
            return h;
        }
    }
}

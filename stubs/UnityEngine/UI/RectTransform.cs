// Stand-in for the Unity engine's UI (UnityEngine.RectTransform, RectTransformUtility): a Transform laid out in screen pixels from its parent's rect, anchors, pivot and size; y points up.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f), _anchoredPosition;
        private float _z;

        public Vector2 anchorMin { get { return _anchorMin; } set { _anchorMin = value; } }
        public Vector2 anchorMax { get { return _anchorMax; } set { _anchorMax = value; } }
        public Vector2 pivot { get { return _pivot; } set { _pivot = value; } }
        public Vector2 sizeDelta { get { return _sizeDelta; } set { _sizeDelta = value; } }
        public Vector2 anchoredPosition { get { return _anchoredPosition; } set { _anchoredPosition = value; } }

        // The offsets are the lower-left and upper-right corners measured from their anchors.
        public Vector2 offsetMin
        {
            get { return new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y); }
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += new Vector2(d.x * (1f - _pivot.x), d.y * (1f - _pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get { return new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y)); }
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += new Vector2(d.x * _pivot.x, d.y * _pivot.y);
            }
        }

        // A root overlay canvas covers the whole screen with its lower-left corner at 0,0.
        internal bool IsScreen
        {
            get
            {
                Canvas c = gameObject != null ? GetComponent<Canvas>() : null;
                return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay && c.isRootCanvas;
            }
        }

        private Rect ParentRect { get { RectTransform p = parent as RectTransform; return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f); } }

        public Rect rect { get { return RectIn(ParentRect, IsScreen); } }

        internal Rect RectIn(Rect p, bool screen)
        {
            // No canvas scale factor is applied here, so the overlay rect is always the full
            // screen in pixels. Unity divides the screen size by the canvas scaleFactor.
            Vector2 size = screen ? new Vector2(Screen.width, Screen.height)
                : new Vector2(p.width * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x, p.height * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
            return new Rect(-size.x * _pivot.x, -size.y * _pivot.y, size.x, size.y);
        }

        // The pivot in the parent's space: the anchor point the pivot picks between the anchors, plus anchoredPosition.
        internal Vector3 PivotIn(Rect p, bool screen)
        {
            if (screen) return new Vector3(Screen.width * _pivot.x, Screen.height * _pivot.y, _z);
            float ax = _anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x, ay = _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y;
            return new Vector3(p.x + p.width * ax + _anchoredPosition.x, p.y + p.height * ay + _anchoredPosition.y, _z);
        }

        public override Vector3 localPosition
        {
            get { return PivotIn(ParentRect, IsScreen); }
            set
            {
                Vector3 now = localPosition;
                _z = value.z;
                if (!IsScreen) _anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
            }
        }

        private Matrix4x4 Up { get { return parent == null || IsScreen ? Matrix4x4.identity : parent.localToWorldMatrix; } }
        public override Matrix4x4 localToWorldMatrix { get { return Up * Matrix4x4.TRS(localPosition, localRotation, localScale); } }
        public override Vector3 position
        {
            get { return Up.MultiplyPoint3x4(localPosition); }
            set { localPosition = Up.inverse.MultiplyPoint3x4(value); }
        }

        // Corners in the engine's order: lower-left, upper-left, upper-right, lower-right.
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }
    }

    // Screen points are world points on the overlay canvas, so the camera is not needed.
    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and true is always returned, whereas Unity returns false when the
        /// screen ray misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 p = rect.worldToLocalMatrix.MultiplyPoint3x4(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 p);
            Rect r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
    }
}

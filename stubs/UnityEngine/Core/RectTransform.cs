// Stand-in for the Unity engine: RectTransform (anchors, pivot, size; laid out against its parent or the canvas).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition;
        Vector2 _sizeDelta = new Vector2(100f, 100f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get { return _anchorMin; } set { _anchorMin = value; } }

        public Vector2 anchorMax { get { return _anchorMax; } set { _anchorMax = value; } }

        public Vector2 anchoredPosition { get { return _anchoredPosition; } set { _anchoredPosition = value; } }

        public Vector2 sizeDelta { get { return _sizeDelta; } set { _sizeDelta = value; } }

        public Vector2 pivot { get { return _pivot; } set { _pivot = value; } }

        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(_anchoredPosition.x, _anchoredPosition.y, localPos.z); }
            set { _anchoredPosition = new Vector2(value.x, value.y); localPos.z = value.z; }
        }

        // The overlay or camera canvas at the root of a UI tree is laid out against the screen.
        Canvas ScreenCanvas()
        {
            if (parentInternal is RectTransform || go == null)
                return null;
            Canvas c = go.GetComponent<Canvas>();
            return c != null && c.renderMode != RenderMode.WorldSpace ? c : null;
        }

        Vector2 ParentSize(out Vector2 parentMin)
        {
            if (parentInternal is RectTransform prt)
            {
                Rect r = prt.rect;
                parentMin = r.min;
                return r.size;
            }
            parentMin = Vector2.zero;
            return Vector2.zero;
        }

        public Vector2 offsetMin
        {
            get
            {
                return _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            }
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get
            {
                return _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            }
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                Canvas c = ScreenCanvas();
                if (c != null)
                {
                    float s = Mathf.Max(0.0001f, c.scaleFactor);
                    size = new Vector2(Screen.width / s, Screen.height / s);
                }
                else
                {
                    Vector2 pmin;
                    Vector2 psize = ParentSize(out pmin);
                    size = Vector2.Scale(psize, _anchorMax - _anchorMin) + _sizeDelta;
                }
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference()
        {
            Vector2 pmin;
            Vector2 psize = ParentSize(out pmin);
            Vector2 a = new Vector2(Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y));
            return pmin + Vector2.Scale(psize, a);
        }

        /// <summary>
        /// A camera-mode canvas at the root gets the screen centre with z 0 here, and GetLocalScale
        /// gives it the canvas scale factor, just as for an overlay canvas; Unity instead places
        /// and scales a camera-mode canvas in world space in front of its camera.
        /// </summary>
        internal override Vector3 GetLocalPosition()
        {
            if (ScreenCanvas() != null)
                return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            if (!(parentInternal is RectTransform))
                return localPos;
            Vector2 p = AnchorReference() + _anchoredPosition;
            return new Vector3(p.x, p.y, localPos.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            localPos = value;
            if (parentInternal is RectTransform)
                _anchoredPosition = new Vector2(value.x, value.y) - AnchorReference();
        }

        internal override Vector3 GetLocalScale()
        {
            Canvas c = ScreenCanvas();
            return c != null ? Vector3.one * c.scaleFactor : localScl;
        }

        /// <summary>
        /// An array that is null or shorter than four throws here, whereas Unity logs an error and
        /// returns without writing any corners.
        /// </summary>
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
            for (int i = 0; i < 4; i++)
                fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 pmin;
            Vector2 psize = ParentSize(out pmin);
            int i = (int)axis;
            Vector2 sd = _sizeDelta;
            sd[i] = size - psize[i] * (_anchorMax[i] - _anchorMin[i]);
            _sizeDelta = sd;
        }
    }
}

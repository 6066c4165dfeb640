// Stand-in for the Unity engine: ScrollRect (wheel and drag move the content, clamped to the viewport).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler,
        IDragHandler, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        Vector2 m_PointerStartLocal;
        Vector2 m_ContentStart;
        bool m_Dragging;

        protected ScrollRect()
        {
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        /// <summary>
        /// Elasticity, inertia and decelerationRate are stored but never read, and velocity is only
        /// ever zeroed. Unity moves the content each LateUpdate with elastic spring-back and
        /// inertia, but this stub has no per-frame movement, so Elastic content is clamped at once,
        /// just like Clamped.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float elasticity { get; set; } = 0.1f;

        public bool inertia { get; set; } = true;

        public float decelerationRate { get; set; } = 0.135f;

        public float scrollSensitivity { get; set; } = 1f;

        public Vector2 velocity { get; set; }

        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        protected RectTransform viewRect
        {
            get { return viewport != null ? viewport : GetComponent<RectTransform>(); }
        }

        // Content and view extents, both in the view's local space.
        bool Extents(out Vector2 contentMin, out Vector2 contentMax, out Vector2 viewMin, out Vector2 viewMax)
        {
            contentMin = contentMax = viewMin = viewMax = Vector2.zero;
            RectTransform view = viewRect;
            if (content == null || view == null)
                return false;
            Rect vr = view.rect;
            viewMin = vr.min;
            viewMax = vr.max;
            Vector3[] corners = new Vector3[4];
            content.GetWorldCorners(corners);
            contentMin = new Vector2(float.MaxValue, float.MaxValue);
            contentMax = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = view.InverseTransformPoint(corners[i]);
                contentMin = Vector2.Min(contentMin, new Vector2(p.x, p.y));
                contentMax = Vector2.Max(contentMax, new Vector2(p.x, p.y));
            }
            return true;
        }

        // How far the content must move (in view space) to sit inside the view; content smaller than the
        // view is held at its pivot side.
        Vector2 ClampOffset(Vector2 contentMin, Vector2 contentMax, Vector2 viewMin, Vector2 viewMax)
        {
            Vector2 offset = Vector2.zero;
            Vector2 pivot = content.pivot;
            for (int axis = 0; axis < 2; axis++)
            {
                if (axis == 0 && !horizontal || axis == 1 && !vertical)
                    continue;
                float cmin = contentMin[axis];
                float cmax = contentMax[axis];
                float excess = (viewMax[axis] - viewMin[axis]) - (cmax - cmin);
                if (excess > 0f)
                {
                    cmin -= excess * pivot[axis];
                    cmax += excess * (1f - pivot[axis]);
                }
                if (cmin > viewMin[axis])
                    offset[axis] = viewMin[axis] - cmin;
                else if (cmax < viewMax[axis])
                    offset[axis] = viewMax[axis] - cmax;
            }
            return offset;
        }

        void SetContentAnchoredPosition(Vector2 position)
        {
            if (content == null)
                return;
            if (!horizontal)
                position.x = content.anchoredPosition.x;
            if (!vertical)
                position.y = content.anchoredPosition.y;
            // Clamping runs here for every bounded movement type, and onValueChanged fires at once
            // on a change. Unity clamps only Clamped content, lets Elastic content overshoot with
            // rubber-banding, and raises onValueChanged from LateUpdate.
            if (movementType != MovementType.Unrestricted)
            {
                Vector2 old = content.anchoredPosition;
                content.anchoredPosition = position;
                Vector2 cmin, cmax, vmin, vmax;
                if (Extents(out cmin, out cmax, out vmin, out vmax))
                {
                    Vector2 off = ClampOffset(cmin, cmax, vmin, vmax);
                    position += ViewToContentParent(off);
                }
                content.anchoredPosition = old;
            }
            if (position != content.anchoredPosition)
            {
                content.anchoredPosition = position;
                onValueChanged.Invoke(normalizedPosition);
            }
        }

        // A view-space displacement expressed in the content's parent space (scale only; no rotation here).
        Vector2 ViewToContentParent(Vector2 viewDelta)
        {
            RectTransform view = viewRect;
            Transform parent = content.parent;
            if (view == null || parent == null)
                return viewDelta;
            Vector3 w = view.TransformVector(new Vector3(viewDelta.x, viewDelta.y, 0f));
            Vector3 p = parent.InverseTransformVector(w);
            return new Vector2(p.x, p.y);
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null)
                return;
            Vector2 delta = data.scrollDelta;
            // Wheel up moves the content down, showing what lies above.
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                    delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                    delta.x = delta.y;
                delta.y = 0f;
            }
            Vector2 position = content.anchoredPosition;
            position += delta * scrollSensitivity;
            SetContentAnchoredPosition(position);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null)
                return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position,
                eventData.pressEventCamera, out m_PointerStartLocal);
            m_ContentStart = content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null)
                return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position,
                eventData.pressEventCamera, out local))
                return;
            // The pointer delta is rescaled from view space to the content's parent space, whereas
            // Unity adds the view-space delta to the start position unchanged.
            Vector2 delta = ViewToContentParent(local - m_PointerStartLocal);
            SetContentAnchoredPosition(m_ContentStart + delta);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            m_Dragging = false;
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set
            {
                horizontalNormalizedPosition = value.x;
                verticalNormalizedPosition = value.y;
            }
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalized(0); }
            set { SetNormalized(0, value); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalized(1); }
            set { SetNormalized(1, value); }
        }

        float GetNormalized(int axis)
        {
            Vector2 cmin, cmax, vmin, vmax;
            if (!Extents(out cmin, out cmax, out vmin, out vmax))
                return 0f;
            float range = (cmax[axis] - cmin[axis]) - (vmax[axis] - vmin[axis]);
            if (range <= 0f)
                return vmin[axis] > cmin[axis] ? 1f : 0f;
            return (vmin[axis] - cmin[axis]) / range;
        }

        void SetNormalized(int axis, float value)
        {
            Vector2 cmin, cmax, vmin, vmax;
            if (content == null || !Extents(out cmin, out cmax, out vmin, out vmax))
                return;
            float range = (cmax[axis] - cmin[axis]) - (vmax[axis] - vmin[axis]);
            float wantedMin = vmin[axis] - value * range;
            Vector2 viewDelta = Vector2.zero;
            viewDelta[axis] = wantedMin - cmin[axis];
            Vector2 pos = content.anchoredPosition + ViewToContentParent(viewDelta);
            content.anchoredPosition = pos;
            // This fires even when the position did not change. Unity moves the content only for a
            // difference above 0.01 and reports the change from LateUpdate.
            onValueChanged.Invoke(normalizedPosition);
        }
    }
}

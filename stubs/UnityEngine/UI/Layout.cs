// Stand-in for the Unity engine: Mask, RectMask2D and ContentSizeFitter (mask raycast filter, preferred-size fitting).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's Mask, which clips its children through the stencil buffer, this stub clips
    /// nothing that is drawn and only filters raycasts.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        bool m_ShowMaskGraphic = true;
        Graphic m_Graphic;
        RectTransform m_RectTransform;

        protected Mask()
        {
        }

        public RectTransform rectTransform
        {
            get
            {
                if (m_RectTransform == null)
                    m_RectTransform = GetComponent<RectTransform>();
                return m_RectTransform;
            }
        }

        public bool showMaskGraphic
        {
            get { return m_ShowMaskGraphic; }
            set
            {
                if (m_ShowMaskGraphic == value)
                    return;
                m_ShowMaskGraphic = value;
                if (graphic != null)
                    graphic.SetMaterialDirty();
            }
        }

        public Graphic graphic
        {
            get
            {
                if (m_Graphic == null)
                    m_Graphic = GetComponent<Graphic>();
                return m_Graphic;
            }
        }

        // Points outside the mask's rect do not reach the graphics under it.
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
                return true;
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        }
    }

    /// <summary>
    /// Like the Mask here, this RectMask2D clips nothing that is drawn, unlike Unity's.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        RectTransform m_RectTransform;

        protected RectMask2D()
        {
        }

        public RectTransform rectTransform
        {
            get
            {
                if (m_RectTransform == null)
                    m_RectTransform = GetComponent<RectTransform>();
                return m_RectTransform;
            }
        }

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
                return true;
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        protected ContentSizeFitter()
        {
        }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;

        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        public virtual void SetLayoutHorizontal()
        {
            Fit(RectTransform.Axis.Horizontal, horizontalFit);
        }

        public virtual void SetLayoutVertical()
        {
            Fit(RectTransform.Axis.Vertical, verticalFit);
        }

        // Sizes the rect to the largest min/preferred size of the layout elements on this object.
        void Fit(RectTransform.Axis axis, FitMode mode)
        {
            if (mode == FitMode.Unconstrained)
                return;
            RectTransform rt = GetComponent<RectTransform>();
            if (rt == null)
                return;
            // Takes the largest value over every active ILayoutElement and ignores layoutPriority,
            // and PreferredSize reads only the preferred values. Unity's LayoutUtility uses only
            // the highest-priority elements and never returns a preferred size below the min size.
            float size = 0f;
            Component[] comps = GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                ILayoutElement e = comps[i] as ILayoutElement;
                if (e == null)
                    continue;
                Behaviour b = comps[i] as Behaviour;
                if (b != null && !b.isActiveAndEnabled)
                    continue;
                float v;
                if (axis == RectTransform.Axis.Horizontal)
                    v = mode == FitMode.MinSize ? e.minWidth : e.preferredWidth;
                else
                    v = mode == FitMode.MinSize ? e.minHeight : e.preferredHeight;
                size = Mathf.Max(size, v);
            }
            rt.SetSizeWithCurrentAnchors(axis, size);
        }

        internal void Apply()
        {
            SetLayoutHorizontal();
            SetLayoutVertical();
        }
    }
}

// Stand-in for the Unity engine: CanvasScaler (sets its canvas's scale factor from the screen size).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        public enum Unit
        {
            Centimeters = 0,
            Millimeters = 1,
            Inches = 2,
            Points = 3,
            Picas = 4
        }

        ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        float m_ScaleFactor = 1f;
        Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        float m_MatchWidthOrHeight;
        Unit m_PhysicalUnit = Unit.Points;
        float m_FallbackScreenDPI = 96f;
        float m_DefaultSpriteDPI = 96f;
        float m_DynamicPixelsPerUnit = 1f;
        float m_ReferencePixelsPerUnit = 100f;

        protected CanvasScaler()
        {
        }

        public ScaleMode uiScaleMode
        {
            get { return m_UiScaleMode; }
            set
            {
                m_UiScaleMode = value;
                // Each setter here applies the new value to the canvas at once, through Handle,
                // even while the scaler is disabled. Unity's setters only store the value, and the
                // scaler's next Update applies it.
                Handle();
            }
        }

        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set
            {
                m_ScaleFactor = Mathf.Max(0.01f, value);
                Handle();
            }
        }

        public Vector2 referenceResolution
        {
            get { return m_ReferenceResolution; }
            set
            {
                // Unity keeps each dimension at least a small positive value.
                const float min = 0.00001f;
                m_ReferenceResolution = new Vector2(Mathf.Max(min, value.x), Mathf.Max(min, value.y));
                Handle();
            }
        }

        public ScreenMatchMode screenMatchMode
        {
            get { return m_ScreenMatchMode; }
            set
            {
                m_ScreenMatchMode = value;
                Handle();
            }
        }

        public float matchWidthOrHeight
        {
            get { return m_MatchWidthOrHeight; }
            set
            {
                m_MatchWidthOrHeight = value;
                Handle();
            }
        }

        public Unit physicalUnit
        {
            get { return m_PhysicalUnit; }
            set
            {
                m_PhysicalUnit = value;
                Handle();
            }
        }

        public float fallbackScreenDPI
        {
            get { return m_FallbackScreenDPI; }
            set
            {
                m_FallbackScreenDPI = value;
                Handle();
            }
        }

        public float defaultSpriteDPI
        {
            get { return m_DefaultSpriteDPI; }
            set
            {
                m_DefaultSpriteDPI = Mathf.Max(1f, value);
                Handle();
            }
        }

        public float dynamicPixelsPerUnit
        {
            get { return m_DynamicPixelsPerUnit; }
            set
            {
                m_DynamicPixelsPerUnit = value;
                Handle();
            }
        }

        public float referencePixelsPerUnit
        {
            get { return m_ReferencePixelsPerUnit; }
            set
            {
                m_ReferencePixelsPerUnit = value;
                Handle();
            }
        }

        internal override void OnAttach()
        {
            base.OnAttach();
            Handle();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected override void OnDisable()
        {
            // A canvas without an active scaler is back at scale 1.
            Canvas c = GetComponent<Canvas>();
            // Only the scale factor is reset here, so the canvas keeps the last reference pixels
            // per unit the scaler wrote. Unity's OnDisable also sets that value back to 100.
            if (c != null)
                c.scaleFactor = 1f;
            base.OnDisable();
        }

        // Called each frame at the canvas update, and whenever a setting changes.
        protected virtual void Handle()
        {
            Canvas c = GetComponent<Canvas>();
            if (c == null || !c.isRootCanvas)
                return;
            if (c.renderMode == RenderMode.WorldSpace)
            {
                HandleWorldCanvas(c);
                return;
            }
            switch (m_UiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    HandleScaleWithScreenSize(c);
                    break;
                case ScaleMode.ConstantPhysicalSize:
                    HandleConstantPhysicalSize(c);
                    break;
                default:
                    HandleConstantPixelSize(c);
                    break;
            }
        }

        internal void UpdateForCanvas()
        {
            if (isActiveAndEnabled)
                Handle();
        }

        void HandleWorldCanvas(Canvas c)
        {
            c.scaleFactor = m_DynamicPixelsPerUnit;
            c.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }

        void HandleConstantPixelSize(Canvas c)
        {
            c.scaleFactor = m_ScaleFactor;
            c.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }

        void HandleScaleWithScreenSize(Canvas c)
        {
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            float factor;
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    factor = Mathf.Min(screen.x / m_ReferenceResolution.x, screen.y / m_ReferenceResolution.y);
                    break;
                case ScreenMatchMode.Shrink:
                    factor = Mathf.Max(screen.x / m_ReferenceResolution.x, screen.y / m_ReferenceResolution.y);
                    break;
                default:
                {
                    // Blend in log space, so a screen twice as wide and half as high at 0.5 keeps scale 1.
                    float logWidth = Mathf.Log(screen.x / m_ReferenceResolution.x, 2f);
                    float logHeight = Mathf.Log(screen.y / m_ReferenceResolution.y, 2f);
                    float blended = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
                    factor = Mathf.Pow(2f, blended);
                    break;
                }
            }
            c.scaleFactor = factor;
            c.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }

        void HandleConstantPhysicalSize(Canvas c)
        {
            // The fallback DPI is used every time in this stub. Unity reads Screen.dpi and uses
            // the fallback only when the screen reports 0.
            float dpi = m_FallbackScreenDPI;
            float target = 1f;
            switch (m_PhysicalUnit)
            {
                case Unit.Centimeters:
                    target = 2.54f;
                    break;
                case Unit.Millimeters:
                    target = 25.4f;
                    break;
                case Unit.Inches:
                    target = 1f;
                    break;
                case Unit.Points:
                    target = 72f;
                    break;
                case Unit.Picas:
                    target = 6f;
                    break;
            }
            c.scaleFactor = dpi / target;
            c.referencePixelsPerUnit = m_ReferencePixelsPerUnit * target / m_DefaultSpriteDPI;
        }
    }
}

// Stand-in for the Unity engine: Image (simple and filled quads; the sprite is kept, not sampled).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic, ICanvasRaycastFilter, ILayoutElement
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        public enum OriginHorizontal
        {
            Left = 0,
            Right = 1
        }

        public enum OriginVertical
        {
            Bottom = 0,
            Top = 1
        }

        public enum Origin90
        {
            BottomLeft = 0,
            TopLeft = 1,
            TopRight = 2,
            BottomRight = 3
        }

        public enum Origin180
        {
            Bottom = 0,
            Left = 1,
            Top = 2,
            Right = 3
        }

        public enum Origin360
        {
            Bottom = 0,
            Right = 1,
            Top = 2,
            Left = 3
        }

        Sprite m_Sprite;
        Type m_Type = Type.Simple;
        FillMethod m_FillMethod = FillMethod.Radial360;
        float m_FillAmount = 1f;
        bool m_FillClockwise = true;
        int m_FillOrigin;
        bool m_PreserveAspect;
        bool m_FillCenter = true;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                if (m_Sprite == value)
                    return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Type type
        {
            get { return m_Type; }
            set
            {
                if (m_Type == value)
                    return;
                m_Type = value;
                SetVerticesDirty();
            }
        }

        public FillMethod fillMethod
        {
            get { return m_FillMethod; }
            set
            {
                if (m_FillMethod == value)
                    return;
                m_FillMethod = value;
                m_FillOrigin = 0;
                SetVerticesDirty();
            }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set
            {
                float v = Mathf.Clamp01(value);
                if (m_FillAmount == v)
                    return;
                m_FillAmount = v;
                SetVerticesDirty();
            }
        }

        public bool fillClockwise
        {
            get { return m_FillClockwise; }
            set
            {
                m_FillClockwise = value;
                SetVerticesDirty();
            }
        }

        public int fillOrigin
        {
            get { return m_FillOrigin; }
            set
            {
                m_FillOrigin = value;
                SetVerticesDirty();
            }
        }

        public bool fillCenter
        {
            get { return m_FillCenter; }
            set
            {
                m_FillCenter = value;
                SetVerticesDirty();
            }
        }

        public bool preserveAspect
        {
            get { return m_PreserveAspect; }
            set
            {
                m_PreserveAspect = value;
                SetVerticesDirty();
            }
        }

        public float alphaHitTestMinimumThreshold { get; set; }

        /// <summary>
        /// useSpriteMesh and pixelsPerUnitMultiplier are stored but never change the mesh here,
        /// unlike Unity.
        /// </summary>
        public bool useSpriteMesh { get; set; }

        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public virtual float minWidth => 0f;

        /// <summary>
        /// The preferred sizes are fixed at 0 here. Unity derives them from the sprite's size and
        /// its pixels per unit.
        /// </summary>
        public virtual float preferredWidth => 0f;

        public virtual float flexibleWidth => -1f;

        public virtual float minHeight => 0f;

        public virtual float preferredHeight => 0f;

        public virtual float flexibleHeight => -1f;

        public virtual int layoutPriority => 0;

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        // Without pixel data the whole rect counts as opaque, as with Unity's default threshold of 0.
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            // The threshold is never read. Even above 1, where Unity rejects every point, this
            // returns true.
            return true;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Sliced and Tiled draw one whole-rect quad here, like Simple, and preserveAspect and
            // fillCenter change nothing. Unity slices by the sprite border, tiles, fits the
            // sprite's aspect or leaves out the centre.
            if (m_Type != Type.Filled || m_FillAmount >= 1f)
            {
                base.OnPopulateMesh(vh);
                return;
            }
            vh.Clear();
            // Unity generates no mesh for amounts below 0.001. Here any amount above 0 draws a
            // sliver.
            if (m_FillAmount <= 0f)
                return;
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            switch (m_FillMethod)
            {
                case FillMethod.Horizontal:
                {
                    float w = r.width * m_FillAmount;
                    float x0 = m_FillOrigin == (int)OriginHorizontal.Right ? r.xMax - w : r.xMin;
                    AddQuad(vh, new Rect(x0, r.yMin, w, r.height), r, c);
                    break;
                }
                case FillMethod.Vertical:
                {
                    float h = r.height * m_FillAmount;
                    float y0 = m_FillOrigin == (int)OriginVertical.Top ? r.yMax - h : r.yMin;
                    AddQuad(vh, new Rect(r.xMin, y0, r.width, h), r, c);
                    break;
                }
                default:
                    AddRadial(vh, r, c);
                    break;
            }
        }

        static void AddQuad(VertexHelper vh, Rect q, Rect full, Color32 c)
        {
            int s = vh.currentVertCount;
            vh.AddVert(new Vector3(q.xMin, q.yMin, 0f), c, Uv(full, q.xMin, q.yMin));
            vh.AddVert(new Vector3(q.xMin, q.yMax, 0f), c, Uv(full, q.xMin, q.yMax));
            vh.AddVert(new Vector3(q.xMax, q.yMax, 0f), c, Uv(full, q.xMax, q.yMax));
            vh.AddVert(new Vector3(q.xMax, q.yMin, 0f), c, Uv(full, q.xMax, q.yMin));
            vh.AddTriangle(s, s + 1, s + 2);
            vh.AddTriangle(s + 2, s + 3, s);
        }

        static Vector4 Uv(Rect full, float x, float y)
        {
            // UVs run from 0 to 1 across the rect, not over the sprite's texture coordinates as in
            // Unity.
            float u = full.width > 0f ? (x - full.xMin) / full.width : 0f;
            float v = full.height > 0f ? (y - full.yMin) / full.height : 0f;
            return new Vector4(u, v, 0f, 0f);
        }

        // A fan from the pivot corner or centre, sweeping fillAmount of the method's arc from the origin
        // side, its edge points on the rect's border.
        void AddRadial(VertexHelper vh, Rect r, Color32 c)
        {
            Vector2 centre;
            float startDeg;
            float arcDeg;
            switch (m_FillMethod)
            {
                case FillMethod.Radial90:
                {
                    Vector2[] corners = { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin) };
                    centre = corners[Mathf.Clamp(m_FillOrigin, 0, 3)];
                    // Clockwise from the corner's counter-clockwise edge.
                    float[] starts = { 90f, 0f, 270f, 180f };
                    startDeg = starts[Mathf.Clamp(m_FillOrigin, 0, 3)];
                    arcDeg = 90f;
                    break;
                }
                case FillMethod.Radial180:
                {
                    Vector2[] mids = { new Vector2(r.center.x, r.yMin), new Vector2(r.xMin, r.center.y), new Vector2(r.center.x, r.yMax), new Vector2(r.xMax, r.center.y) };
                    centre = mids[Mathf.Clamp(m_FillOrigin, 0, 3)];
                    float[] starts = { 180f, 90f, 0f, 270f };
                    startDeg = starts[Mathf.Clamp(m_FillOrigin, 0, 3)];
                    arcDeg = 180f;
                    break;
                }
                default:
                {
                    centre = r.center;
                    float[] starts = { 270f, 0f, 90f, 180f };
                    startDeg = starts[Mathf.Clamp(m_FillOrigin, 0, 3)];
                    arcDeg = 360f;
                    break;
                }
            }
            float sign = m_FillClockwise ? -1f : 1f;
            if (!m_FillClockwise && m_FillMethod != FillMethod.Radial360)
                startDeg += sign * -arcDeg;
            float sweep = arcDeg * m_FillAmount;
            // Unity cuts the radial fill exactly. Here a fan of steps at most 5 degrees wide meets
            // the border at each step, so a step that passes a rect corner trims a small triangle
            // off that corner.
            int steps = Mathf.Max(1, Mathf.CeilToInt(sweep / 5f));
            int s = vh.currentVertCount;
            vh.AddVert(new Vector3(centre.x, centre.y, 0f), c, Uv(r, centre.x, centre.y));
            for (int i = 0; i <= steps; i++)
            {
                float a = (startDeg + sign * sweep * i / steps) * Mathf.Deg2Rad;
                Vector2 p = EdgePoint(r, centre, new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
                vh.AddVert(new Vector3(p.x, p.y, 0f), c, Uv(r, p.x, p.y));
                if (i > 0)
                    vh.AddTriangle(s, s + i, s + i + 1);
            }
        }

        static Vector2 EdgePoint(Rect r, Vector2 from, Vector2 dir)
        {
            float t = float.MaxValue;
            if (dir.x > 1e-6f)
                t = Mathf.Min(t, (r.xMax - from.x) / dir.x);
            else if (dir.x < -1e-6f)
                t = Mathf.Min(t, (r.xMin - from.x) / dir.x);
            if (dir.y > 1e-6f)
                t = Mathf.Min(t, (r.yMax - from.y) / dir.y);
            else if (dir.y < -1e-6f)
                t = Mathf.Min(t, (r.yMin - from.y) / dir.y);
            if (t == float.MaxValue || t < 0f)
                t = 0f;
            return from + dir * t;
        }
    }

    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();

        void CalculateLayoutInputVertical();

        float minWidth { get; }

        float preferredWidth { get; }

        float flexibleWidth { get; }

        float minHeight { get; }

        float preferredHeight { get; }

        float flexibleHeight { get; }

        int layoutPriority { get; }
    }
}

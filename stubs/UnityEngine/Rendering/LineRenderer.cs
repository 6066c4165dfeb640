// Stand-in for the Unity engine: LineRenderer and TrailRenderer (points, widths and colours kept and given back).
using System.Collections.Generic;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        List<Vector3> m_Positions = new List<Vector3> { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f) };
        AnimationCurve m_WidthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        Gradient m_ColorGradient = new Gradient();

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public LineAlignment alignment { get; set; } = LineAlignment.View;

        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public Vector2 textureScale { get; set; } = new Vector2(1f, 1f);

        public float shadowBias { get; set; } = 0.5f;

        public bool generateLightingData { get; set; }

        public float widthMultiplier { get; set; } = 1f;

        public AnimationCurve widthCurve
        {
            get { return LineParts.CopyCurve(m_WidthCurve); }
            set { m_WidthCurve = value != null ? LineParts.CopyCurve(value) : AnimationCurve.Linear(0f, 1f, 1f, 1f); }
        }

        public float startWidth
        {
            get { return m_WidthCurve.Evaluate(0f) * widthMultiplier; }
            set { m_WidthCurve = LineParts.WithEnds(m_WidthCurve, value, endWidth, widthMultiplier, true); }
        }

        public float endWidth
        {
            get { return m_WidthCurve.Evaluate(1f) * widthMultiplier; }
            set { m_WidthCurve = LineParts.WithEnds(m_WidthCurve, startWidth, value, widthMultiplier, false); }
        }

        public Gradient colorGradient
        {
            get { return LineParts.CopyGradient(m_ColorGradient); }
            set { m_ColorGradient = value != null ? LineParts.CopyGradient(value) : new Gradient(); }
        }

        public Color startColor
        {
            get { return m_ColorGradient.Evaluate(0f); }
            set { m_ColorGradient = LineParts.TwoColors(value, endColor); }
        }

        public Color endColor
        {
            get { return m_ColorGradient.Evaluate(1f); }
            set { m_ColorGradient = LineParts.TwoColors(startColor, value); }
        }

        public int positionCount
        {
            get { return m_Positions.Count; }
            set { LineParts.Resize(m_Positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Count)
                throw new System.ArgumentOutOfRangeException(nameof(index), "SetPosition index out of bounds.");
            m_Positions[index] = position;
        }

        internal override bool TryGetGeometryBounds(out Bounds local)
        {
            return LineParts.PointBounds(m_Positions, Mathf.Max(startWidth, endWidth), out local);
        }

        internal override bool GeometryIsWorldSpace
        {
            get { return useWorldSpace; }
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        /// <summary>
        /// Nothing in this class adds to this list, so the trail stays empty and the bounds query
        /// reports no geometry, unlike Unity, where an emitting trail gains points as it moves and
        /// ages them out after time seconds.
        /// </summary>
        List<Vector3> m_Positions = new List<Vector3>();
        AnimationCurve m_WidthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        Gradient m_ColorGradient = new Gradient();

        public float time { get; set; } = 5f;

        public float minVertexDistance { get; set; } = 0.1f;

        public bool emitting { get; set; } = true;

        /// <summary>
        /// Nothing here reads this flag, so the object is never destroyed when its trail runs out,
        /// unlike Unity, which destroys it then.
        /// </summary>
        public bool autodestruct { get; set; }

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public LineAlignment alignment { get; set; } = LineAlignment.View;

        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public Vector2 textureScale { get; set; } = new Vector2(1f, 1f);

        public float shadowBias { get; set; }

        public bool generateLightingData { get; set; }

        public float widthMultiplier { get; set; } = 1f;

        public float startWidth
        {
            get { return m_WidthCurve.Evaluate(0f) * widthMultiplier; }
            set { m_WidthCurve = LineParts.WithEnds(m_WidthCurve, value, endWidth, widthMultiplier, true); }
        }

        public float endWidth
        {
            get { return m_WidthCurve.Evaluate(1f) * widthMultiplier; }
            set { m_WidthCurve = LineParts.WithEnds(m_WidthCurve, startWidth, value, widthMultiplier, false); }
        }

        public Gradient colorGradient
        {
            get { return LineParts.CopyGradient(m_ColorGradient); }
            set { m_ColorGradient = value != null ? LineParts.CopyGradient(value) : new Gradient(); }
        }

        public Color startColor
        {
            get { return m_ColorGradient.Evaluate(0f); }
            set { m_ColorGradient = LineParts.TwoColors(value, endColor); }
        }

        public Color endColor
        {
            get { return m_ColorGradient.Evaluate(1f); }
            set { m_ColorGradient = LineParts.TwoColors(startColor, value); }
        }

        // The trail's points (a real trail adds them as it moves; here only what is set is kept).
        public int positionCount
        {
            get { return m_Positions.Count; }
        }

        public void Clear()
        {
            m_Positions.Clear();
        }

        internal override bool TryGetGeometryBounds(out Bounds local)
        {
            return LineParts.PointBounds(m_Positions, Mathf.Max(startWidth, endWidth), out local);
        }

        internal override bool GeometryIsWorldSpace
        {
            get { return true; }
        }
    }

    // Shared helpers of the two line renderers (static only: components keep their own fields).
    internal static class LineParts
    {
        internal static AnimationCurve CopyCurve(AnimationCurve c)
        {
            return new AnimationCurve(c.keys);
        }

        internal static Gradient CopyGradient(Gradient g)
        {
            var copy = new Gradient();
            copy.SetKeys(g.colorKeys, g.alphaKeys);
            copy.mode = g.mode;
            return copy;
        }

        internal static Gradient TwoColors(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            return g;
        }

        // A straight curve between the new start and end widths, in units of the multiplier.
        internal static AnimationCurve WithEnds(AnimationCurve current, float start, float end, float multiplier, bool settingStart)
        {
            float m = Mathf.Approximately(multiplier, 0f) ? 1f : multiplier;
            return AnimationCurve.Linear(0f, start / m, 1f, end / m);
        }

        internal static void Resize(List<Vector3> points, int count)
        {
            count = Mathf.Max(0, count);
            while (points.Count > count)
                points.RemoveAt(points.Count - 1);
            while (points.Count < count)
                points.Add(new Vector3(0f, 0f, 0f));
        }

        internal static bool PointBounds(List<Vector3> points, float width, out Bounds b)
        {
            b = new Bounds();
            if (points.Count == 0)
                return false;
            b = new Bounds(points[0], new Vector3(0f, 0f, 0f));
            for (int i = 1; i < points.Count; i++)
                b.Encapsulate(points[i]);
            b.Expand(Mathf.Max(0f, width));
            return true;
        }
    }
}

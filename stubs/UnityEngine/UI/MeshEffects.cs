// Stand-in for the Unity engine: Shadow and Outline (mesh effects that add offset, tinted copies under the mesh).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Shadow : BaseMeshEffect
    {
        const float MaxEffectDistance = 600f;

        Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);
        bool m_UseGraphicAlpha = true;

        protected Shadow()
        {
        }

        public Color effectColor
        {
            get { return m_EffectColor; }
            set
            {
                m_EffectColor = value;
                Dirty();
            }
        }

        public Vector2 effectDistance
        {
            get { return m_EffectDistance; }
            set
            {
                m_EffectDistance = new Vector2(Mathf.Clamp(value.x, -MaxEffectDistance, MaxEffectDistance),
                    Mathf.Clamp(value.y, -MaxEffectDistance, MaxEffectDistance));
                Dirty();
            }
        }

        public bool useGraphicAlpha
        {
            get { return m_UseGraphicAlpha; }
            set
            {
                m_UseGraphicAlpha = value;
                Dirty();
            }
        }

        void Dirty()
        {
            if (graphic != null)
                graphic.SetVerticesDirty();
        }

        // The offsets at which copies are drawn: one for a shadow.
        internal virtual Vector2[] Offsets()
        {
            return new[] { m_EffectDistance };
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive())
                return;
            List<UIVertex> original = new List<UIVertex>();
            vh.GetUIVertexStream(original);
            List<UIVertex> result = new List<UIVertex>();
            foreach (Vector2 offset in Offsets())
            {
                for (int i = 0; i < original.Count; i++)
                {
                    UIVertex v = original[i];
                    v.position = new Vector3(v.position.x + offset.x, v.position.y + offset.y, v.position.z);
                    Color32 tint = m_EffectColor;
                    if (m_UseGraphicAlpha)
                        tint.a = (byte)(tint.a * original[i].color.a / 255);
                    v.color = tint;
                    result.Add(v);
                }
            }
            // The copies come first so the original draws over them.
            result.AddRange(original);
            vh.Clear();
            vh.AddUIVertexTriangleStream(result);
        }
    }

    public class Outline : Shadow
    {
        protected Outline()
        {
        }

        internal override Vector2[] Offsets()
        {
            Vector2 d = effectDistance;
            return new[] { new Vector2(d.x, d.y), new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), new Vector2(-d.x, -d.y) };
        }
    }
}

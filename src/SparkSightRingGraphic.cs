using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Ring inscribed in the RectTransform's rect: the outer radius is half the shorter side, the inner
/// one Thickness less. Drawn in the graphic's colour (gun sight pip, round spec ring).
/// </summary>
public class SparkSightRingGraphic : MaskableGraphic
{
    /// <summary>48 segments keep the ring round up to a few hundred pixels across.</summary>
    const int Segments = 48;

    [SerializeField] float _thickness = 2f;

    /// <summary>Ring width in rect units; a change rebuilds the mesh.</summary>
    public float Thickness
    {
        get { return _thickness; }
        set
        {
            if (_thickness == value)
            {
                return;
            }
            _thickness = value;
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = rectTransform.rect;
        float outerR = Mathf.Min(r.width, r.height) * 0.5f;
        // A thickness at or past the radius gives a filled disc (inner radius 0).
        float innerR = Mathf.Max(0f, outerR - _thickness);
        if (outerR <= 0f || innerR >= outerR)
        {
            return;
        }

        Vector2 center = r.center;
        var outer = new Vector2[Segments];
        var inner = new Vector2[Segments];
        for (int i = 0; i < Segments; i++)
        {
            float a = i * (Mathf.PI * 2f / Segments);
            var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            outer[i] = center + dir * outerR;
            inner[i] = center + dir * innerR;
        }
        SparkRectOutlineGraphic.AddBand(vh, outer, inner, color);
    }
}

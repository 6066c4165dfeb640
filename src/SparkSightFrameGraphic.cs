using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Gun sight frame: a rectangular band Thickness wide inside the RectTransform's rect, with each
/// corner cut at 45 degrees by Chamfer. Drawn in the graphic's colour.
/// </summary>
public class SparkSightFrameGraphic : MaskableGraphic
{
    /// <summary>tan(22.5°): how far an inner corner moves along an edge so the cut keeps the width.</summary>
    const float MiterK = 0.41421356f;

    [SerializeField] float _chamfer = 20f;
    [SerializeField] float _thickness = 2.5f;

    /// <summary>Length cut off each side at a corner, in rect units; a change rebuilds the mesh.</summary>
    public float Chamfer
    {
        get { return _chamfer; }
        set
        {
            if (_chamfer == value)
            {
                return;
            }
            _chamfer = value;
            SetVerticesDirty();
        }
    }

    /// <summary>Band width in rect units; a change rebuilds the mesh.</summary>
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
        float half = Mathf.Min(r.width, r.height) * 0.5f;
        float t = Mathf.Clamp(_thickness, 0f, half);
        float c = Mathf.Clamp(_chamfer, 0f, half);
        if (t <= 0f)
        {
            return;
        }
        // Inner points sit on the edges moved in by t; where two moved edges meet at a cut the
        // point shifts a further t * tan(22.5°), so the diagonal is as wide as the sides.
        float k = t * MiterK;

        // Octagon counter-clockwise from the left end of the bottom edge.
        var outer = new Vector2[]
        {
            new Vector2(r.xMin + c, r.yMin), new Vector2(r.xMax - c, r.yMin),
            new Vector2(r.xMax, r.yMin + c), new Vector2(r.xMax, r.yMax - c),
            new Vector2(r.xMax - c, r.yMax), new Vector2(r.xMin + c, r.yMax),
            new Vector2(r.xMin, r.yMax - c), new Vector2(r.xMin, r.yMin + c)
        };
        var inner = new Vector2[]
        {
            new Vector2(r.xMin + c + k, r.yMin + t), new Vector2(r.xMax - c - k, r.yMin + t),
            new Vector2(r.xMax - t, r.yMin + c + k), new Vector2(r.xMax - t, r.yMax - c - k),
            new Vector2(r.xMax - c - k, r.yMax - t), new Vector2(r.xMin + c + k, r.yMax - t),
            new Vector2(r.xMin + t, r.yMax - c - k), new Vector2(r.xMin + t, r.yMin + c + k)
        };
        SparkRectOutlineGraphic.AddBand(vh, outer, inner, color);
    }
}

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rectangle outline drawn inside the RectTransform's rect, Thickness units wide, in the graphic's
/// colour. Used as the square frame of the spec buttons.
/// </summary>
public class SparkRectOutlineGraphic : MaskableGraphic
{
    [SerializeField] float _thickness = 2f;

    /// <summary>Line width in rect units; a change rebuilds the mesh.</summary>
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
        // The line never grows past half the shorter side, where the outline turns into a filled
        // rectangle.
        float t = Mathf.Clamp(_thickness, 0f, Mathf.Min(r.width, r.height) * 0.5f);
        if (t <= 0f)
        {
            return;
        }

        var outer = new Vector2[]
        {
            new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin),
            new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax)
        };
        var inner = new Vector2[]
        {
            new Vector2(r.xMin + t, r.yMin + t), new Vector2(r.xMax - t, r.yMin + t),
            new Vector2(r.xMax - t, r.yMax - t), new Vector2(r.xMin + t, r.yMax - t)
        };
        AddBand(vh, outer, inner, color);
    }

    /// <summary>
    /// Closed band between two loops of the same length: vertex 2i is outer point i, 2i+1 the inner
    /// one, and each side is one quad. The sight frame and ring draw with it too.
    /// </summary>
    internal static void AddBand(VertexHelper vh, Vector2[] outer, Vector2[] inner, Color32 c)
    {
        int n = outer.Length;
        for (int i = 0; i < n; i++)
        {
            vh.AddVert(new Vector3(outer[i].x, outer[i].y, 0f), c, Vector4.zero);
            vh.AddVert(new Vector3(inner[i].x, inner[i].y, 0f), c, Vector4.zero);
        }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            vh.AddTriangle(2 * i, 2 * j, 2 * j + 1);
            vh.AddTriangle(2 * j + 1, 2 * i + 1, 2 * i);
        }
    }
}

/*
 * Draws HUD-style corner brackets, a side tick and a centre pip around a screen-pixel box by
 * building a ten-quad mesh in world space. SetBox first calls Ensure to create or reuse the host
 * object, mesh and material. It then has Put unproject each quad's pixel corners through the
 * camera at a fixed depth into shared static vertex and colour arrays, uploads them and shows the
 * renderer. Triangle indices are built once, so later calls only replace positions and colours.
 * Vertices are baked for the current camera pose, so SetBox must run again whenever the camera or
 * box moves.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// World-space quads mapped from screen pixels for HUD brackets + center pip.
/// </summary>
public static class SparkBraceOverlayDraw
{
    static readonly Color Brace = new Color(100f / 255f, 116f / 255f, 139f / 255f, 0.5f);
    /// <summary>
    /// Brightens each brace channel by 70/255 and raises alpha by 35%, capped at 1; for example,
    /// alpha 0.5 becomes 0.675.
    /// </summary>
    static readonly Color Tick = new Color(
        Mathf.Min(1f, Brace.r + (70f / 255f)),
        Mathf.Min(1f, Brace.g + (70f / 255f)),
        Mathf.Min(1f, Brace.b + (70f / 255f)),
        Mathf.Min(1f, Brace.a * 1.35f));
    static readonly Color PipCol = Color.white;
    /// <summary>
    /// There are eight corner arms, one side tick and one pip, so SetBox must fill exactly this
    /// many quads.
    /// </summary>
    const int QuadCount = 10;
    const float Pip = 2f;
    const string HostName = "Spark_BraceWorld";

    static Mesh _mesh; static MeshFilter _filter; static MeshRenderer _rend; static Material _mat;
    static readonly Vector3[] _pos = new Vector3[QuadCount * 4];
    static readonly Color[] _col = new Color[QuadCount * 4];
    static readonly int[] _tris = new int[QuadCount * 6];
    /// <summary>
    /// Set once the triangle indices have been written, so the topology is never rebuilt.
    /// </summary>
    static bool _topo;

    /// <summary>
    /// For example, a 20x30 box gives m=30, tickOut=12.6 and tickIn=4.2, while a 100-pixel box
    /// clamps to 16 and 6.
    /// </summary>
    public static void TickLengths(float boxW, float boxH, out float tickOut, out float tickIn)
    {
        float m = Mathf.Max(1f, Mathf.Max(boxW, boxH));
        tickOut = Mathf.Clamp(m * 0.42f, 5f, 16f);
        tickIn = Mathf.Clamp(m * 0.14f, 2f, 6f);
    }

    public static void SetBox(Camera cam, Rect box, float zCam)
    {
        if (cam == null) return;
        Ensure();
        float t = 0.5f, x0 = box.xMin, x1 = box.xMax, y0 = box.yMin, y1 = box.yMax;
        float cy = box.center.y, cx = box.center.x;
        float m = Mathf.Max(1f, Mathf.Max(x1 - x0, y1 - y0));
        float armH = Mathf.Clamp(m * 0.38f, 5f, 14f);
        // Arms are capped at 45% of each side so opposite arms never meet, then floored at twice
        // the thickness. For a 40x10 box, m=40 and armH=min(14, 18, 4.5)=4.5.
        armH = Mathf.Min(armH, (x1 - x0) * 0.45f, (y1 - y0) * 0.45f);
        armH = Mathf.Max(armH, t * 2f);
        float armV = Mathf.Clamp(m * 0.18f, 3f, 7f);
        armV = Mathf.Min(armV, armH, (y1 - y0) * 0.45f);
        armV = Mathf.Max(armV, t * 2f);
        TickLengths(x1 - x0, y1 - y0, out float tickOut, out float tickIn);
        int qi = 0;
        // Each corner gets a vertical bar and a horizontal bar of thickness t pixels. Screen y
        // grows upward, so y1 is the top edge.
        Put(qi++, cam, zCam, x0, y1 - armV, x0 + t, y1, Brace);
        Put(qi++, cam, zCam, x0, y1 - t, x0 + armH, y1, Brace);
        Put(qi++, cam, zCam, x0, y0, x0 + t, y0 + armV, Brace);
        Put(qi++, cam, zCam, x0, y0, x0 + armH, y0 + t, Brace);
        Put(qi++, cam, zCam, x1 - t, y1 - armV, x1, y1, Brace);
        Put(qi++, cam, zCam, x1 - armH, y1 - t, x1, y1, Brace);
        Put(qi++, cam, zCam, x1 - t, y0, x1, y0 + armV, Brace);
        Put(qi++, cam, zCam, x1 - armH, y0, x1, y0 + t, Brace);
        // The tick straddles the right edge at mid-height, extending tickOut inward and tickIn
        // outward.
        Put(qi++, cam, zCam, x1 - tickOut, cy - t * 0.5f, x1 + tickIn, cy + t * 0.5f, Tick);
        Put(qi, cam, zCam, cx - Pip * 0.5f, cy - Pip * 0.5f, cx + Pip * 0.5f, cy + Pip * 0.5f, PipCol);

        _mesh.vertices = _pos;
        _mesh.colors = _col;
        // Bounds are recalculated so that culling uses the new world positions.
        _mesh.RecalculateBounds();
        if (_rend != null) _rend.enabled = true;
    }

    public static void Hide()
    {
        if (_rend != null) _rend.enabled = false;
    }

    /// <summary>
    /// z is the distance from the camera in world units. Corners are stored bl, tl, tr, br to match
    /// the triangles (0,1,2) and (0,2,3).
    /// </summary>
    static void Put(int qi, Camera cam, float z, float x0, float y0, float x1, float y1, Color c)
    {
        var bl = cam.ScreenToWorldPoint(new Vector3(x0, y0, z));
        var tl = cam.ScreenToWorldPoint(new Vector3(x0, y1, z));
        var tr = cam.ScreenToWorldPoint(new Vector3(x1, y1, z));
        var br = cam.ScreenToWorldPoint(new Vector3(x1, y0, z));
        int v = qi * 4;
        _pos[v] = bl; _pos[v + 1] = tl; _pos[v + 2] = tr; _pos[v + 3] = br;
        _col[v] = c; _col[v + 1] = c; _col[v + 2] = c; _col[v + 3] = c;
    }

    static void Ensure()
    {
        if (_mesh != null && _rend != null && _mat != null) return;
        // Reuses an object with this name if one exists. A new one is kept across scene loads.
        var host = GameObject.Find(HostName);
        if (host == null)
        {
            host = new GameObject(HostName);
            Object.DontDestroyOnLoad(host);
        }
        // The host sits at the origin with unit scale, so the world positions from
        // ScreenToWorldPoint are rendered unchanged.
        host.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        host.transform.localScale = Vector3.one;
        _filter = host.GetComponent<MeshFilter>(); if (_filter == null) _filter = host.AddComponent<MeshFilter>();
        _rend = host.GetComponent<MeshRenderer>(); if (_rend == null) _rend = host.AddComponent<MeshRenderer>();
        if (_mesh == null)
        {
            _mesh = new Mesh { name = "SparkBraceWorld", hideFlags = HideFlags.DontSave };
            _mesh.MarkDynamic();
        }

        if (!_topo)
        {
            for (int i = 0; i < QuadCount; i++)
            {
                int v = i * 4, ti = i * 6;
                _tris[ti] = v; _tris[ti + 1] = v + 1; _tris[ti + 2] = v + 2;
                _tris[ti + 3] = v; _tris[ti + 4] = v + 2; _tris[ti + 5] = v + 3;
            }
            // Vertices are assigned before triangles, because a mesh rejects indices beyond its
            // current vertex count.
            _mesh.vertices = _pos;
            _mesh.colors = _col;
            _mesh.triangles = _tris;
            _topo = true;
        }

        _filter.sharedMesh = _mesh;
        var shader = Shader.Find("SPARK/BraceOverlay");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (_mat == null && shader != null)
            _mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, name = "SparkBraceWorldMat" };
        _rend.sharedMaterial = _mat;
        _rend.shadowCastingMode = ShadowCastingMode.Off;
        _rend.receiveShadows = false;
        _rend.lightProbeUsage = LightProbeUsage.Off;
        _rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
        _rend.allowOcclusionWhenDynamic = false;
        _rend.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        // Stays hidden until SetBox fills the vertices.
        _rend.enabled = false;
    }
}

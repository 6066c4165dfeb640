using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Screen marks on every live target within mark range; the locked one gets the bracket overlay.
/// </summary>
[DefaultExecutionOrder(480)]
public class SparkContactMarks : MonoBehaviour
{
    const string RootName = "Spark_Contact_Marks";
    const float EdgePx = 1.5f;
    const float MinSide = 10f;

    ShuttleFlightController _flight;
    RectTransform _root;
    readonly Dictionary<SparkTargetable, Mark> _marks = new Dictionary<SparkTargetable, Mark>();
    readonly List<SparkTargetable> _gone = new List<SparkTargetable>();
    readonly Vector3[] _corners = new Vector3[8];

    class Mark
    {
        public RectTransform Rt;
        public Image[] Edges;
    }

    /// <summary>Adds the marks once to the ship; a null flight does nothing.</summary>
    public static void Ensure(ShuttleFlightController flight)
    {
        if (flight == null)
            return;
        var marks = flight.GetComponent<SparkContactMarks>();
        if (marks == null)
            marks = flight.gameObject.AddComponent<SparkContactMarks>();
        marks._flight = flight;
    }

    void LateUpdate()
    {
        if (_root == null)
            BuildCanvas();

        Camera cam = Camera.main;
        Transform ship = _flight != null ? _flight.transform : transform;
        SparkTargetable locked = SparkTargetLock.Current;

        // Every mark starts the frame hidden; only targets that pass below show theirs.
        foreach (var m in _marks.Values)
            m.Rt.gameObject.SetActive(false);

        if (cam != null)
        {
            var all = Object.FindObjectsByType<SparkTargetable>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                // The locked target shows the brackets instead of its mark.
                if (t == null || t == locked || !IsLive(t) || IsSelf(t, ship))
                    continue;
                if (SparkWorldScale.DistanceMeters(ship.position, t.AimWorld) > SparkTargetLock.MarkRangeMeters)
                    continue;
                if (!TryScreenRect(cam, t, out Rect r))
                    continue;
                ShowMark(t, r);
            }
        }

        // Marks whose target was destroyed or has died are removed, not just hidden.
        _gone.Clear();
        foreach (var kv in _marks)
        {
            if (kv.Key == null || kv.Key.IsDestroyed)
                _gone.Add(kv.Key);
        }
        for (int i = 0; i < _gone.Count; i++)
        {
            if (_marks[_gone[i]].Rt != null)
                Destroy(_marks[_gone[i]].Rt.gameObject);
            _marks.Remove(_gone[i]);
        }

        if (cam != null && locked != null && IsLive(locked) && TryScreenRect(cam, locked, out Rect box))
            SparkBraceOverlayDraw.SetBox(cam, box, cam.nearClipPlane + 0.05f);
        else
            SparkBraceOverlayDraw.Hide();
    }

    void OnDisable()
    {
        SparkBraceOverlayDraw.Hide();
    }

    static bool IsLive(SparkTargetable t)
    {
        return t.isActiveAndEnabled && !t.IsDestroyed;
    }

    static bool IsSelf(SparkTargetable t, Transform ship)
    {
        var tr = t.transform;
        return tr == ship || tr.IsChildOf(ship) || ship.IsChildOf(tr);
    }

    /// <summary>
    /// Screen rectangle of the target's box corners in front of the camera; false when the target
    /// centre is behind it or the rectangle lies off screen.
    /// </summary>
    bool TryScreenRect(Camera cam, SparkTargetable t, out Rect rect)
    {
        rect = default;
        if (cam.WorldToScreenPoint(t.AimWorld).z <= 0.05f)
            return false;
        t.GetObbWorldCorners(_corners);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            Vector3 sp = cam.WorldToScreenPoint(_corners[i]);
            if (sp.z <= 0.05f)
                continue;
            minX = Mathf.Min(minX, sp.x);
            minY = Mathf.Min(minY, sp.y);
            maxX = Mathf.Max(maxX, sp.x);
            maxY = Mathf.Max(maxY, sp.y);
        }
        if (minX > maxX)
            return false;

        // Far or thin hulls still get a mark large enough to see.
        Vector2 c = new Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
        Vector2 size = new Vector2(Mathf.Max(MinSide, maxX - minX), Mathf.Max(MinSide, maxY - minY));
        rect = new Rect(c - size * 0.5f, size);
        return rect.xMax >= 0f && rect.yMax >= 0f && rect.xMin <= Screen.width && rect.yMin <= Screen.height;
    }

    void ShowMark(SparkTargetable t, Rect r)
    {
        if (!_marks.TryGetValue(t, out var m) || m.Rt == null)
        {
            m = BuildMark();
            _marks[t] = m;
        }
        m.Rt.gameObject.SetActive(true);
        // The canvas is in screen pixels, so the anchored position is the screen position.
        m.Rt.anchoredPosition = r.position;
        m.Rt.sizeDelta = r.size;
        Color col = SparkIff.MarkerColor(t);
        for (int i = 0; i < m.Edges.Length; i++)
            m.Edges[i].color = col;
    }

    void BuildCanvas()
    {
        // An older root from a previous build is dropped so two layers of marks never stack.
        Transform stale = transform.Find(RootName);
        if (stale != null)
            Destroy(stale.gameObject);
        _marks.Clear();

        var go = new GameObject(RootName, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Below the pilot HUD (80) and the target strip (410), so marks never cover controls.
        canvas.sortingOrder = 60;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.scaleFactor = 1f;
        _root = go.GetComponent<RectTransform>();
    }

    Mark BuildMark()
    {
        var go = new GameObject("Mark", typeof(RectTransform));
        go.transform.SetParent(_root, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.zero;
        rt.pivot = Vector2.zero;
        var m = new Mark { Rt = rt, Edges = new Image[4] };
        // Four thin edges: bottom, top, left, right.
        m.Edges[0] = MakeEdge(rt, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, EdgePx));
        m.Edges[1] = MakeEdge(rt, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, EdgePx));
        m.Edges[2] = MakeEdge(rt, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(EdgePx, 0f));
        m.Edges[3] = MakeEdge(rt, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(EdgePx, 0f));
        return m;
    }

    static Image MakeEdge(RectTransform parent, Vector2 aMin, Vector2 aMax, Vector2 size)
    {
        var go = new GameObject("Edge", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = aMin;
        rt.anchorMax = aMax;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = Vector2.zero;
        var img = go.AddComponent<Image>();
        // Marks never take the pointer, so scene clicks pass through to the lock.
        img.raycastTarget = false;
        return img;
    }
}

/*
 * Shows a top-center screen overlay row with the locked target's name, range and hull percentage,
 * visible only while SparkTargetLock.Current is set. Ensure or Awake wire the component to the
 * ship's ShuttleFlightController and build a Canvas child with one panel and one Text label. Each
 * LateUpdate re-checks the build, toggles the canvas on the lock state and rewrites the label. The
 * execution order of 500 runs LateUpdate after the lock component (order 45), so the row reads the
 * target already resolved that frame.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// NMS-style <b>top-center only</b> target readout:
/// <c>Name · 168 m · Hull 87%</c>
/// Marks are world tags; locks show only this row.
/// </summary>
[DefaultExecutionOrder(500)]
public class SparkTargetHud : MonoBehaviour
{
    const string RootName = "Spark_Target_HUD";
    static readonly Color TextCol = new Color(0.86f, 0.88f, 0.92f, 0.85f);

    /// <summary>
    /// Starts at -1 so the first BuildIfNeeded always builds; whenever this differs from
    /// VisualVersion the UI is torn down and rebuilt.
    /// </summary>
    int _visualVersion = -1;
    const int VisualVersion = 21; // top-center only — no flight mark brackets

    ShuttleFlightController _flight;
    Canvas _canvas;
    RectTransform _panel;
    Text _label;

    /// <summary>
    /// Adds the component when missing. AddComponent runs Awake right away, which may already
    /// build; the explicit flight assignment afterwards wins over Awake's GetComponent lookup.
    /// </summary>
    public static void Ensure(ShuttleFlightController flight)
    {
        if (flight == null)
            return;
        SparkIff.EnsureLoaded();
        var hud = flight.GetComponent<SparkTargetHud>();
        if (hud == null)
            hud = flight.gameObject.AddComponent<SparkTargetHud>();
        hud._flight = flight;
        hud.BuildIfNeeded();
    }

    void Awake()
    {
        if (_flight == null)
            _flight = GetComponent<ShuttleFlightController>();
        SparkIff.EnsureLoaded();
        BuildIfNeeded();
    }

    void LateUpdate()
    {
        // Rebuilds if the canvas or label was destroyed from outside, so the row recovers without
        // a new Ensure call.
        BuildIfNeeded();
        if (_canvas == null)
            return;

        Camera cam = Camera.main;
        Transform ship = _flight != null ? _flight.transform : null;
        SparkTargetable locked = SparkTargetLock.Current;
        bool show = locked != null;
        // SetActive is called only on a change, not every frame.
        if (_canvas.gameObject.activeSelf != show)
            _canvas.gameObject.SetActive(show);

        UpdateTopLabel(locked, ship, cam);
    }

    void UpdateTopLabel(SparkTargetable locked, Transform ship, Camera cam)
    {
        if (_panel == null || _label == null)
            return;
        if (locked == null)
        {
            _panel.gameObject.SetActive(false);
            return;
        }

        _panel.gameObject.SetActive(true);
        // Range is measured to the centre of the target's local bounds in world space when it has
        // bounds, otherwise to its WorldPosition.
        Vector3 aim = locked.WorldPosition;
        if (locked.TryGetLocalBounds(out var b))
            aim = locked.transform.TransformPoint(b.center);

        // Falls back from ship to camera distance (converted from units to meters) and finally to
        // 0 m when neither exists.
        float rangeM = ship != null
            ? SparkWorldScale.DistanceMeters(ship.position, aim)
            : cam != null
                ? SparkWorldScale.UnitsToMeters(Vector3.Distance(cam.transform.position, aim))
                : 0f;
        // A negative HullFrac means no hull value, shown as a dash; e.g. 0.874 becomes
        // RoundToInt(87.4) = 87, shown as "87%".
        string hull = "—";
        float hf = locked.HullFrac;
        if (hf >= 0f)
            hull = Mathf.RoundToInt(hf * 100f).ToString() + "%";

        _label.text = $"{locked.DisplayLabel} · {SparkWorldScale.FormatRangeWithLight(rangeM)} · Hull {hull}";
    }

    void BuildIfNeeded()
    {
        // Skips the rebuild only when the version matches and both the canvas and the label still
        // exist.
        if (_visualVersion == VisualVersion &&
            _canvas != null &&
            _label != null)
            return;

        // Clears the references first so a partly built UI is never reused.
        _visualVersion = VisualVersion;
        _canvas = null;
        _panel = null;
        _label = null;

        // Removes any earlier root with the same name under this object, so rebuilds never stack
        // duplicate canvases.
        Transform staleRoot = transform.Find(RootName);
        if (staleRoot != null)
            Retire(staleRoot.gameObject);

        var go = new GameObject(RootName, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        _canvas = go.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 410 decides which overlay canvases this row draws above or below; the
        // constant pixel size keeps the 920×30 px panel unscaled at any resolution.
        _canvas.sortingOrder = 410;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.scaleFactor = 1f;

        BuildTopPanel(go.transform);
        // Starts hidden; LateUpdate turns it on only while a lock exists.
        _canvas.gameObject.SetActive(false);
    }

    static void Retire(GameObject go)
    {
        if (go == null)
            return;
        // Renaming and detaching take effect at once, while Destroy is deferred to the end of the
        // frame, so a rebuild in the same frame cannot find the old root by name.
        go.name = "_Spark_Target_HUD_Retired";
        go.transform.SetParent(null, false);
        go.SetActive(false);
        // Destroy is used in play mode, and DestroyImmediate in the editor, where Destroy is not
        // allowed.
        if (Application.isPlaying)
            Destroy(go);
        else
            DestroyImmediate(go);
    }

    void BuildTopPanel(Transform root)
    {
        var panelGo = new GameObject("Panel", typeof(RectTransform));
        panelGo.transform.SetParent(root, false);
        _panel = panelGo.GetComponent<RectTransform>();
        // Anchored and pivoted at the top-center of the screen, hanging 22 px below the top edge.
        _panel.anchorMin = new Vector2(0.5f, 1f);
        _panel.anchorMax = new Vector2(0.5f, 1f);
        _panel.pivot = new Vector2(0.5f, 1f);
        _panel.sizeDelta = new Vector2(920f, 30f);
        _panel.anchoredPosition = new Vector2(0f, -22f);

        var bg = panelGo.AddComponent<Image>();
        bg.color = new Color(0.02f, 0.06f, 0.1f, 0.45f);
        bg.raycastTarget = false;

        var labelGo = new GameObject("Label", typeof(RectTransform));
        labelGo.transform.SetParent(panelGo.transform, false);
        var lt = labelGo.GetComponent<RectTransform>();
        lt.anchorMin = Vector2.zero;
        lt.anchorMax = Vector2.one;
        // The label fills the panel minus 12 px left and right and 2 px top and bottom; overflow
        // keeps long rows on one line instead of wrapping.
        lt.offsetMin = new Vector2(12f, 2f);
        lt.offsetMax = new Vector2(-12f, -2f);
        _label = labelGo.AddComponent<Text>();
        _label.font = UiFont();
        _label.fontSize = 14;
        _label.alignment = TextAnchor.MiddleCenter;
        _label.color = TextCol;
        _label.raycastTarget = false;
        _label.horizontalOverflow = HorizontalWrapMode.Overflow;
    }

    static Font UiFont()
    {
        // Tries the built-in LegacyRuntime font first and uses Arial.ttf when that returns null.
        var f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (f == null)
            f = Resources.GetBuiltinResource<Font>("Arial.ttf");
        return f;
    }
}

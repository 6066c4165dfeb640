/*
 * Builds a centred crosshair on a screen-overlay canvas under the flight controller's object and
 * keeps that canvas switched off. Ensure adds or reuses the component and binds the controller.
 * Awake, Ensure and LateUpdate all route through BuildIfNeeded, which reuses children found by
 * name instead of duplicating them. Each LateUpdate deactivates the canvas if anything turned it
 * on. With execution order 50, it runs after default-order scripts in the same frame.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Minimal crosshair — built on demand but kept hidden; its canvas is deactivated every frame.
/// </summary>
[DefaultExecutionOrder(50)]
public class SparkLookCursor : MonoBehaviour
{
    const string RootName = "Spark_Look_Cursor";
    ShuttleFlightController _flight;
    Canvas _canvas;
    RectTransform _mark;

    public static void Ensure(ShuttleFlightController flight)
    {
        if (flight == null) return;
        var comp = flight.GetComponent<SparkLookCursor>();
        // On an active object, AddComponent runs Awake immediately, so the canvas may already
        // exist and the BuildIfNeeded call below returns early.
        if (comp == null)
            comp = flight.gameObject.AddComponent<SparkLookCursor>();
        comp._flight = flight;
        comp.BuildIfNeeded();
    }

    void Awake()
    {
        if (_flight == null)
            _flight = GetComponent<ShuttleFlightController>();
        BuildIfNeeded();
    }

    void LateUpdate()
    {
        // Rebuilds if the mark was destroyed, reusing the existing canvas object when it is still
        // there.
        if (_mark == null)
            BuildIfNeeded();
        if (_canvas == null) return;
        if (_canvas.gameObject.activeSelf)
            _canvas.gameObject.SetActive(false);
    }

    void BuildIfNeeded()
    {
        // Only when both references are set is there nothing to do. Otherwise the canvas and mark
        // are found or created again.
        if (_canvas != null && _mark != null) return;

        var existing = transform.Find(RootName);
        GameObject cvGo;
        if (existing != null)
        {
            cvGo = existing.gameObject;
        }
        else
        {
            cvGo = new GameObject(RootName, typeof(RectTransform));
            cvGo.transform.SetParent(transform, false);
        }

        _canvas = cvGo.GetComponent<Canvas>();
        if (_canvas == null)
            _canvas = cvGo.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 400 draws above overlay canvases with a lower order.
        _canvas.sortingOrder = 400;
        if (cvGo.GetComponent<CanvasScaler>() == null)
        {
            var scaler = cvGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against 1920×1080, so the 28-unit mark keeps its relative size on other
            // resolutions.
            scaler.referenceResolution = new Vector2(1920, 1080);
        }

        var markT = cvGo.transform.Find("Mark");
        if (markT == null)
        {
            var mark = new GameObject("Mark", typeof(RectTransform));
            mark.transform.SetParent(cvGo.transform, false);
            _mark = mark.GetComponent<RectTransform>();
            _mark.anchorMin = new Vector2(0.5f, 0.5f);
            _mark.anchorMax = new Vector2(0.5f, 0.5f);
            _mark.pivot = new Vector2(0.5f, 0.5f);
            _mark.sizeDelta = new Vector2(28f, 28f);
            _mark.anchoredPosition = Vector2.zero;
            // Three centred pieces make a plus with a dot: an 18×2 horizontal bar, a 2×18 vertical
            // bar and a 4×4 centre.
            MakeBar(_mark, "H", new Vector2(18f, 2f), Vector2.zero);
            MakeBar(_mark, "V", new Vector2(2f, 18f), Vector2.zero);
            MakeBar(_mark, "Dot", new Vector2(4f, 4f), Vector2.zero);
        }
        else
        {
            _mark = markT as RectTransform;
        }

        // The canvas is built inactive, matching what LateUpdate enforces every frame.
        cvGo.SetActive(false);
    }

    static void MakeBar(RectTransform parent, string name, Vector2 size, Vector2 pos)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        var img = go.AddComponent<Image>();
        img.color = new Color(0.75f, 0.95f, 1f, 0.9f);
        // Crosshair pieces ignore raycasts, so they never block UI clicks.
        img.raycastTarget = false;
    }
}

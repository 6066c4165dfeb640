/*
 * Builds a world-space UI panel that lies flat on the plane this component sits on, run from the
 * component's context menu, also in edit mode. SetupWallMonitor removes any earlier canvas and
 * makes sure the scene has an EventSystem. It then sizes a canvas to the plane's scaled mesh and
 * hands it to BuildUi, which adds a background, a title and three buttons. Each text element first
 * tries a TextMesh Pro font and is swapped for a legacy Text with a built-in font when none loads.
 * Each button gets a click stub that logs its own message.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

[ExecuteAlways]
public class CreateWallMonitor : MonoBehaviour
{
    const string CanvasName = "Canvas_Screen";
    /// <summary>
    /// Lifts the canvas off the plane along its normal so the two don't overlap in depth; the same
    /// value is reused as the world size of one UI unit.
    /// </summary>
    const float NormalPush = 0.01f;
    const float PlaneMeshSize = 10f;

    const float UiPixelsPerUnit = 100f;

    [ContextMenu("Setup Wall Monitor")]
    public void SetupWallMonitor()
    {
        // Deleting the earlier canvas first makes the command rebuild the monitor rather than
        // stack a second one; DestroyImmediate is needed because it runs in edit mode.
        Transform oldCanvas = transform.Find(CanvasName);
        if (oldCanvas != null)
            DestroyImmediate(oldCanvas.gameObject);

        EnsureEventSystem();

        float worldW = PlaneMeshSize * Mathf.Abs(transform.localScale.x);
        float worldH = PlaneMeshSize * Mathf.Abs(transform.localScale.z);

        GameObject canvasGo = new GameObject(CanvasName, typeof(RectTransform));
        canvasGo.transform.SetParent(transform, false);

        RectTransform canvasRt = canvasGo.GetComponent<RectTransform>();
        // Turning 90 degrees about X lays the canvas into the plane with its front facing the
        // plane's up and its own up running along the plane's Z.
        canvasRt.localRotation = Quaternion.Euler(90f, 0f, 0f);
        canvasRt.localPosition = new Vector3(0f, NormalPush, 0f);
        // Dividing out the plane's scale makes one UI unit 0.01 world units, so 100 UI units fill
        // one world unit, matching UiPixelsPerUnit.
        canvasRt.localScale = new Vector3(NormalPush / Mathf.Abs(transform.localScale.x),
            NormalPush / Mathf.Abs(transform.localScale.z), NormalPush);
        canvasRt.pivot = new Vector2(0.5f, 0.5f);
        canvasRt.anchorMin = new Vector2(0.5f, 0.5f);
        canvasRt.anchorMax = new Vector2(0.5f, 0.5f);
        // Center anchors under a parent with no rect make sizeDelta the whole canvas size: a plane
        // scaled (2, 1, 1.5) gives 20 by 15 world units, so 2000 by 1500 UI units, which at 0.01
        // world units each covers it exactly.
        canvasRt.sizeDelta = new Vector2(worldW * UiPixelsPerUnit, worldH * UiPixelsPerUnit);
        canvasRt.anchoredPosition3D = new Vector3(0f, NormalPush, 0f);

        Canvas canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = Camera.main;
        canvas.sortingOrder = 20;

        CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.dynamicPixelsPerUnit = PlaneMeshSize;

        canvasGo.AddComponent<GraphicRaycaster>();

        BuildUi(canvasRt, worldW * UiPixelsPerUnit, worldH * UiPixelsPerUnit);

        Debug.Log($"[CreateWallMonitor] Wall monitor ready on '{gameObject.name}'.");
    }

    static void BuildUi(RectTransform canvasRt, float w, float h)
    {
        // Dark cyan background.
        RectTransform bg = CreateUiObject("Background", canvasRt);
        // Created first, the background is the earliest sibling and draws behind the title and
        // buttons; as a raycast target it catches clicks on the panel's empty areas.
        StretchFull(bg);
        Image bgImg = bg.gameObject.AddComponent<Image>();
        bgImg.color = new Color(0.02f, 0.12f, 0.18f, 0.82f);
        bgImg.raycastTarget = true;

        RectTransform title = CreateUiObject("Title", canvasRt);
        title.anchorMin = new Vector2(0.05f, 0.82f);
        title.anchorMax = new Vector2(0.95f, 0.96f);
        title.offsetMin = Vector2.zero;
        title.offsetMax = Vector2.zero;

        TextMeshProUGUI titleTmp = title.gameObject.AddComponent<TextMeshProUGUI>();
        titleTmp.text = "SPARK COMMAND BRIDGE - SYSTEM ONLINE";
        // The title size follows canvas height: h = 500 gives 27.5, while h = 1500 gives 82.5,
        // which is capped at 48.
        titleTmp.fontSize = Mathf.Clamp(h * 0.055f, 18f, 48f);
        titleTmp.alignment = TextAlignmentOptions.Center;
        titleTmp.color = new Color(0.35f, 0.95f, 1f, 1f);
        titleTmp.fontStyle = FontStyles.Bold;
        titleTmp.raycastTarget = false;

        if (!ApplyDefaultTmpFont(titleTmp))
            ReplaceWithUiText(title, titleTmp.text, titleTmp.fontSize, titleTmp.color,
                UnityEngine.TextAnchor.MiddleCenter);

        CreateMonitorButton(canvasRt, "Btn_Hangar", "АНГАР / КОРАБЛИ", "Нажата кнопка Ангар",
            new Vector2(0.12f, 0.52f), new Vector2(0.88f, 0.74f));
        CreateMonitorButton(canvasRt, "Btn_Map", "КАРТА СЕКТОРА (ВЫЛЕТ)", "Нажата кнопка Карта сектора",
            new Vector2(0.12f, 0.30f), new Vector2(0.88f, 0.50f));
        CreateMonitorButton(canvasRt, "Btn_Xrpl", "ТЕРМИНАЛ XRPL", "Нажата кнопка Терминал XRPL",
            new Vector2(0.12f, 0.08f), new Vector2(0.88f, 0.28f));
    }

    static void CreateMonitorButton(RectTransform parent, string name, string label, string logMsg,
        Vector2 anchorMin, Vector2 anchorMax)
    {
        RectTransform rt = CreateUiObject(name, parent);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        Image img = rt.gameObject.AddComponent<Image>();
        img.color = new Color(0.05f, 0.35f, 0.45f, 0.92f);

        Button btn = rt.gameObject.AddComponent<Button>();
        btn.targetGraphic = img;
        // ColorBlock is a struct, so the copy is edited and written back; selectedColor matches
        // highlighted so a button that keeps focus after a click still looks hovered.
        ColorBlock cb = btn.colors;
        cb.normalColor = img.color;
        cb.highlightedColor = new Color(0.1f, 0.55f, 0.7f, 1f);
        cb.pressedColor = new Color(0.15f, 0.75f, 0.9f, 1f);
        cb.selectedColor = cb.highlightedColor;
        btn.colors = cb;

        // The stub adds its own onClick listener in Awake, so nothing is wired to the button here.
        WallMonitorClickStub stub = rt.gameObject.AddComponent<WallMonitorClickStub>();
        stub.logMessage = logMsg;

        RectTransform labelRt = CreateUiObject("Label", rt);
        StretchFull(labelRt);
        TextMeshProUGUI tmp = labelRt.gameObject.AddComponent<TextMeshProUGUI>();
        tmp.text = label;
        tmp.fontSize = 28f;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = Color.white;
        tmp.raycastTarget = false;

        if (!ApplyDefaultTmpFont(tmp))
            ReplaceWithUiText(labelRt, label, 28f, Color.white,
                UnityEngine.TextAnchor.MiddleCenter);
    }

    static RectTransform CreateUiObject(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<RectTransform>();
    }

    static void StretchFull(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Tries the resource-folder font, then the TMP settings default; returns false when neither
    /// exists or loading throws, which tells the caller to fall back to legacy Text.
    /// </summary>
    static bool ApplyDefaultTmpFont(TextMeshProUGUI tmp)
    {
        try
        {
            TMP_FontAsset font = Resources.Load<TMP_FontAsset>(
                "Fonts & Materials/LiberationSans SDF");
            if (font == null && TMP_Settings.instance != null)
                font = TMP_Settings.defaultFontAsset;
            if (font == null)
                return false;
            tmp.font = font;
            return true;
        }
        catch
        {
            return false;
        }
    }

    static void ReplaceWithUiText(RectTransform host, string text, float size, Color color,
        TextAnchor anchor)
    {
        TextMeshProUGUI tmp = host.GetComponent<TextMeshProUGUI>();
        if (tmp != null)
            DestroyImmediate(tmp);

        Text uiText = host.gameObject.AddComponent<Text>();
        uiText.text = text;
        // Legacy Text takes whole sizes; a title size of 27.5 becomes 28.
        uiText.fontSize = Mathf.RoundToInt(size);
        uiText.color = color;
        uiText.alignment = anchor;
        uiText.raycastTarget = false;
        uiText.horizontalOverflow = HorizontalWrapMode.Wrap;
        uiText.verticalOverflow = VerticalWrapMode.Overflow;

        Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (builtin != null)
            uiText.font = builtin;
        else
        {
            Font arial = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (arial != null)
                uiText.font = arial;
        }
    }

    /// <summary>
    /// Returns early when an EventSystem is found, so reruns never add a second one; a new one gets
    /// the Input System's UI module.
    /// </summary>
    static void EnsureEventSystem()
    {
        if (FindAnyObjectByType<EventSystem>() != null)
            return;

        GameObject es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<InputSystemUIInputModule>();
        Debug.Log("[CreateWallMonitor] EventSystem created (Input System).");
    }
}

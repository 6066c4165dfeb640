/*
 * Builds and keeps one screen-overlay HUD canvas that hosts a throttle panel plus spec, IFF and
 * front-sight parts built by other classes. Ensure reuses the cached instance, then one found in
 * the scene, and only otherwise creates a root kept across scene loads. On reuse it rebuilds the
 * spec parts when the stored layout version differs or the spec slots are missing. ApplyEmpBlind
 * moves a deadline forward, and LateUpdate checks it every frame to fade the canvas and block its
 * input.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

/// <summary>
/// Owns spec row + holo throttle (separate draggable roots; layout at build).
/// </summary>
public class SparkPilotHud : MonoBehaviour
{
    public static SparkPilotHud Instance => _instance;

    const string RootName = "SparkPilotHud";
    const string PrefThrottle = "spark.hud.throttle";
    // Bump when the spec layout changes so an existing hud rebuilds its spec.
    const int SpecLayoutVersion = 31;

    static SparkPilotHud _instance;
    /// <summary>
    /// Static and zero at start, so the first Ensure on a found instance rebuilds its spec parts.
    /// </summary>
    static int _specBuiltVersion;

    Canvas _canvas;
    CanvasGroup _canvasGroup;
    RectTransform _throttleRt;
    /// <summary>
    /// A Time.time deadline; at zero, the canvas is never blind.
    /// </summary>
    float _empBlindUntil;

    public static void ApplyEmpBlind(float seconds)
    {
        Ensure();
        // Ensure runs even for zero or negative seconds, which change nothing else.
        if (_instance == null || seconds <= 0f) return;
        if (_instance._canvasGroup == null)
        {
            // A CanvasGroup is required because LateUpdate does nothing without one.
            _instance._canvasGroup = _instance.gameObject.GetComponent<CanvasGroup>() ?? _instance.gameObject.AddComponent<CanvasGroup>();
        }
        // Max keeps the longer blind: at time 10 with the deadline at 13, a 1-second call gives
        // 11, so 13 stays.
        _instance._empBlindUntil = Mathf.Max(_instance._empBlindUntil, Time.time + seconds);
    }

    public static void Ensure()
    {
        if (_instance != null)
        {
            _instance.RebuildSpecIfNeeded();
            return;
        }

        SparkPilotHud existing = Object.FindAnyObjectByType<SparkPilotHud>();
        if (existing != null)
        {
            _instance = existing;
            _instance.RebuildSpecIfNeeded();
            return;
        }

        GameObject go = new GameObject(RootName);
        Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<SparkPilotHud>();
        _instance.Build();
    }

    void RebuildSpecIfNeeded()
    {
        RectTransform hostRt = GetComponent<RectTransform>();
        if (hostRt == null) hostRt = gameObject.AddComponent<RectTransform>();
        // The rebuild is skipped only when both the version matches and the slots still exist.
        if (_specBuiltVersion == SpecLayoutVersion &&
            SparkSpecPanel.HasIndependentSlots(hostRt)) return;
        SparkSpecPanel.BuildHud(hostRt);
        SparkIff.BuildHud(hostRt);
        SparkFrontSight.Ensure(hostRt);
        _specBuiltVersion = SpecLayoutVersion;
    }

    public static bool IsHudDragging()
    {
        return SparkHudDrag.AnyDragging;
    }

    public static bool IsPointerOverHud() => SparkHudDrag.IsPointerOverAny();
    public static bool IsPointerOverSpec() => SparkSpecPanel.IsPointerOverSlot();

    void Build()
    {
        EnsureEventSystem();

        _canvas = gameObject.GetComponent<Canvas>();
        if (_canvas == null) _canvas = gameObject.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = 80;

        _canvasGroup = gameObject.GetComponent<CanvasGroup>();
        if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();

        CanvasScaler scaler = gameObject.GetComponent<CanvasScaler>();
        if (scaler == null) scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        if (gameObject.GetComponent<GraphicRaycaster>() == null)
            gameObject.AddComponent<GraphicRaycaster>();

        RectTransform hostRt = GetComponent<RectTransform>();
        if (hostRt == null) hostRt = gameObject.AddComponent<RectTransform>();

        _throttleRt = SparkHoloThrottlePanel.BuildHud(hostRt);
        SparkHudDrag.Attach(_throttleRt, PrefThrottle, new Vector2(-0.78f, -0.55f));
        SparkSpecPanel.BuildHud(hostRt);
        SparkIff.BuildHud(hostRt);
        SparkFrontSight.Ensure(hostRt);
        // Recording the version lets later Ensure calls skip rebuilding.
        _specBuiltVersion = SpecLayoutVersion;
    }

    void LateUpdate()
    {
        if (_canvasGroup == null) return;
        bool blind = Time.time < _empBlindUntil;
        // Alpha stays at 0.05 rather than 0, so the HUD remains faintly visible while it ignores
        // clicks.
        _canvasGroup.alpha = blind ? 0.05f : 1f;
        _canvasGroup.interactable = !blind;
        _canvasGroup.blocksRaycasts = !blind;
    }

    static void EnsureEventSystem()
    {
        // Unlike the help window's check, this only sees the current EventSystem.
        if (EventSystem.current != null) return;
        GameObject es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<InputSystemUIInputModule>();
    }
}

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// O key toggles sensor optics. Distance and hull size use one meters scale (1u = 1m).
/// Big NightAye is 210 m overall, 40 km from the shuttle, not near Ptolemy.
/// </summary>
[DefaultExecutionOrder(500)]
public class SparkSensorOpticsDemo : MonoBehaviour
{
    public const string RootName = "Spark_SensorOptics_TEMP";
    public const string TargetName = "Knife_NightAye_210m_40km";
    /// <summary>Clear-space lock; kept as <see cref="HideLockChrome"/> name for callers.</summary>
    public static bool HideLockChrome { get; private set; }

    private const string StationName = "P_Station UNC Ptolemy";
    private const string PrefabPath = "Assets/UltimateSpaceshipsCreator/Prefabs/Examples/NightAye/NightAye18.prefab";
    private const float TargetLengthMeters = 210f;
    private const float RangeMeters = 40000f;
    private const float ClearPastStationMeters = 800f;
    private const float SensorFov = 1.5f;
    private const float NakedFov = 60f;

    private ShuttleFlightController _flight;
    private ShuttleCameraRig _rig;
    private Camera _cam;
    private bool _zoom;
    private Text _hud;
    private Transform _target;
    private RectTransform _marker;
    private RectTransform _pointer;
    private Image[] _markerTint;
    private const float EdgeMargin = 52f;
    private bool _aimedOnce;
    private float _hullMeters;
    private float _savedFov = NakedFov;
    private float _savedNear = NakedNear;
    private float _savedFar = NakedFar;
    private const float NakedNear = 0.5f;
    private const float NakedFar = 50000f;

    public static void Ensure(ShuttleFlightController flight)
    {
        Retire();
    }

    public static void Retire()
    {
        HideLockChrome = false;
        SparkSensorOpticsDemo[] demos = FindObjectsByType<SparkSensorOpticsDemo>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int k = 0; k < demos.Length; k++)
        {
            if (demos[k] != null)
                Destroy(demos[k].gameObject);
        }
        GameObject target = GameObject.Find(TargetName);
        if (target != null)
            Destroy(target);
    }

    private void OnDisable()
    {
        RestoreFov();
    }

    private void OnDestroy()
    {
        RestoreFov();
    }

    private void Update()
    {
        if (!WasZoomPressed())
            return;
        SetZoom(!_zoom);
    }

    private void LateUpdate()
    {
        if (_cam == null)
            _cam = Camera.main;
        if (_cam == null)
            return;

        if (_zoom)
            ApplyZoomOptics();

        LockTarget();
        TickBeacon();
        RefreshHud();
    }

    private void ApplyAndMeasureHull(Transform root)
    {
        SparkHullFit.FitLengthMeters(root, TargetLengthMeters);
        Bounds merged;
        if (SparkHullFit.TryMeshWorldBounds(root, out merged))
        {
            // Unity bounds are in world units; 1 unit = 1 meter in this project.
            float units = Mathf.Max(merged.size.x, Mathf.Max(merged.size.y, merged.size.z));
            _hullMeters = SparkWorldScale.UnitsToMeters(units);
        }
        else
        {
            _hullMeters = 0f;
        }
    }

    private void ApplyZoomOptics()
    {
        if (_cam == null || _target == null)
            return;

        Vector3 targetPos = _target.position;
        Bounds merged;
        if (SparkHullFit.TryMeshWorldBounds(_target, out merged))
            targetPos = merged.center;

        float dist = Vector3.Distance(_cam.transform.position, targetPos);
        float hull = Mathf.Max(80f, SparkWorldScale.MetersToUnits(TargetLengthMeters));
        _cam.fieldOfView = SensorFov;
        _cam.nearClipPlane = Mathf.Max(1f, dist - hull);
        _cam.farClipPlane = dist + hull;
    }

    private void EnsureTarget()
    {
        if (_target != null)
        {
            ApplyAndMeasureHull(_target);
            return;
        }
        GameObject leftover = GameObject.Find(TargetName);
        if (leftover != null)
            DestroyImmediate(leftover);
        if (_flight == null)
            _flight = FindFirstObjectByType<ShuttleFlightController>();
        if (_flight == null)
            return;

        GameObject go = InstantiatePrefab(PrefabPath);
        if (go == null)
            return;

        go.name = TargetName;
        go.transform.SetParent(transform, true);
        PlaceAtKnifeRange(go.transform);
        ApplyAndMeasureHull(go.transform);
        StripTriggersKeepSolid(go);

        SparkGunSightTarget sight = go.GetComponent<SparkGunSightTarget>();
        if (sight == null)
            sight = go.AddComponent<SparkGunSightTarget>();
        sight.maxHp = 28000f;
        sight.hp = sight.maxHp;

        SparkTargetable tgt = SparkTargetable.Ensure(go);
        tgt.displayName = TargetName;
        tgt.faction = SparkTargetFaction.Enemy;
        tgt.kind = SparkTargetKind.Ship;

        _target = go.transform;
    }

    /// <summary>
    /// Place NightAye 40 km along the full ship→Ptolemy line (lock + bolts read the same numbers).
    /// </summary>
    private void PlaceAtKnifeRange(Transform target)
    {
        Transform ship = _flight.transform;
        Vector3 origin = ship.position;
        Vector3 toward = ship.forward;

        GameObject station = GameObject.Find(StationName);
        Bounds stBounds;
        if (station != null && SparkHullFit.TryMeshWorldBounds(station.transform, out stBounds))
        {
            Vector3 shipToward = (-station.transform.forward).normalized;
            if (shipToward.sqrMagnitude < 0.01f)
                shipToward = Vector3.forward;
            float ex = ExtentAlong(stBounds, shipToward);
            Vector3 past = stBounds.center + shipToward * (ex + SparkWorldScale.MetersToUnits(ClearPastStationMeters));
            Vector3 dir = past - origin;
            if (dir.sqrMagnitude > 1f)
                toward = dir.normalized;
        }

        target.position = origin + toward * SparkWorldScale.MetersToUnits(RangeMeters);
        target.rotation = Quaternion.LookRotation(-toward, Vector3.up);
    }

    private void LockTarget()
    {
        if (_target == null)
            return;
        SparkTargetable t = _target.GetComponent<SparkTargetable>();
        if (t != null)
            SparkTargetLock.ForceLock(t);
    }

    private void AimAtTarget()
    {
        if (_target == null)
            return;
        if (_rig == null)
            _rig = FindFirstObjectByType<ShuttleCameraRig>();
        if (_rig == null)
            return;

        Vector3 aimAt = _target.position;
        Bounds merged;
        if (SparkHullFit.TryMeshWorldBounds(_target, out merged))
            aimAt = merged.center;
        _rig.AimPilotLookAt(aimAt);
    }

    private void EnsureHud()
    {
        if (_marker != null && _marker.Find("Pip") == null)
        {
            Destroy(_marker.gameObject);
            _marker = null;
            _markerTint = null;
        }
        if (_hud != null && _marker != null && _pointer != null)
            return;

        Transform childHud = transform.Find("SensorOpticsHud");
        GameObject go;
        if (childHud != null)
        {
            go = childHud.gameObject;
        }
        else
        {
            go = new GameObject("SensorOpticsHud", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 530;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
        }
        if (_hud == null)
        {
            Transform childLabel = go.transform.Find("Label");
            if (childLabel != null)
            {
                _hud = childLabel.GetComponent<Text>();
            }
            else
            {
                GameObject textGo = new GameObject("Label", typeof(RectTransform));
                textGo.transform.SetParent(go.transform, false);
                RectTransform rt = textGo.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0f);
                rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.sizeDelta = new Vector2(1100f, 56f);
                rt.anchoredPosition = new Vector2(0f, 18f);
                _hud = textGo.AddComponent<Text>();
                _hud.font = UiFont();
                _hud.fontSize = 20;
                _hud.fontStyle = FontStyle.Bold;
                _hud.alignment = TextAnchor.MiddleCenter;
                _hud.color = new Color(0.85f, 0.95f, 1f, 0.95f);
                _hud.raycastTarget = false;
                _hud.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
        }

        Color tint = SparkLockStyle.ChosenColor;
        if (_marker == null)
        {
            DestroyNamed(go.transform, "KnifeMarker");
            GameObject markerGo = new GameObject("KnifeMarker", typeof(RectTransform));
            markerGo.transform.SetParent(go.transform, false);
            _marker = markerGo.GetComponent<RectTransform>();
            _marker.anchorMin = _marker.anchorMax = new Vector2(0.5f, 0.5f);
            _marker.pivot = new Vector2(0.5f, 0.5f);
            _marker.sizeDelta = new Vector2(24f, 24f);
            List<Image> bars = new List<Image>(4);
            AddBar(_marker, "Pip", new Vector2(4f, 4f), Vector2.zero, tint, bars);
            _markerTint = bars.ToArray();
        }

        if (_pointer == null)
        {
            DestroyNamed(go.transform, "KnifePointer");
            GameObject arrowGo = new GameObject("KnifePointer", typeof(RectTransform));
            arrowGo.transform.SetParent(go.transform, false);
            _pointer = arrowGo.GetComponent<RectTransform>();
            _pointer.anchorMin = _pointer.anchorMax = new Vector2(0.5f, 0.5f);
            _pointer.pivot = new Vector2(0.5f, 0.15f);
            _pointer.sizeDelta = new Vector2(40f, 40f);
            RectTransform left = AddBar(_pointer, "L", new Vector2(22f, 5f), new Vector2(-7f, 6f), tint, null);
            left.localRotation = Quaternion.Euler(0f, 0f, 40f);
            RectTransform right = AddBar(_pointer, "R", new Vector2(22f, 5f), new Vector2(7f, 6f), tint, null);
            right.localRotation = Quaternion.Euler(0f, 0f, -40f);
        }

        RefreshHud();
    }

    private void TickBeacon()
    {
        if (_marker == null || _pointer == null || _target == null || _cam == null)
            return;

        Vector3 aim = _target.position;
        Bounds merged;
        if (SparkHullFit.TryMeshWorldBounds(_target, out merged))
            aim = merged.center;

        Vector3 screenPt = _cam.WorldToScreenPoint(aim);
        bool inFront = screenPt.z > 0.05f;
        bool onScreen = inFront && screenPt.x >= 0f && screenPt.x <= Screen.width && screenPt.y >= 0f && screenPt.y <= Screen.height;

        Color lockCol = SparkLockStyle.ChosenColor;
        if (_markerTint != null)
        {
            for (int i = 0; i < _markerTint.Length; i++)
            {
                if (_markerTint[i] != null)
                    _markerTint[i].color = lockCol;
            }
        }

        if (onScreen)
        {
            _pointer.gameObject.SetActive(false);
            _marker.gameObject.SetActive(true);
            _marker.position = new Vector3(screenPt.x, screenPt.y, 0f);
            _marker.localScale = Vector3.one;
            return;
        }

        _marker.gameObject.SetActive(false);
        Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Vector2 aimPt = new Vector2(screenPt.x, screenPt.y);
        Vector2 dir = aimPt - center;
        if (!inFront || screenPt.z <= 0.05f)
            dir = -dir;
        if (dir.sqrMagnitude < 0.0001f)
            dir = Vector2.up;
        dir.Normalize();

        // Keep the arrow inside the screen bounds and pointing at the real lock aim point.
        float halfW = Screen.width * 0.5f - EdgeMargin;
        float halfH = Screen.height * 0.5f - EdgeMargin;
        float scaleX = dir.x == 0f ? float.PositiveInfinity : halfW / Mathf.Abs(dir.x);
        float scaleY = dir.y == 0f ? float.PositiveInfinity : halfH / Mathf.Abs(dir.y);
        float scale = Mathf.Min(scaleX, scaleY);
        Vector2 edge = center + dir * scale;

        _pointer.gameObject.SetActive(true);
        _pointer.position = new Vector3(edge.x, edge.y, 0f);
        _pointer.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
        ApplyColorTree(_pointer, lockCol);
    }

    private void RefreshHud()
    {
        if (_hud == null)
            return;
        float d = -1f;
        if (_flight != null && _target != null)
            d = SparkWorldScale.DistanceMeters(_flight.transform.position, _target.position);
        string rangeText = d < 0f ? "—" : SparkWorldScale.FormatRange(d);
        string hullText = _hullMeters > 0.5f ? _hullMeters.ToString("0") + "m hull" : "hull?";
        string zoomLabel = _zoom ? "SENSOR ZOOM ON (FOV 1.5\u00b0)" : "NAKED EYE (FOV 60\u00b0)";
        _hud.text = zoomLabel + "  ·  O  ·  " + hullText + "  ·  " + rangeText;
    }

    private void SetZoom(bool on)
    {
        if (_cam == null)
            _cam = Camera.main;
        if (_cam == null)
            return;

        if (on && !_zoom)
        {
            _savedFov = _cam.fieldOfView > 0.1f ? _cam.fieldOfView : NakedFov;
            _savedNear = _cam.nearClipPlane > 0.01f ? _cam.nearClipPlane : NakedNear;
            _savedFar = _cam.farClipPlane > 1f ? _cam.farClipPlane : NakedFar;
        }

        _zoom = on;
        if (_zoom)
        {
            AimAtTarget();
            ApplyZoomOptics();
        }
        else
        {
            _cam.fieldOfView = _savedFov;
            _cam.nearClipPlane = _savedNear;
            _cam.farClipPlane = _savedFar;
        }

        RefreshHud();
    }

    private void RestoreFov()
    {
        if (!_zoom)
            return;
        if (_cam == null)
            _cam = Camera.main;
        if (_cam != null)
        {
            _cam.fieldOfView = _savedFov > 0.1f ? _savedFov : NakedFov;
            _cam.nearClipPlane = _savedNear > 0.01f ? _savedNear : NakedNear;
            _cam.farClipPlane = _savedFar > 1f ? _savedFar : NakedFar;
        }
        _zoom = false;
    }

    private static bool WasZoomPressed()
    {
        Keyboard kb = Keyboard.current;
        if (kb != null && kb.oKey.wasPressedThisFrame)
            return true;
        return Input.GetKeyDown(KeyCode.O);
    }

    private static RectTransform AddBar(Transform parent, string name, Vector2 size, Vector2 pos, Color col, List<Image> tint)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        Image img = go.AddComponent<Image>();
        img.color = col;
        img.raycastTarget = false;
        if (tint != null)
            tint.Add(img);
        return rt;
    }

    private static void ApplyColorTree(RectTransform root, Color col)
    {
        if (root == null)
            return;
        Image[] imgs = root.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < imgs.Length; i++)
        {
            if (imgs[i] != null)
                imgs[i].color = col;
        }
    }

    private static void DestroyNamed(Transform root, string name)
    {
        Transform t = root.Find(name);
        if (t != null)
            Destroy(t.gameObject);
    }

    private static float ExtentAlong(Bounds bounds, Vector3 dir)
    {
        Vector3 u = dir.normalized;
        Vector3 e = bounds.extents;
        return Mathf.Abs(u.x) * e.x + Mathf.Abs(u.y) * e.y + Mathf.Abs(u.z) * e.z;
    }

    private static GameObject InstantiatePrefab(string path)
    {
        #if UNITY_EDITOR
        UnityEngine.Object prefab = UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(path);
        if (prefab == null)
            return null;
        return (GameObject)UnityEditor.PrefabUtility.InstantiatePrefab(prefab);
        #else
        return null;
        #endif
    }

    private static void StripTriggersKeepSolid(GameObject go)
    {
        Collider[] cols = go.GetComponentsInChildren<Collider>(true);
        bool any = false;
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null)
                continue;
            cols[i].isTrigger = false;
            any = true;
        }
        if (!any)
        {
            BoxCollider b = go.AddComponent<BoxCollider>();
            b.size = new Vector3(12f, 6f, 28f);
        }
        Rigidbody[] bodies = go.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < bodies.Length; i++)
        {
            if (bodies[i] == null)
                continue;
            bodies[i].isKinematic = true;
            bodies[i].useGravity = false;
        }
    }

    private static Font UiFont()
    {
        Font f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (f == null)
            f = Resources.GetBuiltinResource<Font>("Arial.ttf");
        return f;
    }
}

/*
 * Keeps the gun-sight HUD out of the scene and defines the target that weapons damage. Ensure
 * tears down any sight on the weapons object, deletes the HUD root and the dummy targets by name,
 * then calls SparkPilotHelp.Ensure. Awake and LateUpdate both call TearDown, which clears lock
 * state, destroys the canvas, strips the same named objects and destroys the component. The other
 * sight methods hold the world-space geometry: a frame placed a fixed depth ahead of the camera,
 * points projected onto its plane, a pip clamped inside it, and the canvas that carries both.
 * SparkGunSightTarget tracks hit points and an EMP timer for damage, repair and EMP calls.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Frame sight: soft lock-box + pip on target.
/// Retired: on startup it tears itself down and strips its HUD and practice target.
/// </summary>
[DefaultExecutionOrder(40)]
public class SparkGunSight : MonoBehaviour
{
    /// <summary>
    /// These names are looked up with GameObject.Find, which returns only active objects, so an
    /// inactive object with one of these names is not found.
    /// </summary>
    const string HudRootName  = "Spark_GunSight_HUD";
    const string DummyName    = "Spark_GunSight_Dummy";
    /// <summary>Bump when sight code changes so stale canvas rebuilds.</summary>
    const int SightVisualVersion = 9;
    /// <summary>Drone prefab path; a primitive stands in for the practice target.</summary>
    const string OblivionDronePath =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Props/Update 1.06-Station Ptolemy/Spaceship/P_Oblivion_Drone_01.prefab";
    const string DummyDroneName = "Spark_GunSight_Drone";

    /// <summary>
    /// Idle colours are drawn at half alpha and lock colours fully opaque.
    /// </summary>
    static readonly Color FrameIdle = HexA("34d399", 0.5f);
    static readonly Color FrameLock = HexA("f43f5e", 1f);
    static readonly Color PipIdle   = HexA("ffffff", 0.5f);
    static readonly Color PipLock   = HexA("f43f5e", 1f);

    [Header("Frame")]
    public float boxHalfAngleDeg = 18f;
    /// <summary>
    /// Distance from the camera to the frame plane, and the aim distance when there is no lock.
    /// </summary>
    public float aimDepth        = 300f;
    public float maxAcquireRange = 20000f;
    /// <summary>
    /// CanBankReach allows 6 degrees beyond this, so 48 degrees with the default.
    /// </summary>
    public float maxGimbalDeg    = 42f;
    /// <summary>
    /// ResolveFireBank picks one side only when the local x of the aim direction is beyond plus or
    /// minus this value.
    /// </summary>
    public float bankDeadzone    = 0.28f;
    public float lookOutMinZ     = 0.12f;

    /// <summary>
    /// Frame height is width divided by this, floored at 1.05, so the frame is always wider than
    /// tall.
    /// </summary>
    public float frameAspect = 1.62f;

    [Header("Size (px)")]
    public float minSquarePx        = 280f;
    public float maxSquarePx        = 640f;
    public float chaseSquareScale   = 0.72f;
    public float pipSizePx          = 22f;
    public float chamferPx          = 22f;

    /// <summary>
    /// These read the mode last painted, not Mode, so thickness follows the same state as the
    /// colours.
    /// </summary>
    float FrameThicknessPx => _visualMode == SparkSightMode.Lock ? FrameThickLock : FrameThickIdle;
    float PipThicknessPx   => _visualMode == SparkSightMode.Lock ? PipThickLock   : PipThickIdle;

    const float FrameThickIdle = 2.5f;
    const float FrameThickLock = 3.5f;
    const float PipThickIdle   = 2.5f;
    const float PipThickLock   = 3.5f;

    SparkShipWeapons      _weapons;
    ShuttleCameraRig      _rig;
    Camera                _cam;
    Canvas                _canvas;
    RectTransform         _canvasRt;
    RectTransform         _squareRt;
    RectTransform         _pipRt;
    SparkSightFrameGraphic _frame;
    SparkSightRingGraphic  _pip;
    SparkGunSightTarget   _target;
    bool                  _built;
    int                   _builtVersion;
    Vector2               _pipScreen;
    Vector3               _aimWorld;
    /// <summary>
    /// World units per screen pixel at aimDepth; it stays 1 until PlaceBoxAlongAim computes it.
    /// </summary>
    float                 _worldPerPixel = 1f;
    /// <summary>
    /// Set from -1 here and in BuildIfNeeded so the cached-mode test in ApplyVisual does not match
    /// and colours are repainted.
    /// </summary>
    SparkSightMode        _visualMode = (SparkSightMode)(-1);

    public SparkSightMode Mode { get; private set; }
    public SparkFireBank  FireBank { get; private set; }
    public Transform      LockTarget { get; private set; }

    /// <summary>
    /// SetMode already nulls LockTarget outside Lock; the null test also catches a target that was
    /// destroyed.
    /// </summary>
    public bool HasSoftLock =>
        Mode == SparkSightMode.Lock && LockTarget != null;

    /// <summary>
    /// Both counts as active for either side.
    /// </summary>
    public bool LeftBankActive =>
        FireBank == SparkFireBank.Both || FireBank == SparkFireBank.Left;
    public bool RightBankActive =>
        FireBank == SparkFireBank.Both || FireBank == SparkFireBank.Right;

    public Vector3 AimWorldPoint => _aimWorld;
    public Vector2 PipScreenPoint => _pipScreen;
    public bool HudVisible { get; private set; }

    public static void Ensure(SparkShipWeapons weapons)
    {
        // A null weapons argument returns before anything is stripped or SparkPilotHelp is
        // ensured.
        if (weapons == null) return;
        var old = weapons.GetComponent<SparkGunSight>();
        if (old != null) old.TearDown();
        // Stripping runs even when no sight component exists, so leftover HUD and dummy objects
        // are removed anyway.
        StripNamed(HudRootName);
        StripNamed(DummyName);
        StripNamed(DummyDroneName);
        SparkPilotHelp.Ensure();
    }

    static Color Hex(string hex)
    {
        ColorUtility.TryParseHtmlString("#" + hex, out Color c);
        c.a = 1f;
        return c;
    }
    static Color HexA(string hex, float alpha)
    {
        // The given alpha replaces whatever alpha the parsed string carried.
        ColorUtility.TryParseHtmlString("#" + hex, out Color c);
        c.a = alpha;
        return c;
    }

    void Awake() => TearDown();

    /// <summary>
    /// TearDown sets enabled to false, so this runs only if the component is enabled again before
    /// its deferred destruction.
    /// </summary>
    void LateUpdate() => TearDown();

    void TearDown()
    {
        // Public state is cleared first because Destroy is deferred to the end of the frame, and
        // other scripts reading the sight this frame then see no HUD and no lock.
        enabled = false;
        HudVisible = false;
        LockTarget = null;
        Mode = SparkSightMode.Idle;

        if (_canvas != null)
        {
            Destroy(_canvas.gameObject);
            // Nulling the field keeps OnDestroy from destroying the same canvas again.
            _canvas = null;
        }
        StripNamed(HudRootName);
        StripNamed(DummyName);
        StripNamed(DummyDroneName);
        Destroy(this);
    }

    static void StripNamed(string n)
    {
        // Removes at most one object per call, the first active match for the name.
        var o = GameObject.Find(n);
        if (o != null) Destroy(o);
    }

    void ClearLockKeepBank()
    {
        // FireBank is left as it is, and no ApplyVisual runs, so the colours keep their previous
        // state.
        Mode = SparkSightMode.Idle;
        LockTarget = null;
    }

    void SetMode(SparkSightMode mode, Transform lockTf)
    {
        Mode = mode;
        LockTarget = mode == SparkSightMode.Lock ? lockTf : null;
        ApplyVisual(mode);
    }

    void ApplyVisual(SparkSightMode mode)
    {
        // Skips only when the mode is unchanged and both graphics exist; otherwise it repaints
        // whichever graphics exist.
        if (_visualMode == mode && _frame != null && _pip != null)
            return;

        _visualMode = mode;
        bool lockRed = mode == SparkSightMode.Lock;

        if (_frame != null)
        {
            _frame.color = lockRed ? FrameLock : FrameIdle;
            // SetAllDirty forces the graphic to rebuild its mesh as well as take the new colour.
            _frame.SetAllDirty();
        }

        if (_pip != null)
        {
            _pip.color = lockRed ? PipLock : PipIdle;
            _pip.SetAllDirty();
        }
    }

    bool IsLookingOut()
    {
        if (_cam == null) return false;
        // Chase view always counts as looking out.
        if (_rig != null && _rig.IsChase) return true;
        // Camera forward in ship space: forward z of 0.12 or more counts; looking sideways with x
        // 0.8 and z 0 also counts, since |x| exceeds 0.55 and z exceeds -0.05; z of -0.3 does not.
        Vector3 p = transform.InverseTransformDirection(_cam.transform.forward);
        return p.z >= lookOutMinZ ||
               (Mathf.Abs(p.x) > 0.55f && p.z > -0.05f);
    }

    SparkFireBank ResolveFireBank(Vector3 aimWorld)
    {
        // Example: a local x of -0.4 is below -0.28 and selects Left; 0.1 falls in the dead zone
        // and selects Both.
        Vector3 lp = transform.InverseTransformDirection(aimWorld.normalized);
        if (lp.x < -bankDeadzone) return SparkFireBank.Left;
        if (lp.x >  bankDeadzone) return SparkFireBank.Right;
        return SparkFireBank.Both;
    }

    bool CanBankReach(Vector3 targetPos)
    {
        Vector3 to = targetPos - transform.position;
        // Targets within 0.1 units of the ship (squared distance under 0.01) are rejected.
        if (to.sqrMagnitude < 0.01f) return false;
        return Vector3.Angle(transform.forward, to) <= maxGimbalDeg + 6f;
    }

    bool IsTargetInBox(Vector3 worldPos)
    {
        if (!ProjectOntoFrame(worldPos, out Vector2 local)) return false;
        // The frame rect is centred on its pivot, so half its size bounds the projected point on
        // each axis.
        Vector2 half = _squareRt.sizeDelta * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y;
    }

    bool ProjectOntoFrame(Vector3 worldPos, out Vector2 local)
    {
        local = Vector2.zero;
        // Returns false until the frame exists, so IsTargetInBox and PlacePipWorld need
        // BuildIfNeeded first.
        if (_cam == null || _squareRt == null) return false;
        Vector3 camPos = _cam.transform.position;
        Vector3 dir = worldPos - camPos;
        Vector3 n = _squareRt.forward;
        float denom = Vector3.Dot(n, dir);
        // A denominator at or below 1e-4 means the point lies behind or alongside the frame plane.
        if (denom <= 1e-4f) return false;
        // Ray–plane intersection: with the frame 300 ahead and a target 600 straight ahead, t is
        // 0.5 and the hit is the frame centre.
        float t = Vector3.Dot(n, _squareRt.position - camPos) / denom;
        if (t <= 0f) return false;
        // The hit is not clamped here, so a point far to the side yields local coordinates outside
        // the frame.
        Vector3 hit = _squareRt.InverseTransformPoint(camPos + dir * t);
        local = new Vector2(hit.x, hit.y);
        return true;
    }

    /// <summary>Project the box along current eye forward (post Lateupdate).</summary>
    void PlaceBoxAlongAim(Vector3 origin, Vector3 forward, bool chase)
    {
        if (_squareRt == null || _cam == null) return;

        if (!_squareRt.gameObject.activeSelf)
            _squareRt.gameObject.SetActive(true);

        Vector3 camPos = _cam.transform.position;
        Vector3 camFwd = _cam.transform.forward;
        // The frame faces the same way as the camera, so its normal is camera forward and points
        // ahead give a positive denominator in ProjectOntoFrame.
        _squareRt.SetPositionAndRotation(
            camPos + camFwd * aimDepth,
            _cam.transform.rotation);

        // Screen-fixed size (distance-independent) so HUD doesn't shrink in chase survey.
        float viewH = 2f * aimDepth * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Example: a 60-degree field of view at depth 300 gives a view height of 346.4; at 1080
        // pixels that is about 0.321 units per pixel.
        _worldPerPixel = viewH / Mathf.Max(1f, Screen.height);

        // Full width: 2 × 300 × tan 18° is about 194.9, and dividing by 1.62 gives a height of
        // about 120.3.
        float hx = 2f * aimDepth * Mathf.Tan(Mathf.Clamp(boxHalfAngleDeg, 1f, 60f) * Mathf.Deg2Rad);
        float hy = hx / Mathf.Max(1.05f, frameAspect);
        if (_squareRt.sizeDelta.x != hx || _squareRt.sizeDelta.y != hy)
            _squareRt.sizeDelta = new Vector2(hx, hy);

        if (_frame != null)
        {
            // Pixel sizes are converted to world units; 22 px × 0.321 is about 7.06, below the cap
            // of 20% of the shorter side (about 24.1).
            _frame.Chamfer   = Mathf.Min(chamferPx * _worldPerPixel, Mathf.Min(hx, hy) * 0.2f);
            _frame.Thickness = FrameThicknessPx * _worldPerPixel;
        }
    }

    void UpdatePipAndAim(Vector3 origin, Vector3 forward)
    {
        // In Lock the pip stays where StickPipToTarget put it.
        if (Mode == SparkSightMode.Lock)
            return;

        PlacePipWorld(origin + forward * aimDepth, aimDepth);
    }

    void StickPipToTarget(Vector3 targetPos)
    {
        // Distance is floored at 10 so the aim point is never placed right at the camera.
        float dist = Mathf.Max(10f, Vector3.Distance(_cam.transform.position, targetPos));
        PlacePipWorld(targetPos, dist);
    }

    void PlacePipWorld(Vector3 worldPos, float aimDistance)
    {
        if (_pipRt == null || _squareRt == null || _cam == null) return;

        if (!ProjectOntoFrame(worldPos, out Vector2 pipLocal))
            pipLocal = Vector2.zero;

        Vector2 half = _squareRt.sizeDelta * 0.5f;
        // Clamping keeps the pip inside the frame whatever direction the target lies in.
        pipLocal.x = Mathf.Clamp(pipLocal.x, -half.x, half.x);
        pipLocal.y = Mathf.Clamp(pipLocal.y, -half.y, half.y);

        // The pip is anchored at the frame centre, so anchoredPosition uses the same frame-local
        // units as the projection.
        _pipRt.anchoredPosition = pipLocal;
        _pipRt.localRotation = Quaternion.identity;

        float ps = pipSizePx * _worldPerPixel;
        if (_pipRt.sizeDelta.x != ps || _pipRt.sizeDelta.y != ps)
            _pipRt.sizeDelta = new Vector2(ps, ps);
        if (!_pipRt.gameObject.activeSelf)
            _pipRt.gameObject.SetActive(true);

        if (_pip != null)
            _pip.Thickness = PipThicknessPx * _worldPerPixel;

        // Convergence: camera → pip on the frame plane.
        Vector3 camPos = _cam.transform.position;
        // The aim point lies on the ray from the camera through the pip, aimDistance away, which
        // makes the guns converge on what the pip covers.
        Vector3 ray = _pipRt.position - camPos;
        _aimWorld = ray.sqrMagnitude > 1e-4f
            ? camPos + ray.normalized * aimDistance
            : _pipRt.position;
        // The returned z holds depth; it is kept only as a Vector2.
        _pipScreen = _cam.WorldToScreenPoint(_pipRt.position);
    }

    /// <summary>
    /// Uses the cached target, falling back to any target found in the scene.
    /// </summary>
    bool TryResolveTarget(out Transform targetTf)
    {
        targetTf = null;
        // Unity's null test is also true for a destroyed target, so a lost target triggers a new
        // scene search.
        if (_target == null)
            _target = FindAnyObjectByType<SparkGunSightTarget>();
        if (_target == null) return false;
        targetTf = _target.transform;
        return true;
    }

    void BuildIfNeeded()
    {
        // Rebuilds when the visual version changed or any built part was destroyed.
        if (_built && _builtVersion == SightVisualVersion &&
            _squareRt != null && _frame != null && _pip != null)
            return;

        var stale = GameObject.Find(HudRootName);
        if (stale != null) Destroy(stale);
        _built = false;
        // Resetting the cached mode lets the final ApplyVisual repaint the new graphics.
        _visualMode = (SparkSightMode)(-1);

        var hud = new GameObject(HudRootName);
        _canvas = hud.AddComponent<Canvas>();
        // A world-space canvas whose frame is moved and sized in world units every update.
        _canvas.renderMode = RenderMode.WorldSpace;
        _canvas.worldCamera = _cam;
        _canvas.sortingOrder = 80;

        _canvasRt = hud.GetComponent<RectTransform>();
        // Frame is computed in world space each LateUpdate; keep canvas unit scale.
        _canvasRt.sizeDelta = new Vector2(100f, 100f);

        // Frame
        var squareGo = new GameObject("Frame", typeof(RectTransform));
        squareGo.transform.SetParent(hud.transform, false);
        _squareRt = squareGo.GetComponent<RectTransform>();
        _squareRt.anchorMin = _squareRt.anchorMax = new Vector2(0.5f, 0.5f);
        _squareRt.pivot = new Vector2(0.5f, 0.5f);
        // Placeholder size; PlaceBoxAlongAim replaces it with the angle-derived world size.
        _squareRt.sizeDelta = new Vector2(420f, 260f);

        _frame = squareGo.AddComponent<SparkSightFrameGraphic>();
        if (squareGo.GetComponent<CanvasRenderer>() == null)
            squareGo.AddComponent<CanvasRenderer>();
        _frame.raycastTarget = false;
        // These start in raw pixel values until PlaceBoxAlongAim scales them by world units per
        // pixel.
        _frame.Chamfer   = chamferPx;
        _frame.Thickness = FrameThickIdle;
        _frame.color     = FrameIdle;
        _frame.SetAllDirty();

        // Pip (inside square, moves toward target)
        var pipGo = new GameObject("Pip", typeof(RectTransform));
        // Parenting the pip to the frame makes it move with the frame and keeps its position
        // frame-local.
        pipGo.transform.SetParent(squareGo.transform, false);
        _pipRt = pipGo.GetComponent<RectTransform>();
        _pipRt.anchorMin = _pipRt.anchorMax = new Vector2(0.5f, 0.5f);
        _pipRt.pivot = new Vector2(0.5f, 0.5f);
        _pipRt.sizeDelta = new Vector2(pipSizePx, pipSizePx);

        _pip = pipGo.AddComponent<SparkSightRingGraphic>();
        if (pipGo.GetComponent<CanvasRenderer>() == null)
            pipGo.AddComponent<CanvasRenderer>();
        _pip.raycastTarget = false;
        _pip.Thickness     = PipThickIdle;
        _pip.color         = PipIdle;
        _pip.SetAllDirty();

        _builtVersion = SightVisualVersion;
        _built = true;
        ApplyVisual(SparkSightMode.Idle);
    }

    void EnsureDummyIfNeeded()
    {
        var legacy = GameObject.Find(DummyName);
        // The older dummy is always removed before the drone is checked.
        if (legacy != null) Destroy(legacy);

        var existing = GameObject.Find(DummyDroneName);
        if (existing == null)
        {
            var tagged = FindAnyObjectByType<SparkGunSightTarget>();
            // A scene target not named as either dummy is used in place of spawning a drone.
            if (tagged != null && tagged.name != DummyName && tagged.name != DummyDroneName)
            {
                _target = tagged;
                return;
            }
            if (tagged != null && tagged.name == DummyName)
                Destroy(tagged.gameObject);

            GameObject drone = null;
            if (drone == null)
            {
                drone = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                var r = drone.GetComponent<Renderer>();
                if (r != null)
                {
                    // Shader.Find returns null when a shader is missing, so the Standard shader is
                    // used instead.
                    var m = new Material(Shader.Find("Universal Render Pipeline/Lit")
                        ?? Shader.Find("Standard"));
                    m.color = new Color(0.7f, 0.75f, 0.8f, 1);
                    r.sharedMaterial = m;
                }
            }

            drone.name = DummyDroneName;
            // Placed 50 metres ahead of the main camera, or of the ship if there is none, raised 2
            // units and turned back toward the viewer.
            float dist = SparkWorldScale.MetersToUnits(50f);
            Vector3 shipPos = transform.position;
            Vector3 shipFwd = transform.forward;
            if (Camera.main != null)
            {
                shipPos = Camera.main.transform.position;
                shipFwd = Camera.main.transform.forward;
            }
            drone.transform.position = shipPos + shipFwd * dist + Vector3.up * 2f;
            drone.transform.rotation = Quaternion.LookRotation(-shipFwd, Vector3.up);
            drone.transform.localScale = Vector3.one * 2.5f;

            foreach (var col in drone.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders still register overlaps but do not physically block anything.
                if (col != null) col.isTrigger = true;
            }

            var tgt = drone.GetComponent<SparkGunSightTarget>();
            if (tgt == null) tgt = drone.AddComponent<SparkGunSightTarget>();
            tgt.maxHp = 80;
            tgt.hp    = 80;
            _target   = tgt;
        }
        else
        {
            // An existing drone is reused, with a target component added if it lacks one.
            _target = existing.GetComponent<SparkGunSightTarget>();
            if (_target == null)
                _target = existing.AddComponent<SparkGunSightTarget>();
        }
    }

    void OnDestroy()
    {
        if (_canvas != null) Destroy(_canvas.gameObject);
    }
}

/// <summary>Attack target — soft-lockable when in frame.</summary>
public class SparkGunSightTarget : MonoBehaviour
{
    public float maxHp = 120f;
    public float hp    = 120f;
    public float empUntil;

    /// <summary>
    /// empUntil is a Time.time timestamp; the target counts as disabled until that time passes.
    /// </summary>
    public bool IsEmpDisabled => Time.time < empUntil;

    void Awake()
    {
        // Registers the target with SparkTargetable as soon as it wakes.
        SparkTargetable.Ensure(this);
    }

    public void ApplyDamage(float amount)
    {
        // Non-positive amounts and targets already at zero are ignored, so the death cascade plays
        // only once.
        if (amount <= 0f || hp <= 0f) return;
        hp -= amount;
        // Example: hp 30 hit for 50 drops to -20, is set to 0 and starts the cascade.
        if (hp > 0f) return;
        hp = 0f;
        SparkCombatFx.PlayAquilaDeathCascade(transform);
    }

    public void ApplyRepair(float amount)
    {
        // A destroyed target cannot be repaired.
        if (amount <= 0f || hp <= 0f) return;
        float prevHp = hp;
        // Example: hp 70, max 80, repair 20 gives 80 and reports 10 healed; a target already full
        // reports nothing.
        hp = Mathf.Min(maxHp, hp + amount);
        float healed = hp - prevHp;
        if (healed > 0f)
            SparkHullFireHost.OnRepaired(transform, healed, maxHp);
    }

    public void ApplyEmp(float seconds)
    {
        if (seconds <= 0f || hp <= 0f) return;
        // Taking the max means a shorter EMP never cuts off a longer one: ending at 12 with the
        // time at 10, a 1-second EMP still ends at 12.
        empUntil = Mathf.Max(empUntil, Time.time + seconds);
    }
}

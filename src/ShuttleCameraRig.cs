/*
 * Places one camera either at a cockpit seat on the ship or on a chase boom behind it, with a free
 * inspect mode available in both. Outside a hangar tour, Update reads the view keys. LateUpdate,
 * which runs after every Update of the frame, turns mouse input into a pilot look offset and then
 * places the camera through FollowChase, FollowCockpit or TickInspect. The pilot look is held as
 * yaw and pitch around a base pose, and final rotations are rebuilt with world up so hull bank
 * never tilts the horizon. Inspect poses and chosen camera frames are stored relative to shipRoot
 * and passed to SparkHoloPlaceable for saving, and ResolveChaseCollision shortens the orbit
 * distance from a pivot above the hull in front of obstacles.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;

// Cockpit / chase camera rig.
//
// Chase: free-look orbit WITHOUT banking with the hull (wings level when banked).
// T = switch cockpit / chase; G = inspect; C = nose-level snap; Alt+scroll = chase zoom.

[DefaultExecutionOrder(-10)]
public class ShuttleCameraRig : MonoBehaviour
{
    /// <summary>
    /// Cockpit puts the camera at the seat anchor or at a saved frame; Chase orbits it behind the
    /// ship at chaseDistance.
    /// </summary>
    public enum ViewMode { Cockpit, Chase }

    [Header("Anchors")]
    public Transform cockpitAnchor;
    public Transform shipRoot;

    [Header("Chase framing")]
    public float chaseDistance = 95f;
    /// <summary>
    /// During a hangar tour this is the fixed boom lift; times 0.12 with a floor of 2 it is also
    /// the height of the inspect orbit pivot above the hull, so 40 gives 4.8.
    /// </summary>
    public float chaseHeight   = 40f;
    public float chaseMinDistance = 42f;
    public float chaseMaxDistance = 280f;
    public float zoomSpeed     = 30f;
    public float chaseSmooth   = 10f;
    public float lookAhead     = 110f;
    /// <summary>
    /// Read only during a hangar tour, where it is clamped to -0.35..0.8, so the default -12 aims
    /// 0.35 units below the ship origin.
    /// </summary>
    public float lookAtHeight = -12f;
    /// <summary>
    /// Outside a hangar tour the boom lift is the clamped distance times this factor: at 95 and
    /// 0.18 the camera sits 17.1 units up in the boom frame.
    /// </summary>
    [Range(0.05f, 0.35f)] public float chaseFrameLiftFactor = 0.18f;
    /// <summary>
    /// ResolveChaseCollision floors the sphere radius at 0.25 and the padding kept in front of a
    /// hit at 0.5.
    /// </summary>
    public float chaseCollisionRadius   = 3f;
    public float chaseCollisionPadding  = 3.5f;
    /// <summary>
    /// This is the shortest boom collision may shrink to, but it is never below radius plus padding
    /// and never beyond the wanted distance; Start sets it to 6 outside a hangar tour.
    /// </summary>
    public float chaseBoomMinDistance    = 18f;
    public float chaseBoomOriginLift     = 4f;
    public float chaseBoomSmoothInto     = 0.08f;
    public float chaseBoomSmoothOut      = 0.28f;
    public float boomOcclusionHold       = 0.14f;
    public float boomExpandSlack         = 3f;
    /// <summary>
    /// Probe lengths used by ApplyChaseRecovery behind, above and to the sides; each is floored (8,
    /// 6 and 8) before use.
    /// </summary>
    public float chaseRecoveryProbe      = 55f;
    public float chaseCeilingProbe       = 40f;
    public float chaseSideProbe          = 48f;
    /// <summary>
    /// Largest push along one hit normal in ApplyChaseRecovery, and also the cap on the length of
    /// the summed push.
    /// </summary>
    public float chaseRecoveryPush       = 42f;
    public float chaseRecoverySmooth     = 0.14f;
    public float chaseRecoveryPitchMax   = 22f;
    public float chaseRecoveryYawMax     = 55f;
    /// <summary>
    /// Compared with the dot of hull forward and world down; 0.35 means the nose points more than
    /// about 20 degrees below the horizon.
    /// </summary>
    public float chaseRecoveryDiveDot    = 0.35f;
    /// <summary>
    /// ~0 selects every layer for the chase casts and overlaps.
    /// </summary>
    public LayerMask chaseCollisionMask = ~0;

    [Header("Exterior / interior")]
    public GameObject[] hideInChase;
    [Tooltip("Canopy glass renderers — off in cockpit (FPS), on in chase.")]
    public MeshRenderer[] hideCanopyRenderers;
    /// <summary>
    /// Hull mesh renderers found by name on every Awake; they are enabled only in chase.
    /// </summary>
    MeshRenderer[] _exteriorShellRenderers;

    [Header("Switch")]
    public Key switchKey = Key.T;

    [Header("Cabin inspect (G)")]
    public Key inspectKey   = Key.G;
    public Key helmResetKey = Key.H;
    public Key noseSnapKey  = Key.C;
    /// <summary>
    /// Seconds a first C press stays armed for a double tap; HandleNoseSnapKey floors it at 0.12.
    /// </summary>
    public float noseDoubleTapWindow = 0.28f;
    public float inspectMoveSpeed   = 1.2f;
    public float inspectLookSensitivity = 0.15f;
    public float inspectMinPitch    = -85f;
    public float inspectMaxPitch    = 85f;

    [Header("Pilot look (combat)")]
    public float pilotLookSensitivity = 0.15f;
    public float pilotMinPitch      = -89f;
    public float pilotMaxPitch      = 89f;

    /// <summary>
    /// Saved cockpit frame rotation relative to shipRoot, meaningful only while _hasFramedView is
    /// true.
    /// </summary>
    Quaternion _framedLocalRot   = Quaternion.identity;
    /// <summary>
    /// Chase frame stored relative to shipRoot when a chase inspect ends; paired with
    /// _chaseFramedLocalPos.
    /// </summary>
    Quaternion _chaseFramedLocalRot = Quaternion.identity;
    /// <summary>
    /// Inspect rotation relative to shipRoot, so the inspect view moves and turns with the ship.
    /// </summary>
    Quaternion _inspectLocalRot  = Quaternion.identity;
    /// <summary>
    /// Pilot look offset rebuilt from _pilotYaw and _pilotPitch and applied on top of the base pose
    /// from GetPilotBaseRotation or GetHorizonShipRotation.
    /// </summary>
    Quaternion _pilotLookLocal    = Quaternion.identity;
    Quaternion _pilotLookWorld  = Quaternion.identity; // world look while hold-look is active

    public ViewMode startMode = ViewMode.Chase;

    [Header("Chase (industry / WR)")]
    public bool useIndustryChase = false;          // industry body — opt-in

    /// <summary>
    /// FollowCockpit uses 0.05 for a saved frame and 0.5 at the seat anchor; 0.05 also appears
    /// below as a lift-factor floor and as a small extra push distance.
    /// </summary>
    const float SeatNearClip    = 0.5f;   // wide FOV cockpit inside hull
    const float InspectNearClip = 0.05f; // close inspect — face holo glass, grab levers

    Camera _cam;
    ViewMode _mode;
    Vector3 _chaseVel;
    float _boomLen, _boomVel;
    bool _boomReady;
    float _occlusionHoldUntil;
    Vector3 _recoveryPush, _recoveryPushVel;
    float _recoveryPitch, _recoveryPitchVel;
    float _recoveryYaw,   _recoveryYawVel;
    SphereCollider _camProbe;
    /// <summary>
    /// Scratch buffer shared by every overlap query, and by all rig instances because it is static;
    /// overlaps beyond 48 colliders are not seen.
    /// </summary>
    static readonly Collider[] BoomOverlapBuf = new Collider[48];

    bool _inspecting;
    bool _hasFramedView;
    Vector3 _framedLocalPos;
    bool _hasChaseFramedView;
    Vector3 _chaseFramedLocalPos;
    Vector3 _inspectLocalPos;
    /// <summary>
    /// Angles in degrees; a positive pitch turns the view down because a positive rotation about
    /// local right lowers forward.
    /// </summary>
    float _pilotYaw, _pilotPitch;
    /// <summary>
    /// While these counters are above zero, each frame reads and discards the mouse delta instead
    /// of applying it, which keeps snaps and mode changes from being followed by a jump.
    /// </summary>
    int _suppressPilotLookFrames;
    int _suppressInspectLookFrames;
    /// <summary>
    /// Set by a double C tap; LateUpdate then rebuilds the look from the stored yaw and pitch each
    /// frame without applying mouse motion.
    /// </summary>
    bool _pilotLookLocked;
    bool _holdWorldLook;      // true while holding — base stays frozen until release
    /// <summary>
    /// Unscaled time until which a second C press counts as a double tap; 0 means nothing is armed.
    /// </summary>
    float _noseDoubleArmUntil;
    Vector3 _chaseFramePos;
    Vector3 _chaseFramePosVel;
    bool _chaseFramePosReady;
    /// <summary>
    /// Found lazily and cached by IsPilotLookActive.
    /// </summary>
    ShuttleFlightController _flight;
    SparkChaseThirdPerson _industryChase;

    void Awake()
    {
        // With no root assigned, the first ShuttleFlightController in the scene is used; if none
        // is found, many methods below return early on a null shipRoot.
        if (shipRoot == null)
        {
            var ship = Object.FindAnyObjectByType<ShuttleFlightController>();
            if (ship != null) shipRoot = ship.transform;
        }

        // Never parent the rig under shipRoot — chase orbit would double-rotate.
        if (transform.parent != null)
            transform.SetParent(null, true);

        // Camera, URP camera data and AudioListener are each added only when missing from this
        // object.
        _cam = GetComponent<Camera>();
        if (_cam == null) _cam = gameObject.AddComponent<Camera>();

        var urp = GetComponent<UniversalAdditionalCameraData>();
        if (urp == null) urp = gameObject.AddComponent<UniversalAdditionalCameraData>();
        urp.renderPostProcessing = true;
        urp.antialiasing        = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
        urp.antialiasingQuality = AntialiasingQuality.High;

        if (GetComponent<AudioListener>() == null) gameObject.AddComponent<AudioListener>();

        // The interior search must run before SanitizeChaseHides strips glass from its result, and
        // the anchor lookup needs shipRoot resolved above.
        AutoFindInteriorHides();
        SanitizeChaseHides();
        AutoFindCanopyRenderers();
        AutoFindExteriorShellRenderers();
        ResolveCockpitAnchor();
        _mode = startMode;
    }

    void Start()
    {
        // Start runs after every Awake and sets the seat-view camera planes; a hangar tour
        // overrides the planes below.
        gameObject.tag            = "MainCamera";
        _cam.nearClipPlane        = SeatNearClip;
        _cam.farClipPlane         = 50000f;
        _cam.fieldOfView          = 60f;
        _cam.allowMSAA            = true;
        _cam.cullingMask          = ~0;
        _mode                     = startMode;
        switchKey                 = Key.T;
        ResolveCockpitAnchor();
        _hasFramedView            = false;
        _hasChaseFramedView       = false;
        _mode                     = ViewMode.Chase;
        useIndustryChase          = false;   // WR/industry body OFF
        // A hangar tour skips the cabin and scene setup and goes straight to a snapped chase view,
        // with a 0.05 near plane, a 4000 far plane and a lower lift factor.
        if (ShuttleFlightController.HangarTourActive)
        {
            _cam.nearClipPlane = InspectNearClip;
            _cam.farClipPlane  = 4000f;
            chaseFrameLiftFactor = 0.12f;
            chaseDistance        = Mathf.Clamp(chaseDistance, chaseMinDistance, chaseMaxDistance);
            if (_industryChase != null) _industryChase.SetChaseActive(false);
            _pilotYaw          = 0f;
            _pilotPitch        = 0f;
            _pilotLookLocal    = Quaternion.identity;
            EnterChaseView(snap: true);
        }
        else
        {
        SparkHoloPlaceable.EnsureCabinFurniture(shipRoot);
        // A saved cockpit frame comes back with the layout and replaces the seat.
        _hasFramedView = SparkHoloPlaceable.TryGetCameraFrame(out _framedLocalPos, out _framedLocalRot);
        SparkSceneSensorPanels.Ensure(GetComponent<Camera>(), shipRoot);
        SparkHoloPlaceable.ApplySceneSensorLayout();
        ApplyInteriorVisibility();
        DisableDemoKitShooters();
        // Farther follow boom, industry body off.
        chaseMinDistance = 42f;
        // Inspector values for the minimum distances and lift are replaced here before
        // chaseDistance is clamped to the new range, so an inspector value of 20 becomes 42.
        chaseBoomMinDistance = 6f;
        chaseFrameLiftFactor = 0.18f;
        chaseDistance = Mathf.Clamp(chaseDistance, chaseMinDistance, chaseMaxDistance);
        if (_industryChase != null) _industryChase.SetChaseActive(false);
        SparkChaseEnvironmentHits.EnsureStationSolidHull();
        // The hull collider set is rebuilt before the first chase placement below.
        RestoreShipHullAfterCocoonRollback();
        _pilotYaw                 = 0f;
        _pilotPitch               = 0f;
        _pilotLookLocal           = Quaternion.identity;
        EnterChaseView(snap: true);
        var sv = shipRoot != null ? shipRoot.GetComponent<ShuttleThrusterVisual>() : null;
        if (sv != null) sv.SnapToThrottle();
        ShuttleEngineAudio.SilenceKitCabinAmbience(shipRoot);
        ShuttleEngineAudio.SilenceSceneKitAmbience();
        }	
    }

    void Update()
    {
        // Paused frames and edit-time frames skip key handling, and a hangar tour reads no view
        // keys at all.
        if (!Application.isPlaying || Time.timeScale <= 0f) return;
        if (!ShuttleFlightController.HangarTourActive) HandleViewKeys();
    }

    void LateUpdate()
    {
        if (_mode == ViewMode.Chase)
        {
            // Alt+wheel — chase zoom.
            float scroll = ReadScrollY();
            // Zoom needs Alt held and no inspect, since chase inspect has its own scroll zoom. One
            // wheel notch up reads 120 and normalizes to 1, so the step is 1 × 30 × 0.45 = 13.5
            // and a 95 boom becomes 81.5.
            if (Mathf.Abs(scroll) > 0.01f && !_inspecting && IsAltHeld())
            {
                float step = NormalizeScroll(scroll) * zoomSpeed * 0.45f;
                chaseDistance = Mathf.Clamp(chaseDistance - step, chaseMinDistance, chaseMaxDistance);
            }
        }

        bool chase    = _mode == ViewMode.Chase;
        bool cockpitLook = _mode == ViewMode.Cockpit && !_inspecting;
        bool orbitLook   = chase && !_inspecting;

        // During a hangar tour every look offset is zeroed each frame, so the chase view stays
        // centred behind the ship.
        if (ShuttleFlightController.HangarTourActive)
        {
            if (_holdWorldLook) ExitHoldWorldLook();
            _pilotYaw = 0f;
            _pilotPitch = 0f;
            _pilotLookLocal = Quaternion.identity;
            _pilotLookWorld = Quaternion.identity;
            _pilotLookLocked = false;
        }
        else if (orbitLook || cockpitLook)
        {
            // Hold-look is handled on its edges: pressing freezes the current view as a world
            // rotation, and releasing bakes it back into yaw and pitch relative to the ship.
            bool holdLook = IsPilotLookActive();
            if (holdLook && !_holdWorldLook) EnterHoldWorldLook();
            else if (!holdLook && _holdWorldLook) ExitHoldWorldLook();

            // Checked in order: the nose lock first, then world hold-look. With no look input the
            // mouse is only read and discarded, and a pending suppress counter keeps the offset at
            // zero.
            if (_pilotLookLocked)
            {
                ReadMouseDelta();
                RebuildPilotLook();
            }
            else if (_holdWorldLook)
            {
                ApplyHoldWorldLook();
            }
            else if (holdLook)
            {
                ApplyPilotLook();
            }
            else
            {
                ReadMouseDelta();
                if (_suppressPilotLookFrames > 0)
                {
                    _suppressPilotLookFrames--;
                    _pilotYaw = 0f;
                    _pilotPitch = 0f;
                    RebuildPilotLook();
                }
            }
        }
        else if (_holdWorldLook) ExitHoldWorldLook();

        // Chase returns here, so the cockpit placement below never runs in the same frame.
        if (chase)
        {
            if (_inspecting) TickInspect();
            else FollowChase();
            return;
        }

        // Cockpit: ship does the turning; G float, inspect level lock on C.
        if (_inspecting) { TickInspect(); return; }
        FollowCockpit();
    }

    void HandleViewKeys()
    {
        // T — cockpit ↔ chase.
        if (WasPressed(switchKey, KeyCode.T)) {
            // Inspect ends with its pose saved while _mode is still Cockpit, so it is stored as
            // the cockpit frame before visibility and mode flip to chase.
            if (_mode == ViewMode.Cockpit) {
                if (_inspecting) StopInspect(saveLook: true);
                _pilotLookLocked = false;
                _noseDoubleArmUntil = 0f;
                _mode = ViewMode.Chase;
                ApplyInteriorVisibility();
                ApplyNearClip(SeatNearClip);
                EnterChaseView(snap: true);

                var visT = shipRoot != null ? shipRoot.GetComponent<ShuttleThrusterVisual>() : Object.FindAnyObjectByType<ShuttleThrusterVisual>();
                if (visT != null) visT.SnapToThrottle();
            } else {
                // Toward cockpit, inspect ends while _mode is still Chase, so its pose becomes the
                // chase frame; recovery state is then cleared and the seat view placed at once.
                if (_inspecting) StopInspect(saveLook: true);
                _pilotLookLocked = false;
                _noseDoubleArmUntil = 0f;
                _mode = ViewMode.Cockpit;
                ExitChaseView();
                ApplyInteriorVisibility();
                FollowCockpit();
            }
        }
        // G — toggle inspect in cockpit or chase.
        if (_mode == ViewMode.Cockpit || _mode == ViewMode.Chase) {
            if (WasPressed(inspectKey, KeyCode.G)) {
                if (_inspecting) StopInspect(saveLook: true);
                else StartInspect();
            }
            if (WasPressed(helmResetKey, KeyCode.H)) ResetHelm();
        }
        // C while inspecting = level the horizon; otherwise snap look to the nose.
        if (_inspecting && WasPressed(noseSnapKey, KeyCode.C)) {
            LevelInspectHorizon();
            return;
        }
        if (_mode == ViewMode.Cockpit || _mode == ViewMode.Chase) {
            if (!_inspecting && WasPressed(noseSnapKey, KeyCode.C))
                HandleNoseSnapKey();
        }
    }

    // Snap inspect look to hull-level horizon, keeping current forward direction.
    // Keeps hull up as "up", so the horizon sits level with the hull.
    void LevelInspectHorizon()
    {
        if (shipRoot == null) return;
        Vector3 f = transform.forward;
        if (f.sqrMagnitude < 1e-8f) return;
        Vector3 hullUp = shipRoot.up;
        // Within about 11 degrees of hull up or down (|dot| > 0.98), hull up is nearly parallel to
        // forward and cannot serve as LookRotation's up, so the hull forward projected across the
        // view is used instead.
        if (Mathf.Abs(Vector3.Dot(f.normalized, hullUp)) > 0.98f)
            hullUp = Vector3.ProjectOnPlane(shipRoot.forward, f).normalized;
        if (hullUp.sqrMagnitude < 1e-8f) hullUp = Vector3.up;
        transform.rotation = Quaternion.LookRotation(f.normalized, hullUp);
        // The levelled pose is stored ship-relative, and mouse input is ignored for two frames so
        // the jump is not followed by a stale delta.
        CaptureShipLocal(out _inspectLocalPos, out _inspectLocalRot);
        _suppressInspectLookFrames = 2;
        ReadMouseDelta();
    }

    // Single C — center on nose and stop; double-tap C — lock look on the nose.
    void HandleNoseSnapKey()
    {
        // Every press recentres first. A press while locked only unlocks; otherwise a second press
        // inside the armed window locks. A press at 10.00 arms until 10.28, a press at 10.20 then
        // locks, and a press at 10.40 would only re-arm until 10.68.
        SnapPilotLookToNose();
        if (_pilotLookLocked)
        {
            _pilotLookLocked = false;
            _noseDoubleArmUntil = 0f;
            return;
        }

        float t = Time.unscaledTime;
        if (_noseDoubleArmUntil > 0f && t <= _noseDoubleArmUntil)
        {
            _pilotLookLocked = true;
            _noseDoubleArmUntil = 0f;
        }
        else
        {
            _noseDoubleArmUntil = t + Mathf.Max(0.12f, noseDoubleTapWindow);
        }
    }

    void SnapPilotLookToNose()
    {
        _holdWorldLook = false;
        _pilotYaw = 0f;
        _pilotPitch = 0f;
        _pilotLookLocal = Quaternion.identity;
        // Hold-look and the yaw/pitch offset are cleared and the camera is placed at once, so the
        // recentred view shows this frame.
        _pilotLookWorld = GetPilotBaseRotation();
        _suppressPilotLookFrames = 2;
        ReadMouseDelta();
        if (_mode == ViewMode.Chase) FollowChase(snap: true);
        else FollowCockpit();
    }

    /// <summary>Aim pilot look at a world point — for point-and-click confirms (weapons, placement).</summary>
    public void AimPilotLookAt(Vector3 worldPoint)
    {
        Vector3 eye = transform.position;
        Vector3 toTarget = worldPoint - eye;
        // Points closer than 0.1 units give no stable direction and are ignored.
        if (toTarget.sqrMagnitude < 0.01f) return;

        _holdWorldLook = false;
        _pilotLookLocked = false;
        _noseDoubleArmUntil = 0f;
        // BakeWorldLookToLocal turns the aim into level yaw and pitch around the current base
        // pose, so the normal follow code keeps showing the point until the ship turns.
        _pilotLookWorld = StabiliseWorldUp(Quaternion.LookRotation(toTarget.normalized, Vector3.up));
        BakeWorldLookToLocal();
        _suppressPilotLookFrames = 2;
        ReadMouseDelta();

        if (_mode == ViewMode.Chase) FollowChase(snap: true);
        else FollowCockpit();
    }

    void ResetHelm()
    {
        // Drops the saved cockpit frame both here and in the stored layout, then returns the seat
        // view to the anchor with a zero look offset.
        _hasFramedView      = false;
        _pilotLookLocal     = Quaternion.identity;
        _pilotYaw           = 0f;
        _pilotPitch         = 0f;
        _pilotLookLocked    = false;
        _noseDoubleArmUntil = 0f;
        if (_inspecting) StopInspect(saveLook: false);
        SparkHoloPlaceable.ClearCameraFrame();
        SparkHoloPlaceable.SaveLayout(true);
        FollowCockpit();
    }

    void OnDisable()
    {
        // Persists the camera frame when the rig is disabled. An active inspect pose wins and is
        // stored as the chase or cockpit frame by mode, with chase poses first clamped and
        // collision-resolved as StopInspect does. Otherwise any existing frame is written, and the
        // layout is saved on every path.
        if (_inspecting && shipRoot != null)
        {
            if (_mode == ViewMode.Chase)
            {
                Vector3 pivot = GetBsgoPivot();
                Vector3 want = ClampBsgoOrbitPoint(pivot, shipRoot.TransformPoint(_inspectLocalPos));
                want = ResolveChaseCollision(pivot, want);
                _inspectLocalPos = shipRoot.InverseTransformPoint(want);
                CaptureShipLocal(out _chaseFramedLocalPos, out _chaseFramedLocalRot);
                _hasChaseFramedView = true;
                SparkHoloPlaceable.SetChaseCameraFrame(_chaseFramedLocalPos, _chaseFramedLocalRot);
                SparkHoloPlaceable.SaveLayout(false);
            }
            else
            {
                CaptureShipLocal(out _framedLocalPos, out _framedLocalRot);
                _hasFramedView = true;
                SparkHoloPlaceable.SetCameraFrame(_framedLocalPos, _framedLocalRot);
                SparkHoloPlaceable.SaveLayout(false);
            }
        }
        else if (_hasFramedView)
        {
            SparkHoloPlaceable.SetCameraFrame(_framedLocalPos, _framedLocalRot);
            SparkHoloPlaceable.SaveLayout(false);
        }
        else if (_hasChaseFramedView)
        {
            SparkHoloPlaceable.SetChaseCameraFrame(_chaseFramedLocalPos, _chaseFramedLocalRot);
            SparkHoloPlaceable.SaveLayout(false);
        }
        else SparkHoloPlaceable.SaveLayout(false);
        if (_inspecting) StopInspect(saveLook: false);
    }

    void AutoFindInteriorHides()
    {
        if (shipRoot == null) return;
        // An inspector-filled list is kept as is; otherwise objects, inactive ones included, are
        // matched by exact name or prefix.
        if (hideInChase != null && hideInChase.Length > 0) return;
        var list = new System.Collections.Generic.List<GameObject>();
        var transforms = shipRoot.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            var t = transforms[i];
            string n = t.name;
            if (n == "_Interior" || n == "_Props" || n == "Interior_Bottom_01" || n == "Cockpit_Platform_01" ||
                n.StartsWith("P_Chair") || n.StartsWith("P_Cockpit") || n.StartsWith("P_Holo"))
                list.Add(t.gameObject);
        }
        hideInChase = list.ToArray();
    }

    // Canopy glass is never hidden through hideInChase; its renderers are toggled separately.
    void SanitizeChaseHides()
    {
        if (hideInChase == null || hideInChase.Length == 0) return;
        var keep = new System.Collections.Generic.List<GameObject>();
        for (int i = 0; i < hideInChase.Length; i++)
        {
            var go = hideInChase[i];
            if (go == null) continue;
            string n = go.name;
            // Null entries are dropped here as well, along with the two glass names.
            if (n == "Glass" || n == "Glass_Interior") continue;
            keep.Add(go);
        }
        hideInChase = keep.ToArray();
    }

    // Glass / Glass_Interior renderers — off in the seat view, on in chase.
    void AutoFindCanopyRenderers()
    {
        if (shipRoot == null) return;
        if (hideCanopyRenderers != null && hideCanopyRenderers.Length > 0)
        {
            // An inspector list is kept if at least one entry is non-null; a list made only of
            // nulls is replaced by the name search.
            bool anyValid = false;
            for (int i = 0; i < hideCanopyRenderers.Length; i++)
                if (hideCanopyRenderers[i] != null) anyValid = true;
            if (anyValid) return;
        }
        var list = new System.Collections.Generic.List<MeshRenderer>();
        var all = shipRoot.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var tr = all[i];
            if (tr == null) continue;
            if (tr.name != "Glass" && tr.name != "Glass_Interior") continue;
            var mr = tr.GetComponent<MeshRenderer>();
            if (mr != null) list.Add(mr);
        }
        hideCanopyRenderers = list.ToArray();
    }

    void AutoFindExteriorShellRenderers()
    {
        if (shipRoot == null) return;
        var list = new System.Collections.Generic.List<MeshRenderer>();
        var all = shipRoot.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var tr = all[i];
            if (tr == null) continue;
            string n = tr.name;
            // Matches exact body and engine names plus an ordinal prefix for wing parts, and keeps
            // only objects that carry a MeshRenderer.
            if (n != "Spaceship_Constellation_Body_1" &&
                n != "Spaceship_Constellation_Body" &&
                !n.StartsWith("Spaceship_Constellation_Wing", System.StringComparison.Ordinal) &&
                n != "Spaceship_Constellation_Engine")
                continue;
            var mr = tr.GetComponent<MeshRenderer>();
            if (mr != null) list.Add(mr);
        }
        _exteriorShellRenderers = list.ToArray();
    }

    void ApplyInteriorVisibility()
    {
        // In chase, interior objects go inactive while canopy glass and the hull shell are drawn;
        // in cockpit it is the reverse, so the camera inside the hull sees the cabin.
        bool chase = _mode == ViewMode.Chase;
        if (hideInChase != null)
            for (int i = 0; i < hideInChase.Length; i++)
                if (hideInChase[i] != null) hideInChase[i].SetActive(!chase);
        if (hideCanopyRenderers != null)
            for (int i = 0; i < hideCanopyRenderers.Length; i++)
                if (hideCanopyRenderers[i] != null) hideCanopyRenderers[i].enabled = chase;
        if (_exteriorShellRenderers != null)
            for (int i = 0; i < _exteriorShellRenderers.Length; i++)
                if (_exteriorShellRenderers[i] != null) _exteriorShellRenderers[i].enabled = chase;
        // Scene sensor panels: visible only in chase.
        SparkSceneSensorPanels.SetChaseVisible(chase);
    }

    void RecoverCorruptFramedViewIfNeeded()
    {
    }

    static void DisableDemoKitShooters()
    {
        var ship = Object.FindAnyObjectByType<ShuttleFlightController>();
        Transform keep = ship != null ? ship.transform : null;
        // Every MonoBehaviour is searched, inactive ones included, and matched by type name;
        // components on the flight controller's object or its children are skipped.
        var all = Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            var mb = all[i];
            if (mb == null) continue;
            if (keep != null && (mb.transform == keep || mb.transform.IsChildOf(keep))) continue;
            string n = mb.GetType().Name;
            // This engine type has both engine fields zeroed even when it is disabled, while the
            // listed scripts are disabled only if they are currently enabled.
            if (n == "Walkyrie_SwitchEngine_01")
            {
                var sw = mb as Walkyrie_SwitchEngine_01;
                if (sw != null) { sw.walkyrieAfterburnerOn = 0; sw.walkyrieEngineOn = 0; }
            }
            if (mb.enabled && (n == "TurretLookAt" || n == "LaserShoot" ||
                n == "LauncherLookAt" || n == "Launcher" ||
                n == "Walkyrie_Example_Keys_01" || n == "Infinity_Example_Keys_01" ||
                n == "Infinity_Joystick_01" || n == "PhysicAddForce"))
                mb.enabled = false;
        }
    }

    void ResolveCockpitAnchor()
    {
        // Does nothing when an anchor is already set; otherwise the first descendant named
        // Cockpit_Cam_Anchor, inactive ones included, becomes the anchor.
        if (cockpitAnchor != null || shipRoot == null) return;
        var all = shipRoot.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var tr = all[i];
            if (tr != null && tr.name == "Cockpit_Cam_Anchor") { cockpitAnchor = tr; return; }
        }
    }

    void FollowCockpit()
    {
        if (cockpitAnchor == null) ResolveCockpitAnchor();
        // Without an anchor, the cockpit view falls back to the chase placement.
        if (cockpitAnchor == null) { FollowChase(); return; }

        // A saved frame overrides the seat: position and rotation come from the ship-relative
        // frame, with the pilot look applied on top and roll removed by StabiliseWorldUp.
        if (shipRoot != null && _hasFramedView)
        {
            transform.position = shipRoot.TransformPoint(_framedLocalPos);
            if (_holdWorldLook)
                transform.rotation = StabiliseWorldUp(_pilotLookWorld);
            else
                transform.rotation = StabiliseWorldUp(shipRoot.rotation * _framedLocalRot * _pilotLookLocal);
            ApplyNearClip(InspectNearClip);
            return;
        }
        transform.position = cockpitAnchor.position;
        if (_holdWorldLook)
            transform.rotation = StabiliseWorldUp(_pilotLookWorld);
        else if (shipRoot != null)
        {
            // localSeat is the anchor rotation in ship space, so multiplying by the ship rotation
            // gives the anchor's world rotation before the look offset is applied.
            var localSeat = Quaternion.Inverse(shipRoot.rotation) * cockpitAnchor.rotation;
            transform.rotation = StabiliseWorldUp(shipRoot.rotation * localSeat * _pilotLookLocal);
        }
        else
            transform.rotation = StabiliseWorldUp(cockpitAnchor.rotation * _pilotLookLocal);
        ApplyNearClip(SeatNearClip);
    }

    bool IsPilotLookActive()
    {
        if (_flight == null)
            _flight = Object.FindAnyObjectByType<ShuttleFlightController>();
        // Hold-look counts only when the flight controller reports it and SparkHoloPlaceable is
        // not claiming the click.
        return _flight != null && _flight.IsHoldLooking && !SparkHoloPlaceable.BlocksClick();
    }

    void EnterHoldWorldLook()
    {
        _holdWorldLook = true;
        // Clearing the suppress counter lets the first hold frame follow the mouse at once.
        _suppressPilotLookFrames = 0;
        // In chase the camera points down at the ship, so the hold starts from the look the boom uses.
        _pilotLookWorld = _mode == ViewMode.Chase
            ? StabiliseWorldUp(GetHorizonShipRotation() * _pilotLookLocal)
            : StabiliseWorldUp(transform.rotation);
        ReadMouseDelta();
    }

    void ExitHoldWorldLook()
    {
        if (!_holdWorldLook) return;
        // The frozen world look is converted back to yaw and pitch relative to the ship first, so
        // releasing does not make the view jump.
        BakeWorldLookToLocal();
        _holdWorldLook = false;
        ReadMouseDelta();
    }

    void ApplyHoldWorldLook()
    {
        Vector2 delta = ReadMouseDelta();
        if (delta.sqrMagnitude >= 0.0001f)
        {
            // Yaw turns about world up, so the horizon stays level whatever the hull does.
            _pilotLookWorld = Quaternion.AngleAxis(delta.x * pilotLookSensitivity, Vector3.up) * _pilotLookWorld;
            // The pitch step is cut at the limits (up-positive here, so -max..-min), so the look
            // never passes straight up or down.
            float up = Mathf.Asin(Mathf.Clamp((_pilotLookWorld * Vector3.forward).y, -1f, 1f)) * Mathf.Rad2Deg;
            // With a max pitch of 89, a view 88 degrees up given a +3 step has its target clamped
            // to 89, so the rotation is 88 − 89 = −1 about local right, which raises the view one
            // degree.
            _pilotLookWorld = _pilotLookWorld * Quaternion.AngleAxis(up - Mathf.Clamp(up + delta.y * pilotLookSensitivity, -pilotMaxPitch, -pilotMinPitch), Vector3.right);

            Vector3 f = _pilotLookWorld * Vector3.forward;
            float pitch = Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
            // If the look still ends outside the pitch range, it is rebuilt from its horizontal
            // heading and the clamped pitch; the heading falls back to world forward when the view
            // is vertical.
            if (pitch < pilotMinPitch || pitch > pilotMaxPitch)
            {
                pitch = Mathf.Clamp(pitch, pilotMinPitch, pilotMaxPitch);
                Vector3 horiz = Vector3.ProjectOnPlane(f, Vector3.up);
                if (horiz.sqrMagnitude < 1e-6f)
                    horiz = Vector3.ProjectOnPlane(_pilotLookWorld * Vector3.forward, Vector3.up);
                if (horiz.sqrMagnitude < 1e-6f) horiz = Vector3.forward;
                horiz.Normalize();
                Quaternion yawOnly = Quaternion.LookRotation(horiz, Vector3.up);
                // A negative angle about right raises the view, so −pitch turns the up-positive
                // pitch into a rotation.
                _pilotLookWorld = yawOnly * Quaternion.AngleAxis(-pitch, Vector3.right);
            }
            else
                _pilotLookWorld = StabiliseWorldUp(_pilotLookWorld);
        }
    }

    // Hull bank / hull pitch must NEVER tilt the sight line or horizon.
    // Only world +Y stays level when we look around.
    void BakeWorldLookToLocal()
    {
        Quaternion basePose = StabiliseWorldUp(GetPilotBaseRotationRaw());
        _pilotLookWorld = StabiliseWorldUp(_pilotLookWorld);
        // A local view of (0, 0.5, 0.866) gives yaw 0 and pitch −30, that is 30 degrees up.
        // RebuildPilotLook then turns the pair back into a quaternion, which drops any roll.
        _pilotLookLocal = Quaternion.Inverse(basePose) * _pilotLookWorld;

        Vector3 view = _pilotLookLocal * Vector3.forward;
        if (view.sqrMagnitude < 1e-8f) view = Vector3.forward;
        _pilotYaw = Mathf.Atan2(view.x, view.z) * Mathf.Rad2Deg;
        _pilotPitch = -Mathf.Asin(Mathf.Clamp(view.y, -1f, 1f)) * Mathf.Rad2Deg;
        _pilotPitch = Mathf.Clamp(_pilotPitch, pilotMinPitch, pilotMaxPitch);
        RebuildPilotLook();
    }

    Quaternion GetPilotBaseRotation()
    {
        return StabiliseWorldUp(GetPilotBaseRotationRaw());
    }

    Quaternion GetPilotBaseRotationRaw()
    {
        // The base pose is chosen by priority: the hull in chase, then the saved cockpit frame,
        // then the seat anchor, then the camera's own rotation when none of these exist.
        if (_mode == ViewMode.Chase && shipRoot != null)
            return shipRoot.rotation;

        if (shipRoot != null && _hasFramedView)
            return shipRoot.rotation * _framedLocalRot;

        if (cockpitAnchor == null) ResolveCockpitAnchor();
        if (shipRoot != null && cockpitAnchor != null)
        {
            var localSeat = Quaternion.Inverse(shipRoot.rotation) * cockpitAnchor.rotation;
            return shipRoot.rotation * localSeat;
        }
        if (cockpitAnchor != null) return cockpitAnchor.rotation;
        return transform.rotation;
    }

    // Flat +Y horizon.
    static Quaternion StabiliseWorldUp(Quaternion rot)
    {
        // Keeps only the forward direction and rebuilds the rotation around world up, which
        // removes roll; a zero forward returns the input unchanged.
        Vector3 fwd = rot * Vector3.forward;
        if (fwd.sqrMagnitude < 1e-8f) return rot;
        return Quaternion.LookRotation(fwd.normalized, Vector3.up);
    }

    void ApplyPilotLook()
    {
        // While suppressed, the offset is forced to zero and the mouse delta is read and
        // discarded.
        if (_suppressPilotLookFrames > 0)
        {
            _suppressPilotLookFrames--;
            ReadMouseDelta();
            _pilotYaw   = 0f;
            _pilotPitch = 0f;
            RebuildPilotLook();
            return;
        }

        Vector2 delta = ReadMouseDelta();
        if (delta.sqrMagnitude < 0.0001f)
        {
            RebuildPilotLook();
            return;
        }

        // Moving the mouse up lowers _pilotPitch, which turns the view up.
        _pilotYaw   += delta.x * pilotLookSensitivity;
        _pilotPitch -= delta.y * pilotLookSensitivity;
        _pilotPitch  = Mathf.Clamp(_pilotPitch, pilotMinPitch, pilotMaxPitch);

        // Keeps yaw in −180..180: 179 plus a 3-degree step gives 182, which is stored as −178.
        if (_pilotYaw > 180f)  _pilotYaw -= 360f;
        else if (_pilotYaw < -180f) _pilotYaw += 360f;

        RebuildPilotLook();
    }

    void RebuildPilotLook()
    {
        _pilotPitch = Mathf.Clamp(_pilotPitch, pilotMinPitch, pilotMaxPitch);
        // Yaw about up is applied outside pitch about right, so pitch is taken in the
        // already-turned frame and the look never rolls.
        _pilotLookLocal = Quaternion.AngleAxis(_pilotYaw, Vector3.up) * Quaternion.AngleAxis(_pilotPitch, Vector3.right);
    }

    void StartInspect()
    {
        if (shipRoot == null) return;
        _inspecting = true;
        _pilotLookLocked = false;
        _noseDoubleArmUntil = 0f;

        // In chase the boom is placed first, so inspect starts from the current chase pose; both
        // modes then store that pose relative to the ship and ignore mouse input for two frames.
        if (_mode == ViewMode.Chase)
        {
            FollowChase(snap: true);
            CaptureShipLocal(out _inspectLocalPos, out _inspectLocalRot);
            ApplyNearClip(SeatNearClip);
        }
        else
        {
            CaptureShipLocal(out _inspectLocalPos, out _inspectLocalRot);
            ApplyNearClip(InspectNearClip);
        }
        _pilotLookLocal           = Quaternion.identity;
        _pilotYaw                 = 0f;
        _pilotPitch               = 0f;
        _suppressInspectLookFrames = 2;
        _suppressPilotLookFrames  = 2;
    }

    void StopInspect(bool saveLook)
    {
        bool wasChase = _mode == ViewMode.Chase;
        _inspecting = false;

        if (saveLook && shipRoot != null)
        {
            // In chase, the inspect point is moved into the distance range and out of obstacles,
            // then stored as the chase frame, and its distance becomes chaseDistance: a pose 120
            // units from the pivot leaves a 120 boom.
            if (wasChase)
            {
                Vector3 pivot = GetBsgoPivot();
                Vector3 want = shipRoot.TransformPoint(_inspectLocalPos);
                want = ClampBsgoOrbitPoint(pivot, want);
                want = ResolveChaseCollision(pivot, want);
                transform.position = want;

                float dist = Mathf.Clamp(Vector3.Distance(want, pivot), chaseMinDistance, chaseMaxDistance);
                CaptureShipLocal(out var chasePos, out var chaseRot);
                _chaseFramedLocalPos = chasePos;
                _chaseFramedLocalRot = chaseRot;
                _hasChaseFramedView  = true;
                chaseDistance = dist;
                SparkHoloPlaceable.SetChaseCameraFrame(chasePos, chaseRot);
                SparkHoloPlaceable.SaveLayout(false);
            }
            else
            {
                // In cockpit, the inspect pose becomes the saved cockpit frame, which
                // FollowCockpit then uses in place of the seat anchor.
                transform.rotation = shipRoot.rotation * _inspectLocalRot;
                transform.position = shipRoot.TransformPoint(_inspectLocalPos);
                CaptureShipLocal(out var pos, out var rot);
                _framedLocalPos = pos;
                _framedLocalRot = rot;
                _hasFramedView  = true;
                SparkHoloPlaceable.SetCameraFrame(_framedLocalPos, _framedLocalRot);
                SparkHoloPlaceable.SaveLayout(false);
            }
            _pilotLookLocal   = Quaternion.identity;
            _pilotYaw         = 0f;
            _pilotPitch       = 0f;
            // After the look offset is reset, mouse input is ignored for three frames.
            _suppressPilotLookFrames = 3;
            ReadMouseDelta();
        }

        if (saveLook)
        {
            if (wasChase)
            {
                // Clearing the ready flag before the snapped follow makes chase framing restart
                // from the new pose.
                _chaseFramePosReady = false;
                FollowChase(snap: true);
            }
            else FollowCockpit();
        }
        else
            ApplyNearClip(_hasFramedView ? InspectNearClip : SeatNearClip);
    }

    void TickInspect()
    {
        if (shipRoot == null) { StopInspect(saveLook: true); return; }
        if (_mode == ViewMode.Chase) { TickBsgoChaseInspect(); return; }

        // Holding Ctrl freezes look and movement, but the pose is still re-applied relative to the
        // ship each frame, so the camera travels with it.
        bool holdCtrl = SparkHoloPlaceable.IsCtrlHeld();
        if (!holdCtrl)
            ApplyInspectLook();
        transform.rotation = shipRoot.rotation * _inspectLocalRot;
        transform.position = shipRoot.TransformPoint(_inspectLocalPos);
        if (!holdCtrl)
        {
            Vector3 move = ReadInspectMove();
            if (move.sqrMagnitude > 0.01f)
            {
                // WASD moves in camera space at inspectMoveSpeed units per second, and the new
                // point is stored back in ship space.
                transform.position += transform.TransformDirection(move.normalized) * (inspectMoveSpeed * Time.deltaTime);
                _inspectLocalPos = shipRoot.InverseTransformPoint(transform.position);
            }
        }
    }

    void TickBsgoChaseInspect()
    {
        Vector3 pivot = GetBsgoPivot();
        Vector3 inspectPos = shipRoot.TransformPoint(_inspectLocalPos);
        // Chase inspect is an orbit: the camera is an offset from the pivot that mouse, scroll and
        // keys change, and it always looks back at the pivot with ship up as up.
        Vector3 local = inspectPos - pivot;

        if (_suppressInspectLookFrames > 0)
        {
            _suppressInspectLookFrames--;
            ReadMouseDelta();
        }
        else
        {
            Vector2 delta = ReadMouseDelta();
            float yawDeg   = delta.x * inspectLookSensitivity;
            float pitchDeg = -delta.y * inspectLookSensitivity;
            if (Mathf.Abs(yawDeg) > 0.0001f || Mathf.Abs(pitchDeg) > 0.0001f)
            {
                // Yaw horizontally, pitch on vertical plane containing ship-up.
                local = Quaternion.AngleAxis(yawDeg, shipRoot.up) * local;
                // The pitch axis is perpendicular to ship up and to the offset, so pitching stays
                // in the vertical plane through the ship; straight above or below the ship the
                // axis vanishes and pitching is skipped.
                Vector3 pitchAxis = Vector3.Cross(shipRoot.up, local.normalized);
                if (pitchAxis.sqrMagnitude > 0.0001f)
                    local = Quaternion.AngleAxis(pitchDeg, pitchAxis.normalized) * local;
            }
        }

        float scroll = ReadScrollY();
        if (Mathf.Abs(scroll) > 0.01f)
        {
            float step = NormalizeScroll(scroll) * zoomSpeed * 0.45f;
            // Scroll changes the radius within the chase distance range; a near-zero offset is
            // first replaced by the ship's back direction so normalizing has a direction to use.
            float newDist = Mathf.Clamp(local.magnitude - step, chaseMinDistance, chaseMaxDistance);
            if (local.sqrMagnitude < 0.01f) local = -shipRoot.forward;
            local = local.normalized * newDist;
        }

        Vector3 move = ReadInspectMove();
        if (move.sqrMagnitude > 0.01f)
            local += transform.TransformDirection(move.normalized) * (inspectMoveSpeed * Time.deltaTime);

        // The distance is clamped before collision is resolved, and the final point is stored
        // ship-relative for the next frame.
        Vector3 wantPos = ClampBsgoOrbitPoint(pivot, pivot + local);
        wantPos = ResolveChaseCollision(pivot, wantPos);
        transform.position = wantPos;
        Vector3 toShip = pivot - wantPos;
        if (toShip.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(toShip.normalized, shipRoot.up);
        _inspectLocalPos = shipRoot.InverseTransformPoint(wantPos);

        ApplyNearClip(SeatNearClip);
    }

    void ApplyInspectLook()
    {
        if (_suppressInspectLookFrames > 0)
        {
            _suppressInspectLookFrames--;
            ReadMouseDelta();
            return;
        }

        Vector2 delta = ReadMouseDelta();
        float yawDelta   = delta.x * inspectLookSensitivity;
        float pitchDelta = -delta.y * inspectLookSensitivity;

        // currentPitch is down-positive here, matching the rotation sign: at 84 degrees down, a
        // 3-degree step is clamped to 85, which cuts the step to 1.
        float currentPitch = -PitchFromLocal(_inspectLocalRot);
        float nextPitch    = Mathf.Clamp(currentPitch + pitchDelta, inspectMinPitch, inspectMaxPitch);
        pitchDelta         = nextPitch - currentPitch;

        // Yaw is pre-multiplied about ship-local up and pitch post-multiplied about the view's
        // right; the final LookRotation removes any roll relative to ship up.
        _inspectLocalRot = Quaternion.AngleAxis(yawDelta, Vector3.up) * _inspectLocalRot;
        _inspectLocalRot = _inspectLocalRot * Quaternion.AngleAxis(pitchDelta, Vector3.right);
        Vector3 fwd = _inspectLocalRot * Vector3.forward;
        if (fwd.sqrMagnitude > 1e-8f) _inspectLocalRot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
    }

    void CaptureShipLocal(out Vector3 pos, out Quaternion rot)
    {
        // Stores the current camera pose in ship space; shipRoot must be non-null.
        pos = shipRoot.InverseTransformPoint(transform.position);
        rot = Quaternion.Inverse(shipRoot.rotation) * transform.rotation;
    }

    static float PitchFromLocal(Quaternion localRot)
    {
        // Returns the elevation of the forward vector in degrees, with up as positive.
        Vector3 f = localRot * Vector3.forward;
        return Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
    }

    void ApplyNearClip(float nearClip)
    {
        if (_cam == null) return;
        _cam.nearClipPlane = nearClip;
    }

    // Old cockpit versions deleted SphereCollider and left CapsuleColliders for boom rays.
    // Remove capsules and keep one solid sphere on the hull for chase.
    void RestoreShipHullAfterCocoonRollback()
    {
        if (shipRoot == null) return;
        var caps = shipRoot.GetComponents<CapsuleCollider>();
        for (int i = 0; i < caps.Length; i++)
            if (caps[i] != null) Destroy(caps[i]);

        var sphere = shipRoot.GetComponent<SphereCollider>();
        if (sphere == null) sphere = shipRoot.gameObject.AddComponent<SphereCollider>();
        sphere.isTrigger = false;
        sphere.enabled = true;
        // A sphere with a radius under 8 is enlarged to 36 and recentred 8 units up; a sphere that
        // is already larger keeps its radius and center.
        if (sphere.radius < 8f)
        {
            sphere.radius = 36f;
            sphere.center = new Vector3(0f, 8f, 0f);
        }
    }

    void FollowChase(bool snap = false)
    {
        if (shipRoot == null) return;

        // Places the camera without smoothing, on a boom back and up from the ship in a roll-free
        // frame built from hull forward and world up, with the pilot look applied. At distance 95
        // and factor 0.18 the offset is (0, 17.1, −95) in that frame.
        float dist = Mathf.Clamp(chaseDistance, chaseMinDistance, chaseMaxDistance);
        bool hangarTour = ShuttleFlightController.HangarTourActive;
        // During a hangar tour, chaseHeight is used as a fixed lift of at least 0.08 instead of a
        // fraction of the distance.
        float lift = hangarTour
            ? Mathf.Max(0.08f, chaseHeight)
            : dist * Mathf.Clamp(chaseFrameLiftFactor, InspectNearClip, 0.35f);

        Quaternion shipRot = GetHorizonShipRotation();
        Quaternion pilotWorld = _holdWorldLook
            ? StabiliseWorldUp(_pilotLookWorld)
            : StabiliseWorldUp(shipRot * _pilotLookLocal);
        Vector3 boomOffset = pilotWorld * (Vector3.back * dist + Vector3.up * lift);

        Vector3 wantPos = shipRoot.position + boomOffset;
        transform.position = wantPos;
        _chaseVel = Vector3.zero;

        // The camera looks with world up at a point 4 units above the ship along the look frame's
        // up, or at the clamped lookAtHeight during a hangar tour.
        Vector3 aim = hangarTour
            ? shipRoot.position + pilotWorld * (Vector3.up * Mathf.Clamp(lookAtHeight, -0.35f, 0.8f))
            : shipRoot.position + pilotWorld * (Vector3.up * 4f);
        Vector3 toShip = aim - transform.position;
        if (toShip.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(toShip.normalized, Vector3.up);
        ApplyNearClip(hangarTour ? InspectNearClip : SeatNearClip);
    }

    // Hull pitch/bank must not leak into the chase boom or pilot-look base orientation.
    Quaternion GetHorizonShipRotation()
    {
        if (shipRoot == null) return Quaternion.identity;
        // Rebuilds the rotation from hull forward and world up, which removes bank.
        Vector3 fwd = shipRoot.forward;
        if (fwd.sqrMagnitude < 1e-8f) return Quaternion.identity;
        return Quaternion.LookRotation(fwd.normalized, Vector3.up);
    }

    Vector3 GetBsgoPivot()
    {
        if (shipRoot == null) return transform.position;
        // The orbit pivot sits above the hull along ship up: chaseHeight 40 gives max(2, 4.8) =
        // 4.8 units.
        return shipRoot.position + shipRoot.up * Mathf.Max(2f, chaseHeight * 0.12f);
    }

    Vector3 ClampBsgoOrbitPoint(Vector3 pivot, Vector3 world)
    {
        Vector3 local = world - pivot;
        float dist = local.magnitude;
        // A point at the pivot has no direction, so the ship's back is used. A point 10 units out
        // is pushed to 42, and one 300 units out is pulled in to 280.
        if (dist < 0.01f)
            local = shipRoot != null ? -shipRoot.forward : Vector3.back;
        dist = Mathf.Clamp(dist, chaseMinDistance, chaseMaxDistance);
        return pivot + local.normalized * dist;
    }

    void ScaleChaseFrameDistance(float dist)
    {
        if (!_hasChaseFramedView || shipRoot == null) return;
        // Works in ship space: the saved chase frame keeps its direction from the pivot and takes
        // the new length.
        Vector3 pivot = shipRoot.InverseTransformPoint(GetBsgoPivot());
        Vector3 local = _chaseFramedLocalPos - pivot;
        if (local.sqrMagnitude < 0.01f) local = Vector3.back;
        _chaseFramedLocalPos = pivot + local.normalized * dist;
        SparkHoloPlaceable.SetChaseCameraFrame(_chaseFramedLocalPos, _chaseFramedLocalRot);
    }

    void SnapChase() => FollowChase(snap: true);

    void EnsureIndustryChase() { /* off — flat-world kit cannot use industry boom */ }

    void EnterChaseView(bool snap)
    {
        // Industry body and cocoon are both OFF.
        if (_industryChase != null) _industryChase.SetChaseActive(false);
        if (shipRoot != null)
        {
            // Transform.Find with a plain name searches only direct children, so only a cocoon
            // directly under the root is removed.
            var cocoon = shipRoot.Find("Spark_Cam_Cocoon");
            if (cocoon != null) Destroy(cocoon.gameObject);
        }
        // Frame-position smoothing state is reset before the first placement.
        _chaseFramePosReady = false;
        _chaseFramePosVel = Vector3.zero;
        FollowChase(snap);
    }

    Quaternion ApplyChaseRecovery(Quaternion baseOrbit, bool snap)
    {
        Vector3 up    = baseOrbit * Vector3.up;
        Vector3 back  = baseOrbit * Vector3.back;
        Vector3 right = baseOrbit * Vector3.right;
        // Probes start just above the hull and run along the orbit frame's back, up and sides;
        // each returns a hit distance or the full probe length.
        Vector3 origin = shipRoot.position + up * Mathf.Max(1f, chaseBoomOriginLift * 0.5f);
        float pad = Mathf.Max(0.8f, chaseCollisionRadius * 0.45f);
        float backProbe = Mathf.Max(8f, chaseRecoveryProbe);
        float upProbe   = Mathf.Max(6f, chaseCeilingProbe);
        float sideProbe = Mathf.Max(8f, chaseSideProbe);

        float dBack = ProbeClear(origin, back, pad, backProbe, out var hBack);
        float dUp   = ProbeClear(origin, up, pad * 0.65f, upProbe, out var hUp);
        float dLeft = ProbeClear(origin, -right, pad, sideProbe, out var hLeft);
        float dRight= ProbeClear(origin, right, pad, sideProbe, out var hRight);

        // Blocked means the back or ceiling is closer than 72% of its probe, or a side is under
        // 55%. With a 55 back probe, a hit at 39 blocks and one at 40 does not.
        bool blocked = dBack < backProbe * 0.72f || dUp < upProbe * 0.72f
                       || dLeft < sideProbe * 0.55f || dRight < sideProbe * 0.55f;
        // A steep nose-down dive with every direction more than 88% clear cancels recovery, so all
        // targets go to zero.
        bool diving  = Vector3.Dot(shipRoot.forward, Vector3.down) > Mathf.Clamp01(chaseRecoveryDiveDot)
                       && dBack > backProbe * 0.88f && dUp > upProbe * 0.88f
                       && dLeft > sideProbe * 0.88f && dRight > sideProbe * 0.88f;

        Vector3 wantPush = Vector3.zero;
        float wantPitch = 0f;
        float wantYaw   = 0f;

        if (!diving && blocked)
        {
            float push = Mathf.Max(6f, chaseRecoveryPush);
            if (dBack < backProbe)
            {
                // Each close hit pushes along its surface normal, scaled by how far into the probe
                // it lies: a back hit at 27.5 of 55 gives t = 0.5 and a push of 21 with the
                // default 42.
                float t = 1f - Mathf.Clamp01(dBack / backProbe);
                wantPush += hBack.normal * (push * t);
            }
            if (dUp < upProbe)
            {
                float t = 1f - Mathf.Clamp01(dUp / upProbe);
                wantPush += hUp.normal * (push * 0.95f * t);
                // A close ceiling also gives a negative pitch about the camera's right, which
                // raises the view, by up to chaseRecoveryPitchMax at contact; a hit at 20 of 40
                // gives −11 degrees.
                wantPitch = -Mathf.Max(0f, chaseRecoveryPitchMax) * t;
            }
            if (dLeft < sideProbe)
            {
                float t = 1f - Mathf.Clamp01(dLeft / sideProbe);
                wantPush += hLeft.normal * (push * t);
            }
            if (dRight < sideProbe)
            {
                float t = 1f - Mathf.Clamp01(dRight / sideProbe);
                wantPush += hRight.normal * (push * t);
            }
            float yawCap = Mathf.Max(10f, chaseRecoveryYawMax);
            // The yaw swings toward the more open side, with a weight that grows as the back or
            // the nearer side closes in. With the right clear at 48, the left at 24 and the back
            // clear, bias and guard are both 0.5, so the yaw is 0.5 × 55 × 0.5 = 13.75.
            float sideBias = (dRight - dLeft) / sideProbe;
            float backOnly = 1f - Mathf.Clamp01(dBack / backProbe);
            float sideGuard = 1f - Mathf.Clamp01(Mathf.Min(dLeft, dRight) / sideProbe);
            float yawWeight = Mathf.Clamp01(backOnly * 1.15f + sideGuard);
            wantYaw = Mathf.Clamp(sideBias, -1f, 1f) * yawCap * yawWeight;
        }

        if (wantPush.sqrMagnitude > 0.0001f)
        {
            // The summed push is capped at chaseRecoveryPush in length.
            float cap = Mathf.Max(6f, chaseRecoveryPush);
            if (wantPush.sqrMagnitude > cap * cap)
                wantPush = wantPush.normalized * cap;
        }

        float smooth = Mathf.Max(0.05f, chaseRecoverySmooth);
        // With snap, the targets are taken at once and the velocities cleared; otherwise
        // SmoothDamp eases toward them over about chaseRecoverySmooth seconds, floored at 0.05.
        if (snap)
        {
            _recoveryPush = wantPush;
            _recoveryPushVel = Vector3.zero;
            _recoveryPitch = wantPitch;
            _recoveryPitchVel = 0f;
            _recoveryYaw = wantYaw;
            _recoveryYawVel = 0f;
        }
        else
        {
            _recoveryPush = Vector3.SmoothDamp(_recoveryPush, wantPush, ref _recoveryPushVel, smooth);
            _recoveryPitch = Mathf.SmoothDamp(_recoveryPitch, wantPitch, ref _recoveryPitchVel, smooth);
            _recoveryYaw = Mathf.SmoothDamp(_recoveryYaw, wantYaw, ref _recoveryYawVel, smooth);
        }

        Quaternion yawQ = Mathf.Abs(_recoveryYaw) < 0.01f
            ? Quaternion.identity
            : Quaternion.AngleAxis(_recoveryYaw, Vector3.up);
        Quaternion pitchQ = Mathf.Abs(_recoveryPitch) < 0.01f
            ? Quaternion.identity
            : Quaternion.AngleAxis(_recoveryPitch, Vector3.right);
        // Yaw in hull frame, pitch in camera frame — looks toward open space without banking 90°.
        return baseOrbit * yawQ * pitchQ;
    }

    float ProbeClear(Vector3 origin, Vector3 dir, float radius, float dist, out RaycastHit hit)
    {
        hit = default;
        if (dir.sqrMagnitude < 0.0001f) return dist;
        dir.Normalize();
        // Back-face hits are switched on for the cast and restored in finally; trigger, ship and
        // ignored colliders count as clear.
        bool prevBackface = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            if (Physics.SphereCast(origin, Mathf.Max(0.2f, radius), dir, out hit, dist,
                    chaseCollisionMask, QueryTriggerInteraction.Ignore)
                && IsChaseCastObstacle(hit.collider))
            {
                return hit.distance;
            }
        }
        finally
        {
            Physics.queriesHitBackfaces = prevBackface;
        }
        return dist;
    }

    Vector3 SkinCameraOffWalls(Vector3 pos, float radius, float pad)
    {
        EnsureCameraProbe();
        if (_camProbe == null) return pos;
        // Runs up to three passes. Each real overlap adds its penetration direction times (depth +
        // 0.08), the position moves by the average, and the loop stops early once nothing
        // overlaps.
        float skin = Mathf.Max(radius, pad * 0.5f);
        // ComputePenetration is given the probe sphere at pos, not at its own transform, so only
        // its radius matters here.
        _camProbe.radius = Mathf.Max(0.25f, radius);
        for (int iter = 0; iter < 3; iter++)
        {
            int n = Physics.OverlapSphereNonAlloc(pos, skin, BoomOverlapBuf,
                chaseCollisionMask, QueryTriggerInteraction.Ignore);
            if (n <= 0) break;
            Vector3 shove = Vector3.zero;
            int hits = 0;
            for (int i = 0; i < n; i++)
            {
                var col = BoomOverlapBuf[i];
                if (col == null || col == _camProbe) continue;
                if (!IsChaseCastObstacle(col)) continue;
                if (!Physics.ComputePenetration(_camProbe, pos, Quaternion.identity,
                        col, col.transform.position, col.transform.rotation,
                        out var dir, out var depth) || depth <= 0.001f) continue;
                shove += dir * (depth + 0.08f);
                hits++;
            }
            if (hits <= 0) break;
            pos += shove / hits;
        }
        return pos;
    }

    void ExitChaseView()
    {
        if (_industryChase != null) _industryChase.SetChaseActive(false);
        // Zeroes the recovery offsets and their velocities, so a later chase entry starts without
        // a leftover push.
        _recoveryPush = Vector3.zero;
        _recoveryPushVel = Vector3.zero;
        _recoveryPitch = 0f;
        _recoveryPitchVel = 0f;
        _recoveryYaw = 0f;
        _recoveryYawVel = 0f;
    }

    Vector3 ResolveChaseCollision(Vector3 pivot, Vector3 want)
    {
        Vector3 d = want - pivot;
        float wantDist = d.magnitude;
        if (wantDist < 0.01f) return want;

        Vector3 boomDir = d / wantDist;
        float radius = Mathf.Max(0.25f, chaseCollisionRadius);
        float pad = Mathf.Max(0.5f, chaseCollisionPadding);
        // The minimum boom is the larger of radius plus padding and chaseBoomMinDistance, but
        // never longer than the wanted boom; with the defaults after Start this is max(6.5, 6) =
        // 6.5.
        float minBoom = Mathf.Max(radius + pad, chaseBoomMinDistance);
        if (minBoom > wantDist) minBoom = wantDist;

        Vector3 origin = pivot;
        // If the pivot itself sits inside another object, the casts start from a clear point found
        // by stepping back along the boom.
        if (BoomOriginBlocked(origin, radius, ignoreOwnShip: true))
            origin = FindClearBoomOrigin(pivot, boomDir, radius, wantDist);

        float allowed = wantDist;
        // originAlong is the origin's signed distance from the pivot along the boom (negative
        // after stepping back), so hit distances convert back to pivot-based boom lengths.
        float originAlong = Vector3.Dot(origin - pivot, boomDir);
        float castLen = Mathf.Max(0.01f, wantDist - originAlong);

        bool prevBackface = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            var lineHits = Physics.RaycastAll(origin, boomDir, castLen + pad,
                chaseCollisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < lineHits.Length; i++)
            {
                var col = lineHits[i].collider;
                if (!IsChaseCastObstacle(col)) continue;
                // Each hit limits the boom to just short of it: a ray hit 60 units from the pivot
                // with padding 3.5 allows 56.5.
                float a = originAlong + lineHits[i].distance - pad;
                if (a < allowed) allowed = a;
            }

            var hits = Physics.SphereCastAll(origin, radius, boomDir, castLen,
                chaseCollisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i].collider;
                if (!IsChaseCastObstacle(col)) continue;
                float a = originAlong + hits[i].distance - pad;
                if (a < allowed) allowed = a;
            }

            // Pull-in: camera point or boom path through a blocker.
            if (BoomPointBlocked(want, radius, ignoreOwnShip: true)
                || BoomOriginBlocked(origin, radius, ignoreOwnShip: true))
            {
                // Casting from the wanted point back toward the pivot, the first hit not on the
                // ship sets another limit, padding before that hit as measured from the pivot.
                if (Physics.SphereCast(want, radius, -boomDir,
                        out var back, wantDist + pad, chaseCollisionMask, QueryTriggerInteraction.Ignore)
                    && back.collider != null
                    && !IsOwnShipCollider(back.collider))
                {
                    float b = wantDist - back.distance - pad;
                    if (b < allowed) allowed = b;
                }
            }
        }
        finally
        {
            Physics.queriesHitBackfaces = prevBackface;
        }

        // The limit is clamped to the boom range, then shortened while the camera sphere still
        // overlaps something.
        float boom = Mathf.Clamp(allowed, minBoom, wantDist);
        boom = ShrinkBoomWhileBlocked(pivot, boomDir, boom, minBoom, radius, true);
        return pivot + boomDir * boom;
    }

    Vector3 FindClearBoomOrigin(Vector3 pivot, Vector3 dir, float radius, float wantDist)
    {
        Vector3 o = pivot;
        // Steps away from the camera in radius-sized steps, at most 24 (95 / 3 rounds up to 32,
        // which is clamped to 24), and returns the first clear point or else the pivot.
        int steps = Mathf.Clamp(Mathf.CeilToInt(wantDist / Mathf.Max(0.5f, radius)), 1, 24);
        for (int i = 0; i < steps; i++)
        {
            o -= dir * radius;
            if (!BoomOriginBlocked(o, radius, true)) return o;
        }
        return pivot;
    }

    float ShrinkBoomWhileBlocked(Vector3 pivot, Vector3 dir, float boom, float minBoom, float radius, bool ignoreOwnShip)
    {
        int guard = 0;
        // The coarse pass shortens by max(1, 0.75 × radius), which is 2.25 with radius 3, for up
        // to 32 steps while the point overlaps; a clear result returns at once.
        while (guard++ < 32 && boom > minBoom + 0.01f
               && BoomPointBlocked(pivot + dir * boom, radius, ignoreOwnShip))
            boom = Mathf.Max(minBoom, boom - Mathf.Max(1f, radius * 0.75f));

        if (!BoomPointBlocked(pivot + dir * boom, radius, ignoreOwnShip)) return boom;

        // The fine pass halves the span ten times between minBoom and the still-blocked length,
        // keeping low as the last length not found blocked, to about a thousandth of the span.
        float low = minBoom;
        float high = boom;
        for (int i = 0; i < 10; i++)
        {
            float mid = (low + high) * 0.5f;
            if (BoomPointBlocked(pivot + dir * mid, radius, ignoreOwnShip)) high = mid;
            else low = mid;
        }
        return low;
    }

    Vector3 DepenetrateCamera(Vector3 pos, Vector3 boomOrigin, Vector3 boomDir,
                              float minBoom, float wantDist, float radius, float pad)
    {
        // Projects the current position onto the boom and limits it by ray and sphere hits that
        // skip only the ship, then pushes it out of remaining overlaps and projects it back onto
        // the boom.
        float boom = Vector3.Dot(pos - boomOrigin, boomDir);
        boom = Mathf.Clamp(boom, minBoom, wantDist);

        bool prevBackface = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            var rays = Physics.RaycastAll(boomOrigin, boomDir, boom + pad,
                chaseCollisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < rays.Length; i++)
            {
                var col = rays[i].collider;
                if (col == null || IsOwnShipCollider(col)) continue;
                float hitAlong = rays[i].distance - pad;
                if (hitAlong < boom) boom = hitAlong;
            }

            if (Physics.SphereCast(boomOrigin, radius, boomDir, out var bh, boom,
                    chaseCollisionMask, QueryTriggerInteraction.Ignore)
                && bh.collider != null && !IsOwnShipCollider(bh.collider))
            {
                float hitAlong = bh.distance - pad;
                if (hitAlong < boom) boom = hitAlong;
            }
        }
        finally
        {
            Physics.queriesHitBackfaces = prevBackface;
        }

        boom = Mathf.Clamp(boom, minBoom, wantDist);
        boom = ShrinkBoomWhileBlocked(boomOrigin, boomDir, boom, minBoom, radius, true);
        pos = boomOrigin + boomDir * boom;

        EnsureCameraProbe();
        if (_camProbe != null)
        {
            float skin = radius + pad * 0.25f;
            _camProbe.radius = Mathf.Max(0.2f, radius);
            for (int iter = 0; iter < 4; iter++)
            {
                int n = Physics.OverlapSphereNonAlloc(pos, skin, BoomOverlapBuf,
                    chaseCollisionMask, QueryTriggerInteraction.Ignore);
                if (n <= 0) break;
                bool moved = false;
                for (int i = 0; i < n; i++)
                {
                    var col = BoomOverlapBuf[i];
                    if (col == null || col == _camProbe) continue;
                    if (!Physics.ComputePenetration(_camProbe, pos, Quaternion.identity,
                            col, col.transform.position, col.transform.rotation,
                            out var dir, out var depth) || depth <= 0.0001f) continue;
                    // Each overlap moves the point directly, with 0.05 extra, for up to four
                    // passes until a pass moves nothing.
                    pos += dir * (depth + InspectNearClip);
                    moved = true;
                }
                if (!moved) break;
            }
            // The pushed point is projected back onto the boom line, so sideways pushes are
            // dropped and only the boom length changes.
            boom = Vector3.Dot(pos - boomOrigin, boomDir);
            boom = Mathf.Clamp(boom, minBoom, wantDist);
            if (BoomPointBlocked(boomOrigin + boomDir * boom, radius, true))
                boom = ShrinkBoomWhileBlocked(boomOrigin, boomDir, boom, minBoom, radius, true);
            pos = boomOrigin + boomDir * boom;
        }
        return pos;
    }

    void EnsureCameraProbe()
    {
        if (_camProbe != null) return;
        // Created once as a hidden, unsaved child of the rig; the overlap loops skip it by
        // reference.
        var go = new GameObject("Spark_CamBoomProbe");
        go.hideFlags = HideFlags.HideAndDontSave;
        go.transform.SetParent(transform, false);
        _camProbe = go.AddComponent<SphereCollider>();
        _camProbe.isTrigger = true;
        _camProbe.enabled = true;
    }

    bool BoomOriginBlocked(Vector3 origin, float radius, bool ignoreOwnShip)
    {
        // True if any non-trigger collider within radius is not the probe, not the ship when
        // asked, and not on the ignore list.
        int n = Physics.OverlapSphereNonAlloc(origin, radius, BoomOverlapBuf,
            chaseCollisionMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var col = BoomOverlapBuf[i];
            if (col == null || col == _camProbe) continue;
            if (ignoreOwnShip && IsOwnShipCollider(col)) continue;
            if (SparkChaseEnvironmentHits.IsIgnoredCameraObstacle(col)) continue;
            return true;
        }
        return false;
    }

    bool BoomPointBlocked(Vector3 point, float radius, bool ignoreOwnShip)
        => BoomOriginBlocked(point, radius, ignoreOwnShip);

    bool IsOwnShipCollider(Collider col)
    {
        if (shipRoot == null || col == null) return false;
        var t = col.transform;
        return t == shipRoot || t.IsChildOf(shipRoot);
    }

    bool IsChaseCastObstacle(Collider col)
    {
        // An obstacle for casts must be solid, not part of the ship, and not ignored by
        // SparkChaseEnvironmentHits.
        if (col == null || col.isTrigger) return false;
        if (IsOwnShipCollider(col)) return false;
        if (SparkChaseEnvironmentHits.IsIgnoredCameraObstacle(col)) return false;
        return true;
    }

    static bool IsAltHeld()
    {
        // Each input check tries the Input System first and falls back to the legacy Input class.
        if (Keyboard.current != null && Keyboard.current.altKey.isPressed) return true;
        return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    }

    static float ReadScrollY()
    {
        // Input System scroll is returned raw, while the legacy value is scaled by 120 so that
        // NormalizeScroll treats both the same.
        if (Mouse.current != null) return Mouse.current.scroll.ReadValue().y;
        return Input.mouseScrollDelta.y * 120f; // legacy fallback
    }

    static float NormalizeScroll(float raw)
    {
        // New Input System: ~120 per notch. Legacy: ~1 per notch. Handle both.
        if (Mathf.Abs(raw) >= 20f) return raw / 120f;
        // Values of 20 or more are taken as Input System units and divided by 120, and smaller
        // ones pass through: 240 becomes 2, and 0.5 stays 0.5.
        return raw;
    }

    public bool IsCockpit => _mode == ViewMode.Cockpit;
    public bool IsChase   => _mode == ViewMode.Chase;
    public bool IsInspecting => _inspecting;

    static bool WasPressed(Key key, KeyCode legacy)
    {
        // Key.None turns a binding off entirely, legacy fallback included.
        if (key == Key.None) return false;
        if (Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame) return true;
        return Input.GetKeyDown(legacy);
    }

    static Vector2 ReadMouseDelta()
    {
        if (Mouse.current != null) return Mouse.current.delta.ReadValue();
        // Legacy axis values are multiplied by 20 before the same sensitivities are applied to
        // them.
        return new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 20f;
    }

    static Vector3 ReadInspectMove()
    {
        Vector3 m = Vector3.zero;
        // W or Z moves forward, opposite keys cancel, and callers normalize the sum so diagonal
        // moves are not faster.
        if (KeyHeld(Key.W, KeyCode.W) || KeyHeld(Key.Z, KeyCode.Z)) m += Vector3.forward;
        if (KeyHeld(Key.S, KeyCode.S)) m += Vector3.back;
        if (KeyHeld(Key.A, KeyCode.A)) m += Vector3.left;
        if (KeyHeld(Key.D, KeyCode.D)) m += Vector3.right;
        return m;
    }

    static bool KeyHeld(Key key, KeyCode legacy)
    {
        if (Keyboard.current != null && Keyboard.current[key].isPressed) return true;
        return Input.GetKey(legacy);
    }
}

/*
 * Flies a Rigidbody ship from keyboard, mouse wheel and right mouse button. Update reads input,
 * smooths it into yaw, pitch and roll angles, and applies the hull rotation through MoveRotation.
 * FixedUpdate turns the signed throttle into a forward speed target, adds strafe and vertical
 * force, and caps speed. The wheel drives a small state machine of throttle, gear (-1, 0, 1) and a
 * neutral gate that must fill before braking engages. Slide and boost are timed states started
 * from outside; the static hangar flag switches in slower tuning, turns off right-mouse look and
 * combat, and lets the left mouse steer the nose.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Управление кораблём. Колесо — тяга вперёд; сброшенная до нуля тяга переходит в нейтраль с замком,
/// дальнейшая прокрутка назад включает тормоз/задний ход. Пауза не меняет тяги.
/// A/D — поворот с креном, Q/E — стрейф, R/F — вертикаль, W/S — нос.
/// Удержание ПКМ — обзор, короткий клик ПКМ — клик по миру. В режиме ангара: колесо=тяга, ЛКМ=корпус.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class ShuttleFlightController : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance and read from Awake onward. It has to be set before the component
    /// starts, because Start applies the hangar tuning only once.
    /// </summary>
    public static bool HangarTourActive = false;
    [Header("Thrust")]
    public float thrust = 70f;
    public float verticalThrust = 45f;
    public float strafeThrust = 55f;
    public float maxSpeed = 55f;
    public float linearDamping = 1f;
    public float cruiseAccel = 12f;
    [Header("Throttle")]
    [Range(0f, 1f)]
    public float throttle = 0f;
    public float throttleStep = 0.05f;
    /// <summary>
    /// Number of back or forward wheel notches needed to fill or drain the neutral gate. Start
    /// resets this to 5 and throttleStep to 0.05, replacing any inspector values.
    /// </summary>
    public int gateSteps = 5;
    [Header("Attitude")]
    public float nosePitchRate = 40f;
    public float minPitch = -80f;
    public float maxPitch = 80f;
    [Header("Bank turn (A/D)")]
    public float bankMaxDegrees = 42f;
    public float bankEngageSpeed = 70f;
    public float bankYawRate = 55f;
    public float autoLevelSpeed = 70f;
    [Header("Input feel")]
    public float inputSmoothTime = 0.14f;
    [Header("Combat stubs")]
    public float rocketSalvoCooldown = 1.2f;
    [Header("Hold RMB look")]
    public float rmbLookHoldSeconds = 0.25f;
    public float rmbLookMovePixels = 16f;

    /// <summary>Текущая скорость корабля.</summary>
    public float CurrentSpeed => _rb != null ? _rb.linearVelocity.magnitude : 0f;
    /// <summary>Положение тяги 0–1.</summary>
    public float Throttle01 => throttle;
    /// <summary>
    /// In gear 0 this is 0 even if throttle is not zero. Example: gear -1 with throttle 0.3 gives
    /// -0.3, which FixedUpdate turns into a speed target of -0.3 × maxSpeed along the nose.
    /// </summary>
    public float ThrottleSigned => _gear != 0 ? _gear * throttle : 0f;
    /// <summary>Проекция линейной скорости на переднюю ось корпуса, делённая на maxSpeed.</summary>
    public float ActualForwardNorm =>
        _rb != null
            ? Vector3.Dot(_rb.linearVelocity, transform.forward) / Mathf.Max(1f, maxSpeed)
            : ThrottleSigned;
    /// <summary>Заполнение замка нейтрали 0–1.</summary>
    public float GateFill01 => _gate;
    /// <summary>
    /// Both this property and IsHoldLooking report the right-mouse hold-look flag, which
    /// EndHoldLook and OnDisable clear.
    /// </summary>
    public bool IsPilotLocked => _holdLooking;
    public bool IsHoldLooking => _holdLooking;
    /// <summary>Короткий клик ПКМ по миру в этом кадре.</summary>
    public bool SceneClickPending { get; private set; }
    /// <summary>
    /// The 0.04 throttle threshold is the same cutoff Update uses to choose between spinning in
    /// place and a banked turn.
    /// </summary>
    public bool HasThrusterInput => Mathf.Abs(ThrottleSigned) > 0.04f || Mathf.Abs(_strafe) > 0.01f || Mathf.Abs(_vertical) > 0.01f || Mathf.Abs(_nosePitchInput) > 0.01f;
    public bool GunsFiring => _guns;
    public bool RocketSalvoRequested { get; private set; }
    public bool IsSliding => _sliding;
    public bool IsBoosting => _boosting;
    /// <summary>Полная активная длительность буста (рывок и затухание).</summary>
    public float BoostActiveTotal => Mathf.Max(0.1f, boostBurstSeconds) + Mathf.Max(0f, boostFadeSeconds);
    public float BoostCooldownSeconds => Mathf.Max(0.1f, boostCooldownSeconds);
    public float BoostSpeedMul => CurrentBoostMul();

    /// <summary>
    /// Ускорение ×boostMul на boostBurstSeconds, затем за boostFadeSeconds
    /// плавно к обычной скорости; затем кулдаун.
    /// </summary>
    public bool TryStartBoost()
    {
        if (_rb == null)
        {
            return false;
        }

        // A second call while boosting, or before the cooldown ends, is refused without changing
        // any state.
        if (_boosting || Time.time < _boostReadyAt)
        {
            return false;
        }

        _boosting = true;
        _boostStartedAt = Time.time;
        // The ready time counts from the start of the boost, not from its end. Example with
        // defaults: a start at t=10 gives ready at 10 + 5 + 5 = 20.
        _boostReadyAt = _boostStartedAt + BoostActiveTotal + BoostCooldownSeconds;
        return true;
    }

    /// <summary>Множитель к maxSpeed / подбору скорости; вызывать в FixedUpdate.</summary>
    public float CurrentBoostMul()
    {
        if (!_boosting)
        {
            return 1f;
        }

        // Measured in scaled time, so a paused game also pauses the boost curve.
        float t = Time.time - _boostStartedAt;
        float burst = Mathf.Max(0.05f, boostBurstSeconds);
        float fade = Mathf.Max(0.01f, boostFadeSeconds);
        if (t < burst)
        {
            return Mathf.Max(1f, boostMul);
        }

        // Fade fraction. Example with defaults (mul 2, burst 3, fade 2): at t=4, u = 0.5, and the
        // result is Lerp(2, 1, 0.5) = 1.5.
        float u = (t - burst) / fade;
        if (u >= 1f)
        {
            // Clearing the flag here is how the boost ends. FixedUpdate calls this every physics
            // step for that reason, even when the result is not used.
            _boosting = false;
            return 1f;
        }

        return Mathf.Lerp(Mathf.Max(1f, boostMul), 1f, u);
    }

    /// <summary>
    /// Скольжение по текущему курсу с текущей скоростью на slideDuration секунд;
    /// корпус при этом поворачивается со скоростью slideYawRate.
    /// </summary>
    public bool TryStartSlide()
    {
        if (_sliding || _rb == null)
        {
            return false;
        }

        Vector3 v = _rb.linearVelocity;
        float sp = v.magnitude;
        // Below 0.05 the course is zeroed, so the slide holds the ship still for its whole
        // duration instead of normalising a near-zero vector.
        if (sp < 0.05f)
        {
            _slideCourse = Vector3.zero;
            _slideSpeed = 0f;
        }
        else
        {
            _slideCourse = v / sp;
            _slideSpeed = sp;
        }

        _sliding = true;
        // The duration is at least 0.5 s. FixedUpdate checks this end time and calls EndSlide.
        _slideEndsAt = Time.time + Mathf.Max(0.5f, slideDuration);
        _rb.linearVelocity = _slideCourse * _slideSpeed;
        return true;
    }

    private void EndSlide()
    {
        if (!_sliding)
        {
            return;
        }

        _sliding = false;
        // On exit the captured velocity is written back, so the ship keeps the speed it had when
        // the slide began. A near-zero slide stops the ship dead.
        if (_slideSpeed < 0.05f || _slideCourse.sqrMagnitude < 0.01f)
        {
            _rb.linearVelocity = Vector3.zero;
            return;
        }

        _rb.linearVelocity = _slideCourse * _slideSpeed;
    }

    private bool IsInspecting
    {
        get
        {
            // The rig is looked up lazily. While none exists, every access repeats the scene
            // search.
            if (_rig == null)
            {
                _rig = FindAnyObjectByType<ShuttleCameraRig>();
            }
            return _rig != null && _rig.IsInspecting;
        }
    }

    // --- state ---
    private Rigidbody _rb;
    /// <summary>
    /// Found lazily as the first SphereCollider on this object with a radius of 8 or more. Its
    /// collision is toggled near hangars.
    /// </summary>
    private SphereCollider _hullBall;
    /// <summary>
    /// World-space renderer bounds of hangar objects. They are built once per component, because
    /// _hangarsCached blocks a rebuild even when nothing was found.
    /// </summary>
    private Bounds[] _hangars;
    private bool _hangarsCached;
    private ShuttleCameraRig _rig;
    /// <summary>
    /// Attitude in degrees. These three angles are the only source of the hull rotation;
    /// BuildAttitudeRotation rebuilds it from them every frame.
    /// </summary>
    private float _yaw;
    private float _pitch;
    private float _roll;
    /// <summary>
    /// Smoothed axis values in the range -1 to 1 that drive forces and rotation. The matching
    /// *Target fields hold raw key input, and the *Vel fields are SmoothDamp state.
    /// </summary>
    private float _strafe;
    private float _vertical;
    private float _turnInput;
    private float _nosePitchInput;
    private float _strafeTarget;
    private float _verticalTarget;
    private float _turnTarget;
    private float _nosePitchTarget;
    private float _strafeVel;
    private float _verticalVel;
    private float _turnVel;
    private float _nosePitchVel;
    private bool _holdLooking;
    private bool _rmbDown;
    /// <summary>
    /// Becomes true once the press has been held or dragged past the thresholds. From then on,
    /// release ends the look instead of producing a click.
    /// </summary>
    private bool _rmbLookArmed;
    private float _rmbDownAt;
    private Vector2 _rmbDownPos;
    private Vector2 _rmbCursorRestore;
    private bool _guns;
    private float _nextRocketTime;
    /// <summary>
    /// Neutral gate fill, from 0 to 1, kept on a grid of 1/gateSteps. It is meaningful only while
    /// throttle is zero.
    /// </summary>
    private float _gate;
    private int _gear;
    private bool _sliding;
    private float _slideEndsAt;
    private Vector3 _slideCourse;
    private float _slideSpeed;
    private bool _boosting;
    private float _boostStartedAt;
    private float _boostReadyAt;
    /// <summary>
    /// Scroll queued by PageWheel. ConsumeScrollY drains it and gives it priority over the live
    /// wheel.
    /// </summary>
    private float _pageScroll;
    private float _pageWheelReadyAt;
    [Header("Spec Slide")]
    public float slideDuration = 20f;
    public float slideYawRate = 200f;
    [Header("Spec Boost")]
    public float boostBurstSeconds = 3f;
    public float boostFadeSeconds = 2f;
    public float boostCooldownSeconds = 5f;
    public float boostMul = 2f;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        // Gravity is off and rotation is frozen, so collisions cannot spin the hull. Orientation
        // comes only from the angle fields through MoveRotation.
        _rb.useGravity = false;
        _rb.isKinematic = false;
        _rb.linearDamping = linearDamping;
        _rb.angularDamping = 4f;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        _rb.constraints = RigidbodyConstraints.FreezeRotation;
        // A restored pose is pushed into the Rigidbody too, since moving only the transform would
        // be overwritten by physics. Both steps are skipped in hangar mode, and the placement beside
        // the dock only stands in for a pose that was never saved.
        if (!HangarTourActive && SparkHoloPlaceable.TryRestoreShipPose(transform))
        {
            _rb.position = transform.position;
            _rb.rotation = transform.rotation;
        }
        else if (!HangarTourActive)
        {
            PlaceBesideStation();
        }

        // The ship always starts in neutral with an empty gate, whatever pose was restored.
        throttle = 0f;
        _gear = 0;
        _gate = 0f;
        EnsureNoBounceHull();
        // Forward is flattened so the ship starts level. If it points straight up or down, world
        // forward is used instead.
        Vector3 startForward = transform.forward;
        startForward.y = 0f;
        if (startForward.sqrMagnitude < 0.000001f)
        {
            startForward = Vector3.forward;
        }
        else
        {
            startForward.Normalize();
        }

        Quaternion startRotation = Quaternion.LookRotation(startForward, Vector3.up);
        transform.rotation = startRotation;
        _rb.rotation = startRotation;
        // Heading recovered from the flattened forward. Example: forward (1, 0, 0) gives Atan2(1,
        // 0) = 90°.
        _yaw = Mathf.Atan2(startForward.x, startForward.z) * Mathf.Rad2Deg;
        _pitch = 0f;
        _roll = 0f;
    }

    private void Start()
    {
        MouseLook ml = GetComponent<MouseLook>();
        if (ml != null)
        {
            // Turned off so it does not write rotation alongside this controller.
            ml.enabled = false;
        }

        // Assigning a tag that is not defined in the project throws UnityException; the exception
        // is swallowed so Start carries on.
        try
        {
            if (!gameObject.CompareTag("PlayerShuttle"))
            {
                gameObject.tag = "PlayerShuttle";
            }
        }
        catch (UnityEngine.UnityException)
        {
        }
        EnsureFreeCursor();
        throttle = 0f;
        throttleStep = 0.05f;
        gateSteps = 5;
        // Values outside the expected ranges are pulled back to defaults. The right-mouse
        // thresholds are raised to 0.25 s and 16 px whenever they are at or below 0.15 s and 8 px.
        if (bankEngageSpeed > 85f) bankEngageSpeed = 70f;
        if (autoLevelSpeed > 85f) autoLevelSpeed = 70f;
        if (inputSmoothTime < 0.05f) inputSmoothTime = 0.14f;
        if (rmbLookHoldSeconds < 0.05f || rmbLookHoldSeconds <= 0.15f) rmbLookHoldSeconds = 0.25f;
        if (rmbLookMovePixels < 1f || rmbLookMovePixels <= 8f) rmbLookMovePixels = 16f;
        _gate = 0f;
        // Throttle was just set to 0, so this always yields gear 0.
        _gear = throttle > 0.001f ? 1 : 0;
        _rig = FindAnyObjectByType<ShuttleCameraRig>();
        // Hangar tuning replaces the flight values. The early return skips adding visuals, audio,
        // weapons, HUD and target lock.
        if (HangarTourActive)
        {
            SparkLookCursor lookCursor = GetComponent<SparkLookCursor>();
            if (lookCursor != null)
            {
                lookCursor.enabled = false;
            }
            thrust = 16f;
            verticalThrust = 6.5f;
            strafeThrust = 11f;
            maxSpeed = 6.5f;
            cruiseAccel = 5f;
            linearDamping = 2.8f;
            inputSmoothTime = 0.2f;
            throttleStep = 0.04f;
            bankYawRate = 38f;
            nosePitchRate = 28f;
            if (_rb != null)
            {
                // Awake copied the old damping into the body, so it has to be written again after
                // linearDamping changes.
                _rb.linearDamping = linearDamping;
            }
            Debug.Log("[HangarTour] Дрон: колесо=тяга, ЛКМ=корпус, R/F A/D Q/E W/S. ПКМ look выкл (только ангар).");
            return;
        }

        // Companion components are added only if missing, so none end up duplicated on this
        // object.
        if (GetComponent<ShuttleThrusterVisual>() == null)
        {
            gameObject.AddComponent<ShuttleThrusterVisual>();
        }

        if (GetComponent<ShuttleEngineAudio>() == null)
        {
            gameObject.AddComponent<ShuttleEngineAudio>();
        }
        if (GetComponent<SparkShipWeapons>() == null)
        {
            gameObject.AddComponent<SparkShipWeapons>();
        }
        SparkPilotHelp.Ensure();
        SparkLookCursor lk = GetComponent<SparkLookCursor>();
        if (lk != null)
        {
            lk.enabled = false;
        }
        SparkPilotHud.Ensure();
        SparkShipHull.Ensure(transform);
        SparkTargetLock.Ensure(this);
        Debug.Log("[Tutorial-01] Курсор свободен. Зажать ПКМ=обзор (ракурс помнится). Колесо=тяга. R/F A/D Q/E W/S. ЛКМ=пушки. Space=пушки+ракеты. V=ракета. T=вид. C. G. I. Ctrl+ЛКМ=двигать HUD/мебель.");
    }

    private void Update()
    {
        // Nothing is read while paused, so the throttle and wheel state stay exactly as they were.
        if (!Application.isPlaying || Time.timeScale <= 0f)
        {
            return;
        }

        // One-frame flags are cleared at the top of each Update. TickHoldLook and ReadCombat may
        // set them again below for readers later in the same frame.
        RocketSalvoRequested = false;
        SceneClickPending = false;
        bool helpBlocks = !HangarTourActive && SparkPilotHelp.IsOpen;
        bool modalBlocks = !HangarTourActive && SparkHoloPlaceable.BlocksClick();
        if (HangarTourActive)
        {
            if (_holdLooking || _rmbDown || _rmbLookArmed)
            {
                EndHoldLook(false);
            }
        }
        else
        {
            // This has to run before the scene-click check below, because it is what sets
            // SceneClickPending.
            TickHoldLook(helpBlocks || modalBlocks || IsInspecting);
        }

        // Короткий клик ПКМ по миру передаём захвату цели.
        if (!HangarTourActive && SceneClickPending && !helpBlocks && !modalBlocks)
        {
            SparkTargetLock.TryHandleSceneClick();
        }

        if (IsInspecting)
        {
            // В осмотре корпус не крутим: пусть камера обзора свободно смотрит вокруг.
            _strafeTarget = 0f;
            _verticalTarget = 0f;
            _turnTarget = 0f;
            _nosePitchTarget = 0f;
            SmoothAxes(Time.deltaTime);
            _guns = false;
            if (!helpBlocks)
            {
                ReadThrottleWheel();
            }
            ApplyBankAndHorizon(Time.deltaTime);
            _rb.MoveRotation(BuildAttitudeRotation());
            return;
        }
        // Targets come from held keys. In the hangar, left-mouse drag then adds yaw and pitch
        // directly, without smoothing.
        ReadInput();
        if (HangarTourActive)
        {
            ReadHangarBodyMouse();
        }
        SmoothAxes(Time.deltaTime);
        if (!helpBlocks)
        {
            ReadThrottleWheel();
        }
        if (!HangarTourActive && !helpBlocks && !modalBlocks && !SparkPilotHud.IsHudDragging())
        {
            ReadCombat();
        }
        ApplyNosePitch(Time.deltaTime);
        // Choosing the yaw mode: a slide spins at no less than 120°/s (200 by default); near-zero
        // throttle turns in place with no bank; otherwise the ship makes a banked turn.
        if (_sliding)
        {
            ApplyAxisSpin(Time.deltaTime, Mathf.Max(120f, slideYawRate));
        }
        else if (Mathf.Abs(ThrottleSigned) < 0.04f)
        {
            ApplyAxisSpin(Time.deltaTime, bankYawRate);
        }
        else
        {
            ApplyBankAndHorizon(Time.deltaTime);
        }

        // The rotation is applied in Update through MoveRotation. Rigidbody interpolation smooths
        // it between physics steps.
        _rb.MoveRotation(BuildAttitudeRotation());
    }

    private void FixedUpdate()
    {
        if (_rb == null)
        {
            return;
        }
        if (!HangarTourActive)
        {
            RelaxHullBallInHangar();
        }

        // Called only for its side effect of ending an expired boost.
        CurrentBoostMul();
        if (_sliding)
        {
            // A slide rewrites the velocity every step. That overrides damping and collisions, and
            // no thrust is applied until the slide ends.
            if (Time.time >= _slideEndsAt)
            {
                EndSlide();
                return;
            }
            _rb.WakeUp();
            _rb.linearVelocity = _slideCourse * _slideSpeed;
            return;
        }

        // Тяга учитывает буст; в режиме ангара — без буста.
        float signedThrottle = ThrottleSigned;
        float absThrottle = Mathf.Abs(signedThrottle);
        float boost = HangarTourActive ? 1f : (absThrottle > 0.001f ? CurrentBoostMul() : 1f);
        // Speed controller example: maxSpeed 55, throttle 0.5 forward, no boost gives a target of
        // 27.5. With a local forward speed of 20, the error is 7.5 × 12 = 90, which is clamped to
        // thrust 70. In reverse gear the target goes negative, so the same code brakes and then
        // backs up.
        float steerSpeed = maxSpeed * signedThrottle * boost;
        Vector3 local = transform.InverseTransformDirection(_rb.linearVelocity);
        float speedError = steerSpeed - local.z;
        float accel = thrust * Mathf.Max(1f, boost);
        float forward = Mathf.Clamp(speedError * cruiseAccel * Mathf.Max(1f, boost), -accel, accel);
        float verticalAxis = _vertical * verticalThrust;
        // In the hangar with no R/F held, the leftover vertical drift is cut to 35%.
        if (HangarTourActive && Mathf.Abs(_verticalTarget) < 0.01f)
        {
            verticalAxis *= 0.35f;
        }
        Vector3 input = new Vector3(_strafe * strafeThrust, verticalAxis, forward);
        // Wakes the body so a sleeping Rigidbody responds to new input or a held throttle.
        if (input.sqrMagnitude > 0.0001f || absThrottle > 0.001f)
        {
            _rb.WakeUp();
        }

        if (input.sqrMagnitude > 0.0001f)
        {
            _rb.AddRelativeForce(input, ForceMode.Acceleration);
        }

        // Предел скорости по положению тяги.
        float maxAllowed = maxSpeed * Mathf.Max(absThrottle, 0.15f) * (absThrottle > 0.001f ? boost : 1f);
        if (absThrottle < 0.001f)
        {
            maxAllowed = maxSpeed * (HangarTourActive ? 0.22f : 0.35f);
        }

        Vector3 v = _rb.linearVelocity;
        if (HangarTourActive)
        {
            // With the hangar maxSpeed of 6.5, vertical speed is held within ±3.575 and total
            // speed is scaled down to 6.5.
            float vMax = Mathf.Max(2.2f, maxSpeed * 0.55f);
            v.y = Mathf.Clamp(v.y, -vMax, vMax);
            if (v.magnitude > maxSpeed + 0.01f)
            {
                v = v.normalized * maxSpeed;
            }

            _rb.linearVelocity = v;
        }
        else if (maxAllowed > 0.5f && v.magnitude > maxAllowed + 0.01f && absThrottle > 0.001f)
        {
            _rb.linearVelocity = v.normalized * maxAllowed;
        }
    }

    // Не упираться в стены — гасить только компоненту скорости в стену, без добавки отскока
    private void OnCollisionStay(Collision collision)
    {
        if (_rb == null || collision == null || collision.contactCount <= 0)
        {
            return;
        }

        // Contact normals are summed and then normalised to give one averaged push-out direction.
        Vector3 outward = Vector3.zero;
        for (int i = 0; i < collision.contactCount; i++)
        {
            outward += collision.GetContact(i).normal;
        }
        if (outward.sqrMagnitude < 0.0001f)
        {
            return;
        }

        outward.Normalize();
        Vector3 vel = _rb.linearVelocity;
        // The speed component into the surface. Example: velocity (0, 0, -5) against normal (0, 0,
        // 1) gives 5, and adding 5 × normal leaves (0, 0, 0) while any sideways motion stays.
        // Below 0.08, contact is left to the physics solver.
        float into = Vector3.Dot(vel, -outward);
        if (into > 0.08f)
        {
            _rb.linearVelocity = vel + outward * into;
        }
    }

    private void PlaceBesideStation()
    {
        Transform bay = null;
        // Scans all active transforms and takes the first one with this exact name. With no match,
        // the pose is left unchanged.
        Transform[] all = FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name == "HangarBay_00")
            {
                bay = all[i];
                break;
            }
        }
        if (bay == null)
        {
            return;
        }
        // Позади дока и выше него, носом по направлению дока
        Vector3 position = bay.position - bay.forward * 300f + Vector3.up * 40f;
        Quaternion rotation = Quaternion.LookRotation(bay.forward, Vector3.up);
        transform.SetPositionAndRotation(position, rotation);
        _rb.position = position;
        _rb.rotation = rotation;
        _rb.linearVelocity = Vector3.zero;
        _rb.angularVelocity = Vector3.zero;
    }

    // Большая сфера-корпус мешает в ангарах: пока она рядом с ангаром, её коллизию выключаем,
    // снаружи — включаем обратно.
    private void RelaxHullBallInHangar()
    {
        if (_hullBall == null)
        {
            // Внешняя сфера корпуса — радиус от 8 м
            SphereCollider[] sph = GetComponents<SphereCollider>();
            for (int i = 0; i < sph.Length; i++)
            {
                if (sph[i] != null && sph[i].radius >= 8f)
                {
                    _hullBall = sph[i];
                    break;
                }
            }
        }
        if (_hullBall == null)
        {
            return;
        }
        if (!_hangarsCached)
        {
            CacheHangarBounds();
        }
        // The padded radius covers the sphere at the largest absolute scale, one physics step of
        // travel and 4 units of margin. Example: radius 10, scale 1, speed 50, step 0.02 gives 10
        // + 1 + 4 = 15.
        Vector3 c = transform.TransformPoint(_hullBall.center);
        Vector3 sc = transform.lossyScale;
        float k = Mathf.Max(Mathf.Abs(sc.x), Mathf.Max(Mathf.Abs(sc.y), Mathf.Abs(sc.z)));
        float rw = _hullBall.radius * k + _rb.linearVelocity.magnitude * Time.fixedDeltaTime + 4f;
        float rr = rw * rw;
        bool inside = false;
        if (_hangars != null)
        {
            for (int i = 0; i < _hangars.Length; i++)
            {
                // SqrDistance is 0 inside a box, so a center inside a hangar always counts as
                // near.
                if (_hangars[i].SqrDistance(c) <= rr)
                {
                    inside = true;
                    break;
                }
            }
        }
        _hullBall.enabled = !inside;
    }

    private void CacheHangarBounds()
    {
        // The flag is set first, so even a scene with no hangars is searched only once.
        _hangarsCached = true;
        Transform[] all = FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        // First pass counts the matching names. The second pass fills the array, skipping objects
        // without renderers, and the result is trimmed to the number actually filled.
        int cnt = 0;
        for (int i = 0; i < all.Length; i++)
        {
            string n = all[i].name;
            if (n.StartsWith("HangarBay_") || n == "HangarRoom")
            {
                cnt++;
            }
        }
        if (cnt == 0)
        {
            return;
        }
        Bounds[] found = new Bounds[cnt];
        int j = 0;
        for (int i = 0; i < all.Length; i++)
        {
            string n = all[i].name;
            if (!n.StartsWith("HangarBay_") && n != "HangarRoom")
            {
                continue;
            }
            Renderer[] rs = all[i].GetComponentsInChildren<Renderer>();
            bool any = false;
            Bounds b = new Bounds();
            for (int k = 0; k < rs.Length; k++)
            {
                if (rs[k] == null)
                {
                    continue;
                }
                // Bounds start from the first renderer rather than a default Bounds, so the world
                // origin does not get pulled into the union.
                if (!any)
                {
                    b = rs[k].bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(rs[k].bounds);
                }
            }
            if (any)
            {
                found[j++] = b;
            }
        }
        if (j == 0)
        {
            return;
        }
        if (j == found.Length)
        {
            _hangars = found;
            return;
        }
        _hangars = new Bounds[j];
        for (int i = 0; i < j; i++)
        {
            _hangars[i] = found[i];
        }
    }

    private void EnsureNoBounceHull()
    {
        // One new material is shared by every non-trigger collider in the hierarchy, inactive ones
        // included. Minimum combine lets the zero bounce and low friction win against whatever the
        // other collider uses.
        PhysicsMaterial mat = new PhysicsMaterial("SparkShipHull")
        {
            bounciness = 0f,
            dynamicFriction = 0.02f,
            staticFriction = 0.02f,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounceCombine = PhysicsMaterialCombine.Minimum
        };
        Collider[] cols = GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null || cols[i].isTrigger)
            {
                continue;
            }
            cols[i].material = mat;
        }
    }

    private void ReadInput()
    {
        // Targets are rebuilt from scratch every frame, so opposite keys held together cancel to
        // 0.
        _strafeTarget = 0f;
        _verticalTarget = 0f;
        _turnTarget = 0f;
        _nosePitchTarget = 0f;
        if (KeyHeld(Key.A, KeyCode.A)) _turnTarget -= 1f;
        if (KeyHeld(Key.D, KeyCode.D)) _turnTarget += 1f;
        if (KeyHeld(Key.R, KeyCode.R)) _verticalTarget += 1f;
        if (KeyHeld(Key.F, KeyCode.F)) _verticalTarget -= 1f;
        if (KeyHeld(Key.Q, KeyCode.Q)) _strafeTarget -= 1f;
        if (KeyHeld(Key.E, KeyCode.E)) _strafeTarget += 1f;
        ReadNosePitchTaps();
    }

    /// <summary>Удержание ПКМ = обзор. Короткий клик — клик по миру или по слоту спека.</summary>
    private void TickHoldLook(bool blocked)
    {
        bool held = IsRightMouseHeld();
        bool down = WasRightMouseDown();
        bool up = WasRightMouseUp();
        // Заблокировано: обзор ПКМ сбрасываем
        if (blocked)
        {
            if (_rmbDown || _holdLooking || _rmbLookArmed)
            {
                EndHoldLook(false);
            }
            return;
        }

        if (down)
        {
            _rmbDown = true;
            _rmbLookArmed = false;
            // The timer uses unscaled time, so hold duration is not stretched by time scale.
            _rmbDownAt = Time.unscaledTime;
            _rmbDownPos = ReadMousePosition();
            _rmbCursorRestore = _rmbDownPos;
        }

        // Обзор включается после удержания или заметного сдвига мыши
        if (_rmbDown && held && !SparkPilotHud.IsPointerOverSpec())
        {
            float dist = Vector2.Distance(ReadMousePosition(), _rmbDownPos);
            float hold = Time.unscaledTime - _rmbDownAt;
            if (!_rmbLookArmed)
            {
                if (hold >= Mathf.Max(0.05f, rmbLookHoldSeconds) ||
                    dist >= Mathf.Max(1f, rmbLookMovePixels))
                {
                    _rmbLookArmed = true;
                    // Запомнить позицию нажатия ПКМ, а не позицию после сдвига
                    _rmbCursorRestore = _rmbDownPos;
                    BeginHoldLook();
                }
            }
        }

        if (up && _rmbDown)
        {
            // Arming state is read before EndHoldLook clears it. Only an unarmed release counts as
            // a click, first on a spec slot and otherwise on the world.
            bool wasArmed = _rmbLookArmed;
            bool specOnClick = SparkPilotHud.IsPointerOverSpec();
            EndHoldLook(true);
            // Короткий клик над спеком — активировать слот, иначе — клик по миру
            if (!wasArmed && specOnClick)
            {
                SparkSpecPanel.ActivateLiveSlot();
            }
            else if (!wasArmed)
                {
                    SceneClickPending = true;
                }
        }
    }

    private void BeginHoldLook()
    {
        _holdLooking = true;
        EnsureFreeCursor();
    }

    private void EndHoldLook(bool restoreCursor)
    {
        // Press, arm and look flags are cleared together, and the cursor is left unlocked and
        // visible.
        _rmbDown = false;
        _rmbLookArmed = false;
        _holdLooking = false;
        EnsureFreeCursor();
    }

    // W/S — наклон носа, пока клавиша зажата.
    private void ReadNosePitchTaps()
    {
        bool wDown = KeyHeld(Key.W, KeyCode.W);
        bool sDown = KeyHeld(Key.S, KeyCode.S);
        // W drives the target negative and S positive; holding both cancels to 0.
        if (wDown) _nosePitchTarget -= 1f;
        if (sDown) _nosePitchTarget += 1f;
    }

    // Ангар: нос поворачивается мышью при зажатой ЛКМ (колесо = тяга)
    private void ReadHangarBodyMouse()
    {
        bool left = (Mouse.current != null && Mouse.current.leftButton.isPressed) ||
            Input.GetMouseButton(0);
        if (!left)
        {
            return;
        }
        Vector2 d = Vector2.zero;
        if (Mouse.current != null)
        {
            d = Mouse.current.delta.ReadValue();
        }
        else
        {
            // The legacy mouse axes are multiplied by 20 to bring them closer to the pixel deltas
            // the Input System reports.
            d = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 20f;
        }
        if (d.sqrMagnitude < 0.0001f)
        {
            return;
        }
        // Degrees per pixel. Example: a 50 px drag right adds 6° of yaw. Dragging up lowers
        // _pitch, within minPitch to maxPitch.
        float s = 0.12f;
        _yaw += d.x * s;
        _pitch = Mathf.Clamp(_pitch - d.y * s, minPitch, maxPitch);
    }

    private void SmoothAxes(float dt)
    {
        float smooth = Mathf.Max(0.04f, inputSmoothTime);
        float heave = smooth;
        // In the hangar, releasing R/F settles vertical motion with a 0.07 s smooth time instead
        // of the slower general one.
        if (HangarTourActive && Mathf.Abs(_verticalTarget) < 0.01f)
        {
            heave = 0.07f;
        }
        _strafe = Mathf.SmoothDamp(_strafe, _strafeTarget, ref _strafeVel, smooth, Mathf.Infinity, dt);
        _vertical = Mathf.SmoothDamp(_vertical, _verticalTarget, ref _verticalVel, heave, Mathf.Infinity, dt);
        _turnInput = Mathf.SmoothDamp(_turnInput, _turnTarget, ref _turnVel, smooth, Mathf.Infinity, dt);
        _nosePitchInput = Mathf.SmoothDamp(_nosePitchInput, _nosePitchTarget, ref _nosePitchVel, smooth, Mathf.Infinity, dt);
        // Tiny residues are snapped to zero once the target is zero, so HasThrusterInput turns
        // false when the ship is at rest.
        if (Mathf.Abs(_strafe) < 0.001f && Mathf.Abs(_strafeTarget) < 0.001f) _strafe = 0f;
        if (Mathf.Abs(_vertical) < 0.001f && Mathf.Abs(_verticalTarget) < 0.001f) _vertical = 0f;
        if (Mathf.Abs(_turnInput) < 0.001f && Mathf.Abs(_turnTarget) < 0.001f) _turnInput = 0f;
        if (Mathf.Abs(_nosePitchInput) < 0.001f && Mathf.Abs(_nosePitchTarget) < 0.001f) _nosePitchInput = 0f;
    }

    private void ApplyNosePitch(float dt)
    {
        if (Mathf.Abs(_nosePitchInput) < 0.01f)
        {
            return;
        }

        // Example: full input at 40°/s over 0.5 s changes pitch by 20°, clamped to ±80.
        _pitch += _nosePitchInput * nosePitchRate * dt;
        _pitch = Mathf.Clamp(_pitch, minPitch, maxPitch);
    }

    private void ReadCombat()
    {
        _guns = false;
        bool mouse = (Mouse.current != null && Mouse.current.leftButton.isPressed) ||
            Input.GetMouseButton(0);
        bool space = (Keyboard.current != null && Keyboard.current.spaceKey.isPressed) ||
            Input.GetKey(KeyCode.Space);
        if (mouse || space) _guns = true;

        bool vKeyDown = WasKeyDown(Key.V, KeyCode.V);
        // Holding Space refires a salvo each cooldown, while V fires once per press. The cooldown
        // is never shorter than 0.2 s.
        if ((space || vKeyDown) && Time.time >= _nextRocketTime)
        {
            _nextRocketTime = Time.time + Mathf.Max(0.2f, rocketSalvoCooldown);
            RocketSalvoRequested = true;
        }
    }

    private void ApplyAxisSpin(float dt, float yawRate)
    {
        // Turning in place always levels the roll at 120°/s or faster and yaws with no bank.
        _roll = Mathf.MoveTowards(_roll, 0f, Mathf.Max(autoLevelSpeed, 120f) * dt);
        if (Mathf.Abs(_turnInput) > 0.01f)
        {
            _yaw += _turnInput * Mathf.Max(1f, yawRate) * dt;
        }
    }

    private void ApplyBankAndHorizon(float dt)
    {
        if (Mathf.Abs(_turnInput) > 0.01f)
        {
            // Поворот с креном в сторону поворота.
            float bankTarget = -_turnInput * bankMaxDegrees;
            _roll = Mathf.MoveTowards(_roll, bankTarget, bankEngageSpeed * dt);
            _yaw += _turnInput * bankYawRate * dt;
        }
        else
        {
            float recover = Mathf.Max(autoLevelSpeed, 120f);
            _roll = Mathf.MoveTowards(_roll, 0f, recover * dt);
        }
    }

    // Ориентация корпуса из рыскания, тангажа и крена.
    private Quaternion BuildAttitudeRotation()
    {
        Quaternion qYaw = Quaternion.AngleAxis(_yaw, Vector3.up);
        Quaternion qPitch = Quaternion.AngleAxis(_pitch, Vector3.right);
        Quaternion qRoll = Quaternion.AngleAxis(_roll, Vector3.forward);
        // Yaw about world up comes first, then pitch about the turned right axis, then roll about
        // the nose, so pitch and bank are both relative to the current heading.
        return qYaw * qPitch * qRoll;
    }

    private void ReadThrottleWheel()
    {
        // While Alt or a placement blocks the wheel, ConsumeScrollY is not called, so any scroll
        // queued by PageWheel stays queued.
        if (IsAltHeld() || (!HangarTourActive && SparkHoloPlaceable.BlocksWheel))
        {
            return;
        }

        float scrollY = ConsumeScrollY();
        if (Mathf.Abs(scrollY) < 0.01f)
        {
            return;
        }

        float step = Mathf.Max(0.01f, throttleStep);
        int divisions = Mathf.Max(1, gateSteps);
        float gateStep = 1f / divisions;
        // Only the sign of the scroll is used, so each event moves one step whatever its size.
        int wheelGear = scrollY > 0f ? 1 : -1;

        // Wheel state machine example with 5 gate steps: from forward 0.05, one back notch reaches
        // zero and sets neutral with an empty gate. Five more back notches fill the gate in steps
        // of 0.2, and the sixth engages braking at 0.05. Leaving braking at zero keeps the gate
        // full, so forward notches must drain it again before forward thrust resumes.
        if (throttle > 0.0001f)
        {
            if (_gear >= 0)
            {
                // Прямая ступень тяги; дойдя до нуля — нейтраль с пустым замком.
                if (wheelGear > 0)
                {
                    throttle = Mathf.Min(1f, throttle + step);
                }
                else
                {
                    throttle = Mathf.Max(0f, throttle - step);
                    if (throttle <= 0.0001f)
                    {
                        throttle = 0f;
                        _gear = 0;
                        _gate = 0f;
                    }
                }
            }
            else
            {
                // Режим торможения: колесо назад усиливает, вперёд ослабляет; при нуле — нейтраль с полным замком.
                if (wheelGear < 0)
                {
                    throttle = Mathf.Min(1f, throttle + step);
                }
                else
                {
                    throttle = Mathf.Max(0f, throttle - step);
                    if (throttle <= 0.0001f)
                    {
                        throttle = 0f;
                        _gear = 0;
                        _gate = 1f;
                    }
                }
            }
        }
        else
        {
            if (wheelGear < 0)
            {
                if (_gate >= 0.999f)
                {
                    // В тормоз: сразу первая ступень.
                    throttle = step;
                    _gear = -1;
                    _gate = 1f;
                }
                else
                {
                    _gate = Mathf.Min(1f, _gate + gateStep);
                    _gear = 0;
                }
            }
            else if (_gate <= 0.001f)
            {
                // Обратно в прямую тягу
                throttle = step;
                _gear = 1;
                _gate = 0f;
            }
            else
            {
                _gate = Mathf.Max(0f, _gate - gateStep);
                _gear = 0;
            }
        }

        if (throttle > 0f)
        {
            // Snapping to the step grid stops repeated additions from drifting away from exact
            // multiples of the step.
            throttle = Mathf.Round(throttle / step) * step;
            throttle = Mathf.Clamp01(throttle);
        }

        // Замок нейтрали заполняется ступенями по 1/gateSteps
        _gate = Mathf.Round(_gate / gateStep) * gateStep;
        _gate = Mathf.Clamp01(_gate);
    }

    private static bool KeyHeld(Key key, KeyCode legacy)
    {
        // The Input System keyboard is checked first; the legacy input manager is the fallback.
        if (Keyboard.current != null && Keyboard.current[key].isPressed)
        {
            return true;
        }
        return Input.GetKey(legacy);
    }

    private static bool WasKeyDown(Key key, KeyCode legacy)
    {
        if (Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame)
        {
            return true;
        }
        return Input.GetKeyDown(legacy);
    }

    private static bool IsAltHeld()
    {
        if (Keyboard.current != null && Keyboard.current.altKey.isPressed)
        {
            return true;
        }
        return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    }

    private static bool IsRightMouseHeld()
    {
        if (Mouse.current != null && Mouse.current.rightButton.isPressed)
        {
            return true;
        }
        return Input.GetMouseButton(1);
    }

    private static bool WasRightMouseDown()
    {
        if (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
        {
            return true;
        }
        return Input.GetMouseButtonDown(1);
    }

    private static bool WasRightMouseUp()
    {
        if (Mouse.current != null && Mouse.current.rightButton.wasReleasedThisFrame)
        {
            return true;
        }
        return Input.GetMouseButtonUp(1);
    }

    /// <summary>Приём прокрутки извне в виде строки (legacy).</summary>
    public void PageWheel(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }
        // Parsed with the invariant culture, so a decimal point is read the same way under any
        // locale. Text that does not parse is ignored.
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float d))
        {
            return;
        }
        if (Mathf.Abs(d) < 0.01f)
        {
            return;
        }
        if (HangarTourActive)
        {
            // В ангаре — одна ступень за раз, с короткой паузой против двойного хода
            if (Time.unscaledTime < _pageWheelReadyAt)
            {
                return;
            }
            // In the hangar, each call replaces the queue with a single ±120 notch and blocks
            // further calls for 70 ms of unscaled time. Outside the hangar, values simply add up.
            _pageScroll = Mathf.Sign(d) * 120f;
            _pageWheelReadyAt = Time.unscaledTime + 0.07f;
            return;
        }
        _pageScroll += d;
    }

    /// <summary>
    /// Прокрутка из новой Input System, иначе — из Input.mouseScrollDelta.
    /// </summary>
    private static float ReadScrollY()
    {
        if (Mouse.current != null)
        {
            return Mouse.current.scroll.ReadValue().y;
        }
        // The legacy scroll delta is scaled by 120. Downstream code uses only its sign and the
        // 0.01 threshold.
        return Input.mouseScrollDelta.y * 120f;
    }

    private float ConsumeScrollY()
    {
        // The queue is cleared and the live wheel is read on every call. A queued value wins, and
        // that frame's live scroll is discarded.
        float queued = _pageScroll;
        _pageScroll = 0f;
        float wheel = ReadScrollY();
        if (Mathf.Abs(queued) > 0.01f)
        {
            return queued;
        }

        if (HangarTourActive && Mathf.Abs(wheel) > 0.01f)
        {
            // In the hangar, live scroll is reduced to a single ±120 notch as well.
            return Mathf.Sign(wheel) * 120f;
        }
        return wheel;
    }

    private static Vector2 ReadMousePosition()
    {
        if (Mouse.current != null)
        {
            return Mouse.current.position.ReadValue();
        }
        return Input.mousePosition;
    }

    private static float NormalizePitch(float x)
    {
        if (x > 180f)
        {
            x -= 360f;
        }
        return x;
    }

    private static void EnsureFreeCursor()
    {
        // The cursor state is written only when it differs from the wanted unlocked, visible
        // state.
        if (Cursor.lockState != CursorLockMode.None)
        {
            Cursor.lockState = CursorLockMode.None;
        }
        if (!Cursor.visible)
        {
            Cursor.visible = true;
        }
    }

    private void OnApplicationQuit()
    {
        // Saves the pose on quit so that Awake can restore it through TryRestoreShipPose on the
        // next run.
        SparkHoloPlaceable.SaveShipPose(transform);
    }

    private void OnDisable()
    {
        _holdLooking = false;
        _rmbDown = false;
        _rmbLookArmed = false;
        // Unlike EnsureFreeCursor, this writes the cursor state unconditionally whenever the
        // component is disabled.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}

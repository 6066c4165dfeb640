/*
 * Flies the object it is attached to as a free-floating drone and drives a chase camera behind it.
 * Awake sets the static flags, removes any Rigidbody and seeds yaw from the current heading. Start
 * takes over a camera and disables its two other controllers. Each Update reads keys, left-button
 * mouse drag and scroll wheel into yaw, pitch, strafe, vertical and throttle state, then applies
 * rotation, movement and camera in that order. PageWheel lets outside callers pass wheel steps as
 * strings; each step is buffered in _pageScroll until the next ReadWheel picks it up.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Drone-only tour pilot.
/// </summary>
public class SparkHangarDronePilot : MonoBehaviour
{
    /// <summary>
    /// Set true in Awake and false in OnDestroy, so other code can check it without a reference to
    /// the instance.
    /// </summary>
    public static bool Active;

    [Header("Motion")]
    public float maxSpeed = 4.5f;
    public float verticalSpeed = 2.8f;
    /// <summary>
    /// Scales maxSpeed for Q/E sideways motion, e.g. 4.5 * 0.9 = 4.05 units per second.
    /// </summary>
    public float strafeMul = 0.9f;
    public float turnDegPerSec = 220f;
    public float pitchDegPerSec = 110f;
    /// <summary>
    /// Degrees per unit of mouse delta; with Input System pixel deltas, a 100-pixel horizontal drag
    /// turns 22 degrees.
    /// </summary>
    public float mouseYawSens = 0.22f;
    public float mousePitchSens = 0.16f;
    /// <summary>
    /// In Unity's Euler convention a positive x angle tips forward downward, so W (which lowers
    /// _pitch) raises the nose.
    /// </summary>
    public float minPitch = -50f;
    public float maxPitch = 50f;
    public float throttleStep = 0.1f;

    [Header("Camera")]
    public float camDistance = 4.2f;
    public float camHeight = 1.1f;
    public float camLookLift = 0.05f;
    public float camLerp = 0.28f;

    private Camera _cam;
    private float _yaw;
    private float _pitch;
    /// <summary>
    /// Unlike _strafe and _vert, which are rebuilt from held keys every frame, the throttle
    /// persists and changes only by wheel steps.
    /// </summary>
    private float _throttle;
    /// <summary>
    /// One pending wheel step from PageWheel, cleared when ConsumeScrollY reads it; _pageReadyAt is
    /// the unscaled time before which further PageWheel calls are dropped.
    /// </summary>
    private float _pageScroll;
    private float _pageReadyAt;
    private float _vert;
    private float _strafe;
    /// <summary>
    /// Smoothed camera position, seeded in Start from the camera's current position so the first
    /// frames ease in from wherever it was.
    /// </summary>
    private Vector3 _camPos;

    private void Awake()
    {
        Active = true;
        ShuttleFlightController.HangarTourActive = true;

        // Without a Rigidbody physics no longer moves the object; all motion comes from the
        // transform writes in ApplyMove.
        var rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            Destroy(rb);
        }

        // Yaw comes from the flattened forward, e.g. forward (1,0,0) gives Atan2(1,0) = 90°;
        // facing straight up or down falls back to yaw 0.
        var forward = transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.000001f)
        {
            forward = Vector3.forward;
        }

        forward.Normalize();
        _yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        _pitch = 0f;
        _throttle = 0f;
    }

    private void Start()
    {
        _cam = Camera.main;
        if (_cam == null)
        {
            _cam = Object.FindAnyObjectByType<Camera>();
        }

        if (_cam != null)
        {
            // Both controllers are turned off so only ApplyCamera writes the camera transform each
            // frame.
            var rig = _cam.GetComponent<ShuttleCameraRig>();
            if (rig != null)
            {
                rig.enabled = false;
            }

            var roomCam = _cam.GetComponent<SparkHangarRoomCamera>();
            if (roomCam != null)
            {
                roomCam.enabled = false;
            }

            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 600f;
            _camPos = _cam.transform.position;
        }

        // The cursor stays free because turning uses left-button drag rather than a locked cursor.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void OnDestroy()
    {
        Active = false;
    }

    private void Update()
    {
        // When paused or not playing, all state is left untouched.
        if (!Application.isPlaying || Time.timeScale <= 0f)
        {
            return;
        }

        // Capping dt bounds one hitch frame to 0.05 * 4.5 = 0.225 units of forward travel.
        var dt = Mathf.Min(Time.deltaTime, 0.05f);
        // Order matters: ApplyMove uses the forward axis ApplyAttitude just set, and ApplyCamera
        // tracks the position ApplyMove just wrote.
        ReadKeys(dt);
        ReadMouseTurn();
        ReadWheel();
        ApplyAttitude();
        ApplyMove(dt);
        ApplyCamera(dt);
    }

    private void ReadKeys(float dt)
    {
        // Holding both opposing keys sums to zero, so they cancel.
        var turn = 0f;
        if (Held(Key.A, KeyCode.A))
        {
            turn -= 1f;
        }
        if (Held(Key.D, KeyCode.D))
        {
            turn += 1f;
        }

        _yaw += turn * turnDegPerSec * dt;

        var pitch = 0f;
        if (Held(Key.W, KeyCode.W))
        {
            pitch -= 1f;
        }
        if (Held(Key.S, KeyCode.S))
        {
            pitch += 1f;
        }

        // At 110°/s with the 0.05 s cap, one frame moves pitch at most 5.5°.
        _pitch = Mathf.Clamp(_pitch + pitch * pitchDegPerSec * dt, minPitch, maxPitch);

        // Reset each frame so releasing Q/E or R/F stops that motion at once.
        _strafe = 0f;
        if (Held(Key.Q, KeyCode.Q))
        {
            _strafe -= 1f;
        }
        if (Held(Key.E, KeyCode.E))
        {
            _strafe += 1f;
        }

        _vert = 0f;
        if (Held(Key.R, KeyCode.R))
        {
            _vert += 1f;
        }
        if (Held(Key.F, KeyCode.F))
        {
            _vert -= 1f;
        }
    }

    private void ReadMouseTurn()
    {
        var drag = false;
        if (Mouse.current != null && Mouse.current.leftButton.isPressed)
        {
            drag = true;
        }
        else if (Input.GetMouseButton(0))
        {
            drag = true;
        }

        if (!drag)
        {
            return;
        }

        var delta = Vector2.zero;
        if (Mouse.current != null)
        {
            delta = Mouse.current.delta.ReadValue();
        }
        else
        {
            // Legacy axes are scaled by 20 before the same sensitivities apply.
            delta = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 20f;
        }

        if (delta.sqrMagnitude < 0.0001f)
        {
            return;
        }

        _yaw += delta.x * mouseYawSens;
        // Dragging upward lowers _pitch, so it raises the nose just as W does.
        _pitch = Mathf.Clamp(_pitch - delta.y * mousePitchSens, minPitch, maxPitch);
    }

    private void ReadWheel()
    {
        // ConsumeScrollY returns only ±120 or 0, so each nonzero frame counts as a single step
        // whatever the wheel's magnitude.
        var wheel = ConsumeScrollY();
        if (Mathf.Abs(wheel) < 0.01f)
        {
            return;
        }

        // Step is at least 0.05. With 0.1: up, up, down gives 0.2 then 0.1; any leftover below
        // 0.045 in size, such as float drift after up-then-down, snaps to exactly 0.
        var step = Mathf.Max(0.05f, throttleStep);
        _throttle = Mathf.Clamp(_throttle + (wheel > 0f ? step : -step), -1f, 1f);
        if (Mathf.Abs(_throttle) < step * 0.45f)
        {
            _throttle = 0f;
        }
    }

    private void ApplyAttitude()
    {
        // Roll is always 0 and the whole rotation is rebuilt from yaw and pitch, overwriting any
        // other rotation.
        transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
    }

    private void ApplyMove(float dt)
    {
        // Forward includes pitch, so throttle climbs or dives with the nose; vertical uses world
        // up. E.g. throttle 0.5 at dt 0.02 moves 0.5 * 4.5 * 0.02 = 0.045 units.
        var displacement = transform.forward * (_throttle * maxSpeed * dt)
                           + transform.right * (_strafe * maxSpeed * strafeMul * dt)
                           + Vector3.up * (_vert * verticalSpeed * dt);
        transform.position += displacement;
    }

    private void ApplyCamera(float dt)
    {
        if (_cam == null)
        {
            return;
        }

        // Only the horizontal heading places the camera, so pitching the drone does not swing the
        // camera over or under it.
        var heading = transform.forward;
        heading.y = 0f;
        if (heading.sqrMagnitude < 0.000001f)
        {
            heading = Vector3.back;
        }
        else
        {
            heading.Normalize();
        }

        var desired = transform.position - heading * camDistance + Vector3.up * camHeight;
        // Frame-rate independent smoothing: at 60 fps blend = 1 - e^-0.28 ≈ 0.244 per frame; at 30
        // fps ≈ 0.429, which matches two 60 fps frames.
        var blend = 1f - Mathf.Exp(-camLerp * 60f * dt);
        _camPos = Vector3.Lerp(_camPos, desired, blend);
        var look = transform.position + Vector3.up * camLookLift;
        _cam.transform.SetPositionAndRotation(_camPos, Quaternion.LookRotation(look - _camPos, Vector3.up));
    }

    /// <summary>
    /// Parsed with the invariant culture, so "-3.5" counts as one negative step, while "1,5" fails
    /// and is ignored. Only the sign is kept, and one step is stored: calls within 0.05 s of
    /// unscaled time are dropped, and a later call overwrites an unconsumed step.
    /// </summary>
    public void PageWheel(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var wheel))
        {
            return;
        }

        if (Mathf.Abs(wheel) < 0.01f)
        {
            return;
        }

        if (Time.unscaledTime < _pageReadyAt)
        {
            return;
        }

        _pageScroll = Mathf.Sign(wheel) * 120f;
        _pageReadyAt = Time.unscaledTime + 0.05f;
    }

    private float ConsumeScrollY()
    {
        // A buffered page step takes priority over the device wheel and is cleared on read, so it
        // applies once.
        var buffered = _pageScroll;
        _pageScroll = 0f;
        if (Mathf.Abs(buffered) > 0.01f)
        {
            return buffered;
        }

        var y = 0f;
        if (Mouse.current != null)
        {
            y = Mouse.current.scroll.ReadValue().y;
        }
        else
        {
            y = Input.mouseScrollDelta.y * 120f;
        }

        // Either source is reduced to its sign times 120, so the legacy ×120 only matters against
        // the 0.01 threshold.
        return Mathf.Abs(y) > 0.01f ? Mathf.Sign(y) * 120f : 0f;
    }

    /// <summary>
    /// True if either input path reports the key; with no Input System keyboard only the legacy
    /// check counts.
    /// </summary>
    private static bool Held(Key key, KeyCode legacy)
    {
        if (Keyboard.current != null && Keyboard.current[key].isPressed)
        {
            return true;
        }

        return Input.GetKey(legacy);
    }
}

/*
 * Drives the camera from a hidden point transform that is kept inside the shrunken bounds of a
 * room's renderers. BindRoom must run first. It finds or creates the point, builds the bounds,
 * seats the point, records a spawn pose and sets _ready, and until then LateUpdate does nothing.
 * Each LateUpdate reads mouse look, keyboard yaw and movement, wheel and page-sent deltas, and
 * reset keys, then clamps the point and moves the camera onto it. The camera's rotation is the
 * body yaw combined with a smoothed look offset, while the point carries only the body yaw.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Flight OFF page hangar: free camera + invisible point (drone-tour style).
/// A/D strafe, Q/E yaw body, W/S forward along body, Space/Ctrl vertical, RMB drag look,
/// scroll move speed + Alt+scroll zoom.
/// </summary>
[DefaultExecutionOrder(40)]
public class SparkHangarRoomCamera : MonoBehaviour
{
    const string RoomName = "P_Big_Camp_Angle_B";
    const string PointName = "HangarFreePoint";

    [SerializeField] float moveSpeed = 1.4f;
    [SerializeField] float minMoveSpeed = 0.35f;
    [SerializeField] float maxMoveSpeed = 6.0f;
    /// <summary>
    /// Each notch multiplies speed by exp(-notches * this). One positive notch at 0.12 gives about
    /// 0.887, so 1.4 drops to roughly 1.24.
    /// </summary>
    [SerializeField] float speedWheelExp = 0.12f;
    [SerializeField] float bodyTurnSpeed = 70f;
    [SerializeField] float lookSensitivity = 0.08f;
    [SerializeField] float lookSmooth = 18f;
    [SerializeField] float minPitch = -85f;
    [SerializeField] float maxPitch = 85f;
    [SerializeField] float pointSize = 1f;
    [SerializeField] float defaultFov = 55f;
    [SerializeField] float minFov = 8f;
    [SerializeField] float maxFov = 95f;
    [SerializeField] float zoomExp = 0.14f;
    /// <summary>
    /// Fraction of the room's larger horizontal size that is trimmed from every side of the bounds,
    /// when that exceeds wallInset.
    /// </summary>
    [SerializeField] float boundsInsetRatio = 0.08f;
    [SerializeField] float floorClearance = 2f;
    [SerializeField] float wallInset = 3f;
    [SerializeField] Key noseKey = Key.C;
    [SerializeField] Key unstuckKey = Key.R;

    Transform _point;
    Transform _room;
    Camera _cam;
    Bounds _bounds;
    Vector3 _spawnPos;
    float _spawnBodyYaw;
    float _bodyYaw;
    /// <summary>
    /// Look yaw and pitch are offsets relative to the body yaw, not world angles, and only yaw is
    /// unclamped.
    /// </summary>
    float _lookYaw;
    float _lookPitch;
    float _lookYawSmooth;
    float _lookPitchSmooth;
    float _fov;
    /// <summary>
    /// Raw deltas from the page pile up here until the next HandleWheel consumes them and resets
    /// them to zero.
    /// </summary>
    float _pageSpeedWheel;
    float _pageZoomWheel;
    bool _ready;
    bool _looking;

    public void BindRoom(GameObject room)
    {
        if (room == null)
            room = GameObject.Find(RoomName);
        if (room == null)
            return;
        _cam = GetComponent<Camera>();
        if (_cam == null)
            return;
        _room = room.transform;
        EnsurePoint();
        RebuildBounds(_room);
        PlacePointFromCamera(_room);
        // The spawn pose is captured after PlacePointFromCamera has clamped the point, so the
        // reset key always returns to an in-bounds spot.
        _spawnPos = _point.position;
        _spawnBodyYaw = _bodyYaw;
        moveSpeed = Mathf.Clamp(moveSpeed, minMoveSpeed, maxMoveSpeed);
        // Uses the camera's own FOV unless it is 1 or less, then clamps it. For example, 120
        // becomes 95.
        _fov = Mathf.Clamp(_cam.fieldOfView > 1f ? _cam.fieldOfView : defaultFov, minFov, maxFov);
        _cam.fieldOfView = _fov;
        _cam.nearClipPlane = 0.2f;
        _ready = true;
        // Re-enables the component, which SparkHangarStage switches off when the drone tour takes
        // this camera.
        enabled = true;
        // Places the camera at once, so it does not wait a frame at its old pose.
        ApplyCamera();
    }

    /// <summary>Called from flight.html speed toggles (one notch per click).</summary>
    public void SpeedDelta(string raw)
    {
        AccumulateWheel(raw, ref _pageSpeedWheel);
    }

    /// <summary>Called from flight.html zoom +/- (reuses scroll zoom curve).</summary>
    public void ZoomDelta(string raw)
    {
        AccumulateWheel(raw, ref _pageZoomWheel);
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" is read the same under any system locale. Null,
    /// empty or unparsable input is ignored, and successive calls add together.
    /// </summary>
    static void AccumulateWheel(string raw, ref float dest)
    {
        if (string.IsNullOrEmpty(raw))
            return;
        if (!float.TryParse(
            raw,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out float delta))
            return;
        dest += delta;
    }

    /// <summary>
    /// Input handlers run before ClampPoint, and ClampPoint runs before ApplyCamera, so the camera
    /// is only ever placed at a point already pulled back into the bounds.
    /// </summary>
    void LateUpdate()
    {
        if (!_ready || _point == null || _cam == null)
            return;
        HandleLook();
        HandleBodyTurn();
        HandleMove();
        HandleWheel();
        HandleKeys();
        ClampPoint();
        ApplyCamera();
    }

    void EnsurePoint()
    {
        if (_point != null)
            return;
        var found = GameObject.Find(PointName);
        if (found != null)
        {
            _point = found.transform;
            return;
        }
        // A point is created only when none exists in the scene. DontSave keeps it out of saved
        // scenes, and pointSize is applied only to a newly created point, with a floor of 0.1.
        var go = new GameObject(PointName);
        go.hideFlags = HideFlags.DontSave;
        _point = go.transform;
        _point.localScale = Vector3.one * Mathf.Max(0.1f, pointSize);
    }

    void PlacePointFromCamera(Transform room)
    {
        // The fallback start is room-local (-6, 2, -6). The camera's own position is used instead
        // only when it lies within 1000 units of that start and inside the bounds.
        var roomOrigin = room != null ? room.TransformPoint(new Vector3(-6f, 2f, -6f)) : transform.position;
        var start = roomOrigin;
        var camPos = transform.position;
        if ((camPos - roomOrigin).sqrMagnitude < 1000f * 1000f && _bounds.Contains(camPos))
            start = camPos;
        start.y = Mathf.Max(start.y, _bounds.min.y + floorClearance);
        _point.position = start;

        // The body keeps the camera's current heading, but the look offsets are cleared, so any
        // pitch the camera had is dropped.
        _bodyYaw = transform.eulerAngles.y;
        _lookYaw = 0f;
        _lookPitch = 0f;
        _lookYawSmooth = 0f;
        _lookPitchSmooth = 0f;
        _point.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
        ClampPoint();
    }

    void HandleLook()
    {
        var mouse = Mouse.current;
        if (mouse == null)
            return;
        bool down = mouse.rightButton.isPressed;
        // _looking is set and cleared only on press and release edges, so a button already held
        // when the component starts does not rotate the view until it is pressed again.
        if (mouse.rightButton.wasPressedThisFrame)
            _looking = true;
        if (mouse.rightButton.wasReleasedThisFrame)
            _looking = false;
        if (!_looking || !down)
            return;
        var d = mouse.delta.ReadValue();
        if (d.sqrMagnitude < 0.0001f)
            return;
        _lookYaw += d.x * lookSensitivity;
        // Subtracting the vertical delta makes an upward mouse move give a negative pitch, which
        // tilts the view up. Pitch stays within minPitch to maxPitch.
        _lookPitch = Mathf.Clamp(_lookPitch - d.y * lookSensitivity, minPitch, maxPitch);
    }

    void HandleBodyTurn()
    {
        var kb = Keyboard.current;
        if (kb == null)
            return;
        // A/D strafe (HandleMove). Q/E yaw like drone-tour but not A/D.
        float turn = 0f;
        if (kb.qKey.isPressed || kb.leftArrowKey.isPressed)
            turn -= 1f;
        if (kb.eKey.isPressed || kb.rightArrowKey.isPressed)
            turn += 1f;
        if (Mathf.Abs(turn) < 0.0001f)
            return;
        // bodyTurnSpeed is in degrees per second, so holding Q for one second at 70 turns the body
        // 70 degrees to the left.
        _bodyYaw += turn * bodyTurnSpeed * Time.deltaTime;
        _point.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
    }

    void HandleMove()
    {
        var kb = Keyboard.current;
        if (kb == null)
            return;
        float strafe = 0f;
        float lift = 0f;
        float fwd = 0f;
        if (kb.aKey.isPressed)
            strafe -= 1f;
        if (kb.dKey.isPressed)
            strafe += 1f;
        if (kb.wKey.isPressed || kb.upArrowKey.isPressed)
            fwd += 1f;
        if (kb.sKey.isPressed || kb.downArrowKey.isPressed)
            fwd -= 1f;
        if (kb.spaceKey.isPressed || kb.pageUpKey.isPressed)
            lift += 1f;
        if (kb.leftCtrlKey.isPressed || kb.pageDownKey.isPressed)
            lift -= 1f;
        var local = new Vector3(strafe, lift, fwd);
        if (local.sqrMagnitude < 0.0001f)
            return;
        // Normalizing keeps diagonal or combined inputs at the same speed as a single axis.
        local.Normalize();
        float dt = Time.deltaTime;
        // Caps the step for long frames. At speed 1.4, one frame moves the point at most 0.07
        // units.
        if (dt > 0.05f)
            dt = 0.05f;
        var bodyRot = Quaternion.Euler(0f, _bodyYaw, 0f);
        // Horizontal motion follows the body yaw alone, ignoring the look offset, and lift always
        // moves along world up.
        var world = (bodyRot * new Vector3(local.x, 0f, local.z)) + (Vector3.up * local.y);
        _point.position += world * (moveSpeed * dt);
        _point.rotation = bodyRot;
    }

    void HandleWheel()
    {
        float moveNotches = 0f;
        float zoomNotches = 0f;
        if (Mathf.Abs(_pageSpeedWheel) > 0.01f)
        {
            // Page deltas count one notch per 100, limited to 10 each way, so "250" gives 2.5
            // notches.
            moveNotches += Mathf.Clamp(_pageSpeedWheel / 100f, -10f, 10f);
            _pageSpeedWheel = 0f;
        }
        if (Mathf.Abs(_pageZoomWheel) > 0.01f)
        {
            zoomNotches += Mathf.Clamp(_pageZoomWheel / 100f, -10f, 10f);
            _pageZoomWheel = 0f;
        }

        var mouse = Mouse.current;
        var kb = Keyboard.current;
        bool alt = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
        if (mouse != null)
        {
            var scroll = mouse.scroll.ReadValue();
            if (Mathf.Abs(scroll.y) > 0.001f)
            {
                // A mouse scroll counts one notch per 120, limited to 8 each way. Holding Alt
                // sends it to zoom instead of speed.
                float notches = Mathf.Clamp(scroll.y / 120f, -8f, 8f);
                if (alt)
                    zoomNotches += notches;
                else
                    moveNotches += notches;
            }
        }

        if (Mathf.Abs(moveNotches) > 0.0001f)
        {
            // Positive notches slow the point down, and negative notches speed it up. One notch
            // back at 1.4 gives about 1.58.
            float mul = Mathf.Exp(-moveNotches * speedWheelExp);
            moveSpeed = Mathf.Clamp(moveSpeed * mul, minMoveSpeed, maxMoveSpeed);
        }
        if (Mathf.Abs(zoomNotches) > 0.0001f)
        {
            // Positive notches narrow the FOV to zoom in. One notch from 55 gives about 47.8,
            // clamped to minFov through maxFov.
            float mul = Mathf.Exp(-zoomNotches * zoomExp);
            _fov = Mathf.Clamp(_fov * mul, minFov, maxFov);
            _cam.fieldOfView = _fov;
        }
    }

    void HandleKeys()
    {
        var kb = Keyboard.current;
        if (kb == null)
            return;
        // Clearing the smoothed values too makes the view snap to the body heading instead of
        // gliding back to it.
        if (noseKey != Key.None && kb[noseKey].wasPressedThisFrame)
        {
            _lookYaw = 0f;
            _lookPitch = 0f;
            _lookYawSmooth = 0f;
            _lookPitchSmooth = 0f;
        }
        // Setting either key to Key.None disables that shortcut.
        if (unstuckKey != Key.None && kb[unstuckKey].wasPressedThisFrame)
            UnstuckToSpawn();
    }

    void UnstuckToSpawn()
    {
        _point.position = _spawnPos;
        _bodyYaw = _spawnBodyYaw;
        _lookYaw = 0f;
        _lookPitch = 0f;
        _lookYawSmooth = 0f;
        _lookPitchSmooth = 0f;
        _point.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
        ClampPoint();
    }

    void ApplyCamera()
    {
        float dt = Time.deltaTime;
        // Frame-rate independent smoothing. At 60 fps with lookSmooth 18, t is about 0.26 per
        // frame. The minimum keeps t above zero when deltaTime is 0.
        float t = 1f - Mathf.Exp(-lookSmooth * Mathf.Max(dt, 0.0001f));
        _lookYawSmooth = Mathf.Lerp(_lookYawSmooth, _lookYaw, t);
        _lookPitchSmooth = Mathf.Lerp(_lookPitchSmooth, _lookPitch, t);
        var look = Quaternion.Euler(0f, _bodyYaw, 0f)
            * Quaternion.Euler(_lookPitchSmooth, _lookYawSmooth, 0f);
        transform.SetPositionAndRotation(_point.position, look);
        // Resets the point to a pure yaw rotation, so the look offset never tilts the point.
        _point.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
    }

    void RebuildBounds(Transform room)
    {
        var r = room.GetComponentsInChildren<Renderer>();
        if (r == null || r.Length == 0)
        {
            // With no renderers, the bounds fall back to an 80 by 40 by 80 box around the room's
            // pivot.
            _bounds = new Bounds(room.position, new Vector3(80f, 40f, 80f));
            return;
        }
        // The box starts from the first enabled renderer, so a hidden one adds no space.
        int first = 0;
        while (first < r.Length - 1 && !(r[first] != null && r[first].enabled)) first++;
        var b = r[first].bounds;
        for (int i = first + 1; i < r.Length; i++)
        {
            if (r[i] != null && r[i].enabled)
                b.Encapsulate(r[i].bounds);
        }
        // For bounds of 100 by 30 by 60, the inset is max(3, 8), which is 8. That trims the size
        // to 84 by 14 by 44, and each axis keeps at least 8.
        float inset = Mathf.Max(wallInset, Mathf.Max(b.size.x, b.size.z) * boundsInsetRatio);
        var s = b.size;
        s.x = Mathf.Max(8f, s.x - inset * 2f);
        s.y = Mathf.Max(8f, s.y - inset * 2f);
        s.z = Mathf.Max(8f, s.z - inset * 2f);
        _bounds = new Bounds(b.center, s);
    }

    void ClampPoint()
    {
        var p = _point.position;
        p.x = Mathf.Clamp(p.x, _bounds.min.x, _bounds.max.x);
        // The vertical range keeps floorClearance above the floor and 1 unit below the top of the
        // bounds.
        p.y = Mathf.Clamp(p.y, _bounds.min.y + floorClearance, _bounds.max.y - 1f);
        p.z = Mathf.Clamp(p.z, _bounds.min.z, _bounds.max.z);
        _point.position = p;
    }
}

using UnityEngine;

/// <summary>Ballistic-to-lock-on rocket profiles (Tachanka-inspired).</summary>
public enum SparkRocketProfile
{
    /// <summary>Straight motor launch — cruise along ship forward immediately.</summary>
    MissileLaunch,
    /// <summary>Ballistic drop under gravity, then bend into motor arc toward cruise heading.</summary>
    Mortar,
    Torpedo,
    Cruise,
    DropArc
}

/// <summary>
/// Gravity launch that drops before motor light-up, then locks cruise direction (Spark Gun targets).
/// </summary>
public class SparkRocketLaunch : MonoBehaviour
{
    public SparkRocketProfile profile = SparkRocketProfile.Mortar;
    public Vector3 cruiseDir = Vector3.forward;
    public float cruiseSpeed = 240f;
    /// <summary>Seconds of unguided ballistic flight before motor ignition.</summary>
    public float dropDuration = 0.38f;
    /// <summary>Seconds to steer from ballistic vector toward cruise heading.</summary>
    public float arcDuration = 0.55f;
    /// <summary>Degrees per second maximum steer during cruise (reduced in drop phase).</summary>
    public float turnRateDeg = 140f;
    /// <summary>m/s² downward accel during ballistic phase.</summary>
    public float dropAccel = 18f;

    private Rigidbody _rb;
    private TrailRenderer _coastTrail;
    private TrailRenderer _boostTrail;
    private Vector3 _dropVel;
    private float _t0;
    private bool _boostLit;

    public void Configure(SparkRocketProfile mode, Vector3 aimDir, float speed, Vector3 initialVelocity,
        TrailRenderer coastTrail, TrailRenderer boostTrail)
    {
        profile = mode;
        // Zero or near-zero aim falls back to world forward so LookRotation never gets a zero
        // vector.
        cruiseDir = aimDir.sqrMagnitude > 0.0001f ? aimDir.normalized : Vector3.forward;
        // Speeds below 40 are raised to 40, so a zero or negative speed still flies.
        cruiseSpeed = Mathf.Max(40f, speed);
        _dropVel = initialVelocity;
        _coastTrail = coastTrail;
        _boostTrail = boostTrail;
        _t0 = Time.time;
        _boostLit = false;

        _rb = GetComponent<Rigidbody>();
        if (_rb == null)
            _rb = gameObject.AddComponent<Rigidbody>();
        // Gravity is off because the drop phase applies its own downward acceleration in
        // FixedUpdate.
        _rb.useGravity = false;
        _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        _rb.linearDamping = 0f;
        _rb.angularDamping = 0.08f;

        if (profile == SparkRocketProfile.MissileLaunch)
        {
            transform.rotation = Quaternion.LookRotation(cruiseDir, Vector3.up);
            _rb.linearVelocity = cruiseDir * cruiseSpeed;
            SetTrails(true);
        }
        else
        {
            // Non-launch profiles face along the initial velocity when it is non-negligible,
            // otherwise along the cruise heading.
            if (_dropVel.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(_dropVel.normalized, Vector3.up);
            else
                transform.rotation = Quaternion.LookRotation(cruiseDir, Vector3.up);
            _rb.linearVelocity = _dropVel;
            SetTrails(false);
        }
    }

    private void FixedUpdate()
    {
        if (_rb == null)
            return;

        if (profile == SparkRocketProfile.MissileLaunch)
        {
            // Velocity is reset every physics step, so collisions or external forces never bend a
            // straight launch.
            _rb.linearVelocity = cruiseDir * cruiseSpeed;
            if (_rb.linearVelocity.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(_rb.linearVelocity.normalized, transform.up);
            return;
        }

        float age = Time.time - _t0;
        if (age < dropDuration)
        {
            Vector3 v = _rb.linearVelocity;
            // Drop pulls toward world down, whatever the nose does, plus 35% of dropAccel toward
            // cruise, so it sinks while already drifting forward. With 18 m/s² that is 6.3 m/s²
            // along cruiseDir.
            v += (Vector3.down * dropAccel + cruiseDir * (dropAccel * 0.35f)) * Time.fixedDeltaTime;
            _rb.linearVelocity = v;
            if (v.sqrMagnitude > 0.01f)
            {
                Quaternion look = Quaternion.LookRotation(v.normalized, Vector3.up);
                // Turning is limited to 55% of turnRateDeg during the drop, so the nose only lags
                // behind the falling velocity.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, look,
                    turnRateDeg * 0.55f * Time.fixedDeltaTime);
            }
            return;
        }

        // Trails switch once at the first step after the drop ends, not every frame.
        if (!_boostLit)
        {
            _boostLit = true;
            SetTrails(true);
        }

        // arcDuration is floored at 0.05 s to avoid dividing by zero. Example: 0.2 s after the
        // drop with arcDuration 0.55 gives t ≈ 0.36.
        float t = Mathf.Clamp01((age - dropDuration) / Mathf.Max(0.05f, arcDuration));
        float blend = Mathf.SmoothStep(0f, 1f, t);
        float speed = Mathf.Lerp(_rb.linearVelocity.magnitude, cruiseSpeed, blend);
        Quaternion target = Quaternion.LookRotation(cruiseDir, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, turnRateDeg * Time.fixedDeltaTime);
        // Velocity follows the rotated nose, so the heading bends at most turnRateDeg per second
        // while speed eases to cruiseSpeed.
        _rb.linearVelocity = transform.forward * speed;
    }

    private void SetTrails(bool boostOnly)
    {
        if (_coastTrail != null)
            _coastTrail.emitting = !boostOnly;
        if (_boostTrail != null)
            _boostTrail.emitting = boostOnly || profile == SparkRocketProfile.Torpedo;
    }
}

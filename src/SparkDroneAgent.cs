/*
 * Flies one drone through a phase machine stepped in FixedUpdate. The drone coasts on its eject
 * velocity, steers to a formation slot, then flies toward the swarm's target. Within the
 * orbit-enter distance it circles the target, and after a delay it peels out and dives onto it.
 * Configure must run first: until it sets the swarm and Rigidbody, FixedUpdate does nothing. Most
 * steering goes through ApplyVelocity, which limits turn rate and speed change. A strike hit can
 * come from the trigger component or from the proximity check in TickStrike, and Die or OnDestroy
 * reports the drone to the swarm.
 */
using UnityEngine;

/// <summary>
/// One sacrificial drone: ejected from the carrier, forms up, orbits the target, then dives in to strike it.
/// </summary>
public class SparkDroneAgent : MonoBehaviour
{
    /// <summary>
    /// FixedUpdate only moves phases forward; OnSwarmRetarget can send a Transit, Orbit or Strike
    /// drone back to Orbit.
    /// </summary>
    enum Phase
    {
        Drop,
        Form,
        Transit,
        Orbit,
        Strike,
        Dead
    }

    SparkDroneSwarmController _swarm;
    int _index;
    Rigidbody _rb;
    Phase _phase = Phase.Drop;
    Vector3 _ejectVel;
    float _strikeAt;
    /// <summary>
    /// Relative delay in seconds; it becomes the absolute _strikeAt when the drone enters orbit.
    /// </summary>
    float _armedStrikeAt;
    float _wobblePhase;
    /// <summary>
    /// Set to +1 for even indices and -1 for odd ones, so neighbouring drones circle in opposite
    /// directions.
    /// </summary>
    float _orbitSign = 1f;
    /// <summary>
    /// Start time of the dive, which the peel-out blend in TickStrike measures from.
    /// </summary>
    float _diveT0;
    bool _strikeArmed;

    public void Configure(
        SparkDroneSwarmController swarm,
        int index,
        Vector3 ejectVel,
        float strikeDelay
    )
    {
        _swarm = swarm;
        _index = index;
        _ejectVel = ejectVel;
        _armedStrikeAt = strikeDelay;
        _orbitSign = (index % 2 == 0) ? 1f : -1f;
        _wobblePhase = Random.Range(0f, Mathf.PI * 2f);

        _rb = GetComponent<Rigidbody>();
        if (_rb == null)
        {
            _rb = gameObject.AddComponent<Rigidbody>();
        }
        // Gravity is off because TickDrop applies its own downward pull to the eject velocity.
        _rb.useGravity = false;
        _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        _rb.linearDamping = 0.15f;
        _rb.angularDamping = 1.2f;
        _rb.linearVelocity = ejectVel;

        // Colliders, including those on inactive children, are turned into triggers, so contacts
        // raise trigger events instead of physical bounces.
        foreach (var c in GetComponentsInChildren<Collider>(true))
        {
            if (c == null)
            {
                continue;
            }
            c.enabled = true;
            c.isTrigger = true;
        }

        var impact = GetComponent<SparkDroneImpact>();
        if (impact == null)
        {
            impact = gameObject.AddComponent<SparkDroneImpact>();
        }
        // The impact component routes trigger contacts back into OnHitTarget.
        impact.Bind(this);
    }

    public void OnSwarmRetarget()
    {
        if (_phase == Phase.Dead || _swarm == null || !_swarm.TargetAlive)
        {
            return;
        }
        // Drones still dropping or forming ignore the retarget and pick up the target when they
        // reach transit.
        if (_phase == Phase.Drop || _phase == Phase.Form)
        {
            return;
        }

        _phase = Phase.Orbit;
        _strikeArmed = true;
        // Overwrites the stored delay with a stagger by index, so index 3 strikes 0.35 + 3 × 0.18
        // = 0.89 s after the call, as do its later orbit entries.
        _armedStrikeAt = 0.35f + _index * 0.18f;
        _strikeAt = Time.time + _armedStrikeAt;
        SeedOrbitVelocity();
    }

    public void Detonate()
    {
        Die();
    }

    public void ForceScatterAbort()
    {
        Detonate();
    }

    public void OnHitTarget(SparkGunSightTarget target)
    {
        // Contact outside the strike phase is ignored, so touching the target while orbiting does
        // nothing.
        if (_phase != Phase.Strike)
        {
            return;
        }
        Vector3 hitPos = transform.position;
        if (target != null)
        {
            SparkCombatFx.PlayImpact(hitPos, 0.85f);
            // Without a swarm the damage falls back to 12; a null target still makes the drone
            // die, with no damage and no impact effect.
            target.ApplyDamage(_swarm != null ? _swarm.HitDamageValue : 12f);
        }
        Die();
    }

    void FixedUpdate()
    {
        if (_swarm == null || _rb == null || _phase == Phase.Dead)
        {
            return;
        }

        // Drop and Form end on the swarm's shared age, so all drones switch on the same step.
        // Because the checks chain, one step can pass through several phases.
        float age = _swarm.Age;
        if (_phase == Phase.Drop && age >= _swarm.DropSeconds)
        {
            _phase = Phase.Form;
        }

        if (_phase == Phase.Form && age >= _swarm.FormEnd)
        {
            _phase = Phase.Transit;
        }

        if (_phase == Phase.Transit
            && _swarm.TargetAlive
            && Vector3.Distance(_rb.position, _swarm.Target.position) <= _swarm.OrbitEnter)
        {
            _phase = Phase.Orbit;
            // The strike countdown starts only on orbit entry, not at launch.
            _strikeAt = Time.time + _armedStrikeAt;
            _strikeArmed = true;
            SeedOrbitVelocity();
        }

        if (_phase == Phase.Orbit && _strikeArmed && Time.time >= _strikeAt)
        {
            BeginStrike();
        }

        switch (_phase)
        {
            case Phase.Drop:
                TickDrop();
                break;
            case Phase.Form:
                SteerToward(_swarm.FormSlot(_index), _swarm.FormSpeedValue, _swarm.MaxTurnDegValue);
                break;
            // While the target is dead no case matches a transit drone, so it gets no steering and
            // only linear damping acts.
            case Phase.Transit when _swarm.TargetAlive:
                SteerToward(
                    _swarm.TransitAim(_index),
                    _swarm.CruiseSpeedValue,
                    _swarm.MaxTurnDegValue * 0.85f
                );
                break;
            case Phase.Orbit:
                TickOrbit();
                break;
            case Phase.Strike:
                TickStrike();
                break;
        }
    }

    void TickDrop()
    {
        // Velocity eases 8% toward _ejectVel each step, while _ejectVel gains 6 units/s² downward,
        // which gives a falling arc.
        Vector3 v = Vector3.Lerp(_rb.linearVelocity, _ejectVel, 0.08f);
        _ejectVel += (-Vector3.up) * (6f * Time.fixedDeltaTime);
        ApplyVelocity(v, 120f);
    }

    /// <summary>
    /// Sets a purely tangential velocity at orbit speed so orbiting starts as circling, not as a
    /// radial approach. Directly above or below the target, Cross(up, radial) is near zero, so the
    /// target's right axis is used instead.
    /// </summary>
    void SeedOrbitVelocity()
    {
        if (!_swarm.TargetAlive)
        {
            return;
        }
        Vector3 center = _swarm.Target.position;
        Vector3 toMe = _rb.position - center;
        if (toMe.sqrMagnitude < 0.01f)
        {
            // A drone sitting on the target centre is treated as if it were behind the target at
            // orbit radius.
            toMe = -_swarm.Target.forward * _swarm.OrbitRadiusValue;
        }
        Vector3 radial = toMe.normalized;
        Vector3 axis = Vector3.Cross(Vector3.up, radial);
        if (axis.sqrMagnitude < 0.01f)
        {
            axis = Vector3.Cross(_swarm.Target.right, radial);
        }
        axis = axis.normalized * _orbitSign;
        _rb.linearVelocity = axis * _swarm.OrbitSpeedValue;
    }

    void TickOrbit()
    {
        if (!_swarm.TargetAlive)
        {
            return;
        }

        Vector3 center = _swarm.Target.position;
        Vector3 toMe = _rb.position - center;
        float dist = toMe.magnitude;
        // Within 0.5 units of the centre, an offset along the drone's right axis avoids dividing
        // by a tiny distance.
        if (dist < 0.5f)
        {
            toMe = transform.right * _swarm.OrbitRadiusValue;
            dist = toMe.magnitude;
        }

        Vector3 radial = toMe / dist;
        Vector3 tangent = Vector3.Cross(Vector3.up, radial);
        if (tangent.sqrMagnitude < 0.01f)
        {
            tangent = Vector3.Cross(transform.up, radial);
        }
        tangent = tangent.normalized * _orbitSign;

        // Two sines with a per-drone phase give an offset of at most ±0.28, later scaled by 0.35 ×
        // orbit speed into vertical speed.
        float wobble =
            Mathf.Sin(Time.time * 2.4f + _wobblePhase) * 0.18f
            + Mathf.Sin(Time.time * 3.7f + _wobblePhase * 1.3f) * 0.1f;
        Vector3 vertical = Vector3.up * wobble;

        // Proportional radius hold: with radius 10 and distance 8, errR is 2 and the drone is
        // pushed outward at 3.6; outside the radius the term pulls it inward.
        float errR = _swarm.OrbitRadiusValue - dist;
        Vector3 command =
            tangent * _swarm.OrbitSpeedValue
            + radial * (errR * 1.8f)
            + vertical * (_swarm.OrbitSpeedValue * 0.35f);

        ApplyVelocity(command, _swarm.MaxTurnDegValue * 1.15f);
    }

    void BeginStrike()
    {
        // The phase becomes Strike even when the target is dead, and TickStrike then does nothing.
        _phase = Phase.Strike;
        _diveT0 = Time.time;
        if (!_swarm.TargetAlive)
        {
            return;
        }

        Vector3 center = _swarm.Target.position;
        Vector3 outward = (_rb.position - center).normalized;
        // Normalizing a zero vector gives zero, so a drone exactly at the centre falls back to its
        // forward axis.
        if (outward.sqrMagnitude < 0.01f)
        {
            outward = transform.forward;
        }
        // Set directly, bypassing the turn limit, so the dive opens with an abrupt kick outward
        // and upward.
        _rb.linearVelocity =
            outward * (_swarm.OrbitSpeedValue * 0.65f)
            + Vector3.up * 14f
            + transform.forward * 6f;
    }

    void TickStrike()
    {
        if (!_swarm.TargetAlive)
        {
            return;
        }

        Vector3 aim = (_swarm.Target.position - _rb.position);
        // A squared distance under 1.8 (about 1.34 units) counts as a hit, so a strike does not
        // depend on the trigger firing.
        if (aim.sqrMagnitude < 1.8f)
        {
            OnHitTarget(_swarm.Target.GetComponent<SparkGunSightTarget>());
            return;
        }

        float peel = _swarm.PeelSecondsValue;
        float sinceDive = Time.time - _diveT0;
        Vector3 towardTarget = aim.normalized;

        if (sinceDive < peel)
        {
            // Smoothstep of the peel progress, with the divisor floored at 0.05; for example, a
            // quarter of the way through gives u = 0.0625 × 2.5 ≈ 0.16.
            float u = Mathf.Clamp01(sinceDive / Mathf.Max(0.05f, peel));
            u = u * u * (3f - 2f * u);
            Vector3 outward = (_rb.position - _swarm.Target.position);
            outward = outward.normalized + Vector3.up * 0.8f;
            // The heading bends from outward-and-up toward the target, and speed climbs from 0.7 ×
            // orbit speed to dive speed.
            Vector3 dir = Vector3.Slerp(outward.normalized, towardTarget, u);
            float spd = Mathf.Lerp(_swarm.OrbitSpeedValue * 0.7f, _swarm.DiveSpeedValue, u);
            _rb.linearVelocity = dir * spd;
            _rb.MoveRotation(Quaternion.LookRotation(dir, Vector3.up));
        }
        else
        {
            _rb.linearVelocity = towardTarget * _swarm.DiveSpeedValue;
            _rb.MoveRotation(Quaternion.LookRotation(towardTarget, Vector3.up));
        }
    }

    /// <summary>
    /// Speed scales from 35% near the point to full at 12 units or more; at 6 units the scale is
    /// 0.5, giving 0.675 × speed. Inside 0.4 units the drone creeps at 20%.
    /// </summary>
    void SteerToward(Vector3 worldPoint, float speed, float maxTurnDeg)
    {
        Vector3 toTarget = worldPoint - _rb.position;
        float dist = toTarget.magnitude;
        if (dist < 0.4f)
        {
            ApplyVelocity(toTarget.normalized * (speed * 0.2f), maxTurnDeg);
            return;
        }

        float scale = Mathf.Clamp01(dist / 12f);
        Vector3 desired = (toTarget / dist) * (speed * Mathf.Lerp(0.35f, 1f, scale));
        ApplyVelocity(desired, maxTurnDeg);
    }

    /// <summary>
    /// Turns the current velocity toward the desired one by at most maxTurnDeg per second, then
    /// moves its magnitude toward the desired speed by at most 40 units/s² per step.
    /// </summary>
    void ApplyVelocity(Vector3 desired, float maxTurnDeg)
    {
        Vector3 cur = _rb.linearVelocity;
        if (cur.sqrMagnitude < 0.05f)
        {
            // A near-zero velocity is replaced by a small forward vector so RotateTowards has a
            // direction to turn from.
            cur = transform.forward * 0.05f;
        }

        Vector3 nextVel = Vector3.RotateTowards(
            cur,
            desired,
            maxTurnDeg * Mathf.Deg2Rad * Time.fixedDeltaTime,
            Mathf.Max(8f, desired.magnitude) * Time.fixedDeltaTime
        );

        float targetSpeed = desired.magnitude;
        float curSpeed = nextVel.magnitude;
        float blend = Mathf.MoveTowards(curSpeed, targetSpeed, 40f * Time.fixedDeltaTime);
        if (nextVel.sqrMagnitude > 0.0001f)
        {
            nextVel = nextVel.normalized * blend;
        }
        else
        {
            nextVel = desired.normalized * blend;
        }

        _rb.linearVelocity = nextVel;

        // The body yaws to face its velocity at 1.4 times the turn rate.
        if (nextVel.sqrMagnitude > 0.05f)
        {
            Quaternion look = Quaternion.LookRotation(nextVel.normalized, Vector3.up);
            _rb.MoveRotation(Quaternion.RotateTowards(
                _rb.rotation,
                look,
                maxTurnDeg * 1.4f * Time.fixedDeltaTime
            ));
        }
    }

    void Die()
    {
        // The guard makes the effect and swarm notification happen only once; Dead is set before
        // notifying.
        if (_phase == Phase.Dead)
        {
            return;
        }
        _phase = Phase.Dead;
        Vector3 pos = transform.position;

        // Physics, colliders and renderers are shut off at once because Destroy only takes effect
        // later in the frame.
        if (_rb != null)
        {
            _rb.detectCollisions = false;
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            _rb.isKinematic = true;
        }

        foreach (var c in GetComponentsInChildren<Collider>(true))
        {
            if (c != null)
            {
                c.enabled = false;
            }
        }
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r != null)
            {
                r.enabled = false;
            }
        }

        SparkCombatFx.PlayExplosion(pos, 0.45f);

        if (_swarm != null)
        {
            _swarm.NotifyDroneDead(this);
        }

        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // Reports drones destroyed without going through Die; Die has already set Dead, so no
        // drone is reported twice.
        if (_phase != Phase.Dead && _swarm != null)
        {
            _swarm.NotifyDroneDead(this);
        }
    }
}

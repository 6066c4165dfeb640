/*
 * Gives a moving shot its impact. Each physics step it sphere-casts from its previous position to
 * its current one, and it also reacts to trigger and collision contacts; all three paths feed
 * TryHit. TryHit picks a target type by playerHullOnly, plays spark or rocket effects on the
 * resolved surface and applies damage, and the _done flag keeps one shot from landing twice.
 * Update removes the shot once it outlives life seconds.
 */
using UnityEngine;

/// <summary>
/// Quad laser / player MG round vs patrols or player ship hull.
/// Ray-sweeps along travel each FixedUpdate (QuadLaserbeam moves in Update — contacts were missed).
/// OnCollision/OnTrigger must not Destroy before ApplyDamage.
/// </summary>
public class SparkProjectileHit : MonoBehaviour
{
    public float damage = 8f;
    public float life = 4f;
    public bool playerHullOnly;
    public bool rocketHit;

    float _spawned;
    Rigidbody _rb;
    Vector3 _prevPos;
    bool _done;

    /// <summary>
    /// Slightly wider than the 1.6 trigger sphere that Awake adds when no collider exists.
    /// </summary>
    const float SweepRadius = 1.8f;

    void Awake()
    {
        _spawned = Time.time;
        Collider col = GetComponent<Collider>();
        if (col == null)
        {
            var sc = gameObject.AddComponent<SphereCollider>();
            // Any collider becomes a trigger, so the shot passes through things instead of
            // bouncing off them.
            sc.isTrigger = true;
            sc.radius = 1.6f;
            col = sc;
        }
        else
            col.isTrigger = true;
        _rb = GetComponent<Rigidbody>();
        if (_rb == null)
        {
            _rb = gameObject.AddComponent<Rigidbody>();
            _rb.useGravity = false;
            _rb.isKinematic = false;
            // An added body gets no gravity and continuous dynamic detection; an existing body
            // keeps its other settings but also gets continuous detection.
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }
        else
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Seeds the sweep start so the first FixedUpdate measures movement from the spawn point.
        _prevPos = transform.position;
    }

    void Update()
    {
        if (_done) return;
        if (Time.time - _spawned > life)
        {
            Destroy(gameObject);
            return;
        }
    }

    void FixedUpdate()
    {
        if (_done) return;
        Vector3 pos = transform.position;
        Vector3 seg = pos - _prevPos;
        float dist = seg.magnitude;
        // Moves under 0.01 units are not swept, but the previous position still advances.
        if (dist > 0.01f)
        {
            Vector3 dir = seg / dist;
            // Sweeps all layers a little past the travelled distance and ignores trigger
            // colliders; a first hit that TryHit rejects leaves the shot flying.
            if (UnityEngine.Physics.SphereCast(_prevPos, SweepRadius, dir, out RaycastHit rh,
                    dist + 0.05f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (TryHit(rh.collider, rh.point))
                {
                    _done = true;
                    Destroy(gameObject);
                    return;
                }
            }
        }
        _prevPos = pos;
    }

    Vector3 InboundDir()
    {
        // Uses velocity only above 0.1 units per second (squared 0.01), otherwise the transform's
        // forward axis.
        if (_rb != null && _rb.linearVelocity.sqrMagnitude > 0.01f)
            return _rb.linearVelocity.normalized;
        return transform.forward;
    }

    void OnTriggerEnter(Collider other)
    {
        if (_done || other == null) return;
        // Takes the point on the other collider nearest the shot's centre as the impact position.
        if (TryHit(other, other.ClosestPoint(transform.position)))
        {
            _done = true;
            Destroy(gameObject);
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        if (_done || collision == null || collision.collider == null) return;
        Vector3 hit = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
        if (TryHit(collision.collider, hit))
        {
            _done = true;
            Destroy(gameObject);
        }
    }

    /// <returns>True if shot ended (impact).</returns>
    bool TryHit(Collider other, Vector3 hitPos)
    {
        var inbound = InboundDir();
        if (playerHullOnly)
        {
            var hull = other.GetComponentInParent<SparkShipHull>();
            // Dead hulls and hulls under a SparkExhibitionMob are ignored, so the shot keeps
            // going.
            if (hull == null || hull.IsDead) return false;
            if (hull.GetComponentInParent<SparkExhibitionMob>() != null) return false;
            // Backs off 3 units against travel from the hit point before resolving the surface, so
            // the probe starts outside the hull even when the shot has flown past it.
            Vector3 origin = hitPos - inbound * 3f;
            SparkCombatFx.ResolveHullSurface(hull.transform, origin, inbound,
                out Vector3 hullImpactPos, out Vector3 hullImpactNrm);
            float hullSize = SparkCombatFx.EstimateHullSize(hull.transform);
            if (rocketHit)
                SparkCombatFx.PlayRocketHullBlast(hullImpactPos, hullImpactNrm, hullSize);
            else
                SparkCombatFx.PlayHullSparks(hullImpactPos, hullImpactNrm);
            hull.ApplyDamageAmount(damage);
            return true;
        }

        var target = other.GetComponentInParent<SparkGunSightTarget>();
        if (target == null) return false;
        // Non-hull targets use a 2-unit backoff instead of 3.
        Vector3 tBack = hitPos - inbound * 2f;
        SparkCombatFx.ResolveHullSurface(target.transform, tBack, inbound,
            out Vector3 impactPos, out Vector3 impactNrm);
        float tSize = SparkCombatFx.EstimateHullSize(target.transform);
        if (rocketHit)
            SparkCombatFx.PlayRocketHullBlast(impactPos, impactNrm, tSize);
        else
            SparkCombatFx.PlayHullSparks(impactPos, impactNrm);
        target.ApplyDamage(damage);
        // Fire is only tried on a target that survived this hit's damage.
        if (target.hp > 0f)
            SparkCombatFx.TryIgniteHullFire(target.transform, impactPos, impactNrm, target.hp, target.maxHp, rocketHit);
        return true;
    }
}

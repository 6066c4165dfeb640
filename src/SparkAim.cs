using UnityEngine;

/// <summary>
/// Spark arcade aim — shared by the front-sight beam and Aquila missiles.
///
/// • Empty space — front-sight origin + camera forward (with forward-cone floor).
/// </summary>
public static class SparkAim
{
    /// <summary>Meters in front of hull where the front sight sits along the look direction.</summary>
    const float FrontSightNearMeters = 12f;
    /// <summary>How far ahead the beam endpoint sits when staring at empty space.</summary>
    const float EmptyAimDepthUnits = 400f;
    /// <summary>Acceptable cos(angle) between camera forward and ship forward for empty-space aim.</summary>
    public const float ForwardConeDot = 0.12f;

    /// <summary>
    /// Shared scratch buffer for both camera raycasts; at most 48 hits are seen per cast, so
    /// farther colliders past that count are ignored, and calls must stay on one thread.
    /// </summary>
    static readonly RaycastHit[] Hits = new RaycastHit[48];

    public static Vector3 FrontSightWorld(Transform ship)
    {
        Vector3 look = LookDir(ship);
        Vector3 p = ship != null ? ship.position : Vector3.zero;
        // Front sight sits ahead along the camera look, not the hull nose, so it swings with the view;
        // a null ship places it relative to the world origin.
        return p + look * SparkWorldScale.MetersToUnits(FrontSightNearMeters);
    }

    /// <summary>True when world point is within allowed forward cone from ship.</summary>
    public static bool InForwardCone(Transform ship, Vector3 worldPoint)
    {
        Vector3 origin = ship != null ? ship.position : Vector3.zero;
        Vector3 toPoint = worldPoint - origin;
        // A point on top of the ship has no direction, so it is treated as outside the cone rather
        // than normalizing a near-zero vector.
        if (toPoint.sqrMagnitude < 0.0001f)
            return false;
        // ForwardConeDot of 0.12 admits points up to roughly 83 degrees off the ship's nose.
        return Vector3.Dot(toPoint.normalized, ShipFwd(ship)) >= ForwardConeDot;
    }

    /// <summary>True when the current hull lock is in the forward cone.</summary>
    public static bool LockInForwardCone(Transform ship)
    {
        Transform lockTf = LockedTarget(ship);
        return lockTf != null && InForwardCone(ship, lockTf.position);
    }

    /// <summary>Where shots converge — hull under the camera ray, else locked hull, else deep point.</summary>
    public static Vector3 AimPoint(Transform ship) => CombatAimPoint(ship);

    public static Vector3 AimPointHull(Transform ship) => CombatAimPoint(ship);

    /// <summary>Crosshair / nose / beam aim — geometry honors camera even inside a certain object.</summary>
    public static Vector3 CombatAimPoint(Transform ship)
    {
        Transform lockTf = LockedTarget(ship);
        Vector3 surface;
        Transform hit;
        // Priority order: a live hull under the camera ray wins even over the lock, then the lock
        // if it is ahead, then a deep empty-space point.
        if (TryLookHullSurface(ship, out surface, out hit))
            return surface;

        if (lockTf != null && InForwardCone(ship, lockTf.position)
            && TryAssistLockedHull(ship, lockTf, out Vector3 assist))
            return assist;

        TryResolveEmpty(ship, out _, out Vector3 empty, out _);
        return empty;
    }

    public static Vector3 AimDirFrom(Transform ship, Vector3 from) => AimDirFree(ship, from);

    public static Vector3 AimDirFree(Transform ship, Vector3 from)
    {
        Vector3 d = CombatAimPoint(ship) - from;
        // When the aim point coincides with the muzzle, fall back to the empty-space direction
        // instead of returning a zero vector.
        if (d.sqrMagnitude > 0.0001f)
            return d.normalized;
        TryResolveEmpty(ship, out _, out _, out Vector3 dir);
        return dir;
    }

    public static Vector3 AimDirHull(Transform ship, Vector3 from) => AimDirFree(ship, from);

    /// <summary>Resolve front sight + aim in one call (beam path).</summary>
    public static bool TryResolve(Transform ship, out Vector3 frontSight, out Vector3 aimPoint, out Vector3 aimDir)
    {
        frontSight = FrontSightWorld(ship);
        aimPoint = CombatAimPoint(ship);
        Vector3 d = aimPoint - frontSight;
        if (d.sqrMagnitude > 0.0001f)
        {
            aimDir = d.normalized;
            return true;
        }

        // Degenerate case overwrites frontSight too, so callers always receive a consistent origin,
        // point and direction; this path always returns true.
        return TryResolveEmpty(ship, out frontSight, out aimPoint, out aimDir);
    }

    /// <summary>Camera ray — any collider hull beats air/planet (a target can sit inside terrain).</summary>
    static bool TryLookHullSurface(Transform ship, out Vector3 surface, out Transform hitRoot)
    {
        surface = default;
        hitRoot = null;

        Vector3 look = LookDir(ship);
        Camera cam = Camera.main;
        // Without a main camera the ray starts from the front sight and follows the ship forward, since
        // LookDir falls back the same way.
        Vector3 origin = cam != null ? cam.transform.position : FrontSightWorld(ship);
        // Max march to first collider.
        const float lookMaxUnits = 1600f;

        // Triggers are skipped so sensor volumes never catch the crosshair; all layers are tested.
        int n = Physics.RaycastNonAlloc(origin, look, Hits, lookMaxUnits, ~0, QueryTriggerInteraction.Ignore);
        if (n <= 0)
            return false;

        // Closest hull along the camera ray; planet/wall beyond does not override an anchored target.
        float bestDist = float.MaxValue;
        bool have = false;
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = Hits[i];
            if (h.collider == null)
                continue;

            if (ship != null)
            {
                Transform t = h.collider.transform;
                // Skips our own hull and any parent of it, so the ray leaving from inside the ship
                // does not aim at itself.
                if (t == ship || t.IsChildOf(ship) || ship.IsChildOf(t))
                    continue;
            }

            SparkGunSightTarget hull = h.collider.GetComponentInParent<SparkGunSightTarget>();
            // Only colliders under a live SparkGunSightTarget count; terrain, walls and dead
            // wrecks are passed over rather than stopping the search.
            if (hull == null || hull.hp <= 0f)
                continue;

            // RaycastNonAlloc returns hits in no set order, so the nearest is picked by distance
            // explicitly.
            if (h.distance < bestDist)
            {
                bestDist = h.distance;
                surface = h.point;
                hitRoot = hull.transform;
                have = true;
            }
        }

        return have;
    }

    static bool TryAssistLockedHull(Transform ship, Transform lockTf, out Vector3 surface)
    {
        surface = default;
        if (lockTf == null)
            return false;

        Vector3 look = LookDir(ship);
        Camera cam = Camera.main;
        Vector3 origin = cam != null ? cam.transform.position : FrontSightWorld(ship);
        const float lookMaxUnits = 1600f;

        int n = Physics.RaycastNonAlloc(origin, look, Hits, lookMaxUnits, ~0, QueryTriggerInteraction.Ignore);
        float bestDist = float.MaxValue;
        bool have = false;
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = Hits[i];
            if (h.collider == null)
                continue;

            Transform t = h.collider.transform;
            // Only colliders belonging to the locked object are considered here; anything in front
            // of it is ignored.
            if (t != lockTf && !t.IsChildOf(lockTf))
                continue;

            if (h.distance < bestDist)
            {
                bestDist = h.distance;
                surface = h.point;
                have = true;
            }
        }

        if (have)
            return true;

        // Ray missed the target collider slightly — still ride camera at hull distance.
        var tgt = lockTf.GetComponent<SparkTargetable>();
        Vector3 aim = tgt != null ? tgt.AimWorld : lockTf.position;
        // Projects the target onto the camera ray, e.g. a target 100 ahead and 5 sideways gives a
        // point 100 along the look.
        float dist = Vector3.Dot(aim - origin, look);
        // A target beside or behind the camera projects near zero or negative, so straight-line
        // distance keeps the point ahead.
        if (dist < 1f)
            dist = Vector3.Distance(origin, aim);

        Vector3 along = origin + look * dist;
        SparkCombatFx.ResolveHullSurface(lockTf, along, look, out surface, out _);
        // Always succeeds once a lock exists, so a slight miss still snaps to the locked hull.
        return true;
    }

    static bool TryResolveEmpty(Transform ship, out Vector3 frontSight, out Vector3 aimPoint, out Vector3 aimDir)
    {
        Vector3 look = LookDir(ship);
        Vector3 forward = ShipFwd(ship);
        frontSight = FrontSightWorld(ship);

        aimDir = look;
        // Looking outside the forward cone clamps the empty aim to the ship's nose instead of
        // shooting sideways or backward.
        if (Vector3.Dot(aimDir, forward) < ForwardConeDot)
            aimDir = forward;

        aimPoint = frontSight + aimDir * EmptyAimDepthUnits;
        return true;
    }

    /// <summary>Current hostile lock that is active, alive and not part of the ship.</summary>
    public static Transform LockedTarget(Transform ship)
    {
        SparkTargetable m = SparkTargetLock.Current;
        if (m == null || !m.gameObject.activeInHierarchy)
            return null;
        if (ship != null)
        {
            Transform mt = m.transform;
            // A lock on our own ship, a child of it, or one of its parents is discarded.
            if (mt == ship || mt.IsChildOf(ship) || ship.IsChildOf(mt))
                return null;
        }

        if (m.IsDestroyed || !m.CountsAsHostile)
            return null;

        return m.transform;
    }

    static Vector3 LookDir(Transform ship)
    {
        Camera cam = Camera.main;
        if (cam != null && cam.transform.forward.sqrMagnitude > 0.0001f)
            return cam.transform.forward.normalized;

        return ShipFwd(ship);
    }

    static Vector3 ShipFwd(Transform ship)
    {
        if (ship != null && ship.forward.sqrMagnitude > 0.0001f)
            return ship.forward.normalized;
        return Vector3.forward;
    }
}

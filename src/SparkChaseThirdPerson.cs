/*
 * Places its own camera behind a bound ship whenever Tick or Snap runs, keeping the boom out of
 * level geometry. SetChaseActive gates the work, and turning it off clears all smoothing so the
 * next Tick jumps straight to its targets. Each Tick eases a follow rotation, sets a pivot just
 * above the hull and a wanted spot behind it, shortens the boom with ResolveBoom and
 * PullOutIfOverlapping, then aims above the ship along the hull's up.
 */
using UnityEngine;

/// <summary>Pilot third-person chase camera.</summary>
public class SparkChaseThirdPerson : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance; OverlapBlocked examines at most 48 overlaps per query.
    /// </summary>
    static readonly Collider[] IndustryOverlapBuf = new Collider[48];

    Transform _ship;
    public float cameraDistance = 70f;
    public float shoulderHeightFactor = 0.15f;
    public float frameLookAboveFactor = 0.42f;
    public float cameraRadius = 3.5f;
    public float collisionPadding = 3.5f;
    public float minBoom = 18f;
    public float dampInto = 0.06f;
    public float dampFrom = 0.28f;
    public float followRotSmooth = 0.12f;
    public float lookSmooth = 0.1f;
    public LayerMask collisionMask = ~0;

    /// <summary>
    /// Each smoothed value has a ready flag; while the flag is false the next Tick copies the
    /// target instead of easing toward it.
    /// </summary>
    Quaternion _followRot = Quaternion.identity;
    bool _followRotReady;
    float _boomLen;
    float _boomVel;
    bool _boomReady;
    Quaternion _lookRot = Quaternion.identity;
    bool _lookReady;
    bool _active;

    public bool IsReady => true;

    public bool IsActive => _active;

    public static SparkChaseThirdPerson Ensure(Camera unityCam, Transform shipRoot)
    {
        if (unityCam == null) return null;
        var cam = unityCam.GetComponent<SparkChaseThirdPerson>();
        if (cam == null)
            cam = unityCam.gameObject.AddComponent<SparkChaseThirdPerson>();
        cam.Bind(shipRoot);
        return cam;
    }

    public void Bind(Transform shipRoot) => _ship = shipRoot;

    public void SetDistance(float distance)
    {
        SetDistance(distance, false);
    }

    public void SetDistance(float distance, bool snapBoom)
    {
        // SetDistance(500, true) stores 400; with snapBoom a change above 0.01 makes the next Tick
        // jump the boom instead of easing it.
        float clamped = Mathf.Clamp(distance, 8f, 400f);
        if (snapBoom && Mathf.Abs(clamped - cameraDistance) > 0.01f)
        {
            _boomReady = false;
            _boomVel = 0f;
        }
        cameraDistance = clamped;
    }

    public void SetChaseActive(bool active)
    {
        _active = active;
        if (!active)
        {
            _boomReady = false;
            _followRotReady = false;
            _lookReady = false;
            _boomVel = 0f;
        }
    }

    public void Snap(Transform shipRoot, Quaternion pilotLookLocal)
    {
        Tick(shipRoot, pilotLookLocal, true);
    }

    public void Tick(Transform shipRoot, Quaternion pilotLookLocal, bool snap)
    {
        Bind(shipRoot);
        if (!_active || _ship == null) return;

        // After its first call this returns at once, so calling it every frame costs only a flag
        // check.
        SparkChaseEnvironmentHits.EnsureStationSolidHull();

        Quaternion shipRot = _ship.rotation;
        Quaternion cameraPoseRot = shipRot * pilotLookLocal;

        // Follow center slightly up the hull's current up (not world up).
        if (snap || !_followRotReady)
        {
            _followRot = cameraPoseRot;
            _followRotReady = true;
        }
        else
        {
            // Frame-rate independent easing: with dt 0.016 and smooth 0.12, rotT = 1 - exp(-0.133)
            // ≈ 0.125 of the remaining angle.
            float rotT = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.01f, followRotSmooth));
            _followRot = Quaternion.Slerp(_followRot, cameraPoseRot, rotT);
        }

        // With defaults: distance 70, wantShoulder 10.5, pivotUp capped at 4, lookAbove 29.4.
        float distance = Mathf.Max(8f, cameraDistance);
        float wantShoulder = distance * Mathf.Clamp(shoulderHeightFactor, 0.05f, 0.35f);
        float pivotUp = Mathf.Min(wantShoulder, 4f);
        float lookAbove = distance * Mathf.Clamp(frameLookAboveFactor, 0.15f, 0.70f);

        Vector3 hullUp = _followRot * Vector3.up;
        Vector3 pivot = _ship.position + hullUp * pivotUp;

        // want is offset from the ship, not the pivot, so the default boom is sqrt(70² + 6.5²) ≈
        // 70.3.
        Vector3 want = _ship.position +
                       _followRot * (Vector3.back * distance + Vector3.up * wantShoulder);
        Vector3 toWant = want - pivot;
        float boomWant = toWant.magnitude;
        if (boomWant < 0.01f) return;

        Vector3 dir = toWant / boomWant;
        float minB = Mathf.Min(minBoom, boomWant);

        float boomHit = ResolveBoom(pivot, want);
        if (snap || !_boomReady)
        {
            _boomLen = boomHit;
            _boomVel = 0f;
            _boomReady = true;
        }
        else if (boomHit < _boomLen - 1e-3f)
        {
            // Shortening uses the quicker dampInto and is capped at boomHit so the camera does not
            // linger inside geometry; lengthening eases out with dampFrom.
            float dampT = Mathf.Max(0.01f, dampInto);
            _boomLen = Mathf.SmoothDamp(_boomLen, boomHit, ref _boomVel, dampT);
            if (_boomLen > boomHit) _boomLen = boomHit;
        }
        else
        {
            float easeT = Mathf.Max(0.01f, dampFrom);
            _boomLen = Mathf.SmoothDamp(_boomLen, boomHit, ref _boomVel, easeT);
        }
        // Always respect geometry: SmoothDamp can lag behind the resolved boom.
        _boomLen = Mathf.Clamp(_boomLen, minB, boomWant);

        Vector3 desiredPos = pivot + dir * _boomLen;
        // Projecting the pulled-out point back onto dir keeps _boomLen matched to the position
        // actually used, so the next frame damps from there.
        desiredPos = PullOutIfOverlapping(desiredPos, pivot, dir, minB, boomWant);
        float along = Vector3.Dot(desiredPos - pivot, dir);
        _boomLen = Mathf.Clamp(along, minB, boomWant);
        desiredPos = pivot + dir * _boomLen;

        Vector3 toLook = _ship.position + hullUp * lookAbove - desiredPos;
        if (toLook.sqrMagnitude < 1e-4f) toLook = _followRot * Vector3.forward;
        Quaternion desiredRot = Quaternion.LookRotation(toLook.normalized, hullUp);

        if (snap || !_lookReady)
        {
            _lookRot = desiredRot;
            _lookReady = true;
        }
        else
        {
            float lookT = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.01f, lookSmooth));
            _lookRot = Quaternion.Slerp(_lookRot, desiredRot, lookT);
        }

        transform.SetPositionAndRotation(desiredPos, _lookRot);
    }

    // Nearest cast hit, inset by padding. Boom may stop early at any blocker.
    float ResolveBoom(Vector3 pivot, Vector3 want)
    {
        Vector3 toWant = want - pivot;
        float wantLen = toWant.magnitude;
        if (wantLen < 0.01f) return wantLen;
        Vector3 dir = toWant / wantLen;

        // maxB is the shortest boom returned here: with defaults r + pad = 7, below minBoom 18, so
        // maxB = 18 unless the wanted boom is shorter.
        float r = Mathf.Max(0.25f, cameraRadius);
        float pad = Mathf.Max(0.5f, collisionPadding);
        float maxB = Mathf.Min(Mathf.Max(r + pad, minBoom), wantLen);

        Vector3 originShiftOut = pivot;
        // Casts start pushOut behind the pivot, against dir, so a surface at the pivot still
        // registers; startAlong becomes -pushOut.
        float pushOut = Mathf.Max(0.5f, r);
        originShiftOut -= dir * pushOut;
        float startAlong = Vector3.Dot(originShiftOut - pivot, dir);
        float castBudget = Mathf.Max(0.01f, wantLen - startAlong + pushOut);

        float boom = wantLen;
        // The finally block restores the global backface setting even if a cast throws.
        bool prevBack = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            RaycastHit[] centerHits = Physics.RaycastAll(
                originShiftOut,
                dir,
                castBudget + pad,
                collisionMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < centerHits.Length; i++)
            {
                if (!IsCastObstacle(centerHits[i].collider)) continue;
                // With r and pad 3.5, a hit at distance 40 gives a candidate boom of -3.5 + 40 -
                // 3.5 = 33.
                float candidate = startAlong + centerHits[i].distance - pad;
                if (candidate < boom) boom = candidate;
            }

            RaycastHit[] hits = Physics.SphereCastAll(
                originShiftOut, r, dir, castBudget, collisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                if (!IsCastObstacle(hits[i].collider)) continue;
                float candidate = startAlong + hits[i].distance - pad;
                if (candidate < boom) boom = candidate;
            }
        }
        finally
        {
            Physics.queriesHitBackfaces = prevBack;
        }

        // Then up to 24 steps of max(1, 0.75r) shorten the boom while a sphere at its end overlaps
        // a solid collider.
        boom = Mathf.Clamp(boom, maxB, wantLen);
        int guard = 0;
        while (boom > maxB + 0.01f && guard++ < 24 && OverlapBlocked(pivot + dir * boom, r))
            boom = Mathf.Max(maxB, boom - Mathf.Max(1f, r * 0.75f));
        return boom;
    }

    Vector3 PullOutIfOverlapping(Vector3 pos, Vector3 boomOrigin, Vector3 dir, float minB, float wantDist)
    {
        float r = Mathf.Max(0.25f, cameraRadius);
        if (!OverlapBlocked(pos, r)) return pos;
        float along = Vector3.Dot(pos - boomOrigin, dir);
        int guard = 0;
        while (along > minB + 0.01f && guard++ < 24 && OverlapBlocked(boomOrigin + dir * along, r))
            along = Mathf.Max(minB, along - Mathf.Max(1f, r * 0.75f));
        return boomOrigin + dir * Mathf.Clamp(along, minB, wantDist);
    }

    bool OverlapBlocked(Vector3 point, float radius)
    {
        // Same mask as ResolveBoom.
        int n = Physics.OverlapSphereNonAlloc(
            point, radius, IndustryOverlapBuf, collisionMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (IsSolidObstacle(IndustryOverlapBuf[i])) return true;
        return false;
    }

    bool IsCastObstacle(Collider col)
    {
        if (col == null || col.isTrigger) return false;
        if (IsOwn(col)) return false;
        if (SparkChaseEnvironmentHits.IsIgnoredCameraObstacle(col)) return false;
        return true;
    }

    bool IsSolidObstacle(Collider col)
    {
        if (col == null || col.isTrigger) return false;
        if (IsOwn(col)) return false;
        if (SparkChaseEnvironmentHits.IsIgnoredCameraObstacle(col)) return false;
        return true;
    }

    // Colliders on the followed ship itself never block the boom.
    bool IsOwn(Collider col)
    {
        if (_ship == null || col == null) return false;
        Transform t = col.transform;
        return t == _ship || t.IsChildOf(_ship);
    }
}

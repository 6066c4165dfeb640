using UnityEngine;

/// <summary>
/// Range-based lock / beam half-angle. Near (or no lock): very wide ±38°.
/// Far (max lock distance): ±3.5°.
/// </summary>
public static class SparkRadar
{
    public const float NearMeters = 40f;
    /// <summary>Max lock distance on scope.</summary>
    public const float FarMeters = 80000f;
    public const float HalfAngleNearDeg = 38f;
    public const float HalfAngleFarDeg = 3.5f;

    public static float HalfAngleDeg(float rangeMeters)
    {
        // Ranges from 0 to 40 m give the full 38°; at 80000 m and beyond the angle is 3.5°.
        float r = Mathf.Max(0f, rangeMeters);
        float t = Mathf.InverseLerp(NearMeters, FarMeters, r);
        // SmoothStep eases both ends. The middle range of 40020 m gives about 20.75°.
        t = Mathf.SmoothStep(0f, 1f, t);
        return Mathf.Lerp(HalfAngleNearDeg, HalfAngleFarDeg, t);
    }

    /// <summary>Minimum dot(sightDir, shipForward) to be "in the radar beam".</summary>
    public static float MinDot(float rangeMeters)
    {
        // At 38° the minimum dot is about 0.788; at 3.5° it is about 0.998.
        return Mathf.Cos(HalfAngleDeg(rangeMeters) * Mathf.Deg2Rad);
    }

    /// <summary>Approx. full width of beam at range.</summary>
    public static float CrossRangeMeters(float rangeMeters)
    {
        float ha = HalfAngleDeg(rangeMeters) * Mathf.Deg2Rad;
        // At 1000 m the half angle is about 38°, so the width is about 2·1000·tan38° ≈ 1560 m.
        return 2f * Mathf.Max(0f, rangeMeters) * Mathf.Tan(ha);
    }

    public static bool InBeam(Transform ship, Vector3 worldPoint)
    {
        if (ship == null) return false;
        Vector3 to = worldPoint - ship.position;
        float d = to.magnitude;
        // A point at the ship's own position has no direction, so it counts as inside the beam.
        if (d < 0.01f) return true;
        // Converts to meters first, because the angle table is in meters, not world units.
        float rangeM = SparkWorldScale.UnitsToMeters(d);
        float dot = Vector3.Dot(to / d, ship.forward);
        return dot >= MinDot(rangeM);
    }

    public static bool InBeamToLock(Transform ship)
    {
        Transform lk = SparkAim.LockedTarget(ship);
        return lk != null && InBeam(ship, lk.position);
    }
}

/*
 * Turns a GameObject into a sensor and weapons target: it tidies its display name and guesses its
 * kind and faction from the object name, then gives the aim point, box corners, world bounds and
 * hull readings. EnsureDefaults runs from Awake and again from Ensure, so defaults are applied
 * whichever way the component arrives. The aim point and corners share one cached box, built in
 * this object's local space from child meshes (skipping fire, soot and particle objects) or else
 * from colliders. Hull readings come from a SparkGunSightTarget on this object first, then from a
 * SparkShipHull here or on a parent.
 */
using System;
using UnityEngine;

/// <summary>
/// Marks a dumpable domain as a sensor/weapons target.
/// </summary>
public class SparkTargetable : MonoBehaviour
{
    public string displayName;
    public SparkTargetKind kind = SparkTargetKind.Unknown;

    /// <summary>Transform origin in world space.</summary>
    public Vector3 WorldPosition => transform.position;

    /// <summary>True when the locked target died mid-lock.</summary>
    public bool IsDestroyed
    {
        get
        {
            // Only a SparkGunSightTarget counts here; a target whose hull comes from SparkShipHull
            // never reports destroyed.
            var gs = GetComponent<SparkGunSightTarget>();
            return gs != null && gs.hp <= 0f;
        }
    }

    // ── IFF ───────────────────────────────────────────────────────
    public SparkTargetFaction faction = SparkTargetFaction.Enemy;

    /// <summary>
    /// Counts-as-hostile for lock filtering and combat rings, independent
    /// of SparkIff.EnableIff: only Enemy faction (or AllHostile debug mode)
    /// qualifies as a legitimate lock target.
    /// </summary>
    public bool CountsAsHostile => SparkIff.AllHostile || faction == SparkTargetFaction.Enemy;

    // ── aim/lock point on mesh AABB (not pivot) ───────────────────
    private Bounds _localBounds;
    private bool _localBoundsReady;

    /// <summary>World-space point where the gun sight should aim/lock.</summary>
    public Vector3 AimWorld
    {
        get
        {
            // Uses the centre of the cached, shrunk box rather than the pivot; with no mesh or
            // collider it falls back to the pivot.
            if (TryGetLocalBounds(out var lb))
                return transform.TransformPoint(lb.center);
            return transform.position;
        }
    }

    public static SparkTargetable Ensure(Component host)
    {
        if (host == null) return null;
        return Ensure(host.gameObject);
    }

    /// <summary>
    /// Returns the existing component if there is one, else adds it; either way the defaults are
    /// applied again, so callers get a normalized target.
    /// </summary>
    public static SparkTargetable Ensure(GameObject go)
    {
        if (go == null) return null;
        var t = go.GetComponent<SparkTargetable>();
        if (t == null) t = go.AddComponent<SparkTargetable>();
        t.EnsureDefaults();
        return t;
    }

    void Awake() => EnsureDefaults();

    private void EnsureDefaults()
    {
        // A display name that still starts with "Spark_" is replaced by the cleaned object name
        // rather than kept. For example, an object named "Spark_GunSight_AllyDrone" with no
        // display name becomes "AllyDrone", kind Ship (from "Drone") and faction Ally.
        if (string.IsNullOrEmpty(displayName) || LooksLikeInternalName(displayName))
            displayName = CleanDisplayName(gameObject.name);
        else
            displayName = CleanDisplayName(displayName);

        if (kind == SparkTargetKind.Unknown)
            kind = InferKind(gameObject.name);

        // Faction is derived from the object name only while it is the default Enemy, so an Ally or
        // Neutral set in the inspector or by a spawner is kept.
        if (faction == SparkTargetFaction.Enemy)
            faction = InferFaction(gameObject.name);
    }

    private static SparkTargetFaction InferFaction(string name)
    {
        if (string.IsNullOrEmpty(name)) return SparkTargetFaction.Enemy;
        // Matching is by case-insensitive substring, and Ally/Friend is tested before Neutral, so
        // "NeutralAllyPost" becomes Ally and any name containing those letters matches.
        if (name.IndexOf("Ally", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Friend", StringComparison.OrdinalIgnoreCase) >= 0) return SparkTargetFaction.Ally;
        if (name.IndexOf("Neutral", StringComparison.OrdinalIgnoreCase) >= 0) return SparkTargetFaction.Neutral;
        return SparkTargetFaction.Enemy;
    }

    /// <summary>HUD / dump-safe display (strips Spark_ noise from legacy names).</summary>
    public string DisplayLabel => CleanDisplayName(string.IsNullOrEmpty(displayName) ? gameObject.name : displayName);

    public static string CleanDisplayName(string raw)
    {
        // Only one prefix is removed, and the longer prefixes are tested first, so
        // "Spark_GunSight_X" gives "X" rather than "GunSight_X". Null and empty are returned
        // unchanged.
        if (string.IsNullOrEmpty(raw)) return raw;
        if (raw.StartsWith("Spark_ScaleRef_", StringComparison.Ordinal))
            return raw.Substring("Spark_ScaleRef_".Length);
        if (raw.StartsWith("Spark_GunSight_", StringComparison.Ordinal))
            return raw.Substring("Spark_GunSight_".Length);
        if (raw.StartsWith("Spark_", StringComparison.Ordinal))
            return raw.Substring("Spark_".Length);
        return raw;
    }

    private static bool LooksLikeInternalName(string name) =>
        name.StartsWith("Spark_", StringComparison.Ordinal);

    /// <summary>Local-space AABB on mesh bounds (lock + crosshair), falling back to colliders.</summary>
    public bool TryGetLocalBounds(out Bounds localBounds)
    {
        // The box is cached only after a successful build and is reused from then on; a failed
        // build rescans the children on every call.
        if (_localBoundsReady)
        {
            localBounds = _localBounds;
            return true;
        }

        localBounds = default;
        bool hasMesh = false;

        // Inactive children are included because of the true argument.
        foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf == null || mf.sharedMesh == null) continue;
            if (IsFxNoiseTransform(mf.transform)) continue;
            var mb = mf.sharedMesh.bounds;
            var tf = mf.transform;
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the eight values cover every
            // corner; for example, i = 5 gives (+x, −y, +z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = mb.center + new Vector3(
                    (i & 1) == 0 ? -mb.extents.x : mb.extents.x,
                    (i & 2) == 0 ? -mb.extents.y : mb.extents.y,
                    (i & 4) == 0 ? -mb.extents.z : mb.extents.z);
                // Each corner goes from the mesh's own space through world space into this
                // transform's space, so the box stays aligned to this object and turns with it.
                Vector3 local = transform.InverseTransformPoint(tf.TransformPoint(c));
                if (!hasMesh)
                {
                    localBounds = new Bounds(local, Vector3.zero);
                    hasMesh = true;
                }
                else
                    localBounds.Encapsulate(local);
            }
        }

        if (!hasMesh)
        {
            // Fallback only: collider bounds are already world-aligned boxes, so their corners are
            // mapped back into local space, which can make the box larger than the mesh when the
            // object is rotated.
            foreach (var col in GetComponentsInChildren<Collider>(true))
            {
                if (col == null) continue;
                var wb = col.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 wc = wb.center + new Vector3(
                        (i & 1) == 0 ? -wb.extents.x : wb.extents.x,
                        (i & 2) == 0 ? -wb.extents.y : wb.extents.y,
                        (i & 4) == 0 ? -wb.extents.z : wb.extents.z);
                    Vector3 local = transform.InverseTransformPoint(wc);
                    if (!hasMesh)
                    {
                        localBounds = new Bounds(local, Vector3.zero);
                        hasMesh = true;
                    }
                    else
                        localBounds.Encapsulate(local);
                }
            }
        }

        if (!hasMesh) return false;

        // Shrink the extents by 10 % so the crosshair doesn't flip the
        // moment the camera centre drifts a pixel off the mesh edge.
        // Center stays the same — only the half-size shrinks.
        localBounds.extents *= 0.90f;

        _localBounds = localBounds;
        _localBoundsReady = true;
        return true;
    }

    public void GetObbWorldCorners(Vector3[] corners)
    {
        // An array that is null or shorter than eight is left untouched with no error.
        if (corners == null || corners.Length < 8) return;
        if (!TryGetLocalBounds(out var lb))
        {
            // With no bounds, all eight corners collapse onto the pivot, so callers still get
            // valid points.
            for (int i = 0; i < 8; i++) corners[i] = transform.position;
            return;
        }
        Vector3 c = lb.center;
        Vector3 e = lb.extents;
        // The corner order follows the same bit layout as the bounds build, and each corner is
        // mapped to world space, giving a box that turns with the object.
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = c + new Vector3(
                (i & 1) == 0 ? -e.x : e.x,
                (i & 2) == 0 ? -e.y : e.y,
                (i & 4) == 0 ? -e.z : e.z);
            corners[i] = transform.TransformPoint(p);
        }
    }

    /// <summary>
    /// Unlike the local box, this one is rebuilt on every call, aligned to world axes and not
    /// shrunk.
    /// </summary>
    public bool TryGetWorldBounds(out Bounds bounds)
    {
        bounds = default;
        var renderers = GetComponentsInChildren<Renderer>(true);
        bool has = false;
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            // Disabled renderers, particle renderers and FX-named objects are left out of the
            // union.
            if (r == null || !r.enabled) continue;
            if (r is ParticleSystemRenderer) continue;
            if (IsFxNoiseTransform(r.transform)) continue;
            if (!has)
            {
                bounds = r.bounds;
                has = true;
            }
            else
                bounds.Encapsulate(r.bounds);
        }

        // Colliders are used only when no renderer qualified.
        if (has) return true;

        foreach (var col in GetComponentsInChildren<Collider>(true))
        {
            if (col == null || !col.enabled) continue;
            if (IsFxNoiseTransform(col.transform)) continue;
            if (!has)
            {
                bounds = col.bounds;
                has = true;
            }
            else
                bounds.Encapsulate(col.bounds);
        }

        return has;
    }

    /// <summary>Fire/soot/particle FX must not steal renderer-union lock bounds.</summary>
    private static bool IsFxNoiseTransform(Transform t)
    {
        // Walks up to the scene root, past this target's own transform, so a target placed under
        // an FX-named parent has all of its parts treated as noise.
        for (; t != null; t = t.parent)
        {
            string n = t.name;
            if (n.StartsWith("HullFire", StringComparison.Ordinal)
                || n.StartsWith("HullSoot", StringComparison.Ordinal)
                || n.StartsWith("Spark_HullFire", StringComparison.Ordinal)
                || n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // Any object that carries a ParticleSystem also counts as noise, whatever its name.
            if (t.GetComponent<ParticleSystem>() != null) return true;
        }
        return false;
    }

    private static SparkTargetKind InferKind(string name)
    {
        if (string.IsNullOrEmpty(name)) return SparkTargetKind.Unknown;

        // The station's main hull is named "UscCapital" without a Station
        // prefix, so catch the bare hull name too. Ship is inferred from
        // name hints; anything else stays Unknown.
        if (name.IndexOf("Station", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("UscCapital", StringComparison.OrdinalIgnoreCase) >= 0)
            return SparkTargetKind.Station;
        // Order matters: a name such as "StationDrone" becomes Station because that test runs
        // first.
        if (name.IndexOf("Asteroid", StringComparison.OrdinalIgnoreCase) >= 0) return SparkTargetKind.Asteroid;
        if (name.IndexOf("Loot", StringComparison.OrdinalIgnoreCase) >= 0) return SparkTargetKind.Loot;
        // The "Spark_ScaleRef_" prefix check is case-sensitive, unlike the substring hints.
        if (name.StartsWith("Spark_ScaleRef_", StringComparison.Ordinal)
            || name.IndexOf("Aquila", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Ship", StringComparison.OrdinalIgnoreCase) >= 0)
            return SparkTargetKind.Ship;

        return SparkTargetKind.Unknown;
    }

    public bool TryGetHull(out float current, out float max)
    {
        // The gun-sight component takes priority over any ship hull, and its maximum is floored at
        // 0.0001 so HullFrac never divides by zero.
        var gs = GetComponent<SparkGunSightTarget>();
        if (gs != null)
        {
            current = gs.hp;
            max = Mathf.Max(0.0001f, gs.maxHp);
            return true;
        }

        var hull = GetComponent<SparkShipHull>();
        // Looks on this object first, then up the parents; the maximum always comes from
        // SparkCombatCanon.PlayerMaxHp, not from the hull.
        if (hull == null) hull = GetComponentInParent<SparkShipHull>();
        if (hull != null)
        {
            current = hull.Hp;
            max = SparkCombatCanon.PlayerMaxHp;
            return true;
        }

        current = 0f;
        max = 0f;
        return false;
    }

    public float HullFrac
    {
        get
        {
            // Returns −1 when there is no hull source; otherwise the fraction is clamped to 0–1.
            // For example, hp 30 of 120 gives 0.25, and overheal gives 1.
            if (!TryGetHull(out var hp, out var max)) return -1f;
            return Mathf.Clamp01(hp / max);
        }
    }
}

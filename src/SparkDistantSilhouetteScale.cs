using System;
using UnityEngine;

/// <summary>
/// Makes distant hulls read larger to the eye (up to <see cref="SMax"/>x),
/// easing in between <see cref="DNearMeters"/> and <see cref="DFarMeters"/>
/// from the main camera. Close range stays true scale.
///
/// Hit detection compensation: the uniform world scale multiplies the
/// hull's box / capsule / sphere colliders too, so those sizes, and their
/// centres' offsets from the hull root, are compensated by 1/s on the same
/// frame - bolts keep registering against the physical hull at its true size
/// and place.
///
/// Attach via <see cref="Ensure"/> (code-built targets, after the prefab
/// does its own scaling) or directly in the inspector on a scene hull
/// prefab (it then owns its own scale - order it after any prefab-side
/// scaler).
/// </summary>
[DefaultExecutionOrder(55)]
public class SparkDistantSilhouetteScale : MonoBehaviour
{
    /// <summary>
    /// At full boost the hull draws 1.1x and its colliders shrink to 1/1.1, about 0.909 of their
    /// captured size, so the physical hit volume stays the same.
    /// </summary>
    public const float SMax = 1.1f;
    // Distance (camera to ship centre, metres) where/beyond which the boost
    // is full; between the two it's a smooth ease. Close combat range stays
    // true scale.
    public const float DNearMeters = 150f;
    public const float DFarMeters = 800f;

    /// <summary>
    /// Scale and collider sizes are snapshotted once, at boost 1, and every later frame scales from
    /// this snapshot rather than from the current values, so the boost never compounds.
    /// </summary>
    Vector3 _baseLocalScale = Vector3.one;
    float _appliedS = 1f;
    bool _hasBase;
    BoxSnap[] _boxes = Array.Empty<BoxSnap>();
    CapsuleSnap[] _capsules = Array.Empty<CapsuleSnap>();
    SphereSnap[] _spheres = Array.Empty<SphereSnap>();

    struct BoxSnap { public BoxCollider Col; public Vector3 Size; public Vector3 Centre; }
    struct CapsuleSnap { public CapsuleCollider Col; public float Radius; public float Height; public Vector3 Centre; }
    struct SphereSnap { public SphereCollider Col; public float Radius; public Vector3 Centre; }

    /// <summary>Adds the component to a target root unless it sits under a
    /// shuttle or a small-hull yard. Idempotent.</summary>
    public static SparkDistantSilhouetteScale Ensure(GameObject go)
    {
        if (go == null) return null;
        // Shuttles and small-hull yard pieces are skipped. For them this returns null, so callers
        // must handle null even for a non-null object.
        if (go.GetComponentInParent<ShuttleFlightController>() != null) return null;
        if (go.GetComponentInParent<SparkSmallHullYard>() != null) return null;
        var existing = go.GetComponent<SparkDistantSilhouetteScale>();
        if (existing != null) return existing;
        return go.AddComponent<SparkDistantSilhouetteScale>();
    }

    /// <summary>Catch-all for every active targetable hull in the scene.
    /// Shuttles and small-hull yard pieces stay untouched (see Ensure).</summary>
    public static void EnsureAllExternalHulls()
    {
        var all = UnityEngine.Object.FindObjectsByType<SparkTargetable>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == null) continue;
            Ensure(all[i].gameObject);
        }
    }

    void Awake()
    {
        CaptureBase();
    }

    void OnDisable()
    {
        // Puts the true scale and collider sizes back so a disabled hull is not left boosted. This
        // is skipped if no snapshot was ever taken.
        if (!_hasBase) return;
        transform.localScale = _baseLocalScale;
        ApplyColliderCompensation(1f);
        _appliedS = 1f;
    }

    void LateUpdate()
    {
        // Takes the snapshot here if Awake never did.
        if (!_hasBase) CaptureBase();
        var cam = Camera.main;
        if (cam == null) return;

        float d = SparkWorldScale.DistanceMeters(cam.transform.position, transform.position);
        // Example: at d = 475 m, t = 0.5, eased = 0.5 and s = 1.05. At 150 m or less s is 1, and
        // at 800 m or more s is 1.1.
        float t = Mathf.Clamp01(Mathf.InverseLerp(DNearMeters, DFarMeters, d));
        // Smoothstep ease so the boost blooms in instead of popping at a
        // hard threshold.
        float eased = t * t * (3f - 2f * t);
        float s = Mathf.Lerp(1f, SMax, eased);
        // Skips rewriting the transform and every collider when the boost has not changed, which
        // is the case for all hulls inside 150 m or beyond 800 m.
        if (Mathf.Abs(s - _appliedS) < 1e-6f) return;

        transform.localScale = _baseLocalScale * s;
        // Must run in the same frame as the scale change. Base*s times size/s leaves the
        // world-space collider exactly at its true size.
        ApplyColliderCompensation(s);
        _appliedS = s;
    }

    void CaptureBase()
    {
        _baseLocalScale = transform.localScale;
        // A near-zero axis would make the boosted scale degenerate, so it falls back to unit
        // scale.
        if (_baseLocalScale.x < 1e-4f || _baseLocalScale.y < 1e-4f ||
            _baseLocalScale.z < 1e-4f)
            _baseLocalScale = Vector3.one;
        CacheColliders();
        _hasBase = true;
        // The snapshot is taken as true scale, so the applied boost starts at 1.
        _appliedS = 1f;
    }

    void CacheColliders()
    {
        // Inactive children are included so that colliders enabled later are also compensated.
        var boxes = GetComponentsInChildren<BoxCollider>(true);
        _boxes = new BoxSnap[boxes.Length];
        for (int i = 0; i < boxes.Length; i++)
        {
            _boxes[i].Col = boxes[i];
            _boxes[i].Size = boxes[i] != null ? boxes[i].size : Vector3.one;
            if (boxes[i] != null) _boxes[i].Centre = boxes[i].center;
        }

        var caps = GetComponentsInChildren<CapsuleCollider>(true);
        _capsules = new CapsuleSnap[caps.Length];
        for (int i = 0; i < caps.Length; i++)
        {
            _capsules[i].Col = caps[i];
            if (caps[i] != null)
            {
                _capsules[i].Radius = caps[i].radius;
                _capsules[i].Height = caps[i].height;
                _capsules[i].Centre = caps[i].center;
            }
        }

        var spheres = GetComponentsInChildren<SphereCollider>(true);
        _spheres = new SphereSnap[spheres.Length];
        for (int i = 0; i < spheres.Length; i++)
        {
            _spheres[i].Col = spheres[i];
            _spheres[i].Radius = spheres[i] != null ? spheres[i].radius : 0.5f;
            if (spheres[i] != null) _spheres[i].Centre = spheres[i].center;
        }
    }

    // The centre that keeps the collider at its true place while the root is drawn s times larger:
    // its offset in the root's own space is pulled in by 1/s.
    Vector3 CompensatedCentre(Transform col, Vector3 centre, float inv)
    {
        Vector3 root = transform.InverseTransformPoint(col.TransformPoint(centre));
        return col.InverseTransformPoint(transform.TransformPoint(root * inv));
    }

    void ApplyColliderCompensation(float s)
    {
        // The clamp keeps the reciprocal finite if s were ever near zero.
        float inv = 1f / Mathf.Max(1e-4f, s);
        for (int i = 0; i < _boxes.Length; i++)
        {
            var c = _boxes[i].Col;
            if (c == null) continue;
            c.size = _boxes[i].Size * inv;
            c.center = CompensatedCentre(c.transform, _boxes[i].Centre, inv);
        }
        for (int i = 0; i < _capsules.Length; i++)
        {
            var c = _capsules[i].Col;
            if (c == null) continue;
            c.radius = _capsules[i].Radius * inv;
            c.height = _capsules[i].Height * inv;
            c.center = CompensatedCentre(c.transform, _capsules[i].Centre, inv);
        }
        for (int i = 0; i < _spheres.Length; i++)
        {
            var c = _spheres[i].Col;
            if (c == null) continue;
            c.radius = _spheres[i].Radius * inv;
            c.center = CompensatedCentre(c.transform, _spheres[i].Centre, inv);
        }
    }
}

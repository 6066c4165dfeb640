/*
 * Two MonoBehaviours play a ship-death effect on a timeline measured from the Time.time captured
 * in Begin. SparkDeathPlasmaCloudDriver grows its own object and a light, holds them, then
 * dissolves them. It stops child particle emission at BallLiveSec and destroys itself at EndSec.
 * SparkAquilaDeathFxRunner fires one-shot effects at fixed times, each guarded by a bool flag,
 * then rolls the ship into a bank and drifts it away from the main camera while shrinking it.
 * Ships judged giant get a physics-free hull, a timed chain of interior blasts placed along
 * renderer centres, and a bank and drift schedule pushed back past the last blast.
 */
using System.Collections.Generic;
using UnityEngine;

public class SparkDeathPlasmaCloudDriver : MonoBehaviour
{
    public const float SwallowSec = 1.1f;
    public const float ExpandSec = 2.2f;
    /// <summary>
    /// Times are in seconds after Begin: growth ends at ExpandSec, emission stops and the dissolve
    /// starts at BallLiveSec, and the object is destroyed at EndSec.
    /// </summary>
    public const float BallLiveSec = 5f;
    public const float RevealSec = 5.2f;
    public const float DissolveEndSec = 8.8f;
    public const float DebrisBurnSec = 7f;
    public const float EndSec = 8.8f;

    private Light _light;
    private float _peakIntensity;
    private float _peakScale;
    private float _t0;
    private bool _stoppedEmit;

    public void Begin(Light light, float peakIntensity, float peakScale)
    {
        _light = light;
        // Floors keep the effect visible; for example a requested peakScale of 1 becomes 2.
        _peakIntensity = Mathf.Max(10f, peakIntensity);
        _peakScale = Mathf.Max(2f, peakScale);
        _t0 = Time.time;
        // Applying t = 0 at once sets the start pose (35% of peak scale, 55% of peak intensity)
        // before the first Update runs.
        Apply(0f);
    }

    private void Update()
    {
        float t = Time.time - _t0;
        // The flag makes this run once; StopEmitting lets particles already alive finish, and the
        // true argument also reaches inactive children.
        if (!_stoppedEmit && t >= BallLiveSec)
        {
            _stoppedEmit = true;
            ParticleSystem[] ps = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i] != null)
                    ps[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        Apply(t);
        // EndSec equals DissolveEndSec, so the object is removed on the frame the light's
        // intensity reaches zero.
        if (t >= EndSec)
            Destroy(gameObject);
    }

    private void Apply(float t)
    {
        float scale;
        float intensityMul;
        if (t < ExpandSec)
        {
            // At t = 1.1 this gives u = 0.5, eased = 0.5, scale = 0.675 × peak and intensity
            // multiplier 0.775.
            float u = t / Mathf.Max(0.01f, ExpandSec);
            float eased = Mathf.SmoothStep(0f, 1f, u);
            scale = Mathf.Lerp(_peakScale * 0.35f, _peakScale, eased);
            intensityMul = Mathf.Lerp(0.55f, 1f, eased);
        }
        else if (t < BallLiveSec)
        {
            scale = _peakScale;
            intensityMul = 1f;
        }
        else
        {
            // The dissolve lasts 3.8 s; SmoothStep clamps u above 1, so late frames hold the end
            // values. Scale only reaches 1 + 0.15 × 0.35 = 1.0525 × peak while the intensity
            // multiplier falls to 0.
            float sec = DissolveEndSec - BallLiveSec;
            float u = (t - BallLiveSec) / Mathf.Max(0.01f, sec);
            float eased = Mathf.SmoothStep(0f, 1f, u);
            scale = Mathf.Lerp(_peakScale, _peakScale * 1.15f, eased * 0.35f);
            intensityMul = Mathf.Lerp(1f, 0f, eased);
        }

        transform.localScale = Vector3.one * scale;
        if (_light != null)
        {
            _light.intensity = _peakIntensity * intensityMul;
            // The colour follows the same multiplier, so the light reddens toward orange as it
            // fades.
            _light.color = Color.Lerp(
                new Color(1f, 0.55f, 0.2f, 1f),
                new Color(1f, 0.85f, 0.55f, 1f),
                intensityMul);
        }
    }
}

public class SparkAquilaDeathFxRunner : MonoBehaviour
{
    /// <summary>
    /// A scheduled interior blast: its time after Begin, its offset from the ship in the ship's
    /// local space, and its blast size in meters.
    /// </summary>
    struct InteriorShot
    {
        public float At;
        public Vector3 Local;
        public float Meters;
    }

    /// <summary>
    /// These times drive standard ships; for giants the bank and drift times come from _bankAt,
    /// _bankSecRun and _driftAt, which Begin may move later.
    /// </summary>
    private const float FlashAt = 0.02f;
    private const float BlastAt = 1.05f;
    private const float BankAt = 1.35f;
    private const float BankSec = 1.8f;
    private const float SecondBlastAt = 3.3f;
    private const float DriftAt = 3.7f;
    /// <summary>
    /// With the 22 m divisor in StepDrift, full shrink and one full _spinDeg turn are reached after
    /// about 7 s (22 / 3.142857).
    /// </summary>
    private const float DriftMetersPerSec = 3.142857f;

    private Transform _ship;
    private float _t0;
    private float _hullSize;
    private Vector3 _origin;
    private Vector3 _away;
    private Vector3 _baseScale;
    private Quaternion _flatRot;
    private Quaternion _heeled;
    private const float GiantHullMeters = 280f;
    private const float AquilaLengthMeters = 1200f;
    /// <summary>
    /// Interior blasts start 2.6 s after Begin, then one follows every 0.95 s.
    /// </summary>
    private const float DominoStepSec = 0.95f;
    private const float DominoStart = 2.6f;
    private const float OpenFireAt = 0.35f;
    private const float OpenBreachAt = 1.15f;
    private bool _didFlash;
    private bool _didBlast;
    private bool _didBank;
    private bool _didSecond;
    private bool _didDrift;
    private bool _running;
    private bool _giant;
    private InteriorShot[] _interior;
    private int _interiorCursor;
    private float _bankAt;
    private float _bankSecRun;
    private float _driftAt;
    private float _spinDeg;
    private float _rollDeg;
    private bool _didOpenFire;
    private bool _didOpenBlast;
    private Vector3 _openPos;
    private Vector3 _openNormal;
    private Vector3[] _firePos;
    private Vector3[] _fireNormal;

    public void Begin(Transform aquila)
    {
        _ship = aquila;
        _t0 = Time.time;
        _hullSize = SparkCombatFx.EstimateHullSize(aquila);
        _origin = aquila.position;
        _openPos = aquila.position;
        _openNormal = aquila.up;
        _baseScale = aquila.localScale;
        _flatRot = aquila.rotation;
        float hullMeters = SparkCombatFx.ResolveHullLengthMeters(aquila);
        // A hull longer than 280 m, or any ancestor whose name contains "Aquila", selects the
        // giant path.
        _giant = hullMeters > GiantHullMeters || NameHasAquila(aquila);
        _bankAt = BankAt;
        _bankSecRun = BankSec;
        _driftAt = DriftAt;
        _spinDeg = 24f;
        _rollDeg = Random.Range(48f, 70f);
        if (_giant)
        {
            // Unparenting with world pose kept can change localScale, so the base scale is read
            // again after freezing.
            FreezeHull(aquila);
            _baseScale = aquila.localScale;
            _interior = BuildInterior(aquila, hullMeters);
            if (_interior != null && _interior.Length > 0)
            {
                // With 10 shots the last one fires at 2.6 + 9 × 0.95 = 11.15 s, so the bank starts
                // at 12.05 s, runs 6 s, and the drift starts at 18.5 s.
                _bankAt = _interior[_interior.Length - 1].At + 0.9f;
                _bankSecRun = 6f;
                _driftAt = _bankAt + _bankSecRun + 0.45f;
                _spinDeg = 6f;
                _rollDeg = Random.Range(12f, 20f);
            }
        }
        _running = true;
    }

    private void Update()
    {
        if (!_running)
            return;
        float t = Time.time - _t0;

        // Each event is gated by a flag, so it fires once even if a frame lands well past its
        // time.
        if (!_didFlash && t >= FlashAt)
        {
            _didFlash = true;
            if (_ship != null)
            {
                if (_giant)
                    SparkCombatFx.PlayGiantDeathRing(_openPos);
                else
                    SparkCombatFx.PlayDeathWhiteFlash(_ship.position, _hullSize);
            }
        }

        // Fire points are filled by BuildInterior during Begin; this loop plays each one once.
        if (_giant && !_didOpenFire && t >= OpenFireAt && _ship != null)
        {
            _didOpenFire = true;
            if (_firePos != null)
            {
                for (int f = 0; f < _firePos.Length; f++)
                    SparkCombatFx.PlayGiantHullFire(_ship, _firePos[f], _fireNormal[f]);
            }
        }
        if (_giant && !_didOpenBlast && t >= OpenBreachAt && _ship != null)
        {
            _didOpenBlast = true;
            SparkCombatFx.PlayGiantDeathBreach(_openPos, _openNormal);
        }

        // Giants get the interior blast chain in place of the first and second cinematic blasts.
        if (_giant)
            FireInterior(t);
        else if (!_didBlast && t >= BlastAt)
        {
            _didBlast = true;
            if (_ship != null)
            {
                _origin = _ship.position;
                SparkCombatFx.PlayDeathCinematicBlast(_origin, _ship);
            }
        }

        // Until the bank starts, a giant hull is pinned every frame to the pose captured in Begin.
        if (_giant && !_didBank && _ship != null)
        {
            _ship.position = _origin;
            _ship.rotation = _flatRot;
            _ship.localScale = _baseScale;
        }

        if (!_didBank && t >= _bankAt && _ship != null)
        {
            _didBank = true;
            BeginBank();
        }

        if (_didBank && !_didDrift && _ship != null)
        {
            // For a standard ship at t = 2.25: (2.25 − 1.35) / 1.8 = 0.5. The 0.2 floor guards
            // against a zero duration.
            float u = Mathf.Clamp01((t - _bankAt) / Mathf.Max(0.2f, _bankSecRun));
            StepBank(u);
        }

        if (!_giant && !_didSecond && t >= SecondBlastAt)
        {
            _didSecond = true;
            if (_ship != null)
                SparkCombatFx.PlayDeathCinematicBlast(_origin, _ship);
        }

        // Once the drift starts, StepBank stops running and StepDrift takes over the pose.
        if (!_didDrift && t >= _driftAt && _ship != null)
        {
            _didDrift = true;
            BeginDrift();
        }

        if (_didDrift && _ship != null)
            StepDrift(t - _driftAt);

        // If the ship is destroyed elsewhere, this is the runner's exit: it stops and removes its
        // own object.
        if (_ship == null)
        {
            _running = false;
            Destroy(gameObject);
        }
    }

    void FireInterior(float t)
    {
        if (_interior == null || _ship == null)
            return;
        // Shots are built in ascending At order, so the cursor can fire several overdue shots in
        // one frame without skipping any.
        while (_interiorCursor < _interior.Length && t >= _interior[_interiorCursor].At)
        {
            InteriorShot shot = _interior[_interiorCursor];
            _interiorCursor++;
            // Storing the offset in local space keeps blasts attached to the hull as it moves,
            // rotates or scales.
            Vector3 world = _ship.position + _ship.TransformVector(shot.Local);
            SparkCombatFx.PlayDeathCinematicBlast(world, shot.Meters);
        }
    }

    InteriorShot[] BuildInterior(Transform ship, float hullMeters)
    {
        float span = MeshSpanMeters(ship);
        if (span < 40f)
            span = Mathf.Max(hullMeters, 40f);
        if (NameHasAquila(ship) && span > 700f)
            span = Mathf.Max(span, AquilaLengthMeters);

        Vector3[] hull = CollectHullPoints(ship);
        // With 8 or more hull points, count is round(span / 90) clamped to 8–16; a 1200 m span
        // gives 13. With 4–7 points the clamp gives 8, and the next check lowers it to the point
        // count.
        int count = hull != null && hull.Length >= 4
            ? Mathf.Clamp(hull.Length < 8 ? hull.Length : Mathf.RoundToInt(span / 90f), 8, 16)
            : Mathf.Clamp(Mathf.RoundToInt(span / 90f), 8, 16);
        if (hull != null && hull.Length >= 4 && count > hull.Length)
            count = hull.Length;
        InteriorShot[] shots = new InteriorShot[count];
        Vector3 axis = ship.forward.sqrMagnitude > 0.01f ? ship.forward.normalized : Vector3.forward;
        // A coin flip sets whether the chain runs along the sorted points or in reverse.
        bool forward = Random.value < 0.5f;
        int fireCount = Mathf.Min(4, count);
        _firePos = new Vector3[fireCount];
        _fireNormal = new Vector3[fireCount];
        int fireIndex = 0;
        for (int i = 0; i < count; i++)
        {
            Vector3 pos;
            if (hull != null && hull.Length >= 4)
            {
                // Each shot samples the middle of its slice; with count 8 and 100 points, i = 0
                // gives t = 0.0625 and index round(6.1875) = 6.
                float t = (i + 0.5f) / count;
                if (!forward)
                    t = 1f - t;
                int idx = Mathf.Clamp(Mathf.RoundToInt(t * (hull.Length - 1)), 0, hull.Length - 1);
                pos = hull[idx];
            }
            else
            {
                // Without hull points, shots zigzag along the forward axis over 92% of the span
                // and alternate sides by 20% of the half-length.
                Vector3 side = Vector3.Cross(axis, Vector3.up);
                if (side.sqrMagnitude < 0.01f)
                    side = Vector3.right;
                side.Normalize();
                float along = SparkWorldScale.MetersToUnits(span) * 0.46f;
                float u = (i + 0.5f) / count;
                pos = ship.position + axis * ((u - 0.5f) * 2f * along) + side * (along * 0.2f * (i % 2 == 0 ? 1f : -1f));
            }
            // Removing the axial component leaves a radial direction out from the hull axis;
            // points near the axis fall back to ship.up.
            Vector3 outward = pos - ship.position;
            outward -= axis * Vector3.Dot(outward, axis);
            if (outward.sqrMagnitude < 1f)
                outward = ship.up;
            outward = outward.normalized;
            shots[i].Local = ship.InverseTransformVector(pos - ship.position);
            shots[i].Meters = Random.Range(200f, GiantHullMeters);
            shots[i].At = DominoStart + i * DominoStepSec;
            // The shot one third along the chain becomes the spot for the opening ring and breach.
            if (i == count / 3)
            {
                _openPos = pos;
                _openNormal = outward;
            }
            // Every (count / fireCount)-th shot becomes a fire point, up to four; with count 13
            // these are shots 0, 3, 6 and 9.
            if (fireIndex < fireCount && (i % Mathf.Max(1, count / fireCount)) == 0)
            {
                _firePos[fireIndex] = pos;
                _fireNormal[fireIndex] = outward;
                fireIndex++;
            }
        }
        // The arrays shrink to the filled length, so Update's fire loop reads only assigned
        // entries.
        if (fireIndex < fireCount)
        {
            Vector3[] trimmedPos = new Vector3[fireIndex];
            Vector3[] trimmedNormal = new Vector3[fireIndex];
            for (int f = 0; f < fireIndex; f++)
            {
                trimmedPos[f] = _firePos[f];
                trimmedNormal[f] = _fireNormal[f];
            }
            _firePos = trimmedPos;
            _fireNormal = trimmedNormal;
        }
        return shots;
    }

    static Vector3[] CollectHullPoints(Transform ship)
    {
        if (ship == null)
            return null;
        // Particle and trail renderers are skipped here and below, so only mesh-like parts count.
        Renderer[] renderers = ship.GetComponentsInChildren<Renderer>(true);
        float maxExtent = 0f;
        int valid = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (r == null || r is ParticleSystemRenderer || r is TrailRenderer)
                continue;
            Vector3 size = r.bounds.size;
            float ext = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            if (ext > maxExtent)
                maxExtent = ext;
            valid++;
        }
        if (valid < 4 || maxExtent < 0.01f)
            return null;
        List<Vector3> filtered = new List<Vector3>(valid);
        // Renderers larger than 35% of the biggest extent are dropped, so large pieces do not
        // dominate. If fewer than 4 survive, a second pass allows up to 62%.
        for (int pass = 0; pass < 2 && filtered.Count < 4; pass++)
        {
            filtered.Clear();
            float take = pass == 0 ? maxExtent * 0.35f : maxExtent * 0.62f;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer)
                    continue;
                Vector3 size = r.bounds.size;
                float ext = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (ext > take)
                    continue;
                filtered.Add(r.bounds.center);
            }
        }
        if (filtered.Count < 4)
            return null;
        Vector3 axis = ship.forward.sqrMagnitude > 0.01f ? ship.forward.normalized : Vector3.forward;
        Vector3 origin = ship.position;
        // Sorting by projection on the forward axis orders points from one end of the hull to the
        // other, which BuildInterior relies on.
        filtered.Sort(delegate(Vector3 a, Vector3 b)
        {
            float ta = Vector3.Dot(a - origin, axis);
            float tb = Vector3.Dot(b - origin, axis);
            return ta.CompareTo(tb);
        });
        // The list is thinned by stride to about 240 points; with 500 points the stride is 2, and
        // indices 0, 2, …, 478 are kept.
        int cap = Mathf.Min(filtered.Count, 240);
        int stride = Mathf.Max(1, filtered.Count / cap);
        Vector3[] pts = new Vector3[Mathf.Min(cap, (filtered.Count + stride - 1) / stride)];
        int p = 0;
        for (int i = 0; i < filtered.Count && p < pts.Length; i += stride)
            pts[p++] = filtered[i];
        // If the stride leaves fewer points than the array holds, the result is copied into an
        // exact-length array.
        if (p < pts.Length)
        {
            Vector3[] trimmed = new Vector3[p];
            for (int i = 0; i < p; i++)
                trimmed[i] = pts[i];
            return trimmed;
        }
        return pts;
    }

    static float MeshSpanMeters(Transform ship)
    {
        if (ship == null)
            return 0f;
        Vector3 axis = ship.forward.sqrMagnitude > 0.01f ? ship.forward.normalized : Vector3.forward;
        float min = float.MaxValue;
        float max = float.MinValue;
        bool any = false;
        Renderer[] renderers = ship.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (r == null || r is ParticleSystemRenderer || r is TrailRenderer)
                continue;
            Vector3 e = r.bounds.extents;
            float prj = Vector3.Dot(r.bounds.center - ship.position, axis);
            // This is the half-length of the renderer's world bounds box along the axis; min and
            // max then span the whole ship along forward.
            float ext = Mathf.Abs(e.x * axis.x) + Mathf.Abs(e.y * axis.y) + Mathf.Abs(e.z * axis.z);
            if (prj - ext < min)
                min = prj - ext;
            if (prj + ext > max)
                max = prj + ext;
            any = true;
        }
        if (!any || max <= min)
            return 0f;
        return SparkWorldScale.UnitsToMeters(max - min);
    }

    static void FreezeHull(Transform ship)
    {
        // The hull is detached with its world pose kept. Its rigidbodies are stilled, made
        // kinematic and then destroyed, so physics no longer moves it.
        ship.SetParent(null, true);
        Rigidbody[] bodies = ship.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < bodies.Length; i++)
        {
            if (bodies[i] == null)
                continue;
            bodies[i].interpolation = RigidbodyInterpolation.None;
            bodies[i].linearVelocity = Vector3.zero;
            bodies[i].angularVelocity = Vector3.zero;
            bodies[i].isKinematic = true;
            Destroy(bodies[i]);
        }
    }

    static bool NameHasAquila(Transform ship)
    {
        // Walks up the ancestors, matching the name without regard to case.
        for (Transform t = ship; t != null; t = t.parent)
        {
            if (t.name.IndexOf("Aquila", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    void BeginBank()
    {
        // The current pose is re-captured here; for giants it equals the pinned pose.
        _origin = _ship.position;
        _ship.SetParent(null, true);

        Rigidbody[] bodies = _ship.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < bodies.Length; i++)
        {
            if (bodies[i] == null)
                continue;
            bodies[i].interpolation = RigidbodyInterpolation.None;
            bodies[i].linearVelocity = Vector3.zero;
            bodies[i].angularVelocity = Vector3.zero;
            bodies[i].isKinematic = true;
            Destroy(bodies[i]);
        }

        _baseScale = _ship.localScale;
        _flatRot = _ship.rotation;
        // The roll gets a random sign and turns about the ship's own forward axis.
        float roll = _rollDeg * (Random.value < 0.5f ? -1f : 1f);
        _heeled = Quaternion.AngleAxis(roll, _ship.forward) * _flatRot;
        _away = DriftAway(_origin);

        SparkCombatFx.PlayDeathHullSmoke(_ship);
    }

    void StepBank(float u)
    {
        // Position and scale are held fixed, and only the rotation eases toward the heeled pose.
        _ship.position = _origin;
        _ship.localScale = _baseScale;
        float k = Mathf.SmoothStep(0f, 1f, u);
        _ship.rotation = Quaternion.Slerp(_flatRot, _heeled, k);
    }

    void BeginDrift()
    {
        // The spin builds on whatever rotation the bank reached, so the drift continues without a
        // jump.
        _heeled = _ship.rotation;
        SparkShipBreakup.LeaveLootAt(_ship, _origin);
    }

    void StepDrift(float elapsed)
    {
        // At 3.5 s elapsed this gives 11 m, u = 0.5, half of _spinDeg and scale 0.975 × base. The
        // spin keeps growing past u = 1, while the shrink stops at 0.9.
        float metersTraveled = DriftMetersPerSec * Mathf.Max(0f, elapsed);
        float u = metersTraveled / 22f;
        _ship.position = _origin + _away * SparkWorldScale.MetersToUnits(metersTraveled);
        _ship.rotation = Quaternion.AngleAxis(u * _spinDeg, _away) * _heeled;
        float shrink = Mathf.Clamp01(u);
        _ship.localScale = _baseScale * Mathf.Lerp(1f, 0.9f, shrink * shrink);
    }

    static Vector3 DriftAway(Vector3 origin)
    {
        // Points from the camera toward the ship, with the vertical part cut to 15% and a slight
        // upward lift. Without a camera, or when too close, it falls back to world forward.
        Vector3 away = Vector3.forward;
        Camera cam = Camera.main;
        if (cam != null)
            away = origin - cam.transform.position;
        away.y *= 0.15f;
        if (away.sqrMagnitude < 1f)
            away = Vector3.forward;
        away.Normalize();
        return (away + Vector3.up * 0.08f).normalized;
    }
}

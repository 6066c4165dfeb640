/*
 * Each detonation raises a static strike count and maps it to a hull tier: Light, Medium, Heavy,
 * then Dead. It then spawns a driver object that flies a salvo of capsules along arcs from the
 * target to the ship. When the flight ends, the driver passes the tier to the ship's hull, plays
 * an explosion, and destroys the missiles, their materials and itself.
 */
using UnityEngine;

public static class SparkAtomRetaliation
{
    private const float MissileFlight = 2.4f;
    private const int SalvoCount = 4;

    /// <summary>Ordered strikes against the dummy hull: light → medium → heavy → dead.</summary>
    private static int _strikesOnTestTarget;

    /// <summary>
    /// Runs before the first scene loads, so the count restarts at 0 each play session; Reset does
    /// the same on demand.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetSession()
    {
        _strikesOnTestTarget = 0;
    }

    public static void Reset()
    {
        _strikesOnTestTarget = 0;
    }

    /// <param name="target">Current atom mega-test dummy ship (unit side).</param>
    public static void OnAtomDetonated(Transform ship, Transform target)
    {
        if (ship == null) return;

        // Only calls with a ship count. The first strike maps to Light, and the fourth and every
        // later one map to Dead.
        _strikesOnTestTarget++;
        int strike = _strikesOnTestTarget;

        SparkHullTier tier;
        if (strike <= 1) tier = SparkHullTier.Light;
        else if (strike == 2) tier = SparkHullTier.Medium;
        else if (strike == 3) tier = SparkHullTier.Heavy;
        else tier = SparkHullTier.Dead;

        // With no target, the salvo starts 400 units ahead of the ship.
        Vector3 from = target != null ? target.position : ship.position + ship.forward * 400f;
        var go = new GameObject("Spark_AtomRetaliation");
        var driver = go.AddComponent<SparkAtomRetaliationDriver>();
        driver.Boot(ship, from, SalvoCount, MissileFlight, tier);
    }
}

public class SparkAtomRetaliationDriver : MonoBehaviour
{
    private readonly Transform[] _missiles = new Transform[8];
    private Transform _ship;
    private Vector3 _from;
    private int _count;
    private float _flight;
    private SparkHullTier _tier;
    private float _t0;
    private bool _applied;

    public void Boot(Transform ship, Vector3 from, int count, float flight, SparkHullTier tier)
    {
        _ship = ship;
        _from = from;
        // The count is clamped between 1 and the 8 array slots, and the flight lasts at least 0.8
        // s.
        _count = Mathf.Clamp(count, 1, _missiles.Length);
        _flight = Mathf.Max(0.8f, flight);
        _tier = tier;
        _t0 = Time.time;

        for (int i = 0; i < _count; i++)
        {
            var m = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            m.name = "RetaliationMissile_" + i;
            Destroy(m.GetComponent<Collider>());
            // This scattered spawn point shows only until the first Update moves the missile onto
            // its arc.
            m.transform.position = from + Random.insideUnitSphere * 18f + Vector3.up * (12f + i * 3f);
            m.transform.localScale = new Vector3(0.35f, 0.9f, 0.35f);
            var r = m.GetComponent<Renderer>();
            if (r != null)
            {
                var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Shader.Find("Sprites/Default"));
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(1f, 0.35f, 0.12f, 1f));
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(1f, 0.35f, 0.12f, 1f));
                r.sharedMaterial = mat;
            }

            _missiles[i] = m.transform;
        }
    }

    private void Update()
    {
        float p = Mathf.Clamp01((Time.time - _t0) / _flight);
        // The arc's end follows the ship every frame, falling back to the origin point if the ship
        // is gone.
        Vector3 target = _ship != null ? _ship.position : _from;

        for (int i = 0; i < _count; i++)
        {
            var m = _missiles[i];
            if (m == null) continue;
            // Missile i leads by i × 0.04, so at p = 0.5 missile 3 is at 0.62. Later missiles
            // reach the ship early and wait there.
            float stagger = Mathf.Clamp01(p + i * 0.04f);
            Vector3 start = _from + Vector3.up * (8f + i * 2f);
            Vector3 mid = Vector3.Lerp(start, target, 0.5f) + Vector3.up * 40f;
            // Quadratic Bézier through a control point raised 40 above the midpoint; at 0.5 the
            // position is 0.25 start + 0.5 mid + 0.25 target.
            Vector3 pos = (1f - stagger) * (1f - stagger) * start
                + 2f * (1f - stagger) * stagger * mid
                + stagger * stagger * target;
            m.position = pos;
            Vector3 dir = target - m.position;
            // The rotation is skipped within 0.1 units of the target, where LookRotation would get
            // a near-zero direction.
            if (dir.sqrMagnitude > 0.01f)
                m.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        }

        // _applied makes the impact run exactly once, on the first frame the flight completes.
        if (!_applied && p >= 1f)
        {
            _applied = true;
            var hull = SparkShipHull.Ensure(_ship);
            if (hull != null) hull.SetTierAtLeast(_tier);
            if (_ship != null) SparkCombatFx.PlayExplosion(_ship.position, 0.7f);
            for (int i = 0; i < _count; i++)
            {
                if (_missiles[i] == null) continue;
                // Each missile's material was made for it, so it goes with the missile.
                var r = _missiles[i].GetComponent<Renderer>();
                if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
                Destroy(_missiles[i].gameObject);
            }
            Destroy(gameObject);
        }
    }
}

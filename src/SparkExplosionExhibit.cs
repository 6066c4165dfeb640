/*
 * Places a row of explosion prefabs beyond the station named by StationName and restarts them on a
 * fixed timer. Ensure either reuses a matching exhibit or calls Rebuild, which clears the children
 * and runs Build. Build picks a point past the station's far side and above it, lays one slot per
 * prefab along a sideways lane, and caches each slot's particle systems. Update then calls Replay
 * for every cached slot whose time has come, and Replay reapplies its settings before clearing and
 * replaying. Ensure also removes any SparkFireExhibit first.
 */
using UnityEngine;

/// <summary>
/// SPARK TEMP — cinematic explosions FREE spawn + loop continuously.
///
/// Prefabs are spawned once, re-cleared and re-played every <see cref="ReplaySec"/>
/// seconds from a single MonoBehaviour Update (no per-slot coroutines) so they
/// play forever until the exhibit is rebuilt or destroyed.
/// Sim speed is reduced for slower, readable footage.
/// </summary>
[DefaultExecutionOrder(49)]
public class SparkExplosionExhibit : MonoBehaviour
{
    /// <summary>
    /// Name of the root GameObject; DestroyExhibit also finds a root by this name when it carries
    /// no component.
    /// </summary>
    public const string RootName = "Spark_ExplosionExhibit_TEMP";
    const string StationName = "P_Station UNC Ptolemy";
    /// <summary>
    /// Compared in Ensure with the instance's _layoutVersion; raising it makes an existing exhibit
    /// rebuild instead of being reused.
    /// </summary>
    const int LayoutVersion = 3;
    const float ClearPastStationMeters = 450f;
    const float ClearAboveDeckMeters = 180f;
    /// <summary>Gap between explosion slots that sit behind the station.</summary>
    const float LaneGapMeters = 300f;

    /// <summary>Loop period: seconds between full burst replays per slot.</summary>
    const float ReplaySec = 10f;
    /// <summary>Stagger between consecutive slot restarts so tiles don't pop together.</summary>
    const float StaggerSec = 0.75f;
    /// <summary>
    /// Uniform local scale for each instantiated prefab; Replay sets scalingMode to Hierarchy so
    /// the particles follow it.
    /// </summary>
    const float FxScale = 32f;
    const float SimSpeed = 0.4f;

    /// <summary>
    /// One slot per entry; Build sizes the row width and both arrays from Prefabs.Length, so seven
    /// paths give seven slots.
    /// </summary>
    static readonly string[] Prefabs = new[]
    {
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion 1.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion 2.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion 3.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion FREE 1 Variant.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion FREE 2 Variant.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion FREE 3 Variant.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion FREE 4 Variant.prefab",
    };

    /// <summary>
    /// Starts at -1, so a new component never matches LayoutVersion until Rebuild has run.
    /// </summary>
    int _layoutVersion = -1;

    /// <summary>
    /// Per slot, every ParticleSystem under the instantiated prefab, inactive ones included; an
    /// entry stays null when the prefab was not loaded.
    /// </summary>
    ParticleSystem[][] _slots;
    /// <summary>
    /// Time.time of each slot's next replay, indexed like _slots.
    /// </summary>
    float[] _nextReplay;

    /// <summary>
    /// Returns early only when the first instance found has the current layout version and at least
    /// one child per prefab; otherwise that instance is rebuilt in place.
    /// </summary>
    public static void Ensure()
    {
        SparkFireExhibit.DestroyExhibit();
        var ex = Object.FindAnyObjectByType<SparkExplosionExhibit>();
        if (ex != null)
        {
            if (ex._layoutVersion == LayoutVersion
                && ex.transform.childCount >= Prefabs.Length)
                return;
            ex.Rebuild();
            return;
        }
        var go = new GameObject(RootName);
        go.AddComponent<SparkExplosionExhibit>().Rebuild();
    }

    public static void DestroyExhibit()
    {
        // Includes inactive objects so disabled copies are removed too; DestroyImmediate is used
        // outside play mode, where Destroy may not be called.
        var existing = Object.FindObjectsByType<SparkExplosionExhibit>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < existing.Length; i++)
        {
            if (existing[i] == null) continue;
            if (Application.isPlaying) Destroy(existing[i].gameObject);
            else DestroyImmediate(existing[i].gameObject);
        }

        // Catches an active root that has the exhibit's name but no SparkExplosionExhibit
        // component.
        var byName = GameObject.Find(RootName);
        if (byName != null)
        {
            if (Application.isPlaying) Destroy(byName);
            else DestroyImmediate(byName);
        }
    }

    void Rebuild()
    {
        // Walks children from last to first so indices stay valid when DestroyImmediate removes a
        // child at once.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i);
            if (Application.isPlaying) Destroy(child.gameObject);
            else DestroyImmediate(child.gameObject);
        }
        Build();
        _layoutVersion = LayoutVersion;
    }

    void Build()
    {
        var station = ResolveStation();
        // Without the station, the row is placed relative to a fixed point 200 units up, facing
        // Vector3.back.
        Vector3 center = station != null ? station.position : new Vector3(0f, 200f, 0f);
        Vector3 away = station != null ? station.forward.normalized : Vector3.back;
        if (away.sqrMagnitude < 0.01f) away = Vector3.back;
        // The lane runs sideways to away on the horizontal plane: away (0,0,-1) gives Cross(up,
        // away) = (-1,0,0). A vertical away gives a zero vector, so Vector3.right is used.
        Vector3 lane = Vector3.Cross(Vector3.up, away).normalized;
        if (lane.sqrMagnitude < 0.01f) lane = Vector3.right;
        Vector3 stackUp = Vector3.up;

        float farMeters = 590f;
        float clearAbove = ClearAboveDeckMeters;
        // With mesh bounds, the row sits past the hull's half-extent along away and rises by 15%
        // of its vertical half-extent; an up extent of 400 m gives 60 + 180 = 240 m.
        if (station != null && SparkHullFit.TryMeshWorldBounds(station, out var sb))
        {
            center = sb.center;
            float awayExtUnits = ExtentAlong(sb, away);
            float upExtUnits = ExtentAlong(sb, stackUp);
            farMeters = SparkWorldScale.UnitsToMeters(awayExtUnits)
                      + ClearPastStationMeters + 140f;
            clearAbove = SparkWorldScale.UnitsToMeters(upExtUnits) * 0.15f
                        + ClearAboveDeckMeters;
        }

        var origin = center
                   + away * SparkWorldScale.MetersToUnits(farMeters)
                   + stackUp * SparkWorldScale.MetersToUnits(clearAbove);

        // Centers the row on origin: for seven prefabs, -(6) * 0.5 * 300 = -900 m, so slots sit at
        // -900, -600, ... , +900 m along the lane.
        float rowStartMeters = -(Prefabs.Length - 1) * 0.5f * LaneGapMeters;
        _slots = new ParticleSystem[Prefabs.Length][];
        _nextReplay = new float[Prefabs.Length];
        float now = Time.time;

        for (int i = 0; i < Prefabs.Length; i++)
        {
            var pos = origin + lane * SparkWorldScale.MetersToUnits(
                          rowStartMeters + i * LaneGapMeters);
            var slot = new GameObject((i + 1).ToString());
            slot.transform.SetParent(transform, false);
            slot.transform.position = pos;

            // The collider and targetable are added before the prefab loads, so a slot without a
            // prefab still exists and counts toward Ensure's child check.
            var col = slot.AddComponent<BoxCollider>();
            col.size = new Vector3(18f, 18f, 18f);

            var targetable = SparkTargetable.Ensure(slot);
            targetable.displayName   = (i + 1).ToString();
            targetable.faction       = SparkTargetFaction.Neutral;
            targetable.kind          = SparkTargetKind.Unknown;

            var asset = LoadAsset(Prefabs[i]);
            // A slot without a prefab keeps a null _slots entry, which Update skips.
            if (asset == null) continue;

            var fx = Object.Instantiate(asset, slot.transform);
            fx.transform.localPosition = Vector3.zero;
            fx.transform.localRotation = Quaternion.identity;
            fx.transform.localScale     = Vector3.one * FxScale;
            // Layer 0 is Unity's Default layer; the whole prefab hierarchy is moved onto it.
            SetLayerRecursively(fx.transform, 0);
            MuteImpulse(fx);
            TintSmokeWhitish(fx);

            // Cache; Update drives the loop.
            _slots[i] = fx.GetComponentsInChildren<ParticleSystem>(true);
            Replay(_slots[i]);
            // The first play has just happened; later ones are staggered, so slot 0 repeats at +10
            // s and slot 6 at +14.5 s.
            _nextReplay[i] = now + ReplaySec + i * StaggerSec;
        }
    }

    /// <summary>
    /// Each slot is rescheduled from the current time, so the StaggerSec offsets between slots
    /// persist and drift only by frame timing.
    /// </summary>
    void Update()
    {
        if (_slots == null || _nextReplay == null) return;
        float now = Time.time;
        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i] == null) continue;
            if (now >= _nextReplay[i])
            {
                Replay(_slots[i]);
                _nextReplay[i] = now + ReplaySec;
            }
        }
    }

    // ------------------------------------------------------- replay helpers
    static readonly System.Collections.Generic.Dictionary<ParticleSystem, float> _smokeRates =
        new System.Collections.Generic.Dictionary<ParticleSystem, float>();

    /// <summary>The smoke system's own rate, read before its first quarter is applied.</summary>
    static float SmokeBaseRate(ParticleSystem ps)
    {
        // Keyed by system instance, and Build creates new instances, so the prefab's rate is read
        // on the first Replay after each Build.
        if (!_smokeRates.TryGetValue(ps, out float rate))
            _smokeRates[ps] = rate = ps.emission.rateOverTimeMultiplier;
        return rate;
    }

    /// <summary>
    /// Settings are written on every call, not once in Build, which is why the smoke rate must come
    /// from the cache; Update's timer supplies the repetition.
    /// </summary>
    static void Replay(ParticleSystem[] systems)
    {
        if (systems == null) return;
        for (int k = 0; k < systems.Length; k++)
        {
            var ps = systems[k];
            if (ps == null) continue;
            var main = ps.main;
            main.loop             = false;   // controlled re-Play, not controlled loop
            main.playOnAwake      = true;
            main.simulationSpeed  = SimSpeed;
            // Hierarchy scaling lets the parent's FxScale enlarge the particles as well as the
            // emitter.
            main.scalingMode      = ParticleSystemScalingMode.Hierarchy;
            // Any system whose GameObject name contains "smoke", in any letter case, emits at a
            // quarter rate and starts two seconds after each replay.
            if (ps.gameObject.name.IndexOf("Smoke", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var emission = ps.emission;
                // These settings are applied again on every replay. The rate is taken from the
                // prefab once, so repeating the quarter never compounds.
                emission.rateOverTimeMultiplier = SmokeBaseRate(ps) * 0.25f;
                main.startDelay = 2f;
            }

            // Applied to every system, not only smoke ones.
            WhitishSmokeTail(ps);
            // Clearing first removes particles still alive from the previous burst before the
            // restart.
            ps.Clear(true);
            ps.Play(true);
        }
    }

    /// <summary>Lifetime color: bright flash → whitish grey (no pure black soot).</summary>
    static void WhitishSmokeTail(ParticleSystem ps)
    {
        // Replaces the prefab's color-over-lifetime: white until 38% of life, blue-grey at 62%,
        // and a last key with components above 1; alpha holds at 1 until 55% and ends at 0.82.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[]
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 0.38f),
            new GradientColorKey(new Color(0.9f, 0.93f, 0.98f), 0.62f),
            new GradientColorKey(new Color(1.15f, 1.18f, 1.25f), 1f),
        }, new[]
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 0.55f),
            new GradientAlphaKey(0.82f, 1f),
        });
        col.color = g;
    }

    /// <summary>Nudge smoke materials toward light grey.</summary>
    static void TintSmokeWhitish(GameObject go)
    {
        if (go == null) return;
        var renderers = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            var pr = renderers[r];
            if (pr == null || pr.sharedMaterial == null) continue;
            // Renderer.material gives each renderer its own material instance, so the shared asset
            // is left unchanged.
            var mat = pr.material;
            var lift = new Color(0.78f, 0.82f, 0.9f, 1f);
            // Each property moves 85% of the way to lift; a red channel at 0 becomes 0.85 * 0.78 ≈
            // 0.66.
            if (mat.HasProperty("_BaseColor"))
            {
                var c = mat.GetColor("_BaseColor");
                mat.SetColor("_BaseColor", Color.Lerp(c, lift, 0.85f));
            }
            if (mat.HasProperty("_Color"))
            {
                var c = mat.GetColor("_Color");
                mat.SetColor("_Color", Color.Lerp(c, lift, 0.85f));
            }
        }
    }

    /// <summary>Disable the pack's CustomImpulse scripts.</summary>
    static void MuteImpulse(GameObject go)
    {
        if (go == null) return;
        var behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
        for (int b = 0; b < behaviours.Length; b++)
        {
            if (behaviours[b] == null) continue;
            // Matches the type's simple name, so no reference to that type is needed; matching
            // components are disabled, not removed.
            if (behaviours[b].GetType().Name != "CustomImpulse") continue;
            behaviours[b].enabled = false;
        }
    }

    static void SetLayerRecursively(Transform t, int layer)
    {
        if (t == null) return;
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++)
            SetLayerRecursively(t.GetChild(i), layer);
    }

    /// <summary>
    /// Half-width of an axis-aligned box along a direction: extents (10,5,20) along (0,0,-1) give
    /// 20, and along (0.6,0,0.8) give 6 + 16 = 22.
    /// </summary>
    static float ExtentAlong(Bounds bounds, Vector3 dir)
    {
        var d = dir.normalized;
        var e = bounds.extents;
        return Mathf.Abs(d.x) * e.x + Mathf.Abs(d.y) * e.y + Mathf.Abs(d.z) * e.z;
    }

    static Transform ResolveStation()
    {
        // GameObject.Find returns only active objects, so an inactive station counts as absent.
        var sGo = GameObject.Find(StationName);
        return sGo != null ? sGo.transform : null;
    }

    static GameObject LoadAsset(string path)
    {
        // Prefabs cannot be loaded by asset path at runtime.
        return null;
    }
}

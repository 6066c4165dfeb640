/*
 * Models one hull damage site that owns a soot plume and at most one live flame effect plus one
 * fading-out flame. It drives their scale and emission from two levels, intensity and soot. Init
 * seeds the levels from the damage fraction and spawns the plume, Grow adds heat, Escalate pins
 * everything at maximum, and Extinguish subtracts until both levels reach 0.03 and the object is
 * destroyed. Each Update decays the levels after an idle deadline, raises the flame stage (never
 * lowers it), crossfades old and new flame prefabs, smooths the visual values and applies them as
 * multiples of base emission rates cached at spawn. SparkHullFit separately scales a transform so
 * its largest mesh extent matches a length in meters.
 */
using System.Collections.Generic;
using UnityEngine;

public class SparkHullFireSite : MonoBehaviour
{
    /// <summary>
    /// Upper caps for _intensity and _soot; ApplyVisual divides the smoothed values by these to get
    /// 0..1 factors.
    /// </summary>
    private const float IntensityMax = 2.8f;
    private const float SootMax = 3.6f;
    /// <summary>
    /// VisSmooth is the SmoothDamp time for visual intensity (soot uses 1.15 times it); FlameOnAt
    /// is the intensity at which PromoteByHeat requests stage 1.
    /// </summary>
    private const float VisSmooth = 0.55f;
    private const float FlameOnAt = 0.55f;
    /// <summary>
    /// Seconds after Init or Grow before decay begins; a fresh rocket hit uses the shorter
    /// RocketFlashIdle so its flash dies down quickly.
    /// </summary>
    private const float DecayIdle = 28f;
    private const float RocketFlashIdle = 4.5f;
    /// <summary>
    /// Length of the flame crossfade in TickCrossfade, also used as the SmoothDamp time for the
    /// stage scale multiplier.
    /// </summary>
    private const float CrossfadeSec = 0.9f;

    /// <summary>
    /// _intensity and _soot are target levels; _visI and _visS chase them through SmoothDamp with
    /// velocities _velI and _velS, and only the smoothed values reach the effects.
    /// </summary>
    private float _intensity;
    private float _soot;
    private float _visI;
    private float _visS;
    private float _velI;
    private float _velS;
    /// <summary>
    /// Per-second decay rates, applied in Update once Time.time passes _idleUntil.
    /// </summary>
    private float _decayI;
    private float _decayS;
    private float _idleUntil;
    /// <summary>
    /// Root scale each frame is _baseSiteMul times _visStageMul.
    /// </summary>
    private float _baseSiteMul = 1f;
    private float _velStageMul;
    private float _visStageMul = 0.85f;
    private float _damageFrac;
    /// <summary>
    /// Once set, Update skips decay and PromoteByHeat always requests stage 3.
    /// </summary>
    private bool _escalated;
    private bool _allowFlame;
    private bool _allowGrow;

    private GameObject _fireSmallPrefab;
    private GameObject _fireMediumPrefab;
    private GameObject _fireGrowPrefab;
    /// <summary>
    /// _fireRoot is the current flame instance and _fadeOutRoot the previous one shrinking away
    /// during a crossfade.
    /// </summary>
    private Transform _fireRoot;
    private Transform _fadeOutRoot;
    private Transform _smokeRoot;
    /// <summary>
    /// 0 means no flame yet; 1, 2 and 3 select the small, medium and grow prefabs through
    /// PrefabForStage.
    /// </summary>
    private int _stage;
    /// <summary>
    /// Crossfade progress from 0 to 1; BeginStage resets it to 0 and TickCrossfade advances it.
    /// </summary>
    private float _crossT = 1f;

    /// <summary>
    /// Emission values recorded at spawn, so ApplyEmissionMul scales originals each frame instead
    /// of compounding on its own previous output.
    /// </summary>
    private struct EmissionBase
    {
        public ParticleSystem Ps;
        public float Constant;
        public float ConstantMin;
        public float ConstantMax;
        public ParticleSystemCurveMode Mode;
        public float Multiplier;
        public bool IsSoot;
    }

    /// <summary>
    /// Original single-colour start colour of a soot system, the reference ApplySootNatural blends
    /// away from.
    /// </summary>
    private struct SootColorBase
    {
        public ParticleSystem Ps;
        public Color Color;
    }

    private readonly List<EmissionBase> _bases = new List<EmissionBase>(24);
    private readonly List<SootColorBase> _sootColors = new List<SootColorBase>(16);

    public float Intensity => _intensity;
    public float Soot => _soot;
    public int Stage => _stage;

    public void Init(
        GameObject smokePrefab,
        GameObject fireSmallPrefab,
        GameObject fireMediumPrefab,
        GameObject fireGrowPrefab,
        Vector3 hullNormal,
        float damageFrac,
        bool smokeFirst,
        bool fromRocket,
        bool allowFlame,
        bool allowGrow)
    {
        float df = Mathf.Clamp01(damageFrac);
        _damageFrac = df;
        _allowFlame = allowFlame;
        _allowGrow = allowGrow;

        // Example: df 0.15 gives soot Lerp(0.55, 1, 0.5) = 0.775, intensity 0.4 with flame allowed
        // (InverseLerp yields 0) or Lerp(0.05, 0.2, 0.15) = 0.0725 without.
        _soot = Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(0.05f, 0.25f, df));
        _intensity = allowFlame
            ? Mathf.Lerp(0.4f, 0.85f, Mathf.InverseLerp(0.25f, 0.6f, df))
            : Mathf.Lerp(0.05f, 0.2f, df);
        // Visual values start at their targets so the site appears at full level instead of fading
        // in from zero.
        _visI = _intensity;
        _visS = _soot;

        // A rocket hit under 25% damage decays fastest and idles only RocketFlashIdle seconds;
        // other rocket hits still decay faster than non-rocket ones.
        bool rocketFresh = fromRocket && damageFrac < 0.25f;
        _decayI = rocketFresh ? 0.09f : (fromRocket ? 0.022f : 0.012f);
        _decayS = rocketFresh ? 0.06f : (fromRocket ? 0.01f : 0.006f);
        _idleUntil = Time.time + (rocketFresh ? RocketFlashIdle : DecayIdle);

        _fireSmallPrefab = fireSmallPrefab;
        // A missing medium prefab falls back to the grow prefab; PrefabForStage adds further
        // fallbacks.
        _fireMediumPrefab = fireMediumPrefab != null ? fireMediumPrefab : fireGrowPrefab;
        _fireGrowPrefab = fireGrowPrefab;
        _stage = 0;
        _crossT = 1f;

        // Site scale comes from the transform's x scale at Init, floored at 0.2; the stage
        // multiplier starts at the stage-1 value with zero velocity.
        _baseSiteMul = Mathf.Max(0.2f, transform.localScale.x);
        _visStageMul = SparkHullFireHost.ResolveStageScaleMul(1);
        _velStageMul = 0f;

        // Near-zero normals fall back to world up, and FaceOutward applies the same rule again.
        if (hullNormal.sqrMagnitude < 0.01f)
            hullNormal = Vector3.up;
        else
            hullNormal.Normalize();

        transform.rotation = FaceOutward(hullNormal);

        if (smokePrefab != null)
        {
            // Because the site's local up faces along the hull normal, the plume sits 0.55 local
            // units out from the hull.
            GameObject sm = Object.Instantiate(smokePrefab, transform);
            sm.name = "HullSoot";
            sm.transform.localPosition = new Vector3(0f, 0.55f, 0f);
            sm.transform.localRotation = Quaternion.identity;
            PrepPersistent(sm, sootPlume: true);
            // Emission rates and start colours are cached here, before ApplyVisual first
            // overwrites them with scaled values.
            CacheEmission(sm, isSoot: true);
            CacheSootColors(sm);
            _smokeRoot = sm.transform;
        }

        // Promotion runs before the first visual pass, and the stage scale is then re-resolved for
        // the resulting stage, at least 1.
        PromoteByHeat();
        _visStageMul = SparkHullFireHost.ResolveStageScaleMul(Mathf.Max(1, _stage));
        ApplyVisual();
    }

    /// <summary>
    /// Returns a rotation mapping local up onto the normal; near-parallel cases are handled
    /// explicitly, with straight down using LookRotation to flip up and straight up using identity,
    /// and FromToRotation covers the rest.
    /// </summary>
    private static Quaternion FaceOutward(Vector3 normal)
    {
        if (normal.sqrMagnitude < 0.01f)
            normal = Vector3.up;
        else
            normal.Normalize();
        float dot = Vector3.Dot(Vector3.up, normal);
        if (dot < -0.99f)
            return Quaternion.LookRotation(Vector3.forward, -Vector3.up);
        if (dot > 0.99f)
            return Quaternion.identity;
        return Quaternion.FromToRotation(Vector3.up, normal);
    }

    /// <summary>
    /// Damage fraction only rises and the allow flags only turn on. Example: df 0.5 adds 0.13
    /// intensity and 0.19 soot, capped at the maxima. The idle timer is reset to the full DecayIdle
    /// even for a fresh rocket site.
    /// </summary>
    public void Grow(float damageFrac, bool allowFlame, bool allowGrow)
    {
        float df = Mathf.Clamp01(damageFrac);
        _damageFrac = Mathf.Max(_damageFrac, df);
        _allowFlame = _allowFlame || allowFlame;
        _allowGrow = _allowGrow || allowGrow;
        _intensity = Mathf.Min(IntensityMax, _intensity + Mathf.Lerp(0.06f, 0.2f, df));
        _soot = Mathf.Min(SootMax, _soot + Mathf.Lerp(0.1f, 0.28f, df));
        _idleUntil = Time.time + DecayIdle;
        PromoteByHeat();
    }

    /// <summary>
    /// Visual levels jump to at least 72% of the caps so the change shows at once; BeginStage(3)
    /// does nothing if stage 3 is already reached or no prefab exists.
    /// </summary>
    public void Escalate()
    {
        _escalated = true;
        _allowFlame = true;
        _allowGrow = true;
        _damageFrac = 1f;
        _intensity = IntensityMax;
        _soot = SootMax;
        _visI = Mathf.Max(_visI, IntensityMax * 0.72f);
        _visS = Mathf.Max(_visS, SootMax * 0.72f);
        _idleUntil = Time.time + 999f;
        BeginStage(3);
        ApplyVisual();
    }

    /// <summary>
    /// Soot drops 1.15 times faster than intensity; non-positive amounts are ignored.
    /// </summary>
    public void Extinguish(float amount)
    {
        if (amount <= 0f)
            return;
        _intensity = Mathf.Max(0f, _intensity - amount);
        _soot = Mathf.Max(0f, _soot - amount * 1.15f);
        if (_intensity <= 0.03f && _soot <= 0.03f)
        {
            Destroy(gameObject);
            return;
        }
    }

    private void Update()
    {
        // Zero delta time skips everything, including smoothing and crossfade.
        float dt = Time.deltaTime;
        if (dt <= 0f)
            return;

        if (!_escalated && Time.time >= _idleUntil)
        {
            _intensity = Mathf.Max(0f, _intensity - _decayI * dt);
            _soot = Mathf.Max(0f, _soot - _decayS * dt);
            if (_intensity <= 0.03f && _soot <= 0.03f)
            {
                Destroy(gameObject);
                return;
            }
        }

        // Runs every frame, so the site reaches the stage its levels call for even without a Grow
        // call.
        PromoteByHeat();
        TickCrossfade(dt);

        float stageTarget = SparkHullFireHost.ResolveStageScaleMul(Mathf.Max(1, _stage));
        // SmoothDamp lets stage size and the two levels ease toward their targets instead of
        // snapping.
        _visStageMul = Mathf.SmoothDamp(_visStageMul, stageTarget, ref _velStageMul, CrossfadeSec, float.PositiveInfinity, dt);
        _visI = Mathf.SmoothDamp(_visI, _intensity, ref _velI, VisSmooth, float.PositiveInfinity, dt);
        _visS = Mathf.SmoothDamp(_visS, _soot, ref _velS, VisSmooth * 1.15f, float.PositiveInfinity, dt);
        ApplyVisual();
    }

    /// <summary>
    /// Desired stage: 1 for flame, 2 when growth is allowed and the host permits it, 3 when
    /// escalated or damage reaches 0.9; stages never go down.
    /// </summary>
    private void PromoteByHeat()
    {
        // Stage 2 is requested only below 0.9 damage and not escalated, and a missing host counts
        // as permission; a host refusal never demotes, because BeginStage ignores stages at or
        // below the current one.
        int want = 0;
        if (_allowFlame || _damageFrac >= 0.25f || _intensity >= FlameOnAt)
            want = 1;
        if ((_allowGrow || _damageFrac >= 0.6f) && _damageFrac < 0.9f && !_escalated)
        {
            SparkHullFireHost host = GetComponentInParent<SparkHullFireHost>();
            if (host == null || host.CanPromoteToMedium(this))
                want = Mathf.Max(want, 2);
        }
        if (_escalated || _damageFrac >= 0.9f)
            want = 3;
        if (want > _stage)
            BeginStage(want);
    }

    private void BeginStage(int stage)
    {
        // Stage 0 and non-increasing stages are ignored; with no prefab the stage stays unchanged,
        // so PromoteByHeat retries every frame.
        if (stage <= _stage || stage < 1)
            return;
        GameObject prefab = PrefabForStage(stage);
        if (prefab == null)
            return;

        // An older flame still fading is destroyed at once, so only one fade-out exists.
        if (_fadeOutRoot != null)
        {
            Destroy(_fadeOutRoot.gameObject);
            _fadeOutRoot = null;
        }
        if (_fireRoot != null)
        {
            // The current flame stops emitting while its live particles finish, and it becomes the
            // fade-out.
            StopEmission(_fireRoot);
            _fadeOutRoot = _fireRoot;
            _fireRoot = null;
        }

        GameObject go = Object.Instantiate(prefab, transform);
        go.name = stage >= 3 ? "HullFireBig" : (stage == 2 ? "HullFireMedium" : "HullFire");
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        // The new flame starts at 0.05 scale and the crossfade grows it.
        go.transform.localScale = Vector3.one * 0.05f;
        PrepPersistent(go, sootPlume: false);
        CacheEmission(go, isSoot: false);
        _fireRoot = go.transform;
        _stage = stage;
        _crossT = 0f;
    }

    /// <summary>
    /// Each stage prefers its own prefab and then falls back; example: stage 2 with no medium or
    /// grow prefab uses small. Returns null only when all three are null.
    /// </summary>
    private GameObject PrefabForStage(int stage)
    {
        if (stage >= 3)
            return _fireGrowPrefab != null ? _fireGrowPrefab : (_fireMediumPrefab != null ? _fireMediumPrefab : _fireSmallPrefab);
        if (stage == 2)
            return _fireMediumPrefab != null ? _fireMediumPrefab : (_fireGrowPrefab != null ? _fireGrowPrefab : _fireSmallPrefab);
        return _fireSmallPrefab != null ? _fireSmallPrefab : (_fireMediumPrefab != null ? _fireMediumPrefab : _fireGrowPrefab);
    }

    /// <summary>
    /// Returns early once the crossfade is done and nothing is fading. Example: 0.45 s from zero
    /// gives _crossT 0.5, eased 0.5, old root scale 0.5 and emission 0.425. ApplyVisual rewrites
    /// _fireRoot's scale later in the same Update.
    /// </summary>
    private void TickCrossfade(float dt)
    {
        if (_crossT >= 1f && _fadeOutRoot == null)
            return;
        _crossT = Mathf.Min(1f, _crossT + dt / CrossfadeSec);
        float a = Mathf.SmoothStep(0f, 1f, _crossT);
        float fadeOut = 1f - a;
        if (_fireRoot != null)
            _fireRoot.localScale = Vector3.one * Mathf.Lerp(0.05f, 1f, a);
        if (_fadeOutRoot != null)
        {
            _fadeOutRoot.localScale = Vector3.one * Mathf.Max(0.05f, fadeOut);
            ApplyEmissionMul(_fadeOutRoot, fadeOut * 0.85f, sootOnly: false);
            if (_crossT >= 1f)
            {
                // Cached bases under the old root are dropped before it is destroyed.
                PurgeEmissionUnder(_fadeOutRoot);
                Destroy(_fadeOutRoot.gameObject);
                _fadeOutRoot = null;
            }
        }
    }

    /// <summary>
    /// StopEmitting with children included halts new particles but lets existing ones live out
    /// their lifetime.
    /// </summary>
    private static void StopEmission(Transform root)
    {
        if (root == null)
            return;
        ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i] != null)
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip entries; soot entries are always kept.
    /// </summary>
    private void PurgeEmissionUnder(Transform root)
    {
        if (root == null)
            return;
        for (int i = _bases.Count - 1; i >= 0; i--)
        {
            EmissionBase b = _bases[i];
            if (b.Ps == null || b.IsSoot)
                continue;
            if (b.Ps.transform == root || b.Ps.transform.IsChildOf(root))
                _bases.RemoveAt(i);
        }
    }

    /// <summary>
    /// Drops every non-soot cached emission entry, keeping soot ones.
    /// </summary>
    private void PurgeFireEmissionCache()
    {
        for (int i = _bases.Count - 1; i >= 0; i--)
        {
            if (!_bases[i].IsSoot)
                _bases.RemoveAt(i);
        }
    }

    /// <summary>
    /// Turns the smoothed levels into 0..1 factors and writes scale, emission rate and active state
    /// for both the flame and the plume.
    /// </summary>
    private void ApplyVisual()
    {
        float u = Mathf.Clamp01(_visI / IntensityMax);
        float s = Mathf.Clamp01(_visS / SootMax);

        transform.localScale = Vector3.one * (_baseSiteMul * _visStageMul);

        float smokeMinSc = 0.2f;
        float smokeMaxSc = 0.35f;
        // Counteracts site scales above 1 so the plume does not grow with large sites; example:
        // _baseSiteMul 2 gives inv 0.5, while scales below 1 get no correction.
        float inv = 1f / Mathf.Max(1f, _baseSiteMul);

        if (_fireRoot != null)
        {
            // Flame emission ranges from 0.85 to 1 (1.05 when escalated) by intensity and is
            // further scaled by crossfade progress.
            float cross = _crossT < 1f ? Mathf.SmoothStep(0.05f, 1f, _crossT) : 1f;
            _fireRoot.localScale = Vector3.one * cross;
            ApplyEmissionMul(_fireRoot, Mathf.Lerp(0.85f, _escalated ? 1.05f : 1f, u) * cross, sootOnly: false);
            // The flame stays active while intensity is above 0.04, while escalated, or
            // mid-crossfade.
            _fireRoot.gameObject.SetActive(u > 0.04f || _escalated || _crossT < 1f);
        }

        if (_smokeRoot != null)
        {
            _smokeRoot.localScale = Vector3.one * (Mathf.Lerp(smokeMinSc, smokeMaxSc, s) * inv);
            ApplyEmissionMul(_smokeRoot, Mathf.Lerp(0.45f, 0.85f, s), sootOnly: true);
            BoostSootPlume(_smokeRoot, s);
            ApplySootNatural(s);
            // Once a flame exists the plume shows only above 0.2 normalized soot, and in every
            // case it needs soot above 0.04 or escalation.
            bool showSoot = _stage == 0 || s > 0.2f;
            _smokeRoot.gameObject.SetActive(showSoot && (s > 0.04f || _escalated));
        }
    }

    /// <summary>
    /// Makes every particle system loop, play, simulate locally and scale with the hierarchy so
    /// root scale resizes particles; soot plumes also get lifetime 1.4 to 2.4 and size clamps. All
    /// audio sources underneath are stopped, muted and disabled.
    /// </summary>
    private static void PrepPersistent(GameObject go, bool sootPlume)
    {
        ParticleSystem[] all = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < all.Length; i++)
        {
            ParticleSystem ps = all[i];
            if (ps == null)
                continue;
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.stopAction = ParticleSystemStopAction.None;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.gravityModifier = 0f;
            if (sootPlume)
            {
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
                if (main.startSize.mode == ParticleSystemCurveMode.Constant)
                    main.startSize = Mathf.Min(Mathf.Max(main.startSize.constant, 0.7f), 1.2f);
                main.startSizeMultiplier = Mathf.Clamp(main.startSizeMultiplier, 0.55f, 0.9f);
            }
            if (!ps.isPlaying)
                ps.Play(true);
        }
        AudioSource[] audio = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < audio.Length; i++)
        {
            AudioSource a = audio[i];
            if (a == null)
                continue;
            a.Stop();
            a.mute = true;
            a.enabled = false;
        }
    }

    /// <summary>
    /// Rewrites plume lifetime, size and speed from the soot factor each frame; example: 0.5 gives
    /// lifetime 1.65 to 2.3, size 0.7 and speed 0.675.
    /// </summary>
    private static void BoostSootPlume(Transform root, float soot01)
    {
        ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < systems.Length; i++)
        {
            ParticleSystem ps = systems[i];
            if (ps == null)
                continue;
            ParticleSystem.MainModule main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.gravityModifier = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(
                Mathf.Lerp(1.4f, 1.9f, soot01),
                Mathf.Lerp(2.0f, 2.6f, soot01));
            main.startSizeMultiplier = Mathf.Lerp(0.55f, 0.85f, soot01);
            main.startSpeedMultiplier = Mathf.Lerp(0.55f, 0.8f, soot01);
        }
    }

    /// <summary>
    /// Only start colours in single-colour mode are cached; gradient modes are left untouched.
    /// </summary>
    private void CacheSootColors(GameObject go)
    {
        ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < systems.Length; i++)
        {
            ParticleSystem ps = systems[i];
            if (ps == null)
                continue;
            ParticleSystem.MainModule main = ps.main;
            ParticleSystem.MinMaxGradient grad = main.startColor;
            if (grad.mode != ParticleSystemGradientMode.Color)
                continue;
            _sootColors.Add(new SootColorBase { Ps = ps, Color = grad.color });
        }
    }

    /// <summary>
    /// Blends each cached colour up to 40% toward grey. Example: soot01 0.45 gives InverseLerp 0.5,
    /// smoothstep 0.5 and desat 0.2; alpha is the base clamped to 0.22..0.45, pulled toward 0.4 by
    /// up to 45%.
    /// </summary>
    private void ApplySootNatural(float soot01)
    {
        Color grey = new Color(0.62f, 0.60f, 0.58f, 0.55f);
        for (int i = 0; i < _sootColors.Count; i++)
        {
            SootColorBase rec = _sootColors[i];
            if (rec.Ps == null)
                continue;
            ParticleSystem.MainModule main = rec.Ps.main;
            float desat = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.75f, soot01)) * 0.4f;
            Color c = Color.Lerp(rec.Color, grey, desat);
            c.a = Mathf.Lerp(Mathf.Clamp(rec.Color.a, 0.22f, 0.45f), 0.4f, soot01 * 0.45f);
            main.startColor = c;
        }
    }

    /// <summary>
    /// Only enabled emission modules are recorded; near-zero rates become 8, 4..12 and multiplier
    /// 1, so a zero base cannot pin a system at zero.
    /// </summary>
    private void CacheEmission(GameObject go, bool isSoot)
    {
        ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < systems.Length; i++)
        {
            ParticleSystem ps = systems[i];
            if (ps == null)
                continue;
            ParticleSystem.EmissionModule em = ps.emission;
            if (!em.enabled)
                continue;
            ParticleSystem.MinMaxCurve rate = em.rateOverTime;
            _bases.Add(new EmissionBase
            {
                Ps = ps,
                Mode = rate.mode,
                Constant = rate.constant > 0.01f ? rate.constant : 8f,
                ConstantMin = rate.constantMin > 0.01f ? rate.constantMin : 4f,
                ConstantMax = rate.constantMax > 0.01f ? rate.constantMax : 12f,
                Multiplier = rate.curveMultiplier > 0.01f ? rate.curveMultiplier : 1f,
                IsSoot = isSoot
            });
        }
    }

    /// <summary>
    /// Touches only cached systems under root whose soot flag matches, writing rate by curve mode:
    /// constant, two constants, or the curve multiplier.
    /// </summary>
    private void ApplyEmissionMul(Transform root, float mul, bool sootOnly)
    {
        for (int i = 0; i < _bases.Count; i++)
        {
            EmissionBase b = _bases[i];
            if (b.Ps == null)
                continue;
            if (b.Ps.transform != root && !b.Ps.transform.IsChildOf(root))
                continue;
            if (sootOnly != b.IsSoot)
                continue;
            ParticleSystem.EmissionModule em = b.Ps.emission;
            if (b.Mode == ParticleSystemCurveMode.Constant)
                em.rateOverTime = b.Constant * mul;
            else if (b.Mode == ParticleSystemCurveMode.TwoConstants)
                em.rateOverTime = new ParticleSystem.MinMaxCurve(b.ConstantMin * mul, b.ConstantMax * mul);
            else
                em.rateOverTimeMultiplier = b.Multiplier * mul;
        }
    }
}

public static class SparkHullFit
{
    /// <summary>
    /// Measures with identity rotation and unit local scale so the box follows the model's own
    /// axes, converts the largest side to meters, then scales uniformly; targets under 1 m are
    /// ignored. Example: a 40 m span with target 120 gives scale 3. The rotation is restored on
    /// every exit path.
    /// </summary>
    public static void FitLengthMeters(Transform root, float targetMeters)
    {
        if (root == null || targetMeters < 1f)
            return;

        Quaternion keepRot = root.rotation;
        root.rotation = Quaternion.identity;
        root.localScale = Vector3.one;

        Bounds worldMesh;
        if (!TryMeshWorldBounds(root, out worldMesh))
        {
            root.rotation = keepRot;
            return;
        }

        float span = SparkWorldScale.UnitsToMeters(
            Mathf.Max(worldMesh.size.x, Mathf.Max(worldMesh.size.y, worldMesh.size.z)));
        // Spans under 0.05 m are skipped, which avoids an extreme scale factor.
        if (span < 0.05f)
        {
            root.rotation = keepRot;
            return;
        }

        root.localScale = Vector3.one * (targetMeters / span);
        root.rotation = keepRot;
    }

    /// <summary>
    /// Merges the world boxes of mesh filters (skipping those whose renderer is disabled, while a
    /// missing renderer still counts) and of enabled skinned renderers; returns false when none
    /// contribute.
    /// </summary>
    public static bool TryMeshWorldBounds(Transform root, out Bounds bounds)
    {
        bounds = default;
        if (root == null)
            return false;

        bool has = false;
        MeshFilter[] meshFilters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < meshFilters.Length; i++)
        {
            MeshFilter mf = meshFilters[i];
            if (mf == null || mf.sharedMesh == null)
                continue;
            Renderer r = mf.GetComponent<Renderer>();
            if (r != null && !r.enabled)
                continue;
            EncapsulateMesh(mf.transform, mf.sharedMesh.bounds, ref bounds, ref has);
        }

        SkinnedMeshRenderer[] skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinned.Length; i++)
        {
            SkinnedMeshRenderer sm = skinned[i];
            if (sm == null || !sm.enabled || sm.sharedMesh == null)
                continue;
            EncapsulateMesh(sm.transform, sm.localBounds, ref bounds, ref has);
        }

        return has;
    }

    /// <summary>
    /// Transforms all eight corners so rotated or scaled children still yield an enclosing
    /// axis-aligned box; bits 1, 2 and 4 of the corner index pick the sign on x, y and z, and the
    /// first point starts the box.
    /// </summary>
    private static void EncapsulateMesh(Transform t, Bounds localMeshBounds, ref Bounds world, ref bool has)
    {
        Vector3 center = localMeshBounds.center;
        Vector3 ext = localMeshBounds.extents;
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 local = center + new Vector3(
                (corner & 1) == 0 ? -ext.x : ext.x,
                (corner & 2) == 0 ? -ext.y : ext.y,
                (corner & 4) == 0 ? -ext.z : ext.z);
            Vector3 wp = t.TransformPoint(local);
            if (!has)
            {
                world = new Bounds(wp, Vector3.zero);
                has = true;
            }
            else
                world.Encapsulate(wp);
        }
    }
}

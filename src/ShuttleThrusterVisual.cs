/*
 * Replaces a shuttle's own engine particle effects with generated thrust cones whose length,
 * width, emission rate and tint follow the flight controller's throttle and boost values. On setup
 * it walks the ship's child particle systems and sorts them by transform names into haze and core
 * jets. It silences every system it keeps and gives each core jet a child cone emitter. Each
 * LateUpdate re-silences the kept systems, eases the displayed throttle and boost toward the
 * controller's values, and pushes the result into every cone through Apply. SnapToThrottle and
 * RefreshAfterScale skip the easing, and RefreshAfterScale also rebuilds the cone list for a new
 * hull size.
 */
using UnityEngine;

/// <summary>
/// Short thrust cone at each engine nozzle.
/// </summary>
[RequireComponent(typeof(ShuttleFlightController))]
public class ShuttleThrusterVisual : MonoBehaviour
{
    /// <summary>
    /// Name of the generated cone child. CacheAfterburners and IsCoreJet skip any object with this
    /// name or under one, so re-caching never treats a cone as a nozzle.
    /// </summary>
    private const string ConeName = "Spark_ThrustCone";

    [Header("Response")]
    public float smooth = 10f;

    [Header("Cone (world units, ~1/3 hull)")]
    public float coneLenMin = 1.6f;
    /// <summary>
    /// Cone lengths in world units at throttle 0 and 1. Apply lerps between them, multiplies by
    /// boost and hull size, then converts to the nozzle's local units through the slot's invScale.
    /// </summary>
    public float coneLenFull = 5.2f;
    /// <summary>
    /// Particle lifetime. Apply clamps it to 0.12 to 0.28 seconds and sets start speed to length
    /// divided by it, so particles reach the cone tip as they expire.
    /// </summary>
    public float coneLife = 0.2f;
    public float coneWidthMin = 0.55f;
    public float coneWidthFull = 1.35f;
    /// <summary>
    /// Base particles per second. Apply scales it from 45 to 100 percent by throttle, up to 1.6
    /// times by boost and by hull size squared, with a floor of 60.
    /// </summary>
    public float emitAtFull = 180f;

    [Header("Tint by thrust")]
    public Color colorCold = new Color(0.2f, 0.55f, 1f, 0.85f);

    public Color colorHotCore = new Color(0.95f, 0.98f, 1f, 1f);
    public Color colorBoost = new Color(0.25f, 1f, 0.4f, 1f);
    public Color colorBoostCore = new Color(0.85f, 1f, 0.55f, 1f);

    /// <summary>
    /// One generated cone, plus the factor that turns world-unit sizes into its local units: the
    /// reciprocal of its largest absolute lossy scale axis.
    /// </summary>
    private struct Slot
    {
        public ParticleSystem ps;
        public float invScale;
    }

    private ShuttleFlightController _flight;
    private Slot[] _slots;
    /// <summary>
    /// Every particle system kept silenced. This includes the original core jets as well as the
    /// haze effects.
    /// </summary>
    private ParticleSystem[] _haze;
    /// <summary>
    /// Eased throttle shown, in 0 to 1. The eased boost multiplier below it is never under 1 after
    /// an update.
    /// </summary>
    private float _visual;
    private float _boostVisual = 1f;
    /// <summary>
    /// Hull size factor, at least 1. It scales cone length, emission rate and the particle cap.
    /// </summary>
    private float _hullK = 1f;
    private AnimationCurve _sizeOverLife;
    private Gradient _colorOverLifeCold;
    private Gradient _colorOverLifeHot;
    private Gradient _colorOverLifeBoost;
    /// <summary>
    /// Shared by every instance and built once, on first use, by ConeMaterial.
    /// </summary>
    private static Material _coneMat;

    private void Awake()
    {
        _flight = GetComponent<ShuttleFlightController>();
        // The tuning values are set here before BuildCurves, so the lifetime gradients are made
        // from exactly these colors.
        coneLenMin = 1.6f;
        coneLenFull = 5.2f;
        coneLife = 0.2f;
        coneWidthMin = 0.55f;
        coneWidthFull = 1.35f;
        emitAtFull = 180f;
        colorCold = new Color(0.2f, 0.55f, 1f, 0.85f);
        colorHotCore = new Color(0.95f, 0.98f, 1f, 1f);
        colorBoost = new Color(0.25f, 1f, 0.4f, 1f);
        colorBoostCore = new Color(0.85f, 1f, 0.55f, 1f);
        BuildCurves();
        // Runs after _flight is assigned so it can set the cones' starting throttle state.
        CacheAfterburners();
    }

    private void BuildCurves()
    {
        // Size multiplier over a particle's life: full at birth, 0.7 at 45 percent and almost
        // nothing at the end, so the cone tapers to a point.
        _sizeOverLife = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.45f, 0.7f),
            new Keyframe(1f, 0.05f));

        // Each gradient starts at a head color and fades to a darker, fully transparent tip. Apply
        // picks one by throttle and boost.
        _colorOverLifeCold = MakeFadeGradient(colorCold, new Color(0.05f, 0.30f, 0.85f, 0f));
        _colorOverLifeHot = MakeFadeGradient(colorHotCore, new Color(0.40f, 0.75f, 1.00f, 0f));
        _colorOverLifeBoost = MakeFadeGradient(colorBoostCore, new Color(0.05f, 0.55f, 0.15f, 0f));
    }

    private static Gradient MakeFadeGradient(Color head, Color tip)
    {
        var g = new Gradient();
        // Color keys run head, midpoint blend, tip. Alpha keys run the head's alpha, then 70
        // percent of it at 0.4, then 0, so every particle has faded out by the end of its life.
        g.SetKeys(
            new[]
            {
                new GradientColorKey(head, 0f),
                new GradientColorKey(Color.Lerp(head, tip, 0.5f), 0.5f),
                new GradientColorKey(tip, 1f)
            },
            new[]
            {
                new GradientAlphaKey(head.a, 0f),
                new GradientAlphaKey(head.a * 0.7f, 0.4f),
                new GradientAlphaKey(0f, 1f)
            });
        return g;
    }

    private void LateUpdate()
    {
        // Runs before the guard, so kept systems stay silenced even when no cones exist, and their
        // off state is set again every frame.
        SilenceHazeAll();
        if (_slots == null || _slots.Length == 0 || _flight == null)
        {
            return;
        }

        float targetT = Mathf.Clamp01(_flight.Throttle01);
        // Throttle under 2 percent counts as off, so a tiny throttle value never lights the cones.
        if (targetT < 0.02f)
        {
            targetT = 0f;
        }

        // Boost values under 1 are treated as no boost.
        float targetBoost = Mathf.Max(1f, _flight.BoostSpeedMul);
        // Both values ease with the same factor, so throttle and boost changes settle together.
        _visual = Mathf.Lerp(_visual, targetT, 1f - Mathf.Exp(-smooth * Time.deltaTime));
        _boostVisual = Mathf.Lerp(_boostVisual, targetBoost, 1f - Mathf.Exp(-smooth * Time.deltaTime));
        // Snaps to exact rest once the eased throttle is within 1 percent of a zero target, ending
        // the lerp's long tail and resetting boost to 1.
        if (_visual < 0.01f && targetT <= 0f)
        {
            _visual = 0f;
            _boostVisual = 1f;
        }

        Apply(_visual, _boostVisual, false);
    }

    /// <summary>
    /// Sets the cones straight to the controller's current throttle and boost with no easing and
    /// restarts each cone. If Awake has not yet done so, it first fetches the controller and builds
    /// the cone list.
    /// </summary>
    public void SnapToThrottle()
    {
        if (_flight == null)
        {
            _flight = GetComponent<ShuttleFlightController>();
        }

        if (_slots == null || _slots.Length == 0)
        {
            CacheAfterburners();
        }

        SilenceHazeAll();
        // With no controller, the cones are set to off.
        float t = _flight != null ? Mathf.Clamp01(_flight.Throttle01) : 0f;
        if (t < 0.02f)
        {
            t = 0f;
        }

        _visual = t;
        _boostVisual = _flight != null ? Mathf.Max(1f, _flight.BoostSpeedMul) : 1f;
        Apply(_visual, _boostVisual, true);
    }

    /// <summary>Hull scale hook.</summary>
    public void RefreshAfterScale(float hullK)
    {
        // Factors under 1 are raised to 1, so cones never shrink below their base sizes. The
        // rebuild measures each nozzle's scale again.
        _hullK = hullK > 1f ? hullK : 1f;
        CacheAfterburners();
    }

    private void CacheAfterburners()
    {
        // HardenConeEmitter needs the curves, so they are built here if this runs before Awake.
        if (_sizeOverLife == null)
        {
            BuildCurves();
        }

        var list = new System.Collections.Generic.List<Slot>();
        var hazeList = new System.Collections.Generic.List<ParticleSystem>();
        // Includes inactive children and this object itself. The array is taken before any cone is
        // added, so cones made in this loop are not visited.
        foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == null || ps.name == ConeName)
            {
                continue;
            }

            // Skips particle systems nested under a cone.
            if (ps.transform.parent != null && ps.transform.parent.name == ConeName)
            {
                continue;
            }

            // Haze and non-core systems are only silenced, and only when they sit under an
            // afterburner-family name. Other particle systems on the ship are left alone.
            bool haze = IsHazeFx(ps);
            bool core = !haze && IsCoreJet(ps);
            if (haze || !core)
            {
                if (IsAfterburnerFamily(ps))
                {
                    hazeList.Add(ps);
                    SilenceHaze(ps);
                }

                continue;
            }

            // A core jet's own particles are switched off too, and it becomes the parent of a cone
            // that draws in its place.
            SilenceHaze(ps);
            hazeList.Add(ps);
            ParticleSystem cone = EnsureCone(ps.transform);
            // The cone has unit local scale, so its lossy scale is the nozzle's. The 0.01 floor
            // keeps invScale finite. Example: a nozzle scale of 0.5 gives invScale 2, so a 5.2
            // world length becomes 10.4 local.
            float nozzleScale = Mathf.Max(
                Mathf.Abs(cone.transform.lossyScale.x),
                Mathf.Abs(cone.transform.lossyScale.y),
                Mathf.Abs(cone.transform.lossyScale.z),
                0.01f);
            list.Add(new Slot
            {
                ps = cone,
                invScale = 1f / nozzleScale
            });
        }

        _haze = hazeList.ToArray();
        _slots = list.ToArray();

        // Starts the new cones at the current throttle, without easing.
        float t = _flight != null ? Mathf.Clamp01(_flight.Throttle01) : 0f;
        if (t < 0.02f)
        {
            t = 0f;
        }

        _visual = t;
        _boostVisual = _flight != null ? Mathf.Max(1f, _flight.BoostSpeedMul) : 1f;
        Apply(_visual, _boostVisual, true);
    }

    private ParticleSystem EnsureCone(Transform nozzle)
    {
        // Reuses a cone left from an earlier call, resetting its placement and settings.
        Transform existing = nozzle.Find(ConeName);
        GameObject child;
        if (existing != null)
        {
            child = existing.gameObject;
        }
        else
        {
            child = new GameObject(ConeName);
            child.transform.SetParent(nozzle, false);
        }

        child.transform.localPosition = Vector3.zero;
        child.transform.localScale = Vector3.one;
        AimConeOutward(child.transform, nozzle);

        if (!child.activeSelf)
        {
            child.SetActive(true);
        }

        ParticleSystem cone = child.GetComponent<ParticleSystem>();
        if (cone == null)
        {
            cone = child.AddComponent<ParticleSystem>();
        }

        HardenConeEmitter(cone);
        return cone;
    }

    /// <summary>
    /// Particle cone shapes emit along local +Z. If the nozzle's forward points back toward the
    /// ship's origin, the cone is flipped 180 degrees about X so the exhaust leaves outward. A
    /// nozzle at the origin, or one already facing away, keeps identity rotation.
    /// </summary>
    private void AimConeOutward(Transform cone, Transform nozzle)
    {
        Vector3 outDir = (nozzle.position - transform.position);
        if (outDir.sqrMagnitude < 0.0001f || Vector3.Dot(nozzle.forward, outDir) >= 0f)
        {
            cone.localRotation = Quaternion.identity;
            return;
        }

        cone.localRotation = Quaternion.Euler(180f, 0f, 0f);
    }

    /// <summary>
    /// Puts the cone emitter into a fixed base state. Per-frame values such as lifetime, speed,
    /// size, tint, rate and the particle cap are written later by Apply.
    /// </summary>
    private void HardenConeEmitter(ParticleSystem ps)
    {
        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = true;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        // Local simulation keeps particles attached to the moving ship. Hierarchy scaling applies
        // the nozzle's scale to them, which is why Apply divides sizes by that scale.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.gravityModifier = 0f;
        main.maxParticles = 256;
        main.simulationSpeed = 1f;
        main.startRotation = 0f;

        ParticleSystem.EmissionModule em = ps.emission;
        em.enabled = true;
        em.rateOverDistance = 0f;
        em.rateOverDistanceMultiplier = 0f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        // A narrow 6-degree cone with a small base radius keeps the plume tight.
        shape.angle = 6f;
        shape.radius = 0.12f;
        shape.length = 0.05f;
        shape.radiusThickness = 1f;
        shape.alignToDirection = false;

        ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // Constant multiplier 1 on the shared taper curve.
        sol.size = new ParticleSystem.MinMaxCurve(1f, _sizeOverLife);

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;

        ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
        // The modules that would bend or stretch particles are off, so particles travel straight
        // along the cone.
        vel.enabled = false;

        ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
        force.enabled = false;

        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = false;

        ParticleSystem.InheritVelocityModule inherit = ps.inheritVelocity;
        inherit.enabled = false;

        ParticleSystem.TrailModule trails = ps.trails;
        trails.enabled = false;

        ParticleSystem.LightsModule lights = ps.lights;
        lights.enabled = false;

        ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
        limit.enabled = false;

        var psr = ps.GetComponent<ParticleSystemRenderer>();
        if (psr != null)
        {
            psr.enabled = true;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.alignment = ParticleSystemRenderSpace.View;
            psr.cameraVelocityScale = 0f;
            psr.velocityScale = 0f;
            psr.lengthScale = 1f;
            psr.maxParticleSize = 5f;
            psr.minParticleSize = 0f;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            // All cones share one material. A sortingFudge of -50 shifts their sort order among
            // other transparent objects.
            psr.sharedMaterial = ConeMaterial();
            psr.sortingFudge = -50f;
        }
    }

    /// <summary>
    /// Builds the shared material once. It tries the URP unlit particle shader, then the built-in
    /// one, then sprites, and sets only the properties the chosen shader has.
    /// </summary>
    private static Material ConeMaterial()
    {
        if (_coneMat != null)
        {
            return _coneMat;
        }

        var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader == null)
        {
            shader = Shader.Find("Particles/Standard Unlit");
        }

        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        _coneMat = new Material(shader);
        if (_coneMat.HasProperty("_BaseColor"))
        {
            _coneMat.SetColor("_BaseColor", Color.white);
        }

        if (_coneMat.HasProperty("_Color"))
        {
            _coneMat.SetColor("_Color", Color.white);
        }

        // A surface value of 1 switches the URP shader to transparent.
        if (_coneMat.HasProperty("_Surface"))
        {
            _coneMat.SetFloat("_Surface", 1f);
        }

        if (_coneMat.HasProperty("_Blend"))
        {
            // 2 is the particle shader's additive blend mode (0 would be alpha).
            _coneMat.SetFloat("_Blend", 2f);
        }

        if (_coneMat.HasProperty("_Cull"))
        {
            // Cull 0 draws both faces of each billboard.
            _coneMat.SetFloat("_Cull", 0f);
        }

        if (_coneMat.HasProperty("_ZWrite"))
        {
            // Turning ZWrite off keeps the glow from hiding what lies behind it.
            _coneMat.SetFloat("_ZWrite", 0f);
        }

        if (_coneMat.HasProperty("_SrcBlend"))
        {
            // Source alpha over a destination factor of one gives additive blending for shaders
            // that read these properties directly.
            _coneMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }

        if (_coneMat.HasProperty("_DstBlend"))
        {
            _coneMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
        }

        _coneMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        return _coneMat;
    }

    private void SilenceHazeAll()
    {
        if (_haze == null)
        {
            return;
        }

        for (int i = 0; i < _haze.Length; i++)
        {
            if (_haze[i] != null)
            {
                SilenceHaze(_haze[i]);
            }
        }
    }

    /// <summary>
    /// True when the system or any ancestor, up to the scene root, has one of four name fragments,
    /// compared case-insensitively.
    /// </summary>
    private static bool IsAfterburnerFamily(ParticleSystem ps)
    {
        Transform t = ps.transform;
        while (t != null)
        {
            string n = t.name;
            if (n.IndexOf("Afterburner", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Thruster", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Exhaust", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("_Reactors", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            t = t.parent;
        }

        return false;
    }

    /// <summary>
    /// The same walk with a list of soft-effect words. A match on any ancestor marks its whole
    /// subtree as haze.
    /// </summary>
    private static bool IsHazeFx(ParticleSystem ps)
    {
        Transform t = ps.transform;
        while (t != null)
        {
            string n = t.name;
            if (n.IndexOf("Glow", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Smoke", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Steam", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Vapor", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Mist", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Fog", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Heat", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Flare", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Halo", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Aura", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Bloom", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Variant", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            t = t.parent;
        }

        return false;
    }

    private static void SilenceHaze(ParticleSystem ps)
    {
        // The object is activated so the stop and clear below run on it. It stays invisible
        // because its emission and renderer are switched off.
        if (!ps.gameObject.activeSelf)
        {
            ps.gameObject.SetActive(true);
        }

        ParticleSystem.EmissionModule e = ps.emission;
        e.enabled = false;
        e.rateOverTime = 0f;
        e.rateOverTimeMultiplier = 0f;
        e.rateOverDistance = 0f;
        e.rateOverDistanceMultiplier = 0f;

        var r = ps.GetComponent<ParticleSystemRenderer>();
        if (r != null)
        {
            r.enabled = false;
        }

        if (ps.isPlaying)
        {
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// A name containing Center counts if it is under an afterburner-family name, which here
    /// includes _Reactors. Otherwise an ancestor must hold Afterburner, Thruster or Exhaust, and
    /// the system's own name must not mention a glow, a variant or the cone.
    /// </summary>
    private static bool IsCoreJet(ParticleSystem ps)
    {
        if (IsHazeFx(ps))
        {
            return false;
        }

        string n = ps.name;
        if (n.IndexOf("Center", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return IsAfterburnerFamily(ps);
        }

        Transform t = ps.transform;
        while (t != null)
        {
            string pn = t.name;
            if (pn.IndexOf("Afterburner", System.StringComparison.OrdinalIgnoreCase) >= 0
                || pn.IndexOf("Thruster", System.StringComparison.OrdinalIgnoreCase) >= 0
                || pn.IndexOf("Exhaust", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return n.IndexOf("Glow", System.StringComparison.OrdinalIgnoreCase) < 0
                    && n.IndexOf("Variant", System.StringComparison.OrdinalIgnoreCase) < 0
                    && n != ConeName;
            }

            t = t.parent;
        }

        return false;
    }

    /// <summary>
    /// Turns throttle and boost into world sizes, rate and tint, then writes them to each cone.
    /// Example at t 1, boost 1.5, hull 1: boostT is 0.5, length is 5.2 x 1.5 = 7.8, width is 1.35 x
    /// 1.125 = 1.52, rate is 180 x 1.3 = 234, and speed is 7.8 / 0.2 = 39 with invScale 1.
    /// </summary>
    private void Apply(float t, float boostMul, bool forcePlay)
    {
        t = Mathf.Clamp01(t);
        float boost = Mathf.Max(1f, boostMul);
        // Boost beyond 2 still adds length but no more width, rate or tint shift, because boostT
        // saturates at 1.
        float boostT = Mathf.Clamp01(boost - 1f);
        // Set slightly below the 2 percent cutoff callers apply, so any nonzero throttle they pass
        // turns the cones on.
        bool on = t > 0.015f;

        float life = Mathf.Clamp(coneLife, 0.12f, 0.28f);
        float hull = Mathf.Max(1f, _hullK);
        float lenWorld = Mathf.Lerp(coneLenMin, coneLenFull, t) * boost * hull;
        float widthWorld = Mathf.Lerp(coneWidthMin, coneWidthFull, t) * Mathf.Lerp(1f, 1.25f, boostT);
        // Rate grows with hull squared, so hull 2 quadruples it, while length grows only linearly
        // and width ignores hull.
        float emit = emitAtFull * Mathf.Lerp(0.45f, 1f, t) * Mathf.Lerp(1f, 1.6f, boostT) * hull * hull;

        Color tintCore = Color.Lerp(colorCold, colorHotCore, t);
        tintCore.a = Mathf.Lerp(colorCold.a, colorHotCore.a, t);
        Color tintBoost = Color.Lerp(colorBoost, colorBoostCore, t);
        tintBoost.a = Mathf.Lerp(colorBoost.a, colorBoostCore.a, t);
        // Color blends from cold to hot by throttle, then toward the boost pair by boostT.
        Color tint = Color.Lerp(tintCore, tintBoost, boostT);

        // The boost gradient is used once boost reaches 1.35. Otherwise the hot gradient is used
        // from half throttle up.
        Gradient colorOverLife = boostT > 0.35f ? _colorOverLifeBoost : (t >= 0.5f ? _colorOverLifeHot : _colorOverLifeCold);

        for (int i = 0; i < _slots.Length; i++)
        {
            Slot s = _slots[i];
            if (s.ps == null)
            {
                continue;
            }

            if (!s.ps.gameObject.activeSelf)
            {
                s.ps.gameObject.SetActive(true);
            }

            ParticleSystem.MainModule main = s.ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.gravityModifier = 0f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // The cap grows with hull squared to match the rate: hull 2 gives 1024, and any hull
            // of 4 or more stays at 4096.
            main.maxParticles = Mathf.Clamp(Mathf.CeilToInt(256 * hull * hull), 256, 4096);

            ParticleSystem.EmissionModule em = s.ps.emission;
            if (!on)
            {
                em.enabled = false;
                em.rateOverTime = 0f;
                em.rateOverTimeMultiplier = 0f;
                if (s.ps.isPlaying)
                {
                    // Stopping with clear removes live particles at once, so the cone vanishes
                    // instead of trailing off.
                    s.ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            else
            {
                // An invScale at or below 0.01, meaning a nozzle scale of 100 or more, falls back
                // to 1.
                float scale = s.invScale > 0.01f ? s.invScale : 1f;
                float locLen = lenWorld * scale;
                float locWidth = widthWorld * scale;
                float speed = locLen / life;

                em.enabled = true;
                em.rateOverDistance = 0f;
                em.rateOverDistanceMultiplier = 0f;
                em.rateOverTimeMultiplier = 1f;
                // With the default emitAtFull of 180, the lowest rate is 81, so this 60 floor only
                // matters if emitAtFull is set below about 133.
                em.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Max(60f, emit));

                main.startLifetime = life;
                main.startSpeed = speed;
                main.startSize = locWidth;
                main.startColor = tint;

                ParticleSystem.SizeOverLifetimeModule sol = s.ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, _sizeOverLife);

                ParticleSystem.ColorOverLifetimeModule col = s.ps.colorOverLifetime;
                col.enabled = true;
                col.color = colorOverLife;

                ParticleSystem.TrailModule trails = s.ps.trails;
                trails.enabled = false;

                var psr = s.ps.GetComponent<ParticleSystemRenderer>();
                if (psr != null)
                {
                    psr.enabled = true;
                    psr.renderMode = ParticleSystemRenderMode.Billboard;
                    psr.sharedMaterial = ConeMaterial();
                    psr.maxParticleSize = 5f;
                    psr.sortingFudge = -50f;
                }

                // Forced calls clear and restart so new settings show at once. Otherwise a stopped
                // cone is restarted and a playing one keeps its particles.
                if (forcePlay)
                {
                    s.ps.Clear(true);
                    s.ps.Play(true);
                }
                else if (s.ps.isStopped || !s.ps.isPlaying)
                {
                    s.ps.Play(true);
                }
            }
        }
    }
}

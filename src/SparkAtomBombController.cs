using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Atom bomb slot: bay opens, the bomb drops from its stow point, climbs, then dives onto the
/// locked target (or straight ahead) and hands over to SparkAtomNukeDriver on arrival or on the
/// second click. The state is static; the flying bomb is a SparkAtomBombFlight.
/// </summary>
public static class SparkAtomBombController
{
    public enum UiStage { Ready, Ascent, Dive, Cooldown }

    /// <summary>Seconds from detonation until the slot is Ready again.</summary>
    public const float CooldownDuration = 12f;

    private const float BayCloseSeconds = 0.8f;
    private const float BombLengthM = 5f;
    private const float BombDiameterM = 1.1f;
    /// <summary>Nuke driver scale in units: fireball radius 1.05×, cloud rise 2.8×.</summary>
    private const float NukeScale = 90f;
    private const float EmpRadius = 150f;
    private const float EmpSeconds = 0.8f;
    /// <summary>How long targets inside the EMP shell stay disabled.</summary>
    private const float EmpDisableSeconds = 8f;
    private const float EmpBlindSeconds = 2.5f;

    private static SparkAtomBombFlight _bomb;
    private static float _cooldownUntil;

    /// <summary>
    /// Zeroes the slot at each play start, like SparkAtomRetaliation, so a disabled domain reload
    /// cannot carry a cooldown over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetSession()
    {
        _bomb = null;
        _cooldownUntil = 0f;
    }

    /// <summary>
    /// Read from the bomb while it exists and from the clock after; a bomb destroyed without
    /// detonating (ship or scene gone) compares equal to null, so the slot falls back to Ready.
    /// </summary>
    public static UiStage Ui
    {
        get
        {
            if (_bomb != null) return _bomb.InDive ? UiStage.Dive : UiStage.Ascent;
            return Time.time < _cooldownUntil ? UiStage.Cooldown : UiStage.Ready;
        }
    }

    /// <summary>Part of the current stage still to run, 1 → 0; 0 when Ready.</summary>
    public static float UiFillRemaining
    {
        get
        {
            if (_bomb != null) return _bomb.Remaining01;
            return Mathf.Clamp01((_cooldownUntil - Time.time) / CooldownDuration);
        }
    }

    /// <summary>True once the bomb has left the bay and until it detonates.</summary>
    public static bool CanManualDetonate => _bomb != null && _bomb.Released;

    public static bool IsBusy => _bomb != null;

    public static bool TryManualDetonate()
    {
        if (!CanManualDetonate) return false;
        Detonate(_bomb);
        return true;
    }

    public static bool TryLaunch(Transform ship)
    {
        if (ship == null || Ui != UiStage.Ready) return false;

        var bay = SparkAtomBay.Ensure(ship);
        // A lock on a target that already died is ignored, and the bomb flies straight ahead.
        SparkTargetable target = SparkTargetLock.Current;
        if (target != null && target.IsDestroyed) target = null;

        _bomb = BuildBomb().AddComponent<SparkAtomBombFlight>();
        _bomb.Begin(ship, bay, target);
        return true;
    }

    /// <summary>
    /// Ends the flight: the nuke driver takes over at the bomb's position, the EMP reaches what is
    /// inside its shell, the counter-strike is told, the bay closes and the cooldown starts.
    /// </summary>
    internal static void Detonate(SparkAtomBombFlight bomb)
    {
        // Only the bomb in flight counts, so arrival and a click in the same frame detonate once.
        if (bomb == null || bomb != _bomb) return;
        _bomb = null;
        _cooldownUntil = Time.time + CooldownDuration;
        bomb.Detonated = true;

        Vector3 at = bomb.transform.position;
        var host = new GameObject("Spark_AtomNuke");
        host.transform.position = at;
        Transform shell = BuildEmpShell(host.transform, out Material empMat);
        host.AddComponent<SparkAtomNukeDriver>().BootEmpThenNuke(NukeScale, shell, empMat, EmpRadius, EmpSeconds);

        ApplyEmpPulse(at, bomb.Ship);
        SparkAtomRetaliation.OnAtomDetonated(bomb.Ship, bomb.Target != null ? bomb.Target.transform : null);
        if (bomb.Bay != null) bomb.Bay.BeginClose(BayCloseSeconds);
        Object.Destroy(bomb.gameObject);
    }

    /// <summary>
    /// Builds the nuke's flash light, the rising mushroom (cap, ring and stem under one lift
    /// transform) and the boom and rumble sources on the host (no clip: the game ships no audio
    /// art). The driver sets every level.
    /// </summary>
    public static void BuildNukeBody(GameObject host, float scale, out Light flash, out Transform lift,
        out AudioSource boom, out AudioSource rumble)
    {
        var flashGo = new GameObject("NukeFlash");
        flashGo.transform.SetParent(host.transform, false);
        flash = flashGo.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = Color.white;
        flash.intensity = 0f;
        flash.range = scale * 3.8f;
        flash.shadows = LightShadows.None;

        var liftGo = new GameObject("MushroomLift");
        liftGo.transform.SetParent(host.transform, false);
        lift = liftGo.transform;
        Part(lift, PrimitiveType.Sphere, "Cap", Vector3.zero,
            new Vector3(1.7f, 0.75f, 1.7f) * scale, new Color(1f, 0.5f, 0.16f, 1f));
        Part(lift, PrimitiveType.Cylinder, "Ring", new Vector3(0f, -0.22f * scale, 0f),
            new Vector3(2.3f, 0.05f, 2.3f) * scale, new Color(0.62f, 0.36f, 0.22f, 1f));
        // The stem hangs from the cap (a cylinder is 2 high at scale 1, so 1.4 gives 2.8×scale):
        // once the lift has risen its full 2.8×scale, the stem reaches back down to the blast
        // point.
        Part(lift, PrimitiveType.Cylinder, "Stem", new Vector3(0f, -1.4f * scale, 0f),
            new Vector3(0.38f, 1.4f, 0.38f) * scale, new Color(0.5f, 0.28f, 0.16f, 1f));

        boom = host.AddComponent<AudioSource>();
        boom.playOnAwake = false;
        boom.loop = false;
        boom.volume = 1f;

        // The rumble starts silent; the driver raises, bends and stops it.
        rumble = host.AddComponent<AudioSource>();
        rumble.playOnAwake = false;
        rumble.loop = true;
        rumble.volume = 0f;
    }

    private static GameObject BuildBomb()
    {
        float len = SparkWorldScale.MetersToUnits(BombLengthM);
        float dia = SparkWorldScale.MetersToUnits(BombDiameterM);
        var root = new GameObject("Spark_AtomBomb");
        // A capsule is 2 high along Y at scale 1; turned 90° about X it lies along the bomb's
        // forward axis.
        var body = Part(root.transform, PrimitiveType.Capsule, "Body", Vector3.zero,
            new Vector3(dia, len * 0.5f, dia), new Color(0.3f, 0.33f, 0.3f, 1f));
        body.localRotation = Quaternion.Euler(90f, 0f, 0f);
        Part(root.transform, PrimitiveType.Sphere, "Burner", new Vector3(0f, 0f, -len * 0.5f),
            Vector3.one * dia * 0.7f, new Color(1f, 0.55f, 0.15f, 1f));
        return root;
    }

    private static Transform BuildEmpShell(Transform host, out Material mat)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "EmpShell";
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(host, false);

        // Same shader order as the driver's hot bubble; the navy rim is the colour the driver
        // falls back to when the shader has no _RimColor.
        var shader = Shader.Find("SPARK/EmpRim");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        mat = new Material(shader);
        var navy = new Color(0.42f, 0.72f, 1.10f, 0.95f);
        if (mat.HasProperty("_RimColor")) mat.SetColor("_RimColor", navy);
        if (mat.HasProperty("_RimPower")) mat.SetFloat("_RimPower", 2.6f);
        if (mat.HasProperty("_RimStrength")) mat.SetFloat("_RimStrength", 1.35f);
        if (mat.HasProperty("_FillAlpha")) mat.SetFloat("_FillAlpha", 0f);
        if (mat.HasProperty("_ShimmerSpeed")) mat.SetFloat("_ShimmerSpeed", 9f);
        if (mat.HasProperty("_ShimmerAmp")) mat.SetFloat("_ShimmerAmp", 0.12f);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", navy);
        mat.renderQueue = 3200;

        var mr = go.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
        return go.transform;
    }

    /// <summary>
    /// The EMP reaches gun-sight targets whose origin lies inside the shell's full radius, and
    /// blinds the pilot HUD when the ship itself is inside.
    /// </summary>
    private static void ApplyEmpPulse(Vector3 at, Transform ship)
    {
        float r2 = EmpRadius * EmpRadius;
        var targets = Object.FindObjectsByType<SparkGunSightTarget>(FindObjectsSortMode.None);
        for (int i = 0; i < targets.Length; i++)
        {
            var t = targets[i];
            if (t != null && (t.transform.position - at).sqrMagnitude <= r2)
                t.ApplyEmp(EmpDisableSeconds);
        }
        if (ship != null && (ship.position - at).sqrMagnitude <= r2)
            SparkPilotHud.ApplyEmpBlind(EmpBlindSeconds);
    }

    private static Transform Part(Transform parent, PrimitiveType type, string name, Vector3 localPos,
        Vector3 localScale, Color color)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = localScale;
        var mr = go.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Sprites/Default"));
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
        return go.transform;
    }
}

/// <summary>
/// Flies one atom bomb: rides the stow point while the bay doors open, drops clear and climbs
/// while keeping the ship's drift, then dives onto the aim point along a curve that starts on the
/// launch heading, and reaches it exactly when the dive time runs out.
/// </summary>
public class SparkAtomBombFlight : MonoBehaviour
{
    private const float BayOpenSeconds = 0.6f;
    private const float RiseSeconds = 1.9f;
    private const float RiseDrop = 10f;
    private const float RiseHeight = 45f;
    private const float RiseForward = 30f;
    private const float DiveSpeed = 300f;
    private const float DiveMinSeconds = 1.4f;
    private const float DiveMaxSeconds = 5.5f;
    /// <summary>Without a lock the bomb dives on a point this far ahead of the launch pose.</summary>
    private const float StraightAheadM = 900f;

    public Transform Ship { get; private set; }
    public SparkAtomBay Bay { get; private set; }
    public SparkTargetable Target { get; private set; }
    public bool Released { get; private set; }
    public bool InDive { get; private set; }
    internal bool Detonated { get; set; }

    private float _launchAt;
    private float _releaseAt;
    private float _diveAt;
    private float _diveDur;
    private Vector3 _up;
    private Vector3 _fwd;
    private Vector3 _releasePos;
    private Vector3 _shipAtRelease;
    private Vector3 _carry;
    private Vector3 _diveFrom;
    private Vector3 _diveCtrl;
    private Vector3 _aim;

    /// <summary>Ascent covers bay opening and climb; the dive counts down its own time.</summary>
    public float Remaining01
    {
        get
        {
            if (InDive) return Mathf.Clamp01(1f - (Time.time - _diveAt) / _diveDur);
            return Mathf.Clamp01(1f - (Time.time - _launchAt) / (_diveAt - _launchAt));
        }
    }

    public void Begin(Transform ship, SparkAtomBay bay, SparkTargetable target)
    {
        Ship = ship;
        Bay = bay;
        Target = target;
        _launchAt = Time.time;
        _releaseAt = _launchAt + BayOpenSeconds;
        _diveAt = _releaseAt + RiseSeconds;
        _up = ship.up;
        _fwd = ship.forward;
        _aim = target != null
            ? target.AimWorld
            : ship.position + ship.forward * SparkWorldScale.MetersToUnits(StraightAheadM);
        if (bay != null) bay.BeginOpen(BayOpenSeconds);
        RideBay();
    }

    private void RideBay()
    {
        if (Bay == null) return;
        transform.position = Bay.StowWorldPoint();
        transform.rotation = Bay.transform.rotation;
    }

    private void Update()
    {
        float now = Time.time;
        if (!Released)
        {
            // The bomb is let go as soon as the doors are open, or at once when the bay is gone.
            if (now < _releaseAt && Bay != null)
            {
                RideBay();
                return;
            }
            Released = true;
            _releasePos = transform.position;
            if (Ship != null)
            {
                _shipAtRelease = Ship.position;
                _up = Ship.up;
                _fwd = Ship.forward;
            }
        }

        Vector3 prev = transform.position;
        if (!InDive)
        {
            // The ship's displacement since release is kept, and frozen if the ship disappears.
            if (Ship != null) _carry = Ship.position - _shipAtRelease;
            float p = Mathf.Clamp01((now - _releaseAt) / RiseSeconds);
            float e = p * p * (3f - 2f * p);
            // Quadratic Bezier from the release point: the control point below makes the bomb
            // sag clear of the belly before it climbs to the apex above and ahead.
            Vector3 ctrl = -_up * RiseDrop + _fwd * (RiseForward * 0.5f);
            Vector3 apex = _up * RiseHeight + _fwd * RiseForward;
            transform.position = _releasePos + _carry + 2f * (1f - e) * e * ctrl + e * e * apex;
            if (now >= _diveAt) StartDive(now);
        }
        else
        {
            // A live target is followed; a lost one keeps its last aim point.
            if (Target != null && !Target.IsDestroyed) _aim = Target.AimWorld;
            float p = Mathf.Clamp01((now - _diveAt) / _diveDur);
            // Squared time accelerates the plunge toward the end.
            float e = p * p;
            transform.position = (1f - e) * (1f - e) * _diveFrom + 2f * (1f - e) * e * _diveCtrl + e * e * _aim;
            if (p >= 1f)
            {
                SparkAtomBombController.Detonate(this);
                return;
            }
        }

        Vector3 step = transform.position - prev;
        if (step.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(step.normalized, _up);
    }

    private void StartDive(float now)
    {
        InDive = true;
        _diveAt = now;
        _diveFrom = transform.position;
        if (Target != null && !Target.IsDestroyed) _aim = Target.AimWorld;
        float dist = Vector3.Distance(_diveFrom, _aim);
        _diveDur = Mathf.Clamp(dist / DiveSpeed, DiveMinSeconds, DiveMaxSeconds);
        // The curve leaves along the launch heading, so a target behind the ship is reached by
        // a turn-over instead of a reversal.
        _diveCtrl = _diveFrom + _fwd * (dist * 0.35f);
    }

    private void OnDestroy()
    {
        // A bomb lost without detonating (ship or scene torn down) must not leave the doors open.
        if (!Detonated && Bay != null) Bay.SnapClosed();
    }
}

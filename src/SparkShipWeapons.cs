/*
 * Spawns gun and rocket projectiles from muzzles found by name under a weapons child of the ship,
 * driven each LateUpdate by the flight controller's firing flags. Awake calls CacheMounts,
 * converts the turret mounts, then calls CacheMounts again; it fills the turret, gun-shot,
 * gun-muzzle and two rocket-muzzle lists, and the public methods and fire paths call it again if
 * those lists are empty. Guns fire one muzzle per interval, taking muzzles in turn, while a rocket
 * salvo fires every rocket muzzle at once using two flight profiles. Each gun shot and rocket gets
 * collisions with the ship turned off, a hit component and a timed destroy, plus a 3D one-shot
 * sound when a clip is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Wires the ship's weapon mounts: hull gun pair, turret pair, belly rocket launcher
/// and wing rocket launchers. Gun/rocket rate and velocity tune here.
/// </summary>
[DefaultExecutionOrder(60)]
[RequireComponent(typeof(ShuttleFlightController))]
public class SparkShipWeapons : MonoBehaviour {
    /// <summary>
    /// Mounts are looked up with Transform.Find directly under the root, so a mount that is renamed
    /// or nested deeper is silently skipped.
    /// </summary>
    const string RootName = "Spark_Weapons";
    const string GunLeftName = "Spark_MG_Left";
    const string GunRightName = "Spark_MG_Right";
    const string TurretLeftName = "Spark_Turret_Left";
    const string TurretRightName = "Spark_Turret_Right";
    const string RocketName = "Spark_Rocket_Launcher";
    const string RocketLeftName = "Spark_Rocket_Left";
    const string RocketRightName = "Spark_Rocket_Right";

    /// <summary>
    /// Name of the child transforms that mark a muzzle under a mount.
    /// </summary>
    const string FirePointName = "FirePoint";

    /// <summary>
    /// Prefabs are instantiated once per shot; turretProjectile falls back to gunProjectile in
    /// CacheMounts, and wingRocketProjectile falls back to rocketProjectile in FireRocket.
    /// </summary>
    [Header("FX")]
    public GameObject gunProjectile;
    public GameObject turretProjectile;
    public GameObject rocketProjectile;
    public GameObject wingRocketProjectile;
    public AudioClip gunShootClip;
    public AudioClip rocketLaunchClip;

    [Header("Rate / ballistics")]
    public float gunFireInterval = 0.11f;
    public float gunMuzzleSpeed = 900f;
    /// <summary>
    /// Rocket speed and lifetime are clamped by EnsureDefaultAssets when Awake runs.
    /// </summary>
    public float rocketMuzzleSpeed = 240f;
    public float gunProjectileLife = 4f;
    public float rocketProjectileLife = 10f;
    public float rocketScale = 1.8f;

    [Header("3D audio (chase-readable)")]
    public float shotAudioMinDistance = 80f;
    public float shotAudioMaxDistance = 900f;
    public float shotAudioVolume = 0.18f;

    [Header("Gun visibility")]
    public float shotTrailWidthMul = 2.8f;
    public float shotLightIntensityMul = 2.4f;
    public float shotParticleSizeMul = 1.7f;

    /// <summary>
    /// One gun muzzle together with the projectile prefab it fires.
    /// </summary>
    struct GunShot {
        public Transform muzzle;
        public GameObject prefab;
    }

    /// <summary>
    /// A gun station's bearing angle to a target and the world position it fires from.
    /// </summary>
    public struct GunLay {
        /// <summary>
        /// Angle is whatever TryLay or WithinArc reports; From is the world point the shot would
        /// leave from.
        /// </summary>
        public float Angle;
        public Vector3 From;
    }

    [Header("Combat aim")]
    public float gunHitDamage = 2.2f;
    public float rocketHitDamage = 14f;
    public float leadSlack = 1f;

    readonly List<SparkGunTurret> _aimTurrets = new List<SparkGunTurret>(4);
    /// <summary>
    /// Holds one entry per _gunMuzzles entry, in the same order, so both lists have equal length
    /// after CacheMounts.
    /// </summary>
    readonly List<GunShot> _gunShots = new List<GunShot>(12);
    readonly List<Transform> _gunMuzzles = new List<Transform>(8);
    readonly List<Transform> _bellyRocketMuzzles = new List<Transform>(2);
    readonly List<Transform> _wingRocketMuzzles = new List<Transform>(4);

    ShuttleFlightController _flight;
    Collider[] _shipColliders;
    Transform _gunL, _gunR;
    /// <summary>
    /// Gun shots are refused until Time.time reaches _nextGunTime; _gunToggle is the _gunShots
    /// index where the round-robin resumes.
    /// </summary>
    float _nextGunTime;
    int _gunToggle;

    void Awake() {
        // Runs first so the clamped values are in place before anything else reads them.
        EnsureDefaultAssets();
        _flight = GetComponent<ShuttleFlightController>();
        // Includes inactive colliders; IgnoreShipColliders pairs each projectile with these.
        _shipColliders = GetComponentsInChildren<Collider>(true);
        CacheMounts();
        EnsureTurrets();
        // Re-cache after turret conversion so _aimTurrets picks up the new pivots.
        CacheMounts();
        SparkGunSight.Ensure(this);
        SparkVlsSalvoController.EnsureDeck(transform);
        SparkRepairSwarmController.EnsureBay(transform);
    }

    /// <summary>
    /// Designer-tunable gun muzzle speed.
    /// </summary>
    public float GunMuzzleSpeed { get { return gunMuzzleSpeed; } }

    /// <summary>
    /// Caches again lazily when the cached muzzle is gone; with no muzzles at all this runs
    /// CacheMounts on every read.
    /// </summary>
    public Transform GunLeft { get { if (_gunL == null) CacheMounts(); return _gunL; } }
    public Transform GunRight { get { if (_gunR == null) CacheMounts(); return _gunR; } }

    /// <summary>
    /// Gun aim origin and forward: the average of the first two muzzles, else the single
    /// muzzle; falls back to the ship transform and returns false when there is none.
    /// </summary>
    public bool TryGetGunAim(out Vector3 origin, out Vector3 forward) {
        // Caches again lazily so callers that run before Awake, or after the hierarchy changes,
        // still get muzzles.
        if (_gunMuzzles.Count == 0) CacheMounts();
        if (_gunMuzzles.Count >= 2) {
            // Midpoint of the first two muzzles: muzzles at (-1,0,0) and (1,0,0) give an origin of
            // (0,0,0).
            origin = (_gunMuzzles[0].position + _gunMuzzles[1].position) * 0.5f;
            forward = (_gunMuzzles[0].forward + _gunMuzzles[1].forward).normalized;
            // Forwards that point almost opposite sum to near zero, so the ship's forward is used
            // instead.
            if (forward.sqrMagnitude < 1e-4f) forward = transform.forward;
            return true;
        }
        if (_gunMuzzles.Count == 1) {
            origin = _gunMuzzles[0].position;
            forward = _gunMuzzles[0].forward;
            return true;
        }
        // No muzzles at all: callers still get a usable ray from the ship, but the false result
        // tells them it is not a gun ray.
        origin = transform.position;
        forward = transform.forward;
        return false;
    }

    /// <summary>
    /// Hands both turret mounts to SparkGunTurret.EnsureHierarchy; without the weapons root nothing
    /// happens, and a missing mount is passed on as null.
    /// </summary>
    void EnsureTurrets() {
        Transform weapons = transform.Find(RootName);
        if (weapons == null) {
            return;
        }
        SparkGunTurret.EnsureHierarchy(weapons.Find(TurretLeftName), false);
        SparkGunTurret.EnsureHierarchy(weapons.Find(TurretRightName), false);
    }

    /// <summary>
    /// Writes the bearing of every gun station (turrets, then fixed guns outside a turret)
    /// that can bear on worldPoint into buffer, each from its own muzzle position.
    /// Returns the number written, at most buffer.Length.
    /// </summary>
    public int CopyBearings(Vector3 worldPoint, GunLay[] buffer) {
        // An empty or null buffer returns 0 before any caching work.
        if (buffer == null || buffer.Length == 0) return 0;
        if (_aimTurrets.Count == 0 && _gunShots.Count == 0) CacheMounts();
        int count = 0;
        // Turrets are written first, so a small buffer fills with turret bearings before any fixed
        // gun gets a slot.
        for (int i = 0; i < _aimTurrets.Count && count < buffer.Length; i++) {
            SparkGunTurret turret = _aimTurrets[i];
            if (turret == null) continue;
            float angle;
            // A turret that cannot lay on the point adds no entry.
            if (!turret.TryLay(worldPoint, out angle)) continue;
            Transform fire = turret.FirePoint;
            buffer[count].Angle = angle;
            // A turret without a FirePoint reports from its own transform.
            buffer[count].From = fire != null ? fire.position : turret.transform.position;
            count++;
        }
        // Fixed mounts that are not part of a turret bear within a fixed cone.
        for (int i = 0; i < _gunShots.Count && count < buffer.Length; i++) {
            Transform muzzle = _gunShots[i].muzzle;
            // Muzzles under a turret were already covered through that turret in the first loop; a
            // turret with several fire points therefore yields a single entry.
            if (muzzle == null || muzzle.GetComponentInParent<SparkGunTurret>() != null) continue;
            float angle;
            // Uses the same 42/28 limits as MuzzleCanBear, so both answers agree for fixed guns.
            if (!SparkGunTurret.WithinArc(muzzle, worldPoint, 42f, 28f, out angle)) continue;
            buffer[count].Angle = angle;
            buffer[count].From = muzzle.position;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Whether this one muzzle can currently bear on worldPoint: through its turret
    /// when it has one, otherwise within the fixed gun cone.
    /// </summary>
    public bool MuzzleCanBear(Transform muzzle, Vector3 worldPoint) {
        if (muzzle == null) return false;
        // GetComponentInParent also finds the muzzle's own component, so any muzzle nested under a
        // turret defers to that turret.
        SparkGunTurret turret = muzzle.GetComponentInParent<SparkGunTurret>();
        float angle;
        if (turret != null) return turret.TryLay(worldPoint, out angle);
        return SparkGunTurret.WithinArc(muzzle, worldPoint, 42f, 28f, out angle);
    }

    void LateUpdate() {
        // Does nothing in edit mode or when the flight controller is missing.
        if (!Application.isPlaying || _flight == null) return;
        // The aim point is computed once, and every turret turns toward it before this frame's
        // shots are spawned.
        Vector3 aim = SparkAim.CombatAimPoint(transform);
        for (int i = 0; i < _aimTurrets.Count; i++) {
            if (_aimTurrets[i] != null) _aimTurrets[i].AimAt(aim);
        }
        // Checked every frame while the flag is set; TryFireGuns applies the rate limit itself.
        if (_flight.GunsFiring) TryFireGuns();
        if (_flight.RocketSalvoRequested) {
            // When linked, the salvo is handed to SparkAquilaWeaponLink and no local rockets are
            // spawned.
            if (SparkAquilaWeaponLink.Linked) SparkAquilaWeaponLink.TryFireSalvo();
            else FireRocket();
        }
    }

    /// <summary>
    /// Clears every list first, so calling it again rebuilds the lists without duplicate entries.
    /// </summary>
    void CacheMounts() {
        _aimTurrets.Clear();
        _gunShots.Clear();
        _gunMuzzles.Clear();
        _bellyRocketMuzzles.Clear();
        _wingRocketMuzzles.Clear();
        Transform weapons = transform.Find(RootName);
        if (weapons == null) return;
        // Collection order sets muzzle order (left gun, right gun, left turret, right turret), and
        // _gunL/_gunR are simply the first two muzzles in that order.
        CollectGunMount(weapons.Find(GunLeftName), gunProjectile);
        CollectGunMount(weapons.Find(GunRightName), gunProjectile);
        GameObject turretPrefab = turretProjectile != null ? turretProjectile : gunProjectile;
        CollectGunMount(weapons.Find(TurretLeftName), turretPrefab);
        CollectGunMount(weapons.Find(TurretRightName), turretPrefab);
        CollectRocketMount(weapons.Find(RocketName), _bellyRocketMuzzles);
        CollectRocketMount(weapons.Find(RocketLeftName), _wingRocketMuzzles);
        CollectRocketMount(weapons.Find(RocketRightName), _wingRocketMuzzles);
        _gunL = _gunMuzzles.Count > 0 ? _gunMuzzles[0] : null;
        _gunR = _gunMuzzles.Count > 1 ? _gunMuzzles[1] : null;
    }

    /// <summary>
    /// Only a SparkGunTurret on the mount itself is registered; one deeper in the mount is not.
    /// </summary>
    void CollectGunMount(Transform mount, GameObject prefab) {
        if (mount == null) return;
        SparkGunTurret turret = mount.GetComponent<SparkGunTurret>();
        if (turret != null) _aimTurrets.Add(turret);
        int before = _gunMuzzles.Count;
        // Collects every FirePoint at any depth, including the mount itself if it bears that name.
        CollectNamed(mount, FirePointName, _gunMuzzles);
        // A mount with no FirePoint fires from its own transform.
        if (_gunMuzzles.Count == before) _gunMuzzles.Add(mount);
        // Pairs only the muzzles this mount added with its prefab.
        for (int i = before; i < _gunMuzzles.Count; i++) {
            _gunShots.Add(new GunShot { muzzle = _gunMuzzles[i], prefab = prefab });
        }
    }

    /// <summary>
    /// Appends to the list it is given, so the left and right wing mounts share one list; a mount
    /// with no FirePoint is used as its own muzzle.
    /// </summary>
    void CollectRocketMount(Transform mount, List<Transform> dst) {
        if (mount == null) return;
        int before = dst.Count;
        CollectNamed(mount, FirePointName, dst);
        if (dst.Count == before) dst.Add(mount);
    }

    /// <summary>
    /// Depth-first and pre-order: a node is added before its children, in child index order.
    /// </summary>
    static void CollectNamed(Transform root, string name, List<Transform> dst) {
        if (root.name == name) dst.Add(root);
        for (int i = 0; i < root.childCount; i++) CollectNamed(root.GetChild(i), name, dst);
    }

    static bool HasNamed(Transform root, string name) {
        if (root.name == name) return true;
        for (int i = 0; i < root.childCount; i++) if (HasNamed(root.GetChild(i), name)) return true;
        return false;
    }

    /// <summary>
    /// Rocket speed at or below 60 becomes 240, rocket life under 6 s becomes 10 s, and shot volume
    /// above 0.35 drops to 0.18.
    /// </summary>
    void EnsureDefaultAssets() {
        if (rocketMuzzleSpeed <= 60f) rocketMuzzleSpeed = 240f;
        if (rocketProjectileLife < 6f) rocketProjectileLife = 10f;
        if (shotAudioVolume > 0.35f) shotAudioVolume = 0.18f;
        gunHitDamage = 2.2f;
        rocketHitDamage = 14f;
    }

    static bool IsLegacyLaserRocket(GameObject prefab) {
        if (prefab == null) return true;
        return prefab.name.IndexOf("LaserController", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static Transform FindFirePoint(Transform mount) {
        if (mount == null) return null;
        Transform fp = mount.Find(FirePointName);
        if (fp != null) return fp;
        Transform yaw = mount.Find("Yaw");
        if (yaw != null) {
            Transform pitch = yaw.Find("Pitch");
            if (pitch != null) {
                fp = pitch.Find(FirePointName);
                if (fp != null) return fp;
            }
        }
        return mount;
    }

    /// <summary>
    /// Fires every gun muzzle at once, ignoring the interval, then a local rocket salvo whether or
    /// not the link is active.
    /// </summary>
    public void DebugBurst() {
        if (_gunShots.Count == 0) CacheMounts();
        // Clears the gun cooldown, so the next TryFireGuns call is not held back.
        _nextGunTime = 0f;
        for (int i = 0; i < _gunShots.Count; i++) {
            GameObject prefab = _gunShots[i].prefab != null ? _gunShots[i].prefab : gunProjectile;
            if (prefab != null) SpawnGun(prefab, _gunShots[i].muzzle, SparkAim.CombatAimPoint(transform));
        }
        FireRocket();
    }

    /// <summary>
    /// Fires at most one muzzle per call, so guns never exceed one shot per interval in total.
    /// </summary>
    void TryFireGuns() {
        if (Time.time < _nextGunTime) return;
        if (_gunShots.Count == 0) CacheMounts();
        if (_gunShots.Count == 0) return;
        Vector3 combatAim = SparkAim.CombatAimPoint(transform);
        int n = _gunShots.Count;
        for (int i = 0; i < n; i++) {
            // Round-robin: with n = 4 and _gunToggle = 3, it tries index 3, then 0, 1, 2; a null
            // muzzle or a missing prefab is passed over for the next one.
            int idx = (_gunToggle + i) % n;
            GunShot shot = _gunShots[idx];
            if (shot.muzzle == null) continue;
            GameObject prefab = shot.prefab != null ? shot.prefab : gunProjectile;
            if (prefab == null) continue;
            // Resumes after the muzzle that fired; a value of n wraps to 0 through the modulo on
            // the next call.
            _gunToggle = idx + 1;
            // The cooldown starts only when a shot actually spawns, so a set with no usable muzzle
            // is tried again on the next frame.
            _nextGunTime = Time.time + Mathf.Max(0.04f, gunFireInterval);
            SpawnGun(prefab, shot.muzzle, combatAim);
            return;
        }
    }

    bool TryHostileAim(out Vector3 aim) {
        aim = SparkAim.CombatAimPoint(transform);
        return SparkAim.LockedTarget(transform) != null;
    }

    Vector3 ResolveHullFireDirection(Transform muzzle) {
        Vector3 origin = muzzle != null ? muzzle.position : transform.position;
        return SparkAim.AimDirHull(transform, origin);
    }

    Vector3 ResolveFreeFireDirection(Transform muzzle) {
        Vector3 origin = muzzle != null ? muzzle.position : transform.position;
        return SparkAim.AimDirFree(transform, origin);
    }

    /// <summary>
    /// Each belly muzzle fires a Torpedo at rocketScale; each wing muzzle fires a DropArc at 0.85
    /// times that scale, floored at 0.5 (1.8 gives 1.53).
    /// </summary>
    void FireRocket() {
        if (_bellyRocketMuzzles.Count == 0 && _wingRocketMuzzles.Count == 0) CacheMounts();
        for (int i = 0; i < _bellyRocketMuzzles.Count; i++) {
            if (_bellyRocketMuzzles[i] != null && rocketProjectile != null) {
                SpawnRocket(rocketProjectile, _bellyRocketMuzzles[i], rocketScale, SparkRocketProfile.Torpedo);
            }
        }
        // Wing launchers fall back to the belly rocket prefab.
        GameObject wingModel = wingRocketProjectile != null ? wingRocketProjectile : rocketProjectile;
        for (int i = 0; i < _wingRocketMuzzles.Count; i++) {
            if (_wingRocketMuzzles[i] != null && wingModel != null) {
                SpawnRocket(wingModel, _wingRocketMuzzles[i], Mathf.Max(0.5f, rocketScale * 0.85f), SparkRocketProfile.DropArc);
            }
        }
    }

    void SpawnGun(GameObject prefab, Transform muzzle, Vector3 aimPoint) {
        if (prefab == null || muzzle == null) return;
        Vector3 toTarget = aimPoint - muzzle.position;
        // Falls back to the hull direction when the aim point lies within 0.01 units of the muzzle
        // and has no usable direction.
        Vector3 dir = toTarget.sqrMagnitude > 1e-4f ? toTarget.normalized : ResolveHullFireDirection(muzzle);
        // Uses the muzzle's up as the roll reference, so the shot is banked like the muzzle.
        Quaternion rot = Quaternion.LookRotation(dir, muzzle.up);
        GameObject go = Instantiate(prefab, muzzle.position, rot);
        go.name = prefab.name + "_Fx";
        // Turns off collisions with the ship before the shot gets speed, so it cannot hit its own
        // hull on the first physics step.
        IgnoreShipColliders(go);
        ApplyVelocity(go, dir * gunMuzzleSpeed);
        AttachHit(go, gunHitDamage, gunProjectileLife, false);
        // Silences the prefab at once; the coroutine repeats this over the next frames.
        SilenceProjectileAudio(go);
        PlayMuzzleOneShot(muzzle, gunShootClip, shotAudioVolume);
        StartCoroutine(BoostGunVisualsNextFrame(go));
        // The projectile lives at least 0.5 s, even if gunProjectileLife is set lower.
        Destroy(go, Mathf.Max(0.5f, gunProjectileLife));
    }

    void SpawnRocket(GameObject prefab, Transform muzzle, float scale, SparkRocketProfile profile) {
        if (prefab == null || muzzle == null) return;
        Vector3 dir = ResolveFreeFireDirection(muzzle);
        Quaternion rot = Quaternion.LookRotation(dir, muzzle.up);
        GameObject go = Instantiate(prefab, muzzle.position, rot);
        go.name = prefab.name + "_Rocket";
        go.transform.localScale = Vector3.one * Mathf.Max(0.5f, scale);
        // Turns on every collider so the rocket can hit something, even if the prefab had them
        // off.
        foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) {
            if (col != null) col.enabled = true;
        }
        Rigidbody rb = go.GetComponent<Rigidbody>();
        // Adds a Rigidbody when the prefab has none, so every rocket gets physics: no gravity, no
        // linear drag and continuous dynamic collision detection for its speed.
        if (rb == null) rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.linearDamping = 0f;
        rb.angularDamping = 0.05f;
        Vector3 inherited = Vector3.zero;
        Rigidbody shipRb = GetComponent<Rigidbody>();
        // The ship's velocity is inherited only when the ship root has a Rigidbody; otherwise
        // launch is from rest.
        if (shipRb != null) inherited = shipRb.linearVelocity;
        // Torpedo: muzzle speed plus a quarter of the ship's velocity. Drop-arc missiles
        // keep the ship's velocity and fall away below and to their own side.
        Vector3 launchVelocity;
        if (profile == SparkRocketProfile.Torpedo) {
            launchVelocity = dir * rocketMuzzleSpeed + inherited * 0.25f;
        } else {
            // Side comes from the muzzle's local x: a muzzle at local x = -2 gives -1, a push of
            // 14 units/s to the ship's left; within 0.05 of the centre line there is no side push.
            float side = transform.InverseTransformPoint(muzzle.position).x;
            if (Mathf.Abs(side) < 0.05f) {
                side = 0f;
            } else {
                side = Mathf.Sign(side);
            }
            // With the ship at 100 units/s forward and dir forward: 128 forward, 22 down and 14
            // sideways.
            launchVelocity = inherited - transform.up * 22f + transform.right * side * 14f + dir * 28f;
        }
        // Removes the prefab's own trails so only the trails built next remain.
        ClearKitTrails(go);
        TrailRenderer coastTrail, boostTrail;
        BuildRocketTrails(go, profile, out coastTrail, out boostTrail);
        SparkRocketLaunch launch = go.GetComponent<SparkRocketLaunch>();
        if (launch == null) launch = go.AddComponent<SparkRocketLaunch>();
        // The drop-arc boost trail is created switched off and handed to SparkRocketLaunch along
        // with the coast trail.
        launch.Configure(profile, dir, rocketMuzzleSpeed, launchVelocity, coastTrail, boostTrail);
        // Runs after the colliders were enabled, so every enabled collider is included in the
        // pairs.
        IgnoreShipColliders(go);
        AttachHit(go, rocketHitDamage, rocketProjectileLife, true);
        PlayMuzzleOneShot(muzzle, rocketLaunchClip, shotAudioVolume * 1.2f);
        Destroy(go, Mathf.Max(1f, rocketProjectileLife));
    }

    /// <summary>
    /// Reuses a SparkProjectileHit already on the prefab, and floors its life at 0.5 s.
    /// </summary>
    static void AttachHit(GameObject go, float damage, float life, bool rocket) {
        if (go == null) return;
        SparkProjectileHit hit = go.GetComponent<SparkProjectileHit>();
        if (hit == null) hit = go.AddComponent<SparkProjectileHit>();
        hit.damage = damage;
        hit.life = Mathf.Max(0.5f, life);
        hit.rocketHit = rocket;
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so the new trails built right after this are
    /// not caught by it.
    /// </summary>
    static void ClearKitTrails(GameObject go) {
        TrailRenderer[] trails = go.GetComponentsInChildren<TrailRenderer>(true);
        for (int i = 0; i < trails.Length; i++) {
            // A trail on the rocket's own root goes alone; on a child it takes its object along.
            if (trails[i] != null) Destroy(trails[i].gameObject == go ? (Object)trails[i] : trails[i].gameObject);
        }
    }

    /// <summary>
    /// Only DropArc gets a coast trail; both profiles get a boost trail, which is longer and wider
    /// for a Torpedo (1.15 s by 0.85 against 0.95 s by 0.48).
    /// </summary>
    static void BuildRocketTrails(GameObject go, SparkRocketProfile profile,
                                  out TrailRenderer coast, out TrailRenderer boost) {
        coast = null;
        boost = null;
        // When Shader.Find returns null, no shared material is created and the trails keep the
        // default material.
        Shader unlit = Shader.Find("Sprites/Default");
        if (profile == SparkRocketProfile.DropArc) {
            coast = MakeTrail(go, "Spark_CoastTrail", new Vector3(0f, 0f, -0.7f), 0.7f, 0.22f, unlit);
            coast.colorGradient = CoastGradient();
            coast.emitting = true;
        }
        boost = MakeTrail(go, "Spark_BoostTrail", new Vector3(0f, 0f, -0.95f),
            profile == SparkRocketProfile.Torpedo ? 1.15f : 0.95f,
            profile == SparkRocketProfile.Torpedo ? 0.85f : 0.48f, unlit);
        boost.colorGradient = profile == SparkRocketProfile.Torpedo
            ? TorpedoGradient() : MissileBoostGradient();
        boost.emitting = profile == SparkRocketProfile.Torpedo;
    }

    /// <summary>
    /// Static, so one material is shared by every ship instance; it is created lazily from the
    /// first non-null shader.
    /// </summary>
    static Material _trailMat;

    /// <summary>
    /// autodestruct is off so the trail object survives when emission stops; emitting starts off
    /// and callers switch it on.
    /// </summary>
    static TrailRenderer MakeTrail(GameObject go, string name, Vector3 localPos, float time, float width, Shader shader) {
        GameObject child = new GameObject(name);
        child.transform.SetParent(go.transform, false);
        child.transform.localPosition = localPos;
        TrailRenderer tr = child.AddComponent<TrailRenderer>();
        tr.time = time;
        tr.minVertexDistance = 0.15f;
        tr.widthMultiplier = width;
        tr.autodestruct = false;
        tr.emitting = false;
        tr.numCapVertices = 2;
        tr.numCornerVertices = 2;
        // One material serves every rocket trail; the colours come from each trail's gradient.
        if (shader != null && _trailMat == null) _trailMat = new Material(shader);
        if (_trailMat != null) tr.sharedMaterial = _trailMat;
        return tr;
    }

    /// <summary>
    /// Each call builds a fresh Gradient; like the other two, its alpha fades to 0 at the tail end.
    /// </summary>
    static Gradient TorpedoGradient() {
        Gradient g = new Gradient();
        g.SetKeys(
            new[] {
                new GradientColorKey(new Color(0.55f, 0.9f, 1f), 0f),
                new GradientColorKey(new Color(0.2f, 0.55f, 1f), 0.4f),
                new GradientColorKey(new Color(0.05f, 0.12f, 0.25f), 1f)
            },
            new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.5f, 0.45f), new GradientAlphaKey(0f, 1f) });
        return g;
    }

    static Gradient MissileBoostGradient() {
        Gradient g = new Gradient();
        g.SetKeys(
            new[] {
                new GradientColorKey(new Color(1f, 0.85f, 0.25f), 0f),
                new GradientColorKey(new Color(1f, 0.35f, 0.05f), 0.4f),
                new GradientColorKey(new Color(0.2f, 0.15f, 0.1f), 1f)
            },
            new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.55f, 0.4f), new GradientAlphaKey(0f, 1f) });
        return g;
    }

    static Gradient CoastGradient() {
        Gradient g = new Gradient();
        g.SetKeys(
            new[] {
                new GradientColorKey(new Color(0.7f, 0.72f, 0.75f), 0f),
                new GradientColorKey(new Color(0.35f, 0.35f, 0.38f), 0.5f),
                new GradientColorKey(new Color(0.1f, 0.1f, 0.1f), 1f)
            },
            new[] { new GradientAlphaKey(0.45f, 0f), new GradientAlphaKey(0.2f, 0.5f), new GradientAlphaKey(0f, 1f) });
        return g;
    }

    /// <summary>
    /// Checks the root first, then the children; with no Rigidbody the velocity is not applied.
    /// </summary>
    void ApplyVelocity(GameObject go, Vector3 velocity) {
        Rigidbody rb = go.GetComponent<Rigidbody>();
        if (rb == null) rb = go.GetComponentInChildren<Rigidbody>();
        if (rb == null) return;
        rb.useGravity = false;
        rb.linearVelocity = velocity;
    }

    /// <summary>
    /// Over the first frames keeps the prefab's own scripts and audio silenced, and
    /// boosts the shot's visuals once the hierarchy is awake.
    /// </summary>
    IEnumerator BoostGunVisualsNextFrame(GameObject go) {
        // Runs for four frames; the visual boost happens once, on the second pass after one frame
        // has passed, and a destroyed projectile ends the loop early.
        for (int i = 0; i < 4; i++) {
            if (go == null) yield break;
            SilenceProjectileAudio(go);
            if (i == 1) BoostShotVisuals(go);
            yield return null;
        }
    }

    /// <summary>
    /// Turns off the listed prefab scripts by their type names and stops and mutes every
    /// AudioSource, so only PlayMuzzleOneShot is heard.
    /// </summary>
    static void SilenceProjectileAudio(GameObject go) {
        if (go == null) return;
        MonoBehaviour[] scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < scripts.Length; i++) {
            if (scripts[i] == null) continue;
            string typeName = scripts[i].GetType().Name;
            if (typeName == "LaserShoot" || typeName == "TurretLookAt" || typeName == "LauncherLookAt") {
                scripts[i].enabled = false;
            }
        }
        AudioSource[] sources = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++) {
            if (sources[i] == null) continue;
            sources[i].Stop();
            sources[i].playOnAwake = false;
            sources[i].loop = false;
            sources[i].mute = true;
            sources[i].volume = 0f;
        }
    }

    void PlayMuzzleOneShot(Transform muzzle, AudioClip clip, float volume) {
        if (muzzle == null || clip == null) return;
        GameObject shotAudio = new GameObject("Spark_ShotAudio3D");
        // Parented to the muzzle so the sound moves with the ship during playback.
        shotAudio.transform.SetParent(muzzle, false);
        shotAudio.transform.localPosition = Vector3.zero;
        shotAudio.transform.localRotation = Quaternion.identity;
        AudioSource src = shotAudio.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 1f;
        // Linear rolloff: shots fade out evenly between min and max distance.
        src.minDistance = Mathf.Max(20f, shotAudioMinDistance);
        src.maxDistance = Mathf.Max(src.minDistance + 10f, shotAudioMaxDistance);
        src.rolloffMode = AudioRolloffMode.Linear;
        src.dopplerLevel = 0f;
        src.volume = Mathf.Clamp01(volume);
        src.playOnAwake = false;
        src.loop = false;
        src.pitch = 1f;
        src.Play();
        // Lives for the clip length divided by the pitch, plus 0.2 s: a 0.5 s clip at pitch 1
        // lasts 0.7 s.
        Destroy(shotAudio, clip.length / Mathf.Max(0.01f, src.pitch) + 0.2f);
    }

    /// <summary>
    /// Multiplies the current values, so each extra call compounds; the coroutine calls it once per
    /// shot.
    /// </summary>
    void BoostShotVisuals(GameObject go) {
        TrailRenderer[] trails = go.GetComponentsInChildren<TrailRenderer>(true);
        for (int i = 0; i < trails.Length; i++) {
            if (trails[i] == null) continue;
            trails[i].widthMultiplier *= Mathf.Max(1f, shotTrailWidthMul);
            // Trails last at least 0.4 s, whatever the prefab set.
            trails[i].time = Mathf.Max(trails[i].time, 0.4f);
        }
        Light[] lights = go.GetComponentsInChildren<Light>(true);
        for (int i = 0; i < lights.Length; i++) {
            if (lights[i] == null) continue;
            lights[i].intensity *= Mathf.Max(1f, shotLightIntensityMul);
            lights[i].range *= 1.6f;
        }
        ParticleSystem[] particles = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < particles.Length; i++) {
            if (particles[i] == null) continue;
            var main = particles[i].main;
            main.startSizeMultiplier *= Mathf.Max(1f, shotParticleSizeMul);
        }
    }

    void IgnoreShipColliders(GameObject projectile) {
        // Fetches the ship colliders again if the Awake cache is empty.
        if (_shipColliders == null || _shipColliders.Length == 0) _shipColliders = GetComponentsInChildren<Collider>(true);
        Collider[] projectileColliders = projectile.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < projectileColliders.Length; i++) {
            if (projectileColliders[i] == null) continue;
            for (int j = 0; j < _shipColliders.Length; j++) {
                // Ship colliders that are disabled when the shot spawns are skipped and keep
                // colliding with it afterwards; the work grows as projectile colliders times ship
                // colliders.
                if (_shipColliders[j] == null || !_shipColliders[j].enabled) continue;
                Physics.IgnoreCollision(projectileColliders[i], _shipColliders[j], true);
            }
        }
    }
}

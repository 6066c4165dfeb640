/*
 * Fires a twelve-missile vertical-launch salvo from a ship: two rounds from each of six deck
 * silos, guided at the ship's locked target or, without one, at a practice target. The static side
 * prepares the silo deck on the ship and resolves the target. It then creates a standalone
 * controller whose coroutine opens each silo hatch, spawns the missiles and closes the hatch
 * again. Each missile is a scaled capsule with trigger colliders, exhaust particles and an unlit
 * nozzle light, and is handed its flight settings through SparkVlsMissile.Configure. Missiles
 * report back through NotifyMissileDone, and the controller destroys itself once launching is over
 * and every missile has reported, or after a fixed timeout in Update.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 12発VLS斉射: 6基のデッキサイロ × 各2発。上昇→カーブ巡航→ロックオン目標(無ければ訓練標的)へ突入。
/// </summary>
public class SparkVlsSalvoController : MonoBehaviour
{
    // デッキの発射口グリッド(Ship局所座標)。
    static readonly Vector3[] SiloLocal = new[]
    {
        new Vector3(-5.2f, 12.6f, -7f), new Vector3(5.2f, 12.6f, -7f),
        new Vector3(-5.2f, 12.6f, -13.5f), new Vector3(5.2f, 12.6f, -13.5f),
        new Vector3(-5.2f, 12.6f, -20f), new Vector3(5.2f, 12.6f, -20f),
    };
    const string SiloPrefabPath =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Props/Update 1.04-Mars Rover & DropShip/Props/P_Guided_Silo_Rocket.prefab";
    const string MissilePrefabPath =
        "Assets/UltimateSpaceshipsCreator/Prefabs/Modules/NightAye/NightAye_Missile.prefab";
    const string PracticeShipPrefabPath =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Props/Update 1.12-Spaceship Falabella & Magellan R1/Spaceship/P_Spaceship_Falabella_FlyMode_B.prefab";
    // シーン配置のスケール参照標的: 主力艦 / Aquila。
    const string TestTargetCapital = "Spark_ScaleRef_UscCapital";
    const string TestTargetAquila = "Spark_ScaleRef_Aquila";
    const string PracticeName = "Spark_Vls_PracticeShip";
    const string DeckRootName = "Spark_Vls_Silos";
    /// <summary>
    /// EnsureDeck reads SiloLocal[i] for every silo index, so SiloCount cannot exceed that array's
    /// six entries. TotalMissiles is written out by hand and has to stay SiloCount × RoundsPerSilo,
    /// because Begin copies it into _pending and the early self-destroy in NotifyMissileDone waits
    /// for _pending to reach zero.
    /// </summary>
    public const int SiloCount = 6;
    public const int RoundsPerSilo = 2;
    public const int TotalMissiles = 12; // 6*2
    /// <summary>
    /// SiloGapSeconds is the pause after one silo finishes before the next silo starts.
    /// WithinSiloStagger is the pause between the two rounds of the same silo. SalvoRoutine and
    /// LaunchWindowSeconds both use these values.
    /// </summary>
    const float SiloGapSeconds = 0.2f;
    const float WithinSiloStagger = 0.22f;

    // --- 発射上昇 → カーブ巡航 ---
    const float RiseHeight = 55f;       // デッキ軸沿いの上昇ストローク
    const float RiseSeconds = 1.85f;
    const float RiseLaunchLeanDeg = 14f;
    const float LoftSeconds = 3.1f;
    const float PairLaneSpread = 9f;
    const float HangSeconds = 0f;       // ハング無し（上昇→水平カーブ巡航へ）
    const float AccelSeconds = 1.8f;
    /// <summary>
    /// ResolveCruiseSpeed scales the ship's top speed by CruiseSpeedMul and then clamps the result
    /// between the floor and the ceiling below.
    /// </summary>
    const float CruiseSpeedMul = 0.9f; // 本船に近い巡航速度
    const float CruiseSpeedFloor = 60f;
    const float CruiseSpeedCeil = 138f;
    const float BoostSpeedMul = 1.85f;
    const float BoostSpeedMin = 119f;
    const float TurnDeg = 105f;
    const float HitDamage = 14f;
    const float HitRadius = 5.2f;
    const float MissileWorldLen = 3.8f;
    const float PracticePlaceFwd = 920f;  // 近距離の訓練標的
    const float PracticePlaceLeft = 380f;
    const float PracticeHp = 9600f;
    /// <summary>
    /// Besides being passed to each missile, FlightLife is also the largest term in the
    /// controller's own timeout in Update.
    /// </summary>
    const float FlightLife = 58f;
    const float ArcHeightMin = 160f;
    const float ArcHeightPerDist = 0.28f;
    const float LoftFanRadius = 42f;
    const float ImpactConeRadius = 4.2f;
    const float DiveSpeedMul = 2.05f;
    public const float DiveConvergeSec = 2.4f;
    // --- 突入コーン ---
    public const float WedgeHalfAngleDeg = 20f;
    public const float WedgeVertAngleDeg = 7f;
    public const float WedgeHalfWidth = 105f;
    public const float WedgeVertHalf = 38f;    // 上下の揺れ幅（横より小さく抑える）
    public const float WedgeDepthHalf = 32f;
    /// <summary>
    /// Every silo gets this uniform local scale, whether it was newly built or kept from an
    /// existing deck.
    /// </summary>
    const float SiloLocalScale = 1.05f;
    // --- サイロ蓋の開閉演出の時間長 ---
    const float HatchOpenSeconds = 0.14f;
    const float HatchHoldSeconds = 0.7f;
    const float HatchCloseSeconds = 0.32f;
    const string ExhaustSmokeTexPath =
        "Assets/Vefects/Free Fire VFX URP/Textures/T_VFX_Smoke_01.tga";
    const string ExhaustGlowTexPath =
        "Assets/Vefects/Free Fire VFX URP/Textures/T_VFX_Glow_01.tga";

    /// <summary>全サイロの発射に要する時間(秒)。</summary>
    public static float LaunchWindowSeconds =>
        SiloCount * SiloGapSeconds + (RoundsPerSilo - 1) * WithinSiloStagger;

    /// <summary>ロックオン目標へVLS斉射12発。成功時true。</summary>
    public static bool TryLaunch(Transform ship)
    {
        // A null ship returns false before any deck or target work is done, so no controller
        // object is created in that case.
        if (ship == null)
            return false;

        // The deck is built before the controller exists because Begin → ResolveMuzzles looks up
        // the silos by name under the ship.
        EnsureDeck(ship);
        Transform target = ResolveTarget(ship);
        if (target == null)
            return false;

        // The controller lives on its own root GameObject, not on the ship. Its lifetime is
        // therefore governed only by NotifyMissileDone and the timeout in Update.
        var go = new GameObject("Spark_VlsSalvo");
        var ctrl = go.AddComponent<SparkVlsSalvoController>();
        ctrl.Begin(ship, target);
        return true;
    }

    /// <summary>機体に固定した発射口デッキ(6基のサイロ)を用意する。</summary>
    public static void EnsureDeck(Transform ship)
    {
        // On a reused deck, EnsureDeck only re-sanitizes it. When silos are missing, the whole
        // deck root is rebuilt rather than topped up.
        if (ship == null)
            return;

        Transform existing = ship.Find(DeckRootName);
        // A root with at least SiloCount children counts as complete. Any extra children are
        // sanitized along with the rest.
        if (existing != null && existing.childCount >= SiloCount)
        {
            SanitizeDeck(existing);
            return;
        }
        if (existing != null)
        {
            // Destroy is deferred to the end of the frame, so the old root is taken off the ship
            // first: a lookup by name this frame finds only the new one.
            existing.SetParent(null, false);
            if (Application.isPlaying)
                Destroy(existing.gameObject);
            else
                DestroyImmediate(existing.gameObject);
            existing = null;
        }

        // The root sits at the ship's origin with identity rotation and unit scale, so each
        // SiloLocal entry is a position directly in ship-local space.
        var root = new GameObject(DeckRootName);
        root.transform.SetParent(ship, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;
        existing = root.transform;

        GameObject template = null;
        for (int i = 0; i < SiloCount; i++)
        {
            GameObject silo;
            if (template != null)
            {
                silo = Object.Instantiate(template);
            }
            else
            {
                // With no template, each silo is a cylinder primitive. Its collider is removed,
                // immediately in edit mode and at end of frame in play mode.
                silo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                var col = silo.GetComponent<Collider>();
                if (col != null)
                {
                    if (Application.isPlaying)
                        Destroy(col);
                    else
                        DestroyImmediate(col);
                }
            }

            // ResolveMuzzles looks silos up by exactly this name, falling back to child order, so
            // renaming here breaks the muzzle lookup.
            silo.name = $"Spark_Vls_Silo_{i}";
            silo.transform.SetParent(existing, false);
            silo.transform.localPosition = SiloLocal[i];
            // 発射口を機体上方へ向ける
            silo.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            silo.transform.localScale = Vector3.one * SiloLocalScale;
            // These two calls are the same ones SanitizeDeck applies to a reused deck, so new and
            // reused silos end up configured the same way.
            DisableKitLauncher(silo);
            EnsureHatch(silo);
        }
    }

    /// <summary>
    /// This runs on every TryLaunch with a complete deck. Children added or edited since the last
    /// launch therefore also get their launcher scripts disabled and a hatch attached.
    /// </summary>
    static void SanitizeDeck(Transform deck)
    {
        for (int i = 0; i < deck.childCount; i++)
        {
            var silo = deck.GetChild(i).gameObject;
            DisableKitLauncher(silo);
            EnsureHatch(silo);
        }
    }

    /// <summary>サイロに蓋(SparkVlsSiloHatch)を付ける。</summary>
    static void EnsureHatch(GameObject silo)
    {
        if (silo == null)
            return;
        // The hatch is added only when absent, so repeated calls never stack several hatches on
        // one silo.
        if (silo.GetComponent<SparkVlsSiloHatch>() == null)
            silo.AddComponent<SparkVlsSiloHatch>();
    }

    /// <summary>キット付属のランチャ・音を止め、コライダーをトリガー化する。見た目のみ残す。</summary>
    static void DisableKitLauncher(GameObject silo)
    {
        if (silo == null)
            return;
        // Passing true includes inactive children, so scripts and audio on disabled sub-objects
        // are also silenced before they can ever be enabled.
        var comps = silo.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < comps.Length; i++)
        {
            var c = comps[i];
            if (c == null)
                continue;
            string n = c.GetType().Name;
            // A script is turned off when its type name is exactly "Launcher" or contains "Guided"
            // with case-sensitive matching. Other behaviours on the silo keep running.
            if (n == "Launcher" || n.IndexOf("Guided", System.StringComparison.Ordinal) >= 0)
                c.enabled = false;
        }
        var sources = silo.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++)
        {
            if (sources[i] == null)
                continue;
            sources[i].playOnAwake = false;
            sources[i].Stop();
            sources[i].enabled = false;
        }

        // Silo colliders become triggers, so neither the ship nor rising missiles physically
        // collide with the silo meshes.
        var cols = silo.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] != null)
                cols[i].isTrigger = true;
        }
    }

    /// <summary>
    /// Small decoys are suppressed even when a lock exists, so every launch clears drone-like
    /// targets first.
    /// </summary>
    static Transform ResolveTarget(Transform ship)
    {
        SuppressSmallDecoyTargets();
        // ロック中の目標を優先する。
        Transform locked = SparkAim.LockedTarget(ship);
        if (locked != null)
            return locked;
        // ロック目標が無い時だけ訓練標的。
        return EnsurePracticeShip(ship);
    }

    static void SuppressSmallDecoyTargets()
    {
        // 旧訓練標的・ドローン等の小標的を無効化する(スケール参照標的は除く)。
        var targets = Object.FindObjectsByType<SparkGunSightTarget>(FindObjectsSortMode.None);
        // FindObjectsByType with its default setting returns only active objects, so targets
        // deactivated by an earlier call are not visited again.
        for (int i = 0; i < targets.Length; i++)
        {
            var t = targets[i];
            if (t == null)
                continue;
            string name = t.gameObject.name;
            // The two scale reference targets and the practice ship are skipped here on purpose.
            // EnsurePracticeShip looks for them next, and deactivating them would hide them from
            // GameObject.Find.
            if (name == TestTargetCapital || name == TestTargetAquila || name == PracticeName)
                continue;
            // Matching ignores case, so any target whose name contains "drone" or "practice" in
            // any casing is deactivated.
            if (name.IndexOf("Drone", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Practice", System.StringComparison.OrdinalIgnoreCase) >= 0)
                t.gameObject.SetActive(false);
        }
    }

    /// <summary>兵装の照準点。SparkAim.AimPoint に委譲する。</summary>
    public static Vector3 ResolveWeaponAimPoint(Transform ship)
    {
        return SparkAim.AimPoint(ship);
    }

    static Vector3 ResolvePracticeAimDir(Transform ship, Vector3 from)
    {
        return SparkAim.AimDirFree(ship, from);
    }

    /// <summary>
    /// Example: with the aim direction along world +Z and up = +Y, right = Cross(Y, Z) = +X. The
    /// target is then placed at ship + 920 Z − 380 X − 28 Y, ahead, to the left and slightly below.
    /// </summary>
    static void ComputePracticePlace(Transform ship, out Vector3 place, out Vector3 aimFlat, out Vector3 up)
    {
        up = Vector3.up;
        Vector3 fwd = ResolvePracticeAimDir(ship, ship.position);
        aimFlat = Vector3.ProjectOnPlane(fwd, up).normalized;
        // The aim is flattened onto the horizontal plane. If that leaves almost nothing, as when
        // aiming straight up or down, the ship's flattened forward is tried next, then world
        // forward.
        if (aimFlat.sqrMagnitude < 0.01f)
            aimFlat = Vector3.ProjectOnPlane(ship.forward, up).normalized;
        if (aimFlat.sqrMagnitude < 0.01f)
            aimFlat = Vector3.forward;
        var right = Vector3.Cross(up, aimFlat);
        if (right.sqrMagnitude < 0.01f)
            right = Vector3.right;
        else
            right.Normalize();
        // 前方は遠すぎない位置、横は左へずらし、やや下に置く
        place = ship.position + aimFlat * PracticePlaceFwd
                              - right * PracticePlaceLeft
                              - up * 28f;
    }

    /// <summary>訓練標的にコライダーと SparkGunSightTarget を用意し、HPを訓練用に揃える。</summary>
    static void BindPracticeTarget(GameObject go, bool fresh)
    {
        if (go == null)
            return;
        // Colliders are made solid before the HP is adjusted, so the target can be hit by the time
        // any missile reaches it.
        EnsureSolidColliders(go);
        var sight = go.GetComponent<SparkGunSightTarget>();
        if (sight == null)
        {
            sight = go.AddComponent<SparkGunSightTarget>();
            fresh = true;
        }
        const float firingServiceHp = PracticeHp;
        const float firingServiceStale = 40f;
        const float firingDamageScale = 0.9f;
        // oldMax is read before maxHp is raised, and it is floored at 0.01 so the ratio below
        // never divides by zero. Example: maxHp 100 with hp 50 is not stale stock, so hp becomes
        // 50 × (9600 / 100) = 4800.
        float oldMax = Mathf.Max(0.01f, sight.maxHp);
        float oldHp = sight.hp;
        if (sight.maxHp < firingServiceHp)
            sight.maxHp = firingServiceHp;
        // A fresh target, whether newly created or newly given a SparkGunSightTarget, always
        // starts at 9600/9600 whatever values it had before.
        if (fresh)
        {
            sight.maxHp = firingServiceHp;
            sight.hp = firingServiceHp;
        }
        else if (oldMax < firingServiceHp - 0.01f)
        {
            // 小さな旧上限でほぼ無傷なら満タンに、それ以外は比率を保って引き上げる。
            bool wasFreshStock = oldMax <= firingServiceStale + 0.01f && oldHp >= oldMax * firingDamageScale;
            // Example: maxHp 40 with hp 38 passes, since 38 ≥ 36, and is refilled to 9600. With hp
            // 20 it fails and scales to 20 × 240 = 4800. A dead target at hp 0 is clamped up to 1.
            if (wasFreshStock)
                sight.hp = firingServiceHp;
            else
                sight.hp = Mathf.Clamp(oldHp * (firingServiceHp / oldMax), 1f, firingServiceHp);
        }
        else if (sight.maxHp >= firingServiceHp - 0.01f && sight.hp > 0f && sight.hp <= firingServiceStale + 0.01f)
        {
            // 上限は訓練用なのにHPだけ旧値のままなら満タンに戻す。
            sight.hp = firingServiceHp;
        }
    }

    /// <summary>スケール参照標的→既存訓練標的→新規訓練標的の順に標的を解決する。</summary>
    static Transform EnsurePracticeShip(Transform ship)
    {
        // The candidates are tried in a fixed order: the capital reference, the Aquila reference,
        // an existing practice ship, and finally a new cube.
        if (ship == null)
            return null;

        // Aquila is searched only when no capital reference is found. A capital reference parented
        // under the launching ship is rejected, and the search then falls through to the practice
        // ship instead of trying Aquila.
        GameObject go = GameObject.Find(TestTargetCapital);
        if (go == null)
            go = GameObject.Find(TestTargetAquila);
        if (go != null && !go.transform.IsChildOf(ship))
        {
            go.SetActive(true);
            BindPracticeTarget(go, fresh: false);
            return go.transform;
        }

        // An existing practice ship is reused as-is: its position is not recomputed and only its
        // colliders and HP are refreshed.
        GameObject baked = GameObject.Find(PracticeName);
        if (baked != null)
        {
            BindPracticeTarget(baked, fresh: false);
            return baked.transform;
        }

        ComputePracticePlace(ship, out Vector3 place, out Vector3 aimFlat, out Vector3 up);
        // practice is always null at this point, so a cube primitive is always created.
        GameObject practice = null;
        if (practice == null)
            practice = GameObject.CreatePrimitive(PrimitiveType.Cube);

        practice.name = PracticeName;
        practice.transform.position = place;
        // 発射艇の方へ向ける
        practice.transform.rotation = Quaternion.LookRotation(-aimFlat, up);
        practice.transform.localScale = Vector3.one * 1.8f;
        // The body is kinematic and ignores gravity, so it stays where it was placed while still
        // taking part in collisions.
        var rb = practice.GetComponent<Rigidbody>();
        if (rb == null)
            rb = practice.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;

        // fresh: true forces full practice HP even if the primitive already had a sight component.
        BindPracticeTarget(practice, fresh: true);
        return practice.transform;
    }

    static void EnsureSolidColliders(GameObject go)
    {
        // Every existing collider, including those on inactive children, is made solid. A box is
        // added only when the object has no collider at all.
        var cols = go.GetComponentsInChildren<Collider>(true);
        bool any = false;
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null)
                continue;
            cols[i].isTrigger = false;
            any = true;
        }
        if (any)
            return;
        // The fallback box is 8 × 4 × 18 local units on the object's root, so a scale-reference
        // ship without colliders still has a hittable volume.
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(8f, 4f, 18f);
        box.isTrigger = false;
    }

    /// <summary>
    /// These fields are filled once in Begin and read by SalvoRoutine and SpawnOne for the whole
    /// salvo.
    /// </summary>
    Transform _ship;
    Transform _target;
    Transform[] _siloMuzzles;  // siloIndex → ランチャ(無ければサイロroot)
    Transform[] _siloRoots;  // siloIndex → サイロroot(蓋の開閉用)
    Collider[] _shipCols;
    /// <summary>
    /// _cruiseSpeed is the base speed shared by all twelve missiles. Each missile gets it scaled by
    /// its own MissileSpeedMul.
    /// </summary>
    float _cruiseSpeed;

    /// <summary>
    /// _alive holds the missiles that are spawned and not yet reported back. Its capacity is sized
    /// to a full salvo.
    /// </summary>
    readonly List<SparkVlsMissile> _alive = new(TotalMissiles);
    /// <summary>
    /// _pending counts missiles not yet spawned. SpawnOne decrements it only on a successful spawn,
    /// so an early return there leaves it above zero and the controller is then removed only by the
    /// timeout in Update.
    /// </summary>
    int _pending;
    float _startedAt;
    /// <summary>
    /// _launching stays true until SalvoRoutine has finished its last silo, which prevents
    /// self-destruction between spawns when no missile is alive.
    /// </summary>
    bool _launching;

    /// <summary>
    /// Every field is set before StartCoroutine, because a coroutine runs up to its first yield
    /// immediately. The first missile may therefore be spawned inside this call.
    /// </summary>
    void Begin(Transform ship, Transform target)
    {
        _ship = ship;
        _target = target;
        _cruiseSpeed = ResolveCruiseSpeed(ship);
        _launching = true;
        _startedAt = Time.time;
        _pending = TotalMissiles;
        // Ship colliders are captured once, so colliders added to the ship after launch are not
        // excluded from missile collisions.
        _shipCols = ship.GetComponentsInChildren<Collider>(true);
        // A silo missing from the deck leaves null in both arrays. SpawnOne then falls back to
        // SiloLocal, and GetHatch returns null so no hatch wait occurs for it.
        _siloMuzzles = ResolveMuzzles(ship, out _siloRoots);

        SparkCombatFx.PlaySwarmLaunch(ship.position + ship.up * 2f);
        StartCoroutine(SalvoRoutine());
    }

    /// <summary>
    /// Each silo is looked up by its expected name first, then by child index. Its muzzle is the
    /// child named P_Guided_Launcher if present, otherwise the silo root.
    /// </summary>
    static Transform[] ResolveMuzzles(Transform ship, out Transform[] roots)
    {
        var muzzles = new Transform[SiloCount];
        roots = new Transform[SiloCount];
        Transform deck = ship != null ? ship.Find(DeckRootName) : null;
        if (deck != null)
        {
            for (int i = 0; i < SiloCount; i++)
            {
                Transform siloRoot = deck.Find($"Spark_Vls_Silo_{i}");
                if (siloRoot == null && i < deck.childCount)
                    siloRoot = deck.GetChild(i);
                if (siloRoot == null)
                    continue;
                roots[i] = siloRoot;
                // Attaching the hatch here too means decks whose silos were added by other means
                // still have a hatch for SalvoRoutine to open.
                EnsureHatch(siloRoot.gameObject);
                Transform launcher = siloRoot.Find("P_Guided_Launcher");
                muzzles[i] = launcher != null ? launcher : siloRoot;
            }
        }
        return muzzles;
    }

    /// <summary>
    /// Example: with no ShuttleFlightController, 55 × 0.9 = 49.5, which clamps up to 60. A maxSpeed
    /// of 100 gives 90, and 200 gives 180, which clamps down to 138. Any maxSpeed under 8 is
    /// treated as 8.
    /// </summary>
    static float ResolveCruiseSpeed(Transform ship)
    {
        float shipMax = RiseHeight;
        if (ship != null)
        {
            var flight = ship.GetComponent<ShuttleFlightController>();
            if (flight != null)
                shipMax = Mathf.Max(8f, flight.maxSpeed);
        }
        return Mathf.Clamp(shipMax * CruiseSpeedMul, CruiseSpeedFloor, CruiseSpeedCeil);
    }

    /// <summary>
    /// With every hatch present, one silo takes 0.14 s of opening plus 0.22 s of stagger. The salvo
    /// therefore spans 6 × 0.36 + 5 × 0.2 = 3.16 seconds.
    /// </summary>
    IEnumerator SalvoRoutine()
    {
        for (int silo = 0; silo < SiloCount; silo++)
        {
            // Waiting on OpenRoutine delays this silo's first round until its hatch animation
            // finishes. Silos without a hatch fire at once.
            var hatch = GetHatch(silo);
            // 蓋が開いてから撃つ。
            if (hatch != null)
                yield return hatch.OpenRoutine(HatchOpenSeconds);
            for (int r = 0; r < RoundsPerSilo; r++)
            {
                SpawnOne(silo, r);
                // Only the gap between rounds is waited on, so the final round of a silo leads
                // straight into the hatch close and the silo gap.
                if (r < RoundsPerSilo - 1)
                    yield return new WaitForSeconds(WithinSiloStagger);
            }
            // 一呼吸置いて蓋を閉じる。
            if (hatch != null)
                StartCoroutine(hatch.CloseAfterRoutine(HatchHoldSeconds, HatchCloseSeconds));
            // The close is started as a separate coroutine on this controller, so the next silo
            // does not wait for it. Destroying the controller stops any close still in progress.
            if (silo < SiloCount - 1)
                yield return new WaitForSeconds(SiloGapSeconds);
        }
        // From this point, the last missile reporting back through NotifyMissileDone destroys the
        // controller.
        _launching = false;
    }

    /// <summary>発射順に0.5%ずつ遅くして隊列をばらけさせる。</summary>
    static float MissileSpeedMul(int silo, int round)
    {
        // Example: silo 2, round 1 gives index 5 and a multiplier of 1 − 0.025 = 0.975.
        int index = silo * RoundsPerSilo + round; // 0..11
        return 1f - index * 0.005f;              // 0.945..1.0
    }

    SparkVlsSiloHatch GetHatch(int index)
    {
        // Out-of-range indices and an unresolved root both return null, which SalvoRoutine treats
        // as a silo with no hatch.
        if (_siloRoots == null || index < 0 || index >= _siloRoots.Length)
            return null;
        var root = _siloRoots[index];
        if (root == null)
            return null;
        return root.GetComponent<SparkVlsSiloHatch>();
    }

    void SpawnOne(int silo, int round)
    {
        // The ship can be destroyed mid-salvo. In that case this returns without spawning or
        // decrementing _pending.
        if (_ship == null || silo < 0 || silo >= SiloCount)
            return;

        Vector3 up = _ship.up;
        // When the ship's forward is nearly parallel to its up, the unflattened forward is used,
        // so fwdFlat and right are still defined.
        Vector3 fwdFlat = Vector3.ProjectOnPlane(_ship.forward, up);
        if (fwdFlat.sqrMagnitude < 0.01f)
            fwdFlat = _ship.forward;
        fwdFlat.Normalize();
        Vector3 right = Vector3.Cross(up, fwdFlat).normalized;

        // サイロの発射口位置(無ければデッキ局所座標から)
        Vector3 world;
        // The spawn point is lifted 0.35 along ship up above the muzzle. Without a muzzle, the
        // silo's deck position is converted to world space instead.
        if (_siloMuzzles != null && silo < _siloMuzzles.Length && _siloMuzzles[silo] != null)
            world = _siloMuzzles[silo].position + up * 0.35f;
        else
            world = _ship.TransformPoint(SiloLocal[Mathf.Clamp(silo, 0, SiloLocal.Length - 1)]);

        // 1発目と2発目は横・前後に、サイロ列ごとに上下にずらす。
        float lateralLane = round == 0 ? -1f : 1f;
        // Integer division pairs the silos into rows: silos 0–1 give −1, 2–3 give 0 and 4–5 give
        // +1. Round 0 shifts −2.4 right and −1.6 forward, round 1 does the opposite, and each row
        // rises 0.45 above the previous one.
        float noseLane = (silo / 2) - 1f;
        world += right * (lateralLane * 2.4f);
        world += fwdFlat * (lateralLane * 1.6f);
        world += up * (noseLane * 0.45f);

        float speedMul = MissileSpeedMul(silo, round); // 発射順が後ほど遅い
        // Example: at a cruise speed of 90, the last missile (multiplier 0.945) flies at 85.05.
        float speed = _cruiseSpeed * speedMul;

        // The missile's forward is aimed along ship up, and its own up along ship forward, so it
        // leaves the silo nose-up with its back toward the bow.
        var go = BuildMissileVisual(world, Quaternion.LookRotation(up, _ship.forward));
        go.name = $"Spark_VlsMissile_{silo}_r{round}";
        // This call runs before Configure, so the new missile cannot collide with the ship at any
        // point of its flight.
        IgnoreShip(go);

        Vector3 inheritVel = Vector3.zero;
        // The ship's Rigidbody velocity at the moment of spawn is passed on, so missiles fired
        // from a moving ship start with its motion.
        var rb = _ship.GetComponent<Rigidbody>();
        if (rb != null)
            inheritVel = rb.linearVelocity;

        var msl = go.AddComponent<SparkVlsMissile>();
        msl.Configure(
            this,
            ship: _ship,
            target: _target,
            up: up,
            flyDir: _ship.forward,
            inheritVelocity: inheritVel,
            silo: silo,
            round: round,
            riseHeight: RiseHeight,
            riseSeconds: RiseSeconds,
            riseLaunchLeanDeg: RiseLaunchLeanDeg,
            loftSeconds: LoftSeconds,
            pairLaneSpread: PairLaneSpread,
            hangSeconds: HangSeconds,
            cruiseSpeed: speed,
            turnDeg: TurnDeg,
            hitDamage: HitDamage,
            hitRadius: HitRadius,
            flightLife: FlightLife,
            arcHeightMin: ArcHeightMin,
            arcHeightPerDist: ArcHeightPerDist,
            loftFanRadius: LoftFanRadius,
            impactConeRadius: ImpactConeRadius,
            diveSpeedMul: DiveSpeedMul,
            accelSeconds: AccelSeconds,
            boostSeconds: RiseSeconds,
            boostSpeedMin: BoostSpeedMin);

        // Each new missile is excluded against every missile already alive. Over the salvo this
        // covers every pair without any pair being repeated.
        for (int i = 0; i < _alive.Count; i++)
        {
            if (_alive[i] != null)
                IgnorePair(go, _alive[i].gameObject);
        }
        _alive.Add(msl);
        // Configure has already run at this point, so the missile is counted as spawned only once
        // it is fully set up.
        _pending--;
    }

    /// <summary>
    /// Every collider of a, inactive ones included, is set to ignore every collider of b. The cost
    /// grows with the product of their collider counts.
    /// </summary>
    static void IgnorePair(GameObject a, GameObject b)
    {
        if (a == null || b == null)
            return;
        var ca = a.GetComponentsInChildren<Collider>(true);
        var cb = b.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < ca.Length; i++)
        {
            if (ca[i] == null)
                continue;
            for (int j = 0; j < cb.Length; j++)
            {
                if (cb[j] != null)
                    Physics.IgnoreCollision(ca[i], cb[j], true);
            }
        }
    }

    /// <summary>ミサイル本体(カプセル)を作り、当たり判定と排気演出を付ける。</summary>
    static GameObject BuildMissileVisual(Vector3 pos, Quaternion rot)
    {
        GameObject go = null;
        if (go == null)
        {
            // The capsule is placed and rotated before it is measured, so the bounds below are
            // world-space and include that rotation.
            go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.transform.position = pos;
            go.transform.rotation = rot;
        }

        // 最大寸法が MissileWorldLen になるよう拡縮する。
        Renderer[] bodies = go.GetComponentsInChildren<Renderer>(true);
        // Bounds start from the first non-null renderer and grow to enclose the rest. A default
        // Bounds would otherwise anchor the box at the world origin.
        Bounds bodyBounds = default;
        bool boundsReady = false;
        for (int i = 0; i < bodies.Length; i++)
        {
            if (bodies[i] == null)
                continue;
            if (!boundsReady)
            {
                bodyBounds = bodies[i].bounds;
                boundsReady = true;
            }
            else
            {
                bodyBounds.Encapsulate(bodies[i].bounds);
            }
        }
        // A default capsule measures 1 × 2 × 1, so originalMax is 2 and bodyScale is 3.8 / 2 =
        // 1.9. With no renderer at all, originalMax is taken as 1.
        float originalMax = boundsReady
            ? Mathf.Max(bodyBounds.size.x, Mathf.Max(bodyBounds.size.y, bodyBounds.size.z))
            : 1f;
        float bodyScale = MissileWorldLen / Mathf.Max(0.05f, originalMax);
        go.transform.localScale = Vector3.one * bodyScale;

        // The body colliders become triggers, so the missile body never pushes against anything
        // physically.
        var bodyCols = go.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < bodyCols.Length; i++)
        {
            if (bodyCols[i] != null)
                bodyCols[i].isTrigger = true;
        }
        // 命中判定用のトリガー球
        var probeGo = new GameObject("HitProbe");
        probeGo.transform.SetParent(go.transform, false);
        var probe = probeGo.AddComponent<SphereCollider>();
        probe.isTrigger = true;
        // This radius is in local units, so with the capsule's scale of 1.9 the probe reaches
        // about 2.28 world units.
        probe.radius = 1.2f;

        // The exhaust is sized from the intended world length, not from the capsule's measured
        // size.
        AttachExhaustFx(go, MissileWorldLen);

        // 既存のTrailRendererは外し、パーティクルに任せる。
        var legacyTrails = go.GetComponentsInChildren<TrailRenderer>(true);
        // Trails are stopped and cleared before being destroyed, so no trail segment is left
        // showing during the frame before Destroy takes effect.
        for (int i = 0; i < legacyTrails.Length; i++)
        {
            if (legacyTrails[i] == null)
                continue;
            legacyTrails[i].emitting = false;
            legacyTrails[i].Clear();
            Object.Destroy(legacyTrails[i]);
        }
        return go;
    }

    // One glow and one smoke material serve every missile.
    static Material _exhaustGlowMat, _exhaustSmokeMat;

    /// <summary>
    /// Glow and smoke each keep one static material. After the first successful call, later
    /// missiles reuse it instead of building new shaders and materials.
    /// </summary>
    static Material MakeExhaustPsMat(bool additive)
    {
        Material made = additive ? _exhaustGlowMat : _exhaustSmokeMat;
        if (made != null)
            return made;
        // The shaders are tried in turn: URP particles first, then the built-in particle shader,
        // then the sprite shader.
        Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (sh == null)
            sh = Shader.Find("Particles/Standard Unlit");
        if (sh == null)
            sh = Shader.Find("Sprites/Default");
        // When no shader is found, null is returned and nothing is cached, so the lookup is tried
        // again on the next call.
        if (sh == null)
            return null;

        var mat = new Material(sh);
        // Each property is set only if the chosen shader has it, so the same code works with any
        // of the three fallback shaders.
        if (mat.HasProperty("_Surface"))
            mat.SetFloat("_Surface", 1f); // transparent
        if (mat.HasProperty("_Blend"))
            mat.SetFloat("_Blend", additive ? 2f : 0f); // 2 additive, 0 alpha
        if (mat.HasProperty("_SoftParticlesEnabled"))
            mat.SetFloat("_SoftParticlesEnabled", 0f);
        mat.DisableKeyword("_SOFTPARTICLES_ON");
        // The additive glow uses SrcAlpha/One, so it brightens whatever lies behind it. The smoke
        // uses SrcAlpha/OneMinusSrcAlpha, so it blends over the background by alpha.
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", additive ? 1 : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Queue 3000 places both materials in the transparent queue, drawn after opaque geometry.
        mat.renderQueue = 3000;

        // When no texture is returned, the material keeps the shader's default texture and is
        // cached that way.
        Texture2D tex = LoadExhaustTex(additive ? ExhaustGlowTexPath : ExhaustSmokeTexPath);
        if (tex != null)
        {
            if (mat.HasProperty("_BaseMap"))
                mat.SetTexture("_BaseMap", tex);
            if (mat.HasProperty("_MainTex"))
                mat.SetTexture("_MainTex", tex);
        }
        if (additive) _exhaustGlowMat = mat;
        else _exhaustSmokeMat = mat;
        return mat;
    }

    /// <summary>排気テクスチャの読み込み。現状はテクスチャなし。</summary>
    static Texture2D LoadExhaustTex(string assetPath)
    {
        return null;
    }

    /// <summary>ノズル炎・排気煙・煙の尾・ノズル光をパーティクルで付ける。</summary>
    static void AttachExhaustFx(GameObject go, float missileLen)
    {
        // L is floored at 1, so every size, offset and range below scales linearly with it.
        // Example: at 3.8 the nozzle sits at z = −0.437, about 0.437 local units behind the
        // centre.
        float L = Mathf.Max(1f, missileLen);
        float localZ = -0.115f * L;
        Vector3 nozzleCenter = new Vector3(0f, 0f, localZ);
        // A 180° turn about Y points each cone emitter's +Z backward, so particles stream out of
        // the tail.
        Quaternion exhaust180 = Quaternion.Euler(0f, 180f, 0f);

        // --- ノズル炎 ---
        var fireGo = new GameObject("NozzleFlame");
        fireGo.transform.SetParent(go.transform, false);
        fireGo.transform.localPosition = nozzleCenter;
        fireGo.transform.localRotation = exhaust180;
        var fire = fireGo.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule fm = fire.main;
        fm.playOnAwake = false;
        fm.loop = true;
        fm.startLifetime = new ParticleSystem.MinMaxCurve(0.09f, 0.18f);
        fm.startSpeed = new ParticleSystem.MinMaxCurve(L * 0.15f, L * 0.72f);
        fm.startSize = new ParticleSystem.MinMaxCurve(L * 0.055f, L * 0.16f);
        fm.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        // World simulation leaves emitted particles behind in the scene, which makes a moving
        // emitter draw a streak along its path.
        fm.simulationSpace = ParticleSystemSimulationSpace.World;
        fm.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
        fm.maxParticles = 220;
        fm.gravityModifier = 0f;
        // AlwaysSimulate keeps the systems running off-screen, so a missile that comes into view
        // already trails its smoke.
        fm.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        ParticleSystem.EmissionModule fe = fire.emission;
        // rateOverTime keeps the flame dense while barely moving. rateOverDistance adds eight more
        // particles per world unit travelled.
        fe.rateOverTime = 260f;
        fe.rateOverDistance = 8f;
        var fShape = fire.shape;
        fShape.enabled = true;
        fShape.shapeType = ParticleSystemShapeType.Cone;
        fShape.angle = 14f;
        fShape.radius = L * 0.042f;
        var fCol = fire.colorOverLifetime;
        fCol.enabled = true;
        var fGr = new Gradient();
        fGr.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(2.4f, 2.2f, 1.5f), 0f),
                new GradientColorKey(new Color(2.1f, 1.25f, 0.22f), 0.28f),
                new GradientColorKey(new Color(1.7f, 0.55f, 0.05f), 0.62f),
                new GradientColorKey(new Color(0.9f, 0.18f, 0.02f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.98f, 0.3f),
                new GradientAlphaKey(0.7f, 0.68f),
                new GradientAlphaKey(0f, 1f),
            });
        fCol.color = fGr;
        var fSize = fire.sizeOverLifetime;
        fSize.enabled = true;
        // The size multiplier grows from 0.55 to 1.15 by 40 % of each particle's life and then
        // shrinks to 0.7, so the flame swells just aft of the nozzle.
        fSize.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.55f, 0f, 2f),
                new Keyframe(0.4f, 1.15f, 0.5f, 0.2f),
                new Keyframe(1f, 0.7f, -0.5f, 0f)));
        var fNoise = fire.noise;
        fNoise.enabled = true;
        fNoise.strength = 0.35f;
        fNoise.frequency = 1.1f;
        fNoise.scrollSpeed = 0.8f;
        fNoise.damping = true;
        var fr = fireGo.GetComponent<ParticleSystemRenderer>();
        fr.renderMode = ParticleSystemRenderMode.Billboard;
        fr.maxParticleSize = L * 0.7f;
        // Lower sorting fudge values sort a system in front of other transparent objects. With −40
        // the flame draws over the smoke (−20), the haze (−12) and the trail (−8).
        fr.sortingFudge = -40f;
        fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        fr.receiveShadows = false;
        fr.sharedMaterial = MakeExhaustPsMat(true);
        // Every system is created stopped and cleared, with playOnAwake off, and the light starts
        // at zero intensity. Nothing in this class starts them.
        fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // --- 排気煙（ノズル直後）---
        var smokeGo = new GameObject("ExhaustSmoke");
        smokeGo.transform.SetParent(go.transform, false);
        smokeGo.transform.localPosition = new Vector3(0f, 0f, localZ - L * 0.012f);
        smokeGo.transform.localRotation = exhaust180;
        var smoke = smokeGo.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule sm = smoke.main;
        sm.playOnAwake = false;
        sm.loop = true;
        sm.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.48f);
        sm.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
        sm.startSize = new ParticleSystem.MinMaxCurve(L * 0.045f, L * 0.11f);
        sm.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        sm.simulationSpace = ParticleSystemSimulationSpace.World;
        sm.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
        // Shape scaling applies the transform's scale only to the emitter shape, not to particle
        // size, so the capsule's 1.9 scale does not inflate the puffs.
        sm.scalingMode = ParticleSystemScalingMode.Shape;
        sm.maxParticles = 110;
        // The small negative gravity makes the exhaust smoke drift slowly upward, opposite world
        // gravity.
        sm.gravityModifier = -0.04f;
        sm.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        ParticleSystem.EmissionModule se = smoke.emission;
        se.rateOverTime = 11f;
        se.rateOverDistance = 4.2f;
        var sShape = smoke.shape;
        sShape.enabled = true;
        sShape.shapeType = ParticleSystemShapeType.Cone;
        sShape.angle = 10f;
        sShape.radius = L * 0.03f;
        var sCol = smoke.colorOverLifetime;
        sCol.enabled = true;
        var sGr = new Gradient();
        sGr.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.92f, 0.9f, 0.88f), 0f),
                new GradientColorKey(new Color(0.78f, 0.76f, 0.76f), 0.4f),
                new GradientColorKey(new Color(0.55f, 0.54f, 0.56f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.42f, 0.1f),
                new GradientAlphaKey(0.28f, 0.5f),
                new GradientAlphaKey(0f, 1f),
            });
        sCol.color = sGr;
        var sSize = smoke.sizeOverLifetime;
        sSize.enabled = true;
        sSize.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.35f, 0f, 2.5f),
                new Keyframe(0.35f, 1.05f, 1.2f, 0.8f),
                new Keyframe(1f, 1.55f, 0.4f, 0f)));
        var sNoise = smoke.noise;
        sNoise.enabled = true;
        sNoise.strength = 0.45f;
        sNoise.frequency = 0.55f;
        sNoise.scrollSpeed = 0.4f;
        sNoise.damping = true;
        var smr = smokeGo.GetComponent<ParticleSystemRenderer>();
        smr.renderMode = ParticleSystemRenderMode.Billboard;
        smr.maxParticleSize = L * 0.55f;
        smr.sortingFudge = -20f;
        smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        smr.receiveShadows = false;
        smr.sharedMaterial = MakeExhaustPsMat(false);
        smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // --- 薄い排気もや ---
        var smoke2Go = new GameObject("ExhaustSmokeHaze");
        smoke2Go.transform.SetParent(go.transform, false);
        smoke2Go.transform.localPosition = new Vector3(0f, 0f, localZ - L * 0.02f);
        smoke2Go.transform.localRotation = exhaust180;
        var smoke2 = smoke2Go.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule s2m = smoke2.main;
        s2m.playOnAwake = false;
        s2m.loop = true;
        s2m.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
        s2m.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.9f);
        s2m.startSize = new ParticleSystem.MinMaxCurve(L * 0.07f, L * 0.16f);
        s2m.simulationSpace = ParticleSystemSimulationSpace.World;
        s2m.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
        s2m.maxParticles = 55;
        s2m.gravityModifier = -0.025f;
        s2m.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        ParticleSystem.EmissionModule s2e = smoke2.emission;
        s2e.rateOverTime = 5.5f;
        s2e.rateOverDistance = 1.8f;
        var s2s = smoke2.shape;
        s2s.enabled = true;
        s2s.shapeType = ParticleSystemShapeType.Cone;
        s2s.angle = 16f;
        s2s.radius = L * 0.036f;
        var s2col = smoke2.colorOverLifetime;
        s2col.enabled = true;
        var s2gr = new Gradient();
        s2gr.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.86f, 0.84f, 0.84f), 0f),
                new GradientColorKey(new Color(0.62f, 0.6f, 0.62f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.14f, 0.15f),
                new GradientAlphaKey(0.08f, 0.55f),
                new GradientAlphaKey(0f, 1f),
            });
        s2col.color = s2gr;
        var s2size = smoke2.sizeOverLifetime;
        s2size.enabled = true;
        s2size.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.5f),
                new Keyframe(0.45f, 1.1f),
                new Keyframe(1f, 1.6f)));
        var s2r = smoke2Go.GetComponent<ParticleSystemRenderer>();
        s2r.renderMode = ParticleSystemRenderMode.Billboard;
        s2r.maxParticleSize = L * 0.7f;
        s2r.sortingFudge = -12f;
        s2r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        s2r.receiveShadows = false;
        s2r.sharedMaterial = MakeExhaustPsMat(false);
        smoke2.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // --- 煙の尾 ---
        var aftGo = new GameObject("SmokeTrail");
        aftGo.transform.SetParent(go.transform, false);
        aftGo.transform.localPosition = new Vector3(0f, 0f, localZ);
        aftGo.transform.localRotation = exhaust180;
        var aft = aftGo.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule atm = aft.main;
        atm.playOnAwake = false;
        atm.loop = true;
        atm.startLifetime = new ParticleSystem.MinMaxCurve(0.42f, 0.72f);
        atm.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 1.2f);
        atm.startSize = new ParticleSystem.MinMaxCurve(L * 0.06f, L * 0.16f);
        atm.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        atm.simulationSpace = ParticleSystemSimulationSpace.World;
        atm.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
        atm.scalingMode = ParticleSystemScalingMode.Shape;
        atm.maxParticles = 85;
        atm.gravityModifier = 0.01f;
        atm.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        ParticleSystem.EmissionModule ate = aft.emission;
        ate.rateOverTime = 6.5f;
        ate.rateOverDistance = 3.6f;
        var atShape = aft.shape;
        atShape.enabled = true;
        atShape.shapeType = ParticleSystemShapeType.Cone;
        atShape.angle = 7f;
        atShape.radius = L * 0.03f;
        var atCol = aft.colorOverLifetime;
        atCol.enabled = true;
        var atGr = new Gradient();
        atGr.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.88f, 0.85f, 0.8f), 0f),
                new GradientColorKey(new Color(0.7f, 0.68f, 0.68f), 0.45f),
                new GradientColorKey(new Color(0.45f, 0.45f, 0.48f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.32f, 0.1f),
                new GradientAlphaKey(0.2f, 0.55f),
                new GradientAlphaKey(0f, 1f),
            });
        atCol.color = atGr;
        var atSize = aft.sizeOverLifetime;
        atSize.enabled = true;
        atSize.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.28f, 0f, 2f),
                new Keyframe(0.35f, 1f, 1.5f, 0.4f),
                new Keyframe(1f, 1.7f, 0.2f, 0f)));
        var atNoise = aft.noise;
        atNoise.enabled = true;
        atNoise.strength = 0.5f;
        atNoise.frequency = 0.42f;
        atNoise.scrollSpeed = 0.28f;
        atNoise.damping = true;
        var atr = aftGo.GetComponent<ParticleSystemRenderer>();
        atr.renderMode = ParticleSystemRenderMode.Billboard;
        atr.maxParticleSize = L * 0.7f;
        atr.sortingFudge = -8f;
        atr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        atr.receiveShadows = false;
        atr.sharedMaterial = MakeExhaustPsMat(false);
        aft.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // ノズル光。初期状態では消灯。
        var glowGo = new GameObject("NozzleGlow");
        glowGo.transform.SetParent(go.transform, false);
        glowGo.transform.localPosition = new Vector3(0f, 0f, localZ + L * 0.006f);
        // The point light sits just aft of the nozzle, with a range of L × 4.2, about 16 units for
        // a 3.8-unit missile.
        var glow = glowGo.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = new Color(1f, 0.72f, 0.28f);
        glow.range = L * 4.2f;
        glow.intensity = 0f;
        glow.shadows = LightShadows.None;
    }

    /// <summary>
    /// This pairs every missile collider with every ship collider captured in Begin, so the cost
    /// grows with the ship's collider count.
    /// </summary>
    void IgnoreShip(GameObject missile)
    {
        if (_shipCols == null || missile == null)
            return;
        var cols = missile.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null)
                continue;
            for (int j = 0; j < _shipCols.Length; j++)
            {
                if (_shipCols[j] != null)
                    Physics.IgnoreCollision(cols[i], _shipCols[j], true);
            }
        }
    }

    /// <summary>
    /// Removing a missile that is not in the list does nothing. Reports that arrive while launching
    /// is still in progress only shrink the list.
    /// </summary>
    public void NotifyMissileDone(SparkVlsMissile m)
    {
        _alive.Remove(m);
        // All three conditions are needed: ending only on _alive being empty would destroy the
        // controller whenever every fired missile had finished before the next silo fired.
        if (!_launching && _pending <= 0 && _alive.Count == 0)
            Destroy(gameObject);
    }

    void Update()
    {
        // Example: 58 + 1.85 + 3.1 + 1.42 + 8 = 72.37 seconds after Begin, the controller is
        // destroyed even if some missiles never reported back.
        if (Time.time - _startedAt > FlightLife + RiseSeconds + LoftSeconds + LaunchWindowSeconds + 8f)
            Destroy(gameObject);
    }
}

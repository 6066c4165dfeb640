using System.Collections.Generic;
using UnityEngine;

public class SparkDroneSwarmController : MonoBehaviour
{
    const string PrefabPath =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Props/Update 1.06-Station Ptolemy/Spaceship/P_Oblivion_Drone_01.prefab";

    const int   DroneCount   = 10;
    const float DropDur      = 0.7f;   // drones separate below the ship
    const float FormDur      = 1.6f;   // glide up into formation
    const float OrbitHoldMin = 1.5f;   // extra dwell below the ship before launch
    const float StrikeStagger = 0.5f;  // seconds between each drone's dive launch
    // Battle-flyby speeds & ranges: drones close to ~38 m, orbit behind the
    // hull, then cross it in a tight razor pass.
    const float FormSpeed    = 28f;
    const float CruiseSpeed  = 52f;
    const float OrbitSpeed   = 38f;
    const float DiveSpeed    = 145f;   // razor pass right through the hull
    const float OrbitRadius  = 38f;    // standoff distance behind the bogey
    const float OrbitEnterDist = 46f;  // once backed off this far, commit to orbit
    const float HitDamage    = 12f;
    const float DroneScale   = 0.11f;
    const float MaxTurnDeg   = 95f;

    // Practice-range fallback when the pilot's spark gun has no locked/soft
    // target: a gun-sight dummy 160 m ahead on the nose, 200 HP so several
    // full swarms don't delete it.
    const float PracticeRange = 160f;
    const float PeelSeconds   = 0.28f;  // formation scatter+climb before committing
    const float RetargetRange = 160f;   // swarm self-retargets within this range

    Transform _ship;
    Transform _target;
    float _spawnedAt;
    Collider[] _shipCols;

    public static bool TryLaunch(Transform ship)
    {
        if (ship == null) return false;

        Transform target = ResolveTarget(ship);
        if (target == null) return false;

        GameObject prefab = LoadPrefab();
        if (prefab == null) return false;

        var go = new GameObject("Spark_DroneSwarm");
        var ctrl = go.AddComponent<SparkDroneSwarmController>();
        ctrl.Begin(ship, target, prefab);
        return true;
    }

    static Transform ResolveTarget(Transform ship)
    {
        // Locked target first, then the gun-sight soft lock, then the best
        // in-cone gun-sight target, then the practice dummy.
        Transform locked = SparkAim.LockedTarget(ship);
        if (locked != null) return locked;

        var sight = ship.GetComponent<SparkGunSight>();
        if (sight != null && sight.HasSoftLock && sight.LockTarget != null)
            return sight.LockTarget;

        SparkGunSightTarget best = null;
        float bestScore = float.MaxValue;
        var candidates = Object.FindObjectsByType<SparkGunSightTarget>(FindObjectsSortMode.None);
        Vector3 origin = ship.position;
        Vector3 fwd = ship.forward;
        for (int i = 0; i < candidates.Length; i++)
        {
            var c = candidates[i];
            if (c == null) continue;
            // This excludes the pilot's own hull and anything parented under it.
            if (c.transform.IsChildOf(ship)) continue; // own ship & own drones
            Vector3 d = c.transform.position - origin;
            float dist = d.magnitude;
            // Targets closer than 8 m or farther than 20 km are ignored.
            if (dist < 8f || dist > 20000f) continue;
            float dot = Vector3.Dot(fwd, d.normalized);
            if (dot < 0.15f) continue;                 // outside the forward cone
            // Example: at 100 m dead ahead (dot 1) the score is 35, and at 100 m near the cone
            // edge (dot 0.15) it is 120. On-nose targets beat off-axis ones up to about 3.4x
            // farther away.
            float score = dist * (1.35f - Mathf.Clamp01(dot));
            if (score < bestScore) { bestScore = score; best = c; }
        }
        if (best != null) return best.transform;

        return EnsurePracticeTarget(ship);
    }

    // Shooting with no lock still launches the swarm: at a dummy 160 m out on
    // the nose, 200 HP so several runs don't end it. An existing dummy is moved
    // back in front of the ship and topped up to at least 40 HP.
    static Transform EnsurePracticeTarget(Transform ship)
    {
        var existing = GameObject.Find("Spark_Swarm_PracticeTarget");
        if (existing != null)
        {
            var sight = existing.GetComponent<SparkGunSightTarget>();
            if (sight == null) sight = existing.AddComponent<SparkGunSightTarget>();
            sight.hp = Mathf.Max(sight.hp, 40f);
            // A reused dummy is snapped back in front of the ship so every no-lock launch has
            // something to fly at.
            existing.transform.position = ship.position + ship.forward * PracticeRange + ship.up * 6f;
            return existing.transform;
        }

        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        go.name = "Spark_Swarm_PracticeTarget";
        go.transform.position = ship.position + ship.forward * PracticeRange + ship.up * 6f;
        go.transform.rotation = Quaternion.LookRotation(-ship.forward, ship.up);
        go.transform.localScale = Vector3.one * 1.4f;
        // The dummy's colliders are made triggers so it never physically blocks the ship or the
        // drones.
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
            if (c != null) c.isTrigger = true;

        var gs = go.GetComponent<SparkGunSightTarget>();
        if (gs == null) gs = go.AddComponent<SparkGunSightTarget>();
        gs.maxHp = 200f;
        gs.hp = 200f;
        return go.transform;
    }

    // Loaded from Resources/SPARK/.
    static GameObject LoadPrefab()
    {
        return Resources.Load<GameObject>("SPARK/P_Oblivion_Drone_01");
    }

    void Begin(Transform ship, Transform target, GameObject prefab)
    {
        _ship       = ship;
        _target     = target;
        _spawnedAt  = Time.time;
        _shipCols   = ship.GetComponentsInChildren<Collider>(true);
        Vector3 shipVel = Vector3.zero;
        var shipRb  = ship.GetComponent<Rigidbody>();
        if (shipRb != null) shipVel = shipRb.linearVelocity;

        // Each drone parks under its own formation slot (2 rows x 5), not stacked.
        for (int i = 0; i < DroneCount; i++)
        {
            // Example: drone 7 has i % 5 = 2, so its column offset is 0 (centre), and i / 5 = 1
            // puts it in the second row, 3.5 m farther back.
            float lateral = (i % 5 - 2) * 1.8f + Random.Range(-0.4f, 0.4f);
            // Below-and-behind so the drop reads row 1 -> row 2.
            float back    = 14f + (i / 5) * 3.5f + Random.Range(0f, 2f);
            float below   = 1.2f + Random.Range(0f, OrbitHoldMin);
            Vector3 spawnPos = ship.TransformPoint(new Vector3(lateral, -below, -back));

            Quaternion lookRot = Quaternion.LookRotation(-ship.forward + ship.up * 0.2f, ship.up);
            var go = Object.Instantiate(prefab, spawnPos, lookRot);
            go.name = "Spark_SwarmDrone_" + i;
            go.transform.localScale = Vector3.one * DroneScale;

            // The marker must be stripped before the drone is tracked, or the swarm and the
            // player's targeting could lock onto its own drones.
            StripEnemyTarget(go);
            IgnoreShip(go);
            SparkCombatFx.TuneDroneFlightAudio(go);

            var agent = go.GetComponent<SparkDroneAgent>();
            if (agent == null) agent = go.AddComponent<SparkDroneAgent>();

            // Stagger the dive launch so the swarm streams out instead of
            // going together: drone 0 goes first, then 0.5 s apart.
            // OrbitHold is relative to the controller clock.
            float orbitHold = OrbitHoldMin + i * StrikeStagger + Random.Range(0f, 0.2f);
            // Inheriting 85% of the ship's velocity keeps the drones from lagging instantly behind
            // a moving ship as they drop away.
            Vector3 ejectVel = shipVel * 0.85f
                + (-ship.forward) * Random.Range(6f, 14f)
                + (-ship.up) * Random.Range(3f, 8f)
                + ship.right * Random.Range(-5f, 5f);
            agent.Configure(this, i, ejectVel, orbitHold);

            _drones.Add(agent);
        }

        // This runs after the loop so every drone exists and each pair is covered once.
        IgnoreDronePairs();

        // One launch cue at spawn rather than one per drone.
        SparkCombatFx.PlaySwarmLaunch(ship.position);
    }

    public Transform Ship   { get { return _ship; } }
    public Transform Target { get { return _target; } }
    public float Age        { get { return Time.time - _spawnedAt; } }

    public float DropSeconds => DropDur;
    public float FormEnd => DropDur + FormDur;
    public float OrbitRadiusValue => OrbitRadius;
    public float OrbitEnter => OrbitEnterDist;
    public float FormSpeedValue => FormSpeed;
    public float CruiseSpeedValue => CruiseSpeed;
    public float OrbitSpeedValue => OrbitSpeed;
    public float DiveSpeedValue => DiveSpeed;
    public float HitDamageValue => HitDamage;
    public float MaxTurnDegValue => MaxTurnDeg;
    public float PeelSecondsValue => PeelSeconds;
    public bool TargetAlive => _target != null;

    // Formation: rows of 5 sweeping back behind and below the ship.
    public Vector3 FormSlot(int index)
    {
        if (_ship == null) return Vector3.zero;
        int col = index % 5 - 2;
        int row = index / 5;
        // Example: index 7 maps to the local point (0, -0.3, -21.5) relative to the ship.
        return _ship.TransformPoint(new Vector3(col * 2.4f, -1.5f + row * 1.2f, -18f - row * 3.5f));
    }

    // Launch slot: ~44 m behind the target along the bearing, each drone
    // spread around the line across the bearing plane.
    public Vector3 TransitAim(int index)
    {
        if (_target == null) return FormSlot(index);
        Vector3 origin = _ship != null ? _ship.position : _target.position;
        Vector3 toTarget = _target.position - origin;
        Vector3 bearing = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized
            : (_ship != null ? _ship.forward : Vector3.forward);
        // The cross product with world up is zero when the bearing is vertical, and the next line
        // catches that.
        Vector3 side = Vector3.Cross(Vector3.up, bearing).normalized;
        if (side.sqrMagnitude < 0.01f) side = _ship != null ? _ship.right : Vector3.right;
        Vector3 up = Vector3.Cross(bearing, side);
        // Indices 0 to 9 step 36 degrees each, so the ten drones cover a full ellipse of 13.3 m by
        // 7.6 m around the bearing line.
        float ang = index * (Mathf.PI / 5f);   // 36 deg around the line
        return _target.position
            - bearing * 43.7f
            + side * (Mathf.Cos(ang) * OrbitRadiusValue * 0.35f)
            + up   * (Mathf.Sin(ang) * OrbitRadiusValue * 0.2f);
    }

    public void NotifyDroneDead(SparkDroneAgent agent)
    {
        // The controller lives only while it has drones, and the last death destroys it.
        _drones.Remove(agent);
        if (_drones.Count == 0)
            Destroy(gameObject);
    }

    void Update()
    {
        // Cleanup also runs here for the case where the ship is gone and no drone ever reported
        // in.
        if (_ship == null && _drones.Count == 0)
        {
            Destroy(gameObject);
            return;
        }
        if (_target == null && _drones.Count > 0)
            HandleLostTarget();
    }

    void HandleLostTarget()
    {
        Transform next = FindNearestRetarget();
        if (next != null)
        {
            _target = next;
            for (int i = 0; i < _drones.Count; i++)
                if (_drones[i] != null) _drones[i].OnSwarmRetarget();
            return;
        }
        // Nothing in range: the whole swarm detonates.
        for (int i = _drones.Count - 1; i >= 0; i--)
            if (_drones[i] != null) _drones[i].Detonate();
    }

    // Nearest live gun-sight target within retarget range of the swarm's
    // reference point, excluding anything on the pilot's own ship.
    Transform FindNearestRetarget()
    {
        Vector3 origin = _ship != null ? _ship.position : transform.position;
        if (_ship == null && _drones.Count > 0)
        {
            // With the ship gone, search around the drones' centroid.
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < _drones.Count; i++)
                if (_drones[i] != null) { sum += _drones[i].transform.position; n++; }
            // Null drones are skipped. If none are left, the origin stays at the controller's own
            // position.
            if (n > 0) origin = sum / n;
        }
        SparkGunSightTarget best = null;
        // The search radius starts at 160 m and shrinks to each closer hit, so the nearest target
        // within range wins.
        float bestDist = RetargetRange;
        var candidates = Object.FindObjectsByType<SparkGunSightTarget>(FindObjectsSortMode.None);
        for (int i = 0; i < candidates.Length; i++)
        {
            var c = candidates[i];
            if (c == null || c.hp <= 0f) continue;
            if (_ship != null && c.transform.IsChildOf(_ship)) continue;
            float d = Vector3.Distance(origin, c.transform.position);
            // Targets within 8 m are skipped, as in the launch search.
            if (d < 8f || d > bestDist) continue;
            bestDist = d;
            best = c;
        }
        return best != null ? best.transform : null;
    }

    void IgnoreShip(GameObject go)
    {
        if (_shipCols == null || go == null) return;
        var cols = go.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null) continue;
            for (int j = 0; j < _shipCols.Length; j++)
            {
                // Disabled ship colliders are skipped, so ignore pairs are only set between
                // colliders that are currently enabled.
                if (_shipCols[j] == null || !_shipCols[j].enabled) continue;
                Physics.IgnoreCollision(cols[i], _shipCols[j], true);
            }
        }
    }

    void IgnoreDronePairs()
    {
        for (int a = 0; a < _drones.Count; a++)
        {
            if (_drones[a] == null) continue;
            var colsA = _drones[a].GetComponentsInChildren<Collider>(true);
            for (int b = a + 1; b < _drones.Count; b++)
            {
                if (_drones[b] == null) continue;
                var colsB = _drones[b].GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colsA.Length; i++)
                {
                    if (colsA[i] == null) continue;
                    for (int j = 0; j < colsB.Length; j++)
                    {
                        if (colsB[j] == null) continue;
                        Physics.IgnoreCollision(colsA[i], colsB[j], true);
                    }
                }
            }
        }
    }

    static void StripEnemyTarget(GameObject go)
    {
        // Targeting hunts this marker by type, so removing it makes the
        // drone invisible to targeting.
        var markers = go.GetComponentsInChildren<SparkGunSightTarget>(true);
        for (int i = 0; i < markers.Length; i++)
            if (markers[i] != null) Object.Destroy(markers[i]);
    }

    /// <summary>
    /// The field initializer runs before Begin, so the list exists when drones are added.
    /// </summary>
    readonly List<SparkDroneAgent> _drones = new List<SparkDroneAgent>(DroneCount);
}

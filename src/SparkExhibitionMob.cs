/*
 * Drives one enemy ship that patrols random waypoints around its home sector, switches to combat
 * when it or a nearby ally sees the player, and fires guns and rocket salvos built from the player
 * shuttle's own weapon prefabs. Configure adds and initialises the component. After that, Update
 * runs each frame: it refreshes the player references and health, ticks the shared fleet orders
 * once per frame, updates aggro and then runs either the patrol step or the combat step. All mobs
 * share static state: the All registry, whose sorted order gives formation slots, plus the fleet
 * order, the formation kind and a per-frame flag that LateUpdate clears.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Exhibition class mobs: patrol a home sector, detect the player, fight under shared fleet orders.
/// </summary>
[DefaultExecutionOrder(49)]
public class SparkExhibitionMob : MonoBehaviour
{
    /// <summary>
    /// These per-class tables are indexed by _classIndex, which Setup clamps to 0..5. MaxSpeed and
    /// TurnRate are used unconverted, as units per second and degrees per second. PatrolSpanM is in
    /// meters and goes through SparkWorldScale.
    /// </summary>
    static readonly float[] MaxSpeed = { 70f, 60f, 50f, 42f, 35f, 28f };
    static readonly float[] TurnRate = { 70f, 60f, 50f, 40f, 32f, 24f };
    static readonly float[] PatrolSpanM = { 3200f, 3600f, 4000f, 4600f, 5200f, 5800f };
    /// <summary>
    /// Shot speeds become the projectile rigidbody's velocity directly. GunSpeed also sets the lead
    /// time in LeadPoint, for rockets as well as for the gun.
    /// </summary>
    const float GunSpeed = 900f;
    const float RocketSpeed = 240f;
    const float GunLife = 4f;
    const float RocketLife = 12f;
    /// <summary>
    /// This is the half-angle of the sight cone. At 88 degrees nearly the whole front hemisphere
    /// counts as visible.
    /// </summary>
    const float VisionHalfAngleDeg = 88f;
    const float AggroHoldSeconds = 10f;
    const float SpawnSafeSeconds = 2.5f;
    const float ShotAudioMin = 80f;
    const float ShotAudioMax = 900f;
    const float ShotAudioVol = 0.18f;

    /// <summary>
    /// Registry of configured mobs, shared by every instance. AssignSlots keeps it sorted by class,
    /// and each mob's index in it is its formation slot.
    /// </summary>
    static readonly List<SparkExhibitionMob> All = new List<SparkExhibitionMob>(8);

    public enum FleetRole { Flanker, Line, Anchor }

    enum CombatMode { Approach, Strafe, Break, Retreat }

    /// <summary>
    /// Fleet-wide order rolled by TickFleetOrders. Each mob copies it only when its own mode timer
    /// runs out, so mobs follow it out of step.
    /// </summary>
    static CombatMode _fleetOrder = CombatMode.Approach;
    /// <summary>
    /// Formation kind cycles 0, 1, 2 and selects a case in FormationPoint.
    /// </summary>
    static int _formationKind;
    static float _nextFleetOrderAt;

    int _classIndex;
    int _slot;
    FleetRole _role;

    Vector3 _home;
    Vector3 _waypoint;
    Vector3 _sectorRight;
    Vector3 _sectorAway;
    Vector3 _sectorUp;

    bool _aggro;
    /// <summary>
    /// Any negative value means "not currently losing sight". UpdateAggro stamps the time on the
    /// first unseen frame and writes -1 whenever the player is seen.
    /// </summary>
    float _lostSightAt = -999f;
    float _spawnedAt;
    float _nextGun;
    float _nextRocket;
    float _nextRouteAt;
    /// <summary>
    /// This starts at 0, so the first combat frame syncs a mode from the fleet at once.
    /// </summary>
    float _combatModeUntil;
    float _strafeSign = 1f;
    CombatMode _combatMode;
    float _bank;
    float _patrolSpeed;
    /// <summary>
    /// Health fraction (0..1) read from SparkGunSightTarget. It feeds the fleet's average and the
    /// personal retreat threshold in SyncLocalModeFromFleet.
    /// </summary>
    float _hpFrac = 1f;

    /// <summary>
    /// Colliders on this mob and its children, inactive ones included, which its own shots are told
    /// to ignore.
    /// </summary>
    Collider[] _ownCols;
    GameObject _gunFx;
    GameObject _rocketFx;
    GameObject _heavyRocketFx;
    AudioClip _gunClip;
    AudioClip _rocketClip;
    ShuttleFlightController _player;
    SparkShipHull _playerHull;
    SparkGunSightTarget _selfHp;

    public int ClassIndex => _classIndex;
    public bool IsAggro => _aggro;
    public Vector3 Home => _home;

    /// <summary>
    /// A null object does nothing. An existing component is reused, so calling this again re-runs
    /// Setup instead of stacking a second mob.
    /// </summary>
    public static void Configure(GameObject go, int classIndex, Vector3 home,
        Vector3 away, Vector3 right, Vector3 up)
    {
        if (go == null) return;
        var mob = go.GetComponent<SparkExhibitionMob>();
        if (mob == null) mob = go.AddComponent<SparkExhibitionMob>();
        mob.Setup(classIndex, home, away, right, up);
    }

    void Setup(int classIndex, Vector3 home, Vector3 away, Vector3 right, Vector3 up)
    {
        // The clamp keeps every table lookup in range; for example, class 9 becomes 5 and -1
        // becomes 0.
        _classIndex = Mathf.Clamp(classIndex, 0, MaxSpeed.Length - 1);
        _home = home;
        // Near-zero axes fall back to world axes. The three axes are only normalised, not made
        // perpendicular to each other.
        _sectorAway = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        _sectorRight = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
        _sectorUp = up.sqrMagnitude > 0.01f ? up.normalized : Vector3.up;
        _spawnedAt = Time.time;
        _ownCols = GetComponentsInChildren<Collider>(true);
        _strafeSign = Random.value < 0.5f ? -1f : 1f;
        // Classes 0-1 become Flankers, 2-3 Line and 4-5 Anchors.
        _role = _classIndex <= 1 ? FleetRole.Flanker
            : _classIndex <= 3 ? FleetRole.Line
            : FleetRole.Anchor;
        _selfHp = GetComponent<SparkGunSightTarget>();

        LoadFx();
        // The Contains guard stops a repeated Configure from adding a duplicate entry, which would
        // skew the slot and count math.
        if (!All.Contains(this)) All.Add(this);
        // Re-sorting reassigns every mob's slot, not just this one's.
        AssignSlots();
        // An immediate pick sets the next re-route only 0.1 s ahead, so the first patrol frames
        // roll a fresh waypoint again almost at once.
        PickPatrolWaypoint(true);
        Vector3 look = _waypoint - transform.position;
        if (look.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(look.normalized, _sectorUp);
    }

    void OnDestroy()
    {
        // Removing the mob and re-sorting closes the gap, so the remaining slots stay contiguous
        // from 0.
        All.Remove(this);
        AssignSlots();
    }

    static void AssignSlots()
    {
        // List.Sort is not stable, so mobs of the same class may trade slots whenever the list is
        // re-sorted.
        All.Sort((a, b) => a._classIndex.CompareTo(b._classIndex));
        for (int i = 0; i < All.Count; i++)
            if (All[i] != null) All[i]._slot = i;
    }

    void LoadFx()
    {
        // Mobs fire the kit shots and clips wired on the player shuttle's weapons. Until the shuttle
        // exists the fields stay null, and TryGun and TryRocket ask again.
        var ship = _player != null ? _player : Object.FindFirstObjectByType<ShuttleFlightController>();
        var weapons = ship != null ? ship.GetComponent<SparkShipWeapons>() : null;
        if (weapons == null) return;
        _gunFx = weapons.gunProjectile;
        _rocketFx = weapons.wingRocketProjectile;
        _heavyRocketFx = weapons.rocketProjectile;
        _gunClip = weapons.gunShootClip;
        _rocketClip = weapons.rocketLaunchClip;
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        // The scene is searched every frame until a shuttle exists; after that it stays cached.
        if (_player == null) _player = Object.FindFirstObjectByType<ShuttleFlightController>();
        if (_player == null) return;
        if (_playerHull == null)
            _playerHull = SparkShipHull.Ensure(_player.transform);
        // A dead player freezes the mob entirely, with no patrol movement either. This return also
        // skips the fleet tick for that frame.
        if (_playerHull != null && _playerHull.IsDead)
        {
            _aggro = false;
            return;
        }

        // The maxHp guard avoids dividing by zero or by a near-zero value.
        if (_selfHp != null && _selfHp.maxHp > 0.01f)
            _hpFrac = Mathf.Clamp01(_selfHp.hp / _selfHp.maxHp);

        // The static flag lets only the first mob that reaches this point in a frame run
        // TickFleetOrders. LateUpdate clears it again after every Update has run.
        if (!_fleetTick)
        {
            _fleetTick = true;
            TickFleetOrders();
        }

        float dt = Time.deltaTime;
        UpdateAggro();
        if (_aggro) TickCombat(dt);
        else TickPatrol(dt);
    }

    void LateUpdate() => _fleetTick = false;

    // A disabled mob (a wreck) drops its aggro, so it holds no ally in combat and no fleet order.
    void OnDisable() => _aggro = false;

    static bool _fleetTick;

    /// <summary>
    /// Example: two mobs in combat at 0.3 and 0.4 health average 0.35, which is below 0.38, so the
    /// order is Retreat whatever the roll. Otherwise a roll below 0.22 gives Retreat (22%), below
    /// 0.55 Approach (33%), below 0.82 Strafe (27%), and the rest Break (18%).
    /// </summary>
    static void TickFleetOrders()
    {
        if (Time.time < _nextFleetOrderAt) return;
        // Orders change at most once every 4.5 to 8.5 s. The timer advances even when no mob is in
        // combat.
        _nextFleetOrderAt = Time.time + Random.Range(4.5f, 8.5f);
        int aggroCount = 0;
        float avgHp = 0f;
        for (int i = 0; i < All.Count; i++)
        {
            var m = All[i];
            if (m == null || !m._aggro) continue;
            aggroCount++;
            avgHp += m._hpFrac;
        }
        // With no mob in combat the order resets to Approach, so the next fight starts from it.
        if (aggroCount <= 0)
        {
            _fleetOrder = CombatMode.Approach;
            return;
        }
        avgHp /= aggroCount;
        float roll = Random.value;
        if (avgHp < 0.38f || roll < 0.22f)
            _fleetOrder = CombatMode.Retreat;
        else if (roll < 0.55f)
            _fleetOrder = CombatMode.Approach;
        else if (roll < 0.82f)
            _fleetOrder = CombatMode.Strafe;
        else
            _fleetOrder = CombatMode.Break;

        // On each roll there is a 45% chance of advancing the formation kind cyclically, 2
        // wrapping to 0.
        if (Random.value < 0.45f)
            _formationKind = (_formationKind + 1) % 3;
    }

    void UpdateAggro()
    {
        // For 2.5 s after Setup the mob cannot aggro, whatever it sees.
        if (Time.time - _spawnedAt < SpawnSafeSeconds)
        {
            _aggro = false;
            return;
        }
        bool saw = CanSeePlayer();
        if (!saw)
        {
            // A mob that cannot see the player still joins in when an ally within 900 m is in
            // combat and sees the player, so allies cannot hold each other in combat once he is gone.
            for (int i = 0; i < All.Count; i++)
            {
                var other = All[i];
                // An ally counts only if it sees the player through its own cone. Assist is
                // therefore one hop, and an aggro chain cannot keep itself alive.
                if (other == null || other == this || !other._aggro || !other.CanSeePlayer()) continue;
                float assistR = SparkWorldScale.MetersToUnits(900f);
                if ((other.transform.position - transform.position).sqrMagnitude
                    <= assistR * assistR)
                {
                    saw = true;
                    break;
                }
            }
        }
        if (saw)
        {
            _aggro = true;
            _lostSightAt = -1f;
            return;
        }
        if (!_aggro)
            return;
        if (_lostSightAt < 0f)
            _lostSightAt = Time.time;
        // This leash measures the player's distance from this mob's home, not the mob's own. For
        // class 0 it is 3200 × 1.15 = 3680 m.
        float leash = SparkWorldScale.MetersToUnits(PatrolSpanM[_classIndex] * 1.15f);
        float homeDist = Vector3.Distance(_player.transform.position, _home);
        float unseenFor = Time.time - _lostSightAt;
        // Combat ends after 10 s unseen, or at once if the player leaves the leash. A new waypoint
        // is rolled straight away.
        if (unseenFor > AggroHoldSeconds || homeDist > leash)
        {
            _aggro = false;
            PickPatrolWaypoint(true);
        }
    }

    bool CanSeePlayer()
    {
        Vector3 to = _player.transform.position - transform.position;
        float dist = to.magnitude;
        float sightM = SparkCombatCanon.VisionRangeM[_classIndex];
        // Sight is a range and cone test only, with no raycast, so nothing blocks it. A player
        // closer than 1 unit counts as unseen.
        if (dist > SparkWorldScale.MetersToUnits(sightM) || dist < 1f) return false;
        return Vector3.Angle(transform.forward, to) <= VisionHalfAngleDeg;
    }

    void TickPatrol(float dt)
    {
        // The mob re-routes when the route timer expires or when it is within 80 m of the
        // waypoint.
        if (Time.time >= _nextRouteAt || Arrived(_waypoint, 80f))
            PickPatrolWaypoint(false);

        Vector3 toWp = (_waypoint - transform.position).normalized;
        FaceAndBank(toWp, dt);
        // The fallback covers a mob whose patrol speed was never rolled, using 55% of its class
        // maximum.
        if (_patrolSpeed < 1f)
            _patrolSpeed = MaxSpeed[_classIndex] * 0.55f;
        MoveForward(_patrolSpeed, dt);
    }

    void TickCombat(float dt)
    {
        // Each mob's own mode lasts until its own timer, so a new fleet order spreads over several
        // seconds.
        if (Time.time >= _combatModeUntil)
            SyncLocalModeFromFleet();

        Vector3 targetPos = _player.transform.position;
        Vector3 toPlayer = targetPos - transform.position;
        float dist = toPlayer.magnitude;
        float minM = SparkWorldScale.MetersToUnits(SparkCombatCanon.PreferMinM[_classIndex]);
        float maxM = SparkWorldScale.MetersToUnits(SparkCombatCanon.PreferMaxM[_classIndex]);
        Vector3 roleAnchor = FormationPoint(targetPos, toPlayer);

        Vector3 desired;
        switch (_combatMode)
        {
            case CombatMode.Retreat:
                // Retreat blends 0.55 toward home, 0.45 away from the player and 0.25 sideways on
                // the mob's strafe side, then normalises.
                desired = (_home - transform.position).normalized * 0.55f
                    + -toPlayer.normalized * 0.45f
                    + _sectorRight * _strafeSign * 0.25f;
                desired.Normalize();
                break;
            case CombatMode.Break:
                // Split from the pack while fleet-ordered to break away.
                Vector3 breakAway = (roleAnchor - transform.position).normalized;
                desired = breakAway * 0.35f
                    + (-toPlayer.normalized + _sectorUp * 0.4f + _sectorRight * _strafeSign * 0.7f).normalized * 0.65f;
                desired.Normalize();
                break;
            case CombatMode.Strafe:
                // Fleet-ordered orbit around the player.
                Vector3 toAnchor = (roleAnchor - transform.position).normalized;
                // The tangent to the player around the sector's up axis vanishes when the player
                // is straight above or below, hence the right-axis fallback.
                Vector3 tangent = Vector3.Cross(toPlayer.normalized, _sectorUp);
                if (tangent.sqrMagnitude < 0.01f) tangent = _sectorRight;
                desired = toAnchor * 0.55f + tangent.normalized * _strafeSign * 0.45f;
                desired = desired.normalized;
                // The orbit is range-corrected: beyond the preferred maximum it bends toward the
                // player, and inside the minimum it bends away.
                if (dist > maxM) desired = (desired + toPlayer.normalized).normalized;
                else if (dist < minM) desired = (desired - toPlayer.normalized).normalized;
                break;
            default:
            {
                // CombatMode.Approach
                Vector3 toRole = roleAnchor - transform.position;
                // Approach first flies to its formation point while more than 40 m from it. It
                // then closes in while beyond 90% of max range, and otherwise mostly slides
                // sideways.
                if (toRole.magnitude > SparkWorldScale.MetersToUnits(40f))
                    desired = toRole.normalized;
                else if (dist > maxM * 0.9f)
                    desired = toPlayer.normalized;
                else
                    desired = (toPlayer.normalized * 0.25f + _sectorRight * _strafeSign * 0.75f).normalized;
                break;
            }
        }

        // Keep the fight near home sector.
        float homeDist = Vector3.Distance(transform.position, _home);
        // The mob's own leash of 1.05 × span overrides every combat mode's direction and turns it
        // straight home.
        float leash = SparkWorldScale.MetersToUnits(PatrolSpanM[_classIndex] * 1.05f);
        if (homeDist > leash)
            desired = (_home - transform.position).normalized;

        FaceAndBank(desired, dt);
        // Speed fractions of the class maximum are 98% in Retreat, 92% in Break, 88% for Flankers
        // and 78% otherwise.
        float speedFrac = _combatMode == CombatMode.Retreat ? 0.98f
            : _combatMode == CombatMode.Break ? 0.92f
            : _role == FleetRole.Flanker ? 0.88f : 0.78f;
        MoveForward(MaxSpeed[_classIndex] * speedFrac, dt);

        Vector3 toTarget = (LeadPoint(targetPos) - transform.position).normalized;
        // A dot above 0.62 means the lead point lies within about 52 degrees of the nose.
        if (Vector3.Dot(transform.forward, toTarget) > 0.62f)
        {
            // While retreating, only fire when the player is close.
            if (_combatMode != CombatMode.Retreat || dist < maxM * 1.2f)
            {
                // Within 85% of vision range the mob fires even when the player is outside its
                // sight cone.
                if (CanSeePlayer() || dist < SparkWorldScale.MetersToUnits(SparkCombatCanon.VisionRangeM[_classIndex] * 0.85f))
                {
                    TryGun(toTarget);
                    TryRocket(toTarget);
                }
            }
        }
    }

    void SyncLocalModeFromFleet()
    {
        // Quirks apply after copying the order, and the low-health check comes last, so below 0.32
        // health the mob always retreats.
        _combatMode = _fleetOrder;
        // Role quirks: flankers may strafe on approach; anchors only break when ordered hard.
        if (_role == FleetRole.Flanker && _fleetOrder == CombatMode.Approach && Random.value < 0.45f)
            _combatMode = CombatMode.Strafe;
        if (_role == FleetRole.Anchor && _fleetOrder == CombatMode.Break && Random.value < 0.5f)
            _combatMode = CombatMode.Approach;
        if (_hpFrac < 0.32f)
            _combatMode = CombatMode.Retreat;
        // A 35% chance flips the strafe side each time a mode is taken, which varies orbit
        // direction and rocket offsets.
        if (Random.value < 0.35f) _strafeSign = -_strafeSign;
        // The mode is held for 3.2 to 7.5 s before the fleet order is read again.
        _combatModeUntil = Time.time + Random.Range(3.2f, 7.5f);
    }

    Vector3 FormationPoint(Vector3 playerPos, Vector3 toPlayer)
    {
        // Forward points from this mob toward the player, so the formation offsets are measured
        // relative to each mob's own approach line.
        Vector3 forward = toPlayer.sqrMagnitude > 0.01f ? toPlayer.normalized : transform.forward;
        Vector3 side = Vector3.Cross(_sectorUp, forward);
        if (side.sqrMagnitude < 0.01f) side = _sectorRight;
        side.Normalize();

        // Spacing grows with class: 140 m for class 0, up to 315 m for class 5.
        float spread = SparkWorldScale.MetersToUnits(140f + _classIndex * 35f);
        // Engage distance is a weighted mix, 55% of the preferred minimum and 45% of the maximum.
        float engage = SparkWorldScale.MetersToUnits(
            SparkCombatCanon.PreferMinM[_classIndex] * 0.55f
            + SparkCombatCanon.PreferMaxM[_classIndex] * 0.45f);
        // This centres the slots around zero. With 5 mobs slots 0..4 become -2..2; with 4 they
        // become -1.5, -0.5, 0.5, 1.5. All.Count counts every registered mob, not only those in
        // combat.
        float slotFactor = _slot - (All.Count - 1) * 0.5f;

        switch (_formationKind)
        {
            case 1: // Spear wedge behind player.
                // The wedge pulls outer slots further back by 0.35 × |slotFactor| × spread. For
                // slotFactor 2 that is an extra 0.7 spread.
                return playerPos - forward * engage + side * (slotFactor * spread)
                    - forward * (Mathf.Abs(slotFactor) * spread * 0.35f);
            case 2: // Weave line with vertical stagger.
                float phase = slotFactor * 0.55f + _slot * 0.4f;
                // The weave places each slot on a circle of radius engage around the player in the
                // side/forward plane, lifted 40 m per slot step.
                return playerPos + (side * Mathf.Sin(phase) + forward * Mathf.Cos(phase)) * -engage
                    + _sectorUp * (slotFactor * SparkWorldScale.MetersToUnits(40f));
            default: // Closed battle line behind.
                return playerPos - forward * engage + side * (slotFactor * spread);
        }
    }

    void PickPatrolWaypoint(bool immediate)
    {
        float span = SparkWorldScale.MetersToUnits(PatrolSpanM[_classIndex]);
        // The waypoint lies within ±60% of span along the away axis and ±90% across, and between
        // -22% and +40% vertically, so it is biased upward.
        float along = Random.Range(-span * 0.6f, span * 0.6f);
        float across = Random.Range(-span * 0.9f, span * 0.9f);
        float vertical = Random.Range(-span * 0.22f, span * 0.4f);
        _waypoint = _home + _sectorAway * along + _sectorRight * across + _sectorUp * vertical;
        // Patrol speed is rolled at 48% to 66% of the class maximum for each new waypoint.
        _patrolSpeed = MaxSpeed[_classIndex] * Random.Range(0.48f, 0.66f);
        _nextRouteAt = Time.time + (immediate ? 0.1f : Random.Range(9f, 18f));
    }

    bool Arrived(Vector3 point, float meters)
    {
        float r = SparkWorldScale.MetersToUnits(meters);
        return (transform.position - point).sqrMagnitude <= r * r;
    }

    Vector3 LeadPoint(Vector3 targetPos)
    {
        Vector3 playerVel = Vector3.zero;
        var rb = _player.GetComponent<Rigidbody>();
        if (rb != null) playerVel = rb.linearVelocity;
        // Lead time is distance divided by gun speed. Rocket aim uses the same lead even though
        // rockets are slower.
        float travel = Vector3.Distance(transform.position, targetPos) / Mathf.Max(1f, GunSpeed);
        return targetPos + playerVel * travel;
    }

    void MoveForward(float speed, float dt)
    {
        // Movement moves the transform directly, with no physics, so it is not stopped by
        // collisions.
        transform.position += transform.forward * (speed * dt);
    }

    void FaceAndBank(Vector3 dir, float dt)
    {
        if (dir.sqrMagnitude < 0.0001f) return;
        dir.Normalize();
        Vector3 fwdFlat = Vector3.ProjectOnPlane(transform.forward, _sectorUp);
        // The sign of the cross product along the sector's up axis tells which way the flat
        // heading must turn. The bank goes to ±28 degrees at 55 degrees per second, and to 0 when
        // no turn is found.
        Vector3 desFlat = Vector3.ProjectOnPlane(dir, _sectorUp);
        float turnSign = 0f;
        if (fwdFlat.sqrMagnitude > 0.001f && desFlat.sqrMagnitude > 0.001f)
            turnSign = Mathf.Sign(Vector3.Dot(Vector3.Cross(fwdFlat.normalized, desFlat.normalized), _sectorUp));
        float targetBank = Mathf.Clamp(-turnSign * 28f, -32f, 32f);
        _bank = Mathf.MoveTowards(_bank, targetBank, 55f * dt);

        Quaternion target = Quaternion.LookRotation(dir, _sectorUp) * Quaternion.Euler(0f, 0f, _bank);
        // The turn is limited by the class turn rate, so heavy classes can take several seconds to
        // reverse.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, TurnRate[_classIndex] * dt);
    }

    // Exhibition mobs fire a light gun cadence tuned from SparkCombatCanon.

    void TryGun(Vector3 aim)
    {
        if (Time.time < _nextGun) return;
        if (_gunFx == null) LoadFx();
        if (_gunFx == null) return;
        // The cooldown is set before spawning, so a prefab that fails later still uses up the
        // shot.
        _nextGun = Time.time + SparkCombatCanon.MobGunInterval[_classIndex];
        // Shots leave 8 m ahead of the nose to clear the hull.
        Vector3 pos = transform.position + transform.forward * SparkWorldScale.MetersToUnits(8f);
        SpawnShot(_gunFx, pos, aim, GunSpeed, SparkCombatCanon.MobGunDamage[_classIndex], GunLife, 1.0f, false, false);
        PlayMuzzleAudio(pos, _gunClip, ShotAudioVol);
    }

    void TryRocket(Vector3 aim)
    {
        // Classes whose salvo count is 0 never fire rockets.
        if (SparkCombatCanon.MobRocketSalvo[_classIndex] <= 0) return;
        if (Time.time < _nextRocket) return;
        if (_rocketFx == null) LoadFx();
        // Classes 4 and up prefer the heavy rocket prefab when the shuttle has one, and their
        // rockets also home on the player.
        GameObject rocketFx = _classIndex >= 4 && _heavyRocketFx != null ? _heavyRocketFx : _rocketFx;
        if (rocketFx == null) return;

        _nextRocket = Time.time + SparkCombatCanon.MobRocketInterval[_classIndex];
        int salvo = SparkCombatCanon.MobRocketSalvo[_classIndex];
        bool seek = _classIndex >= 4;
        for (int r = 0; r < salvo; r++)
        {
            // Example: for a salvo of 3 the offsets are -1, 0, 1. That gives yaw of -7, 0 and +7
            // degrees, lateral spacing of -6, 0 and +6 m, and forward distances of 12, 15 and 18
            // m.
            Vector3 rAim = Quaternion.AngleAxis((r - (salvo - 1) * 0.5f) * 7f, _sectorUp) * aim;
            Vector3 rPos = transform.position
                + transform.forward * SparkWorldScale.MetersToUnits(12f + r * 3f)
                + _sectorRight * SparkWorldScale.MetersToUnits((r - (salvo - 1) * 0.5f) * 6f);
            SpawnShot(rocketFx, rPos, rAim, RocketSpeed, SparkCombatCanon.MobRocketDamage[_classIndex],
                RocketLife, SparkCombatCanon.MobRocketScale[_classIndex], true, seek);
        }
        // One launch sound plays per salvo, not one per rocket, at 1.2× shot volume.
        PlayMuzzleAudio(transform.position + transform.forward * 5f, _rocketClip, ShotAudioVol * 1.2f);
    }

    void SpawnShot(GameObject prefab, Vector3 pos, Vector3 dir, float speed,
        float damage, float life, float scale, bool rocket, bool seek)
    {
        if (dir.sqrMagnitude < 0.0001f) return;
        dir.Normalize();
        // The spawn rotation uses world up, not the sector's up axis.
        GameObject go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(dir, Vector3.up));
        go.name = prefab.name + "_Mob";
        go.transform.localScale = Vector3.one * scale;

        var cols = go.GetComponentsInChildren<Collider>(true);
        foreach (var c in cols)
        {
            if (c == null) continue;
            c.enabled = true;
            // Colliders become triggers and ignore only this mob's currently enabled colliders.
            c.isTrigger = true;
            if (_ownCols != null)
                foreach (var own in _ownCols)
                    if (own != null && own.enabled) Physics.IgnoreCollision(c, own, true);
        }

        var rb = go.GetComponent<Rigidbody>();
        if (rb == null) rb = go.GetComponentInChildren<Rigidbody>();
        if (rb == null) rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.isKinematic = false;
        // Continuous collision detection helps the fast shots register hits instead of passing
        // through thin colliders.
        rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
        rb.linearVelocity = dir * speed;

        var hit = go.GetComponent<SparkProjectileHit>();
        if (hit == null) hit = go.AddComponent<SparkProjectileHit>();
        hit.damage = damage;
        hit.life = life;
        hit.playerHullOnly = true;
        hit.rocketHit = rocket;
        if (seek && _player != null)
        {
            var seekCmp = go.GetComponent<SparkRocketSeek>();
            if (seekCmp == null) seekCmp = go.AddComponent<SparkRocketSeek>();
            seekCmp.target = _player.transform;
            seekCmp.delay = 0.25f;
            // Class 5 homing rockets turn at 55 degrees per second and class 4 at 70. They start
            // steering 0.25 s after launch.
            seekCmp.turnRateDeg = _classIndex >= 5 ? 55f : 70f;
            seekCmp.speed = speed;
            EnsureMissileTrail(go, scale);
        }

        // Audio sources copied from the player's prefab are muted, so only PlayMuzzleAudio's
        // positioned sound is heard.
        SilenceKitAudio(go);
        // Each shot is destroyed after its life, with a 0.5 s minimum.
        Object.Destroy(go, Mathf.Max(0.5f, life));
    }

    /// <summary>
    /// Shared lazily created trail material, reused across all mob rockets.
    /// </summary>
    static Material _trailMat;

    static void EnsureMissileTrail(GameObject go, float scale)
    {
        var trail = go.GetComponent<TrailRenderer>();
        if (trail == null) trail = go.AddComponent<TrailRenderer>();
        trail.time = 1.4f;
        trail.startWidth = 1.8f * scale;
        trail.endWidth = 0.15f;
        trail.minVertexDistance = 0.8f;
        trail.emitting = true;
        var sh = Shader.Find("Sprites/Default");
        // One material serves every mob rocket trail; the colours are the trail's own.
        if (sh != null && _trailMat == null) _trailMat = new Material(sh);
        if (_trailMat != null) trail.sharedMaterial = _trailMat;
        trail.startColor = new Color(1f, 0.55f, 0.15f, 0.95f);
        trail.endColor = new Color(1f, 0.2f, 0.05f, 0f);
    }

    static void SilenceKitAudio(GameObject go)
    {
        var sources = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++)
        {
            if (sources[i] == null) continue;
            sources[i].Stop();
            sources[i].playOnAwake = false;
            sources[i].mute = true;
            sources[i].volume = 0f;
        }
    }

    void PlayMuzzleAudio(Vector3 worldPos, AudioClip clip, float volume)
    {
        if (clip == null) return;
        // Each shot sound plays from its own temporary object, removed 0.25 s after the clip ends.
        var go = new GameObject("Spark_MobShotAudio3D") { transform = { position = worldPos } };
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 1f;
        src.minDistance = ShotAudioMin;
        src.maxDistance = ShotAudioMax;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.dopplerLevel = 0f;
        src.volume = Mathf.Clamp01(volume);
        src.playOnAwake = false;
        src.loop = false;
        src.Play();
        Object.Destroy(go, clip.length + 0.25f);
    }

    void PlayMuzzleAudio(Transform muzzle, AudioClip clip, float volume)
    {
        // A null muzzle falls back to the mob's own position.
        if (muzzle == null)
        {
            PlayMuzzleAudio(transform.position, clip, volume);
            return;
        }
        PlayMuzzleAudio(muzzle.position, clip, volume);
    }

}

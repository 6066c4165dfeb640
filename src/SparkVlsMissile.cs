using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// VLS斉射の1発。上昇→ロフト(扇状に展開)→加速して弧を描く巡航→突入コーンから目標へ降下。
/// 目標到達か船体接触で炸裂し、hitRadius 内の標的にダメージ。寿命で消え、コントローラへ報告する。
/// </summary>
public class SparkVlsMissile : MonoBehaviour
{
    enum Phase { Rise, Loft, Cruise, Dive }

    // 船体接触を拾うスイープ球の半径(ワールド単位)。本体の命中プローブ(直径約2.3)とほぼ同じ。
    const float SweepRadius = 1.2f;
    // 弧の上で機首を向ける先読み時間(秒)。
    const float ArcLeadSeconds = 0.8f;
    const float NozzleGlowIntensity = 2.4f;
    // 排気の煙を切り離してから消すまでの時間。最長の粒子寿命 0.72 秒より長い。
    const float ExhaustLingerSeconds = 1.5f;

    static readonly Collider[] BlastCols = new Collider[32];
    static readonly List<SparkGunSightTarget> BlastTargets = new List<SparkGunSightTarget>(8);

    SparkVlsSalvoController _owner;
    Transform _ship;
    Transform _target;
    SparkGunSightTarget _sight;
    SparkTargetable _targetable;
    ParticleSystem[] _emitters;

    Vector3 _up, _flyFlat, _inherit, _loftOffset, _loftPoint;
    Vector3 _dir;
    float _speed;
    float _riseHeight, _riseSeconds, _riseLeanDeg, _loftSeconds;
    float _cruiseSpeed, _turnDeg, _hitDamage, _hitRadius;
    float _arcHeightMin, _arcHeightPerDist, _diveSpeed, _diveSpeedMul;
    float _boostSeconds, _boostSpeedMin, _accelRate;
    float _hangEnd, _loftEnd, _lifeEnd;

    // 突入コーン内のこの弾のレーン(-1..1)と着弾点のずれ。
    float _wedgeLat, _wedgeVert, _wedgeDepth;
    Vector3 _coneOffset;
    Vector3 _wedgeOffset, _arcFrom;
    float _wedgeBack, _arcHeight, _arcS;

    Phase _phase;
    float _t0, _cruiseT0, _diveT0;
    bool _ended;

    public void Configure(SparkVlsSalvoController owner, Transform ship, Transform target, Vector3 up,
        Vector3 flyDir, Vector3 inheritVelocity, int silo, int round, float riseHeight, float riseSeconds,
        float riseLaunchLeanDeg, float loftSeconds, float pairLaneSpread, float hangSeconds, float cruiseSpeed,
        float turnDeg, float hitDamage, float hitRadius, float flightLife, float arcHeightMin,
        float arcHeightPerDist, float loftFanRadius, float impactConeRadius, float diveSpeedMul,
        float accelSeconds, float boostSeconds, float boostSpeedMin)
    {
        _owner = owner;
        _ship = ship;
        _target = target;
        if (target != null)
        {
            _sight = target.GetComponentInParent<SparkGunSightTarget>();
            _targetable = target.GetComponent<SparkTargetable>();
        }
        _up = up.normalized;
        _flyFlat = Vector3.ProjectOnPlane(flyDir, _up).normalized;
        Vector3 right = Vector3.Cross(_up, _flyFlat).normalized;
        _inherit = inheritVelocity;
        _dir = _up;
        _speed = 0f;

        // The 0.05 floors keep the phase fractions below from dividing by zero.
        _riseHeight = riseHeight;
        _riseSeconds = Mathf.Max(0.05f, riseSeconds);
        _riseLeanDeg = riseLaunchLeanDeg;
        _loftSeconds = loftSeconds;
        _cruiseSpeed = cruiseSpeed;
        _turnDeg = turnDeg;
        _hitDamage = hitDamage;
        _hitRadius = hitRadius;
        _arcHeightMin = arcHeightMin;
        _arcHeightPerDist = arcHeightPerDist;
        _diveSpeedMul = diveSpeedMul;
        _diveSpeed = cruiseSpeed * diveSpeedMul;
        _boostSeconds = boostSeconds;
        _boostSpeedMin = boostSpeedMin;
        // One rate serves the whole flight: it reaches the boost speed within accelSeconds, and the
        // same rate later settles to cruise and speeds up into the dive.
        _accelRate = Mathf.Max(cruiseSpeed, boostSpeedMin) / Mathf.Max(0.05f, accelSeconds);

        // Flight life counts from the end of the loft, as the controller's timeout assumes.
        _hangEnd = _riseSeconds + hangSeconds;
        _loftEnd = _hangEnd + loftSeconds;
        _lifeEnd = _loftEnd + flightLife;

        // 発射順の番号で扇の角度を決め、1発目と2発目は左右のレーンに分ける。
        int index = silo * SparkVlsSalvoController.RoundsPerSilo + round;
        float fanAngle = index * (2f * Mathf.PI / SparkVlsSalvoController.TotalMissiles);
        _loftOffset = (right * Mathf.Cos(fanAngle) + _up * Mathf.Sin(fanAngle)) * loftFanRadius
                      + right * ((round == 0 ? -1f : 1f) * pairLaneSpread);
        // Across the wedge the lanes run left to right in firing order; height and depth are
        // random so the twelve arrivals do not stack.
        _wedgeLat = Mathf.Lerp(-1f, 1f, index / (float)(SparkVlsSalvoController.TotalMissiles - 1));
        _wedgeVert = Random.Range(-1f, 1f);
        _wedgeDepth = Random.Range(-1f, 1f);
        _coneOffset = Random.insideUnitSphere * impactConeRadius;

        _phase = Phase.Rise;
        _t0 = Time.time;
        Ignite();
    }

    /// <summary>コントローラが停止状態で作った排気パーティクルとノズル光を点ける。</summary>
    void Ignite()
    {
        _emitters = GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < _emitters.Length; i++)
            _emitters[i].Play(true);
        var glow = GetComponentInChildren<Light>(true);
        if (glow != null)
            glow.intensity = NozzleGlowIntensity;
    }

    void Update()
    {
        if (_ended)
            return;
        float age = Time.time - _t0;
        if (age >= _lifeEnd)
        {
            End();
            return;
        }

        float dt = Time.deltaTime;
        Vector3 from = transform.position;
        Vector3 to = from + Fly(age, from, dt) * dt;
        if (Sweep(from, to))
            return;
        transform.position = to;
        // Turning the current pose onto the heading keeps the roll steady, even while the nose
        // still points along the ship's up.
        transform.rotation = Quaternion.FromToRotation(transform.forward, _dir) * transform.rotation;

        if (_phase == Phase.Dive && TargetAlive())
        {
            Vector3 impact = ImpactPoint(AimPoint());
            // The step length is the floor, so a fast missile cannot skip past the point in one frame.
            if ((impact - to).magnitude <= Mathf.Max(_hitRadius, _speed * dt))
                Impact(_target, to, -_dir);
        }
    }

    /// <summary>この時刻の速度(ワールド)を返す。機首方向 _dir と速さ _speed も更新する。</summary>
    Vector3 Fly(float age, Vector3 pos, float dt)
    {
        if (age < _riseSeconds)
        {
            // デッキ軸沿いに加速しながら上昇し、機首を飛行方向へ傾けていく。
            // Speed grows linearly, so the stroke over riseSeconds comes to riseHeight.
            float u = age / _riseSeconds;
            _dir = Vector3.RotateTowards(_up, _flyFlat, _riseLeanDeg * Mathf.Deg2Rad * u, 0f);
            _speed = 2f * _riseHeight * u / _riseSeconds;
            return _inherit + _dir * _speed;
        }
        if (age < _hangEnd)
            return _inherit + _dir * _speed;
        if (age < _loftEnd)
        {
            if (_phase == Phase.Rise)
            {
                // ロフト先: 前方へ、上昇量と同じだけ上へ、サイロと発射順の扇でずらす。
                _phase = Phase.Loft;
                _loftPoint = pos + _flyFlat * (_speed * _loftSeconds) + _up * _riseHeight + _loftOffset;
            }
            // The loft point drifts with the ship's velocity, as the missile itself does.
            _loftPoint += _inherit * dt;
            Turn(_loftPoint - pos, _turnDeg, dt);
            return _inherit + _dir * _speed;
        }

        if (_phase < Phase.Cruise)
            BeginCruise(pos);
        float sinceBurn = Time.time - _cruiseT0;
        float want = _phase == Phase.Dive
            ? _diveSpeed
            : (sinceBurn < _boostSeconds ? Mathf.Max(_cruiseSpeed, _boostSpeedMin) : _cruiseSpeed);
        _speed = Mathf.MoveTowards(_speed, want, _accelRate * dt);

        // 目標を失ったら直進する。
        if (!TargetAlive())
            return _dir * _speed;
        Vector3 impact = ImpactPoint(AimPoint());
        // 突入コーンの奥行きまで来たら降下へ。
        if (_phase == Phase.Cruise && (impact - pos).magnitude <= _wedgeBack)
        {
            _phase = Phase.Dive;
            _diveT0 = Time.time;
        }
        if (_phase == Phase.Cruise)
        {
            Turn(ArcPoint(impact, dt) + _wedgeOffset - pos, _turnDeg, dt);
        }
        else
        {
            // The lane offset shrinks to nothing over DiveConvergeSec, so the salvo closes from the
            // wedge onto the impact cone down the last of the arc.
            float b = Mathf.SmoothStep(0f, 1f, (Time.time - _diveT0) / SparkVlsSalvoController.DiveConvergeSec);
            Turn(ArcPoint(impact, dt) + _wedgeOffset * (1f - b) - pos, _turnDeg * _diveSpeedMul, dt);
        }
        return _dir * _speed;
    }

    /// <summary>モーター本燃焼へ: 母艦の速度を取り込み、弧と突入コーンのレーンを決める。</summary>
    void BeginCruise(Vector3 pos)
    {
        _phase = Phase.Cruise;
        Vector3 v = _inherit + _dir * _speed;
        _speed = v.magnitude;
        if (_speed > 0.01f)
            _dir = v / _speed;
        _inherit = Vector3.zero;
        _cruiseT0 = Time.time;
        _arcFrom = pos;
        _arcS = 0f;
        if (!TargetAlive())
            return;

        Vector3 aim = AimPoint();
        Vector3 approach = Vector3.ProjectOnPlane(aim - pos, _up);
        if (approach.sqrMagnitude < 0.01f)
            approach = _flyFlat;
        Vector3 right = Vector3.Cross(_up, approach).normalized;
        // The wedge opens back from the target by the distance the dive covers while converging.
        // Its width and height follow the wedge angles, capped by the half sizes; each missile
        // flies its lane of it until the dive.
        _wedgeBack = _diveSpeed * SparkVlsSalvoController.DiveConvergeSec
                     + _wedgeDepth * SparkVlsSalvoController.WedgeDepthHalf;
        float halfW = Mathf.Min(SparkVlsSalvoController.WedgeHalfWidth,
            _wedgeBack * Mathf.Tan(SparkVlsSalvoController.WedgeHalfAngleDeg * Mathf.Deg2Rad));
        float halfV = Mathf.Min(SparkVlsSalvoController.WedgeVertHalf,
            _wedgeBack * Mathf.Tan(SparkVlsSalvoController.WedgeVertAngleDeg * Mathf.Deg2Rad));
        _wedgeOffset = right * (_wedgeLat * halfW) + _up * (_wedgeVert * halfV);
        _arcHeight = _arcHeightMin + _arcHeightPerDist * Vector3.Distance(pos, aim);
    }

    /// <summary>巡航開始点から着弾点までの弧(2次ベジェ)上、少し先の点。</summary>
    Vector3 ArcPoint(Vector3 end, float dt)
    {
        // A control point twice the height above the chord's middle puts the arc's top at
        // _arcHeight.
        Vector3 ctrl = (_arcFrom + end) * 0.5f + _up * (2f * _arcHeight);
        // Progress runs along the arc at the missile's speed (length: the usual Bezier estimate).
        // It is not read back from the position: on a tall arc over a short, falling chord the
        // climb projects backwards onto the chord, the point ahead stalls and the missile circles.
        float len = Mathf.Max(1f, (2f * ((ctrl - _arcFrom).magnitude + (end - ctrl).magnitude) + (end - _arcFrom).magnitude) / 3f);
        _arcS = Mathf.Clamp01(_arcS + _speed * dt / len);
        float s = Mathf.Clamp01(_arcS + _speed * ArcLeadSeconds / len);
        float r = 1f - s;
        return r * r * _arcFrom + 2f * r * s * ctrl + s * s * end;
    }

    void Turn(Vector3 toward, float degPerSec, float dt)
    {
        if (toward.sqrMagnitude > 0.0001f)
            _dir = Vector3.RotateTowards(_dir, toward.normalized, degPerSec * Mathf.Deg2Rad * dt, 0f);
    }

    /// <summary>Once the target is gone, inactive or dead it is dropped for good.</summary>
    bool TargetAlive()
    {
        if (_target != null && (!_target.gameObject.activeInHierarchy || (_sight != null && _sight.hp <= 0f)))
            _target = null;
        return _target != null;
    }

    Vector3 AimPoint()
    {
        return _targetable != null ? _targetable.AimWorld : _target.position;
    }

    Vector3 ImpactPoint(Vector3 aim)
    {
        return aim + _target.rotation * _coneOffset;
    }

    bool IsOwnShip(Collider c)
    {
        return _ship != null && c.transform.IsChildOf(_ship);
    }

    /// <summary>この1歩の経路を球でなぞり、自艦以外の固い当たりがあれば炸裂する。</summary>
    bool Sweep(Vector3 from, Vector3 to)
    {
        Vector3 seg = to - from;
        float dist = seg.magnitude;
        if (dist < 0.01f)
            return false;
        // Trigger volumes are ignored, which also skips the salvo's own bodies and probes.
        var hits = Physics.SphereCastAll(from, SweepRadius, seg / dist, dist, ~0, QueryTriggerInteraction.Ignore);
        int best = -1;
        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i].collider == null || IsOwnShip(hits[i].collider))
                continue;
            if (best < 0 || hits[i].distance < hits[best].distance)
                best = i;
        }
        if (best < 0)
            return false;
        // A collider already overlapping at the start reports distance 0 and no usable point.
        RaycastHit h = hits[best];
        Impact(h.collider, h.distance > 0f ? h.point : from, h.distance > 0f ? h.normal : -_dir);
        return true;
    }

    void OnTriggerEnter(Collider other)
    {
        // 命中プローブが剛体付きの船体(訓練標的など)に触れた時。
        if (_ended || other == null || other.isTrigger || IsOwnShip(other))
            return;
        Impact(other, transform.position, -_dir);
    }

    /// <summary>炸裂: 船体の種類に合わせた爆発、hitRadius 内の標的へダメージ、終了。</summary>
    void Impact(Component struck, Vector3 point, Vector3 normal)
    {
        SparkGunSightTarget hit = struck != null ? struck.GetComponentInParent<SparkGunSightTarget>() : null;
        Transform hull = hit != null ? hit.transform : (struck != null ? struck.transform : null);
        if (hit != null)
            SparkCombatFx.ResolveHullSurface(hit.transform, point - _dir * 2f, _dir, out point, out normal);
        if (hull != null && SparkCombatFx.IsAquilaTarget(hull))
            SparkCombatFx.PlayVlsAquilaHullHit(point, normal);
        else if (hull != null && SparkCombatFx.IsLargeShipTarget(hull))
            SparkCombatFx.PlayVlsLargeHullHit(point, normal, SparkCombatFx.EstimateHullSize(hull));
        else
            SparkCombatFx.PlayVlsMissileExplosion(point);

        // 爆心から hitRadius 内の標的に1回ずつダメージ。直撃した標的は必ず含める。
        BlastTargets.Clear();
        if (hit != null)
            BlastTargets.Add(hit);
        int n = Physics.OverlapSphereNonAlloc(point, _hitRadius, BlastCols, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            var t = BlastCols[i] != null ? BlastCols[i].GetComponentInParent<SparkGunSightTarget>() : null;
            if (t != null && !BlastTargets.Contains(t))
                BlastTargets.Add(t);
        }
        for (int i = 0; i < BlastTargets.Count; i++)
            BlastTargets[i].ApplyDamage(_hitDamage);
        BlastTargets.Clear();
        End();
    }

    void End()
    {
        if (_ended)
            return;
        _ended = true;
        // 排気はワールド空間の粒子なので、切り離して出し終えた煙を残す。
        for (int i = 0; i < _emitters.Length; i++)
        {
            if (_emitters[i] == null)
                continue;
            _emitters[i].transform.SetParent(null, true);
            _emitters[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(_emitters[i].gameObject, ExhaustLingerSeconds);
        }
        if (_owner != null)
            _owner.NotifyMissileDone(this);
        Destroy(gameObject);
    }
}

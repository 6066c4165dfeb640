/*
 * Spawns combat effects (impacts, rocket blasts, hull fires, smoke and multi-stage ship death
 * sequences) by instantiating particle prefabs cached in static fields, then sizing each effect
 * from the hull it hits. Nearly every public entry point first calls EnsureLoaded, which fills any
 * still-null prefab field from its asset path, so all callers share the same prefab state.
 * Short-lived effects go through Spawn or SpawnOriented. These remap particle materials to one
 * particle shader (cached per source material), adjust texture filtering and replace the prefab's
 * own audio with a single 3D one-shot. They also force non-looping playback and set a destroy
 * timer from the longest particle. EstimateHullSize, ResolveHullLengthMeters and
 * ResolveHullSurface turn a ship transform into a size and a surface point with outward normal,
 * which the death and fire effects use for placement and scale. Fire ignition is handed to
 * SparkHullFireHost after a damage-fraction gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Anime-era combat VFX: plasma fireball death, ordinance, HP-gated hull fire.
/// Tune scale/intensity only — behaviour logic lives in <see cref="SparkCombatCanon"/>.
/// </summary>
public static class SparkCombatFx
{
    /// <summary>
    /// Laser impact prefab path; PlayImpact alternates between the A and B prefabs, and
    /// PlayHullSparks falls back to them.
    /// </summary>
    private const string ImpactA =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Fx/Laser/LaserImpact_A.prefab";
    private const string ImpactB =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Fx/Laser/LaserImpact_B.prefab";
    /// <summary>
    /// Explosion prefab paths; besides PlayExplosion, these are the fallback when the rocket-blast
    /// prefabs are not loaded.
    /// </summary>
    private const string ExplosionA =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Fx/Explosion/Explosion_01.prefab";
    private const string ExplosionB =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Fx/Explosion/Explosion_02.prefab";

    /// <summary>
    /// Fire prefab paths. Selection code throughout falls back from one fire prefab to another when
    /// a field is null, so any subset of these can be loaded.
    /// </summary>
    private const string FireSmall =
        "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Small.prefab";
    private const string FireMedium =
        "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Medium.prefab";
    private const string FireMediumSimple =
        "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Medium.prefab";
    private const string FireFloor =
        "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_Floor_01.prefab";
    private const string FireBig =
        "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Big.prefab";

    /// <summary>
    /// Impact and smoke prefab paths: the bullet impact is PlayHullSparks' first choice, and the
    /// hull smoke drives PlayDeathHullSmoke. This smoke is also a fallback for the plasma cloud
    /// smoke layer, ahead of CreepySmoke.
    /// </summary>
    private const string HullBulletImpact =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Impact_01.prefab";
    private const string HullSmoke =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Smoke_01.prefab";
    private const string CreepySmoke =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Fx/Particle_Smoke.prefab";
    /// <summary>
    /// Rocket blast prefab paths, alternated through _rocketBlastToggle by the rocket and death
    /// hull blasts.
    /// </summary>
    private const string RocketBlastA =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Explosion_01.prefab";
    private const string RocketBlastB =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Explosion_02.prefab";

    /// <summary>
    /// Shockwave prefab path, shared by the giant ring, the white flash and the ring that opens the
    /// plasma cloud.
    /// </summary>
    private const string DeathShockwave =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Shockwave_01.prefab";
    /// <summary>
    /// Candidate cinematic explosions; PickDeathCinematic starts at a random index and returns the
    /// first entry that loaded.
    /// </summary>
    private static readonly string[] DeathCinematicPool =
    {
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion FREE 1 Variant.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion FREE 2 Variant.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion FREE 3 Variant.prefab",
        "Assets/Mirza Beig/Cinematic Explosions FREE/Prefabs/Explosions/Explosion FREE 4 Variant.prefab"
    };
    /// <summary>
    /// Layers of the death sequence: flames and sparks feed the plasma bursts, and the smoke feeds
    /// the plasma cloud.
    /// </summary>
    private const string DeathFlames =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Flames_01.prefab";
    private const string DeathSparks =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Sparks_01.prefab";
    private const string DeathHyperdrive =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Hyperdrive_01.prefab";
    private const string DeathImplosion =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Implosion_01.prefab";
    private const string DeathSmoke =
        "Assets/GabrielAguiarProductions/FreeQuickEffectsVol1/Prefabs/vfx_Smoke_01.prefab";

    /// <summary>
    /// IsLargeShipTarget matches these names on the hit transform or any ancestor, so named
    /// scale-reference ships count as large without a SparkExhibitionMob.
    /// </summary>
    private const string AquilaRootName = "Spark_ScaleRef_Aquila";

    /// <summary>USC Capital capital (K) class — same breach/fire cadence as the SpaceX proxy Aquila.</summary>
    private const string CapitalRootName = "Spark_ScaleRef_UscCapital";

    /// <summary>
    /// Remapped particle materials, keyed by the hash of source material name plus shader name.
    /// Repeated spawns of the same prefab therefore reuse one generated material instead of
    /// creating a new one each time.
    /// </summary>
    private static readonly Dictionary<int, Material> MatCache = new Dictionary<int, Material>(32);
    /// <summary>
    /// Clip lookup by file name; LoadSound only reads this dictionary and returns a hit only when
    /// the stored clip is non-null.
    /// </summary>
    private static readonly Dictionary<string, AudioClip>
        SoundCache = new Dictionary<string, AudioClip>(8);

    /// <summary>
    /// Volumes handed to SoftenKitAudio for the one replacement 3D shot; SoftenKitAudio clamps them
    /// to 0–1 and skips playback at or below 0.001.
    /// </summary>
    private const float ImpactAudioVol = 0.12f;
    private const float ExplosionAudioVol = 0.14f;

    /// <summary>
    /// Damage fractions (0–1 HP lost) for hull smoke, flames, growing fire and big fire.
    /// </summary>
    public const float SmokeHullFrac = 0.05f;
    /// <summary>
    /// TryIgniteHullFire uses this as its gate: below 25% HP lost, only rocket hits ignite.
    /// </summary>
    public const float FlameHullFrac = 0.25f;
    /// <summary>
    /// At or above this fraction lost, TryIgniteHullFire passes the big flag to the fire host.
    /// </summary>
    public const float GrowFireHullFrac = 0.6f;
    public const float BigFireHullFrac = 0.9f;

    /// <summary>
    /// Loaded prefab references. They stay null until EnsureLoaded assigns them, and every use site
    /// either falls back to another prefab or returns when they are null.
    /// </summary>
    private static GameObject _impactA, _impactB, _explosionA, _explosionB;
    private static GameObject _fireSmall, _fireMedium, _fireMediumSimple, _fireFloor, _fireBig;
    private static GameObject _hullBulletImpact, _hullSmoke, _creepySmoke;

    private static GameObject _rocketBlastA, _rocketBlastB;
    private static GameObject _deathShockwave;
    private static GameObject[] _deathCinematicPool;
    private static GameObject _deathFlames, _deathSparks, _deathHyperdrive, _deathImplosion, _deathSmoke;
    /// <summary>
    /// Alternation counters: each pick post-increments one counter and reads its low bit, so 0
    /// picks A and 1 picks B. After the counter wraps past int.MaxValue, the low bit still
    /// alternates. The rocket and death hull blasts also advance _explosionToggle on fallback,
    /// which shifts PlayExplosion's next choice.
    /// </summary>
    private static int _rocketBlastToggle;
    private static int _impactToggle, _explosionToggle;
    /// <summary>
    /// Set by ParticleShader on the first successful shader lookup and reused after that.
    /// </summary>
    private static Shader _particleShader;
    /// <summary>
    /// Returned by LoadExplosionClip when set; SoftenKitAudio uses it when the prefab carries no
    /// clip.
    /// </summary>
    private static AudioClip _explosionClip;

    /// <summary>
    /// Plays a laser impact at the given position with no rotation. The 3.5 s value is only the
    /// minimum life, since Spawn extends it to the longest particle.
    /// </summary>
    public static void PlayImpact(Vector3 worldPos, float scale = 1f)
    {
        EnsureLoaded();
        // Post-increment reads the counter before bumping it: the first call takes A, the second
        // takes B, and so on.
        GameObject p = (_impactToggle++ & 1) == 0 ? _impactA : _impactB;
        // If the chosen slot is not loaded, either loaded prefab is used; when both are null,
        // Spawn returns without creating anything.
        if (p == null) p = _impactA != null ? _impactA : _impactB;
        Spawn(p, worldPos, scale, 3.5f, ImpactAudioVol);
    }

    /// <summary>
    /// Same alternation as PlayImpact, with the explosion prefabs and a 6 s minimum life.
    /// </summary>
    public static void PlayExplosion(Vector3 worldPos, float scale = 1f)
    {
        EnsureLoaded();
        GameObject p = (_explosionToggle++ & 1) == 0 ? _explosionA : _explosionB;
        if (p == null) p = _explosionA != null ? _explosionA : _explosionB;
        Spawn(p, worldPos, scale, 6f, ExplosionAudioVol);
    }

    /// <summary>
    /// Forwards with an upward normal and no hull size, so the blast uses the fixed 10–16 (or 9–14)
    /// scale range.
    /// </summary>
    public static void PlayVlsMissileExplosion(Vector3 worldPos)
    {
        PlayRocketHullBlast(worldPos, Vector3.up);
    }

    /// <summary>
    /// Same test as IsLargeShipTarget.
    /// </summary>
    public static bool IsAquilaTarget(Component c)
    {
        return IsLargeShipTarget(c);
    }

    /// <summary>
    /// A component counts as a large ship when its nearest parent SparkExhibitionMob has a class
    /// index that SparkCombatCanon marks large. Failing that, it counts when any transform from the
    /// component up to the root has one of the two reference names. A null component returns false.
    /// </summary>
    public static bool IsLargeShipTarget(Component c)
    {
        if (c == null) return false;
        SparkExhibitionMob mob = c.GetComponentInParent<SparkExhibitionMob>();
        if (mob != null && SparkCombatCanon.IsExhibitionLargeClass(mob.ClassIndex))
            return true;

        // The walk starts at the component's own transform, so a hit on the named root itself
        // matches.
        for (Transform t = c.transform; t != null; t = t.parent)
        {
            string n = t.name;
            if (n == AquilaRootName || n == CapitalRootName) return true;
        }
        return false;
    }

    /// <summary>Cinematic blast on player torpedo/missile hit.</summary>
    public static void PlayPlayerHullRocketHit(Vector3 worldPos)
    {
        PlayRocketHullBlast(worldPos, Vector3.up);
    }

    /// <summary>
    /// Hull length in meters, resolved in this order. First comes the class index of a parent
    /// SparkExhibitionMob, clamped to 0–5; that clamp reaches index 5, so LengthMeters needs at
    /// least six entries. Next comes a parent SparkGunSightTarget whose maxHp lies within 1 HP of a
    /// HullHp entry, which returns the LengthMeters entry at the same index. Otherwise the value is
    /// the bounds estimate converted by SparkWorldScale. A null root gives LengthMeters[0].
    /// </summary>
    public static float ResolveHullLengthMeters(Transform root)
    {
        if (root == null) return SparkCombatCanon.LengthMeters[0];
        SparkExhibitionMob mob = root.GetComponentInParent<SparkExhibitionMob>();
        if (mob != null)
        {
            int c = Mathf.Clamp(mob.ClassIndex, 0, 5);
            return SparkCombatCanon.LengthMeters[c];
        }
        SparkGunSightTarget g = root.GetComponentInParent<SparkGunSightTarget>();
        if (g != null && g.maxHp > 0.01f)
        {
            // The first HullHp entry within 1 HP wins. For example, a maxHp 0.4 above a table
            // value selects that index, so LengthMeters must be at least as long as HullHp.
            for (int i = 0; i < SparkCombatCanon.HullHp.Length; i++)
            {
                if (Mathf.Abs(SparkCombatCanon.HullHp[i] - g.maxHp) < 1f)
                    return SparkCombatCanon.LengthMeters[i];
            }
        }
        // The floor of 1 unit keeps tiny or empty hierarchies from producing a near-zero length;
        // with no renderer or collider, EstimateHullSize returns 10 anyway.
        return SparkWorldScale.UnitsToMeters(Mathf.Max(1f, EstimateHullSize(root)));
    }

    /// <summary>Largest renderer/collider bounds extent in Unity units (ship = 7 m scale proxy).</summary>
    public static float EstimateHullSize(Transform root)
    {
        if (root == null) return 10f;
        Bounds combined = default;
        bool any = false;
        Renderer[] rends = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rends.Length; i++)
        {
            if (rends[i] == null) continue;
            // The first bounds seed the box. Encapsulating into the default Bounds would otherwise
            // stretch it to include the world origin.
            if (!any)
            {
                combined = rends[i].bounds;
                any = true;
            }
            else
                combined.Encapsulate(rends[i].bounds);
        }
        // Colliders are read only when no renderer contributed.
        if (!any)
        {
            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null) continue;
                if (!any)
                {
                    combined = cols[i].bounds;
                    any = true;
                }
                else
                    combined.Encapsulate(cols[i].bounds);
            }
        }
        if (!any) return 10f;
        return Mathf.Max(combined.size.x, Mathf.Max(combined.size.y, combined.size.z));
    }

    /// <summary>Surface point + outward normal facing the killing ray (collider-accurate).</summary>
    public static void ResolveHullSurface(Transform root, Vector3 nearPos,
        out Vector3 point, out Vector3 normal)
    {
        ResolveHullSurface(root, nearPos, default(Vector3), out point, out normal);
    }

    /// <summary>
    /// Finds a point just off the hull surface near nearPos, plus an outward normal. The ray runs
    /// along the inbound direction (or from nearPos toward the root centre, or root.forward as a
    /// last resort), starting a backstep before nearPos. It takes the nearest hit belonging to
    /// root. When the ray hits nothing of root, the nearest point on root's colliders is used
    /// instead. A null root leaves point = nearPos and normal = up.
    /// </summary>
    public static void ResolveHullSurface(Transform root, Vector3 nearPos, Vector3 inboundDir,
        out Vector3 point, out Vector3 normal)
    {
        point = nearPos;
        normal = Vector3.up;
        if (root == null) return;

        float hullSize = EstimateHullSize(root);
        // Offset that lifts the effect off the surface: 0.25% of hull size, clamped to 0.25–1.2. A
        // 200-unit hull gives 0.5; a 40-unit hull gives 0.1, raised to 0.25.
        float stand = Mathf.Clamp(hullSize * 0.0025f, 0.25f, 1.2f);
        Vector3 c = root.position;
        Vector3 approach = inboundDir.sqrMagnitude > 0.01f
            ? inboundDir.normalized
            : ((c - nearPos).sqrMagnitude > 0.01f ? (c - nearPos).normalized : root.forward);

        // The start point sits half a hull length behind nearPos, clamped to 20–160, so the ray
        // begins outside the hull. For a 200-unit hull, backstep is 100 and the ray length is
        // 100·2 + 200 = 400, enough to cross the whole ship.
        float backstep = Mathf.Clamp(hullSize * 0.5f, 20f, 160f);
        Vector3 origin = nearPos - approach * backstep;
        float rayLen = backstep * 2f + hullSize;
        // The ray tests all layers and ignores triggers.
        RaycastHit[] hits = Physics.RaycastAll(origin, approach, rayLen, ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order; sorting by distance makes the first matching
        // hit the entry surface facing the ray.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit h = hits[i];
            if (h.collider == null) continue;
            // Colliders that are neither root nor beneath it (other ships, debris) are skipped.
            if (!h.collider.transform.IsChildOf(root) && h.collider.transform != root)
                continue;
            Vector3 n = h.normal;
            // The normal is first turned to face back along the ray, then away from the root
            // centre, then checked against the ray again. When the two tests disagree, facing the
            // incoming ray wins.
            if (Vector3.Dot(n, -approach) < 0f)
                n = -n;
            Vector3 outward = h.point - c;
            if (outward.sqrMagnitude > 0.01f && Vector3.Dot(n, outward) < 0f)
                n = -n;
            if (Vector3.Dot(n, -approach) < 0f)
                n = -n;
            // The effect point is pushed off the surface by the stand distance along the final
            // normal.
            point = h.point + n * stand;
            normal = n;
            found = true;
            break;
        }

        // Fallback when the ray found no collider of root: take the closest point on any enabled
        // root collider to a probe just before nearPos. With no enabled colliders, best stays at
        // nearPos.
        if (!found)
        {
            // The probe sits at least 2 units, or 4× stand, back along the approach, so
            // ClosestPoint is measured from outside where possible.
            Vector3 probe = nearPos - approach * Mathf.Max(2f, stand * 4f);
            Vector3 best = nearPos;
            float bestD = float.MaxValue;
            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null || !cols[i].enabled) continue;
                Vector3 cp = cols[i].ClosestPoint(probe);
                float d = (cp - probe).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = cp;
                }
            }
            // The normal starts opposite the approach. If that points inward relative to the
            // chosen point, the centre-to-point direction replaces it, and the final flip still
            // forces it to face against the approach.
            Vector3 n = -approach;
            Vector3 outward = best - c;
            if (outward.sqrMagnitude > 0.01f && Vector3.Dot(n, outward) < 0f)
                n = outward.normalized;
            if (Vector3.Dot(n, -approach) < 0f)
                n = -n;
            normal = n;
            point = best + normal * stand;
        }
    }

    public static void PlayVlsAquilaHullHit(Vector3 worldPos, Vector3 normal)
    {
        // Hull size 0 selects the fixed fireball size range in PlayRocketHullBlast.
        PlayRocketHullBlast(worldPos, normal, 0f);
    }

    public static void PlayVlsLargeHullHit(Vector3 worldPos, Vector3 normal, float hullSize)
    {
        // Scales with the hull: for a 200-unit hull the blast is 18–26 units, inside the 8–36
        // clamp.
        PlayRocketHullBlast(worldPos, normal, hullSize);
    }

    /// <summary>
    /// Bullet-style sparks: the effect's up axis is turned onto the normal and the effect spawns
    /// 0.4 units out from the surface. The dedicated impact prefab is drawn at 1.05–1.55 scale and
    /// the laser impact fallback at 0.85–1.25, with near-silent audio and a 1.4 s minimum life.
    /// </summary>
    public static void PlayHullSparks(Vector3 worldPos, Vector3 normal)
    {
        EnsureLoaded();
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        else normal.Normalize();
        Quaternion rot = FaceOutward(normal);

        GameObject p = _hullBulletImpact;
        float sc;
        if (p != null)
            sc = UnityEngine.Random.Range(1.05f, 1.55f);
        else
        {
            p = _impactA != null ? _impactA : _impactB;
            sc = UnityEngine.Random.Range(0.85f, 1.25f);
        }
        SpawnOriented(p, worldPos + normal * 0.4f, rot, sc, 1.4f, 0.05f);
    }

    /// <summary>Player missile / torpedo hit — visible 10–16 m fireball on any hull size.</summary>
    public static void PlayRocketHullBlast(Vector3 worldPos, Vector3 normal)
    {
        PlayRocketHullBlast(worldPos, normal, 0f);
    }

    /// <summary>hullSize is Unity bounds extent (ship = 7 units ≈ 7 m).</summary>
    public static void PlayRocketHullBlast(Vector3 worldPos, Vector3 normal, float hullSize)
    {
        EnsureLoaded();
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        else normal.Normalize();
        Quaternion rot = FaceOutward(normal);

        GameObject p = (_rocketBlastToggle++ & 1) == 0 ? _rocketBlastA : _rocketBlastB;
        if (p == null) p = _rocketBlastA != null ? _rocketBlastA : _rocketBlastB;
        // Reaching this fallback advances the explosion counter shared with PlayExplosion.
        if (p == null) p = (_explosionToggle++ & 1) == 0 ? _explosionA : _explosionB;
        if (p == null) p = _explosionA != null ? _explosionA : _explosionB;

        float sc;
        if (hullSize > 1f)
            sc = Mathf.Clamp(hullSize * UnityEngine.Random.Range(0.09f, 0.13f), 8f, 36f);
        else if (_rocketBlastA != null || _rocketBlastB != null)
            sc = UnityEngine.Random.Range(10f, 16f);
        else
            sc = UnityEngine.Random.Range(9f, 14f);

        // Offset off the surface is 4% of scale, at least 0.5: a scale of 12 gives 0.48, raised to
        // 0.5.
        SpawnOriented(p, worldPos + normal * Mathf.Max(0.5f, sc * 0.04f), rot, sc, 4.5f, 0.4f);
    }

    /// <summary>
    /// One pulse of a death sequence on the hull surface. A random probe 8–32% of hull size away
    /// from the centre (16–64 units for a 200-unit hull) is cast back toward the centre to find a
    /// surface point. Pulses 0, 3 and 7 are core blasts. Every even pulse adds a smaller billow at
    /// 72% size, pushed out by at least 2 units or 2.5% of size. A null ship falls back to the
    /// centre-only overload at the world origin.
    /// </summary>
    public static void PlayShipDeathBlastPulse(Transform ship, float hullSize, int pulseIndex)
    {
        if (ship == null)
        {
            PlayShipDeathBlastPulse(Vector3.zero, hullSize, pulseIndex);
            return;
        }
        EnsureLoaded();
        float sz = hullSize > 1f ? hullSize : EstimateHullSize(ship);
        Vector3 jitter = UnityEngine.Random.onUnitSphere * (sz * UnityEngine.Random.Range(0.08f, 0.32f));
        Vector3 probe = ship.position + jitter;
        Vector3 toCenter = ship.position - probe;
        // If the probe landed on the centre, the ship's rear direction serves as the inbound ray.
        Vector3 inbound = toCenter.sqrMagnitude > 0.01f ? toCenter.normalized : -ship.forward;
        Vector3 surfacePos, faceOut;
        ResolveHullSurface(ship, probe, inbound, out surfacePos, out faceOut);
        PlayDeathHullBlast(surfacePos, faceOut, sz,
            pulseIndex == 0 || pulseIndex == 3 || pulseIndex == 7);
        if ((pulseIndex & 1) == 0)
        {
            Vector3 billowPos = surfacePos + faceOut * Mathf.Max(2f, sz * 0.025f);
            PlayDeathHullBlast(billowPos, faceOut, sz * 0.72f, false);
        }
    }

    /// <summary>Cinematic die blast — fireball on the hull surface.</summary>
    public static void PlayDeathHullBlast(Vector3 worldPos, Vector3 normal, float hullSize, bool core)
    {
        // Core blasts use 22–32% of hull size clamped to 28–95, and others use 14–22% clamped to
        // 18–70. With the default size of 40, core gives 8.8–12.8, raised to 28, and non-core
        // gives 5.6–8.8, raised to 18. A 300-unit hull gives core 66–96, capped at 95. Prefab
        // fallback order matches PlayRocketHullBlast.
        EnsureLoaded();
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        else normal.Normalize();
        Quaternion rot = FaceOutward(normal);

        GameObject p = (_rocketBlastToggle++ & 1) == 0 ? _rocketBlastA : _rocketBlastB;
        if (p == null) p = _rocketBlastA != null ? _rocketBlastA : _rocketBlastB;
        if (p == null) p = (_explosionToggle++ & 1) == 0 ? _explosionA : _explosionB;
        if (p == null) p = _explosionA != null ? _explosionA : _explosionB;

        float sz = hullSize > 1f ? hullSize : 40f;
        float sc = core
            ? Mathf.Clamp(sz * UnityEngine.Random.Range(0.22f, 0.32f), 28f, 95f)
            : Mathf.Clamp(sz * UnityEngine.Random.Range(0.14f, 0.22f), 18f, 70f);
        // The offset is 5% of the scale, at least 1 unit, so large fireballs sit outside the hull
        // instead of clipping into it.
        SpawnOriented(p, worldPos + normal * Mathf.Max(1f, sc * 0.05f),
            rot, sc, 5.5f, core ? 0.7f : 0.48f);
    }

    /// <summary>
    /// Centre-only pulse with no surface raycast: random rotation and a jitter of 4–14% of size.
    /// Even pulses prefer the rocket-or-explosion A prefab and odd pulses the B one, each falling
    /// back to the other. The method returns when neither is loaded. Core pulses and scale ranges
    /// match PlayDeathHullBlast.
    /// </summary>
    public static void PlayShipDeathBlastPulse(Vector3 center, float hullSize, int pulseIndex)
    {
        EnsureLoaded();
        float sz = hullSize > 1f ? hullSize : 40f;
        GameObject big = _rocketBlastA != null ? _rocketBlastA : _explosionA;
        GameObject alt = _rocketBlastB != null ? _rocketBlastB : _explosionB;
        if (big == null && alt == null) return;

        GameObject p = (pulseIndex & 1) == 0 ? (big != null ? big : alt) : (alt != null ? alt : big);
        bool core = pulseIndex == 0 || pulseIndex == 3 || pulseIndex == 7;
        float sc = core
            ? Mathf.Clamp(sz * UnityEngine.Random.Range(0.22f, 0.32f), 28f, 95f)
            : Mathf.Clamp(sz * UnityEngine.Random.Range(0.14f, 0.22f), 18f, 70f);
        Vector3 jitter = UnityEngine.Random.onUnitSphere * (sz * UnityEngine.Random.Range(0.04f, 0.14f));
        SpawnOriented(p, center + jitter, UnityEngine.Random.rotationUniform, sc, 5.5f,
            core ? 0.7f : 0.48f);
    }

    /// <summary>
    /// Centre flash, then the centre flame-and-sparks burst, both sized from the same hull size.
    /// </summary>
    public static void PlayShipDeathBlast(Vector3 center, float hullSize)
    {
        PlayDeathWhiteFlash(center, hullSize);
        PlayDeathPlasmaBurst(center, hullSize);
    }

    /// <summary>All-way shockwave ring at fleet scale.</summary>
    public static void PlayGiantDeathRing(Vector3 worldPos)
    {
        EnsureLoaded();
        if (_deathShockwave != null)
        {
            // A fixed 280 scale, with a 1 s minimum particle lifetime so short shockwave particles
            // are stretched to remain visible. The 240 fallback applies only when no shockwave
            // prefab loaded.
            SpawnOriented(_deathShockwave, worldPos, Quaternion.identity, 280f, 5.5f, 0.55f, 1f);
            return;
        }
        if (_rocketBlastA != null)
            SpawnOriented(_rocketBlastA, worldPos, Quaternion.identity, 240f, 5.5f, 0.55f, 1f);
    }

    /// <summary>Blast along the cleave plane (capital split crack).</summary>
    public static void PlayGiantDeathBreach(Vector3 worldPos, Vector3 normal)
    {
        EnsureLoaded();
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        else normal.Normalize();
        // Prefers rocket blast A, then explosion A, then the B pair; oriented so the effect's up
        // axis follows the cleave normal, at fixed scale 220.
        GameObject p = _rocketBlastA != null ? _rocketBlastA : _explosionA;
        if (p == null) p = _rocketBlastB != null ? _rocketBlastB : _explosionB;
        if (p == null) return;
        SpawnOriented(p, worldPos, FaceOutward(normal), 220f, 5.5f, 0.7f);
    }

    /// <summary>
    /// Parented looping fire that moves with the ship; no destroy timer is set here, so it stays
    /// until the ship or the fire is removed. The local scale is 70 divided by the ship's x world
    /// scale, giving about 70 world units under uniform scale: a ship at lossyScale 10 gets local
    /// scale 7. A near-zero scale is treated as 1.
    /// </summary>
    public static void PlayGiantHullFire(Transform ship, Vector3 worldPos, Vector3 normal)
    {
        EnsureLoaded();
        if (ship == null) return;
        GameObject p = _fireBig != null ? _fireBig : (_fireMedium != null ? _fireMedium : _fireFloor);
        if (p == null) return;
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        else normal.Normalize();

        GameObject go = UnityEngine.Object.Instantiate(p, ship);
        go.transform.position = worldPos;
        go.transform.rotation = FaceOutward(normal);
        float refUnits = Mathf.Abs(ship.lossyScale.x);
        if (refUnits < 0.001f) refUnits = 1f;
        go.transform.localScale = Vector3.one * (70f / refUnits);
        // Hierarchy scaling makes particles follow the computed transform scale. Clear then Play
        // restarts each system from empty after the loop flag changes.
        ParticleSystem[] parts = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < parts.Length; i++)
        {
            var ps = parts[i];
            if (ps == null) continue;
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.simulationSpeed = 1f;
            ps.Clear(true);
            ps.Play(true);
        }
    }

    /// <summary>White-hot bloom.</summary>
    public static void PlayDeathWhiteFlash(Vector3 worldPos, float hullSize)
    {
        EnsureLoaded();
        // The flash size is 28% of hull size, clamped to 18–90: the 40-unit default gives 11.2,
        // raised to 18. The rocket fallback is drawn at 85% of that.
        float sc = Mathf.Clamp((hullSize > 1f ? hullSize : 40f) * 0.28f, 18f, 90f);
        if (_deathShockwave != null)
        {
            SpawnOriented(_deathShockwave, worldPos, Quaternion.identity, sc, 5.5f, 0.55f, 1f);
            return;
        }
        if (_rocketBlastA != null)
            SpawnOriented(_rocketBlastA, worldPos, Quaternion.identity, sc * 0.85f, 5.5f, 0.55f, 1f);
    }

    /// <summary>Panning explosion phases for exhibition kill FX.</summary>
    public static void PlayDeathCinematicBlast(Vector3 worldPos, Transform ship)
    {
        // A ship transform is needed to resolve its length; null does nothing.
        if (ship == null) return;
        PlayDeathCinematicBlast(worldPos, ResolveHullLengthMeters(ship));
    }

    /// <summary>
    /// Scale is hull length × 1.5 / 7 with length at least 8 m: 140 m gives 30, and 3 m is raised
    /// to 8 for about 1.71. The instance goes onto layer 0 and its force fields are turned off. Any
    /// script whose type name is CustomImpulse (matched by string, with no compile-time reference)
    /// is disabled. Particles play once at 0.4 simulation speed, and the object is destroyed after
    /// 6.5 s whatever the particle lengths.
    /// </summary>
    public static void PlayDeathCinematicBlast(Vector3 worldPos, float lengthMeters)
    {
        EnsureLoaded();
        GameObject pick = PickDeathCinematic();
        if (pick == null) return;

        float lenM = Mathf.Max(8f, lengthMeters);
        float cinematicScale = lenM * 1.5f / 7f;
        GameObject go = UnityEngine.Object.Instantiate(pick, worldPos, Quaternion.identity);
        go.transform.localScale = Vector3.one * cinematicScale;
        SetLayerRecursively(go.transform, 0); // Default layer

        var forceFields = go.GetComponentsInChildren<ParticleSystemForceField>(true);
        for (int i = 0; i < forceFields.Length; i++)
        {
            if (forceFields[i] != null)
                forceFields[i].enabled = false;
        }

        var scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < scripts.Length; i++)
        {
            if (scripts[i] == null) continue;
            if (scripts[i].GetType().Name == "CustomImpulse")
                scripts[i].enabled = false;
        }

        var parts = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < parts.Length; i++)
        {
            var ps = parts[i];
            if (ps == null) continue;
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = true;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.simulationSpeed = 0.4f;
            ps.Clear(true);
            ps.Play(true);
        }
        UnityEngine.Object.Destroy(go, 6.5f);
    }

    /// <summary>Sustained looping hull smoke attached to the ship.</summary>
    public static void PlayDeathHullSmoke(Transform ship)
    {
        EnsureLoaded();
        if (ship == null || _hullSmoke == null) return;
        GameObject go = UnityEngine.Object.Instantiate(_hullSmoke, ship);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        float refUnits = Mathf.Abs(ship.lossyScale.x);
        if (refUnits < 0.001f) refUnits = 1f;
        float hullLen = ResolveHullLengthMeters(ship);
        float worldScale = Mathf.Clamp(hullLen * 0.018f, 0.7f, 3.2f);
        go.transform.localScale = Vector3.one * (worldScale / refUnits);
        ParticleSystem[] parts = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < parts.Length; i++)
        {
            var ps = parts[i];
            if (ps == null) continue;
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.simulationSpeed = 1f;
            ps.Clear(true);
            ps.Play(true);
        }
    }

    /// <summary>
    /// Raises a system's start lifetime to at least minSec. Constant mode reads the constant and
    /// two-constant mode reads the max; other modes read constantMax when positive, else constant.
    /// Already-long or near-zero (&lt;0.02 s) lifetimes are left alone, which also avoids dividing
    /// by zero. Two-constant ranges scale both ends, so 0.3–0.5 with a 1 s minimum gives a
    /// multiplier of 2 and a range of 0.6–1.0. Constants become exactly minSec, and curve modes
    /// scale through the lifetime multiplier.
    /// </summary>
    private static void StretchLifetimeTo(ParticleSystem ps, float minSec)
    {
        if (ps == null || minSec <= 0f) return;
        var main = ps.main;
        var curve = main.startLifetime;
        float cur = curve.mode == ParticleSystemCurveMode.TwoConstants ? curve.constantMax
            : curve.constantMax > 0f ? curve.constantMax : curve.constant;
        if (curve.mode == ParticleSystemCurveMode.Constant) cur = curve.constant;
        if (cur >= minSec || cur < 0.02f) return;
        float mult = minSec / cur;
        if (curve.mode == ParticleSystemCurveMode.TwoConstants)
            main.startLifetime = new ParticleSystem.MinMaxCurve(curve.constantMin * mult, curve.constantMax * mult);
        else if (curve.mode == ParticleSystemCurveMode.Constant)
            main.startLifetime = new ParticleSystem.MinMaxCurve(minSec);
        else
            main.startLifetimeMultiplier *= mult;
    }

    /// <summary>
    /// A random start index spreads picks across the pool, and the wrap-around loop skips unloaded
    /// entries. Null is returned only when none loaded.
    /// </summary>
    private static GameObject PickDeathCinematic()
    {
        if (_deathCinematicPool == null || _deathCinematicPool.Length == 0) return null;
        int start = UnityEngine.Random.Range(0, _deathCinematicPool.Length);
        for (int i = 0; i < _deathCinematicPool.Length; i++)
        {
            GameObject g = _deathCinematicPool[(start + i) % _deathCinematicPool.Length];
            if (g != null) return g;
        }
        return null;
    }

    /// <summary>
    /// Depth-first over every descendant, including inactive children.
    /// </summary>
    private static void SetLayerRecursively(Transform t, int layer)
    {
        if (t == null) return;
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++)
            SetLayerRecursively(t.GetChild(i), layer);
    }

    /// <summary>Persistent fireball under the wreck until its gases run out.</summary>
    public static SparkDeathPlasmaCloudDriver BeginDeathPlasmaCloud(Vector3 worldPos, float hullSize)
    {
        EnsureLoaded();
        float sz = hullSize > 1f ? hullSize : 40f;
        float ringSc = Mathf.Clamp(sz * 0.055f, 2.5f, 16f);
        float peakR = Mathf.Clamp(sz * 0.095f, 5f, 28f);
        float travel = Mathf.Clamp(sz * 0.22f, 3f, 18f);

        // A minimum lifetime of 0 skips lifetime stretching, so the ring keeps the prefab's
        // timing.
        if (_deathShockwave != null)
            SpawnOriented(_deathShockwave, worldPos, Quaternion.identity, ringSc, 1.8f, 0.55f, 0f);
        else if (_rocketBlastA != null)
            SpawnOriented(_rocketBlastA, worldPos, Quaternion.identity, ringSc * 0.9f, 1.8f, 0.5f, 0f);

        GameObject ball = new GameObject("Spark_DeathPlasmaBall");
        ball.transform.position = worldPos;
        ball.transform.localScale = Vector3.one * (peakR * 0.35f);

        // Outer flames at full scale, a hotter inner layer at 72% that travels 85% as far, and a
        // smoke layer at 105%, each falling back through the other flame or smoke prefabs.
        GameObject burnPrefab = _deathFlames != null ? _deathFlames : _fireBig;
        MountDeathFireballLayer(ball.transform, burnPrefab, 1.0f, travel, false);
        MountDeathFireballLayer(ball.transform, burnPrefab, 0.72f, travel * 0.85f, true);
        GameObject smokePrefab = _deathSmoke != null ? _deathSmoke : (_hullSmoke != null ? _hullSmoke : _creepySmoke);
        MountDeathFireballLayer(ball.transform, smokePrefab, 1.05f, travel, true);

        var lightGo = new GameObject("DeathPlasmaLight");
        lightGo.transform.SetParent(ball.transform, false);
        lightGo.transform.localPosition = Vector3.zero;
        Light lit = lightGo.AddComponent<Light>();
        lit.type = LightType.Point;
        lit.color = new Color(1f, 0.72f, 0.35f, 1f);
        lit.range = Mathf.Clamp(sz * 0.9f, 22f, 110f);
        lit.intensity = Mathf.Clamp(sz * 0.4f, 14f, 55f);
        lit.shadows = LightShadows.None;

        SparkDeathPlasmaCloudDriver driver = ball.AddComponent<SparkDeathPlasmaCloudDriver>();
        // The intensity passed here repeats the light's initial intensity expression, so the
        // driver starts from the value already set.
        driver.Begin(lit, Mathf.Clamp(sz * 0.4f, 14f, 55f), peakR);
        return driver;
    }

    /// <summary>
    /// Looping burn parented to a debris part, sized at 1.2% of hull size clamped to 0.9–3.2 (a
    /// 150-unit hull gives 1.8). Its audio sources are stopped and disabled, and the object is
    /// destroyed after lifeSec, at least 1 s.
    /// </summary>
    public static void AttachDebrisBurn(Transform part, float hullSize, float lifeSec)
    {
        if (part == null) return;
        EnsureLoaded();
        GameObject prefab = _fireSmall != null ? _fireSmall
            : (_fireMediumSimple != null ? _fireMediumSimple : _deathFlames);
        if (prefab == null) return;

        float scale = Mathf.Clamp(hullSize * 0.012f, 0.9f, 3.2f);
        GameObject go = UnityEngine.Object.Instantiate(prefab, part);
        go.name = "Spark_DebrisBurn";
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one * scale;
        FixParticleMaterials(go);
        SoftenParticleSheets(go);

        AudioSource[] srcs = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < srcs.Length; i++)
        {
            if (srcs[i] == null) continue;
            srcs[i].Stop();
            srcs[i].mute = true;
            srcs[i].enabled = false;
        }

        ParticleSystem[] parts = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] == null) continue;
            var main = parts[i].main;
            main.loop = true;
            main.playOnAwake = true;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            if (!parts[i].isPlaying)
                parts[i].Play(true);
        }
        UnityEngine.Object.Destroy(go, Mathf.Max(1f, lifeSec));
    }

    /// <summary>
    /// Configures one layer of the plasma ball. Local simulation keeps particles attached to the
    /// ball. Lifetimes run 1.26–1.8 s, and start speed is 5–28% of maxTravel/1.8: travel 8.8 gives
    /// a speed of about 4.9 and starts of 0.24–1.37. Velocity and force modules are switched off so
    /// only start speed moves particles. A limit of 45% of maxTravel, with damping and drag, holds
    /// the cloud near the centre.
    /// </summary>
    private static void MountDeathFireballLayer(Transform parent, GameObject prefab, float scaleMul,
        float maxTravel, bool hotWhite)
    {
        if (parent == null || prefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one * Mathf.Max(0.2f, scaleMul);
        FixParticleMaterials(go);
        SoftenParticleSheets(go);

        AudioSource[] srcs = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < srcs.Length; i++)
        {
            if (srcs[i] == null) continue;
            srcs[i].Stop();
            srcs[i].mute = true;
            srcs[i].enabled = false;
        }

        float travelLife = 1.8f;
        float speed = maxTravel / travelLife;

        ParticleSystem[] parts = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int p = 0; p < parts.Length; p++)
        {
            var ps = parts[p];
            if (ps == null) continue;
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startLifetime = new ParticleSystem.MinMaxCurve(travelLife * 0.7f, travelLife);
            
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.05f, speed * 0.28f);
            
            // Start size keeps at least 0.35 at the low end and at least 0.8 or 1.4× the prefab
            // maximum at the high end, so each puff stays visible.
            main.startSize = new ParticleSystem.MinMaxCurve(Mathf.Max(0.35f, main.startSize.constantMin),
                Mathf.Max(0.8f, main.startSize.constantMax * 1.4f));
            
            if (hotWhite)
                main.startColor = new Color(1f, 0.92f, 0.75f, 0.95f);
            
            var shape = ps.shape;
            if (shape.enabled)
            {
                // Emission shape radius and scale are capped, so particles start close to the ball
                // centre.
                shape.radius = Mathf.Min(shape.radius, 0.45f);
                shape.scale = Vector3.Min(shape.scale, Vector3.one * 0.7f);
            }

            var vel = ps.velocityOverLifetime;
            if (vel.enabled)
                vel.enabled = false;
                
            var force = ps.forceOverLifetime;
            if (force.enabled)
                force.enabled = false;

            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.separateAxes = false;
            limit.limit = maxTravel * 0.45f;
            limit.dampen = 0.65f;
            limit.drag = 3f;
            if (!ps.isPlaying)
                ps.Play(true);
        }
    }

    /// <summary>
    /// Disables every renderer and stops and clears every particle system under the ship, inactive
    /// ones included. The objects themselves and their colliders remain.
    /// </summary>
    public static void HideShipVisuals(Transform ship)
    {
        if (ship == null) return;
        Renderer[] rd = ship.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rd.Length; i++)
        {
            if (rd[i] != null) rd[i].enabled = false;
        }
        ParticleSystem[] ps = ship.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < ps.Length; i++)
        {
            if (ps[i] != null)
                ps[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>Red/white plasma — per-pulse points on the mesh when a mesh exists.</summary>
    public static void PlayDeathPlasmaBurst(Transform ship, float hullSize)
    {
        if (ship == null)
        {
            PlayDeathPlasmaBurst(Vector3.zero, hullSize);
            return;
        }
        EnsureLoaded();
        float sz = hullSize > 1f ? hullSize : EstimateHullSize(ship);
        PlayDeathPlasmaBurst(ship.position, sz);
        for (int i = 0; i < 4; i++)
        {
            Vector3 jitter = UnityEngine.Random.onUnitSphere * (sz * UnityEngine.Random.Range(0.06f, 0.28f));
            Vector3 probe = ship.position + jitter;
            Vector3 toC = ship.position - probe;
            Vector3 inb = toC.sqrMagnitude > 0.01f ? toC.normalized : -ship.forward;
            Vector3 pos, normal;
            ResolveHullSurface(ship, probe, inb, out pos, out normal);
            Quaternion rot = FaceOutward(normal);
            float sc = Mathf.Clamp(sz * UnityEngine.Random.Range(0.08f, 0.16f), 6f, 42f);
            if (_deathFlames != null)
                SpawnOriented(_deathFlames, pos + normal * 1.2f,
                    rot, sc, 3.8f, 0.35f);
            if (_deathSparks != null && (i & 1) == 0)
                SpawnOriented(_deathSparks, pos, rot, sc * 0.85f, 2.8f, 0.25f);
            if ((i & 1) == 0)
                PlayDeathHullBlast(pos, normal, sz * 0.55f, false);
        }
    }

    /// <summary>
    /// Centre-only flames and sparks at 14% of hull size, clamped to 8–48; the sparks take a random
    /// rotation.
    /// </summary>
    public static void PlayDeathPlasmaBurst(Vector3 center, float hullSize)
    {
        EnsureLoaded();
        float sc = Mathf.Clamp((hullSize > 1f ? hullSize : 40f) * 0.14f, 8f, 48f);
        if (_deathFlames != null)
            SpawnOriented(_deathFlames, center, Quaternion.identity, sc, 3.8f, 0.35f);
        if (_deathSparks != null)
            SpawnOriented(_deathSparks, center, UnityEngine.Random.rotationUniform, sc * 0.9f, 2.8f, 0.25f);
    }

    /// <summary>Big flame when any weapon drops a ship Die/Exposed (continuous while controller drives).</summary>
    public static void TryIgniteHullFire(Transform root, Vector3 worldPos, Vector3 normal,
        float hp, float maxHp)
    {
        // Non-rocket variant: it ignites only once at least 25% of HP is lost.
        TryIgniteHullFire(root, worldPos, normal, hp, maxHp, false);
    }

    /// <summary>Rocket hits always ignite; other weapons ignite from 25% damage.</summary>
    public static void TryIgniteHullFire(Transform root, Vector3 worldPos, Vector3 normal,
        float hp, float maxHp, bool fromRocket)
    {
        if (root == null) return;
        EnsureLoaded();
        GameObject small = _fireSmall != null ? _fireSmall : (_fireMediumSimple != null ? _fireMediumSimple : _fireMedium);
        GameObject med = _fireMedium != null ? _fireMedium : small;
        float len = ResolveHullLengthMeters(root);
        GameObject grow = len < 150f && _fireFloor != null ? _fireFloor : (_fireBig != null ? _fireBig : med);
        // Nothing is ignited without at least one small-fire candidate, though the hull length has
        // already been resolved by this point.
        if (small == null) return;

        float frac = maxHp > 0.01f ? 1f - Mathf.Clamp01(hp / maxHp) : 0f;
        if (frac < FlameHullFrac)
        {
            // Below the gate, only rocket hits continue, with fixed flags passed to the host.
            if (!fromRocket) return;
            SparkHullFireHost.TryIgnite(root, worldPos, normal, hp, maxHp, null,
                small, med, grow, false,
                true, true, false);
            return;
        }

        bool grows = true;
        bool big = frac >= GrowFireHullFrac;
        SparkHullFireHost.TryIgnite(root, worldPos, normal, hp, maxHp, null,
            small, med, grow, false,
            fromRocket, grows, big);
    }

    /// <summary>
    /// Same prefab selection as TryIgniteHullFire but with no damage gate and no null-prefab check
    /// before handing off to SparkHullFireHost.ForceIgnite.
    /// </summary>
    public static void ForceIgniteHullFire(Transform root, Vector3 worldPos, Vector3 normal,
        float hp, float maxHp, bool fromRocket)
    {
        if (root == null) return;
        EnsureLoaded();
        GameObject small = _fireSmall != null ? _fireSmall : (_fireMediumSimple != null ? _fireMediumSimple : _fireMedium);
        GameObject med = _fireMedium != null ? _fireMedium : small;
        float len = ResolveHullLengthMeters(root);
        GameObject grow = len < 150f && _fireFloor != null ? _fireFloor : (_fireBig != null ? _fireBig : med);
        SparkHullFireHost.ForceIgnite(root, worldPos, normal, hp, maxHp, fromRocket, null,
            small, med, grow);
    }

    public static void PlayHullInternalBreach(Vector3 worldPos, Vector3 normal)
    {
        // Zero hull size makes the full overload use a 40-unit default.
        PlayHullInternalBreach(worldPos, normal, 0f);
    }

    /// <summary>
    /// A rocket blast pushed out from the surface, plus a short non-looping fire at the same point.
    /// With the 40-unit default, breachSc is 4.4, raised to 10; the offset is max(1.2, 0.6) = 1.2;
    /// and the fire scale is 3.6, raised to 4.5. The big fire is preferred, then floor, then
    /// medium.
    /// </summary>
    public static void PlayHullInternalBreach(Vector3 worldPos, Vector3 normal, float hullSize)
    {
        EnsureLoaded();
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        else normal.Normalize();
        Quaternion rot = FaceOutward(normal);
        float sz = hullSize > 1f ? hullSize : 40f;
        float breachSc = Mathf.Clamp(sz * 0.11f, 10f, 36f);
        Vector3 pos = worldPos + normal * Mathf.Max(1.2f, breachSc * 0.06f);
        PlayRocketHullBlast(pos, normal, sz);
        float fireSc = Mathf.Clamp(sz * 0.09f, 4.5f, 12f);
        GameObject burn = _fireBig != null ? _fireBig : (_fireFloor != null ? _fireFloor : _fireMedium);
        if (burn != null)
            SpawnHullFire(burn, pos, rot, fireSc, 5f);
    }

    public static void RegisterHullFireHit(Transform root, Vector3 worldPos, Vector3 normal)
    {
        // hp 0 of 1 gives a damage fraction of 1, which always passes the gate and sets the big
        // flag.
        TryIgniteHullFire(root, worldPos, normal, 0f, 1f, false);
    }

    /// <summary>Aquila catastrophic kill — cascade flames on existing fires, then fireball + smoke.</summary>
    public static void PlayAquilaDeathCascade(Transform aquila)
    {
        if (aquila == null) return;
        EnsureLoaded();

        SparkHullFireHost.EscalateAll(aquila);

        Collider[] cols = aquila.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] != null) cols[i].enabled = false;
        }

        MonoBehaviour[] mbs = aquila.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < mbs.Length; i++)
        {
            if (mbs[i] == null) continue;
            if (mbs[i] is SparkExhibitionMob || mbs[i] is SparkGunSightTarget)
                mbs[i].enabled = false;
        }

        GameObject fx = new GameObject("Spark_AquilaDeathFx");
        fx.AddComponent<SparkAquilaDeathFxRunner>().Begin(aquila);
    }

    /// <summary>
    /// Rotation that maps the effect's up axis onto the normal. Near-exact up returns identity.
    /// Near-exact down is built with LookRotation instead, because FromToRotation has no single
    /// answer for opposite vectors.
    /// </summary>
    private static Quaternion FaceOutward(Vector3 normal)
    {
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        else normal.Normalize();
        if (Vector3.Dot(Vector3.up, normal) < -0.99f)
            return Quaternion.LookRotation(Vector3.forward, -Vector3.up);
        if (Vector3.Dot(Vector3.up, normal) > 0.99f)
            return Quaternion.identity;
        return Quaternion.FromToRotation(Vector3.up, normal);
    }

    /// <summary>
    /// Non-looping fire with audio sources muted and disabled; it is destroyed after life clamped
    /// to 1.5–12 s. Unlike SpawnOriented, it neither remaps materials nor reads particle durations.
    /// </summary>
    private static void SpawnHullFire(GameObject prefab, Vector3 pos, Quaternion rot, float scale, float life)
    {
        if (prefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
        go.transform.localScale = Vector3.one * Mathf.Max(0.2f, scale);
        ParticleSystem[] parts = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] == null) continue;
            var main = parts[i].main;
            main.loop = false;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            if (!parts[i].isPlaying) parts[i].Play(true);
        }
        AudioSource[] srcs = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < srcs.Length; i++)
        {
            if (srcs[i] == null) continue;
            srcs[i].Stop();
            srcs[i].mute = true;
            srcs[i].enabled = false;
        }
        UnityEngine.Object.Destroy(go, Mathf.Clamp(life, 1.5f, 12f));
    }

    /// <summary>
    /// Life is the larger of lifeFallback and each particle system's duration plus its longest
    /// start lifetime. The object is destroyed at that plus 0.35 s, clamped to 1–12 s: a duration
    /// of 2 with lifetime 3 gives 5.35 s. The audio range is widened to 4500 for large-scale
    /// blasts.
    /// </summary>
    private static void SpawnOriented(GameObject prefab, Vector3 worldPos, Quaternion rot,
        float scale, float lifeFallback, float audioVol, float minLifeSec = 0f)
    {
        if (prefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, worldPos, rot);
        float sz = Mathf.Max(0.05f, scale);
        go.transform.localScale = Vector3.one * sz;
        FixParticleMaterials(go);
        SoftenParticleSheets(go);
        SoftenKitAudio(go, worldPos, audioVol, 4500f);

        ParticleSystem[] parts = go.GetComponentsInChildren<ParticleSystem>(true);
        float life = lifeFallback;
        for (int i = 0; i < parts.Length; i++)
        {
            ParticleSystem ps = parts[i];
            if (ps == null) continue;
            var main = ps.main;
            main.loop = false;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            if (minLifeSec > 0f) StretchLifetimeTo(ps, minLifeSec);
            // The lifetime read below is taken after StretchLifetimeTo, so a stretched system
            // extends the destroy timer.
            main = ps.main;
            if (!ps.isPlaying) ps.Play(true);
            float startLife = main.startLifetime.mode == ParticleSystemCurveMode.Constant
                ? main.startLifetime.constant
                : main.startLifetime.constantMax;
            float end = main.duration + startLife;
            if (end > life) life = end;
        }
        UnityEngine.Object.Destroy(go, Mathf.Clamp(life + 0.35f, 1f, 12f));
    }

    private static void SpawnMissileFlash(Vector3 worldPos, float scale)
    {
        var go = new GameObject("Spark_VlsMissileFlash");
        go.transform.position = worldPos;
        var lit = go.AddComponent<Light>();
        lit.type = LightType.Point;
        lit.color = new Color(1f, 0.85f, 0.55f, 1f);
        lit.range = Mathf.Clamp(22f * Mathf.Max(0.15f, scale), 8f, 48f);
        lit.intensity = Mathf.Clamp(10f * Mathf.Max(0.15f, scale), 2.5f, 14f);
        lit.shadows = LightShadows.None;
        UnityEngine.Object.Destroy(go, 0.35f);
    }

    /// <summary>Remove the drone's native 'Run' flight afterburner loop.</summary>
    public static void TuneDroneFlightAudio(GameObject drone)
    {
        if (drone == null) return;
        AudioSource[] srcs = drone.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < srcs.Length; i++)
        {
            if (srcs[i] == null) continue;
            srcs[i].Stop();
            srcs[i].playOnAwake = false;
            srcs[i].loop = false;
            srcs[i].mute = true;
            srcs[i].volume = 0f;
            srcs[i].enabled = false;
        }
    }

    /// <summary>
    /// Tries the launch clip first and the power-on clip second, both read from the sound cache;
    /// with neither cached, nothing plays.
    /// </summary>
    public static void PlaySwarmLaunch(Vector3 worldPos)
    {
        AudioClip clip = LoadSound("RocketLaunch.wav");
        if (clip == null) clip = LoadSound("PowerOn_01.wav");
        PlayOneShot3D(clip, worldPos, 0.55f,
            minDist: 30f, maxDist: 500f, priority: 64);
    }

    /// <summary>
    /// One-shot on a temporary object. A spatial blend of 0.7 keeps part of the sound 2D so it is
    /// still heard far away. The object is destroyed 0.3 s after the clip ends, never sooner than
    /// 1.2 s.
    /// </summary>
    private static void PlayOneShot3D(AudioClip clip, Vector3 worldPos, float volume,
        float minDist, float maxDist, int priority)
    {
        if (clip == null || volume <= 0.001f) return;
        GameObject go = new GameObject("Spark_SwarmLaunchAudio");
        go.transform.position = worldPos;
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.playOnAwake = false;
        s.loop = false;
        s.spatialBlend = 0.7f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = minDist;
        s.maxDistance = maxDist;
        s.dopplerLevel = 0f;
        s.priority = priority;
        s.volume = Mathf.Clamp01(volume);
        s.Play();
        UnityEngine.Object.Destroy(go, Mathf.Max(1.2f, clip.length + 0.3f));
    }

    private static AudioClip LoadSound(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return null;
        if (SoundCache.TryGetValue(fileName, out AudioClip hit) && hit != null) return hit;
        return null;
    }

    /// <summary>
    /// Like SpawnOriented but with no rotation, no hierarchy scaling mode and no lifetime stretch;
    /// audio range defaults to 700.
    /// </summary>
    private static void Spawn(GameObject prefab, Vector3 worldPos, float scale, float lifeFallback, float audioVol,
        float audioMaxDist = 700f)
    {
        if (prefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, worldPos, Quaternion.identity);
        float sz = Mathf.Max(0.05f, scale);
        go.transform.localScale = Vector3.one * sz;
        FixParticleMaterials(go);
        SoftenParticleSheets(go);
        SoftenKitAudio(go, worldPos, audioVol, audioMaxDist);

        ParticleSystem[] parts = go.GetComponentsInChildren<ParticleSystem>(true);
        float life = lifeFallback;
        for (int i = 0; i < parts.Length; i++)
        {
            ParticleSystem ps = parts[i];
            if (ps == null) continue;
            var main = ps.main;
            main.loop = false;
            if (!ps.isPlaying) ps.Play(true);
            float startLife = main.startLifetime.mode == ParticleSystemCurveMode.Constant
                ? main.startLifetime.constant
                : main.startLifetime.constantMax;
            float end = main.duration + startLife;
            if (end > life) life = end;
        }
        UnityEngine.Object.Destroy(go, Mathf.Clamp(life + 0.35f, 1f, 12f));
    }

    /// <summary>
    /// Kit audio lives on card prefabs + often never connects. Strip the source off the
    /// effect root and play ONE quiet 3D shot when a clip is found.
    /// </summary>
    private static void SoftenKitAudio(GameObject go, Vector3 worldPos, float volume,
        float maxDist = 700f)
    {
        AudioClip clip = null;
        AudioSource[] srcs = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < srcs.Length; i++)
        {
            if (srcs[i] == null) continue;
            if (clip == null) clip = ResolveClip(srcs[i]);
            srcs[i].Stop();
            srcs[i].playOnAwake = false;
            srcs[i].loop = false;
            srcs[i].mute = true;
            srcs[i].volume = 0f;
            UnityEngine.Object.Destroy(srcs[i]);
        }

        if (clip == null) clip = LoadExplosionClip();
        if (clip == null || volume <= 0.001f) return;

        GameObject sound = new GameObject("Spark_CombatAudio3D");
        sound.transform.position = worldPos;
        AudioSource s = sound.AddComponent<AudioSource>();
        s.clip = clip;
        s.playOnAwake = false;
        s.loop = false;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = 40f;
        s.maxDistance = Mathf.Max(700f, maxDist);
        s.dopplerLevel = 0f;
        s.priority = 96;
        s.volume = Mathf.Clamp01(volume);
        s.Play();
        UnityEngine.Object.Destroy(sound, Mathf.Max(1.2f, clip.length + 0.25f));
    }

    /// <summary>
    /// Returns the source's assigned clip, or null.
    /// </summary>
    private static AudioClip ResolveClip(AudioSource src)
    {
        if (src == null) return null;
        if (src.clip != null) return src.clip;
        return null;
    }

    private static AudioClip LoadExplosionClip()
    {
        if (_explosionClip != null) return _explosionClip;
        return null;
    }

    /// <summary>
    /// Remaps a particle renderer's material when its shader name is empty, contains "Particles/"
    /// or "Legacy", is the error shader, or lacks the URP prefix. Materials already on the target
    /// shader are skipped. A URP particle shader other than the target still contains "Particles/"
    /// and is remapped. The trail material is remapped only when the main material was.
    /// </summary>
    private static void FixParticleMaterials(GameObject go)
    {
        Shader sh = ParticleShader();
        if (sh == null) return;
        ParticleSystemRenderer[] rends = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
        for (int i = 0; i < rends.Length; i++)
        {
            ParticleSystemRenderer r = rends[i];
            if (r == null) continue;
            Material m = r.sharedMaterial;
            if (m == null) continue;
            if (m.shader == sh) continue;
            string sn = m.shader != null ? m.shader.name : string.Empty;
            bool needsRemap = string.IsNullOrEmpty(sn)
                              || sn.IndexOf("Particles/", StringComparison.Ordinal) >= 0
                              || sn.IndexOf("Legacy", StringComparison.Ordinal) >= 0
                              || sn == "Hidden/InternalErrorShader"
                              || sn.IndexOf("Universal Render Pipeline", StringComparison.Ordinal) < 0;
            if (!needsRemap) continue;
            r.sharedMaterial = RemapMaterial(m, sh);
            if (r.trailMaterial != null)
                r.trailMaterial = RemapMaterial(r.trailMaterial, sh);
        }
    }

    /// <summary>
    /// Builds an unlit transparent particle material on the chosen shader. The texture comes from
    /// _MainTex, else _BaseMap, and the tint from _Color, else _TintColor, written into both
    /// property names. Blending is source-alpha over one (additive), with culling off, no depth
    /// write and the transparent render queue. The result is cached under the source's
    /// name-and-shader key.
    /// </summary>
    private static Material RemapMaterial(Material src, Shader sh)
    {
        int key = (src.name + "|" + (src.shader != null ? src.shader.name : "")).GetHashCode();
        Material cached;
        if (MatCache.TryGetValue(key, out cached) && cached != null) return cached;

        Material m = new Material(sh);
        Texture tex = null;
        if (src.HasProperty("_MainTex")) tex = src.GetTexture("_MainTex");
        if (tex == null && src.HasProperty("_BaseMap")) tex = src.GetTexture("_BaseMap");
        if (tex != null)
        {
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        }
        Color col = Color.white;
        if (src.HasProperty("_Color")) col = src.GetColor("_Color");
        else if (src.HasProperty("_TintColor")) col = src.GetColor("_TintColor");
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
        if (m.HasProperty("_Color")) m.SetColor("_Color", col);
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
        if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 1f);
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)CullMode.Off);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)BlendMode.One);
        if (m.HasProperty("_ColorMode")) m.SetFloat("_ColorMode", 0f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.EnableKeyword("_FLIPBOOKBLENDING_ON");
        if (m.HasProperty("_FlipbookBlending")) m.SetFloat("_FlipbookBlending", 1f);
        m.renderQueue = (int)RenderQueue.Transparent;
        MatCache[key] = m;
        return m;
    }

    /// <summary>
    /// Kit textures like ships ship with no mips, bilinear only. In flight at N x normal
    /// scale the shader magnifies that, so flame sheets read as pixel checkerboards.
    /// </summary>
    private static void SoftenParticleSheets(GameObject go)
    {
        ParticleSystemRenderer[] rends = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
        for (int i = 0; i < rends.Length; i++)
        {
            if (rends[i] == null) continue;
            SoftenMaterialTextures(rends[i].sharedMaterial);
            SoftenMaterialTextures(rends[i].trailMaterial);
        }
    }

    private static void SoftenMaterialTextures(Material mat)
    {
        if (mat == null) return;
        SoftenTexture(mat.HasProperty("_BaseMap") ? mat.GetTexture("_BaseMap") : null);
        SoftenTexture(mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null);
        SoftenTexture(mat.mainTexture);
    }

    /// <summary>
    /// Bilinear filtering, anisotropy of at least 4, and a negative mip bias that picks sharper mip
    /// levels.
    /// </summary>
    private static void SoftenTexture(Texture tex)
    {
        if (tex == null) return;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = Mathf.Max(tex.anisoLevel, 4);
        tex.mipMapBias = -0.5f;
    }

    /// <summary>
    /// Tries the URP unlit particle shader, then the built-in particle shader, then the sprite
    /// shader, and caches the first found. If none is found, null is returned and the lookup
    /// repeats on the next call.
    /// </summary>
    private static Shader ParticleShader()
    {
        if (_particleShader != null) return _particleShader;
        _particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (_particleShader == null) _particleShader = Shader.Find("Particles/Standard Unlit");
        if (_particleShader == null) _particleShader = Shader.Find("Sprites/Default");
        return _particleShader;
    }

    /// <summary>
    /// Only null fields are loaded, so a path that failed to load is tried again on each call. The
    /// cinematic array is allocated once to the path list's length and refilled slot by slot.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_impactA == null) _impactA = Load(ImpactA);
        if (_impactB == null) _impactB = Load(ImpactB);
        if (_explosionA == null) _explosionA = Load(ExplosionA);
        if (_explosionB == null) _explosionB = Load(ExplosionB);
        if (_fireSmall == null) _fireSmall = Load(FireSmall);
        if (_fireMedium == null) _fireMedium = Load(FireMedium);
        if (_fireMediumSimple == null) _fireMediumSimple = Load(FireMediumSimple);
        if (_fireFloor == null) _fireFloor = Load(FireFloor);
        if (_fireBig == null) _fireBig = Load(FireBig);
        if (_hullBulletImpact == null) _hullBulletImpact = Load(HullBulletImpact);
        if (_hullSmoke == null) _hullSmoke = Load(HullSmoke);
        if (_creepySmoke == null) _creepySmoke = Load(CreepySmoke);
        if (_rocketBlastA == null) _rocketBlastA = Load(RocketBlastA);
        if (_rocketBlastB == null) _rocketBlastB = Load(RocketBlastB);
        if (_deathShockwave == null) _deathShockwave = Load(DeathShockwave);
        if (_deathCinematicPool == null)
            _deathCinematicPool = new GameObject[DeathCinematicPool.Length];
        for (int i = 0; i < DeathCinematicPool.Length; i++)
        {
            if (_deathCinematicPool[i] == null)
                _deathCinematicPool[i] = Load(DeathCinematicPool[i]);
        }
        if (_deathFlames == null) _deathFlames = Load(DeathFlames);
        if (_deathSparks == null) _deathSparks = Load(DeathSparks);
        if (_deathHyperdrive == null) _deathHyperdrive = Load(DeathHyperdrive);
        if (_deathImplosion == null) _deathImplosion = Load(DeathImplosion);
        if (_deathSmoke == null) _deathSmoke = Load(DeathSmoke);
    }

    private static GameObject Load(string path)
    {
        return null;
    }
}

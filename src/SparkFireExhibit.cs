/*
 * Spawns a row of six ship prefabs past the station and mounts looping fire prefabs on each.
 * Ensure reuses an instance at the current LayoutVersion with at least KeepCount children;
 * otherwise Rebuild clears the children and runs Build. Build places the Keep entries along a
 * lane, using the same far-and-above placement as SparkExplosionExhibit. SpawnShip fits each hull
 * to its length, makes it solid and kinematic, and adds its target components, after which
 * MountStockFires scatters FireCount fires over the hull surface. Unlike
 * SparkExplosionExhibit.Ensure, this Ensure leaves the other exhibit in place.
 */
using UnityEngine;

/// <summary>
/// SPARK TEMP — FIREFIGHTING EXHIBIT. Stock Vefects "Free Fire VFX URP" prefabs
/// stuck onto a few spare hulls behind the station. We MOUNT these (no
/// tuning); inspect, then rip out.
///
/// SHIPS 9, 10, 13, 16, 26, 27: big hulls are Void Whale, small hulls Light Fox.
///
/// FIRE — scaled to hull size:
///   Big hulls   → larger fire emitters.
///   Small hulls → smaller fire emitters.
///   #26 (small hull) → VFX_Fire_Floor_01.
///   #27 (big hull)   → VFX_Fire_01_Big.
///
/// Fire loops forever. Tune ONLY when asked.
/// </summary>
[DefaultExecutionOrder(49)]
public class SparkFireExhibit : MonoBehaviour
{
    public const string RootName = "Spark_FireExhibit_TEMP";
    const string StationName = "P_Station UNC Ptolemy";
    /// <summary>
    /// Raise to make Ensure rebuild existing instances instead of reusing them.
    /// </summary>
    const int LayoutVersion = 9;
    /// <summary>
    /// Ensure's child-count threshold, equal to the six Keep entries.
    /// </summary>
    const int KeepCount = 6;

    const float ClearPastStationMeters = 450f;
    const float ClearAboveDeckMeters = 180f;

    /// <summary>
    /// Per-ship settings: label number, hull size, fire prefab, fire scale multiplier and the
    /// number of fires to mount.
    /// </summary>
    struct KeepSpec
    {
        public int    Number;      // 9,10,13,16,26,27
        public bool   BigHull;     // Void Whale (big) vs Light Fox (small)
        public string FirePath;
        public float  FireScaleMul;
        public int    FireCount;
    }

    /// <summary>
    /// Array order sets the lane position: entry 0 takes the first offset of Build's row.
    /// </summary>
    static readonly KeepSpec[] Keep = new KeepSpec[]
    {
        // 26 = small Light Fox hull + big fire → Fire_Floor.
        new KeepSpec {
            Number = 9, BigHull = true,
            FirePath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Small.prefab",
            FireScaleMul = 0.85f, FireCount = 4,
        },
        new KeepSpec {
            Number = 10, BigHull = false,
            FirePath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Small.prefab",
            FireScaleMul = 0.85f, FireCount = 4,
        },
        new KeepSpec {
            Number = 13, BigHull = true,
            FirePath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Medium.prefab",
            FireScaleMul = 1.00f, FireCount = 5,
        },
        new KeepSpec {
            Number = 16, BigHull = false,
            FirePath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Medium.prefab",
            FireScaleMul = 1.00f, FireCount = 5,
        },
        new KeepSpec {
            Number = 26, BigHull = false,
            FirePath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_Floor_01.prefab",
            FireScaleMul = 1.15f, FireCount = 6,
        },
        new KeepSpec {
            Number = 27, BigHull = true,
            FirePath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Big.prefab",
            FireScaleMul = 1.15f, FireCount = 6,
        },
    };

    /// <summary>
    /// Target hull lengths for FitLengthMeters and the fire scale; 280 m falls in the big-hull
    /// branch (≥ 150) and 55 m in the small one.
    /// </summary>
    const float BigLenM = 280f;
    const float SmallLenM = 55f;

    /// <summary>
    /// Six entries at 220 m give offsets from -550 to +550 m.
    /// </summary>
    const float LaneGapMeters = 220f;
    const string ShipBigPrefab   = "Assets/UltimateSpaceshipsCreator/Prefabs/Examples/VoidWhale/VoidWhale11.prefab";
    const string ShipSmallPrefab  = "Assets/UltimateSpaceshipsCreator/Prefabs/Examples/LightFox/LightFox18.prefab";
    const string FireSmallPath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Small.prefab";
    const string FireMediumPath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Medium.prefab";
    const string FireBigPath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_01_Big.prefab";
    const string FireFloorPath = "Assets/Vefects/Free Fire VFX URP/Particles/VFX_Fire_Floor_01.prefab";

    /// <summary>
    /// Starts at -1, so a new component always rebuilds through Ensure.
    /// </summary>
    int _layoutVersion = -1;

    public static void Ensure()
    {
        var ex = Object.FindAnyObjectByType<SparkFireExhibit>();
        if (ex != null)
        {
            if (ex._layoutVersion == LayoutVersion && ex.transform.childCount >= KeepCount)
                return;
            ex.Rebuild();
            return;
        }
        var go = new GameObject(RootName);
        go.AddComponent<SparkFireExhibit>().Rebuild();
    }

    public static void DestroyExhibit()
    {
        var existing = Object.FindObjectsByType<SparkFireExhibit>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < existing.Length; i++)
        {
            if (existing[i] == null) continue;
            if (Application.isPlaying) Destroy(existing[i].gameObject);
            else DestroyImmediate(existing[i].gameObject);
        }

        var byName = GameObject.Find(RootName);
        if (byName != null)
        {
            if (Application.isPlaying) Destroy(byName);
            else DestroyImmediate(byName);
        }
    }

    void Rebuild()
    {
        // Last to first, so indices stay valid when DestroyImmediate removes a child at once.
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
        Vector3 center = station != null ? station.position : new Vector3(0f, 200f, 0f);
        Vector3 away = station != null ? station.forward.normalized : Vector3.back;
        if (away.sqrMagnitude < 0.01f) away = Vector3.back;
        Vector3 lane = Vector3.Cross(Vector3.up, away).normalized;
        if (lane.sqrMagnitude < 0.01f) lane = Vector3.right;
        Vector3 stackUp = Vector3.up;

        float farMeters = 590f;
        float clearAbove = ClearAboveDeckMeters;
        // With bounds, the row sits at the away half-extent plus 590 m; without them it sits at a
        // flat 590 m.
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

        // -(5) * 0.5 * 220 = -550, so the six ships sit at -550, -330, ... , +550 m.
        float rowStartMeters = -(Keep.Length - 1) * 0.5f * LaneGapMeters;
        for (int i = 0; i < Keep.Length; i++)
        {
            var spec   = Keep[i];
            float lenM = spec.BigHull ? BigLenM : SmallLenM;
            // Class index passed to SparkCombatCanon.HullHpForClass: 5 for big hulls, 0 for small
            // ones.
            int classIndex = spec.BigHull ? 5 : 0;
            var prefab = spec.BigHull ? ShipBigPrefab : ShipSmallPrefab;
            var pos = origin + lane * SparkWorldScale.MetersToUnits(
                         rowStartMeters + i * LaneGapMeters);
            var ship = SpawnShip(transform, prefab, spec.Number, pos, away,
                                 stackUp, lenM, classIndex);
            // Runs even when SpawnShip returned null; MountStockFires then returns at once.
            MountStockFires(ship, spec, lenM);
        }
    }

    /// <summary>Stock Vefects fire spots across the hull.</summary>
    static void MountStockFires(GameObject ship, KeepSpec spec, float lengthMeters)
    {
        if (ship == null) return;

        var firePrefab = LoadAsset(spec.FirePath);
        if (firePrefab == null)
        {
            Debug.LogError($"SPARK FireExhibit: missing prefab {spec.FirePath}");
            return;
        }

        // Big hulls: 280 * 0.028 = 7.84, inside 4.5–10. Small hulls: 55 * 0.035 = 1.925, inside
        // 1.1–2.4. With FireScaleMul, ship 9 gets 6.66, 27 gets 9.02, 10 gets 1.64 and 26 gets
        // 2.21.
        float baseScale = lengthMeters >= 150f
            ? Mathf.Clamp(lengthMeters * 0.028f, 4.5f, 10f)
            : Mathf.Clamp(lengthMeters * 0.035f, 1.1f, 2.4f);
        // FireScaleMul keeps Small/Medium vs Floor vs Big reads distinct.
        baseScale *= spec.FireScaleMul;

        // A value below 1 unit falls back to the full hull length converted to units.
        float halfU = SparkCombatFx.EstimateHullSize(ship.transform);
        if (halfU < 1f) halfU = SparkWorldScale.MetersToUnits(lengthMeters);

        for (int f = 0; f < spec.FireCount; f++)
        {
            // Multiple spots scattered around the hull.
            var offset = Random.onUnitSphere * (halfU * Random.Range(0.06f, 0.32f));
            var surfaceNear = ship.transform.position + offset;
            var inbound = (ship.transform.position - surfaceNear);
            // inbound points from the sampled point back to the ship's center; a near-zero offset
            // uses the ship's backward direction instead.
            if (inbound.sqrMagnitude <= 0.01f)
                inbound = -ship.transform.forward;
            else
                inbound.Normalize();

            var firePos = ship.transform.position
                        + ship.transform.up * (halfU * 0.12f)
                        + offset * 0.35f;
            var fireNormal = ship.transform.up;

            // Project onto outer hull.
            SparkCombatFx.ResolveHullSurface(
                ship.transform, surfaceNear, inbound,
                out firePos, out fireNormal);

            var fire = Object.Instantiate(firePrefab);
            fire.name = "VefectsFire_" + spec.Number + "_" + f;
            // Parented with its world position kept, then placed in world space; the local scale
            // set next is relative to the ship's transform.
            fire.transform.SetParent(ship.transform, true);
            fire.transform.SetPositionAndRotation(firePos, FaceOutward(fireNormal));
            fire.transform.localScale = Vector3.one * baseScale;
            // Hierarchy scaling lets any scale on the ship and on the fire root also size the
            // particles.
            LoopParticles(fire);
        }
    }

    /// <summary>
    /// Rotates local up onto the normal. Straight up gives identity, and straight down a 180° roll
    /// about Z through LookRotation(forward, down), because FromToRotation between opposite vectors
    /// has no single axis.
    /// </summary>
    static Quaternion FaceOutward(Vector3 normal)
    {
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        else normal.Normalize();

        // For Y-up flames aligned with outward normal.
        if (Vector3.Dot(Vector3.up, normal) < -0.99f)
            return Quaternion.LookRotation(Vector3.forward, -Vector3.up);
        if (Vector3.Dot(Vector3.up, normal) > 0.99f)
            return Quaternion.identity;
        return Quaternion.FromToRotation(Vector3.up, normal);
    }

    /// <summary>
    /// Unlike Replay in SparkExplosionExhibit, loop is true, so each system repeats by itself; Play
    /// runs only on systems that are not already playing.
    /// </summary>
    static void LoopParticles(GameObject go)
    {
        var systems = go.GetComponentsInChildren<ParticleSystem>(true);
        for (int k = 0; k < systems.Length; k++)
        {
            if (systems[k] == null) continue;
            var main = systems[k].main;
            main.loop             = true;
            main.playOnAwake      = true;
            main.scalingMode      = ParticleSystemScalingMode.Hierarchy;
            if (!systems[k].isPlaying) systems[k].Play(true);
        }
    }

    /// <summary>
    /// Returns null when the prefab does not load, so every caller must handle a null ship.
    /// </summary>
    static GameObject SpawnShip(Transform parent, string prefabPath, int number,
        Vector3 spawn, Vector3 away, Vector3 up, float lengthMeters, int classIndex)
    {
        var src = LoadAsset(prefabPath);
        if (src == null) return null;

        var label = number.ToString();
        var ship  = Object.Instantiate(src);
        ship.name = label;
        ship.transform.SetParent(parent, true);
        ship.transform.position = spawn;
        // Points the ship's forward along away, with world up as its up.
        ship.transform.rotation = Quaternion.LookRotation(away, up);

        SparkHullFit.FitLengthMeters(ship.transform, lengthMeters);
        StripTriggersKeepSolid(ship);

        var target = ship.GetComponent<SparkGunSightTarget>();
        if (target == null) target = ship.AddComponent<SparkGunSightTarget>();
        target.maxHp = SparkCombatCanon.HullHpForClass(classIndex);
        // Ships start at 35% of the maximum hull HP for their class.
        target.hp    = target.maxHp * 0.35f;

        var targetable = SparkTargetable.Ensure(ship);
        targetable.displayName = label;
        targetable.faction     = SparkTargetFaction.Neutral;
        targetable.kind        = SparkTargetKind.Ship;
        SparkDistantSilhouetteScale.Ensure(ship);
        return ship;
    }

    static float ExtentAlong(Bounds bounds, Vector3 dir)
    {
        // Box half-width along dir: extents (10,5,20) with dir up give 5.
        var d = dir.normalized;
        var e = bounds.extents;
        return Mathf.Abs(d.x) * e.x + Mathf.Abs(d.y) * e.y + Mathf.Abs(d.z) * e.z;
    }

    static Transform ResolveStation()
    {
        // Only active objects are found, so an inactive station counts as absent.
        var sGo = GameObject.Find(StationName);
        return sGo != null ? sGo.transform : null;
    }

    static GameObject LoadAsset(string path)
    {
        // Prefabs cannot be loaded by asset path at runtime.
        return null;
    }

    /// <summary>
    /// Every collider, inactive ones included, is made solid. A 12 x 6 x 28 box, longest along
    /// local Z where the ship's forward points, is added only when there are none.
    /// </summary>
    static void StripTriggersKeepSolid(GameObject go)
    {
        var cols = go.GetComponentsInChildren<Collider>(true);
        bool kept = false;
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null) continue;
            cols[i].isTrigger = false;
            kept = true;
        }
        if (!kept)
        {
            var bc = go.AddComponent<BoxCollider>();
            bc.size = new Vector3(12f, 6f, 28f);
        }
        // Kinematic bodies without gravity stay where they were placed instead of being moved by
        // physics.
        var rbs = go.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < rbs.Length; i++)
        {
            if (rbs[i] == null) continue;
            rbs[i].isKinematic = true;
            rbs[i].useGravity = false;
        }
    }
}

using UnityEngine;

/// <summary>Station flank — big ship + small ship for A/B duel calibration.</summary>
[DefaultExecutionOrder(48)]
public class SparkFireRange : MonoBehaviour
{
    public const string RootName = "Spark_FireRange_TEMP";
    const string StationName = "P_Station UNC Ptolemy";
    const int LayoutVersion = 2;
    const float SideOffsetMeters = 1400f;
    const float AlongStationMeters = 80f;
    const float ClearAboveDeckMeters = 120f;
    const float BigLenM = 280f;
    const float SmallLenM = 55f;

    const string ShipBigPrefab =
        "Assets/UltimateSpaceshipsCreator/Prefabs/Examples/VoidWhale/VoidWhale11.prefab";
    const string ShipSmallPrefab =
        "Assets/UltimateSpaceshipsCreator/Prefabs/Examples/LightFox/LightFox18.prefab";

    int _layoutVersion = -1;

    public static void Ensure()
    {
        var existing = FindAnyObjectByType<SparkFireRange>();
        if (existing != null)
        {
            if (existing._layoutVersion == LayoutVersion && existing.transform.childCount >= 2)
                return;
            existing.Rebuild();
            return;
        }

        var rangeGo = new GameObject(RootName);
        var range = rangeGo.AddComponent<SparkFireRange>();
        range.Rebuild();
    }

    public static void DestroyRange()
    {
        foreach (var r in FindObjectsByType<SparkFireRange>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (r == null) continue;
            if (Application.isPlaying) Destroy(r.gameObject);
            else DestroyImmediate(r.gameObject);
        }

        var root = GameObject.Find(RootName);
        if (root != null)
        {
            if (Application.isPlaying) Destroy(root);
            else DestroyImmediate(root);
        }
    }

    void Rebuild()
    {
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
        Vector3 anchor = station != null ? station.position : new Vector3(0f, 200f, 0f);
        Vector3 along = station != null ? station.forward.normalized : -Vector3.forward;
        if (along.sqrMagnitude < 0.01f)
            along = -Vector3.forward;

        Vector3 side = Vector3.Cross(Vector3.up, along).normalized;
        if (side.sqrMagnitude < 0.01f)
            side = Vector3.right;

        Vector3 up = Vector3.up;
        float clearAbove = ClearAboveDeckMeters;

        if (station != null && SparkHullFit.TryMeshWorldBounds(station, out var bounds))
        {
            anchor = bounds.center;
            float sideExtUnits = ExtentAlong(bounds, side);
            float upExtUnits = ExtentAlong(bounds, up);
            clearAbove = SparkWorldScale.UnitsToMeters(upExtUnits) * 0.1f + ClearAboveDeckMeters;
            float sideOffset = SparkWorldScale.UnitsToMeters(sideExtUnits) + SideOffsetMeters;
            Vector3 pairCenter = anchor
                + side * SparkWorldScale.MetersToUnits(sideOffset)
                + along * SparkWorldScale.MetersToUnits(AlongStationMeters)
                + up * SparkWorldScale.MetersToUnits(clearAbove);
            Vector3 spawnLook = (anchor - pairCenter).normalized;
            if (spawnLook.sqrMagnitude < 0.01f)
                spawnLook = -side;

            Vector3 pairAway = Vector3.Cross(up, spawnLook).normalized;
            if (pairAway.sqrMagnitude < 0.01f)
                pairAway = along;
            Vector3 bigSpawn = pairCenter - pairAway * SparkWorldScale.MetersToUnits(100f);
            Vector3 smallSpawn = pairCenter + pairAway * SparkWorldScale.MetersToUnits(100f);

            SpawnShip(transform, ShipBigPrefab, "B", bigSpawn, spawnLook, up, BigLenM, 5);
            SpawnShip(transform, ShipSmallPrefab, "S", smallSpawn, spawnLook, up, SmallLenM, 0);
            return;
        }

        Vector3 fallbackCenter = anchor
            + side * SparkWorldScale.MetersToUnits(SideOffsetMeters)
            + along * SparkWorldScale.MetersToUnits(AlongStationMeters)
            + up * SparkWorldScale.MetersToUnits(clearAbove);
        Vector3 away = -side;
        SpawnShip(transform, ShipBigPrefab, "B",
            fallbackCenter - along * SparkWorldScale.MetersToUnits(100f),
            away, up, BigLenM, 5);
        SpawnShip(transform, ShipSmallPrefab, "S",
            fallbackCenter + along * SparkWorldScale.MetersToUnits(100f),
            away, up, SmallLenM, 0);
    }

    static GameObject SpawnShip(
        Transform parent, string prefabPath, string label, Vector3 spawn, Vector3 away, Vector3 up,
        float lengthMeters, int classIndex)
    {
        var prefab = LoadAsset(prefabPath);
        if (prefab == null)
            return null;

        var go = Object.Instantiate(prefab);
        go.name = label;
        go.transform.SetParent(parent, true);
        go.transform.position = spawn;
        go.transform.rotation = Quaternion.LookRotation(away, up);

        SparkHullFit.FitLengthMeters(go.transform, lengthMeters);
        StripTriggersKeepSolid(go);

        var hull = go.GetComponent<SparkGunSightTarget>();
        if (hull == null)
            hull = go.AddComponent<SparkGunSightTarget>();
        hull.maxHp = SparkCombatCanon.HullHpForClass(classIndex);
        hull.hp = hull.maxHp;

        var targetable = SparkTargetable.Ensure(go);
        targetable.displayName = label;
        targetable.faction = SparkTargetFaction.Neutral;
        targetable.kind = SparkTargetKind.Ship;
        SparkDistantSilhouetteScale.Ensure(go);
        return go;
    }

    static float ExtentAlong(Bounds bounds, Vector3 dir)
    {
        Vector3 d = dir.normalized;
        Vector3 e = bounds.extents;
        return Mathf.Abs(d.x) * e.x + Mathf.Abs(d.y) * e.y + Mathf.Abs(d.z) * e.z;
    }

    static Transform ResolveStation()
    {
        var go = GameObject.Find(StationName);
        return go != null ? go.transform : null;
    }

    static GameObject LoadAsset(string path)
    {
#if UNITY_EDITOR
        return UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(path);
#else
        return null;
#endif
    }

    static void StripTriggersKeepSolid(GameObject go)
    {
        var cols = go.GetComponentsInChildren<Collider>(true);
        bool hadSolid = false;
        foreach (var c in cols)
        {
            if (c == null) continue;
            c.isTrigger = false;
            hadSolid = true;
        }

        if (!hadSolid)
        {
            var bc = go.AddComponent<BoxCollider>();
            bc.size = new Vector3(12f, 6f, 28f);
        }

        var bodies = go.GetComponentsInChildren<Rigidbody>(true);
        foreach (var rb in bodies)
        {
            if (rb == null) continue;
            rb.isKinematic = true;
            rb.useGravity = false;
        }
    }
}

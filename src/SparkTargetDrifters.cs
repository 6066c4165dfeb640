using UnityEngine;

/// <summary>
/// Moving targets beside the station: one exhibition mob per combat class, plain primitive hulls.
/// </summary>
public static class SparkTargetDrifters
{
    const string RootName = "Spark_TargetDrifters";
    const string StationName = "P_Station UNC Ptolemy";
    const float ClearSideMeters = 1500f;
    const float SpacingMeters = 600f;

    /// <summary>Builds the drifters once per scene; a root already present means they exist.</summary>
    public static void Ensure()
    {
        if (GameObject.Find(RootName) != null)
            return;

        // Same frame as the hull yard: behind the station, or 200 units up facing world forward
        // without one. The yard takes the +side, so the drifters patrol the other side.
        var stationGo = GameObject.Find(StationName);
        Transform station = stationGo != null ? stationGo.transform : null;
        Vector3 origin = station != null ? station.position : new Vector3(0, 200, 0);
        Vector3 away = station != null ? (-station.forward).normalized : Vector3.forward;
        if (away.sqrMagnitude < 0.01f)
            away = Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, away).normalized;
        if (side.sqrMagnitude < 0.01f)
            side = Vector3.right;
        Vector3 up = Vector3.up;

        float clearUnits = SparkWorldScale.MetersToUnits(ClearSideMeters);
        if (station != null && SparkHullFit.TryMeshWorldBounds(station, out var bounds))
        {
            origin = bounds.center;
            origin.y = station.position.y;
            clearUnits += bounds.extents.magnitude;
        }

        var root = new GameObject(RootName);
        root.transform.position = origin;
        for (int c = 0; c < SparkCombatCanon.ClassCount; c++)
        {
            // Classes line up along the away axis, centred on the station, lightest first.
            Vector3 home = origin - side * clearUnits
                + away * SparkWorldScale.MetersToUnits((c - (SparkCombatCanon.ClassCount - 1) * 0.5f) * SpacingMeters);
            SpawnMob(root.transform, c, home, away, side, up);
        }
    }

    static void SpawnMob(Transform root, int classIndex, Vector3 home, Vector3 away, Vector3 right, Vector3 up)
    {
        float len = SparkWorldScale.MetersToUnits(SparkCombatCanon.LengthMeters[classIndex]);
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The name is set before the gun-sight target is added, because its Awake reads it: "Ship"
        // makes the targetable a ship, and no Ally/Neutral hint leaves it an enemy.
        go.name = "Spark_DrifterShip_C" + (classIndex + 1);
        go.transform.SetParent(root, false);
        go.transform.SetPositionAndRotation(home, Quaternion.LookRotation(away, up));
        go.transform.localScale = new Vector3(len * 0.32f, len * 0.18f, len);

        var rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.isKinematic = true;

        var gs = go.AddComponent<SparkGunSightTarget>();
        gs.maxHp = SparkCombatCanon.HullHpForClass(classIndex);
        gs.hp = gs.maxHp;

        SparkExhibitionMob.Configure(go, classIndex, home, away, right, up);
    }
}

/*
 * Prepares station colliders for chase-camera traces and tells the camera which colliders to skip.
 * EnsureStationSolidHull finds the station and scale-reference roots by name and disables enabled
 * hull or shoot-cage colliders that sit under scale references. It then walks station colliders
 * named Collision_ or Door_: shoot cages are switched off, colliders carrying a DoorDoubleSlide or
 * DoorDoubleRotate component become triggers, and all others become solid. IsIgnoredCameraObstacle
 * rejects anything under the scale-reference roots.
 */
using System;
using UnityEngine;

/// <summary>Solid kit hull for chase-camera traces; Shoot cages are disabled.</summary>
public static class SparkChaseEnvironmentHits
{
    const string StationName = "P_Station UNC Ptolemy";
    const string ScaleRefsRootName = "Spark_ScaleRefs";

    static bool _done;
    static Transform _stationRoot;
    static Transform _scaleRefsRoot;

    public static void EnsureStationSolidHull()
    {
        // The flag is set before any work and never cleared, so if the station is missing on the
        // first call its hull is never processed later.
        if (_done) return;
        _done = true;

        CacheRoots();
        DisableScaleRefBarriers();
        // Scale-reference barriers are disabled even when no station exists.
        if (_stationRoot == null) return;

        foreach (Collider col in _stationRoot.GetComponentsInChildren<Collider>(true))
        {
            if (col == null || !IsStationHullName(col)) continue;

            if (IsShootCage(col))
            {
                col.enabled = false;
            }
            else if (IsKitDoorSensor(col))
            {
                // Door sensors stay enabled but become triggers, which the chase camera's queries
                // skip because they pass QueryTriggerInteraction.Ignore.
                col.isTrigger = true;
                if (!col.enabled) col.enabled = true;
            }
            else
            {
                col.isTrigger = false;
                if (!col.enabled) col.enabled = true;
            }
        }
    }

    public static void EnsureStationBoomBarriers()
    {
        EnsureStationSolidHull();
    }

    /// <summary>
    /// Always false, so no collider is treated as a boom barrier.
    /// </summary>
    public static bool IsStationBoomBarrier(Collider col)
    {
        return false;
    }

    public static bool IsIgnoredCameraObstacle(Collider col)
    {
        if (col == null) return true;
        CacheRoots();

        Transform t = col.transform;
        if (_scaleRefsRoot != null && (t == _scaleRefsRoot || t.IsChildOf(_scaleRefsRoot)))
            return true;

        // A root named Spark_ScaleRef_Dock, for example, is ignored even if no Spark_ScaleRefs
        // object exists.
        string rootName = t.root != null ? t.root.name : string.Empty;
        if (rootName.StartsWith("Spark_ScaleRef_", StringComparison.Ordinal))
            return true;

        return false;
    }

    static void CacheRoots()
    {
        if (_stationRoot == null)
        {
            GameObject st = GameObject.Find(StationName);
            if (st != null) _stationRoot = st.transform;
        }
        if (_scaleRefsRoot == null)
        {
            GameObject sr = GameObject.Find(ScaleRefsRootName);
            if (sr != null) _scaleRefsRoot = sr.transform;
        }
    }

    static void DisableScaleRefBarriers()
    {
        var all = UnityEngine.Object.FindObjectsByType<Collider>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            Collider col = all[i];
            if (col == null || !col.enabled) continue;
            if (!IsStationHullName(col) && !IsShootCage(col)) continue;
            if (IsIgnoredCameraObstacle(col))
                col.enabled = false;
        }
    }

    static bool IsShootCage(Collider col)
    {
        string selfName = col.gameObject.name;
        if (string.IsNullOrEmpty(selfName)) return false;
        if (selfName.IndexOf("Collisions_For_Shoot", StringComparison.Ordinal) >= 0)
            return true;
        for (Transform t = col.transform; t != null; t = t.parent)
        {
            if (t.name.IndexOf("Collisions_For_Shoot", StringComparison.Ordinal) >= 0)
                return true;
        }
        return false;
    }

    static bool IsStationHullName(Collider col)
    {
        string name = col.gameObject.name;
        if (string.IsNullOrEmpty(name)) return false;
        return name.StartsWith("Collision_", StringComparison.Ordinal)
            || name.StartsWith("Door_", StringComparison.Ordinal);
    }

    static bool IsKitDoorSensor(Collider col)
    {
        MonoBehaviour[] parts = col.GetComponents<MonoBehaviour>();
        for (int i = 0; i < parts.Length; i++)
        {
            var mb = parts[i];
            if (mb == null) continue;
            string t = mb.GetType().Name;
            // Matching on the type name means the door scripts need no reference here.
            if (t == "DoorDoubleSlide" || t == "DoorDoubleRotate") return true;
        }
        return false;
    }
}

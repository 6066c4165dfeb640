// Stand-in for a third-party asset-kit script: Launcher (a missile launcher that fires GuidedMissiles).
using UnityEngine;

public class Launcher : MonoBehaviour
{
    /// <summary>Seconds between two launches (SparkAquilaWeaponLink adds it to Time.time as the cooldown).</summary>
    public float FireRate = 1f;

    /// <summary>Time.time from which the next launch may fire; the caller that drives the launcher sets it.</summary>
    public float nextlaunch;

    /// <summary>
    /// Launches one GuidedMissile from the launcher's position and rotation. The cooldown is the
    /// caller's: SparkAquilaWeaponLink sets nextlaunch before it calls this by reflection.
    /// </summary>
    void FireMissil()
    {
        var go = new GameObject("GuidedMissile");
        go.transform.position = transform.position;
        go.transform.rotation = transform.rotation;
        go.AddComponent<GuidedMissile>();
    }
}

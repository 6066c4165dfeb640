/*
 * Keeps holo sensor panels out of the scene: Ensure and SetChaseVisible bring up the pilot HUD,
 * and Ensure also deletes each object named as a holo panel under the ship and the camera.
 * IsSceneSensor matches only the two camera-side names, so ship-side panel names never match it,
 * and MarkPlaced does nothing.
 */
using UnityEngine;

/// <summary>
/// Sensor optics (0/O) are legacy numbers-only HUD rows.
/// Pilot holo + gun sight live in <see cref="SparkPilotHud"/>.
/// </summary>
[DefaultExecutionOrder(-5)]
public class SparkSceneSensorPanels : MonoBehaviour
{
    public const string LeftName = "Spark_Scene_Holo_Left";
    public const string RightName = "Spark_Scene_Holo_Right";

    public static void Ensure(Camera cam, Transform ship)
    {
        SparkPilotHud.Ensure();
        DestroySensors(cam, ship);
    }

    public static void SetChaseVisible(bool chase)
    {
        SparkPilotHud.Ensure();
    }

    public static bool IsSceneSensor(Transform t)
    {
        if (t == null)
            return false;
        string n = t.name;
        return n == LeftName || n == RightName;
    }

    public static bool IsSceneSensor(SparkHoloPlaceable p)
    {
        return p != null && IsSceneSensor(p.transform);
    }

    public static void MarkPlaced(string sensorName)
    {
        // Legacy — panels no longer player-placeable.
    }

    public static void DestroySensors(Camera cam, Transform ship)
    {
        if (ship != null)
        {
            DestroyNamedDeep(ship, "Spark_Holo_Left");
            DestroyNamedDeep(ship, "Spark_Holo_Right");
        }
        if (cam != null)
        {
            DestroyNamedDeep(cam.transform, LeftName);
            DestroyNamedDeep(cam.transform, RightName);
        }
    }

    private static void DestroyNamedDeep(Transform root, string name)
    {
        if (root == null)
            return;
        // Passing true includes inactive objects, and the result includes root itself, so a root
        // with the matching name is destroyed too.
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t == null || t.name != name)
                continue;
            // During play Destroy is deferred to the end of the frame; edit mode needs
            // DestroyImmediate instead.
            if (Application.isPlaying)
                Destroy(t.gameObject);
            else
                DestroyImmediate(t.gameObject);
        }
    }
}

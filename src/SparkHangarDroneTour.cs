#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;

/// <summary>
/// Tiny ball flyer: kit prefab only (no kit scripts/colliders), minimal lights,
/// Resources copy for WebGL, SparkHangarDronePilot for flight + camera.
/// </summary>
public static class SparkHangarDroneTour
{
    private const string DronePrefabPath =
        "Assets/Creepy_Cat/3D Scifi Kit Vol 3/Prefabs/Props/Update 1.06-Station Ptolemy/Spaceship/P_Oblivion_Drone_01.prefab";
    private const string DroneResourceName = "HangarDrone";
    private const string DroneResourcePath = "Assets/SPARK/Hangar/Resources/HangarDrone.prefab";
    private const string TourRootName = "HangarTourDrone";
    private const string ShellName = "HangarTourShell";
    private const string RoomName = "P_Big_Camp_Angle_B";

    private const float TargetWorldDiameter = 0.28f;

    public static void Boot(Camera cam, GameObject room)
    {
        if (cam == null || room == null)
        {
            return;
        }

        ShuttleFlightController.HangarTourActive = true;

        var roomCam = cam.GetComponent<SparkHangarRoomCamera>();
        if (roomCam != null)
        {
            roomCam.enabled = false;
        }

        var rig = cam.GetComponent<ShuttleCameraRig>();
        if (rig != null)
        {
            rig.enabled = false;
        }

        EnsureDroneResource();

        var prefab = LoadDronePrefab();
        if (prefab == null)
        {
            Debug.LogError("[SPARK] Hangar drone prefab missing");
            ShuttleFlightController.HangarTourActive = false;
            // Without the tour the camera goes back to the controllers it had.
            if (roomCam != null) roomCam.enabled = true;
            if (rig != null) rig.enabled = true;
            return;
        }

        var existing = GameObject.Find(TourRootName);
        if (existing != null)
        {
            Object.Destroy(existing);
        }

        var instance = Object.Instantiate(prefab);
        instance.name = TourRootName;
        QuietForeignBehaviours(instance);
        StripKitFx(instance);
        StripAllColliders(instance);
        StripRigidbodies(instance);
        TrimRoomCost(room);
        FitTinyBallScale(instance);
        PlaceInOpenBay(instance, room);

        if (instance.GetComponent<SparkHangarDronePilot>() == null)
        {
            instance.AddComponent<SparkHangarDronePilot>();
        }

        var shell = room.transform.Find(ShellName);
        if (shell != null)
        {
            Object.Destroy(shell.gameObject);
        }

        var center = instance.transform.position;
        var back = -instance.transform.forward;
        back.y = 0f;
        if (back.sqrMagnitude < 0.000001f)
        {
            back = Vector3.back;
        }
        else
        {
            back.Normalize();
        }

        const float camDist = 4.2f;
        const float camHeight = 1.1f;
        const float lookLift = 0.05f;

        cam.transform.position = center + back * camDist + Vector3.up * camHeight;
        cam.transform.LookAt(center + Vector3.up * lookLift, Vector3.up);
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 600f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.02f, 0.02f, 0.025f, 1f);
        if (Camera.main != cam)
        {
            cam.tag = "MainCamera";
        }
    }

    private static void FitTinyBallScale(GameObject drone)
    {
        drone.transform.localScale = Vector3.one;
        var span = EstimateSpan(drone.transform);
        if (span < 0.001f)
        {
            span = 1f;
        }

        drone.transform.localScale = Vector3.one * (TargetWorldDiameter / span);
    }

    private static void PlaceInOpenBay(GameObject drone, GameObject room)
    {
        // Start at bay core.
        var spawn = room.transform.TransformPoint(new Vector3(0f, 2.4f, 0f));
        var look = room.transform.rotation * Quaternion.Euler(0f, 180f, 0f);
        drone.transform.SetPositionAndRotation(spawn, look);
    }

    private static void TrimRoomCost(GameObject room)
    {
        if (room == null)
        {
            return;
        }

        var lights = room.GetComponentsInChildren<Light>(true);
        var dirCount = 0;
        for (var i = 0; i < lights.Length; i++)
        {
            if (lights[i] == null)
            {
                continue;
            }

            if (lights[i].type == LightType.Directional && dirCount < 1)
            {
                dirCount++;
                lights[i].shadows = LightShadows.None;
                lights[i].intensity = Mathf.Min(lights[i].intensity, 1.1f);
                continue;
            }

            lights[i].enabled = false;
        }

        var fx = room.GetComponentsInChildren<ParticleSystem>(true);
        for (var i = 0; i < fx.Length; i++)
        {
            if (fx[i] == null)
            {
                continue;
            }

            fx[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            fx[i].gameObject.SetActive(false);
        }

        var sources = room.GetComponentsInChildren<AudioSource>(true);
        for (var i = 0; i < sources.Length; i++)
        {
            if (sources[i] == null)
            {
                continue;
            }

            sources[i].Stop();
            sources[i].enabled = false;
        }

        var anims = room.GetComponentsInChildren<Animator>(true);
        for (var i = 0; i < anims.Length; i++)
        {
            if (anims[i] != null)
            {
                anims[i].enabled = false;
            }
        }
    }

    private static float EstimateSpan(Transform root)
    {
        var renderers = root.GetComponentsInChildren<Renderer>();
        if (renderers == null || renderers.Length == 0)
        {
            return 1.2f;
        }

        var bounds = default(Bounds);
        var any = false;
        for (var i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null || !renderers[i].enabled)
            {
                continue;
            }

            if (!any)
            {
                bounds = renderers[i].bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
        }

        if (!any)
        {
            return 1.2f;
        }

        return Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
    }

    private static void StripAllColliders(GameObject drone)
    {
        var cols = drone.GetComponentsInChildren<Collider>(true);
        for (var i = 0; i < cols.Length; i++)
        {
            if (cols[i] != null)
            {
                Object.Destroy(cols[i]);
            }
        }
    }

    private static void StripRigidbodies(GameObject drone)
    {
        var bodies = drone.GetComponentsInChildren<Rigidbody>(true);
        for (var i = 0; i < bodies.Length; i++)
        {
            if (bodies[i] != null)
            {
                Object.Destroy(bodies[i]);
            }
        }
    }

    private static void QuietForeignBehaviours(GameObject drone)
    {
        var behaviours = drone.GetComponentsInChildren<MonoBehaviour>(true);
        for (var i = 0; i < behaviours.Length; i++)
        {
            var b = behaviours[i];
            if (b == null)
            {
                continue;
            }

            var typeName = b.GetType().Name;
            if (typeName.StartsWith("SparkHangar", System.StringComparison.Ordinal))
            {
                continue;
            }

            b.enabled = false;
        }
    }

    private static void StripKitFx(GameObject drone)
    {
        var lights = drone.GetComponentsInChildren<Light>(true);
        for (var i = 0; i < lights.Length; i++)
        {
            if (lights[i] != null)
            {
                lights[i].enabled = false;
            }
        }

        var sources = drone.GetComponentsInChildren<AudioSource>(true);
        for (var i = 0; i < sources.Length; i++)
        {
            if (sources[i] == null)
            {
                continue;
            }

            sources[i].Stop();
            sources[i].mute = true;
            sources[i].enabled = false;
            sources[i].playOnAwake = false;
        }

        var fx = drone.GetComponentsInChildren<ParticleSystem>(true);
        for (var i = 0; i < fx.Length; i++)
        {
            if (fx[i] == null)
            {
                continue;
            }

            fx[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            fx[i].gameObject.SetActive(false);
        }

        var trails = drone.GetComponentsInChildren<TrailRenderer>(true);
        for (var i = 0; i < trails.Length; i++)
        {
            if (trails[i] != null)
            {
                trails[i].enabled = false;
            }
        }

        var lines = drone.GetComponentsInChildren<LineRenderer>(true);
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i] != null)
            {
                lines[i].enabled = false;
            }
        }

        var anims = drone.GetComponentsInChildren<Animator>(true);
        for (var i = 0; i < anims.Length; i++)
        {
            if (anims[i] != null)
            {
                anims[i].enabled = false;
            }
        }
    }

    private static GameObject LoadDronePrefab()
    {
        var loaded = Resources.Load<GameObject>(DroneResourceName);
        if (loaded != null)
        {
            return loaded;
        }

#if UNITY_EDITOR
        return AssetDatabase.LoadAssetAtPath<GameObject>(DronePrefabPath);
#else
        return null;
#endif
    }

    private static void EnsureDroneResource()
    {
#if UNITY_EDITOR
        var src = AssetDatabase.LoadAssetAtPath<GameObject>(DronePrefabPath);
        if (src == null)
        {
            return;
        }

        var existing = AssetDatabase.LoadAssetAtPath<GameObject>(DroneResourcePath);
        if (existing != null)
        {
            AssetDatabase.DeleteAsset(DroneResourcePath);
        }

        PrefabUtility.SaveAsPrefabAsset(src, DroneResourcePath);
        AssetDatabase.SaveAssets();
#endif
    }
}

// The scenes the game's code looks up by name and type, built as the Unity scene files would hold them.
// Builders only place objects and wire inspector fields; all behaviour comes from src/.
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Spark.Host
{
    public static class Scenes
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>
        {
            { "flight", BuildFlight },
            { "hangar", BuildHangar },
            { "room", BuildRoom },
        };

        public static IEnumerable<string> Names
        {
            get { return builders.Keys; }
        }

        public static bool Has(string name)
        {
            return builders.ContainsKey(name);
        }

        // extra places more objects as the scene loads (the tests' own scene additions).
        public static void Start(string name, Action extra = null)
        {
            EngineHost.Start(builders[name] + extra, typeof(SparkWorldScale).Assembly);
        }

        static GameObject Child(Transform parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        static GameObject Box(Transform parent, string name, Vector3 localPos, Vector3 size)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = size;
            return go;
        }

        // Missing art: a blank prefab of that name (an asset, outside the scene).
        static GameObject Placeholder(string name)
        {
            var go = new GameObject(name);
            EngineHost.MakeAsset(go);
            return go;
        }

        // The build's Resources copy of a kit asset: an asset outside the scene that Resources.Load finds.
        static void Resource(string path, GameObject asset)
        {
            EngineHost.MakeAsset(asset);
            Resources.Add(path, asset);
        }

        static AudioClip Clip(string name)
        {
            return AudioClip.Create(name, 44100, 1, 44100, false);
        }

        // The flight page: camera rig, player shuttle (as its prefab carries it), station, scale-reference
        // ships, landing pad.
        static void BuildFlight()
        {
            GameObject ship = BuildShuttle();

            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();
            ShuttleCameraRig rig = cam.AddComponent<ShuttleCameraRig>();
            rig.shipRoot = ship.transform;
            rig.cockpitAnchor = ship.transform.Find("Cockpit_Cam_Anchor");
            cam.transform.position = new Vector3(0f, 40f, -95f);

            var station = new GameObject("P_Station UNC Ptolemy");
            station.transform.position = new Vector3(0f, 0f, 2400f);
            Box(station.transform, "Station_Core", Vector3.zero, new Vector3(500f, 300f, 500f)).GetComponent<Collider>().enabled = false;
            Box(station.transform, "Collision_Core", Vector3.zero, new Vector3(500f, 300f, 500f)).GetComponent<Renderer>().enabled = false;
            Box(station.transform, "Collision_Ring", new Vector3(0f, 0f, -300f), new Vector3(900f, 40f, 40f)).GetComponent<Renderer>().enabled = false;
            var fan = new GameObject("Fan_Vent_Ambience");
            fan.transform.SetParent(station.transform, false);
            AudioSource fanSrc = fan.AddComponent<AudioSource>();
            fanSrc.clip = Clip(ShuttleEngineAudio.FanVentClipName);
            fanSrc.loop = true;

            var refs = new GameObject("Spark_ScaleRefs");
            var aquila = new GameObject("Spark_ScaleRef_Aquila");
            aquila.transform.SetParent(refs.transform, false);
            aquila.transform.position = new Vector3(-900f, 0f, 1400f);
            Box(aquila.transform, "Aquila_Hull", Vector3.zero, new Vector3(60f, 30f, 200f));
            foreach (float x in new[] { -25f, 25f })
            {
                GameObject launcher = Child(aquila.transform, x < 0f ? "Launcher_L" : "Launcher_R", new Vector3(x, 18f, 40f));
                launcher.AddComponent<Launcher>();
            }
            var capital = new GameObject("Spark_ScaleRef_UscCapital");
            capital.transform.SetParent(refs.transform, false);
            capital.transform.position = new Vector3(900f, 0f, 1600f);
            Box(capital.transform, "UscCapital_Hull", Vector3.zero, new Vector3(120f, 60f, 400f));

            // The build's Resources copy of the kit drone both swarms fly (blank art: a capsule).
            GameObject drone = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            drone.name = "P_Oblivion_Drone_01";
            Resource("SPARK/P_Oblivion_Drone_01", drone);

            // The build's Resources copy of the kit hull crawler (blank art with its kit scripts).
            var crawler = new GameObject("Mimic");
            crawler.AddComponent<MimicSpace.Mimic>();
            crawler.AddComponent<MimicSpace.Movement>();
            Resource("SPARK/Mimic", crawler);

            var pad = new GameObject("Spark_LandingPad");
            pad.transform.position = new Vector3(0f, -40f, -300f);
            BoxCollider padZone = pad.AddComponent<BoxCollider>();
            padZone.isTrigger = true;
            padZone.size = new Vector3(120f, 40f, 120f);
            pad.AddComponent<LandingPadZone>();
        }

        // The player shuttle as its prefab carries it: rigidbody without gravity, a hull sphere, the flight
        // controller, the engine nozzles, weapons with their projectile prefabs and clips, the mounts, the cabin
        // props and the engine loop.
        static GameObject BuildShuttle()
        {
            var ship = new GameObject("Spark_Shuttle");
            Rigidbody rb = ship.AddComponent<Rigidbody>();
            rb.useGravity = false;
            ship.AddComponent<SphereCollider>().radius = 14f;
            ship.AddComponent<ShuttleFlightController>();
            Transform s = ship.transform;
            GameObject body = Box(s, "Spaceship_Constellation_Body", Vector3.zero, new Vector3(16f, 6f, 40f));
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());
            Child(s, "Cockpit_Cam_Anchor", new Vector3(0f, 2.5f, 14f));
            foreach (float x in new[] { -4f, 4f })
                Child(s, x < 0f ? "Afterburner_Left" : "Afterburner_Right", new Vector3(x, 0f, -20f)).AddComponent<ParticleSystem>();
            // The kit's cabin root: the dash at its home (SparkHoloPlaceable.RescueDash) just ahead of the seat camera.
            GameObject props = Child(s, "_Props", new Vector3(0f, -3.6f, 50f));
            Child(props.transform, "P_Cockpit_Tech_02", new Vector3(-0.08f, 5.63f, -33.57f));
            Child(props.transform, "P_Chair_07", new Vector3(-1.6f, 4.8f, -31.5f));
            Child(props.transform, "P_Chair_07", new Vector3(1.6f, 4.8f, -31.5f));

            Transform weapons = Child(s, "Spark_Weapons", Vector3.zero).transform;
            Child(weapons, "Spark_MG_Left", new Vector3(-6f, 0f, 18f));
            Child(weapons, "Spark_MG_Right", new Vector3(6f, 0f, 18f));
            Child(weapons, "Spark_Turret_Left", new Vector3(-7f, 3f, 4f));
            Child(weapons, "Spark_Turret_Right", new Vector3(7f, 3f, 4f));
            Child(weapons, "Spark_Rocket_Launcher", new Vector3(0f, -3.5f, 10f));
            Child(weapons, "Spark_Rocket_Left", new Vector3(-8f, -1f, 2f));
            Child(weapons, "Spark_Rocket_Right", new Vector3(8f, -1f, 2f));

            SparkShipWeapons guns = ship.AddComponent<SparkShipWeapons>();
            // The kit's shot prefabs travel on their own (a body the weapons give the muzzle velocity).
            guns.gunProjectile = Placeholder("P_Gun_Shot");
            guns.gunProjectile.AddComponent<Rigidbody>().useGravity = false;
            guns.turretProjectile = Placeholder("P_Turret_Shot");
            guns.turretProjectile.AddComponent<Rigidbody>().useGravity = false;
            guns.rocketProjectile = Placeholder("P_Rocket");
            guns.wingRocketProjectile = Placeholder("P_Wing_Rocket");
            guns.gunShootClip = Clip("Gun_Shoot");
            guns.rocketLaunchClip = Clip("Rocket_Launch");
            ship.AddComponent<ShuttleEngineAudio>().engineLoop = Clip("Spark_Turbine_Loop");
            return ship;
        }

        // The hangar page: the room, the main camera with the room camera, the stage, and the yard props it hides.
        static void BuildHangar()
        {
            var room = new GameObject("P_Big_Camp_Angle_B");
            Box(room.transform, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            Box(room.transform, "Wall_Back", new Vector3(0f, 10f, 30f), new Vector3(60f, 20f, 1f));

            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();
            cam.AddComponent<SparkHangarRoomCamera>();
            cam.transform.position = new Vector3(0f, 6f, -20f);

            // The build's Resources copy of the kit drone the tour flies (blank art: a ball with its kit parts).
            GameObject drone = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            drone.name = "HangarDrone";
            drone.AddComponent<Rigidbody>();
            drone.AddComponent<AudioSource>();
            drone.AddComponent<Walkyrie_SwitchEngine_01>();
            new GameObject("Drone_Light").AddComponent<Light>().transform.SetParent(drone.transform, false);
            Resource("HangarDrone", drone);

            new GameObject("SparkHangarStage").AddComponent<SparkHangarStage>();
            new GameObject("VoidWhale_01");
            new GameObject("SparkHangarShell");
            new GameObject("P_Wall_Int_Door_Simple_02");
        }

        // An inspector field the scene file would hold, private or not.
        static void Wire(object component, string field, object value)
        {
            component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(component, value);
        }

        static T Ui<T>(Transform parent, string name, Vector2 pos, Vector2 size) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return go.AddComponent<T>();
        }

        // Editor room tools: "Fake_Room" with its floor, ceiling and wall planes, a wall-monitor plane,
        // and the TextMeshPro dropdown sample on its own canvas.
        static void BuildRoom()
        {
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.transform.position = new Vector3(0f, 3f, 10f);

            var room = new GameObject("Fake_Room");
            room.AddComponent<RoomResizer>();
            room.AddComponent<FitCeiling>();
            GameObject monitor = GameObject.CreatePrimitive(PrimitiveType.Plane);
            monitor.name = "Wall_Monitor";
            monitor.transform.position = new Vector3(0f, 3f, 20f);
            monitor.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            monitor.transform.localScale = new Vector3(0.3f, 1f, 0.2f);
            monitor.AddComponent<CreateWallMonitor>();

            var events = new GameObject("EventSystem");
            events.AddComponent<UnityEngine.EventSystems.EventSystem>();
            events.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();

            var canvasGo = new GameObject("Dropdown_Canvas", typeof(RectTransform));
            canvasGo.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Transform c = canvasGo.transform;
            DropdownSample sample = canvasGo.AddComponent<DropdownSample>();
            Wire(sample, "text", Ui<TextMeshProUGUI>(c, "Result_Text", new Vector2(0f, 120f), new Vector2(400f, 80f)));
            TMP_Dropdown plain = Ui<TMP_Dropdown>(c, "Dropdown", new Vector2(-120f, 0f), new Vector2(200f, 40f));
            TMP_Dropdown withPlaceholder = Ui<TMP_Dropdown>(c, "Dropdown_Placeholder", new Vector2(120f, 0f), new Vector2(200f, 40f));
            var options = new List<string> { "Option A", "Option B", "Option C" };
            plain.AddOptions(options);
            withPlaceholder.AddOptions(options);
            withPlaceholder.placeholder = Ui<TextMeshProUGUI>(withPlaceholder.transform, "Placeholder", Vector2.zero, new Vector2(200f, 40f));
            withPlaceholder.value = -1;
            Wire(sample, "dropdownWithoutPlaceholder", plain);
            Wire(sample, "dropdownWithPlaceholder", withPlaceholder);
            Button submit = Ui<Button>(c, "Submit_Button", new Vector2(0f, -80f), new Vector2(160f, 40f));
            submit.targetGraphic = submit.gameObject.AddComponent<Image>();
            submit.onClick.AddListener(sample.OnButtonClick);
            string[] names = { "Plane_Floor", "Plane_Wall_N", "Plane_Wall_S", "Plane_Wall_E", "Plane_Wall_W", "Plane_Ceiling" };
            float[] heights = { 0f, 3f, 3f, 3f, 3f, 6f };
            for (int i = 0; i < names.Length; i++)
            {
                GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Plane);
                plane.name = names[i];
                plane.transform.SetParent(room.transform, false);
                plane.transform.localPosition = new Vector3(0f, heights[i], 0f);
            }
        }
    }
}

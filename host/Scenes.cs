// The scenes the game's code looks up by name and type, built as the Unity scene files would hold them.
// Builders only place objects and wire inspector fields; all behaviour comes from src/.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Spark.Host
{
    public static class Scenes
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>
        {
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

        public static void Start(string name)
        {
            EngineHost.Start(builders[name], typeof(SparkWorldScale).Assembly);
        }

        // Editor room tools: "Fake_Room" with its floor, ceiling and wall planes.
        static void BuildRoom()
        {
            var room = new GameObject("Fake_Room");
            room.AddComponent<RoomResizer>();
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

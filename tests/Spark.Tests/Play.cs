// Test helper: starts a host scene in a fresh player folder, so every test begins like a new page load, and
// drives it the way the host's typed commands do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Spark.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spark.Tests
{
    public static class Play
    {
        static readonly List<string> log = new List<string>();
        static bool hooked;

        // Every log line since the scene started.
        public static IReadOnlyList<string> Log
        {
            get { return log; }
        }

        public static string Start(string scene, string url = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "spark-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Setup.Environment();
            Application.persistentDataPath = dir;
            Application.dataPath = Path.Combine(dir, "Spark_Data");
            Restart(scene, url);
            return dir;
        }

        // A new page load in the same player folder (saved prefs and layouts stay; the game's statics
        // start over, as in a new player).
        public static void Restart(string scene, string url = "", Action extra = null)
        {
            FreshStatics();
            if (!hooked)
            {
                Application.logMessageReceived += (c, s, t) => log.Add(c);
                hooked = true;
            }
            log.Clear();
            Application.absoluteURL = url;
            Scenes.Start(scene, extra);
        }

        static void FreshStatics()
        {
            foreach (Type t in typeof(SparkWorldScale).Assembly.GetTypes())
            {
                if (t.ContainsGenericParameters)
                    continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!f.IsInitOnly && !f.IsLiteral)
                        f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                }
                t.TypeInitializer?.Invoke(null, null);
            }
        }

        // Typed host commands, one a line.
        public static void Run(params string[] lines)
        {
            var commands = new Commands(TextWriter.Null);
            foreach (string line in lines)
                commands.Run(line);
        }

        public static void Frames(int n)
        {
            EngineHost.Frames(n);
        }

        public static void Tap(Key key)
        {
            Keyboard.current.SetKey(key, true);
            EngineHost.Frame();
            Keyboard.current.SetKey(key, false);
            EngineHost.Frame();
        }

        // Press and release a mouse button at a screen point (pixels, origin bottom-left).
        public static void Click(Vector2 screen, int button = 0)
        {
            Mouse.current.SetPosition(screen);
            EngineHost.Frame();
            Mouse.current.SetButton(button, true);
            EngineHost.Frame();
            Mouse.current.SetButton(button, false);
            EngineHost.Frame();
        }

        // A shootable hull placed in the scene, as the drifters and scale references are.
        public static SparkGunSightTarget Target(string name, Vector3 pos, float size, float hp = 100f)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * size;
            var t = go.AddComponent<SparkGunSightTarget>();
            t.maxHp = hp;
            t.hp = hp;
            return t;
        }

        // The screen point at the centre of a UI element on an overlay canvas.
        public static Vector2 ScreenCentre(Component ui)
        {
            var rt = (RectTransform)ui.transform;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }
    }
}

// Stand-in for the Unity engine: Application (the page address and data paths are set by the host).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event Action quitting;

        public static string absoluteURL { get; set; } = "";

        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Spark_Data");

        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "spark-player");

        public static bool isPlaying
        {
            get { return true; }
        }

        public static bool isEditor
        {
            get { return false; }
        }

        public static bool isFocused
        {
            get { return true; }
        }

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WebGLPlayer;

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; }

        public static string productName { get; set; } = "Spark";

        public static string version { get; set; } = "1.0";

        public static void Quit()
        {
            quitting?.Invoke();
            EngineHost.Quit();
        }

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL " + url);
        }

        internal static void Raise(string condition, string trace, LogType type)
        {
            logMessageReceived?.Invoke(condition, trace, type);
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static float dpi
        {
            get { return 96f; }
        }

        public static bool fullScreen { get; set; }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }
}

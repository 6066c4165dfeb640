// Stand-in for the Unity engine: Application (the page address and data paths are set by the host).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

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

        internal static void Raise(string condition, string trace, LogType type)
        {
            logMessageReceived?.Invoke(condition, trace, type);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub; Unity reports the actual screen or window size.
        /// </summary>
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;
    }
}

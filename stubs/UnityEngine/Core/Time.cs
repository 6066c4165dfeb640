// Stand-in for the Unity engine: Time (advanced by EngineHost's player loop).
namespace UnityEngine
{
    public static class Time
    {
        internal static bool inFixedStep;
        static float _deltaTime;

        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; internal set; }

        public static float deltaTime
        {
            get { return inFixedStep ? fixedDeltaTime : _deltaTime; }
            internal set { _deltaTime = value; }
        }

        internal static void Reset()
        {
            time = unscaledTime = unscaledDeltaTime = fixedTime = 0f;
            _deltaTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
            inFixedStep = false;
        }
    }
}

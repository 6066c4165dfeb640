// Stand-in for the Unity engine: input device state at the frame's end (placeholder; the input part owns this file).
namespace UnityEngine.InputSystem
{
    public static class InputState
    {
        internal static void EndFrame()
        {
        }

        public static void ResetAll()
        {
        }
    }
}

// Stand-in for the Unity engine: input device state at the frame's end (the player loop closes each frame's input here).
namespace UnityEngine.InputSystem
{
    public static class InputState
    {
        /// <summary>
        /// Called by the player loop at the end of every frame: clears this frame's presses and
        /// releases and the scroll, and keeps the pointer position for the next frame's delta.
        /// </summary>
        internal static void EndFrame()
        {
            Keyboard.current.EndFrame();
            Mouse.current.EndFrame();
        }

        /// <summary>Stand-in only: releases every key and button, clears scroll and puts the pointer at (0, 0).</summary>
        public static void ResetAll()
        {
            Keyboard.current.ResetState();
            Mouse.current.ResetState();
        }
    }
}

// Stand-in for the Unity engine: the Input System pointer (screen position in pixels, origin bottom-left, and its per-frame delta).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Pointer : InputDevice
    {
        Vector2 _position;
        Vector2 _positionAtFrameEnd;

        internal Pointer(string name)
            : base(name)
        {
            position = new Vector2Control("position", () => _position);
            delta = new Vector2Control("delta", () => _position - _positionAtFrameEnd);
        }

        public Vector2Control position { get; }

        /// <summary>Position now minus position at the end of the previous frame.</summary>
        public Vector2Control delta { get; }

        /// <summary>Stand-in only: moves the pointer (screen pixels); the next frame sees the move.</summary>
        public void SetPosition(Vector2 screenPixels)
        {
            _position = screenPixels;
        }

        internal override void EndFrame()
        {
            _positionAtFrameEnd = _position;
        }

        internal override void ResetState()
        {
            _position = Vector2.zero;
            _positionAtFrameEnd = Vector2.zero;
        }
    }
}

// Stand-in for the Unity engine: Input System control types (axes, buttons, keys, 2D vectors).
using System;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        readonly Func<float> _source;

        internal AxisControl(string name, Func<float> source)
            : base(name)
        {
            _source = source;
        }

        internal override float ReadNow()
        {
            return _source != null ? _source() : 0f;
        }
    }

    /// <summary>
    /// A button. The stand-in keeps its state now and whether it went down or up since the end of
    /// the previous frame, so a press and release both made between two frames are still seen as a
    /// press (and a release) by the next frame.
    /// </summary>
    public class ButtonControl : AxisControl
    {
        bool _down;
        bool _pressedSinceFrameEnd;
        bool _releasedSinceFrameEnd;

        internal ButtonControl(string name)
            : base(name, null)
        {
        }

        public bool isPressed => _down;

        public bool wasPressedThisFrame => _pressedSinceFrameEnd;

        public bool wasReleasedThisFrame => _releasedSinceFrameEnd;

        internal override float ReadNow()
        {
            return _down ? 1f : 0f;
        }

        internal void SetDown(bool down)
        {
            if (down == _down)
                return;
            _down = down;
            if (down)
                _pressedSinceFrameEnd = true;
            else
                _releasedSinceFrameEnd = true;
        }

        internal void EndFrame()
        {
            _pressedSinceFrameEnd = false;
            _releasedSinceFrameEnd = false;
        }

        internal void ResetState()
        {
            _down = false;
            _pressedSinceFrameEnd = false;
            _releasedSinceFrameEnd = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
            : base(char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1))
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        readonly Func<Vector2> _source;

        internal Vector2Control(string name, Func<Vector2> source)
            : base(name)
        {
            _source = source;
            x = new AxisControl("x", () => ReadNow().x);
            y = new AxisControl("y", () => ReadNow().y);
        }

        public AxisControl x { get; }

        public AxisControl y { get; }

        internal override Vector2 ReadNow()
        {
            return _source != null ? _source() : Vector2.zero;
        }
    }
}

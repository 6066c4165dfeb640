// Stand-in for the Unity engine: the Input System keyboard (key state fed by the host and tests through SetKey).
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        const int KeyCount = (int)Key.IMESelected + 1;

        static readonly Keyboard s_Current = new Keyboard();

        readonly KeyControl[] _keys = new KeyControl[KeyCount];
        readonly ButtonControl _shiftKey = new ButtonControl("shift");
        readonly ButtonControl _ctrlKey = new ButtonControl("ctrl");
        readonly ButtonControl _altKey = new ButtonControl("alt");
        readonly ButtonControl _anyKey = new ButtonControl("anyKey");

        Keyboard()
            : base("Keyboard")
        {
            for (int i = 1; i < KeyCount; i++)
                _keys[i] = new KeyControl((Key)i);
        }

        /// <summary>The WebGL player always has a keyboard, so this is never null here.</summary>
        public static Keyboard current => s_Current;

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i >= KeyCount)
                    throw new ArgumentOutOfRangeException(nameof(key));
                return _keys[i];
            }
        }

        /// <summary>
        /// Only these keys have named properties here, and shift, ctrl and any-key are tracked but
        /// not exposed, while the Input System's keyboard has a property for every key; any other
        /// key here is reached only through the indexer.
        /// </summary>
        public ButtonControl altKey => _altKey;

        public KeyControl aKey => _keys[(int)Key.A];

        public KeyControl dKey => _keys[(int)Key.D];

        public KeyControl eKey => _keys[(int)Key.E];

        public KeyControl iKey => _keys[(int)Key.I];

        public KeyControl oKey => _keys[(int)Key.O];

        public KeyControl qKey => _keys[(int)Key.Q];

        public KeyControl sKey => _keys[(int)Key.S];

        public KeyControl wKey => _keys[(int)Key.W];

        public KeyControl spaceKey => _keys[(int)Key.Space];

        public KeyControl leftAltKey => _keys[(int)Key.LeftAlt];

        public KeyControl rightAltKey => _keys[(int)Key.RightAlt];

        public KeyControl leftCtrlKey => _keys[(int)Key.LeftCtrl];

        public KeyControl rightCtrlKey => _keys[(int)Key.RightCtrl];

        public KeyControl leftArrowKey => _keys[(int)Key.LeftArrow];

        public KeyControl rightArrowKey => _keys[(int)Key.RightArrow];

        public KeyControl upArrowKey => _keys[(int)Key.UpArrow];

        public KeyControl downArrowKey => _keys[(int)Key.DownArrow];

        public KeyControl pageDownKey => _keys[(int)Key.PageDown];

        public KeyControl pageUpKey => _keys[(int)Key.PageUp];

        /// <summary>Stand-in only: presses or releases a key; the next frame sees the change.</summary>
        public void SetKey(Key key, bool down)
        {
            this[key].SetDown(down);
            _shiftKey.SetDown(_keys[(int)Key.LeftShift].isPressed || _keys[(int)Key.RightShift].isPressed);
            _ctrlKey.SetDown(_keys[(int)Key.LeftCtrl].isPressed || _keys[(int)Key.RightCtrl].isPressed);
            _altKey.SetDown(_keys[(int)Key.LeftAlt].isPressed || _keys[(int)Key.RightAlt].isPressed);
            bool any = false;
            for (int i = 1; i < KeyCount && !any; i++)
                any = _keys[i].isPressed;
            _anyKey.SetDown(any);
        }

        internal override void EndFrame()
        {
            for (int i = 1; i < KeyCount; i++)
                _keys[i].EndFrame();
            _shiftKey.EndFrame();
            _ctrlKey.EndFrame();
            _altKey.EndFrame();
            _anyKey.EndFrame();
        }

        internal override void ResetState()
        {
            for (int i = 1; i < KeyCount; i++)
                _keys[i].ResetState();
            _shiftKey.ResetState();
            _ctrlKey.ResetState();
            _altKey.ResetState();
            _anyKey.ResetState();
        }
    }
}

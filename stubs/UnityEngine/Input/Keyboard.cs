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

        public ButtonControl shiftKey => _shiftKey;

        public ButtonControl ctrlKey => _ctrlKey;

        public ButtonControl altKey => _altKey;

        public ButtonControl anyKey => _anyKey;

        public KeyControl aKey => _keys[(int)Key.A];

        public KeyControl bKey => _keys[(int)Key.B];

        public KeyControl cKey => _keys[(int)Key.C];

        public KeyControl dKey => _keys[(int)Key.D];

        public KeyControl eKey => _keys[(int)Key.E];

        public KeyControl fKey => _keys[(int)Key.F];

        public KeyControl gKey => _keys[(int)Key.G];

        public KeyControl hKey => _keys[(int)Key.H];

        public KeyControl iKey => _keys[(int)Key.I];

        public KeyControl jKey => _keys[(int)Key.J];

        public KeyControl kKey => _keys[(int)Key.K];

        public KeyControl lKey => _keys[(int)Key.L];

        public KeyControl mKey => _keys[(int)Key.M];

        public KeyControl nKey => _keys[(int)Key.N];

        public KeyControl oKey => _keys[(int)Key.O];

        public KeyControl pKey => _keys[(int)Key.P];

        public KeyControl qKey => _keys[(int)Key.Q];

        public KeyControl rKey => _keys[(int)Key.R];

        public KeyControl sKey => _keys[(int)Key.S];

        public KeyControl tKey => _keys[(int)Key.T];

        public KeyControl uKey => _keys[(int)Key.U];

        public KeyControl vKey => _keys[(int)Key.V];

        public KeyControl wKey => _keys[(int)Key.W];

        public KeyControl xKey => _keys[(int)Key.X];

        public KeyControl yKey => _keys[(int)Key.Y];

        public KeyControl zKey => _keys[(int)Key.Z];

        public KeyControl digit1Key => _keys[(int)Key.Digit1];

        public KeyControl digit2Key => _keys[(int)Key.Digit2];

        public KeyControl digit3Key => _keys[(int)Key.Digit3];

        public KeyControl digit4Key => _keys[(int)Key.Digit4];

        public KeyControl digit5Key => _keys[(int)Key.Digit5];

        public KeyControl digit6Key => _keys[(int)Key.Digit6];

        public KeyControl digit7Key => _keys[(int)Key.Digit7];

        public KeyControl digit8Key => _keys[(int)Key.Digit8];

        public KeyControl digit9Key => _keys[(int)Key.Digit9];

        public KeyControl digit0Key => _keys[(int)Key.Digit0];

        public KeyControl spaceKey => _keys[(int)Key.Space];

        public KeyControl enterKey => _keys[(int)Key.Enter];

        public KeyControl tabKey => _keys[(int)Key.Tab];

        public KeyControl backquoteKey => _keys[(int)Key.Backquote];

        public KeyControl quoteKey => _keys[(int)Key.Quote];

        public KeyControl semicolonKey => _keys[(int)Key.Semicolon];

        public KeyControl commaKey => _keys[(int)Key.Comma];

        public KeyControl periodKey => _keys[(int)Key.Period];

        public KeyControl slashKey => _keys[(int)Key.Slash];

        public KeyControl backslashKey => _keys[(int)Key.Backslash];

        public KeyControl leftBracketKey => _keys[(int)Key.LeftBracket];

        public KeyControl rightBracketKey => _keys[(int)Key.RightBracket];

        public KeyControl minusKey => _keys[(int)Key.Minus];

        public KeyControl equalsKey => _keys[(int)Key.Equals];

        public KeyControl leftShiftKey => _keys[(int)Key.LeftShift];

        public KeyControl rightShiftKey => _keys[(int)Key.RightShift];

        public KeyControl leftAltKey => _keys[(int)Key.LeftAlt];

        public KeyControl rightAltKey => _keys[(int)Key.RightAlt];

        public KeyControl leftCtrlKey => _keys[(int)Key.LeftCtrl];

        public KeyControl rightCtrlKey => _keys[(int)Key.RightCtrl];

        public KeyControl leftMetaKey => _keys[(int)Key.LeftMeta];

        public KeyControl rightMetaKey => _keys[(int)Key.RightMeta];

        public KeyControl contextMenuKey => _keys[(int)Key.ContextMenu];

        public KeyControl escapeKey => _keys[(int)Key.Escape];

        public KeyControl leftArrowKey => _keys[(int)Key.LeftArrow];

        public KeyControl rightArrowKey => _keys[(int)Key.RightArrow];

        public KeyControl upArrowKey => _keys[(int)Key.UpArrow];

        public KeyControl downArrowKey => _keys[(int)Key.DownArrow];

        public KeyControl backspaceKey => _keys[(int)Key.Backspace];

        public KeyControl pageDownKey => _keys[(int)Key.PageDown];

        public KeyControl pageUpKey => _keys[(int)Key.PageUp];

        public KeyControl homeKey => _keys[(int)Key.Home];

        public KeyControl endKey => _keys[(int)Key.End];

        public KeyControl insertKey => _keys[(int)Key.Insert];

        public KeyControl deleteKey => _keys[(int)Key.Delete];

        public KeyControl capsLockKey => _keys[(int)Key.CapsLock];

        public KeyControl numLockKey => _keys[(int)Key.NumLock];

        public KeyControl printScreenKey => _keys[(int)Key.PrintScreen];

        public KeyControl scrollLockKey => _keys[(int)Key.ScrollLock];

        public KeyControl pauseKey => _keys[(int)Key.Pause];

        public KeyControl numpadEnterKey => _keys[(int)Key.NumpadEnter];

        public KeyControl numpadDivideKey => _keys[(int)Key.NumpadDivide];

        public KeyControl numpadMultiplyKey => _keys[(int)Key.NumpadMultiply];

        public KeyControl numpadPlusKey => _keys[(int)Key.NumpadPlus];

        public KeyControl numpadMinusKey => _keys[(int)Key.NumpadMinus];

        public KeyControl numpadPeriodKey => _keys[(int)Key.NumpadPeriod];

        public KeyControl numpadEqualsKey => _keys[(int)Key.NumpadEquals];

        public KeyControl numpad0Key => _keys[(int)Key.Numpad0];

        public KeyControl numpad1Key => _keys[(int)Key.Numpad1];

        public KeyControl numpad2Key => _keys[(int)Key.Numpad2];

        public KeyControl numpad3Key => _keys[(int)Key.Numpad3];

        public KeyControl numpad4Key => _keys[(int)Key.Numpad4];

        public KeyControl numpad5Key => _keys[(int)Key.Numpad5];

        public KeyControl numpad6Key => _keys[(int)Key.Numpad6];

        public KeyControl numpad7Key => _keys[(int)Key.Numpad7];

        public KeyControl numpad8Key => _keys[(int)Key.Numpad8];

        public KeyControl numpad9Key => _keys[(int)Key.Numpad9];

        public KeyControl f1Key => _keys[(int)Key.F1];

        public KeyControl f2Key => _keys[(int)Key.F2];

        public KeyControl f3Key => _keys[(int)Key.F3];

        public KeyControl f4Key => _keys[(int)Key.F4];

        public KeyControl f5Key => _keys[(int)Key.F5];

        public KeyControl f6Key => _keys[(int)Key.F6];

        public KeyControl f7Key => _keys[(int)Key.F7];

        public KeyControl f8Key => _keys[(int)Key.F8];

        public KeyControl f9Key => _keys[(int)Key.F9];

        public KeyControl f10Key => _keys[(int)Key.F10];

        public KeyControl f11Key => _keys[(int)Key.F11];

        public KeyControl f12Key => _keys[(int)Key.F12];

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

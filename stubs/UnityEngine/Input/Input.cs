// Stand-in for the Unity engine: the legacy Input class ("Both" input handling: it reads the Input System's devices).
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class Input
    {
        /// <summary>The Input System reports 120 a wheel notch; the legacy class reports notches.</summary>
        const float ScrollPerNotch = 120f;

        /// <summary>Stand-in for the Input Manager's mouse sensitivity (pixels to axis units).</summary>
        const float MouseAxisSensitivity = 0.1f;

        public static Vector3 mousePosition
        {
            get
            {
                Vector2 p = Mouse.current.position.ReadValue();
                return new Vector3(p.x, p.y, 0f);
            }
        }

        public static Vector2 mouseScrollDelta => Mouse.current.scroll.ReadValue() / ScrollPerNotch;

        public static bool GetKey(KeyCode key)
        {
            ButtonControl b = Control(key);
            return b != null && b.isPressed;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            ButtonControl b = Control(key);
            return b != null && b.wasPressedThisFrame;
        }

        public static bool GetMouseButton(int button)
        {
            ButtonControl b = Mouse.current.Button(button);
            return b != null && b.isPressed;
        }

        public static bool GetMouseButtonDown(int button)
        {
            ButtonControl b = Mouse.current.Button(button);
            return b != null && b.wasPressedThisFrame;
        }

        public static bool GetMouseButtonUp(int button)
        {
            ButtonControl b = Mouse.current.Button(button);
            return b != null && b.wasReleasedThisFrame;
        }

        /// <summary>
        /// Only these five axes exist here; any other name throws the not-set-up ArgumentException,
        /// including axes that Unity's default Input Manager defines, such as Fire1 or Jump.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return KeyAxis(Key.A, Key.LeftArrow, Key.D, Key.RightArrow);
                case "Vertical":
                    return KeyAxis(Key.S, Key.DownArrow, Key.W, Key.UpArrow);
                case "Mouse X":
                    return Mouse.current.delta.ReadValue().x * MouseAxisSensitivity;
                case "Mouse Y":
                    return Mouse.current.delta.ReadValue().y * MouseAxisSensitivity;
                case "Mouse ScrollWheel":
                    return mouseScrollDelta.y * 0.1f;
                default:
                    throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static float KeyAxis(Key negA, Key negB, Key posA, Key posB)
        {
            Keyboard kb = Keyboard.current;
            float v = 0f;
            if (kb[negA].isPressed || kb[negB].isPressed)
                v -= 1f;
            if (kb[posA].isPressed || kb[posB].isPressed)
                v += 1f;
            return v;
        }

        static ButtonControl Control(KeyCode code)
        {
            if (code >= KeyCode.Mouse0 && code <= KeyCode.Mouse6)
                return Mouse.current.Button(code - KeyCode.Mouse0);
            Key key = ToKey(code);
            return key == Key.None ? null : Keyboard.current[key];
        }

        /// <summary>The Input System key at the same place as a legacy key code (None when there is none).</summary>
        internal static Key ToKey(KeyCode code)
        {
            if (code >= KeyCode.A && code <= KeyCode.Z)
                return Key.A + (code - KeyCode.A);
            if (code == KeyCode.Alpha0)
                return Key.Digit0;
            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9)
                return Key.Digit1 + (code - KeyCode.Alpha1);
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9)
                return Key.Numpad0 + (code - KeyCode.Keypad0);
            if (code >= KeyCode.F1 && code <= KeyCode.F12)
                return Key.F1 + (code - KeyCode.F1);
            switch (code)
            {
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Pause: return Key.Pause;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Quote: return Key.Quote;
                case KeyCode.Comma: return Key.Comma;
                case KeyCode.Minus: return Key.Minus;
                case KeyCode.Period: return Key.Period;
                case KeyCode.Slash: return Key.Slash;
                case KeyCode.Semicolon: return Key.Semicolon;
                case KeyCode.Equals: return Key.Equals;
                case KeyCode.LeftBracket: return Key.LeftBracket;
                case KeyCode.Backslash: return Key.Backslash;
                case KeyCode.RightBracket: return Key.RightBracket;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.KeypadPeriod: return Key.NumpadPeriod;
                case KeyCode.KeypadDivide: return Key.NumpadDivide;
                case KeyCode.KeypadMultiply: return Key.NumpadMultiply;
                case KeyCode.KeypadMinus: return Key.NumpadMinus;
                case KeyCode.KeypadPlus: return Key.NumpadPlus;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.KeypadEquals: return Key.NumpadEquals;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.Numlock: return Key.NumLock;
                case KeyCode.CapsLock: return Key.CapsLock;
                case KeyCode.ScrollLock: return Key.ScrollLock;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightAlt: return Key.RightAlt;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                case KeyCode.AltGr: return Key.RightAlt;
                case KeyCode.RightCommand: return Key.RightMeta;
                case KeyCode.LeftCommand: return Key.LeftMeta;
                case KeyCode.LeftWindows: return Key.LeftMeta;
                case KeyCode.RightWindows: return Key.RightMeta;
                case KeyCode.Print: return Key.PrintScreen;
                case KeyCode.Menu: return Key.ContextMenu;
                // Any code without a match, joystick buttons among them, maps to None, so GetKey
                // and GetKeyDown return false for it here whatever the device state.
                default: return Key.None;
            }
        }
    }
}

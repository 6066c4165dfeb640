// Stand-in for the Unity engine: Input System controls and devices (base classes; values read from the stand-in's device state).
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public override string ToString()
        {
            return name;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name)
            : base(name)
        {
        }

        public TValue ReadValue()
        {
            return ReadNow();
        }

        internal abstract TValue ReadNow();
    }

    public class InputDevice : InputControl
    {
        internal InputDevice(string name)
            : base(name)
        {
        }

        internal virtual void EndFrame()
        {
        }

        internal virtual void ResetState()
        {
        }
    }
}

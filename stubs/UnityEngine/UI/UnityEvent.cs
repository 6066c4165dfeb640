// Stand-in for the Unity engine: UnityEvent and UnityAction (runtime listeners, invoked in the order added).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public UnityEvent()
        {
        }

        public void AddListener(UnityAction call)
        {
            if (call != null)
                _listeners.Add(call);
        }

        public void Invoke()
        {
            // A copy, so a listener that adds or removes listeners does not disturb this call.
            UnityAction[] calls = _listeners.ToArray();
            for (int i = 0; i < calls.Length; i++)
                calls[i]();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public UnityEvent()
        {
        }

        public void Invoke(T0 arg0)
        {
            UnityAction<T0>[] calls = _listeners.ToArray();
            for (int i = 0; i < calls.Length; i++)
                calls[i](arg0);
        }
    }
}

// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (lifecycle driven by EngineHost).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject
        {
            get { return go; }
        }

        public Transform transform
        {
            get { return go != null ? go.transform : null; }
        }

        public override string name
        {
            get { return go != null ? go.name : base.name; }
            set
            {
                if (go != null)
                    go.name = value;
                else
                    base.name = value;
            }
        }

        public string tag
        {
            get { return go.tag; }
            set { go.tag = value; }
        }

        public bool CompareTag(string tag)
        {
            return go.CompareTag(tag);
        }

        // Called once right after the component is created on its GameObject, before any Awake.
        internal virtual void OnAttach()
        {
        }

        // Called once when the component is destroyed.
        internal virtual void OnDetach()
        {
        }

        // Called when the component's GameObject becomes active or inactive in the hierarchy.
        internal virtual void OnActiveChanged(bool active)
        {
        }

        public T GetComponent<T>()
        {
            return go.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return go.GetComponent(type);
        }

        public bool TryGetComponent<T>(out T component)
        {
            return go.TryGetComponent(out component);
        }

        public T[] GetComponents<T>()
        {
            return go.GetComponents<T>();
        }

        public void GetComponents<T>(List<T> results)
        {
            go.GetComponents(results);
        }

        public T GetComponentInChildren<T>()
        {
            return go.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return go.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return go.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return go.GetComponentsInChildren<T>(includeInactive);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            go.GetComponentsInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>()
        {
            return go.GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return go.GetComponentInParent<T>(includeInactive);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            return go.GetComponentsInParent<T>(includeInactive);
        }

        public void SendMessage(string methodName)
        {
            go.SendMessage(methodName);
        }

        public void SendMessage(string methodName, object value)
        {
            go.SendMessage(methodName, value);
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            go.SendMessage(methodName, value, options);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                EngineHost.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return _enabled && go != null && go.activeInHierarchy; }
        }

        internal bool EnabledRaw
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool onEnableCalled;

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            EngineHost.StopCoroutine(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            EngineHost.StopCoroutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            EngineHost.StopAllCoroutines(this);
        }

        public void Invoke(string methodName, float time)
        {
            StartCoroutine(InvokeLater(methodName, time));
        }

        IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            EngineHost.Call(this, methodName, null);
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone
        {
            get { return true; }
        }

        public virtual float progress
        {
            get { return isDone ? 1f : 0f; }
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !_predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return _predicate(); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator root;
        internal object waitingOn;
        internal float resumeTime;
        internal bool done;
        internal int stepFrame;
    }
}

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

        public T GetComponentInParent<T>()
        {
            return go.GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return go.GetComponentInParent<T>(includeInactive);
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

        /// <summary>
        /// Only the IEnumerator overload exists here; Unity also starts coroutines by method name,
        /// and offers StopCoroutine and StopAllCoroutines on the behaviour itself.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineHost.StartCoroutine(this, routine);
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
            // Always true in this base class, so a yielded AsyncOperation lets its coroutine
            // resume at the next check; Unity's operations report their real progress until the
            // work finishes.
            get { return true; }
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

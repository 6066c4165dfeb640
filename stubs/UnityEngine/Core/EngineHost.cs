// Stand-in for the Unity engine: the player itself. Keeps the live objects, drives the lifecycle, the player
// loop, coroutines and destruction, and copies hierarchies for Instantiate. Its public members are stand-in
// only: the host program and the tests use them to build a scene and run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class EngineHost
    {
        static readonly List<Transform> roots = new List<Transform>();
        static readonly List<Transform> assets = new List<Transform>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static readonly Assembly engine = typeof(EngineHost).Assembly;
        static bool loading;
        static float fixedAccumulator;

        // Every exception a game callback threw (the player logs them and goes on, as Unity does).
        public static readonly List<Exception> Exceptions = new List<Exception>();

        // ---- starting a scene ---------------------------------------------------------------

        // Clears the previous scene, runs the game's boot methods, builds the scene with lifecycle calls held
        // back until it is whole (as a scene file loads), then Awake/OnEnable in hierarchy order.
        public static void Start(Action buildScene, params Assembly[] game)
        {
            Reset();
            // BeforeSceneLoad methods run here before buildScene creates any object, so they find
            // an empty scene; in Unity they run once the first scene's objects are loaded, just
            // before Awake.
            RunBoots(game, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadScene(buildScene);
            RunBoots(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        public static void LoadScene(Action buildScene)
        {
            loading = true;
            try
            {
                buildScene?.Invoke();
            }
            finally
            {
                loading = false;
            }
            // Awake and OnEnable follow hierarchy and component order here, roots in creation
            // order, and DefaultExecutionOrder is not consulted for them; in Unity the script
            // execution order also governs Awake and OnEnable while a scene loads.
            foreach (Transform r in roots.ToArray())
                Activate(r, true);
        }

        static void RunBoots(Assembly[] game, params RuntimeInitializeLoadType[] kinds)
        {
            foreach (RuntimeInitializeLoadType kind in kinds)
            {
                foreach (Assembly a in game)
                {
                    foreach (Type t in SafeTypes(a))
                    {
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                            if (at == null || at.loadType != kind || m.GetParameters().Length != 0)
                                continue;
                            Guard(() => m.Invoke(null, null));
                        }
                    }
                }
            }
        }

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        // Destroys every object (OnDisable/OnDestroy as a scene unload does) and resets time, input and counters.
        public static void Reset()
        {
            foreach (Transform r in roots.Concat(assets).ToArray())
                DestroyNow(r.gameObject);
            roots.Clear();
            assets.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            Exceptions.Clear();
            fixedAccumulator = 0f;
            loading = false;
            Time.Reset();
            Physics.ResetState();
            InputState.ResetAll();
            PlayerPrefs.Reload();
        }

        // Marks a GameObject as an asset (a prefab): outside the scene, no lifecycle; Instantiate makes live copies.
        public static void MakeAsset(GameObject go)
        {
            Transform t = go.transform;
            if (t.parentInternal != null)
                t.SetParent(null, false);
            if (!go.asset)
            {
                roots.Remove(t);
                assets.Add(t);
                go.asset = true;
            }
        }

        // ---- the player loop ----------------------------------------------------------------

        public static void Frame()
        {
            // Time moves only by the dt each call passes, 1/60 s here, never by the real clock as
            // in Unity; one call is one player frame.
            Frame(1f / 60f);
        }

        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            float scaled = Mathf.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.deltaTime = scaled;

            RunPendingStarts();
            fixedAccumulator += scaled;
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    CallAll("FixedUpdate");
                    Guard(() => Physics.Simulate(Time.fixedDeltaTime));
                    StepCoroutines(c => c.waitingOn is WaitForFixedUpdate);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }
            Time.time += scaled;

            RunPendingStarts();
            CallAll("Update");
            StepCoroutines(c => !(c.waitingOn is WaitForEndOfFrame) && !(c.waitingOn is WaitForFixedUpdate));
            CallAll("LateUpdate");
            Guard(CanvasUpdateRegistry.PerformUpdate);
            StepCoroutines(c => c.waitingOn is WaitForEndOfFrame);
            // Pending Destroy calls are carried out only after the WaitForEndOfFrame coroutines,
            // so those coroutines still find objects destroyed earlier in the same frame; Unity
            // removes such objects before rendering, which comes ahead of the end-of-frame point.
            ProcessDestroyQueue();
            InputState.EndFrame();
        }

        public static void Frames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++)
                Frame(dt);
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int n = Mathf.Max(1, Mathf.RoundToInt(seconds / dt));
            Frames(n, dt);
        }

        // OnApplicationQuit on every behaviour, then the prefs are written.
        public static void Quit()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                Call(mb, "OnApplicationQuit", null);
            PlayerPrefs.Save();
        }

        static void RunPendingStarts()
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (mb.started || !mb.awoken || mb.destroyed || !mb.isActiveAndEnabled)
                    continue;
                mb.started = true;
                Call(mb, "Start", null);
            }
        }

        static void CallAll(string message)
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (mb.started && !mb.destroyed && mb.isActiveAndEnabled)
                    Call(mb, message, null);
            }
        }

        static List<MonoBehaviour> Ordered()
        {
            var list = new List<MonoBehaviour>(behaviours.Count);
            foreach (MonoBehaviour mb in behaviours)
            {
                if (!IsAsset(mb.gameObject))
                    list.Add(mb);
            }
            return list.Select((mb, i) => (mb, i)).OrderBy(p => OrderOf(p.mb.GetType())).ThenBy(p => p.i).Select(p => p.mb).ToList();
        }

        static int OrderOf(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
            {
                var a = t.GetCustomAttribute<DefaultExecutionOrder>(true);
                o = a != null ? a.order : 0;
                orders[t] = o;
            }
            return o;
        }

        // ---- messages -----------------------------------------------------------------------

        static MethodInfo FindMethod(Type type, string name, int args)
        {
            var key = (type, name, args);
            if (methods.TryGetValue(key, out MethodInfo found))
                return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args && !m.IsGenericMethod);
                if (found != null)
                    break;
            }
            methods[key] = found;
            return found;
        }

        // Calls a message on one behaviour; returns whether it has one. Exceptions are logged, not thrown.
        internal static bool Call(MonoBehaviour mb, string name, object arg)
        {
            MethodInfo m = arg != null ? FindMethod(mb.GetType(), name, 1) : null;
            object[] args = null;
            if (m != null && m.GetParameters()[0].ParameterType.IsInstanceOfType(arg))
                args = new[] { arg };
            else
                m = FindMethod(mb.GetType(), name, 0);
            if (m == null)
                return false;
            try
            {
                object r = m.Invoke(mb, args);
                // Any message whose method returns an IEnumerator starts a coroutine here, Awake
                // and Update included; Unity honours this only for some messages, such as Start
                // and the collision callbacks, and reports an error for Awake and Update.
                if (r is IEnumerator routine)
                    StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Log(e.InnerException ?? e);
            }
            return true;
        }

        internal static bool SendMessage(GameObject go, string name, object arg)
        {
            bool any = false;
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed)
                    any |= Call(mb, name, arg);
            }
            return any;
        }

        static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (TargetInvocationException e)
            {
                Log(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        static void Log(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        // ---- objects and components ---------------------------------------------------------

        internal static void AttachNew(GameObject go, Type transformType)
        {
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.go = go;
            t.name = go.name;
            go.components.Add(t);
        }

        internal static void Register(GameObject go)
        {
            roots.Add(go.transform);
        }

        static bool IsAsset(GameObject go)
        {
            return go == null || go.transform.root.gameObject.asset;
        }

        static bool Live(GameObject go)
        {
            return !loading && !IsAsset(go);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == typeof(RectTransform) && !(go.transform is RectTransform))
                return PromoteToRect(go);
            if (type == typeof(Transform) || type == typeof(RectTransform))
                return go.GetComponent(type);
            foreach (RequireComponent rc in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (req != null && go.GetComponent(req) == null)
                        AddComponent(go, req);
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = go;
            c.name = go.name;
            go.components.Add(c);
            if (c is MonoBehaviour mb)
                behaviours.Add(mb);
            Guard(c.OnAttach);
            if (Live(go) && go.activeInHierarchy)
            {
                Guard(() => c.OnActiveChanged(true));
                if (c is MonoBehaviour b)
                    Wake(b);
            }
            return c;
        }

        // As in Unity, adding a RectTransform replaces the plain Transform, keeping pose, parent and children.
        static RectTransform PromoteToRect(GameObject go)
        {
            Transform old = go.transform;
            var rt = new RectTransform { go = go };
            rt.localPos = old.localPos;
            rt.localRot = old.localRot;
            rt.localScl = old.localScl;
            rt.parentInternal = old.parentInternal;
            IList<Transform> siblings = Siblings(old);
            int index = siblings.IndexOf(old);
            if (index >= 0)
                siblings[index] = rt;
            foreach (Transform c in old.children)
            {
                c.parentInternal = rt;
                rt.children.Add(c);
            }
            go.components[0] = rt;
            old.destroyed = true;
            return rt;
        }

        static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake", null);
            }
            if (!mb.destroyed && mb.EnabledRaw && !mb.onEnableCalled && mb.gameObject.activeInHierarchy)
            {
                mb.onEnableCalled = true;
                Call(mb, "OnEnable", null);
            }
        }

        static void Sleep(MonoBehaviour mb)
        {
            if (mb.onEnableCalled)
            {
                mb.onEnableCalled = false;
                Call(mb, "OnDisable", null);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !Live(b.gameObject) || !b.gameObject.activeInHierarchy)
                return;
            if (mb.EnabledRaw)
                Wake(mb);
            else
                Sleep(mb);
        }

        internal static void ChangeActive(GameObject go, bool value)
        {
            bool before = go.activeInHierarchy;
            go.SetActiveRaw(value);
            bool after = go.activeInHierarchy;
            if (before != after && Live(go))
                Activate(go.transform, after);
        }

        // Runs the activation (Awake/OnEnable) or deactivation (OnDisable) of a subtree whose state changed.
        static void Activate(Transform t, bool active, bool changed = true)
        {
            GameObject go = t.gameObject;
            if (go.destroyed || (!changed && !go.activeSelf))
                return;
            if (active && !go.activeInHierarchy)
                return;
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed)
                    continue;
                Guard(() => c.OnActiveChanged(active));
                if (c is MonoBehaviour mb)
                {
                    if (active)
                        Wake(mb);
                    else
                    {
                        Sleep(mb);
                        StopAllCoroutines(mb);
                    }
                }
            }
            foreach (Transform child in t.children.ToArray())
                Activate(child, active, false);
        }

        internal static void Reparent(Transform t, Transform parent)
        {
            bool before = t.gameObject.activeInHierarchy;
            Siblings(t).Remove(t);
            t.parentInternal = parent;
            if (parent != null)
                parent.children.Add(t);
            else if (!t.gameObject.asset)
                roots.Add(t);
            else
                assets.Add(t);
            bool after = t.gameObject.activeInHierarchy;
            if (before != after && Live(t.gameObject))
                Activate(t, after);
        }

        internal static IList<Transform> Siblings(Transform t)
        {
            if (t.parentInternal != null)
                return t.parentInternal.children;
            return t.gameObject.asset ? assets : roots;
        }

        // ---- destruction --------------------------------------------------------------------

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + Mathf.Max(0f, delay)));
        }

        static void ProcessDestroyQueue()
        {
            var due = destroyQueue.Where(p => p.Value <= Time.time + 1e-6f).ToList();
            destroyQueue.RemoveAll(p => p.Value <= Time.time + 1e-6f);
            foreach (var p in due)
            {
                if (!p.Key.destroyed)
                    DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
            {
                bool wasActive = go.activeInHierarchy && Live(go);
                if (wasActive)
                    Activate(go.transform, false);
                DestroyTree(go.transform);
                Siblings(go.transform).Remove(go.transform);
                go.transform.parentInternal?.children.Remove(go.transform);
                return;
            }
            if (obj is Transform tr)
            {
                // Destroying a Transform here destroys its whole GameObject; Unity refuses to
                // destroy a Transform component and logs an error that asks for the GameObject to
                // be destroyed instead.
                DestroyNow(tr.gameObject);
                return;
            }
            if (obj is Component c)
            {
                if (c is MonoBehaviour mb && Live(c.gameObject))
                {
                    if (c.gameObject.activeInHierarchy)
                        Sleep(mb);
                    if (mb.awoken)
                        Call(mb, "OnDestroy", null);
                }
                StopAllCoroutines(c as MonoBehaviour);
                Guard(c.OnDetach);
                c.destroyed = true;
                c.go.components.Remove(c);
                if (c is MonoBehaviour m)
                    behaviours.Remove(m);
                return;
            }
            obj.destroyed = true;
        }

        static void DestroyTree(Transform t)
        {
            foreach (Transform child in t.children.ToArray())
                DestroyTree(child);
            GameObject go = t.gameObject;
            bool live = Live(go);
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    if (live && mb.awoken)
                        Call(mb, "OnDestroy", null);
                    StopAllCoroutines(mb);
                    behaviours.Remove(mb);
                }
                Guard(c.OnDetach);
                c.destroyed = true;
            }
            go.destroyed = true;
        }

        // ---- look-ups -----------------------------------------------------------------------

        static IEnumerable<Transform> Walk(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeSelf)
                yield break;
            yield return t;
            foreach (Transform c in t.children.ToArray())
            {
                foreach (Transform d in Walk(c, includeInactive))
                    yield return d;
            }
        }

        internal static IEnumerable<T> Live<T>(bool includeInactive) where T : Component
        {
            foreach (Transform r in roots.ToArray())
            {
                foreach (Transform t in Walk(r, includeInactive))
                {
                    foreach (Component c in t.gameObject.components.ToArray())
                    {
                        if (!c.destroyed && c is T tc)
                            yield return tc;
                    }
                }
            }
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive)
        {
            foreach (Transform r in roots.ToArray())
            {
                foreach (Transform t in Walk(r, includeInactive))
                {
                    if (t.gameObject is T g)
                    {
                        yield return g;
                        continue;
                    }
                    foreach (Component c in t.gameObject.components.ToArray())
                    {
                        if (!c.destroyed && c is T tc)
                            yield return tc;
                    }
                }
            }
        }

        internal static IEnumerable<T> InChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy)
                yield break;
            foreach (Transform t in Walk(go.transform, true))
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                    continue;
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (!c.destroyed && c is T tc)
                        yield return tc;
                }
            }
        }

        internal static GameObject FindByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            foreach (Transform r in roots.ToArray())
            {
                foreach (Transform t in Walk(r, false))
                {
                    if (slash < 0)
                    {
                        if (t.gameObject.name == path)
                            return t.gameObject;
                    }
                    else if (t.gameObject.name == path.Substring(0, slash))
                    {
                        Transform f = t.Find(path.Substring(slash + 1));
                        if (f != null && f.gameObject.activeInHierarchy)
                            return f.gameObject;
                    }
                }
            }
            return null;
        }

        public static IReadOnlyList<Transform> RootTransforms
        {
            get { return roots; }
        }

        // ---- coroutines ---------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogWarning("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            c.waitingOn = null;
            while (c.stack.Count > 0)
            {
                IEnumerator e = c.stack.Peek();
                bool more;
                try
                {
                    more = e.MoveNext();
                }
                catch (Exception ex)
                {
                    Log(ex);
                    Finish(c);
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    continue;
                }
                object y = e.Current;
                c.stepFrame = Time.frameCount;
                switch (y)
                {
                    case null:
                        c.waitingOn = null;
                        return;
                    case WaitForSeconds w:
                        c.resumeTime = Time.time + w.seconds;
                        c.waitingOn = w;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        c.waitingOn = y;
                        return;
                }
            }
            Finish(c);
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            c.stack.Clear();
            coroutines.Remove(c);
        }

        static bool Ready(Coroutine c)
        {
            switch (c.waitingOn)
            {
                case null:
                    return c.stepFrame < Time.frameCount;
                case WaitForSeconds _:
                    return Time.time >= c.resumeTime - 1e-6f;
                case Coroutine other:
                    return other.done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        static void StepCoroutines(Func<Coroutine, bool> phase)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done || !phase(c))
                    continue;
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy)
                {
                    Finish(c);
                    continue;
                }
                if (Ready(c))
                    Advance(c);
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            if (ReferenceEquals(owner, null))
                return;
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (ReferenceEquals(c.owner, owner))
                    Finish(c);
            }
        }

        // ---- Instantiate --------------------------------------------------------------------

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3 pos, Quaternion rot, bool setPose)
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original is GameObject g ? g : (original as Component)?.gameObject;
            if (src == null)
            {
                Object copy = (Object)CopyObject(original, new Dictionary<object, object>(), true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(new RefEq());
            bool wasLoading = loading;
            loading = true;
            GameObject clone;
            try
            {
                clone = CloneTree(src, map);
                foreach (var pair in map.ToArray())
                {
                    if (pair.Key is Component sc)
                        CopyFields(sc, (Component)pair.Value, map);
                }
                clone.name = src.name + "(Clone)";
                if (parent != null)
                    clone.transform.SetParent(parent, worldSpace);
                if (setPose)
                {
                    clone.transform.position = pos;
                    clone.transform.rotation = rot;
                }
                foreach (var pair in map.ToArray())
                {
                    if (pair.Value is Component cc && !(cc is Transform))
                        Guard(cc.OnAttach);
                }
            }
            finally
            {
                loading = wasLoading;
            }
            if (Live(clone) && clone.activeInHierarchy)
                Activate(clone.transform, true);
            if (original is Component oc)
                return (Object)map[oc];
            return clone;
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : null);
            go.SetActiveRaw(src.activeSelf);
            go.tag = src.tag;
            go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed)
                    continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.go = go;
                cc.name = go.name;
                go.components.Add(cc);
                if (cc is MonoBehaviour mb)
                    behaviours.Add(mb);
                map[c] = cc;
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cg = CloneTree(child.gameObject, map);
                Reparent(cg.transform, go.transform);
            }
            return go;
        }

        static readonly HashSet<string> skipFields = new HashSet<string>
        {
            "go", "destroyed", "_id", "awoken", "started", "onEnableCalled", "children", "parentInternal"
        };

        static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                bool stub = t.Assembly == engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (skipFields.Contains(f.Name) && (t == typeof(Component) || t == typeof(Transform) || t == typeof(MonoBehaviour)))
                        continue;
                    if (!stub && !Serialized(f))
                        continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, stub));
                }
            }
        }

        static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)))
                return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)))
                return false;
            return SerializableType(f.FieldType);
        }

        static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
                return true;
            if (t.IsArray)
                return SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return SerializableType(t.GetGenericArguments()[0]);
            if (t.Assembly == engine)
                return true;
            return t.IsDefined(typeof(SerializableAttribute)) && !typeof(Delegate).IsAssignableFrom(t);
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool stub)
        {
            if (v == null)
                return null;
            if (v is Object o)
                return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type)
                return v;
            if (map.TryGetValue(v, out object seen))
                return seen;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++)
                    na.SetValue(CopyValue(a.GetValue(i), map, stub), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in (IList)v)
                    nl.Add(CopyValue(e, map, stub));
                return nl;
            }
            if (t.IsValueType && t.Assembly == engine)
                return v;
            if (t.Assembly == engine || t.IsDefined(typeof(SerializableAttribute)) || (stub && t.Namespace != null && t.Namespace.StartsWith("System.Collections")))
                return CopyObject(v, map, stub || t.Assembly == engine);
            return stub ? v : null;
        }

        static object CopyObject(object v, Dictionary<object, object> map, bool allFields)
        {
            Type t = v.GetType();
            object copy = RuntimeHelpers.GetUninitializedObject(t);
            if (!t.IsValueType)
                map[v] = copy;
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
            {
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (bt == typeof(Object) && f.Name == "_id")
                        continue;
                    f.SetValue(copy, allFields || Serialized(f) ? CopyValue(f.GetValue(v), map, allFields) : null);
                }
            }
            return copy;
        }

        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(object o)
            {
                return RuntimeHelpers.GetHashCode(o);
            }
        }
    }
}

// Stand-in for the Unity engine (not Unity). The Engine class below is NOT part of Unity's API:
// it is the small host API with which the example and the tests play the engine's part (boot the
// [RuntimeInitializeOnLoadMethod] methods, register scenes, step frames, press keys, quit).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Host API of the engine stand-in; not part of Unity.</summary>
    public static class Engine
    {
        sealed class LifeState { public bool awoken, enabledCalled, started; }

        static readonly Dictionary<Component, LifeState> s_State = new Dictionary<Component, LifeState>();
        static readonly List<Component> s_PendingStart = new List<Component>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Dictionary<string, Object> s_Resources = new Dictionary<string, Object>();
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_HeldLastFrame = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_DownThisFrame = new HashSet<KeyCode>();
        static bool s_EndOfFramePhaseDone;

        internal static bool CreatingAsset;
        internal static int SuspendLifecycle;

        /// <summary>Seconds that one Step advances the clocks by (before Time.timeScale).</summary>
        public static float FrameStep = 1f / 60f;

        /// <summary>The folder Application.persistentDataPath points at.</summary>
        public static string PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-standin", "persistent");

        /// <summary>Clears every object, scene, resource, key and clock, as a fresh start of the player.</summary>
        public static void Reset(string persistentDataPath = null)
        {
            if (Application.isPlaying) Quit();
            foreach (var o in Object.s_Live.Values.ToList()) o.m_Destroyed = true;
            Object.s_Live.Clear();
            s_State.Clear(); s_PendingStart.Clear(); s_DestroyQueue.Clear(); s_Coroutines.Clear(); s_Resources.Clear();
            s_Held.Clear(); s_HeldLastFrame.Clear(); s_DownThisFrame.Clear();
            CreatingAsset = false; SuspendLifecycle = 0;
            Time.ResetClocks();
            GUIUtility.keyboardControl = 0;
            EventSystems.EventSystem.current = null;
            RenderTexture.active = null;
            Physics.simulationMode = SimulationMode.FixedUpdate;
            Physics2D.simulationMode = SimulationMode2D.FixedUpdate;
            SceneManager.ResetScenes();
            Application.isPlaying = false;
            if (persistentDataPath != null) PersistentDataPath = persistentDataPath;
            System.IO.Directory.CreateDirectory(PersistentDataPath);
            s_Context = new EngineSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        static EngineSynchronizationContext s_Context = new EngineSynchronizationContext();

        /// <summary>Registers a scene of the build under its name; its build index is the order of registration.</summary>
        public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);

        /// <summary>Makes Resources.Load find obj under path.</summary>
        public static void RegisterResource(string path, Object obj) => s_Resources[path] = obj;

        /// <summary>Creates a prefab asset: a GameObject outside every scene whose components run no lifecycle.</summary>
        public static GameObject CreatePrefab(string name, Action<GameObject> fill = null)
        {
            CreatingAsset = true;
            try
            {
                var go = new GameObject(name);
                fill?.Invoke(go);
                return go;
            }
            finally { CreatingAsset = false; }
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the assemblies in the engine's order around the first scene load.</summary>
        public static void Boot(string firstScene, params Assembly[] assemblies)
        {
            Application.isPlaying = true;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            var methods = assemblies.Distinct().SelectMany(SafeTypes)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttributesData().FirstOrDefault(a => a.AttributeType == typeof(RuntimeInitializeOnLoadMethodAttribute))))
                .Where(x => x.a != null)
                .Select(x => (x.m, type: x.a.ConstructorArguments.Count > 0 ? (RuntimeInitializeLoadType)(int)x.a.ConstructorArguments[0].Value : RuntimeInitializeLoadType.AfterSceneLoad))
                .ToList();
            void Run(RuntimeInitializeLoadType t)
            {
                foreach (var (m, type) in methods)
                    if (type == t) Invoke(() => m.Invoke(null, null));
            }
            Run(RuntimeInitializeLoadType.SubsystemRegistration);
            Run(RuntimeInitializeLoadType.BeforeSplashScreen);
            // Methods marked AfterAssembliesLoaded or BeforeSceneLoad are never run here; Unity
            // runs them after SubsystemRegistration and before the first scene loads.
            if (!string.IsNullOrEmpty(firstScene)) SceneManager.LoadNow(firstScene, LoadSceneMode.Single);
            Run(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Holds a key down from the next frame on.</summary>
        public static void PressKey(KeyCode key) => s_Held.Add(key);

        /// <summary>Lets a key go from the next frame on.</summary>
        public static void ReleaseKey(KeyCode key) => s_Held.Remove(key);

        internal static bool KeyHeld(KeyCode key) => s_HeldLastFrame.Contains(key);

        /// <summary>Runs frames: clocks, input, scene loads, posted continuations, Start, Update, coroutines, LateUpdate, end of frame, destroys.</summary>
        public static void Step(int frames = 1)
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            for (int i = 0; i < frames; i++) StepOne();
        }

        static void StepOne()
        {
            Time.Advance(FrameStep);
            s_DownThisFrame.Clear();
            foreach (var k in s_Held) if (!s_HeldLastFrame.Contains(k)) s_DownThisFrame.Add(k);
            s_HeldLastFrame.Clear();
            s_HeldLastFrame.UnionWith(s_Held);
            s_EndOfFramePhaseDone = false;

            SceneManager.ProcessLoads();
            s_Context.Drain();

            foreach (var c in s_PendingStart.ToList())
            {
                if (c.m_Destroyed) { s_PendingStart.Remove(c); continue; }
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                s_PendingStart.Remove(c);
                State(c).started = true;
                var r = Call(c, "Start");
                if (r is IEnumerator e && c is MonoBehaviour mb) StartCoroutine(mb, e);
            }

            foreach (var mb in Ordered("Update")) Call(mb, "Update");
            ResumeCoroutines(false);
            foreach (var mb in Ordered("LateUpdate")) Call(mb, "LateUpdate");
            ResumeCoroutines(true);
            s_EndOfFramePhaseDone = true;
            FlushDestroyQueue();
        }

        /// <summary>Quits the player: OnApplicationQuit, Application.quitting, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var mb in Object.LiveObjects().OfType<MonoBehaviour>().ToList()) Call(mb, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var o in Object.LiveObjects().OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) DestroyNow(o);
            foreach (var o in Object.LiveObjects().OfType<ScriptableObject>().ToList()) DestroyNow(o);
            Application.isPlaying = false;
        }

        // ---- lifecycle ----
        static LifeState State(Component c)
        {
            if (!s_State.TryGetValue(c, out var s)) s_State[c] = s = new LifeState();
            return s;
        }

        static IEnumerable<MonoBehaviour> Ordered(string message)
            => Object.LiveObjects().OfType<MonoBehaviour>()
                .Where(m => m.isActiveAndEnabled && State(m).started && Find(m.GetType(), message) != null)
                .OrderBy(m => ExecutionOrder(m.GetType())).ToList();

        static int ExecutionOrder(Type t)
        {
            var a = t.GetCustomAttributesData().FirstOrDefault(x => x.AttributeType == typeof(DefaultExecutionOrder));
            return a != null && a.ConstructorArguments.Count > 0 ? (int)a.ConstructorArguments[0].Value : 0;
        }

        static MethodInfo Find(Type t, string name)
        {
            if (s_Methods.TryGetValue((t, name), out var m)) return m;
            for (var cur = t; cur != null && m == null && cur != typeof(MonoBehaviour); cur = cur.BaseType)
                m = cur.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_Methods[(t, name)] = m;
        }

        static object Call(Object target, string message)
        {
            var m = Find(target.GetType(), message);
            if (m == null) return null;
            object result = null;
            Invoke(() => result = m.Invoke(target, null));
            return result;
        }

        static void Invoke(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void AwakeScriptable(ScriptableObject so)
        {
            Call(so, "Awake");
            Call(so, "OnEnable");
        }

        static void Awaken(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            var s = State(mb);
            if (!s.awoken)
            {
                s.awoken = true;
                s_PendingStart.Add(mb);
                Call(mb, "Awake");
            }
            if (mb.enabled && !s.enabledCalled && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
            {
                s.enabledCalled = true;
                Call(mb, "OnEnable");
            }
        }

        static void Disable(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            var s = State(mb);
            if (!s.enabledCalled) return;
            s.enabledCalled = false;
            Call(mb, "OnDisable");
        }

        internal static void OnComponentAdded(Component c)
        {
            if (SuspendLifecycle > 0 || c.gameObject.m_IsAsset) return;
            if (c.gameObject.activeInHierarchy) Awaken(c);
        }

        internal static void ActivateNew(GameObject root)
        {
            if (SuspendLifecycle > 0 || root.m_IsAsset) return;
            foreach (var t in root.transform.SelfAndDescendants())
                if (t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_Components.ToList()) Awaken(c);
        }

        internal static HashSet<GameObject> ActiveSnapshot(GameObject go)
            => new HashSet<GameObject>(go.transform.SelfAndDescendants().Select(t => t.gameObject).Where(g => g.activeInHierarchy));

        internal static void OnActiveChanged(GameObject go, HashSet<GameObject> before)
        {
            if (SuspendLifecycle > 0 || go.m_IsAsset) return;
            foreach (var t in go.transform.SelfAndDescendants())
            {
                var g = t.gameObject;
                bool was = before.Contains(g), now = g.activeInHierarchy;
                if (was == now) continue;
                foreach (var c in g.m_Components.ToList())
                {
                    if (now) Awaken(c);
                    else
                    {
                        Disable(c);
                        if (c is MonoBehaviour mb) StopAll(mb);
                    }
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (SuspendLifecycle > 0 || b.gameObject == null || b.gameObject.m_IsAsset || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Awaken(b); else Disable(b);
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object obj)
        {
            // Destroying a Transform is silently ignored; Unity logs an error for it.
            if (obj == null || obj is Transform) return;
            if (!s_DestroyQueue.Contains(obj)) s_DestroyQueue.Add(obj);
        }

        static void FlushDestroyQueue()
        {
            while (s_DestroyQueue.Count > 0)
            {
                var o = s_DestroyQueue[0];
                s_DestroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.transform.SelfAndDescendants().Select(t => t.gameObject).ToList();
                    foreach (var g in all) foreach (var c in g.m_Components.ToList()) Disable(c);
                    foreach (var g in all)
                    {
                        foreach (var c in g.m_Components.ToList()) DestroyComponent(c);
                        g.m_Destroyed = true;
                        Object.s_Live.Remove(g.GetInstanceID());
                    }
                    if (go.transform.m_Parent != null) go.transform.m_Parent.m_Children.Remove(go.transform);
                    SceneManager.RemoveRoot(go);
                    break;
                case Component c:
                    Disable(c);
                    DestroyComponent(c);
                    c.gameObject?.m_Components.Remove(c);
                    break;
                default:
                    Call(obj, "OnDisable");
                    Call(obj, "OnDestroy");
                    obj.m_Destroyed = true;
                    Object.s_Live.Remove(obj.GetInstanceID());
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopAll(mb);
                if (State(mb).awoken) Call(mb, "OnDestroy");
            }
            s_State.Remove(c);
            s_PendingStart.Remove(c);
            c.m_Destroyed = true;
            Object.s_Live.Remove(c.GetInstanceID());
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner?.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            s_Coroutines.Remove(co);
        }

        static void StopAll(MonoBehaviour mb)
        {
            foreach (var co in s_Coroutines.Where(c => c.owner == (object)mb).ToList()) StopCoroutine(co);
        }

        static void Advance(Coroutine co)
        {
            co.wait = null;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(co); return; }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { StopCoroutine(co); return; }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = cur;
                co.waitFrame = Time.frameCount;
                co.waitEof = s_EndOfFramePhaseDone ? Time.frameCount + 1 : Time.frameCount;
                return;
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var co in s_Coroutines.ToList())
            {
                if (co.done) continue;
                bool ready = co.wait switch
                {
                    WaitForEndOfFrame => endOfFrame && Time.frameCount >= co.waitEof,
                    Coroutine other => !endOfFrame && other.done,
                    AsyncOperation op => !endOfFrame && op.isDone,
                    _ => !endOfFrame && Time.frameCount > co.waitFrame,
                };
                if (ready) Advance(co);
            }
        }
    }

    /// <summary>The engine's synchronization context: posted continuations run on the host's thread in the next frame.</summary>
    sealed class EngineSynchronizationContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> m_Queue = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue) m_Queue.Enqueue((d, state));
        }

        public override void Send(SendOrPostCallback d, object state) => d(state);

        internal void Drain()
        {
            List<(SendOrPostCallback, object)> work;
            lock (m_Queue) { work = m_Queue.ToList(); m_Queue.Clear(); }
            foreach (var (d, s) in work)
            {
                try { d(s); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

// Stand-in for the Unity engine (not Unity): scenes. The host registers each scene of the build
// with code that fills it (Engine.RegisterScene); loading one destroys the objects of the scene it
// replaces, except those kept by DontDestroyOnLoad, and builds the new one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal int handle => m_Handle;
        SceneManager.SceneData Data => SceneManager.Data(m_Handle);

        public string name => Data?.name;
        public string path => Data?.path;
        public bool isLoaded => Data != null && Data.loaded;
        public bool IsValid() => Data != null;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public string name, path;
            public bool loaded;
            public readonly List<GameObject> roots = new List<GameObject>();
        }

        internal const int DontDestroyScene = 1;

        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<(string name, Action build)> s_Build = new List<(string, Action)>();
        static readonly List<(AsyncOperation op, string name, LoadSceneMode mode)> s_Pending = new List<(AsyncOperation, string, LoadSceneMode)>();
        static int s_NextHandle, s_Active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static int ActiveHandle => s_Active;

        internal static SceneData Data(int handle) => s_Scenes.TryGetValue(handle, out var d) ? d : null;

        internal static void ResetScenes()
        {
            s_Scenes.Clear(); s_Build.Clear(); s_Pending.Clear();
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            s_Scenes[DontDestroyScene] = new SceneData { name = "DontDestroyOnLoad", path = "", loaded = true };
            s_NextHandle = 2;
            s_Active = NewScene("Untitled", -1);
        }

        static int NewScene(string name, int buildIndex)
        {
            int h = s_NextHandle++;
            // Every build scene gets the path Assets/Scenes/<name>.unity in this stub, while in
            // Unity the path is wherever the scene asset sits in the project.
            s_Scenes[h] = new SceneData { name = name, path = buildIndex >= 0 ? $"Assets/Scenes/{name}.unity" : "", loaded = true };
            return h;
        }

        internal static void Register(string name, Action build) => s_Build.Add((name, build));

        internal static bool InBuild(string name) => s_Build.Any(b => b.name == name || $"Assets/Scenes/{b.name}.unity" == name);

        internal static void AddRoot(GameObject go)
        {
            var d = Data(go.m_Scene);
            if (d != null && !d.roots.Contains(go)) d.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            foreach (var d in s_Scenes.Values) d.roots.Remove(go);
        }

        internal static int RootIndex(GameObject go) => Data(go.m_Scene)?.roots.IndexOf(go) ?? 0;

        internal static void SetRootIndex(GameObject go, int index)
        {
            var d = Data(go.m_Scene);
            if (d == null) return;
            d.roots.Remove(go);
            d.roots.Insert(Math.Max(0, Math.Min(index, d.roots.Count)), go);
        }

        public static Scene GetActiveScene() => new Scene(s_Active);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || scene.handle == DontDestroyScene) return false;
            var old = GetActiveScene();
            s_Active = scene.handle;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static Scene GetSceneByName(string name)
            => new Scene(s_Scenes.FirstOrDefault(kv => kv.Value.loaded && kv.Key != DontDestroyScene && kv.Value.name == name).Key);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_Build.Count) { Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded"); return; }
            LoadScene(s_Build[sceneBuildIndex].name, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!InBuild(sceneName)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings"); return; }
            s_Pending.Add((new AsyncOperation { allowSceneActivation = true, progress = 0.9f }, sceneName, mode));
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!InBuild(sceneName)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings"); return null; }
            var op = new AsyncOperation();
            s_Pending.Add((op, sceneName, mode));
            return op;
        }

        /// <summary>Runs each frame: a pending load reaches 0.9 and, once its activation is allowed, is loaded.</summary>
        internal static void ProcessLoads()
        {
            foreach (var p in s_Pending.ToList())
            {
                if (p.op.progress < 0.9f) { p.op.progress = 0.9f; continue; }
                if (!p.op.allowSceneActivation) continue;
                s_Pending.Remove(p);
                LoadNow(p.name, p.mode);
                p.op.progress = 1f;
                p.op.isDone = true;
            }
        }

        internal static void LoadNow(string name, LoadSceneMode mode)
        {
            int index = s_Build.FindIndex(b => b.name == name || $"Assets/Scenes/{b.name}.unity" == name);
            var entry = s_Build[index];
            var old = GetActiveScene();
            var unloaded = new List<Scene>();
            if (mode == LoadSceneMode.Single)
            {
                foreach (var kv in s_Scenes.Where(kv => kv.Key != DontDestroyScene && kv.Value.loaded).ToList())
                {
                    foreach (var go in kv.Value.roots.ToList()) Engine.DestroyNow(go);
                    kv.Value.loaded = false;
                    unloaded.Add(new Scene(kv.Key));
                }
            }
            int h = NewScene(entry.name, index);
            int previousActive = s_Active;
            s_Active = h;
            Engine.SuspendLifecycle++;
            try { entry.build?.Invoke(); }
            finally { Engine.SuspendLifecycle--; }
            if (mode == LoadSceneMode.Additive) s_Active = previousActive;
            foreach (var root in Data(h).roots.ToList()) Engine.ActivateNew(root);
            foreach (var s in unloaded) sceneUnloaded?.Invoke(s);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, new Scene(h));
            sceneLoaded?.Invoke(new Scene(h), mode);
            foreach (var s in unloaded) s_Scenes.Remove(s.handle);
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation
    {
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
    }
}

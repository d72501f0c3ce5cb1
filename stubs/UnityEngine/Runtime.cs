// Stand-in for the Unity engine (not Unity): Application, Time, Input, Debug, Resources and the
// coroutine yield instructions. The clocks advance by a fixed step each Engine.Step.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath => Engine.PersistentDataPath;
        public static string productName => "VallaNo";
        public static string companyName => "DefaultCompany";
        public static string cloudProjectId => "";
        public static string buildGUID => "00000000000000000000000000000000";
        public static bool isPlaying { get; internal set; }

        public static event Action quitting;

        internal static void RaiseQuitting() => quitting?.Invoke();

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.InBuild(levelName);
    }

    public static class Time
    {
        static float s_TimeScale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Advances only by the fixed steps of Engine.Step, not by wall-clock time as in Unity, so
        /// WaitForSecondsRealtime waits a number of steps.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0 ? 0 : value;
        }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            // This stub applies no cap here, unlike Unity, which limits deltaTime by
            // Time.maximumDeltaTime.
            deltaTime = step * s_TimeScale;
            time += deltaTime;
        }

        internal static void ResetClocks()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            s_TimeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.KeyHeld(key);
        public static bool GetKeyDown(KeyCode key) => Engine.s_DownThisFrame.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            Console.Out.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
        }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
            => Engine.s_Resources.TryGetValue(path, out var o) && o is T t && t ? t : null;

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (Engine.s_Resources.TryGetValue("builtin:" + path, out var o) && o is T t) return t;
            var created = (T)Activator.CreateInstance(typeof(T), true);
            created.name = path;
            Engine.s_Resources["builtin:" + path] = created;
            return created;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame, waitEof;
        internal bool done;
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Until;

        public WaitForSecondsRealtime(float time) { m_Until = Time.realtimeSinceStartup + time; }

        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}

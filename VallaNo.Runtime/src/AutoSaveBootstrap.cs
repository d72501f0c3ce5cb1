using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// The package's start, run by the engine at load; AutoSaveComponents runs after it. It hands
    /// what ASLog and ConsoleBridge relay on to the engine's console.
    /// </summary>
    public static class AutoSaveBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Boot()
        {
            // Removed first, so a second start in the same session doesn't print each line twice.
            ConsoleBridge.OnMessage -= ToConsole;
            ConsoleBridge.OnMessage += ToConsole;
        }

        private static void ToConsole(string message, string stackTrace, LogType type, Object context)
        {
            switch (type)
            {
                case LogType.Error:
                case LogType.Exception:
                    Debug.LogError(message);
                    break;
                case LogType.Warning:
                    Debug.LogWarning(message);
                    break;
                default:
                    Debug.Log(message);
                    break;
            }
        }
    }
}

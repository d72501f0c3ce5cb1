/*
 * Forwards log messages to any OnMessage subscribers, turning null message and stack-trace text
 * into empty strings; with no subscribers, Push does nothing.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;


namespace VallaNo.Runtime
{
    public static class ConsoleBridge
    {
        public static event Action<string, string, LogType, Object> OnMessage;

        public static void Push(string message, LogType type = LogType.Log, string stackTrace = null, Object context = null)
        {
            if (OnMessage == null) return;
            OnMessage(message ?? string.Empty, stackTrace ?? string.Empty, type, context);
        }
    }
}

/*
 * Filters and forwards AutoSave log lines. Every message gets the "[AutoSave] " prefix and goes to
 * ConsoleBridge.Push rather than to Unity's Debug calls, and nothing is emitted while Enabled is
 * false. Enabled is worked out on each call from a runtime override, then the config's
 * enableLogging flag, then defaults to on. LogException and Try turn exceptions into
 * Exception-type entries, with an optional hint line and one extra entry per inner exception of an
 * AggregateException.
 */
using System;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>ASLog: central enable + prefix with seamless console forwarding.</summary>
    public static class ASLog
    {
        const string Prefix = "[AutoSave] ";
        /// <summary>
        /// Null means no override; SetOverride(null) hands control back to the config.
        /// </summary>
        static bool? s_overrideEnabled;

        public static bool Enabled
        {
            get
            {
                if (s_overrideEnabled.HasValue) return s_overrideEnabled.Value;
                try
                {
                    var cfg = AutoSaveConfig.Instance;
                    if (cfg != null) return cfg.enableLogging;
                }
                catch { }
                // Reached when the config instance is null or reading it throws, so logging stays
                // on before any configuration is available.
                return true;
            }
        }

        public static void SetOverride(bool? overrideValue) => s_overrideEnabled = overrideValue;

        // -------- basic mirrors --------
        public static void Log(string message, UnityEngine.Object context = null)
        {
            if (!Enabled) return;
            // Skipping one frame starts the captured trace at the caller rather than inside this
            // method.
            var stack = new System.Diagnostics.StackTrace(1, true).ToString();
            Emit(Prefix + message, LogType.Log, context, stack);
        }
        public static void Warn(string message, UnityEngine.Object context = null)
        {
            if (!Enabled) return;
            var stack = new System.Diagnostics.StackTrace(1, true).ToString();
            Emit(Prefix + message, LogType.Warning, context, stack);
        }
        public static void Error(string message, UnityEngine.Object context = null)
        {
            if (!Enabled) return;
            var stack = new System.Diagnostics.StackTrace(1, true).ToString();
            Emit(Prefix + message, LogType.Error, context, stack);
        }

        // -------- exceptions / safety helpers --------
        public static void LogException(System.Exception ex, UnityEngine.Object context = null, string hint = null)
        {
            if (!Enabled || ex == null) return;

            // optional pre-hint as a log line
            if (!string.IsNullOrEmpty(hint))
                Emit(Prefix + hint, LogType.Error, context, new System.Diagnostics.StackTrace(1, true).ToString());

            string friendly = Prefix + ex.Message;
            string formatted = ex.ToString(); // includes stack trace
            // Pushed directly instead of through Emit so the entry carries ex.ToString() as its
            // detail and uses the Exception log type.
            ConsoleBridge.Push(friendly, LogType.Exception, formatted, context);

            // handle AggregateException by flattening inner messages
            if (ex is AggregateException ae)
            {
                // Flatten unwraps nested AggregateExceptions, so each leaf exception gets its own
                // entry after the outer one.
                foreach (var inner in ae.Flatten().InnerExceptions)
                    ConsoleBridge.Push(Prefix + inner.Message, LogType.Exception, inner.ToString(), context);
            }
        }

        /// <summary>
        /// Exceptions from the action are logged with the hint and not rethrown; a null action does
        /// nothing.
        /// </summary>
        public static void Try(Action action, string hint = null, UnityEngine.Object context = null)
        {
            try { action?.Invoke(); }
            catch (Exception ex) { LogException(ex, context, hint); }
        }

        // central sink: mirror to console
        static void Emit(string finalMessage, LogType type, UnityEngine.Object context, string stack = null)
        {
            // No UnityEngine.Debug.Log call here to prevent infinite recursion.
            ConsoleBridge.Push(finalMessage, type, stack, context);
        }
    }
}

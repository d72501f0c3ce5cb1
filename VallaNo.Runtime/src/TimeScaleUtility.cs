using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Utility to manage global time scale and pause/resume via Time.timeScale,
    /// including fixed timestep adjustments and optional 3D/2D physics pausing.
    /// </summary>
    public static class TimeScaleUtility
    {
        /// <summary>
        /// EnsureInit captures the fixed timestep once, on first use, so every later scaling is
        /// relative to the project's original value rather than an already scaled one.
        /// </summary>
        private static bool s_inited;
        private static float s_defaultFixedDelta;
        /// <summary>
        /// Remembered so Resume can restore a speed when nothing was pushed; kept above zero by
        /// every writer.
        /// </summary>
        private static float s_lastNonZero = 1f;

        /// <summary>
        /// Snapshot taken by PushScale; the 2D mode is kept only as a Script-or-not flag, so
        /// PopScale restores any other 2D mode as FixedUpdate.
        /// </summary>
        private struct State
        {
            public float timeScale;
            public float fixedDelta;
            public SimulationMode physicsSimulationMode3D;
            public bool physics2DWasScript;
        }

        /// <summary>
        /// Nested pauses pop in reverse order; each Pause needs a matching Resume or PopScale.
        /// </summary>
        private static readonly Stack<State> s_stack = new();

        private static void EnsureInit()
        {
            if (s_inited) return;
            s_defaultFixedDelta = Time.fixedDeltaTime;
            // A zero scale at first use would make Resume freeze the game again, so 1 is taken
            // instead.
            s_lastNonZero = Time.timeScale > 0 ? Time.timeScale : 1f;
            s_inited = true;
        }

        /// <summary>Apply time scale with optional fixed timestep adjustment.</summary>
        private static void ApplyScale(float scale, bool adjustFixedDelta)
        {
            // Negative scales are clamped to zero for timeScale, while the fixed step below uses
            // its own floor.
            Time.timeScale = Mathf.Max(0f, scale);
            if (adjustFixedDelta)
            {
                // Keep physics and animation progression aligned with timeScale.
                Time.fixedDeltaTime = s_defaultFixedDelta * Mathf.Max(scale, 0.0001f);
            }
        }

        /// <summary>Set time scale explicitly.</summary>
        public static void Set(float scale, bool adjustFixedDelta = true)
        {
            EnsureInit();
            // Zero and negative scales are not remembered, so a later Resume returns to the last
            // running speed.
            if (scale > 0f) s_lastNonZero = scale;
            ApplyScale(scale, adjustFixedDelta);
            if (ASLog.Enabled) ASLog.Log($"[TimeScaleUtility] Set scale to {scale}", null);
        }

        /// <summary>Push current scale and apply a new one (to be popped later).</summary>
        public static void PushScale(float scale, bool adjustFixedDelta = true, bool pausePhysics3D = false, bool pausePhysics2D = false)
        {
            EnsureInit();
            // The state is captured before anything changes so PopScale can return exactly to it.
            var previousPhysicsMode = Physics.simulationMode;
            s_stack.Push(new State {
                timeScale = Time.timeScale,
                fixedDelta = Time.fixedDeltaTime,
                physicsSimulationMode3D = previousPhysicsMode,
                physics2DWasScript = Physics2D.simulationMode == SimulationMode2D.Script,
            });

            // Update last non-zero memory from current value if needed
            if (Time.timeScale > 0f) s_lastNonZero = Time.timeScale;

            // The scale is applied before the physics modes change; the physics flags only switch
            // to Script and never restore on their own.
            ApplyScale(scale, adjustFixedDelta);

            if (pausePhysics3D)
            {
                Physics.simulationMode = SimulationMode.Script;
            }
            if (pausePhysics2D)
            {
                Physics2D.simulationMode = SimulationMode2D.Script;
            }
            if (ASLog.Enabled) ASLog.Log($"[TimeScaleUtility] Pushing scale. New={scale:F2}, StackSize={s_stack.Count}", null);
        }

        /// <summary>Pop the last pushed state and restore it (if any).</summary>
        public static void PopScale(bool restorePhysics = true)
        {
            EnsureInit();
            // An unbalanced pop is not an error: it resumes at the last non-zero speed and forces
            // physics back on, ignoring restorePhysics.
            if (s_stack.Count == 0)
            {
                // If nothing pushed, fall back to Resume
                Resume(restorePhysics: true);
                return;
            }

            var st = s_stack.Pop();
            Time.timeScale = st.timeScale;
            Time.fixedDeltaTime = st.fixedDelta;
            // A restored zero scale leaves the remembered speed unchanged.
            if (st.timeScale > 0f) s_lastNonZero = st.timeScale;

            // With restorePhysics false the pushed physics modes are dropped along with the popped
            // state.
            if (restorePhysics)
            {
                Physics.simulationMode = st.physicsSimulationMode3D;
                Physics2D.simulationMode = st.physics2DWasScript ? SimulationMode2D.Script : SimulationMode2D.FixedUpdate;
            }
            if (ASLog.Enabled) ASLog.Log($"[TimeScaleUtility] Popping scale. Restored scale={st.timeScale:F2}, StackSize={s_stack.Count}", null);
        }

        /// <summary>Pause: set timeScale to 0 and optionally suspend physics.</summary>
        public static void Pause(bool pausePhysics3D = true, bool pausePhysics2D = true, bool adjustFixedDelta = true)
        {
            if (ASLog.Enabled) ASLog.Log($"[TimeScaleUtility] Pause requested. StackSize will be {s_stack.Count + 1}", null);
            // The physics and fixed-step flags reach PushScale in a different order than Pause
            // takes them.
            PushScale(0f, adjustFixedDelta, pausePhysics3D, pausePhysics2D);
        }

        /// <summary>Resume: restore previous timeScale (from stack or last non-zero) and ensure physics resume.</summary>
        public static void Resume(bool restorePhysics = true)
        {
            EnsureInit();
            // If we have a pushed state captured when we paused, prefer that one
            if (s_stack.Count > 0)
            {
                if (ASLog.Enabled) ASLog.Log($"[TimeScaleUtility] Resume requested (popping stack).", null);
                // Resume pops only one level, so a nested pause still leaves the game paused.
                PopScale(restorePhysics);
                return;
            }

            // With an empty stack the fixed step is always rescaled, whatever the caller used when
            // pausing.
            float target = s_lastNonZero > 0f ? s_lastNonZero : 1f;
            ApplyScale(target, adjustFixedDelta: true);
            if (restorePhysics)
            {
                Physics.simulationMode = SimulationMode.FixedUpdate;
                Physics2D.simulationMode = SimulationMode2D.FixedUpdate;
            }
            if (ASLog.Enabled) ASLog.Log($"[TimeScaleUtility] Resume requested (no stack). Restoring scale={target:F2}", null);
        }

        /// <summary>Clear any pushed times and return to normal (1x) clock.</summary>
        public static void ResetToDefault(bool adjustFixedDelta = true)
        {
            EnsureInit();
            // Discards every pending pause, so scopes still alive will later resume with an empty
            // stack.
            s_stack.Clear();
            s_lastNonZero = 1f;
            ApplyScale(1f, adjustFixedDelta);
            Physics.simulationMode = SimulationMode.FixedUpdate;
            Physics2D.simulationMode = SimulationMode2D.FixedUpdate;
            if (ASLog.Enabled) ASLog.Log($"[TimeScaleUtility] Reset to default (1x). Stack cleared.", null);
        }

        /// <summary>Expose last known non-zero scale (for tools or UI).</summary>
        public static float LastNonZeroScale => s_lastNonZero;

        /// <summary>Convenience: RAII-like pause that resumes on Dispose.</summary>
        public static System.IDisposable ScopedPause(bool pausePhysics3D = true, bool pausePhysics2D = true, bool adjustFixedDelta = true)
        {
            Pause(pausePhysics3D, pausePhysics2D, adjustFixedDelta);
            return new Scope();
        }

        /// <summary>
        /// Dispose calls Resume each time, so disposing twice pops two levels.
        /// </summary>
        private sealed class Scope : System.IDisposable
        {
            public void Dispose() => Resume(true);
        }
    }
}

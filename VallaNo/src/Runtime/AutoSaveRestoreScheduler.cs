/*
 * Defers actions to the next Update, to the end of the frame, or to a set number of frames later,
 * using static queues and one hidden runner component that survives scene loads. Enqueue finds or
 * creates the runner and routes the action to it. The runner's Update drains the next-frame queue,
 * a coroutine drains the end-of-frame queue, and each delayed action gets its own coroutine. Each
 * action runs in its own try block, so a throwing action is logged and the rest still run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Frames uses the frames argument of Enqueue, clamped to at least 1.
    /// </summary>
    public enum AutoSaveRestoreDelay
    {
        NextFrame,
        EndOfFrame,
        Frames
    }

    public static class AutoSaveRestoreScheduler
    {
        private static readonly Queue<Action> _nextFrame = new Queue<Action>(128);
        private static readonly Queue<Action> _endOfFrame = new Queue<Action>(128);
        private static readonly List<Action> _buffer = new List<Action>(256);

        private static AutoSaveRestoreSchedulerRunner _runner;

        /// <summary>
        /// Clears the statics at subsystem registration, so no runner reference or queued action
        /// survives from an earlier play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _runner = null;
            _nextFrame.Clear();
            _endOfFrame.Clear();
            _buffer.Clear();
        }

        public static void Enqueue(
            Action action,
            AutoSaveRestoreDelay delay = AutoSaveRestoreDelay.NextFrame,
            int frames = 1)
        {
            if (action == null) return;

            EnsureRunner();

            switch (delay)
            {
                case AutoSaveRestoreDelay.EndOfFrame:
                    _endOfFrame.Enqueue(action);
                    _runner.RequestEndOfFrame();
                    break;
                case AutoSaveRestoreDelay.Frames:
                    _runner.StartDelayedFrames(action, Mathf.Max(1, frames));
                    break;
                default:
                    // Runs at the runner's next Update, which can still fall in the current frame
                    // if that Update has not run yet.
                    _nextFrame.Enqueue(action);
                    break;
            }
        }

        private static void EnsureRunner()
        {
            if (_runner) return;

            // FindObjectsInactive.Include also finds a runner on an inactive object before a new
            // one is created.
            _runner = UnityEngine.Object.FindFirstObjectByType<AutoSaveRestoreSchedulerRunner>(FindObjectsInactive.Include);
            if (_runner) return;

            var go = new GameObject("[AutoSave] Restore Scheduler");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);

            _runner = go.AddComponent<AutoSaveRestoreSchedulerRunner>();
        }

        internal static void DrainNextFrame()
        {
            Drain(_nextFrame);
        }

        internal static IEnumerator DrainEndOfFrame()
        {
            // Actions enqueued by a drained action find the runner's flag still set, so they are
            // drained here at the next end of frame.
            do
            {
                yield return new WaitForEndOfFrame();
                Drain(_endOfFrame);
            }
            while (_endOfFrame.Count > 0);
        }

        /// <summary>
        /// Moves every queued action into the shared _buffer before running any, so actions
        /// enqueued during the drain go to the next pass.
        /// </summary>
        private static void Drain(Queue<Action> q)
        {
            if (q.Count == 0) return;

            _buffer.Clear();
            while (q.Count > 0) _buffer.Add(q.Dequeue());

            for (int i = 0; i < _buffer.Count; i++)
            {
                Action act = _buffer[i];
                if (act == null) continue;
                try { act(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [DisallowMultipleComponent]
    internal sealed class AutoSaveRestoreSchedulerRunner : MonoBehaviour
    {
        private bool _endOfFrameRunning;

        private void Update()
        {
            AutoSaveRestoreScheduler.DrainNextFrame();
        }

        /// <summary>
        /// Sets the flag before starting the coroutine, so only one end-of-frame drain loop runs at
        /// a time; the flag clears after DrainEndOfFrame finishes.
        /// </summary>
        public void RequestEndOfFrame()
        {
            if (_endOfFrameRunning) return;
            _endOfFrameRunning = true;
            StartCoroutine(DrainEOF());
        }

        private IEnumerator DrainEOF()
        {
            // Yielding the nested enumerator waits for the whole drain loop, including any repeat
            // passes.
            yield return AutoSaveRestoreScheduler.DrainEndOfFrame();
            _endOfFrameRunning = false;
        }

        public void StartDelayedFrames(Action a, int frames)
        {
            StartCoroutine(DelayFrames(a, frames));
        }

        /// <summary>
        /// When called through Enqueue, frames is at least 1, so the action never runs in the
        /// calling frame.
        /// </summary>
        private IEnumerator DelayFrames(Action a, int frames)
        {
            for (int i = 0; i < frames; i++) yield return null;
            if (a == null) yield break;
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

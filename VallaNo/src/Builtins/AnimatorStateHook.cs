/*
 * Saves an Animator's speed, update mode, local scale, per-layer state and non-curve parameters as
 * JSON, and on load schedules a deferred restore of that JSON. OnSave and OnLoad act on the
 * serialized target, or on the context component when it is an Animator. SnapshotUtil does the
 * capture and the apply, and wraps each risky Animator call so that a failing call yields a
 * default value instead of an exception. Restores go through AnimatorRestoreQueue, which keeps
 * static queues shared by every hook. One hidden Runner object, kept across scene loads, drains
 * them on its next Update, at end of frame, or after a set number of frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VallaNo.Builtins
{
    /// <summary>
    /// RequireComponent ensures an Animator is present on the object, for Reset and OnValidate to
    /// pick up as the default target.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Animator))]
    public sealed class AnimatorStateHook : MonoBehaviour, VallaNo.Runtime.IAutoSaveHook
    {
        /// <summary>
        /// This is the Animator that is captured and restored; when it is unset, the ctx passed to
        /// OnSave or OnLoad is used if it is an Animator.
        /// </summary>
        [Header("Target")]
        [SerializeField] private Animator target;

        /// <summary>
        /// Chooses the AnimatorRestoreQueue path that runs the restore; delayFrames matters only
        /// for RestoreDelay.Frames.
        /// </summary>
        [Header("Restore Timing")]
        [SerializeField] private RestoreDelay delay = RestoreDelay.NextFrame;
        /// <summary>
        /// Kept at 1 or more here and in OnValidate, and Enqueue clamps it again with Mathf.Max.
        /// </summary>
        [Min(1)]
        [SerializeField] private int delayFrames = 1;

        private Coroutine _pending;

        /// <summary>
        /// Reset and OnValidate fill target from the same object only when it is empty, so a target
        /// chosen in the Inspector is kept.
        /// </summary>
        private void Reset()
        {
            if (!target) target = GetComponent<Animator>();
        }

        private void OnValidate()
        {
            if (!target) target = GetComponent<Animator>();
            if (delayFrames < 1) delayFrames = 1;
        }

        /// <summary>
        /// When no Animator resolves, Capture returns the literal "null", which Apply treats as
        /// nothing to restore.
        /// </summary>
        public string OnSave(Component ctx)
        {
            Animator a = target ? target : ctx as Animator;
            return SnapshotUtil.Capture(a);
        }

        /// <summary>
        /// If no Animator resolves, the JSON is dropped and nothing is queued.
        /// </summary>
        public void OnLoad(Component ctx, string json)
        {
            Animator a = target ? target : ctx as Animator;
            if (!a) return;
            if (_pending != null) StopCoroutine(_pending);
            // The lambda captures the Animator and the JSON, and checks the Animator again because
            // it may be destroyed before the queued action runs.
            AnimatorRestoreQueue.Enqueue(() =>
            {
                if (!a) return;
                SnapshotUtil.Apply(a, json);
            }, delay, delayFrames);
        }

        /// <summary>
        /// This is the JsonUtility shape of a saved Animator; the nested Layer and Param classes
        /// must stay [Serializable] with public fields for JsonUtility to write them.
        /// </summary>
        [Serializable]
        private class AnimatorSnapshot
        {
            public Vector3 savedScale;
            public float speed;
            public AnimatorUpdateMode updateMode;
            public List<Layer> layers = new List<Layer>();
            public List<Param> parameters = new List<Param>();

            /// <summary>
            /// The next* fields are filled only when the layer was in transition; otherwise they
            /// stay 0, which Apply reads as no next state.
            /// </summary>
            [Serializable] public class Layer { public int layerIndex; public bool inTransition; public int currentFullPathHash; public float currentNormalizedTime; public int nextFullPathHash; public float nextNormalizedTime; public float weight; }
            /// <summary>
            /// Int values are stored in f and cast back on apply; Trigger parameters keep only
            /// their name and type and are never set on load.
            /// </summary>
            [Serializable] public class Param { public string name; public AnimatorControllerParameterType type; public float f; public bool b; }
        }

        private static class SnapshotUtil
        {
            /// <summary>
            /// Both reflection lookups run once; each is null when no overload with that parameter
            /// type is found, and IsCurveDriven then treats the parameter as not curve-driven.
            /// </summary>
            private static readonly MethodInfo s_IsCurveDriven_Int = typeof(Animator).GetMethod("IsParameterControlledByCurve", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
            private static readonly MethodInfo s_IsCurveDriven_Str = typeof(Animator).GetMethod("IsParameterControlledByCurve", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);

            /// <summary>
            /// Prefers the hash overload, falls back to the name overload, and returns false when
            /// neither exists or the call throws. Curve-driven parameters are skipped on both save
            /// and load because the controller's curves write their values.
            /// </summary>
            private static bool IsCurveDriven(Animator a, string name, int nameHash)
            {
                if (!a) return false;
                try
                {
                    if (s_IsCurveDriven_Int != null) return (bool)s_IsCurveDriven_Int.Invoke(a, new object[] { nameHash });
                    if (s_IsCurveDriven_Str != null) return (bool)s_IsCurveDriven_Str.Invoke(a, new object[] { name });
                }
                catch { }
                return false;
            }

            public static string Capture(Animator a)
            {
                if (!a) return "null";

                // Speed, update mode and scale are recorded even when the Animator is inactive or
                // uninitialized; in that case the JSON carries empty layer and parameter lists.
                var snap = new AnimatorSnapshot
                {
                    speed = a.speed,
                    updateMode = a.updateMode,
                    savedScale = a.transform.localScale
                };

                if (!a.isActiveAndEnabled || a.runtimeAnimatorController == null || !IsAnimatorInitializedSafe(a))
                    return JsonUtility.ToJson(snap);

                // Each layer is read through the Safe* wrappers, so a failing read stores zeros
                // from a default AnimatorStateInfo.
                int layerCount = a.layerCount;
                for (int i = 0; i < layerCount; i++)
                {
                    var lay = new AnimatorSnapshot.Layer
                    {
                        layerIndex = i,
                        inTransition = SafeIsInTransition(a, i),
                        weight = SafeGetLayerWeight(a, i)
                    };

                    AnimatorStateInfo cur = SafeGetCurrentInfo(a, i);
                    lay.currentFullPathHash = cur.fullPathHash;
                    lay.currentNormalizedTime = cur.normalizedTime;

                    // Next-state info is read only while a transition is under way; Apply uses it
                    // to restore the destination state rather than the source.
                    if (lay.inTransition)
                    {
                        AnimatorStateInfo nxt = SafeGetNextInfo(a, i);
                        lay.nextFullPathHash = nxt.fullPathHash;
                        lay.nextNormalizedTime = nxt.normalizedTime;
                    }

                    snap.layers.Add(lay);
                }

                foreach (AnimatorControllerParameter p in a.parameters)
                {
                    if (IsCurveDriven(a, p.name, p.nameHash)) continue;

                    var ps = new AnimatorSnapshot.Param { name = p.name, type = p.type };
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Float:
                            ps.f = a.GetFloat(p.nameHash);
                            break;
                        case AnimatorControllerParameterType.Int:
                            ps.f = a.GetInteger(p.nameHash);
                            break;
                        case AnimatorControllerParameterType.Bool:
                            ps.b = a.GetBool(p.nameHash);
                            break;
                        default:
                            break;
                    }
                    snap.parameters.Add(ps);
                }

                return JsonUtility.ToJson(snap);
            }

            /// <summary>
            /// Works in a fixed order: a rebind and a zero-time Update reset the graph, then
            /// parameters are set, then layer weights, then one Play per layer, and a final
            /// zero-time Update evaluates the poses at once. Animation events stay off and speed
            /// stays 0 throughout. The finally block restores events and sets the final speed even
            /// if a step throws.
            /// </summary>
            public static void Apply(Animator a, string json)
            {
                if (!a || string.IsNullOrEmpty(json) || json == "null") return;
                var snap = JsonUtility.FromJson<AnimatorSnapshot>(json);
                if (snap == null) return;

                // When the Animator is not ready, only update mode, scale and speed are applied;
                // layers and parameters are skipped.
                bool ready = a.isActiveAndEnabled && a.runtimeAnimatorController != null && IsAnimatorInitializedSafe(a);

                float prevSpeed = a.speed;
                bool prevFire = a.fireEvents;
                bool prevWarn = a.logWarnings;

                try
                {
                    a.fireEvents = false;
                    a.updateMode = snap.updateMode;
                    a.speed = 0f;

                    if (a.transform.localScale != snap.savedScale)
                        a.transform.localScale = snap.savedScale;

                    if (ready)
                    {
                        SafeRebind(a);
                        SafeUpdate(a, 0f);

                        foreach (AnimatorSnapshot.Param ps in snap.parameters)
                        {
                            // Saved parameters are set by name on the current controller, and the
                            // curve check uses the hash computed from the saved name.
                            int nameHash = Animator.StringToHash(ps.name);
                            if (IsCurveDriven(a, ps.name, nameHash)) continue;

                            switch (ps.type)
                            {
                                case AnimatorControllerParameterType.Float:
                                    a.SetFloat(ps.name, ps.f);
                                    break;
                                case AnimatorControllerParameterType.Int:
                                    a.SetInteger(ps.name, (int)ps.f);
                                    break;
                                case AnimatorControllerParameterType.Bool:
                                    a.SetBool(ps.name, ps.b);
                                    break;
                                default:
                                    break;
                            }
                        }

                        // All layer weights are set in their own pass before any Play call.
                        for (int i = 0; i < snap.layers.Count; i++)
                            SafeSetLayerWeight(a, snap.layers[i].layerIndex, snap.layers[i].weight);

                        for (int i = 0; i < snap.layers.Count; i++)
                        {
                            AnimatorSnapshot.Layer desc = snap.layers[i];

                            int targetHash;
                            float targetNorm;

                            // Example: a layer saved mid-transition from A to B, with a next time
                            // of 0.3, is played directly in B at 0.3; the transition itself is not
                            // rebuilt.
                            if (desc.inTransition && desc.nextFullPathHash != 0)
                            {
                                targetHash = desc.nextFullPathHash;
                                targetNorm = desc.nextNormalizedTime;
                            }
                            else
                            {
                                targetHash = desc.currentFullPathHash;
                                targetNorm = desc.currentNormalizedTime;
                            }

                            // A zero hash means no state was recorded. A hash the current
                            // controller lacks is skipped, so Play only ever gets a state that
                            // HasState confirmed.
                            if (targetHash == 0) continue;
                            if (!SafeHasState(a, desc.layerIndex, targetHash)) continue;

                            // A time of 1 or more is passed on as saved: a looping state plays at
                            // its fraction, a finished non-looping one holds its last pose.
                            SafePlay(a, targetHash, desc.layerIndex, NormalizeWrap(targetNorm));
                        }

                        SafeUpdate(a, 0f);
                    }
                }
                finally
                {
                    a.fireEvents = prevFire;
                    a.logWarnings = prevWarn;

                    // A saved speed of about 0 is replaced by the speed from before Apply. For
                    // example, a saved 0 with a previous 1.5 gives 1.5, while a saved 2 gives 2.
                    a.speed = Mathf.Approximately(snap.speed, 0f) ? prevSpeed : snap.speed;
                    // The saved update mode is kept after the restore.
                    a.updateMode = snap.updateMode;
                }
            }

            /// <summary>
            /// Reading layerCount serves as a probe: if it throws, the Animator is treated as not
            /// initialized.
            /// </summary>
            private static bool IsAnimatorInitializedSafe(Animator a)
            {
                try
                {
                    var _ = a.layerCount;
                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// Each wrapper swallows exceptions and returns false, 0 or a default
            /// AnimatorStateInfo, so one failing layer does not stop the capture or the restore.
            /// </summary>
            private static void SafeSetLayerWeight(Animator a, int layer, float weight) { try { a.SetLayerWeight(layer, weight); } catch { } }
            private static bool SafeIsInTransition(Animator a, int layer) { try { return a.IsInTransition(layer); } catch { return false; } }
            private static float SafeGetLayerWeight(Animator a, int layer) { try { return a.GetLayerWeight(layer); } catch { return 0f; } }
            private static AnimatorStateInfo SafeGetCurrentInfo(Animator a, int layer) { try { return a.GetCurrentAnimatorStateInfo(layer); } catch { return default; } }
            private static AnimatorStateInfo SafeGetNextInfo(Animator a, int layer) { try { return a.GetNextAnimatorStateInfo(layer); } catch { return default; } }
            private static bool SafeHasState(Animator a, int layer, int fullPathHash) { try { return a.HasState(layer, fullPathHash); } catch { return false; } }
            private static void SafePlay(Animator a, int fullPathHash, int layer, float normalizedTime) { try { a.Play(fullPathHash, layer, normalizedTime); } catch { } }
            private static void SafeRebind(Animator a) { try { a.Rebind(); } catch { } }
            private static void SafeUpdate(Animator a, float dt) { try { a.Update(dt); } catch { } }

            /// <summary>
            /// NaN and infinity become 0. Negative times wrap, so -0.25 becomes 0.75; other times
            /// are kept.
            /// </summary>
            private static float NormalizeWrap(float normalized)
            {
                if (float.IsNaN(normalized) || float.IsInfinity(normalized)) return 0f;
                if (normalized >= 0f) return normalized;
                float f = normalized - Mathf.Floor(normalized);
                return f < 0f ? f + 1f : f;
            }
        }

        /// <summary>
        /// NextFrame is the default case in Enqueue, so any value other than EndOfFrame or Frames
        /// takes that path.
        /// </summary>
        public enum RestoreDelay { NextFrame, EndOfFrame, Frames }

        /// <summary>
        /// Its queues are static and shared by every AnimatorStateHook; actions run later on the
        /// Runner, never inline when they are enqueued.
        /// </summary>
        private static class AnimatorRestoreQueue
        {
            private static readonly Queue<Action> _nextFrame = new Queue<Action>();
            private static readonly Queue<Action> _endOfFrame = new Queue<Action>();
            private static readonly List<Action> _buffer = new List<Action>(64);

            private static Runner _runner;

            /// <summary>
            /// Clears the runner reference and the queues at subsystem registration, so statics
            /// left from an earlier play session without a domain reload do not carry over.
            /// </summary>
            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
            private static void ResetStatics()
            {
                _runner = null;
                _nextFrame.Clear();
                _endOfFrame.Clear();
                _buffer.Clear();
            }

            public static void Enqueue(Action a, RestoreDelay d, int frames)
            {
                if (a == null) return;
                EnsureRunner();

                switch (d)
                {
                    case RestoreDelay.EndOfFrame:
                        _endOfFrame.Enqueue(a);
                        _runner.RequestEndOfFrame();
                        break;
                    case RestoreDelay.Frames:
                        _runner.StartDelayedFrames(a, Mathf.Max(1, frames));
                        break;
                    default:
                        // Drained at the Runner's next Update, which can still fall in the current
                        // frame if that Update has not run yet.
                        _nextFrame.Enqueue(a);
                        break;
                }
            }

            /// <summary>
            /// Reuses a Runner already in the loaded scenes if one is found. Otherwise it creates a
            /// hidden object kept across scene loads to host one.
            /// </summary>
            private static void EnsureRunner()
            {
                if (_runner) return;

                _runner = UnityEngine.Object.FindFirstObjectByType<Runner>();
                if (_runner) return;

                var go = new GameObject("[AutoSave] Animator Restore Queue");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }

            /// <summary>
            /// Moves every queued action into _buffer first, so actions enqueued while draining
            /// wait for the next drain. Each action runs in its own try block, so one failure does
            /// not stop the rest.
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
                    catch (Exception e)
                    {
                        // If logging through ASLog itself throws, the original exception goes to
                        // Debug.LogException instead.
                        try
                        {
                            VallaNo.Runtime.ASLog.Warn($"[AnimatorRestoreQueue] Action failed: {e.Message}", null);
                        }
                        catch
                        {
                            Debug.LogException(e);
                        }
                    }
                }
            }

            [DisallowMultipleComponent]
            private sealed class Runner : MonoBehaviour
            {
                private bool _endOfFrameRunning;

                private void Update()
                {
                    AnimatorRestoreQueue.Drain(_nextFrame);
                }

                /// <summary>
                /// Returns early while a drain is already waiting, so actions enqueued before that
                /// wait ends share one drain.
                /// </summary>
                public void RequestEndOfFrame()
                {
                    if (_endOfFrameRunning) return;
                    if (AnimatorRestoreQueue._endOfFrame.Count == 0) return;

                    StartCoroutine(DrainEndOfFrame());
                }

                public void StartDelayedFrames(Action a, int frames)
                {
                    StartCoroutine(DelayFrames(a, frames));
                }

                /// <summary>
                /// Each yield null waits one frame; with frames = 2, the action runs two frames
                /// after the call.
                /// </summary>
                private IEnumerator DelayFrames(Action a, int frames)
                {
                    for (int i = 0; i < frames; i++) yield return null;
                    if (a != null)
                    {
                        try { a(); }
                        catch (Exception e)
                        {
                            try { VallaNo.Runtime.ASLog.Warn($"[AnimatorRestoreQueue] Action failed: {e.Message}", null); }
                            catch { Debug.LogException(e); }
                        }
                    }
                }

                /// <summary>
                /// The flag is set before the first yield, so a RequestEndOfFrame made during the
                /// wait returns early.
                /// </summary>
                private IEnumerator DrainEndOfFrame()
                {
                    _endOfFrameRunning = true;
                    yield return new WaitForEndOfFrame();
                    AnimatorRestoreQueue.Drain(AnimatorRestoreQueue._endOfFrame);
                    _endOfFrameRunning = false;
                }
            }
        }
    }
}

/*
 * Queues objects to destroy and GameObjects to deactivate, then applies them together one frame
 * after the first request, using a coroutine on a hidden, scene-persistent runner. Each enqueue
 * schedules a flush unless one is already pending on a live runner. Flush clears that flag and
 * empties both queues, deactivating first and destroying second. FlushNow applies everything
 * queued so far immediately.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Batches destroy / deactivate from save-load flows to a later frame.
    /// </summary>
    public static class AutoSaveDeferredLifecycle
    {
        private sealed class Runner : MonoBehaviour
        {
            public IEnumerator FlushNextFrame()
            {
                // Yielding null resumes on the next frame, so all requests made during this frame
                // are handled in one pass.
                yield return null;
                Flush();
            }
        }

        private static Runner s_Runner;
        private static bool s_Scheduled;
        private static readonly Queue<Object> s_Destroy = new Queue<Object>(64);
        private static readonly Queue<GameObject> s_Deactivate = new Queue<GameObject>(64);

        public static void DeferDestroy(Object obj)
        {
            // Unity's overloaded bool check rejects both null and already-destroyed objects.
            if (!obj)
                return;
            s_Destroy.Enqueue(obj);
            EnsureScheduled();
        }

        public static void DeferDeactivate(GameObject go)
        {
            if (!go)
                return;
            s_Deactivate.Enqueue(go);
            EnsureScheduled();
        }

        public static void FlushNow()
        {
            Flush();
        }

        private static void EnsureScheduled()
        {
            // A runner destroyed with a flush pending took its coroutine with it, so a new one is
            // scheduled.
            if (s_Scheduled && s_Runner)
                return;
            s_Scheduled = true;
            EnsureRunner();
            s_Runner.StartCoroutine(s_Runner.FlushNextFrame());
        }

        private static void EnsureRunner()
        {
            if (s_Runner)
                return;
            // A holder found by name is reused instead of creating a duplicate, for example when
            // the static field has been reset but the object still exists.
            var holder = GameObject.Find("[AutoSaveDeferredLifecycle]");
            if (!holder)
                holder = new GameObject("[AutoSaveDeferredLifecycle]");
            Object.DontDestroyOnLoad(holder);
            // HideAndDontSave keeps the holder out of the hierarchy and out of saved scenes.
            holder.hideFlags = HideFlags.HideAndDontSave;
            s_Runner = holder.GetComponent<Runner>();
            if (!s_Runner)
                s_Runner = holder.AddComponent<Runner>();
        }

        private static void Flush()
        {
            // The flag is cleared before draining, so anything queued during the flush schedules a
            // new pass.
            s_Scheduled = false;
            // Deactivation runs before destruction, so an object in both queues is disabled before
            // it is destroyed. Items destroyed since queueing are skipped.
            while (s_Deactivate.Count > 0)
            {
                var go = s_Deactivate.Dequeue();
                if (go)
                    go.SetActive(false);
            }

            while (s_Destroy.Count > 0)
            {
                var o = s_Destroy.Dequeue();
                if (o)
                    Object.Destroy(o);
            }
        }
    }
}

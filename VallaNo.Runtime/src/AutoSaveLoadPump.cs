/*
 * Runs a callback once, at the end of the frame after the request, using a coroutine on a lazily
 * created, scene-persistent GameObject.
 */
using System;
using System.Collections;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Runs actions at the end of the next frame on a normal <see cref="MonoBehaviour"/> coroutine.
    /// </summary>
    internal sealed class AutoSaveLoadPump : MonoBehaviour
    {
        private static AutoSaveLoadPump _inst;

        private static AutoSaveLoadPump Ensure()
        {
            // The Unity null check fails for a destroyed pump, so a new one is created.
            if (_inst)
                return _inst;

            var go = new GameObject("~AutoSaveLoadPump")
            {
                hideFlags = HideFlags.DontSave,
            };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<AutoSaveLoadPump>();
            return _inst;
        }

        public static void RunNextFrameEoF(Action action)
        {
            var pump = Ensure();
            pump.StartCoroutine(CoRunNextFrameEoF(action));
        }

        private static IEnumerator CoRunNextFrameEoF(Action a)
        {
            // Skipping a frame before WaitForEndOfFrame makes the action run at the end of the
            // next frame, not the current one. A null action is ignored.
            yield return null;
            yield return new WaitForEndOfFrame();
            a?.Invoke();
        }
    }
}

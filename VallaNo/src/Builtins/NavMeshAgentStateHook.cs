/*
 * Saves a navigation agent's world position as JSON and, on load, moves the agent back there
 * through a deferred callback handed to AutoSaveRestoreScheduler with the configured timing. The
 * callback snaps the saved point onto the navigation mesh and turns the agent off while the
 * transform is moved. It can then rewrite a GameKit3D ChomperBehavior's original position through
 * reflection. Finally it warps the agent, retrying one frame at a time until the agent is on the
 * mesh or the retries run out. Nearly every engine call is wrapped so that a failure is swallowed
 * instead of interrupting the restore.
 */
using VallaNo.Runtime;
using UnityEngine;
using UnityEngine.AI;

namespace VallaNo.Builtins
{
    /// <summary>
    /// An empty menu path keeps the hook out of the Add Component menu.
    /// </summary>
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NavMeshAgent))]
    public sealed class NavMeshAgentStateHook : MonoBehaviour, IAutoSaveHook
    {
        /// <summary>
        /// Agent to save and restore; when it is unset, OnSave and OnLoad fall back to the context
        /// component if that is a NavMeshAgent.
        /// </summary>
        [SerializeField] private NavMeshAgent target;
        [Header("Placement")]
        [Min(0f)]
        [SerializeField] private float sampleRadius = 2f; // 0 disables sampling

        [Header("Restore Timing")]
        [SerializeField] private RestoreDelay delay = RestoreDelay.EndOfFrame;
        [SerializeField, Min(1)] private int delayFrames = 1;

        [Header("Warp Sync")]
        [SerializeField] private bool warpOnLoad = true;
        /// <summary>
        /// Number of extra single-frame warp attempts after the first one, so 60 gives up to 61
        /// attempts in total.
        /// </summary>
        [SerializeField, Min(0)] private int retryWarpFrames = 60;

        [Header("GameKit3D (Chomper)")]
        [Tooltip("If ON: sets ChomperBehavior.originalPosition = restored position, so Return state won't run back to spawn.")]
        [SerializeField] private bool syncChomperBaseToLoadedPosition = true;

        public enum RestoreDelay { NextFrame, EndOfFrame, Frames }

        /// <summary>
        /// Only the position is stored, so path, destination and velocity are not carried across a
        /// save.
        /// </summary>
        [System.Serializable]
        private sealed class Snapshot
        {
            public Vector3 position;
        }

        private void Reset()
        {
            if (!target) target = GetComponent<NavMeshAgent>();
        }

        /// <summary>
        /// Keeps target filled and the numeric fields within their minimums whenever the component
        /// is edited.
        /// </summary>
        private void OnValidate()
        {
            if (!target) target = GetComponent<NavMeshAgent>();
            if (delayFrames < 1) delayFrames = 1;
            if (sampleRadius < 0f) sampleRadius = 0f;
            if (retryWarpFrames < 0) retryWarpFrames = 0;
        }

        public string OnSave(Component ctx)
        {
            var a = target ? target : ctx as NavMeshAgent;
            // The literal "null" marks a missing agent; OnLoad recognises it and skips the
            // restore.
            if (!a) return "null";

            var s = new Snapshot { position = a.transform.position };
            return JsonUtility.ToJson(s);
        }

        public void OnLoad(Component ctx, string json)
        {
            var a = target ? target : ctx as NavMeshAgent;
            if (!a) return;
            if (string.IsNullOrEmpty(json) || json == "null") return;

            Snapshot s;
            // Malformed JSON ends the load quietly instead of throwing into the caller.
            try { s = JsonUtility.FromJson<Snapshot>(json); }
            catch { return; }
            if (s == null) return;

            // Maps the hook's own enum onto the scheduler's; any value other than EndOfFrame or
            // Frames becomes NextFrame.
            var timing = delay == RestoreDelay.EndOfFrame ? AutoSaveRestoreDelay.EndOfFrame :
                         delay == RestoreDelay.Frames ? AutoSaveRestoreDelay.Frames :
                         AutoSaveRestoreDelay.NextFrame;

            AutoSaveRestoreScheduler.Enqueue(() =>
            {
                // The agent may have been destroyed between enqueueing and running, and Unity's
                // bool check catches that.
                if (!a) return;

                var targetPos = SnapToNavMesh(a, s.position);

                // Read before disabling so the agent returns to its prior enabled state; if the
                // read throws, true is assumed and the agent ends up enabled.
                bool wasEnabled = SafeGet(() => a.enabled, true);

                // Teleport clean (disable agent while we set transform)
                SafeSetEnabled(a, false);
                a.transform.position = targetPos;

                // Re-enable
                SafeSetEnabled(a, wasEnabled);

                // GAMEKIT3D: keep idle state/return bases in sync with loaded position
                if (syncChomperBaseToLoadedPosition)
                    TrySetGamekitChomperOriginalPosition(a.transform, targetPos);

                // Warping after re-enabling brings the agent's internal position in line with the
                // moved transform, and it only happens once CanWarp passes.
                if (warpOnLoad)
                    TryWarpWithRetry(a, targetPos, retryWarpFrames);
            },
            timing,
            delayFrames);
        }

        private Vector3 SnapToNavMesh(NavMeshAgent a, Vector3 pos)
        {
            // A radius of 0 skips sampling and uses the saved point as it is; with the default of
            // 2, the nearest mesh point within 2 units is used.
            if (sampleRadius <= 0f) return pos;
            try
            {
                // -1 selects all areas, and it is also the value used when reading the mask
                // throws.
                int areaMask = -1;
                try { areaMask = a.areaMask; } catch { areaMask = -1; }

                if (NavMesh.SamplePosition(pos, out var hit, sampleRadius, areaMask))
                    return hit.position;

                // Fallback to any walkable if mask fails
                if (areaMask != -1 && NavMesh.SamplePosition(pos, out hit, sampleRadius, -1))
                    return hit.position;
            }
            catch { /* ignore */ }

            // Reached when nothing lies within the radius or sampling threw, which leaves the raw
            // saved position.
            return pos;
        }

        private void TryWarpWithRetry(NavMeshAgent a, Vector3 pos, int retriesLeft)
        {
            if (!a) return;

            if (CanWarp(a))
            {
                try
                {
                    a.Warp(pos);
                    a.nextPosition = pos; // prevents early internal correction pulls
                }
                catch { /* ignore */ }
                return;
            }

            // Each retry re-enters with one fewer left, so starting at 60 gives attempts at 60
            // down to 0 before it gives up.
            if (retriesLeft <= 0) return;

            // retry next frame
            AutoSaveRestoreScheduler.Enqueue(() =>
            {
                TryWarpWithRetry(a, pos, retriesLeft - 1);
            }, AutoSaveRestoreDelay.NextFrame, 1);
        }

        /// <summary>
        /// Warp needs an enabled agent on an active object that already sits on the mesh; any
        /// exception counts as not ready.
        /// </summary>
        private static bool CanWarp(NavMeshAgent a)
        {
            try
            {
                return a != null
                       && a.enabled
                       && a.gameObject.activeInHierarchy
                       && a.isOnNavMesh;
            }
            catch { return false; }
        }

        private static void SafeSetEnabled(NavMeshAgent a, bool v)
        {
            try { if (a) a.enabled = v; } catch { /* ignore */ }
        }

        /// <summary>
        /// Returns fallback when the delegate is null or throws.
        /// </summary>
        private static T SafeGet<T>(System.Func<T> f, T fallback)
        {
            try { return f != null ? f() : fallback; }
            catch { return fallback; }
        }

        // ---------------------------
        // GameKit3D soft-coupling
        // ---------------------------

        private static void TrySetGamekitChomperOriginalPosition(Transform anyChild, Vector3 basePos)
        {
            // Searches the agent's parents first, then its children, for a component of the
            // reflected type; if the type is not loaded or no component is found, nothing changes.
            try
            {
                // Find Gamekit3D.ChomperBehavior without hard referencing it (no compile dependency)
                var chomperType = FindTypeInDomain("Gamekit3D.ChomperBehavior");
                if (chomperType == null) return;

                var chomper = (anyChild != null ? anyChild.GetComponentInParent(chomperType) : null)
                              ?? (anyChild != null ? anyChild.GetComponentInChildren(chomperType) : null);

                if (!chomper) return;

                // 1) Prefer writing the auto-property backing field (private <originalPosition>k__BackingField)
                var backing = chomperType.GetField("<originalPosition>k__BackingField",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                // The Vector3 check skips a member of another type, and returning after a
                // successful write keeps the property path from running as well.
                if (backing != null && backing.FieldType == typeof(Vector3))
                {
                    backing.SetValue(chomper, basePos);
                    return;
                }

                // 2) Fallback: public/internal property named originalPosition (if it exists and has a setter)
                var prop = chomperType.GetProperty("originalPosition",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                if (prop != null && prop.PropertyType == typeof(Vector3) && prop.CanWrite)
                {
                    prop.SetValue(chomper, basePos, null);
                    return;
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Scans loaded assemblies in the order GetAssemblies gives them and returns the first
        /// match, or null; GetType with false returns null instead of throwing when the name is
        /// absent.
        /// </summary>
        private static System.Type FindTypeInDomain(string fullName)
        {
            try
            {
                var asms = System.AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    var asm = asms[i];
                    var t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
            }
            catch { /* ignore */ }
            return null;
        }
    }
}

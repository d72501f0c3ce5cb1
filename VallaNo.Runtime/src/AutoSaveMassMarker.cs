using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Auto-Save Mass Marker (prefix __isDestroyed)
    /// - Walks every component known to the Auto-Save Manager
    /// - Registers each component and enables its __isDestroyed flag
    /// - Transform: saves localPosition / localRotation / localScale
    /// - MeshFilter: saves mesh; Renderer: saves material
    /// </summary>
    [AddComponentMenu("Auto-Save/Tools/Mass Marker (Transform / Mesh / Material + __isDestroyed)")]
    public class AutoSaveMassMarker : MonoBehaviour
    {
        [Header("Auto-run")]
        [Tooltip("Run automatically on the first frame after all Start() calls")]
        public bool runAutomatically = true;

        [Tooltip("Leave blank → first AutoSaveManager found at runtime")]
        public AutoSaveComponents autoSaveManager;

        void Start()
        {
            if (runAutomatically)
                StartCoroutine(RunAfterFrame());
        }

        /// <summary>
        /// Runs one frame late so that managers created in other Awake/Start calls exist before the
        /// lookup.
        /// </summary>
        System.Collections.IEnumerator RunAfterFrame()
        {
            // Wait until all user Awake/Start calls are finished
            yield return null;

            // If the manager reference is missing, wait a few more frames
            for (int i = 0; i <= 5; ++i)
            {
                // An inspector reference wins; otherwise any AutoSaveComponents in the scene is
                // used, with no guarantee of which one if there are several.
                var mgr = autoSaveManager != null ? autoSaveManager : FindAnyObjectByType<AutoSaveComponents>();
                // Stops after the first successful apply, so marking happens at most once per run.
                if (mgr != null) { Apply(mgr); yield break; }
                yield return null;
            }

            // Reached after six failed lookups, one per frame.
            ASLog.Warn("[AutoSaveMassMarker] No AutoSaveManager found after waiting.");
        }

        [ContextMenu("Apply Now")]
        public void ApplyNow()
        {
            var mgr = autoSaveManager != null ? autoSaveManager : FindAnyObjectByType<AutoSaveComponents>();
            if (mgr == null) { ASLog.Warn("[AutoSaveMassMarker] No AutoSaveManager found in the scene."); return; }
            Apply(mgr);
        }

        void Apply(AutoSaveComponents mgr)
        {
            // Counts every non-null component, including those that match none of the type cases
            // below.
            int touched = 0;
            foreach (var c in mgr.componentList)
            {
                if (c == null) continue;

                // Always add + destroy flag
                mgr.RegisterComponent(c);
                mgr.SetPropertySaved(c, "__isDestroyed", true);

                // Each component matches at most one case; a component that is none of these types
                // gets only the __isDestroyed flag.
                switch (c)
                {
                    case Transform:
                        mgr.SetPropertySaved(c, "localPosition", true);
                        mgr.SetPropertySaved(c, "localRotation", true);
                        mgr.SetPropertySaved(c, "localScale", true);
                        break;
                    case MeshFilter:
                        mgr.SetPropertySaved(c, "mesh", true);
                        break;
                    case Renderer:
                        mgr.SetPropertySaved(c, "material", true);
                        break;
                }
                touched++;
            }
            // The marks are not persisted until the manager's profile is saved.
            ASLog.Log($"[AutoSaveMassMarker] Marked {touched} components. " +
                       "Press **Save** on the Auto-Save Manager to persist the profile.");
        }
    }
}

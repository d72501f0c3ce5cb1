using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Saves and loads every save unit of its scene: each live AutoSaveComponents, each
    /// ScriptableObjectManager and each RuntimeScriptableHandle, run as one queue. Scene managers
    /// run in the Normal phase, the scriptable units in the Finalize phase after them.
    /// </summary>
    public class AutoSaveManager : MonoBehaviour
    {
        public UnityEvent OnSaveAllCompleted = new UnityEvent();

        private readonly List<AutoSaveComponents> _managers = new List<AutoSaveComponents>();

        /// <summary>
        /// Set by the start load. A save-all before it (the active scene changes while a new scene
        /// is built, before its Start) would write the scene's unloaded state over its save, so it
        /// is skipped.
        /// </summary>
        private bool _started;

        /// <summary>
        /// A scene with a manager starts from the selected profile; a profile without saved data
        /// leaves the scene as it is.
        /// </summary>
        private void Start()
        {
            _started = true;
            LoadAll();
        }

        /// <summary>Saves one unit per frame.</summary>
        public void SaveAll()
        {
            if (!_started) return;
            StartCoroutine(SaveAllRoutine());
        }

        /// <summary>Saves every unit in the same frame.</summary>
        public void SaveAllImmediate()
        {
            if (!_started) return;
            var progress = new SaveProgress();
            foreach (var item in BuildQueue()) SaveUnit(item, progress);
            Complete(progress);
        }

        public void LoadAll()
        {
            foreach (var item in BuildQueue())
            {
                switch (item.type)
                {
                    case AutoSaveUnitType.Manager: item.manager.Load(); break;
                    case AutoSaveUnitType.ScriptableObjectManager: item.soManager.LoadAll(); break;
                    case AutoSaveUnitType.RuntimeScriptableHandle: item.runtimeHandle.Load(); break;
                }
            }
        }

        private IEnumerator SaveAllRoutine()
        {
            var progress = new SaveProgress();
            foreach (var item in BuildQueue())
            {
                SaveUnit(item, progress);
                yield return null;
            }
            Complete(progress);
        }

        /// <summary>Every unit of the scene, ordered by phase.</summary>
        private List<AutoSaveQueueItem> BuildQueue()
        {
            var queue = new List<AutoSaveQueueItem>();
            AutoSaveComponents.CopyLiveManagers(_managers);
            foreach (var m in _managers)
                if (m.gameObject.scene == gameObject.scene)
                    queue.Add(new AutoSaveQueueItem { type = AutoSaveUnitType.Manager, phase = AutoSaveUnitPhase.Normal, manager = m });
            foreach (var so in FindObjectsByType<ScriptableObjectManager>(FindObjectsSortMode.None))
                if (so.gameObject.scene == gameObject.scene)
                    queue.Add(new AutoSaveQueueItem { type = AutoSaveUnitType.ScriptableObjectManager, phase = AutoSaveUnitPhase.Finalize, soManager = so });
            foreach (var h in FindObjectsByType<RuntimeScriptableHandle>(FindObjectsSortMode.None))
                if (h.gameObject.scene == gameObject.scene)
                    queue.Add(new AutoSaveQueueItem { type = AutoSaveUnitType.RuntimeScriptableHandle, phase = AutoSaveUnitPhase.Finalize, runtimeHandle = h });
            return queue;
        }

        /// <summary>
        /// A unit destroyed while a spread save-all waits for its frame is skipped.
        /// </summary>
        private static void SaveUnit(AutoSaveQueueItem item, SaveProgress progress)
        {
            switch (item.type)
            {
                case AutoSaveUnitType.Manager:
                    if (!item.manager) return;
                    item.manager.Save();
                    break;
                case AutoSaveUnitType.ScriptableObjectManager:
                    if (!item.soManager) return;
                    item.soManager.SaveAll();
                    break;
                case AutoSaveUnitType.RuntimeScriptableHandle:
                    if (!item.runtimeHandle) return;
                    item.runtimeHandle.Save();
                    break;
            }
            progress.saved++;
        }

        private void Complete(SaveProgress progress)
        {
            ASLog.Log($"[AutoSaveManager] Saved {progress.saved} unit(s).");
            OnSaveAllCompleted.Invoke();
        }
    }
}

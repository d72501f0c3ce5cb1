/*
 * Enables a restart button only when a real profile is selected and a loadable last scene can be
 * found for it. On click it hands that scene to AutoSaveLoadBridge and loads the loading scene,
 * whose LoadingSceneReloader consumes the target and loads it. OnEnable and each click optionally
 * pump the cloud queue first, so scene resolution runs after that pass. Scene resolution tries the
 * core save container first, then the profile index entry.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static RamVault;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Reloads the last played scene for the active profile.
    /// Cloud settings stay in ONE place: AutoSave/AutoSaveConfig.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RestartButtonHandler : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private Button restartButton;

        [Header("Rules")]
        [SerializeField] private string skipProfileKey = "Default";

        [Header("Loading Scene")]
        [SerializeField] private string loadingSceneName = "_isLoading";

        [Header("Cloud (on-demand pump)")]
        [SerializeField] private bool pumpCloudQueue = true;
        [SerializeField] private int pumpMaxOps = 2;
        [SerializeField] private int pumpMaxMilliseconds = 4;

        /// <summary>
        /// Set only for the duration of one click handler and cleared in finally, so it rejects
        /// just a click that re-enters while the handler is still running.
        /// </summary>
        private bool _busy;

        private void OnEnable()
        {
            if (restartButton) restartButton.onClick.AddListener(OnRestartClicked);

            CloudSyncQueue.Initialize();
            // The pump runs before RefreshInteractable, so the first interactable check happens
            // after any queued work processed here.
            PumpCloudOnce();

            RefreshInteractable();
        }

        private void OnDisable()
        {
            if (restartButton) restartButton.onClick.RemoveListener(OnRestartClicked);
        }

        private void RefreshInteractable()
        {
            if (!restartButton) return;

            var sel = ProfileStorage.Selected;
            // The skip key is compared case-insensitively, so with the default value a profile
            // keyed "default" also leaves the button disabled.
            bool ok =
                !string.IsNullOrEmpty(sel) &&
                !string.Equals(sel, skipProfileKey, System.StringComparison.OrdinalIgnoreCase) &&
                TryResolveLastScene(sel, out _);

            restartButton.interactable = ok;
        }

        private void OnRestartClicked()
        {
            if (_busy) return;
            _busy = true;

            try
            {
                PumpCloudOnce();

                var sel = ProfileStorage.Selected;

                // These checks repeat RefreshInteractable's because the selection can change after
                // the button state was last computed.
                if (string.IsNullOrEmpty(sel) || string.Equals(sel, skipProfileKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    ASLog.Warn("[Restart] Invalid or Default profile selected.");
                    return;
                }

                if (!TryResolveLastScene(sel, out var last))
                {
                    ASLog.Warn($"[Restart] No last scene found for profile '{sel}'.");
                    return;
                }

                // The target is stored before any scene load, because the loading scene reads it
                // in its Start.
                AutoSaveLoadBridge.Set(last);

                // If there is no loading scene name, or that scene is not in Build Settings, the
                // target scene is loaded directly.
                if (!string.IsNullOrEmpty(loadingSceneName) && Application.CanStreamedLevelBeLoaded(loadingSceneName))
                    SceneManager.LoadScene(loadingSceneName);
                else
                    SceneManager.LoadScene(last);

                ASLog.Log($"[Restart] Reload requested via loading scene → '{last}'.");
            }
            finally
            {
                _busy = false;
            }
        }

        private bool TryResolveLastScene(string profileKey, out string sceneName)
        {
            sceneName = null;

            // Both sources must name a scene present in Build Settings. For example, if the save
            // container names a scene removed from the build, the index entry's lastSceneName is
            // tried next.
            if (CoreSaveSystem.TryGetLastSceneName(profileKey, out var last) &&
                Application.CanStreamedLevelBeLoaded(last))
            {
                sceneName = last;
                return true;
            }

            var entry = ProfileStorage.GetEntry(profileKey);
            if (entry != null && !string.IsNullOrEmpty(entry.lastSceneName) &&
                Application.CanStreamedLevelBeLoaded(entry.lastSceneName))
            {
                sceneName = entry.lastSceneName;
                return true;
            }

            return false;
        }

        private void PumpCloudOnce()
        {
            if (!pumpCloudQueue) return;

            var cfg = AutoSaveConfig.Instance;
            if (cfg == null) return;

            // Cloud is used if any of these three config flags is set; with none set, no pump
            // happens even when pumpCloudQueue is on.
            bool useCloud =
                cfg.alwaysWriteBoth ||
                cfg.saveTarget == SaveStorageTarget.SteamCloud ||
                cfg.enableCloudWithLocalFallback;

            if (useCloud)
                CloudSyncQueue.Pump(cfg, pumpMaxOps, pumpMaxMilliseconds);
        }
    }
}

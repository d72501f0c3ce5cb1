using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static RamVault;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Lets other code start a new game without holding a reference to a StartNewGame; every
    /// enabled instance receives the request.
    /// </summary>
    public static class NewGameEvents
    {
        public struct Request
        {
            public string desiredProfileName;
            public string starterSceneOverride;
        }

        public static event Action<Request> Requested;

        public static void Trigger(string desiredProfileName = null, string starterSceneOverride = null)
        {
            Requested?.Invoke(new Request
            {
                desiredProfileName = desiredProfileName,
                starterSceneOverride = starterSceneOverride
            });
        }
    }

    /// <summary>
    /// Creates a BRAND-NEW profile via ProfileStorage, sets it selected,
    /// writes a stub, rebuilds menus, then loads starter scene.
    ///
    /// Cloud (runner-free):
    /// - On-demand pump only (CloudSyncQueue.Pump) before scene load
    /// - Never schedules timed attempts
    /// - Persists the cloud queue before scene load
    ///
    /// - If profileNameInput is assigned, uses its text automatically on button click.
    /// - If no usable name is given, falls back to the name "Profile".
    /// - Subscribes to NewGameEvents so other tools (e.g., singleton scripts) can trigger NewGame()
    ///   without holding scene references.
    /// </summary>
    public sealed class StartNewGame : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private Button newGameButton;

        [SerializeField] private InputField profileNameInput; // <-- AUTO-GETS TEXT FROM INPUT FIELD

        [Header("Flow")]
        [SerializeField] private bool loadSceneAfterNewGame = true;
        [SerializeField] private string starterSceneName = "StarterScene";
        [SerializeField] private bool rebuildMenusBeforeLoad = true;
        [SerializeField] private bool disableButtonWhileWorking = true;

        [SerializeField] private bool writeInitialStubSave = true;

        [Header("Cloud (on-demand pump)")]
        [SerializeField] private bool pumpCloudQueue = true;
        [SerializeField] private int pumpMaxOps = 2;
        [SerializeField] private int pumpMaxMilliseconds = 4;

        /// <summary>
        /// Blocks re-entry, including through NewGameEvents raised while a request is being
        /// handled.
        /// </summary>
        private bool _busy;

        private void OnEnable()
        {
            if (newGameButton) newGameButton.onClick.AddListener(OnNewGameClicked);

            // Event-driven hook (used by other systems)
            NewGameEvents.Requested += OnNewGameRequested;

            // Ensure queue exists; optionally pump once to convert queued ops safely
            CloudSyncQueue.Initialize();
            PumpCloudOnce();
        }

        private void OnDisable()
        {
            if (newGameButton) newGameButton.onClick.RemoveListener(OnNewGameClicked);
            NewGameEvents.Requested -= OnNewGameRequested;
        }

        /// <summary>
        /// Public entrypoint:
        /// - If InputField assigned, automatically uses its text as the profile name.
        /// - Otherwise falls back to the default name.
        /// </summary>
        public void NewGame()
        {
            // Blank or unusable input text falls back to "Profile" further on.
            string desired = profileNameInput ? profileNameInput.text : null;
            NewGame(desiredProfileName: desired, sceneOverride: null);
        }

        /// <summary>
        /// Main runtime entrypoint.
        /// If desiredProfileName is null/empty/whitespace => "Profile" is used as the name.
        /// </summary>
        public void NewGame(string desiredProfileName, string sceneOverride = null)
        {
            if (_busy) return;
            _busy = true;

            if (disableButtonWhileWorking && newGameButton) newGameButton.interactable = false;

            try
            {
                PumpCloudOnce();

                // A blank override means the configured starter scene is used.
                var chosenScene = string.IsNullOrWhiteSpace(sceneOverride) ? starterSceneName : sceneOverride;
                if (string.IsNullOrWhiteSpace(chosenScene))
                {
                    ASLog.Warn("[NewGame] starterSceneName is empty (and no override provided).");
                    return;
                }
                if (!Application.CanStreamedLevelBeLoaded(chosenScene))
                {
                    ASLog.Warn($"[NewGame] Scene '{chosenScene}' is not in Build Settings.");
                    return;
                }

                // --- Name resolution/sanitization:
                // If desiredProfileName is empty => fall back to "Profile".
                string safeName = SanitizeProfileName(desiredProfileName);

                if (string.IsNullOrWhiteSpace(safeName))
                {
                    safeName = "Profile";
                }

                // Reconcile index first to avoid collisions/races with existing profiles
                ProfileStorage.ReconcileIndexWithStorage();

                // Create via single source of truth
                var key = ProfileStorage.CreateNewProfileWithName(safeName);
                if (string.IsNullOrWhiteSpace(key))
                {
                    ASLog.Warn("[NewGame] Failed to create/select new profile.");
                    return;
                }

                // Keep ManagerGuid in sync (if available)
                var managerGuid = ResolveManagerGuid();
                if (!string.IsNullOrEmpty(managerGuid))
                    ProfileStorage.SelectedManagerGuid = managerGuid;

                // Ensure index metadata is sane (displayName/createdUtc/lastScene)
                try
                {
                    var entry = ProfileStorage.GetEntry(key);
                    if (entry != null)
                    {
                        if (string.IsNullOrWhiteSpace(entry.displayName))
                            entry.displayName = key;

                        // Keeps an existing creation time and fills it only when unset; the last
                        // scene is always overwritten with the chosen scene.
                        if (entry.createdUtc == default)
                            entry.createdUtc = DateTime.UtcNow;

                        entry.lastSceneName = chosenScene;
                        entry.lastSaveUtc = DateTime.UtcNow;
                        entry.SyncToTicks();

                        ProfilePipeline.NotifyIndexChanged();
                    }
                }
                catch (Exception ex)
                {
                    ASLog.Warn($"[NewGame] Failed to update profile index metadata: {ex.Message}");
                }

                if (writeInitialStubSave)
                    WriteInitialStub(key, chosenScene);

                // Pump again so index/disk/cloud stay coherent before UI + scene load
                PumpCloudOnce();
                // The queue is written out before any scene load, so pending operations are not
                // lost if the menu objects are torn down.
                CloudSyncQueue.PersistNow();

                // Rebuilds run before LoadScene, while the menu lists still exist.
                if (rebuildMenusBeforeLoad)
                    RebuildAllProfileMenus();

                if (loadSceneAfterNewGame)
                {
                    SceneManager.LoadScene(chosenScene);
                    ASLog.Log($"[NewGame] Created '{key}' via ProfileStorage -> loading '{chosenScene}'.");
                }
                else
                {
                    ASLog.Log($"[NewGame] Created '{key}' via ProfileStorage (scene load skipped).");
                }
            }
            finally
            {
                // Runs on every early return, so the button is never left disabled.
                if (disableButtonWhileWorking && newGameButton) newGameButton.interactable = true;
                _busy = false;
            }
        }

        private void OnNewGameClicked()
        {
            // Button click uses profileNameInput path
            NewGame();
        }

        private void OnNewGameRequested(NewGameEvents.Request request)
        {
            NewGame(request.desiredProfileName, request.starterSceneOverride);
        }

        // ---------------------------
        // Cloud: on-demand pump ONLY
        // ---------------------------

        private void PumpCloudOnce()
        {
            if (!pumpCloudQueue) return;

            var cfg = AutoSaveConfig.Instance;
            if (!ShouldUseCloud(cfg)) return;

            // One-shot conversion: queue -> index -> disk/cloud
            CloudSyncQueue.Pump(cfg, pumpMaxOps, pumpMaxMilliseconds);
        }

        private static bool ShouldUseCloud(AutoSaveConfig cfg)
        {
            if (cfg == null) return false;
            return cfg.alwaysWriteBoth
                   || cfg.saveTarget == SaveStorageTarget.SteamCloud
                   || cfg.enableCloudWithLocalFallback;
        }

        // ---------------------------
        // Helpers
        // ---------------------------

        private static void WriteInitialStub(string profileKey, string starterScene)
        {
            try
            {
                var cfg = AutoSaveConfig.Instance;
                var save = new ProfileSave
                {
                    lastSceneName = starterScene ?? string.Empty
                };

                CoreSaveSystem.WriteContainer(profileKey, save, cfg);
            }
            catch (Exception ex)
            {
                ASLog.Warn($"[NewGame] Failed to write initial stub for '{profileKey}': {ex.Message}");
            }
        }

        /// <summary>
        /// Removes invalid path/file chars and common path separators.
        /// Returns null if nothing valid remains.
        /// </summary>
        private static string SanitizeProfileName(string raw)
        {
            // Example: "  My/Hero  Save " gives "MyHero Save"; null comes back when nothing usable
            // is left.
            if (string.IsNullOrWhiteSpace(raw)) return null;

            var s = raw.Trim();

            // Remove invalid filesystem characters
            var bad = System.IO.Path.GetInvalidFileNameChars();
            // Invalid filename characters depend on the platform, so the slash and backslash are
            // also removed explicitly below.
            s = new string(s.Where(c => !bad.Contains(c)).ToArray());

            // Block directory separators explicitly
            s = s.Replace("/", "").Replace("\\", "");

            // Collapse double spaces, trim again
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            s = s.Trim();

            // Optional safety: limit length (keeps UI/menus clean)
            const int MaxLen = 32;
            // Cut to 32 characters, then trimmed again so a cut that ends on a space leaves no
            // trailing space.
            if (s.Length > MaxLen) s = s.Substring(0, MaxLen).Trim();

            // Avoid reserved names like "." or ".."
            if (s == "." || s == "..") return null;

            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>
        /// Prefers the GUID of a loaded AutoSaveComponents, otherwise keeps the GUID already
        /// selected.
        /// </summary>
        private static string ResolveManagerGuid()
        {
            var mgr = FindAnyObjectByType<AutoSaveComponents>();
            if (mgr && !string.IsNullOrEmpty(mgr.ManagerGuid))
                return mgr.ManagerGuid;

            return ProfileStorage.SelectedManagerGuid;
        }

        private static void RebuildAllProfileMenus()
        {
            // Use FindObjectsInactive to include inactive objects.
            var lists = FindObjectsByType<ProfileListView>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            for (int i = 0; i < lists.Length; i++)
            {
                var view = lists[i];
                if (!view) continue;

                view.Rebuild();
            }
        }
    }
}

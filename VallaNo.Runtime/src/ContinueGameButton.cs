/*
 * Drives a Continue button that picks the profile to resume and loads that profile's last playable
 * scene. On enable and on each ProfilesChanged event, RefreshVisibility runs the same search a
 * click would, then hides the button or makes it non-interactable when nothing qualifies. The
 * search tries the last selected profile first and then a best-candidate pick, checking three
 * stored scene sources per profile. Scene names are normalized to build-loadable names, and
 * menu-like scenes or the current scene are rejected. When cloud saving is configured, the cloud
 * queue gets a small bounded pump before each check, and one extra refresh follows once Steam
 * becomes available or the timeout passes.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace VallaNo.Runtime
{
    public class ContinueGameButton : MonoBehaviour
    {
        [Header("Assign your Continue Button from the UI")]
        public Button continueButton;

        [Header("Visibility (optional)")]
        public RectTransform visibilityRoot;
        public bool hideIfUnavailable = true;

        [Header("Rules")]
        [SerializeField] private string skipProfileKey = "Default";

        [Header("Skip these scenes when deciding what to Continue into")]
        [SerializeField] private string[] ignoreScenes = { "MainMenu", "Main Menu", "Menu", "Settings", "Options" };

        [Header("Cloud (on-demand pump)")]
        [SerializeField] private bool pumpCloudQueue = true;
        /// <summary>
        /// These two limits cap the work done by each pump, so a call from OnEnable, a refresh or a
        /// click does only a bounded slice of the queue.
        /// </summary>
        [SerializeField] private int pumpMaxOps = 2;
        [SerializeField] private int pumpMaxMilliseconds = 4;

        [Tooltip("Wait this long for Steam init, then refresh availability once.")]
        [SerializeField] private float steamInitTimeoutSeconds = 3.0f;

        /// <summary>
        /// Blocks re-entry while a click is still awaiting a scene load, so double clicks start
        /// only one load.
        /// </summary>
        private bool _busy;
        private Coroutine _steamWait;

        private void OnEnable()
        {
            if (continueButton != null) continueButton.onClick.AddListener(OnContinueClicked);
            CloudSyncQueue.Initialize();
            PumpCloudOnce();
            RefreshVisibility();
            // RefreshVisibility may hide this object itself; the handler is then kept once for the
            // next enable, and no coroutine is started on the inactive object.
            ProfileStorage.ProfilesChanged -= RefreshVisibility;
            ProfileStorage.ProfilesChanged += RefreshVisibility;
            // The null check on _steamWait keeps a second wait coroutine from starting if one is
            // already running.
            if (isActiveAndEnabled && ShouldUseCloud(AutoSaveConfig.Instance) && _steamWait == null)
                _steamWait = StartCoroutine(RefreshWhenSteamReady());
        }

        private void OnDisable()
        {
            if (continueButton != null) continueButton.onClick.RemoveListener(OnContinueClicked);
            ProfileStorage.ProfilesChanged -= RefreshVisibility;
            if (_steamWait != null) { StopCoroutine(_steamWait); _steamWait = null; }
        }

        /// <summary>
        /// Uses unscaled time, so the wait still advances when timeScale is 0. It refreshes once
        /// either way, whether Steam came up or the timeout expired, and clears _steamWait so a
        /// later enable can start a new wait.
        /// </summary>
        private IEnumerator RefreshWhenSteamReady()
        {
            float t = 0f;
            while (t < steamInitTimeoutSeconds && !SteamCloudUtility.IsEnabled())
            { t += Time.unscaledDeltaTime; yield return null; }
            PumpCloudOnce();
            RefreshVisibility();
            _steamWait = null;
        }

        private async void OnContinueClicked()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                PumpCloudOnce();
                if (!TryFindLastPlayed(out var key, out var sceneFromSave))
                { ASLog.Warn("[Continue] No playable profile found."); return; }

                // The chosen profile is selected before loading, so the loaded scene sees it as
                // the current profile.
                ProfileStorage.SetSelected(key);
                if (string.IsNullOrEmpty(sceneFromSave)) return;

                // The Unity bool checks here and in the finally block skip a button that the
                // Single-mode scene load has already destroyed.
                if (continueButton) continueButton.interactable = false;
                try
                {
                    SM.LoadingView = null;
                    await SM.LoadSceneAsync(sceneFromSave, LoadSceneMode.Single);
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[Continue] SM.LoadSceneAsync failed, falling back to SceneManager. {ex.Message}");
                    // The fallback loads the scene synchronously through SceneManager, so a
                    // failure in the async path still takes the player to the scene.
                    SceneManager.LoadScene(sceneFromSave, LoadSceneMode.Single);
                }
                finally
                {
                    if (continueButton) continueButton.interactable = true;
                }
            }
            finally { _busy = false; }
        }

        private void RefreshVisibility()
        {
            PumpCloudOnce();
            bool hasContinue = TryFindLastPlayed(out _, out _);
            // Toggles visibilityRoot when it is set, otherwise the button's own object, and does
            // nothing if neither is assigned.
            var target = visibilityRoot ? visibilityRoot.gameObject : (continueButton ? continueButton.gameObject : null);
            if (!target) return;
            // When hiding is off, the button stays visible and only its interactable state follows
            // availability.
            if (hideIfUnavailable) target.SetActive(hasContinue);
            else if (continueButton) continueButton.interactable = hasContinue;
        }

        private void PumpCloudOnce()
        {
            if (!pumpCloudQueue) return;
            var cfg = AutoSaveConfig.Instance;
            if (!ShouldUseCloud(cfg)) return;
            CloudSyncQueue.Pump(cfg, pumpMaxOps, pumpMaxMilliseconds);
        }

        /// <summary>
        /// The cloud is used if any one of the three config flags asks for it; a missing config
        /// means local only.
        /// </summary>
        private static bool ShouldUseCloud(AutoSaveConfig cfg)
        {
            if (cfg == null) return false;
            return cfg.alwaysWriteBoth ||
                   cfg.saveTarget == SaveStorageTarget.SteamCloud ||
                   cfg.enableCloudWithLocalFallback;
        }

        private bool TryFindLastPlayed(out string key, out string normalizedPlayableScene)
        {
            key = null; normalizedPlayableScene = null;
            string selected = ProfileStorage.GetLastSelected();
            if (!IsSkippable(selected) && TryResolveLastPlayableScene(selected, out var sel))
            { key = selected; normalizedPlayableScene = sel; return true; }
            // The picker gets the same test as the first attempt, and its result is checked again
            // here, so a null or skipped key from the picker still ends in false.
            string picked = ProfileStorage.GetBestProfileForContinue(k =>
                !IsSkippable(k) && TryResolveLastPlayableScene(k, out _));
            if (!IsSkippable(picked) && TryResolveLastPlayableScene(picked, out var sc))
            { key = picked; normalizedPlayableScene = sc; return true; }
            return false;
        }

        private bool IsSkippable(string key)
        {
            if (string.IsNullOrEmpty(key)) return true;
            return string.Equals(key, skipProfileKey, System.StringComparison.OrdinalIgnoreCase);
        }

        private bool TryResolveLastPlayableScene(string key, out string normalizedScene)
        {
            normalizedScene = null;
            if (string.IsNullOrEmpty(key)) return false;

            // Sources are tried in order A, B, C. For example, if A is null, B is "Menu" (blocked)
            // and C is "Level3", the result is "Level3".
            string sceneA = CoreSaveSystem.TryGetLastSceneName(key, out var name) ? name : null;
            string sceneB = ProfileStorage.GetEntry(key)?.lastSceneName;
            string sceneC = SceneUtilityEx.PeekLastScene(key, fallbackToActiveScene: false);

            foreach (var sceneRaw in new[] { sceneA, sceneB, sceneC })
            {
                if (string.IsNullOrEmpty(sceneRaw)) continue;
                string normalized = NormalizeSceneName(sceneRaw);
                if (string.IsNullOrEmpty(normalized)) continue;
                if (IsBlockedScene(normalized)) continue;
                normalizedScene = normalized;
                return true;
            }
            return false;
        }

        private bool IsBlockedScene(string sceneNameOrPath)
        {
            if (string.IsNullOrEmpty(sceneNameOrPath)) return true;
            // Matching uses the base file name, so "Assets/Scenes/MainMenu.unity" is blocked by
            // the "MainMenu" entry.
            string baseName = Path.GetFileNameWithoutExtension(sceneNameOrPath);

            if (ignoreScenes != null)
                for (int i = 0; i < ignoreScenes.Length; i++)
                {
                    var n = ignoreScenes[i];
                    if (!string.IsNullOrWhiteSpace(n) && string.Equals(baseName, n, System.StringComparison.OrdinalIgnoreCase))
                        return true;
                }

            // The scene that is already active is also rejected, so Continue never reloads the
            // scene the button sits in.
            string active = SceneManager.GetActiveScene().name;
            if (!string.IsNullOrEmpty(active) && string.Equals(baseName, active, System.StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private static string NormalizeSceneName(string sceneFromSave)
        {
            if (string.IsNullOrEmpty(sceneFromSave)) { ASLog.Warn("[Continue] Saved scene name is empty."); return null; }
            string baseName = Path.GetFileNameWithoutExtension(sceneFromSave);
            // The base name is preferred. "Assets/Scenes/Level2.unity" becomes "Level2" if that
            // name can be loaded, and the raw path is tested only when the base name fails.
            bool baseOk = Application.CanStreamedLevelBeLoaded(baseName);
            bool rawOk = !baseOk && Application.CanStreamedLevelBeLoaded(sceneFromSave);
            if (!baseOk && !rawOk) { ASLog.Warn($"[Continue] Scene '{sceneFromSave}' is not in Build Settings."); return null; }
            return baseOk ? baseName : sceneFromSave;
        }
    }
}

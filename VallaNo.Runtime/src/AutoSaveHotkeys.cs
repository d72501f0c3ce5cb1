/*
 * Turns key presses into save and load requests at runtime. Each frame, Update checks a primary
 * key or, if enabled, Ctrl/Command plus a second key. Save goes straight to an AutoSaveManager
 * that is looked up lazily. Load either calls the manager's LoadAll or reloads a scene: the
 * profile's last scene when one resolves, otherwise the active scene. The target is recorded with
 * AutoSaveLoadBridge, then the loading scene is loaded if it is in the build, else the target
 * itself. The cloud sync queue gets one bounded pump on enable and before each save or load.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace VallaNo.Runtime
{
    [DisallowMultipleComponent]
    public sealed class AutoSaveHotkeys : MonoBehaviour
    {
        [Header("Enable")]
        [SerializeField] private bool enableHotkeys = true;

        /// <summary>
        /// Optional. When left empty, the first active AutoSaveManager found is cached here, on
        /// enable or on the first request that needs it.
        /// </summary>
        [Header("Target (for SAVE)")]
        [SerializeField] private AutoSaveManager manager;

        [Header("Primary Keys")]
        [SerializeField] private KeyCode saveKey = KeyCode.F5;
        [SerializeField] private KeyCode loadKey = KeyCode.F9;

        /// <summary>
        /// A combo fires only while Left/Right Control or Left/Right Command is held, so Cmd+S also
        /// saves on macOS.
        /// </summary>
        [Header("Optional Ctrl Combos")]
        [SerializeField] private bool   enableCtrlCombos = true;
        [SerializeField] private KeyCode ctrlSaveKey     = KeyCode.S; // Ctrl+S
        [SerializeField] private KeyCode ctrlLoadKey     = KeyCode.L; // Ctrl+L

        /// <summary>
        /// With scene reload on, which is the default, load never calls LoadAll.
        /// loadLastSceneFromProfile then decides whether a profile's recorded scene is used instead
        /// of the active one.
        /// </summary>
        [Header("Load Behavior")]
        [SerializeField] private bool loadViaSceneReload = true;
        [SerializeField] private bool loadLastSceneFromProfile = true;

        /// <summary>
        /// The comparison ignores case, so a selected profile "default" or "DEFAULT" is treated
        /// like no profile, and the active scene is reloaded.
        /// </summary>
        [Header("Profile Rules")]
        [SerializeField] private string skipProfileKey = "Default";

        /// <summary>
        /// Used only when the name is non-empty and can be loaded from the build. Otherwise the
        /// target scene is loaded directly.
        /// </summary>
        [Header("Loading Scene")]
        [SerializeField] private string loadingSceneName = "_isLoading";

        /// <summary>
        /// These two limits are passed unchanged to CloudSyncQueue.Pump on every pump.
        /// </summary>
        [Header("Cloud (on-demand pump)")]
        [SerializeField] private bool pumpCloudQueue = true;
        [SerializeField] private int pumpMaxOps = 2;
        [SerializeField] private int pumpMaxMilliseconds = 4;

        [Header("Guards")]
        [SerializeField] private bool ignoreWhenUIFocused = true;
        [SerializeField] private bool logActions = true;

        /// <summary>
        /// Guards the load block against re-entry while it runs. The finally clears it on every
        /// exit, including the early returns.
        /// </summary>
        private bool _busy;

        private void OnEnable()
        {
            // The manager is resolved early, so the first save usually finds it cached. The queue
            // is initialized before the first pump.
            ResolveManagerIfNeeded();
            CloudSyncQueue.Initialize();
            PumpCloudOnce();
        }

        private void Update()
        {
            if (!enableHotkeys) return;
            if (!Application.isPlaying) return; // editor edit mode safe
            // Blocks every hotkey, including plain F5/F9, while an IMGUI control or a
            // UGUI/TextMeshPro input field has keyboard focus, so typing into a field never saves
            // or loads.
            if (ignoreWhenUIFocused && IsTextInputFocused()) return;

            // ---- SAVE
            if (Pressed(saveKey, ctrlSaveKey))
            {
                // Looked up again on each request. Unity treats a manager destroyed by a scene
                // change as missing, so a fresh one is found.
                ResolveManagerIfNeeded();
                if (!manager)
                {
                    if (logActions) Debug.LogWarning("[AutoSaveHotkeys] Save requested but AutoSaveManager not found.");
                    return;
                }

                // Queued cloud work gets one pump before the new write. PumpCloudOnce does nothing
                // unless the config uses a cloud target.
                PumpCloudOnce(); // nice flush right before write

                if (logActions) Debug.Log("[AutoSaveHotkeys] Save requested.");
                manager.SaveAllImmediate();
            }

            // ---- LOAD
            if (Pressed(loadKey, ctrlLoadKey))
            {
                // If the save and load keys are both pressed in one frame, save has already run
                // above before this block starts.
                if (_busy) return;
                _busy = true;
                try
                {
                    PumpCloudOnce(); // helpful if user load right after save

                    // Direct path: calls LoadAll on the current manager and leaves the scene as it
                    // is.
                    if (!loadViaSceneReload)
                    {
                        ResolveManagerIfNeeded();
                        if (!manager)
                        {
                            if (logActions) Debug.LogWarning("[AutoSaveHotkeys] Load requested but AutoSaveManager not found.");
                            return;
                        }

                        if (logActions) Debug.Log("[AutoSaveHotkeys] Load requested (AutoSaveManager.LoadAll).");
                        manager.LoadAll();
                        return;
                    }

                    // Resolve which scene to reload
                    var profile = ProfileStorage.Selected;
                    // Example: a Selected value of null, "" or "DEFAULT" with skipProfileKey
                    // "Default" gives validProfile false.
                    bool validProfile = !string.IsNullOrEmpty(profile) && !string.Equals(profile, skipProfileKey, System.StringComparison.OrdinalIgnoreCase);
                    string targetScene = null;

                    if (validProfile && loadLastSceneFromProfile)
                    {
                        if (!TryResolveLastScene(profile, out var lastScene))
                        {
                            // fallback → reload current scene
                            targetScene = SceneManager.GetActiveScene().name;
                            if (logActions) Debug.LogWarning($"[AutoSaveHotkeys] No last scene for profile '{profile}'. Falling back to reload active scene '{targetScene}'.");
                        }
                        else
                        {
                            targetScene = lastScene;
                        }
                    }
                    else
                    {
                        targetScene = SceneManager.GetActiveScene().name;
                        // The warning is only for invalid profiles. A valid profile with
                        // loadLastSceneFromProfile off reloads the active scene silently.
                        if (logActions && !validProfile) Debug.LogWarning($"[AutoSaveHotkeys] No valid profile selected. Reloading active scene '{targetScene}'.");
                    }

                    // A last scene taken from the profile was already checked in
                    // TryResolveLastScene. This check mainly covers the active scene's name.
                    if (!Application.CanStreamedLevelBeLoaded(targetScene))
                    {
                        if (logActions) Debug.LogWarning($"[AutoSaveHotkeys] Target scene '{targetScene}' is not in Build Settings.");
                        return;
                    }

                    // Ephemeral load intent
                    AutoSaveLoadBridge.Set(targetScene);

                    // The target was stored with AutoSaveLoadBridge just above, before either
                    // LoadScene call. Single mode unloads every open scene, including this
                    // component's.
                    if (!string.IsNullOrEmpty(loadingSceneName) && Application.CanStreamedLevelBeLoaded(loadingSceneName))
                    {
                        if (logActions) Debug.Log($"[AutoSaveHotkeys] Reload requested via loading scene → '{targetScene}'.");
                        SceneManager.LoadScene(loadingSceneName, LoadSceneMode.Single);
                    }
                    else
                    {
                        if (logActions) Debug.Log($"[AutoSaveHotkeys] Reload requested (loading scene missing) → '{targetScene}'.");
                        SceneManager.LoadScene(targetScene, LoadSceneMode.Single);
                    }
                }
                finally { _busy = false; }
            }
        }

        /// <summary>
        /// True when the primary key went down this frame, or when the combo key went down while a
        /// Control or Command key is held. Example: with the defaults, F5 or Ctrl+S saves, and S
        /// alone does nothing.
        /// </summary>
        private bool Pressed(KeyCode primary, KeyCode ctrlComboKey)
        {
            if (Input.GetKeyDown(primary)) return true;
            if (enableCtrlCombos && IsCtrlPressed() && Input.GetKeyDown(ctrlComboKey)) return true;
            return false;
        }

        private void ResolveManagerIfNeeded()
        {
            // Unity's bool test also fails for a destroyed object, so a stale reference is
            // replaced.
            if (manager) return;
            // Returns null when no active instance exists, which leaves manager empty for the next
            // attempt.
            manager = FindAnyObjectByType<AutoSaveManager>();
        }

        /// <summary>
        /// Tries two sources in order and accepts a name only if it can be loaded from the build.
        /// CoreSaveSystem's record for the profile comes first, then the profile entry's
        /// lastSceneName. Returns false with sceneName null when neither gives a loadable name.
        /// </summary>
        private bool TryResolveLastScene(string profileKey, out string sceneName)
        {
            sceneName = null;

            // Preferred: CoreSaveSystem (writes meta under profile path)
            if (CoreSaveSystem.TryGetLastSceneName(profileKey, out var last) &&
                Application.CanStreamedLevelBeLoaded(last))
            {
                sceneName = last;
                return true;
            }

            // Graceful fallback: GlobalProfile/ProfileStorage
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
            // Pumps only when the config writes to the cloud in some way: both targets, the cloud
            // as save target, or the cloud with local fallback. A missing config instance skips
            // the pump.
            if (cfg.alwaysWriteBoth || cfg.saveTarget == SaveStorageTarget.SteamCloud || cfg.enableCloudWithLocalFallback)
            {
                CloudSyncQueue.Pump(cfg, pumpMaxOps, pumpMaxMilliseconds);
            }
        }

        private static bool IsCtrlPressed()
        {
            return Input.GetKey(KeyCode.LeftControl) ||
                   Input.GetKey(KeyCode.RightControl) ||
                   Input.GetKey(KeyCode.LeftCommand) ||
                   Input.GetKey(KeyCode.RightCommand);
        }

        /// <summary>
        /// GUIUtility.keyboardControl is nonzero while any IMGUI control holds keyboard focus.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            // IMGUI
            if (GUIUtility.keyboardControl != 0) return true;

            // UGUI
            var es = EventSystem.current;
            var go = es ? es.currentSelectedGameObject : null;
            if (!go) return false;

            if (go.GetComponent<InputField>() != null) return true;

            // TextMeshPro's input field is found by name through reflection, so this compiles
            // without a TextMeshPro reference. When the type isn't loaded, GetType returns null
            // and the check is skipped.
            var tmpInputType = System.Type.GetType("TMPro.TMP_InputField, Unity.TextMeshPro");
            if (tmpInputType != null && go.GetComponent(tmpInputType) != null) return true;

            return false;
        }
    }
}

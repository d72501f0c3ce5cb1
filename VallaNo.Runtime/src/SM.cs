/*
 * Loads scenes asynchronously after saving the current one, reporting progress through an optional
 * shared ISMLoadingView. LoadSceneAsync first asks an AutoSaveManager to save, either through
 * SaveAllImmediate found by reflection or, failing that, by saving each AutoSaveComponents object.
 * It then loads the scene with activation held back until progress reaches 0.9, activates it and
 * makes it the active scene. LoadScene starts the same task without awaiting it and shows no UI by
 * default.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VallaNo.Runtime
{
    /// <summary>Backwards-compatible single-view helper.</summary>
    public static class SM
    {
        public static ISMLoadingView LoadingView { get; set; }

        /// <summary>
        /// Compatibility console-style API.
        /// Internally runs LoadSceneAsync with optional UI control via SceneManager + ISMLoadingView.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single, bool showUi = false)
        {
            // Fire-and-forget: the returned task is discarded, so exceptions after the first await
            // are not observed by the caller.
            _ = LoadSceneAsync(sceneName, mode, showUi);
        }

        /// <summary>
        /// Loads a scene while automatically saving the currently active scene (if an AutoSaveManager exists).
        /// Also updates progress on any ISMLoadingView (UI optional).
        /// </summary>
        public static async Task LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single, bool showUi = true)
        {
            GameObject uiGO = null;
            // The view is static and shared by every call, so overlapping loads drive the same
            // view.
            ISMLoadingView view = showUi ? LoadingView : null;
            view?.Show();

            try
            {
                var orch = FindOrchestrator();
                if (orch != null)
                {
                    TrySaveActiveScene(orch);
                }
            }
            catch (SystemException ex)
            {
                Debug.LogWarning($"[SM] AutoSave pre-save failed: {ex.Message}");
            }

            var op = SceneManager.LoadSceneAsync(sceneName, mode);
            // Unity returns a null operation when the scene cannot be loaded, for example when it
            // is not in the build settings. The view is still completed and hidden so it does not
            // stay on screen.
            if (op == null)
            {
                Debug.LogError($"[SM] LoadSceneAsync returned null for '{sceneName}'. Is it in Build Settings?");
                if (view != null)
                {
                    view.SetProgress(1f);
                    view.Hide();
                }
                if (uiGO) UnityEngine.Object.Destroy(uiGO);
                return;
            }

            // With activation disabled, Unity holds the reported progress at 0.9, so the first
            // loop exits there. Each Task.Yield hands control back to the player loop between
            // progress updates.
            op.allowSceneActivation = false;
            while (op.progress < 0.9f)
            {
                view?.SetProgress(Mathf.Clamp01(op.progress));
                await Task.Yield();
            }

            op.allowSceneActivation = true;
            while (!op.isDone)
            {
                view?.SetProgress(Mathf.Clamp01(op.progress));
                await Task.Yield();
            }

            try
            {
                // An additively loaded scene does not become active by itself, so it is found by
                // name and made active; any failure here is ignored.
                var loaded = SceneManager.GetSceneByName(sceneName);
                if (loaded.IsValid() && loaded.isLoaded)
                    SceneManager.SetActiveScene(loaded);
            }
            catch { }

            if (view != null)
            {
                view.SetProgress(1f);
                view.Hide();
                await Task.Yield();
            }

            if (uiGO) UnityEngine.Object.Destroy(uiGO);
        }

        private static AutoSaveManager FindOrchestrator()
            => UnityEngine.Object.FindFirstObjectByType<AutoSaveManager>(FindObjectsInactive.Include);

        private static void TrySaveActiveScene(AutoSaveManager orch)
        {
            // The lookup includes non-public methods. When the method exists and runs without
            // throwing, the manual fallback is skipped.
            var m = orch.GetType().GetMethod("SaveAllImmediate",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null)
            {
                try { m.Invoke(orch, null); return; }
                catch (Exception ex) { Debug.LogWarning($"[SM] SaveAllImmediate failed: {ex.Message}"); }
            }

            // Manual fallback: find all AutoSaveComponents and tell each to save.
            ManualSaveAllManagers();
            void ManualSaveAllManagers()
            {
                // Inactive objects are included, and a component that fails is logged and skipped
                // without stopping the rest. The logged count covers only successful saves.
                var all = UnityEngine.Object.FindObjectsByType<AutoSaveComponents>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                int savedCount = 0;
                foreach (var mgr in all)
                {
                    if (!mgr) continue;
                    try { mgr.Save(); savedCount++; }
                    catch (Exception ex) { Debug.LogWarning($"[SM] Manual save failed for '{mgr.name}': {ex.Message}"); }
                }
                Debug.Log($"[SM] Manual SaveAll completed ({savedCount} manager(s)).");
            }
        }
    }
}

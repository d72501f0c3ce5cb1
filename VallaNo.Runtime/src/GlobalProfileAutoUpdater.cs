/*
 * After each AutoSaveManager save-all, this refreshes the selected profile's entry in the
 * GlobalProfile. When that entry uses screenshot mode, it also captures a 512-pixel-wide PNG to
 * the recorded path on the next frame.
 */
using UnityEngine;

namespace VallaNo.Runtime
{
    public sealed class GlobalProfileAutoUpdater : MonoBehaviour
    {
        [SerializeField] private AutoSaveManager orchestrator;
        [SerializeField] private GlobalProfile globalProfile;
        [SerializeField] private bool captureScreenshotOnSave = true;

        private void Reset()
        {
            if (!orchestrator) orchestrator = FindFirstObjectByType<AutoSaveManager>();
        }

        private void OnEnable()
        {
            // Reset only fills the field when the component is added or reset in the editor, so
            // the lookup is repeated here before subscribing; OnDisable removes the same listener.
            if (!orchestrator) orchestrator = FindFirstObjectByType<AutoSaveManager>();
            if (orchestrator) orchestrator.OnSaveAllCompleted.AddListener(OnAllSaved);
        }

        private void OnDisable()
        {
            if (orchestrator) orchestrator.OnSaveAllCompleted.RemoveListener(OnAllSaved);
        }

        private void OnAllSaved()
        {
            if (!globalProfile) return;

            var key = ProfileStorage.Selected;

            // 1) Update index (name/time)
            var sceneName = SceneUtilityEx.PeekLastScene(key, true);
            // Passing the flag lets UpdateAfterSave record screenshotPath, which the checks below
            // require before capturing.
            globalProfile.UpdateAfterSave(key: key, sceneNameOrPath: sceneName, alsoCaptureScreenshot: captureScreenshotOnSave);

            if (!captureScreenshotOnSave) return;

            // 2) Respect the profile's image mode
            var p = globalProfile.Find(key);
            if (p == null) return;
            if (p.imageMode != GlobalProfile.ImageMode.Screenshot) return;
            if (string.IsNullOrEmpty(p.screenshotPath)) return;

            // 3) Capture for THAT profile only
            StartCoroutine(ProfileScreenshotUtility.CaptureToFileNextFrame(p.screenshotPath, 512));
        }
    }
}

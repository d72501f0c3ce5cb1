using UnityEngine;
using UnityEngine.SceneManagement;
using static RamVault;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Tiny bridge so we can load a SIMPLE loading scene and then reload the player’s last scene.
    /// Use with SMSceneManagerLoading: target this loading scene (no fader, no progress).
    /// </summary>
    public class LoadingSceneReloader : MonoBehaviour
    {
        /// <summary>
        /// Consuming clears the pending target, so reloading this scene later without a new target
        /// falls back to build index 0.
        /// </summary>
        void Start()
        {
            // Read + clear the pending target
            string target = AutoSaveLoadBridge.Consume();
            if (string.IsNullOrEmpty(target))
            {
                // If nothing was pending (e.g., Restart not pressed this session),
                // just fall back to scene 0.
                Debug.LogError("[AutoSave] Loading Scene Error: No pending target scene. Fallback to scene 0.");
                SceneManager.LoadScene(0);
                return;
            }

            // Load the actual scene (non-additive)
            SceneManager.LoadScene(target, LoadSceneMode.Single);
        }
    }
}

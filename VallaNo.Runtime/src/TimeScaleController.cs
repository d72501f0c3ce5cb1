using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Single place to pause and resume; the first instance wins and later ones destroy their
    /// GameObject in Awake.
    /// </summary>
    public sealed class TimeScaleController : MonoBehaviour
    {
        public static TimeScaleController Instance { get; private set; }

        [Tooltip("The time scale the game should return to when resumed.")]
        [SerializeField, Range(0.1f, 5f)] private float normalTimeScale = 1f;

        private float _lastKnownTimeScale = 1f;

        public float NormalTimeScale
        {
            get => normalTimeScale;
            // Clamped to at least 0.1 so resuming can never leave the game frozen at 0.
            set => normalTimeScale = Mathf.Max(0.1f, value);
        }

        /// <summary>
        /// Industry standard Pause: Froze timeScale at 0 and caches the previous scale.
        /// </summary>
        public void Pause()
        {
            // Pausing while already at 0 does nothing, so the cached scale is not overwritten with
            // 0.
            if (Time.timeScale > 0)
            {
                _lastKnownTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                ASLog.Log($"[TimeScale] Game Paused. Previous Scale: {_lastKnownTimeScale}");
            }
        }

        /// <summary>
        /// Resumes the game.
        /// Sets back to normalTimeScale if it was paused at 0, 
        /// otherwise respects what was manually set.
        /// </summary>
        public void Resume()
        {
            if (Time.timeScale == 0f)
            {
                // If it was at 0, restore to the preferred normal scale
                float targetScale = NormalTimeScale;
                Time.timeScale = targetScale;
                _lastKnownTimeScale = targetScale;
                ASLog.Log($"[TimeScale] Game Resumed. New Scale: {Time.timeScale}");
            }
        }

        /// <summary>
        /// Sets a custom time scale.
        /// If 0 is passed, it triggers standard pause logic (caching current scale).
        /// </summary>
        public void SetTimeScale(float newScale)
        {
            // Negative values are treated as 0 and go through pause.
            newScale = Mathf.Max(0f, newScale);

            if (newScale > 0)
            {
                Time.timeScale = newScale;
                _lastKnownTimeScale = newScale;
                ASLog.Log($"[TimeScale] Set custom scale to: {newScale}");
            }
            else if (newScale == 0 && Time.timeScale > 0)
            {
                Pause();
            }
        }

        /// <summary>
        /// Toggles between 0 and normalTimeScale.
        /// Example for a [Pause]/[Resume] button.
        /// </summary>
        public void TogglePause()
        {
            if (Time.timeScale > 0) Pause();
            else Resume();
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Starting while frozen, for example after a scene reload during pause, resets to the
            // normal scale.
            if (Time.timeScale == 0f)
                Time.timeScale = NormalTimeScale;

            _lastKnownTimeScale = Time.timeScale;
        }

        private void OnDisable()
        {
            // Leaving the controller disabled never keeps the game paused or sped up. A duplicate
            // that Awake destroys leaves the scale alone.
            if (Instance != this) return;
            if (Time.timeScale != NormalTimeScale)
                Time.timeScale = NormalTimeScale;
        }

        private void OnApplicationQuit()
        {
            // Restores the engine default of 1 no matter what normalTimeScale holds.
            Time.timeScale = 1f;
        }
    }
}

using UnityEngine;
using UnityEngine.SceneManagement;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Accumulates playtime for the currently selected profile using ProfileStorage.
    /// Reads totals from GlobalProfile[key].playSeconds.
    /// - Runs across scene changes (DontDestroyOnLoad)
    /// - Ignores excluded scenes (MainMenu/Menu/Boot/etc.)
    /// - Flushes on pause/disable/quit
    /// </summary>
    public sealed class ProfilePlaytimeTracker : MonoBehaviour
    {
        public static ProfilePlaytimeTracker Instance { get; private set; }

        [SerializeField] private GlobalProfile globalProfile;

        [SerializeField] private string[] excludeSceneNames = new[] { "MainMenu", "Menu", "StartScreen", "Loading", "_isLoading" };
        [SerializeField] private SceneProfileCatalog excludeCatalog; // optional

        [SerializeField] private bool dontDestroyOnLoad = true;

        // Keep ticking even when Time.timeScale == 0
        [SerializeField] private bool useUnscaledTime = true;

        private string _currentKey;
        private double _baselineSeconds;  // profile total at start of session
        private double _sessionSeconds;   // accumulated this session

        private void Awake()
        {
            // Only one tracker is kept; a later duplicate destroys its whole GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            if (dontDestroyOnLoad) DontDestroyOnLoad(gameObject);

            if (!globalProfile)
                globalProfile = Resources.Load<GlobalProfile>("GlobalProfile") ??
                                 Resources.Load<GlobalProfile>("AutoSave/GlobalProfile");

            // Start at the currently selected key (no globals)
            BeginFor(ProfileStorage.Selected);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnEnable()
        {
            BeginFor(ProfileStorage.Selected);
        }

        private void OnDisable()
        {
            // Flushing on disable, pause and quit commits the running total even when Update will
            // not run again.
            Flush();
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused) Flush();
        }

        private void OnApplicationQuit()
        {
            Flush();
        }

        private void Update()
        {
            if (!globalProfile) return;

            // --- Account switch (by profile key) ---
            var key = ProfileStorage.Selected;
            // Ordinal comparison: a change in case counts as a switch, and since the lookup
            // ignores case, the same entry is flushed and its baseline is taken again.
            if (!string.Equals(key, _currentKey, System.StringComparison.Ordinal))
            {
                Flush();          // commit any delta for old key
                BeginFor(key);    // snapshot baseline from GlobalProfile
            }

            if (string.IsNullOrEmpty(_currentKey)) return;

            // --- Scene exclusion: don't accumulate while in MainMenu/etc. ---
            var s = SceneManager.GetActiveScene();
            if (IsSceneExcluded(s)) return;

            // --- Accumulate and write the running total ---
            var dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            // Zero-length frames are skipped; with scaled time this also stops counting while
            // timeScale is 0.
            if (dt <= 0f) return;

            _sessionSeconds += dt;
            // The total is written on every frame, so Flush mostly rewrites the same value.
            globalProfile.GetOrCreate(_currentKey).playSeconds = _baselineSeconds + _sessionSeconds;
        }

        // ---------------- internals ----------------

        private void BeginFor(string key)
        {
            // A null key becomes empty, which disables counting until a key is selected.
            _currentKey = key ?? "";
            _sessionSeconds = 0;

            if (!globalProfile || string.IsNullOrEmpty(_currentKey))
            {
                _baselineSeconds = 0;
                return;
            }

            // snapshot the current total (single source of truth)
            var p = globalProfile.GetOrCreate(_currentKey);
            // The baseline is read once per key, so outside changes to playSeconds during a
            // session are overwritten by baseline plus session time.
            _baselineSeconds = p.playSeconds;
        }

        /// <summary>Write accumulated session time to the selected profile entry once.</summary>
        private void Flush()
        {
            if (!globalProfile || string.IsNullOrEmpty(_currentKey))
                return;

            // Replace (not add) to avoid double counting if Flush() is called multiple times.
            var p = globalProfile.GetOrCreate(_currentKey);
            // Assigning instead of adding keeps repeated flushes idempotent; for example, a
            // baseline of 100 plus a session of 5 stays 105.
            p.playSeconds = _baselineSeconds + _sessionSeconds;
        }

        private bool IsSceneExcluded(Scene s)
        {
            // 1) Name-based
            if (excludeSceneNames != null && excludeSceneNames.Length > 0)
            {
                var name = s.name;
                for (int i = 0; i < excludeSceneNames.Length; i++)
                {
                    var n = excludeSceneNames[i];
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    // Names are compared case-insensitively and blank entries are ignored.
                    if (string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            // 2) Catalog-based (if present)
            if (!excludeCatalog || excludeCatalog.EntriesReadOnly == null || excludeCatalog.EntriesReadOnly.Count == 0)
                return false;

            var scenePath = s.path;
            var sceneNameOnly = System.IO.Path.GetFileNameWithoutExtension(
                string.IsNullOrEmpty(scenePath) ? s.name : scenePath);

            foreach (var e in excludeCatalog.EntriesReadOnly)
            {
                if (e == null || string.IsNullOrEmpty(e.scenePath)) continue;

                // Catalog entries match on the full path, or on the file name alone so that
                // entries and scenes stored without a path still match.
                if (!string.IsNullOrEmpty(scenePath) &&
                    string.Equals(e.scenePath, scenePath, System.StringComparison.OrdinalIgnoreCase))
                    return true;

                if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(e.scenePath), sceneNameOnly, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        // ---------------- utilities you can re-use elsewhere ----------------

        /// <summary>D:HH:MM:SS e.g. "3:27:38:29"</summary>
        public static string FormatDHMS(double seconds)
        {
            if (seconds < 0) seconds = 0;
            var ts = System.TimeSpan.FromSeconds(seconds);
            // TotalDays is truncated, so days are not capped; 300000 s gives "3:11:20:00".
            int d = (int)ts.TotalDays;
            int h = ts.Hours;
            int m = ts.Minutes;
            int s = ts.Seconds;
            return $"{d}:{h:00}:{m:00}:{s:00}";
        }

        /// <summary>Get raw play seconds for a profile key. Returns false if missing.</summary>
        public static bool TryGetPlaySeconds(string profileKey, out double seconds)
        {
            seconds = 0;
            if (string.IsNullOrEmpty(profileKey)) return false;

            // Prefer the tracker’s ref, then fallback to Resources
            var gp = (Instance && Instance.globalProfile) ? Instance.globalProfile : null;
            if (!gp) gp = Resources.Load<GlobalProfile>("GlobalProfile") ??
                          Resources.Load<GlobalProfile>("AutoSave/GlobalProfile");

            if (!gp) return false;

            var p = gp.Find(ProfilePaths.SanitizeKey(profileKey));
            if (p == null) return false;
            seconds = p.playSeconds;
            return true;
        }

        /// <summary>Formatted D:HH:MM:SS for the final panel (auto-loads GlobalProfile if needed).</summary>
        public static string GetFormatted(string profileKey)
        {
            if (!TryGetPlaySeconds(profileKey, out var secs))
                return "0:00:00:00";
            return FormatDHMS(secs);
        }
    }
}

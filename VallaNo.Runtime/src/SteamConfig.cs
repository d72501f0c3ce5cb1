using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Configuration asset for enabling Steam-related features, such as Steamworks API initialization.
    /// </summary>
    public class SteamConfig : ScriptableObject
    {
        // Static instance for singleton access
        private static SteamConfig s_Instance;

        // Define the path where this configuration needs to be saved in the project
        private const string SettingsPath = "Assets/Resources/VallaNo/SteamConfig.asset";

        /// <summary>
        /// Singleton accessor to get or create the SteamConfig instance.
        /// </summary>
        public static SteamConfig Instance
        {
            // Resources.Load takes the path below the Resources folder, so the asset saved at
            // SettingsPath is loaded as "VallaNo/SteamConfig".
            get
            {
                // Check if the instance has not been set.
                if (s_Instance == null)
                {
                    // Attempt to load the asset from the default Resources location
                    s_Instance = Resources.Load<SteamConfig>("VallaNo/SteamConfig");
                }

                // If the asset still doesn't exist, create a temporary instance.
                if (s_Instance == null)
                {
                    // The created instance is not saved as an asset, so toggles changed on it last
                    // only for this session and every field keeps its default.
                    s_Instance = CreateInstance<SteamConfig>();
                }
                return s_Instance;
            }
        }

        // --- Feature Toggle ---

        [Header("Steam Direct Integration")]

        [Tooltip("If checked, enables all Steam-related features including cloud saving, API initialization, and achievements.")]

        public bool enableSteamFeatures = false;

        /// <summary>
        /// Read-only view of the inspector toggle for callers outside the inspector.
        /// </summary>
        public bool UseSteamFeatures => enableSteamFeatures;

        [Tooltip("If true, attempts to initialize the Steam API automatically on startup (requires Steamworks.NET).")]
        public bool initializeSteamAPI = true;
    }
}

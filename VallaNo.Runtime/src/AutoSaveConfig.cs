using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Settings asset of the save system, kept in a Resources folder as AutoSave/AutoSaveConfig.
    /// </summary>
    public class AutoSaveConfig : ScriptableObject
    {
        public enum RuntimeSaveLoadMode
        {
            RamOnly,
            DiskOnly,
        }

        private static AutoSaveConfig s_Instance;

        private const string ResourcePath = "AutoSave/AutoSaveConfig";

        /// <summary>
        /// Never null: without the asset, an instance with the default settings stands in for this
        /// session.
        /// </summary>
        public static AutoSaveConfig Instance
        {
            get
            {
                // A destroyed instance also compares equal to null here, so the asset is loaded
                // again after it is unloaded or destroyed.
                if (s_Instance == null)
                    s_Instance = Resources.Load<AutoSaveConfig>(ResourcePath);

                // The created default is cached as well, so a missing asset costs one
                // Resources.Load per session rather than one per access.
                if (s_Instance == null)
                    s_Instance = CreateInstance<AutoSaveConfig>();

                return s_Instance;
            }
        }

        [Header("Runtime")]
        public RuntimeSaveLoadMode runtimeMode = RuntimeSaveLoadMode.DiskOnly;
        [Tooltip("Root paths serialized per reflection pass; 0 or less uses 24.")]
        public int reflectionChunkSize = 24;

        [Header("Storage")]
        public SaveStorageTarget saveTarget = SaveStorageTarget.LocalDisk;
        public bool alwaysWriteBoth = false;
        public bool enableCloudWithLocalFallback = false;
        [Tooltip("File under persistentDataPath that holds the wrapped data key; blank uses user.dat.")]
        public string dekFilename = "user.dat";

        [Header("Last Scene")]
        public bool filterLastSceneName = false;
        [Tooltip("Scene names never recorded as the last scene (case-insensitive).")]
        public List<string> lastSceneIgnoreNames = new List<string>();
        [Tooltip("Scenes whose name contains any of these are never recorded as the last scene (case-insensitive).")]
        public List<string> lastSceneIgnoreContains = new List<string>();

        [Header("KeyM Integrity")]
        public bool keyMWriteOnSave = false;
        public bool keyMVerifyOnLoad = false;
        public bool keyMFailBlocksLoad = true;
        public bool keyMFailRemoveProfile = false;
        public bool keyMAutoConfigureProtector = false;
        /// <summary>
        /// Range and Min only clamp edits made in the inspector; a value set from code or read from
        /// a hand-edited asset is not limited.
        /// </summary>
        [Range(0f, 1f)] public float keyMSampleRatio = 0.1f;
        [Min(0)] public int keyMMinSamplesPerLine = 1;
        public KeyMAadSource keyMAadSource = KeyMAadSource.None;
        public string keyMCustomAad = "";
        [Tooltip("Secret the KeyM key is derived from; blank uses the application's identity.")]
        public string keyMProtectorSecret = "";

        [Header("Diagnostics")]
        public bool enableLogging = true;
        public bool enableDebugTimers = false;
    }
}

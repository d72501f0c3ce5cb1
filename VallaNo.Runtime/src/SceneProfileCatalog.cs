using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Centralized catalog that maps scene paths/names to display names and static (non-live) preview images.
    /// Add this to a persistent bootstrap object (e.g., DontDestroyOnLoad) to make lookups available at save time.
    /// </summary>
    public class SceneProfileCatalog : MonoBehaviour
    {
        [Serializable]
        public class Entry
        {
            public string scenePath;
            public string displayName;
            public Sprite staticImage;
        }

        [SerializeField]
        private List<Entry> entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries => entries;
        public IReadOnlyList<Entry> EntriesReadOnly => entries;

            /// <summary>
            /// Example: "Assets/Scenes/Level1.unity" gives "Level1"; a path ending in a separator
            /// has no file name and is returned as given.
            /// </summary>
            public static string SceneNameFromPath(string path)
            {
                if (string.IsNullOrEmpty(path)) return null;
                // Support both absolute paths and build-setting style paths like "Assets/Scenes/Level1.unity"
                var noExt = System.IO.Path.GetFileNameWithoutExtension(path);
                if (!string.IsNullOrEmpty(noExt)) return noExt;
                return path;
            }
        /// <summary>
        /// Looks up the sprite on this instance first, then falls back to the static lookup.
        /// </summary>
        public Sprite GetSpriteForScene(string sceneNameOrPath)
        {
            if (string.IsNullOrEmpty(sceneNameOrPath)) return null;

            // Instance lookup
            if (TryGetStaticSpriteForScene(sceneNameOrPath, out var sprite) && sprite != null)
            {
                return sprite;
            }

            // Fallback to the static lookup
            return ResolveStaticSpriteForScene(sceneNameOrPath);
        }

        // Retain explicit static wrappers for compatibility
        public static Sprite GetSpriteForSceneStatic(string sceneNameOrPath)
        {
            return ResolveStaticSpriteForScene(sceneNameOrPath);
        }

        public static string ResolveDisplayNameForScene(string sceneNameOrPath)
        {
            if (string.IsNullOrEmpty(sceneNameOrPath)) return null;
            var nameNoExt = SceneNameFromPath(sceneNameOrPath);

            // Scans the whole scene on every call; with several catalogs, which one comes first is
            // not defined.
            var instance = FindObjectsByType<SceneProfileCatalog>(FindObjectsSortMode.None).FirstOrDefault();
            if (instance == null || instance.EntriesReadOnly == null || instance.EntriesReadOnly.Count == 0) return null;

            // Exact path matches win over matches by file name, so two scenes that share a file
            // name resolve by full path first.
            var entry = instance.EntriesReadOnly.FirstOrDefault(e =>
                !string.IsNullOrEmpty(e.scenePath) &&
                string.Equals(e.scenePath, sceneNameOrPath, StringComparison.OrdinalIgnoreCase));
            // An entry with an empty display name falls through to the file-name match rather than
            // returning it.
            if (entry != null && !string.IsNullOrEmpty(entry.displayName))
                return entry.displayName;

            // Example: "Level1" matches an entry for "Assets/Scenes/Level1.unity", and so does
            // "Other/Level1.unity".
            entry = instance.EntriesReadOnly.FirstOrDefault(e =>
                !string.IsNullOrEmpty(e.scenePath) &&
                string.Equals(SceneNameFromPath(e.scenePath), nameNoExt, StringComparison.OrdinalIgnoreCase));
            if (entry != null && !string.IsNullOrEmpty(entry.displayName))
                return entry.displayName;

            return null;
        }

        /// <summary>
        /// Static lookup through the first catalog found in the scene, for callers without an instance.
        /// </summary>
        public static Sprite ResolveStaticSpriteForScene(string sceneNameOrPath)
        {
            if (string.IsNullOrEmpty(sceneNameOrPath)) return null;

            var nameNoExt = SceneNameFromPath(sceneNameOrPath);
            var instance = FindObjectsByType<SceneProfileCatalog>(FindObjectsSortMode.None).FirstOrDefault();
            if (instance == null || instance.EntriesReadOnly == null || instance.EntriesReadOnly.Count == 0) return null;

            var entry = instance.EntriesReadOnly.FirstOrDefault(e =>
                !string.IsNullOrEmpty(e.scenePath) &&
                string.Equals(e.scenePath, sceneNameOrPath, StringComparison.OrdinalIgnoreCase));
            if (entry != null && entry.staticImage != null)
                return entry.staticImage;

            entry = instance.EntriesReadOnly.FirstOrDefault(e =>
                !string.IsNullOrEmpty(e.scenePath) &&
                string.Equals(SceneNameFromPath(e.scenePath), nameNoExt, StringComparison.OrdinalIgnoreCase));
            if (entry != null && entry.staticImage != null)
                return entry.staticImage;

            return null;
        }

        /// <summary>
        /// Try to resolve a display name from configured scenes.
        /// </summary>
        public bool TryGetDisplayNameForScene(string sceneOrPath, out string display)
        {
            display = null;
            if (string.IsNullOrEmpty(sceneOrPath) || entries == null || entries.Count == 0) return false;
            // A bare scene name without an extension comes back unchanged, so it can match by file
            // name.
            var noExt = System.IO.Path.GetFileNameWithoutExtension(sceneOrPath);

            // 1) Exact path match
            var entry = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.scenePath) && string.Equals(e.scenePath, sceneOrPath, StringComparison.OrdinalIgnoreCase));
            if (entry != null && !string.IsNullOrEmpty(entry.displayName)) { display = entry.displayName; return true; }

            // 2) Filename match (no extension) where scenePath ends with the filename
            entry = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.scenePath) && string.Equals(System.IO.Path.GetFileNameWithoutExtension(e.scenePath), noExt, StringComparison.OrdinalIgnoreCase));
            if (entry != null && !string.IsNullOrEmpty(entry.displayName)) { display = entry.displayName; return true; }

            return false;
        }

        public string GetDisplayNameForScene(string sceneOrPath)
        {
            return TryGetDisplayNameForScene(sceneOrPath, out var display) ? display : null;
        }

        /// <summary>
        /// Try to resolve a static sprite for a scene from configured scenes.
        /// </summary>
        public bool TryGetStaticSpriteForScene(string sceneOrPath, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrEmpty(sceneOrPath) || entries == null || entries.Count == 0) return false;
            var noExt = System.IO.Path.GetFileNameWithoutExtension(sceneOrPath);
            // Exact path match
            var entry = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.scenePath) && string.Equals(e.scenePath, sceneOrPath, StringComparison.OrdinalIgnoreCase));
            if (entry != null && entry.staticImage != null)
            {
                sprite = entry.staticImage; return true;
            }
            // Filename match (no extension)
            entry = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.scenePath) && string.Equals(System.IO.Path.GetFileNameWithoutExtension(e.scenePath), noExt, StringComparison.OrdinalIgnoreCase));
            if (entry != null && entry.staticImage != null)
            {
                sprite = entry.staticImage; return true;
            }
            return false;
        }
    }
}

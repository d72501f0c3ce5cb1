using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Instance-level save/load that uses the reflection serializer.
    /// - Saves/loads ScriptableObjects using ReflectionJsonUtility
    /// - Stores/loads under the ACTIVE SCENE ScriptableSave in the active profile
    /// - Uses GlobalReferenceLibrary GUID when available (stable per asset)
    /// </summary>
    public static class CoreScriptableIO
    {
        // -------- Public API: overloads to avoid casting/ambiguity --------

        // Without explicit profile
        public static void Save(ScriptableObject item) => Save(item, (string)null);
        /// <summary>
        /// Casting the array to IEnumerable means the call goes to the sequence overload instead of
        /// calling this method again.
        /// </summary>
        public static void Save(params ScriptableObject[] items) => Save((IEnumerable<ScriptableObject>)items, null);
        public static void Save(IEnumerable<ScriptableObject> items) => Save(items, null);
        public static void Save<T>(IEnumerable<T> items) where T : ScriptableObject
            => Save(items?.Cast<ScriptableObject>(), null);

        public static void Load(ScriptableObject item) => Load(item, (string)null);
        public static void Load(params ScriptableObject[] items) => Load((IEnumerable<ScriptableObject>)items, null);
        public static void Load(IEnumerable<ScriptableObject> items) => Load(items, null);
        public static void Load<T>(IEnumerable<T> items) where T : ScriptableObject
            => Load(items?.Cast<ScriptableObject>(), null);

        // With explicit profile
        public static void Save(ScriptableObject item, string profile)
        {
            // The ! operator here only silences the nullable warning. The truth test uses Unity's
            // bool conversion, so both null and destroyed objects return early.
            if (!item!) return;
            SaveCore(EnumerateOne(item), profile);
        }

        // Overload: List<ScriptableObject>
        public static void Save(List<ScriptableObject> items, string profile)
        {
            if (items == null) return;
            // Destroyed objects are removed lazily. SaveCore filters them again and takes a
            // snapshot with ToList.
            SaveCore(items.Where(x => x!), profile);        // x! = not destroyed Unity object
        }

        // Overload: IReadOnlyList<ScriptableObject>
        public static void Save(IReadOnlyList<ScriptableObject> items, string profile)
        {
            if (items == null) return;
            SaveCore(items.Where(x => x!), profile);
        }

        // Overload: IEnumerable<ScriptableObject>
        public static void Save(IEnumerable<ScriptableObject> items, string profile)
        {
            if (items == null) return;
            SaveCore(items.Where(x => x!), profile);
        }

        // Overload: IEnumerable<T> where T : ScriptableObject
        public static void Save<T>(IEnumerable<T> items, string profile)
            where T : ScriptableObject
        {
            if (items == null) return;
            SaveCore(items.Where(x => x!).Cast<ScriptableObject>(), profile);
        }

        public static void Load(ScriptableObject item, string profile)
        {
            if (!item!) return;
            LoadCore(EnumerateOne(item), profile);
        }


        // Overload: List<ScriptableObject>
        public static void Load(List<ScriptableObject> items, string profile)
        {
            if (items == null) return;
            LoadCore(items.Where(x => x!), profile);        // x! = not destroyed Unity object
        }

        // Overload: IReadOnlyList<ScriptableObject>
        public static void Load(IReadOnlyList<ScriptableObject> items, string profile)
        {
            if (items == null) return;
            LoadCore(items.Where(x => x!), profile);
        }

        // Overload: IEnumerable<ScriptableObject>
        public static void Load(IEnumerable<ScriptableObject> items, string profile)
        {
            if (items == null) return;
            LoadCore(items.Where(x => x!), profile);
        }

        // Overload: IEnumerable<T> where T : ScriptableObject
        public static void Load<T>(IEnumerable<T> items, string profile)
            where T : ScriptableObject
        {
            if (items == null) return;
            LoadCore(items.Where(x => x!).Cast<ScriptableObject>(), profile);
        }

        // -------- Internal core implementations (IEnumerable<ScriptableObject>) --------

        private static AutoSaveConfig Cfg => AutoSaveConfig.Instance;

        /// <summary>
        /// Wraps a single item as a sequence so single-item and batch calls share one path.
        /// </summary>
        private static IEnumerable<ScriptableObject> EnumerateOne(ScriptableObject so)
        {
            yield return so;
        }

        private static string ResolveProfile(string profileOverride)
        {
            // A null, empty, or whitespace override means the selected profile is used.
            var chosen = string.IsNullOrWhiteSpace(profileOverride)
                ? ProfilePipeline.Selected
                : profileOverride;

            chosen = ProfilePaths.SanitizeKey(chosen);
            // If sanitizing leaves nothing usable, the profile key falls back to "Default".
            return string.IsNullOrWhiteSpace(chosen) ? "Default" : chosen;
        }

        /// <summary>
        /// The resulting key must be the same on save and on load, because LoadCore looks entries
        /// up with this same call.
        /// </summary>
        private static string ResolveSoGuid(ScriptableObject so)
        {
            // Prefer GlobalReferenceLibrary GUID (non-ambiguous when present)
            if (GlobalReferenceLibrary.TryGetGuid(so, out var libGuid) && !string.IsNullOrEmpty(libGuid))
                return libGuid;

            // Fallback: the id the handle and the runtime registry use; a ScriptableWithId keys by
            // its id, any other asset by type and name as before.
            return CoreScriptableGuidUtility.BuildRuntimeSoGuid(so);
        }

        private static ScriptableSave BuildSave(ScriptableObject so)
        {
            // Serialize with reflection
            var json = ReflectionJsonUtility.ToJsonReflection(so, prettyPrint: false);
            // The reflection JSON is parsed back into an object so it is stored as structured data
            // inside the container, not as a nested string.
            var data = JsonUtility.FromJson<JsonReflectionData>(json);
            // An empty result only logs a warning. The empty block is still saved for a new asset,
            // but SaveCore keeps any earlier values for this asset over it.
            if (data == null || data.entries == null || data.entries.Count == 0)
                ASLog.Warn($"[SO Local] BuildSave: '{so.name}' produced EMPTY reflection data. " + "Check ReflectionJsonUtility.ToJsonReflection.");

            // Optional metadata if this SO is in the library
            string assetGuid = null;
            if (GlobalReferenceLibrary.TryGetGuid(so, out var g) && !string.IsNullOrEmpty(g))
                assetGuid = g;

            return new ScriptableSave
            {
                guid = ResolveSoGuid(so),
                typeAqn = so.GetType().AssemblyQualifiedName,
                name = so.name,
                assetGuid = assetGuid,          // extra metadata (safe if null)
                reflectionData = data
            };
        }

        private static SceneSave GetActiveSceneBlock(ProfileSave container)
        {
            var sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

            container.scenes ??= new List<SceneSave>();
            // Scenes are matched by the active scene's name, so scenes with the same name share
            // one block.
            var scene = container.scenes.FirstOrDefault(x => x != null && x.sceneName == sceneName);
            if (scene == null)
            {
                // NOTE: managers default so later code doesn't NRE when adding scriptables
                scene = new SceneSave
                {
                    sceneName = sceneName,
                    managers = new List<ManagerSave>(),
                    scriptables = new List<ScriptableSave>()
                };
                // The new block is attached to the container now, so the later write persists it.
                container.scenes.Add(scene);
            }

            // Guard against older/pre-existing entries without list
            scene.scriptables ??= new List<ScriptableSave>();
            return scene;
        }

        // -------- Core implementations --------

        private static void SaveCore(IEnumerable<ScriptableObject> items, string profileOverride)
        {
            // A second liveness filter. The items sequence may be lazy and may not have been
            // filtered yet.
            var packed = items?.Where(x => x!).ToList();
            if (packed == null || packed.Count == 0)
            {
                ASLog.Warn($"[SO Local] SaveCore: Called with no items to save.");
                return;
            }

            var profile = ResolveProfile(profileOverride);

            // Load existing container and locate ACTIVE SCENE block
            var container = GetContainer(profile);
            if (container == null) return;
            var sceneBlock = GetActiveSceneBlock(container);

            // Map existing for this-scene saves into a dictionary by our resolved guid
            var byGuid = new Dictionary<string, ScriptableSave>(StringComparer.Ordinal);
            if (sceneBlock.scriptables != null)
            {
                for (int i = 0; i < sceneBlock.scriptables.Count; i++)
                {
                    var s = sceneBlock.scriptables[i];
                    // If existing entries share a guid, the last one wins in the index. Only that
                    // entry is updated, and earlier duplicates stay untouched.
                    if (!string.IsNullOrEmpty(s?.guid))
                        byGuid[s.guid] = s;
                }
            }

            // Upsert each item
            for (int i = 0; i < packed.Count; i++)
            {
                var so = packed[i];
                if (!so!) continue;

                var newSave = BuildSave(so);

                // If the same asset appears twice in one call, the second pass updates the entry
                // the first pass appended, so no duplicate entry is created.
                if (byGuid.TryGetValue(newSave.guid, out var existing))
                {
                    // Update in-place
                    existing.typeAqn = newSave.typeAqn;
                    existing.name = newSave.name;
                    existing.assetGuid = newSave.assetGuid;
                    if (newSave.reflectionData?.entries?.Count > 0) existing.reflectionData = newSave.reflectionData;
                }
                else
                {
                    // Append new
                    sceneBlock.scriptables.Add(newSave);
                    // Indexes the new entry so that a later item in this same batch with the same
                    // key updates it rather than appending again.
                    byGuid[newSave.guid] = newSave;
                }
            }

            // Ensure the container knows its "current scene" hint
            container.lastSceneName = sceneBlock.sceneName;

            // Write back
            WriteContainer(profile, container);
            // Write failures are logged inside WriteContainer and never reach the caller.
            return;
        }

        private static void LoadCore(IEnumerable<ScriptableObject> items, string profileOverride)
        {
            var packed = items?.Where(x => x!).ToList();
            if (packed == null || packed.Count == 0)
            {
                ASLog.Warn($"[SO Local] LoadCore: Called with no items to load.");
                return;
            }

            var profile = ResolveProfile(profileOverride);
            // An unreadable file gives null here as on the save path, and unlike it so does a
            // corrupt one, so load becomes a no-op and does not fall back to an empty container.
            var container = TryGetContainer(profile);
            if (container?.scenes == null || container.scenes.Count == 0)
            {
                ASLog.Warn($"[SO Local] LoadCore: No container/scenes for profile '{profile}'.");
                return;
            }

            var sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            var sceneBlock = container.scenes.FirstOrDefault(s => s != null && s.sceneName == sceneName);
            if (sceneBlock?.scriptables == null || sceneBlock.scriptables.Count == 0)
            {
                ASLog.Warn($"[SO Local] LoadCore: No scene block for '{sceneName}' or no scriptables in profile '{profile}'.");
                return;
            }

            // Index what we have for this scene
            var byGuid = sceneBlock.scriptables
                .Where(s => s != null && !string.IsNullOrEmpty(s.guid))
                .ToDictionary(s => s.guid, s => s, StringComparer.Ordinal);

            // Grouping first keeps duplicate type-and-name pairs from throwing. Only the first
            // stored entry for each pair is used.
            var byTypeName = sceneBlock.scriptables
                .Where(s => s != null)
                .GroupBy(s => s.typeAqn + "|" + s.name)
                .ToDictionary(g => g.Key, g => g.First());

            int applied = 0;
            for (int i = 0; i < packed.Count; i++)
            {
                var so = packed[i];
                if (!so!) continue;

                // Prefer the same GUID name we save with
                var key = ResolveSoGuid(so);
                ScriptableSave loaded;

                // When a library guid now exists but the save was made under the name-based key,
                // the lookup falls back to matching by assembly-qualified type and name.
                if (!byGuid.TryGetValue(key, out loaded))
                {
                    // Fallback: type+name match (for older saves created with a different guid)
                    var fallbackKey = so.GetType().AssemblyQualifiedName + "|" + so.name;
                    byTypeName.TryGetValue(fallbackKey, out loaded);
                }

                // Items with no stored entry are skipped silently. They show up only as the gap in
                // the applied count.
                if (loaded?.reflectionData != null)
                {
                    ReflectionJsonUtility.ApplyReflectionData(so, loaded.reflectionData);
                    applied++;
                }
            }

            ASLog.Log($"[SO Local] LoadCore: Applied {applied}/{packed.Count} in scene '{sceneName}' from profile '{profile}'.");
            return;
        }

        // -------- CoreSaveSystem shims --------

        // Profile present, but no config
        private static ProfileSave GetContainer(string profile)
        {
            var cfg = Cfg ?? AutoSaveConfig.Instance;       // fallback if Cfg is static

            var json = Read(profile, cfg, out var failed);
            // A file that exists but could not be read gives no container, so the save writes
            // nothing over the scenes and managers it holds.
            if (failed) return null;

            // No file -> build a fresh container
            if (string.IsNullOrEmpty(json))
            {
                // Having no file is not an error when saving. The first save creates the container
                // from scratch.
                return new ProfileSave
                {
                    scenes = new List<SceneSave>()
                };
            }

            // Parse existing container; malformed text throws, which counts as unparseable too
            ProfileSave container;
            try { container = JsonUtility.FromJson<ProfileSave>(json); }
            catch (ArgumentException) { container = null; }
            // Unparseable content is replaced by an empty container. The next write then replaces
            // what was in the file.
            if (container == null)
            {
                // File existed but was corrupt -> start fresh rather than failing the caller
                container = new ProfileSave();
            }

            container.scenes ??= new List<SceneSave>();

            return container;
        }

        private static ProfileSave TryGetContainer(string profile)
        {
            var cfg = Cfg ?? AutoSaveConfig.Instance;

            var json = Read(profile, cfg, out _);
            if (string.IsNullOrEmpty(json)) return null;

            ProfileSave container;
            try { container = JsonUtility.FromJson<ProfileSave>(json); }
            catch (ArgumentException) { return null; }
            if (container == null) return null;

            container.scenes ??= new List<SceneSave>();
            return container;
        }

        private static string Read(string profile, AutoSaveConfig cfg, out bool failed)
        {
            // The core's failures, including a failed bind, are logged and turned into null with
            // failed set, so the save path can tell them from having no file.
            failed = false;
            try { return CoreSaveBridge.ReadSaveFile(profile, cfg ?? AutoSaveConfig.Instance); }
            catch (Exception ex)
            {
                ASLog.Error($"[SO Local] Read failed: {ex}");
                failed = true;
                return null;
            }
        }

        /// <summary>
        /// Writes the full container through the core (preserves other scenes & managers).
        /// </summary>
        private static void WriteContainer(string profile, ProfileSave container)
        {
            try { CoreSaveBridge.WriteContainer(profile, container, Cfg ?? AutoSaveConfig.Instance); }
            catch (Exception ex)
            {
                ASLog.Error($"[SO Local] WriteContainer failed: {ex}");
            }
        }
    }
}

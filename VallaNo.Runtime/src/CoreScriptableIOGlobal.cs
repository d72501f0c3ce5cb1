/*
 * Saves and loads ScriptableObject state in a shared "__GLOBAL__" scene block inside a profile's
 * save container, alongside the per-scene data. Every public Save and Load overload drops null or
 * destroyed items and forwards to SaveCore or LoadCore with an optional profile name.
 * ResolveProfile turns that name into a sanitized key, or into the selected profile when none is
 * given. SaveCore reads the container, merges one entry per object keyed by ResolveSoGuid, and
 * writes the whole container back. LoadCore only reads: it matches entries by that key, or by type
 * and name, and applies their reflection data to the objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static VallaNo.Runtime.CoreSaveSystem;
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class CoreScriptableIOGlobal
    {
        /// <summary>
        /// A null profile makes ResolveProfile use the selected profile; the cast binds this call
        /// to the (item, string) overload rather than the params form.
        /// </summary>
        public static void Save(ScriptableObject item) => Save(item, (string)null);
        /// <summary>
        /// The cast binds to the IEnumerable overload, so a null array is ignored by its null
        /// check.
        /// </summary>
        public static void Save(params ScriptableObject[] items) => Save((IEnumerable<ScriptableObject>)items, null);
        public static void Save(IEnumerable<ScriptableObject> items) => Save(items, null);
        /// <summary>
        /// The null-conditional lets a null sequence reach the null check instead of throwing in
        /// Cast.
        /// </summary>
        public static void Save<T>(IEnumerable<T> items) where T : ScriptableObject => Save(items?.Cast<ScriptableObject>(), null);
        public static void Load(ScriptableObject item) => Load(item, (string)null);
        public static void Load(params ScriptableObject[] items) => Load((IEnumerable<ScriptableObject>)items, null);
        public static void Load(IEnumerable<ScriptableObject> items) => Load(items, null);
        public static void Load<T>(IEnumerable<T> items) where T : ScriptableObject => Load(items?.Cast<ScriptableObject>(), null);

        /// <summary>
        /// EnumerateOne wraps the live item as a one-element sequence so single items share
        /// SaveCore's merge path.
        /// </summary>
        public static void Save(ScriptableObject item, string profile) { if (!item) return; SaveCore(EnumerateOne(item), profile); }
        public static void Save(List<ScriptableObject> items, string profile)
        {
            // Each collection overload returns on a null collection and passes only live items on.
            // SaveCore filters again, so a list of only destroyed assets ends in its no-items
            // warning.
            if (items == null)
                return;

            // The bool conversion uses Unity's object-alive check, so destroyed assets are filtered
            // as well as nulls.
            SaveCore(items.Where(x => x), profile);
        }
        public static void Save(IReadOnlyList<ScriptableObject> items, string profile)
        {
            if (items == null)
                return;

            SaveCore(items.Where(x => x), profile);
        }
        public static void Save(IEnumerable<ScriptableObject> items, string profile)
        {
            if (items == null)
                return;

            SaveCore(items.Where(x => x), profile);
        }
        public static void Save<T>(IEnumerable<T> items, string profile) where T : ScriptableObject
        {
            if (items == null)
                return;

            // Where runs before Cast, so Unity's alive check is applied to each T before widening.
            SaveCore(items.Where(x => x).Cast<ScriptableObject>(), profile);
        }

        public static void Load(ScriptableObject item, string profile)
        {
            if (!item)
                return;

            LoadCore(EnumerateOne(item), profile);
        }
        public static void Load(List<ScriptableObject> items, string profile)
        {
            if (items == null)
                return;

            LoadCore(items.Where(x => x), profile);
        }
        public static void Load(IReadOnlyList<ScriptableObject> items, string profile)
        {
            if (items == null)
                return;

            LoadCore(items.Where(x => x), profile);
        }
        public static void Load(IEnumerable<ScriptableObject> items, string profile)
        {
            if (items == null)
                return;

            LoadCore(items.Where(x => x), profile);
        }
        public static void Load<T>(IEnumerable<T> items, string profile) where T : ScriptableObject
        {
            if (items == null)
                return;

            LoadCore(items.Where(x => x).Cast<ScriptableObject>(), profile);
        }

        /// <summary>
        /// Read through the property on every use, so a replaced config instance is picked up
        /// without caching.
        /// </summary>
        private static AutoSaveConfig Cfg => AutoSaveConfig.Instance;

        private static IEnumerable<ScriptableObject> EnumerateOne(ScriptableObject so) { yield return so; }

        private static string ResolveProfile(string profileOverride)
        {
            // Example: an override of "  " falls back to ProfilePipeline.Selected; an override of
            // "a/b" becomes "a_b" through SanitizeKey.
            string p = string.IsNullOrWhiteSpace(profileOverride) ? ProfilePipeline.Selected : profileOverride;
            p = ProfilePaths.SanitizeKey(p);
            return string.IsNullOrWhiteSpace(p) ? "Default" : p;
        }

        /// <summary>
        /// Prefers the library GUID. Otherwise it takes the runtime id: a ScriptableWithId's own id,
        /// else "FullName:name", so renaming a plain asset or its type changes its key and orphans
        /// the old entry.
        /// </summary>
        private static string ResolveSoGuid(ScriptableObject so)
        {
            return GlobalReferenceLibrary.TryGetGuid(so, out var gid) && !string.IsNullOrEmpty(gid)
                ? gid
                : CoreScriptableGuidUtility.BuildRuntimeSoGuid(so);
        }

        /// <summary>
        /// Logs an error on empty reflection data but still returns an entry; SaveCore keeps an
        /// earlier entry's data rather than overwrite it with an empty record.
        /// </summary>
        private static ScriptableSave BuildSave(ScriptableObject so)
        {
            var rd = JsonUtility.FromJson<JsonReflectionData>(ReflectionJsonUtility.ToJsonReflection(so, false));
            if (rd == null || rd.entries == null || rd.entries.Count == 0)
                ASLog.Error($"[SO Global] FAILED to serialize '{so.name}'. Reflection data is empty.");

            string assetGuid = null;
            if (GlobalReferenceLibrary.TryGetGuid(so, out var gid) && !string.IsNullOrEmpty(gid))
                assetGuid = gid;

            return new ScriptableSave
            {
                guid = ResolveSoGuid(so),
                typeAqn = so.GetType().AssemblyQualifiedName,
                name = so.name,
                assetGuid = assetGuid,
                reflectionData = rd
            };
        }

        private static SceneSave GetGlobalSceneBlock(ProfileSave container)
        {
            // Changes the container in place: a missing scenes list or global block is created and
            // added, so SaveCore's later write persists it. Matching is by exact scene name, and
            // the first match wins.
            container.scenes ??= new List<SceneSave>();
            var g = container.scenes.FirstOrDefault(x => x != null && x.sceneName == "__GLOBAL__");
            if (g == null)
            {
                g = new SceneSave
                {
                    sceneName = "__GLOBAL__",
                    managers = new List<ManagerSave>(),
                    scriptables = new List<ScriptableSave>()
                };
                container.scenes.Add(g);
            }
            g.scriptables ??= new List<ScriptableSave>();
            return g;
        }

        // ---- Runtime IO ----
        private static void SaveCore(IEnumerable<ScriptableObject> items, string profileOverride)
        {
            // Filters again and materializes the sequence so the lazy caller query is enumerated
            // only once.
            var list = items?.Where(x => x).ToList();
            if (list == null || list.Count == 0)
            {
                ASLog.Warn("[SO Global] SaveCore: Called with no items to save.");
                return;
            }

            string profile = ResolveProfile(profileOverride);
            var container = GetContainer(profile);
            // A null container stops the whole batch, so no item is saved when the file could not
            // be read.
            if (container == null) return;
            var gScene = GetGlobalSceneBlock(container);

            var byGuid = new Dictionary<string, ScriptableSave>(StringComparer.Ordinal);
            if (gScene.scriptables != null)
                for (int i = 0; i < gScene.scriptables.Count; i++)
                {
                    var e = gScene.scriptables[i];
                    // If stored entries repeat a guid, the index keeps the last one, and updates
                    // go to that entry.
                    if (!string.IsNullOrEmpty(e?.guid)) byGuid[e.guid] = e;
                }

            for (int i = 0; i < list.Count; i++)
            {
                var so = list[i];
                if (!so) continue;

                var fresh = BuildSave(so);

                // Example: the block holds A and B; saving B and C updates B's fields in place and
                // appends C, giving A, B, C. If B's fresh reflection data is empty, its old data
                // is kept.
                if (byGuid.TryGetValue(fresh.guid, out var existing))
                {
                    existing.typeAqn = fresh.typeAqn;
                    existing.name = fresh.name;
                    existing.assetGuid = fresh.assetGuid;
                    if (fresh.reflectionData?.entries?.Count > 0) existing.reflectionData = fresh.reflectionData;
                }
                else
                {
                    gScene.scriptables.Add(fresh);
                    // Indexing the appended entry means the same object listed twice updates that
                    // entry instead of adding a second one.
                    byGuid[fresh.guid] = fresh;
                }
            }

            // The whole container is written, so other scenes' data read by GetContainer is
            // carried over unchanged.
            WriteContainer(profile, container);
        }

        private static void LoadCore(IEnumerable<ScriptableObject> items, string profileOverride)
        {
            var list = items?.Where(x => x).ToList();
            if (list == null || list.Count == 0)
            {
                ASLog.Warn("[SO Global] LoadCore: Called with no items to load.");
                return;
            }

            string profile = ResolveProfile(profileOverride);
            // TryGetContainer gives null for a missing, empty, unreadable or malformed file alike,
            // so all of these end in the warning below and nothing is applied.
            var container = TryGetContainer(profile);
            if (container?.scenes == null)
            {
                ASLog.Warn($"[SO Global] LoadCore: No container/scenes for profile '{profile}'.");
                return;
            }

            var gScene = container.scenes.FirstOrDefault(s => s != null && s.sceneName == "__GLOBAL__");
            if (gScene?.scriptables == null || gScene.scriptables.Count == 0)
            {
                ASLog.Warn($"[SO Global] LoadCore: No '__GLOBAL__' block or no scriptables in profile '{profile}'.");
                return;
            }

            // Relies on one entry per guid, which SaveCore's merge keeps; ToDictionary throws on a
            // repeated key.
            var byGuid = gScene.scriptables.Where(s => s != null && !string.IsNullOrEmpty(s.guid))
                                           .ToDictionary(s => s.guid, s => s, StringComparer.Ordinal);

            // GroupBy keeps the first entry for each type|name pair, so entries sharing type and
            // name but with different guids resolve to the earliest stored one.
            var byTypeAndName = gScene.scriptables.Where(s => s != null)
                .GroupBy(s => s.typeAqn + "|" + s.name)
                .ToDictionary(g => g.Key, g => g.First());

            int applied = 0;

            for (int i = 0; i < list.Count; i++)
            {
                var so = list[i];
                if (!so) continue;

                var key = ResolveSoGuid(so);
                // Example: an entry stored under a runtime "FullName:name" key is still found
                // through this fallback after the asset gains a library GUID, as long as its type
                // and name are unchanged.
                if (!byGuid.TryGetValue(key, out var e))
                {
                    var fallbackKey = so.GetType().AssemblyQualifiedName + "|" + so.name;
                    byTypeAndName.TryGetValue(fallbackKey, out e);
                }

                // Objects with no match or with an entry lacking reflection data are skipped and
                // not counted; for example, three objects with two matches log "Applied 2/3".
                if (e?.reflectionData != null)
                {
                    ReflectionJsonUtility.ApplyReflectionData(so, e.reflectionData);
                    applied++;
                }
            }

            ASLog.Log($"[SO Global] LoadCore: Applied {applied}/{list.Count} from profile '{profile}'.");
        }

        /// <summary>
        /// Used by save. Missing or empty data yields a fresh empty container, so the first save
        /// creates the file. A file that could not be read yields null, so nothing is written over
        /// it.
        /// </summary>
        private static ProfileSave GetContainer(string profile)
        {
            var cfg = Cfg ?? AutoSaveConfig.Instance;
            string json = Read(profile, cfg, out var failed);
            if (failed) return null;
            if (string.IsNullOrEmpty(json)) return new ProfileSave { scenes = new List<SceneSave>() };

            // Malformed text throws; like unparseable text it gives a fresh container.
            ProfileSave container;
            try { container = JsonUtility.FromJson<ProfileSave>(json) ?? new ProfileSave(); }
            catch (ArgumentException) { container = new ProfileSave(); }
            if (container.scenes == null) container.scenes = new List<SceneSave>();
            return container;
        }

        private static ProfileSave TryGetContainer(string profile)
        {
            var cfg = Cfg ?? AutoSaveConfig.Instance;
            string json = Read(profile, cfg, out _);
            // Unlike GetContainer, this drops the failed flag, because loading only needs to know
            // whether usable data exists.
            if (string.IsNullOrEmpty(json)) return null;

            ProfileSave container;
            try { container = JsonUtility.FromJson<ProfileSave>(json); }
            catch (ArgumentException) { return null; }
            if (container == null) return null;
            if (container.scenes == null) container.scenes = new List<SceneSave>();
            return container;
        }

        /// <summary>
        /// Read errors are logged and turned into null with failed set, so the save path can tell
        /// an unreadable file from a missing one.
        /// </summary>
        private static string Read(string profile, AutoSaveConfig cfg, out bool failed)
        {
            failed = false;
            try { return CoreSaveBridge.ReadSaveFile(profile, cfg ?? AutoSaveConfig.Instance); }
            catch (Exception ex) { ASLog.Error($"[SO Global] Read failed: {ex}"); failed = true; return null; }
        }

        private static void WriteContainer(string profile, ProfileSave container)
        {
            // Write errors are logged and swallowed, so Save callers get no failure signal.
            try { CoreSaveBridge.WriteContainer(profile, container, Cfg ?? AutoSaveConfig.Instance); }
            catch (Exception ex) { ASLog.Error($"[SO Global] WriteContainer failed: {ex}"); }
        }
    }
}

/*
 * Loads one profile's saved state back into live scene components. PrepareRunnerBlobFor reads the
 * profile JSON, can verify it against a KeyM signature file, and moves old flat manager lists into
 * per-scene blocks. It then picks the scene block and manager entry, drops removed components,
 * normalises and dedupes member entries, rehydrates, and returns a filtered copy of the manager
 * save. ApplyValuesWithDependenciesBatched turns such a copy into one write per member path and
 * spreads the writes over frames under a time budget. The other methods chain managers, merge
 * journal deltas into a save, and check whether saved data exists for the active scene.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using System.Collections;

namespace VallaNo.Runtime
{
    public static partial class CoreSaveSystem
    {
        /// <summary>
        /// Converts a container whose managers sit in the flat c.managers list into the per-scene
        /// layout, so later lookups only need to search c.scenes.
        /// </summary>
        private static void MigrateLegacyManagers(ProfileSave c, string activeSceneNameFallback)
        {
            if (c == null) return;
            // A container that already has scene blocks is left untouched, even if c.managers is
            // also filled.
            if (c.scenes != null && c.scenes.Count > 0) return;

            var legacy = c.managers;
            if (legacy != null && legacy.Count > 0)
            {
                // The legacy block is filed under the saved last scene, or under the caller's
                // scene when none was saved; for example, an empty lastSceneName with fallback
                // "Town" gives a single scene named "Town".
                var targetScene = !string.IsNullOrEmpty(c.lastSceneName) ? c.lastSceneName : activeSceneNameFallback;
                c.scenes = new List<SceneSave> { new SceneSave { sceneName = targetScene, managers = new List<ManagerSave>(legacy) } };
                // Clearing the flat list means a later call finds the scene block and returns
                // early, so the data is never migrated twice.
                c.managers = null;
            }
            else
            {
                // With nothing to migrate, scenes is still made non-null so callers can index it
                // without a null check.
                c.scenes ??= new List<SceneSave>();
            }
        }

        /// <summary>
        /// Builds the saved data for one manager, ready for the runner, or returns null when there
        /// is no file, verification rejects it, no scene or manager entry matches, no objects are
        /// left, or anything throws. Along the way it changes mgr itself: removed component
        /// profiles are taken out, and the rehydrate and prune steps run with destructive
        /// operations enabled. With skipIfSceneMismatch true, only a scene block named after the
        /// manager's own scene is used.
        /// </summary>
        public static ManagerSave PrepareRunnerBlobFor(string profileName, AutoSaveComponents mgr, bool skipIfSceneMismatch = true)
        {
            if (!mgr) return null;

            // Local helpers
            SceneSave FindSceneForLoad(ProfileSave c, string active, bool strict)
            {
                // Picks a scene block by falling back step by step. For example, with active
                // "Level2", scenes "Level1" and "Level3" and lastSceneName "Level3", a strict call
                // returns null and a non-strict call returns "Level3".
                if (c?.scenes == null || c.scenes.Count == 0) return null;

                var scene = c.scenes.FirstOrDefault(s => s != null && s.sceneName == active);
                if (scene != null) return scene;

                // In strict mode no fallback is allowed, so data saved under another scene name is
                // never applied here.
                if (strict) return null;

                if (!string.IsNullOrEmpty(c.lastSceneName))
                {
                    scene = c.scenes.FirstOrDefault(s => s != null && s.sceneName == c.lastSceneName);
                    if (scene != null) return scene;
                }

                // As a last resort, a sole block is taken whatever its name; otherwise the first
                // non-null block is used.
                if (c.scenes.Count == 1) return c.scenes[0];
                return c.scenes.FirstOrDefault(s => s != null);
            }

            // Matches the manager by GUID. If that fails and the scene holds exactly one manager
            // entry, that entry is used anyway, so a manager whose GUID changed can still load a
            // one-manager scene.
            ManagerSave FindManagerInScene(SceneSave sc, string guid)
            {
                if (sc?.managers == null || sc.managers.Count == 0) return null;

                var mg = sc.managers.FirstOrDefault(m => m != null && m.managerGuid == guid);
                if (mg != null) return mg;

                return sc.managers.Count == 1 ? sc.managers[0] : null;
            }

            // Both lists are read and modified below, so they are created here if missing.
            mgr.componentList ??= new List<Component>();
            mgr.componentProfiles ??= new List<ComponentProfile>();

            var csCfg = AutoSaveConfig.Instance;
            try
            {
                // An empty or missing save ends the load before any verification or mutation
                // happens.
                var json = ReadSaveFile(profileName, csCfg);
                if (string.IsNullOrEmpty(json)) return null;

                // KeyM verification (JSON file must be authentic before loading)
                if (csCfg.keyMVerifyOnLoad)
                {
                    bool keyMFailed = false;
                    try
                    {
                        var path    = SavePath(profileName, ".keym");
                        var keymDir = Path.GetDirectoryName(path) ?? string.Empty;
                        var jsonKeyMPath = Path.Combine(keymDir, profileName + ".json.keym");
                        // The "<profile>.json.keym" file next to the save takes precedence over
                        // the SavePath ".keym" file. If neither exists, the check fails where the
                        // settings sign every save; otherwise it is skipped and the load continues.
                        var keymPath = File.Exists(jsonKeyMPath) ? jsonKeyMPath : (File.Exists(path) ? path : null);
                        keyMFailed = keymPath == null && csCfg.keyMWriteOnSave;
                        if (keymPath != null)
                        {
                            var wire = File.ReadAllText(keymPath);
                            // The associated data passed to verification must match what was used
                            // when signing: the build GUID (null when the build has none), the
                            // custom string (empty when unset), or null for any other setting.
                            var aad = csCfg.keyMAadSource switch
                            {
                                KeyMAadSource.BuildGUID => string.IsNullOrEmpty(Application.buildGUID) ? null : Application.buildGUID,
                                KeyMAadSource.Custom    => csCfg.keyMCustomAad ?? string.Empty,
                                _                       => null,
                            };
                            // KeyM is configured before verification; failures from the verify
                            // call or from file reads are caught below and count as failed.
                            ConfigureKeyMIfNeeded(csCfg);
                            keyMFailed = !KeyM.VerifyText(json, wire, aad, out _, out _);
                        }
                    }
                    catch { keyMFailed = true; }

                    if (keyMFailed)
                    {
                        // With profile removal enabled, the directory holding the profile's .bin
                        // path is deleted recursively, along with a legacy .bin file directly
                        // under persistentDataPath. Errors during deletion are ignored and the
                        // load still returns null.
                        if (csCfg.keyMFailRemoveProfile)
                        {
                            try { var dir = Path.GetDirectoryName(SavePath(profileName, ".bin")); if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, true); var legacyBinPath = Path.Combine(Application.persistentDataPath, profileName + ".bin"); if (File.Exists(legacyBinPath)) File.Delete(legacyBinPath); } catch { }
                            return null;
                        }
                        // If neither removal nor blocking is configured, a failed check only falls
                        // through and the unverified JSON is loaded.
                        if (csCfg.keyMFailBlocksLoad) return null;
                    }
                }

                // JsonUtility builds a fresh container, so the normalising and deduping below
                // changes only this parsed copy, not the file.
                var container = JsonUtility.FromJson<ProfileSave>(json);
                if (container == null) return null;

                // The manager's own scene names its block, as on save.
                string active = mgr.gameObject.scene.name;
                // Migration runs before the scene lookup so that old flat saves can be found
                // through the same scene search.
                MigrateLegacyManagers(container, activeSceneNameFallback: active);

                var scene = FindSceneForLoad(container, active, skipIfSceneMismatch);
                if (scene == null) return null;

                var src = FindManagerInScene(scene, mgr.ManagerGuid);
                if (src == null) return null;

                // Removal pass
                if (src.removedComponentGuids != null && mgr.componentProfiles != null)
                {
                    var removedSet = new HashSet<string>(src.removedComponentGuids, StringComparer.Ordinal);
                    // The loop runs backwards so that RemoveAt does not shift entries that have
                    // not been checked yet.
                    for (int i = mgr.componentProfiles.Count - 1; i >= 0; i--)
                    {
                        var cp = mgr.componentProfiles[i];
                        if (cp != null && !string.IsNullOrEmpty(cp.guid) && removedSet.Contains(cp.guid))
                        {
                            // The profile is flagged before removal, so any other code still
                            // holding this object sees it as removed.
                            cp.isRemoved = true;
                            mgr.componentProfiles.RemoveAt(i);
                        }
                    }
                    // Unity's overloaded bool test treats destroyed components as false, so this
                    // also drops entries whose objects no longer exist.
                    mgr.componentList?.RemoveAll(c => !c);
                }

                // Normalise + dedupe
                var objs = src.objects;
                // Each component's entries are rewritten so that every normalised path appears
                // once, with the first occurrence winning.
                foreach (var obj in objs ?? Enumerable.Empty<ObjectSave>())
                {
                    var cs = obj.components;
                    foreach (var c in cs ?? Enumerable.Empty<ComponentSave>())
                    {
                        if (c?.reflectionData?.entries == null) continue;

                        string aqn = null;
                        // compKey has the form "componentGuid|typeAqn", so for a key like
                        // "abc|Game.Door, Assembly-CSharp" the second field is the type's
                        // assembly-qualified name.
                        var parts = c.compKey?.Split('|');
                        if (parts != null && parts.Length >= 2) aqn = parts[1];

                        // Components with fewer than 64 entries are handled inline here; larger
                        // ones go to NormalizeAndDedupeEntries with the same aqn.
                        if (c.reflectionData.entries.Count < 64)
                        {
                            var seen = new HashSet<string>(StringComparer.Ordinal);
                            var kept = new List<JsonMemberEntry>(c.reflectionData.entries.Count);
                            foreach (var e in c.reflectionData.entries)
                            {
                                if (e == null || string.IsNullOrEmpty(e.path)) continue;
                                // Meta entries whose paths start with "__" skip normalisation and
                                // are deduped only by their exact path.
                                if (e.path.StartsWith("__", StringComparison.Ordinal))
                                {
                                    if (seen.Add(e.path)) kept.Add(e);
                                    continue;
                                }
                                var normPath = NormalizeRendererPathByTypeAqn(aqn, e.path);
                                // A later entry that normalises to a path already seen is dropped,
                                // even if its raw path was different.
                                if (!seen.Add(normPath)) continue;
                                // Renamed entries are copied into a new JsonMemberEntry instead of
                                // having their path changed in place.
                                if (normPath == e.path) kept.Add(e);
                                else kept.Add(new JsonMemberEntry
                                {
                                    path = normPath,
                                    type = e.type,
                                    valueJson = e.valueJson
                                });
                            }
                            c.reflectionData.entries = kept;
                        }
                        else
                        {
                            NormalizeAndDedupeEntries(c, aqn);
                        }
                    }
                }

                // Objects are deduped by GUID before rehydration, so each saved object is matched
                // against the scene only once.
                DeduplicateObjectsByGuid(src);
                // Rehydration gets the manager's live lists and destructiveOps true, so it may
                // change what exists in the scene, not just the saved data.
                AutoSaveRehydrateUtility.RehydrateManagerObjects(src, mgr.componentList, mgr.componentProfiles, destructiveOps: true);
                AutoSaveRehydrateUtility.PruneEmptyArtifacts(mgr.componentProfiles, mgr.componentList);
                // Calls a static ClearData on AutoSaveHookRegistry by reflection, whatever its
                // visibility. If no such method exists the call is skipped, and any exception is
                // ignored.
                try { typeof(AutoSaveHookRegistry).GetMethod("ClearData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null); } catch { }

                // The returned blob is a separate copy that leaves out destroyed and transform
                // data, and an empty copy is reported as null so callers can treat it as nothing
                // to load.
                var srcCopy = BuildRunnerSafeCopy(src);
                return (srcCopy.objects?.Count ?? 0) == 0 ? null : srcCopy;
            }
            catch (Exception e)
            {
                // Any exception in parsing, lookup or rehydration is logged and turned into a null
                // result rather than passed on.
                ASLog.Error($"PrepareRunnerBlobFor failed: {e}");
                return null;
            }
        }

        /// <summary>
        /// Loads managers one at a time by passing a continuation to LoadManagerByFields. The next
        /// manager starts only when that continuation is invoked, so the chain moves on only if
        /// LoadManagerByFields calls it.
        /// </summary>
        public static void LoadManagersSequentially(string profileName, IList<AutoSaveComponents> managers, bool skipIfSceneMismatch = true, bool fieldByField = false, float? msPerFrameOverride = null, int? fixedBatchOverride = null)
        {
            if (managers == null || managers.Count == 0) return;

            // index is captured by the lambda, so each call to next moves past the manager that
            // just finished. The lambda ignores its argument.
            int index = 0;
            Action<AutoSaveComponents> next = null;
            next = _ =>
            {
                // Destroyed or null entries are skipped. For example, with [A, destroyed, B], next
                // after A moves index from 1 to 2 and loads B; after B, index reaches 3 and the
                // chain stops.
                index++;
                while (index < managers.Count && !managers[index]) index++;
                if (index >= managers.Count) return;
                LoadManagerByFields(profileName, managers[index], skipIfSceneMismatch, next, fieldByField, msPerFrameOverride, fixedBatchOverride);
            };

            while (index < managers.Count && !managers[index]) index++;
            // The first live manager is started directly, and every later one is started only
            // through next.
            if (index < managers.Count) LoadManagerByFields(profileName, managers[index], skipIfSceneMismatch, next, fieldByField, msPerFrameOverride, fixedBatchOverride);
        }

        // Merges Delta Journal entries into the objects list.
        // Journal values always win over snapshot values.
        private static void MergeDeltaJournalIntoSave(List<ObjectSave> objects)
        {
            // Captured journal entries are applied in order, so when the same member path appears
            // several times, the last entry's value is kept.
            var journalEntries = DeltaJournal.Capture();
            if (journalEntries == null || journalEntries.Count == 0) return;

            // If two objects share a GUID, the later one in the list is the one the journal writes
            // to.
            var objLookup = new Dictionary<string, ObjectSave>(StringComparer.Ordinal);
            for (int i = 0; i < objects.Count; i++)
            {
                var o = objects[i];
                if (o != null && !string.IsNullOrEmpty(o.objectGuid)) objLookup[o.objectGuid] = o;
            }

            for (int i = 0; i < journalEntries.Count; i++)
            {
                var e = journalEntries[i];
                if (e == null || string.IsNullOrEmpty(e.objectGuid)) continue;
                // Journal entries for objects not already in the list are dropped; this method
                // never adds objects.
                if (!objLookup.TryGetValue(e.objectGuid, out var obj)) continue;

                // The key is rebuilt in the same "guid|aqn" form used by saves, and a component is
                // matched by exact ordinal equality on that key.
                var compKey = e.componentGuid + "|" + e.componentAqn;
                ComponentSave compSave = null;
                if (obj.components == null) obj.components = new List<ComponentSave>();
                for (int c = 0; c < obj.components.Count; c++)
                {
                    var cs = obj.components[c];
                    if (cs != null && string.Equals(cs.compKey, compKey, StringComparison.Ordinal))
                    { compSave = cs; break; }
                }
                // A component the snapshot lacks is created with an empty entry list, so the
                // journal value can still be recorded.
                if (compSave == null)
                {
                    compSave = new ComponentSave { compKey = compKey, reflectionData = new JsonReflectionData { entries = new List<JsonMemberEntry>() } };
                    obj.components.Add(compSave);
                }

                if (compSave.reflectionData == null) compSave.reflectionData = new JsonReflectionData();
                compSave.reflectionData.entries ??= new List<JsonMemberEntry>();

                JsonMemberEntry entry = null;
                // Entries are matched on the raw path with no renderer-path normalisation, so a
                // differently spelled path adds a new entry instead of replacing one.
                for (int j = 0; j < compSave.reflectionData.entries.Count; j++)
                {
                    var je = compSave.reflectionData.entries[j];
                    if (je != null && je.path == e.path) { entry = je; break; }
                }
                if (entry == null)
                    compSave.reflectionData.entries.Add(new JsonMemberEntry { path = e.path, type = e.typeAqn, valueJson = e.valueJson });
                else
                { entry.type = e.typeAqn; entry.valueJson = e.valueJson; }
            }
        }

        /// <summary>
        /// Reports whether the component GUID is recorded for this manager in the active scene,
        /// using the index ComponentGuidIndex builds or returns for the loaded container. An empty
        /// GUID gives false without loading anything.
        /// </summary>
        public static bool HasComponentData(string profileName, string managerGuid, string componentGuid)
        {
            if (string.IsNullOrEmpty(componentGuid)) return false;
            var csCfg = AutoSaveConfig.Instance;
            var container = LoadContainer(profileName, csCfg);
            if (container?.scenes == null) return false;

            // The scene comes from SceneManager's active scene here, not from the manager's own
            // scene as in PrepareRunnerBlobFor.
            var active = SceneManager.GetActiveScene().name;
            var gidx = ComponentGuidIndex.GetOrBuild(container, active, managerGuid);
            return gidx.Contains(componentGuid);
        }

        /// <summary>
        /// Reports whether the active scene's block in the saved container has an entry for
        /// managerGuid.
        /// </summary>
        public static bool HasManagerData(string profileName, string managerGuid)
        {
            var csCfg = AutoSaveConfig.Instance;
            var container = LoadContainer(profileName, csCfg);
            if (container == null) return false;

            // Legacy containers are not migrated here, so a file that has only the flat managers
            // list reports no manager data.
            if (container.scenes == null || container.scenes.Count == 0) return false;

            var active = SceneManager.GetActiveScene().name;
            for (int i = 0; i < container.scenes.Count; i++)
            {
                var s = container.scenes[i];
                // Scene names must match exactly under ordinal comparison, with none of the
                // fallbacks PrepareRunnerBlobFor uses.
                if (s == null || !string.Equals(s.sceneName, active, StringComparison.Ordinal)) continue;
                if (s.managers == null) continue;
                for (int j = 0; j < s.managers.Count; j++)
                {
                    var m = s.managers[j];
                    if (m == null) continue;
                    if (m.managerGuid == managerGuid) return true;
                }
            }
            return false;
        }
        // Returns true when the component's serialised __isDestroyed flag is set.
        private static bool ComponentWasDestroyed(ComponentSave cs)
        {
            // Only the first "__isDestroyed" entry is read; a component with no such entry counts
            // as not destroyed.
            var entries = cs?.reflectionData?.entries;
            if (entries == null) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (e == null || e.path != "__isDestroyed") continue;
                var val = ReflectionJsonUtility.JsonToValue(e.valueJson, e.type);
                // Convert.ToBoolean returns false for a null value, so an entry that parses to
                // null means not destroyed.
                return Convert.ToBoolean(val);
            }
            return false;
        }

        // Returns true when the ObjectSave contains a Transform whose __isDestroyed == true.
        // Transform is the canonical signal that the GameObject was destroyed at save time.
        private static bool WholeObjectWasDestroyed(ObjectSave obj)
        {
            // Only Transform or RectTransform-derived components count; a destroyed flag on any
            // other component leaves the object in place.
            if (obj?.components == null) return false;
            foreach (var cs in obj.components)
            {
                var t = SafeResolveType(GetAqnFromCompKey(cs?.compKey));
                if (t != typeof(Transform) && (t == null || !typeof(RectTransform).IsAssignableFrom(t))) continue;
                if (ComponentWasDestroyed(cs)) return true;
            }
            return false;
        }

        // Extract the AQN portion (second '|'-separated field) from a compKey.
        private static string GetAqnFromCompKey(string compKey)
        {
            // For "abc|Game.Door, Assembly-CSharp" this returns "Game.Door, Assembly-CSharp"; a
            // key with no '|' returns null.
            if (string.IsNullOrEmpty(compKey)) return null;
            var parts = compKey.Split('|');
            return parts.Length > 1 ? parts[1] : null;
        }

        // Safely resolve a Type from an AssemblyQualifiedName, falling back to
        // iterating AppDomain assemblies for types that can't be resolved directly.
        private static Type SafeResolveType(string aqn)
        {
            if (string.IsNullOrEmpty(aqn)) return null;
            // Type.GetType with throwOnError false returns null instead of throwing when the name
            // cannot be resolved.
            var t = Type.GetType(aqn, throwOnError: false);
            if (t != null) return t;

            // Fallback: strip assembly qualification, match by full name only.
            var nameOnly = aqn.Split(',')[0].Trim();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var tt = asm.GetType(nameOnly, throwOnError: false);
                    if (tt != null) return tt;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// True for Transform itself and for RectTransform or any subclass; unresolvable names give
        /// false.
        /// </summary>
        private static bool IsTransformLike(string aqn)
        {
            var t = SafeResolveType(aqn);
            return t == typeof(Transform) || (t != null && typeof(RectTransform).IsAssignableFrom(t));
        }

        /// <summary>
        /// Builds the blob handed to the runner. Lists are new, and generic and hook records are
        /// new objects, while member entries are the same objects held in new lists.
        /// </summary>
        private static ManagerSave BuildRunnerSafeCopy(ManagerSave src)
        {
            // Shallow copy manager + clone lists to keep the JSON snapshot stable
            var copy = new ManagerSave
            {
                managerGuid = src.managerGuid,
                removedComponentGuids = new List<string>(src.removedComponentGuids ?? new List<string>()),
                generics = src.generics != null ? new List<GenericSave>(src.generics.Select(g => new GenericSave { key = g.key, jsonData = g.jsonData })) : new List<GenericSave>(),
                hooks    = src.hooks    != null ? new List<HookSave>   (src.hooks.Select(h    => new HookSave    { guid = h.guid, json = h.json }))        : new List<HookSave>(),
                objects  = new List<ObjectSave>()
            };

            // Objects whose Transform was flagged destroyed are left out entirely, and the
            // remaining objects keep their GUID, hierarchy and sibling data.
            foreach (var obj in src.objects ?? Enumerable.Empty<ObjectSave>())
            {
                // Skip objects that were fully destroyed at save time (Transform.__isDestroyed == true).
                if (WholeObjectWasDestroyed(obj)) continue;

                var o = new ObjectSave
                {
                    objectGuid = obj.objectGuid,
                    hierarchyPath = obj.hierarchyPath,
                    parentGuid = obj.parentGuid,
                    siblingIndex = obj.siblingIndex,
                    name = obj.name,
                    components = new List<ComponentSave>()
                };

                foreach (var cs in obj.components ?? Enumerable.Empty<ComponentSave>())
                {
                    var aqn = GetAqnFromCompKey(cs?.compKey);

                    // Transform-like and destroyed components are left out of the runner copy.
                    if (IsTransformLike(aqn) || ComponentWasDestroyed(cs)) continue;

                    // Meta entries for destroyed state and active state are removed, so the runner
                    // only writes real members.
                    var filtered = cs?.reflectionData?.entries?
                        .Where(e => e != null && e.path != "__isDestroyed" && e.path != "__activeSelf")
                        .ToList();

                    o.components.Add(new ComponentSave
                    {
                        compKey = cs.compKey,
                        jsonData = cs.jsonData,
                        reflectionData = new JsonReflectionData
                        {
                            entries = filtered ?? new List<JsonMemberEntry>()
                        }
                    });
                }

                copy.objects.Add(o);
            }

            return copy;
        }

        /// <summary>
        /// A coroutine that applies one manager blob to live components over several frames. The
        /// apply jobs are built on its first step; then each job parses its value, reads the
        /// current value, and writes only when the two differ. onProgress receives done, total and
        /// a label for every job, including failed and skipped ones.
        /// </summary>
        public static System.Collections.IEnumerator ApplyValuesWithDependenciesBatched(
    AutoSaveComponents mgr,
    ManagerSave mgrBlob,
    int batchSize,
    float maxMsPerFrame,
    Action<int, int, string> onProgress = null)
        {
            if (mgr == null || mgrBlob == null) yield break;

            // Component lookup
            var compByGuid = new Dictionary<string, Component>(mgr.componentProfiles.Count);
            // Removed profiles and destroyed components are left out; if two profiles share a
            // GUID, the later one is used.
            for (int i = 0; i < mgr.componentProfiles.Count; i++)
            {
                var p = mgr.componentProfiles[i];
                if (p == null || p.isRemoved) continue;
                var c = p.component;
                if (c && !string.IsNullOrEmpty(p.guid))
                    compByGuid[p.guid] = c;
            }

            // Every job is queued before any value is parsed or written, so problems in the JSON
            // show up only when a job runs.
            var jobs = new Queue<(Component comp, string path, string aqn, string json, string label)>();
            {
                var objs = mgrBlob?.objects;
                if (objs != null)
                {
                    for (int oi = 0; oi < objs.Count; oi++)
                    {
                        var o = objs[oi];
                        if (o?.components == null) continue;

                        var comps = o.components;
                        for (int ci = 0; ci < comps.Count; ci++)
                        {
                            var cs = comps[ci];
                            if (cs == null || string.IsNullOrEmpty(cs.compKey)) continue;

                            string compGuid;
                            int pIdx = cs.compKey.IndexOf('|');
                            // The component GUID is the text before the first '|'; a key that has
                            // no '|', or that starts with one, is used whole.
                            compGuid = pIdx > 0 ? cs.compKey.Substring(0, pIdx) : cs.compKey;

                            // Saved components with no live match in this manager are skipped
                            // without a warning.
                            if (!compByGuid.TryGetValue(compGuid, out var comp) || !comp) continue;

                            var entries = cs.reflectionData?.entries;
                            if (entries == null || entries.Count == 0) continue;

                            // Pre-size indexed collections
                            foreach (var kv in GroupEntriesByRoot(comp, entries))
                            {
                                // PreSizeIndexedMember runs for each root group before any entry
                                // of this component is queued.
                                var root = kv.root;
                                var group = kv.entries;
                                PreSizeIndexedMember(comp, root, group);
                            }

                            // Per component, only the first entry for each normalised path is
                            // queued, as in the dedupe pass of PrepareRunnerBlobFor.
                            var writtenNorm = new HashSet<string>(StringComparer.Ordinal);
                            for (int ei = 0; ei < entries.Count; ei++)
                            {
                                var e = entries[ei];
                                if (e == null || string.IsNullOrEmpty(e.path)) continue;
                                if (IsMetaPath(e.path)) continue;

                                var normPath = NormalizeRendererPath(comp, e.path);
                                if (!writtenNorm.Add(normPath)) continue; // only apply once per normalized path

                                // Material paths on renderers are skipped
                                if (comp is Renderer &&
                                   (e.path.StartsWith("material", StringComparison.Ordinal) ||
                                    e.path.StartsWith("sharedMaterial", StringComparison.Ordinal) ||
                                    e.path.StartsWith("sharedMaterials", StringComparison.Ordinal)))
                                {
                                    continue;
                                }

                                // The label has the form "ObjectName/TypeName.path" and is used
                                // for progress reports and failure warnings.
                                var label = comp.gameObject.name + "/" + comp.GetType().Name + "." + normPath;
                                jobs.Enqueue((comp, normPath, e.type, e.valueJson, label));
                            }
                        }
                    }
                }
            }

            int total = jobs.Count;
            // With nothing to apply, the coroutine ends without yielding a frame or logging
            // completion.
            if (total == 0) yield break;

            int done = 0;
            // The budget is at least 0.5 ms and the batch size at least 1, so a zero or negative
            // argument cannot stall the loop.
            float budget = Mathf.Max(0.5f, maxMsPerFrame);
            var frameTimer = Stopwatch.StartNew();
            batchSize = Mathf.Max(1, batchSize);

            while (jobs.Count > 0)
            {
                // The timer restarts only after a yield, so batches that end under budget add up
                // until the frame has spent it.
                for (int processed = 0; processed < batchSize && jobs.Count > 0; processed++)
                {
                    // Jobs run in queue order: objects in blob order, then components, then
                    // entries.
                    var (comp, path, aqn, json, label) = jobs.Dequeue();

                    bool skipped = false;
                    try
                    {
                        // Parse JSON
                        var jobTarget = ReflectionJsonUtility.JsonToValue(json, aqn);

                        // When the current value is already equal enough to the target, the write
                        // is skipped and the progress label ends with " (skipped)".
                        var currentValue = ReflectionPathUtility.GetValueByPath(comp, path);
                        // Skip no-ops
                        if (AreEqualEnough(currentValue, jobTarget))
                        {
                            skipped = true;
                        }
                        else
                        {
                            //Actual direct application
                            ReflectionPathUtility.SetValueByPath(comp, path, jobTarget);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed job is logged and counted as done, so one bad value never stops
                        // the remaining jobs.
                        ASLog.Warn($"Apply failed at {label}: {ex.Message}");
                    }
                    finally
                    {
                        // done is counted in finally, so it always reaches total once the queue is
                        // empty.
                        done++;
                        onProgress?.Invoke(done, total, skipped ? label + " (skipped)" : label);
                    }

                    // Yield if over budget
                    if (frameTimer.Elapsed.TotalMilliseconds >= budget)
                    {
                        // For example, with a 2 ms budget and jobs taking about 0.1 ms each, this
                        // yields after roughly 20 jobs, whatever the batch size.
                        yield return null;
                        frameTimer.Restart();
                    }
                }

                // Yield between batches if frame budget was exceeded
                if (frameTimer.Elapsed.TotalMilliseconds >= budget)
                {
                    // A second check after each batch yields if the budget is already spent, and
                    // the timer restarts after the pause.
                    yield return null;
                    frameTimer.Restart();
                }
            }

            // Runs only after the queue is empty, so the logged counts always match.
            ASLog.Log($"Batched apply complete: {done}/{total} entries.");
        }
    }
}

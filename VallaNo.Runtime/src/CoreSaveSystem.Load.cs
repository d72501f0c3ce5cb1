/*
 * Restores saved component state into a scene's save managers, and reads or writes per-manager
 * flags in a profile's save container. LoadManagerByFields reads the profile text, can check it
 * with KeyM, and parses it into a ProfileSave. It then picks the scene block and the manager
 * block, normalizes and deduplicates member entries, rehydrates components and restores hook data.
 * Last, it hands a copy of the manager block to an AsyncApplyRunner set up with batch sizes and a
 * per-frame time budget. Renderer material paths are rewritten to one 'materials' form so that
 * aliases meet under a single key. The flag and lookup helpers view a container either by scene or
 * flattened, where a GUID found in several places resolves to the copy with the most objects.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace VallaNo.Runtime
{
    public static partial class CoreSaveSystem
    {
        /// Ensures target member is sized for indices found under <path>[i] in entries.
        /// Handles arrays, Lists, and UnityEngine.Renderer materials.
        public static void PreSizeIndexedMember(Component target, string member, System.Collections.Generic.List<JsonMemberEntry> entries)
        {
            // With no target, no member name or no entries, the method returns and nothing is
            // sized.
            if (target == null || string.IsNullOrEmpty(member) || entries == null || entries.Count == 0) return;

            // 1) Find max index needed for this member
            int maxIndex = -1;
            // The '[' is part of the prefix, so member 'items' matches 'items[3].x' but not
            // 'itemsB[3]' or a bare 'items'.
            string prefix = member + "[";
            foreach (var e in entries)
            {
                if (e == null || string.IsNullOrEmpty(e.path)) continue;
                if (e.path.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // read digits inside [ ]
                    int start = prefix.Length;
                    // Only the first bracket pair after the member counts, so 'items[2][5]' yields
                    // 2. A path like 'items[]' is skipped because close is not past start, and
                    // 'items[x]' is skipped because the text does not parse.
                    int close = e.path.IndexOf(']', start);
                    if (close > start)
                    {
                        if (int.TryParse(e.path.Substring(start, close - start), out var idx))
                            if (idx > maxIndex) maxIndex = idx;
                    }
                }
            }
            // Example: entries 'items[3].x' and 'items[7]' give maxIndex 7, so the collection is
            // made to hold 8 slots below. With no matching entry the member is left alone.
            if (maxIndex < 0) return;

            // 2) Special-case UnityEngine.Renderer.materials via sharedMaterials
            if (target is Renderer rend && member == nameof(Renderer.materials))
            {
                // Renderer materials are sized through sharedMaterials, with a null array treated
                // as empty. Example: two shared slots and maxIndex 3 resize to four, and the new
                // slots hold null. The array is only grown, never shrunk.
                var mats = rend.sharedMaterials ?? System.Array.Empty<Material>();
                if (mats.Length <= maxIndex)
                {
                    System.Array.Resize(ref mats, maxIndex + 1);
                    rend.sharedMaterials = mats; // resize shared sockets
                }
                return;
            }

            // 3) General: arrays/lists via reflection/metadata
            var t = target.GetType();
            // Both a field and a property are looked up, public or not. Get and Set below prefer
            // the field whenever one exists.
            var fi = t.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var pi = t.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            object Get() => fi != null ? fi.GetValue(target)
                        : pi != null && pi.CanRead ? pi.GetValue(target)
                        : null;

            // Writes through the field if one was found, else through a writable property. With
            // neither, the value is dropped and the member keeps its old collection.
            void Set(object v)
            {
                if (fi != null) fi.SetValue(target, v);
                else if (pi != null && pi.CanWrite) pi.SetValue(target, v);
            }

            var cur = Get();
            // A null collection is created at full size from the declared type. That is either an
            // array of maxIndex + 1 default elements, or a new List of the generic argument
            // (object when not generic) filled with defaults: zero-like values for value types and
            // null for reference types.
            if (cur == null)
            {
                var ft = fi != null ? fi.FieldType : pi?.PropertyType;
                if (ft == null) return;
                if (ft.IsArray)
                {
                    var elem = ft.GetElementType();
                    Set(System.Array.CreateInstance(elem, maxIndex + 1));
                }
                else if (typeof(System.Collections.IList).IsAssignableFrom(ft))
                {
                    var elem = ft.IsGenericType ? ft.GetGenericArguments()[0] : typeof(object);
                    var list = (System.Collections.IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(elem));
                    for (int i = 0; i <= maxIndex; i++) list.Add(elem.IsValueType ? Activator.CreateInstance(elem) : null);
                    Set(list);
                }
                // Nothing further is needed after creating a collection, since it was built at the
                // required size.
                return;
            }

            // An existing array cannot grow in place. A larger one is made, the old elements are
            // copied to its front, and the new array is written back through Set.
            if (cur is System.Array arr)
            {
                // GROW only
                if (arr.Length <= maxIndex)
                {
                    var elem = cur.GetType().GetElementType();
                    var newArr = System.Array.CreateInstance(elem, maxIndex + 1);
                    System.Array.Copy(arr, newArr, arr.Length);
                    Set(newArr);
                }
            }
            else if (cur is System.Collections.IList list)
            {
                // A list grows in place by appending default elements until index maxIndex exists,
                // so no Set is needed. A list that is already long enough is left as is.
                var elem = list.GetType().IsGenericType ? list.GetType().GetGenericArguments()[0] : typeof(object);
                while (list.Count <= maxIndex)
                    list.Add(elem.IsValueType ? Activator.CreateInstance(elem) : null);
            }
        }
        
        // Only remap renderer material aliases; leave other paths untouched
        public static string NormalizeRendererPath(Component c, string path)
        {
            // Only Renderer components are remapped, and all three aliases end in one 'materials'
            // form. Examples: 'sharedMaterials[2].color' becomes 'materials[2].color',
            // 'sharedMaterial.color' becomes 'materials.color', and 'material[0]' becomes
            // 'materials[0]'.
            if (c is Renderer)
            {
                // sharedMaterials must be tested before sharedMaterial, which is its prefix. The
                // other order would turn 'sharedMaterials[0]' into 'materialss[0]'.
                if (path.StartsWith("sharedMaterials", System.StringComparison.Ordinal))
                    return "materials" + path.Substring("sharedMaterials".Length);
                if (path.StartsWith("sharedMaterial", System.StringComparison.Ordinal))
                    return "materials" + path.Substring("sharedMaterial".Length);
                // The second test keeps a path already in 'materials' form from being matched as
                // 'material' plus 's' and rewritten again.
                if (path.StartsWith("material", System.StringComparison.Ordinal) && !path.StartsWith("materials", System.StringComparison.Ordinal))
                    return "materials" + path.Substring("material".Length);
            }
            return path;
        }
        
        /// <summary>
        /// Does the same remap from the saved type text instead of a live component. The text must
        /// contain one of the four listed Renderer type names. Only paths where '[' or '.' follows
        /// the alias are rewritten, so a bare 'material' stays as it is.
        /// </summary>
        static string NormalizeRendererPathByTypeAqn(string aqn, string path)
        {
            if (string.IsNullOrEmpty(aqn)) return path;
            if (aqn.IndexOf("UnityEngine.Renderer", StringComparison.Ordinal) < 0 &&
                aqn.IndexOf("UnityEngine.MeshRenderer", StringComparison.Ordinal) < 0 &&
                aqn.IndexOf("UnityEngine.SkinnedMeshRenderer", StringComparison.Ordinal) < 0 &&
                aqn.IndexOf("UnityEngine.ParticleSystemRenderer", StringComparison.Ordinal) < 0)
                return path;

            // Each test includes the following '[' or '.', so 'material[' cannot match
            // 'materials[' and 'sharedMaterial[' cannot match 'sharedMaterials['. The order of
            // these tests therefore does not change the result.
            if (path.StartsWith("material[", StringComparison.Ordinal))
                return "materials" + path.Substring("material".Length);
            if (path.StartsWith("sharedMaterials[", StringComparison.Ordinal))
                return "materials" + path.Substring("sharedMaterials".Length);
            if (path.StartsWith("sharedMaterial[", StringComparison.Ordinal))
                return "materials" + path.Substring("sharedMaterial".Length);
            if (path.StartsWith("material.", StringComparison.Ordinal))
                return "materials" + path.Substring("material".Length);
            if (path.StartsWith("sharedMaterial.", StringComparison.Ordinal))
                return "materials" + path.Substring("sharedMaterial".Length);

            return path;
        }
        
        /// Load one manager's data for the current save format:
        /// ProfileSave { lastSceneName, List<SceneSave>, List<ManagerSave> legacy }
        public static void LoadManagerByFields(
            string profileName,
            AutoSaveComponents mgr,
            bool skipIfSceneMismatch = true,
            Action<AutoSaveComponents> onCompleted = null,
            bool fieldByField = true,
            float? msPerFrameOverride = null,
            int? fixedBatchOverride = null)
        {
            // Picks the scene block in falling preference. First comes the block named like the
            // manager's own scene, and when strict nothing else is allowed. Otherwise it tries the
            // block named by lastSceneName, then the only block if there is exactly one, then the
            // first non-null block. Example: not strict, active 'Level2', lastSceneName 'Level1',
            // blocks 'Level1' and 'Menu' gives 'Level1'.
            SceneSave FindSceneForLoad(ProfileSave container, string activeSceneName, bool strictToActive)
            {
                if (container?.scenes == null || container.scenes.Count == 0) return null;

                var s = container.scenes.FirstOrDefault(sc => sc != null && sc.sceneName == activeSceneName);
                if (s != null) return s;

                if (strictToActive) return null;

                if (!string.IsNullOrEmpty(container.lastSceneName))
                {
                    s = container.scenes.FirstOrDefault(sc => sc != null && sc.sceneName == container.lastSceneName);
                    if (s != null) return s;
                }

                if (container.scenes.Count == 1) return container.scenes[0];

                return container.scenes.FirstOrDefault(sc => sc != null);
            }

            // Matches by GUID. When nothing matches but the scene holds exactly one manager entry,
            // that entry is used whatever its GUID, so a lone saved manager is applied even to a
            // manager with a different GUID.
            ManagerSave FindManagerInScene(SceneSave scene, string managerGuid)
            {
                if (scene?.managers == null || scene.managers.Count == 0) return null;

                var m = scene.managers.FirstOrDefault(sm => sm != null && sm.managerGuid == managerGuid);
                if (m != null) return m;

                return (scene.managers.Count == 1) ? scene.managers[0] : null;
            }

            // Unity's object test also treats a destroyed manager as absent. This exit, unlike the
            // later ones, does not invoke onCompleted.
            if (!mgr) return;

            // Both lists are created if null, since the removal pass and rehydration below read
            // and change them.
            mgr.componentList = mgr.componentList ?? new System.Collections.Generic.List<UnityEngine.Component>();
            mgr.componentProfiles = mgr.componentProfiles ?? new System.Collections.Generic.List<ComponentProfile>();

            var cfg = AutoSaveConfig.Instance;
            // Timing covers only the work done in this call. The finally block logs it whichever
            // path leaves the try.
            var sw  = Stopwatch.StartNew();

            try
            {
                // Runs before any early return, so the CancelFor call happens even when this load
                // ends without starting a new runner.
                AsyncApplyRunner.CancelFor(mgr);

                // The manager's own scene names its block, as on save.
                var activeScene = mgr.gameObject.scene.name;
                ManagerSave targetManager = null;

                // An empty or absent text ends the load with onCompleted, as every later early
                // exit does.
                var raw = ReadSaveFile(profileName, cfg);
                if (string.IsNullOrEmpty(raw))
                {
                    ASLog.Log($"No save file for profile '{profileName}'.");
                    onCompleted?.Invoke(mgr);
                    return;
                }
                
                // The sidecar is looked up first as '<profile>.json.keym' beside the SavePath
                // result, then at SavePath(profile, '.keym'). Any exception inside this block,
                // including from reading the sidecar, is logged as a warning, and loading carries
                // on to parsing.
                if (cfg.keyMVerifyOnLoad)
                {
                    try
                    {
                        string saveKeyMPath = SavePath(profileName, ".keym");
                        string altPath      = Path.Combine(Path.GetDirectoryName(saveKeyMPath) ?? string.Empty, profileName + ".json.keym");
                        string keyMPath     = File.Exists(altPath) ? altPath : (File.Exists(saveKeyMPath) ? saveKeyMPath : null);

                        // Where the settings sign every save, a missing sidecar cannot show the
                        // file authentic: the check below runs without one and fails.
                        if (keyMPath == null && !cfg.keyMWriteOnSave)
                        {
                            ASLog.Log($"KeyM file not found for profile '{profileName}' (verification skipped).");
                        }
                        else
                        {
                            string kmText = keyMPath != null ? File.ReadAllText(keyMPath) : null;

                            // The extra data passed to VerifyText comes from config: the build
                            // GUID (null when Unity reports an empty one), the custom string
                            // (empty when unset), or null for any other source.
                            string aad = cfg.keyMAadSource switch
                            {
                                KeyMAadSource.BuildGUID => string.IsNullOrEmpty(Application.buildGUID)
                                    ? null
                                    : Application.buildGUID,
                                KeyMAadSource.Custom => cfg.keyMCustomAad ?? string.Empty,
                                _ => null
                            };

                            ConfigureKeyMIfNeeded(cfg);
                            if (!KeyM.VerifyText(raw, kmText, aad, out int badLine, out int badIndex))
                            {
                                ASLog.Warn($"KeyM verification FAILED (line {badLine}, index {badIndex}).");

                                // Failure is handled in priority order: removing the profile wins
                                // over blocking. With neither flag set, the warning is logged and
                                // loading continues.
                                if (cfg.keyMFailRemoveProfile)
                                {
                                    try
                                    {
                                        // Deletes the whole directory holding the profile's .bin
                                        // save, recursively, along with any '<profile>.bin'
                                        // directly under persistentDataPath. An error here is
                                        // logged and the load still stops.
                                        string dir = Path.GetDirectoryName(SavePath(profileName, ".bin"));
                                        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                                            Directory.Delete(dir, recursive: true);

                                        string ppPath = Path.Combine(Application.persistentDataPath, profileName + ".bin");
                                        if (File.Exists(ppPath)) File.Delete(ppPath);

                                        ASLog.Log($"Profile '{profileName}' removed due to KeyM failure.");
                                    }
                                    catch (Exception ex)
                                    {
                                        ASLog.Error($"Failed to remove tampered profile '{profileName}': {ex.Message}");
                                    }

                                    onCompleted?.Invoke(mgr);
                                    return;
                                }

                                if (cfg.keyMFailBlocksLoad)
                                {
                                    ASLog.Warn($"Load blocked for profile '{profileName}' due to KeyM failure.");
                                    onCompleted?.Invoke(mgr);
                                    return;
                                }

                                ASLog.Warn("Proceeding to load despite KeyM failure (per config).");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ASLog.Warn($"KeyM verify error: {ex.Message}");
                    }
                }

                // JsonUtility fills a ProfileSave from the text. Invalid JSON that throws reaches
                // the outer catch, which logs it and also invokes onCompleted.
                var container = JsonUtility.FromJson<ProfileSave>(raw);
                if (container == null)
                {
                    ASLog.Warn($"Malformed save container for profile '{profileName}'.");
                    onCompleted?.Invoke(mgr);
                    return;
                }

                MigrateLegacyManagers(container, activeScene);
                
                // With skipIfSceneMismatch true, only a block named like the manager's own scene
                // is accepted.
                var scene = FindSceneForLoad(container, activeScene, skipIfSceneMismatch);
                if (scene == null)
                {
                    ASLog.Log($"No scene block for '{activeScene}' in save (strict={skipIfSceneMismatch}).");
                    onCompleted?.Invoke(mgr);
                    return;
                }

                targetManager = FindManagerInScene(scene, mgr.ManagerGuid);
                if (targetManager == null)
                {
                    ASLog.Log($"No block for Manager {mgr.ManagerGuid} in scene '{scene.sceneName}'.");
                    onCompleted?.Invoke(mgr);
                    return;
                }
                
                // Components recorded as removed are dropped from the profiles before rehydration.
                // Walking backwards keeps RemoveAt from skipping the element that moves into the
                // freed index. The componentList pass then drops entries Unity reports as null or
                // destroyed.
                if (targetManager.removedComponentGuids != null && mgr.componentProfiles != null)
                {
                    var removedSet = new HashSet<string>(targetManager.removedComponentGuids, StringComparer.Ordinal);
                    for (int i = mgr.componentProfiles.Count - 1; i >= 0; --i)
                    {
                        var prof = mgr.componentProfiles[i];
                        if (prof != null && !string.IsNullOrEmpty(prof.guid) && removedSet.Contains(prof.guid))
                        {
                            prof.isRemoved = true;
                            mgr.componentProfiles.RemoveAt(i);
                        }
                    }
                    mgr.componentList?.RemoveAll(c => !c);
                }
                
                // Each saved component's entries are normalized to the 'materials' path form and
                // deduplicated before rehydration, and the first entry for a path wins. Example:
                // 'sharedMaterials[0]' followed by 'materials[0]' leaves only the first, renamed
                // 'materials[0]'.
                foreach (var o in targetManager.objects ?? Enumerable.Empty<ObjectSave>())
                foreach (var c in o.components ?? Enumerable.Empty<ComponentSave>())
                    if (c?.reflectionData?.entries != null)
                    {
                        string aqn = null;
                        // The second '|'-separated field of compKey is taken as aqn. With fewer
                        // than two fields, aqn stays null and NormalizeRendererPathByTypeAqn
                        // returns paths unchanged.
                        var parts = c.compKey?.Split('|');
                        if (parts != null && parts.Length >= 2) aqn = parts[1];

                        if (c.reflectionData.entries.Count < 64)
                        {
                            // small: inline dedupe
                            var seen = new HashSet<string>(StringComparer.Ordinal);
                            var keep = new List<JsonMemberEntry>(c.reflectionData.entries.Count);
                            foreach (var e in c.reflectionData.entries)
                            {
                                // Entries with null or empty paths are left out of the kept list.
                                if (e == null || string.IsNullOrEmpty(e.path)) continue;
                                // Paths beginning with '__' skip renaming but are still
                                // deduplicated by exact text.
                                if (e.path.StartsWith("__", StringComparison.Ordinal))
                                {
                                    if (seen.Add(e.path))
                                        keep.Add(e);
                                    continue;
                                }
                                var newPath = NormalizeRendererPathByTypeAqn(aqn, e.path);
                                if (seen.Add(newPath))
                                {
                                    // if path changed, clone with new path; otherwise reuse
                                    if (newPath == e.path)
                                        keep.Add(e);
                                    else
                                        keep.Add(new JsonMemberEntry { path = newPath, type = e.type, valueJson = e.valueJson });
                                }
                            }
                            c.reflectionData.entries = keep;
                        }
                        else
                        {
                            // large: shared normalize + dedupe helper
                            NormalizeAndDedupeEntries(c, aqn);
                        }
                    }
                
                // Runs after entry cleanup and ahead of rehydration.
                DeduplicateObjectsByGuid(targetManager) ;
                
                AutoSaveRehydrateUtility.RehydrateManagerObjects(targetManager, mgr.componentList, mgr.componentProfiles, true);

                AutoSaveRehydrateUtility.PruneEmptyArtifacts(mgr.componentProfiles, mgr.componentList);

                try
                {
                    // ClearData is found by reflection whatever its visibility. If it is absent,
                    // GetMethod returns null and the call is skipped, and any exception it throws
                    // is swallowed.
                    typeof(AutoSaveHookRegistry).GetMethod("ClearData", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
                } catch { /*fail silently*/ }
                // Saved hooks are copied into HookDataEntry items, guid to hookGuid and json to
                // jsonPayload. With no hooks list, SetHookData is not called.
                if (targetManager.hooks != null)
                {
                    var list = new List<HookDataEntry>(targetManager.hooks.Count);
                    foreach (var h in targetManager.hooks)
                        list.Add(new HookDataEntry { hookGuid = h.guid, jsonPayload = h.json });
                    mgr.SetHookData(list);
                }


                // Build a runner-safe copy
                var safeCopy = BuildRunnerSafeCopy(targetManager);

                // Batching
                var b = mgr.batch;
                // The runner starts with the manager's batch size, frame budget and logging flag.
                // The remaining batch settings are copied right after.
                var runner = AsyncApplyRunner.StartFor(
                    mgr, safeCopy,
                    b.fixedBatchSize, b.msPerFrame, b.logTimings);

                runner.autoBatch    = b.autoBatch;
                runner.targetFrames = b.targetFrames;
                runner.minBatch     = b.minBatch;
                runner.maxBatch     = b.maxBatch;
                runner.fixedBatchSize  = b.fixedBatchSize;

                if (fieldByField)
                {
                    // Force small fixed batches and a tight frame budget
                    runner.autoBatch      = false;
                    // Field-by-field mode turns off auto batching and clamps the overrides. No
                    // override gives batches of 1 and 0.75 ms per frame. A batch override of 5000
                    // becomes 1024, and a budget of 0.1 ms becomes 0.25 ms.
                    runner.fixedBatchSize = Mathf.Clamp(fixedBatchOverride ?? 1, 1, 1024);
                    runner.msPerFrame     = Mathf.Max(0.25f, msPerFrameOverride ?? 0.75f);
                }
                else
                {
                    // Otherwise only supplied overrides change the runner. The budget keeps its
                    // 0.25 ms floor, and a batch override turns off auto batching, with a floor of
                    // 1 and no upper bound.
                    if (msPerFrameOverride.HasValue)
                        runner.msPerFrame = Mathf.Max(0.25f, msPerFrameOverride.Value);

                    if (fixedBatchOverride.HasValue)
                    {
                        runner.autoBatch      = false;
                        runner.fixedBatchSize = Mathf.Max(1, fixedBatchOverride.Value);
                    }
                }

                // On success, onCompleted is invoked by the runner when it finishes, not by this
                // method, unless the runner already finished inside StartFor (its planner can end
                // before the first drain) and raised Completed before anyone subscribed.
                if (onCompleted != null)
                {
                    if (runner.IsDone) onCompleted(mgr);
                    else runner.Completed += onCompleted;
                }
                return;
            } 
            catch (Exception ex)
            {
                // Any exception escaping the steps above is logged with its full text, and
                // completion is still reported.
                ASLog.Error($"LoadManagerByFields failed: {ex}");
                onCompleted?.Invoke(mgr);
                return;
            }
            finally
            {
                sw.Stop();
                // The scene in this log is the active scene, which can differ from the manager's
                // own scene used for the lookup.
                ASLog.Log($"LoadManagerByFields finished in {sw.ElapsedMilliseconds} ms " +
                              $"(profile='{profileName}', scene='{SceneManager.GetActiveScene().name}', manager={mgr?.ManagerGuid})");
            }
        }

        // Reads the save text and loads the container, flattened to profile-level managers.
        private static ProfileSave LoadProfileData(string profile, AutoSaveConfig cfg)
        {
            // Returns null when the text is empty or does not parse to a container. Otherwise the
            // container comes back with its scenes merged into managers and scenes set to null.
            string text = ReadSaveFile(profile, cfg);
            if (string.IsNullOrEmpty(text)) return null;

            var container = JsonUtility.FromJson<ProfileSave>(text);
            if (container == null) return null;

            // ✨ Flatten scenes into profile-level managers
            FlattenScenesIntoManagers(container);

            return container;
        }

        /// <summary>
        /// Merges scene-scoped manager blocks into container.managers keyed by managerGuid,
        /// starting from any flat managers already present. Blocks with a null or empty GUID are
        /// dropped. On a GUID clash the block with strictly more objects wins, so on a tie the
        /// earlier one stays. Example: flat A with 3 objects, scene1 A with 5 and scene2 A with 5
        /// leaves scene1's A.
        /// </summary>
        private static void FlattenScenesIntoManagers(ProfileSave container)
        {
            if (container == null) return;

            // A container without scene blocks keeps its managers, with null replaced by an empty
            // list.
            if (container.scenes == null || container.scenes.Count == 0)
            {
                // already flat or empty — normalize
                container.managers ??= new List<ManagerSave>();
                return;
            }

            container.managers ??= new List<ManagerSave>();

            var byGuid = new Dictionary<string, ManagerSave>(StringComparer.Ordinal);
            if (container.managers != null)
            {
                foreach (var m in container.managers)
                    if (m != null && !string.IsNullOrEmpty(m.managerGuid))
                        byGuid[m.managerGuid] = m;
            }

            // Merge scene-scoped managers (keep "bigger" if conflicts)
            foreach (var scene in container.scenes)
            {
                if (scene?.managers == null) continue;
                foreach (var sceneMgr in scene.managers)
                {
                    if (sceneMgr == null || string.IsNullOrEmpty(sceneMgr.managerGuid)) continue;
                    if (!byGuid.TryGetValue(sceneMgr.managerGuid, out var existing))
                    {
                        byGuid[sceneMgr.managerGuid] = sceneMgr;
                    }
                    else
                    {
                        // Prefer the manager with more serialized objects if both exist
                        var aCount = sceneMgr.objects?.Count ?? 0;
                        var bCount = existing.objects?.Count ?? 0;
                        if (aCount > bCount) byGuid[sceneMgr.managerGuid] = sceneMgr;
                    }
                }
            }

            // The container is changed in place: afterwards callers see only managers, and scenes
            // is null.
            container.managers = byGuid.Values.ToList();   // replace with flattened
            container.scenes = null;                        //  remove legacy scene buckets
        }

        /// <summary>
        /// Checks whether the save contains a non-empty boolean flag for the given manager.
        /// Convention: flags are stored as ManagerSave.generics[] entries with key "flag:<name>" and jsonData "true"/"false".
        /// </summary>
        public static bool TryReadManagerFlag(string profileName, string managerGuid, string flagName, out bool value)
        {
            // value is false on every path that returns false, so callers get a defined value even
            // when no flag is found.
            value = false;
            if (string.IsNullOrEmpty(profileName) || string.IsNullOrEmpty(managerGuid) || string.IsNullOrEmpty(flagName))
                return false;

            var cfg = AutoSaveConfig.Instance;
            var container = LoadContainer(profileName, cfg);
            if (container == null) return false;

            // Flattening finds the flag whichever scene holds the manager. When several blocks
            // share the GUID, the one with the most objects is read.
            FlattenScenesIntoManagers(container);

            var manager = container.managers?.FirstOrDefault(m => m != null && m.managerGuid == managerGuid);
            if (manager?.generics == null) return false;

            var keyName = "flag:" + flagName;
            var gen = manager.generics.FirstOrDefault(g => g != null && g.key == keyName);
            if (gen == null || string.IsNullOrEmpty(gen.jsonData)) return false;

            // Flags are stored as "true"/"false" raw JSON tokens in the GenericSave format.
            // Be liberal: accept either raw true/false or quoted strings like "true"/"false"
            var raw = gen.jsonData.Trim();
            // The comparisons ignore case and surrounding whitespace, so ' "TRUE" ' yields true.
            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(raw, "\"true\"", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }

            if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase) || string.Equals(raw, "\"false\"", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }

            // fallback: try bool.TryParse on unquoted (JsonUtility can serialize as "true"/"false" strings)
            if (bool.TryParse(raw.Trim('\"'), out var parsed))
            {
                // This covers forms the exact checks miss, such as a single stray quote ('"true')
                // or spaces inside the quotes ('" false "'), since bool.TryParse trims whitespace.
                value = parsed;
                return true;
            }

            // Any other text, such as '1' or 'yes', counts as no flag: the method returns false
            // and value stays false.
            return false;
        }
        
        public static void SetManagerFlag(string profileName, string managerGuid, string flagName, bool value)
        {
            // Empty arguments make this a no-op, and nothing is written.
            if (string.IsNullOrEmpty(profileName) || string.IsNullOrEmpty(managerGuid) || string.IsNullOrEmpty(flagName))
                return;

            var cfg = AutoSaveConfig.Instance;
            ProfileSave container = null;

            // The sanitized key is used for both loading and writing, and the default profile key
            // replaces it when it is blank.
            profileName = ProfilePaths.SanitizeKey(profileName);
            if (string.IsNullOrWhiteSpace(profileName)) profileName = DefaultProfileKey;
            
            // With no readable container a fresh one is built, so the flag is written into a new
            // container.
            container = LoadContainer(profileName, cfg) ?? new ProfileSave();

            container.scenes ??= new();
            ManagerSave mgr = null;
            // The flag is written on the matching manager with the most objects across scenes,
            // the first of them on a tie, which is the one TryReadManagerFlag's flattened view
            // keeps. Managers with the same GUID in other scenes are not touched.
            foreach (var s in container.scenes)
            {
                if (s == null) continue;
                // Null manager lists are replaced with empty ones in every scene, and that change
                // is written back along with the flag.
                s.managers ??= new();
                var m = s.managers.FirstOrDefault(x => x != null && x.managerGuid == managerGuid);
                if (m != null && (mgr == null || (m.objects?.Count ?? 0) > (mgr.objects?.Count ?? 0))) mgr = m;
            }
            if (mgr == null)
            {
                // When no scene holds the manager, a '__global' scene block is added with a new
                // manager whose lists all start empty.
                var gScene = new SceneSave { sceneName = "__global", managers = new() };
                mgr = new ManagerSave { managerGuid = managerGuid, objects = new(), generics = new(), hooks = new(), removedComponentGuids = new() };
                gScene.managers.Add(mgr);
                container.scenes.Add(gScene);
            }
            mgr.generics ??= new();

            // The key and the bare 'true'/'false' text match what TryReadManagerFlag looks up and
            // accepts in its first checks.
            var keyName = "flag:" + flagName;
            var f = mgr.generics.FirstOrDefault(g => g != null && g.key == keyName);
            if (f == null)
            {
                f = new GenericSave
                {
                    key = keyName,
                    jsonData = (value ? "true" : "false")
                };
                mgr.generics.Add(f);
            }
            else
            {
                f.jsonData = (value ? "true" : "false");
            }

            // The whole container is written, not just the changed manager.
            WriteContainer(profileName, container, cfg);
        }
        
        /// True only if a MANAGER with this GUID exists in the selected profile (any scene).
        public static bool HasManagerDataExact(string profileName, string managerGuid)
        {
            var cfg = AutoSaveConfig.Instance;
            var container = LoadContainer(profileName, cfg);
            // An unreadable profile or an empty GUID gives false.
            if (container == null || string.IsNullOrEmpty(managerGuid)) return false;

            // Scenes first
            if (container.scenes != null)
            {
                // Any scene block holding the GUID answers true at once, without flattening.
                foreach (var s in container.scenes)
                {
                    if (s == null || s.managers == null) continue;
                    if (s.managers.Any(m => m != null && m.managerGuid == managerGuid)) return true;
                }
            }

            // Legacy flat managers fallback
            FlattenScenesIntoManagers(container);
            // Flattening alters only this loaded copy. The check then also covers flat managers
            // carried in the container.
            if (container.managers != null)
                return container.managers.Any(m => m != null && m.managerGuid == managerGuid);

            return false;
        }
        
        /// <summary>
        /// Merges scene blocks into flat managers by the same rule as FlattenScenesIntoManagers.
        /// Flat managers come first, null or empty GUIDs are skipped, only strictly more objects
        /// replace an entry, and scenes ends up null.
        /// </summary>
        static void FlattenToFlatManagers(ProfileSave container)
        {
            if (container == null) return;

            // already flattened or empty?
            if (container.scenes == null || container.scenes.Count == 0)
            {
                container.managers ??= new List<ManagerSave>();
                return;
            }

            // build a manager view from scenes…
            var byGuid = new Dictionary<string, ManagerSave>(StringComparer.Ordinal);

            // keep any existing legacy flat managers (if still present in-memory)
            if (container.managers != null)
            {
                foreach (var m in container.managers)
                    if (m != null && !string.IsNullOrEmpty(m.managerGuid))
                        byGuid[m.managerGuid] = m;
            }

            foreach (var scene in container.scenes)
            {
                if (scene?.managers == null) continue;
                foreach (var sceneMgr in scene.managers)
                {
                    if (sceneMgr == null || string.IsNullOrEmpty(sceneMgr.managerGuid)) continue;
                    if (!byGuid.TryGetValue(sceneMgr.managerGuid, out var have))
                    {
                        byGuid[sceneMgr.managerGuid] = sceneMgr;
                        continue;
                    }
                    // prefer manager with more data
                    var keep = (sceneMgr.objects?.Count ?? 0) > (have.objects?.Count ?? 0) ? sceneMgr : have;
                    byGuid[sceneMgr.managerGuid] = keep;
                }
            }

            container.managers = byGuid.Values.ToList();
            container.scenes = null;
        }
    }
}

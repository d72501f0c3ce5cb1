/*
 * Builds a full save of one scene manager inside a profile container and writes that container
 * back. SaveToFile loads or creates the container, finds or creates the scene block and manager
 * block, and gives each GameObject in the incoming profiles an object GUID. It then extracts each
 * component's requested member paths into reflection JSON entries, working in chunks. The
 * manager's object list is rebuilt from this pass, and objects that were saved before but are
 * absent now are kept as destroyed tombstones. Hooks are then replaced, delta-journal records
 * merged, the baseline flag set and the container written. The helpers below dedupe entries and
 * objects, build indexed hierarchy paths, compare values with tolerances, remap material paths and
 * group entries by root.
 */
using VallaNo.Runtime;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Core save system with <strong>stable-ID (GUID)</strong> addressing.
    /// - Container → Profile and per-scene Manager.
    /// - Each scene save contains ObjectSave entries keyed by <c>objectGuid</c>.
    /// - Each ObjectSave holds ComponentSave entries with a stable, canonical <c>compKey</c>.
    /// - ReflectionData entries use canonical property paths only (no Unity display names).
    /// - A normalize+dedupe pass prefers the canonical path and preserves meta keys.
    /// - Additional perf robustness: root pre-dedup (prefix-aware), path filtering, UNIQUE pass,
    ///   and chunked JSON extraction for a strict allowlist.
    /// </summary>
    public static partial class CoreSaveSystem
    {
        /// <summary>
        /// Returns true at the first non-null string longer than limit. Null items are skipped, and
        /// an empty sequence gives false.
        /// </summary>
        private static bool AnyTooLong(IEnumerable<string> s, int limit)
        { 
            foreach (var p in s)
                if (p != null && p.Length > limit)
                    return true; return false; }

        /// <param name="profileName">Profile key (logical). Will use ProfilePaths.SanitizeKey().</param>
        /// <param name="managerGuid">Scene Manager GUID to write into.</param>
        /// <param name="managerScene">The manager's scene, which names the scene block; the active scene when not given.</param>
        public static void SaveToFile(
            string profileName,
            string managerGuid,
            System.Collections.Generic.List<Component> components,
            List<ComponentProfile> profiles,
            List<HookDataEntry> hookData,
            Scene? managerScene = null)
        {
            // local sanitizer for property-only serialization keys
            string NormName(string raw)
            {
                // Null or empty names pass through unchanged, as does any name without the "m_"
                // prefix. So "speed" is kept as is, while "m_Speed" is handed to
                // ReflectionPathUtility for conversion.
                if (string.IsNullOrEmpty(raw)) return raw;
                if (!raw.StartsWith("m_", StringComparison.Ordinal)) return raw;
                return ReflectionPathUtility.ConvertInternalNameToPropertyName(raw);
            }
            // Ensure object-level GUID/metadata exists for every saved component
            string ResolveObjectGuidFor(GameObject go)
            {
                // Resolves the object GUID in this order: a UniqueId with a non-empty Id, then a
                // GUID derived from the prefab GUID plus the indexed hierarchy path, then one
                // derived from the scene path plus the indexed hierarchy path. The derived inputs
                // change whenever a name or sibling index along the path changes. A null or
                // destroyed GameObject gives null.
                if (!go) return null;

                var uid = go.GetComponent<UniqueId>();
                if (uid && !string.IsNullOrEmpty(uid.Id)) return uid.Id;

                var tag = go.GetComponent<PersistPrefabTag>();
                if (tag && !string.IsNullOrEmpty(tag.PrefabGuid))
                    return FieldGuidUtility.StableGuidFromString("prefab:" + tag.PrefabGuid + ":" + GetHierarchyPathIndexed(go.transform));

                var sc = go.scene;
                // Uses the scene path in the derived string, and the scene name only when the path
                // is null.
                var scPath = sc.path ?? sc.name;
                var path = GetHierarchyPathIndexed(go.transform);
                return FieldGuidUtility.StableGuidFromString("scene:" + scPath + ":" + path);
            }
            // Marks an already-saved object as destroyed. It finds or creates the object's
            // Transform ComponentSave and writes three meta entries into it.
            void UpsertTransformTombstone(ObjectSave obj)
            {
                if (obj == null) return;

                var key = FindTransformComponentKey(obj);
                // Without a known Transform key, the component GUID is derived from "tf:" plus the
                // objectGuid, and the type falls back to Transform's assembly-qualified name.
                var tfGuid = key?.compGuid
                          ?? FieldGuidUtility.StableGuidFromString("tf:" + obj.objectGuid);
                var tfAqn = key?.aqn
                          ?? typeof(UnityEngine.Transform).AssemblyQualifiedName;

                ComponentSave tfSave = null;
                // A compKey has the form "guid|aqn", and matching uses only the part before the
                // first '|'. This loop also creates the components list when it is null.
                foreach (var c in (obj.components ??= new List<ComponentSave>()))
                {
                    if (c == null || string.IsNullOrEmpty(c.compKey)) continue;
                    var p = c.compKey.Split('|');
                    if (p.Length >= 1 && p[0] == tfGuid) { tfSave = c; break; }
                }
                if (tfSave == null)
                {
                    tfSave = new ComponentSave
                    {
                        compKey = tfGuid + "|" + tfAqn,
                        reflectionData = new JsonReflectionData { entries = new System.Collections.Generic.List<JsonMemberEntry>(3) }
                    };
                    obj.components.Add(tfSave);
                }
                // Saves loaded from disk may lack reflectionData or its entries, so both are
                // created when missing before Put runs.
                tfSave.reflectionData ??= new JsonReflectionData();
                tfSave.reflectionData.entries ??= new System.Collections.Generic.List<JsonMemberEntry>();

                var tStr = typeof(string).AssemblyQualifiedName;
                var tBool = typeof(bool).AssemblyQualifiedName;

                // Overwrites the first entry with the same path, or appends a new one. Tombstoning
                // the same object twice therefore updates values rather than adding duplicate
                // entries.
                void Put(string path, string type, string valueJson)
                {
                    for (int i = 0; i < tfSave.reflectionData.entries.Count; i++)
                    {
                        var e = tfSave.reflectionData.entries[i];
                        if (e != null && e.path == path)
                        {
                            e.type      = type;
                            e.valueJson = valueJson;
                            return;
                        }
                    }
                    tfSave.reflectionData.entries.Add(new JsonMemberEntry { path=path, type=type, valueJson=valueJson });
                }

                // A null hierarchyPath is stored as a quoted empty string. __isDestroyed is
                // written as the raw JSON literal true, not as a quoted string.
                Put("__hierarchyPath", tStr, SavePerfHelpers.QuoteJson(obj.hierarchyPath ?? ""));
                Put("__savedGUID",     tStr, SavePerfHelpers.QuoteJson(tfGuid));
                Put("__isDestroyed",   tBool, "true");
            }

            var ac = AutoSaveConfig.Instance;
            var sw = Stopwatch.StartNew();
            // Declared outside the try so that the finally block can still return the pooled lists
            // after an early return or an exception.
            System.Collections.Generic.Dictionary<GameObject, List<ComponentProfile>> grouped = null;
            try
            {
                // A missing config logs an error and returns at once. The finally block still runs
                // and logs the elapsed time.
                if (ac == null)
                {
                    ASLog.Error("SaveToFile: AutoSaveConfig.Instance is null.");
                    return;
                }
                profileName = ProfilePaths.SanitizeKey(profileName);
                // EnsureWritableProfileForSave may return a different profile name. If it throws,
                // the sanitized name is kept and the save goes on.
                try { profileName = ProfileStorage.EnsureWritableProfileForSave(profileName, "Profile"); }
                catch (Exception ex) { ASLog.Warn("[SaveToFile] EnsureWritableProfileForSave('" + profileName + "') failed: " + ex.Message); }

                // Warm path cache for all components we may touch this pass
                if (components != null && components.Count > 0)
                    ReflectionPathCache.Warm(components);

                // Load or create container
                var profile = LoadContainer(profileName, ac) ?? new ProfileSave();
                profile.scenes ??= new System.Collections.Generic.List<SceneSave>();

                // Resolve scene (the manager's own, which after a switch is no longer the active one)
                var scene = managerScene ?? SceneManager.GetActiveScene();
                // A null scene name falls back to "Unknown", which then names the scene block.
                var sceneName = scene.name ?? "Unknown";

                // Maintenance
                MigrateLegacyManagers(profile, sceneName);
                // Both maintenance steps run before the scene and manager blocks are resolved, so
                // GetOrCreateScene sees the migrated state.
                UpdateLastSceneNameIfAllowed(profile, sceneName, ac);

                // Resolve manager (by guid or find-or-create)
                var sceneSave = GetOrCreateScene(profile, sceneName);
                var mgr       = GetOrCreateManager(sceneSave, managerGuid);

                // Merge semantics: start from existing manager contents
                var existingByGuid = new System.Collections.Generic.Dictionary<string, ObjectSave>(StringComparer.Ordinal);
                // Indexes the manager's previous objects before they are replaced; this feeds
                // tombstone detection. Objects with an empty GUID are left out, and for a repeated
                // GUID the later object wins.
                if (mgr.objects != null)
                {
                    for (int i = 0; i < mgr.objects.Count; i++)
                    {
                        var o = mgr.objects[i];
                        if (o != null && !string.IsNullOrEmpty(o.objectGuid))
                            existingByGuid[o.objectGuid] = o;
                    }
                }

                // Track removals: any profile marked isRemoved => remember its GUID
                mgr.removedComponentGuids = new System.Collections.Generic.List<string>();
                // removedComponentGuids was just replaced with a fresh list, so only the removals
                // flagged in this call's profiles are recorded.
                if (profiles != null)
                {
                    for (int i = 0; i < profiles.Count; i++)
                    {
                        var p = profiles[i];
                        if (p != null && p.isRemoved && !string.IsNullOrEmpty(p.guid))
                            mgr.removedComponentGuids.Add(p.guid);
                    }
                }
                // Rebuilt fresh object list for this pass
                var objects = new List<ObjectSave>();
                // Collects each objectGuid written in this pass. It is later compared with
                // existingByGuid to find objects that are gone.
                var processedObjectGuids = new HashSet<string>(StringComparer.Ordinal);

                // Group incoming profiles by GameObject and materialize ids for all objects we will write this pass
                grouped = SavePerfHelpers.GroupByGO_NoLinq(profiles ?? new List<ComponentProfile>(0));
                // This first pass fills goToGuid for every grouped GameObject. In the second pass,
                // a parent in the same batch then resolves to the exact GUID it was given,
                // including any replacement made here.
                var goToGuid = new System.Collections.Generic.Dictionary<GameObject, string>();
                var usedOuterGuids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var kv in grouped)
                {
                    var go = kv.Key;
                    var outerGuid = ResolveObjectGuidFor(go);
                    // An empty resolved id falls back to a random GUID, which will not be the same
                    // on the next save.
                    if (string.IsNullOrEmpty(outerGuid))
                    {
                        outerGuid = Guid.NewGuid().ToString();
                        ASLog.Warn("ResolveObjectGuidFor returned null/empty; generated new GUID for '" + (go?.name ?? "<null>") + "'.");
                    }

                    // When two GameObjects resolve to the same GUID, the later one gets a random
                    // replacement. An example is a duplicated object that carries a copied
                    // UniqueId; derived ids of siblings differ, because the sibling index is part
                    // of the path.
                    if (!usedOuterGuids.Add(outerGuid))
                    {
                        var replacement = Guid.NewGuid().ToString();
                        // The replacement is pushed into the object's UniqueId, which is added if
                        // missing. The ForceId method is looked up by reflection, with the private
                        // _id field as a fallback. If neither exists, the component keeps its old
                        // id and only this pass uses the replacement.
                        var uidCollision = go.GetComponent<UniqueId>();
                        if (!uidCollision) uidCollision = go.AddComponent<UniqueId>();
                        var forceId = typeof(UniqueId).GetMethod("ForceId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (forceId != null) forceId.Invoke(uidCollision, new object[] { replacement });
                        else { var f = typeof(UniqueId).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic); if (f != null) f.SetValue(uidCollision, replacement); }

                        ASLog.Warn("Duplicate objectGuid detected; regenerated for '" + go.name + "'.");
                        outerGuid = replacement;
                        usedOuterGuids.Add(outerGuid);
                    }

                    goToGuid[go] = outerGuid;
                }

                // Build ObjectSaves from provided profiles only
                foreach (var kv in grouped)
                {
                    var go = kv.Key;
                    var list = kv.Value;

                    // Always found, because both loops walk the same grouped keys.
                    var outerGuid = goToGuid[go];
                    processedObjectGuids.Add(outerGuid);

                    var prefabTag = go.GetComponent<PersistPrefabTag>();
                    string prefabGuid = prefabTag ? prefabTag.PrefabGuid : null;

                    // container info (empty if root)
                    string containerGuid = "";
                    // Roots get an empty containerGuid. A parent outside this batch has its GUID
                    // resolved afresh through ResolveObjectGuidFor.
                    if (go.transform.parent)
                    {
                        var pgo = go.transform.parent.gameObject;
                        containerGuid = goToGuid.TryGetValue(pgo, out var pg) ? pg : ResolveObjectGuidFor(pgo);
                    }

                    // hierarchyPath here comes from ReflectionPathUtility and is not the
                    // name#index form used to derive object ids.
                    var obj = new ObjectSave
                    {
                        objectGuid = outerGuid,
                        prefabGuid = prefabGuid,
                        hierarchyPath = ReflectionPathUtility.GetHierarchyPath(go.transform),
                        parentGuid = containerGuid,
                        siblingIndex = go.transform.GetSiblingIndex(),
                        name = go.name,
                        components = new System.Collections.Generic.List<ComponentSave>()
                    };

                    for (int i = 0; i < list.Count; i++)
                    {
                        var prof = list[i];
                        if (prof == null) continue;

                        var comp = prof.component;
                        if (!comp) continue;

                        // A missing component GUID is generated and written back into the profile.
                        // That profile then keeps the same compKey in later saves.
                        var innerGuid = !string.IsNullOrEmpty(prof.guid) ? prof.guid : (prof.guid = Guid.NewGuid().ToString());

                        // The profile is back-filled with its owner and placement. typeAqn and
                        // hierarchyPath are set only when null, while owner, parent and sibling
                        // index are refreshed on every save.
                        prof.ownerGuid = outerGuid;
                        prof.typeAqn ??= comp.GetType().AssemblyQualifiedName;
                        prof.hierarchyPath ??= ReflectionPathUtility.GetHierarchyPath(comp.transform);
                        prof.lastKnownParentGuid = containerGuid;
                        prof.lastKnownSiblingIndex = go.transform.GetSiblingIndex();

                        // ---------- Build requested set from toggles ----------
                        var requested = new HashSet<string>(StringComparer.Ordinal);
                        // Only fields and properties with isSaved true are requested, under their
                        // normalized names. A duplicate name collapses in the ordinal set.
                        if (prof.fields != null)
                        {
                            for (int k = 0; k < prof.fields.Count; k++)
                            {
                                var f = prof.fields[k];
                                if (!(f?.isSaved ?? false)) continue;
                                var p = NormName(f.fieldName);
                                if (!string.IsNullOrEmpty(p)) requested.Add(p);
                            }
                        }
                        if (prof.properties != null)
                        {
                            for (int k = 0; k < prof.properties.Count; k++)
                            {
                                var pr = prof.properties[k];
                                if (!(pr?.isSaved ?? false)) continue;
                                var p = NormName(pr.propertyName);
                                if (!string.IsNullOrEmpty(p)) requested.Add(p);
                            }
                        }

                        // For collections, turn "data[1]" → "data"
                        NormalizeCollectionRootsByReflection(comp, requested);

                        // ---------- Normalize & filter root list ----------
                        var all = ReflectionPathCache.GetAllPaths(comp);
                        System.Collections.Generic.List<string> roots;
                        // With nothing requested, or no known paths for the component, no roots
                        // are extracted. A Transform still gets __activeSelf just below.
                        if (requested.Count == 0 || all == null || all.Length == 0)
                        {
                            roots = new System.Collections.Generic.List<string>(0);
                        }
                        else
                        {
                            // 1) Burst pre-dedup (prefix-aware, ultra-fast), then filter against known paths
                            var burstIn = RootPreDedup.Burst(requested);
                            // Requested roots are pre-deduped and then kept only where they match
                            // the component's known paths. A null result from the filter becomes
                            // an empty list, and a null result from UniqueBurst keeps the filtered
                            // list.
                            roots = PathFilter.Filter(all, burstIn) ?? new System.Collections.Generic.List<string>(0);
                            roots = PathFilter.UniqueBurst(roots) ?? roots;
                        }

                        // Always ensure these meta entries are present:
                        if (comp is Transform && !roots.Contains("__activeSelf"))
                            roots.Add("__activeSelf");

                        // True only when a saved property literally named __isDestroyed exists.
                        // For a live component this adds an explicit false entry further down.
                        bool jsonDestroyRequested =
                            (prof.properties != null) &&
                            prof.properties.Any(p => p != null && p.propertyName == "__isDestroyed" && p.isSaved);

                        // ---------- Chunked JSON extraction for strict allowlist ----------
                        int maxPerChunk = Mathf.Max(1, (ac.reflectionChunkSize > 0 ? ac.reflectionChunkSize : 24));

                        // Uses the same "guid|aqn" compKey form that UpsertTransformTombstone
                        // splits on '|'.
                        var cs = new ComponentSave
                        {
                            compKey = innerGuid + "|" + comp.GetType().AssemblyQualifiedName
                        };
                        // use a Dictionary to de-dupe by (Path, Type) as we merge chunk outputs
                        SavePerfHelpers.PathTypeKey Key(string path, string type) => new SavePerfHelpers.PathTypeKey(path, type);

                        var merged = new JsonReflectionData
                        {
                            entries = new List<JsonMemberEntry>(roots.Count + 3)
                        };
                        // Keyed by path and type together. A later chunk's entry with the same
                        // path and type replaces the earlier one, while the same path under two
                        // different types keeps both.
                        var index = new Dictionary<SavePerfHelpers.PathTypeKey, JsonMemberEntry>(roots.Count + 3);

                        // Chunk the root paths to avoid pathological allocations in the reflection serializer
                        var tempChunk = new List<string>(maxPerChunk);
                        // The chunk size comes from reflectionChunkSize, defaulting to 24 when it
                        // is not positive and never going below 1. For example, 50 roots with a
                        // size of 24 give chunks at pos 0 (24 roots), 24 (24 roots) and 48 (2
                        // roots).
                        for (int pos = 0; pos < roots.Count; pos += maxPerChunk)
                        {
                            // tempChunk is reused across chunks, so it must be cleared before each
                            // fill.
                            tempChunk.Clear();
                            int count = Math.Min(maxPerChunk, roots.Count - pos);
                            for (int j = 0; j < count; j++) tempChunk.Add(roots[pos + j]);

                            // Serialize exactly the requested roots for this chunk
                            var chunkJson = ReflectionJsonUtility.ToJsonReflectionExact(comp, tempChunk, false);
                            // Each chunk's JSON is parsed back with JsonUtility. A null result, or
                            // one with null entries, adds nothing for that chunk.
                            var partial = UnityEngine.JsonUtility.FromJson<JsonReflectionData>(chunkJson);

                            if (partial?.entries != null)
                            {
                                for (int e = 0; e < partial.entries.Count; e++)
                                {
                                    var ent = partial.entries[e];
                                    if (ent == null || string.IsNullOrEmpty(ent.path)) continue;
                                    // Always record the meta paths we care about; skip other "__" internals
                                    bool isKeptMeta = ent.path == "__activeSelf" || ent.path == "__isDestroyed";
                                    // Of the "__" paths, only __activeSelf and __isDestroyed
                                    // survive here. __hierarchyPath and __savedGUID are re-added
                                    // below with current values.
                                    if (ent.path.StartsWith("__", StringComparison.Ordinal) && !isKeptMeta)
                                        continue;

                                    // index-based dedupe
                                    index[Key(ent.path, ent.type)] = ent;
                                }
                            }
                        }

                        // Always store a strict path; never overwrite with humanized
                        string STR_AQN = typeof(string).AssemblyQualifiedName;
                        string BOOL_AQN = typeof(bool).AssemblyQualifiedName;

                        // Written after the chunk merge, so these entries override any extracted
                        // entry with the same path and type.
                        index[Key("__hierarchyPath", STR_AQN)] = new JsonMemberEntry
                        {
                            path = "__hierarchyPath",
                            type = STR_AQN,
                            valueJson = SavePerfHelpers.QuoteJson(obj.hierarchyPath)
                        };

                        index[Key("__savedGUID", STR_AQN)] = new JsonMemberEntry
                        {
                            path = "__savedGUID",
                            type = STR_AQN,
                            valueJson = SavePerfHelpers.QuoteJson(innerGuid)
                        };

                        if (jsonDestroyRequested)
                        {
                            // Uses the bool type key, so it replaces an extracted bool
                            // __isDestroyed entry with the value false.
                            index[Key("__isDestroyed", BOOL_AQN)] = new JsonMemberEntry
                            {
                                path = "__isDestroyed",
                                type = BOOL_AQN,
                                valueJson = "false"
                            };
                        }

                        // materialize deduped entries for this component
                        foreach (var entry in index.Values)
                            merged.entries.Add(entry);

                        cs.reflectionData = merged;

                        obj.components.Add(cs);
                    }

                    // Objects are appended in grouped order. Only GameObjects that have profiles
                    // in this call appear before the tombstones.
                    objects.Add(obj);
                }

                // Include previously-saved objects that no longer exist in newest profiles ("destroyed" tombstones)
                var missing = TombstonePlanner.MissingBurst(new List<string>(existingByGuid.Keys), processedObjectGuids);
                // Each GUID that was in the old manager but was not written in this pass keeps its
                // old ObjectSave, which is tombstoned and appended. Destroyed objects thus stay in
                // the save with __isDestroyed set to true rather than vanishing.
                for (int mi = 0; mi < missing.Count; mi++)
                {
                    var oldGuid = missing[mi];
                    if (existingByGuid.TryGetValue(oldGuid, out var oldObj)) { UpsertTransformTombstone(oldObj); objects.Add(oldObj); }
                }
                    // Also cover destroyed CHILD GameObjects that still have profiles but no component
                    if (profiles != null)
                    {
                        // Covers profiles whose component is gone but were not flagged as removed.
                        // When such a profile has an ownerGuid and a Transform type, the owner's
                        // ObjectSave in this pass's list is tombstoned. The owner is found by a
                        // linear scan for each profile.
                        for (int pi = 0; pi < profiles.Count; pi++)
                        {
                            var p = profiles[pi];
                            if (p == null || p.isRemoved) continue;
                            if (p.component) continue;                 // still alive
                            if (string.IsNullOrEmpty(p.ownerGuid)) continue;  // no stable owner id
                            if (!IsTransformTypeName(p.typeAqn)) continue;        // only fake tombstones for dead Transform profiles
                            // find the saved owner and upsert
                            var owner = objects.FirstOrDefault(o => o.objectGuid == p.ownerGuid);
                            if (owner != null) UpsertTransformTombstone(owner);
                        }
                    }

                // Replace manager contents with this pass (empty if no profiles given)
                mgr.objects = objects;

                // Persist hooks snapshot for this scene
                mgr.hooks ??= new List<HookSave>();
                // Hooks are rebuilt from hookData alone. Hooks left out of this call are dropped,
                // and a null hookData leaves the list empty.
                mgr.hooks.Clear();
                if (hookData != null)
                {
                    foreach (var h in hookData)
                        mgr.hooks.Add(new HookSave { guid = h.hookGuid, json = h.jsonPayload });
                }

                // Merge any delta-journal records into this full save.
                MergeDeltaJournalIntoSave(mgr.objects);

                // A full rewrite IS the authoritative baseline.
                UpsertManagerFlag(mgr, "baseline", true);

                // Write container
                WriteContainer(profileName, profile, ac);
            }
            catch (Exception ex)
            {
                // Any exception is logged and not rethrown, so steps after the failing one do not
                // run. Changes already made to profiles and to UniqueId components remain.
                ASLog.Error($"[AutoSave] SaveToFile failed: {ex}");
            }
            finally
            {
                // release the group lists back to the pools
                if (grouped != null) SavePerfHelpers.ReleaseGroupLists(grouped);
                // Runs on every exit path, including the early return for a null config.
                sw.Stop();
                ASLog.Log($"SaveToFile (profile/scene) completed in {sw.ElapsedMilliseconds} ms");
            }
        }


        private static string SanitizeForFile(string s)
        {
            // Null or empty input becomes "_". Otherwise each character in
            // Path.GetInvalidFileNameChars is replaced with '_' and the length is kept: "a/b"
            // becomes "a_b".
            if (string.IsNullOrEmpty(s)) return "_";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Normalize property paths and remove duplicates per component.
        /// - Keep the last "__" meta entry per path (e.g., "__isDestroyed").
        /// - Normalize renderer paths and keep the last entry per normalized path.
        /// - Meta entries come first, original order is otherwise preserved.
        /// </summary>
        private static void NormalizeAndDedupeEntries(ComponentSave cs, string compAqn)
        {
            // Does nothing when there are no entries.
            if (cs?.reflectionData?.entries == null || cs.reflectionData.entries.Count == 0)
                return;

            var entries = cs.reflectionData.entries;

            // 1) normalize paths, drop duplicates, preserve metas

            var seenMeta = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var metaKeep = new System.Collections.Generic.List<JsonMemberEntry>(8);

            var seenNonMeta = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var normalizedFiltered = new System.Collections.Generic.List<JsonMemberEntry>(entries.Count);

            // Scans backward, so the first entry seen for a path is the last one in the list, and
            // the last entry wins. For example, [a=1, __x=t, a=2] yields metas [__x] and non-metas
            // [a=2].
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                var e = entries[i];
                if (e == null || string.IsNullOrEmpty(e.path)) continue;

                // Meta paths are deduped by their raw text and never passed through renderer
                // normalization.
                if (e.path.StartsWith("__", StringComparison.Ordinal))
                {
                    if (seenMeta.Add(e.path)) metaKeep.Add(e);
                    continue;
                }

                // If this is a display-name (or wrong-depth) path while the parent field is a collection,
                // remap it to ROOT[i].ITEM… so we produce a single, deterministic key.
                string pathNorm = NormalizeRendererPathByTypeAqn(compAqn, e.path);

                // Two paths that normalize to the same key collapse to the later entry. When
                // normalization changed the path, a new entry is created so the original object is
                // left unmodified.
                if (seenNonMeta.Add(pathNorm))
                {
                    // Keep a fresh instance if path changed;
                    var keep = (pathNorm == e.path) ? e : new JsonMemberEntry { path = pathNorm, type = e.type, valueJson = e.valueJson };
                    normalizedFiltered.Add(keep);
                }
            }

            // iterated in reverse; restore original order and store
            metaKeep.Reverse();
            normalizedFiltered.Reverse();

            // Metas come first, then non-metas, each group in its original order. The example
            // above ends as [__x=t, a=2].
            var final = new System.Collections.Generic.List<JsonMemberEntry>(metaKeep.Count + normalizedFiltered.Count);
            final.AddRange(metaKeep);
            final.AddRange(normalizedFiltered);
            cs.reflectionData.entries = final;
        }

        /// <summary>
        /// Deduplicate objects within a manager by objectGuid, preferring the representative with:
        ///  1) isDestroyed == true
        ///  2) otherwise, the one with more components (more captured state)
        /// </summary>
        private static void DeduplicateObjectsByGuid(ManagerSave mgr)
        {
            if (mgr?.objects == null || mgr.objects.Count <= 1) return;

            var map = new Dictionary<string, ObjectSave>(StringComparer.Ordinal);
            foreach (var o in mgr.objects)
            {
                // Null objects and those with an empty GUID are never added to the map, so they
                // are dropped from the result.
                if (o == null || string.IsNullOrEmpty(o.objectGuid)) continue;

                if (!map.TryGetValue(o.objectGuid, out var existing))
                {
                    map[o.objectGuid] = o;
                    continue;
                }

                // A destroyed object beats a live one. When both have the same destroyed state,
                // the one with more components wins.
                bool oldDestroyed = WholeObjectWasDestroyed(existing);
                bool newDestroyed = WholeObjectWasDestroyed(o);

                // On a tie in component count the existing entry stays, so the earlier object is
                // kept. For example, an existing object with 3 components against a new one with 5
                // picks the new one.
                ObjectSave winner;
                if (oldDestroyed != newDestroyed)
                    winner = newDestroyed ? o : existing; // tombstone wins
                else
                    winner = ((o.components?.Count ?? 0) > (existing.components?.Count ?? 0)) ? o : existing;

                if (!ReferenceEquals(winner, existing))
                    map[o.objectGuid] = winner;
            }

            // The manager's list is replaced with one winner per GUID.
            mgr.objects = map.Values.ToList();
        }
        /// <summary>
        /// For Renderer components, any path starting with "materials" gets the prefix "shared", so
        /// "materials[0]" becomes "sharedmaterials[0]". Other components and paths pass through
        /// unchanged.
        /// </summary>
        static string RemapMaterialsForWrite(Component c, string path)
        {
            if (c is Renderer && path.StartsWith("materials", StringComparison.Ordinal))
                return "shared" + path;
            return path;
        }

        /// <summary>
        /// Reading applies the same mapping as writing.
        /// </summary>
        static string RemapMaterialsForRead(Component c, string path)
        {
            return RemapMaterialsForWrite(c, path);
        }

        /// <summary>
        /// Builds one segment per level, from the object up to the root, as name#siblingIndex
        /// joined by '/'. A Door at index 2 under a root Level at index 0 gives "Level#0/Door#2". A
        /// null or destroyed transform gives an empty string.
        /// </summary>
        public static string GetHierarchyPathIndexed(Transform t)
        {
            if (!t) return string.Empty;
            var segs = new System.Collections.Generic.List<string>();
            while (t != null)
            {
                int idx = t.GetSiblingIndex(); // 0..n within parent
                segs.Insert(0, string.Format("{0}#{1}", t.name, idx));
                t = t.parent;
            }
            return string.Join("/", segs);
        }

        /// <summary>
        /// Equal references count as equal, and exactly one null counts as not equal. Values of
        /// mismatched types fall through to Equals, so a boxed float 1f against a double 1.0 is not
        /// equal.
        /// </summary>
        static bool AreEqualEnough(object current, object incoming, System.Type declaredType = null)
        {
            if (ReferenceEquals(current, incoming)) return true;
            if (current == null || incoming == null) return false;

            // floats / doubles
            if (incoming is float  fIn && current is float  fCur) return Mathf.Abs(fIn - fCur) <= 1e-5f;
            // Floats and doubles match within an absolute 1e-5. For vectors, a squared distance of
            // at most 1e-10 is the same as a distance of at most 1e-5.
            if (incoming is double dIn && current is double dCur) return Math.Abs(dIn - dCur) <= 1e-5f;

            // vectors & quats: tight epsilons
            if (incoming is Vector2 v2In && current is Vector2 v2Cur) return (v2In - v2Cur).sqrMagnitude <= 1e-10f;
            if (incoming is Vector3 v3In && current is Vector3 v3Cur) return (v3In - v3Cur).sqrMagnitude <= 1e-10f;
            if (incoming is Vector4 v4In && current is Vector4 v4Cur) return (v4In - v4Cur).sqrMagnitude <= 1e-10f;
            // Quaternion.Angle works in degrees, so rotations within 0.01 degrees match. Colors
            // match per channel within 1e-5, while Color32 values must be exactly equal.
            if (incoming is Quaternion qIn && current is Quaternion qCur) return Quaternion.Angle(qIn, qCur) <= 0.01f;

            // colors
            if (incoming is Color    cIn && current is Color    cCur) return Mathf.Abs(cIn.r-cCur.r) <= 1e-5f && Mathf.Abs(cIn.g-cCur.g) <= 1e-5f && Mathf.Abs(cIn.b-cCur.b) <= 1e-5f && Mathf.Abs(cIn.a-cCur.a) <= 1e-5f;
            if (incoming is Color32  c32In && current is Color32  c32Cur) return c32In.Equals(c32Cur);

            return incoming.Equals(current);
        }

        /// <summary>
        /// Recognizes exactly these four names; any other "__" path is not treated as meta here.
        /// </summary>
        static bool IsMetaPath(string p)
        {
            return p == "__activeSelf" || p == "__isDestroyed" || p == "__hierarchyPath" || p == "__savedGUID";
        }

        /// <summary>
        /// An iterator, so nothing runs until the result is enumerated. A null or destroyed
        /// component, or null entries, yields nothing.
        /// </summary>
        public static IEnumerable<(string root, List<JsonMemberEntry> entries)> GroupEntriesByRoot(Component comp, List<JsonMemberEntry> entries)
        {
            if (comp == null || entries == null) yield break;

            var dict = new Dictionary<string, List<JsonMemberEntry>>();
            foreach (var e in entries)
            {
                if (e == null || string.IsNullOrEmpty(e.path)) continue;
                // All "__" paths are skipped, so meta entries never reach any group.
                if (e.path.StartsWith("__")) continue; // meta entries not applied here

                // Entries are grouped by the first segment of their path, and each group keeps the
                // input order of its entries.
                var root = FirstPathSegment(e.path);
                if (!dict.TryGetValue(root, out var list)) dict[root] = list = new List<JsonMemberEntry>();
                list.Add(e);
            }

            foreach (var kv in dict)
                yield return (kv.Key, kv.Value);
        }
    }
}

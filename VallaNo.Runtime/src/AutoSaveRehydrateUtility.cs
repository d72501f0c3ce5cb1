using VallaNo.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class AutoSaveRehydrateUtility
    {
        private const string kGuidPrefixLocal = "__GUID__:";

        /// <summary>
        /// These three maps exist only during RehydrateManagerObjects; outside it they are null and
        /// lookups fall back to scene searches.
        /// </summary>
        private static Dictionary<string, ComponentProfile> _profileByGuid;
        private static Dictionary<string, Component> _liveByGuid;
        private static Dictionary<string, GameObject> s_GoByGuid;

        /// <summary>
        /// Snapshot of UniqueId owners in the scene, keyed by id; the first object found wins when
        /// ids repeat.
        /// </summary>
        private static Dictionary<string, GameObject> s_SceneUid = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        private static readonly Dictionary<string, Type> s_TypeCache = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, GameObject> s_ObjectByGuid = new(StringComparer.Ordinal);

        /// <summary>
        /// Indexes profiles by component guid; profiles with no guid are skipped and a later
        /// duplicate guid overwrites an earlier one.
        /// </summary>
        private static void BuildLiveLookup(List<ComponentProfile> profiles)
        {
            if (profiles == null) { _liveByGuid = null; _profileByGuid = null; return; }
            _liveByGuid = new Dictionary<string, Component>(profiles.Count);
            _profileByGuid = new Dictionary<string, ComponentProfile>(profiles.Count);
            foreach (var p in profiles)
            {
                if (string.IsNullOrEmpty(p.guid)) continue;
                _profileByGuid[p.guid] = p;
                // Only profiles whose component still exists enter the live map, so destroyed
                // components never count as live.
                if (p.component) _liveByGuid[p.guid] = p.component;
            }
        }

        /// <summary>
        /// Includes inactive objects, since disabled objects in a save must still be found rather
        /// than recreated.
        /// </summary>
        private static void BuildSceneUidMap()
        {
            s_SceneUid.Clear();
            var uids = UnityEngine.Object.FindObjectsByType<UniqueId>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var u in uids)
            {
                if (!u || string.IsNullOrEmpty(u.Id)) continue;
                // Keeps the first hit only; ReserveObjectGuids resolves duplicates for the saved
                // guids.
                if (!s_SceneUid.ContainsKey(u.Id))
                    s_SceneUid[u.Id] = u.gameObject;
            }
        }

        /// <summary>
        /// Order: object bound in this pass, then object already in the scene, then the owner of a
        /// live component with this guid. Returns null when none match.
        /// </summary>
        private static GameObject ResolveTargetGameObjectForGuid(string compGuid, ObjectSave objChunk)
        {
            // 1) Prefer the object GUID from the save.
            if (objChunk != null && !string.IsNullOrEmpty(objChunk.objectGuid))
            {
                // 1.a) Already applied this object in this pass?
                if (s_GoByGuid != null && s_GoByGuid.TryGetValue(objChunk.objectGuid, out var go) && go) return go;

                // 1.b) Already in the scene?
                if (s_SceneUid != null && s_SceneUid.TryGetValue(objChunk.objectGuid, out var existing) && existing) return existing;
            }

            // 2) Fallback: if a profile already points at a live instance for this compGuid, use it.
            if (_liveByGuid != null && !string.IsNullOrEmpty(compGuid) &&
                _liveByGuid.TryGetValue(compGuid, out var live) && live)
                return live.gameObject;

            return null;
        }

        public static void PruneEmptyArtifacts(List<ComponentProfile> profiles, List<Component> liveComponents)
        {
            // Profiles are removed here but only tombstoned elsewhere, so this must run only once
            // tombstones are no longer needed.
            int removed = profiles.RemoveAll(p => p == null || p.isRemoved);
            var removedDestroyed = liveComponents.RemoveAll(c => !c);

            int deleted = 0;
            var probe = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
            foreach (var go in probe)
            {
                // Only placeholders named exactly "(Recovered)" are candidates; UniqueId and
                // Transform alone do not count as content.
                if (go.name != "(Recovered)") continue;
                bool hasChild = go.transform.childCount > 0;
                bool hasComponents = go.GetComponents<Component>()
                                          .Any(c => c && !(c is Transform) && !(c is UniqueId));
                if (!hasChild && !hasComponents)
                {
                    // Destroy is deferred to frame end, so these objects still appear in lookups
                    // until then.
                    UnityEngine.Object.Destroy(go);
                    deleted++;
                }
            }
        }

        public static void RehydrateManagerObjects(ManagerSave mgr, List<Component> liveComponents, List<ComponentProfile> profiles, bool destructiveOps = true)
        {
            BuildLiveLookup(profiles);
            BuildSceneUidMap();

            s_GoByGuid = new Dictionary<string, GameObject>(StringComparer.Ordinal);

            // Returns the bound object for a saved entry, instantiating its prefab or building a
            // placeholder when none exists, and always stamps the saved guid onto it.
            GameObject CreateOrGetGo(ObjectSave o)
            {
                // 0) already bound?
                if (TryGetGoByGuid(o.objectGuid, out var existing) && existing)
                {
                    s_GoByGuid[o.objectGuid] = existing;
                    return existing;
                }

                GameObject go = null;

                // 1) Prefer prefab by GUID (builds prefab children during rehydrate!)
                if (!string.IsNullOrEmpty(o.prefabGuid))
                {
                    var prefab = AutoSaveComponents.ResolvePrefabByGuid(o.prefabGuid);
                    if (prefab)
                    {
                        go = UnityEngine.Object.Instantiate(prefab);
                        // Managers inside the prefab are removed at once so they cannot restore
                        // their own state on top of this pass.
                        StripEmbeddedManagers(go);
                    }
                }

                // 2) Fallback: name/path based
                if (!go)
                    go = FindOrCreateObjectByGuid_NoPathReuse(o);

                if (go)
                {
                    var uid = go.GetComponent<UniqueId>();
                    if (!uid) uid = go.AddComponent<UniqueId>();
                    // ForceId keeps the saved guid instead of minting one, so parent links and
                    // profiles that name this guid still resolve.
                    uid.ForceId(o.objectGuid);

                    // capture prefab guid if we resolved it via tag
                    if (string.IsNullOrEmpty(o.prefabGuid))
                    {
                        // When no prefab guid was saved but the resolved object carries a tag, the
                        // guid is written back into the save entry for the next save.
                        var tag = go.GetComponent<PersistPrefabTag>();
                        if (tag && !string.IsNullOrEmpty(tag.PrefabGuid))
                            o.prefabGuid = tag.PrefabGuid;
                    }

                    s_GoByGuid[o.objectGuid] = go;
                }

                return go;
            }

            var objs = mgr.objects;
            if (objs != null)
            {
                for (int i = 0; i < objs.Count; i++)
                {
                    var o = objs[i];
                    // Entries without an object guid cannot be bound or looked up and are skipped
                    // in every pass.
                    if (string.IsNullOrEmpty(o.objectGuid)) continue;
                    if (WholeObjectWasDestroyed(o)) continue;
                    // Skips duplicate entries with the same guid, so each object is created at
                    // most once.
                    if (s_GoByGuid.ContainsKey(o.objectGuid)) continue;
                    CreateOrGetGo(o);
                }
            }

            // Duplicate ids must be split after instantiation, because a prefab instance or a
            // scene copy can already carry the saved guid; the scene map is then rebuilt so later
            // lookups see only the surviving owner.
            ReserveObjectGuids(mgr);
            // Rebuilt after ReserveObjectGuids because objects that lost their id there would
            // otherwise still resolve under the old guid.
            BuildSceneUidMap();

            if (objs != null)
            {
                for (int i = 0; i < objs.Count; i++)
                {
                    var o = objs[i];
                    // Only objects bound during the first pass are processed here; entries skipped
                    // as destroyed or without a guid never enter s_GoByGuid, so they are neither
                    // reparented nor renamed.
                    if (string.IsNullOrEmpty(o.objectGuid) || !s_GoByGuid.TryGetValue(o.objectGuid, out var go) || !go)
                        continue;

                    if (!string.IsNullOrEmpty(o.parentGuid) &&
                        TryGetGoByGuid(o.parentGuid, out var parent) && parent)
                        go.transform.SetParent(parent.transform, worldPositionStays: false);

                    // restore cosmetic metadata AFTER prefab instantiation
                    if (!string.IsNullOrEmpty(o.name))
                        go.name = o.name;                    // IMPORTANT
                    // A negative siblingIndex means none was saved; SetSiblingIndex runs after
                    // SetParent because the index is relative to the new parent.
                    if (o.siblingIndex >= 0)
                        go.transform.SetSiblingIndex(o.siblingIndex);
                }
            }

            if (objs != null)
            {
                for (int i = 0; i < objs.Count; i++)
                {
                    var o = objs[i];
                    if (string.IsNullOrEmpty(o.objectGuid) || !s_GoByGuid.ContainsKey(o.objectGuid))
                        continue;

                    RebuildSingleObject_WithMap(o, s_GoByGuid, liveComponents, profiles, destructiveOps);
                }
            }

            // Culling runs only after every saved object has been rebuilt, so profiles rebound in
            // this pass already carry owners from the save and are kept.
            if (destructiveOps)
                CullUnknownManagedObjects(mgr, profiles, liveComponents);

            // Whole-object destroys run last so no earlier pass recreates or rebinds an object
            // that the save says is gone.
            if (destructiveOps && objs != null)
            {
                for (int i = 0; i < objs.Count; i++)
                {
                    var o = objs[i];
                    if (WholeObjectWasDestroyed(o))
                        DestroyAllByObjectGuid(o.objectGuid, profiles, liveComponents);
                }
            }

            // The per-call maps are dropped so later calls outside a rehydrate pass do not resolve
            // against stale objects.
            s_GoByGuid = null;
            _liveByGuid = null;
            _profileByGuid = null;
            s_SceneUid.Clear();
        }


        /// <summary>
        /// Destroy is deferred, so the object stays findable this frame; the live list is pruned
        /// now so no later step writes to it.
        /// </summary>
        private static void DestroyWholeObjectIfAlive(ObjectSave obj, List<ComponentProfile> profiles, List<Component> liveComponents)
        {
            if (!TryGetGoByGuid(obj.objectGuid, out var killGo))
                return;

            AutoSaveDeferredLifecycle.DeferDestroy(killGo);

            // mark every owned profile as removed
            MarkAllProfilesRemoved(obj, profiles);

            // hard prune from liveComponents list
            liveComponents?.RemoveAll(c => !c || (c && c.gameObject == killGo));
        }

        /// <summary>
        /// Scans every UniqueId, inactive ones included, on each call. Lookup order: existing scene
        /// object, prefab by guid from either library, then a bare placeholder.
        /// </summary>
        private static GameObject FindOrCreateObjectByGuid_NoPathReuse(ObjectSave obj)
        {
            // 1) Already in the scene?
            var uids = UnityEngine.Object.FindObjectsByType<UniqueId>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var u in uids)
            {
                if (!string.IsNullOrEmpty(u?.Id) && u.Id == obj.objectGuid)
                    return u.gameObject;
            }

            // Prefer prefab rehydrate when we saved one
            if (!string.IsNullOrEmpty(obj.prefabGuid))
            {
                var prefab =
                    AutoSaveComponents.ResolvePrefabByGuid(obj.prefabGuid) ??
                    GlobalReferenceLibrary.Get<GameObject>(obj.prefabGuid);

                if (prefab)
                {
                    var inst = UnityEngine.Object.Instantiate(prefab);
                    StripEmbeddedManagers(inst);
                    inst.name = string.IsNullOrEmpty(obj.name) ? prefab.name : obj.name;

                    var uid = inst.GetComponent<UniqueId>();
                    if (!uid) uid = inst.AddComponent<UniqueId>();
                    uid.ForceId(obj.objectGuid); // IMPORTANT: do NOT mint a new id

                    return inst;
                }
            }

            // Fallback: old behavior (create placeholder)
            var go = new GameObject(
                !string.IsNullOrEmpty(obj.name)
                    ? obj.name
                    : (!string.IsNullOrEmpty(obj.hierarchyPath)
                        ? obj.hierarchyPath.Substring(obj.hierarchyPath.LastIndexOf('/') + 1)
                        : "Recovered")
            );

            var fallbackUid = go.GetComponent<UniqueId>();
            if (!fallbackUid) fallbackUid = go.AddComponent<UniqueId>();
            fallbackUid.ForceId(obj.objectGuid);
            return go;
        }

        /// <summary>
        /// Tries the exact assembly-qualified name first, then matches only the full type name in
        /// every loaded assembly, ignoring version and key. The first assembly that defines it
        /// wins.
        /// </summary>
        private static Type ResolveTypeAqn(string aqn)
        {
            if (string.IsNullOrEmpty(aqn)) return null;

            // exact first
            var t = Type.GetType(aqn, throwOnError: false);
            if (t != null) return t;

            // fallback: match by assembly-simple-name + typename
            // aqn: "Namespace.Type, Assembly.Name, Version..., PublicKeyToken=..."
            var typeFull   = aqn.Split(',')[0].Trim();

            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in asms)
            {
                try
                {
                    var cand = asm.GetType(typeFull, throwOnError: false);
                    if (cand != null) return cand;
                }
                catch { /* ignore */ }
            }

            return null;
        }

        /// <summary>
        /// True when any field or property toggle of the profile is marked saved; null profiles and
        /// lists count as none.
        /// </summary>
        private static bool HasAnySavedToggles(ComponentProfile p) =>
            p?.fields?.Any(ft => ft?.isSaved == true) == true ||
            p?.properties?.Any(pt => pt?.isSaved == true) == true;

        /// <summary>
        /// Detects the "__isDestroyed" toggle on a profile; used to drop that toggle when the save
        /// never wrote the entry.
        /// </summary>
        private static bool ProfileWantsDestroyedToggle(ComponentProfile p)
        {
            if (p == null) return false;
            return p.properties?.Any(x => x != null && x.propertyName == "__isDestroyed" && x.isSaved) == true;
        }

        private static bool SaveHasDestroyedEntry(ComponentSave cs)
        {
            if (cs == null) return false;
            var e = cs.reflectionData?.entries?.FirstOrDefault(x => x != null && x.path == "__isDestroyed");
            // Only presence matters here, not the stored value.
            return e != null; // present in save
        }

        private static void RebuildSingleObject_WithMap(
            ObjectSave obj,
            System.Collections.Generic.Dictionary<string, UnityEngine.GameObject> goByGuid,
            System.Collections.Generic.List<UnityEngine.Component> liveComponents,
            System.Collections.Generic.List<ComponentProfile> profiles
        )
        {
            // Overload that always permits destroying components and objects.
            RebuildSingleObject_WithMap(obj, goByGuid, liveComponents, profiles, destructiveOps: true);
        }

        private static void RebuildSingleObject_WithMap(
            ObjectSave obj,
            System.Collections.Generic.Dictionary<string, UnityEngine.GameObject> goByGuid,
            System.Collections.Generic.List<UnityEngine.Component> liveComponents,
            System.Collections.Generic.List<ComponentProfile> profiles,
            bool destructiveOps
        )
        {
            // Bind (or adopt) a profile for a component owned by the given object.
            void BindProfileToOwner(string compGuid, string ownerGuid, Component target)
            {
                if (!target) return;

                var p = profiles.FirstOrDefault(x => x != null && x.guid == compGuid);

                // No profile by GUID — fall back to owner+type instead of creating a duplicate
                if (p == null && !string.IsNullOrEmpty(ownerGuid))
                {
                    var targetAqn = target.GetType().AssemblyQualifiedName;
                    var candidates = profiles
                        .Where(x => x != null
                                 && string.Equals(x.ownerGuid, ownerGuid, StringComparison.Ordinal)
                                 && (string.IsNullOrEmpty(x.typeAqn)
                                     || string.Equals(x.typeAqn, targetAqn, StringComparison.Ordinal)))
                        .ToList();

                    if (candidates.Count > 0)
                    {
                        // Removed profiles are preferred first, then ones whose component is gone,
                        // so a stale entry is recycled before a live binding is stolen.
                        p = candidates
                            .OrderBy(x => x.isRemoved ? 0 : 1)
                            .ThenBy(x => (x.component ? 1 : 0))
                            .First();

                        // The adopted profile takes the saved guid so later lookups by guid find
                        // it.
                        p.guid = compGuid;
                    }
                }

                if (p == null)
                {
                    p = new ComponentProfile { guid = compGuid };
                    profiles.Add(p);
                }

                p.ownerGuid = ownerGuid;
                p.component = target;
                p.isRemoved = false;
                p.typeAqn = target.GetType().AssemblyQualifiedName;
                if (target.transform)
                    p.hierarchyPath = ReflectionPathUtility.GetHierarchyPath(target.transform);
                p.Touch();

                if (liveComponents != null && !liveComponents.Contains(target))
                    liveComponents.Add(target);
            }

            if (obj == null) return;

            // Whole-object destroy wins over everything else
            if (WholeObjectWasDestroyed(obj))
            {
                if (destructiveOps)
                    DestroyAllByObjectGuid(obj.objectGuid, profiles, liveComponents);
                return;
            }

            // Only objects bound in the first pass of RehydrateManagerObjects are rebuilt; others
            // are ignored.
            if (goByGuid == null || !goByGuid.TryGetValue(obj.objectGuid, out var go) || !go)
                return;

            // Ensure we always have a list to work with
            if (profiles == null)
                profiles = new System.Collections.Generic.List<ComponentProfile>();

            // Materialize non-null saves once (works for List or Array)
            var savedComps = (obj.components ?? System.Linq.Enumerable.Empty<ComponentSave>())
                                .Where(cs => cs != null && !string.IsNullOrEmpty(cs.compKey))
                                .ToList();

            // Split Transform/RectTransform
            var transformSave = savedComps.FirstOrDefault(cs =>
            {
                var parts = cs.compKey.Split('|');
                var type = ResolveTypeAqn(parts.Length > 1 ? parts[1] : null);
                return type == typeof(Transform) || (type != null && typeof(RectTransform).IsAssignableFrom(type));
            });
            if (transformSave != null) savedComps.Remove(transformSave);

            // Priority order: MeshFilter -> MeshRenderer -> MeshCollider -> rest
            savedComps = savedComps.OrderBy(cs =>
            {
                var t = ResolveTypeAqn(cs.compKey.Split('|').ElementAtOrDefault(1));
                return t != null ? ComponentTypePriority(t) : int.MaxValue;
            }).ToList();

            // Components already matched to a save of this object, so two saves of one type never
            // share a component.
            var taken = new HashSet<Component>();
            foreach (var cs in savedComps)
            {
                var parts = cs.compKey.Split('|');
                // compKey is "guid|typeAqn"; an entry without a separator has no type and is
                // skipped with a warning.
                string compGuid = parts[0];
                string typeAqn = parts.Length > 1 ? parts[1] : null;

                var compType = ResolveTypeAqn(typeAqn);
                if (compType == null) { ASLog.Warn("Type not found: " + typeAqn); continue; }
                if (!typeof(Component).IsAssignableFrom(compType)) continue;
                // Transforms always exist and cannot be added; they are handled after the loop.
                if (compType == typeof(Transform) || typeof(RectTransform).IsAssignableFrom(compType)) continue;

                if (ComponentWasDestroyed(cs))
                {
                    if (destructiveOps)
                    {
                        // Kill the live instance (but do NOT destroy the GameObject from save)
                        if (_liveByGuid != null && _liveByGuid.TryGetValue(compGuid, out var doomed) && doomed)
                        {
                            AutoSaveDeferredLifecycle.DeferDestroy(doomed);
                            _liveByGuid.Remove(compGuid);
                            liveComponents?.RemoveAll(c => !c || c == doomed);
                        }
                            
                        // Keep the profile but mark it gone
                        MarkProfileRemoved(compGuid, profiles);
                    }

                    continue;
                }

                // Find existing on the bound object (the one this guid's profile holds, else the
                // first one not taken); else try Add; else skip loudly
                var free = go.GetComponents<Component>().Where(c => c && compType.IsInstanceOfType(c) && !taken.Contains(c)).ToList();
                var comp = _liveByGuid != null && _liveByGuid.TryGetValue(compGuid, out var own) && free.Contains(own) ? own : free.FirstOrDefault();
                if (!comp)
                {
                    // AddComponent cannot create an abstract type, so such entries are skipped
                    // with a warning.
                    if (compType.IsAbstract)
                    {
                        ASLog.Warn($"Cannot add abstract component {compType.FullName} on {go.name}");
                        continue;
                    }

                    try
                    {
                        comp = go.AddComponent(compType);
                    }
                    catch (Exception ex)
                    {
                        ASLog.Warn($"AddComponent({compType.Name}) failed on '{go.name}': {ex.Message}");
                        continue;
                    }
                }
                taken.Add(comp);

                var entries = cs.reflectionData?.entries;
                if (entries != null && entries.Count > 0)
                {
                    // Pre-size indexed members before writing element values
                    foreach (var (root, group) in CoreSaveSystem.GroupEntriesByRoot(comp, entries))
                        CoreSaveSystem.PreSizeIndexedMember(comp, root, group);

                    foreach (var entry in entries)
                    {
                        if (entry == null || string.IsNullOrEmpty(entry.path)) continue;
                        // Internal "__" markers carry save metadata, not member values, and are
                        // never written back.
                        if (entry.path == "__hierarchyPath" || entry.path == "__savedGUID" ||
                            entry.path == "__isDestroyed" || entry.path == "__activeSelf") continue;

                        var value = ReflectionJsonUtility.JsonToValue(entry.valueJson, entry.type);
                        var path = CoreSaveSystem.NormalizeRendererPath(comp, entry.path);
                        try
                        {
                            ReflectionPathUtility.SetValueByPath(comp, path, value);
                        }
                        catch (Exception ex)
                        {
                            ASLog.Warn($"Set '{path}' on {go.name}/{compType.Name} failed: {ex.Message}");
                        }
                    }
                }

                // Reflection data is applied again in full after the per-entry writes above.
                ApplyReflectionData(comp, cs);
                BindProfileToOwner(compGuid, obj.objectGuid, comp);
                // Looks the profile up again because BindProfileToOwner may have adopted or
                // created it.
                AdoptTogglesIfEmpty(profiles.FirstOrDefault(x => x != null && x.guid == compGuid), comp, cs);
            }

            // Transform/RectTransform once at the end
            if (transformSave != null)
            {
                string compGuid = transformSave.compKey.Split('|')[0];
                Transform trans = go.transform;

                var entries = transformSave.reflectionData?.entries;
                if (entries != null && entries.Count > 0)
                {
                    foreach (var (root, group) in CoreSaveSystem.GroupEntriesByRoot(trans, entries))
                        CoreSaveSystem.PreSizeIndexedMember(trans, root, group);

                    foreach (var entry in entries)
                    {
                        if (entry == null || string.IsNullOrEmpty(entry.path)) continue;

                        // Active state may be saved with no type; then only the literal "true"
                        // counts as active.
                        if (entry.path == "__activeSelf")
                        {
                            bool active = string.IsNullOrEmpty(entry.type)
                                ? entry.valueJson == "true"
                                : Convert.ToBoolean(ReflectionJsonUtility.JsonToValue(entry.valueJson, entry.type));

                            // Deactivation is deferred, while activation is immediate so the
                            // object is live for the steps that follow.
                            if (!active)
                                AutoSaveDeferredLifecycle.DeferDeactivate(trans.gameObject);
                            else
                                trans.gameObject.SetActive(true);
                            continue;
                        }

                        if (entry.path == "__hierarchyPath" || entry.path == "__savedGUID" || entry.path == "__isDestroyed") continue;

                        var value = ReflectionJsonUtility.JsonToValue(entry.valueJson, entry.type);
                        var path = CoreSaveSystem.NormalizeRendererPath(trans, entry.path);
                        try
                        {
                            ReflectionPathUtility.SetValueByPath(trans, path, value);
                        }
                        catch (Exception ex)
                        {
                            ASLog.Warn($"Set '{path}' on {go.name}/Transform failed: {ex.Message}");
                        }
                    }
                }

                // Profile asks for a destroyed flag the save never wrote: drop that toggle
                bool pruned = false;
                if (destructiveOps)
                {
                    string tGuid = transformSave.compKey.Split('|')[0];
                    var tProfile = profiles?.FirstOrDefault(x => x != null && x.guid == tGuid);

                    // Drops the destroyed toggle when the save lacks that entry; a profile left
                    // with no saved toggle is tombstoned and its transform leaves the live list.
                    if (ProfileWantsDestroyedToggle(tProfile) && !SaveHasDestroyedEntry(transformSave))
                    {
                        var destroyedToggle = tProfile?.properties?.FirstOrDefault(x => x != null && x.propertyName == "__isDestroyed");
                        if (destroyedToggle != null)
                        {
                            destroyedToggle.isSaved = false;
                            tProfile.Touch();
                        }

                        if (!HasAnySavedToggles(tProfile))
                        {
                            pruned = true;
                            tProfile.isRemoved = true;
                            tProfile.component = null;
                            liveComponents?.RemoveAll(c =>
                            {
                                if (!c || !(c is Transform)) return false;
                                var uid = c.GetComponent<UniqueId>() ?? c.gameObject.GetComponent<UniqueId>();
                                return uid && string.Equals(uid.Id, obj.objectGuid, StringComparison.Ordinal);
                            });
                        }
                    }
                }

                ApplyReflectionData(trans, transformSave);
                // This rebinding clears isRemoved, so a profile tombstoned just above is not
                // rebound.
                if (!pruned)
                {
                    BindProfileToOwner(compGuid, obj.objectGuid, trans);
                    AdoptTogglesIfEmpty(profiles.FirstOrDefault(x => x != null && x.guid == compGuid), trans, transformSave);
                }
            }
        }

        private static GameObject GetGoFor(ObjectSave obj)
        {
            if (s_GoByGuid != null && s_GoByGuid.TryGetValue(obj.objectGuid, out var existing) && existing)
                return existing;
            return FindOrCreateObjectByGuid_NoPathReuse(obj);
        }

        /// <summary>
        /// Destroys objects owned by profiles whose owner guid is absent from this save, then
        /// tombstones those profiles. Profiles with no owner guid are never touched.
        /// </summary>
        private static void CullUnknownManagedObjects(
        ManagerSave mgr,
        System.Collections.Generic.List<ComponentProfile> profiles,
        System.Collections.Generic.List<UnityEngine.Component> liveComponents)
        {
            if (mgr?.objects == null || profiles == null) return;

            var allowedOwners = new System.Collections.Generic.HashSet<string>(
                mgr.objects.Where(o => o != null && !string.IsNullOrEmpty(o.objectGuid)).Select(o => o.objectGuid),
                System.StringComparer.Ordinal
            );

            // Destroy owned GameObjects
            var goSet = new System.Collections.Generic.HashSet<UnityEngine.GameObject>();
            foreach (var p in profiles)
            {
                if (p == null) continue;
                var ownerGuid = p.ownerGuid;
                if (string.IsNullOrEmpty(ownerGuid)) continue;
                if (allowedOwners.Contains(ownerGuid)) continue;

                // A set prevents one object from being queued more than once when several of its
                // profiles point at it.
                if (TryGetGoByGuid(ownerGuid, out var go) && go) goSet.Add(go);
            }

            foreach (var go in goSet)
                AutoSaveDeferredLifecycle.DeferDestroy(go);

            // Tombstone/remove their profiles so emission doesn't resurrect them
            if (profiles != null)
            {
                foreach (var p in profiles)
                {
                    if (p == null) continue;
                    if (!string.IsNullOrEmpty(p.ownerGuid) && !allowedOwners.Contains(p.ownerGuid))
                        p.isRemoved = true;
                }
            }

            if (liveComponents != null)
            {
                liveComponents.RemoveAll(c =>
                {
                    // Components on objects with no UniqueId stay, since they have no owner to
                    // check.
                    if (!c) return true; // purge stale nulls too

                    var uid = c.GetComponent<UniqueId>() ?? c.gameObject.GetComponent<UniqueId>();
                    return uid && !allowedOwners.Contains(uid.Id);
                });
            }
        }

        /// <summary>
        /// Standalone rebuild that uses whatever maps are set; outside a rehydrate pass s_GoByGuid
        /// and _liveByGuid are null and only scene lookups run.
        /// </summary>
        public static void RebuildSingleObject(
            ObjectSave obj,
            List<Component> liveComponents,
            List<ComponentProfile> profiles)
        {
            if (WholeObjectWasDestroyed(obj))
            {
                // This object entry says “this GameObject with this GUID is destroyed”
                if (!string.IsNullOrEmpty(obj.objectGuid) && s_GoByGuid != null && s_GoByGuid.TryGetValue(obj.objectGuid, out var killGo) && killGo)
                {
                    // True object-level destroy: destroy the GO and all owned comps/profiles
                    AutoSaveDeferredLifecycle.DeferDestroy(killGo);
                    s_ObjectByGuid.Remove(obj.objectGuid);
                    MarkAllProfilesRemoved(obj, profiles);
                    return;
                }

                // If we can’t locate the GO (maybe it never survived), at least delete all comps
                foreach (var cs in obj.components)
                {
                    var (compGuid, _) = ParseCompKey(cs.compKey);
                    if (_liveByGuid != null && _liveByGuid.TryGetValue(compGuid, out var doomed) && doomed)
                    {
                        UnityEngine.Object.Destroy(doomed.gameObject);
                        _liveByGuid.Remove(compGuid);
                        liveComponents.RemoveAll(c => c == doomed || !c);
                        MarkProfileRemoved(compGuid, profiles);
                    }
                }
                return;
            }

            // COPY so we can mutate safely
            var savedComps = obj.components.ToList();

            // Extract & remove Transform/RectTransform record if present.
            var transformSave = savedComps.FirstOrDefault(cs =>
            {
                var (_, t) = ParseCompKey(cs.compKey);
                // Only plain Transform is held back here; RectTransform goes through the component
                // loop.
                return t == typeof(Transform);
            });

            if (transformSave != null) savedComps.Remove(transformSave);

            savedComps = savedComps.OrderBy(cs =>
            {
                var (_, t) = ParseCompKey(cs.compKey);
                return t != null ? ComponentTypePriority(t) : int.MaxValue;
            }).ToList();

            foreach (var cs in savedComps)
            {
                var (compGuid, compType) = ParseCompKey(cs.compKey);

                Component comp;
                // Saved as destroyed? Remove the live instance and tombstone its profile.
                if (ComponentWasDestroyed(cs))
                {
                    if (_liveByGuid != null &&
                        _liveByGuid.TryGetValue(compGuid, out var doomed) && doomed)
                    {
                        AutoSaveDeferredLifecycle.DeferDestroy(doomed);
                        _liveByGuid.Remove(compGuid);
                        liveComponents.RemoveAll(c => !c || c == doomed);
                    }
                    MarkProfileRemoved(compGuid, profiles);
                    continue;
                }

                // Already live & matches the requested type? Reuse it.
                if (_liveByGuid != null &&
                    _liveByGuid.TryGetValue(compGuid, out var liveComp) && liveComp)
                {
                    // A live component is reused only if it matches the saved type, or if the type
                    // did not resolve.
                    if (compType == null || compType.IsAssignableFrom(liveComp.GetType()))
                    {
                        ApplyReflectionData(liveComp, cs);
                        BindProfile(compGuid, liveComp, profiles, liveComponents);
                        continue;
                    }
                }

                // target is null when no object resolves; the component is then skipped.
                var target = ResolveTargetGameObjectForGuid(compGuid, obj);

                if (compType == typeof(Transform))
                    continue;

                if (compType != null && target)
                {
                    comp = target.GetComponent(compType);
                    if (comp == null)
                    {
                        try
                        {
                            comp = target.AddComponent(compType);
                        }
                        catch (Exception ex)
                        {
                            ASLog.Warn("AddComponent(" + compType.Name + ") on '" + target.name + "' failed: " + ex.Message);
                            continue;
                        }
                    }

                    ApplyReflectionData(comp, cs);
                    BindProfile(compGuid, comp, profiles, liveComponents);
                }
            }

            // Transform once at the end
            if (transformSave != null)
            {
                string compGuid = ParseCompKey(transformSave.compKey).guid;
                Transform trans = null;

                // prefer a live component in dictionary; otherwise resolve target GO by objectGuid/UniqueId
                if (_liveByGuid != null && _liveByGuid.TryGetValue(compGuid, out var liveTransComp) && liveTransComp)
                    trans = liveTransComp.transform;
                else
                    trans = ResolveTargetGameObjectForGuid(compGuid, obj)?.transform;

                if (trans != null)
                {
                    ApplyReflectionData(trans, transformSave);
                    BindProfile(compGuid, trans, profiles, liveComponents);
                }
            }
        }

        /// <summary>
        /// Returns the top-level member name, e.g. "materials[0].color" gives "materials" and
        /// "pos.x" gives "pos"; "__" markers give null.
        /// </summary>
        private static string ExtractRoot(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (path.StartsWith("__", StringComparison.Ordinal))
                return null;  // internal saver artifacts, ignore

            int dot = path.IndexOf('.');
            int idx = path.IndexOf('[');
            int cut = dot < 0 ? idx : (idx < 0 ? dot : Math.Min(dot, idx));
            return cut < 0 ? path : path.Substring(0, cut);
        }

        /// <summary>
        /// Turns on a saved toggle for each top-level member in the save, but only when the profile
        /// has none yet, so user choices are not overwritten.
        /// </summary>
        private static void AdoptTogglesIfEmpty(ComponentProfile p, Component comp, ComponentSave cs)
        {
            if (p == null || comp == null || cs?.reflectionData?.entries == null) return;

            // already has toggles? leave as-is
            if ((p.fields?.Any(ft => ft?.isSaved == true) == true) ||
                (p.properties?.Any(pt => pt?.isSaved == true) == true))
                return;

            // collect top-level member names from entries
            var roots = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in cs.reflectionData.entries)
            {
                if (e == null) continue;
                var root = ExtractRoot(e.path);
                if (!string.IsNullOrEmpty(root)) roots.Add(root);
            }

            // Renderer materials normalization: keep the “materials” vs “material(Instance)” rule
            if (comp is Renderer) { if (roots.Remove("material")) roots.Add("materials"); }

            p.properties ??= new List<PropertyToggle>();

            foreach (var name in roots)
            {
                var pt = p.properties.FirstOrDefault(x => x != null && x.propertyName == name);
                if (pt == null)
                {
                    pt = new PropertyToggle { propertyName = name, isSaved = true, guid = CoreSaveSystem.FieldGuidUtility.GenerateGuid(comp, name, true) };
                    p.properties.Add(pt);
                }
                else
                {
                    pt.isSaved = true;
                    // An existing toggle keeps its guid; a new one is generated only when missing.
                    pt.guid ??= CoreSaveSystem.FieldGuidUtility.GenerateGuid(comp, name, true);
                }
            }

            p.Touch(); // keep metadata fresh
        }

        /// <summary>
        /// Destroy is deferred, so the stripped managers still exist until frame end, though they
        /// are no longer counted as managers.
        /// </summary>
        private static void StripEmbeddedManagers(GameObject root)
        {
            if (!root) return;
            var managers = root.GetComponentsInChildren<AutoSaveComponents>(true);
            if (managers == null || managers.Length == 0) return;

            // Remove manager components; they rehydrate their own state later and must not double-apply.
            for (int i = 0; i < managers.Length; i++)
            {
                var m = managers[i];
                if (!m) continue;
                UnityEngine.Object.Destroy(m);
            }
        }

        /// <summary>
        /// Returns an existing object for the guid, else a new root stub that keeps the guid so
        /// children can attach to it.
        /// </summary>
        private static GameObject EnsureParentStub(string parentGuid, string nameHint = null)
        {
            if (string.IsNullOrEmpty(parentGuid)) return null;

            if (TryGetGoByGuid(parentGuid, out var existing))
                return existing;

            // create a stub with the GUID so children can reference it
            var stub = new GameObject(string.IsNullOrEmpty(nameHint) ? "(Recovered Parent)" : nameHint);
            var uid = stub.GetComponent<UniqueId>();
            if (!uid) uid = stub.AddComponent<UniqueId>();
            uid.ForceId(parentGuid);
            return stub;
        }

        /// <summary>
        /// Searches the session map, then the scene snapshot, then UniqueId.TryFind; null or empty
        /// guids always fail.
        /// </summary>
        private static bool TryGetGoByGuid(string guid, out GameObject go)
        {
            go = null;
            if (string.IsNullOrEmpty(guid)) return false;

            // 1) active in-memory session map
            if (s_GoByGuid != null && s_GoByGuid.TryGetValue(guid, out var g1) && g1)
            {
                go = g1;
                return true;
            }

            // 2) current scene (fast snapshot we prepared before instantiating)
            if (s_SceneUid != null && s_SceneUid.TryGetValue(guid, out var g2) && g2)
            {
                go = g2;
                return true;
            }

            // 3) global fallback (slower search across runtime hierarchy)
            if (UniqueId.TryFind(guid, out var g3) && g3)
            {
                go = g3;
                return true;
            }

            return false;
        }

        /// <summary>
        /// When several scene objects share a saved guid, one keeps it and every other gets a fresh
        /// random guid.
        /// </summary>
        private static void ReserveObjectGuids(ManagerSave mgr)
        {
            if (mgr?.objects == null) return;
            if (s_GoByGuid == null) return;

            // GUID(s) we know are about to be “owned” by this manager’s file
            var wantedGuids = new System.Collections.Generic.HashSet<string>(
                mgr.objects.Where(o => !string.IsNullOrEmpty(o.objectGuid)).Select(o => o.objectGuid),
                System.StringComparer.Ordinal
            );

            var byGuid = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<UniqueId>>(
                System.StringComparer.Ordinal
            );

            // include inactive too
            var all = UnityEngine.Object.FindObjectsByType<UniqueId>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None
            );

            foreach (var u in all)
            {
                if (!u || string.IsNullOrEmpty(u.Id)) continue;
                if (!wantedGuids.Contains(u.Id)) continue;

                if (!byGuid.TryGetValue(u.Id, out var list))
                    byGuid[u.Id] = list = new System.Collections.Generic.List<UniqueId>(2);

                list.Add(u);
            }

            // Resolve collisions
            foreach (var kv in byGuid)
            {
                var guid = kv.Key;
                var hits = kv.Value;

                // Only act when the same GUID exists on multiple objects
                if (hits.Count <= 1) continue;

                // Prefer the one we already bound for this reserved GUID (if any)
                GameObject preferred = null;
                // An object already bound in this pass keeps the guid, so references made in the
                // first pass stay valid.
                if (s_GoByGuid.TryGetValue(guid, out var boundGo) && boundGo)
                    preferred = boundGo;

                // Otherwise pick a “best name match” (helps for prefab rehydrate & clones)
                if (!preferred)
                {
                    var saved = mgr.objects.FirstOrDefault(o => o.objectGuid == guid);
                    preferred = saved != null
                        ? hits.Select(u => u.gameObject).OrderByDescending(go => string.Equals(go.name, saved.name, StringComparison.Ordinal)).First()
                        : hits[0].gameObject;
                }

                // Mint new GUIDs for all the duplicates EXCEPT the preferred owner
                foreach (var u in hits)
                {
                    if (!u) continue;
                    if (u.gameObject != preferred)
                        u.ForceId(System.Guid.NewGuid().ToString()); // break the duplicate GUID
                }
            }
        }

        /// <summary>
        /// Unlike the no-path-reuse variant, this one may reuse an object found by hierarchy path
        /// or return a project asset.
        /// </summary>
        private static GameObject FindOrCreateObjectByGuid(ObjectSave obj)
        {
            foreach (var uid in UnityEngine.Object.FindObjectsOfType<UniqueId>(true))
                if (!string.IsNullOrEmpty(uid?.Id) && uid.Id == obj.objectGuid)
                    return uid.gameObject;

            var asset = GlobalReferenceLibrary.GetAssetFromEntries(obj.objectGuid);

            // Known asset -> do NOT rebuild the whole hierarchy
            if (asset is GameObject goAsset) return goAsset;
            if (asset is Component compAsset) return compAsset.gameObject;

            GameObject go = null;
            if (!string.IsNullOrEmpty(obj.hierarchyPath))
                go = GameObject.Find(obj.hierarchyPath);

            if (!go)
                go = new GameObject(
                string.IsNullOrEmpty(obj.hierarchyPath) ? "Recovered" :
                obj.hierarchyPath.Substring(obj.hierarchyPath.LastIndexOf('/') + 1));

            // keep manifest intact
            if (!go.TryGetComponent<UniqueId>(out var uidComp)) uidComp = go.AddComponent<UniqueId>();
            // Reflection just in case access level is stricter.
            var m = typeof(UniqueId).GetMethod("ForceId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null) m.Invoke(uidComp, new object[] { obj.objectGuid });
            else
            {
                var f = typeof(UniqueId).GetField("_id", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f != null) f.SetValue(uidComp, obj.objectGuid);
            }

            return go;
        }

        /// <summary>
        /// A save with no reflectionData or entries, and null entries, count as not destroyed.
        /// </summary>
        private static bool ComponentWasDestroyed(ComponentSave cs)
        {
            var e = cs.reflectionData?.entries?.FirstOrDefault(x => x != null && x.path == "__isDestroyed");
            return e != null && Convert.ToBoolean(ReflectionJsonUtility.JsonToValue(e.valueJson, e.type));
        }

        /// <summary>
        /// Whole-object delete if the object has a saved record for ANY Transform/RectTransform
        /// and that transform has __isDestroyed == true.
        /// </summary>
        private static bool WholeObjectWasDestroyed(ObjectSave obj)
        {
            if (obj?.components == null) return false;

            foreach (var cs in obj.components)
            {
                if (cs == null || string.IsNullOrEmpty(cs.compKey)) continue;

                var parts = cs.compKey.Split('|');
                var type = ResolveTypeAqn(parts.Length > 1 ? parts[1] : null);

                // Only transforms drive whole-object destroy
                if (type == typeof(Transform) || (type != null && typeof(RectTransform).IsAssignableFrom(type)))
                {
                    if (ComponentWasDestroyed(cs))
                        return true;
                }
            }
            return false;
        }

        private static void MarkProfileRemoved(string guid, List<ComponentProfile> profiles)
        {
            // Only the first profile with that guid is tombstoned; null entries in the list throw.
            var p = profiles.FirstOrDefault(x => x.guid == guid);
            if (p != null) p.isRemoved = true;   // don’t remove—tombstone
        }

        private static void MarkAllProfilesRemoved(ObjectSave obj, List<ComponentProfile> profiles)
        {
            foreach (var cs in obj.components)
                MarkProfileRemoved(ParseCompKey(cs.compKey).guid, profiles);

        }

        /// <summary>
        /// compKey must hold "guid|type"; a key with no separator throws IndexOutOfRangeException.
        /// </summary>
        private static (string guid, Type type) ParseCompKey(string compKey)
        {
            var parts = compKey.Split('|');
            var guid = parts[0];
            var typeName = parts[1].Trim();          // safety vs stray spaces in chunk
            var type = ResolveUnityType(typeName);

            if (type == null)                               // log so we KNOW why it failed
                ASLog.Error("Type resolve FAILED → " + typeName);

            return (guid, type);
        }

        /// <summary>
        /// Caches only successful resolutions, so a missing type is searched for again on every
        /// call.
        /// </summary>
        private static Type ResolveUnityType(string qName)
        {
            if (string.IsNullOrEmpty(qName)) return null;

            if (s_TypeCache.TryGetValue(qName, out var cached)) return cached;

            // exact AQN first
            var t = Type.GetType(qName, false);
            if (t != null) return s_TypeCache[qName] = t;

            // ignore version/culture/token – match by full type name only
            var targetFullName = qName.Split(',')[0].Trim();   // keep first chunk

            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in asms)
            {
                var cand = asm.GetType(targetFullName, false);
                if (cand != null) return s_TypeCache[qName] = cand;
            }

            return null;
        }

        /// <summary>
        /// Safe version of "GetTypes()" that will return an empty array whenever
        /// Unity/Mono throws (e.g. UnityEditor.* in a player build).
        /// It never throws itself and never returns null.
        /// </summary>
        private static IEnumerable<Type> SafeGetTypes(System.Reflection.Assembly asm)
        {
            try
            {
                return asm.GetTypes();
            }
            catch
            {
                // assembly is either editor‑only (strip) or otherwise unusable
                return Array.Empty<Type>();
            }
        }

        private static void ApplyReflectionData(Component comp, ComponentSave save)
        {
            ReflectionJsonUtility.ApplyReflectionData(comp, save.reflectionData);
        }

        /// <summary>
        /// Same matching rule as BindProfileToOwner, with the owner read from the component's
        /// UniqueId; with a destroyed component and no guid match, p stays null.
        /// </summary>
        private static void BindProfile(string guid, Component comp, List<ComponentProfile> profiles, List<Component> live)
        {
            // nothing to bind into
            if (profiles == null) return;

            var p = profiles.FirstOrDefault(x => x != null && x.guid == guid);

            // If no profile by GUID — fallback to owner+type instead of creating a duplicate
            if (p == null && comp && comp.transform)
            {
                var owner = comp.GetComponent<UniqueId>() ?? comp.gameObject.GetComponent<UniqueId>();
                var ownerGuid = owner ? owner.Id : null;
                var targetAqn = comp.GetType().AssemblyQualifiedName;

                if (!string.IsNullOrEmpty(ownerGuid))
                {
                    var candidates = profiles
                        .Where(x => x != null
                                 && string.Equals(x.ownerGuid, ownerGuid, StringComparison.Ordinal)
                                 && (string.IsNullOrEmpty(x.typeAqn)
                                     || string.Equals(x.typeAqn, targetAqn, StringComparison.Ordinal)))
                        .ToList();

                    if (candidates.Count > 0)
                    {
                        p = candidates
                            .OrderBy(x => x.isRemoved ? 0 : 1)
                            .ThenBy(x => (x.component ? 1 : 0))
                            .First();

                        p.guid = guid; // stamp the requested profile GUID
                    }
                }

                if (p == null)
                {
                    p = new ComponentProfile { guid = guid };
                    profiles.Add(p);
                }
            }

            // Update/attach
            p.component = comp;
            p.isRemoved = false;

            if (comp)
            {
                var owner = comp.GetComponent<UniqueId>() ?? comp.gameObject.GetComponent<UniqueId>();
                // A component on an object with no UniqueId keeps its previous owner guid.
                p.ownerGuid = owner ? owner.Id : p.ownerGuid;
                p.typeAqn = comp.GetType().AssemblyQualifiedName;
                p.hierarchyPath = comp.transform ? ReflectionPathUtility.GetHierarchyPath(comp.transform) : p.hierarchyPath;
                p.Touch();
            }

            // Keep the live list tidy too
            if (comp && live != null && !live.Contains(comp))
                live.Add(comp);
        }

        /// <summary>
        /// Collects every object with this guid from the session map, the snapshot and a full scene
        /// scan, so duplicates are destroyed too.
        /// </summary>
        private static void DestroyAllByObjectGuid(string objectGuid, List<ComponentProfile> profiles, List<Component> liveComponents)
        {
            if (string.IsNullOrEmpty(objectGuid)) return;

            // Collect any live GameObjects bound to this object GUID
            var toKill = new HashSet<GameObject>();

            // 1) Artifical objects bound THIS session
            if (s_GoByGuid != null && s_GoByGuid.TryGetValue(objectGuid, out var go1) && go1)
                toKill.Add(go1);

            // 2) UniqueId in active scene
            if (s_SceneUid != null && s_SceneUid.TryGetValue(objectGuid, out var g) && g)
                toKill.Add(g);

            foreach (var uid in UnityEngine.Object.FindObjectsOfType<UniqueId>(true))
            {
                if (uid && uid.Id == objectGuid && uid.gameObject)
                    toKill.Add(uid.gameObject);
            }

            // Destroy at scene-level only
            foreach (var go in toKill)
                AutoSaveDeferredLifecycle.DeferDestroy(go);

            // Purge our caches so later steps can't resurrect it
            s_GoByGuid?.Remove(objectGuid);
            s_SceneUid?.Remove(objectGuid);
            if (liveComponents != null && toKill.Count > 0)
                liveComponents.RemoveAll(c => !c || toKill.Contains(c.gameObject));

            // Tombstone all profiles that belong to the object
            if (profiles != null)
            {
                for (int i = 0; i < profiles.Count; i++)
                {
                    var p = profiles[i];
                    if (p != null && string.Equals(p.ownerGuid, objectGuid, StringComparison.Ordinal))
                        p.isRemoved = true;
                }
            }
        }

        /// <summary>
        /// Smaller sorts first: MeshFilter 0, MeshRenderer 1, MeshCollider 2, all others 3.
        /// </summary>
        internal static int ComponentTypePriority(Type t)
        {
            if (t == typeof(MeshFilter))    return 0;
            if (t == typeof(MeshRenderer))  return 1;
            if (t == typeof(MeshCollider))  return 2;
            return 3; // everything else than mesh related components
        }

        /// <summary>
        /// Walks the path one segment at a time, reusing existing objects and creating missing ones
        /// under the previous segment. Only the first segment is searched scene-wide.
        /// </summary>
        public static GameObject ReconstructGameObject(ObjectSave obj)
        {
            if (string.IsNullOrEmpty(obj.hierarchyPath))
                return new GameObject("(Recovered)");

            var tokens = obj.hierarchyPath.Split('/');
            Transform parent = null;
            GameObject result = null;

            foreach (var t in tokens)
            {
                if (string.IsNullOrEmpty(t)) continue;

                GameObject go =
                    parent == null
                    ? GameObject.Find(t)      // root
                    : parent.Find(t)?.gameObject;

                if (go == null)
                {
                    go = new GameObject(t);
                    if (parent != null) go.transform.SetParent(parent, false);
                }

                parent = go.transform;
                result = go;
            }

            return result;
        }
    }
}

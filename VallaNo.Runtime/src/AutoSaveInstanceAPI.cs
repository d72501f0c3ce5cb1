using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Runtime API for spawning/registering SceneInstance prefabs at runtime.
    /// Warns when the prefab tag is missing, ensures a UniqueId, registers the instance
    /// with the AutoSave manager and optionally saves on the next frame.
    /// </summary>
    public static class AutoSaveInstanceAPI
    {
        /// <summary>
        /// Options for SpawnAndRegister and RegisterExisting. A default-constructed struct has
        /// every flag false, so pass Options.Default when you want the usual behaviour.
        /// </summary>
        [System.Serializable]
        public struct Options
        {
            /// Use a specific AutoSaveComponents. If null, we find one in the active scene.
            public AutoSaveComponents manager;

            /// Warn if the clone has no PersistPrefabTag with a GUID set.
            public bool requirePrefabTag;

            /// Register the Transform and its saved properties/fields.
            public bool registerTransform;

            /// Save on the next frame after registering.
            public bool saveImmediately;

            /// Automatically registers Renderer, Collider, Rigidbody and Animator components.
            public bool registerCommonComponents;

            /// Remove AutoSaveComponents embedded in the instance and its children.
            public bool stripEmbeddedManagers;

            /// If true, on Spawn assign a NEW UniqueId when the existing one collides with another object.
            public bool forceNewUniqueIdOnSpawn;

            /// If true, when registering an existing instance whose UniqueId collides, assign a NEW UniqueId.
            public bool fixDuplicateUniqueIdOnRegister;

            /// <summary>
            /// Every flag is on and no manager is given, so the first AutoSaveComponents found at
            /// runtime is used.
            /// </summary>
            public static Options Default => new Options
            {
                manager = null,
                requirePrefabTag = true,
                registerTransform = true,
                registerCommonComponents = true,
                saveImmediately = true,
                stripEmbeddedManagers = true,
                forceNewUniqueIdOnSpawn = true,
                fixDuplicateUniqueIdOnRegister = true
            };
        }

        // -------- Public API --------
        /// <summary>
        /// Instantiate a prefab, register it with AutoSave, and (optionally) save on the next frame.
        /// </summary>
        public static GameObject SpawnAndRegister(GameObject prefab, Vector3 position, Quaternion rotation, Options? opts = null)
        {
            // A null opts means every option takes its default value.
            var o = opts ?? Options.Default;
            // The manager is looked up before the prefab check, so the search runs even when the
            // prefab is null.
            var autosave = EnsureManager(o.manager);

            if (!prefab)
            {
                ASLog.Warn("SpawnAndRegister called with null prefab.");
                return null;
            }

            // Stripping and id assignment happen after instantiation, so the prefab asset itself
            // is never changed.
            var inst = Object.Instantiate(prefab, position, rotation);

            // Remove any embedded AutoSaveComponents on the instance and its children.
            if (o.stripEmbeddedManagers)
                StripEmbeddedManagers(inst);

            // Always ensure the instance has a UniqueId.
            EnsureUniqueId(inst, o.forceNewUniqueIdOnSpawn);

            // This only warns. Without a prefab GUID the instance is still registered and saved.
            if (o.requirePrefabTag)
            {
                var tag = inst.GetComponent<PersistPrefabTag>();
                if (!tag || string.IsNullOrEmpty(tag.PrefabGuid))
                    ASLog.Warn("Spawned instance has no PersistInstanceTag (or GUID not set). " +
                               "Add PersistInstanceTag to the PREFAB asset so it registers in GlobalReferenceLibrary.",
                               inst);
            }

            // With no manager the instance still exists and is returned. Registering it later
            // needs RegisterExisting.
            if (autosave)
            {
                RegisterInstance(inst, autosave, o.registerTransform, o.registerCommonComponents);

                // The save is deferred one frame on the shared host, so the caller can set
                // properties first and they are still captured.
                if (o.saveImmediately)
                    Host.StartCoroutine(SaveNextFrame(autosave));
            }
            else
            {
                ASLog.Warn("No AutoSaveComponents found; instance will not be saved unless you register it later.", inst);
            }

            return inst;
        }

        /// <summary>
        /// Register an existing GameObject (e.g., scene object placeholder or a prefab you just instantiated).
        /// </summary>
        public static void RegisterExisting(GameObject instance, Options? opts = null)
        {
            if (!instance)
            {
                ASLog.Warn("RegisterExisting called with null instance.");
                return;
            }

            // Unlike SpawnAndRegister, the null check comes first, so no manager search runs for a
            // null instance.
            var o = opts ?? Options.Default;
            var autosave = EnsureManager(o.manager);

            // Remove any embedded AutoSaveComponents on the instance and its children.
            if (o.stripEmbeddedManagers)
                StripEmbeddedManagers(instance);

            // Always ensure the instance has a UniqueId.
            EnsureUniqueId(instance, o.fixDuplicateUniqueIdOnRegister);

            if (o.requirePrefabTag)
            {
                var tag = instance.GetComponent<PersistPrefabTag>();
                if (!tag || string.IsNullOrEmpty(tag.PrefabGuid))
                    ASLog.Warn("Instance has no PersistInstanceTag (or GUID not set). " +
                               "Add PersistInstanceTag to the PREFAB asset so it registers in GlobalReferenceLibrary.",
                               instance);
            }

            if (autosave)
            {
                RegisterInstance(instance, autosave, o.registerTransform, o.registerCommonComponents);

                if (o.saveImmediately)
                    Host.StartCoroutine(SaveNextFrame(autosave));
            }
            else
            {
                ASLog.Warn("No AutoSaveComponents found; registration skipped.", instance);
            }
        }

        /// <summary>
        /// Saves synchronously in the current frame. Anything registered this frame must already be
        /// registered.
        /// </summary>
        public static void SaveNow(AutoSaveComponents manager = null)
        {
            manager = EnsureManager(manager);
            if (!manager) { ASLog.Warn("SaveNow: no manager found."); return; }
            manager.CollectHookData();
            // A copy of the hook data is passed to the save, so the call works on a snapshot.
            var hookList = manager.HookData.ToList();
            Runtime.CoreSaveSystem.SaveToFile(ProfileStorage.Selected, manager.ManagerGuid, manager.componentList, manager.componentProfiles, hookList, manager.gameObject.scene);
        }

        /// <summary>
        /// Kicks off a save at the next frame (useful immediately after instantiation/property setting).
        /// </summary>
        public static void SaveSoon(AutoSaveComponents manager = null)
        {
            manager = EnsureManager(manager);
            if (!manager) { ASLog.Warn("SaveSoon: no manager found."); return; }
            Host.StartCoroutine(SaveNextFrame(manager));
        }

        // -------- Internals --------
        private static void EnsureUniqueId(GameObject go, bool replaceDuplicate)
        {
            // An empty id is always replaced, whatever the flag says. The flag only controls
            // replacement of an id held by another object.
            if (!go) return;

            var uid = go.GetComponent<UniqueId>();
            if (!uid) uid = go.AddComponent<UniqueId>();

            // Always have a non-empty ID for runtime saves.
            if (string.IsNullOrEmpty(uid.Id))
            {
                uid.ForceId(System.Guid.NewGuid().ToString());
                return;
            }

            // If requested, replace the ID when another object already uses it.
            if (replaceDuplicate)
            {
                // If TryFind resolves to this same GameObject, it is not a collision. Replacing
                // the id there would give a stable object a new id on every registration.
                if (UniqueId.TryFind(uid.Id, out var existing) && existing && existing != uid.gameObject)
                {
                    uid.ForceId(System.Guid.NewGuid().ToString());
                }
            }
        }

        /// <summary>
        /// Registers the Transform with a fixed set of saved members, then optionally registers
        /// Renderer, Collider, Rigidbody and Animator components from the same GameObject.
        /// </summary>
        private static void RegisterInstance(
    GameObject inst,
    AutoSaveComponents autosave,
    bool registerTransform,
    bool registerCommonComponents
)
        {
            if (!inst || !autosave) return;

            // === Transform ===
            if (registerTransform)
            {
                var t = inst.transform;
                // The Transform is registered before its members are flagged, so the Set*Saved
                // calls have an entry to act on.
                autosave.RegisterComponent(t, null);

                autosave.SetPropertySaved(t, "parent", true);
                autosave.SetPropertySaved(t, "name", true);
                autosave.SetPropertySaved(t, "tag", true);
                autosave.SetPropertySaved(t, "localPosition", true);
                autosave.SetPropertySaved(t, "localRotation", true);
                autosave.SetPropertySaved(t, "localScale", true);

                // The serialized backing fields are flagged as well as the public properties, so
                // either path captures the local pose.
                autosave.SetFieldSaved(t, "m_LocalPosition", true);
                autosave.SetFieldSaved(t, "m_LocalRotation", true);
                autosave.SetFieldSaved(t, "m_LocalScale", true);

                autosave.SetPropertySaved(t, "__isDestroyed", true);
            }

            // === Common Components ===
            if (registerCommonComponents)
            {
                autosave.AddAllComponentsFromGameObjects(
                    new[] { inst },
                    c => c is Renderer ||
                         c is Collider ||
                         c is Rigidbody ||
                         c is Animator
                );
            }
        }

        /// <summary>
        /// An explicitly given manager wins. Otherwise the first AutoSaveComponents found is used,
        /// which may be null.
        /// </summary>
        private static AutoSaveComponents EnsureManager(AutoSaveComponents given)
        {
            if (given) return given;
            return Object.FindFirstObjectByType<AutoSaveComponents>();
        }

        private static IEnumerator SaveNextFrame(AutoSaveComponents autosave)
        {
            // This waits one frame so the instance's Start and other same-frame setup run before
            // hook data is collected.
            yield return null; // wait a frame so live writes/registerings flush
            autosave.CollectHookData();
            Runtime.CoreSaveSystem.SaveToFile(ProfileStorage.Selected, autosave.ManagerGuid, autosave.componentList, autosave.componentProfiles, autosave.HookData, autosave.gameObject.scene);
        }

        private static void StripEmbeddedManagers(GameObject root)
        {
            if (!root) return;

            // The true argument includes inactive children, so disabled nested managers are
            // removed too.
            var comps = root.GetComponentsInChildren<AutoSaveComponents>(true);
            if (comps == null || comps.Length == 0) return;

            for (int i = 0; i < comps.Length; i++)
            {
                var c = comps[i];
                if (!c) continue;

                // Destroy is deferred to the end of the frame, so the components still exist
                // during the rest of this call.
                Object.Destroy(c);
            }
        }

        // Runtime host for coroutines (so caller doesn’t need a MonoBehaviour)
        private sealed class RuntimeHost : MonoBehaviour { }

        /// <summary>
        /// The host is created lazily on first use and survives scene loads. If it is destroyed,
        /// the next access recreates it.
        /// </summary>
        private static RuntimeHost _host;
        private static RuntimeHost Host
        {
            get
            {
                if (_host) return _host;
                // DontSave keeps the host out of saved scenes, so it is never serialized into a
                // scene.
                var go = new GameObject("[AutoSave Instance API Host]")
                {
                    hideFlags = HideFlags.DontSave
                };
                Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<RuntimeHost>();
                return _host;
            }
        }
    }
}

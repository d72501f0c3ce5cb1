using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// The container's disk I/O and the helpers SaveToFile builds on. A profile lives in
    /// persistentDataPath/AutoSave/&lt;key&gt;/&lt;key&gt;.json (ProfilePaths), with its sidecars beside it.
    /// </summary>
    public static partial class CoreSaveSystem
    {
        /// <summary>
        /// Static state survives a play session without a domain reload; the cache starts empty.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetProfileCache()
        {
            ProfileCache.Clear();
        }

        /// <summary>
        /// The profile's container, parsed once and cached. Callers flatten and edit what they get,
        /// so each call hands back its own copy; a profile without a file gives an empty container,
        /// one whose file does not parse gives null.
        /// </summary>
        internal static ProfileSave LoadContainer(string profileName, AutoSaveConfig cfg)
        {
            profileName = ProfilePaths.SanitizeKey(profileName);
            if (s_SavingToRam) return LoadRamContainer(profileName);
            var cached = ProfileCache.Get(profileName, cfg, ReadSaveFile);
            if (cached == null) return null;
            return JsonUtility.FromJson<ProfileSave>(JsonUtility.ToJson(cached)) ?? new ProfileSave();
        }

        /// <summary>Writes the container as JSON to the profile's file, then its KeyM sidecar when the settings ask for one.</summary>
        internal static void WriteContainer(string profileName, ProfileSave container, AutoSaveConfig cfg)
        {
            if (container == null) return;
            profileName = ProfilePaths.SanitizeKey(profileName);
            container.scenes ??= new List<SceneSave>();

            string json = JsonUtility.ToJson(container, true);
            if (s_SavingToRam) { WriteRamContainer(profileName, json, cfg); return; }
            string path = SavePath(profileName, ".json");
            File.WriteAllText(path, json);
            ProfileCache.Put(profileName, JsonUtility.FromJson<ProfileSave>(json));

            if (cfg != null && cfg.keyMWriteOnSave &&
                !TryGenerateKeyMForProfile(profileName, json, cfg, out var keymPath, out var reason))
                ASLog.Warn($"[WriteContainer] KeyM sidecar not written for '{profileName}' ({keymPath}): {reason}");
            CloudSyncQueue.EnqueueUploadProfile(profileName, cfg);
        }

        /// <summary>The plain JSON text of the profile's file, or null when it has none.</summary>
        private static string ReadSaveFile(string profileName, AutoSaveConfig cfg)
        {
            string path = SavePath(profileName, ".json");
            if (!File.Exists(path)) return null;
            return ReadAllTextShared(path);
        }

        /// <summary>A file of the profile inside its own folder, which is created when missing.</summary>
        private static string SavePath(string profileName, string ext)
        {
            return ProfilePaths.File(profileName, ext, ensureDir: true);
        }

        private static SceneSave GetOrCreateScene(ProfileSave profile, string sceneName)
        {
            profile.scenes ??= new List<SceneSave>();
            var scene = profile.scenes.FirstOrDefault(s => s != null && s.sceneName == sceneName);
            if (scene == null)
            {
                scene = new SceneSave { sceneName = sceneName };
                profile.scenes.Add(scene);
            }
            scene.managers ??= new List<ManagerSave>();
            return scene;
        }

        private static ManagerSave GetOrCreateManager(SceneSave scene, string managerGuid)
        {
            scene.managers ??= new List<ManagerSave>();
            var mgr = scene.managers.FirstOrDefault(m => m != null && m.managerGuid == managerGuid);
            if (mgr == null)
            {
                mgr = new ManagerSave { managerGuid = managerGuid };
                scene.managers.Add(mgr);
            }
            return mgr;
        }

        /// <summary>Sets the manager's "flag:&lt;name&gt;" generic, in the form TryReadManagerFlag reads.</summary>
        private static void UpsertManagerFlag(ManagerSave mgr, string flagName, bool value)
        {
            mgr.generics ??= new List<GenericSave>();
            var keyName = "flag:" + flagName;
            var f = mgr.generics.FirstOrDefault(g => g != null && g.key == keyName);
            if (f == null) mgr.generics.Add(f = new GenericSave { key = keyName });
            f.jsonData = value ? "true" : "false";
        }

        /// <summary>Replaces an element path such as "data[1]" by its collection's root "data".</summary>
        private static void NormalizeCollectionRootsByReflection(Component comp, HashSet<string> roots)
        {
            if (comp == null || roots == null) return;
            const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var type = comp.GetType();
            foreach (var path in roots.Where(p => p.IndexOf('[') >= 0).ToList())
            {
                var root = FirstPathSegment(path);
                var memberType = type.GetField(root, bf)?.FieldType ?? type.GetProperty(root, bf)?.PropertyType;
                if (memberType == null || memberType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(memberType)) continue;
                roots.Remove(path);
                roots.Add(root);
            }
        }

        /// <summary>The scene the profile was last saved in, when it has one.</summary>
        public static bool TryGetLastSceneName(string profileName, out string sceneName)
        {
            sceneName = LoadContainer(profileName, AutoSaveConfig.Instance)?.lastSceneName;
            return !string.IsNullOrEmpty(sceneName);
        }
    }
}

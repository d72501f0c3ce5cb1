using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// A service to save and load the data for all registered IAutoSaveHook instances.
    /// </summary>
    public static class HookManagerService
    {
        /// <summary>
        /// Loads the current save container, updates its hook data with the latest from the registry, and saves it back.
        /// </summary>
        public static void SaveAllHookData()
        {
            var profile = ProfileStorage.Selected;
            if (string.IsNullOrEmpty(profile)) return;

            // Without a stored container a new one is written, so this save can create the file.
            var container = CoreSaveSystem.LoadContainer(profile, AutoSaveConfig.Instance) ?? new ProfileSave();

            // All global hooks are replaced, so entries for hooks no longer registered are
            // dropped.
            container.globalHooks.Clear();
            // Takes a snapshot so the registry can change while Save callbacks run.
            foreach (var kvp in AutoSaveHookRegistry.Hooks.ToList())
            {
                string guid = kvp.Key;
                var functions = kvp.Value;
                if (functions.Save == null) continue;
                
                // Called with null as its argument; hooks without a Save callback are left out.
                string json = functions.Save(null);
                container.globalHooks.Add(new HookSave { guid = guid, json = json });
            }

            var cfg = AutoSaveConfig.Instance;
             CoreSaveSystem.WriteContainer(profile, container, cfg);
            ASLog.Log($"Saved {container.globalHooks.Count} global hook entries.");
        }

        /// <summary>
        /// Loads hook data from the current save container and applies it to any corresponding hooks currently active in the scene.
        /// This is more robust than relying on registry state at startup.
        /// </summary>
        public static void LoadAllHookData()
        {
            var profile = ProfileStorage.Selected;
            if (string.IsNullOrEmpty(profile)) return;

            var container = CoreSaveSystem.LoadContainer(profile, AutoSaveConfig.Instance);
            if (container == null)
            {
                ASLog.Log("No save container found to load hook data from.");
                return;
            }

            // Later entries with the same guid overwrite earlier ones.
            var hookDataMap = new System.Collections.Generic.Dictionary<string, string>();
            if (container.globalHooks != null)
            {
                foreach (var entry in container.globalHooks)
                {
                    if (entry != null)
                        hookDataMap[entry.guid] = entry.json;
                }
            }

            if (hookDataMap.Count == 0) return;

            // Find all live hook instances in the scene and apply their data.
            ASLog.Log("Actively searching for live MonoBehaviour hooks to apply data...");
            int appliedCount = 0;
            foreach (var mono in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (mono is not IAutoSaveHook hook) continue;

                // The key must match the one the hook was registered and saved under: its type
                // and its object's UniqueId.
                var uid = mono.GetComponent<UniqueId>();
                if (!uid) continue;
                string key = CoreSaveSystem.FieldGuidUtility.StableGuidFromString($"{hook.GetType().FullName}:{uid.Id}");

                if (hookDataMap.TryGetValue(key, out var json))
                {
                    // One failing hook is logged and skipped so the rest still load.
                    try
                    {
                        hook.OnLoad(null, json);
                        appliedCount++;
                    }
                    catch (System.Exception e)
                    {
                        ASLog.Warn($"Failed to apply loaded data to hook '{hook.GetType().Name}': {e.Message}");
                    }
                }
            }
            ASLog.Log($"Active hook search complete. Applied data to {appliedCount} of {hookDataMap.Count} hooks.");

            // Log any instance data that wasn't used.
            if (appliedCount < hookDataMap.Count)
            {
                ASLog.Warn("Some hook data was not applied. This is likely due to missing Virtual Hooks, which need to be registered and applied later.");
            }
        }
    }
}

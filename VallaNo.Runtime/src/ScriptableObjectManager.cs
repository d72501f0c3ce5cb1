/*
 * Saves and loads two inspector-assigned ScriptableObject lists under one profile key. The global
 * list goes through CoreScriptableIOGlobal and the local list through CoreScriptableIO. Every
 * public entry point first passes its profile argument through ResolveProfile. The no-argument
 * context-menu overloads pass null, which means the currently selected profile. The Clear methods
 * only empty the in-memory lists and leave saved data alone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
public class ScriptableObjectManager : MonoBehaviour
{
    [Header("Global Settings")]
    [Tooltip("If true, all scriptables in both lists will be loaded when this component starts.")]
    public bool loadOnStart = true;

    [Header("Managed Assets")]
    [Tooltip("Assets saved to the fixed __GLOBAL__ block (persists across scenes).")]
    public List<ScriptableObject> globalScriptables = new List<ScriptableObject>();
    [Tooltip("Assets saved to the active scene block (specific to this scene).")]
    public List<ScriptableObject> localScriptables = new List<ScriptableObject>();

    private void Start()
    {
        // The auto-load runs only in play mode and loads the global list before the local one,
        // each under the same resolved profile.
        if (loadOnStart && Application.isPlaying)
        {
            string profile = ResolveProfile(null);
            LoadGlobal(profile);
            LoadLocal(profile);
        }
    }

    // profile param optional: null/empty means use last selected or Default
    private static string ResolveProfile(string profileOverride)
    {
        // Example: null or whitespace takes ProfilePipeline.Selected. The result is sanitized, and
        // if it comes back blank, "Default" is used.
        string p = string.IsNullOrWhiteSpace(profileOverride) ? ProfilePipeline.Selected : profileOverride;
        p = ProfilePaths.SanitizeKey(p);
        return string.IsNullOrWhiteSpace(p) ? "Default" : p;
    }

    // ------------- SAVE / LOAD -------------
    [ContextMenu("💾 Save All Scriptables")]
    public void SaveAll() { SaveAll(null); }

    public void SaveAll(string profile)
    {
        profile = ResolveProfile(profile);

        // early return message for completely empty
        if ((globalScriptables == null || globalScriptables.Count == 0) &&
            (localScriptables  == null || localScriptables.Count  == 0))
        {
            ASLog.Log("[SO Manager] Nothing to save — both lists empty.");
            return;
        }

        // Each list is written only when it has entries, so an empty list never reaches its IO
        // class.
        if (globalScriptables?.Count > 0) CoreScriptableIOGlobal.Save(globalScriptables, profile);
        if (localScriptables?.Count  > 0) CoreScriptableIO.Save(localScriptables, profile);

        ASLog.Log($"[SO Manager] Saved all Scriptables (Global={globalScriptables.Count}, Local={localScriptables.Count}) to profile: {profile}");
    }

    [ContextMenu("📂 Load All Scriptables")]
    public void LoadAll() { LoadAll(null); }

    public void LoadAll(string profile)
    {
        profile = ResolveProfile(profile);
        if ((globalScriptables == null || globalScriptables.Count == 0) &&
            (localScriptables  == null || localScriptables.Count  == 0))
        {
            ASLog.Log("[SO Manager] Nothing to load — both lists empty.");
            return;
        }

        // Global data is loaded before local, the same order Start uses.
        if (globalScriptables?.Count > 0) CoreScriptableIOGlobal.Load(globalScriptables, profile);
        if (localScriptables?.Count  > 0) CoreScriptableIO.Load(localScriptables, profile);

        ASLog.Log($"[SO Manager] Loaded all Scriptables (Global={globalScriptables.Count}, Local={localScriptables.Count}) from profile: {profile}");
    }

    // ------------- GLOBAL ONLY -------------
    [ContextMenu("Save Global Scriptables")]
    public void SaveGlobal() { SaveGlobal(null); }

    public void SaveGlobal(string profile)
    {
        profile = ResolveProfile(profile);
        // Unlike SaveAll, this method never touches the local list, even when the global list is
        // empty.
        if (globalScriptables == null || globalScriptables.Count == 0) { ASLog.Log("[SO Manager] No GLOBAL scriptables assigned to save."); return; }
        CoreScriptableIOGlobal.Save(globalScriptables, profile);
        ASLog.Log($"[SO Manager] Saved {globalScriptables.Count} GLOBAL ScriptableObjects to profile: {profile}");
    }

    [ContextMenu("Load Global Scriptables")]
    public void LoadGlobal() { LoadGlobal(null); }

    public void LoadGlobal(string profile)
    {
        profile = ResolveProfile(profile);
        if (globalScriptables == null || globalScriptables.Count == 0) { ASLog.Log("[SO Manager] No GLOBAL scriptables assigned to load."); return; }
        CoreScriptableIOGlobal.Load(globalScriptables, profile);
        ASLog.Log($"[SO Manager] Loaded {globalScriptables.Count} GLOBAL ScriptableObjects from profile: {profile}");
    }

    // ------------- LOCAL ONLY -------------
    [ContextMenu("Save Local Scriptables")]
    public void SaveLocal() { SaveLocal(null); }

    public void SaveLocal(string profile)
    {
        profile = ResolveProfile(profile);
        if (localScriptables == null || localScriptables.Count == 0) { ASLog.Log("[SO Manager] No LOCAL scriptables assigned to save."); return; }
        CoreScriptableIO.Save(localScriptables, profile);
        ASLog.Log($"[SO Manager] Saved {localScriptables.Count} LOCAL ScriptableObjects to profile: {profile}");
    }

    [ContextMenu("Load Local Scriptables")]
    public void LoadLocal() { LoadLocal(null); }

    public void LoadLocal(string profile)
    {
        profile = ResolveProfile(profile);
        if (localScriptables == null || localScriptables.Count == 0) { ASLog.Log("[SO Manager] No LOCAL scriptables assigned to load."); return; }
        CoreScriptableIO.Load(localScriptables, profile);
        ASLog.Log($"[SO Manager] Loaded {localScriptables.Count} LOCAL ScriptableObjects from profile: {profile}");
    }

    // ------------- CLEAR (lists only, memory-side) -------------
    // Useful for cleaning house before/after runs or pulling unused assets out of the managers.
    [ContextMenu("🗑 Clear Global Scriptables List")]
    public void ClearGlobal()
    {
        // Only the asset references are removed from the list; the assets themselves and any saved
        // profile data stay as they were.
        int count = globalScriptables.Count;
        if (count == 0) { ASLog.Log("[SO Manager] GLOBAL list already empty."); return; }
        globalScriptables.Clear();
        ASLog.Log("[SO Manager] Cleared GLOBAL Scriptables list.");
    }

    [ContextMenu("🗑 Clear Local Scriptables List")]
    public void ClearLocal()
    {
        int count = localScriptables.Count;
        if (count == 0) { ASLog.Log("[SO Manager] LOCAL list already empty."); return; }
        localScriptables.Clear();
        ASLog.Log("[SO Manager] Cleared LOCAL Scriptables list.");
    }

    [ContextMenu("🗑 Clear ALL Scriptables Lists")]
    public void ClearAll()
    {
        // Both flags are read before clearing, so the log can tell whether anything was actually
        // removed.
        bool g = globalScriptables.Count > 0;
        bool l = localScriptables.Count > 0;
        globalScriptables.Clear();
        localScriptables.Clear();
        ASLog.Log("[SO Manager] Cleared " + ((g || l) ? "all scriptable lists." : "— nothing to clear (already empty)."));
    }
}
}

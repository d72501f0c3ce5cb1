using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// The RAM session: saves kept in RamVault under "HSE/Profile/&lt;key&gt;/..." (RamPayloadKey,
    /// RamKeyMKey, RamJsonKey) and the switch between profiles.
    /// </summary>
    public static partial class CoreSaveSystem
    {
        /// <summary>The scratch profile used when a name sanitizes to blank.</summary>
        internal const string DefaultProfileKey = "Default";

        /// <summary>
        /// Set on the first EnsureKeyMConfigured call, so configuration is tried once per run.
        /// </summary>
        private static bool _keymConfiguredAttempted;

        /// <summary>
        /// While SaveToRam runs SaveToFile's pass, the container is read from and written to the
        /// vault instead of the profile's file.
        /// </summary>
        [ThreadStatic] private static bool s_SavingToRam;

        /// <summary>SaveToFile's pass, with the container kept in RAM: no profile file is written.</summary>
        public static void SaveToRam(string profileName, string managerGuid, List<Component> components,
            List<ComponentProfile> profiles, List<HookDataEntry> hookData, UnityEngine.SceneManagement.Scene? managerScene = null)
        {
            // Default is promoted first, outside the RAM pass, so the promotion's own flush and
            // switch still reach the disk.
            profileName = ProfileStorage.EnsureWritableProfileForSave(ProfilePaths.SanitizeKey(profileName), "Profile");
            s_SavingToRam = true;
            try { SaveToFile(profileName, managerGuid, components, profiles, hookData, managerScene); }
            finally { s_SavingToRam = false; }
        }

        /// <summary>The profile's container as RAM holds it, primed from disk the first time.</summary>
        private static ProfileSave LoadRamContainer(string profileName)
        {
            EnsureRamProfilePrimed(profileName, forceReload: false);
            return global::RamVault.Json.TryGetJson(RamPayloadKey(profileName), out var json) && !string.IsNullOrEmpty(json)
                ? JsonUtility.FromJson<ProfileSave>(json)
                : new ProfileSave();
        }

        private static void WriteRamContainer(string profileName, string json, AutoSaveConfig cfg)
        {
            global::RamVault.Json.SetJson(RamPayloadKey(profileName), json);
            if (TryCreateKeyMBlob(json, cfg, out var blob))
                global::RamVault.Json.SetJson(RamKeyMKey(profileName), blob);
        }

        private static bool TryLoadProfileFromRamInline(string profileName, out string payload, out bool payloadIsEncrypted,
            out bool keyMPassed, out bool keyMVerified, AutoSaveConfig cfg)
        {
            EnsureRamProfilePrimed(profileName, forceReload: false);
            var c = new SaveContext { profileName = profileName, cfg = cfg };
            keyMPassed = TryGetPayloadRaw(out payload, out payloadIsEncrypted, out _, out keyMVerified, ref c) || payload == null;
            return payload != null;
        }

        /// <summary>
        /// Makes the profile the session's active one. In RamOnly mode its file (and KeyM sidecar)
        /// is read into RAM unless RAM already holds it and no reload is forced; in DiskOnly mode
        /// the file stays the only copy, so no stale RAM copy is flushed over it later.
        /// </summary>
        public static bool EnsureRamProfilePrimed(string profileName, bool forceReload)
        {
            var name = SanProfile(profileName) ?? DefaultProfileKey;
            if (AutoSaveConfig.Instance.runtimeMode == AutoSaveConfig.RuntimeSaveLoadMode.RamOnly && (forceReload || !HasRamProfile(name)))
            {
                var json = ReadSaveFile(name, AutoSaveConfig.Instance);
                if (!string.IsNullOrEmpty(json))
                {
                    global::RamVault.Json.SetJson(RamPayloadKey(name), json);
                    var keymPath = SavePath(name, ".keym");
                    if (File.Exists(keymPath)) global::RamVault.Json.SetJson(RamKeyMKey(name), File.ReadAllText(keymPath));
                }
            }
            RamSession.ActiveProfileKey = name;
            RamSession.IsPrimed = true;
            return true;
        }

        /// <summary>Moves a renamed profile's RAM slots to its new key (both sanitized), and the session with them when it was the active one.</summary>
        internal static void RenameRamProfile(string oldKey, string newKey)
        {
            var from = "HSE/Profile/" + oldKey + "/";
            foreach (var k in global::RamVault.Json.GetKeysSnapshot())
                if (k != null && k.StartsWith(from, StringComparison.OrdinalIgnoreCase))
                    global::RamVault.Json.TryMoveKey(k, "HSE/Profile/" + newKey + "/" + k.Substring(from.Length));
            if (string.Equals(SanProfile(RamSession.ActiveProfileKey), oldKey, StringComparison.OrdinalIgnoreCase))
                RamSession.ActiveProfileKey = newKey;
        }

        private static bool HasRamProfile(string profileName)
        {
            return (global::RamVault.Json.TryGetSizeBytes(RamPayloadKey(profileName), out var a) && a > 0)
                || (global::RamVault.Json.TryGetSizeBytes(RamJsonKey(profileName), out var b) && b > 0);
        }

        private static void ClearAllHseRam()
        {
            foreach (var k in global::RamVault.Json.GetKeysSnapshot())
                if (k != null && k.StartsWith("HSE/", StringComparison.Ordinal)) global::RamVault.Json.Remove(k);
        }

        private static void ClearAllHseRamExcept(string profileName)
        {
            var keep = "HSE/Profile/" + ProfilePaths.SanitizeKey(profileName) + "/";
            foreach (var k in global::RamVault.Json.GetKeysSnapshot())
                if (k != null && k.StartsWith("HSE/", StringComparison.Ordinal) && !k.StartsWith(keep, StringComparison.Ordinal))
                    global::RamVault.Json.Remove(k);
        }

        /// <summary>The sanitized key, or null for a blank name (no profile).</summary>
        private static string SanProfile(string profileName)
        {
            return string.IsNullOrWhiteSpace(profileName) ? null : ProfilePaths.SanitizeKey(profileName);
        }

        /// <summary>Removes a profile that failed its KeyM check: its RAM snapshot and its folder.</summary>
        private static void DeleteProfile(string profileName)
        {
            ClearRamSnapshot(profileName);
            var dir = ProfilePaths.Dir(profileName);
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            ProfileCache.Clear(ProfilePaths.SanitizeKey(profileName));
        }
    }
}

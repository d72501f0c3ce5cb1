using System;
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    // The RAM session: saves kept in RamVault and the switch between profiles. Placeholders:
    // issue 5 writes them.
    public static partial class CoreSaveSystem
    {
        // The scratch profile used when a name sanitizes to blank.
        internal const string DefaultProfileKey = "Default";

        // Set on the first EnsureKeyMConfigured call, so configuration is tried once per run.
        private static bool _keymConfiguredAttempted;

        public static void SaveToRam(string profileName, string managerGuid, List<Component> components,
            List<ComponentProfile> profiles, List<HookDataEntry> hookData)
        {
            throw new NotImplementedException("issue 5");
        }

        private static bool TryLoadProfileFromRamInline(string profileName, out string payload, out bool payloadIsEncrypted,
            out bool keyMPassed, out bool keyMVerified, AutoSaveConfig cfg)
        {
            throw new NotImplementedException("issue 5");
        }

        private static void Abort(string reason)
        {
            throw new NotImplementedException("issue 5");
        }

        public static bool EnsureRamProfilePrimed(string profileName, bool forceReload)
        {
            throw new NotImplementedException("issue 5");
        }

        private static bool HasRamProfile(string profileName)
        {
            throw new NotImplementedException("issue 5");
        }

        private static void ClearAllHseRam()
        {
            throw new NotImplementedException("issue 5");
        }

        private static void ClearAllHseRamExcept(string profileName)
        {
            throw new NotImplementedException("issue 5");
        }

        private static string SanProfile(string profileName)
        {
            throw new NotImplementedException("issue 5");
        }

        private static void DeleteProfile(string profileName)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}

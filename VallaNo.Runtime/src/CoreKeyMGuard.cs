using System;
using System.IO;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Checks a profile's JSON against its KeyM sidecar (&lt;key&gt;.keym beside the save) before it is
    /// handed out.
    /// </summary>
    public static class CoreKeyMGuard
    {
        /// <summary>
        /// Returns the JSON, or empty when the settings block a failed check. With verification off,
        /// or with no JSON or no sidecar, the JSON is returned as it is.
        /// </summary>
        public static string VerifyAndMaybeBlock(string profile, string json, AutoSaveConfig cfg, string caller)
        {
            if (string.IsNullOrEmpty(json) || cfg == null || !cfg.keyMVerifyOnLoad) return json;

            string keymPath = ProfilePaths.File(profile, ".keym");
            if (!File.Exists(keymPath))
            {
                ASLog.Log($"[{caller}] KeyM file not found for profile '{profile}' (verification skipped).");
                return json;
            }

            bool ok;
            int line = -1, index = -1;
            try
            {
                CoreSaveSystem.ConfigureKeyMIfNeeded(cfg);
                ok = KeyM.VerifyText(json, File.ReadAllText(keymPath), CoreSaveSystem.ResolveKeyMAad(cfg), out line, out index);
            }
            catch (Exception ex)
            {
                // An error while reading or verifying counts as a failed check.
                ASLog.Warn($"[{caller}] KeyM verify error: {ex.Message}");
                ok = false;
            }
            if (ok) return json;

            ASLog.Warn($"[{caller}] KeyM verification FAILED for profile '{profile}' (line {line}, index {index}).");

            // Removing the profile takes precedence over blocking; either way nothing is returned.
            if (cfg.keyMFailRemoveProfile)
            {
                try
                {
                    Directory.Delete(ProfilePaths.Dir(profile), recursive: true);
                    ASLog.Log($"[{caller}] Profile '{profile}' removed due to KeyM failure.");
                }
                catch (Exception ex)
                {
                    ASLog.Error($"[{caller}] Failed to remove tampered profile '{profile}': {ex.Message}");
                }
                return string.Empty;
            }

            if (cfg.keyMFailBlocksLoad)
            {
                ASLog.Warn($"[{caller}] Load blocked for profile '{profile}' due to KeyM failure.");
                return string.Empty;
            }

            ASLog.Warn($"[{caller}] Proceeding despite KeyM failure (per config).");
            return json;
        }
    }
}

/*
 * Copies the save files of every known profile from Steam Cloud into
 * Application.persistentDataPath/AutoSave. It merges the cloud profile index first, so that the
 * list from CloudProfileIndex.GetLocalProfiles also holds merged entries. For each profile it
 * builds candidate file names, in flat form and in a folder named after the profile, and keeps
 * those the remote listing contains. Each match is read through SteamCloudUtility.ReadFile and
 * written to the local folder. Every early exit returns 0, as does a run where nothing is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Downloads all known AutoSave profiles (from CloudProfileIndex /
    /// CloudProfiles.json) from Steam Cloud into the local persistent
    /// directory:
    ///   Application.persistentDataPath/AutoSave/
    ///
    /// This is intended to be called once near game start, so that all
    /// profiles from other PCs are known locally.
    /// </summary>
    public static class SteamCloudProfileDownloader
    {
        /// <summary>
        /// Download all known profiles from Steam Cloud into the local
        /// AutoSave directory.
        /// Returns the number of files written.
        /// </summary>
        public static int DownloadAllProfilesToLocal(AutoSaveConfig cfg = null, bool overwriteLocal = false)
        {
            // Only a null argument falls back to the shared Instance; the next check then catches
            // the case where Instance is null as well.
            if (ReferenceEquals(cfg, null))
                cfg = AutoSaveConfig.Instance;

            if (cfg == null)
            {
                ASLog.Warn("[AutoSave] SteamCloudProfileDownloader: No AutoSaveConfig found. Aborting.", null);
                return 0;
            }

            // No cloud call is made when this is false, so the index merge below runs only against
            // an enabled, ready cloud.
            if (!SteamCloudUtility.IsEnabled())
            {
                ASLog.Warn("[AutoSave] SteamCloudProfileDownloader: Steam Cloud is not enabled or Steam is not ready.", null);
                return 0;
            }

            // Merge the cloud profile index first so profiles from other PCs are known.
            CloudProfileIndex.TryPullFromCloudAndMerge(cfg);

            IReadOnlyList<string> profiles = CloudProfileIndex.GetLocalProfiles();
            // A null or empty profile list ends the run before the remote listing is requested.
            if (profiles == null || profiles.Count == 0)
            {
                ASLog.Log("[AutoSave] SteamCloudProfileDownloader: No profiles found in CloudProfileIndex.", null);
                return 0;
            }

            // TryListRemoteFiles already returns false for an empty listing, so the Count check
            // only guards an unexpected non-null empty list.
            if (!SteamCloudUtility.TryListRemoteFiles(out List<string> remoteFiles) || remoteFiles == null || remoteFiles.Count == 0)
            {
                ASLog.Warn("[AutoSave] SteamCloudProfileDownloader: Steam Cloud has no files or listing failed.", null);
                return 0;
            }

            // Matching ignores case, but the names later read and written keep the candidate's
            // casing, not the cloud's.
            var remoteSet = new HashSet<string>(remoteFiles, StringComparer.OrdinalIgnoreCase);

            // Every file name a profile may use in the cloud, flat or in its own folder.
            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string profile in profiles)
            {
                // Blank entries are skipped, so they add no names such as ".json" or "/.json".
                if (string.IsNullOrWhiteSpace(profile))
                    continue;

                // For profile " Slot1 " the trimmed id gives ten candidates, from "Slot1.json" to
                // "Slot1/Slot1.keym"; the HashSet folds duplicate profiles into one set of names.
                string id = profile.Trim();
                candidates.Add(id + ".json");
                candidates.Add(id + ".bin");
                candidates.Add(id + ".key");
                candidates.Add(id + ".iv");
                candidates.Add(id + ".keym");
                candidates.Add(id + "/" + id + ".json");
                candidates.Add(id + "/" + id + ".bin");
                candidates.Add(id + "/" + id + ".key");
                candidates.Add(id + "/" + id + ".iv");
                candidates.Add(id + "/" + id + ".keym");
            }

            // Only names present remotely are read, so a profile whose files live in just one of
            // the two layouts costs no failed reads.
            List<string> toDownload = candidates.Where(f => remoteSet.Contains(f)).ToList();
            if (toDownload.Count == 0)
            {
                ASLog.Log("[AutoSave] SteamCloudProfileDownloader: No matching cloud files found for known profiles.", null);
                return 0;
            }

            string localRoot = Path.Combine(Application.persistentDataPath, "AutoSave");
            Directory.CreateDirectory(localRoot);

            int written = 0;
            int skipped = 0;
            int failed = 0;

            foreach (string cloudName in toDownload)
            {
                // The '/' in folder-form names becomes the platform separator, so
                // "Slot1/Slot1.bin" lands in AutoSave/Slot1/Slot1.bin beneath the local root.
                string localPath = Path.Combine(localRoot, cloudName.Replace('/', Path.DirectorySeparatorChar));

                // A skipped file is never read from the cloud, and the local copy stays as it is.
                if (File.Exists(localPath) && !overwriteLocal)
                {
                    skipped++;
                    continue;
                }

                byte[] bytes = SteamCloudUtility.ReadFile(cloudName);
                // Only null counts as failure; an empty array from ReadFile produces a zero-length
                // local file.
                if (bytes == null)
                {
                    ASLog.Warn("[AutoSave] SteamCloudProfileDownloader: Failed to read cloud file '" + cloudName + "'.", null);
                    failed++;
                    continue;
                }

                try
                {
                    // Needed for folder-form names, whose subdirectory may not exist yet; flat
                    // names resolve to localRoot, which was created above.
                    string dir = Path.GetDirectoryName(localPath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);

                    File.WriteAllBytes(localPath, bytes);
                    written++;
                    ASLog.Log("[AutoSave] Downloaded cloud file '" + cloudName + "' → '" + localPath + "'.", null);
                }
                catch (Exception ex)
                {
                    ASLog.Warn("[AutoSave] SteamCloudProfileDownloader: Error writing local file for '" + cloudName + "': " + ex.Message, null);
                    failed++;
                }
            }

            ASLog.Log("[AutoSave] SteamCloudProfileDownloader: Completed. " + $"Files written={written}, skipped={skipped}, failed={failed}.", null);
            // Skipped and failed files show up only in the log; callers see only the count
            // written.
            return written;
        }
    }
}

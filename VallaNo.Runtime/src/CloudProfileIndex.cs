using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// The list of profile keys kept in the cloud beside the profiles (CloudProfiles.json), merged
    /// with the keys known here; the local copy is kept in AutoSave/CloudProfiles.json.
    /// </summary>
    public static class CloudProfileIndex
    {
        [Serializable]
        public class Payload
        {
            public List<string> profiles = new List<string>();
        }

        private const string FileName = "CloudProfiles.json";

        private static readonly List<string> s_Keys = new List<string>();
        private static bool s_Loaded;

        private static string LocalPath => Path.Combine(ProfilePaths.Root, FileName);

        private static void EnsureLoaded()
        {
            if (s_Loaded) return;
            s_Loaded = true;
            s_Keys.Clear();

            try
            {
                if (File.Exists(LocalPath))
                    Merge(File.ReadAllText(LocalPath, new UTF8Encoding(false)));
            }
            catch (Exception e)
            {
                ASLog.Warn($"[CloudProfileIndex] Load failed: {e.Message}");
            }
        }

        /// <summary>
        /// Reads the cloud's list and adds its keys to the ones known here. False when the cloud
        /// is disabled or holds no list.
        /// </summary>
        public static bool TryPullFromCloudAndMerge(AutoSaveConfig cfg)
        {
            EnsureLoaded();
            if (!SteamCloudUtility.IsEnabled()) return false;

            var bytes = SteamCloudUtility.ReadFile(FileName);
            if (bytes == null) return false;

            if (Merge(Encoding.UTF8.GetString(bytes))) SaveLocal();
            return true;
        }

        public static IReadOnlyList<string> GetLocalProfiles()
        {
            EnsureLoaded();
            return s_Keys.ToList();
        }

        /// <summary>Adds a key uploaded from here and writes the merged list to the cloud.</summary>
        internal static void Add(string key)
        {
            TryPullFromCloudAndMerge(null);
            if (!s_Keys.Contains(key, StringComparer.OrdinalIgnoreCase)) s_Keys.Add(key);
            SaveLocal();
            Push();
        }

        /// <summary>Removes a key deleted here, also from the cloud's list.</summary>
        internal static void Remove(string key)
        {
            TryPullFromCloudAndMerge(null);
            s_Keys.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            SaveLocal();
            Push();
        }

        private static bool Merge(string json)
        {
            var payload = JsonUtility.FromJson<Payload>(json);
            if (payload?.profiles == null) return false;

            bool changed = false;
            foreach (var k in payload.profiles)
            {
                if (string.IsNullOrWhiteSpace(k) || s_Keys.Contains(k, StringComparer.OrdinalIgnoreCase)) continue;
                s_Keys.Add(k);
                changed = true;
            }
            return changed;
        }

        private static string ToJson()
        {
            return JsonUtility.ToJson(new Payload { profiles = s_Keys.ToList() }, true);
        }

        private static void SaveLocal()
        {
            try
            {
                Directory.CreateDirectory(ProfilePaths.Root);
                File.WriteAllText(LocalPath, ToJson(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                ASLog.Warn($"[CloudProfileIndex] Save failed: {e.Message}");
            }
        }

        private static void Push()
        {
            if (!SteamCloudUtility.WriteFile(FileName, Encoding.UTF8.GetBytes(ToJson())))
                ASLog.Warn("[CloudProfileIndex] Writing the cloud list failed.");
        }
    }
}

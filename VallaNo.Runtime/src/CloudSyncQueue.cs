using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Queue of cloud uploads and deletes of whole profiles, pumped on demand. A profile's files
    /// go to the cloud as "&lt;key&gt;/&lt;key&gt;&lt;ext&gt;", the layout they have under AutoSave
    /// locally. The queue is kept in AutoSave/CloudSyncQueue.json by PersistNow and after each
    /// pump that ran something.
    /// </summary>
    public static class CloudSyncQueue
    {
        [Serializable]
        public class Op
        {
            public string key;
            public bool delete;
        }

        [Serializable]
        public class Payload
        {
            public List<Op> ops = new List<Op>();
        }

        private static readonly string[] s_Exts = { ".json", ".bin", ".key", ".iv", ".keym" };
        private static readonly List<Op> s_Ops = new List<Op>();
        private static bool s_Loaded;

        private static string QueuePath => Path.Combine(ProfilePaths.Root, "CloudSyncQueue.json");

        /// <summary>Brings back the queue kept on disk, once per run.</summary>
        public static void Initialize()
        {
            if (s_Loaded) return;
            s_Loaded = true;
            s_Ops.Clear();

            try
            {
                if (!File.Exists(QueuePath)) return;
                var payload = JsonUtility.FromJson<Payload>(File.ReadAllText(QueuePath, new UTF8Encoding(false)));
                if (payload?.ops != null) s_Ops.AddRange(payload.ops);
            }
            catch (Exception e)
            {
                ASLog.Warn($"[CloudSyncQueue] Load failed: {e.Message}");
            }
        }

        /// <summary>Queues the upload of a profile's files when the settings name the cloud.</summary>
        public static void EnqueueUploadProfile(string profileKey, AutoSaveConfig cfg)
        {
            if (cfg == null) return;
            if (!(cfg.saveTarget == SaveStorageTarget.SteamCloud || cfg.alwaysWriteBoth || cfg.enableCloudWithLocalFallback)) return;
            Enqueue(profileKey, false);
        }

        /// <summary>Queues the removal of a profile's files from the cloud.</summary>
        public static void EnqueueDeleteProfile(string profileKey)
        {
            Enqueue(profileKey, true);
        }

        private static void Enqueue(string profileKey, bool delete)
        {
            if (string.IsNullOrWhiteSpace(profileKey)) return;
            Initialize();
            s_Ops.Add(new Op { key = ProfilePaths.SanitizeKey(profileKey), delete = delete });
        }

        /// <summary>
        /// Runs at most maxOps queued operations, in order, while timeBudgetMs has not run out.
        /// Nothing runs while the cloud is disabled; an operation that fails stays at the head of
        /// the queue for a later pump.
        /// </summary>
        public static void Pump(AutoSaveConfig cfg, int maxOps, int timeBudgetMs)
        {
            Initialize();
            if (s_Ops.Count == 0) return;
            if (!SteamCloudUtility.IsEnabled()) return;

            var sw = Stopwatch.StartNew();
            int done = 0;
            while (s_Ops.Count > 0 && done < maxOps && sw.ElapsedMilliseconds < timeBudgetMs)
            {
                var op = s_Ops[0];
                bool ok = op.delete ? DeleteFromCloud(op.key) : UploadToCloud(op.key);
                if (!ok)
                {
                    ASLog.Warn($"[CloudSyncQueue] {(op.delete ? "Delete" : "Upload")} of '{op.key}' failed; kept for a later pump.");
                    break;
                }
                s_Ops.RemoveAt(0);
                done++;
            }

            if (done > 0) PersistNow();
        }

        /// <summary>Writes the queue to disk.</summary>
        public static void PersistNow()
        {
            Initialize();
            try
            {
                Directory.CreateDirectory(ProfilePaths.Root);
                var json = JsonUtility.ToJson(new Payload { ops = new List<Op>(s_Ops) }, true);
                File.WriteAllText(QueuePath, json, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                ASLog.Warn($"[CloudSyncQueue] Save failed: {e.Message}");
            }
        }

        private static bool UploadToCloud(string key)
        {
            foreach (var ext in s_Exts)
            {
                string path = ProfilePaths.File(key, ext);
                if (!File.Exists(path)) continue;
                if (!SteamCloudUtility.WriteFile(key + "/" + key + ext, File.ReadAllBytes(path))) return false;
            }
            CloudProfileIndex.Add(key);
            return true;
        }

        private static bool DeleteFromCloud(string key)
        {
            foreach (var ext in s_Exts)
            {
                if (!SteamCloudUtility.DeleteFile(key + "/" + key + ext)) return false;
            }
            CloudProfileIndex.Remove(key);
            return true;
        }
    }
}

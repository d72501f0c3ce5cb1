/*
 * Keeps a set of profile keys marked dead in ProfileTombstones.json under ProfilePaths.Root. On
 * first use the file is read once into a case-insensitive in-memory set, and every query works
 * against that set. MarkDead and UnmarkDead write the file at once by default. Passing
 * writeThrough false and calling Save later batches several changes into one write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class ProfileTombstoneStore
    {
        [Serializable]
        public class Payload
        {
            public List<string> dead = new List<string>();
            /// <summary>
            /// Save always writes 1 and Load never reads this field.
            /// </summary>
            public int rev = 1;
        }

        /// <summary>
        /// Set before the file is read, so a failed or partial load is not retried. The set keeps
        /// whatever keys were read before the failure.
        /// </summary>
        private static bool s_Loaded;
        /// <summary>
        /// Keys are stored sanitized, and "Slot1" and "slot1" count as the same profile.
        /// </summary>
        private static readonly HashSet<string> s_Dead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool s_Dirty;

        private static string PathGlobal => Path.Combine(ProfilePaths.Root, "ProfileTombstones.json");

        public static void Load()
        {
            if (s_Loaded) return;
            s_Loaded = true;
            s_Dead.Clear();
            s_Dirty = false;

            try
            {
                Directory.CreateDirectory(ProfilePaths.Root);
                if (!File.Exists(PathGlobal)) return;

                var json = File.ReadAllText(PathGlobal, new UTF8Encoding(false));
                var payload = JsonUtility.FromJson<Payload>(json);
                // A missing file or a payload without a dead list leaves the set empty.
                if (payload?.dead == null) return;

                for (int i = 0; i < payload.dead.Count; i++)
                {
                    var k = payload.dead[i];
                    if (string.IsNullOrWhiteSpace(k)) continue;
                    s_Dead.Add(ProfilePaths.SanitizeKey(k));
                }
            }
            catch (Exception e)
            {
                ASLog.Warn($"[ProfileTombstoneStore] Load failed: {e.Message}");
            }
        }

        public static bool IsDead(string profileKey)
        {
            if (string.IsNullOrWhiteSpace(profileKey)) return false;
            Load();
            return s_Dead.Contains(ProfilePaths.SanitizeKey(profileKey));
        }

        public static void MarkDead(string profileKey, bool writeThrough = true)
        {
            if (string.IsNullOrWhiteSpace(profileKey)) return;
            Load();
            profileKey = ProfilePaths.SanitizeKey(profileKey);

            // HashSet.Add returns false for a key that is already dead, so a repeated mark neither
            // dirties the store nor writes the file.
            if (s_Dead.Add(profileKey))
            {
                s_Dirty = true;
                if (writeThrough) Save();
            }
        }

        // para revivir un perfil
        public static void UnmarkDead(string profileKey, bool writeThrough = true)
        {
            if (string.IsNullOrWhiteSpace(profileKey)) return;
            Load();
            profileKey = ProfilePaths.SanitizeKey(profileKey);

            if (s_Dead.Remove(profileKey))
            {
                s_Dirty = true;
                if (writeThrough) Save();
            }
        }

        public static void Save()
        {
            // s_Dirty is cleared only after a successful write, so after a failed write the next
            // Save tries again.
            if (!s_Dirty) return;

            try
            {
                Directory.CreateDirectory(ProfilePaths.Root);
                var payload = new Payload { dead = s_Dead.ToList(), rev = 1 };
                var json = JsonUtility.ToJson(payload, true);
                File.WriteAllText(PathGlobal, json, new UTF8Encoding(false));
                s_Dirty = false;
            }
            catch (Exception e)
            {
                ASLog.Warn($"[ProfileTombstoneStore] Save failed: {e.Message}");
            }
        }
    }
}

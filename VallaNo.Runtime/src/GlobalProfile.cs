/*
 * A ScriptableObject index of save profiles, where each entry holds a key, a display name, the
 * last scene, timestamps, preview image settings and accumulated playtime. DateTime values live in
 * non-serialized fields and are mirrored into long tick fields, which the serialization callbacks
 * and SyncToTicks/SyncFromTicks copy back and forth. Validate normalizes the list: it sanitizes
 * keys, drops tombstoned and duplicate entries, and guarantees a "Default" entry and a valid
 * selection. GetOrCreate, UpdateAfterSave and ResetToDefaultOnly raise the static IndexDirty hook
 * so listeners can react to index changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VallaNo.Runtime
{
    [CreateAssetMenu(menuName = "AutoSave/Global Profile", fileName = "GlobalProfile")]
    public class GlobalProfile : ScriptableObject, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Raised whenever the in-memory profile list changes (Add/Update/Reset/Delete).
        /// </summary>
        internal static Action IndexDirty;

        /// <summary>
        /// Listener exceptions are logged as warnings and swallowed, so a faulty subscriber cannot
        /// break the caller. A multicast delegate stops at the first handler that throws, so any
        /// handlers after it in the chain are skipped for that call.
        /// </summary>
        internal static void NotifyIndexDirty()
        {
            try { IndexDirty?.Invoke(); }
            catch (Exception ex) { ASLog.Warn("GlobalProfile.IndexDirty hook error: " + ex.Message); }
        }

        [Serializable]
        public enum ImageMode { StaticByScene, Screenshot }

        [Serializable]
        public class ProfileEntry
        {
            [Tooltip("Storage key for this profile (e.g., 'Default', 'Slot1', etc).")]
            public string key = "Default";

            [Tooltip("Human-readable display name shown in UI (defaults to last scene's display name).")]
            public string displayName = "Default";

            [Tooltip("Last scene saved for this profile (name or Assets path).")]
            public string lastSceneName;

            /// <summary>
            /// This defaults to the construction time. After deserialization, SyncFromTicks
            /// overwrites it, and a stored tick value of 0 also yields the current time rather than
            /// a fixed date.
            /// </summary>
            [NonSerialized] public DateTime createdUtc  = DateTime.UtcNow;

            /// <summary>
            /// DateTime.MinValue marks a profile that has never been saved, and it round-trips
            /// through lastSaveUtcTicks as 0.
            /// </summary>
            [NonSerialized] public DateTime lastSaveUtc = DateTime.MinValue;

            // Back-compat shims (map old names to new ones)
            [Obsolete("Use createdUtc instead")]
            public DateTime createdAt { get => createdUtc; set => createdUtc = value; }
            [Obsolete("Use lastSaveUtc instead")]
            public DateTime lastSaveAt { get => lastSaveUtc; set => lastSaveUtc = value; }
            [Obsolete("Use playSeconds instead")]
            public double totalPlaySeconds { get => playSeconds; set => playSeconds = value; }
            [Obsolete("Use lastSceneName instead")]
            public string lastSceneHint { get => lastSceneName; set => lastSceneName = value; }

            // Serialized backing for JsonUtility
            [SerializeField] private long createdUtcTicks;
            /// <summary>
            /// These tick fields are what JsonUtility actually writes, because the DateTime fields
            /// are NonSerialized; a value of 0 stands for an unset date.
            /// </summary>
            [SerializeField] private long lastSaveUtcTicks;

            // Sync helpers (ensure UTC on both sides)
            internal void SyncToTicks()
            {
                createdUtcTicks = ToUtcTicks(createdUtc);
                lastSaveUtcTicks = ToUtcTicks(lastSaveUtc);
            }
            internal void SyncFromTicks()
            {
                createdUtc = FromUtcTicksOrNow(createdUtcTicks);
                lastSaveUtc = FromUtcTicksOrMin(lastSaveUtcTicks);
            }

            /// <summary>
            /// A default DateTime maps to 0 so it reads back as unset. Local or Unspecified kinds
            /// are converted with ToUniversalTime first, so every stored value is a UTC tick count.
            /// </summary>
            private static long ToUtcTicks(DateTime dt)
            {
                if (dt == default(DateTime)) return 0L;
                if (dt.Kind == DateTimeKind.Utc) return dt.Ticks;
                return dt.ToUniversalTime().Ticks;
            }
            /// <summary>
            /// Only positive tick counts are rebuilt as UTC dates. A value of 0 or less falls back
            /// to the current time for creation and to MinValue for the last save.
            /// </summary>
            private static DateTime FromUtcTicksOrNow(long ticks)
                => ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.UtcNow;
            private static DateTime FromUtcTicksOrMin(long ticks)
                => ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;

            [Tooltip("How the preview image is decided.")]
            public ImageMode imageMode = ImageMode.StaticByScene;

            [Tooltip("Optional override: Static sprite to use if ImageMode=StaticByScene and catalog doesn't map.")]
            public Sprite staticImage;

            [Tooltip("Screenshot file path (PNG) written to persistentDataPath, used when ImageMode=Screenshot.")]
            public string screenshotPath;

            // ---------------- Playtime ----------------
            [Tooltip("Accumulated playtime in seconds for this profile.")]
            public double playSeconds = 0;

            public void StampLastSelected(string key)
            {
                // Kept for API parity; writer is ProfileStorage now.
                throw new NotSupportedException("Use ProfileStorage.SetSelected(key) instead.");
            }

            /// <summary>Playtime formatted as "DDd HHh MMm SSs".</summary>
            public string PlaytimeFormatted
            {
                get
                {
                    // Negative playtime is clamped to zero. For example, 90061 seconds is 1 day, 1
                    // hour, 1 minute and 1 second, formatted as "01d 01h 01m 01s". Days beyond 99
                    // print with more digits, because the 00 format only sets a minimum width.
                    var ts = TimeSpan.FromSeconds(Math.Max(0, playSeconds));
                    return $"{ts.Days:00}d {ts.Hours:00}h {ts.Minutes:00}m {ts.Seconds:00}s";
                }
            }
        }

        /// <summary>
        /// The initializer seeds a Default entry for newly created assets. Lookups over this list
        /// are linear and case-insensitive through Find.
        /// </summary>
        [Tooltip("All profile entries keyed by 'key'.")]
        public List<ProfileEntry> profiles = new List<ProfileEntry> {
            new ProfileEntry { key="Default", displayName="Default"}
        };

        [Tooltip("Which profile is currently active")]
        public string selectedProfile = "Default";

        /// <summary>
        /// ResetToDefaultOnly sets this field and lastSelectedTicks to "Default" and the current
        /// UTC ticks; nothing else in this class reads or writes them.
        /// </summary>
        [Tooltip("Last selected profile key (used for continuing session across launches).")]
        public string lastSelectedKey;               // e.g., "Default", "Slot1"

        [Tooltip("Timestamp (UTC ticks) of the last profile selection.")]
        public long lastSelectedTicks;               // persistent write marker

        /// <summary>
        /// The steps must run in this order. Ticks are pulled back into the DateTime fields first
        /// so that entries copied from a serialized asset carry correct dates, then the list is
        /// filtered, then Default and selectedProfile are repaired. Validate does not raise
        /// IndexDirty itself.
        /// </summary>
        public void Validate()
        {
            if (profiles == null) profiles = new List<ProfileEntry>();

            // 1) Pull values from serialized backing fields first (important for instantiated SO copies)
            for (int i = 0; i < profiles.Count; i++)
                profiles[i]?.SyncFromTicks();

            // 2) Sanitize/dedup/prune placeholders & invalid keys
            var kept = new List<ProfileEntry>(profiles.Count);
            // The comparison is case-insensitive, so "Slot1" and "slot1" count as one key and only
            // the first entry in list order survives.
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < profiles.Count; i++)
            {
                var p = profiles[i];
                if (p == null || string.IsNullOrWhiteSpace(p.key)) continue;

                // The key is sanitized before the tombstone and duplicate checks so both compare
                // the normalized form, and the entry's key is rewritten in place.
                p.key = ProfilePaths.SanitizeKey(p.key);
                if (ProfileTombstoneStore.IsDead(p.key)) continue;
                if (!seenKeys.Add(p.key)) continue;

                if (string.IsNullOrWhiteSpace(p.displayName))
                    p.displayName = p.key;

                kept.Add(p);
            }
            // Replacing the list removes null, blank-key, tombstoned and duplicate entries in one
            // step and keeps the survivors in their original order.
            profiles = kept;

            // 3) Always have a Default entry
            if (Find("Default") == null)
            {
                // A Default entry pruned above as tombstoned is re-added here as a fresh entry, so
                // the list is never empty after Validate.
                var d = new ProfileEntry { key = "Default", displayName = "Default", createdUtc = DateTime.UtcNow };
                d.SyncToTicks();
                profiles.Add(d);
            }

            // 4) Selected profile must refer to an existing, non-deleted key
            if (string.IsNullOrEmpty(selectedProfile)) selectedProfile = "Default";
            selectedProfile = ProfilePaths.SanitizeKey(selectedProfile);
            // For example, if selectedProfile is "Slot2" and that key is tombstoned or has no
            // entry, it falls back to "Default", which step 3 guarantees exists.
            if (ProfileTombstoneStore.IsDead(selectedProfile) || Find(selectedProfile) == null)
                selectedProfile = "Default";
        }

        public ProfileEntry Find(string key)
        {
            // Null or empty keys return null. The key is not sanitized here, so callers pass an
            // already sanitized key, and the first case-insensitive match wins.
            if (string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < profiles.Count; i++)
            {
                var p = profiles[i];
                if (p != null && string.Equals(p.key, key, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return null;
        }

        public ProfileEntry GetOrCreate(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) key = "Default";

            key = ProfilePaths.SanitizeKey(key);
            // A tombstoned key is never re-added. The caller gets the Default entry instead, or
            // the first entry if Default is absent, or null when the list is empty.
            if (ProfileTombstoneStore.IsDead(key))
            {
                ASLog.Warn($"[GlobalProfile] GetOrCreate blocked resurrection for tombstoned key: '{key}'.");

                var fallback = Find("Default");
                if (fallback == null && profiles != null && profiles.Count > 0)
                    fallback = profiles[0];

                return fallback;
            }
            var p = Find(key);
            if (p != null) return p;

            p = new ProfileEntry
            {
                key = key,
                displayName = key,
                createdUtc = DateTime.UtcNow
            };
            p.SyncToTicks();

            profiles.Add(p);
            // Only the create path raises IndexDirty; returning an existing entry leaves listeners
            // unnotified.
            NotifyIndexDirty();
            return p;
        }

        public void UpdateAfterSave(string key, string sceneNameOrPath, bool alsoCaptureScreenshot)
        {
            key = ProfilePaths.SanitizeKey(key);

            var p = Find(key);
            // Unlike GetOrCreate, this method does not create unknown keys, so a save for a
            // profile missing from the index changes nothing.
            if (p == null)
            {
                ASLog.Warn($"[GlobalProfile] UpdateAfterSave skipped. Profile not found in index: '{key}'");
                return;
            }

            // Minimal timestamps only. No GD involvement here.
            p.lastSceneName = sceneNameOrPath;
            p.lastSaveUtc = DateTime.UtcNow;

            // This branch only records the target path and captures no image;
            // GlobalProfileAutoUpdater writes the PNG to this path afterwards. For example, the
            // key "Slot1" gives Slot1.png inside the shots folder.
            if (alsoCaptureScreenshot && p.imageMode == ImageMode.Screenshot)
            {
                string dir;
                try
                {
                    dir = ProfilePaths.ShotsDir(ensureDir: true);
                }
                catch
                {
                    // If ShotsDir throws, the AutoSave/ProfileShots folder under
                    // persistentDataPath is used instead and created on demand.
                    dir = Path.Combine(Application.persistentDataPath, "AutoSave", "ProfileShots");
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                }
                p.screenshotPath = Path.Combine(dir, SanitizeFile(p.key) + ".png");
            }

            p.SyncToTicks();
            NotifyIndexDirty();
        }

        public static string SanitizeFile(string s)
        {
            // Null or empty input yields "_". Otherwise each character that is invalid in a file
            // name on the current platform becomes '_', so "a/b" becomes "a_b".
            if (string.IsNullOrEmpty(s)) return "_";
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }

        public void ResetToDefaultOnly()
        {
            // The whole list is discarded, including entries with saved playtime. Validate then
            // re-runs the tombstone and selection checks on the single Default entry.
            profiles = new List<ProfileEntry>(1);
            var def = new ProfileEntry
            {
                key = "Default",
                displayName = "Default",
                createdUtc = DateTime.UtcNow,
                lastSaveUtc = DateTime.MinValue
            };
            def.SyncToTicks();
            profiles.Add(def);

            selectedProfile = "Default";
            lastSelectedKey = "Default";
            lastSelectedTicks = DateTime.UtcNow.Ticks;

            Validate();
            NotifyIndexDirty();
        }

        // Pack before JsonUtility serializes SO
        public void OnBeforeSerialize()
        {
            if (profiles == null) return;
            for (int i = 0; i < profiles.Count; i++)
                profiles[i]?.SyncToTicks();
        }

        // Pull after JsonUtility deserializes SO
        public void OnAfterDeserialize()
        {
            if (profiles == null) return;
            for (int i = 0; i < profiles.Count; i++)
                profiles[i]?.SyncFromTicks();
        }
    }
}

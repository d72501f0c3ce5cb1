/*
 * Keeps the list of save profiles (an index asset of entries plus the selected key) in step with
 * profile folders and files on disk, a cloud key list and a tombstone store of deleted keys, and
 * persists it as a JSON file under the profile root. Most public entry points first run
 * EnsureBootstrapped, which loads tombstones, merges the JSON index into the asset, makes sure a
 * "Default" entry and a stub for the selected profile exist, and reconciles once. Select, Rename,
 * Delete and the full reset each change the asset, save the JSON index and raise ProfilesChanged.
 * Resolve maps a component to a profile key and a manager id. Keys pass through
 * ProfilePaths.SanitizeKey and are compared ignoring case, and the pending-delete set and
 * tombstones stop reconciliation from adding removed keys back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using TMPro;


#pragma warning disable CS0618
#pragma warning disable CS0067
#pragma warning disable CS0169
#pragma warning disable CS0414
#pragma warning disable CS0108

namespace VallaNo.Runtime
{
    public static class ProfilePipeline
    {
        /// <summary>
        /// Cached index asset, filled lazily by Asset or replaced by AssignIndexAsset.
        /// </summary>
        private static GlobalProfile _asset;
        /// <summary>
        /// Set before the bootstrap work begins, so it stays true even if loading throws partway
        /// and bootstrap is not retried.
        /// </summary>
        private static bool _bootstrapped;
        /// <summary>
        /// Nesting count for ReconcileIndexWithStorage; a call made while another is running
        /// returns at once.
        /// </summary>
        private static int _reconcileDepth;
        /// <summary>
        /// Nesting count for RaiseChanged; while listeners run, further raises are dropped, not
        /// queued.
        /// </summary>
        private static int _raiseDepth;
        /// <summary>
        /// The multicast delegate is invoked in one call, so a listener that throws stops the
        /// remaining listeners for that raise; the error is logged by RaiseChanged.
        /// </summary>
        public static event Action ProfilesChanged;
        /// <summary>
        /// Keys whose deletion has started while local files may still exist.
        /// ReconcileIndexWithStorage skips them so a leftover folder does not add the profile back.
        /// Holds sanitized keys, compared ignoring case.
        /// </summary>
        private static readonly HashSet<string> _pendingDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool IsPendingDelete(string key)
        {
            // Sanitized here so callers may pass raw keys, since the set only holds sanitized
            // ones.
            key = ProfilePaths.SanitizeKey(key);
            return _pendingDelete.Contains(key);
        }
        /// <summary>
        /// Returns the asset without running EnsureBootstrapped, so it may not yet include the JSON
        /// index or honour tombstones.
        /// </summary>
        internal static GlobalProfile IndexAsset => Asset;
        private static GlobalProfile Asset
        {
            get
            {
                // Unity's bool operator treats a destroyed asset as false, so a destroyed cache is
                // loaded again rather than used.
                if (_asset) return _asset;
                _asset = Resources.Load<GlobalProfile>("GlobalProfile");
                // With no asset in Resources, an in-memory instance holding only "Default" is
                // built; it is not saved as an asset, so its later contents persist only through
                // the JSON index.
                if (!_asset)
                {
                    _asset = ScriptableObject.CreateInstance<GlobalProfile>();
                    _asset.profiles = new List<GlobalProfile.ProfileEntry>
                    { new GlobalProfile.ProfileEntry { key = "Default", displayName = "Default", createdUtc = DateTime.UtcNow } };
                    _asset.selectedProfile = "Default";
                    _asset.lastSelectedKey = "Default";
                    _asset.lastSelectedTicks = DateTime.UtcNow.Ticks;
                }
                // Validate runs on every access, not only after the first load.
                _asset.Validate();
                return _asset;
            }
        }
        /// <summary>
        /// The file SaveRuntimeIndexToDisk writes and TryLoadRuntimeIndexFromDisk merges back into
        /// the asset.
        /// </summary>
        private static string RuntimeIndexPath => Path.Combine(ProfilePaths.Root, "GlobalProfile.runtime.json");
        /// <summary>
        /// Serializable shape of the index file. Dates are stored as UTC tick counts because
        /// Unity's JsonUtility does not serialize DateTime.
        /// </summary>
        [Serializable]
        private sealed class RuntimeIndexDto
        {
            public string selectedProfile;
            public string lastSelectedKey;
            public long lastSelectedTicks;
            public List<RuntimeEntryDto> profiles = new List<RuntimeEntryDto>();
        }
        [Serializable]
        private sealed class RuntimeEntryDto
        {
            public string key;
            public string displayName;
            public string lastSceneName;
            /// <summary>
            /// GlobalProfile.ImageMode stored as its integer value.
            /// </summary>
            public int imageMode;
            public string screenshotPath;
            public double playSeconds;
            /// <summary>
            /// 0 stands for no date; see FromUtcTicksOrNow and FromUtcTicksOrMin for how it is read
            /// back.
            /// </summary>
            public long createdUtcTicks;
            public long lastSaveUtcTicks;
        }
        /// <summary>
        /// A default date maps to 0. Local and Unspecified kinds go through ToUniversalTime, which
        /// treats Unspecified as local time.
        /// </summary>
        private static long ToUtcTicks(DateTime dt)
        {
            if (dt == default) return 0L;
            if (dt.Kind == DateTimeKind.Utc) return dt.Ticks;
            return dt.ToUniversalTime().Ticks;
        }
        /// <summary>
        /// Used for creation dates: a stored 0 becomes the load time, so an entry with no creation
        /// date gets one when the index is read.
        /// </summary>
        private static DateTime FromUtcTicksOrNow(long ticks)
        {
            if (ticks <= 0L) return DateTime.UtcNow;
            return new DateTime(ticks, DateTimeKind.Utc);
        }
        /// <summary>
        /// Used for last-save dates: 0 becomes DateTime.MinValue, which equals default, so
        /// PickFallbackKeyExcluding sees a never-saved entry and uses its creation time instead.
        /// </summary>
        private static DateTime FromUtcTicksOrMin(long ticks)
        {
            if (ticks <= 0L) return DateTime.MinValue;
            return new DateTime(ticks, DateTimeKind.Utc);
        }
        /// <summary>
        /// Removes every profile except "Default": collects keys from the index, local storage and
        /// the cloud key list, tombstones them, resets the asset, optionally deletes storage and
        /// queues cloud deletes, then saves the index and raises ProfilesChanged once.
        /// </summary>
        public static void ResetAllProfilesToDefault(
            bool deleteStorageFolders = true,
            bool deleteProfileShots = false,
            bool queueCloudDeletes = true)
        {
            EnsureBootstrapped();

            // Union of keys from all three sources, compared ignoring case, so "Save" and "save"
            // count once.
            var allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (Asset.profiles != null)
            {
                foreach (var p in Asset.profiles)
                {
                    if (p == null) continue;
                    string rawKey = p.key;
                    if (string.IsNullOrWhiteSpace(rawKey)) continue;
                    allKeys.Add(ProfilePaths.SanitizeKey(rawKey));
                }
            }
            foreach (var k in EnumerateLocalProfiles())
            {
                if (string.IsNullOrWhiteSpace(k)) continue;
                allKeys.Add(ProfilePaths.SanitizeKey(k));
            }
            // A failure reading the cloud list is swallowed, leaving the reset to the keys found
            // locally.
            try
            {
                var cloudKeys = CloudProfileIndex.GetLocalProfiles();
                foreach (var k in cloudKeys)
                {
                    if (string.IsNullOrWhiteSpace(k)) continue;
                    allKeys.Add(ProfilePaths.SanitizeKey(k));
                }
            }
            catch { }

            // "Default" in any letter case is taken out, so it is never tombstoned, deleted by key
            // or queued for a cloud delete.
            allKeys.Remove("Default");

            foreach (var key in allKeys)
            {
                // The pending mark keeps a reconcile that runs before the files are gone from
                // adding these keys back.
                _pendingDelete.Add(key);
                // Each key is marked with writeThrough false, and the single Save that follows writes
                // the store once instead of once per key.
                ProfileTombstoneStore.MarkDead(key, writeThrough: false);
            }

            ProfileTombstoneStore.Save();

            // Default gets its stub and cache clear right after the asset reset, before any folder
            // is deleted.
            Asset.ResetToDefaultOnly();
            EnsureStorageStub("Default");
            TryClearCoreCache("Default");

            if (deleteStorageFolders)
            {
                try
                {
                    string root = ProfilePaths.Root;
                    if (Directory.Exists(root))
                    {
                        foreach (var d in Directory.GetDirectories(root))
                        {
                            string name = Path.GetFileName(d);

                            // ProfileShots is kept unless deleteProfileShots is set. Every other
                            // folder under Root is deleted, including the "Default" folder, whose
                            // stub is written again after this loop.
                            if (!deleteProfileShots &&
                                string.Equals(name, "ProfileShots", StringComparison.OrdinalIgnoreCase))
                                continue;

                            RobustDeleteDirectory(d);
                        }
                    }
                }
                catch (Exception e)
                {
                    ASLog.Warn("[ProfilePipeline] ResetAllProfilesToDefault storage delete failed: " + e.Message);
                }
                // Written again because the loop above also removes the Default folder unless the
                // delete failed.
                EnsureStorageStub("Default");
                try
                {
                    // Loose files in persistentDataPath named after each key, in the same five
                    // extensions Rename and DeleteStorage handle. Default is not in allKeys, so
                    // its loose files stay.
                    string pdp = Application.persistentDataPath;
                    foreach (var k in allKeys)
                    {
                        TryDelete(Path.Combine(pdp, k + ".bin"));
                        TryDelete(Path.Combine(pdp, k + ".json"));
                        TryDelete(Path.Combine(pdp, k + ".key"));
                        TryDelete(Path.Combine(pdp, k + ".iv"));
                        TryDelete(Path.Combine(pdp, k + ".keym"));
                    }
                }
                catch { }
            }

            // One queued cloud delete per key, through the reflective lookup in
            // TryQueueCloudDelete.
            if (queueCloudDeletes)
            {
                foreach (var key in allKeys)
                    TryQueueCloudDelete(key);
            }

            // One save and one event for the whole reset.
            SaveIndex();
            RaiseChanged();
        }

        /// <summary>
        /// Replaces the cached asset with one the caller supplies and makes sure it has a "Default"
        /// entry and a selected key. It leaves _bootstrapped as it is, so if bootstrap has not run
        /// yet, the next bootstrapping call still merges the JSON index and tombstones into this
        /// asset.
        /// </summary>
        public static void AssignIndexAsset(GlobalProfile externalAsset, bool notify = false)
        {
            if (!externalAsset)
            {
                ASLog.Warn("[ProfilePipeline] AssignIndexAsset ignored: externalAsset is null.");
                return;
            }

            _asset = externalAsset;
            _asset.Validate();

            if (_asset.Find("Default") == null)
            {
                if (_asset.profiles == null) _asset.profiles = new List<GlobalProfile.ProfileEntry>();
                _asset.profiles.Add(new GlobalProfile.ProfileEntry
                {
                    key = "Default",
                    displayName = "Default",
                    createdUtc = DateTime.UtcNow
                });
            }

            if (string.IsNullOrWhiteSpace(_asset.selectedProfile))
                _asset.selectedProfile = "Default";

            // A failure creating the stub is swallowed so assigning the asset still succeeds.
            try { EnsureStorageStub(_asset.selectedProfile); } catch { }

            // Without notify nothing is written and no listener is told; the change lives in
            // memory until a later save.
            if (notify)
            {
                SaveIndex();
                RaiseChanged();
            }
        }
        /// <summary>
        /// Serializes the asset into the runtime index file. A failure is only logged and the
        /// in-memory asset is left as it was.
        /// </summary>
        private static void SaveRuntimeIndexToDisk()
        {
            try
            {
                // The root is created first because the first save can come before any profile
                // folder exists.
                Directory.CreateDirectory(ProfilePaths.Root);

                var dto = new RuntimeIndexDto
                {
                    selectedProfile = Asset.selectedProfile,
                    lastSelectedKey = Asset.lastSelectedKey,
                    lastSelectedTicks = Asset.lastSelectedTicks
                };
                Asset.Validate();

                var list = Asset.profiles ?? new List<GlobalProfile.ProfileEntry>();

                for (int i = 0; i < list.Count; i++)
                {
                    var e = list[i];
                    if (e == null) continue;
                    // Entries with a null or empty key are left out of the file.
                    if (string.IsNullOrEmpty(e.key)) continue;

                    dto.profiles.Add(new RuntimeEntryDto
                    {
                        key = e.key,
                        displayName = e.displayName,
                        lastSceneName = e.lastSceneName,
                        imageMode = (int)e.imageMode,
                        screenshotPath = e.screenshotPath,
                        playSeconds = e.playSeconds,
                        createdUtcTicks = ToUtcTicks(e.createdUtc),
                        lastSaveUtcTicks = ToUtcTicks(e.lastSaveUtc)
                    });
                }

                // Pretty-printed JSON, written as UTF-8 without a byte-order mark.
                string json = JsonUtility.ToJson(dto, true);
                File.WriteAllText(RuntimeIndexPath, json, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                ASLog.Warn("[ProfilePipeline] SaveRuntimeIndexToDisk failed: " + e.Message);
            }
        }
        /// <summary>
        /// Merges the file into the asset rather than replacing it: entries missing from the file
        /// stay, matching entries are overwritten and tombstoned keys are skipped. A missing file,
        /// blank text or a null parse result leave the asset unchanged, and exceptions are logged.
        /// </summary>
        private static void TryLoadRuntimeIndexFromDisk()
        {
            try
            {
                if (!File.Exists(RuntimeIndexPath)) return;

                string json = File.ReadAllText(RuntimeIndexPath, new UTF8Encoding(false));
                if (string.IsNullOrWhiteSpace(json)) return;

                var dto = JsonUtility.FromJson<RuntimeIndexDto>(json);
                if (dto == null) return;

                if (Asset.profiles == null) Asset.profiles = new List<GlobalProfile.ProfileEntry>();

                int n = dto.profiles?.Count ?? 0;
                for (int i = 0; i < n; i++)
                {
                    var e = dto.profiles[i];
                    if (e == null) continue;
                    if (string.IsNullOrWhiteSpace(e.key)) continue;

                    // Keys are sanitized again, so a key edited by hand in the file still matches
                    // the sanitized keys elsewhere.
                    var key = ProfilePaths.SanitizeKey(e.key);
                    if (ProfileTombstoneStore.IsDead(key)) continue;

                    var pe = Asset.Find(key) ?? Asset.GetOrCreate(key);
                    pe.key = key;
                    // A blank display name falls back to the key.
                    pe.displayName = string.IsNullOrWhiteSpace(e.displayName) ? key : e.displayName;
                    pe.lastSceneName = e.lastSceneName;
                    pe.imageMode = (GlobalProfile.ImageMode)e.imageMode;
                    pe.screenshotPath = e.screenshotPath;
                    pe.playSeconds = e.playSeconds;
                    // Example: createdUtcTicks 0 becomes the current time, and lastSaveUtcTicks 0
                    // becomes DateTime.MinValue, meaning never saved.
                    pe.createdUtc = FromUtcTicksOrNow(e.createdUtcTicks);
                    pe.lastSaveUtc = FromUtcTicksOrMin(e.lastSaveUtcTicks);
                    pe.SyncToTicks();
                }
                // If the file has no selected key, the asset's current selection stays.
                if (!string.IsNullOrWhiteSpace(dto.selectedProfile))
                {
                    var sel = ProfilePaths.SanitizeKey(dto.selectedProfile);
                    if (!ProfileTombstoneStore.IsDead(sel) && Asset.Find(sel) != null)
                        Asset.selectedProfile = sel;
                    else
                    {
                        // Used when the stored selection is tombstoned or not indexed: "Default"
                        // if present, else the first entry's key, else "Default".
                        string pick = Asset.Find("Default") != null
                            ? "Default"
                            : (Asset.profiles.Count > 0 ? Asset.profiles[0].key : "Default");

                        Asset.selectedProfile = ProfilePaths.SanitizeKey(pick);
                    }
                }
                // These are copied as stored, without sanitizing or checking them against the
                // index; PickFallbackKeyExcluding sanitizes lastSelectedKey and checks it when
                // reading it.
                Asset.lastSelectedKey = dto.lastSelectedKey;
                Asset.lastSelectedTicks = dto.lastSelectedTicks;
                Asset.Validate();
            }
            catch (Exception e)
            {
                ASLog.Warn("[ProfilePipeline] TryLoadRuntimeIndexFromDisk failed: " + e.Message);
            }
        }
        /// <summary>
        /// Changes a profile's key, moves its files and screenshot to the new name, and returns
        /// true on success. The display name is kept unless it is blank. Returns false for a blank
        /// argument or an old key not in the index.
        /// </summary>
        public static bool Rename(string oldKey, string newDesiredName, bool moveStorage = true)
        {
            // Replaces any existing target. Errors, including a missing source, are swallowed so
            // one file's failure does not stop the others.
            void TryMove(string from, string to)
            {
                try { if (File.Exists(from)) { if (File.Exists(to)) File.Delete(to); File.Move(from, to); } }
                catch { }
            }
            if (string.IsNullOrWhiteSpace(newDesiredName)) return false;
            newDesiredName = ProfilePaths.SanitizeKey(newDesiredName);

            if (string.IsNullOrWhiteSpace(oldKey)) return false;
            oldKey = ProfilePaths.SanitizeKey(oldKey);

            // Keys equal ignoring case count as already renamed: "hero" to "Hero" returns true and
            // changes nothing, since keys are compared without case everywhere else.
            if (string.Equals(oldKey, newDesiredName, StringComparison.OrdinalIgnoreCase))
                return true;

            EnsureBootstrapped();
            Asset.Validate();
            if (Asset.Find(oldKey) == null) return false;

            // Made unique against the index: renaming "A" to "B" while "B" exists gives "B 1". The
            // old key is in that set too, but it differs from the desired name here, so it never
            // blocks it.
            string finalKey = GenerateUniqueKey(newDesiredName);
            // A deleted profile's name can be taken again, so its tombstone is cleared as Create does.
            ProfileTombstoneStore.UnmarkDead(finalKey, writeThrough: true);
            if (moveStorage)
            {
                try
                {
                    string oldDir = ProfilePaths.Dir(oldKey);
                    string newDir = ProfilePaths.Dir(finalKey);

                    // Files move one by one so the new folder may already exist; the old folder is
                    // removed afterwards.
                    if (Directory.Exists(oldDir))
                    {
                        Directory.CreateDirectory(newDir);

                        foreach (var f in Directory.GetFiles(oldDir, "*", SearchOption.AllDirectories))
                        {
                            // Directory.GetFiles returns paths that begin with oldDir, so cutting
                            // its length and any leading separators leaves the relative path, e.g.
                            // "Sub/file.bin".
                            string rel = f.Substring(oldDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            string dst = Path.Combine(newDir, rel);
                            string parent = Path.GetDirectoryName(dst);
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                            // A file already at the destination, left by an earlier failed delete of
                            // that key, is replaced by the profile's own file.
                            if (File.Exists(dst)) File.Delete(dst);
                            File.Move(f, dst);
                        }
                        RobustDeleteDirectory(oldDir);
                    }
                    // Files named after the old key are renamed after they move into the new
                    // folder. Each TryMove replaces a target file left by an earlier failed delete.
                    TryMove(Path.Combine(newDir, oldKey + ".json"), Path.Combine(newDir, finalKey + ".json"));
                    TryMove(Path.Combine(newDir, oldKey + ".bin"), Path.Combine(newDir, finalKey + ".bin"));
                    TryMove(Path.Combine(newDir, oldKey + ".key"), Path.Combine(newDir, finalKey + ".key"));
                    TryMove(Path.Combine(newDir, oldKey + ".iv"), Path.Combine(newDir, finalKey + ".iv"));
                    TryMove(Path.Combine(newDir, oldKey + ".keym"), Path.Combine(newDir, finalKey + ".keym"));
                    // Loose files in persistentDataPath are renamed the same way, for the same
                    // five extensions.
                    string pdp = Application.persistentDataPath;
                    TryMove(Path.Combine(pdp, oldKey + ".json"), Path.Combine(pdp, finalKey + ".json"));
                    TryMove(Path.Combine(pdp, oldKey + ".bin"), Path.Combine(pdp, finalKey + ".bin"));
                    TryMove(Path.Combine(pdp, oldKey + ".key"), Path.Combine(pdp, finalKey + ".key"));
                    TryMove(Path.Combine(pdp, oldKey + ".iv"), Path.Combine(pdp, finalKey + ".iv"));
                    TryMove(Path.Combine(pdp, oldKey + ".keym"), Path.Combine(pdp, finalKey + ".keym"));
                }
                catch (Exception ex)
                {
                    // Once logged, the rename goes on: the index entries below get the new key
                    // either way.
                    ASLog.Warn("[ProfilePipeline] Rename storage move failed: " + ex.Message);
                }
            }
            // Every entry matching the old key, ignoring case, gets the new key.
            foreach (var p in Asset.profiles)
            {
                if (p == null || string.IsNullOrEmpty(p.key)) continue;

                if (string.Equals(p.key, oldKey, StringComparison.OrdinalIgnoreCase))
                {
                    p.key = finalKey;

                    // Only a blank display name is filled, so the name users see need not match
                    // the new key.
                    if (string.IsNullOrWhiteSpace(p.displayName))
                        p.displayName = finalKey;

                    if (!string.IsNullOrEmpty(p.screenshotPath))
                    {
                        try
                        {
                            string oldPng = p.screenshotPath;
                            string dir = Path.GetDirectoryName(oldPng);
                            if (!string.IsNullOrEmpty(dir))
                            {
                                // The screenshot keeps its folder and takes the new key, passed
                                // through SanitizeFile, as its file name.
                                string newPng = Path.Combine(dir, GlobalProfile.SanitizeFile(finalKey) + ".png");
                                if (File.Exists(oldPng) && !File.Exists(newPng))
                                    File.Move(oldPng, newPng);

                                p.screenshotPath = newPng;
                            }
                        }
                        catch { /* non-fatal */ }
                    }
                }
            }
            // The in-memory save data follows the new key once the index entries are updated.
            CoreSaveSystem.RenameRamProfile(oldKey, finalKey);
            // Selection follows the renamed profile and its selection time is renewed.
            if (string.Equals(Asset.selectedProfile, oldKey, StringComparison.OrdinalIgnoreCase))
            {
                Asset.selectedProfile = finalKey;
                Asset.lastSelectedKey = finalKey;
                Asset.lastSelectedTicks = DateTime.UtcNow.Ticks;
            }
            Asset.Validate();
            SaveIndex();
            RaiseChanged();
            return true;
        }
        /// <summary>
        /// Single place for index writes; also the handler attached to GlobalProfile.IndexDirty
        /// during bootstrap.
        /// </summary>
        private static void SaveIndex()
        {
            SaveRuntimeIndexToDisk();
        }
        /// <summary>
        /// Listener errors are logged and not rethrown, so callers that change the index always
        /// reach their own return.
        /// </summary>
        private static void RaiseChanged()
        {
            // A raise from inside a listener is dropped, so listeners that change profiles in
            // response do not start another round.
            if (_raiseDepth > 0) return;
            try
            {
                _raiseDepth++;
                ProfilesChanged?.Invoke();
            }
            catch (Exception e)
            {
                ASLog.Warn("ProfilesChanged listeners error: " + e.Message);
            }
            finally
            {
                _raiseDepth--;
            }
        }
        /// <summary>
        /// For code that edits the index asset directly: writes it and notifies listeners.
        /// </summary>
        internal static void NotifyIndexChanged()
        {
            EnsureBootstrapped();
            SaveIndex();
            RaiseChanged();
        }
        /// <summary>
        /// Result of Resolve: the profile key to use, the owner's manager id and the index entry
        /// for that key.
        /// </summary>
        public readonly struct ResolveContext
        {
            public readonly string profile;
            public readonly string managerGuid;
            public readonly GlobalProfile.ProfileEntry entry;

            public ResolveContext(string profile, string managerGuid, GlobalProfile.ProfileEntry entry)
            {
                this.profile = profile;
                this.managerGuid = managerGuid;
                this.entry = entry;
            }
        }

        /// <summary>
        /// Picks the profile for a component: a profile name read from the owner by reflection,
        /// else the selected profile, with tombstoned keys redirected. requireRealProfile decides
        /// what happens when the key is not indexed: with it, storage is reconciled and a fallback
        /// key is used; without it, an entry is created for the key. The chosen key also becomes
        /// the selection.
        /// </summary>
        public static ResolveContext Resolve(UnityEngine.Object owner, bool requireRealProfile)
        {
            EnsureBootstrapped();

            // Names are tried in order and the first string member found wins even when its value
            // is null, so a null "profile" field falls through to Selected without checking the
            // later names.
            string desired = TryGetString(owner, "profile", "profileKey", "profileName", "SelectedProfile", "selectedProfile")
                          ?? Selected;

            desired = ProfilePaths.SanitizeKey(desired);
            if (string.IsNullOrWhiteSpace(desired))
                desired = "Default";
            // A tombstoned key is replaced by the selection, or by "Default" when the selection is
            // blank or tombstoned too.
            if (ProfileTombstoneStore.IsDead(desired))
            {
                string sel = Selected;
                if (string.IsNullOrWhiteSpace(sel) || ProfileTombstoneStore.IsDead(sel)) sel = "Default";
                desired = ProfilePaths.SanitizeKey(sel);
            }

            var entry = Asset.Find(desired);

            if (entry == null)
            {
                if (requireRealProfile)
                {
                    // Reconciling can add an entry for a key that has storage but was missing from
                    // the index.
                    try { ReconcileIndexWithStorage(notify: true); } catch { }

                    entry = Asset.Find(desired);

                    if (entry == null)
                    {
                        // lastSelectedKey if it is still indexed, else the most recently saved or
                        // created entry.
                        string fallback = PickFallbackKeyExcluding(null);
                        if (ProfileTombstoneStore.IsDead(fallback)) fallback = "Default";

                        // The fallback may have no entry, e.g. "Default" after its entry was
                        // removed, so one is added for it.
                        if (Asset.Find(fallback) == null)
                        {
                            if (Asset.profiles == null) Asset.profiles = new List<GlobalProfile.ProfileEntry>();
                            Asset.profiles.Add(new GlobalProfile.ProfileEntry { key = fallback, displayName = fallback, createdUtc = DateTime.UtcNow });
                        }

                        desired = fallback;
                        entry = Asset.Find(desired);
                    }
                }
                else
                {
                    // Without requireRealProfile any live key gets an entry, so a component naming
                    // a new profile creates it here.
                    if (!ProfileTombstoneStore.IsDead(desired))
                    {
                        entry = Asset.GetOrCreate(desired);
                        entry.key = desired;
                        if (string.IsNullOrEmpty(entry.displayName)) entry.displayName = desired;
                        if (entry.createdUtc == default) entry.createdUtc = DateTime.UtcNow;
                    }
                    else
                    {
                        desired = "Default";
                        entry = Asset.Find(desired) ?? Asset.GetOrCreate(desired);
                    }
                }
            }
            // The stub is made for whichever key the branches above settled on.
            EnsureStorageStub(desired);
            // When the owner has no id, a new one in "N" format (32 hex digits, no hyphens) is
            // generated and written back through the first writable listed member.
            string guid = TryGetString(owner, "managerGuid", "ManagerGuid", "_managerGuid", "guid", "Guid");
            if (string.IsNullOrWhiteSpace(guid))
            {
                guid = Guid.NewGuid().ToString("N");
                if (!TrySetString(owner, guid, "managerGuid", "ManagerGuid", "_managerGuid"))
                    ASLog.Warn("[ProfilePipeline.Resolve] Generated managerGuid=" + guid + " but couldn't assign back to '" + owner?.name + "'.");
                else
                    ASLog.Warn("[ProfilePipeline.Resolve] managerGuid was missing. Generated + assigned: " + guid);
            }
            // Resolving changes the selection and saves the index, but raises no ProfilesChanged.
            if (!string.Equals(Asset.selectedProfile, desired, StringComparison.OrdinalIgnoreCase))
            {
                Asset.selectedProfile = desired;
                Asset.lastSelectedKey = desired;
                Asset.lastSelectedTicks = DateTime.UtcNow.Ticks;
                SaveIndex();
            }

            return new ResolveContext(desired, guid, entry);
        }

        /// <summary>
        /// Each name is looked up as an instance property, then as a field, public or not, and only
        /// string-typed members count. A getter that throws is skipped and the search goes on.
        /// </summary>
        private static string TryGetString(UnityEngine.Object obj, params string[] names)
        {
            if (obj == null) return null;
            var t = obj.GetType();

            foreach (var n in names)
            {
                var p = t.GetProperty(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (p != null && p.PropertyType == typeof(string) && p.CanRead)
                {
                    try { return p.GetValue(obj) as string; } catch { }
                }

                var f = t.GetField(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(string))
                {
                    try { return f.GetValue(obj) as string; } catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// The write list in Resolve has three of the five names read there, so an owner whose only
        /// id member is "guid" or "Guid" gets false here and the warning.
        /// </summary>
        private static bool TrySetString(UnityEngine.Object obj, string value, params string[] names)
        {
            if (obj == null) return false;
            var t = obj.GetType();

            foreach (var n in names)
            {
                var p = t.GetProperty(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (p != null && p.PropertyType == typeof(string) && p.CanWrite)
                {
                    try { p.SetValue(obj, value); return true; } catch { }
                }

                var f = t.GetField(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(string))
                {
                    try { f.SetValue(obj, value); return true; } catch { }
                }
            }
            return false;
        }
        /// <summary>
        /// Runs bootstrap first, so the first read can load files and reconcile.
        /// </summary>
        public static string Selected { get { EnsureBootstrapped(); return Asset.selectedProfile; } }
        /// <summary>
        /// Distinct keys sorted ignoring case, without reconciling; ListProfiles with
        /// reconcileFirst true gives the same list after a reconcile.
        /// </summary>
        public static IReadOnlyList<string> AllKeys
        {
            get
            {
                EnsureBootstrapped();
                return (Asset.profiles ?? new List<GlobalProfile.ProfileEntry>())
                    .Where(p => p != null && !string.IsNullOrEmpty(p.key))
                    .Select(p => p.key)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        /// <summary>
        /// Adds a profile under a unique key built from desiredName and returns that key; with
        /// "Profile" and "Profile 1" indexed, Create() returns "Profile 2".
        /// </summary>
        public static string Create(string desiredName = "Profile", bool select = true, bool createStorageStub = true)
        {
            EnsureBootstrapped();
            desiredName = ProfilePaths.SanitizeKey(desiredName);
            string key = GenerateUniqueKey(desiredName);

            // Without lifting the tombstone, the next load or reconcile would skip the new entry.
            ProfileTombstoneStore.UnmarkDead(key, writeThrough: true);
            var entry = Asset.GetOrCreate(key);
            entry.key = key;
            entry.displayName = string.IsNullOrEmpty(entry.displayName) ? key : entry.displayName;
            if (entry.createdUtc == default) entry.createdUtc = DateTime.UtcNow;
            if (createStorageStub)
                EnsureStorageStub(key);

            Asset.Validate();
            // Saved before selecting, so the new entry is on disk even if selection fails.
            SaveIndex();
            // Selection goes through ProfileStorage.SetSelected; this method raises
            // ProfilesChanged itself only when selection is skipped, throws, or leaves Selected
            // unchanged.
            if (select)
            {
                try
                {
                    ProfileStorage.SetSelected(key);
                    if (!string.Equals(Selected, key, StringComparison.OrdinalIgnoreCase))
                    {
                        ASLog.Warn("[ProfilePipeline] Create('" + key + "') created profile but selection did not commit.");
                        RaiseChanged();
                    }
                }
                catch (Exception e)
                {
                    ASLog.Warn("[ProfilePipeline] Create('" + key + "') selection via ProfileStorage.SetSelected failed: " + e.Message);
                    RaiseChanged();
                }
            }
            else
            {
                RaiseChanged();
            }
            return key;
        }
        /// <summary>
        /// Returns false for a key not in the index; tombstones are not consulted. The cached core
        /// data for the key is cleared before listeners are told.
        /// </summary>
        public static bool Select(string key)
        {
            EnsureBootstrapped();
            key = ProfilePaths.SanitizeKey(key);
            if (Asset.Find(key) == null) return false;
            Asset.selectedProfile = key;
            Asset.lastSelectedKey = key;
            Asset.lastSelectedTicks = DateTime.UtcNow.Ticks;

            TryClearCoreCache(key);

            SaveIndex();
            RaiseChanged();
            return true;
        }
        /// <summary>
        /// Removes a profile's index entry, storage and screenshot; returns false for blank,
        /// "Default" or unindexed keys. The key is tombstoned first, then the selection moves off
        /// it, then files go, so nothing re-adds or reloads the key while its storage is removed.
        /// </summary>
        public static bool Delete(string key)
        {
            EnsureBootstrapped();

            var targetKey = ProfilePaths.SanitizeKey(key);
            if (string.IsNullOrWhiteSpace(targetKey))
                return false;

            if (string.Equals(targetKey, "Default", StringComparison.OrdinalIgnoreCase))
            {
                ASLog.Warn("[ProfilePipeline] Default profile cannot be deleted. Use ResetDefault instead.");
                return false;
            }

            Asset.Validate();

            bool existsInIndex =
                Asset.profiles != null &&
                Asset.profiles.Any(p =>
                    p != null &&
                    !string.IsNullOrEmpty(p.key) &&
                    string.Equals(p.key, targetKey, StringComparison.OrdinalIgnoreCase));

            if (!existsInIndex)
                return false;

            // Written through at once, so the key stays dead on the next start even if the steps
            // below are interrupted.
            ProfileTombstoneStore.MarkDead(targetKey, writeThrough: true);

            // DeleteStorage takes the key out again only when no local core file is left.
            _pendingDelete.Add(targetKey);

            if (string.Equals(Asset.selectedProfile, targetKey, StringComparison.OrdinalIgnoreCase))
            {
                // The selection prefers "Default", switching to the picker, with the deleted key
                // excluded, only if "Default" is tombstoned. Deleting the selected "Profile 1"
                // normally switches to "Default".
                string nextSel = "Default";

                if (string.Equals(nextSel, targetKey, StringComparison.OrdinalIgnoreCase))
                    nextSel = PickFallbackKeyExcluding(targetKey);

                if (ProfileTombstoneStore.IsDead(nextSel))
                    nextSel = PickFallbackKeyExcluding(targetKey);

                // The chosen key may have no entry, e.g. "Default 1" from the picker, so one is
                // created.
                if (Asset.Find(nextSel) == null)
                {
                    if (Asset.profiles == null) Asset.profiles = new List<GlobalProfile.ProfileEntry>();
                    Asset.profiles.Add(new GlobalProfile.ProfileEntry
                    {
                        key = nextSel,
                        displayName = nextSel,
                        createdUtc = DateTime.UtcNow
                    });
                }

                Asset.selectedProfile = nextSel;
                Asset.lastSelectedKey = nextSel;
                Asset.lastSelectedTicks = DateTime.UtcNow.Ticks;

                EnsureStorageStub(nextSel);
                TryClearCoreCache(nextSel);

                ASLog.Warn("[ProfilePipeline] Deleted selected profile '" + targetKey + "'. Switched to '" + nextSel + "' first.");
            }

            try { DeleteStorage(targetKey); }
            catch (Exception e)
            {
                ASLog.Warn("[ProfilePipeline] DeleteStorage failed for '" + targetKey + "': " + e.Message);
            }

            // Errors deleting the screenshot are ignored.
            try
            {
                foreach (var p in (Asset.profiles ?? Enumerable.Empty<GlobalProfile.ProfileEntry>()))
                {
                    if (p != null && string.Equals(p.key, targetKey, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrEmpty(p.screenshotPath) &&
                        File.Exists(p.screenshotPath))
                    {
                        File.Delete(p.screenshotPath);
                    }
                }
            }
            catch { }

            if (Asset.profiles == null) Asset.profiles = new List<GlobalProfile.ProfileEntry>();

            // Entries with a null or empty key are dropped in the same pass as the deleted key.
            Asset.profiles.RemoveAll(p =>
                p == null ||
                string.IsNullOrEmpty(p.key) ||
                string.Equals(p.key, targetKey, StringComparison.OrdinalIgnoreCase));

            // When nothing is left, "Default" is restored and selected so the index is never
            // empty.
            if (Asset.profiles.Count == 0)
            {
                Asset.profiles.Add(new GlobalProfile.ProfileEntry
                {
                    key = "Default",
                    displayName = "Default",
                    createdUtc = DateTime.UtcNow
                });

                Asset.selectedProfile = "Default";
                Asset.lastSelectedKey = "Default";
                Asset.lastSelectedTicks = DateTime.UtcNow.Ticks;
                EnsureStorageStub("Default");
                TryClearCoreCache("Default");
            }

            Asset.Validate();
            SaveIndex();

            RaiseChanged();

            // The deleted key's cache is cleared last, after listeners have run.
            TryClearCoreCache(targetKey);
            return true;
        }

        /// <summary>
        /// Appends " 1", " 2" and so on until the name is free, ignoring case. Example: base
        /// "Profile" with "profile" and "Profile 1" indexed: "Profile" is taken, "Profile 1" is
        /// taken, "Profile 2" is returned. Tombstones are not consulted.
        /// </summary>
        public static string GenerateUniqueKey(string baseName)
        {
            EnsureBootstrapped();
            baseName = ProfilePaths.SanitizeKey(baseName);
            var existing = new HashSet<string>((Asset.profiles ?? new List<GlobalProfile.ProfileEntry>())
                .Select(p => p?.key).Where(k => !string.IsNullOrEmpty(k)),
                StringComparer.OrdinalIgnoreCase);

            string candidate = baseName;
            int i = 0;
            while (existing.Contains(candidate))
                candidate = $"{baseName} {(++i)}";
            return candidate;
        }
        public static List<string> ListProfiles(bool reconcileFirst = true)
        {
            EnsureBootstrapped();
            // Reconciling first lets keys present only in storage or the cloud list appear in the
            // result.
            if (reconcileFirst) ReconcileIndexWithStorage(notify: false);
            return (Asset.profiles ?? new List<GlobalProfile.ProfileEntry>())
                .Where(p => p != null && !string.IsNullOrEmpty(p.key))
                .Select(p => p.key)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Adds entries for keys found in local storage or the cloud key list that are neither
        /// pending delete nor tombstoned, and repairs a blank or unindexed selection. It only adds:
        /// entries whose storage is gone stay. The index is saved, and listeners told when notify
        /// is set, only if something changed.
        /// </summary>
        public static void ReconcileIndexWithStorage(bool notify = true)
        {
            EnsureBootstrapped();
            // A nested call undoes its own increment and returns; the finally below undoes the
            // outer one.
            if (_reconcileDepth++ > 0) { _reconcileDepth--; return; }
            bool changed = false;

            try
            {
                var cfg = AutoSaveConfig.Instance;
                if (cfg != null)
                {
                    // With the cloud save target or when writing both, a bit of queued cloud work
                    // runs first (maxOps 2, timeBudgetMs 3) and the cloud index is merged; errors
                    // are ignored so local reconciling still runs.
                    if (cfg.saveTarget == SaveStorageTarget.SteamCloud || cfg.alwaysWriteBoth)
                    {
                        try { CloudSyncQueue.Pump(cfg, maxOps: 2, timeBudgetMs: 3); } catch { }
                        try { CloudProfileIndex.TryPullFromCloudAndMerge(cfg); } catch { }
                    }
                }
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var k in EnumerateLocalProfiles())
                    if (!string.IsNullOrWhiteSpace(k)) existing.Add(ProfilePaths.SanitizeKey(k));
                try
                {
                    var cloudKeys = CloudProfileIndex.GetLocalProfiles();
                    foreach (var k in cloudKeys)
                        if (!string.IsNullOrWhiteSpace(k)) existing.Add(ProfilePaths.SanitizeKey(k));
                }
                catch { }
                if (Asset.profiles == null) Asset.profiles = new List<GlobalProfile.ProfileEntry>();
                foreach (var k in existing)
                {
                    var sk = ProfilePaths.SanitizeKey(k);
                    if (IsPendingDelete(sk)) continue;
                    if (ProfileTombstoneStore.IsDead(sk)) continue;

                    if (Asset.Find(sk) == null)
                    {
                        Asset.profiles.Add(new GlobalProfile.ProfileEntry
                        {
                            key = sk,
                            displayName = sk,
                            createdUtc = DateTime.UtcNow
                        });
                        changed = true;
                    }
                }
                // Repaired when blank or pointing at a key that is no longer indexed.
                if (string.IsNullOrEmpty(Asset.selectedProfile) || Asset.Find(Asset.selectedProfile) == null)
                {
                    string pick = PickFallbackKeyExcluding(null);
                    // A tombstoned pick is excluded from the second call.
                    if (ProfileTombstoneStore.IsDead(pick)) pick = PickFallbackKeyExcluding(pick);

                    if (Asset.Find(pick) == null)
                    {
                        Asset.profiles.Add(new GlobalProfile.ProfileEntry
                        {
                            key = pick,
                            displayName = pick,
                            createdUtc = DateTime.UtcNow
                        });
                        changed = true;
                    }

                    Asset.selectedProfile = pick;
                    Asset.lastSelectedKey = pick;
                    Asset.lastSelectedTicks = DateTime.UtcNow.Ticks;
                    EnsureStorageStub(pick);
                    TryClearCoreCache(pick);
                    changed = true;
                }
                Asset.Validate();
                if (changed)
                {
                    SaveIndex();
                    if (notify) RaiseChanged();
                }
            }
            finally { _reconcileDepth--; }
        }
        /// <summary>
        /// Creates the profile folder and, when neither core file exists, writes a minimal empty
        /// save; an existing .json or .bin is never overwritten.
        /// </summary>
        private static void EnsureStorageStub(string key)
        {
            key = ProfilePaths.SanitizeKey(key);
            Directory.CreateDirectory(ProfilePaths.Dir(key));
            string jsonCore = ProfilePaths.File(key, ".json", false);
            string binCore = ProfilePaths.File(key, ".bin", false);
            if (File.Exists(jsonCore) || File.Exists(binCore)) return;
            const string skeleton = "{\"lastSceneName\":\"\",\"scenes\":[],\"managers\":[]}";
            File.WriteAllText(jsonCore,
                skeleton,
                new UTF8Encoding(false));
            // Where the settings sign every save, the skeleton is signed too, so its first load
            // verifies.
            CoreSaveSystem.TryGenerateKeyMForProfile(key, skeleton, AutoSaveConfig.Instance, out _, out _);
        }
        /// <summary>
        /// Scans the root for folders named like the key ignoring case, so a folder whose name
        /// differs only in case is removed too, then deletes loose files and queues a cloud delete.
        /// </summary>
        private static void DeleteStorage(string key)
        {
            key = ProfilePaths.SanitizeKey(key);
            try
            {
                string root = ProfilePaths.Root;
                if (Directory.Exists(root))
                {
                    foreach (var d in Directory.GetDirectories(root))
                    {
                        if (string.Equals(Path.GetFileName(d), key, StringComparison.OrdinalIgnoreCase))
                            RobustDeleteDirectory(d);
                    }
                }
            }
            catch (Exception e)
            {
                ASLog.Warn("[ProfilePipeline] DeleteStorage folder scan failed '" + key + "': " + e.Message);
            }
            string pdp = Application.persistentDataPath;
            TryDelete(Path.Combine(pdp, key + ".bin"));
            TryDelete(Path.Combine(pdp, key + ".json"));
            TryDelete(Path.Combine(pdp, key + ".key"));
            TryDelete(Path.Combine(pdp, key + ".iv"));
            TryDelete(Path.Combine(pdp, key + ".keym"));
            TryQueueCloudDelete(key);
            // The pending mark stays while a core file remains, so reconciling keeps ignoring the
            // key until its files are gone.
            if (!HasAnyLocalStorage(key))
                _pendingDelete.Remove(key);
        }
        /// <summary>
        /// True when the key's folder holds a .json or .bin named after the key, or
        /// persistentDataPath does; other extensions don't count.
        /// </summary>
        private static bool HasAnyLocalStorage(string key)
        {
            key = ProfilePaths.SanitizeKey(key);
            string dir = Path.Combine(ProfilePaths.Root, key);
            if (Directory.Exists(dir))
            {
                string j = Path.Combine(dir, key + ".json");
                string b = Path.Combine(dir, key + ".bin");
                if (File.Exists(j) || File.Exists(b)) return true;
            }
            string pdp = Application.persistentDataPath;
            if (File.Exists(Path.Combine(pdp, key + ".json"))) return true;
            if (File.Exists(Path.Combine(pdp, key + ".bin"))) return true;
            return false;
        }
        /// <summary>
        /// Up to three tries, waiting 15, 30 and then 45 ms after each failure (90 ms in all).
        /// Attributes are reset to Normal first so read-only files can be deleted. A final failure
        /// is only logged.
        /// </summary>
        private static void RobustDeleteDirectory(string dir)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (!Directory.Exists(dir)) return;
                    foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                        try { File.Delete(f); } catch { }
                    }
                    Directory.Delete(dir, true);
                    return;
                }
                catch
                {
                    System.Threading.Thread.Sleep(15 * (i + 1));
                }
            }
            if (Directory.Exists(dir))
                ASLog.Warn("[ProfilePipeline] Failed to delete directory after retries: " + dir);
        }
        /// <summary>
        /// Two sources: root folders holding &lt;name&gt;.json or &lt;name&gt;.bin, and every .bin
        /// at the top level of persistentDataPath; loose .json files there are not counted. The set
        /// is filled completely before it is returned.
        /// </summary>
        private static IEnumerable<string> EnumerateLocalProfiles()
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string root = ProfilePaths.Root;
            if (Directory.Exists(root))
            {
                foreach (var d in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(d);
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    string j = Path.Combine(d, name + ".json");
                    string b = Path.Combine(d, name + ".bin");
                    if (File.Exists(j) || File.Exists(b)) keys.Add(name);
                }
            }
            try
            {
                var pdp = Application.persistentDataPath;
                foreach (var f in Directory.GetFiles(pdp, "*.bin"))
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    if (!string.IsNullOrWhiteSpace(name)) keys.Add(name);
                }
            }
            catch { }

            return keys;
        }
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e)
            {
                ASLog.Warn("[ProfilePipeline] Failed to delete '" + path + "': " + e.Message);
            }
        }
        /// <summary>
        /// Tombstones load before the index merge, so dead keys are skipped while the file is read.
        /// </summary>
        private static void EnsureBootstrapped()
        {
            if (_bootstrapped) return;
            // ReconcileIndexWithStorage, called at the end, itself calls EnsureBootstrapped;
            // setting the flag first makes that call return at once.
            _bootstrapped = true;
            ProfileTombstoneStore.Load();
            Asset.Validate();
            TryLoadRuntimeIndexFromDisk();
            // From here on, every change GlobalProfile makes to its list is written to the index file.
            GlobalProfile.IndexDirty -= SaveIndex;
            GlobalProfile.IndexDirty += SaveIndex;
            if (Asset.Find("Default") == null)
            {
                if (Asset.profiles == null) Asset.profiles = new List<GlobalProfile.ProfileEntry>();
                Asset.profiles.Add(new GlobalProfile.ProfileEntry
                {
                    key = "Default",
                    displayName = "Default",
                    createdUtc = DateTime.UtcNow
                });
            }
            if (string.IsNullOrEmpty(Asset.selectedProfile))
                Asset.selectedProfile = "Default";
            // The selected profile gets a stub before reconciling, so it counts as local storage.
            EnsureStorageStub(Asset.selectedProfile);
            // Reconcile errors are swallowed so bootstrap always finishes.
            try { ReconcileIndexWithStorage(notify: true); } catch { }
        }
        /// <summary>
        /// Order: lastSelectedKey if indexed and not excluded; else the entry with the latest
        /// last-save time, using creation time when never saved, ties keeping the earlier entry;
        /// else "Default"; else "Default 1" when "Default" itself is excluded. An entry whose times
        /// are both MinValue never wins, because the test is strictly greater. Tombstones are left
        /// to callers.
        /// </summary>
        private static string PickFallbackKeyExcluding(string excludeKey)
        {
            excludeKey = (string.IsNullOrEmpty(excludeKey)) ? null : ProfilePaths.SanitizeKey(excludeKey);

            var last = Asset.lastSelectedKey;
            if (!string.IsNullOrEmpty(last))
            {
                last = ProfilePaths.SanitizeKey(last);
                if ((excludeKey == null || !string.Equals(last, excludeKey, StringComparison.OrdinalIgnoreCase)) &&
                    Asset.Find(last) != null)
                    return last;
            }

            GlobalProfile.ProfileEntry best = null;
            DateTime bestTime = DateTime.MinValue;

            foreach (var p in (Asset.profiles ?? Enumerable.Empty<GlobalProfile.ProfileEntry>()))
            {
                if (p == null || string.IsNullOrEmpty(p.key)) continue;
                if (excludeKey != null && string.Equals(p.key, excludeKey, StringComparison.OrdinalIgnoreCase)) continue;

                var t = (p.lastSaveUtc != default) ? p.lastSaveUtc : p.createdUtc;
                if (t > bestTime)
                {
                    bestTime = t;
                    best = p;
                }
            }
            if (!string.IsNullOrEmpty(best?.key)) return best.key;
            if (!string.Equals(excludeKey, "Default", StringComparison.OrdinalIgnoreCase))
                return "Default";

            return "Default 1";
        }
        /// <summary>
        /// Reaches CoreSaveSystem's non-public nested ProfileCache by reflection and calls its
        /// public static Clear with the key; if either is missing or the call throws, nothing
        /// happens.
        /// </summary>
        private static void TryClearCoreCache(string profileKeyOrNull)
        {
            try
            {
                var cacheType = typeof(CoreSaveSystem).GetNestedType("ProfileCache",
                    System.Reflection.BindingFlags.NonPublic);
                if (cacheType == null) return;
                var m = cacheType.GetMethod("Clear", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (m == null) return;
                m.Invoke(null, new object[] { profileKeyOrNull });
            }
            catch { }
        }
        private static void TrySyncLegacyProfileStorage(string key)
        {
            try
            {
                var t =
                    Type.GetType("VallaNo.Runtime.ProfileStorage") ??
                    Type.GetType("ProfileStorage");
                if (t == null) return;
                var m = t.GetMethod("SetSelected",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (m == null) return;
                m.Invoke(null, new object[] { key });
            }
            catch { }
        }
        /// <summary>
        /// Finds the queue type by name (Type.GetType with a bare name searches only the calling
        /// assembly and the core library), tries four method names in order, and invokes the first
        /// found only if it takes exactly one string. Any failure is silent.
        /// </summary>
        private static void TryQueueCloudDelete(string key)
        {
            try
            {
                var t =
                    Type.GetType("VallaNo.Runtime.CloudSyncQueue") ??
                    Type.GetType("CloudSyncQueue");
                if (t == null) return;
                var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

                var m =
                    t.GetMethod("EnqueueDeleteProfile", flags) ??
                    t.GetMethod("EnqueueDelete", flags) ??
                    t.GetMethod("QueueDelete", flags) ??
                    t.GetMethod("MarkDelete", flags);

                if (m == null) return;
                var ps = m.GetParameters();
                if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                    m.Invoke(null, new object[] { key });
            }
            catch { }
        }
    }
}

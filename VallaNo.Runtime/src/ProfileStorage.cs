/*
 * Keeps the profile index (through ProfilePipeline) and the runtime save state (through
 * CoreSaveSystem) pointing at the same profile while profiles are selected, created and deleted.
 * It also handles the case where play starts on the StartKey profile, held in RAM, and a save
 * needs a real profile. In that case it creates a new profile and copies that profile's RAM vault
 * slots into it. The static constructor forwards ProfilePipeline's change event as
 * ProfilesChanged. Most calls that change the selection run the runtime switch and the index
 * update as a pair. Failures are logged as warnings and are not thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static RamVault;
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class ProfileStorage
    {
        /// <summary>
        /// IsStart compares against this key case-insensitively. DeleteSelected refuses to delete
        /// it, and EnsureWritableProfileForSave never returns it while a promotion or fallback
        /// profile can be created and switched to.
        /// </summary>
        public const string StartKey = "Default";
        private static string _selectedManagerGuid;
        public static string SelectedManagerGuid { get => _selectedManagerGuid;
            set => _selectedManagerGuid = value; }

        /// <summary>
        /// Raised each time ProfilePipeline raises its own ProfilesChanged. Exceptions thrown by
        /// handlers are logged here and not passed on to the code that raised it.
        /// </summary>
        public static event Action ProfilesChanged;
        private const string RamPrefix = "HSE/Profile";
        private const string RamKey_LastSavedProfile = "HSE/LastSavedProfile";
        private const string RamKey_ProfileStampPrefix = "HSE/ProfileStamp/";

        /// <summary>
        /// Runs once, before the first use of any static member of this class. Forwarding from
        /// ProfilePipeline therefore only begins after ProfileStorage is first touched.
        /// </summary>
        static ProfileStorage()
        {
            ProfilePipeline.ProfilesChanged += RaiseProfilesChanged;
        }

        private static void RaiseProfilesChanged()
        {
            // A multicast delegate stops at the first handler that throws. Handlers after a
            // throwing one are skipped for that raise, and the exception is only logged.
            try { ProfilesChanged?.Invoke();} catch (Exception ex){ ASLog.Warn("ProfilesChanged listeners error: " + ex.Message);}
        }

        public static bool IsStart(string key) => string.Equals(key, StartKey, StringComparison.OrdinalIgnoreCase);
        public static string Selected => ProfilePipeline.Selected;
        /// <summary>
        /// ToList builds a new list on each access, so callers can change it without touching the
        /// pipeline's keys.
        /// </summary>
        public static List<string> All  => ProfilePipeline.AllKeys.ToList();

        private static GlobalProfile IndexAsset => ProfilePipeline.IndexAsset;

        /// <summary>
        /// The key is sanitized before lookup, so raw user text and stored keys resolve to the same
        /// entry. An unknown key gives whatever Find returns, which SetSelected treats as null.
        /// </summary>
        public static GlobalProfile.ProfileEntry GetEntry(string key)
        {
            key = ProfilePaths.SanitizeKey(key);
            return IndexAsset.Find(key);
        }

        public static GlobalProfile.ProfileEntry GetSelectedEntry() => GetEntry(Selected);

        /// <summary>
        /// Blank names, or names with no index entry, leave everything unchanged. Otherwise the
        /// runtime switch (ChangeProfile) happens first and the index selection second. If the
        /// index step fails, the runtime is pointed back at the previous profile, so the two do not
        /// disagree.
        /// </summary>
        public static void SetSelected(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            name = ProfilePaths.SanitizeKey(name);

            if (GetEntry(name) == null)
            {
                ASLog.Warn($"[ProfileStorage] SetSelected ignored. Profile not found: '{name}'");
                return;
            }

            var prev = Selected;
            // Reselecting the current profile, compared case-insensitively, does no switch and
            // only asks CoreSaveSystem to prime RAM for it.
            if (string.Equals(prev, name, StringComparison.OrdinalIgnoreCase))
            {
                // still make sure runtime prime happened
                try { CoreSaveSystem.EnsureRamProfilePrimed(name, false); } catch (Exception e) { ASLog.Warn($"SetSelected: EnsureRamProfilePrimed('{name}') failed: {e.Message}"); }
                return;
            }

            bool ok;
            try
            {
                ok = CoreSaveSystem.ChangeProfile(name);
            }
            catch (Exception e)
            {
                ASLog.Warn($"SetSelected: ChangeProfile('{name}') failed: {e.Message}");
                return;
            }

            // A false result or an exception from ChangeProfile both stop the method before the
            // index is touched, so Selected keeps its old value.
            if (!ok)
            {
                ASLog.Warn($"[ProfileStorage] SetSelected aborted. Runtime switch failed for '{name}'.");
                return;
            }

            if (!ProfilePipeline.Select(name))
            {
                ASLog.Warn($"[ProfileStorage] SetSelected: ProfilePipeline.Select('{name}') failed after runtime switch.");
                // try to switch back if it was valid
                try { if (!string.IsNullOrWhiteSpace(prev)) CoreSaveSystem.ChangeProfile(prev); }
                catch (Exception e2) { ASLog.Warn($"[ProfileStorage] SetSelected rollback failed to '{prev}': {e2.Message}"); }
            }
        }

        public static string GetLastSelected()
        {
            // Falls back to the current selection when the index has no stored last-selected key.
            var last = IndexAsset.lastSelectedKey;
            return string.IsNullOrEmpty(last) ? Selected : last;
        }

        public static DateTime GetLastSelectedWhen()
        {
            var ticks = IndexAsset.lastSelectedTicks;
            // A stored value of 0 (or less) means "never" and is returned as DateTime.MinValue.
            // Otherwise the ticks are read as a UTC time.
            return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
        }

        /// <summary>
        /// Returns null when no profile passes hasScene. A candidate's date is lastSaveUtc, or
        /// createdUtc when the save time is default. Example: B was last saved yesterday and C was
        /// created today and never saved, so C wins. The comparison is strict, so on a tie the
        /// first key in AllKeys order is kept. A candidate whose date is DateTime.MinValue never
        /// beats the starting bestWhen.
        /// </summary>
        public static string GetBestProfileForContinue(Func<string, bool> hasScene)
        {
            // 1) Prefer last-selected if it has a scene
            var last = GetLastSelected();
            if (!string.IsNullOrEmpty(last) && hasScene(last))
                return last;

            // 2) Otherwise fallback to newest profile that has a scene
            GlobalProfile.ProfileEntry best = null;
            DateTime bestWhen = DateTime.MinValue;

            foreach (var key in ProfilePipeline.AllKeys)
            {
                if (!hasScene(key))
                    continue;

                var e = GetEntry(key);
                if (e == null)
                    continue;

                var when = e.lastSaveUtc != default ? e.lastSaveUtc : e.createdUtc;
                if (when > bestWhen)
                {
                    bestWhen = when;
                    best = e;
                }
            }

            return best?.key;
        }
        /// <summary>
        /// ProfilePipeline.Create returns the unique key, which can differ from baseName, and
        /// selects it in the index. The runtime is switched afterwards. If that switch fails, the
        /// failure is only logged and the key is still returned.
        /// </summary>
        public static string CreateNewProfile(string baseName = "Profile")
        {
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "Profile";

            var unique = ProfilePipeline.Create(baseName, select: true);
            try { CoreSaveSystem.ChangeProfile(unique); }
            catch (Exception e) { ASLog.Warn($"CreateNewProfile: ChangeProfile('{unique}') failed: {e.Message}"); }

            return unique;
        }

        public static string CreateNewProfileWithName(string desiredName)
        {
            // Same flow as CreateNewProfile, except the requested name is trimmed and blank input
            // becomes "Profile".
            var unique = ProfilePipeline.Create(string.IsNullOrWhiteSpace(desiredName) ? "Profile" : desiredName.Trim(),
                select: true);

            try { CoreSaveSystem.ChangeProfile(unique); }
            catch (Exception e) { ASLog.Warn($"CreateNewProfileWithName: ChangeProfile('{unique}') failed: {e.Message}"); }

            return unique;
        }

        /// <summary>
        /// Returns false for blank input or when the pipeline rejects the delete. After a delete,
        /// the runtime is switched to whatever the pipeline now reports as selected, so the runtime
        /// follows the index if the deleted profile was the current one. True is returned even when
        /// that switch fails.
        /// </summary>
        public static bool DeleteProfile(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = ProfilePaths.SanitizeKey(name.Trim());

            // 1) Borrar solo la entrada del indice
            if (!ProfilePipeline.Delete(name)) return false;

            // 2) asegurar runtime valido
            try
            {
                CoreSaveSystem.ChangeProfile(ProfilePipeline.Selected);
            }
            catch (Exception e)
            {
                ASLog.Warn($"DeleteProfile: ChangeProfile failed: {e.Message}");
            }

            return true;
        }

        /// <summary>
        /// The order is: refuse StartKey, switch to StartKey, confirm the switch took effect, then
        /// delete the old key. The profile being deleted is therefore never the active runtime
        /// profile at the moment of deletion.
        /// </summary>
        public static bool DeleteSelected()
        {
            var key = Selected;
            if (string.IsNullOrWhiteSpace(key)) return false;
            key = ProfilePaths.SanitizeKey(key);

            // NO permitir borrar Default, y ademas lo movemos antes de borrar el actual
            if (IsStart(key))
            {
                ASLog.Warn("[ProfileStorage] DeleteSelected ignored: cannot delete Default.");
                return false;
            }

            // mover runtime a Default ANTES de borrar
            SetSelected(StartKey);

            // si por algun motivo seguimos en el perfil a borrar, abortar
            if (string.Equals(Selected, key, StringComparison.OrdinalIgnoreCase))
            {
                ASLog.Warn($"[ProfileStorage] DeleteSelected aborted: still selected '{key}'.");
                return false;
            }

            // borra SOLO el perfil seleccionado
            return DeleteProfile(key);
        }

        public static void ReconcileIndexWithStorage()
        {
            ProfilePipeline.ReconcileIndexWithStorage();
        }


        private static bool TryResolveLastScene(string key, out string scene)
        {
            // scene is null whenever the method returns false. Each source is used only when it
            // yields a non-empty name, and later sources are only consulted when earlier ones come
            // back empty.
            scene = null;
            if (string.IsNullOrEmpty(key)) return false;

            // 1) prefer perfil tocado desde el engine (active y background)
            if (CoreSaveSystem.TryGetLastSceneName(key, out var engineScene) && !string.IsNullOrEmpty(engineScene))
            {
                scene = engineScene;
                return true;
            }

            // 2) fallback legacy: indice
            var e = GetEntry(key);
            if (!string.IsNullOrEmpty(e?.lastSceneName))
            {
                scene = e.lastSceneName;
                return true;
            }

            // 3) fallback ultra legacy: mirar la key plana del runtime actual
            var peek = SceneUtilityEx.PeekLastScene(key, false);
            if (!string.IsNullOrEmpty(peek))
            {
                scene = peek;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unknown keys are ignored. The display name is written, and the index change announced,
        /// only when the catalog returns a non-empty name that differs from the current one by
        /// ordinal (case-sensitive) comparison. Repeated calls with the same scene therefore do not
        /// raise change notifications.
        /// </summary>
        public static void RefreshDisplayNameFromCatalog(string key, string sceneNameOrPath)
        {
            key = ProfilePaths.SanitizeKey(key);
            var e = IndexAsset.Find(key);
            if (e == null) return;

            var friendly = SceneProfileCatalog.ResolveDisplayNameForScene(sceneNameOrPath);
            if (!string.IsNullOrEmpty(friendly) && !string.Equals(e.displayName, friendly, StringComparison.Ordinal))
            {
                e.displayName = friendly;
                ProfilePipeline.NotifyIndexChanged();
            }
        }

        // ========= RAM SECRET BACKUP HELPERS (DEFAULT -> real profile) =========

        // The slots CoreSaveSystem's RAM session writes and reads: the payload, the legacy plain JSON
        // and the KeyM blob.
        private static string RamKey_Payload(string profile)     => $"{RamPrefix}/{profile}/ProfilePayload";
        /// <summary>
        /// Keys take the form RamPrefix/profile/slot; for a profile "Slot1" the payload slot is
        /// "HSE/Profile/Slot1/ProfilePayload". The stamp key below is flat instead:
        /// "HSE/ProfileStamp/Slot1".
        /// </summary>
        private static string RamKey_Json(string profile)        => $"{RamPrefix}/{profile}/ProfileJson";
        private static string RamKey_KeyM(string profile)        => $"{RamPrefix}/{profile}/ProfileKeyM";
        private static string RamKey_KeyMPrev(string profile)     => $"{RamPrefix}/{profile}/KeyMPrev";
        private static string RamKey_ProfileStamp(string profile) => RamKey_ProfileStampPrefix + profile;

        // Usa LastSavedProfile y ProfileStamp para escoger el mejor source.
        private static bool TryPickBestRamSourceProfile(out string profile)
        {
            profile = null;

            // 1) preferir LastSavedProfile si tiene secret real (ignorar Default por si acaso)
            if (Json.TryGetJson(RamKey_LastSavedProfile, out var last) && !string.IsNullOrEmpty(last))
            {
                last = ProfilePaths.SanitizeKey(last);
                if (!IsStart(last) && HasRamSecretFor(last))
                {
                    profile = last;
                    return true;
                }
            }

            // 2) si no, buscar el ProfileStamp mas reciente que tenga secret real
            long best = -1;
            string bestProfile = null;

            foreach (var k in Json.GetKeysSnapshot())
            {
                if (k == null) continue;
                if (!k.StartsWith(RamKey_ProfileStampPrefix, StringComparison.Ordinal)) continue;

                // The profile name is the part of the key after the stamp prefix.
                // "HSE/ProfileStamp/Slot1" gives "Slot1", which is then sanitized.
                var prof = k.Substring(RamKey_ProfileStampPrefix.Length);
                if (string.IsNullOrEmpty(prof)) continue;

                prof = ProfilePaths.SanitizeKey(prof);
                if (IsStart(prof)) continue;

                if (!Json.TryGetJson(k, out var stampStr)) continue;
                if (!long.TryParse(stampStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stamp)) continue;

                if (!HasRamSecretFor(prof)) continue;

                if (stamp > best)
                {
                    best = stamp;
                    bestProfile = prof;
                }
            }

            if (!string.IsNullOrEmpty(bestProfile))
            {
                profile = bestProfile;
                return true;
            }

            return false;
        }
        
        // ========= RAM PLAIN SNAPSHOT HELPERS (NTFS MIRROR) =========
        private static string RamKey_ProfileJson(string profile) => $"HSE/Profile/{ProfilePaths.SanitizeKey(profile)}/ProfileJson";
        private static string RamKey_PlainHash(string profile)   => $"HSE/Profile/{ProfilePaths.SanitizeKey(profile)}/PlainHash";

        private static bool HasRamPlainSnapshotFor(string profile)
        {
            profile = ProfilePaths.SanitizeKey(profile);
            // Counts only as present when the stored size is greater than zero, so an empty stored
            // value does not count.
            return RamVault.Json.TryGetSizeBytes(RamKey_ProfileJson(profile), out var bytes) && bytes > 0;
        }

        private static bool CopyRamPlainSnapshot(string srcProfile, string dstProfile)
        {
            if (string.IsNullOrWhiteSpace(srcProfile) || string.IsNullOrWhiteSpace(dstProfile))
                return false;

            srcProfile = ProfilePaths.SanitizeKey(srcProfile);
            dstProfile = ProfilePaths.SanitizeKey(dstProfile);

            // When source and destination are the same key, nothing is copied, and the result only
            // reports whether that profile already has a snapshot.
            if (string.Equals(srcProfile, dstProfile, StringComparison.OrdinalIgnoreCase))
                return HasRamPlainSnapshotFor(srcProfile);

            if (!RamVault.Json.TryGetJson(RamKey_ProfileJson(srcProfile), out var srcJson) || string.IsNullOrEmpty(srcJson))
                return false;

            // The source is only read. The destination gets the same JSON text, plus a hash
            // computed from that text, so the two slots stay consistent.
            RamVault.Json.SetJson(RamKey_ProfileJson(dstProfile), srcJson);

            // PlainHash: Hash128.Compute(plainJson).ToString()
            var h = Hash128.Compute(srcJson).ToString();
            RamVault.Json.SetJson(RamKey_PlainHash(dstProfile), h);

            return true;
        }

        /// <summary>
        /// Si el usuario esta en Default (en RAM), crear un perfil real y copiarle el secret RAM.
        /// No borra Default.
        /// </summary>
        public static bool PromoteDefaultSaveSlotFromRam(string baseName = "Profile", bool flushToDisk = true)
        {
            if (!IsStart(Selected))
                return false;

            // 1) source: prefer explicit Default
            string src = null;

            // StartKey's own RAM secret is preferred. TryPickBestRamSourceProfile is only
            // consulted when StartKey has none.
            if (HasRamSecretFor(StartKey))
            {
                src = StartKey;
            }
            else if (!TryPickBestRamSourceProfile(out src))
            {
                // si no hay nada en RAM, aun asi crea un perfil para no quedarse atrapado en Default
                var fallback = ProfilePipeline.Create(baseName, select: false);
                SetSelected(fallback);
                ASLog.Warn($"[ProfileStorage] PromoteDefaultSaveSlotFromRam: No RAM backup found. Created '{fallback}' anyway.");
                return true;
            }

            // 2) crear dest y copiar RAM secret backup
            var dest = ProfilePipeline.Create(baseName, select: false);

            CopyRamSecretBackup(src, dest);

            // 3) opcional: flush a disco al profile nuevo
            if (flushToDisk)
            {
                try
                {
                    // The RAM copy stays after the write; a failure is only logged and promotion
                    // still proceeds.
                    if (!CoreSaveSystem.FlushRamSecretToDisk(dest))
                        ASLog.Warn($"[ProfileStorage] PromoteDefaultSaveSlotFromRam: FlushRamSecretToDisk failed for '{dest}'.");
                }
                catch (Exception e)
                {
                    ASLog.Warn($"[ProfileStorage] PromoteDefaultSaveSlotFromRam: FlushRamSecretToDisk threw for '{dest}': {e.Message}");
                }
            }

            // 4) mover el runtime al nuevo profile (y actualizar indice)
            SetSelected(dest);

            ASLog.Log($"[ProfileStorage] Promoted Default -> '{dest}' using RAM backup from '{src}'.");
            return true;
        }

        /// <summary>
        /// Garantiza que el perfil target NO sea Default al momento de guardar.
        /// Si target es Default, promociona.
        /// </summary>
        public static string EnsureWritableProfileForSave(string requestedProfile, string baseName = "Profile")
        {
            var p = ProfilePaths.SanitizeKey(requestedProfile);
            if (string.IsNullOrWhiteSpace(p)) p = StartKey;

            if (!IsStart(p))
                return p;

            if (PromoteDefaultSaveSlotFromRam(baseName, flushToDisk: true))
                return Selected;

            try
            {
                var dest = ProfilePipeline.Create(baseName, select: false);
                SetSelected(dest);

                if (string.Equals(Selected, dest, StringComparison.OrdinalIgnoreCase))
                {
                    ASLog.Log($"[ProfileStorage] EnsureWritableProfileForSave fallback created/switched to '{dest}'.");
                    return dest;
                }
            }
            catch (Exception e)
            {
                ASLog.Warn($"[ProfileStorage] EnsureWritableProfileForSave fallback failed: {e.Message}");
            }

            return p;
        }

        /// <summary>
        /// True if RAM has any "secret" payload for this profile (ProfilePayload/ProfileJson).
        /// </summary>
        private static bool HasRamSecretFor(string profile)
        {
            if (string.IsNullOrEmpty(profile)) return false;

            // Only ProfilePayload and ProfileJson count; KeyM entries alone do not mark a profile as
            // having a backup.
            if (RamVault.Json.TryGetSizeBytes(RamKey_Payload(profile), out var payloadBytes) && payloadBytes > 0) return true;
            if (RamVault.Json.TryGetSizeBytes(RamKey_Json(profile), out var jsonBytes) && jsonBytes > 0) return true;

            return false;
        }

        /// <summary>
        /// Does nothing for empty keys or when source and destination are the same profile. Each of
        /// the four slots is copied when the source has a non-empty value and removed from the
        /// destination otherwise, so no stale slot survives. The fresh stamp and the
        /// LastSavedProfile marker make the destination the first choice of
        /// TryPickBestRamSourceProfile afterwards.
        /// </summary>
        private static void CopyRamSecretBackup(string srcProfile, string dstProfile)
        {
            if (string.IsNullOrEmpty(srcProfile) || string.IsNullOrEmpty(dstProfile)) return;

            srcProfile = ProfilePaths.SanitizeKey(srcProfile);
            dstProfile = ProfilePaths.SanitizeKey(dstProfile);
            if (string.Equals(srcProfile, dstProfile, StringComparison.OrdinalIgnoreCase)) return;

            // copiar solo claves existentes
            CopyKeyOrRemove(RamKey_Payload(srcProfile), RamKey_Payload(dstProfile));
            CopyKeyOrRemove(RamKey_Json(srcProfile), RamKey_Json(dstProfile));
            CopyKeyOrRemove(RamKey_KeyM(srcProfile), RamKey_KeyM(dstProfile));
            CopyKeyOrRemove(RamKey_KeyMPrev(srcProfile), RamKey_KeyMPrev(dstProfile));

            // stamp para que el sistema lo considere "el mas reciente" en RAM
            var nowStamp = DateTime.UtcNow.Ticks;
            RamVault.Json.SetJson(RamKey_ProfileStamp(dstProfile), nowStamp.ToString(CultureInfo.InvariantCulture));

            // marcar lastSaved a dest
            Json.SetJson(RamKey_LastSavedProfile, dstProfile);
        }

        /// <summary>
        /// A missing or empty source value removes the destination key instead of writing an empty
        /// string.
        /// </summary>
        private static void CopyKeyOrRemove(string srcKey, string dstKey)
        {
            if (Json.TryGetJson(srcKey, out var v) && !string.IsNullOrEmpty(v))
                Json.SetJson(dstKey, v);
            else
                Json.Remove(dstKey);
        }
    }
}

/*
 * Restores one AutoSaveComponents manager from a profile snapshot held in the in-memory RamVault,
 * and copies such a snapshot to disk. The load path sanitizes the profile name, reads the payload
 * (recreating the vault and retrying once if it was disposed), parses a ProfileSave, and picks a
 * scene block and then a manager block. It then drops components flagged as removed, normalizes
 * and dedupes reflection entries, rehydrates objects, and hands hook data to the manager. Finally
 * it starts an AsyncApplyRunner whose batch settings come from the manager and may be overridden
 * by the caller. The flush path reads the per-profile payload, decrypts it when encryption is
 * enabled, checks KeyM, parses it, and passes the container to WriteContainer.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Linq;
using Debug = UnityEngine.Debug;

namespace VallaNo.Runtime
{
    public static partial class CoreSaveSystem
    {
        /// <summary>
        /// Starts an asynchronous apply rather than finishing the load inline, so the components
        /// change over later frames. onCompleted fires either when the runner completes or on one
        /// of the early exits below. With fieldByField true, the runner applies small fixed
        /// batches; when it is false, the manager's batch policy is kept unless an override is
        /// given.
        /// </summary>
        public static void LoadManagerByFields_FromRam(
            string profileName,
            AutoSaveComponents mgr,
            bool skipIfSceneMismatch = true,
            Action<AutoSaveComponents> onCompleted = null,
            bool fieldByField = true,
            float? msPerFrameOverride = null,
            int? fixedBatchOverride = null)
        {
            // A null manager returns before the try, so neither onCompleted nor the timing log in
            // the finally block runs.
            if (mgr == null) return;
            // Both lists are made non-null because the removal pass and the rehydrate calls below
            // read and modify them.
            if (mgr.componentList == null) mgr.componentList = new List<Component>();
            if (mgr.componentProfiles == null) mgr.componentProfiles = new List<ComponentProfile>();

            var cfg = AutoSaveConfig.Instance;
            var sw = Stopwatch.StartNew();

            // A name that is blank after sanitizing falls back to DefaultProfileKey, so the load
            // never uses an empty key.
            profileName = ProfilePaths.SanitizeKey(profileName);
            if (string.IsNullOrWhiteSpace(profileName))
                profileName = DefaultProfileKey;

            // A skipped load is logged and still completes, so a caller waiting on onCompleted is
            // never left hanging.
            void Abort(string reason)
            {
                var c = new SaveContext { profileName = profileName, cfg = cfg, onCompleted = onCompleted, mgr = mgr };
                LogSkip(reason, ref c);
            }

            try
            {
                // Cancels any runner already tied to this manager before StartFor creates a new
                // one further down.
                AsyncApplyRunner.CancelFor(mgr);

                // The manager's own scene names its block, as on save; beside an additive scene
                // or after a switch it is not the active one.
                var activeScene = mgr.gameObject.scene.name;

                // ---------------------- RAM READ ----------------------
                string payloadJson;
                bool payloadIsEncrypted;
                bool keyMPassed;
                bool keyMVerified = false;

                try
                {
                    // A false result means no snapshot exists for the key. A true result with
                    // keyMPassed false means the KeyM check rejected the payload, so nothing is
                    // applied.
                    if (!TryLoadProfileFromRamInline(profileName, out payloadJson, out payloadIsEncrypted, out keyMPassed, out keyMVerified, cfg)) 
                    {   
                        Abort("No RAM snapshot found");
                        return;
                    }

                    if (!keyMPassed) 
                    {
                        Abort("KeyM blocked load for RAM snapshot");
                        return;
                    }
                }
                catch (ObjectDisposedException)
                {
                    ASLog.Warn($"[RAM Load] RamVault.Json was disposed while reading profile '{profileName}'. Recreating and retrying once.");                    
                    try
                    {
                        // Only ObjectDisposedException leads to a retry. The vault is recreated
                        // once, and any exception during that retry ends the load with an error
                        // log.
                        RamVault.RecreateJson();

                        if (!TryLoadProfileFromRamInline(profileName, out payloadJson, out payloadIsEncrypted, out keyMPassed, out keyMVerified, cfg)) 
                        {
                            Abort("No RAM snapshot found after vault recreate");
                            return;
                        }

                        if (!keyMPassed) 
                        {
                            Abort("KeyM blocked load for RAM snapshot (after vault recreate)");
                            return;
                        }
                    }
                    catch (Exception ex2)
                    {
                        ASLog.Error($"[RAM Load] Retry after RamVault recreate failed for profile '{profileName}': {ex2}");
                        // Every early return after a failed read or parse still calls onCompleted,
                        // so callers waiting on it are not left hanging; Abort does the same.
                        onCompleted?.Invoke(mgr);
                        return;
                    }
                }

                // ---------------------- PARSE & APPLY ----------------------
                ProfileSave container;
                // Both a thrown parse error and a null result end the load without touching the
                // manager.
                try { container = JsonUtility.FromJson<ProfileSave>(payloadJson); }
                catch (Exception ex)
                {
                    ASLog.Warn($"[RAM Load] Malformed ProfileSave JSON in RAM for '{profileName}': {ex.Message}");
                    onCompleted?.Invoke(mgr);
                    return;
                }

                if (container == null)
                {
                    ASLog.Warn($"[RAM Load] ProfileSave is null in RAM for '{profileName}'.");
                    onCompleted?.Invoke(mgr);
                    return;
                }

                // The migration runs before the scene lookup, so blocks it adjusts for activeScene
                // can be found by FindSceneForLoad.
                MigrateLegacyManagers(container, activeScene);

                // When skipIfSceneMismatch is true, only a block named after the manager's scene is
                // accepted.
                var scene = FindSceneForLoad(container, activeScene, skipIfSceneMismatch);
                if (scene == null)
                {
                    ASLog.Log($"[RAM Load] No scene block for '{activeScene}' (strict={skipIfSceneMismatch}) in RAM profile '{profileName}'.");
                    onCompleted?.Invoke(mgr);
                    return;
                }

                // FindManagerInScene matches on ManagerGuid. If the scene block holds exactly one
                // manager, that block is used even when its guid differs.
                var ms = FindManagerInScene(scene, mgr.ManagerGuid);
                if (ms == null)
                {
                    ASLog.Log($"[RAM Load] No block for Manager {mgr.ManagerGuid} in scene '{scene.sceneName}' (RAM profile '{profileName}').");
                    onCompleted?.Invoke(mgr);
                    return;
                }

                // ---------------------- Remove submanagers flagged as removed ----------------------
                if (ms.removedComponentGuids != null && mgr.componentProfiles != null)
                {
                    // The loop walks backwards, so RemoveAt does not shift the indexes still to be
                    // visited. Each matching profile is flagged isRemoved before it leaves the
                    // list. Guids are compared ordinally, which makes the match case-sensitive.
                    var removeSet = new HashSet<string>(ms.removedComponentGuids, StringComparer.Ordinal);
                    for (int i = mgr.componentProfiles.Count - 1; i >= 0; i--)
                    {
                        var cp = mgr.componentProfiles[i];
                        if (cp != null && !string.IsNullOrEmpty(cp.guid) && removeSet.Contains(cp.guid))
                        {
                            cp.isRemoved = true;
                            mgr.componentProfiles.RemoveAt(i);
                        }
                    }
                    // The `!c` test uses Unity's object bool operator, so both null entries and
                    // destroyed components are removed.
                    mgr.componentList?.RemoveAll(c => !c);
                }

                // ---------------------- Clean + rehydrate objects/components ----------------------
                {
                    var objs = ms.objects;
                    foreach (var o in objs ?? Enumerable.Empty<ObjectSave>())
                    {
                        foreach (var cs in o.components ?? Enumerable.Empty<ComponentSave>())
                        {
                            // Components with no reflection entries are left untouched and skip
                            // normalization.
                            if (cs?.reflectionData?.entries == null) continue;

                            // Component type name (AQN flavor) from key "<guid>|<type>"
                            string tAqn = null;
                            // For compKey "abc|UnityEngine.MeshRenderer, UnityEngine", parts[1] is
                            // "UnityEngine.MeshRenderer, UnityEngine". With no '|' in the key,
                            // tAqn stays null.
                            var parts = cs.compKey?.Split('|');
                            if (parts != null && parts.Length >= 2) tAqn = parts[1];

                            // Lists under 64 entries are cleaned inline. Lists of 64 or more go to
                            // NormalizeAndDedupeEntries. In either case, the first entry for a
                            // canonical path wins and later duplicates are dropped.
                            if (cs.reflectionData.entries.Count < 64)
                            {
                                var seen = new HashSet<string>(StringComparer.Ordinal);
                                var cleaned = new List<JsonMemberEntry>(cs.reflectionData.entries.Count);

                                foreach (var e in cs.reflectionData.entries)
                                {
                                    if (e == null || string.IsNullOrEmpty(e.path)) continue;
                                    // Paths starting with "__" skip renderer normalization but are
                                    // still deduped by their exact path.
                                    if (e.path.StartsWith("__", StringComparison.Ordinal)) { if (seen.Add(e.path)) cleaned.Add(e); continue; }

                                    // When two entries normalize to the same canonical path, the
                                    // first one kept decides the stored type and valueJson.
                                    var canon = NormalizeRendererPathByTypeAqn(tAqn, e.path);
                                    if (!seen.Add(canon)) continue;

                                    // A renamed path gets a new entry with the same type and
                                    // value, so the original JsonMemberEntry object is not
                                    // modified.
                                    if (canon == e.path) cleaned.Add(e);
                                    else cleaned.Add(new JsonMemberEntry { path = canon, type = e.type, valueJson = e.valueJson });
                                }

                                cs.reflectionData.entries = cleaned;
                            }
                            else
                            {
                                NormalizeAndDedupeEntries(cs, tAqn);
                            }
                        }
                    }

                    // Objects are deduped by guid before rehydration, so each saved object is
                    // matched against the manager's lists at most once.
                    DeduplicateObjectsByGuid(ms);
                    AutoSaveRehydrateUtility.RehydrateManagerObjects(ms, mgr.componentList, mgr.componentProfiles, destructiveOps: true);
                    AutoSaveRehydrateUtility.PruneEmptyArtifacts(mgr.componentProfiles, mgr.componentList);
                    // ClearData is looked up by reflection as a public or non-public static
                    // method. If it is absent, the null-conditional skips the call, and any
                    // exception is swallowed so the load goes on. It runs before SetHookData.
                    try { typeof(AutoSaveHookRegistry).GetMethod("ClearData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.Invoke(null, null); } catch { }
                    // When the block has no hooks list, SetHookData is not called at all.
                    if (ms.hooks != null)
                    {
                        var hookDataList = new List<HookDataEntry>(ms.hooks.Count);
                        foreach (var hookSave in ms.hooks)
                        {
                            hookDataList.Add(new HookDataEntry
                            {
                                hookGuid = hookSave.guid,
                                jsonPayload = hookSave.json
                            });
                        }
                        mgr.SetHookData(hookDataList);
                    }
                    // ---------------------- Start async apply ----------------------
                    var safe = BuildRunnerSafeCopy(ms);

                    var ctrl = mgr.batch;
                    // StartFor receives the manager's batch settings, and the lines below then
                    // copy the rest of the inspector policy onto the runner.
                    var runner = AsyncApplyRunner.StartFor(mgr, safe, ctrl.fixedBatchSize, ctrl.msPerFrame, ctrl.logTimings);

                    // Mirror inspector policy
                    runner.autoBatch = ctrl.autoBatch;
                    runner.targetFrames = ctrl.targetFrames;
                    runner.minBatch = ctrl.minBatch;
                    runner.maxBatch = ctrl.maxBatch;
                    runner.fixedBatchSize = ctrl.fixedBatchSize;

                    // In field-by-field mode the batch defaults to 1 and is clamped to 1..1024,
                    // and the frame budget defaults to 0.75 ms with a floor of 0.25 ms. For
                    // example, overrides of 5000 and 0.1 become 1024 and 0.25.
                    if (fieldByField)
                    {
                        runner.autoBatch = false;
                        runner.fixedBatchSize = Mathf.Clamp(fixedBatchOverride ?? 1, 1, 1024);
                        runner.msPerFrame = Mathf.Max(0.25f, msPerFrameOverride ?? 0.75f);
                    }
                    else
                    {
                        // Here overrides apply only when supplied. A batch override turns
                        // autoBatch off and is raised to at least 1, with no upper cap.
                        if (msPerFrameOverride.HasValue) runner.msPerFrame = Mathf.Max(0.25f, msPerFrameOverride.Value);
                        if (fixedBatchOverride.HasValue) { runner.autoBatch = false; runner.fixedBatchSize = Mathf.Max(1, fixedBatchOverride.Value); }
                    }                    
                    // The callback is attached after StartFor; a runner that already finished
                    // inside StartFor raised Completed before this, so it is called here instead.
                    if (onCompleted != null) { if (runner.IsDone) onCompleted(mgr); else runner.Completed += onCompleted; }
                  
                    // VERIFIED means the KeyM check ran and matched. SKIPPED/ABSENT means the
                    // config asks for verification but it did not happen. OFF means verification
                    // is disabled or there is no config.
                    var kmInfo = keyMVerified
                        ? "VERIFIED"
                        : ((cfg != null && cfg.keyMVerifyOnLoad) ? "SKIPPED/ABSENT" : "OFF");

                    ASLog.Log($"[RAM Load] Started apply from RAM profile '{profileName}' (Payload={(payloadIsEncrypted ? "ENC" : "PLAIN")}, KeyM={kmInfo}).");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from anywhere in the load, including the apply setup, end here and
                // still call onCompleted.
                ASLog.Error($"LoadManagerByFields_FromRam failed: {ex}");
                onCompleted?.Invoke(mgr);
                return;
            }
            finally
            {
                // The finally block also runs on the early returns inside the try, so every load
                // past the null check logs its elapsed time. It logs SceneManager's active scene,
                // which can differ from the manager's own scene used for the lookup.
                sw.Stop();
                ASLog.Log($"LoadManagerByFields_FromRam finished in {sw.ElapsedMilliseconds} ms " +
                          $"(profile='{profileName}', scene='{SceneManager.GetActiveScene().name}', manager={mgr?.ManagerGuid})");

            }

            // --- Local helpers ---
            // In non-strict mode the fallback order is: the active scene, then lastSceneName, then
            // the only block, then the first non-null block.
            SceneSave FindSceneForLoad(ProfileSave profile, string activeSceneName, bool strictToActive)
            {
                // Example: with blocks for A and B, active scene C and lastSceneName B, non-strict
                // mode returns B and strict mode returns null.
                if (profile?.scenes == null || profile.scenes.Count == 0) return null;

                var found = profile.scenes.FirstOrDefault(s => s != null && s.sceneName == activeSceneName);
                if (found != null) return found;
                if (strictToActive) return null;

                if (!string.IsNullOrEmpty(profile.lastSceneName))
                {
                    found = profile.scenes.FirstOrDefault(s => s != null && s.sceneName == profile.lastSceneName);
                    if (found != null) return found;
                }

                // A lone block is returned as is, even if it is null. With several blocks, the
                // first non-null one is taken.
                if (profile.scenes.Count == 1) return profile.scenes[0];
                return profile.scenes.FirstOrDefault(s => s != null);
            }

            ManagerSave FindManagerInScene(SceneSave sceneBlock, string managerGuid)
            {
                if (sceneBlock?.managers == null || sceneBlock.managers.Count == 0) return null;

                var found = sceneBlock.managers.FirstOrDefault(m => m != null && m.managerGuid == managerGuid);
                if (found != null) return found;

                // With several managers and no guid match, null is returned, so no block is picked
                // by position.
                return sceneBlock.managers.Count == 1 ? sceneBlock.managers[0] : null;
            }
        }


        /// <summary>
        /// Returns true only after WriteContainer has been called with a parsed, non-null
        /// container. Every other path logs and returns false, including a KeyM rejection or any
        /// exception.
        /// </summary>
        public static bool FlushRamSecretToDisk(string profileName, bool usePrevIfMissing = true)
        {
            var cfg = AutoSaveConfig.Instance;
            // A missing config stops the flush before any vault access, because decryption and
            // KeyM checks both read it.
            if (cfg == null)
            {
                ASLog.Error("[RAM->Disk] AutoSaveConfig.Instance is null.");
                return false;
            }

            profileName = ProfilePaths.SanitizeKey(profileName);
            if (string.IsNullOrWhiteSpace(profileName))
            {
                ASLog.Error("[RAM->Disk] profileName is null/empty.");
                return false;
            }

            try
            {
                string payloadJson = null;
                bool hasPayload = false;

                // Primary (per-profile): ProfilePayload / ProfileKeyM  
                if (global::RamVault.Json.TryGetJson(RamKey_ProfilePayload(profileName), out var jsonB64) && !string.IsNullOrEmpty(jsonB64))
                {
                    // When encryption is off, or no decrypt method is found, the stored string is
                    // used as the JSON unchanged.
                    payloadJson = TryCallDecryptUtility(jsonB64, cfg);

                    // The lookup result is ignored. A null or empty blob makes VerifyKeyMIfPresent
                    // pass without checking.
                    global::RamVault.Json.TryGetJson(RamKey_ProfileKeym(profileName), out var keyMBlob);
                    if (!VerifyKeyMIfPresent(payloadJson, cfg, keyMBlob))
                    {
                        ASLog.Warn($"[RAM->Disk] Flush blocked for profile '{profileName}' due to KeyM failure.");
                        return false;
                    }
                    hasPayload = true;
                }
                else
                {
                    // Fallback: legacy per-profile key
                    if (global::RamVault.Json.TryGetJson(LegacyRamKey_ProfileJson(profileName), out var legacyJson) && !string.IsNullOrEmpty(legacyJson))
                    {
                        // The fallback value is parsed directly, with no decryption and no KeyM
                        // check.
                        payloadJson = legacyJson; // direct ProfileSave JSON
                        hasPayload = true;
                    }
                }

                if (!hasPayload)
                {
                    ASLog.Warn($"[RAM->Disk] No RAM snapshot found for profile '{profileName}'.");
                    return false;
                }

                ProfileSave container;
                try { container = JsonUtility.FromJson<ProfileSave>(payloadJson); }
                catch (Exception ex) { ASLog.Warn($"[RAM->Disk] Failed to parse ProfileSave for '{profileName}': {ex.Message}"); return false; }

                if (container == null)
                {
                    ASLog.Warn($"[RAM->Disk] ProfileSave is null for '{profileName}'.");
                    return false;
                }

                // The container is passed in already parsed, so the disk write receives a
                // ProfileSave object rather than the raw RAM string.
                WriteContainer(profileName, container, cfg);
                ASLog.Log($"[RAM->Disk] Flushed RAM snapshot to disk for profile '{profileName}'.");
                return true;
            }
            catch (Exception ex)
            {
                ASLog.Error($"[RAM->Disk] Flush failed for '{profileName}': {ex}");
                return false;
            }

            // --- Local helpers ---
            // RamVault JSON keys (per-profile).
            string RamKey_ProfilePayload(string p) => "HSE/Profile/" + ProfilePaths.SanitizeKey(p) + "/ProfilePayload";
            string RamKey_ProfileKeym(string p) => "HSE/Profile/" + ProfilePaths.SanitizeKey(p) + "/ProfileKeyM";
            // Legacy key we may still see:
            string LegacyRamKey_ProfileJson(string p) => "HSE/Profile/" + ProfilePaths.SanitizeKey(p) + "/ProfileJson";

            // The flag is read through TryGetBoolMember under two spellings, lower-case first. If
            // neither is found, encryption counts as off.
            bool IsEncryptionEnabled(AutoSaveConfig c)
            {
                if (c == null) return false;
                if (TryGetBoolMember(c, "useEncryption", out var enabled)) return enabled;
                if (TryGetBoolMember(c, "UseEncryption", out enabled)) return enabled;
                return false;
            }

            // BuildGUID yields null when the build GUID is empty, and Custom yields an empty
            // string when no custom value is set. Any other source gives null.
            string GetKeyMAad(AutoSaveConfig c)
            {
                if (c == null) return null;
                return c.keyMAadSource switch
                {
                    KeyMAadSource.BuildGUID => string.IsNullOrEmpty(Application.buildGUID) ? null : Application.buildGUID,
                    KeyMAadSource.Custom => (c.keyMCustomAad ?? string.Empty),
                    _ => null
                };
            }

            // Candidate types are tried in the listed order, and for the first type found, the
            // method names are tried in order. The first static method returning string that takes
            // (string, config-compatible type) or (string) is used. No match, or any exception,
            // returns the input unchanged.
            string TryCallDecryptUtility(string payload, AutoSaveConfig c)
            {
                try
                {
                    if (!IsEncryptionEnabled(c)) return payload;

                    // A bare type name passed to Type.GetType is searched only in the calling
                    // assembly and the core library.
                    var type = Type.GetType("VallaNo.Runtime.BinaryEncryptionUtility", throwOnError: false)
                             ?? Type.GetType("BinaryEncryptionUtility", throwOnError: false)
                             ?? Type.GetType("VallaNo.Runtime.EncryptionUtility", throwOnError: false)
                             ?? Type.GetType("EncryptionUtility", throwOnError: false);

                    if (type == null) return payload;

                    var names = new[] { "DecryptFromBase64", "DecryptString", "DecryptText", "Decrypt" };
                    foreach (var name in names)
                    {
                        var m = type.GetMethod(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                        if (m == null || m.ReturnType != typeof(string)) continue;

                        var ps = m.GetParameters();
                        // IsInstanceOfType accepts a parameter declared as AutoSaveConfig or as
                        // any base type or interface it implements.
                        if (ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType.IsInstanceOfType(c))
                            return (string)m.Invoke(null, new object[] { payload, c });

                        if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                            return (string)m.Invoke(null, new object[] { payload });
                    }
                    return payload;
                }
                catch { return payload; }
            }

            // Passes when there is no config, when verification is off, or when the blob is empty.
            // A failed match blocks the flush only when keyMFailBlocksLoad is set. Exceptions are
            // logged and treated as a pass.
            bool VerifyKeyMIfPresent(string plainJson, AutoSaveConfig c, string keymBlob)
            {
                try
                {
                    if (c == null) return true;
                    if (!c.keyMVerifyOnLoad) return true;
                    if (string.IsNullOrEmpty(keymBlob)) return true;

                    string aad = GetKeyMAad(c);
                    // Configuration runs before VerifyText, so the check uses the current config
                    // settings.
                    ConfigureKeyMIfNeeded(c);
                    if (!KeyM.VerifyText(plainJson, keymBlob, aad, out int line, out int idx))
                    {
                        ASLog.Warn($"[RAM->Disk] KeyM verification FAILED (line {line}, index {idx}).");
                        if (c.keyMFailBlocksLoad) return false;
                        ASLog.Warn("[RAM->Disk] Proceeding despite KeyM failure (per config).");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    ASLog.Warn($"[RAM->Disk] KeyM verify error: {ex.Message} (continuing).");
                    return true; // non-fatal
                }
            }
        }
    }
}

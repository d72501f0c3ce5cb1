using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static RamVault;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Rebuilds profile buttons from ProfileStorage with robust sources:
    /// 1) In-RAM keys   -> RamVault key index (immediate, e.g., after StartNewGame)
    /// 2) Disk keys     -> ProfileStorage (legacy)
    /// 3) Index keys    -> GlobalProfile index (fallback)
    /// Auto-loads GlobalProfile and prevents duplicate/default children.
    ///
    /// Cloud (runner-free):
    /// - pumps one-shot at OnEnable
    /// - never uses Update/InvokeRepeating
    /// - optional one-shot rebuild after Steam becomes READY
    /// - pump-if-safe right before Rebuild() so Live Refresh sees latest index
    ///
    /// Robust Live Refresh:
    /// - StartNewGame can call RefreshNow() immediately after creating a save
    /// - RefreshNow() pumps + reconciles (optional) + rebuilds
    /// - optional "rebuild again next frame" and/or short delayed second rebuild
    /// </summary>
    public sealed class ProfileListView : MonoBehaviour
    {
        /// <summary>
        /// Parent that Rebuild clears and fills; every child under it is destroyed on each rebuild,
        /// so nothing else should live here.
        /// </summary>
        [SerializeField] private Transform contentRoot;
        [SerializeField] private ProfileButtonSlot slotPrefab;

        [Tooltip("Optional explicit GlobalProfile asset. If null, will load from Resources.")]
        [SerializeField] private GlobalProfile globalProfile;

        [SerializeField] private bool hideDefaultProfile = true;

        [Header("Cloud (runner-free)")]
        [SerializeField] private bool pumpCloudQueue = true;
        /// <summary>
        /// Caps for each on-demand pump; the queue is only ever drained in these short bursts, so a
        /// large backlog takes several refreshes to clear.
        /// </summary>
        [SerializeField] private int pumpMaxOps = 2;
        [SerializeField] private int pumpMaxMilliseconds = 4;

        [Tooltip("One-shot wait to rebuild after Steam becomes enabled (no continuous polling).")]
        [SerializeField] private float rebuildWhenCloudReadyTimeout = 2.0f; // seconds; 0 = disabled

        [Header("Robust Live Refresh")]
        [SerializeField] private bool rebuildAgainNextFrame = true;
        [SerializeField, Range(0f, 0.5f)] private float rebuildAgainAfterSeconds = 0.10f;

        /// <summary>
        /// Set once the cloud-ready rebuild has run, so re-enabling the view never starts that wait
        /// again for the life of this component.
        /// </summary>
        private bool _didCloudReadyRebuild = false;
        private Coroutine _cloudReadyCo;
        private Coroutine _delayedRefreshCo;

        // ---------------- Unity lifecycle ----------------

        private void Awake()
        {
            // Same lookup as OnEnable; Awake runs first so the index asset is assigned before
            // anything else on this object uses it.
            if (!globalProfile)
            {
                globalProfile =
                    Resources.Load<GlobalProfile>("GlobalProfile") ??
                    Resources.Load<GlobalProfile>("AutoSave/GlobalProfile");
            }

            if (globalProfile)
                ProfilePipeline.AssignIndexAsset(globalProfile, false);
        }

        /// <summary>
        /// Re-runs the asset lookup because a view enabled again after being disabled skips Awake.
        /// </summary>
        private void OnEnable()
        {
            // Make sure index asset is assigned for tooling (editor + runtime tools)
            if (!globalProfile)
            {
                globalProfile =
                    Resources.Load<GlobalProfile>("GlobalProfile") ??
                    Resources.Load<GlobalProfile>("AutoSave/GlobalProfile");
            }

            if (globalProfile)
                ProfilePipeline.AssignIndexAsset(globalProfile, false);

            // Ensure queue file is loaded (in case enable timing matters)
            CloudSyncQueue.Initialize();

            // 1) Immediate: pump + reconcile + rebuild
            RefreshNow(forceReconcile: true);

            // 2) Optional: rebuild again next frame (covers same-frame UI/cache edge cases)
            if (rebuildAgainNextFrame)
            {
                // Stops any pending delayed refresh so repeated enable calls leave only one chain
                // of follow-up rebuilds.
                if (_delayedRefreshCo != null) StopCoroutine(_delayedRefreshCo);
                _delayedRefreshCo = StartCoroutine(RefreshDelayed());
            }

            // 3) One-shot cloud-ready rebuild (covers the early-start Steam window)
            var cfg = AutoSaveConfig.Instance;
            // The wait only starts when the config uses cloud storage and the timeout is positive;
            // a zero timeout turns it off.
            if (ShouldUseCloud(cfg) && rebuildWhenCloudReadyTimeout > 0f && !_didCloudReadyRebuild)
            {
                if (_cloudReadyCo != null) StopCoroutine(_cloudReadyCo);
                _cloudReadyCo = StartCoroutine(RebuildOnceWhenCloudReady(cfg));
            }
        }

        /// <summary>
        /// Stops both coroutines and clears their handles, so a later OnEnable sees no stale
        /// references.
        /// </summary>
        private void OnDisable()
        {
            if (_cloudReadyCo != null)
            {
                StopCoroutine(_cloudReadyCo);
                _cloudReadyCo = null;
            }

            if (_delayedRefreshCo != null)
            {
                StopCoroutine(_delayedRefreshCo);
                _delayedRefreshCo = null;
            }
        }

        /// <summary>
        /// Runs after the immediate refresh in OnEnable: one rebuild on the next frame, then an
        /// optional third after a short real-time delay.
        /// </summary>
        private IEnumerator RefreshDelayed()
        {
            // Wait one frame -> second rebuild can pick up any index/queue updates applied in the same frame
            yield return null;

            RefreshNow(forceReconcile: true);

            // Optional: 3rd small second-chance rebuild (covers Steam/cache/async flush timing)
            if (rebuildAgainAfterSeconds > 0f)
            {
                // Real-time wait, so a paused timeScale of 0 never stalls the third rebuild.
                yield return new WaitForSecondsRealtime(rebuildAgainAfterSeconds);
                RefreshNow(forceReconcile: true);
            }

            // Cleared at the end so the next OnEnable doesn't try to stop a finished coroutine.
            _delayedRefreshCo = null;
        }

        /// <summary>
        /// Force a refresh from the same menu GameObject.
        /// Recommended flow: StartNewGame -> call RefreshNow() right after save is written.
        /// </summary>
        public void RefreshNow(bool forceReconcile = true)
        {
            // Order matters: pump first so queued work reaches the index, reconcile the index with
            // storage next, and only then list the keys.
            var cfg = AutoSaveConfig.Instance;

            // Pump so queue is converted into index/disk/cloud before listing
            if (pumpCloudQueue && ShouldUseCloud(cfg))
                CloudSyncQueue.Pump(cfg, pumpMaxOps, pumpMaxMilliseconds);

            if (forceReconcile)
                SafeReconcileIndex();

            Rebuild();
        }

        // ---------------- Cloud-ready one-shot rebuild ----------------

        private IEnumerator RebuildOnceWhenCloudReady(AutoSaveConfig cfg)
        {
            // Time is counted in unscaled seconds; for example, a 2 s timeout at 60 fps checks
            // about 120 frames, then gives up without rebuilding.
            float t = 0f;
            while (t < rebuildWhenCloudReadyTimeout && !SteamCloudUtility.IsEnabled())
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }

            // Checked again after the loop, because the loop also exits on timeout while cloud is
            // still off.
            if (SteamCloudUtility.IsEnabled() && !_didCloudReadyRebuild)
            {
                _didCloudReadyRebuild = true;

                if (pumpCloudQueue && ShouldUseCloud(cfg))
                    CloudSyncQueue.Pump(cfg, pumpMaxOps, pumpMaxMilliseconds);

                SafeReconcileIndex();
                Rebuild();
            }

            _cloudReadyCo = null;
        }

        // ---------------- Detection helpers ----------------

        /// <summary>
        /// Pull profile keys from RamVault’s in-RAM JSON index:
        /// - ProfileStorage writes "HSE/Profile/<Key>/meta"
        /// - This makes just-created saves visible even when ProfileStorage.All looks at disk and race timing hides it.
        /// </summary>
        private static List<string> CollectRamProfileKeys()
        {
            // Every failure in here is swallowed, so this returns an empty list rather than
            // throwing, and the other sources still fill the menu.
            var found = new List<string>();
            try
            {
                string[] all = RamVault.Json.GetKeysSnapshot();
                if (all == null || all.Length == 0) return found;

                const string ProfilePrefix = "HSE/Profile/";
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < all.Length; i++)
                {
                    var k = all[i];
                    if (string.IsNullOrEmpty(k)) continue;
                    if (!k.StartsWith(ProfilePrefix, StringComparison.OrdinalIgnoreCase)) continue;

                    // "HSE/Profile/Hero/meta" gives rest "Hero/meta", and the key is "Hero".
                    var rest = k.Substring(ProfilePrefix.Length); // "<Key>/meta"
                    int slash = rest.IndexOf('/');
                    // Skips keys with nothing after the prefix or with no further segment, for
                    // example "HSE/Profile/Hero" or "HSE/Profile//meta".
                    if (slash <= 0) continue;

                    var raw = rest.Substring(0, slash);
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    var key = ProfilePaths.SanitizeKey(raw);
                    // The set compares without case, so "Hero" and "hero" give a single button.
                    seen.Add(key);
                }

                found.AddRange(seen);
            }
            catch { /* best-effort only */ }

            return found;
        }

        // ---------------- Rebuild ----------------

        public void Rebuild()
        {
            // With either reference missing the view is left as it is, and existing buttons are
            // not cleared.
            if (!contentRoot || !slotPrefab) return;

            // Goes backwards over the children; Destroy is deferred to the end of the frame, so
            // the old children still count until then.
            for (int i = contentRoot.childCount - 1; i >= 0; i--)
                Destroy(contentRoot.GetChild(i).gameObject);

            var keys = CollectKeysRobust(); // union of disk + GlobalProfile + RAM index
            int spawned = 0;

            for (int i = 0; i < keys.Count; i++)
            {
                var key = keys[i];
                if (string.IsNullOrWhiteSpace(key)) continue;

                // Start profiles can be hidden here even though the collector may have returned
                // them.
                if (hideDefaultProfile && ProfileStorage.IsStart(key)) continue;

                var slot = Instantiate(slotPrefab, contentRoot);
                slot.Setup(key);
                spawned++;
            }

            // When every key was filtered out, for example when only the start profile exists and
            // is hidden, one "Default" button is still shown.
            if (spawned == 0)
            {
                var slot = Instantiate(slotPrefab, contentRoot);
                slot.Setup("Default");
            }
        }

        // ---------------- Robust collector ----------------

        private List<string> CollectKeysRobust()
        {
            // Sources:
            // 1) Disk keys (ProfileStorage)     : authoritative saved profiles
            // 2) Index keys (GlobalProfile)     : fallback when disk list hasn’t updated yet
            // 3) In-RAM profile keys            : reveals new saves immediately after StartNewGame
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Disk (authoritative)
            var disk = ProfileStorage.All;
            if (disk != null)
                for (int i = 0; i < disk.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(disk[i])) continue;
                    set.Add(ProfilePaths.SanitizeKey(disk[i]));
                }

            // 2) GlobalProfile index
            if (globalProfile != null && globalProfile.profiles != null)
            {
                for (int i = 0; i < globalProfile.profiles.Count; i++)
                {
                    var e = globalProfile.profiles[i];
                    if (e == null || string.IsNullOrWhiteSpace(e.key)) continue;
                    set.Add(ProfilePaths.SanitizeKey(e.key));
                }
            }

            // 3) In-RAM (new save appears immediately)
            var ramKeys = CollectRamProfileKeys();
            for (int i = 0; i < ramKeys.Count; i++)
                set.Add(ramKeys[i]);

            // Never returns an empty list; "Default" stands in when all three sources are empty.
            if (set.Count == 0)
            {
                set.Add("Default");
            }

            // Sorted without case, so the button order stays stable however the three sources
            // ordered their keys.
            var list = new List<string>(set);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        // ---------------- Small helpers ----------------

        private static void SafeReconcileIndex()
        {
            // Failures are logged, not rethrown, so a refresh always goes on to rebuild.
            try { ProfilePipeline.ReconcileIndexWithStorage(true); }
            catch (Exception ex)
            {
                ASLog.Warn($"[ProfileListView] ReconcileIndexWithStorage failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Cloud work is needed when any one of these three config options is set.
        /// </summary>
        private static bool ShouldUseCloud(AutoSaveConfig cfg)
        {
            if (cfg == null) return false;
            return cfg.alwaysWriteBoth
                   || cfg.saveTarget == SaveStorageTarget.SteamCloud
                   || cfg.enableCloudWithLocalFallback;
        }
    }
}

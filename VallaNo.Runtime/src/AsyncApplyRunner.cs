/*
 * Applies a saved manager snapshot to live components over several frames. A planner, normally on
 * a pool thread, turns the blob's reflection entries into PreSize and Write jobs on a concurrent
 * queue, and a main-thread coroutine drains that queue within a per-frame millisecond budget. The
 * planner pauses when the queue reaches the high-water mark and resumes once it falls to the
 * low-water mark. The drain loop resolves each job's component GUID against the manager's current
 * profiles and writes by reflection path, skipping values that are already close enough. A static
 * registry maps each manager to one runner; StartFor replaces any existing runner, and each runner
 * destroys its own GameObject once draining ends.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Manager-aware, throttled applier working on the snapshot captured at apply time.
    /// </summary>
    public sealed class AsyncApplyRunner : MonoBehaviour
    {
        #region Statics

        /// <summary>
        /// Entries are removed by CancelFor, by CancelAll, or by a runner's OnDestroy when the
        /// entry still points at that runner.
        /// </summary>
        private static readonly Dictionary<AutoSaveComponents, AsyncApplyRunner> s_active = new();

        #endregion Statics

        /// <summary>
        /// Destroy is deferred to the end of the frame, so the entry is removed here at once;
        /// StartFor can then register a replacement, and OnDestroy's identity check leaves that
        /// replacement in place.
        /// </summary>
        public static void CancelFor(AutoSaveComponents mgr)
        {
            // Unity's bool test treats a destroyed manager like null, so a destroyed manager does
            // nothing here.
            if (!mgr)
            {
                return;
            }

            if (s_active.TryGetValue(mgr, out var runner) && runner)
            {
                runner.Cancel();
                UnityEngine.Object.Destroy(runner.gameObject);
                s_active.Remove(mgr);
            }
        }

        /// <summary>
        /// Cancels and destroys every live runner from a copy of the registry values, then empties
        /// the registry, so each runner's later OnDestroy finds no entry to remove.
        /// </summary>
        public static void CancelAll()
        {
            foreach (var runner in s_active.Values.ToArray())
            {
                if (runner)
                {
                    runner.Cancel();
                    Destroy(runner.gameObject);
                }
            }

            s_active.Clear();
        }

        /// <summary>
        /// StartFor clamps this to at least twice queueLowWater and into 256..2^21; with the
        /// defaults, max(4096, 2048) keeps 4096.
        /// </summary>
        [Header("Planner Throttling")]
        [Tooltip("Planner pauses when queue reaches this size.")]
        public int queueHighWater = 4096;

        /// <summary>
        /// StartFor clamps this into 128..2^20 before the high-water mark is derived from it.
        /// </summary>
        [Tooltip("Planner resumes when queue drops below this size.")]
        public int queueLowWater = 1024;

        /// <summary>
        /// StartFor overwrites this with its maxMs argument, floored at 0.5. Each pass of the drain
        /// loop restarts its stopwatch and yields once the elapsed time reaches this value.
        /// </summary>
        [Header("Budget")]
        [Tooltip("Target max milliseconds to spend per frame applying values.")]
        public float msPerFrame = 6f;

        /// <summary>
        /// Only the starting size and the end-of-pass rebalancing depend on this; AdaptBatch
        /// resizes the batch after every pass that wrote something, so minBatch and maxBatch also
        /// bound a fixed batch once adapting starts.
        /// </summary>
        [Header("Batching")]
        [Tooltip("If true, compute batches automatically based on total jobs and targetFrames.")]
        public bool autoBatch = true;

        [Tooltip("Try to finish in roughly this many frames when autoBatch is ON.")]
        public int targetFrames = 10;

        [Tooltip("Minimum jobs to apply per frame (autoBatch).")]
        public int minBatch = 32;

        [Tooltip("Maximum jobs to apply per frame (autoBatch).")]
        public int maxBatch = 1024;

        /// <summary>
        /// StartFor overwrites this with its batch argument, floored at 1.
        /// </summary>
        [Tooltip("When autoBatch is OFF, use this fixed batch size.")]
        public int fixedBatchSize = 128;

        [Header("Debug")]
        public bool logTimings = false;

        /// <summary>
        /// Only the planner enqueues and only the drain coroutine dequeues. A component's PreSize
        /// jobs are enqueued ahead of its Write jobs.
        /// </summary>
        private readonly ConcurrentQueue<ApplyJob> _queue = new();
        /// <summary>
        /// Item count kept beside the queue with Interlocked calls; the planner's back-pressure and
        /// the drain loop's exit test both read this count, not the queue itself.
        /// </summary>
        private volatile int _queuedCount;
        private CancellationTokenSource _cts;
        private Task _planner;
        /// <summary>
        /// Set by the planner to the running number of Write jobs enqueued, and to at least 1 once
        /// planning ends; read on the main thread for batch sizing and the final log.
        /// </summary>
        private int _total;
        /// <summary>
        /// Counts every dequeued Write job, including jobs whose component is missing and jobs
        /// whose apply throws.
        /// </summary>
        private int _done;
        private AutoSaveComponents _mgr;
        private ManagerSave _mgrBlob;
        public AutoSaveComponents Owner => _mgr;

        /// <summary>
        /// False once the planner task has completed, and also when planning ran synchronously and
        /// _planner is null.
        /// </summary>
        public bool IsPlanning => _planner is { IsCompleted: false };

        public bool IsApplying { get; private set; }
        public bool IsDone { get; private set; }
        public int Total => _total;
        public int Done => _done;

        /// <summary>
        /// Because StartCoroutine runs a coroutine up to its first yield, when planning has already
        /// ended with nothing queued, DrainQueue finishes and Completed fires before this method
        /// returns.
        /// </summary>
        public static AsyncApplyRunner StartFor(AutoSaveComponents mgr, ManagerSave mgrBlob,
            int batch, float maxMs, bool log = false)
        {
            if (!mgr) throw new ArgumentNullException(nameof(mgr));
            if (mgrBlob == null) throw new ArgumentNullException(nameof(mgrBlob));

            // Cancel previous runner (if any) on this manager
            CancelFor(mgr);

            var go = new GameObject("[AutoSave AsyncApplyRunner]");
            DontDestroyOnLoad(go);
            var runner = go.AddComponent<AsyncApplyRunner>();
            runner._mgr = mgr;
            runner._mgrBlob = mgrBlob;
            runner.fixedBatchSize = Mathf.Max(1, batch);
            runner.msPerFrame = Mathf.Max(0.5f, maxMs);
            // minBatch is raised to at least 1 and maxBatch to at least minBatch, so the Clamp
            // calls in the drain loop always get a valid range.
            runner.minBatch = Mathf.Max(1, runner.minBatch);
            runner.maxBatch = Mathf.Max(runner.minBatch, runner.maxBatch);
            runner.queueLowWater = Mathf.Clamp(runner.queueLowWater, 128, 1 << 20);
            // Example: low 1024 and high 1500 give max(1500, 2048) = 2048. Pausing and resuming
            // are therefore separated by at least as many jobs as the low-water mark.
            runner.queueHighWater = Mathf.Clamp(Mathf.Max(runner.queueHighWater, runner.queueLowWater * 2), 256, 1 << 21);
            runner.logTimings = log;

            // Register as active for this manager
            s_active[mgr] = runner;

            runner.Begin();
            return runner;
        }

        private void Begin()
        {
            // The planner closure captures this local. Cancel setting _cts to null does not change
            // the source the planner holds and disposes.
            var cts = _cts = new CancellationTokenSource();
            try
            {
                // The planner runs on a pool thread. It reads only the saved blob and never
                // touches Unity objects, which is why that is allowed. It disposes the source
                // when it ends.
                _planner = Task.Run(() => { using (cts) PlanJobsBackground(cts.Token); });
            }
            catch (Exception ex)
            {
                // The fallback plans everything before draining starts and uses a token that is
                // never cancelled, so Cancel cannot stop it.
                ASLog.Warn($"Async planner disabled (fallback to main thread): {ex.GetType().Name}: {ex.Message}");
                _planner = null;
                // Fallback: plan on main thread
                PlanJobsBackground(System.Threading.CancellationToken.None);
            }

            // The coroutine lives on this component, so destroying its GameObject stops both this
            // coroutine and the nested DrainQueue.
            StartCoroutine(DrainWhenReady());
        }

        /// <summary>
        /// Raised once by DrainQueue after the last job, with the owning manager as argument;
        /// exceptions from handlers are swallowed.
        /// </summary>
        public event Action<AutoSaveComponents> Completed;

        /// <summary>
        /// Stops only the planner; the drain coroutine keeps applying what is queued until the
        /// GameObject is destroyed. Exceptions are swallowed because the planner disposes the
        /// source when it ends, and cancelling a disposed source throws ObjectDisposedException.
        /// </summary>
        public void Cancel()
        {
            try
            { _cts?.Cancel(); }
            catch
            {
            }

            // With the field cleared, later calls do nothing.
            _cts = null;
        }

        private void OnDestroy()
        {
            Cancel();

            // The identity check keeps a replacement registered by StartFor from being removed by
            // the old runner's deferred destruction.
            if (_mgr && s_active.TryGetValue(_mgr, out var r) && r == this)
                s_active.Remove(_mgr);
        }

        /// <summary>
        /// Waits a frame at a time until the planner has queued something or has finished. It then
        /// drains everything and destroys the host, which lets OnDestroy clear the registry entry.
        /// </summary>
        private IEnumerator DrainWhenReady()
        {
            while (IsPlanning && _queuedCount == 0)
                yield return null;

            yield return StartCoroutine(DrainQueue());
            Destroy(gameObject);
        }

        /// <summary>
        /// Main-thread half: applies jobs until the planner has ended and the count is zero, then
        /// sets IsDone and raises Completed.
        /// </summary>
        private IEnumerator DrainQueue()
        {
            IsApplying = true;

            var frameTimer = Stopwatch.StartNew();

            // 1) Build lookup of current runtime behaviours by comp GUID once (manager-scoped)
            var liveByGuid = new Dictionary<string, Component>(Mathf.Max(256, _mgr.componentProfiles.Count));
            // The lookup is built once, so profiles added while draining are not seen. Removed or
            // destroyed profiles are skipped, and a later profile with a duplicate GUID replaces
            // an earlier one.
            for (var i = 0; i < _mgr.componentProfiles.Count; i++)
            {
                var p = _mgr.componentProfiles[i];
                if (p == null || p.isRemoved || !p.component)
                    continue;
                liveByGuid[p.guid] = p.component;
            }

            // 2) Batch size: fixed or auto based on pending jobs
            var batchSize = ComputeInitialBatch();

            // 3) Feed loop. IsPlanning is read first: once it is false every job is counted, so a
            // planner that enqueues its last jobs and ends between the two reads cannot end the loop.
            while (IsPlanning || _queuedCount > 0)
            {
                // --- Priority: process any PreSize jobs at the head of the queue this frame ---
                frameTimer.Restart();
                // Only Write jobs count here, so a pass that handled only PreSize jobs leaves the
                // batch size unchanged.
                var writesThisFrame = 0;

                // Only the main thread dequeues, so the job seen by TryPeek is the one TryDequeue
                // removes. PreSize jobs run outside the batch limit so containers grow before
                // writes index into them.
                while (_queuedCount > 0 && _queue.TryPeek(out var maybePreSize) &&
                       maybePreSize.kind == JobKind.PreSize && _queue.TryDequeue(out var preSizeJob))
                {
                    Interlocked.Decrement(ref _queuedCount);
                    if (liveByGuid.TryGetValue(preSizeJob.guid, out var c) && c)
                    {
                        PreSizeMemberWithMaxIndex(c, preSizeJob.member, preSizeJob.maxIndex);
                    }

                    // Yielding inside this loop keeps a long run of resizes within the time
                    // budget.
                    if (frameTimer.Elapsed.TotalMilliseconds >= msPerFrame)
                    {
                        yield return null;
                        frameTimer.Restart();
                    }
                }

                // --- Budgeted processing for other jobs ---
                var steps = 0;
                while (steps < batchSize && _queuedCount > 0 && _queue.TryDequeue(out var job))
                {
                    Interlocked.Decrement(ref _queuedCount);

                    // Handle any PreSize that slipped through normal order
                    if (job.kind == JobKind.PreSize)
                    {
                        // A component's PreSize jobs follow the previous component's writes in the
                        // queue, so they can appear mid-batch; they are applied here without using
                        // up a step.
                        if (liveByGuid.TryGetValue(job.guid, out var c) && c)
                        {
                            PreSizeMemberWithMaxIndex(c, job.member, job.maxIndex);
                        }

                        if (frameTimer.Elapsed.TotalMilliseconds >= msPerFrame)
                        {
                            yield return null;
                            frameTimer.Restart();
                        }

                        continue;
                    }

                    // WRITE job
                    steps++;
                    // Every write counts; while the planner is running, _total may trail _done
                    // until the planner finishes the component.
                    _done++;

                    // A GUID with no live component, or with a destroyed one, is counted in _done
                    // but not applied.
                    if (liveByGuid.TryGetValue(job.guid, out var target) && target)
                    {
                        try
                        {
                            // The write happens only when AreEqualEnough reports a difference; a
                            // failure in deserializing, reading or writing is logged, and the next
                            // job continues.
                            var newValue = ReflectionJsonUtility.JsonToValue(job.valueJson, job.type);
                            var currentValue = ReflectionPathUtility.GetValueByPath(target, job.path);
                            if (!AreEqualEnough(currentValue, newValue))
                            {
                                ReflectionPathUtility.SetValueByPath(target, job.path, newValue);
                            }
                            // else: no-op
                        }
                        catch (Exception ex)
                        {
                            ASLog.Warn($"Apply failed at [{job.guid}].{job.path}: {ex.Message}");
                        }
                    }

                    writesThisFrame++;

                    // Checking after each write lets one batch span several frames, with the timer
                    // restarted after every yield.
                    if (frameTimer.Elapsed.TotalMilliseconds >= msPerFrame)
                    {
                        yield return null;
                        frameTimer.Restart();
                    }
                }

                // Adapt batch size based on this frame's actual cost (only if we still had work)
                if (writesThisFrame > 0)
                {
                    // After a mid-batch yield the elapsed time covers only the part of the pass
                    // done in the current frame.
                    batchSize = AdaptBatch(batchSize, frameTimer.Elapsed.TotalMilliseconds);
                }

                if (frameTimer.Elapsed.TotalMilliseconds >= msPerFrame)
                {
                    yield return null;
                }

                // Rebalancing toward the remaining work waits until planning has finished, because
                // only then is _total final.
                if (!autoBatch || _queuedCount <= 0 || IsPlanning)
                    continue;

                // Example: _total 5000, _done 1000 and targetFrames 10 give desired ceil(4000 /
                // 10) = 400; a current batch of 200 becomes (200 + 400) / 2 = 300.
                var desired = Mathf.Clamp(
                    Mathf.CeilToInt(Mathf.Max(0, _total - _done) / (float)Mathf.Max(1, targetFrames)),
                    minBatch, maxBatch);
                batchSize = Mathf.Clamp((batchSize + desired) / 2, minBatch, maxBatch);
            }

            IsApplying = false;
            IsDone = true;
            try
            {
                Completed?.Invoke(_mgr);
            }
            catch
            {
            }

            if (logTimings)
                ASLog.Log($"Batched apply done for manager '{_mgr?.ManagerGuid}' — {_done}/{_total} writes.");
        }

        /// <summary>
        /// Runs when the first job is queued, while the planner may still be counting, so _total
        /// can be 0: max(1, 0) / 10 rounds up to 1 and the clamp raises it to minBatch. With _total
        /// 2000 and targetFrames 10 the result is 200.
        /// </summary>
        private int ComputeInitialBatch()
        {
            if (!autoBatch)
                return Mathf.Max(1, fixedBatchSize);

            var framesTarget = Mathf.Max(1, targetFrames);
            var begin = Mathf.CeilToInt(Mathf.Max(1, _total) / (float)framesTarget);
            return Mathf.Clamp(begin, minBatch, maxBatch);
        }

        /// <summary>Simple adaptive controller: shrink if over budget, grow if headroom.</summary>
        private int AdaptBatch(int current, double elapsedMs)
        {
            // If we exceeded budget, shrink batch quickly
            if (elapsedMs > (msPerFrame * 1.05))
            {
                // Example with msPerFrame 6: a pass over 6.3 ms halves a batch of 256 to 128,
                // never below minBatch.
                return Mathf.Max(minBatch, current / 2);
            }

            // If there is headroom, grow a bit
            if (elapsedMs < (msPerFrame * 0.5) && current < maxBatch)
            {
                // A pass under 3 ms grows the batch by a quarter, at least 1, so 100 becomes 125,
                // capped at maxBatch. Between 3 and 6.3 ms the batch is only clamped.
                var step = Mathf.Max(1, current / 4); // +25%
                return Mathf.Min(maxBatch, current + step);
            }

            return Mathf.Clamp(current, minBatch, maxBatch);
        }

        // ---------------- Background Planner ----------------

        private void PlanJobsBackground(CancellationToken ct)
        {
            // Reads only _mgrBlob. Any exception ends planning with a warning, and the drain loop
            // still applies what was queued before it.
            try
            {
                int writes = 0;

                var objectsList = _mgrBlob.objects ?? Enumerable.Empty<ObjectSave>();
                foreach (var objectSave in objectsList)
                {
                    if (ct.IsCancellationRequested) return;

                    var comps = objectSave.components ?? new List<ComponentSave>();
                    if (comps.Count == 0) continue;

                    for (var ci = 0; ci < comps.Count; ci++)
                    {
                        // Cancellation is checked per object and per component. A component
                        // already in progress is still enqueued in full, because EnqueueBounded
                        // stops waiting but still enqueues once cancelled.
                        if (ct.IsCancellationRequested) return;

                        var cs = comps[ci];
                        if (cs == null) continue;

                        // compKey is "GUID|Scene" -> component GUID (manager-scoped)
                        var compGuid = SafeGuidFromCompKey(cs.compKey);
                        var entries = cs.reflectionData?.entries;
                        if (string.IsNullOrEmpty(compGuid) || entries is not { Count: > 0 }) continue;

                        var n = entries.Count;
                        // Marks the entries that become Write jobs. Null entries, empty paths,
                        // meta paths and earlier duplicates stay false.
                        var include = new bool[n];
                        var seenNorm = new HashSet<string>(StringComparer.Ordinal);

                        // Normalize once, choose effective writes, drop meta
                        for (var i = n - 1; i >= 0; i--)
                        {
                            // Walking backward keeps the last entry for each normalized path: with
                            // material.color followed by materials.color, both normalize to
                            // materials.color and only the later entry is kept.
                            var e = entries[i];
                            if (e == null || string.IsNullOrEmpty(e.path)) continue;

                            if (IsMeta(e.path)) { include[i] = false; continue; }

                            var normPath = NormalizeRendererPathOffline(e.path);
                            if (!seenNorm.Add(normPath)) continue;       // keep last only
                            include[i] = true;
                        }

                        // For each root, compute the MAX index needed, enqueue exactly ONE PreSize job per root
                        var maxIdxByRoot = new Dictionary<string, int>(8, StringComparer.Ordinal);
                        // Example: included paths materials[0] and materials[2].color give one
                        // PreSize job for root materials with maxIndex 2. Paths without a
                        // bracketed index, such as pos.x, are skipped.
                        for (var i = 0; i < n; i++)
                        {
                            if (!include[i]) continue;
                            var p = NormalizeRendererPathOffline(entries[i].path);
                            if (!TryExtractRootAndIndex(p, out var root, out var idx) || idx < 0)
                                continue;

                            if (!maxIdxByRoot.TryGetValue(root, out var cur) || idx > cur) maxIdxByRoot[root] = idx;
                        }

                        foreach (var kv in maxIdxByRoot)
                        {
                            // These go in before this component's writes, so the drain loop grows
                            // containers first.
                            EnqueueBounded(new ApplyJob
                            {
                                kind = JobKind.PreSize,
                                guid = compGuid,
                                member = kv.Key,
                                maxIndex = kv.Value
                            }, ct);
                        }

                        // Writes keep the original entry order but carry the normalized path,
                        // which can differ from the saved one.
                        for (var i = 0; i < n; i++)
                        {
                            if (!include[i]) continue;

                            var e = entries[i];
                            var normPath = NormalizeRendererPathOffline(e.path);

                            var job = new ApplyJob
                            {
                                kind = JobKind.Write,
                                guid = compGuid,
                                path = normPath,
                                type = e.type,
                                valueJson = e.valueJson
                            };

                            EnqueueBounded(job, ct);
                            writes++;
                        }

                        // writes accumulates across components, so _total rises as each component
                        // finishes.
                        _total = Math.Max(_total, writes);
                    }
                }

                // After planning, _total is never 0; with no writes at all it becomes 1.
                _total = Math.Max(1, writes); // show proper progress
            }
            catch (Exception ex)
            {
                ASLog.Warn($"Background planning failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Back-pressure with hysteresis: once the count reaches queueHighWater, the planner waits
        /// in 1 ms steps until the count falls to queueLowWater or cancellation is requested. The
        /// wait returns early on cancellation, and the job is enqueued either way.
        /// </summary>
        private void EnqueueBounded(ApplyJob job, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _queuedCount >= queueHighWater)
            {
                ct.WaitHandle.WaitOne(1);
                while (!ct.IsCancellationRequested && _queuedCount > queueLowWater)
                    ct.WaitHandle.WaitOne(1);
            }

            _queue.Enqueue(job);
            // Incrementing after the enqueue means the drain loop never sees a count ahead of the
            // items it can dequeue.
            Interlocked.Increment(ref _queuedCount);
        }

        /// <summary>
        /// Splits at the first '.' or '[' to get the root, and reads the integer between the first
        /// '[' and the next ']': materials[2].color gives materials and 2, pos.x gives pos and -1.
        /// Returns false only for null or empty paths.
        /// </summary>
        private static bool TryExtractRootAndIndex(string path, out string member, out int idx)
        {
            member = null;
            idx = -1;
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            var dot = path.IndexOf('.');
            var br = path.IndexOf('[');
            var cut = (dot < 0) ? br : ((br < 0) ? dot : Math.Min(dot, br));
            member = (cut >= 0) ? path.Substring(0, cut) : path;

            if (br >= 0)
            {
                var start = br + 1;
                var end = path.IndexOf(']', start);
                // end > start rejects an empty [] and a missing ']'; a non-numeric index leaves
                // idx at -1.
                if (end > start && int.TryParse(path.Substring(start, end - start), out var parsed))
                {
                    idx = parsed;
                }
            }

            return true;
        }

        // Manager-agnostic version: works directly on the resolved component.
        private static void PreSizeMemberWithMaxIndex(Component target, string member, int maxIndex)
        {
            // Grows the named container so that maxIndex exists, without ever shrinking it. A
            // negative index or a destroyed target does nothing.
            if (maxIndex < 0 || !target)
            {
                return;
            }

            // Renderer special-case: grow sharedMaterials for "materials"
            if (target is Renderer r && member == "materials")
            {
                // Example: one material and maxIndex 2 give a three-element array with two null
                // slots, which is assigned back to the renderer.
                var mats = r.sharedMaterials ?? Array.Empty<Material>();
                if (mats.Length <= maxIndex)
                {
                    Array.Resize(ref mats, maxIndex + 1);
                    r.sharedMaterials = mats;
                }

                return;
            }

            // A field is preferred over a property of the same name; a property is read or written
            // only if it has that accessor.
            var targetType = target.GetType();
            var fi = targetType.GetField(member,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var pi = targetType.GetProperty(member,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            object Get() => fi != null ? fi.GetValue(target) : (pi?.CanRead == true ? pi.GetValue(target) : null);
            void Set(object v)
            {
                if (fi != null)
                {
                    fi.SetValue(target, v);
                    return;
                }

                if (pi is { CanWrite: true })
                    pi.SetValue(target, v);
            }

            // A null container is created from the member's declared type with maxIndex + 1
            // default elements; members that are neither arrays nor IList stay null.
            var cur = Get();
            if (cur == null)
            {
                var memberType = fi != null ? fi.FieldType : pi?.PropertyType;
                if (memberType == null) return;

                if (memberType.IsArray)
                {
                    Set(Array.CreateInstance(memberType.GetElementType(), maxIndex + 1));
                }
                else if (typeof(IList).IsAssignableFrom(memberType))
                {
                    // A non-generic IList gets object elements, so the new container is a
                    // List<object>.
                    var elem = memberType.IsGenericType ? memberType.GetGenericArguments()[0] : typeof(object);
                    var newList = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                    // Value-type slots get a boxed default instead of null.
                    for (var k = 0; k <= maxIndex; k++) newList.Add(elem.IsValueType ? Activator.CreateInstance(elem) : null);
                    Set(newList);
                }

                return;
            }

            // Arrays are never resized in place: a larger one is allocated, the old items are
            // copied in, and the new array is stored back in the member.
            if (cur is Array arr)
            {
                if (arr.Length <= maxIndex)
                {
                    var bigger = Array.CreateInstance(arr.GetType().GetElementType(), maxIndex + 1);
                    Array.Copy(arr, bigger, arr.Length);
                    Set(bigger);
                }

                return;
            }

            // Lists grow in place by appending defaults until Count is maxIndex + 1; the element
            // type comes from the list's runtime type, not the member's declared type.
            if (cur is not IList list) return;

            {
                var elem = list.GetType().IsGenericType ? list.GetType().GetGenericArguments()[0] : typeof(object);
                while (list.Count <= maxIndex) list.Add(elem.IsValueType ? Activator.CreateInstance(elem) : null);
            }
        }

        /// <summary>
        /// Pre-size arrays/lists of owning components so writes like "members[15].x" won't throw.
        /// Works for: component fields/properties and Renderer.material(s)[index].
        /// </summary>
        private void PreSizeAllRoots(Dictionary<string, Component> liveByGuid)
        {
            // Resolves each component in the blob through liveByGuid and pre-sizes every root that
            // has indexed entries. It uses the Renderer-aware online normalization, not the
            // offline one the planner uses.
            var objects = _mgrBlob.objects ?? Enumerable.Empty<ObjectSave>();

            foreach (var os in objects)
            {
                var comps = os.components ?? Enumerable.Empty<ComponentSave>();

                foreach (var cs in comps)
                {
                    var compGuid = SafeGuidFromCompKey(cs.compKey);
                    if (string.IsNullOrEmpty(compGuid) || !liveByGuid.TryGetValue(compGuid, out var target) ||
                        !target)
                        continue;

                    // Use ReflectionData.entries instead of slot list
                    var entries = cs.reflectionData?.entries;
                    if (entries == null || entries.Count == 0)
                        continue;

                    // Group by owning root: everything before first '.' or '['
                    foreach (var (ownerPath, group) in GroupEntriesByRoot(target, entries))
                    {
                        // Pass current list so we can compute maximum index needed
                        PreSizeIndexedMember(target, ownerPath, group);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the text before the first '|', so abc|Main gives abc. A key with no '|', or
        /// starting with one, is returned whole; null or empty gives null, and callers then skip
        /// the component.
        /// </summary>
        private static string SafeGuidFromCompKey(string compKey)
        {
            if (string.IsNullOrEmpty(compKey))
            {
                return null;
            }

            var i = compKey.IndexOf('|');
            return i > 0 ? compKey.Substring(0, i) : compKey;
        }


        // ---------------- Path normalization helpers ----------------

        private static bool IsMeta(string p) =>
            p == "__activeSelf" || p == "__isDestroyed" || p == "__hierarchyPath" || p == "__savedGUID";

        /// <summary>
        /// Rewrites Material aliases to the materials root without knowing the component type, so
        /// it acts on any component's paths. material[1] and sharedMaterials[1] become materials[1]
        /// and material.color becomes materials.color; materials… and shapes such as
        /// sharedMaterials.x come back unchanged.
        /// </summary>
        private static string NormalizeRendererPathOffline(string path)
        {
            const string mat = "material";
            const string smat = "sharedMaterial";
            const string smats = "sharedMaterials";
            const StringComparison sc = StringComparison.Ordinal;

            if (!path.StartsWith(mat, sc) &&
                !path.StartsWith(smat, sc) &&
                !path.StartsWith(smats, sc))
            {
                return path;
            }

            if (path.StartsWith("material[", sc))
            {
                return "materials" + path.Substring(mat.Length);
            }

            if (path.StartsWith("sharedMaterials[", sc))
            {
                return "materials" + path.Substring(smats.Length);
            }

            if (path.StartsWith("sharedMaterial[", sc))
            {
                return "materials" + path.Substring(smat.Length);
            }

            if (path.StartsWith("material.", sc))
            {
                return "materials" + path.Substring(mat.Length);
            }

            if (path.StartsWith("sharedMaterial.", sc))
            {
                return "materials" + path.Substring(smat.Length);
            }

            return path;
        }

        /// <summary>
        /// sharedMaterials is tested before sharedMaterial because the shorter name is its prefix;
        /// in the other order, sharedMaterials[1] would become materialss[1]. sharedMaterial.color
        /// becomes materials.color.
        /// </summary>
        private static string NormalizeRendererPathOnline(Component c, string path)
        {
            if (c is not Renderer)
            {
                return path;
            }

            const StringComparison sc = StringComparison.Ordinal;

            if (path.StartsWith("sharedMaterials", sc))
            {
                return "materials" + path.Substring("sharedMaterials".Length);
            }

            if (path.StartsWith("sharedMaterial", sc))
            {
                return "materials" + path.Substring("sharedMaterial".Length);
            }

            // "materials…" is already the normal form. The check runs only for Renderers.
            return path.StartsWith("material", sc) && !path.StartsWith("materials", sc) ? "materials" + path.Substring("material".Length) : path;
        }

        /// <summary>
        /// Lazy iterator: nothing runs until it is enumerated. Skips paths starting with __,
        /// normalizes the rest and groups them by root. It yields copies carrying the normalized
        /// path, so on a Renderer both materials[0] and sharedMaterials[1].color fall under
        /// materials.
        /// </summary>
        private static IEnumerable<(string Owner, List<JsonMemberEntry> Entries)> GroupEntriesByRoot(
            Component comp, List<JsonMemberEntry> entries)
        {
            if (!comp || entries == null)
            {
                yield break;
            }

            var dict = new Dictionary<string, List<JsonMemberEntry>>();

            // All entries in this ComponentSave belong to this component (you already resolved compGuid)
            for (var i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (e == null || string.IsNullOrEmpty(e.path) || e.path.StartsWith("__"))
                {
                    continue;
                }

                // Normalize renderer alias once per entry (affects both apply loop & pre-sizing identically)
                var norm = NormalizeRendererPathOnline(comp, e.path);

                var owner = UpperPartPath(norm);
                if (!dict.TryGetValue(owner, out var bucket))
                {
                    dict[owner] = bucket = new List<JsonMemberEntry>();
                }

                // store normalized path so PreSizeIndexedMember sees the correct owner id (e.g., materials[...])
                bucket.Add(new JsonMemberEntry { path = norm, type = e.type, valueJson = e.valueJson });
            }

            foreach (var kv in dict)
            {
                yield return (kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Pre-size a collection/array member of a component so that writes like member[15].field won't explode.
        /// Uses the serialized entries only (no slot list).
        /// </summary>
        private static void PreSizeIndexedMember(Component target, string member, List<JsonMemberEntry> entries)
        {
            // Returns early for a destroyed target, an empty member name, or no entries.
            if (!target || string.IsNullOrEmpty(member) || entries == null || entries.Count == 0)
                return;

            // 1) Find the maximum index we need: scan entries for "member[<i>]..."
            var maxIndex = -1;
            // Only paths of the form member[<i>]… count: items[3].x and items[15] give maxIndex
            // 15, while items.Count and itemsExtra[2] do not match the prefix.
            var prefix = member + "[";

            for (var i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (e == null || string.IsNullOrEmpty(e.path) || !e.path.StartsWith(prefix, StringComparison.Ordinal))
                    continue;

                var start = prefix.Length;
                var end = e.path.IndexOf(']', start);
                // end <= start skips [] and paths without a closing bracket; TryParse drops
                // non-numeric indices.
                if (end <= start) continue;

                if (int.TryParse(e.path.Substring(start, end - start), out var idx))
                {
                    if (idx > maxIndex)
                        maxIndex = idx;
                }
            }

            if (maxIndex < 0)
            {
                return; // no indexed usage for this member
            }

            // 2) Resolve the actual runtime object to resize:
            //    - Renderer special-case: "materials" -> resize sharedMaterials
            //    - Normal field/property that holds array/List<>
            if (target is Renderer r && member == "materials")
            {
                var mats = r.sharedMaterials ?? Array.Empty<Material>();
                if (mats.Length <= maxIndex)
                {
                    Array.Resize(ref mats, maxIndex + 1);
                    r.sharedMaterials = mats;
                }

                return;
            }

            // Reflection to the member (instance field or property, public or non-public)
            var targetType = target.GetType();
            // The member is resolved and grown by the same rules as PreSizeMemberWithMaxIndex:
            // field before property, null containers created, arrays replaced, lists appended to.
            var fi = targetType.GetField(member,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var pi = targetType.GetProperty(member,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            // If neither exists, nothing to do (will be caught later during actual apply)
            object Get() => fi != null ? fi.GetValue(target) : (pi?.CanRead == true ? pi.GetValue(target) : null);
            void Set(object v)
            {
                if (fi != null)
                {
                    fi.SetValue(target, v);
                    return;
                }

                if (pi is { CanWrite: true })
                    pi.SetValue(target, v);
            }

            var cur = Get();
            if (cur == null)
            {
                // If the original value is null, try to create a new container guided by the member’s type.
                var memberType = fi != null ? fi.FieldType : (pi?.PropertyType);
                if (memberType == null) return;

                if (memberType.IsArray)
                {
                    var elem = memberType.GetElementType();
                    var arr = Array.CreateInstance(elem!, maxIndex + 1);
                    // elements stay default(null/0)/default(valueType)
                    Set(arr);
                }
                else if (typeof(IList).IsAssignableFrom(memberType))
                {
                    // Try List<T> generically, else fallback to List<object>
                    var elem = memberType.IsGenericType ? memberType.GetGenericArguments()[0] : typeof(object);
                    var listType = typeof(List<>).MakeGenericType(elem);
                    var newList = (IList)Activator.CreateInstance(listType);
                    for (var i = 0; i <= maxIndex; i++)
                        newList.Add(elem.IsValueType ? Activator.CreateInstance(elem) : null);
                    Set(newList);
                }

                return;
            }

            switch (cur)
            {
                // 3) Resize existing container
                case Array arr:
                    {
                        if (arr.Length <= maxIndex)
                        {
                            var newArr = Array.CreateInstance(arr.GetType().GetElementType(), maxIndex + 1);
                            Array.Copy(arr, newArr, arr.Length);
                            // Null/zero defaults in the new slots; your per-index Apply will fill real values
                            Set(newArr);
                        }

                        break;
                    }
                case IList list:
                    {
                        // Grow List<T> (or any IList) with default(T)
                        var elem = list.GetType().IsGenericType
                            ? list.GetType().GetGenericArguments()[0]
                            : typeof(object);

                        while (list.Count <= maxIndex)
                        {
                            list.Add(elem.IsValueType ? Activator.CreateInstance(elem) : null);
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Decides whether a write can be skipped. Both arguments are object, so == compares
        /// references and equal boxed values fall through to the typed checks or Equals. Mixed
        /// types, such as a float against a double, reach only Equals.
        /// </summary>
        private static bool AreEqualEnough(object current, object incoming)
        {
            if (current == incoming)
            {
                return true;
            }

            if (current == null || incoming == null)
            {
                return false;
            }

            // Floats
            if (incoming is float inF && current is float curF)
            {
                // The tolerance is absolute, whatever the magnitude of the values.
                return Mathf.Abs(inF - curF) <= 1e-5f;
            }

            if (incoming is double inD && current is double curD)
            {
                return Math.Abs(inD - curD) <= 1e-5f;
            }

            // Vectors
            if (incoming is Vector2 inV2 && current is Vector2 curV2)
            {
                // A squared length of at most 1e-10 means a distance of at most 1e-5, matching the
                // float tolerance.
                return (inV2 - curV2).sqrMagnitude <= 1e-10f;
            }

            if (incoming is Vector3 inV3 && current is Vector3 curV3)
            {
                return (inV3 - curV3).sqrMagnitude <= 1e-10f;
            }

            if (incoming is Vector4 inV4 && current is Vector4 curV4)
            {
                return (inV4 - curV4).sqrMagnitude <= 1e-10f;
            }

            // Quaternion: compare angle (<= 0.01°)
            if (incoming is Quaternion inQ && current is Quaternion curQ)
            {
                return Quaternion.Angle(inQ, curQ) <= 0.01f;
            }

            // Color/Color32
            if (incoming is Color inC && current is Color curC)
            {
                return Mathf.Abs(inC.r - curC.r) <= 1e-5f &&
                       Mathf.Abs(inC.g - curC.g) <= 1e-5f &&
                       Mathf.Abs(inC.b - curC.b) <= 1e-5f &&
                       Mathf.Abs(inC.a - curC.a) <= 1e-5f;
            }

            if (incoming is Color32 inC32 && current is Color32 curC32)
            {
                // Color32 channels are bytes, so they are compared exactly.
                return inC32.Equals(curC32);
            }

            // Any other type, including equal boxed primitives, is settled by the incoming value's
            // Equals.
            return incoming.Equals(current);
        }

        /// <summary>
        /// Same root split as TryExtractRootAndIndex without the index: materials[0].color gives
        /// materials, and a path with neither '.' nor '[' comes back whole.
        /// </summary>
        internal static string UpperPartPath(string path)
        {
            var dot = path.IndexOf('.');
            var br = path.IndexOf('[');
            var cut = (dot < 0) ? br : ((br < 0) ? dot : Math.Min(dot, br));
            return (cut >= 0) ? path.Substring(0, cut) : path;
        }
    }
}

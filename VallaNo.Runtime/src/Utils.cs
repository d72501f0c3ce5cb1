/*
 * Provides runtime helpers: a GUID-to-ScriptableObject registry, a lookup of a profile's last
 * scene name, a shared debug stopwatch, and set operations over path and GUID strings. Each set
 * operation has a managed version and a Burst version. The public entry points return early on
 * empty input and send small inputs to the managed helpers. Otherwise they copy the strings into
 * fixed-size native strings allocated with TempJob, run or schedule a job, and wait for it to
 * finish. They then copy the results into managed lists and dispose the native containers. Path
 * matching uses one rule throughout: a path matches a root when it equals it or continues it with
 * '.' or '['.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VallaNo.Runtime
{
    //------
    // Main

    public static class RuntimeScriptableRegistry
    {
        /// <summary>
        /// Keyed by the GUID string; entries stay until Clear is called, and TryGet returns
        /// whatever was stored last under a key.
        /// </summary>
        static readonly Dictionary<string, ScriptableObject> _byGuid = new();
        public static void Register(string soGuid, ScriptableObject so)
        {
            // The `!so` test uses UnityEngine.Object's bool conversion, so null or destroyed
            // objects are ignored along with empty keys; registering a key again replaces its
            // object.
            if (string.IsNullOrEmpty(soGuid) || !so) return;
            _byGuid[soGuid] = so;
        }
        public static bool TryGet(string soGuid, out ScriptableObject so) => _byGuid.TryGetValue(soGuid, out so);
        public static void Clear() => _byGuid.Clear();
    }

    public static class SceneUtilityEx
    {
        /// <summary>
        /// 返回最近一次房间名；优先 Registry，其次回退当前激活场景名。
        /// </summary>
        public static string PeekLastScene(string profileName = null, bool fallbackToActiveScene = true)
        {
            // An empty profileName means the currently selected profile; if that is also empty, no
            // saved record is looked up and the result is the active scene name, or null when
            // fallback is off.
            var name = string.IsNullOrEmpty(profileName) ? ProfileStorage.Selected : profileName;
            if (!string.IsNullOrEmpty(name) && CoreSaveSystem.TryGetLastSceneName(name, out var lastScene))
                return lastScene;
            if (!fallbackToActiveScene) return null;
            return SceneManager.GetActiveScene().name;
        }

        /// <summary>
        /// 非抛异常版：无 Registry 时可回退到激活场景名。
        /// </summary>
        public static bool TryPeekLastScene(out string lastScene, string profileName = null, bool fallbackToActiveScene = true)
        {
            var name = string.IsNullOrEmpty(profileName) ? ProfileStorage.Selected : profileName;
            // Returns true only when a saved record exists; the active-scene fallback still
            // returns false, so lastScene may be non-null while the result is false.
            if (!string.IsNullOrEmpty(name) && CoreSaveSystem.TryGetLastSceneName(name, out lastScene))
                return true;
            lastScene = fallbackToActiveScene ? SceneManager.GetActiveScene().name : null;
            return false;
        }
    }
    
    //--------------
    // Dedupe/Burst

    // Last-wins index selection (native hash map, no enumeration-order dependence)
    public static class EntryDedupeBurst
    {
        /// <summary>
        /// Walks backwards so that TryAdd, which refuses keys already present, keeps the highest
        /// index of each path. For ["a","b","a"], i=2 adds a→2, i=1 adds b→1, and i=0 is refused.
        /// </summary>
        [BurstCompile]
        struct LastWinsByPathJob : IJob
        {
            [ReadOnly] public NativeArray<FixedString512Bytes> paths;
            public NativeParallelHashMap<FixedString512Bytes, int> lastIndex;
            public void Execute()
            {
                for (int i = paths.Length - 1; i >= 0; i--)
                    lastIndex.TryAdd(paths[i], i);
            }
        }

        /// <summary>
        /// Returns, in ascending order, the index of the last occurrence of each distinct path. The
        /// job runs synchronously on the calling thread through Run.
        /// </summary>
        public static List<int> LastWinsIndices(IReadOnlyList<string> normalizedPaths)
        {
            int n = normalizedPaths?.Count ?? 0;
            var survivors = new List<int>(n);

            // Zero-Alloc Fast Path: 如果没有项，直接返回空，避免分配 Native 资源
            if (n == 0)
            {
                return survivors;
            }

            const Allocator alloc = Allocator.TempJob;

            // The job reads only these fixed 512-byte copies, never the managed strings.
            var tempPaths = new NativeArray<FixedString512Bytes>(n, alloc);
            for (int i = 0; i < n; i++)
            {
                var fs = new FixedString512Bytes();
                fs.Append(normalizedPaths[i]);
                tempPaths[i] = fs;
            }

            // Capacity n is enough because there can be at most n distinct keys.
            var map = new NativeParallelHashMap<FixedString512Bytes, int>(n, alloc);
            new LastWinsByPathJob { paths = tempPaths, lastIndex = map }.Run();

            // The value array comes out in hash map order, not input order, which is why the list
            // is sorted before returning; in the example above the values {2,1} become [1,2].
            var kva = map.GetKeyValueArrays(alloc);
            for (int i = 0; i < kva.Values.Length; i++)
                survivors.Add(kva.Values[i]);
            kva.Dispose();

            map.Dispose();
            tempPaths.Dispose();

            survivors.Sort();
            return survivors;
        }
    }
    
    // Path filter: count 
    public static class PathCountBurst
    {
        /// <summary>
        /// Counts paths that match at least one root; the break after a match counts each path once
        /// even when several roots match it. Length and indexing are in UTF-8 bytes.
        /// </summary>
        [BurstCompile]
        struct CountPathsJob : IJob
        {
            [ReadOnly] public NativeArray<FixedString512Bytes> paths;
            [ReadOnly] public NativeArray<FixedString512Bytes> roots;
            public NativeArray<int> outCount;
            public void Execute()
            {
                int c = 0;
                for (int i = 0; i < paths.Length; i++)
                {
                    var p = paths[i];
                    for (int r = 0; r < roots.Length; r++)
                    {
                        var root = roots[r];
                        // A path shorter than the root cannot start with it, and the check also
                        // keeps p[root.Length] in range further down.
                        if (p.Length < root.Length) continue;
                        if (!p.StartsWith(root)) continue;
                        if (p.Length == root.Length) { c++; break; }
                        // Example: with root "a.b", "a.b[3]" has '[' next and is counted, while
                        // "a.bc" has 'c' next and is not.
                        byte nb = p[root.Length];
                        if (nb == (byte)'.' || nb == (byte)'[') { c++; break; }
                    }
                }
                outCount[0] = c;
            }
        }

        /// <summary>
        /// Counts the paths that match any root, using the same rule as FilterManaged; the result
        /// is a count of input paths, so a duplicated path that matches counts each time.
        /// </summary>
        public static int CountMatches(string[] allPaths, IReadOnlyCollection<string> roots)
        {
            if (allPaths == null || allPaths.Length == 0 || roots == null || roots.Count == 0)
                return 0;

            // With fewer than 64 paths or a single root, the managed filter does the counting and
            // no native memory is allocated.
            if (allPaths.Length < 64 || roots.Count == 1)
                return PathFilter.FilterManaged(allPaths, roots).Count; // 小输入直接用托管路径

            const Allocator alloc = Allocator.TempJob;

            NativeArray<FixedString512Bytes> nPaths = default, nRoots = default;
            NativeArray<int> nCount = default;
            try
            {
                nPaths = new NativeArray<FixedString512Bytes>(allPaths.Length, alloc);
                for (int i = 0; i < allPaths.Length; i++)
                {
                    var fs = new FixedString512Bytes();
                    // If copying any path throws, the native path array is disposed and the
                    // managed filter's count is returned instead.
                    try { fs.Append(allPaths[i]); }
                    catch
                    {
                        nPaths.Dispose();
                        return PathFilter.FilterManaged(allPaths, roots).Count;
                    }
                    nPaths[i] = fs;
                }

                nRoots = new NativeArray<FixedString512Bytes>(roots.Count, alloc);
                int k = 0;
                foreach (var r in roots)
                {
                    var fs = new FixedString512Bytes();
                    try { fs.Append(r); }
                    catch
                    {
                        nPaths.Dispose(); nRoots.Dispose();
                        return PathFilter.FilterManaged(allPaths, roots).Count;
                    }
                    nRoots[k++] = fs;
                }

                nCount = new NativeArray<int>(1, alloc, NativeArrayOptions.ClearMemory);

                // 单线程 Burst
                new CountPathsJob { paths = nPaths, roots = nRoots, outCount = nCount }.Run();

                // The count is read before the finally block disposes the one-element array that
                // holds it.
                return nCount[0];
            }
            finally
            {
                if (nCount.IsCreated) nCount.Dispose();
                if (nRoots.IsCreated) nRoots.Dispose();
                if (nPaths.IsCreated) nPaths.Dispose();
            }
        }
    }

    // Path filter
    public static class PathFilter
    {
        /// <summary>
        /// Always reports true.
        /// </summary>
        public static bool IsSupported => true; // Burst 现在很稳定

        /// <summary>
        /// Each index adds at most one path and then returns, so the output list never needs more
        /// capacity than the number of input paths; that is what allows AddNoResize.
        /// </summary>
        [BurstCompile]
        public struct ReflectionPathFilterJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<FixedString512Bytes> inputPaths;
            [ReadOnly] public NativeArray<FixedString512Bytes> roots;
            [WriteOnly] public NativeList<FixedString512Bytes>.ParallelWriter output;

            public void Execute(int index)
            {
                var path = inputPaths[index];
                for (int i = 0; i < roots.Length; i++)
                {
                    var root = roots[i];

                    // 使用 FixedString 原生拼接，消除所有 GC
                    var rootWithBracket = root;
                    // rootWithBracket and rootWithDot are value copies, so appending to them
                    // leaves the roots array unchanged.
                    rootWithBracket.Append('[');

                    var rootWithDot = root;
                    rootWithDot.Append('.');

                    // 匹配逻辑：完全匹配，或 root[ 开头，或 root. 开头
                    if (path.Equals(root) ||
                        path.StartsWith(rootWithBracket) ||
                        path.StartsWith(rootWithDot))
                    {
                        output.AddNoResize(path);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Managed：最稳兼容，O(P×R)，但小计算足够
        /// </summary>
        public static List<string> FilterManaged(ReadOnlySpan<string> allPaths, IEnumerable<string> roots)
        {
            // Keeps input order, and a repeated input path that matches appears once per
            // occurrence.
            var output = new List<string>(allPaths.Length);
            // A List<string> argument is used as is; any other enumerable is copied once so it is
            // not re-enumerated for each path.
            List<string> rootList = roots is List<string> lst ? lst : new List<string>(roots);

            for (int i = 0; i < allPaths.Length; i++)
            {
                string p = allPaths[i];
                for (int r = 0; r < rootList.Count; r++)
                {
                    string root = rootList[r];
                    if (p == root)
                    {
                        output.Add(p);
                        break;
                    }

                    // Equality has already been handled, so a match through a '[' or '.' suffix
                    // needs a strictly longer path.
                    if (p.Length > root.Length)
                    {
                        // 使用 Ordinal 比较规则，绕过文化环境，稳定且非常快
                        if (p.StartsWith(root + "[", StringComparison.Ordinal) ||
                            p.StartsWith(root + ".", StringComparison.Ordinal))
                        {
                            output.Add(p);
                            break;
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Returns the paths that match any root. Small inputs (fewer than 64 paths or one root)
        /// take the managed route and keep input order.
        /// </summary>
        public static List<string> Filter(string[] allPaths, IReadOnlyCollection<string> roots)
        {
            // 托管分支
            if (allPaths == null || allPaths.Length == 0 || roots == null || roots.Count == 0)
                return new List<string>(0);

            // 极小输入：直接托管
            if (allPaths.Length < 64 || roots.Count == 1)
                return FilterManaged(allPaths, roots);

            // Burst 分支：把输入转成 NativeArray<FixedString512Bytes>
            const Allocator alloc = Allocator.TempJob;

            // 保持 512 容量
            var nPaths = new NativeArray<FixedString512Bytes>(allPaths.Length, alloc);
            for (int i = 0; i < allPaths.Length; i++)
            {
                var fs = new FixedString512Bytes();
                fs.Append(allPaths[i]);
                nPaths[i] = fs;
            }

            var nRoots = new NativeArray<FixedString512Bytes>(roots.Count, alloc);
            int k = 0;
            foreach (var r in roots)
            {
                var fs = new FixedString512Bytes();
                fs.Append(r);
                nRoots[k++] = fs;
            }

            var result = new NativeList<FixedString512Bytes>(allPaths.Length, alloc);
            var job = new ReflectionPathFilterJob
            {
                inputPaths = nPaths,
                roots = nRoots,
                output = result.AsParallelWriter()
            };

            // Batches of 64 run in parallel and Complete blocks until all are done; because
            // batches write to the list concurrently, the output order can differ from input
            // order.
            var handle = job.Schedule(nPaths.Length, 64);
            handle.Complete();

            // 收集结果为 C# list<string>
            var outList = new List<string>(result.Length);
            // AsArray is a view over the list's own memory, so every string is copied out before
            // result is disposed.
            var arr = result.AsArray(); // only valid during TempJob alloc scope
            for (int i = 0; i < arr.Length; i++)
                outList.Add(arr[i].ToString());

            result.Dispose();
            nRoots.Dispose();
            nPaths.Dispose();

            return outList;
        }
        
        /// <summary>
        /// Adds each input string as a key; when two indices carry the same string, only one TryAdd
        /// succeeds, so the map ends up with one key per distinct value.
        /// </summary>
        [BurstCompile]
        public struct UniquePathsJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<FixedString512Bytes> input;
            public NativeParallelHashMap<FixedString512Bytes, byte>.ParallelWriter map;

            public void Execute(int index)
            {
                // TryAdd 是线程安全的；重复项自动被拒绝
                map.TryAdd(input[index], 1);
            }
        }

        /// <summary>
        /// 将列表去重（小于 64 项直接托管，避免 Job 开销）
        /// </summary>
        public static List<string> UniqueBurst(IList<string> items)
        {
            // Inputs of 64 or more items take the native route. Their result follows the hash
            // map's key order, unlike UniqueManaged, which keeps first-seen order.
            if (items == null || items.Count == 0)
                return new List<string>(0);

            // 小集合保持托管路径更快
            if (items.Count < 64)
                return UniqueManaged(items);

            const Allocator alloc = Allocator.TempJob;

            var nativeIn = new NativeArray<FixedString512Bytes>(items.Count, alloc);
            for (int i = 0; i < items.Count; i++)
            {
                var fs = new FixedString512Bytes();
                fs.Append(items[i]);           // 直接构建 FixedString
                nativeIn[i] = fs;
            }

            // Capacity equal to the item count covers the case where every item is distinct.
            var map = new NativeParallelHashMap<FixedString512Bytes, byte>(items.Count, alloc);

            var job = new UniquePathsJob
            {
                input = nativeIn,
                map   = map.AsParallelWriter()
            };

            // 64：粒度大小可按场景微调
            var handle = job.Schedule(items.Count, 64);
            handle.Complete();

            // The keys array holds exactly one entry per distinct string; the byte values are only
            // placeholders.
            var kv = map.GetKeyValueArrays(alloc);
            var result = new List<string>(kv.Keys.Length);
            for (int i = 0; i < kv.Keys.Length; i++)
                result.Add(kv.Keys[i].ToString());
            kv.Dispose();

            map.Dispose();
            nativeIn.Dispose();
            return result;
        }

        // 托管实现
        public static List<string> UniqueManaged(IEnumerable<string> items)
        {
            // Ordinal comparison makes strings that differ only by case or culture rules count as
            // distinct.
            var set = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<string>();

            foreach (var p in items)
            {
                if (set.Add(p))
                    list.Add(p);
            }
            return list;
        }
    }

    // Root pre-dedup 
    public static class RootPreDedup
    {
        /// <summary>
        /// Marks root i as redundant if an equal root appears earlier or if i lies under another
        /// root. For ["a","a.b","a","c[0]"], "a.b" lies under "a" and index 2 repeats index 0,
        /// which leaves ["a","c[0]"].
        /// </summary>
        [BurstCompile]
        struct RootsPreDedupJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<FixedString128Bytes> roots;
            /// <summary>
            /// Starts at zero because of ClearMemory at allocation; the job only ever writes 1, and
            /// each index writes only its own slot.
            /// </summary>
            public NativeArray<byte> redundant; // 1 if redundant

            public void Execute(int i)
            {
                var ri = roots[i];

                for (int j = 0; j < roots.Length; j++)
                {
                    if (i == j) continue;
                    var rj = roots[j];

                    // For equal roots the lower index survives and later copies are dropped.
                    if (ri.Equals(rj))
                    {
                        // 相等：只保留第一次出现的项
                        if (j < i)
                        {
                            redundant[i] = 1;
                            return;
                        }
                        continue;
                    }

                    // 仅当确实"根下层级"才算冗余：下一字符是 '.' 或 '['
                    if (ri.Length > rj.Length && ri.StartsWith(rj))
                    {
                        byte nb = ri[rj.Length];
                        if (nb == (byte)'.' || nb == (byte)'[')
                        {
                            redundant[i] = 1;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same rule as the job on the managed side, and the survivors keep their input
        /// order. A List&lt;string&gt; argument is used directly rather than copied.
        /// </summary>
        public static List<string> Managed(IEnumerable<string> roots)
        {
            var list = roots as List<string> ?? new List<string>(roots);
            int n = list.Count;

            // Roots start as kept; a root is cleared only during its own pass, against every other
            // root, whether or not that root is itself redundant.
            bool[] keep = new bool[n];
            for (int i = 0; i < n; i++) keep[i] = true;

            for (int i = 0; i < n; i++)
            {
                if (!keep[i]) continue;
                string ri = list[i];
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    string rj = list[j];
                    if (ri == rj)
                    {
                        // equals: keep the first occurrence only
                        if (j < i)
                        {
                            keep[i] = false;
                            break;
                        }
                        continue;
                    }
                    if (ri.Length > rj.Length)
                    {
                        // Ordinal 略有利
                        if (   ri.StartsWith(rj + ".", StringComparison.Ordinal)
                            || ri.StartsWith(rj + "[", StringComparison.Ordinal))
                        {
                            keep[i] = false;
                            break;
                        }
                    }
                }
            }

            var output = new List<string>(n);
            for (int i = 0; i < n; i++)
                if (keep[i]) output.Add(list[i]);
            return output;
        }
        
        /// <summary>
        /// Collections of fewer than 32 roots go straight to Managed. The native result is
        /// collected by index, so it also keeps input order.
        /// </summary>
        public static List<string> Burst(IReadOnlyCollection<string> roots)
        {
            if (roots == null || roots.Count == 0)
                return new List<string>(0);

            if (roots.Count < 32)
                return Managed(roots);

            const Allocator alloc = Allocator.TempJob;

            int n = roots.Count;
            // Roots are held in 128-byte fixed strings, smaller than the 512-byte ones used for
            // paths.
            var nativeRoots = new NativeArray<FixedString128Bytes>(n, alloc);
            var redundant = new NativeArray<byte>(n, alloc, NativeArrayOptions.ClearMemory);

            int idx = 0;
            foreach (var r in roots)
            {
                var fs = new FixedString128Bytes();
                // A root longer than the fixed string's capacity can't be held whole, so the
                // whole set goes through Managed, as CountMatches does.
                try { fs.Append(r); }
                catch
                {
                    nativeRoots.Dispose(); redundant.Dispose();
                    return Managed(roots);
                }
                nativeRoots[idx++] = fs;
            }

            var job = new RootsPreDedupJob
            {
                roots = nativeRoots,
                redundant = redundant
            };

            // The pairwise comparison costs n² in total, split into batches of 32 indices.
            var handle = job.Schedule(n, 32);
            handle.Complete();

            var kept = new List<string>(n);
            for (int i = 0; i < n; i++)
                if (redundant[i] == 0)
                    kept.Add(nativeRoots[i].ToString());

            nativeRoots.Dispose();
            redundant.Dispose();

            return kept;
        }
    }

    /// <summary>
    /// Finds GUIDs present in a previous list but absent from the live set.
    /// </summary>
    public static class TombstonePlanner
    {
        [BurstCompile]
        struct MissingGuidsJob : IJobParallelFor
        {
            /// <summary>
            /// Every worker reads both containers, and none of them writes to either.
            /// </summary>
            [ReadOnly] public NativeArray<FixedString64Bytes> prev;
            [ReadOnly] public NativeParallelHashSet<FixedString64Bytes> live;
            public NativeList<FixedString64Bytes>.ParallelWriter missing;

            public void Execute(int index)
            {
                var g = prev[index];
                if (!live.Contains(g))
                    missing.AddNoResize(g);
            }
        }
        
        /// <summary>
        /// Keeps the order of prevGuids, and a missing GUID listed twice appears twice.
        /// </summary>
        public static List<string> MissingManaged(IEnumerable<string> prevGuids, HashSet<string> liveGuids)
        {
            var list = new List<string>();
            foreach (var g in prevGuids)
                if (!liveGuids.Contains(g)) list.Add(g);
            return list;
        }

        /// <summary>
        /// Has no small-input managed route: any non-empty list goes through the job, and the
        /// result order can differ from prevGuids because parallel batches append concurrently.
        /// </summary>
        public static List<string> MissingBurst(IList<string> prevGuids, ISet<string> liveGuidSet)
        {
            if (prevGuids == null || prevGuids.Count == 0)
                return new List<string>(0);

            const Allocator alloc = Allocator.TempJob;

            var prevNative = new NativeArray<FixedString64Bytes>(prevGuids.Count, alloc);
            for (int i = 0; i < prevGuids.Count; i++)
            {
                var fs = new FixedString64Bytes();
                fs.Append(prevGuids[i]);
                prevNative[i] = fs;
            }

            // Duplicate live GUIDs collapse into a single entry in the set.
            var liveSet = new NativeParallelHashSet<FixedString64Bytes>(liveGuidSet.Count, alloc);
            foreach (var g in liveGuidSet)
            {
                var fs = new FixedString64Bytes();
                fs.Append(g);
                liveSet.Add(fs);
            }

            // Each previous GUID adds at most once, so a capacity equal to prevGuids.Count is
            // enough for AddNoResize.
            var missingList = new NativeList<FixedString64Bytes>(prevNative.Length, alloc);

            var job = new MissingGuidsJob
            {
                prev    = prevNative,
                live    = liveSet,
                missing = missingList.AsParallelWriter()
            };
            var handle = job.Schedule(prevNative.Length, 64);
            handle.Complete();

            // A view over the list's memory, copied into managed strings before missingList is
            // disposed.
            var tmpArr = missingList.AsArray();
            var outList = new List<string>(tmpArr.Length);
            for (int i = 0; i < tmpArr.Length; i++)
                outList.Add(tmpArr[i].ToString());

            missingList.Dispose();
            liveSet.Dispose();
            prevNative.Dispose();

            return outList;
        }
    }


    //--------
    // Sundry

    public static class TimerUtility
    {
        /// <summary>
        /// A single stopwatch shared by every caller, so StartTimer and StopAndGetTimeMs work as a
        /// pair; a second StartTimer restarts the same clock.
        /// </summary>
        private static Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Starts the high-precision timer.
        /// </summary>
        public static void StartTimer()
        {
            // Only run if the debug config is enabled
            if (!AutoSaveConfig.Instance.enableDebugTimers)
            {
                // Clearing the stopwatch makes the next StopAndGetTimeMs return 0 without logging
                // while debug timers are off.
                stopwatch = null;
                return;
            }
            // Ensure stopwatch is initialized before Restart()
            if (stopwatch == null)
            {
                // Recreated here when timers are turned back on after being disabled.
                stopwatch = new Stopwatch();
            }

            stopwatch.Restart(); // Restart allows the same stopwatch to be used consecutively
        }
        /// <summary>
        /// Stops the timer and logs the elapsed time.
        /// </summary>
        /// <param name="operationName">A meaningful description of the operation being timed.</param>
        public static double StopAndGetTimeMs(string operationName)
        {
            // Also covers a Stop call with no StartTimer since timers were turned off.
            if (stopwatch == null) return 0;

            stopwatch.Stop();

            // Get the elapsed time in milliseconds
            double elapsedMs = stopwatch.Elapsed.TotalMilliseconds;
            // Format the output message
            string logMessage = $"⏱️ Operation '{operationName}' completed in: <color=yellow>{elapsedMs:F4} ms</color>";
            // Log the message
            ASLog.Log(logMessage);
            // Returns the same elapsed value that was logged, rounded in the log to four decimal
            // places.
            return elapsedMs;
        }

    }
}

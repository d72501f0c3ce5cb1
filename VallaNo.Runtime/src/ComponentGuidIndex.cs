/*
 * Builds and caches the set of component GUIDs stored under one scene and one manager of a profile
 * save. GetOrBuild collects every non-empty compKey for that scene and manager and keeps the part
 * before the first '|'. It stores the resulting set in a static cache keyed by the selected
 * profile, the scene name and the manager GUID. Large inputs go through a Burst-compiled parallel
 * job, smaller ones through a plain loop. Entries stay cached until Invalidate removes the
 * matching key.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace VallaNo.Runtime
{
    internal static class ComponentGuidIndex
    {
        // --- Caching Mechanism ---
        private static readonly Dictionary<Key, HashSet<string>> s_Cache = new Dictionary<Key, HashSet<string>>();

        private struct Key : System.IEquatable<Key>
        {
            public readonly string profile;
            public readonly string scene;
            public readonly string manager;

            public Key(string p, string s, string m)
            {
                // Null parts are stored as empty strings, so a null scene and an empty scene name
                // produce the same cache key.
                profile = p ?? "";
                scene = s ?? "";
                manager = m ?? "";
            }
            public bool Equals(Key other)
            {
                return string.Equals(profile, other.profile, System.StringComparison.Ordinal) &&
                       string.Equals(scene, other.scene, System.StringComparison.Ordinal) &&
                       string.Equals(manager, other.manager, System.StringComparison.Ordinal);
            }

            public override bool Equals(object o)
            {
                return o is Key k && Equals(k);
            }

            public override int GetHashCode()
            {
                // Unity has .NET Standard 2.1, so System.HashCode should be available.
                return System.HashCode.Combine(profile, scene, manager);
            }
        }

        /// <summary>
        /// Invalidates the saveGuid cache for a specific manager. Should be called when an object is added or removed.
        /// </summary>
        public static void Invalidate(string profile, string scene, string manager)
        {
            // The key is built as in GetOrBuild, so the profile given here must equal
            // ProfileStorage.Selected at build time for the entry to be removed.
            s_Cache.Remove(new Key(profile, scene, manager));
        }

        // Optimized GUID extraction using Burst Compiler for high performance
        /// <summary>
        /// Retrieves or builds the set of component saveGuids present in the current profile container for the specified scene and manager.
        /// </summary>
        public static HashSet<string> GetOrBuild(ProfileSave container, string sceneName, string managerGuid)
        {
            var key = new Key(ProfileStorage.Selected, sceneName, managerGuid);
            // A hit returns the very set instance held in the cache, so changes a caller makes to
            // it are seen by later calls until the key is invalidated.
            if (s_Cache.TryGetValue(key, out var hit))
            {
                return hit;
            }


            var compKeys = new List<string>(1024);
            if (container?.scenes != null)
            {
                for (int i = 0; i < container.scenes.Count; i++)
                {
                    var scn = container.scenes[i];
                    if (scn == null || scn.sceneName != sceneName || scn.managers == null) continue;
                    for (int j = 0; j < scn.managers.Count; j++)
                    {
                        var m = scn.managers[j];
                        if (m == null || m.managerGuid != managerGuid || m.objects == null) continue;
                        for (int k = 0; k < m.objects.Count; k++)
                        {
                            var o = m.objects[k];
                            if (o?.components == null) continue;
                            for (int c = 0; c < o.components.Count; c++)
                            {
                                var comp = o.components[c];
                                if (!string.IsNullOrEmpty(comp?.compKey)) compKeys.Add(comp.compKey);
                            }
                        }
                    }
                }
            }
            // 1024 or more keys go to the Burst job and fewer go to the managed loop; both keep
            // the text before the first '|'.
            var set = compKeys.Count >= 1024 ? BuildSetBurst(compKeys) : BuildSetManaged(compKeys);
            s_Cache[key] = set;
            return set;
        }

        private static HashSet<string> BuildSetManaged(List<string> compKeys)
        {
            var set = new HashSet<string>(compKeys.Count, System.StringComparer.Ordinal);
            for (int i = 0; i < compKeys.Count; i++)
            {
                string key = compKeys[i];
                int pipe = key.IndexOf('|');
                // For "abc|Ns.Door" the GUID is "abc". A key without '|' is used whole, and a key
                // starting with '|' gives an empty GUID that is dropped.
                string guid = pipe >= 0 ? key.Substring(0, pipe) : key;
                if (!string.IsNullOrEmpty(guid))
                {
                    set.Add(guid);
                }
            }
            return set;
        }

        private static HashSet<string> BuildSetBurst(List<string> compKeys)
        {
            var alloc = Allocator.TempJob;
            // Keys are copied into fixed-size native strings because the job cannot read managed
            // strings.
            var keysN = new NativeArray<FixedString512Bytes>(compKeys.Count, alloc);
            for (int i = 0; i < compKeys.Count; i++)
            {
                var f = new FixedString512Bytes();
                f.Append(compKeys[i]);
                keysN[i] = f;
            }

            // The map acts as a concurrent set in which only the keys matter. It is sized to
            // max(128, key count) and disposed by the using declaration when the method returns.
            using var map = new NativeParallelHashMap<FixedString128Bytes, byte>(
                math.max(128, compKeys.Count), alloc);

            var job = new ExtractGuidsJob { compKeys = keysN, map = map.AsParallelWriter() };
            // Indices are handed out in batches of 128, and Complete blocks until every key is
            // processed so the map can be read safely on this thread.
            var handle = job.Schedule(keysN.Length, 128);
            handle.Complete();

            var kv = map.GetKeyValueArrays(alloc);
            var result = new HashSet<string>(kv.Keys.Length, System.StringComparer.Ordinal);
            for (int i = 0; i < kv.Keys.Length; i++) result.Add(kv.Keys[i].ToString());

            kv.Dispose();
            keysN.Dispose();
            return result;
        }

        [BurstCompile]
        private struct ExtractGuidsJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<FixedString512Bytes> compKeys;
            public NativeParallelHashMap<FixedString128Bytes, byte>.ParallelWriter map;

            public void Execute(int index)
            {
                var f = compKeys[index];
                var guid = new FixedString128Bytes();
                // Copies bytes up to the first '|' into the GUID string; TryAdd leaves an existing
                // key alone, so duplicate GUIDs from different components collapse to one entry.
                for (int i = 0; i < f.Length; i++)
                {
                    byte b = f[i];
                    if (b == (byte)'|') break;
                    guid.Append((char)b);
                }
                if (guid.Length > 0) map.TryAdd(guid, 1);
            }
        }
    }
}

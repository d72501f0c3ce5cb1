/*
 * Helpers for the save path that avoid allocating each time. PathTypeKey is a value-type
 * dictionary key made of a path and a type string. Component profiles are grouped by GameObject
 * into pooled lists. Strings are quoted for JSON in a reused buffer. GroupByGO_NoLinq and
 * ReleaseGroupLists work as a pair around one shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Pool;

namespace VallaNo.Runtime
{
    internal static class SavePerfHelpers
    {
        /// <summary>
        /// Equality is ordinal and case-sensitive on both fields, and two null paths or two null
        /// types count as equal.
        /// </summary>
        public readonly struct PathTypeKey : IEquatable<PathTypeKey>
        {
            public readonly string path;
            public readonly string type;

            public PathTypeKey(string p, string t)
            {
                path = p;
                type = t;
            }

            public bool Equals(PathTypeKey other)
            {
                return string.Equals(path, other.path, StringComparison.Ordinal) &&
                       string.Equals(type, other.type, StringComparison.Ordinal);
            }

            public override bool Equals(object obj) => obj is PathTypeKey k && Equals(k);

            /// <summary>
            /// Null fields hash as 0, so (null, null) hashes to 0. Multiplying by 397 keeps swapped
            /// values such as ("a","b") and ("b","a") from cancelling out as a plain XOR would.
            /// unchecked lets the product wrap instead of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return ((path != null ? path.GetHashCode() : 0) * 397) ^
                           (type != null ? type.GetHashCode() : 0);
                }
            }
        }

        internal static class Pools
        {
            /// <summary>
            /// Only this one dictionary is used: GroupByGO_NoLinq returns it, and the next call
            /// clears it.
            /// </summary>
            public static readonly Dictionary<GameObject, List<ComponentProfile>> GoGroups =
                new Dictionary<GameObject, List<ComponentProfile>>(256);

            /// <summary>
            /// Lists are cleared both when taken and when returned. With collectionCheck on,
            /// returning a list that is already in the pool throws. Once the pool holds maxSize
            /// lists, further returned lists are not kept.
            /// </summary>
            private static readonly ObjectPool<List<ComponentProfile>> _listPool =
                new ObjectPool<List<ComponentProfile>>(
                    createFunc:    () => new List<ComponentProfile>(4),
                    actionOnGet:   l => l.Clear(),
                    actionOnRelease: l => l.Clear(),
                    actionOnDestroy: null,
                    collectionCheck: true,
                    defaultCapacity: 10,
                    maxSize: 10000);

            public static List<ComponentProfile> GetList() => _listPool.Get();
            public static void ReleaseList(List<ComponentProfile> l) => _listPool.Release(l);
        }

        // ==========================
        // JSON helper para rutas
        // ==========================
        private static readonly StringBuilder _sbJson = new StringBuilder(256);

        public static string QuoteJson(string s)
        {
            if (s == null) return "null";

            // The buffer is reused across calls, and ToString copies its contents out, so the
            // returned string is independent of later calls.
            var sb = _sbJson;
            sb.Clear();
            sb.Append('"');

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }

            sb.Append('"');
            return sb.ToString();
        }

        // ==========================
        // Grouping helper (reemplaza LINQ group-by GameObject)
        // ==========================
        public static Dictionary<GameObject, List<ComponentProfile>> GroupByGO_NoLinq(List<ComponentProfile> src)
        {
            // Clearing drops entries without returning their lists to the pool. ReleaseGroupLists
            // on the previous result should come before the next grouping.
            var groups = Pools.GoGroups;
            groups.Clear();

            if (src == null) return groups;

            for (int i = 0; i < src.Count; i++)
            {
                var cp = src[i];
                if (cp == null || cp.isRemoved) continue;

                var c = cp.component;
                // Unity's bool conversion is false for destroyed components as well as null ones,
                // so both are skipped.
                if (!c) continue;

                var go = c.gameObject;
                if (!groups.TryGetValue(go, out var list))
                    groups[go] = list = Pools.GetList();

                list.Add(cp);
            }

            return groups;
        }

        /// <summary>
        /// Returns every group list to the pool and then clears the dictionary. A null dictionary
        /// is ignored, and an empty one is only cleared.
        /// </summary>
        public static void ReleaseGroupLists(Dictionary<GameObject, List<ComponentProfile>> groups)
        {
            if (groups == null || groups.Count == 0)
            {
                groups?.Clear();
                return;
            }

            foreach (var kv in groups)
                Pools.ReleaseList(kv.Value);

            groups.Clear();
        }
    }
}

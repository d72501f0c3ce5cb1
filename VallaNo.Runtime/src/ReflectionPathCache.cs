/*
 * Caches, per component type, the member path names that ReflectionPathUtility.GetAllMemberPaths
 * produces, so reflection runs once per type. GetAllPaths fills the cache lazily, and Warm fills
 * it ahead for a set of components. Invalidate or Clear drop entries so that the next lookup
 * reflects again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class ReflectionPathCache
    {
        static readonly Dictionary<Type, string[]> _pathsByType = new();

        public static string[] GetAllPaths(Component c)
        {
            // The Unity bool check also treats destroyed components as missing and returns an
            // empty array.
            if (!c) return Array.Empty<string>();
            var t = c.GetType();
            if (_pathsByType.TryGetValue(t, out var cached) && cached != null)
                return cached;

            // Starting with an empty map means a failed reflection leaves Count at 0, so the type
            // is cached as empty below.
            Dictionary<string, object> map = new();
            string[] paths;

            try
            {
                map = ReflectionPathUtility.GetAllMemberPaths(c);
            }
            catch (Exception ex)
            {
                ASLog.Error(
                    $"[ReflectionPathCache] Critical failure while reflecting and caching paths for Component: {c.gameObject.name} ({c.GetType().Name}). " +
                    $"Reflection could not complete, likely due to a required setup missing (e.g., NavMeshAgent). Caching empty/partial paths to prevent repeated errors. \n\tRoot Error: {ex.Message}"
                );
                
                // Fall through to cache an empty path set rather than
                // leaving the type uncached and polluting logs.
            }

            if (map == null || map.Count == 0) 
            {
                var empty = Array.Empty<string>();
                _pathsByType[t] = empty;
                return empty;
            }

            paths = map.Keys.ToArray();
            _pathsByType[t] = paths;

            return paths;
        }

        public static void Warm(IEnumerable<Component> comps)
        {
            if (comps == null) return;
            foreach (var type in comps.Where(x => x).Select(x => x.GetType()).Distinct())
            {
                if (_pathsByType.ContainsKey(type)) continue;
                // Uses the first live component of this type as the reflection sample. Unlike
                // GetAllPaths, exceptions from GetAllMemberPaths here are not caught and reach the
                // caller.
                var c = comps.FirstOrDefault(c => c && c.GetType() == type);
                if (!c) continue;
                var map = ReflectionPathUtility.GetAllMemberPaths(c);
                _pathsByType[type] = map.Keys.ToArray();
            }
        }
        public static void Invalidate(Type t) { if (t != null) _pathsByType.Remove(t); }
        public static void Clear() => _pathsByType.Clear();
    }
}

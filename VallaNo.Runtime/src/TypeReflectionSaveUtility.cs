using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Utilities for resolving which members of a type are saveable.
    /// Distinguishes non-indexed public read/write properties (saveable)
    /// from internal / read-only / auto-readonly / indexed members (skipped),
    /// so the save path never has to throw inside the reflection accessors.
    /// </summary>
    public static class TypeReflectionSaveUtility
    {
        // Reflection flags used by every saveable-member lookup
        const BindingFlags PropertyFlags = BindingFlags.Public | BindingFlags.Instance;
        const BindingFlags FieldFlags    = BindingFlags.Public | BindingFlags.Instance;

        static readonly Dictionary<Type, SaveableTypeInfo> _cache = new();

        // -------------------------------------------------
        // PUBLIC API
        // -------------------------------------------------

        /// <summary>
        /// Returns the property and field names of <paramref name="type"/> that
        /// are safe to get/set.
        /// </summary>
        public static SaveableTypeInfo GetSaveableMembers(Type type)
        {
            // Null types map to the shared Empty instance, which is never stored in the cache.
            if (type == null)
                return SaveableTypeInfo.Empty;

            if (_cache.TryGetValue(type, out var cached))
                return cached;

            var info = BuildForType(type);
            _cache[type] = info;
            return info;
        }

        /// <summary>
        /// Lightweight path-based check: can this <paramref name="path"/>
        /// be written safely (public, non-indexed, read/write)?
        /// </summary>
        public static bool IsMemberSaveable(Type hostType, string path)
        {
            if (hostType == null || string.IsNullOrEmpty(path))
                return false;

            var member = ResolveMember(hostType, path);
            return member switch
            {
                PropertyInfo pi => IsPropertySaveable(pi),
                FieldInfo    fi => IsFieldSaveable(fi),
                _              => false
            };
        }

        /// <summary>
        /// Resolves a dotted member path (e.g. "transform.position.x") against
        /// <paramref name="root"/> using public instance properties and fields.
        /// Returns null if any segment cannot be resolved.
        /// </summary>
        public static MemberInfo ResolveMember(Type root, string path)
        {
            // Segments are matched case sensitively; an empty segment, such as from "a..b", fails
            // to resolve.
            var parts = path.Split('.');
            var cur = root;
            MemberInfo last = null;

            // Properties win over fields when a segment name matches both.
            foreach (var p in parts)
            {
                var pi = cur.GetProperty(p, PropertyFlags);
                if (pi != null) { last = pi; cur = pi.PropertyType; continue; }

                var fi = cur.GetField(p, FieldFlags);
                if (fi != null) { last = fi; cur = fi.FieldType; continue; }

                return null;
            }
            // Only the final member is returned, so an intermediate segment may be read-only and
            // the path still counts as saveable.
            return last;
        }


        public static SaveableTypeInfo GetSaveableMembers(Component sample)
        {
            if (!sample) return SaveableTypeInfo.Empty;
            // Cloned so that adding DeepPaths never changes the cached per-type entry shared by
            // other callers.
            var typeInfo = GetSaveableMembers(sample.GetType()).Clone();

            try
            {
                var map = ReflectionPathUtility.GetAllMemberPaths(sample);
                if (map == null) return typeInfo;
                foreach (var path in map.Keys)
                {
                    // A path is kept only if its last member resolves through public instance
                    // members and is writable. A name that hides an inherited member makes the
                    // lookup ambiguous; that path alone is skipped.
                    try
                    {
                        if (IsMemberSaveable(sample.GetType(), path))
                            typeInfo.DeepPaths.Add(path);
                    }
                    catch (AmbiguousMatchException) { }
                }
            }
            catch { /* keep whatever DeepPaths were collected on any error */ }

            return typeInfo;
        }


        // -------------------------------------------------
        // BUILD
        // -------------------------------------------------

        static SaveableTypeInfo BuildForType(Type type)
        {
            var info = new SaveableTypeInfo(type);

            foreach (var pi in type.GetProperties(PropertyFlags))
                if (IsPropertySaveable(pi))
                    info.Properties.Add(pi.Name);

            foreach (var fi in type.GetFields(FieldFlags))
                if (IsFieldSaveable(fi))
                    info.Fields.Add(fi.Name);

            return info;
        }


        // -------------------------------------------------
        // SAVEABILITY RULES
        // -------------------------------------------------

        static bool IsPropertySaveable(PropertyInfo pi)
        {
            if (pi == null) return false;
            if (pi.GetIndexParameters().Length > 0)   return false;   // indexer

            // Passing false returns only public accessors, so a non-public setter yields null
            // here.
            var get = pi.GetGetMethod(false);
            var set = pi.GetSetMethod(false);

            if (!pi.CanRead || !pi.CanWrite)          return false;   // no public get/set
            if (get == null || set == null)           return false;
            if (!get.IsPublic || !set.IsPublic)       return false;   // internal/private
            // An instance property has instance accessors, so this check only matters for members
            // reached differently.
            if (get.IsStatic  || set.IsStatic)        return false;   // instance only

            return true;
        }

        static bool IsFieldSaveable(FieldInfo fi)
        {
            if (fi == null)              return false;
            if (!fi.IsPublic)            return false;
            if (fi.IsStatic)             return false;
            // Const fields have no storage to write.
            if (fi.IsLiteral)            return false;               // const
            // Readonly fields may be set only in constructors.
            if (fi.IsInitOnly)           return false;               // readonly
            return true;
        }


    }

    /// <summary>Cache entry describing a type's saveable members.</summary>
    public sealed class SaveableTypeInfo
    {
        public readonly Type Type;
        /// <summary>
        /// Ordinal comparison keeps member names case sensitive, matching reflection lookups.
        /// </summary>
        public readonly HashSet<string> Fields     = new(StringComparer.Ordinal);
        public readonly HashSet<string> Properties = new(StringComparer.Ordinal);
        public readonly HashSet<string> DeepPaths = new(StringComparer.Ordinal);

        public SaveableTypeInfo(Type type) { Type = type; }

        public SaveableTypeInfo Clone()
        {
            var copy = new SaveableTypeInfo(Type);
            copy.Fields.UnionWith(Fields);
            copy.Properties.UnionWith(Properties);
            copy.DeepPaths.UnionWith(DeepPaths);
            return copy;
        }

        /// <summary>
        /// Shared instance; callers adding to its sets would change it for everyone.
        /// </summary>
        public static readonly SaveableTypeInfo Empty = new(null);
    }
}

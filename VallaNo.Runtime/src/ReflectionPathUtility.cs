/*
 * Flattens a Unity object into a dictionary of member paths and later reads or writes single
 * values through those same paths. GetAllMemberPaths drives Recurse over serialized fields,
 * writable properties, collections, curves and gradients, recording leaf values, containers and
 * "__"-prefixed metadata such as hierarchy path and destroyed state. GetValueByPath and
 * SetValueByPath parse a path with SplitPath into name and indexer segments and walk it, using
 * FindField for m_ fields, DictKey for dictionary keys and ConvertForType to coerce values to the
 * target type. ReadRedirects and WriteRedirects steer material and mesh members to their shared
 * counterparts on both the read and the write side.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Holds no static state besides the Flags constant: each GetAllMemberPaths call gets a fresh
    /// result dictionary and visited set, so separate calls do not interfere.
    /// </summary>
    public static class ReflectionPathUtility
    {
        /// <summary>
        /// Instance members of any visibility. Field and property lookups in this class use these
        /// flags, or the same three flags written out in the redirect tables.
        /// </summary>
        const System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Instance;

		/// <summary>
		/// Turns a Unity-style internal field name into the camel-case name its property would
		/// carry: "m_Speed" becomes "speed" and "m_isOn" stays "isOn". Only the first character
		/// after the prefix is lowered. Names without the prefix, and the bare "m_", come back
		/// unchanged. Recurse, GetValueByPath, NormalizePath and FindField all use this one
		/// mapping, so recorded names and looked-up names agree.
		/// </summary>
		public static string ConvertInternalNameToPropertyName(string internalName)
		{
			if (internalName.StartsWith("m_") && internalName.Length > 2)
			{
				var withoutPrefix = internalName.Substring(2);
				return char.ToLowerInvariant(withoutPrefix[0]) + withoutPrefix.Substring(1);
			}
			return internalName; // already looks like a property name
		}
		
		/// <summary>
        /// Enumerates all members recursively and returns a dictionary mapping path-> value.
        /// </summary>
        public static Dictionary<string, object> GetAllMemberPaths(object root)
        {
            // Keys are paths such as "speed", "items[2]" or "fade.colorKeys[0].time". The empty
            // root path is never written as a key; only "__"-prefixed metadata keys describe the
            // root itself.
            var result = new Dictionary<string, object>();
            // Shared by the whole walk, so a reference-type object reached through two paths is
            // expanded only under the first; the second path gets no entry. This also stops cycles
            // such as a parent and child that point at each other.
            var visited = new HashSet<object>();

            // An exception escaping Recurse is logged and the paths gathered up to that point are
            // still returned, so the caller gets a partial map instead of an exception. Property
            // getter failures are caught inside Recurse and never reach here.
            try
            {
                Recurse(root, path: "", result, visited);
            }
            catch (Exception ex)
            {
				string rootObjectName;
				// Components are named by their GameObject and type so the log line shows which
				// scene object failed.
				if (root is Component comp)
				{
					rootObjectName = $"{comp.gameObject.name} ({comp.GetType().Name})";
				}
				else
				{
					rootObjectName = $"{root.GetType().Name}";
				}

                ASLog.Error($"[ReflectionPathUtility] Failed to fully reflect object '{rootObjectName}'. " +
                                 $"An **unhandled** exception occurred during path traversal for the root object. " +
                                 $"\n\tRoot Error: {ex.Message}" +
                                 $"\n\tStackTrace: {ex.StackTrace}");
            }

            // Empty for a null root, because Recurse returns at once for a null object at the
            // empty path.
            return result;
        }

		/// <summary>
		/// Depth-first walk writing one dictionary entry per reachable path. The checks run in a
		/// fixed order: root metadata, null, destroyed state, leaf types, cycle guard, Transform
		/// metadata, special containers, then fields and properties. path is empty only for the
		/// root; child paths append ".name" or "[index]", leaving out the dot at the root.
		/// </summary>
		private static void Recurse(object obj, string path, Dictionary<string, object> result, HashSet<object> visited)
		{
            // -------------------------------------------------------------
            // 1) Custom surrogates injection
            // -------------------------------------------------------------

            // Every Component at the root path (path == "") gets its hierarchy path recorded.
            if (obj is Component targetRootComp && string.IsNullOrEmpty(path))
            {
                // Written before the null check. For a component on a GameObject "Body" under
                // "Player" under "World" this gives "World/Player/Body".
                result["__hierarchyPath"] = GetHierarchyPath(targetRootComp.transform);
            }

            if (obj == null)
            {
                // A null child is still recorded, so setting that path later writes null back into
                // the member.
                if (!string.IsNullOrEmpty(path)) result[path] = null;
                return;
            }

            // Record the destroyed state of nested components before any early-exit branches below.
            // Unity's == null returns true once the object has been destroyed.
            if (obj is Component cmp && !string.IsNullOrEmpty(path))
            {
                // obj is typed object, so the null check above compared references and let a
                // destroyed component through; cmp == null here uses Unity's equality, which
                // reports destroyed objects as null.
                bool isDestroyed = (cmp == null) || cmp.Equals(null);
                // Stored beside the component's own entry, e.g. "target" and
                // "target.__isDestroyed".
                result[path + ".__isDestroyed"] = isDestroyed;
            }

            // The runtime type, so a member declared as object or as a base class is classified by
            // what it actually holds.
            var t = obj.GetType();

            // Only treat these specific types as leaf values (exclude serializable classes), and
            // any type a registered type hook handles, which is saved whole through its hook
            if (!string.IsNullOrEmpty(path) &&
                (t.IsPrimitive ||
                 t.IsEnum ||
                 t == typeof(string) ||
                 typeof(UnityEngine.Object).IsAssignableFrom(t) ||
                 t == typeof(decimal) ||
                 Nullable.GetUnderlyingType(t) != null ||
                 AutoSaveHookRegistry.TypeHooks.TryGet(t, out _)))
            {
                // Leaves end this branch. Nested UnityEngine.Object values, components included,
                // are stored as references and never expanded, so only the root's own members are
                // walked. The root itself never counts as a leaf because its path is empty.
                result[path] = obj;
                return;
            }

            // Cycle guard: reference-type instances are never recursed into twice.
            // Value types are copied on assignment and are not tracked.
            if (!(obj is ValueType))
            {
                if (visited.Contains(obj))
                    return;
                // Added before the members are walked, so a member pointing back to an ancestor
                // stops at the check above.
                visited.Add(obj);
            }

			// Add a hierarchy path for GameObject-related components (e.g. Transform, Renderer, Collider)
			// (ensures that path-based lookups still work even when GUIDs are missing in migrated/copied references).
			if (obj is Transform tObj && string.IsNullOrEmpty(path))
			{
				// Only a root Transform reaches this block, since nested Transforms were already
				// stored as leaves.
				var goObj = tObj.gameObject;
				result["__activeSelf"] = goObj.activeSelf;
				// !goObj uses Unity's bool conversion, which is false for a destroyed GameObject,
				// so this entry is true once it has been destroyed.
				result["__isDestroyed"] = !goObj;
				result["__hierarchyPath"] = GetHierarchyPath(tObj);

				// The key is written only when the library returns a GUID; otherwise it is absent
				// rather than empty.
				if (GlobalReferenceLibrary.TryGetGuid(goObj, out string goGuid))
				{
					result["__savedGUID"] = goGuid;
				}
				
				result["__originalName"] = goObj.name;
				// "" when the GameObject has no parent, because GetHierarchyPath returns "" for
				// null.
				result["__originalParentPath"] = GetHierarchyPath(goObj.transform.parent);
				
				// Full type names of the attached components in GetComponents order. c != null
				// uses Unity's equality on Component, so missing and destroyed components are both
				// dropped.
				result["__componentTypes"] = goObj.GetComponents<Component>()
					.Where(c => c != null)
					.Select(c => c.GetType().FullName)
					.ToArray();
			}

            // Only a root Animator gets here, since nested ones were stored as leaves; for the
            // root nothing beyond the metadata above is recorded.
            if (obj is Animator)
            {
                // Do not recurse into Animator internals; store the component itself.
                if (!string.IsNullOrEmpty(path)) result[path] = obj;
                return;
            }

            // AnimationCurve is a plain class rather than a UnityEngine.Object, so it is not a
            // leaf; the curve is stored whole and each keyframe is walked too, giving paths such
            // as "curve.keys[0]" followed by that keyframe's own members.
            if (obj is AnimationCurve curve)
            {
                if (!string.IsNullOrEmpty(path)) result[path] = curve;
                for (int i = 0; i < curve.keys.Length; i++)
                {
                    string childPath = string.IsNullOrEmpty(path) ? $"keys[{i}]" : $"{path}.keys[{i}]";
                    Recurse(curve.keys[i], childPath, result, visited);
                }
                return;
            }

            // Same treatment for gradients: the object itself, then colorKeys[i] and alphaKeys[i]
            // as two path families, which SetValueByPath can grow through EnsureGradientArraySize.
            if (obj is Gradient gradient)
            {
                if (!string.IsNullOrEmpty(path)) result[path] = gradient;
                for (int i = 0; i < gradient.colorKeys.Length; i++)
                {
                    string childPath = string.IsNullOrEmpty(path) ? $"colorKeys[{i}]" : $"{path}.colorKeys[{i}]";
                    Recurse(gradient.colorKeys[i], childPath, result, visited);
                }
                for (int i = 0; i < gradient.alphaKeys.Length; i++)
                {
                    string childPath = string.IsNullOrEmpty(path) ? $"alphaKeys[{i}]" : $"{path}.alphaKeys[{i}]";
                    Recurse(gradient.alphaKeys[i], childPath, result, visited);
                }
                return;
            }

            // Handle IDictionary early
            if (obj is IDictionary dictObj)
            {
                // Handled before IEnumerable, since dictionaries are enumerable too and would
                // otherwise be indexed by position instead of by key.
                if (!string.IsNullOrEmpty(path)) result[path] = obj; // store the dictionary itself
                foreach (DictionaryEntry entry in dictObj)
                {
                    // The key text goes in brackets with no quotes, e.g. "[7]" or "[Sword]"; a
                    // null key becomes "[null]". When SplitPath reads a numeric key back it also
                    // fills Index.
                    var keyString = entry.Key?.ToString() ?? "null";
                    string childPath = string.IsNullOrEmpty(path) ? $"[{keyString}]" : path + $"[{keyString}]";
                    Recurse(entry.Value, childPath, result, visited);
                }
                return;
            }

            // Handle IEnumerable
            if (obj is IEnumerable enumObj && !(obj is string) && !(obj is UnityEngine.Object))
            {
                // The UnityEngine.Object exclusion above keeps a root Transform, which enumerates
                // its children, on the field and property route below.
                if (!string.IsNullOrEmpty(path)) result[path] = obj; // store the array/list/enumerable itself

                // Use an int index for enumerables
                // Numeric indexes are written with no quotes (e.g. [0]), which SplitPath parses
                // as an integer.
                int index = 0;
                // Indexes follow enumeration order, so for unordered collections such as a HashSet
                // an index is only the position seen during this walk.
                foreach (var item in enumObj)
                {
                    string childPath = string.IsNullOrEmpty(path) ? $"[{index}]" : $"{path}[{index}]";
                    Recurse(item, childPath, result, visited);
                    index++;
                }
                return;
            }

            // Enumerate ALL instance fields: public OR SerializeField private/protected
            foreach (var field in t.GetFields(Flags))
            {
                if (field.IsStatic) continue;
                if (field.IsNotSerialized) continue;

                // Mirrors Unity's serialization rules: [NonSerialized] excludes even public
                // fields, and private or protected fields need [SerializeField].
                bool include =
                    field.IsPublic ||
                    field.GetCustomAttribute<SerializeField>() != null;

                if (!include) continue;

                var fieldType = field.FieldType;
                // Delegate and pointer fields are skipped entirely, with no entry recorded.
                if (typeof(Delegate).IsAssignableFrom(fieldType) || fieldType.IsPointer)
                    continue;

                var fieldName = field.Name;
                // Paths use the property-style name, so a field m_Color is recorded as "color";
                // GetValueByPath and SetValueByPath reach it again through FindField when no
                // property of that name exists.
                if (fieldName.StartsWith("m_"))
                {
                    fieldName = ConvertInternalNameToPropertyName(fieldName);
                }

                var childPath = string.IsNullOrEmpty(path)
                    ? fieldName
                    : $"{path}.{fieldName}";

                // GetValue boxes struct fields, so walking a struct member works on a copy and
                // never changes the object.
                Recurse(field.GetValue(obj), childPath, result, visited);
            }

            // Enumerate ALL instance properties: public and non-public.
            // Animator properties are never traversed.
            if (t == typeof(Animator) || typeof(Animator).IsAssignableFrom(t))
                return;
            // Only properties with a setter are recorded, so each recorded property path is one
            // SetValueByPath's property branch can assign; indexed properties would need arguments
            // GetValue is not given. Properties run after fields, so when an m_X field and an X
            // property share a path, the property's value is what stays in the map.
            foreach (var prop in t.GetProperties(Flags))
            {
                // Only include properties that can be read and written and have no index parameters
                if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                {
                    object propVal;
                    // ReadRedirects runs first, so Renderer.material is read as sharedMaterial and
                    // the instancing getter is not called.
                    try
                    {
                        // Honour the redirect table before falling back to the real getter.
                        if (!ReadRedirects.TryGet(obj, prop.Name, out propVal))
                            propVal = prop.GetValue(obj);
                    }
                    catch (Exception ex)
                    {
                        // Name the object whose getter threw, to find the Component causing issues
                        
                        string rootObjectName;
                        if (obj is Component comp)
                        {
                            rootObjectName = $"{comp.gameObject.name} ({comp.GetType().Name})";
                        }
                        else
                        {
                            rootObjectName = $"{obj.GetType().Name}";
                        }
                        
                        var memberName = prop.Name;
                        
                        ASLog.Warn($"[ReflectionPathUtility] Failed to read property '{memberName}' on object: '{rootObjectName}'. This property getter likely threw an exception because the component is not initialized correctly. Skipping member. \n\tOriginal Error: {ex.Message}");
                        // The member gets no entry at all rather than a null, so nothing is
                        // written back for it later.
                        continue;
                    }

                    var childPath = string.IsNullOrEmpty(path)
                        ? prop.Name
                        : $"{path}.{prop.Name}";

                    // Pass into the normal path-building recursion
                    Recurse(propVal, childPath, result, visited);
                }
            }
        }

		/// <summary>
		/// Builds a slash-separated path from the scene root down, e.g. "Hand" under "Arm" under
		/// "Player" gives "Player/Arm/Hand". tf == null uses Unity's equality, so a destroyed
		/// Transform also yields "".
		/// </summary>
		public static string GetHierarchyPath(Transform tf)
		{
			if (tf == null) return "";
			List<string> pathParts = new List<string>();
			while (tf != null)
			{
				pathParts.Insert(0, tf.name);
				tf = tf.parent;
			}
			return string.Join("/", pathParts);
		}

        /// <summary>
        /// Reads the value at a path in the form GetAllMemberPaths produces. Any unresolvable step
        /// returns null: a null along the way, a missing dictionary key, an index out of range or
        /// an unknown member. A null result therefore does not distinguish a stored null from a
        /// failed lookup.
        /// </summary>
        public static object GetValueByPath(object root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return null;

            // --- Transform any legacy "m_" segments to public properties before traversal ---
            var segs = path.Split('.');
            // Join restores the pieces, so only segments beginning with "m_" change, e.g.
            // "m_Materials[0].m_Color" becomes "materials[0].color".
            for (int i = 0; i < segs.Length; i++)
            {
                var s = segs[i];
                if (!s.StartsWith("[") && s.StartsWith("m_"))
                    segs[i] = ConvertInternalNameToPropertyName(s);
            }
            path = string.Join(".", segs);
            // ---------------------------------------------------------------------------------------
            
            foreach (var seg in SplitPath(path))
            {
                // A null midway, e.g. an unassigned reference before ".name", ends the lookup with
                // null instead of throwing.
                if (root == null)
                    return null;

                // --- Deal with indexers (lists, dictionaries, etc)
                if (seg.IsIndexer)
                {
                    // DictKey converts the bracket text to the key type, so "[7]" finds key 7 in a
                    // Dictionary<int, T>; dictionaries are tested before IList.
                    if (root is IDictionary dict)
                    {
                        if (!dict.Contains(DictKey(dict, seg)))
                        {
	                        ASLog.Error($"[Reflection] Dictionary does not contain key '{seg.Key}'");
                            return null;
                        }
                        root = dict[DictKey(dict, seg)];
                        continue;
                    }

                    if (root is IList list)
                    {
                        // Out-of-range indexes return null silently; only a missing dictionary key
                        // and a non-indexable type are logged.
                        if (seg.Index < 0 || seg.Index >= list.Count)
                            return null;
                        root = list[seg.Index];
                        continue;
                    }

	                ASLog.Error($"[Reflection] Cannot index into type {root.GetType().Name}");

                    return null;
                }// --- End Indexer deal

                // --- Deal with normal fields and properties ---
                var t = root.GetType();

                // --- Deal with custom surrogates ---
                if (seg.Name.StartsWith("__"))
                {
                    // Metadata names are answered from the live component, not from a saved map,
                    // and the result is returned at once, so any segments after a "__" name are
                    // ignored. On a non-Component or for an unknown "__" name the result is null.
                    if (root is Component comp)
                    {
                        switch (seg.Name)
                        {
                            case "__hierarchyPath":
                                return GetHierarchyPath(comp.transform);
                            case "__savedGUID":
                                return GlobalReferenceLibrary.TryGetGuid(comp.gameObject, out string guid) && !string.IsNullOrEmpty(guid) ? guid : null;
                            case "__isDestroyed":
                                // comp's bool conversion is false once it is destroyed, giving
                                // true; for a live component Equals(null) is false.
                                return comp ? comp.Equals(null) : true;
                            case "__activeSelf":
                                // Only a Transform answers this, matching Recurse, which records
                                // __activeSelf only for a root Transform.
                                return (comp is Transform tf) ? (object)tf.gameObject.activeSelf : null;
                        }
                    }
                    return null;
                }
                // -- End custom surrogates

                System.Reflection.FieldInfo fi = FindField(t, seg.Name);
                if (fi != null)
                {
                    root = fi.GetValue(root);
                    continue;
                }

                System.Reflection.PropertyInfo pi = t.GetProperty(seg.Name, Flags);
                if (pi != null && pi.CanRead)
                {
                    // Redirects are consulted only once a readable property of that name exists,
                    // so "material" on a Renderer returns sharedMaterial.
                    if (ReadRedirects.TryGet(root, seg.Name, out var redirected))
                        root = redirected;
                    else
                        root = pi.GetValue(root);
                    continue;
                }
                else
                {
                    // Fallback: if this is an "m_" name, retry as a normal property name
                    if (seg.Name.StartsWith("m_"))
                    {
                        var aliased = ConvertInternalNameToPropertyName(seg.Name);
                        ASLog.Warn($"[Reflection] '{seg.Name}' not found on {t.Name}, retrying as '{aliased}'");

                        pi = t.GetProperty(aliased, Flags);
                        if (pi != null && pi.CanRead)
                        {
                            ASLog.Log($"[Reflection] Fallback succeeded: '{aliased}' found on {t.Name}");
                            root = pi.GetValue(root);
                            continue;
                        }
                        ASLog.Error($"[Reflection] Fallback failed: '{aliased}' not found on {t.Name}");
                    }

                    // Logs the member and type so a stale or misspelled path can be traced; the
                    // caller only sees null.
                    ASLog.Error($"[Reflection] Could not resolve member '{seg.Name}' on type {t.Name}");
                    return null;
                }
            }

            // After the last segment root holds the value itself, boxed for value types, so
            // changing a returned struct does not touch the object.
            return root;
        }

        /// <summary>
        /// Set a value on a root object by path. Returns true on success.
        /// Supports indexers like 'keys[2].value' and 'materials[1]'.
        /// </summary>
        public static bool SetValueByPath(object root, string path, object value)
        {
            // Element type used for conversion: an array's element type, else the first generic
            // argument, else object, for which ConvertForType passes any value through unchanged.
            System.Type GetListElementType(object list)
            {
                var type = list.GetType();
                if (type.IsArray) return type.GetElementType();
                if (type.IsGenericType && type.GetGenericArguments().Length > 0)
                    return type.GetGenericArguments()[0];
                return typeof(object);
            }
            
            // Returns false without logging for a null root or an empty path.
            if (root == null || string.IsNullOrEmpty(path))
                return false;

            // Segments are used as written, with no "m_" conversion; FindField finds a field
            // either by its own name or by the property-style name Recurse gave it.
            var segs = SplitPath(path);
            
            // Rebuild a normalized path string from segment indexes [0..lastIndex]
            string Rebuild(int lastIndex)
            {
                // Example: for segments fade, colorKeys, [3], time, Rebuild(2) gives
                // "fade.colorKeys[3]" and Rebuild(-1) gives "". Indexers use their Key text, and a
                // dot goes before a name but never before a bracket.
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i <= lastIndex; i++)
                {
                    var s = segs[i];
                    if (s.IsIndexer)
                        sb.Append($"[{s.Key ?? s.Index.ToString()}]");
                    else
                        sb.Append(s.Name);
                    if (i < lastIndex && !segs[i + 1].IsIndexer) sb.Append('.');
                }
                return sb.ToString();
            }
            
            if (segs.Count == 0)
                return false;
            
            // ----------------------------
            // 1) Auto-extend gradient arrays that are too small to hold the requested index
            //    (colorKeys / alphaKeys / curve.keys)
            // ----------------------------
            for (int segIndex = 1; segIndex < segs.Count; segIndex++)
            {
                // Runs before anything is read so that the drill-down below finds the index
                // present. Example: "fade.colorKeys[3].time" on a gradient with two color keys
                // first grows colorKeys to four, the added keys being default GradientColorKey
                // values.
                if (segs[segIndex].IsIndexer)
                {
                    var collSeg = segs[segIndex - 1];
                    if (!collSeg.IsIndexer)
                    {
                        // A non-numeric key has Index 0, so it asks for size 1.
                        int requiredSize = segs[segIndex].Index + 1;
                        // The path of the object owning the keys array; when the array is a member
                        // of root itself this is "", for which GetValueByPath returns null and no
                        // resizing happens.
                        string containerPath = Rebuild(segIndex - 2);
                        
                        // Gradient deal
                        switch (collSeg.Name)
                        {
                            // Matching is by member name only; the helpers return without change
                            // when the object at containerPath is not a Gradient or an
                            // AnimationCurve.
                            case "colorKeys":
                            case "alphaKeys":
                                EnsureGradientArraySize(root, containerPath, collSeg.Name, requiredSize); break;
                            
                            // Curve deal
                            case "keys":
                                EnsureCurveArraySize(root, containerPath, requiredSize); break;
                        }
                    }
                }
            }
            
                        // ----------------------------
            // 2) If setting a member on a struct, write the whole struct back
            // ----------------------------
            var lastSegPre = segs[^1];
            // Assigning a member of a struct changes only a boxed copy, so the copy is modified
            // and then written to its parent path by a recursive call. Example: "spawn.offset.y"
            // with "2" reads offset as a boxed Vector3, sets y to 2f, then calls
            // SetValueByPath(root, "spawn.offset", box), which assigns the whole Vector3.
            if (!lastSegPre.IsIndexer && segs.Count >= 2)
            {
                var parentPath = Rebuild(segs.Count - 2);
                // GetValueByPath converts m_ segments and uses read redirects, so the parent is
                // found the same way a read would find it.
                var parentObj = GetValueByPath(root, parentPath);
                if (parentObj != null && parentObj.GetType().IsValueType)
                {
                    var parentType = parentObj.GetType();
                    var fi = FindField(parentType, lastSegPre.Name);
                    if (fi != null)
                    {
                        // A value that can't be converted fails the call, as in the try below.
                        try { fi.SetValue(parentObj, ConvertForType(value, fi.FieldType)); }
                        catch (Exception ex) { ASLog.Warn("SetValueByPath error at '" + path + "': " + ex.Message); return false; }
                        // Each recursive call has a path one segment shorter, so nested structs
                        // are written back level by level until a reference-type owner or a
                        // collection takes the value.
                        return SetValueByPath(root, parentPath, parentObj);
                    }
                    var pi = parentType.GetProperty(lastSegPre.Name, Flags);
                    if (pi != null && pi.CanWrite)
                    {
                        try { pi.SetValue(parentObj, ConvertForType(value, pi.PropertyType)); }
                        catch (Exception ex) { ASLog.Warn("SetValueByPath error at '" + path + "': " + ex.Message); return false; }
                        return SetValueByPath(root, parentPath, parentObj);
                    }
                }
            }
    
            object parent = root;
            // ----------------------------
            // 3) Drill to the parent of the final segment
            // ----------------------------
            for (int i = 0; i < segs.Count - 1; i++)
            {
                // Walks every segment but the last with the same field, property and redirect
                // rules as GetValueByPath, but returns false instead of logging; a null anywhere,
                // including a missing index or dictionary key, ends with false.
                var seg = segs[i];
                if (seg.IsIndexer)
                {
                    if (parent is IList list)
                    {
                        if (seg.Index < 0 || seg.Index >= list.Count) parent = null;
                        else parent = list[seg.Index];
                    }
                    else if (parent is IDictionary dict)
                    {
                        if (!dict.Contains(DictKey(dict, seg))) parent = null;
                        else parent = dict[DictKey(dict, seg)];
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    var t = parent?.GetType();
                    if (t == null) return false;
    
                    var fi = FindField(t, seg.Name);
                    if (fi != null)
                    {
                        parent = fi.GetValue(parent);
                    }
                    else
                    {
                        var pi = t.GetProperty(seg.Name, Flags);
                        if (pi != null && pi.CanRead)
                        {
                            if (ReadRedirects.TryGet(parent, seg.Name, out var redirected))
                                parent = redirected;
                            else
                                parent = pi.GetValue(parent, null);
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                if (parent == null) return false;
            }
    
            var last = segs[^1];
            // From here on, conversion, cast and setter exceptions become a logged warning and a
            // false result.
            try
            {
                // ----------------------------
                // 4) Array / list element assignment
                // ----------------------------
                if (last.IsIndexer && parent is IList list)
                {
                    // Negative indexes always fail; they arise only from a path like "[-1]", which
                    // int.TryParse accepts.
                    if (last.Index < 0)
                        return false;

                    // Auto-expand: grow a List<T> with null/default entries until the target
                    // index is reachable. Fixed-size collections cannot be grown.
                    if (last.Index >= list.Count)
                    {
                        // Only an exact List<T> is grown; arrays and other IList types fail with
                        // an error. Example: writing "items[4]" into a List<int> of count 2 first
                        // adds three zeros, then sets index 4.
                        if (list.GetType().IsGenericType
                            && list.GetType().GetGenericTypeDefinition() == typeof(List<>))
                        {
                            var elementType = GetListElementType(list);
                            while (list.Count <= last.Index)
                                list.Add(elementType.IsValueType ? Activator.CreateInstance(elementType) : null);
                        }
                        else
                        {
                            ASLog.Error($"[Reflection] Cannot write to index {last.Index} in fixed-size collection {list.GetType().Name}.");
                            return false;
                        }
                    }
    
                    var elemType = GetListElementType(list);
                    // ConvertForType coerces the value to the element type, e.g. "3" into 3 for a
                    // List<int>; a value it cannot convert makes this assignment throw.
                    list[last.Index] = ConvertForType(value, elemType);
                    
                    // Write container back if needed
                    var containerIndex = segs.FindLastIndex(s => s.IsIndexer);
                    // A collection reached through a getter may be a copy, so the changed
                    // collection is assigned back to the member holding it. For "curve.keys[1]",
                    // containerIndex is 2, the member is "keys", the owner path is "curve", and
                    // the Keyframe[] is set through the curve's keys property.
                    if (containerIndex > 0 && !segs[containerIndex - 1].IsIndexer)
                    {
                        var containerMemberName = segs[containerIndex - 1].Name;
                        object owner;
                        if (containerIndex - 2 >= 0)
                        {
                            var ownerPath = Rebuild(containerIndex - 2);
                            owner = GetValueByPath(root, ownerPath);
                        }
                        else
                        {
                            owner = root; 
                        }

                        var ownerType = owner?.GetType();
                        if (owner != null && ownerType != null)
                        {
                            // Redirects go first, so a "materials[1]" write on a Renderer ends as
                            // a sharedMaterials assignment.
                            if (WriteRedirects.TrySet(owner, containerMemberName, list))
                                return true;

                            var propInfo = ownerType.GetProperty(containerMemberName, Flags);
                            if (propInfo != null && propInfo.CanWrite)
                            {
                                // BuildArrayPayload copies the list into a fresh typed array when
                                // the member is array-typed; otherwise the list object itself is
                                // assigned.
                                object arrayPayload = BuildArrayPayload(propInfo.PropertyType, list);
                                propInfo.SetValue(owner, ConvertForType(arrayPayload, propInfo.PropertyType));
                                return true;
                            }
                            var fieldInfo = ownerType.GetField(containerMemberName, Flags);
                            if (fieldInfo != null)
                            {
                                object arrayPayload = BuildArrayPayload(fieldInfo.FieldType, list);
                                fieldInfo.SetValue(owner, ConvertForType(arrayPayload, fieldInfo.FieldType));
                                return true;
                            }
                        }
                    }
                    // Returns true even when no owner member was found to write back, since the
                    // element was already assigned in the collection.
                    return true;
                }
    
                // Example: "[7]" on a Dictionary<int, string> becomes key 7, and a missing key is
                // added. The value is stored as given, so one of another type makes the indexer
                // throw, which the catch reports as false.
                if (last.IsIndexer && parent is IDictionary dict)
                {
                    // Dictionary writes use the raw value with no type conversion; the key from the
                    // path is converted to the dictionary's key type.
                    dict[DictKey(dict, last)] = value;
                    return true;
                }
    
                // ----------------------------
                // 5) Member assignment on plain object (non-struct)
                // ----------------------------
                var refType = parent.GetType();

                // Redirects go first, so writing "material" on a Renderer assigns sharedMaterial
                // and "mesh" on a MeshFilter assigns sharedMesh.
                if (WriteRedirects.TrySet(parent, last.Name, value))
                    return true;

                // Properties are tried before fields here, the reverse of the read order; an IList
                // value for an array property is first copied element by element into a typed
                // array.
                var pi = refType.GetProperty(last.Name, Flags);
                if (pi != null && pi.CanWrite)
                {
                    object payload = value;
                    if (pi.PropertyType.IsArray && value is System.Collections.IList colList)
                    {
                        var elemType = pi.PropertyType.GetElementType();
                        var typedArr = System.Array.CreateInstance(elemType, colList.Count);
                        for (int j = 0; j < colList.Count; j++) typedArr.SetValue(ConvertForType(colList[j], elemType), j);
                        payload = typedArr;
                    }
                    pi.SetValue(parent, ConvertForType(payload, pi.PropertyType));
                    return true;
                }
                // FindField lets a property-style name reach its m_ field, but returns null when a
                // property of that name exists, so a property without a setter leaves the write
                // with no target.
                var fi = FindField(refType, last.Name);
                if (fi != null)
                {
                    fi.SetValue(parent, ConvertForType(value, fi.FieldType));
                    return true;
                }
            }
            catch (Exception ex)
            {
                ASLog.Warn("SetValueByPath error at '" + path + "': " + ex.Message);
                return false;
            }

            // Helper to clone IList -> typed Array for array-typed properties.
            object BuildArrayPayload(System.Type arrayOrListType, IList source)
            {
                // For a Material[] member and a list of three entries this yields a new
                // Material[3], each entry passed through ConvertForType.
                object payload = source;
                if (arrayOrListType.IsArray)
                {
                    var elem = arrayOrListType.GetElementType();
                    var arr = System.Array.CreateInstance(elem, source.Count);
                    for (int i = 0; i < source.Count; i++) arr.SetValue(ConvertForType(source[i], elem), i);
                    payload = arr;
                }
                return payload;
            }

            // Reached when the parent has no redirect, writable property or field named by the
            // last segment, or when the last segment indexes something that is neither a list nor
            // a dictionary.
            return false;
        }
        /// <summary>
        /// Resizes the specified gradient property so it can hold at least requiredSize elements.
        /// Existing gradient keys are preserved; new default keys are appended at the end.
        /// </summary>
        /// <param name="root">Root object (used to re-evaluate path).</param>
        /// <param name="gradientPath">Path to the Gradient property (e.g. "objMaterialFrom.gradient").</param>
        /// <param name="whichKeys">Either "colorKeys" or "alphaKeys".</param>
        /// <param name="requiredSize">Minimum array size needed.</param>
        private static void EnsureGradientArraySize(object root, string gradientPath, string whichKeys, int requiredSize)
        {
            // Gradient is a reference type, so the grown array assigned below belongs to the same
            // gradient the later drill-down reaches.
            var gradientObj = GetValueByPath(root, gradientPath) as Gradient;
            if (gradientObj == null)
                return;

            // Any whichKeys other than "colorKeys" is treated as alpha keys.
            if (whichKeys == "colorKeys")
            {
                var arr = gradientObj.colorKeys;
                // Arrays are only ever grown, never shrunk; the longer array is assigned through
                // the setter so the gradient sees the new length.
                if (arr.Length < requiredSize)
                {
                    // Existing keys keep their indexes; added slots hold default keys with zero
                    // color or alpha at time 0 until the caller's write fills one.
                    var newArr = new GradientColorKey[requiredSize];
                    System.Array.Copy(arr, newArr, arr.Length);
                    gradientObj.colorKeys = newArr;
                }
            }
            else // "alphaKeys"
            {
                var arr = gradientObj.alphaKeys;
                if (arr.Length < requiredSize)
                {
                    var newArr = new GradientAlphaKey[requiredSize];
                    System.Array.Copy(arr, newArr, arr.Length);
                    gradientObj.alphaKeys = newArr;
                }
            }
        }

        /// <summary>
        /// Ensures that a given AnimationCurve (at a path under root) has at least requiredSize keyframes,
        /// extending the underlying Keyframe[] array if needed.
        /// </summary>
        private static void EnsureCurveArraySize(object root, string curvePath, int requiredSize)
        {
            var curveObj = GetValueByPath(root, curvePath) as AnimationCurve;
            if (curveObj == null)
                return;

            // Same pattern as gradients: a shorter Keyframe[] is copied into one of requiredSize
            // and assigned back, the added keyframes being default structs at time 0 with value 0.
            var keysArr = curveObj.keys;
            if (keysArr.Length < requiredSize)
            {
                var newArr = new Keyframe[requiredSize];
                System.Array.Copy(keysArr, newArr, keysArr.Length);
                curveObj.keys = newArr;
            }
        }

        /// <summary>
        /// Coerces a value to the type of the member it is about to be assigned to. Assignable
        /// values pass through; strings are parsed with the invariant culture; other numbers go
        /// through Convert; anything else tries Convert.ChangeType and, if that fails, is returned
        /// unchanged, so the caller's assignment throws on the mismatch.
        /// </summary>
        public static object ConvertForType(object value, Type toType)
        {
            if (toType == null) return null;

            // Nullable<T>
            var underlying = Nullable.GetUnderlyingType(toType);
            // Example: "5" to int? converts through int to 5; null to int? stays null instead of
            // becoming 0.
            if (underlying != null)
            {
                if (value == null) return null;
                return ConvertForType(value, underlying);
            }

            // null
            if (value == null)
            {
                // Reference types get null; value types get their default, e.g. 0, false or a zero
                // Vector3.
                if (!toType.IsValueType) return null;
                return Activator.CreateInstance(toType);
            }

            var fromType = value.GetType();

            // Checked before any parsing, so a Material for a Material member or an int[] for an
            // Array member comes back as the same object.
            if (toType.IsAssignableFrom(fromType))
                return value;

            if (toType.IsEnum)
            {
                // Strings parse by name ignoring case, e.g. "fast" for a member Fast; numbers go
                // through the underlying type, so 2L becomes the member with value 2.
                if (value is string es) return Enum.Parse(toType, es, true);
                var utype = Enum.GetUnderlyingType(toType);
                var ub    = Convert.ChangeType(value, utype, CultureInfo.InvariantCulture);
                return Enum.ToObject(toType, ub);
            }

            if (toType == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Floating types accept thousands separators, so "1,234.5" becomes 1234.5f;
            // non-strings go through Convert, so true becomes 1f.
            if (toType == typeof(float))  return value is string ss ? float.Parse (ss, NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture) : Convert.ToSingle (value, CultureInfo.InvariantCulture);
            if (toType == typeof(double)) return value is string sd ? double.Parse(sd, NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture) : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (toType == typeof(decimal))return value is string sm ? decimal.Parse(sm,NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture) : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            // Integer types reject fractions in strings, so "1.5" throws FormatException and "300"
            // for byte throws OverflowException; non-strings round to even, so 2.5 becomes 2 and
            // 3.5 becomes 4.
            if (toType == typeof(sbyte))  return value is string si ? sbyte.Parse (si, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToSByte (value, CultureInfo.InvariantCulture);
            if (toType == typeof(short))  return value is string sh ? short.Parse (sh, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToInt16 (value, CultureInfo.InvariantCulture);
            if (toType == typeof(int))    return value is string sI ? int.Parse   (sI, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToInt32 (value, CultureInfo.InvariantCulture);
            if (toType == typeof(long))   return value is string sl ? long.Parse  (sl, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToInt64 (value, CultureInfo.InvariantCulture);
            if (toType == typeof(byte))   return value is string sb ? byte.Parse  (sb, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToByte (value, CultureInfo.InvariantCulture);
            if (toType == typeof(ushort)) return value is string su ? ushort.Parse(su, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToUInt16(value, CultureInfo.InvariantCulture);
            if (toType == typeof(uint))   return value is string sU ? uint.Parse (sU, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToUInt32(value, CultureInfo.InvariantCulture);
            if (toType == typeof(ulong))  return value is string sL ? ulong.Parse(sL, NumberStyles.Integer, CultureInfo.InvariantCulture) : Convert.ToUInt64(value, CultureInfo.InvariantCulture);

            // Reached for types with no branch above, such as bool from "true"; the catch returns
            // the original value when conversion fails.
            try { return Convert.ChangeType(value, toType, CultureInfo.InvariantCulture); }
            catch { return value; }
        }

        /// <summary>
        /// Parses a path into name and indexer segments. "a.b[2].c" gives a, b, [2], c, and
        /// colors["x.y"] gives colors and the key x.y, the quotes letting a key hold dots or
        /// brackets. A dot right after a closing bracket is skipped, so "[0].time" and "[0]time"
        /// parse the same.
        /// </summary>
        private static List<PathSegment> SplitPath(string path)
        {
            var segments = new List<PathSegment>();
            int pos = 0;

            while (pos < path.Length)
            {
                if (path[pos] == '[')
                {
                    // entering an index
                    pos++;                          // skip '['

                    // detect optional quote immediately after '['
                    bool quoted = pos < path.Length && path[pos] == '\"';
                    if (quoted) pos++;              // skip opening quote

                    var sb      = new System.Text.StringBuilder();
                    bool escape = false;

                    // read until closing bracket (and closing quote if present)
                    while (pos < path.Length)
                    {
                        // Inside quotes a backslash makes the next character literal. A missing
                        // closing bracket makes the key run to the end of the path.
                        char c = path[pos++];

                        if (quoted)
                        {
                            if (escape) { sb.Append(c); escape = false; }           // keep escaped char as‑is
                            else if (c == '\\') { escape = true; }                 // start escape
                            else if (c == '\"') { quoted = false; continue; }      // end of quoted string
                            else if (c == ']') break;                              // shouldn’t happen but safe
                            else sb.Append(c);
                        }
                        else
                        {
                            if (c == ']') break;
                            sb.Append(c);
                        }
                    }

                    string idxStr = sb.ToString();  // may be "123"  or  "[0.4293097, 0.7111082, 0.5063164, 1]"

                    // Numeric-looking keys also become integer indexes for lists; Key keeps the text
                    // for dictionaries.
                    if (int.TryParse(idxStr, out int index))
                    {
                        // Example: "[12]" gives Index 12 and Key "12"; "[-3]" parses too, giving
                        // Index -3.
                        segments.Add(new PathSegment { IsIndexer = true, Index = index, Key = idxStr });
                    }
                    else
                    {
                        segments.Add(new PathSegment { IsIndexer = true, Key = idxStr });
                    }

                    // leading dot immediately after ']' belongs to previous element
                    if (pos < path.Length && path[pos] == '.') pos++;
                }
                else
                {
                    // A name runs to the next dot or bracket, so "items[0]" yields the name
                    // "items" followed by an indexer; two dots in a row yield an empty name.
                    int end = path.IndexOfAny(new[] { '.', '[' }, pos);
                    if (end < 0) end = path.Length;

                    var name = path.Substring(pos, end - pos);
                    segments.Add(new PathSegment { Name = name });
                    pos = end;

                    if (pos < path.Length && path[pos] == '.') pos++;   // skip '.'
                }
            }

            return segments;
        }
		
		/// <summary>
        /// Normalizes a reflected member path by converting internal m_ names to public property names.
        /// </summary>
        public static string NormalizePath(string raw)
        {
            // The same m_ conversion GetValueByPath applies before reading, e.g.
            // "m_Materials[0].m_Color" becomes "materials[0].color"; splitting is on dots only, so
            // a bracket stays with its name segment.
            return string.Join(".", raw
                .Split('.')
                .Select(seg => seg.StartsWith("m_") ? ConvertInternalNameToPropertyName(seg) : seg));
        }

        /// <summary>
        /// Centralised redirect table for reading 'material' -> 'sharedMaterial', and other collection mappings.
        /// </summary>
        static class ReadRedirects
        {
            /// <summary>
            /// Returns true with a value when the member should be read from a shared counterpart;
            /// false tells the caller to use the real getter. Renderer material reads go to the
            /// shared members because reading Renderer.material or materials in Unity instantiates
            /// per-renderer copies.
            /// </summary>
            public static bool TryGet(object target, string memberName, out object value)
            {
                value = null;
                if (target == null || string.IsNullOrEmpty(memberName)) return false;

                var type = target.GetType();

                // sharedMaterial/shared...
                // Renderer type: material -> sharedMaterial, materials -> sharedMaterials
                if (typeof(Renderer).IsAssignableFrom(type))
                {
                    var r = (Renderer)target;
                    if (memberName == "material") { value = r.sharedMaterial; return true; }
                    if (memberName == "materials") { value = r.sharedMaterials; return true; }
                }

                // MeshFilter / SkinnedMeshRenderer: mesh -> sharedMesh
                if (type == typeof(MeshFilter) && memberName == "mesh") { value = ((MeshFilter)target).sharedMesh; return true; }
                if (typeof(SkinnedMeshRenderer).IsAssignableFrom(type) && memberName == "mesh") { value = ((SkinnedMeshRenderer)target).sharedMesh; return true; }
                if (typeof(MeshCollider).IsAssignableFrom(type))
                {
                    if (memberName == "mesh" || memberName == "sharedMesh") { value = ((MeshCollider)target).sharedMesh; return true; }
                }

                // Generic "shared{X}" property resolution for any component type.
				var sharedName = "shared" + char.ToUpper(memberName[0]) + memberName.Substring(1);
                // Applies to any type and member: "color" is tried as "sharedColor". Recurse calls
                // this for every readable and writable property, so this lookup runs once per
                // property walked.
                var sharedProp = type.GetProperty(sharedName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (sharedProp != null && sharedProp.CanRead)
				{
					// A throwing getter is swallowed and the method returns false, leaving the
					// caller to use the real getter.
					try { value = sharedProp.GetValue(target, null); return true; } catch {}
				}

                return false;
            }
        }

        /// <summary>
        /// Centralised redirect table for writing to mapped collections (e.g. assigning shared meshes/materials).
        /// </summary>
        static class WriteRedirects
        {
            /// <summary>
            /// Mirror of ReadRedirects for writes: true once the shared counterpart is assigned,
            /// false when the caller should set the member normally. Values go through
            /// ConvertForType and are cast, so a non-null value of another type throws
            /// InvalidCastException, which SetValueByPath's catch turns into false.
            /// </summary>
            public static bool TrySet(object target, string memberName, object value)
            {
                if (target == null || string.IsNullOrEmpty(memberName)) return false;

                var type = target.GetType();

                if (typeof(Renderer).IsAssignableFrom(type))
                {
                    var r = (Renderer)target;
                    if (memberName == "material")
                    {
                        UnityEngine.Material mat = (UnityEngine.Material)ConvertForType(value, typeof(UnityEngine.Material));
                        r.sharedMaterial = mat;
                        return true;
                    }
                    if (memberName == "materials")
                    {
                        UnityEngine.Material[] mats;
                        // A Material[] is used as is; any other list is copied, with non-Material
                        // entries becoming null; anything else, null included, leaves the renderer
                        // with no materials.
                        switch (value)
                        {
                            case UnityEngine.Material[] m:
                                mats = m;
                                break;
                            case IList list:
                                mats = new UnityEngine.Material[list.Count];
                                for (int i = 0; i < list.Count; i++) mats[i] = list[i] as UnityEngine.Material;
                                break;
                            default:
                                mats = Array.Empty<UnityEngine.Material>();
                                break;
                        }
                        r.sharedMaterials = mats;
                        return true;
                    }
                }

                // MeshFilter / SkinnedMeshRenderer: mesh -> sharedMesh
                if (type == typeof(MeshFilter) && memberName == "mesh")
                {
                    var mf  = (MeshFilter)target;
                    UnityEngine.Mesh mesh = (UnityEngine.Mesh)ConvertForType(value, typeof(UnityEngine.Mesh));
                    mf.sharedMesh   = mesh;
                    return true;
                }
                if (typeof(SkinnedMeshRenderer).IsAssignableFrom(type) && memberName == "mesh")
                {
                    var smr  = (SkinnedMeshRenderer)target;
                    UnityEngine.Mesh mesh = (UnityEngine.Mesh)ConvertForType(value, typeof(UnityEngine.Mesh));
                    smr.sharedMesh   = mesh;
                    return true;
                }
                if (typeof(MeshCollider).IsAssignableFrom(type))
                {
                    if (memberName == "mesh" || memberName == "sharedMesh")
                    {
                        var mc  = (MeshCollider)target;
                        UnityEngine.Mesh mesh = (UnityEngine.Mesh)ConvertForType(value, typeof(UnityEngine.Mesh));
                        mc.sharedMesh   = mesh;
                        return true;
                    }
                }

                // General "shared{X}" property write fallback.
                var sharedName = "shared" + char.ToUpper(memberName[0]) + memberName.Substring(1);
                // Same "shared{X}" naming as reading; an IList for an array-typed shared property
                // is copied into a typed array, as SetValueByPath does for ordinary properties.
                var sharedProp = type.GetProperty(sharedName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (sharedProp != null && sharedProp.CanWrite)
                {
                    var pType = sharedProp.PropertyType;
                    object payload = value;
                    if (pType.IsArray && value is IList listVal)
                    {
                        var elem = pType.GetElementType();
                        var arr  = Array.CreateInstance(elem, listVal.Count);
                        for (int i = 0; i < listVal.Count; i++) arr.SetValue(ConvertForType(listVal[i], elem), i);
                        payload = arr;
                    }
                    sharedProp.SetValue(target, ConvertForType(payload, pType));
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The field a path segment names: its own, else, when no property has that name, the
        /// "m_" field Recurse records under it, e.g. m_Speed for "speed".
        /// </summary>
        private static FieldInfo FindField(Type t, string name)
            => t.GetField(name, Flags) ?? (t.GetProperty(name, Flags) != null ? null
                : t.GetFields(Flags).FirstOrDefault(f => f.Name.StartsWith("m_") && ConvertInternalNameToPropertyName(f.Name) == name));

        /// <summary>The segment's key as the dictionary's key type, e.g. "7" as an int for a Dictionary&lt;int, string&gt;.</summary>
        private static object DictKey(IDictionary dict, PathSegment seg)
        {
            // Non-generic dictionaries such as Hashtable have no generic arguments, so they
            // receive the key text as a string.
            var args = dict.GetType().GetGenericArguments();
            return args.Length == 2 ? ConvertForType(seg.Key, args[0]) : seg.Key;
        }

        /// <summary>
        /// Every indexer segment has its text in Key; a numeric one also has it in Index, and a
        /// non-numeric one has Index 0. Lists use Index and dictionaries use Key.
        /// </summary>
        private struct PathSegment
        {
            public bool   IsIndexer;
            /// <summary>
            /// Null for indexer segments; set only for member-name segments.
            /// </summary>
            public string Name;
            public int    Index;
            public string Key;
        }
    }
}

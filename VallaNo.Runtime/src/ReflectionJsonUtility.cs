/*
 * Saves an object tree as a JSON list of path, type and value entries, and writes such a list back
 * onto a tree by reflection. The writers collect values through ReflectionPathUtility and turn
 * each one into a JSON fragment with ValueToJson. They wrap the entries in JsonReflectionData for
 * JsonUtility. The readers sort the entries so that parent paths come before indexed paths,
 * rebuild each fragment with JsonToValue from its stored assembly-qualified type name, and set it
 * by path. Unity object references travel as text tokens that ResolveUnityObjectToken maps back,
 * and registered type hooks are tried before the built-in conversions for non-scalar types. A few
 * reserved paths carry GameObject active state and deletion, and the readers handle these
 * themselves when the root is a Transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using UnityEngine;
using System.Collections;
using System.Text.RegularExpressions;
using System.Globalization;

namespace VallaNo.Runtime
{
    /// <summary>
    /// 反射序列化/反序列化（可逆）。支持：
    ///  - ToJsonReflection(object root, IEnumerable<string> memberPaths, bool prettyPrint=false)
    ///  - ToJsonReflection(object root, bool prettyPrint=false)  // 自动采集所有字段/属性
    ///  - FromJsonReflection(object root, string json)
    /// 说明：对 UnityEngine.Object 使用 GUID 或场景查找标识。
    /// </summary>
    public static class ReflectionJsonUtility
    {
        private const string k_GuidPrefix = "__GUID__:";
        /// <summary>
        /// Marks a reference stored as a scene hierarchy path; ResolveUnityObjectToken looks it up
        /// with GameObject.Find.
        /// </summary>
        private const string pathPrefix = "__PATH__:";
        /// <summary>
        /// Marks a reference stored as a GlobalReferenceLibrary GUID; on read it is tried against
        /// the asset entries first and then against UniqueId objects in the scene.
        /// </summary>
        public const string GuidPrefix = "__GUID__:";

        #region 公有接口

        /// <summary>
        /// 把指定路径列表（含其子成员）序列化为 JSON
        /// </summary>
        public static string ToJsonReflection(object root, IEnumerable<string> memberPaths, bool prettyPrint = false)
        {
            // Every reachable member path is captured once, keyed by its normalized form so it can
            // be matched against normalized request paths; two raw paths that normalize to the
            // same key make ToDictionary throw.
            var allPaths = ReflectionPathUtility.GetAllMemberPaths(root).ToDictionary(kv => ReflectionPathUtility.NormalizePath(kv.Key), kv => kv.Value);
            var jsonData = new JsonReflectionData();
            foreach (string basePath in memberPaths.Select(ReflectionPathUtility.NormalizePath))
            {
                // 对该 basePath，保存自身以及其子成员（例如传入 "m_Root" 会同时保存 m_Root.icons 和 m_Root.m_color）
                var related = allPaths.Keys.Where(p => p == basePath || p.StartsWith(basePath + ".") || p.StartsWith(basePath + "[")).ToList();
                // A child matches only after a '.' or '[' separator, so "m_Root" takes
                // "m_Root.icons" and "m_Root[0]" but not "m_RootX"; an entry is added once for
                // every listed base it falls under, so overlapping bases repeat entries.
                foreach (var p in related)
                {
                    var value = allPaths[p];
                    // The runtime type, not the declared one, is stored so the reader can rebuild
                    // derived values; a null value gets an empty type name, which JsonToValue
                    // turns back into null.
                    var actualType = value?.GetType();
                    jsonData.entries.Add(new JsonMemberEntry
                    {
                        path = p,
                        type = actualType?.AssemblyQualifiedName ?? "",
                        valueJson = ValueToJson(value)
                    });
                }
            }
            return JsonUtility.ToJson(jsonData, prettyPrint);
        }

        /// <summary>
        /// 保存 root 对象下的所有字段/属性
        /// </summary>
        public static string ToJsonReflection(object root, bool prettyPrint = false)
        {
            // 采集所有 memberPath，然后复用上面的实现
            var paths = ReflectionPathUtility.GetAllMemberPaths(root).Keys.Select(ReflectionPathUtility.NormalizePath);
            // Every collected path is passed as a base, so each nested path is also picked up
            // under all its ancestors and can appear several times; the readers simply set it
            // again each time.
            return ToJsonReflection(root, paths, prettyPrint);
        }

        /// <summary>从已解析好的 data 把值写回对象树（不走字符串）</summary>
        public static void ApplyReflectionData(object root, JsonReflectionData data)
        {
            // A null data object or null entry list leaves the tree untouched.
            if (data?.entries == null) return;

            // 与 FromJsonReflection 一致：先父路径后下标子路径。
            var ordered = data.entries
                .OrderBy(e => e.path.Contains("[") ? 1 : 0)
                .ThenBy(e => e.path)
                .ToList();

            // Entries without '[' sort first and ties sort by path, so "m_List" is set (possibly
            // replacing a null array) before "m_List[0]" is written into it.
            for (int i = 0; i < ordered.Count; i++)
            {
                var entry = ordered[i];
                // Runtime restoration dispatches show/hide and deferred deletion explicitly.
                if (entry.path == "__activeSelf")
                {
                    if (root is Transform entryTransform)
                    {
                        // With no stored type the text is compared with "true" ignoring case;
                        // otherwise it is decoded as the stored type and converted, so "1" stored
                        // under an int type also activates the object.
                        bool active = string.IsNullOrEmpty(entry.type) ? string.Equals(entry.valueJson, "true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(JsonToValue(entry.valueJson, entry.type));
                        // SetActive changes the GameObject's own flag; whether it is active in the
                        // hierarchy still depends on its parents.
                        entryTransform.gameObject.SetActive(active);
                        // Only a Transform root consumes this entry; for any other root it falls
                        // through and is set by path like a normal member.
                        continue;
                    }
                }
                else if (entry.path == "__isDestroyed")
                {
                    // Every __isDestroyed entry is consumed here whatever the root; the GameObject
                    // is queued for destruction only when the root is a live Transform and the
                    // flag decodes to true.
                    if (root is Transform deletedTransform && Convert.ToBoolean(JsonToValue(entry.valueJson, entry.type)))
                    {
                        // 延迟到当前 Apply/Restore 结束后，避免同帧创建、删除和创建结果混批。
                        if (deletedTransform && deletedTransform.gameObject)
                            AutoSaveDeferredLifecycle.DeferDestroy(deletedTransform.gameObject);
                    }
                    continue;
                }
                else if (entry.path == "__hierarchyPath" || entry.path == "__savedGUID")
                    continue; // 运行期 GameObject 创建元数据

                // Each remaining entry is decoded with its stored type and set by path; an empty
                // or unresolvable type name yields null.
                object value = JsonToValue(entry.valueJson, entry.type);
                ReflectionPathUtility.SetValueByPath(root, entry.path, value);
            }
        }

        /// <summary>把 reflection-json 反序列化并写回到对象树上</summary>
        public static void FromJsonReflection(object root, string json)
        {
            // JsonUtility parses only the outer wrapper; each entry's valueJson is decoded
            // separately below.
            var data = JsonUtility.FromJson<JsonReflectionData>(json);
            if (data?.entries == null) return;

            // 先父路径后下标子路径：靠前的条目可能把父级（常为 null 的 Array）覆盖掉，后续 [i] 会 SetArrayBase 失败
            var ordered = data.entries
                .OrderBy(e => e.path.Contains("[") ? 1 : 0)
                .ThenBy(e => e.path)
                .ToList();

            // Same sequence as ApplyReflectionData, except that an untyped __activeSelf entry must
            // equal "true" exactly, so "True" here counts as inactive.
            foreach (var entry in ordered)
            {
                // Runtime restoration dispatches show/hide and deferred deletion explicitly.
                if (entry.path == "__activeSelf")
                {
                    if (root is Transform entryTransform)
                    {
                        bool active = string.IsNullOrEmpty(entry.type)
                            ? entry.valueJson == "true"
                            : Convert.ToBoolean(JsonToValue(entry.valueJson, entry.type));
                        entryTransform.gameObject.SetActive(active);
                        continue;
                    }
                }
                else if (entry.path == "__isDestroyed")
                {
                    if (root is Transform deletedTransform && Convert.ToBoolean(JsonToValue(entry.valueJson, entry.type)))
                    {
                        // 延迟到当前 Apply/Restore 结束后，避免同帧创建、删除和创建结果混批。
                        if (deletedTransform && deletedTransform.gameObject)
                            AutoSaveDeferredLifecycle.DeferDestroy(deletedTransform.gameObject);
                    }
                    continue;
                }
                else if (entry.path == "__hierarchyPath" || entry.path == "__savedGUID")
                    continue; // 运行期 GameObject 创建元数据

                object value = JsonToValue(entry.valueJson, entry.type);
                ReflectionPathUtility.SetValueByPath(root, entry.path, value);
            }
        }

        /// <summary>
        /// 序列化指定路径列表，不使用 basePath 展开（子项不会被自动包含）
        /// </summary>
        public static string ToJsonReflectionExact(object root, IEnumerable<string> exactPaths, bool prettyPrint = false)
        {
            // Unlike ToJsonReflection, each value is read with GetValueByPath rather than from the
            // collected member map, and nothing below a path is added.
            var jsonData = new JsonReflectionData { entries = new List<JsonMemberEntry>() };
            foreach (string path in exactPaths.Select(ReflectionPathUtility.NormalizePath))
            {
                // __activeSelf is reserved only for a Transform root: it is read from the
                // GameObject's own activeSelf and stored with the bool type so readers take the
                // typed branch.
                if (root is Transform activeRoot && path == "__activeSelf")
                {
                    bool active = activeRoot.gameObject.activeSelf;
                    jsonData.entries.Add(new JsonMemberEntry {
                        path = "__activeSelf",
                        type = typeof(bool).AssemblyQualifiedName,
                        valueJson = active ? "true" : "false"
                    });
                    continue;
                }
                // Any other path, or __activeSelf on a non-Transform root, is looked up by path; a
                // null value again gets an empty type name.
                object value = ReflectionPathUtility.GetValueByPath(root, path);
                var actualType = value?.GetType();
                jsonData.entries.Add(new JsonMemberEntry
                {
                    path = path,
                    type = actualType?.AssemblyQualifiedName ?? "",
                    valueJson = ValueToJson(value)
                });
            }
            return JsonUtility.ToJson(jsonData, prettyPrint);
        }

        #endregion

        #region 值格式化

        /// <summary>统一的值格式化函数，用于比较显示</summary>
        internal static string FormatValue(object val)
        {
            // Produces display text rather than round-trip JSON: strings are quoted without
            // escaping and unhandled values use ToString.
            if (val == null) return "null";
            if (val is string s) return $"\"{s}\"";
            if (val is UnityEngine.Object unityObj)
            {
                // The bool test catches destroyed objects, which compare equal to null in Unity
                // while the reference itself is still set.
                if (!unityObj) return "null";
                // A GUID is shown with the same prefix ValueToJson writes, so formatted values
                // line up with stored tokens; otherwise the object's name is shown.
                if (GlobalReferenceLibrary.TryGetGuid(unityObj, out var g) && !string.IsNullOrEmpty(g)) return $"\"{GuidPrefix}{g}\"";
                return $"\"{unityObj.name}\"";
            }
            // Dictionaries are checked before IEnumerable because they are enumerable too; keys
            // and values format recursively, e.g. {"a":1, "b":2}.
            if (val is IDictionary dict)
            {
                var items = new List<string>();
                foreach (var key in dict.Keys) items.Add($"{FormatValue(key)}:{FormatValue(dict[key])}");
                return $"{{{string.Join(", ", items)}}}";
            }
            // Strings have already returned above, so they are never split into characters here.
            if (val is IEnumerable enumerable)
            {
                var items = new List<string>();
                foreach (var item in enumerable) items.Add(FormatValue(item));
                return $"[{string.Join(", ", items)}]";
            }
            return val.ToString();
        }

        #endregion

        #region 值转换（核心实现）

        /// <summary>
        /// Turns one value into the JSON fragment JsonToValue expects for its type. Checks run in
        /// this order: null, hooks, Gradient and AnimationCurve wrappers, Unity object tokens,
        /// dictionaries, other enumerables, enums, scalars, common Unity structs, and finally
        /// JsonUtility with a quoted ToString fallback.
        /// </summary>
        static string ValueToJson(object value)
        {
            // Null is written as the JSON literal; the callers pair it with an empty type name.
            if (value == null) return "null";
            // A registered hook takes precedence over every built-in case after null; plain
            // scalars are never offered to hooks.
            if (HookBridge.TrySerialize(value, out string hookedJson)) return hookedJson;

            var t = value.GetType();
            // Gradient/AnimationCurve 通过可序列化包装类转换
            if (typeof(UnityEngine.Gradient).IsAssignableFrom(t)) return JsonUtility.ToJson(new SerializableGradient((Gradient)value));
            if (typeof(UnityEngine.AnimationCurve).IsAssignableFrom(t)) return JsonUtility.ToJson(new SerializableCurve((AnimationCurve)value));
            // Reference tokens are tried from most to least stable: a library GUID, then a
            // hierarchy path for GameObjects and Components, then a runtime ScriptableObject GUID,
            // and last a quoted name, which ResolveUnityObjectToken does not map back and so reads
            // as null.
            if (typeof(UnityEngine.Object).IsAssignableFrom(t))
            {
                var unityObj = (UnityEngine.Object)value;
                // Destroyed objects are written as null.
                if (!unityObj) return "null";
                // An empty GUID counts as none, so the next kind of token is tried.
                if (GlobalReferenceLibrary.TryGetGuid(unityObj, out var guid) && !string.IsNullOrEmpty(guid))
                {
                    return $"\"{GuidPrefix}{guid}\"";
                }

                // 无法分配 GUID → 尝试通过层级路径引用（场景中 GameObject）
                GameObject goTarget = null;
                if (unityObj is GameObject g) goTarget = g;
                else if (unityObj is Component c) goTarget = c.gameObject;
                // For a Component the path of its GameObject is stored; on read, EnsureAssignable
                // fetches the wanted component from that object.
                if (goTarget)
                {
                    string hierarchyPath = ReflectionPathUtility.GetHierarchyPath(goTarget.transform);
                    // An empty hierarchy path also falls through to the next token kind.
                    if (!string.IsNullOrEmpty(hierarchyPath))
                        return $"\"{ReflectionJsonUtility.pathPrefix}{hierarchyPath}\"";
                }

                // ScriptableObject 使用运行期 SO GUID
                if (unityObj is ScriptableObject so)
                {
                    // ScriptableObjects without a library GUID get a GUID from
                    // CoreScriptableGuidUtility, which RuntimeScriptableRegistry resolves on read.
                    var soGuid = CoreScriptableGuidUtility.BuildRuntimeSoGuid(so);
                    if (!string.IsNullOrEmpty(soGuid))
                        return $"\"__SOGUID__:{soGuid}\"";
                }

                // Backslash and quote are escaped so the name stays a single JSON string.
                var nameOnly = (unityObj.name ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                return $"\"{nameOnly}\"";
            }
            // Checked before IEnumerable so a dictionary is written as an object such as {"a":1}
            // rather than as a list of pairs.
            if (value is IDictionary dict)
            {
                var items = new List<string>();
                foreach (var key in dict.Keys)
                {
                    var val = dict[key];
                    // Keys are always written as strings; JsonToValue reads them back as the key
                    // type. Only backslash and quote are escaped, not control characters.
                    string keyStr = (key?.ToString() ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                    // Values recurse, so nested collections and Unity references inside a
                    // dictionary follow the same rules.
                    string valStr = ValueToJson(val);
                    items.Add($"\"{keyStr}\":{valStr}");
                }
                return "{" + string.Join(", ", items) + "}";
            }
            // Each element is written with ValueToJson, e.g. a List<int> holding 1 and 2 gives
            // "[1, 2]"; strings are excluded so they are not split into characters.
            if (value is IEnumerable enumerable && !(value is string))
            {
                var items = new List<string>();
                foreach (var item in enumerable)
                    items.Add(ValueToJson(item));
                return "[" + string.Join(", ", items) + "]";
            }
            // An enum is written as its number, which JsonToValue reads back.
            if (t.IsEnum) return ((Enum)value).ToString("D");
            // Numbers use invariant culture, so 1.5f is written "1.5" under any locale; char also
            // lands here and is written bare, which the char branch of JsonToValue reads back.
            if (t.IsPrimitive || t == typeof(string) || t == typeof(decimal))
            {
                if (t == typeof(string))
                {
                    string sv = (string)value;
                    sv = sv.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    return $"\"{sv}\"";
                }
                // bool needs its own case because Convert.ToString would give "True" or "False".
                if (t == typeof(bool))
                {
                    bool bv = (bool)value;
                    return bv ? "true" : "false";
                }
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) ||
                t == typeof(Quaternion) || t == typeof(Color) || t == typeof(Rect) || t == typeof(Bounds))
            {
                // These structs have plain serializable fields, so JsonUtility writes them as
                // objects, e.g. a Vector2 as an object with x and y fields.
                return JsonUtility.ToJson(value);
            }
            // Any other type goes through JsonUtility; if that throws, the value's ToString is
            // stored as an escaped string instead.
            try
            {
                return JsonUtility.ToJson(value);
            }
            catch
            {
                var fallbackStr = value.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"");
                return $"\"{fallbackStr}\"";
            }
        }

        /// <summary>
        /// Resolves an assembly-qualified name, falling back to a search of every loaded assembly
        /// by the text before the first comma, e.g. "Ns.Foo, Asm, Version=..." is retried as
        /// "Ns.Foo"; returns null when nothing matches.
        /// </summary>
        static Type SafeResolveType(string aqn)
        {
            if (string.IsNullOrEmpty(aqn)) return null;
            var resolved = Type.GetType(aqn);
            if (resolved != null) return resolved;
            var simpleName = aqn.Split(',')[0].Trim();
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in asms)
            {
                // An assembly whose GetType throws is skipped and the search continues.
                try { var t = asm.GetType(simpleName, false); if (t != null) return t; } catch { }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a value of the named type from a fragment written by ValueToJson or by a hook,
        /// choosing a branch by the resolved type; parse failures log a warning and return a
        /// default value instead of throwing.
        /// </summary>
        public static object JsonToValue(string json, string typeName)
        {
            string str = (json ?? "null").Trim();
            // Strips one pair of outer quotes at a time until none remain, so text wrapped in
            // quotes twice still ends as its bare content; inner escapes are left for the string
            // branch.
            string Unquote(string s) => string.IsNullOrEmpty(s) ? s : (s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\"")) ? Unquote(s.Substring(1, s.Length - 2)) : s;
            // Empty text counts as null, as does the literal.
            bool IsJsonNull(string s) => string.IsNullOrEmpty(s) || s == "null";
            // Same lookup as SafeResolveType, with the whole assembly scan inside one try.
            Type ResolveType(string aqn)
            {
                if (string.IsNullOrEmpty(aqn)) return null; Type t = Type.GetType(aqn);
                if (t != null) return t; try { var name = aqn.Split(',')[0].Trim(); foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) { t = asm.GetType(name, false); if (t != null) return t; } } catch { } return null;
            }
            // Value types get their zero value, e.g. 0 for int or Vector3.zero; reference types
            // get null.
            object DefaultFor(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
            // 按顶层逗号拆分 JSON 数组元素（忽略字符串与嵌套对象/数组内的逗号）
            List<string> SplitTopLevelArrayValues(string raw)
            {
                // Returns the trimmed top-level elements of a JSON array, with nested objects,
                // arrays and quoted strings kept whole; e.g. [1, "a,b", [2,3]] gives 1, "a,b" and
                // [2,3]. Text not wrapped in brackets gives an empty list.
                string s = (raw ?? "").Trim();
                var outp = new List<string>();
                if (s.Length < 2 || s[0] != '[' || s[s.Length - 1] != ']') return outp;
                int i = 1;
                bool inStr = false, esc = false;
                int depth = 0;
                var sb = new System.Text.StringBuilder();
                // The loop skips the outer brackets; depth counts brackets and braces outside
                // strings, and a comma splits only at depth zero.
                while (i < s.Length - 1)
                {
                    char ch = s[i++];
                    if (inStr)
                    {
                        sb.Append(ch);
                        // Inside a string the character after a backslash is copied without
                        // inspection, so an escaped quote does not end the string.
                        if (esc)
                        {
                            esc = false;
                            continue;
                        }
                        if (ch == '\\')
                        {
                            esc = true;
                            continue;
                        }
                        if (ch == '"')
                            inStr = false;
                        continue;
                    }
                    if (ch == '"')
                    {
                        inStr = true;
                        sb.Append(ch);
                        continue;
                    }
                    if (ch == '{' || ch == '[')
                    {
                        depth++;
                        sb.Append(ch);
                        continue;
                    }
                    if (ch == '}' || ch == ']')
                    {
                        depth--;
                        sb.Append(ch);
                        continue;
                    }
                    if (ch == ',' && depth == 0)
                    {
                        var tok = sb.ToString().Trim();
                        // Empty tokens are dropped, so "[]" or a trailing comma adds no element.
                        if (tok.Length > 0) outp.Add(tok);
                        sb.Clear();
                        continue;
                    }
                    sb.Append(ch);
                }
                // The last element has no comma after it and is flushed here.
                if (sb.Length > 0)
                {
                    var tok = sb.ToString().Trim();
                    if (tok.Length > 0) outp.Add(tok);
                }
                return outp;
            }
            // Without a type name nothing can be rebuilt, so a null value written with an empty
            // type reads back as null.
            if (string.IsNullOrEmpty(typeName)) return null;
            var type = ResolveType(typeName);
            // An unresolvable type logs a warning and yields null instead of throwing.
            if (type == null) { ASLog.Warn($"Unknown type '{typeName}'.", null); return null; }
            Type nullable = Nullable.GetUnderlyingType(type);
            // For Nullable<T>, JSON null stays null and anything else is read as T.
            if (nullable != null) { if (IsJsonNull(str)) return null; type = nullable; }
            // JSON null for a plain value type becomes its default; for reference types the text
            // continues to the branches below.
            if (IsJsonNull(str) && type.IsValueType) return DefaultFor(type);
            // Hook 优先（用户自定义序列化/反序列化）
            if (HookBridge.TryDeserialize(str, type, out object hooked)) return hooked;
            // From here json holds the trimmed text with its quotes still on and str the unquoted
            // text; each branch uses the form its parser needs.
            json = str;
            str = Unquote(str);
            // Gradient and AnimationCurve read the wrapper classes ValueToJson writes; malformed
            // text logs a warning and yields an empty instance, while a null wrapper yields null.
            if (type == typeof(UnityEngine.Gradient))
            { try { var wrap = JsonUtility.FromJson<SerializableGradient>(str); return wrap?.ToGradient(); } catch { ASLog.Warn("Bad Gradient JSON: " + json, null); return new Gradient(); } }
            if (type == typeof(UnityEngine.AnimationCurve))
            { try { var wrap = JsonUtility.FromJson<SerializableCurve>(str); return wrap?.ToAnimationCurve(); } catch { ASLog.Warn("Bad AnimationCurve JSON: " + json, null); return new AnimationCurve(); } }
            // These structs are parsed from the quoted form; only ArgumentException is caught, and
            // it yields the default value.
            if (type == typeof(UnityEngine.Vector2) || type == typeof(UnityEngine.Vector3) || type == typeof(UnityEngine.Vector4) || type == typeof(UnityEngine.Vector2Int) || type == typeof(UnityEngine.Vector3Int) || type == typeof(UnityEngine.Quaternion) || type == typeof(UnityEngine.Color) || type == typeof(UnityEngine.Rect) || type == typeof(UnityEngine.Bounds))
            {
                try { return JsonUtility.FromJson(json, type); }
                catch (ArgumentException) { ASLog.Warn("Invalid JSON for " + type.Name + ": " + json + ". Using default value.", null); return DefaultFor(type); }
            }
            // Unity object references are resolved from their token rather than deserialized.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                return ResolveUnityObjectToken(str, type);
            // Only arrays and List<T> take the list path; other collections fall through to the
            // later branches.
            bool isList = type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>));
            if (isList)
            {
                var elemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

                // Unity 对象列表：逐项按引用标识解析
                if (typeof(UnityEngine.Object).IsAssignableFrom(elemType))
                {
                    // Text that is not an array gives an empty array, or a new empty instance of
                    // the list type.
                    if (!json.TrimStart().StartsWith("[")) { ASLog.Warn($"Expected JSON array for {type}, got: {json}", null); return type.IsArray ? System.Array.CreateInstance(elemType, 0) : Activator.CreateInstance(type); }
                    // Each token is unquoted and resolved on its own, so an unresolvable entry
                    // becomes a null slot rather than being removed.
                    var tokens = SplitTopLevelArrayValues(json);
                    var objs = new List<UnityEngine.Object>(tokens.Count);
                    foreach (var t in tokens)
                        objs.Add(ResolveUnityObjectToken(Unquote(t), elemType));
                    if (type.IsArray)
                    {
                        var arr = System.Array.CreateInstance(elemType, objs.Count);
                        for (int i = 0; i < objs.Count; i++) arr.SetValue(objs[i], i);
                        return arr;
                    }
                    IList list;
                    // If the list type cannot be created, a List<T> of the element type is used
                    // instead.
                    try { list = (IList)Activator.CreateInstance(type); }
                    catch { list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType)); }

                    foreach (var o in objs) list.Add(o);

                    return list;
                }
                if (!json.TrimStart().StartsWith("[")) { ASLog.Warn($"Expected JSON array for {type}, got: {json}", null); return type.IsArray ? System.Array.CreateInstance(elemType, 0) : Activator.CreateInstance(type); }
                // JsonUtility cannot parse a bare top-level array, so the text is wrapped as
                // {"items":[...]} and read into ArrayWrapper<T>.
                Type wrapperType = typeof(ArrayWrapper<>).MakeGenericType(elemType);
                string wrapped = "{\"items\":" + json + "}";
                try
                {
                    object wrapper = JsonUtility.FromJson(wrapped, wrapperType);
                    // A missing items field gives an empty array.
                    var items = (Array)wrapperType.GetField("items")?.GetValue(wrapper) ?? System.Array.CreateInstance(elemType, 0);
                    // An array target returns the parsed array as is; a list target gets the items
                    // copied into a new instance.
                    if (type.IsArray) return items;
                    IList list;
                    try { list = (IList)Activator.CreateInstance(type); }
                    catch { list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType)); }
                    foreach (var it in items) list.Add(it);
                    return list;
                }
                catch
                {
                    // JsonUtility.FromJson 失败时回退：手工按顶级逗号拆元素并用 JsonToValue 逐项反序列化。
                    var parts = SplitTopLevelArrayValues(json);
                    // Each element is decoded by a recursive call with the element type's
                    // assembly-qualified name, so element-level failures fall back to that type's
                    // default.
                    if (type.IsArray)
                    {
                        var arr = System.Array.CreateInstance(elemType, parts.Count);
                        for (int i = 0; i < parts.Count; i++)
                        {
                            var val = JsonToValue(parts[i], elemType.AssemblyQualifiedName);
                            arr.SetValue(val, i);
                        }
                        return arr;
                    }
                    IList list;
                    try { list = (IList)Activator.CreateInstance(type); }
                    catch { list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType)); }
                    foreach (var p in parts) list.Add(JsonToValue(p, elemType.AssemblyQualifiedName));
                    return list;
                }
            }
            // Accepts true or false in any case, plus 0 and 1; anything else logs a warning and
            // gives false.
            if (type == typeof(bool))
            {
                string bs = str.Trim();
                if (bool.TryParse(bs, out bool boolValue))
                    return boolValue;
                if (bs == "0") return false;
                if (bs == "1") return true;
                ASLog.Warn("Cannot parse Boolean from '" + json + "', defaulting to false.", null);
                return false;
            }
            // A char is the first character of the unquoted text; empty text gives '\0'.
            if (type == typeof(char))
                return string.IsNullOrEmpty(str) ? default(char) : str[0];
            // Enums accept a wrapper object, a number or a name; e.g. {"value__": 2} and "2" both
            // give the member whose value is 2, and "red" matches Red case-insensitively.
            if (type.IsEnum)
            {
                var es = str.Trim();
                // JSON 整数枚举，或包装对象 { "value__": 1, "name": "X" }
                if (!string.IsNullOrEmpty(json) && json.Length > 0 && json[0] == '{')
                {
                    try
                    {
                        // A numeric field under any of these names is preferred over a name field;
                        // regex or parse failures are ignored and the plain forms below are tried.
                        var valM = Regex.Match(json, @"(?:""value__""|""m_Value""|""value""|""Value""|""enumValue"")\s*:\s*(-?\d+)", RegexOptions.IgnoreCase);
                        if (valM.Success && long.TryParse(valM.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ordWrapped))
                            return Enum.ToObject(type, ordWrapped);
                        var nameM = Regex.Match(json, @"(?:""name""|""m_Name""|""enumName"")\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
                        if (nameM.Success)
                            return Enum.Parse(type, nameM.Groups[1].Value, true);
                    }
                    catch { }
                }
                // A number is taken as the underlying value even when no member has it, because
                // Enum.ToObject does not check membership.
                if (long.TryParse(es, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ordinal))
                    return Enum.ToObject(type, ordinal);
                try { return Enum.Parse(type, es, true); }
                catch { ASLog.Warn("Cannot parse enum " + type.Name + " from '" + json + "', defaulting.", null); return DefaultFor(type); }
            }
            // Thousands separators are allowed, so "1,234.5" reads as 1234.5; NaN, infinities and
            // unparseable text become 0 with a warning. A float target is narrowed from the parsed
            // double.
            if (type == typeof(float) || type == typeof(double))
            {
                if (!double.TryParse(str.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double number) || double.IsNaN(number) || double.IsInfinity(number))
                {
                    ASLog.Warn("Invalid numeric value '" + json + "', replaced with 0.", null);
                    number = 0d;
                }
                return type == typeof(float) ? (object)(float)number : number;
            }
            // Each integer type is parsed through TryIntParsed, which also accepts decimal and
            // exponent forms; on failure the value is 0 with a warning.
            if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong))
            {
                object r = null; bool ok;
                if (type == typeof(byte)) ok = ReflectionJsonUtility.TryIntParsed<byte>(str, out r);
                else if (type == typeof(sbyte)) ok = ReflectionJsonUtility.TryIntParsed<sbyte>(str, out r);
                else if (type == typeof(short)) ok = ReflectionJsonUtility.TryIntParsed<short>(str, out r);
                else if (type == typeof(ushort)) ok = ReflectionJsonUtility.TryIntParsed<ushort>(str, out r);
                else if (type == typeof(int)) ok = ReflectionJsonUtility.TryIntParsed<int>(str, out r);
                else if (type == typeof(uint)) ok = ReflectionJsonUtility.TryIntParsed<uint>(str, out r);
                else if (type == typeof(long)) ok = ReflectionJsonUtility.TryIntParsed<long>(str, out r);
                else ok = ReflectionJsonUtility.TryIntParsed<ulong>(str, out r);
                if (ok) return r;
                ASLog.Warn("Cannot parse " + type.Name + " from '" + json + "', defaulting to 0.", null);
                return DefaultFor(type);
            }
            if (type == typeof(decimal))
            {
                // NumberStyles.Float allows an exponent, so "1e2" reads as 100.
                if (decimal.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal dec)) return dec;
                ASLog.Warn("Cannot parse Decimal from '" + json + "', defaulting to 0.", null);
                return 0m;
            }
            // The escapes that ValueToJson adds are reversed, quotes before backslashes.
            if (type == typeof(string)) return str.Replace("\\\"", "\"").Replace("\\\\", "\\");
            // A dictionary is read back from the {"key":value} object ValueToJson writes; each
            // quoted key is read as the key type.
            if (typeof(IDictionary).IsAssignableFrom(type) && type.IsGenericType && json.StartsWith("{"))
            {
                // Trace for {"a":1, "b":2} as Dictionary<string,int>: the braces are swapped for
                // brackets, the split gives "a":1 and "b":2, and each pair is cut at its closing
                // key quote.
                var args = type.GetGenericArguments();
                var dict = (IDictionary)Activator.CreateInstance(type);
                foreach (var pair in SplitTopLevelArrayValues("[" + json.Substring(1, json.Length - 2) + "]"))
                {
                    // The scan starts after the opening key quote and steps over escaped
                    // characters until the closing quote; the key is the quoted text up to there,
                    // and the value is everything after the next colon.
                    int end = 1;
                    while (end < pair.Length && pair[end] != '"') end += pair[end] == '\\' ? 2 : 1;
                    // Keys are decoded with the key type, so a quoted "5" under an int key becomes
                    // 5; writing through the indexer lets a repeated key overwrite the earlier
                    // value.
                    dict[JsonToValue(pair.Substring(0, end + 1), args[0].AssemblyQualifiedName)] = JsonToValue(pair.Substring(pair.IndexOf(':', end) + 1), args[1].AssemblyQualifiedName);
                }
                return dict;
            }
            // Other types go to JsonUtility with the quoted form; if that fails,
            // Convert.ChangeType is tried on the unquoted text, and then the default value is
            // returned.
            try { return JsonUtility.FromJson(json, type); }
            catch (Exception ex) { ASLog.Warn("JsonToValue fallback failed for " + type.Name + ": " + ex.Message, null); }
            try { return Convert.ChangeType(str, type, CultureInfo.InvariantCulture); } catch { return DefaultFor(type); }
        }

        #endregion

        #region 辅助：数组/字符串元素解析

        /// <summary>
        /// Returns an array's element type or a generic type's first type argument, and object
        /// otherwise; null input also gives object.
        /// </summary>
        static Type GetListElementType(object list)
        {
            if (list == null) return typeof(object);
            var t = list.GetType();
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType) return t.GetGenericArguments()[0];
            return typeof(object);
        }

        /// <summary>
        /// Splits a flat JSON array of strings on commas outside quotes and trims quotes from each
        /// token; quote state toggles on every quote and no nesting is tracked, so ["a","b"] gives
        /// a and b.
        /// </summary>
        static List<string> ParseTopLevelJsonStringArray(string raw)
        {
            string s = raw.Trim();
            var outp = new List<string>();
            if (s.Length < 2 || s[0] != '[' || s[s.Length - 1] != ']') return outp;
            int i = 1; bool inStr = false; var sb = new StringBuilder();
            while (i < s.Length - 1)
            {
                char ch = s[i++];
                if (ch == '"') inStr = !inStr;
                else if (ch == ',' && !inStr)
                {
                    var tok = sb.ToString().Trim(); if (tok.Length > 0) outp.Add(tok.Trim('"')); sb.Clear();
                }
                else sb.Append(ch);
            }
            if (sb.Length > 0) { var tok = sb.ToString().Trim(); if (tok.Length > 0) outp.Add(tok.Trim('"')); }
            return outp;
        }

        /// <summary>
        /// Maps a reference token back to a Unity object of the wanted type. Tokens are tried by
        /// prefix: runtime ScriptableObject GUID, then hierarchy path, then library GUID; any other
        /// text, including the bare names ValueToJson writes as a last resort, gives null.
        /// </summary>
        private static UnityEngine.Object ResolveUnityObjectToken(string token, Type wantType)
        {
            if (string.IsNullOrEmpty(token) || wantType == null)
                return null;

            // Adapts a found object to the wanted type: a Component asked for as a GameObject
            // gives its GameObject, a GameObject or another Component asked for as a Component
            // type gives the matching component on that GameObject, and any other mismatch gives
            // null.
            UnityEngine.Object EnsureAssignable(UnityEngine.Object o, Type want)
            {
                // A destroyed or missing object gives null.
                if (!o)
                    return null;
                if (want == typeof(GameObject))
                {
                    if (o is GameObject go)
                        return go;
                    if (o is Component comp)
                        return comp.gameObject;
                    return null;
                }
                if (typeof(Component).IsAssignableFrom(want))
                {
                    if (o is Component c)
                    {
                        if (want.IsAssignableFrom(c.GetType()))
                            return c;
                        // GetComponent returns null when the GameObject lacks the wanted
                        // component.
                        return c.GetComponent(want);
                    }

                    if (o is GameObject g)
                        return g.GetComponent(want);
                    return null;
                }

                if (!want.IsAssignableFrom(o.GetType()))
                    return null;
                return o;
            }

            // 运行期 ScriptableObject GUID
            if (token.StartsWith("__SOGUID__:", StringComparison.Ordinal))
            {
                string soGuid = token.Substring("__SOGUID__:".Length);
                // The text after the prefix is the key into RuntimeScriptableRegistry; an unknown
                // key gives null.
                if (RuntimeScriptableRegistry.TryGet(soGuid, out UnityEngine.ScriptableObject reg))
                    return EnsureAssignable(reg, wantType);
                return null;
            }

            // GameObject.Find receives the stored hierarchy path and only returns active objects.
            if (token.StartsWith(ReflectionJsonUtility.pathPrefix, StringComparison.Ordinal))
                return EnsureAssignable(GameObject.Find(token.Substring(ReflectionJsonUtility.pathPrefix.Length)), wantType);
            if (!token.StartsWith(ReflectionJsonUtility.GuidPrefix, StringComparison.Ordinal))
                return null;

            string guid = token.Substring(ReflectionJsonUtility.GuidPrefix.Length);
            // Asset entries are checked first; if none fits the wanted type, the scene object
            // carrying that UniqueId is tried.
            var assetObj = GlobalReferenceLibrary.GetAssetFromEntries(guid);
            var fromAsset = EnsureAssignable(assetObj, wantType);
            if (fromAsset)
                return fromAsset;

            // 场景中按 UniqueId 查找
            if (UniqueId.TryFind(guid, out GameObject foundGo) && foundGo)
            {
                var objFromGo = EnsureAssignable(foundGo, wantType);
                if (objFromGo)
                    return objFromGo;
            }

            return null;
        }

        #endregion

        // 数值解析工具：先按整数解析，失败再按浮点解析并四舍五入为目标整数类型
        internal static bool TryIntParsed<TInt>(string s, out object boxed)
        {
            boxed = null;
            // Exact integer text is tried first so that long and ulong values above 2^53 keep all
            // their digits, which the double route below would round away.
            s = s.Trim();

            // 优先尝试直接解析整数格式（避免浮点表示被完全丢弃）
            if (typeof(TInt) == typeof(byte))
            {
                if (byte.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte bb)) { boxed = bb; return true; }
            }
            else if (typeof(TInt) == typeof(sbyte))
            {
                if (sbyte.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out sbyte sb)) { boxed = sb; return true; }
            }
            else if (typeof(TInt) == typeof(short))
            {
                if (short.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out short ss)) { boxed = ss; return true; }
            }
            else if (typeof(TInt) == typeof(ushort))
            {
                if (ushort.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort us)) { boxed = us; return true; }
            }
            else if (typeof(TInt) == typeof(int))
            {
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ii)) { boxed = ii; return true; }
            }
            else if (typeof(TInt) == typeof(uint))
            {
                if (uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint ui)) { boxed = ui; return true; }
            }
            else if (typeof(TInt) == typeof(long))
            {
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ll)) { boxed = ll; return true; }
            }
            else if (typeof(TInt) == typeof(ulong))
            {
                if (ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong ul)) { boxed = ul; return true; }
            }

            // 回退：尝试解析为浮点再转换为目标整数（处理科学计数、"5.0"、"1e3"、"5.9"等情况）
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                // Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4;
                // "1e3" read as int gives 1000.
                try
                {
                    // 使用 Math.Round 保证 "5.9" -> 6，".5" -> 0 等合理结果
                    if (typeof(TInt) == typeof(byte)) { boxed = (byte)Math.Round(d); return true; }
                    if (typeof(TInt) == typeof(sbyte)) { boxed = (sbyte)Math.Round(d); return true; }
                    if (typeof(TInt) == typeof(short)) { boxed = (short)Math.Round(d); return true; }
                    if (typeof(TInt) == typeof(ushort)) { boxed = (ushort)Math.Round(d); return true; }
                    if (typeof(TInt) == typeof(int)) { boxed = (int)Math.Round(d); return true; }
                    if (typeof(TInt) == typeof(uint)) { boxed = (uint)Math.Round(d); return true; }
                    if (typeof(TInt) == typeof(long)) { boxed = (long)Math.Round(d); return true; }
                    if (typeof(TInt) == typeof(ulong)) { boxed = (ulong)Math.Round(d); return true; }
                }
                catch { /* ignore conversion overflow/invalid double */ }
            }
            // Returns false when neither parse succeeds or the conversion throws.
            return false;
        }

        // 静态钩子查询桥：在反射序列化/反序列化分支优先尝试已注册的类型钩子。
        private static class HookBridge
        {
            // 标量类型（基元、枚举、string、decimal）不交给钩子处理。
            static bool IsPlainScalar(Type t)
            {
                // Nullable wrappers are unwrapped first, so int? is also treated as a scalar.
                t = Nullable.GetUnderlyingType(t) ?? t;
                return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
            }

            /// <summary>
            /// Asks each registered hook in order; the first one whose CanHandle accepts the
            /// runtime type writes the JSON. A hook that throws is logged and the next hook is
            /// tried.
            /// </summary>
            public static bool TrySerialize(object value, out string json)
            {
                json = null;
                if (value == null) return false;
                var t = value.GetType();
                if (IsPlainScalar(t)) return false;
                foreach (var h in AutoSaveHookRegistry.TypeHooks)
                {
                    try
                    {
                        if (h != null && h.CanHandle(t))
                        {
                            json = h.Serialize(value);
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        ASLog.Warn($"TypeHook {h?.GetType().Name} Serialize failed for {t.Name}: {e.Message}", null);
                    }
                }
                return false;
            }

            /// <summary>
            /// Mirrors TrySerialize but is keyed on the target type; empty text or a null type is
            /// never passed to hooks.
            /// </summary>
            public static bool TryDeserialize(string json, Type targetType, out object value)
            {
                value = null;
                if (string.IsNullOrEmpty(json) || targetType == null) return false;
                if (IsPlainScalar(targetType)) return false;
                foreach (var h in AutoSaveHookRegistry.TypeHooks)
                {
                    try
                    {
                        if (h != null && h.CanHandle(targetType))
                        {
                            value = h.Deserialize(json, targetType);
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        ASLog.Warn($"TypeHook {h?.GetType().Name} Deserialize failed for {targetType.Name}: {e.Message}", null);
                    }
                }
                return false;
            }
        }

        // 反序列化数组的辅助类，用于JsonUtility兼容性
        [Serializable]
        private class ArrayWrapper<T> { public T[] items; }
        // 字符串数组辅助类
        [Serializable]
        private class StringArrayWrapper
        {
            /// <summary>
            /// Uses the same items field layout as ArrayWrapper.
            /// </summary>
            public string[] items;
        }
    }
}

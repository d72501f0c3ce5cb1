// Stand-in for the Unity engine's JsonUtility, written for this project so it can build and run
// on plain .NET without Unity. It is not Unity itself and does not contain Unity code.
//
// Member selection follows the engine's serialization rules and is done here by reflection;
// Newtonsoft.Json is only used to read and write the JSON text.

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable SYSLIB0050 // TypeAttributes.Serializable / FieldInfo.IsNotSerialized are what we need here

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Unity stops serializing nested class fields past this depth (guards against cycles).
        private const int MaxDepth = 10;

        private static readonly Assembly s_EngineAssembly = typeof(JsonUtility).Assembly;

        private enum Kind
        {
            Unsupported,
            Primitive,   // bool, integer types, float, double, char
            String,
            Enum,
            ObjectRef,   // UnityEngine.Object subclass, written as {"instanceID":n}
            Array,       // T[]
            List,        // List<T>
            Composite,   // serializable class or struct, written as a nested object
        }

        private sealed class TypeInfoEntry
        {
            public Kind Kind;
            public Type ElementType;     // for Array / List
            public TypeInfoEntry Element; // for Array / List
        }

        private sealed class FieldEntry
        {
            public FieldInfo Field;
            public string Name;
            public TypeInfoEntry Info;
        }

        private static readonly ConcurrentDictionary<Type, TypeInfoEntry> s_TypeInfo =
            new ConcurrentDictionary<Type, TypeInfoEntry>();

        private static readonly ConcurrentDictionary<Type, FieldEntry[]> s_Fields =
            new ConcurrentDictionary<Type, FieldEntry[]>();

        private static readonly ConcurrentDictionary<Type, Func<object>> s_Factories =
            new ConcurrentDictionary<Type, Func<object>>();

        // ------------------------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------------------------

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            // Unity only compares with its own null check for engine objects; a destroyed object
            // still serializes its fields, so only a real null reference yields "".
            Type type = obj.GetType();
            if (!IsTopLevelObjectType(type)) return "{}";

            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(sw))
            {
                writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                writer.Indentation = 4;
                writer.IndentChar = ' ';
                writer.FloatFormatHandling = FloatFormatHandling.String;
                writer.Culture = CultureInfo.InvariantCulture;
                WriteComposite(writer, obj, type, 0);
                writer.Flush();
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            if (result == null) return default(T);
            return (T)result;
        }

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (IsUnityObjectType(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (string.IsNullOrWhiteSpace(json)) return null;

            JToken root = Parse(json);
            if (root == null || root.Type == JTokenType.Null || root.Type == JTokenType.Undefined)
                return DefaultOf(type);
            if (root.Type != JTokenType.Object)
                throw new ArgumentException("JSON must represent an object type.");

            // A type it can't fill, such as a dictionary, comes back as an empty instance.
            if (!IsTopLevelObjectType(type))
                return type.IsClass && type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : DefaultOf(type);
            if (type.IsAbstract || type.IsInterface)
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");

            object instance = CreateInstance(type);
            PopulateComposite((JObject)root, instance, type, 0);
            return instance;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));

            JToken root = Parse(json);
            if (root == null || root.Type == JTokenType.Null || root.Type == JTokenType.Undefined) return;
            if (root.Type != JTokenType.Object)
                throw new ArgumentException("JSON must represent an object type.");

            Type type = objectToOverwrite.GetType();
            if (!IsTopLevelObjectType(type)) return;
            PopulateComposite((JObject)root, objectToOverwrite, type, 0);
        }

        // ------------------------------------------------------------------------------------
        // Parsing
        // ------------------------------------------------------------------------------------

        private static JToken Parse(string json)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    reader.FloatParseHandling = FloatParseHandling.Double;
                    reader.Culture = CultureInfo.InvariantCulture;
                    JToken token = JToken.ReadFrom(reader, new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        LineInfoHandling = LineInfoHandling.Ignore,
                    });
                    // Anything after the root value (other than comments) is an error.
                    while (reader.Read())
                    {
                        if (reader.TokenType != JsonToken.Comment)
                            throw new ArgumentException("JSON parse error: The document root must not be followed by other values.");
                    }
                    return token;
                }
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("JSON parse error: " + ex.Message, ex);
            }
        }

        // ------------------------------------------------------------------------------------
        // Type classification
        // ------------------------------------------------------------------------------------

        private static bool IsUnityObjectType(Type t)
        {
            return typeof(Object).IsAssignableFrom(t);
        }

        private static bool IsEngineType(Type t)
        {
            return t.Assembly == s_EngineAssembly;
        }

        private static bool IsSystemType(Type t)
        {
            if (t.Assembly == typeof(object).Assembly) return true;
            string ns = t.Namespace;
            return ns != null && (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal));
        }

        // A top-level object can be any class or struct that is not a primitive, string,
        // collection or similar leaf value.
        private static bool IsTopLevelObjectType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return false;
            if (t.IsArray || t.IsPointer || t.IsByRef) return false;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (typeof(IEnumerable).IsAssignableFrom(t) && IsSystemType(t)) return false;
            if (t.ContainsGenericParameters) return false;
            return true;
        }

        private static bool IsPrimitiveKind(Type t)
        {
            return t == typeof(bool) || t == typeof(byte) || t == typeof(sbyte) ||
                   t == typeof(short) || t == typeof(ushort) || t == typeof(int) ||
                   t == typeof(uint) || t == typeof(long) || t == typeof(ulong) ||
                   t == typeof(float) || t == typeof(double) || t == typeof(char);
        }

        private static TypeInfoEntry GetTypeInfo(Type t)
        {
            return s_TypeInfo.GetOrAdd(t, ClassifyType);
        }

        private static TypeInfoEntry ClassifyType(Type t)
        {
            var e = new TypeInfoEntry { Kind = Kind.Unsupported };
            if (t.IsPointer || t.IsByRef || t.ContainsGenericParameters) return e;
            if (t.IsEnum) { e.Kind = Kind.Enum; return e; }
            if (IsPrimitiveKind(t)) { e.Kind = Kind.Primitive; return e; }
            if (t == typeof(string)) { e.Kind = Kind.String; return e; }
            if (IsUnityObjectType(t)) { e.Kind = Kind.ObjectRef; return e; }

            if (t.IsArray)
            {
                if (t.GetArrayRank() != 1 || t != t.GetElementType().MakeArrayType()) return e;
                Type el = t.GetElementType();
                if (!IsValidElementType(el)) return e;
                e.Kind = Kind.Array;
                e.ElementType = el;
                e.Element = GetTypeInfo(el);
                return e;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type el = t.GetGenericArguments()[0];
                if (!IsValidElementType(el)) return e;
                e.Kind = Kind.List;
                e.ElementType = el;
                e.Element = GetTypeInfo(el);
                return e;
            }

            if (IsCompositeType(t)) { e.Kind = Kind.Composite; return e; }
            return e;
        }

        private static bool IsValidElementType(Type el)
        {
            // No nested collections (T[][], List<List<T>>, List<T[]>, ...).
            if (el.IsArray) return false;
            if (el.IsGenericType && el.GetGenericTypeDefinition() == typeof(List<>)) return false;
            return GetTypeInfo(el).Kind != Kind.Unsupported;
        }

        private static bool IsCompositeType(Type t)
        {
            if (t.IsInterface || t.IsAbstract || t.IsPrimitive || t.IsEnum) return false;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (IsUnityObjectType(t)) return false;
            if (IsSystemType(t)) return false; // Dictionary, Nullable, DateTime, object, ...
            if (IsEngineType(t)) return true;  // engine value types and helper classes
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        // ------------------------------------------------------------------------------------
        // Field lists
        // ------------------------------------------------------------------------------------

        private static FieldEntry[] GetFields(Type t)
        {
            return s_Fields.GetOrAdd(t, BuildFields);
        }

        private static FieldEntry[] BuildFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                chain.Add(t);
            chain.Reverse(); // base classes first

            var result = new List<FieldEntry>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (Type t in chain)
            {
                // Skip the engine's own object model (Object, Component, Behaviour,
                // MonoBehaviour, ScriptableObject, ...): only user subclasses' fields count.
                if (IsEngineType(t) && IsUnityObjectType(t)) continue;
                bool engineValue = IsEngineType(t);

                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (FieldInfo f in fields)
                {
                    if (f.IsStatic || f.IsLiteral || f.IsInitOnly) continue;
                    if (f.IsNotSerialized) continue; // [System.NonSerialized]
                    if (!f.IsPublic && !engineValue && !f.IsDefined(typeof(SerializeField), true)) continue;
                    TypeInfoEntry info = GetTypeInfo(f.FieldType);
                    if (info.Kind == Kind.Unsupported) continue;
                    if (!names.Add(f.Name)) continue;
                    result.Add(new FieldEntry { Field = f, Name = f.Name, Info = info });
                }
            }
            return result.ToArray();
        }

        // True when a field of this kind at the given nesting depth exceeds Unity's limit.
        private static bool TooDeep(TypeInfoEntry info, int depth)
        {
            if (depth <= MaxDepth) return false;
            if (info.Kind == Kind.Composite) return true;
            return (info.Kind == Kind.Array || info.Kind == Kind.List) && info.Element.Kind == Kind.Composite;
        }

        // ------------------------------------------------------------------------------------
        // Instance creation
        // ------------------------------------------------------------------------------------

        private static object DefaultOf(Type t)
        {
            return t.IsValueType && !t.ContainsGenericParameters ? Activator.CreateInstance(t) : null;
        }

        private static object CreateInstance(Type t)
        {
            Func<object> factory = s_Factories.GetOrAdd(t, type =>
            {
                if (type.IsValueType) return () => Activator.CreateInstance(type);
                ConstructorInfo ctor = type.GetConstructor(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (ctor != null) return () => Activator.CreateInstance(type, nonPublic: true);
                return () => RuntimeHelpers.GetUninitializedObject(type);
            });
            return factory();
        }

        // ------------------------------------------------------------------------------------
        // Writing
        // ------------------------------------------------------------------------------------

        private static void WriteComposite(JsonWriter w, object obj, Type type, int depth)
        {
            (obj as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            w.WriteStartObject();
            foreach (FieldEntry fe in GetFields(type))
            {
                // Past the depth limit nested objects are dropped, as in Unity.
                if (TooDeep(fe.Info, depth + 1)) continue;
                w.WritePropertyName(fe.Name);
                WriteValue(w, fe.Field.GetValue(obj), fe.Field.FieldType, fe.Info, depth + 1);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(JsonWriter w, object value, Type type, TypeInfoEntry info, int depth)
        {
            switch (info.Kind)
            {
                case Kind.Primitive:
                    WritePrimitive(w, value, type);
                    break;

                case Kind.String:
                    w.WriteValue((string)value ?? "");
                    break;

                case Kind.Enum:
                    if (value == null) { w.WriteValue(0); break; }
                    Type under = Enum.GetUnderlyingType(type);
                    if (under == typeof(ulong)) w.WriteValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                    else w.WriteValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;

                case Kind.ObjectRef:
                    w.WriteStartObject();
                    w.WritePropertyName("instanceID");
                    w.WriteValue(ReferenceEquals(value, null) ? 0 : ((Object)value).GetInstanceID());
                    w.WriteEndObject();
                    break;

                case Kind.Array:
                case Kind.List:
                    w.WriteStartArray();
                    if (value is IList list)
                    {
                        for (int i = 0; i < list.Count; i++)
                            WriteValue(w, list[i], info.ElementType, info.Element, depth);
                    }
                    w.WriteEndArray();
                    break;

                case Kind.Composite:
                    if (value == null)
                    {
                        // Nothing reads back as null: write an object holding the defaults.
                        try { value = CreateInstance(type); }
                        catch { value = null; }
                    }
                    if (value == null) { w.WriteStartObject(); w.WriteEndObject(); break; }
                    // Fields come from the declared type, as Unity does (no polymorphism).
                    WriteComposite(w, value, type, depth);
                    break;

                default:
                    w.WriteNull();
                    break;
            }
        }

        private static void WritePrimitive(JsonWriter w, object value, Type type)
        {
            if (value == null) value = Activator.CreateInstance(type);
            switch (value)
            {
                case bool b: w.WriteValue(b); break;
                case byte v: w.WriteValue(v); break;
                case sbyte v: w.WriteValue(v); break;
                case short v: w.WriteValue(v); break;
                case ushort v: w.WriteValue(v); break;
                case int v: w.WriteValue(v); break;
                case uint v: w.WriteValue(v); break;
                case long v: w.WriteValue(v); break;
                case ulong v: w.WriteValue(v); break;
                case float v: w.WriteValue(v); break;
                case double v: w.WriteValue(v); break;
                case char c: w.WriteValue((int)c); break;
                default: w.WriteValue(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
            }
        }

        // ------------------------------------------------------------------------------------
        // Reading
        // ------------------------------------------------------------------------------------

        private static void PopulateComposite(JObject jo, object target, Type type, int depth)
        {
            foreach (FieldEntry fe in GetFields(type))
            {
                if (!jo.TryGetValue(fe.Name, StringComparison.Ordinal, out JToken tok)) continue;
                if (TooDeep(fe.Info, depth + 1)) continue;
                object existing = fe.Field.GetValue(target);
                if (TryReadValue(tok, fe.Field.FieldType, fe.Info, existing, depth + 1, out object value))
                {
                    try { fe.Field.SetValue(target, value); }
                    catch (ArgumentException) { /* type mismatch: leave the field alone */ }
                }
            }
            (target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        private static bool TryReadValue(JToken tok, Type type, TypeInfoEntry info, object existing, int depth, out object value)
        {
            value = null;
            if (tok == null) return false;
            try
            {
                switch (info.Kind)
                {
                    case Kind.Primitive:
                        return TryReadPrimitive(tok, type, out value);

                    case Kind.String:
                        if (tok.Type == JTokenType.String) { value = (string)((JValue)tok).Value; return true; }
                        return false;

                    case Kind.Enum:
                        return TryReadEnum(tok, type, out value);

                    case Kind.ObjectRef:
                        return TryReadObjectRef(tok, type, out value);

                    case Kind.Array:
                    case Kind.List:
                        return TryReadList(tok, type, info, depth, out value);

                    case Kind.Composite:
                        if (tok.Type != JTokenType.Object) return false;
                        // Structs arrive boxed in 'existing': fill that copy so keys missing
                        // from the JSON keep their current values. Classes are replaced by a
                        // fresh default instance (avoids mutating objects shared elsewhere).
                        object target = (type.IsValueType && existing != null && existing.GetType() == type)
                            ? existing
                            : CreateInstance(type);
                        PopulateComposite((JObject)tok, target, type, depth);
                        value = target;
                        return true;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException ||
                                       ex is InvalidCastException || ex is ArgumentException ||
                                       ex is MissingMethodException || ex is TargetInvocationException)
            {
                value = null;
            }
            return false;
        }

        private static bool TryReadList(JToken tok, Type type, TypeInfoEntry info, int depth, out object value)
        {
            value = null;
            if (tok.Type != JTokenType.Array) return false;
            var arr = (JArray)tok;
            Type el = info.ElementType;
            var items = new object[arr.Count];
            for (int i = 0; i < arr.Count; i++)
            {
                if (!TryReadValue(arr[i], el, info.Element, null, depth, out object item) ||
                    (item == null && el.IsValueType))
                    item = DefaultOf(el);
                items[i] = item;
            }

            if (info.Kind == Kind.Array)
            {
                Array result = Array.CreateInstance(el, items.Length);
                for (int i = 0; i < items.Length; i++) result.SetValue(items[i], i);
                value = result;
            }
            else
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object it in items) list.Add(it);
                value = list;
            }
            return true;
        }

        private static bool TryReadObjectRef(JToken tok, Type type, out object value)
        {
            value = null;
            if (tok.Type == JTokenType.Null) return true;
            if (tok.Type != JTokenType.Object) return false;
            JToken idTok = ((JObject)tok)["instanceID"];
            if (idTok == null) return true;
            if (!TryToDecimal(idTok, out decimal d)) return false;
            int id = (int)decimal.Truncate(d);
            if (id == 0) return true;
            Object found = Object.FindObjectFromInstanceID(id);
            value = (!ReferenceEquals(found, null) && type.IsInstanceOfType(found)) ? found : null;
            return true;
        }

        private static bool TryReadEnum(JToken tok, Type type, out object value)
        {
            value = null;
            if (tok.Type == JTokenType.String)
            {
                string s = ((string)((JValue)tok).Value ?? "").Trim();
                if (s.Length == 0) return false;
                if (Enum.TryParse(type, s, true, out object parsed)) { value = parsed; return true; }
                return false;
            }
            if (!TryToDecimal(tok, out decimal d)) return false;
            d = decimal.Truncate(d);
            Type under = Enum.GetUnderlyingType(type);
            if (under == typeof(ulong))
            {
                if (d < 0) value = Enum.ToObject(type, unchecked((ulong)(long)d));
                else value = Enum.ToObject(type, (ulong)d);
            }
            else
            {
                value = Enum.ToObject(type, (long)d);
            }
            return true;
        }

        private static bool TryReadPrimitive(JToken tok, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool))
            {
                if (tok.Type == JTokenType.Boolean) { value = (bool)((JValue)tok).Value; return true; }
                if (tok.Type == JTokenType.Integer && TryToDecimal(tok, out decimal bd)) { value = bd != 0; return true; }
                if (tok.Type == JTokenType.String && bool.TryParse((string)((JValue)tok).Value, out bool bb)) { value = bb; return true; }
                return false;
            }

            if (type == typeof(float) || type == typeof(double))
            {
                if (!TryToDouble(tok, out double dv)) return false;
                value = type == typeof(float) ? (object)(float)dv : dv;
                return true;
            }

            if (type == typeof(char))
            {
                if (tok.Type == JTokenType.String)
                {
                    string s = (string)((JValue)tok).Value;
                    if (s != null && s.Length == 1) { value = s[0]; return true; }
                    return false;
                }
                if (!TryToDecimal(tok, out decimal cd)) return false;
                cd = decimal.Truncate(cd);
                if (cd < char.MinValue || cd > char.MaxValue) return false;
                value = (char)(ushort)cd;
                return true;
            }

            // Integer types.
            if (!TryToDecimal(tok, out decimal d)) return false;
            d = decimal.Truncate(d);
            try
            {
                value = Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        private static bool TryToDouble(JToken tok, out double result)
        {
            result = 0;
            if (!(tok is JValue jv)) return false;
            switch (tok.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    result = jv.Value is System.Numerics.BigInteger big
                        ? (double)big
                        : Convert.ToDouble(jv.Value, CultureInfo.InvariantCulture);
                    return true;
                case JTokenType.String:
                    return double.TryParse(((string)jv.Value ?? "").Trim(), NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out result);
                default:
                    return false;
            }
        }

        private static bool TryToDecimal(JToken tok, out decimal result)
        {
            result = 0;
            if (!(tok is JValue jv)) return false;
            try
            {
                switch (tok.Type)
                {
                    case JTokenType.Integer:
                        result = jv.Value is System.Numerics.BigInteger big
                            ? (decimal)big
                            : Convert.ToDecimal(jv.Value, CultureInfo.InvariantCulture);
                        return true;
                    case JTokenType.Float:
                    {
                        double dd = Convert.ToDouble(jv.Value, CultureInfo.InvariantCulture);
                        if (double.IsNaN(dd) || double.IsInfinity(dd)) return false;
                        result = (decimal)dd;
                        return true;
                    }
                    case JTokenType.String:
                    {
                        string s = ((string)jv.Value ?? "").Trim();
                        if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return true;
                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double sd) &&
                            !double.IsNaN(sd) && !double.IsInfinity(sd))
                        {
                            result = (decimal)sd;
                            return true;
                        }
                        return false;
                    }
                    default:
                        return false;
                }
            }
            catch (OverflowException)
            {
                return false;
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }
    }
}

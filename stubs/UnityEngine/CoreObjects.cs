// Stand-in for the Unity engine (not Unity): the object model that the project's files use.
// Objects, GameObjects, components and transforms keep their state in memory; the lifecycle
// messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) are run by the Engine class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        internal static readonly Dictionary<int, Object> s_Live = new Dictionary<int, Object>();

        [NonSerialized] readonly int m_InstanceID;
        [NonSerialized] string m_Name;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] HideFlags m_HideFlags;

        public Object()
        {
            m_InstanceID = ++s_NextId;
            s_Live[m_InstanceID] = this;
        }

        public string name
        {
            get => this is Component c && c.gameObject is GameObject g && !ReferenceEquals(g, this) ? g.name : (m_Name ?? string.Empty);
            set { if (this is Component c && c.gameObject is GameObject g) g.name = value; else m_Name = value; }
        }

        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }

        public int GetInstanceID() => m_InstanceID;

        internal static Object FindObjectFromInstanceID(int id)
            => id != 0 && s_Live.TryGetValue(id, out var o) && !o.m_Destroyed ? o : null;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && IsNull(this);
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => $"{name} ({GetType().FullName})";

        // ---- destruction ----
        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child object takes its whole root along here; Unity only warns and leaves a
            // non-root object in its scene.
            var root = go.transform.root.gameObject;
            root.MoveToScene(SceneManager.DontDestroyScene);
        }

        // ---- lookup ----
        internal static IEnumerable<Object> LiveObjects() => s_Live.Values.Where(o => !o.m_Destroyed).OrderBy(o => o.m_InstanceID).ToList();

        static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var o in LiveObjects())
            {
                if (o is not T t) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null)
                {
                    if (go.m_IsAsset || !go.scene.IsValid()) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                }
                list.Add(t);
            }
            return list.ToArray();
        }

        /// <summary>
        /// sortMode is ignored: results always come in instance-ID order, which Unity promises only
        /// for FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive);

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                SerializedCopy.CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                Engine.AwakeScriptable(copy);
                return copy;
            }
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) throw new ArgumentException("Cannot instantiate " + original.GetType().Name);
            var map = new Dictionary<Object, Object>();
            var clone = GameObject.CloneHierarchy(srcGo, map, parent);
            clone.name = srcGo.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component sc && kv.Value is Component dc && (sc is not Transform || sc is RectTransform))
                    SerializedCopy.CopyFields(sc, dc, map);
            if (place)
            {
                clone.transform.position = position;
                clone.transform.rotation = rotation;
            }
            Engine.ActivateNew(clone);
            return map[original];
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.AwakeScriptable(so);
            return so;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public Component GetComponent(Type type) => m_GameObject?.GetComponent(type);
        public T GetComponent<T>() => m_GameObject != null ? m_GameObject.GetComponent<T>() : default;
        public T[] GetComponents<T>() => m_GameObject != null ? m_GameObject.GetComponents<T>() : new T[0];
        public Component GetComponentInChildren(Type type) => m_GameObject?.GetComponentsInChildren(type, false).FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject != null ? m_GameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault() : default;

        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.OnEnabledChanged(this);
            }
        }

        internal void SetEnabledSilently(bool value) => m_Enabled = value;

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] bool m_ActiveSelf = true;
        [NonSerialized] internal int m_Scene;
        [NonSerialized] internal bool m_IsAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_IsAsset = Engine.CreatingAsset;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_Scene = m_IsAsset ? 0 : SceneManager.ActiveHandle;
            if (!m_IsAsset) SceneManager.AddRoot(this);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (var t = m_Transform; t != null; t = t.parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public Scene scene => new Scene(transform.root.gameObject.m_Scene);

        internal void MoveToScene(int handle)
        {
            foreach (var t in transform.SelfAndDescendants()) t.gameObject.m_Scene = handle;
            SceneManager.RemoveRoot(this);
            if (handle != 0) SceneManager.AddRoot(this);
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = Engine.ActiveSnapshot(this);
            m_ActiveSelf = value;
            Engine.OnActiveChanged(this, before);
        }

        public Component AddComponent(Type componentType)
        {
            // Asking for a Transform returns the existing one; Unity logs an error and returns
            // null instead.
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_Transform;
            foreach (var req in componentType.GetCustomAttributesData().Where(a => a.AttributeType == typeof(RequireComponent)))
                foreach (var arg in req.ConstructorArguments)
                    if (arg.Value is Type rt && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            Engine.OnComponentAdded(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c));

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
            => Walk(includeInactive).SelectMany(g => g.m_Components).Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Walk(includeInactive).SelectMany(g => g.m_Components).Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        IEnumerable<GameObject> Walk(bool includeInactive)
        {
            foreach (var t in m_Transform.SelfAndDescendants())
            {
                var g = t.gameObject;
                if (g.m_Destroyed) continue;
                if (!includeInactive && !g.activeInHierarchy) continue;
                yield return g;
            }
        }

        public static GameObject Find(string name)
        {
            foreach (var o in LiveObjects())
                if (o is GameObject g && !g.m_IsAsset && g.activeInHierarchy && g.scene.IsValid())
                {
                    if (name.Contains('/') ? Transform.PathOf(g.transform).EndsWith(name.TrimStart('/')) : g.name == name) return g;
                }
            return null;
        }

        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map, Transform parent)
        {
            bool wasAsset = Engine.CreatingAsset;
            Engine.CreatingAsset = false;
            Engine.SuspendLifecycle++;
            try
            {
                var copy = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Array.Empty<Type>());
                copy.m_ActiveSelf = src.m_ActiveSelf;
                map[src] = copy;
                map[src.transform] = copy.transform;
                if (parent != null) copy.transform.SetParent(parent, false);
                copy.transform.localPosition = src.transform.localPosition;
                copy.transform.localRotation = src.transform.localRotation;
                copy.transform.localScale = src.transform.localScale;
                foreach (var c in src.m_Components)
                {
                    if (c is Transform || c.m_Destroyed) continue;
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc.m_GameObject = copy;
                    copy.m_Components.Add(nc);
                    if (c is Behaviour b) ((Behaviour)nc).SetEnabledSilently(b.enabled);
                    map[c] = nc;
                }
                foreach (var child in src.transform.m_Children.ToList())
                    CloneHierarchy(child.gameObject, map, copy.transform);
                return copy;
            }
            finally
            {
                Engine.SuspendLifecycle--;
                Engine.CreatingAsset = wasAsset;
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        [NonSerialized] Vector3 m_LocalPosition;
        [NonSerialized] Quaternion m_LocalRotation = new Quaternion(0, 0, 0, 1);
        [NonSerialized] Vector3 m_LocalScale = new Vector3(1, 1, 1);

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (parent == m_Parent) return;
            var world = position;
            var go = gameObject;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else SceneManager.RemoveRoot(go);
            var before = Engine.ActiveSnapshot(go);
            m_Parent = parent;
            if (parent != null)
            {
                parent.m_Children.Add(this);
                foreach (var t in SelfAndDescendants()) t.gameObject.m_Scene = parent.gameObject.m_Scene;
                go.m_IsAsset = parent.gameObject.m_IsAsset;
            }
            else if (!go.m_IsAsset) SceneManager.AddRoot(go);
            if (worldPositionStays) position = world;
            Engine.OnActiveChanged(go, before);
        }

        public int GetSiblingIndex()
        {
            if (m_Parent != null) return m_Parent.m_Children.IndexOf(this);
            return SceneManager.RootIndex(gameObject);
        }

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) { SceneManager.SetRootIndex(gameObject, index); return; }
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public Transform Find(string n)
        {
            var cur = this;
            foreach (var part in n.Split('/'))
            {
                cur = cur.m_Children.FirstOrDefault(c => c.gameObject.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get
            {
                var p = m_LocalPosition;
                for (var t = m_Parent; t != null; t = t.m_Parent)
                    p = Add(Rotate(t.m_LocalRotation, Mul(p, t.m_LocalScale)), t.m_LocalPosition);
                return p;
            }
            set
            {
                if (m_Parent == null) { m_LocalPosition = value; return; }
                var chain = new List<Transform>();
                for (var t = m_Parent; t != null; t = t.m_Parent) chain.Insert(0, t);
                var p = value;
                foreach (var t in chain)
                {
                    p = Rotate(Inverse(t.m_LocalRotation), Sub(p, t.m_LocalPosition));
                    p = new Vector3(Div(p.x, t.m_LocalScale.x), Div(p.y, t.m_LocalScale.y), Div(p.z, t.m_LocalScale.z));
                }
                m_LocalPosition = p;
            }
        }

        public Quaternion rotation
        {
            get
            {
                var q = m_LocalRotation;
                for (var t = m_Parent; t != null; t = t.m_Parent) q = Mul(t.m_LocalRotation, q);
                return q;
            }
            set => m_LocalRotation = m_Parent == null ? value : Mul(Inverse(m_Parent.rotation), value);
        }

        public IEnumerator GetEnumerator() => m_Children.ToList().GetEnumerator();

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in m_Children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        internal static string PathOf(Transform t)
        {
            var parts = new List<string>();
            for (; t != null; t = t.m_Parent) parts.Insert(0, t.gameObject.name);
            return string.Join("/", parts);
        }

        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        static Vector3 Sub(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            // v' = q * v * q^-1, expanded
            float x = q.x * 2f, y = q.y * 2f, z = q.z * 2f;
            float xx = q.x * x, yy = q.y * y, zz = q.z * z, xy = q.x * y, xz = q.x * z, yz = q.y * z;
            float wx = q.w * x, wy = q.w * y, wz = q.w * z;
            return new Vector3(
                (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
        }
    }

    /// <summary>Copies serialized fields between objects the way the engine's Instantiate does.</summary>
    internal static class SerializedCopy
    {
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), f.FieldType, map, 0));
                }
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        static object CloneValue(object v, Type declared, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 10) return v;
            if (v is Array arr)
            {
                var et = t.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CloneValue(arr.GetValue(i), et, map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(CloneValue(e, et, map, depth + 1));
                return nl;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(Type.EmptyTypes) != null || t.IsValueType)
            {
                object copy = t.IsValueType ? v : Activator.CreateInstance(t, true);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsStatic && !f.IsLiteral) f.SetValue(copy, CloneValue(f.GetValue(v), f.FieldType, map, depth + 1));
                return copy;
            }
            // A field of a type the engine does not serialize, such as a Dictionary, ends up
            // shared by the source and the copy; in Unity the copy keeps its own field initializer
            // value.
            return v;
        }
    }
}

// Stand-in for Unity's object model: Object (destroy, instantiate, find), GameObject, Component, Behaviour,
// MonoBehaviour (messages found by reflection, Invoke), ScriptableObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        [NonSerialized] internal readonly int m_id = --s_nextId;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] string m_name = "";

        public string name
        {
            get => this is Component c ? c.gameObject?.name : m_name;
            set { if (this is Component c) c.gameObject.name = value; else m_name = value; }
        }
        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? Same(this, o) : other == null && m_destroyed;

        static bool Same(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.m_destroyed;
            if (an) return b.m_destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;

        public static void Destroy(Object obj, float t = 0f) { if (obj) Loop.s_destroys.Add((obj, Loop.s_now + t)); }
        /// <summary>
        /// The body is empty, so the call does nothing in this stub. Unity keeps the target's root
        /// GameObject alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, which has no asset check. Unity refuses
        /// to destroy an asset, with an error, unless the argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go:
                    var all = new List<GameObject>(); go.Subtree(all, true);
                    foreach (var g in all) foreach (var c in g.m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_live) { mb.m_live = false; Loop.Send(mb, "OnDisable"); }
                    foreach (var g in all) foreach (var c in g.m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Loop.Send(mb, "OnDestroy");
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    foreach (var g in all) { g.m_destroyed = true; foreach (var c in g.m_components) c.m_destroyed = true; }
                    break;
                case Transform: Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); break;
                case Component comp:
                    if (comp is MonoBehaviour m)
                    {
                        if (m.m_live) { m.m_live = false; Loop.Send(m, "OnDisable"); }
                        if (m.m_awoken) Loop.Send(m, "OnDestroy");
                    }
                    comp.m_go.m_components.Remove(comp);
                    comp.m_destroyed = true;
                    break;
                case ScriptableObject so:
                    Loop.Send(so, "OnDisable"); Loop.Send(so, "OnDestroy"); so.m_destroyed = true; break;
                default: obj.m_destroyed = true; break;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var g in GameObject.s_all)
            {
                if (g.m_destroyed || !g.activeInHierarchy) continue;
                if (g is T tg) list.Add(tg);
                foreach (var c in g.m_components) if (c is T t) list.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Clone(original, parent, worldPositionStays, null, null);

        static Object Clone(Object original, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is Material mat) return new Material(mat) { name = mat.name + "(Clone)" };
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Serialization.CopyFields(original, copy, original.GetType(), map, 0);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) { Loop.Send(copy, "Awake"); Loop.Send(copy, "OnEnable"); }
                return copy;
            }
            var src = original is Component oc ? oc.gameObject : (GameObject)original;
            var pairs = new List<(Component, Component)>();
            var root = Build(src, map, pairs);
            foreach (var (s, d) in pairs) Serialization.CopyFields(s, d, s.GetType(), map, 0);
            root.name = src.name + "(Clone)";
            Transform st = src.transform, rt = root.transform;
            if (parent is not null && parent)
            {
                rt.m_parent = parent; parent.m_children.Add(rt);
                if (stays) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            else { rt.m_localPosition = st.position; rt.m_localRotation = st.rotation; }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            GameObject.Propagate(root);
            return (Object)map[original];
        }

        static GameObject Build(GameObject s, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(s.name) { m_layer = s.m_layer, m_activeSelf = s.m_activeSelf };
            map[s] = g; map[s.transform] = g.transform;
            g.transform.m_localPosition = s.transform.m_localPosition; g.transform.m_localRotation = s.transform.m_localRotation; g.transform.m_localScale = s.transform.m_localScale;
            foreach (var c in s.m_components)
            {
                if (c is Transform) continue;
                var d = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(d); map[c] = d; pairs.Add((c, d));
            }
            foreach (var child in s.transform.m_children)
            {
                var cg = Build(child.gameObject, map, pairs);
                cg.transform.m_parent = g.transform; g.transform.m_children.Add(cg.transform);
            }
            return g;
        }
    }

    // Copies what Unity would serialize from one object to another, pointing references at the copies in `map`.
    static class Serialization
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new();
        static readonly Assembly s_unity = typeof(Object).Assembly;

        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var r)) return r;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (t.Assembly == s_unity || f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        list.Add(f);
            return s_fields[type] = list.ToArray();
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || IsList(t))
            {
                if (t.IsArray && t.GetArrayRank() != 1) return false;
                var e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                return !e.IsArray && !IsList(e) && Serializable(e);
            }
            if (t.IsValueType && t.Assembly == s_unity) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsGenericType
                && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t);
        }

        internal static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Fields(type)) f.SetValue(dst, Copy(f.GetValue(src), f.FieldType, map, depth));
        }

        static object Copy(object v, Type t, Dictionary<object, object> map, int depth)
        {
            // A null field of a [Serializable] class type stays null in the clone in this stub.
            // Unity's serializer has no null for such plain classes and gives the clone a new
            // default instance instead.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.IsValueType && t.Assembly == s_unity)) return v;
            if (t.IsArray)
            {
                var a = (Array)v; var e = t.GetElementType(); var r = Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), e, map, depth), i);
                return r;
            }
            if (IsList(t))
            {
                var l = (System.Collections.IList)v; var e = t.GetGenericArguments()[0]; var r = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (var x in l) r.Add(Copy(x, e, map, depth));
                return r;
            }
            if (depth >= 10) return t.IsValueType ? Activator.CreateInstance(t) : null;
            var n = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, n, t, map, depth + 1);
            return n;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        [NonSerialized] internal readonly List<Component> m_components = new();
        [NonSerialized] internal bool m_activeSelf = true;
        [NonSerialized] internal int m_layer;
        [NonSerialized] readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            s_all.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// The setter accepts any int in this stub. Unity accepts only layers 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get { for (var t = m_transform; t is not null; t = t.m_parent) if (!t.m_go.m_activeSelf) return false; return true; }
        }
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy; m_activeSelf = value;
            if (was != activeInHierarchy) Propagate(this);
        }

        internal void Attach(Component c)
        {
            c.m_go = this; m_components.Add(c);
            if (c is MonoBehaviour mb) Loop.s_behaviours.Add(mb);
            else if (c is Collider col) Loop.s_colliders.Add(col);
        }

        // Runs Awake/OnEnable or OnDisable on the subtree after its active state may have changed.
        internal static void Propagate(GameObject g)
        {
            if (g.m_destroyed) return;
            bool act = g.activeInHierarchy;
            foreach (var c in g.m_components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.m_destroyed) continue;
                if (act && !mb.m_awoken && g.activeInHierarchy) { mb.m_awoken = true; Loop.Send(mb, "Awake"); }
                mb.Refresh();
            }
            foreach (var ch in g.m_transform.m_children.ToArray()) Propagate(ch.m_go);
        }

        internal void Subtree(List<GameObject> acc, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            acc.Add(this);
            foreach (var ch in m_transform.m_children) ch.m_go.Subtree(acc, includeInactive);
        }

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) { mb.m_awoken = true; Loop.Send(mb, "Awake"); if (!mb.m_destroyed) mb.Refresh(); }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t) return t; return default; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(m_components.OfType<T>()); }
        public Component[] GetComponents(Type type) => m_components.Where(type.IsInstanceOfType).ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var all = new List<GameObject>(); Subtree(all, includeInactive);
            return all.SelectMany(g => g.m_components.OfType<T>()).ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = new List<GameObject>(); Subtree(all, includeInactive);
            foreach (var g in all) foreach (var c in g.m_components) if (c is T t) return t;
            return default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var all = new List<GameObject>(); Subtree(all, includeInactive);
            foreach (var g in all) if (g.GetComponent(type) is Component c) return c;
            return null;
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy) foreach (var c in t.m_go.m_components) if (c is T r) return r;
            return default;
        }
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
                if ((includeInactive || t.m_go.activeInHierarchy) && t.m_go.GetComponent(type) is Component c) return c;
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy) list.AddRange(t.m_go.m_components.OfType<T>());
            return list.ToArray();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_go.GetComponents(results);
        public Component[] GetComponents(Type type) => m_go.GetComponents(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_go.GetComponentInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_go.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb && mb.m_awoken) mb.Refresh(); }
        }
        public bool isActiveAndEnabled => m_Enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_live, m_started;

        internal void Refresh()
        {
            bool want = !m_destroyed && enabled && m_awoken && m_go.activeInHierarchy;
            if (want == m_live) return;
            m_live = want;
            Loop.Send(this, want ? "OnEnable" : "OnDisable");
        }

        public void Invoke(string methodName, float time) => Loop.s_invokes.Add(new Loop.Pending(this, methodName, Loop.s_now + time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Loop.s_invokes.Add(new Loop.Pending(this, methodName, Loop.s_now + time, repeatRate));
        public void CancelInvoke() => Loop.s_invokes.RemoveAll(p => p.target == this);
        public void CancelInvoke(string methodName) => Loop.s_invokes.RemoveAll(p => p.target == this && p.method == methodName);
        public bool IsInvoking(string methodName) => Loop.s_invokes.Exists(p => p.target == this && p.method == methodName);
        public bool IsInvoking() => Loop.s_invokes.Exists(p => p.target == this);
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Loop.Send(so, "Awake"); Loop.Send(so, "OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}

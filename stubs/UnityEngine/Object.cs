// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour and MonoBehaviour with
// instance ids, Unity's null for destroyed objects, Instantiate, Destroy and the find functions,
// written for this project; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Each enum holds only its first member; Unity's FindObjectsSortMode also has InstanceID and
    /// FindObjectsInactive also has Include.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude }

    public class Object
    {
        static int s_nextId;
        internal static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();
        int m_id;
        internal bool m_destroyed;
        string m_name = "";

        public Object()
        {
            lock (Live) { m_id = ++s_nextId; Live[m_id] = this; }
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public int GetInstanceID() => m_id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        internal static Object ById(int id)
        {
            lock (Live) return Live.TryGetValue(id, out var o) && !o.m_destroyed ? o : null;
        }

        // ---- creation --------------------------------------------------------------------
        // A plain member-wise copy with a fresh id (for a component; see Cloner).
        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_destroyed = false;
            lock (Live) { copy.m_id = ++s_nextId; Live[copy.m_id] = copy; }
            return copy;
        }

        /// <summary>
        /// Only this overload exists here; Unity's Instantiate also takes any Object, a parent
        /// Transform, or no position and rotation at all.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return Cloner.Clone(original, position, rotation);
        }

        // ---- destruction -----------------------------------------------------------------
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            FrameLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            Lifecycle.DestroyNow(obj);
        }
        /// <summary>
        /// Takes only a GameObject; Unity's DontDestroyOnLoad takes any Object and, for a
        /// component, acts on its GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(GameObject go)
        {
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects.");
                return;
            }
            SceneManager.MoveRoot(go, SceneManager.DontDestroyData);
        }

        // ---- finding ---------------------------------------------------------------------
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in SceneManager.AllSceneObjects())
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) { found.Add(g); continue; }
                foreach (var c in go.m_components)
                    if (c is T t && !c.m_destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public static class Resources
    {
        public static Object InstanceIDToObject(int instanceID) => Object.ById(instanceID);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal SceneData m_scene;   // set on roots only; children take their root's
        public int layer;
        string m_tag = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            SceneManager.AddRoot(this, SceneManager.ActiveData);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // For Instantiate: a GameObject with its Transform but not yet in a scene.
        internal GameObject(string name, bool rect, bool active)
        {
            this.name = name;
            m_activeSelf = active;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }
        /// <summary>
        /// Any string is accepted and null becomes "Untagged"; Unity throws for a tag that is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_tag == tag;
        public Scene scene
        {
            get
            {
                Transform root = m_transform.root;
                return root.m_gameObject.m_scene != null ? new Scene(root.m_gameObject.m_scene.handle) : default;
            }
        }

        /// <summary>
        /// Activation here only sends Awake to behaviours not yet awoken; Unity also sends OnEnable
        /// on activation and OnDisable on deactivation, which this stub never calls.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Lifecycle.Refresh(m_transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException($"AddComponent: {componentType} is not a concrete Component type.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                Debug.LogError($"AddComponent: '{name}' already has a Transform.");
                return null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) Lifecycle.Activate(b);
            return c;
        }
        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnAttached();
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var go in Walk(includeInactive))
                foreach (var c in go.m_components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Walk(includeInactive).SelectMany(go => go.m_components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform p = m_transform; p != null; p = p.m_parent)
            {
                if (!includeInactive && !p.m_gameObject.activeInHierarchy) continue;
                foreach (var c in p.m_gameObject.m_components) if (c is T t) return t;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform p = m_transform; p != null; p = p.m_parent)
                if (includeInactive || p.m_gameObject.activeInHierarchy) list.AddRange(p.m_gameObject.m_components.OfType<T>());
            return list.ToArray();
        }

        // Depth first, self first; without includeInactive, inactive objects (and so their
        // children) are left out.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(m_transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (!includeInactive && !t.m_gameObject.m_activeSelf) continue;
                yield return t.m_gameObject;
                for (int i = t.m_children.Count - 1; i >= 0; i--) stack.Push(t.m_children[i]);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);
        internal virtual void OnAttached() { }
        internal virtual void OnDetached() { }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_awoken, m_started;
        /// <summary>
        /// Always true and read-only in this stub; Unity's enabled can be set, and disabling a
        /// behaviour stops its Update and sends OnDisable.
        /// </summary>
        public bool enabled { get; } = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
        internal override void OnAttached() => FrameLoop.Register(this);
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
    }

    // Calls the life-cycle messages (found by reflection, any access, on the type or a base)
    // and carries out destruction.
    internal static class Lifecycle
    {
        internal sealed class Messages
        {
            public MethodInfo Awake, Start, Update, FixedUpdate, LateUpdate, OnDestroy;
        }
        static readonly Dictionary<Type, Messages> Cache = new Dictionary<Type, Messages>();

        internal static Messages Of(Type type)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), Start = Find(type, "Start"), Update = Find(type, "Update"),
                    FixedUpdate = Find(type, "FixedUpdate"), LateUpdate = Find(type, "LateUpdate"),
                    OnDestroy = Find(type, "OnDestroy"),
                };
                Cache[type] = m;
                return m;
            }
        }
        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
            {
                var mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }

        // Calls one message; an exception is logged and the caller goes on.
        internal static void Call(Behaviour b, MethodInfo m)
        {
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Awake, once, for a behaviour that is now active in the hierarchy.
        internal static void Activate(Behaviour b)
        {
            if (b.m_destroyed || b.m_awoken) return;
            b.m_awoken = true;
            Call(b, Of(b.GetType()).Awake);
        }

        // After an active flag or parent changed: every behaviour below that is now active wakes.
        internal static void Refresh(Transform top)
        {
            foreach (var go in top.m_gameObject.Walk(true).ToList())
                foreach (var c in go.m_components.ToArray())
                    if (c is Behaviour b && go.activeInHierarchy) Activate(b);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            // A component given here is only marked destroyed: it gets no OnDestroy and stays in
            // its GameObject's component list, whereas Unity calls OnDestroy on an awoken
            // component and removes it.
            if (obj is GameObject go) DestroyGameObject(go);
            else Kill(obj);   // a texture
        }

        static void DestroyGameObject(GameObject root)
        {
            var all = root.Walk(true).ToList();
            foreach (var go in all)
                foreach (var c in go.m_components.ToArray())
                    if (c is Behaviour b && b.m_awoken && !b.m_destroyed)
                        Call(b, Of(b.GetType()).OnDestroy);
            if (root.m_destroyed) return;
            Transform parent = root.m_transform.m_parent;
            if (parent != null) parent.m_children.Remove(root.m_transform);
            else SceneManager.RemoveRoot(root);
            root.m_transform.m_parent = null;
            foreach (var go in all)
            {
                foreach (var c in go.m_components) { c.OnDetached(); Kill(c); }
                Kill(go);
            }
        }

        static void Kill(Object o)
        {
            o.m_destroyed = true;
            lock (Object.Live) Object.Live.Remove(o.GetInstanceID());
        }
    }

    // Instantiate: copies a hierarchy, then re-points references into it.
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Vector3 pos, Quaternion rot)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            var ct = copy.m_transform;
            SceneManager.AddRoot(copy, SceneManager.ActiveData);
            ct.position = pos;
            ct.rotation = rot;

            foreach (var pair in map)
                if (pair.Value is Component comp && !(comp is Transform)) Remap(comp, map);
            foreach (var pair in map)
                if (pair.Value is Component comp) comp.OnAttached();
            if (copy.activeInHierarchy) Lifecycle.Refresh(ct);
            return copy;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.m_transform is RectTransform, src.m_activeSelf)
            {
                layer = src.layer,
                tag = src.tag,
            };
            map[src] = go;
            Transform st = src.m_transform, t = go.m_transform;
            t.m_localPosition = st.m_localPosition;
            t.m_localRotation = st.m_localRotation;
            t.m_localScale = st.m_localScale;
            map[st] = t;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                // Every instance field is copied, private and [NonSerialized] ones too, while
                // Unity's Instantiate carries over only serialized fields and leaves the rest at
                // their initial values.
                var cc = (Component)c.CloneObject();
                cc.m_gameObject = go;
                if (cc is Behaviour b) { b.m_awoken = false; b.m_started = false; }
                go.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in st.m_children)
            {
                var cg = CopyTree(child.m_gameObject, map);
                cg.m_transform.m_parent = t;
                t.m_children.Add(cg.m_transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] FieldsOf(Type type)
        {
            lock (Fields)
            {
                if (Fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return Fields[type] = list.ToArray();
            }
        }

        // After the member-wise copy: references into the copied hierarchy now point at the copy.
        // As Unity's serialized data is, arrays, lists and [Serializable] classes (and structs)
        // of the game's own are copied too, so a clone never shares them with its original;
        // UnityEvents start without the run-time listeners. Everything else stays shared.
        static void Remap(Component comp, Dictionary<Object, Object> map)
        {
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var f in FieldsOf(comp.GetType()))
            {
                if (f.IsLiteral) continue;
                object v = f.GetValue(comp), c = Copy(v, map, seen, 0);
                if (!ReferenceEquals(v, c)) f.SetValue(comp, c);
            }
        }

        static readonly MethodInfo ShallowClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static bool IsGameData(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) && !t.IsPrimitive && !t.IsEnum &&
            t.Assembly != typeof(object).Assembly && t.Assembly != typeof(Object).Assembly &&
            !(t.Assembly.GetName().Name ?? "").StartsWith("System");

        static object Copy(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen, int depth)
        {
            switch (v)
            {
                case null: return null;
                case string _: return v;
                case Object o: return map.TryGetValue(o, out var to) ? to : o;
                case Events.UnityEventBase ev: return Activator.CreateInstance(ev.GetType());
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 10) return v;
            if (!t.IsValueType && seen.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                Type et = t.GetElementType();
                var copy = (Array)arr.Clone();
                seen[v] = copy;
                if (!et.IsPrimitive && !et.IsEnum && et != typeof(string))
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(copy.GetValue(i), map, seen, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                seen[v] = list;
                foreach (var e in (IList)v) list.Add(Copy(e, map, seen, depth + 1));
                return list;
            }
            if (!IsGameData(t)) return v;
            object c = ShallowClone.Invoke(v, null);   // a boxed struct is copied the same way
            if (!t.IsValueType) seen[v] = c;
            for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object fv = f.GetValue(c), fc = Copy(fv, map, seen, depth + 1);
                    if (!ReferenceEquals(fv, fc)) f.SetValue(c, fc);
                }
            return c;
        }
    }
}

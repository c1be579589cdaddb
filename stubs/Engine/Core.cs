// Stand-in for the Unity engine (UnityEngine): objects, hierarchy, components and their messages. Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int lastId;
        internal int id = ++lastId;
        internal static int NewId() => ++lastId;
        internal bool destroyed;
        string objectName = "";

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.go, null) ? c.go.name : objectName;
            set { if (this is Component c && !ReferenceEquals(c.go, null)) c.go.name = value; else objectName = value ?? ""; }
        }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object x, Object y) => Dead(x) || Dead(y) ? Dead(x) && Dead(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Dead(exists);

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);

        public static void Destroy(Object obj, float t = 0f) { if (!Dead(obj)) EngineLoop.pendingDestroy.Add((obj, Time.now + t)); }
        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (!ReferenceEquals(go.transform.parent, null)) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.sceneHandle = SceneManager.KeptHandle;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object { var all = FindObjectsOfType<T>(false); return all.Length > 0 ? all[0] : null; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            transform = new Transform { go = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public Scene scene => SceneManager.ByHandle(transform.root.gameObject.sceneHandle);
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (ReferenceEquals(transform.parent, null) || transform.parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy; active = value;
            if (was != activeInHierarchy) { if (value) Lifecycle.Activate(this); else Lifecycle.Deactivate(this); }
        }
        internal void SetActiveRaw(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (componentType == typeof(Transform) || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("Cannot add component of type " + componentType);
            // Only the requested type is added here. Unity also adds the components named by
            // [RequireComponent] and refuses a second [DisallowMultipleComponent] component.
            var c = Lifecycle.Create(componentType, this);
            if (c is MonoBehaviour m && activeInHierarchy) Lifecycle.Wake(m);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in components) if (c is T t && !c.destroyed) results.Add(t); }
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; !ReferenceEquals(t, null); t = t.parent)
                if (includeInactive || t.go.activeInHierarchy) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<T>(); Collect(transform, includeInactive, l, true);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(transform, includeInactive, l, false); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(transform, includeInactive, result, false); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        static bool Collect<T>(Transform t, bool includeInactive, List<T> into, bool first)
        {
            if (!includeInactive && !t.go.activeInHierarchy) return false;
            foreach (var c in t.go.components) if (c is T x && !c.destroyed) { into.Add(x); if (first) return true; }
            foreach (var child in t.children) if (Collect(child, includeInactive, into, first) && first) return true;
            return false;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(results);
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour m && !destroyed && m.awoken && go.activeInHierarchy)
                {
                    if (value && !m.enableCalled) Lifecycle.Enable(m);
                    else if (!value && m.enableCalled) Lifecycle.Disable(m);
                }
            }
        }
        public bool isActiveAndEnabled => !destroyed && isEnabled && go.activeInHierarchy && (!(this is MonoBehaviour m) || m.enableCalled);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enableCalled, started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // The instance is only constructed here, whereas Unity also sends Awake and OnEnable
            // to a ScriptableObject made by CreateInstance.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        internal Transform() { }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (!ReferenceEquals(t.parentT, null)) t = t.parentT; return t; } }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 position
        {
            get => ReferenceEquals(parentT, null) ? localPos : parentT.TransformPoint(localPos);
            set => localPos = ReferenceEquals(parentT, null) ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => ReferenceEquals(parentT, null) ? localRot : parentT.rotation * localRot;
            set => localRot = (ReferenceEquals(parentT, null) ? value : Quaternion.Inverse(parentT.rotation) * value).normalized;
        }
        public Vector3 lossyScale => ReferenceEquals(parentT, null) ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = localPos + localRot * Vector3.Scale(localScl, position);
            return ReferenceEquals(parentT, null) ? p : parentT.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = ReferenceEquals(parentT, null) ? position : parentT.InverseTransformPoint(position);
            p = Quaternion.Inverse(localRot) * (p - localPos);
            return new Vector3(Div(p.x, localScl.x), Div(p.y, localScl.y), Div(p.z, localScl.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            for (var t = parent; !ReferenceEquals(t, null); t = t.parentT)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("Cannot parent a transform under itself or its children");
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = go.activeInHierarchy; int scene = root.go.sceneHandle;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            go.sceneHandle = ReferenceEquals(parent, null) ? scene : parent.root.go.sceneHandle;
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = ReferenceEquals(parent, null) ? Vector3.one : parent.lossyScale;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = go.activeInHierarchy;
            if (was != now) { if (now) Lifecycle.Activate(go); else Lifecycle.Deactivate(go); }
        }
    }

    /// <summary>Message dispatch, activation and destruction shared by the engine types.</summary>
    static class Lifecycle
    {
        internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static bool sorted = true;

        static MethodInfo Find(Type type, Msg msg)
        {
            if (!messages.TryGetValue(type, out var found))
            {
                var names = Enum.GetNames(typeof(Msg)); found = new MethodInfo[names.Length];
                for (int i = 0; i < names.Length; i++)
                    for (var t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                        found[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[type] = found;
            }
            return found[(int)msg];
        }
        internal static void Send(MonoBehaviour m, Msg msg)
        {
            var method = Find(m.GetType(), msg);
            if (method == null) return;
            // The result of Invoke is dropped, so a Start written as an IEnumerator iterator never
            // runs its body in this stub. Unity starts such a Start as a coroutine.
            try { method.Invoke(m, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        internal static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out var o))
                orders[type] = o = type.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
            return o;
        }
        internal static List<MonoBehaviour> Sorted()
        {
            if (!sorted)
            {
                var list = behaviours.OrderBy(b => Order(b.GetType())).ThenBy(b => b.id).ToList();
                behaviours.Clear(); behaviours.AddRange(list); sorted = true;
            }
            return behaviours;
        }

        internal static Component Create(Type type, GameObject go)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = go; go.components.Add(c);
            if (c is MonoBehaviour m) { behaviours.Add(m); sorted = false; }
            return c;
        }
        internal static void Wake(MonoBehaviour m)
        {
            if (!m.awoken) { m.awoken = true; Send(m, Msg.Awake); }
            if (m.isEnabled && !m.enableCalled && !m.destroyed && m.go.activeInHierarchy) Enable(m);
        }
        internal static void Enable(MonoBehaviour m) { m.enableCalled = true; Send(m, Msg.OnEnable); }
        internal static void Disable(MonoBehaviour m) { m.enableCalled = false; Send(m, Msg.OnDisable); }

        /// <summary>Runs when <paramref name="go"/> has just become active in the hierarchy.</summary>
        internal static void Activate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour m && !m.destroyed) Wake(m);
            }
            foreach (var child in go.transform.children.ToArray())
                if (go.activeInHierarchy && child.go.activeSelf && !child.destroyed) Activate(child.go);
        }
        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour m && m.enableCalled && !m.destroyed) Disable(m);
            foreach (var child in go.transform.children.ToArray()) if (child.go.activeSelf) Deactivate(child.go);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            // Objects that are neither GameObjects nor Components, such as ScriptableObjects, are
            // only flagged destroyed below, whereas Unity sends a destroyed ScriptableObject
            // OnDestroy.
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go);
                Kill(go);
                go.transform.parentT?.children.Remove(go.transform);
                go.transform.parentT = null;
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour m)
                {
                    if (m.enableCalled) Disable(m);
                    if (m.awoken) Send(m, Msg.OnDestroy);
                    behaviours.Remove(m);
                }
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }
        static void Kill(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour m && m.awoken && !m.destroyed) Send(m, Msg.OnDestroy);
            foreach (var child in go.transform.children.ToArray()) Kill(child.go);
            foreach (var c in go.components) { c.destroyed = true; if (c is MonoBehaviour m) behaviours.Remove(m); }
            go.destroyed = true;
            GameObject.all.Remove(go);
        }
    }

    /// <summary>Instantiate: deep copy of a hierarchy with references into it remapped to the copies.</summary>
    static class Cloner
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
        static readonly Assembly engine = typeof(Object).Assembly, core = typeof(object).Assembly;
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly HashSet<Type> internals = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                // A non-scene object is copied here with every field, private and non-serialized
                // ones included, deep-copied. Unity's Instantiate copies only its serialized
                // fields.
                var copy = (Object)memberwise.Invoke(original, null);
                copy.id = Object.NewId();
                var map = new Dictionary<object, object>(new RefEq());
                CopyFields(original, copy, original.GetType(), true, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var src = original as GameObject ?? ((Component)original).gameObject;
            var objects = new Dictionary<object, object>(new RefEq());
            var root = Build(src, objects);
            foreach (var pair in objects.ToArray())
                if (pair.Key is Component from && !(from is Transform))
                {
                    bool native = from.GetType().Assembly == engine;
                    CopyFields(from, pair.Value, from.GetType(), native, objects);
                    if (from is Behaviour b) ((Behaviour)pair.Value).isEnabled = b.isEnabled;
                }
            root.name = src.name + "(Clone)";
            var t = root.transform;
            if (!ReferenceEquals(parent, null)) t.SetParent(parent, false);
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (worldStays || ReferenceEquals(parent, null)) { t.position = src.transform.position; t.rotation = src.transform.rotation; }
            else { t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; }
            t.localScale = src.transform.localScale;
            root.SetActive(src.activeSelf);
            return original is GameObject ? root : (Object)objects[original];
        }

        static GameObject Build(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name);
            go.SetActiveRaw(false); go.layer = src.layer;
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.components.ToArray())
                if (!(c is Transform) && !c.destroyed) map[c] = Lifecycle.Create(c.GetType(), go);
            foreach (var child in src.transform.children.ToArray())
            {
                var copy = Build(child.go, map);
                copy.transform.SetParent(go.transform, false);
                copy.transform.localPosition = child.localPosition; copy.transform.localRotation = child.localRotation; copy.transform.localScale = child.localScale;
                copy.SetActiveRaw(child.go.activeSelf);
            }
            return go;
        }

        /// <summary>Native state copies every field; script state copies public and [SerializeField] fields.</summary>
        static void CopyFields(object from, object to, Type type, bool all, Dictionary<object, object> map)
        {
            for (var t = type; t != null && t != typeof(object) && !internals.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!all && (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || !Serializable(f.FieldType))) continue;
                    f.SetValue(to, Copy(f.GetValue(from), all, map));
                }
        }
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Nested containers such as int[][] or List<List<int>> pass this check, though Unity
            // does not serialize them.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == core || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.Assembly == engine && t.IsValueType || t.IsSerializable;
        }
        static object Copy(object value, bool all, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate || t.IsPointer) return value;
            if (map.TryGetValue(value, out var seen)) return seen;
            if (value is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                var n = Array.CreateInstance(t.GetElementType(), a.Length); map[value] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), all, map), i);
                return n;
            }
            if (t.IsGenericType && t.Assembly == core && value is System.Collections.IEnumerable items && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var add = t.GetMethod("Add", t.GetGenericArguments());
                if (add == null) return value;
                var n = Activator.CreateInstance(t); map[value] = n;
                if (n is System.Collections.IDictionary d) foreach (System.Collections.DictionaryEntry e in (System.Collections.IDictionary)value) d[Copy(e.Key, all, map)] = Copy(e.Value, all, map);
                else foreach (var item in items) add.Invoke(n, new[] { Copy(item, all, map) });
                return n;
            }
            if (t.IsValueType)
            {
                if (t.IsPrimitive || t.Assembly == engine && t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => f.FieldType.IsPrimitive)) return value;
                var boxed = memberwise.Invoke(value, null);
                CopyFields(value, boxed, t, true, map);
                return boxed;
            }
            if (t.Assembly == core || !t.IsSerializable) return value;
            // The map makes fields that share one object share one copy, and a null field stays
            // null at the top of Copy. Unity's serializer copies plain serializable classes by
            // value, so shared references become separate copies and a null field comes back as a
            // new instance.
            var copy = memberwise.Invoke(value, null); map[value] = copy;
            CopyFields(value, copy, t, all, map);
            return copy;
        }
    }
}

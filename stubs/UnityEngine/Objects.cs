// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform and the frame loop that
// drives their messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, coroutines, Invoke).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int _lastId;
        int _id = Interlocked.Increment(ref _lastId);
        string _name = "";
        internal bool _destroyed, _destroying;
        public HideFlags hideFlags;

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public int GetInstanceID() => _id;

        static bool Dead(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool deadA = Dead(a), deadB = Dead(b);
            return deadA || deadB ? deadA && deadB : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other == null ? Dead(this) : ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
        public override string ToString() => Dead(this) ? "null" : name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Clone(original, parent, true, position, rotation);

        static T Clone<T>(T original, Transform parent, bool stays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An Object that is neither a GameObject nor a Component is copied with
                // MemberwiseClone, so its reference-type fields are shared with the original.
                // Unity's Instantiate copies such an object through serialization instead.
                var copy = (Object)original.MemberwiseClone();
                copy._id = Interlocked.Increment(ref _lastId);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject root = GameObject.CloneHierarchy(source, parent, stays, position, rotation, out var map);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Destroys now (a destroyed object compares equal to null at once), or after t seconds of the frame loop.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t > 0f) { EngineLoop.DestroyLater(obj, Time.time + t); return; }
            // Unity's Destroy postpones the real destruction until after the current Update loop,
            // so there the object still compares non-null for the rest of the frame. Here Destroy
            // with no delay acts like DestroyImmediate.
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component c) c.DestroyComponent();
            else obj._destroyed = true;
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj, 0f);
        /// <summary>There is a single scene that is never unloaded, so every object already survives loads.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.Live())
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go._components) if (c is T t && !c._destroyed) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag, and CompareTag compares plain strings. In Unity a tag
        /// must be defined in the project, and setting an undefined one throws.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type rect = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t));
            Attach((Transform)Activator.CreateInstance(rect ?? typeof(Transform), true));
            lock (All) All.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        GameObject(bool bare) { }

        internal static List<GameObject> Live() { lock (All) return new List<GameObject>(All); }

        public GameObject gameObject => this;
        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) Lifecycle.Activation(this, !before, true);
        }

        void Attach(Component c) { c._gameObject = this; _components.Add(c); c.Attached(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform;
            // RequireComponent attributes are not read here, so no required component is added.
            // Unity's AddComponent adds the required components as well.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Lifecycle.Wake(mb);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in _components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in _components) if (type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (Component c in _components) if (c is T t) list.Add(t); return list.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform._children.ToArray())
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> result) => GetComponentsInChildren(false, result);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in _components) if (c is T t) result.Add(t);
            foreach (Transform child in transform._children.ToArray()) child.gameObject.GetComponentsInChildren(includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        internal void DestroyHierarchy()
        {
            if (_destroying) return;
            var objects = new List<GameObject>();
            Collect(objects);
            foreach (GameObject go in objects) go._destroying = true;
            foreach (GameObject go in objects)
                foreach (Component c in go._components.ToArray()) if (c is MonoBehaviour mb) Lifecycle.Disable(mb);
            foreach (GameObject go in objects)
                foreach (Component c in go._components.ToArray()) if (c is MonoBehaviour mb) Lifecycle.Destroyed(mb);
            transform.DetachFromParent();
            foreach (GameObject go in objects)
            {
                foreach (Component c in go._components) { c.Detached(); c._destroyed = true; }
                go._destroyed = true;
                lock (All) All.Remove(go);
            }
        }

        internal void Collect(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in transform._children) child.gameObject.Collect(into);
        }

        /// <summary>Copies the hierarchy: same components, fields copied shallowly except references into the copied
        /// hierarchy, which point at their copies. Awake/OnEnable run on the active copies afterwards.</summary>
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool stays, Vector3? position, Quaternion? rotation,
            out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = Shell(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) Lifecycle.CopyFields(from, (Component)pair.Value, map);
            if (parent != null) root.transform.SetParent(parent, stays, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            var made = new List<GameObject>();
            root.Collect(made);
            lock (All) All.AddRange(made);
            foreach (GameObject go in made) foreach (Component c in go._components) c.Attached();
            if (root.activeInHierarchy) Lifecycle.Activation(root, true);
            return root;
        }

        static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = source.name, layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy._activeSelf = source._activeSelf;
            map[source] = copy;
            foreach (Component c in source._components)
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._gameObject = copy;
                copy._components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform._children)
            {
                GameObject childCopy = Shell(child.gameObject, map);
                childCopy.transform._parent = copy.transform;
                copy.transform._children.Add(childCopy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get { return _gameObject?.name ?? base.name; } set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get { return _gameObject.tag; } set { _gameObject.tag = value; } }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        /// <summary>Called when the component joins a live GameObject (also for copies made by Instantiate).</summary>
        internal virtual void Attached() { }
        /// <summary>Called when the component leaves the live world.</summary>
        internal virtual void Detached() { }

        internal void DestroyComponent()
        {
            if (_destroying) return;
            _destroying = true;
            if (this is MonoBehaviour mb) { Lifecycle.Disable(mb); Lifecycle.Destroyed(mb); }
            Detached();
            _destroyed = true;
            _gameObject._components.Remove(this);
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> result) => _gameObject.GetComponentsInChildren(false, result);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && _gameObject != null && !_destroyed && _gameObject.activeInHierarchy && mb._awoken)
                {
                    if (value) Lifecycle.Enable(mb); else Lifecycle.Disable(mb);
                }
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _enableCalled, _started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
        public void StopAllCoroutines() => EngineLoop.StopAll(this);
        public void Invoke(string methodName, float time) => EngineLoop.Schedule(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.Schedule(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.Cancel(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.Cancel(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.Pending(this, methodName);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal float ResumeAt = float.NegativeInfinity;
        internal int ResumeFrame;
        internal bool Done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Max(0, Math.Min(index, _parent._children.Count)), this);
        }
        public void SetAsLastSibling() { if (_parent != null) SetSiblingIndex(_parent._children.Count); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t._children) if (child.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRotation) * (v - localPosition), localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

        static Vector3 Divide(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays) => SetParent(p, worldPositionStays, true);

        internal void SetParent(Transform p, bool worldPositionStays, bool notify)
        {
            if (p == _parent || (p != null && p.IsChildOf(this))) return;
            bool before = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            DetachFromParent();
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = p == null ? scale : Divide(scale, p.lossyScale);
            }
            if (notify && before != gameObject.activeInHierarchy) Lifecycle.Activation(gameObject, !before);
        }

        internal void DetachFromParent()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }
    }

    /// <summary>Calls the engine messages on MonoBehaviours, found by reflection with any visibility.</summary>
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo Find(Type type, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                    found = t.GetMethod(name, Any, null, Type.EmptyTypes, null);
                return Methods[(type, name)] = found;
            }
        }

        /// <summary>Runs the message; an exception is logged, as the engine does, and does not stop the caller.</summary>
        internal static void Call(MonoBehaviour mb, string message)
        {
            MethodInfo m = Find(mb.GetType(), message);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb._awoken && !mb._destroyed) { mb._awoken = true; Call(mb, "Awake"); }
            if (mb._enabled) Enable(mb);
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb._enableCalled || mb._destroyed || mb._gameObject == null || !mb._gameObject.activeInHierarchy) return;
            mb._enableCalled = true;
            Call(mb, "OnEnable");
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb._enableCalled) return;
            mb._enableCalled = false;
            Call(mb, "OnDisable");
        }

        internal static void Destroyed(MonoBehaviour mb)
        {
            if (mb._awoken) Call(mb, "OnDestroy");
        }

        /// <summary>The hierarchy under go became active (true) or inactive (false) in the scene; own: go itself was
        /// set active or inactive, so its components get the message whatever its activeSelf now is.</summary>
        internal static void Activation(GameObject go, bool active, bool own = false)
        {
            if (go._destroyed || !(own || go.activeSelf)) return;
            foreach (Component c in go._components.ToArray())
                if (c is MonoBehaviour mb) { if (active) Wake(mb); else Disable(mb); }
            foreach (Transform child in go.transform._children.ToArray()) Activation(child.gameObject, active);
        }

        static readonly Type[] EngineBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        /// <summary>Copies the instance fields of from into to; references into the copied hierarchy go to their copies,
        /// and a public field's plain-class value (or array or list) is copied as Unity serializes it.</summary>
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to)._enabled = b._enabled;
            to.hideFlags = from.hideFlags;
            if (from is Transform t)
            {
                var tt = (Transform)to;
                tt.localPosition = t.localPosition; tt.localRotation = t.localRotation; tt.localScale = t.localScale;
            }
            for (Type type = from.GetType(); type != null; type = type.BaseType)
            {
                if (Array.IndexOf(EngineBases, type) >= 0) continue;
                foreach (FieldInfo f in type.GetFields(Any))
                {
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (f.IsPublic) value = Serialized(value, map, 0);
                    f.SetValue(to, value);
                }
            }
        }

        static readonly MethodInfo ShallowCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A serialized value for the copy: each copy owns its plain-class objects, arrays and lists (Unity goes
        /// ten levels deep); references into the copied hierarchy go to their copies; engine objects, strings and
        /// System types stay as they are.</summary>
        static object Serialized(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value?.GetType();
            // A null value stays null in the copy. Unity's serializer gives a field of a
            // Serializable class type a new instance in place of null.
            if (type == null || type.IsValueType || value is string || value is Delegate || depth > 10) return value;
            if (value is Array array)
            {
                if (type.GetElementType().IsValueType) return array.Clone();
                var items = (Array)array.Clone();
                for (int i = 0; i < items.Length; i++) items.SetValue(Serialized(items.GetValue(i), map, depth + 1), i);
                return items;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(Serialized(item, map, depth + 1));
                return list;
            }
            // Values of System types, such as a Dictionary or HashSet, stay shared between
            // original and copy. Unity does not serialize those, so its copy keeps whatever the
            // new instance's constructor gave that field.
            if (type.Namespace != null && type.Namespace.StartsWith("System")) return value;
            // Any other class is deep-copied whether or not it is marked Serializable. Unity
            // deep-copies only Serializable classes and skips fields of other class types.
            object copy = ShallowCopy.Invoke(value, null);
            for (Type t = type; t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Serialized(f.GetValue(copy), map, depth + 1));
            return copy;
        }
    }

    /// <summary>The frame loop. A host calls Tick once per frame: it advances Time, runs due delayed destroys, Start (once)
    /// and Update of active enabled MonoBehaviours, due Invoke calls, coroutines, then LateUpdate.</summary>
    public static class EngineLoop
    {
        sealed class Timer { public MonoBehaviour Owner; public string Method; public float At, Rate; }

        static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly List<Timer> Timers = new List<Timer>();
        static readonly List<(Object Target, float At)> Doomed = new List<(Object, float)>();

        public static void Tick(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            foreach (var d in Doomed.ToArray())
                if (d.At <= Time.time) { Doomed.Remove(d); Object.Destroy(d.Target); }
            List<MonoBehaviour> live = Running();
            foreach (MonoBehaviour mb in live)
                if (!mb._started && Active(mb)) { mb._started = true; Lifecycle.Call(mb, "Start"); }
            // No FixedUpdate pass runs in a Tick. Unity calls FixedUpdate on fixedDeltaTime steps
            // before Update.
            foreach (MonoBehaviour mb in live) if (mb._started && Active(mb)) Lifecycle.Call(mb, "Update");
            foreach (Timer timer in Timers.ToArray())
            {
                if (timer.At > Time.time || !Timers.Contains(timer)) continue;
                if (timer.Owner == null) { Timers.Remove(timer); continue; }
                if (timer.Rate < 0f) Timers.Remove(timer); else timer.At += Math.Max(timer.Rate, 1e-4f);
                if (Active(timer.Owner))
                {
                    MethodInfo m = Lifecycle.Find(timer.Owner.GetType(), timer.Method);
                    if (m == null) Debug.LogError("Trying to Invoke method: " + timer.Owner.GetType().Name + "." + timer.Method + " couldn't be called.");
                    else
                    {
                        try { m.Invoke(timer.Owner, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
                }
            }
            foreach (Coroutine routine in Routines.ToArray()) if (!routine.Done && routine.ResumeAt <= Time.time && routine.ResumeFrame <= Time.frameCount) Step(routine);
            Routines.RemoveAll(r => r.Done);
            foreach (MonoBehaviour mb in live) if (mb._started && Active(mb)) Lifecycle.Call(mb, "LateUpdate");
        }

        static bool Active(MonoBehaviour mb) => mb != null && mb._enabled && mb._gameObject != null && mb._gameObject.activeInHierarchy;

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.Live())
                foreach (Component c in go._components) if (c is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        internal static void DestroyLater(Object target, float at) => Doomed.Add((target, at));

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner._gameObject == null || !owner._gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { Owner = owner };
            c.Frames.Push(routine);
            Routines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            while (!c.Done)
            {
                if (c.Owner == null || !c.Owner._gameObject.activeInHierarchy) { c.Done = true; return; }
                if (c.Frames.Count == 0) { c.Done = true; return; }
                IEnumerator top = c.Frames.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Done = true; return; }
                if (!more) { c.Frames.Pop(); continue; }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { c.Frames.Push(nested); continue; }
                // Only IEnumerator and WaitForSeconds are understood. Any other yielded value, a
                // Coroutine from StartCoroutine included, just waits one frame. Unity resumes
                // after a yielded Coroutine only once that coroutine has finished.
                c.ResumeAt = yielded is WaitForSeconds wait ? Time.time + wait.Seconds : float.NegativeInfinity;
                c.ResumeFrame = Time.frameCount + 1;
                return;
            }
        }

        internal static void StopAll(MonoBehaviour owner) { foreach (Coroutine c in Routines) if (c.Owner == owner) c.Done = true; }

        internal static void Schedule(MonoBehaviour owner, string method, float delay, float rate) =>
            Timers.Add(new Timer { Owner = owner, Method = method, At = Time.time + delay, Rate = rate });
        internal static void Cancel(MonoBehaviour owner, string method) =>
            Timers.RemoveAll(t => ReferenceEquals(t.Owner, owner) && (method == null || t.Method == method));
        internal static bool Pending(MonoBehaviour owner, string method) =>
            Timers.Exists(t => ReferenceEquals(t.Owner, owner) && t.Method == method);
    }
}

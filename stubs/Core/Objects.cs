// Stand-in for the engine (Unity core objects): Object, GameObject, Component, Transform, MonoBehaviour and ScriptableObject.
// The lifecycle messages (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy) are run by PlayerLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool _destroyed;
        public virtual string name { get; set; }
        /// <summary>
        /// Gives the object's runtime hash code, which is not guaranteed unique in this stub,
        /// whereas Unity's instance IDs are unique among loaded objects.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public static implicit operator bool(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && !this;
        public override int GetHashCode() => GetInstanceID();
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object o) { if (o) PlayerLoop.Doomed.Add(o); }
        /// <summary>
        /// The delay t is ignored in this stub, so the object is queued for destruction at once,
        /// unlike Unity, which destroys it only after t seconds.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        internal virtual void DestroyNow() => _destroyed = true;
        /// <summary>
        /// The sort mode is ignored, and only components on active GameObjects are searched, so
        /// asking for GameObject or ScriptableObject types finds nothing, unlike Unity, which
        /// returns those objects and sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g._components).OfType<T>().Where(c => c).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        { var c = (T)Clone(original, null, false); var t = (c as GameObject)?.transform ?? (c as Component)?.transform; t?.SetPositionAndRotation(position, rotation); return c; }

        // Copies a GameObject's whole hierarchy (or a ScriptableObject) field by field; references into the copied
        // hierarchy are pointed at their copies, as the engine does.
        static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (original is not GameObject && original is not Component) return CopyFields(original);
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(source, map);
            foreach (var pair in map.ToList()) if (pair.Key is Component c) Remap(c, (Component)pair.Value, map);
            var t = copy.transform;
            if (parent) t.SetParent(parent, worldStays); else t.SetParent(null, false);
            copy._scene = parent ? parent.gameObject._scene : SceneManager.Loading ?? SceneManager.GetActiveScene();
            copy.SetActive(source._activeSelf, true);
            return original is GameObject ? copy : (Object)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name + (source.transform.parent ? "" : "(Clone)"), false) { layer = source.layer, _activeSelf = false };
            map[source] = go;
            foreach (var c in source._components)
            {
                Component copy = c is Transform ? go.transform : (Component)MemberwiseCopy(c);
                if (c is RectTransform rt && copy is not RectTransform) { copy = go.ReplaceTransform(true); }
                if (c is Transform st) { var ct = (Transform)copy; ct._localPosition = st._localPosition; ct._localRotation = st._localRotation; ct._localScale = st._localScale; if (st is RectTransform sr && ct is RectTransform cr) { cr.sizeDelta = sr.sizeDelta; cr.anchoredPosition = sr.anchoredPosition; } }
                else { copy._gameObject = go; copy._awoken = copy._started = false; copy.OnCloned(c); go._components.Add(copy); }
                map[c] = copy;
            }
            foreach (var child in source.transform._children.ToList())
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
                childCopy._activeSelf = child.gameObject._activeSelf;
            }
            return go;
        }

        internal virtual void OnCloned(Component source) { }

        static object MemberwiseCopy(object o) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);

        static Object CopyFields(Object original)
        {
            var copy = (Object)MemberwiseCopy(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static void Remap(Component source, Component copy, Dictionary<object, object> map)
        {
            for (var type = copy.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(copy);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(copy, mapped);
                    else if (value is Array array)
                    {
                        var arr = (Array)array.Clone(); bool changed = false;
                        for (int i = 0; i < arr.Length; i++) if (arr.GetValue(i) is Object e && map.TryGetValue(e, out var m)) { arr.SetValue(m, i); changed = true; }
                        if (changed) f.SetValue(copy, arr);
                    }
                }
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> _components = new();
        internal bool _activeSelf = true;
        internal Scene _scene;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            _scene = SceneManager.Loading ?? SceneManager.GetActiveScene();
            All.Add(this);
            _components.Add(new Transform { _gameObject = this });
        }

        internal Transform ReplaceTransform(bool rect)
        {
            var old = (Transform)_components[0];
            var t = rect ? new RectTransform() : new Transform();
            t._gameObject = this; t._localPosition = old._localPosition; t._localRotation = old._localRotation; t._localScale = old._localScale;
            t._parent = old._parent; if (old._parent) old._parent._children[old._parent._children.IndexOf(old)] = t;
            t._children.AddRange(old._children); foreach (var c in t._children) c._parent = t;
            _components[0] = t; old._destroyed = true;
            return t;
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject._scene;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => SetActive(value, false);
        internal void SetActive(bool value, bool force)
        {
            if (_activeSelf == value && !force) return;
            bool was = !force && activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (now && !was) PlayerLoop.Activate(this);
            else if (was && !now) PlayerLoop.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) return ReplaceTransform(true);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            if (activeInHierarchy) PlayerLoop.Wake(c);
            return c;
        }
        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
        /// <summary>
        /// Matches only the plain name of an object, so a path with slashes finds nothing, unlike
        /// Unity, which follows such a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform._children.ToList()) child.gameObject.DestroyNow();
            if (activeInHierarchy) PlayerLoop.Deactivate(this);
            foreach (var c in _components.ToList()) { if (c is MonoBehaviour m && c._awoken) PlayerLoop.Send(m, "OnDestroy"); c._destroyed = true; }
            transform.SetParent(null, false);
            _destroyed = true;
            All.Remove(this);
        }
    }

    public partial class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken, _started;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public T GetComponent<T>() { foreach (var c in _gameObject._components) if (c is T t && c) return t; return default; }
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t) { if (!includeInactive && !t.gameObject.activeInHierarchy) return; foreach (var c in t.gameObject._components) if (c is T x && c) found.Add(x); foreach (var ch in t._children) Walk(ch); }
            Walk(transform);
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public bool CompareTag(string t) => _gameObject.tag == t;
        internal override void DestroyNow()
        {
            if (_destroyed || this is Transform) return;
            if (this is Behaviour b && b.isActiveAndEnabled) PlayerLoop.Send(b, "OnDisable");
            if (_awoken) PlayerLoop.Send(this, "OnDestroy");
            _destroyed = true;
            _gameObject._components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled; _enabled = value;
                if (!_gameObject || !_gameObject.activeInHierarchy) return;
                if (!was && isActiveAndEnabled) { if (!_awoken) PlayerLoop.Wake(this); else PlayerLoop.Send(this, "OnEnable"); }
                else if (was && !isActiveAndEnabled) PlayerLoop.Send(this, "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _awoken && _gameObject && _gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { var c = new Coroutine(this, routine); PlayerLoop.Coroutines.Add(c); c.Step(); return c; }
    }

    // Runs a coroutine once per frame after Update; yield null waits a frame.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        readonly Stack<IEnumerator> _stack = new();
        internal bool Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; _stack.Push(routine); }
        internal void Step()
        {
            if (Done) return;
            if (!Owner || !Owner.gameObject.activeInHierarchy) { Done = true; return; }
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                // Only a nested IEnumerator is waited on; any other yielded value, including a
                // Coroutine or WaitForSeconds, waits one frame here, unlike Unity, which waits
                // until that coroutine ends or that time passes.
                if (top.Current is IEnumerator inner) { _stack.Push(inner); continue; }
                return;
            }
            Done = true;
        }
    }
    public class YieldInstruction { }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { var o = (T)Activator.CreateInstance(typeof(T), true); o.name = typeof(T).Name; PlayerLoop.Send(o, "Awake"); PlayerLoop.Send(o, "OnEnable"); return o; }
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); o.name = type.Name; PlayerLoop.Send(o, "Awake"); PlayerLoop.Send(o, "OnEnable"); return o; }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        internal Transform _parent;
        internal readonly List<Transform> _children = new();

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        /// <summary>
        /// Looks only at direct children by exact name, unlike Unity, which also takes a
        /// slash-separated path down through the children.
        /// </summary>
        public Transform Find(string n) { foreach (var c in _children) if (c.name == n) return c; return null; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(_parent, p)) return;
            bool wasActive = _gameObject.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ls = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; var ps = p ? p.lossyScale : Vector3.one; _localScale = new(ls.x / ps.x, ls.y / ps.y, ls.z / ps.z); }
            bool active = _gameObject.activeInHierarchy;
            if (active && !wasActive) PlayerLoop.Activate(_gameObject); else if (wasActive && !active) PlayerLoop.Deactivate(_gameObject);
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { _localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) { var s = lossyScale; var l = Quaternion.Inverse(rotation) * (p - position); return new(l.x / s.x, l.y / s.y, l.z / s.z); }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Transform target) => LookAt(target.position);
    }

    // Layout rectangle of uGUI; the stand-in keeps its values and has no layout pass.
    public partial class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public enum Axis { Horizontal, Vertical }
        /// <summary>Sets the size along one axis; without a layout pass the size is the sizeDelta.</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) { var d = sizeDelta; d[(int)axis] = size; sizeDelta = d; }
    }
}

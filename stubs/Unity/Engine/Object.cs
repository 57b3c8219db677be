// Stand-in for Unity's UnityEngine object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, coroutines). No renderer: objects hold their values and the frame loop in
// Frames.cs runs the lifecycle messages as the engine would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj is null || obj.destroyed) return; Frames.QueueDestroy(obj, Time.time + t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored and the object is always destroyed at once.
        /// Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj is null || obj.destroyed) return; obj.DestroyNow(); }
        /// <summary>
        /// Keeping an object alive across scene loads is not modelled here: the body is empty.
        /// Unity's DontDestroyOnLoad moves the object to a scene that survives loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, null, null, instantiateInWorldSpace);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation, true);
        public static Object Instantiate(Object original) => Clone(original, null, null, null, true);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>();
            GameObject clone = CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.ToList()) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            if (parent != null) clone.transform.SetParent(parent, worldSpace && position == null);
            if (position != null) clone.transform.position = position.Value;
            if (rotation != null) clone.transform.rotation = rotation.Value;
            clone.Awaken();
            return original is Component comp ? (Object)map[comp] : clone;
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var clone = new GameObject(source.name, true) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            clone.SetActiveRaw(source.activeSelf);
            map[source] = clone;
            Transform st = source.transform;
            if (st is RectTransform rect) ((RectTransform)clone.AddComponentRaw(typeof(RectTransform))).CopyRect(rect);
            Transform ct = clone.transform;
            map[st] = ct;
            ct.CopyLocal(st);
            foreach (var component in source.Components)
            {
                if (component is Transform) continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (Transform child in st.Children.ToList())
            {
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParentRaw(ct);
            }
            return clone;
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly || !f.DeclaringType.Assembly.FullName.StartsWith("UnityEngine,")));
            return FieldCache[type] = list.ToArray();
        }

        /// <summary>Copies a component's fields as Unity serializes them: references into the copied
        /// hierarchy point at the copies, lists are new lists, other values are shared.</summary>
        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var field in FieldsOf(from.GetType()))
            {
                if (field.DeclaringType == typeof(Component) && (field.Name == "_gameObject")) continue;
                if (field.DeclaringType == typeof(Behaviour) && field.Name == "_started") continue;
                if (field.DeclaringType == typeof(MonoBehaviour)) continue;
                object value = field.GetValue(from);
                if (value != null && map.TryGetValue(value, out var mapped)) value = mapped;
                else if (value is IList list && value.GetType().IsGenericType && !(value is Array))
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(item != null && map.TryGetValue(item, out var m) ? m : item);
                    value = copy;
                }
                else if (value != null && !(value is Object) && !(value is string) && value.GetType().IsClass && value.GetType().IsSerializable && !(value is Delegate) && !(value is Array))
                {
                    var copy = Activator.CreateInstance(value.GetType(), true);
                    map[value] = copy;
                    CopyFields(value, copy, map);
                    value = copy;
                }
                else if (value is Array array && !field.FieldType.IsPrimitive)
                {
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) { var item = copy.GetValue(i); if (item != null && map.TryGetValue(item, out var m)) copy.SetValue(m, i); }
                    value = copy;
                }
                field.SetValue(to, value);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { Awaken(); }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var type in components) AddComponentRaw(type);
            Awaken();
        }
        internal GameObject(string name, bool raw)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        internal void Attach(Component c) { c.SetOwner(this); if (c is Transform t && t != transform) { Components.Remove(transform); transform = t; Components.Insert(0, t); } else Components.Add(c); }
        internal void SetActiveRaw(bool value) => _active = value;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            bool now = activeInHierarchy;
            if (!was && now) Awaken();
            else if (was && !now) foreach (var b in Descendants().SelectMany(g => g.Components).OfType<Behaviour>().ToList()) b.SendDisable();
        }

        internal IEnumerable<GameObject> Descendants()
        {
            yield return this;
            foreach (var child in transform.Children.ToList()) foreach (var g in child.gameObject.Descendants()) yield return g;
        }

        /// <summary>Runs Awake and OnEnable on every component of an active hierarchy that has not had them.</summary>
        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            foreach (var g in Descendants().ToList())
            {
                if (!g.activeInHierarchy) continue;
                foreach (var c in g.Components.ToList()) c.SendAwake();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = AddComponentRaw(type);
            if (activeInHierarchy) c.SendAwake();
            return c;
        }
        internal Component AddComponentRaw(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var old = transform;
                var rt = new RectTransform();
                rt.TakeOver(old);
                Attach(rt);
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault(c => !(c is Object o) || !o.destroyed);
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Descendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components).Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            // Every parent is searched whether it is active or not. Unity's GetComponentInParent()
            // skips inactive GameObjects unless includeInactive is passed.
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        /// <summary>
        /// This is a plain string comparison, so any tag value is accepted. Unity reports an error
        /// when the tag is not defined in the project.
        /// </summary>
        public bool CompareTag(string value) => tag == value;

        /// <summary>
        /// Only the object's own name is matched. Unity's GameObject.Find also accepts a
        /// '/'-separated path and walks the hierarchy along it.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // The stub adds no mesh, and Cube, Cylinder, Plane and Quad all get a BoxCollider.
                // Unity gives a Cylinder a CapsuleCollider and a Plane or Quad a MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in Components.ToList()) c.DestroyNow();
            transform.SetParentRaw(null);
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        internal void SetOwner(GameObject owner) => _gameObject = owner;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public bool CompareTag(string value) => _gameObject.CompareTag(value);

        private bool _awoken;
        internal bool Awoken => _awoken;
        internal virtual void SendAwake()
        {
            if (_awoken || destroyed) return;
            _awoken = true;
            Messages.Send(this, "Awake");
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b && _awoken) b.SendDisable();
            if (_awoken) Messages.Send(this, "OnDestroy");
            destroyed = true;
            _gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true, _enabledSent;
        internal bool _started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value && gameObject != null && gameObject.activeInHierarchy) SendEnable();
                else if (!value) SendDisable();
            }
        }
        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;
        internal override void SendAwake()
        {
            base.SendAwake();
            if (_enabled && !destroyed && gameObject.activeInHierarchy) SendEnable();
        }
        internal void SendEnable() { if (_enabledSent || destroyed) return; _enabledSent = true; Messages.Send(this, "OnEnable"); }
        internal void SendDisable() { if (!_enabledSent) return; _enabledSent = false; Messages.Send(this, "OnDisable"); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Routines = new List<Coroutine>();
        public bool didAwake => Awoken;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts whatever the owner's active state. Unity refuses, with an
            // error, to start a coroutine on an inactive GameObject.
            var c = new Coroutine(this, routine);
            Routines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; Routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Routines.Where(c => c.Routine == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in Routines.ToList()) c.Done = true; Routines.Clear(); }
        /// <summary>
        /// Invoke runs as a coroutine here, so StopCoroutine and StopAllCoroutines also cancel a
        /// pending Invoke. In Unity, an Invoke is cancelled only by CancelInvoke.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));
        private IEnumerator InvokeLater(string methodName, float time) { yield return new WaitForSeconds(time); Messages.Send(this, methodName); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public class CustomYieldInstruction : IEnumerator { public virtual bool keepWaiting => false; public object Current => null; public bool MoveNext() => keepWaiting; public void Reset() { } }

    /// <summary>A running coroutine: advanced once a frame after Update; WaitForSeconds holds it by game time.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner; internal readonly IEnumerator Routine; internal bool Done; private float _resumeAt; private Coroutine _waitFor; private IEnumerator _nested;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
        internal void Step()
        {
            if (Done) return;
            if (Time.time < _resumeAt) return;
            if (_waitFor != null && !_waitFor.Done) return;
            if (_nested != null) { if (_nested.MoveNext()) return; _nested = null; }
            if (!Routine.MoveNext()) { Done = true; Owner.Routines.Remove(this); return; }
            switch (Routine.Current)
            {
                case WaitForSeconds w: _resumeAt = Time.time + w.Seconds - 1e-4f; break;
                case Coroutine c: _waitFor = c; break;
                case IEnumerator e: _nested = e; break;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    /// <summary>Finds and calls a lifecycle message (Awake, Update, ...) declared on a component's class or a base class.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return Cache[(type, name)] = m;
        }
        internal static void SendTo(object target, string name)
        {
            for (var t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }
        internal static void Send(Component target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                var result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only Awake is sent. Unity also sends OnEnable to a newly created ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); Messages.SendTo(o, "Awake"); return o; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Unity's scene manager; the plug-in names the namespace and calls none of it.</summary>
    public static class SceneManager { }
}

// Stand-in for UnityEngine's core module (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform, coroutines, Resources): a small working engine core for the plug-in's tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only None and HideAndDontSave of Unity's hide flags are declared here.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public class Object
    {
        // Every object not yet destroyed, in creation order (keyed by instance id).
        internal static readonly SortedDictionary<int, Object> All = new SortedDictionary<int, Object>();
        private static int _nextId;
        internal int Id;
        internal bool Destroyed;
        private string _name = "";

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            Id = ++_nextId;
            Destroyed = false;
            All.Add(Id, this);
        }

        public string name
        {
            get => this is Component c && c._gameObject is not null ? c._gameObject.name : _name;
            set
            {
                if (this is Component c && c._gameObject is not null)
                {
                    c._gameObject.name = value;
                }
                else
                {
                    _name = value;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => Id;

        public override int GetHashCode() => Id;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null || o.Destroyed);

        // Deferred: the object goes at the end of the current frame (or the next Host.Frame), or t seconds later.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is not null && !obj.Destroyed)
            {
                Engine.Pending.Add((obj, Time.T + t));
            }
        }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?._gameObject;
            if (go is null || go.Destroyed || go.Root._asset)
            {
                return;
            }
            if (go.transform._parent is not null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go._scene = SceneManager.DontDestroyScene();
        }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            Engine.Clone(original, parent, false, default, default);

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            return found.Length > 0 ? found[0] : null;
        }

        // Live scene objects only (no assets); active ones unless includeInactive.
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var result = new List<T>();
            foreach (Object o in All.Values)
            {
                if (o is not T t)
                {
                    continue;
                }
                GameObject go = o as GameObject ?? (o as Component)?._gameObject;
                if (go is not null && (go.Root._asset || (!includeInactive && !go.activeInHierarchy)))
                {
                    continue;
                }
                result.Add(t);
            }
            return result.ToArray();
        }

        internal virtual Object Copy()
        {
            // This is a shallow copy, so array, list and other reference fields stay shared with
            // the original, whereas Unity's Instantiate copies serialized fields through
            // serialization.
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        internal bool _running; // OnEnable sent, OnDisable not yet

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    Engine.EnabledChanged(this);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject is not null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Done = true;
            }
        }

        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal int ResumeFrame;
        internal double ResumeAt;
        internal Coroutine WaitingFor;
        internal bool Done;
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _asset;
        internal Scene _scene;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            _scene = SceneManager.Active;
            _transform = new Transform { _gameObject = this };
            _components.Add(_transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and CompareTag is a plain string test, whereas Unity throws when
        /// an undefined tag is assigned and logs an error when one is compared.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform._parent is null || _transform._parent._gameObject.activeInHierarchy);
        public Scene scene => Root._scene;

        internal GameObject Root
        {
            get
            {
                Transform t = _transform;
                while (t._parent is not null)
                {
                    t = t._parent;
                }
                return t._gameObject;
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            bool before = Engine.Live(this);
            _activeSelf = value;
            Engine.ActiveChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return _transform;
            }
            if (componentType == typeof(RectTransform))
            {
                return Engine.MakeRect(this);
            }
            // Every UIBehaviour and every Canvas get a RectTransform here, including types such as
            // the EventSystem that keep a plain Transform in Unity; RequireComponent attributes
            // are not read, while Unity adds the required components first.
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(componentType) || componentType == typeof(Canvas))
            {
                Engine.MakeRect(this);
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component._gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
            }
            if (Engine.Live(this))
            {
                Engine.Wake(component);
            }
            return component;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f)
                : type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f)
                : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component c in _components)
            {
                if (c is T t)
                {
                    result.Add(t);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go._components)
            {
                if (c is T t)
                {
                    result.Add(t);
                }
            }
            foreach (Transform child in go._transform._children)
            {
                Collect(child._gameObject, includeInactive, result);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t is not null; t = t._parent)
            {
                if (includeInactive || t._gameObject.activeInHierarchy)
                {
                    T found = t._gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _gameObject.Root._transform;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return _parent is null ? p : _parent.TransformPoint(p);
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = _parent is null ? point : _parent.InverseTransformPoint(point);
            return Vector3.Divide(Quaternion.Inverse(_localRotation) * (p - _localPosition), _localScale);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent))
            {
                return;
            }
            if (parent is not null && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent: a transform cannot become a child of itself or of its own children.");
                return;
            }
            bool before = Engine.Live(_gameObject);
            GameObject oldRoot = _gameObject.Root;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            if (parent is null)
            {
                _gameObject._scene = oldRoot._scene;
                _gameObject._asset = oldRoot._asset;
            }
            else
            {
                parent._children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                _localScale = parent is null ? worldScale : Vector3.Divide(worldScale, parent.lossyScale);
            }
            Engine.ActiveChanged(_gameObject, before);
        }

        // "a/b/c" walks direct children by name, inactive ones included.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next is null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t._parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Each value is stored on its own, so setting offsetMin or offsetMax leaves sizeDelta and
        /// anchoredPosition as they were; Unity derives the offsets from anchoredPosition,
        /// sizeDelta, pivot and the anchors and keeps them all in step.
        /// </summary>
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public static class Resources
    {
        // Everything not destroyed: assets, inactive and DontDestroyOnLoad objects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.All.Values)
            {
                if (o is T t)
                {
                    result.Add(t);
                }
            }
            return result.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var result = new List<Object>();
            foreach (Object o in Object.All.Values)
            {
                if (type.IsInstanceOfType(o))
                {
                    result.Add(o);
                }
            }
            return result.ToArray();
        }
    }

    // The engine loop behind Host: messages, activation, coroutines, destruction, cloning.
    internal static class Engine
    {
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<(Object Target, double At)> Pending = new List<(Object, double)>();

        internal static bool Live(GameObject go) => !go.Destroyed && go.activeInHierarchy && !go.Root._asset;

        private static MethodInfo FindMessage(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            int arity = name == "OnTriggerStay" ? 1 : 0;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Declared))
                {
                    if (m.Name == name && m.GetParameters().Length == arity && !m.IsGenericMethodDefinition)
                    {
                        found = m;
                        break;
                    }
                }
            }
            Messages[(type, name)] = found;
            return found;
        }

        internal static void Send(Component c, string message, object argument = null)
        {
            if (c is not MonoBehaviour || c.Destroyed)
            {
                return;
            }
            MethodInfo method = FindMessage(c.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                // The return value is dropped, so a Start written to return IEnumerator is not run
                // as a coroutine as Unity would run it; exceptions from the message go to the
                // error stream rather than through Unity's log.
                method.Invoke(c, BindingFlags.DoNotWrapExceptions, null, argument == null ? null : new[] { argument }, null);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        internal static void LogException(Exception e) => Console.Error.WriteLine("[Error  : Unity Log] " + e);

        // Awake once, then OnEnable if enabled and in the world.
        internal static void Wake(Component c)
        {
            if (!c._awoken)
            {
                c._awoken = true;
                Send(c, "Awake");
            }
            if (c is Behaviour b && b._enabled && !b._running && !c.Destroyed && Live(c._gameObject))
            {
                b._running = true;
                Send(c, "OnEnable");
            }
        }

        private static void Sleep(Component c)
        {
            if (c is Behaviour b && b._running)
            {
                b._running = false;
                Send(c, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.Destroyed || !b._awoken || !Live(b._gameObject))
            {
                return;
            }
            if (b._enabled)
            {
                Wake(b);
            }
            else
            {
                Sleep(b);
            }
        }

        // The GameObjects under go (itself included) that live or die with it.
        private static List<GameObject> Chain(GameObject go)
        {
            var result = new List<GameObject> { go };
            for (int i = 0; i < result.Count; i++)
            {
                foreach (Transform child in result[i]._transform._children)
                {
                    if (child._gameObject._activeSelf)
                    {
                        result.Add(child._gameObject);
                    }
                }
            }
            return result;
        }

        internal static void ActiveChanged(GameObject go, bool before)
        {
            bool now = Live(go);
            if (now == before)
            {
                return;
            }
            foreach (GameObject node in Chain(go))
            {
                foreach (Component c in node._components.ToArray())
                {
                    if (now)
                    {
                        Wake(c);
                    }
                    else
                    {
                        Sleep(c);
                        if (c is MonoBehaviour mb)
                        {
                            StopCoroutines(mb);
                        }
                    }
                }
            }
        }

        internal static RectTransform MakeRect(GameObject go)
        {
            if (go._transform is RectTransform existing)
            {
                return existing;
            }
            Transform old = go._transform;
            var rect = new RectTransform
            {
                _gameObject = go,
                _parent = old._parent,
                _localPosition = old._localPosition,
                _localRotation = old._localRotation,
                _localScale = old._localScale
            };
            if (old._parent is not null)
            {
                old._parent._children[old._parent._children.IndexOf(old)] = rect;
            }
            foreach (Transform child in old._children)
            {
                child._parent = rect;
                rect._children.Add(child);
            }
            go._components[0] = rect;
            go._transform = rect;
            MarkDestroyed(old);
            return rect;
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.Destroyed)
            {
                return;
            }
            if (o is GameObject go)
            {
                var nodes = new List<GameObject> { go };
                for (int i = 0; i < nodes.Count; i++)
                {
                    foreach (Transform child in nodes[i]._transform._children)
                    {
                        nodes.Add(child._gameObject);
                    }
                }
                foreach (GameObject node in nodes)
                {
                    foreach (Component c in node._components.ToArray())
                    {
                        Sleep(c);
                    }
                }
                foreach (GameObject node in nodes)
                {
                    foreach (Component c in node._components.ToArray())
                    {
                        if (c._awoken)
                        {
                            Send(c, "OnDestroy");
                        }
                    }
                }
                go._transform._parent?._children.Remove(go._transform);
                foreach (GameObject node in nodes)
                {
                    foreach (Component c in node._components)
                    {
                        MarkDestroyed(c);
                    }
                    MarkDestroyed(node);
                }
            }
            else if (o is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                Sleep(c);
                if (c._awoken)
                {
                    Send(c, "OnDestroy");
                }
                c._gameObject?._components.Remove(c);
                MarkDestroyed(c);
            }
            else
            {
                MarkDestroyed(o);
            }
        }

        private static void MarkDestroyed(Object o)
        {
            o.Destroyed = true;
            Object.All.Remove(o.Id);
            if (o is MonoBehaviour mb)
            {
                StopCoroutines(mb);
            }
        }

        internal static void ProcessPending()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = new List<Object>();
                for (int i = Pending.Count - 1; i >= 0; i--)
                {
                    if (Pending[i].At <= Time.T + 1e-6)
                    {
                        due.Insert(0, Pending[i].Target);
                        Pending.RemoveAt(i);
                    }
                }
                if (due.Count == 0)
                {
                    return;
                }
                foreach (Object o in due)
                {
                    DestroyNow(o);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!Live(owner._gameObject))
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine { Owner = owner };
            coroutine.Stack.Push(routine);
            Coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in Coroutines)
            {
                if (ReferenceEquals(c.Owner, owner))
                {
                    c.Done = true;
                }
            }
        }

        // Runs the coroutine until it yields something to wait for.
        private static void Advance(Coroutine c)
        {
            while (!c.Done)
            {
                if (c.Stack.Count == 0)
                {
                    c.Done = true;
                    return;
                }
                IEnumerator top = c.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    c.Done = true;
                    return;
                }
                if (!moved)
                {
                    c.Stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    c.Stack.Push(nested);
                    continue;
                }
                c.WaitingFor = null;
                c.ResumeAt = 0;
                c.ResumeFrame = 0;
                if (yielded is Coroutine other)
                {
                    if (other.Done)
                    {
                        continue;
                    }
                    c.WaitingFor = other;
                }
                else if (yielded is WaitForSeconds wait)
                {
                    c.ResumeAt = Time.T + wait.Seconds;
                }
                else
                {
                    // Null and any other value, WaitForEndOfFrame for instance, resume at the next
                    // frame's coroutine step; Unity resumes WaitForEndOfFrame later in the same
                    // frame and an AsyncOperation only once it completes.
                    c.ResumeFrame = Time.Frames + 1;
                }
                return;
            }
        }

        internal static void StepCoroutines()
        {
            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (c.Done)
                {
                    continue;
                }
                if (c.Owner.Destroyed || !Live(c.Owner._gameObject))
                {
                    c.Done = true;
                    continue;
                }
                bool ready = c.WaitingFor != null ? c.WaitingFor.Done : Time.Frames >= c.ResumeFrame && Time.T >= c.ResumeAt - 1e-5;
                if (ready)
                {
                    Advance(c);
                }
            }
            Coroutines.RemoveAll(c => c.Done);
        }

        private static bool Runs(MonoBehaviour b) => !b.Destroyed && b._running && Live(b._gameObject);

        /// <summary>
        /// Only Start, Update and LateUpdate are sent from this loop, with coroutines stepped
        /// between Update and LateUpdate as in Unity's order.
        /// </summary>
        internal static void Frame()
        {
            Behaviours.RemoveAll(b => b.Destroyed);
            bool started = true;
            while (started)
            {
                started = false;
                foreach (MonoBehaviour b in Behaviours.ToArray())
                {
                    if (!b._started && Runs(b))
                    {
                        b._started = true;
                        started = true;
                        Send(b, "Start");
                    }
                }
            }
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b._started && Runs(b))
                {
                    Send(b, "Update");
                }
            }
            StepCoroutines();
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b._started && Runs(b))
                {
                    Send(b, "LateUpdate");
                }
            }
            Physics.SendTriggerStay();
            ProcessPending();
        }

        internal static T Clone<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original is null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?._gameObject;
            if (source is null)
            {
                Object copy = original.Copy();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneNode(source, map);
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component from)
                {
                    CopyFields(from, (Component)pair.Value, map);
                }
            }
            root.name = source.name + "(Clone)";
            root._scene = SceneManager.Active;
            if (parent is not null)
            {
                root._transform._parent = parent;
                parent._children.Add(root._transform);
            }
            if (place)
            {
                root._transform.position = position;
                root._transform.rotation = rotation;
            }
            if (Live(root))
            {
                foreach (GameObject node in Chain(root))
                {
                    foreach (Component c in node._components.ToArray())
                    {
                        Wake(c);
                    }
                }
            }
            return (T)map[original];
        }

        private static GameObject CloneNode(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { _activeSelf = source._activeSelf, layer = source.layer, tag = source.tag };
            if (source._transform is RectTransform)
            {
                MakeRect(go);
            }
            go._transform._localPosition = source._transform._localPosition;
            go._transform._localRotation = source._transform._localRotation;
            go._transform._localScale = source._transform._localScale;
            map[source] = go;
            map[source._transform] = go._transform;
            foreach (Component c in source._components)
            {
                if (c is Transform)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = go;
                go._components.Add(copy);
                if (copy is Behaviour b)
                {
                    b._enabled = ((Behaviour)c)._enabled;
                }
                if (copy is MonoBehaviour mb)
                {
                    Behaviours.Add(mb);
                }
                map[c] = copy;
            }
            foreach (Transform child in source._transform._children)
            {
                GameObject clone = CloneNode(child._gameObject, map);
                clone._transform._parent = go._transform;
                go._transform._children.Add(clone._transform);
            }
            return go;
        }

        private static bool EngineBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        // Fields declared below the engine bases, public and private; references into the cloned
        // hierarchy point at the clones; arrays and lists are copied.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && !EngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Declared))
                {
                    // Unlike Unity, which copies only serialized fields, every non-delegate field
                    // is copied here, private and NonSerialized ones included; nested objects
                    // other than arrays and List<> keep the very same instance instead of being
                    // copied.
                    if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        field.SetValue(to, Remap(field.GetValue(from), map));
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        if (arrayCopy.GetValue(i) is Object element)
                        {
                            arrayCopy.SetValue(Remap(element, map), i);
                        }
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        listCopy.Add(item is Object element ? Remap(element, map) : item);
                    }
                    return listCopy;
                default:
                    return value;
            }
        }
    }
}

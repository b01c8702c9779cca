// Stand-in for the Unity engine's object model (UnityEngine.dll): objects, game objects,
// components, behaviours, coroutines, scenes and the frame loop. Not the engine: a plain
// .NET replacement with just the members the plug-in calls, so its code runs outside the game.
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
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        internal bool destroyed;
        private string _name = string.Empty;

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }

        // Like the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || PendingDestroy.Contains(obj)) return;
            PendingDestroy.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of the hierarchy, so calling this on a child keeps the whole tree;
            // Unity keeps only root objects and logs a warning for a child.
            if (go != null) go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyHandle;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type)
        {
            return Live.Where(o => type.IsInstanceOfType(o) && !o.destroyed && IsActiveSceneObject(o)).ToArray();
        }

        private static bool IsActiveSceneObject(Object o)
        {
            if (o is Component c) return c.gameObject.activeInHierarchy;
            if (o is GameObject g) return g.activeInHierarchy;
            return false;
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            OnDestroying();
            destroyed = true;
            Live.Remove(this);
        }

        internal virtual void OnDestroying() { }

        internal static void ApplyDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                o.DestroyNow();
            }
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            transform = new Transform();
            Attach(transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Behaviour.HierarchyActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            // RequireComponent attributes of the added type are not read; only this RectTransform
            // rule applies, whereas Unity adds the required components first.
            bool wantsRect = type == typeof(RectTransform) || typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) || type == typeof(Canvas);
            if (wantsRect && !(transform is RectTransform)) UpgradeToRect();
            if (type == typeof(RectTransform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        private void UpgradeToRect()
        {
            Transform old = transform;
            var rect = new RectTransform();
            rect.gameObject = this;
            rect.ReplaceFrom(old);
            components[components.IndexOf(old)] = rect;
            transform = rect;
            old.destroyed = true;
            Live.Remove(old);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void OnDestroying()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b) b.Deactivate(true);
                c.destroyed = true;
                Live.Remove(c);
            }
            transform.Detach();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void OnDestroying()
        {
            if (this is Behaviour b) b.Deactivate(true);
            gameObject?.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        private bool _awake;
        private bool _onEnabled;
        internal bool started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy)
                {
                    if (value) Activate(); else Deactivate(false);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;

        internal void Activate()
        {
            if (!_awake) { _awake = true; Call("Awake"); }
            if (_enabled && !_onEnabled && !destroyed) { _onEnabled = true; Call("OnEnable"); }
        }

        internal void Deactivate(bool destroying)
        {
            if (_onEnabled) { _onEnabled = false; Call("OnDisable"); }
            if (this is MonoBehaviour mb && (destroying || !gameObject.activeInHierarchy)) mb.StopAllCoroutines();
            if (destroying && _awake) Call("OnDestroy");
        }

        internal static void HierarchyActivationChanged(GameObject root, bool nowActive)
        {
            var all = root.GetComponentsInChildren<Behaviour>(true);
            foreach (Behaviour b in all)
            {
                if (nowActive && b.gameObject.activeInHierarchy) b.Activate();
                if (!nowActive) b.Deactivate(false);
            }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal void Call(string method)
        {
            Type type = GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = mi;
            }
            if (mi == null) return;
            // A Start or other method declared as IEnumerator is invoked, but its enumerator is
            // dropped, so its body never runs; Unity runs such a Start as a coroutine.
            try { mi.Invoke(this, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine, this);
            co.Step();
            if (!co.done) coroutines.Add(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in coroutines) co.done = true;
            coroutines.Clear();
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator _routine;
        private readonly MonoBehaviour _owner;
        private object _waitingOn;
        internal bool done;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { _routine = routine; _owner = owner; }

        internal void Step()
        {
            if (done) return;
            // Only AsyncOperation and Coroutine are waited on; any other yielded value,
            // WaitForSeconds included, resumes at the next frame's step, where Unity would wait
            // the given time.
            if (_waitingOn is AsyncOperation op && !op.isDone) return;
            if (_waitingOn is Coroutine inner && !inner.done) return;
            try
            {
                if (_routine.MoveNext()) _waitingOn = _routine.Current;
                else done = true;
            }
            catch (Exception ex)
            {
                done = true;
                Debug.LogException(ex);
            }
            if (done) _owner.coroutines.Remove(this);
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        private Quaternion _localRotation = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value.x, value.y, value.z); }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// worldPositionStays is ignored, and local scale and rotation are kept as they are; when
        /// it is true, Unity changes them to keep the world values.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (was != gameObject.activeInHierarchy) Behaviour.HierarchyActivationChanged(gameObject, !was);
        }

        internal void Detach()
        {
            _parent?.children.Remove(this);
            _parent = null;
        }

        internal void ReplaceFrom(Transform old)
        {
            _parent = old._parent;
            if (_parent != null) _parent.children[_parent.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c._parent = this;
            localScale = old.localScale;
            _localRotation = old._localRotation;
        }

        public int GetSiblingIndex() => _parent == null ? SceneManager.RootIndex(gameObject) : _parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Max(0, Math.Min(index, _parent.children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public static class Debug
    {
        /// <summary>Exceptions raised by behaviours and coroutines, as the engine's console would show them.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void LogWarning(object message) => Console.WriteLine(message);

        public static void LogException(Exception ex)
        {
            Exceptions.Add(ex);
            Console.Error.WriteLine(ex);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>
        /// dt is used as given; Unity caps deltaTime at Time.maximumDeltaTime.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// Applies at once and ignores fullscreen; Unity switches when the current frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Starts locked and hidden; Unity starts with CursorLockMode.None and a visible cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    /// <summary>
    /// The stand-in's frame loop: the host and the tests call RunFrame once for each frame.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Destroys every game object, kept ones included, and starts over in an unnamed scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToArray())
                if (go.transform.parent == null) go.DestroyNow();
            SceneManager.LoadScene(string.Empty);
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            InputSystem.Keyboard.current.EndFrame();
            Debug.Exceptions.Clear();
        }

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            Networking.UnityWebRequest.CompletePending();
            AudioSource.AdvanceAll(deltaTime);
            MonoBehaviour[] behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.isActiveAndEnabled || b.started) continue;
                b.started = true;
                b.Call("Start");
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled) b.Call("Update");
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.destroyed) continue;
                foreach (Coroutine co in b.coroutines.ToArray()) co.Step();
            }
            Object.ApplyDestroys();
            InputSystem.Keyboard.current.EndFrame();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => SceneManager.NameOf(handle);
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        internal static int ActiveHandle = 1;
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string> { [1] = string.Empty, [DontDestroyHandle] = "DontDestroyOnLoad" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        internal static string NameOf(int handle) => Names.TryGetValue(handle, out string n) ? n : string.Empty;

        internal static int RootIndex(GameObject go) => Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList().IndexOf(go);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, null);

        /// <summary>
        /// Loads at once: destroys the roots not kept across loads, names the new active scene,
        /// lets <paramref name="populate"/> build its objects, then raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName, Action populate)
        {
            // Old roots go through DestroyNow rather than the queued Destroy, so their OnDisable
            // and OnDestroy run inside this call; Unity's LoadScene does the switch during the
            // next frame.
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToArray())
            {
                if (!go.destroyed && go.transform.parent == null && go.sceneHandle != DontDestroyHandle) go.DestroyNow();
            }
            ActiveHandle = Names.Keys.Max() + 1;
            Names[ActiveHandle] = sceneName;
            populate?.Invoke();
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}

// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour). Not the engine: a plain in-memory scene that sends the plug-in's
// messages in Unity's order (Awake, OnEnable, Start, Update, OnGUI, OnDisable, OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Keeps an in-memory list of live GameObjects and uses reflection to send Awake, OnEnable,
    /// OnDisable and OnDestroy whenever activity, enabled state or parenting changes trigger a
    /// Refresh.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        private string _name;
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _instanceId;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Compares references only, so a destroyed object is not Equal to null here even though it
        /// is == null; Unity's Equals follows its == rule.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _instanceId;

        /// <summary>
        /// Destroys at once (Unity waits for the end of the frame): OnDisable and OnDestroy are
        /// sent, and a GameObject takes its components and children with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                    Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray())
                    DestroyComponent(c);
                go.destroyed = true;
                go.transform.parent = null;
                SceneObjects.all.Remove(go);
            }
            else if (obj is Component component && !(obj is Transform))
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.SetLive(false);
                if (mb.awoken) Messages.Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Component
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        /// <summary>
        /// The sort mode is ignored, so results come in creation order, unlike Unity, which orders
        /// by instance ID when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Component
        {
            var found = new List<T>();
            foreach (GameObject go in SceneObjects.all.ToArray())
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            SceneObjects.all.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshTree(this);
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb) mb.Refresh();
            foreach (Transform child in go.transform.children.ToArray())
                RefreshTree(child.gameObject);
        }

        /// <summary>Awake then OnEnable run at once when the object is active, as in Unity.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour mb) mb.Refresh();
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return null;
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : Component
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t && !c.destroyed) found.Add(t);
            foreach (Transform child in go.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (this is MonoBehaviour mb) mb.Refresh();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        private bool _live;

        /// <summary>Live means awake, enabled and on an active object: it gets Update and OnGUI.</summary>
        internal bool IsLive => _live && !destroyed;

        internal void Refresh()
        {
            if (destroyed) return;
            if (!gameObject.activeInHierarchy) { SetLive(false); return; }
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed) return;
            }
            SetLive(enabled);
        }

        internal void SetLive(bool live)
        {
            if (_live == live) return;
            _live = live;
            Messages.Send(this, live ? "OnEnable" : "OnDisable");
        }

        /// <summary>Runs the routine to its first yield; EngineLoop resumes it later.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            // There is no check that the object is active; Unity refuses to start a coroutine on
            // an inactive GameObject and logs an error.
            coroutine.MoveNext();
            return coroutine;
        }
    }

    /// <summary>Finds a script's message method by name, as Unity does, and calls it.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!_cache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _cache[(type, message)] = method;
            }
            if (method == null) return;
            // A throwing message method propagates out to the caller here (AddComponent,
            // SetActive, Destroy), while Unity logs the exception and carries on.
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    /// <summary>Every GameObject that exists and is not destroyed.</summary>
    internal static class SceneObjects
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
    }
}

// Stand-in for the Unity engine: GameObject, components, behaviours and their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool _asset;
        internal bool _keepOnLoad;

        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub. Unity throws when a tag that is not
        /// defined in the project is assigned or searched for.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>False for prefabs and other assets: they take no part in frames or scene look-ups.</summary>
        internal bool InScene => !_destroyed && !transform.root.gameObject._asset;

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
        }

        /// <summary>
        /// Stand-in only: an asset object outside the scene, as a prefab loaded from disk would be.
        /// Objects parented under it are assets too; Instantiate brings a copy into the scene.
        /// </summary>
        public static GameObject CreatePrefab(string name)
        {
            return new GameObject(name) { _asset = true };
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) return ReplaceTransform();
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first required type of each RequireComponent is added here. Unity adds
                // all three types that the attribute can name.
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (activeInHierarchy && InScene) Wake(c);
            return c;
        }

        private RectTransform ReplaceTransform()
        {
            if (transform is RectTransform existing) return existing;
            var old = transform;
            var rt = new RectTransform { gameObject = this };
            rt.CopyPlacement(old);
            rt._parent = old._parent;
            if (old._parent != null) old._parent.Children[old._parent.Children.IndexOf(old)] = rt;
            foreach (var child in old.Children)
            {
                child._parent = rt;
                rt.Children.Add(child);
            }
            Components[0] = rt;
            transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));

        /// <summary>
        /// Inactive children are searched too in this stub. Unity's GetComponentInChildren skips
        /// inactive objects unless includeInactive is true.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            var found = GetComponent(typeof(T));
            if (found != null) return (T)(object)found;
            foreach (var child in transform.Children)
            {
                var inChild = child.gameObject.GetComponentInChildren<T>();
                if (inChild != null) return inChild;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent(typeof(T));
                if (found != null) return (T)(object)found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            // Only Awake ever runs on activation here. Unity also calls OnEnable when an object
            // becomes active and OnDisable when it becomes inactive, and this stub does neither.
            activeSelf = value;
            if (value) WakeTree();
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Live.OfType<GameObject>().Where(g => g.tag == tag && g.activeInHierarchy && g.InScene).ToArray();
        }

        internal void WakeTree()
        {
            if (!activeInHierarchy || !InScene) return;
            foreach (var c in Components.ToList()) Wake(c);
            foreach (var child in transform.Children.ToList()) child.gameObject.WakeTree();
        }

        private static void Wake(Component c)
        {
            if (c is MonoBehaviour mb && !mb._awoken && !mb._destroyed)
            {
                mb._awoken = true;
                mb.Call("Awake");
            }
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in Components.ToList())
            {
                if (c is MonoBehaviour mb && mb._awoken) mb.Call("OnDestroy");
                c.MarkDestroyed();
            }
            transform.SetParent(null, false);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator Routine;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal bool _awoken;
        internal bool _started;
        internal List<Coroutine> _coroutines = new List<Coroutine>();

        internal void ResetLifecycle()
        {
            _awoken = false;
            _started = false;
            _coroutines = new List<Coroutine>();
        }

        /// <summary>Runs the routine to its first yield now; the frame step advances it after that.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even when the object is inactive. Unity refuses to start a
            // coroutine on an inactive GameObject and logs an error instead.
            var co = new Coroutine { Routine = routine };
            if (routine.MoveNext()) _coroutines.Add(co);
            return co;
        }

        /// <summary>Calls a lifecycle method found by name, of any access, as the engine does.</summary>
        internal void Call(string method)
        {
            var type = GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            if (info == null) return;
            try
            {
                info.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                // The engine logs a script's exception and goes on with the frame.
                Console.WriteLine($"[Exception] {type.Name}.{method}: {ex.InnerException}");
            }
        }
    }
}

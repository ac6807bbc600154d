// Stand-in for the Unity engine: the base object, its registry, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }

    public class Object
    {
        /// <summary>Every live object, scene and asset alike, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();

        internal bool _destroyed;

        private string _name = "";

        /// <summary>A component shares its GameObject's name.</summary>
        public string name
        {
            get => this is Component c && c.gameObject is GameObject go ? go.name : _name;
            set
            {
                if (this is Component c && c.gameObject is GameObject go) go.name = value;
                else _name = value;
            }
        }
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            Live.Add(this);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        /// <summary>A GameObject is copied with its tree; any other object member-wise.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // The copied root keeps the original's name exactly (see CopyObject), unlike Unity,
            // which adds "(Clone)" to the name of an instantiated object.
            if (original is GameObject go) return (T)(Object)CloneTree(go, null);
            // A component passed in is copied alone, with no GameObject of its own, unlike Unity,
            // which copies the component's whole GameObject and returns the matching component.
            var copy = (T)original.MemberwiseClone();
            copy._destroyed = false;
            Live.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // The cast throws for anything but a GameObject, unlike Unity, which also accepts a
            // component and copies its GameObject.
            return (T)(Object)CloneTree((GameObject)(Object)original, parent);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = CloneTree((GameObject)(Object)original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)copy;
        }

        /// <summary>
        /// Copies a GameObject tree deep, each component member-wise, then points every reference
        /// into the original tree at its copy. The copy lives in the scene and wakes up.
        /// </summary>
        private static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyObject(original, map);
            foreach (var pair in map)
            {
                if (pair.Value is Component comp && !(comp is Transform))
                    Remap(comp, map);
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var go in map.Values.OfType<GameObject>().ToList())
                go.WakeTree();
            return copy;
        }

        private static GameObject CopyObject(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, original.transform is RectTransform);
            copy.tag = original.tag;
            copy.layer = original.layer;
            copy.activeSelf = original.activeSelf;
            map[original] = copy;
            var t = original.transform;
            copy.transform.CopyPlacement(t);
            map[t] = copy.transform;
            foreach (var comp in original.Components)
            {
                if (comp is Transform) continue;
                var c = (Component)comp.MemberwiseClone();
                c._destroyed = false;
                c.gameObject = copy;
                if (c is MonoBehaviour mb) mb.ResetLifecycle();
                Live.Add(c);
                copy.Components.Add(c);
                map[comp] = c;
            }
            foreach (var child in t.Children)
            {
                var childCopy = CopyObject(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Remap(Component comp, Dictionary<Object, Object> map)
        {
            for (var type = comp.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(comp);
                    if (value is Object o && map.TryGetValue(o, out var mapped))
                        field.SetValue(comp, mapped);
                    else if (value is IList list && field.FieldType.IsGenericType)
                    {
                        // Serialised lists are copied, never shared with the original.
                        var newList = (IList)Activator.CreateInstance(field.FieldType);
                        foreach (var item in list)
                            newList.Add(item is Object io && map.TryGetValue(io, out var m) ? m : item);
                        field.SetValue(comp, newList);
                    }
                }
            }
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, unlike Unity, which defers Destroy until the end
            // of the current frame.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            // Only a GameObject is destroyed; a component or asset passed in stays live, unlike
            // Unity, which destroys components and assets too.
            if (obj is GameObject go) go.DestroyTree();
        }

        internal void MarkDestroyed()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            // A child is not refused here; its root is kept instead, unlike Unity, which applies
            // this only to root objects and warns otherwise.
            if (go != null) go.transform.root.gameObject._keepOnLoad = true;
        }

        /// <summary>First component of this type on an active object of the scene.</summary>
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy && c.gameObject.InScene).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }

    public static class Resources
    {
        /// <summary>All live objects of the type, assets and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }
}

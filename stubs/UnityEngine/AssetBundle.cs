// Stand-in for the Unity engine's AssetBundle: reads a placeholder bundle written as plain text.
// One statement a line; a line starting with '#' is a comment.
//   asset <path> <Type>     a new asset named after the file; a GameObject asset is a prefab root
//   object <name>           a child object of the current prefab's root
//   component <Type>        adds a component to the current object
//   <member> = <value>      sets a field or property of the current component or asset
// Values: numbers, true/false, enum names, "text", (x, y[, z[, w]]) for vectors, colours and
// rects, [a, b] for lists, @Name for another asset of the bundle, and ./name for a child of the
// same prefab (or its component of the member's type). Members are set once all exist.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var members = new List<(object target, GameObject root, string member, string value)>();
            object target = null;
            GameObject root = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "asset")
                {
                    Type type = FindType(words[2]);
                    string assetName = Path.GetFileNameWithoutExtension(words[1]);
                    var asset = type == typeof(GameObject) ? GameObject.CreatePrefab(assetName) : (Object)Activator.CreateInstance(type, true);
                    asset.name = assetName;
                    bundle._assets[words[1]] = asset;
                    root = asset as GameObject;
                    target = asset;
                }
                else if (words[0] == "object")
                {
                    var go = new GameObject(words[1]);
                    go.transform.SetParent(root.transform, false);
                    target = go;
                }
                else if (words[0] == "component")
                {
                    var owner = target as GameObject ?? ((Component)target).gameObject;
                    target = owner.AddComponent(FindType(words[1]));
                }
                else
                {
                    int eq = line.IndexOf('=');
                    members.Add((target, root, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            foreach (var (owner, prefab, member, value) in members)
                bundle.Set(owner, prefab, member, value);
            return bundle;
        }

        /// <summary>Finds an asset by its full path or its bare name.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (_assets.TryGetValue(name, out var byPath) && byPath is T found) return found;
            return _assets.Values.OfType<T>().FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The assets already loaded stay alive.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            _assets.Clear();
            MarkDestroyed();
        }

        private void Set(object target, GameObject root, string member, string value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var field = type.GetField(member, flags);
                var property = type.GetProperty(member, flags);
                if (field != null) field.SetValue(target, Parse(value, field.FieldType, root));
                else if (property != null) property.SetValue(target, Parse(value, property.PropertyType, root));
                else continue;
                return;
            }
            throw new MissingMemberException(target.GetType().Name, member);
        }

        private object Parse(string s, Type type, GameObject root)
        {
            if (s.StartsWith("@")) return _assets.Values.First(a => a.name == s.Substring(1) && type.IsInstanceOfType(a));
            if (s.StartsWith("./"))
            {
                var go = root.transform.Find(s.Substring(2)).gameObject;
                return type == typeof(GameObject) ? go : (object)go.GetComponent(type);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (string item in s.Trim('[', ']').Split(','))
                    if (item.Trim().Length > 0) list.Add(Parse(item.Trim(), type.GetGenericArguments()[0], root));
                return list;
            }
            if (type == typeof(string)) return s.Trim('"');
            if (type == typeof(char)) return s[0];
            if (type.IsEnum) return Enum.Parse(type, s);
            if (s.StartsWith("("))
            {
                object[] floats = s.Trim('(', ')').Split(',').Select(f => (object)float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
                return Activator.CreateInstance(type, floats);
            }
            return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }

        private static Type FindType(string fullName)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).First(t => t != null);
        }
    }
}

// Stand-in for Unity: Resources.Load reads the game's Resources folder, copied beside the program as Resources/.
// Text assets come from .json files; a sprite or audio clip is a blank placeholder. A prefab is a JSON file
// "<path>.prefab.json": {"name": "...", "components": ["TypeName", ...], "children": [ ...same shape... ]}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> Loaded = new Dictionary<(string, Type), Object>();

        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            if (Loaded.TryGetValue((path, typeof(T)), out Object cached) && cached)
            {
                return (T)cached;
            }
            Object asset = LoadAsset(path, typeof(T));
            if (asset != null)
            {
                asset.name = Path.GetFileName(path);
                Loaded[(path, typeof(T))] = asset;
            }
            return (T)asset;
        }

        /// <summary>
        /// Returns at most the one asset at the path itself, unlike Unity, which loads every asset
        /// of the type inside the folder that the path names.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            T single = Load<T>(path);
            return single != null ? new[] { single } : Array.Empty<T>();
        }

        private static Object LoadAsset(string path, Type type)
        {
            if (type == typeof(GameObject))
            {
                string prefab = Path.Combine(Root, path + ".prefab.json");
                return File.Exists(prefab) ? BuildPrefab(JObject.Parse(File.ReadAllText(prefab)), null) : null;
            }
            if (type == typeof(TextAsset))
            {
                string file = Path.Combine(Root, path + ".json");
                return File.Exists(file) ? new TextAsset(File.ReadAllText(file)) : null;
            }
            // Any path gets a blank 4x4 sprite here, even one with no file behind it, whereas
            // Unity returns null when no asset exists at the path.
            if (type == typeof(Sprite))
            {
                var texture = new Texture2D(4, 4);
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            // A new blank clip is made for any path, even with no file behind it, where Unity
            // would return null for a missing asset.
            if (type == typeof(AudioClip))
            {
                return new AudioClip();
            }
            return null;
        }

        private static GameObject BuildPrefab(JObject node, Transform parent)
        {
            var go = new GameObject((string)node["name"], true);
            go.transform.SetParentQuiet(parent);
            foreach (JToken component in node["components"] ?? new JArray())
            {
                go.AddComponent(FindType((string)component));
            }
            foreach (JToken child in node["children"] ?? new JArray())
            {
                BuildPrefab((JObject)child, go.transform);
            }
            return go;
        }

        /// <summary>A component type by its name, from this stand-in and the assemblies built on it (in this
        /// stand-in's load context).</summary>
        private static Type FindType(string name)
        {
            var context = AssemblyLoadContext.GetLoadContext(typeof(Resources).Assembly) ?? AssemblyLoadContext.Default;
            foreach (var assembly in context.Assemblies)
            {
                if (assembly != typeof(Resources).Assembly && assembly.GetReferencedAssemblies().All(a => a.Name != "UnityEngine"))
                {
                    continue;
                }
                Type found = assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
                if (found != null)
                {
                    return found;
                }
            }
            throw new TypeLoadException("Prefab component type not found: " + name);
        }
    }
}

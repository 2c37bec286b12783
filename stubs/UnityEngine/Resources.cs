// Stand-in for Unity: Resources.Load reads the game's Resources folder, copied beside the program as Resources/.
// Text assets come from .txt/.json/.bytes (and Unity's other text extensions); sprites and textures from .png/.jpg
// when present; a sprite, texture or audio clip with no file is a blank placeholder. A prefab is a JSON file
// "<path>.prefab.json": {"name": "...", "active": true, "components": ["TypeName" or {"type": "TypeName", field: value...}],
// "children": [ ...same shape... ]}; type names are full or short names, "RectTransform" makes a UI object.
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
        private static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };
        private static readonly Dictionary<(string, Type), Object> Loaded = new Dictionary<(string, Type), Object>();

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            if (Loaded.TryGetValue((path, type), out Object cached) && cached)
            {
                return cached;
            }
            Object asset = LoadAsset(path, type);
            if (asset != null)
            {
                asset.name = Path.GetFileName(path);
                Loaded[(path, type)] = asset;
            }
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir))
            {
                T single = Load<T>(path);
                return single != null ? new[] { single } : Array.Empty<T>();
            }
            return Directory.GetFiles(dir)
                .Select(f => Path.GetFileName(f).Split('.')[0]).Distinct()
                .Select(n => Load<T>(path.TrimEnd('/') + "/" + n)).Where(a => a != null).ToArray();
        }

        private static string FindFile(string path, IEnumerable<string> extensions) =>
            extensions.Select(e => Path.Combine(Root, path + e)).FirstOrDefault(File.Exists);

        private static Object LoadAsset(string path, Type type)
        {
            if (type == typeof(GameObject))
            {
                string prefab = FindFile(path, new[] { ".prefab.json" });
                return prefab == null ? null : BuildPrefab(JObject.Parse(File.ReadAllText(prefab)), null);
            }
            if (type == typeof(TextAsset))
            {
                string file = FindFile(path, TextExtensions);
                return file == null ? null : new TextAsset(File.ReadAllBytes(file));
            }
            if (type == typeof(Texture2D) || type == typeof(Sprite))
            {
                string file = FindFile(path, ImageExtensions);
                var texture = new Texture2D(4, 4);
                if (file != null)
                {
                    texture.LoadImage(File.ReadAllBytes(file));
                }
                return type == typeof(Texture2D)
                    ? texture
                    : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            if (type == typeof(AudioClip))
            {
                return new AudioClip();
            }
            return null;
        }

        private static GameObject BuildPrefab(JObject node, Transform parent)
        {
            var go = new GameObject((string)node["name"] ?? "Prefab", true);
            go.transform.SetParentQuiet(parent);
            foreach (JToken entry in node["components"] ?? new JArray())
            {
                string typeName = entry.Type == JTokenType.String ? (string)entry : (string)entry["type"];
                Component c = go.AddComponent(FindType(typeName));
                if (entry is JObject fields && c != null)
                {
                    JsonUtility.FromJsonOverwrite(fields.ToString(), c);
                }
            }
            foreach (JToken child in node["children"] ?? new JArray())
            {
                BuildPrefab((JObject)child, go.transform);
            }
            if (node["active"] != null && !(bool)node["active"])
            {
                go.SetActive(false);
            }
            return go;
        }

        /// <summary>A component type by full or short name, from this stand-in and the assemblies built on it
        /// (in this stand-in's load context).</summary>
        private static Type FindType(string name)
        {
            var context = AssemblyLoadContext.GetLoadContext(typeof(Resources).Assembly) ?? AssemblyLoadContext.Default;
            foreach (var assembly in context.Assemblies)
            {
                if (assembly != typeof(Resources).Assembly && assembly.GetReferencedAssemblies().All(a => a.Name != "UnityEngine"))
                {
                    continue;
                }
                Type found = assembly.GetType(name)
                    ?? assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
                if (found != null)
                {
                    return found;
                }
            }
            throw new TypeLoadException("Prefab component type not found: " + name);
        }
    }
}

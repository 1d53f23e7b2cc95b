// Stand-in for the Unity engine's asset bundles and prefabs: a bundle is a zip file; a prefab or a
// ScriptableObject is JSON naming its components (or itself) and their serialized fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = path };
            using (var zip = ZipFile.OpenRead(path))
            {
                foreach (var entry in zip.Entries)
                {
                    using (var stream = entry.Open())
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        bundle.entries[entry.FullName] = memory.ToArray();
                    }
                }
            }
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            return new List<string>(entries.Keys).ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name, typeof(T)) as T;
        }

        public Object LoadAsset(string name)
        {
            return LoadAsset(name, typeof(Object));
        }

        public Object LoadAsset(string name, System.Type type)
        {
            Object asset;
            if (loaded.TryGetValue(name, out asset)) return asset;
            byte[] bytes;
            if (!entries.TryGetValue(name, out bytes)) return null;

            if (type == typeof(Object)) type = Kind(name);
            var title = System.IO.Path.GetFileNameWithoutExtension(name);
            if (type == typeof(TextAsset))
            {
                asset = new TextAsset { bytes = bytes };
            }
            else if (type == typeof(GameObject))
            {
                asset = Prefab.Build(System.Text.Encoding.UTF8.GetString(bytes), title, false);
            }
            else
            {
                // Textures and audio clips come from the type's default constructor, with the
                // entry's bytes unused, so they carry only a name; Unity loads the stored image or
                // sound data.
                asset = (Object)Activator.CreateInstance(type);
                if (asset is ScriptableObject) Prefab.Set(asset, JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes)));
            }
            asset.name = title;
            loaded.Add(name, asset);
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            entries.Clear();
            // Unload(true) only drops the cache here, so objects already handed out stay usable,
            // whereas Unity destroys them.
            if (unloadAllLoadedObjects) loaded.Clear();
        }

        private static System.Type Kind(string name)
        {
            switch (System.IO.Path.GetExtension(name).ToLowerInvariant())
            {
                case ".prefab":
                    return typeof(GameObject);
                case ".png":
                case ".jpg":
                    return typeof(Texture2D);
                case ".wav":
                case ".ogg":
                case ".mp3":
                    return typeof(AudioClip);
                default:
                    return typeof(TextAsset);
            }
        }
    }

    internal static class Prefab
    {
        // {"Animation": {"clips": ["idle"]}, "Module.MovementAnimation": {...}}: components in order.
        internal static GameObject Build(string json, string name, bool live)
        {
            var go = new GameObject(name, live) { source = json };
            foreach (var property in JObject.Parse(json).Properties())
                Set(go.Add(Find(property.Name)), (JObject)property.Value);
            foreach (var component in go.components.ToArray())
                PlayerLoop.Awake(component);
            return go;
        }

        internal static void Set(Object target, JObject fields)
        {
            foreach (var property in fields.Properties())
            {
                var field = target.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object value;
                if (typeof(Object).IsAssignableFrom(field.FieldType))
                {
                    var reference = (Object)Activator.CreateInstance(field.FieldType);
                    reference.name = (string)property.Value;
                    value = reference;
                }
                else
                {
                    value = property.Value.ToObject(field.FieldType);
                }
                field.SetValue(target, value);
            }
        }

        private static System.Type Find(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name) ?? assembly.GetType("UnityEngine." + name);
                if (type != null) return type;
            }
            throw new TypeLoadException(name);
        }
    }
}

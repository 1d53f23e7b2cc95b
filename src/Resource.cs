/*
 * Loads assets from the bundles named in the bundle list. LoadBundle keeps a key-to-(hash,
 * dependencies) table built from Path.BundleList and a cache of open bundles keyed the same way.
 * It opens a bundle's dependencies before the bundle itself. Load(url) finds the bundle by the FNV
 * hash of the url and then asks that bundle for the asset by the same url. Open prefers the
 * persistent copy of a file over the streaming one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Module
{
    public static class Resource
    {
        public delegate void Loader(uint key, byte[] hash, uint[] dependencies);
        public delegate void Callback(UnityEngine.Object o);

        private static byte[] listed;
        private static readonly Dictionary<uint, KeyValuePair<byte[], uint[]>> entries = new Dictionary<uint, KeyValuePair<byte[], uint[]>>();
        private static readonly Dictionary<uint, AssetBundle> bundles = new Dictionary<uint, AssetBundle>();

        // Records of the bundle list: key, 16-byte hash, dependency count, dependency keys.
        public static void Load(byte[] list, Loader loader)
        {
            using (var reader = File.ReadList("bundles/", list))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    var key = reader.ReadUInt32();
                    var hash = reader.ReadBytes(16);
                    // The dependency count is read as a signed Int32, and each record is 24 bytes
                    // plus 4 for each dependency.
                    var dependencies = new uint[reader.ReadInt32()];
                    for (var i = 0; i < dependencies.Length; ++i)
                        dependencies[i] = reader.ReadUInt32();
                    loader(key, hash, dependencies);
                }
            }
        }

        public static UnityEngine.Object Load(string url)
        {
            var bundle = LoadBundle(Path.FNV(url));
            // A url whose hash is not in the list gives null instead of throwing.
            return bundle == null ? null : bundle.LoadAsset(url);
        }

        public static void LoadAsync(string url, Callback callback)
        {
            // Only the callback is deferred: the delegate passed to TinyMUD.Loop.Idle still runs
            // the synchronous Load.
            TinyMUD.Loop.Idle(delegate { callback(Load(url)); });
        }

        internal static AssetBundle Open(string path)
        {
            var persistent = Path.Persistent + path;
            return AssetBundle.LoadFromFile(System.IO.File.Exists(persistent) ? persistent : Path.Streaming + path);
        }

        private static AssetBundle LoadBundle(uint key)
        {
            // A new bundle list (the first, or one an update brought) drops what the old one loaded.
            if (listed != Path.BundleList)
            {
                listed = Path.BundleList;
                entries.Clear();
                foreach (var loaded in bundles.Values) loaded.Unload(true);
                bundles.Clear();
                if (listed != null)
                {
                    Load(listed, delegate (uint name, byte[] hash, uint[] dependencies)
                    {
                        entries[name] = new KeyValuePair<byte[], uint[]>(hash, dependencies);
                    });
                }
            }

            AssetBundle bundle;
            // Cached bundles return at once, so each dependency is opened only once even when
            // several bundles share it.
            if (bundles.TryGetValue(key, out bundle)) return bundle;
            KeyValuePair<byte[], uint[]> entry;
            if (!entries.TryGetValue(key, out entry)) return null;
            // The dependencies' results are discarded; loading them here only makes sure they are
            // open and cached before this bundle.
            foreach (var dependency in entry.Value) LoadBundle(dependency);
            bundle = Open("bundles/" + Path.GetHashPath(key, entry.Key));
            bundles.Add(key, bundle);
            return bundle;
        }
    }
}

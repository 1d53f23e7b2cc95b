/*
 * Tracks the content version and the hashed lists of bundles, files, UI packages and runtime, and
 * patches them over HTTP. LoadVersion reads the builtin version asset, and a newer external.vrf in
 * persistent storage replaces it. CheckVersion fetches the remote external.vrf, stores newer lists
 * and collects a Patch for each changed item. UpdateVersion downloads those patches after the user
 * confirms and marks the state dirty. SaveVersion then writes it back as JSON. The FNV and
 * hash-path helpers build the relative paths used under bundles/ and files/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FairyGUI;
using TinyMUD;
using TinyJSON;
using UnityEngine;

namespace Module
{
    public static class Path
    {
        /// <summary>
        /// External version record whose four lists are base64 text. Read fails if any of the five
        /// keys is missing.
        /// </summary>
        private class JSONVersion : JSON.Readable
        {
            public uint version;
            public string bundle = string.Empty;
            public string file = string.Empty;
            public string ui = string.Empty;
            public string runtime = string.Empty;

            public bool Read(JSON.Object o)
            {
                if (!JSONExt.Get(o, "version", ref version)) return false;
                if (!o.Get("bundle", ref bundle)) return false;
                if (!o.Get("file", ref file)) return false;
                if (!o.Get("ui", ref ui)) return false;
                if (!o.Get("runtime", ref runtime)) return false;
                return true;
            }
        }

        public const string VersionAsset = "version.asset";
        public const string ListAsset = "list.bytes";
        /// <summary>
        /// The builtin file is an asset bundle in Streaming holding the Version asset. The external
        /// file is the JSON form, read from Persistent and from the server.
        /// </summary>
        public const string BuiltinVersion = "builtin.vrf";
        public const string ExternalVersion = "external.vrf";

        public static readonly string Streaming = Application.dataPath + "!assets/";
        /// <summary>
        /// Root for downloaded content and external.vrf; Patch paths are relative to it.
        /// </summary>
        public static readonly string Persistent = Application.persistentDataPath + "/";

        private static uint _version = 0;
        private static bool _needupdate = false;
        private static byte[] _bundlelist = null, _filelist = null, _uilist = null, _runtime = null;

        public static uint Version { get { return _version; } }
        /// <summary>
        /// Empty arrays are reported as null, so callers handle absent and empty data as one case.
        /// </summary>
        public static byte[] BundleList { get { return (_bundlelist == null || _bundlelist.Length == 0) ? null : _bundlelist; } }
        public static byte[] FileList { get { return (_filelist == null || _filelist.Length == 0) ? null : _filelist; } }
        public static byte[] UIList { get { return (_uilist == null || _uilist.Length == 0) ? null : _uilist; } }
        public static byte[] Runtime { get { return (_runtime == null || _runtime.Length == 0) ? null : _runtime; } }

        /// <summary>
        /// Must run before CheckVersion, which compares against these values and diffs from them.
        /// The external record wins only when its version is strictly greater, and then it replaces
        /// all four lists together.
        /// </summary>
        public static void LoadVersion()
        {
            var builtin = AssetBundle.LoadFromFile(Streaming + BuiltinVersion);
            var version = builtin.LoadAsset<Version>("Assets/" + VersionAsset);
            _version = version.version;
            _bundlelist = version.bundlelist;
            _filelist = version.filelist;
            _uilist = version.uilist;
            _runtime = version.runtime;
            builtin.Unload(true);

            var dynamicpath = Persistent + ExternalVersion;
            if (System.IO.File.Exists(dynamicpath))
            {
                var dynamic = ParseVersion(System.IO.File.ReadAllText(dynamicpath));
                if (dynamic != null && _version < dynamic.version)
                {
                    _version = dynamic.version;
                    _bundlelist = Extensions.FromBase64(dynamic.bundle);
                    _filelist = Extensions.FromBase64(dynamic.file);
                    _uilist = Extensions.FromBase64(dynamic.ui);
                    _runtime = Extensions.FromBase64(dynamic.runtime);
                }
            }
        }

        /// <summary>
        /// Writes only after UpdateVersion has finished every download. Null lists are left out of
        /// the JSON, and the file is overwritten as UTF-8 without a byte order mark.
        /// </summary>
        public static void SaveVersion()
        {
            if (!_needupdate) return;

            var json = new JSON();
            var content = json.Dump((handler) =>
            {
                handler.StartTable();
                handler.Key("version");
                handler.Int((int)_version);
                if (_bundlelist != null)
                {
                    handler.Key("bundle");
                    handler.String(_bundlelist.ToBase64());
                }

                if (_filelist != null)
                {
                    handler.Key("file");
                    handler.String(_filelist.ToBase64());
                }

                if (_uilist != null)
                {
                    handler.Key("ui");
                    handler.String(_uilist.ToBase64());
                }

                if (_runtime != null)
                {
                    handler.Key("runtime");
                    handler.String(_runtime.ToBase64());
                }
                handler.EndTable();
                return handler.Flush();
            });
            using (var writer = new StreamWriter(Persistent + ExternalVersion, false, new UTF8Encoding(false)))
                writer.Write(content);
        }

        /// <summary>
        /// Each yielded Async is a pending download. Nothing happens when the settings give no
        /// version URL, and a failed version fetch leaves updates untouched. A list is processed
        /// only when a local copy exists and its base64 differs from the remote text.
        /// </summary>
        public static IEnumerable<Async> CheckVersion(List<Patch> updates)
        {
            var version = GetVersionUrl();
            if (!string.IsNullOrEmpty(version))
            {
                yield return WWW.Get(version + ExternalVersion);
                if (WWW.Error != null)
                {
                    Log.Error("版本文件下载失败");
                    yield break;
                }

                var downloadversion = ParseVersion(WWW.Content.FromBytes());
                if (downloadversion != null && _version < downloadversion.version)
                {
                    // The Update UI package is registered from the current UI list before anything
                    // changes, so UpdateVersion can open its dialog.
                    var reloadui = FNV("Update");
                    UI.Load(_uilist, delegate (uint name, byte[] desc, byte[] res)
                    {
                        if (name == reloadui)
                            UIPackage.AddPackage(LoadAssetBundle(desc), LoadAssetBundle(res));
                    });

                    // The in-memory version moves to the remote value here, before any list is
                    // fetched.
                    _version = downloadversion.version;
                    if (_bundlelist != null && _bundlelist.Length != 0 && _bundlelist.ToBase64() != downloadversion.bundle)
                    {
                        var download = downloadversion.bundle.FromBase64();
                        // The decoded list bytes, written as hex, name the list file both on the
                        // server and in persistent storage.
                        var path = "bundles/" + GetHashPath(download);
                        yield return WWW.Get(version + path);
                        if (WWW.Error != null)
                        {
                            Log.Error("资源列表文件下载失败");
                            updates.Clear();
                            yield break;
                        }

                        if (!Directory.Exists(Persistent + "bundles/")) Directory.CreateDirectory(Persistent + "bundles/");
                        System.IO.File.WriteAllBytes(Persistent + path, WWW.Content);
                        // Every remote entry starts as changed. An entry is dropped when the local
                        // list has the same key with a hash of equal length and equal bytes. Keys
                        // found only locally produce nothing, and what remains becomes patches in
                        // the two-level hashed layout.
                        var files = new Dictionary<uint, byte[]>();
                        Resource.Load(download, delegate (uint key, byte[] hash, uint[] dependencies)
                        {
                            files.Add(key, hash);
                        });

                        Resource.Load(_bundlelist, delegate (uint key, byte[] hash, uint[] dependencies)
                        {
                            byte[] downloaded;
                            if (files.TryGetValue(key, out downloaded))
                            {
                                var length = hash.Length;
                                if (downloaded.Length != length) return;
                                for (var i = 0; i < length; ++i)
                                    if (hash[i] != downloaded[i]) return;
                                files.Remove(key);
                            }
                        });

                        foreach (var file in files)
                        {
                            path = "bundles/" + GetHashPath(file.Key, file.Value);
                            updates.Add(new Patch
                            {
                                path = path,
                                url = version + path
                            });
                        }

                        _bundlelist = download;
                    }

                    // Same diff as the bundle list, using File.Load records, which carry no
                    // dependencies, and the files/ folder.
                    if (_filelist != null && _filelist.Length != 0 && _filelist.ToBase64() != downloadversion.file)
                    {
                        var download = downloadversion.file.FromBase64();
                        var path = "files/" + GetHashPath(download);
                        yield return WWW.Get(version + path);
                        if (WWW.Error != null)
                        {
                            Log.Error("文件列表文件下载失败");
                            updates.Clear();
                            yield break;
                        }

                        if (!Directory.Exists(Persistent + "files/")) Directory.CreateDirectory(Persistent + "files/");
                        System.IO.File.WriteAllBytes(Persistent + path, WWW.Content);
                        var files = new Dictionary<uint, byte[]>();
                        File.Load(download, delegate (uint key, byte[] hash)
                        {
                            files.Add(key, hash);
                        });

                        File.Load(_filelist, delegate (uint key, byte[] hash)
                        {
                            byte[] downloaded;
                            if (files.TryGetValue(key, out downloaded))
                            {
                                var length = hash.Length;
                                if (downloaded.Length != length) return;
                                for (var i = 0; i < length; ++i)
                                    if (hash[i] != downloaded[i]) return;
                                files.Remove(key);
                            }
                        });

                        foreach (var file in files)
                        {
                            path = "files/" + GetHashPath(file.Key, file.Value);
                            updates.Add(new Patch
                            {
                                path = path,
                                url = version + path
                            });
                        }

                        _filelist = download;
                    }

                    if (_uilist != null && _uilist.Length != 0 && _uilist.ToBase64() != downloadversion.ui)
                    {
                        var download = downloadversion.ui.FromBase64();
                        var path = "files/" + GetHashPath(download);
                        yield return WWW.Get(version + path);
                        if (WWW.Error != null)
                        {
                            Log.Error("UI列表文件下载失败");
                            updates.Clear();
                            yield break;
                        }

                        if (!Directory.Exists(Persistent + "files/")) Directory.CreateDirectory(Persistent + "files/");
                        System.IO.File.WriteAllBytes(Persistent + path, WWW.Content);
                        // UI entries are compared by the hex paths of their desc and res hashes
                        // rather than by key. Any remote asset file not referenced by the local
                        // list is fetched.
                        var files = new HashSet<string>();
                        UI.Load(download, delegate (uint key, byte[] desc, byte[] res)
                        {
                            files.Add(GetHashPath(desc));
                            files.Add(GetHashPath(res));
                        });

                        UI.Load(_uilist, delegate (uint key, byte[] desc, byte[] res)
                        {
                            files.Remove(GetHashPath(desc));
                            files.Remove(GetHashPath(res));
                        });

                        foreach (var file in files)
                        {
                            updates.Add(new Patch
                            {
                                path = "files/" + file,
                                url = version + "files/" + file,
                            });
                        }

                        _uilist = download;
                    }

                    if (_runtime != null && _runtime.Length != 0 && _runtime.ToBase64() != downloadversion.runtime)
                    {
                        var download = downloadversion.runtime.FromBase64();
                        // The runtime gets a single patch with no list to fetch. Its name folds
                        // the bytes as name = name << 8 ^ byte, so only the last four bytes count:
                        // 12 34 56 78 9a gives 0x3456789a.
                        var name = 0u;
                        foreach (var one in download)
                            name = name << 8 ^ one;

                        var path = "files/" + GetHashPath(name, download);

                        updates.Add(new Patch
                        {
                            path = path,
                            url = version + path,
                        });

                        _runtime = download;
                    }
                }
            }
        }

        /// <summary>
        /// url is the server base plus the same relative path.
        /// </summary>
        public struct Patch
        {
            public string path;
            public string url;
        }

        /// <summary>
        /// Shows the dialog above other UI and waits for the ok click. It then downloads each patch
        /// in order and writes it under Persistent, creating folders as needed. A failed download
        /// logs and stops with the dialog still shown and _needupdate unset, so SaveVersion writes
        /// nothing.
        /// </summary>
        public static IEnumerable<Async> UpdateVersion(List<Patch> updates)
        {
            var update = UI.GetUI("更新", "更新");
            update.sortingOrder = 999;

            yield return AskUpdate(update, updates.Count);

            var rate = update.GetChild("rate").asProgress;
            rate.max = updates.Count;
            rate.value = 0;
            foreach (var patch in updates)
            {
                yield return WWW.Get(patch.url);
                if (WWW.Error != null)
                {
                    Log.Error(string.Format("文件 {0} 下载失败", patch.url));
                    yield break;
                }

                // The bar counts finished downloads, from 0 up to updates.Count.
                rate.value++;
                var path = Persistent + patch.path;
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(path)))
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

                System.IO.File.WriteAllBytes(path, WWW.Content);
            }

            update.visible = false;
            _needupdate = true;
        }

        // fnv hash

        public static uint FNV(string str)
        {
            // Encodes into a shared buffer that only grows. Its size comes from GetMaxByteCount so
            // one GetBytes call always fits, and only the bytes written are hashed.
            var encoding = Encoding.UTF8;
            var length = encoding.GetMaxByteCount(str.Length);
            if (EncodingBuffer.Length < length) EncodingBuffer = new byte[length];
            length = encoding.GetBytes(str, 0, str.Length, EncodingBuffer, 0);
            return FNV(EncodingBuffer, 0, length);
        }

        public static uint FNV(byte[] bytes)
        {
            return FNV(bytes, 0, bytes.Length);
        }

        private static byte[] EncodingBuffer = new byte[16];

        /// <summary>
        /// 32-bit FNV-1a with the standard offset basis and prime, except that each byte is first
        /// normalised. Backslash becomes '/' and ASCII A to Z become lowercase, so "UI\Main" and
        /// "ui/main" hash the same.
        /// </summary>
        private static uint FNV(byte[] bytes, int start, int count)
        {
            uint hash = 2166136261;
            for (var i = start; i < count; i++)
            {
                var c = bytes[i]; if (c == 0x5C) c = 0x2F; else if (c >= 65 && c <= 90) c += 32;
                hash ^= c;
                hash *= 0x01000193;
            }
            return hash;
        }
        // hash path;

        private static readonly StringBuilder hashbuilder = new StringBuilder();

        /// <summary>
        /// Lowercase hex, two digits per byte: 0xAB 0x01 gives "ab01". The static builder is reset
        /// after each use, so calls must not overlap.
        /// </summary>
        public static string GetHashPath(byte[] hash)
        {
            for (var i = 0; i < hash.Length; ++i)
            {
                hashbuilder.Append(hash[i].ToString("x2"));
            }
            var result = hashbuilder.ToString();
            hashbuilder.Length = 0;
            return result;
        }

        /// <summary>
        /// Adds two folder levels from a 16-bit fold of name before the hash hex. For 0x12345678,
        /// 0x123456 ^ 0x5678 = 0x12622e, cut to 0x622e, which gives "62/2e/".
        /// </summary>
        public static string GetHashPath(uint name, byte[] hash)
        {
            var target = (ushort)(name >> 8 ^ (name & 0xffff));
            hashbuilder.Append((target >> 8).ToString("x2"));
            hashbuilder.Append('/');
            hashbuilder.Append((target & 0xff).ToString("x2"));
            hashbuilder.Append('/');
            return GetHashPath(hash);
        }

        // version

        private static string GetVersionUrl()
        {
            // Server base URL from the version key of the settings JSON. Returns null when the
            // text is not a JSON object or lacks the key.
            var json = new JSON();
            var value = json.Parse(SettingFile.GetString());
            var root = value.HasValue ? value.Value.AsObject() : null;
            var version = string.Empty;
            return root != null && root.Get("version", ref version) ? version : null;
        }

        private static JSONVersion ParseVersion(string text)
        {
            // Returns null unless the text is a JSON object carrying all five version keys.
            var version = new JSONVersion();
            var json = new JSON();
            var value = json.Parse(text);
            var root = value.HasValue ? value.Value.AsObject() : null;
            return root != null && version.Read(root) ? version : null;
        }

        private static AssetBundle LoadAssetBundle(byte[] bytes)
        {
            // Bundles named by the hex of their hash use a downloaded copy in Persistent when one
            // exists, and the Streaming copy otherwise.
            var path = "files/" + GetHashPath(bytes);
            var dynamic = Persistent + path;
            return System.IO.File.Exists(dynamic) ? AssetBundle.LoadFromFile(dynamic) : AssetBundle.LoadFromFile(Streaming + path);
        }

        // ask update

        private static Async AskUpdate(GComponent update, int count)
        {
            // Completes only when ok is clicked. The dialog shows the ask step with the patch
            // count in its title, and ok switches to the progress step before UpdateVersion
            // resumes.
            return Async.Create(delegate (Action callback)
            {
                update.visible = true;

                var step = update.GetController("step");
                step.selectedIndex = 0;

                var dialog = update.GetChild("ask").asLabel;
                dialog.title = string.Format(dialog.title, count.ToString());
                dialog.GetChild("ok").asButton.onClick.Add(delegate ()
                {
                    step.selectedIndex = 1;
                    callback();
                });
            });
        }
    }
}

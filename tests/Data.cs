/*
 * Test helpers that write a game's data where the module expects to find it and drive the stub's
 * frames. Write zips each bundle and stores bundles and files under MD5 hash paths. It also builds
 * binary lists of name key and hash, which are themselves zipped and stored by hash. Builtin and
 * External wrap the hashes of those lists in a version record, for the streaming folder or an
 * update source. Init points the data folders at a fresh temporary root before tests run, and
 * Errors collects the error logs raised during one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A game's data as the build lays it out: bundles, files, UI packages, runtime and their lists.
    public class Game
    {
        public uint version = 1;
        public readonly Dictionary<string, string> bundles = new Dictionary<string, string>();
        public readonly Dictionary<string, string> files = new Dictionary<string, string> { { "config.json", "{}" } };
        public readonly Dictionary<string, string> packages = new Dictionary<string, string>();
        public string runtime = "runtime 1"; // null: none

        /// <summary>
        /// A new folder for each run, so files left by other runs never mix in.
        /// </summary>
        public static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "module-tests-" + Guid.NewGuid().ToString("N")) + "/";

        /// <summary>
        /// Runs when the test assembly loads, before any test touches the paths. The whole root is
        /// deleted when the process exits.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Application.dataPath = Root + "game";
            Application.persistentDataPath = Root + "persistent";
            Screen.SetResolution(720, 1280, true);
            AppDomain.CurrentDomain.ProcessExit += delegate { Directory.Delete(Root, true); };
        }

        // Writes this game as the built-in one, with an empty persistent folder, and loads its version.
        public void Load()
        {
            if (Directory.Exists(Module.Path.Persistent)) Directory.Delete(Module.Path.Persistent, true);
            Directory.CreateDirectory(Module.Path.Persistent);
            Builtin(Module.Path.Streaming);
            Module.Path.LoadVersion();
        }

        public static void Frames()
        {
            // Ten frames of every behaviour. Tests call this after starting work that finishes
            // over several frames.
            for (var i = 0; i < 10; ++i) PlayerLoop.Frame();
        }

        public static List<string> Errors(Action action)
        {
            var errors = new List<string>();
            Application.LogCallback log = delegate (string condition, string stackTrace, LogType type)
            {
                if (type == LogType.Error) errors.Add(condition);
            };
            Application.logMessageReceived += log;
            action();
            Application.logMessageReceived -= log;
            return errors;
        }

        // Entries as name, content (string or bytes) pairs.
        public static byte[] Zip(params object[] entries)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                {
                    for (var i = 0; i < entries.Length; i += 2)
                    {
                        var entry = zip.CreateEntry((string)entries[i]);
                        // A fixed time keeps the zip bytes, and so the MD5 path and list entry,
                        // the same for the same content.
                        entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                        var bytes = entries[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)entries[i + 1]);
                        using (var stream = entry.Open())
                            stream.Write(bytes, 0, bytes.Length);
                    }
                }
                // The array is read only after the archive is disposed, since the archive writes
                // its closing records then.
                return memory.ToArray();
            }
        }

        public static void Put(string path, byte[] bytes)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, bytes);
        }

        // Writes the bytes under their hash path (with the key's folders when there is a key); gives the hash.
        private static byte[] Put(string folder, uint? key, byte[] bytes)
        {
            var hash = MD5.HashData(bytes);
            Put(folder + (key == null ? Module.Path.GetHashPath(hash) : Module.Path.GetHashPath(key.Value, hash)), bytes);
            return hash;
        }

        // Writes everything into folder; gives the bundle, file and UI lists and the runtime, in base64.
        public string[] Write(string folder)
        {
            var bundlelist = new MemoryStream();
            var writer = new BinaryWriter(bundlelist);
            foreach (var bundle in bundles)
            {
                var key = Module.Path.FNV(bundle.Key);
                writer.Write(key);
                writer.Write(Put(folder + "bundles/", key, Zip(bundle.Key, bundle.Value)));
                // Each bundle record is the 4-byte key, the 16-byte MD5 and a 4-byte zero.
                writer.Write(0);
            }

            var filelist = new MemoryStream();
            writer = new BinaryWriter(filelist);
            foreach (var file in files)
            {
                var key = Module.Path.FNV(file.Key);
                writer.Write(key);
                writer.Write(Put(folder + "files/", key, Encoding.UTF8.GetBytes(file.Value)));
            }

            var uilist = new MemoryStream();
            writer = new BinaryWriter(uilist);
            foreach (var package in packages)
            {
                writer.Write(Module.Path.FNV(package.Key));
                // Each UI record is the package key and two hashes. The first is the package text
                // zipped as its _fui.bytes file. The second is an atlas entry holding only the
                // text's length, so a change in length changes both.
                writer.Write(Put(folder + "files/", null, Zip("Assets/UI/" + package.Key + "_fui.bytes", package.Value)));
                writer.Write(Put(folder + "files/", null, Zip("Assets/UI/" + package.Key + "_atlas0.png", package.Value.Length.ToString())));
            }

            var run = new byte[0];
            if (runtime != null)
            {
                var bytes = Encoding.UTF8.GetBytes(runtime);
                run = MD5.HashData(bytes);
                var name = 0u;
                // Only the last four hash bytes survive the shifts. For a hash ending 0a 0b 0c 0d,
                // the runtime is stored under key 0x0a0b0c0d.
                foreach (var one in run) name = name << 8 ^ one;
                Put(folder + "files/", name, bytes);
            }

            return new[]
            {
                Convert.ToBase64String(Put(folder + "bundles/", null, Zip("Assets/list.bytes", bundlelist.ToArray()))),
                Convert.ToBase64String(Put(folder + "files/", null, Zip("Assets/list.bytes", filelist.ToArray()))),
                Convert.ToBase64String(Put(folder + "files/", null, Zip("Assets/list.bytes", uilist.ToArray()))),
                Convert.ToBase64String(run),
            };
        }

        public void Builtin(string folder)
        {
            var lists = Write(folder);
            // The built-in version is a zipped asset whose JSON names the lists bundlelist,
            // filelist and uilist.
            Put(folder + Module.Path.BuiltinVersion, Zip("Assets/" + Module.Path.VersionAsset, string.Format(
                "{{\"version\":{0},\"bundlelist\":\"{1}\",\"filelist\":\"{2}\",\"uilist\":\"{3}\",\"runtime\":\"{4}\"}}",
                version, lists[0], lists[1], lists[2], lists[3])));
        }

        public void External(string folder)
        {
            var lists = Write(folder);
            // The update source's version is plain JSON, not zipped, and uses the shorter names
            // bundle, file and ui.
            Put(folder + Module.Path.ExternalVersion, Encoding.UTF8.GetBytes(string.Format(
                "{{\"version\":{0},\"bundle\":\"{1}\",\"file\":\"{2}\",\"ui\":\"{3}\",\"runtime\":\"{4}\"}}",
                version, lists[0], lists[1], lists[2], lists[3])));
        }
    }
}

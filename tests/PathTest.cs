using System.Collections.Generic;
using System.IO;
using System.Linq;
using FairyGUI;
using Module;
using TinyMUD;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PathTest
    {
        /// <summary>
        /// The ok button sits at 100,100 inside the ask label with size 100 by 50, so the touches
        /// at 150,125 land on it. The title's {0} is expected to show the number of files to
        /// download.
        /// </summary>
        private const string Update = "<package name=\"更新\"><component name=\"更新\" width=\"720\" height=\"1280\">"
            + "<controller name=\"step\" pages=\"ask,download\"/><label name=\"ask\" width=\"400\" height=\"200\" title=\"{0} files\">"
            + "<button name=\"ok\" x=\"100\" y=\"100\" width=\"100\" height=\"50\"/></label><progress name=\"rate\" y=\"300\" width=\"600\" height=\"40\"/></component></package>";

        private static readonly string Source = Game.Root + "update/";

        // Version 1, and version 2 at Source with one changed bundle, file, UI package and runtime (or none in both).
        private static Game Versions(string runtime = "runtime 2")
        {
            var game = new Game();
            if (runtime == null) game.runtime = null;
            game.bundles["a.png"] = "a";
            game.bundles["b.png"] = "b";
            game.files["x.txt"] = "x";
            game.packages["Update"] = Update;
            game.packages["Other"] = "<package name=\"其他\"/>";
            game.Load();
            UI.Clear();
            game.version = 2;
            game.bundles["a.png"] = "a2";
            game.files["x.txt"] = "x2";
            // Changing files to patches alters the package text and its length, so both of its
            // zips change.
            game.packages["Update"] = Update.Replace("files", "patches");
            game.runtime = runtime;
            game.External(Source);
            // The setting file points the version URL at Source, so downloads read that local
            // folder.
            Game.Put(Module.Path.Persistent + SettingFile.Name, System.Text.Encoding.UTF8.GetBytes("{\"version\": \"file://" + Source + "\"}"));
            return game;
        }

        private static IEnumerable<string> Files(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(delegate (string file) { return file.Substring(folder.Length); });
        }

        [Fact]
        public void CheckVersionListsOnePatchForEachChange()
        {
            Versions();
            var updates = new List<Module.Path.Patch>();
            Async.Create(Module.Path.CheckVersion(updates));
            Game.Frames();

            var lists = Files(Module.Path.Persistent);
            // A changed file is one at Source that is found in neither the streaming nor the
            // persistent folder, leaving out the source's version file.
            var changed = Files(Source).Except(Files(Module.Path.Streaming)).Except(lists).Where(delegate (string file) { return file != Module.Path.ExternalVersion; });
            // Five changes: bundle a.png, file x.txt, the two zips of package Update, and the
            // runtime. Unchanged entries zip to the same bytes and so to the same paths.
            Assert.Equal(5, updates.Count);
            Assert.Equal(changed.OrderBy(delegate (string file) { return file; }), updates.Select(delegate (Module.Path.Patch patch) { return patch.path; }).OrderBy(delegate (string file) { return file; }));
            Assert.All(updates, delegate (Module.Path.Patch patch) { Assert.Equal("file://" + Source + patch.path, patch.url); });
            Assert.Equal(2u, Module.Path.Version);
        }

        [Fact]
        public void FailedDownloadsLogAndStop()
        {
            Versions();
            // Without the source's version file, the check logs a single error and lists nothing.
            System.IO.File.Delete(Source + Module.Path.ExternalVersion);
            var updates = new List<Module.Path.Patch>();
            Assert.Equal(new[] { "版本文件下载失败" }, Game.Errors(delegate
            {
                Async.Create(Module.Path.CheckVersion(updates));
                Game.Frames();
            }));

            Versions();
            // Removing the files folder keeps the version file but loses the file and UI lists
            // stored there. The result is one error and no patches.
            Directory.Delete(Source + "files", true);
            Assert.Equal(new[] { "文件列表文件下载失败" }, Game.Errors(delegate
            {
                Async.Create(Module.Path.CheckVersion(updates));
                Game.Frames();
            }));
            Assert.Empty(updates);

            updates.Add(new Module.Path.Patch { path = "files/none", url = "file://" + Source + "files/none" });
            Assert.Equal(new[] { string.Format("文件 {0} 下载失败", updates[0].url) }, Game.Errors(delegate
            {
                Async.Create(Module.Path.UpdateVersion(updates));
                Game.Frames();
                // The touches press ok so the download starts, and the missing file then logs its
                // URL.
                Stage.inst.Touch(0, 150, 125, TouchPhase.Began);
                Stage.inst.Touch(0, 150, 125, TouchPhase.Ended);
                Game.Frames();
            }));
        }

        [Fact]
        public void UpdateAsksDownloadsAndSavesTheVersion()
        {
            // No runtime in either version, so four files are asked for rather than five.
            Versions(null);
            new GameObject("Launcher").AddComponent<Launcher>();
            Game.Frames();
            var update = UI.GetUI("更新", "更新");
            Assert.True(update.visible);
            Assert.Equal("4 files", update.GetChild("ask").asLabel.title);
            // The new version is not saved before ok is pressed.
            Assert.False(System.IO.File.Exists(Module.Path.Persistent + Module.Path.ExternalVersion));

            Stage.inst.Touch(0, 150, 125, TouchPhase.Began);
            Stage.inst.Touch(0, 150, 125, TouchPhase.Ended);
            Game.Frames();
            var rate = update.GetChild("rate").asProgress;
            // The progress bar ends with every file done out of the total.
            Assert.Equal(4, rate.value);
            Assert.Equal(4, rate.max);
            Assert.False(update.visible);
            Assert.Empty(Files(Source).Except(Files(Module.Path.Streaming)).Except(Files(Module.Path.Persistent)));

            // Reloading now picks up version 2 from the saved external version.
            Module.Path.LoadVersion();
            Assert.Equal(2u, Module.Path.Version);
        }

        [Fact]
        public void LoadVersionTakesOnlyANewerCompleteExternalVersion()
        {
            var game = new Game();
            game.Load();
            var builtin = Module.Path.BundleList;
            // Each of these is rejected in turn: a version not newer than 1, a version 2 without
            // its other lists and runtime, and text that is not JSON. Each leaves version 1 and
            // the built-in bundle list in place.
            foreach (var text in new[] { "{\"version\":1,\"bundle\":\"AA==\",\"file\":\"AA==\",\"ui\":\"AA==\",\"runtime\":\"AA==\"}", "{\"version\":2,\"bundle\":\"AA==\"}", "not json" })
            {
                System.IO.File.WriteAllText(Module.Path.Persistent + Module.Path.ExternalVersion, text);
                Module.Path.LoadVersion();
                Assert.Equal(1u, Module.Path.Version);
                Assert.Equal(builtin, Module.Path.BundleList);
            }
        }

        [Fact]
        public void HashesIgnoreCaseAndSlashKind()
        {
            Assert.Equal(Module.Path.FNV("assets/ui/a.png"), Module.Path.FNV("Assets\\UI\\A.PNG"));
            Assert.NotEqual(Module.Path.FNV("a"), Module.Path.FNV("b"));
            Assert.Equal(0xe40c292cu, Module.Path.FNV("a"));
            Assert.Equal("0aff10", Module.Path.GetHashPath(new byte[] { 0x0a, 0xff, 0x10 }));
            // Without a key the path is the hash as lowercase hex. With a key, the hex sits under
            // two folder names.
            Assert.Equal("62/2e/0aff", Module.Path.GetHashPath(0x12345678u, new byte[] { 0x0a, 0xff }));
        }
    }
}

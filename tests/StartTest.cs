/*
 * Runs the launcher on a prepared game and checks that start-up reads the version, sets the
 * analytics app id, scales the UI by 2 on a 1440×2560 screen and loads the update package.
 */
using FairyGUI;
using Module;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTest
    {
        [Fact]
        public void StartLoadsTheVersionStartsAnalyticsSizesTheUIAndLoadsPackages()
        {
            var game = new Game();
            game.packages["Update"] = "<package name=\"更新\"><component name=\"更新\"/></package>";
            game.Load();
            game.version = 3;
            game.Builtin(Module.Path.Streaming);
            // Removes packages and clears the app id so the assertions see only what the launcher
            // sets.
            UIPackage.RemoveAllPackages();
            TalkingDataGA.appId = null;
            Screen.SetResolution(1440, 2560, true);

            new GameObject("Launcher").AddComponent<Launcher>();
            Game.Frames();
            Assert.Equal(3u, Module.Path.Version);
            Assert.Equal(Custom.GAAppId, TalkingDataGA.appId);
            Assert.Equal(2f, UIContentScaler.scaleFactor);
            Assert.NotNull(UI.GetUI("更新", "更新"));
            // Restores 720×1280 for the tests that follow.
            Screen.SetResolution(720, 1280, true);
            Game.Frames();
        }
    }
}

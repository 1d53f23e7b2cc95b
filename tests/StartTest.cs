using FairyGUI;
using Module;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTest
    {
        [Fact]
        public void StartLoadsVersionStartsAnalyticsSizesAndLoadsPackages()
        {
            var game = new Game();
            game.packages["Update"] = "<package name=\"更新\"><component name=\"更新\" width=\"720\" height=\"1280\"/></package>";
            game.Builtin(Module.Path.Streaming);
            new GameObject("Launcher").AddComponent<Launcher>();
            PlayerLoop.Frame();
            Assert.Equal(1u, Module.Path.Version);
            Assert.Equal(Custom.GAAppId, TalkingDataGA.appId);
            Assert.Equal(Custom.FrameRate, Application.targetFrameRate);
            Assert.Equal(1f, UIContentScaler.scaleFactor);
            Assert.NotNull(UI.GetUI("更新", "更新"));
        }
    }
}

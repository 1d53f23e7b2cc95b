/*
 * Exercises the UI module against one XML package, loaded the way start-up loads it. The shared
 * Load helper resets cached UI and fixes a 720×1280 screen with the standard scale limits. Each
 * test then checks one area: caching, windows, extensions, layout, joysticks, resources, popups,
 * coordinates, tweens and entity display. Game.Frames advances deferred work, so assertions on
 * transitions, resizes or loading follow it. Tests that change the screen, the scale factor or
 * static event handlers put them back before returning.
 */
using System.Linq;
using System.Security.Cryptography;
using FairyGUI;
using Module;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class UITest
    {
        /// <summary>
        /// Layout the tests compute against: 主 fills 720×1280 and holds a 300-square panel at
        /// (100,200), with holder at (10,20) and the icon loader. 窗 has the fade transition and 对话
        /// is a plain 200×100 dialog. 扩 and 等 are empty, and the joystick 定 sits at x=300.
        /// </summary>
        private const string Package = "<package name=\"界面\">"
            + "<component name=\"主\" width=\"720\" height=\"1280\"><component name=\"panel\" x=\"100\" y=\"200\" width=\"300\" height=\"300\" opaque=\"true\">"
            + "<graph name=\"holder\" x=\"10\" y=\"20\" width=\"50\" height=\"50\"/><loader name=\"icon\" x=\"60\" y=\"20\" width=\"50\" height=\"50\" url=\"Assets/logo.png\"/></component></component>"
            + "<component name=\"窗\" width=\"200\" height=\"100\"><transition name=\"fade\"/></component>"
            + "<component name=\"对话\" width=\"200\" height=\"100\"/><component name=\"扩\"/><component name=\"等\"/>"
            + "<component name=\"摇杆\" width=\"200\" height=\"200\" opaque=\"true\"><graph name=\"circle\" x=\"50\" y=\"50\" width=\"100\" height=\"100\"/><graph name=\"thumb\" x=\"75\" y=\"75\" width=\"50\" height=\"50\"/></component>"
            + "<component name=\"定\" x=\"300\" width=\"200\" height=\"200\" opaque=\"true\"><graph name=\"thumb\" x=\"75\" y=\"75\" width=\"50\" height=\"50\"/></component>"
            + "</package>";

        /// <summary>
        /// Empty subclass, so an instance of it proves the type-based extension built the
        /// component.
        /// </summary>
        private class Extended : GComponent
        {
        }

        /// <summary>
        /// Counts Destroy calls so a test can see that a replaced entity is destroyed exactly once.
        /// </summary>
        private class Counted : Entity
        {
            public int destroyed;

            public override void Destroy()
            {
                destroyed++;
                base.Destroy();
            }
        }

        // The package loaded as the start loads it, on a 720×1280 screen.
        private static void Load()
        {
            // The second package gives InitList more than one package, and the bundle paths give
            // the sound and loader tests assets to find.
            var game = new Game();
            game.packages["UI"] = Package;
            game.packages["Other"] = "<package name=\"其他\"><component name=\"x\"/></package>";
            game.bundles["Assets/logo.png"] = "";
            game.bundles["Assets/click.wav"] = "";
            game.Load();
            UI.InitList();
            // Clear drops instances cached by earlier tests, so each test starts from fresh
            // components.
            UI.Clear();
            Screen.SetResolution(720, 1280, true);
            UI.SetStandardSize(Custom.PixelWidth, Custom.PixelHeight);
            UI.SetScaleFactor(Custom.MinFactor, Custom.MaxFactor);
            Game.Frames();
        }

        private static GComponent Panel(GComponent ui)
        {
            return ui.GetChild("panel").asCom;
        }

        [Fact]
        public void InitListAddsEveryPackagePersistentFirst()
        {
            Load();
            var desc = "<package name=\"界面\"><component name=\"主\"><graph name=\"persistent\"/></component></package>";
            // The persistent copy is stored under the hash of the built-in zipped package, and its
            // description adds a persistent graph. Finding that graph after InitList shows the
            // persistent file replaced the built-in one, while 其他 still loads.
            var hash = MD5.HashData(Game.Zip("Assets/UI/UI_fui.bytes", Package));
            Game.Put(Module.Path.Persistent + "files/" + Module.Path.GetHashPath(hash), Game.Zip("Assets/UI/UI_fui.bytes", desc));
            UI.InitList();
            Assert.NotNull(UI.GetUI("界面", "主").GetChild("persistent"));
            Assert.NotNull(UI.GetUI("其他", "x"));
        }

        [Fact]
        public void GetUIKeepsOneInstanceAndInitialisesItOnce()
        {
            Load();
            var inits = 0;
            UI.SetExtension("界面", "主", delegate (GComponent component) { inits++; });
            var ui = UI.GetUI("界面", "主");
            // A second GetUI call returns the same hidden instance under GRoot, named
            // package/component, after only one initialisation.
            Assert.Same(ui, UI.GetUI("界面", "主"));
            Assert.Equal(1, inits);
            Assert.Equal("界面/主", ui.name);
            Assert.Same(GRoot.inst, ui.parent);
            Assert.False(ui.visible);
            // After Clear, the next call builds and initialises a new instance.
            UI.Clear();
            Assert.NotSame(ui, UI.GetUI("界面", "主"));
            Assert.Equal(2, inits);
            Assert.Null(UI.GetUI("界面", "无"));
        }

        [Fact]
        public void WindowsShowWithMaskAndFadeAndAreReused()
        {
            Load();
            var window = UI.GetWindow("界面", "窗");
            window.modal = true;
            var shown = 0;
            var hidden = 0;
            window.AddEventListener("onShow", delegate { shown++; });
            window.AddEventListener("onHide", delegate { hidden++; });
            window.Show();
            // With the fade transition, the window is not yet shown when Show returns; onShow
            // fires only after frames run.
            Assert.Equal(0, shown);
            Game.Frames();
            Assert.Equal(1, shown);
            // Centred on 720×1280: ((720-200)/2, (1280-100)/2) = (260,590).
            Assert.Equal(new Vector2(260, 590), window.xy);
            // A modal window adds a full-screen mask graph whose parent sits one sorting order
            // below the window, so a hit at the corner lands on it.
            var mask = UI.HitTest(5, 5);
            Assert.IsType<GGraph>(mask);
            Assert.Equal(window.sortingOrder - 1, mask.parent.sortingOrder);

            window.Hide();
            Game.Frames();
            Assert.Equal(1, hidden);
            Assert.Null(UI.HitTest(5, 5));
            // Hiding keeps the window for reuse, and the same instance comes back.
            Assert.Same(window, UI.GetWindow("界面", "窗"));

            var plain = UI.GetWindow("界面", "对话");
            plain.AddEventListener("onShow", delegate { shown++; });
            // Without a transition, onShow fires inside Show, bringing the count to 2 at once.
            plain.Show();
            Assert.Equal(2, shown);
            plain.Hide();
            Assert.False(plain.isShowing);
        }

        [Fact]
        public void ComponentsPanelsAndExtensions()
        {
            Load();
            var first = UI.CreateComponent("界面", "对话");
            // Unlike GetUI, CreateComponent builds a new instance on every call.
            Assert.NotSame(first, UI.CreateComponent("界面", "对话"));
            Assert.Equal("界面/对话", first.name);
            Assert.Same(GRoot.inst, first.parent);

            // A panel names its game object package/component, keeps the component's height of 100
            // and renders in world space.
            var panel = UI.CreatePanel("界面", "对话");
            Assert.Equal("界面/对话", panel.gameObject.name);
            Assert.Equal(100, panel.ui.height);
            Assert.Equal(RenderMode.WorldSpace, panel.container.renderMode);

            // Three ways to set an extension: a Bridge.Type, a factory delegate and a type
            // argument. Each call replaces the one before.
            UI.SetExtension("界面", "扩", new Bridge.Type(typeof(Extended)));
            Assert.IsType<Extended>(UI.CreateComponent("界面", "扩"));
            UI.SetExtension("界面", "扩", delegate { return new GButton(); });
            Assert.IsType<GButton>(UI.CreateComponent("界面", "扩"));
            UI.SetExtension<GProgressBar>("界面", "扩");
            Assert.IsType<GProgressBar>(UI.CreateComponent("界面", "扩"));
        }

        [Fact]
        public void UIAreaKeepsItsRatioCentredAndFollowsTheScreen()
        {
            Load();
            var ui = UI.GetUI("界面", "主");
            int[] area = null;
            UI.SizeChanged changed = delegate (int x, int y, int width, int height) { area = new[] { x, y, width, height }; };
            UI.OnSizeChanged += changed;
            // Each row holds the screen width and height, then the expected x, y, width and height
            // of the UI area. For 1080×1280 the area keeps the full height, is 854 wide and is
            // centred at x = (1080-854)/2 = 113. For 2000×720, a width of 1280 is centred at x =
            // 360.
            var screens = new[]
            {
                new[] { 720, 1600, 0, 160, 720, 1280 },
                new[] { 1080, 1280, 113, 0, 854, 1280 },
                new[] { 1280, 720, 0, 0, 1280, 720 },
                new[] { 2000, 720, 360, 0, 1280, 720 },
                new[] { 1280, 1000, 0, 73, 1280, 854 },
                new[] { 720, 1280, 0, 0, 720, 1280 },
            };
            foreach (var screen in screens)
            {
                Screen.SetResolution(screen[0], screen[1], true);
                Game.Frames();
                // Both the OnSizeChanged arguments and the root UI's own bounds must match the
                // area.
                Assert.Equal(screen.Skip(2), area);
                Assert.Equal(screen.Skip(2), new[] { (int)ui.x, (int)ui.y, (int)ui.width, (int)ui.height });
            }

            // A minimum factor of 2 with a maximum of 0.5 narrows the 720×1280 screen to a
            // 640-wide area, centred at x = (720-640)/2 = 40.
            UI.SetScaleFactor(2, 0.5f);
            Game.Frames();
            Assert.Equal(new[] { 40, 0, 640, 1280 }, area);
            Assert.Equal(40, ui.x);
            UI.OnSizeChanged -= changed;
            // Restores the standard factors so later tests lay out as Load set them.
            UI.SetScaleFactor(Custom.MinFactor, Custom.MaxFactor);
            Game.Frames();
        }

        [Fact]
        public void JoystickTurnsTouchesIntoADirection()
        {
            Load();
            float[] direction = null;
            var ended = 0;
            Joystick.Direction move = delegate (float x, float y) { direction = new[] { x, y }; };
            Work end = delegate { ended++; };
            Joystick.OnMove += move;
            Joystick.OnMoveEnd += end;
            // Both components become joysticks; 定 is shifted to x=300 so its touches land apart
            // from 摇杆.
            UI.SetJoystick("界面", "摇杆");
            UI.SetJoystick("界面", "定");
            UI.CreateComponent("界面", "摇杆").visible = true;
            UI.CreateComponent("界面", "定").visible = true;

            // (100,100) is the centre of the 摇杆 circle, and moving 25 to the right gives x = 0.5,
            // a scale of 50 per unit.
            Stage.inst.Touch(1, 100, 100, TouchPhase.Began);
            Stage.inst.Touch(1, 125, 100, TouchPhase.Moved);
            Assert.Equal(0.5f, direction[0], 3);
            Assert.Equal(0f, direction[1], 3);
            // Moving 100 straight up gives (0,1): y points up, and the length stays at 1 though
            // the distance is twice 50.
            Stage.inst.Touch(1, 100, 0, TouchPhase.Moved);
            Assert.Equal(0f, direction[0], 3);
            Assert.Equal(1f, direction[1], 3);
            Stage.inst.Touch(1, 100, 0, TouchPhase.Ended);
            Assert.Equal(1, ended);
            Game.Frames();

            // On 定, a Began touch at x=450 already reports 0.5 to the right, without any move.
            Stage.inst.Touch(2, 450, 100, TouchPhase.Began);
            Assert.Equal(0.5f, direction[0], 3);
            Stage.inst.Touch(2, 450, 100, TouchPhase.Ended);
            Assert.Equal(2, ended);
            Joystick.OnMove -= move;
            Joystick.OnMoveEnd -= end;
        }

        [Fact]
        public void SoundsAndLoaderImagesComeThroughResource()
        {
            Load();
            string message = null;
            UI.Event handler = delegate (string msg) { message = msg; };
            UI.OnEvent += handler;
            Assert.Null(UIConfig.soundLoader("event://open"));
            Assert.Equal("open", message);
            UI.OnEvent -= handler;
            Assert.Equal("click", UIConfig.soundLoader("Assets/click.wav").name);

            // Two loaders on the same url share one texture once frames run.
            var icon = (GLoader)Panel(UI.CreateComponent("界面", "主")).GetChild("icon");
            var other = (GLoader)Panel(UI.CreateComponent("界面", "主")).GetChild("icon");
            Game.Frames();
            var texture = icon.texture;
            Assert.Equal("logo", texture.nativeTexture.name);
            Assert.Same(texture, other.texture);
            // While another loader still uses it, a new loader gets the same texture back.
            icon.Dispose();
            var last = (GLoader)Panel(UI.CreateComponent("界面", "主")).GetChild("icon");
            Assert.Same(texture, last.texture);
            other.Dispose();
            last.Dispose();
            // Once all three loaders are disposed, a new one loads a different texture.
            last = (GLoader)Panel(UI.CreateComponent("界面", "主")).GetChild("icon");
            Game.Frames();
            Assert.NotSame(texture, last.texture);

            // A path with no bundle entry leaves the loader without a texture.
            last.url = "Assets/none.png";
            Game.Frames();
            Assert.Null(last.texture);
        }

        [Fact]
        public void PopupsModalWaitCoordinatesTweensHitsAndEntities()
        {
            Load();
            var ui = UI.GetUI("界面", "主");
            ui.visible = true;
            var panel = Panel(ui);
            var popup = UI.CreateComponent("界面", "对话");
            // The popup opens below panel: x = 100, y = 200 + 300 = 500.
            popup.ShowPopup(panel);
            Assert.Equal(new Vector2(100, 500), popup.xy);
            // Toggling with no target closes the open popup.
            popup.TogglePopup();
            Assert.Null(popup.parent);
            // Passing false opens it above panel: y = 200 - 100 = 100.
            popup.TogglePopup(panel, false);
            Assert.Equal(new Vector2(100, 100), popup.xy);
            UI.HidePopup();
            Assert.Null(popup.parent);

            // Modal wait shows the 等 component named by this url.
            UIConfig.globalModalWaiting = "ui://界面/等";
            UI.ShowModalWait();
            Assert.True(GRoot.inst.modalWaiting);
            UI.CloseModalWait();
            Assert.False(GRoot.inst.modalWaiting);

            // At 1440×2560 the scale factor is 2, so holder's point (1,2) is (110+1, 220+2) in
            // root space and (222,444) on screen.
            Screen.SetResolution(1440, 2560, true);
            Game.Frames();
            var holder = (GGraph)panel.GetChild("holder");
            float x = 1, y = 2;
            holder.LocalToGlobal(ref x, ref y);
            Assert.Equal(new Vector2(222, 444), new Vector2(x, y));
            Assert.Same(holder, UI.HitTest(x, y));
            // Back to local and then to root gives (111,222), without the factor.
            holder.GlobalToLocal(ref x, ref y);
            holder.LocalToRoot(ref x, ref y);
            Assert.Equal(new Vector2(111, 222), new Vector2(x, y));
            // Back to local and then into panel adds holder's offset (10,20), giving (11,22).
            holder.RootToLocal(ref x, ref y);
            holder.TransformPoint(panel, ref x, ref y);
            Assert.Equal(new Vector2(11, 22), new Vector2(x, y));
            Screen.SetResolution(720, 1280, true);

            var moved = false;
            // The callback and the final position show the 0.1 s tween finished within the frames
            // run.
            holder.TweenMove(5, 6, 0.1f, delegate { moved = true; });
            Game.Frames();
            Assert.True(moved);
            Assert.Equal(new Vector2(5, 6), holder.xy);

            var first = new Counted();
            // Show wraps the entity's game object in a GoWrapper, which becomes holder's display
            // object.
            holder.Show(first);
            Assert.Same(first.gameObject, ((GoWrapper)holder.displayObject).wrapTarget);
            // Showing another entity with true destroys the one shown before.
            holder.Show(new Counted(), true);
            Assert.Equal(1, first.destroyed);
            // On a freshly created graph, Show leaves the display object unwrapped.
            var loose = new GGraph();
            loose.Show(first);
            Assert.IsNotType<GoWrapper>(loose.displayObject);
        }
    }
}

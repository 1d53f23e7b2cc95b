// Stand-in for FairyGUI's root, stage and packages: the root scales the design size to the screen,
// the stage hit-tests and takes touches from the host, packages are read from a desc bundle's XML.
using System;
using System.Collections.Generic;
using FairyGUI.Utils;
using UnityEngine;

namespace FairyGUI
{
    public enum FitScreen { None }

    public static class StageCamera
    {
        public static int screenSizeVer = 1;
    }

    public static class UIContentScaler
    {
        public static float scaleFactor = 1;
    }

    public static class UIConfig
    {
        public delegate AudioClip SoundLoader(string url);

        public static SoundLoader soundLoader;
        public static string globalModalWaiting;
        public static string defaultFont = string.Empty;
    }

    public static class UIObjectFactory
    {
        public delegate GComponent GComponentCreator();
        public delegate GLoader GLoaderCreator();

        private static readonly Dictionary<string, GComponentCreator> extensions = new Dictionary<string, GComponentCreator>();
        private static GLoaderCreator loaderCreator;

        public static void SetPackageItemExtension(string url, GComponentCreator creator)
        {
            extensions[url] = creator;
        }

        public static void SetLoaderExtension(GLoaderCreator creator)
        {
            loaderCreator = creator;
        }

        internal static GComponent NewComponent(string url)
        {
            GComponentCreator creator;
            return extensions.TryGetValue(url, out creator) ? creator() : new GComponent();
        }

        internal static GLoader NewLoader()
        {
            return loaderCreator != null ? loaderCreator() : new GLoader();
        }
    }

    public class UIPackage
    {
        private static readonly Dictionary<string, UIPackage> packages = new Dictionary<string, UIPackage>();
        private readonly Dictionary<string, XML> items = new Dictionary<string, XML>();
        public readonly string name;

        private UIPackage(string name)
        {
            this.name = name;
        }

        // <package name="..."><component name="..." width="..." height="...">children</component></package>
        public static UIPackage AddPackage(AssetBundle desc, AssetBundle res)
        {
            // The res bundle is never read, so the package's images and sounds are not loaded,
            // unlike FairyGUI, which takes them from that bundle.
            var xml = new XML(desc.LoadAsset<TextAsset>(desc.GetAllAssetNames()[0]).text);
            desc.Unload(true);
            var package = new UIPackage(xml.GetAttribute("name"));
            foreach (var item in xml.Elements())
                package.items[item.GetAttribute("name")] = item;
            packages[package.name] = package;
            return package;
        }

        public static void RemoveAllPackages()
        {
            packages.Clear();
        }

        public static string GetItemURL(string pkgName, string resName)
        {
            return "ui://" + pkgName + "/" + resName;
        }

        public static GObject CreateObject(string pkgName, string resName)
        {
            UIPackage package;
            XML xml;
            if (!packages.TryGetValue(pkgName, out package) || !package.items.TryGetValue(resName, out xml))
                return null;
            var component = UIObjectFactory.NewComponent(GetItemURL(pkgName, resName));
            component.Setup(xml);
            component.ConstructFromXML(xml);
            return component;
        }

        public static GObject CreateObjectFromURL(string url)
        {
            var slash = url.IndexOf('/', 5);
            return url.StartsWith("ui://") && slash > 0 ? CreateObject(url.Substring(5, slash - 5), url.Substring(slash + 1)) : null;
        }
    }

    public class UIPanel : MonoBehaviour
    {
        public string packageName;
        public string componentName;
        public FitScreen fitScreen;
        public readonly Container container = new Container();

        public GComponent ui { get; private set; }

        public void CreateUI()
        {
            ui = UIPackage.CreateObject(packageName, componentName) as GComponent;
        }
    }

    public class GRoot : GComponent
    {
        private static GRoot _inst;
        private readonly List<GObject> popups = new List<GObject>();
        private GObject modalWait;
        private int designWidth, designHeight;

        public static GRoot inst
        {
            get
            {
                if (_inst == null)
                {
                    _inst = new GRoot { name = "GRoot" };
                    _inst.ApplyScale();
                    new GameObject("Stage").AddComponent<StageEngine>();
                }
                return _inst;
            }
        }

        public bool modalWaiting
        {
            get { return modalWait != null && modalWait.parent != null; }
        }

        public void SetContentScaleFactor(int designResolutionX, int designResolutionY)
        {
            designWidth = designResolutionX;
            designHeight = designResolutionY;
            ApplyScale();
        }

        // Matches the design size to the screen by width or height, whichever fits; a design of
        // the other orientation is turned first.
        internal void ApplyScale()
        {
            if (designWidth > 0 && designHeight > 0 && Screen.width > 0 && Screen.height > 0)
            {
                var turned = (Screen.width > Screen.height) != (designWidth > designHeight);
                var dx = turned ? designHeight : designWidth;
                var dy = turned ? designWidth : designHeight;
                UIContentScaler.scaleFactor = Math.Min(Screen.width / (float)dx, Screen.height / (float)dy);
            }
            SetSize(Screen.width / UIContentScaler.scaleFactor, Screen.height / UIContentScaler.scaleFactor);
        }

        internal override Vector2 ToParent(Vector2 pt)
        {
            return pt * UIContentScaler.scaleFactor;
        }

        internal override Vector2 FromParent(Vector2 pt)
        {
            return pt * (1 / UIContentScaler.scaleFactor);
        }

        public void ShowPopup(GObject popup)
        {
            ShowPopup(popup, null, true);
        }

        public void ShowPopup(GObject popup, GObject target)
        {
            ShowPopup(popup, target, true);
        }

        // Below the target (above it when not downward), or at the last touch without one.
        public void ShowPopup(GObject popup, GObject target, bool downward)
        {
            var pt = target == null
                ? GlobalToLocal(Stage.inst.touchPosition)
                : target.LocalToRoot(new Vector2(0, downward ? target.height : -popup.height), this);
            // The popup goes exactly at this point. Nothing here moves it back onto the screen or
            // flips it above the target when it would run off the bottom, as FairyGUI does.
            popup.SetXY(pt.x, pt.y);
            AddChild(popup);
            if (!popups.Contains(popup)) popups.Add(popup);
        }

        public void TogglePopup(GObject popup)
        {
            TogglePopup(popup, null, true);
        }

        public void TogglePopup(GObject popup, GObject target)
        {
            TogglePopup(popup, target, true);
        }

        public void TogglePopup(GObject popup, GObject target, bool downward)
        {
            if (popups.Contains(popup))
                HidePopup(popup);
            else
                ShowPopup(popup, target, downward);
        }

        public void HidePopup()
        {
            foreach (var popup in popups.ToArray()) HidePopup(popup);
        }

        public void HidePopup(GObject popup)
        {
            if (popups.Remove(popup)) RemoveChild(popup);
        }

        public void ShowModalWait()
        {
            if (modalWait == null && UIConfig.globalModalWaiting != null)
                modalWait = UIPackage.CreateObjectFromURL(UIConfig.globalModalWaiting);
            if (modalWait == null) return;
            modalWait.SetSize(width, height);
            modalWait.sortingOrder = int.MaxValue;
            AddChild(modalWait);
        }

        public void CloseModalWait()
        {
            if (modalWait != null) RemoveChild(modalWait);
        }

        private class StageEngine : MonoBehaviour
        {
            private int width, height;

            private void Update()
            {
                if (width == Screen.width && height == Screen.height) return;
                width = Screen.width;
                height = Screen.height;
                StageCamera.screenSizeVer++;
                GRoot.inst.ApplyScale();
            }
        }
    }

    public class Stage : EventDispatcher
    {
        private static Stage _inst;
        private GObject touchTarget;
        public Vector2 touchPosition;

        public static Stage inst
        {
            get
            {
                if (_inst == null) _inst = new Stage();
                return _inst;
            }
        }

        public EventListener onTouchMove
        {
            get { return Listener("onTouchMove"); }
        }

        public EventListener onTouchEnd
        {
            get { return Listener("onTouchEnd"); }
        }

        public DisplayObject HitTest(Vector2 stagePoint, bool forTouch)
        {
            var root = GRoot.inst;
            var hit = root.HitTest(root.GlobalToLocal(stagePoint));
            return hit == null ? null : hit.displayObject;
        }

        // A touch from the host, at screen pixels from the top left.
        public void Touch(int touchId, float x, float y, TouchPhase phase)
        {
            touchPosition = new Vector2(x, y);
            var evt = new InputEvent { touchId = touchId, x = x, y = y };
            var hit = HitTest(touchPosition, true);
            var target = hit == null ? null : hit.gOwner;
            // A touch that begins outside an open popup leaves the popup shown here, whereas
            // FairyGUI's root closes such popups on touch begin.
            if (phase == TouchPhase.Began)
            {
                touchTarget = target;
                Bubble(target, "onTouchBegin", evt);
            }
            else if (phase == TouchPhase.Moved)
            {
                onTouchMove.Call(evt);
            }
            else
            {
                onTouchEnd.Call(evt);
                if (target == touchTarget) Bubble(target, "onClick", evt);
                touchTarget = null;
            }
        }

        private static void Bubble(GObject target, string type, InputEvent evt)
        {
            for (var obj = target; obj != null; obj = obj.parent)
                obj.Listener(type).Call(evt);
        }
    }
}

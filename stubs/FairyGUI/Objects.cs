// Stand-in for FairyGUI's UI objects: events, objects whose coordinates add up through their parents,
// components built from a package's XML, labels, buttons, progress bars, graphs, loaders and windows.
using System.Collections.Generic;
using DG.Tweening;
using FairyGUI.Utils;
using UnityEngine;

namespace FairyGUI
{
    public delegate void EventCallback0();
    public delegate void EventCallback1(EventContext context);
    public delegate void PlayCompleteCallback();

    public enum RelationType { Size = 14 }

    public class EventContext
    {
        public object data;
    }

    public class InputEvent
    {
        public int touchId;
        public float x, y;
    }

    public class EventListener
    {
        private EventCallback0 callback0;
        private EventCallback1 callback1;

        public void Add(EventCallback0 callback)
        {
            callback0 += callback;
        }

        public void Add(EventCallback1 callback)
        {
            callback1 += callback;
        }

        public void Remove(EventCallback1 callback)
        {
            callback1 -= callback;
        }

        internal void Call(object data)
        {
            if (callback1 != null) callback1(new EventContext { data = data });
            if (callback0 != null) callback0();
        }
    }

    public class EventDispatcher
    {
        private readonly Dictionary<string, EventListener> listeners = new Dictionary<string, EventListener>();

        public void AddEventListener(string strType, EventCallback0 callback)
        {
            Listener(strType).Add(callback);
        }

        public void DispatchEvent(string strType)
        {
            Listener(strType).Call(null);
        }

        internal EventListener Listener(string type)
        {
            EventListener listener;
            if (!listeners.TryGetValue(type, out listener))
            {
                listener = new EventListener();
                listeners.Add(type, listener);
            }
            return listener;
        }
    }

    public class DisplayObject
    {
        public GObject gOwner;
    }

    public class Container : DisplayObject
    {
        public RenderMode renderMode;
        public bool fairyBatching;
        public bool touchable = true;
    }

    public class GoWrapper : DisplayObject
    {
        public GameObject wrapTarget;
        public bool supportStencil;

        public virtual void Dispose()
        {
            wrapTarget = null;
        }
    }

    public class Relations
    {
        private readonly List<KeyValuePair<GObject, RelationType>> items = new List<KeyValuePair<GObject, RelationType>>();

        internal void Add(GObject target, RelationType type)
        {
            items.Add(new KeyValuePair<GObject, RelationType>(target, type));
        }

        internal bool Contains(GObject target, RelationType type)
        {
            return items.Contains(new KeyValuePair<GObject, RelationType>(target, type));
        }

        public void CopyFrom(Relations source)
        {
            ClearAll();
            items.AddRange(source.items);
        }

        public void ClearAll()
        {
            items.Clear();
        }
    }

    public class GObject : EventDispatcher
    {
        public string name = string.Empty;
        public bool visible = true;
        public float rotation;
        public int sortingOrder;
        public DisplayObject displayObject;
        public readonly Relations relations = new Relations();
        private float _x, _y, _width, _height, _pivotX, _pivotY;
        private bool _pivotAsAnchor;

        public GObject()
        {
            displayObject = new DisplayObject { gOwner = this };
        }

        public GComponent parent { get; internal set; }

        public float x
        {
            get { return _x; }
            set { SetXY(value, _y); }
        }

        public float y
        {
            get { return _y; }
            set { SetXY(_x, value); }
        }

        public Vector2 xy
        {
            get { return new Vector2(_x, _y); }
            set { SetXY(value.x, value.y); }
        }

        public float width
        {
            get { return _width; }
            set { SetSize(value, _height); }
        }

        public float height
        {
            get { return _height; }
            set { SetSize(_width, value); }
        }

        public GComponent asCom
        {
            get { return this as GComponent; }
        }

        public GLabel asLabel
        {
            get { return this as GLabel; }
        }

        public GButton asButton
        {
            get { return this as GButton; }
        }

        public GProgressBar asProgress
        {
            get { return this as GProgressBar; }
        }

        public EventListener onClick
        {
            get { return Listener("onClick"); }
        }

        public EventListener onTouchBegin
        {
            get { return Listener("onTouchBegin"); }
        }

        public void SetXY(float xv, float yv)
        {
            _x = xv;
            _y = yv;
        }

        public virtual void SetSize(float wv, float hv)
        {
            _width = wv;
            _height = hv;
        }

        public void SetPivot(float xv, float yv, bool asAnchor)
        {
            _pivotX = xv;
            _pivotY = yv;
            _pivotAsAnchor = asAnchor;
        }

        public void AddRelation(GObject target, RelationType relationType)
        {
            relations.Add(target, relationType);
        }

        internal virtual Vector2 ToParent(Vector2 pt)
        {
            return _pivotAsAnchor
                ? new Vector2(pt.x + _x - _pivotX * _width, pt.y + _y - _pivotY * _height)
                : new Vector2(pt.x + _x, pt.y + _y);
        }

        internal virtual Vector2 FromParent(Vector2 pt)
        {
            var origin = ToParent(Vector2.zero);
            return new Vector2(pt.x - origin.x, pt.y - origin.y);
        }

        /// <summary>
        /// Only positions and anchored pivots are applied here; FairyGUI's LocalToGlobal also
        /// applies rotation and scale.
        /// </summary>
        public Vector2 LocalToGlobal(Vector2 pt)
        {
            for (GObject obj = this; obj != null; obj = obj.parent)
                pt = obj.ToParent(pt);
            return pt;
        }

        public Vector2 GlobalToLocal(Vector2 pt)
        {
            return FromParent(parent == null ? pt : parent.GlobalToLocal(pt));
        }

        public Vector2 LocalToRoot(Vector2 pt, GRoot r)
        {
            return r.GlobalToLocal(LocalToGlobal(pt));
        }

        public Vector2 RootToLocal(Vector2 pt, GRoot r)
        {
            return GlobalToLocal(r.LocalToGlobal(pt));
        }

        public Vector2 TransformPoint(Vector2 pt, GObject targetSpace)
        {
            return targetSpace.GlobalToLocal(LocalToGlobal(pt));
        }

        /// <summary>
        /// The duration is ignored here and the object jumps to endValue a frame later, whereas
        /// FairyGUI moves it gradually over duration seconds.
        /// </summary>
        public Tweener TweenMove(Vector2 endValue, float duration)
        {
            return DOVirtual.DelayedCall(duration, delegate { xy = endValue; });
        }

        public void RemoveFromParent()
        {
            if (parent != null) parent.RemoveChild(this);
        }

        /// <summary>
        /// This stub only detaches the object from its parent; FairyGUI's Dispose also removes
        /// listeners and relations and disposes the display object.
        /// </summary>
        public virtual void Dispose()
        {
            RemoveFromParent();
        }

        internal virtual void Setup(XML xml)
        {
            name = xml.GetAttribute("name") ?? string.Empty;
            SetXY(xml.GetAttributeFloat("x", 0), xml.GetAttributeFloat("y", 0));
            SetSize(xml.GetAttributeFloat("width", 0), xml.GetAttributeFloat("height", 0));
            visible = xml.GetAttribute("visible") != "false";
        }
    }

    public class GComponent : GObject
    {
        private readonly List<GObject> children = new List<GObject>();
        private readonly List<Controller> controllers = new List<Controller>();
        private readonly List<Transition> transitions = new List<Transition>();
        public bool fairyBatching;
        public bool opaque;

        public int numChildren
        {
            get { return children.Count; }
        }

        public GObject GetChildAt(int index)
        {
            return children[index];
        }

        public GObject AddChild(GObject child)
        {
            child.RemoveFromParent();
            children.Add(child);
            child.parent = this;
            return child;
        }

        public void RemoveChild(GObject child)
        {
            if (children.Remove(child)) child.parent = null;
        }

        public GObject GetChild(string name)
        {
            return children.Find(delegate (GObject child) { return child.name == name; });
        }

        public Controller GetController(string name)
        {
            return controllers.Find(delegate (Controller controller) { return controller.name == name; });
        }

        public Transition GetTransition(string name)
        {
            return transitions.Find(delegate (Transition transition) { return transition.name == name; });
        }

        public override void SetSize(float wv, float hv)
        {
            var dw = wv - width;
            var dh = hv - height;
            base.SetSize(wv, hv);
            foreach (var child in children)
                if (child.relations.Contains(this, RelationType.Size)) child.SetSize(child.width + dw, child.height + dh);
        }

        public override void Dispose()
        {
            foreach (var child in children.ToArray()) child.Dispose();
            base.Dispose();
        }

        internal override void Setup(XML xml)
        {
            base.Setup(xml);
            var attribute = xml.GetAttribute("opaque");
            if (attribute != null) opaque = attribute == "true";
        }

        // Children (component, label, button, progress, graph, loader), controllers and transitions.
        public virtual void ConstructFromXML(XML xml)
        {
            foreach (var element in xml.Elements())
            {
                switch (element.name)
                {
                    case "controller":
                        controllers.Add(new Controller(element.GetAttribute("name"), element.GetAttribute("pages").Split(',')));
                        break;
                    case "transition":
                        transitions.Add(new Transition(element.GetAttribute("name")));
                        break;
                    default:
                        AddChild(Build(element));
                        break;
                }
            }
        }

        private static GObject Build(XML xml)
        {
            GObject obj;
            switch (xml.name)
            {
                case "label":
                    obj = new GLabel();
                    break;
                case "button":
                    obj = new GButton();
                    break;
                case "progress":
                    obj = new GProgressBar();
                    break;
                case "graph":
                    obj = new GGraph();
                    break;
                case "loader":
                    obj = UIObjectFactory.NewLoader();
                    break;
                default:
                    obj = new GComponent();
                    break;
            }
            obj.Setup(xml);
            var component = obj as GComponent;
            if (component != null) component.ConstructFromXML(xml);
            return obj;
        }

        // The deepest visible, touchable object under a point in this component's space.
        internal GObject HitTest(Vector2 pt)
        {
            var sorted = new List<GObject>(children);
            sorted.Sort(delegate (GObject a, GObject b)
            {
                return a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder) : children.IndexOf(a).CompareTo(children.IndexOf(b));
            });
            for (var i = sorted.Count - 1; i >= 0; --i)
            {
                var child = sorted[i];
                var local = child.FromParent(pt);
                if (!child.visible || local.x < 0 || local.y < 0 || local.x >= child.width || local.y >= child.height)
                    continue;
                var component = child as GComponent;
                var hit = component == null ? child : component.HitTest(local);
                if (hit != null) return hit;
            }
            return opaque ? this : null;
        }
    }

    public class Controller
    {
        public readonly string name;
        private readonly string[] pages;

        public Controller(string name, string[] pages)
        {
            this.name = name;
            this.pages = pages;
        }

        public int selectedIndex { get; set; }

        public string selectedPage
        {
            get { return pages[selectedIndex]; }
            set { selectedIndex = System.Array.IndexOf(pages, value); }
        }

        public bool HasPage(string aName)
        {
            return System.Array.IndexOf(pages, aName) >= 0;
        }
    }

    // Plays in no time: the callback comes on the next frame.
    public class Transition
    {
        public readonly string name;

        public Transition(string name)
        {
            this.name = name;
        }

        public void Play(PlayCompleteCallback onComplete)
        {
            DOVirtual.DelayedCall(0, delegate { onComplete(); });
        }

        /// <summary>
        /// This stub plays forward, just like Play, whereas FairyGUI plays the transition backward.
        /// </summary>
        public void PlayReverse(PlayCompleteCallback onComplete)
        {
            Play(onComplete);
        }
    }

    public class GLabel : GComponent
    {
        public string title;

        public GLabel()
        {
            opaque = true;
        }

        internal override void Setup(XML xml)
        {
            base.Setup(xml);
            title = xml.GetAttribute("title");
        }
    }

    public class GButton : GLabel
    {
    }

    public class GProgressBar : GComponent
    {
        public double max = 100;
        public double value;

        public GProgressBar()
        {
            opaque = true;
        }

        internal override void Setup(XML xml)
        {
            base.Setup(xml);
            max = xml.GetAttributeFloat("max", 100);
            value = xml.GetAttributeFloat("value", 0);
        }
    }

    public class GGraph : GObject
    {
        public Color color;

        /// <summary>
        /// The line size and line colour are ignored here, whereas FairyGUI also draws the outline.
        /// </summary>
        public void DrawRect(float aWidth, float aHeight, int lineSize, Color lineColor, Color fillColor)
        {
            SetSize(aWidth, aHeight);
            color = fillColor;
        }

        public void SetNativeObject(DisplayObject obj)
        {
            displayObject = obj ?? new DisplayObject();
            displayObject.gOwner = this;
        }

        public override void Dispose()
        {
            var wrapper = displayObject as GoWrapper;
            base.Dispose();
            if (wrapper != null) wrapper.Dispose();
        }
    }

    public class NTexture
    {
        public readonly Texture2D nativeTexture;
        public int refCount;

        public NTexture(Texture2D texture)
        {
            nativeTexture = texture;
        }
    }

    public class GLoader : GObject
    {
        private string _url;

        public NTexture texture { get; private set; }

        public string url
        {
            get { return _url; }
            set
            {
                if (_url == value) return;
                ClearContent();
                _url = value;
                if (!string.IsNullOrEmpty(_url)) LoadExternal();
            }
        }

        // No built-in resources here: only an extension can load an image.
        protected virtual void LoadExternal()
        {
            onExternalLoadFailed();
        }

        protected virtual void FreeExternal(NTexture texture)
        {
        }

        protected void onExternalLoadSuccess(NTexture texture)
        {
            this.texture = texture;
        }

        protected void onExternalLoadFailed()
        {
            texture = null;
        }

        public override void Dispose()
        {
            ClearContent();
            base.Dispose();
        }

        internal override void Setup(XML xml)
        {
            base.Setup(xml);
            url = xml.GetAttribute("url");
        }

        private void ClearContent()
        {
            if (texture == null) return;
            var old = texture;
            texture = null;
            FreeExternal(old);
        }
    }

    public class Window : GComponent
    {
        private GComponent _contentPane;
        public bool modal;

        public GComponent contentPane
        {
            get { return _contentPane; }
            set
            {
                _contentPane = value;
                AddChild(value);
                SetSize(value.width, value.height);
            }
        }

        public bool isShowing
        {
            get { return parent != null; }
        }

        /// <summary>
        /// The modal field is never read in this stub, whereas FairyGUI shows a modal layer behind
        /// a modal window.
        /// </summary>
        public void Show()
        {
            if (isShowing) return;
            GRoot.inst.AddChild(this);
            DoShowAnimation();
        }

        public void Hide()
        {
            if (isShowing) DoHideAnimation();
        }

        public void HideImmediately()
        {
            if (!isShowing) return;
            RemoveFromParent();
            OnHide();
        }

        public void Center()
        {
            SetXY((int)((GRoot.inst.width - width) / 2), (int)((GRoot.inst.height - height) / 2));
        }

        protected virtual void DoShowAnimation()
        {
            OnShown();
        }

        protected virtual void DoHideAnimation()
        {
            HideImmediately();
        }

        protected virtual void OnShown()
        {
        }

        protected virtual void OnHide()
        {
        }
    }
}

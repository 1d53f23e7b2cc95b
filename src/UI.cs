/*
 * Loads UI packages from asset bundles, preferring a copy under the persistent folder over the
 * streaming one. It hands out cached full-screen components, pooled windows, modal masks and
 * world-space panels through a lazily created Manager MonoBehaviour that persists across scene
 * loads. The Manager recomputes a letterboxed content rect whenever the stage screen-size version
 * or the scale-factor version changes, resizes attached UIs and masks, and raises OnSizeChanged.
 * Initialize callbacks registered per "pkg/res" run when a component or window is newly created.
 * The file also provides a touch joystick component, a refcounted texture loader, a GGraph wrapper
 * for showing an Entity, and popup and coordinate extension helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DG.Tweening;

using FairyGUI;
using FairyGUI.Utils;
using UnityEngine;
using Bridge;

namespace Module {
	[Export]
	public static class UI {
		[NotExport]
		public const string DIR = "files";

		/// <summary>
		/// The two 16-byte buffers are reused for every entry in Load, so a loader that keeps them
		/// past the call must copy them.
		/// </summary>
		public delegate void Loader(uint name, byte[] desc, byte[] res);
		public delegate void Initialize(GComponent component);
		public delegate void Event(string msg);
		/// <summary>
		/// Arguments are the content rect computed by Manager.HandleScreenSizeChanged, in GRoot
		/// units.
		/// </summary>
		public delegate void SizeChanged(int offsetx, int offsety, int width, int height);
		public static event Event OnEvent;
		public static event SizeChanged OnSizeChanged;

		/// <summary>
		/// Both roots end in "files/" (set in the static constructor), and hash paths are appended
		/// to them directly.
		/// </summary>
		private static readonly string Streaming;
		private static readonly string Persistent;

		[NotExport]
		public static void InitList() {
			UIPackage.RemoveAllPackages();
			if (Path.UIList == null)
				return;
			UIPackage.RemoveAllPackages();
			Load(Path.UIList, delegate(uint name, byte[] desc, byte[] res) {
				UIPackage.AddPackage(LoadAssetBundle(desc), LoadAssetBundle(res));
			});
		}

		/// <summary>
		/// Reads the list bundle (persistent copy first, else streaming), copies the text asset
		/// bytes, then unloads the bundle. Each record is a 4-byte uint name followed by two
		/// 16-byte hashes, 36 bytes in all, so a 72-byte list yields two loader calls. A short hash
		/// read ends the loop, and fewer than 4 bytes left for the name throws
		/// EndOfStreamException, which is caught, so a truncated tail is ignored.
		/// </summary>
		public static void Load(byte[] list, Loader loader) {
			var path = Path.GetHashPath(list);
			var persistent = Persistent + path;
			var bundle = System.IO.File.Exists(persistent)
				? AssetBundle.LoadFromFile(persistent)
				: AssetBundle.LoadFromFile(Streaming + path);
			var bytes = bundle.LoadAsset<TextAsset>("Assets/" + Path.ListAsset).bytes;
			bundle.Unload(true);

			var stream = new MemoryStream(bytes);
			stream.Seek(0, SeekOrigin.Begin);
			using (var reader = new BinaryReader(stream)) {
				var desc = new byte[16];
				var res  = new byte[16];
				for (;;) {
					try {
						var name = reader.ReadUInt32(); // name
						if (reader.Read(desc, 0, 16) < 16) // hash for desc
							break;
						if (reader.Read(res, 0, 16) < 16) // hash for res
							break;
						loader(name, desc, res);
					} catch (EndOfStreamException) {
						break;
					}
				}
			}
		}

		/// <summary>
		/// Uses the same persistent-then-streaming lookup as Load, but returns the bundle still
		/// loaded for UIPackage.AddPackage.
		/// </summary>
		private static AssetBundle LoadAssetBundle(byte[] bytes) {
			var path = Path.GetHashPath(bytes);
			var persistent = Persistent + path;
			return System.IO.File.Exists(persistent)
				? AssetBundle.LoadFromFile(persistent)
				: AssetBundle.LoadFromFile(Streaming + path);
		}

		/// <summary>
		/// Sets the design resolution on GRoot, which determines UIContentScaler.scaleFactor read
		/// by HandleScreenSizeChanged.
		/// </summary>
		public static void SetStandardSize(int x, int y) {
			GRoot.inst.SetContentScaleFactor(x, y);
		}
		
		/// <summary>
		/// Bounds on the short-side/long-side ratio of the content rect. The defaults 0 and 1 never
		/// clamp, because that ratio is always within them.
		/// </summary>
		private static float MinFactor = 0;
		private static float MaxFactor = 1;
		/// <summary>
		/// Starts at 1 so it differs from a fresh Manager; each bump makes Manager.Update
		/// re-layout.
		/// </summary>
		private static int FactorVer  = 1;
		/// <summary>
		/// A value above 1 is read as long/short and inverted, so (16/9, 4/3) become about (0.5625,
		/// 0.75). Reversed bounds are swapped, and FactorVer is bumped so the Manager re-lays out
		/// on its next Update.
		/// </summary>
		public static void SetScaleFactor(float min, float max) {
			if (min > 1)
				min = 1 / min;
			if (max > 1)
				max = 1 / max;
			if (min > max) {
				MinFactor = max;
				MaxFactor = min;
			} else {
				MinFactor = min;
				MaxFactor = max;
			}
			FactorVer++;
		}

		/// <summary>
		/// Each time FairyGUI builds that item it calls type.CreateInstance; a result that is not a
		/// GComponent becomes null.
		/// </summary>
		public static void SetExtension(string pkg, string res, Bridge.Type type) {
			UIObjectFactory.SetPackageItemExtension(
				UIPackage.GetItemURL(pkg, res),
				delegate {
				return type.CreateInstance() as GComponent;
			});
		}

		public static void SetExtension(string pkg, string res, UIObjectFactory.GComponentCreator extension) {
			UIObjectFactory.SetPackageItemExtension(UIPackage.GetItemURL(pkg, res), extension);
		}

		[NotExport]
		public static void SetExtension<T>(string pkg, string res) where T : GComponent {
			SetExtension(pkg, res, TypeOf<T>.Type);
		}
		
		public static void SetJoystick(string pkg, string res) {
			UIObjectFactory.SetPackageItemExtension(UIPackage.GetItemURL(pkg, res),
			                                        delegate {
				return new UIJoystick();
			});
		}
		
		/// <summary>
		/// Tracks one touch at a time (_touchId is -1 when idle). It maps the finger's offset from
		/// the circle centre to a vector of length at most 1 sent to _joystick.Move, and moves the
		/// thumb (and, when not fixed, the circle) to follow.
		/// </summary>
		private class UIJoystick : GComponent {
			private readonly Joystick _joystick;
			
			/// <summary>
			/// Thumb xy is made to name its centre in ConstructFromXML; Adjust and OnTouchUp rely
			/// on that.
			/// </summary>
			private GObject _thumb;
			private GObject _circle;
			private Controller _ctrl;
			/// <summary>
			/// True when there is no "circle" child: the whole component then serves as the circle
			/// and never moves.
			/// </summary>
			private bool _fixed;
			/// <summary>
			/// Rest position of the circle, restored by the release tween when not fixed.
			/// </summary>
			private float _startx;
			private float _starty;
			/// <summary>
			/// Last clamped offset from the circle centre, in the circle parent's coordinates.
			/// </summary>
			private float _lastx;
			private float _lasty;
			private int   _touchId;
			/// <summary>
			/// Non-null while a release tween is still running.
			/// </summary>
			private Tweener _tweener;
			
			public UIJoystick() {
				_joystick = new Joystick();
				_touchId  = -1;
				_tweener = null;
				
				onTouchBegin.Add(onTouchDown);
			}

			/// <summary>
			/// Stage handlers are registered on the global Stage rather than on this component, so
			/// they must be removed if it is disposed mid-drag.
			/// </summary>
			public override void Dispose ()
			{
				base.Dispose ();
				
				Stage.inst.onTouchMove.Remove(OnTouchMove);
				Stage.inst.onTouchEnd.Remove(OnTouchUp);
				_joystick.Dispose();
			}

			public override void ConstructFromXML (XML cxml)
			{
				base.ConstructFromXML (cxml);
				
				_thumb = GetChild("thumb");
				// The pivot is set as an anchor, then the thumb is shifted by half its size, so it
				// keeps its visual place while its xy now marks its centre.
				_thumb.SetPivot(0.5f, 0.5f, true);
				_thumb.xy = _thumb.xy + new Vector2(_thumb.width / 2f, _thumb.height / 2f);

				_circle = GetChild("circle");
				if (_circle == null) {
					_circle = this;
					_fixed = true;
				} else {
					_fixed = false;
				}

				// The controller is used only if it has all three pages "up", "down" and "drag";
				// otherwise it is ignored.
				_ctrl = GetController("joystick");
				if (_ctrl != null) {
					if (!_ctrl.HasPage("up") || !_ctrl.HasPage("down") || !_ctrl.HasPage("drag"))
						_ctrl = null;
				}
			}
			
			private void onTouchDown(EventContext context) {
				// Touches that arrive while one is already tracked are ignored.
				if (_touchId == -1) {
					var evt = (InputEvent)context.data;
					_touchId = evt.touchId;
					
					// Killing a running return tween keeps the earlier saved start, so the circle
					// later returns to its original rest spot rather than a mid-tween position.
					if(_tweener != null) {
						_tweener.Kill();
						_tweener = null;
					} else {
						_startx = _circle.x;
						_starty = _circle.y;
					}
					
					// A fixed joystick reacts at once to the touch point. A floating one resets
					// the offset to zero, so Adjust centres the circle under the finger.
					if(_fixed) {
						var pt = _circle.parent.GlobalToLocal(new Vector2(evt.x, evt.y));
						Calc(pt.x, pt.y);
					} else {
						_lastx = 0;
						_lasty = 0;
						if(_ctrl != null)
							_ctrl.selectedPage = "down";
					}
					Adjust(evt.x, evt.y);
					
					// Listening on the Stage keeps the drag alive after the finger leaves this
					// component.
					Stage.inst.onTouchMove.Add(OnTouchMove);
					Stage.inst.onTouchEnd.Add(OnTouchUp);
				}
			}
			
			private void OnTouchUp(EventContext context) {
				var evt = (InputEvent)context.data;
				if (_touchId != -1 && evt.touchId == _touchId) {
					_touchId = -1;
					
					_thumb.rotation += 180;
					// The thumb tweens to the circle centre, converted into the thumb parent's
					// space, over 0.1s. Afterwards the controller goes to "up", and a floating
					// circle tweens back to its start over 0.2s.
					_tweener = _thumb.TweenMove(_circle.parent.TransformPoint(new Vector2(_circle.x + _circle.width / 2, _circle.y + _circle.height / 2), _thumb.parent), 0.1f).OnComplete(delegate {
						if(_ctrl != null)
							_ctrl.selectedPage = "up";
						_tweener = _fixed ? null : _circle.TweenMove(new Vector2(_startx, _starty), 0.2f).OnComplete(delegate {
							_tweener = null;
						});
					});
					
					Stage.inst.onTouchMove.Remove(OnTouchMove);
					Stage.inst.onTouchEnd.Remove(OnTouchUp);
					// Sent immediately on release, not after the tweens finish.
					_joystick.MoveEnd();
				}
			}
			
			private void OnTouchMove(EventContext context) {
				var evt = (InputEvent)context.data;
				if (_touchId != -1 && evt.touchId == _touchId) {
					var pt = _circle.parent.GlobalToLocal(new Vector2(evt.x, evt.y));
					Calc(pt.x, pt.y);
					Adjust(evt.x, evt.y);
				}
			}
			
			/// <summary>
			/// Clamps each axis of the offset to the ellipse inscribed in the circle box at the
			/// touch angle. Example: a circle 200x100 at (0,0) and a touch at (300,50) give
			/// axisX=200, axisY=0, arc=0, cosA=100 and sinA=0. axisX is clamped to 100, f=1, and
			/// Move(1, 0) is sent.
			/// </summary>
			private void Calc(float px, float py) {
				//以pivot为中心处理
				float axisX = px - (_circle.x + _circle.width / 2);
				float axisY = py - (_circle.y + _circle.height / 2);
				float arc = Mathf.Atan2(axisY, axisX); //当前触摸点的弧度
				
				float cosA = _circle.width / 2 * Mathf.Cos(arc); // 触摸矩形区域内的X值范围
				float sinA = _circle.height / 2 * Mathf.Sin(arc); // 触摸矩形区域内的Y值范围

				if (Math.Abs(axisX) > Math.Abs(cosA)) {
					axisX = cosA;
				} else if (Math.Abs(axisX) < float.Epsilon) {
					axisX = 0;
				}
				
				if (Math.Abs(axisY) > Math.Abs(sinA)) {
					axisY = sinA;
				} else if(Math.Abs(axisY) < float.Epsilon) {
					axisY = 0;
				}
				
				// An unchanged offset skips Move and the controller update, so repeated move
				// events don't resend the same value.
				if(Math.Abs(_lastx - axisX) < float.Epsilon && Math.Abs(_lasty - axisY) < float.Epsilon)
					return;
				
				_lastx = axisX;
				_lasty = axisY;
				
				var axis = new Vector2(axisX, axisY);
				var max  = new Vector2(cosA, sinA);
				// max lies on the ellipse edge at the same angle, so f is the fraction of the way
				// to the edge, capped at 1.
				var f = Math.Min(axis.magnitude / max.magnitude, 1);
				axis.Normalize();
				axis *= f;
				
				// Y is negated because GUI y grows downward. A touch straight to the right sets
				// the thumb rotation to 90 degrees.
				_joystick.Move(axis.x, -axis.y);
				_thumb.rotation = arc * Mathf.Rad2Deg + 90;
				
				if(_ctrl != null)
					_ctrl.selectedPage = _lastx == 0 && _lasty == 0 ? "down" : "drag";
			}
			
			private void Adjust(float px, float py) {
				if (_fixed) {
					// A fixed joystick places the thumb at the circle centre plus the clamped
					// offset, converted into the thumb parent's space.
					var pt = _circle.parent.TransformPoint(new Vector2(_circle.x + _circle.width / 2 + _lastx, _circle.y + _circle.height / 2 + _lasty), _thumb.parent);
					_thumb.x = pt.x;
					_thumb.y = pt.y;
				} else {
					// A floating circle is placed so that the finger sits at the clamped offset
					// from its centre; dragging past the edge makes the circle trail the finger,
					// while the thumb follows the finger exactly.
					var pt = _circle.parent.GlobalToLocal(new Vector2(px, py));
					_circle.x = pt.x - _lastx - _circle.width / 2;
					_circle.y = pt.y - _lasty - _circle.height / 2;
					var tp = _thumb.parent.GlobalToLocal(new Vector2(px, py));
					_thumb.x = tp.x;
					_thumb.y = tp.y;
				}
			}
		}
		
		static UI() {
			Streaming = Path.Streaming + DIR + "/";
			Persistent = Path.Persistent + DIR + "/";
			
			// Every FairyGUI loader is built as the nested refcounting GLoader, and UI sounds go
			// through LoadSound.
			UIObjectFactory.SetLoaderExtension(delegate {
				return new GLoader();
			});
			UIConfig.soundLoader = LoadSound;
		}

		private static AudioClip LoadSound(string url) {
			if (url.StartsWith("event://", StringComparison.OrdinalIgnoreCase)) {
				if (OnEvent != null) {
					OnEvent(url.Substring("event://".Length));
				}
				return null;
			} else {
				return Resource.Load(url) as AudioClip;
			}
		}

		/// <summary>
		/// Initialize callbacks keyed by "pkg/res". GetUI and GetWindow run them on a newly created
		/// component or window.
		/// </summary>
		private static readonly Dictionary<string, Initialize> 		inits 		= new Dictionary<string, Initialize>();
		/// <summary>
		/// One GraphEntity per GGraph; the entry is removed by GraphEntity.Dispose.
		/// </summary>
		private static readonly Dictionary<GGraph, GraphEntity> holders     = new Dictionary<GGraph, GraphEntity>();
		private static Manager _manager;
		
		private class GLoader : FairyGUI.GLoader {
			/// <summary>
			/// Textures are shared across all loaders by url with a reference count; texturenames
			/// is the inverse map used to free them.
			/// </summary>
			private static readonly Dictionary<string, NTexture> textures = new Dictionary<string, NTexture>();
			private static readonly Dictionary<NTexture, string> texturenames = new Dictionary<NTexture, string>();
			
			private readonly Resource.Callback onLoad;

			public GLoader() {
				onLoad = delegate(UnityEngine.Object o) {
					var tex = o as Texture2D;
					if (tex == null) {
						onExternalLoadFailed();
					} else {
						NTexture ntexture;
						// If another load of the same url finished first, its NTexture is reused
						// and this Texture2D is not wrapped.
						if (!textures.TryGetValue(url, out ntexture)) {
							ntexture = new NTexture(tex) { refCount = 0 };
							textures.Add(url, ntexture);
							texturenames.Add(ntexture, url);
						}
						ntexture.refCount += 1;
						onExternalLoadSuccess(ntexture);
					}
				};
			}
			
			protected override void LoadExternal() {
				NTexture texture;
				// A cache hit increments the count and completes synchronously, without going
				// through Resource.
				if (textures.TryGetValue(url, out texture)) {
					texture.refCount += 1;
					onExternalLoadSuccess(texture);
				} else {
					Resource.LoadAsync(url, onLoad);
				}
			}
			
			protected override void FreeExternal(NTexture texture)
			{
				string url;
				// When the count reaches zero, the url is forgotten so the next load fetches it
				// anew.
				if(--texture.refCount == 0 && texturenames.TryGetValue(texture, out url)) {
					texturenames.Remove(texture);
					textures.Remove(url);
				}
			}
		}
		
		/// <summary>
		/// Shows an Entity's gameObject inside the GGraph by installing itself as the graph's
		/// native object.
		/// </summary>
		private class GraphEntity : GoWrapper {
			public readonly GGraph holder;
			
			private Entity entity;
			
			public GraphEntity(GGraph graph) {
				holder = graph;
				holder.SetNativeObject(this);
			}
			
			public override void Dispose() {
				// Removing itself from UI.holders makes a later Show build a fresh wrapper for
				// this graph.
				UI.holders.Remove(holder);
				holder.SetNativeObject(null);
				base.Dispose();
			}
			
			/// <summary>
			/// Destroys the previously shown entity before replacing it; passing null clears the
			/// graph. clip enables stencil support.
			/// </summary>
			public void Load(Entity entity, bool clip) {
				if(this.entity != null)
					this.entity.Destroy();
				this.entity = entity;
				wrapTarget = entity == null ? null : entity.gameObject;
				supportStencil = clip;
			}
		}
		
		public delegate void TweenCallback();
		private class Manager : MonoBehaviour {
			private int screenSizeVer;
			private int factorVer;
			
			/// <summary>
			/// One cached full-screen component per "pkg/res".
			/// </summary>
			private Dictionary<string, GComponent> uis;
			private HashSet<FairyGUI.Window> windows;
			/// <summary>
			/// Hidden windows per name, waiting to be reused by GetWindow.
			/// </summary>
			private Dictionary<string, List<FairyGUI.Window>> freewindows;
			private List<GComponent> masks;
			/// <summary>
			/// Components from CreateComponent, held so that Clear can dispose them.
			/// </summary>
			private Queue<GComponent> components;
			
			/// <summary>
			/// Current content rect, applied to cached UIs and masks.
			/// </summary>
			private int offsetx;
			private int offsety;
			private int width;
			private int height;
			
			private class Window : FairyGUI.Window {
				private readonly Action onHide;
				private GComponent modalmask;
				
				public Window() {
					// On hide, the window pushes itself onto the free list under its name before
					// raising "onHide", making it available to GetWindow.
					onHide = delegate {
						List<FairyGUI.Window> list;
						if(!_manager.freewindows.TryGetValue(name, out list)) {
							list = new List<FairyGUI.Window>();
							_manager.freewindows.Add(name, list);
						}
						list.Add(this);
						DispatchEvent("onHide");
					};
				}

				public override void Dispose () {
					_manager.windows.Remove(this);
					List<FairyGUI.Window> list;
					if(_manager.freewindows.TryGetValue(name, out list) && list.Remove(this) && list.Count == 0) {
						_manager.freewindows.Remove(name);
					}
					base.Dispose ();
				}

				protected override void DoShowAnimation () {
					// A modal window gets a mask drawn one sorting order below itself.
					if(this.modal) {
						if(modalmask == null)
							modalmask = manager.ShowMask();
						modalmask.sortingOrder = this.sortingOrder - 1;
					}
					
					// Looks up "fadeIn" first, then "fade"; with neither, the window is shown at
					// once.
					var t = contentPane.GetTransition("fadeIn");
					if(t == null) {
						t = contentPane.GetTransition("fade");
						if(t == null)
							OnShown();
						else
							t.Play(OnShown);
					} else
						t.Play(OnShown);
				}

				protected override void DoHideAnimation () {
					// Plays "fadeOut" forward, or "fade" in reverse; with neither, the window
					// hides at once.
					var t = contentPane.GetTransition("fadeOut");
					if(t == null) {
						t = contentPane.GetTransition("fade");
						if(t == null)
							HideImmediately();
						else
							t.PlayReverse(HideImmediately);
					} else
						t.Play(HideImmediately);
				}

				protected override void OnShown ()
				{
					DispatchEvent("onShow");
				}
				
				protected override void OnHide ()
				{
					if(modalmask != null) {
						manager.HideMask(modalmask);
						modalmask = null;
					}
					// Returning the window to the pool is handed to TinyMUD.Loop.Idle rather than
					// run inline.
					TinyMUD.Loop.Idle(onHide);
				}
			}
			
			public GComponent GetUI(string pkg, string res, out bool first) {
				var name = String.Format("{0}/{1}", pkg, res);
				
				GComponent component;
				// A cached entry is returned while it is still attached (or is null); a detached
				// one is recreated.
				if (uis.TryGetValue(name, out component)) {
					if(component == null || component.parent != null) {
						first = false;
						return component;
					}
				}
				
				component = UIPackage.CreateObject(pkg, res) as GComponent;
				if (component == null) {
					first = false;
					return null;
				}
				
				// A new component is hidden, batched, sized to the content rect and attached to
				// GRoot. first=true tells the caller to run its Initialize.
				component.name = name;
				component.fairyBatching = true;
				component.visible = false;
				uis[name] = component;
				component.SetXY(offsetx, offsety);
				component.SetSize(width, height);
				GRoot.inst.AddChild(component);
				first = true;
				return component;
			}
			
			public FairyGUI.Window GetWindow(string pkg, string res, out bool first) {
				var name = String.Format("{0}/{1}", pkg, res);
				FairyGUI.Window window;
				List<FairyGUI.Window> list;
				// Reuses the most recently hidden window of that name (last in, first out).
				if(freewindows.TryGetValue(name, out list)) {
					int count = list.Count;
					if(count > 0) {
						first = false;
						window = list[count - 1];
						list.RemoveAt(count - 1);
						return window;
					}
				}
				var component = UIPackage.CreateObject(pkg, res) as GComponent;
				if (component == null) {
					first = false;
					return null;
				}
				
				window = new Window() { name = name };
				// The component's relations are moved to the window so it relates to its
				// surroundings as a whole.
				window.relations.CopyFrom(component.relations);
				component.relations.ClearAll();
				
				window.contentPane = component;
				window.Center();
				first = true;
				windows.Add(window);
				return window;
			}

			/// <summary>
			/// Reuses the first invisible mask. Otherwise it builds one with a black rect at 60%
			/// alpha, sized to the content rect and bound to the mask size by a relation.
			/// </summary>
			public GComponent ShowMask() {
				GComponent mask = null;
				for (int i = 0; i < masks.Count; ++i) {
					if (!masks[i].visible) {
						mask = masks[i];
						break;
					}
				}
				if (mask == null) {
					mask = new GComponent();
					masks.Add(mask);
					
					mask.SetXY(offsetx, offsety);
					mask.SetSize(width, height);
					var graph = new GGraph();
					var color = Color.black;
					color.a = 0.6f;
					graph.DrawRect(width, height, 0, color, color);
					mask.AddChild(graph);
					graph.AddRelation(mask, RelationType.Size);
					GRoot.inst.AddChild(mask);
				}
				mask.visible = true;
				return mask;
			}

			public void HideMask(GComponent mask) {
				mask.visible = false;
			}

			/// <summary>
			/// Not cached by name; each call creates a new component.
			/// </summary>
			public GComponent CreateComponent(string pkg, string res) {
				var component = UIPackage.CreateObject(pkg, res) as GComponent;
				if (component == null)
					return null;
				
				component.name = String.Format("{0}/{1}", pkg, res);
				component.fairyBatching = true;
				component.visible = false;
				// Discards detached entries from the front of the queue until the first attached
				// one, which is moved back to the tail.
				while(components.Count > 0) {
					var old = components.Dequeue();
					if(old.parent != null) {
						components.Enqueue(old);
						break;
					}
				}
				components.Enqueue(component);
				GRoot.inst.AddChild(component);
				return component;
			}
			
			/// <summary>
			/// Each call makes its own GameObject with a world-space, non-touchable panel that is
			/// not fitted to the screen.
			/// </summary>
			public UIPanel CreatePanel(string pkg, string res) {
				var name = String.Format("{0}/{1}", pkg, res);
				var inst = new GameObject(name);
				var panel = inst.AddComponent<UIPanel>();
				panel.hideFlags |= HideFlags.HideInInspector;
				panel.fitScreen = FitScreen.None;
				panel.packageName = pkg;
				panel.componentName = res;
				panel.CreateUI();
				panel.container.renderMode = RenderMode.WorldSpace;
				panel.container.fairyBatching = true;
				panel.container.touchable = false;
				return panel;
			}

			public void Clear() {
				foreach (var kv in uis) {
					var ui = kv.Value;
					if(ui != null && ui.parent != null)
						ui.Dispose();
				}
				uis.Clear();
				// Iterates a copy because Window.Dispose removes the window from the set.
				foreach (var window in new List<FairyGUI.Window>(windows)) {
					window.Dispose();
				}
				windows.Clear();
				freewindows.Clear();
				for (int i = 0; i < masks.Count; ++i) {
					masks[i].Dispose();
				}
				masks.Clear();
				while(components.Count > 0) {
					var component = components.Dequeue();
					if(component.parent != null)
						component.Dispose();
				}
			}
			
			private void Awake() {
				screenSizeVer = 0;
				factorVer = 0;
				uis = new Dictionary<string, GComponent>();
				windows = new HashSet<FairyGUI.Window>();
				freewindows = new Dictionary<string, List<FairyGUI.Window>>();
				masks = new List<GComponent>();
				components = new Queue<GComponent>();

				// The content rect is computed immediately, so GetUI can size components right
				// after AddComponent.
				HandleScreenSizeChanged();
			}

			private void Update() {
				// Polls both version counters every frame.
				if (screenSizeVer != StageCamera.screenSizeVer || factorVer != UI.FactorVer)
					HandleScreenSizeChanged();
			}

			/// <summary>
			/// Landscape example: a 2400x1080 standard size gives factor 0.45. With MinFactor
			/// 0.5625 the width becomes ceil(1080/0.5625)=1920 and offsetx=round(480/2)=240. With
			/// 1440x1080 and MaxFactor 0.7, 0.75&gt;0.7 gives height ceil(1008)=1008 and offsety
			/// 36. A square screen takes the portrait branch, which mirrors the axes.
			/// </summary>
			private void HandleScreenSizeChanged() {
				screenSizeVer = StageCamera.screenSizeVer;
				factorVer = FactorVer;

				var standardWidth = Screen.width / UIContentScaler.scaleFactor;
				var standardHeight = Screen.height / UIContentScaler.scaleFactor;
				
				if(standardWidth > standardHeight) {
					var factor = standardHeight / standardWidth;
					if(factor < MinFactor) {
						offsetx = Mathf.RoundToInt((standardWidth - standardHeight / MinFactor) / 2);
						offsety = 0;
						width = Mathf.CeilToInt(standardHeight / MinFactor);
						height = Mathf.CeilToInt(standardHeight);
					} else if(factor > MaxFactor) {
						offsetx = 0;
						offsety = Mathf.RoundToInt((standardHeight - standardWidth * MaxFactor) / 2);
						width = Mathf.CeilToInt(standardWidth);
						height = Mathf.CeilToInt(standardWidth * MaxFactor);
					} else {
						offsetx = offsety = 0;
						width = Mathf.CeilToInt(standardWidth);
						height = Mathf.CeilToInt(standardHeight);
					}
				} else {
					var factor = standardWidth / standardHeight;
					if(factor < MinFactor) {
						offsetx = 0;
						offsety = Mathf.RoundToInt((standardHeight - standardWidth / MinFactor) / 2);
						width = Mathf.CeilToInt(standardWidth);
						height = Mathf.CeilToInt(standardWidth / MinFactor);
					} else if(factor > MaxFactor) {
						offsetx = Mathf.RoundToInt((standardWidth - standardHeight * MaxFactor) / 2);
						offsety = 0;
						width = Mathf.CeilToInt(standardHeight * MaxFactor);
						height = Mathf.CeilToInt(standardHeight);
					} else {
						offsetx = offsety = 0;
						width = Mathf.CeilToInt(standardWidth);
						height = Mathf.CeilToInt(standardHeight);
					}
				}
				
				foreach (var kv in uis) {
					var ui = kv.Value;
					// Only attached UIs are moved and resized.
					if(ui.parent != null) {
						ui.SetXY(offsetx, offsety);
						ui.SetSize(width, height);
					}
				}
				
				for (int i = 0; i < masks.Count; ++i) {
					masks[i].SetXY(offsetx, offsety);
					masks[i].SetSize(width, height);
				}
				
				if(OnSizeChanged != null)
					OnSizeChanged(offsetx, offsety, width, height);
			}
		}

		/// <summary>
		/// Created on first access as a "UI" GameObject on the UI layer that survives scene loads
		/// and is hidden in the hierarchy.
		/// </summary>
		private static Manager manager {
			get {
				if (_manager == null) {
					var go = new GameObject("UI") {
						layer = LayerMask.NameToLayer("UI"),
					};
					UnityEngine.Object.DontDestroyOnLoad(go);
					go.hideFlags |= HideFlags.HideInHierarchy;
					_manager = go.AddComponent<Manager>();
				}
				return _manager;
			}
		}
		
		/// <summary>
		/// Replaces any earlier callback for the same name. Components and windows already created
		/// are not re-initialized.
		/// </summary>
		public static void SetExtension(string pkg, string res, Initialize init) {
			var name = String.Format("{0}/{1}", pkg, res);
			inits[name] = init;
		}

		/// <summary>
		/// The registered Initialize runs only when the Manager created the component on this call.
		/// </summary>
		public static GComponent GetUI(string pkg, string res)
		{
			bool first;
			var component = manager.GetUI(pkg, res, out first);
			if (component == null)
				return null;
			if (first) {
				var name = String.Format("{0}/{1}", pkg, res);
				Initialize init;
				if(inits.TryGetValue(name, out init))
					init(component);
			}
			return component;
		}

		/// <summary>
		/// A newly created window passes its contentPane to Initialize; reused windows skip it.
		/// </summary>
		public static FairyGUI.Window GetWindow(string pkg, string res)
		{
			bool first;
			var window = manager.GetWindow(pkg, res, out first);
			if (window == null)
				return null;
			if (first) {
				var name = String.Format("{0}/{1}", pkg, res);
				Initialize init;
				if(inits.TryGetValue(name, out init))
					init(window.contentPane);
			}
			return window;
		}

		
		public static GComponent CreateComponent(string pkg, string res) {
			return manager.CreateComponent(pkg, res);
		}
		
		public static UIPanel CreatePanel(string pkg, string res) {
			return manager.CreatePanel(pkg, res);
		}

		public static void Clear() {
			manager.Clear();
		}

		/// <summary>
		/// Popup and modal-wait helpers forward directly to GRoot.inst.
		/// </summary>
		public static void TogglePopup(this GComponent popup) {
			GRoot.inst.TogglePopup(popup);
		}

		public static void TogglePopup(this GComponent popup, GComponent target) {
			GRoot.inst.TogglePopup(popup, target);
		}

		public static void TogglePopup(this GComponent popup, GComponent target, bool downward) {
			GRoot.inst.TogglePopup(popup, target, downward);
		}

		public static void ShowPopup(this GComponent popup) {
			GRoot.inst.ShowPopup(popup);
		}

		public static void ShowPopup(this GComponent popup, GComponent target) {
			GRoot.inst.ShowPopup(popup, target);
		}

		public static void ShowPopup(this GComponent popup, GComponent target, bool downward) {
			GRoot.inst.ShowPopup(popup, target, downward);
		}

		public static void HidePopup() {
			GRoot.inst.HidePopup();
		}

		public static void HidePopup(this GComponent popup) {
			GRoot.inst.HidePopup(popup);
		}

		public static void ShowModalWait() {
			GRoot.inst.ShowModalWait();
		}
		
		public static void CloseModalWait() {
			GRoot.inst.CloseModalWait();
		}

		private static GraphEntity GetGraphEntity(GGraph holder) {
			GraphEntity entity;
			if(!holders.TryGetValue(holder, out entity)) {
				entity = new GraphEntity(holder);
				holders.Add(holder, entity);
			}
			return entity;
		}

		public static void Show(this GGraph holder, Entity entity) {
			Show(holder, entity, false);
		}
		
		/// <summary>
		/// Does nothing when the holder is null or detached.
		/// </summary>
		public static void Show(this GGraph holder, Entity entity, bool clip) {
			if (holder == null || holder.parent == null)
				return;
			GetGraphEntity(holder).Load(entity, clip);
		}
		
		/// <summary>
		/// The coordinate helpers convert x and y in place through ref.
		/// </summary>
		public static void LocalToGlobal(this GObject local, ref float x, ref float y) {
			var pt = local.LocalToGlobal(new Vector2(x, y));
			x = pt.x;
			y = pt.y;
		}
		
		public static void GlobalToLocal(this GObject local, ref float x, ref float y) {
			var pt = local.GlobalToLocal(new Vector2(x, y));
			x = pt.x;
			y = pt.y;
		}
		
		public static void LocalToRoot(this GObject local, ref float x, ref float y) {
			var pt = local.LocalToRoot(new Vector2(x, y), GRoot.inst);
			x = pt.x;
			y = pt.y;
		}
		
		public static void RootToLocal(this GObject local, ref float x, ref float y) {
			var pt = local.RootToLocal(new Vector2(x, y), GRoot.inst);
			x = pt.x;
			y = pt.y;
		}
		
		public static void TransformPoint(this GObject local, GObject target, ref float x, ref float y) {
			var pt = local.TransformPoint(new Vector2(x, y), target);
			x = pt.x;
			y = pt.y;
		}

		/// <summary>
		/// Wraps a TweenCallback in DOTween's OnComplete.
		/// </summary>
		public static void TweenMove(this GObject self, float toX, float toY, float duration, TweenCallback onComplete) {
			self.TweenMove(new Vector2(toX, toY), duration).OnComplete(delegate {
				onComplete();
			});
		}

		/// <summary>
		/// Takes stage coordinates and returns the GObject that owns the hit display object, or
		/// null when nothing is hit.
		/// </summary>
		public static GObject HitTest(float x, float y)
		{
			var obj = Stage.inst.HitTest(new Vector2(x, y), true);
			if (obj == null)
				return null;
			return obj.gOwner;
		}
	}
}

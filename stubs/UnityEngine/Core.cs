// Stand-in for the Unity engine: objects, components, the player loop, screen, application and log.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2 }

    public enum LogType { Error = 0, Log = 3 }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TouchPhase { Began, Moved, Ended = 3 }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>
        /// Destruction runs at once in this stub, unlike Unity, which delays Destroy until after
        /// the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.OnDestroy();
        }

        public static void DestroyImmediate(Object obj)
        {
            obj.OnDestroy();
        }

        // No scene is ever unloaded here, so every object already outlives scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = Prefab.Build(original.source, original.name + "(Clone)", true);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }

        internal virtual void OnDestroy()
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool live;
        internal string source;
        public readonly Transform transform;
        public int layer;
        public bool activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool live)
        {
            this.name = name;
            this.live = live;
            transform = new Transform { gameObject = this };
        }

        /// <summary>
        /// Only the flag changes in this stub; in Unity deactivating also stops the object's
        /// behaviours, but PlayerLoop.Frame here never reads activeSelf.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in components)
            {
                var found = component as T;
                if (found != null) return found;
            }
            return null;
        }

        public T AddComponent<T>() where T : Component
        {
            var component = Add(typeof(T));
            PlayerLoop.Awake(component);
            return (T)component;
        }

        internal Component Add(System.Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal override void OnDestroy()
        {
            foreach (var component in components.ToArray()) component.OnDestroy();
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }

        internal override void OnDestroy()
        {
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        public Transform parent;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class ScriptableObject : Object
    {
    }

    public class TextAsset : Object
    {
        public byte[] bytes;

        public string text
        {
            get { return System.Text.Encoding.UTF8.GetString(bytes); }
        }
    }

    public class Texture2D : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }

    // What the host drives: each call is one frame of every live behaviour.
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Awake(Component component)
        {
            var behaviour = component as MonoBehaviour;
            if (behaviour == null || !component.gameObject.live) return;
            behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        public static void Frame()
        {
            foreach (var behaviour in behaviours.ToArray())
            {
                if (!behaviour.gameObject.components.Contains(behaviour))
                {
                    behaviours.Remove(behaviour);
                    continue;
                }
                if (!behaviour.enabled) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
        }

        private static void Call(MonoBehaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (method != null) method.Invoke(behaviour, null);
        }
    }

    public static class LayerMask
    {
        private static readonly string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(builtin, layerName);
        }
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static string dataPath { get; set; }
        public static string persistentDataPath { get; set; }
        public static int targetFrameRate = -1;

        internal static void Log(string message, LogType type)
        {
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(message);
            // Listeners always get an empty stack trace here, unlike Unity, which passes the trace
            // of the logging call for errors.
            if (logMessageReceived != null) logMessageReceived(message, string.Empty, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Application.Log(message.ToString(), LogType.Log);
        }

        public static void LogError(object message)
        {
            Application.Log(message.ToString(), LogType.Error);
        }
    }
}

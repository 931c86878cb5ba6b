// Stand-in for the Unity engine: only the members that the plug-in calls, and the few that the host's part needs.
// Nothing is rendered; objects, components and assets are plain objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Unity calls message methods such as Awake and Start by name, whatever their access.
        internal void SendMessage(string methodName) => (Delegate.CreateDelegate(typeof(Action), this, methodName, false, false) as Action)?.Invoke();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            instance.SendMessage("Awake");
            return instance;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // The stand-in calls Start at once, where Unity calls it before the component's first frame.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            component.SendMessage("Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // In hierarchy order: this object's own components, then each child's, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }
    }

    public class Renderer : Component { }

    public class Shader : Object
    {
        // The shaders that the game ships.
        private static readonly Shader[] loaded = { new Shader { name = "Hopoo Games/Deferred/Standard" } };

        public static Shader Find(string name) => Array.Find(loaded, shader => shader.name == name);
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Mesh : Object { }

    public class Sprite : Object { }

    // The bundle's content is not read: each asset is made, named by its path, on its first load, and the
    // same object is returned for that path later.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream) => stream == null ? throw new ArgumentNullException(nameof(stream)) : new AssetBundle();

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assets.TryGetValue(name, out Object asset))
                assets[name] = asset = new T { name = name };
            return (T)asset;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

// Stand-in for UnityEngine, the game engine, which is not rebuilt: a plain model of game objects,
// components, materials and textures, and a small frame loop, so that the mod's code can run.
// Nothing is drawn. Objects made with `new GameObject` are in the scene; the game's prefabs are not.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model. Every Object registers itself in one loaded list, which
    /// Resources.FindObjectsOfTypeAll and PlayerLoop.Frame read, while each GameObject owns a
    /// component list and a Transform tree. A GameObject counts as in the scene through its root.
    /// Only then do its components get Awake when added or copied, and Start and LateUpdate from
    /// frames.
    /// </summary>
    public class Object
    {
        // Every object the engine holds, assets and scene objects alike.
        internal static readonly List<Object> Loaded = new List<Object>();

        public Object()
        {
            lock (Loaded) Loaded.Add(this);
        }

        public virtual string name { get; set; } = "";

        // Places a copy of a prefab in the world: its components wake, then get frames.
        public static GameObject Instantiate(GameObject original) => original.Copy(null, true);

        /// <summary>
        /// Unity defers destruction to the end of the frame, but this detaches the object and calls
        /// OnDestroy on its components at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            lock (Loaded) Loaded.Remove(obj);
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
                foreach (Transform child in gameObject.transform) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToList()) Destroy(component);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Call("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private readonly bool _inScene;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            _inScene = inScene;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }

        internal bool inScene => transform.parent != null ? transform.parent.gameObject.inScene : _inScene;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            if (inScene) component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        /// <summary>
        /// includeInactive is only passed down: there is no active state, so every matching
        /// component in the hierarchy is returned.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.Cast<Transform>().SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        // The whole hierarchy with copies of its components; a copy shares the original's materials.
        internal GameObject Copy(Transform parent, bool inScene)
        {
            GameObject copy = new GameObject(name, inScene);
            copy.transform.parent = parent;
            foreach (Component component in components.Skip(1)) copy.components.Add(component.CopyTo(copy));
            foreach (Transform child in transform) child.gameObject.Copy(copy.transform, inScene);
            if (parent == null && copy.inScene)
            {
                foreach (Component component in copy.GetComponentsInChildren<Component>(true)) component.Call("Awake");
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            lock (Loaded) Loaded.Add(copy);
            return copy;
        }

        // How the engine sends Awake, Start, LateUpdate and OnDestroy: the most derived one, if any.
        internal void Call(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                if (method != null)
                {
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        /// <summary>
        /// Only a direct child with this exact name is found, whereas Unity's Find also takes paths
        /// such as "a/b".
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(child => child.name == n);

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        internal bool started;

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class CapsuleCollider : Component
    {
    }

    public class Cloth : Component
    {
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colours = new Dictionary<int, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            _colours = new Dictionary<int, Color>(source._colours);
        }

        public Shader shader { get; set; }

        public Texture mainTexture { get; set; }

        public void SetColor(int nameID, Color value) => _colours[nameID] = value;

        public Color GetColor(int nameID) => _colours.TryGetValue(nameID, out Color value) ? value : default;
    }

    public class Shader : Object
    {
        private static readonly List<string> PropertyNames = new List<string>();
        private readonly (string Name, ShaderPropertyType Type)[] _properties;

        internal Shader(string name, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        /// <summary>
        /// IDs here count up from 0 in order of first use, whereas Unity's are arbitrary ints;
        /// either way a name keeps its ID for the whole run.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (PropertyNames)
            {
                if (!PropertyNames.Contains(name)) PropertyNames.Add(name);
                return PropertyNames.IndexOf(name);
            }
        }

        public int GetPropertyCount() => _properties.Length;

        public ShaderPropertyType GetPropertyType(int index) => _properties[index].Type;

        public string GetPropertyName(int index) => _properties[index].Name;

        public int GetPropertyNameId(int index) => PropertyToID(_properties[index].Name);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        internal Sprite(Texture2D texture)
        {
            this.texture = texture;
        }

        public Texture2D texture { get; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Loaded) return Object.Loaded.OfType<T>().ToArray();
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    // The engine's player loop: a frame advances the game clock by a fixed step and takes the keys
    // held in it; then each enabled behaviour in the scene gets Start once, then LateUpdate.
    public static class PlayerLoop
    {
        public const float Step = 0.02f;

        public static void Frame(params KeyCode[] keysHeld)
        {
            Input.pressed = new HashSet<KeyCode>(keysHeld.Except(Input.held));
            Input.held = new HashSet<KeyCode>(keysHeld);
            Time.time += Step;

            Behaviour[] live;
            lock (Object.Loaded) live = Object.Loaded.OfType<Behaviour>().Where(behaviour => behaviour.gameObject.inScene).ToArray();
            foreach (Behaviour behaviour in live.Where(behaviour => behaviour.enabled && !behaviour.started))
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            foreach (Behaviour behaviour in live.Where(behaviour => behaviour.enabled)) behaviour.Call("LateUpdate");
        }
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
    }
}

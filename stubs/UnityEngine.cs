// Stand-in for the Unity engine (UnityEngine), which can't be had here: the engine types that the
// plug-in and the game's stand-ins use, and the engine's part of running components: adding a
// component runs its Awake, and each frame runs every live MonoBehaviour's Update.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceID = 1;
        private readonly int m_instanceID = s_nextInstanceID++;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_instanceID;

        protected virtual bool IsDestroyed() => m_destroyed;

        /// <summary>
        /// False for null and for a destroyed object; == null is true for both, as in the engine.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.IsDestroyed();

        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => m_instanceID;

        public static void Destroy(Object obj)
        {
            // Unity delays destruction until after the current frame's updates; here the object
            // reads as destroyed at once.
            obj.m_destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        protected override bool IsDestroyed() => m_destroyed || gameObject.m_destroyed;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent;
    }

    public class Collider : Component
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name = "")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found && component)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>
        /// Looks on this object, then up its parents; finds interfaces too.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    /// <summary>
    /// The engine's part: a behaviour's Awake runs when it is added, and each frame runs the
    /// Update of every live behaviour with Time.deltaTime set.
    /// </summary>
    public static class EngineLoop
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        internal static void Add(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            s_behaviours.RemoveAll(behaviour => !behaviour);
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                if (behaviour)
                {
                    Call(behaviour, "Update");
                }
            }
        }

        private static void Call(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, Flags, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(behaviour, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard output, where Unity writes to its own log and console.
        /// </summary>
        public static void Log(object message) => System.Console.WriteLine(message);

        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => System.Console.WriteLine("Error: " + message);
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

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        /// <summary>
        /// Compares each axis exactly, while Unity's Vector3 == also treats nearly equal vectors as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;

        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>
    /// No rendering: a sprite is only there or not.
    /// </summary>
    public class Sprite : Object
    {
        /// <summary>
        /// Ignores its arguments and returns an empty sprite, while Unity builds the sprite from
        /// the given region of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }
}

namespace UnityEngine.UI
{
    // The plug-in imports this namespace and names nothing in it.
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }
}

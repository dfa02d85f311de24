// Stand-in for the Unity engine (namespace UnityEngine), which can't be had here: objects that can
// be destroyed, game objects with components, behaviours woken on AddComponent and updated each
// frame, positions and the clock. Only what the plug-in, the example and the other stand-ins call.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;

        public string name { get; set; }

        /// <summary>
        /// Destroying a game object destroys its components with it, as the engine does.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null)
                return;
            obj.m_destroyed = true;
            if (obj is GameObject go)
                foreach (var c in go.m_components)
                    c.m_destroyed = true;
        }

        private static bool Alive(Object o) => o is not null && !o.m_destroyed;

        /// <summary>
        /// A destroyed object equals null, which is how callers notice that it is gone.
        /// </summary>
        public static bool operator ==(Object a, Object b) => (!Alive(a) && !Alive(b)) || ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Runs the component's Awake at once, and lets a behaviour take part in every later frame.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            m_components.Add(c);
            typeof(T).GetMethod("Awake", MonoBehaviour.AnyInstance)?.Invoke(c, null);
            if (c is MonoBehaviour b)
                MonoBehaviour.Live.Add(b);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in m_components)
                if (c is T t && t != null)
                    return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }

        public void SetParent(Transform parent) => parent.m_children.Add(this);

        /// <summary>
        /// The first live child of that name, or null.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var child in m_children)
                if (child != null && child.gameObject.name == n)
                    return child;
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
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

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)System.Math.Ceiling(f);

        public static int Min(int a, int b) => a < b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;
    }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>
        /// One engine frame: the clock moves on and every live behaviour that has an Update runs it.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            time += deltaTime;
            MonoBehaviour.Live.RemoveAll(b => b == null);
            foreach (var b in MonoBehaviour.Live.ToArray())
                b.GetType().GetMethod("Update", MonoBehaviour.AnyInstance)?.Invoke(b, null);
        }
    }
}

// Stand-in for the game engine's UnityEngine.dll, which can't be had here: only what the plugin,
// the game stand-in and the example call, each doing the engine's work in its plainest form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        Alpha1 = 49, A = 97, D = 100, E = 101, Q = 113, S = 115, W = 119, X = 120, Z = 122,
        RightShift = 303, LeftShift = 304
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Input
    {
        // Stands in for the keyboard: the keys held in this frame.
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    public class Object
    {
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
                component.gameObject.components.Remove(component);
        }
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> made = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            made.Add(this);
        }

        // The newest object of that name is found.
        public static GameObject Find(string name) => made.FindLast(o => o.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class CharacterController : Component { }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 right { get; private set; } = new Vector3(1f, 0f, 0f);
        public Vector3 up { get; } = new Vector3(0f, 1f, 0f);
        public Vector3 forward { get; private set; } = new Vector3(0f, 0f, 1f);

        // Turns about the local Y axis only, by eulers.y degrees, as the plugin never turns about
        // another; a positive angle turns forward toward right.
        public void Rotate(Vector3 eulers)
        {
            double angle = eulers.y * Math.PI / 180.0;
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            Vector3 oldRight = right;
            right = oldRight * cos + forward * -sin;
            forward = forward * cos + oldRight * sin;
        }
    }
}

// Stand-in of the game engine (UnityEngine): only the members that the plug-in and the
// stand-in server call. Not the engine: no scenes, rendering or physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject
    {
        private readonly List<Component> m_components = new List<Component>();

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();

        /// <summary>Creates the component and calls its Awake once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            Call(c, "Awake");
            return c;
        }

        /// <summary>One frame: each behaviour's Update, as the engine's player loop calls it.</summary>
        public void SendMessage(string method)
        {
            foreach (Component c in m_components.ToList()) Call(c, method);
        }

        private static void Call(Component c, string method)
        {
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
        }
    }

    public static class Time
    {
        /// <summary>Seconds of game time since start; the stand-in server advances it.</summary>
        public static float time { get; set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b)
            => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y)
                + (a.z - b.z) * (a.z - b.z));
    }

    public class TextAsset
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public class Sprite { }
}

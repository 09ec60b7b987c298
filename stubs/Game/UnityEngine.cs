// Stand-in for the parts of Unity's UnityEngine that the plug-in and CraftFromChests call: a plain
// in-memory world of game objects and colliders, not the engine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public float sqrMagnitude => x * x + y * y + z * z;
    }

#pragma warning disable CS0660, CS0661
    public class Object
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public int GetInstanceID() => _id;

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            (a is null || a._destroyed) ? (b is null || b._destroyed) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        internal static void Run(Object obj, string message) => obj.GetType().GetMethod(message, Instance)?.Invoke(obj, null);

        /// <summary>
        /// Here destruction takes effect at once and does not reach child objects, whereas Unity
        /// delays it to the end of the frame and destroys the children too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            if (!(obj is GameObject gameObject)) Run(obj, "OnDestroy");
            else if (GameObject.All.Remove(gameObject)) gameObject.Components.ForEach(Destroy);
        }
    }
#pragma warning restore CS0660, CS0661

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public string name;
        public Vector3 position;
        public GameObject parent;

        public GameObject(string name) { this.name = name; All.Add(this); }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            Run(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponentInParent<T>() where T : Component
        {
            for (var current = gameObject; current != null; current = current.parent)
            {
                foreach (var component in current.Components)
                {
                    if (component is T found && found != null) return found;
                }
            }
            return null;
        }
    }

    public class MonoBehaviour : Component { }

    public class Collider : Component { }

    public static class Time
    {
        private static readonly DateTime Started = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup => (float)(DateTime.Now - Started).TotalSeconds;
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var hits = new List<Collider>();
            foreach (var gameObject in GameObject.All)
            {
                // Only the game object's position counts here, whereas Unity tests each collider's
                // shape against the sphere.
                if ((gameObject.position - position).sqrMagnitude > radius * radius) continue;
                foreach (var component in gameObject.Components)
                {
                    if (component is Collider collider && collider != null) hits.Add(collider);
                }
            }
            return hits.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            var hits = OverlapSphere(position, radius);
            var count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }
    }
}

// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement,
// Unity.Collections, TMPro): live objects and components, MonoBehaviour messages found by reflection
// as Unity does, and Engine.Frame, the stand-in's own call that plays one frame. Nothing is drawn or
// heard: an AudioSource prints what it plays.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new();
        private bool destroyed;
        public string name = "";

        // Only scene objects (game objects and their components) are found and played.
        internal void Enter() => live.Add(this);

        /// <summary>
        /// Destruction happens at once here: OnDestroy runs and the object leaves the live list
        /// before Destroy returns. Unity instead delays the actual destruction until after the
        /// current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            live.Remove(obj);
            obj.Destroyed();
        }

        private protected virtual void Destroyed() { }

        public static T FindObjectOfType<T>() where T : Object => live.OfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;
        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && this == null;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();
        public readonly Transform transform;
        public SceneManagement.Scene scene;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Enter();
            transform = new Transform();
            Attach(transform);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            component.Enter();
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        internal void Detach(Component component) => components.Remove(component);

        private protected override void Destroyed()
        {
            foreach (var component in components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        private protected override void Destroyed() => gameObject.Detach(this);
    }

    public class Transform : Component
    {
        private Vector3 local;
        public Transform parent { get; private set; }
        public Vector3 eulerAngles;
        /// <summary>
        /// Only the parent's position is added; its rotation and scale are ignored. Unity applies
        /// the parent's full transform.
        /// </summary>
        public Vector3 position { get => parent == null ? local : parent.position + local; set => local = parent == null ? value : value - parent.position; }
        public void SetParent(Transform value)
        {
            var at = position;
            parent = value;
            position = at;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        /// <summary>
        /// There is no active flag on game objects in this stub, so only enabled and destruction
        /// count. Unity also requires the game object to be active in the hierarchy.
        /// </summary>
        public bool isActiveAndEnabled => enabled && this != null;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal void Send(string message)
        {
            var type = GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            method?.Invoke(this, null);
        }

        private protected override void Destroyed()
        {
            Send("OnDestroy");
            base.Destroyed();
        }
    }

    /// <summary>The stand-in's own call: one engine frame, Update on every live enabled MonoBehaviour.</summary>
    public static class Engine
    {
        private static double last = Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Only Update is sent. Start is never called, whereas Unity calls Start once before a
        /// behaviour's first Update.
        /// </summary>
        public static void Frame()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            Time.deltaTime = (float)(now - last);
            last = now;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                // As in Unity, an exception is logged and the frame goes on.
                try { if (behaviour.isActiveAndEnabled) behaviour.Send("Update"); }
                catch (TargetInvocationException error) { Console.WriteLine(error.InnerException); }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public static class Random
    {
        private static readonly System.Random source = new();
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static float deltaTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new();
        public void SetBool(string name, bool value) => bools[name] = value;
    }

    public class Light : Behaviour
    {
        public float intensity = 1f, range = 10f;
    }

    public class LineRenderer : Component
    {
        private Vector3[] points = [];
        public bool loop;
        public float widthMultiplier = 1f;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples => data.Length;
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, data = new float[lengthSamples * channels], frequency = frequency };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples, Math.Min(values.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, time;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            Console.WriteLine($"[sound] {clip.name}: {clip.length:0.0} s from {time:0.0} s at volume {volume:0.00}");
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public static class SceneManager
    {
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.Behaviour
    {
        public string text = "";
    }
}

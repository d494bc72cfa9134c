// Stand-in for the Unity engine (UnityEngine, its SceneManagement and UI), TextMeshPro and
// Lofelt.NiceVibrations: a plain object model that lets the project's scripts run in a console.
// Nothing is rendered; the start (example/) plays the host and runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(original.name + "(Clone)");
            // Components are copied shallowly, and only Awake is sent below. Unity's Instantiate
            // deep-copies serialized fields and also calls OnEnable.
            foreach (Component c in original.components.Skip(1))
            {
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = go;
                go.components.Add(clone);
            }
            go.transform.position = position;
            go.SendMessage("Awake");
            return go;
        }

        public static void Destroy(Object o)
        {
            // This takes effect at once; Unity destroys the object after the current Update loop.
            o.destroyed = true;
            if (o is GameObject go) go.components.ForEach(c => c.destroyed = true);
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.all.Where(g => g).SelectMany(g => g.components).OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Component => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public SceneManagement.Scene scene;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public void SendMessage(string methodName)
        {
            foreach (Component c in components.ToList())
                c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Application
    {
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
    }

    public static class Input
    {
        public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float value) ? value : 0;
    }

    public static class Time
    {
        public static float deltaTime;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        public int handle;
    }

    public enum LocalPhysicsMode { None, Physics2D, Physics3D }

    public static class SceneManager
    {
        /// <summary>
        /// This destroys at once and returns nothing; Unity unloads over later frames and returns
        /// an AsyncOperation.
        /// </summary>
        public static void UnloadSceneAsync(Scene scene)
        {
            foreach (GameObject go in GameObject.all.Where(g => g.scene.handle == scene.handle))
                Object.Destroy(go);
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public readonly ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private Action listeners;
            public void AddListener(Action call) => listeners += call;
            public void Invoke() => listeners?.Invoke();
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}

namespace Lofelt.NiceVibrations
{
    public static class HapticPatterns { }
}

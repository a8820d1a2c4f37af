// Stand-in for Unity's engine (UnityEngine, UnityEngine.UI, TMPro): plain objects with the members the
// plug-in and the other stand-ins call. No scene, renderer or frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;
        public string name { get; set; }
        public Object() { live.Add(this); }
        public static implicit operator bool(Object o) { return o is not null && !o.destroyed; }
        /// <summary>
        /// Also returns components whose game object was deactivated, unlike Unity, which skips
        /// inactive objects by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object { return live.OfType<T>().ToArray(); }
        /// <summary>
        /// Destroys at once and calls OnDestroy now, while Unity defers destruction to the end of
        /// the frame.
        /// </summary>
        public static void Destroy(Object o) {
            if (!o) return;
            o.destroyed = true;
            live.Remove(o);
            if (o is GameObject go) {
                foreach (Component component in go.components.ToArray()) Destroy(component);
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
            }
            else if (o is MonoBehaviour) Message(o, "OnDestroy");
        }
        internal static void Message(Object o, string method) {
            o.GetType().GetMethod(method, Instance, null, Type.EmptyTypes, null)?.Invoke(o, null);
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type) {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            // The name is copied once, so a later rename of the game object does not reach the
            // component; in Unity a component's name is always its game object's.
            component.name = name;
            components.Add(component);
            Message(component, "Awake");
            return component;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public void SetActive(bool value) { activeSelf = value; }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }
    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 position;
        public Transform parent {
            get { return parentTransform; }
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
        /// <summary>
        /// Matches a direct child's name only, while Unity also accepts a slash-separated path.
        /// </summary>
        public Transform Find(string name) { return children.FirstOrDefault(c => c.gameObject.name == name); }
    }
    public class RectTransform : Transform { }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }

    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }
}

namespace UnityEngine.UI {
    public class Image : MonoBehaviour { }
    public class Scrollbar : MonoBehaviour { public float value; }
}

namespace TMPro {
    public class TMP_Text : UnityEngine.MonoBehaviour {
        public string text;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
    }
}

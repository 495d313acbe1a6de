// Stand-in for the Unity engine: objects, components, the hierarchy of transforms (translation
// only), Unity's messages and the maths the plug-in uses. Nothing is drawn. Messages are sent as
// Unity sends them: Awake on AddComponent, OnEnable/OnDisable when a behaviour or its GameObject
// is turned on or off, OnDestroy on Destroy; MonoBehaviour.RunFrame (stand-in only) runs a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// == and != stay plain reference tests in this stub, so a destroyed object never equals null,
    /// unlike Unity, which overloads them so that destroyed objects compare equal to null.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.Live.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().FirstOrDefault();
        }

        public static void Destroy(Object target)
        {
            // Destroy acts at once here: it sends OnDisable and OnDestroy and detaches the object
            // during the call, unlike Unity, which delays destruction until the end of the current
            // frame.
            if (target is GameObject gameObject) gameObject.Destroy();
            else if (target is Component component && component.gameObject.components.Remove(component)) component.Destroyed();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Live.Add(this);
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even when the GameObject is inactive, unlike Unity, which holds Awake
            // back until the object is first activated.
            component.Message("Awake");
            if (component is Behaviour { enabled: true } && activeInHierarchy) component.Message("OnEnable");
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Switched(value);
        }

        private void Switched(bool on)
        {
            foreach (Behaviour behaviour in components.OfType<Behaviour>().Where(b => b.enabled).ToList())
                behaviour.Message(on ? "OnEnable" : "OnDisable");
            foreach (Transform child in transform) if (child.gameObject.activeSelf) child.gameObject.Switched(on);
        }

        internal void Destroy()
        {
            foreach (Transform child in transform) child.gameObject.Destroy();
            foreach (Component component in components.ToList()) component.Destroyed();
            transform.SetParent(null, false);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) {
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void Destroyed()
        {
            if (this is Behaviour { isActiveAndEnabled: true }) Message("OnDisable");
            Message("OnDestroy");
        }

        internal void Message(string message)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType) {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled {
            get => on;
            set {
                if (on == value) return;
                on = value;
                if (gameObject.activeInHierarchy) Message(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy && gameObject.components.Contains(this);
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Stand-in only: one frame, Update then LateUpdate on every active, enabled behaviour.
        /// </summary>
        public static void RunFrame()
        {
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour behaviour in GameObject.Live.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList())
                    if (behaviour.isActiveAndEnabled) behaviour.Message(message);
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 position => parent == null ? localPosition : parent.position + localPosition;
        public int childCount => children.Count;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) localPosition = world - (newParent == null ? default : newParent.position);
        }

        public Transform GetChild(int index) { return children[index]; }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/')) {
                found = found.children.FirstOrDefault(child => child.name == part);
                if (found == null) return null;
            }
            return found;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
        public Vector3 TransformPoint(Vector3 point) { return point + position; }
        public Vector3 InverseTransformPoint(Vector3 point) { return point - position; }
    }

    /// <summary>
    /// The rect spans offsetMin to offsetMax around the anchored position; anchors are kept only.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = value; }

        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = TransformPoint(offsetMin);
            corners[1] = TransformPoint(new Vector2(offsetMin.x, offsetMax.y));
            corners[2] = TransformPoint(offsetMax);
            corners[3] = TransformPoint(new Vector2(offsetMax.x, offsetMin.y));
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }

    public sealed class Sprite : Object { }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator *(Color x, Color y) { return new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 operator *(Vector2 v, float f) { return new Vector2(v.x * f, v.y * f); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Bounds
    {
        public Vector3 min, max;
    }

    public static class Mathf
    {
        /// <summary>
        /// A fixed absolute tolerance of 1e-5 is used here, unlike Unity, which scales the
        /// tolerance with the larger magnitude of the two values.
        /// </summary>
        public static bool Approximately(float a, float b) { return Math.Abs(a - b) < 1e-5f; }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// The clock is read on every call, so the value changes within a frame, unlike Unity,
        /// which gives the same time throughout a frame.
        /// </summary>
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }
}

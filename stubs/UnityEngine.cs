// Stand-in for the Unity engine's object model and frame loop, so the plug-in runs without the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>The host's part of the engine: runs frames, quits, and resets between tests.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        public static int Frames { get; private set; }

        /// <summary>One frame of dt seconds: Update, then LateUpdate, then dirty graphics rebuilt.</summary>
        public static void Frame(float dt)
        {
            Frames++;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Call("Update");
            Call("LateUpdate");
            foreach (Graphic g in Live().OfType<Graphic>())
                if (g && g.gameObject.activeInHierarchy) g.Rebuild();
        }

        public static void Quit()
        {
            foreach (Component c in Live()) if (c) Invoke(c, "OnApplicationQuit");
            Reset();
        }

        /// <summary>Destroys every object and sets the clock back to zero.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToList()) Object.Destroy(go);
            Frames = 0;
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
        }

        /// <summary>A snapshot of every live component, so a frame may add or destroy objects.</summary>
        static List<Component> Live() => Objects.SelectMany(go => go.Components).ToList();

        static void Call(string method)
        {
            foreach (Component c in Live())
                if (c && c.gameObject.activeInHierarchy) Invoke(c, method);
        }

        /// <summary>Calls a lifecycle method found by name, private or not, as the engine does.</summary>
        internal static void Invoke(object target, string method)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public class Object
    {
        bool _destroyed;

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            // Destruction is immediate here, running OnDestroy and making the object test false at
            // once; Unity defers it to the end of the current frame.
            obj._destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => a ? (bool)b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            Engine.Objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            Components.Add(c);
            // Awake runs even on an inactive object, and nothing here ever calls OnEnable or
            // Start. Unity waits for activation to call Awake, and calls Start before the first
            // Update.
            Engine.Invoke(c, "Awake");
            return c;
        }

        public T GetComponentInChildren<T>() where T : Component
        {
            // Finds components on inactive objects too; Unity's GetComponentInChildren without an
            // argument skips inactive GameObjects.
            return Components.OfType<T>().FirstOrDefault(c => c)
                ?? transform.children.Select(t => t.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c);
        }

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Takes its components, then its children, with it, each OnDestroy called once.</summary>
        internal override void OnDestroyed()
        {
            foreach (Component c in Components.ToList()) Destroy(c);
            foreach (Transform child in transform.children.ToList()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            Engine.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();

        internal override void OnDestroyed()
        {
            Engine.Invoke(this, "OnDestroy");
            gameObject.Components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain field that never follows the
        /// parent. In Unity, position is the world position derived through the hierarchy.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
    }

    /// <summary>A rectangle laid out inside its parent's: anchors, offsets from them, and a pivot.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), offsetMin, offsetMax;

        public Vector2 sizeDelta
        {
            get => offsetMax - offsetMin;
            set
            {
                Vector2 at = anchoredPosition;
                offsetMin = at - Scale(value, pivot);
                offsetMax = at + Scale(value, Vector2.one - pivot);
            }
        }

        /// <summary>Where the pivot stands, from the anchors.</summary>
        public Vector2 anchoredPosition
        {
            get => offsetMin + Scale(sizeDelta, pivot);
            set
            {
                Vector2 move = value - anchoredPosition;
                offsetMin += move;
                offsetMax += move;
            }
        }

        /// <summary>The rectangle in its own space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Vector2 outer = parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Scale(anchorMax - anchorMin, outer) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime;
    }

    public class Material
    {
    }

    /// <summary>
    /// Holds only a subset of Unity's keys, numbered from zero in order, so int casts disagree with
    /// Unity, where A is 97.
    /// </summary>
    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }
}

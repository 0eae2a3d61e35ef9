// Stand-in for Unity's engine (UnityEngine): a small working engine that draws nothing. It keeps
// game objects with their components and parent chains, takes the input that the start or a test
// sets, and steps frames, calling Update on each active MonoBehaviour as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Does not overload == as Unity does, so a destroyed object still differs from null; the Alive
    /// check is this engine's test for that.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        // Every object made and not yet destroyed.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string ownName = "";

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public virtual string name { get => ownName; set => ownName = value; }
        internal virtual bool Alive => !destroyed;
        internal virtual bool Active => Alive;

        // Destroys the object; a game object takes its components and children with it.
        public static void Destroy(Object obj)
        {
            // Takes effect at once, where Unity waits for the end of the frame; the sweep drops
            // children and components, since their Alive follows the destroyed object.
            obj.destroyed = true;
            Live.RemoveAll(o => !o.Alive);
        }

        // This engine loads no scenes, so every object is kept until it is destroyed.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => o.Active).ToArray();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; private set; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal override bool Alive => !destroyed && (transform.parent == null || transform.parent.gameObject.Alive);
        internal override bool Active => Alive && activeInHierarchy;

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component
        {
            // Injected classes are created through their pointer constructor, Unity's own directly.
            var c = ClassInjector.Registered.Contains(typeof(T))
                ? (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)
                : Activator.CreateInstance<T>();
            // A RectTransform takes the place of the plain Transform.
            if (c is Transform t)
            {
                t.parent = transform.parent;
                Live.Remove(transform);
                components.Remove(transform);
                transform = t;
            }
            return Attach(c);
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => !c.destroyed);

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Alive => !destroyed && gameObject != null && gameObject.Alive;
        internal override bool Active => Alive && gameObject.activeInHierarchy;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        public Transform parent { get; internal set; }
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored; Unity keeps the world position, rotation and scale when
        /// it is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) => parent = p;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100, 100);
    }

    public sealed class Camera : Component { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public sealed class Sprite : Object
    {
        public Vector4 border;
    }

    public static class Resources
    {
        // Every live object of the type, active or not.
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Object.Live.OfType<T>().Where(o => o.Alive).ToArray());
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam, rotation and localScale are ignored, so every rect is placed as on a Screen Space
        /// Overlay canvas; Unity's uses the camera for the other render modes.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var (min, size, scale) = Area(rect);
            float x = screenPoint.x / scale - min.x, y = screenPoint.y / scale - min.y;
            return x >= 0 && y >= 0 && x <= size.x && y <= size.y;
        }

        // The rectangle in the root canvas's units, from the bottom left of the screen, and the
        // scale of that canvas.
        private static (Vector2 min, Vector2 size, float scale) Area(Transform t)
        {
            if (t.parent == null)
            {
                float scale = Scale(t.GetComponent<CanvasScaler>());
                return (Vector2.zero, new Vector2(Screen.width / scale, Screen.height / scale), scale);
            }
            var (pmin, psize, s) = Area(t.parent);
            if (!(t is RectTransform r)) return (pmin, psize, s);
            float x0 = pmin.x + r.anchorMin.x * psize.x, x1 = pmin.x + r.anchorMax.x * psize.x;
            float y0 = pmin.y + r.anchorMin.y * psize.y, y1 = pmin.y + r.anchorMax.y * psize.y;
            var size = new Vector2(x1 - x0 + r.sizeDelta.x, y1 - y0 + r.sizeDelta.y);
            float px = x0 + (x1 - x0) * r.pivot.x + r.anchoredPosition.x;
            float py = y0 + (y1 - y0) * r.pivot.y + r.anchoredPosition.y;
            return (new Vector2(px - r.pivot.x * size.x, py - r.pivot.y * size.y), size, s);
        }

        private static float Scale(CanvasScaler s)
        {
            if (s == null || s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1f;
            float w = MathF.Log2(Screen.width / s.referenceResolution.x);
            float h = MathF.Log2(Screen.height / s.referenceResolution.y);
            return MathF.Pow(2f, w + (h - w) * s.matchWidthOrHeight);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless a test sets them; Unity's are read-only and follow the
        /// window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public static class Time
    {
        /// <summary>
        /// Starts at zero and moves only when Frame.Step advances it; Unity's follows real time
        /// since startup.
        /// </summary>
        public static float unscaledTime { get; private set; }

        internal static void Advance(float seconds) => unscaledTime += seconds;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();

        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKey(KeyCode key) => pressed.Contains(key) || held.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        // Set by the start and the tests: a press lasts the coming frame, a hold until it is let go.
        public static void Press(KeyCode key) => pressed.Add(key);

        public static void Hold(KeyCode key, bool down)
        {
            if (down) held.Add(key); else held.Remove(key);
        }

        internal static void EndFrame()
        {
            pressed.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    // Not Unity's: the frame step that the start and the tests run the engine by.
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            // Only Update is called, in creation order, on the behaviours active when the step
            // begins; Unity also sends Awake, Start, LateUpdate and its other messages.
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
            Input.EndFrame();
            Rewired.ReInput.controllers.EndFrame();
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        // Equal when closer than Unity's tolerance.
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 one => new Vector3(1, 1, 1);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public float sqrMagnitude => x * x + y * y + z * z + w * w;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1, 1);

        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;

        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        // Halves go to the even number, as Unity's does.
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }
}

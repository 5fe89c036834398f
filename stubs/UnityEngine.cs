/*
 * Stand-in for the Unity engine (namespaces UnityEngine and UnityEngine.Rendering), so the plugin
 * can build and run without the game. Not the real Unity: only the types and members that src/
 * calls, computed with ordinary formulas, plus a few host-side handles for the example and the
 * tests (Frame.Step, the GUI record, texture, mesh and material read-back, settable screen size,
 * the map image's rect and screen position). Object.Destroy takes effect at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Provides a small imitation of Unity in plain C#. Every Object joins a static live list,
    /// which FindObjectsOfType scans in creation order. A GameObject keeps its Transform as
    /// component zero and creates its other components by reflection. Frame.Step sends Update,
    /// LateUpdate and two OnGUI passes to the live behaviours of active objects, and GUI drawing
    /// calls made during the Repaint pass are kept for the host to read.
    /// </summary>
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 right => new Vector2(1f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>
        /// Compares both coordinates exactly, unlike Unity, whose Vector2 equality treats vectors
        /// less than about 1e-5 apart as equal, as the Vector3 operator below does.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector4(Vector2 v) => new Vector4 { x = v.x, y = v.y };
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2;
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
    }

    /// <summary>A unit rotation; Euler applies z, then x, then y, as Unity does.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };

        public static Quaternion Euler(float x, float y, float z) =>
            Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double h = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(h);
            return new Quaternion { x = ax * s, y = ay * s, z = az * s, w = (float)Math.Cos(h) };
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion { x = -q.x, y = -q.y, z = -q.z, w = q.w };

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion
        {
            x = a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            y = a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            z = a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            w = a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z
        };

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion { x = v.x, y = v.y, z = v.z } * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        // Math.Round rounds halves to even, as Unity's RoundToInt does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        private static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) =>
            new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => x.GetHashCode() ^ width.GetHashCode() << 2 ^ y.GetHashCode() >> 2;
    }

    public struct Bounds
    {
        public Vector3 min, max;

        public Vector3 center => (min + max) * 0.5f;
    }

    /// <summary>Only a scale: the one kind of matrix src/ builds, for GUI.matrix.</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m22;

        public static Matrix4x4 Scale(Vector3 s) => new Matrix4x4 { m00 = s.x, m11 = s.y, m22 = s.z };
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only these eight layer names exist here, and each one's index in the array is its layer
        /// number; in Unity the user layers come from the project settings.
        /// </summary>
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "piece", "Water", "UI", "terrain", "character_trigger" };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                if (NameToLayer(n) >= 0)
                    mask |= 1 << NameToLayer(n);
            }
            return mask;
        }
    }

    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public string name;
        public HideFlags hideFlags;

        public Object()
        {
            Live.Add(this);
        }

        public int GetInstanceID() => _id;

        /// <summary>Host side: the objects of a type not yet destroyed, in creation order.</summary>
        public static List<T> FindObjectsOfType<T>() where T : Object
        {
            // Objects on inactive GameObjects are included, and so are inactive GameObjects
            // themselves, unlike Unity's FindObjectsOfType, which leaves these out by default;
            // Frame.Each does its own activeInHierarchy check.
            List<T> found = new List<T>();
            foreach (Object o in Live)
            {
                if (o is T t)
                    found.Add(t);
            }
            return found;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            obj._destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        private static bool Alive(Object o) => (object)o != null && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        /// <summary>Calls a Unity message such as Awake or Update on a component, if its class has one.</summary>
        internal static void Send(Object target, string message)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public int layer;

        public GameObject(string name)
            : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform))
                    AddComponent(t);
            }
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            // Awake runs at once even when the object is inactive, unlike Unity, which waits until
            // the object becomes active; OnEnable and Start are never sent by this stub.
            Send(c, "Awake");
            return c;
        }

        private Component Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in _components)
            {
                if (c is T t && c)
                    return t;
            }
            return null;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray())
                Destroy(child.gameObject);
            foreach (Component c in _components.ToArray())
                Destroy(c);
            transform.SetParent(null, false);
        }

        internal void Detach(Component c) => _components.Remove(c);

        /// <summary>Host side: the live object with this name, or null.</summary>
        public static GameObject Find(string name) => FindObjectsOfType<GameObject>().Find(g => g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            // Objects that are inactive are searched on the way up, whereas Unity's
            // GetComponentInParent skips them unless asked to include inactive ones.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return null;
        }

        internal override void OnDestroyed()
        {
            if (!(this is Transform))
            {
                Send(this, "OnDestroy");
                gameObject.Detach(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Camera : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        /// <summary>Host side: the position, rotation and scale relative to the parent.</summary>
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = _parent == null ? Vector3.one : _parent.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z) + localPosition;
            return _parent == null ? q : _parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null)
                p = _parent.InverseTransformPoint(p);
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
                position = world;
        }

        public void SetAsFirstSibling()
        {
            // On a root transform _parent is null and this throws, whereas Unity moves a root
            // object to the front of the scene's root objects.
            _parent.Children.Remove(this);
            _parent.Children.Insert(0, this);
        }
    }

    public class RectTransform : Transform
    {
        private Rect _rect;

        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;

        /// <summary>
        /// Host side: where the rect's local origin sits on the screen, in pixels from the
        /// bottom-left; a child without its own shares its parent's.
        /// </summary>
        public Vector2? screenPosition;

        /// <summary>
        /// Set by the host for the map image; under a RectTransform parent, the part of the parent's
        /// rect between the anchors, moved by the offsets.
        /// </summary>
        public Rect rect
        {
            get
            {
                if (!(parent is RectTransform p))
                    return _rect;
                Rect r = p.rect;
                return Rect.MinMaxRect(r.x + anchorMin.x * r.width + offsetMin.x, r.y + anchorMin.y * r.height + offsetMin.y,
                    r.x + anchorMax.x * r.width + offsetMax.x, r.y + anchorMax.y * r.height + offsetMax.y);
            }
            set => _rect = value;
        }

        internal Vector2 ScreenOrigin => screenPosition ?? (parent is RectTransform p ? p.ScreenOrigin : Vector2.zero);
    }

    /// <summary>For a screen-space overlay canvas, where the camera is null.</summary>
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 screen, Camera cam) =>
            rt.rect.Contains(screen - rt.ScreenOrigin);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rt, Vector2 screen, Camera cam, out Vector2 local)
        {
            // Always succeeds and gives only the offset from ScreenOrigin, ignoring the
            // transform's rotation, scale and pivot, which Unity's version takes into account.
            local = screen - rt.ScreenOrigin;
            return true;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        public abstract Bounds bounds { get; }

        /// <summary>The point itself when it is inside, else the nearest point on the surface.</summary>
        public abstract Vector3 ClosestPoint(Vector3 p);

        /// <summary>The nearest point of a local box, in world space; the point itself when inside.</summary>
        internal Vector3 BoxClosest(Vector3 center, Vector3 size, Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center;
            Vector3 h = size * 0.5f;
            Vector3 c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c == l ? p : transform.TransformPoint(c + center);
        }

        /// <summary>The world-space box around the eight corners of a local box.</summary>
        internal Bounds BoxBounds(Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Bounds b = new Bounds { min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue, float.MinValue) };
            for (int i = 0; i < 8; i++)
            {
                Vector3 w = transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                b.min = new Vector3(Mathf.Min(b.min.x, w.x), Mathf.Min(b.min.y, w.y), Mathf.Min(b.min.z, w.z));
                b.max = new Vector3(Mathf.Max(b.max.x, w.x), Mathf.Max(b.max.y, w.y), Mathf.Max(b.max.z, w.z));
            }
            return b;
        }

        /// <summary>The nearest point of a ball, or of a segment grown by r; the point itself when inside.</summary>
        internal static Vector3 RoundClosest(Vector3 a, Vector3 b, float r, Vector3 p)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-8f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            Vector3 q = a + ab * t;
            return (p - q).magnitude <= r ? p : q + (p - q).normalized * r;
        }

        internal static Bounds RoundBounds(Vector3 a, Vector3 b, float r) => new Bounds
        {
            min = new Vector3(Mathf.Min(a.x, b.x) - r, Mathf.Min(a.y, b.y) - r, Mathf.Min(a.z, b.z) - r),
            max = new Vector3(Mathf.Max(a.x, b.x) + r, Mathf.Max(a.y, b.y) + r, Mathf.Max(a.z, b.z) + r)
        };

        internal Vector3 AbsScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            }
        }
    }

    /// <summary>Scaled by the largest axis of the transform.</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private Vector3 C => transform.TransformPoint(center);
        private float R => radius * Mathf.Max(AbsScale.x, Mathf.Max(AbsScale.y, AbsScale.z));
        public override Bounds bounds => RoundBounds(C, C, R);
        public override Vector3 ClosestPoint(Vector3 p) => RoundClosest(C, C, R, p);
    }

    /// <summary>The height scales with the axis, the radius with the larger of the other two axes.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = AbsScale;
            float[] axes = { s.x, s.y, s.z };
            r = radius * Mathf.Max(axes[(direction + 1) % 3], axes[(direction + 2) % 3]);
            Vector3 local = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 axis = transform.TransformDirection(local).normalized * Mathf.Max(height * axes[direction] * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center);
            a = c - axis;
            b = c + axis;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                return RoundBounds(a, b, r);
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return RoundClosest(a, b, r, p);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => BoxBounds(center, size);
        public override Vector3 ClosestPoint(Vector3 p) => BoxClosest(center, size, p);
    }

    /// <summary>Host side: the mesh is stood for by the local box center/size, enough for a convex one.</summary>
    public class MeshCollider : Collider
    {
        public bool convex;
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => BoxBounds(center, size);
        public override Vector3 ClosestPoint(Vector3 p) => BoxClosest(center, size, p);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>Host side: the screen size in pixels is settable.</summary>
    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum EventType { Repaint = 7, Layout = 8 }

    public class Event
    {
        public static Event current { get; } = new Event();
        public EventType type;
    }

    /// <summary>Host side: runs the game's frames.</summary>
    public static class Frame
    {
        /// <summary>
        /// One frame as Unity runs it for what src/ uses: the time moves on, Update and LateUpdate
        /// reach every live component of an active object, graphics with dirty vertices are rebuilt,
        /// then OnGUI runs once for Layout and once for Repaint (recorded in GUI.Drawn).
        /// </summary>
        public static void Step(float seconds)
        {
            Time.unscaledTime += seconds;
            Time.frameCount++;
            Each("Update");
            Each("LateUpdate");
            foreach (UI.Graphic g in Object.FindObjectsOfType<UI.Graphic>())
            {
                if (g && g.gameObject.activeInHierarchy)
                    g.Rebuild();
            }
            Event.current.type = EventType.Layout;
            Each("OnGUI");
            Event.current.type = EventType.Repaint;
            GUI.Drawn.Clear();
            Each("OnGUI");
        }

        private static void Each(string message)
        {
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (b && b.gameObject.activeInHierarchy)
                    Object.Send(b, message);
            }
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Bilinear = 1 }

    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>Host side: GetPixels32 reads back what was applied.</summary>
    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;
        private Color32[] _applied;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
            _applied = (Color32[])_pixels.Clone();
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    _white.SetPixels(Array.ConvertAll(new Color[16], c => Color.white));
                    _white.Apply(false);
                }
                return _white;
            }
        }

        public void SetPixels(Color[] colors) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c));

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply(bool updateMipmaps) => _applied = (Color32[])_pixels.Clone();

        /// <summary>
        /// Returns only what the last Apply copied, unlike Unity, whose GetPixels32 reads the
        /// CPU-side pixels and already sees SetPixels32 changes made before Apply.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[])_applied.Clone();
    }

    /// <summary>Host side: Installed lists the shaders that Find knows, with their properties.</summary>
    public class Shader : Object
    {
        public static readonly Dictionary<string, string[]> Installed = new Dictionary<string, string[]>
        {
            ["Hidden/Internal-Colored"] = new[] { "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest" },
            ["Sprites/Default"] = new string[0]
        };

        internal string[] Properties;

        public static Shader Find(string name) =>
            Installed.TryGetValue(name, out string[] props) ? new Shader { name = name, Properties = props } : null;
    }

    /// <summary>Host side: GetInt reads back an int that was set.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public int renderQueue;

        public bool HasProperty(string property) => Array.IndexOf(shader.Properties, property) >= 0;

        public void SetInt(string property, int value) => _ints[property] = value;

        /// <summary>
        /// An int that was never set gives 0 here, whereas Unity gives the value the material's
        /// shader holds for that property.
        /// </summary>
        public int GetInt(string property) => _ints.TryGetValue(property, out int v) ? v : 0;
    }

    /// <summary>Host side: vertices, colors and triangles read back what was set.</summary>
    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        /// <summary>
        /// These are plain fields, so callers share the arrays, while Unity's vertices, colors32
        /// and triangles properties hand out copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Color32[] colors32 = new Color32[0];
        public int[] triangles = new int[0];

        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            colors32 = new Color32[0];
            triangles = new int[0];
        }

        /// <summary>
        /// Takes any number of vertices whatever indexFormat says, while Unity does not accept more
        /// than 65535 vertices under IndexFormat.UInt16.
        /// </summary>
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();

        public void SetColors(List<Color32> c) => colors32 = c.ToArray();

        public void SetTriangles(List<int> t, int submesh, bool calculateBounds)
        {
            // Only the range of each index is checked; Unity also rejects a list whose length is
            // not a multiple of 3.
            foreach (int i in t)
            {
                if (i < 0 || i >= vertices.Length)
                    throw new ArgumentException("Mesh.SetTriangles: index out of bounds");
            }
            triangles = t.ToArray();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4 }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset border = new RectOffset(0, 0, 0, 0);
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public RectOffset margin = new RectOffset(0, 0, 0, 0);
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            border = other.border;
            padding = other.padding;
            margin = other.margin;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        /// <summary>A fixed font metric: each character 0.55 of the size wide, a line 1.3 of it high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(content.text.Length * size * 0.55f + padding.left + padding.right,
                size * 1.3f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        /// <summary>Host side: one drawing call of the last Repaint.</summary>
        public struct Drawing
        {
            public string Kind;
            public Rect Rect;
            public string Text;
            public Color Color;
        }

        /// <summary>Host side: the Box, Label and DrawTexture calls of the last Repaint, in order.</summary>
        public static readonly List<Drawing> Drawn = new List<Drawing>();

        public static Matrix4x4 matrix = Matrix4x4.Scale(Vector3.one);
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("Box", r, content.text, style.normal.textColor);

        public static void Box(Rect r, string text, GUIStyle style) => Record("Box", r, text, style.normal.textColor);

        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text, style.normal.textColor);

        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("Label", r, content.text, style.normal.textColor);

        public static void DrawTexture(Rect r, Texture texture) => Record("Texture", r, texture.name, color);

        private static void Record(string kind, Rect r, string text, Color c)
        {
            if (Event.current.type != EventType.Repaint)
                return;
            Rect screen = new Rect(r.x * matrix.m00, r.y * matrix.m11, r.width * matrix.m00, r.height * matrix.m11);
            Drawn.Add(new Drawing { Kind = kind, Rect = screen, Text = text, Color = c });
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public enum CullMode { Off = 0 }

    public enum CompareFunction { LessEqual = 4, Always = 8 }

    public enum IndexFormat { UInt16, UInt32 }

    public enum ShadowCastingMode { Off = 0 }

    public enum LightProbeUsage { Off = 0 }

    public enum ReflectionProbeUsage { Off = 0 }
}

// Stand-in for the Unity engine (UnityEngine), which no registry here serves: math types, a scene
// of objects and components, input state that the host sets each frame, and IMGUI calls that keep
// the labels drawn. No rendering, no physics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new(a.x / f, a.y / f, a.z / f);
        public float sqrMagnitude => Dot(this, this);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public void Normalize() { float m = magnitude; this = m > 1e-5f ? this / m : zero; }
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>
        /// Math.Clamp throws when min exceeds max, unlike Unity's Mathf.Clamp, which does not
        /// throw.
        /// </summary>
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8,
        Alpha9, Semicolon = 59, Equals = 61, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T,
        U, V, W, X, Y, Z, KeypadEnter = 271, RightShift = 303, LeftShift = 304, Mouse1 = 324,
    }

    public enum PrimitiveType { Cube = 3 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum EventType { MouseDown = 0, Repaint = 7, Used = 12 }
    public enum CursorLockMode { None, Locked }

    public class Object
    {
        private static int _next;
        private readonly int _id = ++_next;
        public string name = "";
        public bool destroyed { get; internal set; }
        public int GetInstanceID() => _id;

        /// <summary>Marks the object destroyed; a GameObject is detached and a Component leaves its GameObject.</summary>
        public static void Destroy(Object? o)
        {
            // Takes effect at once here, whereas Unity defers destruction until the end of the
            // frame.
            if (o != null) o.destroyed = true;
            if (o is GameObject g) g.transform.SetParent(null, false);
            else if (o is Component c) c.gameObject.components.Remove(c);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            g.AddComponent<Collider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject = null!;
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new();
        public Transform? parent { get; private set; }
        public Vector3 localPosition, localEulerAngles, localScale = new(1f, 1f, 1f);
        /// <summary>
        /// Forward is a free value here and does not follow localEulerAngles, unlike Unity, where
        /// it is derived from the rotation.
        /// </summary>
        public Vector3 forward { get; set; } = Vector3.forward;
        public int childCount => _children.Count;

        public Vector3 position
        {
            // Only parent positions are added here, unlike Unity, which also applies each parent's
            // rotation and scale.
            get => localPosition + (parent?.position ?? Vector3.zero);
            set => localPosition = value - (parent?.position ?? Vector3.zero);
        }

        public Transform GetChild(int i) => _children[i];
        public Transform? Find(string n) => _children.Find(c => c.gameObject.name == n);

        /// <summary>
        /// worldPositionStays is ignored and local values are always kept, unlike Unity, which with
        /// true adjusts them to keep the world position.
        /// </summary>
        public void SetParent(Transform? p, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
        /// <summary>
        /// Normals are never computed in this stub, unlike Unity.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component { public Mesh? sharedMesh; }

    public class Renderer : Component
    {
        public Material? sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class Collider : Component { }

    public sealed class Light : Component
    {
        public LightType type;
        public float range, intensity;
        public LightShadows shadows;
        public Color color;
    }

    public sealed class Camera : Component { public static Camera? main; }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public readonly Shader shader;
        public Color color;
        public readonly Dictionary<string, object> values = new();
        public readonly HashSet<string> keywords = new();
        public Material(Shader shader) => this.shader = shader;
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void EnableKeyword(string k) => keywords.Add(k);
    }

    public static class Time
    {
        public static int frameCount;
        public static float unscaledTime;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Cursor
    {
        public static bool visible;
        public static CursorLockMode lockState = CursorLockMode.Locked;
    }

    /// <summary>Reads what the host set for this frame: keys pressed, keys held and the typed string.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Pressed = new(), Held = new();
        public static string Typed = "";
        /// <summary>Set when only the new input system is on: inputString then throws, as in Unity.</summary>
        public static bool LegacyDisabled;

        public static string inputString => LegacyDisabled
            ? throw new InvalidOperationException("The legacy input manager is disabled.")
            : Typed;

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Pressed.Contains(key);
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new();
    }

    public sealed class GUIStyleState { public Color textColor; }

    public sealed class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new();
    }

    /// <summary>Draws nothing; keeps each label's text until the host clears the list.</summary>
    public static class GUI
    {
        public static Color color = Color.white;
        public static readonly List<string> Labels = new();
        public static void DrawTexture(Rect r, Texture t) { }
        public static void Label(Rect r, string text, GUIStyle style) => Labels.Add(text);
    }

    public sealed class Event
    {
        public static Event current = new();
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        public void Use() => type = EventType.Used;
    }
}

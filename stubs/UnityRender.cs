// Stand-in for Unity's colliders, meshes, renderers, textures and IMGUI, and the small enums and
// namespaces around them (UnityEngine.Rendering, .EventSystems, .UI). No renderer: each keeps
// what is set on it, so it can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftBracket = 91, Backslash = 92, RightBracket = 93,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum MeshTopology { Triangles = 0, Lines = 3 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter }
    public enum EventType { Layout = 8, Repaint = 7 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    // Its bounds turn with the object, as the box around the turned box.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return b;
            }
        }
    }

    /// <summary>
    /// Its bounds ignore sharedMesh and stay a zero-size box at the object's position, unlike
    /// Unity, which bounds the mesh.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class Mesh : Object
    {
        public readonly List<Vector3> vertices = new();
        public readonly List<Color> colorList = new();
        public int[] indices = new int[0];
        public MeshTopology topology;
        public int vertexCount => vertices.Count;
        public Bounds bounds { get; set; }
        public Color[] colors { get => colorList.ToArray(); set { colorList.Clear(); colorList.AddRange(value); } }
        public IndexFormat indexFormat { get; set; }
        public void MarkDynamic() { }
        public void Clear() { vertices.Clear(); colorList.Clear(); indices = new int[0]; }
        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(vertices); }
        public void SetColors(List<Color> c) { colorList.Clear(); colorList.AddRange(c); }
        /// <summary>
        /// The submesh argument is ignored and one index list is kept, so setting submesh 1
        /// replaces submesh 0, unlike Unity.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { this.indices = indices; this.topology = topology; }
        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh);
        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Does nothing; the mesh keeps no normals, where Unity computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Returns a new shader for any name, where Unity returns null when no shader of that name
        /// is found.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, int> ints = new();
        public Material(Shader shader) { name = shader?.name ?? ""; }
        public int renderQueue { get; set; }
        /// <summary>
        /// Always true, where Unity checks the material's shader.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetInt(string name, int value) => ints[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] c) => pixels = (Color[])c.Clone();
        public void Apply() { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Material material { get; set; }
        public Material sharedMaterial { get; set; }
    }

    public class LineRenderer : Renderer
    {
        public Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; }
        public float widthMultiplier { get; set; }
        public bool loop { get; set; }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only text color and font size; Unity's copy constructor copies every setting.
        /// </summary>
        public GUIStyle(GUIStyle other) { normal.textColor = other.normal.textColor; fontSize = other.fontSize; }
        public GUIStyleState normal { get; } = new();
        public RectOffset padding { get; set; }
        public RectOffset border { get; set; }
        public RectOffset margin { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new();
        public GUIStyle label { get; } = new();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new();
    }

    public class GUILayoutOption { }

    public class Event
    {
        public static Event current { get; } = new();
        /// <summary>
        /// Always Repaint, where Unity sends Layout and Repaint among other event types.
        /// </summary>
        public EventType type => EventType.Repaint;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new();
    }

    // Lays nothing out: records the labels drawn this frame, so the host can print them.
    public static class GUILayout
    {
        public static readonly List<string> Drawn = new();
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Drawn.Add("[window]");
            func(id);
            return rect;
        }
        // A label drawn dimmed (no channel brighter than 0.7) is marked so.
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Color c = style.normal.textColor;
            Drawn.Add(Math.Max(c.r, Math.Max(c.g, c.b)) < 0.7f ? text + " (dim)" : text);
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() => Drawn.Add("\n");
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption Height(float height) => new();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour
    {
        public bool isFocused { get; set; }
    }
}

namespace TMPro
{
    // Stand-in for TextMeshPro's input field.
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public bool isFocused { get; set; }
    }
}

namespace Splatform
{
    // Stand-in for the game's platform layer: one local user.
    public interface IUser
    {
        string PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    public static class PlatformManager
    {
        sealed class Local : IUser, IDistributionPlatform
        {
            public string PlatformUserID => "Steam_1";
            public IUser LocalUser => this;
        }
        public static IDistributionPlatform DistributionPlatform { get; } = new Local();
    }
}

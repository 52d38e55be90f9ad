// Stand-in for Unity's rendering, lighting and immediate-mode GUI types. It is not Unity: nothing
// is drawn; each type keeps what is set on it, with only the members that the plugin, the example
// and the tests call.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine
{
    public enum LightType
    {
        Point = 2
    }

    public enum TextAnchor
    {
        MiddleCenter = 4
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    /// <summary>
    /// Mesh data; only its bounds matter here.
    /// </summary>
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    /// <summary>
    /// Holds the mesh that a MeshRenderer draws.
    /// </summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Draws nothing; its bounds are its mesh's bounds through the transform.
    /// </summary>
    public abstract class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        public Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh;
                return mesh ? Physics.WorldBounds(transform, mesh.bounds) : new Bounds(transform.position, Vector3.zero);
            }
        }

        protected abstract Mesh RenderedMesh { get; }
    }

    /// <summary>
    /// Renders the mesh of the MeshFilter beside it.
    /// </summary>
    public class MeshRenderer : Renderer
    {
        protected override Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    /// <summary>
    /// Renders its own mesh.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh RenderedMesh => sharedMesh;
    }

    /// <summary>
    /// Only the built-in "Standard" and "Sprites/Default" shaders exist, each with its properties.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> _builtIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" }
        };

        internal string[] Properties { get; private set; }

        public static Shader Find(string name)
        {
            return _builtIn.TryGetValue(name, out string[] properties) ? new Shader { name = name, Properties = properties } : null;
        }
    }

    /// <summary>
    /// Keeps the properties, keywords, tags and passes set on it.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public int renderQueue { get; set; }

        public Color color
        {
            get => _values.TryGetValue("_Color", out object c) ? (Color)c : Color.white;
            set => _values["_Color"] = value;
        }

        public bool HasProperty(string name) => shader.Properties.Contains(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetInt(string name, int value) => _values[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => _values["tag:" + tag] = value;
        public void SetShaderPassEnabled(string passName, bool enabled) => _values["pass:" + passName] = enabled;
    }

    /// <summary>
    /// A light's settings.
    /// </summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
    }

    /// <summary>
    /// A camera; only its transform matters here.
    /// </summary>
    public class Camera : Behaviour
    {
    }

    /// <summary>
    /// Base of textures.
    /// </summary>
    public class Texture : Object
    {
    }

    /// <summary>
    /// Keeps its pixels.
    /// </summary>
    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[(y * _width) + x] = color;

        public void Apply()
        {
        }
    }

    /// <summary>
    /// A named image.
    /// </summary>
    public class Sprite : Object
    {
    }

    /// <summary>
    /// The screen size.
    /// </summary>
    public static class Screen
    {
        public static int width => 1920;
    }

    /// <summary>
    /// One content of a GUI call.
    /// </summary>
    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
    }

    /// <summary>
    /// A style state's background and text color.
    /// </summary>
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    /// <summary>
    /// How GUI calls would draw.
    /// </summary>
    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    /// <summary>
    /// The default styles.
    /// </summary>
    public class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    /// <summary>
    /// Immediate-mode GUI calls; nothing is drawn.
    /// </summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }
}

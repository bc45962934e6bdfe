// Stand-in for Unity's rendering data: Mesh, Shader, Material, Texture2D, Sprite, Light, Renderer/MeshRenderer,
// MeshFilter, LODGroup and Animator, kept as plain data (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>(), m_normals = Array.Empty<Vector3>();
        Vector2[] m_uv = Array.Empty<Vector2>();
        int[] m_triangles = Array.Empty<int>();
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value?.Clone() ?? Array.Empty<Vector3>(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value?.Clone() ?? Array.Empty<Vector3>(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value?.Clone() ?? Array.Empty<Vector2>(); }
        public int[] triangles { get => (int[])m_triangles.Clone(); set { m_triangles = (int[])value?.Clone() ?? Array.Empty<int>(); RecalculateBounds(); } }
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                var f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new();
        static readonly string[] s_standard = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
        readonly HashSet<string> m_properties = new(s_standard);
        Shader() { }
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // For any non-empty name, this stub makes and caches a new Shader, unlike Unity, which
            // returns null when no shader of that name exists. Every shader made here reports the
            // same fixed set of standard properties to HasProperty.
            if (!s_shaders.TryGetValue(name, out var s) || !s) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// The render queue is fixed at 2000 for every shader in this stub, whereas in Unity it
        /// comes from the shader's own Queue tag.
        /// </summary>
        public int renderQueue => 2000;
        internal bool Has(string property) => m_properties.Contains(property);
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_colors = new();
        readonly Dictionary<string, float> m_floats = new();
        readonly Dictionary<string, Texture> m_textures = new();
        readonly Dictionary<string, Vector4> m_st = new();
        readonly HashSet<string> m_keywords = new();
        int m_renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; m_renderQueue = source.m_renderQueue;
            foreach (var kv in source.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_floats) m_floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_textures) m_textures[kv.Key] = kv.Value;
            foreach (var kv in source.m_st) m_st[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : shader ? shader.renderQueue : 2000; set => m_renderQueue = value; }
        public bool HasProperty(string name) => shader && shader.Has(name);

        public Color GetColor(string name) => m_colors.TryGetValue(name, out var c) ? c : name == "_Color" ? Color.white : Color.black;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => m_floats[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        Vector4 ST(string name) => m_st.TryGetValue(name, out var v) ? v : new Vector4(1, 1, 0, 0);
        public Vector2 GetTextureOffset(string name) { var v = ST(name); return new(v.z, v.w); }
        public Vector2 GetTextureScale(string name) { var v = ST(name); return new(v.x, v.y); }
        public void SetTextureOffset(string name, Vector2 value) { var v = ST(name); m_st[name] = new(v.x, v.y, value.x, value.y); }
        public void SetTextureScale(string name, Vector2 value) { var v = ST(name); m_st[name] = new(value.x, value.y, v.z, v.w); }
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public string[] shaderKeywords { get => m_keywords.ToArray(); set { m_keywords.Clear(); if (value != null) m_keywords.UnionWith(value); } }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_pixels;
        static Texture2D s_white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height, textureFormat, mipChain);
        public TextureFormat format { get; private set; }
        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, true);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            m_width = width; m_height = height; this.format = format; m_pixels = new Color32[width * height];
            return true;
        }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            m_pixels = (Color32[])colors.Clone();
        }
        /// <summary>
        /// Apply does nothing in this stub and ignores both arguments, so pixels stay readable
        /// through GetPixels32 even with makeNoLongerReadable set. In Unity, Apply uploads the
        /// pixels to the GPU, and makeNoLongerReadable drops the CPU copy so later pixel reads
        /// fail.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_white) { s_white = new Texture2D(4, 4) { name = "UnityWhite" }; s_white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return s_white;
            }
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // pivot is given normalized (0..1) and kept in pixels, as Unity's Sprite.pivot reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = Array.Empty<Material>();
        [NonSerialized] bool m_instanced;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { var m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1]; m[0] = value; m_Materials = m; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value?.Clone() ?? Array.Empty<Material>(); }
        public Material material
        {
            get
            {
                if (!m_instanced && sharedMaterial) { m_instanced = true; var s = sharedMaterial; sharedMaterial = new Material(s) { name = s.name + " (Instance)" }; }
                return sharedMaterial;
            }
            set { m_instanced = true; sharedMaterial = value; }
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LODGroup : Component { }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}

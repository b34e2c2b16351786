/*
 * Stand-in for Unity's rendering types: Shader (Shader.Find knows the game's shader names and gives
 * each a plausible property list), Material (keeps colours, floats, vectors, textures, keywords and
 * renderQueue; HasProperty answers from the shader's list), MaterialPropertyBlock, Texture,
 * Texture2D (real pixel storage: SetPixels, Apply, ReadPixels), RenderTexture (GetTemporary,
 * active), Graphics.Blit (a plain pixel copy), Sprite, Mesh (vertex/triangle data, bounds),
 * MeshFilter, Renderer/MeshRenderer, Camera, LODGroup and the UnityEngine.Rendering enums. Nothing
 * is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Pixel and vertex data live in managed arrays and lists, so sampling, Blit and ReadPixels all
    /// work on CPU memory. Shared static state is the shader registry, RenderTexture.active with
    /// its list of temporaries, and the camera list.
    /// </summary>
    public enum GraphicsDeviceType
    {
        Null = 4, Vulkan = 21
    }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum ShaderPropertyType { Color = 0, Float = 2, Texture = 4 }
}

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }
    public enum SpriteMeshType { Tight = 1 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        internal readonly HashSet<string> m_Properties;
        internal readonly int m_Queue;

        private Shader(string name, int queue, params string[] properties)
        {
            m_Name = name;
            m_Queue = queue;
            m_Properties = new HashSet<string>(properties);
        }

        private static readonly string[] s_StandardProps =
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic",
            "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax",
            "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask",
            "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite"
        };

        private static readonly string[] s_PieceProps =
        {
            "_Color", "_MainTex", "_Cutoff", "_BumpMap", "_BumpScale", "_EmissionColor", "_EmissionMap", "_Glossiness",
            "_Metallic", "_MetalColor", "_MetallicGlossMap", "_MetalGloss", "_MetallicAlphaGloss", "_AddRain", "_AddSnow",
            "_RippleDistance", "_RippleFreq", "_ValueNoise", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite", "_TwoSidedNormals"
        };

        private static void Add(Shader s) => s_Shaders[s.m_Name] = s;

        static Shader()
        {
            Add(new Shader("Standard", 2000, s_StandardProps));
            Add(new Shader("Standard (Specular setup)", 2000, s_StandardProps.Concat(new[] { "_SpecColor", "_SpecGlossMap" }).ToArray()));
            Add(new Shader("Custom/Piece", 2000, s_PieceProps));
            Add(new Shader("Custom/Creature", 2000, "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_Cutoff", "_Cull"));
            Add(new Shader("Custom/Player", 2000, "_Color", "_MainTex", "_BumpMap", "_SkinBumpMap", "_SkinColor", "_ChestTex", "_LegsTex", "_Glossiness", "_Metallic", "_Cutoff"));
            Add(new Shader("Custom/Vegetation", 2450, "_Color", "_MainTex", "_BumpMap", "_Cutoff", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_Cull"));
            Add(new Shader("Custom/StaticRock", 2000, "_Color", "_MainTex", "_BumpMap", "_Glossiness", "_Metallic", "_MossTex", "_MossNormal"));
            Add(new Shader("Custom/LitParticles", 3000, "_Color", "_MainTex", "_InvFade", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull"));
            Add(new Shader("Custom/Water", 3000, "_Color", "_MainTex", "_BumpMap", "_FoamTex", "_SurfaceColor", "_ShallowColor", "_DeepColor"));
            Add(new Shader("Custom/Heightmap", 2000, "_MainTex", "_Color", "_DiffuseArrayTex", "_NormalArrayTex"));
            Add(new Shader("Sprites/Default", 3000, "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha", "PixelSnap"));
            Add(new Shader("UI/Default", 3000, "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_StencilWriteMask", "_StencilReadMask", "_ColorMask", "_UseUIAlphaClip"));
            Add(new Shader("Legacy Shaders/Particles/Alpha Blended", 3000, "_TintColor", "_MainTex", "_InvFade"));
            Add(new Shader("Legacy Shaders/Particles/Additive", 3000, "_TintColor", "_MainTex", "_InvFade"));
            Add(new Shader("Legacy Shaders/Diffuse", 2000, "_Color", "_MainTex"));
            Add(new Shader("Particles/Standard Unlit", 3000, "_MainTex", "_Color", "_Cutoff", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap",
                "_DistortionStrength", "_DistortionBlend", "_SoftParticlesNearFadeDistance", "_SoftParticlesFarFadeDistance", "_CameraNearFadeDistance",
                "_CameraFarFadeDistance", "_Mode", "_ColorMode", "_FlipbookMode", "_LightingEnabled", "_DistortionEnabled", "_EmissionEnabled",
                "_BlendOp", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull"));
            Add(new Shader("Particles/Standard Surface", 3000, "_MainTex", "_Color", "_Cutoff", "_BumpScale", "_BumpMap", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull"));
            Add(new Shader("Hidden/Internal-Colored", 2000, "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias"));
            Add(new Shader("Unlit/Color", 2000, "_Color"));
            Add(new Shader("Unlit/Texture", 2000, "_MainTex"));
            Add(new Shader("Unlit/Transparent", 3000, "_MainTex"));
            Add(new Shader("Unlit/Transparent Cutout", 2450, "_MainTex", "_Cutoff"));
        }

        /// <summary>A shader carried inside an asset bundle (not findable by Shader.Find unless the game has it).</summary>
        internal static Shader Bundled(string name)
        {
            var known = Find(name);
            if (known != null) return known;
            return new Shader(name ?? "", 2000, s_StandardProps);
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            return s_Shaders.TryGetValue(name, out var s) && Object.IsAlive(s) ? s : null;
        }
        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int propertyIndex) => m_Properties.ElementAt(propertyIndex);
        /// <summary>
        /// The type is guessed from the end of the name: "…Color" gives Color, "…Tex" or "…Map"
        /// gives Texture, and anything else gives Float. Unity reads the type from the shader
        /// itself. The index order here follows the HashSet's enumeration, not the shader's
        /// declaration order.
        /// </summary>
        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            string n = GetPropertyName(propertyIndex);
            if (n.EndsWith("Color")) return ShaderPropertyType.Color;
            if (n.EndsWith("Tex") || n.EndsWith("Map") || n == "_AlphaTex") return ShaderPropertyType.Texture;
            return ShaderPropertyType.Float;
        }
        internal bool Has(string property) => m_Properties.Contains(property);
    }

    public class Material : Object
    {
        private Shader m_Shader;
        internal Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        internal Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        internal Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        internal Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        internal Dictionary<string, Vector2> m_TexScale = new Dictionary<string, Vector2>();
        internal Dictionary<string, Vector2> m_TexOffset = new Dictionary<string, Vector2>();
        internal HashSet<string> m_Keywords = new HashSet<string>();
        internal Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null)) throw new ArgumentNullException("shader", "Value cannot be null.");
            m_Shader = shader;
            m_Name = "";
        }

        private void CopyFrom(Material source)
        {
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            m_Vectors = new Dictionary<string, Vector4>(source.m_Vectors);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_TexScale = new Dictionary<string, Vector2>(source.m_TexScale);
            m_TexOffset = new Dictionary<string, Vector2>(source.m_TexOffset);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
            m_RenderQueue = source.m_RenderQueue;
        }

        internal override void OnCloned(Object source) => CopyFrom((Material)source);

        public Shader shader
        {
            get => m_Shader;
            set { if (!ReferenceEquals(value, null)) m_Shader = value; }
        }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.m_Queue : 2000);
            set => m_RenderQueue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = new HashSet<string>(value ?? new string[0]); }

        public bool HasProperty(string name) => m_Shader != null && m_Shader.Has(name);

        /// <summary>
        /// Unset floats come from this fixed table by name, whatever the shader, whereas Unity
        /// takes defaults from the shader. For example, "_Cull" gives 2 and an unknown name gives
        /// 0.
        /// </summary>
        private static float DefaultFloat(string name)
        {
            switch (name)
            {
                case "_Glossiness": return 0.5f;
                case "_GlossMapScale": case "_BumpScale": case "_OcclusionStrength": case "_DetailNormalMapScale": case "_SrcBlend": case "_ZWrite": case "_InvFade": return 1f;
                case "_Cutoff": return 0.5f;
                case "_Cull": return 2f;
                default: return 0f;
            }
        }
        private static Color DefaultColor(string name)
        {
            if (name == "_EmissionColor") return Color.black;
            if (name == "_TintColor") return new Color(0.5f, 0.5f, 0.5f, 0.5f);
            return Color.white;
        }

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out var v) ? v : DefaultFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var v) ? v : DefaultColor(name);
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var v) && Object.IsAlive(v) ? v : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        public Color GetColor(string name) => m_Values.TryGetValue(name, out var v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
        public bool HasColor(string name) => m_Values.TryGetValue(name, out var v) && v is Color;
        internal MaterialPropertyBlock Copy()
        {
            var b = new MaterialPropertyBlock();
            foreach (var kv in m_Values) b.m_Values[kv.Key] = kv.Value;
            return b;
        }
        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.m_Values.Clear();
            foreach (var kv in m_Values) other.m_Values[kv.Key] = kv.Value;
        }
    }

    // ---- Textures ----------------------------------------------------------------------------------

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color[] m_Pixels;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Allocate(int w, int h)
        {
            m_Width = Math.Max(0, w);
            m_Height = Math.Max(0, h);
            m_Pixels = new Color[m_Width * m_Height];
        }

        internal Color Sample(float u, float v)
        {
            if (m_Pixels == null || m_Width == 0 || m_Height == 0) return Color.clear;
            int x = Mathf.Clamp((int)(u * m_Width), 0, m_Width - 1);
            int y = Mathf.Clamp((int)(v * m_Height), 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        internal override void OnCloned(Object source)
        {
            if (m_Pixels != null) m_Pixels = (Color[])m_Pixels.Clone();
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// textureFormat, mipChain and linear are ignored here. Pixels are kept as full Color
        /// values with no mip levels, unlike Unity, which allocates storage in the requested
        /// format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height);
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color(0.804f, 0.804f, 0.804f, 1f);
        }
        /// <summary>Stand-in only: how many times Apply was called.</summary>
        public int applyCount { get; private set; }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// Apply only counts calls. Because Sample and Blit read m_Pixels directly, SetPixels is
        /// visible at once, whereas Unity needs Apply to upload changes to the GPU.
        /// </summary>
        public void Apply() { applyCount++; }
        public void Apply(bool updateMipmaps) { applyCount++; }

        /// <summary>Copies pixels from RenderTexture.active (the source rect) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>
        /// recalculateMipMaps is ignored. With no active RenderTexture nothing is copied, whereas
        /// Unity reads from the screen. Source pixels outside the active texture are skipped
        /// silently.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null || rt.m_Pixels == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx < 0 || sy < 0 || sx >= rt.m_Width || sy >= rt.m_Height) continue;
                    SetPixel(destX + i, destY + j, rt.m_Pixels[sy * rt.m_Width + sx]);
                }
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        private static RenderTexture s_Active;
        internal bool m_Temporary;
        /// <summary>
        /// readWrite is ignored; depth and format are only stored.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get => s_Active; set => s_Active = value; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        /// <summary>
        /// Every call creates a new texture, and ReleaseTemporary only drops it from the list.
        /// Released textures are never handed out again, as Unity's pool would do.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { m_Temporary = true, antiAliasing = antiAliasing };
            rt.m_Name = "TempBuffer " + rt.m_InstanceID + " " + width + "x" + height;
            s_Pool.Add(rt);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            s_Pool.Remove(temp);
            if (s_Active == temp) s_Active = null;
        }
    }

    public static class Graphics
    {
        /// <summary>Plain copy of the source pixels into dest (nearest sampling); the material is not run.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null || source == null) return;
            if (dest.m_Pixels == null) dest.Allocate(dest.m_Width, dest.m_Height);
            for (int y = 0; y < dest.m_Height; y++)
                for (int x = 0; x < dest.m_Width; x++)
                    dest.m_Pixels[y * dest.m_Width + x] = source.Sample((x + 0.5f) / dest.m_Width, (y + 0.5f) / dest.m_Height);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        /// <summary>
        /// extrude and meshType are ignored. The pivot is stored in pixels of rect, so a pivot of
        /// (0.5, 0.5) on a 64x32 rect gives (32, 16).
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    // ---- Meshes ------------------------------------------------------------------------------------

    public sealed class Mesh : Object
    {
        private List<Vector3> m_Vertices = new List<Vector3>();
        private List<Vector3> m_Normals = new List<Vector3>();
        private List<Vector4> m_Tangents = new List<Vector4>();
        private List<Vector2> m_UV = new List<Vector2>();
        private List<Vector2> m_UV2 = new List<Vector2>();
        private List<Color> m_Colors = new List<Color>();
        private List<List<int>> m_SubMeshes = new List<List<int>> { new List<int>() };
        private Bounds m_Bounds;

        public Mesh() { m_Name = ""; }

        internal override void OnCloned(Object source)
        {
            m_Vertices = new List<Vector3>(m_Vertices);
            m_Normals = new List<Vector3>(m_Normals);
            m_Tangents = new List<Vector4>(m_Tangents);
            m_UV = new List<Vector2>(m_UV);
            m_UV2 = new List<Vector2>(m_UV2);
            m_Colors = new List<Color>(m_Colors);
            m_SubMeshes = m_SubMeshes.Select(s => new List<int>(s)).ToList();
        }
        public int vertexCount => m_Vertices.Count;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        /// <summary>Stand-in only: true once MarkDynamic was called.</summary>
        public bool isDynamic { get; private set; }

        public Vector3[] vertices
        {
            get => m_Vertices.ToArray();
            set { m_Vertices = new List<Vector3>(value ?? new Vector3[0]); RecalculateBounds(); }
        }

        private void CheckIndices(IEnumerable<int> indices)
        {
            if (indices == null) return;
            foreach (int i in indices)
                if (i < 0 || i >= m_Vertices.Count)
                    throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices. IndexCount: " + indices.Count() + ", VertexCount: " + m_Vertices.Count);
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices.Clear(); m_Normals.Clear(); m_Tangents.Clear(); m_UV.Clear(); m_UV2.Clear(); m_Colors.Clear();
            m_SubMeshes = new List<List<int>> { new List<int>() };
            m_Bounds = new Bounds();
        }
        public void MarkDynamic() { isDynamic = true; }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = new List<Vector3>(inVertices);

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles((IEnumerable<int>)triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles((IEnumerable<int>)triangles, submesh, calculateBounds, baseVertex);
        private void SetTriangles(IEnumerable<int> tris, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            var list = tris.Select(i => i + baseVertex).ToList();
            if (list.Count % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            CheckIndices(list);
            m_SubMeshes[submesh] = list;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Count == 0) { m_Bounds = new Bounds(); return; }
            Vector3 mn = m_Vertices[0], mx = m_Vertices[0];
            foreach (var v in m_Vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            m_Bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Count];
            foreach (var sub in m_SubMeshes)
                for (int i = 0; i + 2 < sub.Count; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    Vector3 fn = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += fn; n[b] += fn; n[c] += fn;
                }
            m_Normals = n.Select(v => v.normalized).ToList();
        }

        /// <summary>An axis-aligned box mesh centred on the origin (used for placeholders and primitives).</summary>
        internal static Mesh CreateBox(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var m = new Mesh();
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            m.SetVertices(v);
            m.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    // ---- Renderers ---------------------------------------------------------------------------------

    public class Renderer : Component
    {
        internal Material[] m_Materials = new Material[0];
        internal bool[] m_OwnedMaterial = new bool[0];
        private bool m_Enabled = true;
        private MaterialPropertyBlock m_Block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// No camera or culling is checked, unlike Unity. An enabled renderer on an active object
        /// counts as visible whenever the device type is not Null.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject != null && gameObject.activeInHierarchy && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Transform probeAnchor { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) { m_Materials = new[] { value }; m_OwnedMaterial = new[] { false }; }
                else { m_Materials[0] = value; m_OwnedMaterial[0] = false; }
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
                m_OwnedMaterial = new bool[m_Materials.Length];
            }
        }

        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (m_Block != null) m_Block.CopyTo(properties); else properties.Clear(); }

        internal override void OnClonedComponent(Component source, Func<Object, Object> remap)
        {
            m_Materials = (Material[])m_Materials.Clone();
            m_OwnedMaterial = new bool[m_Materials.Length];
            m_Block = m_Block?.Copy();
            if (probeAnchor != null) probeAnchor = (Transform)remap(probeAnchor);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    // ---- Camera, LOD ------------------------------------------------------------------------------

    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_All = new List<Camera>();
        public float depth { get; set; }

        internal override void OnAddedToGameObject() { s_All.Add(this); }
        internal override void OnDestroyComponent() { s_All.Remove(this); }
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap) { s_All.Add(this); }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap)
        {
            m_LODs = m_LODs.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.Select(r => (Renderer)remap(r)).ToArray()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        }
    }
}

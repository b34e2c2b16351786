/*
 * Stand-in for Unity's rendering types: Shader (Shader.Find knows the game's shader names and gives
 * each a plausible property list), Material (keeps colours, floats, vectors, textures, keywords and
 * renderQueue; HasProperty answers from the shader's list), MaterialPropertyBlock, Texture,
 * Texture2D (real pixel storage: Get/SetPixels, Apply, ReadPixels), RenderTexture (GetTemporary,
 * active), Graphics.Blit (a plain pixel copy), Sprite, Mesh (vertex/triangle data, normals, bounds),
 * MeshFilter, Renderer/MeshRenderer/SkinnedMeshRenderer, Camera, Light, LODGroup, Font and the
 * UnityEngine.Rendering enums. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Xbox360 = 6, OpenGLES2 = 8,
        OpenGLES3 = 11, PlayStationVita = 12, PlayStation4 = 13, XboxOne = 14, PlayStationMobile = 15, Metal = 16,
        OpenGLCore = 17, Direct3D12 = 18, N3DS = 19, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23,
        GameCoreXboxOne = 24, GameCoreXboxSeries = 25, PlayStation5 = 26, PlayStation5NGGC = 27, WebGPU = 28
    }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowSamplingMode { CompareDepths = 0, RawDepth = 1, None = 2 }
    public enum OpaqueSortMode { Default = 0, FrontToBack = 1, NoDistanceSort = 2 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly List<string> s_IdNames = new List<string>();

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

        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_IdNames.Count + 1;
                s_Ids[name] = id;
                s_IdNames.Add(name);
            }
            return id;
        }
        internal static string IdToName(int id) => id >= 1 && id <= s_IdNames.Count ? s_IdNames[id - 1] : "";

        public int renderQueue => m_Queue;
        public bool isSupported => true;
        public int maximumLOD { get; set; } = 600;
        public int passCount => 1;
        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int propertyIndex) => m_Properties.ElementAt(propertyIndex);
        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            string n = GetPropertyName(propertyIndex);
            if (n.EndsWith("Color")) return ShaderPropertyType.Color;
            if (n.EndsWith("Tex") || n.EndsWith("Map") || n == "_AlphaTex") return ShaderPropertyType.Texture;
            return ShaderPropertyType.Float;
        }
        public string GetPropertyDescription(int propertyIndex) => GetPropertyName(propertyIndex);
        public int FindPropertyIndex(string propertyName) => m_Properties.ToList().IndexOf(propertyName);
        internal bool Has(string property) => m_Properties.Contains(property);

        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
        public static int globalMaximumLOD { get; set; } = int.MaxValue;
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

        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException("source", "Value cannot be null.");
            m_Shader = source.m_Shader;
            m_Name = source.m_Name;
            CopyFrom(source);
        }

        public Material(string contents) : this(Shader.Find("Standard")) { }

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
        public int rawRenderQueue => m_RenderQueue;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = new HashSet<string>(value ?? new string[0]); }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public int passCount => 1;

        public bool HasProperty(string name) => m_Shader != null && m_Shader.Has(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasVector(string name) => HasProperty(name);
        public bool HasInt(string name) => HasProperty(name);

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
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out var v) ? v : DefaultFloat(name);
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int nameID, int value) => SetFloat(nameID, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var v) ? v : DefaultColor(name);
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out var v) ? v : (Vector4)GetColor(name);
        public Vector4 GetVector(int nameID) => GetVector(Shader.IdToName(nameID));
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var v) && Object.IsAlive(v) ? v : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));
        public void SetTextureScale(string name, Vector2 value) => m_TexScale[name] = value;
        public Vector2 GetTextureScale(string name) => m_TexScale.TryGetValue(name, out var v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => m_TexOffset[name] = value;
        public Vector2 GetTextureOffset(string name) => m_TexOffset.TryGetValue(name, out var v) ? v : Vector2.zero;
        public string[] GetTexturePropertyNames() => m_Shader == null ? new string[0] : m_Shader.m_Properties.Where(p => p.EndsWith("Tex") || p.EndsWith("Map") || p == "_MainTex").ToArray();
        public void GetTexturePropertyNames(List<string> outNames) { outNames.Clear(); outNames.AddRange(GetTexturePropertyNames()); }
        public void SetFloatArray(string name, float[] values) { }
        public void SetColorArray(string name, Color[] values) { }
        public void SetVectorArray(string name, Vector4[] values) { }
        public void SetMatrix(string name, Matrix4x4 value) { }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_Tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void CopyPropertiesFromMaterial(Material mat) { if (mat != null) CopyFrom(mat); }
        public bool SetPass(int pass) => true;
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var k in start.m_Colors.Keys.Union(end.m_Colors.Keys)) SetColor(k, Color.Lerp(start.GetColor(k), end.GetColor(k), t));
            foreach (var k in start.m_Floats.Keys.Union(end.m_Floats.Keys)) SetFloat(k, Mathf.Lerp(start.GetFloat(k), end.GetFloat(k), t));
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public void SetInt(string name, int value) => m_Values[name] = (float)value;
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public void SetMatrix(string name, Matrix4x4 value) => m_Values[name] = value;
        public float GetFloat(string name) => m_Values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public int GetInt(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => m_Values.TryGetValue(name, out var v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public Vector4 GetVector(string name) => m_Values.TryGetValue(name, out var v) && v is Vector4 c ? c : Vector4.zero;
        public Texture GetTexture(string name) => m_Values.TryGetValue(name, out var v) ? v as Texture : null;
        public bool HasProperty(string name) => m_Values.ContainsKey(name);
        public bool HasFloat(string name) => m_Values.TryGetValue(name, out var v) && v is float;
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
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
        public Vector2 texelSize => new Vector2(m_Width > 0 ? 1f / m_Width : 0f, m_Height > 0 ? 1f / m_Height : 0f);
        public IntPtr GetNativeTexturePtr() => new IntPtr(m_InstanceID);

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
        private readonly TextureFormat m_Format;
        private readonly bool m_Mips;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Format = textureFormat;
            m_Mips = mipChain;
            Allocate(width, height);
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color(0.804f, 0.804f, 0.804f, 1f);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear) { }

        public TextureFormat format => m_Format;
        public override int mipmapCount => m_Mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_Width, m_Height)), 2)) : 1;
        /// <summary>Stand-in only: how many times Apply was called.</summary>
        public int applyCount { get; private set; }

        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.black, 16).ToArray()); return t; } }

        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return Color.clear;
            x = Mathf.Clamp(x, 0, m_Width - 1);
            y = Mathf.Clamp(y, 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }
        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void Apply() { applyCount++; }
        public void Apply(bool updateMipmaps) { applyCount++; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { applyCount++; }
        public bool Reinitialize(int width, int height) { Allocate(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { Allocate(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);

        /// <summary>Copies pixels from RenderTexture.active (the source rect) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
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

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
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
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool IsCreated() => true;
        public bool Create() => true;
        public void Release() { }
        public void DiscardContents() { }

        /// <summary>Stand-in only: how many temporary textures are currently handed out.</summary>
        public static int temporaryInUse => s_Pool.Count;

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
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
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Blit(source, dest);
        public static void Blit(Texture source, Material mat) { }
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src?.m_Pixels == null || dst == null) return;
            dst.m_Width = src.m_Width;
            dst.m_Height = src.m_Height;
            dst.m_Pixels = (Color[])src.m_Pixels.Clone();
        }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { m_Name = name ?? ""; }
        public Material material { get; set; }
        public int fontSize { get; set; } = 16;
        public bool dynamic => true;
        public static string[] GetOSInstalledFontNames() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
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

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Count;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new List<int>());
                while (m_SubMeshes.Count > Math.Max(1, value)) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
            }
        }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        /// <summary>Stand-in only: true once MarkDynamic was called.</summary>
        public bool isDynamic { get; private set; }

        public Vector3[] vertices
        {
            get => m_Vertices.ToArray();
            set { m_Vertices = new List<Vector3>(value ?? new Vector3[0]); RecalculateBounds(); }
        }
        public Vector3[] normals { get => m_Normals.ToArray(); set => m_Normals = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector4[] tangents { get => m_Tangents.ToArray(); set => m_Tangents = new List<Vector4>(value ?? new Vector4[0]); }
        public Vector2[] uv { get => m_UV.ToArray(); set => m_UV = new List<Vector2>(value ?? new Vector2[0]); }
        public Vector2[] uv2 { get => m_UV2.ToArray(); set => m_UV2 = new List<Vector2>(value ?? new Vector2[0]); }
        public Color[] colors { get => m_Colors.ToArray(); set => m_Colors = new List<Color>(value ?? new Color[0]); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = (value ?? new Color32[0]).Select(c => (Color)c).ToList(); }
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set
            {
                CheckIndices(value);
                m_SubMeshes = new List<List<int>> { new List<int>(value ?? new int[0]) };
                RecalculateBounds();
            }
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
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = new List<Vector3>(inVertices);
        public void SetVertices(Vector3[] inVertices) => m_Vertices = new List<Vector3>(inVertices);
        public void SetVertices(List<Vector3> inVertices, int start, int length) => m_Vertices = inVertices.Skip(start).Take(length).ToList();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = new List<Vector3>(inNormals);
        public void SetNormals(Vector3[] inNormals) => m_Normals = new List<Vector3>(inNormals);
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = new List<Vector4>(inTangents);
        public void SetColors(List<Color> inColors) => m_Colors = new List<Color>(inColors);
        public void SetColors(Color[] inColors) => m_Colors = new List<Color>(inColors);
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.Select(c => (Color)c).ToList();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = new List<Vector2>(uvs); else if (channel == 1) m_UV2 = new List<Vector2>(uvs); }
        public void SetUVs(int channel, Vector2[] uvs) => SetUVs(channel, uvs.ToList());
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs.Select(v => new Vector2(v.x, v.y)).ToList());
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs.Select(v => new Vector2(v.x, v.y)).ToList());
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(channel == 0 ? m_UV : m_UV2); }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles((IEnumerable<int>)triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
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
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public int[] GetTriangles(int submesh) => m_SubMeshes[submesh].ToArray();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_SubMeshes[submesh]); }
        public int[] GetIndices(int submesh) => GetTriangles(submesh);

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

        public void RecalculateTangents()
        {
            m_Tangents = m_Normals.Select(nm =>
            {
                Vector3 t = Vector3.Cross(nm, Vector3.up);
                if (t.sqrMagnitude < 1e-6f) t = Vector3.Cross(nm, Vector3.right);
                t = t.normalized;
                return new Vector4(t.x, t.y, t.z, 1f);
            }).ToList();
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
        private bool m_OwnsMesh;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_OwnsMesh = false; } }
        /// <summary>Like Unity: the first access makes a private copy of a shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) { m_Mesh = new Mesh(); m_OwnsMesh = true; }
                else if (!m_OwnsMesh) { var c = Instantiate(m_Mesh); c.name = m_Mesh.name + " Instance"; m_Mesh = c; m_OwnsMesh = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_OwnsMesh = true; }
        }
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap) { m_OwnsMesh = false; }
    }

    // ---- Renderers ---------------------------------------------------------------------------------

    public class Renderer : Component
    {
        internal Material[] m_Materials = new Material[0];
        internal bool[] m_OwnedMaterial = new bool[0];
        private bool m_Enabled = true;
        private MaterialPropertyBlock m_Block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isVisible => m_Enabled && gameObject != null && gameObject.activeInHierarchy && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public bool staticShadowCaster { get; set; }
        public Transform probeAnchor { get; set; }
        public int lightmapIndex { get; set; } = -1;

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
        /// <summary>Like Unity: the first access replaces the shared material by a private "(Instance)" copy.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                MakeOwned(0);
                return m_Materials[0];
            }
            set
            {
                sharedMaterial = value;
                if (m_OwnedMaterial.Length > 0) m_OwnedMaterial[0] = true;
            }
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) MakeOwned(i);
                return (Material[])m_Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < m_OwnedMaterial.Length; i++) m_OwnedMaterial[i] = true;
            }
        }
        private void MakeOwned(int i)
        {
            if (m_OwnedMaterial[i] || m_Materials[i] == null) return;
            var copy = new Material(m_Materials[i]);
            copy.name = m_Materials[i].name + " (Instance)";
            m_Materials[i] = copy;
            m_OwnedMaterial[i] = true;
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void SetSharedMaterials(List<Material> materials) => sharedMaterials = materials.ToArray();
        public void SetMaterials(List<Material> materials) => this.materials = materials.ToArray();

        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (m_Block != null) m_Block.CopyTo(properties); else properties.Clear(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetPropertyBlock(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block = properties?.Copy(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);

        internal virtual Bounds LocalMeshBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
        public Bounds localBounds { get => LocalMeshBounds(); set { } }
        /// <summary>World bounds of the local mesh bounds' eight corners.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalMeshBounds();
                Transform t = transform;
                Vector3 c = lb.center, e = lb.extents;
                Vector3 first = t.TransformPoint(c - e);
                var b = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
            set { }
        }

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
        public Mesh additionalVertexStreams { get; set; }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.triangles = sharedMesh.triangles;
            mesh.normals = sharedMesh.normals;
        }
        internal override Bounds LocalMeshBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap)
        {
            base.OnClonedComponent(source, remap);
            bones = bones?.Select(b => (Transform)remap(b)).ToArray();
            if (rootBone != null) rootBone = (Transform)remap(rootBone);
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) => m_Positions = (Vector3[])positions.Clone();
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap)
        {
            base.OnClonedComponent(source, remap);
            m_Positions = (Vector3[])m_Positions.Clone();
        }
    }

    // ---- Camera, Light, LOD ------------------------------------------------------------------------

    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_All = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>Stand-in only: how many times Render was called.</summary>
        public int renderCount { get; private set; }

        internal override void OnAddedToGameObject() { s_All.Add(this); }
        internal override void OnDestroyComponent() { s_All.Remove(this); }
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap) { s_All.Add(this); }

        public static Camera main => s_All.FirstOrDefault(c => Object.IsAlive(c) && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera") && !c.gameObject.isAsset);
        public static Camera current => null;
        public static Camera[] allCameras => s_All.Where(c => Object.IsAlive(c) && c.isActiveAndEnabled && !c.gameObject.isAsset).ToArray();
        public static int allCamerasCount => allCameras.Length;

        /// <summary>Nothing is drawn; a target texture gets the background colour.</summary>
        public void Render()
        {
            renderCount++;
            var rt = targetTexture;
            if (rt?.m_Pixels != null)
                for (int i = 0; i < rt.m_Pixels.Length; i++) rt.m_Pixels[i] = backgroundColor;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            if (orthographic)
                return new Vector3(0.5f + p.x / (2f * orthographicSize * aspect), 0.5f + p.y / (2f * orthographicSize), p.z);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(0.5f + p.x / (z * t * aspect * 2f), 0.5f + p.y / (z * t * 2f), p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = orthographic
                ? new Vector3((position.x - 0.5f) * 2f * orthographicSize * aspect, (position.y - 0.5f) * 2f * orthographicSize, position.z)
                : new Vector3((position.x - 0.5f) * 2f * t * aspect * position.z, (position.y - 0.5f) * 2f * t * position.z, position.z);
            return transform.TransformPoint(local);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, 0f));
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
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

    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    public class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_LODs.Length;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() => m_LODs.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        public void SetLODs(LOD[] lods) { m_LODs = lods?.ToArray() ?? new LOD[0]; }
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap)
        {
            m_LODs = m_LODs.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.Select(r => (Renderer)remap(r)).ToArray()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        }
    }
}

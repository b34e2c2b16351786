/*
 * Stand-in for UnityEngine.AssetBundle (a UnityEngine.Object). Real bundles are binary; this stand-in
 * reads a plain text placeholder format instead (stubs/draintarpit is one):
 *
 *   UnityStandInBundle 1                      first non-comment line (magic); '#' starts a comment
 *   bundle NAME
 *   prefab PATH                               a prefab asset; its root follows one level deeper
 *     go NAME [pos=x,y,z]
 *       meshfilter box=sx,sy,sz [center=x,y,z] [mesh=NAME]
 *       meshrenderer material=NAME[|NAME2...] [shader="Shader/Name"] [texture=NAME:r,g,b]
 *       meshcollider box=sx,sy,sz [center=x,y,z]
 *       boxcollider [center=x,y,z] [size=x,y,z]
 *       animator controller=NAME params=name:Type,...
 *       go CHILD ...                          children one level (two spaces) deeper
 *   clip PATH name=NAME length=SECONDS [loop=true]
 *   audio PATH name=NAME samples=N [channels=1] [frequency=44100] [peak=SECONDS:AMPLITUDE]
 *
 * Asset paths are lower case; LoadAsset finds an asset by its path or by its file name without
 * extension (case-insensitive) and returns the same object every time. Prefabs are marked as assets
 * (no life-cycle messages); materials with the same name are one shared object, as in a real bundle.
 * A texture is a 4x4 colour texture (0-255 channels) put in the material's _MainTex.
 * Audio is silence of the given length, with an optional single short peak.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{

    public sealed class AssetBundle : Object
    {
        private const string Magic = "UnityStandInBundle";
        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();

        private readonly List<(string path, Object asset)> m_Assets = new List<(string, Object)>();
        private readonly Dictionary<string, Material> m_Materials = new Dictionary<string, Material>();

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0UL);
        /// <summary>
        /// The crc and offset are ignored here: there is no checksum check, and the file is always
        /// read from its first byte. Unity checks a non-zero crc against the bundle and starts
        /// reading at offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            byte[] bytes = File.ReadAllBytes(path);
            var b = Parse(bytes, System.IO.Path.GetFileName(path));
            if (b == null) Debug.LogError("Unable to read header from archive file: " + path);
            return b;
        }

        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(binary, 0u);
        /// <summary>
        /// The crc is ignored here, unlike Unity, which rejects data whose checksum does not match
        /// a non-zero crc.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc)
        {
            if (binary == null) throw new ArgumentNullException(nameof(binary));
            var b = Parse(binary, "memory");
            if (b == null) Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'.");
            return b;
        }

        public string[] GetAllAssetNames() => m_Assets.Select(a => a.path).ToArray();

        private Object FindEntry(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var (path, asset) in m_Assets)
                if (string.Equals(path, name, StringComparison.OrdinalIgnoreCase)) return asset;
            foreach (var (path, asset) in m_Assets)
                if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(System.IO.Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)) return asset;
            return null;
        }

        private static Object AsType(Object asset, Type type)
        {
            if (!Object.IsAlive(asset)) return null;
            if (type == null || type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (name == null) throw new NullReferenceException("The input asset name cannot be null.");
            if (name.Length == 0) throw new ArgumentException("The input asset name cannot be empty.");
            if (m_Destroyed) throw new InvalidOperationException("This AssetBundle has been unloaded.");
            // In this stub a null type gives back the found asset unchanged, unlike Unity, which
            // throws NullReferenceException for a null type.
            return AsType(FindEntry(name), type);
        }

        // ---- the placeholder text format ---------------------------------------------------------

        private sealed class Line
        {
            public int Number;
            public int Depth;
            public string Kind;
            public string Arg;
            public Dictionary<string, string> Opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static AssetBundle Parse(byte[] bytes, string fallbackName)
        {
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { return null; }
            var lines = new List<Line>();
            bool sawMagic = false;
            string[] raw = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < raw.Length; i++)
            {
                string l = raw[i];
                int hash = IndexOfComment(l);
                if (hash >= 0) l = l.Substring(0, hash);
                if (l.Trim().Length == 0) continue;
                if (!sawMagic)
                {
                    var parts = l.Trim().Split(' ');
                    if (parts[0] != Magic) return null;
                    sawMagic = true;
                    continue;
                }
                int spaces = l.Length - l.TrimStart(' ').Length;
                var toks = Tokenize(l.Trim());
                var line = new Line { Number = i + 1, Depth = spaces / 2, Kind = toks[0].ToLowerInvariant() };
                foreach (var t in toks.Skip(1))
                {
                    int eq = t.IndexOf('=');
                    if (eq > 0) line.Opts[t.Substring(0, eq)] = t.Substring(eq + 1);
                    else if (line.Arg == null) line.Arg = t;
                }
                lines.Add(line);
            }
            if (!sawMagic) return null;

            var bundle = new AssetBundle { m_Name = fallbackName };
            try
            {
                int idx = 0;
                while (idx < lines.Count)
                {
                    Line l = lines[idx];
                    switch (l.Kind)
                    {
                        case "bundle":
                            bundle.m_Name = l.Arg ?? fallbackName;
                            idx++;
                            break;
                        case "prefab":
                            idx = bundle.ReadPrefab(lines, idx);
                            break;
                        case "clip":
                            bundle.m_Assets.Add((AssetPath(l), MakeClip(l)));
                            idx++;
                            break;
                        case "audio":
                            bundle.m_Assets.Add((AssetPath(l), MakeAudio(l)));
                            idx++;
                            break;
                        default:
                            throw new FormatException("line " + l.Number + ": unknown entry '" + l.Kind + "'");
                    }
                }
            }
            catch (FormatException e)
            {
                Debug.LogError("AssetBundle placeholder: " + e.Message);
                return null;
            }
            // Loading the same file twice gives two separate bundles here. Unity refuses to load a
            // bundle whose assets are already loaded, logs an error and returns null.
            s_Loaded.Add(bundle);
            return bundle;
        }

        private static int IndexOfComment(string l)
        {
            bool q = false;
            for (int i = 0; i < l.Length; i++)
            {
                if (l[i] == '"') q = !q;
                else if (l[i] == '#' && !q) return i;
            }
            return -1;
        }

        private static List<string> Tokenize(string s)
        {
            var res = new List<string>();
            var cur = new StringBuilder();
            bool q = false;
            foreach (char c in s)
            {
                if (c == '"') { q = !q; continue; }
                if (c == ' ' && !q)
                {
                    if (cur.Length > 0) { res.Add(cur.ToString()); cur.Clear(); }
                    continue;
                }
                cur.Append(c);
            }
            if (cur.Length > 0) res.Add(cur.ToString());
            return res;
        }

        private static string AssetPath(Line l)
        {
            if (string.IsNullOrEmpty(l.Arg)) throw new FormatException("line " + l.Number + ": '" + l.Kind + "' needs an asset path");
            return l.Arg.ToLowerInvariant();
        }

        private static float F(string s, Line l)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                throw new FormatException("line " + l.Number + ": not a number: '" + s + "'");
            return f;
        }
        private static float F(Line l, string key, float def) => l.Opts.TryGetValue(key, out var v) ? F(v, l) : def;
        private static Vector3 V3(Line l, string key, Vector3 def)
        {
            if (!l.Opts.TryGetValue(key, out var v)) return def;
            var p = v.Split(',');
            if (p.Length != 3) throw new FormatException("line " + l.Number + ": " + key + " needs x,y,z");
            return new Vector3(F(p[0], l), F(p[1], l), F(p[2], l));
        }
        private static bool B(Line l, string key, bool def) => l.Opts.TryGetValue(key, out var v) ? string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) : def;

        private int ReadPrefab(List<Line> lines, int idx)
        {
            Line head = lines[idx];
            string path = AssetPath(head);
            idx++;
            if (idx >= lines.Count || lines[idx].Kind != "go" || lines[idx].Depth != head.Depth + 1)
                throw new FormatException("line " + head.Number + ": a prefab needs one root 'go' one level deeper");
            var stack = new List<GameObject>();
            GameObject root = null;
            while (idx < lines.Count && lines[idx].Depth > head.Depth)
            {
                Line l = lines[idx];
                int level = l.Depth - head.Depth - 1; // 0 = root
                if (l.Kind == "go")
                {
                    if (level == 0 && root != null) throw new FormatException("line " + l.Number + ": a prefab has one root");
                    if (level > stack.Count) throw new FormatException("line " + l.Number + ": 'go' indented too deep");
                    var go = new GameObject(l.Arg ?? "GameObject");
                    if (level == 0) { root = go; go.MarkAsAsset(); }
                    else go.transform.SetParentSilently(stack[level - 1].transform, false);
                    go.transform.m_LocalPosition = V3(l, "pos", Vector3.zero);
                    stack.RemoveRange(level, stack.Count - level);
                    stack.Add(go);
                }
                else
                {
                    if (level < 1 || level - 1 >= stack.Count) throw new FormatException("line " + l.Number + ": component '" + l.Kind + "' has no GameObject above it");
                    AddComponentFromLine(stack[level - 1], l);
                }
                idx++;
            }
            m_Assets.Add((path, root));
            return idx;
        }

        private void AddComponentFromLine(GameObject go, Line l)
        {
            switch (l.Kind)
            {
                case "meshfilter":
                {
                    var mf = go.AddComponent<MeshFilter>();
                    mf.sharedMesh = BoxMesh(l, go.name);
                    break;
                }
                case "meshrenderer":
                {
                    var mr = go.AddComponent<MeshRenderer>();
                    string names = l.Opts.TryGetValue("material", out var n) ? n : go.name + "_Mat";
                    string shader = l.Opts.TryGetValue("shader", out var s) ? s : "Standard";
                    mr.sharedMaterials = names.Split('|').Select(name => SharedMaterial(name, shader, l)).ToArray();
                    break;
                }
                case "meshcollider":
                {
                    var mc = go.AddComponent<MeshCollider>();
                    mc.sharedMesh = BoxMesh(l, go.name + "_Collider");
                    break;
                }
                case "boxcollider":
                {
                    var bc = go.AddComponent<BoxCollider>();
                    bc.center = V3(l, "center", Vector3.zero);
                    bc.size = V3(l, "size", Vector3.one);
                    break;
                }
                case "animator":
                {
                    var an = go.AddComponent<Animator>();
                    var ps = new List<AnimatorControllerParameter>();
                    if (l.Opts.TryGetValue("params", out var list))
                    {
                        foreach (var entry in list.Split(',').Where(e => e.Length > 0))
                        {
                            var parts = entry.Split(':');
                            if (parts.Length < 2 || !Enum.TryParse(parts[1], true, out AnimatorControllerParameterType type))
                                throw new FormatException("line " + l.Number + ": parameter '" + entry + "' needs name:Type");
                            ps.Add(new AnimatorControllerParameter { name = parts[0], type = type });
                        }
                    }
                    an.runtimeAnimatorController = RuntimeAnimatorController.Create(l.Opts.TryGetValue("controller", out var cn) ? cn : go.name + "_Controller", ps.ToArray());
                    break;
                }
                default:
                    throw new FormatException("line " + l.Number + ": unknown component '" + l.Kind + "'");
            }
        }

        private static Mesh BoxMesh(Line l, string fallbackName)
        {
            Vector3 size = V3(l, "box", Vector3.one);
            Vector3 center = V3(l, "center", Vector3.zero);
            var m = Mesh.CreateBox(size);
            if (center != Vector3.zero) m.vertices = m.vertices.Select(v => v + center).ToArray();
            m.RecalculateBounds();
            m.name = l.Opts.TryGetValue("mesh", out var n) ? n : fallbackName;
            return m;
        }

        private Material SharedMaterial(string name, string shaderName, Line l)
        {
            if (m_Materials.TryGetValue(name, out var existing)) return existing;
            var m = new Material(Shader.Bundled(shaderName)) { name = name };
            if (l.Opts.TryGetValue("texture", out var t))
            {
                var parts = t.Split(':');
                var rgb = (parts.Length > 1 ? parts[1] : "128,128,128").Split(',');
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = parts[0] };
                var px = new Color32[16];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32((byte)F(rgb[0], l), (byte)F(rgb[1], l), (byte)F(rgb[2], l), 255);
                tex.SetPixels32(px);
                tex.Apply();
                m.SetTexture("_MainTex", tex);
            }
            m_Materials[name] = m;
            return m;
        }

        private static AnimationClip MakeClip(Line l)
        {
            var clip = new AnimationClip { name = l.Opts.TryGetValue("name", out var n) ? n : System.IO.Path.GetFileNameWithoutExtension(l.Arg) };
            clip.SetPlaceholder(F(l, "length", 1f), B(l, "loop", false));
            return clip;
        }

        private static AudioClip MakeAudio(Line l)
        {
            int samples = (int)F(l, "samples", 44100f);
            int channels = (int)F(l, "channels", 1f);
            int frequency = (int)F(l, "frequency", 44100f);
            string name = l.Opts.TryGetValue("name", out var n) ? n : System.IO.Path.GetFileNameWithoutExtension(l.Arg);
            var clip = AudioClip.Create(name, samples, channels, frequency, false);
            if (l.Opts.TryGetValue("peak", out var peak))
            {
                var p = peak.Split(':');
                float at = F(p[0], l), amp = p.Length > 1 ? F(p[1], l) : 0.9f;
                int centre = Mathf.Clamp((int)(at * frequency), 0, samples - 1);
                int half = Math.Max(1, frequency / 100); // a 20 ms triangle around the peak
                var data = new float[samples * channels];
                for (int i = Math.Max(0, centre - half); i <= Math.Min(samples - 1, centre + half); i++)
                {
                    float v = amp * (1f - Math.Abs(i - centre) / (float)(half + 1));
                    if (i == centre) v = amp;
                    for (int c = 0; c < channels; c++) data[i * channels + c] = ((i - centre) & 1) == 0 ? v : -v;
                }
                clip.SetData(data, 0);
            }
            return clip;
        }
    }
}

/*
 * Replaces the shader on every material of a prefab with one resolved replacement shader, carrying
 * over textures, tint, normal and metal settings read from the old shader, and can gamma-brighten
 * the albedo. For hose prefabs it also finds one wall slot per renderer, remembers its solid
 * material by base name, and swaps in cached see-through copies or the solid material again,
 * depending on the build style. The caches and registries are static and shared by all callers.
 * Refresh requests only set flags, and Tick does the work on a later call: a world refresh through
 * the piece code and a build refresh over the registered hose prefabs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using FensaroCore.Common;

namespace DrainTarPit.Visuals
{
    /// <summary>
    /// Swaps pipe materials for a usable shader and manages the hose wall look (solid or see-through).
    /// </summary>
    internal static class MaterialFixer
    {
        /// <summary>
        /// Materials Fix has already handled. Fix adds to this before it checks the shader, so a
        /// material shared by many renderers or prefabs is converted at most once.
        /// </summary>
        private static readonly HashSet<Material> Done = new HashSet<Material>();
        /// <summary>
        /// Maps a source texture to its brightened copy. After a failure it maps the texture to
        /// itself, so that texture is not tried again.
        /// </summary>
        private static readonly Dictionary<Texture, Texture> BrightCache = new Dictionary<Texture, Texture>();
        /// <summary>
        /// Keyed by source instance id and opacity percent, e.g. "12345|35". Copies that have been
        /// destroyed are built again, because the lookup also checks for null.
        /// </summary>
        private static readonly Dictionary<string, Material> ClearCache = new Dictionary<string, Material>();
        /// <summary>
        /// Maps each see-through copy made by Clear back to the solid material it came from.
        /// IsClearCopy, LooksClear and SolidOf rely on it.
        /// </summary>
        private static readonly Dictionary<Material, Material> ClearOrigin = new Dictionary<Material, Material>();
        private static readonly List<GameObject> HosePrefabs = new List<GameObject>();
        /// <summary>
        /// Solid wall materials keyed by BaseName, so a see-through material that Clear did not
        /// make can still be turned back to solid.
        /// </summary>
        private static readonly Dictionary<string, Material> SolidByName = new Dictionary<string, Material>();
        private static Shader _shader;
        /// <summary>
        /// Set before the lookup, so a null result is cached as well and the lookup never runs
        /// again.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Set by RequestWorldRefresh and cleared by Tick. _refreshPending works the same way for
        /// RequestRefresh.
        /// </summary>
        private static volatile bool _worldRefreshPending;
        private static bool _noClearShaderLogged;
        private static volatile bool _refreshPending;
        private static Shader _clearShader;
        private static bool _clearResolved;

        /// <summary>
        /// Tries the configured shader name first, then Custom/Piece, then Standard. The result is
        /// cached for all later calls.
        /// </summary>
        public static Shader ResolveShader()
        {
            if (_resolved) return _shader;
            _resolved = true;
            // With no graphics device this returns null, and because _resolved is already true,
            // Apply does nothing for the rest of the session.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                ModLog.Info("No graphics device (dedicated server?) - skipping material fix.");
                return null;
            }

            string want = ModSettings.ShaderName.Value;
            _shader = FindShader(want);

            // fallback chain
            if (_shader == null)
            {
                ModLog.Warn($"Shader '{want}' not found, trying Custom/Piece, then Standard.");
                _shader = FindShader("Custom/Piece") ?? FindShader("Standard");
            }

            if (_shader == null)
            {
                ModLog.Error("No usable replacement shader found; materials will render pink.");
            }
            else
            {
                ModLog.Info($"Material shader: {_shader.name}");
                LogShaderProperties(_shader);
            }

            return _shader;
        }

        /// <summary>
        /// Looks in Shader.Find first, then in Jotunn's prefab cache. Any exception from the cache
        /// lookup counts as not found, and an empty name returns null at once.
        /// </summary>
        private static Shader FindShader(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader s = Shader.Find(name);
            if (s != null) return s;
            try
            {
                return PrefabManager.Cache.GetPrefab<Shader>(name);
            }
            catch
            {
                return null;
            }
        }

        private static void LogShaderProperties(Shader s)
        {
            if (!ModSettings.DebugLog.Value) return;
            var sb = new System.Text.StringBuilder();
            int n = s.GetPropertyCount();
            for (int i = 0; i < n; i++)
                sb.Append(s.GetPropertyName(i)).Append(':').Append(s.GetPropertyType(i)).Append("  ");
            ModLog.Info($"Shader properties: {sb}");
        }

        /// <summary>
        /// Includes inactive children. Fix edits the material objects themselves, so the array
        /// written back holds the same references.
        /// </summary>
        public static void Apply(GameObject prefab)
        {
            Shader shader = ResolveShader();
            if (shader == null) return;

            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    Fix(mats[i], shader);
                }

                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Every old value is read before the shader is switched, because HasProperty and the
        /// getters answer for the material's current shader. After the switch, names such as
        /// _BaseColorMap would no longer be found. Defaults when a value is missing: tint white,
        /// metallic 0, smoothness 0.3, normal scale 1.
        /// </summary>
        private static void Fix(Material m, Shader shader)
        {
            if (!Done.Add(m)) return;
            if (m.shader == shader) return;

            Texture albedo = GetTex(m, "_BaseColorMap") ?? GetTex(m, "_MainTex");
            Texture normal = GetTex(m, "_NormalMap");
            Texture mask = GetTex(m, "_MaskMap");
            Color tint = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
            float origMetal = m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : 0f;
            float origSmooth = m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness") : 0.3f;
            float normalScale = m.HasProperty("_NormalScale") ? m.GetFloat("_NormalScale") : 1f;

            m.shader = shader;
            // Drops every keyword left from the old shader. Only _NORMALMAP and _METALLICGLOSSMAP
            // are turned on again below, and only when they apply.
            m.shaderKeywords = new string[0];

            Set(m, "_MainTex", Brighten(albedo, ModSettings.AlbedoBrightness.Value));
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (normal != null && m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", normal);
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", normalScale);
                m.EnableKeyword("_NORMALMAP");
            }

            // kill emission
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            m.DisableKeyword("_EMISSION");

            if (m.HasProperty("_MetalColor")) m.SetColor("_MetalColor", Color.white);

            // A mask is used only when the setting allows it. The first branch is for shaders with
            // _MetallicTex and the second for shaders with _MetallicGlossMap. Otherwise the old
            // scalar values are kept, with the old _Smoothness going into _Glossiness.
            bool useMask = mask != null && ModSettings.UseMaskMap.Value;
            if (useMask && m.HasProperty("_MetallicTex"))
            {
                m.SetTexture("_MetallicTex", mask);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 1f);
                if (m.HasProperty("_MetallicAlphaGloss")) m.SetFloat("_MetallicAlphaGloss", 1f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f);
            }
            else if (useMask && m.HasProperty("_MetallicGlossMap")) // Standard variant: metallic in R, smoothness in A
            {
                m.SetTexture("_MetallicGlossMap", mask);
                m.EnableKeyword("_METALLICGLOSSMAP");
                if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
                // The same mask texture also serves as the occlusion map.
                if (m.HasProperty("_OcclusionMap")) m.SetTexture("_OcclusionMap", mask);
            }
            else
            {
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", origMetal);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", origSmooth);
            }

            if (ModSettings.DebugLog.Value)
                ModLog.Info($"Fixed material {m.name} (albedo={Name(albedo)}, normal={Name(normal)}, mask={Name(mask)})");
        }

        /// <summary>
        /// Gamma-brightens a texture (copy on GPU, pixels on CPU, readable copy cached).
        /// Gamma raises mid-dark tones more while black and white stay the same.
        /// </summary>
        private static Texture Brighten(Texture src, float b)
        {
            // A factor of 1 or less (with a small tolerance) returns the source texture unchanged.
            if (src == null || b <= 1.001f) return src;
            if (BrightCache.TryGetValue(src, out Texture cached)) return cached;

            RenderTexture tmp = null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                // The source is drawn into an sRGB temporary render target and read back from
                // there. This works for any source, whether or not its pixels can be read on the
                // CPU.
                tmp = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, tmp);
                // ReadPixels reads from RenderTexture.active, so the temporary target has to be
                // active first. The finally block restores the previous target and releases the
                // temporary one, even when something fails.
                RenderTexture.active = tmp;
                var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, false);
                copy.ReadPixels(new Rect(0, 0, tmp.width, tmp.height), 0, 0);
                // Builds a 256-entry table of value^(1/b). For b = 2, entry 64 gives 64/255 ≈
                // 0.251, whose square root is ≈ 0.501, times 255 ≈ 127.7, so 128. Entries 0 and
                // 255 stay the same.
                var lut = new byte[256];
                for (int i = 0; i < 256; i++)
                    lut[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(i / 255f, 1f / b) * 255f), 0, 255);
                var pix = copy.GetPixels32();
                for (int i = 0; i < pix.Length; i++)
                {
                    // alpha is left untouched
                    pix[i].r = lut[pix[i].r];
                    pix[i].g = lut[pix[i].g];
                    pix[i].b = lut[pix[i].b];
                }

                copy.SetPixels32(pix);
                // Rebuilds the mip chain, since the copy was created with mipmaps.
                copy.Apply(true);
                copy.name = src.name + "_bright";
                copy.wrapMode = src.wrapMode;
                copy.filterMode = src.filterMode;
                BrightCache[src] = copy;
                return copy;
            }
            catch (System.Exception ex)
            {
                ModLog.Warn($"Could not brighten texture {src.name}: {ex.Message}");
                BrightCache[src] = src;
                return src;
            }
            finally
            {
                RenderTexture.active = prev;
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            }
        }

        /// <summary>True when a material came out of Clear (the "_clear" copies).</summary>
        internal static bool IsClearCopy(Material m)
        {
            return m != null && ClearOrigin.ContainsKey(m);
        }

        public static void RequestWorldRefresh()
        {
            _worldRefreshPending = true;
            ModLog.Verbose("Hoses: world look refresh queued for the next frame");
        }

        /// <summary>
        /// Plain substring test on the prefab name, so any name that contains "Elbow" counts as a
        /// hose.
        /// </summary>
        private static bool IsHose(string n) { return n.Contains("Hose_Straight") || n.Contains("Elbow"); }

        /// <summary>True when the build style should be the clear one and the platform allows clear builds.</summary>
        private static bool WantsClear
        {
            // Used only to decide whether the refresh log shows opacity. ApplyLook makes its own
            // check.
            get { return ModSettings.EffBuildStyle == HoseStyleOption.Clear && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// Registers a hose prefab, remembers its solid wall materials and applies the current build style.
        /// </summary>
        public static void MakeHosesClear(GameObject prefab)
        {
            // Does nothing without a graphics device or for a prefab that is not a hose. A prefab
            // that registers twice is listed only once.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !IsHose(prefab.name)) return;
            if (!HosePrefabs.Contains(prefab)) HosePrefabs.Add(prefab);
            Renderer[] rend = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rend)
            {
                Material[] mats = r.sharedMaterials;
                int slot = WallSlot(mats);
                // A slot that already looks see-through is skipped, so it never replaces the solid
                // entry stored under the same base name.
                if (slot < 0 || LooksClear(mats[slot])) continue;
                SolidByName[BaseName(mats[slot])] = mats[slot];
                ModLog.Verbose("Hoses: solid wall material of " + prefab.name + " = " + mats[slot].name);
            }
            ApplyHoseStyle(prefab);
        }

        /// <summary>
        /// Keeps stripping " (Instance)" and "_clear" from the end, in any order, until neither is
        /// left. For example, "Leather_clear (Instance)" becomes "Leather_clear" and then
        /// "Leather". A null material gives "".
        /// </summary>
        private static string BaseName(Material m)
        {
            string n = m != null ? m.name : "";
            bool changed = true;
            while (changed)
            {
                changed = false;
                if (n.EndsWith(" (Instance)")) { n = n.Substring(0, n.Length - " (Instance)".Length); changed = true; }
                if (n.EndsWith("_clear")) { n = n.Substring(0, n.Length - "_clear".Length); changed = true; }
            }
            return n;
        }

        private static bool LooksClear(Material m)
        {
            // Counts as see-through when Clear made it, when its name contains "_clear", or when
            // its render queue is Transparent (3000) or higher.
            return m != null && (ClearOrigin.ContainsKey(m) || m.name.Contains("_clear") || m.renderQueue >= (int)UnityEngine.Rendering.RenderQueue.Transparent);
        }

        /// <summary>
        /// The solid wall material for a slot: the origin of one of our clear copies, the slot's own material
        /// when it is solid, or the remembered solid one with the same base name.
        /// </summary>
        private static Material SolidOf(Material current, string who)
        {
            // Checks in order: the recorded origin of one of our copies, then the material itself
            // when it is solid, then the entry stored under its base name. If none of these works,
            // the see-through material is returned unchanged.
            if (current == null) return current;
            if (ClearOrigin.TryGetValue(current, out Material origin) && !LooksClear(origin)) return origin;
            if (!LooksClear(current)) { SolidByName[BaseName(current)] = current; return current; } // remember it as the source next time
            if (SolidByName.TryGetValue(BaseName(current), out origin) && origin != null)
            {
                ModLog.Verbose("Hoses: " + who + " had a see-through wall material that was not ours (" + current.name + "): its solid one is " + origin.name);
                return origin;
            }
            ModLog.Warn("Hoses: no solid wall material known for " + current.name + " on " + who + " - it stays see-through");
            return current;
        }

        public static void RequestRefresh()
        {
            _refreshPending = true;
            ModLog.Verbose("Hoses: build look refresh of the hose prefabs queued for the next frame");
        }

        /// <summary>
        /// Meant to be called again and again. Each flag is cleared before its work runs, so a
        /// request made during that work stays queued for the next call. A world refresh runs
        /// before a build refresh.
        /// </summary>
        public static void Tick()
        {
            if (_worldRefreshPending)
            {
                _worldRefreshPending = false;
                int done = DrainTarPit.Building.DtpPiece.ShowAllHoseLooks();
                ModLog.Info($"World Hose Style {ModSettings.EffWorldStyle}" + (ModSettings.EffWorldStyle == WorldHoseStyleOption.Transparent ? $" (opacity {ModSettings.WorldHoseOpacity.Value:0.00})" : "") + $": {done} loaded hose(s) shown again");
            }
            if (!_refreshPending) return;
            _refreshPending = false;
            RefreshHoses();
        }

        private static void RefreshHoses()
        {
            try
            {
                // Only the registered prefabs change. Prefabs that have been destroyed are
                // skipped, and errors are logged instead of thrown.
                if (HosePrefabs.Count == 0) return;
                int changed = 0;
                foreach (GameObject p in HosePrefabs)
                    if (p != null) changed += ApplyHoseStyle(p);
                ModLog.Info($"Build Hose Style {ModSettings.EffBuildStyle}" + (WantsClear ? $" (opacity {ModSettings.EffBuildOpacity:0.00})" : "") + $" will be used for hoses built from now on ({changed} prefab renderer(s) changed); hoses already built keep the look they were built with.");
            }
            catch (System.Exception ex)
            {
                ModLog.Warn($"Could not refresh the hose look: {ex.Message}");
            }
        }

        /// <summary>
        /// Picks the first slot whose name contains "leather" in any case. For example, ["Metal",
        /// "Leather_mat"] gives 1. Otherwise it falls back to slot 0 if that slot is set, and
        /// returns -1 if not.
        /// </summary>
        private static int WallSlot(Material[] mats)
        {
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] != null && mats[i].name.ToLowerInvariant().Contains("leather")) return i;
            return mats.Length > 0 && mats[0] != null ? 0 : -1;
        }

        private static int ApplyHoseStyle(GameObject root)
        {
            return ApplyLook(root, ModSettings.EffBuildStyle, ModSettings.EffBuildOpacity);
        }

        /// <summary>Applies a look: Clear makes the wall slot see-through, Solid turns it back to the solid material.</summary>
        public static int ApplyLook(GameObject root, HoseStyleOption style, float opacity)
        {
            bool wantClear = style == HoseStyleOption.Clear && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            Shader clearShader = wantClear ? ResolveClearShader() : null;
            if (wantClear && clearShader == null)
            {
                if (!_noClearShaderLogged) { _noClearShaderLogged = true; ModLog.Warn("ClearHoses: no transparent-capable shader found (tried Standard, Sprites/Default, Hidden/Internal-Colored) - hoses stay solid."); }
                wantClear = false;
            }

            int changed = 0;
            Renderer[] rend = root.GetComponentsInChildren<Renderer>(true); // inactive children too
            foreach (Renderer r in rend)
            {
                Material[] mats = r.sharedMaterials;
                int slot = WallSlot(mats);
                // Renderers without a usable wall slot are skipped.
                if (slot < 0) continue;
                Material cur = mats[slot];
                Material solid = SolidOf(cur, root.name);
                Material repl = wantClear ? Clear(solid, clearShader, opacity) : solid;
                // With the same style and opacity, Clear returns the cached copy, so applying the
                // look again changes nothing and counts nothing.
                if (repl == cur) continue;
                mats[slot] = repl;
                // The sharedMaterials getter returns a copy of the array, so the edited array has
                // to be assigned back to take effect.
                r.sharedMaterials = mats;
                changed++;
            }
            return changed;
        }

        private static Shader ResolveClearShader()
        {
            // Takes the first of three shaders that can be found. A null result is cached too, so
            // the search runs only once.
            if (_clearResolved) return _clearShader;
            _clearResolved = true;
            string[] names = { "Standard", "Sprites/Default", "Hidden/Internal-Colored" };
            foreach (string n in names)
            {
                Shader s = FindShader(n);
                if (s != null) { _clearShader = s; ModLog.Info("ClearHoses shader: " + s.name); break; }
            }
            return _clearShader;
        }

        /// <summary>
        /// Sets the see-through amount: Standard and Sprites/Default get white with the alpha set,
        /// other shaders a darker tint with the alpha set.
        /// </summary>
        private static void SetOpacity(Material c, float a)
        {
            string sn = c.shader != null ? c.shader.name : "";
            // Standard gets white through the material's main color. Other shaders are set only if
            // they have _Color: Sprites/Default gets white, and any other shader gets a fixed
            // darker tint with the same alpha.
            if (sn == "Standard") { c.color = new Color(1f, 1f, 1f, a); return; }
            if (c.HasProperty("_Color"))
                c.SetColor("_Color", sn == "Sprites/Default" ? new Color(1f, 1f, 1f, a) : new Color(0.55f, 0.5f, 0.4f, a));
        }

        private static Material Clear(Material src, Shader clearShader, float opacity)
        {
            // Opacity steps get rounded to 1% and kept in the cache key.
            opacity = Mathf.Clamp(Mathf.Round(opacity * 100f) / 100f, 0.01f, 1f);
            // For example, 0.347 becomes round(34.7) / 100 = 0.35 with key "id|35". Zero or
            // negative values are clamped to 0.01, so a copy is never fully invisible.
            string key = src.GetInstanceID() + "|" + Mathf.RoundToInt(opacity * 100f);
            if (ClearCache.TryGetValue(key, out Material cached) && cached != null) return cached;

            // The "_clear" suffix is what BaseName strips and what LooksClear detects. Only the
            // albedo texture is copied from the source.
            var m = new Material(clearShader) { name = src.name + "_clear" };
            Texture albedo = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            if (albedo != null && m.HasProperty("_MainTex")) m.mainTexture = albedo;
            // Shaders other than Standard get alpha blending, no depth writes and both faces
            // drawn, each only if the shader has that property. The render queue is always set to
            // Transparent.
            if (clearShader.name != "Standard")
            {
                if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
                if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0); // both sides
                m.renderQueue = 3000;
            }
            else
            {
                // Standard's fade mode with alpha blending
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.4f);
                // Mode 2 together with these keywords is the fade setup for Standard. Here the
                // blend properties are set without checking for them.
                m.SetFloat("_Mode", 2f);
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.renderQueue = 3000;
            }
            SetOpacity(m, opacity);
            ClearCache[key] = m;
            // Records the source so that SolidOf can turn this copy back into its solid material.
            ClearOrigin[m] = src;
            return m;
        }

        private static Texture GetTex(Material m, string prop)
        {
            // Returns null when the material's current shader has no such property.
            if (!m.HasProperty(prop)) return null;
            return m.GetTexture(prop);
        }

        private static string Name(Object o) { return o == null ? "none" : o.name; }

        private static void Set(Material m, string prop, Texture t)
        {
            // Leaves the slot as it is when there is no texture or the shader has no such
            // property.
            if (t != null && m.HasProperty(prop)) m.SetTexture(prop, t);
        }
    }
}

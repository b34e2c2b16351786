/*
 * Moves building-piece materials whose shader is absent onto one shader found at runtime, carrying
 * over their albedo, normal and mask textures and optionally gamma-brightening the albedo;
 * separately, it gives hose prefabs a solid or translucent wall material. Apply resolves the
 * replacement shader once, then edits each shared material in place, once. The resolved shader,
 * the set of handled materials and the brightened-texture cache are static and last for the
 * session. For hoses, MakeHosesClear fills a registry of hose prefabs and their solid wall
 * materials, RequestRefresh and RequestWorldRefresh only raise flags, and Tick, called each frame,
 * runs the queued repaint. ApplyLook always rebuilds from the solid material, swapping in a cached
 * translucent copy per material and opacity, and ClearOrigin maps each copy back to its source.
 */
using System.Collections.Generic;
using BepInEx;
using DrainTarPit.Building;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Visuals
{
    /// <summary>
    /// Replaces the missing (error) shader on DTP prefab materials with a shader that exists in-game.
    ///
    /// Each material's albedo, normal and mask textures are copied onto the shader named in the
    /// "ShaderName" setting, falling back to Custom/Piece and then Standard. With debug logging on, the
    /// "Shader properties:" line lists what the chosen shader expects.
    /// </summary>
    internal static class MaterialFixer
    {
        /// <summary>
        /// Replacement shader chosen by ResolveShader; it stays null when no candidate exists or
        /// there is no graphics device.
        /// </summary>
        private static Shader _shader;
        /// <summary>
        /// Set before the lookup runs, so the search, its warnings and the property log happen once
        /// per session even when the result is null.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// After the first call this returns the cached shader. The first call tries the configured
        /// name, then Custom/Piece, then Standard, and stops at the first hit. Example: if a
        /// ShaderName of "Foo" is not found, FindShader("Custom/Piece") runs, and Standard is tried
        /// only if that also gives null.
        /// </summary>
        public static Shader ResolveShader()
        {
            if (_resolved)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.ResolveShader:28", 2d, $"MaterialFixer.ResolveShader: returns {_shader} (line 28)");
                return _shader;
            }
            _resolved = true;

            // A dedicated server has no graphics device, so there is nothing to fix there.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                ModLog.Info($"No graphics device (dedicated server?) - skipping material fix (device={SystemInfo.graphicsDeviceType}).");
                return null;
            }

            // An empty setting makes FindShader return null at once, so the fallback chain takes
            // over.
            var name = ModSettings.ShaderName.Value;
            _shader = FindShader(name);
            if (_shader == null)
            {
                // "Standard" stays last because it is the one shader every Unity build ships.
                ModLog.Warn($"Shader '{name}' not found, trying Custom/Piece, then Standard.");
                _shader = FindShader("Custom/Piece") ?? FindShader("Standard");
            }

            if (_shader == null)
                ModLog.Error($"No usable replacement shader found; materials will render pink (shader={_shader != null}).");
            else
            {
                ModLog.Info($"Material shader: {_shader.name}");
                // This writes nothing unless the DebugLog setting is on.
                LogShaderProperties(_shader);
            }
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.ResolveShader:52", 2d, $"MaterialFixer.ResolveShader: returns {_shader} (line 52)");
            return _shader;
        }

        /// <summary>Shader.Find, then the game's prefabs. Any failure is logged.</summary>
        private static Shader FindShader(string name)
        {
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.FindShader", 2d, $"MaterialFixer.FindShader(name={name})");
            if (string.IsNullOrEmpty(name))
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.FindShader:58", 2d, $"MaterialFixer.FindShader: returns null (line 58) - inputs (name={name})");
                return null;
            }
            // Shader.Find only sees shaders that are loaded or included in the build. A miss falls
            // through to KyPrefabs.Asset, whose result is returned as is, null included.
            var s = Shader.Find(name);
            if (s != null)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.FindShader:60", 2d, $"MaterialFixer.FindShader: returns {s} (line 60)");
                return s;
            }

            // Any exception from the prefab lookup is caught and logged only at verbose level, so
            // a bad name yields null and the caller's fallback chain carries on.
            try
            {
                var found = KyPrefabs.Asset<Shader>(name);
                ModLog.Verbose($"MaterialFixer.FindShader: returns {(found != null ? found.name : "none")} (line 61) - looked up '{name}'");
                return found;
            }
            catch (System.Exception ex)
            {
                ModLog.Verbose($"MaterialFixer.FindShader: returns none (line 61) - {ex.GetType().FullName}: {ex.Message} looking up '{name}'");
                return null;
            }
        }

        /// <summary>
        /// Writes each property of the chosen shader as name:type pairs separated by two spaces,
        /// e.g. "_MainTex:Texture  _Color:Color  ". It does nothing unless DebugLog is on.
        /// </summary>
        private static void LogShaderProperties(Shader s)
        {
            if (!ModSettings.DebugLog.Value)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.LogShaderProperties:66", 2d, $"MaterialFixer.LogShaderProperties: returns (line 66) - inputs (s={s})");
                return;
            }
            var sb = new System.Text.StringBuilder();
            int count = s.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                sb.Append(s.GetPropertyName(i)).Append(':').Append(s.GetPropertyType(i)).Append("  ");
            }
            ModLog.Info("Shader properties: " + sb);
        }

        /// <summary>Puts the replacement shader on every material of the prefab's renderers.</summary>
        public static void Apply(GameObject prefab)
        {
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Apply", 2d, $"MaterialFixer.Apply(prefab={prefab})");
            // The shader is resolved lazily here, so the first prefab processed triggers the
            // search. With no shader, every prefab is left untouched.
            Shader shader = ResolveShader();
            if (shader == null)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Apply:77", 2d, $"MaterialFixer.Apply: returns (line 77) - inputs (prefab={prefab})");
                return;
            }

            // Null entries in sharedMaterials are skipped.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The true argument to GetComponentsInChildren includes inactive children.
                // Materials are changed in place, so every renderer and prefab sharing one sees
                // the result.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null) Fix(mats[i], shader);
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Materials already handled, so a material shared by many pieces is processed once.
        /// Entries are never removed, so membership lasts for the session.
        /// </summary>
        private static readonly HashSet<Material> Done = new HashSet<Material>();

        /// <summary>
        /// Moves one material onto the replacement shader. Old values are read before the shader
        /// swap because HasProperty and the getters answer for the material's current shader; after
        /// the swap, the old property names would no longer be found.
        /// </summary>
        private static void Fix(Material m, Shader shader)
        {
            // The Add happens before the shader check, so a material that already had the right
            // shader is also marked as handled.
            if (!Done.Add(m))                               // already processed this material (shared across pieces)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Fix:89", 2d, $"MaterialFixer.Fix: returns (line 89) - inputs (m={m}, shader={shader})");
                return;
            }
            if (m.shader == shader)                         // already correct, nothing to do
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Fix:90", 2d, $"MaterialFixer.Fix: returns (line 90) - inputs (m={m}, shader={shader})");
                return;
            }

            // Capture whatever this material carried before we strip it.
            Texture albedo = GetTex(m, "_BaseColorMap") ?? GetTex(m, "_MainTex");
            Texture normal = GetTex(m, "_NormalMap");
            Texture mask = GetTex(m, "_MaskMap");
            // Defaults apply when the old shader lacks a property: white tint, non-metal,
            // smoothness 0.3 and normal strength 1.
            Color baseCol = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
            float metallic = m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : 0f;
            float smooth = m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness") : 0.3f;
            float normalScale = m.HasProperty("_NormalScale") ? m.GetFloat("_NormalScale") : 1f;

            // Re-point the shader and clear the old keywords.
            m.shader = shader;
            // An empty keyword list drops variants that were switched on for the old shader; the
            // keywords this shader needs are enabled again below.
            m.shaderKeywords = new string[0];

            // Albedo: Standard names it _MainTex.
            Set(m, "_MainTex", Brighten(albedo, ModSettings.AlbedoBrightness.Value));

            // The tint multiplied over _MainTex takes the old base colour.
            if (m.HasProperty("_Color")) m.SetColor("_Color", baseCol);

            // Normal map (bumps/depth).
            if (normal != null && m.HasProperty("_BumpMap"))
            {
                // Standard only samples _BumpMap with the _NORMALMAP keyword, which was cleared
                // above, so the keyword is enabled together with the texture. With no old normal
                // map the keyword stays off.
                m.SetTexture("_BumpMap", normal);
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", normalScale);
                m.EnableKeyword("_NORMALMAP");
            }

            // No emission.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            // Emission is cleared by colour and by map, and its keyword is turned off, so nothing
            // left in the material's saved properties glows.
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            m.DisableKeyword("_EMISSION");

            // Keep the metal tint neutral.
            if (m.HasProperty("_MetalColor")) m.SetColor("_MetalColor", Color.white);

            // Metal/roughness from the mask map only when the setting asks for it; otherwise the old scalar values.
            bool useMask = mask != null && ModSettings.UseMaskMap.Value;
            // The first branch serves a shader with a _MetallicTex slot and sets the scalar
            // factors to 1, so the texture values come through unscaled. The second serves one
            // with _MetallicGlossMap, as Standard has. Standard reads metallic from red, occlusion
            // from green and smoothness from alpha, the common mask-map packing, which is why the
            // same texture also goes into _OcclusionMap. The else branch writes smoothness under
            // Standard's name, _Glossiness.
            if (useMask && m.HasProperty("_MetallicTex"))
            {
                m.SetTexture("_MetallicTex", mask);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 1f);
                if (m.HasProperty("_MetallicAlphaGloss")) m.SetFloat("_MetallicAlphaGloss", 1f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f);
            }
            else if (useMask && m.HasProperty("_MetallicGlossMap"))
            {
                m.SetTexture("_MetallicGlossMap", mask);
                m.EnableKeyword("_METALLICGLOSSMAP");
                if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
                if (m.HasProperty("_OcclusionMap")) m.SetTexture("_OcclusionMap", mask);
            }
            else
            {
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            }

            // One line per material, and only when DebugLog is on.
            if (ModSettings.DebugLog.Value)
                ModLog.Info($"Fixed material {m.name} (albedo={Name(albedo)}, normal={Name(normal)}, mask={Name(mask)})");
        }

        // Cache of brightened copies, keyed by the original texture (so each is only made once per game session).
        private static readonly Dictionary<Texture, Texture> BrightCache = new Dictionary<Texture, Texture>();

        /// <summary>
        /// Returns a copy of src with its colours brightened by exponent b (b&gt;1 = brighter, gamma 1/b).
        /// The texture is blitted to a temporary render texture and read back, so compressed textures work too.
        /// </summary>
        private static Texture Brighten(Texture src, float b)
        {
            // A b at or below 1.001 counts as no change, so values that would darken or barely
            // alter the texture return the source itself. A null source is returned as null.
            if (src == null || b <= 1.001f)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Brighten:153", 2d, $"MaterialFixer.Brighten: returns {src} (line 153)");
                return src;
            }
            // A cache hit may also be the source itself, stored after a failed attempt.
            if (BrightCache.TryGetValue(src, out var t))
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Brighten:155", 2d, $"MaterialFixer.Brighten: returns {t} (line 155)");
                return t;
            }

            RenderTexture rt = null;
            // The active render texture is saved because ReadPixels reads from
            // RenderTexture.active, which is switched below. The finally block restores it and
            // releases the temporary one on success and failure alike.
            var prev = RenderTexture.active;
            try
            {
                // Blitting through an sRGB render texture lets the GPU decode a compressed or
                // non-readable source. The non-linear Texture2D keeps the read-back values in the
                // same gamma space.
                rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;

                var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, mipChain: true, linear: false);
                copy.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                // A single 256-entry table maps each 8-bit channel value v to 255 × (v/255)^(1/b).
                // Example with b = 2: v = 64 gives 64/255 ≈ 0.251, its square root ≈ 0.501, times
                // 255 ≈ 127.8, stored as 128. The values 0 and 255 map to themselves.
                var lut = new byte[256];
                for (int i = 0; i < 256; i++)
                {
                    lut[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(i / 255f, 1f / b) * 255f), 0, 255);
                }
                var pxs = copy.GetPixels32();
                for (int i = 0; i < pxs.Length; i++)
                {
                    // Only the colour channels pass through the table; alpha is left as read.
                    pxs[i].r = lut[pxs[i].r];
                    pxs[i].g = lut[pxs[i].g];
                    pxs[i].b = lut[pxs[i].b];
                }
                copy.SetPixels32(pxs);
                copy.Apply(updateMipmaps: true);   // rebuild the mips after the CPU edit
                copy.name = src.name + "_bright";
                // Wrap and filter modes are copied so the brightened copy samples like its source.
                copy.wrapMode = src.wrapMode;
                copy.filterMode = src.filterMode;
                BrightCache[src] = copy;
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Brighten:172", 2d, $"MaterialFixer.Brighten: returns {copy} (line 172)");
                return copy;
            }
            catch (System.Exception e)
            {
                ModLog.Warn($"Could not brighten texture {src.name}: {e.Message}");
                BrightCache[src] = src;        // don't retry every frame
                return src;
            }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }

        // Clear copies, keyed by the source material's instance id and the opacity in percent.
        private static readonly Dictionary<string, Material> ClearCache = new Dictionary<string, Material>();

        // Copy -> original. Lets a renderer that already carries a copy find its original again on a later pass.
        private static readonly Dictionary<Material, Material> ClearOrigin = new Dictionary<Material, Material>();

        /// <summary>True for a material this class handed out as a hose "clear" copy.</summary>
        internal static bool IsClearCopy(Material m) => m != null && ClearOrigin.ContainsKey(m);

        // --- Hose pipe look ---------------------------------------------------------------------------

        public static void RequestWorldRefresh()
        {
            // Tick picks it up on the next frame.
            _worldRefreshPending = true;
            // Several requests before the next Tick collapse into one repaint, because the flag is
            // a single bool.
            ModLog.Verbose($"Hoses: world look refresh queued for the next frame (pending={_worldRefreshPending})");
        }

        /// <summary>
        /// Volatile, so Tick reads the latest write whichever thread made it. Tick clears the flag
        /// before repainting, so a request that arrives during the repaint queues another.
        /// </summary>
        private static volatile bool _worldRefreshPending;

        /// <summary>
        /// A case-sensitive substring test on the prefab name: any name containing "Hose_Straight"
        /// or "Elbow" counts, while "hose_straight" does not.
        /// </summary>
        private static bool IsHose(string n) => n.Contains("Hose_Straight") || n.Contains("Elbow");

        // No see-through look on a device without graphics.
        private static bool WantsClear => ModSettings.EffBuildStyle == HoseStyleOption.Transparent
                                       && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>Registers a hose prefab, remembers its solid wall material and puts the current build look on it.</summary>
        public static void MakeHosesClear(GameObject prefab)
        {
            // Without graphics, or for a prefab whose name does not pass IsHose, nothing is
            // registered.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !IsHose(prefab.name))
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Verbose($"MaterialFixer.MakeHosesClear: returns (line 206) - inputs (prefab={prefab})");
                return;
            }
            // The Contains check keeps a prefab passed in twice from being repainted twice per
            // refresh.
            if (!HosePrefabs.Contains(prefab)) HosePrefabs.Add(prefab);
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                int wall = WallSlot(mats);
                // Only a wall material that does not look translucent is recorded, so a prefab
                // that already carries a clear copy cannot replace the known solid material under
                // that base name. A later solid entry for the same base name overwrites the
                // earlier one.
                if (wall >= 0 && !LooksClear(mats[wall]))
                {
                    SolidByName[BaseName(mats[wall])] = mats[wall];
                    ModLog.Verbose($"Hoses: solid wall material of {prefab.name} = {mats[wall].name}");
                }
            }
            // The current build look is applied at once, so a prefab registered after a setting
            // change still gets it.
            ApplyHoseStyle(prefab);
        }

        // Base names whose solid wall material is already known.
        private static readonly Dictionary<string, Material> SolidByName = new Dictionary<string, Material>();

        // Hose prefabs registered by MakeHosesClear, so a setting change can repaint them.
        private static readonly List<GameObject> HosePrefabs = new List<GameObject>();

        /// <summary>A material minus its clear-setup naming, whichever world or build it came from.</summary>
        private static string BaseName(Material m)
        {
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.BaseName", 2d, $"MaterialFixer.BaseName(m={m})");
            // A null material gives an empty name.
            var n = m != null ? m.name : "";
            bool stripped = true;
            // Both suffixes are stripped repeatedly, in any nesting, until neither is left.
            // Example: "Leather_clear (Instance)" loses " (Instance)", then "_clear", and the next
            // pass finds nothing, giving "Leather".
            while (stripped)
            {
                stripped = false;
                if (n.EndsWith(" (Instance)")) { n = n.Substring(0, n.Length - " (Instance)".Length); stripped = true; }
                if (n.EndsWith("_clear"))      { n = n.Substring(0, n.Length - "_clear".Length); stripped = true; }
            }
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.BaseName:233", 2d, $"MaterialFixer.BaseName: returns {n} (line 233)");
            return n;
        }

        /// <summary>Whether a material looks see-through already: a copy made by this setup, or the loaded
        /// copies of one (which carry no origin mark, so the name and the render queue are checked too).</summary>
        private static bool LooksClear(Material m) =>
            m != null && (ClearOrigin.ContainsKey(m) || m.name.Contains("_clear") || m.renderQueue >= 3000);

        /// <summary>
        /// The solid material behind whatever has been put in a slot: the origin of one of our copies, the
        /// material itself if it is solid, or the solid material last seen under the same base name.
        /// </summary>
        private static Material SolidOf(Material current, string who)
        {
            // A null slot passes through unchanged.
            if (current == null)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.SolidOf:242", 2d, $"MaterialFixer.SolidOf: returns {current} (line 242)");
                return current;
            }
            // The origin must itself look solid, so a copy whose source was already translucent
            // falls through to the checks below.
            if (ClearOrigin.TryGetValue(current, out var solid) && !LooksClear(solid))   // our own copy
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.SolidOf:243", 2d, $"MaterialFixer.SolidOf: returns {solid} (line 243)");
                return solid;
            }
            if (!LooksClear(current))                                                      // already solid
            {
                // Each solid material seen here also updates SolidByName. Copies of it that carry
                // no origin entry can then still find it by base name.
                SolidByName[BaseName(current)] = current;
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.SolidOf:244", 2d, $"MaterialFixer.SolidOf: returns {current} (line 244)");
                return current;
            }
            // A translucent material with no origin entry, such as a loaded copy, is matched by
            // base name: "Leather_clear (Instance)" finds the entry stored under "Leather".
            if (SolidByName.TryGetValue(BaseName(current), out solid) && solid != null)
            {
                ModLog.Verbose($"Hoses: {who} had a see-through wall material that was not ours ({current.name}): its solid one is {solid.name}");
                return solid;
            }
            // With nothing known, the translucent material itself is returned, so the caller works
            // from it.
            ModLog.Warn($"Hoses: no solid wall material known for {current.name} on {who} - it stays see-through");
            return current;
        }

        /// <summary>
        /// Same pattern as the world flag: RequestRefresh sets it, and Tick reads and clears it.
        /// </summary>
        private static volatile bool _refreshPending;

        /// <summary>
        /// Queue a refresh of the build look on the next frame. The refresh itself runs from Tick.
        /// </summary>
        public static void RequestRefresh()
        {
            _refreshPending = true;
            ModLog.Verbose($"Hoses: build look refresh of the hose prefabs queued for the next frame (pending={_refreshPending})");
        }

        // Set once the missing transparent shader has been reported, so it is logged only once.
        private static bool _noClearShaderLogged;

        /// <summary>Called every frame. Runs the queued world-look and build-look refreshes.</summary>
        public static void Tick()
        {
            // The world repaint runs independently of the build flag, so both can run in the same
            // frame, world first.
            if (_worldRefreshPending)
            {
                // Cleared before the work, so a request raised during the repaint is kept for the
                // next frame.
                _worldRefreshPending = false;
                // Repaints the hoses already on the map for the current World Hose Style.
                int shown = DrainTarPit.Building.DtpPiece.ShowAllHoseLooks();
                ModLog.Info($"World Hose Style {ModSettings.EffWorldStyle}{(ModSettings.EffWorldStyle == WorldHoseStyleOption.Transparent ? $" (opacity {ModSettings.WorldHoseOpacity.Value:0.00})" : "")}: {shown} loaded hose(s) shown again");
            }
            if (!_refreshPending)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Tick:267", 2d, $"MaterialFixer.Tick: returns (line 267) - when !_refreshPending: _refreshPending={_refreshPending}");
                return;
            }
            // Cleared before RefreshHoses, so an exception there cannot make every later frame
            // retry; RefreshHoses also catches its own errors.
            _refreshPending = false;
            RefreshHoses();
        }

        /// <summary>Re-applies the current wall look to the DTP hose prefabs (straight + stacked elbows).</summary>
        private static void RefreshHoses()
        {
            try
            {
                // The list stays empty until MakeHosesClear has accepted a hose prefab.
                if (HosePrefabs.Count == 0)
                {
                    if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.RefreshHoses:276", 2d, $"MaterialFixer.RefreshHoses: returns (line 276) - when HosePrefabs.Count == 0: HosePrefabs.Count={HosePrefabs.Count}");
                    return;
                }

                int touched = 0;
                foreach (var root in HosePrefabs)
                {
                    // A destroyed prefab compares equal to null under Unity's object equality and
                    // is skipped, not removed.
                    if (root == null) continue;
                    touched += ApplyHoseStyle(root);
                }
                // WantsClear only shapes this message; ApplyLook decides the look from the style
                // it is given.
                ModLog.Info($"Build Hose Style {ModSettings.EffBuildStyle}{(WantsClear ? $" (opacity {ModSettings.EffBuildOpacity.ToString("0.00")})" : "")} will be used for hoses built from now on ({touched} prefab renderer(s) changed); hoses already built keep the look they were built with.");
            }
            catch (System.Exception e)
            {
                // Errors are logged as a warning, and the refresh does not run again until the
                // next request.
                ModLog.Warn($"Could not refresh the hose look: {e.Message}");
            }
        }

        // A hose piece's pipe uses two materials: the leather wrap and the metal band. Which one is the
        // wrap is decided by name, never by position, because the hose shapes carry it on different slots.
        // So the wrap is whichever slot carries "leather" in its name, 0 as last resort.
        private static int WallSlot(Material[] mats)
        {
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.WallSlot", 2d, $"MaterialFixer.WallSlot(mats={mats})");
            // The name test is case-insensitive and the first matching slot wins. Example:
            // ["Band", "HoseLeather"] gives 1, and ["Band", "Strap"] gives 0. An empty array, or a
            // null first slot with no match, gives -1, which callers skip.
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] != null && mats[i].name.ToLowerInvariant().Contains("leather"))
                {
                    if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.WallSlot:289", 2d, $"MaterialFixer.WallSlot: returns {i} (line 289)");
                    return i;
                }
            int slot = mats.Length > 0 && mats[0] != null ? 0 : -1;
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.WallSlot:290", 2d, $"MaterialFixer.WallSlot: returns {slot} (line 290)");
            return slot;
        }

        /// <summary>Applies the current look to one hose prefab: a copy of the wall material swapped into the leather slot.</summary>
        private static int ApplyHoseStyle(GameObject root)
        {
            // Returns the number of changed renderers so RefreshHoses can total it across prefabs.
            return ApplyLook(root, ModSettings.EffBuildStyle, ModSettings.EffBuildOpacity);
        }

        /// <summary>
        /// Puts a look on a hose: the wall (leather) slot gets either its solid material or a translucent copy
        /// of it at the given opacity. The solid material itself is never changed. Returns the number of
        /// renderers changed; on a device without graphics, or without a transparent-capable shader, hoses stay solid.
        /// </summary>
        public static int ApplyLook(GameObject root, HoseStyleOption style, float opacity)
        {
            // The same test as WantsClear, but applied to the style passed in, so a caller can ask
            // for a look other than the build setting.
            bool wantsClear = style == HoseStyleOption.Transparent
                              && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            // The clear shader is looked up only when a translucent look is wanted, and
            // ResolveClearShader caches it after the first lookup.
            Shader clearShader = wantsClear ? ResolveClearShader() : null;
            if (wantsClear && clearShader == null)
            {
                // No transparency-capable shader at all: the hoses keep their solid look.
                if (!_noClearShaderLogged)
                {
                    // Set before logging, so the warning appears once per session even though
                    // every later call with no shader reaches this branch.
                    _noClearShaderLogged = true;
                    ModLog.Warn($"ClearHoses: no transparent-capable shader found (tried Standard, Sprites/Default, Hidden/Internal-Colored) - hoses stay solid (shader={clearShader != null}).");
                }
                // From here on the request is treated as solid, so every wall slot is set back to
                // its solid material.
                wantsClear = false;
            }

            int touched = 0;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                int wall = WallSlot(mats);
                // Renderers with no usable wall slot are skipped and not counted.
                if (wall < 0) continue;
                var current = mats[wall];
                // Always start from something solid.
                var solid = SolidOf(current, root.name);
                // The copy is always built from the solid material, so changing opacity never
                // makes a copy of a copy. Going from 0.5 to 0.3 maps the 0.5 copy back to its
                // origin, then to the cached or new 0.3 copy.
                var target = wantsClear ? Clear(solid, clearShader, opacity) : solid;
                if (target == current) continue;     // shared material already at this look: nothing to change
                mats[wall] = target;
                // The sharedMaterials getter hands back a new array, so the edited array must be
                // assigned back for the swap to take effect.
                r.sharedMaterials = mats;
                touched++;
            }
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.ApplyLook:321", 2d, $"MaterialFixer.ApplyLook: returns {touched} (line 321)");
            return touched;
        }

        // The shader the translucent copies are built on.
        private static Shader _clearShader;
        /// <summary>
        /// Like _resolved, this is set before the search, so a failed search is not repeated.
        /// </summary>
        private static bool _clearResolved;

        // Standard and Sprites/Default get a white tint carrying the opacity; other shaders a brownish one.
        private static void SetOpacity(Material c, float a)
        {
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.SetOpacity", 2d, $"MaterialFixer.SetOpacity(c={c}, a={a})");
            // A material without a shader gives an empty name and takes the brownish tint, if it
            // has _Color.
            var shaderName = c.shader != null ? c.shader.name : "";
            // For Standard, Material.color writes _Color, whose alpha becomes the opacity under
            // alpha blending. A non-Standard shader without _Color gets no tint, and its opacity
            // is left at the shader default.
            if (shaderName == "Standard") c.color = new Color(1f, 1f, 1f, a);
            else if (c.HasProperty("_Color")) c.SetColor("_Color",
                     shaderName == "Sprites/Default" ? new Color(1f, 1f, 1f, a) : new Color(0.55f, 0.5f, 0.4f, a));
        }

        /// <summary>
        /// Tries Standard, Sprites/Default and Hidden/Internal-Colored through FindShader and keeps
        /// the first one found. The answer, null included, is cached for the session.
        /// </summary>
        private static Shader ResolveClearShader()
        {
            if (_clearResolved)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.ResolveClearShader:329", 2d, $"MaterialFixer.ResolveClearShader: returns {_clearShader} (line 329)");
                return _clearShader;
            }
            _clearResolved = true;
            foreach (var name in new[] { "Standard", "Sprites/Default", "Hidden/Internal-Colored" })
            {
                var s = FindShader(name);
                if (s != null) { _clearShader = s; ModLog.Info($"ClearHoses shader: {s.name}"); break; }
            }
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.ResolveClearShader:336", 2d, $"MaterialFixer.ResolveClearShader: returns {_clearShader} (line 336)");
            return _clearShader;
        }

        /// <summary>A translucent copy of src: same main texture, alpha blended.
        /// The result is cached per source material and opacity so repeated calls do not pile up copies.</summary>
        private static Material Clear(Material src, Shader clearShader, float opacity)
        {
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Clear", 2d, $"MaterialFixer.Clear(src={src}, clearShader={clearShader}, opacity={opacity})");
            // Round the opacity to hundredths so that it works as a stable cache key.
            opacity = Mathf.Clamp(Mathf.Round(opacity * 100f) / 100f, 0.01f, 1f);
            // Example: an opacity of 0.456 rounds to 0.46 and gives the key "<id>|46", while 0
            // clamps to 0.01 and gives "<id>|1". The instance id ties the key to one material
            // object for the session.
            var key = src.GetInstanceID() + "|" + Mathf.RoundToInt(opacity * 100f);
            // A cached entry whose material has been destroyed reads as null, so a new copy is
            // built.
            if (ClearCache.TryGetValue(key, out var cached) && cached != null)
            {
                if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Clear:354", 2d, $"MaterialFixer.Clear: returns {cached} (line 354)");
                return cached;
            }

            // The copy is built fresh from the shader, so only the main texture is carried over
            // from src; normal and mask maps are not.
            var c = new Material(clearShader) { name = src.name + "_clear" };
            var albedo = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            if (albedo != null && c.HasProperty("_MainTex")) c.mainTexture = albedo;

            // Alpha blending, no depth writes, transparent queue. Each toggle is guarded with HasProperty on
            // shaders other than Standard, so a shader that lacks one keeps its own default.
            if (clearShader.name != "Standard")
            {
                // SrcAlpha with OneMinusSrcAlpha is ordinary alpha blending. Cull Off draws back
                // faces too.
                if (c.HasProperty("_SrcBlend")) c.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (c.HasProperty("_DstBlend")) c.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // With depth writes off, surfaces behind the translucent wall still draw.
                if (c.HasProperty("_ZWrite")) c.SetInt("_ZWrite", 0);
                if (c.HasProperty("_Cull")) c.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                // 3000 is Unity's Transparent queue, which is also what lets LooksClear recognise
                // the copy.
                c.renderQueue = 3000;
            }
            else
            {
                if (c.HasProperty("_Metallic")) c.SetFloat("_Metallic", 0f);
                if (c.HasProperty("_Glossiness")) c.SetFloat("_Glossiness", 0.4f);
                // _Mode 2 is the Standard shader's Fade mode, but the property alone changes
                // nothing at runtime. That is why the blend factors, depth write, keywords and
                // queue are set by hand, as the shader's inspector would set them.
                c.SetFloat("_Mode", 2f);
                c.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); c.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); c.SetInt("_ZWrite", 0);
                c.DisableKeyword("_ALPHATEST_ON"); c.DisableKeyword("_ALPHAPREMULTIPLY_ON"); c.EnableKeyword("_ALPHABLEND_ON");
                c.renderQueue = 3000;
            }
            // Opacity goes in through the tint's alpha once the shader is set up, since SetOpacity
            // chooses its colour by shader name.
            SetOpacity(c, opacity);

            ClearCache[key] = c;
            // Recording the origin lets SolidOf and IsClearCopy recognise this copy later. Neither
            // map is ever cleared.
            ClearOrigin[c] = src;
            if (DrainTarPit.Core.RuleLog.IsOn()) ModLog.Every("MaterialFixer.Clear:381", 2d, $"MaterialFixer.Clear: returns {c} (line 381)");
            return c;
        }

        /// <summary>
        /// A property the material's shader lacks gives null rather than a read of an absent
        /// property.
        /// </summary>
        private static Texture GetTex(Material m, string prop)
        {
            if (!m.HasProperty(prop)) return null;
            return m.GetTexture(prop);
        }

        /// <summary>
        /// Null or destroyed objects show as "none" in the log line.
        /// </summary>
        private static string Name(Object o) => o == null ? "none" : o.name;

        private static void Set(Material m, string prop, Texture t)
        {
            // A null texture or an absent slot is skipped, so the shader's own default stays in
            // place.
            if (t != null && m.HasProperty(prop)) m.SetTexture(prop, t);
        }
    }
}

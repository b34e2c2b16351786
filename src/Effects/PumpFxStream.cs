/*
 * Builds short-lived Unity particle effects for a pump's pour: a parabolic stream, a splash and an
 * optional fading puddle where it lands, plus one-shot droplet bursts. Stream first finds the
 * landing height with a downward raycast (GroundBelow), which HitHeight can raise to a pit, pool,
 * sea or lake surface. It then solves the projectile fall time and re-aims up to three times at
 * the surface under the predicted impact. The landing point and flight time go back to the caller
 * as a StreamLanding. Every effect shares one lazily built material from Mat, and each GameObject
 * destroys itself when its system stops.
 */
using System;
using DrainTarPit.Core;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Effects
{
    /// <summary>The arcing particle stream, pool puddle and droplet effects used by the pump and the pit hookups.</summary>
    internal static class PumpFxStream
    {
        /// <summary>
        /// Colour ends for tar droplets. Each particle starts at a random colour between the dark
        /// and light entries of its liquid.
        /// </summary>
        internal static readonly Color TarDark = new Color(0.04f, 0.03f, 0.02f, 1f);
        internal static readonly Color TarLight = new Color(0.20f, 0.14f, 0.07f, 1f);
        internal static readonly Color WaterDark = new Color(0.30f, 0.52f, 0.68f, 0.9f);
        internal static readonly Color WaterLight = new Color(0.78f, 0.92f, 1f, 0.95f);
        /// <summary>
        /// Puddle alphas are below 1 so the surface shows through. StyleColours keeps these alphas
        /// when it restyles water.
        /// </summary>
        internal static readonly Color TarPuddle = new Color(0.05f, 0.04f, 0.03f, 0.75f);
        internal static readonly Color WaterPuddle = new Color(0.32f, 0.55f, 0.7f, 0.55f);

        /// <summary>
        /// Shared droplet material, built once by Mat and reused by the stream, splash, puddle and
        /// droplet bursts. It stays null until a shader is found.
        /// </summary>
        private static Material _mat;

        // Scratch space for Physics.RaycastNonAlloc: GroundBelow is called on every frame the
        // pump is dealing, so it must not allocate.
        private static readonly RaycastHit[] GroundHits = new RaycastHit[64];

        /// <summary>Height of the ground (or a solid surface) directly below <paramref name="pos"/>,
        /// for placing the landing splash. A ray is cast down from just above the point; the nearest
        /// upward-facing hit counts, skipping our own pieces and characters. Falls back to the terrain
        /// height, and without a ZoneSystem to 0.6 m below the point.</summary>
        internal static float GroundBelow(Vector3 pos)
        {
            // nearest starts at MaxValue so the first accepted hit always replaces it. found tells
            // "no usable hit" apart from a real distance.
            float nearest = float.MaxValue;
            bool found = false;
            int hits = 0;
            try
            {
                // The ray starts 0.1 m above pos and runs 12 m, so it reaches 11.9 m below the
                // point. ~0 tests every layer and triggers are ignored. The stored hits are in no
                // guaranteed order, hence the minimum search below.
                hits = Physics.RaycastNonAlloc(pos + Vector3.up * 0.1f, Vector3.down, GroundHits, 12f,
                    ~0, QueryTriggerInteraction.Ignore);
                // A count equal to the buffer size means more hits may exist than were stored.
                // This only warns, and the stored hits are still used.
                if (hits >= GroundHits.Length && RuleLog.IsOn())
                    ModLog.Warn("GroundBelow: " + hits + " hits fill the buffer at " + pos.ToString("0.0") +
                                ", lower hits may be missed");
                for (int i = 0; i < hits; i++)
                {
                    RaycastHit h = GroundHits[i];
                    // Hits within 0.05 m of the ray origin, which sits 0.1 m above pos, are
                    // ignored, so a surface touching the start point does not count as ground
                    // below.
                    if (h.collider == null || h.distance < 0.05f) continue;
                    // Skip our own pieces: their colliders overlap where a pit's water is, so the
                    // nearest hit would be one of our meshes rather than the land or the liquid.
                    if (h.collider.GetComponentInParent<Building.DtpPiece>() != null) continue;
                    // A character in the path of the ray is not landing ground.
                    if (h.collider.GetComponentInParent<Character>() != null) continue;
                    // A normal.y below 0.3 means the face tilts more than about 72.5 degrees from
                    // horizontal.
                    if (h.normal.y < 0.3f) continue;      // skip steep faces such as walls
                    if (h.distance < nearest) { nearest = h.distance; found = true; }
                }
            }
            catch (Exception ex)
            {
                // A failed raycast is fine: the caller falls back to terrain height.
                if (RuleLog.IsOn()) ModLog.Warn("GroundBelow: ray failed at " + pos.ToString("0.0") + ": " + ex.Message + " (terrain height used)");
                // Clears any hit found before the exception, so a partial scan is never used.
                found = false;
            }
            if (found)
            {
                // Turns the ray distance back into a height, measured from the origin at pos.y +
                // 0.1. For example, pos.y 10 and nearest 2.3 give 7.8.
                float y = pos.y + 0.1f - nearest;
                ModLog.Verbose(
                    $"PumpFxStream.GroundBelow: returns {y} (line 50) - ray hit the ground {nearest} m below {pos.y}");
                return y;
            }
            // Used when no hit passed the filters, or the cast threw.
            if (ZoneSystem.instance != null)
            {
                float y = ZoneSystem.instance.GetGroundHeight(pos);
                ModLog.Verbose("GroundBelow: no ground among " + hits + " hits under " + pos.ToString("0.0") + ", terrain height " + y.ToString("0.00") + " used");
                return y;
            }
            ModLog.Verbose("GroundBelow: no ground and no ZoneSystem at " + pos.ToString("0.0") + ", 0.6 m below used");
            // Last resort when neither a ray hit nor a ZoneSystem is available.
            return pos.y - 0.6f;
        }

        /// <summary>Where the pour lands at <paramref name="p"/>: the surface of a tar pit / pool, or the sea / a lake,
        /// when it lies above the ground here and no more than 0.5 m above the point. Otherwise the ground.
        /// Returns the surface height.</summary>
        internal static float HitHeight(Vector3 p, float groundY)
        {
            // h starts at the ground, and each liquid check can only raise it, so the highest
            // qualifying surface wins, capped at 0.5 m above p.
            float h = groundY;
            string kind = "ground";
            try
            {
                // Pit / pool surfaces: only when above the ground here and within reach of the point.
                if (Drain.TarPits.TrySample(p, out var lv, out var d, out float surfY, LiquidType.All)
                    && d > 0.02f && surfY > h && surfY < p.y + 0.5f)
                {
                    // Taken only when the sampled depth is over 0.02 m and the surface lies
                    // between the ground and p.y + 0.5. Example: ground 3.0, point 4.0, surface
                    // 3.4 at 0.4 m depth gives h = 3.4.
                    h = surfY; kind = "surface of " + lv.name + " (" + d.ToString("0.00") + " m deep)";
                }
                // Runs after the pit check and must beat the current h, so a pit surface above the
                // sea or lake surface is kept.
                if (Drain.Liquids.WaterDepthAt(p, out float wdepth, out float wsurf)
                    && wsurf > h && wsurf < p.y + 0.5f) { h = wsurf; kind = "sea / lake surface"; } // the sea / lake surface catches the pour
            } catch (NullReferenceException nre) // a pool's collider was torn down mid-query: the ground it is
            {
                if (RuleLog.IsOn()) ModLog.Warn("HitHeight: a pool was being unloaded (" + nre.Message + "), ground used");
                // Either exception returns the plain ground height and drops any partly raised h.
                h = groundY; kind = "ground";
            } catch (Exception ex)
            {
                if (RuleLog.IsOn()) ModLog.Warn("HitHeight: liquid lookup failed (" + ex.Message + "), ground used");
                h = groundY; kind = "ground";
            }
            ModLog.Verbose("Pour stream: hits the " + kind + " at y " + h.ToString("0.00") +
                           (h > groundY + 0.01f ? " (" + (h - groundY).ToString("0.00") + " m above the ground)" : ""));
            return h;
        }

        /// <summary>Play a parabolic stream from <paramref name="pos"/> along <paramref name="dir"/>, with a splash
        /// where it lands and, when enabled, a puddle there. <paramref name="landing"/> receives the landing
        /// point and the fall time.</summary>
        internal static void Stream(Vector3 pos, Vector3 dir, float frac, float amount, PumpLiquid liquid,
            out StreamLanding landing, WaterColour? style = default)
        {
            // Preset to the nozzle with zero fall time, so the out parameter is valid on the early
            // return when no material exists.
            landing = new StreamLanding(pos, 0f);
            bool water = liquid == PumpLiquid.Water;
            Color dark = water ? WaterDark : TarDark;
            Color light = water ? WaterLight : TarLight;
            Color puddleColour = water ? WaterPuddle : TarPuddle;
            // Only water is restyled. Without an explicit style, PoolHooks.ColourFor at the nozzle
            // position supplies one.
            if (water) StyleColours(style ?? PoolHooks.ColourFor(null, null, pos), ref dark, ref light, ref puddleColour);
            Material mat = Mat();
            if (mat == null) { ModLog.Verbose($"Pour stream: no particle material, nothing shown (material={mat != null})"); return; }
            // A direction shorter than 0.1 is replaced by straight down, so the velocity and
            // LookRotation below get a usable axis.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.down;
            dir.Normalize();
            // Analytic projectile: for an initial velocity with upward part v.y the fall time to a surface
            // `height` below the nozzle is (v.y + sqrt(v.y² + 2gh))/g.
            float v = Mathf.Max(0.5f, ModSettings.NozzlePressure.Value);
            // Initial velocity is the unit direction times the nozzle pressure, read as m/s with a
            // 0.5 floor.
            Vector3 vel = dir * v;
            // Landing surface below the nozzle, used for the first fall-time estimate.
            float surfaceY = HitHeight(pos, GroundBelow(pos));
            float fallT = 0.15f;
            Vector3 impact = new Vector3(pos.x, surfaceY, pos.z);
            // The direction counts as horizontal when the sideways speed exceeds 0.2 m/s (0.04 is
            // its square). Only then does the loop re-aim.
            bool horizontal = vel.x * vel.x + vel.z * vel.z > 0.04f;
            // Each pass solves the fall time to the current surface height, moves the impact by
            // that time, and samples the surface under the new impact for the next pass.
            for (int pass = 0; pass < 3; pass++) // re-aim at the surface below the estimated impact point
            {
                // The 0.15 m floor keeps the fall positive even when the surface is at or above
                // the nozzle.
                float height = Mathf.Max(0.15f, pos.y - surfaceY);      // outlet height above the surface
                // Example: vel.y = 0 and height 2 give sqrt(39.24) / 9.81 ≈ 0.64 s. vel.y = 1
                // gives (1 + 6.34) / 9.81 ≈ 0.75 s. The result is clamped to 0.1–3 s.
                fallT = Mathf.Clamp((vel.y + Mathf.Sqrt(vel.y * vel.y + 2f * 9.81f * height)) / 9.81f, 0.1f, 3f);
                // Horizontal travel is velocity times fall time. For example, 3 m/s sideways over
                // 0.64 s lands 1.92 m out.
                impact = new Vector3(pos.x + vel.x * fallT, surfaceY, pos.z + vel.z * fallT);
                if (!horizontal) break;                    // straight down → no range scan, fallT final
                // The probe starts at least at nozzle height and at least 1.5 m above the last
                // surface, so the downward ray begins above ground that rises toward the impact.
                Vector3 inAir = new Vector3(impact.x, Mathf.Max(pos.y, surfaceY + 1.5f), impact.z);
                surfaceY = HitHeight(inAir, GroundBelow(inAir));
            }
            // The landing uses the last impact x/z and the last sampled surface height, paired
            // with the latest fall time.
            landing = new StreamLanding(new Vector3(impact.x, surfaceY, impact.z), fallT);
            // Scales the configured flow time by 0.75 to 1.25 as frac goes from 0 to 1, with a 0.1
            // s floor. For example, 2 s at frac 0.5 stays 2 s.
            float life = Mathf.Max(0.1f, ModSettings.NozzleFlowSeconds.Value * (0.75f + 0.5f * frac)); // hold-scaled

            // Main arc: narrow cone along dir; droplets travel at the nozzle pressure in m/s
            // so the particles follow the analytic parabola.
            var go = new GameObject("DTP_pour");
            go.transform.position = pos;
            go.transform.rotation = Quaternion.LookRotation(dir);
            var ps = go.AddComponent<ParticleSystem>();
            // Stops and clears the new system right away, so its main-module settings such as
            // duration can be changed before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = life;
            main.loop = false;
            main.playOnAwake = false;
            // Droplets live about their fall time, so they vanish near the landing point rather
            // than falling through it.
            main.startLifetime = fallT + 0.05f;       // droplets live about their fall time
            // A ±6% speed spread around v keeps the droplets on nearly the solved parabola.
            main.startSpeed = new ParticleSystem.MinMaxCurve(v * 0.94f, v * 1.06f); // tight, parabola-matching
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(dark, light);
            // Full scene gravity, which matches the 9.81 used in the fall-time solve while
            // Physics.gravity is the default.
            main.gravityModifier = 1f;
            // World simulation keeps launched droplets on their own paths, independent of the
            // emitter object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;   // chunkier droplets need more of the pool to read as a stream rather than a fog
            // The GameObject is destroyed when the system finishes, so callers keep no handle to
            // clean up.
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = ps.emission;
            emission.enabled = true;
            // Lead-in 0.5 -> 1.0 over the first 12% of life, then down to 0.55 and a tail-off to 0. Amount scales
            // the whole curve so stream thickness tracks the transfer rate; frac lifts the rate further.
            var flow = new AnimationCurve(
                new Keyframe(0f, 0.5f),
                new Keyframe(0.12f, 1f),
                new Keyframe(0.55f, 0.55f),
                new Keyframe(1f, 0f));
            // The scalar multiplies the flow curve over the duration. Example: frac 0.5 and amount
            // 1 give a peak of 355 particles/s, about 178 at the start.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve((190f + 330f * frac) * amount, flow);
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 3.5f;                  // tight column so the stream reads as one thick body
            shape.radius = 0.03f;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            // Stretch mode with velocityScale and lengthScale draws each droplet elongated along
            // its velocity.
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.02f;   // droplets smear along flight so the parabola reads as a smooth arc
            rend.lengthScale = 1.3f;      // droplets stretch along velocity
            ps.Play();

            // Splash: tiny cone that bounces off the landing surface.
            var goS = new GameObject("DTP_pourSplash");
            // Placed 0.03 m above the landing surface so the splash cone starts just clear of it.
            goS.transform.position = new Vector3(impact.x, surfaceY + 0.03f, impact.z);
            goS.transform.rotation = Quaternion.LookRotation(Vector3.up);
            var ss = goS.AddComponent<ParticleSystem>();
            ss.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var sm = ss.main;
            sm.duration = life;
            // The delay equals the stream's fall time, so the splash starts when the first
            // droplets arrive.
            sm.startDelay = fallT;               // hidden until the arc lands
            sm.loop = false;
            sm.playOnAwake = false;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.55f);
            sm.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 1.9f);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            sm.startColor = new ParticleSystem.MinMaxGradient(dark, light);
            // Gravity is stronger than the stream's, so splash droplets drop back quickly.
            sm.gravityModifier = 1.6f;
            sm.simulationSpace = ParticleSystemSimulationSpace.World;
            sm.maxParticles = 300;
            sm.stopAction = ParticleSystemStopAction.Destroy;
            var sem = ss.emission;
            sem.enabled = true;                   // follows the stream's lead-in/plateau/tail
            // Uses the same flow curve at a lower rate, so the splash follows the stream's
            // lead-in, plateau and tail, shifted by the fall time.
            sem.rateOverTime = new ParticleSystem.MinMaxCurve((70f + 160f * frac) * amount, flow);
            var ssh = ss.shape;
            ssh.enabled = true;
            ssh.shapeType = ParticleSystemShapeType.Cone;
            ssh.angle = 40f;
            ssh.radius = 0.08f;
            var srend = goS.GetComponent<ParticleSystemRenderer>();
            srend.sharedMaterial = mat;
            srend.renderMode = ParticleSystemRenderMode.Billboard;
            ss.Play();

            // Puddle at the impact, coloured like the liquid; it appears when the arc lands and fades out.
            if (!ModSettings.NozzlePuddle.Value) { if (RuleLog.IsOn()) ModLog.Every("PumpFxStream.Stream:154", 2.0, $"PumpFxStream.Stream: returns (line 154) - inputs (pos={pos}, dir={dir}, frac={frac}, amount={amount}, liquid={liquid}, style={style})"); return; }
            var goP = new GameObject("DTP_puddle");
            // Sits 0.025 m above the surface, just under the splash emitter.
            goP.transform.position = new Vector3(impact.x, surfaceY + 0.025f, impact.z);
            goP.transform.rotation = Quaternion.LookRotation(Vector3.up);
            var sp = goP.AddComponent<ParticleSystem>();
            sp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var pm = sp.main;
            // The puddle grows with the hold fraction. At frac 1, sizes range from 0.42 to 0.672.
            float pSize = 0.22f + 0.2f * frac;
            pm.duration = life;
            pm.startDelay = fallT;               // lands with the arc, hidden while the stream is still in the air
            pm.loop = false;
            pm.playOnAwake = false;
            pm.startLifetime = new ParticleSystem.MinMaxCurve(2.0f, 3.0f);
            pm.startSpeed = 0f;
            pm.startSize = new ParticleSystem.MinMaxCurve(pSize, pSize * 1.6f); // flow-proportional
            pm.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f); // random spin
            pm.startColor = puddleColour;
            pm.gravityModifier = 0f;
            pm.simulationSpace = ParticleSystemSimulationSpace.World;
            pm.maxParticles = 8;   // the burst only ever lays 1..2
            pm.stopAction = ParticleSystemStopAction.Destroy;
            var pem = sp.emission;
            pem.enabled = true;                   // one-off burst on impact, no continuous emission
            pem.rateOverTime = 0f;
            // The burst fires at system time 0, which falls after the start delay, and lays 1 or 2
            // puddle quads.
            pem.SetBursts(new[] { new ParticleSystem.Burst(0f, 1, 2) });
            var psh = sp.shape;
            psh.enabled = true;
            psh.shapeType = ParticleSystemShapeType.Circle;
            psh.radius = 0.10f;
            var smol = sp.sizeOverLifetime;
            smol.enabled = true;
            // Size multiplier: starts at 0.25 of the start size, reaches 0.9 at 15% of life, then
            // spreads to 1.2.
            smol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(
                    new Keyframe(0f, 0.25f), new Keyframe(0.15f, 0.9f), new Keyframe(1f, 1.2f)));
            var pclr = sp.colorOverLifetime;
            pclr.enabled = true;
            var pcg = new Gradient();
            // Alpha fades in over the first 5% of life, holds until 60%, then fades to zero. White
            // colour keys keep the start colour unchanged.
            pcg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.05f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            pclr.color = pcg;
            var prend = goP.GetComponent<ParticleSystemRenderer>();
            prend.sharedMaterial = mat;
            // A flat quad in the horizontal plane, lying on the surface.
            prend.renderMode = ParticleSystemRenderMode.HorizontalBillboard;  // flat quad lying on the surface
            sp.Play();
        }

        /// <summary>The water colours for the given style: the style's body and glow colours are combined
        /// (droplets go slightly darker than the body, the light end is lifted towards white); the Game
        /// style keeps the stock blue.</summary>
        private static void StyleColours(WaterColour style, ref Color dark, ref Color light, ref Color puddle)
        {
            Color body = style.Body;
            Color glow = style.Glow;
            string key = style.Key;
            // The Game style returns early and leaves the stock water colours unchanged.
            if (key == "Game") { ModLog.Verbose("Pour stream: Game water style, blue droplets (style=" + key + ")"); return; }
            // Body and glow are added per channel, so components can exceed 1. Example: body (0.2,
            // 0.4, 0.5) plus glow (0.1, 0.1, 0.2) gives wet (0.3, 0.5, 0.7).
            Color wet = body + glow;
            // With the example wet, dark is (0.255, 0.425, 0.595), keeping the stock droplet
            // alpha.
            dark = new Color(wet.r * 0.85f, wet.g * 0.85f, wet.b * 0.85f, WaterDark.a);
            // Moves 45% of the way to white. With the example wet, light is (0.615, 0.725, 0.835).
            light = Color.Lerp(wet, Color.white, 0.45f);
            light.a = WaterLight.a;
            // The puddle takes the combined colour directly, with the stock puddle alpha.
            puddle = new Color(wet.r, wet.g, wet.b, WaterPuddle.a);
            ModLog.Verbose("Pour stream: " + key + " water style colours: droplets " + dark + " - " + light + ", puddle " + puddle);
        }

        /// <summary>Soft round droplet material. Sprites/Default (or a fallback shader) + a 16x16 white radial-alpha
        /// texture: no external art, so nothing to crash or miss at load.</summary>
        internal static Material Mat()
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpFxStream.Mat", 2.0, $"PumpFxStream.Mat: cached material={_mat != null}");
            if (_mat != null)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpFxStream.Mat:202", 2.0, $"PumpFxStream.Mat: returns {_mat} (line 202)");
                return _mat;
            }
            Shader sh = null;
            // Tried in order, and the first shader found wins.
            string[] names =
            {
                "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit"
            };
            foreach (string n in names)
            {
                sh = Shader.Find(n);
                if (sh != null) break;
            }
            if (sh == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpFxStream.Mat:206", 2.0, $"PumpFxStream.Mat: returns null (line 206) - when sh == null: sh={sh}");
                // A null result is not cached, so the next call searches again.
                return null;
            }
            // A 16x16 texture without mipmaps. Clamp stops the edge pixels from wrapping.
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // Opaque core with a feathered edge.
                float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(8f, 8f)) / 8f;
                // Distance is normalised to 1 at 8 pixels from the centre. Alpha is full out to
                // about 5.3 pixels, then fades linearly to 0. Pixel (0,8) is about 0.94 from the
                // centre and gets alpha ≈ 0.18.
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - dist) * 3f)));
            }
            // Uploads the pixels written by SetPixel.
            tex.Apply();
            // Cached, so every later call and every effect shares this one material.
            _mat = new Material(sh) { name = "DTP_Droplet", mainTexture = tex };
            if (RuleLog.IsOn()) ModLog.Every("PumpFxStream.Mat:216", 2.0, $"PumpFxStream.Mat: returns {_mat} (line 216)");
            return _mat;
        }

        /// <summary>
        /// Plays a one-off burst of count particles from pos, in a 28-degree cone around up, with
        /// speeds scaled by power. It always uses tar colours and does nothing when Mat returns
        /// null.
        /// </summary>
        internal static void Droplets(Vector3 pos, Vector3 up, int count, float power)
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpFxStream.Droplets", 2.0, $"PumpFxStream.Droplets(pos={pos}, up={up}, count={count}, power={power})");
            Material mat = Mat();
            if (mat == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpFxStream.Droplets:222", 2.0, $"PumpFxStream.Droplets: returns (line 222) - inputs (pos={pos}, up={up}, count={count}, power={power})");
                return;
            }
            var go = new GameObject("DTP_fx");
            go.transform.position = pos;
            go.transform.rotation = Quaternion.LookRotation(up);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.5f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            // power scales the whole speed range. Power 1 gives 0.8–2.4 m/s.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f * power, 2.4f * power);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.05f, 0.04f, 0.03f, 1f), TarLight);
            main.gravityModifier = 1.4f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // No more than 64 particles exist at once, whatever count asks for.
            main.maxParticles = 64;
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            // count is narrowed to short for the burst.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 28f;
            shape.radius = 0.04f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Particles stay opaque for 60% of their life, then fade out.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
        }
    }

    /// <summary>Where a pour stream lands: the impact point and the flight time of the droplets to it.</summary>
    internal readonly struct StreamLanding
    {
        /// <summary>
        /// Impact point in world space and the droplets' flight time to it, as computed by Stream.
        /// </summary>
        internal StreamLanding(Vector3 point, float fallSeconds) { Point = point; FallSeconds = fallSeconds; }
        internal Vector3 Point { get; }
        internal float FallSeconds { get; }
    }
}

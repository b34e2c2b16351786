using System;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Effects;

/// <summary>
/// The stream pumped out: a line of droplets over the arc from the nozzle down to where it lands, a splash where it hits and,
/// if enabled, a puddle that grows and fades there. All particles are simulated in world space, and the droplet material and
/// its texture are built once and shared.
/// </summary>
internal static class PumpFxStream
{
    // Droplet colours of a tar and a water pour.
    internal static readonly Color TarDark    = new Color(0.04f, 0.03f, 0.02f, 1f);
    internal static readonly Color TarLight   = new Color(0.20f, 0.14f, 0.07f, 1f);
    internal static readonly Color WaterDark  = new Color(0.30f, 0.52f, 0.68f, 0.90f);
    internal static readonly Color WaterLight = new Color(0.78f, 0.92f, 1.00f, 0.95f);

    // A dark, lingering puddle under the stream while it pours.
    internal static readonly Color TarPuddle   = new Color(0.05f, 0.04f, 0.03f, 0.75f);
    internal static readonly Color WaterPuddle = new Color(0.32f, 0.55f, 0.70f, 0.55f);

    // Tar thinner than this is not taken as a surface; a surface must lie less than SURFACE_MARGIN above the point sampled.
    private const float DEEP_ENOUGH = 0.02f;
    private const float SURFACE_MARGIN = 0.5f;

    // The arc: lowest nozzle speed, fall time used before the landing is solved, least drop, how high above the ground the
    // landing is sampled again, and the horizontal speed squared below which the pour counts as straight down.
    private const float MIN_SPEED = 0.5f;
    private const float FALL_FALLBACK = 0.15f;
    private const float MIN_DROP = 0.15f;
    private const float SAMPLE_LIFT = 1.5f;
    private const float HORIZONTAL_SQR = 0.04f;
    private const int FALL_ITERATIONS = 3;
    private const float DROP_GRAVITY = 9.81f;
    private const float MAX_FALL = 3f;
    private const float MIN_FLOW_SECONDS = 0.1f;

    private const float SPLASH_LIFE_MIN = 0.3f;
    private const float SPLASH_LIFE_MAX = 0.55f;
    private const float SPLASH_RISE_MIN = 0.7f;
    private const float SPLASH_RISE_MAX = 1.9f;
    private const float SPLASH_SIZE_MIN = 0.04f;
    private const float SPLASH_SIZE_MAX = 0.1f;
    private const float SPLASH_GRAVITY = 1.6f;
    private const float SPLASH_RATE_BASE = 70f;
    private const float SPLASH_RATE_FRAC = 160f;

    private const float PUDDLE_SIZE_BASE = 0.22f;
    private const float PUDDLE_SIZE_FRAC = 0.2f;
    private const float PUDDLE_LIFE_MIN = 2f;
    private const float PUDDLE_LIFE_MAX = 3f;

    private const int DROPLET_TEXTURE_SIZE = 16;
    private const float DROPLET_TEXTURE_CENTRE = 8f;
    private const float DROPLET_FADE = 3f;

    private const float SPLASH_DURATION = 0.5f;
    private const float DROPLET_LIFE_MIN = 0.4f;
    private const float DROPLET_LIFE_MAX = 0.9f;
    private const float DROPLET_SPEED_MAX = 2.4f;

    private static readonly string[] PARTICLE_SHADERS =
    {
        "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit"
    };

    private static readonly RaycastHit[] GroundHits = new RaycastHit[64];

    private static Material _mat;

    /// <summary>
    /// Where the pour lands: the nearest upward-facing collider within 12 m below <paramref name="pos"/> that is neither one of
    /// our own pieces nor a character. A ray that fills its hit buffer is logged. Without such a hit the terrain height is used,
    /// and without a zone system a point 0.6 m below.
    /// </summary>
    internal static float GroundBelow(Vector3 pos)
    {
        var groundY = float.MaxValue;
        var hitGround = false;
        var hitCount = 0;
        try
        {
            var origin = pos + Vector3.up * 0.1f;
            hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, GroundHits, 12f, ~0, QueryTriggerInteraction.Ignore);
            if (hitCount >= GroundHits.Length)
                ModLog.VerboseWarn($"GroundBelow: {hitCount} hits fill the buffer at {pos.ToString("0.0")}, lower hits may be missed");
            for (var k = 0; k < hitCount; k++)
            {
                var hit = GroundHits[k];
                if (hit.collider == null || hit.distance < 0.05f) continue;

                // Our own pieces and characters are not ground
                if (hit.collider.GetComponentInParent<DtpPiece>() != null || hit.collider.GetComponentInParent<Character>() != null) continue;

                // A steep face is not a landing surface
                if (hit.normal.y < 0.3f) continue;
                if (hit.distance < groundY)
                {
                    groundY = hit.distance;
                    hitGround = true;
                }
            }
        }
        catch (Exception e)
        {
            ModLog.VerboseWarn($"GroundBelow: ray failed at {pos.ToString("0.0")}: {e.Message} (terrain height used)");
            hitGround = false;
        }

        if (hitGround) return pos.y + 0.1f - groundY;

        if (ZoneSystem.instance != null)
        {
            var terrain = ZoneSystem.instance.GetGroundHeight(pos);
            ModLog.Verbose($"GroundBelow: no ground among {hitCount} hits under {pos.ToString("0.0")}, terrain height {terrain:0.00} used");
            return terrain;
        }

        ModLog.Verbose($"GroundBelow: no ground and no ZoneSystem at {pos.ToString("0.0")}, 0.6 m below used");
        return pos.y - 0.6f;
    }

    /// <summary>
    /// The height of whatever the pour lands on: a tar pit's surface or the sea / lake surface when either lies above the
    /// ground and less than half a metre above <paramref name="p"/>, otherwise the ground. A failed lookup falls back to the
    /// ground.
    /// </summary>
    internal static float HitHeight(Vector3 p, float groundY)
    {
        var hitY = groundY;
        var surface = "ground";
        try
        {
            if (Drain.TarPits.TrySample(p, out var pit, out var tarHere, out var tarSurface,
                LiquidType.All) && tarHere > DEEP_ENOUGH && tarSurface > hitY
                && tarSurface < p.y + SURFACE_MARGIN)
            {
                hitY = tarSurface;
                surface = $"surface of {pit.name} ({tarHere:0.00} m deep)";
            }

            if (Liquids.WaterDepthAt(p, out _, out var waterY)
                && waterY > hitY && waterY < p.y + SURFACE_MARGIN)
            {
                hitY = waterY;
                surface = "sea / lake surface";
            }
        }
        catch (NullReferenceException e)
        {
            // A pool being unloaded out from under the lookup
            ModLog.VerboseWarn($"HitHeight: a pool was being unloaded ({e.Message}), ground used");
            hitY = groundY;
            surface = "ground";
        }
        catch (Exception e)
        {
            ModLog.VerboseWarn($"HitHeight: liquid lookup failed ({e.Message}), ground used");
            hitY = groundY;
            surface = "ground";
        }

        ModLog.Verbose($"Pour stream: hits the {surface} at y {hitY:0.00}" +
            (hitY > groundY + 0.01f ? $" ({hitY - groundY:0.00} m above the ground)" : ""));
        return hitY;
    }

    /// <summary>
    /// Lays the stream from <paramref name="pos"/> along <paramref name="dir"/> and reports where and after what fall time it
    /// lands. The splash and the puddle start once the first droplets have had time to arrive.
    /// </summary>
    /// <param name="style">
    /// The water style to colour a water pour by; when null it is looked up at <paramref name="pos"/>. Not used on a tar pour.
    /// </param>
    internal static void Stream(Vector3 pos, Vector3 dir, float frac, float amount, PumpLiquid liquid,
        out StreamLanding landing, WaterColour? style = null)
    {
        landing = new StreamLanding(pos, 0f);

        // Each liquid keeps a pair of droplet colours and its puddle colour; water ones follow the water style
        var water = liquid == PumpLiquid.Water;
        var dark = liquid == PumpLiquid.Water ? WaterDark : TarDark;
        var light = water ? WaterLight : TarLight;
        var puddle = water ? WaterPuddle : TarPuddle;
        if (water) StyleColours(style ?? PoolHooks.ColourFor(null, null, pos), ref dark, ref light, ref puddle);

        var mat = Mat();
        if (mat == null)
        {
            ModLog.Verbose("Pour stream: no particle material, nothing shown");
            return;
        }

        if (dir.sqrMagnitude < 0.01f) dir = Vector3.down;
        dir.Normalize();

        var speed = Mathf.Max(MIN_SPEED, ModSettings.NozzlePressure.Value);
        var v0 = dir * speed;

        // The landing: solve the fall time for the height below the nozzle, move out along the horizontal velocity, and
        // sample the height there again, a few rounds at most.
        var groundY = HitHeight(pos, GroundBelow(pos));
        var fall = FALL_FALLBACK;
        var hit = new Vector3(pos.x, groundY, pos.z);
        var goesAcross = (v0.x * v0.x) + (v0.z * v0.z) > HORIZONTAL_SQR;
        for (var pass = 0; pass < FALL_ITERATIONS; pass++)
        {
            var drop = Mathf.Max(MIN_DROP, pos.y - groundY);
            fall = Mathf.Clamp((v0.y + Mathf.Sqrt((v0.y * v0.y) + (2f * DROP_GRAVITY * drop))) / DROP_GRAVITY, 0.1f, MAX_FALL);
            hit = new Vector3(pos.x + (v0.x * fall), groundY, pos.z + (v0.z * fall));
            if (!goesAcross) break;

            // Sample from above the landing point so the ray starts clear of the ground there
            var at = new Vector3(hit.x, Mathf.Max(pos.y, groundY + SAMPLE_LIFT), hit.z);
            groundY = HitHeight(at, GroundBelow(at));
        }

        landing = new StreamLanding(new Vector3(hit.x, groundY, hit.z), fall);

        // The stream flows for the time chosen in the settings, a little longer for a stronger pour
        var flowDuration = Mathf.Max(MIN_FLOW_SECONDS, ModSettings.NozzleFlowSeconds.Value * (0.75f + (0.5f * frac)));

        // Droplets: a steady line of them travelling the whole arc to the landing
        var go = new GameObject("DTP_pour");
        go.transform.position = pos;
        go.transform.rotation = Quaternion.LookRotation(dir);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.duration = flowDuration;
        main.loop = false;
        main.playOnAwake = false;
        main.startLifetime = fall + 0.05f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.94f, speed * 1.06f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f);
        main.startColor = new ParticleSystem.MinMaxGradient(dark, light);
        main.gravityModifier = 1f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 600;
        main.stopAction = ParticleSystemStopAction.Destroy;

        var emission = ps.emission;
        emission.enabled = true;

        // Full while it flows, then thin out and cut off
        var curve = new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.12f, 1f), new Keyframe(0.55f, 0.55f), new Keyframe(1f, 0f));
        emission.rateOverTime = new ParticleSystem.MinMaxCurve((190f + (330f * frac)) * amount, curve);

        // A tight cone along the emit direction; gravity bends it into the arc
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 3.5f;
        shape.radius = 0.03f;

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = mat;
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.velocityScale = 0.02f;
        renderer.lengthScale = 1.3f;

        ps.Play();

        // The splash at the landing point, delayed by the fall time so it starts when the first droplets arrive
        var sg = new GameObject("DTP_pourSplash");
        sg.transform.position = new Vector3(hit.x, groundY + 0.03f, hit.z);
        sg.transform.rotation = Quaternion.LookRotation(Vector3.up);
        var ss = sg.AddComponent<ParticleSystem>();
        ss.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var splashMain = ss.main;
        splashMain.duration = flowDuration;
        splashMain.startDelay = fall;
        splashMain.loop = false;
        splashMain.playOnAwake = false;
        splashMain.startLifetime = new ParticleSystem.MinMaxCurve(SPLASH_LIFE_MIN, SPLASH_LIFE_MAX);

        // Flung up out of the landing point and fanning as they fall
        splashMain.startSpeed = new ParticleSystem.MinMaxCurve(SPLASH_RISE_MIN, SPLASH_RISE_MAX);
        splashMain.startSize = new ParticleSystem.MinMaxCurve(SPLASH_SIZE_MIN, SPLASH_SIZE_MAX);
        splashMain.startColor = new ParticleSystem.MinMaxGradient(dark, light);
        splashMain.gravityModifier = SPLASH_GRAVITY;
        splashMain.simulationSpace = ParticleSystemSimulationSpace.World;
        splashMain.maxParticles = 300;
        splashMain.stopAction = ParticleSystemStopAction.Destroy;

        var splashEmission = ss.emission;
        splashEmission.enabled = true;
        splashEmission.rateOverTime = new ParticleSystem.MinMaxCurve((SPLASH_RATE_BASE + (SPLASH_RATE_FRAC * frac)) * amount, curve);

        var splashShape = ss.shape;
        splashShape.enabled = true;
        splashShape.shapeType = ParticleSystemShapeType.Cone;
        splashShape.angle = 40f;
        splashShape.radius = 0.08f;

        var splashRenderer = sg.GetComponent<ParticleSystemRenderer>();
        splashRenderer.sharedMaterial = mat;
        splashRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        ss.Play();

        if (!ModSettings.NozzlePuddle.Value) return;

        // A dark, lingering puddle under the stream, only when enabled in the settings
        var pg = new GameObject("DTP_puddle");
        pg.transform.position = new Vector3(hit.x, groundY + 0.025f, hit.z);
        pg.transform.rotation = Quaternion.LookRotation(Vector3.up);
        var puddlePs = pg.AddComponent<ParticleSystem>();
        puddlePs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var puddleMain = puddlePs.main;

        // Sized with the strength of the pour
        var puddleSize = PUDDLE_SIZE_BASE + (PUDDLE_SIZE_FRAC * frac);
        puddleMain.duration = flowDuration;
        puddleMain.startDelay = fall;
        puddleMain.loop = false;
        puddleMain.playOnAwake = false;
        puddleMain.startLifetime = new ParticleSystem.MinMaxCurve(PUDDLE_LIFE_MIN, PUDDLE_LIFE_MAX);

        // A still puddle where the liquid lands
        puddleMain.startSpeed = 0f;
        puddleMain.startSize = new ParticleSystem.MinMaxCurve(puddleSize, puddleSize * 1.6f);
        puddleMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        puddleMain.startColor = puddle;
        puddleMain.gravityModifier = 0f;
        puddleMain.simulationSpace = ParticleSystemSimulationSpace.World;
        puddleMain.maxParticles = 8;
        puddleMain.stopAction = ParticleSystemStopAction.Destroy;

        var puddleEmission = puddlePs.emission;
        puddleEmission.enabled = true;
        puddleEmission.rateOverTime = 0f;
        puddleEmission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1, 2) });

        var puddleShape = puddlePs.shape;
        puddleShape.enabled = true;
        puddleShape.shapeType = ParticleSystemShapeType.Circle;
        puddleShape.radius = 0.1f;

        // Grows out of nothing, spreads, and fades
        var size = puddlePs.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.25f), new Keyframe(0.15f, 0.9f), new Keyframe(1f, 1.2f)));
        var fade = puddlePs.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.05f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;

        // Flat on the ground
        var puddleRenderer = pg.GetComponent<ParticleSystemRenderer>();
        puddleRenderer.sharedMaterial = mat;
        puddleRenderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;

        puddlePs.Play();
    }

    /// <summary>
    /// The droplet and puddle colours for one water style. The "Game" style keeps WaterDark / WaterLight / WaterPuddle; any
    /// other takes the sum of its body and glow colours: darkened for the dark droplets, lightened toward white for the light
    /// ones, and as is for the puddle, each with the default alpha.
    /// </summary>
    private static void StyleColours(WaterColour style, ref Color dark, ref Color light, ref Color puddle)
    {
        var body = style.Body;
        var glow = style.Glow;
        if (style.Key == "Game")
        {
            ModLog.Verbose("Pour stream: Game water style, blue droplets");
            return;
        }

        var mix = body + glow;
        dark = new Color(mix.r * 0.85f, mix.g * 0.85f, mix.b * 0.85f, WaterDark.a);
        light = Color.Lerp(mix, Color.white, 0.45f);
        light.a = WaterLight.a;
        puddle = new Color(mix.r, mix.g, mix.b, WaterPuddle.a);
        ModLog.Verbose($"Pour stream: {style.Key} water style colours: droplets {dark} - {light}, puddle {puddle}");
    }

    internal static Material Mat()
    {
        if (_mat != null) return _mat;

        // The first of the candidate particle shaders the engine has; Shader.Find returns null for an absent one
        Shader shader = null;
        foreach (var name in PARTICLE_SHADERS)
        {
            shader = Shader.Find(name);
            if (shader != null) break;
        }

        if (shader == null) return null;

        var tex = new Texture2D(DROPLET_TEXTURE_SIZE, DROPLET_TEXTURE_SIZE, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        for (var y = 0; y < DROPLET_TEXTURE_SIZE; y++)
        {
            for (var x = 0; x < DROPLET_TEXTURE_SIZE; x++)
            {
                var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(DROPLET_TEXTURE_CENTRE, DROPLET_TEXTURE_CENTRE)) / DROPLET_TEXTURE_CENTRE;
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) * DROPLET_FADE)));
            }
        }

        tex.Apply();
        _mat = new Material(shader) { name = "DTP_Droplet", mainTexture = tex };
        return _mat;
    }

    /// <summary>A burst of small tar droplets thrown out in a cone around <paramref name="up"/>.</summary>
    internal static void Droplets(Vector3 pos, Vector3 up, int count, float power)
    {
        var mat = Mat();
        if (mat == null) return;

        var go = new GameObject("DTP_fx");
        go.transform.position = pos;
        go.transform.rotation = Quaternion.LookRotation(up);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.duration = SPLASH_DURATION;
        main.loop = false;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(DROPLET_LIFE_MIN, DROPLET_LIFE_MAX);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f * power, DROPLET_SPEED_MAX * power);
        main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.05f, 0.04f, 0.03f, 1f), TarLight);
        main.gravityModifier = 1.4f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 64;
        main.stopAction = ParticleSystemStopAction.Destroy;

        var emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 28f;
        shape.radius = 0.04f;

        var fade = ps.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = mat;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;

        ps.Play();
    }
}

/// <summary>
/// Where the pour lands and how long the droplets take to fall there.
/// </summary>
internal readonly struct StreamLanding
{
    internal StreamLanding(Vector3 point, float fallSeconds)
    {
        Point = point;
        FallSeconds = fallSeconds;
    }

    internal Vector3 Point { get; }
    internal float FallSeconds { get; }
}

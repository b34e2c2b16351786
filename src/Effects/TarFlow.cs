/*
 * Draws a short moving tube of liquid along a pump's hose chains on each stroke, and times pours
 * at the trough to its arrival. Stroke traces the intake and outlet chains and reverses the
 * intake, so one path runs strainer tip to pump to nozzle tip. It then registers a Slug holding
 * both Paths, its start time and its pump. Each frame TarFlowRunner calls Tick, which first runs
 * Schedule'd actions that are due, then turns each slug's age into head and tail arc-lengths and
 * rebuilds its mesh through AddTube. ClaimArrival lets a pour pair itself with a waiting slug of
 * the same pump; all of this state is static and shared.
 */
namespace DrainTarPit.Effects;

using System;
using System.Collections.Generic;
using DrainTarPit.Building;
using DrainTarPit.Core;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;

/// <summary>
/// The TarFlow visual: a slug of liquid running along the pump's hoses each
/// time the pump is stroked.
///
/// The path: from the pump's "intake" snap to the strainer tip, and from its
/// "outlet" snap to the nozzle tip, each walked through HoseNetwork.Walk, so
/// the slug only runs where the chain is complete. An elbow adds points
/// slerped round its bend; any other piece adds its entry and exit ports. The
/// two chains are joined with a short gap at the pump where nothing is drawn.
///
/// One dynamic mesh per slug, rebuilt each frame: a tube between the slug's
/// tail and head, moved along the path at the configured speed and removed
/// once its tail has passed the end of the path.
///
/// Stroke swallows exceptions: if it ever throws, slugs are switched off for
/// the rest of the session. The host object is kept across scene loads.
/// </summary>
internal static class TarFlow
{
    /// <summary>The corner radius the slug uses at an elbow, in metres.</summary>
    private const float BendRadius = 0.45f;

    /// <summary>Path length between the intake and the outlet chain at the
    /// pump, when both are present: the slug is not drawn over it.</summary>
    private const float PumpGap = 0.6f;

    /// <summary>The elbow's corner in its local space; the slug's bend is
    /// built around it.</summary>
    private static readonly Vector3 ElbowCorner =
        new Vector3(0.31f, 0.11f, -0.31f);

    /// <summary>Max distance between the centreline points the mesh is built
    /// from, metres.</summary>
    private const float Step = 0.08f;

    /// <summary>Tube ring resolution (vertices per cross-section).</summary>
    private const int Seg = 8;

    /// <summary>Cap on simultaneous slugs; the oldest are dropped to make
    /// room.</summary>
    private const int MaxSlugs = 8;

    /// <summary>A pour carries no id, so it claims the oldest unclaimed slug
    /// of its pump that is not older than its own travel time plus this many
    /// seconds.</summary>
    private const float MatchSlack = 1.5f;

    /// <summary>
    /// The DontDestroyOnLoad object that parents every slug and carries the runner; EnsureHost
    /// creates it on first use.
    /// </summary>
    private static GameObject _host;
    /// <summary>
    /// The tar material, built once by Mat and shared by every tar slug.
    /// </summary>
    private static Material _mat;
    /// <summary>
    /// Set only by Stroke's general catch; once true, Enabled stays false for the rest of the
    /// session.
    /// </summary>
    private static bool _disabled;

    /// <summary>
    /// A polyline with a running arc-length, so a distance along the hose maps to a point.
    /// </summary>
    private sealed class Path
    {
        public readonly List<Vector3> Pts = new List<Vector3>();
        /// <summary>
        /// Cum[i] is the path length from Pts[0] to Pts[i]. It has one entry per point and never
        /// decreases, so At can binary-search it.
        /// </summary>
        public readonly List<float> Cum = new List<float>();
        /// <summary>
        /// Always equal to the last Cum entry, or 0 for an empty path.
        /// </summary>
        public float Length;

        public void Add(Vector3 p)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Path.Add", 2, "Path.Add(p=" + p + ")");
            if (Pts.Count > 0)
            {
                float d = Vector3.Distance(Pts[Pts.Count - 1], p);
                // Points within 2 mm of the previous one are dropped, so every stored segment is
                // at least that long and At never divides by a near-zero length.
                if (d < 0.002f)                                       // dedupe
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("Path.Add:39", 2, "Path.Add: returns (line 39) - inputs (p=" + p + ")");
                    return;
                }
                Length += d;
            }
            Pts.Add(p);
            Cum.Add(Length);
        }
    }

    /// <summary>
    /// One running slug: its two chain paths, its clock and the mesh object Tick rebuilds each
    /// frame.
    /// </summary>
    private sealed class Slug
    {
        public Path Intake, Outlet;  // intake chain (strainer side), outlet chain (nozzle side)
        /// <summary>
        /// Total is the intake length, plus PumpGap when both chains exist, plus the outlet length.
        /// </summary>
        public float T0, Total;      // local clock start, total path length
        public bool Claimed;         // a pour has taken this slug, only count one arrival
        public bool NoPour;          // no pour follows this slug - vanishes at its end
        public DtpPiece Pump;        // the pump the slug poured from - arrivals match on it
        public GameObject Go;
        public Mesh Mesh;
    }

    /// <summary>
    /// Held oldest first: Stroke appends new slugs and evicts from index 0, so ClaimArrival's
    /// forward scan meets older slugs first.
    /// </summary>
    private static readonly List<Slug> Slugs = new List<Slug>();

    /// <summary>Hose water materials, one per water style key.</summary>
    private static readonly Dictionary<string, Material> WaterMats =
        new Dictionary<string, Material>();

    /// <summary>
    /// A deferred action with the Time.time at which it becomes due.
    /// </summary>
    private sealed class Timed
    {
        public float At;
        public Action Do;
    }

    private static readonly List<Timed> Pending = new List<Timed>();
    /// <summary>
    /// Scratch list reused by RunDue, so a frame with due actions allocates no new list.
    /// </summary>
    private static readonly List<Action> Due = new List<Action>();

    /// <summary>
    /// Runs <paramref name="what"/> this many seconds from now on the local
    /// clock.
    /// </summary>
    public static void Schedule(float delay, Action what)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Schedule", 2, "Timed.Schedule(delay=" + delay + ", what=" + what + ")");
        // A null action is ignored, so RunDue never holds a null delegate.
        if (what == null)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Timed.Schedule:107", 2, "Timed.Schedule: returns (line 107) - inputs (delay="
                    + delay + ", what=" + what + ")");
            return;
        }
        // The host must exist, because only its runner's Tick drains Pending.
        EnsureHost();
        // Example: Time.time 10.0 and delay 2.5 give At 12.5, so the action runs on the first
        // frame whose Time.time is at least 12.5.
        Pending.Add(new Timed { At = Time.time + delay, Do = what });
    }

    private static void RunDue()
    {
        float now = Time.time;
        Due.Clear();
        // Due entries are collected first and run afterwards. An action that calls Schedule while
        // running adds to Pending and waits for a later frame, even with zero delay.
        for (int i = 0; i < Pending.Count; i++)
        {
            if (Pending[i].At <= now)
            {
                Due.Add(Pending[i].Do);              // pop BEFORE running, a
                Pending.RemoveAt(i); i--;            // throw must not loop it
            }
        }
        // Each action gets its own catch, so one failure still lets the rest of this frame's due
        // actions run.
        for (int j = 0; j < Due.Count; j++)
            try { Due[j](); }
            catch (Exception e) { ModLog.Warn("TarFlow: scheduled effect failed: " + e.Message); }
        Due.Clear();
    }

    /// <summary>
    /// Maps a water style key to the key, body colour and glow last applied to its material, so
    /// WaterMat only sets colours when the look changes.
    /// </summary>
    private static readonly Dictionary<string, string> WaterLookKeys =
        new Dictionary<string, string>();

    /// <summary>
    /// False once an error has switched slugs off, when effects are off in settings, or when no
    /// graphics device exists, as in a headless run.
    /// </summary>
    private static bool Enabled => !_disabled && ModSettings.EffectsOn
        && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    private static void EnsureHost()
    {
        if (RuleLog.IsOn())
            ModLog.Every("Slug.EnsureHost", 2, "Slug.EnsureHost: host exists=" + (_host != null));
        // Only one host is ever made; later calls return here.
        if (_host != null)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Slug.EnsureHost:65", 2, "Slug.EnsureHost: returns (line 65) - when _host != null: _host=" + _host);
            return;
        }
        _host = new GameObject("DTP_TarFlow");
        UnityEngine.Object.DontDestroyOnLoad(_host);
        _host.AddComponent<TarFlowRunner>();
    }

    /// <summary>
    /// One pump stroke: walks both chains and, if at least one is complete,
    /// starts a slug. Silent no-op when nothing is connected.
    /// </summary>
    public static void Stroke(DtpPiece pump, bool takesTar = true,
        PumpLiquid liquid = PumpLiquid.Tar)
    {
        // Water checks WaterSlugFlow and treats a missing setting as on; tar checks TarSlugFlow.
        if (!(liquid == PumpLiquid.Water
            ? ModSettings.WaterSlugFlow == null || ModSettings.WaterSlugFlow.Value
            : ModSettings.TarSlugFlow.Value))
        {
            ModLog.Verbose("TarFlow: " + liquid + " slug not shown ("
                + (liquid == PumpLiquid.Water ? "WaterSlugFlow" : "TarSlugFlow") + " off)");
            return;
        }
        if (!Enabled || pump == null)
        {
            ModLog.Verbose("TarFlow: stroke not shown ("
                + (pump == null ? "no pump" : _disabled ? "switched off after an error this session"
                : "TarFlow / Effects off or no graphics") + ")");
            return;
        }
        // The visual is best-effort and must never throw into the caller.
        GameObject created = null;
        Mesh createdMesh = null;
        try
        {
            Path a = Trace(pump, "intake");   // intake chain (strainer at its end)
            Path b = Trace(pump, "outlet");   // outlet chain (nozzle at its end)
            // One complete chain is enough: the slug then runs along that chain alone, with no
            // pump gap.
            if (a == null && b == null)
            {
                ModLog.Verbose("TarFlow: stroke not shown, neither the intake nor the outlet chain is complete (intake=" + (a != null) + ", outlet=" + (b != null) + ")");
                return;
            }
            // Trace runs from the pump outward, so the intake path is flipped to start at the
            // strainer tip and end at the pump. The slug then flows strainer, pump, nozzle.
            if (a != null) a = Reverse(a);    // strainer end first
            EnsureHost();
            int evicted = 0;
            // At the cap of 8, the oldest slugs are destroyed until one slot is free, before this
            // slug is added.
            while (Slugs.Count >= MaxSlugs) { Remove(0); evicted++; }

            created = new GameObject("slug");
            created.transform.SetParent(_host.transform, false);
            var mr = created.AddComponent<MeshRenderer>();
            // Water takes the colour PoolHooks gives for this pump and the
            // chain's two ends.
            mr.sharedMaterial = liquid == PumpLiquid.Water
                ? WaterMat(PoolHooks.ColourFor(pump,
                    a != null ? (Vector3?)a.Pts[0] : null,
                    b != null ? (Vector3?)b.Pts[b.Pts.Count - 1] : null))
                : Mat(liquid);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var mesh = new Mesh { name = "DTP_slug" };
            // Tick rewrites this mesh every frame, so it is marked dynamic.
            mesh.MarkDynamic();
            createdMesh = mesh;
            created.AddComponent<MeshFilter>().sharedMesh = mesh;

            float la = a != null ? a.Length : 0f, lb = b != null ? b.Length : 0f;
            var s = new Slug
            {
                Intake = a,
                Outlet = b,
                T0 = Time.time,
                Go = created,
                Mesh = mesh,
                Pump = pump,
                NoPour = !takesTar,     // nothing to pump: no pour follows
                Total = la + (a != null && b != null ? PumpGap : 0f) + lb,
            };
            Slugs.Add(s);
            ModLog.Verbose("TarFlow: " + liquid + " slug started, intake " + la.ToString("0.00")
                + " m, outlet " + lb.ToString("0.00") + " m, total " + s.Total.ToString("0.00") + " m"
                + (takesTar ? "" : " (no pour follows: nothing to pump)")
                + (evicted > 0 ? ", " + evicted + " oldest slugs dropped (max " + MaxSlugs + ")" : ""));
        }
        catch (MissingReferenceException e)
        {
            // A piece of the chain was destroyed while tracing it: skip this
            // stroke's slug rather than throw into the caller.
            DropHalfMade(created, createdMesh);
            if (RuleLog.IsOn()) ModLog.Warn("TarFlow: stroke skipped, a piece of the chain was removed while tracing it: " + e.Message);
        }
        catch (Exception e)
        {
            // Tear down whatever slug object was half-created and disable all
            // future strokes. Runtime-only switch - the user's settings are
            // not changed.
            DropHalfMade(created, createdMesh);
            _disabled = true;
            ModLog.Warn("TarFlow switched off for this session after an error (the config file is not changed): " + e);
        }
    }

    /// <summary>
    /// Destroys a slug object whose registration never completed, so a throw
    /// mid-build doesn't leak a stuck tube. Only destroys when the object was
    /// never added to the Slugs list (a finished slug is owned by the
    /// tick/remove path). <paramref name="mesh"/> may be null.
    /// </summary>
    private static void DropHalfMade(GameObject go, Mesh mesh)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.DropHalfMade", 2, "Timed.DropHalfMade(go=" + go + ", mesh=" + mesh + ")");
        // A slug that already reached the list is destroyed only through Remove, so this returns
        // without touching it.
        for (int i = 0; i < Slugs.Count; i++)
            if (ReferenceEquals(Slugs[i].Go, go) && go != null)   // tracked - don't touch
            {
                if (RuleLog.IsOn())
                    ModLog.Every("Timed.DropHalfMade:186", 2, "Timed.DropHalfMade: returns (line 186) - inputs (go="
                        + go + ", mesh=" + mesh + ")");
                return;
            }
        if (mesh != null) UnityEngine.Object.Destroy(mesh);
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Destroys the slug's mesh and object before dropping its entry, so nothing is left in the
    /// scene.
    /// </summary>
    private static void Remove(int i)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Remove", 2, "Timed.Remove(i=" + i + ")");
        Slug s = Slugs[i];
        if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
        if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
        Slugs.RemoveAt(i);
    }

    private static Material Mat(PumpLiquid liquid = PumpLiquid.Tar)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Mat", 2, "Timed.Mat(liquid=" + liquid + ")");
        // Water here uses the default look, with no pump or chain ends; Stroke instead calls
        // WaterMat with a look for its own pump.
        if (liquid == PumpLiquid.Water)
        {
            Material water = WaterMat(PoolHooks.ColourFor(null, null, null));
            if (RuleLog.IsOn())
                ModLog.Every("Timed.Mat:203", 2, "Timed.Mat: returns " + water + " (line 203)");
            return water;
        }
        if (_mat != null)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Timed.Mat:204", 2, "Timed.Mat: returns " + _mat + " (line 204)");
            return _mat;
        }
        // Each shader name is tried in turn; the first one found is used.
        Shader shader = Shader.Find("Standard") ?? Shader.Find("Custom/Piece") ?? Shader.Find("Sprites/Default");
        _mat = new Material(shader) { name = "DTP_TarLiquid" };
        // Slightly brighter than pure black so the river reads against dark
        // wood; still tar (glossy, near-black).
        _mat.color = new Color(0.035f, 0.028f, 0.02f, 1f);
        if (_mat.HasProperty("_Glossiness")) _mat.SetFloat("_Glossiness", 0.9f);
        if (_mat.HasProperty("_Metallic")) _mat.SetFloat("_Metallic", 0.1f);
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Mat:211", 2, "Timed.Mat: returns " + _mat + " (line 211)");
        return _mat;
    }

    private static Material WaterMat(WaterColour look)
    {
        string key = look.Key;
        Material m;
        // A material that is missing, or was destroyed (Unity compares it equal to null), is
        // rebuilt.
        if (!WaterMats.TryGetValue(key, out m) || m == null)
        {
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Custom/Piece")
                ?? Shader.Find("Sprites/Default");
            m = new Material(shader) { name = "DTP_WaterLiquid_" + key };
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.95f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            WaterMats[key] = m;
            // A rebuilt material has no colours set yet, so the remembered look is dropped to
            // force the block below to apply them.
            WaterLookKeys.Remove(key);
            ModLog.Verbose("TarFlow: hose water material for the " + key + " style made (shader '" + shader.name + "')");
        }
        // The look key joins the style key with the body and glow colours, so a change in either
        // colour re-applies both.
        string lookKey = look.Key + " " + look.Body.ToString() + " "
            + look.Glow.ToString();
        string known;
        if (WaterLookKeys.TryGetValue(key, out known) && known == lookKey)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Timed.WaterMat:237", 2, "Timed.WaterMat: returns " + m + " (line 237)");
            return m;
        }
        WaterLookKeys[key] = lookKey;
        m.color = look.Body;
        if (m.HasProperty("_EmissionColor"))
        {
            // Emission is turned on only when some glow channel is above 0.001; otherwise it is
            // turned off and set to black.
            if (look.Glow.maxColorComponent > 0.001f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", look.Glow);
            }
            else
            {
                m.DisableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Color.black);
            }
        }
        ModLog.Verbose("TarFlow: hose water colour set from the " + look.Key
            + " water style: colour " + look.Body.ToString() + ", glow "
            + look.Glow.ToString());
        if (RuleLog.IsOn())
            ModLog.Every("Timed.WaterMat:248", 2, "Timed.WaterMat: returns " + m + " (line 248)");
        return m;
    }

    /// <summary>
    /// Walks the chain from the pump's <paramref name="snapKey"/> port to the
    /// terminal tip, returning the centreline point by point. Null when the
    /// chain is not complete - the same completeness HoseNetwork.Walk
    /// enforces.
    /// </summary>
    private static Path Trace(DtpPiece pump, string snapKey)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Trace", 2, "Timed.Trace(pump=" + pump + ", snapKey=" + snapKey + ")");
        // A snap key containing "intake" walks to a strainer, and any other key walks to a nozzle.
        HoseWalk w = HoseNetwork.Walk(pump, snapKey,
            snapKey.Contains("intake") ? DtpKind.Strainer : DtpKind.Nozzle);
        // An incomplete chain gives null, and Stroke shows no slug on that side.
        if (!w.Ok)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Timed.Trace:258", 2, "Timed.Trace: returns null (line 258) - inputs (pump="
                    + pump + ", snapKey=" + snapKey + ")");
            return null;
        }

        // Points go in walking order: the pump's port, each link's ports (or an elbow's bend),
        // then the terminal's entry port and its visible tip.
        var path = new Path();
        path.Add(w.Start.position);
        foreach (HoseLink l in w.Links)
        {
            if (l.Piece.Kind == DtpKind.Elbow)
                AddElbow(path, l.Piece, l.Entry.position, l.Exit.position);
            else
            {
                path.Add(l.Entry.position);
                path.Add(l.Exit.position);
            }
        }
        path.Add(w.TerminalEntry.position);
        // End the river at the hose tip the player sees (the nozzle's own tip
        // or the strainer's tip), not at its internal port.
        path.Add(w.Terminal.Kind == DtpKind.Strainer
            ? w.Terminal.StrainerTip : w.Terminal.NozzleTip);
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Trace:268", 2, "Timed.Trace: returns " + path + " (line 268)");
        return path;
    }

    /// <summary>Adds an elbow as a corner slerped round its bend, entering at
    /// the entry port and leaving at the exit port.</summary>
    private static void AddElbow(Path path, DtpPiece elbow, Vector3 a, Vector3 b)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.AddElbow", 2, "Timed.AddElbow(path=" + path + ", elbow=" + elbow
                + ", a=" + a + ", b=" + b + ")");
        // The corner is fixed in the elbow's local space, so it turns and moves with the piece.
        Vector3 corner = elbow.transform.TransformPoint(ElbowCorner);
        Vector3 da = (a - corner).normalized;
        Vector3 db = (b - corner).normalized;
        float r = BendRadius;
        Vector3 p = corner + da * r;                // tangent into the bend
        Vector3 q = corner + db * r;                // tangent out of the bend
        // Example for a right-angle elbow: da and db are perpendicular, so p - c = -db*r and q - c
        // = -da*r, both of length r. The slerp below then traces a quarter circle of radius 0.45
        // from p to q.
        Vector3 c = corner + (da + db) * r;         // bend centre
        path.Add(a);
        path.Add(p);
        // Slerp round the bend centre from one tangent point to the other.
        Vector3 pa = p - c, qa = q - c;
        // k runs from 1 to Seg - 1, giving 7 interior points; p and q themselves are added around
        // the loop.
        for (int k = 1; k < Seg; k++)
        {
            float t = (float)k / Seg;
            path.Add(c + Vector3.Slerp(pa, qa, t));
        }
        path.Add(q);
        path.Add(b);
    }

    private static Path Reverse(Path p)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Reverse", 2, "Timed.Reverse(p=" + p + ")");
        var r = new Path();
        // Adding the points through Path.Add rebuilds Cum from the new start; the total Length is
        // unchanged.
        for (int i = p.Pts.Count - 1; i >= 0; i--) r.Add(p.Pts[i]);
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Reverse:290", 2, "Timed.Reverse: returns " + r + " (line 290)");
        return r;
    }

    /// <summary>Point at arc-length <paramref name="s"/> along the path.</summary>
    private static Vector3 At(Path p, float s)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.At", 2, "Timed.At(p=" + p + ", s=" + s + ")");
        // s is clamped to the path, so a stretch that runs past either end yields the end point.
        s = Mathf.Clamp(s, 0f, p.Length);
        // A miss gives the complement of the first larger entry. Example: Cum [0, 1, 3] and s 2
        // give i = 2 and t = (2 - 1) / 2 = 0.5, the midpoint of Pts[1] and Pts[2].
        int i = p.Cum.BinarySearch(s);
        if (i < 0) i = ~i;
        // The lower clamp to 1 maps s = 0 to the first segment. The path needs at least two
        // points, which AddTube checks before calling here.
        i = Mathf.Clamp(i, 1, p.Pts.Count - 1);
        float segLen = p.Cum[i] - p.Cum[i - 1];
        float t = segLen > 1e-5f ? (s - p.Cum[i - 1]) / segLen : 0f;
        Vector3 point = Vector3.Lerp(p.Pts[i - 1], p.Pts[i], t);
        if (RuleLog.IsOn())
            ModLog.Every("Timed.At:303", 2, "Timed.At: returns " + point + " (line 303)");
        return point;
    }

    /// <summary>
    /// Appends a tube of rings along the path between arc-lengths s0..s1
    /// (silent no-op when the stretch is empty or the path is short).
    /// </summary>
    private static void AddTube(Path p, float s0, float s1, float radius)
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.AddTube", 2, "Timed.AddTube(p=" + p + ", s0=" + s0 + ", s1=" + s1
                + ", radius=" + radius + ")");
        if (p == null || p.Pts.Count < 2)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Timed.AddTube:313", 2, "Timed.AddTube: returns (line 313) - inputs (p=" + p
                    + ", s0=" + s0 + ", s1=" + s1 + ", radius=" + radius + ")");
            return;
        }
        // Stretches are clamped to this path. Tick can pass a negative s0 or an s1 past the end,
        // because it gives one shared head and tail to both chains.
        s0 = Mathf.Max(s0, 0f);
        s1 = Mathf.Min(s1, p.Length);
        // Stretches under 2 cm, including empty or reversed ones after clamping, add nothing.
        if (s1 - s0 < 0.02f)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Timed.AddTube:315", 2, "Timed.AddTube: returns (line 315) - inputs (p=" + p
                    + ", s0=" + s0 + ", s1=" + s1 + ", radius=" + radius + ")");
            return;
        }

        // Example: a 1.0 m stretch gives ceil(1.0 / 0.08) + 1 = 14 rings, so 112 ring vertices, 2
        // cap tips, 208 side triangles and 16 cap triangles.
        int n = Mathf.Max(2, Mathf.CeilToInt((s1 - s0) / Step) + 1);
        // Indices start after any vertices already in the buffer, so the intake and outlet tubes
        // can share one mesh.
        int baseIdx = Verts.Count;
        // A normal carried from ring to ring keeps the tube from twisting in
        // straight runs.
        Vector3 n0 = Vector3.zero, t0 = Vector3.forward;
        Vector3 t1 = Vector3.forward;
        Vector3 c0 = Vector3.zero, c1 = Vector3.zero;
        for (int k = 0; k < n; k++)
        {
            float s = Mathf.Lerp(s0, s1, (float)k / (n - 1));
            Vector3 c = At(p, s);
            // The tangent is a central difference 4 cm either side. At clamps at the path's ends,
            // so this stays one-sided there.
            Vector3 t = (At(p, s + 0.04f) - At(p, s - 0.04f)).normalized;
            // Normalizing a zero difference gives a zero vector; forward is then used so the ring
            // still has a frame.
            if (t.sqrMagnitude < 0.5f) t = Vector3.forward;     // at the ends
            if (k == 0)
            {
                // The first normal is crossed with right instead of up when the tangent is nearly
                // vertical, so the cross product cannot collapse to zero.
                n0 = Vector3.Cross(t, Mathf.Abs(t.y) > 0.95f ? Vector3.right : Vector3.up).normalized;
                t0 = t;
                c0 = c;
            }
            else
            {
                // Later rings reuse the previous normal, projected onto the plane of the new
                // tangent, so the rings do not spin about the path.
                n0 = (n0 - t * Vector3.Dot(n0, t)).normalized;  // keep PERPENDICULAR to its tangent
            }
            Vector3 b = Vector3.Cross(t, n0);
            for (int j = 0; j < Seg; j++)
            {
                float a = 2f * Mathf.PI * j / Seg;
                // Ring k takes vertices baseIdx + k*Seg through baseIdx + k*Seg + Seg - 1, which
                // the quad indices below rely on.
                Verts.Add(c + (n0 * Mathf.Cos(a) + b * Mathf.Sin(a)) * radius);
            }
            t1 = t;
            c1 = c;
        }
        // Ring quads
        for (int k = 0; k < n - 1; k++)
        for (int j = 0; j < Seg; j++)
        {
            int j1 = (j + 1) % Seg;
            int a0 = baseIdx + k * Seg + j, a1 = baseIdx + k * Seg + j1;
            int b0 = baseIdx + (k + 1) * Seg + j, b1 = baseIdx + (k + 1) * Seg + j1;
            // Each side quad between ring k and ring k + 1 becomes two triangles that share the
            // edge from a1 to b0.
            Tris.Add(a0); Tris.Add(a1); Tris.Add(b0);
            Tris.Add(a1); Tris.Add(b1); Tris.Add(b0);
        }
        // Pointed caps at both ends, one tip vertex each.
        int headTip = Verts.Count;
        // The head tip sits just beyond the last ring, along its tangent; the tail tip sits just
        // behind the first ring.
        Verts.Add(c1 + t1 * radius * 0.9f);
        int tailTip = Verts.Count;
        Verts.Add(c0 - t0 * radius * 0.9f);
        int last = baseIdx + (n - 1) * Seg;
        for (int j = 0; j < Seg; j++)
        {
            int j1 = (j + 1) % Seg;
            Tris.Add(last + j); Tris.Add(last + j1); Tris.Add(headTip);
            // The tail cap lists j1 before j, the reverse of the head cap, because it faces the
            // other way along the path.
            Tris.Add(baseIdx + j1); Tris.Add(baseIdx + j); Tris.Add(tailTip);
        }
    }

    /// <summary>
    /// Shared scratch buffers: Tick clears them for each slug, AddTube appends to them, and the
    /// slug's mesh is filled from them before the next slug clears them.
    /// </summary>
    private static readonly List<Vector3> Verts = new List<Vector3>();
    private static readonly List<int> Tris = new List<int>();

    // ---- arrival matching: pours claim slugs, slugs draw when claimed ----

    /// <summary>
    /// A pour just arrived at the trough with this pump. Returns -1 when no
    /// unclaimed slug fits (the pour then plays at once); otherwise claims the
    /// OLDEST unclaimed slug of this pump that is not older than its travel
    /// time plus <see cref="MatchSlack"/> and returns the seconds this pour
    /// must still wait for the slug to reach the trough (0 when the slug is
    /// already there).
    /// </summary>
    public static float ClaimArrival(DtpPiece pump)
    {
        if (pump == null)
        {
            ModLog.Verbose("TarFlow: pour not matched, no pump (pump=" + (pump != null) + ")");
            return -1f;
        }
        // Speed is floored at 0.1 so the travel division below stays finite.
        float speed = Mathf.Max(0.1f, ModSettings.LiquidFlowSpeed.Value);
        float now = Time.time;
        int tooOld = 0;
        for (int i = 0; i < Slugs.Count; i++)
        {
            Slug s = Slugs[i];
            // Only the outlet chain leads to the trough, so a slug without one, one already
            // claimed, or one with no pour to follow is never matched.
            if (!ReferenceEquals(s.Pump, pump) || s.Claimed || s.NoPour || s.Outlet == null) continue;
            float travel = s.Total / speed;
            // Example: a 6 m slug at 2 m/s takes 3 s. Started 1 s ago, it matches and the pour
            // waits 2 s; started 4 s ago, it matches with wait 0 (4 is within 3 + 1.5); started 5
            // s ago, it is skipped.
            if (now - s.T0 > travel + MatchSlack) { tooOld++; continue; }
            // Claiming makes a second pour from the same pump pass this slug and take the next
            // one.
            s.Claimed = true;
            float wait = Mathf.Max(0f, s.T0 + travel - now);
            ModLog.Verbose("TarFlow: pour matched to a slug started " + (now - s.T0).ToString("0.00")
                + " s ago (travel " + travel.ToString("0.00") + " s), waits " + wait.ToString("0.00")
                + " s" + (tooOld > 0 ? ", " + tooOld + " older slugs too old to match" : ""));
            if (RuleLog.IsOn())
                ModLog.Every("Slug.ClaimArrival:93", 2, "Slug.ClaimArrival: returns " + wait + " (line 93)");
            return wait;
        }
        ModLog.Verbose("TarFlow: pour not matched (no unclaimed slug of this pump"
            + (tooOld > 0 ? "; " + tooOld + " too old" : "") + "), it plays at once");
        return -1f;
    }

    // ---- the river ----

    /// <summary>Per-frame: runs due timers and rebuilds each running slug's
    /// tube.</summary>
    internal static void Tick()
    {
        if (RuleLog.IsOn())
            ModLog.Every("Timed.Tick", 2, "Timed.Tick: " + Pending.Count + " pending pour(s)");
        // Timers are checked once per frame, so an action runs on the first frame at or after its
        // due time.
        if (Pending.Count > 0) RunDue();        // one frame late at worst, fine

        float speed = ModSettings.LiquidFlowSpeed.Value;
        float len = ModSettings.TarSlugLength.Value;
        // The loop runs backward because Remove shifts later entries down.
        for (int i = Slugs.Count - 1; i >= 0; i--)
        {
            Slug s = Slugs[i];
            float la = s.Intake != null ? s.Intake.Length : 0f;
            float lb = s.Outlet != null ? s.Outlet.Length : 0f;
            float total = la + (s.Intake != null && s.Outlet != null ? PumpGap : 0f) + lb;
            // Example: speed 2 m/s, slug length 0.5 m, age 1.5 s give head 3.0 and tail 2.5.
            float head = (Time.time - s.T0) * speed;       // how far the head has travelled
            float tailArc = head - len;                    // the slug's back end, in path terms
            // A slug is removed only once its tail passes the end of the full path, so its head is
            // allowed to run off the end first.
            if (tailArc >= total) { Remove(i); continue; } // the whole slug is delivered

            Verts.Clear();
            Tris.Clear();
            // Visible stretch of each chain: from tailArc to head, split
            // between the two chains at the pump gap.
            if (s.Intake != null) AddTube(s.Intake, tailArc, head, 0.042f);
            if (s.Outlet != null)
            {
                // The outlet path starts after the intake and the gap. With off = 2.6, the
                // example's outlet stretch runs from -0.1 to 0.4 and clamps to 0 to 0.4.
                float off = la + (s.Intake != null ? PumpGap : 0f);
                AddTube(s.Outlet, tailArc - off, head - off, 0.042f);
            }
            // The mesh is cleared even when nothing is visible, so a slug crossing the pump gap
            // shows nothing instead of its last frame.
            s.Mesh.Clear();
            if (Verts.Count > 0)
            {
                s.Mesh.SetVertices(Verts);
                s.Mesh.SetTriangles(Tris, 0);
                // Normals and bounds are recalculated from the new vertices on every rebuild.
                s.Mesh.RecalculateNormals();
                s.Mesh.RecalculateBounds();
            }
        }
    }
}

/// <summary>Carries <see cref="TarFlow.Tick"/> without Harmony.</summary>
internal sealed class TarFlowRunner : MonoBehaviour
{
    /// <summary>
    /// Unity calls Update once per frame on the persistent host, and that call drives all timers
    /// and slug movement.
    /// </summary>
    private void Update() { TarFlow.Tick(); }
}

using System;
using System.Collections.Generic;
using KydlCore.Common;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using UnityEngine;

namespace DrainTarPit.Effects
{
    // Draws the hose liquid. Every pump stroke starts a slug that travels the hose at the
    // configured speed: the intake chain first, from the strainer to the pump, then on to
    // the outlet chain with a short gap where the pump ram sits.
    // The runs are followed piece by piece from HoseNetwork, so the line tracks hoses,
    // bends and couplings. Drawn as a mesh of small tubes riding the pipe runs, so it
    // bends with them. Tar uses a dark glossy material; water takes the colour of the
    // water style at the pump's ends.
    // ClaimArrival matches a pour at the nozzle to the unclaimed slug of the same pump and
    // answers how long the pour waits for the slug front to arrive.
    // A piece removed while a run is traced skips that stroke; any other error switches the
    // effect off for the session.
    internal static class TarFlow
    {
        private const float BendRadius = 0.45f;   // elbow rounding, m
        private const float PumpGap = 0.6f;        // gap at the pump between the intake and outlet runs, m
        private const float Step = 0.08f;         // tube ring spacing, m
        private const int Seg = 8;                 // tube cross-section verts
        private const int MaxSlugs = 8;            // slugs kept at once; the oldest are dropped first
        private const float MatchSlack = 1.5f;    // beyond its travel plus this a slug is no longer taken as the answer to a pour
        // Local-space spot on an elbow where the fluid turns the corner.
        private static readonly Vector3 ElbowCorner = new Vector3(0.31f, 0.11f, -0.31f);

        /// One route through the hose fittings, in world space, sampled as a polyline.
        private sealed class Path
        {
            public readonly List<Vector3> Pts = new List<Vector3>();
            public readonly List<float> Cum = new List<float>();   // distance at each point
            public float Length;
            public void Add(Vector3 p)
            {
                if (Pts.Count > 0)
                {
                    var d = Vector3.Distance(Pts[Pts.Count - 1], p);
                    if (d < 0.002f) return;   // a point on top of the last one adds nothing
                    Length += d;
                }
                Pts.Add(p); Cum.Add(Length);
            }
        }
        private sealed class Slug
        {
            public Path Intake, Outlet; // intake, then outlet
            public float T0, Total;
            public bool Claimed;       // a pour has been matched to it and is waiting out the travel
            public bool NoPour;        // nothing to pump, so no pour follows this stroke
            public DtpPiece Pump;
            public GameObject Go;
            public Mesh Mesh;
        }
        private static readonly List<Slug> Slugs = new List<Slug>();
        private static readonly Dictionary<string, Material> WaterMats = new Dictionary<string, Material>();
        private static readonly Dictionary<string, string> WaterLookKeys = new Dictionary<string, string>();   // last colour applied per water style
        private sealed class Timed { public float At; public Action Do; }
        private static readonly List<Timed> Pending = new List<Timed>();
        private static readonly List<Action> Due = new List<Action>();   // reused each frame
        private static readonly List<Vector3> Verts = new List<Vector3>();   // reused each frame
        private static readonly List<int> Tris = new List<int>();            // reused each frame

        private static bool Enabled => !_disabled && ModSettings.EffectsOn
            && UnityEngine.SystemInfo.graphicsDeviceType !=
               UnityEngine.Rendering.GraphicsDeviceType.Null;

        // Runs a step at a later time on the same update the liquid is drawn.
        public static void Schedule(float delay, Action what)
        {
            if (what == null) return;
            EnsureHost();
            Pending.Add(new Timed { At = Time.time + delay, Do = what });
        }

        // An effect that throws is logged and the rest still run.
        private static void RunDue()
        {
            var now = Time.time;
            Due.Clear();
            for (var i = 0; i < Pending.Count; i++)
                if (Pending[i].At <= now) { Due.Add(Pending[i].Do); Pending.RemoveAt(i); i--; }
            for (var i = 0; i < Due.Count; i++)
                try { Due[i](); }
                catch (Exception e) { ModLog.Warn($"TarFlow: scheduled effect failed: {e.Message}"); }
            Due.Clear();
        }
        private static GameObject _host;
        private static Material _mat;
        private static bool _disabled;   // turned off for this session after a throw; the config file is untouched

        private static void EnsureHost()
        {
            if (_host != null) return;
            _host = new GameObject("DTP_TarFlow");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<TarFlowRunner>();
        }

        /// Who the fluid reaching the outlet fitting now belongs to: the first unclaimed slug
        /// of the same pump that carries a pour and has an outlet run. The slug is stamped
        /// claimed and the answer is how long is left of its travel. A slug older than its
        /// travel plus slack is past its turn. With no match the answer is -1 and the pour
        /// plays at once.
        public static float ClaimArrival(DtpPiece pump)
        {
            if (pump == null) { ModLog.Verbose("TarFlow: pour not matched, no pump"); return -1f; }
            var speed = Mathf.Max(0.1f, ModSettings.LiquidFlowSpeed.Value);
            var now = Time.time;
            var tooOld = 0;
            for (var i = 0; i < Slugs.Count; i++)
            {
                var s = Slugs[i];
                if (s.Pump != pump || s.Claimed || s.NoPour || s.Outlet == null) continue;
                var travel = s.Total / speed;
                if (now - s.T0 > travel + MatchSlack) { tooOld++; continue; }   // older than its travel plus slack: past its turn
                s.Claimed = true;
                var wait = Mathf.Max(0f, (s.T0 + travel) - now);   // what is left of its travel past now
                ModLog.Verbose($"TarFlow: pour matched to a slug started {(now - s.T0):0.00} s ago " +
                               $"(travel {travel:0.00} s), waits {wait:0.00} s" +
                               (tooOld > 0 ? $", {tooOld} older slugs too old to match" : ""));
                return wait;
            }
            ModLog.Verbose($"TarFlow: pour not matched (no unclaimed slug of this pump" +
                           (tooOld > 0 ? $"; {tooOld} too old" : "") + "), it plays at once");
            return -1f;
        }

        /// Starts a slug for one pump stroke, from the strainer through the pump to the nozzle.
        public static void Stroke(DtpPiece pump, bool takesTar = true, PumpLiquid liquid = PumpLiquid.Tar)
        {
            var water = liquid == PumpLiquid.Water;
            var shown = water
                ? ModSettings.WaterSlugFlow == null || ModSettings.WaterSlugFlow.Value
                : ModSettings.TarSlugFlow.Value;
            if (!shown)
            {
                ModLog.Verbose($"TarFlow: {liquid} slug not shown ({(water ? "WaterSlugFlow" : "TarSlugFlow")} off)");
                return;
            }
            if (!Enabled || pump == null)
            {
                ModLog.Verbose("TarFlow: stroke not shown (" + (pump == null ? "no pump"
                    : _disabled ? "switched off after an error this session"
                    : "TarFlow / Effects off or no graphics") + ")");
                return;
            }
            GameObject go = null;
            Mesh mesh = null;
            try
            {
                var intake = Trace(pump, "intake");
                var outlet = Trace(pump, "outlet");
                if (intake == null && outlet == null)
                {
                    ModLog.Verbose("TarFlow: stroke not shown, neither the intake nor the outlet chain is complete");
                    return;
                }
                if (intake != null) intake = Reverse(intake);   // runs from the strainer to the pump
                EnsureHost();
                var dropped = 0;
                while (Slugs.Count >= MaxSlugs) { Remove(0); dropped++; }

                go = new GameObject("slug");
                go.transform.SetParent(_host.transform, false);
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = liquid != PumpLiquid.Water
                    ? Mat(liquid)
                    : WaterMat(PoolHooks.ColourFor(pump,
                        intake != null ? intake.Pts[0] : (Vector3?)null,
                        outlet != null ? outlet.Pts[outlet.Pts.Count - 1] : (Vector3?)null));
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mesh = new Mesh { name = "DTP_slug" };
                mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;

                var lenA = intake != null ? intake.Length : 0f;
                var lenB = outlet != null ? outlet.Length : 0f;
                var slug = new Slug
                {
                    Intake = intake, Outlet = outlet, T0 = Time.time, Go = go, Mesh = mesh, Pump = pump,
                    NoPour = !takesTar,
                    Total = lenA + (intake != null && outlet != null ? PumpGap : 0f) + lenB
                };
                Slugs.Add(slug);
                ModLog.Verbose($"TarFlow: {liquid} slug started, intake {lenA:0.00} m, outlet {lenB:0.00} m, " +
                               $"total {slug.Total:0.00} m" +
                               (takesTar ? "" : " (no pour follows: nothing to pump)") +
                               (dropped > 0 ? $", {dropped} oldest slugs dropped (max {MaxSlugs})" : ""));
            }
            catch (MissingReferenceException e)
            {
                DropHalfMade(go, mesh);
                ModLog.VerboseWarn("TarFlow: stroke skipped, a piece of the chain was removed while tracing it: " + e.Message);
            }
            catch (Exception e)
            {
                DropHalfMade(go, mesh);
                _disabled = true;
                ModLog.Warn("TarFlow switched off for this session after an error (the config file is not changed): " + e);
            }
        }

        // Cleans up a slug object that failed before it was registered.
        private static void DropHalfMade(GameObject go, Mesh mesh)
        {
            var registered = false;
            for (var i = 0; i < Slugs.Count; i++)
                if (Slugs[i].Go == go && go != null) registered = true;
            if (registered) return;
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        private static void Remove(int i)
        {
            var s = Slugs[i];
            if (s.Mesh != null) UnityEngine.Object.Destroy(s.Mesh);
            if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
            Slugs.RemoveAt(i);
        }

        private static Material Mat(PumpLiquid liquid = PumpLiquid.Tar)
        {
            if (liquid == PumpLiquid.Water)
                return WaterMat(PoolHooks.ColourFor(null, null, null));
            if (_mat != null) return _mat;
            _mat = new Material(Shader.Find("Standard") ?? Shader.Find("Custom/Piece") ?? Shader.Find("Sprites/Default"))
            {
                name = "DTP_TarLiquid"
            };
            _mat.color = new Color(0.035f, 0.028f, 0.02f, 1f);
            if (_mat.HasProperty("_Glossiness")) _mat.SetFloat("_Glossiness", 0.9f);
            if (_mat.HasProperty("_Metallic")) _mat.SetFloat("_Metallic", 0.1f);
            return _mat;
        }

        // One material per water style; its colour is set again only when the look changes.
        private static Material WaterMat(WaterColour look)
        {
            var key = look.Key;
            if (!WaterMats.TryGetValue(key, out var mat) || mat == null)
            {
                var shader = Shader.Find("Standard") ?? Shader.Find("Custom/Piece") ?? Shader.Find("Sprites/Default");
                mat = new Material(shader) { name = "DTP_WaterLiquid_" + key };
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.95f);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                WaterMats[key] = mat;
                WaterLookKeys.Remove(key);
                ModLog.Verbose($"TarFlow: hose water material for the {key} style made (shader '{shader.name}')");
            }
            var body = look.Body;
            var glow = look.Glow;
            var stamp = look.Key + " " + body + " " + glow;
            if (WaterLookKeys.TryGetValue(key, out var last) && last == stamp) return mat;
            WaterLookKeys[key] = stamp;
            mat.color = body;
            if (mat.HasProperty("_EmissionColor"))
            {
                if (glow.maxColorComponent > 0.001f)
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", glow);
                }
                else
                {
                    mat.DisableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", Color.black);
                }
            }
            ModLog.Verbose($"TarFlow: hose water colour set from the {look.Key} water style: colour {body}, glow {glow}");
            return mat;
        }

        // ---------------------------------------------------- paths --

        /// The route from the pump's snap point through every fitting to the strainer or
        /// nozzle tip, or null when the chain is not complete.
        private static Path Trace(DtpPiece pump, string snapKey)
        {
            var walk = HoseNetwork.Walk(pump, snapKey, snapKey.Contains("intake") ? DtpKind.Strainer : DtpKind.Nozzle);
            if (!walk.Ok) return null;
            var path = new Path();
            path.Add(walk.Start.position);
            foreach (var link in walk.Links)
            {
                if (link.Piece.Kind == DtpKind.Elbow)
                {
                    AddElbow(path, link.Piece, link.Entry.position, link.Exit.position);
                }
                else
                {
                    path.Add(link.Entry.position);
                    path.Add(link.Exit.position);
                }
            }
            path.Add(walk.TerminalEntry.position);
            path.Add(walk.Terminal.Kind == DtpKind.Strainer ? walk.Terminal.StrainerTip : walk.Terminal.NozzleTip);
            return path;
        }

        // Rounds the corner of an elbow with a short arc inside the bend.
        private static void AddElbow(Path path, DtpPiece elbow, Vector3 entry, Vector3 exit)
        {
            var corner = elbow.transform.TransformPoint(ElbowCorner);
            var inDir = (entry - corner).normalized;
            var outDir = (exit - corner).normalized;
            var r = BendRadius;
            var from = corner + inDir * r;
            var to = corner + outDir * r;
            var centre = corner + (inDir + outDir) * r;
            path.Add(entry);
            path.Add(from);
            var a = from - centre;
            var b = to - centre;
            for (var k = 1; k < 8; k++)
                path.Add(centre + Vector3.Slerp(a, b, k / 8f));
            path.Add(to);
            path.Add(exit);
        }

        private static Path Reverse(Path p)
        {
            var r = new Path();
            for (var i = p.Pts.Count - 1; i >= 0; i--) r.Add(p.Pts[i]);
            return r;
        }

        // The point at arc-length s along the path.
        private static Vector3 At(Path p, float s)
        {
            s = Mathf.Clamp(s, 0f, p.Length);
            var i = p.Cum.BinarySearch(s);
            if (i < 0) i = ~i;
            i = Mathf.Clamp(i, 1, p.Pts.Count - 1);
            var span = p.Cum[i] - p.Cum[i - 1];
            var t = span > 1e-05f ? (s - p.Cum[i - 1]) / span : 0f;
            return Vector3.Lerp(p.Pts[i - 1], p.Pts[i], t);
        }

        /// A run's tube, rings along the path between arc-lengths s0 and s1, capped at both ends.
        private static void AddTube(Path p, float s0, float s1, float radius)
        {
            if (p == null || p.Pts.Count < 2) return;
            s0 = Mathf.Max(s0, 0f);
            s1 = Mathf.Min(s1, p.Length);
            if (s1 - s0 < 0.02f) return;
            var rings = Mathf.Max(2, Mathf.CeilToInt((s1 - s0) / Step) + 1);
            var baseIndex = Verts.Count;
            var side = Vector3.zero;
            var firstDir = Vector3.forward;
            var lastDir = Vector3.forward;
            var firstPos = Vector3.zero;
            var lastPos = Vector3.zero;
            for (var n = 0; n < rings; n++)
            {
                var s = Mathf.Lerp(s0, s1, (float)n / (rings - 1));
                var pos = At(p, s);
                var dir = (At(p, s + 0.04f) - At(p, s - 0.04f)).normalized;
                if (dir.sqrMagnitude < 0.5f) dir = Vector3.forward;
                if (n == 0)
                {
                    side = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.right : Vector3.up).normalized;
                    firstDir = dir;
                    firstPos = pos;
                }
                else
                {
                    side = (side - dir * Vector3.Dot(side, dir)).normalized;   // carry the frame along without twisting
                }
                var up = Vector3.Cross(dir, side);
                for (var v = 0; v < Seg; v++)
                {
                    var ang = 2f * Mathf.PI * v / Seg;
                    Verts.Add(pos + (side * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * radius);
                }
                lastDir = dir;
                lastPos = pos;
            }
            for (var x = 0; x < rings - 1; x++)
            {
                for (var y = 0; y < Seg; y++)
                {
                    var y1 = (y + 1) % Seg;
                    var a = baseIndex + x * Seg + y;
                    var b = baseIndex + x * Seg + y1;
                    var c = baseIndex + (x + 1) * Seg + y;
                    var d = baseIndex + (x + 1) * Seg + y1;
                    Tris.Add(a); Tris.Add(b); Tris.Add(c);
                    Tris.Add(b); Tris.Add(d); Tris.Add(c);
                }
            }
            var frontTip = Verts.Count;
            Verts.Add(lastPos + lastDir * radius * 0.9f);
            var backTip = Verts.Count;
            Verts.Add(firstPos - firstDir * radius * 0.9f);
            var lastRing = baseIndex + (rings - 1) * Seg;
            for (var k = 0; k < Seg; k++)
            {
                var k1 = (k + 1) % Seg;
                Tris.Add(lastRing + k); Tris.Add(lastRing + k1); Tris.Add(frontTip);
                Tris.Add(baseIndex + k1); Tris.Add(baseIndex + k); Tris.Add(backTip);
            }
        }

        // ---------------------------------------------------- frame --

        internal static void Tick()
        {
            if (Pending.Count > 0) RunDue();
            var speed = ModSettings.LiquidFlowSpeed.Value;
            var length = ModSettings.TarSlugLength.Value;
            for (var i = Slugs.Count - 1; i >= 0; i--)
            {
                var s = Slugs[i];
                var total = (s.Intake != null ? s.Intake.Length : 0f) +
                            (s.Intake != null && s.Outlet != null ? PumpGap : 0f) +
                            (s.Outlet != null ? s.Outlet.Length : 0f);
                var front = (Time.time - s.T0) * speed;
                var tail = front - length;
                if (tail >= total)
                {
                    Remove(i);
                }
                else
                {
                    Verts.Clear(); Tris.Clear();
                    if (s.Intake != null) AddTube(s.Intake, tail, front, 0.042f);
                    if (s.Outlet != null)
                    {
                        var offset = (s.Intake != null ? s.Intake.Length : 0f) + (s.Intake != null ? PumpGap : 0f);
                        AddTube(s.Outlet, tail - offset, front - offset, 0.042f);
                    }
                    s.Mesh.Clear();
                    if (Verts.Count > 0)
                    {
                        s.Mesh.SetVertices(Verts);
                        s.Mesh.SetTriangles(Tris, 0);
                        s.Mesh.RecalculateNormals();
                        s.Mesh.RecalculateBounds();
                    }
                }
            }
        }
    }

    /// Drives the scheduled effects and the slug meshing every frame.
    internal sealed class TarFlowRunner : MonoBehaviour
    {
        private void Update() => TarFlow.Tick();
    }
}

/*
 * Locates and measures natural liquid pools by reaching into LiquidVolume's private fields through
 * reflection. A point query maps a world position onto a pool's square grid of (width+1)² depth
 * samples, reads those samples under the pool's mesh data lock and interpolates between them. The
 * deepest matching pool wins, and a ring search around the point widens the query. Volume sums
 * every sample under the same lock. Marking a pool writes a bool to its ZDO and then records the
 * ZDO revision on the volume, and the mark is read back under both the current and the old key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DrainTarPit.Drain
{
    /// <summary>
    /// Bog tar pits - vanilla pools that will take tar.
    ///
    /// <see cref="TrySample"/> reads the tar depth at any point, <see cref="TotalVolume"/> sums what is held,
    /// <see cref="MarkPool"/> sets the flag that marks a pool as pumped.
    ///
    /// The LiquidVolume internals are reached through reflection fields declared here. The
    /// per-grid-point lists are read through <see cref="Depths"/>/<see cref="Heights"/> (the field itself is
    /// re-read every time and never held), and every reader holds the pool's own lock
    /// (<see cref="Hold"/>) while it uses them.
    /// </summary>
    internal static class TarPits
    {
        public const string RpcDrain = "DTP_Drain";
        public const string RpcDrained = "DTP_Drained";
        /// <summary>
        /// ZDO bool key that MarkPool writes and IsPumpPool reads.
        /// </summary>
        public const string ZPool = "DTP_pool";
        /// <summary>The pool's old mark, still read so a pool marked under it keeps counting.</summary>
        public const string ZPoolOld = "TPD_pool";
        /// <summary>RPC used to put tar back into a pool.</summary>
        public const string RpcDeposit = "DTP_Deposit";

        // ZDO key for a pool's baseline amount.
        internal const string VarBaseline = "DTP_baseline";
        /// <summary>The baseline's old key.</summary>
        internal const string VarBaselineOld = "TPD_baseline";

        /// <summary>
        /// Pools that TrySample walks in order; a null entry, or one of another liquid type, is
        /// skipped.
        /// </summary>
        public static readonly List<LiquidVolume> All = new List<LiquidVolume>();

        /// <summary>
        /// Each field is looked up once by name, and AccessTools.Field yields null when a field is
        /// absent. Of these, only FLastRev and FHaveHeights are tested for null before use here.
        /// </summary>
        private static readonly FieldInfo FDepths   = AccessTools.Field(typeof(LiquidVolume), "m_depths");
        private static readonly FieldInfo FHeights  = AccessTools.Field(typeof(LiquidVolume), "m_heights");
        internal static readonly FieldInfo FLock    = AccessTools.Field(typeof(LiquidVolume), "m_meshDataLock");
        internal static readonly FieldInfo FDirty   = AccessTools.Field(typeof(LiquidVolume), "m_dirty");
        internal static readonly FieldInfo FNeedsSaving = AccessTools.Field(typeof(LiquidVolume), "m_needsSaving");
        private static readonly FieldInfo FNview    = AccessTools.Field(typeof(LiquidVolume), "m_nview");
        internal static readonly FieldInfo FLastRev = AccessTools.Field(typeof(LiquidVolume), "m_lastDataRevision");
        internal static readonly FieldInfo FHaveHeights = AccessTools.Field(typeof(LiquidVolume), "m_haveHeights");
        internal static readonly FieldInfo FMaxDepth    = AccessTools.Field(typeof(LiquidVolume), "m_maxDepth");

        /// <summary>
        /// Disposable lock handle: a Mutex is taken with WaitOne and any other object with
        /// Monitor.Enter, and Dispose releases it the same way. A null lock object takes nothing
        /// and makes Dispose a no-op, so callers can always wrap their work in a using block.
        /// </summary>
        internal sealed class Held : IDisposable
        {
            private readonly object _lock;
            private bool _taken;
            public Held(object o)
            {
                if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"Held.Held(o={o})"); }
                _lock = o;
                if (_lock == null)
                {
                    if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"Held.Held: returns (line 58) - inputs (o={o})"); }
                    return;
                }
                // Monitor.Enter sets _taken only once the lock is actually held, so Dispose never
                // exits a monitor that was not entered.
                if (_lock is System.Threading.Mutex m) { m.WaitOne(); _taken = true; }
                else System.Threading.Monitor.Enter(_lock, ref _taken);
            }
            public void Dispose()
            {
                if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"Held.Dispose: taken={_taken}"); }
                if (!_taken)
                {
                    if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"Held.Dispose: returns (line 66) - when !_taken: _taken={_taken}"); }
                    return;
                }
                if (_lock is System.Threading.Mutex m) m.ReleaseMutex();
                else System.Threading.Monitor.Exit(_lock);
            }
        }

        /// <summary>Takes the volume's own mesh data lock (m_meshDataLock), re-read every time,
        /// for as long as the returned handle lives.</summary>
        internal static Held Hold(LiquidVolume v) => new Held(FLock.GetValue(v));

        /// <summary>
        /// Records the ZDO's current data revision on the volume as the last one it has seen.
        /// </summary>
        internal static void SyncRevision(LiquidVolume v)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.SyncRevision", 2.0, $"Held.SyncRevision(v={v})"); }
            var nv = Nview(v);
            // Skipped when the field is missing or the view has no valid ZDO.
            if (FLastRev != null && nv != null && nv.IsValid()) FLastRev.SetValue(v, nv.GetZDO().DataRevision);
        }

        public static bool IsTar(LiquidVolume v)    => v != null && v.m_liquidType == LiquidType.Tar;
        /// <summary>
        /// Only Tar and Water count; any other liquid type gives false.
        /// </summary>
        public static bool IsLiquid(LiquidVolume v) => v != null && (v.m_liquidType == LiquidType.Tar || v.m_liquidType == LiquidType.Water);

        /// <summary>The liquid a volume carries for the pump: water for a water volume, tar for
        /// anything else.</summary>
        public static PumpLiquid LiquidOf(LiquidVolume v) => v != null && v.m_liquidType == LiquidType.Water ? PumpLiquid.Water : PumpLiquid.Tar;

        // The per-grid-point depth/height lists, read from the field itself at the moment the data
        // is needed. Readers hold the pool's lock for as long as they use them.
        internal static List<float> Depths(LiquidVolume v) => (List<float>)FDepths.GetValue(v);
        internal static List<float> Heights(LiquidVolume v) => (List<float>)FHeights.GetValue(v);

        public static ZNetView Nview(LiquidVolume v) => FNview.GetValue(v) as ZNetView;

        /// <summary>World position mapped to grid coordinates (0..width). Float throughout.</summary>
        internal static Vector2 ToGrid(LiquidVolume v, Vector3 w)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.ToGrid", 2.0, $"Held.ToGrid(v={v}, w={w})"); }
            // The grid is centred on the volume's position; kept in floats rather than snapped to
            // whole grid cells.
            Vector3 p   = v.transform.position;
            // o is the offset from the pool's centre to the grid's lower corner, in world units.
            // Example: width 32, scale 1 and a pool at x=100 put the corner at x=84, so world
            // x=100 maps to grid x=16, the middle.
            float   o   = v.m_width * v.m_scale * -0.5f;
            Vector2 r = new Vector2((w.x - (p.x + o)) / v.m_scale, (w.z - (p.z + o)) / v.m_scale);
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.ToGrid:98", 2.0, $"Held.ToGrid: returns {r} (line 98)"); }
            return r;
        }

        /// <summary>
        /// Both ends are inclusive, because the far edge equals width, which is the last sample
        /// index along each axis.
        /// </summary>
        internal static bool InGrid(LiquidVolume v, Vector2 g) =>
            g.x >= 0f && g.y >= 0f && g.x <= v.m_width && g.y <= v.m_width;

        /// <summary>Depth at a grid point, interpolated bilinearly; at the grid's top and right
        /// edge the cell clamps to the last in-grid one. Needs the pool's lock held.</summary>
        internal static float DepthAt(LiquidVolume v, List<float> d, float gx, float gy)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.DepthAt", 2.0, $"Held.DepthAt(v={v}, d={d}, gx={gx}, gy={gy})"); }
            // Samples are stored row by row, width+1 per row, with point (i, j) at index
            // j*stride+i.
            int stride = v.m_width + 1;
            gx = Mathf.Clamp(gx, 0f, v.m_width);
            gy = Mathf.Clamp(gy, 0f, v.m_width);
            // Capping the cell at width-1 keeps i+1 and j+1 inside the row, and a point on the far
            // edge then uses fraction 1. Example: width 4 and gx=4 give i=3, fx=1, so the result
            // is exactly sample 4; gx=1.5 gives i=1, fx=0.5, halfway between samples 1 and 2.
            int i  = Mathf.Min((int)gx, v.m_width - 1);
            int j  = Mathf.Min((int)gy, v.m_width - 1);
            float fx = gx - i, fy = gy - j;
            float a  = Mathf.Lerp(d[j * stride + i],       d[j * stride + i + 1],       fx);
            float b  = Mathf.Lerp(d[(j + 1) * stride + i], d[(j + 1) * stride + i + 1], fx);
            float r = Mathf.Lerp(a, b, fy);
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.DepthAt:112", 2.0, $"Held.DepthAt: returns {r} (line 112)"); }
            return r;
        }

        /// <summary>
        /// Finds the pool of the given type (LiquidType.All for any) whose interpolated depth at p
        /// is greatest, and returns that depth and the surface height at p. Returns false, with vol
        /// null and both floats zero, when no pool covers p.
        /// </summary>
        public static bool TrySample(Vector3 p, out LiquidVolume vol, out float depth, out float surfaceY, LiquidType type = LiquidType.Tar)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.TrySample", 2.0, $"Held.TrySample(p={p}, type={type})"); }
            vol = null; depth = 0f; surfaceY = 0f;
            foreach (LiquidVolume v in All)
            {
                if (v == null || (type != LiquidType.All && v.m_liquidType != type)) continue;
                Vector2 g = ToGrid(v, p);
                if (!InGrid(v, g)) continue;
                float d;
                // The game's own lock for these lists.
                using (Hold(v))
                {
                    List<float> grid = Depths(v);
                    // A list shorter than the full (width+1)² grid is skipped so DepthAt cannot
                    // index past its end. Leaving the using block through continue still releases
                    // the lock.
                    if (grid == null || grid.Count < (v.m_width + 1) * (v.m_width + 1)) continue;
                    d = DepthAt(v, grid, g.x, g.y);
                }
                // The first hit is taken even at depth 0, and later pools replace it only when
                // strictly deeper.
                if (vol == null || d > depth)
                {
                    // GetSurface is called after the lock has been released.
                    vol = v; depth = d; surfaceY = v.GetSurface(p);
                }
            }
            { bool r = vol != null; if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.TrySample:134", 2.0, $"Held.TrySample: returns {r} (line 134)"); } return r; }
        }

        /// <summary>TrySample at p, otherwise at two rings of points around p.</summary>
        public static bool TrySampleNear(Vector3 p, float radius, out LiquidVolume vol, out float depth, out float surfaceY, out Vector3 at, LiquidType type = LiquidType.Tar)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.TrySampleNear", 2.0, $"Held.TrySampleNear(p={p}, radius={radius}, type={type})"); }
            // The centre result stands unless a ring point beats it.
            TrySample(p, out vol, out depth, out surfaceY, type);
            at = p;
            if (radius < 0.01f) { bool r = vol != null; if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.TrySampleNear:143", 2.0, $"Held.TrySampleNear: returns {r} (line 143)"); } return r; }
            // Ring 1 lies at half the radius and ring 2 at the full radius, with eight points each
            // at 45° steps, so up to sixteen extra samples are taken. Example: radius 2 samples
            // points 1 and 2 world units out.
            for (int ring = 1; ring <= 2; ring++)
            {
                for (int k = 0; k < 8; k++)
                {
                    float ang = k * Mathf.PI * 0.25f;
                    float r   = radius * ring * 0.5f;
                    Vector3 q = p + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    if (TrySample(q, out LiquidVolume ringVol, out float ringDepth, out float ringSurfaceY, type))
                    {
                        // A ring point must be more than 0.001 deeper to replace the current best,
                        // so near-equal depths keep the earlier point. at records where the winner
                        // was found.
                        if (vol == null || ringDepth > depth + 0.001f) { vol = ringVol; depth = ringDepth; surfaceY = ringSurfaceY; at = q; }
                    }
                }
            }
            { bool r = vol != null; if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.TrySampleNear:152", 2.0, $"Held.TrySampleNear: returns {r} (line 152)"); } return r; }
        }

        /// <summary>
        /// Each grid sample stands for one scale×scale cell, so the depth sum times scale² gives
        /// the held volume. Example: samples 1, 2 and 3 at scale 2 give 6 × 4 = 24 m³. A missing
        /// depth list counts as 0.
        /// </summary>
        public static float TotalVolume(LiquidVolume v)
        {
            float sum = 0f;
            List<float> depths;
            using (Hold(v))
            {
                depths = Depths(v);
                if (depths == null) { KydlCore.Common.ModLog.Verbose("Pit " + v.name + ": volume asked before its depth list exists, counted as 0 m3"); return 0f; }
                for (int i = 0; i < depths.Count; i++) sum += depths[i];
            }
            float r = sum * v.m_scale * v.m_scale;
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.TotalVolume:165", 2.0, $"Held.TotalVolume: returns {r} (line 165)"); }
            return r;
        }

        /// <summary>
        /// Only the current key is written, and only IsPumpPool reads the old key. Does nothing
        /// without a valid network view.
        /// </summary>
        public static void MarkPool(LiquidVolume v)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"Held.MarkPool(v={v})"); }
            var nv = Nview(v);
            if (nv == null || !nv.IsValid()) { if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"Held.MarkPool: returns (line 176) - inputs (v={v})"); } return; }
            nv.GetZDO().Set(ZPool, true);
            // The revision is recorded after the write, so the volume's last-seen revision
            // includes the mark.
            SyncRevision(v);
        }

        /// <summary>Is p inside v's grid, at least margin (world units) in from its edge?</summary>
        public static bool Contains(LiquidVolume v, Vector3 p, float margin)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.Contains", 2.0, $"Held.Contains(v={v}, p={p}, margin={margin})"); }
            Vector2 g = ToGrid(v, p);
            // The margin is converted from world units to grid units. Example: margin 2 at scale
            // 0.5 is 4 grid units, so with width 32 the point must lie between 4 and 28 on both
            // axes.
            float gm  = margin / v.m_scale;
            bool r = g.x >= gm && g.y >= gm && g.x <= v.m_width - gm && g.y <= v.m_width - gm;
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.Contains:185", 2.0, $"Held.Contains: returns {r} (line 185)"); }
            return r;
        }

        /// <summary>
        /// A missing m_haveHeights field counts as ready.
        /// </summary>
        internal static bool HeightsReady(LiquidVolume v) =>
            FHaveHeights == null || (bool)FHaveHeights.GetValue(v);
        
        /// <summary>
        /// Is this pool marked as one of ours, under the current key or the old one?
        /// </summary>
        internal static bool IsPumpPool(LiquidVolume v)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.IsPumpPool", 2.0, $"Held.IsPumpPool(v={v})"); }
            var nv = Nview(v);
            // ZdoKeys.Bool is given both ZPool and ZPoolOld, so a pool marked under either key
            // counts.
            bool r = nv != null && nv.IsValid() && nv.GetZDO() != null && ZdoKeys.Bool(nv.GetZDO(), ZPool, ZPoolOld);
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("Held.IsPumpPool:194", 2.0, $"Held.IsPumpPool: returns {r} (line 194)"); }
            return r;
        }
    }
}

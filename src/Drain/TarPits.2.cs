using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    internal static class TarPits
    {
        public const string RpcDrain = "DTP_Drain";
        public const string RpcDrained = "DTP_Drained";
        public const string ZPool = "DTP_pool";
        public const string ZPoolOld = "TPD_pool";
        public const string RpcDeposit = "DTP_Deposit";
        internal const string VarBaseline = "DTP_baseline";
        internal const string VarBaselineOld = "TPD_baseline";

        // ------------------------------------------------------------------
        // The liquid grid, read through reflected fields.
        //
        // LiquidVolume keeps one depth and one height per grid vertex:
        // (m_width + 1) squared floats. Index y * (w + 1) + x.
        // ------------------------------------------------------------------

        public static readonly List<LiquidVolume> All = new List<LiquidVolume>();

        private static readonly FieldInfo FDepths = AccessTools.Field(typeof(LiquidVolume), "m_depths");
        private static readonly FieldInfo FHeights = AccessTools.Field(typeof(LiquidVolume), "m_heights");
        internal static readonly FieldInfo FLock = AccessTools.Field(typeof(LiquidVolume), "m_meshDataLock");
        internal static readonly FieldInfo FDirty = AccessTools.Field(typeof(LiquidVolume), "m_dirty");
        internal static readonly FieldInfo FNeedsSaving = AccessTools.Field(typeof(LiquidVolume), "m_needsSaving");
        private static readonly FieldInfo FNview = AccessTools.Field(typeof(LiquidVolume), "m_nview");
        internal static readonly FieldInfo FLastRev = AccessTools.Field(typeof(LiquidVolume), "m_lastDataRevision");
        internal static readonly FieldInfo FHaveHeights = AccessTools.Field(typeof(LiquidVolume), "m_haveHeights");
        internal static readonly FieldInfo FMaxDepth = AccessTools.Field(typeof(LiquidVolume), "m_maxDepth");

        // ------------------------------------------------------------------
        // Holds the volume's mesh data lock for the length of a using block.
        //
        // The lock object may be a Mutex or a plain object used as a monitor;
        // the two have different APIs:
        //   - Mutex: WaitOne() / ReleaseMutex().
        //   - Monitor: Enter() / Exit().
        // Held remembers whether it took the lock and releases only then.
        // ------------------------------------------------------------------
        internal sealed class Held : IDisposable
        {
            private readonly object _lock;
            private bool _taken;

            public Held(object o)
            {
                _lock = o;
                if (_lock == null) return;
                if (_lock is System.Threading.Mutex m)
                {
                    m.WaitOne();
                    _taken = true;
                }
                else System.Threading.Monitor.Enter(_lock, ref _taken);
            }

            public void Dispose()
            {
                if (!_taken) return;
                if (_lock is System.Threading.Mutex m) m.ReleaseMutex();
                else System.Threading.Monitor.Exit(_lock);
            }
        }

        internal static Held Hold(LiquidVolume v)
        {
            return new Held(FLock.GetValue(v));
        }

        // Brings the volume's remembered data revision in line with its ZDO's
        // current revision.
        internal static void SyncRevision(LiquidVolume v)
        {
            ZNetView nv = Nview(v);
            if (FLastRev != null && nv != null && nv.IsValid())
                FLastRev.SetValue(v, nv.GetZDO().DataRevision);
        }

        public static bool IsTar(LiquidVolume v)
        {
            return v != null && v.m_liquidType == LiquidType.Tar;
        }

        public static bool IsLiquid(LiquidVolume v)
        {
            return v != null && (v.m_liquidType == LiquidType.Tar || v.m_liquidType == LiquidType.Water);
        }

        public static PumpLiquid LiquidOf(LiquidVolume v)
        {
            return v != null && v.m_liquidType == LiquidType.Water ? PumpLiquid.Water : PumpLiquid.Tar;
        }

        internal static List<float> Depths(LiquidVolume v)
        {
            return (List<float>)FDepths.GetValue(v);
        }

        internal static List<float> Heights(LiquidVolume v)
        {
            return (List<float>)FHeights.GetValue(v);
        }

        public static ZNetView Nview(LiquidVolume v)
        {
            return FNview.GetValue(v) as ZNetView;
        }

        // World position to grid coordinates: the grid's origin sits half its
        // width (in world units) off the volume's position on x and z.
        internal static Vector2 ToGrid(LiquidVolume v, Vector3 w)
        {
            Vector3 o = v.transform.position;
            float half = v.m_width * v.m_scale * -0.5f;

            return new Vector2((w.x - (o.x + half)) / v.m_scale, (w.z - (o.z + half)) / v.m_scale);
        }

        internal static bool InGrid(LiquidVolume v, Vector2 g)
        {
            // Both edges: the grid is (width + 1)^2 vertices, the closed
            // rectangle [0, width].
            return g.x >= 0f && g.y >= 0f && g.x <= v.m_width && g.y <= v.m_width;
        }

        // Bilinear over the 2x2 vertex cell around the point.
        internal static float DepthAt(LiquidVolume v, List<float> d, float gx, float gy)
        {
            int side = v.m_width + 1;
            gx = Mathf.Clamp(gx, 0f, v.m_width);
            gy = Mathf.Clamp(gy, 0f, v.m_width);

            int x0 = Mathf.Min((int)gx, v.m_width - 1);
            int y0 = Mathf.Min((int)gy, v.m_width - 1);
            float fx = gx - x0;
            float fy = gy - y0;

            float a = Mathf.Lerp(d[y0 * side + x0], d[y0 * side + x0 + 1], fx);
            float b = Mathf.Lerp(d[(y0 + 1) * side + x0], d[(y0 + 1) * side + x0 + 1], fx);

            return Mathf.Lerp(a, b, fy);
        }

        public static bool TrySample(Vector3 p, out LiquidVolume vol, out float depth, out float surfaceY, LiquidType type = LiquidType.Tar)
        {
            vol = null;
            depth = 0f;
            surfaceY = 0f;

            foreach (LiquidVolume v in All)
            {
                if (v == null) continue;

                // Pass type = All to sample every liquid kind; the default
                // samples tar only.
                if (type != LiquidType.All && v.m_liquidType != type) continue;

                Vector2 g = ToGrid(v, p);
                if (!InGrid(v, g)) continue;

                float d;
                using (Hold(v))
                {
                    List<float> depths = Depths(v);
                    if (depths == null || depths.Count < (v.m_width + 1) * (v.m_width + 1)) continue;
                    d = DepthAt(v, depths, g.x, g.y);
                }

                if (vol == null || d > depth)
                {
                    vol = v;
                    depth = d;
                    // Read outside the lock.
                    surfaceY = v.GetSurface(p);
                }
            }

            return vol != null;
        }

        // Point sample with a tolerance ring: besides the point itself, eight
        // probes on each of two rings (half and full radius) are sampled; the
        // deepest hit wins and `at` is the spot it was found at.
        public static bool TrySampleNear(Vector3 p, float radius, out LiquidVolume vol, out float depth, out float surfaceY, out Vector3 at, LiquidType type = LiquidType.Tar)
        {
            TrySample(p, out vol, out depth, out surfaceY, type);
            at = p;
            if (radius < 0.01f) return vol != null;

            for (int r = 1; r <= 2; r++)
                for (int s = 0; s < 8; s++)
                {
                    float a = s * Mathf.PI * 0.25f;
                    float d = radius * r * 0.5f;
                    Vector3 q = p + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                    if (TrySample(q, out LiquidVolume v, out float dep, out float sy, type)
                        && (vol == null || dep > depth + 0.001f))
                    {
                        vol = v;
                        depth = dep;
                        surfaceY = sy;
                        at = q;
                    }
                }
            return vol != null;
        }

        public static float TotalVolume(LiquidVolume v)
        {
            float sum = 0f;

            using (Hold(v))
            {
                List<float> d = Depths(v);
                // A volume whose depth list doesn't exist yet counts as empty.
                if (d == null)
                {
                    ModLog.Verbose("Pit " + v.name + ": volume asked before its depth list exists, counted as 0 m3");
                    return 0f;
                }
                for (int i = 0; i < d.Count; i++) sum += d[i];
            }

            // Depth sum times the cell area in world units.
            return sum * v.m_scale * v.m_scale;
        }

        // Tags the volume's ZDO as a pump pool.
        public static void MarkPool(LiquidVolume v)
        {
            ZNetView nv = Nview(v);
            if (nv == null || !nv.IsValid()) return;
            ZDO zdo = nv.GetZDO();
            zdo.Set(ZPool, true);
            SyncRevision(v);
        }

        // True when the point lies inside the grid, at least `margin` world
        // units from every edge.
        public static bool Contains(LiquidVolume v, Vector3 p, float margin)
        {
            Vector2 g = ToGrid(v, p);
            float m = margin / v.m_scale;

            return g.x >= m && g.y >= m && g.x <= v.m_width - m && g.y <= v.m_width - m;
        }

        // True once the volume reports its heights as filled, and also when
        // the field couldn't be found.
        internal static bool HeightsReady(LiquidVolume v)
        {
            return FHaveHeights == null || (bool)FHaveHeights.GetValue(v);
        }

        internal static bool IsPumpPool(LiquidVolume v)
        {
            ZNetView nv = Nview(v);
            return nv != null && nv.IsValid() && nv.GetZDO() != null
                && ZdoKeys.Bool(nv.GetZDO(), ZPool, ZPoolOld);
        }
    }
}

using System.Collections.Generic;
using DrainTarPit.Building;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // The drain feature of a tar pit.
    //
    // Draining lowers the depths of the cells around the drain spot; RefillTick slowly fills
    // a drained natural pit back up.
    internal static class TarPitDrain
    {
        // Limits how often one sender may request a drain.
        private static readonly SenderThrottle DrainThrottle = new SenderThrottle(0.2f);

        // On the owner only: seconds since the last refill step, per pit.
        internal static readonly System.Collections.Generic.Dictionary<LiquidVolume, float> RefillTimers
            = new System.Collections.Generic.Dictionary<LiquidVolume, float>();

        // ZDO key of the time of the last refill step, in ms; the old key is still read.
        private const string VarRefillTime = "DTP_refillT";
        private const string VarRefillTimeOld = "TPD_refillT";

        // The weighted volume within the drain radius.
        public static float Available(LiquidVolume v, Vector3 c, float radius)
        {
            float sum = 0f;
            ForCells(v, c, radius, (i, depth, w) => { sum += depth * w; });
            return sum * v.m_scale * v.m_scale;
        }

        // The weight falls off outwards; the floor keeps cells at the edge of the radius in play.
        private static float Weight(float distSqOverRadiusSq)
        {
            float t = Mathf.Clamp01(1f - distSqOverRadiusSq);
            return 0.2f + 0.8f * t * t;
        }

        // Every inner cell with depth within the radius, with its weight.
        // DrainLocal enters with the lock already held.
        private static void ForCells(LiquidVolume v, Vector3 c, float radius, System.Action<int, float, float> f)
        {
            using (TarPits.Hold(v)) { ForCellsLocked(v, c, radius, f); }
        }

        private static void ForCellsLocked(LiquidVolume v, Vector3 c, float radius, System.Action<int, float, float> f)
        {
            var depths = TarPits.Depths(v);
            int verts = v.m_width + 1;
            Vector2 g = TarPits.ToGrid(v, c);
            float gridRadius = radius / v.m_scale;
            int minX = Mathf.Max(1, Mathf.FloorToInt(g.x - gridRadius));
            int maxX = Mathf.Min(v.m_width - 1, Mathf.CeilToInt(g.x + gridRadius));
            int minY = Mathf.Max(1, Mathf.FloorToInt(g.y - gridRadius));
            int maxY = Mathf.Min(v.m_width - 1, Mathf.CeilToInt(g.y + gridRadius));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = x - g.x, dy = y - g.y;
                    float distSq = (dx * dx + dy * dy) / (gridRadius * gridRadius);
                    if (distSq > 1f) continue;

                    int i = y * verts + x;
                    if (depths[i] <= 0f) continue;
                    f(i, depths[i], Weight(distSq));
                }
            }
        }

        // Asks the pit's owner to drain; only the owner acts (see DrainLocal).
        public static void RequestDrain(LiquidVolume v, Vector3 center, float radius,
            float volume, Vector3 nozzleTip, ZDOID pumpId)
        {
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid()) return;

            var pkg = new ZPackage();
            pkg.Write(center);
            pkg.Write(radius);
            pkg.Write(volume);
            pkg.Write(nozzleTip);
            pkg.Write(pumpId);
            nv.InvokeRPC("DTP_Drain", pkg);
        }

        internal static void OnDrainRequest(LiquidVolume v, long sender, ZPackage pkg)
        {
            // Every field comes straight off the wire before it is trusted
            Vector3 center = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            float volume = pkg.ReadSingle();
            Vector3 nozzleTip = pkg.ReadVector3();
            ZDOID pumpId = pkg.ReadZDOID();
            if (float.IsNaN(radius) || float.IsNaN(volume) ||
                float.IsInfinity(radius) || float.IsInfinity(volume) || volume <= 0f || radius <= 0f)
            {
                ModLog.Verbose("Pit " + v.name + ": drain request from " + sender + " refused, bad numbers (radius " + radius + ", volume " + volume + ")");
                return;
            }
            // One stroke of the nozzle, never more; a scripted client asking for 10^30 still gets
            // one stroke.
            volume = Mathf.Min(volume, ModSettings.VolumePerStroke.Value * 1.01f + 0.001f);
            radius = Mathf.Min(radius, ModSettings.DrainRadius.Value + 0.01f);

            // The center has to lie within the pit's grid.
            Vector2 gp = TarPits.ToGrid(v, center);
            if (!TarPits.InGrid(v, gp))
            {
                ModLog.Verbose("Pit " + v.name + ": drain request from " + sender + " refused, " + center.ToString("0.0") + " is outside the grid");
                return;
            }
            // The requesting peer has to be real and near; id and position both come off the
            // wire and are otherwise untrusted. A host asking for its own pit passes through.
            if (!(ZDOMan.instance != null && sender == ZDOMan.GetSessionID()))
            {
                ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                float maxDist = ModSettings.MaxChainPieces.Value * 2.5f + 15f;
                if (peer == null || (peer.m_refPos - center).sqrMagnitude > maxDist * maxDist)
                {
                    ModLog.Verbose("Pit " + v.name + ": drain request from " + sender + " refused, " + (peer == null ? "unknown peer" : "sender farther than " + maxDist.ToString("0") + " m"));
                    return;
                }
            }
            // Throttled per sender, not per pump: the pump id comes off the wire as well.
            bool allowed = DrainThrottle.Allow(sender, Time.unscaledTime);
            ModLog.Verbose("Pit " + v.name + ": drain request, " + DrainThrottle.LastReason +
                " (" + DrainThrottle.Count + " senders remembered)");
            if (!allowed) return;

            float removed = DrainLocal(v, center, radius, volume);
            if (removed <= 0f) return;

            var reply = new ZPackage();
            reply.Write(removed);
            reply.Write(nozzleTip);
            reply.Write(pumpId);
            TarPits.Nview(v).InvokeRPC(sender, "DTP_Drained", reply);
        }

        internal static void OnDrained(LiquidVolume v, long sender, ZPackage pkg)
        {
            float volume = pkg.ReadSingle();
            Vector3 nozzleTip = pkg.ReadVector3();
            ZDOID pumpId = pkg.ReadZDOID();
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(pumpId) : null;
            DrainService.Poured(go != null ? go.GetComponent<ZNetView>() : null, nozzleTip, volume, TarPits.LiquidOf(v));
        }

        private static long NowMs()
        {
            return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
        }

        // Only the owner may drain: depths changed elsewhere would simply be overwritten again.
        // Returns the removed volume, 0 if nothing was there.
        public static float DrainLocal(LiquidVolume v, Vector3 center, float radius, float volume)
        {
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return 0f;

            var depths = TarPits.Depths(v);
            float removed = 0f;
            // Available, the fraction and the depths written back all refer to one and the same
            // state of the level, all of it under one lock.
            using (TarPits.Hold(v))
            {
                float cellArea = v.m_scale * v.m_scale;
                float availableDepthSum = 0f;
                ForCells(v, center, radius, (i, depth, w) => { availableDepthSum += depth * w; });
                if (availableDepthSum <= 0f) return 0f;

                // The first drain records the pit's full volume as the refill baseline.
                ZDO zdo = nv.GetZDO();
                if (zdo != null)
                {
                    if (ZdoKeys.Float(zdo, "DTP_baseline", "TPD_baseline") <= 0f)
                    {
                        zdo.Set("DTP_baseline", TarPits.TotalVolume(v));
                    }
                    else if (zdo.GetFloat("DTP_baseline", 0f) <= 0f)
                    {
                        // Older name of the same value lives in the legacy slot; carry it over
                        // once so a pool mid drain keeps its tank.
                        zdo.Set("DTP_baseline", ZdoKeys.Float(zdo, "DTP_baseline", "TPD_baseline"));
                    }
                    zdo.Set(VarRefillTime, NowMs());
                    TarPits.SyncRevision(v);
                }
                float want = volume / cellArea;
                float have = Mathf.Min(availableDepthSum, want);
                float fraction = have / availableDepthSum;

                ForCells(v, center, radius, (i, depth, w) =>
                {
                    float take = depth * w * fraction;
                    depths[i] = depth - take;
                    removed += take;
                });

                TarPits.FDirty.SetValue(v, true);
                TarPits.FNeedsSaving.SetValue(v, true); // so the level is saved with the pit
                removed *= cellArea;
            }

            if (removed > 0f)
            {
                TarPitFlow.BoostFlow(v); // the adjoining cells follow faster
                TarPitSettle.WakeItems(center, radius); // floaters sitting ON the level glide with it
            }
            ModLog.Verbose("Pit " + v.name + ": drained " + removed.ToString("0.00") + " m3");
            return removed;
        }

        // A drained natural pit fills back up to its baseline over RefillMinutes; pump pools
        // do not.
        internal static void RefillTick(LiquidVolume v, float dt)
        {
            float recoverMinutes = ModSettings.RefillMinutes.Value;
            if (recoverMinutes <= 0f) return;

            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            float acc;
            RefillTimers.TryGetValue(v, out acc);
            acc += dt;
            if (acc < 2f)
            {
                RefillTimers[v] = acc;
                return;
            }
            RefillTimers[v] = 0f;

            ZDO zdo = nv.GetZDO();
            if (ZdoKeys.Bool(zdo, "DTP_pool", "TPD_pool")) return;
            float baseline = ZdoKeys.Float(zdo, "DTP_baseline", "TPD_baseline");
            if (baseline <= 0f) return;

            var depths = TarPits.Depths(v);
            // The volume compare, the timer advance and the refill are one step under one lock.
            using (TarPits.Hold(v))
            {
                float cellArea = v.m_scale * v.m_scale;
                float current = 0f;
                for (int i = 0; i < depths.Count; i++) if (depths[i] > 0f) current += depths[i];
                float vacuum = baseline - current * cellArea;
                if (vacuum < 0.01f) return; // full enough, the timer simply runs on
                long now = NowMs();
                long last = ZdoKeys.Long(zdo, VarRefillTime, VarRefillTimeOld);
                zdo.Set(VarRefillTime, now); // every step, so the elapsed time is measured from here
                TarPits.SyncRevision(v);
                if (last <= 0L || now <= last) return; // first refresh, only fetch the value

                // Linear in time, never more than the missing volume.
                float add = Mathf.Min(vacuum, baseline / (recoverMinutes * 60f) * ((now - last) / 1000f));
                if (add <= 0f) return;

                if (current > 0f)
                {
                    float factor = 1f + add / cellArea / current; // scaled so the total grows by exactly add
                    for (int i = 0; i < depths.Count; i++) if (depths[i] > 0f) depths[i] *= factor;
                }
                else
                {
                    // Everything dry: the lowest inner cell takes the added volume.
                    var h = TarPits.Heights(v);
                    int verts = v.m_width + 1;
                    int best = -1;
                    float bestH = float.MaxValue;
                    for (int y = 1; y < v.m_width; y++)
                        for (int x = 1; x < v.m_width; x++)
                        {
                            if (h[y * verts + x] < bestH) { bestH = h[y * verts + x]; best = y * verts + x; }
                        }
                    if (best >= 0) depths[best] += add / cellArea;
                }

                TarPits.FDirty.SetValue(v, true);
                TarPits.FNeedsSaving.SetValue(v, true);
            }
        }
    }
}

/*
 * Removes tar from a pit's per-cell depth list around a point, so that cells near the center lose
 * more than cells at the edge, and later grows the depths back. A requester calls RequestDrain,
 * which broadcasts the request. OnDrainRequest then validates and caps the numbers, checks the
 * sender's distance and throttle, and calls DrainLocal. Only the owning machine removes anything,
 * and it replies to the sender alone. OnDrained hands the returned amount to DrainService.Poured.
 * DrainLocal stores a baseline volume and a timestamp in the pit's ZDO, and RefillTick, called
 * every frame, uses them to refill toward that baseline.
 */
using System;
using System.Collections.Generic;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    /// <summary>
    ///  Drains tar from a pit's depth grid around a point, with a weight that falls
    ///  off with distance. The pit's owner does the removal: any player can request
    ///  a drain by RPC, and the amount is capped here no matter what arrives.
    ///  Drained pits refill over time up to the volume they had when first drained.
    /// </summary>
    internal static class TarPitDrain
    {
        // The old key is read as a fallback so existing worlds keep their state.
        private const string VarRefillTime    = "DTP_refillT";
        private const string VarRefillTimeOld = "TPD_refillT";

        /// <summary> Weighted tar volume within the radius around c. </summary>
        public static float Available(LiquidVolume v, Vector3 c, float radius)
        {
            // Each cell's depth is multiplied by its distance weight, and the sum is scaled by the
            // cell area (m_scale squared) to turn depth units into volume. For example, three
            // cells of depth 0.5 at weight 1 with m_scale 2 give 1.5 * 4 = 6.
            if (RuleLog.IsOn())
            {
                ModLog.Every("TarPitDrain.Available", 2.0, $"TarPitDrain.Available(v={v}, c={c}, radius={radius})");
            }
            float sum = 0f;
            ForCells(v, c, radius, delegate(int i, float depth, float w)
            {
                sum += depth * w;
            });
            float retVal = sum * v.m_scale * v.m_scale;
            if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.Available:24", 2.0, $"TarPitDrain.Available: returns {retVal} (line 24)"); }
            return retVal;
        }

        private static float Weight(float distSqOverRadiusSq)
        {
            // The argument is squared distance over squared radius, in 0..1. The weight goes from
            // 1 at the center to 0.2 at the rim, so edge cells still give up a fifth as much.
            // Example: at half the radius the ratio is 0.25, falloff is 0.75, and the weight is
            // 0.2 + 0.8 * 0.5625 = 0.65.
            if (RuleLog.IsOn())
            {
                ModLog.Every("TarPitDrain.Weight", 2.0, $"TarPitDrain.Weight(distSqOverRadiusSq={distSqOverRadiusSq})");
            }
            float falloff = Mathf.Clamp01(1f - distSqOverRadiusSq);
            float retVal = 0.2f + 0.8f * falloff * falloff;
            if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.Weight:33", 2.0, $"TarPitDrain.Weight: returns {retVal} (line 33)"); }
            return retVal;
        }

        private static void ForCells(LiquidVolume v, Vector3 c, float radius, Action<int, float, float> f)
        {
            // Every visit happens inside TarPits.Hold for the pit, so callers never touch the
            // depth list unlocked through this path.
            if (RuleLog.IsOn())
            {
                ModLog.Every("TarPitDrain.ForCells", 2.0, $"TarPitDrain.ForCells(v={v}, c={c}, radius={radius}, f={f})");
            }
            using (TarPits.Hold(v))
            {
                ForCellsLocked(v, c, radius, f);
            }
        }

        private static void ForCellsLocked(LiquidVolume v, Vector3 c, float radius, Action<int, float, float> f)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("TarPitDrain.ForCellsLocked", 2.0, $"TarPitDrain.ForCellsLocked(v={v}, c={c}, radius={radius}, f={f})");
            }
            // The grid has a stride of m_width + 1. The loop bounds are clamped to 1..m_width-1,
            // so the outer ring of entries is never visited. The radius is turned into cells by
            // dividing by m_scale. Example: grid point (10.4, 7), radius 3 and scale 1 give x
            // 7..14 and z 4..10.
            List<float> depth = TarPits.Depths(v);
            int stride = v.m_width + 1;
            Vector2 g = TarPits.ToGrid(v, c);
            float cellRadius = radius / v.m_scale;
            int minX = Mathf.Max(1, Mathf.FloorToInt(g.x - cellRadius));
            int maxX = Mathf.Min(v.m_width - 1, Mathf.CeilToInt(g.x + cellRadius));
            int minZ = Mathf.Max(1, Mathf.FloorToInt(g.y - cellRadius));
            int maxZ = Mathf.Min(v.m_width - 1, Mathf.CeilToInt(g.y + cellRadius));
            for (int gz = minZ; gz <= maxZ; gz++)
            {
                for (int gx = minX; gx <= maxX; gx++)
                {
                    float dx = gx - g.x;
                    float dz = gz - g.y;
                    // The distance is normalised to the radius, so a value of 1 lies exactly on
                    // the circle. Anything beyond that is skipped.
                    float distSq = (dx * dx + dz * dz) / (cellRadius * cellRadius);
                    if (!(distSq > 1f))
                    {
                        int index = gz * stride + gx;
                        // Only cells with positive depth are reported, so dry cells count neither
                        // toward the available amount nor toward the removal.
                        if (depth[index] > 0f)
                        {
                            f(index, depth[index], Weight(distSq));
                        }
                    }
                }
            }
        }

        /// <summary> Sent to everyone: any player can drain from a pit. `pumpId` is
        /// returned with the reply so the requester can find its pump. </summary>
        public static void RequestDrain(LiquidVolume v, Vector3 center, float radius, float volume, Vector3 nozzleTip, ZDOID pumpId)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("TarPitDrain.RequestDrain", 2.0, $"TarPitDrain.RequestDrain(v={v}, center={center}, radius={radius}, volume={volume}, nozzleTip={nozzleTip}, pumpId={pumpId})");
            }
            // With no valid network view, nothing is sent and the call just returns.
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid())
            {
                if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RequestDrain:68", 2.0, $"TarPitDrain.RequestDrain: returns (line 68) - inputs (v={v}, center={center}, radius={radius}, volume={volume}, nozzleTip={nozzleTip}, pumpId={pumpId})"); }
                return;
            }
            // The write order here (center, radius, volume, nozzle tip, pump) must match the read
            // order in OnDrainRequest.
            ZPackage pkg = new ZPackage();
            pkg.Write(center);
            pkg.Write(radius);
            pkg.Write(volume);
            pkg.Write(nozzleTip);
            pkg.Write(pumpId);
            nv.InvokeRPC("DTP_Drain", new object[] { pkg });
        }

        /// <summary>
        /// Runs on every peer that receives the broadcast. DrainLocal returns 0 on any machine that
        /// does not own the pit, so only the owner ever removes tar and replies.
        /// </summary>
        internal static void OnDrainRequest(LiquidVolume v, long sender, ZPackage pkg)
        {
            Vector3 center = pkg.ReadVector3();
            float radius   = pkg.ReadSingle();
            float volume   = pkg.ReadSingle();
            Vector3 tip    = pkg.ReadVector3();
            ZDOID  pump    = pkg.ReadZDOID();
            // Non-finite or non-positive numbers are refused before the caps below, so the caps
            // always work on real values.
            if (float.IsNaN(radius) || float.IsNaN(volume) || float.IsInfinity(radius) || float.IsInfinity(volume) || volume <= 0f || radius <= 0f)
            {
                ModLog.Verbose("Pit " + v.name + ": drain request from " + sender + " refused, bad numbers (radius " + radius + ", volume " + volume + ")");
                return;
            }
            // The caps allow 1% plus 0.001 over the configured stroke volume, so an honest full
            // stroke is not trimmed by float rounding. Example: with VolumePerStroke at 2, the cap
            // is 2.021. The radius gets 0.01 of slack over DrainRadius.
            volume = Mathf.Min(volume, ModSettings.VolumePerStroke.Value * 1.01f + 0.001f);
            radius = Mathf.Min(radius, ModSettings.DrainRadius.Value + 0.01f);
            // The center must land inside the pit's grid, otherwise there are no cells to drain.
            if (!TarPits.InGrid(v, TarPits.ToGrid(v, center)))
            {
                ModLog.Verbose("Pit " + v.name + ": drain request from " + sender + " refused, " + center.ToString("0.0") + " is outside the grid");
                return;
            }
            // A request from another machine is only served when the sender is known
            // and near the drain center; an unknown peer is refused.
            if ((ZDOMan.instance == null || sender != ZDOMan.GetSessionID()) && (ZNet.instance == null || ZNet.instance.GetPeer(sender) == null || (ZNet.instance.GetPeer(sender).m_refPos - center).sqrMagnitude > (ModSettings.MaxChainPieces.Value * 2.5f + 15f) * (ModSettings.MaxChainPieces.Value * 2.5f + 15f)))
            {
                // The allowed distance is MaxChainPieces * 2.5 + 15 m, compared squared. For
                // example, 4 pieces give 25 m, checked against 625. A request whose sender equals
                // this session's own id skips both the peer and the distance check.
                ModLog.Verbose("Pit " + v.name + ": drain request from " + sender + " refused, " + (ZNet.instance != null && ZNet.instance.GetPeer(sender) != null ? "sender farther than " + (ModSettings.MaxChainPieces.Value * 2.5f + 15f).ToString("0") + " m" : "unknown peer"));
                return;
            }
            // Per sender, after every check that is meant to shed load.
            bool allowed = DrainThrottle.Allow(sender, Time.unscaledTime);
            // LastReason and Count are read right after Allow, so the log line describes this
            // request.
            ModLog.Verbose("Pit " + v.name + ": drain request, " + DrainThrottle.LastReason + " (" + DrainThrottle.Count + " senders remembered)");
            if (!allowed)
            {
                return;
            }
            // The throttle has already counted this request on every peer that got this far, even
            // on machines where DrainLocal then does nothing.
            float removed = DrainLocal(v, center, radius, volume);
            if (RuleLog.IsOn() && removed <= 0f)
            {
                ModLog.Every("TarPitDrain.OnDrainRequest:100", 2.0, $"TarPitDrain.OnDrainRequest: returns (line 100) - inputs (v={v}, sender={sender}, pkg={pkg})");
            }
            // When nothing was taken, no reply is sent, so the requester hears nothing at all.
            if (removed <= 0f)
            {
                return;
            }
            // Reply with what was actually taken, the nozzle tip and the pump.
            ZPackage reply = new ZPackage();
            reply.Write(removed);
            reply.Write(tip);
            reply.Write(pump);
            TarPits.Nview(v).InvokeRPC(sender, "DTP_Drained", new object[] { reply });
        }

        /// <summary>
        /// Runs on the requester when the owner's reply arrives.
        /// </summary>
        internal static void OnDrained(LiquidVolume v, long sender, ZPackage pkg)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("TarPitDrain.OnDrained", 2.0, $"TarPitDrain.OnDrained(v={v}, sender={sender}, pkg={pkg})");
            }
            float removed = pkg.ReadSingle();
            Vector3 tip   = pkg.ReadVector3();
            ZDOID pump    = pkg.ReadZDOID();
            if (float.IsNaN(removed) || float.IsInfinity(removed) || removed <= 0f)
            {
                ModLog.Verbose("Pit " + v.name + ": drain reply from " + sender + " ignored, bad amount (" + removed + ")");
                return;
            }
            // The owner never takes more than one stroke's volume per request.
            removed = Mathf.Min(removed, ModSettings.VolumePerStroke.Value * 1.01f + 0.001f);
            // The pump is looked up by its id in the scene.
            GameObject pumpObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(pump) : null;
            // If the pump cannot be found in the scene, Poured receives a null view; the amount
            // and the pit's liquid are passed either way.
            DrainService.Poured(pumpObject != null ? pumpObject.GetComponent<ZNetView>() : null, tip, removed, TarPits.LiquidOf(v));
        }

        /// <summary>
        /// Network time in milliseconds, or 0 when there is no ZNet. RefillTick treats a stored 0
        /// as having no valid earlier time.
        /// </summary>
        private static long NowMs()
        {
            if (ZNet.instance == null)
            {
                return 0L;
            }
            return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }

        /// <summary> Local removal (the single player path, and the owner's half of a
        /// multiplayer request). Returns volume actually removed. </summary>
        public static float DrainLocal(LiquidVolume v, Vector3 center, float radius, float volume)
        {
            // Non-owners return 0 without reading or changing any depth.
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.DrainLocal:121", 2.0, $"TarPitDrain.DrainLocal: returns 0f (line 121) - inputs (v={v}, center={center}, radius={radius}, volume={volume})"); }
                return 0f;
            }
            List<float> depth = TarPits.Depths(v);
            float removed = 0f;
            using (TarPits.Hold(v))
            {
                float cellArea = v.m_scale * v.m_scale;
                float availableDepthSum = 0f;
                // The first pass only sums weighted depth. The second pass removes the same
                // fraction of each cell's weighted depth.
                ForCells(v, center, radius, delegate(int i, float d, float w)
                {
                    availableDepthSum += d * w;
                });
                // A pit with no tar in range returns 0 before any baseline or timestamp is
                // written.
                if (availableDepthSum <= 0f)
                {
                    if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.DrainLocal:129", 2.0, $"TarPitDrain.DrainLocal: returns 0f (line 129) - inputs (v={v}, center={center}, radius={radius}, volume={volume})"); }
                    return 0f;
                }
                // Baseline: the pit's total volume when it is first drained is what
                // a refill restores it to.
                ZDO zdo = nv.GetZDO();
                if (zdo != null)
                {
                    // The baseline is set only when neither key holds a positive value.
                    // TotalVolume is taken here, before anything is removed.
                    if (ZdoKeys.Float(zdo, "DTP_baseline", "TPD_baseline") <= 0f)
                    {
                        zdo.Set("DTP_baseline", TarPits.TotalVolume(v));
                    }
                    else if (zdo.GetFloat("DTP_baseline", 0f) <= 0f)
                    {
                        // The value is only under the old key: copy it to the new one.
                        zdo.Set("DTP_baseline", ZdoKeys.Float(zdo, "DTP_baseline", "TPD_baseline"));
                    }
                    // Resetting the refill stamp on every drain makes the next refill pass count
                    // time from this drain only.
                    zdo.Set(VarRefillTime, NowMs());
                    TarPits.SyncRevision(v);
                }
                // The volume is converted to depth units by dividing by the cell area and capped
                // at what is there, so the fraction is at most 1. Since weights are also at most
                // 1, no cell can go negative. Example: with cellArea 4 and volume 2, the amount is
                // 0.5; against a sum of 2, each cell loses 25% of depth times weight.
                float amount = Mathf.Min(availableDepthSum, volume / cellArea);
                float fraction = amount / availableDepthSum;
                ForCells(v, center, radius, delegate(int i, float d, float w)
                {
                    float taken = d * w * fraction;
                    depth[i] = d - taken;
                    removed += taken;
                });
                TarPits.FDirty.SetValue(v, true);
                TarPits.FNeedsSaving.SetValue(v, true);
                // The removed total was summed in depth units and is multiplied back to volume. In
                // the example above, 0.5 * 4 gives 2.
                removed *= cellArea;
            }
            // The flow boost and the item wake-up run only when tar actually came out.
            if (removed > 0f)
            {
                TarPitFlow.BoostFlow(v);
                TarPitSettle.WakeItems(center, radius);
            }
            ModLog.Verbose("Pit " + v.name + ": drained " + removed.ToString("0.00") + " m3");
            return removed;
        }

        /// <summary> Owner-only refill, so it runs only where the pit's ZDO lives. </summary>
        internal static void RefillTick(LiquidVolume v, float dt)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("TarPitDrain.RefillTick", 2.0, $"TarPitDrain.RefillTick(v={v}, dt={dt})");
            }
            float minutes = ModSettings.RefillMinutes.Value;
            // A RefillMinutes value of zero or less turns refilling off.
            if (minutes <= 0f)
            {
                if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RefillTick:161", 2.0, $"TarPitDrain.RefillTick: returns (line 161) - inputs (v={v}, dt={dt})"); }
                return;
            }
            ZNetView nv = TarPits.Nview(v);
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RefillTick:163", 2.0, $"TarPitDrain.RefillTick: returns (line 163) - inputs (v={v}, dt={dt})"); }
                return;
            }
            // A pit with no timer entry starts at 0. The accumulated time is stored back only
            // while below 2 s; reaching it resets the timer and runs a pass.
            RefillTimers.TryGetValue(v, out var timer);
            timer += dt;
            if (timer < 2f)
            {
                RefillTimers[v] = timer;
                if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RefillTick:166", 2.0, $"TarPitDrain.RefillTick: returns (line 166) - inputs (v={v}, dt={dt})"); }
                return;
            }
            RefillTimers[v] = 0f;
            ZDO zdo = nv.GetZDO();
            // Pits flagged as a pool under either key never refill.
            if (ZdoKeys.Bool(zdo, "DTP_pool", "TPD_pool"))
            {
                if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RefillTick:170", 2.0, $"TarPitDrain.RefillTick: returns (line 170) - inputs (v={v}, dt={dt})"); }
                return;
            }
            float baseline = ZdoKeys.Float(zdo, "DTP_baseline", "TPD_baseline");
            if (baseline <= 0f)
            {
                // Never drained: nothing is known about how much is missing.
                if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RefillTick:172", 2.0, $"TarPitDrain.RefillTick: returns (line 172) - inputs (v={v}, dt={dt})"); }
                return;
            }
            List<float> depth = TarPits.Depths(v);
            using (TarPits.Hold(v))
            {
                float cellArea = v.m_scale * v.m_scale;
                float current = 0f;
                // The current amount is the sum of positive depths in depth units. Multiplied by
                // the cell area, it becomes comparable with the baseline volume.
                for (int i = 0; i < depth.Count; i++)
                {
                    if (depth[i] > 0f)
                    {
                        current += depth[i];
                    }
                }
                float missing = baseline - current * cellArea;
                // Less than 0.01 m3 missing counts as full.
                if (missing < 0.01f)
                {
                    if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RefillTick:181", 2.0, $"TarPitDrain.RefillTick: returns (line 181) - inputs (v={v}, dt={dt})"); }
                    return;
                }
                // The stamp is written on every pass that gets this far, even when nothing is
                // added, so the next interval starts now.
                long now = NowMs();
                long last = ZdoKeys.Long(zdo, VarRefillTime, VarRefillTimeOld);
                zdo.Set(VarRefillTime, now);
                TarPits.SyncRevision(v);
                // A missing or zero earlier stamp, or a clock that has not moved forward, skips
                // this pass. The stamp just written gives the next pass a valid start.
                if (last <= 0L || now <= last)
                {
                    if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RefillTick:185", 2.0, $"TarPitDrain.RefillTick: returns (line 185) - inputs (v={v}, dt={dt})"); }
                    return;
                }
                // The rate is the baseline spread over RefillMinutes, so an empty pit would refill
                // in that many minutes. Example: a baseline of 120 m3 over 10 minutes gives 0.2
                // m3/s, so 2.5 s elapsed adds 0.5 m3, never more than what is missing.
                float add = Mathf.Min(missing, baseline / (minutes * 60f) * ((now - last) / 1000f));
                if (add <= 0f)
                {
                    if (RuleLog.IsOn()) { ModLog.Every("TarPitDrain.RefillTick:187", 2.0, $"TarPitDrain.RefillTick: returns (line 187) - inputs (v={v}, dt={dt})"); }
                    return;
                }
                if (current > 0f)
                {
                    // Spread it in proportion to what is there now: it fills in place
                    // and keeps its shape, instead of spawning at the lowest corner.
                    float scale = 1f + add / cellArea / current;
                    for (int j = 0; j < depth.Count; j++)
                    {
                        if (depth[j] > 0f)
                        {
                            depth[j] *= scale;
                        }
                    }
                }
                else
                {
                    // Fully drained: put it in the lowest cell, as one puddle.
                    List<float> height = TarPits.Heights(v);
                    int stride = v.m_width + 1;
                    int best = -1;
                    float lowest = float.MaxValue;
                    // Scans the same inner range as ForCells for the lowest height. On ties, the
                    // first cell found is kept.
                    for (int gz = 1; gz < v.m_width; gz++)
                    {
                        for (int gx = 1; gx < v.m_width; gx++)
                        {
                            if (height[gz * stride + gx] < lowest)
                            {
                                lowest = height[gz * stride + gx];
                                best = gz * stride + gx;
                            }
                        }
                    }
                    // A best of -1 can only remain when the grid has no inner cells.
                    if (best >= 0)
                    {
                        depth[best] += add / cellArea;
                    }
                }
                TarPits.FDirty.SetValue(v, true);
                TarPits.FNeedsSaving.SetValue(v, true);
            }
        }

        /// <summary>
        /// One throttle is shared by all pits and is keyed by sender.
        /// </summary>
        private static readonly SenderThrottle DrainThrottle = new SenderThrottle(0.2f);
        /// <summary>
        /// Per-pit accumulated seconds for RefillTick. The OnDestroy patch removes a pit's entry.
        /// </summary>
        internal static readonly Dictionary<LiquidVolume, float> RefillTimers = new Dictionary<LiquidVolume, float>();
    }
}

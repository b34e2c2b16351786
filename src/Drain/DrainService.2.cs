using System;
using System.Text;
using DrainTarPit.Building;
using DrainTarPit.Effects;
using FensaroCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    internal static class DrainService
    {
        private sealed class Check
        {
            public ChainResult Intake;          // set from the trace even when the rest refuses, so the popup can show what is wrong
            public ChainResult Outlet;
            public LiquidVolume Pit;            // the pit drawn from; null for open water
            public float Depth;
            public float Surface;
            public Vector3 Tip;
            public Vector3 Nozzle;
            public Vector3 Center;              // the tip projected onto the pit surface (tar draws from here)
            public DtpPiece Strainer;
            public PumpLiquid Liquid;
            public bool NeedsLock;              // settle mode: claim the strainer for the liquid met here
            public string Problem;              // null -> ready
        }

        /// Where both the popup and the stroke find out what the assembly can draw. The check
        /// differs by medium: tar is a pit volume, water is either a pit volume or a body of
        /// water the pump's strainer is in.
        private static Check Evaluate(DtpPiece pump)
        {
            var c = new Check();
            c.Intake = HoseNetwork.Trace(pump, "intake", DtpKind.Strainer);
            c.Outlet = HoseNetwork.Trace(pump, "outlet", DtpKind.Nozzle);
            if (!c.Intake.Ok) { c.Problem = c.Intake.Reason; return c; }
            if (!c.Outlet.Ok) { c.Problem = c.Outlet.Reason; return c; }
            c.Strainer = c.Intake.Terminal;
            c.Tip = c.Strainer.StrainerTip;
            c.Nozzle = c.Outlet.Terminal.NozzleTip;
            c.Liquid = c.Strainer.Liquid;
            if (c.Liquid == PumpLiquid.None)
            {
                // settle mode: what did we meet
                c.Liquid = Liquids.Detect(c.Tip);
                c.NeedsLock = c.Liquid != PumpLiquid.None;
            }
            if (c.Liquid == PumpLiquid.None) { c.Problem = Loc.T("dtp_err_not_in_liquid"); return c; }

            // one rule for both media: the strainer has to be in the liquid it draws, the
            // nozzle clear of it
            if (c.Liquid != PumpLiquid.Water)
                return CheckTar(c);
            return CheckWater(c);
        }

        private static Check CheckTar(Check c)
        {
            if (!TarPits.TrySampleNear(c.Tip, ModSettings.StrainerSearchRadius.Value, out c.Pit, out c.Depth, out c.Surface, out var center, LiquidType.Tar)
                || c.Depth < ModSettings.MinTarDepth.Value)
            { c.Problem = Loc.T("dtp_err_not_in_tar"); return c; }
            if (c.Tip.y > c.Surface + ModSettings.StrainerReach.Value)
            { c.Problem = Loc.T("dtp_err_above_tar"); return c; }
            c.Center = new Vector3(center.x, c.Tip.y, center.z);

            if (TarPits.TrySample(c.Nozzle, out _, out var d, out var s, LiquidType.Tar) && d >= ModSettings.MinTarDepth.Value && c.Nozzle.y <= s + 0.05f)
            { c.Problem = Loc.T("dtp_err_nozzle_in_tar"); return c; }
            return c;
        }

        private static Check CheckWater(Check c)
        {
            if (!ModSettings.AllowWater.Value) { c.Problem = Loc.T("dtp_err_water_off"); return c; }
            // a pit the strainer is in wins, and the nozzle check has to look at the same body
            if (TarPits.TrySampleNear(c.Tip, ModSettings.StrainerSearchRadius.Value, out c.Pit, out c.Depth, out c.Surface, out var center, LiquidType.Water)
                && c.Depth >= ModSettings.MinTarDepth.Value && c.Tip.y <= c.Surface + ModSettings.StrainerReach.Value)
            {
                c.Center = new Vector3(center.x, c.Tip.y, center.z);
                if (TarPits.TrySample(c.Nozzle, out _, out var nd, out var ns, LiquidType.Water) && nd >= ModSettings.MinTarDepth.Value && c.Nozzle.y <= ns + 0.05f)
                { c.Problem = Loc.T("dtp_err_nozzle_in_water"); return c; }
                if (Liquids.WaterDepthAt(c.Nozzle, out _, out var ws) && c.Nozzle.y <= ws + 0.05f)
                { c.Problem = Loc.T("dtp_err_nozzle_in_water"); return c; }
                return c;
            }
            c.Pit = null;
            if (!Liquids.WaterDepthAt(c.Tip, out var depth, out var surface))
            { c.Problem = Loc.T("dtp_err_not_in_water"); return c; }
            if (c.Tip.y > surface + ModSettings.StrainerReach.Value)
            { c.Problem = Loc.T("dtp_err_above_water"); return c; }
            c.Depth = depth; c.Surface = surface; c.Center = c.Tip;
            if (Liquids.WaterDepthAt(c.Nozzle, out _, out var nws) && c.Nozzle.y <= nws + 0.05f)
            { c.Problem = Loc.T("dtp_err_nozzle_in_water"); return c; }
            return c;
        }

        public static string Describe(DtpPiece pump)
        {
            var c = Evaluate(pump);
            var sb = new StringBuilder();
            sb.Append(c.Intake.Ok
                ? "<color=#9be28b>" + Loc.T("dtp_intake_ok") + "</color>"
                : "<color=#e8a05a>" + Loc.T("dtp_intake_bad", c.Intake.Reason) + "</color>");
            sb.Append('\n');
            sb.Append(c.Outlet.Ok
                ? "<color=#9be28b>" + Loc.T("dtp_outlet_ok") + "</color>"
                : "<color=#e8a05a>" + Loc.T("dtp_outlet_bad", c.Outlet.Reason) + "</color>");
            if (c.Intake.Ok && c.Outlet.Ok)
            {
                sb.Append('\n');
                sb.Append(c.Problem == null
                    ? "<color=#9be28b>" + Loc.T("dtp_ready_liquid", Liquids.Name(c.Liquid)) + "</color>"
                    : "<color=#e8a05a>" + c.Problem + "</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The shared drain logic. A pit drain is requested from the pit; open water is
        /// poured straight away. Both start the same slug up the hose.
        /// </summary>
        public static StrokeResult Stroke(DtpPiece pump, ZNetView pumpView)
        {
            var r = new StrokeResult();
            if (!ModSettings.DrainOn)
            {
                r.Message = Loc.T(ModSettings.On ? "dtp_drain_off" : "dtp_mod_off");
                ModLog.Verbose("Stroke refused: " + (ModSettings.On ? "[Drain] Enable is off" : "[General] EnableAll is off"));
                return r;
            }
            var c = Evaluate(pump);
            if (c.Problem != null) { r.Message = c.Problem; return r; }  // reaching this point means the assembly can run even if nothing will leave it
            r.Valid = true;
            r.NozzleTip = c.Nozzle;
            r.Liquid = c.Liquid;

            if (c.NeedsLock && c.Strainer != null)
                c.Strainer.LockLiquid(c.Liquid);
            MarkLiquid(pumpView, c.Liquid);

            if (c.Liquid == PumpLiquid.Water && c.Pit == null)
                return StrokeWater(pump, pumpView, c, r);

            // a pit: one slug takes what is available around the centre
            var radius = ModSettings.DrainRadius.Value;
            var avail = TarPitDrain.Available(c.Pit, c.Center, radius);

            if (avail < 0.01f)
            {
                r.Dry = true;
                r.Message = Loc.T("dtp_err_air");
                return r;
            }

            r.Volume = Mathf.Min(ModSettings.VolumePerStroke.Value, avail);

            // the pump is told which liquid goes up the hose, then the drain is requested
            var pumpUid = pumpView != null && pumpView.IsValid() ? pumpView.GetZDO().m_uid : ZDOID.None;
            TarFlow.Stroke(pump, true, c.Liquid);
            r.SlugStarted = true;
            TarPitDrain.RequestDrain(c.Pit, c.Center, radius, r.Volume, c.Nozzle, pumpUid);
            return r;
        }

        private static StrokeResult StrokeWater(DtpPiece pump, ZNetView pumpView, Check c, StrokeResult r)
        {
            // a body of water does not run out under the spout, so the slug is never dry
            r.Volume = ModSettings.VolumePerStroke.Value;
            TarFlow.Stroke(pump, true, PumpLiquid.Water);
            r.SlugStarted = true;
            Poured(pumpView, c.Nozzle, r.Volume, PumpLiquid.Water);
            return r;
        }

        /// <summary>Records the medium on the pump, owner only, so any peer paints the right liquid.</summary>
        private static void MarkLiquid(ZNetView pumpView, PumpLiquid liquid)
        {
            if (pumpView == null || !pumpView.IsValid() || !pumpView.IsOwner()) return;
            var z = pumpView.GetZDO();
            if (z != null && z.GetInt("DTP_pumpLiquid", 0) != (int)liquid) z.Set("DTP_pumpLiquid", (int)liquid);
        }

        /// <summary>
        /// Shows the drained liquid arriving at the spout. If WaterAndTarPools is installed
        /// the liquid is also deposited where it lands; otherwise it pours out visually only.
        /// The owner records the pour on the pump for the other peers.
        /// </summary>
        public static void Poured(ZNetView pumpView, Vector3 nozzleTip, float volume, PumpLiquid liquid = PumpLiquid.Tar)
        {
            if (volume <= 0f) return;
            // straight down, unless the outlet's nozzle gives its own direction
            var dir = Vector3.down;
            var pump = pumpView != null && pumpView.IsValid() ? pumpView.GetComponent<DtpPiece>() : null;
            if (pump != null)
            {
                var outlet = HoseNetwork.Trace(pump, "outlet", DtpKind.Nozzle);
                if (outlet.Ok && outlet.Terminal != null) dir = outlet.Terminal.NozzleDir;
            }
            var splashAt = nozzleTip + dir * 0.2f;
            Action deposit = null;
            if (PoolHooks.Deposit != null && (liquid == PumpLiquid.Tar || liquid == PumpLiquid.Water))
                deposit = () => PoolHooks.Deposit(splashAt, dir, volume, liquid);
            else
                ModLog.Verbose("Pour: " + volume.ToString("0.00") + " m3 of " + liquid + " pours out visually only (" +
                               (PoolHooks.Deposit == null ? "WaterAndTarPools not installed" : "nothing to deposit") + ")");
            PumpFx.PourWhenArrives(pump, splashAt, dir, volume, deposit, liquid);
            if (pumpView == null || !pumpView.IsValid() || !pumpView.IsOwner()) return;
            var z = pumpView.GetZDO();
            z.Set("DTP_pumpLiquid", (int)liquid);
            z.Set("DTP_nozzle", splashAt);
            z.Set("DTP_nozzleDir", dir);
            z.Set("DTP_splashVol", volume);
            z.Set("DTP_splashSeq", z.GetInt("DTP_splashSeq", 0) + 1);
        }
    }
}

/*
 * Decides whether a pump can run and carries out one handle stroke, with a single evaluation
 * serving both the tooltip text and the stroke. Evaluate traces the intake and outlet hoses and
 * settles which liquid the strainer is in, taking the detected one when the strainer is not yet
 * locked. It then hands the Check to CheckTar or CheckWater, which fill in depth, surface, the
 * column centre and a Problem string. Describe turns that Check into coloured lines. Stroke acts
 * on it: it locks the strainer, records the liquid on the pump's ZDO, and either pours free water
 * at once or requests a pit drain. Poured plays the pour and, on the owner, writes the splash
 * fields.
 */
using System;
using System.Text;
using UnityEngine;
using KydlCore.Common;
using DrainTarPit.Building;
using DrainTarPit.Core;
using DrainTarPit.Effects;

namespace DrainTarPit.Drain
{
	/// <summary>
	/// Every question the player asks of a pump ("can I?", "why not?",
	/// "did it work?") is answered here, through one code path, so the verdict
	/// the tooltip shows is the same verdict the handle acts on.
	/// </summary>
	internal static class DrainService
	{
		/// <summary>
		/// Scratch result of one evaluation: each step fills it in order and stops early by setting
		/// Problem, so fields after a failed step keep their defaults.
		/// </summary>
		private sealed class Check
		{
			public ChainResult Intake;      // strainer -> pump
			public ChainResult Outlet;      // pump -> nozzle
			/// <summary>
			/// TrySampleNear sets this for both liquids. CheckWater clears it when it falls back to
			/// plain water depth, and Stroke reads null as the signal to pour instead of draining.
			/// </summary>
			public LiquidVolume Pit;        // the column at the strainer (null for water)
			public float Depth;
			/// <summary>
			/// A world height compared against Tip.y and Nozzle.y. Depth is held against
			/// MinTarDepth for tar and for water pits alike.
			/// </summary>
			public float Surface;
			public Vector3 Tip;             // where the strainer is actually dipping
			public Vector3 Nozzle;          // where the hose end is actually dipping
			/// <summary>
			/// X and z come from the sampled column centre, y from the strainer tip.
			/// </summary>
			public Vector3 Center;          // the pit column to drain
			public DtpPiece Strainer;
			public PumpLiquid Liquid;
			public bool NeedsLock;          // re-lock the strainer to this liquid
			public string Problem;          // null when ready
		}

		/// <summary>
		/// Hose faults win over liquid faults, and the intake is reported before the outlet. Both
		/// traces always run first, so Describe can show the status of each end even when one
		/// fails.
		/// </summary>
		private static Check Evaluate(DtpPiece pump)
		{
			if (RuleLog.IsOn()) ModLog.Every("Check.Evaluate", 2d, "Check.Evaluate(pump=" + pump + ")");
			Check c = new Check();
			c.Intake = HoseNetwork.Trace(pump, "intake", DtpKind.Strainer);
			c.Outlet = HoseNetwork.Trace(pump, "outlet", DtpKind.Nozzle);

			if (!c.Intake.Ok) { c.Problem = c.Intake.Reason; if (RuleLog.IsOn()) ModLog.Every("Check.Evaluate:42", 2d, "Check.Evaluate: returns " + c + " (line 42)"); return c; }
			if (!c.Outlet.Ok) { c.Problem = c.Outlet.Reason; if (RuleLog.IsOn()) ModLog.Every("Check.Evaluate:43", 2d, "Check.Evaluate: returns " + c + " (line 43)"); return c; }

			// Terminal is read only after both traces succeeded, since a failed walk leaves it
			// null.
			c.Strainer = c.Intake.Terminal;
			c.Tip      = c.Strainer.StrainerTip;
			c.Nozzle   = c.Outlet.Terminal.NozzleTip;
			c.Liquid   = c.Strainer.Liquid;

			// Unlocked strainer: take whatever it is set in.
			if (c.Liquid == PumpLiquid.None)
			{
				c.Liquid     = Liquids.Detect(c.Tip);
				// NeedsLock is raised only here. A strainer that already holds a liquid keeps it
				// and is never re-detected, even if it now sits in something else.
				c.NeedsLock  = c.Liquid != PumpLiquid.None;
			}

			if (c.Liquid == PumpLiquid.None)
			{
				c.Problem = Loc.T("dtp_err_not_in_liquid");
				if (RuleLog.IsOn()) ModLog.Every("Check.Evaluate:55", 2d, "Check.Evaluate: returns " + c + " (line 55)");
				return c;
			}

			// Any liquid other than Water goes through the tar checks.
			Check res = c.Liquid == PumpLiquid.Water ? CheckWater(c) : CheckTar(c);
			if (RuleLog.IsOn()) ModLog.Every("Check.Evaluate:56", 2d, "Check.Evaluate: returns " + res + " (line 56)");
			return res;
		}

		private static Check CheckTar(Check c)
		{
			if (RuleLog.IsOn()) ModLog.Every("Check.CheckTar", 2d, "Check.CheckTar(c=" + c + ")");
			// The radius lets the strainer find a pit column near its tip rather than exactly
			// under it.
			float range = ModSettings.StrainerSearchRadius.Value;
			// Fails when no tar column is found within range or the one found is too shallow. For
			// example, a depth of 0.3 against a minimum of 0.5 reports not-in-tar.
			if (!TarPits.TrySampleNear(c.Tip, range, out c.Pit, out c.Depth, out c.Surface,
										  out Vector3 centerTar, LiquidType.Tar) || c.Depth < ModSettings.MinTarDepth.Value)
			{
				c.Problem = Loc.T("dtp_err_not_in_tar");  if (RuleLog.IsOn()) ModLog.Every("Check.CheckTar:64", 2d, "Check.CheckTar: returns " + c + " (line 64)"); return c;
			}
			// The tip may sit above the surface by up to StrainerReach. With surface 10 and reach
			// 0.5, a tip at 10.4 passes and one at 10.6 fails.
			if (c.Tip.y > c.Surface + ModSettings.StrainerReach.Value)
			{
				c.Problem = Loc.T("dtp_err_above_tar"); if (RuleLog.IsOn()) ModLog.Every("Check.CheckTar:65", 2d, "Check.CheckTar: returns " + c + " (line 65)"); return c;
			}
			c.Center = new Vector3(centerTar.x, c.Tip.y, centerTar.z);

			// The nozzle is refused when it is at most 0.05 above the surface of a tar column that
			// meets the depth minimum.
			if (TarPits.TrySample(c.Nozzle, out _, out float ndepth, out float nsurf, LiquidType.Tar)
				&& ndepth >= ModSettings.MinTarDepth.Value && c.Nozzle.y <= nsurf + 0.05f)
			{
				c.Problem = Loc.T("dtp_err_nozzle_in_tar"); if (RuleLog.IsOn()) ModLog.Every("Check.CheckTar:72", 2d, "Check.CheckTar: returns " + c + " (line 72)"); return c;
			}
			if (RuleLog.IsOn()) ModLog.Every("Check.CheckTar:73", 2d, "Check.CheckTar: returns " + c + " (line 73)");
			return c;
		}

		/// First the water setting, then the live water volume the strainer is
		/// actually in, and only if that comes back empty the plain water
		/// depth at the strainer tip.
		private static Check CheckWater(Check c)
		{
			if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater", 2d, "Check.CheckWater(c=" + c + ")");
			// Water is refused outright when AllowWater is off, before any sampling.
			if (!ModSettings.AllowWater.Value)
			{
				c.Problem = Loc.T("dtp_err_water_off"); if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater:81", 2d, "Check.CheckWater: returns " + c + " (line 81)"); return c;
			}
			float range = ModSettings.StrainerSearchRadius.Value;
			// A water pit volume is tried first, with the same depth floor and reach rules as tar.
			// If the pit fails those rules, the plain-water fallback below is used rather than an
			// error.
			if (TarPits.TrySampleNear(c.Tip, range, out c.Pit, out c.Depth, out c.Surface,
										  out Vector3 centerWater, LiquidType.Water)
				&& c.Depth >= ModSettings.MinTarDepth.Value && c.Tip.y <= c.Surface + ModSettings.StrainerReach.Value)
			{
				c.Center = new Vector3(centerWater.x, c.Tip.y, centerWater.z);

				// For a pit strainer, the nozzle is refused if it dips into either a water pit or
				// plain water, each with the same 0.05 margin above its surface.
				if (TarPits.TrySample(c.Nozzle, out _, out float ndepth, out float nsurf, LiquidType.Water)
					&& ndepth >= ModSettings.MinTarDepth.Value && c.Nozzle.y <= nsurf + 0.05f)
				{
					c.Problem = Loc.T("dtp_err_nozzle_in_water"); if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater:89", 2d, "Check.CheckWater: returns " + c + " (line 89)"); return c;
				}
				if (Liquids.WaterDepthAt(c.Nozzle, out _, out float npond) && c.Nozzle.y <= npond + 0.05f)
				{
					c.Problem = Loc.T("dtp_err_nozzle_in_water"); if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater:91", 2d, "Check.CheckWater: returns " + c + " (line 91)"); return c;
				}
				if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater:92", 2d, "Check.CheckWater: returns " + c + " (line 92)");
				return c;
			}

			// No pit qualified, so Pit is cleared and Stroke will take the free-pour path instead
			// of requesting a drain.
			c.Pit = null;
			// Plain water has no depth floor: only presence at the tip and the reach above its
			// surface matter.
			if (!Liquids.WaterDepthAt(c.Tip, out float depth, out float surface))
			{
				c.Problem = Loc.T("dtp_err_not_in_water"); if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater:97", 2d, "Check.CheckWater: returns " + c + " (line 97)"); return c;
			}
			if (c.Tip.y > surface + ModSettings.StrainerReach.Value)
			{
				c.Problem = Loc.T("dtp_err_above_water"); if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater:98", 2d, "Check.CheckWater: returns " + c + " (line 98)"); return c;
			}
			c.Depth = depth;
			c.Surface = surface;
			// No column exists here, so the tip itself is used as the centre.
			c.Center = c.Tip;

			// Only plain water is checked at the nozzle on this path, not water pits.
			if (Liquids.WaterDepthAt(c.Nozzle, out _, out float nozzleSurface) && c.Nozzle.y <= nozzleSurface + 0.05f)
			{
				c.Problem = Loc.T("dtp_err_nozzle_in_water"); if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater:104", 2d, "Check.CheckWater: returns " + c + " (line 104)"); return c;
			}
			if (RuleLog.IsOn()) ModLog.Every("Check.CheckWater:105", 2d, "Check.CheckWater: returns " + c + " (line 105)");
			return c;
		}

		/// <summary>The line under the handle: what is wrong and, when it is not, what it will move.</summary>
		public static string Describe(DtpPiece pump)
		{
			if (RuleLog.IsOn()) ModLog.Verbose("Check.Describe(pump=" + pump + ")");
			// The intake and outlet lines are always written. The third line appears only when
			// both hoses traced, because a hose failure already carries its own reason on its
			// line.
			Check c = Evaluate(pump);
			StringBuilder sb = new StringBuilder();

			// Each line says what this end is called, because the strainer and
			// the nozzle can end up in completely different places on real builds.
			sb.Append(c.Intake.Ok ? "<color=#9be28b>" + Loc.T("dtp_intake_ok") + "</color>"
									 : "<color=#e8a05a>" + Loc.T("dtp_intake_bad", c.Intake.Reason) + "</color>");
			sb.Append('\n');
			sb.Append(c.Outlet.Ok ? "<color=#9be28b>" + Loc.T("dtp_outlet_ok") + "</color>"
									 : "<color=#e8a05a>" + Loc.T("dtp_outlet_bad", c.Outlet.Reason) + "</color>");

			if (c.Intake.Ok && c.Outlet.Ok)
			{
				sb.Append('\n');
				sb.Append(c.Problem == null
					? "<color=#9be28b>" + Loc.T("dtp_ready_liquid", Liquids.Name(c.Liquid)) + "</color>"
					: "<color=#e8a05a>" + c.Problem + "</color>");
			}
			string s = sb.ToString();
			if (RuleLog.IsOn()) ModLog.Verbose("Check.Describe: returns " + s + " (line 124)");
			return s;
		}

		/// <summary>
		/// One full stroke of the pump handle: checks the pump, then either
		/// pours water straight out or requests the drain of the pit under
		/// the strainer.
		/// </summary>
		public static StrokeResult Stroke(DtpPiece pump, ZNetView pumpView)
		{
			// A refused stroke leaves Valid false and carries only Message.
			StrokeResult r = new StrokeResult();
			// The message tells a switched-off drain apart from a switched-off mod by reading
			// ModSettings.On.
			if (!ModSettings.DrainOn)
			{
				r.Message = Loc.T(ModSettings.On ? "dtp_drain_off" : "dtp_mod_off");
				ModLog.Verbose("Stroke refused: " + (ModSettings.On ? "[General] Enable Drain is off" : "[General] Enable Mod is off"));
				return r;
			}

			Check c = Evaluate(pump);
			// Any Problem refuses the stroke with the same text Describe showed for this pump.
			if (c.Problem != null) { r.Message = c.Problem; if (RuleLog.IsOn()) ModLog.Every("Check.Stroke:132", 2d, "Check.Stroke: returns " + r + " (line 132)"); return r; }

			r.Valid      = true;
			r.NozzleTip  = c.Nozzle;
			r.Liquid     = c.Liquid;

			// An unlocked strainer samples whatever it is sitting in; the first
			// stroke that finds a liquid pins it.
			if (c.NeedsLock && c.Strainer != null) c.Strainer.LockLiquid(c.Liquid);
			// Runs on every valid stroke, after the lock. MarkLiquid writes nothing unless the
			// view is owned and the stored value differs.
			MarkLiquid(pumpView, c.Liquid);

			// Water without a pit under the strainer is simply poured out.
			if (c.Liquid == PumpLiquid.Water && c.Pit == null)
			{
				StrokeResult w = StrokeWater(pump, pumpView, c, r);
				if (RuleLog.IsOn()) ModLog.Every("Check.Stroke:139", 2d, "Check.Stroke: returns " + w + " (line 139)");
				return w;
			}

			// Precheck with the cheap Available() so an empty pit says "dry"
			// without first playing a whole stroke.
			float radius = ModSettings.DrainRadius.Value;
			// When less than 0.01 remains around Center within the radius, the stroke ends as Dry,
			// with no slug started and no drain requested.
			float left = TarPitDrain.Available(c.Pit, c.Center, radius);
			if (left < 0.01f)
			{
				r.Dry = true; r.Message = Loc.T("dtp_err_air");  if (RuleLog.IsOn()) ModLog.Every("Check.Stroke:143", 2d, "Check.Stroke: returns " + r + " (line 143)");  return r;
			}

			// A stroke never asks for more than remains. For example, a VolumePerStroke of 1 with
			// 0.4 left requests 0.4.
			r.Volume    = Mathf.Min(ModSettings.VolumePerStroke.Value, left);

			// ZDOID.None is passed when the view is missing or invalid.
			ZDOID netId = (pumpView != null && pumpView.IsValid()) ? pumpView.GetZDO().m_uid : ZDOID.None;

			// The slug starts before the drain request. Unlike the water path, nothing is poured
			// in this method: the request carries the nozzle tip and pump id onward.
			TarFlow.Stroke(pump, true, c.Liquid);
			r.SlugStarted = true;

			TarPitDrain.RequestDrain(c.Pit, c.Center, radius, r.Volume, c.Nozzle, netId);
			if (RuleLog.IsOn()) ModLog.Every("Check.Stroke:152", 2d, "Check.Stroke: returns " + r + " (line 152)");
			return r;
		}

		/// <summary>
		/// Pumping water that is not in a pit: a full stroke's volume is
		/// poured straight out of the nozzle.
		/// </summary>
		private static StrokeResult StrokeWater(DtpPiece pump, ZNetView pumpView, Check c, StrokeResult r)
		{
			if (RuleLog.IsOn()) ModLog.Every("Check.StrokeWater", 2d, "Check.StrokeWater(pump=" + pump + ", pumpView=" + pumpView + ", c=" + c + ", r=" + r + ")");
			// There is no Available check on this path, so the full VolumePerStroke is always
			// used.
			r.Volume = ModSettings.VolumePerStroke.Value;

			TarFlow.Stroke(pump, true, PumpLiquid.Water);
			r.SlugStarted = true;
			// Poured runs immediately with the nozzle tip from Evaluate and the Water liquid type.
			Poured(pumpView, c.Nozzle, r.Volume, PumpLiquid.Water);
			if (RuleLog.IsOn()) ModLog.Every("Check.StrokeWater:164", 2d, "Check.StrokeWater: returns " + r + " (line 164)");
			return r;
		}

		/// <summary>
		/// Records on the pump which liquid it is moving. Owner-side only.
		/// </summary>
		private static void MarkLiquid(ZNetView pumpView, PumpLiquid liquid)
		{
			if (RuleLog.IsOn()) ModLog.Every("Check.MarkLiquid", 2d, "Check.MarkLiquid(pumpView=" + pumpView + ", liquid=" + liquid + ")");
			// Non-owners and missing or invalid views return without writing.
			if (pumpView == null || !pumpView.IsValid() || !pumpView.IsOwner())
				{ if (RuleLog.IsOn()) ModLog.Every("Check.MarkLiquid:171", 2d, "Check.MarkLiquid: returns (line 171) - inputs (pumpView=" + pumpView + ", liquid=" + liquid + ")"); return; }
			ZDO z = pumpView.GetZDO();
			// Writes only when the stored value differs from the new one.
			if (z != null && z.GetInt("DTP_pumpLiquid", 0) != (int)liquid)
				z.Set("DTP_pumpLiquid", (int)liquid);
		}

		/// <summary>
		/// Called when a slug has been poured: plays the pour at the nozzle,
		/// deposits the liquid on the ground when the pool hooks are present,
		/// and, when this view owns the pump, writes the splash to its ZDO.
		/// </summary>
		public static void Poured(ZNetView pumpView, Vector3 nozzleTip, float volume, PumpLiquid liquid = PumpLiquid.Tar)
		{
			// Zero or negative volumes do nothing, not even the visual pour.
			if (volume <= 0f)
				{ if (RuleLog.IsOn()) ModLog.Every("Check.Poured:184", 2d, "Check.Poured: returns (line 184) - inputs (pumpView=" + pumpView + ", nozzleTip=" + nozzleTip + ", volume=" + volume + ", liquid=" + liquid + ")"); return; }

			// The direction defaults to straight down. It is replaced by the nozzle's own
			// direction only when this pump's outlet chain traces to a nozzle.
			Vector3 dir = Vector3.down;
			DtpPiece dtp = pumpView != null && pumpView.IsValid() ? pumpView.GetComponent<DtpPiece>() : null;
			if (dtp != null)
			{
				ChainResult ch = HoseNetwork.Trace(dtp, "outlet", DtpKind.Nozzle);
				if (ch.Ok && ch.Terminal != null)
					dir = ch.Terminal.NozzleDir;
			}
			// The pour point sits 0.2 along that direction beyond the tip.
			Vector3 p = nozzleTip + dir * 0.2f;

			Action ground = null;
			// A ground deposit is built only when the pool hook exists and the liquid is tar or
			// water. Otherwise the pour is visual only, and a verbose note says which condition
			// failed.
			if (PoolHooks.Deposit != null &&
				(liquid == PumpLiquid.Tar || liquid == PumpLiquid.Water))
				ground = () => PoolHooks.Deposit(p, dir, volume, liquid);
			else
				ModLog.Verbose("Pour: " + volume.ToString("0.00") + " m3 of " + liquid + " pours out visually only (" +
							   (PoolHooks.Deposit == null ? "WaterAndTarPools not installed" : "nothing to deposit") + ")");

			// The deposit callback is handed to PumpFx rather than invoked here. dtp is null when
			// the view is missing, invalid or has no DtpPiece.
			PumpFx.PourWhenArrives(dtp, p, dir, volume, ground, liquid);

			// The effect above runs on every caller; only the owner of a valid view goes on to the
			// ZDO writes.
			if (pumpView == null || !pumpView.IsValid())
				{ if (RuleLog.IsOn()) ModLog.Every("Check.Poured:199", 2d, "Check.Poured: returns (line 199) - inputs (pumpView=" + pumpView + ", nozzleTip=" + nozzleTip + ", volume=" + volume + ", liquid=" + liquid + ")"); return; }
			if (!pumpView.IsOwner())
				{ if (RuleLog.IsOn()) ModLog.Every("Check.Poured:200", 2d, "Check.Poured: returns (line 200) - inputs (pumpView=" + pumpView + ", nozzleTip=" + nozzleTip + ", volume=" + volume + ", liquid=" + liquid + ")"); return; }

			ZDO zdo = pumpView.GetZDO();
			zdo.Set("DTP_pumpLiquid", (int)liquid);
			zdo.Set("DTP_nozzle", p);
			zdo.Set("DTP_nozzleDir", dir);
			zdo.Set("DTP_splashVol", volume);
			// The counter rises by one on each owner-side pour, so repeated splashes with the same
			// position and volume still differ.
			zdo.Set("DTP_splashSeq", zdo.GetInt("DTP_splashSeq", 0) + 1);
		}
	}
}

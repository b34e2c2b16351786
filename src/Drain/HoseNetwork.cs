/*
 * Follows a hose chain out from one of a pump's snap points. At each step it finds the closest
 * unvisited piece snap within the tolerance and crosses hose pieces to their other snap. The walk
 * ends when it reaches a piece of the wanted kind, or fails with a localized reason. Walk records
 * each hose piece crossed as a HoseLink with its entry and exit snaps, and Trace condenses that
 * into a ChainResult. A visited set keeps the search from turning back onto the pump or an earlier
 * piece, and MaxChainPieces bounds the number of steps.
 */
using System.Collections.Generic;
using UnityEngine;
using DrainTarPit.Building;
using KydlCore.Common;
using DrainTarPit.Core;

namespace DrainTarPit.Drain
{
	/// <summary>
	/// Follows a hose from one of the pump's snap points, piece to piece over
	/// the nearest snap within tolerance, until it reaches the wanted end
	/// piece or says where and why it stops.
	/// </summary>
	internal sealed class HoseLink
	{
		public DtpPiece Piece;
		public Transform Entry;     // where the liquid comes in (upstream end)
		public Transform Exit;      // where it leaves (downstream end)
	}

	internal sealed class ChainResult
	{
		public bool Ok;
		public string Reason;
		public DtpPiece Terminal;
		public int Pieces;          // links walked before the terminal
	}

	internal sealed class HoseWalk
	{
		public readonly List<HoseLink> Links = new List<HoseLink>();
		public bool Ok;
		public string Reason;
		public Transform Start;       // the pump's own end of the hose
		public DtpPiece Terminal;
		/// <summary>
		/// The terminal's snap that the last hop landed on.
		/// </summary>
		public Transform TerminalEntry;
	}

	internal static class HoseNetwork
	{
		public static ChainResult Trace(DtpPiece pump, string snapKey, DtpKind wantedTerminal)
		{
			if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Trace", 2d, "HoseNetwork.Trace(pump=" + pump + ", snapKey=" + snapKey + ", wantedTerminal=" + wantedTerminal + ")");
			HoseWalk w = Walk(pump, snapKey, wantedTerminal);
			// Pieces counts hose links only. A strainer snapped straight onto the pump gives 0.
			ChainResult result = new ChainResult { Ok = w.Ok, Reason = w.Reason, Terminal = w.Terminal, Pieces = w.Links.Count };
			if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Trace:40", 2d, "HoseNetwork.Trace: returns " + result + " (line 40)");
			return result;
		}

		public static HoseWalk Walk(DtpPiece pump, string snapKey, DtpKind wantedTerminal)
		{
			if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Walk", 2d, "HoseNetwork.Walk(pump=" + pump + ", snapKey=" + snapKey + ", wantedTerminal=" + wantedTerminal + ")");
			HoseWalk res = new HoseWalk();

			Transform snap = null;
			// The first snap whose lowercased name contains the key is used, so a key of "intake"
			// would match a snap named "Snap_Intake".
			foreach (Transform s in pump.Snaps)
			{
				if (s != null && s.name.ToLowerInvariant().Contains(snapKey)) { snap = s; break; }
			}
			if (snap == null)
			{
				res.Reason = Loc.T("dtp_h_no_snap", Loc.T("dtp_side_" + snapKey));
				if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Walk:50", 2d, "HoseNetwork.Walk: returns " + res + " (line 50)");
				return res;
			}
			res.Start = snap;

			string wanted = Loc.T(wantedTerminal == DtpKind.Strainer ? "dtp_side_intake" : "dtp_side_outlet");

			// The pump starts as visited, so the first hop cannot land on its own other snaps.
			HashSet<DtpPiece> visited = new HashSet<DtpPiece> { pump };
			float tol = ModSettings.SnapTolerance.Value;

			for (int step = 0; step < ModSettings.MaxChainPieces.Value; step++)
			{
				DtpPiece found = null;
				Transform foundEntry = null;
				// best starts at the tolerance, so only snaps strictly closer than it count. The
				// single nearest snap across all pieces wins.
				float best = tol;

				// Every registered piece is rescanned on each step.
				foreach (DtpPiece piece in DtpPiece.All)
				{
					if (piece == null || visited.Contains(piece)) continue;
					foreach (Transform s in piece.Snaps)
					{
						if (s == null) continue;
						float d = Vector3.Distance(s.position, snap.position);
						if (d < best) { best = d; found = piece; foundEntry = s; }
					}
				}

				if (found == null)
				{
					// A miss on the first step means nothing is attached to the pump; on a later
					// step the hose ends loose.
					res.Reason = step == 0 ? Loc.T("dtp_h_nothing", wanted) : Loc.T("dtp_h_thin_air", wanted);
					if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Walk:73", 2d, "HoseNetwork.Walk: returns " + res + " (line 73)");
					return res;
				}
				visited.Add(found);

				if (found.Kind == wantedTerminal)
				{
					res.Ok = true;
					res.Terminal = found;
					res.TerminalEntry = foundEntry;
					if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Walk:77", 2d, "HoseNetwork.Walk: returns " + res + " (line 77)");
					return res;
				}
				// Reaching the wrong kind of end, for example a nozzle while tracing the intake or
				// another pump, fails instead of passing through.
				if (found.Kind == DtpKind.Strainer || found.Kind == DtpKind.Nozzle || found.Kind == DtpKind.Pump)
				{
					res.Reason = Loc.T(wantedTerminal == DtpKind.Strainer ? "dtp_h_must_end_strainer" : "dtp_h_must_end_nozzle");
					if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Walk:81", 2d, "HoseNetwork.Walk: returns " + res + " (line 81)");
					return res;
				}

				// A hose piece: the far side is the other snap than the one
				// the line came in at.
				Transform far = null;
				// The far end is the first non-null snap other than the entry. A piece with more
				// than two snaps continues from whichever comes first.
				foreach (Transform s in found.Snaps) if (s != null && s != foundEntry) { far = s; break; }
				if (far == null) { res.Reason = Loc.T("dtp_h_broken"); if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Walk:86", 2d, "HoseNetwork.Walk: returns " + res + " (line 86)"); return res; }

				res.Links.Add(new HoseLink { Piece = found, Entry = foundEntry, Exit = far });
				// The next step measures from this far snap.
				snap = far;
			}

			// Reached only when MaxChainPieces steps pass without finding an end.
			res.Reason = Loc.T("dtp_h_too_long", wanted);
			{ if (RuleLog.IsOn()) ModLog.Every("HoseNetwork.Walk:91", 2d, "HoseNetwork.Walk: returns " + res + " (line 91)"); return res; }
		}
	}
}

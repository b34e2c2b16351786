using System.Collections.Generic;
using System.Linq;
using DrainTarPit.Building;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // A hose = one or more hose pieces joined end to end.
    //
    // The link between two pieces is the snap points they actually sit on (entry and exit).
    // Any hose piece that has both ends freely available can extend the line; a strainer or
    // a nozzle ends it. Pieces never need to be created together or placed in any particular
    // order: the network is whatever the pieces nearby add up to right now.
    //
    // No pairing, no ids, no placement mode.

    // One link of the chain: a hose piece and the two snaps it joins by.
    internal sealed class HoseLink
    {
        public DtpPiece Piece;     // hose piece
        public Transform Entry;    // snap it sits on
        public Transform Exit;     // the other snap - the next link starts here
    }

    internal sealed class HoseWalk
    {
        public readonly List<HoseLink> Links = new List<HoseLink>();
        public bool Ok;
        public string Reason;      // if not ok: what is wrong
        public Transform Start;    // the snap the chain started from
        public DtpPiece Terminal;  // if ok: the strainer or the nozzle
        public Transform TerminalEntry; // the snap the terminal is sitting on
    }

    internal static class HoseNetwork
    {
        public static ChainResult Trace(DtpPiece pump, string snapKey, DtpKind wantedTerminal)
        {
            HoseWalk w = Walk(pump, snapKey, wantedTerminal);
            var r = new ChainResult();
            r.Ok = w.Ok;
            r.Reason = w.Reason;
            r.Terminal = w.Terminal;
            r.Pieces = w.Links.Count;
            return r;
        }

        public static HoseWalk Walk(DtpPiece pump, string snapKey, DtpKind wantedTerminal)
        {
            var hw = new HoseWalk();
            Transform from = null;

            foreach (Transform t in pump.Snaps)
            {
                if (t != null && t.name.ToLowerInvariant().Contains(snapKey))
                {
                    from = t;
                    break;
                }
            }
            if (from == null) { hw.Reason = Loc.T("dtp_h_no_snap", Loc.T("dtp_side_" + snapKey)); return hw; }
            hw.Start = from;

            string sideName = Loc.T(wantedTerminal == DtpKind.Strainer ? "dtp_side_intake" : "dtp_side_outlet");
            var visited = new HashSet<DtpPiece> { pump };
            float tol = ModSettings.SnapTolerance.Value;

            for (int safety = 0; safety < ModSettings.MaxChainPieces.Value; safety++)
            {
                // The nearest free end of another hose piece
                DtpPiece bestPiece = null;
                Transform bestEntry = null;
                float best = tol;
                foreach (DtpPiece p in DtpPiece.All)
                {
                    if (p == null || visited.Contains(p)) continue; // not the pump, not an already used piece

                    foreach (Transform t in p.Snaps)
                    {
                        if (t == null) continue;
                        float d = Vector3.Distance(t.position, from.position);
                        if (d < best) { best = d; bestPiece = p; bestEntry = t; }
                    }
                }

                if (bestPiece == null)
                {
                    hw.Reason = safety == 0 ? Loc.T("dtp_h_nothing", sideName) : Loc.T("dtp_h_thin_air", sideName);
                    return hw;
                }

                visited.Add(bestPiece);

                if (bestPiece.Kind == wantedTerminal)
                {
                    hw.Ok = true;
                    hw.Terminal = bestPiece;
                    hw.TerminalEntry = bestEntry;
                    return hw;
                }

                if (bestPiece.Kind == DtpKind.Strainer || bestPiece.Kind == DtpKind.Nozzle ||
                    bestPiece.Kind == DtpKind.Pump)
                {
                    hw.Reason = Loc.T(wantedTerminal == DtpKind.Strainer ? "dtp_h_must_end_strainer" : "dtp_h_must_end_nozzle");
                    return hw;
                }

                // A hose: the other end of this piece continues the chain
                Transform exit = null;
                foreach (Transform t in bestPiece.Snaps)
                    if (t != null && t != bestEntry) { exit = t; break; }
                if (exit == null) { hw.Reason = Loc.T("dtp_h_broken"); return hw; }

                hw.Links.Add(new HoseLink { Piece = bestPiece, Entry = bestEntry, Exit = exit });
                from = exit;
            }

            hw.Reason = Loc.T("dtp_h_too_long", sideName);
            return hw;
        }
    }
}

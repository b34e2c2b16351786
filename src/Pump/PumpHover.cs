/*
 * Builds the pump's hover string from the use state, the stroke count stored on the network object
 * and a cached drain description of the piece. The whole string is then localised in one call.
 */
using DrainTarPit.Building;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>Hover text for the pump: the use prompts, the synced stroke count and
    /// the drain status of the piece.</summary>
    internal static class PumpHover
    {
        internal static string Text(bool active, Transform standPoint, bool inUseByLocal,
            bool pending, string other, ZNetView nview, DtpPiece piece,
            ref string hoverDesc, ref float hoverDescAt)
        {
            string body;
            // Branch order sets priority. Without a stand point the other use-state arguments are
            // ignored. Otherwise the local user sees hold and step-away prompts, a pending request
            // shows only dots, and another user's name takes precedence over the operate prompt.
            if (standPoint == null)
            {
                // no stand point: the pump is used directly
                body = active
                    ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("dtp_pump") + "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] " + Loc.T("dtp_stop")
                    : "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("dtp_prime");
            }
            else if (inUseByLocal) body = "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("dtp_pump_hold") + "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] " + Loc.T("dtp_step_away");
            else if (pending) body = "\n...";
            else if (other != null) body = "\n" + Loc.T("dtp_in_use_by", other);
            else body = "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("dtp_operate");

            var count = "";   // the synced stroke count
            if (nview != null && nview.IsValid())
            {
                int strokes = nview.GetZDO().GetInt("DTP_strokes", 0);
                // A count of zero, or no stored value, adds no line.
                if (strokes > 0) count = "\n" + Loc.T("dtp_strokes", strokes.ToString());
            }
            if (piece != null)  // drain description, refreshed at most every 0.25 s
            {
                // The description lives in the caller's hoverDesc and hoverDescAt, so each caller
                // keeps its own cache. Unscaled time keeps the refresh going whatever the time
                // scale is.
                if (hoverDesc == null || Time.unscaledTime - hoverDescAt > 0.25f)
                {
                    hoverDesc = Drain.DrainService.Describe(piece);
                    hoverDescAt = Time.unscaledTime;
                }
            }
            var text = Localization.instance.Localize(Loc.T("dtp_hand_pump") + body + count + (piece != null ? "\n" + hoverDesc : ""));
            if (RuleLog.IsOn()) { ModLog.Verbose($"PumpHover.Text: returns {text} (line 134)"); }
            return text;
        }
    }
}

/*
 * Runs one pump stroke for a user. It checks the piece, its networked view and the stamina, asks
 * DrainService for the result and shows any refusal message. On success it spends stamina, counts
 * the stroke in the view's ZDO and plays effects. The dry flag of the stroke is passed back to the
 * caller through lastDry.
 */
using DrainTarPit.Building;
using DrainTarPit.Drain;
using DrainTarPit.Effects;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    internal static class PumpStroke
    {
        // One pump stroke: checks the piece and the user's stamina, runs the drain, counts the stroke
        // on the piece and plays its effects.
        internal static bool Try(DtpPiece piece, ZNetView nview, Transform fxPoint, Humanoid user, PumpFx.StrokeTiming soundTiming, ref bool lastDry)
        {
            if (piece == null || nview == null || !nview.IsValid())
            {
                ModLog.Verbose("Pump: stroke not validated (piece=" + (piece != null) + ", view=" + (nview != null) + ")");
                return false;
            }

            Player player = user as Player;
            float cost = ModSettings.StaminaPerStroke.Value;
            if (player != null && cost > 0f && !player.HaveStamina(cost))
            {
                PumpController.Tell(user, Loc.T("dtp_msg_tired"));
                ModLog.Verbose("Pump: stroke refused, not enough stamina (cost=" + cost + ")");
                return player.HaveStamina(cost);
            }

            // Ownership is claimed before the drain runs and before the stroke counter is written.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            StrokeResult r = DrainService.Stroke(piece, nview);
            // Cleared before the validity check, so a refused drain leaves lastDry false.
            lastDry = false;
            if (!r.Valid)
            {
                PumpController.Tell(user, r.Message);
                ModLog.Verbose("Pump: stroke refused: " + r.Message);
                return r.Valid;
            }
            // Stamina is spent only once the drain is accepted, so refused strokes cost nothing.
            if (player != null && cost > 0f) player.UseStamina(cost);
            ZDO z = nview.GetZDO();
            if (z != null) z.Set("DTP_strokes", z.GetInt("DTP_strokes", 0) + 1);

            lastDry = r.Dry;

            PumpFx.Stroke(fxPoint, soundTiming);
            // Tar flow effects play only when the drain did not start a slug.
            if (!r.SlugStarted) TarFlow.Stroke(piece, false, PumpLiquid.Tar);
            if (r.Dry) PumpController.Tell(user, r.Message);
            ModLog.Verbose("Pump: stroke counted (" + (r.Dry ? "dry" : "takes liquid") + "), sound " + soundTiming);
            return r.Valid;
        }
    }
}

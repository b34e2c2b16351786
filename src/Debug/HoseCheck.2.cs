/*
 * Picks one hose or elbow piece: the one under the crosshair if there is one, else the nearest
 * within Reach of the player. Builds a single text report about it, writes it to the mod log and
 * returns it, so the caller can show it as well. The report covers the look stored in the piece's
 * ZDO, the current hose settings, whether a LODGroup exists, and for each renderer its property
 * block colour and its materials' shader, blend mode, queue, alpha and whether it is
 * MaterialFixer's see-through copy.
 */
using System.Text;
using DrainTarPit.Building;
using DrainTarPit.Visuals;
using UnityEngine;

namespace DrainTarPit.Debug
{
    /// <summary>
    /// Does the piece the player points at carry the chosen look, and what do its renderers
    /// use right now: the stored build look, the current settings, and per renderer its
    /// property block and materials.
    /// Runs the moment the player types the command.
    /// </summary>
    internal static class HoseCheck
    {
        /// <summary>How far from the player a hose can be to count as one they mean.</summary>
        private const float Reach = 12f;

        internal static string Run()
        {
            var player = Player.m_localPlayer;
            // The camera is required because the crosshair raycast starts from it.
            if (player == null || GameCamera.instance == null) return "hosecheck: no local player / camera";

            // what is under the crosshair, else the nearest piece of ours within reach
            DtpPiece piece = null;
            var cam = GameCamera.instance.transform;
            // Casts 50 m against all layers, ignoring triggers. GetComponentInParent finds the
            // piece when the collider belongs to a child object.
            if (Physics.Raycast(cam.position, cam.forward, out var hit, 50f, ~0, QueryTriggerInteraction.Ignore) && hit.collider != null)
                piece = hit.collider.GetComponentInParent<DtpPiece>();
            string where = "at the crosshair";
            // Hitting anything that is not a hose or elbow, such as the pump itself, discards the
            // hit and falls back to the nearest search.
            if (piece == null || (piece.Kind != DtpKind.Hose && piece.Kind != DtpKind.Elbow))
            {
                piece = null;
                // best starts at Reach, so only pieces strictly closer count: a hose 11.9 m away
                // is taken, one 12.0 m away is not.
                float best = Reach;
                where = "nearest to you";
                foreach (var p in DtpPiece.All)
                {
                    if (p == null || (p.Kind != DtpKind.Hose && p.Kind != DtpKind.Elbow)) continue;
                    var d = Vector3.Distance(p.transform.position, player.transform.position);
                    if (d < best) { best = d; piece = p; }
                }
            }
            if (piece == null) return "hosecheck: no hose at the crosshair or within " + Reach + " m";

            var sb = new StringBuilder();
            var nview = piece.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            sb.Append("hosecheck " + piece.name + " (" + where + ") @ " + piece.transform.position.ToString("0.0"));
            // A stored style of -1 means no build look was recorded. Otherwise the int is shown as
            // its HoseStyleOption name, followed by the opacity, which prints -1.00 if it is
            // missing.
            sb.Append(": stored build look " + (zdo == null ? "no ZDO"
                : zdo.GetInt("DTP_hoseStyle", -1) < 0 ? "none"
                : ((HoseStyleOption)zdo.GetInt("DTP_hoseStyle", -1)) + " " + zdo.GetFloat("DTP_hoseOpacity", -1f).ToString("0.00")));
            sb.Append(", World Hose Style " + ModSettings.WorldHoseStyle.Value + " " + ModSettings.WorldHoseOpacity.Value.ToString("0.00"));
            sb.Append(", Build Hose Style " + ModSettings.BuildHoseStyle.Value);
            sb.Append(", LODGroup " + (piece.GetComponentInChildren<LODGroup>(true) != null));

            // One block is reused for all renderers, because GetPropertyBlock overwrites its
            // contents on each call.
            var mpb = new MaterialPropertyBlock();
            int i = 0;
            // Passing true includes renderers on inactive children, so hidden parts are listed
            // too.
            foreach (var r in piece.GetComponentsInChildren<Renderer>(true))
            {
                i++;
                sb.Append("\n  renderer " + i + " '" + r.name + "' enabled " + r.enabled + ", visible " + r.isVisible);
                if (r.HasPropertyBlock()) { r.GetPropertyBlock(mpb); sb.Append(", property block _Color " + (mpb.HasColor("_Color") ? mpb.GetColor("_Color").ToString() : "not set")); }
                else sb.Append(", no property block");
                // sharedMaterials reads the assigned materials without creating per-renderer
                // instances.
                var mats = r.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];
                    if (mat == null) { sb.Append("\n    [" + m + "] null"); continue; }
                    sb.Append("\n    [" + m + "] " + mat.name +
                        " shader " + (mat.shader != null ? mat.shader.name : "none") +
                        ", mode " + (mat.HasProperty("_Mode") ? mat.GetFloat("_Mode").ToString("0") : "-") +
                        ", queue " + mat.renderQueue +
                        ", colour alpha " + (mat.HasProperty("_Color") ? mat.color.a.ToString("0.00") : "-") +
                        ", ALPHABLEND " + mat.IsKeywordEnabled("_ALPHABLEND_ON") +
                        ", our see-through copy " + MaterialFixer.IsClearCopy(mat));
                }
            }
            // i counts the renderers, so zero means the piece has none at all.
            if (i == 0) sb.Append("\n  no renderer");

            var line = sb.ToString();
            FensaroCore.Common.ModLog.Info(line);
            return line;
        }
    }
}

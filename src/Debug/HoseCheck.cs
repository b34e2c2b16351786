/*
 * Builds a text report on one hose or elbow piece for `dtp hosecheck`. The piece is chosen by a
 * camera raycast, or, failing that, as the closest hose or elbow to the player within Reach. For
 * that piece the report gives the build look stored in its ZDO, the current hose settings and
 * whether a LODGroup exists. It then walks every child renderer, inactive ones included, and lists
 * its property block colour and each shared material's shader, mode, render queue, alpha and
 * keyword state. The finished text is written to the Info log and also returned to the caller.
 */
using System.Text;
using DrainTarPit.Building;
using DrainTarPit.Core;
using DrainTarPit.Visuals;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Debug
{
    // Dumps how the renderers of the hose under the crosshair ended up, falling back to the
    // nearest hose or elbow in range: the stored build look, the hose settings, and per
    // renderer its property block and materials.
    internal static class HoseCheck
    {
        /// <summary>
        /// The fallback search radius in metres around the player; a piece exactly this far away is
        /// not chosen, because the distance test is strict.
        /// </summary>
        private const float Reach = 12f;

        internal static string Run()
        {
            var player = Player.m_localPlayer;
            if (player == null || GameCamera.instance == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(
                        $"HoseCheck.Run: returns \"hosecheck: no local player / camera\" (line 24) - player={player != null}, camera={GameCamera.instance != null}");
                }
                return "hosecheck: no local player / camera";
            }

            // The raycast ignores trigger colliders. Fall back to the nearest hose or elbow in
            // reach if the crosshair is on something that is not a hose.
            DtpPiece target = null;
            var cam = GameCamera.instance.transform;
            // The ray is cast up to 50 m along the camera's forward direction against every layer
            // (~0). A hit on a child collider still finds the piece through GetComponentInParent.
            if (Physics.Raycast(cam.position, cam.forward, out var hit, 50f, ~0,
                                QueryTriggerInteraction.Ignore) && hit.collider != null)
            {
                target = hit.collider.GetComponentInParent<DtpPiece>();
            }
            string how = "at the crosshair";
            // A hit on a piece that is neither a hose nor an elbow counts the same as no hit, and
            // the report label switches to "nearest to you".
            if (target == null || (target.Kind != DtpKind.Hose && target.Kind != DtpKind.Elbow))
            {
                target = null;
                // Because best starts at Reach, only pieces closer than 12 m can win. When two
                // pieces are the same distance away, the first one in DtpPiece.All is kept.
                float best = Reach;
                how = "nearest to you";
                foreach (var p in DtpPiece.All)
                {
                    if (p == null || (p.Kind != DtpKind.Hose && p.Kind != DtpKind.Elbow))
                    {
                        continue;
                    }

                    float d = Vector3.Distance(p.transform.position, player.transform.position);
                    if (d < best)
                    {
                        best = d;
                        target = p;
                    }
                }
            }

            if (target == null)
            {
                string noHose = "hosecheck: no hose at the crosshair or within " + Reach + " m";
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("HoseCheck.Run: returns " + noHose + " (line 41)");
                }
                return noHose;
            }

            var sb = new StringBuilder();
            var nview = target.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // A stored style of -1, the default when the key is absent, reads as "none". Otherwise
            // the int is cast to HoseStyleOption and shown with the stored opacity to two
            // decimals. A missing or invalid ZNetView gives "no ZDO".
            sb.Append($"hosecheck {target.name} ({how}) @ {target.transform.position.ToString("0.0")}: " +
                      $"stored build look {(zdo == null ? "no ZDO" : zdo.GetInt("DTP_hoseStyle", -1) < 0 ? "none" : ((HoseStyleOption)zdo.GetInt("DTP_hoseStyle", -1)) + " " + zdo.GetFloat("DTP_hoseOpacity", -1f).ToString("0.00"))}, " +
                      $"World Hose Style {ModSettings.WorldHoseStyle.Value} {ModSettings.WorldHoseOpacity.Value:0.00}, Build Hose Style {ModSettings.BuildHoseStyle.Value}, " +
                      $"LODGroup {target.GetComponentInChildren<LODGroup>(true) != null}");
            // One block serves all renderers: GetPropertyBlock overwrites its contents each time,
            // so no values carry over from one renderer to the next.
            var block = new MaterialPropertyBlock();
            int n = 0;
            // Passing true includes inactive children, so renderers that are switched off are
            // still listed, and n numbers them from 1.
            foreach (var r in target.GetComponentsInChildren<Renderer>(true))
            {
                n++;
                sb.Append($"\n  renderer {n} '{r.name}' enabled {r.enabled}, visible {r.isVisible}");
                if (r.HasPropertyBlock())
                {
                    r.GetPropertyBlock(block);
                    sb.Append(", property block _Color " + (block.HasColor("_Color") ? block.GetColor("_Color").ToString() : "not set"));
                }
                else
                {
                    sb.Append(", no property block");
                }

                // sharedMaterials is read rather than materials, so the check creates no
                // per-renderer material copies and leaves unchanged what it inspects.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var mat = mats[i];
                    if (mat == null)
                    {
                        sb.Append("\n    [" + i + "] null");
                        continue;
                    }

                    sb.Append($"\n    [{i}] " +
                              $"{mat.name} shader {(mat.shader != null ? mat.shader.name : "none")}, " +
                              $"mode {(mat.HasProperty("_Mode") ? mat.GetFloat("_Mode").ToString("0") : "-")}, queue {mat.renderQueue}, " +
                              $"colour alpha {(mat.HasProperty("_Color") ? mat.color.a.ToString("0.00") : "-")}, " +
                              $"ALPHABLEND {mat.IsKeywordEnabled("_ALPHABLEND_ON")}, " +
                              $"our see-through copy {MaterialFixer.IsClearCopy(mat)}");
                }
            }

            if (n == 0)
            {
                sb.Append("\n  no renderer");
            }

            string result = sb.ToString();
            ModLog.Info(result);
            return result;
        }
    }
}

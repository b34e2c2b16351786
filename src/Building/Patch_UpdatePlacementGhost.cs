/*
 * Makes placement-ghost rotation tilt-aware. The prefix refreshes PieceTilt's ghost tracking and
 * its mod-piece flag before the game updates the ghost. The transpiler rewrites
 * Player.UpdatePlacementGhost once so that its yaw Euler calls go to PieceTilt.Euler, which reads
 * that flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Building
{
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Patch_UpdatePlacementGhost
    {
        /// track + decide the ghost kind BEFORE the game rebuilds it (so the very first frame of a
        /// new DTP ghost is already handled)
        private static void Prefix(Player __instance)
        {
            PieceTilt.TrackGhost(__instance);
            PieceTilt.GhostIsDtp = PieceTilt.IsDtpGhost(__instance);
        }

        /// retarget every yaw Quaternion.Euler call (one that reads m_placeRotationDegrees within the
        /// eight instructions before it) to our Euler, which adds the pitch and roll.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var yawEuler = AccessTools.Method(typeof(Quaternion), "Euler", new[] { typeof(float), typeof(float), typeof(float) });
            var ours = AccessTools.Method(typeof(PieceTilt), nameof(PieceTilt.Euler));
            var rotField = AccessTools.Field(typeof(Player), "m_placeRotationDegrees");
            var list = new List<CodeInstruction>(instructions);
            var patched = 0;
            for (var i = 0; i < list.Count; i++)
            {
                var mi = list[i].operand as MethodInfo;
                // Only direct calls to the three-float Quaternion.Euler overload match; other
                // overloads and calls stay as they are.
                if (list[i].opcode != OpCodes.Call || mi == null || mi != yawEuler) continue;
                var yaw = false;
                // The look-back is clamped at index 0 near the start of the method; an Euler call
                // with no m_placeRotationDegrees load in range is not yaw and stays vanilla.
                for (var j = Math.Max(0, i - 8); j < i; j++)
                    if (list[j].opcode == OpCodes.Ldfld && list[j].operand as FieldInfo == rotField) { yaw = true; break; }
                if (!yaw) continue;
                // Swapping only the operand works because PieceTilt.Euler is static with the same
                // three-float-to-Quaternion signature, so the stack stays unchanged.
                list[i].operand = ours;
                patched++;
            }

            // With no match the method is returned unchanged, so placement still works and only
            // the tilt is lost.
            if (patched == 0)
                ModLog.Error($"PieceTilt: could not find the yaw Quaternion.Euler call in Player.UpdatePlacementGhost - vertical rotation disabled (game update?), patched={patched}.");
            else
                ModLog.Verbose($"PieceTilt: patched {patched} Euler call(s) in UpdatePlacementGhost.");

            return list;
        }
    }
}

/*
 * Overrides the game's "is this piece known" answer for the mod's pieces. That is how a piece
 * appears once its material is known, or is hidden when the mod is off.
 */
using HarmonyLib;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Building
{
    /// The player-facing half of piece unlocking: in the IsKnown check, a DTP piece's answer is
    /// decided by PieceUnlockRules.KnownAnswer from whether the mod is on and whether the piece's
    /// material is known. Other pieces and other modes are untouched.
    [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
    internal static class Player_HaveRequirements_Unlock
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Player_HaveRequirements_Unlock.Postfix", 2.0, $"Player_HaveRequirements_Unlock.Postfix(__instance={__instance}, piece={piece}, mode={mode}, __result={__result})");
            // Only the IsKnown mode is changed; every other requirement check keeps the game's
            // answer.
            if (mode != Player.RequirementMode.IsKnown || piece == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("Player_HaveRequirements_Unlock.Postfix:16", 2.0, $"Player_HaveRequirements_Unlock.Postfix: returns (line 16) - inputs (__instance={__instance}, piece={piece}, mode={mode}, __result={__result})");
                return;
            }

            // The GameObject name is the prefab name that IsOurs and Open match against.
            var pieceName = piece.gameObject.name;
            var ours = PieceUnlock.IsOurs(pieceName);
            // The && keeps Open, and its material lookup, from running for pieces that are not
            // ours.
            __result = PieceUnlockRules.KnownAnswer(__result, ModSettings.On, ours, ours && PieceUnlock.Open(__instance, pieceName));
        }
    }
}

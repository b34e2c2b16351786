/*
 * Supplies PieceTilt.HandleInput with the placement rotation from before and after each placement
 * update, carrying the earlier value through Harmony's __state.
 */
using HarmonyLib;
using DrainTarPit.Core;

namespace DrainTarPit.Building
{
    /// Postfix of Player.UpdatePlacement: read the tilt buttons right after each placement update,
    /// so a held <TiltKey> turns the turn step of the same input into a tilt step. Prefix captures
    /// the rotation from before that update.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class Patch_UpdatePlacement
    {
        private static void Prefix(Player __instance, ref int __state)
        {
            // Harmony passes __state from this prefix to the postfix of the same call, so each
            // postfix compares against its own update.
            __state = PieceTilt.GetPlaceRotation(__instance);
        }

        private static void Postfix(Player __instance, bool takeInput, int __state)
        {
            PieceTilt.HandleInput(__instance, takeInput, __state);
        }
    }
}

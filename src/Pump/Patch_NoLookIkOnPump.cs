using System.Reflection;
using HarmonyLib;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// Skips CharacterAnimEvent.OnAnimatorIK for players whose hands are pinned to a pump, so
    /// the look-at IK does not pull the head and body away from the pump pose.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_NoLookIkOnPump
    {
        private static readonly FieldInfo FChar = AccessTools.Field(typeof(CharacterAnimEvent), "m_character");

        private static bool Prepare()
        {
            return FChar != null
                   && AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK") != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(CharacterAnimEvent), "OnAnimatorIK");
        }

        private static bool Prefix(CharacterAnimEvent __instance)
        {
            if (PumpHandIK.Pinned.Count == 0)
                return true;

            Player p = FChar.GetValue(__instance) as Player;
            return !PumpHandIK.IsPinned(p);
        }
    }
}

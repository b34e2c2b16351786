using HarmonyLib;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// Tells the pump controller when its pumping user has been damaged.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDamaged")]
    internal static class Patch_PumpUserDamaged
    {
        private static void Postfix(Player __instance)
        {
            PumpController c = PumpController.For(__instance);
            if (c != null)
                c.OnUserDamaged();
        }
    }
}

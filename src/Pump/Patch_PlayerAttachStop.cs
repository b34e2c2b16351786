using HarmonyLib;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// Keeps attach state and pump-mode teardown in sync: the pump may veto a detach, and
    /// pump mode ends once the player is no longer attached.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class Patch_PlayerAttachStop
    {
        private static bool Prefix(Player __instance)
        {
            PumpController c = PumpController.For(__instance);
            return c == null || c.AllowAttachStop();
        }

        private static void Postfix(Player __instance)
        {
            PumpController c = PumpController.For(__instance);
            if (c != null && !__instance.IsAttached())
                c.OnDetached();
        }
    }
}

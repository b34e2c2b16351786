/*
 * Runs Harmony's PatchAll over the given assembly and logs each patched method. The result tells
 * the caller whether patching succeeded.
 */
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;

namespace DrainTarPit
{
    // Applies the mod's Harmony patches; a Harmony failure is logged and reported as false.
    internal static class PatchInstaller
    {
        internal static bool Apply(Harmony harmony, Assembly assembly)
        {
            try
            {
                harmony.PatchAll(assembly);
                int count = 0;
                // GetPatchedMethods lists everything this Harmony instance has patched, so the
                // count also covers earlier patches by the same instance.
                foreach (System.Reflection.MethodBase m in harmony.GetPatchedMethods())
                {
                    count++;
                    ModLog.Verbose("PatchInstaller: patched " + m.DeclaringType + "." + m.Name);
                }
                ModLog.Verbose("PatchInstaller: Harmony patched " + count + " method(s)");
                return true;
            }
            catch (HarmonyException e)
            {
                ModLog.Error("PatchInstaller: Harmony PatchAll failed. " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }
    }
}

using System.Runtime.CompilerServices;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // A change stamp per character for its tar and water level.
    //
    // Character.SetLiquidLevel can be called several times within the same physics step.
    // Per step and liquid, a later call that would lower the level below the one already set
    // is dropped, so the level does not jump down within a single step. Leaving the liquid
    // (a level at or below ExitLevel outside the floater update) always passes and resets the
    // stamp.
    internal static class TarLevel
    {
        private sealed class Stamp
        {
            public float Time = -1f, WaterTime = -1f;
            public float Level = -10000f, WaterLevel = -10000f;
        }

        // The stamp lives in its own table instead of a field on the game's type: no conflict
        // with other mods, and the value goes away with the character.
        private static readonly ConditionalWeakTable<Character, Stamp> Stamps =
            new ConditionalWeakTable<Character, Stamp>();

        // Set while LiquidSurface.UpdateFloaters runs.
        private static bool _inUpdate;

        // Levels at or below this mean the character has left the liquid.
        private const float ExitLevel = -9999f;

        [HarmonyPatch(typeof(Character), "SetLiquidLevel")]
        private static class Patch_SetLiquidLevel
        {
            private static bool Prefix(Character __instance, object[] __args)
            {
                if (__instance == null || __args == null || __args.Length < 2) return true;
                if (!(__args[0] is float)) return true;
                if (!(__args[1] is LiquidType lt)) return true;
                if (lt != LiquidType.Tar && lt != LiquidType.Water) return true;

                bool water = lt == LiquidType.Water;
                float level = (float)__args[0];
                Stamp st = Stamps.GetOrCreateValue(__instance);

                // Leaving the liquid outside the floater update always goes through and
                // resets the stamp.
                if (!_inUpdate && level <= ExitLevel)
                {
                    if (water) { st.WaterTime = -1f; st.WaterLevel = level; }
                    else { st.Time = -1f; st.Level = level; }
                    return true;
                }

                float now = Time.fixedTime; // the game's own stamp for these calls too
                float time = water ? st.WaterTime : st.Time;
                float prev = water ? st.WaterLevel : st.Level;

                if (Mathf.Approximately(time, now) && prev > level)
                    return false; // a later, deeper estimate for the same moment: do not lower twice

                if (water) { st.WaterTime = now; st.WaterLevel = level; }
                else { st.Time = now; st.Level = level; }
                return true;
            }
        }

        // Before the floater update: drop stale tracking entries and adopt characters that are
        // already submerged; then mark the update as running.
        [HarmonyPatch(typeof(LiquidSurface), "UpdateFloaters")]
        private static class Patch_UpdateFloaters
        {
            private static void Prefix(LiquidSurface __instance)
            {
                _inUpdate = false;
                try
                {
                    TarPitTracking.PurgeStale(__instance);
                    TarPitTracking.AdoptSubmerged(__instance);
                }
                catch (System.Exception ex) { ModLog.VerboseWarn("PurgeStale: " + ex.Message); }
                _inUpdate = true;
            }

            // Also after an exception inside the game's part, so this can never outlive its own step
            private static void Finalizer() => _inUpdate = false;
        }

        // The tracking decides whether the game may handle a collider entering or leaving.
        [HarmonyPatch(typeof(LiquidSurface), "OnTriggerEnter")]
        private static class Patch_OnTriggerEnter
        {
            private static bool Prefix(LiquidSurface __instance, object[] __args)
            {
                Collider other = (__args != null && __args.Length > 0) ? __args[0] as Collider : null;
                return TarPitTracking.AllowEnter(__instance, other);
            }
        }

        [HarmonyPatch(typeof(LiquidSurface), "OnTriggerExit")]
        private static class Patch_OnTriggerExit
        {
            private static bool Prefix(LiquidSurface __instance, object[] __args)
            {
                Collider other = (__args != null && __args.Length > 0) ? __args[0] as Collider : null;
                return TarPitTracking.AllowExit(__instance, other);
            }
        }

        // A destroyed surface releases whoever it still tracks; if that fails, it is at least
        // forgotten.
        [HarmonyPatch(typeof(LiquidSurface), "OnDestroy")]
        private static class Patch_SurfaceOnDestroy
        {
            private static void Prefix(LiquidSurface __instance)
            {
                try { TarPitTracking.ReleaseSurface(__instance, null); }
                catch (System.Exception ex)
                {
                    ModLog.VerboseWarn("ReleaseSurface: " + ex.Message);
                    TarPitTracking.Forget(__instance);
                }
            }
        }
    }
}

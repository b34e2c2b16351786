/*
 * Harmony prefixes keep a character's tar and water swimming levels consistent while several
 * liquid surfaces set them. The SetLiquidLevel prefix compares each call with a per-character
 * stamp and drops it when it would lower a level already set in the same physics step. _inUpdate
 * is true only while a surface's UpdateFloaters runs. It is set after that update's tracking pass
 * and cleared by the finalizer, so exit levels sent at other times take the immediate path.
 * Trigger enter and exit defer to TarPitTracking, and a destroyed surface is released from it.
 */
using KydlCore.Common;

namespace DrainTarPit.Drain
{
    // The swimming level a character is given is stamped per character and liquid kind
    // (tar or water): within one fixed frame the highest level wins, so overlapping
    // surfaces do not undo each other. Exit levels sent outside a surface update are
    // applied at once and clear the stamp.
    internal static class TarLevel
    {
        /// <summary>
        /// A time of -1 never equals a fixedTime, which starts at zero, so a fresh or reset stamp
        /// never blocks a call; the initial levels are below ExitLevel.
        /// </summary>
        private sealed class Stamp
        {
            public float Time = -1f;
            public float WaterTime = -1f;
            public float Level = -10000f;
            public float WaterLevel = -10000f;
        }

        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so a stamp goes away with its character and
        /// needs no manual removal.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, Stamp> Stamps =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, Stamp>();
        /// <summary>
        /// While this is false, exit levels skip the same-step comparison and are applied at once.
        /// </summary>
        private static bool _inUpdate;
        // Levels at or below this mean the character has left the liquid.
        private const float ExitLevel = -9999f;

        [HarmonyLib.HarmonyPatch(typeof(Character), "SetLiquidLevel")]
        private static class Patch_SetLiquidLevel
        {
            /// <summary>
            /// Returning false skips the original SetLiquidLevel. Calls whose arguments are missing
            /// or of other types pass through untouched.
            /// </summary>
            private static bool Prefix(Character __instance, object[] __args)
            {
                if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_SetLiquidLevel.Prefix", 2.0, $"Patch_SetLiquidLevel.Prefix(__instance={__instance}, __args={__args})"); }
                if (__instance == null || __args == null || __args.Length < 2) { if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_SetLiquidLevel.Prefix:18", 2.0, $"Patch_SetLiquidLevel.Prefix: returns true (line 18) - inputs (__instance={__instance}, __args={__args})"); } return true; }
                if (!(__args[0] is float) || !(__args[1] is LiquidType)) { if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_SetLiquidLevel.Prefix:19", 2.0, $"Patch_SetLiquidLevel.Prefix: returns true (line 19) - inputs (__instance={__instance}, __args={__args})"); } return true;
                }

                LiquidType k = (LiquidType)__args[1];
                if (k != LiquidType.Tar && k != LiquidType.Water) { if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_SetLiquidLevel.Prefix:21", 2.0, $"Patch_SetLiquidLevel.Prefix: returns true (line 21) - inputs (__instance={__instance}, __args={__args})"); } return true; } // only the swimming types
                bool water = k == LiquidType.Water;

                float level = (float)__args[0];
                // GetOrCreateValue makes a new Stamp the first time a character is seen.
                Stamp s = Stamps.GetOrCreateValue(__instance);
                // Example: outside an update, a level of -10000 is at or below ExitLevel, so it is
                // applied and the stamp is reset, leaving the next call in this step with nothing
                // to compare against.
                if (!_inUpdate && level <= ExitLevel)
                {
                    if (water)
                    {
                        s.WaterTime = -1f;
                        s.WaterLevel = level;
                    }
                    else
                    {
                        s.Time = -1f;
                        s.Level = level;
                    }
                    if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_SetLiquidLevel.Prefix:28", 2.0, $"Patch_SetLiquidLevel.Prefix: returns true (line 28) - inputs (__instance={__instance}, __args={__args})"); }
                    return true;
                }

                // fixedTime is the same for every call in one physics step, so stamps from that
                // step compare equal.
                float now = UnityEngine.Time.fixedTime;
                float stamp = water ? s.WaterTime : s.Time;
                float cur = water ? s.WaterLevel : s.Level;
                // Example: in one step, one surface sends 5.2 and another sends 4.8; the 4.8 call
                // is dropped, while 5.6 or an equal 5.2 would pass and restamp. Inside an update,
                // an exit level is dropped the same way if a higher level was already set in that
                // step.
                if (UnityEngine.Mathf.Approximately(stamp, now) && cur > level) { if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_SetLiquidLevel.Prefix:32", 2.0, $"Patch_SetLiquidLevel.Prefix: returns false (line 32) - inputs (__instance={__instance}, __args={__args})"); } return false; }
                if (water)
                {
                    s.WaterTime = now;
                    s.WaterLevel = level;
                }
                else
                {
                    s.Time = now;
                    s.Level = level;
                }
                if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_SetLiquidLevel.Prefix:34", 2.0, $"Patch_SetLiquidLevel.Prefix: returns true (line 34) - inputs (__instance={__instance}, __args={__args})"); }
                return true;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(LiquidSurface), "UpdateFloaters")]
        private static class Patch_UpdateFloaters
        {
            // Purge stale entries and adopt submerged characters before the floater
            // update, so it reads the current set. The finalizer clears the update flag
            // again if an exception escaped.
            private static void Prefix(LiquidSurface __instance)
            {
                if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_LiquidSurfaceUpdate.Prefix", 2.0, $"Patch_LiquidSurfaceUpdate.Prefix: purging stale entries of surface={__instance}"); }
                // The flag stays false during PurgeStale and AdoptSubmerged, so any exit level
                // they cause is applied at once; it becomes true only for the original update.
                _inUpdate = false;
                try
                {
                    TarPitTracking.PurgeStale(__instance);
                    TarPitTracking.AdoptSubmerged(__instance);
                }
                catch (System.Exception e)
                {
                    // The exception is swallowed, so the original UpdateFloaters still runs and
                    // the flag is still set.
                    if (Core.RuleLog.IsOn()) { ModLog.Warn($"PurgeStale: {e.Message}"); }
                }
                _inUpdate = true;
            }

            /// <summary>
            /// A Harmony finalizer runs after the original method even when it throws, so the flag
            /// cannot stay true.
            /// </summary>
            private static void Finalizer() { _inUpdate = false; }
        }

        [HarmonyLib.HarmonyPatch(typeof(LiquidSurface), "OnTriggerEnter")]
        private static class Patch_OnTriggerEnter
        {
            private static bool Prefix(LiquidSurface __instance, object[] __args)
            {
                if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_OnTriggerEnter.Prefix", 2.0, $"Patch_OnTriggerEnter.Prefix(__instance={__instance}, __args={__args})"); }
                // A missing argument or a non-Collider reaches AllowEnter as null; a false result
                // skips the original OnTriggerEnter.
                UnityEngine.Collider other = __args != null && __args.Length > 0 ? __args[0] as UnityEngine.Collider : null;
                bool r = TarPitTracking.AllowEnter(__instance, other);
                if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_OnTriggerEnter.Prefix:62", 2.0, $"Patch_OnTriggerEnter.Prefix: returns {r} (line 62)"); }
                return r;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(LiquidSurface), "OnTriggerExit")]
        private static class Patch_OnTriggerExit
        {
            private static bool Prefix(LiquidSurface __instance, object[] __args)
            {
                if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_OnTriggerExit.Prefix", 2.0, $"Patch_OnTriggerExit.Prefix(__instance={__instance}, __args={__args})"); }
                // Mirrors the enter case, and a false result from AllowExit skips the original
                // OnTriggerExit.
                UnityEngine.Collider other = __args != null && __args.Length > 0 ? __args[0] as UnityEngine.Collider : null;
                bool r = TarPitTracking.AllowExit(__instance, other);
                if (Core.RuleLog.IsOn()) { ModLog.Every("Patch_OnTriggerExit.Prefix:73", 2.0, $"Patch_OnTriggerExit.Prefix: returns {r} (line 73)"); }
                return r;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(LiquidSurface), "OnDestroy")]
        private static class Patch_SurfaceOnDestroy
        {
            private static void Prefix(LiquidSurface __instance)
            {
                if (Core.RuleLog.IsOn()) { ModLog.Verbose($"Patch_LiquidSurfaceDestroy.Prefix: releasing surface={__instance}"); }
                // If releasing throws, Forget is called with the same surface instead; the
                // original OnDestroy runs either way, since this prefix returns void.
                try { TarPitTracking.ReleaseSurface(__instance, null); }
                catch (System.Exception e)
                {
                    if (Core.RuleLog.IsOn()) { ModLog.Warn($"ReleaseSurface: {e.Message}"); }
                    TarPitTracking.Forget(__instance);
                }
            }
        }
    }
}

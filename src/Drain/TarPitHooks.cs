/*
 * Uses Harmony patches on LiquidVolume to keep tar pits in TarPits.All, attach their two drain RPC
 * handlers, and drive per-frame work. Awake records the pit and tries registration. Because the
 * ZDO may not exist yet, Update retries on every frame before it ends expired boosts, runs the
 * refill tick, runs a settle pass at most once a second, and forwards to PoolHooks. OnDestroy
 * clears the pit from every per-pit table and restores its viscosity.
 */
using System;
using System.Collections.Generic;
using DrainTarPit.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    /// <summary>
    ///  Patches on every LiquidVolume: tar pits are tracked, their drain RPCs are
    ///  registered once the ZDO exists, and refill, flow boost and settle passes
    ///  run on Update.
    /// </summary>
    internal static class TarPitHooks
    {
        /// <summary>
        /// Pits whose handlers are already attached, so each view registers its RPCs once.
        /// </summary>
        private static readonly HashSet<LiquidVolume> Registered = new HashSet<LiquidVolume>();

        internal static bool TryRegister(LiquidVolume vol)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"TarPitHooks.TryRegister(vol={vol})"); }
            EnsureRegistered(vol);
            // True only once the handlers are attached. A missing view or ZDO leaves it false
            // until a later call succeeds.
            bool retVal = vol != null && Registered.Contains(vol);
            if (RuleLog.IsOn()) { ModLog.Verbose($"TarPitHooks.TryRegister: returns {retVal} (line 29)"); }
            return retVal;
        }

        private static void EnsureRegistered(LiquidVolume vol)
        {
            if (vol == null || Registered.Contains(vol))
            {
                if (RuleLog.IsOn()) { ModLog.Every("TarPitHooks.EnsureRegistered:34", 2.0, $"TarPitHooks.EnsureRegistered: returns (line 34) - inputs (vol={vol})"); }
                return;
            }
            ZNetView nv = TarPits.Nview(vol);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
            {
                // Awake can run before the ZNetView and ZDO are valid. Retried every
                // Update until both exist.
                ModLog.Verbose("TarPits: RPCs of '" + vol.name + "' not registered yet, " + (nv == null ? "no ZNetView" : "its ZDO does not exist yet") + " (retried every frame)");
                return;
            }
            // The pit is marked before registering, so later frames return at the check above.
            Registered.Add(vol);
            nv.Register<ZPackage>("DTP_Drain", delegate(long sender, ZPackage pkg)
            {
                TarPitDrain.OnDrainRequest(vol, sender, pkg);
            });
            nv.Register<ZPackage>("DTP_Drained", delegate(long sender, ZPackage pkg)
            {
                TarPitDrain.OnDrained(vol, sender, pkg);
            });
            // Other handlers can attach their own RPCs to the same view. The count they return is
            // used only for the log.
            int hooked = PoolHooks.RaiseRegister(vol, nv);
            ModLog.Verbose("TarPits: RPCs registered on '" + vol.name + "' @ " + vol.transform.position.ToString("0") + (hooked > 0 ? " (+ " + hooked + " pool handler(s))" : ""));
        }

        [HarmonyPatch(typeof(LiquidVolume), "GetSurface", new Type[] { typeof(Vector3) })]
        private static class Patch_GetSurface
        {
            // Outside the pit's grid a tar pit reports no surface (-10000).
            private static void Postfix(LiquidVolume __instance, Vector3 p, ref float __result)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Patch_GetSurface.Postfix", 2.0, $"Patch_GetSurface.Postfix(__instance={__instance}, p={p}, __result={__result})");
                }
                // Only tar pits are changed, and only for points outside their grid. Points inside
                // keep the original result.
                if (!TarPits.IsLiquid(__instance))
                {
                    if (RuleLog.IsOn()) { ModLog.Every("Patch_GetSurface.Postfix:21", 2.0, $"Patch_GetSurface.Postfix: returns (line 21) - inputs (__instance={__instance}, p={p}, __result={__result})"); }
                    return;
                }
                if (!TarPits.InGrid(__instance, TarPits.ToGrid(__instance, p)))
                {
                    __result = -10000f;
                }
            }
        }

        [HarmonyPatch(typeof(LiquidVolume), "Awake")]
        private static class Patch_Awake
        {
            private static void Postfix(LiquidVolume __instance)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Patch_Awake.Postfix", 2.0, $"Patch_Awake.Postfix(__instance={__instance})");
                }
                if (!TarPits.IsLiquid(__instance))
                {
                    if (RuleLog.IsOn()) { ModLog.Every("Patch_Awake.Postfix:32", 2.0, $"Patch_Awake.Postfix: returns (line 32) - inputs (__instance={__instance})"); }
                    return;
                }
                // The check keeps TarPits.All free of duplicates when Awake runs more than once.
                if (!TarPits.All.Contains(__instance))
                {
                    TarPits.All.Add(__instance);
                }
                EnsureRegistered(__instance);
            }
        }

        [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
        private static class Patch_OnDestroy
        {
            private static void Prefix(LiquidVolume __instance)
            {
                // Runs before the original OnDestroy. It drops the volume from every per-pit set
                // and dictionary, and the forced unboost writes its base viscosity back first.
                TarPits.All.Remove(__instance);
                Registered.Remove(__instance);
                TarPitDrain.RefillTimers.Remove(__instance);
                TarPitSettle.SettleTimers.Remove(__instance);
                TarPitFlow.UnboostIfDone(__instance, true);
                PoolHooks.RaiseDestroyed(__instance);
            }
        }

        /// <summary>
        ///  Per frame: register, end the flow boost, refill tick and settle.
        /// </summary>
        [HarmonyPatch(typeof(LiquidVolume), "Update")]
        private static class Patch_Update
        {
            private static void Postfix(LiquidVolume __instance)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Patch_Update.Postfix", 2.0, $"Patch_Update.Postfix(__instance={__instance})");
                }
                if (!TarPits.IsLiquid(__instance))
                {
                    if (RuleLog.IsOn()) { ModLog.Every("Patch_Update.Postfix:50", 2.0, $"Patch_Update.Postfix: returns (line 50) - inputs (__instance={__instance})"); }
                    return;
                }
                EnsureRegistered(__instance);
                // The lookup is skipped entirely while no pit is boosted.
                if (TarPitFlow.Boosted.Count > 0)
                {
                    TarPitFlow.UnboostIfDone(__instance, false);
                }
                // Called every frame; RefillTick does its own owner check and 2 s batching.
                TarPitDrain.RefillTick(__instance, Time.deltaTime);
                // A missing entry reads as 0, so a new pit settles on its first frame.
                TarPitSettle.SettleTimers.TryGetValue(__instance, out var t);
                if (Time.time >= t)
                {
                    TarPitSettle.SettleTimers[__instance] = Time.time + 1f; // one settle pass a second per pit
                    TarPitSettle.SettleFloaters(__instance);
                }
                // PoolHooks gets its per-frame call after this mod's own work, for every tar pit.
                PoolHooks.RaiseUpdate(__instance);
            }
        }
    }
}

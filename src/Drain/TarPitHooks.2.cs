using System.Collections.Generic;
using DrainTarPit.Building;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // Harmony hooks on a pit's LiquidVolume: the surface is confined to the grid, the drain
    // RPCs get registered, and every frame the viscosity boost, the refill and the settling
    // of floaters are looked after.
    internal static class TarPitHooks
    {
        // Pits whose RPCs are registered; EnsureRegistered is also called every frame from Update.
        private static readonly HashSet<LiquidVolume> Registered = new HashSet<LiquidVolume>();

        internal static bool TryRegister(LiquidVolume vol)
        {
            EnsureRegistered(vol);
            return vol != null && Registered.Contains(vol);
        }

        // Outside its grid a pit has no surface.
        [HarmonyPatch(typeof(LiquidVolume), nameof(LiquidVolume.GetSurface), new System.Type[] { typeof(Vector3) })]
        private static class Patch_GetSurface
        {
            private static void Postfix(LiquidVolume __instance, Vector3 p, ref float __result)
            {
                if (!TarPits.IsLiquid(__instance)) return;
                Vector2 g = TarPits.ToGrid(__instance, p);
                if (!TarPits.InGrid(__instance, g))
                    __result = -10000f;
            }
        }

        [HarmonyPatch(typeof(LiquidVolume), "Awake")]
        private static class Patch_Awake
        {
            private static void Postfix(LiquidVolume __instance)
            {
                if (!TarPits.IsLiquid(__instance)) return;
                if (!TarPits.All.Contains(__instance)) TarPits.All.Add(__instance);
                EnsureRegistered(__instance);
            }
        }

        // Registers the drain RPCs on the pit's ZNetView once its ZDO exists.
        private static void EnsureRegistered(LiquidVolume vol)
        {
            if (vol == null || Registered.Contains(vol)) return;

            ZNetView nv = TarPits.Nview(vol);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
            {
                // Verbose only: Update calls this every frame until the ZDO exists, on a fresh
                // pit that is normal for a short time and not an error.
                ModLog.Verbose("TarPits: RPCs of '" + vol.name + "' not registered yet, " +
                    (nv == null ? "no ZNetView" : "its ZDO does not exist yet") +
                    " (retried every frame)");
                return; // retried from Update
            }

            Registered.Add(vol);
            nv.Register<ZPackage>("DTP_Drain", (sender, pkg) =>
                TarPitDrain.OnDrainRequest(vol, sender, pkg));
            nv.Register<ZPackage>("DTP_Drained", (sender, pkg) =>
                TarPitDrain.OnDrained(vol, sender, pkg));
            // Pool handlers register here too
            int extra = PoolHooks.RaiseRegister(vol, nv);
            ModLog.Verbose("TarPits: RPCs registered on '" + vol.name + "' @ " +
                vol.transform.position.ToString("0") +
                (extra > 0 ? " (+ " + extra + " pool handler(s))" : ""));
        }

        // A destroyed pit is forgotten everywhere.
        [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
        private static class Patch_OnDestroy
        {
            private static void Prefix(LiquidVolume __instance)
            {
                TarPits.All.Remove(__instance);
                Registered.Remove(__instance);
                TarPitDrain.RefillTimers.Remove(__instance);
                TarPitSettle.SettleTimers.Remove(__instance);
                TarPitFlow.UnboostIfDone(__instance, true);
                PoolHooks.RaiseDestroyed(__instance);
            }
        }

        // Once per frame: register if not done yet, end a boost that ran out, refill, and once
        // a second let floaters settle.
        [HarmonyPatch(typeof(LiquidVolume), "Update")]
        private static class Patch_Update
        {
            private static void Postfix(LiquidVolume __instance)
            {
                if (!TarPits.IsLiquid(__instance)) return;
                EnsureRegistered(__instance);

                if (TarPitFlow.Boosted.Count > 0) TarPitFlow.UnboostIfDone(__instance, false);
                TarPitDrain.RefillTick(__instance, Time.deltaTime);

                // Lets things grounded on the level slide off a dug-open spot onto the flat
                // surface. Checked per second, never per frame.
                float due;
                TarPitSettle.SettleTimers.TryGetValue(__instance, out due);
                if (Time.time >= due)
                {
                    TarPitSettle.SettleTimers[__instance] = Time.time + 1f;
                    TarPitSettle.SettleFloaters(__instance);
                }
                PoolHooks.RaiseUpdate(__instance);
            }
        }
    }
}

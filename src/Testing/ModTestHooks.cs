/*
 * Exposes the mod's test-lab hooks under ids starting with "draintarpit.", with each attribute id
 * naming one hook.
 */
using DrainTarPit.Bootstrap;
using HarmonyLib;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Testing
{
    // Test lab hooks, found by their hook ids.
    internal static class ModTestHooks
    {
        [TestHook("draintarpit.arena")]
        private static string Arena() => TestArena.MovePlayer();

        [TestHook("draintarpit.featureRunning")]
        private static bool FeatureRunning(string id)
        {
            // With no current ModInstaller the hook answers false instead of throwing.
            ModInstaller installer = ModInstaller.Current;
            return installer != null && installer.Features.IsRunning(id);
        }

        /// <summary>
        /// Uses the same mod id as HubTabs, so passing "settings" checks that page's tab.
        /// </summary>
        [TestHook("draintarpit.tabRegistered")]
        private static bool TabRegistered(string id) => KyHub.HasTab("com.velvemex.DrainTarPit", id);

        [TestHook("draintarpit.selftest")]
        private static string SelfTest() => TestLabSupport.RunInGameTests(typeof(InGameTests), true);
    }
}

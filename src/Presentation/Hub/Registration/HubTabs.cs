/*
 * Registers and removes the mod's page in the KydlCore hub: a title and one Settings tab. The page
 * is addressed by the mod id and each tab by its id.
 */
using BepInEx.Configuration;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Common;
using UnityEngine;
using DrainTarPit.Core;

namespace DrainTarPit.Presentation.Hub.Registration
{
    // The mod's page in the hub: one Settings tab listing the config entries.
    internal static class HubTabs
    {
        internal const string SettingsId = "settings";

        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle("com.velvemex.DrainTarPit", "Drain Tar Pit", null);
            // The tab gets a callback that lists the entries of the given config, not a fixed copy
            // of them.
            KyTab settings = KyHub.AddTab("com.velvemex.DrainTarPit", SettingsId, "Settings", () => KyHub.ConfigEntries(config), 0);
            ModLog.Verbose("HubTabs: settings tab " + (settings != null ? "registered" : "FAILED"));
            return settings != null;
        }

        internal static bool UnregisterModPage()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"HubTabs.UnregisterModPage: tab present before={KyHub.HasTab("com.velvemex.DrainTarPit", SettingsId)}");
            KyHub.RemoveTab("com.velvemex.DrainTarPit", SettingsId);
            // Success means the tab is gone afterwards, so removing a tab that was never added
            // also returns true.
            bool result = !KyHub.HasTab("com.velvemex.DrainTarPit", SettingsId);
            if (RuleLog.IsOn()) ModLog.Verbose($"HubTabs.UnregisterModPage: returns {result} (line 24)");
            return result;
        }
    }
}

/*
 * Registers the mod's hub page, a title plus one Settings tab listing the config entries, and
 * removes that tab again.
 */
using KydlCore.Features.Hub.Contracts;
using BepInEx.Configuration;
using DrainTarPit.Common;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace DrainTarPit.Presentation.Hub.Registration
{
    /// <summary>
    /// DrainTarPit's Mod Page: the title and a Settings tab showing the mod's
    /// config entries.
    /// </summary>
    internal static class HubTabs
    {
        internal const string SettingsId = "settings";

        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle(ModInfo.Guid, "Drain Tar Pit", null);
            // The tab gets a delegate rather than a prebuilt list, so the entries are read from
            // the config whenever the hub invokes it.
            KyTab settingsTab = KyHub.AddTab(ModInfo.Guid, SettingsId, "Settings",
                delegate { return KyHub.ConfigEntries(config); },
                0);
            ModLog.Verbose("HubTabs: settings tab " + (settingsTab != null ? "registered" : "FAILED"));
            return settingsTab != null;
        }

        internal static bool UnregisterModPage()
        {
            KyHub.RemoveTab(ModInfo.Guid, SettingsId);
            // Success is judged by asking the hub afterwards, so a tab that was already absent
            // also counts as removed.
            return !KyHub.HasTab(ModInfo.Guid, SettingsId);
        }
    }
}

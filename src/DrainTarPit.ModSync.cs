/*
 * Registers the mod once with KyNetwork. It also offers helpers that hand single or admin-only
 * config entries to that registration, so the server decides their values.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.ServerSync;

namespace DrainTarPit
{
    // Every pump on the server has to behave the same for everyone: the shared settings are decided by
    // the server and the mod is required on every player.
    internal static class ModSync
    {
        /// <summary>
        /// This is built in the static initializer, so registration happens the first time anything
        /// touches ModSync, before Start runs.
        /// </summary>
        public static readonly ConfigSync Sync = KyNetwork.Register(
            "com.velvemex.DrainTarPit", "DrainTarPit", "2.0.2", KyNetworkLevel.Mod);

        public static void Start()
        {
            ModLog.Verbose($"ModSync.Start: network check active for {Sync.Name} {Sync.CurrentVersion} (required on every player: {Sync.ModRequired})");
        }

        // A setting whose value the server decides.
        public static ConfigEntry<T> Share<T>(ConfigEntry<T> entry)
        {
            ConfigEntry<T> shared = KyNetwork.Share(Sync, entry);
            // The version in this message is a separate literal from the one passed to Register,
            // so change both together.
            ModLog.Verbose($"ModSync.Share: [{entry.Definition.Section}] {entry.Definition.Key} is decided by the server (mod version 2.0.2)");
            return shared;
        }

        // Shares the config's admin-only settings; returns how many there are.
        public static int ShareAdminOnly(ConfigFile config)
        {
            int count = KyNetwork.ShareAdminOnly(Sync, config);
            ModLog.Verbose($"ModSync.ShareAdminOnly: {count} admin-only setting(s) decided by the server");
            return count;
        }
    }
}

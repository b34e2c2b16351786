/*
 * Brings the mod up and down. Install registers the Mod page tab and adds the mod's feature to a
 * FeatureRegistry, then refreshes the registry only if both steps succeeded. Uninstall stops every
 * feature and removes the tab. The static Current points at the installer that last ran Install,
 * and Uninstall clears it only if it still points at that installer.
 */
using BepInEx.Configuration;
using DrainTarPit.Core;
using DrainTarPit.Presentation.Hub.Registration;
using KydlCore.Common;
using KydlCore.Core;

namespace DrainTarPit.Bootstrap
{
    /// Installs the mod's IFeature components and the Mod page tab.
    internal sealed class ModInstaller
    {
        private readonly ConfigFile _config;

        internal ModInstaller(ConfigFile config)
        {
            _config = config;
            Features = new FeatureRegistry(line => ModLog.Verbose(line));
        }

        internal static ModInstaller Current { get; private set; }
        internal FeatureRegistry Features { get; }

        internal bool Install()
        {
            // Current is set before anything can fail, so it refers to this installer even when
            // Install returns false.
            Current = this;
            var tabOk = HubTabs.RegisterModPage(_config);

            var allOk = true;
            foreach (var feature in new IFeature[] { new DrainTarPitFeature() })
            {
                var added = Features.Add(feature);
                if (!added.IsSuccess) { allOk = false; ModLog.Error($"ModInstaller: {added.Reason}"); }
            }

            // & binds tighter than &&, so Refresh runs only when the tab and every feature
            // registered.
            var installed = tabOk & allOk && Refresh();
            if (RuleLog.IsOn()) ModLog.Verbose($"ModInstaller.Install: returns {installed} (line 39)");
            return installed;
        }

        internal bool Refresh()
        {
            var result = Features.Refresh();

            // Only PartialFailure earns a warning; any other result is logged at verbose level,
            // and the return value is just IsSuccess.
            if (result.Status == ResponseStatus.PartialFailure)
                ModLog.Warn($"ModInstaller: {result.Reason}");
            else
                ModLog.Verbose($"ModInstaller: refresh - {result}");

            var ok = result.IsSuccess;
            if (RuleLog.IsOn()) ModLog.Verbose($"ModInstaller.Refresh: returns {ok} (line 54)");
            return ok;
        }

        internal bool Uninstall()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ModInstaller.Uninstall: this is the current installer={ReferenceEquals(Current, this)}");
            var result = Features.StopAll();

            // The tab is removed even when stopping the features failed.
            var unregistered = HubTabs.UnregisterModPage();

            // Cleared only while it still refers to this instance, so a newer installer stays
            // current.
            if (ReferenceEquals(Current, this)) Current = null;

            var ok = result.IsSuccess & unregistered;
            if (RuleLog.IsOn()) ModLog.Verbose($"ModInstaller.Uninstall: returns {ok} (line 67)");
            return ok;
        }
    }
}

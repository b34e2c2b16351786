/*
 * Installs the mod by registering its hub page and one DrainTarPit feature into a verbosely
 * logging FeatureRegistry, then reconciling that registry through Refresh. Install publishes the
 * instance as Current; Uninstall stops every feature, unregisters the page and clears Current only
 * while it still refers to this instance.
 */
using BepInEx.Configuration;
using DrainTarPit.Presentation.Hub;
using DrainTarPit.Presentation.Hub.Registration;
using KydlCore.Common;
using KydlCore.Core;

namespace DrainTarPit.Bootstrap {
  internal sealed class ModInstaller {
    private readonly ConfigFile _config;

    internal static ModInstaller Current { get; private set; }
    internal FeatureRegistry Features { get; }

    internal ModInstaller(ConfigFile config) {
      _config = config;
      Features = new FeatureRegistry(line => ModLog.Verbose(line));
    }

    /// Registers the mod's hub page and its feature, then reconciles them.
    internal bool Install() {
      Current = this;
      bool hubOk = HubTabs.RegisterModPage(_config);
      bool featuresOk = true;
      DrainTarPitFeature feature = new DrainTarPitFeature();
      OperationResponse<int> added = Features.Add(feature);
      if (!added.IsSuccess) { featuresOk = false; ModLog.Error("ModInstaller: " + added.Reason); }
      // Because & binds tighter than &&, Refresh runs only when both the hub page and the feature
      // were registered; any failure skips reconciliation.
      return hubOk & featuresOk && Refresh();
    }

    /// Re-reconciles after a live setting edit; a Partial pass is logged, not fatal.
    internal bool Refresh() {
      OperationResponse<int> result = Features.Refresh();
      // A Partial status is only warned here; the return value still follows IsSuccess.
      if (result.Status == ResponseStatus.Partial) ModLog.Warn("ModInstaller: " + result.Reason);
      else ModLog.Verbose("ModInstaller: refresh - " + result.ToString());
      return result.IsSuccess;
    }

    internal bool Uninstall() {
      OperationResponse<int> stopped = Features.StopAll();
      bool hubRemoved = HubTabs.UnregisterModPage();
      if (ReferenceEquals(Current, this)) Current = null;
      return stopped.IsSuccess & hubRemoved;
    }
  }
}

using DrainTarPit.Building;
using DrainTarPit.Common;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace DrainTarPit
{
    /// <summary>
    /// Plain decision functions kept separate from the orchestration so they stay
    /// unit-testable.
    /// </summary>
    internal static class Functions
    {
        /// <summary>
        /// On only when EnableAll and the feature's own switch are both on.
        /// </summary>
        internal static bool IsOn(bool enableAll, bool own)
        {
            return enableAll && own;
        }
    }

    /// <summary>
    /// The drain/pump building feature with the standard feature off-switch:
    /// EnableAll plus Building, Drain or Effects on.
    /// </summary>
    internal sealed class DrainTarPitFeature : KydlCore.Core.IFeature
    {
        internal const string FeatureId = "draintarpit";
        internal static bool Running { get; private set; }
        public string Id { get { return FeatureId; } }
        public bool IsEnabled()
        {
            return Functions.IsOn(ModSettings.EnableAll != null && ModSettings.EnableAll.Value,
                (ModSettings.BuildingEnable != null && ModSettings.BuildingEnable.Value) ||
                (ModSettings.DrainEnable != null && ModSettings.DrainEnable.Value) ||
                (ModSettings.EffectsEnable != null && ModSettings.EffectsEnable.Value));
        }
        public bool Start()
        {
            Running = true;
            ModLog.Verbose("DrainTarPitFeature: started");
            return Running;
        }
        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("DrainTarPitFeature: stopped");
            return !Running;
        }
    }
}

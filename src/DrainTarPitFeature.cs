/*
 * Reports the mod to the KydlCore feature system as one feature with the id "draintarpit". It
 * keeps a static Running flag that Start sets and Stop clears.
 */
using DrainTarPit.Core;
using KydlCore.Common;
using KydlCore.Core;

namespace DrainTarPit
{
    // The mod as one feature: enabled while the mod and at least one of its parts are switched on.
    internal sealed class DrainTarPitFeature : IFeature
    {
        internal const string FeatureId = "draintarpit";
        /// <summary>
        /// The flag is static, so every instance of the feature shares it.
        /// </summary>
        internal static bool Running { get; private set; }
        public string Id => FeatureId;

        public bool IsEnabled()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"DrainTarPitFeature.IsEnabled: enable mod={ModSettings.EnableMod != null && ModSettings.EnableMod.Value}");
            // Entries that are still null, as before the settings are bound, count as off, so
            // IsEnabled returns false then instead of throwing.
            bool enableAll = ModSettings.EnableMod != null && ModSettings.EnableMod.Value;
            // For example, EnableMod on with Building, Drain and Effects all off gives IsOn(true,
            // false), so the feature stays disabled.
            bool anyFeature = (ModSettings.BuildingEnable != null && ModSettings.BuildingEnable.Value)
                              || (ModSettings.DrainEnable != null && ModSettings.DrainEnable.Value)
                              || (ModSettings.EffectsEnable != null && ModSettings.EffectsEnable.Value);
            bool result = Functions.IsOn(enableAll, anyFeature);
            if (RuleLog.IsOn()) ModLog.Verbose($"DrainTarPitFeature.IsEnabled: returns {result} (line 28)");
            return result;
        }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose($"DrainTarPitFeature: started (running={Running})");
            // The result reads the flag that was just set, so Start, like Stop, always reports
            // success.
            bool success = Running;
            if (RuleLog.IsOn()) ModLog.Verbose($"DrainTarPitFeature.Start: returns {success} (line 35)");
            return success;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose($"DrainTarPitFeature: stopped (running={Running})");
            bool success = !Running;
            if (RuleLog.IsOn()) ModLog.Verbose($"DrainTarPitFeature.Stop: returns {success} (line 42)");
            return success;
        }
    }
}

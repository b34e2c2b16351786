/*
 * Builds setting descriptions that carry an Order tag, so ConfigurationManager, which lists higher
 * Order values first, puts a setting at the top (1000) or the bottom (-1000) of its section. The
 * tag object is found by its class name and field name, not by a compiled reference, so both must
 * stay as they are.
 */
using BepInEx.Configuration;
using DrainTarPit.Core;
using KydlCore.Common;

namespace DrainTarPit
{
    // Tag object for ConfigurationManager's "Order" setting. ConfigurationManager is not
    // compiled against, so the value is set from here.
    internal sealed class ConfigurationManagerAttributes { public int? Order; }

    internal static class ConfigOrder
    {
        public const int FirstOrder = 1000;
        public const int LastOrder = -1000;

        public static ConfigDescription First(string description)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("ConfigOrder.First(description=" + description + ")");
            // Passing null for the acceptable values means the setting gets no range or list
            // check.
            ConfigDescription ret = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder });
            if (RuleLog.IsOn())
                ModLog.Verbose("ConfigOrder.First: returns " + ret + " (line 25)");
            return ret;
        }

        public static ConfigDescription Last(string description)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("ConfigOrder.Last(description=" + description + ")");
            ConfigDescription ret = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
            if (RuleLog.IsOn())
                ModLog.Verbose("ConfigOrder.Last: returns " + ret + " (line 31)");
            return ret;
        }
    }
}

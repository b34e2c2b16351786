/*
 * Combines the master switch with one toggle: the result is true only when both are on, so
 * IsOn(true, false) and IsOn(false, true) are both false.
 */
using DrainTarPit.Core;
using KydlCore.Common;

namespace DrainTarPit
{
    // Whether one toggle is active: the master switch AND that toggle's own switch.
    internal static class Functions
    {
        internal static bool IsOn(bool enableAll, bool own)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose($"Functions.IsOn(enableAll={enableAll}, own={own})");
            bool result = enableAll && own;
            if (RuleLog.IsOn()) RuleLog.Verbose($"Functions.IsOn: returns {result} (line 14)");
            return result;
        }
    }
}

/*
 * Reads a setting from a saved object, with each type using its own test for when the current key
 * counts as unset. A null object always gives false or zero.
 */
using DrainTarPit.Core;
using KydlCore.Common;

namespace DrainTarPit.Drain
{
    // Read the current key first and fall back to the old one.
    internal static class ZdoKeys
    {
        internal static bool Bool(ZDO z, string key, string oldKey)
        {
            // True if either key holds true, so a false under the new key cannot hide a true under
            // the old one.
            return z != null && (z.GetBool(key, false) || z.GetBool(oldKey, false));
        }
        internal static int Int(ZDO z, string key, string oldKey)
        {
            if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Int", 2.0, $"ZdoKeys.Int(z={z}, key={key}, oldKey={oldKey})");
            if (z == null) { if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Int:17", 2.0, $"ZdoKeys.Int: returns 0 (line 17) - inputs (z={z}, key={key}, oldKey={oldKey})"); return 0; }
            // Zero counts as unset, so a stored 0 falls back to the old key, while a negative
            // value is kept.
            int v = z.GetInt(key, 0);
            var result = v != 0 ? v : z.GetInt(oldKey, 0);
            if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Int:19", 2.0, $"ZdoKeys.Int: returns {result} (line 19)");
            return result;
        }
        internal static float Float(ZDO z, string key, string oldKey)
        {
            if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Float", 2.0, $"ZdoKeys.Float(z={z}, key={key}, oldKey={oldKey})");
            if (z == null) { if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Float:25", 2.0, $"ZdoKeys.Float: returns 0f (line 25) - inputs (z={z}, key={key}, oldKey={oldKey})"); return 0f; }
            // Only a positive value counts as set; example: new key -1 and old key 5 returns 5.
            float v = z.GetFloat(key, 0f);
            var result = v > 0f ? v : z.GetFloat(oldKey, 0f);
            if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Float:27", 2.0, $"ZdoKeys.Float: returns {result} (line 27)");
            return result;
        }
        internal static long Long(ZDO z, string key, string oldKey)
        {
            if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Long", 2.0, $"ZdoKeys.Long(z={z}, key={key}, oldKey={oldKey})");
            if (z == null) { if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Long:33", 2.0, "ZdoKeys.Long: returns 0 (line 33)"); return 0L; }
            // Same positive-only test as Float: a zero or negative value under the new key falls
            // back to the old one.
            long v = z.GetLong(key, 0L);
            var result = v > 0L ? v : z.GetLong(oldKey, 0L);
            if (RuleLog.IsOn()) ModLog.Every("ZdoKeys.Long:35", 2.0, $"ZdoKeys.Long: returns {result} (line 35)");
            return result;
        }
    }
}

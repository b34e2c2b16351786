/*
 * Each reader returns a typed ZDO value with a zero default, taking the old key's value only when
 * the current one gives false, zero or, for floats and longs, nothing positive.
 */
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // Reads a ZDO value under its current key, falling back to the key older
    // saves used.
    internal static class ZdoKeys
    {
        internal static bool Bool(ZDO z, string key, string oldKey)
        {
            return z != null && (z.GetBool(key, false) || z.GetBool(oldKey, false));
        }

        internal static int Int(ZDO z, string key, string oldKey)
        {
            if (z == null) return 0;
            int v = z.GetInt(key, 0);
            return v != 0 ? v : z.GetInt(oldKey, 0);
        }

        internal static float Float(ZDO z, string key, string oldKey)
        {
            if (z == null) return 0f;
            float v = z.GetFloat(key, 0f);
            // A negative or zero stored under the current key falls through to the old key, unlike
            // Int, where only zero does.
            return v > 0f ? v : z.GetFloat(oldKey, 0f);
        }

        internal static long Long(ZDO z, string key, string oldKey)
        {
            if (z == null) return 0L;
            long v = z.GetLong(key, 0L);
            return v > 0L ? v : z.GetLong(oldKey, 0L);
        }
    }
}

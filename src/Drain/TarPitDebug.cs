/*
 * Builds the description from a header and, when the position lies inside the volume's grid, adds
 * the depth there and the surface height. The header shows whether the ZDO carries either pool
 * key, the grid size and scale, and whether this peer owns the pool.
 */
using System.Collections.Generic;
using KydlCore.Common;

namespace DrainTarPit.Drain
{
    // A one-line description of a tar pit at a position, for debugging.
    internal static class TarPitDebug
    {
        public static string DescribeAt(LiquidVolume v, UnityEngine.Vector3 p)
        {
            if (Core.RuleLog.IsOn()) { ModLog.Verbose($"TarPitDebug.DescribeAt(v={v}, p={p})"); }
            UnityEngine.Vector2 pos = TarPits.ToGrid(v, p);
            ZNetView nv = TarPits.Nview(v);
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            string head = (z != null && ZdoKeys.Bool(z, "DTP_pool", "TPD_pool") ? "[pump pool] " : "[vanilla] ") +
                "grid " + v.m_width + "x" + v.m_width + "@" + v.m_scale + "m, owner=" + (nv != null && nv.IsValid() && nv.IsOwner());
            if (!TarPits.InGrid(v, pos))
            {
                // Outside the grid there is no depth to read, so only the header and the tracking
                // state are returned.
                string outside = $"{head}, tracks you: {TarPitTracking.Tracks(v, Player.m_localPlayer)}, you are outside its grid";
                if (Core.RuleLog.IsOn()) { ModLog.Verbose($"TarPitDebug.DescribeAt: returns {outside} (line 24)"); }
                return outside;
            }

            List<float> depths;
            float under;
            // The depths are read and sampled inside Hold's using block, which ends when the block
            // is left.
            using (TarPits.Hold(v))
            {
                depths = TarPits.Depths(v);
                // A grid of width w needs (w+1)² depth values, so width 8 needs 81; a null or
                // shorter list gives -1, printed as -1.00.
                under = depths != null && depths.Count >= (v.m_width + 1) * (v.m_width + 1) ? TarPits.DepthAt(v, depths, pos.x, pos.y) : -1f;
            }

            string inside = $"{head}, tracks you: {TarPitTracking.Tracks(v, Player.m_localPlayer)}" +
                $", under you: depth {under:0.00} m, surface y {v.GetSurface(p):0.00} (you y {p.y:0.00})";
            if (Core.RuleLog.IsOn()) { ModLog.Verbose($"TarPitDebug.DescribeAt: returns {inside} (line 26)"); }
            return inside;
        }
    }
}

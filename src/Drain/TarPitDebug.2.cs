using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // Diagnostics: what a pit knows about the spot under the player.
    internal static class TarPitDebug
    {
        // Whether it is a pump pool or vanilla, its grid and ownership, whether the local player
        // is tracked, and the depth and surface under them.
        public static string DescribeAt(LiquidVolume v, Vector3 p)
        {
            Vector2 g = TarPits.ToGrid(v, p);
            ZNetView nv = TarPits.Nview(v);
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            string where = (zdo != null && ZdoKeys.Bool(zdo, "DTP_pool", "TPD_pool")
                ? "[pump pool] " : "[vanilla] ") + "grid " + v.m_width + "x" + v.m_width + "@" + v.m_scale +
                "m, owner=" + (nv != null && nv.IsValid() && nv.IsOwner());

            if (!TarPits.InGrid(v, g))
            {
                return where + ", tracks you: " + TarPitTracking.Tracks(v, Player.m_localPlayer) +
                    ", you are outside its grid";
            }
            float depth;
            using (TarPits.Hold(v))
            {
                var heights = TarPits.Depths(v);
                depth = heights != null && heights.Count >= (v.m_width + 1) * (v.m_width + 1)
                    ? TarPits.DepthAt(v, heights, g.x, g.y)
                    : -1f;
            }
            return where + ", tracks you: " + TarPitTracking.Tracks(v, Player.m_localPlayer) +
                ", under you: depth " + depth.ToString("0.00") + " m, surface y " + v.GetSurface(p).ToString("0.00") +
                " (you y " + p.y.ToString("0.00") + ")";
        }
    }
}

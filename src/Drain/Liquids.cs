/*
 * Decides which liquid a pump intake sits in and how deep the world's water is there. Detect
 * tries, in order, a tar volume near the tip, then a water volume, then the world-wide water level
 * through WaterDepthAt. WaterDepthAt compares the ground height against WaterLevel, which reads
 * ZoneSystem's private field by reflection and falls back to a fixed default. Name turns a
 * detection result into a localized label.
 */
using KydlCore.Common;

namespace DrainTarPit.Drain
{
    // Liquid facts the pump uses itself: valheim owns the water level and ships no
    // accessor, so it is read by reflection.
    internal static class Liquids
    {
        /// <summary>
        /// Returned whenever there is no ZoneSystem instance, the field lookup failed, or reading
        /// the field throws.
        /// </summary>
        private const float DefaultWaterLevel = 30f;
        /// <summary>
        /// Looked up once when the class initializes; if it is null, WaterLevel returns the default
        /// every time.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FWaterLevel = HarmonyLib.AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");

        /// <summary>
        /// Read errors are logged and do not propagate, so callers always get a number.
        /// </summary>
        public static float WaterLevel()
        {
            if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.WaterLevel", 2.0, $"Liquids.WaterLevel: zone system={(ZoneSystem.instance != null)}"); }
            if (ZoneSystem.instance != null && FWaterLevel != null)
            {
                try
                {
                    // The unboxing cast throws if the field does not hold a float, and that is
                    // caught below.
                    float v = (float)FWaterLevel.GetValue(ZoneSystem.instance);
                    if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.WaterLevel:30", 2.0, $"Liquids.WaterLevel: returns {v} (line 30)"); }
                    return v;
                }
                catch (System.Exception e) { ModLog.Verbose($"Liquids.WaterLevel: {e.GetType().FullName}: {e.Message} while reading the water level - using the default {DefaultWaterLevel}"); }
            }

            float r = DefaultWaterLevel;
            if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.WaterLevel:32", 2.0, $"Liquids.WaterLevel: returns {r} (line 32)"); }
            return r;
        }

        // Water depth at an x/z (ground height below the water level). False when there
        // is no water above a meaningful depth (dry land).
        public static bool WaterDepthAt(UnityEngine.Vector3 p, out float depth, out float surfaceY)
        {
            if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.WaterDepthAt", 2.0, $"Liquids.WaterDepthAt(p={p})"); }
            // surfaceY is set before any check, so even a false result carries the water level,
            // while depth stays 0 when there is no zone system.
            surfaceY = WaterLevel();
            depth = 0f;
            if (ZoneSystem.instance == null)
            {
                if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.WaterDepthAt:40", 2.0, $"Liquids.WaterDepthAt: returns false (line 40) - inputs (p={p})"); }
                return false;
            }

            float ground = ZoneSystem.instance.GetGroundHeight(p);
            // Example: water level 30 and ground 27.5 give depth 2.5, and with MinWaterDepth at 1
            // the result is true; ground above the water level makes depth negative.
            depth = surfaceY - ground;
            // The threshold is inclusive, so a depth exactly equal to MinWaterDepth counts as
            // water.
            bool r = depth >= ModSettings.MinWaterDepth.Value;
            if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.WaterDepthAt:43", 2.0, $"Liquids.WaterDepthAt: returns {r} (line 43)"); }
            return r;
        }

        // The liquid under the strainer; None when neither is there to pump.
        public static PumpLiquid Detect(UnityEngine.Vector3 tip)
        {
            if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.Detect", 2.0, $"Liquids.Detect(tip={tip})"); }
            LiquidVolume v;
            float d;
            float s;
            UnityEngine.Vector3 n;
            // Tar is tried first, so it wins where tar and water overlap. The tip must also be no
            // higher than the surface plus StrainerReach: with surface y 10 and reach 0.5, a tip
            // up to y 10.5 passes.
            if (TarPits.TrySampleNear(tip, ModSettings.StrainerSearchRadius.Value, out v, out d, out s, out n, LiquidType.Tar) &&
                d >= ModSettings.MinTarDepth.Value && tip.y <= s + ModSettings.StrainerReach.Value)
            {
                PumpLiquid r = PumpLiquid.Tar;
                if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.Detect:53", 2.0, $"Liquids.Detect: returns {r} (line 53)"); }
                return r;
            }

            // Water volumes are considered only when AllowWater is on, and they pass the same
            // radius, depth and reach checks as tar.
            if (ModSettings.AllowWater.Value &&
                TarPits.TrySampleNear(tip, ModSettings.StrainerSearchRadius.Value, out v, out d, out s, out n, LiquidType.Water) &&
                d >= ModSettings.MinTarDepth.Value && tip.y <= s + ModSettings.StrainerReach.Value)
            {
                PumpLiquid r = PumpLiquid.Water;
                if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.Detect:56", 2.0, $"Liquids.Detect: returns {r} (line 56)"); }
                return r;
            }

            // The last case needs no liquid volume at all. It accepts any spot where the world's
            // water level stands deep enough above the ground.
            if (ModSettings.AllowWater.Value && WaterDepthAt(tip, out d, out s) && tip.y <= s + ModSettings.StrainerReach.Value)
            {
                PumpLiquid r = PumpLiquid.Water;
                if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.Detect:58", 2.0, $"Liquids.Detect: returns {r} (line 58)"); }
                return r;
            }

            PumpLiquid none = PumpLiquid.None;
            if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.Detect:59", 2.0, $"Liquids.Detect: returns {none} (line 59)"); }
            return none;
        }

        public static string Name(PumpLiquid l)
        {
            if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.Name", 2.0, $"Liquids.Name(l={l})"); }
            // Every value other than Water, None included, gets the tar label.
            string r = Loc.T(l == PumpLiquid.Water ? "dtp_liquid_water" : "dtp_liquid_tar");
            if (Core.RuleLog.IsOn()) { ModLog.Every("Liquids.Name:66", 2.0, $"Liquids.Name: returns {r} (line 66)"); }
            return r;
        }
    }
}

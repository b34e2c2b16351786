using System.Reflection;
using DrainTarPit.Building;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    internal static class Liquids
    {
        // ZoneSystem.m_waterLevel is private, so this goes through reflection.
        // If it cannot be read, the default level is used.
        private static readonly FieldInfo FWaterLevel = AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");
        private const float DefaultWaterLevel = 30f;

        // The world's ocean level. World setup sets it like this anyway, but do not depend on that.
        public static float WaterLevel()
        {
            if (ZoneSystem.instance != null && FWaterLevel != null)
            {
                try { return (float)FWaterLevel.GetValue(ZoneSystem.instance); } catch { }
            }
            return DefaultWaterLevel;
        }

        // Ocean at this spot, without needing a "Water" LiquidVolume: it is the same in the
        // whole world. depth is the water column above the seabed.
        public static bool WaterDepthAt(Vector3 p, out float depth, out float surfaceY)
        {
            surfaceY = WaterLevel();
            depth = 0f;
            if (ZoneSystem.instance == null) return false;
            float ground = ZoneSystem.instance.GetGroundHeight(p);
            depth = surfaceY - ground;
            return depth >= ModSettings.MinWaterDepth.Value;
        }

        public static PumpLiquid Detect(Vector3 tip)
        {
            float depth; float surfaceY; Vector3 where;

            if (TarPits.TrySampleNear(tip, ModSettings.StrainerSearchRadius.Value,
                out LiquidVolume v, out depth, out surfaceY, out where, LiquidType.Tar) &&
                depth >= ModSettings.MinTarDepth.Value && tip.y <= surfaceY + ModSettings.StrainerReach.Value)
            {
                return PumpLiquid.Tar;
            }
            if (ModSettings.AllowWater.Value &&
                TarPits.TrySampleNear(tip, ModSettings.StrainerSearchRadius.Value,
                    out v, out depth, out surfaceY, out where, LiquidType.Water) &&
                depth >= ModSettings.MinTarDepth.Value && tip.y <= surfaceY + ModSettings.StrainerReach.Value)
            {
                return PumpLiquid.Water;
            }
            if (ModSettings.AllowWater.Value && WaterDepthAt(tip, out depth, out surfaceY) &&
                tip.y <= surfaceY + ModSettings.StrainerReach.Value)
            {
                return PumpLiquid.Water;
            }
            return PumpLiquid.None;
        }

        public static string Name(PumpLiquid l) => l == PumpLiquid.Water ? Loc.T("dtp_liquid_water") : Loc.T("dtp_liquid_tar");
    }
}

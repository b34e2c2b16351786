using System;
using System.Collections.Generic;
using BepInEx;
using DrainTarPit.Building;
using DrainTarPit.Common;
using DrainTarPit.Drain;
using DrainTarPit.Presentation;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;


namespace DrainTarPit
{
    /// <summary>
    /// The look of a pumped liquid: a body colour and a glow colour.
    /// <see cref="Game"/> is the game's own water blue (0.3, 0.55, 0.72, 1) with no glow.
    /// </summary>
    internal struct WaterColour
    {
        public string Key;
        public Color Body;
        public Color Glow;

        public static WaterColour Game
        {
            get { return new WaterColour { Key = "Game", Body = GameBody, Glow = Color.black }; }
        }

        public override string ToString()
        {
            return Key + " (body " + Body.ToString() + ", glow " + Glow.ToString() + ")";
        }

        public static readonly Color GameBody = new Color(0.3f, 0.55f, 0.72f, 1f);
    }

    /// <summary>
    /// Optional bridge to the shared liquid-volume pools mod (WaterAndTarPools):
    /// hooks that mod fills in when it is installed.
    /// </summary>
    internal static class PoolHooks
    {
        // The pools mod's name once it has announced itself; empty = not installed.
        internal static string PoolsMod = "";

        /// <summary>
        /// Puts pumped liquid into the pool at (source, dest). Set by the pool mod;
        /// null = no pool mod.
        /// </summary>
        internal static Action<Vector3, Vector3, float, PumpLiquid> Deposit;

        /// <summary>
        /// The colour a pumped liquid shows with, answered by the pool mod.
        /// Null = no pool mod, the liquid keeps the game's fixed blue.
        /// </summary>
        internal static Func<DtpPiece, Vector3?, Vector3?, WaterColour> WaterColourFor;

        /// <summary>The pools mod is installed (its name has been set).</summary>
        internal static bool PoolsInstalled => PoolsMod.Length > 0;

        /// <summary>
        /// The colour for a pumped liquid: the pool mod's answer, or the game's
        /// fixed blue when there is no pool mod or the lookup hit a removed object.
        /// </summary>
        internal static WaterColour ColourFor(DtpPiece pump, Vector3? source, Vector3? dest)
        {
            if (WaterColourFor == null)
            {
                ModLog.Verbose("PoolHooks: water colour = the fixed blue (WaterAndTarPools not installed)");
                return WaterColour.Game;
            }
            try { return WaterColourFor(pump, source, dest); }
            catch (MissingReferenceException e)
            {
                ModLog.VerboseWarn("PoolHooks: water colour lookup hit a removed object (" + e.Message + "), fixed blue used");
                return WaterColour.Game;
            }
        }

        internal static event Action<LiquidVolume, ZNetView> VolumeRegister;
        internal static event Action<LiquidVolume> VolumeUpdate;
        internal static event Action<LiquidVolume> VolumeDestroyed;
        internal static int RaiseRegister(LiquidVolume v, ZNetView nv)
        {
            Action<LiquidVolume, ZNetView> h = VolumeRegister;
            if (h == null)
            {
                return 0;
            }

            h(v, nv);
            return h.GetInvocationList().Length;
        }

        internal static int RaiseUpdate(LiquidVolume v)
        {
            Action<LiquidVolume> h = VolumeUpdate;
            if (h == null)
            {
                return 0;
            }

            h(v);
            return 1;
        }

        internal static int RaiseDestroyed(LiquidVolume v)
        {
            Action<LiquidVolume> h = VolumeDestroyed;
            if (h == null)
            {
                return 0;
            }

            h(v);
            return 1;
        }

        // Audio clips, keyed by name (case-insensitive).
        internal static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        // Commands, keyed by name (case-insensitive).
        internal static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Installs all Harmony patches found in an assembly and logs each patched method.
    /// </summary>
    internal static class PatchInstaller
    {
        internal static bool Apply(HarmonyLib.Harmony harmony, System.Reflection.Assembly assembly)
        {
            try
            {
                harmony.PatchAll(assembly);
                int n = 0;
                foreach (System.Reflection.MethodBase m in harmony.GetPatchedMethods())
                {
                    n++;
                    ModLog.Verbose("PatchInstaller: patched " + m.DeclaringType?.ToString() + "." + m.Name);
                }
                ModLog.Verbose("PatchInstaller: Harmony patched " + n + " method(s)");
                return true;
            }
            catch (HarmonyLib.HarmonyException e)
            {
                ModLog.Error("PatchInstaller: Harmony PatchAll failed. " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }
    }
}

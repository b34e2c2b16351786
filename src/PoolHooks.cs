/*
 * Lets the pools mod plug into pumping without a compile-time reference. That mod fills the
 * delegates, dictionaries and event handlers here, and this mod calls through them. When nothing
 * is filled in, ColourFor falls back to the fixed Game colour and the Raise methods return 0.
 */
using System;
using System.Collections.Generic;
using DrainTarPit.Core;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit
{
    // The optional tie-in with WaterAndTarPools with no reference to it: the delegates and events here
    // are filled in when that mod is present. With the mod absent every method below is an empty
    // fall-through and the feature keeps its normal behaviour.
    internal static class PoolHooks
    {
        /// <summary>
        /// PoolsInstalled is derived from this field's length, so setting any non-empty name marks
        /// the pools mod as installed.
        /// </summary>
        internal static string PoolsMod = "";

        internal static bool PoolsInstalled => PoolsMod.Length > 0;

        // (point, direction, volume m3, liquid) -> adds liquid to a pool.
        internal static Action<Vector3, Vector3, float, PumpLiquid> Deposit;

        // Pump + source/discharge Vector3? -> the colour for the volume.
        internal static Func<DtpPiece, Vector3?, Vector3?, WaterColour> WaterColourFor;

        /// <summary>
        /// Both tables look names up ignoring case, so "Splash" and "splash" are the same key.
        /// </summary>
        internal static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

        // Raised when a liquid volume registers, updates or is destroyed; without WaterAndTarPools no
        // one listens.
        internal static event Action<LiquidVolume, ZNetView> VolumeRegister;
        internal static event Action<LiquidVolume> VolumeUpdate;
        internal static event Action<LiquidVolume> VolumeDestroyed;

        /// <summary>
        /// Only MissingReferenceException is caught; any other exception from the colour lookup
        /// reaches the caller.
        /// </summary>
        internal static WaterColour ColourFor(DtpPiece pump, Vector3? source, Vector3? dest)
        {
            // The fixed blue when WaterAndTarPools is not installed, or the colour lookup hits a removed
            // object.
            if (WaterColourFor == null)
            {
                ModLog.Verbose($"PoolHooks.ColourFor: returns {WaterColour.Game} (line 58) - water colour = the fixed blue (WaterAndTarPools not installed), pump={pump != null}");
                return WaterColour.Game;
            }
            try
            {
                WaterColour result = WaterColourFor(pump, source, dest);
                ModLog.Verbose($"PoolHooks.ColourFor: returns {result} (line 59) - asked WaterAndTarPools");
                return result;
            }
            catch (MissingReferenceException e)
            {
                if (RuleLog.IsOn()) ModLog.Warn($"PoolHooks.ColourFor: returns {WaterColour.Game} (line 60) - water colour lookup hit a removed object ({e.GetType().FullName}: {e.Message}), fixed blue used");
                return WaterColour.Game;
            }
        }

        // Returns how many handlers were called.
        internal static int RaiseRegister(LiquidVolume v, ZNetView nv)
        {
            // The handler is copied to a local first, so a handler removed between the null check
            // and the call cannot make the call hit null.
            Action<LiquidVolume, ZNetView> handler = VolumeRegister;
            if (handler == null) return 0;
            handler(v, nv);
            // Counts the subscribed handlers, so two listeners give 2.
            return handler.GetInvocationList().Length;
        }

        internal static int RaiseUpdate(LiquidVolume v)
        {
            Action<LiquidVolume> handler = VolumeUpdate;
            if (handler == null) return 0;
            handler(v);
            // Returns 1 whenever at least one listener exists, however many there are.
            // RaiseDestroyed counts the same way.
            return 1;
        }

        internal static int RaiseDestroyed(LiquidVolume v)
        {
            Action<LiquidVolume> handler = VolumeDestroyed;
            if (handler == null) return 0;
            handler(v);
            return 1;
        }
    }
}

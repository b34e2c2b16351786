/*
 * Multiplies a pit's private viscosity field, through reflection, by PitFlowBoost for
 * PitFlowBoostSeconds after a drain. Boosted maps each boosted pit to a pair: its base viscosity
 * and the Time.time at which the window ends. BoostFlow opens or extends a window. UnboostIfDone
 * writes the base back and drops the entry. SetBaseViscosity changes the base without closing an
 * open window.
 */
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    /// <summary>
    ///  After a drain, the pit's viscosity field is raised for a while so the
    ///  surface levels out faster, and restored when the boost window ends.
    /// </summary>
    internal static class TarPitFlow
    {
        /// <summary>
        /// When this lookup yields null, no method here writes viscosity.
        /// </summary>
        private static readonly FieldInfo FVisc = AccessTools.Field(typeof(LiquidVolume), "m_viscocity");
        internal static readonly Dictionary<LiquidVolume, float[]> Boosted = new Dictionary<LiquidVolume, float[]>();

        internal static void SetBaseViscosity(LiquidVolume v, float value)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"TarPitFlow.SetBaseViscosity(v={v}, value={value})"); }
            if (v == null || FVisc == null || value <= 0f)
            {
                if (RuleLog.IsOn()) { ModLog.Verbose($"TarPitFlow.SetBaseViscosity: returns (line 20) - inputs (v={v}, value={value})"); }
                return;
            }
            // If a boost window is open the live value is the boosted one and must not
            // be replaced by the base: remember the base and apply the boosted value.
            if (Boosted.TryGetValue(v, out var b))
            {
                b[0] = value;
                // The factor is floored at 1, so the applied value never drops below the new base.
                FVisc.SetValue(v, value * Mathf.Max(1f, ModSettings.PitFlowBoost.Value));
            }
            else
            {
                FVisc.SetValue(v, value);
            }
        }

        internal static void BoostFlow(LiquidVolume v)
        {
            if (RuleLog.IsOn()) { ModLog.Every("TarPitFlow.BoostFlow", 2.0, $"TarPitFlow.BoostFlow(v={v})"); }
            float factor = ModSettings.PitFlowBoost.Value;
            float secs = ModSettings.PitFlowBoostSeconds.Value;
            if (FVisc == null || factor <= 1.001f || secs <= 0f)
            {
                if (RuleLog.IsOn()) { ModLog.Every("TarPitFlow.BoostFlow:37", 2.0, $"TarPitFlow.BoostFlow: returns (line 37) - inputs (v={v})"); }
                return;
            }
            // A drain inside an open window keeps the stored base and only moves the end time, so
            // the factor is never applied twice.
            if (!Boosted.TryGetValue(v, out var b))
            {
                float orig = (float)FVisc.GetValue(v);
                // A base of zero or less is not boosted and no entry is made.
                if (orig <= 0f)
                {
                    if (RuleLog.IsOn()) { ModLog.Every("TarPitFlow.BoostFlow:42", 2.0, $"TarPitFlow.BoostFlow: returns (line 42) - inputs (v={v})"); }
                    return;
                }
                Boosted[v] = b = new float[] { orig, 0f };
                FVisc.SetValue(v, orig * factor);
            }
            // Each drain pushes the end to now plus the window. Example: with a 5 s window, drains
            // at 100 and 103 end the boost at 108.
            b[1] = Time.time + secs;
        }

        internal static void UnboostIfDone(LiquidVolume v, bool force)
        {
            if (RuleLog.IsOn()) { ModLog.Every("TarPitFlow.UnboostIfDone", 2.0, $"TarPitFlow.UnboostIfDone(v={v}, force={force})"); }
            // With force set, the end time is ignored, and the base is restored at once.
            if (!Boosted.TryGetValue(v, out var b) || (!force && Time.time < b[1]))
            {
                if (RuleLog.IsOn()) { ModLog.Every("TarPitFlow.UnboostIfDone:53", 2.0, $"TarPitFlow.UnboostIfDone: returns (line 53) - inputs (v={v}, force={force})"); }
                return;
            }
            if (v != null && FVisc != null)
            {
                FVisc.SetValue(v, b[0]);
            }
            // The entry is removed even when no value could be written, so the pit starts fresh on
            // its next boost.
            Boosted.Remove(v);
        }
    }
}

using System.Collections.Generic;
using System.Reflection;
using DrainTarPit.Building;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // How quickly a pit levels out after a drain: the viscosity of the pit (a private field,
    // hence reflection) is raised by PitFlowBoost for PitFlowBoostSeconds after each drain
    // (BoostFlow from TarPitDrain.DrainLocal) and restored afterwards.
    internal static class TarPitFlow
    {
        private static readonly FieldInfo FVisc = AccessTools.Field(typeof(LiquidVolume), "m_viscocity");

        // volume -> { steady state viscosity, game time the boost expires }.
        internal static readonly Dictionary<LiquidVolume, float[]> Boosted = new Dictionary<LiquidVolume, float[]>();

        internal static void SetBaseViscosity(LiquidVolume v, float value)
        {
            if (v == null || FVisc == null || value <= 0f) return;

            float[] mark;
            if (Boosted.TryGetValue(v, out mark))
            {
                mark[0] = value; // restored once the boost runs out
                FVisc.SetValue(v, value * Mathf.Max(1f, ModSettings.PitFlowBoost.Value));
            }
            else FVisc.SetValue(v, value);
        }

        internal static void BoostFlow(LiquidVolume v)
        {
            float factor = ModSettings.PitFlowBoost.Value;
            float seconds = ModSettings.PitFlowBoostSeconds.Value;
            if (FVisc == null || factor <= 1.001f || seconds <= 0f) return;

            float[] mark;
            if (!Boosted.TryGetValue(v, out mark))
            {
                // Without a viscosity of its own there is nothing to boost.
                float orig = (float)FVisc.GetValue(v);
                if (orig <= 0f) return;
                Boosted[v] = mark = new[] { orig, 0f };
                FVisc.SetValue(v, orig * factor);
            }
            mark[1] = Time.time + seconds; // a further drain only extends the boost
        }

        internal static void UnboostIfDone(LiquidVolume v, bool force)
        {
            float[] mark;
            if (!Boosted.TryGetValue(v, out mark) || (!force && Time.time < mark[1])) return;

            if (v != null && FVisc != null) FVisc.SetValue(v, mark[0]);
            Boosted.Remove(v);
        }
    }
}

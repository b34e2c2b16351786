/*
 * Maps pump phases to player clip names and derives the stroke timings for the pump effects from
 * the lengths of those clips. Tap strokes take their up and down times from the push and pull
 * clips, while cycle strokes split the cycle clip's length at a fixed point. Each timing falls
 * back to fixed or configured times when a clip cannot be loaded.
 */
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    // The pump's clip names and stroke times, each stroke timed by its own player clip.
    internal static class PumpClips
    {
        /// <summary>
        /// Up and down times used when the push or pull clip is 0.05 s long or shorter, which
        /// includes a missing clip, since Length returns 0 for it.
        /// </summary>
        private const float FallbackPush = 0.5f;
        private const float FallbackPull = 0.633f;

        /// <summary>
        /// The names match ClipNames in PlayerPumpAnimations; any other phase gives null.
        /// </summary>
        public static string ClipOf(PumpPhase p)
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpClips.ClipOf", 2d, $"PumpClips.ClipOf(p={p})");
            switch (p)
            {
                case PumpPhase.Enter:
                    if (RuleLog.IsOn()) ModLog.Every("PumpClips.ClipOf:15", 2d, $"PumpClips.ClipOf: returns \"pumpenter\" (line 15) - inputs (p={p})");
                    return "pumpenter";
                case PumpPhase.Idle:
                    if (RuleLog.IsOn()) ModLog.Every("PumpClips.ClipOf:16", 2d, $"PumpClips.ClipOf: returns \"pumpidle\" (line 16) - inputs (p={p})");
                    return "pumpidle";
                case PumpPhase.Push:
                    if (RuleLog.IsOn()) ModLog.Every("PumpClips.ClipOf:17", 2d, $"PumpClips.ClipOf: returns \"pumppush\" (line 17) - inputs (p={p})");
                    return "pumppush";
                case PumpPhase.Pull:
                    if (RuleLog.IsOn()) ModLog.Every("PumpClips.ClipOf:18", 2d, $"PumpClips.ClipOf: returns \"pumppull\" (line 18) - inputs (p={p})");
                    return "pumppull";
                case PumpPhase.Cycle:
                    if (RuleLog.IsOn()) ModLog.Every("PumpClips.ClipOf:19", 2d, $"PumpClips.ClipOf: returns \"pumpcycle\" (line 19) - inputs (p={p})");
                    return "pumpcycle";
                case PumpPhase.Exit:
                    if (RuleLog.IsOn()) ModLog.Every("PumpClips.ClipOf:20", 2d, $"PumpClips.ClipOf: returns \"pumpexit\" (line 20) - inputs (p={p})");
                    return "pumpexit";
                default:
                    if (RuleLog.IsOn()) ModLog.Every("PumpClips.ClipOf:22", 2d, $"PumpClips.ClipOf: returns null (line 22) - inputs (p={p})");
                    return null;
            }
        }

        public static float StrokeLength()
        {
            // Push 0.5 s and pull 0.633 s give 1.133 s; with both clips missing, the floor of 0.1
            // s is returned.
            return Mathf.Max(0.1f, PlayerPumpAnimations.Length("pumppush") + PlayerPumpAnimations.Length("pumppull"));
        }

        public static DrainTarPit.Effects.PumpFx.StrokeTiming TapTiming()
        {
            var push = PlayerPumpAnimations.Length("pumppush");
            var pull = PlayerPumpAnimations.Length("pumppull");
            // Each side falls back on its own, so a missing pull clip still leaves the push clip's
            // length in use.
            if (push <= 0.05f || pull <= 0.05f)
                ModLog.Verbose("Pump timing: player clips not found (push " + push.ToString("0.00") + " s, pull " + pull.ToString("0.00") + " s), the pump clip lengths are used");
            return new DrainTarPit.Effects.PumpFx.StrokeTiming
            {
                StartIn = 0f,
                Up = push > 0.05f ? push : FallbackPush,
                Down = pull > 0.05f ? pull : FallbackPull
            };
        }

        /// <summary>
        /// Fraction of the cycle clip at which the stroke reaches the top: a 2 s cycle gives Up
        /// 0.84 s and Down 1.16 s.
        /// </summary>
        private const float CycleTopAt = 0.42f;

        public static DrainTarPit.Effects.PumpFx.StrokeTiming CycleTiming(float startIn)
        {
            var len = PlayerPumpAnimations.Length("pumpcycle");
            // A cycle clip under 0.2 s, a missing one included, is replaced by the
            // CycleStrokeSeconds setting, and that length is split the same way.
            if (len < 0.2f)
            {
                ModLog.Verbose("Pump timing: player cycle clip not found, [Pump] CycleStrokeSeconds " + ModSettings.CycleStrokeSeconds.Value.ToString("0.00") + " s used");
                len = ModSettings.CycleStrokeSeconds.Value;
            }

            return new DrainTarPit.Effects.PumpFx.StrokeTiming
            {
                StartIn = Mathf.Max(0f, startIn),
                Up = len * CycleTopAt,
                Down = len * (1f - CycleTopAt)
            };
        }
    }
}

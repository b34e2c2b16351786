using DrainTarPit.Effects;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    // Maps pump phases to the player's pose clips (pumpenter, pumpidle, pumppush,
    // pumppull, pumpcycle, pumpexit) and derives the stroke timing from their lengths.
    internal static class PumpClips
    {
        // Lengths used if a clip is missing.
        private const float FallbackPush = 0.5f;
        private const float FallbackPull = 0.633f;
        private const float CycleTopAt = 0.42f;    // fraction of the cycle spent before the peak

        public static string ClipOf(PumpPhase p)
        {
            switch (p)
            {
                case PumpPhase.Enter: return "pumpenter";
                case PumpPhase.Idle:  return "pumpidle";
                case PumpPhase.Push:  return "pumppush";
                case PumpPhase.Pull:  return "pumppull";
                case PumpPhase.Cycle: return "pumpcycle";
                case PumpPhase.Exit:  return "pumpexit";
            }
            return null;
        }

        // push + pull in sequence: one complete stroke.
        public static float StrokeLength()
        {
            return Mathf.Max(0.1f, PlayerPumpAnimations.Length("pumppush") + PlayerPumpAnimations.Length("pumppull"));
        }

        // The single stroke: rising over the push, falling over the pull.
        public static PumpFx.StrokeTiming TapTiming()
        {
            float push = PlayerPumpAnimations.Length("pumppush");
            float pull = PlayerPumpAnimations.Length("pumppull");
            if (push <= 0.05f || pull <= 0.05f)
                ModLog.Verbose($"Pump timing: player clips not found (push {push:0.00} s, pull {pull:0.00} s), the pump clip lengths are used");
            return new PumpFx.StrokeTiming
            {
                StartIn = 0f,
                Up = push > 0.05f ? push : FallbackPush,
                Down = pull > 0.05f ? pull : FallbackPull
            };
        }

        // The repeating cycle: one pumpcycle clip is one full stroke, split at
        // CycleTopAt; without the clip the configured stroke length is used.
        public static PumpFx.StrokeTiming CycleTiming(float startIn)
        {
            float cyc = PlayerPumpAnimations.Length("pumpcycle");
            if (cyc < 0.2f)
            {
                ModLog.Verbose($"Pump timing: player cycle clip not found, [Pump] CycleStrokeSeconds {ModSettings.CycleStrokeSeconds.Value:0.00} s used");
                cyc = ModSettings.CycleStrokeSeconds.Value;
            }
            return new PumpFx.StrokeTiming
            {
                StartIn = Mathf.Max(0f, startIn),
                Up = cyc * CycleTopAt,
                Down = cyc * (1f - CycleTopAt)
            };
        }
    }
}

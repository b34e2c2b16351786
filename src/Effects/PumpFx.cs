/*
 * Plays the pump's sounds and visuals on this machine: the stroke sound timed to the handle, the
 * stream and the water splash, and the tar pour sound. Stroke and the two Pour entry points work
 * out every delay once, up front, and hand playback to RunAfter, which runs it at once or
 * schedules it through TarFlow. Clips come from PumpFxSound by key and may still be loading; when
 * one is missing, that part of the effect is left out. Any exception in the effect code goes to
 * Fail, which switches every effect off through the Enabled check, and nothing here turns them
 * back on.
 */
using System;
using BepInEx;
using DrainTarPit.Building;
using DrainTarPit.Core;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DrainTarPit.Effects
{
    /// <summary>
    /// Everything the pump plays: the handle's stroke sound (the pump_up recording, or a procedural
    /// stand-in while it is missing, plus the scratch slices for both directions), the oil_pumped
    /// recording for the pour, the water splash, and the stream itself.
    /// </summary>
    internal static class PumpFx
    {
        private static AudioClip? _stroke;                      // procedural one, made at most once and only when needed
        private static bool _failed;                            // first error is logged and the effects go off
        private static bool _disabled;                          // switched off after an error
        private const float HitLead = 0.08f;                    // the recording's blow is a touch ahead of the bottom

        /// <summary>How much a slice is stretched or shrunk to last as long as its part of the pull:
        /// never faster than this, never slower than that; outside these bounds the pitch is clamped.</summary>
        private const float MinSpeed = 0.85f;
        private const float MaxSpeed = 1.25f;

        /// <summary>True while effects are on and there is a graphics device (not a headless build).</summary>
        private static bool Enabled => !_disabled
            && ModSettings.EffectsOn
            && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// <summary>When this player's arm pull for a stroke begins and how long each half of it takes.</summary>
        internal struct StrokeTiming
        {
            public float StartIn;       // seconds until this player's arm pull for the stroke begins
            public float Up;            // seconds the arm pull rises the handle
            public float Down;          // seconds the arm pull takes to let the handle down again
            /// <summary>
            /// When the handle is back at the bottom, counted from now: StartIn 0.2, Up 0.4 and
            /// Down 0.5 give 1.1 s.
            /// </summary>
            public float BottomAt => StartIn + Up + Down;
            public override string ToString() => $"start in {StartIn:0.00} s, up {Up:0.00} s, down {Down:0.00} s";
        }

        /// <summary>
        /// The stroke sound, timed to the handle: either the whole pump_up recording, or one slice for
        /// each direction of the pull followed by the recording's blow at the bottom.
        /// </summary>
        public static void Stroke(Transform at, StrokeTiming timing)
        {
            // When effects are off or there is no point to play at, nothing is scheduled, droplets
            // included.
            if (!Enabled || at == null)
            {
                ModLog.Verbose("Pump sound: stroke not played (" + (at == null ? "no fx point" : "effects off") + ")");
                return;
            }
            try
            {
                // a few droplets at the fx point
                if (ModSettings.PumpDroplets.Value) PumpFxStream.Droplets(at.position, Vector3.up, 8, 0.6f);

                AudioClip? stroke = PumpFxSound.Clip("pump_up");
                // The procedural clip is built only when the recording is absent and not loading,
                // and it is cached in _stroke. While pump_up is still loading, stroke stays null:
                // no blow plays this stroke, but the scratch slices still can.
                if (stroke == null && !PumpFxSound.Loading("pump_up"))
                    stroke = _stroke != null ? _stroke : (_stroke = PumpFxSound.MakeStroke());    // procedural stand-in while the recording is missing

                // The position is copied now, so delayed callbacks play where the fx point was
                // when the stroke began, even if the transform moves or is gone by then.
                Vector3 pos = at.position;
                // everything is judged here, once, when the stroke starts
                float headStart = timing.StartIn;

                if (!ModSettings.ScratchSounds.Value)
                {
                    // whole clip at its own length
                    ModLog.Verbose($"Pump sound: single pump_up recording (ScratchSounds={ModSettings.ScratchSounds.Value})");
                    // Here the whole clip starts when the pull starts, with no timing to the
                    // bottom.
                    RunAfter(headStart, () => PumpFxSound.Sound(pos, stroke, 1f,
                        ModSettings.SoundTailSeconds.Value, false));
                    if (RuleLog.IsOn()) ModLog.Every("StrokeTiming.Stroke:65", 2.0, $"StrokeTiming.Stroke: returns (line 65) - inputs (at={at}, timing={timing})");
                    return;
                }

                ModLog.Verbose("Pump sound: stroke " + timing);
                // each half of the pull plays its own slice: rising the handle one, falling back the other.
                // The slice is stretched or shrunk so it plays for the length the handle takes.
                Scratch(pos, "pump_scratch_up", headStart, timing.Up);
                // The down slice starts as the up slice's time ends, so the halves run back to
                // back; with the example timing that is up at 0.2 s for 0.4 s, then down at 0.6 s
                // for 0.5 s.
                Scratch(pos, "pump_scratch_down", headStart + timing.Up, timing.Down);

                // PeakTime giving a negative value means no blow was found, which selects the
                // whole-clip branch below.
                float heavyAt = stroke != null ? PumpFxSound.PeakTime(stroke) : -1;   // where the blow is, from the clip's own data
                if (stroke == null)
                {
                    ModLog.Verbose("Pump sound: pump_up not loaded yet, no hit this stroke (clip="
                        + (stroke != null) + ")");
                    // The scratch slices are already scheduled by this point, so only the blow is
                    // missing from this stroke.
                    return;
                }

                // no blow found in the clip: play it whole at the bottom
                if (heavyAt < 0)
                {
                    // Without a known blow, the clip simply starts at the bottom instead of
                    // landing its blow there.
                    RunAfter(timing.BottomAt, () => PumpFxSound.Sound(pos, stroke, 1f,
                        ModSettings.SoundTailSeconds.Value, false));
                    if (RuleLog.IsOn()) ModLog.Every("StrokeTiming.Stroke:75", 2.0, $"StrokeTiming.Stroke: returns (line 75) - inputs (at={at}, timing={timing})");
                    return;
                }
                // the blow is at heavyAt into the clip; play the clip from a touch before that,
                // so it lands at the bottom of the stroke.
                float from = Mathf.Max(0f, heavyAt - HitLead);
                PumpFxSound.Span toBlow = PumpFxSound.Span.Whole;
                toBlow.StartAt = from;      // the recording's own blow, not the bottom
                // Starting the clip (heavyAt - from) seconds before the bottom makes its blow land
                // on it. With heavyAt 0.3 and the bottom at 1.1, from is 0.22 and the clip starts
                // at 1.02 s. With heavyAt 0.05, from clamps to 0 and the clip starts at 1.05 s;
                // either way the blow sounds at 1.1 s.
                RunAfter(Mathf.Max(0f, timing.BottomAt - (heavyAt - from)), () => PumpFxSound.Sound(pos, stroke, 1f,
                    ModSettings.SoundTailSeconds.Value, false, toBlow));
            }
            catch (Exception e)
            {
                ModLog.Warn($"PumpFx: {e.GetType().FullName}: {e.Message} - effects are switched off");
                // After this, Enabled is false, so later strokes stop at the first check.
                Fail(e);
            }
        }

        /// <summary>
        /// One half of the hand pull, played from its own recording. The pitch stretches or shrinks it
        /// to last as long as this half of the pull does, clamped between 0.85 and 1.25 times,
        /// with a short fade at the end.
        /// </summary>
        private static void Scratch(Vector3 pos, string key, float startIn, float seconds)
        {
            AudioClip? clip = PumpFxSound.Clip(key);
            if (clip == null)
            {
                ModLog.Verbose("Pump sound: '" + key + "' " + (PumpFxSound.Loading(key) ? "still loading" : "not available") + ", skipped");
                return;
            }
            if (seconds < 0.05f)        // a pull that takes no time at all, nothing to play
            {
                ModLog.Verbose("Pump sound: '" + key + "' skipped, its part of the stroke is only " + seconds.ToString("0.00") + " s");
                return;
            }
            PumpFxSound.Span span = PumpFxSound.Span.Whole;
            span.StartAt = 0f;          // from the beginning of the slice
            // Pitch is the clip length over the time it must fill: a 0.5 s clip in a 0.4 s half
            // gives 1.25, and a 0.6 s clip gives 1.5, which is clamped to 1.25.
            span.Pitch = Mathf.Clamp(clip.length / seconds, MinSpeed, MaxSpeed);
            // At that pitch, the played part of the clip is seconds × pitch long; in the 0.6 s
            // case EndAt is 0.5, so the clip's last 0.1 s is cut.
            span.EndAt = seconds * span.Pitch;                                      // exactly seconds of the stroke
            // The fade is at most 0.06 s and never more than 30 % of the half: a 0.1 s half gets
            // 0.03 s.
            span.Fade = Mathf.Min(0.06f, seconds * 0.3f);
            RunAfter(startIn, () => PumpFxSound.Sound(pos, clip, 1f, 0f, false, span));
        }

        /// <summary>
        /// The pour there and then - flow, visual and sound - with no waiting. The player's own pump
        /// calls <see cref="PourWhenArrives"/> instead, which waits for the tar they put in to reach it.
        /// </summary>
        public static void Pour(Vector3 pos, Vector3 dir, float volume, PumpLiquid liquid = PumpLiquid.Tar)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"StrokeTiming.Pour(pos={pos}, dir={dir}, volume={volume}, liquid={liquid})");
            // Visual first, then sound, both right away; the visual gets no water colour.
            PourVisual(pos, dir, volume, liquid, null);
            PourSound(pos, liquid);
        }

        /// <summary>The pour once the tar slug reaches the nozzle (right away when there is none to follow):
        /// flow and visual first, then the pour sound with its own offset.</summary>
        public static void PourWhenArrives(DtpPiece pump, Vector3 pos, Vector3 dir, float volume,
            Action? atNozzle = null, PumpLiquid liquid = PumpLiquid.Tar)
        {
            // nothing for the flow to follow means it starts right away
            float t = ModSettings.SyncPour.Value ? TarFlow.ClaimArrival(pump) : -1f;
            // A negative t, whether from ClaimArrival or because SyncPour is off, clamps to 0, so
            // the stream starts at once.
            float eta = Mathf.Max(0f, t);
            // The sound offset is added to the arrival time and then clamped. With t 1.2 and
            // offset −0.3, the visual plays at 1.2 s and the sound at 0.9 s. With no slug and
            // offset 0.2, the visual is now and the sound is at 0.2 s.
            float soundIn = Mathf.Max(0f, eta + ModSettings.PourSoundOffset.Value);

            // water gets its colour from the pool
            WaterColour? style = liquid == PumpLiquid.Water ? PoolHooks.ColourFor(pump, null, pos) : (WaterColour?)null;

            // The water colour was looked up at call time and is carried into the delayed visual;
            // atNozzle runs right after the visual, at the same moment.
            RunAfter(eta, () => { PourVisual(pos, dir, volume, liquid, style); atNozzle?.Invoke(); });
            RunAfter(soundIn, () => PourSound(pos, liquid));
            ModLog.Verbose("Pour: " + (t >= 0
                ? "follows the tar slug, reaches the nozzle in " + t.ToString("0.00") + " s"
                : "no slug to follow, right away"));
        }

        private static void RunAfter(float seconds, Action what)
        {
            if (RuleLog.IsOn()) ModLog.Every("StrokeTiming.RunAfter", 2.0, $"StrokeTiming.RunAfter(seconds={seconds}, what={what})");
            // Delays up to 1 ms run synchronously on the caller's stack, so an exception there
            // reaches the caller's own catch; anything later is handed to TarFlow.Schedule.
            if (seconds <= 0.001f) { what(); return; }
            TarFlow.Schedule(seconds, what);
        }

        /// <summary>The stream out of the nozzle and, for water, the splash where it lands.</summary>
        private static void PourVisual(Vector3 pos, Vector3 dir, float volume, PumpLiquid liquid, WaterColour? style = null)
        {
            // Checked when the visual actually runs; after a delay, effects may have been switched
            // off in the meantime.
            if (!Enabled)
            {
                if (RuleLog.IsOn()) ModLog.Every("StrokeTiming.PourVisual:130", 2.0, $"StrokeTiming.PourVisual: returns (line 130) - inputs (pos={pos}, dir={dir}, volume={volume}, liquid={liquid}, style={style})");
                return;
            }
            try
            {
                // vol is this stroke's share of a full stroke, from 0 to 1: 0.5 with
                // VolumePerStroke 2 gives 0.25, and anything over 2 gives 1; the divisor never
                // drops below 0.01.
                float vol = Mathf.Clamp01(volume / Mathf.Max(0.01f, ModSettings.VolumePerStroke.Value));
                float amount = ModSettings.NozzleFlowAmount.Value;
                // switched off: no liquid and no splash.
                if (amount <= 0.001f) { ModLog.Verbose("Pour: NozzleFlowAmount is 0, no stream (and no splash), amount=" + amount); return; }
                // Stream reports through land where the stream meets the ground and how long the
                // fall takes; the splash below uses both.
                PumpFxStream.Stream(pos, dir, vol, amount, liquid, out StreamLanding land, style);

                // the water splash where it meets the ground, a moment after the stream leaves here
                if (liquid == PumpLiquid.Water) WaterSplashAt(land.Point, land.FallSeconds, vol);
            }
            catch (Exception e) { ModLog.Warn($"PumpFx: {e.GetType().FullName}: {e.Message} - effects are switched off"); Fail(e); }
        }

        /// <summary>The water splash where it lands after the drop, louder for a bigger stroke.</summary>
        private static void WaterSplashAt(Vector3 land, float fall, float frac)
        {
            if (!ModSettings.WaterSplashSound.Value)
            {
                ModLog.Verbose("Pour: water splash off ([Effects] WaterSplashSound=" + ModSettings.WaterSplashSound.Value + ")");
                return;
            }
            AudioClip? clip = PumpFxSound.Clip("water_splash");
            if (clip == null) { ModLog.Verbose("Pour: water_splash " + (PumpFxSound.Loading("water_splash") ? "still loading" : "not available") + ", no splash sound"); return; }
            // Gain rises with stroke size from 0.6 to 1: vol 0.25 gives 0.7.
            float gain = Mathf.Lerp(0.6f, 1f, frac);
            // The fall time plus the configured offset, never negative: a fall of 0.4 with offset
            // −0.1 gives 0.3 s.
            float delay = Mathf.Max(0f, fall + ModSettings.WaterSplashOffset.Value);
            ModLog.Verbose("Pour: water splash at " + land.ToString("0.0") + " in " + delay.ToString("0.00")
                + " s (fall " + fall.ToString("0.00") + " s, offset " + ModSettings.WaterSplashOffset.Value.ToString("0.00") + " s), gain " + gain.ToString("0.00"));
            RunAfter(delay, () => PumpFxSound.SoundWithVolume(land, clip!, ModSettings.WaterSplashVolume.Value, gain, 0f, true));
        }

        /// <summary>Tar coming out: the oil_pumped recording, played whole at the nozzle.
        /// Water has no nozzle sound; its splash plays where it lands.</summary>
        private static void PourSound(Vector3 pos, PumpLiquid liquid)
        {
            if (!Enabled) { if (RuleLog.IsOn()) ModLog.Every("StrokeTiming.PourSound:158", 2.0, $"StrokeTiming.PourSound: returns (line 158) - inputs (pos={pos}, liquid={liquid})"); return; }
            try
            {
                if (liquid == PumpLiquid.Water)
                {
                    ModLog.Verbose($"Pour: no nozzle sound for water (the splash plays where it lands), liquid={liquid}");
            return;
                }     // water has its own splash, where it lands, not a nozzle sound
                if (!ModSettings.TarSplashSound.Value)
                {
            ModLog.Verbose("Pour: tar pour sound off ([Effects] TarSplashSound=" + ModSettings.TarSplashSound.Value + ")");
            return;
                }
                // if the pour recording is there it plays, otherwise no sound is made
                AudioClip? clip = PumpFxSound.Clip("oil_pumped");
                if (clip == null) { if (RuleLog.IsOn()) ModLog.Every("StrokeTiming.PourSound:166", 2.0, $"StrokeTiming.PourSound: returns (line 166) - inputs (pos={pos}, liquid={liquid})"); return; }
                // Plays at once; any delay for the tar pour was already applied by the caller
                // through RunAfter.
                PumpFxSound.Sound(pos, clip, 1f, 0f, true);
            }
            catch (Exception e) { ModLog.Warn($"PumpFx: {e.GetType().FullName}: {e.Message} - effects are switched off"); Fail(e); }
        }

        /// <summary>Read the clips that get reused at once, so the first stroke and the first pour
        /// are not the ones that have to wait for them.</summary>
        public static void Preload()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"StrokeTiming.Preload: enabled={Enabled}");
            if (!Enabled) { if (RuleLog.IsOn()) ModLog.Verbose($"StrokeTiming.Preload: returns (line 176) - when !Enabled: Enabled={Enabled}"); return; }
            // The returned clips are not kept; the calls are made so the clips are fetched now
            // rather than on first use.
            PumpFxSound.Clip("pump_up");
            PumpFxSound.Clip("oil_pumped");
            // the slices each pull plays
            PumpFxSound.Clip("pump_scratch_up");
            PumpFxSound.Clip("pump_scratch_down");
            PumpFxSound.Clip("water_splash");
        }

        private static void Fail(Exception e)
        {
            // Only the first error gets this log line; both flags are set together, and nothing
            // here clears them.
            if (_failed) return;
            _failed = true;
            ModLog.Warn($"Effects disabled after an error: {e.Message}");
            _disabled = true;
        }
    }
}

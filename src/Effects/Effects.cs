using System;
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using FensaroCore.Common;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace DrainTarPit.Effects
{
    /// <summary>
    /// The pump's effects: the stroke sounds (two scratches and the hit at the bottom of the stroke),
    /// the stream leaving the nozzle and its sounds. Any error switches the effects off for the session.
    /// </summary>
    internal static class PumpFx
    {
        // ---- sounds ---------------------------------------------------------------------------
        private static AudioClip _stroke;
        private static bool _disabled;
        private static bool _failed;
        // How long before its loudest point the hit recording is started.
        private const float HitLead  = 0.08f;

        // ---- speed limits for a scratch stretched over its part of the stroke ----------------
        private const float MinSpeed = 0.85f;
        private const float MaxSpeed = 1.25f;

        private static bool Enabled
        {
            get { return !_disabled && ModSettings.EffectsOn && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }
        }

        /// <summary>One pump stroke: the up and down scratches, then the hit when the handle reaches the bottom.</summary>
        public static void Stroke(Transform at, StrokeTiming timing)
        {
            if (!Enabled || at == null)
            {
                ModLog.Verbose("Pump sound: stroke not played (" + (at == null ? "no fx point" : "effects off") + ")");
                return;
            }
            try
            {
                if (ModSettings.PumpDroplets.Value) { PumpFxStream.Droplets(at.position, Vector3.up, 8, 0.6f); }

                AudioClip clip = PumpFxSound.Clip(PumpFxSound.PumpUp);
                if (clip == null && !PumpFxSound.Loading(PumpFxSound.PumpUp))
                {
                    if (_stroke == null) { _stroke = PumpFxSound.MakeStroke(); }
                    clip = _stroke;                                                         // no recording - the synthesised stroke
                }
                Vector3 pos = at.position;

                if (!ModSettings.ScratchSounds.Value)
                {
                    ModLog.Verbose("Pump sound: single pump_up recording (ScratchSounds off)");
                    RunAfter(timing.StartIn, () => PumpFxSound.Sound(pos, clip, 1f, ModSettings.SoundTailSeconds.Value, false));
                    return;
                }

                ModLog.Verbose("Pump sound: stroke " + timing.ToString());
                Scratch(pos, PumpFxSound.ScratchUp, timing.StartIn, timing.Up);
                Scratch(pos, PumpFxSound.ScratchDown, timing.StartIn + timing.Up, timing.Down);

                float peak = clip != null ? PumpFxSound.PeakTime(clip) : -1f;
                if (clip == null)
                {
                    ModLog.Verbose("Pump sound: pump_up not loaded yet, no hit this stroke");
                    return;
                }
                if (peak < 0f)
                {
                    RunAfter(timing.BottomAt, () => PumpFxSound.Sound(pos, clip, 1f, ModSettings.SoundTailSeconds.Value, false));
                    return;
                }

                // start just before the hit's loudest point, so that point lands on the bottom of the stroke
                float startAt = Mathf.Max(0f, peak - HitLead);
                PumpFxSound.Span span = PumpFxSound.Span.Whole;
                span.StartAt = startAt;
                RunAfter(Mathf.Max(0f, timing.BottomAt - (peak - startAt)), () => PumpFxSound.Sound(pos, clip, 1f, ModSettings.SoundTailSeconds.Value, false, span));
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>Plays one scratch over <paramref name="seconds"/>, its speed fitted to that time within MinSpeed..MaxSpeed.</summary>
        private static void Scratch(Vector3 pos, string key, float startIn, float seconds)
        {
            AudioClip clip = PumpFxSound.Clip(key);
            if (clip == null)
            {
                ModLog.Verbose("Pump sound: '" + key + "' " + (PumpFxSound.Loading(key) ? "still loading" : "not available") + ", skipped");
                return;
            }
            if (seconds < 0.05f)
            {
                ModLog.Verbose("Pump sound: '" + key + "' skipped, its part of the stroke is only " + seconds.ToString("0.00") + " s");
                return;
            }
            PumpFxSound.Span span = PumpFxSound.Span.Whole;
            span.StartAt = 0f;
            span.Pitch = Mathf.Clamp(clip.length / seconds, MinSpeed, MaxSpeed);
            span.EndAt = seconds * span.Pitch;                                              // in the clip's own seconds
            span.Fade = Mathf.Min(0.06f, seconds * 0.3f);
            RunAfter(startIn, () => PumpFxSound.Sound(pos, clip, 1f, 0f, false, span));
        }

        public static void Pour(Vector3 pos, Vector3 dir, float volume, PumpLiquid liquid = PumpLiquid.Tar)
        {
            PourVisual(pos, dir, volume, liquid, null);
            PourSound(pos, liquid);
        }

        /// <summary>Pours when the liquid pumped up actually reaches the nozzle (if SyncPour is on), then calls <paramref name="atNozzle"/>.</summary>
        public static void PourWhenArrives(DtpPiece pump, Vector3 pos, Vector3 dir, float volume, Action atNozzle = null, PumpLiquid liquid = PumpLiquid.Tar)
        {
            float arrival = ModSettings.SyncPour.Value ? TarFlow.ClaimArrival(pump) : -1f;
            float visualIn = Mathf.Max(0f, arrival);
            float soundIn = Mathf.Max(0f, visualIn + ModSettings.PourSoundOffset.Value);
            WaterColour? style = liquid == PumpLiquid.Water ? PoolHooks.ColourFor(pump, null, pos) : (WaterColour?)null;

            RunAfter(visualIn, () =>
            {
                PourVisual(pos, dir, volume, liquid, style);
                if (atNozzle != null) { atNozzle(); }
            });
            RunAfter(soundIn, () => PourSound(pos, liquid));
            ModLog.Verbose("Pour: " + (arrival >= 0f ? "follows the tar slug, reaches the nozzle in " + arrival.ToString("0.00") + " s" : "no slug to follow, right away"));
        }

        private static void RunAfter(float seconds, Action what)
        {
            if (seconds <= 0.001f) { what(); return; }
            TarFlow.Schedule(seconds, what);
        }

        private static void PourVisual(Vector3 pos, Vector3 dir, float volume, PumpLiquid liquid, WaterColour? style = null)
        {
            if (!Enabled) { return; }
            try
            {
                float frac = Mathf.Clamp01(volume / Mathf.Max(0.01f, ModSettings.VolumePerStroke.Value));
                float amount = ModSettings.NozzleFlowAmount.Value;
                if (amount <= 0.001f)
                {
                    ModLog.Verbose("Pour: NozzleFlowAmount is 0, no stream (and no splash)");
                    return;
                }
                StreamLanding landing;
                PumpFxStream.Stream(pos, dir, frac, amount, liquid, out landing, style);
                if (liquid == PumpLiquid.Water) { WaterSplashAt(landing.Point, landing.FallSeconds, frac); }
            }
            catch (Exception e) { Fail(e); }
        }

        private static void WaterSplashAt(Vector3 land, float fall, float frac)
        {
            if (!ModSettings.WaterSplashSound.Value)
            {
                ModLog.Verbose("Pour: water splash off ([Effects] WaterSplashSound)");
                return;
            }
            AudioClip clip = PumpFxSound.Clip(PumpFxSound.WaterSplash);
            if (clip == null)
            {
                ModLog.Verbose("Pour: water_splash " + (PumpFxSound.Loading(PumpFxSound.WaterSplash) ? "still loading" : "not available") + ", no splash sound");
                return;
            }
            float gain = Mathf.Lerp(0.6f, 1f, frac);
            float delay = Mathf.Max(0f, fall + ModSettings.WaterSplashOffset.Value);
            ModLog.Verbose("Pour: water splash at " + land.ToString("0.0") + " in " + delay.ToString("0.00") + " s (fall " + fall.ToString("0.00") + " s, offset " + ModSettings.WaterSplashOffset.Value.ToString("0.00") + " s), gain " + gain.ToString("0.00"));
            RunAfter(delay, () => PumpFxSound.SoundWithVolume(land, clip, ModSettings.WaterSplashVolume.Value, gain, 0f, true));
        }

        private static void PourSound(Vector3 pos, PumpLiquid liquid)
        {
            if (!Enabled) { return; }
            try
            {
                if (liquid == PumpLiquid.Water)
                {
                    ModLog.Verbose("Pour: no nozzle sound for water (the splash plays where it lands)");
                    return;
                }
                if (!ModSettings.TarSplashSound.Value)
                {
                    ModLog.Verbose("Pour: tar pour sound off ([Effects] TarSplashSound)");
                    return;
                }
                AudioClip clip = PumpFxSound.Clip(PumpFxSound.OilPumped);
                if (clip == null) { return; }
                PumpFxSound.Sound(pos, clip, 1f, 0f, true);
            }
            catch (Exception e) { Fail(e); }
        }

        public static void Preload()
        {
            if (!Enabled) { return; }
            PumpFxSound.Clip(PumpFxSound.PumpUp);
            PumpFxSound.Clip(PumpFxSound.OilPumped);
            PumpFxSound.Clip(PumpFxSound.ScratchUp);
            PumpFxSound.Clip(PumpFxSound.ScratchDown);
            PumpFxSound.Clip(PumpFxSound.WaterSplash);
        }

        private static void Fail(Exception e)
        {
            if (_failed) { return; }
            _failed = true;
            ModLog.Warn("Effects disabled after an error: " + e.Message);
            _disabled = true;
        }

        /// <summary>When a stroke starts and how long its up and down parts take, in seconds.</summary>
        internal struct StrokeTiming
        {
            public float StartIn;
            public float Up;
            public float Down;

            public float BottomAt { get { return StartIn + Up + Down; } }

            public override string ToString()
            {
                return "start in " + StartIn.ToString("0.00") + " s, up " + Up.ToString("0.00") + " s, down " + Down.ToString("0.00") + " s";
            }
        }
    }

    internal static class PumpFxSound
    {
        // ---- the clips ------------------------------------------------------------------------
        internal const string PumpUp     = "pump_up";
        internal const string OilPumped  = "oil_pumped";
        internal const string ScratchDown = "pump_scratch_down";
        internal const string ScratchUp   = "pump_scratch_up";
        internal const string WaterSplash = "water_splash";

        private static AudioMixerGroup _group;
        private static bool _groupResolved;
        private const string SfxVolParam = "SfxVol";
        private static AudioMixerGroup _dry;
        private static bool _dryResolved;
        private const int Rate = 22050;

        internal static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        /// <summary>clips confirmed absent from the bundle - do not look for them again</summary>
        internal static readonly HashSet<string> NotInBundle = new HashSet<string>();
        /// <summary>clips still being loaded - <c>Clip()</c> returns <c>null</c> for them meanwhile</summary>
        internal static readonly HashSet<string> Pending = new HashSet<string>();
        internal static readonly HashSet<string> Failed  = new HashSet<string>();
        internal static readonly Dictionary<AudioClip, SfxVoice> Voices = new Dictionary<AudioClip, SfxVoice>();
        private static float _volumeOverride = -1f;

        /// <summary>true while <paramref name="key"/> is still being loaded</summary>
        internal static bool Loading(string key) { return Pending.Contains(key); }

        internal static AudioClip Clip(string key)
        {
            AudioClip c;
            if (Clips.TryGetValue(key, out c)) { return c; }

            if (Plugin.Bundle != null && !NotInBundle.Contains(key))
            {
                c = Plugin.Bundle.LoadAsset<AudioClip>("assets/audio/" + key + ".ogg");
                if (c != null) { Clips[key] = c; ModLog.Verbose("Sound '" + key + "' loaded from bundle (" + c.length.ToString("0.00") + " s)"); return c; }
                NotInBundle.Add(key);
            }
            if (PoolHooks.Clips.TryGetValue(key, out c) && c != null) { Clips[key] = c; ModLog.Verbose("Sound '" + key + "' from WaterAndTarPools (" + c.length.ToString("0.00") + " s)"); return c; }

            if (Failed.Add(key)) { ModLog.Verbose("Sound '" + key + "' is not available (not in the bundle" + (key == WaterSplash ? ", WaterAndTarPools not installed" : "") + ")"); }
            return null;
        }

        internal static void Fail(string key, string why) { Pending.Remove(key); Failed.Add(key); ModLog.Warn("Sound '" + key + "' unavailable (" + why + ") - using the synthesised sound."); }

        // ---- the sound-effects mixer group ---------------------------------------------------
        // Taken from one of the game's own sound prefabs, so the mod's sounds follow the game's
        // sound-effects volume like any other effect.
        internal static AudioMixerGroup Group()
        {
            if (_groupResolved) { return _group; }
            if (ZNetScene.instance == null) { return null; }                     // not in a game world yet - retry later
            _groupResolved = true;
            string[] probes = { "sfx_build_hammer_wood", "sfx_wood_break", "sfx_build_hammer_default", "sfx_build_hammer_metal" };
            foreach (string name in probes)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                AudioSource a = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                if (a != null && a.outputAudioMixerGroup != null) { _group = a.outputAudioMixerGroup; break; }
            }
            ModLog.Verbose("Sound: SFX mixer group " + (_group != null ? "'" + _group.name + "' of mixer '" + (_group.audioMixer != null ? _group.audioMixer.name : "?") + "'" : "not found (sounds play without a group)"));
            return _group;
        }

        // ---- the "dry" group (no SFX reverb on our sounds) ----------------------------------
        /// <summary>The mixer's "Effects" group, found through the SFX group's mixer; sounds played
        /// there skip the SFX group's reverb.</summary>
        internal static AudioMixerGroup DryGroup()
        {
            if (_dryResolved) { return _dry; }
            AudioMixerGroup sfx = Group();
            if (sfx == null || sfx.audioMixer == null) { return null; }
            _dryResolved = true;
            try
            {
                AudioMixerGroup[] matches = sfx.audioMixer.FindMatchingGroups("Effects");
                foreach (AudioMixerGroup m in matches)
                {
                    if (m != null && m.name == "Effects") { _dry = m; break; }
                }
            }
            catch (ArgumentException e) { ModLog.VerboseWarn("Sound: Effects group lookup refused: " + e.Message); }
            catch (Exception e) { ModLog.Warn("Sound: Effects group lookup failed, pump sounds keep the SFX reverb: " + e.Message); }
            ModLog.Verbose("Sound: dry group " + (_dry != null ? "'Effects' found, pump sounds play without the SFX reverb" : "NOT found, pump sounds use the SFX group (with its reverb)"));
            return _dry;
        }

        /// <summary>The game's sound-effects volume as a 0..1 gain, read from the mixer's <c>SfxVol</c>
        /// parameter; 1 when it cannot be read.</summary>
        internal static float SfxGain(AudioMixerGroup anyGroup)
        {
            float db;
            if (anyGroup == null || anyGroup.audioMixer == null || !anyGroup.audioMixer.GetFloat(SfxVolParam, out db))
            { ModLog.Verbose("Sound: '" + SfxVolParam + "' not readable, sound-effects volume taken as 100 %"); return 1f; }
            // The mixer reports "no sound" as -80 dB rather than -inf on some Unity versions.
            float gain = db <= -79.9f ? 0f : Mathf.Clamp01(Mathf.Pow(10f, db / 20f));
            ModLog.Verbose("Sound: sound-effects volume " + db.ToString("0.0") + " dB = " + (gain * 100f).ToString("0") + " %");
            return gain;
        }

        // ---- where the sound is in a clip ----------------------------------------------------
        // x: time of the loudest sample (-1 if unknown); y: where the sound starts (first sample at
        // 5 % of the peak, 10 ms earlier), used to skip silence in front of it.
        private static readonly MethodInfo MGetData = typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) });
        internal static readonly Dictionary<AudioClip, Vector2> Analysis = new Dictionary<AudioClip, Vector2>();

        internal static Vector2 Analyze(AudioClip clip)
        {
            Vector2 result;
            if (Analysis.TryGetValue(clip, out result)) { return result; }
            result = new Vector2(-1f, 0f);
            try
            {
                float[] data = new float[clip.samples * clip.channels];
                if (MGetData != null && (bool)MGetData.Invoke(clip, new object[] { data, 0 }))
                {
                    int peakAt = 0;
                    float peak = 0f;
                    for (int i = 0; i < data.Length; i++)
                    {
                        float v = Mathf.Abs(data[i]);
                        if (v > peak) { peak = v; peakAt = i; }
                    }
                    result.x = (peakAt / clip.channels) / (float)clip.frequency;
                    float gate = peak * 0.05f;
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (Mathf.Abs(data[i]) >= gate)
                        {
                            result.y = Mathf.Max(0f, (i / clip.channels) / (float)clip.frequency - 0.01f);
                            break;
                        }
                    }
                }
            }
            catch
            {
                // the clip's data cannot be read - it plays without peak or lead-in
            }
            Analysis[clip] = result;
            return result;
        }

        /// <summary>time of the clip's loudest point in seconds, or -1 if unknown</summary>
        internal static float PeakTime(AudioClip clip) { return Analyze(clip).x; }

        // ---- playing (a 3D source at the pump) ----------------------------------------------
        // `tailSeconds`: how long the clip is kept after its loudest point before it has faded out.
        /// <summary>plays with its own <paramref name="volume"/> (0..1) instead of the settings value</summary>
        internal static float SoundWithVolume(Vector3 pos, AudioClip clip, float volume, float gain, float tailSeconds, bool skipLead)
        {
            _volumeOverride = Mathf.Clamp01(volume);
            try { Sound(pos, clip, gain, tailSeconds, skipLead, Span.Whole); }
            finally { _volumeOverride = -1f; }
            ModLog.Verbose("Sound: '" + (clip != null ? clip.name : "?") + "' with its own volume " + volume.ToString("0.00"));
            return volume;
        }

        internal static void Sound(Vector3 pos, AudioClip clip, float gain, float tailSeconds, bool skipLead = false)
        { Sound(pos, clip, gain, tailSeconds, skipLead, Span.Whole); }

        /// <summary>Like <c>Sound</c>, for one part of a clip at its own speed (see <c>Span</c>).</summary>
        internal static void Sound(Vector3 pos, AudioClip clip, float gain, float tailSeconds, bool skipLead, Span span)
        {
            if (clip == null) { ModLog.Verbose("Sound: nothing played, the clip is not loaded (yet)"); return; }
            if (ModSettings.SoundEffects != null && !ModSettings.SoundEffects.Value) { ModLog.Verbose("Sound: '" + clip.name + "' not played ([Effects] SoundEffects off)"); return; }

            // Same clip again: the previous instance fades out quickly once it is past its peak
            // (or has none); one still before its peak keeps playing.
            SfxVoice prev;
            if (Voices.TryGetValue(clip, out prev))
            {
                if (prev != null && prev.Src != null)
                { if (prev.PeakT < 0f || prev.Src.time >= prev.PeakT) { prev.FadeOut(0.08f); } }
                Voices.Remove(clip);
            }

            GameObject go = new GameObject("DTP_sfx");
            go.transform.position = pos;
            AudioSource a = go.AddComponent<AudioSource>();
            float vol = Mathf.Clamp01((_volumeOverride >= 0f ? _volumeOverride : ModSettings.EffectsVolume.Value) * gain);
            a.clip = clip;
            a.spatialBlend = 1f; a.minDistance = 2f; a.maxDistance = 30f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.dopplerLevel = 0f;
            a.playOnAwake = false;

            // route it through the dry group if wanted, else the game's SFX mixer group
            AudioMixerGroup dry = ModSettings.DrySound.Value ? DryGroup() : null;
            AudioMixerGroup grp = dry ?? Group();
            if (grp != null) { a.outputAudioMixerGroup = grp; }
            if (dry != null)
            {
                vol *= SfxGain(dry);                          // the dry group is not behind the sound-effects volume - apply it here
                a.bypassReverbZones = true;                   // and no room reverb either
                a.reverbZoneMix = 0f;
            }
            a.volume = vol;
            ModLog.Verbose("Sound '" + clip.name + "' at " + pos.ToString("0.0") + ": volume " + vol.ToString("0.00") + ", group " + (grp != null ? grp.name : "none") + (dry != null ? " (dry)" : "") + (tailSeconds > 0.01f ? ", tail fade " + tailSeconds.ToString("0.00") + " s" : ""));

            SfxVoice voice = go.AddComponent<SfxVoice>();
            voice.Src = a; voice.Volume = vol;
            float peak = PeakTime(clip);
            voice.PeakT = peak;
            if (tailSeconds > 0.01f && peak >= 0f)
            {
                voice.FadeEnd = peak + tailSeconds;
                voice.FadeStart = peak + tailSeconds * 0.35f;
            }

            // The pitch is set BEFORE the span ends are worked out: the end time is in the clip's
            // own seconds (`span.EndAt`), so the fade length has to be scaled by it.
            float pitch = Mathf.Clamp(span.Pitch <= 0f ? 1f : span.Pitch, 0.5f, 2f);
            a.pitch = pitch;

            if (span.EndAt > 0f) { if (voice.FadeEnd <= 0f || span.EndAt < voice.FadeEnd) { voice.FadeEnd = span.EndAt; voice.FadeStart = Mathf.Max(0f, span.EndAt - Mathf.Max(0.01f, span.Fade) * pitch); } }

            float start = span.StartAt >= 0f ? span.StartAt : (skipLead ? Analyze(clip).y : 0f);   // a precise start wins over the auto lead-in skip
            if (start > 0.005f) { try { a.timeSamples = Mathf.Clamp((int)(start * clip.frequency), 0, Mathf.Max(0, clip.samples - 1)); } catch (ArgumentException e) { ModLog.VerboseWarn("Sound '" + clip.name + "': start at " + start.ToString("0.00") + " s refused (" + e.Message + "), plays from 0"); start = 0f; } }
            if (span.StartAt >= 0f || span.EndAt > 0f || !Mathf.Approximately(pitch, 1f)) { ModLog.Verbose("Sound '" + clip.name + "': clip time " + start.ToString("0.00") + " - " + (voice.FadeEnd > 0f ? voice.FadeEnd.ToString("0.00") : clip.length.ToString("0.00")) + " s at speed " + pitch.ToString("0.00")); }

            Voices[clip] = voice;
            a.Play();
            UnityEngine.Object.Destroy(go, (clip.length - start) / pitch + 0.2f);        // the rest of the clip at this speed
        }

        // ---- synthesis helpers ------------------------------------------------------------
        // The stroke: 0,7 s of coloured noise through a low-pass running down from 1400 Hz to
        // 250 Hz as it decays, so it starts sharp and ends hollow.
        private static float NextNoise(ref uint seed) { seed = seed * 1664525u + 1013904223u; return (seed >> 8) / (float)(1 << 23) - 1f; }

        internal static AudioClip MakeStroke()
        {
            int n = Rate * 7 / 10;
            float[] d = new float[n];
            uint seed = 7u;
            float y = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float cut = Mathf.Lerp(1400f, 250f, Mathf.Clamp01(t / 0.5f));           // low-pass coefficient from cut-off freq
                float a = 1f - Mathf.Exp(-2f * Mathf.PI * cut / Rate);
                y += a * (NextNoise(ref seed) - y);                                     // 1-pole low-pass
                float env = (1f - Mathf.Exp(-t * 60f)) * Mathf.Exp(-t * 4.5f);          // sharp attack, fast decay
                // and a low body tone underneath that falls as the stroke comes down
                float body = Mathf.Sin(2f * Mathf.PI * (70f - 30f * t) * t) * Mathf.Exp(-t * 16f);
                // plus a faint metallic ping
                float ping = Mathf.Sin(2f * Mathf.PI * (160f + 60f * Mathf.Sin(28f * Mathf.PI * t)) * t) * Mathf.Exp(-t * 7f) * 0.25f;
                d[i] = y * env * 2.2f + body * 0.7f + ping;
            }
            return Make("DTP_Stroke", d);
        }

        /// <summary>A mono clip from <paramref name="d"/>: normalised to 0,85 peak, the last 64 samples faded out.</summary>
        internal static AudioClip Make(string name, float[] d)
        {
            float peak = 0.0001f;
            for (int i = 0; i < d.Length; i++) { peak = Mathf.Max(peak, Mathf.Abs(d[i])); }
            float scale = 0.85f / peak;
            for (int i = 0; i < d.Length; i++) { d[i] *= scale; }
            int fade = Mathf.Min(64, d.Length);
            for (int i = 0; i < fade; i++) { d[d.Length - 1 - i] *= i / (float)fade; }
            int pos = 0;   // the engine reads the clip in blocks, each going on from the last
            return AudioClip.Create(name, d.Length, 1, Rate, false, buf => { int n = Math.Min(buf.Length, d.Length - pos); Array.Copy(d, pos, buf, 0, n); pos += n; }, p => pos = p);
        }

        /// <summary>Which part of a clip to play and how fast; negative StartAt/EndAt = not set.</summary>
        internal struct Span
        {
            public float StartAt;
            public float Pitch;
            public float EndAt;
            public float Fade;

            public static Span Whole
            {
                get { return new Span { StartAt = -1f, Pitch = 1f, EndAt = -1f, Fade = 0.06f }; }
            }
        }

        /// <summary>One playing sound: fades its tail between FadeStart and FadeEnd (clip time) and can be faded out early.</summary>
        internal sealed class SfxVoice : MonoBehaviour
        {
            public AudioSource Src;
            public float Volume;
            public float PeakT = -1f;
            public float FadeStart = -1f;
            public float FadeEnd = -1f;
            private float _outAt = -1f;
            private float _outLen = 0.08f;

            public void FadeOut(float seconds)
            {
                if (_outAt < 0f)
                {
                    _outAt = Time.unscaledTime;
                    _outLen = Mathf.Max(0.01f, seconds);
                }
            }

            private void Update()
            {
                if (Src == null) { return; }
                float vol = Volume;
                if (FadeEnd > 0f)
                {
                    float t = Src.time;
                    if (t >= FadeEnd) { Src.Stop(); Destroy(gameObject); return; }
                    if (t > FadeStart) { vol *= 1f - (t - FadeStart) / (FadeEnd - FadeStart); }
                }
                if (_outAt >= 0f)
                {
                    float k = (Time.unscaledTime - _outAt) / _outLen;
                    if (k >= 1f) { Src.Stop(); Destroy(gameObject); return; }
                    vol *= 1f - k;
                }
                Src.volume = vol;
            }
        }
    }
}

/*
 * Plays the pump's positional sound effects and, when no recorded clip is available, can build a
 * synthetic stroke clip instead. Clip() resolves a key from its cache, then the asset bundle, then
 * PoolHooks.Clips, and records misses in shared sets so each source is searched and logged only as
 * often as needed. Sound() creates a short-lived GameObject with an AudioSource and an SfxVoice
 * and routes it to the dry Effects group or the SFX group found through ZNetScene prefabs. It also
 * sets the start, end and tail-fade times from a cached peak and onset analysis of the clip. Only
 * the newest voice per clip is tracked, so a repeat call can fade out the previous one.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using KydlCore.Common;
using DrainTarPit.Core;

namespace DrainTarPit.Effects
{
    // Sound effects of the pump: clips from the mod bundle or from WaterAndTarPools,
    // played through the game's SFX (or dry Effects) mixer group, with an optional fade
    // after the clip's peak, plus a synthesised stroke noise as a fallback.
    internal static class PumpFxSound
    {
        /// <summary>
        /// Each key is both the cache key and the bundle asset name: Clip() loads
        /// "assets/audio/&lt;key&gt;.ogg" and also looks the same key up in PoolHooks.Clips.
        /// </summary>
        internal const string PumpUp = "pump_up";
        internal const string OilPumped = "oil_pumped";
        internal const string ScratchDown = "pump_scratch_down";
        internal const string ScratchUp = "pump_scratch_up";
        internal const string WaterSplash = "water_splash";

        /// <summary>
        /// Null is a valid cached answer (no prefab had a group), so a separate flag records that
        /// the lookup already ran.
        /// </summary>
        private static AudioMixerGroup _group;
        private static bool _groupResolved;
        private const string SfxVolParam = "SfxVol";
        private static AudioMixerGroup _dry;
        private static bool _dryResolved;
        /// <summary>
        /// Sample rate of every clip built by Make(), including the synthetic stroke.
        /// </summary>
        private const int Rate = 22050;

        internal static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Keys whose bundle load returned null, so the bundle is never queried for them again.
        /// </summary>
        internal static readonly HashSet<string> NotInBundle = new HashSet<string>();
        internal static readonly HashSet<string> Pending = new HashSet<string>();
        /// <summary>
        /// Keys already reported as unavailable; HashSet.Add returning false keeps the message from
        /// repeating.
        /// </summary>
        internal static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// Newest voice per clip; Sound() consults it to fade out the previous playback of the same
        /// clip.
        /// </summary>
        internal static readonly Dictionary<AudioClip, SfxVoice> Voices = new Dictionary<AudioClip, SfxVoice>();
        /// <summary>
        /// Per-clip result of Analyze(), cached even when analysis failed, so the sample read runs
        /// at most once per clip.
        /// </summary>
        internal static readonly Dictionary<AudioClip, Vector2> Analysis = new Dictionary<AudioClip, Vector2>();
        /// <summary>
        /// Resolved once through reflection; Analyze() skips the sample read when the method is not
        /// found.
        /// </summary>
        internal static readonly MethodInfo MGetData = typeof(AudioClip).GetMethod("GetData", new System.Type[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// Negative means "no override"; SoundWithVolume() sets it only for the span of one Sound()
        /// call.
        /// </summary>
        private static float _volumeOverride = -1f;

        internal static bool Loading(string key)
        {
            // True only while a key sits in Pending; Fail() is what takes it out again.
            return Pending.Contains(key);
        }

        internal static AudioClip Clip(string key)
        {
            AudioClip clip;
            if (Clips.TryGetValue(key, out clip))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpFxSound.Clip:36", 2d, string.Format("PumpFxSound.Clip: returns {0} (line 36)", clip));
                return clip;
            }
            // Found clips are cached, but a null result is not. A later call therefore checks
            // PoolHooks.Clips again and can pick up a clip that arrives there afterwards.
            if (Plugin.Bundle != null && !NotInBundle.Contains(key))
            {
                clip = Plugin.Bundle.LoadAsset<AudioClip>("assets/audio/" + key + ".ogg");
                if (clip != null)
                {
                    Clips[key] = clip;
                    ModLog.Verbose("Sound '" + key + "' loaded from bundle (" + clip.length.ToString("0.00") + " s)");
                    return clip;
                }
                NotInBundle.Add(key);
            }
            if (PoolHooks.Clips.TryGetValue(key, out clip) && clip != null)
            {
                Clips[key] = clip;
                ModLog.Verbose("Sound '" + key + "' from WaterAndTarPools (" + clip.length.ToString("0.00") + " s)");
                return clip;
            }
            // The key stays out of Clips, so the bundle and pool lookups repeat on the next call,
            // while this message is logged only once.
            if (Failed.Add(key))
                ModLog.Verbose("Sound '" + key + "' is not available (not in the bundle" + (key == WaterSplash ? ", WaterAndTarPools not installed" : "") + ")");
            return null;
        }

        internal static void Fail(string key, string why)
        {
            Pending.Remove(key);
            // Marks the key as failed, so Clip() will not log it as unavailable again.
            Failed.Add(key);
            ModLog.Warn("Sound '" + key + "' unavailable (" + why + ") - using the synthesised sound.");
        }

        // The SFX mixer group, taken from one of the game's building sounds.
        internal static AudioMixerGroup Group()
        {
            if (_groupResolved)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpFxSound.Group:59", 2d, string.Format("PumpFxSound.Group: returns {0} (line 59)", _group));
                return _group;
            }
            // Before the scene exists nothing is cached, so the next call tries again. Once the
            // flag is set below, the answer stays fixed even if it is null.
            if (ZNetScene.instance == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpFxSound.Group:60", 2d, string.Format("PumpFxSound.Group: returns null (line 60) - when ZNetScene.instance == null: ZNetScene.instance={0}", ZNetScene.instance));
                return null;
            }
            _groupResolved = true;
            // Prefabs are tried in order, and the first one with an AudioSource that has an output
            // group wins.
            foreach (string prefabName in new string[] { "sfx_build_hammer_wood", "sfx_wood_break", "sfx_build_hammer_default", "sfx_build_hammer_metal" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                AudioSource source = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                if (source != null && source.outputAudioMixerGroup != null)
                {
                    _group = source.outputAudioMixerGroup;
                    break;
                }
            }
            ModLog.Verbose("Sound: SFX mixer group " + (_group != null
                ? "'" + _group.name + "' of mixer '" + (_group.audioMixer != null ? _group.audioMixer.name : "?") + "'"
                : "not found (sounds play without a group)"));
            return _group;
        }

        // The "Effects" group of the SFX mixer, which plays without the SFX reverb.
        internal static AudioMixerGroup DryGroup()
        {
            if (_dryResolved)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpFxSound.DryGroup:84", 2d, string.Format("PumpFxSound.DryGroup: returns {0} (line 84)", _dry));
                return _dry;
            }
            // Depends on Group(): while the SFX group is unresolved, nothing is cached here and
            // later calls retry.
            AudioMixerGroup sfx = Group();
            if (sfx == null || sfx.audioMixer == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpFxSound.DryGroup:86", 2d, string.Format("PumpFxSound.DryGroup: returns null (line 86) - when sfx == null || sfx.audioMixer == null: sfx={0}", sfx));
                return null;
            }
            // Set before the lookup, so a throwing lookup is not retried and _dry stays null for
            // good.
            _dryResolved = true;
            try
            {
                foreach (AudioMixerGroup group in sfx.audioMixer.FindMatchingGroups("Effects"))
                {
                    // FindMatchingGroups can return more than one group, so only a group named
                    // exactly "Effects" is taken.
                    if (group != null && group.name == "Effects")
                    {
                        _dry = group;
                        break;
                    }
                }
            }
            catch (System.ArgumentException ex)
            {
                if (RuleLog.IsOn())
                    ModLog.Warn("Sound: Effects group lookup refused: " + ex.Message);
            }
            catch (System.Exception ex)
            {
                ModLog.Warn("Sound: Effects group lookup failed, pump sounds keep the SFX reverb: " + ex.Message);
            }
            ModLog.Verbose("Sound: dry group " + (_dry != null
                ? "'Effects' found, pump sounds play without the SFX reverb"
                : "NOT found, pump sounds use the SFX group (with its reverb)"));
            return _dry;
        }

        // The player's sound-effects volume as a linear factor.
        internal static float SfxGain(AudioMixerGroup anyGroup)
        {
            float db;
            // Any missing link (no group, no mixer, parameter not exposed) falls back to full
            // volume rather than silence.
            if (anyGroup == null || anyGroup.audioMixer == null || !anyGroup.audioMixer.GetFloat(SfxVolParam, out db))
            {
                ModLog.Verbose("Sound: 'SfxVol' not readable, sound-effects volume taken as 100 %");
                return 1f;
            }
            // Readings at or below -79.9 dB count as muted. Otherwise decibels become amplitude,
            // e.g. -6 dB gives 10^(-0.3) ≈ 0.50, clamped to at most 1.
            float gain = db <= -79.9f ? 0f : Mathf.Clamp01(Mathf.Pow(10f, db / 20f));
            ModLog.Verbose("Sound: sound-effects volume " + db.ToString("0.0") + " dB = " + (gain * 100f).ToString("0") + " %");
            return gain;
        }

        // x = time of the loudest sample (-1 if unknown), y = time just before the sound starts.
        internal static Vector2 Analyze(AudioClip clip)
        {
            if (RuleLog.IsOn())
                ModLog.Every("PumpFxSound.Analyze", 2d, string.Format("PumpFxSound.Analyze(clip={0})", clip));
            Vector2 result;
            if (Analysis.TryGetValue(clip, out result))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpFxSound.Analyze:125", 2d, string.Format("PumpFxSound.Analyze: returns {0} (line 125)", result));
                return result;
            }
            // Defaults: no known peak (-1) and no lead to skip (0). They are kept and cached if
            // the read throws or GetData returns false.
            result = new Vector2(-1f, 0f);
            try
            {
                // Samples are interleaved, so the buffer holds samples × channels floats.
                float[] samples = new float[clip.samples * clip.channels];
                if (MGetData != null && (bool)MGetData.Invoke(clip, new object[] { samples, 0 }))
                {
                    int peakIdx = 0;
                    float peak = 0f;
                    for (int i = 0; i < samples.Length; i++)
                    {
                        float level = Mathf.Abs(samples[i]);
                        if (level > peak)
                        {
                            peak = level;
                            peakIdx = i;
                        }
                    }
                    // Dividing by channels turns the interleaved index into a frame index, then by
                    // frequency into seconds. For example, stereo 44100 Hz with the peak at index
                    // 88200 gives frame 44100, which is 1.0 s.
                    result.x = (float)(peakIdx / clip.channels) / clip.frequency;
                    // The onset is the first sample reaching 5 % of the peak, moved 10 ms earlier
                    // and clamped at 0. A silent clip has a threshold of 0, so its first sample
                    // already matches and both times come out as 0.
                    float threshold = peak * 0.05f;
                    for (int i = 0; i < samples.Length; i++)
                    {
                        if (Mathf.Abs(samples[i]) >= threshold)
                        {
                            result.y = Mathf.Max(0f, (float)(i / clip.channels) / clip.frequency - 0.01f);
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ModLog.Verbose("PumpFxSound.Analyze: " + ex.GetType().FullName + ": " + ex.Message + " while reading the samples of " + clip.name + " - analysis left as it is");
            }
            Analysis[clip] = result;
            if (RuleLog.IsOn())
                ModLog.Every("PumpFxSound.Analyze:142", 2d, string.Format("PumpFxSound.Analyze: returns {0} (line 142)", result));
            return result;
        }

        internal static float PeakTime(AudioClip clip)
        {
            return Analyze(clip).x;
        }

        internal static void Sound(Vector3 pos, AudioClip clip, float gain, float tailSeconds, bool skipLead = false)
        {
            if (RuleLog.IsOn())
                ModLog.Every("Span.Sound", 2d, string.Format("Span.Sound(pos={0}, clip={1}, gain={2}, tailSeconds={3}, skipLead={4})", new object[] { pos, clip, gain, tailSeconds, skipLead }));
            // Plays the clip whole: no forced start or end and normal pitch; skipLead may still
            // trim the leading silence.
            Sound(pos, clip, gain, tailSeconds, skipLead, Span.Whole);
        }

        internal static float SoundWithVolume(Vector3 pos, AudioClip clip, float volume, float gain, float tailSeconds, bool skipLead)
        {
            // The override is reset in finally, so an exception inside Sound() cannot leak a fixed
            // volume into later calls. The unclamped argument is what gets returned.
            _volumeOverride = Mathf.Clamp01(volume);
            try
            {
                Sound(pos, clip, gain, tailSeconds, skipLead, Span.Whole);
            }
            finally
            {
                _volumeOverride = -1f;
            }
            ModLog.Verbose("Sound: '" + (clip != null ? clip.name : "?") + "' with its own volume " + volume.ToString("0.00"));
            return volume;
        }

        internal static void Sound(Vector3 pos, AudioClip clip, float gain, float tailSeconds, bool skipLead, Span span)
        {
            if (clip == null)
            {
                ModLog.Verbose(string.Format("Sound: nothing played, the clip is not loaded (yet) (clip={0})", clip != null));
                return;
            }
            if (ModSettings.SoundEffects != null && !ModSettings.SoundEffects.Value)
            {
                ModLog.Verbose("Sound: '" + clip.name + "' not played ([Effects] SoundEffects off)");
                return;
            }
            // a clip still sounding from the last call fades out once it is past its peak
            SfxVoice previous;
            if (Voices.TryGetValue(clip, out previous))
            {
                if (previous != null && previous.Src != null)
                {
                    if (previous.PeakT < 0f || previous.Src.time >= previous.PeakT)
                        previous.FadeOut(0.08f);
                }
                // From here on only the new voice is tracked for this clip.
                Voices.Remove(clip);
            }
            GameObject go = new GameObject("DTP_sfx");
            go.transform.position = pos;
            AudioSource source = go.AddComponent<AudioSource>();
            // The base volume is the override or the configured effects volume, times gain,
            // clamped to 0..1.
            float volume = Mathf.Clamp01((_volumeOverride >= 0f ? _volumeOverride : ModSettings.EffectsVolume.Value) * gain);
            source.clip = clip;
            // Fully 3D with linear rolloff: full volume within 2 m, falling to silence at 30 m.
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = 30f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            source.playOnAwake = false;
            AudioMixerGroup dry = ModSettings.DrySound.Value ? DryGroup() : null;
            AudioMixerGroup group = dry ?? Group();
            if (group != null)
                source.outputAudioMixerGroup = group;
            // The dry path multiplies in the player's SFX volume as read from the mixer's SfxVol
            // parameter and turns off reverb-zone processing.
            if (dry != null)
            {
                volume *= SfxGain(dry);
                source.bypassReverbZones = true;
                source.reverbZoneMix = 0f;
            }
            source.volume = volume;
            ModLog.Verbose("Sound '" + clip.name + "' at " + pos.ToString("0.0") + ": volume " + volume.ToString("0.00")
                + ", group " + (group != null ? group.name : "none") + (dry != null ? " (dry)" : "")
                + (tailSeconds > 0.01f ? ", tail fade " + tailSeconds.ToString("0.00") + " s" : ""));
            SfxVoice voice = go.AddComponent<SfxVoice>();
            voice.Src = source;
            voice.Volume = volume;
            float peakT = PeakTime(clip);
            voice.PeakT = peakT;
            // The tail fade starts 35 % of the way through the tail after the peak. With the peak
            // at 0.4 s and a 1.0 s tail, the fade runs from 0.75 s to 1.4 s of clip time. Without
            // a known peak there is no tail fade.
            if (tailSeconds > 0.01f && peakT >= 0f)
            {
                voice.FadeEnd = peakT + tailSeconds;
                voice.FadeStart = peakT + tailSeconds * 0.35f;
            }
            // A pitch of 0 or below means 1. The result is kept between 0.5 and 2.
            float pitch = Mathf.Clamp(span.Pitch <= 0f ? 1f : span.Pitch, 0.5f, 2f);
            source.pitch = pitch;
            if (span.EndAt > 0f)
            {
                // A span end replaces the tail fade only if it comes earlier. The fade length is
                // multiplied by pitch because Src.time is clip time, which runs pitch times faster
                // than real time. With EndAt 1.0, Fade 0.06 and pitch 1.5, the fade starts at
                // 0.91.
                if (voice.FadeEnd <= 0f || span.EndAt < voice.FadeEnd)
                {
                    voice.FadeEnd = span.EndAt;
                    voice.FadeStart = Mathf.Max(0f, span.EndAt - Mathf.Max(0.01f, span.Fade) * pitch);
                }
            }
            // The start time comes from an explicit span start if there is one. Otherwise the
            // analysed onset is used when skipLead is set, and 0 in all other cases.
            float startAt = span.StartAt >= 0f ? span.StartAt : skipLead ? Analyze(clip).y : 0f;
            if (startAt > 0.005f)
            {
                try
                {
                    // Set in samples and clamped to the last valid sample, so a start beyond the
                    // clip cannot point past its end.
                    source.timeSamples = Mathf.Clamp((int)(startAt * clip.frequency), 0, Mathf.Max(0, clip.samples - 1));
                }
                catch (System.ArgumentException ex)
                {
                    if (RuleLog.IsOn())
                        ModLog.Warn("Sound '" + clip.name + "': start at " + startAt.ToString("0.00") + " s refused (" + ex.Message + "), plays from 0");
                    startAt = 0f;
                }
            }
            if (span.StartAt >= 0f || span.EndAt > 0f || !Mathf.Approximately(pitch, 1f))
            {
                ModLog.Verbose("Sound '" + clip.name + "': clip time " + startAt.ToString("0.00") + " - "
                    + (voice.FadeEnd > 0f ? voice.FadeEnd.ToString("0.00") : clip.length.ToString("0.00")) + " s at speed " + pitch.ToString("0.00"));
            }
            Voices[clip] = voice;
            source.Play();
            // The lifetime is the remaining clip time in real seconds plus 0.2 s. For a 2 s clip
            // started at 0.5 s with pitch 1.5, that is 1.2 s. SfxVoice may destroy the object
            // earlier.
            Object.Destroy(go, (clip.length - startAt) / pitch + 0.2f);
        }

        // Linear congruential noise in [-1, 1).
        private static float NextNoise(ref uint seed)
        {
            if (RuleLog.IsOn())
                ModLog.Every("SfxVoice.NextNoise", 2d, string.Format("SfxVoice.NextNoise(seed={0})", seed));
            // Unsigned arithmetic wraps modulo 2^32, which is what this generator relies on.
            seed = seed * 1664525u + 1013904223u;
            // The top 24 bits give 0..16777215, dividing by 2^23 gives 0 up to just under 2, and
            // subtracting 1 gives the [-1, 1) range.
            float value = (seed >> 8) / 8388608f - 1f;
            if (RuleLog.IsOn())
                ModLog.Every("SfxVoice.NextNoise:261", 2d, string.Format("SfxVoice.NextNoise: returns {0} (line 261)", value));
            return value;
        }

        // Synthesised pump stroke: filtered noise sweeping down, a low thump and a wobbling squeak.
        internal static AudioClip MakeStroke()
        {
            if (RuleLog.IsOn())
                ModLog.Every("SfxVoice.MakeStroke", 2d, string.Format("SfxVoice.MakeStroke: building the stroke noise at {0} Hz", Rate));
            int count = 15435;
            float[] data = new float[count];
            // The fixed seed makes every call produce the same stroke.
            uint seed = 7u;
            float filtered = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)Rate;
                // The cutoff slides from 1400 Hz to 250 Hz over the first 0.5 s, then stays at 250
                // Hz.
                float cutoff = Mathf.Lerp(1400f, 250f, Mathf.Clamp01(t / 0.5f));
                float alpha = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / Rate);
                // A one-pole low-pass: each step moves the filtered value a fraction alpha toward
                // the new noise sample, and a lower cutoff gives a smaller alpha and darker noise.
                filtered += alpha * (NextNoise(ref seed) - filtered);
                // A fast attack multiplied by a slower decay, so the noise swells within a few
                // milliseconds and then dies away.
                float envelope = (1f - Mathf.Exp(-t * 60f)) * Mathf.Exp(-t * 4.5f);
                // A low sine whose frequency drops as t grows, decaying quickly.
                float thump = Mathf.Sin(2f * Mathf.PI * (70f - 30f * t) * t) * Mathf.Exp(-t * 16f);
                // A quieter tone whose frequency wobbles around 160 Hz and decays more slowly than
                // the thump.
                float squeak = Mathf.Sin(2f * Mathf.PI * (160f + 60f * Mathf.Sin(87.9646f * t)) * t) * Mathf.Exp(-t * 7f) * 0.25f;
                data[i] = filtered * envelope * 2.2f + thump * 0.7f + squeak;
            }
            AudioClip clip = Make("DTP_Stroke", data);
            if (RuleLog.IsOn())
                ModLog.Every("SfxVoice.MakeStroke:279", 2d, string.Format("SfxVoice.MakeStroke: returns {0} (line 279)", clip));
            return clip;
        }

        // Normalises the samples, fades out the last few and wraps them in a mono clip.
        internal static AudioClip Make(string name, float[] d)
        {
            if (RuleLog.IsOn())
                ModLog.Every("SfxVoice.Make", 2d, string.Format("SfxVoice.Make(name={0}, d={1})", name, d));
            // The 0.0001 floor keeps the scale finite for silent input; all-zero data stays zero.
            float peak = 0.0001f;
            for (int i = 0; i < d.Length; i++)
                peak = Mathf.Max(peak, Mathf.Abs(d[i]));
            // Scales the samples so the loudest one reaches 0.85. The caller's array is changed in
            // place.
            float scale = 0.85f / peak;
            for (int i = 0; i < d.Length; i++)
                d[i] *= scale;
            int fade = Mathf.Min(64, d.Length);
            // A linear fade over the last 64 samples, or fewer if the array is shorter. The final
            // sample is multiplied by 0, the one before it by 1/64, and so on.
            for (int i = 0; i < fade; i++)
                d[d.Length - 1 - i] *= (float)i / fade;
            // The clip is mono and not streamed. The engine reads it in blocks: each call of the
            // reader goes on from where the last one ended (the position callback moves that
            // point) and copies no more than the buffer can hold.
            int pos = 0;
            return AudioClip.Create(name, d.Length, 1, Rate, false, buf =>
            {
                int n = System.Math.Min(buf.Length, d.Length - pos);
                System.Array.Copy(d, pos, buf, 0, n);
                pos += n;
            }, p => pos = p);
        }

        /// <summary>
        /// Optional playback window for Sound(). StartAt below 0 means no forced start, and EndAt
        /// of 0 or below means no forced end. Pitch of 0 or below means normal speed, and Fade is
        /// the real-time length of the fade before EndAt.
        /// </summary>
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

        // One playing sound: fades between FadeStart and FadeEnd (clip time) or on FadeOut.
        internal sealed class SfxVoice : MonoBehaviour
        {
            public AudioSource Src;
            public float Volume;
            /// <summary>
            /// PeakT is clip time, like FadeStart and FadeEnd. The default -1 means unknown, so
            /// Sound() treats such a voice as already past its peak.
            /// </summary>
            public float PeakT = -1f;
            public float FadeStart = -1f;
            public float FadeEnd = -1f;
            private float _outAt = -1f;
            private float _outLen = 0.08f;

            /// <summary>
            /// Only the first call counts, so a later, shorter fade cannot restart or shorten one
            /// that is already running. Unscaled time keeps the fade independent of the game's time
            /// scale.
            /// </summary>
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
                if (RuleLog.IsOn())
                    ModLog.Every("SfxVoice.Update", 2d, string.Format("SfxVoice.Update: source={0}, volume={1}", Src != null, Volume));
                if (Src == null)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("SfxVoice.Update:235", 2d, string.Format("SfxVoice.Update: returns (line 235) - when Src == null: Src={0}", Src));
                    return;
                }
                // Each frame starts again from the base volume, so the two fades below multiply
                // rather than add up.
                float volume = Volume;
                if (FadeEnd > 0f)
                {
                    // The tail fade follows clip time, which already includes pitch and any start
                    // offset.
                    float t = Src.time;
                    if (t >= FadeEnd)
                    {
                        Src.Stop();
                        Destroy(gameObject);
                        if (RuleLog.IsOn())
                            ModLog.Every("SfxVoice.Update:240", 2d, string.Format("SfxVoice.Update: returns (line 240) - when t >= FadeEnd: t={0}, FadeEnd={1}", t, FadeEnd));
                        return;
                    }
                    if (t > FadeStart)
                        volume *= 1f - (t - FadeStart) / (FadeEnd - FadeStart);
                }
                if (_outAt >= 0f)
                {
                    // k goes from 0 to 1 over _outLen seconds of real time, and the voice is
                    // removed when it reaches 1.
                    float k = (Time.unscaledTime - _outAt) / _outLen;
                    if (k >= 1f)
                    {
                        Src.Stop();
                        Destroy(gameObject);
                        if (RuleLog.IsOn())
                            ModLog.Every("SfxVoice.Update:246", 2d, string.Format("SfxVoice.Update: returns (line 246) - when k >= 1f: k={0}", k));
                        return;
                    }
                    volume *= 1f - k;
                }
                Src.volume = volume;
            }
        }
    }
}

/*
 * Stand-in for Unity's audio: AudioClip (real sample storage: GetData/SetData, AudioClip.Create with
 * an optional PCM reader), AudioSource (keeps every setting the mod makes and records what it plays;
 * playback position follows Time, nothing is heard) and, in
 * UnityEngine.Audio, AudioMixer/AudioMixerGroup with exposed float parameters (stand-in only
 * AudioMixer.CreateForHost / AddGroup / ExposeParameter so a host can build the game's SFX mixer).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();
        private readonly Dictionary<string, float> m_Exposed = new Dictionary<string, float>();
        private readonly Dictionary<string, float> m_Defaults = new Dictionary<string, float>();

        internal AudioMixer() { }

        /// <summary>Stand-in only: a mixer with a "Master" group (the host adds groups and exposed parameters).</summary>
        public static AudioMixer CreateForHost(string name)
        {
            var m = new AudioMixer { m_Name = name ?? "Mixer" };
            m.AddGroup("Master", null);
            return m;
        }

        /// <summary>Stand-in only: adds a group under parent (or under Master when null).</summary>
        public AudioMixerGroup AddGroup(string name, AudioMixerGroup parent = null)
        {
            if (parent == null && m_Groups.Count > 0) parent = m_Groups[0];
            var g = new AudioMixerGroup { m_Name = name, m_Mixer = this, m_Path = parent == null ? name : parent.m_Path + "/" + name };
            m_Groups.Add(g);
            return g;
        }

        /// <summary>Stand-in only: exposes a float parameter (e.g. "SfxVol" in dB) with its current value.</summary>
        public void ExposeParameter(string name, float value)
        {
            m_Exposed[name] = value;
            m_Defaults[name] = value;
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            if (string.IsNullOrEmpty(subPath)) return m_Groups.ToArray();
            return m_Groups.Where(g => g.m_Path.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
        public bool GetFloat(string name, out float value) => m_Exposed.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixer m_Mixer;
        internal string m_Path;
        internal AudioMixerGroup() { }
        public AudioMixer audioMixer => m_Mixer;
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        internal float[] m_Data = new float[0];
        private int m_Samples, m_Channels = 1, m_Frequency = 44100;
        private bool m_Stream;
        private PCMReaderCallback m_Reader;

        private AudioClip() { }

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                m_Name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Stream = stream,
                m_Reader = pcmreadercallback,
                m_Data = new float[lengthSamples * channels]
            };
            pcmsetpositioncallback?.Invoke(0);
            // A non-streamed clip is filled once, up front, through the reader.
            if (!stream && pcmreadercallback != null) pcmreadercallback(clip.m_Data);
            // This stub keeps a streamed clip's reader but never calls it. Unity calls that reader
            // for more samples while a streamed clip plays.
            return clip;
        }

        /// <summary>Copies samples (interleaved) from offsetSamples on; false for a streamed clip.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_Stream) { Debug.LogError("Cannot get data from streamed samples for audio clip \"" + name + "\"."); return false; }
            int start = offsetSamples * m_Channels;
            if (start < 0 || start >= m_Data.Length && m_Data.Length > 0) return false;
            int n = Math.Min(data.Length, m_Data.Length - start);
            Array.Copy(m_Data, start, data, 0, Math.Max(0, n));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int start = offsetSamples * m_Channels;
            if (start < 0 || start > m_Data.Length) return false;
            int n = Math.Min(data.Length, m_Data.Length - start);
            Array.Copy(data, 0, m_Data, start, n);
            return true;
        }

        internal override void OnCloned(Object source) { m_Data = (float[])m_Data.Clone(); }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        /// <summary>Stand-in only: one entry per Play.</summary>
        public struct PlayRecord
        {
            public string clipName;
            public AudioSource source;
            public Vector3 position;
            public float time;
            public float startTime;
            public float volume;
            public float pitch;
            public string group;
            public bool oneShot;
        }

        private static readonly List<PlayRecord> s_History = new List<PlayRecord>();
        /// <summary>Stand-in only: everything played since start.</summary>
        public static IReadOnlyList<PlayRecord> history => s_History;

        private bool m_Playing;
        private bool m_Paused;
        private float m_StartedAt;
        private float m_StartPos;
        private float m_PausedPos;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Any value is kept here, unlike Unity, which clamps AudioSource.volume to the range 0 to
        /// 1.
        /// </summary>
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        /// <summary>Stand-in only: how many times Play was called.</summary>
        public int playCount { get; private set; }

        private float Position()
        {
            if (!m_Playing) return m_PausedPos;
            // The position advances with Time.time, so it follows Time.timeScale and stands still
            // at a scale of zero. In Unity, audio keeps playing at normal speed whatever timeScale
            // is.
            float pos = m_StartPos + (Time.time - m_StartedAt) * Mathf.Abs(pitch);
            float len = clip != null ? clip.length : 0f;
            if (loop && len > 0f) pos %= len;
            return pos;
        }

        public float time
        {
            // A clip that does not loop never ends here: playback stays on and time simply stops
            // at the clip length. Unity stops the source when a non-looping clip reaches its end.
            get => m_Paused || !m_Playing ? m_PausedPos : Mathf.Min(Position(), clip != null ? clip.length : 0f);
            set
            {
                float v = Mathf.Max(0f, value);
                if (m_Playing) { m_StartPos = v; m_StartedAt = Time.time; }
                m_PausedPos = v;
            }
        }
        public int timeSamples
        {
            get => clip != null ? (int)(time * clip.frequency) : 0;
            set => time = clip != null && clip.frequency > 0 ? (float)value / clip.frequency : 0f;
        }

        private void Record(AudioClip c, bool oneShot, float scale)
        {
            s_History.Add(new PlayRecord
            {
                clipName = c != null ? c.name : null,
                source = this,
                position = transform != null ? transform.position : Vector3.zero,
                time = Time.time,
                startTime = oneShot ? 0f : m_PausedPos,
                volume = volume * scale,
                pitch = pitch,
                group = outputAudioMixerGroup != null ? outputAudioMixerGroup.name : null,
                oneShot = oneShot
            });
        }

        public void Play()
        {
            playCount++;
            m_StartPos = m_PausedPos;
            m_StartedAt = Time.time;
            m_Playing = true;
            m_Paused = false;
            Record(clip, false, 1f);
        }
        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_PausedPos = 0f;
        }

        internal override void OnClonedComponent(Component source, Func<Object, Object> remap)
        {
            m_Playing = false;
            m_Paused = false;
            m_PausedPos = 0f;
            playCount = 0;
        }
    }
}

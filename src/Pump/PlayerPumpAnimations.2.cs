/*
 * Drives a per-player Unity PlayableGraph that overrides the player's Animator with pump clips
 * loaded lazily from the mod's asset bundle. Play builds, or rebuilds, a graph whose mixer has one
 * input per name in ClipNames. It then snapshots the current weights and starts a smoothstep
 * cross-fade toward the chosen input. A persistent runner object, created with the first graph,
 * calls Tick every frame to advance blends, wrap looping clips and drop graphs whose player or
 * graph is gone. Graphs and Cache are static and shared by all players.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace DrainTarPit.Pump
{
    // Plays the player's pump clips through a playable graph per player, with a
    // mixer that cross-fades from the previous clip to the current one.
    internal static class PlayerPumpAnimations
    {
        private sealed class PlayerGraph
        {
            public Animator Anim;
            public PlayableGraph Graph;
            public AnimationPlayableOutput Out;
            public AnimationMixerPlayable Mixer;
            public AnimationClipPlayable[] Clips;
            /// <summary>
            /// Has[i] is true only where the bundle supplied the clip; inputs without one stay
            /// unconnected, and ApplyWeights and Play skip them.
            /// </summary>
            public bool[] Has;
            public float[] Weights;
            /// <summary>
            /// Snapshot of Weights taken by Play, used as the starting point of each cross-fade.
            /// </summary>
            public float[] FromWeights;
            public float BlendDur;
            public AnimationClip Clip;
            public bool Loop;
            /// <summary>
            /// -1 means no clip has been chosen yet, so HasCur is false.
            /// </summary>
            public int Cur = -1;
            /// <summary>
            /// Runs from 0 to 1 over BlendDur seconds; 1 means the fade is finished and Tick stops
            /// reapplying weights.
            /// </summary>
            public float Blend = 1f;

            public bool HasCur
            {
                get { return Cur >= 0 && Has[Cur]; }
            }
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                Tick();
            }

            private void OnDestroy()
            {
                // Destroys every graph when the runner goes away, so none outlive the object that
                // ticks them.
                foreach (PlayerGraph g in Graphs.Values) Kill(g);
                Graphs.Clear();
            }
        }

        /// <summary>
        /// Reflection handle on Character's m_animator field, read by AnimatorOf.
        /// </summary>
        private static readonly FieldInfo FAnimator = AccessTools.Field(typeof(Character), "m_animator");
        private static readonly Dictionary<string, AnimationClip> Cache = new Dictionary<string, AnimationClip>();
        /// <summary>
        /// The order fixes each clip's mixer input index; IndexOf and CreateGraph both depend on
        /// it.
        /// </summary>
        private static readonly string[] ClipNames = { "pumpenter", "pumpidle", "pumppush", "pumppull", "pumpcycle", "pumpexit" };
        private static readonly Dictionary<Player, PlayerGraph> Graphs = new Dictionary<Player, PlayerGraph>();

        private static GameObject _host;
        private const double IdleHoldTime = 0.1;

        /// <summary>
        /// Case-insensitive lookup of the mixer index; returns -1 for any name not in ClipNames.
        /// </summary>
        private static int IndexOf(string name)
        {
            name = name.ToLowerInvariant();
            for (int i = 0; i < ClipNames.Length; i++)
                if (ClipNames[i] == name) return i;
            return -1;
        }

        public static bool Ready
        {
            get { return Get("pumpidle") != null; }
        }

        public static void BeginDetect(Player p)
        {
        }

        public static void TryDetect(Player p)
        {
        }

        /// <summary>
        /// The cache key is the name as passed while the path is lowercased, so differently cased
        /// names load separately. A failed load stores null, and later calls return that null
        /// without retrying.
        /// </summary>
        public static AnimationClip Get(string name)
        {
            if (Plugin.Bundle == null) return null;
            if (Cache.TryGetValue(name, out AnimationClip clip)) return clip;
            clip = Plugin.Bundle.LoadAsset<AnimationClip>("assets/animation/player/dtp_player_" + name.ToLowerInvariant() + ".anim");
            Cache[name] = clip;
            return clip;
        }

        public static Animator AnimatorOf(Player p)
        {
            if (p == null) return null;
            return FAnimator.GetValue(p) as Animator;
        }

        /// <summary>
        /// Returns 0 for a missing clip, which the timing code treats as absent.
        /// </summary>
        public static float Length(string name)
        {
            AnimationClip clip = Get(name);
            return clip != null ? clip.length : 0f;
        }

        private static PlayerGraph CreateGraph(Animator anim)
        {
            int count = ClipNames.Length;
            var g = new PlayerGraph { Anim = anim, Graph = PlayableGraph.Create("DTP_Pump") };
            // GameTime mode advances the clips with scaled game time.
            g.Graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            g.Out = AnimationPlayableOutput.Create(g.Graph, "DTP", anim);
            g.Mixer = AnimationMixerPlayable.Create(g.Graph, count);
            g.Out.SetSourcePlayable(g.Mixer);
            g.Clips = new AnimationClipPlayable[count];
            g.Has = new bool[count];
            g.Weights = new float[count];
            g.FromWeights = new float[count];
            for (int i = 0; i < count; i++)
            {
                AnimationClip clip = Get(ClipNames[i]);
                if (clip == null) continue;
                AnimationClipPlayable playable = AnimationClipPlayable.Create(g.Graph, clip);
                playable.SetApplyFootIK(false);
                // Every clip starts paused; Play later sets time and speed only on the chosen one.
                playable.SetSpeed(0d);
                g.Graph.Connect(playable, 0, g.Mixer, i);
                g.Mixer.SetInputWeight(i, 0f);
                g.Clips[i] = playable;
                g.Has[i] = true;
            }
            return g;
        }

        private static void ApplyWeights(PlayerGraph g)
        {
            // Smoothstep easing: Blend 0.5 gives 0.25 × 2 = 0.5, while Blend 0.25 gives 0.0625 ×
            // 2.5 = 0.15625.
            float t = g.Blend >= 1f ? 1f : g.Blend * g.Blend * (3f - 2f * g.Blend);
            for (int i = 0; i < g.Weights.Length; i++)
            {
                if (!g.Has[i]) continue;
                // Each weight moves from its snapshot toward 1 for Cur and 0 for the rest, so an
                // interrupted fade continues from its partial weights instead of snapping.
                float w = Mathf.Lerp(g.FromWeights[i], i == g.Cur ? 1f : 0f, t);
                g.Weights[i] = w;
                g.Mixer.SetInputWeight(i, w);
            }
        }

        public static void Play(Player p, string clipName)
        {
            Animator anim = AnimatorOf(p);
            AnimationClip clip = Get(clipName);
            if (p == null || anim == null) return;
            if (clip == null)
            {
                ModLog.Warn("Missing player clip: " + clipName);
                return;
            }
            int index = IndexOf(clipName);
            if (index < 0)
            {
                ModLog.Warn("Unknown player clip: " + clipName);
                return;
            }
            try
            {
                // Rebuilds when there is no graph, the graph was destroyed, or the player's
                // animator was replaced; any old graph is destroyed first.
                if (!Graphs.TryGetValue(p, out PlayerGraph g) || !g.Graph.IsValid() || g.Anim != anim)
                {
                    if (g != null) Kill(g);
                    g = CreateGraph(anim);
                    Graphs[p] = g;
                    EnsureRunner();
                }
                if (!g.Has[index])
                {
                    ModLog.Warn("Missing player clip: " + clipName);
                    return;
                }
                // Read before Cur changes: on a fresh graph there is nothing to fade from, so the
                // first clip snaps to full weight.
                bool hadClip = g.HasCur;
                bool hold = ModSettings.FreezeIdle.Value && clipName.ToLowerInvariant() == "pumpidle";
                AnimationClipPlayable playable = g.Clips[index];
                // Restarts the chosen clip from zero, or holds pumpidle still at IdleHoldTime when
                // FreezeIdle is on.
                playable.SetTime(hold ? IdleHoldTime : 0d);
                playable.SetSpeed(hold ? 0d : 1d);
                // The snapshot has to come before Cur changes so ApplyWeights fades from what was
                // showing.
                Array.Copy(g.Weights, g.FromWeights, g.Weights.Length);
                float blendSeconds = ModSettings.ClipBlendSeconds.Value;
                // A blend time of 0.001 s or less is treated as an instant switch.
                if (hadClip && blendSeconds > 0.001f)
                {
                    g.Blend = 0f;
                    g.BlendDur = blendSeconds;
                }
                else
                {
                    g.Blend = 1f;
                    g.BlendDur = 0f;
                }
                g.Cur = index;
                ApplyWeights(g);
                g.Clip = clip;
                // Looping is done by Tick wrapping the clip time, and a frozen idle never loops.
                g.Loop = clip.isLooping && !hold;
                if (!g.Graph.IsPlaying()) g.Graph.Play();
            }
            catch (Exception e)
            {
                // Errors are logged rather than thrown, so the caller keeps running.
                ModLog.Warn("Pump animation failed (" + clipName + "): " + e.Message);
            }
        }

        public static void Release(Player p)
        {
            if (p == null) return;
            if (Graphs.TryGetValue(p, out PlayerGraph g))
            {
                Kill(g);
                Graphs.Remove(p);
            }
        }

        private static void Kill(PlayerGraph g)
        {
            try
            {
                if (g.Graph.IsValid()) g.Graph.Destroy();
            }
            catch
            {
            }
        }

        private static void Tick()
        {
            if (Graphs.Count == 0) return;
            List<Player> gone = null;
            foreach (KeyValuePair<Player, PlayerGraph> kv in Graphs)
            {
                PlayerGraph g = kv.Value;
                // Removal is deferred to after the loop because the dictionary cannot change while
                // it is being enumerated.
                if (kv.Key == null || !g.Graph.IsValid())
                {
                    if (gone == null) gone = new List<Player>();
                    gone.Add(kv.Key);
                    continue;
                }
                if (g.Blend < 1f && g.HasCur)
                {
                    // For example, BlendDur 0.2 s at 60 fps adds about 0.083 per frame, so the
                    // fade finishes in 12 frames.
                    g.Blend = g.BlendDur > 0.001f ? Mathf.Min(1f, g.Blend + Time.deltaTime / g.BlendDur) : 1f;
                    ApplyWeights(g);
                }
                if (g.HasCur && g.Loop && g.Clip != null && g.Clip.length > 0.05f)
                {
                    AnimationClipPlayable playable = g.Clips[g.Cur];
                    double time = playable.GetTime();
                    // A 1.0 s clip read at 1.03 s is set back to 0.03 s; clips of 0.05 s or
                    // shorter are never wrapped.
                    if (time >= g.Clip.length) playable.SetTime(time % g.Clip.length);
                }
            }
            if (gone == null) return;
            foreach (Player p in gone)
            {
                // Destroys the graph if it is still valid even though its player is gone.
                if (Graphs.TryGetValue(p, out PlayerGraph g)) Kill(g);
                Graphs.Remove(p);
            }
        }

        private static void EnsureRunner()
        {
            // A single shared runner drives all graphs and survives scene loads through
            // DontDestroyOnLoad.
            if (_host != null) return;
            _host = new GameObject("DTP_PumpAnimRunner");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<Runner>();
        }

        /// <summary>
        /// Builds a diagnostic line with the humanoid flag, whether pumpidle loads, the clip the
        /// graph last played and the configured attach bool.
        /// </summary>
        public static string Describe(Player p)
        {
            Animator anim = AnimatorOf(p);
            if (anim == null) return "no animator";
            bool playing = Graphs.TryGetValue(p, out PlayerGraph g) && g.Graph.IsValid();
            var sb = new StringBuilder();
            sb.Append("humanoid=" + anim.isHuman + "; pump clips in bundle=" + Ready + "; graph="
                + (playing ? "playing '" + (g.Clip != null ? g.Clip.name : "?") + "'" : "none"));
            sb.Append("; " + ModSettings.AttachBool.Value + "=" + HasParam(anim, ModSettings.AttachBool.Value));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the bool's current value as text, or "param missing" when the controller has no
        /// parameter of that name.
        /// </summary>
        private static string HasParam(Animator anim, string name)
        {
            foreach (AnimatorControllerParameter param in anim.parameters)
                if (param.name == name) return anim.GetBool(name).ToString();
            return "param missing";
        }
    }
}

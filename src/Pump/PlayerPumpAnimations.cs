/*
 * Drives the player's pump animation by building a PlayableGraph on the Animator read from the
 * character, with every bundle clip wired to one mixer input in ClipNames order. Play creates or
 * reuses the player's graph and starts a crossfade toward the chosen input. A single persistent
 * Runner object calls Tick every frame to advance that crossfade, wrap looping clips and drop
 * graphs whose player or graph is gone. Clips are loaded once and cached by name, Release destroys
 * a player's graph, and Describe reports the state for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace DrainTarPit.Pump
{
    // Plays the pump clips from the mod's asset bundle on the player's own Animator
    // through a playable graph, one graph per player.
    internal static class PlayerPumpAnimations
    {
        /// <summary>
        /// Reflection handle to Character's non-public m_animator field; AnimatorOf reads the
        /// Animator through it.
        /// </summary>
        private static readonly FieldInfo FAnimator = AccessTools.Field(typeof(Character), "m_animator");
        /// <summary>
        /// Loaded clips keyed by the name exactly as passed to Get; a clip the bundle lacks is
        /// stored as null too, so later lookups return null without loading again.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> Cache = new Dictionary<string, AnimationClip>();
        /// <summary>
        /// The position of each name is its mixer input index: CreateGraph connects clip i to input
        /// i, and IndexOf maps a name back to i.
        /// </summary>
        private static readonly string[] ClipNames = { "pumpenter", "pumpidle", "pumppush", "pumppull", "pumpcycle", "pumpexit" };
        /// <summary>
        /// One graph per player; entries leave through Release, through Tick's cleanup of dead
        /// entries, or through the runner's OnDestroy.
        /// </summary>
        private static readonly Dictionary<Player, PlayerGraph> Graphs = new Dictionary<Player, PlayerGraph>();

        // Time at which the idle clip is held, at speed 0, while FreezeIdle is on.
        private const double IdleHoldTime = 0.1;

        /// <summary>
        /// Case-insensitive lookup of a clip name's mixer slot; names outside ClipNames give -1,
        /// which Play rejects with a warning.
        /// </summary>
        private static int IndexOf(string name)
        {
            name = name.ToLowerInvariant();
            for (var i = 0; i < ClipNames.Length; i++)
                if (ClipNames[i] == name)
                    return i;
            return -1;
        }

        /// <summary>
        /// True once the idle clip can be loaded, so a missing bundle or a missing idle clip both
        /// read as not ready.
        /// </summary>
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

        // ---------------------------------------------------------------- clip access

        public static AnimationClip Get(string name)
        {
            if (RuleLog.IsOn()) ModLog.Every("G.Get", 2d, "G.Get(name=" + name + ")");
            // Nothing is cached while there is no bundle, so a bundle that is set later is still
            // used for every name.
            if (Plugin.Bundle == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("G.Get:63", 2d, "G.Get: returns null (line 63) - inputs (name=" + name + ")");
                return null;
            }

            AnimationClip clip;
            if (Cache.TryGetValue(name, out clip))
            {
                if (RuleLog.IsOn()) ModLog.Every("G.Get:65", 2d, $"G.Get: returns {clip} (line 65)");
                return clip;
            }

            // The asset path lowercases the name, so "PumpIdle" loads dtp_player_pumpidle.anim
            // under assets/animation/player/.
            clip = Plugin.Bundle.LoadAsset<AnimationClip>("assets/animation/player/" + ("dtp_player_" + name.ToLowerInvariant()) + ".anim");
            Cache[name] = clip;
            if (RuleLog.IsOn()) ModLog.Every("G.Get:68", 2d, $"G.Get: returns {clip} (line 68)");
            return clip;
        }

        public static Animator AnimatorOf(Player p)
        {
            // A null player gives null, and a field value that is not an Animator also gives null
            // through the as cast.
            return p == null ? null : FAnimator.GetValue(p) as Animator;
        }

        // Length of the named clip in seconds, 0 when the clip is missing.
        public static float Length(string name)
        {
            var c = Get(name);
            return c == null ? 0f : c.length;
        }

        // ---------------------------------------------------------------- graph lifecycle

        // A PlayableGraph on the Animator the game already has: every pump clip is an
        // input of one mixer, and switching clips crossfades the mixer weights.
        private sealed class PlayerGraph
        {
            public Animator Anim;
            public PlayableGraph Graph;
            public AnimationPlayableOutput Out;
            public AnimationMixerPlayable Mixer;
            /// <summary>
            /// Clips[i] and Has[i] follow ClipNames; Has is false where the bundle lacked the clip,
            /// and such inputs are never weighted.
            /// </summary>
            public AnimationClipPlayable[] Clips;
            public bool[] Has;
            /// <summary>
            /// -1 until the first Play, so HasCur is false and no crossfade runs on a fresh graph.
            /// </summary>
            public int Cur = -1;
            /// <summary>
            /// Weights holds the weights last written to the mixer; FromWeights is the snapshot
            /// taken at Play that the crossfade starts from, so a switch in mid-fade continues from
            /// the blended weights instead of jumping.
            /// </summary>
            public float[] Weights, FromWeights;

            // Crossfade progress from the weights in FromWeights towards the current clip.
            public float Blend = 1f;
            /// <summary>
            /// Seconds for Blend to go from 0 to 1; 0 when Play switched without a fade.
            /// </summary>
            public float BlendDur;

            public bool HasCur
            {
                get { return Cur >= 0 && Has[Cur]; }
            }

            // The current clip, and whether Tick wraps its time so it loops.
            public AnimationClip Clip;
            public bool Loop;
        }

        private static void ApplyWeights(PlayerGraph g)
        {
            if (RuleLog.IsOn()) ModLog.Every("G.ApplyWeights", 2d, $"G.ApplyWeights(g={g})");
            // Smoothstep easing of the fade: Blend 0.25 gives e = 0.0625 × 2.5 = 0.156, Blend 0.5
            // gives 0.5, and 1 or more gives exactly 1.
            var e = g.Blend >= 1f ? 1f : g.Blend * g.Blend * (3f - 2f * g.Blend);
            for (var i = 0; i < g.Weights.Length; i++)
            {
                if (!g.Has[i]) continue;
                // Each input moves from its start weight toward 1 for the current clip and 0 for
                // the rest; switching away from a fully weighted clip at e = 0.156 gives 0.844 on
                // the old input and 0.156 on the new one, so the weights still sum to 1.
                var w = Mathf.Lerp(g.FromWeights[i], i == g.Cur ? 1f : 0f, e);
                g.Weights[i] = w;
                g.Mixer.SetInputWeight(i, w);
            }
        }

        // Switches the player's graph to the named clip, crossfading from the current one.
        public static void Play(Player p, string clipName)
        {
            var a = AnimatorOf(p);
            var clip = Get(clipName);
            if (p == null || a == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("G.Play:117", 2d, $"G.Play: returns (line 117) - inputs (p={p}, clipName={clipName})");
                return;
            }

            if (clip == null)
            {
                ModLog.Warn("Missing player clip: " + clipName);
                return;
            }

            // Checked after the load, so a clip that exists in the bundle but whose name is not in
            // ClipNames still has no mixer slot.
            var i = IndexOf(clipName);
            if (i < 0)
            {
                ModLog.Warn("Unknown player clip: " + clipName);
                return;
            }

            try
            {
                PlayerGraph g;
                // The graph is rebuilt when none exists, when it was destroyed elsewhere, or when
                // the character's Animator instance changed, because its output is bound to one
                // Animator.
                if (!Graphs.TryGetValue(p, out g) || !g.Graph.IsValid() || g.Anim != a)
                {
                    if (g != null) Kill(g);
                    g = CreateGraph(a);
                    Graphs[p] = g;
                    EnsureRunner();
                }

                // Inputs are only connected when the graph is built, so a clip that could not be
                // loaded then stays unplayable until the graph is rebuilt.
                if (!g.Has[i])
                {
                    ModLog.Warn("Missing player clip: " + clipName);
                    return;
                }

                var fromCur = g.HasCur;
                var holdSettled = ModSettings.FreezeIdle.Value && clipName.ToLowerInvariant() == "pumpidle";
                var ap = g.Clips[i];
                // Every switch restarts the clip from 0, even when replaying the current one; with
                // FreezeIdle the idle clip is instead held still at IdleHoldTime.
                ap.SetTime(holdSettled ? IdleHoldTime : 0.0);
                ap.SetSpeed(holdSettled ? 0.0 : 1.0);

                // The live weights are snapshotted as the fade's starting point before Cur
                // changes.
                Array.Copy(g.Weights, g.FromWeights, g.Weights.Length);
                var d = ModSettings.ClipBlendSeconds.Value;
                // Only a switch away from a playing clip fades; the first clip of a fresh graph,
                // or a blend setting of 0.001 s or less, goes straight to full weight.
                if (fromCur && d > 0.001f)
                {
                    g.Blend = 0f;
                    g.BlendDur = d;
                }
                else
                {
                    g.Blend = 1f;
                    g.BlendDur = 0f;
                }

                g.Cur = i;
                ApplyWeights(g);
                g.Clip = clip;
                // A held idle never loops, so Tick leaves its time alone.
                g.Loop = clip.isLooping && !holdSettled;
                if (!g.Graph.IsPlaying()) g.Graph.Play();
            }
            catch (Exception ex)
            {
                // Any graph error ends this switch with a warning instead of reaching the caller.
                ModLog.Warn("Pump animation failed (" + clipName + "): " + ex.Message);
            }
        }

        public static void Release(Player p)
        {
            if (RuleLog.IsOn()) ModLog.Every("G.Release", 2d, $"G.Release(p={p})");
            if (p == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("G.Release:156", 2d, $"G.Release: returns (line 156) - inputs (p={p})");
                return;
            }

            PlayerGraph g;
            // A player with no graph is ignored, so a second Release does nothing.
            if (!Graphs.TryGetValue(p, out g)) return;
            Kill(g);
            Graphs.Remove(p);
        }

        private static void Kill(PlayerGraph g)
        {
            if (RuleLog.IsOn()) ModLog.Every("G.Kill", 2d, $"G.Kill(g={g})");
            try
            {
                // Only a still-valid graph is destroyed; a failure while destroying is logged
                // verbosely and otherwise swallowed.
                if (g.Graph.IsValid()) g.Graph.Destroy();
            }
            catch (Exception e)
            {
                ModLog.Verbose("G.Kill: " + e.GetType().FullName + ": " + e.Message + " while destroying the animation graph - left to the game");
            }
        }

        private static void Tick()
        {
            if (RuleLog.IsOn()) ModLog.Every("G.Tick", 2d, $"G.Tick: {Graphs.Count} animation graph(s)");
            if (Graphs.Count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("G.Tick:171", 2d, $"G.Tick: returns (line 171) - when Graphs.Count == 0: Graphs.Count={Graphs.Count}");
                return;
            }

            List<Player> gone = null;
            foreach (var kv in Graphs)
            {
                var g = kv.Value;
                // Entries cannot be removed while the dictionary is being enumerated, so dead ones
                // are collected here and removed after the loop; the list is only allocated when
                // one is found.
                if (kv.Key == null || !g.Graph.IsValid())
                {
                    (gone ?? (gone = new List<Player>())).Add(kv.Key);
                    continue;
                }

                if (g.Blend < 1f && g.HasCur)
                {
                    // Blend advances by frame time over BlendDur: with 0.25 s and 0.02 s frames it
                    // grows by 0.08 per frame and is clamped to 1 on the 13th frame.
                    g.Blend = g.BlendDur > 0.001f ? Mathf.Min(1f, g.Blend + Time.deltaTime / g.BlendDur) : 1f;
                    ApplyWeights(g);
                }

                // Looping is done here by wrapping the playable's time, and only for clips longer
                // than 0.05 s.
                if (g.HasCur && g.Loop && g.Clip != null && g.Clip.length > 0.05f)
                {
                    var ap = g.Clips[g.Cur];
                    var t = ap.GetTime();
                    // A 1.2 s clip read at 1.25 s is set back to 0.05 s; a non-looping clip keeps
                    // advancing past its end.
                    if (t >= g.Clip.length) ap.SetTime(t % g.Clip.length);
                }
            }

            if (gone != null)
                foreach (var p in gone)
                {
                    PlayerGraph g;
                    // Kill runs before removal so the graph is released even when its player is
                    // gone.
                    if (Graphs.TryGetValue(p, out g)) Kill(g);
                    Graphs.Remove(p);
                }
        }

        private static void EnsureRunner()
        {
            if (RuleLog.IsOn()) ModLog.Every("Runner.EnsureRunner", 2d, $"Runner.EnsureRunner: host exists={(_host != null)}");
            // Only one runner exists at a time; DontDestroyOnLoad keeps it alive across scene
            // loads.
            if (_host != null)
            {
                if (RuleLog.IsOn()) ModLog.Every("Runner.EnsureRunner:197", 2d, $"Runner.EnsureRunner: returns (line 197) - when _host != null: _host={_host}");
                return;
            }

            _host = new GameObject("DTP_PumpAnimRunner");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                // One Tick per frame serves every player's graph.
                Tick();
            }

            private void OnDestroy()
            {
                // Destroying the runner destroys all graphs, so the next Play builds a new graph
                // and, since a destroyed _host compares equal to null, a new runner as well.
                foreach (var g in Graphs.Values) Kill(g);
                Graphs.Clear();
            }
        }

        private static GameObject _host;

        private static PlayerGraph CreateGraph(Animator a)
        {
            if (RuleLog.IsOn()) ModLog.Every("G.CreateGraph", 2d, $"G.CreateGraph(a={a})");
            var n = ClipNames.Length;
            var g = new PlayerGraph { Anim = a, Graph = PlayableGraph.Create("DTP_Pump") };
            // GameTime makes the graph advance with Unity's scaled game time, the same clock as
            // the Time.deltaTime that Tick uses for the crossfade.
            g.Graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            g.Out = AnimationPlayableOutput.Create(g.Graph, "DTP", a);
            g.Mixer = AnimationMixerPlayable.Create(g.Graph, n);
            g.Out.SetSourcePlayable(g.Mixer);
            g.Clips = new AnimationClipPlayable[n];
            g.Has = new bool[n];
            g.Weights = new float[n];
            g.FromWeights = new float[n];
            // Each loaded clip starts paused at weight 0 with foot IK off, and Play later sets
            // speed and weight for the chosen one; a missing clip leaves its input unconnected
            // with Has false.
            for (var i = 0; i < n; i++)
            {
                var c = Get(ClipNames[i]);
                if (c == null) continue;
                var ap = AnimationClipPlayable.Create(g.Graph, c);
                ap.SetApplyFootIK(false);
                ap.SetSpeed(0);
                g.Graph.Connect(ap, 0, g.Mixer, i);
                g.Mixer.SetInputWeight(i, 0f);
                g.Clips[i] = ap;
                g.Has[i] = true;
            }

            if (RuleLog.IsOn()) ModLog.Every("G.CreateGraph:96", 2d, $"G.CreateGraph: returns {g} (line 96)");
            return g;
        }

        public static string Describe(Player p)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Runner.Describe(p={p})");
            var a = AnimatorOf(p);
            if (a == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"Runner.Describe: returns \"no animator\" (line 207) - inputs (p={p})");
                return "no animator";
            }

            PlayerGraph g;
            var playing = Graphs.TryGetValue(p, out g) && g.Graph.IsValid();
            var sb = new System.Text.StringBuilder();
            // Diagnostic line: whether the rig is humanoid, whether the bundle has the idle clip,
            // and which clip the player's graph is playing.
            sb.Append("humanoid=" + a.isHuman + "; pump clips in bundle=" + Ready + "; graph=" + (playing ? "playing '" + (g.Clip != null ? g.Clip.name : "?") + "'" : "none"));
            sb.Append("; " + ModSettings.AttachBool.Value + "=" + HasParam(a, ModSettings.AttachBool.Value));
            var result = sb.ToString();
            if (RuleLog.IsOn()) ModLog.Verbose("Runner.Describe: returns " + result + " (line 212)");
            return result;
        }

        private static string HasParam(Animator a, string n)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"Runner.HasParam(a={a}, n={n})");
            // Returns the parameter's bool value as text when the Animator has a parameter of that
            // name, otherwise "param missing".
            foreach (var par in a.parameters)
                if (par.name == n)
                {
                    var result = a.GetBool(n).ToString();
                    if (RuleLog.IsOn()) ModLog.Verbose("Runner.HasParam: returns " + result + " (line 218)");
                    return result;
                }
            if (RuleLog.IsOn()) ModLog.Verbose($"Runner.HasParam: returns \"param missing\" (line 219) - inputs (a={a}, n={n})");
            return "param missing";
        }
    }
}

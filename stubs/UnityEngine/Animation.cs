/*
 * Stand-in for Unity's animation types: Animator (keeps its parameters, taken from its
 * RuntimeAnimatorController; triggers are consumed at the frame's animation step; humanoid bones
 * answered from a bone map: stand-in only Animator.SetBone), RuntimeAnimatorController (stand-in only
 * RuntimeAnimatorController.Create), AnimatorControllerParameter, AnimationClip (stand-in only
 * AnimationClip.SetPlaceholder for length and looping), Avatar, HumanBodyBones with Unity's
 * numbering, AvatarIKGoal; and the playables of UnityEngine.Playables / UnityEngine.Animations
 * (PlayableGraph, AnimationMixerPlayable, AnimationClipPlayable, AnimationPlayableOutput),
 * which record what they play (graphs, connections, weights, times, bound Animator) for tests:
 * stand-in only PlayableLog. No pose is computed from clips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        /// <summary>
        /// Unity also defines RightShoulder (12), RightToes (20) and RightEye (22), which this
        /// stub's enum leaves out, so those numbers have no name here and casting to them yields an
        /// unnamed value.
        /// </summary>
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, LeftEye = 21, Jaw = 23,
        LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26,
        LeftIndexProximal = 27, LeftIndexIntermediate = 28, LeftIndexDistal = 29,
        LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32,
        LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35,
        LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38,
        RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41,
        RightIndexProximal = 42, RightIndexIntermediate = 43, RightIndexDistal = 44,
        RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47,
        RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50,
        RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53,
        UpperChest = 54, LastBone = 55
    }

    /// <summary>
    /// Unity's AvatarIKGoal has LeftFoot, RightFoot, LeftHand and RightHand. This stub declares no
    /// members, so only the default value 0 exists as a key for the IK dictionary.
    /// </summary>
    public enum AvatarIKGoal { }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    /// <summary>
    /// Unity's WrapMode also has Once, Clamp, PingPong and ClampForever. This stub keeps only Loop
    /// and Default, the two values SetPlaceholder assigns.
    /// </summary>
    public enum WrapMode { Loop = 2, Default = 0 }

    public class AnimatorControllerParameter
    {
        internal string m_Name = "";
        public string name { get => m_Name; set => m_Name = value ?? ""; }
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }

        internal AnimatorControllerParameter Copy() => new AnimatorControllerParameter { m_Name = m_Name, type = type, defaultFloat = defaultFloat, defaultInt = defaultInt, defaultBool = defaultBool };
        public override bool Equals(object o) => o is AnimatorControllerParameter p && p.m_Name == m_Name && p.type == type;
        public override int GetHashCode() => m_Name.GetHashCode();
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimatorControllerParameter[] m_Parameters = new AnimatorControllerParameter[0];
        internal AnimationClip[] m_Clips = new AnimationClip[0];

        protected RuntimeAnimatorController() { }

        /// <summary>Stand-in only: a controller with these parameters (and optionally clips).</summary>
        public static RuntimeAnimatorController Create(string name, AnimatorControllerParameter[] parameters, AnimationClip[] clips = null)
        {
            return new RuntimeAnimatorController
            {
                m_Name = name ?? "",
                m_Parameters = (parameters ?? new AnimatorControllerParameter[0]).Select(p => p.Copy()).ToArray(),
                m_Clips = clips?.ToArray() ?? new AnimationClip[0]
            };
        }
    }

    public sealed class Avatar : Object
    {
        private Avatar() { }
        public bool isHuman { get; private set; }

        /// <summary>Stand-in only: an avatar (humanoid or generic).</summary>
        public static Avatar Create(string name, bool isHuman) => new Avatar { m_Name = name ?? "", isHuman = isHuman };
    }

    public class Animator : Behaviour
    {
        private RuntimeAnimatorController m_Controller;
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, int> m_Ints = new Dictionary<string, int>();
        private Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        private Dictionary<HumanBodyBones, Transform> m_Bones = new Dictionary<HumanBodyBones, Transform>();
        private List<string> m_TriggerHistory = new List<string>();
        private Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        private Dictionary<AvatarIKGoal, (Vector3 pos, Quaternion rot, float pw, float rw)> m_IK = new Dictionary<AvatarIKGoal, (Vector3, Quaternion, float, float)>();

        private static readonly List<Animator> s_All = new List<Animator>();

        internal override void OnAddedToGameObject() { s_All.Add(this); }
        internal override void OnDestroyComponent() { s_All.Remove(this); }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                ResetParameters();
            }
        }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool logWarnings { get; set; } = true;

        /// <summary>Stand-in only: the triggers set on this Animator, in order.</summary>
        public IReadOnlyList<string> triggerHistory => m_TriggerHistory;

        /// <summary>Stand-in only: maps a humanoid bone to a transform (and makes the Animator humanoid if it had no avatar).</summary>
        public void SetBone(HumanBodyBones bone, Transform t)
        {
            if (avatar == null) avatar = Avatar.Create(name + "Avatar", true);
            if (t == null) m_Bones.Remove(bone); else m_Bones[bone] = t;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            if (!isHuman) return null;
            return m_Bones.TryGetValue(humanBoneId, out var t) && t != null ? t : null;
        }

        private void ResetParameters()
        {
            m_Floats.Clear(); m_Ints.Clear(); m_Bools.Clear();
            if (m_Controller == null) return;
            foreach (var p in m_Controller.m_Parameters)
            {
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float: m_Floats[p.name] = p.defaultFloat; break;
                    case AnimatorControllerParameterType.Int: m_Ints[p.name] = p.defaultInt; break;
                    default: m_Bools[p.name] = p.type == AnimatorControllerParameterType.Bool && p.defaultBool; break;
                }
            }
        }

        public AnimatorControllerParameter[] parameters => m_Controller == null ? new AnimatorControllerParameter[0] : m_Controller.m_Parameters.Select(p => p.Copy()).ToArray();

        private AnimatorControllerParameter Find(string name) => m_Controller?.m_Parameters.FirstOrDefault(p => p.name == name);

        private bool Check(string name, params AnimatorControllerParameterType[] types)
        {
            var p = Find(name);
            if (p != null && types.Contains(p.type)) return true;
            if (logWarnings && m_GameObject != null)
                Debug.LogWarning(p == null ? "Parameter '" + name + "' does not exist." : "Parameter type '" + types[0] + "' does not match.");
            return false;
        }

        public void SetBool(string name, bool value) { if (Check(name, AnimatorControllerParameterType.Bool)) m_Bools[name] = value; }
        public bool GetBool(string name) => Check(name, AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Trigger) && m_Bools.TryGetValue(name, out var v) && v;
        public void SetTrigger(string name)
        {
            if (!Check(name, AnimatorControllerParameterType.Trigger)) return;
            m_Bools[name] = true;
            m_TriggerHistory.Add(name);
        }
        public void ResetTrigger(string name) { if (Check(name, AnimatorControllerParameterType.Trigger)) m_Bools[name] = false; }

        /// <summary>
        /// Unity keeps a trigger set until a state machine transition uses it. This stub clears
        /// every Trigger parameter at each animation step, whether or not anything would have
        /// consumed it.
        /// </summary>
        private void ConsumeTriggers()
        {
            if (m_Controller == null) return;
            foreach (var p in m_Controller.m_Parameters)
                if (p.type == AnimatorControllerParameterType.Trigger) m_Bools[p.name] = false;
        }

        /// <summary>The frame's animation step: a state machine would consume the triggers set this frame.</summary>
        internal static void StepAll()
        {
            foreach (var a in s_All.ToArray())
                if (Object.IsAlive(a) && a.enabled && a.m_GameObject != null && a.m_GameObject.activeInHierarchy && !a.m_GameObject.isAsset)
                    a.ConsumeTriggers();
        }

        internal override void OnClonedComponent(Component source, Func<Object, Object> remap)
        {
            s_All.Add(this);
            m_Floats = new Dictionary<string, float>(m_Floats);
            m_Ints = new Dictionary<string, int>(m_Ints);
            m_Bools = new Dictionary<string, bool>(m_Bools);
            m_Bones = m_Bones.ToDictionary(kv => kv.Key, kv => (Transform)remap(kv.Value));
            m_TriggerHistory = new List<string>();
            m_LayerWeights = new Dictionary<int, float>(m_LayerWeights);
            m_IK = new Dictionary<AvatarIKGoal, (Vector3, Quaternion, float, float)>(m_IK);
        }
    }

    public sealed class AnimationClip : Object
    {
        private float m_Length;
        private bool m_Looping;

        public AnimationClip() { m_Name = ""; }

        /// <summary>Stand-in only: sets the length and looping flag a placeholder clip reports.</summary>
        public void SetPlaceholder(float length, bool isLooping)
        {
            m_Length = Mathf.Max(0f, length);
            m_Looping = isLooping;
            wrapMode = isLooping ? WrapMode.Loop : WrapMode.Default;
        }

        public float length => m_Length;
        public bool isLooping => m_Looping;
        public WrapMode wrapMode { get; set; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2 }
    public enum PlayState { Playing = 1 }

    internal sealed class GraphData
    {
        public string Name;
        public bool Valid = true;
        public bool Playing;
        public DirectorUpdateMode Mode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> Nodes = new List<PlayableNode>();
        public readonly List<OutputNode> Outputs = new List<OutputNode>();
        public float CreatedAt;
        public float DestroyedAt = -1f;
    }

    internal sealed class PlayableNode
    {
        public GraphData Graph;
        public bool Valid = true;
        public string Kind = "Playable";
        public double Time;
        public double Speed = 1.0;
        public double Duration = double.MaxValue;
        public PlayState State = PlayState.Playing;
        public readonly List<PlayableNode> Inputs = new List<PlayableNode>();
        public readonly List<float> Weights = new List<float>();
        public readonly List<PlayableNode> Outputs = new List<PlayableNode>();
        public AnimationClip Clip;
        public bool FootIK = true;

        public void EnsureInputs(int n)
        {
            while (Inputs.Count < n) { Inputs.Add(null); Weights.Add(0f); }
        }
    }

    internal sealed class OutputNode
    {
        public GraphData Graph;
        public bool Valid = true;
        public string Name;
        public Animator Target;
        public PlayableNode Source;
        public int SourcePort;
        public float Weight = 1f;
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public interface IPlayableOutput
    {
        PlayableOutputHandle GetHandle();
    }

    public struct PlayableHandle : IEquatable<PlayableHandle>
    {
        internal PlayableNode m_Node;
        internal PlayableHandle(PlayableNode node) { m_Node = node; }
        public bool Equals(PlayableHandle other) => ReferenceEquals(m_Node, other.m_Node);
        public override bool Equals(object obj) => obj is PlayableHandle h && Equals(h);
        public override int GetHashCode() => m_Node?.GetHashCode() ?? 0;
    }

    public struct PlayableOutputHandle : IEquatable<PlayableOutputHandle>
    {
        internal OutputNode m_Node;
        internal PlayableOutputHandle(OutputNode node) { m_Node = node; }
        public bool Equals(PlayableOutputHandle other) => ReferenceEquals(m_Node, other.m_Node);
        public override bool Equals(object obj) => obj is PlayableOutputHandle h && Equals(h);
        public override int GetHashCode() => m_Node?.GetHashCode() ?? 0;
    }

    public struct PlayableGraph
    {
        internal GraphData m_Data;
        internal PlayableGraph(GraphData data) { m_Data = data; }
        public static PlayableGraph Create(string name)
        {
            var d = new GraphData { Name = name ?? "", CreatedAt = UnityEngine.Time.time };
            PlayableLog.s_Graphs.Add(d);
            return new PlayableGraph(d);
        }

        internal PlayableNode NewNode(string kind)
        {
            if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid. It has either been Disposed or was never created.");
            var n = new PlayableNode { Graph = m_Data, Kind = kind };
            m_Data.Nodes.Add(n);
            return n;
        }
        internal OutputNode NewOutput(string name)
        {
            if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid. It has either been Disposed or was never created.");
            var o = new OutputNode { Graph = m_Data, Name = name ?? "" };
            m_Data.Outputs.Add(o);
            return o;
        }

        public bool IsValid() => m_Data != null && m_Data.Valid;
        public void Destroy()
        {
            if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid. It has either been Disposed or was never created.");
            m_Data.Valid = false;
            m_Data.Playing = false;
            m_Data.DestroyedAt = UnityEngine.Time.time;
            foreach (var n in m_Data.Nodes) n.Valid = false;
            foreach (var o in m_Data.Outputs) o.Valid = false;
        }
        public void Play() { if (IsValid()) m_Data.Playing = true; }
        public bool IsPlaying() => IsValid() && m_Data.Playing;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) m_Data.Mode = value; }

        /// <summary>
        /// Unity connects the given output port of the source. This stub ignores sourceOutputPort
        /// and just appends the destination to the source's output list. Each destination port
        /// still accepts only one input: a second Connect to the same port returns false.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            var s = source.GetHandle().m_Node;
            var d = destination.GetHandle().m_Node;
            if (s == null || d == null || !s.Valid || !d.Valid) return false;
            d.EnsureInputs(destinationInputPort + 1);
            if (d.Inputs[destinationInputPort] != null) return false;
            d.Inputs[destinationInputPort] = s;
            s.Outputs.Add(d);
            return true;
        }
    }

    public static class PlayableExtensions
    {
        private static PlayableNode N<U>(U p) where U : struct, IPlayable
        {
            var n = p.GetHandle().m_Node;
            if (n == null || !n.Valid || !n.Graph.Valid) throw new InvalidOperationException("This playable is not valid. It has either been Disposed or was never created.");
            return n;
        }
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => N(playable).Time = value;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable).Time;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => N(playable).Speed = value;
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable);
            if (inputIndex < 0 || inputIndex >= n.Inputs.Count) throw new ArgumentOutOfRangeException(nameof(inputIndex));
            n.Weights[inputIndex] = weight;
        }
    }

    public static class PlayableOutputExtensions
    {
        private static OutputNode N<U>(U o) where U : struct, IPlayableOutput
        {
            var n = o.GetHandle().m_Node;
            if (n == null || !n.Valid || !n.Graph.Valid) throw new InvalidOperationException("This PlayableOutput is not valid.");
            return n;
        }
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable => SetSourcePlayable(output, value, 0);
        public static void SetSourcePlayable<U, V>(this U output, V value, int port) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var o = N(output);
            o.Source = value.GetHandle().m_Node;
            o.SourcePort = port;
        }
    }

    /// <summary>
    /// Stand-in only: what the playables did, for tests. Every graph ever created is listed (with
    /// its name, whether it is still valid and playing); ClipsOn(animator) gives each clip playing
    /// into that Animator through a live graph with its effective weight, time and speed.
    /// </summary>
    public static class PlayableLog
    {
        internal static readonly List<GraphData> s_Graphs = new List<GraphData>();

        public struct ClipState
        {
            public AnimationClip clip;
            public float weight;
            public double time;
            public double speed;
            public string graphName;
            public bool graphPlaying;
        }

        internal static IEnumerable<OutputNode> OutputsFor(Animator a)
            => s_Graphs.Where(g => g.Valid).SelectMany(g => g.Outputs).Where(o => o.Valid && ReferenceEquals(o.Target, a));

        public static ClipState[] ClipsOn(Animator animator)
        {
            var res = new List<ClipState>();
            foreach (var o in OutputsFor(animator))
                if (o.Source != null) Collect(o.Source, o.Weight, o.Graph, res, 0);
            return res.ToArray();
        }

        private static void Collect(PlayableNode n, float w, GraphData g, List<ClipState> res, int depth)
        {
            if (n == null || !n.Valid || depth > 32) return;
            if (n.Clip != null)
                res.Add(new ClipState { clip = n.Clip, weight = w, time = n.Time, speed = n.Speed, graphName = g.Name, graphPlaying = g.Playing });
            for (int i = 0; i < n.Inputs.Count; i++) Collect(n.Inputs[i], w * n.Weights[i], g, res, depth + 1);
        }

        internal static void Advance(GraphData g, float dt)
        {
            foreach (var n in g.Nodes)
                if (n.Valid && n.State == PlayState.Playing) n.Time += dt * n.Speed;
        }

        /// <summary>The frame's animation step: playing game-time graphs advance their playables.</summary>
        internal static void StepAll(float dt, float unscaledDt)
        {
            foreach (var g in s_Graphs.ToArray())
            {
                if (!g.Valid || !g.Playing) continue;
                if (g.Mode == DirectorUpdateMode.GameTime) Advance(g, dt);
                else if (g.Mode == DirectorUpdateMode.UnscaledGameTime || g.Mode == DirectorUpdateMode.DSPClock) Advance(g, unscaledDt);
            }
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationMixerPlayable : IPlayable, IEquatable<AnimationMixerPlayable>
    {
        private readonly PlayableHandle m_Handle;
        internal AnimationMixerPlayable(PlayableHandle handle) { m_Handle = handle; }
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => Create(graph, inputCount, false);
        /// <summary>
        /// Unity normalizes the input weights when normalizeWeights is true. This stub ignores the
        /// flag, and ClipsOn reports the raw product of the weights along the path.
        /// </summary>
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount, bool normalizeWeights)
        {
            var n = graph.NewNode(nameof(AnimationMixerPlayable));
            n.EnsureInputs(inputCount);
            return new AnimationMixerPlayable(new PlayableHandle(n));
        }
        public PlayableHandle GetHandle() => m_Handle;
        public bool Equals(AnimationMixerPlayable other) => m_Handle.Equals(other.m_Handle);
        public override bool Equals(object obj) => obj is AnimationMixerPlayable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public struct AnimationClipPlayable : IPlayable, IEquatable<AnimationClipPlayable>
    {
        private readonly PlayableHandle m_Handle;
        internal AnimationClipPlayable(PlayableHandle handle) { m_Handle = handle; }
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var n = graph.NewNode(nameof(AnimationClipPlayable));
            n.Clip = clip;
            n.Duration = clip != null ? clip.length : 0.0;
            return new AnimationClipPlayable(new PlayableHandle(n));
        }
        public PlayableHandle GetHandle() => m_Handle;
        public void SetApplyFootIK(bool value) { if (m_Handle.m_Node != null) m_Handle.m_Node.FootIK = value; }
        public bool Equals(AnimationClipPlayable other) => m_Handle.Equals(other.m_Handle);
        public override bool Equals(object obj) => obj is AnimationClipPlayable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        private readonly PlayableOutputHandle m_Handle;
        internal AnimationPlayableOutput(PlayableOutputHandle handle) { m_Handle = handle; }
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = graph.NewOutput(name);
            o.Target = target;
            return new AnimationPlayableOutput(new PlayableOutputHandle(o));
        }
        public PlayableOutputHandle GetHandle() => m_Handle;
    }
}

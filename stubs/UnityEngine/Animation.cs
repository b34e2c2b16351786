/*
 * Stand-in for Unity's animation types: Animator (keeps its parameters, taken from its
 * RuntimeAnimatorController; triggers are consumed at the frame's animation step; humanoid bones
 * answered from a bone map: stand-in only Animator.SetBone), RuntimeAnimatorController (stand-in only
 * RuntimeAnimatorController.Create), AnimatorControllerParameter, AnimationClip (stand-in only
 * AnimationClip.SetPlaceholder for length and looping), Avatar, HumanBodyBones with Unity's
 * numbering, AvatarIKGoal; and the playables of UnityEngine.Playables / UnityEngine.Animations
 * (PlayableGraph, Playable, AnimationMixerPlayable, AnimationClipPlayable, AnimationPlayableOutput),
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
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21,
        RightEye = 22, Jaw = 23,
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

    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }
    public enum AvatarIKHint { LeftKnee = 0, RightKnee = 1, LeftElbow = 2, RightElbow = 3 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2, Fixed = 1 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    public class AnimatorControllerParameter
    {
        internal string m_Name = "";
        public string name { get => m_Name; set => m_Name = value ?? ""; }
        public int nameHash => Animator.StringToHash(m_Name);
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

        public AnimationClip[] animationClips => m_Clips.ToArray();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private RuntimeAnimatorController m_Runtime;
        private readonly Dictionary<AnimationClip, AnimationClip> m_Overrides = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Runtime;
            set
            {
                m_Runtime = value;
                m_Parameters = value?.m_Parameters.Select(p => p.Copy()).ToArray() ?? new AnimatorControllerParameter[0];
                m_Clips = value?.m_Clips.ToArray() ?? new AnimationClip[0];
            }
        }
        public AnimationClip this[AnimationClip original]
        {
            get => m_Overrides.TryGetValue(original, out var c) ? c : null;
            set => m_Overrides[original] = value;
        }
        public AnimationClip this[string name]
        {
            get => m_Clips.Where(c => c.name == name).Select(c => this[c]).FirstOrDefault();
            set { foreach (var c in m_Clips.Where(c => c.name == name)) m_Overrides[c] = value; }
        }
        public int overridesCount => m_Clips.Length;
    }

    public sealed class Avatar : Object
    {
        private Avatar() { }
        public bool isHuman { get; private set; }
        public bool isValid => true;

        /// <summary>Stand-in only: an avatar (humanoid or generic).</summary>
        public static Avatar Create(string name, bool isHuman) => new Avatar { m_Name = name ?? "", isHuman = isHuman };
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_Name;
        internal float m_Length, m_NormalizedTime, m_Speed;
        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_Name;
        public int nameHash => m_FullPath;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => 1f;
        public int tagHash => 0;
        public bool loop => false;
        public bool IsName(string name) => Animator.StringToHash(name) == m_FullPath || Animator.StringToHash(name) == m_Name;
        public bool IsTag(string tag) => false;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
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
        private int m_StateHash;
        private float m_StateStarted;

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
        public bool hasTransformHierarchy => true;
        public bool isInitialized => m_Controller != null;
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool keepAnimatorControllerStateOnDisable { get => keepAnimatorStateOnDisable; set => keepAnimatorStateOnDisable = value; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public bool stabilizeFeet { get; set; }
        public bool layersAffectMassCenter { get; set; }
        public float feetPivotActive { get; set; }
        public int layerCount => 1;
        public bool hasBoundPlayables => PlayableLog.OutputsFor(this).Any();
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 velocity => Vector3.zero;
        public Vector3 rootPosition { get => transform.position; set => transform.position = value; }
        public Quaternion rootRotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 bodyPosition { get; set; }
        public Quaternion bodyRotation { get; set; } = Quaternion.identity;
        public float humanScale => isHuman ? 1f : 1f;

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

        public static int StringToHash(string name)
        {
            // Unity uses CRC32; any stable hash serves the callers.
            unchecked
            {
                uint crc = 0xFFFFFFFF;
                foreach (char ch in name ?? "")
                {
                    crc ^= (byte)ch;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
                return (int)~crc;
            }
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
        public int parameterCount => m_Controller == null ? 0 : m_Controller.m_Parameters.Length;
        public AnimatorControllerParameter GetParameter(int index) => parameters[index];

        private AnimatorControllerParameter Find(string name) => m_Controller?.m_Parameters.FirstOrDefault(p => p.name == name);
        private AnimatorControllerParameter Find(int id) => m_Controller?.m_Parameters.FirstOrDefault(p => p.nameHash == id);
        private string NameOf(int id) => Find(id)?.name ?? "";

        private bool Check(string name, params AnimatorControllerParameterType[] types)
        {
            var p = Find(name);
            if (p != null && types.Contains(p.type)) return true;
            if (logWarnings && m_GameObject != null)
                Debug.LogWarning(p == null ? "Parameter '" + name + "' does not exist." : "Parameter type '" + types[0] + "' does not match.");
            return false;
        }

        public void SetBool(string name, bool value) { if (Check(name, AnimatorControllerParameterType.Bool)) m_Bools[name] = value; }
        public void SetBool(int id, bool value) => SetBool(NameOf(id), value);
        public bool GetBool(string name) => Check(name, AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Trigger) && m_Bools.TryGetValue(name, out var v) && v;
        public bool GetBool(int id) => GetBool(NameOf(id));
        public void SetFloat(string name, float value) { if (Check(name, AnimatorControllerParameterType.Float)) m_Floats[name] = value; }
        public void SetFloat(int id, float value) => SetFloat(NameOf(id), value);
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => Check(name, AnimatorControllerParameterType.Float) && m_Floats.TryGetValue(name, out var v) ? v : 0f;
        public float GetFloat(int id) => GetFloat(NameOf(id));
        public void SetInteger(string name, int value) { if (Check(name, AnimatorControllerParameterType.Int)) m_Ints[name] = value; }
        public void SetInteger(int id, int value) => SetInteger(NameOf(id), value);
        public int GetInteger(string name) => Check(name, AnimatorControllerParameterType.Int) && m_Ints.TryGetValue(name, out var v) ? v : 0;
        public int GetInteger(int id) => GetInteger(NameOf(id));
        public void SetTrigger(string name)
        {
            if (!Check(name, AnimatorControllerParameterType.Trigger)) return;
            m_Bools[name] = true;
            m_TriggerHistory.Add(name);
        }
        public void SetTrigger(int id) => SetTrigger(NameOf(id));
        public void ResetTrigger(string name) { if (Check(name, AnimatorControllerParameterType.Trigger)) m_Bools[name] = false; }
        public void ResetTrigger(int id) => ResetTrigger(NameOf(id));
        public bool IsParameterControlledByCurve(string name) => false;

        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out var w) ? w : (layerIndex == 0 ? 1f : 0f);
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "";
        public int GetLayerIndex(string layerName) => layerName == "Base Layer" ? 0 : -1;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new AnimatorStateInfo { m_FullPath = m_StateHash, m_Name = m_StateHash, m_Length = 1f, m_NormalizedTime = Time.time - m_StateStarted, m_Speed = speed };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public bool IsInTransition(int layerIndex) => false;
        public bool HasState(int layerIndex, int stateID) => false;
        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) { m_StateHash = StringToHash(stateName); m_StateStarted = Time.time; }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { m_StateHash = stateNameHash; m_StateStarted = Time.time; }
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) => Play(stateName);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateHashName);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => Play(stateName);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1) => Play(stateHashName);
        public void Rebind() { ResetParameters(); }
        public void WriteDefaultValues() { }
        public void Update(float deltaTime) { ConsumeTriggers(); }
        public void StartPlayback() { }
        public void StopPlayback() { }

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { var e = IK(goal); e.pos = goalPosition; m_IK[goal] = e; }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { var e = IK(goal); e.rot = goalRotation; m_IK[goal] = e; }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { var e = IK(goal); e.pw = value; m_IK[goal] = e; }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { var e = IK(goal); e.rw = value; m_IK[goal] = e; }
        public Vector3 GetIKPosition(AvatarIKGoal goal) => IK(goal).pos;
        public Quaternion GetIKRotation(AvatarIKGoal goal) => IK(goal).rot;
        public float GetIKPositionWeight(AvatarIKGoal goal) => IK(goal).pw;
        public float GetIKRotationWeight(AvatarIKGoal goal) => IK(goal).rw;
        private (Vector3 pos, Quaternion rot, float pw, float rw) IK(AvatarIKGoal goal) => m_IK.TryGetValue(goal, out var e) ? e : (Vector3.zero, Quaternion.identity, 0f, 0f);
        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) { }
        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) { }
        public void SetLookAtPosition(Vector3 lookAtPosition) { }
        public void SetLookAtWeight(float weight) { }
        public void SetLookAtWeight(float weight, float bodyWeight) { }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight) { }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight) { }
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) { }
        public void SetBoneLocalRotation(HumanBodyBones humanBoneId, Quaternion rotation)
        {
            var t = GetBoneTransform(humanBoneId);
            if (t != null) t.localRotation = rotation;
        }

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

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public string stringParameter { get; set; } = "";
        public Object objectReferenceParameter { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        private float m_Length;
        private bool m_Looping;
        private AnimationEvent[] m_Events = new AnimationEvent[0];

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
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
        public bool humanMotion => true;
        public bool empty => m_Length <= 0f;
        public bool hasGenericRootTransform => false;
        public Bounds localBounds { get; set; }
        public AnimationEvent[] events { get => m_Events.ToArray(); set => m_Events = value?.ToArray() ?? new AnimationEvent[0]; }
        public void AddEvent(AnimationEvent evt) { m_Events = m_Events.Concat(new[] { evt }).ToArray(); }
        public void SampleAnimation(GameObject go, float time) { }
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { }
        public void ClearCurves() { }
        public void EnsureQuaternionContinuity() { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }
    public enum PlayState { Paused = 0, Playing = 1, Delayed = 2 }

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
        public bool Done;
        public PlayState State = PlayState.Playing;
        public readonly List<PlayableNode> Inputs = new List<PlayableNode>();
        public readonly List<float> Weights = new List<float>();
        public readonly List<PlayableNode> Outputs = new List<PlayableNode>();
        public AnimationClip Clip;
        public bool FootIK = true;
        public bool PlayableIK;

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
        public static PlayableHandle Null => default;
        public bool IsValid() => m_Node != null && m_Node.Valid && m_Node.Graph.Valid;
        public bool Equals(PlayableHandle other) => ReferenceEquals(m_Node, other.m_Node);
        public override bool Equals(object obj) => obj is PlayableHandle h && Equals(h);
        public override int GetHashCode() => m_Node?.GetHashCode() ?? 0;
        public static bool operator ==(PlayableHandle x, PlayableHandle y) => x.Equals(y);
        public static bool operator !=(PlayableHandle x, PlayableHandle y) => !x.Equals(y);
    }

    public struct PlayableOutputHandle : IEquatable<PlayableOutputHandle>
    {
        internal OutputNode m_Node;
        internal PlayableOutputHandle(OutputNode node) { m_Node = node; }
        public static PlayableOutputHandle Null => default;
        public bool IsValid() => m_Node != null && m_Node.Valid && m_Node.Graph.Valid;
        public bool Equals(PlayableOutputHandle other) => ReferenceEquals(m_Node, other.m_Node);
        public override bool Equals(object obj) => obj is PlayableOutputHandle h && Equals(h);
        public override int GetHashCode() => m_Node?.GetHashCode() ?? 0;
    }

    public struct Playable : IPlayable, IEquatable<Playable>
    {
        private readonly PlayableHandle m_Handle;
        internal Playable(PlayableHandle handle) { m_Handle = handle; }
        public static Playable Null => default;
        public static Playable Create(PlayableGraph graph, int inputCount = 0)
        {
            var node = graph.NewNode("Playable");
            node.EnsureInputs(inputCount);
            return new Playable(new PlayableHandle(node));
        }
        public PlayableHandle GetHandle() => m_Handle;
        public bool IsPlayableOfType<T>() where T : struct, IPlayable
        {
            string k = m_Handle.m_Node?.Kind;
            return typeof(T) == typeof(Playable) || typeof(T).Name == k;
        }
        public Type GetPlayableType()
        {
            switch (m_Handle.m_Node?.Kind)
            {
                case nameof(AnimationMixerPlayable): return typeof(AnimationMixerPlayable);
                case nameof(AnimationClipPlayable): return typeof(AnimationClipPlayable);
                default: return typeof(Playable);
            }
        }
        public bool Equals(Playable other) => m_Handle.Equals(other.m_Handle);
        public override bool Equals(object obj) => obj is Playable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public struct PlayableOutput : IPlayableOutput, IEquatable<PlayableOutput>
    {
        private readonly PlayableOutputHandle m_Handle;
        internal PlayableOutput(PlayableOutputHandle handle) { m_Handle = handle; }
        public static PlayableOutput Null => default;
        public PlayableOutputHandle GetHandle() => m_Handle;
        public bool IsOutputOfType<T>() where T : struct, IPlayableOutput => typeof(T) == typeof(PlayableOutput) || typeof(T) == typeof(AnimationPlayableOutput);
        public bool Equals(PlayableOutput other) => m_Handle.Equals(other.m_Handle);
        public override bool Equals(object obj) => obj is PlayableOutput p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public struct PlayableGraph
    {
        internal GraphData m_Data;
        internal PlayableGraph(GraphData data) { m_Data = data; }

        public static PlayableGraph Create() => Create(null);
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
        public void Stop() { if (IsValid()) m_Data.Playing = false; }
        public bool IsPlaying() => IsValid() && m_Data.Playing;
        public bool IsDone() => !IsValid() || m_Data.Nodes.All(n => n.Done);
        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime) { if (IsValid()) PlayableLog.Advance(m_Data, deltaTime); }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) m_Data.Mode = value; }
        public DirectorUpdateMode GetTimeUpdateMode() => IsValid() ? m_Data.Mode : DirectorUpdateMode.GameTime;
        public string GetEditorName() => m_Data?.Name ?? "";
        public int GetPlayableCount() => IsValid() ? m_Data.Nodes.Count(n => n.Valid) : 0;
        public int GetOutputCount() => IsValid() ? m_Data.Outputs.Count(o => o.Valid) : 0;
        public PlayableOutput GetOutput(int index) => new PlayableOutput(new PlayableOutputHandle(m_Data.Outputs.Where(o => o.Valid).ElementAt(index)));
        public int GetRootPlayableCount() => IsValid() ? m_Data.Nodes.Count(n => n.Valid && n.Outputs.Count == 0) : 0;
        public Playable GetRootPlayable(int index) => new Playable(new PlayableHandle(m_Data.Nodes.Where(n => n.Valid && n.Outputs.Count == 0).ElementAt(index)));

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
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            var d = input.GetHandle().m_Node;
            if (d == null || inputPort >= d.Inputs.Count || d.Inputs[inputPort] == null) return;
            d.Inputs[inputPort].Outputs.Remove(d);
            d.Inputs[inputPort] = null;
        }
        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable => playable.Destroy();
        public void DestroyOutput<U>(U output) where U : struct, IPlayableOutput { var o = output.GetHandle().m_Node; if (o != null) o.Valid = false; }
        public void DestroySubgraph<U>(U playable) where U : struct, IPlayable => playable.Destroy();
    }

    public static class PlayableExtensions
    {
        private static PlayableNode N<U>(U p) where U : struct, IPlayable
        {
            var n = p.GetHandle().m_Node;
            if (n == null || !n.Valid || !n.Graph.Valid) throw new InvalidOperationException("This playable is not valid. It has either been Disposed or was never created.");
            return n;
        }

        public static bool IsNull<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().m_Node == null;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            var n = N(playable);
            n.Valid = false;
            foreach (var i in n.Inputs) i?.Outputs.Remove(n);
            foreach (var o in n.Outputs)
                for (int k = 0; k < o.Inputs.Count; k++) if (o.Inputs[k] == n) o.Inputs[k] = null;
        }
        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => new PlayableGraph(N(playable).Graph);
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => N(playable).Time = value;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable).Time;
        public static double GetPreviousTime<U>(this U playable) where U : struct, IPlayable => N(playable).Time;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => N(playable).Speed = value;
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => N(playable).Speed;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable => N(playable).Duration = value;
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => N(playable).Duration;
        public static void SetDone<U>(this U playable, bool value) where U : struct, IPlayable => N(playable).Done = value;
        public static bool IsDone<U>(this U playable) where U : struct, IPlayable => N(playable).Done;
        public static void Play<U>(this U playable) where U : struct, IPlayable => N(playable).State = PlayState.Playing;
        public static void Pause<U>(this U playable) where U : struct, IPlayable => N(playable).State = PlayState.Paused;
        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable => N(playable).State;
        public static void SetPropagateSetTime<U>(this U playable, bool value) where U : struct, IPlayable { }
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => N(playable).Inputs.Count;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable
        {
            var n = N(playable);
            n.EnsureInputs(value);
            while (n.Inputs.Count > value) { n.Inputs.RemoveAt(n.Inputs.Count - 1); n.Weights.RemoveAt(n.Weights.Count - 1); }
        }
        public static int GetOutputCount<U>(this U playable) where U : struct, IPlayable => N(playable).Outputs.Count;
        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var n = N(playable);
            return inputPort < n.Inputs.Count && n.Inputs[inputPort] != null ? new Playable(new PlayableHandle(n.Inputs[inputPort])) : Playable.Null;
        }
        public static Playable GetOutput<U>(this U playable, int outputPort) where U : struct, IPlayable
        {
            var n = N(playable);
            return outputPort < n.Outputs.Count ? new Playable(new PlayableHandle(n.Outputs[outputPort])) : Playable.Null;
        }
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable);
            if (inputIndex < 0 || inputIndex >= n.Inputs.Count) throw new ArgumentOutOfRangeException(nameof(inputIndex));
            n.Weights[inputIndex] = weight;
        }
        public static void SetInputWeight<U, V>(this U playable, V input, float weight) where U : struct, IPlayable where V : struct, IPlayable
        {
            var n = N(playable);
            int i = n.Inputs.IndexOf(input.GetHandle().m_Node);
            if (i >= 0) n.Weights[i] = weight;
        }
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var n = N(playable);
            return inputIndex >= 0 && inputIndex < n.Weights.Count ? n.Weights[inputIndex] : 0f;
        }
        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex) where U : struct, IPlayable where V : struct, IPlayable
            => N(playable).Graph.ToGraph().Connect(sourcePlayable, sourceOutputIndex, playable, inputIndex);
        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight) where U : struct, IPlayable where V : struct, IPlayable
        {
            ConnectInput(playable, inputIndex, sourcePlayable, sourceOutputIndex);
            SetInputWeight(playable, inputIndex, weight);
        }
        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f) where U : struct, IPlayable where V : struct, IPlayable
        {
            var n = N(playable);
            int idx = n.Inputs.Count;
            n.EnsureInputs(idx + 1);
            ConnectInput(playable, idx, sourcePlayable, sourceOutputIndex, weight);
            return idx;
        }
        public static void DisconnectInput<U>(this U playable, int inputPort) where U : struct, IPlayable => N(playable).Graph.ToGraph().Disconnect(playable, inputPort);

        internal static PlayableGraph ToGraph(this GraphData d) => new PlayableGraph(d);
    }

    public static class PlayableOutputExtensions
    {
        private static OutputNode N<U>(U o) where U : struct, IPlayableOutput
        {
            var n = o.GetHandle().m_Node;
            if (n == null || !n.Valid || !n.Graph.Valid) throw new InvalidOperationException("This PlayableOutput is not valid.");
            return n;
        }
        public static bool IsOutputNull<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().m_Node == null;
        public static bool IsOutputValid<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().IsValid();
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable => SetSourcePlayable(output, value, 0);
        public static void SetSourcePlayable<U, V>(this U output, V value, int port) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var o = N(output);
            o.Source = value.GetHandle().m_Node;
            o.SourcePort = port;
        }
        public static Playable GetSourcePlayable<U>(this U output) where U : struct, IPlayableOutput
        {
            var o = N(output);
            return o.Source != null ? new Playable(new PlayableHandle(o.Source)) : Playable.Null;
        }
        public static int GetSourceOutputPort<U>(this U output) where U : struct, IPlayableOutput => N(output).SourcePort;
        public static void SetWeight<U>(this U output, float value) where U : struct, IPlayableOutput => N(output).Weight = value;
        public static float GetWeight<U>(this U output) where U : struct, IPlayableOutput => N(output).Weight;
        public static Object GetUserData<U>(this U output) where U : struct, IPlayableOutput => null;
        public static void SetUserData<U>(this U output, Object value) where U : struct, IPlayableOutput { }
    }

    /// <summary>
    /// Stand-in only: what the playables did, for tests. Every graph ever created is listed (with
    /// its name, whether it is still valid and playing); ClipsOn(animator) gives each clip playing
    /// into that Animator through a live graph with its effective weight, time and speed.
    /// </summary>
    public static class PlayableLog
    {
        internal static readonly List<GraphData> s_Graphs = new List<GraphData>();

        public struct GraphRecord
        {
            public string name;
            public bool valid;
            public bool playing;
            public float createdAt;
            public float destroyedAt;
            public int playableCount;
            public int outputCount;
            public Animator[] targets;
        }

        public struct ClipState
        {
            public AnimationClip clip;
            public float weight;
            public double time;
            public double speed;
            public string graphName;
            public bool graphPlaying;
        }

        public static int graphsCreated => s_Graphs.Count;
        public static int graphsDestroyed => s_Graphs.Count(g => !g.Valid);
        public static int graphsAlive => s_Graphs.Count(g => g.Valid);

        public static GraphRecord[] Graphs() => s_Graphs.Select(g => new GraphRecord
        {
            name = g.Name,
            valid = g.Valid,
            playing = g.Playing,
            createdAt = g.CreatedAt,
            destroyedAt = g.DestroyedAt,
            playableCount = g.Nodes.Count,
            outputCount = g.Outputs.Count,
            targets = g.Outputs.Where(o => o.Target != null).Select(o => o.Target).ToArray()
        }).ToArray();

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
        public static AnimationMixerPlayable Null => default;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => Create(graph, inputCount, false);
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount, bool normalizeWeights)
        {
            var n = graph.NewNode(nameof(AnimationMixerPlayable));
            n.EnsureInputs(inputCount);
            return new AnimationMixerPlayable(new PlayableHandle(n));
        }
        public PlayableHandle GetHandle() => m_Handle;
        public static implicit operator Playable(AnimationMixerPlayable playable) => new Playable(playable.m_Handle);
        public static explicit operator AnimationMixerPlayable(Playable playable) => new AnimationMixerPlayable(playable.GetHandle());
        public bool Equals(AnimationMixerPlayable other) => m_Handle.Equals(other.m_Handle);
        public override bool Equals(object obj) => obj is AnimationMixerPlayable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        private readonly PlayableHandle m_Handle;
        internal AnimationLayerMixerPlayable(PlayableHandle handle) { m_Handle = handle; }
        public static AnimationLayerMixerPlayable Null => default;
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            var n = graph.NewNode(nameof(AnimationLayerMixerPlayable));
            n.EnsureInputs(inputCount);
            return new AnimationLayerMixerPlayable(new PlayableHandle(n));
        }
        public PlayableHandle GetHandle() => m_Handle;
        public static implicit operator Playable(AnimationLayerMixerPlayable playable) => new Playable(playable.m_Handle);
        public void SetLayerAdditive(uint layerIndex, bool value) { }
        public bool IsLayerAdditive(uint layerIndex) => false;
    }

    public struct AnimationClipPlayable : IPlayable, IEquatable<AnimationClipPlayable>
    {
        private readonly PlayableHandle m_Handle;
        internal AnimationClipPlayable(PlayableHandle handle) { m_Handle = handle; }
        public static AnimationClipPlayable Null => default;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var n = graph.NewNode(nameof(AnimationClipPlayable));
            n.Clip = clip;
            n.Duration = clip != null ? clip.length : 0.0;
            return new AnimationClipPlayable(new PlayableHandle(n));
        }
        public PlayableHandle GetHandle() => m_Handle;
        public AnimationClip GetAnimationClip() => m_Handle.m_Node?.Clip;
        public bool GetApplyFootIK() => m_Handle.m_Node?.FootIK ?? false;
        public void SetApplyFootIK(bool value) { if (m_Handle.m_Node != null) m_Handle.m_Node.FootIK = value; }
        public bool GetApplyPlayableIK() => m_Handle.m_Node?.PlayableIK ?? false;
        public void SetApplyPlayableIK(bool value) { if (m_Handle.m_Node != null) m_Handle.m_Node.PlayableIK = value; }
        public static implicit operator Playable(AnimationClipPlayable playable) => new Playable(playable.m_Handle);
        public static explicit operator AnimationClipPlayable(Playable playable) => new AnimationClipPlayable(playable.GetHandle());
        public bool Equals(AnimationClipPlayable other) => m_Handle.Equals(other.m_Handle);
        public override bool Equals(object obj) => obj is AnimationClipPlayable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        private readonly PlayableOutputHandle m_Handle;
        internal AnimationPlayableOutput(PlayableOutputHandle handle) { m_Handle = handle; }
        public static AnimationPlayableOutput Null => default;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = graph.NewOutput(name);
            o.Target = target;
            return new AnimationPlayableOutput(new PlayableOutputHandle(o));
        }
        public PlayableOutputHandle GetHandle() => m_Handle;
        public Animator GetTarget() => m_Handle.m_Node?.Target;
        public void SetTarget(Animator value) { if (m_Handle.m_Node != null) m_Handle.m_Node.Target = value; }
        public static implicit operator PlayableOutput(AnimationPlayableOutput output) => new PlayableOutput(output.m_Handle);
        public static explicit operator AnimationPlayableOutput(PlayableOutput output) => new AnimationPlayableOutput(output.GetHandle());
    }
}

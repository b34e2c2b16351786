/*
 * Stand-in for Unity's particle system and curves: ParticleSystem with its module structs (main,
 * emission, shape, sizeOverLifetime, colorOverLifetime, velocityOverLifetime, noise, trails...)
 * writing through to the system like Unity's, MinMaxCurve/MinMaxGradient/Burst, Play/Stop/Emit/
 * Clear with a particle count that follows emission and lifetime over the frame loop, stopAction
 * (Destroy/Disable/Callback) when a stopped system runs out of particles, and ParticleSystemRenderer
 * (added automatically with the system). Also AnimationCurve/Keyframe and Gradient with evaluation.
 * No particle is simulated in space or drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;
        public AnimationCurve() { m_Keys = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public Keyframe[] keys { get => m_Keys.ToArray(); set => m_Keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            m_Keys = m_Keys.Concat(new[] { key }).OrderBy(k => k.time).ToArray();
            return Array.FindIndex(m_Keys, k => k.time == key.time);
        }
        public void RemoveKey(int index) { var l = m_Keys.ToList(); l.RemoveAt(index); m_Keys = l.ToArray(); }
        public int MoveKey(int index, Keyframe key) { RemoveKey(index); return AddKey(key); }
        /// <summary>Hermite interpolation between keys, clamped outside.</summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[m_Keys.Length - 1].time) return m_Keys[m_Keys.Length - 1].value;
            for (int i = 0; i < m_Keys.Length - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (time < a.time || time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt;
                float t2 = t * t, t3 = t2 * t;
                float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return m_Keys[m_Keys.Length - 1].value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => m_Colors.ToArray(); set => m_Colors = (value ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => m_Alphas.ToArray(); set => m_Alphas = (value ?? new GradientAlphaKey[0]).OrderBy(k => k.time).ToArray(); }
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = EvalColor(time);
            c.a = EvalAlpha(time);
            return c;
        }
        private Color EvalColor(float t)
        {
            if (m_Colors.Length == 0) return Color.white;
            if (t <= m_Colors[0].time) return m_Colors[0].color;
            for (int i = 0; i < m_Colors.Length - 1; i++)
                if (t <= m_Colors[i + 1].time)
                {
                    if (mode == GradientMode.Fixed) return m_Colors[i + 1].color;
                    float d = m_Colors[i + 1].time - m_Colors[i].time;
                    return Color.Lerp(m_Colors[i].color, m_Colors[i + 1].color, d > 0f ? (t - m_Colors[i].time) / d : 1f);
                }
            return m_Colors[m_Colors.Length - 1].color;
        }
        private float EvalAlpha(float t)
        {
            if (m_Alphas.Length == 0) return 1f;
            if (t <= m_Alphas[0].time) return m_Alphas[0].alpha;
            for (int i = 0; i < m_Alphas.Length - 1; i++)
                if (t <= m_Alphas[i + 1].time)
                {
                    if (mode == GradientMode.Fixed) return m_Alphas[i + 1].alpha;
                    float d = m_Alphas[i + 1].time - m_Alphas[i].time;
                    return Mathf.Lerp(m_Alphas[i].alpha, m_Alphas[i + 1].alpha, d > 0f ? (t - m_Alphas[i].time) / d : 1f);
                }
            return m_Alphas[m_Alphas.Length - 1].alpha;
        }
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
    }

    public sealed class ParticleSystem : Component
    {
        // ---- value types ----

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;
            public AnimationCurve curveMin;
            public AnimationCurve curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constant;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curve?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier;
                }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return color;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradient?.Evaluate(time) ?? Color.white;
                    default: return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;
            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count)) { }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount)) { }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, new MinMaxCurve(_minCount, _maxCount)) { cycleCount = _cycleCount; repeatInterval = _repeatInterval; }
            public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval) : this(_time, _count) { cycleCount = _cycleCount; repeatInterval = _repeatInterval; }
            public short minCount { get => (short)count.constantMin; set => count.constantMin = value; }
            public short maxCount { get => (short)count.constantMax; set => count.constantMax = value; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        // ---- state (modules write through to these) ----

        internal sealed class State
        {
            public float duration = 5f;
            public bool loop = true;
            public bool prewarm;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public float gravityModifierMultiplier = 1f;
            public ParticleSystemSimulationSpace simulationSpace;
            public float simulationSpeed = 1f;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode;
            public Transform customSimulationSpace;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public List<Burst> bursts = new List<Burst>();

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f, arc = 360f, length = 5f;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one, boxThickness;
            public float randomDirectionAmount, sphericalDirectionAmount;
            public Mesh shapeMesh;

            public bool solEnabled;
            public MinMaxCurve solSize = 1f;
            public float solSizeMultiplier = 1f;
            public bool colEnabled;
            public MinMaxGradient colColor = Color.white;
            public bool volEnabled;
            public MinMaxCurve volX = 0f, volY = 0f, volZ = 0f, volSpeedModifier = 1f;
            public ParticleSystemSimulationSpace volSpace;
            public bool limitEnabled;
            public MinMaxCurve limit = 1f;
            public float dampen;
            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;
            public bool trailsEnabled;
            public bool collisionEnabled;
            public ParticleSystemCollisionType collisionType;
            public MinMaxCurve bounce = 1f, dampenCollision = 0f;
            public bool rotEnabled;
            public MinMaxCurve rotZ = 0f;
            public bool tsaEnabled;
            public int tilesX = 1, tilesY = 1;
            public State Copy()
            {
                var s = (State)MemberwiseClone();
                s.bursts = new List<Burst>(bursts);
                return s;
            }
        }

        internal State m_State = new State();
        private bool m_Playing, m_Emitting, m_Paused;
        private float m_Time, m_EmitAccumulator;
        private readonly List<float> m_Ages = new List<float>();
        private readonly List<float> m_Lifetimes = new List<float>();
        private int m_BurstsDone;

        private static readonly List<ParticleSystem> s_All = new List<ParticleSystem>();

        /// <summary>Stand-in only: particles emitted since creation (Play/Emit/bursts).</summary>
        public int totalEmitted { get; private set; }
        /// <summary>Stand-in only: how many times Play was called.</summary>
        public int playCount { get; private set; }

        internal override void OnAddedToGameObject()
        {
            s_All.Add(this);
            // Like Unity, a system added to an active scene object starts at once (playOnAwake).
            if (m_State.playOnAwake && gameObject.activeInHierarchy && !gameObject.isAsset) Play(false);
        }
        internal override void OnDestroyComponent() { s_All.Remove(this); }
        internal override void OnClonedComponent(Component source, Func<Object, Object> remap)
        {
            s_All.Add(this);
            m_State = m_State.Copy();
            if (m_State.customSimulationSpace != null) m_State.customSimulationSpace = (Transform)remap(m_State.customSimulationSpace);
            m_Playing = false; m_Emitting = false; m_Paused = false; m_Time = 0f; m_EmitAccumulator = 0f; m_BurstsDone = 0;
            totalEmitted = 0;
            playCount = 0;
            CopyLists();
            if (m_State.playOnAwake && gameObject != null && gameObject.activeInHierarchy && !gameObject.isAsset) Play(false);
        }
        private void CopyLists() { m_Ages.Clear(); m_Lifetimes.Clear(); }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isEmitting => m_Playing && m_Emitting && !m_Paused;
        public bool isStopped => !m_Playing && m_Ages.Count == 0;
        public bool isPaused => m_Paused;
        public int particleCount => m_Ages.Count;
        public float time { get => m_Time; set => m_Time = value; }
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            playCount++;
            if (!m_Playing) { m_Time = 0f; m_BurstsDone = 0; m_EmitAccumulator = 0f; }
            m_Playing = true;
            m_Emitting = true;
            m_Paused = false;
            if (withChildren) foreach (var c in ChildSystems()) c.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { m_Ages.Clear(); m_Lifetimes.Clear(); }
            if (withChildren) foreach (var c in ChildSystems()) c.Stop(false, stopBehavior);
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { m_Paused = true; if (withChildren) foreach (var c in ChildSystems()) c.Pause(false); }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { m_Ages.Clear(); m_Lifetimes.Clear(); if (withChildren) foreach (var c in ChildSystems()) c.Clear(false); }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => (m_Playing && m_Emitting) || m_Ages.Count > 0 || (withChildren && ChildSystems().Any(c => c.IsAlive(false)));
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart) { Clear(false); m_Time = 0f; m_BurstsDone = 0; }
            m_Playing = true; m_Emitting = true;
            Step(t);
            m_Paused = true;
        }
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Spawn(m_State.startLifetime.Evaluate(0f, UnityEngine.Random.value));
        }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Spawn(emitParams.startLifetime > 0f ? emitParams.startLifetime : m_State.startLifetime.Evaluate(0f, UnityEngine.Random.value));
        }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Ages.Count);
            for (int i = 0; i < n; i++)
                particles[i] = new Particle { position = transform.position, remainingLifetime = m_Lifetimes[i] - m_Ages[i], startLifetime = m_Lifetimes[i], startSize = m_State.startSize.Evaluate(0f), startColor = m_State.startColor.Evaluate(0f) };
            return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            m_Ages.Clear(); m_Lifetimes.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) { m_Lifetimes.Add(particles[i].startLifetime); m_Ages.Add(particles[i].startLifetime - particles[i].remainingLifetime); }
        }

        private IEnumerable<ParticleSystem> ChildSystems()
            => gameObject == null ? Enumerable.Empty<ParticleSystem>() : gameObject.GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);

        private void Spawn(float lifetime)
        {
            if (m_Ages.Count >= m_State.maxParticles) return;
            m_Ages.Add(0f);
            m_Lifetimes.Add(Mathf.Max(lifetime, 0.0001f));
            totalEmitted++;
        }

        private void Step(float dt)
        {
            dt *= m_State.simulationSpeed;
            // Age and retire.
            for (int i = m_Ages.Count - 1; i >= 0; i--)
            {
                m_Ages[i] += dt;
                if (m_Ages[i] >= m_Lifetimes[i]) { m_Ages.RemoveAt(i); m_Lifetimes.RemoveAt(i); }
            }
            if (!m_Playing) return;
            float prev = m_Time;
            m_Time += dt;
            if (m_Emitting)
            {
                float cycleTime = m_State.loop ? m_Time % Mathf.Max(m_State.duration, 0.0001f) : m_Time;
                if (m_State.emissionEnabled)
                {
                    m_EmitAccumulator += m_State.rateOverTime.Evaluate(cycleTime / Mathf.Max(m_State.duration, 0.0001f), UnityEngine.Random.value) * dt;
                    int n = (int)m_EmitAccumulator;
                    m_EmitAccumulator -= n;
                    for (int i = 0; i < n; i++) Spawn(m_State.startLifetime.Evaluate(0f, UnityEngine.Random.value));
                    for (int b = 0; b < m_State.bursts.Count; b++)
                    {
                        var burst = m_State.bursts[b];
                        if ((m_BurstsDone & (1 << b)) != 0) continue;
                        if (m_Time >= burst.time)
                        {
                            m_BurstsDone |= 1 << b;
                            int cycles = Math.Max(1, burst.cycleCount);
                            int count = Mathf.RoundToInt(burst.count.Evaluate(0f, UnityEngine.Random.value));
                            for (int c = 0; c < cycles; c++)
                                for (int i = 0; i < count; i++) Spawn(m_State.startLifetime.Evaluate(0f, UnityEngine.Random.value));
                        }
                    }
                }
                if (!m_State.loop && m_Time >= m_State.duration) m_Emitting = false;
                else if (m_State.loop && Math.Floor(prev / Math.Max(m_State.duration, 0.0001f)) != Math.Floor(m_Time / Math.Max(m_State.duration, 0.0001f))) m_BurstsDone = 0;
            }
            if (!m_Emitting && m_Ages.Count == 0)
            {
                m_Playing = false;
                switch (m_State.stopAction)
                {
                    case ParticleSystemStopAction.Destroy: Destroy(gameObject); break;
                    case ParticleSystemStopAction.Disable: gameObject.SetActive(false); break;
                    case ParticleSystemStopAction.Callback: gameObject.SendMessage("OnParticleSystemStopped", SendMessageOptions.DontRequireReceiver); break;
                }
            }
        }

        internal static void StepAll(float dt)
        {
            foreach (var ps in s_All.ToArray())
            {
                if (!Object.IsAlive(ps) || ps.gameObject == null || ps.gameObject.isAsset || !ps.gameObject.activeInHierarchy || ps.m_Paused) continue;
                if (!ps.m_Playing && ps.m_Ages.Count == 0) continue;
                ps.Step(dt);
            }
        }

        // ---- modules ----

        public struct MainModule
        {
            private readonly ParticleSystem m_PS;
            internal MainModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool prewarm { get => S.prewarm; set => S.prewarm = value; }
            public MinMaxCurve startDelay { get => S.startDelay; set => S.startDelay = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public float startLifetimeMultiplier { get => S.startLifetime.constantMax; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public float startSpeedMultiplier { get => S.startSpeed.constantMax; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public float startSizeMultiplier { get => S.startSize.constantMax; set => S.startSize = value; }
            public MinMaxCurve startRotation { get => S.startRotation; set => S.startRotation = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public float gravityModifierMultiplier { get => S.gravityModifierMultiplier; set => S.gravityModifierMultiplier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public Transform customSimulationSpace { get => S.customSimulationSpace; set => S.customSimulationSpace = value; }
            public float simulationSpeed { get => S.simulationSpeed; set => S.simulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => S.stopAction; set => S.stopAction = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => S.emitterVelocityMode; set => S.emitterVelocityMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_PS;
            internal EmissionModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.emissionEnabled; set => S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => S.rateOverTime.constant; set => S.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => S.rateOverDistance; set => S.rateOverDistance = value; }
            public int burstCount { get => S.bursts.Count; set { while (S.bursts.Count < value) S.bursts.Add(new Burst(0f, 0)); while (S.bursts.Count > value) S.bursts.RemoveAt(S.bursts.Count - 1); } }
            public void SetBursts(Burst[] bursts) { S.bursts = (bursts ?? new Burst[0]).ToList(); }
            public void SetBursts(Burst[] bursts, int size) { S.bursts = (bursts ?? new Burst[0]).Take(size).ToList(); }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, S.bursts.Count); for (int i = 0; i < n; i++) bursts[i] = S.bursts[i]; return n; }
            public void SetBurst(int index, Burst burst) { S.bursts[index] = burst; }
            public Burst GetBurst(int index) => S.bursts[index];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_PS;
            internal ShapeModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.shapeEnabled; set => S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float angle { get => S.angle; set => S.angle = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float radiusThickness { get => S.radiusThickness; set => S.radiusThickness = value; }
            public float arc { get => S.arc; set => S.arc = value; }
            public float length { get => S.length; set => S.length = value; }
            public Vector3 position { get => S.shapePosition; set => S.shapePosition = value; }
            public Vector3 rotation { get => S.shapeRotation; set => S.shapeRotation = value; }
            public Vector3 scale { get => S.shapeScale; set => S.shapeScale = value; }
            public Vector3 boxThickness { get => S.boxThickness; set => S.boxThickness = value; }
            public float randomDirectionAmount { get => S.randomDirectionAmount; set => S.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => S.sphericalDirectionAmount; set => S.sphericalDirectionAmount = value; }
            public Mesh mesh { get => S.shapeMesh; set => S.shapeMesh = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_PS;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.solEnabled; set => S.solEnabled = value; }
            public MinMaxCurve size { get => S.solSize; set => S.solSize = value; }
            public float sizeMultiplier { get => S.solSizeMultiplier; set => S.solSizeMultiplier = value; }
            public bool separateAxes { get; set; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_PS;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.colEnabled; set => S.colEnabled = value; }
            public MinMaxGradient color { get => S.colColor; set => S.colColor = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_PS;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.volEnabled; set => S.volEnabled = value; }
            public MinMaxCurve x { get => S.volX; set => S.volX = value; }
            public MinMaxCurve y { get => S.volY; set => S.volY = value; }
            public MinMaxCurve z { get => S.volZ; set => S.volZ = value; }
            public MinMaxCurve speedModifier { get => S.volSpeedModifier; set => S.volSpeedModifier = value; }
            public ParticleSystemSimulationSpace space { get => S.volSpace; set => S.volSpace = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_PS;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.limitEnabled; set => S.limitEnabled = value; }
            public MinMaxCurve limit { get => S.limit; set => S.limit = value; }
            public float dampen { get => S.dampen; set => S.dampen = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_PS;
            internal NoiseModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.noiseEnabled; set => S.noiseEnabled = value; }
            public MinMaxCurve strength { get => S.noiseStrength; set => S.noiseStrength = value; }
            public float frequency { get => S.noiseFrequency; set => S.noiseFrequency = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_PS;
            internal TrailModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.m_State.trailsEnabled; set => m_PS.m_State.trailsEnabled = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem m_PS;
            internal CollisionModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.collisionEnabled; set => S.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => S.collisionType; set => S.collisionType = value; }
            public MinMaxCurve bounce { get => S.bounce; set => S.bounce = value; }
            public MinMaxCurve dampen { get => S.dampenCollision; set => S.dampenCollision = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_PS;
            internal RotationOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.m_State.rotEnabled; set => m_PS.m_State.rotEnabled = value; }
            public MinMaxCurve z { get => m_PS.m_State.rotZ; set => m_PS.m_State.rotZ = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem m_PS;
            internal TextureSheetAnimationModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.m_State.tsaEnabled; set => m_PS.m_State.tsaEnabled = value; }
            public int numTilesX { get => m_PS.m_State.tilesX; set => m_PS.m_State.tilesX = value; }
            public int numTilesY { get => m_PS.m_State.tilesY; set => m_PS.m_State.tilesY = value; }
        }
    }
}

/*
 * Stand-in for Unity's particle system and curves: ParticleSystem with its module structs (main,
 * emission, shape, sizeOverLifetime, colorOverLifetime) writing through to the system like
 * Unity's, MinMaxCurve/MinMaxGradient/Burst, Play/Stop with a particle count that follows emission
 * and lifetime over the frame loop, stopAction (Destroy/Disable/Callback) when a stopped system
 * runs out of particles, and ParticleSystemRenderer (added automatically with the system). Also
 * AnimationCurve/Keyframe and Gradient with evaluation. No particle is simulated in space or drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps all settings in one shared State object that every module struct reads and writes
    /// through, and tracks particles only as parallel lists of ages and lifetimes. Play resets the
    /// clock and burst flags when the system is not already playing. StepAll then advances each
    /// live, active, unpaused system once per frame. Step ages and retires particles, emits by rate
    /// and bursts up to maxParticles, and runs the stop action once emission has ended and no
    /// particle is left. AnimationCurve evaluates with cubic Hermite interpolation between
    /// time-sorted keys and clamps outside them.
    /// </summary>
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
    }

    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;
        public AnimationCurve() { m_Keys = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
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

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => m_Colors.ToArray(); set => m_Colors = (value ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => m_Alphas.ToArray(); set => m_Alphas = (value ?? new GradientAlphaKey[0]).OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemStopAction { Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2 }
    public enum ParticleSystemShapeType { Cone = 4, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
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
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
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
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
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
            public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
        }

        // ---- state (modules write through to these) ----

        internal sealed class State
        {
            public float duration = 5f;
            public bool loop = true;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace;
            public float simulationSpeed = 1f;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public Transform customSimulationSpace;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public List<Burst> bursts = new List<Burst>();

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;

            public bool solEnabled;
            public MinMaxCurve solSize = 1f;
            public bool colEnabled;
            public MinMaxGradient colColor = Color.white;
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

        /// <summary>Stand-in only: particles emitted since creation (Play/bursts).</summary>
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
        public int particleCount => m_Ages.Count;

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
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { m_Ages.Clear(); m_Lifetimes.Clear(); }
            if (withChildren) foreach (var c in ChildSystems()) c.Stop(false, stopBehavior);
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

        /// <summary>
        /// startDelay is never read here, so emission begins on the first step after Play; Unity
        /// waits out the start delay before it emits.
        /// </summary>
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
                    // Start lifetime is sampled at time 0 here, whereas Unity samples start curves
                    // at the system's normalized time.
                    for (int i = 0; i < n; i++) Spawn(m_State.startLifetime.Evaluate(0f, UnityEngine.Random.value));
                    for (int b = 0; b < m_State.bursts.Count; b++)
                    {
                        var burst = m_State.bursts[b];
                        if ((m_BurstsDone & (1 << b)) != 0) continue;
                        if (m_Time >= burst.time)
                        {
                            m_BurstsDone |= 1 << b;
                            // All cycles of a burst spawn in the same step, and probability is
                            // ignored; Unity spaces cycles by repeatInterval and fires each one
                            // only with the given probability.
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
            public MinMaxCurve startDelay { get => S.startDelay; set => S.startDelay = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startRotation { get => S.startRotation; set => S.startRotation = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => S.stopAction; set => S.stopAction = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_PS;
            internal EmissionModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.emissionEnabled; set => S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) { S.bursts = (bursts ?? new Burst[0]).ToList(); }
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
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_PS;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.solEnabled; set => S.solEnabled = value; }
            public MinMaxCurve size { get => S.solSize; set => S.solSize = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_PS;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            private State S => m_PS.m_State;
            public bool enabled { get => S.colEnabled; set => S.colEnabled = value; }
            public MinMaxGradient color { get => S.colColor; set => S.colColor = value; }
        }
    }
}

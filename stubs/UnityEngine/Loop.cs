/*
 * Stand-in for Unity's player loop and the services driven by it: UnityEngine.Time, coroutines and
 * yield instructions (WaitForSeconds, WaitForEndOfFrame), the life-cycle dispatcher
 * (Awake/OnEnable/Start/Update/LateUpdate/FixedUpdate/OnDisable/OnDestroy by reflection) and the
 * deferred Destroy queue. Stand-in only: EngineLoop.Frame(deltaTime) and EngineLoop.Run(seconds, dt),
 * which the host and tests call instead of Unity's native loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_Time, s_DeltaTime, s_UnscaledTime, s_UnscaledDeltaTime, s_FixedTime, s_Realtime;
        internal static float s_TimeSinceLevelLoad;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        private static float s_TimeScale = 1f;

        public static float time => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float fixedTime => s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>Follows the frame loop (simulated), so runs are repeatable.</summary>
        public static float realtimeSinceStartup => s_Realtime;
        public static int frameCount => s_FrameCount;
        public static float timeScale
        {
            get => s_TimeScale;
            set
            {
                if (value < 0f) throw new ArgumentException("Time.timeScale is out of range. The value cannot be negative.");
                s_TimeScale = value;
            }
        }
    }

    /// <summary>
    /// Stand-in only: drives the engine. Frame(dt) advances Time, then runs FixedUpdate steps, pending
    /// Start calls, Update of every live enabled MonoBehaviour on active objects, coroutines,
    /// LateUpdate, end-of-frame coroutines and finally the pending Destroy calls.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>True while Frame runs.</summary>
        public static bool InFrame { get; private set; }

        public static void Frame(float deltaTime)
        {
            if (deltaTime < 0f) deltaTime = 0f;
            InFrame = true;
            try
            {
                Time.s_FrameCount++;
                float scaled = deltaTime * Time.timeScale;
                Time.s_UnscaledDeltaTime = deltaTime;
                Time.s_UnscaledTime += deltaTime;
                Time.s_Realtime += deltaTime;
                Time.s_DeltaTime = scaled;
                Time.s_Time += scaled;
                Time.s_TimeSinceLevelLoad += scaled;
                Input.BeginFrame();

                Lifecycle.RunStarts();

                // Fixed steps up to the current time.
                float fdt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
                // There is no cap on catch-up steps here, so a long frame runs every fixed step
                // that fits. For example, with fixed time and game time level, a 1 s frame at
                // fixedDeltaTime 0.02 runs 50 FixedUpdate steps. Unity limits the fixed steps of
                // one frame through Time.maximumDeltaTime.
                while (Time.s_FixedTime + fdt <= Time.s_Time + 1e-5f)
                {
                    Time.s_FixedTime += fdt;
                    Time.s_InFixedStep = true;
                    try { Lifecycle.RunMessage(MessageKind.FixedUpdate); }
                    finally { Time.s_InFixedStep = false; }
                }

                Lifecycle.RunStarts();
                Lifecycle.RunMessage(MessageKind.Update);
                Coroutines.Tick(false);
                // Animation step (between Update and LateUpdate, as in Unity).
                UnityEngine.Playables.PlayableLog.StepAll(Time.s_DeltaTime, Time.s_UnscaledDeltaTime);
                Animator.StepAll();
                ParticleSystem.StepAll(Time.s_DeltaTime);
                Lifecycle.RunMessage(MessageKind.LateUpdate);
                Coroutines.Tick(true);
                Lifecycle.ProcessDestroyQueue();
            }
            finally
            {
                InFrame = false;
            }
        }

        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            if (deltaTime <= 0f) deltaTime = 1f / 30f;
            int frames = Math.Max(1, (int)Math.Round(seconds / deltaTime));
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }
    }

    // ---- Yield instructions ------------------------------------------------------------------------

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_ResumeAt;
        internal int m_YieldFrame;
        internal bool m_Done;
        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_Active = new List<Coroutine>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = method };
            c.m_Stack.Push(routine);
            s_Active.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.m_Stack.Push(nested); continue; }
                c.m_Wait = y;
                c.m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds ws) c.m_ResumeAt = Time.time + ws.m_Seconds;
                return;
            }
        }

        private static void Finish(Coroutine c)
        {
            c.m_Done = true;
            c.m_Stack.Clear();
            s_Active.Remove(c);
        }

        private static bool Ready(Coroutine c, bool endOfFrame)
        {
            object w = c.m_Wait;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (w)
            {
                case WaitForSeconds _: return Time.time >= c.m_ResumeAt - 1e-5f;
                case Coroutine other: return other.m_Done;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case AsyncOperation op: return op.isDone;
                default: return Time.frameCount > c.m_YieldFrame;
            }
        }

        public static void Tick(bool endOfFrame)
        {
            foreach (var c in s_Active.ToArray())
            {
                if (c.m_Done) continue;
                if (!Object.IsAlive(c.m_Owner) || c.m_Owner.m_GameObject == null || !c.m_Owner.m_GameObject.activeInHierarchy)
                {
                    Finish(c);
                    continue;
                }
                if (Ready(c, endOfFrame)) Step(c);
            }
        }
        public static void StopAllOf(MonoBehaviour owner)
        {
            foreach (var c in s_Active.ToArray()) if (ReferenceEquals(c.m_Owner, owner)) Finish(c);
        }
    }

    // ---- Life-cycle --------------------------------------------------------------------------------

    internal enum MessageKind { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }

    internal static class Lifecycle
    {
        private sealed class Messages
        {
            public MethodInfo[] ByKind = new MethodInfo[8];
            public int Order;
        }

        private static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static bool s_OrderDirty;
        private static readonly List<(Object obj, float due)> s_DestroyQueue = new List<(Object, float)>();

        private static Messages MessagesOf(Type t)
        {
            if (s_Cache.TryGetValue(t, out var m)) return m;
            m = new Messages();
            foreach (MessageKind k in Enum.GetValues(typeof(MessageKind)))
                m.ByKind[(int)k] = FindMethod(t, k.ToString(), 0);
            m.Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            s_Cache[t] = m;
            return m;
        }

        internal static MethodInfo FindMethod(Type t, string name, int paramCount)
        {
            for (Type bt = t; bt != null && bt != typeof(MonoBehaviour) && bt != typeof(Object); bt = bt.BaseType)
            {
                foreach (var mi in bt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == paramCount && !mi.IsGenericMethodDefinition) return mi;
            }
            return null;
        }

        private static object Call(Object target, MessageKind kind)
        {
            MethodInfo mi = MessagesOf(target.GetType()).ByKind[(int)kind];
            if (mi == null) return null;
            try { return mi.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return null;
            }
        }

        internal static bool InvokeMessage(Object target, string method, object arg)
        {
            MethodInfo mi = FindMethod(target.GetType(), method, arg == null ? 0 : 1) ?? (arg != null ? null : FindMethod(target.GetType(), method, 1));
            if (mi == null) return false;
            try { mi.Invoke(target, mi.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return true;
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is ParticleSystem && go.GetComponent<ParticleSystemRenderer>() == null)
                CreateComponent(go, typeof(ParticleSystemRenderer));
            foreach (RequireComponent rc in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && !req.IsAbstract && go.GetComponent(req) == null) go.AddComponent(req);
            c.OnAddedToGameObject();
            return c;
        }

        internal static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (mb.m_Destroyed) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                s_Behaviours.Add(mb);
                s_OrderDirty = true;
                Call(mb, MessageKind.Awake);
            }
            if (!mb.m_Destroyed && mb.m_Enabled && !mb.m_OnEnableCalled && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                Call(mb, MessageKind.OnEnable);
            }
        }

        internal static void ActivateTree(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants(false).ToList())
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (!g.activeInHierarchy) break;
                    if (c is MonoBehaviour mb && Object.IsAlive(mb)) AwakeAndEnable(mb);
                }
            }
        }

        internal static void DeactivateTree(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants(false).ToList())
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_OnEnableCalled)
                    {
                        mb.m_OnEnableCalled = false;
                        Call(mb, MessageKind.OnDisable);
                    }
                    if (c is MonoBehaviour mb2) Coroutines.StopAllOf(mb2);
                }
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_GameObject == null || mb.m_GameObject.isAsset) return;
            if (mb.m_Enabled)
            {
                if (mb.m_Awoken && !mb.m_OnEnableCalled && mb.m_GameObject.activeInHierarchy)
                {
                    mb.m_OnEnableCalled = true;
                    Call(mb, MessageKind.OnEnable);
                }
            }
            else if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Call(mb, MessageKind.OnDisable);
            }
        }

        private static List<MonoBehaviour> Snapshot()
        {
            if (s_OrderDirty)
            {
                var sorted = s_Behaviours.OrderBy(b => MessagesOf(b.GetType()).Order).ThenBy(b => b.m_InstanceID).ToList();
                s_Behaviours.Clear();
                s_Behaviours.AddRange(sorted);
                s_OrderDirty = false;
            }
            return s_Behaviours.ToList();
        }

        internal static void RunStarts()
        {
            foreach (var mb in Snapshot())
            {
                if (mb.m_Started || mb.m_Destroyed || !mb.m_OnEnableCalled) continue;
                mb.m_Started = true;
                object r = Call(mb, MessageKind.Start);
                if (r is IEnumerator routine && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                    Coroutines.Start(mb, routine, "Start");
            }
        }

        internal static void RunMessage(MessageKind kind)
        {
            foreach (var mb in Snapshot())
            {
                if (!mb.m_Started || mb.m_Destroyed || !mb.m_OnEnableCalled) continue;
                if (MessagesOf(mb.GetType()).ByKind[(int)kind] == null) continue;
                Call(mb, kind);
            }
        }

        // ---- Destroy -------------------------------------------------------------------------------

        internal static void QueueDestroy(Object obj, float t)
        {
            s_DestroyQueue.Add((obj, Time.time + Mathf.Max(0f, t)));
        }

        internal static void ProcessDestroyQueue()
        {
            float now = Time.time + 1e-5f;
            var due = s_DestroyQueue.Where(e => e.due <= now).ToList();
            if (due.Count == 0) return;
            s_DestroyQueue.RemoveAll(e => e.due <= now);
            foreach (var (obj, _) in due)
                if (Object.IsAlive(obj)) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    DestroyComponent(c, true);
                    break;
                default:
                    obj.OnDestroyAsset();
                    MarkDestroyed(obj);
                    break;
            }
        }

        private static void MarkDestroyed(Object obj)
        {
            obj.m_Destroyed = true;
            Object.s_Live.Remove(obj.m_InstanceID);
        }

        private static void DestroyComponent(Component c, bool detach)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = false;
                    Call(mb, MessageKind.OnDisable);
                }
                Coroutines.StopAllOf(mb);
                if (mb.m_Awoken) Call(mb, MessageKind.OnDestroy);
                s_Behaviours.Remove(mb);
            }
            else c.OnDestroyComponent();
            MarkDestroyed(c);
            if (detach) c.m_GameObject?.m_Components.Remove(c);
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            var all = go.SelfAndDescendants(true).ToList();
            // OnDisable for everything enabled, then OnDestroy, then mark.
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_OnEnableCalled)
                    {
                        mb.m_OnEnableCalled = false;
                        Call(mb, MessageKind.OnDisable);
                    }
            // As in Unity, every OnDestroy of the hierarchy runs before any of its objects counts as destroyed.
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                    {
                        Coroutines.StopAllOf(mb);
                        mb.m_Awoken = false;
                        Call(mb, MessageKind.OnDestroy);
                    }
            // The transforms go last, so OnDestroy still sees the hierarchy standing, as in Unity.
            foreach (var c in all.SelectMany(g => g.m_Components.ToArray()).OrderBy(c => c is Transform ? 1 : 0).ToList())
                DestroyComponent(c, false);
            Transform t = go.transform;
            foreach (var g in all)
                MarkDestroyed(g);
            t.m_Parent?.m_Children.Remove(t);
        }
    }
}

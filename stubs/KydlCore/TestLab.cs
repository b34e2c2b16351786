/*
 * Stand-in for KydlCore's test lab (KydlCore.Common.TestHook / TestLabSupport / TestArena), from
 * the mod's hooks. [TestHook("id")] marks a static method as a hook; RunHook (stand-in only; the
 * host's "test ID [arg]" line) finds the hook by id across the loaded assemblies and runs it,
 * passing the argument when the method takes one, and returns its result as text.
 * RunInGameTests runs every static, parameterless, string-returning method of a type (in
 * declaration order) and returns one line per test plus a PASS/FAIL/SKIP tally. TestArena.MovePlayer
 * moves the local player to the arena point (Position, settable by the host).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace KydlCore.Common
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class TestHookAttribute : Attribute
    {
        public TestHookAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public static class TestLabSupport
    {
        private const BindingFlags StaticAny = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Stand-in only: every [TestHook] method of the loaded assemblies that use this library, by id.</summary>
        public static Dictionary<string, MethodInfo> FindHooks()
        {
            Dictionary<string, MethodInfo> hooks = new Dictionary<string, MethodInfo>();
            string self = typeof(TestHookAttribute).Assembly.GetName().Name;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!asm.GetReferencedAssemblies().Any(n => n.Name == self)) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (Type t in types)
                {
                    MethodInfo[] methods;
                    try { methods = t.GetMethods(StaticAny); }
                    catch (Exception) { continue; }
                    foreach (MethodInfo m in methods)
                    {
                        TestHookAttribute a = m.GetCustomAttribute<TestHookAttribute>();
                        if (a != null && !string.IsNullOrEmpty(a.Id) && !hooks.ContainsKey(a.Id)) hooks[a.Id] = m;
                    }
                }
            }
            return hooks;
        }

        /// <summary>
        /// Stand-in only: runs the [TestHook] with this id. A hook with one parameter gets `arg`
        /// (converted to the parameter's type); its return value comes back as text ("" for void).
        /// An unknown id or a failing hook answers with a line that says so.
        /// </summary>
        public static string RunHook(string id, string arg = null)
        {
            Dictionary<string, MethodInfo> hooks = FindHooks();
            if (id == null || !hooks.TryGetValue(id, out MethodInfo m))
                return "unknown test hook '" + id + "' (known: " + string.Join(", ", hooks.Keys.OrderBy(k => k, StringComparer.Ordinal)) + ")";
            ParameterInfo[] ps = m.GetParameters();
            object[] args;
            try
            {
                if (ps.Length == 0) args = new object[0];
                else if (ps.Length == 1) args = new[] { Convert(arg, ps[0]) };
                else return "test hook '" + id + "' takes " + ps.Length + " parameters";
            }
            catch (Exception e) { return "test hook '" + id + "': bad argument '" + arg + "': " + e.Message; }
            try
            {
                object r = m.Invoke(null, args);
                return m.ReturnType == typeof(void) ? "" : System.Convert.ToString(r, CultureInfo.InvariantCulture) ?? "null";
            }
            catch (TargetInvocationException e)
            {
                Exception inner = e.InnerException ?? e;
                return "test hook '" + id + "' threw " + inner.GetType().Name + ": " + inner.Message;
            }
        }

        private static object Convert(string arg, ParameterInfo p)
        {
            if (arg == null) return p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
            if (p.ParameterType == typeof(string)) return arg;
            return System.Convert.ChangeType(arg, p.ParameterType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs every static, parameterless method of `type` that returns a string, in declaration
        /// order. Each verdict should start with PASS, FAIL or SKIP; a throwing test counts as
        /// FAIL. With `log` each line also goes to the log. Returns the lines and the tally.
        /// </summary>
        public static string RunInGameTests(Type type, bool log)
        {
            if (type == null) return "FAIL: no test type";
            MethodInfo[] tests = type.GetMethods(StaticAny)
                .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0 && !m.IsSpecialName
                            && !m.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
                .OrderBy(m => m.MetadataToken)
                .ToArray();
            int pass = 0, fail = 0, skip = 0;
            StringBuilder sb = new StringBuilder();
            foreach (MethodInfo m in tests)
            {
                string verdict;
                try { verdict = (string)m.Invoke(null, null) ?? "FAIL: returned null"; }
                catch (TargetInvocationException e)
                {
                    Exception inner = e.InnerException ?? e;
                    verdict = "FAIL: threw " + inner.GetType().Name + ": " + inner.Message;
                }
                if (verdict.StartsWith("PASS", StringComparison.Ordinal)) pass++;
                else if (verdict.StartsWith("SKIP", StringComparison.Ordinal)) skip++;
                else fail++;
                string line = m.Name + ": " + verdict;
                sb.Append(line).Append('\n');
                if (log)
                {
                    if (verdict.StartsWith("PASS", StringComparison.Ordinal) || verdict.StartsWith("SKIP", StringComparison.Ordinal)) ModLog.Info("Test " + line);
                    else ModLog.Error("Test " + line);
                }
            }
            string tally = type.Name + ": " + pass + " PASS, " + fail + " FAIL, " + skip + " SKIP";
            if (log) ModLog.Info(tally);
            sb.Append(tally);
            return sb.ToString();
        }
    }

    public static class TestArena
    {
        /// <summary>Stand-in only: the point MovePlayer puts the local player on.</summary>
        public static Vector3 Position { get; set; } = Vector3.zero;

        public static string MovePlayer()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "FAIL: no local player";
            p.transform.position = Position;
            Vector3 at = p.transform.position;
            return "PASS: player moved to the arena at (" + at.x.ToString("0.##", CultureInfo.InvariantCulture) + ", "
                   + at.y.ToString("0.##", CultureInfo.InvariantCulture) + ", " + at.z.ToString("0.##", CultureInfo.InvariantCulture) + ")";
        }
    }
}

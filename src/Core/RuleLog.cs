/*
 * Routes trace lines from the rule functions to a pluggable sink, and only when a debug switch and
 * a sink are both set. Verbose writes every line. Every paces lines per key with a shared
 * stopwatch and a dictionary of last write times, so per-frame callers don't flood the log. Shown
 * flattens values onto one clipped line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DrainTarPit.Core
{
    /// <summary>
    /// Input/output tracing of the small rule functions.
    ///
    /// When debug logging is off (<see cref="DebugOn"/> returns false) or no <see cref="Sink"/> is
    /// wired, the wrappers do nothing at all. When it is on they pass each line to the sink.
    /// </summary>
    public static class RuleLog
    {
        public static Action<string> Sink { get; set; }
        public static Func<bool> DebugOn { get; set; }

        /// Debug logging requested AND target wired. Hot call sites may short-circuit
        /// with this instead of going through the wrappers.
        public static bool On => Sink != null && DebugOn != null && DebugOn();


        public static bool IsOn() => On;

        public static void Verbose(string message)
        {
            if (On) Sink(message);
        }

        /// At most one line per key per wall-clock interval — rule tracing inside per-frame loops
        /// would otherwise flood the log. The paced-out call writes nothing and returns false.
        public static bool Every(string key, double seconds, string message)
        {
            if (!On) return false;
            var now = Clock.ElapsedMilliseconds;
            // The lock makes reading and recording a key's time one step, so two callers cannot
            // both pass for the same key.
            lock (LastWritten)
            {
                // A key written at 1000 ms with seconds 2.0 skips a call at 2500 ms and writes one
                // at 3000 ms; the first use of any key always writes.
                if (LastWritten.TryGetValue(key, out var last) && now - last < seconds * 1000.0) return false;
                LastWritten[key] = now;
            }
            // The sink is called outside the lock, so a slow sink does not hold up other keys.
            Sink(message);
            return true;
        }

        private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// A value safe to place on a single log line: newlines replaced with a visible marker,
        /// long payloads clipped with their total length shown.
        public static string Shown(object value)
        {
            var s = value == null ? "null" : value.ToString();
            s = s.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ");
            s = s.Replace("CHECK OFF", "CHECK_OFF");
            // A 200-character value becomes its first 160 characters followed by "... (200
            // chars)".
            return s.Length > 160 ? s.Substring(0, 160) + "... (" + s.Length + " chars)" : s;
        }
    }
}

/*
 * Stand-in for KydlCore's logger (KydlCore.Common.ModLog), written from its callers in the mod.
 * Init hands it the plug-in's BepInEx log source, the mod name and a debug switch. Info, Warn
 * and Error always write; Verbose writes only while the switch says on; Every is a Verbose line
 * paced per key (at most one line per key within the given seconds); Check logs a labelled
 * comparison of a count with the expected one. Before Init, lines go to standard error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;

namespace KydlCore.Common
{
    public static class ModLog
    {
        private static ManualLogSource _log;
        private static string _name = "KydlCore";
        private static Func<bool> _debugOn;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();

        public static void Init(ManualLogSource log, string modName, Func<bool> debugOn)
        {
            _log = log;
            if (!string.IsNullOrEmpty(modName)) _name = modName;
            _debugOn = debugOn;
        }

        /// <summary>True while the debug switch given to Init says on.</summary>
        public static bool DebugOn
        {
            get
            {
                try { return _debugOn != null && _debugOn(); }
                catch (Exception) { return false; }
            }
        }

        public static void Info(string message)
        {
            if (_log != null) _log.LogInfo(message);
            else Fallback("Info", message);
        }

        public static void Warn(string message)
        {
            if (_log != null) _log.LogWarning(message);
            else Fallback("Warning", message);
        }

        public static void Error(string message)
        {
            if (_log != null) _log.LogError(message);
            else Fallback("Error", message);
        }

        public static void Verbose(string message)
        {
            if (!DebugOn) return;
            if (_log != null) _log.LogDebug(message);
            else Fallback("Debug", message);
        }

        /// <summary>
        /// A Verbose line paced per key: a key written less than `seconds` ago writes nothing.
        /// Returns whether the line was written.
        /// </summary>
        public static bool Every(string key, double seconds, string message)
        {
            if (!DebugOn) return false;
            long now = Clock.ElapsedMilliseconds;
            lock (LastWritten)
            {
                if (LastWritten.TryGetValue(key ?? "", out long last) && now - last < seconds * 1000.0) return false;
                LastWritten[key ?? ""] = now;
            }
            Verbose(message);
            return true;
        }

        /// <summary>
        /// Logs "label: actual (ok)" at Info when the values agree, otherwise an error naming both.
        /// Returns whether they agree.
        /// </summary>
        public static bool Check<T>(string label, T actual, T expected)
        {
            bool ok = EqualityComparer<T>.Default.Equals(actual, expected);
            if (ok) Info(label + ": " + actual + " (ok)");
            else Error(label + ": " + actual + ", expected " + expected);
            return ok;
        }

        private static void Fallback(string level, string message)
        {
            System.Console.Error.WriteLine("[" + level + ":" + _name + "] " + message);
        }
    }
}

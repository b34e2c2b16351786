/*
 * Stand-in for BepInEx.Logging: log sources, levels and listeners. The default listener prints
 * "[Level:Source] line" to standard output, as the loader's console does; a host or test may add
 * its own listener to read the log.
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// BepInEx also defines None, Fatal, Message and All; this stub has only these four levels,
        /// so there is no LogFatal or LogMessage.
        /// </summary>
        Error = 2, Warning = 4, Info = 16, Debug = 32
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>
        /// BepInEx pads the level and the source name to fixed widths here; this stub joins them
        /// without padding.
        /// </summary>
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Send(object sender, LogEventArgs e)
        {
            lock (Listeners)
                foreach (ILogListener l in Listeners.ToArray())
                    l.LogEvent(sender, e);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            Logger.Send(this, e);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

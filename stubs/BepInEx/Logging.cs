// Stand-in for BepInEx's logging: log sources, listeners and the console output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>
        /// The source name is not padded here, while BepInEx right-aligns it to ten characters.
        /// </summary>
        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            ILogListener[] listeners;
            lock (Logger.Listeners) listeners = [.. Logger.Listeners];
            foreach (var l in listeners) l.LogEvent(this, e);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level is printed, Debug included. BepInEx's console listener shows only the levels
        /// chosen in its config, and by default Debug is not among them.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    }
}

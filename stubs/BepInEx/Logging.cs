// Stand-in for BepInEx's logging: each source writes "[Level  :Source] text" to the console and to the log file.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }

    public static class Logger
    {
        private static readonly object gate = new object();
        /// <summary>BepInEx/LogOutput.log; the loader sets it.</summary>
        public static string LogFilePath;
        /// <summary>Each message as it is written: level, source, text.</summary>
        public static event Action<LogLevel, string, string> MessageLogged;

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        /// <summary>
        /// BepInEx hands each message to its registered listeners, which filter by level. This stub
        /// writes every level straight to the console and the log file.
        /// </summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            string text = data == null ? "" : data.ToString();
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, source, text);
            lock (gate)
            {
                Console.WriteLine(line);
                if (LogFilePath != null) File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            MessageLogged?.Invoke(level, source, text);
        }
    }
}

// Stand-in for the BepInEx mod loader: see README.md. Log sources; every line goes to the console and to Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public class ManualLogSource
    {
        // Every line written by any source, "[Level: Source] text", in order; tests read it.
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            string line = "[" + level + ": " + SourceName + "] " + text;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

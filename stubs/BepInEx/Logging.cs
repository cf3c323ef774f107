// Stand-in for BepInEx 5 logging (BepInEx.Logging): ManualLogSource writing BepInEx console lines, kept in Logger.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogDebug(object data)
        {
            Logger.Write("Debug", SourceName, data);
        }

        public void LogInfo(object data)
        {
            Logger.Write("Info", SourceName, data);
        }

        public void LogWarning(object data)
        {
            Logger.Write("Warning", SourceName, data);
        }

        public void LogError(object data)
        {
            Logger.Write("Error", SourceName, data);
        }
    }

    public static class Logger
    {
        // Every line written, in order; tests read and clear it.
        public static List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// Writes straight to the console on every call, with no listeners or level filtering as
        /// BepInEx's own Logger has.
        /// </summary>
        internal static void Write(string level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (Lines)
            {
                Lines.Add(line);
            }
            Console.Out.WriteLine(line);
        }
    }
}

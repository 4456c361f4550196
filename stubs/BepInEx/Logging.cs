// Stand-in for BepInEx (BepInEx.Logging.ManualLogSource): prints each line to the console with its level and source.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);

        private void Log(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
        }
    }
}

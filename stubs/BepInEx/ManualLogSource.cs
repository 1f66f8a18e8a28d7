// Stand-in for BepInEx's log source: each line goes to the console and into Lines, which tests read
// (cleared when the stand-in world resets).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }

        static ManualLogSource() { StandInEngine.onReset += () => { lock (Lines) Lines.Clear(); }; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data)
        {
            string line = "[Info   :" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

using System;
using System.IO;
using System.Net;
using Session;
using UnityEngine;
using UnityPlayer;

namespace ProjectS.Tests
{
    /// <summary>The game booted in this process as UnityPlayer boots it, with its own PlayerPrefs folder,
    /// played through UnityPlayer's device commands on a simulated clock of 60 frames a second.</summary>
    public sealed class Game : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        readonly Devices devices;
        public readonly string DataPath;

        public Game(string dataPath = null)
        {
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "projects-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            LanDiscovery.DiscoveryTarget = IPAddress.Loopback;
            devices = new Devices(output);
            Engine.Boot();
        }

        public void Run(double seconds)
        {
            for (double t = 0; t < seconds; t += 1.0 / 60) { Engine.Frame(1f / 60f); devices.AfterFrame(); }
        }

        /// <summary>Runs each command line as UnityPlayer would, a frame apart, and returns what they printed.</summary>
        public string Do(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            foreach (string line in lines) { Run(Math.Max(devices.Execute(line), 1.0 / 60)); }
            return output.ToString();
        }

        public string Screen() => Do("screen");

        public Game Restart() { Dispose(); return new Game(DataPath); }

        public void Dispose() => Engine.Shutdown();
    }
}

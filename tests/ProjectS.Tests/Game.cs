using System;
using System.IO;
using System.Linq;
using System.Net;
using Player;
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
        readonly bool realTime;

        /// <summary>Boots the game; with <paramref name="realTime"/> its frames keep pace with the clock, for play with another process.</summary>
        public Game(string dataPath = null, bool realTime = false)
        {
            this.realTime = realTime;
            // A fresh temp folder per game keeps PlayerPrefs from leaking between tests; Restart
            // passes the old one back.
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "projects-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            // Discovery is aimed at loopback so both processes find each other on one machine.
            LanDiscovery.DiscoveryTarget = IPAddress.Loopback;
            devices = new Devices(output);
            Engine.Boot();
        }

        /// <summary>Boots the game, runs <paramref name="before"/> on the menu, then plays solo and starts the gameplay scene.</summary>
        public static Game InGame(params string[] before)
        {
            var game = new Game();
            game.Run(0.5);
            game.Do(before);
            game.Do("click Solo", "run 1", "click Start", "run 2");
            return game;
        }

        /// <summary>The player this process plays.</summary>
        public static NetworkPlayer Local => NetworkPlayer.LivePlayers.Single(p => p.IsLocalPlayer);

        /// <summary>The scene's component of that type on the object of that name.</summary>
        public static T Prop<T>(string name) where T : Component => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(c => c.name == name);

        public void Run(double seconds)
        {
            // Steps of 1/60 s: 0.5 s is 30 frames; summing in double may add one frame at some
            // lengths.
            for (double t = 0; t < seconds; t += 1.0 / 60)
            {
                Engine.Frame(1f / 60f);
                devices.AfterFrame();
                // 16 ms is about one 60 fps frame of wall-clock time.
                if (realTime) System.Threading.Thread.Sleep(16);
            }
        }

        /// <summary>Runs each command line as UnityPlayer would, a frame apart, and returns what they printed.</summary>
        public string Do(params string[] lines)
        {
            // Cleared first so the result holds only these lines' output.
            output.GetStringBuilder().Clear();
            // At least one frame per line, even for commands that ask for no time.
            foreach (string line in lines) { Run(Math.Max(devices.Execute(line), 1.0 / 60)); }
            return output.ToString();
        }

        public string Screen() => Do("screen");

        /// <summary>
        /// The same DataPath is reused so saved prefs survive the restart.
        /// </summary>
        public Game Restart() { Dispose(); return new Game(DataPath, realTime); }

        public void Dispose() => Engine.Shutdown();
    }
}

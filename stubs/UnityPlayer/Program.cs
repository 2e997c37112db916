// Stand-in for Unity's player (the start): boots the engine stand-in with the first scene of the build list, runs the
// player loop in real time and plays the devices from the commands read on standard input (see README.md).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Session;
using UnityEngine;

namespace UnityPlayer
{
    /// <summary>
    /// A background thread queues input lines; each command's returned wait holds back the next
    /// command while frames keep running, a negative wait quits, and the loop ends once input is
    /// closed and the last wait has passed.
    /// </summary>
    public static class Program
    {
        const double FrameSeconds = 1.0 / 60.0;

        public static int Main(string[] args)
        {
            LanDiscovery.DiscoveryTarget = IPAddress.Loopback;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", args[i + 1]); break;
                    case "--lan-discovery": LanDiscovery.DiscoveryTarget = IPAddress.Parse(args[i + 1]); break;
                    default: Console.Error.WriteLine($"Unknown option {args[i]}. Options: --data DIR, --lan-discovery ADDRESS."); return 2;
                }
            }

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string line; (line = Console.In.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var devices = new Devices(Console.Out);
            Engine.Boot();
            var clock = Stopwatch.StartNew();
            double last = 0, runUntil = 0;
            while (!Engine.quitRequested)
            {
                while (clock.Elapsed.TotalSeconds >= runUntil && !lines.IsCompleted && lines.TryTake(out string line))
                {
                    double wait = devices.Execute(line);
                    if (wait < 0) Application.Quit();
                    runUntil = clock.Elapsed.TotalSeconds + Math.Max(wait, 0);
                    if (Engine.quitRequested) break;
                }
                if (lines.IsCompleted && clock.Elapsed.TotalSeconds >= runUntil || Engine.quitRequested) break;
                double now = clock.Elapsed.TotalSeconds;
                Engine.Frame((float)Math.Min(now - last, 0.1));
                devices.AfterFrame();
                last = now;
                double sleep = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            Engine.Shutdown();
            return 0;
        }
    }
}

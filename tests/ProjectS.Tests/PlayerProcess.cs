using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ProjectS.Tests
{
    /// <summary>A second game on this machine: UnityPlayer started as a user starts it, with its own data folder,
    /// driven through its standard input; LAN discovery goes to 127.0.0.1 (UnityPlayer's default).</summary>
    public sealed class PlayerProcess : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public PlayerProcess()
        {
            // Each process gets a fresh data folder, so names and colours saved by one test do not
            // reach another.
            string data = Path.Combine(Path.GetTempPath(), "projects-tests-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll")}\" --data \"{data}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            process = Process.Start(start);
            // A null Data marks the end of the output stream and is dropped.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public void Send(params string[] commands)
        {
            foreach (string command in commands) process.StandardInput.WriteLine(command);
            // Flushed so the process sees the commands now rather than when the buffer fills.
            process.StandardInput.Flush();
        }

        /// <summary>Sends the commands, then prints the screen and returns it (and whatever was printed before it).</summary>
        public string Screen(params string[] commands)
        {
            Send(commands);
            Send("screen");
            var text = new StringBuilder();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // Collects lines up to the end marker. After 60 s in total, it returns whatever has
            // arrived, including lines left from earlier commands.
            while (deadline > DateTime.UtcNow && lines.TryTake(out string line, deadline - DateTime.UtcNow) && line != "--- end of screen ---")
                text.AppendLine(line);
            return text.ToString();
        }

        public void Dispose()
        {
            // Asks the process to quit and waits up to 5 s. If the pipe is already closed, the
            // IOException is ignored so the kill below still runs.
            try { Send("quit"); process.WaitForExit(5000); } catch (IOException) { }
            if (!process.HasExited) process.Kill();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;

namespace AlreLio.Tests
{
    /// <summary>Runs the start (example.dll) as a player would: its own game folder, commands on standard input.</summary>
    public sealed class Game : IDisposable
    {
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "alrelio-test-" + Guid.NewGuid().ToString("N"));
        public Game() { Directory.CreateDirectory(Dir); }
        public string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "AlreLio.cfg");
        public string LedgerFile => Path.Combine(Dir, "BepInEx", "config", "AlreLio", "characters", "1001.json");
        /// <summary>The start to run; a test may point it at a copy (with AlreLio.dll beside it).</summary>
        public string Example { get; set; } = Path.Combine(AppContext.BaseDirectory, "example.dll");

        /// <summary>Starts the game with the options, sends one command a line, then quits; returns all it printed.</summary>
        public string Run(string commands, params string[] options)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Example);
            foreach (var option in options) start.ArgumentList.Add(option);
            using var process = Process.Start(start)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
            process.StandardInput.Close();
            if (!process.WaitForExit(180_000)) { process.Kill(true); throw new TimeoutException("the game did not quit"); }
            return output.Result + error.Result;
        }

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}

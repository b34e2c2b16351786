/*
 * The booted world the tests share: the example host started once in a temporary folder (the mod
 * keeps static state, as it may in a game that loads it once per process), and a way to start the
 * host as its own process for the other start modes (no bundle, no KydlTools, headless, pools).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using DrainTarPit.Example;
using Xunit;

namespace DrainTarPit.Tests
{
    public sealed class World : IDisposable
    {
        public Host Host { get; }
        public string Root { get; }
        public string BootOutput { get; }

        public World()
        {
            Root = Path.Combine(Path.GetTempPath(), "dtp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Host = Host.Boot(new HostOptions { Root = Root });
            BootOutput = Host.TakeOutput();
        }

        public string Do(string line) => Host.Do(line);

        /// <summary>
        /// edit SECTION KEY VALUE, then frames until the mod has reloaded the file (its watcher
        /// reports in real time) and a few more; returns all that was shown.
        /// </summary>
        public string Edit(string line)
        {
            var o = new StringBuilder(Host.Do("edit " + line));
            var clock = Stopwatch.StartNew();
            while (!o.ToString().Contains("Config file changed on disk - reloaded") && clock.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
                o.Append(Host.Do("wait 0.1"));
            }
            Assert.Contains("Config file changed on disk - reloaded", o.ToString());
            return o.Append(Host.Do("wait 0.2")).ToString();
        }

        /// <summary>Runs the example host as its own process with the flags and input lines; returns all it printed.</summary>
        public static string RunHost(string flags, params string[] lines) => RunHostWithConfig(flags, null, lines);

        /// <summary>As RunHost, with the mod's .cfg written beforehand (cfg null: no file yet).</summary>
        public static string RunHostWithConfig(string flags, string cfg, params string[] lines)
        {
            string root = Path.Combine(Path.GetTempPath(), "dtp-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            if (cfg != null)
                File.WriteAllText(Path.Combine(root, "BepInEx", "config", Host.ModGuid + ".cfg"), cfg);
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "DrainTarPit.Example.dll") + "\" " + flags)
            {
                WorkingDirectory = root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using (Process p = Process.Start(psi))
            {
                foreach (string l in lines)
                    p.StandardInput.WriteLine(l);
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(60000);
                return output + err.Result;
            }
        }

        public void Dispose()
        {
            Host.Shutdown();
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World>
    {
    }
}

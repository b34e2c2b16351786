/*
 * The booted world the tests share: the example host started once in a temporary folder (the mod
 * keeps static state, as it may in a game that loads it once per process), and a way to start the
 * host as its own process for the other start modes (no bundle, no KydlTools, headless, pools),
 * with the one run of the pools mod that several tests read.
 */
using System;
using System.Diagnostics;
using System.IO;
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

        /// <summary>edit SECTION KEY VALUE (the host runs frames until the mod has reloaded the file), then a few more frames; returns all that was shown.</summary>
        public string Edit(string line)
        {
            string o = Host.Do("edit " + line);
            Assert.Contains("Config file changed on disk - reloaded", o);
            return o + Host.Do("wait 0.2");
        }

        /// <summary>
        /// The one run with the pools mod (--pools, debug log on, EffectsVolume 0.3, the bundle without water_splash):
        /// a pump strokes tar twice, then one in a water pool twice, the pool is destroyed and made again and it strokes
        /// once more. CommandTests and EffectsTests read their parts.
        /// </summary>
        public static readonly Lazy<string> PoolsRun = new Lazy<string>(() => RunHostWithConfig("--pools --bundle-without=water_splash",
            "[DebugLog]\nEnable = true\n\n[Effects]\nEffectsVolume = 0.3\n",
            "learn Iron", "learn Tar", "learn Wood", "learn Resin", "learn LeatherScraps",
            "build DTP_Pump_Manual 0 2 6", "build DTP_Hose_IntakeStrainer -0.5 2.3 6 0 -90", "build DTP_Hose_OutletNozzle 0.5 2.3 6",
            "look 0 2 6", "use", "wait 1", "use", "wait 3", "dtp pits", "altuse", "wait 1", "fx",
            "pit 31.6 31 0 water", "goto 40 33 9", "build DTP_Pump_Manual 40 33 6",
            "build DTP_Hose_IntakeStrainer 39.5 33.3 6 0 -90", "build DTP_Hose_OutletNozzle 40.5 33.3 6",
            "look 40 33 6", "use", "wait 1.5", "use", "wait 0.7", "fx", "wait 1.5", "fx",
            "destroy 31.6 31 0", "pit 31.6 31 0 water", "use", "wait 0.7", "fx", "dtp pools a b", "dtp other", "quit"));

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

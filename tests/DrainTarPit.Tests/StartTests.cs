/*
 * Start-up and shut-down of the mod as the loader and the game run it.
 */
using System.IO;
using System.Linq;
using DrainTarPit.Example;
using HarmonyLib;
using Xunit;

namespace DrainTarPit.Tests
{
    /// <summary>
    /// This class shares the booted World with the settings tests, so start-up lines are read from
    /// the fixture's boot output rather than from a new start.
    /// </summary>
    [Collection("world")]
    public sealed class StartTests
    {
        private readonly World _w;

        public StartTests(World w) { _w = w; }

        [Fact]
        public void AwakeRunsToItsEndAndStartRegistersTheCommand()
        {
            Assert.Contains("DrainTarPit 2.0.2 loaded", _w.BootOutput);
            Assert.Contains("WaterAndTarPools is loaded after this mod or not installed", _w.BootOutput);
            Assert.Contains("PieceRegistrar: pieces registered: 6 (ok)", _w.BootOutput);
            string cfg = File.ReadAllText(_w.Host.ConfigFile);
            // The fixture boots in an empty temp folder, so each switch is read here as written
            // fresh at start-up.
            foreach (string key in new[] { "Enable Mod", "Enable Building", "Enable Effects", "Enable Drain", "Enable World Hose Visuals", "Enable Build Time Hose Visuals" })
                Assert.Contains(key + " = true", cfg);
            // Trimming the reply and removing the prefix leaves only the hook's bare value.
            Assert.Equal("True", _w.Do("test draintarpit.featureRunning draintarpit").Trim().Replace("test: ", ""));
            Assert.Equal("True", _w.Do("test draintarpit.tabRegistered settings").Trim().Replace("test: ", ""));
            Assert.Contains("console: DrainTarPit test: dtp info", _w.Do("dtp help"));
        }

        [Fact]
        public void EveryPatchIsAppliedAndQuitTearsDown()
        {
            // This counts the methods patched in this test process whose Harmony owners include
            // the mod's id. It must match the 15 reported by the separate process started next.
            Assert.Equal(15, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Host.ModGuid)));
            // The separate process runs with the debug log on, so the teardown lines are printed.
            string output = World.RunHostWithConfig("", "[DebugLog]\nEnable = true\n", "quit");
            Assert.Contains("PatchInstaller: Harmony patched 15 method(s)", output);
            Assert.DoesNotContain("PatchAll failed", output);
            // Only output after quit is searched, so start-up lines cannot satisfy the shutdown
            // checks.
            string shutdown = output.Substring(output.IndexOf("> quit"));
            Assert.Contains("FeatureRegistry: feature 'draintarpit' stopped", shutdown);
            Assert.Contains("HubTabs.UnregisterModPage: returns True", shutdown);
            Assert.Contains("0 method(s) still patched by the mod, settings tab gone", shutdown);
        }

        [Fact]
        public void WithoutTheBundleAwakeStopsAfterTheSettings()
        {
            // With "--no-bundle", start-up stops after the settings, so no pieces are registered.
            // Both the info command and the self test then report the missing bundle.
            string output = World.RunHost("--no-bundle", "dtp info", "test draintarpit.selftest", "quit");
            Assert.Contains("Could not load asset bundle 'draintarpit'.", output);
            Assert.DoesNotContain("Registered piece", output);
            Assert.Contains("Bundle: NOT loaded", output);
            Assert.Contains("Startup_BundleLoaded: FAIL: Plugin.Bundle is null", output);
        }
    }
}

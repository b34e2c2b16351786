/*
 * Settings, hub page, feature switch, network registration and text (issue 3), through the host:
 * the .cfg on disk, `edit` lines with the live reload, `hub`, `network`, `cfg`, `test` hooks and
 * what the game shows. Every setting changed in the shared world is put back; no piece is built
 * there (the text check that needs a ghost and a pump runs in its own process).
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrainTarPit.Example;
using UnityEngine;
using Xunit;

namespace DrainTarPit.Tests
{
    [Collection("world")]
    public sealed class SettingsTests
    {
        private readonly World _w;

        public SettingsTests(World w) { _w = w; }

        /// <summary>Writes the edits, lets the file watcher see them, then runs 1 s of frames.</summary>
        private string Reload(params string[] edits)
        {
            var sb = new StringBuilder();
            foreach (string e in edits)
                sb.Append(_w.Do("edit " + e));
            Thread.Sleep(300);
            return sb.Append(_w.Do("wait 1")).ToString();
        }

        /// <summary>Lets the reload that the mod's own save brings about pass.</summary>
        private void Settle()
        {
            Thread.Sleep(300);
            _w.Do("wait 1");
        }

        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        private bool Running() => _w.Do("test draintarpit.featureRunning draintarpit").Trim() == "test: True";

        [Fact]
        public void FreshStartWritesEverySectionWithDescriptionsDefaultsAndRanges()
        {
            string cfg = File.ReadAllText(_w.Host.ConfigFile).Replace("\r\n", "\n");
            foreach (string s in new[] { "General", "DebugLog", "Building", "Effects", "Drain", "World Hose Visuals", "Build Time Hose Visuals" })
                Assert.Contains("\n[" + s + "]\n", cfg);
            Assert.Contains("## Switches the whole mod on / off while playing. Off: no pumping, no liquid moving, no sounds or effects from this mod; pieces already built stay in the world and can still be built.\n# Setting type: Boolean\n# Default value: true\nEnable Mod = ", cfg);
            foreach (string k in new[] { "Enable Building", "Enable Effects", "Enable Drain", "Enable World Hose Visuals", "Enable Build Time Hose Visuals" })
                Assert.Contains("# Setting type: Boolean\n# Default value: true\n" + k + " = ", cfg);
            Assert.Contains("## Degrees per scroll step for pitch/roll.\n# Setting type: Single\n# Default value: 45\n# Acceptable value range: From 5 to 90\nTiltStep = ", cfg);
            Assert.Contains("# Setting type: WorldHoseStyleOption\n# Default value: Default\n# Acceptable values: Default, Transparent, Solid\nWorld Hose Style = ", cfg);
            Assert.Contains("# Setting type: Int32\n# Default value: 40\n# Acceptable value range: From 2 to 100\nMaxChainPieces = ", cfg);
            Assert.Contains("# Default value: JoyLTrigger+JoyLBumper+JoyButtonX\nTiltPad = ", cfg);
            Assert.Contains("# Setting type: Boolean\n# Default value: false\nEnable = ", cfg);
            Assert.Equal(38, Count(cfg, "# Setting type:"));
        }

        [Fact]
        public void OldKeysCarryOverAndDeadOnesAreDropped()
        {
            // [Effects] Enable holds no bool and [Drain] Enable is missing: both start on.
            string output = World.RunHostWithConfig("",
                "[General]\nEnableAll = false\nAutoReach = false\n\n[Building]\nEnable = false\n\n[Effects]\nEnable = maybe\n",
                "hub", "cfg", "quit");
            Assert.Contains("Config: 4 entry(ies) that are no longer settings were removed from the file", output);
            Assert.Contains("[General] Enable Mod = false", output);
            Assert.Contains("[General] Enable Building = false", output);
            Assert.Contains("[Drain] AutoReach = false", output);
            Assert.Contains("[General] Enable Effects = true", output);
            Assert.Contains("[General] Enable Drain = true", output);
            string cfg = output.Substring(output.IndexOf("> cfg"));
            Assert.Contains("cfg: Enable Mod = false", cfg);
            Assert.DoesNotContain("EnableAll", cfg);
            foreach (string section in new[] { "Building", "Effects" })
            {
                int at = cfg.IndexOf("cfg: [" + section + "]");
                string lines = cfg.Substring(at, cfg.IndexOf("cfg: [", at + 1) - at);
                Assert.DoesNotContain("cfg: Enable =", lines);
            }
        }

        [Fact]
        public void ADecimalCommaIsReadOnlyForFloatSettings()
        {
            string output = World.RunHostWithConfig("",
                "[Drain]\nVolumePerStroke = 7,5\nMaxChainPieces = 3,5\nDrainRadius = 1,5 m\n",
                "hub", "cfg", "quit");
            Assert.Contains("Config [Drain] VolumePerStroke = 7,5: a comma is read as the decimal point -> 7.5 (BepInEx had read 6). Please use a dot in the config file.", output);
            Assert.Contains("[Drain] VolumePerStroke = 7.5", output);
            Assert.Contains("cfg: VolumePerStroke = 7.5", output);
            // An int key and a line that is no number are left to BepInEx (its default).
            Assert.DoesNotContain("MaxChainPieces = 3,5: a comma", output);
            Assert.DoesNotContain("DrainRadius = 1,5 m: a comma", output);
            Assert.DoesNotContain("Config comma check skipped", output);
            Assert.Contains("[Drain] MaxChainPieces = 40", output);
            Assert.Contains("[Drain] DrainRadius = 4", output);
        }

        [Fact]
        public void EnableModIsListedFirst()
        {
            ConfigEntryBase entry = Chainloader.PluginInfos[Host.ModGuid].Instance.Config[new ConfigDefinition("General", "Enable Mod")];
            object tag = entry.Description.Tags.Single(t => t.GetType().Name == "ConfigurationManagerAttributes");
            Assert.Equal(1000, (int?)tag.GetType().GetField("Order").GetValue(tag));
            string general = _w.Do("hub").Split('\n').First(l => l.StartsWith("    [General]"));
            Assert.StartsWith("    [General] Enable Mod = ", general);
        }

        [Fact]
        public void EditingTheFileReloadsOnceAndRaisesSettingChanged()
        {
            string off = Reload("General Enable_Mod false", "General Enable_Mod false");
            Assert.Equal(1, Count(off, "Config file changed on disk - reloaded"));
            Assert.Contains("Config: Enable Mod = False, the mod is inert (no pumping, effects or menus)", off);
            string on = Reload("General Enable_Mod true");
            Assert.Contains("Config: Enable Mod = True, the mod is on", on);
            Settle();
        }

        [Fact]
        public void AFileMissingAtReloadIsSkippedUntilWrittenAgain()
        {
            string file = _w.Host.ConfigFile;
            _w.Do("edit Drain SnapTolerance 0.5");
            string text = File.ReadAllText(file);
            File.Delete(file);
            Thread.Sleep(300);
            // Skipped, not retried: four failed tries would have warned by now.
            string missing = _w.Do("wait 4");
            Assert.DoesNotContain("reloaded", missing);
            Assert.DoesNotContain("Config reload failed", missing);
            File.WriteAllText(file, text);
            Thread.Sleep(300);
            Assert.Contains("Config file changed on disk - reloaded", _w.Do("wait 1"));
            Assert.Contains("[Drain] SnapTolerance = 0.5", _w.Do("hub"));
            Reload("Drain SnapTolerance 0.3");
            Settle();
        }

        [Fact]
        public void TheFeatureStopsWithTheModOrAllPartsOffAndStartsAgain()
        {
            Assert.True(Running());
            Reload("General Enable_Building false", "General Enable_Drain false", "General Enable_Effects false");
            Assert.False(Running());
            Reload("General Enable_Drain true");
            Assert.True(Running());
            Reload("General Enable_Building true", "General Enable_Effects true", "General Enable_Mod false");
            Assert.False(Running());
            Reload("General Enable_Mod true");
            Assert.True(Running());
            Settle();
        }

        [Fact]
        public void TheDebugLogSwitchesVerboseAndPacedLinesLive()
        {
            Assert.DoesNotContain("[Debug:", _w.Do("wait 1"));
            string on = Reload("DebugLog Enable true");
            Assert.Contains("[Debug:DrainTarPit] Functions.IsOn(enableAll=True, own=True)", on);
            Thread.Sleep(2100);
            string frames = _w.Do("wait 2");
            Assert.InRange(Count(frames, "[Debug:DrainTarPit] Plugin.Update: config reload due="), 1, 2);
            Reload("DebugLog Enable false");
            Assert.DoesNotContain("[Debug:", _w.Do("wait 1"));
            Settle();
        }

        [Fact]
        public void TheHubPageListsTheConfigAsItIsNow()
        {
            string hub = _w.Do("hub");
            Assert.Contains("Drain Tar Pit [com.velvemex.DrainTarPit]\n  Settings [settings]\n", hub.Replace("\r\n", "\n"));
            Assert.Equal(38, hub.Split('\n').Count(l => l.StartsWith("    [")));
            Reload("Effects EffectsVolume 0.3");
            Assert.Contains("[Effects] EffectsVolume = 0.3", _w.Do("hub"));
            Reload("Effects EffectsVolume 0.6");
            Settle();
        }

        [Fact]
        public void TheModRegistersOnTheNetworkAsRequired()
        {
            Assert.Contains("com.velvemex.DrainTarPit DrainTarPit 2.0.2: required on every player, 0 setting(s) decided by the server", _w.Do("network"));
        }

        [Fact]
        public void TextIsEnglishInPieceNamesMessagesAndHoverText()
        {
            string[] prefabs = { "DTP_Pump_Manual", "DTP_Hose_IntakeStrainer", "DTP_Hose_OutletNozzle", "DTP_Hose_Straight_1m", "DTP_Hose_Straight_2m", "DTP_Hose_Elbow90" };
            string[] names = { "Hand pump", "Intake strainer hose", "Outlet nozzle hose", "Hose (1 m)", "Hose (2 m)", "Hose elbow" };
            for (int i = 0; i < prefabs.Length; i++)
            {
                Piece piece = ZNetScene.instance.GetPrefab(prefabs[i]).GetComponent<Piece>();
                Assert.Equal(names[i], Localization.instance.Localize(piece.m_name));
                string desc = Localization.instance.Localize(piece.m_description);
                Assert.DoesNotContain("[", desc);
                Assert.EndsWith("\n\nTilt: hold LeftAlt + scroll = pitch, + LeftControl = roll, Backspace = reset.", desc);
            }
            // A ghost and a pump need a world of their own.
            string output = World.RunHost("", "learn Tar", "select DTP_Hose_Elbow90", "key Backspace", "dtp spawn", "look 0 0.5 13", "quit");
            Assert.Contains("message (TopLeft): Tilt: pitch 0°, roll 0°", output);
            Assert.Contains("Intake: Nothing is attached to the pump intake", output);
        }
    }
}

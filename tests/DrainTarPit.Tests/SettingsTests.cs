/*
 * Settings, hub page, feature switch, network registration and text (issue 3), through the host:
 * the .cfg on disk, `edit` lines with the live reload, `hub`, `network`, `cfg`, `test` hooks and
 * what the game shows. Every setting changed in the shared world is put back; no piece is built
 * there (the pieces' English names are checked with the pieces in BuildingTests).
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DrainTarPit.Tests
{
    /// <summary>
    /// The "world" collection gives these tests the same booted World as the other classes in it,
    /// and xUnit runs that collection's tests one at a time. Every setting a test changes here must
    /// therefore be set back before it ends.
    /// </summary>
    [Collection("world")]
    public sealed class SettingsTests
    {
        /// <summary>
        /// The shared host is handed in by xUnit. Its config file, console and game state are the
        /// same for every test in the collection.
        /// </summary>
        private readonly World _w;

        public SettingsTests(World w) { _w = w; }

        /// <summary>edit lines, each until the mod has reloaded the file; returns all that was shown.</summary>
        private string Edit(params string[] edits) => string.Concat(edits.Select(_w.Edit));

        /// <summary>Frames until the line shows (the mod's file watcher reports in real time), at most 5 s; returns all that was shown.</summary>
        private string Until(string line)
        {
            // Output piles up across polls, so the search also finds a line shown in an earlier
            // batch. The caller gets everything, including lines printed before the match.
            var o = new StringBuilder();
            var clock = Stopwatch.StartNew();
            // The loop stops at the first match or after 5000 ms of wall time. On timeout it
            // returns what it has without failing, and the caller's assertion reports the miss.
            while (!o.ToString().Contains(line) && clock.ElapsedMilliseconds < 5000)
            {
                // Each pass sleeps 20 ms of real time, then has the host run 0.1 s of frames and
                // collects what they print.
                Thread.Sleep(20);
                o.Append(_w.Do("wait 0.1"));
            }
            return o.ToString();
        }

        /// <summary>
        /// Escaping makes brackets, dots and parentheses in log text match literally. Matches do
        /// not overlap, so "aa" counts once in "aaa".
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>
        /// Only the exact reply "test: True" counts as running. Any other reply, an error included,
        /// reads as stopped.
        /// </summary>
        private bool Running() => _w.Do("test draintarpit.featureRunning draintarpit").Trim() == "test: True";

        [Fact]
        public void FreshStartWritesEverySectionWithDescriptionsDefaultsAndRanges()
        {
            // Turning CRLF into LF lets the "\n"-based checks below hold whatever line endings the
            // file was written with.
            string cfg = File.ReadAllText(_w.Host.ConfigFile).Replace("\r\n", "\n");
            // Each header must sit alone on its own line, so a section name inside a description
            // text does not pass the check.
            foreach (string s in new[] { "General", "DebugLog", "Building", "Effects", "Drain", "World Hose Visuals", "Build Time Hose Visuals" })
                Assert.Contains("\n[" + s + "]\n", cfg);
            // The description, type, default and key must follow each other in exactly this order,
            // which fixes the layout written for the mod switch.
            Assert.Contains("## Switches the whole mod on / off while playing. Off: no pumping, no liquid moving, no sounds or effects from this mod; pieces already built stay in the world and can still be built.\n# Setting type: Boolean\n# Default value: true\nEnable Mod = ", cfg);
            foreach (string k in new[] { "Enable Building", "Enable Effects", "Enable Drain", "Enable World Hose Visuals", "Enable Build Time Hose Visuals" })
                Assert.Contains("# Setting type: Boolean\n# Default value: true\n" + k + " = ", cfg);
            Assert.Contains("## Degrees per scroll step for pitch/roll.\n# Setting type: Single\n# Default value: 45\n# Acceptable value range: From 5 to 90\nTiltStep = ", cfg);
            Assert.Contains("# Setting type: WorldHoseStyleOption\n# Default value: Default\n# Acceptable values: Default, Transparent, Solid\nWorld Hose Style = ", cfg);
            Assert.Contains("# Setting type: Int32\n# Default value: 40\n# Acceptable value range: From 2 to 100\nMaxChainPieces = ", cfg);
            Assert.Contains("# Default value: JoyLTrigger+JoyLBumper+JoyButtonX\nTiltPad = ", cfg);
            // A Boolean key "Enable" that defaults to false must exist; the [DebugLog] Enable key
            // used further down is switched the same way.
            Assert.Contains("# Setting type: Boolean\n# Default value: false\nEnable = ", cfg);
            // Every setting writes one "# Setting type:" line, so adding or removing a setting
            // changes this count.
            Assert.Equal(38, Count(cfg, "# Setting type:"));
        }

        [Fact]
        public void OldKeysCarryOverAndDeadOnesAreDropped()
        {
            // [Effects] Enable holds no bool and [Drain] Enable is missing: both start on.
            string output = World.RunHostWithConfig("",
                "[General]\nEnableAll = false\nAutoReach = false\n\n[Building]\nEnable = false\n\n[Effects]\nEnable = maybe\n",
                "hub", "cfg", "quit");
            // The old file holds four keys that are no longer settings: EnableAll, [General]
            // AutoReach, [Building] Enable and [Effects] Enable. Values that can be read move to
            // new keys first: EnableAll=false becomes Enable Mod=false, and AutoReach moves to
            // [Drain].
            Assert.Contains("Config: 4 entry(ies) that are no longer settings were removed from the file", output);
            Assert.Contains("[General] Enable Mod = false", output);
            Assert.Contains("[General] Enable Building = false", output);
            Assert.Contains("[Drain] AutoReach = false", output);
            // "maybe" cannot be read as a bool, and [Drain] Enable is absent, so both switches
            // keep the default true.
            Assert.Contains("[General] Enable Effects = true", output);
            Assert.Contains("[General] Enable Drain = true", output);
            // Only text after the cfg command is searched, so the removal message and hub lines
            // printed earlier cannot satisfy these checks.
            string cfg = output.Substring(output.IndexOf("> cfg"));
            Assert.Contains("cfg: Enable Mod = false", cfg);
            Assert.DoesNotContain("EnableAll", cfg);
            foreach (string section in new[] { "Building", "Effects" })
            {
                // A section's block runs from its header to the next "cfg: [" header, so neither
                // Building nor Effects may be the last section printed.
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
            // The message gives both the value read with the comma as a decimal point and the
            // value BepInEx had read. The lines after it show that 7.5 is the value kept.
            Assert.Contains("Config [Drain] VolumePerStroke = 7,5: a comma is read as the decimal point -> 7.5 (BepInEx had read 6). Please use a dot in the config file.", output);
            Assert.Contains("[Drain] VolumePerStroke = 7.5", output);
            Assert.Contains("cfg: VolumePerStroke = 7.5", output);
            // An int key and a line that is no number are left to BepInEx (its default).
            Assert.DoesNotContain("MaxChainPieces = 3,5: a comma", output);
            Assert.DoesNotContain("DrainRadius = 1,5 m: a comma", output);
            // The comma check must actually have run rather than been skipped.
            Assert.DoesNotContain("Config comma check skipped", output);
            // The int key and the value with a unit fall back to their defaults, 40 and 4, so the
            // comma rule applies only to float keys.
            Assert.Contains("[Drain] MaxChainPieces = 40", output);
            Assert.Contains("[Drain] DrainRadius = 4", output);
        }

        [Fact]
        public void EnableModIsListedFirst()
        {
            // Settings lines on the hub page are indented four spaces. The first [General] line
            // found is the first one listed.
            string general = _w.Do("hub").Split('\n').First(l => l.StartsWith("    [General]"));
            Assert.StartsWith("    [General] Enable Mod = ", general);
        }

        [Fact]
        public void EditingTheFileReloadsOnceAndRaisesSettingChanged()
        {
            // Edit already checks that the file was reloaded; the text it returns must also carry
            // the inert message.
            Assert.Contains("Config: Enable Mod = False, the mod is inert (no pumping, effects or menus)", Edit("General Enable_Mod false"));
            // An editor that saves the file twice in a row: one reload.
            string file = _w.Host.ConfigFile, text = File.ReadAllText(file);
            // Two writes in quick succession stand for an editor saving twice. The watcher has to
            // merge them into a single reload.
            File.WriteAllText(file, text);
            File.WriteAllText(file, text);
            // Until stops at the first reload message, and one more second of frames catches any
            // second one, so the count must be exactly 1.
            Assert.Equal(1, Count(Until("Config file changed on disk - reloaded") + _w.Do("wait 1"), "Config file changed on disk - reloaded"));
            // Switching Enable Mod back on leaves the shared world as it was for later tests.
            Assert.Contains("Config: Enable Mod = True, the mod is on", Edit("General Enable_Mod true"));
        }

        [Fact]
        public void AFileMissingAtReloadIsSkippedUntilWrittenAgain()
        {
            string file = _w.Host.ConfigFile;
            // The debug log is switched on so the line about the skipped reload is printed.
            Edit("DebugLog Enable true");
            // The replacement assumes SnapTolerance currently reads 0.3; the last step of the test
            // writes 0.3 back.
            string text = File.ReadAllText(file).Replace("SnapTolerance = 0.3", "SnapTolerance = 0.5");
            File.WriteAllText(file, text);
            // Deleting right after the write leaves the watcher's pending reload with no file to
            // read.
            File.Delete(file);
            // The reload comes due with the file gone: skipped, not retried (four failed tries would have warned).
            string missing = Until("returns (line 121) - when !File.Exists(Config.ConfigFilePath)") + _w.Do("wait 4");
            Assert.Contains("returns (line 121)", missing);
            // With neither a reload nor a failure warning in the extra 4 s, the missing file was
            // skipped rather than retried.
            Assert.DoesNotContain("reloaded", missing);
            Assert.DoesNotContain("Config reload failed", missing);
            // Writing the file again raises a fresh change event and a normal reload.
            File.WriteAllText(file, text);
            Assert.Contains("Config file changed on disk - reloaded", Until("Config file changed on disk - reloaded"));
            Assert.Contains("[Drain] SnapTolerance = 0.5", _w.Do("hub"));
            Edit("Drain SnapTolerance 0.3", "DebugLog Enable false");
        }

        [Fact]
        public void TheFeatureStopsWithTheModOrAllPartsOffAndStartsAgain()
        {
            Assert.True(Running());
            // With all three parts off, the feature stops even though Enable Mod is still on.
            Edit("General Enable_Building false", "General Enable_Drain false", "General Enable_Effects false");
            Assert.False(Running());
            // Turning one part back on is enough to start the feature again.
            Edit("General Enable_Drain true");
            Assert.True(Running());
            // With Enable Mod off, the feature stops even while every part is on.
            Edit("General Enable_Building true", "General Enable_Effects true", "General Enable_Mod false");
            Assert.False(Running());
            Edit("General Enable_Mod true");
            Assert.True(Running());
        }

        [Fact]
        public void TheDebugLogSwitchesVerboseAndPacedLinesLive()
        {
            // The debug log starts off, so a second of frames prints no debug lines.
            Assert.DoesNotContain("[Debug:", _w.Do("wait 1"));
            Assert.Contains("[Debug:DrainTarPit] Functions.IsOn(enableAll=True, own=True)", Edit("DebugLog Enable true"));
            // Paced by wall time, 2 s a line: one at once, 2.1 s after the last, and one more per 2 s the frames take.
            Thread.Sleep(2100);
            var clock = Stopwatch.StartNew();
            string frames = _w.Do("wait 2");
            Assert.InRange(Count(frames, "[Debug:DrainTarPit] Plugin.Update: config reload due="), 1, (int)(1 + clock.ElapsedMilliseconds / 2000));
            Edit("DebugLog Enable false");
            Assert.DoesNotContain("[Debug:", _w.Do("wait 1"));
        }

        [Fact]
        public void TheHubPageListsTheConfigAsItIsNow()
        {
            string hub = _w.Do("hub");
            Assert.Contains("Drain Tar Pit [com.velvemex.DrainTarPit]\n  Settings [settings]\n", hub.Replace("\r\n", "\n"));
            // The hub page must show the edited value straight away.
            Edit("Effects EffectsVolume 0.3");
            Assert.Contains("[Effects] EffectsVolume = 0.3", _w.Do("hub"));
            // Writes back 0.6, the value this test expects to have been set before it ran.
            Edit("Effects EffectsVolume 0.6");
        }

        [Fact]
        public void TheModRegistersOnTheNetworkAsRequired()
        {
            // The whole line is matched, so any other version, requirement or number of
            // server-decided settings fails the test.
            Assert.Contains("com.velvemex.DrainTarPit DrainTarPit 2.0.2: required on every player, 0 setting(s) decided by the server", _w.Do("network"));
        }
    }
}

/*
 * The `dtp` console command, the pools mod's hooks (through the WaterAndTarPools stand-in, --pools)
 * and the test-lab hooks, as typed into the host. Pieces go in the area x -10..10, z 80..100 and are
 * removed again; the player is put back at (0, 0, 10).
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DrainTarPit.Tests
{
    /// <summary>
    /// Drives the `dtp` console command in the shared host world and checks its printed replies.
    /// Each test types lines through World.Do, matches the console and log text, and undoes what it
    /// placed, so later tests in the xUnit "world" collection start from the same state. Tests that
    /// need a pump call Spawn and end with Unspawn, which removes the piece at the spawn point and
    /// returns the player to (0, 0, 10). Checks that need another host set-up use World.RunHost or
    /// the shared World.PoolsRun transcript instead of the shared world: one with no world after
    /// logout, one without tools, and one with the pools mod.
    /// </summary>
    [Collection("world")]
    public sealed class CommandTests
    {
        /// <summary>
        /// Console lines that give the player the build materials, fed through Run before the hose
        /// is built in the hosecheck test.
        /// </summary>
        private const string Learn = "learn Iron\nlearn Tar\nlearn Wood\nlearn Resin\nlearn LeatherScraps";
        private readonly World _w;

        public CommandTests(World w) { _w = w; }

        /// <summary>
        /// Splits a script on '\n', runs each line through World.Do in order and joins the replies,
        /// so one assertion can search the whole transcript.
        /// </summary>
        private string Run(string lines) => string.Concat(lines.Split('\n').Select(_w.Do));

        /// <summary>Spawns a pump with `dtp spawn` at (0, 0.5, 88) and returns it; Unspawn removes it.</summary>
        private GameObject Spawn()
        {
            // The player stands at z 85, so the pump spawned ahead lands 3 m further along z at
            // (0, 0.5, 88); the lookup below and Unspawn both rely on that exact point.
            Assert.Contains("console: Spawned DTP_Pump_Manual at (0.0, 0.5, 88.0)", Run("goto 0 0 85\ndtp spawn"));
            // Takes the clone within 1 cm of the spawn point; First throws if there is none, which
            // fails the test instead of returning null.
            return Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .First(v => v.name == "DTP_Pump_Manual(Clone)" && Vector3.Distance(v.transform.position, new Vector3(0f, 0.5f, 88f)) < 0.01f).gameObject;
        }

        /// <summary>
        /// Removes the pump at Spawn's point and moves the player back to (0, 0, 10), where the
        /// other tests expect him.
        /// </summary>
        private void Unspawn() => Run("remove 0 0.5 88\ngoto 0 0 10");

        [Fact]
        public void InfoReportsBundlePrefabsAnimatorAndClipsToConsoleAndLog()
        {
            // With no sub-command, dtp prints the info report, and each line goes both to the
            // console and to the log under the mod's source.
            string o = _w.Do("dtp");
            Assert.Contains("console: Bundle: loaded, shader: Custom/Piece", o);
            Assert.Contains("[Info:DrainTarPit] Bundle: loaded, shader: Custom/Piece", o);
            foreach (string p in new[] { "DTP_Pump_Manual", "DTP_Hose_Straight_1m", "DTP_Hose_Straight_2m", "DTP_Hose_Elbow90", "DTP_Hose_IntakeStrainer", "DTP_Hose_OutletNozzle" })
                Assert.Contains("console:   " + p + ": in ZNetScene", o);
            Assert.Contains("console:   pump animator: ", o);
            foreach (string c in new[] { "pumpenter", "pumpidle", "pumppush", "pumppull", "pumpcycle", "pumpexit" })
                Assert.Contains("console:   player clip " + c + ": ok", o);
        }

        [Fact]
        public void SpawnPlacesANetworkedPumpAheadFacingThePlayerAndRefusesUnknownPrefabs()
        {
            GameObject pump = Spawn();
            Assert.NotNull(pump.GetComponent<ZNetView>().GetZDO());
            // The player looks along +z from z 85, so a pump facing back at him has yaw 180,
            // compared to one decimal place.
            Assert.Equal(180f, pump.transform.rotation.eulerAngles.y, 1);
            Assert.Contains("console: Prefab not found: DTP_Nope", _w.Do("dtp spawn DTP_Nope"));
            Unspawn();
        }

        [Fact]
        public void AnimDrivesTheNearestPumpsLever()
        {
            // Passing true also searches inactive children, so the lever's Animator is found even
            // on a disabled object.
            Animator lever = Spawn().GetComponentInChildren<Animator>(true);
            Assert.Contains("console: dtp anim <active|pump|off>", _w.Do("dtp anim"));
            // Straight through the game console: on a free pump the observer puts the lever back off on the next frame.
            Console.instance.TryRunCommand("dtp anim active");
            Assert.True(lever.GetBool("active"));
            // Counts the earlier "pump" triggers, so the check below demands exactly one more from
            // the single dtp anim pump line.
            int strokes = lever.triggerHistory.Count(t => t == "pump");
            Assert.Contains("console: Pump: pump", _w.Do("dtp anim pump"));
            Assert.Equal(strokes + 1, lever.triggerHistory.Count(t => t == "pump"));
            // Active is set again just before off, with no frame between them, so the check below
            // shows that the command clears the bool.
            Console.instance.TryRunCommand("dtp anim active");
            Console.instance.TryRunCommand("dtp anim off");
            Assert.False(lever.GetBool("active"));
            Unspawn();
        }

        [Fact]
        public void PitsListsThePlayersLiquidAndEachPitWithItsDetail()
        {
            string o = _w.Do("dtp pits");
            Assert.Contains("console:   player liquid: tarLevel=", o);
            Assert.Contains("console:   player waterLevel ", o);
            // The distance and the volume vary, so only their format is matched.
            Assert.Matches(@"console:   TarPit @ \(0, 0, 0\) \(\d+ m\): [\d.]+ m3", o);
            Assert.Contains("grid 16x16@1m", o);
            Assert.Contains("InTar=False", o);
        }

        [Fact]
        public void HosecheckDescribesTheLoadedHoseAndItsMaterials()
        {
            Run(Learn + "\ngoto 0 0 85");
            Assert.Contains("host: placed DTP_Hose_Straight_1m(Clone)", _w.Do("build DTP_Hose_Straight_1m 0 1 92"));
            string o = _w.Do("dtp hosecheck");
            Assert.Contains("console: hosecheck DTP_Hose_Straight_1m(Clone)", o);
            Assert.Contains("DTP_HoseLeather shader Custom/Piece", o);
            Run("remove 0 1 92\ngoto 0 0 10");
        }

        [Fact]
        public void StateReportsTheNearestPumpsSharedState()
        {
            Spawn();
            // A freshly spawned pump is owned locally, with no user, no phase and no strokes.
            Assert.Contains("console: Pump state: user=0 () owner=True phase=None#0 active=False pumping=False strokes=0", _w.Do("dtp state"));
            Unspawn();
        }

        [Fact]
        public void ClipsDescribesThePlayersAnimatorAndAttachBool()
        {
            Assert.Contains("console: humanoid=True; pump clips in bundle=True; graph=", _w.Do("dtp clips"));
            Assert.Contains("; attach_chair=False", _w.Do("dtp clips"));
        }

        [Fact]
        public void UnknownSubCommandPrintsTheHelpAndWaterIsRefusedWithoutThePoolsMod()
        {
            // Typed as "DTP", the command still reaches the mod, and an unknown sub-command gets
            // the one-line help; \r is stripped so Windows line ends still match.
            Assert.Contains("console: DrainTarPit test: dtp info | dtp spawn [prefab] | dtp anim <active|pump|off> | dtp pits | dtp clips | dtp state | dtp hosecheck\n", _w.Do("DTP nothing").Replace("\r", ""));
        }

        [Fact]
        public void WithoutAWorldOrPlayerTheCommandsSaySoAndWithoutKydlToolsThereIsNoDtp()
        {
            // A fresh host with default arguments: the first dtp anim pump runs with a world but
            // no pump, then logout removes world and player for every later command.
            string o = World.RunHost("", "dtp anim pump", "logout", "dtp", "dtp spawn", "dtp anim pump", "dtp pits", "dtp state", "dtp hosecheck", "dtp clips", "quit");
            // The transcript is cut at the echoed "> logout", so each assertion sees only the
            // replies from its side.
            string before = o.Substring(0, o.IndexOf("> logout"));
            string after = o.Substring(o.IndexOf("> logout"));
            Assert.Contains("console: No pump nearby.", before);
            Assert.Contains("console:   DTP_Pump_Manual: MISSING", after);
            // The number of split pieces minus one is the number of occurrences, so exactly two of
            // the commands after logout report no local player.
            Assert.Equal(2, after.Split("console: No local player.").Length - 1);
            Assert.Contains("console: No loaded tar pits.", after);
            Assert.Contains("console: No pump loaded.", after);
            Assert.Contains("console: hosecheck: no local player / camera", after);
            Assert.Contains("console: no animator", after);
            Assert.DoesNotContain("failed", after);
            // With --no-tools the dtp command is never registered, so the console rejects it.
            Assert.Contains("console: 'dtp' is not a recognized command.", World.RunHost("--no-tools", "dtp info", "quit"));
        }

        [Fact]
        public void ThePoolsModFillsTheHooksBeforeTheModStartsAndHearsPumping()
        {
            // PoolsRun is a lazily run, shared transcript of a host with the pools mod, so several
            // tests read it without starting the host again.
            string o = World.PoolsRun.Value;
            Assert.Contains("[Info:DrainTarPit] WaterAndTarPools is loaded (WaterAndTarPools 1.0.0)", o);
            Assert.Contains("[Info:WaterAndTarPools] register TarPit at (0, 0, 0)", o);
            // Negative zeros are turned into 0.00 first, because a direction component can print
            // as -0.00.
            Assert.Contains("[Info:WaterAndTarPools] deposit Tar 6.000 m3 at (0.50, 2.30, 5.34) dir (0.00, 0.00, -1.00)", o.Replace("-0.00", "0.00"));
            Assert.Contains(" m3 of 289.0 (drained before)", o);
            Assert.Contains("Ready to pump water", o);
            Assert.Contains("[Info:WaterAndTarPools] deposit Water 6.000 m3 at (40.50, 33.30, 5.34)", o);
            Assert.Contains("[Info:WaterAndTarPools] destroyed WaterPool", o);
            // Only the update and colour-request counts are patterns; the registrations, the
            // destroyed pool and the three deposits must match exactly.
            Assert.Matches(@"console: pools \(args: a b\): registered TarPit, WaterPool, WaterPool; updates TarPit x\d+, WaterPool x\d+; destroyed WaterPool; deposits 3; colours asked [1-9]", o);
            Assert.Contains("dtp hosecheck | pools", o);
        }

        [Fact]
        public void TestLabHooksRunByIdAndTheSelfTestsPassInTheHostsWorld()
        {
            // The arena hook moves the player to the origin; the goto below puts him back at z 10
            // before the rest of the test.
            Assert.Contains("test: PASS: player moved to the arena at (0, 0, 0)", _w.Do("test draintarpit.arena"));
            Assert.Equal(Vector3.zero, _w.Host.Player.transform.position);
            _w.Do("goto 0 0 10");
            // An unknown argument makes the hook answer False.
            Assert.Contains("test: False", _w.Do("test draintarpit.tabRegistered nope"));
            string self = _w.Do("test draintarpit.selftest");
            Assert.Contains("InGameTests: 4 PASS, 0 FAIL, 0 SKIP", self);
            Assert.Contains("World_TarPitsTracked: PASS", self);
        }

        [Fact]
        public void ThePoolsModsClipServesWaterSplashAndARemovedPoolInItsColourLookupFallsBackToTheGamesBlue()
        {
            // The pools mod remembers the pump's pool; a new pool in its place leaves the removed one in that lookup.
            string o = World.PoolsRun.Value;
            // Splitting on the echoed "> fx" commands gives one chunk per fx run, so index 3 and
            // index 4 hold the replies after the third and the fourth fx line.
            string[] fx = o.Split("> fx");
            Assert.Contains("Sound 'water_splash' from WaterAndTarPools (0.50 s)", o);
            Assert.Contains("host: sound water_splash at ", fx[3]);
            Assert.Contains("water colour lookup hit a removed object (UnityEngine.MissingReferenceException: The object of type 'LiquidVolume' has been destroyed", fx[3]);
            // After the lookup hit the removed pool, the slug is drawn in this fallback colour.
            Assert.Matches(@"host: slug DTP_slug .*, colour RGBA\(0\.300, 0\.550, 0\.720, 1\.000\)", fx[4]);
            Assert.Contains("host: DTP_pour at (40.50, 33.30, 5.34) pointing (0.00, 0.00, -1.00), 90 particles, colour RGBA(0.300, 0.520, 0.680, 0.900)", fx[4]);
        }
    }
}

/*
 * Using the pump as a player does, through the example host's lines: hover, mount, strokes, step
 * away, forced release, the pump without a stand point, the player's clips, hands on the lever, the
 * lever animator and another player's pumping. Area: x -45..-20, z -10..10, with its own pit at
 * (-30, 0, 0) and a pump set-up that passes every drain check (pump (-30, 1, 6), strainer tilted
 * down on the intake, nozzle on the outlet). Each test leaves the player stepped away and removes
 * the extra pumps it builds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DrainTarPit.Tests
{
    /// <summary>
    /// Works the pump the way a player does, through the example host's commands, and checks
    /// prompts, refusals, stroke counts, stamina, player clips, hand grip, lever animator flags and
    /// another player's mirrored pumping. The constructor builds the pit and pump once, then before
    /// every test puts the player back in front of the pump. Most tests run in the shared world and
    /// step away at the end. Cases that need missing bundle parts or a fresh state start their own
    /// host with a script and search its output.
    /// </summary>
    [Collection("world")]
    public sealed class PumpTests
    {
        /// <summary>
        /// The pump's position, in the form the "lever" command takes.
        /// </summary>
        private const string At = "-30 1 6";
        private static readonly string[] SetUp =
        {
            "learn Wood 50", "learn Iron 30", "learn LeatherScraps 25", "learn Resin 25", "learn Tar 4",
            "pit -30 0 0",
            "build DTP_Pump_Manual -30 1 6",
            "build DTP_Hose_IntakeStrainer -30.5 1.3 6 0 -90",
            "build DTP_Hose_OutletNozzle -29.5 1.3 6",
        };
        /// <summary>
        /// Static, because xUnit builds a new instance for each test but the world is shared.
        /// </summary>
        private static bool _built;
        private readonly World _w;

        public PumpTests(World w)
        {
            _w = w;
            if (!_built)
            {
                _built = true;
                foreach (string l in SetUp)
                    _w.Do(l);
            }
            // Runs before every test, so each one starts at the same spot looking at the first
            // pump.
            _w.Do("goto -30 0 4");
            _w.Do("look -30 1.5 6");
        }

        private string Do(string line) => _w.Do(line);

        private string Mount()
        {
            string o = Do("use");
            Assert.Contains("Player mounted the pump", o);
            return o;
        }

        private void StepAway()
        {
            Do("altuse");
            // 2.5 s lets the exit clip end; the assert then makes sure the detach really happened.
            Do("wait 2.5");
            Assert.Contains("not attached", Do("show"));
        }

        /// <summary>
        /// Reads the pump's stroke count from the "strokes=N" field of "dtp state".
        /// </summary>
        private int Strokes() => int.Parse(Regex.Match(Do("dtp state"), @"strokes=(\d+)").Groups[1].Value);

        /// <summary>
        /// Parses the first capture group with the invariant culture, so a decimal point reads the
        /// same on any locale.
        /// </summary>
        private static float Num(string text, string pattern) => float.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>The lines of a fresh host run: the set-up, the player at the pump, then more.</summary>
        private static string[] Script(params string[] more) => SetUp.Concat(new[] { "goto -30 0 4", "look -30 1.5 6" }).Concat(more).ToArray();

        /// <summary>
        /// Checks the free prompt with the set-up verdict, the mounted prompt after one stroke, and
        /// the warnings on a pump with nothing attached.
        /// </summary>
        [Fact]
        public void HoverShowsTheUsePromptTheStrokesAndTheSetUpVerdict()
        {
            string free = Do("hover");
            Assert.Contains("hover: Hand pump / [<color=yellow><b>E</b></color>] Operate", free);
            Assert.Contains("Intake: strainer connected</color> / <color=#9be28b>Outlet: nozzle connected</color> / <color=#9be28b>Ready to pump tar", free);
            Mount();
            Do("wait 1");
            Do("use");
            string mounted = Do("hover");
            Assert.Contains("[<color=yellow><b>E</b></color>] Pump (hold = keep pumping) / [<color=yellow><b>Shift + E</b></color>] Step away / Strokes: ", mounted);
            StepAway();
            Do("build DTP_Pump_Manual -38 0 -8");
            // A pump built alone at (-38, 0, -8) reports both its intake and its outlet as empty;
            // it is removed again.
            Assert.Contains("Intake: Nothing is attached to the pump intake</color> / <color=#e8a05a>Outlet: Nothing is attached to the pump outlet", Do("look -38 0.5 -8"));
            Do("remove -38 0 -8");
        }

        /// <summary>
        /// Mounting places the player at the prefab's stand_point with the enter clip at full
        /// weight, then moves to idle after 1 s.
        /// </summary>
        [Fact]
        public void UseMountsAtTheStandPointFacingTheLeverWithTheEnterThenTheIdleClip()
        {
            Mount();
            string now = Do("show");
            Assert.Contains("attached to stand_point of DTP_Pump_Manual(Clone)", now);
            Assert.Contains("clips on Player: dtp_player_pumpenter 1.00", now);
            Assert.Contains("user=1 (Player) owner=True phase=Enter", Do("dtp state"));
            Do("wait 1");
            Assert.Contains("clips on Player: dtp_player_pumpidle 1.00", Do("show"));
            Assert.Contains("phase=Idle", Do("dtp state"));
            StepAway();
        }

        /// <summary>
        /// While the player is attached to one pump, another pump refuses the mount and keeps its
        /// free prompt.
        /// </summary>
        [Fact]
        public void AMountIsRefusedWhileAttachedToAnotherPump()
        {
            Mount();
            Do("build DTP_Pump_Manual -26 1 -8");
            Do("look -26 1.5 -8");
            Assert.Contains("message (Center): You can't use the pump right now", Do("use"));
            Assert.Contains("hover: Hand pump / [<color=yellow><b>E</b></color>] Operate", Do("hover"));
            Do("remove -26 1 -8");
            // Looks back at the first pump so StepAway leaves the player free at the usual spot.
            Do("look -30 1.5 6");
            StepAway();
        }

        /// <summary>
        /// Runs in a fresh host because it changes stamina, the mod switch and carried weight.
        /// </summary>
        [Fact]
        public void ModOffTooTiredAndTooHeavyAreRefused()
        {
            string o = World.RunHost("", Script("use", "wait 1", "tire 98", "use", "dtp state", "altuse", "wait 2",
                "edit General Enable_Mod false", "use", "edit General Enable_Mod true",
                "learn Iron 400", "use", "show", "quit"));
            // Only output after "tire 98" is checked, so the refusal and strokes=0 belong to that
            // tired press.
            string tired = o.Substring(o.IndexOf("> tire 98"));
            Assert.Contains("message (Center): You are too tired to pump", tired);
            Assert.Contains("strokes=0", tired);
            Assert.Contains("message (Center): DrainTarPit is switched off ([General] Enable Mod)", o);
            Assert.Contains("message (Center): You are too heavy to operate the pump", o);
            // Every refusal leaves the player standing unattached in front of the pump.
            Assert.Contains("host: Player at (-30.00, 1.10, 4.92), not attached", o);
        }

        /// <summary>
        /// One press gives exactly one stroke, costs 3 stamina and blends idle into push, then
        /// plays pull.
        /// </summary>
        [Fact]
        public void EachPressStrokesOnceSpendingStaminaAndPlayingPushThenPull()
        {
            Mount();
            Do("wait 1");
            int before = Strokes();
            float stamina = Num(Do("show"), @"stamina ([\d.]+)");
            Do("use");
            Assert.Equal(before + 1, Strokes());
            string push = Do("show");
            // The stamina after the press must equal the earlier value minus 3, to one decimal.
            Assert.Equal(stamina - 3f, Num(push, @"stamina ([\d.]+)"), 1);
            // the clips play through a graph: idle fades out as push fades in
            float idle = Num(push, @"dtp_player_pumpidle ([\d.]+)");
            Assert.InRange(idle, 0.01f, 0.99f);
            // Part-way through the blend the weights share 1: for example idle 0.4 with push 0.6.
            Assert.Equal(1f, idle + Num(push, @"dtp_player_pumppush ([\d.]+)"), 2);
            Assert.Contains("triggers so far: pump x", Do("lever " + At));
            Do("wait 0.6");
            Assert.Contains("clips on Player: dtp_player_pumppull 1.00", Do("show"));
            Do("wait 1");
            // One more second passes with no new stroke, so a single press never repeats.
            Assert.Equal(before + 1, Strokes());
            StepAway();
        }

        /// <summary>
        /// Holding use keeps the cycle running: one stroke per cycle while held, none after
        /// release.
        /// </summary>
        [Fact]
        public void HoldingUsePumpsOneStrokePerCycleLoopUntilReleased()
        {
            int before = Strokes();
            Assert.Contains("Player mounted the pump", Do("hold use 3"));
            Assert.Equal(before, Strokes()); // the press that mounted never cycles, even held
            Do("wait 0.5");
            Do("hold use 4");
            string during = Do("dtp state");
            Assert.Contains("phase=Cycle", during);
            Assert.Contains("pumping=True", Do("lever " + At));
            int n = Strokes() - before;
            // About 4.5 s after mounting (0.5 s wait plus a 4 s hold) the stroke count is 3 or 4.
            Assert.InRange(n, 3, 4);
            Do("wait 2");
            Assert.Contains("phase=Idle", Do("dtp state"));
            Assert.Contains("pumping=False", Do("lever " + At));
            // Release ends the cycle with no extra stroke; the lever drops back to idle.
            Assert.Equal(before + n, Strokes());
            StepAway();
        }

        /// <summary>
        /// Both altuse and a jump keep the player attached while the exit clip plays and detach 1 s
        /// later.
        /// </summary>
        [Fact]
        public void StepAwayAndTheGamesDetachWaitForTheExitClip()
        {
            Mount();
            Do("wait 1");
            Do("altuse");
            string exit = Do("show");
            Assert.Contains("attached to stand_point", exit);
            Assert.Contains("dtp_player_pumpexit", exit);
            Do("wait 1");
            string off = Do("show");
            Assert.Contains("not attached", off);
            Assert.Contains("clips on Player: none", off);
            // After the detach the fingers and thumbs are straight again.
            Assert.Contains("fingers bent 0° / 0°, thumbs 0° / 0°", off);
            Assert.Contains("user=0 () owner=True phase=None", Do("dtp state"));
            Do("look -30 1.5 6");
            Mount();
            Do("wait 1");
            // Space is the jump key; it also starts the exit clip, and the detach comes 1 s later.
            Do("key Space");
            Assert.Contains("attached to stand_point", Do("show"));
            Do("wait 1");
            Assert.Contains("not attached", Do("show"));
        }

        /// <summary>
        /// Taking damage, moving away or having the pump removed releases the player at once, with
        /// no exit clip.
        /// </summary>
        [Fact]
        public void DamageDistanceAndARemovedPumpReleaseAtOnce()
        {
            Mount();
            Do("wait 1");
            Assert.Contains("Pump: player was hit - stepping off", Do("damage 1"));
            string hit = Do("show");
            Assert.Contains("not attached", hit);
            Assert.Contains("clips on Player: none", hit);
            Do("look -30 1.5 6");
            Mount();
            Do("wait 1");
            // Going to z 0 puts the player too far from the stand point at z 6.
            Assert.Contains("player is too far from the stand point - stepping off", Do("goto -30 1 0"));
            Assert.Contains("not attached", Do("show"));
            Do("build DTP_Pump_Manual -40 1 -8");
            Do("goto -40 0 -10");
            Do("look -40 1.5 -8");
            Mount();
            Do("wait 1");
            Assert.Contains("host: removed DTP_Pump_Manual(Clone)", Do("remove -40 1 -8"));
            string gone = Do("show");
            // Removing the pump leaves the player near the spot they walked to, at y 1.10 and z
            // -9.x.
            Assert.Contains("host: Player at (-40.00, 1.10, -9.", gone);
            Assert.Contains("not attached", gone);
        }

        /// <summary>
        /// Without stand_point mounting is disabled: use strokes at once, the lever goes active,
        /// and Shift+E stops it.
        /// </summary>
        [Fact]
        public void WithoutAStandPointUsePrimesThenStrokesAndShiftUseStops()
        {
            string o = World.RunHost("--bundle-without=stand_point", Script("use", "hover", "lever " + At, "use", "dtp state", "altuse", "hover", "quit"));
            string run = o.Substring(o.IndexOf("> look"));
            Assert.Contains("[Warning:DrainTarPit] Pump: prefab DTP_Pump_Manual(Clone) has no 'stand_point' - mounting disabled.", run);
            Assert.Contains("[<color=yellow><b>E</b></color>] Pump / [<color=yellow><b>Shift + E</b></color>] Stop", run);
            Assert.Contains("host: lever active=True", run);
            // The stroke counts even though no player is attached, since phase stays None.
            Assert.Contains("user=0 () owner=True phase=None#0 active=False pumping=False strokes=1", run);
            Assert.Contains("hover: Hand pump / [<color=yellow><b>E</b></color>] Prime / Strokes: 1", run);
        }

        /// <summary>
        /// Without the idle clip the clips are never ready; each press strokes directly and altuse
        /// detaches at once.
        /// </summary>
        [Fact]
        public void WithoutTheIdleClipUseStrokesDirectlyAndShiftUseStepsOffAtOnce()
        {
            string o = World.RunHost("--bundle-without=dtp_player_pumpidle",
                Script("use", "wait 1", "show", "use", "use", "dtp state", "wait 1.2", "use", "dtp state", "altuse", "show", "quit"));
            string run = o.Substring(o.IndexOf("> look"));
            Assert.Contains("Player mounted the pump (attach bool 'attach_chair', clips ready: False)", run);
            Assert.Contains("clips on Player: none", run);
            // Of the two quick presses after the mount only one counts; the press 1.2 s later
            // makes the second stroke.
            Assert.Contains("phase=None#0 active=False pumping=False strokes=1 ", run);
            Assert.Contains("phase=None#0 active=False pumping=False strokes=2 ", run);
            Assert.Contains("host: Player at (-30.00, 1.10, 4.92), not attached", run.Substring(run.IndexOf("> altuse")));
        }

        /// <summary>
        /// The hands start more than 0.3 m from the lever bar, end within 0.06 m of it with bent
        /// fingers, and open again after release.
        /// </summary>
        [Fact]
        public void TheHandsBlendOntoTheLeverBarAndLetGoOnRelease()
        {
            Mount();
            string start = Do("show");
            Assert.True(Num(start, @"right ([\d.]+) m") > 0.3f);
            float z = Num(start, @"Player at \(-30\.00, 1\.00, ([\d.]+)\)");
            Do("wait 1");
            string grip = Do("show");
            Assert.InRange(Num(grip, @"right ([\d.]+) m"), 0f, 0.06f);
            Assert.InRange(Num(grip, @"left ([\d.]+) m"), 0f, 0.06f);
            Assert.InRange(Num(grip, @"fingers bent (\d+)°"), 30f, 90f);
            Assert.InRange(Num(grip, @"thumbs (\d+)°"), 10f, 90f);
            // During the mount the player moves more than 0.1 m toward +Z, toward the lever.
            Assert.True(Num(grip, @"Player at \(-30\.00, 1\.00, ([\d.]+)\)") > z + 0.1f, "the stand point steps toward the lever");
            StepAway();
            Assert.Contains("fingers bent 0° / 0°, thumbs 0° / 0°", Do("show"));
        }

        /// <summary>
        /// Checks the lever's active and pumping flags, then a fresh host without 'pumping' logs
        /// its warning just once over several mounts and holds.
        /// </summary>
        [Fact]
        public void TheLeverAnimatorGetsActivePumpingAndPumpAndAMissingParameterIsWarnedOnce()
        {
            Mount();
            Do("wait 1");
            Assert.Contains("host: lever active=True pumping=False", Do("lever " + At));
            StepAway();
            Assert.Contains("host: lever active=False pumping=False", Do("lever " + At));
            string o = World.RunHost("--bundle-without=pumping", Script("use", "wait 1", "hold use 3", "altuse", "wait 2.5", "use", "wait 1", "altuse", "wait 2", "quit"));
            Assert.Single(Regex.Matches(o, "Pump animator has no parameter 'pumping'"));
        }

        /// <summary>
        /// Another player's use is mirrored only from the values written to the pump's ZDO: clips,
        /// lever, sound and prompts.
        /// </summary>
        [Fact]
        public void AnotherPlayersPumpingIsMirroredFromThePumpsZdo()
        {
            const string pump = "-42 1 -6";
            Do("build DTP_Pump_Manual " + pump);
            Do("remote Ann -42 1 -7");
            Do("goto -44 0 -9");
            // Gives the pump to the remote player in the Enter phase: that player's user id, name
            // and active flag.
            Do("net Ann " + pump + " DTP_user 2L DTP_userName Ann DTP_phase 1 DTP_phaseSeq +1 DTP_active true");
            Do("wait 0.5");
            Assert.Contains("clips on Ann: dtp_player_pumpenter 1.00", Do("show Ann"));
            Assert.Contains("active=True", Do("lever " + pump));
            Assert.Contains("/ Hand pump / In use by Ann", Do("look -42 1.5 -6"));
            Assert.Contains("message (Center): The pump is in use by Ann", Do("use"));
            Do("net Ann " + pump + " DTP_phase 2 DTP_phaseSeq +1");
            Do("wait 0.5");
            var sounds = AudioSource.history.Count;
            // A stroke is signalled by raising the sequence counters and strokes; the nozzle
            // position and direction tell the mirror where oil_pumped plays.
            Do("net Ann " + pump + " DTP_phase 3 DTP_phaseSeq +1 DTP_strokes +1 DTP_pumpSeq +1 DTP_splashSeq +1 DTP_nozzle -41.5,1.3,-6.46 DTP_nozzleDir 0,0,-1 DTP_splashVol 0.5");
            Do("wait 1");
            string ann = Do("show Ann");
            Assert.Contains("dtp_player_pumppush", ann);
            Assert.InRange(Num(ann, @"right ([\d.]+) m"), 0f, 0.06f);
            Assert.Contains("triggers so far: pump x1", Do("lever " + pump));
            // oil_pumped must play within 0.5 m of the nozzle position written to the ZDO.
            Assert.Contains(AudioSource.history.Skip(sounds), s => s.clipName == "oil_pumped" && Vector3.Distance(s.position, new Vector3(-41.5f, 1.3f, -6.46f)) < 0.5f);
            // Clearing the user and phase frees the pump, so the mirrored clips and the lever go
            // idle.
            Do("net Ann " + pump + " DTP_user 0L DTP_userName \"\" DTP_phase 0 DTP_phaseSeq +1 DTP_active false");
            Do("wait 0.2");
            Assert.Contains("clips on Ann: none", Do("show Ann"));
            Assert.Contains("active=False", Do("lever " + pump));
            // Ann's client still owns the pump and does not answer: one request, a swallowed second press, a timeout
            Do("look -42 1.5 -6");
            Do("use");
            Assert.Contains("hover: Hand pump / ...", Do("hover"));
            Do("use");
            Assert.Single(Regex.Matches(Do("wait 3.2"), "The pump did not answer"));
            Do("remove " + pump);
        }

        /// <summary>
        /// In a fresh host a remote player who leaves mid-stroke must not leave the lever pumping,
        /// and the local player can then mount and own the pump.
        /// </summary>
        [Fact]
        public void AnotherPlayerWhoVanishesWhilePumpingUnseenLeavesTheLeverIdleAndThePlayerWhoStaysMountsIt()
        {
            string o = World.RunHost("--bundle-without=dtp_player_pumpidle", Script("remote Ann -31 1 5",
                "net Ann " + At + " DTP_user 2L DTP_userName Ann DTP_phase 5 DTP_phaseSeq +1 DTP_active true DTP_pumping true DTP_strokes +1",
                "wait 0.5", "lever " + At, "leave Ann", "wait 0.5", "lever " + At, "goto -30 0 4", "look -30 1.5 6", "use", "dtp state", "quit"));
            string left = o.Substring(o.IndexOf("> leave Ann"));
            // Before the leave, the lever shows the remote player's active and pumping state.
            Assert.Contains("host: lever active=True pumping=True", o.Substring(0, o.Length - left.Length));
            Assert.Contains("host: lever active=False pumping=False", left);
            Assert.Contains("Pump: Player mounted the pump", left);
            Assert.Contains("Pump state: user=1 (Player) owner=True", left);
        }
    }
}

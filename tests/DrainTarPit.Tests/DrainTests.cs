/*
 * Draining pits (issue 6): the set-up verdicts, the drain stroke over the network, the served
 * senders, refill, flow boost, pit tracking, characters in liquid, water and older worlds' keys.
 * Area: the tar pit at the origin and z 25..60 (pits at (20, 0, 50), (0, 0, 50), (-20, 0, 50),
 * pumps at z 30 and 40); every test destroys what it builds and puts back what it edits.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DrainTarPit.Tests
{
    /// <summary>
    /// Exercises pit draining in the shared host world through console commands. Helpers build a
    /// pump with a strainer and a nozzle, read the hover verdicts with look, stroke with use, and
    /// parse volumes, depths, ZDO keys and item heights from the printed replies using the
    /// invariant culture. Tests work at their own coordinates, change config lines through
    /// World.Edit, and in most of them a finally block restores the config and removes the pieces
    /// and pits, so the other tests in the "world" collection see the same world. Drain requests
    /// from one sender are paced at 0.20 s, so consecutive requests are separated by waits of 0.25
    /// s or more.
    /// </summary>
    [Collection("world")]
    public sealed class DrainTests
    {
        private readonly World _w;

        public DrainTests(World w) { _w = w; }

        private string Do(string line) => _w.Do(line);

        /// <summary>
        /// The invariant culture keeps '.' as the decimal mark on any machine locale, so 0.5f is
        /// sent as "0.5".
        /// </summary>
        private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats a point as three space-separated numbers, the form that build, look, destroy and
        /// zdo take.
        /// </summary>
        private static string At(float x, float y, float z) => F(x) + " " + F(y) + " " + F(z);

        /// <summary>Builds a piece at an absolute yaw (the hammer keeps the last turn, so a wrong one is rebuilt).</summary>
        private void Build(string name, float x, float y, float z, float yaw = 0f, float pitch = 0f)
        {
            // Materials are picked up before every attempt, the rebuild below included.
            Stock(name);
            string o = Do("build " + name + " " + At(x, y, z) + " " + F(yaw) + " " + F(pitch));
            // Reads the Euler angles of the placed rotation from the reply; group 2 is the yaw.
            Match m = Regex.Match(o, @"placed \S+ at .* rotation \(([-\d.]+), ([-\d.]+), ");
            Assert.True(m.Success, o);
            // DeltaAngle gives the signed gap from the placed yaw to the wanted one, in -180..180;
            // for example, wanting 0 with the piece placed at 90 gives -90.
            float off = Mathf.DeltaAngle(float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), yaw);
            // Only unpitched pieces are checked, and a gap under 1 degree is taken as rounding;
            // otherwise the piece is removed and built again, turned by the gap, so -90 on top of
            // the kept 90 gives 0; the rebuilt rotation is not checked again.
            if (pitch == 0f && Mathf.Abs(off) > 1f)
            {
                Do("destroy " + At(x, y, z));
                Stock(name);
                Assert.Contains("host: placed", Do("build " + name + " " + At(x, y, z) + " " + F(off)));
            }
        }

        /// <summary>Picks up what the piece costs (and so learns Iron and Tar), no more, so the player is never too heavy.</summary>
        private void Stock(string name)
        {
            // The pump and the 1 m hose have their own costs; every other piece gets Iron,
            // LeatherScraps and Tar, two of each, and each entry becomes one learn line.
            string cost = name == "DTP_Pump_Manual" ? "Wood 10,Iron 5,LeatherScraps 4,Resin 5,Tar 1"
                : name == "DTP_Hose_Straight_1m" ? "Iron 1,LeatherScraps 1,Tar 1" : "Iron 2,LeatherScraps 2,Tar 2";
            foreach (string item in cost.Split(','))
                Do("learn " + item);
        }

        /// <summary>Writes the .cfg and runs frames until the mod has reloaded it (the file watcher reports from another thread).</summary>
        private void Edit(string line) => _w.Edit(line);

        private string Hover(float x, float y, float z)
        {
            // Lets 0.3 s of frames run, then returns what look reports for the point, which
            // includes the pump's hover verdicts.
            Do("wait 0.3");
            return Do("look " + At(x, y, z));
        }

        /// <summary>A pump at (x, y, z) with the strainer dipping down from its intake and a nozzle on its outlet.</summary>
        private void BuildPump(float x, float y, float z)
        {
            // The strainer sits 0.5 m to -x and 0.3 m up, pitched -90 so it dips down; the nozzle
            // sits 0.5 m to +x at the same height.
            Build("DTP_Pump_Manual", x, y, z);
            Build("DTP_Hose_IntakeStrainer", x - 0.5f, y + 0.3f, z, 0f, -90f);
            Build("DTP_Hose_OutletNozzle", x + 0.5f, y + 0.3f, z);
        }

        private void DestroyPump(float x, float y, float z)
        {
            // Uses the same offsets as BuildPump: the strainer, then the nozzle, then the pump
            // itself.
            Do("destroy " + At(x - 0.5f, y + 0.3f, z));
            Do("destroy " + At(x + 0.5f, y + 0.3f, z));
            Do("destroy " + At(x, y, z));
        }

        /// <summary>Mounts the pump (first E) and strokes once (second E); returns what the stroke showed.</summary>
        private string MountAndStroke(float x, float y, float z)
        {
            Hover(x, y, z);
            // The first use mounts the pump, and the 1 s wait comes before Stroke's use.
            Do("use");
            Do("wait 1");
            return Stroke();
        }

        /// <summary>
        /// Joins the use reply with what the 1.5 s wait prints, so the messages shown during the
        /// stroke are part of the result.
        /// </summary>
        private string Stroke() => Do("use") + Do("wait 1.5");

        private void Release()
        {
            // altuse leaves the pump, and the wait passes before the finally blocks destroy the
            // pieces.
            Do("altuse");
            Do("wait 1.5");
        }

        /// <summary>The volume `dtp pits` shows for the pool at the position (as printed, e.g. "(20, 0, 50)").</summary>
        private float Volume(string name, string position)
        {
            string o = Do("dtp pits");
            // The position is escaped so that its brackets match literally; without a line for
            // that name and position, the test fails and shows the whole listing.
            Match m = Regex.Match(o, "console:   " + name + " @ " + Regex.Escape(position) + @" \([\d]+ m\): ([\d.]+) m3");
            Assert.True(m.Success, o);
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Without a value it reads the key, and with one it writes the key; the reply is trimmed
        /// so that EndsWith checks work.
        /// </summary>
        private string Zdo(float x, float y, float z, string key, string value = "") => Do("zdo " + At(x, y, z) + " " + key + " " + value).Trim();

        private static LiquidVolume PoolAt(Vector3 p)
        {
            // Returns the first pool whose transform sits exactly at p, or null if there is none.
            foreach (LiquidVolume v in UnityEngine.Object.FindObjectsByType<LiquidVolume>(FindObjectsSortMode.None))
                if (v.transform.position == p)
                    return v;
            return null;
        }

        [Fact]
        public void HoseVerdictsNameTheFirstFaultOfEachEnd()
        {
            try
            {
                Build("DTP_Pump_Manual", 20f, 0f, 30f);
                string h = Hover(20f, 0f, 30f);
                Assert.Contains("Intake: Nothing is attached to the pump intake", h);
                Assert.Contains("Outlet: Nothing is attached to the pump outlet", h);
                // The intake is on the pump's -x side; one 1 m hose turned 90 degrees hangs from
                // it, with no end piece.
                Build("DTP_Hose_Straight_1m", 19f, 0.3f, 30f, 90f);
                Assert.Contains("Intake: The intake hose ends in thin air", Hover(20f, 0f, 30f));
                // Two hoses and a strainer close the intake chain, and a second strainer on the +x
                // outlet gives the outlet the wrong end piece.
                Build("DTP_Hose_Straight_1m", 18f, 0.3f, 30f, 90f);
                Build("DTP_Hose_IntakeStrainer", 17.5f, 0.3f, 30f, 0f, -90f);
                Build("DTP_Hose_IntakeStrainer", 20.5f, 0.3f, 30f, 0f, -90f);
                h = Hover(20f, 0f, 30f);
                Assert.Contains("Intake: strainer connected", h);
                Assert.Contains("Outlet: The outlet hose must end in a nozzle", h);
                // The intake chain now has more pieces than the new limit of 2.
                Edit("Drain MaxChainPieces 2");
                Assert.Contains("Intake: The intake hose chain is too long", Hover(20f, 0f, 30f));
            }
            finally
            {
                // Restores the limit the other tests build under, then removes every piece and the
                // pump.
                Edit("Drain MaxChainPieces 40");
                foreach (float x in new[] { 20.5f, 17.5f, 18f, 19f })
                    Do("destroy " + At(x, 0.3f, 30f));
                Do("destroy 20 0 30");
            }
        }

        [Fact]
        public void LiquidVerdictsNameWhereTheStrainerOrNozzleIsWrong()
        {
            try
            {
                BuildPump(20f, 0f, 40f);
                // No pit is near (20, 0, 40), so the strainer touches no liquid.
                Assert.Contains("The strainer is not in tar or water", Hover(20f, 0f, 40f));
                // Setting the strainer's DTP_liquid key makes the verdict name tar alone.
                Zdo(19.5f, 0.3f, 40f, "DTP_liquid", "1");
                Assert.Contains("The strainer is not in tar</color>", Hover(20f, 0f, 40f));

                // Over the origin pit but 2.3 m up and unpitched, this strainer stays above the
                // tar surface.
                Build("DTP_Pump_Manual", 3f, 2f, -3f);
                Build("DTP_Hose_IntakeStrainer", 2.5f, 2.3f, -3f);
                Build("DTP_Hose_OutletNozzle", 3.5f, 2.3f, -3f);
                Zdo(2.5f, 2.3f, -3f, "DTP_liquid", "1");
                Assert.Contains("The strainer is above the tar", Hover(3f, 2f, -3f));

                // Here the nozzle at (-3.5, 0.8, -4) ends up inside the origin pit.
                BuildPump(-4f, 0.5f, -4f);
                Assert.Contains("The nozzle is in tar - move it out of the pit", Hover(-4f, 0.5f, -4f));
            }
            finally
            {
                DestroyPump(20f, 0f, 40f);
                DestroyPump(3f, 2f, -3f);
                DestroyPump(-4f, 0.5f, -4f);
            }
        }

        [Fact]
        public void EachStrokeDrainsThePitAndPoursAtTheNozzle()
        {
            try
            {
                // From (0, 2, 6), the pitched strainer at (-0.5, 2.3, 6) reaches into the origin
                // tar pit.
                BuildPump(0f, 2f, 6f);
                Assert.Contains("Ready to pump tar", Hover(0f, 2f, 6f));
                float v0 = Volume("TarPit", "(0, 0, 0)");
                MountAndStroke(0f, 2f, 6f);
                float v1 = Volume("TarPit", "(0, 0, 0)");
                Stroke();
                float v2 = Volume("TarPit", "(0, 0, 0)");
                // Each stroke takes about 6 m3 from the pit.
                Assert.InRange(v0 - v1, 5.8f, 6.2f);
                Assert.InRange(v1 - v2, 5.8f, 6.2f);
                // The stroke locks the strainer to the liquid it pumped.
                Assert.Equal("host: DTP_Hose_IntakeStrainer(Clone) DTP_liquid = 1", Zdo(-0.5f, 2.3f, 6f, "DTP_liquid"));
                // The pit now stores a baseline and a refill clock, printed as a long with an L
                // suffix.
                Assert.Matches(@"TarPit DTP_baseline = \d+", Zdo(0f, 0f, 0f, "DTP_baseline"));
                Assert.Matches(@"TarPit DTP_refillT = \d+L", Zdo(0f, 0f, 0f, "DTP_refillT"));
                Assert.Matches(@"DTP_splashSeq = [1-9]", Zdo(0f, 2f, 6f, "DTP_splashSeq"));
                Assert.EndsWith("DTP_splashVol = 6", Zdo(0f, 2f, 6f, "DTP_splashVol"));
                Assert.EndsWith("DTP_pumpLiquid = 1", Zdo(0f, 2f, 6f, "DTP_pumpLiquid"));
                // The pump records the pour point: the nozzle's x 0.5 and height 2.3, with its tip
                // 0.66 m along -z from z 6.
                Assert.Contains("DTP_nozzle = (0.50, 2.30, 5.34)", Zdo(0f, 2f, 6f, "DTP_nozzle"));
            }
            finally
            {
                Release();
                DestroyPump(0f, 2f, 6f);
            }
        }

        [Fact]
        public void RefusedStrokesMoveNothingAndSayWhy()
        {
            Do("pit -20 0 50");
            try
            {
                BuildPump(-20f, 2f, 56f);
                Edit("General Enable_Drain false");
                float v0 = Volume("TarPit", "(-20, 0, 50)");
                // With draining switched off, the stroke is refused with the config message.
                Assert.Contains("message (Center): Draining is switched off in the config ([General] Enable Drain).", MountAndStroke(-20f, 2f, 56f));
                Edit("General Enable_Drain true");
                // With a 0.25 m radius no liquid is found around the strainer, so the next stroke
                // sucks air.
                Edit("Drain DrainRadius 0.25");
                Assert.Contains("message (Center): The strainer sucks air", Stroke());
                // Exact equality: neither refused stroke moved any tar.
                Assert.Equal(v0, Volume("TarPit", "(-20, 0, 50)"));
            }
            finally
            {
                Edit("General Enable_Drain true");
                Edit("Drain DrainRadius 4");
                Release();
                DestroyPump(-20f, 2f, 56f);
                Do("destroy -20 0 50");
            }
        }

        [Fact]
        public void DrainRequestsAreServedForKnownNearSendersOnlyAndPaced()
        {
            // Debug logging must be on, since the allowed and refused lines asserted below are
            // only printed then.
            Edit("DebugLog Enable true");
            try
            {
                // Registers peer 501 at z 20 and peer 502 at z 300.
                Do("peer 501 0 0 20");
                Do("peer 502 0 0 300");
                // The trailing 2 gives two requests from 501 in the same instant: the first is
                // served, and the second falls under the 0.20 s pacing.
                string o = Do("rpc 501 4 1 -4 2");
                Assert.Contains("sender 501 (first request): allowed", o);
                Assert.Contains("sender 501 asked again after 0.000 s (< 0.20 s): refused", o);
                // The drained amount is read from the "before -> after" volume line.
                float before = float.Parse(Regex.Match(o, @"TarPit ([\d.]+) m3 -> ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
                float after = float.Parse(Regex.Match(o, @"TarPit ([\d.]+) m3 -> ([\d.]+)").Groups[2].Value, CultureInfo.InvariantCulture);
                Assert.InRange(before - after, 5.8f, 6.2f);
                o = Do("rpc 502 4 1 -4");
                Assert.Contains("drain request from 502 refused, sender farther than 115 m", o);
                // The backreference requires the same volume on both sides, so nothing was
                // drained.
                Assert.Matches(@"TarPit ([\d.]+) m3 -> \1 m3", o);
                o = Do("rpc 503 4 1 -4");
                Assert.Contains("drain request from 503 refused, unknown peer", o);
                Assert.Matches(@"TarPit ([\d.]+) m3 -> \1 m3", o);
                // The host's own request is served.
                Assert.Contains("drained 6.00 m3", Do("rpc self 4 1 -4"));
            }
            finally
            {
                Edit("DebugLog Enable false");
            }
        }

        [Fact]
        public void DrainedPitSeepsBackToItsBaselineButAPumpPoolNever()
        {
            Do("pit 20 0 50");
            try
            {
                // Ten minutes makes the seep quick enough to watch: at baseline per RefillMinutes,
                // as the old-keys test below works out, 6 s adds about 289 / 600 x 6 ≈ 2.9 m3.
                Edit("Drain RefillMinutes 10");
                Do("rpc self 20 1 50");
                // One drain of 6 m3 from 289.0 leaves about 283.
                Assert.InRange(Volume("TarPit", "(20, 0, 50)"), 282.8f, 283.2f);
                Do("wait 6");
                float mid = Volume("TarPit", "(20, 0, 50)");
                Assert.InRange(mid, 283.5f, 288.5f);
                Do("wait 10");
                // After 16 s in all the pit is full again and stops at its baseline.
                Assert.Matches(@"TarPit @ \(20, 0, 50\) \(\d+ m\): 289\.0 m3 of 289\.0 \(drained before\)", Do("dtp pits"));
                // Once marked as a pump pool, the pit must not seep back.
                Zdo(20f, 0f, 50f, "DTP_pool", "true");
                // The wait keeps the next request clear of the pacing limit.
                Do("wait 1");
                Do("rpc self 20 1 50");
                Do("wait 6");
                // Still about 283 after 6 s, so there was no refill.
                Assert.InRange(Volume("TarPit", "(20, 0, 50)"), 282.8f, 283.2f);
            }
            finally
            {
                Edit("Drain RefillMinutes 60");
                Do("destroy 20 0 50");
            }
        }

        [Fact]
        public void ADrainBoostsThePitsFlowForTheBoostTime()
        {
            Do("pit 20 0 50");
            try
            {
                // The pit's m_viscocity starts at 1 and a drain sets it to 9; it still holds at 19
                // s and is back to 1 at 20.5 s, so the boost ends between the two.
                LiquidVolume pit = PoolAt(new Vector3(20f, 0f, 50f));
                Assert.Equal(1f, pit.m_viscocity);
                Do("rpc self 20 1 50");
                Assert.Equal(9f, pit.m_viscocity);
                Do("wait 19");
                Assert.Equal(9f, pit.m_viscocity);
                Do("wait 1.5");
                Assert.Equal(1f, pit.m_viscocity);
            }
            finally
            {
                Do("destroy 20 0 50");
            }
        }

        [Fact]
        public void PitsAndPoolsAreTrackedWhileTheyExist()
        {
            Do("pit 20 0 50 water");
            LiquidVolume pool = PoolAt(new Vector3(20f, 0f, 50f));
            Assert.Contains("console:   WaterPool @ (20, 0, 50)", Do("dtp pits"));
            // At the centre the surface is at y 1, while 9 m out lies outside the pool, where
            // GetSurface returns -10000.
            Assert.Equal(1f, pool.GetSurface(new Vector3(20f, 0f, 50f)), 3);
            Assert.Equal(-10000f, pool.GetSurface(new Vector3(29f, 0f, 50f)));
            Do("destroy 20 0 50");
            // Once destroyed, the pool is dropped from the listing.
            Assert.DoesNotContain("WaterPool", Do("dtp pits"));
        }

        [Fact]
        public void CharactersInTwoPoolsKeepTheHigherLevelAndBalancedCounters()
        {
            // Two pits overlapping around x 20..21, the first raised 0.5 m, both marked as pump
            // pools.
            Do("pit 20 0.5 50");
            Do("pit 21 0 50");
            try
            {
                Zdo(20f, 0f, 50f, "DTP_pool", "true");
                Zdo(21f, 0f, 50f, "DTP_pool", "true");
                Do("goto 20.5 0 50");
                Do("wait 0.5");
                // Standing in both pools, the player keeps the higher tar surface, 1.50, and the
                // tar counter counts both pools.
                Assert.Contains("player waterLevel -10000.00 tarLevel 1.50 feet y 0.00 counters water 0 tar 2", Do("dtp pits"));
                Do("goto 20.5 0 75");
                Do("wait 0.5");
                // Walking out clears the level and brings the counter back to 0.
                Assert.Contains("tarLevel -10000.00 feet y 0.00 counters water 0 tar 0", Do("dtp pits"));
                // The player goes back into both, so the pits are destroyed around him.
                Do("goto 20.5 0 50");
                Do("wait 0.5");
            }
            finally
            {
                Do("destroy 20 0 50");
                Do("destroy 21 0 50");
            }
            // Checked after the finally block: removing pools with the player inside still leaves
            // the counters at 0.
            Assert.Contains("tarLevel -10000.00 feet y 0.00 counters water 0 tar 0", Do("dtp pits"));
            Do("goto 0 0 10");
        }

        [Fact]
        public void APlayerWalkingIntoTheNaturalPitGetsItsLevelUntilHeWalksOut()
        {
            Do("goto 0 0 0");
            Do("wait 0.5");
            string o = Do("dtp pits");
            // Captures the pit's surface y from its detail line, which follows the TarPit line.
            Match m = Regex.Match(o, @"TarPit @ \(0, 0, 0\) .*\n.*tracks you: True, under you: depth [\d.]+ m, surface y ([\d.]+) \(you y 0\.00\)");
            Assert.True(m.Success, o);
            // The player's tar level equals that surface y, and one tar counter is set.
            Assert.Contains("player waterLevel -10000.00 tarLevel " + m.Groups[1].Value + " feet y 0.00 counters water 0 tar 1", o);
            Do("goto 0 0 10");
            o = Do("dtp pits");
            Assert.Contains("tarLevel -10000.00 feet y 0.00 counters water 0 tar 0", o);
            Assert.Matches(@"TarPit @ \(0, 0, 0\) .*\n.*tracks you: False", o);
        }

        [Fact]
        public void AStrainerLockedToWaterIsRefusedWithoutThePoolsMod()
        {
            Do("pit 0 0 50 water");
            try
            {
                BuildPump(0f, 2f, 50f);
                // Without the pools mod, the strainer in water still reads as being in no liquid.
                Assert.Contains("The strainer is not in tar or water", Hover(0f, 2f, 50f));
                // Writes the strainer's liquid lock under the older TPD_ key, and the verdict
                // follows it.
                Zdo(-0.5f, 2.3f, 50f, "TPD_liquid", "2");
                Assert.Contains("Pumping water needs the WaterAndTarPools mod", Hover(0f, 2f, 50f));
                float v0 = Volume("WaterPool", "(0, 0, 50)");
                // The stroke is refused with the same text, and the water pool keeps its volume.
                Assert.Contains("message (Center): Pumping water needs the WaterAndTarPools mod", MountAndStroke(0f, 2f, 50f));
                Assert.Equal(v0, Volume("WaterPool", "(0, 0, 50)"));
            }
            finally
            {
                Release();
                DestroyPump(0f, 2f, 50f);
                Do("destroy 0 0 50");
            }
        }

        [Fact]
        public void APitSavedWithTheOldKeysKeepsItsBaselineRefillClockAndPoolMark()
        {
            Do("pit 20 0 50");
            try
            {
                // Saved 24 s of world time ago: the first refill pass adds 24 s of seep (2 m3 at 60 minutes for 300 m3).
                double now = ZNet.instance.GetTimeSeconds();
                // World time must reach 30 s so that the clock set 24 s back stays positive.
                if (now < 30.0)
                    Do("wait " + F((float)(30.0 - now)));
                // The refill clock is in milliseconds, written with the L suffix that marks a
                // long.
                Zdo(20f, 0f, 50f, "TPD_refillT", ((long)(ZNet.instance.GetTimeSeconds() * 1000.0) - 24000L) + "L");
                Zdo(20f, 0f, 50f, "TPD_baseline", "300.0");
                // The old baseline is read, so the pit shows 289.0 of 300.0.
                Assert.Matches(@"TarPit @ \(20, 0, 50\) \(\d+ m\): 289\.0 m3 of 300\.0 \(drained before\)", Do("dtp pits"));
                Do("wait 2.5");
                // 24 s at 300 / 3600 m3/s adds 2 m3, and the 2.5 s wait adds about 0.2 m3 more,
                // giving about 291.2.
                Assert.InRange(Volume("TarPit", "(20, 0, 50)"), 290.8f, 291.8f);
                // The old pool mark is honoured, and the drain rewrites the baseline under the
                // DTP_ key.
                Zdo(20f, 0f, 50f, "TPD_pool", "true");
                Do("rpc self 20 1 50");
                Assert.EndsWith("DTP_baseline = 300", Zdo(20f, 0f, 50f, "DTP_baseline"));
                float drained = Volume("TarPit", "(20, 0, 50)");
                Do("wait 4");
                // No seep over 4 s, because the old pool mark holds.
                Assert.Equal(drained, Volume("TarPit", "(20, 0, 50)"));
            }
            finally
            {
                Do("destroy 20 0 50");
            }
        }

        [Fact]
        public void APumpWithoutAnIntakeSnapOrWithAOneSnapHoseSaysSo()
        {
            // A separate host whose bundle lacks the named snap points; the hose is built on the
            // pump's +x side, turned -90.
            string o = World.RunHost("--bundle-without=snappoint_intake,snappoint_b",
                "learn Iron", "learn Tar", "learn Wood", "learn LeatherScraps", "learn Resin",
                "build DTP_Pump_Manual 20 0 30", "build DTP_Hose_Straight_1m 21 0.3 30 -90", "wait 0.3", "look 20 0 30", "quit");
            Assert.Contains("Intake: Pump has no intake snap point", o);
            Assert.Contains("Outlet: Broken hose piece", o);
        }

        /// <summary>What `depth` shows at the grid point nearest (x, z): depth now, depth saved in the ZDO (-1: none), surface mesh rebuilds.</summary>
        private (float now, float saved, int rebuilt) Depth(float x, float z = 50f)
        {
            // Probes at height 1; saved is -1 when the ZDO holds no depth for that point.
            string o = Do("depth " + At(x, 1f, z));
            Match m = Regex.Match(o, @"TarPit depth ([\d.]+) m at grid point \d+,\d+, saved (none|[\d.]+), surface mesh rebuilt (\d+) times");
            Assert.True(m.Success, o);
            return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                m.Groups[2].Value == "none" ? -1f : float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[3].Value));
        }

        [Fact]
        public void AStrokeDrainsAFunnelAtTheTipAndMarksThePitForRedrawAndSaving()
        {
            Do("pit 0 0 50");
            try
            {
                PoolAt(new Vector3(0f, 0f, 50f)).m_viscocity = 0f; // a still pit keeps the drain's own shape
                Do("wait 0.25"); // past the throttle of an earlier request from this session
                var start = Depth(0f);
                // Before any drain the grid point is 1 m deep and nothing is saved.
                Assert.Equal((1f, -1f), (start.now, start.saved));
                Assert.Matches(@"TarPit 289\.0 m3 -> 283\.0 m3", Do("rpc self 0 1 50"));
                var tip = Depth(0f);
                var edge = Depth(3f);
                var beyond = Depth(3f, 53f); // 4.2 m from the tip, inside the square the drain scans
                // The tip drops more than twice as far as the point 3 m away, which still drops;
                // for example, tip 0.5 and edge 0.8 pass, since 0.5 > 2 x 0.2.
                Assert.True(1f - tip.now > 2f * (1f - edge.now) && edge.now < 1f, tip.now + " / " + edge.now);
                Assert.Equal(1f, beyond.now);
                // One drain rebuilds the surface mesh exactly once.
                Assert.Equal(start.rebuilt + 1, tip.rebuilt);
                // The new depths are saved exactly as they stand.
                Assert.Equal((tip.now, edge.now), (tip.saved, edge.saved));
                // The second drain sticks: the pit does not reload its saved depths over it.
                Do("wait 1.2");
                Assert.Matches(@"TarPit 283\.0 m3 -> 277\.0 m3", Do("rpc self 0 1 50"));
                var tip2 = Depth(0f);
                // The second drain lowers the tip more than 5 cm further and saves the new depth.
                Assert.True(tip2.now < tip.now - 0.05f, tip2.now + " / " + tip.now);
                Assert.Equal(tip2.now, tip2.saved);
                Assert.Equal(tip.rebuilt + 1, tip2.rebuilt);
            }
            finally
            {
                // Keeps the next test's first request clear of the pacing limit.
                Do("wait 0.25");
                Do("destroy 0 0 50");
            }
        }

        /// <summary>The item `items` shows at (x, _, z): its height, its liquid level and whether it sleeps.</summary>
        private static (float y, float level, bool asleep) Item(string items, string x, string z)
        {
            // x and z are escaped so that their dots match literally.
            Match m = Regex.Match(items, @"item Wood\(Clone\) at \(" + Regex.Escape(x) + @", ([-\d.]+), " + Regex.Escape(z) + @"\), liquid level ([-\d.]+), (asleep|awake)");
            Assert.True(m.Success, items);
            return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), m.Groups[3].Value == "asleep");
        }

        [Fact]
        public void ItemsInADrainedPitWakeAndSettleOnTheLoweredSurface()
        {
            Do("pit 0 0 50");
            try
            {
                // One log lies 1.5 m from the drain point, the other 4.5 m off on both axes, about
                // 6.4 m away.
                Do("drop Wood 1.5 1 50");
                Do("drop Wood 4.5 1 54.5");
                string o = Do("items");
                // Both logs float asleep at the surface, y 1.
                Assert.Equal((1f, 1f, true), Item(o, "1.50", "50.00"));
                Assert.Equal((1f, 1f, true), Item(o, "4.50", "54.50"));
                Do("wait 0.25");
                // Near the strainer tip: woken by the drain, it settles into the funnel.
                Do("rpc self 0 1 50");
                o = Do("items");
                var near = Item(o, "1.50", "50.00");
                // The near log sinks into the funnel and rides at its local level.
                Assert.InRange(near.y, 0.7f, 0.9f);
                Assert.Equal(near.level, near.y);
                // The far log is neither moved nor woken by the first drain.
                Assert.Equal((1f, true), (Item(o, "4.50", "54.50").y, Item(o, "4.50", "54.50").asleep));
                // Away from it: once the whole pit has sunk well below it, the settle pass wakes it.
                for (int i = 0; i < 17; i++)
                {
                    // Seventeen more paced drains, 18 in all, take out about 108 m3.
                    Do("wait 0.25");
                    Do("rpc self 0 1 50");
                }
                // Leaves time for the settle pass and for the log to come to rest.
                Do("wait 3");
                var far = Item(Do("items"), "4.50", "54.50");
                Assert.True(far.asleep);
                // The far log is asleep again, 0.25 to 0.5 m lower, lying on or just above the
                // lowered level.
                Assert.InRange(far.y, 0.5f, 0.75f);
                Assert.InRange(far.y - far.level, -0.02f, 0.1f);
            }
            finally
            {
                Do("destroy 1.5 1 50");
                Do("destroy 4.5 1 54.5");
                Do("destroy 0 0 50");
            }
        }
    }
}

/*
 * Effects of a pump stroke (issue 7): the stroke sounds, the pour at the nozzle timed to the slug,
 * the slug in the hoses, effects switched off, the fallbacks (missing clip, no mixer group, no
 * particle shader) and a server without graphics. Area: x 60..90, z -10..10, own pit at (75, 0, 0)
 * with the set-up of code-expects 4.3 moved to x 75 and 0.5 m down (pump (75, 1.5, 6)); a second
 * pump with an elbow in its outlet chain at (70, 1.5, -6), removed again. Water (with the pools
 * mod) is read from World.PoolsRun.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrainTarPit.Tests
{
    /// <summary>
    /// Runs pump strokes in a shared test world and checks what they produce in the area x 60..90,
    /// z -10..10: stroke sounds and their timing, the pour at the nozzle, the slug mesh in the
    /// hoses, and how each of these reacts to config switches. Most tests mount the pump, change a
    /// setting with Edit, stroke with "use" and "wait", then look at audio history, particle
    /// systems and slug meshes, keeping only what lies inside the area. Each finally block restores
    /// the setting and steps the player away, because every test in the "world" collection shares
    /// one World and its config. The fallback, headless and pools tests read the text output of a
    /// separate host run.
    /// </summary>
    [Collection("world")]
    public sealed class EffectsTests
    {
        /// <summary>
        /// Run once per process; the last three lines build the pump, a strainer rotated -90 on the
        /// intake side (x 74.5) and a nozzle on the outlet side (x 75.5).
        /// </summary>
        private static readonly string[] SetUp =
        {
            "learn Iron", "learn Tar", "learn Wood", "learn LeatherScraps", "learn Resin",
            "pit 75 0 0",
            "build DTP_Pump_Manual 75 1.5 6",
            "build DTP_Hose_IntakeStrainer 74.5 1.8 6 0 -90",
            "build DTP_Hose_OutletNozzle 75.5 1.8 6",
        };
        /// <summary>
        /// Walk to the stand area, face the pump, mount it, then wait 1.5 s so the enter clip has
        /// played before any stroke.
        /// </summary>
        private static readonly string[] Mount = { "goto 75 0 4", "look 75 1.5 6", "use", "wait 1.5" };
        private const string DebugCfg = "[DebugLog]\nEnable = true\n";
        private static readonly Vector3 FxOutlet = new Vector3(75.5f, 1.8f, 6f);
        private static readonly Vector3 PourPoint = new Vector3(75.5f, 1.8f, 5.34f);   // nozzle tip (z 5.54) + 0.2 along -Z
        private static readonly Vector3 StrainerTip = new Vector3(74.5f, 0.9f, 6f);
        /// <summary>
        /// xUnit makes a new instance for every test, so this static flag keeps the world from
        /// being built twice.
        /// </summary>
        private static bool s_built;

        private readonly World _w;

        public EffectsTests(World w)
        {
            _w = w;
            if (s_built) return;
            s_built = true;
            foreach (string l in SetUp)
                _w.Do(l);
        }

        /// <summary>
        /// Bounds are inclusive, so anything at exactly x 60 or x 90 still counts as belonging to
        /// these tests.
        /// </summary>
        private static bool Mine(Vector3 p) => p.x >= 60f && p.x <= 90f && p.z >= -10f && p.z <= 10f;

        /// <summary>
        /// from is the history count taken before the action, so older records and sounds outside
        /// the area are left out.
        /// </summary>
        private static List<AudioSource.PlayRecord> PlayedSince(int from)
            => AudioSource.history.Skip(from).Where(r => Mine(r.position)).ToList();

        private static ParticleSystem[] Fx(string name)
            => Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Where(p => p.name == name && Mine(p.transform.position)).ToArray();

        /// <summary>
        /// Only slug meshes that have vertices count, and the area test uses the mesh bounds centre
        /// rather than the transform position.
        /// </summary>
        private static Mesh[] Slugs()
            => Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None)
                .Where(f => f.name == "slug" && f.sharedMesh != null && f.sharedMesh.vertexCount > 0 && Mine(f.sharedMesh.bounds.center))
                .Select(f => f.sharedMesh).ToArray();

        private void MountPump()
        {
            foreach (string l in Mount)
                _w.Do(l);
        }
        /// <summary>altuse, then the exit clip plays out so the next test can mount again.</summary>
        private void StepAway()
        {
            // The second wait lets the exit clip finish; a mount started earlier would be refused
            // while the player is still attached.
            _w.Do("altuse");
            _w.Do("wait 1.5");
        }

        private void Edit(string section, string key, string value) => _w.Edit(section + " " + key + " " + value);

        /// <summary>
        /// Strict less-than; the default 0.02 m allows for rounding in positions.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f)
            => Assert.True(Vector3.Distance(expected, actual) < tolerance, "expected " + expected + ", got " + actual);

        /// <summary>Within two frames.</summary>
        private static void Close(float expected, float actual) => Assert.InRange(actual, expected - 0.07f, expected + 0.07f);

        /// <summary>
        /// Three strokes with different switches: all sounds, then scratch sounds off, then all
        /// sound effects off.
        /// </summary>
        [Fact]
        public void StrokePlaysTheScratchSlicesAndTheLeverHitAtItsPeakThroughTheEffectsGroup()
        {
            MountPump();
            try
            {
                int n = AudioSource.history.Count;
                _w.Do("use");
                _w.Do("wait 1.5");
                // Only records within 0.02 m of the outlet count, which leaves out oil_pumped at
                // the pour point.
                var played = PlayedSince(n).Where(r => Vector3.Distance(r.position, FxOutlet) < 0.02f).ToList();
                Assert.Equal(new[] { "pump_scratch_up", "pump_scratch_down", "pump_up" }, played.Select(r => r.clipName));
                Assert.All(played, r => Assert.Equal("Effects", r.group));
                // Each stroke sound plays at volume 0.6, compared to three decimals.
                Assert.All(played, r => Assert.Equal(0.6f, r.volume, 3));
                // push 0.5 s then pull 0.63 s (the bundle's clips): the down slice starts as the push
                // ends, and pump_up's peak (0.25 s into the clip) sounds when the pull ends.
                float t0 = played[0].time;
                // The down slice should start 0.5 s after the up slice, within the ±0.07 s that
                // Close allows.
                Close(0.5f, played[1].time - t0);
                // pump_up starts startTime seconds into its clip, so its peak sounds 0.25 -
                // startTime after it starts; for example, starting at 0.8 s with startTime 0.12
                // puts the peak at 0.93 s, which must be 1.13 s after t0.
                Close(1.13f, played[2].time + (0.25f - played[2].startTime) - t0);
                // The lever clip begins part-way in, so its peak lines up with the end of the
                // pull.
                Assert.True(played[2].startTime > 0.1f);

                Edit("Effects", "ScratchSounds", "false");
                n = AudioSource.history.Count;
                _w.Do("use");
                _w.Do("wait 1.5");
                played = PlayedSince(n).Where(r => Vector3.Distance(r.position, FxOutlet) < 0.02f).ToList();
                Assert.Equal(new[] { "pump_up" }, played.Select(r => r.clipName));
                // With the scratch slices gone, pump_up plays from the start of its clip.
                Assert.Equal(0f, played[0].startTime);

                Edit("Effects", "SoundEffects", "false");
                n = AudioSource.history.Count;
                _w.Do("use");
                _w.Do("wait 2");
                // The longer wait gives a late sound time to appear; with SoundEffects off nothing
                // in the area may play.
                Assert.Empty(PlayedSince(n));
            }
            finally
            {
                // Both switches are set back here even when an assert failed, so later tests see
                // the defaults.
                Edit("Effects", "ScratchSounds", "true");
                Edit("Effects", "SoundEffects", "true");
                StepAway();
            }
        }

        [Fact]
        public void PourLeavesTheNozzleWhenTheSlugArrivesWithSplashPuddleAndSound()
        {
            MountPump();
            try
            {
                int n = AudioSource.history.Count;
                _w.Do("use");
                // The up slice is taken as the start of the stroke; oil_pumped is timed against it
                // below.
                float stroke = PlayedSince(n).First(r => r.clipName == "pump_scratch_up").time;
                _w.Do("wait 0.3");
                // At 0.3 s the slug is still in the hoses (it needs about 0.56 s), so no pour
                // exists yet.
                Assert.Empty(Fx("DTP_pour"));
                _w.Do("wait 0.4");
                // At 0.7 s exactly one pour must exist, at the tip and pointing along -Z.
                ParticleSystem pour = Assert.Single(Fx("DTP_pour"));
                Near(PourPoint, pour.transform.position);
                Near(Vector3.back, pour.transform.forward);
                Assert.InRange(4.5f, pour.main.startSpeed.constantMin, pour.main.startSpeed.constantMax);   // NozzlePressure
                Assert.True(pour.particleCount > 0);
                ParticleSystem splash = Assert.Single(Fx("DTP_pourSplash"));
                ParticleSystem puddle = Assert.Single(Fx("DTP_puddle"));
                // The splash lands more than 0.5 m past the pour point in -Z, and the puddle
                // shares its x.
                Assert.True(splash.transform.position.z < PourPoint.z - 0.5f, "thrown forward: " + splash.transform.position);
                Assert.Equal(splash.transform.position.x, puddle.transform.position.x, 3);
                Assert.InRange(puddle.transform.position.y, 0.3f, 1.1f);   // on the pit's surface
                // the slug's travel: 0.9 m intake + 0.6 m at the pump + 0.46 m outlet at 3.5 m/s
                AudioSource.PlayRecord sound = PlayedSince(n).Single(r => r.clipName == "oil_pumped");
                Near(PourPoint, sound.position);
                // 0.9 + 0.6 + 0.46 = 1.96 m at 3.5 m/s gives 0.56 s from the stroke to oil_pumped.
                Close(0.56f, sound.time - stroke);
                _w.Do("wait 1.5");
                Assert.True(Fx("DTP_puddle").Single().particleCount > 0);
                _w.Do("wait 5");
                // About 7.2 s after the stroke the pour, splash and puddle have all been removed.
                Assert.Empty(Fx("DTP_pour").Concat(Fx("DTP_pourSplash")).Concat(Fx("DTP_puddle")));
            }
            finally
            {
                StepAway();
            }
        }

        /// <summary>
        /// Tracks the slug mesh as it moves from the strainer to the nozzle, then shows that a pour
        /// still appears with the slug switched off.
        /// </summary>
        [Fact]
        public void SlugRunsFromTheStrainerToTheNozzleAndTarSlugFlowOffLeavesThePourOnTime()
        {
            MountPump();
            try
            {
                _w.Do("use");
                Bounds first = Assert.Single(Slugs()).bounds;
                // SqrDistance below 0.01 means the bounds are within 0.1 m of the strainer tip.
                Assert.True(first.Contains(StrainerTip) || first.SqrDistance(StrainerTip) < 0.01f, "starts at the strainer tip: " + first);
                _w.Do("wait 0.6");
                Bounds later = Assert.Single(Slugs()).bounds;
                // PourPoint plus 0.2 m along +Z is the nozzle tip at z 5.54.
                Assert.True(later.SqrDistance(PourPoint + new Vector3(0f, 0f, 0.2f)) < 0.01f, "reaches the nozzle tip: " + later);
                // The slug has moved toward +x, from the strainer at x 74.5 toward the nozzle at x
                // 75.5.
                Assert.True(later.center.x > first.center.x);
                _w.Do("wait 1");
                Assert.Empty(Slugs());

                Edit("Effects", "TarSlugFlow", "false");
                // The pause lets the first stroke finish before the next press.
                _w.Do("wait 1");
                _w.Do("use");
                // With TarSlugFlow off the stroke makes no slug mesh, yet exactly one pour is
                // present.
                Assert.Empty(Slugs());
                Assert.Single(Fx("DTP_pour"));
            }
            finally
            {
                Edit("Effects", "TarSlugFlow", "true");
                StepAway();
            }
        }

        /// <summary>
        /// Switches every effect off and checks that the stroke still counts in the pump's ZDO and
        /// lowers the pit surface.
        /// </summary>
        [Fact]
        public void WithEffectsOffAStrokeStillDrainsAndCountsButPlaysAndShowsNothing()
        {
            MountPump();
            try
            {
                Edit("General", "Enable_Effects", "false");
                // The hovered object is the mounted pump; its ZDO holds the DTP_strokes counter.
                ZDO pump = _w.Host.Player.m_hovering.GetComponent<ZNetView>().GetZDO();
                // The pit is found by its position, because this area's pit lies at (75, 0, 0).
                LiquidVolume pit = Object.FindObjectsByType<LiquidVolume>(FindObjectsSortMode.None).Single(v => v.transform.position == new Vector3(75f, 0f, 0f));
                int strokes = pump.GetInt("DTP_strokes");
                float surface = pit.GetSurface(StrainerTip);
                int n = AudioSource.history.Count;
                _w.Do("use");
                _w.Do("wait 1");
                Assert.Equal(strokes + 1, pump.GetInt("DTP_strokes"));
                // The surface at the strainer tip must drop by more than 1 cm after one stroke.
                Assert.True(pit.GetSurface(StrainerTip) < surface - 0.01f);
                Assert.Empty(PlayedSince(n));
                Assert.Empty(Slugs());
                Assert.Empty(Fx("DTP_pour"));
            }
            finally
            {
                Edit("General", "Enable_Effects", "true");
                StepAway();
            }
        }

        /// <summary>
        /// Starts a separate host with pump_up removed from the bundle, no mixer and no particle
        /// shaders, then reads its log and the output of "fx".
        /// </summary>
        [Fact]
        public void WithoutPumpUpMixerGroupOrParticleShaderTheStrokeFallsBack()
        {
            string output = World.RunHostWithConfig("--bundle-without=pump_up --no-mixer --no-particle-shaders", DebugCfg,
                SetUp.Concat(Mount).Concat(new[] { "use", "wait 2", "fx", "altuse", "quit" }).ToArray());
            Assert.Contains("Sound 'pump_up' is not available (not in the bundle)", output);
            Assert.Contains("Sound: SFX mixer group not found (sounds play without a group)", output);
            Assert.Contains("Pour stream: no particle material, nothing shown", output);
            // Only the text after the "> fx" command is searched, so the log lines above cannot
            // match.
            string fx = output.Substring(output.IndexOf("> fx"));
            // The stroke sound is DTP_Stroke, at the outlet, in place of pump_up.
            Assert.Contains("host: sound DTP_Stroke at (75.50, 1.80, 6.00)", fx);
            Assert.Contains("host: sound oil_pumped at (75.50, 1.80, 5.34)", fx);
            Assert.DoesNotContain("group Effects", fx);
            // No line names a DTP_ particle object, so no pour particles are shown.
            Assert.DoesNotContain("host: DTP_", fx);
        }

        /// <summary>
        /// A headless host still registers the pieces and drains the pit, but skips the material
        /// fix, sounds, flow effects and mirroring.
        /// </summary>
        [Fact]
        public void HeadlessServerDrainsWithoutIconsMaterialFixEffectsOrMirroring()
        {
            string output = World.RunHostWithConfig("--headless", DebugCfg,
                SetUp.Concat(Mount).Concat(new[] { "use", "wait 0.1", "fx", "wait 4", "look 75 1.5 6", "altuse", "dtp info", "quit" }).ToArray());
            Assert.Contains("PieceRegistrar: pieces registered: 6 (ok)", output);
            Assert.Contains("No graphics device (dedicated server?) - skipping material fix (device=Null).", output);
            Assert.Contains("console: Bundle: loaded, shader: none", output);
            Assert.Contains("Pit TarPit: drained 6.00 m3", output);
            Assert.Contains("Pump sound: stroke not played (effects off)", output);
            Assert.Contains("TarFlow: stroke not shown (TarFlow / Effects off or no graphics)", output);
            Assert.Contains("PumpObserver.Update: returns (line 37) - when PieceSetup.Headless", output);
            // Only the output after the last "look" is searched, so its stroke count must be 1.
            Assert.Contains("Strokes: 1", output.Substring(output.LastIndexOf("> look")));
            Assert.DoesNotContain("Icons refreshed", output);
            // The fx text is cut from "> fx" up to "> wait 4", which covers the dump taken 0.1 s
            // after the stroke.
            string fx = output.Substring(output.IndexOf("> fx"), output.IndexOf("> wait 4") - output.IndexOf("> fx"));
            Assert.DoesNotContain("host: sound", fx);
            Assert.DoesNotContain("host: DTP_", fx);
            Assert.DoesNotContain("host: slug", fx);
        }

        /// <summary>
        /// A second pump at x 70 whose outlet chain turns through an elbow, making the slug's path
        /// longer.
        /// </summary>
        [Fact]
        public void SlugFollowsTheElbowsBendAndThePourWaitsForTheLongerChain()
        {
            // outlet (70.5, 1.8, -6) -> elbow with its corner at (71, 1.8, -6), turning to +z -> 1 m hose -> nozzle at (71, 1.8, -4.5) pouring along +z
            string[] pieces = { "DTP_Pump_Manual 70 1.5 -6", "DTP_Hose_IntakeStrainer 69.5 1.8 -6 0 -90", "DTP_Hose_Elbow90 70.69 1.69 -5.69",
                "DTP_Hose_Straight_1m 71 1.8 -5", "DTP_Hose_OutletNozzle 71 1.8 -4.5 180" };
            foreach (string p in pieces)
                _w.Do("build " + p);
            _w.Do("goto 70 0 -8");
            // The chain must count as connected, or the stroke would produce no pour to time.
            Assert.Contains("Outlet: nozzle connected", _w.Do("look 70 1.5 -6"));
            _w.Do("use");
            _w.Do("wait 1.5");
            try
            {
                Edit("Effects", "NozzleFlowAmount", "0");   // no stream objects left behind for the other tests
                int n = AudioSource.history.Count;
                _w.Do("use");
                float stroke = PlayedSince(n).First(r => r.clipName == "pump_scratch_up").time;
                _w.Do("wait 0.6");
                // the middle of the quarter circle (radius 0.45) round the corner: 0.17 m off the straight line between the ports
                Vector3 bend = new Vector3(70.868f, 1.8f, -5.868f);
                // At least one slug vertex must lie within 0.07 m of the middle of the arc, so the
                // slug follows the bend rather than cutting the corner.
                Assert.Contains(Assert.Single(Slugs()).vertices, v => Vector3.Distance(v, bend) < 0.07f);
                _w.Do("wait 0.8");
                // 0.9 m intake + 0.6 m at the pump + 2.27 m outlet (0.1 + the 0.71 m bend + 1 m hose + 0.46 m nozzle) at 3.5 m/s
                AudioSource.PlayRecord sound = PlayedSince(n).Single(r => r.clipName == "oil_pumped");
                // The pour point is the nozzle at z -4.5 plus 0.46 m to the tip and 0.2 m beyond
                // it along +Z: -3.84.
                Near(new Vector3(71f, 1.8f, -3.84f), sound.position);
                // 3.77 m / 3.5 m/s ≈ 1.08 s from the stroke to oil_pumped.
                Close(3.77f / 3.5f, sound.time - stroke);
            }
            finally
            {
                Edit("Effects", "NozzleFlowAmount", "1");
                StepAway();
                // Each removal uses only the three coordinates after the prefab name, so
                // "DTP_Hose_OutletNozzle 71 1.8 -4.5 180" becomes "remove 71 1.8 -4.5".
                foreach (string p in pieces)
                    _w.Do("remove " + string.Join(" ", p.Split(' ').Skip(1).Take(3)));
            }
        }

        [Fact]
        public void WithThePoolsModWaterPoursInItsColourAndSplashesWhereItLands()
        {
            // the water part of the pools mod's run, up to the pool's removal (the strainer tip in a water pool); EffectsVolume 0.3 tells the splash's own volume apart
            string o = World.PoolsRun.Value.Split("> pit")[1];
            // fx[1] is the first fx dump after the pit and fx[2] the second.
            string[] fx = o.Split("> fx");
            const string pool = "RGBA(0.200, 0.600, 0.500, 1.000)";   // the colour the pools mod answers
            Assert.Matches(@"host: slug DTP_slug of \d+ vertices around .*, colour " + Regex.Escape(pool), fx[1]);
            // The particle range runs from the pool colour times 0.85 (0.2 → 0.17) to the pool
            // colour moved 45% toward white (0.2 → 0.56), with alphas 0.9 and 0.95.
            Assert.Contains("particles, colour RGBA(0.170, 0.510, 0.425, 0.900) - RGBA(0.560, 0.780, 0.725, 0.950)", fx[1]);
            Assert.Contains("particles, colour RGBA(0.200, 0.600, 0.500, 0.550)", fx[1]);
            // Water at the strainer gives a water pour, so oil_pumped must never play.
            Assert.DoesNotContain("host: sound oil_pumped", o);
            // the splash sound: at the splash's landing point, WaterSplashVolume 0.6, the fall (0.82 s from 3.3 m) plus WaterSplashOffset -0.3 s after the pour
            Match splash = Regex.Match(fx[1], @"DTP_pourSplash at \(([\d.]+), ([\d.]+), ([\d.]+)\)");
            // The sound sits 0.03 m below the splash object's y: a splash at y 0.85 gives the
            // expected "(x, 0.82, z)".
            string landed = "(" + splash.Groups[1].Value + ", " + (float.Parse(splash.Groups[2].Value, CultureInfo.InvariantCulture) - 0.03f).ToString("0.00", CultureInfo.InvariantCulture) + ", " + splash.Groups[3].Value + ")";
            Match sound = Regex.Match(fx[2], @"host: sound water_splash at (\(.*?\)), time ([\d.]+) s, clip from 0.00 s, volume 0.60, pitch 1.00, group Effects");
            Assert.True(sound.Success, fx[2]);
            Assert.Equal(landed, sound.Groups[1].Value);
            // The stroke start is the up slice at volume 0.30, the EffectsVolume the pools run
            // sets.
            float stroke = float.Parse(Regex.Match(fx[1], @"sound pump_scratch_up at .*?, time ([\d.]+) s, clip from 0.00 s, volume 0.30").Groups[1].Value, CultureInfo.InvariantCulture);
            // 0.56 s of slug travel, plus 0.82 s of fall, minus the 0.3 s offset: the splash sound
            // comes 1.08 s after the stroke.
            Close(0.56f + 0.82f - 0.3f, float.Parse(sound.Groups[2].Value, CultureInfo.InvariantCulture) - stroke);
        }
    }
}

/*
 * Building (issue 4): the six pieces registered, their icons and materials, unlocked by what the
 * player has collected, tilted and rolled while placing, joining the world, and their hose looks.
 * Pieces built in the shared world stand in x 20..45, z -10..10 (away from the pit at the origin).
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrainTarPit.Tests
{
    [Collection("world")]
    public sealed class BuildingTests
    {
        /// <summary>
        /// The pump comes first and the five hoses follow. The unlock test relies on this order
        /// when it uses Skip(1) to get only the hoses, and so does the expected list of display
        /// names.
        /// </summary>
        private static readonly string[] Pieces =
        {
            "DTP_Pump_Manual", "DTP_Hose_IntakeStrainer", "DTP_Hose_OutletNozzle",
            "DTP_Hose_Straight_1m", "DTP_Hose_Straight_2m", "DTP_Hose_Elbow90"
        };

        /// <summary>
        /// Every test places its pieces at its own x column in this shared world and removes them
        /// again at the end, so later tests find those spots empty.
        /// </summary>
        private readonly World _w;

        /// <summary>
        /// xUnit builds a new instance for each test, so this top-up runs before every test. For
        /// example, with 2 Tar in the inventory it sends "learn Tar 4", bringing each of the four
        /// materials up to at least 6.
        /// </summary>
        public BuildingTests(World w)
        {
            _w = w;
            Inventory inv = _w.Host.Player.GetInventory();
            foreach (string item in new[] { "Tar", "LeatherScraps", "Wood", "Iron" })
            {
                // Items are counted by their localization token. "LeatherScraps" becomes
                // "$item_leatherscraps".
                int have = inv.CountItems("$item_" + item.ToLowerInvariant());
                if (have < 6)
                    _w.Do("learn " + item + " " + (6 - have));
            }
        }

        /// <summary>
        /// Holds the piece the player placed most recently, so it only points at the intended piece
        /// straight after a place or build command.
        /// </summary>
        private GameObject Placed => _w.Host.Player.m_lastPlacedPiece;

        /// <summary>
        /// Reads the first shared material of the first Renderer found under the object. Reading
        /// sharedMaterials does not make per-object material copies.
        /// </summary>
        private static Material Wall(GameObject go) => go.GetComponentInChildren<Renderer>().sharedMaterials[0];

        /// <summary>
        /// -1 is the default, so a result of -1 means the key was never written to the piece's ZDO.
        /// </summary>
        private static int ZInt(GameObject go, string key) => go.GetComponent<ZNetView>().GetZDO().GetInt(key, -1);

        private string Edit(string line) => _w.Edit(line);

        [Fact]
        public void TheSixPiecesAreInTheSceneAndHammerWithRecipesNamesAndParts()
        {
            // The hammer's build table must list every piece, or the player could not choose it.
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (string name in Pieces)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                Assert.Contains(prefab, hammer.m_pieces);
                Assert.True(prefab.GetComponent<ZNetView>().m_persistent);
                Piece piece = prefab.GetComponent<Piece>();
                Assert.True(piece.m_canRotate);
                string text = Localization.instance.Localize(piece.m_description);
                Assert.DoesNotContain("[", text);
                // The tilt help text is appended after a blank line at the end of each localized
                // description.
                Assert.EndsWith("\n\nTilt: hold LeftAlt + scroll = pitch, + LeftControl = roll, Backspace = reset.", text);
                WearNTear wear = prefab.GetComponent<WearNTear>();
                // The pump has 800 health and each hose has 400.
                Assert.Equal(name == "DTP_Pump_Manual" ? 800f : 400f, wear.m_health);
                Assert.Equal(new[] { "vfx_SawDust", "sfx_wood_hit" }, wear.m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab.name));
                // No child, inactive ones included, may carry a MeshCollider.
                Assert.Empty(prefab.GetComponentsInChildren<MeshCollider>(true));
                Transform[] snaps = prefab.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("snappoint")).ToArray();
                Assert.NotEmpty(snaps);
                // Each snap point must hang directly under the prefab root and carry the
                // "snappoint" tag.
                Assert.All(snaps, t => { Assert.Equal(prefab.transform, t.parent); Assert.Equal("snappoint", t.tag); });
                // The check goes by type name, and only the pump may carry a PumpController.
                Assert.Equal(name == "DTP_Pump_Manual", prefab.GetComponents<Component>().Any(c => c.GetType().Name == "PumpController"));
            }
            Assert.Equal(new[] { "Hand pump", "Intake strainer hose", "Outlet nozzle hose", "Hose (1 m)", "Hose (2 m)", "Hose elbow" },
                Pieces.Select(n => Localization.instance.Localize(ZNetScene.instance.GetPrefab(n).GetComponent<Piece>().m_name)));
            // Formats the recipe as "name amount" pairs joined by ", ", in the order of
            // m_resources.
            string Recipe(string n) => string.Join(", ", ZNetScene.instance.GetPrefab(n).GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            Assert.Equal("Wood 10, Iron 5, LeatherScraps 4, Resin 5", Recipe("DTP_Pump_Manual"));
            Assert.Equal("Iron 2, LeatherScraps 2, Tar 2", Recipe("DTP_Hose_IntakeStrainer"));
            Assert.Equal("LeatherScraps 1, Tar 1", Recipe("DTP_Hose_Straight_1m"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("DTP_Hose_Elbow90").GetComponent<BoxCollider>());
            Assert.NotNull(ZNetScene.instance.GetPrefab("DTP_Hose_Straight_2m").GetComponent<CapsuleCollider>());
            // The boot log counts registrations, and the elbow is registered sixth of six.
            Assert.Contains("Registered piece DTP_Hose_Elbow90 (6 of 6)", _w.BootOutput);
        }

        [Fact]
        public void APrefabMissingFromTheBundleIsLoggedAndTheCheckReportsFiveOfSix()
        {
            // Runs a separate host whose bundle lacks the elbow prefab. Three things must show up:
            // the loader's missing-asset line, the registrar's count of 5 against 6, and the
            // per-piece status from "dtp info".
            string output = World.RunHost("--bundle-without=dtp_hose_elbow90", "dtp info");
            Assert.Contains("Missing in bundle: assets/prefabs/dtp_hose_elbow90.prefab", output);
            Assert.Contains("PieceRegistrar: pieces registered: 5, expected 6", output);
            Assert.Contains("DTP_Hose_Elbow90: MISSING", output);
        }

        [Fact]
        public void RenderedIconsReplaceThePlaceholdersThreeSecondsAfterTheWorldIsUp()
        {
            string output = World.RunHostWithConfig("", "[DebugLog]\nEnable = true\n", "wait 1", "wait 1.5");
            // Splitting on the message and subtracting one counts its occurrences: one placeholder
            // per piece.
            Assert.Equal(6, output.Split("PieceSetup.Placeholder: creating the 64x64 placeholder icon (headless=False)").Length - 1);
            int refreshed = output.IndexOf("Icons refreshed (6 piece icon(s)).", StringComparison.Ordinal);
            // The refresh line must come after the echo of the second wait. That rules out a
            // refresh during startup or during the first one-second wait.
            Assert.True(refreshed > output.IndexOf("> wait 1.5", StringComparison.Ordinal), "icons refreshed too early or never");
            Assert.Contains("PieceTilt: patched 1 Euler call(s) in UpdatePlacementGhost.", output);
            // The shared world also waits long enough for its refresh. Rendered icons are 128
            // wide, twice the 64x64 placeholder, and are named after their piece.
            _w.Do("wait 2.5");
            foreach (string name in Pieces)
            {
                Sprite icon = ZNetScene.instance.GetPrefab(name).GetComponent<Piece>().m_icon;
                Assert.Equal(128f, icon.rect.width);
                Assert.Equal(name + "_icon", icon.name);
            }
        }

        [Fact]
        public void BundleMaterialsMoveToThePieceShaderWithBrightenedTextures()
        {
            // Every piece material, and not only the pump's, must end up on the Custom/Piece
            // shader.
            Assert.Contains("console: Bundle: loaded, shader: Custom/Piece", _w.Do("dtp info"));
            foreach (string name in Pieces)
                Assert.Equal("Custom/Piece", Wall(ZNetScene.instance.GetPrefab(name)).shader.name);
            var albedo = (Texture2D)Wall(ZNetScene.instance.GetPrefab("DTP_Pump_Manual")).GetTexture("_MainTex");
            Assert.Equal("DTP_PumpWood_Albedo_bright", albedo.name);
            // Worked for red: 64/255 ≈ 0.251, raised to 1/1.5 gives ≈ 0.398, and times 255 gives ≈
            // 101.4, expected as 101. Green 48 gives ≈ 83.7, expected as 84, and blue 32 gives ≈
            // 63.9, expected as 64.
            Color32 px = albedo.GetPixels32()[0];
            // (64, 48, 32) lifted by AlbedoBrightness 1.5: 255 * (v/255)^(1/1.5)
            Assert.Equal(new byte[] { 101, 84, 64 }, new[] { px.r, px.g, px.b });
        }

        [Fact]
        public void PiecesUnlockByTheMaterialTheyNeedOnlyWhileTheModIsOn()
        {
            // A fresh host starts with the mod off. Learning Tar then must unlock nothing. After
            // the mod is switched on, Tar unlocks the hoses, while the pump waits until Iron is
            // learned.
            string output = World.RunHostWithConfig("", "[General]\nEnable Mod = false\n",
                "learn Tar", "wait 2.5", "select DTP_Hose_Straight_1m",
                "edit General Enable_Mod true", "wait 3", "select DTP_Hose_Straight_1m", "select DTP_Pump_Manual",
                "learn Iron", "select DTP_Pump_Manual");
            // Each command is echoed after "> ", so every chunk starts with its command line. Step
            // matches the whole line followed by a newline, so "wait 2.5" cannot match "wait 3".
            string[] steps = output.Split("> ");
            string Step(string line) => steps.First(s => s.StartsWith(line + "\n", StringComparison.Ordinal));
            // The first hose select comes while the mod is still off, so it must fail.
            Assert.Contains("DTP_Hose_Straight_1m is not in the hammer or not known", steps.First(s => s.StartsWith("select DTP_Hose")));
            Assert.DoesNotContain("learned", Step("learn Tar") + Step("wait 2.5"));
            string on = Step("edit General Enable_Mod true") + Step("wait 3");
            // All five hoses need Tar, so each one must be reported as learned once the mod is on.
            foreach (string hose in Pieces.Skip(1))
                Assert.Contains("PieceUnlock: " + hose + " learned (Tar has been collected)", on);
            Assert.DoesNotContain("DTP_Pump_Manual learned", on);
            // The last hose select comes after enabling, so it succeeds.
            Assert.Contains("host: DTP_Hose_Straight_1m selected", steps.Last(s => s.StartsWith("select DTP_Hose")));
            Assert.Contains("DTP_Pump_Manual is not in the hammer or not known", steps.First(s => s.StartsWith("select DTP_Pump")));
            // The pump select fails before "learn Iron" and succeeds after it.
            Assert.Contains("host: DTP_Pump_Manual selected", steps.Last(s => s.StartsWith("select DTP_Pump")));
        }

        [Fact]
        public void TiltKeysPitchRollAndResetTheHeldDtpPieceOnly()
        {
            _w.Do("select DTP_Hose_Straight_1m");
            _w.Do("place 22 0 -9");
            // The first placement records the current yaw. The later rotations are checked against
            // it.
            float yaw = Placed.transform.eulerAngles.y;
            _w.Do("select DTP_Hose_Straight_1m");
            // LeftAlt with scroll pitches by 45°. Adding LeftControl rolls by 45° instead.
            Assert.Contains("message (TopLeft): Tilt: pitch 45°, roll 0°", _w.Do("scroll +1 LeftAlt"));
            Assert.Contains("message (TopLeft): Tilt: pitch 45°, roll 45°", _w.Do("scroll +1 LeftAlt LeftControl"));
            _w.Do("place 22 0 -7");
            Assert.True(Quaternion.Angle(Quaternion.Euler(45f, yaw, 45f), Placed.transform.rotation) < 0.1f);
            Assert.Contains("message (TopLeft): Tilt: pitch 0°, roll 0°", _w.Do("key Backspace"));

            _w.Do("select wood_pole");
            // For a vanilla piece the same scroll shows no tilt message. It rotates the yaw by
            // 22.5° instead, as the next placement checks.
            Assert.DoesNotContain("Tilt:", _w.Do("scroll +1 LeftAlt"));
            _w.Do("place 22 0 -5");
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, yaw + 22.5f, 0f), Placed.transform.rotation) < 0.1f);

            // With building switched off, DTP pieces are not tilted either. The scroll again turns
            // the yaw, adding up to yaw + 45 over the two scrolls.
            Edit("General Enable_Building false");
            _w.Do("select DTP_Hose_Straight_1m");
            Assert.DoesNotContain("Tilt:", _w.Do("scroll +1 LeftAlt"));
            _w.Do("place 22 0 -3");
            Edit("General Enable_Building true");
            // Placed still holds the hose placed at z -3, because editing the setting back does
            // not place anything.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, yaw + 45f, 0f), Placed.transform.rotation) < 0.1f);
            foreach (string z in new[] { "-9", "-7", "-5", "-3" })
                _w.Do("remove 22 0 " + z);
        }

        [Fact]
        public void TheGhostAndThePlacedPieceCarryTheTiltAndANewGhostStartsFlat()
        {
            // The ghost is a private field of Player, so it is read through reflection.
            FieldInfo ghostField = typeof(Player).GetField("m_placementGhost", BindingFlags.Instance | BindingFlags.NonPublic);
            GameObject Ghost() => (GameObject)ghostField.GetValue(_w.Host.Player);
            // The build arguments after the position are yaw, pitch and roll, matching Euler(45,
            // 90, -45).
            _w.Do("build DTP_Hose_Elbow90 25 0 -9 90 45 -45");
            Assert.True(Quaternion.Angle(Quaternion.Euler(45f, 90f, -45f), Placed.transform.rotation) < 0.1f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(45f, 90f, -45f), Ghost().transform.rotation) < 0.1f);
            _w.Do("select DTP_Hose_Straight_2m");
            _w.Do("place 25 0 -6");
            // Choosing another piece makes a new ghost that starts flat but keeps the yaw of 90°.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), Ghost().transform.rotation) < 0.1f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), Placed.transform.rotation) < 0.1f);
            _w.Do("remove 25 0 -9");
            _w.Do("remove 25 0 -6");
        }

        [Fact]
        public void PlacedPiecesJoinTheWorldWithTheirKindSnapsAndStoredLook()
        {
            _w.Do("build DTP_Hose_Straight_2m 28 0 -9");
            _w.Do("build DTP_Hose_IntakeStrainer 28 0 -6");
            // The strainer in the shared world never had DTP_liquid written, so the default of -1
            // comes back.
            Assert.Equal(-1, ZInt(Placed, "DTP_liquid"));
            // `dtp hosecheck` finds the hoses and elbows the mod knows in the world with their stored look: the hose, not the strainer, and none once removed
            _w.Do("goto 28 0 -4");
            // The hose at z -9 is reported, not the nearer strainer, along with the look stored at
            // build time.
            Assert.Contains("console: hosecheck DTP_Hose_Straight_2m(Clone) (nearest to you) @ (28.0, 0.0, -9.0): stored build look Solid 0.45", _w.Do("dtp hosecheck"));
            _w.Do("remove 28 0 -9");
            // With the hose gone, only the strainer remains, and hosecheck does not count it.
            Assert.Contains("console: hosecheck: no hose at the crosshair or within 12 m", _w.Do("dtp hosecheck"));
            _w.Do("remove 28 0 -6");

            // A fresh host builds a strainer near the origin with pitch -90, so it points down,
            // and the strainer must lock to Tar.
            string output = World.RunHostWithConfig("", "[DebugLog]\nEnable = true\n",
                "learn Tar", "learn LeatherScraps", "learn Iron", "build DTP_Hose_IntakeStrainer 2 1.5 2 0 -90");
            Assert.Contains("Strainer DTP_Hose_IntakeStrainer(Clone) locked to Tar", output);
        }

        [Fact]
        public void WorldHoseSettingsReshowLoadedHosesAndBuildSettingsOnlyNewOnes()
        {
            _w.Do("build DTP_Hose_Straight_1m 40 0 -9");
            GameObject old = Placed;
            // The world style acts on hoses already loaded. The wall switches to the "_clear"
            // material, render queue 3000 (Unity's Transparent queue) and alpha 0.45.
            Assert.Contains("World Hose Style Transparent (opacity 0.45): ", Edit("World_Hose_Visuals World_Hose_Style Transparent"));
            Assert.Equal("DTP_HoseLeather_clear", Wall(old).name);
            Assert.Equal(3000, Wall(old).renderQueue);
            Assert.Equal(0.45f, Wall(old).color.a, 3);
            Assert.Contains("World Hose Style Solid: ", Edit("World_Hose_Visuals World_Hose_Style Solid"));
            Assert.Equal("DTP_HoseLeather", Wall(old).name);

            Edit("World_Hose_Visuals World_Hose_Style Default");
            // The build style is stored only on hoses built after the change.
            Assert.Contains("Build Hose Style Transparent (opacity 0.45) will be used for hoses built from now on",
                Edit("Build_Time_Hose_Visuals Build_Hose_Style Transparent"));
            _w.Do("build DTP_Hose_Straight_1m 40 0 -6");
            GameObject built = Placed;
            Edit("Build_Time_Hose_Visuals Build_Hose_Style Solid");
            // The hose built earlier stays solid, because the world style is back to Default.
            Assert.Equal("DTP_HoseLeather", Wall(old).name);
            // The value written on the ZDO when the hose was built stays the same after the build
            // setting changes, and so does the clear material.
            Assert.Equal(0, ZInt(built, "DTP_hoseStyle"));
            Assert.Equal("DTP_HoseLeather_clear", Wall(built).name);
            _w.Do("goto 40 0 -5");
            Assert.Contains("stored build look Transparent 0.45", _w.Do("dtp hosecheck"));
            _w.Do("remove 40 0 -9");
            _w.Do("remove 40 0 -6");
        }
    }
}

/*
 * Loads each drain piece prefab from the mod's asset bundle, fixes its materials, finishes it as a
 * buildable through PieceSetup and contributes it with its recipe to KyItems. RegisterAll does
 * this once for all six pieces and checks the registered count against ExpectedPieces. When a
 * graphics device exists, it starts a coroutine that swaps each placeholder icon for a rendered
 * one. Static lists carry the names of accepted pieces and the prefabs that need icons from
 * registration to that coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DrainTarPit.Core;
using DrainTarPit.Pump;
using DrainTarPit.Visuals;
using KydlCore.Common;
using KydlCore.Features.Items.Contracts;
using UnityEngine;

namespace DrainTarPit.Building
{
    /// <summary>
    /// Registers the drain buildables through KyItems.
    /// Pieces are finished with a Piece component so the stock hammer menu
    /// shows them.
    /// </summary>
    internal static class PieceRegistrar
    {
        /// <summary>Six pieces: pump, strainer, nozzle, two hoses, elbow.</summary>
        internal const int ExpectedPieces = 6;

        /// <summary>
        /// Set before any registration runs, so a later call returns at once even after a failed
        /// attempt, and nothing is registered twice.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Registers every piece once.
        /// </summary>
        public static void RegisterAll()
        {
            if (_registered) { if (RuleLog.IsOn()) ModLog.Verbose("PieceRegistrar.RegisterAll: returns (line 22) - when _registered: _registered=" + _registered); return; }
            _registered = true;

            // Each Register call catches its own errors, so one bad piece does not stop the
            // others; this outer catch covers anything thrown outside them.
            try
            {
                Register("assets/prefabs/dtp_pump_manual.prefab", "dtp_piece_pump", true,
                    new[] { Req("Wood", 10), Req("Iron", 5), Req("LeatherScraps", 4), Req("Resin", 5) });
                Register("assets/prefabs/dtp_hose_intakestrainer.prefab", "dtp_piece_strainer", false,
                    new[] { Req("Iron", 2), Req("LeatherScraps", 2), Req("Tar", 2) });
                Register("assets/prefabs/dtp_hose_outletnozzle.prefab", "dtp_piece_nozzle", false,
                    new[] { Req("Iron", 2), Req("LeatherScraps", 1), Req("Tar", 2) });
                Register("assets/prefabs/dtp_hose_straight_1m.prefab", "dtp_piece_hose1", false,
                    new[] { Req("LeatherScraps", 1), Req("Tar", 1) });
                Register("assets/prefabs/dtp_hose_straight_2m.prefab", "dtp_piece_hose2", false,
                    new[] { Req("LeatherScraps", 2), Req("Tar", 2) });
                Register("assets/prefabs/dtp_hose_elbow90.prefab", "dtp_piece_elbow", false,
                    new[] { Req("LeatherScraps", 2), Req("Tar", 2) });
            }
            catch (Exception ex)
            {
                ModLog.Error("RegisterAll failed: " + ex);
            }

            // Example: if the bundle lacks one prefab, Registered holds 5 and the check reports 5
            // against 6.
            ModLog.Check("PieceRegistrar: pieces registered", Registered.Count, ExpectedPieces);

            // Icons need a running scene and a GPU, so a headless server
            // build skips them.
            if (!PieceSetup.Headless)
            {
                Plugin.Instance.RunCoroutine(RefreshIcons());
            }
        }

        /// <summary>
        /// Replaces the placeholder icons with a real render once the game
        /// scene and the local player are up.
        /// </summary>
        private static IEnumerator RefreshIcons()
        {
            // Checked once per frame, with no time limit, until both the scene and the local
            // player exist.
            while (ZNetScene.instance == null || Player.m_localPlayer == null)
            {
                yield return null;
            }

            yield return new WaitForSeconds(3f);

            foreach (GameObject prefab in IconPrefabs)
            {
                Sprite icon = PieceSetup.RenderIcon(prefab);
                Piece piece = prefab.GetComponent<Piece>();
                // A failed render leaves the placeholder icon in place.
                if (icon != null && piece != null)
                {
                    piece.m_icon = icon;
                }
                yield return null;   // one piece per frame, no hitch
            }

            ModLog.Info("Icons refreshed (" + IconPrefabs.Count + " piece icon(s)).");
        }

        private static KyResource Req(string item, int amount)
        {
            return new KyResource(item, amount);
        }

        /// <summary>
        /// Filled by Register before the KyItems contribution, and read by RefreshIcons once the
        /// scene is up.
        /// </summary>
        private static readonly List<GameObject> IconPrefabs = new List<GameObject>();

        /// <summary>
        /// Loads one DTP piece, finishes it as a buildable and contributes it.
        /// </summary>
        private static void Register(string assetPath, string key, bool isPump, KyResource[] reqs)
        {
            try
            {
                var prefab = Plugin.Bundle.LoadAsset<GameObject>(assetPath);
                if (prefab == null)
                {
                    ModLog.Error("Missing in bundle: " + assetPath);
                    return;
                }

                // Right materials first, so collider conversion and RenderIcon
                // run against the pieces as they will be in the game.
                MaterialFixer.Apply(prefab);
                MaterialFixer.MakeHosesClear(prefab);

                // Prepare adds ZNetView, Piece and DtpPiece as needed, so the Piece read below is
                // never null.
                PieceSetup.Prepare(prefab);
                if (isPump && prefab.GetComponent<DrainTarPit.Pump.PumpController>() == null)
                {
                    prefab.AddComponent<DrainTarPit.Pump.PumpController>();
                }

                var piece = prefab.GetComponent<Piece>();
                if (piece.m_icon == null)
                {
                    piece.m_icon = PieceSetup.Placeholder();
                }

                IconPrefabs.Add(prefab);

                piece.m_name = Loc.Token(key);
                // The tilt help text is appended to the localised description of every piece.
                piece.m_description = Loc.Token(key + "_desc") + PieceTilt.HelpText();

                KyResult result = KyItems.Contribute(new KyContribution
                {
                    Id = "draintarpit:" + key,
                    ModGuid = "com.kydldev.DrainTarPit",
                    DisplayName = Loc.Token(key),
                    Prefab = prefab,
                    Kind = KyKind.BuildablePiece,
                    Recipe = new KyRecipe { Resources = reqs },
                    RegisterInGame = true,
                });

                // A rejected piece is logged and left out of Registered, which the count check in
                // RegisterAll then reflects.
                if (!result.Accepted)
                {
                    ModLog.Warn("KyItems did not accept piece " + prefab.name + ": " + result.Reason);
                    return;
                }

                // Stores the Unity object name, not the key.
                Registered.Add(prefab.name);
                ModLog.Info("Registered piece " + prefab.name + " (" + Registered.Count + " of " + ExpectedPieces + ")");
            }
            catch (Exception ex)
            {
                ModLog.Error("Failed to register '" + assetPath + "': " + ex);
            }
        }

        /// <summary>
        /// Names of the pieces registered so far.
        /// </summary>
        internal static readonly List<string> Registered = new List<string>();
    }
}

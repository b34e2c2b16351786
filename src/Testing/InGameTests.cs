/*
 * Holds self-tests that check, inside a running game, four things: the settings were bound, the
 * asset bundle loaded, the six pieces reached the network scene and the Hammer, and tar pits are
 * being tracked. Each test logs its verdict and returns it as a string. ModTestHooks hands this
 * type to TestLabSupport.RunInGameTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrainTarPit.Bootstrap;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Testing
{
    // In-game self-tests: plain methods that return a string starting with PASS, FAIL or SKIP.
    internal static class InGameTests
    {
        private static string Startup_ConfigBound()
        {
            // A null EnableMod or DebugLog means Bind never ran, which counts as a failure. A
            // bound but switched-off mod is only skipped.
            if (ModSettings.EnableMod == null || ModSettings.DebugLog == null)
                return "FAIL: ModSettings.Bind did not run (EnableMod / DebugLog null)";
            string result = ModSettings.On
                ? "PASS: EnableMod on, debug log " + ModSettings.DebugLog.Value
                : "SKIP: EnableMod is off in the config";
            ModLog.Verbose("InGameTests: Startup_ConfigBound -> " + result);
            return result;
        }

        private static string Startup_BundleLoaded()
        {
            // The asset count comes from GetAllAssetNames, so an empty bundle still passes with 0
            // asset(s).
            AssetBundle bundle = Plugin.Bundle;
            string result = bundle != null
                ? "PASS: bundle 'draintarpit' with " + bundle.GetAllAssetNames().Length + " asset(s)"
                : "FAIL: Plugin.Bundle is null - no pump / hose pieces";
            ModLog.Verbose("InGameTests: Startup_BundleLoaded -> " + result);
            return result;
        }

        private static string World_PiecesRegistered()
        {
            List<string> names = PieceRegistrar.Registered;
            // Without the scene nothing can be judged, so the test skips before any ZNetScene
            // lookup.
            if (ZNetScene.instance == null) return "SKIP: ZNetScene not ready";
            var missing = names.Where(n => ZNetScene.instance.GetPrefab(n) == null).ToList();
            var hammer = HammerPieces();
            // When HammerPieces finds no table, every registered name counts as missing from the
            // Hammer.
            var missingFromHammer = hammer == null ? names.ToList() : names.Where(n => !hammer.m_pieces.Any(p => p != null && p.name == n)).ToList();
            string result;
            // The checks run in order: exactly 6 names first, then the scene, then the Hammer, so
            // only the first problem is reported. For example, 5 names give "FAIL: 5 of 6 pieces
            // registered" even if some are also missing from the scene.
            if (names.Count != PieceRegistrar.ExpectedPieces)
                result = "FAIL: " + names.Count + " of 6 pieces registered (" +
                         string.Join(", ", names) + ")";
            else if (missing.Count > 0)
                result = "FAIL: not in ZNetScene: " + string.Join(", ", missing);
            else if (missingFromHammer.Count > 0)
                result = "FAIL: not in the Hammer build table" +
                         (hammer == null ? " (Hammer not found)" : "") + ": " + string.Join(", ", missingFromHammer);
            else
                result = "PASS: " + names.Count + " pieces in ZNetScene and the Hammer (" + string.Join(", ", names) + ")";
            ModLog.Verbose("InGameTests: World_PiecesRegistered -> " + result);
            return result;
        }

        private static string World_TarPitsTracked()
        {
            // Null entries in TarPits.All are not counted. With none left the test skips, since
            // pits only load near the player.
            int n = TarPits.All.Count(v => v != null);
            string result = n > 0
                ? "PASS: " + n + " tar pit(s) tracked"
                : "SKIP: no tar pit loaded near the player (go to the Ashlands / Mistlands tar pits to test)";
            ModLog.Verbose("InGameTests: World_TarPitsTracked -> " + result);
            return result;
        }


        /// <summary>
        /// Returns null if ObjectDB, the Hammer prefab or its ItemDrop is missing.
        /// </summary>
        private static PieceTable HammerPieces()
        {
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using DrainTarPit.Bootstrap;
using DrainTarPit.Building;
using DrainTarPit.Drain;
using DrainTarPit.Visuals;
using UnityEngine;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;

namespace DrainTarPit.Testing
{
    /// <summary>
    /// Pass/fail self-checks run inside the running game, so loading the mod
    /// tells you both "does it load" and "does it do what it says". The verdict
    /// also goes to the ModLog.
    ///
    /// <para>Every test returns one line: starts with <c>PASS</c>, <c>SKIP</c>
    /// (not applicable in this world or this configuration) or <c>FAIL</c>.
    /// Nothing here changes the world - lookups only.</para>
    /// </summary>
    internal static class InGameTests
    {
        // EnableAll + the debug-log setting must have been bound before anything
        // else is checked.
        private static string Startup_ConfigBound()
        {
            if (ModSettings.EnableAll == null || ModSettings.DebugLog == null)
            {
                return "FAIL: ModSettings.Bind did not run (EnableAll / DebugLog null)";
            }

            string verdict = ModSettings.On
                ? "PASS: EnableAll on, debug log " + ModSettings.DebugLog.Value
                : "SKIP: EnableAll is off in the config";
            ModLog.Verbose("InGameTests: Startup_ConfigBound -> " + verdict);
            return verdict;
        }

        // The bundle is what makes the pump and the hose pieces. Null means it
        // was not found or would not load.
        private static string Startup_BundleLoaded()
        {
            AssetBundle bundle = Plugin.Bundle;
            string verdict = bundle != null
                ? "PASS: bundle 'draintarpit' with " + bundle.GetAllAssetNames().Length + " asset(s)"
                : "FAIL: Plugin.Bundle is null - no pump / hose pieces";
            ModLog.Verbose("InGameTests: Startup_BundleLoaded -> " + verdict);
            return verdict;
        }

        // All six pieces must be registered, known to ZNetScene and in the
        // Hammer's build table.
        private static string World_PiecesRegistered()
        {
            List<string> registered = PieceRegistrar.Registered;
            if (ZNetScene.instance == null)
            {
                return "SKIP: ZNetScene not ready";
            }

            List<string> missingPrefab = registered
                .Where(n => ZNetScene.instance.GetPrefab(n) == null).ToList();
            PieceTable table = HammerPieces();
            List<string> missingFromHammer = table == null
                ? registered.ToList()
                : registered
                    .Where(n => !table.m_pieces.Any(p => p != null && p.name == n)).ToList();
            string verdict;
            if (registered.Count != PieceRegistrar.ExpectedPieces)
            {
                verdict = "FAIL: " + registered.Count + " of " + PieceRegistrar.ExpectedPieces + " pieces registered ("
                    + string.Join(", ", registered) + ")";
            }
            else if (missingPrefab.Count > 0)
            {
                verdict = "FAIL: not in ZNetScene: " + string.Join(", ", missingPrefab);
            }
            else if (missingFromHammer.Count > 0)
            {
                verdict = "FAIL: not in the Hammer build table"
                    + (table == null ? " (Hammer not found)" : "") + ": " + string.Join(", ", missingFromHammer);
            }
            else
            {
                verdict = "PASS: " + registered.Count + " pieces in ZNetScene and the Hammer ("
                    + string.Join(", ", registered) + ")";
            }
            ModLog.Verbose("InGameTests: World_PiecesRegistered -> " + verdict);
            return verdict;
        }

        // Counts the tracked tar pits. SKIP, not FAIL, when none is loaded: there
        // may simply be no tar pit near the player.
        private static string World_TarPitsTracked()
        {
            int count = TarPits.All.Count(v => v != null);
            string verdict = count > 0
                ? "PASS: " + count + " tar pit(s) tracked"
                : "SKIP: no tar pit loaded near the player (go to the Ashlands / Mistlands tar pits to test)";
            ModLog.Verbose("InGameTests: World_TarPitsTracked -> " + verdict);
            return verdict;
        }

        // The Hammer's build table, or null when the Hammer is not found.
        private static PieceTable HammerPieces()
        {
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        }
    }

    /// <summary>
    /// Test hooks for the Modder's Lab, found by scanning this assembly.
    /// </summary>
    internal static class ModTestHooks
    {
        /// <summary>TEST HOOK 'draintarpit.arena': moves the player to the test arena and returns one line.</summary>
        [TestHook("draintarpit.arena")]
        private static string Arena()
        {
            return TestArena.MovePlayer();
        }

        /// <summary>TEST HOOK 'draintarpit.featureRunning': the named feature's running state, mod's own semantics. Consumed by the Modder's Lab "Feature state" suite.</summary>
        [TestHook("draintarpit.featureRunning")]
        private static bool FeatureRunning(string id)
        {
            ModInstaller inst = ModInstaller.Current;
            return inst != null && inst.Features.IsRunning(id);
        }

        /// <summary>TEST HOOK 'draintarpit.tabRegistered': Mod Page tab present with the given id. Consumed by the Modder's Lab "Mod Page tabs" suite.</summary>
        [TestHook("draintarpit.tabRegistered")]
        private static bool TabRegistered(string id)
        {
            return KyHub.HasTab("com.velvemex.DrainTarPit", id);
        }

        /// <summary>TEST HOOK 'draintarpit.selftest': this mod's startup + world self-checks in one line (InGameTests in DrainTarPit.Testing). Consumed by the Modder's Lab "Self-test" suite.</summary>
        [TestHook("draintarpit.selftest")]
        private static string SelfTest()
        {
            return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
        }
    }
}

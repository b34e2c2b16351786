/*
 * Unlocks the mod's pieces by material: a piece counts as open once PieceLearning says the player
 * knows the material that PieceUnlockRules.Needs names for it. Tick is the throttled entry point.
 * Every two seconds of game time it runs LearnOpenPieces for the local player, which walks
 * PieceRegistrar.Registered and learns each open piece. IsOurs and Open are also used by the
 * HaveRequirements patch.
 */
using BepInEx;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Building
{
    /// Our pieces unlock by collection: once the player knows the material a piece needs
    /// (PieceUnlockRules.Needs), the piece is learned.
    internal static class PieceUnlock
    {
        /// Throttle for the unlock scan: at most once every 2 s.
        private const float CheckInterval = 2.0f;
        /// <summary>
        /// Time.time of the next allowed scan; it starts at 0, so the first Tick scans.
        /// </summary>
        private static float _next;

        internal static bool IsOurs(string prefabName)
        {
            if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.IsOurs", 2.0, $"PieceUnlock.IsOurs(prefabName={prefabName})");
            var result = PieceUnlockRules.IsOurs(PieceRegistrar.Registered, prefabName);
            if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.IsOurs:21", 2.0, $"PieceUnlock.IsOurs: returns {result} (line 21)");
            return result;
        }

        /// True when the player knows the material the named DTP piece needs
        /// (PieceUnlockRules.Needs) — the unlock condition.
        internal static bool Open(Player p, string prefabName)
        {
            if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.Open", 2.0, $"PieceUnlock.Open(p={p}, prefabName={prefabName})");
            // The prefab name is cleaned before its needed material is looked up.
            var result = PieceLearning.KnowsMaterial(p, PieceUnlockRules.Needs(PieceUnlockRules.Clean(prefabName)));
            if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.Open:28", 2.0, $"PieceUnlock.Open: returns {result} (line 28)");
            return result;
        }

        /// Learn every piece whose material the local player already knows, rate-limited to once
        /// per 2 s. Returns how many pieces were learned.
        internal static int Tick()
        {
            if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.Tick", 2.0, $"PieceUnlock.Tick: time={Time.time:0.0}, next check at {_next:0.0}");
            // A scan at time 10.0 sets _next to 12.0; calls at 11.9 return 0 and the next scan
            // happens at 12.0 or later.
            if (Time.time < _next)
            {
                if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.Tick:37", 2.0, $"PieceUnlock.Tick: returns 0 (line 37) - next check at {_next:0.0}, time={Time.time:0.0}");
                return 0;
            }

            // Set before the player and setting checks, so a skipped scan still waits the full
            // interval.
            _next = Time.time + CheckInterval;

            var p = Player.m_localPlayer;
            if (p == null || !ModSettings.On)
            {
                if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.Tick:44", 2.0, $"PieceUnlock.Tick: returns 0 (line 44) - next check at {_next:0.0}, time={Time.time:0.0}");
                return 0;
            }

            var result = LearnOpenPieces(p);
            if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.Tick:47", 2.0, $"PieceUnlock.Tick: returns {result} (line 47)");
            return result;
        }

        internal static int LearnOpenPieces(Player p)
        {
            var learned = 0;
            foreach (var prefabName in PieceRegistrar.Registered)
            {
                // Open is checked first, so Learn is asked only for unlocked pieces; only those
                // for which Learn returns true are counted and logged.
                if (!Open(p, prefabName)) continue;
                if (PieceLearning.Learn(p, prefabName))
                {
                    learned++;
                    ModLog.Info($"PieceUnlock: {prefabName} learned ({PieceUnlockRules.Needs(prefabName)} has been collected)");
                }
            }

            if (RuleLog.IsOn()) ModLog.Every("PieceUnlock.LearnOpenPieces:63", 2.0, $"PieceUnlock.LearnOpenPieces: returns {learned} (line 63)");
            return learned;
        }
    }
}

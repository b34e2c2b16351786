/*
 * Decides whether one of the mod's building pieces is unlocked. A piece name is normalised by
 * Clean, checked against the registered names by IsOurs, and mapped by Needs to the material it
 * requires. KnownAnswer then combines the game's own answer, the mod switch, membership and
 * whether the unlock item has been collected.
 */
using DrainTarPit.Core;
using UnityEngine;

namespace DrainTarPit.Building
{
    // The pure unlock rules: which requirement a piece name means and how
    // the answer is derived. No HarmonyLib, no game state.
    internal static class PieceUnlockRules
    {
        /// <summary>
        /// The only two values Needs can return.
        /// </summary>
        internal const string PipeMaterial = "Tar";
        internal const string PumpMaterial = "Iron";

        /// <summary>
        /// Strips one trailing "(Clone)" by ordinal match: "Pipe(Clone)" becomes "Pipe",
        /// "Pipe(Clone)(Clone)" becomes "Pipe(Clone)", and null passes through unchanged.
        /// </summary>
        internal static string Clean(string name)
        {
            if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.Clean", 2.0, $"PieceUnlockRules.Clean(name={name})");
            // m_buildPieces can hold both the registered prefab and an instance.
            var result = name != null && name.EndsWith("(Clone)", System.StringComparison.Ordinal)
                ? name.Substring(0, name.Length - 7)   // "(Clone)".Length
                : name;
            if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.Clean:19", 2.0, $"PieceUnlockRules.Clean: returns {result} (line 19)");
            return result;
        }

        // Membership is keyed by the clean prefab name.
        internal static bool IsOurs(System.Collections.Generic.IEnumerable<string> registered, string prefabName)
        {
            // Only prefabName is cleaned; registered names are compared as given,
            // case-sensitively, and null input gives false.
            if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.IsOurs", 2.0, $"PieceUnlockRules.IsOurs(registered={registered}, prefabName={prefabName})");
            if (registered == null || prefabName == null) { if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.IsOurs:28", 2.0, $"PieceUnlockRules.IsOurs: returns false (line 28) - inputs (registered={registered}, prefabName={prefabName})"); return false; }
            var clean = Clean(prefabName);
            foreach (var r in registered)
            {
                if (string.Equals(r, clean, System.StringComparison.Ordinal)) { if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.IsOurs:36", 2.0, $"PieceUnlockRules.IsOurs: returns true (line 36) - inputs (registered={registered}, prefabName={prefabName})"); return true; }
            }
            if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.IsOurs:40", 2.0, $"PieceUnlockRules.IsOurs: returns false (line 40) - inputs (registered={registered}, prefabName={prefabName})");
            return false;
        }

        // Substring on the piece name alone: a name containing "pump" needs the pump material,
        // any other the pipe material.
        internal static string Needs(string prefabName)
        {
            if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.Needs", 2.0, $"PieceUnlockRules.Needs(prefabName={prefabName})");
            // The match ignores case, so "TarPump" needs the pump material, and a null name needs
            // the pipe material.
            if (prefabName == null || prefabName.IndexOf("pump", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                return PipeMaterial;
            }
            return PumpMaterial;
        }

        // Defer to the game on foreign pieces and on the mod's own off switch; otherwise
        // a piece is unlocked once the unlock item has been collected.
        internal static bool KnownAnswer(bool gameAnswer, bool modOn, bool isOurs, bool unlockItemCollected)
        {
            if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.KnownAnswer", 2.0, $"PieceUnlockRules.KnownAnswer(gameAnswer={gameAnswer}, modOn={modOn}, isOurs={isOurs}, unlockItemCollected={unlockItemCollected})");
            if (!modOn || !isOurs) { if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.KnownAnswer:60", 2.0, $"PieceUnlockRules.KnownAnswer: returns {gameAnswer} (line 60)"); return gameAnswer; }   // foreign, or mod opted out
            // Past the guard the game's answer is ignored: a piece the game allows stays locked
            // until the item is collected, and one it forbids unlocks once it is.
            if (RuleLog.IsOn()) RuleLog.Every("PieceUnlockRules.KnownAnswer:63", 2.0, $"PieceUnlockRules.KnownAnswer: returns {unlockItemCollected} (line 63)");
            return unlockItemCollected;
        }
    }
}

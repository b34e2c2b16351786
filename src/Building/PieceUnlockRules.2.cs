using System;
using System.Collections.Generic;

namespace DrainTarPit.Building
{
    // Decides whether the mod's own build pieces are unlocked: each waits on
    // its unlock item being collected; every other piece keeps the game's
    // answer.
    internal static class PieceUnlockRules
    {
        // The unlock items for the pipe pieces and the pump pieces.
        internal const string PipeMaterial = "Tar";
        internal const string PumpMaterial = "Iron";

        // An instantiated prefab is named "<asset name>(Clone)". Strip exactly
        // that one suffix at the end; the rest stays a verbatim copy.
        internal static string Clean(string name)
        {
            return name != null && name.EndsWith("(Clone)", StringComparison.Ordinal)
                ? name.Substring(0, name.Length - 7) : name;
        }

        // True when the prefab is one of the registered pieces.
        internal static bool IsOurs(IEnumerable<string> registered, string prefabName)
        {
            if (registered == null || prefabName == null) return false;
            string key = Clean(prefabName);
            foreach (string s in registered)
                if (string.Equals(s, key, StringComparison.Ordinal)) return true;
            return false;
        }

        // Pump pieces wait on the pump material, every other piece on the
        // pipe material.
        internal static string Needs(string prefabName)
        {
            return prefabName != null
                && prefabName.IndexOf("pump", StringComparison.OrdinalIgnoreCase) >= 0
                ? PumpMaterial : PipeMaterial;
        }

        // With the mod off, or for pieces that aren't ours, the game's answer
        // stands; ours are unlocked once their item is collected.
        internal static bool KnownAnswer(bool gameAnswer, bool modOn, bool isOurs, bool unlockItemCollected)
        {
            return !modOn || !isOurs ? gameAnswer : unlockItemCollected;
        }
    }
}

/*
 * Two small lookups the pump code relies on: asking the game, by reflection on Player's TakeInput,
 * whether a player may take input right now, and searching a transform's whole hierarchy, inactive
 * parts included, for the first child with a given name.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using DrainTarPit.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>Helpers for the pump: whether the player may take input, and finding a child by name.</summary>
    internal static class PumpUtil
    {
        /// <summary>
        /// Looked up once, when the class is first used; it is null if Player has no such method,
        /// and InputAllowed then answers true.
        /// </summary>
        private static readonly MethodInfo MTakeInput = AccessTools.Method(typeof(Player), "TakeInput");

        internal static bool InputAllowed(Player p)
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpUtil.InputAllowed", 2.0, $"PumpUtil.InputAllowed(p={p})");
            // A missing player is the only case that answers false without asking the game.
            if (p == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpUtil.InputAllowed:266", 2.0, $"PumpUtil.InputAllowed: returns false (line 266) - inputs (p={p})");
                return false;
            }
            if (MTakeInput == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpUtil.InputAllowed:267", 2.0, $"PumpUtil.InputAllowed: returns true (line 267) - inputs (p={p})");
                return true;
            }
            try
            {
                // TakeInput takes no arguments, hence the null; the boxed result is unboxed to
                // bool.
                return (bool)MTakeInput.Invoke(p, null);
            }
            catch (Exception ex)
            {
                // A failing reflective call is logged and answers true, the same as a missing
                // method, so pumping is not blocked by it.
                ModLog.Verbose($"PumpUtil.InputAllowed: returns true (line 268) - {ex.GetType().FullName}: {ex.Message} while asking the player for input permission");
                return true;
            }
        }

        internal static Transform FindDeep(Transform root, string n)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PumpUtil.FindDeep(root={root}, n={n})");
            // root must be non-null because the search is called on it. Passing true includes
            // inactive children. The root itself is in the list, so a root named n returns itself.
            // The first match in Unity's listing order wins.
            foreach (Transform tr in root.GetComponentsInChildren<Transform>(true))
                if (tr.name == n) {
                    if (RuleLog.IsOn()) ModLog.Verbose($"PumpUtil.FindDeep: returns {tr} (line 445)");
                    return tr;
                }
            // Reached only when the loop found no match.
            if (RuleLog.IsOn()) ModLog.Verbose($"PumpUtil.FindDeep: returns null (line 446) - inputs (root={root}, n={n})");
            return null!;
        }
    }
}

/*
 * Keeps the game's per-surface occupant list (m_inWater) for the mod's liquid volumes in step with
 * the occupants' liquid counters, so every increment an entry adds is later taken back. AllowEnter
 * and AllowExit record, for each surface and occupant, which colliders have entered, and let the
 * game's enter or exit logic run only for colliders not yet counted or already counted.
 * AdoptSubmerged adds characters already under a pump pool's surface. PurgeStale, ReleaseSurface
 * and ReleaseAll remove occupants, all through Release, which undoes the counted increments and
 * resets the liquid level at zero. Inside is shared static state, dropped per surface through
 * Forget.
 */
using System.Collections.Generic;
using System.Reflection;
using DrainTarPit.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    // Ownership of the *names* in m_inWater, which is keyed by IWaterInteractable, not
    // by Collider.
    internal static class TarPitTracking
    {
        /// <summary>
        /// Private fields are reached by reflection; if a lookup fails the field is null and the
        /// methods below return early rather than throw.
        /// </summary>
        private static readonly FieldInfo FInWater = AccessTools.Field(typeof(LiquidSurface), "m_inWater");
        private static readonly FieldInfo FLiquid = AccessTools.Field(typeof(LiquidSurface), "m_liquid");

        // Per surface: which colliders put each name into its m_inWater.
        private static readonly Dictionary<LiquidSurface, Dictionary<IWaterInteractable, HashSet<Collider>>> Inside =
            new Dictionary<LiquidSurface, Dictionary<IWaterInteractable, HashSet<Collider>>>();

        /// <summary>
        /// Scans every LiquidSurface under v, inactive ones included, and matches who by reference
        /// against each m_inWater entry; false for a null volume or an unresolved field.
        /// </summary>
        public static bool Tracks(LiquidVolume v, object who)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.Tracks(v={v}, who={who})");
            if (v == null || FInWater == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.Tracks: returns false (line 22) - inputs (v={v}, who={who})"); return false; }
            foreach (var ls in v.GetComponentsInChildren<LiquidSurface>(true))
            {
                if (FInWater.GetValue(ls) is System.Collections.IEnumerable list)
                {
                    foreach (var o in list)
                    {
                        if (o == who) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.Tracks: returns true (line 27) - inputs (v={v}, who={who})"); return true; }
                    }
                }
            }
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.Tracks: returns false (line 29) - inputs (v={v}, who={who})");
            return false;
        }
        /// <summary>
        /// In world units; NearGrid turns it into grid cells by dividing by the volume's m_scale.
        /// </summary>
        private const float StaleMargin = 1.5f;   // past the grid edge, still a tenant of that pool

        /// <summary>
        /// Maps p into the volume's grid and tests it against the square 0..m_width in both axes,
        /// widened by the margin on every side. Example: margin 1.5, m_scale 0.5 gives 3 cells, so
        /// with m_width 32 both coordinates must lie in -3..35.
        /// </summary>
        private static bool NearGrid(LiquidVolume v, Vector3 p, float margin)
        {
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.NearGrid", 2.0, $"TarPitTracking.NearGrid(v={v}, p={p}, margin={margin})");
            var g = TarPits.ToGrid(v, p);
            float m = margin / v.m_scale;
            var result = g.x >= -m && g.y >= -m && g.x <= v.m_width + m && g.y <= v.m_width + m;
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.NearGrid:45", 2.0, $"TarPitTracking.NearGrid: returns {result} (line 45)");
            return result;
        }

        /// <summary>
        /// Identity comes from the collider's attached rigidbody, so all colliders of one body map
        /// to the same occupant; null when there is no rigidbody or no IWaterInteractable on it.
        /// </summary>
        private static IWaterInteractable Of(Collider col)
        {
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.Of", 2.0, $"TarPitTracking.Of(col={col})");
            var rb = col != null ? col.attachedRigidbody : null;
            var result = rb != null ? rb.GetComponent<IWaterInteractable>() : null;
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.Of:63", 2.0, $"TarPitTracking.Of: returns {result} (line 63)");
            return result;
        }

        /// <summary>
        /// Surfaces whose volume TarPits.IsLiquid rejects are left entirely to the game.
        /// </summary>
        private static bool Ours(LiquidSurface ls)
        {
            return ls != null && FLiquid != null && TarPits.IsLiquid(FLiquid.GetValue(ls) as LiquidVolume);
        }

        /// <summary>
        /// Returns true for foreign surfaces and body-less colliders, so the game behaves normally.
        /// For the mod's surfaces it builds the nested maps lazily and returns true only the first
        /// time a given collider is recorded for that occupant. Example: a body with two colliders
        /// gets true twice (set size 2), but a repeat enter by either collider gets false.
        /// </summary>
        internal static bool AllowEnter(LiquidSurface ls, Collider col)
        {
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowEnter", 2.0, $"TarPitTracking.AllowEnter(ls={ls}, col={col})");
            if (!Ours(ls)) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowEnter:72", 2.0, $"TarPitTracking.AllowEnter: returns true (line 72) - inputs (ls={ls}, col={col})"); return true; }
            var who = Of(col);
            if (who == null) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowEnter:74", 2.0, $"TarPitTracking.AllowEnter: returns true (line 74) - inputs (ls={ls}, col={col})"); return true; }
            if (!Inside.TryGetValue(ls, out var byWho)) { Inside[ls] = byWho = new Dictionary<IWaterInteractable, HashSet<Collider>>(); }
            if (!byWho.TryGetValue(who, out var cols)) { byWho[who] = cols = new HashSet<Collider>(); }
            var add = cols.Add(col);
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowEnter:79", 2.0, $"TarPitTracking.AllowEnter: returns {add} (line 79)");
            return add;
        }

        internal static bool AllowExit(LiquidSurface ls, Collider col)
        {
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowExit", 2.0, $"TarPitTracking.AllowExit(ls={ls}, col={col})");
            if (!Ours(ls)) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowExit:86", 2.0, $"TarPitTracking.AllowExit: returns true (line 86) - inputs (ls={ls}, col={col})"); return true; }
            var who = Of(col);
            if (who == null) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowExit:88", 2.0, $"TarPitTracking.AllowExit: returns true (line 88) - inputs (ls={ls}, col={col})"); return true; }
            // Only the collider we counted leaves the name.
            if (!Inside.TryGetValue(ls, out var byWho) || !byWho.TryGetValue(who, out var cols) || !cols.Remove(col)) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowExit:90", 2.0, $"TarPitTracking.AllowExit: returns false (line 90) - inputs (ls={ls}, col={col})"); return false; }
            // With the last collider gone the occupant's entry is dropped, so a later Release
            // finds nothing and sheds just one increment.
            if (cols.Count == 0) { byWho.Remove(who); }
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AllowExit:92", 2.0, $"TarPitTracking.AllowExit: returns true (line 92) - inputs (ls={ls}, col={col})");
            return true;
        }

        /// <summary>
        /// Sheds one increment per tracked collider (at least one, and exactly one when untracked),
        /// then drops the tracking entry, taking d as the value the last call returns.
        /// </summary>
        private static int Release(LiquidSurface ls, IWaterInteractable w, LiquidType type)
        {
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.Release", 2.0, $"TarPitTracking.Release(ls={ls}, w={w}, type={type})");
            int n = 1;   // the entry Increment was itself net, so that many colliders are ours to shed
            if (Inside.TryGetValue(ls, out var byWho) && byWho.TryGetValue(w, out var cols))
            {
                n = Mathf.Max(1, cols.Count);
                byWho.Remove(w);
            }
            int d = 0;
            for (int i = 0; i < n; i++) { d = w.Decrement(type); }
            // A value below zero is raised back until it reaches zero, so the counter never stays
            // negative.
            for (; d < 0; d = w.Increment(type)) { }
            // The level is pushed far below any surface only when the counter is zero; a positive
            // d means another volume still counts this occupant. Example: two tracked colliders on
            // a counter of 3 leave 1, so there is no reset; on a counter of 1 they reach -1, are
            // raised to 0 and the level is reset.
            if (d == 0) { w.SetLiquidLevel(-10000f, type, ls); }
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.Release:107", 2.0, $"TarPitTracking.Release: returns {d} (line 107)");
            return d;
        }

        /// <summary>
        /// Drops only the tracking map; m_inWater and the counters are untouched.
        /// </summary>
        internal static void Forget(LiquidSurface ls) { if (ls != null) { Inside.Remove(ls); } }
        // Enter everyone who is actually under the surface right now and not yet tracked by it.
        internal static void AdoptSubmerged(LiquidSurface ls)
        {
            // Only pump pools adopt; other liquids rely on the game's trigger enters.
            if (!Ours(ls) || FInWater == null) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AdoptSubmerged:124", 2.0, $"TarPitTracking.AdoptSubmerged: returns (line 124) - inputs (ls={ls})"); return; }
            var v = FLiquid.GetValue(ls) as LiquidVolume;
            if (!TarPits.IsPumpPool(v)) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AdoptSubmerged:126", 2.0, $"TarPitTracking.AdoptSubmerged: returns (line 126) - inputs (ls={ls})"); return; }
            if (!(FInWater.GetValue(ls) is List<IWaterInteractable> names)) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.AdoptSubmerged:128", 2.0, $"TarPitTracking.AdoptSubmerged: returns (line 128) - inputs (ls={ls})"); return; }
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null) { continue; }
                var p = c.transform.position;
                // Skips anyone off the unwidened grid, already listed, or whose feet are at or
                // above the surface height.
                if (!NearGrid(v, p, 0f) || names.Contains(c) || v.GetSurface(p) <= p.y) { continue; }
                // Prefers the m_collider field; the reference check falls back when the field is
                // missing, and the Unity null check below also catches a destroyed collider.
                var col = FCharCollider != null ? FCharCollider.GetValue(c) as Collider : null;
                if (ReferenceEquals(col, null)) { col = c.GetComponent<Collider>(); }
                if (col == null) { continue; }
                if (!AllowEnter(ls, col)) { continue; }   // so the collider moving on later still balances
                // The increment and list add mirror a normal enter, so Release or a later exit
                // takes back exactly this.
                c.Increment(v.m_liquidType);
                names.Add(c);
                if (ModSettings.DebugLog.Value) { ModLog.Info($"Pit {v.name}: {c.name} is under the surface (below the trigger sheet) - entered"); }
            }
        }

        // Releases the names this surface holds that are no longer near its volume's grid.
        internal static void PurgeStale(LiquidSurface ls)
        {
            if (ls == null || FInWater == null || FLiquid == null) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.PurgeStale:145", 2.0, $"TarPitTracking.PurgeStale: returns (line 145) - inputs (ls={ls})"); return; }
            if (!(FInWater.GetValue(ls) is List<IWaterInteractable> names) || names.Count == 0) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.PurgeStale:147", 2.0, $"TarPitTracking.PurgeStale: returns (line 147) - inputs (ls={ls})"); return; }
            var v = FLiquid.GetValue(ls) as LiquidVolume;
            if (!TarPits.IsLiquid(v)) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.PurgeStale:149", 2.0, $"TarPitTracking.PurgeStale: returns (line 149) - inputs (ls={ls})"); return; }
            int purged = 0;
            // Walks backwards so RemoveAt never shifts an entry not yet visited.
            for (int i = names.Count - 1; i >= 0; i--)
            {
                var n = names[i];
                var c = n as Component;
                // Entries that are not Components have no position and are kept.
                if (c == null) { continue; }
                // Something standing just past the grid edge is not ours to release.
                if (NearGrid(v, c.transform.position, StaleMargin)) { continue; }
                // Counters are released before the name is removed, so no tracked name ever loses
                // its increment unreturned.
                Release(ls, n, v.m_liquidType);
                names.RemoveAt(i);
                purged++;
            }
            if (purged > 0 && ModSettings.DebugLog.Value) { ModLog.Info($"Pit {v.name}: dropped {purged} stale tracked object(s) outside its grid"); }
        }

        // Full shutdown of one volume: return every name its surfaces still hold to zero
        // and report which.
        internal static List<string> ReleaseAll(LiquidVolume v)
        {
            // Collects report lines from every surface under v, inactive ones included; a null
            // volume yields an empty list.
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.ReleaseAll(v={v})");
            var lines = new List<string>();
            if (v == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.ReleaseAll: returns {lines} (line 172)"); return lines; }
            foreach (var ls in v.GetComponentsInChildren<LiquidSurface>(true)) { ReleaseSurface(ls, lines); }
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.ReleaseAll: returns {lines} (line 174)");
            return lines;
        }

        // Returns every name it held to zero and reports which.
        internal static void ReleaseSurface(LiquidSurface ls, List<string> lines)
        {
            if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.ReleaseSurface", 2.0, $"TarPitTracking.ReleaseSurface(ls={ls}, lines={lines})");
            if (ls == null || FInWater == null || !Ours(ls)) { if (RuleLog.IsOn()) ModLog.Every("TarPitTracking.ReleaseSurface:182", 2.0, $"TarPitTracking.ReleaseSurface: returns (line 182) - inputs (ls={ls}, lines={lines})"); return; }
            var v = FLiquid.GetValue(ls) as LiquidVolume;
            if (FInWater.GetValue(ls) is List<IWaterInteractable> names)
            {
                // Each Component name is released with its resulting counter reported; lines may
                // be null to release without reporting.
                for (int i = names.Count - 1; i >= 0; i--)
                {
                    var n = names[i];
                    var c = n as Component;
                    if (c == null) { continue; }
                    int d = Release(ls, n, v.m_liquidType);
                    if (lines != null) { lines.Add($"{c.name} released ({v.m_liquidType} counter now {d}{(d == 0 ? ", level reset" : ", NOT reset: another volume still counts")})"); }
                }
                // The list is cleared wholesale, which also drops non-Component names that were
                // skipped without a release.
                names.Clear();
            }
            Forget(ls);
        }

        /// <summary>
        /// Shows entries 0 and 1 of m_liquids, the indexes this code reads as water and tar, with
        /// "?" for any index past the end; an empty string when the array cannot be read.
        /// </summary>
        private static string Counters(Character p)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.Counters(p={p})");
            var counts = FLiquids != null ? FLiquids.GetValue(p) as int[] : null;
            if (counts == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.Counters: returns \"\" (line 208) - inputs (p={p})"); return ""; }
            int w = (int)LiquidType.Water, t = (int)LiquidType.Tar;
            var s = " counters water " + (w < counts.Length ? counts[w].ToString() : "?")
                  + " tar " + (t < counts.Length ? counts[t].ToString() : "?") + " (must be 0 on dry ground)";
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.Counters: returns {s} (line 210)");
            return s;
        }
        /// <summary>
        /// Builds a one-line diagnostic of the local player's liquid state; Lv prints a field as a
        /// two-decimal float, or "n/a" when the field is missing or not a float.
        /// </summary>
        internal static string PlayerLiquidLine()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.PlayerLiquidLine: local player={Player.m_localPlayer != null}");
            var p = Player.m_localPlayer;
            string Lv(FieldInfo field)
            {
                var v = field != null ? field.GetValue(p) : null;
                var r = v is float f ? f.ToString("0.00") : "n/a";
                if (RuleLog.IsOn()) ModLog.Verbose("TarPitTracking.PlayerLiquidLine: returns " + r + " (line 219)");
                return r;
            }
            if (p == null) { if (RuleLog.IsOn()) ModLog.Verbose($"TarPitTracking.PlayerLiquidLine: returns \"no local player\" (line 218) - player={p != null}"); return "no local player"; }
            var s = $"player waterLevel {Lv(FWaterLevel)} tarLevel {Lv(FTarLevel)} feet y {p.transform.position.y:0.00}{(p.IsSwimming() ? " SWIMMING" : "")}{Counters(p)}";
            if (RuleLog.IsOn()) ModLog.Verbose("TarPitTracking.PlayerLiquidLine: returns " + s + " (line 220)");
            return s;
        }

        /// <summary>
        /// Read by AdoptSubmerged and the diagnostics; as static initializers they are set before
        /// any method of the class runs, despite sitting at the end.
        /// </summary>
        private static readonly FieldInfo FCharCollider = AccessTools.Field(typeof(Character), "m_collider");
        private static readonly FieldInfo FWaterLevel = AccessTools.Field(typeof(Character), "m_waterLevel");
        private static readonly FieldInfo FTarLevel = AccessTools.Field(typeof(Character), "m_tarLevel");
        private static readonly FieldInfo FLiquids = AccessTools.Field(typeof(Character), "m_liquids");
    }
}

/*
 * Keeps the game's per-surface lists of bodies in tar and water pits consistent with each body's
 * liquid counter. AllowEnter and AllowExit record each body's colliders per surface in Inside, so
 * a collider counts in at most once and counts out only after counting in. AdoptSubmerged adds
 * characters a pump pool's trigger missed, PurgeStale drops bodies that drifted off the grid, and
 * ReleaseSurface counts everything out; each removal goes through Release, which decrements once
 * per recorded collider and never leaves the counter negative.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    internal static class TarPitTracking
    {
        /// <summary>
        /// World-unit distance past the grid edge that PurgeStale still tolerates before dropping a
        /// tracked body.
        /// </summary>
        private const float StaleMargin = 1.5f;

        private static readonly FieldInfo FInWater = AccessTools.Field(typeof(LiquidSurface), "m_inWater");
        private static readonly FieldInfo FLiquid = AccessTools.Field(typeof(LiquidSurface), "m_liquid");
        /// <summary>
        /// Surface to body to the colliders of that body counted in on that surface; a body entry
        /// is removed when its last collider exits or it is released.
        /// </summary>
        private static readonly Dictionary<LiquidSurface, Dictionary<IWaterInteractable, HashSet<Collider>>> Inside = new Dictionary<LiquidSurface, Dictionary<IWaterInteractable, HashSet<Collider>>>();
        private static readonly FieldInfo FCharCollider = AccessTools.Field(typeof(Character), "m_collider");
        private static readonly FieldInfo FWaterLevel = AccessTools.Field(typeof(Character), "m_waterLevel");
        private static readonly FieldInfo FTarLevel = AccessTools.Field(typeof(Character), "m_tarLevel");
        private static readonly FieldInfo FLiquids = AccessTools.Field(typeof(Character), "m_liquids");

        /// <summary>
        /// Searches every LiquidSurface below the volume, inactive ones included, for who in its
        /// m_inWater list; the match is by reference, and a missing volume or reflected field gives
        /// false.
        /// </summary>
        public static bool Tracks(LiquidVolume v, object who)
        {
            if (v == null || FInWater == null) return false;
            foreach (LiquidSurface ls in v.GetComponentsInChildren<LiquidSurface>(true))
                if (FInWater.GetValue(ls) is IEnumerable list)
                    foreach (object o in list)
                        if (o == who) return true;
            return false;
        }

        // The grid rectangle grown by a margin in world units on every side.
        private static bool NearGrid(LiquidVolume v, Vector3 p, float margin)
        {
            Vector2 g = TarPits.ToGrid(v, p);
            // The margin is converted to grid units: 1.5 m on a volume with m_scale 0.5 widens
            // each side by 3 cells.
            float m = margin / v.m_scale;
            return g.x >= -m && g.y >= -m && g.x <= v.m_width + m && g.y <= v.m_width + m;
        }

        private static IWaterInteractable Of(Collider col)
        {
            // A collider with no attached rigidbody, or whose rigidbody has no IWaterInteractable,
            // gives null, and the enter and exit checks then let the game proceed untouched.
            Rigidbody rb = col != null ? col.attachedRigidbody : null;
            return rb != null ? rb.GetComponent<IWaterInteractable>() : null;
        }

        private static bool Ours(LiquidSurface ls)
        {
            return ls != null && FLiquid != null && TarPits.IsLiquid(FLiquid.GetValue(ls) as LiquidVolume);
        }

        // Bodies are tracked per surface, per COLLIDER: a body with two
        // colliders enters once per collider.
        internal static bool AllowEnter(LiquidSurface ls, Collider col)
        {
            if (!Ours(ls)) return true;
            IWaterInteractable w = Of(col);
            if (w == null) return true;

            if (!Inside.TryGetValue(ls, out Dictionary<IWaterInteractable, HashSet<Collider>> byW))
                Inside[ls] = byW = new Dictionary<IWaterInteractable, HashSet<Collider>>();
            if (!byW.TryGetValue(w, out HashSet<Collider> cols))
                byW[w] = cols = new HashSet<Collider>();
            // HashSet.Add is false for a collider already recorded, so a repeated enter from the
            // same collider is refused and the body is not counted in twice.
            return cols.Add(col);
        }

        internal static bool AllowExit(LiquidSurface ls, Collider col)
        {
            if (!Ours(ls)) return true;
            IWaterInteractable w = Of(col);
            if (w == null) return true;

            if (!Inside.TryGetValue(ls, out Dictionary<IWaterInteractable, HashSet<Collider>> byW)
                || !byW.TryGetValue(w, out HashSet<Collider> cols) || !cols.Remove(col))
                return false; // we never counted this collider in: nothing to take back

            // Each collider's exit is let through on its own; the body's entry is dropped only
            // once none of its colliders remain, so a later re-entry starts fresh.
            if (cols.Count == 0) byW.Remove(w);
            return true;
        }

        // Counts the body down once per collider it entered with (at least
        // once), and resets its level when no volume counts it any more.
        private static int Release(LiquidSurface ls, IWaterInteractable w, LiquidType type)
        {
            // A body with no collider record is still decremented once.
            int n = 1;
            if (Inside.TryGetValue(ls, out Dictionary<IWaterInteractable, HashSet<Collider>> byW)
                && byW.TryGetValue(w, out HashSet<Collider> cols))
            {
                n = Mathf.Max(1, cols.Count);
                byW.Remove(w);
            }

            int v = 0;
            // Example: a body recorded with two colliders and a counter of 3 ends at 1 and keeps
            // its level, since another volume still counts it; with a counter of 1 it reaches -1,
            // is raised back to 0 and has its level reset to -10000.
            for (int i = 0; i < n; i++) v = w.Decrement(type);
            // Never leave the counter below zero.
            while (v < 0) v = w.Increment(type);
            if (v == 0) w.SetLiquidLevel(-10000f, type, ls);
            return v;
        }

        internal static void Forget(LiquidSurface ls)
        {
            if (ls != null) Inside.Remove(ls);
        }

        // Counts in characters that stand below a pump pool's surface without
        // its trigger having seen them. Read off position only.
        internal static void AdoptSubmerged(LiquidSurface ls)
        {
            if (!Ours(ls) || FInWater == null) return;
            LiquidVolume v = FLiquid.GetValue(ls) as LiquidVolume;
            // Only volumes whose ZDO carries the pump pool flag, under the current or the old key,
            // are adopted into.
            if (!TarPits.IsPumpPool(v)) return;
            if (!(FInWater.GetValue(ls) is List<IWaterInteractable> ins)) return;

            foreach (Character p in Character.GetAllCharacters())
            {
                if (p == null) continue;
                Vector3 tp = p.transform.position;
                if (!NearGrid(v, tp, 0f) || ins.Contains(p)) continue;
                if (v.GetSurface(tp) <= tp.y) continue;

                // The character's own collider, m_collider, falling back to
                // any collider on it.
                Collider c = FCharCollider != null ? FCharCollider.GetValue(p) as Collider : null;
                if (c == null) c = p.GetComponent<Collider>();
                // Recording the collider through AllowEnter lets a later trigger exit match it; a
                // collider already recorded is skipped so the counter is not raised twice.
                if (c == null || !AllowEnter(ls, c)) continue;

                // The counter and the list change together, so that Release plus the list removal
                // in PurgeStale or ReleaseSurface later undo both.
                p.Increment(v.m_liquidType);
                ins.Add(p);
                if (ModSettings.DebugLog.Value)
                    ModLog.Info("Pit " + v.name + ": " + p.name + " is under the surface (below the trigger sheet) - entered");
            }
        }

        // Drops tracked objects that are more than a margin off the surface's
        // grid.
        internal static void PurgeStale(LiquidSurface ls)
        {
            if (ls == null || FInWater == null || FLiquid == null) return;
            List<IWaterInteractable> ins = FInWater.GetValue(ls) as List<IWaterInteractable>;
            if (ins == null || ins.Count == 0) return;
            LiquidVolume v = FLiquid.GetValue(ls) as LiquidVolume;
            if (!TarPits.IsLiquid(v)) return;

            int released = 0;
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = ins.Count - 1; i >= 0; i--)
            {
                IWaterInteractable w = ins[i];
                // Non-component entries and destroyed components are skipped and stay in the list;
                // only live bodies more than StaleMargin beyond an edge are dropped.
                if (!(w is Component c) || c == null || NearGrid(v, c.transform.position, StaleMargin)) continue;
                Release(ls, w, v.m_liquidType);
                ins.RemoveAt(i);
                released++;
            }
            if (released > 0 && ModSettings.DebugLog.Value)
                ModLog.Info("Pit " + v.name + ": dropped " + released + " stale tracked object(s) outside its grid");
        }

        // Releases every object tracked by the volume's surfaces. Returns one
        // line per released object for the teardown log.
        internal static List<string> ReleaseAll(LiquidVolume v)
        {
            List<string> lines = new List<string>();
            if (v == null) return lines;

            foreach (LiquidSurface ls in v.GetComponentsInChildren<LiquidSurface>(true))
                ReleaseSurface(ls, lines);
            return lines;
        }

        internal static void ReleaseSurface(LiquidSurface ls, List<string> lines)
        {
            if (ls == null || FInWater == null || !Ours(ls)) return;

            LiquidVolume v = FLiquid.GetValue(ls) as LiquidVolume;
            List<IWaterInteractable> ins = FInWater.GetValue(ls) as List<IWaterInteractable>;
            if (ins != null)
            {
                for (int i = ins.Count - 1; i >= 0; i--)
                {
                    IWaterInteractable w = ins[i];
                    if (!(w is Component c) || c == null) continue;

                    int counter = Release(ls, w, v.m_liquidType);
                    lines?.Add(c.name + " released (" + v.m_liquidType + " counter now " + counter
                        + (counter == 0 ? ", level reset" : ", NOT reset: another volume still counts") + ")");
                }
                // Clearing after the loop also removes the entries the loop skipped, and Forget
                // then drops the collider records so the surface starts with none.
                ins.Clear();
            }

            Forget(ls);
        }

        private static string Counters(Character p)
        {
            // The water and tar counters at their enum indices (Water = 0, Tar = 1).
            int[] counts = FLiquids != null ? FLiquids.GetValue(p) as int[] : null;
            // Without the reflected array the counter part is left out entirely; an index past its
            // end shows as a question mark.
            if (counts == null) return "";
            const int tar = (int)LiquidType.Tar;
            const int water = (int)LiquidType.Water;
            return " counters water " + (water < counts.Length ? counts[water].ToString() : "?")
                + " tar " + (tar < counts.Length ? counts[tar].ToString() : "?")
                + " (must be 0 on dry ground)";
        }

        internal static string PlayerLiquidLine()
        {
            Player p = Player.m_localPlayer;
            // Lv reads a float field off the player, giving n/a when the field is missing or holds
            // no float.
            string Lv(FieldInfo f) => f != null && f.GetValue(p) is float x ? x.ToString("0.00") : "n/a";

            return p == null ? "no local player"
                : "player waterLevel " + Lv(FWaterLevel) + " tarLevel " + Lv(FTarLevel)
                + " feet y " + p.transform.position.y.ToString("0.00")
                + (p.IsSwimming() ? " SWIMMING" : "") + Counters(p);
        }
    }
}

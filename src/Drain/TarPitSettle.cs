/*
 * Makes physics bodies react after a pool's surface has dropped. WakeItems wakes the non-kinematic
 * item rigidbodies that an overlap sphere finds around a point. SettleFloaters goes through every
 * Floating instance inside one pool's grid. For each body clearly above the new surface, it writes
 * the surface into Floating's private tar or water level through reflection and wakes the body.
 * Both methods swallow any exception and log a warning only when rule logging is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DrainTarPit.Drain
{
    /// <summary>
    /// After a pit's surface has dropped, the bodies resting on it have to be made to notice.
    ///
    ///   <list type="bullet">
    ///     <item><description><see cref="WakeItems"/>: wakes every non-kinematic dropped item around a
    ///     point.</description></item>
    ///     <item><description><see cref="SettleFloaters"/>: a Floating body well above the pit's surface
    ///     that still holds a higher liquid level, or sleeps with nothing right below it, gets the
    ///     new level and is woken.</description></item>
    ///   </list>
    /// </summary>
    internal static class TarPitSettle
    {
        private static readonly FieldInfo FFloatTar   = AccessTools.Field(typeof(Floating), "m_tarLevel");
        private static readonly FieldInfo FFloatWater = AccessTools.Field(typeof(Floating), "m_waterLevel");

        internal static readonly Dictionary<LiquidVolume, float> SettleTimers = new Dictionary<LiquidVolume, float>();

        internal static void WakeItems(Vector3 center, float radius)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"TarPitSettle.WakeItems: centre={center}, radius={radius}"); }
            try
            {
                // The sphere reaches 1.5 beyond the radius, tests every layer and ignores
                // triggers. Each collider is traced up to an ItemDrop parent, and only that
                // object's own non-kinematic Rigidbody is woken.
                foreach (var col in Physics.OverlapSphere(center, radius + 1.5f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (col == null) continue;
                    var item = col.GetComponentInParent<ItemDrop>();
                    var rb = item != null ? item.GetComponent<Rigidbody>() : null;
                    if (rb != null && !rb.isKinematic) rb.WakeUp();
                }
            }
            catch (Exception ex) { if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Warn("WakeItems: " + ex.Message); } }
        }

        internal static void SettleFloaters(LiquidVolume v)
        {
            if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"TarPitSettle.SettleFloaters: volume={v}"); }
            try
            {
                foreach (var mono in Floating.Instances)
                {
                    var f = mono as Floating;
                    if (f == null) continue;
                    Vector3 pos = f.transform.position;
                    if (!TarPits.InGrid(v, TarPits.ToGrid(v, pos))) continue; // not in this pit
                    var rb = f.GetComponent<Rigidbody>();
                    if (rb == null || rb.isKinematic) continue;
                    float s = v.GetSurface(pos);
                    // Bodies no more than 0.3 above the surface are skipped. Example: with the
                    // surface at 10, a body at 10.5 goes on to the checks below.
                    if (pos.y <= s + 0.3f) continue; // at or near the surface: left to the game
                    // Either Floating still holds a level above the new surface, or the body sleeps
                    // with nothing right below it.
                    var levelField = v.m_liquidType == LiquidType.Water ? FFloatWater : FFloatTar;
                    // A stored level more than 0.02 above the surface counts as stale. Example:
                    // surface 10 with a stored tar level of 11 is reset to 10 and woken. A
                    // sleeping body with no stale level is woken only if a 0.35 downward ray hits
                    // nothing.
                    bool holdsOldLevel = levelField != null && (float)levelField.GetValue(f) > s + 0.02f;
                    if (!holdsOldLevel && !(rb.IsSleeping() && !Physics.Raycast(pos, Vector3.down, 0.35f, ~0, QueryTriggerInteraction.Ignore))) continue;
                    if (holdsOldLevel) levelField.SetValue(f, s);
                    rb.WakeUp();
                }
            }
            catch (Exception ex) { if (Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Warn("SettleFloaters: " + ex.Message); } }
        }
    }
}

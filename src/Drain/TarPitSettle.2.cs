using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Drain
{
    internal static class TarPitSettle
    {
        // Wakes every non-kinematic item within the radius (plus 1.5 m) so it
        // follows the changing surface instead of staying where it slept.
        internal static void WakeItems(Vector3 center, float radius)
        {
            try
            {
                foreach (Collider c in Physics.OverlapSphere(center, radius + 1.5f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (c == null) continue;
                    ItemDrop it = c.GetComponentInParent<ItemDrop>();
                    Rigidbody body = it != null ? it.GetComponent<Rigidbody>() : null;
                    if (body != null && !body.isKinematic)
                        body.WakeUp();
                }
            }
            catch (Exception e) { ModLog.VerboseWarn("WakeItems: " + e.Message); }
        }

        private static readonly FieldInfo FFloatTar = AccessTools.Field(typeof(Floating), "m_tarLevel");
        private static readonly FieldInfo FFloatWater = AccessTools.Field(typeof(Floating), "m_waterLevel");

        internal static readonly Dictionary<LiquidVolume, float> SettleTimers = new Dictionary<LiquidVolume, float>();

        // Wakes floating objects over the pit that sit above its surface: one
        // whose remembered liquid level is above the surface gets that level
        // lowered, and a sleeping one with nothing right below it is woken too.
        internal static void SettleFloaters(LiquidVolume v)
        {
            try
            {
                foreach (IMonoUpdater m in Floating.Instances)
                {
                    Floating fl = m as Floating;
                    if (fl == null) continue;
                    Vector3 tp = fl.transform.position;
                    if (!TarPits.InGrid(v, TarPits.ToGrid(v, tp))) continue;

                    Rigidbody rb = fl.GetComponent<Rigidbody>();
                    if (rb == null || rb.isKinematic) continue;
                    float top = v.GetSurface(tp);
                    if (tp.y <= top + 0.3f) continue;

                    FieldInfo levelField = v.m_liquidType == LiquidType.Water ? FFloatWater : FFloatTar;
                    bool rose = levelField != null && (float)levelField.GetValue(fl) > top + 0.02f;
                    if (!rose && (!rb.IsSleeping() || Physics.Raycast(tp, Vector3.down, 0.35f, ~0, QueryTriggerInteraction.Ignore))) continue;

                    if (rose)
                        levelField.SetValue(fl, top);
                    rb.WakeUp();
                }
            }
            catch (Exception e) { ModLog.VerboseWarn("SettleFloaters: " + e.Message); }
        }
    }
}

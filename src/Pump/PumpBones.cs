/*
 * Keeps pose tweaks written on top of the animation from piling up by remembering, per bone
 * Transform, the rotation the animation gave it and the rotation last written. Each frame a caller
 * either brackets its own writes with Begin and End or uses ApplyDelta, which does both steps
 * itself. On release, bones that still hold the last write get their remembered pose back, and
 * every entry for the player is dropped.
 */
using System.Collections.Generic;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    // Remembers each bone's own local rotation so that poses written on top of the
    // animation do not pile up from frame to frame, and puts it back on release.
    internal static class PumpBones
    {
        private sealed class Saved
        {
            // Base: the bone's local rotation before our write; Applied: the local
            // rotation we last wrote.
            public Quaternion Base;
            public Quaternion Applied;
        }

        /// <summary>
        /// Tolerance in degrees: a bone within 0.01° of the last write is taken as not rewritten by
        /// the animation since then.
        /// </summary>
        private const float Res = 0.01f;

        private static readonly Dictionary<Transform, Saved> Memo = new Dictionary<Transform, Saved>();

        // If the bone still holds our last write, put its base pose back; otherwise the
        // animation wrote a new pose, which becomes the base.
        public static void Begin(Transform t)
        {
            if (RuleLog.IsOn()) ModLog.Every("Saved.Begin", 2d, $"Saved.Begin(t={t})");
            Saved s;
            if (Memo.TryGetValue(t, out s))
            {
                // Base 10° and a last write of 25°: if the bone still reads 25°, the animation did
                // not run over it, so 10° is restored before the new write instead of adding on
                // top of 25°.
                if (Quaternion.Angle(t.localRotation, s.Applied) < Res)
                    t.localRotation = s.Base;
                else
                    s.Base = t.localRotation;
            }
            else
            {
                // On first sight both values are the current pose; End then records the actual
                // write.
                Memo[t] = new Saved { Base = t.localRotation, Applied = t.localRotation };
            }
        }

        // Records the bone's current local rotation as our write.
        public static void End(Transform t)
        {
            Saved s;
            if (Memo.TryGetValue(t, out s))
                s.Applied = t.localRotation;
        }

        // Applies a WORLD rotation DELTA on top of the bone's base pose and records the
        // result as our write.
        public static void ApplyDelta(Transform t, Quaternion worldDelta)
        {
            if (RuleLog.IsOn()) ModLog.Every("Saved.ApplyDelta", 2d, $"Saved.ApplyDelta(t={t}, worldDelta={worldDelta})");
            Saved s;
            if (Memo.TryGetValue(t, out s))
            {
                if (Quaternion.Angle(t.localRotation, s.Applied) < Res) t.localRotation = s.Base;
                else s.Base = t.localRotation;
            }
            else
            {
                s = new Saved { Base = t.localRotation };
                Memo[t] = s;
            }

            // Premultiplying the world rotation applies the delta in world space; the local
            // rotation that results is what the next call compares against.
            t.rotation = worldDelta * t.rotation;
            s.Applied = t.localRotation;
        }

        // Player release: every remembered bone of the player gets its base pose back
        // if it still holds our write, and is forgotten; destroyed bones are forgotten.
        public static void Release(Player p)
        {
            if (RuleLog.IsOn()) ModLog.Every("Saved.Release", 2d, $"Saved.Release(p={p})");
            if (Memo.Count == 0)
            {
                if (RuleLog.IsOn()) ModLog.Every("Saved.Release:49", 2d, $"Saved.Release: returns (line 49) - inputs (p={p})");
                return;
            }
            var drop = new List<Transform>();
            foreach (var kv in Memo)
            {
                var t = kv.Key;
                // A destroyed Transform compares equal to null under Unity's equality, so it is
                // only dropped.
                if (t == null)
                {
                    drop.Add(t);
                    continue;
                }

                // Bones of another player are left for that player's release.
                if (p != null && !t.IsChildOf(p.transform))
                    continue;

                if (Quaternion.Angle(t.localRotation, kv.Value.Applied) < Res)
                    t.localRotation = kv.Value.Base;
                drop.Add(t);
            }

            // Removal waits until after the loop because the dictionary cannot change while it is
            // enumerated.
            foreach (var t in drop) Memo.Remove(t);
        }
    }
}

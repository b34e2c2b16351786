using System.Collections.Generic;
using UnityEngine;

namespace DrainTarPit.Pump
{
    // Remembers the rotation each bone had before this code changed it, so the
    // change is not stacked again onto a pose the animator left untouched.
    internal static class PumpBones
    {
        private sealed class Saved
        {
            public Quaternion Base;
            public Quaternion Applied;
        }

        private static readonly Dictionary<Transform, Saved> Memo = new Dictionary<Transform, Saved>();

        // Before the localRotation write on this transform. Returns to the saved
        // pose if the animator did not overwrite it, otherwise keeps that pose as
        // the new base.
        public static void Begin(Transform t)
        {
            if (Memo.TryGetValue(t, out Saved s))
            {
                if (Quaternion.Angle(t.localRotation, s.Applied) < 0.01f) t.localRotation = s.Base;
                else s.Base = t.localRotation;
            }
            else Memo[t] = new Saved { Base = t.localRotation, Applied = t.localRotation };
        }

        public static void End(Transform t)
        {
            if (Memo.TryGetValue(t, out Saved s)) s.Applied = t.localRotation;
        }

        // Applies a world-space rotation on top of the bone's base pose and
        // remembers the result.
        public static void ApplyDelta(Transform t, Quaternion worldDelta)
        {
            if (Memo.TryGetValue(t, out Saved s))
            {
                if (Quaternion.Angle(t.localRotation, s.Applied) < 0.01f) t.localRotation = s.Base;
                else s.Base = t.localRotation;
            }
            else { s = new Saved { Base = t.localRotation }; Memo[t] = s; }
            t.rotation = worldDelta * t.rotation;
            s.Applied = t.localRotation;
        }

        public static void Release(Player p)
        {
            if (Memo.Count == 0) return;
            var gone = new List<Transform>();
            foreach (KeyValuePair<Transform, Saved> kv in Memo)
            {
                Transform t = kv.Key;
                if (t == null) { gone.Add(t); continue; }
                if (p != null && !t.IsChildOf(p.transform)) continue;
                if (Quaternion.Angle(t.localRotation, kv.Value.Applied) < 0.01f) t.localRotation = kv.Value.Base;
                gone.Add(t);
            }
            foreach (Transform t in gone) Memo.Remove(t);
        }
    }
}

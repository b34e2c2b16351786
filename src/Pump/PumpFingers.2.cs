using System.Collections.Generic;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// Finger and thumb curl for the attached player's hands, on top of the
    /// pump's two-hand grip. Applies rotation deltas to the humanoid finger
    /// bones around the fist axis (the cross of hand forward and palm normal).
    /// </summary>
    internal static class PumpFingers
    {
        /// <summary>Indexed [finger][joint]; fingers index, middle, ring, little;
        /// joints proximal, intermediate, distal.</summary>
        private static readonly HumanBodyBones[][] RightFingers =
        {
            new[] { HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal },
            new[] { HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal },
            new[] { HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal },
            new[] { HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal },
        };

        private static readonly HumanBodyBones[][] LeftFingers =
        {
            new[] { HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal },
            new[] { HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal },
            new[] { HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal },
            new[] { HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal },
        };

        private static readonly HumanBodyBones[] RightThumb =
            { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal };

        private static readonly HumanBodyBones[] LeftThumb =
            { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal };

        private static readonly float[] ThumbAngles = { 25f, 35f, 30f };

        /// <summary>Spread direction per thumb: +1 / -1 around the palm normal.
        /// Derived once per bone and dropped by <see cref="Release"/>.</summary>
        private static readonly Dictionary<Transform, float> ThumbSign = new Dictionary<Transform, float>();

        private static readonly float[] CurlAngles = { 70f, 80f, 40f };

        /// <summary>Per-finger scale on the curl angles, index to little.</summary>
        private static readonly float[] FingerScale = { 0.9f, 1f, 1f, 1.1f };

        /// <summary>
        /// Curl the four fingers around the fist axis, the cross of the hand
        /// forward and the palm normal.
        /// </summary>
        /// <param name="f">Hand forward (unit).</param>
        /// <param name="n">Palm normal.</param>
        public static void Curl(Animator a, bool isRight, Vector3 f, Vector3 n, float curl)
        {
            Vector3 axis = Vector3.Cross(f, n).normalized;
            var chains = isRight ? RightFingers : LeftFingers;
            for (int c = 0; c < chains.Length; c++)
            {
                for (int k = 0; k < chains[c].Length; k++)
                {
                    Transform bone = a.GetBoneTransform(chains[c][k]);
                    if (bone != null)
                        PumpBones.ApplyDelta(bone, Quaternion.AngleAxis(CurlAngles[k] * FingerScale[c] * curl, axis));
                }
            }
        }

        /// <summary>
        /// Curl the three thumb bones around the same fist axis.
        ///
        /// Optionally spreads the thumb base around the palm normal first, in
        /// whichever direction turns the tip further along the knuckle line
        /// (little knuckle to index knuckle).
        /// </summary>
        /// <param name="spread">Spread in degrees (0 = none).</param>
        public static void Thumb(Animator a, bool isRight, Vector3 f, Vector3 n, float curl, float spread)
        {
            var bones = isRight ? RightThumb : LeftThumb;
            Transform proximal = a.GetBoneTransform(bones[0]);
            if (proximal == null) return; // no thumb rig

            Transform indexKnuckle = a.GetBoneTransform(isRight ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
            Transform littleKnuckle = a.GetBoneTransform(isRight ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);

            Vector3 axis = Vector3.Cross(f, n).normalized;

            for (int k = 0; k < bones.Length; k++)
            {
                Transform bone = a.GetBoneTransform(bones[k]);
                if (bone == null) continue;

                Quaternion d = Quaternion.AngleAxis(ThumbAngles[k] * curl, axis);
                if (k == 0 && spread > 0.001f && indexKnuckle != null && littleKnuckle != null)
                {
                    float sign;
                    if (!ThumbSign.TryGetValue(proximal, out sign))
                    {
                        Transform thumbTip = a.GetBoneTransform(bones[2]) ?? a.GetBoneTransform(bones[1]);
                        Vector3 knuckleDir = (indexKnuckle.position - littleKnuckle.position).normalized;
                        Vector3 tipDir = (thumbTip != null ? thumbTip.position : proximal.position + f * 0.05f) - proximal.position;
                        // rotate around the palm normal and keep whichever way turns the tip
                        // further toward the index side
                        sign = Vector3.Dot(Quaternion.AngleAxis(10f, n) * tipDir, knuckleDir) >= Vector3.Dot(tipDir, knuckleDir) ? 1f : -1f;
                        ThumbSign[proximal] = sign;
                    }
                    d = Quaternion.AngleAxis(sign * spread, n) * d;
                }

                PumpBones.ApplyDelta(bone, d);
            }
        }

        /// <summary>Drop the cached spread directions for <paramref name="p"/>'s rig and
        /// any destroyed bones (null drops only the destroyed ones).</summary>
        public static void Release(Player p)
        {
            if (ThumbSign.Count == 0) return;
            var stale = new List<Transform>();
            foreach (var kv in ThumbSign)
                if (kv.Key == null || (p != null && kv.Key.IsChildOf(p.transform)))
                    stale.Add(kv.Key);
            foreach (var t in stale) ThumbSign.Remove(t);
        }
    }
}

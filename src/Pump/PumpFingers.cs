/*
 * Adds bend to the finger and thumb bones of one hand, all about one flex axis built from the hand
 * direction f and palm normal n that PumpHandIK passes in. Curl walks the four three-bone finger
 * chains. Thumb flexes the thumb chain and also spreads its proximal joint about n, using a spread
 * sign it measures once per thumb and keeps in a static cache. Each bend is handed to
 * PumpBones.ApplyDelta as a delta rotation. Release drops a player's cached signs so they are
 * measured again on the next grip.
 */
using DrainTarPit.Core;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>Per-finger curl for the 3-bone finger chains (proximal, intermediate,
    /// distal) and the 3-bone thumb. Angles are the *additional* flex applied on top of
    /// the animated pose, scaled by the curl amount. Kept separate from
    /// <see cref="PumpHandIK"/> so the chain+fingers stay readable.</summary>
    internal static class PumpFingers
    {
        // index, middle, ring, little — each is [proximal, intermediate, distal]. All finger
        // bones curl about the same axis; only the per-segment and per-finger magnitude varies.
        private static readonly HumanBodyBones[][] RightFingers = new[]
        {
            new[] { HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal },
            new[] { HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal },
            new[] { HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal },
            new[] { HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal },
        };

        /// <summary>
        /// Same layout as RightFingers, so Curl indexes both with the same finger and segment
        /// numbers.
        /// </summary>
        private static readonly HumanBodyBones[][] LeftFingers = new[]
        {
            new[] { HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal },
            new[] { HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal },
            new[] { HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal },
            new[] { HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal },
        };

        // Thumb chain: proximal, intermediate, distal.
        private static readonly HumanBodyBones[] RightThumb = { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal };
        /// <summary>
        /// Thumb indexes these by position. Element 0 must be the proximal bone, since it is the
        /// cache key and the only joint that spreads, and element 2 is tried first as the tip.
        /// </summary>
        private static readonly HumanBodyBones[] LeftThumb  = { HumanBodyBones.LeftThumbProximal,  HumanBodyBones.LeftThumbIntermediate,  HumanBodyBones.LeftThumbDistal  };

        // Half-grip thumb flex — comparable to the finger curl, with slightly milder
        // tip flex so the pad lands on the bar instead of past it.
        private static readonly float[] ThumbAngles  = { 25f, 35f, 30f };
        // Cached spread sign per thumb, keyed by its proximal bone: +1 if spreading about n
        // moves the thumb toward the index side of the hand, -1 if it moves it away.
        private static readonly System.Collections.Generic.Dictionary<Transform, float> ThumbSign
            = new System.Collections.Generic.Dictionary<Transform, float>();

        // Per-segment curl magnitudes — slightly looser on the proximal joint so the grip
        // has some natural slack.
        private static readonly float[] CurlAngles    = { 70f, 80f, 40f };
        // Per-finger scale on the segment values: index a little less, middle and ring as is,
        // little a little more — gives a varied cup.
        private static readonly float[] FingerScale   = { 0.90f, 1.00f, 1.00f, 1.10f };

        /// <summary>Curl every finger of the given hand about the axis <c>b = f × n</c>,
        /// scaled per segment, per finger and by <paramref name="curl"/>.</summary>
        public static void Curl(Animator a, bool isRight, Vector3 f, Vector3 n, float curl)
        {
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("PumpFingers.Curl", 2.0, $"PumpFingers.Curl(a={a}, isRight={isRight}, f={f}, n={n}, curl={curl})"); }
            // b lies perpendicular to both the finger direction and the palm normal, so every
            // segment of every finger bends in one shared plane.
            var b = Vector3.Cross(f, n).normalized;   // finger flex axis
            var fingers = isRight ? RightFingers : LeftFingers;
            // The angle per bone is CurlAngles[segment] × FingerScale[finger] × curl. At curl 0.5
            // the little finger's intermediate bone turns 80 × 1.10 × 0.5 = 44°, and the index
            // proximal bone turns 70 × 0.90 × 0.5 = 31.5°.
            for (int finger = 0; finger < fingers.Length; finger++)
            {
                for (int segment = 0; segment < fingers[finger].Length; segment++)
                {
                    var t = a.GetBoneTransform(fingers[finger][segment]);
                    // A rig without this bone just leaves it out, and the other bones still curl.
                    if (t == null) continue;
                    PumpBones.ApplyDelta(t, Quaternion.AngleAxis(CurlAngles[segment] * FingerScale[finger] * curl, b));
                }
            }
        }

        /// <summary>Flex the thumb about the same axis as the fingers and, on its proximal joint,
        /// spread it about the hand normal n. The spread sign is detected from the thumb's own
        /// chain against the index–little line of the hand and cached per thumb.</summary>
        public static void Thumb(Animator a, bool isRight, Vector3 f, Vector3 n, float curl, float spread)
        {
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("PumpFingers.Thumb", 2.0, $"PumpFingers.Thumb(a={a}, isRight={isRight}, f={f}, n={n}, curl={curl}, spread={spread})"); }
            var thumb = isRight ? RightThumb : LeftThumb;
            var prox = a.GetBoneTransform(thumb[0]);
            // Without the proximal bone there is no cache key and no joint to spread, so the whole
            // thumb is left as it is.
            if (prox == null) { if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("PumpFingers.Thumb:54", 2.0, $"PumpFingers.Thumb: returns (line 54) - inputs (a={a}, isRight={isRight}, f={f}, n={n}, curl={curl}, spread={spread})"); } return; }
            var indexP = a.GetBoneTransform(isRight ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
            var littleP = a.GetBoneTransform(isRight ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);
            // This is the same axis as in Curl, so the thumb folds in the fingers' plane. At curl
            // 0.8 the distal bone turns 30 × 0.8 = 24°.
            var axis = Vector3.Cross(f, n).normalized;   // flex axis, shared with the fingers

            for (int i = 0; i < thumb.Length; i++)
            {
                var t = a.GetBoneTransform(thumb[i]);
                if (t == null) continue;
                // At this point the rotation is flex only. The spread below needs both knuckles to
                // find its sign, so a missing index or little proximal bone, or a spread of 0.001
                // or less, leaves the thumb flexing only.
                var rot = Quaternion.AngleAxis(ThumbAngles[i] * curl, axis);
                // the proximal joint also spreads the thumb about n
                if (i == 0 && spread > 0.001f && indexP != null && littleP != null)
                {
                    float signSpread;
                    // The sign test runs once per thumb. It turns the thumb direction 10° about n
                    // and checks whether it now lies further along the little-to-index line than
                    // before: if so, a positive spread moves the thumb toward the index and the
                    // sign is +1, otherwise -1. With neither tip bone readable, the thumb
                    // direction is taken as 5 cm along f.
                    if (!ThumbSign.TryGetValue(prox, out signSpread))
                    {
                        var tip = a.GetBoneTransform(thumb[2]) ?? a.GetBoneTransform(thumb[1]);
                        var radial = (indexP.position - littleP.position).normalized;
                        var thumbDir = (tip != null ? tip.position : prox.position + f * 0.05f) - prox.position;
                        var xTest = Quaternion.AngleAxis(10f, n) * thumbDir;   // tiny spread to test the direction
                        signSpread = Vector3.Dot(xTest, radial) >= Vector3.Dot(thumbDir, radial) ? 1f : -1f;
                        ThumbSign[prox] = signSpread;
                    }
                    // The spread multiplies on the left, so the joint first flexes and then swings
                    // about n by signSpread × spread degrees.
                    rot = Quaternion.AngleAxis(signSpread * spread, n) * rot;
                }
                PumpBones.ApplyDelta(t, rot);
            }
        }

        public static void Release(Player p)
        {
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("PumpFingers.Release", 2.0, $"PumpFingers.Release(p={p})"); }
            if (ThumbSign.Count == 0) { if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("PumpFingers.Release:85", 2.0, $"PumpFingers.Release: returns (line 85) - inputs (p={p})"); } return; }
            // Drop only the cached spread signs of THIS player's bones (and destroyed ones) —
            // keyed by the proximal thumb transform, which sits in the player's avatar hierarchy.
            // They re-detect on the next grip.
            var doomed = new System.Collections.Generic.List<Transform>();
            // Keys are gathered first and removed afterwards, because a Dictionary cannot be
            // changed while it is enumerated. A null p drops only destroyed entries, which compare
            // equal to null under Unity's overloaded ==.
            foreach (var kv in ThumbSign)
                if (kv.Key == null || (p != null && kv.Key.IsChildOf(p.transform))) doomed.Add(kv.Key);
            foreach (var t in doomed) ThumbSign.Remove(t);
        }
    }
}

/*
 * Poses both arms of a humanoid player each frame so the hands grip the pump handle's bar. Apply
 * works out two palm targets from the handle's axes and the grip settings, optionally runs
 * PumpReachBend, then calls Hand for each side. Hand derives a wrist target, solves the arm with
 * Arm, splits the wrist twist between forearm and hand, and curls the fingers and thumb. Each step
 * re-reads the hand frame because the step before moved the bones. Pinned and Poles keep state
 * between frames, and Release clears them together with the other grip caches.
 */
using System.Collections.Generic;
using HarmonyLib;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>IK that plants a player's hands on the pump's lever bar. The grip is built from the
    /// handle's own world-space axes: the palms sit on the bar, spread along the handle's right axis;
    /// the arms reach them by a two-bone solve (optionally preceded by <see cref="PumpReachBend"/>);
    /// the forearm and hand twist the palm onto the bar; and the fingers and thumb curl round it.</summary>
    internal static class PumpHandIK
    {
        // distance from the wrist to the middle of the palm, along its centre line
        private const float WristToPalm = 0.06f;
        // half the bar's own thickness
        private const float BarHalfHeight = 0.036f;
        // where the bar sits along the hand: 0 = on the wrist, 1 = at the middle knuckle
        private const float PalmCentre = 0.6f;
        // the forearm carries half the hand's twist — spread over two bones for a natural line
        private const float WristTwistShare = 0.5f;
        // fraction of the arm's full length the IK reaches at most, so the arm never locks straight
        internal const float ReachComfort = 0.97f;
        /// <summary>
        /// This is the rate of the exponential pole smoothing in Arm. At 60 fps each frame moves
        /// the pole k = 1 − e^(−14/60) ≈ 0.21 of the way to its new target.
        /// </summary>
        private const float PoleSmooth = 14f;   // limb-plane smoothing (1/s)

        // players whose hands were pinned, with the frame that last happened
        internal static readonly Dictionary<Player, int> Pinned = new Dictionary<Player, int>();
        /// <summary>
        /// It is set on the first non-humanoid animator and never reset, so the warning appears
        /// once for all players.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// A player counts as pinned for three frames after the last Apply. A player pinned on
        /// frame 100 is reported pinned through frame 103 and not from frame 104.
        /// </summary>
        internal static bool IsPinned(Player p)
        { return p != null && Pinned.TryGetValue(p, out var f) && (Time.frameCount - f) <= 3; }

        // Place both hands on the handle's bar and return the larger reach shortfall of the two arms.
        public static float Apply(Player p, Transform handle, float weight)
        {
            var anim = PlayerPumpAnimations.AnimatorOf(p);
            if (anim == null || !anim.isHuman)
            {
                if (!_warned)
                {
                    _warned = true;
                    ModLog.Warn("Pump hand IK: player animator is not humanoid - hands will not be pinned to the lever (player " + p.GetPlayerName() + ").");
                }
                // not humanoid: the hands are not pinned this frame
                return 0f;
            }
            // The frame is recorded before the per-arm solve, so the player counts as pinned even
            // if Hand later bails out on missing arm bones.
            Pinned[p] = Time.frameCount;
            // the grip hub: on the bar, lifted along handle.up and pushed along handle.forward
            var bar = handle.up;
            var up = bar * (BarHalfHeight + ModSettings.GripPalmOffset.Value + ModSettings.GripUp.Value);
            var fwd = handle.forward * ModSettings.GripForward.Value;
            // hub is the middle of the grip, and the palms sit either side of it along
            // handle.right, ending up 2 × GripSpread apart.
            var hub = handle.position + up + fwd;

            var spread = ModSettings.GripSpread.Value;
            // which hand goes on the +right side of the handle: the one on the player's own right
            var rightIsPositive = Vector3.Dot(handle.right, p.transform.right) >= 0f;
            var rightPalm = hub + handle.right * (rightIsPositive ? spread : -spread);
            var leftPalm = hub + handle.right * (rightIsPositive ? -spread : spread);

            // run the whole-arm bend first, so the arm IK starts from the bent pose
            if (ModSettings.BendToReach.Value && weight > 0.001f)
                PumpReachBend.Apply(p, anim, rightPalm, leftPalm, weight);
            // Each arm reports how far its wrist target lies beyond comfortable reach. The caller
            // gets the worse of the two, or 0 when both arms reach.
            var rightShort = Hand(anim, true, rightPalm, handle, weight);
            var leftShort = Hand(anim, false, leftPalm, handle, weight);
            float maxShort = Mathf.Max(rightShort, leftShort);
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Apply:65", 2.0, $"PumpHandIK.Apply: returns {maxShort} (line 65)"); }
            return maxShort;
        }

        private static float Hand(Animator a, bool isRight,
            Vector3 palmTarget, Transform handle, float w)
        {
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Hand", 2.0, $"PumpHandIK.Hand(a={a}, isRight={isRight}, palmTarget={palmTarget}, handle={handle}, w={w})"); }
            // This relies on each Right bone directly following its Left counterpart in
            // HumanBodyBones, so adding 1 picks the right-hand bone.
            var po = HumanBodyBones.LeftUpperArm + (isRight ? 1 : 0);   // the upper arm
            var pf = HumanBodyBones.LeftLowerArm + (isRight ? 1 : 0);   // the forearm
            var ph = HumanBodyBones.LeftHand + (isRight ? 1 : 0);       // the hand
            var A = a.GetBoneTransform(po);
            var B = a.GetBoneTransform(pf);
            var C = a.GetBoneTransform(ph);
            // Any missing arm bone leaves the arm in its animated pose and reports no shortfall.
            if (A == null || B == null || C == null) { if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Hand:85", 2.0, $"PumpHandIK.Hand: returns 0f (line 85) - inputs (a={a}, isRight={isRight}, palmTarget={palmTarget}, handle={handle}, w={w})"); } return 0f; }

            // --- the wrist target -------------------------------------------
            // the hand's target orientation: its frame's forward along handle.forward, its normal
            // along -handle.up. With hand rotation on, the wrist target is where the wrist must be
            // for the rotated palm to land on the bar; otherwise it sits a palm's length back
            // along the forearm.
            var target = Quaternion.LookRotation(handle.forward, -handle.up);
            Vector3 f = default, n = default, palm = default;
            // poseOK is false when hand rotation is off or the finger bones cannot be read. The
            // hand then keeps its animated orientation, and everything after the arm solve is
            // skipped.
            var poseOK = ModSettings.HandRotate.Value && HandFrame(a, C, isRight, out f, out n, out palm);
            var corr = poseOK ? target * Quaternion.Inverse(Quaternion.LookRotation(f, n)) : Quaternion.identity;
            // corr carries the hand's current frame (f forward, n up) onto the target frame.
            // Applied to the wrist-to-palm offset, it gives where the palm will sit once the hand
            // is turned, and subtracting that from palmTarget leaves the wrist point. Since f maps
            // to handle.forward, the wrist ends up the palm offset's length behind the bar along
            // −handle.forward.
            var wrist = poseOK ? palmTarget - corr * (palm - C.position) : palmTarget - (C.position - B.position).normalized * WristToPalm;

            // two-bone IK on the arm (upper arm–forearm–hand), from the shoulder
            float shortfall = Arm(A, B, C, wrist, w, a.transform.right, isRight);
            if (!poseOK) { if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Hand:104", 2.0, $"PumpHandIK.Hand: returns {shortfall} (line 104)"); } return shortfall; }

            // --- the wrist twist --------------------------------------------
            // the forearm takes its share of the twist about its own axis, so the turn reads up
            // the arm instead of stopping dead at the wrist; the hand then takes the remainder.
            if (HandFrame(a, C, isRight, out f, out n, out palm))
            {
                var fullTwist = target * Quaternion.Inverse(Quaternion.LookRotation(f, n));
                var forearmAxis = C.position - B.position;
                if (forearmAxis.sqrMagnitude > 1e-6f)
                {
                    // Only the part of the needed rotation about the forearm axis is taken. The
                    // forearm then turns through WristTwistShare × w of it, so a 60° twist turns
                    // the forearm 30° at full weight.
                    var forearmTwist = TwistAround(fullTwist, forearmAxis.normalized);
                    B.rotation = Quaternion.Slerp(Quaternion.identity, forearmTwist, WristTwistShare * w) * B.rotation;
                }
            }
            if (HandFrame(a, C, isRight, out f, out n, out palm))
            {
                // The frame is read again after the forearm turned, so the hand supplies only what
                // is still missing, swing included, blended by w.
                var twist = target * Quaternion.Inverse(Quaternion.LookRotation(f, n));
                C.rotation = Quaternion.Slerp(Quaternion.identity, twist, w) * C.rotation;
            }

            // --- the fingers curl round the bar -----------------------------
            // each uses the hand frame as it stands after the twist
            var curl = ModSettings.FingerCurl.Value * w;
            // The curl and thumb amounts scale with w, so the fingers open in step as the grip
            // weight falls. A product of 0.001 or less skips the call.
            if (curl > 0.001f && HandFrame(a, C, isRight, out f, out n, out palm))
                PumpFingers.Curl(a, isRight, f, n, curl);
            var thumbCurl = ModSettings.ThumbCurl.Value * w;
            var thumbSpread = ModSettings.ThumbSpread.Value * w;
            if (thumbCurl > 0.001f || thumbSpread > 0.001f)
            {
                if (HandFrame(a, C, isRight, out f, out n, out palm))
                    PumpFingers.Thumb(a, isRight, f, n, thumbCurl, thumbSpread);
            }
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Hand:132", 2.0, $"PumpHandIK.Hand: returns {shortfall} (line 132)"); }
            return shortfall;
        }

        /// <summary>The hand's own frame: f points from the hand bone to the middle finger's
        /// proximal bone, n = f × (index proximal − little proximal), negated for the left hand
        /// so both hands share one convention. palm = the point <see cref="PalmCentre"/> of the way
        /// from the hand bone to the middle knuckle. false when the bones cannot be read.</summary>
        private static bool HandFrame(Animator a, Transform hand, bool isRight,
            out Vector3 f, out Vector3 n, out Vector3 palm)
        {
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.HandFrame", 2.0, $"PumpHandIK.HandFrame(a={a}, hand={hand}, isRight={isRight})"); }
            f = n = Vector3.zero;
            // On failure the outs stay zero and palm is the hand bone itself, so callers must
            // check the return value first.
            palm = hand.position;
            var idx = a.GetBoneTransform(isRight ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
            var midP = a.GetBoneTransform(isRight ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
            var litP = a.GetBoneTransform(isRight ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);
            if (idx == null || midP == null || litP == null) { if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.HandFrame:144", 2.0, $"PumpHandIK.HandFrame: returns false (line 144) - inputs (a={a}, hand={hand}, isRight={isRight})"); } return false; }

            var toward = midP.position - hand.position;
            if (toward.sqrMagnitude < 1e-6f) { if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.HandFrame:147", 2.0, $"PumpHandIK.HandFrame: returns false (line 147) - inputs (a={a}, hand={hand}, isRight={isRight})"); } return false; }
            f = toward.normalized;
            var span = idx.position - litP.position;
            // n is zero when the index and little knuckles coincide or lie along f, and the check
            // below rejects that case.
            n = Vector3.Cross(f, span);
            if (n.sqrMagnitude < 1e-8f) { if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.HandFrame:151", 2.0, $"PumpHandIK.HandFrame: returns false (line 151) - inputs (a={a}, hand={hand}, isRight={isRight})"); } return false; }   // degenerate frame
            n.Normalize();
            // The index-to-little span points the other way across a mirrored hand, so without
            // this flip the left n would come out of the opposite face.
            if (!isRight) n = -n;   // the left hand is mirrored
            // This uses the unnormalised toward, so palm lies 0.6 of the real
            // wrist-to-middle-knuckle distance out: 0.054 m for a 0.09 m hand.
            palm = hand.position + toward * PalmCentre;
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.HandFrame:155", 2.0, $"PumpHandIK.HandFrame: returns true (line 155) - inputs (a={a}, hand={hand}, isRight={isRight})"); }
            return true;
        }

        // Swing-twist decomposition: the twist part of q about the given axis — the vector
        // part projected onto the axis, renormalised together with w.
        private static Quaternion TwistAround(Quaternion q, Vector3 axis)
        {
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.TwistAround", 2.0, $"PumpHandIK.TwistAround(q={q}, axis={axis})"); }
            // A 90° turn about the axis itself is pure twist and comes back unchanged. A 90° turn
            // about a perpendicular axis projects to a zero vector part, leaving w = cos 45°,
            // which renormalises to identity.
            var proj = Vector3.Project(new Vector3(q.x, q.y, q.z), axis);
            var t = Mathf.Sqrt(proj.x * proj.x + proj.y * proj.y + proj.z * proj.z + q.w * q.w);
            // t is zero only for a 180° turn about an axis perpendicular to the given one. In that
            // case identity is returned rather than dividing by zero.
            if (t < 1e-6f) { var identity = Quaternion.identity; if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.TwistAround:165", 2.0, $"PumpHandIK.TwistAround: returns {identity} (line 165)"); } return identity; }
            var result = new Quaternion(proj.x / t, proj.y / t, proj.z / t, q.w / t);
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.TwistAround:166", 2.0, $"PumpHandIK.TwistAround: returns {result} (line 166)"); }
            return result;
        }

        // Two-bone IK (law of cosines) with an explicit pole: upper A (shoulder),
        // lower B (elbow), end C (the wrist). The elbow is placed in the plane of A, the
        // target and the pole direction, on the pole's side. When the arm can't reach, the
        // target is clamped to the comfortable reach and the shortfall is returned. The pole
        // is a down-and-outward lean, smoothed per shoulder between frames.
        private static float Arm(Transform A, Transform B, Transform C, Vector3 wristTarget,
            float w, Vector3 side, bool isRight)
        {
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Arm", 2.0, $"PumpHandIK.Arm(A={A}, B={B}, C={C}, wristTarget={wristTarget}, w={w}, side={side}, isRight={isRight})"); }
            var pA = A.position;
            var pB = B.position;
            var pC = C.position;
            var upper = (pB - pA).magnitude;
            var lower = (pC - pB).magnitude;
            // Bones under a centimetre long give no usable lengths, so the arm is left alone.
            if (upper < 0.01f || lower < 0.01f) { if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Arm:175", 2.0, $"PumpHandIK.Arm: returns 0f (line 175) - inputs (A={A}, B={B}, C={C}, wristTarget={wristTarget}, w={w}, side={side}, isRight={isRight})"); } return 0f; }

            var toTarget = wristTarget - pA;
            // With an upper arm of 0.30 and a lower arm of 0.25, comfortable reach is 0.55 × 0.97
            // = 0.5335. A target 0.60 away returns a shortfall of 0.0665, and the solve aims
            // 0.5335 along the same direction. The 0.05 floor keeps the cosine division away from
            // zero.
            var shortfall = Mathf.Max(0f, toTarget.magnitude - (upper + lower) * ReachComfort);
            var reach = Mathf.Clamp(toTarget.magnitude, 0.05f, (upper + lower) * ReachComfort);
            // A target on the shoulder itself has no direction, so the current shoulder-to-wrist
            // direction is used instead.
            var inDir = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : (pC - pA).normalized;
            var outward = (isRight ? 1f : -1f) * side;   // outward from the body, per hand

            // the pole: a down-pull plus a slight outward lean, so the elbows hang down and away
            var fallback = Vector3.ProjectOnPlane(Vector3.down + outward * 0.45f, inDir);
            // if that is parallel to the reach, fall back to the outward side, then to the upper arm's down
            if (fallback.sqrMagnitude < 1e-6f) fallback = Vector3.ProjectOnPlane(outward, inDir);
            if (fallback.sqrMagnitude < 1e-6f) fallback = Vector3.ProjectOnPlane(-A.up, inDir);
            fallback.Normalize();
            Vector3 pole;
            // With a pole kept from an earlier frame for this shoulder, the new pole moves only
            // part way toward fallback, so a sudden change of reach swings the elbow over several
            // frames. The deltaTime floor keeps k above zero.
            if (Poles.TryGetValue(A, out var last) && last.sqrMagnitude > 1e-6f)
            {
                var k = 1f - Mathf.Exp(-PoleSmooth * Mathf.Max(Time.deltaTime, 0.001f));
                pole = Vector3.Slerp(last, fallback, k);
            }
            else pole = fallback;
            // The slerped pole can drift off perpendicular as inDir changes, so it is projected
            // again, falling back to the fresh fallback if nothing is left.
            pole = Vector3.ProjectOnPlane(pole, inDir);   // keep it perpendicular
            if (pole.sqrMagnitude < 1e-6f) pole = fallback;
            pole.Normalize();
            Poles[A] = pole;

            // law of cosines: x = distance along the line to the target, y = the perpendicular
            // offset towards the pole — so the elbow lands in the A–pole–target plane, on its pole side
            var x = Mathf.Clamp((upper * upper + reach * reach - lower * lower) / (2f * upper * reach), -1f, 1f);
            // x is the cosine of the angle between the reach line and the upper arm. Continuing
            // the example, (0.09 + 0.2846 − 0.0625) / (2 × 0.30 × 0.5335) ≈ 0.975, so ey ≈ 0.22
            // and the elbow sits about 0.29 along the reach and 0.067 toward the pole.
            var ey = Mathf.Sqrt(1f - x * x);
            var elbow = pA + (inDir * x + pole * ey) * upper;
            var wrist = pA + inDir * reach;

            // apply to the transforms: shoulder aims at the elbow, then the elbow at the wrist
            A.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(pB - pA, elbow - pA), w) * A.rotation;
            // The shoulder turn has already moved the elbow and wrist, so the elbow rotation is
            // worked out from their positions after that turn. Both rotations are deltas blended
            // from identity by w.
            var elbowPos = B.position;
            B.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(C.position - elbowPos, wrist - elbowPos), w) * B.rotation;
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Arm:215", 2.0, $"PumpHandIK.Arm: returns {shortfall} (line 215)"); }
            return shortfall;
        }

        // The elbow pole per shoulder, kept between frames so the limb plane is smoothed
        // instead of rebuilt from scratch every frame.
        private static readonly Dictionary<Transform, Vector3> Poles = new Dictionary<Transform, Vector3>();

        public static void Release(Player p)
        {
            if (RuleLog.IsOn()) { ModLog.Every("PumpHandIK.Release", 2.0, $"PumpHandIK.Release(p={p})"); }
            // The Pinned entry goes at once, so IsPinned turns false immediately rather than after
            // its three-frame window.
            if (p != null) Pinned.Remove(p);
            if (Poles.Count > 0)
            {
                var doomed = new List<Transform>();
                // Poles are keyed by the upper-arm transform, so this player's entries are those
                // inside its hierarchy. Destroyed keys go for any player, and a null p drops only
                // those.
                foreach (var kv in Poles)
                    if (kv.Key == null || (p != null && kv.Key.IsChildOf(p.transform))) doomed.Add(kv.Key);
                foreach (var t in doomed) Poles.Remove(t);
            }
            PumpFingers.Release(p);
            PumpReachBend.Release(p);
            PumpBones.Release(p);
        }
    }
}

using System;
using System.Collections.Generic;
using DrainTarPit.Equipment;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// Two-bone IK so the pumper's hands close on the LEVER rather than float free.
    ///
    /// Both palms are placed on the bar, offset to either side of its axis along the
    /// handle's own right axis, and each arm is solved with the analytic law of cosines
    /// in world space, elbow bent downwards and outwards. The palm frame is then rolled
    /// onto the lever and the fingers and thumb are curled around it.
    ///
    /// PURE IK - no Animator, no keyframes. The chain is recomputed from the CURRENT
    /// lever pose every frame. Grip straight along the handle frame, strictly
    /// perpendicular (never a tilt).
    /// </summary>
    internal static class PumpHandIK
    {
        /// <summary>Players being pinned, with the frame stamp so entries left by a dead
        /// session stop counting on their own.</summary>
        internal static readonly Dictionary<Player, int> Pinned =
            new Dictionary<Player, int>();

        private static bool _warned;

        /// <summary>Wrist→palm distance when the hand frame is not used (metres).</summary>
        private const float WristToPalm = 0.06f;

        /// <summary>Half the bar's thickness (metres); the palm sits this far above the pivot.</summary>
        private const float BarHalfHeight = 0.036f;

        /// <summary>Palm centre fraction along wrist→middle finger root (0 = wrist, 1 = finger root).
        /// 0.6 reads as in the palm, not between the fingers.</summary>
        private const float PalmCentre = 0.6f;

        /// <summary>Share of the roll given to the forearm twist.</summary>
        private const float WristTwistShare = 0.5f;

        /// <summary>Fraction of the full arm length the solve reaches to, so the elbow never locks straight.</summary>
        internal const float ReachComfort = 0.97f;

        /// <summary>Exponential smoothing rate for the elbow pole.</summary>
        private const float PoleSmooth = 14f;

        internal static bool IsPinned(Player p)
        {
            int stamp;
            return p != null && Pinned.TryGetValue(p, out stamp)
                && Time.frameCount - stamp <= 3;
        }

        /// <summary>Aim both hands at the lever this frame.</summary>
        public static float Apply(Player p, Transform handle, float weight)
        {
            Animator a = PlayerPumpAnimations.AnimatorOf(p);
            if (a == null || !a.isHuman)
            {
                if (!_warned)
                {
                    _warned = true;
                    KydlCore.Common.ModLog.Warn(
                        "Pump hand IK: player animator is not humanoid - hands will not be pinned to the lever.");
                }
                return 0f;
            }

            // Stamp this frame so IsPinned reports the player as held.
            Pinned[p] = Time.frameCount;

            float spread = ModSettings.GripSpread.Value;
            // Palm lift along the literal handle up axis: perpendicular grip, never a tilt.
            Vector3 palmUp = handle.up * (BarHalfHeight
                + ModSettings.GripPalmOffset.Value + ModSettings.GripUp.Value);

            // Grip centre: the pivot, lifted, then nudged along the handle's forward axis.
            Vector3 grip = handle.position + palmUp
                + handle.forward * ModSettings.GripForward.Value;

            // Sides follow THIS player's facing (+right goes to the player's own right).
            bool sameSide = Vector3.Dot(handle.right, p.transform.right) >= 0f;
            Vector3 palmR = grip + handle.right * (sameSide ? spread : -spread);
            Vector3 palmL = grip + handle.right * (sameSide ? -spread : spread);

            if (ModSettings.BendToReach.Value && weight > 0.001f)
            {
                // Drag the shoulder/spine chain toward the grip FIRST, then solve the
                // arms IK onto the new grip last.
                PumpReachBend.Apply(p, a, palmR, palmL, weight);
            }

            float reachR = Hand(a, true, palmR, handle, weight);
            float reachL = Hand(a, false, palmL, handle, weight);
            return Mathf.Max(reachR, reachL);
        }

        /// <summary>Drop this player's pose entirely (dismount / destruction).</summary>
        public static void Release(Player p)
        {
            if (p != null) Pinned.Remove(p);

            // Forget poles belonging to this player.
            if (Poles.Count > 0)
            {
                List<Transform> dead = new List<Transform>();
                foreach (KeyValuePair<Transform, Vector3> kv in Poles)
                    if (kv.Key == null || (p != null && kv.Key.IsChildOf(p.transform)))
                        dead.Add(kv.Key);
                foreach (Transform t in dead) Poles.Remove(t);
            }

            PumpFingers.Release(p);
            PumpReachBend.Release(p);
            PumpBones.Release(p);
        }

        // One arm
        private static readonly Dictionary<Transform, Vector3> Poles =
            new Dictionary<Transform, Vector3>();

        private static float Hand(Animator a, bool isRight, Vector3 palmTarget,
            Transform handle, float w)
        {
            Transform upper = a.GetBoneTransform(isRight
                ? HumanBodyBones.RightUpperArm : HumanBodyBones.LeftUpperArm);
            Transform fore = a.GetBoneTransform(isRight
                ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm);
            Transform wrist = a.GetBoneTransform(isRight
                ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            if (upper == null || fore == null || wrist == null) return 0f;

            // 1) Wrist target. With the hand frame, the wrist is placed so the palm centre
            // lands on the target once the hand is rolled onto the lever; without it, a
            // fixed distance back along the forearm.
            Quaternion leverFrame = Quaternion.LookRotation(handle.forward, -handle.up);
            Vector3 bx = Vector3.zero, ny = Vector3.zero, wn = Vector3.zero;
            bool haveRef = ModSettings.HandRotate.Value
                && HandFrame(a, wrist, isRight, out bx, out ny, out wn);

            Vector3 wristTarget;
            if (haveRef)
            {
                Quaternion toLever = leverFrame * Quaternion.Inverse(
                    Quaternion.LookRotation(bx, ny));
                // Rotate the wrist→palm offset into the lever frame.
                wristTarget = palmTarget - toLever * (wn - wrist.position);
            }
            else
            {
                wristTarget = palmTarget
                    - (wrist.position - fore.position).normalized * WristToPalm;
            }

            float reach = Arm(upper, fore, wrist, wristTarget, w,
                a.transform.right, isRight);

            // 2) Roll onto the lever: part on the forearm twist, the rest on the wrist,
            // so pronation is not rigid.
            if (!haveRef) return reach;

            // Re-read from the solved pose.
            if (HandFrame(a, wrist, isRight, out bx, out ny, out wn))
            {
                Quaternion want = leverFrame * Quaternion.Inverse(
                    Quaternion.LookRotation(bx, ny));
                Vector3 bone = wrist.position - fore.position;
                if (bone.sqrMagnitude > 1e-6f)
                {
                    Quaternion twist = TwistAround(want, bone.normalized);
                    fore.rotation = Quaternion.Slerp(Quaternion.identity,
                        twist, WristTwistShare * w) * fore.rotation;
                }
            }

            if (HandFrame(a, wrist, isRight, out bx, out ny, out wn))
            {
                Quaternion want = leverFrame * Quaternion.Inverse(
                    Quaternion.LookRotation(bx, ny));
                wrist.rotation = Quaternion.Slerp(Quaternion.identity,
                    want, w) * wrist.rotation;
            }

            // Curl AFTER the palm frame is final so fingers wrap the lever, not the
            // bone-forward line.
            float curl = ModSettings.FingerCurl.Value * w;
            if (curl > 0.001f && HandFrame(a, wrist, isRight, out bx, out ny, out wn))
                PumpFingers.Curl(a, isRight, bx, ny, curl);

            // Thumb is KEPT SEPARATE from the finger curl, tuned on its own curl and
            // spread against the solved hand frame.
            float thumbCurl = ModSettings.ThumbCurl.Value * w;
            float thumbSpr = ModSettings.ThumbSpread.Value * w;
            if ((thumbCurl > 0.001f || thumbSpr > 0.001f)
                && HandFrame(a, wrist, isRight, out bx, out ny, out wn))
                PumpFingers.Thumb(a, isRight, bx, ny, thumbCurl, thumbSpr);

            return reach;
        }

        /// <summary>
        /// Live world hand frame from the bones: <paramref name="f"/> runs wrist → middle
        /// finger root, <paramref name="n"/> is the palm normal f × (index root − little
        /// root), flipped for the left hand, and <paramref name="palm"/> sits
        /// <see cref="PalmCentre"/> of the way along the fingers.
        /// </summary>
        private static bool HandFrame(Animator a, Transform hand, bool isRight,
            out Vector3 f, out Vector3 n, out Vector3 palm)
        {
            f = n = Vector3.zero;
            palm = hand.position;
            Transform indexRoot = a.GetBoneTransform(isRight
                ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
            Transform middleRoot = a.GetBoneTransform(isRight
                ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
            Transform littleRoot = a.GetBoneTransform(isRight
                ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);
            if (indexRoot == null || middleRoot == null || littleRoot == null) return false;

            Vector3 toMiddle = middleRoot.position - hand.position;
            if (toMiddle.sqrMagnitude < 1e-6f) return false;
            f = toMiddle.normalized;

            Vector3 mcpLine = indexRoot.position - littleRoot.position;
            n = Vector3.Cross(f, mcpLine);              // palm normal
            if (n.sqrMagnitude < 1e-8f) return false;
            n.Normalize();
            if (!isRight) n = -n;

            palm = hand.position + toMiddle * PalmCentre;
            return true;
        }

        private static Quaternion TwistAround(Quaternion q, Vector3 axis)
        {
            Vector3 proj = Vector3.Project(new Vector3(q.x, q.y, q.z), axis);
            float m = Mathf.Sqrt(proj.x * proj.x + proj.y * proj.y
                + proj.z * proj.z + q.w * q.w);
            if (m < 1e-6f) return Quaternion.identity;
            return new Quaternion(proj.x / m, proj.y / m, proj.z / m, q.w / m);
        }

        // Two-bone analytic solve
        /// <summary>
        /// Rotates UPPER and LOWER (world-space bone Transforms) so LOWER's TIP reaches
        /// <paramref name="wristTarget"/>, with the elbow aimed down and outward along
        /// <paramref name="side"/>. An unreachable target stops at
        /// <see cref="ReachComfort"/> of the bone total and the shortfall (target distance
        /// minus that limit) is returned.
        /// </summary>
        private static float Arm(Transform A, Transform B, Transform C,
            Vector3 wristTarget, float w, Vector3 side, bool isRight)
        {
            Vector3 ap = A.position;
            Vector3 bp = B.position;
            Vector3 cp = C.position;

            float L1 = (bp - ap).magnitude;
            float L2 = (cp - bp).magnitude;
            if (L1 < 0.01f || L2 < 0.01f) return 0f;

            Vector3 apW = wristTarget - ap;
            float maxReach = L1 + L2;
            float reachLimit = maxReach * ReachComfort;
            // Distance the chain can't cover, reported to the caller.
            float shortfall = Mathf.Max(0f, apW.magnitude - reachLimit);

            float clampedDist = Mathf.Clamp(apW.magnitude, 0.05f, reachLimit);
            Vector3 dirT = apW.sqrMagnitude > 1e-8f
                ? apW.normalized : (cp - ap).normalized;

            // Elbow opens DOWNWARD and slightly outward.
            Vector3 elbowBias = (isRight ? 1f : -1f) * side;
            Vector3 up = Vector3.ProjectOnPlane(Vector3.down + elbowBias * 0.45f, dirT);
            if (up.sqrMagnitude < 1e-6f)
                up = Vector3.ProjectOnPlane(elbowBias, dirT);
            if (up.sqrMagnitude < 1e-6f)
                up = Vector3.ProjectOnPlane(-A.up, dirT); // last-resort tie-break
            up.Normalize();
            Vector3 polePerp = up;

            if (Poles.TryGetValue(A, out Vector3 prev)
                && prev.sqrMagnitude > 1e-6f)
            {
                // Frame-rate independent smoothing toward target pole.
                float t = 1f - Mathf.Exp(-PoleSmooth
                    * Mathf.Max(Time.deltaTime, 0.001f));
                polePerp = Vector3.Slerp(prev, polePerp, t);
            }
            // The pole must be PERPENDICULAR to the shoulder→target line, or bending
            // along it would shorten the chain.
            polePerp = Vector3.ProjectOnPlane(polePerp, dirT);
            if (polePerp.sqrMagnitude < 1e-6f) polePerp = up;
            polePerp.Normalize();
            Poles[A] = polePerp;

            // ── TWO-BONE ANALYTIC ───────────────────────────────────────────
            float cosA = Mathf.Clamp((L1 * L1 + clampedDist * clampedDist - L2 * L2)
                / (2f * L1 * clampedDist), -1f, 1f);
            float sinA = Mathf.Sqrt(1f - cosA * cosA);

            Vector3 axis = dirT * cosA + polePerp * sinA;
            Vector3 newBend = ap + axis * L1;
            Vector3 newTip = ap + dirT * clampedDist;

            // UPPER: move "bend" direction toward newBend.
            A.rotation = Quaternion.Slerp(Quaternion.identity,
                Quaternion.FromToRotation(bp - ap, newBend - ap), w) * A.rotation;

            // LOWER: move "wrist joint" direction toward newTip (re-read).
            Vector3 bpAfter = B.position;
            B.rotation = Quaternion.Slerp(Quaternion.identity,
                Quaternion.FromToRotation(C.position - bpAfter, newTip - bpAfter), w) * B.rotation;

            return shortfall;
        }
    }
}

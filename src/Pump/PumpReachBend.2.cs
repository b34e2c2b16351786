using System.Collections.Generic;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// Lets the player stand a little further from the lever than the arms can ever reach.
    ///
    /// When the lever is still out of reach with the whole spine locked (HipLock = 1), the
    /// torso — which has been sitting straight for the stand — bends forward toward it, the
    /// standing foot stays put, and the hips drop only as far as it takes.
    /// </summary>
    internal static class PumpReachBend
    {
        private static readonly Dictionary<Animator, float[]> BendState = new Dictionary<Animator, float[]>();

        // Hips local position as authored [0] and as last applied [1]; the authored one is put
        // back when nothing else has moved the hips since the last write.
        private static readonly Dictionary<Transform, Vector3[]> HipPos = new Dictionary<Transform, Vector3[]>();
        private static readonly Transform[] BackBones = new Transform[3];
        private static readonly float[] BackShare = { 0.4f, 0.35f, 0.25f };
        private static readonly Quaternion[] BackSnap = new Quaternion[3];
        private static Quaternion _hipsRot = Quaternion.identity;

        // A reference pose for the hip lock, following the hips with a 1.2 s time constant,
        // so what "upright" means does not depend on the bend applied on top of it.
        private sealed class HipRefState
        {
            public Vector3 Pos;
            public Quaternion Rot;
        }
        private static readonly Dictionary<Animator, HipRefState> HipRef = new Dictionary<Animator, HipRefState>();
        private const float HipRefSeconds = 1.2f;
        private static float _nextReachLog;

        /// <summary>How far inside full reach a grip has to be to count as reached.</summary>
        private const float ReachMargin = 0.03f;

        /// <summary>Extra reach the palm adds past the wrist.</summary>
        private const float PalmBeyondWrist = 0.05f;

        /// <summary>How far past the shoulder-to-wrist length a hand falls when that arm is stretched straight at the grip.</summary>
        private static float OutOfReach(Transform A, Transform B, Transform C, Vector3 grip)
        {
            float L1 = (B.position - A.position).magnitude;
            float L2 = (C.position - B.position).magnitude;
            return (grip - A.position).magnitude - ((L1 + L2) * PumpHandIK.ReachComfort + PalmBeyondWrist);
        }

        /// <summary>
        /// Applies one candidate pose — the hips back to their base pose, the pelvis put down
        /// <paramref name="drop"/>, the spine rotated <paramref name="degrees"/> about
        /// <paramref name="axis"/> — and leaves it applied for whoever measures next.
        /// </summary>
        private static void BendPose(Transform hips, Vector3 hipsLocal, Vector3 axis,
                                    float degrees, float drop)
        {
            hips.localPosition = hipsLocal;
            hips.localRotation = _hipsRot;
            if (drop > 0f)
                hips.position -= Vector3.up * drop;
            for (int i = 0; i < 3; i++)
                if (BackBones[i] != null)
                    BackBones[i].localRotation = BackSnap[i];
            if (degrees != 0f)
                for (int i = 0; i < 3; i++)
                    if (BackBones[i] != null)
                        BackBones[i].rotation = Quaternion.AngleAxis(degrees * BackShare[i], axis) * BackBones[i].rotation;
        }

        public static void Apply(Player p, Animator a, Vector3 rightGrip, Vector3 leftGrip, float w)
        {
            Transform hips = a.GetBoneTransform(HumanBodyBones.Hips);
            BackBones[0] = a.GetBoneTransform(HumanBodyBones.Spine);
            BackBones[1] = a.GetBoneTransform(HumanBodyBones.Chest);
            BackBones[2] = a.GetBoneTransform(HumanBodyBones.UpperChest);
            Transform rsh = a.GetBoneTransform(HumanBodyBones.RightShoulder);
            Transform ru = a.GetBoneTransform(HumanBodyBones.RightUpperArm);
            Transform rh = a.GetBoneTransform(HumanBodyBones.RightHand);
            Transform lsh = a.GetBoneTransform(HumanBodyBones.LeftShoulder);
            Transform lu = a.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            Transform lh = a.GetBoneTransform(HumanBodyBones.LeftHand);
            if (hips == null || BackBones[0] == null || rsh == null || ru == null || rh == null
                || lsh == null || lu == null || lh == null)
                return;

            float maxBend = ModSettings.MaxBackBend.Value;
            float knee = ModSettings.MaxKneeBend.Value;
            float lockAmt = Mathf.Clamp01(ModSettings.HipLock.Value);
            if (maxBend <= 0.01f && knee <= 0.001f && lockAmt <= 0.001f)
                return;

            // Legs, when the rig has them all; without them there is no knee bend.
            Transform rthigh = a.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            Transform rshin = a.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            Transform rfoot = a.GetBoneTransform(HumanBodyBones.RightFoot);
            Transform lthigh = a.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            Transform lshin = a.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            Transform lfoot = a.GetBoneTransform(HumanBodyBones.LeftFoot);
            bool hasLegs = rthigh != null && rshin != null && rfoot != null
                           && lthigh != null && lshin != null && lfoot != null;

            // Undo our own last write to the hips if nothing has moved them since; otherwise
            // the new position is taken as the base.
            Vector3[] hv;
            if (HipPos.TryGetValue(hips, out hv))
            {
                if ((hips.localPosition - hv[1]).sqrMagnitude < 1e-8f)
                    hips.localPosition = hv[0];
                else
                    hv[0] = hips.localPosition;
            }
            else
                HipPos[hips] = hv = new[] { hips.localPosition, hips.localPosition };

            PumpBones.Begin(hips);
            for (int i = 0; i < 3; i++)
                if (BackBones[i] != null)
                    PumpBones.Begin(BackBones[i]);
            if (hasLegs)
            {
                PumpBones.Begin(rthigh);
                PumpBones.Begin(rshin);
                PumpBones.Begin(rfoot);
                PumpBones.Begin(lthigh);
                PumpBones.Begin(lshin);
                PumpBones.Begin(lfoot);
            }

            // Foot plant targets, taken before any bend is applied.
            Vector3 rFoot = hasLegs ? rfoot.position : Vector3.zero;
            Vector3 lFoot = hasLegs ? lfoot.position : Vector3.zero;
            Quaternion rFootRot = hasLegs ? rfoot.rotation : Quaternion.identity;
            Quaternion lFootRot = hasLegs ? lfoot.rotation : Quaternion.identity;

            Vector3 hipsWorld = hips.position;
            Quaternion hipsWorldRot = hips.rotation;
            Vector3 hipsLocal = hips.localPosition;
            _hipsRot = hips.localRotation;

            if (lockAmt > 0.001f)
            {
                HipRefState hr;
                if (!HipRef.TryGetValue(a, out hr))
                    HipRef[a] = hr = new HipRefState { Pos = hipsLocal, Rot = _hipsRot };
                float hk = 1f - Mathf.Exp(-Mathf.Max(Time.deltaTime, 0.001f) / HipRefSeconds);
                hr.Pos = Vector3.Lerp(hr.Pos, hipsLocal, hk);
                hr.Rot = Quaternion.Slerp(hr.Rot, _hipsRot, hk);

                // A settled bend overrides the lock, so the hips can follow a bend that is
                // needed to reach; with no bend needed the lock is full.
                float bendA = 0f;
                float[] bs0;
                if (BendState.TryGetValue(a, out bs0) && bs0.Length > 2) bendA = bs0[2];
                float lockW = lockAmt * w * (1f - bendA);
                hipsLocal = Vector3.Lerp(hipsLocal, hr.Pos, lockW);
                _hipsRot = Quaternion.Slerp(_hipsRot, hr.Rot, lockW);
            }
            for (int i = 0; i < 3; i++)
                BackSnap[i] = BackBones[i] != null ? BackBones[i].localRotation : Quaternion.identity;

            // The spine bends forward about the player's right axis.
            Vector3 upDir = p.transform.right;
            const float climbDrop = 0f;

            float btSlice = 0f;
            float twSlice = 0f;
            float dropSlice = 0f;
            BendPose(hips, hipsLocal, upDir, 0f, climbDrop);
            float coarseEndShort = Mathf.Max(OutOfReach(rsh, ru, rh, rightGrip), OutOfReach(lsh, lu, lh, leftGrip));
            if (coarseEndShort > -ReachMargin)
            {
                BendPose(hips, hipsLocal, upDir, maxBend, climbDrop);
                float bentEndShort = Mathf.Max(OutOfReach(rsh, ru, rh, rightGrip), OutOfReach(lsh, lu, lh, leftGrip));
                if (bentEndShort <= -ReachMargin)
                {
                    // The full back bend reaches: search for the least bend that does.
                    float lo = 0f;
                    float hi = maxBend;
                    for (int it = 0; it < 8; it++)
                    {
                        float mid = 0.5f * (lo + hi);
                        BendPose(hips, hipsLocal, upDir, mid, climbDrop);
                        if (Mathf.Max(OutOfReach(rsh, ru, rh, rightGrip), OutOfReach(lsh, lu, lh, leftGrip)) > -ReachMargin)
                            lo = mid;
                        else
                            hi = mid;
                    }
                    btSlice = hi;
                }
                else
                {
                    btSlice = maxBend;
                    dropSlice = bentEndShort + ReachMargin;

                    // Knees next, when the full back bend still falls short.
                    if (knee > 0.001f && hasLegs)
                    {
                        BendPose(hips, hipsLocal, upDir, maxBend, climbDrop + knee);
                        dropSlice = 0f;
                        float kneeShort = Mathf.Max(OutOfReach(rsh, ru, rh, rightGrip), OutOfReach(lsh, lu, lh, leftGrip));
                        if (kneeShort > -ReachMargin)
                        {
                            twSlice = knee;
                            dropSlice = kneeShort + ReachMargin;
                        }
                        else
                        {
                            // The full knee bend reaches: search for the least drop that does.
                            float lo = 0f;
                            float hi = knee;
                            for (int it = 0; it < 8; it++)
                            {
                                float mid = 0.5f * (lo + hi);
                                BendPose(hips, hipsLocal, upDir, maxBend, climbDrop + mid);
                                if (Mathf.Max(OutOfReach(rsh, ru, rh, rightGrip), OutOfReach(lsh, lu, lh, leftGrip)) > -ReachMargin)
                                    lo = mid;
                                else
                                    hi = mid;
                            }
                            twSlice = hi;
                        }
                    }
                }
            }

            float[] bs;
            if (!BendState.TryGetValue(a, out bs))
                BendState[a] = bs = new float[3];
            float dtT = Mathf.Max(Time.deltaTime, 0.001f);
            float sp = Mathf.Max(1f, ModSettings.BendSmooth.Value);
            float relax = 1f - Mathf.Exp(-sp * dtT);
            float kneeStart = 1f - Mathf.Exp(-30f * dtT);   // snap down as the hands arrive
            bs[0] = Mathf.Lerp(bs[0], btSlice, btSlice > bs[0] ? kneeStart : relax);
            bs[1] = Mathf.Lerp(bs[1], twSlice, twSlice > bs[1] ? kneeStart : relax);
            // Whether the bend is still short, slewing rather than snapping: the lock comes
            // back slowly as the need goes.
            float bentTarget = dropSlice > 0.01f ? 1f : 0f;
            bs[2] = Mathf.Lerp(bs[2], bentTarget,
                bentTarget > bs[2] ? kneeStart : 1f - Mathf.Exp(-1.5f * dtT));
            if (dropSlice > 0.01f && ModSettings.DebugLog.Value && Time.time > _nextReachLog)
            {
                _nextReachLog = Time.time + 1f;
                KydlCore.Common.ModLog.Info("Pump reach: still " + dropSlice.ToString("0.00")
                    + " m short with back bend " + btSlice.ToString("0") + " deg, hip drop "
                    + twSlice.ToString("0.00") + " m, hip relax " + bs[2].ToString("0.00"));
            }

            float spine = bs[0] * w;
            float hipDrop = bs[1] * w;
            BendPose(hips, hipsLocal, upDir, spine, hipDrop);
            // Remembered so the next frame can tell whether anything else moved the hips.
            hv[1] = hips.localPosition;
            for (int i = 0; i < 3; i++)
                if (BackBones[i] != null)
                    PumpBones.End(BackBones[i]);
            PumpBones.End(hips);

            bool hipsMoved = (hips.position - hipsWorld).sqrMagnitude > 4e-6f
                             || Quaternion.Angle(hips.rotation, hipsWorldRot) > 0.2f;
            if (hasLegs && (hipDrop > 0.002f || hipsMoved))
            {
                // Knees bend toward the player's horizontal forward.
                Vector3 pumpFwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up);
                if (pumpFwd.sqrMagnitude < 1e-6f) pumpFwd = Vector3.forward;
                SolveLegIk(rthigh, rshin, rfoot, rFoot, rFootRot, pumpFwd);
                SolveLegIk(lthigh, lshin, lfoot, lFoot, lFootRot, pumpFwd);
            }

            if (hasLegs)
            {
                PumpBones.End(rthigh);
                PumpBones.End(rshin);
                PumpBones.End(rfoot);
                PumpBones.End(lthigh);
                PumpBones.End(lshin);
                PumpBones.End(lfoot);
            }
        }

        /// <summary>
        /// Analytic two-bone leg IK: the thigh–shin chord is fitted to the plant target’s
        /// distance from the hip, then the thigh is swung to put the knee in place and the
        /// shin to lay the foot on the hip → target line.
        /// </summary>
        private static void SolveLegIk(Transform thigh, Transform shin, Transform foot,
                                       Vector3 target, Quaternion footRot, Vector3 kneeDir)
        {
            Vector3 hip = thigh.position;
            Vector3 knee = shin.position;
            Vector3 ankle = foot.position;
            float hipKnee = (knee - hip).magnitude;
            float kneeAnkle = (ankle - knee).magnitude;
            if (hipKnee < 0.01f || kneeAnkle < 0.01f) return;

            // A target on the hip has no direction: fall back to the current leg.
            Vector3 toTarget = target - hip;
            float reach = Mathf.Clamp(toTarget.magnitude, PalmBeyondWrist, (hipKnee + kneeAnkle) * 0.999f);
            Vector3 dir = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : (ankle - hip).normalized;

            // Bend direction: the caller’s forward, with its component along the reach removed.
            Vector3 kneeHint = Vector3.ProjectOnPlane(kneeDir, dir);
            if (kneeHint.sqrMagnitude < 1e-6f) return;   // target straight along the forward: nothing to bend toward
            kneeHint.Normalize();

            float cosH = Mathf.Clamp((hipKnee * hipKnee + reach * reach - kneeAnkle * kneeAnkle)
                                     / (2f * hipKnee * reach), -1f, 1f);
            float sinH = Mathf.Sqrt(1f - cosH * cosH);
            Vector3 kneePoint = hip + (dir * cosH + kneeHint * sinH) * hipKnee;
            Vector3 ankleMove = hip + dir * reach;
            thigh.rotation = Quaternion.FromToRotation(knee - hip, kneePoint - hip) * thigh.rotation;
            Vector3 keep = shin.position;
            shin.rotation = Quaternion.FromToRotation(foot.position - keep, ankleMove - keep) * shin.rotation;

            // The foot keeps its planted orientation.
            foot.rotation = footRot;
        }

        public static void Release(Player p)
        {
            // Per-animator state goes with the player.
            Prune(BendState, p);
            Prune(HipRef, p);

            if (HipPos.Count == 0)
                return;
            var dead = new List<Transform>();
            foreach (var kv in HipPos)
            {
                Transform t = kv.Key;
                if (t == null) { dead.Add(t); continue; }
                if (p != null && !t.IsChildOf(p.transform))
                    continue;
                if ((t.localPosition - kv.Value[1]).sqrMagnitude < 1e-8f)
                    t.localPosition = kv.Value[0];
                dead.Add(t);
            }
            foreach (var t in dead)
                HipPos.Remove(t);
        }

        // Drops destroyed animators, and those belonging to the given player.
        private static void Prune<T>(Dictionary<Animator, T> map, Player p)
        {
            if (map.Count == 0)
                return;
            var dead = new List<Animator>();
            foreach (var kv in map)
                if (kv.Key == null || (p != null && kv.Key.transform.IsChildOf(p.transform)))
                    dead.Add(kv.Key);
            foreach (var k in dead)
                map.Remove(k);
        }
    }
}

/*
 * Bends a humanoid's back and lowers its hips each frame so both hands can reach their grip
 * points, then plants the feet again. Apply reads the animator's pose and may first pull the hips
 * toward a slowly following reference. It then tries poses built by BendPose and measured by
 * OutOfReach: the back bend comes first and the hip drop second, each found by bisection. The
 * amounts found are smoothed in per-animator state and applied scaled by w, after which Leg swings
 * each leg back onto its recorded foot. The static scratch arrays and hip rotation are shared
 * between Apply and BendPose, so calls must not overlap.
 */
using System.Collections.Generic;
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    // Reaching far from the standing pad. OutOfReach treats each arm as two bone segments and reports
    // how far the grip lies beyond what the arm can reach. When a hand is out of reach the back bends,
    // spread over the spine bones, and then the hips drop, each only as far as needed to close the gap.
    internal static class PumpReachBend
    {
        /// <summary>
        /// Per animator: [0] smoothed back bend in degrees, [1] smoothed hip drop in metres, [2]
        /// smoothed relax value from 0 to 1. Apply reads [2] on the next frame to weaken the hip
        /// lock.
        /// </summary>
        private static readonly Dictionary<Animator, float[]> BendState = new Dictionary<Animator, float[]>();

        // A slowly following reference of the hips' local pose, kept per animator; HipLock pulls the hips toward it.
        private static readonly Dictionary<Animator, HipRefState> HipRef = new Dictionary<Animator, HipRefState>();
        /// <summary>
        /// Time constant of the reference: k = 1 - exp(-dt / 1.2), so at dt 0.02 the reference
        /// closes about 1.7% of the gap each frame.
        /// </summary>
        private const float HipRefSeconds = 1.2f;
        /// <summary>
        /// Scratch value set by Apply, then the hip-lock blend, and written back by every BendPose
        /// trial.
        /// </summary>
        private static Quaternion _hipsRot = Quaternion.identity;

        // The hips' own local position and the one written last frame. While nothing else has moved the
        // hips since, the own position is restored before bending so the hip drop never compounds.
        private static readonly Dictionary<Transform, Vector3[]> HipPos = new Dictionary<Transform, Vector3[]>();
        /// <summary>
        /// Scratch slots for Spine, Chest and UpperChest, filled at the top of Apply and read by
        /// BendPose. Only Spine is required, so null slots are skipped everywhere.
        /// </summary>
        private static readonly Transform[] BackBones = new Transform[3];
        /// <summary>
        /// The shares add up to 1, and each bone is rotated in world space after its parent. The
        /// upper chest therefore ends turned by the full requested angle.
        /// </summary>
        private static readonly float[] BackShare = { 0.40f, 0.35f, 0.25f }; // share of the bend per back bone
        /// <summary>
        /// Local rotations of the back bones before any trial. BendPose restores them each time, so
        /// trial bends never add onto each other.
        /// </summary>
        private static readonly Quaternion[] BackSnap = new Quaternion[3];

        /// <summary>
        /// Time gate that keeps the shortfall log to at most one line a second.
        /// </summary>
        private static float _nextReachLog;
        // Slack (metres) before a hand counts as out of reach.
        private const float ReachMargin = 0.03f;
        /// <summary>
        /// Added to the arm's reach, and also the smallest hip-to-foot distance the leg solve
        /// accepts.
        /// </summary>
        private const float PalmBeyondWrist = 0.05f;

        private sealed class HipRefState
        {
            public Vector3 Pos;
            public Quaternion Rot;
        }

        // How far the grip lies beyond the arm's reach (97% of the two segments plus the palm);
        // negative while the hand can still reach it.
        private static float OutOfReach(Transform A, Transform B, Transform C, Vector3 grip)
        {
            if (RuleLog.IsOn())
                ModLog.Every("HipRefState.OutOfReach", 2d, string.Format("HipRefState.OutOfReach(A={0}, B={1}, C={2}, grip={3})", A, B, C, grip));
            float a = (B.position - A.position).magnitude;
            float b = (C.position - B.position).magnitude;
            // Example: a 0.30 m upper arm and a 0.25 m forearm reach 0.55 × 0.97 + 0.05 = 0.5835
            // m, so a grip 0.62 m from the shoulder gives 0.0365. Callers treat any value above
            // -ReachMargin as short, so a hand needs 3 cm spare before it counts as reaching.
            float d = (grip - A.position).magnitude - (((a + b) * PumpHandIK.ReachComfort) + PalmBeyondWrist);
            if (RuleLog.IsOn())
                ModLog.Every("HipRefState.OutOfReach:31", 2d, string.Format("HipRefState.OutOfReach: returns {0} (line 31)", d));
            return d;
        }

        /// <summary>
        /// Builds one complete trial pose from scratch, so the last call decides the pose. It
        /// restores the hips' local position and rotation, drops the hips straight down in world
        /// space, resets the back to BackSnap, and then turns each back bone by its share about axis.
        /// </summary>
        private static void BendPose(Transform hips, Vector3 hipsLocal, Vector3 axis, float degrees, float drop)
        {
            if (RuleLog.IsOn())
                ModLog.Every("HipRefState.BendPose", 2d, string.Format("HipRefState.BendPose(hips={0}, hipsLocal={1}, axis={2}, degrees={3}, drop={4})", hips, hipsLocal, axis, degrees, drop));
            hips.localPosition = hipsLocal;
            hips.localRotation = _hipsRot;
            if (drop > 0f) hips.position -= Vector3.up * drop;
            for (int i = 0; i < 3; i++)
                if (BackBones[i] != null) BackBones[i].localRotation = BackSnap[i];
            if (degrees != 0f)
                for (int i = 0; i < 3; i++)
                    if (BackBones[i] != null) BackBones[i].rotation = Quaternion.AngleAxis(degrees * BackShare[i], axis) * BackBones[i].rotation;
        }

        public static void Apply(Player p, Animator a, Vector3 rightGrip, Vector3 leftGrip, float w)
        {
            // Apply fills the shared BackBones slots here, and every BendPose call in this method
            // reads them.
            Transform hips = a.GetBoneTransform(HumanBodyBones.Hips);
            BackBones[0] = a.GetBoneTransform(HumanBodyBones.Spine);
            BackBones[1] = a.GetBoneTransform(HumanBodyBones.Chest);
            BackBones[2] = a.GetBoneTransform(HumanBodyBones.UpperChest);
            Transform RU = a.GetBoneTransform(HumanBodyBones.RightUpperArm);
            Transform RL = a.GetBoneTransform(HumanBodyBones.RightLowerArm);
            Transform RH = a.GetBoneTransform(HumanBodyBones.RightHand);
            Transform LU = a.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            Transform LL = a.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            Transform LH = a.GetBoneTransform(HumanBodyBones.LeftHand);
            // Without hips, Spine or any arm bone nothing is changed and the animator pose stays.
            // Chest and UpperChest may be missing.
            if (hips == null || BackBones[0] == null || RU == null || RL == null || RH == null || LU == null || LL == null || LH == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("HipRefState.Apply:51", 2d, string.Format("HipRefState.Apply: returns (line 51) - inputs (p={0}, a={1}, rightGrip={2}, leftGrip={3}, w={4})", p, a, rightGrip, leftGrip, w));
                return;
            }

            float maxBack = ModSettings.MaxBackBend.Value, maxKnee = ModSettings.MaxKneeBend.Value;
            float hipLock = Mathf.Clamp01(ModSettings.HipLock.Value);
            // With back bend, hip drop and hip lock all switched off, the animator's pose is left
            // untouched.
            if (maxBack <= 0.01f && maxKnee <= 0.001f && hipLock <= 0.001f)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("HipRefState.Apply:53", 2d, string.Format("HipRefState.Apply: returns (line 53) - inputs (p={0}, a={1}, rightGrip={2}, leftGrip={3}, w={4})", p, a, rightGrip, leftGrip, w));
                return;
            }

            Transform leftThigh = a.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            Transform leftShin = a.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            Transform leftFoot = a.GetBoneTransform(HumanBodyBones.LeftFoot);
            Transform rightThigh = a.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            Transform rightShin = a.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            Transform rightFoot = a.GetBoneTransform(HumanBodyBones.RightFoot);
            // Legs are optional. Without them the hip-drop search is skipped and the feet are not
            // planted again.
            bool hasLegs = leftThigh != null && leftShin != null && leftFoot != null && rightThigh != null && rightShin != null && rightFoot != null;
            Vector3[] hp;
            if (HipPos.TryGetValue(hips, out hp))
            {
                // hp[0] is the hips' own local position and hp[1] the one written last frame. If
                // the hips still sit within 0.1 mm of hp[1], nothing rewrote them, so the own
                // position is put back. Otherwise the fresh position becomes the new base.
                if ((hips.localPosition - hp[1]).sqrMagnitude < 1e-8f) hips.localPosition = hp[0]; else hp[0] = hips.localPosition;
            }
            else HipPos[hips] = hp = new[] { hips.localPosition, hips.localPosition };

            PumpBones.Begin(hips);
            for (int i = 0; i < 3; i++) if (BackBones[i] != null) PumpBones.Begin(BackBones[i]); // baseline = the animator's pose
            if (hasLegs) { PumpBones.Begin(leftThigh); PumpBones.Begin(leftShin); PumpBones.Begin(leftFoot); PumpBones.Begin(rightThigh); PumpBones.Begin(rightShin); PumpBones.Begin(rightFoot); } // same baseline for the fit below
            // Feet are recorded before any bend so Leg can return them here after the hips move.
            Vector3 rootR = hasLegs ? rightFoot.position : Vector3.zero, rootL = hasLegs ? leftFoot.position : Vector3.zero;
            Quaternion rotR = hasLegs ? rightFoot.rotation : Quaternion.identity, rotL = hasLegs ? leftFoot.rotation : Quaternion.identity;
            // The hips' world pose before any change; it is compared after the final pose to
            // decide whether the legs need solving.
            Vector3 hipsPos = hips.position;
            Quaternion hipsRotBefore = hips.rotation;
            Vector3 hipsLocal = hips.localPosition;
            _hipsRot = hips.localRotation;

            if (hipLock > 0.001f)
            {
                HipRefState rs;
                // On first use the reference starts at the current pose, so the lock has no effect
                // until the hips move away from it.
                if (!HipRef.TryGetValue(a, out rs)) HipRef[a] = rs = new HipRefState { Pos = hipsLocal, Rot = _hipsRot };
                // The 1 ms floor keeps k above zero on a frame with no time step.
                float k = 1f - Mathf.Exp(-Mathf.Max(Time.deltaTime, 0.001f) / HipRefSeconds);
                rs.Pos = Vector3.Lerp(rs.Pos, hipsLocal, k);
                rs.Rot = Quaternion.Slerp(rs.Rot, _hipsRot, k);
                float rel = 0f;
                float[] sref;
                if (BendState.TryGetValue(a, out sref) && sref.Length > 2) rel = sref[2];
                // The relax value from last frame weakens the lock while the hands still fall
                // short. Example: hipLock 0.5, w 1 and rel 0 blend halfway to the reference; rel 1
                // disables the lock.
                float strength = hipLock * w * (1f - rel);
                hipsLocal = Vector3.Lerp(hipsLocal, rs.Pos, strength);
                _hipsRot = Quaternion.Slerp(_hipsRot, rs.Rot, strength);
            }

            // These are still the animator's back rotations, because the hip lock has so far only
            // changed the local variables.
            for (int i = 0; i < 3; i++) BackSnap[i] = BackBones[i] != null ? BackBones[i].localRotation : Quaternion.identity;

            // Positive degrees about the player's right axis tip the back forward in Unity's
            // rotation convention.
            Vector3 axis = p.transform.right;
            float needBack = 0f, needKnee = 0f, needRelax = 0f;
            // First trial: upright, with the hip lock applied.
            BendPose(hips, hipsLocal, axis, 0f, 0f);
            // The search runs only when some hand is within 3 cm of its reach limit or beyond it.
            if (Mathf.Max(OutOfReach(RU, RL, RH, rightGrip), OutOfReach(LU, LL, LH, leftGrip)) > -ReachMargin)
            {
                BendPose(hips, hipsLocal, axis, maxBack, 0f);
                float rem = Mathf.Max(OutOfReach(RU, RL, RH, rightGrip), OutOfReach(LU, LL, LH, leftGrip));
                // The full back bend is enough, so bisect for the smallest bend that still
                // reaches.
                if (rem <= -ReachMargin)
                {
                    float lo = 0f, hi = maxBack;
                    // hi always stays a bend that reaches and lo one that does not. Eight halvings
                    // narrow the range 256-fold, for example to about 0.16° when maxBack is 40.
                    for (int i = 0; i < 8; i++)
                    {
                        float mid = 0.5f * (lo + hi);
                        BendPose(hips, hipsLocal, axis, mid, 0f);
                        if (Mathf.Max(OutOfReach(RU, RL, RH, rightGrip), OutOfReach(LU, LL, LH, leftGrip)) > -ReachMargin) lo = mid; else hi = mid;
                    }
                    needBack = hi;
                }
                else
                {
                    needBack = maxBack;
                    // The shortfall left at full bend, margin included. Example: rem 0.05 gives
                    // needRelax 0.08 m.
                    needRelax = rem + ReachMargin;
                    if (maxKnee > 0.001f && hasLegs)
                    {
                        // Full back bend plus full hip drop. If that reaches, the drop is bisected
                        // with the back held at full bend; otherwise the remaining shortfall is
                        // kept.
                        BendPose(hips, hipsLocal, axis, maxBack, maxKnee);
                        needRelax = 0f;
                        float rem2 = Mathf.Max(OutOfReach(RU, RL, RH, rightGrip), OutOfReach(LU, LL, LH, leftGrip));
                        if (rem2 > -ReachMargin)
                        {
                            needKnee = maxKnee;
                            needRelax = rem2 + ReachMargin;
                        }
                        else
                        {
                            float lo = 0f, hi = maxKnee;
                            for (int i = 0; i < 8; i++)
                            {
                                float mid = 0.5f * (lo + hi);
                                BendPose(hips, hipsLocal, axis, maxBack, mid);
                                if (Mathf.Max(OutOfReach(RU, RL, RH, rightGrip), OutOfReach(LU, LL, LH, leftGrip)) > -ReachMargin) lo = mid; else hi = mid;
                            }
                            needKnee = hi;
                        }
                    }
                }
            }

            if (!BendState.TryGetValue(a, out var st)) BendState[a] = st = new float[3];
            float smoothDt = Mathf.Max(Time.deltaTime, 0.001f);
            // BendSmooth is a rate per second with a floor of 1. At 60 fps a rate of 4 gives
            // kSmooth of about 0.064.
            float kSmooth = 1f - Mathf.Exp(-Mathf.Max(1f, ModSettings.BendSmooth.Value) * smoothDt);
            const float InK = 30f; // settling in tracks the hand; settling back stays gentle
            // Growing toward a larger need uses the rate 30, about 0.39 per frame at 60 fps;
            // shrinking uses kSmooth.
            float kBent = 1f - Mathf.Exp(-InK * smoothDt);
            st[0] = Mathf.Lerp(st[0], needBack, needBack > st[0] ? kBent : kSmooth);
            st[1] = Mathf.Lerp(st[1], needKnee, needKnee > st[1] ? kBent : kSmooth);
            float relaxTarget = needRelax > 0.01f ? 1f : 0f;
            // Relax rises quickly whenever the hands are more than 1 cm short, and falls back at
            // the slow rate of 1.5 per second.
            st[2] = Mathf.Lerp(st[2], relaxTarget, relaxTarget > st[2] ? kBent : 1f - Mathf.Exp(-1.5f * smoothDt));
            if (needRelax > 0.01f && ModSettings.DebugLog.Value && Time.time > _nextReachLog)
            {
                _nextReachLog = Time.time + 1f;
                ModLog.Info("Pump reach: still " + needRelax.ToString("0.00") + " m short with back bend " + needBack.ToString("0") + " deg, hip drop " + needKnee.ToString("0.00") + " m, hip relax " + st[2].ToString("0.00"));
            }

            // w scales only the applied pose, not the stored state. At w 0 the pose is upright and
            // the hip lock strength is zero as well.
            float backNow = st[0] * w, kneeNow = st[1] * w;
            BendPose(hips, hipsLocal, axis, backNow, kneeNow);
            // Records the written position so the check at the start of the next frame can tell
            // whether it was overwritten.
            hp[1] = hips.localPosition;
            for (int i = 0; i < 3; i++) if (BackBones[i] != null) PumpBones.End(BackBones[i]); // keep the settled back
            PumpBones.End(hips);                                                  // the hips keep their bent pose

            // Thresholds are 2 mm of hip movement or 0.2° of hip rotation.
            bool topChanged = (hips.position - hipsPos).sqrMagnitude > 4e-6f || Quaternion.Angle(hips.rotation, hipsRotBefore) > 0.2f;
            // Legs are solved again only when the hips dropped or moved. Otherwise the animator's
            // legs already stand on the recorded feet.
            if (hasLegs && (kneeNow > 0.002f || topChanged))
            {
                Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up);
                // If the player faces straight up or down, the flattened forward vanishes and
                // world forward is used for the knees.
                if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
                Leg(leftThigh, leftShin, leftFoot, rootL, rotL, fwd);
                Leg(rightThigh, rightShin, rightFoot, rootR, rotR, fwd);
            }
            if (hasLegs) { PumpBones.End(leftThigh); PumpBones.End(leftShin); PumpBones.End(leftFoot); PumpBones.End(rightThigh); PumpBones.End(rightShin); PumpBones.End(rightFoot); }
        }

        // Two-bone solve: the ankle goes back to where the animator had the foot, the knee bends toward
        // kneeDir, and the foot keeps its world rotation.
        private static void Leg(Transform U, Transform L, Transform F, Vector3 foot, Quaternion footRot, Vector3 kneeDir)
        {
            if (RuleLog.IsOn())
                ModLog.Every("HipRefState.Leg", 2d, string.Format("HipRefState.Leg(U={0}, L={1}, F={2}, foot={3}, footRot={4}, kneeDir={5})", U, L, F, foot, footRot, kneeDir));
            Vector3 A = U.position, B = L.position, C = F.position;
            float lenU = (B - A).magnitude, lenL = (C - B).magnitude;
            // Segments under 1 cm cannot give a usable angle, so the leg is left as it is.
            if (lenU < 0.01f || lenL < 0.01f)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("HipRefState.Leg:170", 2d, string.Format("HipRefState.Leg: returns (line 170) - inputs (U={0}, L={1}, F={2}, foot={3}, footRot={4}, kneeDir={5})", U, L, F, foot, footRot, kneeDir));
                return;
            }
            Vector3 toFoot = foot - A;
            // The distance is kept just under full extension so the knee angle stays defined.
            // Example: two 0.45 m segments and a foot 1.0 m away give d = 0.8991, a nearly
            // straight leg.
            float d = Mathf.Clamp(toFoot.magnitude, PalmBeyondWrist, (lenU + lenL) * 0.999f);
            Vector3 dir = toFoot.sqrMagnitude > 1e-8f ? toFoot.normalized : (C - A).normalized;
            Vector3 pole = Vector3.ProjectOnPlane(kneeDir, dir);
            // When kneeDir lies along the hip-to-foot line the bend plane is undefined, so the leg
            // is left as it is.
            if (pole.sqrMagnitude < 1e-6f)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("HipRefState.Leg:175", 2d, string.Format("HipRefState.Leg: returns (line 175) - inputs (U={0}, L={1}, F={2}, foot={3}, footRot={4}, kneeDir={5})", U, L, F, foot, footRot, kneeDir));
                return;
            }
            pole.Normalize();
            // Law of cosines for the angle at the hip. Example: both segments 0.45 m and d 0.6
            // give cosA ≈ 0.667 and sinA ≈ 0.745, which puts the knee 0.45 m out along that blend
            // of dir and pole.
            float cosA = Mathf.Clamp((lenU * lenU + d * d - lenL * lenL) / (2f * lenU * d), -1f, 1f);
            float sinA = Mathf.Sqrt(1f - cosA * cosA);
            Vector3 knee = A + (dir * cosA + pole * sinA) * lenU;
            Vector3 ankle = A + dir * d;
            U.rotation = Quaternion.FromToRotation(B - A, knee - A) * U.rotation;
            // Read only after the thigh turns, because the shin moves with its parent.
            Vector3 lp = L.position;
            L.rotation = Quaternion.FromToRotation(F.position - lp, ankle - lp) * L.rotation;
            // Turning the parents changed the foot's world rotation, so the recorded rotation is
            // set again.
            F.rotation = footRot;
        }

        // Forget the player's per-animator state and put the hips back where the animator had them
        // (all players when p is null); entries whose transform is gone are dropped too.
        public static void Release(Player p)
        {
            if (RuleLog.IsOn())
                ModLog.Every("HipRefState.Release", 2d, string.Format("HipRefState.Release(p={0})", p));
            // With p null, Prune removes only entries whose animator is destroyed; live animators
            // keep their state.
            Prune(BendState, p);
            Prune(HipRef, p);
            if (HipPos.Count == 0)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("HipRefState.Release:193", 2d, string.Format("HipRefState.Release: returns (line 193) - inputs (p={0})", p));
                return;
            }
            var dead = new List<Transform>();
            foreach (var kv in HipPos)
            {
                Transform t = kv.Key;
                // Unity's == reports destroyed transforms as null. The entry is still removed by
                // its key reference below.
                if (t == null) { dead.Add(t); continue; }
                if (p != null && !t.IsChildOf(p.transform)) continue;
                // The own position is restored only while the hips still hold what Apply last
                // wrote. A newer animator pose is left in place.
                if ((t.localPosition - kv.Value[1]).sqrMagnitude < 1e-8f) t.localPosition = kv.Value[0];
                dead.Add(t);
            }
            // Entries are removed after the loop because changing a Dictionary while enumerating
            // it throws.
            foreach (var t in dead) HipPos.Remove(t);
        }

        private static void Prune<T>(Dictionary<Animator, T> map, Player p)
        {
            if (RuleLog.IsOn())
                ModLog.Every("HipRefState.Prune", 2d, string.Format("HipRefState.Prune(map={0}, p={1})", map, p));
            if (map.Count == 0)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("HipRefState.Prune:209", 2d, string.Format("HipRefState.Prune: returns (line 209) - inputs (map={0}, p={1})", map, p));
                return;
            }
            var dead = new List<Animator>();
            foreach (var kv in map)
                if (kv.Key == null || (p != null && kv.Key.transform.IsChildOf(p.transform))) dead.Add(kv.Key);
            foreach (var a in dead) map.Remove(a);
        }
    }
}

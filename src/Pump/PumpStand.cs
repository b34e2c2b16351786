/*
 * Places a stand-point transform near a pump lever. Begin clears the automatic offsets, optionally
 * turns the point toward the lever, fixes the forward direction and places it; End clears the
 * offsets and puts the saved local position back. Apply always rebuilds the position from the
 * base, so repeated calls never pile up. AutoReach collects a shortfall during stroke phases and
 * spends it in the other phases, stepping the pad forward and raising it through Apply.
 */
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    // Where the player stands at the pump. The stand point can be turned to face the lever; its position
    // is the saved local base plus the tuned height, forward (toward the lever) and side offsets, plus
    // whatever AutoReach has added so far.
    internal sealed class PumpStand
    {
        private readonly Transform _point, _lever;
        /// <summary>
        /// Captured once at construction, so later writes by Apply never change the base.
        /// </summary>
        private readonly Vector3 _baseLocal;
        private readonly bool _baseKnown;

        /// <summary>
        /// Keeps world forward until Begin finds a horizontal direction to the lever.
        /// </summary>
        private UnityEngine.Vector3 _fwd = UnityEngine.Vector3.forward;  // direction the pad stands along (toward the lever)

        // AutoReach state: the need remembered while stroking, and the step and raise added so far.
        private float _pendingNeed;
        /// <summary>
        /// Metres added along _fwd and upward. Both are capped by settings and cleared by
        /// ResetAuto.
        /// </summary>
        private float _autoStep, _autoRaise;

        public PumpStand(Transform point, Transform lever)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(string.Format("PumpStand.PumpStand(point={0}, lever={1})", point, lever));
            _point = point; _lever = lever;
            if (point != null) { _baseLocal = point.localPosition; _baseKnown = true; }
        }

        // World position of the saved base: the saved local offset under the current parent (the
        // offset itself when there is no parent), or the point's own position with no saved base.
        private UnityEngine.Vector3 BaseWorld()
        {
            if (RuleLog.IsOn())
                ModLog.Every("PumpStand.BaseWorld", 2d, string.Format("PumpStand.BaseWorld: point={0}, base known={1}", _point != null, _baseKnown));
            if (_point == null)
            {
                UnityEngine.Vector3 none = UnityEngine.Vector3.zero;
                if (RuleLog.IsOn())
                    ModLog.Every("PumpStand.BaseWorld:29", 2d, string.Format("PumpStand.BaseWorld: returns {0} (line 29)", none));
                return none;
            }
            // The saved local offset under the parent follows the parent if it moves; without a
            // parent it is the world position itself. The point's own, possibly already shifted,
            // position is used only when no base was saved.
            UnityEngine.Vector3 world = !_baseKnown ? _point.position : _point.parent != null ? _point.parent.TransformPoint(_baseLocal) : _baseLocal;
            if (RuleLog.IsOn())
                ModLog.Every("PumpStand.BaseWorld:30", 2d, string.Format("PumpStand.BaseWorld: returns {0} (line 30)", world));
            return world;
        }

        public void Begin()
        {
            if (RuleLog.IsOn())
                ModLog.Every("PumpStand.Begin", 2d, string.Format("PumpStand.Begin: point={0}, face pump={1}", _point != null, ModSettings.FacePump.Value));
            if (ModSettings.FacePump.Value && _lever != null && _point != null)
            {
                // Face the lever, turned by StandYawOffset degrees.
                UnityEngine.Vector3 toLever = _lever.position - _point.position; toLever.y = 0f;
                // Skipped when the lever is within 1 cm horizontally of the point, where no yaw
                // can be derived.
                if (toLever.sqrMagnitude > 0.0001f)
                    _point.rotation = UnityEngine.Quaternion.LookRotation(toLever.normalized, UnityEngine.Vector3.up)
                        * UnityEngine.Quaternion.Euler(0f, ModSettings.StandYawOffset.Value, 0f);
            }
            // Cleared before placing, so a new session starts with no automatic step or raise.
            ResetAuto();
            if (_lever != null && _point != null)
            {
                // Stand along the horizontal direction from the base to the lever.
                UnityEngine.Vector3 toLev = _lever.position - BaseWorld(); toLev.y = 0f;
                if (toLev.sqrMagnitude > 0.0001f) _fwd = toLev.normalized;
            }
            Apply();
        }

        public void End() { ResetAuto(); Restore(); }

        private void ResetAuto() { _autoStep = 0f; _autoRaise = 0f; _pendingNeed = 0f; }

        public void Restore()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(string.Format("PumpStand.Restore: point={0}, base known={1}", _point != null, _baseKnown));
            // Without a saved base there is nothing to restore, and the point stays where it is.
            if (_point != null && _baseKnown) _point.localPosition = _baseLocal;
        }

        private void Apply()
        {
            if (RuleLog.IsOn())
                ModLog.Every("PumpStand.Apply", 2d, string.Format("PumpStand.Apply: point={0}, auto raise={1}", _point != null, _autoRaise));
            if (_point == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpStand.Apply:66", 2d, string.Format("PumpStand.Apply: returns (line 66) - when _point == null: _point={0}", _point));
                return;
            }
            // Example: with _fwd = (0, 0, 1), Cross(up, fwd) = (1, 0, 0).
            UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, _fwd); // right of the toward-lever direction
            float raise = ModSettings.StandHeight.Value + _autoRaise;
            _point.position = BaseWorld()
                            + UnityEngine.Vector3.up * raise
                            + _fwd * (ModSettings.StandForward.Value + _autoStep)
                            + side * ModSettings.StandSide.Value;
        }

        // Fed with how far the hands fall short. During Push, Pull and Cycle the largest need is only
        // remembered; in the other phases except Exit it is spent: the pad steps toward the lever and,
        // once MaxAutoStep is used up, rises up to MaxAutoRaise.
        public void AutoReach(float need, PumpPhase phase)
        {
            if (RuleLog.IsOn())
                ModLog.Every("PumpStand.AutoReach", 2d, string.Format("PumpStand.AutoReach(need={0}, phase={1})", need, phase));
            if (!ModSettings.AutoReach.Value || _point == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpStand.AutoReach:78", 2d, string.Format("PumpStand.AutoReach: returns (line 78) - inputs (need={0}, phase={1})", need, phase));
                return;
            }
            // Mid-stroke the pad never moves; only the largest need seen is kept.
            if (phase == PumpPhase.Push || phase == PumpPhase.Pull || phase == PumpPhase.Cycle)
            {
                if (need > _pendingNeed) _pendingNeed = need;
                if (RuleLog.IsOn())
                    ModLog.Every("PumpStand.AutoReach:82", 2d, string.Format("PumpStand.AutoReach: returns (line 82) - inputs (need={0}, phase={1})", need, phase));
                return;
            }
            if (phase == PumpPhase.Exit)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("PumpStand.AutoReach:84", 2d, string.Format("PumpStand.AutoReach: returns (line 84) - inputs (need={0}, phase={1})", need, phase));
                return;
            }
            // The current need and the remembered one are combined, and the larger is spent.
            need = UnityEngine.Mathf.Max(need, _pendingNeed);
            // A need of 5 mm or less is treated as met and the remembered need is dropped.
            if (need <= 0.005f)
            {
                _pendingNeed = 0f;
                if (RuleLog.IsOn())
                    ModLog.Every("PumpStand.AutoReach:86", 2d, string.Format("PumpStand.AutoReach: returns (line 86) - inputs (need={0}, phase={1})", need, phase));
                return;
            }
            // Example: at 60 fps this is about 8 mm per call.
            float allowed = UnityEngine.Mathf.Min(need, 0.5f * UnityEngine.Time.deltaTime); // closes 0.5 m a second
            float roomStep = ModSettings.MaxAutoStep.Value - _autoStep;
            float roomRaise = ModSettings.MaxAutoRaise.Value - _autoRaise;
            // Step first, then raise. Each add is clipped to its remaining room: with MaxAutoStep
            // 0.2 and _autoStep 0.195, only 0.005 is added and later calls go to the raise.
            if (roomStep > 0.001f) _autoStep += UnityEngine.Mathf.Min(allowed, roomStep);
            else if (roomRaise > 0.001f) _autoRaise += UnityEngine.Mathf.Min(allowed, roomRaise);
            else
            {
                _pendingNeed = 0f; // at the caps
                if (RuleLog.IsOn())
                    ModLog.Every("PumpStand.AutoReach:91", 2d, string.Format("PumpStand.AutoReach: returns (line 91) - inputs (need={0}, phase={1})", need, phase));
                return;
            }
            // The remembered need shrinks by the allowed amount even when less was actually added
            // near a cap.
            _pendingNeed = UnityEngine.Mathf.Max(0f, _pendingNeed - allowed);
            Apply();
        }
    }
}

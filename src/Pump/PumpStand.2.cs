using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// Standing position during pump mode, as three offsets: height off the platform at the
    /// lever’s end, push straight ahead, and side to side. The offsets ride on the attach
    /// point's original local position, so they never accumulate across pump sessions.
    /// </summary>
    internal sealed class PumpStand
    {
        private readonly Transform _point;
        private readonly Transform _lever;
        private readonly Vector3 _baseLocal;
        private readonly bool _baseKnown;
        private float _pendingNeed;
        private float _autoStep;
        private float _autoRaise;
        private Vector3 _fwd = Vector3.forward;

        public PumpStand(Transform point, Transform lever)
        {
            _point = point;
            _lever = lever;
            if (point != null)
            {
                _baseLocal = point.localPosition;
                _baseKnown = true;
            }
        }

        /// <summary>
        /// The attach point’s world position as the prefab handed it over — the fixed
        /// reference the stand offsets (and AutoReach’s trim) ride on.
        /// </summary>
        private Vector3 BaseWorld()
        {
            if (_point == null) return Vector3.zero;
            if (!_baseKnown) return _point.position;
            if (_point.parent == null) return _baseLocal;
            return _point.parent.TransformPoint(_baseLocal);
        }

        public void Begin()
        {
            if (ModSettings.FacePump.Value && _lever != null && _point != null)
            {
                Vector3 to = _lever.position - _point.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.0001f)
                    _point.rotation = Quaternion.LookRotation(to.normalized, Vector3.up)
                                      * Quaternion.Euler(0f, ModSettings.StandYawOffset.Value, 0f);
            }
            // The auto-trim steps describe the last pump, not this one.
            ResetAuto();
            if (_lever != null && _point != null)
            {
                // Forward direction from the unmoved attach point toward the lever.
                Vector3 fromPoint = _lever.position - BaseWorld();
                fromPoint.y = 0f;
                if (fromPoint.sqrMagnitude > 0.0001f) _fwd = fromPoint.normalized;
            }
            Apply();
        }

        public void End()
        {
            ResetAuto();
            Restore();
        }

        private void ResetAuto()
        {
            _autoStep = 0f;
            _autoRaise = 0f;
            _pendingNeed = 0f;
        }

        public void Restore()
        {
            if (_point != null && _baseKnown)
                _point.localPosition = _baseLocal;
        }

        /// <summary>
        /// Recomputes the character’s position. Called once at Begin, then again in
        /// <see cref="AutoReach"/> as auto-trim arrives during play.
        /// </summary>
        private void Apply()
        {
            if (_point == null) return;
            Vector3 side = Vector3.Cross(Vector3.up, _fwd);
            float h = ModSettings.StandHeight.Value + _autoRaise;
            _point.position = BaseWorld() + Vector3.up * h
                              + _fwd * (ModSettings.StandForward.Value + _autoStep)
                              + side * ModSettings.StandSide.Value;
        }

        /// <summary>
        /// Moves the stand position forward, and once that limit is used up upward, by however
        /// far the grips fell outside the arms’ reach during the last stroke, at up to 0.5 m/s
        /// and within the configured limits. Shortfalls under 5 mm are ignored.
        /// </summary>
        public void AutoReach(float need, PumpPhase phase)
        {
            if (!ModSettings.AutoReach.Value || _point == null)
                return;

            // During a stroke only the largest shortfall is remembered.
            if (phase == PumpPhase.Push || phase == PumpPhase.Pull || phase == PumpPhase.Cycle)
            {
                if (need > _pendingNeed) _pendingNeed = need;
                return;
            }

            // Nothing is trimmed while leaving pump mode.
            if (phase == PumpPhase.Exit)
                return;

            need = Mathf.Max(need, _pendingNeed);
            if (need <= 0.005f)
            {
                _pendingNeed = 0f;
                return;
            }

            float dt = Time.deltaTime;
            float store = Mathf.Min(need, 0.5f * dt);   // 50 cm/s
            float fw = ModSettings.MaxAutoStep.Value - _autoStep;
            float up = ModSettings.MaxAutoRaise.Value - _autoRaise;
            if (fw > 0.001f)
                _autoStep += Mathf.Min(store, fw);
            else if (up > 0.001f)
                _autoRaise += Mathf.Min(store, up);
            else
            {
                _pendingNeed = 0f;
                return;
            }
            _pendingNeed = Mathf.Max(0f, _pendingNeed - store);
            Apply();
        }
    }
}

/*
 * Replays another player's use of the pump on this client by reading the piece's shared data on
 * each Update. While a living remote player holds the lever, it copies the active and pumping
 * flags to the controller and the lever animator. It turns increases in the stroke, splash and
 * pump counters into stroke effects, a tar pour and the lever's "pump" trigger. Phase changes play
 * a matching clip on that player. When the lever is free, held locally or the holder is dead, End
 * resets all of this state.
 */
using DrainTarPit.Building;
using DrainTarPit.Drain;
using DrainTarPit.Effects;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    internal sealed class PumpObserver
    {
        private readonly PumpController _owner;
        private readonly ZNetView _nview;
        private readonly DtpPiece _piece;
        private readonly PumpLever _lever;
        private readonly Transform _fxPoint;

        public Player Remote { get; private set; }
        public PumpPhase RemotePhase { get; private set; }

        /// <summary>
        /// A value of -1 means no baseline has been read yet, so the first reading only records the
        /// counter and does not replay past events.
        /// </summary>
        private int _seenPhaseSeq = -1;
        private int _seenPumpSeq = -1;
        private int _seenStrokes = -1;
        private int _seenSplash = -1;

        public PumpObserver(PumpController owner, ZNetView nview, DtpPiece piece,
            PumpLever lever, Transform fxPoint)
        {
            _owner = owner;
            _nview = nview;
            _piece = piece;
            _lever = lever;
            _fxPoint = fxPoint;
        }

        public void ForgetRemote() { Remote = null; }

        public void Update()
        {
            if (PieceSetup.Headless) return;
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return;

            long holder = zdo.GetLong("DTP_user", 0L);
            Player me = Player.m_localPlayer;
            if (holder == 0L || (me != null && holder == me.GetPlayerID())
                || !PumpZdo.IsAlive(holder))
            {
                // End runs only when there is something to undo, so an idle pump does not reset
                // itself every frame.
                if (Remote != null || _seenPhaseSeq != -1 || _owner.IsActive) End();
                return;
            }

            Player remote = Player.GetPlayer(holder);
            // When the holder changes, the old player's animation is released and the phase is
            // replayed for the new one.
            if (remote != Remote)
            {
                if (Remote != null) PlayerPumpAnimations.Release(Remote);
                Remote = remote;
                _seenPhaseSeq = -1;
            }

            _owner.MirrorActive(zdo.GetBool("DTP_active", false));
            _lever.Set("pumping", zdo.GetBool("DTP_pumping", false));

            PumpLiquid style = (PumpLiquid)zdo.GetInt("DTP_pumpLiquid", (int)PumpLiquid.Tar);
            int strokes = zdo.GetInt("DTP_strokes", 0);
            // For example, if the first read is 7 it is stored with no effect, and a later 8 plays
            // one stroke; several increases between two reads still play only one stroke.
            if (_seenStrokes == -1) _seenStrokes = strokes;
            else if (strokes != _seenStrokes)
            {
                _seenStrokes = strokes;
                // Stroke timing follows the last phase that was replayed, not the current stored
                // phase.
                PumpFx.StrokeTiming t = RemotePhase == PumpPhase.Cycle
                    ? PumpClips.CycleTiming(0.1f) : PumpClips.TapTiming();
                PumpFx.Stroke(_fxPoint, t);
                TarFlow.Stroke(_piece, true, style);
            }

            int splashSeq = zdo.GetInt("DTP_splashSeq", 0);
            if (_seenSplash == -1) _seenSplash = splashSeq;
            else if (splashSeq != _seenSplash)
            {
                _seenSplash = splashSeq;
                Vector3 nozzle = zdo.GetVec3("DTP_nozzle", Vector3.zero);
                // A zero nozzle position is treated as unset, and the pour is skipped.
                if (nozzle != Vector3.zero)
                    PumpFx.PourWhenArrives(_piece, nozzle,
                        zdo.GetVec3("DTP_nozzleDir", Vector3.down),
                        zdo.GetFloat("DTP_splashVol", 1f), null, style);
            }

            int pumpSeq = zdo.GetInt("DTP_pumpSeq", 0);
            if (_seenPumpSeq == -1) _seenPumpSeq = pumpSeq;
            else if (pumpSeq != _seenPumpSeq)
            {
                _seenPumpSeq = pumpSeq;
                _lever.Set("pump", true);
            }

            int phaseSeq = zdo.GetInt("DTP_phaseSeq", 0);
            // The seen sequence only moves forward once animations are ready, so a phase missed
            // before detection is retried on the next Update.
            if (Remote != null && phaseSeq != _seenPhaseSeq)
            {
                // Watch the remote pumper's take-off from the moment their controller shows.
                if (!PlayerPumpAnimations.Ready) PlayerPumpAnimations.TryDetect(Remote);
                if (PlayerPumpAnimations.Ready)
                {
                    RemotePhase = (PumpPhase)zdo.GetInt("DTP_phase", 0);
                    string clip = PumpClips.ClipOf(RemotePhase);
                    if (clip != null) PlayerPumpAnimations.Play(Remote, clip);
                    _seenPhaseSeq = phaseSeq;
                }
            }
        }

        private void End()
        {
            if (Remote != null) PlayerPumpAnimations.Release(Remote);
            Remote = null;
            _seenPhaseSeq = -1;
            _seenPumpSeq = -1;
            _seenStrokes = -1;
            _seenSplash = -1;
            RemotePhase = PumpPhase.None;
            // Also clears the controller's IK weight and lever state so no remote pose is left
            // behind.
            _owner.ResetIkWeight();
            _lever.Set("pumping", false);
            _owner.MirrorActive(false);
        }
    }
}

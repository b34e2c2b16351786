/*
 * Polls the pump's ZDO each frame and, while another live player holds the user record, mirrors
 * their session locally: active state, lever pose, strokes, pours and animation clips. Each
 * replicated counter has a _seen field that starts at -1. The first read only stores the current
 * value, so nothing that happened before this client started watching is replayed, and each later
 * change triggers one replay. When the record is empty, belongs to the local player or is stale,
 * End releases the remote player's animation and resets every counter to -1.
 */
using DrainTarPit.Core;
using DrainTarPit.Effects;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    // Client side of a remote mount. Plays the remote player's clips,
    // drives the lever handle, and re-creates the stroke / pour bursts
    // for the effects flagged in the replicated ZDO.
    internal sealed class PumpObserver
    {
        private readonly PumpController _owner;
        private readonly ZNetView _nview;
        private readonly Building.DtpPiece _piece;
        private readonly PumpLever _lever;
        private readonly UnityEngine.Transform _fxPoint;

        // The other player mounted here, or null.
        public Player Remote { get; private set; }

        // What that player is doing, read from the replicated phase and
        // re-posed here.
        public PumpPhase RemotePhase { get; private set; }

        /// <summary>
        /// -1 means no baseline yet; _seenPhaseSeq at -1 also tells Update there is nothing left
        /// for End to undo.
        /// </summary>
        private int _seenPhaseSeq = -1;
        private int _seenPumpSeq = -1;
        private int _seenStrokes = -1;
        private int _seenSplash = -1;

        public PumpObserver(PumpController owner, ZNetView nview, Building.DtpPiece piece, PumpLever lever, UnityEngine.Transform fxPoint)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PumpObserver.PumpObserver(owner={owner}, nview={nview}, piece={piece}, lever={lever}, fxPoint={fxPoint})");
            _owner = owner;
            _nview = nview;
            _piece = piece;
            _lever = lever;
            _fxPoint = fxPoint;
        }

        // Drops the remote player reference.
        public void ForgetRemote()
        {
            Remote = null;
        }

        public void Update()
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpObserver.Update", 2, $"PumpObserver.Update: headless={Building.PieceSetup.Headless}, remote={Remote != null}");

            // Nothing is mirrored on a headless instance.
            if (Building.PieceSetup.Headless)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpObserver.Update:37", 2, $"PumpObserver.Update: returns (line 37) - when PieceSetup.Headless: PieceSetup.Headless={Building.PieceSetup.Headless}");
                return;
            }

            var z = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (z == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpObserver.Update:39", 2, $"PumpObserver.Update: returns (line 39) - when z == null: z={z}");
                return;
            }

            var user = z.GetLong("DTP_user", 0L);
            var local = Player.m_localPlayer;
            // Same free, own and stale test as OccupiedByOther, so the local player's own session
            // is never treated as remote.
            var live = !(user == 0L || (local != null && user == local.GetPlayerID())) && PumpZdo.IsAlive(user);

            if (!live)
            {
                // End runs only when something is left to undo, so an idle pump doesn't reset the
                // lever and IK on every frame.
                if (Remote != null || _seenPhaseSeq != -1 || _seenStrokes != -1)
                {
                    End();
                }
                if (RuleLog.IsOn()) ModLog.Every("PumpObserver.Update:43", 2, $"PumpObserver.Update: returns (line 43) - when Remote != null || _seenPhaseSeq != -1 || _seenStrokes != -1: Remote={Remote}, _seenPhaseSeq={_seenPhaseSeq}, _seenStrokes={_seenStrokes}");
                return;
            }

            var actor = Player.GetPlayer(user);
            // A change of operator releases the old one's animation and resets _seenPhaseSeq, so
            // the new operator's current clip plays at once.
            if (actor != Remote)
            {
                if (Remote != null)
                {
                    PlayerPumpAnimations.Release(Remote);
                }
                Remote = actor;
                _seenPhaseSeq = -1;
            }

            _owner.MirrorActive(z.GetBool("DTP_active", false));
            _lever.Set("pumping", z.GetBool("DTP_pumping", false));

            // Strokes are played here from the synced counter, with the
            // liquid they were drawn from so they keep that liquid's look.
            var liquid = (Drain.PumpLiquid)z.GetInt("DTP_pumpLiquid", (int)Drain.PumpLiquid.Tar);

            var strokes = z.GetInt("DTP_strokes", 0);
            // Example: joining while the counter reads 12 only stores 12, and a later 13 plays one
            // stroke; a jump from 13 to 15 between two polls also plays only one.
            if (_seenStrokes == -1)
            {
                _seenStrokes = strokes;
            }
            else if (strokes != _seenStrokes)
            {
                _seenStrokes = strokes;
                // A remote operator's stroke timing follows their replicated
                // phase: a cycle uses the cycle timing, anything else the
                // tap timing.
                var timing = RemotePhase == PumpPhase.Cycle
                    ? PumpClips.CycleTiming(0.1f)
                    : PumpClips.TapTiming();
                PumpFx.Stroke(_fxPoint, timing);

                TarFlow.Stroke(_piece, true, liquid);
            }

            var splashSeq = z.GetInt("DTP_splashSeq", 0);
            if (_seenSplash == -1)
            {
                _seenSplash = splashSeq;
            }
            else if (splashSeq != _seenSplash)
            {
                _seenSplash = splashSeq;
                var nozzle = z.GetVec3("DTP_nozzle", Vector3.zero);
                // A zero nozzle position is treated as unset, and no pour is shown.
                if (nozzle != Vector3.zero)
                {
                    // Only the visuals of the pour are re-made here.
                    PumpFx.PourWhenArrives(_piece, nozzle, z.GetVec3("DTP_nozzleDir", Vector3.down), z.GetFloat("DTP_splashVol", 1f), null, liquid);
                }
            }

            var pumpSeq = z.GetInt("DTP_pumpSeq", 0);
            if (_seenPumpSeq == -1)
            {
                _seenPumpSeq = pumpSeq;
            }
            else if (pumpSeq != _seenPumpSeq)
            {
                _seenPumpSeq = pumpSeq;
                // Pressed by the remote operator, not this client, so it
                // must be animated here or it would never move.
                _lever.Set("pump", true);
            }

            var seq = z.GetInt("DTP_phaseSeq", 0);
            // Remote is null when Player.GetPlayer found no player for the ID, and the clip then
            // waits until one is found.
            if (Remote != null && seq != _seenPhaseSeq)
            {
                if (!PlayerPumpAnimations.Ready)
                {
                    PlayerPumpAnimations.TryDetect(Remote);
                }

                // If animations can't be detected yet, _seenPhaseSeq stays unchanged and the same
                // phase is tried again next frame.
                if (PlayerPumpAnimations.Ready)
                {
                    RemotePhase = (PumpPhase)z.GetInt("DTP_phase", (int)PumpPhase.None);
                    var clip = PumpClips.ClipOf(RemotePhase);
                    if (clip != null)
                    {
                        PlayerPumpAnimations.Play(Remote, clip);
                    }

                    _seenPhaseSeq = seq;
                }
            }
        }

        /// <summary>
        /// Puts the observer back into the no-baseline state and returns the lever, IK weight and
        /// active mirror to idle, so a later operator starts fresh.
        /// </summary>
        private void End()
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpObserver.End", 2, $"PumpObserver.End: remote={Remote != null}");

            if (Remote != null)
            {
                PlayerPumpAnimations.Release(Remote);
            }
            Remote = null;
            _seenPhaseSeq = -1;
            _seenPumpSeq = -1;
            _seenStrokes = -1;
            _seenSplash = -1;
            RemotePhase = PumpPhase.None;
            _owner.ResetIkWeight();
            _lever.Set("pumping", false);
            _owner.MirrorActive(false);
        }
    }
}

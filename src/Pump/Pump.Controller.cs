/*
 * Runs a hand pump that a player mounts and works, either one stroke per press or continuously
 * while Use is held. Interact either asks the net helper for the mount or routes presses to the
 * mounted user, and Mount attaches the player and enters the Enter phase. While a local user is
 * mounted, Update drives a phase machine (Enter, Idle, Push, Pull, Cycle, Exit), and each started
 * phase is written to the shared ZDO. Without a local user, Update hands the animation to the
 * observer, which mirrors that ZDO. LateUpdate then bends the hands onto the handle for whichever
 * player is shown. The static Users map ties each mounted player to one pump, and every exit path
 * ends in OnDetached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Common = KydlCore.Common;
using HarmonyLib;
using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// In Unity a higher execution order runs later, so Update and LateUpdate here run after
    /// scripts with the default order of 0 in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class PumpController : MonoBehaviour, Hoverable, Interactable
    {
        // How far ahead of a cycle loop's end the next loop is decided; also the
        // shortest phase length and the attach offset height.
        private const float CycleLead = 0.1f;

        // --- animation ---
        private PumpLever _lever;
        // --- stand registration ---
        private PumpStand _stand;
        // --- shared ZDO (user, phase, flags) ---
        private PumpMountNet _net;
        // --- the animation every client shows (local user or ZDO mirror) ---
        private PumpObserver _observer;
        /// <summary>
        /// Supplies ownership for the stroke counter and is handed to the net, observer and stroke
        /// helpers.
        /// </summary>
        private ZNetView _nview;
        /// <summary>
        /// Passed to the stroke and hover helpers with the network view.
        /// </summary>
        private Building.DtpPiece _piece;

        // --- pump state ---
        private bool _active;

        // --- the interacting player (authoritative while attached) ---
        private Player _user;
        /// <summary>
        /// True from a successful Mount until OnDetached, and guards every user-only path. InUse
        /// also requires _user to still compare as non-null.
        /// </summary>
        private bool _hasUser;
        /// <summary>
        /// The current phase. SetPhase only records it, and StartPhase runs it later.
        /// </summary>
        private PumpPhase _phase;
        /// <summary>
        /// False means the phase was set but StartPhase has not run yet. UserUpdate starts it at
        /// the end of the frame.
        /// </summary>
        private bool _phaseStarted;
        /// <summary>
        /// The time the started phase ends. It is 0 when there is no clip, so the phase ends at the
        /// next check, and float.MaxValue for the open-ended Idle and Cycle phases.
        /// </summary>
        private float _phaseEnd;
        /// <summary>
        /// Set only while FinishExit calls AttachStop, so AllowAttachStop lets that detach through
        /// instead of deferring it.
        /// </summary>
        private bool _forceStop;
        /// <summary>
        /// Set first in OnDestroy so that AllowAttachStop never defers a detach during teardown.
        /// </summary>
        private bool _destroying;
        /// <summary>
        /// Once set, Use is ignored, holds stop counting, and Idle moves to Exit.
        /// </summary>
        private bool _exitRequested;
        /// <summary>
        /// The frame of the mount, used by Interact to swallow the press that caused it.
        /// </summary>
        private int _mountFrame;

        // continuous pumping (hold Use)
        private float _holdStart = -1f;
        /// <summary>
        /// Set by ReadHold after Use has been held past the threshold. Idle starts a cycle from it,
        /// and the cycle check keeps looping while it stays true.
        /// </summary>
        private bool _wantCycle;
        /// <summary>
        /// Stops a hold from arming a cycle until Use is released. It is set on mount and whenever
        /// a cycle is stopped or refused.
        /// </summary>
        private bool _blockCycle;
        /// <summary>
        /// The deadline for a press made while busy. Idle strokes only if it is reached before this
        /// time, and 0 means nothing is queued.
        /// </summary>
        private float _queuedUntil;
        /// <summary>
        /// Paces strokes when no clip set is available. Presses before this time are ignored.
        /// </summary>
        private float _noClipStrokeReadyAt;
        /// <summary>
        /// The length of one loop of the cycle clip, or the configured stroke seconds when the clip
        /// is too short.
        /// </summary>
        private float _cycleLen;
        /// <summary>
        /// The time of the next keep-or-stop decision, CycleLead before the current loop ends.
        /// </summary>
        private float _cycleCheckAt;
        /// <summary>
        /// Set once the cycle has decided to stop, so the decision is not made again while the last
        /// loop finishes.
        /// </summary>
        private bool _cycleStopping;

        // --- effects + hand IK ---
        private Transform _fxPoint;
        /// <summary>
        /// The hand IK blend from 0 to 1. LateUpdate moves it toward its target each frame.
        /// </summary>
        private float _ikWeight;
        /// <summary>
        /// The player whose hands were last bent, kept so ReleaseIk can undo it even if the shown
        /// player changes.
        /// </summary>
        private Player _ikPlayer;

        /// <summary>
        /// Shared by every pump. Mount adds the player and OnDetached removes them. Because Mount
        /// assigns with the indexer, a second mount by the same player overwrites the entry instead
        /// of throwing.
        /// </summary>
        private static readonly Dictionary<Player, PumpController> Users = new Dictionary<Player, PumpController>();
        /// <summary>
        /// Reads Player's private m_attachPoint through Harmony reflection. UserUpdate compares it
        /// with StandPoint to notice the player being attached to something else.
        /// </summary>
        private static readonly FieldInfo FAttachPoint = AccessTools.Field(typeof(Player), "m_attachPoint");

        /// <summary>
        /// Null when the prefab has no stand_point child. Interact then falls back to
        /// toggle-and-stroke without mounting.
        /// </summary>
        public Transform StandPoint { get; private set; }
        public Transform InteractPoint { get; private set; }
        public bool IsActive => _active;
        public bool InUse => _hasUser && _user != null;

        // The pump the player is currently mounted on (or null).
        public static PumpController For(Player p)
        {
            // Returns null both for a null player and for a player not in Users.
            return p != null && Users.TryGetValue(p, out PumpController c) ? c : null;
        }

        /// <summary>
        /// Builds the helpers once and passes them the transforms and components they share, so the
        /// lever, net, stand and observer all work on the same animator and network view.
        /// </summary>
        private void Awake()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Verbose("PumpController.Awake: pump " + name);
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Building.DtpPiece>();

            // Found by name anywhere under the pump. fx_outlet falls back to the pump root so the
            // effect point is never null.
            StandPoint = PumpUtil.FindDeep(transform, "stand_point");
            InteractPoint = PumpUtil.FindDeep(transform, "interact_point");
            _fxPoint = PumpUtil.FindDeep(transform, "fx_outlet") ?? transform;
            // The true argument also finds an Animator on an inactive child.
            _lever = new PumpLever(GetComponentInChildren<Animator>(true));
            _stand = new PumpStand(StandPoint, InteractPoint);
            _net = new PumpMountNet(this, _nview);
            _observer = new PumpObserver(this, _nview, _piece, _lever, _fxPoint);
        }

        /// <summary>
        /// Registers the net helper once, after every Awake has run and before the first Update.
        /// </summary>
        private void Start()
        {
            _net.Register();
        }

        /// <summary>
        /// May be null, and DescribeState checks for that.
        /// </summary>
        private ZDO Zdo => _net.Zdo;

        // --- public phase drivers -------------------------------------------------

        // Power: starts and stops the machine. Owner writes, everyone mirrors.
        public void SetActive(bool on)
        {
            // The local field and animator change on every call. Only the ZDO write is handed
            // _hasUser, so the same call serves the mounted user and the fallback path.
            _active = on;
            _lever.Set("active", on);
            _net.WriteFlag("DTP_active", on, _hasUser);
        }

        // Continuous pumping motion while a cycle runs.
        public void SetPumping(bool on)
        {
            _lever.Set("pumping", on);
            _net.WriteFlag("DTP_pumping", on, _hasUser);
        }

        // A single pump stroke; the owner counts it in the ZDO so observers replay it.
        public void Stroke()
        {
            // The lever trigger always fires locally. The counter moves only when this client has
            // a mounted user and owns the ZDO, for example from 4 to 5, so the changed value lets
            // other clients replay one stroke.
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.Stroke", 2.0, $"PumpController.Stroke: has user={_hasUser}, phase={_phase}");
            _lever.Set("pump", true);
            ZDO zdo = Zdo;
            if (_hasUser && zdo != null && _nview.IsOwner())
                zdo.Set("DTP_pumpSeq", zdo.GetInt("DTP_pumpSeq", 0) + 1);
        }

        // Mirror the power state locally without writing it to the ZDO.
        internal void MirrorActive(bool on)
        {
            // OnDetached uses this to power down locally without writing a flag to the ZDO.
            _active = on;
            _lever.Set("active", on);
        }

        internal void ResetIkWeight() => _ikWeight = 0f;

        // --- debug inspectors -----------------------------------------------------

        public string DescribeState()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Verbose("PumpController.DescribeState: pump " + name);
            // Reports the shared ZDO values rather than the local fields, except for the last two
            // entries. The phase is cast back from its stored int.
            ZDO z = Zdo;
            if (z == null)
            {
                if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.DescribeState: returns \"no ZDO\" (line 105) - pump {name}, zdo={z != null}");
                return "no ZDO";
            }
            return "user=" + z.GetLong("DTP_user", 0L) + " (" + z.GetString("DTP_userName", "") + ")"
                   + " owner=" + _nview.IsOwner()
                   + " phase=" + (PumpPhase)z.GetInt("DTP_phase", 0) + "#" + z.GetInt("DTP_phaseSeq", 0)
                   + " active=" + z.GetBool("DTP_active", false) + " pumping=" + z.GetBool("DTP_pumping", false)
                   + " strokes=" + z.GetInt("DTP_strokes", 0)
                   + " local: hasUser=" + _hasUser + " observing=" + (_observer.Remote != null);
        }

        public string DescribeAnimator() => _lever.Describe();

        // --- Hoverable ---
        private string _hoverDesc;
        /// <summary>
        /// Kept across calls together with _hoverDesc and passed by ref, so PumpHover.Text can
        /// update both.
        /// </summary>
        private float _hoverDescAt;

        public string GetHoverName() => Common.Loc.T("dtp_hand_pump");
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.GetHoverText: pump {name}, has user={_hasUser}");
            // The third argument is true only when the local player is this pump's mounted user.
            return PumpHover.Text(_active, StandPoint, InUse && _user == Player.m_localPlayer,
                _net.Pending, _net.OccupiedByOther(Player.m_localPlayer), _nview, _piece,
                ref _hoverDesc, ref _hoverDescAt);
        }

        // --- Interactable ---

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-repeat calls are refused here. Continuous pumping reads the button directly in
            // ReadHold instead.
            if (hold) { if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.Interact: returns false (line 126) - inputs (user={user}, hold={hold}, alt={alt})"); return false; }
            Player player = user as Player;

            // With the mod switched off, the press only shows a message and is not consumed.
            if (!ModSettings.On)
            {
                if (player != null) player.Message(MessageHud.MessageType.Center, Common.Loc.T("dtp_mod_off"));
                Common.ModLog.Verbose($"Pump: E ignored, [General] Enable Mod is off (mod on={ModSettings.On})");
                return false;
            }
            // Without a stand there is nothing to mount - fall back to the classic
            // toggle / stroke behaviour.
            if (StandPoint == null || player == null)
            {
                // The fallback: alt powers off, the first plain press powers on, and later presses
                // try a stroke. The press counts as handled even if the stroke fails.
                if (StandPoint == null) Common.ModLog.Warn("Pump: prefab " + name + " has no 'stand_point' - mounting disabled.");
                if (alt) { if (_active) SetActive(false); }
                else if (!_active) SetActive(true);
                else if (TryStroke(user)) Stroke();
                if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.Interact: returns true (line 135) - inputs (user={user}, hold={hold}, alt={alt})"); return true;
            }

            // Nobody is mounted on this client, so this press can only ask for the mount.
            if (!InUse)
            {
                // Alt, or a mount request still waiting for an answer, swallows the press so a
                // second request is not sent.
                if (alt || _net.Pending) { if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.Interact: returns true (line 139) - inputs (user={user}, hold={hold}, alt={alt})"); return true; }
                // Returns the other user's name, or null when the stand is free for this player.
                string other = _net.OccupiedByOther(player);
                if (other != null) { Tell(player, Common.Loc.T("dtp_msg_in_use_by", other)); if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.Interact: returns true (line 141) - inputs (user={user}, hold={hold}, alt={alt})"); return true; }
                _net.RequestMount(player);
                if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.Interact: returns true (line 143) - inputs (user={user}, hold={hold}, alt={alt})"); return true;
            }

            // Someone else is mounted on this client, so this player is only told the pump is
            // busy.
            if (player != _user) { Tell(user, Common.Loc.T("dtp_msg_in_use")); if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.Interact: returns true (line 145) - inputs (user={user}, hold={hold}, alt={alt})"); return true; }
            // With Mount on frame 100, presses on frames 100 and 101 are dropped, and the first
            // one handled arrives on frame 102.
            if (Time.frameCount <= _mountFrame + 1) { if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.Interact: returns true (line 146) - inputs (user={user}, hold={hold}, alt={alt})"); return true; } // the press registered by Mount() itself
            // Alt starts the exit sequence, and Use strokes or queues.
            if (alt) RequestExit();
            else OnUsePressed();
            if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.Interact: returns true (line 148) - inputs (user={user}, hold={hold}, alt={alt})");
            return true;
        }

        /// <summary>
        /// Items cannot be used on the pump.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // --- mounting the stand ---

        internal bool Mount(Player p)
        {
            // Refused before the stand is touched, so nothing needs restoring.
            if (p.IsAttached()) { Tell(p, Common.Loc.T("dtp_msg_cant_use")); Common.ModLog.Info("Pump: mount refused, player " + p.GetPlayerName() + " is already attached to something"); return false; }
            if (p.IsEncumbered()) { Tell(p, Common.Loc.T("dtp_msg_too_heavy")); return false; }

            // The stand is prepared before attaching and restored if the attach does not take.
            _stand.Begin();
            PlayerPumpAnimations.BeginDetect(p);
            // The stand is the attach point, and the vertical offset is CycleLead, 0.1.
            p.AttachStart(StandPoint, gameObject, true, false, false,
                ModSettings.AttachBool.Value, new Vector3(0f, CycleLead, 0f), null);

            // AttachStart can leave the player unattached, and only IsAttached afterwards tells
            // us.
            if (!p.IsAttached())
            {
                Common.ModLog.Warn("Pump: AttachStart did not attach the player " + p.GetPlayerName() + ".");
                _stand.Restore();
                return false;
            }

            _user = p;
            _hasUser = true;
            // The player is registered before the phase starts, so For(p) finds this pump at once.
            Users[p] = this;
            _mountFrame = Time.frameCount;
            _exitRequested = false;
            _wantCycle = false;
            _cycleStopping = false;
            _queuedUntil = 0f;
            _noClipStrokeReadyAt = 0f;
            _ikWeight = 0f;
            // A player mounted locally takes over from any remote player the observer was showing.
            _observer.ForgetRemote();
            _holdStart = -1f;
            _blockCycle = true;            // require a fresh press of Use to start the cycle

            // Only recorded here. The next UserUpdate starts Enter, which powers the pump on.
            SetPhase(PumpPhase.Enter);
            Common.ModLog.Info("Pump: " + p.GetPlayerName() + " mounted the pump (attach bool '" + ModSettings.AttachBool.Value + "', clips ready: " + PlayerPumpAnimations.Ready + ")");
            return true;
        }

        /// <summary>
        /// Clearing the cycle wish and the queued press leaves Idle only the exit to take. A cycle
        /// already running stops at its next check.
        /// </summary>
        private void RequestExit()
        {
            if (!_hasUser) return;
            _exitRequested = true;
            _wantCycle = false;
            _queuedUntil = 0f;
        }

        // --- Character hooks ---------------------------------------------------------

        // Asked before the player is detached: instead of detaching at once, start the
        // exit clip when it can be played.
        public bool AllowAttachStop()
        {
            // The detach goes ahead at once during FinishExit, with no user, or during teardown.
            if (_forceStop || !_hasUser || _destroying) { if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.AllowAttachStop:179", 2.0, $"PumpController.AllowAttachStop: returns true (line 179) - when _forceStop || !_hasUser || _destroying: _forceStop={_forceStop}, _hasUser={_hasUser}, _destroying={_destroying}"); return true; }
            if (_user == null || _user.IsDead()) { if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.AllowAttachStop:180", 2.0, $"PumpController.AllowAttachStop: returns true (line 180) - when _user == null || _user.IsDead(): _user={_user}"); return true; }
            // Without the clip set there is no Exit clip, so stepping off is immediate.
            if (!PlayerPumpAnimations.Ready)
            {
                Common.ModLog.Info($"Pump: stepping off without the Exit clip (attach clip was never detected, clips ready={PlayerPumpAnimations.Ready})");
                return true;
            }
            // Otherwise the detach is refused, and UserUpdate reaches Exit through Idle. When
            // Exit's clip ends, FinishExit detaches the player.
            RequestExit();
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.AllowAttachStop:183", 2.0, $"PumpController.AllowAttachStop: returns false (line 183) - phase={_phase}, exit requested={_exitRequested}");
            return false; // keep attached until the Exit clip has played
        }

        /// <summary>
        /// Clears all user state before releasing anything. Because of the _hasUser guard, a second
        /// call returns at once.
        /// </summary>
        public void OnDetached()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.OnDetached", 2.0, $"PumpController.OnDetached: has user={_hasUser}, phase={_phase}");
            if (!_hasUser) { if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.OnDetached:190", 2.0, $"PumpController.OnDetached: returns (line 190) - when !_hasUser: _hasUser={_hasUser}"); return; }
            Player p = _user;
            _hasUser = false;
            _user = null;
            _phase = PumpPhase.None;
            _phaseStarted = false;
            _exitRequested = false;
            _wantCycle = false;
            _cycleStopping = false;
            _ikWeight = 0f;
            _holdStart = -1f;
            // A destroyed player compares equal to null, yet his entry still has to go.
            if (!ReferenceEquals(p, null))
            {
                Users.Remove(p);
                if (p != null) PlayerPumpAnimations.Release(p);
            }
            // The stand, the net claim and the animator flags are released after the Users entry,
            // so the pump is free again.
            _stand.End();

            _net.Release();
            _lever.Set("pumping", false);
            // Power is cleared only locally. The ZDO flag is not written from here.
            MirrorActive(false);
        }

        /// <summary>
        /// Forces the detach through the AllowAttachStop hook and always runs OnDetached
        /// afterwards, even if AttachStop throws.
        /// </summary>
        private void FinishExit()
        {
            Player p = _user;
            _forceStop = true;
            try
            {
                if (p != null && p.IsAttached()) p.AttachStop();
            }
            catch (Exception ex)
            {
                Common.ModLog.Warn("Pump: AttachStop failed (" + ex.GetType().Name + "), releasing the player anyway");
            }
            finally
            {
                // Reset in finally so a throwing AttachStop cannot leave later detaches always
                // allowed.
                _forceStop = false;
            }
            OnDetached();
        }

        // The player got hurt: step off the pump immediately.
        public void OnUserDamaged()
        {
            // A hit skips the Exit clip entirely and detaches at once.
            if (!_hasUser) { if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.OnUserDamaged:214", 2.0, $"PumpController.OnUserDamaged: returns (line 214) - when !_hasUser: _hasUser={_hasUser}"); return; }
            Common.ModLog.Info("Pump: player was hit - stepping off (phase=" + _phase + ")");
            FinishExit();
        }

        // --- phases -------------------------------------------------------------

        private void OnDestroy()
        {
            // A local user is detached, otherwise a remote player the observer is animating is
            // released. Errors here are only logged.
            _destroying = true;
            try
            {
                if (_hasUser) FinishExit();
                else if (_observer != null && _observer.Remote != null)
                    PlayerPumpAnimations.Release(_observer.Remote);
            }
            catch (Exception ex) { Common.ModLog.Verbose($"Pump: cleanup on destroy skipped ({ex.GetType().Name})"); }
        }

        /// <summary>
        /// Presses are ignored once exit is requested and during Exit or Cycle. A running cycle is
        /// controlled only by the hold.
        /// </summary>
        private void OnUsePressed()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.OnUsePressed: phase={_phase}, exit requested={_exitRequested}");
            if (_exitRequested || _phase == PumpPhase.Exit || _phase == PumpPhase.Cycle) { if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.OnUsePressed: returns (line 239) - when _exitRequested || _phase == PumpPhase.Exit || _phase == PumpPhase.Cycle: _exitRequested={_exitRequested}, _phase={_phase}, PumpPhase.Exit={PumpPhase.Exit}, PumpPhase.Cycle={PumpPhase.Cycle}"); return; }

            // Without the clip set only the pump itself responds, paced by the
            // stroke length.
            if (!PlayerPumpAnimations.Ready)
            {
                // A press at t=10 with a stroke length of 1.2 blocks presses until 11.2. The timer
                // is set only if the stroke succeeded.
                if (Time.time < _noClipStrokeReadyAt)
                {
                    if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.OnUsePressed: returns (line 242) - when Time.time < _noClipStrokeReadyAt: Time.time={Time.time}, _noClipStrokeReadyAt={_noClipStrokeReadyAt}");
                    return;
                }
                if (TryStroke(_user))
                {
                    Stroke();
                    _noClipStrokeReadyAt = Time.time + PumpClips.StrokeLength();
                }
                if (Core.RuleLog.IsOn()) Common.ModLog.Verbose($"PumpController.OnUsePressed: returns (line 244) - phase={_phase}, exit requested={_exitRequested}");
                return;
            }

            // From Idle a successful stroke enters Push. In any other phase the press waits up to
            // 0.6 s: pressed at 5.0 during Pull, it strokes if Idle comes by 5.6 and is dropped
            // otherwise.
            if (_phase == PumpPhase.Idle)
            {
                if (TryStroke(_user)) SetPhase(PumpPhase.Push);
            }
            else
            {
                // Busy: remember the press and pump as soon as the stand is free.
                _queuedUntil = Time.time + 0.6f;
            }
        }

        // Hold Use to pump continuously: after the hold threshold the pump cycles
        // until the button is released.
        private void ReadHold()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.ReadHold", 2.0, $"PumpController.ReadHold: hold started at {_holdStart}, wants cycle={_wantCycle}");
            // Only the local mounted player's input counts. Otherwise any hold in progress is
            // forgotten.
            if (_user != Player.m_localPlayer || !PumpUtil.InputAllowed(_user))
            {
                _holdStart = -1f;
                _wantCycle = false;
                if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.ReadHold:254", 2.0, $"PumpController.ReadHold: returns (line 254) - when _user != Player.m_localPlayer || !PumpUtil.InputAllowed(_user): _user={_user}, Player.m_localPlayer={Player.m_localPlayer}");
                return;
            }
            // Both the keyboard and the gamepad button count, and an exit request makes the button
            // read as up.
            bool down = (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) && !_exitRequested;
            if (down)
            {
                // With a threshold of 0.5 and a press at 3.0, a cycle is wanted from 3.5 onward,
                // unless _blockCycle is set.
                if (_holdStart < 0f) _holdStart = Time.time;
                if (!_blockCycle && Time.time - _holdStart >= ModSettings.HoldToCycleSeconds.Value)
                    _wantCycle = true;
            }
            else
            {
                _holdStart = -1f;
                _wantCycle = false;
                // Only releasing the button clears the block, so a press that mounted or stopped a
                // cycle needs a new press to cycle.
                _blockCycle = false;
            }
        }

        // Starts a continuous cycle from the Idle phase.
        public void StartCycle()
        {
            // Only a mounted pump in Idle can start a cycle.
            if (!_hasUser || _phase != PumpPhase.Idle) return;
            if (!TryStroke(_user, PumpClips.CycleTiming(0f))) return;
            // A dry stroke does not start the cycle.
            if (!_lastDry) SetPhase(PumpPhase.Cycle);
        }

        public void StopCycle()
        {
            // Ends the cycle at its next check and blocks cycling until Use is released.
            _wantCycle = false;
            _blockCycle = true;
        }

        /// <summary>
        /// Several SetPhase calls in one frame lead to a single StartPhase, for the last phase set.
        /// </summary>
        private void SetPhase(PumpPhase p)
        {
            _phase = p;
            _phaseStarted = false;
        }

        private void StartPhase()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.StartPhase", 2.0, $"PumpController.StartPhase: phase={_phase}, started={_phaseStarted}");
            _phaseStarted = true;
            // The phase is written to the net before the clip plays. A phase without a clip gets
            // an end time of 0 and ends at the next check.
            string clip = PumpClips.ClipOf(_phase);
            _net.WritePhase(_phase);
            if (clip != null) PlayerPumpAnimations.Play(_user, clip);

            bool holdsOpenEnded = _phase == PumpPhase.Idle || _phase == PumpPhase.Cycle;
            // Idle and Cycle never time out. Other phases end after their clip, but never sooner
            // than 0.1 s: a 0.8 s clip at t=20 ends at 20.8, and a 0.05 s clip ends at 20.1.
            _phaseEnd = clip == null ? 0f
                      : holdsOpenEnded ? float.MaxValue
                      : Time.time + Mathf.Max(CycleLead, PlayerPumpAnimations.Length(clip));

            switch (_phase)
            {
                case PumpPhase.Enter: SetActive(true); break;
                // Push only fires the lever and counter, since the caller has already made the
                // stroke.
                case PumpPhase.Push: Stroke(); break;
                case PumpPhase.Exit: SetActive(false); break;
                // A loop of 1.0 s started at t=10 is first checked at 10.9. A clip shorter than
                // 0.2 s uses the configured length instead.
                case PumpPhase.Cycle:
                    _cycleLen = PlayerPumpAnimations.Length("pumpcycle");
                    if (_cycleLen < 0.2f) _cycleLen = ModSettings.CycleStrokeSeconds.Value;
                    _cycleCheckAt = Time.time + _cycleLen - CycleLead;
                    _cycleStopping = false;
                    SetPumping(true);
                    break;
            }
        }

        // --- per-frame ----------------------------------------------------------

        private void Update()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.Update", 2.0, $"PumpController.Update: has user={_hasUser}, phase={_phase}");
            // While a local user is mounted, the observer is not updated, because this client
            // drives the animation itself.
            if (_hasUser) { UserUpdate(); if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.Update:302", 2.0, $"PumpController.Update: returns (line 302) - when _hasUser: _hasUser={_hasUser}"); return; }

            // When the mount request times out, the local player is told there was no answer.
            if (_net.TimedOut()) Tell(Player.m_localPlayer, Common.Loc.T("dtp_msg_no_answer"));

            _observer.Update();
        }

        private void UserUpdate()
        {
            // Notices a user who died, was detached elsewhere, or was attached to some other
            // point, and releases the pump without an exit clip.
            if (_user == null || _user.IsDead() || !_user.IsAttached() || FAttachPoint.GetValue(_user) as Transform != StandPoint)
            {
                Common.ModLog.Info("Pump: player is no longer attached to the pump (dead=" + (_user != null && _user.IsDead()) + ", attached=" + (_user != null && _user.IsAttached()) + ")");
                OnDetached();
                if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.UserUpdate:313", 2.0, $"PumpController.UserUpdate: returns (line 313) - phase={_phase}");
                return;
            }

            // Safety net: if the player ended up too far from the stand point the
            // attachment has drifted - release them instead of letting them levitate.
            if (StandPoint != null && Vector3.Distance(_user.transform.position, StandPoint.position) > ModSettings.MaxPumpDistance.Value)
            {
                Common.ModLog.Info("Pump: player is too far from the stand point - stepping off (phase=" + _phase + ")");
                FinishExit();
                if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.UserUpdate:319", 2.0, $"PumpController.UserUpdate: returns (line 319) - phase={_phase}");
                return;
            }

            // The hold is read before the phase logic, so this frame's button state decides the
            // cycle.
            ReadHold();

            // Keep trying to detect the clip set while it is not ready.
            if (!PlayerPumpAnimations.Ready)
            {
                // Until the clip set is detected, the phase machine is paused, and an exit request
                // detaches at once.
                PlayerPumpAnimations.TryDetect(_user);
                if (!PlayerPumpAnimations.Ready)
                {
                    if (_exitRequested) FinishExit(); // no Exit clip possible: step off
                    if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.UserUpdate:327", 2.0, $"PumpController.UserUpdate: returns (line 327) - when _exitRequested: _exitRequested={_exitRequested}");
                    return;
                }
            }

            // Cycle: near the end of each loop decide whether the next loop strokes
            // again (hold still active) or the cycle winds down.
            if (_phaseStarted && _phase == PumpPhase.Cycle && !_cycleStopping && Time.time >= _cycleCheckAt)
            {
                // Keeping the cycle needs another successful stroke that is not dry. A keep moves
                // the check on by one loop, 10.9 to 11.9. A stop ends the phase at loop end (10.9
                // + 0.1 = 11.0) and then falls to Idle.
                bool keep = _wantCycle && !_exitRequested;
                if (keep)
                {
                    // A failed or dry stroke stops the cycle and needs a fresh press.
                    if (!TryStroke(_user, PumpClips.CycleTiming(CycleLead)) || _lastDry) { keep = false; _wantCycle = false; _blockCycle = true; }
                }
                if (keep) _cycleCheckAt += _cycleLen;
                else
                {
                    _cycleStopping = true;
                    SetPumping(false);
                    _phaseEnd = _cycleCheckAt + CycleLead;
                }
            }

            // Push leads to Pull, Exit detaches, and Enter, Pull and a stopped Cycle return to
            // Idle.
            if (_phaseStarted && Time.time >= _phaseEnd)
            {
                switch (_phase)
                {
                    case PumpPhase.Push: SetPhase(PumpPhase.Pull); break;
                    case PumpPhase.Exit:
                        FinishExit();
                        if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.UserUpdate:344", 2.0, $"PumpController.UserUpdate: returns (line 344) - phase={_phase}");
                        return;
                    default: SetPhase(PumpPhase.Idle); break; // everything else settles back into the hold
                }
            }

            // In Idle an exit takes priority over a wanted cycle, which takes priority over a
            // queued press. A refused cycle blocks until Use is released.
            if (_phase == PumpPhase.Idle)
            {
                if (_exitRequested) SetPhase(PumpPhase.Exit);
                else if (_wantCycle)
                {
                    if (TryStroke(_user, PumpClips.CycleTiming(0f)) && !_lastDry) SetPhase(PumpPhase.Cycle);
                    else { _wantCycle = false; _blockCycle = true; }
                }
                else if (Time.time < _queuedUntil)
                {
                    // A queued press is consumed once, whether or not its stroke succeeds.
                    _queuedUntil = 0f;
                    if (TryStroke(_user)) SetPhase(PumpPhase.Push);
                }
            }

            // Whatever phase was set above starts in this same frame.
            if (!_phaseStarted) StartPhase();
        }

        // Hand IK after the animator pass: the hands follow the handle's grip point.
        private void LateUpdate()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.LateUpdate", 2.0, $"PumpController.LateUpdate: has user={_hasUser}, ik weight={_ikWeight}");
            // With no grip point or IK switched off, any bent hands are released.
            if (InteractPoint == null || !ModSettings.HandIK.Value)
            {
                ReleaseIk();
                if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.LateUpdate:363", 2.0, $"PumpController.LateUpdate: returns (line 363) - when InteractPoint == null || !ModSettings.HandIK.Value: InteractPoint={InteractPoint}, ModSettings.HandIK.Value={ModSettings.HandIK.Value}");
                return;
            }

            Player p;
            PumpPhase phase;
            // The local user comes first. Otherwise the remote player and phase mirrored by the
            // observer are used.
            if (_hasUser && _user != null)
            {
                p = _user;
                phase = _phase;
            }
            else if (_observer.Remote != null)
            {
                p = _observer.Remote;
                phase = _observer.RemotePhase;
            }
            else
            {
                _ikWeight = 0f;
                ReleaseIk();
                if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.LateUpdate:367", 2.0, $"PumpController.LateUpdate: returns (line 367) - ik weight={_ikWeight}");
                return;
            }

            // The hands grip in every phase but None and Exit. The step is deltaTime divided by
            // the blend seconds, floored at 0.05: with 0.25 s at 0.02 s per frame the weight moves
            // 0.08 per frame, reaching full grip in about 13 frames.
            float target = phase != PumpPhase.None && phase != PumpPhase.Exit ? 1f : 0f;
            _ikWeight = Mathf.MoveTowards(_ikWeight, target, Time.deltaTime / Mathf.Max(0.05f, ModSettings.HandIKBlendSeconds.Value));
            if (_ikWeight > 0.001f)
            {
                // Only the local user's stand uses the value Apply returns. Remote players are
                // only posed.
                float extra = PumpHandIK.Apply(p, InteractPoint, _ikWeight);
                _ikPlayer = p;
                if (_hasUser && p == _user) _stand.AutoReach(extra, _phase);
            }
            else ReleaseIk();
        }

        private void ReleaseIk()
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.ReleaseIk", 2.0, $"PumpController.ReleaseIk: ik player={_ikPlayer != null}");
            // Runs only once after each Apply, because the player is cleared after the release.
            if (_ikPlayer == null) { if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.ReleaseIk:382", 2.0, $"PumpController.ReleaseIk: returns (line 382) - when _ikPlayer == null: _ikPlayer={_ikPlayer}"); return; }
            PumpHandIK.Release(_ikPlayer);
            _ikPlayer = null;
        }

        // Tap stroke: uses the tap timing.
        private bool TryStroke(Humanoid user) => TryStroke(user, PumpClips.TapTiming());

        // _lastDry reports whether the last stroke came up dry.
        private bool _lastDry;

        /// <summary>
        /// Every stroke attempt goes through here, and PumpStroke.Try updates _lastDry by ref.
        /// Callers read _lastDry only right after a call.
        /// </summary>
        private bool TryStroke(Humanoid user, Effects.PumpFx.StrokeTiming soundTiming)
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.TryStroke", 2.0, $"PumpController.TryStroke(user={user}, soundTiming={soundTiming})");
            bool ok = PumpStroke.Try(_piece, _nview, _fxPoint, user, soundTiming, ref _lastDry);
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.TryStroke:395", 2.0, $"PumpController.TryStroke: returns {ok} (line 395)");
            return ok;
        }

        // --- helpers ------------------------------------------------------------

        internal static void Tell(Humanoid user, string msg)
        {
            if (Core.RuleLog.IsOn()) Common.ModLog.Every("PumpController.Tell", 2.0, $"PumpController.Tell(user={user}, msg={msg})");
            // A null user, such as no local player, or an empty message shows nothing.
            if (user != null && !string.IsNullOrEmpty(msg)) user.Message(MessageHud.MessageType.Center, msg);
        }
    }
}

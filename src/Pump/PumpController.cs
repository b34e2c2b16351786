using System;
using System.Collections.Generic;
using DrainTarPit.Building;
using DrainTarPit.Effects;
using DrainTarPit.Drain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// The hand pump. The player attaches to its stand point
    /// (<see cref="Character.AttachStart"/>) and runs through the pump phases
    /// (enter, push / pull strokes, continuous cycle, exit).
    ///
    /// This controller owns the interaction (Hover/Interactable), the visible
    /// lever animation, the phase engine and the two-hand grip on the attached
    /// player. Stands with no stand point keep the old plain toggle.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class PumpController : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>The pump each player is currently attached to.</summary>
        private static readonly Dictionary<Player, PumpController> Users = new Dictionary<Player, PumpController>();

        public static PumpController For(Player p) =>
            p != null && Users.TryGetValue(p, out var c) ? c : null;

        private PumpLever _lever;
        private PumpStand _stand;
        private PumpMountNet _net;
        private PumpObserver _observer;

        private ZNetView _nview;
        private DtpPiece _piece;
        private bool _active;

        /// <summary>The player this pump is running off, while attached.</summary>
        private Player _user;
        private bool _hasUser;

        // ---------------------------------------------- phase engine

        /// <summary>Lead of a one-shot clip's end, so the next clip is already in
        /// transition when the pose returns (avoids a pop to idle).</summary>
        private const float CycleLead = 0.1f;

        private PumpPhase _phase;
        private bool _phaseStarted;
        private float _phaseEnd;
        private bool _forceStop;
        private bool _destroying;          // pump is being destroyed - no animations
        private bool _exitRequested;
        private int _mountFrame;
        private bool _wantCycle;
        private bool _blockCycle;          // no cycle until the key is released
        private float _queuedUntil;
        private float _noClipStrokeReadyAt; // throttle for the no-clip fallback path

        // continuous cycle check: strokes are read off the cycle clip's own length
        private float _cycleLen;
        private float _cycleCheckAt;
        private bool _cycleStopping;

        // ------------------------------------------ hold-E -> cycle (local user)
        private float _holdStart = -1f;

        // ------------------------------------- hand IK on the attached player

        /// <summary>0 = hands off, 1 = full grip (pumping).
        /// Animated so mounting blends hands and body together.</summary>
        private float _ikWeight;

        /// <summary>The player currently carrying the two-hand pose, for cleanup.</summary>
        private Player _ikPlayer;

        private static readonly System.Reflection.FieldInfo FAttachPoint =
            AccessTools.Field(typeof(Player), "m_attachPoint");

        // ----------------------------------------------------------- runtime

        private Transform _fxPoint;
        private bool _lastDry;

        public Transform StandPoint { get; private set; }
        public Transform InteractPoint { get; private set; }
        public bool IsActive => _active;
        public bool InUse => _hasUser && _user != null;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<DtpPiece>();
            StandPoint = FindDeep(transform, "stand_point");
            InteractPoint = FindDeep(transform, "interact_point");
            _fxPoint = FindDeep(transform, "fx_outlet") ?? transform;
            _lever = new PumpLever(GetComponentInChildren<Animator>(true));
            _stand = new PumpStand(StandPoint, InteractPoint);
            _net = new PumpMountNet(this, _nview);
            _observer = new PumpObserver(this, _nview, _piece, _lever, _fxPoint);
        }

        private void Start()
        {
            _net.Register();
        }

        // ------------------------------------------------- ZDO bridge

        private ZDO Zdo => _net.Zdo;

        /// <summary>Switch the pump on or off and broadcast it while mounted.</summary>
        public void SetActive(bool on)
        {
            _active = on;
            _lever.Set("active", on);
            _net.WriteFlag("DTP_active", on, _hasUser);
        }

        /// <summary>Pump is rocking (owner sets, mount observers mirror).</summary>
        public void SetPumping(bool on)
        {
            _lever.Set("pumping", on);
            _net.WriteFlag("DTP_pumping", on, _hasUser);
        }

        /// <summary>Stroke feedback - pulse the lever and bump the stroke sequence for observers.</summary>
        public void Stroke()
        {
            _lever.Set("pump", true);
            var z = Zdo;
            if (_hasUser && z != null && _nview.IsOwner())
                z.Set("DTP_pumpSeq", z.GetInt("DTP_pumpSeq", 0) + 1);
        }

        /// <summary>Mirror active without re-broadcasting (observers).</summary>
        internal void MirrorActive(bool on)
        {
            _active = on;
            _lever.Set("active", on);
        }

        internal void ResetIkWeight() => _ikWeight = 0f;

        /// <summary>Human-readable ZDO + local state for diagnostics.</summary>
        public string DescribeState()
        {
            var z = Zdo;
            if (z == null) return "no ZDO";
            return $"user={z.GetLong("DTP_user", 0)} ({z.GetString("DTP_userName", "")})" +
                   $" owner={_nview.IsOwner()} phase={(PumpPhase)z.GetInt("DTP_phase", 0)}#{z.GetInt("DTP_phaseSeq", 0)}" +
                   $" active={z.GetBool("DTP_active", false)} pumping={z.GetBool("DTP_pumping", false)} strokes={z.GetInt("DTP_strokes", 0)}" +
                   $" local: hasUser={_hasUser} observing={_observer.Remote != null}";
        }

        public string DescribeAnimator() => _lever.Describe();

        public string GetHoverName() => Loc.T("dtp_hand_pump");

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            string action;
            var occupantName = _net.OccupiedByOther(Player.m_localPlayer);

            if (StandPoint == null)
            {
                /* no stand point - the old click-to-toggle pump */
                action = _active
                    ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("dtp_pump") +
                      "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] " + Loc.T("dtp_stop")
                    : "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("dtp_prime");
            }
            else if (InUse && _user == Player.m_localPlayer)
                action = "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("dtp_pump_hold") +
                         "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] " + Loc.T("dtp_step_away");
            else if (_net.Pending)
                action = "\n...";
            else if (occupantName != null)
                action = "\n" + Loc.T("dtp_in_use_by", occupantName);
            else
                action = "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("dtp_operate");

            /* extras: stroke count and the drain description */
            string extra = "";
            if (_nview != null && _nview.IsValid())
            {
                int strokes = _nview.GetZDO().GetInt("DTP_strokes", 0);
                if (strokes > 0)
                    extra = "\n" + Loc.T("dtp_strokes", strokes.ToString());
            }

            if (_piece != null)
            {
                if (_hoverDesc == null || Time.unscaledTime - _hoverDescAt > 0.25f)
                {
                    _hoverDesc = DrainService.Describe(_piece);
                    _hoverDescAt = Time.unscaledTime;
                }
            }

            return Localization.instance.Localize(
                Loc.T("dtp_hand_pump") + action + extra +
                (_piece != null ? "\n" + _hoverDesc : ""));
        }

        private string _hoverDesc;
        private float _hoverDescAt;

        /// <summary>E = mount, or stroke while mounted; Shift+E = step away.
        /// Without a stand point E primes and strokes directly, Shift+E stops.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;

            var player = user as Player;
            if (!ModSettings.On)
            {
                if (player != null)
                    player.Message(MessageHud.MessageType.Center, Loc.T("dtp_mod_off"));
                ModLog.Verbose("Pump: E ignored, [General] EnableAll is off");
                return false;
            }

            if (StandPoint == null || player == null)
            {
                /* No stand point - legacy toggle */
                if (StandPoint == null)
                    ModLog.Warn("Pump: prefab has no 'stand_point' - mounting disabled.");

                if (alt)
                {
                    if (_active) SetActive(false);
                }
                else if (!_active)
                {
                    SetActive(true);
                }
                else if (TryStroke(user))
                {
                    Stroke();
                }
                return true;
            }

            /* ---------------------------------- mount-based operation */
            if (!InUse)
            {
                if (alt || _net.Pending) return true;

                string occupant = _net.OccupiedByOther(player);
                if (occupant != null)
                {
                    Tell(player, Loc.T("dtp_msg_in_use_by", occupant));
                    return true;
                }
                _net.RequestMount(player);
                return true;
            }

            /* in use */
            if (player != _user)
            {
                Tell(user, Loc.T("dtp_msg_in_use"));
                return true;
            }
            if (Time.frameCount <= _mountFrame + 1) return true; // same press, stray event
            if (alt) RequestExit();
            else OnUsePressed();
            return true;
        }

        private void OnDestroy()
        {
            _destroying = true;
            try
            {
                if (_hasUser) FinishExit();
                // A mount that's only being mirrored on this client still owns a player.
                else if (_observer != null && _observer.Remote != null)
                    PlayerPumpAnimations.Release(_observer.Remote);
            }
            catch (Exception e)
            {
                ModLog.Verbose("Pump: cleanup on destroy skipped (" + e.GetType().Name + ")");
            }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>E while mounted: a stroke from idle, otherwise one stroke is queued.
        /// Ignored during exit and the continuous cycle.</summary>
        private void OnUsePressed()
        {
            if (_exitRequested || _phase == PumpPhase.Exit || _phase == PumpPhase.Cycle) return;
            if (!PlayerPumpAnimations.Ready)
            {
                // No-clip session: fire the stroke visuals for real, throttled.
                if (Time.time < _noClipStrokeReadyAt) return;
                if (TryStroke(_user))
                {
                    Stroke();
                    _noClipStrokeReadyAt = Time.time + PumpClips.StrokeLength();
                }
                return;
            }

            if (_phase == PumpPhase.Idle)
            {
                if (TryStroke(_user))
                    SetPhase(PumpPhase.Push);
            }
            else
            {
                _queuedUntil = Time.time + 0.6f; // one stroke right after this one
            }
        }

        private static readonly System.Reflection.MethodInfo MTakeInput =
            AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>False while a menu / chat / UI eats the input,
        /// so holding the key there can't decay into cycling.</summary>
        private static bool InputAllowed(Player p)
        {
            if (p == null) return false;
            if (MTakeInput == null) return true;
            try { return (bool)MTakeInput.Invoke(p, null); }
            catch { return true; }
        }

        private void ReadHold()
        {
            if (_user != Player.m_localPlayer || !InputAllowed(_user))
            {
                _holdStart = -1f;
                _wantCycle = false;
                return;
            }
            bool held = (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) && !_exitRequested;
            if (held)
            {
                if (_holdStart < 0f)
                    _holdStart = Time.time;
                if (!_blockCycle && Time.time - _holdStart >= ModSettings.HoldToCycleSeconds.Value)
                    _wantCycle = true;
            }
            else
            {
                _holdStart = -1f;
                _wantCycle = false;
                _blockCycle = false;
            }
        }

        /// <summary>Start continuous pumping from idle if a stroke is possible.</summary>
        public void StartCycle()
        {
            if (!_hasUser || _phase != PumpPhase.Idle) return;
            if (!TryStroke(_user, PumpClips.CycleTiming(0f))) return;
            if (_lastDry) return;
            SetPhase(PumpPhase.Cycle);
        }

        public void StopCycle()
        {
            _wantCycle = false;
            _blockCycle = true;
        }

        // ----------------------------------------------------------- mounting

        internal bool Mount(Player p)
        {
            /* refuse a player who is already attached elsewhere or over-encumbered */
            if (p.IsAttached())
            {
                Tell(p, Loc.T("dtp_msg_cant_use"));
                ModLog.Info("Pump: mount refused, player is already attached to something");
                return false;
            }
            if (p.IsEncumbered())
            {
                Tell(p, Loc.T("dtp_msg_too_heavy"));
                return false;
            }

            _stand.Begin();
            PlayerPumpAnimations.BeginDetect(p);

            // hide weapons, play the configured attach animation, step off 10 cm up
            p.AttachStart(StandPoint, gameObject, true, false, false,
                ModSettings.AttachBool.Value, new Vector3(0f, 0.1f, 0f));
            if (!p.IsAttached())
            {
                ModLog.Warn("Pump: AttachStart did not attach the player.");
                _stand.Restore();
                return false;
            }

            _user = p;
            _hasUser = true;
            Users[p] = this;
            _mountFrame = Time.frameCount;
            _exitRequested = false;
            _wantCycle = false;
            _cycleStopping = false;
            _queuedUntil = 0f;
            _noClipStrokeReadyAt = 0f;
            _ikWeight = 0f;
            _observer.ForgetRemote();
            _holdStart = -1f;
            // E is still held from the mount press - don't read that as cycling
            _blockCycle = true;

            SetPhase(PumpPhase.Enter);

            ModLog.Info($"Pump: {p.GetPlayerName()} mounted the pump (attach bool '{ModSettings.AttachBool.Value}', clips ready: {PlayerPumpAnimations.Ready})");
            return true;
        }

        private void RequestExit()
        {
            if (!_hasUser) return;
            _exitRequested = true;
            _wantCycle = false;
            _queuedUntil = 0f;
        }

        /// <summary>Stop Valheim's own exits (jump / run / emote / hit) so the
        /// player always steps off through the pump's exit animation, the same as Shift+E.
        /// The pump's own AttachStop passes through the forced flag and really detaches.</summary>
        public bool AllowAttachStop()
        {
            if (_forceStop || !_hasUser || _destroying) return true;
            if (_user == null || _user.IsDead()) return true;
            // If the Exit clip never showed up there is nothing to play - detach now.
            if (!PlayerPumpAnimations.Ready)
            {
                ModLog.Info("Pump: stepping off without the Exit clip (attach clip was never detected)");
                return true;
            }
            RequestExit();
            return false;
        }

        /// <summary>Called when the operator detaches from the pump.</summary>
        public void OnDetached()
        {
            if (!_hasUser) return;
            var u = _user;
            _hasUser = false;
            _user = null;
            _phase = PumpPhase.None;
            _phaseStarted = false;
            _exitRequested = false;
            _wantCycle = false;
            _cycleStopping = false;
            _ikWeight = 0f;
            _holdStart = -1f;

            if (!ReferenceEquals(u, null))
            {
                Users.Remove(u);
                if (u != null) PlayerPumpAnimations.Release(u);
            }
            _stand.End();
            _net.Release();

            _lever.Set("pumping", false);
            MirrorActive(false);
        }

        private void FinishExit()
        {
            var u = _user;
            _forceStop = true;
            try
            {
                if (u != null && u.IsAttached())
                    u.AttachStop();
            }
            catch (Exception e)
            {
                ModLog.Warn($"Pump: AttachStop failed ({e.GetType().Name}), releasing the player anyway");
            }
            finally { _forceStop = false; }
            OnDetached();
        }

        /// <summary>Damage while pumping: step off instead of fighting the hit.</summary>
        public void OnUserDamaged()
        {
            if (!_hasUser) return;
            ModLog.Info("Pump: player was hit - stepping off");
            FinishExit();
        }

        // ---------------------------------------------- phase engine

        private void SetPhase(PumpPhase p)
        {
            _phase = p;
            _phaseStarted = false;
        }

        private void StartPhase()
        {
            _phaseStarted = true;
            var clip = PumpClips.ClipOf(_phase);

            /* broadcast our phase so mount observers animate */
            _net.WritePhase(_phase);

            if (clip != null)
                PlayerPumpAnimations.Play(_user, clip);

            bool loops = _phase == PumpPhase.Idle || _phase == PumpPhase.Cycle;
            _phaseEnd = clip == null ? 0f
                : loops ? float.MaxValue
                : Time.time + Mathf.Max(CycleLead, PlayerPumpAnimations.Length(clip));

            switch (_phase)
            {
                case PumpPhase.Enter:
                    SetActive(true);
                    break;
                case PumpPhase.Push:
                    Stroke();
                    break;
                case PumpPhase.Exit:
                    SetActive(false);
                    break;
                case PumpPhase.Cycle:
                    _cycleLen = PlayerPumpAnimations.Length("pumpcycle");
                    if (_cycleLen < 0.2f)
                        _cycleLen = ModSettings.CycleStrokeSeconds.Value; // fallback: no clip length
                    _cycleCheckAt = Time.time + _cycleLen - CycleLead;
                    _cycleStopping = false;
                    SetPumping(true);
                    break;
                default:
                    break;
            }
        }

        private void Update()
        {
            /* non-operator clients keep mirroring from the ZDO */
            if (!_hasUser)
            {
                if (_net.TimedOut())
                    Tell(Player.m_localPlayer, Loc.T("dtp_msg_no_answer"));
                _observer.Update();
                return;
            }

            if (_user == null || _user.IsDead() || !_user.IsAttached() ||
                (FAttachPoint.GetValue(_user) as Transform) != StandPoint)
            {
                ModLog.Info("Pump: player is no longer attached to the pump (dead=" +
                    (_user != null && _user.IsDead()) + ", attached=" + (_user != null && _user.IsAttached()) + ")");
                OnDetached();
                return;
            }

            /* step off when too far from the stand point */
            if (StandPoint != null &&
                Vector3.Distance(_user.transform.position, StandPoint.position) > ModSettings.MaxPumpDistance.Value)
            {
                ModLog.Info("Pump: player is too far from the stand point - stepping off");
                FinishExit();
                return;
            }

            ReadHold();

            // the attach clip isn't confirmed yet - retry detection; until then only an exit is handled
            if (!PlayerPumpAnimations.Ready)
            {
                PlayerPumpAnimations.TryDetect(_user);
                if (!PlayerPumpAnimations.Ready)
                {
                    if (_exitRequested) FinishExit();
                    return;
                }
            }

            /* the cycle loops continuously - a stroke is read off the clip's own length.
             * Let-go or stamina ends it */
            if (_phaseStarted && _phase == PumpPhase.Cycle && !_cycleStopping &&
                Time.time >= _cycleCheckAt)
            {
                bool again = _wantCycle && !_exitRequested;
                if (again)
                {
                    // the cycle timing drives the sound
                    if (!TryStroke(_user, PumpClips.CycleTiming(CycleLead)) || _lastDry)
                    {
                        again = false;
                        _wantCycle = false;
                        _blockCycle = true;
                    }
                }

                if (again)
                {
                    _cycleCheckAt += _cycleLen;
                }
                else
                {
                    _cycleStopping = true;
                    SetPumping(false);
                    _phaseEnd = _cycleCheckAt + CycleLead;
                }
            }

            /* phase clock */
            if (_phaseStarted && Time.time >= _phaseEnd)
            {
                switch (_phase)
                {
                    case PumpPhase.Push:
                        SetPhase(PumpPhase.Pull);
                        break;
                    case PumpPhase.Exit:
                        FinishExit();
                        return;
                    default:
                        SetPhase(PumpPhase.Idle);
                        break;
                }
            }

            /* idle: exit, start the cycle or play a queued stroke */
            if (_phase == PumpPhase.Idle)
            {
                if (_exitRequested)
                    SetPhase(PumpPhase.Exit);
                else if (_wantCycle)
                {
                    // start the cycle loop on this same idle pose (no separate intro clip)
                    if (TryStroke(_user, PumpClips.CycleTiming(0f)) && !_lastDry)
                        SetPhase(PumpPhase.Cycle);
                    else
                    {
                        _wantCycle = false;
                        _blockCycle = true;
                    }
                }
                else if (Time.time < _queuedUntil)
                {
                    _queuedUntil = 0f;
                    // the queued press was its own potential stroke - the visual must
                    // only play if this is a genuine stroke
                    if (TryStroke(_user))
                        SetPhase(PumpPhase.Push);
                }
            }

            if (!_phaseStarted) StartPhase();
        }

        /// <summary>Two-hand grip on the operator or a mirrored remote user, applied after
        /// the animated body and blended in and out with the mount phases.</summary>
        private void LateUpdate()
        {
            if (InteractPoint == null || !ModSettings.HandIK.Value)
            {
                ReleaseIk();
                return;
            }

            Player puppet;
            PumpPhase phase;
            if (_hasUser && _user != null)
            {
                puppet = _user;
                phase = _phase;
            }
            else if (_observer.Remote != null)
            {
                puppet = _observer.Remote;
                phase = _observer.RemotePhase;
            }
            else
            {
                _ikWeight = 0f;
                ReleaseIk();
                return;
            }

            bool engaged = phase != PumpPhase.None && phase != PumpPhase.Exit;
            _ikWeight = Mathf.MoveTowards(_ikWeight, engaged ? 1f : 0f,
                Time.deltaTime / Mathf.Max(0.05f, ModSettings.HandIKBlendSeconds.Value));

            if (_ikWeight > 0.001f)
            {
                float reach = PumpHandIK.Apply(puppet, InteractPoint, _ikWeight);
                _ikPlayer = puppet;

                if (_hasUser && puppet == _user)
                    _stand.AutoReach(reach, _phase);
            }
            else
            {
                ReleaseIk();
            }
        }

        private void ReleaseIk()
        {
            if (_ikPlayer == null) return;
            PumpHandIK.Release(_ikPlayer);
            _ikPlayer = null;
        }

        /// <summary>Validates and counts one stroke: stamina, the drain service, the stroke
        /// counter, the stroke sound and the tar flow. Returns whether the stroke counted.</summary>
        private bool TryStroke(Humanoid user) => TryStroke(user, PumpClips.TapTiming());

        /// <param name="soundTiming">
        /// How the water sound maps onto the handle for this animation.
        /// </param>
        private bool TryStroke(Humanoid user, PumpFx.StrokeTiming soundTiming)
        {
            if (_piece == null || _nview == null || !_nview.IsValid())
            {
                ModLog.Verbose("Pump: stroke not validated (no piece / ZNetView)");
                return false;
            }

            var player = user as Player;

            float cost = ModSettings.StaminaPerStroke.Value;
            if (player != null && cost > 0f && !player.HaveStamina(cost))
            {
                Tell(user, Loc.T("dtp_msg_tired"));
                ModLog.Verbose("Pump: stroke refused, not enough stamina");
                return player.HaveStamina(cost);
            }

            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            var result = DrainService.Stroke(_piece, _nview);
            _lastDry = false;
            if (!result.Valid)
            {
                Tell(user, result.Message);
                ModLog.Verbose("Pump: stroke refused: " + result.Message);
                return result.Valid;
            }

            if (player != null && cost > 0f) player.UseStamina(cost);

            /* stroke counter shown on hover */
            var z0 = _nview.GetZDO();
            if (z0 != null)
                z0.Set("DTP_strokes", z0.GetInt("DTP_strokes", 0) + 1);

            _lastDry = result.Dry;
            PumpFx.Stroke(_fxPoint, soundTiming);

            if (!result.SlugStarted)
                TarFlow.Stroke(_piece, false, PumpLiquid.Tar);
            if (result.Dry) Tell(user, result.Message);

            ModLog.Verbose($"Pump: stroke counted ({(result.Dry ? "dry" : "takes liquid")}), sound {soundTiming}");
            return result.Valid;
        }

        internal static void Tell(Humanoid user, string msg)
        {
            if (user != null && !string.IsNullOrEmpty(msg))
                user.Message(MessageHud.MessageType.Center, msg);
        }

        private static Transform FindDeep(Transform root, string n)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == n) return t;
            return null;
        }
    }
}

/*
 * Keeps the pump's single-operator record in the ZDO fields DTP_user and DTP_userName, next to the
 * replicated phase, a phase sequence counter and the active and pumping flags that observers poll.
 * RequestMount sends the player's ID and name to the DTP_Mount handler. OnMountRequest writes the
 * record and answers, and OnMountReply then claims ownership and calls the controller's Mount,
 * releasing the record if that fails. Register must run before any request so both handlers exist
 * on this view. While a request is outstanding, _pending and its three-second deadline let the
 * caller poll TimedOut, and writes through WritePhase and WriteFlag only land when this client
 * owns the ZDO.
 */
using DrainTarPit.Core;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    // Multiplayer mount coordination for a PumpController. Phase
    // changes are mirrored to a ZDO that every client watches; mount/
    // dismount goes through a small RPC handshake so only one player
    // (the owner of the ZDO) decides arbitration. A player who wants
    // the pump calls RequestMount, which asks the ZDO owner; the
    // accept/reject reply tells the requester whether to claim
    // ownership and mount. Without a ZDO the pump mounts immediately.
    internal sealed class PumpMountNet
    {
        private readonly PumpController _owner;
        private readonly ZNetView _nview;

        /// <summary>
        /// RequestMount sets this, and a reply or TimedOut clears it; _pendingUntil is the
        /// Time.time deadline, three seconds after the request was sent.
        /// </summary>
        private bool _pending;
        private float _pendingUntil;

        public PumpMountNet(PumpController owner, ZNetView nview)
        {
            _owner = owner;
            _nview = nview;
        }

        // The ZDO the replicated pump state lives on, or null.
        public ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        public bool Pending => _pending;

        public void Register()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.Register: view={(_nview != null)}");
            // Handlers are registered only when the view has a ZDO; without one RequestMount
            // mounts directly and no RPC is ever sent.
            if (_nview != null && _nview.GetZDO() != null)
            {
                _nview.Register<ZPackage>("DTP_Mount", OnMountRequest);
                _nview.Register<ZPackage>("DTP_MountReply", OnMountReply);
            }
        }

        // A mount request the host never answered times out.
        public bool TimedOut()
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpMountNet.TimedOut", 2, $"PumpMountNet.TimedOut: pending={_pending}, until {_pendingUntil:0.0}, time={Time.time:0.0}");

            // Returns true once per expired request: clearing _pending means a reply that arrives
            // afterwards takes the not-pending path in OnMountReply.
            if (!_pending || Time.time <= _pendingUntil)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpMountNet.TimedOut:37", 2, $"PumpMountNet.TimedOut: returns false (line 37) - when !_pending || Time.time <= _pendingUntil: _pending={_pending}, Time.time={Time.time}, _pendingUntil={_pendingUntil}");
                return false;
            }

            _pending = false;

            if (RuleLog.IsOn()) ModLog.Every("PumpMountNet.TimedOut:39", 2, $"PumpMountNet.TimedOut: returns true (line 39) - request timed out at {_pendingUntil:0.0}, time={Time.time:0.0}");

            return true;
        }

        // The pump piloted by someone other than `me` right now, or null.
        // A stale record - a player who logged off or crashed without ever
        // releasing - is not a pilot: treating it as a live occupant would
        // lock the pump against the next player forever.
        public string OccupiedByOther(Player me)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OccupiedByOther(me={me})");

            var z = Zdo;
            if (z == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OccupiedByOther: returns null (line 46) - inputs (me={me})");
                return null;
            }

            var user = z.GetLong("DTP_user", 0L);
            // The caller's own ID counts as free, so a player is never blocked by their own
            // record; PumpZdo.IsAlive decides whether any other ID still counts.
            if (user == 0L || (me != null && user == me.GetPlayerID()) || !PumpZdo.IsAlive(user))
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OccupiedByOther: returns null (line 48) - inputs (me={me})");
                return null;
            }

            // "someone" is the fallback shown when the record has an ID but no stored name.
            var who = z.GetString("DTP_userName", "someone");

            if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OccupiedByOther: returns {who} (line 49)");
            return who;
        }

        // Host-side arbitration: accept when the pump is free, already the
        // requester's, or held by a stale user; set the user ZDO fields,
        // and tell the requester yes/no.
        private void OnMountRequest(long sender, ZPackage pkg)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OnMountRequest(sender={sender}, pkg={pkg})");

            // Must read in the same order RequestMount writes: the ID first, then the name.
            var playerId = pkg.ReadLong();
            var playerName = pkg.ReadString();

            var z = Zdo;
            var accept = false;
            if (z != null)
            {
                var user = z.GetLong("DTP_user", 0L);
                // Example: the record holds 0, so any requester is accepted; it holds another live
                // player's ID, so the reply is false and nothing is written.
                accept = user == 0L || user == playerId || !PumpZdo.IsAlive(user);
                if (accept)
                {
                    z.Set("DTP_user", playerId);
                    z.Set("DTP_userName", playerName);
                    // Phase and flags are reset so the new operator starts from idle rather than
                    // the previous user's state.
                    z.Set("DTP_phase", (int)PumpPhase.None);
                    z.Set("DTP_active", false);
                    z.Set("DTP_pumping", false);
                }
            }

            var reply = new ZPackage();
            reply.Write(accept);
            // The reply goes only to the sender, and it is still sent without a ZDO, in which case
            // it is a rejection.
            _nview.InvokeRPC(sender, "DTP_MountReply", reply);
        }

        private void OnMountReply(long sender, ZPackage pkg)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OnMountReply(sender={sender}, pkg={pkg})");

            var accept = pkg.ReadBool();
            // A reply with no request outstanding came too late, for example after TimedOut. An
            // accept has then already written this player into the record, so Release clears it
            // rather than leaving the pump held with nobody mounted.
            if (!_pending)
            {
                if (accept)
                {
                    Release();
                }
                if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OnMountReply: returns (line 73) - inputs (sender={sender}, pkg={pkg})");
                return;
            }

            _pending = false;
            var local = Player.m_localPlayer;
            if (!accept)
            {
                PumpController.Tell(local, Loc.T("dtp_msg_in_use"));
                if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OnMountReply: returns (line 76) - inputs (sender={sender}, pkg={pkg})");
                return;
            }

            // Accepted but there is no local player, so the record the host just wrote is cleared
            // again.
            if (local == null)
            {
                Release();
                if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.OnMountReply: returns (line 77) - inputs (sender={sender}, pkg={pkg})");
                return;
            }

            // Ownership is claimed before mounting because WritePhase and WriteFlag only write on
            // the owner.
            _nview.ClaimOwnership();
            if (!_owner.Mount(local))
            {
                Release();
            }
        }

        public void RequestMount(Player p)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.RequestMount(p={p})");

            if (Zdo == null)
            {
                _owner.Mount(p);

                if (RuleLog.IsOn()) ModLog.Verbose($"PumpMountNet.RequestMount: returns (line 85) - inputs (p={p})");
                return;
            }

            // The three-second window starts now; TimedOut reports when it has passed without a
            // reply.
            _pending = true;
            _pendingUntil = Time.time + 3f;
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerID());
            pkg.Write(p.GetPlayerName());
            // InvokeRPC without a target peer goes to the ZDO's owner, which arbitrates.
            _nview.InvokeRPC("DTP_Mount", pkg);
        }

        public void Release()
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpMountNet.Release", 2, $"PumpMountNet.Release: view={(_nview != null)}");

            var z = Zdo;
            if (z == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpMountNet.Release:95", 2, $"PumpMountNet.Release: returns (line 95) - when z == null: z={z}");
                return;
            }

            // The caller may not own the ZDO, for example after a late reply, so it claims
            // ownership first and the writes below then stick.
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            z.Set("DTP_user", 0L);
            z.Set("DTP_userName", "");
            z.Set("DTP_active", false);
            z.Set("DTP_pumping", false);
            z.Set("DTP_phase", (int)PumpPhase.None);
            // Bumping the sequence lets observers see the reset even when the phase was already
            // None; for example 7 becomes 8.
            z.Set("DTP_phaseSeq", z.GetInt("DTP_phaseSeq", 0) + 1);
        }

        public void WritePhase(PumpPhase phase)
        {
            if (RuleLog.IsOn()) ModLog.Every("PumpMountNet.WritePhase", 2, $"PumpMountNet.WritePhase(phase={phase})");

            var z = Zdo;
            if (z == null || !_nview.IsOwner())
            {
                if (RuleLog.IsOn()) ModLog.Every("PumpMountNet.WritePhase:104", 2, $"PumpMountNet.WritePhase: returns (line 104) - inputs (phase={phase})");
                return;
            }
            z.Set("DTP_phase", (int)phase);
            // The counter changes even when the same phase is written twice, so two Cycle writes
            // in a row both make observers replay the clip.
            z.Set("DTP_phaseSeq", z.GetInt("DTP_phaseSeq", 0) + 1);
        }

        // Replicates one boolean flag while the pump has a user and this
        // client owns the ZDO.
        public void WriteFlag(string key, bool v, bool hasUser)
        {
            var z = Zdo;
            // hasUser comes from the caller, so flags are not written while nobody is mounted.
            if (hasUser && z != null && _nview.IsOwner())
            {
                z.Set(key, v);
            }
        }
    }
}

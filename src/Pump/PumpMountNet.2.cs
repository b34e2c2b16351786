/*
 * Settles which player holds the pump lever across the network, using the piece's shared object
 * data as the record. RequestMount sends the local player's ID and name through the "DTP_Mount"
 * call. OnMountRequest grants the lever if it is free, already held by that player, or held by
 * someone PumpZdo.IsAlive reports as gone; it then writes the holder, resets phase and flags, and
 * replies to the sender alone. OnMountReply claims ownership and mounts through the controller
 * only while the request is still pending. Register must run before these calls can be handled.
 */
using DrainTarPit.Drain;
using DrainTarPit.Equipment;
using KydlCore.Common;
using UnityEngine;

namespace DrainTarPit.Pump
{
    internal sealed class PumpMountNet
    {
        private readonly PumpController _owner;
        private readonly ZNetView _nview;
        private bool _pending;
        private float _pendingUntil;

        public PumpMountNet(PumpController owner, ZNetView nview)
        {
            _owner = owner;
            _nview = nview;
        }

        public ZDO Zdo
        {
            get
            {
                // Returns null when the view is missing or invalid, and callers then treat the
                // piece as having no shared state.
                if (!(_nview != null) || !_nview.IsValid()) return null;
                return _nview.GetZDO();
            }
        }
        public bool Pending { get { return _pending; } }

        public void Register()
        {
            // Handlers are only registered when a ZDO exists; without one, RequestMount mounts
            // directly and no reply is ever expected.
            if (_nview != null && _nview.GetZDO() != null)
            {
                _nview.Register<ZPackage>("DTP_Mount", OnMountRequest);
                _nview.Register<ZPackage>("DTP_MountReply", OnMountReply);
            }
        }

        /// <summary>
        /// Reports an expired request only once, because it clears _pending; a grant that arrives
        /// later is then released instead of mounted.
        /// </summary>
        public bool TimedOut()
        {
            if (_pending && Time.time > _pendingUntil)
            {
                _pending = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the holder's name only when a living other player holds the lever; it gives null
        /// when the lever is free, held by the caller, held by a dead player, or the ZDO is
        /// missing.
        /// </summary>
        public string OccupiedByOther(Player me)
        {
            ZDO zdo = Zdo;
            if (zdo == null) return null;
            long holder = zdo.GetLong("DTP_user", 0L);
            if (holder == 0L || (me != null && holder == me.GetPlayerID())
                || !PumpZdo.IsAlive(holder)) return null;
            return zdo.GetString("DTP_userName", "someone");
        }

        private void OnMountRequest(long sender, ZPackage pkg)
        {
            long who = pkg.ReadLong();
            string name = pkg.ReadString();
            ZDO zdo = Zdo;
            bool granted = false;
            if (zdo != null)
            {
                long holder = zdo.GetLong("DTP_user", 0L);
                // For example, holder 0 is granted, the same player asking again is granted, and a
                // dead holder is taken over.
                granted = holder == 0L || holder == who || !PumpZdo.IsAlive(holder);
                if (granted)
                {
                    zdo.Set("DTP_user", who);
                    zdo.Set("DTP_userName", name);
                    zdo.Set("DTP_phase", (int)PumpPhase.None);
                    zdo.Set("DTP_active", false);
                    zdo.Set("DTP_pumping", false);
                }
            }
            ZPackage reply = new ZPackage();
            reply.Write(granted);
            _nview.InvokeRPC(sender, "DTP_MountReply", new object[] { reply });
        }

        private void OnMountReply(long sender, ZPackage pkg)
        {
            bool granted = pkg.ReadBool();
            // A late grant is handed back, so the lever is not left claimed by a player who never
            // mounted.
            if (!_pending)
            {
                if (granted) Release();
                return;
            }
            _pending = false;
            Player me = Player.m_localPlayer;
            if (!granted)
            {
                PumpController.Tell(me, Loc.T("dtp_msg_in_use"));
                return;
            }
            if (me == null) { Release(); return; }
            // Ownership is taken before mounting so that later WritePhase and WriteFlag calls pass
            // their IsOwner check.
            _nview.ClaimOwnership();
            if (!_owner.Mount(me))
                Release();
        }

        /// <summary>Ask the piece's owner for the lever. Nothing is mounted locally until the
        /// reply grants it.</summary>
        public void RequestMount(Player p)
        {
            if (Zdo == null) { _owner.Mount(p); return; }
            _pending = true;
            // The reply has three seconds to arrive before TimedOut gives up.
            _pendingUntil = Time.time + 3f;
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerID());
            pkg.Write(p.GetPlayerName());
            _nview.InvokeRPC("DTP_Mount", new object[] { pkg });
        }

        public void Release()
        {
            ZDO zdo = Zdo;
            if (zdo == null) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            zdo.Set("DTP_user", 0L);
            zdo.Set("DTP_userName", "");
            zdo.Set("DTP_active", false);
            zdo.Set("DTP_pumping", false);
            zdo.Set("DTP_phase", (int)PumpPhase.None);
            // Bumping the sequence makes observers replay phase None even if the stored phase
            // value did not change.
            zdo.Set("DTP_phaseSeq", zdo.GetInt("DTP_phaseSeq", 0) + 1);
        }

        public void WritePhase(PumpPhase phase)
        {
            ZDO zdo = Zdo;
            // Only the owner writes the phase, and the counter bump lets observers see a repeat of
            // the same phase.
            if (zdo == null || !_nview.IsOwner()) return;
            zdo.Set("DTP_phase", (int)phase);
            zdo.Set("DTP_phaseSeq", zdo.GetInt("DTP_phaseSeq", 0) + 1);
        }

        public void WriteFlag(string key, bool v, bool hasUser)
        {
            ZDO zdo = Zdo;
            if (hasUser && zdo != null && _nview.IsOwner()) zdo.Set(key, v);
        }
    }
}

using UnityEngine;

namespace DrainTarPit.Pump
{
    /// <summary>
    /// ZDO keys shared between PumpController and VesselRelay, so that other clients can see
    /// what the mounted player is pumping.
    /// </summary>
    internal static class PumpZdo
    {
        // Stroke counter: climbs while a hand works the lever.
        public const string Strokes = "DTP_strokes";

        // Splash signalling: a sequence counter and the volume of the latest splash.
        public const string SplashSeq = "DTP_splashSeq";
        public const string SplashVol = "DTP_splashVol";

        // Nozzle position and direction for the discharge effect.
        public const string Nozzle = "DTP_nozzle";
        public const string NozzleDir = "DTP_nozzleDir";

        // The player currently pumping, by id and by name.
        public const string User = "DTP_user";
        public const string UserName = "DTP_userName";

        // The current stroke phase.
        public const string Phase = "DTP_phase";

        // Sequence counter for phase changes.
        public const string PhaseSeq = "DTP_phaseSeq";

        // Set while a player is attached to the pump.
        public const string Active = "DTP_active";

        // Per-pump state for the other clients: whether it is pumping, a pump counter, and
        // the liquid being pumped.
        public const string Pumping = "DTP_pumping";
        public const string PumpSeq = "DTP_pumpSeq";
        public const string Liquid = "DTP_pumpLiquid";

        // Mount request (client → owner).
        public const string RpcMount = "DTP_Mount";

        // Reply to a mount request.
        public const string RpcMountReply = "DTP_MountReply";

        /// <summary>True while the player exists in the world and hasn’t died.</summary>
        public static bool IsAlive(long playerId)
        {
            Player p = Player.GetPlayer(playerId);
            return p != null && !p.IsDead();
        }
    }
}

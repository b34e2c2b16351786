/*
 * Outcome of a hose trace: whether it succeeded, why it failed, and the piece it ended at.
 */
using DrainTarPit.Building;

namespace DrainTarPit.Drain
{
    internal sealed class ChainResult
    {
        public bool Ok;
        public string Reason;
        public DtpPiece Terminal;
        public int Pieces;
    }
}

/*
 * Piece categories that DtpPiece.KindOf derives from prefab names, with Other when nothing
 * matches.
 */
namespace DrainTarPit.Building {
  public enum DtpKind { Other, Pump, Strainer, Nozzle, Hose, Elbow }
}

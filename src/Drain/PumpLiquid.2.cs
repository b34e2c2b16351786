/*
 * Liquids a strainer probe can lock to; None, the zero value, means unlocked.
 */
namespace DrainTarPit.Drain {
  public enum PumpLiquid { None, Tar, Water }
}

namespace DrainTarPit.Drain
{
    /// <summary>
    /// What liquid a dump pile currently holds.
    /// </summary>
    public enum PumpLiquid { None, Tar, Water }

}

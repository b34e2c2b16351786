namespace DrainTarPit.Drain
{
    /// <summary>
    /// The liquid a pump draws and pours: tar, water, or None where there is neither.
    /// </summary>
    public enum PumpLiquid { None, Tar, Water }

}

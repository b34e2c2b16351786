namespace DrainTarPit.Pump
{
    /// <summary>
    /// The phases of the pump's state machine.
    /// </summary>
    internal enum PumpPhase { None, Enter, Idle, Push, Pull, Cycle, Exit }

}

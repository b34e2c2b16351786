namespace DrainTarPit.Building
{
    /// <summary>
    /// What a DrainTarPit piece prefab is. <see cref="Other"/> for anything we do not own.
    /// </summary>
    public enum DtpKind { Other, Pump, Strainer, Nozzle, Hose, Elbow }
}

namespace ObneBex.Services
{
    /// <summary>
    /// Central FX profile kept by FxStateService; Off disables effects, Custom marks a manual
    /// choice.
    /// </summary>
    internal enum FxProfile
    {
        Off,
        UltraLow,
        Balanced,
        Full,
        Custom
    }
}

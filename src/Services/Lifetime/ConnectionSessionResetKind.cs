namespace ObneBex.Services.Lifetime
{
    /// <summary>
    /// Why a connection/session reset runs; ConnectionSessionLifecycleCoordinator logs it.
    /// </summary>
    internal enum ConnectionSessionResetKind
    {
        NetworkFailure,
        Reconnect,
        RoomSwitch,
        SignOut,
        ExplicitSignOut,
        ApplicationShutdown
    }
}

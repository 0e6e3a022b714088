namespace ObneBex.Services.Camera.NextGen
{
    /// <summary>
    /// Connection phase kept in CameraConferenceMediaState.
    /// </summary>
    public enum CameraConferenceConnectionState
    {
        Idle
    }

    /// <summary>
    /// Kind of a CameraConferenceSignal; no code sets or reads a kind yet.
    /// </summary>
    public enum CameraConferenceSignalKind
    {
    }
}

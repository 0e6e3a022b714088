namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Phase of the conference as the main window and the capability gate see it.
    /// </summary>
    public enum ConferenceState
    {
        Idle,
        Preparing,
        Joining,
        Connected,
        Leaving,
        Failed,
        Unavailable
    }

    /// <summary>
    /// Phase of one WebRTC call as the peer session coordinator drives it.
    /// </summary>
    public enum CameraConferenceCallLifecycleState
    {
        Idle,
        PreparingMedia,
        OfferSent,
        Answering,
        AnswerSent,
        Connecting,
        Connected,
        HangingUp,
        CleaningUp,
        Failed
    }

    /// <summary>
    /// What an incoming request asks for: a room invitation or a WebRTC offer.
    /// </summary>
    public enum CameraConferenceIncomingKind
    {
        None,
        Invite,
        Offer
    }

    /// <summary>
    /// Why the local camera could not be started.
    /// </summary>
    public enum CameraConferenceCameraFailureKind
    {
        None,
        NoDevice,
        DeviceBusy,
        DeviceError,
        PermissionBlocked,
        PreviewFailed
    }
}

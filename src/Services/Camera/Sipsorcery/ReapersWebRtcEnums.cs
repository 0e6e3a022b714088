namespace ObneBex.Services.Camera.Sipsorcery
{
    /// <summary>
    /// Kind of a WebRTC signal carried as the payload of a VIDEO| line.
    /// </summary>
    public enum ReapersWebRtcSignalType
    {
        Offer,
        Answer,
        IceCandidate,
        Hangup
    }

    /// <summary>
    /// State of one peer connection as ReapersSipsorceryPeer reports it.
    /// </summary>
    public enum ReapersWebRtcPeerState
    {
        New,
        Initializing,
        Gathering,
        Connecting,
        Connected,
        Disconnected,
        Failed,
        Closed
    }

    /// <summary>
    /// What happened to a participant in the conference session.
    /// </summary>
    public enum ReapersConferenceParticipantChange
    {
        Added,
        Updated,
        Connected,
        Disconnected,
        Failed,
        TimedOut,
        Removed
    }

    /// <summary>
    /// Quality step of the camera video sent over the data channel.
    /// </summary>
    public enum ReapersVideoQualityProfile
    {
        Automatic,
        Low,
        Balanced,
        High
    }
}

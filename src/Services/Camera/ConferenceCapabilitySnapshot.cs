/*
 * Carries conference feature flags and a status message. Every flag starts false and is set
 * through the public setters, so a snapshot reports nothing available until a caller fills it in;
 * the constructor supplies the unchecked-state message.
 */
namespace ObneBex.Services.Camera
{
    public sealed class ConferenceCapabilitySnapshot
    {
        public bool IsAvailable { get; set; }
        public bool SignalingAvailable { get; set; }
        public bool WebRtcAvailable { get; set; }
        public bool CameraAvailable { get; set; }
        public bool MicrophoneAvailable { get; set; }
        public bool SpeakerAvailable { get; set; }
        public bool ScreenShareAvailable { get; set; }
        public bool MultiParticipantAvailable { get; set; }
        public bool ParticipantModerationAvailable { get; set; }
        public bool DeviceSwitchingAvailable { get; set; }
        public string StatusText { get; set; }

        public ConferenceCapabilitySnapshot()
        {
            StatusText = "Conference capability has not been checked.";
        }
    }
}

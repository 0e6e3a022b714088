/*
 * Turns connection state into a ConferenceCapabilitySnapshot of feature flags and a status
 * message. Evaluate decides everything from the connected and signaling-writer inputs: device and
 * WebRTC flags start false, while screen share, multi-participant and moderation follow signaling.
 * The two private builders pick status text from the snapshot flags, checking WebRTC, then camera,
 * then audio devices, in that order.
 */
using System.Windows.Controls;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Classifies conference capabilities without making unsupported media look ready.
    /// </summary>
    public sealed class ConferenceCapabilityGate
    {
        public ConferenceCapabilitySnapshot Evaluate(
            bool connected,
            bool signalingWriterAvailable,
            CameraConferenceMediaService mediaService)
        {
            ConferenceCapabilitySnapshot result = new ConferenceCapabilitySnapshot();
            // Signaling needs both a live connection and a writer; for example connected true with
            // no writer leaves the whole snapshot unavailable and selects the join-a-room message.
            result.SignalingAvailable = connected && signalingWriterAvailable;
            result.IsAvailable = result.SignalingAvailable;
            // WebRTC and device flags are set false here whatever the media service holds; the
            // ready message says devices are checked inside the window.
            result.WebRtcAvailable = false;
            result.CameraAvailable = false;
            result.MicrophoneAvailable = false;
            result.SpeakerAvailable = false;
            result.ScreenShareAvailable = result.SignalingAvailable;
            result.MultiParticipantAvailable = result.SignalingAvailable;
            result.ParticipantModerationAvailable = result.SignalingAvailable;
            result.DeviceSwitchingAvailable = false;
            result.StatusText = result.SignalingAvailable
                ? "Conference command center ready. Up to 25 participants are supported; camera and voice devices are checked safely inside the window."
                : "Join a room before opening Camera Conference.";
            return result;
        }

        private static string BuildParticipationStatus(ConferenceCapabilitySnapshot result, NativeWebRtcStatus nativeStatus)
        {
            string status;
            // The first matching branch wins, so a missing WebRTC engine hides every device
            // message, and the engine details are appended only in that case.
            if (!result.WebRtcAvailable)
            {
                status = "Conference chat is available. Voice and video are unavailable because the WebRTC engine is not ready.";
            }
            else if (!result.CameraAvailable && result.MicrophoneAvailable && result.SpeakerAvailable)
            {
                status = "Ready for conference voice and messaging. No camera was detected, so video is optional and disabled.";
            }
            else if (!result.CameraAvailable)
            {
                status = "Conference messaging is available. No camera was detected; available audio devices can still be used.";
            }
            else if (!result.MicrophoneAvailable || !result.SpeakerAvailable)
            {
                status = "Conference video and messaging are available. One or more audio devices were not detected.";
            }
            else
            {
                status = "Conference ready for video, voice, and messaging.";
            }

            if (!result.WebRtcAvailable && nativeStatus != null && !string.IsNullOrWhiteSpace(nativeStatus.Details))
            {
                status += " " + nativeStatus.Details;
            }

            return status;
        }

        private static string BuildUnavailableReason(
            ConferenceCapabilitySnapshot result,
            NativeWebRtcStatus nativeStatus)
        {
            if (!result.SignalingAvailable)
            {
                return "Join a room before opening Camera Conference.";
            }

            return "Conference signaling is not available. Join a connected room and try again.";
        }
    }
}

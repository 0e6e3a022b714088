/*
 * Holds the conference window's microphone, camera, screen-share, hands-free and push-to-talk
 * flags, plus the private-call target. Bulk updates from media or device state overwrite the
 * flags, and single setters record one change each. The cross-links are these: a bulk update that
 * turns the microphone off, or enabling hands-free, releases push-to-talk, and holding
 * push-to-talk turns the microphone on.
 */
using System;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Mediates delayed UI response to media-device truth. Shell handlers
    /// express user intent, while UI-thread device and media-state events remain authoritative.
    /// </summary>
    internal sealed class ConferenceWindowSessionState
    {
        private bool privateCallMode;
        /// <summary>
        /// Starts as empty rather than null, and Normalize keeps it non-null afterwards.
        /// </summary>
        private string privateCallTarget = string.Empty;
        private bool microphoneOn;
        private bool cameraOn;
        private bool screenSharing;
        private bool handsFree;
        private bool pushToTalkHeld;

        public bool IsPrivateCall { get { return privateCallMode; } }
        public string PrivateCallTarget { get { return privateCallTarget; } }
        public bool MicrophoneOn { get { return microphoneOn; } }
        public bool CameraOn { get { return cameraOn; } }
        public bool ScreenSharing { get { return screenSharing; } }
        public bool HandsFree { get { return handsFree; } }
        public bool PushToTalkHeld { get { return pushToTalkHeld; } }

        /// <summary>
        /// Once called, the private-call flag stays true, since no member here clears it. A blank
        /// or null target is stored as an empty string.
        /// </summary>
        public void ConfigurePrivateCall(string targetUser)
        {
            privateCallMode = true;
            privateCallTarget = Normalize(targetUser);
        }

        public void ApplyMediaState(bool microphoneEnabled, bool cameraEnabled, bool screenShareEnabled)
        {
            microphoneOn = microphoneEnabled;
            cameraOn = cameraEnabled;
            screenSharing = screenShareEnabled;
            if (!microphoneOn) pushToTalkHeld = false;
        }

        /// <summary>
        /// Unlike ApplyMediaState, this leaves the screen-share flag unchanged.
        /// </summary>
        public void ApplyDeviceState(bool microphoneEnabled, bool cameraEnabled)
        {
            microphoneOn = microphoneEnabled;
            cameraOn = cameraEnabled;
            if (!microphoneOn) pushToTalkHeld = false;
        }

        public void SetMicrophone(bool enabled)
        {
            microphoneOn = enabled;
        }

        public void SetCamera(bool enabled)
        {
            cameraOn = enabled;
        }

        public void SetHandsFree(bool enabled)
        {
            handsFree = enabled;
            if (enabled) pushToTalkHeld = false;
        }

        public void SetPushToTalkHeld(bool held)
        {
            pushToTalkHeld = held;
            // Releasing push-to-talk (held false) leaves the microphone flag as it is.
            if (held) microphoneOn = true;
        }

        public void SetScreenSharing(bool enabled)
        {
            screenSharing = enabled;
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}

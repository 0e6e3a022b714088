using System;
using System.Globalization;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Builds the one-line status texts of the camera conference (diagnostics, signals, incoming
    /// request, call readiness, devices, quick test) from the controller's session state. It only
    /// reads state; the main window decides where the texts are shown.
    /// </summary>
    internal sealed class CameraConferenceDiagnosticsPresenter
    {
        private readonly CameraConferenceController controller;

        internal CameraConferenceDiagnosticsPresenter(CameraConferenceController controller)
        {
            this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        internal string BuildDiagnosticsText(string engineStatus)
        {
            // Safe turns a null or blank value into "-", so every field always shows and the line
            // keeps the same shape whatever the session state.
            return "Engine: " + Safe(engineStatus) +
                   " | Call: " + Safe(controller.LastCallStatus) +
                   " | Target: " + Safe(controller.CallTarget) +
                   " | Joined: " + Yes(controller.Joined) +
                   " | Cam/Mic/Share: " + OnOff(controller.CameraOn) + "/" + OnOff(controller.MicrophoneOn) + "/" + OnOff(controller.ScreenShareOn) +
                   " | Signals: " + Count(controller.SignalsSent) + " sent, " + Count(controller.SignalsReceived) + " received" +
                   " | Loopback frames: " + Count(controller.LoopbackFrameCounter);
        }

        internal string BuildSignalStatusText()
        {
            string text = "Signals sent: " + Count(controller.SignalsSent) + " | received: " + Count(controller.SignalsReceived);
            // DateTime.MinValue stands for "no signal test yet", so no time is appended until one
            // has run.
            if (controller.LastSignalTestUtc != DateTime.MinValue)
            {
                // The stored time is UTC and is shown in local time. The invariant culture keeps
                // the separators as colons, for example "last test 14:05:09".
                text += " | last test " + controller.LastSignalTestUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return text;
        }

        /// <summary>
        /// A pending offer is shown before a remembered invite, the order in which
        /// CameraConferenceSessionController.TakeIncoming answers them.
        /// </summary>
        internal string BuildIncomingStatusText()
        {
            // A sender that is only whitespace counts as no offer, so the check falls through to
            // the invite.
            if (!string.IsNullOrWhiteSpace(controller.PendingOfferFrom))
            {
                return "Incoming camera call from " + controller.PendingOfferFrom.Trim() + ". Press ACCEPT or DECLINE.";
            }

            if (!string.IsNullOrWhiteSpace(controller.LastInviteFrom))
            {
                return "Camera invite from " + controller.LastInviteFrom.Trim() +
                       (string.IsNullOrWhiteSpace(controller.LastInviteRoom) ? "" : " in " + controller.LastInviteRoom.Trim()) +
                       ". Press ACCEPT or DECLINE.";
            }

            return "No incoming camera request.";
        }

        internal string BuildCallReadinessText(bool serverConnected)
        {
            // Without a server connection only the status is shown. Call target and call ID are
            // left out even if they are set.
            if (!serverConnected)
            {
                return "Call readiness: connect to a room first. Status: " + Safe(controller.LastCallStatus);
            }

            return "Call readiness: " + (controller.CallActive ? "in call with " + Safe(controller.CallTarget) : "ready") +
                   " | Status: " + Safe(controller.LastCallStatus) +
                   (string.IsNullOrWhiteSpace(controller.CallId) ? "" : " | Call ID: " + controller.CallId.Trim());
        }

        internal string BuildDeviceReadinessText(int cameraCount, int microphoneCount, int speakerCount)
        {
            string text = "Devices: " + Count(cameraCount) + " camera(s), " + Count(microphoneCount) + " microphone(s), " +
                          Count(speakerCount) + " speaker(s) | " + Safe(controller.MediaService.CameraAvailabilityText);
            if (!string.IsNullOrWhiteSpace(controller.LastCameraStatus))
            {
                text += " | " + controller.LastCameraStatus.Trim();
            }
            return text;
        }

        internal string BuildQuickTestText()
        {
            // MinValue means no quick test time is known, so only the result (or "-") is shown,
            // with no time in brackets.
            if (controller.LastQuickTestUtc == DateTime.MinValue)
            {
                return "Quick test: " + Safe(controller.LastQuickTestResult);
            }

            return "Quick test: " + Safe(controller.LastQuickTestResult) + " (" +
                   controller.LastQuickTestUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// The invariant culture keeps the digits and the minus sign independent of the user's
        /// culture settings.
        /// </summary>
        private static string Count(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Yes(bool value)
        {
            return value ? "yes" : "no";
        }

        private static string OnOff(bool value)
        {
            return value ? "ON" : "OFF";
        }

        /// <summary>
        /// Null, empty and whitespace-only values all become "-". Any other value is trimmed.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }
    }
}

/*
 * Turns camera, microphone and device-refresh requests into calls on the shared media service, and
 * reports each camera change as an immutable result object. Turning the camera on has two stages:
 * enable the device, then start the preview. The service's CameraEnabled and PreviewRunning flags
 * are checked after each stage. Any refusal or exception at either stage runs a rollback that
 * stops the preview and disables the camera before a failure result is returned. Exception
 * messages are sorted into a failure kind and a user message by keyword matching.
 */
using System;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceDeviceController
    {
        private readonly CameraConferenceMediaService mediaService;

        internal CameraConferenceDeviceController(CameraConferenceMediaService mediaService)
        {
            this.mediaService = mediaService ?? throw new ArgumentNullException(nameof(mediaService));
        }

        /// <summary>
        /// Refreshes the device list and then runs the native WebRTC check on the same service;
        /// nothing is returned, so callers read the outcome from the service.
        /// </summary>
        internal void RefreshDevices()
        {
            mediaService.RefreshDevices();
            mediaService.CheckNativeWebRtc();
        }

        internal Task SetMicrophoneEnabledAsync(bool enabled)
        {
            return mediaService.SetMicrophoneEnabledAsync(enabled);
        }

        /// <summary>
        /// Never throws from the service calls: every exception is caught, rolled back and turned
        /// into a failure result. localUserName is only passed on to StartPreviewAsync.
        /// </summary>
        internal async Task<CameraConferenceCameraResult> SetCameraEnabledAsync(
            bool enabled,
            string localUserName)
        {
            // Turning off only pauses the preview and leaves the camera enabled, unless pausing
            // throws; then the full rollback runs and a DeviceError-based failure is returned.
            if (!enabled)
            {
                try
                {
                    await mediaService.PausePreviewAsync();
                    return CameraConferenceCameraResult.Off(mediaService.HasCameraDevice);
                }
                catch (Exception ex)
                {
                    await RollBackCameraStartAsync();
                    return CreateFailure(ex, mediaService.HasCameraDevice, CameraConferenceCameraFailureKind.DeviceError);
                }
            }

            try
            {
                await mediaService.SetCameraEnabledAsync(true);

                // The service can return without throwing yet leave the camera off, so the flag is
                // checked here; the availability text is read before rollback, and a blank text
                // falls back to the generic message.
                if (!mediaService.CameraEnabled)
                {
                    var refusalMessage = mediaService.CameraAvailabilityText;
                    await RollBackCameraStartAsync();

                    // With no device present the NoDevice result is returned directly, without
                    // classifying the refusal text.
                    if (!mediaService.HasCameraDevice)
                    {
                        return CameraConferenceCameraResult.Failed(
                            CameraConferenceCameraFailureKind.NoDevice,
                            "No camera was detected. Connect a webcam or choose another camera in Settings.",
                            hasCameraDevice: false);
                    }

                    return CreateFailure(
                        new InvalidOperationException(string.IsNullOrWhiteSpace(refusalMessage)
                            ? "The camera could not be opened."
                            : refusalMessage),
                        hasCameraDevice: true,
                        CameraConferenceCameraFailureKind.DeviceError);
                }

                await mediaService.StartPreviewAsync(localUserName);
                // Both flags must hold after the preview start; a running preview whose camera
                // flag has dropped still counts as a failure and is rolled back.
                var previewRunning = mediaService.CameraEnabled && mediaService.PreviewRunning;
                if (!previewRunning)
                {
                    await RollBackCameraStartAsync();
                    return CameraConferenceCameraResult.Failed(
                        CameraConferenceCameraFailureKind.PreviewFailed,
                        "The camera opened, but the local preview could not start.",
                        mediaService.HasCameraDevice);
                }

                return CameraConferenceCameraResult.Started(mediaService.HasCameraDevice || previewRunning);
            }
            catch (Exception ex)
            {
                await RollBackCameraStartAsync();
                return CreateFailure(ex, mediaService.HasCameraDevice, CameraConferenceCameraFailureKind.DeviceError);
            }
        }

        /// <summary>
        /// Each step has its own try block, so a failure while stopping the preview still lets the
        /// camera be disabled; errors from both calls are logged rather than rethrown.
        /// </summary>
        private async Task RollBackCameraStartAsync()
        {
            try { await mediaService.StopPreviewAsync(); }
            catch (Exception ex)
            {
                AppLogger.Error("CameraConferenceDeviceController camera cleanup failed.", ex);
            }

            try { await mediaService.SetCameraEnabledAsync(false); }
            catch (Exception ex)
            {
                AppLogger.Error("CameraConferenceDeviceController camera disable rollback failed.", ex);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: permission words, then busy words,
        /// then missing-device words or no device at all, then preview or frame words, then the
        /// caller's fallback kind. For example, "Access is denied because the device is busy"
        /// lowercases to contain "access" and yields PermissionBlocked, not DeviceBusy.
        /// </summary>
        private static CameraConferenceCameraResult CreateFailure(
            Exception error,
            bool hasCameraDevice,
            CameraConferenceCameraFailureKind fallback)
        {
            // GetBaseException unwraps to the innermost exception, so wrapped errors are matched
            // by their root message. A null error gives an empty message and lands on the
            // fallback, or on NoDevice when hasCameraDevice is false.
            var rawMessage = error == null ? string.Empty : error.GetBaseException().Message ?? string.Empty;
            // The lowercased copy is used only for matching; the fallback message appends the
            // original-case text.
            var message = rawMessage.ToLowerInvariant();

            if (message.Contains("access") || message.Contains("denied") ||
                message.Contains("permission") || message.Contains("privacy") ||
                message.Contains("unauthorized"))
            {
                return CameraConferenceCameraResult.Failed(
                    CameraConferenceCameraFailureKind.PermissionBlocked,
                    "Camera access is blocked by Windows privacy settings. Allow camera access for desktop apps, then retry.",
                    hasCameraDevice,
                    error);
            }

            if (message.Contains("busy") || message.Contains("in use") ||
                message.Contains("already used") || message.Contains("device is being used") ||
                message.Contains("0x800700aa"))
            {
                return CameraConferenceCameraResult.Failed(
                    CameraConferenceCameraFailureKind.DeviceBusy,
                    "The camera is already in use by another application. Close the other camera app, then retry.",
                    hasCameraDevice,
                    error);
            }

            // A false hasCameraDevice reaches this branch whatever the message says, unless an
            // earlier keyword matched. The result reports no device even when the caller passed
            // true and only the message matched.
            if (!hasCameraDevice || message.Contains("no camera") || message.Contains("no device") ||
                message.Contains("not found") || message.Contains("not detected"))
            {
                return CameraConferenceCameraResult.Failed(
                    CameraConferenceCameraFailureKind.NoDevice,
                    "No camera was detected. Connect a webcam or choose another camera in Settings.",
                    hasCameraDevice: false,
                    error);
            }

            if (message.Contains("preview") || message.Contains("frame"))
            {
                return CameraConferenceCameraResult.Failed(
                    CameraConferenceCameraFailureKind.PreviewFailed,
                    "The camera opened, but the local preview could not start.",
                    hasCameraDevice,
                    error);
            }

            // The fallback kind comes from the caller, and the raw message is appended as it was,
            // so "Timeout" becomes "The camera could not be started: Timeout".
            return CameraConferenceCameraResult.Failed(
                fallback,
                string.IsNullOrWhiteSpace(rawMessage)
                    ? "The camera could not be started."
                    : "The camera could not be started: " + rawMessage,
                hasCameraDevice,
                error);
        }
    }

    /// <summary>
    /// The constructor and setters are private, so instances come only from the static factories
    /// and do not change after creation.
    /// </summary>
    internal sealed class CameraConferenceCameraResult
    {
        private CameraConferenceCameraResult(
            bool cameraEnabled,
            bool previewRunning,
            bool hasCameraDevice,
            CameraConferenceCameraFailureKind failureKind,
            string userMessage,
            Exception error)
        {
            CameraEnabled = cameraEnabled;
            PreviewRunning = previewRunning;
            HasCameraDevice = hasCameraDevice;
            FailureKind = failureKind;
            // UserMessage is never null, so callers can show it without a check.
            UserMessage = userMessage ?? string.Empty;
            Error = error;
        }

        internal bool CameraEnabled { get; private set; }
        internal bool PreviewRunning { get; private set; }
        internal bool HasCameraDevice { get; private set; }
        internal CameraConferenceCameraFailureKind FailureKind { get; private set; }
        internal string UserMessage { get; private set; }
        internal Exception Error { get; private set; }
        /// <summary>
        /// Only a Started result satisfies this. Off has no failure kind but its camera and preview
        /// flags are false, and every Failed result has both flags false.
        /// </summary>
        internal bool Succeeded => CameraEnabled && PreviewRunning && FailureKind == CameraConferenceCameraFailureKind.None;

        internal static CameraConferenceCameraResult Started(bool hasCameraDevice)
        {
            return new CameraConferenceCameraResult(
                true,
                true,
                hasCameraDevice,
                CameraConferenceCameraFailureKind.None,
                "Camera enabled.",
                error: null);
        }

        internal static CameraConferenceCameraResult Off(bool hasCameraDevice)
        {
            return new CameraConferenceCameraResult(
                false,
                false,
                hasCameraDevice,
                CameraConferenceCameraFailureKind.None,
                "Camera disabled.",
                error: null);
        }

        internal static CameraConferenceCameraResult Failed(
            CameraConferenceCameraFailureKind failureKind,
            string userMessage,
            bool hasCameraDevice,
            Exception error = null)
        {
            return new CameraConferenceCameraResult(
                false,
                false,
                hasCameraDevice,
                failureKind,
                userMessage,
                error);
        }

        internal static CameraConferenceCameraResult NoDevice()
        {
            return Failed(
                CameraConferenceCameraFailureKind.NoDevice,
                "No camera was detected. Connect a webcam or choose another camera in Settings.",
                hasCameraDevice: false);
        }
    }
}

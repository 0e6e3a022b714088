/*
 * Keeps the conference microphone and camera in step with a shared session state object. Each
 * action calls a transport delegate, records the result in that state and calls
 * refreshPresentation so the window redraws. Hands-free and camera toggles run inside runBusyAsync
 * under a status label. Push-to-talk press and release call the microphone delegate directly, and
 * a press returns early while isBusy reports work in progress. After a push-to-talk release the
 * microphone goes back to the HandsFree value, so with hands-free on it stays open.
 */
using System;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera.Window
{
    internal sealed class ConferenceDevicePanelController
    {
        private readonly ConferenceWindowSessionState mediaState;
        private readonly Func<bool, Task> setMicrophoneAsync;
        private readonly Func<bool, Task<bool>> setCameraAsync;
        private readonly Func<string> cameraAvailabilityText;
        private readonly Func<bool> isBusy;
        private readonly Func<string, Func<Task>, Task> runBusyAsync;
        private readonly Action<string, bool> setStatus;
        private readonly Action refreshPresentation;

        /// <summary>
        /// All eight arguments are required, and the constructor throws ArgumentNullException on
        /// the first one that is null.
        /// </summary>
        public ConferenceDevicePanelController(ConferenceWindowSessionState mediaState, Func<bool, Task> setMicrophoneAsync, Func<bool, Task<bool>> setCameraAsync, Func<string> cameraAvailabilityText, Func<bool> isBusy, Func<string, Func<Task>, Task> runBusyAsync, Action<string, bool> setStatus, Action refreshPresentation)
        {
            this.mediaState = mediaState ?? throw new ArgumentNullException(nameof(mediaState));
            this.setMicrophoneAsync = setMicrophoneAsync ?? throw new ArgumentNullException(nameof(setMicrophoneAsync));
            this.setCameraAsync = setCameraAsync ?? throw new ArgumentNullException(nameof(setCameraAsync));
            this.cameraAvailabilityText = cameraAvailabilityText ?? throw new ArgumentNullException(nameof(cameraAvailabilityText));
            this.isBusy = isBusy ?? throw new ArgumentNullException(nameof(isBusy));
            this.runBusyAsync = runBusyAsync ?? throw new ArgumentNullException(nameof(runBusyAsync));
            this.setStatus = setStatus ?? throw new ArgumentNullException(nameof(setStatus));
            this.refreshPresentation = refreshPresentation ?? throw new ArgumentNullException(nameof(refreshPresentation));
        }

        /// <summary>
        /// These read straight through to the shared state, so they show changes made through any
        /// other holder of the same object.
        /// </summary>
        public bool MicrophoneOn { get { return mediaState.MicrophoneOn; } }
        public bool CameraOn { get { return mediaState.CameraOn; } }
        public bool HandsFree { get { return mediaState.HandsFree; } }
        public bool PushToTalkHeld { get { return mediaState.PushToTalkHeld; } }

        /// <summary>
        /// Records device states supplied by the caller without calling either transport delegate,
        /// then redraws.
        /// </summary>
        public void ApplyMediaState(bool microphoneEnabled, bool cameraEnabled)
        {
            mediaState.ApplyDeviceState(microphoneEnabled, cameraEnabled);
            refreshPresentation();
        }

        public async Task ToggleHandsFreeAsync()
        {
            // The target value is read before the busy wrapper, so the label and the applied value
            // match. Example: with HandsFree false, next is true, any held push-to-talk is
            // cleared, setMicrophoneAsync(true) is awaited and MicrophoneOn becomes true.
            bool next = !HandsFree;
            await runBusyAsync(next ? "Enabling hands-free microphone..." : "Disabling hands-free microphone...", async () =>
            {
                mediaState.SetHandsFree(next);
                mediaState.SetPushToTalkHeld(false);
                await setMicrophoneAsync(mediaState.HandsFree).ConfigureAwait(true);
                mediaState.SetMicrophone(mediaState.HandsFree);
                refreshPresentation();
                setStatus(mediaState.HandsFree ? "Hands-free is on. Your microphone remains open." : "Hands-free is off. Hold Push to talk to transmit.", false);
            }).ConfigureAwait(true);
        }

        public async Task PressPushToTalkAsync()
        {
            if (isBusy()) return;
            // The held flag is set and drawn before the await, so the button shows transmitting at
            // once; on failure only the flag is cleared and MicrophoneOn keeps its earlier value.
            mediaState.SetPushToTalkHeld(true);
            refreshPresentation();
            try
            {
                await setMicrophoneAsync(true).ConfigureAwait(true);
                mediaState.SetMicrophone(true);
                refreshPresentation();
                setStatus("Push to talk: transmitting.", false);
            }
            catch (Exception ex)
            {
                mediaState.SetPushToTalkHeld(false);
                refreshPresentation();
                setStatus("Push to talk failed: " + ex.GetBaseException().Message, true);
            }
        }

        public async Task ReleasePushToTalkAsync()
        {
            // A release with no recorded press returns at once and makes no transport call.
            if (!mediaState.PushToTalkHeld) return;
            mediaState.SetPushToTalkHeld(false);
            refreshPresentation();
            try
            {
                // The microphone returns to the hands-free level: HandsFree true keeps it open and
                // false mutes it. If the call throws, the state records the microphone as off,
                // whatever the transport did.
                await setMicrophoneAsync(mediaState.HandsFree).ConfigureAwait(true);
                mediaState.SetMicrophone(mediaState.HandsFree);
                refreshPresentation();
                setStatus(mediaState.HandsFree ? "Push to talk released. Hands-free remains on." : "Push to talk released. Microphone muted.", false);
            }
            catch (Exception ex)
            {
                mediaState.SetMicrophone(false);
                refreshPresentation();
                setStatus("Push-to-talk release failed safely: " + ex.GetBaseException().Message, true);
            }
        }

        public async Task ToggleCameraAsync()
        {
            // The stored camera state is the value setCameraAsync returns, not the requested one.
            // Example: asking for true and getting false stores false and shows
            // cameraAvailabilityText as an error status.
            bool next = !mediaState.CameraOn;
            try
            {
                await runBusyAsync(next ? "Starting camera preview..." : "Stopping camera...", async () =>
                {
                    bool transportCameraState = await setCameraAsync(next).ConfigureAwait(true);
                    mediaState.SetCamera(transportCameraState);
                    refreshPresentation();
                    // Worked cases: next true and result true gives "Camera enabled." with no
                    // error; next true and result false gives the availability text with the error
                    // flag; next false and result false gives "Camera disabled.".
                    setStatus(next && !transportCameraState ? cameraAvailabilityText() : (transportCameraState ? "Camera enabled." : "Camera disabled."), next && !transportCameraState);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // On any failure the camera is turned off at the transport and in state. A failing
                // rollback call is logged and does not stop the state from being set to off.
                try { await setCameraAsync(false).ConfigureAwait(true); }
                catch (Exception rollbackEx) { AppLogger.Error("Conference camera authoritative rollback failed.", rollbackEx); }
                mediaState.SetCamera(false);
                refreshPresentation();
                AppLogger.Error("Conference camera toggle failed safely.", ex);
                setStatus("Camera could not start: " + ex.GetBaseException().Message, true);
            }
        }
    }
}

/*
 * Watches a live webcam and recovers from its loss without a restart, and also drives the
 * conference lifecycle state and the main conference button. A two-second dispatcher timer has two
 * modes. While the camera is on, each tick checks that capture is running and that a frame arrived
 * in the last five seconds. If not, HandleCameraDeviceLostAsync forces the camera Off and updates
 * the UI, and BeginCameraDeviceRecovery switches the timer into polling mode. Polling refreshes
 * the device list and reports the camera available once a non-zero count holds for two polls, but
 * it never turns capture back on. The flags cameraDeviceMonitorTickInProgress,
 * cameraDeviceFaultHandling and cameraDeviceRecoveryActive, shared across these methods, stop
 * overlapping ticks and fault handling.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using ObneBex.Services.Camera;
using WpfBinding = System.Windows.Data.Binding;

namespace ObneBex
{
    // Recovers a USB webcam that disappears/reconnects without requiring a client relaunch.
    public partial class MainWindow
    {
        /// <summary>
        /// Creates the timer at most once and does not start it. Background priority runs ticks on
        /// the UI dispatcher below input and rendering work.
        /// </summary>
        private void InitializeCameraDeviceRecoveryMonitor()
        {
            // Without this guard a second call would attach the Tick handler again, and every tick
            // would then run twice.
            if (cameraDeviceRecoveryTimer != null)
                return;

            cameraDeviceRecoveryTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            cameraDeviceRecoveryTimer.Tick += CameraDeviceRecoveryTimer_Tick;
        }

        private void EnsureCameraDeviceRecoveryMonitorRunning()
        {
            // Recreates the timer if DisposeCameraDeviceRecoveryMonitor set it to null, so this
            // call can also restart monitoring after disposal.
            InitializeCameraDeviceRecoveryMonitor();
            if (cameraDeviceRecoveryTimer != null && !cameraDeviceRecoveryTimer.IsEnabled)
                cameraDeviceRecoveryTimer.Start();
        }

        private void StopCameraDeviceRecoveryMonitorWhenIdle()
        {
            // The timer must keep running while recovery polling is active or while the camera is
            // on, because either mode depends on its ticks.
            if (cameraDeviceRecoveryActive || cameraConferenceController.CameraOn)
                return;

            if (cameraDeviceRecoveryTimer != null && cameraDeviceRecoveryTimer.IsEnabled)
                cameraDeviceRecoveryTimer.Stop();
        }

        /// <summary>
        /// This is an async void event handler, and DispatcherTimer keeps raising ticks while an
        /// await below is pending. The in-progress flag makes those later ticks return at once
        /// instead of overlapping. Ticks are also ignored once application shutdown has begun or
        /// finished.
        /// </summary>
        private async void CameraDeviceRecoveryTimer_Tick(object sender, EventArgs e)
        {
            if (cameraDeviceMonitorTickInProgress || applicationShutdownCoordinator.IsRunning || applicationShutdownCoordinator.IsComplete)
                return;

            cameraDeviceMonitorTickInProgress = true;
            try
            {
                // During recovery a tick only polls the device inventory and skips the frame
                // health check.
                if (cameraDeviceRecoveryActive)
                {
                    PollForRecoveredCameraDevice();
                    return;
                }

                // With the camera off and no recovery pending there is nothing to watch, so the
                // timer stops itself.
                if (!cameraConferenceController.CameraOn)
                {
                    StopCameraDeviceRecoveryMonitorWhenIdle();
                    return;
                }

                CameraConferenceMediaService liveMediaService = cameraConferenceController.MediaService;
                DateTime lastFrameUtc = liveMediaService.LastLocalFrameUtc;
                bool captureRunning = liveMediaService.LocalCaptureRunning;
                // MinValue means no frame has arrived yet. For example, with the last frame at
                // 12:00:00 and a tick at 12:00:06, the 6-second gap exceeds 5, the frame counts as
                // stale, and the "stopped delivering" text is chosen because capture still reports
                // running.
                bool lastFrameIsStale = lastFrameUtc == DateTime.MinValue ||
                                        DateTime.UtcNow - lastFrameUtc > TimeSpan.FromSeconds(5);

                if (!captureRunning || lastFrameIsStale)
                {
                    string detail = captureRunning
                        ? "The webcam stopped delivering video frames."
                        : "The webcam capture session stopped unexpectedly.";
                    await HandleCameraDeviceLostAsync(detail);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here because an exception escaping an async void handler
                // would reach the dispatcher.
                AppLogger.Error("Camera device health monitor failed safely.", ex);
            }
            finally
            {
                // Clearing the flag in finally lets the next tick run even when this one threw.
                cameraDeviceMonitorTickInProgress = false;
            }
        }

        private async Task HandleCameraDeviceLostAsync(string detail)
        {
            // Uses its own guard, separate from the tick flag, so a second loss report made while
            // one is being handled returns at once.
            if (cameraDeviceFaultHandling || applicationShutdownCoordinator.IsRunning || applicationShutdownCoordinator.IsComplete)
                return;

            cameraDeviceFaultHandling = true;
            try
            {
                // A blank detail is replaced with a generic sentence so the log line and recovery
                // detail always carry text.
                string safeDetail = string.IsNullOrWhiteSpace(detail)
                    ? "The camera device was disconnected or stopped responding."
                    : detail.Trim();
                AppLogger.Error("Camera device loss detected. " + safeDetail);

                try
                {
                    // The normal path turns the camera off through the conference code. If that
                    // throws, the preview is stopped directly and both flags are cleared by hand
                    // so the UI does not show a dead camera as On.
                    await ConferenceSetCameraAsync(false);
                }
                catch (Exception cleanupEx)
                {
                    AppLogger.Error("Camera device-loss shutdown failed safely.", cleanupEx);
                    try { await cameraConferenceController.MediaService.StopPreviewAsync(); } catch (Exception previewEx) { AppLogger.Error("Camera device-loss preview cleanup failed.", previewEx); }
                    cameraConferenceController.CameraOn = false;
                    cameraConferenceController.PreviewOn = false;
                }

                // Refreshes the device list so that HasCameraDevice below reflects the hardware
                // present after the loss.
                try { cameraConferenceController.DeviceController.RefreshDevices(); } catch (Exception refreshEx) { AppLogger.Error("Camera device refresh after loss failed safely.", refreshEx); }

                // A device that is still enumerated points to a stalled or busy camera rather than
                // an unplugged one, and the user message is chosen to match.
                bool replacementStillPresent = cameraConferenceController.MediaService.HasCameraDevice;
                string lostMessage = replacementStillPresent
                    ? "Camera stopped responding and was forced Off. Reconnect it or close other camera applications, then retry."
                    : "Camera disconnected and was forced Off. Reconnect the webcam; Camera will remain Off until you turn it on again.";
                // The flags are forced off here whichever path above ran, before the status and
                // tile are updated.
                cameraConferenceController.CameraOn = false;
                cameraConferenceController.PreviewOn = false;
                cameraConferenceController.LastCameraStatus = lostMessage;

                CameraConferenceVideoTile localTile = cameraConferenceController.LocalTile;
                if (localTile != null)
                {
                    localTile.ClearVideoFrame();
                    localTile.SetStatus(lostMessage);
                }

                ConferenceRefreshWindow();
                AddSystemMessage("[CAMERA] " + lostMessage);

                // Recovery starts only after the UI shows the loss. The fault flag is cleared in
                // finally even if this call throws.
                BeginCameraDeviceRecovery(safeDetail);
            }
            finally
            {
                cameraDeviceFaultHandling = false;
            }
        }

        private void BeginCameraDeviceRecovery(string faultDetail)
        {
            EnsureCameraDeviceRecoveryMonitorRunning();
            // The generation counter tags the log lines of each recovery episode. The baseline
            // device count taken below is what the first poll compares against.
            cameraDeviceRecoveryGeneration++;
            cameraDeviceRecoveryActive = true;
            cameraDeviceRecoveryStablePolls = 0;
            cameraDeviceRecoveryFaultDetail = string.IsNullOrWhiteSpace(faultDetail)
                ? "Camera device unavailable."
                : faultDetail.Trim();
            cameraDeviceRecoveryLastCount = SafeRefreshAndGetCameraCount();
            AppLogger.Info("Camera device recovery started. generation=" + cameraDeviceRecoveryGeneration + ", cameras=" + cameraDeviceRecoveryLastCount + ", fault=" + cameraDeviceRecoveryFaultDetail);
        }

        /// <summary>
        /// Each tick runs this while recovery is active. A non-zero camera count must hold for two
        /// polls before the device is reported back. For example, starting from a baseline of 0, a
        /// poll that sees 1 logs the change, resets the counter and raises it to 1. The next poll
        /// that still sees 1 raises it to 2 and ends recovery.
        /// </summary>
        private void PollForRecoveredCameraDevice()
        {
            int countBeforePoll = cameraDeviceRecoveryLastCount;
            int countAfterPoll = SafeRefreshAndGetCameraCount();

            // Any change in count, up or down, restarts the stability count, so a device that has
            // only just appeared must stay for another poll.
            if (countAfterPoll != countBeforePoll)
            {
                AppLogger.Info("Camera device inventory changed during recovery. generation=" +
                               cameraDeviceRecoveryGeneration + ", oldCount=" + countBeforePoll +
                               ", newCount=" + countAfterPoll);
                cameraDeviceRecoveryLastCount = countAfterPoll;
                cameraDeviceRecoveryStablePolls = 0;

                UpdateCameraConferenceDeviceReadinessText();
                UpdateCameraConferenceDiagnosticsText();
            }

            // Zero cameras, which also covers an enumeration failure, leaves nothing to recover
            // and restarts the stability count.
            if (countAfterPoll <= 0)
            {
                cameraDeviceRecoveryStablePolls = 0;
                return;
            }

            cameraDeviceRecoveryStablePolls++;
            if (cameraDeviceRecoveryStablePolls < 2)
                return;

            int recoveredGeneration = cameraDeviceRecoveryGeneration;
            // Recovery is cleared before calling StopCameraDeviceRecoveryMonitorWhenIdle.
            // Otherwise that method would see recovery still active and keep the timer running.
            cameraDeviceRecoveryActive = false;
            cameraDeviceRecoveryStablePolls = 0;
            StopCameraDeviceRecoveryMonitorWhenIdle();

            cameraConferenceController.LastCameraStatus = "Camera device is available again. Camera remains Off—press Camera On when you are ready.";
            CameraConferenceVideoTile localTile = cameraConferenceController.LocalTile;
            // If the camera is already On again, its tile is left alone so a live view is not
            // blanked.
            if (localTile != null && !cameraConferenceController.CameraOn)
            {
                localTile.ClearVideoFrame();
                localTile.SetStatus("Camera device is available again. Camera remains Off—press Camera On when you are ready.");
            }

            UpdateCameraConferenceDeviceReadinessText();
            UpdateCameraConferenceDiagnosticsText();
            ConferenceRefreshWindow();
            AddSystemMessage("[CAMERA] Camera device is available again. Camera remains Off—press Camera On when you are ready.");

            AppLogger.Info("Camera device recovery ready. generation=" + recoveredGeneration + ", cameras=" + countAfterPoll + ". Capture remains Off pending explicit user action.");
        }

        /// <summary>
        /// Returns 0 on any failure, and PollForRecoveredCameraDevice treats that result as no
        /// camera present.
        /// </summary>
        private int SafeRefreshAndGetCameraCount()
        {
            try
            {
                cameraConferenceController.DeviceController.RefreshDevices();
                return GetCameraConferenceDeviceCount(cameraConferenceController.MediaService.Cameras);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Camera recovery device enumeration failed safely.", ex);
                return 0;
            }
        }

        /// <summary>
        /// Runs after the user starts the camera again. Clearing the recovery flag returns the
        /// timer to health-check mode, and Ensure keeps it running to watch the camera that is now
        /// live.
        /// </summary>
        private void CompleteCameraDeviceRecoveryAfterSuccessfulStart()
        {
            if (!cameraDeviceRecoveryActive)
                return;

            int completedGeneration = cameraDeviceRecoveryGeneration;
            cameraDeviceRecoveryActive = false;
            cameraDeviceRecoveryStablePolls = 0;
            EnsureCameraDeviceRecoveryMonitorRunning();

            AppLogger.Info("Camera device recovery completed by successful user restart. generation=" + completedGeneration);
        }

        private void DisposeCameraDeviceRecoveryMonitor()
        {
            // The recovery state is reset even when no timer exists, so a later start begins
            // clean.
            cameraDeviceRecoveryActive = false;
            cameraDeviceRecoveryStablePolls = 0;

            if (cameraDeviceRecoveryTimer == null)
                return;

            try
            {
                cameraDeviceRecoveryTimer.Stop();
                cameraDeviceRecoveryTimer.Tick -= CameraDeviceRecoveryTimer_Tick;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Camera device recovery monitor disposal failed safely.", ex);
            }
            // The reference is dropped even if Stop or the unsubscribe threw, so the next Ensure
            // call builds a fresh timer.
            cameraDeviceRecoveryTimer = null;
        }

        internal ConferenceState CurrentConferenceState
        {
            get { return conferenceLifecycle.State; }
        }

        internal ConferenceCapabilitySnapshot CurrentConferenceCapabilities
        {
            get { return conferenceLifecycle.Capabilities; }
        }

        private void SetConferenceState(ConferenceState nextState, string reason)
        {
            // TransitionTo returns the prior state for the log line. The main button is refreshed
            // after every transition.
            ConferenceState previousState = conferenceLifecycle.TransitionTo(nextState);
            AppLogger.Info("Conference state " + previousState + " -> " + nextState + (string.IsNullOrWhiteSpace(reason) ? "" : " | " + reason));
            ApplyConferenceCapabilityToMainButton(false);
        }

        private ConferenceCapabilitySnapshot EvaluateConferenceCapabilities(bool force)
        {
            // Capability evaluation takes the room connection state, whether a writer exists, and
            // the media service. The force flag is passed through to the lifecycle object.
            return conferenceLifecycle.EvaluateCapabilities(
                force,
                IsConnectionActive(CurrentConnectionRoomState),
                writer != null,
                cameraConferenceController.MediaService);
        }

        /// <summary>
        /// Does nothing until the button element exists. While startup is in progress or the state
        /// is Preparing, Joining or Leaving, the button is disabled and dimmed to 0.72 opacity. Its
        /// tooltip always shows the capability status text, and errors are logged rather than
        /// thrown.
        /// </summary>
        private void ApplyConferenceCapabilityToMainButton(bool forceCheck)
        {
            try
            {
                if (CameraConferenceButton == null)
                    return;

                ConferenceCapabilitySnapshot capabilities = EvaluateConferenceCapabilities(forceCheck);
                bool busy = conferenceLifecycle.StartupInProgress ||
                            conferenceLifecycle.State == ConferenceState.Preparing ||
                            conferenceLifecycle.State == ConferenceState.Joining ||
                            conferenceLifecycle.State == ConferenceState.Leaving;
                CameraConferenceButton.IsEnabled = !busy;
                CameraConferenceButton.ToolTip = capabilities.StatusText;
                CameraConferenceButton.Opacity = busy ? 0.72 : 1.0;
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyConferenceCapabilityToMainButton failed.", ex);
            }
        }

        private async Task<bool> PrepareConferenceAsync()
        {
            // Returns false without changing state when the lifecycle refuses to begin startup.
            // Every path past this point reaches EndStartup in the finally block.
            if (!conferenceLifecycle.TryBeginStartup())
                return false;

            SetConferenceState(ConferenceState.Preparing, "Checking devices and WebRTC readiness.");
            try
            {
                // Re-evaluates with force set to true, so the check reflects the current devices
                // and connection.
                ConferenceCapabilitySnapshot capabilities = EvaluateConferenceCapabilities(true);
                if (!capabilities.IsAvailable)
                {
                    SetConferenceState(ConferenceState.Unavailable, capabilities.StatusText);
                    AddSystemMessage("[CONFERENCE] " + capabilities.StatusText);
                    return false;
                }

                AddSystemMessage("[CONFERENCE] Opening in safe chat-first mode. Camera and voice can be enabled inside the conference window.");
                // Success only marks the conference Idle for messaging. Camera and voice devices
                // are not touched here.
                SetConferenceState(ConferenceState.Idle, "Conference ready for messaging. Media devices have not been initialized yet.");
                return true;
            }
            catch (Exception ex)
            {
                // On failure the state becomes Failed before cleanup runs, so the button and log
                // reflect the error even if cleanup is slow.
                SetConferenceState(ConferenceState.Failed, ex.GetBaseException().Message);
                AppLogger.Error("PrepareConferenceAsync failed.", ex);
                await CleanupPartialConferenceStartupAsync();
                AddSystemMessage("[CONFERENCE ERROR] " + ex.GetBaseException().Message);
                return false;
            }
            finally
            {
                conferenceLifecycle.EndStartup();
                ApplyConferenceCapabilityToMainButton(false);
            }
        }

        internal async Task HandleConferenceWindowStartupFailureAsync(Exception exception)
        {
            // A null exception is replaced with a generic one so the state reason, the log and the
            // chat message all have text.
            Exception failure = exception ?? new InvalidOperationException("The conference window could not be initialized.");
            SetConferenceState(ConferenceState.Failed, failure.GetBaseException().Message);
            AppLogger.Error("Conference window startup failed.", failure);
            await CleanupPartialConferenceStartupAsync();
            ApplyConferenceCapabilityToMainButton(true);
            AddSystemMessage("[CONFERENCE ERROR] The conference window could not open. " + failure.GetBaseException().Message);
        }

        /// <summary>
        /// Cleanup errors are logged and swallowed so the failure paths that call this still finish
        /// their UI updates.
        /// </summary>
        private async Task CleanupPartialConferenceStartupAsync()
        {
            try
            {
                await cameraConferenceController.SessionController.CleanupPartialStartupAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Conference partial cleanup failed.", ex);
            }
        }
    }
}

/*
 * Builds and runs this window's ordered shutdown plan, and writes a per-run certification report
 * from the application log. BuildManagedShutdownPlan lists named steps: cancel recovery, reset the
 * session, stop DispatcherTimers, dispose controllers, release audio, network and conference
 * media, close windows, audit that everything is idle, then release diagnostics and sounds.
 * ShutdownManagedResourceLifetimes hands that list to the shutdown coordinator. The idle audit
 * logs a PASS or FAILED line, which GeneratePlatinumTierOneReport searches for along with other
 * log markers to score six gates. Private chat windows are kept in a set guarded by
 * privateWindowLifetimeSync: they are added on registration, removed by their Closed handler and
 * closed in bulk during shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObneBex.Services;
using ObneBex.Services.Camera;
using ObneBex.Services.Camera.Sipsorcery;
using ObneBex.Services.Lifetime;
using ObneBex.Services.Voice;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads the whole current log and keeps only the lines stamped with this run's tag. It
        /// scores six gates by searching that text for fixed markers, then saves the report under
        /// Logs, logs the verdict, posts a chat system message and shows the report in a message
        /// box. Any exception while reading, scoring or writing is caught below, so the user sees a
        /// single error box instead of a partial report.
        /// </summary>
        private void GeneratePlatinumTierOneReport()
        {
            try
            {
                string logPath = AppLogger.GetCurrentLogPath();
                // A missing log file gives empty text, so every gate that needs a marker scores as
                // not proven instead of throwing.
                string allText = File.Exists(logPath) ? File.ReadAllText(logPath, Encoding.UTF8) : string.Empty;
                // The tag includes both brackets, so for run id 7 the tag [run=7] does not match
                // lines tagged [run=17] or [run=70]. Lines from other runs in the same file are
                // therefore ignored.
                string runTag = "[run=" + AppLogger.CurrentRunId + "]";

                StringBuilder runText = new System.Text.StringBuilder();
                using (StringReader reader = new System.IO.StringReader(allText))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Case-insensitive ordinal match anywhere in the line, so the tag may
                        // appear at any position in a log entry.
                        if (line.IndexOf(runTag, StringComparison.OrdinalIgnoreCase) >= 0)
                            runText.AppendLine(line);
                    }
                }
                string text = runText.ToString();

                // A PASS marker alone is not enough: either failure marker anywhere in this run's
                // text vetoes the gate, whatever order they were logged in.
                bool stressPassed = Contains(text, "PTT CERTIFICATION PASS")
                    && !Contains(text, "PTT CERTIFICATION IMMEDIATE FAILURE")
                    && !Contains(text, "FAILED TO REACH COLD STATE");
                // Counts non-overlapping occurrences; the number is shown in the PASS detail text
                // for gate 2.
                int persistenceSuccesses = Count(text, "Local camera tile persistence check");
                bool persistencePassed = persistenceSuccesses > 0
                    && !Contains(text, "Local camera tile persistence FAILED");
                // Needs at least one bracketed session idle audit entry, and no FAILED entry for
                // any of the Disconnect, RoomTransition or SignOut kinds.
                bool idlePassed = Contains(text, "Session idle audit")
                    && Contains(text, "Session idle audit [")
                    && !Contains(text, "Session idle audit [Disconnect] FAILED")
                    && !Contains(text, "Session idle audit [RoomTransition] FAILED")
                    && !Contains(text, "Session idle audit [SignOut] FAILED");
                // This marker is logged by AuditApplicationShutdownIdleState, which runs as a
                // shutdown step. The gate can only pass once that step has logged for this run.
                bool appIdlePassed = Contains(text, "Application terminal idle audit PASS");
                // The camera gate needs some camera failure category to have actually occurred. A
                // run with no camera failure leaves cameraFailureRolledBack false, and so does
                // either rollback-violation marker.
                bool cameraFailureObserved = Contains(text, "NO CAMERA DEVICE") || Contains(text, "CAMERA IS IN USE") || Contains(text, "CAMERA PERMISSION REQUIRED") || Contains(text, "CAMERA PREVIEW FAILED");
                bool cameraFailureRolledBack = cameraFailureObserved && !(Contains(text, "camera failure rollback FAILED") || Contains(text, "Camera On after failed startup"));
                // Both the PENDING and the READY settlement states must appear in the run, and
                // either violation marker overrides them.
                bool hostAuthorityPassed = Contains(text, "Room authority settlement: READY")
                    && Contains(text, "Room authority settlement: PENDING")
                    && !(Contains(text, "HOST AUTHORITY VIOLATION") || Contains(text, "unauthorized host command sent"));

                StringBuilder report = new System.Text.StringBuilder();
                report.AppendLine("REAPERS CHAT ZONE - PLATINUM TIER-1 RUNTIME REPORT");
                report.AppendLine("Run ID: " + AppLogger.CurrentRunId);
                // Round-trip ISO 8601 format, in UTC.
                report.AppendLine("Generated UTC: " + DateTime.UtcNow.ToString("O"));
                report.AppendLine();
                AppendGate(report, "1. PTT stress proof", stressPassed, stressPassed ? "30-minute certification PASS and no cold-state failures." : "NOT PROVEN: complete Ctrl+Shift+F12 certification with all required physical cases.");
                AppendGate(report, "2. Local camera tile survives rebuild", persistencePassed, persistencePassed ? persistenceSuccesses + " successful persistence checks and no failures." : "NOT PROVEN: camera must remain live through page/join/refresh rebuilds.");
                AppendGate(report, "3a. Leave fully idle", idlePassed, idlePassed ? "Session idle audit evidence found with no recorded failure." : "NOT PROVEN: perform Leave while mic/camera/share have been active.");
                AppendGate(report, "3b. Exit fully idle", appIdlePassed, appIdlePassed ? "Terminal idle PASS recorded." : "NOT PROVEN UNTIL APP CLOSE: terminal result is written during shutdown.");
                AppendGate(report, "4. Honest camera failure", cameraFailureRolledBack, cameraFailureRolledBack ? "A real camera failure category was exercised with no rollback violation." : "NOT PROVEN: test no-device, busy-device, or privacy-blocked startup.");
                AppendGate(report, "5. Host buttons role-safe", hostAuthorityPassed, hostAuthorityPassed ? "PENDING and READY authority boundaries observed with no violation." : "NOT PROVEN: test join, role upgrade/downgrade, reconnect, and room switch.");
                // Overall PASS needs all six gates. One pending gate, including 3b, makes the
                // verdict incomplete.
                bool overall = stressPassed && persistencePassed && idlePassed && appIdlePassed && cameraFailureRolledBack && hostAuthorityPassed;
                report.AppendLine();
                report.AppendLine("OVERALL: " + (overall ? "PLATINUM TIER-1 PASS" : "PLATINUM CANDIDATE - PROOF INCOMPLETE"));

                // Reports go in a Logs folder beside the executable. CreateDirectory does nothing
                // when the folder already exists.
                string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(directory);
                // One file per run id, so generating the report again within the same run
                // overwrites the earlier file.
                string path = Path.Combine(directory, "platinum_tier1_" + AppLogger.CurrentRunId + ".txt");
                File.WriteAllText(path, report.ToString(), Encoding.UTF8);
                AppLogger.Info("Platinum Tier-1 report generated. overall=" + (overall ? "PASS" : "INCOMPLETE") + " path=" + path);
                AddSystemMessage("Tier-1 report: " + (overall ? "PASS" : "proof incomplete") + ". Saved to Logs\\" + Path.GetFileName(path));
                // The box uses the Warning icon whenever any gate is still pending.
                RczMessageBox.Show(report.ToString(), "Platinum Tier-1 Runtime Report", MessageBoxButton.OK, overall ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppLogger.Error("GeneratePlatinumTierOneReport failed.", ex);
                RczMessageBox.Show("The Tier-1 report could not be generated. Check the client log for details.", "Platinum Report", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes a gate as two lines: a [PASS] or [PENDING] header followed by the title, then the
        /// detail indented by eight spaces.
        /// </summary>
        private static void AppendGate(StringBuilder report, string title, bool passed, string detail)
        {
            report.AppendLine((passed ? "[PASS] " : "[PENDING] ") + title);
            report.AppendLine("        " + detail);
        }

        /// <summary>
        /// Case-insensitive ordinal substring test used by every gate check in the report.
        /// </summary>
        private static bool Contains(string text, string value)
        {
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Counts non-overlapping matches by resuming the search just past each hit. For text "abab
        /// ab" and value "ab" the hits are at 0, 2 and 5, giving 3; for "aaaa" and "aa" the result
        /// is 2, not 3.
        /// </summary>
        private static int Count(string text, string value)
        {
            int count = 0;
            int index = 0;
            while ((index = text.IndexOf(value, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                index += value.Length;
            }
            return count;
        }

        /// <summary>
        /// Builds a fresh plan on every call and passes it, with the reason string, to
        /// applicationShutdownCoordinator, which carries the steps out.
        /// </summary>
        internal void ShutdownManagedResourceLifetimes(string reason)
        {
            applicationShutdownCoordinator.Execute(reason, BuildManagedShutdownPlan());
        }

        /// <summary>
        /// Returns the shutdown steps in list order, each pairing a readable description with an
        /// action. Steps that still use cameraConferenceController (its timers, active window and
        /// media service) come before the step that disposes it. The idle audit comes after every
        /// step whose fields it checks, so only diagnostics and sounds are released after it.
        /// </summary>
        private IList<ApplicationShutdownStep> BuildManagedShutdownPlan()
        {
            List<ApplicationShutdownStep> steps = new List<ApplicationShutdownStep>();

            // Listed first, ahead of the session reset and all disposals, so recovery is cancelled
            // before the connection is forced idle.
            steps.Add(new ApplicationShutdownStep(
                "cancelling automatic network recovery",
                () => CancelAutomaticNetworkRecovery("application shutdown")));
            steps.Add(new ApplicationShutdownStep(
                "forcing the active connection and capture session fully idle",
                () => ResetConnectionSessionState(ConnectionSessionResetKind.ApplicationShutdown, "application shutdown")));
            steps.Add(new ApplicationShutdownStep(
                "disposing platinum notifications",
                DisposePlatinumNotifications));
            steps.Add(new ApplicationShutdownStep(
                "clearing notification correlation state",
                ResetNotificationReliabilityState));
            steps.Add(new ApplicationShutdownStep(
                "disposing audio-device recovery monitoring",
                DisposeAudioDeviceRecoveryMonitor));
            steps.Add(new ApplicationShutdownStep(
                "disposing camera-device recovery monitoring",
                DisposeCameraDeviceRecoveryMonitor));
            steps.Add(new ApplicationShutdownStep(
                "stopping the talking indicator timer",
                () => StopAndReleaseTimer(ref talkingIconTimer, TalkingIconTimer_Tick, "talking icon timer")));
            steps.Add(new ApplicationShutdownStep(
                "stopping the friend-request flash timer",
                () => StopAndReleaseTimer(ref friendRequestFlashTimer, FriendRequestFlashTimer_Tick, "friend request flash timer")));
            steps.Add(new ApplicationShutdownStep(
                "stopping the automatic low-FX timer",
                () => StopAndReleaseTimer(ref autoLowFxTimer, AutoLowFxTimer_Tick, "automatic low-FX timer")));
            steps.Add(new ApplicationShutdownStep(
                "stopping the global FX refresh timer",
                () => StopAndReleaseTimer(ref globalWindowFxRefreshTimer, GlobalWindowFxRefreshTimer_Tick, "global FX refresh timer")));
            // Disposes the controller and clears the field, so running the plan again finds null
            // and skips it.
            steps.Add(new ApplicationShutdownStep(
                "disposing connection experience presentation",
                () =>
                {
                    if (connectionExperiencePresentationController != null)
                    {
                        connectionExperiencePresentationController.Dispose();
                        connectionExperiencePresentationController = null;
                    }
                }));
            steps.Add(new ApplicationShutdownStep(
                "stopping the first-room welcome timer",
                () => StopAndReleaseTimer(ref firstRoomWelcomeDelayTimer, FirstRoomWelcomeDelayTimer_Tick, "first-room welcome timer")));
            steps.Add(new ApplicationShutdownStep(
                "stopping the main particle timer",
                () => StopAndReleaseTimer(ref reaperParticleTimer, ReaperParticleTimer_Tick, "main particle timer")));
            // Clearing cameraConferenceVisualTimerController here is what lets the audit's
            // timersIdle check pass for that field.
            steps.Add(new ApplicationShutdownStep(
                "stopping conference visual timers",
                () =>
                {
                    if (cameraConferenceVisualTimerController != null)
                    {
                        cameraConferenceVisualTimerController.Dispose();
                        cameraConferenceVisualTimerController = null;
                    }
                    cameraConferenceUi.Clear();
                }));
            // Uses cameraConferenceController, which is still alive here because it is disposed
            // only in a later step.
            steps.Add(new ApplicationShutdownStep(
                "stopping conference timers",
                () => cameraConferenceController.TimerManager.ReleaseAll()));
            // No tick handler is passed, so this timer is only stopped and its field cleared.
            steps.Add(new ApplicationShutdownStep(
                "stopping the taskbar flash timer",
                () => StopAndReleaseTimer(ref reapersTaskbarFlashTimer, null, "taskbar flash timer")));
            steps.Add(new ApplicationShutdownStep(
                "stopping PTT stress certification",
                ReleasePttStressCertification));
            // Also clears both push-to-talk timer fields that the idle audit later checks.
            steps.Add(new ApplicationShutdownStep(
                "releasing PTT watchdogs and global input handlers",
                ReleasePushToTalkAndWindowInputResources));
            steps.Add(new ApplicationShutdownStep(
                "stopping the voice transmit pulse",
                () => UpdateVoiceTransmitPulse(false)));
            steps.Add(new ApplicationShutdownStep(
                "disposing the public chat list controller",
                () =>
                {
                    if (publicChatListController != null)
                    {
                        publicChatListController.Dispose();
                        publicChatListController = null;
                    }
                }));
            steps.Add(new ApplicationShutdownStep(
                "disposing the friend action coordinator",
                () =>
                {
                    if (friendActionCoordinator != null)
                    {
                        friendActionCoordinator.Dispose();
                        friendActionCoordinator = null;
                    }
                }));
            steps.Add(new ApplicationShutdownStep(
                "disposing the host action permission controller",
                () =>
                {
                    if (hostActionPermissionController != null)
                    {
                        hostActionPermissionController.Dispose();
                        hostActionPermissionController = null;
                    }
                }));
            steps.Add(new ApplicationShutdownStep(
                "releasing global FX resources",
                ReleaseGlobalFxResources));
            // A private-room or invite window releases only its own resources; the process-wide
            // image registrations and the other windows belong to the application's main window.
            bool applicationMainWindow = Application.Current == null || ReferenceEquals(Application.Current.MainWindow, this);
            if (applicationMainWindow)
                steps.Add(new ApplicationShutdownStep(
                    "clearing local image source registrations",
                    () => AsyncImageLoader.ClearLocalImageRegistrations()));
            steps.Add(new ApplicationShutdownStep(
                "disposing transfer and update coordinators",
                () =>
                {
                    // The active upload is cancelled before its coordinator is disposed.
                    CancelActiveFileUpload("managed resource shutdown");
                    DisposeFileUploadCoordinator();
                    DisposeClientUpdateCoordinator();
                }));
            steps.Add(new ApplicationShutdownStep(
                "releasing audio and network resources",
                ReleaseAudioAndNetworkResources));
            steps.Add(new ApplicationShutdownStep(
                "releasing conference resources",
                ReleaseConferenceResources));
            steps.Add(new ApplicationShutdownStep(
                "closing owned windows and overlays",
                ReleaseOwnedWindowsAndOverlays));
            // Only the main window sweeps all other application windows; a secondary window leaves
            // them alone.
            if (applicationMainWindow)
                steps.Add(new ApplicationShutdownStep(
                    "closing remaining application windows",
                    CloseRemainingApplicationWindows));
            steps.Add(new ApplicationShutdownStep(
                "disposing administration services",
                () =>
                {
                    if (adminModerationCoordinator != null)
                    {
                        adminModerationCoordinator.Dispose();
                        adminModerationCoordinator = null;
                    }
                    if (adminCommandService != null)
                        adminCommandService.Dispose();
                }));
            // Placed after every step that still reads cameraConferenceController.
            steps.Add(new ApplicationShutdownStep(
                "disposing the camera conference controller",
                DisposeCameraConferenceControllers));
            steps.Add(new ApplicationShutdownStep(
                "disposing the system tray icon",
                DisposeSystemTray));
            // Runs after the timers, push-to-talk timers, tray icon, audio hardware and conference
            // have been released, so it reports what those steps left behind. Its PASS line feeds
            // gate 3b of the report.
            steps.Add(new ApplicationShutdownStep(
                "verifying terminal application idle state",
                AuditApplicationShutdownIdleState));
            // Last of all, after the audit, which checks neither diagnostics nor sounds.
            steps.Add(new ApplicationShutdownStep(
                "releasing diagnostics and sounds",
                ReleaseDiagnosticsAndSounds));

            return steps;
        }
        /// <summary>
        /// Returns the certification state to its inactive defaults and releases its timer. Calling
        /// it again does no harm, because StopAndReleaseTimer returns at once for an already-null
        /// timer.
        /// </summary>
        private void ReleasePttStressCertification()
        {
            pttCertificationActive = false;
            pttCertificationInputPath = PttCertificationInputPath.None;
            pttCertificationPointerLeftWhileHeld = false;
            pttCertificationDragObservedForCurrentPress = false;
            pttCertificationMousePressObserved = false;
            pttCertificationKeyboardPressObserved = false;
            StopAndReleaseTimer(ref pttCertificationTimer, PttCertificationTimer_Tick, "PTT certification timer");
        }

        /// <summary>
        /// Closes every application window except this one; only the main window's plan adds this
        /// step.
        /// </summary>
        private void CloseRemainingApplicationWindows()
        {
            Application application = Application.Current;
            if (application == null || application.Windows == null)
                return;

            // Closing a window removes it from Application.Windows, so the loop walks a copied
            // array instead of the live collection.
            Window[] windows = new Window[application.Windows.Count];
            application.Windows.CopyTo(windows, 0);
            for (int i = 0; i < windows.Length; i++)
            {
                Window window = windows[i];
                if (window != null && !object.ReferenceEquals(window, this))
                {
                    try
                    {
                        // Windows whose dispatcher is shutting down or already shut down are
                        // skipped, since Close cannot be processed on them.
                        if (window.Dispatcher == null || window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished)
                            continue;
                        window.Close();
                    }
                    catch (InvalidOperationException)
                    {
                        // Dispatcher shutdown can remove a window while close is queued.
                    }
                    catch (Exception ex)
                    {
                        // Other failures are logged with the window type, and the loop moves on to
                        // the next window.
                        AppLogger.Error("Closing a remaining application window during shutdown failed. Type=" + window.GetType().FullName, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Forces any held push-to-talk to release before its timers and input handlers go away,
        /// then unhooks the window-level event handlers.
        /// </summary>
        private void ReleasePushToTalkAndWindowInputResources()
        {
            ForceReleaseRoomPushToTalk("application shutdown");
            StopAndReleaseTimer(ref roomPushToTalkSafetyTimer, RoomPushToTalkSafetyTimer_Tick, "room push-to-talk safety timer");

            // Swaps the field to null before stopping the timer, so the idle audit sees null and
            // any later access finds no timer.
            Timer hardReleaseTimer = roomPushToTalkHardReleaseTimer;
            roomPushToTalkHardReleaseTimer = null;
            if (hardReleaseTimer != null)
            {
                // Changing both periods to Infinite disables further callbacks before the
                // System.Threading.Timer is disposed.
                hardReleaseTimer.Change(Timeout.Infinite, Timeout.Infinite);
                hardReleaseTimer.Dispose();
            }

            // A new delegate wrapping the same instance method compares equal to the one
            // originally added, so RemoveHandler and -= detach it.
            this.RemoveHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(MainWindow_PreviewKeyDown));
            this.RemoveHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(MainWindow_GlobalPreviewMouseUp));
            this.RemoveHandler(Keyboard.PreviewKeyUpEvent, new KeyEventHandler(MainWindow_GlobalPreviewKeyUp));
            this.RemoveHandler(Keyboard.PreviewLostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(MainWindow_GlobalPreviewLostKeyboardFocus));
            this.Deactivated -= new EventHandler(MainWindow_PushToTalkSafetyDeactivated);
            this.Loaded -= new RoutedEventHandler(MainWindow_Loaded);
            this.LayoutUpdated -= new EventHandler(MainWindow_LayoutUpdatedForInvisibleChatText);
            this.SizeChanged -= new SizeChangedEventHandler(MainWindow_SizeChanged);
            this.StateChanged -= new EventHandler(MainWindow_StateChanged);
            this.LocationChanged -= new EventHandler(MainWindow_LocationChanged);
            // The skin manager event is detached as well, so this window is no longer called on
            // skin changes.
            RczSkinManager.SkinChanged -= new EventHandler(RczSkinManager_SkinChanged);
        }

        /// <summary>
        /// Disposes the conference objects, but only the frame presenter and peer-session
        /// coordinator fields are cleared. The loopback controller and cameraConferenceController
        /// keep their references, so the later idle audit still reads the controller's CameraOn,
        /// PreviewOn, ScreenShareOn, MicrophoneOn and Joined flags.
        /// </summary>
        private void DisposeCameraConferenceControllers()
        {
            if (cameraConferenceLoopbackController != null)
                cameraConferenceLoopbackController.Dispose();
            if (cameraConferenceFramePresenter != null)
            {
                cameraConferenceFramePresenter.Dispose();
                cameraConferenceFramePresenter = null;
            }
            if (cameraConferencePeerSessionCoordinator != null)
            {
                cameraConferencePeerSessionCoordinator.Dispose();
                cameraConferencePeerSessionCoordinator = null;
            }
            if (cameraConferenceController != null)
                cameraConferenceController.Dispose();
        }

        /// <summary>
        /// Parameterless overload that forwards with a fixed reason string.
        /// </summary>
        private void ShutdownManagedResourceLifetimes()
        {
            ShutdownManagedResourceLifetimes("legacy shutdown call");
        }

        /// <summary>
        /// Each stop runs in its own guard, so a failure stopping private voice still lets room
        /// voice, the shared hardware and the TCP client be released. The order goes from private
        /// voice to room voice, then to the shared hardware both of them use.
        /// </summary>
        private void ReleaseAudioAndNetworkResources()
        {
            try { StopPrivateVoice(); }
            catch (Exception ex) { AppLogger.Error("Stopping private voice during managed shutdown failed.", ex); }

            try { StopVoice(); }
            catch (Exception ex) { AppLogger.Error("Stopping room voice during managed shutdown failed.", ex); }

            try { StopSharedVoiceHardware(); }
            catch (Exception ex) { AppLogger.Error("Releasing shared NAudio and UDP resources during managed shutdown failed.", ex); }

            try
            {
                // Handlers are detached before Dispose, so no data or fault callback reaches this
                // window during or after disposal.
                sharedVoiceHardware.DataAvailable -= new EventHandler<NAudio.Wave.WaveInEventArgs>(WaveIn_DataAvailable);
                sharedVoiceHardware.HardwareFaulted -= new EventHandler<VoiceHardwareFaultEventArgs>(SharedVoiceHardware_HardwareFaulted);
                sharedVoiceHardware.Dispose();
            }
            catch (Exception ex) { AppLogger.Error("Disposing the shared voice hardware session failed.", ex); }

            try { SafeCloseClient(); }
            catch (Exception ex) { AppLogger.Error("Closing TCP chat resources during managed shutdown failed.", ex); }

            // These two state changes run outside any guard, after every resource release above
            // has been attempted.
            MarkConnectionOffline("connection cleared");
            BeginDisconnectState("disconnect requested");
        }

        /// <summary>
        /// Two independent guarded groups, so a failure stopping button shine does not prevent
        /// particle, storyboard and visual reset.
        /// </summary>
        private void ReleaseGlobalFxResources()
        {
            try
            {
                StopButtonShineAndGlow();
                // Clearing the registration list and the dirty flag leaves nothing for a global FX
                // refresh to process.
                registeredGlobalFxButtons.Clear();
                globalWindowFxDirty = false;
            }
            catch (Exception ex) { AppLogger.Error("Releasing registered global button FX during managed shutdown failed.", ex); }

            try
            {
                StopRuntimeFxAnimations();
                StopHighFxAnimations();
                ReleaseMainFxInfrastructure();
                FxVisualResetService.ResetWindow(this);
            }
            catch (Exception ex) { AppLogger.Error("Releasing particle, storyboard, and visual FX resources during managed shutdown failed.", ex); }
        }

        /// <summary>
        /// Takes the active window and clears the controller's reference before closing it.
        /// </summary>
        private void ReleaseConferenceResources()
        {
            VideoConferenceWindow window = cameraConferenceController.ActiveWindow;
            cameraConferenceController.ActiveWindow = null;
            if (window != null)
            {
                try
                {
                    // Closed is unsubscribed first so ActiveVideoConferenceWindow_Closed does not
                    // run for this shutdown-driven close; PrepareForApplicationShutdown runs
                    // before Close.
                    window.Closed -= new EventHandler(ActiveVideoConferenceWindow_Closed);
                    window.PrepareForApplicationShutdown();
                    window.Close();
                }
                catch (Exception ex) { AppLogger.Error("Closing the active conference window during managed shutdown failed.", ex); }
            }

            try
            {
                cameraConferenceController.MediaService.StateChanged -= new EventHandler<CameraConferenceMediaState>(CameraMediaService_StateChanged);
                cameraConferenceController.MediaService.LocalFrameReady -= new EventHandler<CameraConferenceVideoFrame>(CameraMediaService_LocalFrameReady);
                cameraConferenceController.MediaService.RemoteFrameReady -= new EventHandler<CameraConferenceVideoFrame>(CameraMediaService_RemoteFrameReady);
                cameraConferenceController.MediaService.ParticipantChanged -= new EventHandler<ReapersConferenceParticipantChangedEventArgs>(CameraMediaService_ParticipantChanged);
                cameraConferenceController.MediaService.AudioLevelChanged -= new EventHandler<CameraConferenceAudioLevelEventArgs>(CameraMediaService_AudioLevelChanged);
                cameraConferenceController.MediaService.RecoverySignalReady -= new EventHandler<ReapersConferenceRecoverySignalEventArgs>(CameraMediaService_RecoverySignalReady);
                // Setting the delegate field to null drops every subscriber of the audio level
                // notification at once.
                ConferenceAudioLevelChanged = null;
                cameraConferenceController.MediaService.Dispose();
            }
            catch (Exception ex) { AppLogger.Error("Disposing camera conference media resources during managed shutdown failed.", ex); }
        }

        /// <summary>
        /// Four guarded groups close the FX overlay, friend notifications, private chats and any
        /// remaining owned windows. A failure in one group is logged and the next group still runs.
        /// </summary>
        private void ReleaseOwnedWindowsAndOverlays()
        {
            try
            {
                if (mainProfessionalMagicOverlay != null)
                {
                    mainProfessionalMagicOverlay.ClearAndHide();
                    mainProfessionalMagicOverlay.Close();
                    mainProfessionalMagicOverlay = null;
                }
            }
            catch (Exception ex) { AppLogger.Error("Closing the main FX overlay during managed shutdown failed.", ex); }

            try
            {
                StopFriendRequestAttention();
                CloseFriendRequestToast();
                if (friendActivityToastWindow != null)
                {
                    friendActivityToastWindow.Close();
                    friendActivityToastWindow = null;
                }
            }
            catch (Exception ex) { AppLogger.Error("Closing friend notification windows during managed shutdown failed.", ex); }

            try
            {
                if (privateChatWindowCoordinator != null)
                {
                    privateChatWindowCoordinator.Dispose();
                    privateChatWindowCoordinator = null;
                }

                // Windows come from two sources, the privateChatWindows snapshot and the managed
                // set. The HashSet merges them, so a window present in both is closed only once.
                HashSet<PrivateChatRuntimeWindow> windowsToClose = new HashSet<PrivateChatRuntimeWindow>(privateChatWindows.Snapshot());
                privateChatWindows.Dispose();

                // The managed set is emptied under the lock, but windows are closed only after the
                // lock is released. Closing may Invoke onto another dispatcher whose Closed
                // handler needs the same lock.
                lock (privateWindowLifetimeSync)
                {
                    foreach (PrivateChatRuntimeWindow privateWindow in managedPrivateChatWindows)
                    {
                        if (privateWindow != null)
                            windowsToClose.Add(privateWindow);
                    }
                    managedPrivateChatWindows.Clear();
                    lastActivePrivateChatWindow = null;
                }

                foreach (PrivateChatRuntimeWindow privateWindow in windowsToClose)
                    CloseManagedPrivateChatWindow(privateWindow);
            }
            catch (Exception ex) { AppLogger.Error("Closing private chat windows during managed shutdown failed.", ex); }

            try
            {
                // Copied first because closing an owned window removes it from OwnedWindows.
                Window[] ownedWindows = new Window[OwnedWindows.Count];
                OwnedWindows.CopyTo(ownedWindows, 0);
                for (int i = 0; i < ownedWindows.Length; i++)
                {
                    Window ownedWindow = ownedWindows[i];
                    if (ownedWindow != null && !object.ReferenceEquals(ownedWindow, this))
                        ownedWindow.Close();
                }
            }
            catch (Exception ex) { AppLogger.Error("Closing remaining owned windows during managed shutdown failed.", ex); }
        }

        /// <summary>
        /// Adds a window to the managed set and ignores null. HashSet.Add returns false for a
        /// window already present, so its Closed and Activated handlers are attached only once.
        /// </summary>
        private void RegisterManagedPrivateChatWindow(PrivateChatRuntimeWindow privateWindow)
        {
            if (privateWindow == null)
                return;

            bool firstRegistration;
            lock (privateWindowLifetimeSync)
            {
                firstRegistration = managedPrivateChatWindows.Add(privateWindow);
            }

            if (firstRegistration)
            {
                // Handlers are attached outside the lock, which guards only the set and the
                // last-active field.
                privateWindow.Closed += new System.EventHandler(ManagedPrivateChatWindow_Closed);
                privateWindow.Activated += new System.EventHandler(ManagedPrivateChatWindow_Activated);
            }
        }

        /// <summary>
        /// Undoes the registration when a private chat window closes. It detaches both handlers,
        /// removes the window from the set, and clears lastActivePrivateChatWindow if that field
        /// points at this window.
        /// </summary>
        private void ManagedPrivateChatWindow_Closed(object sender, EventArgs e)
        {
            PrivateChatRuntimeWindow privateWindow = sender as PrivateChatRuntimeWindow;
            if (privateWindow == null)
                return;

            try
            {
                privateWindow.Closed -= new System.EventHandler(ManagedPrivateChatWindow_Closed);
                privateWindow.Activated -= new System.EventHandler(ManagedPrivateChatWindow_Activated);

                lock (privateWindowLifetimeSync)
                {
                    managedPrivateChatWindows.Remove(privateWindow);
                    if (object.ReferenceEquals(lastActivePrivateChatWindow, privateWindow))
                        lastActivePrivateChatWindow = null;
                }
            }
            catch (Exception ex) { AppLogger.Error("Removing a closed private chat window from managed lifetime tracking failed.", ex); }
        }

        /// <summary>
        /// Records the window as last active only while it is still in the managed set, so a
        /// removed window cannot become last active again.
        /// </summary>
        private void ManagedPrivateChatWindow_Activated(object sender, EventArgs e)
        {
            PrivateChatRuntimeWindow privateWindow = sender as PrivateChatRuntimeWindow;
            if (privateWindow == null)
                return;

            lock (privateWindowLifetimeSync)
            {
                if (managedPrivateChatWindows.Contains(privateWindow))
                    lastActivePrivateChatWindow = privateWindow;
            }
        }

        /// <summary>
        /// True only when this window is topmost, not minimized and visible. For example, a topmost
        /// window that is minimized yields false.
        /// </summary>
        private bool IsPrivateChatTopmostCompatibilityRequired()
        {
            return this.Topmost
                && this.WindowState != WindowState.Minimized
                && this.IsVisible;
        }

        /// <summary>
        /// Copies the managed set under the lock and applies the flag to each window outside it, so
        /// calls into the windows never run while the lock is held.
        /// </summary>
        private void SynchronizePrivateChatTopmostPolicy()
        {
            PrivateChatRuntimeWindow[] snapshot;
            lock (privateWindowLifetimeSync)
            {
                snapshot = new PrivateChatRuntimeWindow[managedPrivateChatWindows.Count];
                managedPrivateChatWindows.CopyTo(snapshot);
            }

            bool mainWindowTopmostRequired = IsPrivateChatTopmostCompatibilityRequired();
            for (int i = 0; i < snapshot.Length; i++)
            {
                PrivateChatRuntimeWindow privateWindow = snapshot[i];
                if (privateWindow == null)
                    continue;
                try
                {
                    // An InvalidOperationException from a window is ignored without logging; other
                    // failures are logged and the loop continues with the next window.
                    privateWindow.SetMainWindowTopmostCompatibility(mainWindowTopmostRequired);
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Synchronizing private-chat z-order with MainWindow failed.", ex);
                }
            }
        }

        /// <summary>
        /// Forwards to SynchronizePrivateChatTopmostPolicy.
        /// </summary>
        private void SynchronizeIndependentPrivateWindowsWithMainState()
        {
            SynchronizePrivateChatTopmostPolicy();
        }

        /// <summary>
        /// Closes a window on its own dispatcher thread: directly when already on that thread,
        /// otherwise through a synchronous Invoke. Windows whose dispatcher is shutting down are
        /// left alone.
        /// </summary>
        private static void CloseManagedPrivateChatWindow(PrivateChatRuntimeWindow privateWindow)
        {
            if (privateWindow == null)
                return;

            try
            {
                Dispatcher dispatcher = privateWindow.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;

                if (dispatcher.CheckAccess())
                    privateWindow.Close();
                else
                    dispatcher.Invoke(new System.Action(privateWindow.Close));
            }
            catch (InvalidOperationException)
            {
                // Its own Closed handler removes dispatcher-owned state.
            }
            catch (Exception ex)
            {
                AppLogger.Error("Closing a managed private chat window failed.", ex);
            }
        }

        /// <summary>
        /// Each category counts as idle when its object is null or reports nothing running. Timers
        /// count as idle only when every listed field is null, which StopAndReleaseTimer and the
        /// earlier steps ensure for the timers they release.
        /// </summary>
        private void AuditApplicationShutdownIdleState()
        {
            bool audioIdle = sharedVoiceHardware == null
                || (!sharedVoiceHardware.IsRunning
                    && sharedVoiceHardware.Microphone == null
                    && sharedVoiceHardware.UdpClient == null);
            bool receiveIdle = voiceReceiveCoordinator == null || voiceReceiveCoordinator.IsStopped;
            bool cameraIdle = cameraConferenceController == null
                || (!cameraConferenceController.CameraOn
                    && !cameraConferenceController.PreviewOn
                    && !cameraConferenceController.ScreenShareOn
                    && !cameraConferenceController.MicrophoneOn
                    && !cameraConferenceController.Joined);
            bool timersIdle = roomPushToTalkSafetyTimer == null
                && roomPushToTalkHardReleaseTimer == null
                && firstRoomWelcomeDelayTimer == null
                && talkingIconTimer == null
                && friendRequestFlashTimer == null
                && autoLowFxTimer == null
                && globalWindowFxRefreshTimer == null
                && reaperParticleTimer == null
                && reapersTaskbarFlashTimer == null
                && cameraConferenceVisualTimerController == null;
            bool trayIdle = proTrayIcon == null;
            bool passed = audioIdle && receiveIdle && cameraIdle && timersIdle && trayIdle;
            // Example message: "Application terminal idle audit PASS audio=True receive=True
            // camera=True timers=True tray=True". A pass is logged as Info, and this text is what
            // gate 3b of the report looks for.
            string message = "Application terminal idle audit "
                + (passed ? "PASS" : "FAILED")
                + " audio=" + audioIdle.ToString()
                + " receive=" + receiveIdle.ToString()
                + " camera=" + cameraIdle.ToString()
                + " timers=" + timersIdle.ToString()
                + " tray=" + trayIdle.ToString();

            if (passed)
                AppLogger.Info(message);
            else
                AppLogger.Error(message, null);
        }

        private void ReleaseDiagnosticsAndSounds()
        {
            try
            {
                if (systemDiagnosticsService != null)
                {
                    systemDiagnosticsService.Dispose();
                    systemDiagnosticsService = null;
                }
            }
            catch (Exception ex) { AppLogger.Error("Disposing system diagnostics during managed shutdown failed.", ex); }

            try { StopAllAppSounds(); }
            catch (Exception ex) { AppLogger.Error("Stopping application sounds during managed shutdown failed.", ex); }
        }

        /// <summary>
        /// Takes the timer by ref and nulls the caller's field before stopping it, so the field is
        /// null even if Stop or the detach throws. A null timer returns at once, which makes repeat
        /// calls harmless. Stop and the Tick detach each have their own guard.
        /// </summary>
        private static void StopAndReleaseTimer(ref DispatcherTimer timer, EventHandler tickHandler, string timerName)
        {
            DispatcherTimer localTimer = timer;
            timer = null;
            if (localTimer == null)
                return;

            try { localTimer.Stop(); }
            catch (Exception ex) { AppLogger.Error("Stopping " + timerName + " failed.", ex); }

            if (tickHandler != null)
            {
                try { localTimer.Tick -= tickHandler; }
                catch (Exception ex) { AppLogger.Error("Detaching " + timerName + " failed.", ex); }
            }
        }

        /// <summary>
        /// Brings an owned window to the front and returns true. It returns false for null, for a
        /// shutting-down dispatcher, or on any exception.
        /// </summary>
        private bool TryRestoreAndActivateOwnedWindow(Window window, string context)
        {
            if (window == null)
                return false;

            try
            {
                if (window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished)
                    return false;

                // An owner is assigned only to an unowned window other than this one, and only
                // once this window is loaded.
                if (window.Owner == null && !object.ReferenceEquals(window, this) && this.IsLoaded)
                    window.Owner = this;

                if (!window.IsVisible)
                    window.Show();
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;

                window.Activate();
                window.Focus();

                // Setting Topmost to true and then false raises the window above the others
                // without leaving it topmost. A window that is already topmost is left as it is.
                bool wasTopmost = window.Topmost;
                if (!wasTopmost)
                {
                    window.Topmost = true;
                    window.Topmost = false;
                }

                return true;
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is logged as a warning; any other exception is logged
                // as an error below.
                AppLogger.Warn("Could not restore owned window for " + context + ": " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("TryRestoreAndActivateOwnedWindow failed for " + context + ".", ex);
                return false;
            }
        }
    }
}

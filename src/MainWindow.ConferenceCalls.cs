using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObneBex.Services.Camera;
using ObneBex.Services.Camera.Sipsorcery;

namespace ObneBex
{
    /// <summary>
    /// The call side of the camera conference: the lazily built signaling, peer, tile and
    /// participant helpers, accepting and declining incoming requests, the media engine's frame,
    /// participant and audio-level events, the status texts, the webcam recovery monitor state and
    /// the conference recovery intent kept across a network loss.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// A remote or local level at or above this percent marks its user as the active speaker.
        /// </summary>
        private const int ConferenceSpeakerLevelPercent = 15;

        /// <summary>
        /// The active speaker is cleared after this long without any level above the threshold.
        /// </summary>
        private static readonly TimeSpan ConferenceSpeakerHoldTime = TimeSpan.FromSeconds(2);

        // Built on first use by GetCameraConference*/EnsureCameraConference* below and in
        // MainWindow.CameraConference.cs.
        private CameraConferenceOutboundSignalController cameraConferenceOutboundSignalController;
        private CameraConferenceSignalRouter cameraConferenceSignalRouter;
        private CameraConferencePeerSessionCoordinator cameraConferencePeerSessionCoordinator;
        private CameraConferenceVisualTimerController cameraConferenceVisualTimerController;
        private CameraConferenceFramePresentationController cameraConferenceFramePresenter;
        private CameraConferenceParticipantSynchronizer cameraConferenceParticipantSynchronizer;

        // Built by the constructor (MainWindow.StateFieldsConstructor.cs).
        private readonly CameraConferenceDiagnosticsPresenter cameraConferenceDiagnosticsPresenter;
        private readonly CameraConferenceLoopbackController cameraConferenceLoopbackController;
        private readonly CameraConferenceHistoryController cameraConferenceHistoryController;
        private readonly CameraConferenceSessionResetCoordinator cameraConferenceSessionResetCoordinator;

        /// <summary>
        /// Counter of the peer signaling operation tokens; only Interlocked changes it.
        /// </summary>
        private int cameraConferenceSignalGeneration;
        private long lastConferenceLocalAudioDispatchTicks;
        private long lastConferenceIncomingAudioDispatchTicks;

        // Guarded by privateConferenceSync.
        private bool privateConferenceUnifiedApiChecked;
        private bool privateConferenceUnifiedApiAvailable;
        private TaskCompletionSource<PrivateConferenceAttachResponse> privateConferenceAttachCompletion;

        // Webcam loss and recovery monitor (MainWindow.CameraDeviceRecovery.cs); UI thread only.
        private DispatcherTimer cameraDeviceRecoveryTimer;
        private bool cameraDeviceRecoveryActive;
        private int cameraDeviceRecoveryStablePolls;
        private int cameraDeviceRecoveryGeneration;
        private bool cameraDeviceMonitorTickInProgress;
        private bool cameraDeviceFaultHandling;

        // Conference recovery intent (MainWindow.ChatReactionsTray.cs), guarded by conferenceRecoverySync except
        // the restore flag, which only Interlocked changes.
        private bool conferenceRecoveryRequested;
        private int conferenceRecoveryGeneration;
        private bool conferenceRecoveryWindowWasOpen;
        private bool conferenceRecoveryWasJoined;
        private int conferenceRecoveryRestoreInProgress;

        /// <summary>
        /// True for the local user's name, compared after cleaning and without case; blank names
        /// are never the local user.
        /// </summary>
        private bool CameraConferenceIsMe(string userName)
        {
            string cleanUser = CleanUserDisplayName(userName);
            string localUser = CleanUserDisplayName(username);
            return !string.IsNullOrWhiteSpace(cleanUser)
                && !string.IsNullOrWhiteSpace(localUser)
                && string.Equals(cleanUser, localUser, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The local user may use the conference host commands: the conference host, a creator, or
        /// an Admin or Moderator by role, the same set a receiver accepts such commands from
        /// (IsAuthorizedCameraConferenceControlSender). ConferenceAdminControlAsync still asks
        /// for fresh authority before each command.
        /// </summary>
        internal bool ConferenceIsAdmin
        {
            get
            {
                string localUser = CleanUserDisplayName(username);
                if (string.IsNullOrWhiteSpace(localUser))
                {
                    return false;
                }

                if (CameraConferenceIsMe(cameraConferenceController.HostUser) || creatorUsers.Contains(localUser))
                {
                    return true;
                }

                string role = NormalizeRoleName(GetUserRole(localUser));
                return string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(role, "Moderator", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void AddCameraConferenceHistory(string text)
        {
            try
            {
                // The diagnostics service posts the row to the UI thread itself.
                cameraConferenceController.DiagnosticsService.AddHistory(text);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AddCameraConferenceHistory failed.", ex);
            }
        }

        /// <summary>
        /// Records the last call status ("offer-received", "remote-hangup", ...) that the call
        /// readiness text and the media path report show.
        /// </summary>
        private void MarkCameraConferenceCallStatus(string status)
        {
            string cleanStatus = CleanDisplayText(status);
            cameraConferenceController.LastCallStatus = string.IsNullOrWhiteSpace(cleanStatus) ? "idle" : cleanStatus;
            UpdateCameraConferenceCallReadinessText();
            UpdateCameraConferenceDiagnosticsText();
        }

        /// <summary>
        /// Ignores a signal the local user sent, and one addressed to another user. PIN, HOSTMUTE
        /// and HOSTKICK name the participant they act on and are meant for everyone in the
        /// conference; JOIN, STATE and LEAVE carry no target.
        /// </summary>
        private bool ShouldIgnoreCameraConferenceSignal(string action, string fromUser, string targetUser)
        {
            string sender = CleanUserDisplayName(fromUser);
            if (string.IsNullOrWhiteSpace(sender) || CameraConferenceIsMe(sender))
            {
                return true;
            }

            string cleanAction = CleanNetworkText(action).ToUpperInvariant();
            if (cleanAction == "PIN" || cleanAction == "HOSTMUTE" || cleanAction == "HOSTKICK")
            {
                return false;
            }

            string target = CleanUserDisplayName(targetUser);
            if (!string.IsNullOrWhiteSpace(target) && !CameraConferenceIsMe(target))
            {
                AddCameraConferenceHistory("IGNORED " + cleanAction + " from " + sender + " for " + target + ".");
                return true;
            }

            return false;
        }

        private CameraConferenceParticipantSynchronizer GetCameraConferenceParticipantSynchronizer()
        {
            if (cameraConferenceParticipantSynchronizer == null)
            {
                cameraConferenceParticipantSynchronizer = new CameraConferenceParticipantSynchronizer(
                    cameraConferenceController,
                    Dispatcher,
                    CleanUserDisplayName,
                    CleanDisplayText,
                    RefreshCameraConferenceVideoTiles,
                    (operation, ex) => AppLogger.Error("Camera conference participant " + operation + " failed.", ex));
            }
            return cameraConferenceParticipantSynchronizer;
        }

        /// <summary>
        /// Applies a JOIN or STATE payload ("CAM=ON;MIC=OFF;SCREEN=OFF") to the sender's
        /// participant entry and rebuilds the rows.
        /// </summary>
        private void UpsertCameraConferenceParticipantFromSignal(string fromUser, string signalRoom, string payload)
        {
            GetCameraConferenceParticipantSynchronizer().UpsertFromSignal(fromUser, signalRoom, payload);
        }

        /// <summary>
        /// Rebuilds the participant rows from the media service on the UI thread; the tiles are
        /// refreshed after the rows.
        /// </summary>
        private void RefreshCameraConferenceParticipantRows()
        {
            GetCameraConferenceParticipantSynchronizer().RefreshRows();
        }

        private CameraConferenceFramePresentationController EnsureCameraConferenceFramePresenter()
        {
            if (cameraConferenceFramePresenter == null)
            {
                cameraConferenceFramePresenter = new CameraConferenceFramePresentationController(
                    cameraConferenceController.ParticipantStore,
                    Dispatcher,
                    CleanUserDisplayName,
                    () => username,
                    () => cameraConferenceController.Joined,
                    () => cameraConferenceController.PreviewOn,
                    () => cameraConferenceController.CameraOn,
                    () => cameraConferenceController.MediaService.Participants,
                    () => cameraConferenceUi.RemoteVideoPanel,
                    UpdateCameraConferenceDiagnosticsText);
            }
            return cameraConferenceFramePresenter;
        }

        /// <summary>
        /// Brings the local and remote tiles in line with the participant list, then lets the
        /// conference window lay them out again.
        /// </summary>
        private void RefreshCameraConferenceVideoTiles()
        {
            try
            {
                EnsureCameraConferenceFramePresenter().RefreshParticipantTiles();
                ConferenceRefreshWindow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshCameraConferenceVideoTiles failed.", ex);
            }
        }

        private CameraConferenceVideoTile GetOrCreateCameraConferenceRemoteTile(string userName)
        {
            return EnsureCameraConferenceFramePresenter().GetOrCreateRemoteTile(userName);
        }

        private void RemoveCameraConferenceRemoteTile(string userName)
        {
            try
            {
                EnsureCameraConferenceFramePresenter().RemoveRemoteTile(userName);
                ConferenceRefreshWindow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("RemoveCameraConferenceRemoteTile failed.", ex);
            }
        }

        private void ClearCameraConferenceVideoTiles()
        {
            EnsureCameraConferenceFramePresenter().ClearTiles();
            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Camera preview and screen-share frames (from a capture thread) go to the local tile.
        /// </summary>
        private void CameraMediaService_LocalFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            if (frame == null || !frame.IsValid)
            {
                return;
            }

            EnsureCameraConferenceFramePresenter().PresentLocalFrame(frame);
        }

        /// <summary>
        /// Frames a peer sends over the video data channel go to that user's remote tile.
        /// </summary>
        private void CameraMediaService_RemoteFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            if (frame == null || !frame.IsValid)
            {
                return;
            }

            EnsureCameraConferenceFramePresenter().PresentRemoteFrame(frame);
        }

        /// <summary>
        /// The engine's session manager reports each peer call's life. A peer that timed out or
        /// was removed has already been closed by the engine, so the peer session registry drops
        /// it; a connected peer marks the call active.
        /// </summary>
        private void CameraMediaService_ParticipantChanged(object sender, ReapersConferenceParticipantChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    Dispatcher.BeginInvoke(() => CameraMediaService_ParticipantChanged(sender, e));
                }
                return;
            }

            try
            {
                if (e == null || e.Call == null)
                {
                    return;
                }

                string remoteUser = CleanUserDisplayName(e.Call.RemoteUser);
                switch (e.Change)
                {
                    case ReapersConferenceParticipantChange.Connected:
                        cameraConferenceController.CallActive = true;
                        MarkCameraConferenceCallStatus("peer-connected");
                        AddCameraConferenceHistory("PEER " + remoteUser + " connected.");
                        break;

                    case ReapersConferenceParticipantChange.Disconnected:
                    case ReapersConferenceParticipantChange.Failed:
                        AddCameraConferenceHistory("PEER " + remoteUser + " " + e.Change.ToString().ToLowerInvariant() + ": " + CleanDisplayText(e.Call.LastDetail));
                        break;

                    case ReapersConferenceParticipantChange.TimedOut:
                    case ReapersConferenceParticipantChange.Removed:
                        GetCameraConferencePeerSessionCoordinator().MarkPeerEnded(e.Call.CallId, remoteUser);
                        if (cameraConferenceController.RemoteTiles.TryGetValue(remoteUser, out CameraConferenceVideoTile tile) && tile != null)
                        {
                            tile.ClearVideoFrame();
                            tile.SetStatus(e.Change == ReapersConferenceParticipantChange.TimedOut ? "Connection timed out" : "Call ended");
                        }
                        AddCameraConferenceHistory("PEER " + remoteUser + " " + (e.Change == ReapersConferenceParticipantChange.TimedOut ? "timed out." : "removed."));
                        break;

                    default:
                        return;
                }

                RefreshCameraConferenceParticipantRows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("CameraMediaService_ParticipantChanged failed.", ex);
            }
        }

        /// <summary>
        /// The engine's recovery offer to a dropped peer carries a new call ID. It is bound for
        /// that peer like the other outgoing offers, so the new call's ANSWER and ICE pass the
        /// signal guard.
        /// </summary>
        private void CameraMediaService_RecoverySignalReady(object sender, ReapersConferenceRecoverySignalEventArgs e)
        {
            if (e != null && e.Signal != null)
            {
                BindCameraConferenceSignalCallId(e.Signal.ToUser, e.Signal.CallId, "recovery outgoing offer");
            }
        }

        /// <summary>
        /// Keeps the active speaker (a level at or above ConferenceSpeakerLevelPercent; cleared
        /// after ConferenceSpeakerHoldTime of quiet) and passes the level on to the conference
        /// window's meters through ConferenceAudioLevelChanged.
        /// </summary>
        private void HandleConferenceAudioLevelOnUiThread(CameraConferenceAudioLevelEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            try
            {
                string speaker = CleanUserDisplayName(e.IsLocal ? username : e.UserName);
                DateTime now = DateTime.UtcNow;
                string currentSpeaker = cameraConferenceController.ActiveSpeaker ?? string.Empty;
                if (e.LevelPercent >= ConferenceSpeakerLevelPercent && !string.IsNullOrWhiteSpace(speaker))
                {
                    conferenceLastSpeakerActivityUtc = now;
                    if (!string.Equals(currentSpeaker, speaker, StringComparison.OrdinalIgnoreCase))
                    {
                        cameraConferenceController.ActiveSpeaker = speaker;
                        ConferenceRefreshWindow();
                    }
                }
                else if (!string.IsNullOrWhiteSpace(currentSpeaker) && now - conferenceLastSpeakerActivityUtc > ConferenceSpeakerHoldTime)
                {
                    cameraConferenceController.ActiveSpeaker = string.Empty;
                    ConferenceRefreshWindow();
                }

                EventHandler<CameraConferenceAudioLevelEventArgs> handler = ConferenceAudioLevelChanged;
                if (handler != null)
                {
                    handler(this, e);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandleConferenceAudioLevelOnUiThread failed.", ex);
            }
        }

        /// <summary>
        /// Answers the waiting request. An invite, or a call announced only by a PM alert (no
        /// offer payload), joins the conference and sends ACCEPT, and the caller then sends its
        /// offer; a received offer joins without ACCEPT and is answered at once.
        /// </summary>
        private async Task AcceptCameraConferenceIncomingAsync()
        {
            StopCameraConferenceAcceptFlash();
            StopReapersTaskbarAttention();

            CameraConferenceIncomingRequest incoming = cameraConferenceController.SessionController.TakeIncoming(GetCameraConferenceSignalScope());
            UpdateCameraConferenceIncomingStatusText();
            if (incoming == null || !incoming.Exists)
            {
                AddSystemMessage("[CAMERA] There is no camera invite or call waiting.");
                return;
            }

            string fromUser = CleanUserDisplayName(incoming.FromUser);
            if (incoming.Kind == CameraConferenceIncomingKind.Offer && !string.IsNullOrWhiteSpace(incoming.Payload))
            {
                MarkCameraConferenceCallStatus("offer-accepted");
                AddCameraConferenceHistory("ACCEPT pressed for the offer from " + fromUser + ".");
                // Already in the conference, the caller only needs a participant entry (and so a
                // tile), as for an auto-accepted private conference offer.
                if (!cameraConferenceController.Joined)
                {
                    await JoinCameraConferenceFromIncomingAsync(fromUser, incoming.RoomName, false);
                }
                else
                {
                    cameraConferenceController.MediaService.UpsertParticipant(fromUser, GetCameraConferenceSignalScope(), false, false, false);
                }

                await AnswerCameraConferenceOfferAsync(fromUser, incoming.Payload);
                AddSystemMessage("[CAMERA] Answering the camera call from " + fromUser + ".");
                return;
            }

            MarkCameraConferenceCallStatus("invite-accepted");
            AddCameraConferenceHistory("ACCEPT pressed for the invite from " + fromUser + ".");
            await JoinCameraConferenceFromIncomingAsync(fromUser, incoming.RoomName, true);
        }

        private async Task DeclineCameraConferenceIncomingAsync()
        {
            StopCameraConferenceAcceptFlash();
            StopReapersTaskbarAttention();

            string fromUser = CleanUserDisplayName(cameraConferenceController.SessionController.ClearIncomingAndGetTarget());
            UpdateCameraConferenceIncomingStatusText();
            if (string.IsNullOrWhiteSpace(fromUser))
            {
                AddSystemMessage("[CAMERA] There is no camera invite or call to decline.");
                return;
            }

            MarkCameraConferenceCallStatus("declined-local");
            await SendCameraConferenceSignalAsync("DECLINE", fromUser, "ROOM=" + CleanNetworkText(GetCameraConferenceSignalScope()));
            AddCameraConferenceHistory("DECLINE sent to " + fromUser + ".");
            AddSystemMessage("[CAMERA] Camera request from " + fromUser + " declined.");
        }

        /// <summary>
        /// Flashes the ACCEPT button for an incoming invite or call; the timers belong to the UI
        /// thread.
        /// </summary>
        private void StartCameraConferenceAcceptFlash(string reason)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    Dispatcher.BeginInvoke(() => StartCameraConferenceAcceptFlash(reason));
                }
                return;
            }

            try
            {
                if (cameraConferenceVisualTimerController == null)
                {
                    cameraConferenceVisualTimerController = new CameraConferenceVisualTimerController(
                        () => cameraConferenceController.LocalTile,
                        () => cameraConferenceController.PreviewOn,
                        () => cameraConferenceController.RemoteTiles.Values,
                        AddCameraConferenceHistory);
                }

                cameraConferenceVisualTimerController.StartAcceptFlash(cameraConferenceUi.AcceptButton, reason);
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartCameraConferenceAcceptFlash failed.", ex);
            }
        }

        private void StopCameraConferenceLoopbackRenderTest()
        {
            try
            {
                if (cameraConferenceLoopbackController != null && cameraConferenceLoopbackController.Stop())
                {
                    RemoveCameraConferenceRemoteTile(cameraConferenceLoopbackController.LoopbackUserName);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopCameraConferenceLoopbackRenderTest failed.", ex);
            }
        }

        /// <summary>
        /// The user selected in the room list, else the one chosen in a small picker of the other
        /// conference room users; empty when there is none or the picker is cancelled.
        /// </summary>
        private string GetCameraConferenceSelectedTargetOrPicker(string title)
        {
            string selected = GetSelectedUserFromListBox();
            if (!string.IsNullOrWhiteSpace(selected))
            {
                return selected;
            }

            List<string> candidates = new List<string>();
            foreach (string user in ConferenceRoomUsers)
            {
                string cleanUser = CleanUserDisplayName(user);
                if (!string.IsNullOrWhiteSpace(cleanUser) && !CameraConferenceIsMe(cleanUser)
                    && !candidates.Any(item => string.Equals(item, cleanUser, StringComparison.OrdinalIgnoreCase)))
                {
                    candidates.Add(cleanUser);
                }
            }

            if (candidates.Count == 0)
            {
                return string.Empty;
            }

            string safeTitle = string.IsNullOrWhiteSpace(title) ? "Choose Camera User" : title.Trim();
            Window picker = new Window
            {
                Title = safeTitle,
                Owner = this,
                Width = 360,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            picker.SetResourceReference(BackgroundProperty, "RczWindowSurface");

            ComboBox usersBox = CreateCameraDialogComboBox(candidates.ToArray());
            Button okButton = CreateCameraDialogButton("OK");
            Button cancelButton = CreateCameraDialogButton("CANCEL");
            okButton.IsDefault = true;
            cancelButton.IsCancel = true;
            okButton.Click += (sender, e) => picker.DialogResult = true;

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            StackPanel body = new StackPanel { Margin = new Thickness(16) };
            body.Children.Add(CreateCameraDialogText(safeTitle, 16, null, FontWeights.Bold));
            body.Children.Add(usersBox);
            body.Children.Add(buttons);
            picker.Content = body;

            if (picker.ShowDialog() != true)
            {
                return string.Empty;
            }

            return CleanUserDisplayName(Convert.ToString(usersBox.SelectedItem));
        }

        private string GetCameraConferenceCompactEngineStatus()
        {
            try
            {
                NativeWebRtcStatus status = cameraConferenceController.MediaService.NativeStatus;
                if (status == null)
                {
                    return "WebRTC not checked";
                }

                string engine = string.IsNullOrWhiteSpace(status.EngineName) ? "WebRTC" : status.EngineName.Trim();
                return engine + (status.IsAvailable ? " ready" : " not ready");
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetCameraConferenceCompactEngineStatus failed.", ex);
                return "WebRTC unavailable";
            }
        }

        private static int GetCameraConferenceDeviceCount(IList<CameraConferenceDevice> devices)
        {
            return devices == null ? 0 : devices.Count(device => device != null);
        }

        /// <summary>
        /// Writes one status text into its element of the camera UI registry, on the UI thread;
        /// an element that is not attached is skipped.
        /// </summary>
        private void SetCameraConferenceStatusText(Func<TextBlock> getTarget, Func<string> buildText, string operation)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, () => SetCameraConferenceStatusText(getTarget, buildText, operation));
                }
                return;
            }

            try
            {
                TextBlock target = getTarget();
                if (target != null && cameraConferenceDiagnosticsPresenter != null)
                {
                    target.Text = buildText();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(operation + " failed.", ex);
            }
        }

        private void UpdateCameraConferenceDiagnosticsText()
        {
            SetCameraConferenceStatusText(
                () => cameraConferenceUi.DiagnosticsText,
                () => cameraConferenceDiagnosticsPresenter.BuildDiagnosticsText(GetCameraConferenceCompactEngineStatus()),
                "UpdateCameraConferenceDiagnosticsText");
        }

        private void UpdateCameraConferenceSignalStatusText()
        {
            SetCameraConferenceStatusText(
                () => cameraConferenceUi.SignalStatusText,
                () => cameraConferenceDiagnosticsPresenter.BuildSignalStatusText(),
                "UpdateCameraConferenceSignalStatusText");
        }

        /// <summary>
        /// The conference window shows the incoming request too (ConferenceHasIncomingInvite), so
        /// it is refreshed with the text.
        /// </summary>
        private void UpdateCameraConferenceIncomingStatusText()
        {
            SetCameraConferenceStatusText(
                () => cameraConferenceUi.IncomingStatusText,
                () => cameraConferenceDiagnosticsPresenter.BuildIncomingStatusText(),
                "UpdateCameraConferenceIncomingStatusText");
            ConferenceRefreshWindow();
        }

        private void UpdateCameraConferenceCallReadinessText()
        {
            SetCameraConferenceStatusText(
                () => cameraConferenceUi.CallReadinessText,
                () => cameraConferenceDiagnosticsPresenter.BuildCallReadinessText(IsConnectionActive(CurrentConnectionRoomState) && writer != null),
                "UpdateCameraConferenceCallReadinessText");
        }

        private void UpdateCameraConferenceDeviceReadinessText()
        {
            SetCameraConferenceStatusText(
                () => cameraConferenceUi.DeviceReadinessText,
                () => cameraConferenceDiagnosticsPresenter.BuildDeviceReadinessText(
                    GetCameraConferenceDeviceCount(cameraConferenceController.MediaService.Cameras),
                    GetCameraConferenceDeviceCount(cameraConferenceController.MediaService.Microphones),
                    GetCameraConferenceDeviceCount(cameraConferenceController.MediaService.Speakers)),
                "UpdateCameraConferenceDeviceReadinessText");
        }

        private void UpdateCameraConferenceQuickTestText()
        {
            SetCameraConferenceStatusText(
                () => cameraConferenceUi.QuickTestText,
                () => cameraConferenceDiagnosticsPresenter.BuildQuickTestText(),
                "UpdateCameraConferenceQuickTestText");
        }

        /// <summary>
        /// The camera conference runs over the text connection, so a connection reset ends it: the
        /// peer sessions are dropped without signaling, then the conference media is released and
        /// the joined state ended, call or no call, and the Command Center closes without asking
        /// (its Closed handler skips that cleanup while Joined is still set). A network recovery
        /// then reopens one fresh window from the captured intent.
        /// </summary>
        private void EndCameraConferenceForConnectionReset()
        {
            Task hangUp = cameraConferencePeerSessionCoordinator != null
                ? cameraConferencePeerSessionCoordinator.HangUpAsync(false)
                : Task.CompletedTask;
            _ = hangUp.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    AppLogger.Error("Ending the camera conference for a connection reset failed.", t.Exception);
                return CleanupPartialConferenceStartupAsync();
            }).Unwrap();

            VideoConferenceWindow window = cameraConferenceController.ActiveWindow;
            if (window != null)
            {
                window.PrepareForApplicationShutdown();
                window.Close();
            }
        }

        /// <summary>
        /// Called before the disconnect of an automatic network recovery: remembers whether the
        /// conference window was open and whether the camera conference of the recovering room was
        /// joined, so RestoreConferenceAfterNetworkRecoveryAsync can bring them back (media off)
        /// once that generation has rejoined the room.
        /// </summary>
        private void CaptureConferenceRecoveryIntent(int networkRecoveryGeneration, string recoveryUser, string recoveryRoom)
        {
            bool windowOpen = cameraConferenceController.ActiveWindow != null;
            bool joined = cameraConferenceController.Joined
                && !string.IsNullOrWhiteSpace(recoveryRoom)
                && string.Equals(cameraConferenceController.Room, recoveryRoom, StringComparison.OrdinalIgnoreCase);
            bool requested = (windowOpen || joined) && !string.IsNullOrWhiteSpace(recoveryUser) && !string.IsNullOrWhiteSpace(recoveryRoom);

            lock (conferenceRecoverySync)
            {
                conferenceRecoveryGeneration = networkRecoveryGeneration;
                conferenceRecoveryRequested = requested;
                conferenceRecoveryWindowWasOpen = requested && windowOpen;
                conferenceRecoveryWasJoined = requested && joined;
                conferenceRecoveryRoom = requested ? recoveryRoom : string.Empty;
                conferenceRecoveryUser = requested ? recoveryUser : string.Empty;
            }

            if (requested)
            {
                AppLogger.Info("Conference recovery intent captured. generation=" + networkRecoveryGeneration +
                               " windowOpen=" + windowOpen + " joined=" + joined + " room=" + GetVisibleRoomName(recoveryRoom) + ".");
            }
        }

        private void CancelConferenceRecoveryIntent(string reason)
        {
            bool hadIntent;
            lock (conferenceRecoverySync)
            {
                hadIntent = conferenceRecoveryRequested;
                conferenceRecoveryRequested = false;
                conferenceRecoveryWindowWasOpen = false;
                conferenceRecoveryWasJoined = false;
                conferenceRecoveryRoom = string.Empty;
                conferenceRecoveryUser = string.Empty;
            }

            if (hadIntent)
            {
                AppLogger.Info("Conference recovery intent cancelled. Reason=" + CleanDisplayText(reason));
            }
        }
    }
}

/*
 * Runs the window's side of camera conferencing: host moderation of participants, building themed
 * dialog controls, creating the signaling and peer-session helpers on first use, and reacting to
 * media-engine events. Incoming signal lines are queued as roster mutations and parsed. Qualifying
 * OFFERs are answered automatically; every other signal goes to the router, which calls back into
 * these methods for accepted invites, remote answers or ICE, and participant updates. Outgoing
 * calls join the room first when needed, then start a peer session through the coordinator and
 * bind the resulting call id. Async steps capture an operation token and room scope before
 * awaiting and check them again afterwards, hanging up the peer if they no longer match. Media
 * events can arrive off the UI thread and are marshalled through the Dispatcher unless it is
 * shutting down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObneBex.Services.Camera;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Applies a host action (PIN, HOSTMUTE or HOSTKICK) to another participant and broadcasts
        /// it as a room-scoped signal. Authority, target, visibility, action name and target
        /// protection are checked in that order, and each failure throws, so callers must catch. No
        /// local change is made and nothing is sent when any check fails.
        /// </summary>
        internal async Task ConferenceAdminControlAsync(string action, string targetUser)
        {
            if (!ConferenceIsAdmin || !CanCurrentUserManageConference())
            {
                // The window is refreshed before throwing, so host controls are redrawn from the
                // current authority state.
                ConferenceRefreshWindow();
                throw new UnauthorizedAccessException("Conference host controls require fresh host, creator, admin, or moderator authority.");
            }

            targetUser = CleanUserDisplayName(targetUser);
            // A name that is blank after cleaning is refused, and so is the local user: a host
            // cannot target themselves.
            if (string.IsNullOrWhiteSpace(targetUser) || CameraConferenceIsMe(targetUser))
            {
                throw new InvalidOperationException("Select another participant first.");
            }

            // In a private session the target must be a private member. Otherwise the target must
            // still be in the room roster, where an index of -1 means absent.
            bool targetVisible = ConferencePrivateSessionActive
                ? IsPrivateConferenceMember(targetUser)
                : IndexOfRoomUser(targetUser) >= 0;
            if (!targetVisible)
            {
                throw new InvalidOperationException("The selected participant is no longer in this conference.");
            }

            // The action is upper-cased before matching, so "pin" is treated as "PIN". Any other
            // value throws.
            action = CleanNetworkText(action).ToUpperInvariant();
            if (action != "PIN" && action != "HOSTMUTE" && action != "HOSTKICK")
            {
                throw new InvalidOperationException("Unknown conference admin action.");
            }

            // The protection check always runs, with its label chosen by kick versus other
            // actions. Its result only blocks HOSTMUTE and HOSTKICK, so PIN still proceeds on a
            // protected target.
            string protectionReason = GetModerationTargetProtectionFailure(
                action == "HOSTKICK" ? "Conference removal" : "Conference moderation",
                targetUser);
            if ((action == "HOSTMUTE" || action == "HOSTKICK")
                && !string.IsNullOrWhiteSpace(protectionReason))
            {
                throw new UnauthorizedAccessException(protectionReason);
            }

            // PIN and HOSTMUTE take effect locally before the signal is sent. HOSTKICK changes
            // nothing locally here and depends entirely on the outgoing signal.
            if (action == "PIN")
            {
                cameraConferenceController.PinnedUser = targetUser;
                cameraConferenceController.MediaService.PinParticipant(targetUser);
            }
            if (action == "HOSTMUTE")
            {
                cameraConferenceController.MediaService.SetParticipantHostMuted(targetUser, true);
            }

            // The payload carries the scope as "ROOM=<scope>". Rows and window are refreshed after
            // the send so they show the new pin or mute.
            await SendCameraConferenceSignalAsync(action, targetUser, "ROOM=" + CleanNetworkText(GetCameraConferenceSignalScope()));
            RefreshCameraConferenceParticipantRows();
            ConferenceRefreshWindow();
        }

        /// <summary>
        /// Builds a wrapping Segoe UI text block with a 6-pixel bottom margin. A null foreground is
        /// replaced by looking up "RczTextPrimary" through FindThemeBrush, which is also given the
        /// fixed color 241,253,255.
        /// </summary>
        private TextBlock CreateCameraDialogText(string text, double size, Brush foreground, FontWeight weight)
        {
            var block = new TextBlock();
            block.Text = text;
            block.FontSize = size;
            block.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            block.Foreground = foreground ?? FindThemeBrush("RczTextPrimary", System.Windows.Media.Color.FromRgb(241, 253, 255));
            block.FontWeight = weight;
            block.TextWrapping = TextWrapping.Wrap;
            block.Margin = new Thickness(0, 0, 0, 6);
            return block;
        }

        /// <summary>
        /// Builds a dialog button of fixed 40 height and minimum width 112. The style is attached
        /// by resource reference, so it follows later changes to "RczPrimaryButtonStyle" instead of
        /// copying it once.
        /// </summary>
        private Button CreateCameraDialogButton(string text)
        {
            var button = new Button();
            button.Content = text;
            button.Height = 40;
            button.MinWidth = 112;
            button.Margin = new Thickness(4);
            button.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            button.FontSize = 12;
            button.FontWeight = FontWeights.Bold;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.Padding = new Thickness(10, 4, 10, 4);
            button.Opacity = 1;
            button.Visibility = Visibility.Visible;
            button.IsHitTestVisible = true;
            button.SetResourceReference(Control.StyleProperty, "RczPrimaryButtonStyle");
            return button;
        }

        /// <summary>
        /// Builds a themed combo box and fills it with the items in the given order. When at least
        /// one item is given, the first is preselected; with no items SelectedIndex stays at -1.
        /// </summary>
        private ComboBox CreateCameraDialogComboBox(params string[] items)
        {
            var comboBox = new ComboBox();
            RczSkinManager.PrepareComboBox(comboBox);
            comboBox.Height = 34;
            comboBox.Margin = new Thickness(0, 4, 0, 10);
            comboBox.Padding = new Thickness(8, 4, 8, 4);
            comboBox.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            comboBox.FontSize = 13;
            comboBox.FontWeight = FontWeights.SemiBold;
            // Background, foreground and border are bound by resource reference, so they track
            // theme changes made after the box is created.
            comboBox.SetResourceReference(Control.BackgroundProperty, "RczInputSurface");
            comboBox.SetResourceReference(Control.ForegroundProperty, "RczTextPrimary");
            comboBox.SetResourceReference(Control.BorderBrushProperty, "RczBorderHot");
            comboBox.BorderThickness = new Thickness(2);
            comboBox.IsHitTestVisible = true;
            comboBox.Focusable = true;

            // Dropdown items get their own container style with DynamicResourceExtension setters,
            // so item text and background also follow the active theme rather than the defaults.
            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("RczTextPrimary")));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("RczWindowSurface")));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
            comboBox.ItemContainerStyle = itemStyle;

            for (int i = 0; i < items.Length; i++)
            {
                comboBox.Items.Add(items[i]);
            }
            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
            return comboBox;
        }

        /// <summary>
        /// Created once on first use and then reused. Connection state, writer, username and scope
        /// are passed as lambdas, so each send reads their values at send time rather than the
        /// values present at construction.
        /// </summary>
        private CameraConferenceOutboundSignalController GetCameraConferenceOutboundSignalController()
        {
            if (cameraConferenceOutboundSignalController == null)
            {
                cameraConferenceOutboundSignalController = new CameraConferenceOutboundSignalController(
                    cameraConferenceController,
                    () => IsConnectionActive(CurrentConnectionRoomState),
                    () => writer,
                    () => username,
                    () => GetCameraConferenceSignalScope(),
                    CleanNetworkText,
                    UpdateCameraConferenceSignalStatusText,
                    AddSystemMessage,
                    PlayErrorSound,
                    ex => AppLogger.Error("Camera conference outbound signaling failed.", ex));
            }
            return cameraConferenceOutboundSignalController;
        }

        /// <summary>
        /// Every outgoing conference signal goes through this one controller, using action, target
        /// user and a free-form payload.
        /// </summary>
        private Task SendCameraConferenceSignalAsync(string action, string targetUser, string payload)
        {
            return GetCameraConferenceOutboundSignalController().SendAsync(action, targetUser, payload);
        }

        /// <summary>
        /// Announces joining with the current camera and microphone flags; screen share is not part
        /// of the join.
        /// </summary>
        private Task SendCameraConferenceJoinSignalAsync()
        {
            return GetCameraConferenceOutboundSignalController().SendJoinAsync(
                cameraConferenceController.CameraOn,
                cameraConferenceController.MicrophoneOn);
        }

        private Task SendCameraConferenceLeaveSignalAsync()
        {
            return GetCameraConferenceOutboundSignalController().SendLeaveAsync();
        }

        /// <summary>
        /// A state update carries all three media flags, including screen share, read when the call
        /// is made.
        /// </summary>
        private Task SendCameraConferenceStateSignalAsync()
        {
            return GetCameraConferenceOutboundSignalController().SendStateAsync(
                cameraConferenceController.CameraOn,
                cameraConferenceController.MicrophoneOn,
                cameraConferenceController.ScreenShareOn);
        }

        /// <summary>
        /// Sends an INVITE to the selected user, or to one chosen in a picker. A blank or self
        /// target plays the error sound and posts a message without sending anything. The history
        /// entry is written before the send, so it appears even if the send fails.
        /// </summary>
        private async Task SendCameraConferenceInviteSignalAsync()
        {
            string target = GetCameraConferenceSelectedTargetOrPicker("Invite Camera User");
            target = CleanUserDisplayName(target);
            if (string.IsNullOrWhiteSpace(target) || CameraConferenceIsMe(target))
            {
                PlayErrorSound();
                AddSystemMessage("[CAMERA] Select another user before sending a camera invite.");
                return;
            }

            AddCameraConferenceHistory("INVITE target selected: " + target);
            await SendCameraConferenceSignalAsync("INVITE", target, "ROOM=" + CleanNetworkText(GetCameraConferenceSignalScope()));
            AddSystemMessage("[CAMERA] Camera invite sent to " + target + ".");
        }

        /// <summary>
        /// Upserts the sender as a participant first, then clears that user's remote video tile
        /// when the payload contains "CAM=OFF" anywhere, matched case-insensitively. For example,
        /// "MIC=ON;cam=off" clears the tile, while a payload without that text only updates the
        /// participant.
        /// </summary>
        private void UpsertCameraConferenceParticipantAndApplyRemoteCameraState(
            string fromUser,
            string signalRoom,
            string payload)
        {
            UpsertCameraConferenceParticipantFromSignal(fromUser, signalRoom, payload);

            bool remoteCameraOff = !string.IsNullOrWhiteSpace(payload)
                && payload.IndexOf("CAM=OFF", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!remoteCameraOff)
            {
                return;
            }

            // A sender name that is blank after cleaning cannot match a tile key, so nothing is
            // cleared.
            string cleanRemoteUser = CleanUserDisplayName(fromUser);
            if (string.IsNullOrWhiteSpace(cleanRemoteUser))
            {
                return;
            }

            // The local function captures the cleaned name so the same clearing code can run
            // immediately or later on the Dispatcher. A missing or null tile still refreshes the
            // window.
            void ClearRemoteVideoTile()
            {
                if (cameraConferenceController.RemoteTiles.TryGetValue(cleanRemoteUser, out CameraConferenceVideoTile tile)
                    && tile != null)
                {
                    tile.ClearVideoFrame();
                    tile.SetStatus("Camera off");
                }
                ConferenceRefreshWindow();
            }

            // On the UI thread the tile is cleared at once. From another thread the work is
            // queued, and it is dropped entirely once Dispatcher shutdown has begun.
            if (this.Dispatcher.CheckAccess())
            {
                ClearRemoteVideoTile();
            }
            else if (!this.Dispatcher.HasShutdownStarted && !this.Dispatcher.HasShutdownFinished)
            {
                this.Dispatcher.BeginInvoke(ClearRemoteVideoTile);
            }
        }

        /// <summary>
        /// Created once and reused. Every dependency is a callback into this window, so routed
        /// signals end up in the handlers defined here, such as the accepted-invite start and the
        /// remote-signal apply.
        /// </summary>
        private CameraConferenceSignalRouter GetCameraConferenceSignalRouter()
        {
            if (cameraConferenceSignalRouter == null)
            {
                cameraConferenceSignalRouter = new CameraConferenceSignalRouter(
                    cameraConferenceController,
                    CleanUserDisplayName,
                    CleanDisplayText,
                    ShouldIgnoreCameraConferenceSignal,
                    UpdateCameraConferenceSignalStatusText,
                    UpdateCameraConferenceIncomingStatusText,
                    AddSystemMessage,
                    AddCameraConferenceHistory,
                    SendCameraConferenceSignalAsync,
                    UpsertCameraConferenceParticipantAndApplyRemoteCameraState,
                    RemoveCameraConferenceRemoteTile,
                    RefreshCameraConferenceParticipantRows,
                    StartCameraConferenceAcceptFlash,
                    StartReapersTaskbarAttention,
                    ShowReapersProNotification,
                    MarkCameraConferenceCallStatus,
                    ApplyRemoteCameraConferenceSignalAsync,
                    StartCameraConferenceAcceptedInviteAsync,
                    (remoteUser, payload) => GetCameraConferencePeerSessionCoordinator().HandleRemoteHangUpAsync(remoteUser, payload),
                    CameraConferenceIsMe,
                    () => ConferenceSetMicrophoneAsync(false),
                    ConferenceLeaveAsync,
                    ex => AppLogger.Error("CameraConferenceSignalRouter failed.", ex));
            }
            return cameraConferenceSignalRouter;
        }

        private void HandleCameraConferenceSignal(string line)
        {
            // The roster generation is read when the line arrives. If the generation has moved on
            // by the time the queued mutation runs, the signal is dropped without being parsed.
            int generation = Volatile.Read(ref roomRosterGeneration);
            QueueRoomRosterMutation(generation, "CAMERA_SIGNAL", () =>
            {
                if (!IsCurrentRoomRosterGeneration(generation))
                {
                    return;
                }

                CameraConferenceSignal signal = cameraConferenceController.SignalingService.Parse(
                    line,
                    CleanUserDisplayName,
                    CleanDisplayText);
                // Signals that fail preparation are discarded here and never reach the auto-answer
                // paths or the router.
                if (!PrepareCameraConferenceSignalForDispatch(signal))
                {
                    return;
                }

                // Offers from an authenticated private session or from an already
                // accepted conference participant are answered directly; all other
                // signals go through the normal router.
                if (string.Equals(signal.Action, "OFFER", StringComparison.OrdinalIgnoreCase)
                    && IsAuthenticatedPrivateConferenceSignal(signal))
                {
                    _ = AutoAcceptPrivateConferenceOfferAsync(signal);
                    return;
                }

                if (string.Equals(signal.Action, "OFFER", StringComparison.OrdinalIgnoreCase)
                    && IsAcceptedConferenceParticipantOffer(signal))
                {
                    // Fire-and-forget is used here; this method catches and logs its own
                    // exceptions, so failures are not left unobserved.
                    _ = AutoAcceptJoinedConferenceOfferAsync(signal);
                    return;
                }

                // The router receives the raw line rather than the parsed signal and handles it
                // from the text.
                GetCameraConferenceSignalRouter().Handle(line);
            });
        }

        /// <summary>
        /// Returns true only for a joined, non-private conference when all of these hold: the
        /// sender is non-blank and not the local user, the signal room equals the current scope
        /// ignoring case (so "Lobby" matches "lobby"), and the sender is in the media participant
        /// list after name cleaning.
        /// </summary>
        private bool IsAcceptedConferenceParticipantOffer(CameraConferenceSignal signal)
        {
            if (signal == null
                || cameraConferenceController == null
                || !cameraConferenceController.Joined
                || ConferencePrivateSessionActive)
            {
                return false;
            }

            string sender = CleanUserDisplayName(signal.FromUser);
            string signalRoom = CleanDisplayText(signal.Room);
            // If the current scope is blank, no offer can qualify, even one whose room is also
            // blank.
            string expectedRoom = CleanDisplayText(GetCameraConferenceSignalScope());
            if (string.IsNullOrWhiteSpace(sender)
                || CameraConferenceIsMe(sender)
                || string.IsNullOrWhiteSpace(expectedRoom)
                || !string.Equals(signalRoom, expectedRoom, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            IList<CameraConferenceParticipant> participants = cameraConferenceController.MediaService.Participants;
            return participants != null
                && participants.Any(participant => participant != null
                    && string.Equals(CleanUserDisplayName(participant.UserName), sender, StringComparison.OrdinalIgnoreCase));
        }

        private async Task AutoAcceptJoinedConferenceOfferAsync(CameraConferenceSignal signal)
        {
            // The name is computed before the try block so the catch can include it in log and
            // chat messages.
            string fromUser = signal == null ? string.Empty : CleanUserDisplayName(signal.FromUser);
            try
            {
                // The participant test is repeated because state can change between queueing this
                // task and running it.
                if (signal == null
                    || string.IsNullOrWhiteSpace(fromUser)
                    || !IsAcceptedConferenceParticipantOffer(signal))
                {
                    return;
                }

                // Conference mode is already joined, so a participant's offer
                // is answered right away without waiting for a second ACCEPT.
                MarkCameraConferenceCallStatus("accepted-invite-offer-auto-answer");
                AddCameraConferenceHistory("Accepted invite follow-up offer auto-answered for " + fromUser + "; no second ACCEPT required.");
                await AnswerCameraConferenceOfferAsync(fromUser, signal.Payload);
                AddSystemMessage("[CAMERA] Secure media negotiation continued with " + fromUser + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("AutoAcceptJoinedConferenceOfferAsync failed for " + fromUser + ".", ex);
                // Failures are reported as a chat line with the base exception's message and are
                // not rethrown.
                AddSystemMessage("[CAMERA] Media negotiation with " + fromUser + " could not continue: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Runs after a remote ACCEPT. It joins the room if needed, creates an outgoing offer to
        /// the accepting user and marks the invite accepted. Token and room are captured before the
        /// first await, so the checks before and after media start compare against the state at
        /// ACCEPT time.
        /// </summary>
        private async Task StartCameraConferenceAcceptedInviteAsync(string fromUser)
        {
            fromUser = CleanUserDisplayName(fromUser);
            int signalGeneration = GetCameraConferenceSignalOperationToken(fromUser);
            string expectedRoom = CleanDisplayText(GetCameraConferenceSignalScope());
            if (string.IsNullOrWhiteSpace(fromUser) || CameraConferenceIsMe(fromUser))
            {
                AddCameraConferenceHistory("Happy path stopped: accepted invite did not contain a valid remote user.");
                return;
            }

            try
            {
                // Checking freshness before any media work means a superseded ACCEPT starts
                // nothing.
                if (!IsCurrentCameraConferenceSignalOperation(signalGeneration, fromUser, expectedRoom))
                {
                    AppLogger.Info("Discarded stale accepted camera invite before media start.");
                    return;
                }

                // The remote side has accepted and should be ready for an offer.
                cameraConferenceController.CallTarget = fromUser;
                AddCameraConferenceHistory("Happy path 2/6 confirmed: ACCEPT received; starting local media for " + fromUser + ".");

                // Joined is set before awaiting JoinRoomAsync, so a second call that runs while
                // the join is pending sees it and skips this block. The local user is upserted and
                // a JOIN is sent before the offer is created.
                if (!cameraConferenceController.Joined)
                {
                    cameraConferenceController.Joined = true;
                    string conferenceScope = GetCameraConferenceSignalScope();
                    cameraConferenceController.Room = conferenceScope;
                    await cameraConferenceController.MediaService.JoinRoomAsync(conferenceScope);
                    cameraConferenceController.MediaService.UpsertParticipant(
                        username,
                        conferenceScope,
                        cameraConferenceController.CameraOn,
                        cameraConferenceController.MicrophoneOn,
                        cameraConferenceController.ScreenShareOn);
                    await SendCameraConferenceJoinSignalAsync();
                    AddCameraConferenceHistory("Happy path: local user joined the camera room before offer creation.");
                }

                await GetCameraConferencePeerSessionCoordinator().StartOutgoingAsync(fromUser);
                // Links the call id produced by StartOutgoingAsync to this user's signal
                // operation.
                BindCameraConferenceSignalCallId(fromUser, cameraConferenceController.CallId, "outgoing offer created");
                // If the operation went stale while media was starting, the new peer session for
                // this user is hung up and the invite is not marked accepted.
                if (!IsCurrentCameraConferenceSignalOperation(signalGeneration, fromUser, expectedRoom))
                {
                    AppLogger.Info("Discarded stale accepted camera invite after media start; hanging up stale peer session.");
                    await GetCameraConferencePeerSessionCoordinator().HangUpPeerAsync(fromUser, false);
                    return;
                }
                cameraConferenceController.MediaPathVerifier.MarkInviteAccepted();
                AddCameraConferenceHistory("Happy path 3/6 confirmed: local media started and SDP offer sent to " + fromUser + ".");
            }
            catch (Exception ex)
            {
                // Failures set a status key, write history, log and post a chat message; nothing
                // is rethrown to the router.
                MarkCameraConferenceCallStatus("accepted-invite-start-failed");
            AddCameraConferenceHistory("Happy path failed after ACCEPT: " + ex.GetBaseException().Message);
                AppLogger.Error("StartCameraConferenceAcceptedInviteAsync failed.", ex);
                AddSystemMessage("[CAMERA] The invite was accepted, but media negotiation could not start: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Applies a remote signal, routed by a case-insensitive substring of signalName. A name
        /// containing "answer" goes to the coordinator as an answer, and is checked first. A name
        /// containing "ICE" goes in as a candidate. Anything else is handed raw to the media
        /// service. For example, "Remote ICE" takes the ICE branch.
        /// </summary>
        private async Task ApplyRemoteCameraConferenceSignalAsync(string fromUser, string payload, string signalName)
        {
            int signalGeneration = GetCameraConferenceSignalOperationToken(fromUser);
            string expectedRoom = CleanDisplayText(GetCameraConferenceSignalScope());
            try
            {
                if (!IsCurrentCameraConferenceSignalOperation(signalGeneration, fromUser, expectedRoom))
                {
                    AppLogger.Info("Discarded stale camera " + CleanDisplayText(signalName) + " before apply.");
                    return;
                }
                // Makes sure device settings and event handlers are in place before the engine
                // receives remote data.
                EnsureCameraMediaEngineReady();

                if (signalName.IndexOf("answer", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    await GetCameraConferencePeerSessionCoordinator().ApplyAnswerAsync(fromUser, payload);
                }
                else if (signalName.IndexOf("ICE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    await GetCameraConferencePeerSessionCoordinator().ApplyIceAsync(fromUser, payload);
                }
                else
                {
                    await cameraConferenceController.MediaService.ApplyRemoteSignalAsync(payload);
                }

                // A signal that became stale during the apply causes that user's peer session to
                // be hung up instead of marking the conference connected.
                if (!IsCurrentCameraConferenceSignalOperation(signalGeneration, fromUser, expectedRoom))
                {
                    AppLogger.Info("Discarded stale camera " + CleanDisplayText(signalName) + " after apply; hanging up stale peer session.");
                    await GetCameraConferencePeerSessionCoordinator().HangUpPeerAsync(fromUser, false);
                    return;
                }
                SetConferenceState(ConferenceState.Connected, signalName + " applied from " + fromUser + ".");
                // The status key is the lower-cased signal name with spaces as hyphens plus
                // "-applied", so "Remote answer" becomes "remote-answer-applied".
                MarkCameraConferenceCallStatus(signalName.ToLowerInvariant().Replace(" ", "-") + "-applied");
                if (signalName.IndexOf("answer", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AddCameraConferenceHistory("Happy path 4/6 confirmed: remote answer applied; waiting for ICE + DTLS connected state.");
                }
                AddSystemMessage("[CAMERA] " + signalName + " applied from " + fromUser + ". WebRTC negotiation is continuing.");
                ConferenceRefreshWindow();
            }
            catch (Exception ex)
            {
                // Any failure moves the conference to Failed with the base exception's message,
                // and the error is not rethrown.
                SetConferenceState(ConferenceState.Failed, ex.GetBaseException().Message);
                AppLogger.Error("ApplyRemoteCameraConferenceSignalAsync failed.", ex);
                AddSystemMessage("[CAMERA] Could not apply " + signalName + " from " + fromUser + ": " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Builds "&lt;local user&gt;_&lt;target&gt;_&lt;UTC time to milliseconds&gt;" from cleaned
        /// names with invariant formatting. If building fails, the current UTC tick count is used
        /// alone as the id.
        /// </summary>
        private string CreateCameraConferenceCallId(string targetUser)
        {
            try
            {
    targetUser = CleanNetworkText(targetUser);
                return CleanNetworkText(username) + "_" + targetUser + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateCameraConferenceCallId failed.", ex);
                return DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Builds the local SDP payload for the current call id and scope. "ANSWER", in any case,
        /// builds an answer; every other type, including an empty one, builds an offer. Errors are
        /// logged and rethrown as InvalidOperationException with the original as inner exception.
        /// </summary>
        private string BuildCameraConferenceSignalPayload(string signalType, string targetUser)
        {
            try
            {
                EnsureCameraMediaEngineReady();
                signalType = CleanNetworkText(signalType).ToUpperInvariant();
    targetUser = CleanNetworkText(targetUser);

                if (signalType == "ANSWER")
                {
                    return cameraConferenceController.MediaService.BuildLocalAnswer(
                        cameraConferenceController.CallId,
                        username,
                        targetUser,
                        GetCameraConferenceSignalScope());
                }

                return cameraConferenceController.MediaService.BuildLocalOffer(
                    cameraConferenceController.CallId,
                    username,
                    targetUser,
                    GetCameraConferenceSignalScope());
            }
            catch (Exception ex)
            {
                AppLogger.Error("Unable to create a real WebRTC signal payload.", ex);
                throw new InvalidOperationException("WebRTC signaling could not be created: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Created once and reused. Username and scope are read through lambdas at use time, and
        /// signals go out through the same outbound controller as every other message.
        /// </summary>
        private CameraConferencePeerSessionCoordinator GetCameraConferencePeerSessionCoordinator()
        {
            if (cameraConferencePeerSessionCoordinator == null)
            {
                cameraConferencePeerSessionCoordinator = new CameraConferencePeerSessionCoordinator(
                    cameraConferenceController,
                    () => username,
                    () => GetCameraConferenceSignalScope(),
                    SendCameraConferenceSignalAsync,
                    SendCameraConferenceAttentionFallbackAsync,
                    AddCameraConferenceHistory,
                    AddSystemMessage,
                    MarkCameraConferenceCallStatus,
                    ex => AppLogger.Error("Camera conference peer session failed.", ex));
            }
            return cameraConferencePeerSessionCoordinator;
        }

        /// <summary>
        /// Starts a one-to-one call. The remembered CallTarget is used when valid; otherwise the
        /// user picks one. A target still blank or self after cleaning sets "no-target" and stops.
        /// </summary>
        private async Task StartCameraConferenceOneToOneCallAsync()
        {
            string target = cameraConferenceController.CallTarget;
            if (string.IsNullOrWhiteSpace(target) || CameraConferenceIsMe(target))
            {
                target = GetCameraConferenceSelectedTargetOrPicker("Call Camera User");
            }
            target = CleanUserDisplayName(target);
            if (string.IsNullOrWhiteSpace(target) || CameraConferenceIsMe(target))
            {
                PlayErrorSound();
                MarkCameraConferenceCallStatus("no-target");
                AddSystemMessage("[CAMERA] Select another user before starting a camera call.");
                return;
            }

            // If not already in the room, the local user joins, is added as a participant and
            // announces the join before any offer exists, in the same way as the accepted-invite
            // path.
            if (!cameraConferenceController.Joined)
            {
                cameraConferenceController.Joined = true;
                string conferenceScope = GetCameraConferenceSignalScope();
                cameraConferenceController.Room = conferenceScope;
                await cameraConferenceController.MediaService.JoinRoomAsync(conferenceScope);
                cameraConferenceController.MediaService.UpsertParticipant(username, conferenceScope, cameraConferenceController.CameraOn, cameraConferenceController.MicrophoneOn, cameraConferenceController.ScreenShareOn);
                await SendCameraConferenceJoinSignalAsync();
            }

            // A fresh signal operation is started for the target and scope before the offer is
            // created. Afterwards the call id from StartOutgoingAsync is bound to it.
            BeginCameraConferenceSignalOperation(target, GetCameraConferenceSignalScope(), "local camera call start");
            await GetCameraConferencePeerSessionCoordinator().StartOutgoingAsync(target);
            BindCameraConferenceSignalCallId(target, cameraConferenceController.CallId, "local outgoing offer created");
        }

        private Task AnswerCameraConferenceOfferAsync(string fromUser, string offerPayload)
        {
            // The sender name is cleaned before the coordinator looks up or creates that peer
            // session.
            return GetCameraConferencePeerSessionCoordinator().AcceptOfferAsync(CleanUserDisplayName(fromUser), offerPayload);
        }

        private Task SendCameraConferenceIceCandidateAsync(string targetUser)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hangs up through the coordinator with true. If HangUpAsync throws, the completion
        /// history and chat lines are skipped and the exception reaches the caller.
        /// </summary>
        private async Task HangUpCameraConferenceCallAsync()
        {
            AddCameraConferenceHistory("Happy path 5/6: local hangup requested.");

            await GetCameraConferencePeerSessionCoordinator().HangUpAsync(true);

            AddCameraConferenceHistory("Happy path 6/6 confirmed: signaling, peer state, and media resources cleaned up.");
            AddSystemMessage("[CAMERA] Camera call ended and media resources were released.");
        }

        /// <summary>
        /// This copies the media engine's view of the call into the controller flags. Once the
        /// engine is no longer joined the room is cleared, so the next join does not reuse the
        /// ended conference's room; otherwise an empty room name or target leaves the existing
        /// value in place instead of blanking it. A null state changes nothing.
        /// </summary>
        private void SyncCameraMediaStateToMainFlags(CameraConferenceMediaState state)
        {
            try
            {
                if (state == null)
                {
                    return;
                }

                cameraConferenceController.PreviewOn = state.PreviewRunning;
                cameraConferenceController.Joined = state.Joined;
                cameraConferenceController.CameraOn = state.CameraEnabled;
                cameraConferenceController.MicrophoneOn = state.MicrophoneEnabled;
                cameraConferenceController.ScreenShareOn = state.ScreenShareEnabled;

                if (!state.Joined)
                {
                    cameraConferenceController.Room = string.Empty;
                }
                else if (!string.IsNullOrWhiteSpace(state.RoomName))
                {
                    cameraConferenceController.Room = state.RoomName;
                }

                if (!string.IsNullOrWhiteSpace(state.TargetUser))
                {
                    cameraConferenceController.CallTarget = state.TargetUser;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SyncCameraMediaStateToMainFlags failed.", ex);
            }
        }

        /// <summary>
        /// Re-enters itself on the UI thread with the same arguments when raised elsewhere, and
        /// drops the event once Dispatcher shutdown has begun. Flags are synced first so
        /// participant rows and video tiles redraw from the updated values. A null state changes no
        /// flags but still refreshes the views.
        /// </summary>
        private void CameraMediaService_StateChanged(object sender, CameraConferenceMediaState state)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                if (!this.Dispatcher.HasShutdownStarted && !this.Dispatcher.HasShutdownFinished)
                {
                    this.Dispatcher.BeginInvoke(() => CameraMediaService_StateChanged(sender, state));
                }
                return;
            }

            try
            {
                SyncCameraMediaStateToMainFlags(state);
                RefreshCameraConferenceParticipantRows();
                RefreshCameraConferenceVideoTiles();

                if (state != null && !string.IsNullOrWhiteSpace(state.StatusText))
                {
                    AddSystemMessage("[CAMERA] Media engine: " + state.StatusText);
                }

                ConferenceRefreshWindow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("CameraMediaService_StateChanged failed.", ex);
            }
        }

        /// <summary>
        /// Reads device counts, normalizes the selected input and output indices, and passes them
        /// to the engine. Each handler is removed before it is added, so repeated calls leave
        /// exactly one subscription per event. Errors are only logged, so a failure here does not
        /// stop the caller.
        /// </summary>
        private void EnsureCameraMediaEngineReady()
        {
            try
            {
                int inputCount = SafeGetInputDeviceCount();
                int outputCount = SafeGetOutputDeviceCount();
                NormalizeSelectedAudioDeviceNumbers(inputCount, outputCount);
                cameraConferenceController.MediaService.ConfigureAudioDevices(selectedInputDeviceNumber, selectedOutputDeviceNumber);
                cameraConferenceController.MediaService.StateChanged -= CameraMediaService_StateChanged;
                cameraConferenceController.MediaService.StateChanged += CameraMediaService_StateChanged;
                cameraConferenceController.MediaService.LocalFrameReady -= CameraMediaService_LocalFrameReady;
                cameraConferenceController.MediaService.RemoteFrameReady -= CameraMediaService_RemoteFrameReady;
                cameraConferenceController.MediaService.ParticipantChanged -= CameraMediaService_ParticipantChanged;
                cameraConferenceController.MediaService.AudioLevelChanged -= CameraMediaService_AudioLevelChanged;
                cameraConferenceController.MediaService.RecoverySignalReady -= CameraMediaService_RecoverySignalReady;
                cameraConferenceController.MediaService.LocalFrameReady += CameraMediaService_LocalFrameReady;
                cameraConferenceController.MediaService.RemoteFrameReady += CameraMediaService_RemoteFrameReady;
                cameraConferenceController.MediaService.ParticipantChanged += CameraMediaService_ParticipantChanged;
                cameraConferenceController.MediaService.AudioLevelChanged += CameraMediaService_AudioLevelChanged;
                cameraConferenceController.MediaService.RecoverySignalReady += CameraMediaService_RecoverySignalReady;
            }
            catch (Exception ex)
            {
                AppLogger.Error("EnsureCameraMediaEngineReady failed.", ex);
            }
        }

        /// <summary>
        /// Throttles audio-level updates to one per 40 ms per direction, each with its own
        /// timestamp. For example, local events at 0, 25 and 45 ms dispatch the first and third,
        /// while an incoming event at 25 ms still dispatches.
        /// </summary>
        private void CameraMediaService_AudioLevelChanged(object sender, CameraConferenceAudioLevelEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            long now = DateTime.UtcNow.Ticks;
            long minimumDelta = TimeSpan.FromMilliseconds(40).Ticks;
            long previous = e.IsLocal
                ? Interlocked.Read(ref lastConferenceLocalAudioDispatchTicks)
                : Interlocked.Read(ref lastConferenceIncomingAudioDispatchTicks);
            if (now - previous < minimumDelta)
            {
                return;
            }

            if (e.IsLocal)
            {
                Interlocked.Exchange(ref lastConferenceLocalAudioDispatchTicks, now);
            }
            else
            {
                Interlocked.Exchange(ref lastConferenceIncomingAudioDispatchTicks, now);
            }

            if (!this.Dispatcher.CheckAccess())
            {
                if (!this.Dispatcher.HasShutdownStarted && !this.Dispatcher.HasShutdownFinished)
                {
                    // A copy of the user, level and direction is queued, so the UI thread works on
                    // its own object. Background priority lets input and rendering run ahead of
                    // level updates.
                    CameraConferenceAudioLevelEventArgs snapshot = new CameraConferenceAudioLevelEventArgs(e.UserName, e.LevelPercent, e.IsLocal);
                    this.Dispatcher.BeginInvoke(
                        () => HandleConferenceAudioLevelOnUiThread(snapshot),
                        System.Windows.Threading.DispatcherPriority.Background);
                }
                return;
            }

            // On the UI thread the original event is handled directly without copying.
            HandleConferenceAudioLevelOnUiThread(e);
        }
    }
}

/*
 * Handles the connection lifecycle of the chat window. It covers a bounded, best-effort shutdown
 * send, user-visible and silent disconnects, a TCP connect with a timeout, parsing the room
 * roster, the header and account presentation, and a five-attempt automatic network recovery.
 * DisconnectFromServer resets the session and moves the state through Disconnecting to Offline,
 * then refreshes every control through UpdateControlState. Recovery is shared across threads
 * through a running flag, a generation counter and a lock-protected set of fields (cancellation
 * source, join completion, queued restart). RunAutomaticNetworkRecoveryAsync waits on a
 * TaskCompletionSource that SignalAutomaticNetworkRecoveryJoin completes. Recovery tears down with
 * the NetworkFailure reset kind, because any other kind makes DisconnectFromServer call
 * CancelAutomaticNetworkRecovery, which bumps the generation and stops the loop.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SIPSorcery.Net;
using ObneBex.Services.Networking;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only the first call, the one that swaps finalQuitSendAttempted from 0 to 1, does any
        /// work. It sends an elevation revoke (when a token exists) and then QUIT, each capped at a
        /// few hundred milliseconds so a stalled socket cannot hold up shutdown.
        /// </summary>
        private void SendQuitToServer()
        {
            // Interlocked.Exchange makes the test and the set one atomic step, so two shutdown
            // paths racing here cannot both send.
            if (Interlocked.Exchange(ref finalQuitSendAttempted, 1) != 0)
            {
                return;
            }

            // The writer and client are snapshotted so that both sends, and the lambdas passed
            // with them, compare against the same connection. If a reconnect swaps either field
            // mid-send, the lambda turns false.
            StreamWriter expectedWriter = writer;
            TcpClient expectedClient = client;
            if (expectedWriter == null || expectedClient == null)
            {
                // With no live connection the server cannot be told about the token, but local
                // elevation state is still cleared before returning.
                ClearCreatorElevationSession("application shutdown without active connection");
                return;
            }

            string revokeToken = creatorElevationToken;
            if (!string.IsNullOrWhiteSpace(revokeToken))
            {
                try
                {
                    // The source cancels itself after 250 ms, while Wait below gives up at 300 ms.
                    // The send is normally ended by cancellation before the wait expires, and the
                    // explicit Cancel covers the case where it was not.
                    using (CancellationTokenSource tokenCleanupCancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(250)))
                    {
                        // The lambda reports true only while the snapshotted writer and client are
                        // still the current fields and the socket still reports Connected. The
                        // token text goes through CleanNetworkText so it cannot add a field after
                        // the pipe.
                        Task revokeSend = ServerWriterSynchronization.SendAsync(
                            expectedWriter,
                            "CREATOR2FA_REVOKE|" + CleanNetworkText(revokeToken),
                            () => ReferenceEquals(
                                      expectedWriter,
                                      writer) && ReferenceEquals(
                                      expectedClient,
                                      client) && expectedClient.Connected,
                            tokenCleanupCancellation.Token);
                        // Wait blocks the calling thread. A send that faults or is cancelled
                        // before 300 ms surfaces as an AggregateException, which lands in the
                        // catch below and is logged.
                        if (!revokeSend.Wait(300))
                        {
                            tokenCleanupCancellation.Cancel();
                            AppLogger.Warn("Final creator elevation revoke timed out; local token was still destroyed.");
                        }
                    }
                }
                catch (Exception revokeFailure)
                {
                    AppLogger.Warn("Final creator elevation revoke could not be sent: " + revokeFailure.GetBaseException().Message);
                }
                finally
                {
                    // This runs in finally, so local elevation state is destroyed whether the
                    // revoke was sent, timed out or threw.
                    ClearCreatorElevationSession("application shutdown");
                }
            }

            try
            {
                using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(350)))
                {
                    // The QUIT send uses the same snapshot lambda. Its budget is a 350 ms
                    // self-cancel against a 400 ms wait, so the whole method blocks for at most
                    // roughly 700 ms.
                    Task quitSend = ServerWriterSynchronization.SendAsync(
                        expectedWriter,
                        "QUIT|",
                        () => ReferenceEquals(
                                  expectedWriter,
                                  writer) && ReferenceEquals(
                                  expectedClient,
                                  client) && expectedClient.Connected,
                        cancellation.Token);
                    if (!quitSend.Wait(400))
                    {
                        cancellation.Cancel();
                        AppLogger.Warn("Final QUIT packet timed out and shutdown continued.");
                    }
                }
            }
            catch (AggregateException ex)
            {
                // Wait wraps the send's failure in an AggregateException, so the base exception is
                // inspected. Cancellation (including TaskCanceledException) is expected during
                // shutdown and is not logged.
                Exception inner = ex.GetBaseException();
                if (!(inner is OperationCanceledException))
                {
                    AppLogger.Warn("Final QUIT packet could not be sent: " + inner.Message);
                }
            }
            catch (OperationCanceledException)
            {
                AppLogger.Warn("Final QUIT packet was cancelled during shutdown.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Final QUIT packet could not be sent: " + ex.Message);
            }
        }

        /// <summary>
        /// showState chooses between a user-visible and a silent reset: it picks the reason text
        /// and whether a chat message is added. requestedResetKind overrides the reset kind that
        /// would otherwise be inferred from the state before the disconnect.
        /// </summary>
        private void DisconnectFromServer(bool showState = true, Services.Lifetime.ConnectionSessionResetKind? requestedResetKind = null)
        {
            if (firstRoomWelcomeDelayTimer != null)
            {
                firstRoomWelcomeDelayTimer.Stop();
            }

            HideFirstRoomWelcomeCard(false);

            // These three flags are read before the transition to Disconnecting, because
            // afterwards the state checks would no longer see the room state the window was
            // leaving.
            bool wasReturningHome = IsReturningHomeState(CurrentConnectionRoomState);
            bool wasSwitchingRoom = IsRoomSwitchingState(CurrentConnectionRoomState);
            bool wasHomeWaiting = IsHomeWaitingState(CurrentConnectionRoomState);

            TransitionConnectionState(ConnectionRoomState.Disconnecting, "DisconnectFromServer");
            // Worked cases with no requested kind: leaving from SwitchingRoom or ReturningHome
            // gives RoomSwitch, and leaving from ConnectedRoom or HomeWaiting gives
            // ExplicitSignOut.
            Services.Lifetime.ConnectionSessionResetKind resetKind =
                requestedResetKind ??
                (wasSwitchingRoom || wasReturningHome
                    ? Services.Lifetime.ConnectionSessionResetKind.RoomSwitch
                    : Services.Lifetime.ConnectionSessionResetKind.ExplicitSignOut);
            // Every reset kind except NetworkFailure stops a running recovery and drops any queued
            // restart. Recovery passes NetworkFailure for its own teardown so it does not cancel
            // itself.
            if (resetKind != Services.Lifetime.ConnectionSessionResetKind.NetworkFailure)
            {
                CancelAutomaticNetworkRecovery("explicit session reset: " + resetKind.ToString());
            }

            ResetConnectionSessionState(
                resetKind,
                showState ? "user-visible disconnect" : "silent disconnect");

            // A window leaving home-waiting or return-home keeps showing the home room name. Any
            // other departure blanks the room display.
            if (wasHomeWaiting || wasReturningHome)
            {
                UpdateCurrentRoomDisplay(HomeRoomDisplayName);
            }
            else
            {
                UpdateCurrentRoomDisplay("");
            }

            if (ConnectionStatusText != null)
            {
                // A private-room window only gets the closed status. The header username and
                // online status are refreshed for the main window alone.
                if (isPrivateRoomWindowInstance)
                {
                    SetConnectionStatusPresentation("PRIVATE CLOSED");
                }
                else
                {
                    SetConnectionStatusPresentation("DISCONNECTED");
                    UpdateHeaderUsername();
                    UpdateHeaderOnlineStatus();
                }
            }

            SetConnectionExperienceState(
                isPrivateRoomWindowInstance ? "PRIVATE ROOM CLOSED" : "DISCONNECTED",
                isPrivateRoomWindowInstance
                    ? "This private-room connection has ended."
                    : "The chat connection is closed. Join a room when you are ready.",
                true,
                false);

            // A silent disconnect (showState false, as recovery uses) still updates the status and
            // experience text but adds no chat message.
            if (showState)
            {
                AddSystemMessage("Chat connection closed.");
            }

            // Offline is set before UpdateControlState so the controls are computed from the final
            // state rather than Disconnecting, which would keep the join button disabled as busy.
            TransitionConnectionState(ConnectionRoomState.Offline, "DisconnectFromServer completed");
            UpdateControlState();

            // UpdateControlState enables the join button when Offline, so this comes after it.
            if (isPrivateRoomWindowInstance && JoinRoomButton != null)
            {
                JoinRoomButton.Content = "JOIN PRIVATE";
                JoinRoomButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs the blocking Connect on a pool thread and races it against a delay. The caller
        /// therefore gets either a connected client or an exception within roughly
        /// timeoutMilliseconds, plus the time needed to unwind a timed-out attempt.
        /// </summary>
        private static async System.Threading.Tasks.Task ConnectTcpClientWithTimeoutAsync(
    TcpClient tcpClient,
    string host,
    int port,
    int timeoutMilliseconds)
        {
            if (tcpClient == null)
                throw new ArgumentNullException("tcpClient");

            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("A server address is required.", "host");

            // The valid TCP port range is 1 to 65535, and a timeout must be at least 1 ms. Bad
            // arguments throw before any thread is started.
            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException("port");

            if (timeoutMilliseconds < 1)
                throw new ArgumentOutOfRangeException("timeoutMilliseconds");

            Task connectTask = Task.Run(
                delegate
                {
                    tcpClient.Connect(
                        host,
                        port);
                });

            // Task.WhenAny never throws here; it returns whichever task finished first, so a
            // failed connect is rethrown only when connectTask is awaited.
            Task completedTask =
                await Task.WhenAny(
                    connectTask,
                    Task.Delay(timeoutMilliseconds));

            if (!ReferenceEquals(completedTask, connectTask))
            {
                // When Connect has actually completed, Close is just cleanup. When Connect is still
                // pending, closing the synchronous TcpClient is what makes its background thread
                // unblock instead of remaining alive after the user has been told Offline.
                try
                {
                    tcpClient.Close();
                }
                catch (Exception closeException)
                {
                    AppLogger.Error(
                        "ConnectTcpClientWithTimeoutAsync failed.",
                        closeException);
                }

                try
                {
                    // Awaiting the abandoned connect task, which Close has usually just made fail,
                    // observes its exception. That exception is logged, and the timeout is still
                    // what the caller receives.
                    await connectTask;
                }
                catch (Exception connectException)
                {
                    AppLogger.Error(
                        "ConnectTcpClientWithTimeoutAsync failed.",
                        connectException);
                }

                throw new TimeoutException(
                    "The TCP connection attempt timed out.");
            }

            // Connect won the race. Awaiting it rethrows its own failure, such as a refused
            // connection, directly to the caller.
            await connectTask;

            // Connect returned without error but the client does not report Connected, so a
            // SocketException is raised instead of handing back an unusable client.
            if (!tcpClient.Connected)
            {
                throw new SocketException(
                    10057);
            }
        }

        /// <summary>
        /// Returns true on every call; no user, session or permission condition is examined.
        /// </summary>
        private bool CanCurrentUserUseUpdateSystem()
        {
            return true;
        }

        /// <summary>
        /// The meter target is the coordinator's active window when there is one, otherwise the
        /// window looked up for the coordinator's target user. With neither, the computed level is
        /// discarded. Any failure is logged and swallowed so the caller's capture path keeps
        /// running.
        /// </summary>
        private void UpdatePrivateLocalMicMeterFromBuffer(byte[] buffer, int bytesRecorded)
        {
            try
            {
                int level = CalculateVoiceLevel(buffer, bytesRecorded);
                PrivateChatRuntimeWindow target = privateVoiceTargetCoordinator.ActiveWindow;
                if (target == null && !string.IsNullOrWhiteSpace(privateVoiceTargetCoordinator.TargetUser))
                {
                    target = GetPrivateVoiceWindowForTarget(privateVoiceTargetCoordinator.TargetUser);
                }

                if (target != null)
                {
                    target.SetPrivateVoiceMeter(level);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("UpdatePrivateLocalMicMeterFromBuffer failed.", ex);
            }
        }

        /// <summary>
        /// Rebuilds the roster sets from a comma-separated list. Each token may carry stacked,
        /// case-insensitive prefixes. For example, " VOICE:CREATOR:alice " becomes a voice-active
        /// creator named alice, and "VOICE:NOVOICE:bob" leaves bob not voice-active, because the
        /// last voice prefix wins. USER: is only stripped and sets no flag.
        /// </summary>
        private void UpdateUserList(string userList)
        {
            // All three sets are cleared first, so a null or whitespace list empties the room. The
            // pruning, cleanup and refresh steps below still run in that case.
            roomUsers.Clear();
            creatorUsers.Clear();
            voiceActiveUsers.Clear();

            if (!string.IsNullOrWhiteSpace(userList))
            {
                string[] splitUsers = userList.Split(new char[] { ',' });

                for (int i = 0; i < splitUsers.Length; i++)
                {
                    string token = splitUsers[i];

                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        bool isCreatorUser = false;
                        bool isVoiceActiveUser = false;
                        string workingToken = token.Trim();
                        bool keepParsing = true;

                        // The loop strips prefixes in any order and repeats until none matches.
                        // Blanks after each prefix are trimmed, so "CREATOR: USER: x" also
                        // resolves to x.
                        while (keepParsing)
                        {
                            keepParsing = false;

                            if (workingToken.StartsWith("CREATOR:", StringComparison.OrdinalIgnoreCase))
                            {
                                isCreatorUser = true;
                                workingToken = workingToken.Substring("CREATOR:".Length).Trim();
                                keepParsing = true;
                            }
                            else if (workingToken.StartsWith("USER:", StringComparison.OrdinalIgnoreCase))
                            {
                                workingToken = workingToken.Substring("USER:".Length).Trim();
                                keepParsing = true;
                            }
                            else if (workingToken.StartsWith("VOICE:", StringComparison.OrdinalIgnoreCase))
                            {
                                isVoiceActiveUser = true;
                                workingToken = workingToken.Substring("VOICE:".Length).Trim();
                                keepParsing = true;
                            }
                            else if (workingToken.StartsWith("NOVOICE:", StringComparison.OrdinalIgnoreCase))
                            {
                                isVoiceActiveUser = false;
                                workingToken = workingToken.Substring("NOVOICE:".Length).Trim();
                                keepParsing = true;
                            }
                        }

                        string displayName = CleanUserDisplayName(workingToken);

                        // A token that cleans to an empty name is dropped entirely, even if it
                        // carried CREATOR: or VOICE: flags.
                        if (!string.IsNullOrWhiteSpace(displayName))
                        {
                            roomUsers.Add(displayName);

                            // Creator status comes from either the wire prefix or the name check,
                            // so a listed name recognised by IsCreatorName counts even without
                            // CREATOR:.
                            if (isCreatorUser || IsCreatorName(displayName))
                            {
                                creatorUsers.Add(displayName);
                            }

                            if (isVoiceActiveUser)
                            {
                                voiceActiveUsers.Add(displayName);
                            }
                        }
                    }
                }
            }
            // Normalisation runs once the whole list is parsed, so it sees the complete snapshot
            // rather than a partial one.
            NormalizeRoomParticipantSnapshot();

            // A roster is the authority for which peers still exist, so peer-scoped state of participants
            // who are no longer listed is pruned before the display is rebuilt.
            PruneParticipantScopedStateToCurrentRoster();

            // Reaching capacity is only logged here; nothing in this method blocks or changes the
            // roster because the room is full.
            if (roomMembershipState.CapacityKnown && roomMembershipState.IsFull)
            {
                AppLogger.Info(
                    "Current room has reached authoritative capacity. Count=" +
                    roomMembershipState.ParticipantCount +
                    "; Limit=" +
                    roomMembershipState.CapacityLimit +
                    ".");
            }

            // Muted and talking state are cleaned against the rebuilt roster before the list
            // display, admin data and open directory population are refreshed.
            CleanupMutedUsers();
            CleanupTalkingUsers();

            RefreshUserListDisplay();
            RefreshAdminDashboardData();
            UpdateCurrentRoomPopulationInOpenDirectory();
        }

        /// <summary>
        /// Worked example: "bob: [IMAGE]&lt;link&gt;" is cut at the marker to "bob:", has no URL
        /// left, and has ':' trimmed, giving "bob shared an image". Empty or whitespace input, an
        /// empty result, or any exception gives plain "shared an image".
        /// </summary>
        private static string BuildImageSenderCaption(string message)
        {
            // Remove every transport structure that is not public caption text, including the wrapper
            // and its resource URL.
            try
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    return "shared an image";
                }

                string cleaned = message.Trim();
                // Everything from the first [IMAGE] marker onward, matched case-insensitively, is
                // discarded, including anything written after the marker.
                int markerIndex = cleaned.IndexOf("[IMAGE]", StringComparison.OrdinalIgnoreCase);
                if (markerIndex >= 0)
                {
                    cleaned = cleaned.Substring(0, markerIndex).Trim();
                }

                // Removes every http or https URL, each running until whitespace, an angle bracket
                // or a double quote, from the text left before the marker.
                cleaned = Regex.Replace(
                    cleaned,
                    "https?://[^\\s<>\"]+",
                    string.Empty,
                    RegexOptions.IgnoreCase).Trim();
                // Only leading and trailing separator characters are trimmed. A colon or pipe
                // inside the caption, such as "bob: look", is kept.
                cleaned = cleaned.Trim(new char[] { '-', '|', ':', ' ', '\t' });

                if (string.IsNullOrWhiteSpace(cleaned))
                {
                    return "shared an image";
                }

                return cleaned + " shared an image";
            }
            catch (Exception ex)
            {
                AppLogger.Error("BuildImageSenderCaption failed.", ex);
                return "shared an image";
            }
        }

        private static void TrySplitChatSender(string rawMessage, out string senderName, out string messageBody)
        {
            senderName = "";
            messageBody = rawMessage ?? "";

            try
            {
                string cleaned = messageBody.Trim();

                int separatorIndex = cleaned.IndexOf(':');

                if (separatorIndex > 0 && separatorIndex <= 40)
                {
                    string possibleSender = cleaned.Substring(0, separatorIndex).Trim();

                    // A slash, a backslash or an "http" start marks the text before the colon as a
                    // path or URL rather than a name, which keeps links from being mistaken for
                    // senders.
                    bool contentHasSender =
                        !possibleSender.Contains("/") &&
                        !possibleSender.Contains("\\") &&
                        !possibleSender.StartsWith("http", StringComparison.OrdinalIgnoreCase);

                    if (contentHasSender)
                    {
                        senderName = possibleSender;
                        messageBody = cleaned.Substring(separatorIndex + 1).TrimStart();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("TrySplitChatSender failed.", ex);
                senderName = "";
                messageBody = rawMessage ?? "";
            }
        }

        /// <summary>
        /// The controller is created on first use with the header element references and refresh
        /// callback current at that moment. Later calls return the same instance without re-reading
        /// those elements.
        /// </summary>
        private Services.UI.HeaderAccountPresentationController EnsureHeaderAccountPresentationController()
        {
            if (headerAccountPresentationController == null)
            {
                headerAccountPresentationController =
                    new Services.UI.HeaderAccountPresentationController(
                        HeaderUsernameText,
                        HeaderOnlineStatusText,
                        HeaderSignInButton,
                        HeaderUserMenuButton,
                        HeaderUserMenuNameText,
                        HeaderAvatarInitialText,
                        RefreshHeaderPresencePresentation);
            }

            return headerAccountPresentationController;
        }

        private void RefreshHeaderAccountPresentation()
        {
            try
            {
                bool signedIn = HasAuthenticatedApplicationSession();
                // The sign-in-in-progress look is shown only while the operation flag is set and
                // no session exists yet. Once signed in, the flag no longer affects the
                // presentation.
                bool openingSignIn =
                    Volatile.Read(ref headerSignInOperationActive) != 0 &&
                    !signedIn;
                // The live connection username is preferred, and the remembered account name is
                // used only when that username is blank. If both are blank the identity is empty.
                string identitySource = !string.IsNullOrWhiteSpace(username)
                    ? username
                    : rememberedAccountUsername;
                string cleanIdentity = !string.IsNullOrWhiteSpace(identitySource)
                    ? CleanDisplayText(identitySource)
                    : string.Empty;

                EnsureHeaderAccountPresentationController().Present(
                    new Services.UI.HeaderAccountPresentationSnapshot
                    {
                        SignedIn = signedIn,
                        ConnectionActive = IsConnectionActive(CurrentConnectionRoomState),
                        OpeningSignIn = openingSignIn,
                        IdentityName = cleanIdentity
                    });

                if (HeaderIdentitySummaryPanel != null)
                {
                    HeaderIdentitySummaryPanel.Visibility =
                        signedIn
                            ? Visibility.Collapsed
                            : Visibility.Visible;
                }

                // Signed in, the action host starts at column 1 and spans two columns while the
                // identity summary is collapsed. Signed out, it sits alone in column 2 beside the
                // visible summary panel.
                if (HeaderAccountActionHost != null)
                {
                    Grid.SetColumn(
                        HeaderAccountActionHost,
                        signedIn ? 1 : 2);
                    Grid.SetColumnSpan(
                        HeaderAccountActionHost,
                        signedIn ? 2 : 1);
                }

                RefreshAuthenticatedMainSurfaceAvailability(signedIn);
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshHeaderAccountPresentation failed.", ex);
            }
        }

        /// <summary>
        /// Signed out, the protected surface ignores mouse input and keyboard tab or arrow
        /// navigation into it. The surface itself is never focusable in either state; only its
        /// children can take focus when signed in.
        /// </summary>
        private void RefreshAuthenticatedMainSurfaceAvailability(bool signedIn)
        {
            try
            {
                if (AuthenticatedMainSurface == null)
                {
                    return;
                }

                AuthenticatedMainSurface.IsHitTestVisible =
                    signedIn;
                AuthenticatedMainSurface.Focusable =
                    false;
                KeyboardNavigation.SetTabNavigation(
                    AuthenticatedMainSurface,
                    signedIn
                        ? KeyboardNavigationMode.Continue
                        : KeyboardNavigationMode.None);
                KeyboardNavigation.SetDirectionalNavigation(
                    AuthenticatedMainSurface,
                    signedIn
                        ? KeyboardNavigationMode.Continue
                        : KeyboardNavigationMode.None);

                // A focused descendant keeps keyboard focus even after its parent stops accepting input. Give focus
                // to the sign-in entry when present, or clear it outright, so protected controls cannot remain
                // keyboard-addressable.
                if (!signedIn &&
                    AuthenticatedMainSurface.IsKeyboardFocusWithin)
                {
                    if (HeaderSignInButton != null &&
                        HeaderSignInButton.IsEnabled)
                    {
                        HeaderSignInButton.Focus();
                    }
                    else
                    {
                        System.Windows.Input.FocusManager.SetFocusedElement(
                            this,
                            null);
                        System.Windows.Input.Keyboard.ClearFocus();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshAuthenticatedMainSurfaceAvailability failed.", ex);
            }
        }

        /// <summary>
        /// The username change also affects the social menu, so both presentations are refreshed.
        /// The online-status variant below refreshes only the header.
        /// </summary>
        private void UpdateHeaderUsername()
        {
            RefreshHeaderAccountPresentation();
            RefreshSocialMenuPresentation();
        }

        private void UpdateHeaderOnlineStatus()
        {
            RefreshHeaderAccountPresentation();
        }

        /// <summary>
        /// An unavailable control is collapsed, disabled and removed from hit testing, focus and
        /// tab order, and its tooltip is replaced with a generic not-available text. A null control
        /// is ignored.
        /// </summary>
        private static void ApplyActionControlState(
            Button control,
            bool isAvailable,
            string availableToolTip)
        {
            if (control == null)
            {
                return;
            }

            control.Visibility = isAvailable ? Visibility.Visible : Visibility.Collapsed;
            control.IsEnabled = isAvailable;
            control.IsHitTestVisible = isAvailable;
            control.Focusable = isAvailable;
            control.IsTabStop = isAvailable;
            control.ToolTip = isAvailable
                ? availableToolTip
                : "This action is not available in the current session.";
        }

        private void UpdateControlState()
        {
            ConnectionRoomState state = CurrentConnectionRoomState;

            // SwitchingRoom and ReturningHome count as both connected-like and busy. Offline,
            // Connecting and Disconnecting are not connected-like, so voice and identity controls
            // follow from these two flags.
            bool isConnectedLike =
                state == ConnectionRoomState.ConnectedRoom ||
                state == ConnectionRoomState.HomeWaiting ||
                state == ConnectionRoomState.SwitchingRoom ||
                state == ConnectionRoomState.ReturningHome;

            bool isBusy =
                state == ConnectionRoomState.Connecting ||
                state == ConnectionRoomState.SwitchingRoom ||
                state == ConnectionRoomState.ReturningHome ||
                state == ConnectionRoomState.Disconnecting;

            RefreshHeaderAccountPresentation();
            RefreshSharingPermissionPresentation();

            if (JoinRoomButton != null)
            {
                JoinRoomButton.Visibility = Visibility.Visible;
                JoinRoomButton.IsHitTestVisible = true;
                JoinRoomButton.Focusable = true;
                JoinRoomButton.IsTabStop = true;
                // The join button stays visible in every state and is disabled only while busy.
                // DisconnectFromServer and the home-waiting block below adjust it afterwards.
                JoinRoomButton.IsEnabled = !isBusy;
                JoinRoomButton.ToolTip = isBusy
                    ? "A room change is already in progress."
                    : "Join or switch to the room entered below.";
            }

            if (DisconnectButton != null)
            {
                // Both branches yield the same condition, so leave or close is offered only in
                // ConnectedRoom, for main and private-room windows alike.
                bool canLeave = isPrivateRoomWindowInstance ? state == ConnectionRoomState.ConnectedRoom : state == ConnectionRoomState.ConnectedRoom;
                SetLeaveRoomActionPresentation(isPrivateRoomWindowInstance ? "CLOSE" : "LEAVE ROOM", canLeave, true);
            }

            RefreshMessageComposerPresentation();
            if (UsernameTextBox != null)
            {
                // The username and save-room options can be edited only while not connected-like,
                // and never in a private-room window.
                UsernameTextBox.IsEnabled = !isConnectedLike && !isPrivateRoomWindowInstance;
            }

            if (RoomNameTextBox != null)
            {
                RoomNameTextBox.IsEnabled = !isPrivateRoomWindowInstance;
                RoomNameTextBox.IsReadOnly = isPrivateRoomWindowInstance;
                RoomNameTextBox.Focusable = !isPrivateRoomWindowInstance;
                RoomNameTextBox.IsTabStop = !isPrivateRoomWindowInstance;
            }

            if (SaveUserRoomCheckBox != null)
            {
                SaveUserRoomCheckBox.IsEnabled = !isConnectedLike && !isPrivateRoomWindowInstance;
            }

            if (PrivateChatMessagePanelButton != null)
            {
                if (isPrivateRoomWindowInstance)
                {
                    PrivateChatMessagePanelButton.IsEnabled = false;
                }
                else
                {
                    PrivateChatMessagePanelButton.IsEnabled = true;
                }
            }

            if (PublicRoomsMessagePanelButton != null)
            {
                if (isPrivateRoomWindowInstance)
                {
                    PublicRoomsMessagePanelButton.Visibility = Visibility.Collapsed;
                    PublicRoomsMessagePanelButton.IsEnabled = false;
                }
                else
                {
                    PublicRoomsMessagePanelButton.Visibility = Visibility.Visible;
                    PublicRoomsMessagePanelButton.IsEnabled = true;
                    PublicRoomsMessagePanelButton.ToolTip = "Choose a public preset room.";
                }
            }

            RefreshActionPermissionPresentation();

            if (VoiceToggleButton != null)
            {
                // The main-room voice controls need a connected-like state and are disabled
                // whenever private voice is on, so the two voice paths are not driven at once.
                VoiceToggleButton.IsEnabled = isConnectedLike && !privateVoiceEnabled;
            }

            if (OpenMicCheckBox != null)
            {
                OpenMicCheckBox.IsEnabled = isConnectedLike && !privateVoiceEnabled;
            }

            if (MuteVoiceButton != null)
            {
                MuteVoiceButton.IsEnabled = isConnectedLike && !privateVoiceEnabled;
            }

            if (AudioSettingsButton != null)
            {
                AudioSettingsButton.IsEnabled = true;
            }

            ApplyConferenceCapabilityToMainButton(false);
            UpdateVoiceButtons();

            // This block runs last so its values override the general settings above. In
            // home-waiting, the room box is editable and cleared of any home name, join is forced
            // on even though home-waiting is not busy, and leave is off.
            if (IsHomeWaitingState(CurrentConnectionRoomState))
            {
                if (RoomNameTextBox != null)
                {
                    RoomNameTextBox.IsEnabled = true;
                    RoomNameTextBox.IsReadOnly = false;

                    if (IsPersonalHomeRoom(RoomNameTextBox.Text) ||
                        string.Equals(RoomNameTextBox.Text, HomeRoomDisplayName, StringComparison.OrdinalIgnoreCase))
                    {
                        RoomNameTextBox.Text = "";
                    }
                }

                if (JoinRoomButton != null)
                {
                    JoinRoomButton.IsEnabled = true;
                    JoinRoomButton.Content = "JOIN ROOM";
                }

                if (PublicRoomsMessagePanelButton != null)
                {
                    PublicRoomsMessagePanelButton.IsEnabled = true;
                    PublicRoomsMessagePanelButton.Visibility = Visibility.Visible;
                }

                if (PrivateChatMessagePanelButton != null)
                {
                    PrivateChatMessagePanelButton.IsEnabled = true;
                    PrivateChatMessagePanelButton.Visibility = Visibility.Visible;
                }

                if (DisconnectButton != null)
                {
                    SetLeaveRoomActionPresentation("LEAVE ROOM", false, true);
                }

                UpdateCurrentRoomDisplay(HomeRoomDisplayName);
            }
        }

        /// <summary>
        /// Pipes, tabs and line breaks become spaces, then runs of spaces collapse. A value placed
        /// after a field separator such as "CREATOR2FA_REVOKE|" therefore cannot add fields or
        /// break the line. Example: " a|b\n  c " becomes "a b c". Null gives an empty string.
        /// </summary>
        private string CleanNetworkText(string value)
        {
            if (value == null)
            {
                return "";
            }

            value = value.Replace("|", " ");
            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");
            value = value.Replace("\t", " ");
            value = value.Trim();

            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value;
        }

        /// <summary>
        /// Starts one bounded, automatic recovery sequence after unexpected transport loss. The sequence
        /// deliberately tears down the disposable socket/media session first, then reconnects and waits for a
        /// fresh authoritative JOINOK. A newer recovery request or an explicit user disconnect cancels an older
        /// five-attempt sequence.
        /// </summary>
        private void BeginAutomaticNetworkRecovery(string reason)
        {
            // Recovery is never started once shutdown has begun, or from a private-room window.
            if (applicationShutdownStarted ||
                isPrivateRoomWindowInstance)
            {
                return;
            }

            // Identity and room are captured before the teardown below, so the reconnect targets
            // what was active when the failure happened.
            string recoveryUsername = username;
            string recoveryRoom = roomName;
            string returnHomeRoom;
            if (TryGetActiveReturnHomeTarget(
                    out returnHomeRoom))
            {
                // A pending return-home request decides where recovery should go.
                recoveryRoom = returnHomeRoom;
            }

            if (string.IsNullOrWhiteSpace(recoveryUsername) ||
                string.IsNullOrWhiteSpace(recoveryRoom))
            {
                AppLogger.Info("Automatic network recovery was skipped because the active identity or room was empty.");
                return;
            }

            // Only one sequence runs at a time. A concurrent request records just the latest
            // reason, overwriting any earlier queued one, and is started from the running
            // sequence's finally block once it ends.
            if (Interlocked.CompareExchange(
                    ref automaticNetworkRecoveryRunning,
                    1,
                    0) != 0)
            {
                lock (automaticNetworkRecoverySync)
                {
                    automaticNetworkRecoveryRestartPending = true;
                    automaticNetworkRecoveryRestartReason = reason;
                }

                AppLogger.Info(
                    "Automatic network recovery request was queued behind the active recovery. Reason=" +
                    NormalizeNetworkRecoveryReason(reason));
                return;
            }

            CancellationTokenSource cancellation = new CancellationTokenSource();
            // The new generation number immediately fails the CanContinue checks of any older
            // sequence, even before its token is observed.
            int recoveryGeneration =
                Interlocked.Increment(ref automaticNetworkRecoveryGeneration);

            lock (automaticNetworkRecoverySync)
            {
                CancellationTokenSource previous =
                    automaticNetworkRecoveryCancellation;
                automaticNetworkRecoveryCancellation = cancellation;
                automaticNetworkRecoveryJoinCompletion = null;

                if (previous != null)
                {
                    try
                    {
                        // Cancelling an already disposed source throws ObjectDisposedException,
                        // which the empty catch absorbs. The replaced source is then disposed
                        // because this method no longer references it.
                        previous.Cancel();
                    }
                    catch
                    {
                    }

                    previous.Dispose();
                }
            }

            AppLogger.Info(
                "Automatic network recovery " +
                recoveryGeneration +
                " started. Room=" +
                GetVisibleRoomName(recoveryRoom) +
                ". Reason=" +
                NormalizeNetworkRecoveryReason(reason));

            // The conference intent is recorded before the disconnect so the session's voice,
            // camera and sharing state can be restored after a successful join.
            CaptureConferenceRecoveryIntent(
                recoveryGeneration,
                recoveryUsername,
                recoveryRoom);

            // Passing NetworkFailure keeps DisconnectFromServer from calling
            // CancelAutomaticNetworkRecovery. The generation just taken would otherwise be bumped
            // and this sequence would stop before it starts.
            DisconnectFromServer(
                false,
                Services.Lifetime.ConnectionSessionResetKind.NetworkFailure);

            SetConnectionExperienceState(
                "CONNECTION LOST",
                "The connection was interrupted. Reconnecting safely…",
                true,
                false);

            // The task is discarded deliberately. RunAutomaticNetworkRecoveryAsync catches its own
            // exceptions and releases the running flag in finally.
            _ = RunAutomaticNetworkRecoveryAsync(
                recoveryGeneration,
                recoveryUsername,
                recoveryRoom,
                cancellation);
        }

        /// <summary>
        /// Each attempt waits, reconnects and then waits up to 20 s for a join signal. The wait
        /// comes from AutomaticNetworkRecoveryDelaysMilliseconds at index attempt-1, clamped to the
        /// last entry, so a shorter table repeats its final delay for the remaining attempts.
        /// </summary>
        private async Task RunAutomaticNetworkRecoveryAsync(
            int recoveryGeneration,
            string recoveryUsername,
            string recoveryRoom,
            CancellationTokenSource cancellation)
        {
            try
            {
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    // Generation, cancellation, shutdown and username are checked before the wait
                    // and again after it, because any of them can change while the delay runs.
                    if (!CanContinueAutomaticNetworkRecovery(
                        recoveryGeneration,
                        recoveryUsername,
                        cancellation.Token))
                    {
                        return;
                    }

                    int delayMilliseconds =
                        AutomaticNetworkRecoveryDelaysMilliseconds[
                            Math.Min(
                                attempt - 1,
                                AutomaticNetworkRecoveryDelaysMilliseconds.Length - 1)];

                    // The seconds shown use integer division with a floor of 1. For example, 1500
                    // ms displays as 1 second and 500 ms also displays as 1.
                    SetConnectionExperienceState(
                        "RECONNECTING " +
                        attempt +
                        "/" +
                        5,
                        "Waiting " +
                        Math.Max(1, delayMilliseconds / 1000) +
                        " second(s) before the next safe reconnect attempt.",
                        true,
                        false);

                    // Cancelling the token ends this delay with a TaskCanceledException, which the
                    // OperationCanceledException handler below logs as a cancelled sequence.
                    await Task.Delay(delayMilliseconds, cancellation.Token);

                    if (!CanContinueAutomaticNetworkRecovery(
                        recoveryGeneration,
                        recoveryUsername,
                        cancellation.Token))
                    {
                        return;
                    }

                    // Recompute the return-home target immediately before reconnecting, since a request may have
                    // arrived while waiting.
                    string attemptRoom = recoveryRoom;
                    string liveReturnTarget;
                    if (TryGetActiveReturnHomeTarget(
                            out liveReturnTarget))
                    {
                        attemptRoom = liveReturnTarget;
                    }

                    // The room field is assigned just before ConnectToServer, which takes no room
                    // argument. Reserved home names are kept out of the room text box.
                    roomName = attemptRoom;

                    if (RoomNameTextBox != null &&
                        !IsReservedHomeRoomName(attemptRoom))
                    {
                        RoomNameTextBox.Text = attemptRoom;
                    }

                    // RunContinuationsAsynchronously keeps SignalAutomaticNetworkRecoveryJoin from
                    // running the rest of this loop inline on the signalling thread.
                    TaskCompletionSource<bool> joinCompletion =
                        new TaskCompletionSource<bool>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                    // The completion is published under the lock, so a signal arriving after this
                    // point finds it. A signal that arrived before it found null and was dropped.
                    lock (automaticNetworkRecoverySync)
                    {
                        automaticNetworkRecoveryJoinCompletion = joinCompletion;
                    }

                    AppLogger.Info(
                        "Automatic network recovery " +
                        recoveryGeneration +
                        " attempt " +
                        attempt +
                        " connecting to " +
                        GetVisibleRoomName(roomName) +
                        ".");

                    await ConnectToServer();

                    // The timeout shares the recovery token. On cancellation this delay completes
                    // as cancelled and wins WhenAny without throwing, so joined is false and the
                    // next CanContinue check returns.
                    Task timeout = Task.Delay(
                        20000,
                        cancellation.Token);
                    Task winner =
                        await Task.WhenAny(
                            joinCompletion.Task,
                            timeout);

                    // Success requires all of these: the signal won the race, the signal was true,
                    // room authority is settled and the connection state is active. A false signal
                    // ends the wait early and counts as a failed attempt.
                    bool joined =
                        ReferenceEquals(
                            winner,
                            joinCompletion.Task) &&
                        joinCompletion.Task.Status == TaskStatus.RanToCompletion &&
                        joinCompletion.Task.Result &&
                        IsRoomAuthoritySettled &&
                        IsConnectionActive(CurrentConnectionRoomState);

                    if (joined)
                    {
                        AppLogger.Info(
                            "Automatic network recovery " +
                            recoveryGeneration +
                            " PASS on attempt " +
                            attempt +
                            ". Fresh JOINOK and authority settlement received.");

                        AddSystemMessage("Connection restored. Voice, camera, and screen sharing remain Off until you turn them on again.");
                        SetConnectionExperienceState(
                            "",
                            "",
                            false,
                            false);
                        // Conference restore is given the room captured when the sequence started,
                        // not the return-home target this attempt may have used.
                        await RestoreConferenceAfterNetworkRecoveryAsync(
                            recoveryGeneration,
                            recoveryUsername,
                            recoveryRoom);
                        return;
                    }

                    AppLogger.Info(
                        "Automatic network recovery " +
                        recoveryGeneration +
                        " attempt " +
                        attempt +
                        " did not receive a valid JOINOK.");

                    // The next attempt must never inherit a partially connected handler or lifecycle token.
                    if (CanContinueAutomaticNetworkRecovery(
                        recoveryGeneration,
                        recoveryUsername,
                        cancellation.Token))
                    {
                        // Teardown is skipped once the sequence has been superseded, so a failed
                        // attempt never disconnects a session that a newer recovery or a user
                        // action now owns.
                        DisconnectFromServer(
                            false,
                            Services.Lifetime.ConnectionSessionResetKind.NetworkFailure);
                    }
                }

                // The failure banner and chat message appear only if this sequence is still
                // current after all five attempts.
                if (CanContinueAutomaticNetworkRecovery(
                    recoveryGeneration,
                    recoveryUsername,
                    cancellation.Token))
                {
                    AppLogger.Error(
                        "Automatic network recovery " +
                        recoveryGeneration +
                        " FAILED after " +
                        5 +
                        " attempts.");

                    SetConnectionExperienceState(
                        "RECONNECT FAILED",
                        "The server could not be reached safely. Use Join Room when the connection is available.",
                        true,
                        true);

                    AddSystemMessage("Automatic reconnect stopped after five attempts. No microphone, camera, or screen-share capture was restored automatically.");
                }
            }
            catch (OperationCanceledException)
            {
                AppLogger.Info(
                    "Automatic network recovery " +
                    recoveryGeneration +
                    " was cancelled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Automatic network recovery " +
                    recoveryGeneration +
                    " failed unexpectedly.",
                    ex);
            }
            finally
            {
                // The shared fields are cleared only if they still belong to this sequence. A
                // newer sequence may already have installed its own source and completion.
                lock (automaticNetworkRecoverySync)
                {
                    if (ReferenceEquals(
                        automaticNetworkRecoveryCancellation,
                        cancellation))
                    {
                        automaticNetworkRecoveryCancellation = null;
                        automaticNetworkRecoveryJoinCompletion = null;
                    }
                }

                cancellation.Dispose();
                // The running flag is released before the queued request is read, so the
                // BeginAutomaticNetworkRecovery call below can claim the flag again.
                Interlocked.Exchange(
                    ref automaticNetworkRecoveryRunning,
                    0);

                bool restartQueuedRecovery;
                string restartReason;
                lock (automaticNetworkRecoverySync)
                {
                    restartQueuedRecovery =
                        automaticNetworkRecoveryRestartPending;
                    restartReason =
                        automaticNetworkRecoveryRestartReason;
                    automaticNetworkRecoveryRestartPending = false;
                    automaticNetworkRecoveryRestartReason = null;
                }

                // A queued restart re-reads the live username and room rather than this sequence's
                // captured values. CancelAutomaticNetworkRecovery clears the pending flag, so a
                // user-initiated reset drops it.
                if (restartQueuedRecovery &&
                    !applicationShutdownStarted &&
                    !isPrivateRoomWindowInstance &&
                    !string.IsNullOrWhiteSpace(username) &&
                    !string.IsNullOrWhiteSpace(roomName))
                {
                    AppLogger.Info(
                        "Starting queued automatic network recovery after the previous recovery completed.");
                    BeginAutomaticNetworkRecovery(
                        string.IsNullOrWhiteSpace(restartReason)
                            ? "queued network failure"
                            : restartReason);
                }
            }
        }

        /// <summary>
        /// The username is compared case-insensitively, so a switch to another account ends the
        /// sequence but a change in letter case alone does not.
        /// </summary>
        private bool CanContinueAutomaticNetworkRecovery(
            int recoveryGeneration,
            string recoveryUsername,
            CancellationToken cancellationToken)
        {
            return !cancellationToken.IsCancellationRequested &&
                   !applicationShutdownStarted &&
                   recoveryGeneration == Volatile.Read(ref automaticNetworkRecoveryGeneration) &&
                   string.Equals(
                       username,
                       recoveryUsername,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The completion is read under the lock and completed outside it. TrySetResult ignores
        /// every signal after the first, and the call does nothing when no attempt is currently
        /// waiting.
        /// </summary>
        private void SignalAutomaticNetworkRecoveryJoin(bool success, string reason)
        {
            TaskCompletionSource<bool> completion;
            lock (automaticNetworkRecoverySync)
            {
                completion = automaticNetworkRecoveryJoinCompletion;
            }

            if (completion != null)
            {
                AppLogger.Info(
                    "Automatic network recovery join signal=" +
                    success +
                    ". Reason=" +
                    NormalizeNetworkRecoveryReason(reason));
                completion.TrySetResult(success);
            }
        }

        private void CancelAutomaticNetworkRecovery(string reason)
        {
            CancelConferenceRecoveryIntent(reason);

            // The generation bump alone stops a running loop at its next check, even when its
            // cancellation source has already been cleared from the shared field.
            Interlocked.Increment(
                ref automaticNetworkRecoveryGeneration);

            CancellationTokenSource cancellation;
            lock (automaticNetworkRecoverySync)
            {
                cancellation = automaticNetworkRecoveryCancellation;
                automaticNetworkRecoveryCancellation = null;
                automaticNetworkRecoveryJoinCompletion = null;
                automaticNetworkRecoveryRestartPending = false;
                automaticNetworkRecoveryRestartReason = null;
            }

            if (cancellation != null)
            {
                AppLogger.Info(
                    "Automatic network recovery cancelled. Reason=" +
                    NormalizeNetworkRecoveryReason(reason));

                try
                {
                    // The loop's finally block may have disposed this source between the read
                    // above and this call. The empty catch absorbs the resulting
                    // ObjectDisposedException.
                    cancellation.Cancel();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Blank reasons are logged as "unspecified", and any other reason is trimmed, so log lines
        /// always carry a readable reason.
        /// </summary>
        private static string NormalizeNetworkRecoveryReason(string reason)
        {
            return string.IsNullOrWhiteSpace(reason)
                ? "unspecified"
                : reason.Trim();
        }
    }
}

/*
 * Handles the authentication and room-admission lines the chat server sends, one line per call, by
 * matching each line's leading tag and changing this window's account, creator, private-room and
 * room-transition state to match. Incoming lines are first offered to the creator two-factor
 * handler and then the user two-factor handler, and only lines neither of them consumes reach the
 * JOINOK, JOINERR, LOGINOK, LOGINERR, TOKENERR, REGISTER and VERIFY branches. Most branches first
 * ask the account session or the room-join tracker whether the packet is still expected, and drop
 * stale ones with a warning. Rejected tokens can trigger a password-based refresh that tears the
 * connection down and schedules a reconnect guarded by a session work ticket. The creator 2FA
 * exchange stores its correlation id, setup secret, setup URI and expiry in fields that the
 * enrollment dialog later reads back to build its reply.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using ObneBex.Services.Auth;
using ObneBex.Services.Lifetime;
using ObneBex.Services.Security;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Dispatches one server line by its tag; each matched branch returns when done, and a line
        /// matching no tag falls through with no effect.
        /// </summary>
        private void HandleAuthServerPacket(string line)
        {
            // The two-factor handlers run first and return true when they consumed the line, so a
            // 2FA packet never reaches the JOINOK or LOGINOK branches below.
            if (HandleCreatorTwoFactorServerPacket(line)) return;
            if (HandleUserTwoFactorServerPacket(line)) return;

            if (line.StartsWith("JOINOK|"))
            {
                // Expected field layout is JOINOK|name|room|CREATOR|PRIVATEOWNER or PRIVATEGUEST;
                // each field after the name is optional and read only when the split produced
                // enough parts.
                string[] joinParts = line.Split('|');
                string newUsername = "";
                if (joinParts.Length >= 2)
                {
                    newUsername = CleanUserDisplayName(joinParts[1]);
                }
                else
                {
                    newUsername = CleanUserDisplayName(line.Substring(7));
                }

                string joinedRoom = "";

                if (joinParts.Length >= 3)
                {
                    joinedRoom = CleanDisplayText(joinParts[2]);
                }

                // A JOINOK whose name or room does not match the join this window is waiting for
                // is logged and dropped before any state changes.
                if (!TryAcceptExpectedRoomJoin(newUsername, joinedRoom, out string staleJoinReason))
                {
                    AppLogger.Warn("Ignored stale or mismatched JOINOK packet. " + staleJoinReason + ".");
                    return;
                }

                bool joinMarkedCreator = false;

                // The fourth field marks creator access, compared case-insensitively, so "creator"
                // and "CREATOR" both count.
                if (joinParts.Length >= 4 && string.Equals(joinParts[3], "CREATOR", StringComparison.OrdinalIgnoreCase))
                {
                    joinMarkedCreator = true;
                }

                // Creator access granted by the server is refused unless a usable elevation token
                // from the creator 2FA exchange exists, so a CREATOR2FA_OK must have been handled
                // before a creator JOINOK is accepted.
                if (joinMarkedCreator && !HasUsableCreatorElevationToken())
                {
                    AppLogger.Error("Rejected creator JOINOK because no V19 creator 2FA elevation token was established.");
                    // Every creator and sign-in flag is cleared, along with the transient
                    // password, the protected creator password and the elevation session, so
                    // nothing from the refused attempt survives the disconnect below.
                    creatorLoginAttemptPending = false;
                    creatorVerifiedLocally = false;
                    currentUserIsCreator = false;
                    accountAuthority.CurrentUserIsCreator = false;
                    serverAuthenticatedApplicationSession = false;
                    accountLoginVerifiedLocally = false;
                    ClearTransientAccountPassword("creator JOINOK rejected without 2FA");
                    ClearProtectedCreatorSessionPassword("creator JOINOK rejected without 2FA");
                    ClearCreatorElevationSession("creator JOINOK rejected without 2FA");
                    SetConnectionStatusPresentation("2FA REQUIRED");
                    PlayErrorSound();
                    RczMessageBox.Show(
                        this,
                        "Creator sign-in was blocked because the server granted creator access without completing authenticator verification.\n\nInstall and restart the V19 server, then sign in again.",
                        "Creator 2FA Server Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    DisconnectFromServer();
                    return;
                }

                // Private-room authority is reset to a non-private baseline first, so a JOINOK
                // with no fifth field leaves the user neither owner nor guest even if an earlier
                // room set one of those.
                ApplyPrivateRoomAuthority(false, false, string.Empty, "JOINOK baseline");
                currentUserIsCreator = joinMarkedCreator;

                // An accepted creator join counts as a completed account login: the session is
                // marked server-authenticated, the success is registered and both stored passwords
                // are dropped.
                if (joinMarkedCreator)
                {
                    serverAuthenticatedApplicationSession = true;
                    creatorVerifiedLocally = true;
                    creatorLoginAttemptPending = false;
                    accountLoginVerifiedLocally = true;
                    RegisterAccountLoginSuccess();
                    ClearTransientAccountPassword("creator JOINOK");
                    protectedCreatorSessionPassword = string.Empty;
                }

                // Owner passes true for both flags plus the username; guest passes true and false
                // with no name; any other value in the fifth field keeps the baseline.
                if (joinParts.Length >= 5)
                {
                    string privateAuthority = joinParts[4];

                    if (string.Equals(privateAuthority, "PRIVATEOWNER", StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyPrivateRoomAuthority(true, true, newUsername, "JOINOK PRIVATEOWNER");
                    }
                    else if (string.Equals(privateAuthority, "PRIVATEGUEST", StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyPrivateRoomAuthority(true, false, string.Empty, "JOINOK PRIVATEGUEST");
                    }
                }

                // The authority object is updated only after every creator and private-room
                // decision above, so it receives the final values rather than the baseline.
                accountAuthority.CurrentUserIsCreator = currentUserIsCreator;
                accountAuthority.CurrentUserIsPrivateRoomHost = currentUserIsPrivateRoomHost;

                // A blank name leaves the current username and the username box unchanged; the
                // creator list only gains non-blank names.
                if (!string.IsNullOrWhiteSpace(newUsername))
                {
                    username = newUsername;

                    if (UsernameTextBox != null)
                    {
                        UsernameTextBox.Text = newUsername;
                    }

                    if (joinMarkedCreator)
                    {
                        creatorUsers.Add(newUsername);
                    }
                }

                // When the packet names a room, the return-home route and the plain route both
                // store it and choose Home or room UI; only the return-home route also captures a
                // transition generation and, on Home, closes out the pending switch with it.
                if (!string.IsNullOrWhiteSpace(joinedRoom))
                {
                    if (TryGetActiveReturnHomeTarget(out _))
                    {
                        // The generation is captured before roomName changes so the completion
                        // call below closes the transition that was active when this JOINOK
                        // arrived.
                        long returnHomeGeneration = CaptureRoomTransitionOperation();
                        roomName = joinedRoom;
                        bool joinedHomeRoom = IsPersonalHomeRoom(joinedRoom);
                        SetHomeWaitingState(joinedHomeRoom, joinedHomeRoom ? "entered Home" : "joined room");

                        if (joinedHomeRoom)
                        {
                            ApplyHomeRoomUiState();
                            // Reaching Home ends any pending switch, so the pending name and retry
                            // count are reset together with completing the transition.
                            pendingRoomSwitchName = string.Empty;
                            roomSwitchRetryCount = 0;
                            CompleteRoomTransitionOperation(returnHomeGeneration, "JOINOK accepted for Home");
                            AddClientStatusMessage("Room left successfully. You are now in Home.");
                            AddClientStatusMessage("Home waiting state active.");
                            AppLogger.Info("Authoritative Home JOINOK completed return-home transition. Generation=" + returnHomeGeneration.ToString() + "; Room=" + joinedRoom + ".");
                        }
                        else
                        {
                            LeaveHomeUiState();

                            if (RoomNameTextBox != null)
                            {
                                RoomNameTextBox.Text = joinedRoom;

                                // Once inside a non-Home room the room name box shows the joined
                                // room and is locked against editing.
                                RoomNameTextBox.IsEnabled = false;
                                RoomNameTextBox.IsReadOnly = true;
                            }
                            UpdateCurrentRoomDisplay(joinedRoom);
                        }
                    }
                    else
                    {
                        roomName = joinedRoom;

                        bool joinedHomeRoom = IsPersonalHomeRoom(joinedRoom);
                        SetHomeWaitingState(joinedHomeRoom, joinedHomeRoom ? "entered Home" : "joined room");

                        if (joinedHomeRoom)
                        {
                            ApplyHomeRoomUiState();
                        }
                        else
                        {
                            LeaveHomeUiState();

                            if (RoomNameTextBox != null)
                            {
                                RoomNameTextBox.Text = joinedRoom;

                                RoomNameTextBox.IsEnabled = false;
                                RoomNameTextBox.IsReadOnly = true;
                            }
                            UpdateCurrentRoomDisplay(joinedRoom);
                        }
                    }
                }
                else
                {
                    // With no room field the display is refreshed from the room name already held.
                    UpdateCurrentRoomDisplay(GetVisibleRoomName(roomName));
                }

                if (joinMarkedCreator)
                {
                    AddClientStatusMessage("Creator authority verified for " + username + ".");
                    AddClientStatusMessage("Creator controls enabled.");
                }
                else
                {
                    AddClientStatusMessage("Username accepted: " + username);
                }

                RefreshHeaderAccountPresentation();

                // These flags were set by the ApplyPrivateRoomAuthority calls above, so the
                // messages reflect the owner or guest result of this packet.
                if (currentRoomIsPrivate)
                {
                    if (currentUserIsPrivateRoomHost)
                    {
                        AddClientStatusMessage("Private-room host controls enabled.");
                        AddClientStatusMessage("Private-room host authority resolved.");
                    }
                    else
                    {
                        AddClientStatusMessage("Private-room guest authority resolved.");
                    }
                }

                // A room switch is completed only outside Home waiting; the Home path above has
                // already finished its own transition.
                if (!IsHomeWaitingState(CurrentConnectionRoomState) && IsRoomSwitchingState(CurrentConnectionRoomState))
                {
                    long joinRoomGeneration = CaptureRoomTransitionOperation();
                    CompleteRoomSwitchState("room switch completed or cancelled");
                    pendingRoomSwitchName = "";
                    roomSwitchRetryCount = 0;
                    CompleteRoomTransitionOperation(joinRoomGeneration, "JOINOK accepted for " + joinedRoom);

                    AddClientStatusMessage("Room switch complete. You are now in " + roomName + ".");
                }

                if (currentRoomIsPrivate)
                {
                    // Any private-room authentication operation for this room is closed now that
                    // the server has admitted the user.
                    CompleteCurrentPrivateRoomAuthOperation(joinedRoom, "JOINOK accepted");
                }

                // The closing steps clear the connection overlay, mark room authority settled,
                // force an avatar request, report a successful join to network recovery, refresh
                // controls and host actions, and queue a welcome card except while waiting in
                // Home.
                SetConnectionExperienceState(string.Empty, string.Empty);
                UpdateChatEmptyState();
                SetRoomAuthoritySettled(true, "JOINOK accepted for " + joinedRoom + " as " + newUsername);
                RequestProfileAvatarIfNeeded(username, force: true);
                SignalAutomaticNetworkRecoveryJoin(true, "JOINOK accepted for " + joinedRoom + " as " + newUsername);
                UpdateControlState();
                RefreshHostActionsAfterAuthorityChange("JOINOK authority resolved; creator=" + currentUserIsCreator.ToString() + ", privateHost=" + currentUserIsPrivateRoomHost.ToString() + ", role=" + GetCurrentSignedInRole());
                if (!IsHomeWaitingState(CurrentConnectionRoomState)) QueueFirstRoomWelcomeCard();

                return;
            }

            if (line.StartsWith("JOINERR|"))
            {
                // Unexpected JOINERR packets are dropped before network recovery is told, so a
                // stale error cannot fail a later join.
                if (!TryAcceptExpectedRoomJoinError(out string staleJoinErrorReason))
                {
                    AppLogger.Warn("Ignored stale or unexpected JOINERR packet. " + staleJoinErrorReason + ".");
                    return;
                }

                // Eight characters is the length of "JOINERR|", so the rest of the line is the
                // server's reason text.
                string joinError = line.Substring(8);
                SignalAutomaticNetworkRecoveryJoin(false, "JOINERR: " + joinError);

                // A JOINERR during a pending creator login under a creator name is treated as
                // rejected credentials: the whole account session is reset, the failure is
                // registered and the connection is closed without the room-denial handling below.
                if (creatorLoginAttemptPending && IsCreatorName(username))
                {
                    creatorLoginAttemptPending = false;
                    serverAuthenticatedApplicationSession = false;
                    currentUserIsCreator = false;
                    accountAuthority.CurrentUserIsCreator = false;
                    accountLoginVerifiedLocally = false;
                    ClearTransientAccountPassword("creator JOINERR");
                    ClearProtectedCreatorSessionPassword("protected sign-in rejected");
                    ClearCreatorElevationSession("creator JOINERR");
                    accountSession.ResetForSignOut();
                    RefreshHeaderAccountPresentation();
                    SetConnectionStatusPresentation("AUTHENTICATION FAILED");
                    RegisterAccountLoginFailure();

                    PlayErrorSound();
                    AddSystemMessage("Sign-in was not accepted.");

                    RczMessageBox.Show(
                        "The username or password was not accepted.",
                        "Login Not Accepted");

                    DisconnectFromServer();
                    return;
                }

                // Lock denial is detected by case-insensitive substring, so a reason such as "Room
                // is Locked" matches; it is tested before capacity, so a reason matching both is
                // reported as a lock.
                bool isRoomLockDenial =
                    joinError.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    joinError.IndexOf("room lock", StringComparison.OrdinalIgnoreCase) >= 0;

                bool isRoomCapacityDenial = IsRoomFullJoinError(joinError);

                PlayErrorSound();

                if (isRoomLockDenial)
                {
                    AddSystemMessage("Join denied: that room is currently locked by its host or administrator.");
                    // The logged room is the pending switch target, which is empty when no switch
                    // was in progress.
                    AppLogger.Info("Room join denied by authoritative lock state. RequestedRoom=" + pendingRoomSwitchName + ".");
                }
                else if (isRoomCapacityDenial)
                {
                    AddSystemMessage("Join denied: that room has reached its participant limit. Try again after someone leaves.");
                    AppLogger.Info("Room join denied by authoritative capacity state. RequestedRoom=" + pendingRoomSwitchName + ".");
                }
                else
                {
                    AddSystemMessage("Join failed: " + joinError);
                }

                // A private-room window using a copied account session retries its own
                // authentication instead of showing the error dialog; writer != null tells the
                // check whether a connection writer currently exists.
                if (accountSession.CanUseCopiedPrivateRoomSession(isPrivateRoomWindowInstance, writer != null))
                {
                    RetryPrivateRoomAuthAfterJoinErrorAsync();

                    // After the retry call, the session decides whether a retry is actually under
                    // way; if not, this private window disconnects and reports that the main chat
                    // is unaffected.
                    if (accountSession.CanReportPrivateRoomRetryInProgress(isPrivateRoomWindowInstance))
                    {
                        AddSystemMessage("Private room join is retrying through the copied account session.");
                    }
                    else
                    {
                        AddSystemMessage("Private chat was not allowed by the server with the copied main session. Main chat remains connected.");
                        DisconnectFromServer();
                    }
                }
                else
                {
                    // During a room switch the rejection feeds the switch retry logic; otherwise
                    // the error is shown in a dialog and the connection is closed.
                    if (IsRoomSwitchingState(CurrentConnectionRoomState))
                    {
                        AppLogger.Error("Room join was rejected. Room=" + pendingRoomSwitchName + "; Reason=" + joinError);
                        RetryPendingRoomSwitchAsync(joinError);
                    }
                    else
                    {
                        RczMessageBox.Show(joinError, "Room Join Failed");
                        DisconnectFromServer();
                    }
                }

                return;
            }

            if (line.StartsWith("LOGINOK|"))
            {
                // LOGINOK is honoured only in an account session phase that expects a login
                // result.
                if (!accountSession.CanAcceptLoginResult())
                {
                    AppLogger.Warn("Ignored stale or unexpected LOGINOK packet. Phase=" + accountSession.Phase.ToString() + ".");
                    return;
                }

                string[] parts = line.Split('|');

                // A LOGINOK with fewer than three fields returns without any state change.
                if (parts.Length >= 3)
                {
                    // A packet that fails validation moves the account session to Faulted and
                    // disconnects as a network failure rather than signing the user in.
                    if (!TryParseLoginSuccessPacket(
                        parts,
                        out string authenticatedPacketUsername,
                        out string authenticatedPacketRole,
                        out string authenticatedPacketToken,
                        out string authenticatedPacketExpiry,
                        out string authenticatedPacketValidationError))
                    {
                        AppLogger.Warn("Rejected malformed LOGINOK packet. " + authenticatedPacketValidationError);
                        accountSession.TransitionTo(AccountSessionPhase.Faulted, "Malformed LOGINOK packet rejected.");
                        DisconnectFromServer(false, ConnectionSessionResetKind.NetworkFailure);
                        return;
                    }

                    serverAuthenticatedApplicationSession = true;
                    username = authenticatedPacketUsername;
                    // The user's role is recorded in the role map and applied as the current role
                    // and subscription before any UI refresh below reads it.
                    userRoleMap[authenticatedPacketUsername] = authenticatedPacketRole;
                    SetCurrentSignedInRole(authenticatedPacketRole, "LOGINOK packet");
                    ApplyAuthoritativeSubscriptionForRole(authenticatedPacketUsername, authenticatedPacketRole, "LOGINOK packet");

                    if (UsernameTextBox != null)
                    {
                        UsernameTextBox.Text = authenticatedPacketUsername;
                    }

                    // Whether this login used a saved token is captured before the lines below
                    // overwrite accountLoginUsingSavedToken, so the status message reports how the
                    // login was actually made.
                    bool tokenLoginSucceeded = accountLoginUsingSavedToken;

                    if (!string.IsNullOrWhiteSpace(authenticatedPacketToken))
                    {
                        accountSessionToken = authenticatedPacketToken;
                        accountSessionExpiresUtc = authenticatedPacketExpiry;
                        accountLoginUsingSavedToken = string.IsNullOrWhiteSpace(accountPassword);

                        // With remember-login on, the new token and its expiry replace the
                        // remembered ones in memory and are persisted with the username.
                        if (rememberAccountPassword)
                        {
                            rememberedAccountUsername = authenticatedPacketUsername;
                            rememberedAccountToken = accountSessionToken;
                            rememberedAccountTokenExpiresUtc = accountSessionExpiresUtc;

                            SaveAccountLoginSettings(authenticatedPacketUsername, accountSessionToken, rememberAccountUsername, true);
                            AddClientStatusMessage("Remember login saved securely on this PC.");
                        }

                        accountLoginUsingSavedToken = true;
                        accountLoginVerifiedLocally = true;

                        if (tokenLoginSucceeded)
                        {
                            AddClientStatusMessage("Saved token accepted by server.");
                        }
                        else
                        {
                            AddClientStatusMessage("Secure login token received from server.");
                        }
                    }
                    else if (rememberAccountPassword)
                    {
                        rememberedAccountUsername = authenticatedPacketUsername;
                        SaveAccountLoginSettings(authenticatedPacketUsername, "", rememberAccountUsername, false);
                        AddSystemMessage("The server did not return a session token, so login was not stored.");
                        AppLogger.Error("LOGINOK did not include a token. Plaintext password fallback is disabled.");
                    }

                    // The transient password is cleared and any token refresh finished before the
                    // phase transition below.
                    ClearTransientAccountPassword("LOGINOK");
                    accountSession.CompleteTokenRefresh("token refresh reset");
                    // A successful login lands in WaitingHome while Home waiting is active, and in
                    // Authenticated otherwise.
                    accountSession.TransitionTo(IsHomeWaitingState(CurrentConnectionRoomState) ? AccountSessionPhase.WaitingHome : AccountSessionPhase.Authenticated, "Server accepted account login.");
                    RegisterAccountLoginSuccess();

                    UpdateHeaderUsername();
                    UpdateHeaderOnlineStatus();

                    // The status text is set only when the status element exists.
                    if (ConnectionStatusText != null)
                    {
                        SetConnectionStatusPresentation(IsHomeWaitingState(CurrentConnectionRoomState) ? "SIGNED IN • HOME" : "ACCOUNT VERIFIED");
                    }

                    SetConnectionExperienceState(string.Empty, string.Empty);
                    UpdateChatEmptyState();
                    AddClientStatusMessage("Account verified: " + authenticatedPacketUsername + " [" + authenticatedPacketRole + "]");
                    // The saved-token mode and the in-memory remembered token are cleared after
                    // the persisted copy was written above, so later code does not treat this
                    // session as a saved-token login.
                    accountLoginUsingSavedToken = false;
                    rememberedAccountToken = "";
                    rememberedAccountTokenExpiresUtc = "";
                    accountSession.CompleteTokenRefresh("expired-token reconnect completed");
                    RefreshUserListDisplay();
                    RefreshAdminDashboardData();
                    RefreshHostActionsAfterAuthorityChange("LOGINOK role resolved");
                    RefreshHeaderAccountPresentation();
                    AppLogger.Info("Authenticated account presentation refreshed after LOGINOK.");

                    // A private-room window that now satisfies the session's entry check sends its
                    // join right after authentication.
                    if (accountSession.CanEnterPrivateRoom(isPrivateRoomWindowInstance, privateRoomEnabled, writer != null))
                    {
                        SendPrivateRoomJoinAfterAuth();
                    }
                }

                return;
            }

            if (line.StartsWith("LOGINERR|"))
            {
                // The server-authenticated flag is cleared before the staleness check, so it is
                // false even when the packet is ignored.
                serverAuthenticatedApplicationSession = false;
                if (!accountSession.CanAcceptLoginResult())
                {
                    AppLogger.Warn("Ignored stale or unexpected LOGINERR packet. Phase=" + accountSession.Phase.ToString() + ".");
                    return;
                }

                // Nine characters is the length of "LOGINERR|"; the raw reason is only turned into
                // a safe category, and that category is what is logged and shown.
                string loginError = line.Substring(9);
                string safeLoginError = GetSafeLoginFailureMessage(loginError);

                PlayErrorSound();

                AddSystemMessage("Login was not accepted. Check your credentials or verification status.");
                AppLogger.Warn("Server rejected account login. Category=" + safeLoginError);
                RegisterAccountLoginFailure();
                ClearTransientAccountPassword("LOGINERR");
                accountSession.CompleteTokenRefresh("token refresh reset");
                // The session returns to SignedOut and creator authority and the protected creator
                // password are cleared, so a rejected normal login leaves no elevated state.
                accountSession.TransitionTo(AccountSessionPhase.SignedOut, "Server rejected account login.");
                ResetAccountLoginAfterFailedPassword();
                currentUserIsCreator = false;
                accountAuthority.CurrentUserIsCreator = false;
                ClearProtectedCreatorSessionPassword("normal account login rejected");
                RefreshHeaderAccountPresentation();

                RczMessageBox.Show(
                    safeLoginError + "\n\nPlease review your details and try again.",
                    "Login Not Accepted");

                return;
            }

            if (line.StartsWith("TOKENERR|"))
            {
                // TOKENERR is honoured only in a phase where a token error is expected.
                if (!accountSession.CanAcceptTokenError())
                {
                    AppLogger.Warn("Ignored stale or unexpected TOKENERR packet. Phase=" + accountSession.Phase.ToString() + ".");
                    return;
                }

                // Nine characters is the length of "TOKENERR|".
                string tokenError = line.Substring(9);

                // A private-room window with a copied session takes its own refresh path and
                // always returns at the end of this block.
                if (accountSession.CanUseCopiedPrivateRoomSession(isPrivateRoomWindowInstance, writer != null))
                {
                    AddSystemMessage("Private room token was rejected: " + tokenError);

                    // The conditions short-circuit: the protected password is restored only if
                    // refresh is allowed, and a refresh begins only if restoring succeeded;
                    // failure at any step falls to the disconnect branch.
                    if (accountSession.CanRefreshToken() &&
                        TryRestoreProtectedSessionPassword("private-room rejected token") &&
                        accountSession.TryBeginTokenRefresh(true, "Private-room token was rejected."))
                    {
                        // The rejected token is discarded and the phase moves to
                        // AuthenticatingPassword so the next connection signs in with the restored
                        // password instead of the token.
                        accountSessionToken = "";
                        accountSessionExpiresUtc = "";
                        accountLoginUsingSavedToken = false;
                        accountLoginVerifiedLocally = true;
                        accountSession.TransitionTo(AccountSessionPhase.AuthenticatingPassword, "Refreshing rejected token for private room.");

                        AddSystemMessage("Refreshing the secure account session and reopening the private room...");

                        // The old client is closed and marked offline before the reconnect is
                        // scheduled, so the reconnect starts from a clean disconnected state.
                        SafeCloseClient();
                        MarkConnectionOffline("connection cleared");
                        CompleteDisconnectState("disconnect completed");

                        // The ticket is captured after teardown; the reconnect and its error
                        // handler compare it with the current session so work from a superseded
                        // connection does nothing.
                        ConnectionSessionWorkTicket privateRoomRetryTicket = CaptureConnectionSessionWorkTicket();

                        // The reconnect runs later on the dispatcher at Background priority,
                        // letting this packet handler return first; failures inside the async
                        // lambda are caught by its own try block.
                        Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            try
                            {
                                await ReconnectIfSessionWorkIsCurrentAsync(
                                    privateRoomRetryTicket,
                                    250,
                                    "private-room token refresh reconnect");
                            }
                            catch (Exception ex)
                            {
                                // A failure belonging to an older session is only logged, so it
                                // cannot end a refresh that a newer session owns.
                                if (!IsCurrentConnectionSessionWork(privateRoomRetryTicket))
                                {
                                    AppLogger.Info("Ignored stale private-room token refresh failure: " + ex.Message);
                                    return;
                                }

                                AppLogger.Error("Private-room token refresh reconnect failed.", ex);
                                accountSession.CompleteTokenRefresh("private-room reconnect failed");
                                AddSystemMessage("Private-room session refresh failed: " + ex.Message);
                            }
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                    else
                    {
                        accountSession.CompleteTokenRefresh("private-room token refresh unavailable");
                        AddSystemMessage("The private-room session could not be refreshed automatically. Sign in again, then retry.");
                        DisconnectFromServer();
                    }

                    return;
                }

                // From here on the rejected token belongs to the main window's room connection.
                PlayErrorSound();

                AddSystemMessage("Saved login token was rejected: " + tokenError);

                bool returnHomeRouteActive = TryGetActiveReturnHomeTarget(out string tokenFlowReturnTarget);

                // Home recovery applies when a return-home target is active, Home is being
                // returned to or waited in, or the current room is the personal Home room.
                bool homeRecoveryRouteActive = returnHomeRouteActive ||
                    IsReturningHomeState(CurrentConnectionRoomState) ||
                    IsHomeWaitingState(CurrentConnectionRoomState) ||
                    IsPersonalHomeRoom(roomName);

                // Target choice: Home recovery uses the return-home target or, if blank, the
                // personal Home room; otherwise a room switch to "games" with that pending name
                // yields "games"; failing both, the current room is kept.
                string requestedRoomAfterTokenRefresh = homeRecoveryRouteActive
                    ? (!string.IsNullOrWhiteSpace(tokenFlowReturnTarget) ? tokenFlowReturnTarget : GetPersonalHomeRoomName())
                    : IsRoomSwitchingState(CurrentConnectionRoomState) && !string.IsNullOrWhiteSpace(pendingRoomSwitchName)
                        ? pendingRoomSwitchName
                        : roomName;

                // Same short-circuit order as the private-room path: refresh allowed, password
                // restored, refresh begun.
                if (accountSession.CanRefreshToken() &&
                    TryRestoreProtectedSessionPassword("rejected-token room join") &&
                    accountSession.TryBeginTokenRefresh(true, "Room token was rejected."))
                {
                    accountSessionToken = "";
                    accountSessionExpiresUtc = "";
                    accountLoginUsingSavedToken = false;
                    accountLoginVerifiedLocally = true;
                    accountSession.TransitionTo(AccountSessionPhase.AuthenticatingPassword, "Refreshing rejected token for room join.");

                    AddSystemMessage(homeRecoveryRouteActive ? "Refreshing the account session securely. Home will reopen automatically..." : "Refreshing the account session securely. The requested room will open automatically...");

                    SafeCloseClient();

                    // roomName is rewritten to the chosen target before the reconnect is
                    // scheduled.
                    roomName = requestedRoomAfterTokenRefresh;

                    // On the Home route the window enters returning-home state rather than the
                    // plain offline and disconnected states, keeping Home as the routing target
                    // across the reconnect.
                    if (homeRecoveryRouteActive)
                    {
                        BeginReturningHomeState("refreshing account session for Home");
                        AppLogger.Info("Token refresh preserved Home routing target: " + requestedRoomAfterTokenRefresh + ".");
                    }
                    else
                    {
                        MarkConnectionOffline("connection cleared");
                        CompleteDisconnectState("disconnect completed");
                    }

                    ConnectionSessionWorkTicket roomRetryTicket = CaptureConnectionSessionWorkTicket();

                    Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await ReconnectIfSessionWorkIsCurrentAsync(
                                roomRetryTicket,
                                250,
                                "token refresh room reconnect");
                        }
                        catch (Exception ex)
                        {
                            if (!IsCurrentConnectionSessionWork(roomRetryTicket))
                            {
                                AppLogger.Info("Ignored stale room token refresh failure: " + ex.Message);
                                return;
                            }

                            AppLogger.Error("Token refresh room reconnect failed.", ex);
                            accountSession.CompleteTokenRefresh("room reconnect failed");
                            AddSystemMessage("Session refresh failed: " + ex.Message);
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                {
                    // When no refresh is possible, every token copy in memory and in saved
                    // settings is wiped, the phase becomes RefreshRequired and the connection is
                    // closed, so the user must sign in again.
                    AddSystemMessage("The saved session could not be refreshed automatically. Please sign in again.");
                    accountSession.CompleteTokenRefresh("token refresh reset");
                    ClearTransientAccountPassword("TOKENERR final failure");
                    ClearProtectedSessionPassword("TOKENERR final failure");
                    accountSession.TransitionTo(AccountSessionPhase.RefreshRequired, "Saved token was rejected and refresh failed.");
                    accountSessionToken = "";
                    accountSessionExpiresUtc = "";
                    accountLoginUsingSavedToken = false;
                    rememberedAccountToken = "";
                    rememberedAccountTokenExpiresUtc = "";
                    // Saved settings keep the remembered username but get an empty token with the
                    // remember flag off.
                    SaveAccountLoginSettings(rememberedAccountUsername, "", rememberAccountUsername, false);
                    DisconnectFromServer();
                }

                return;
            }

            // The REGISTER and VERIFY replies only post a message; the substring lengths equal
            // their tags, for example eleven for "REGISTEROK|" and ten for "VERIFYERR|".
            if (line.StartsWith("REGISTEROK|"))
            {
                AddSystemMessage("Account created: " + line.Substring(11));
                return;
            }

            if (line.StartsWith("REGISTERERR|"))
            {
                PlayErrorSound();
                AddSystemMessage("Create account failed: " + line.Substring(12));
                return;
            }

            if (line.StartsWith("VERIFYOK|"))
            {
                AddSystemMessage("Email verified: " + line.Substring(9));
                return;
            }

            if (line.StartsWith("VERIFYERR|"))
            {
                PlayErrorSound();
                AddSystemMessage("Email verification failed: " + line.Substring(10));
                return;
            }
        }

        /// <summary>
        /// Returns false for any line not starting with the ordinal tag CREATOR2FA_ and for
        /// CREATOR2FA_ subtypes it does not know, so those still reach the other handlers; every
        /// recognised subtype returns true, even when its data is rejected.
        /// </summary>
        private bool HandleCreatorTwoFactorServerPacket(string line)
        {
            if (string.IsNullOrWhiteSpace(line) ||
                !line.StartsWith("CREATOR2FA_", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                if (line.StartsWith("CREATOR2FA_SETUP|", StringComparison.Ordinal))
                {
                    // The split is capped at five parts, so any extra '|' stays inside the last
                    // field; fewer than five parts fails the flow instead of opening setup.
                    string[] parts = line.Split(new[] { '|' }, 5);

                    if (parts.Length < 5)
                    {
                        FailCreatorTwoFactorFlow("Creator security setup data was incomplete.");
                        return true;
                    }

                    creatorTwoFactorCorrelationId = CleanDisplayText(parts[1]);
                    creatorTwoFactorSetupSecret = CleanDisplayText(parts[2]);
                    // The setup URI goes through the protocol field decoder while the other fields
                    // are only cleaned for display.
                    creatorTwoFactorSetupUri = DecodeCreatorTwoFactorProtocolField(parts[3]);
                    creatorTwoFactorChallengeExpiresUtc = CleanDisplayText(parts[4]);
                    // The mode records which dialog the challenge started with, so a later retry
                    // without a mode field reopens the same one.
                    creatorTwoFactorMode = "ENROLL";
                    ShowCreatorTwoFactorEnrollment(string.Empty);
                    return true;
                }

                if (line.StartsWith("CREATOR2FA_REQUIRED|", StringComparison.Ordinal))
                {
                    string[] parts = line.Split('|');

                    if (parts.Length < 3)
                    {
                        FailCreatorTwoFactorFlow("Creator security challenge data was incomplete.");
                        return true;
                    }

                    creatorTwoFactorCorrelationId = CleanDisplayText(parts[1]);
                    creatorTwoFactorChallengeExpiresUtc = CleanDisplayText(parts[2]);
                    creatorTwoFactorMode = "VERIFY";
                    // A server demand for fresh verification during a trusted-device attempt means
                    // the stored trusted-device credential was not honoured, so it is removed.
                    if (creatorTrustedDeviceAttemptPending)
                    {
                        ClearCreatorTrustedDeviceCredential("server required fresh 2FA");
                        creatorTrustedDeviceAttemptPending = false;
                    }
                    ShowCreatorTwoFactorVerification(string.Empty);
                    return true;
                }

                if (line.StartsWith("CREATOR2FA_RETRY|", StringComparison.Ordinal))
                {
                    string[] parts = line.Split(new[] { '|' }, 5);
                    // Missing fields fall back to the current mode, a generic error and no
                    // remaining count.
                    string mode = parts.Length >= 2 ? CleanDisplayText(parts[1]).ToUpperInvariant() : creatorTwoFactorMode;
                    string error = parts.Length >= 3 ? CleanDisplayText(parts[2]) : "That verification code was not accepted.";
                    string remaining = parts.Length >= 4 ? CleanDisplayText(parts[3]) : string.Empty;

                    // The count is appended before the zero check, so a final failure message ends
                    // with "Attempts remaining: 0."; a value such as "2" appends that count and
                    // reopens the dialog.
                    if (!string.IsNullOrWhiteSpace(remaining))
                    {
                        error += " Attempts remaining: " + remaining + ".";
                    }

                    if (string.Equals(remaining, "0", StringComparison.Ordinal))
                    {
                        FailCreatorTwoFactorFlow(error);
                        return true;
                    }

                    // The enrollment dialog is reopened only while a setup URI is still held;
                    // otherwise the verification dialog is shown, even in ENROLL mode.
                    if (string.Equals(mode, "ENROLL", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(creatorTwoFactorSetupUri))
                    {
                        ShowCreatorTwoFactorEnrollment(error);
                    }
                    else
                    {
                        ShowCreatorTwoFactorVerification(error);
                    }
                    return true;
                }

                if (line.StartsWith("CREATOR2FA_RECOVERY|", StringComparison.Ordinal))
                {
                    // Setup secret and URI are wiped when recovery codes arrive, so a later ENROLL
                    // retry falls back to the verification dialog.
                    creatorTwoFactorSetupSecret = string.Empty;
                    creatorTwoFactorSetupUri = string.Empty;

                    string payload = line.Substring("CREATOR2FA_RECOVERY|".Length);
                    // Empty entries are removed and blank codes dropped after cleaning, so "a,,b"
                    // shows two codes.
                    string[] rawCodes = payload.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    System.Collections.Generic.List<string> displayCodes = new System.Collections.Generic.List<string>();
                    for (int i = 0; i < rawCodes.Length; i++)
                    {
                        string code = CleanDisplayText(rawCodes[i]);
                        if (!string.IsNullOrWhiteSpace(code)) displayCodes.Add(code);
                    }
                    ShowCreatorRecoveryCodes(displayCodes);
                    return true;
                }

                if (line.StartsWith("CREATOR2FA_OK|", StringComparison.Ordinal))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length < 3)
                    {
                        FailCreatorTwoFactorFlow("Creator security approval data was incomplete.");
                        return true;
                    }

                    // The elevation token and expiry are kept; the creator check at the top of
                    // HandleAuthServerPacket requires a usable elevation token before accepting
                    // creator access.
                    creatorElevationToken = CleanDisplayText(parts[1]);
                    creatorElevationExpiresUtc = CleanDisplayText(parts[2]);
                    creatorTrustedDeviceAttemptPending = false;
                    // A trusted-device credential is saved for the current username only when the
                    // fourth and fifth fields are both present and non-blank.
                    if (parts.Length >= 5 && !string.IsNullOrWhiteSpace(parts[3]) && !string.IsNullOrWhiteSpace(parts[4]))
                    {
                        SaveCreatorTrustedDeviceCredential(CleanDisplayText(username), CleanDisplayText(parts[3]), CleanDisplayText(parts[4]));
                    }
                    // All challenge state is cleared once approval arrives, so a stale correlation
                    // id cannot be reused by a later dialog.
                    creatorTwoFactorCorrelationId = string.Empty;
                    creatorTwoFactorSetupSecret = string.Empty;
                    creatorTwoFactorSetupUri = string.Empty;
                    creatorTwoFactorChallengeExpiresUtc = string.Empty;
                    creatorTwoFactorMode = string.Empty;
                    ClearTransientAccountPassword("creator 2FA approved");
                    protectedCreatorSessionPassword = string.Empty;
                    AddSystemMessage("Creator two-factor verification accepted by the server.");
                    SetConnectionStatusPresentation("CREATOR VERIFIED • JOINING...");
                    return true;
                }

                if (line.StartsWith("CREATOR2FA_RECOVERY_USED|", StringComparison.Ordinal))
                {
                    string remaining = CleanDisplayText(line.Substring("CREATOR2FA_RECOVERY_USED|".Length));
                    AddSystemMessage("A creator recovery code was accepted. Recovery codes remaining: " + remaining + ".");
                    return true;
                }

                // A rejected elevation token drops creator authority and the server-authenticated
                // flag, then disconnects after the warning dialog; a blank reason uses the default
                // expiry text.
                if (line.StartsWith("CREATOR2FA_TOKENERR|", StringComparison.Ordinal))
                {
                    string error = CleanDisplayText(line.Substring("CREATOR2FA_TOKENERR|".Length));
                    ClearCreatorElevationSession("server rejected creator elevation token");
                    creatorLoginAttemptPending = false;
                    creatorVerifiedLocally = false;
                    currentUserIsCreator = false;
                    accountAuthority.CurrentUserIsCreator = false;
                    serverAuthenticatedApplicationSession = false;
                    PlayErrorSound();
                    RczMessageBox.Show(
                        this,
                        string.IsNullOrWhiteSpace(error) ? "Your creator security session expired. Sign in again." : error,
                        "Creator Security Session Expired",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    DisconnectFromServer();
                    return true;
                }

                if (line.StartsWith("CREATOR2FA_ERROR|", StringComparison.Ordinal))
                {
                    string error = CleanDisplayText(line.Substring("CREATOR2FA_ERROR|".Length));
                    FailCreatorTwoFactorFlow(string.IsNullOrWhiteSpace(error)
                        ? "Creator two-factor verification could not be completed."
                        : error);
                    return true;
                }

                // Revocation only clears the elevation session; the connection stays open.
                if (line.StartsWith("CREATOR2FA_REVOKED|", StringComparison.Ordinal))
                {
                    ClearCreatorElevationSession("server confirmed creator session revocation");
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Creator two-factor packet handling failed.", ex);
                FailCreatorTwoFactorFlow("Creator security verification could not be completed.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens the modal enrollment dialog from the stored setup fields and sends the entered
        /// code back tagged with the stored correlation id.
        /// </summary>
        private void ShowCreatorTwoFactorEnrollment(string errorMessage)
        {
            // All three fields are set together by CREATOR2FA_SETUP; if any is blank the flow
            // fails instead of showing an unusable dialog.
            if (string.IsNullOrWhiteSpace(creatorTwoFactorCorrelationId) ||
                string.IsNullOrWhiteSpace(creatorTwoFactorSetupUri) ||
                string.IsNullOrWhiteSpace(creatorTwoFactorSetupSecret))
            {
                FailCreatorTwoFactorFlow("Creator security setup data was unavailable.");
                return;
            }

            try
            {
                // The QR image is built from the setup URI, and the same dialog shows the setup
                // secret for manual entry.
                BitmapSource qr = QrCodeGenerator.CreateBitmap(creatorTwoFactorSetupUri, 300);
                CreatorTwoFactorDesignerWindow dialog = new CreatorTwoFactorDesignerWindow();
                dialog.Owner = this;
                dialog.ConfigureEnrollment(qr, creatorTwoFactorSetupSecret, FormatCreatorTwoFactorExpiry(creatorTwoFactorChallengeExpiresUtc), errorMessage);

                // ShowDialog returns false or null when the dialog is closed without confirming;
                // both cancel the flow.
                bool? result = dialog.ShowDialog();
                if (result != true)
                {
                    CancelCreatorTwoFactorFlow("Creator authenticator setup was cancelled.");
                    return;
                }

                // An empty code reopens the dialog with a prompt by calling this method again, so
                // each empty submission adds one nested call.
                string code = CleanNetworkText(dialog.EnteredCode);
                if (string.IsNullOrWhiteSpace(code))
                {
                    ShowCreatorTwoFactorEnrollment("Enter the current 6-digit code from your authenticator app.");
                    return;
                }

                // Reply format is CREATOR2FA_ENROLL|id|code with |TRUST appended when
                // trust-this-PC is checked; for id "abc" and code "123456" with trust, that gives
                // CREATOR2FA_ENROLL|abc|123456|TRUST.
                SendCreatorTwoFactorResponse("CREATOR2FA_ENROLL|" + creatorTwoFactorCorrelationId + "|" + code + (dialog.TrustThisPc ? "|TRUST" : string.Empty));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Creator authenticator enrollment window failed.", ex);
                FailCreatorTwoFactorFlow("The authenticator setup window could not be opened.");
            }
        }

    }
}

/*
 * Handles the account side of the main window: the notification badge, a one-time welcome card for
 * the first room, checks on login-success packets and session tokens, the subscription tier set
 * from the server's role, saved credentials, and a three-stage password recovery dialog. The
 * welcome card is queued through a delayed dispatcher timer tied to a connection-session ticket.
 * It is shown through the chat presentation controller and remembered in a session flag and a
 * marker file. Login parsing finds a role in field 2 or 3, then reads an optional token and expiry
 * after it, each normalized by the static helpers. Password recovery drives a modal window whose
 * primary button walks through begin, verify and confirm requests, each a one-line TCP exchange,
 * sharing a request id, a grant and a cancellation source captured in closures.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ObneBex.Services.Auth;
using ObneBex.Services.Configuration;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds one snapshot for the notification controller. It holds the unread private-message
        /// count and the pending friend-request count, which is 0 when that collection is null. It
        /// also says whether social actions apply: only when this window is not a private-room
        /// instance and the current connection state counts as active.
        /// </summary>
        private void RefreshNotificationPresentation()
        {
            int pendingRequests = pendingFriendRequests == null
                ? 0
                : pendingFriendRequests.Count;

            EnsureSocialNotificationPresentationController().Present(
                new ObneBex.Services.Notifications.SocialNotificationPresentationSnapshot
                {
                    UnreadPrivateMessages = unreadPrivateMessageCount,
                    PendingFriendRequests = pendingRequests,
                    SocialActionsAvailable = !isPrivateRoomWindowInstance
                        && IsConnectionActive(CurrentConnectionRoomState)
                });
        }

        /// <summary>
        /// Only forwards to RefreshNotificationPresentation, so both names produce the same
        /// snapshot.
        /// </summary>
        private void UpdateHeaderNotificationBadge()
        {
            RefreshNotificationPresentation();
        }

        /// <summary>
        /// Each of the three presence menu handlers maps its menu item to one presence state
        /// through SetHeaderPresence.
        /// </summary>
        private void HeaderPresenceOnlineMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetHeaderPresence(HeaderPresenceState.Online);
        }

        private void HeaderPresenceAwayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetHeaderPresence(HeaderPresenceState.Away);
        }

        private void HeaderPresenceDndMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetHeaderPresence(HeaderPresenceState.DoNotDisturb);
        }

        private string GetFirstRoomWelcomeMarkerPath()
        {
            // The marker file sits in a fixed subfolder of the roaming application data folder.
            // Only whether it exists is ever read back, never its contents.
            string appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string directory = System.IO.Path.Combine(appDataDirectory, "Reapers Chat Zone");
            return System.IO.Path.Combine(directory, FirstRoomWelcomeMarkerFileName);
        }

        private bool HasSeenFirstRoomWelcome()
        {
            // If resolving or probing the path throws, the answer falls back to the in-memory
            // session flag, so the card still shows at most once during this run.
            try
            {
                return System.IO.File.Exists(GetFirstRoomWelcomeMarkerPath());
            }
            catch (Exception ex)
            {
                AppLogger.Error("HasSeenFirstRoomWelcome failed.", ex);
                return firstRoomWelcomeShownThisSession;
            }
        }

        private void MarkFirstRoomWelcomeSeen()
        {
            // The session flag is set before the disk write, so even if the write fails the card
            // stays hidden for the rest of this run.
            firstRoomWelcomeShownThisSession = true;

            try
            {
                string path = GetFirstRoomWelcomeMarkerPath();
                string directory = System.IO.Path.GetDirectoryName(path);

                // The whitespace check skips directory creation when the path has no directory
                // part; CreateDirectory does nothing when the folder already exists.
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                // Writes a round-trip UTC timestamp. HasSeenFirstRoomWelcome only checks that the
                // file exists.
                System.IO.File.WriteAllText(
                    path,
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not persist the first-room welcome state.", ex);
            }
        }

        private void QueueFirstRoomWelcomeCard()
        {
            // Schedules the card rather than showing it at once, and exits early when it was
            // already shown this session or the marker file exists.
            if (firstRoomWelcomeShownThisSession || HasSeenFirstRoomWelcome())
            {
                return;
            }

            // The timer is created lazily once and then reused. The Tick handler is attached only
            // at creation, so it is never subscribed twice.
            if (firstRoomWelcomeDelayTimer == null)
            {
                // Background priority plus a 420 ms interval means the tick runs after a short
                // delay and after any pending dispatcher work of higher priority.
                firstRoomWelcomeDelayTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(420)
                };
                firstRoomWelcomeDelayTimer.Tick += FirstRoomWelcomeDelayTimer_Tick;
            }

            // Captures the current connection-session ticket so the tick can drop the work if the
            // session changed in the meantime.
            firstRoomWelcomeWorkTicket = CaptureConnectionSessionWorkTicket();
            firstRoomWelcomeWorkQueued = true;
            // Stop followed by Start restarts the interval. Several queue calls within 420 ms
            // therefore collapse into a single tick.
            firstRoomWelcomeDelayTimer.Stop();
            firstRoomWelcomeDelayTimer.Start();
        }

        private void FirstRoomWelcomeDelayTimer_Tick(object sender, EventArgs e)
        {
            // Stopped on every tick, so the timer acts as a one-shot.
            firstRoomWelcomeDelayTimer.Stop();

            if (!firstRoomWelcomeWorkQueued)
            {
                return;
            }

            // The queued flag is cleared before the later checks, so a tick that is discarded or
            // blocked still consumes the request. Trying again needs another
            // QueueFirstRoomWelcomeCard call.
            var expectedGeneration = firstRoomWelcomeWorkTicket;
            firstRoomWelcomeWorkQueued = false;

            if (!IsCurrentConnectionSessionWork(expectedGeneration))
            {
                AppLogger.Info("Discarded stale first-room welcome callback.");
                return;
            }

            // Does not show the card when the connection is inactive, when the room state is the
            // home waiting state, or while the connection overlay is visible.
            if (!IsConnectionActive(CurrentConnectionRoomState)
                || IsHomeWaitingState(CurrentConnectionRoomState)
                || connectionExperienceOverlayVisible)
            {
                return;
            }

            ShowFirstRoomWelcomeCard();
        }

        private void ShowFirstRoomWelcomeCard()
        {
            // Repeats the once-only checks, so a direct call here still shows the card at most
            // once per run. A missing card element also stops it.
            if (FirstRoomWelcomeCard == null
                || firstRoomWelcomeShownThisSession
                || HasSeenFirstRoomWelcome())
            {
                return;
            }

            // Only the session flag is set here. The marker file is written only on a persisting
            // dismiss, so a card that is shown but never dismissed appears again in a later run.
            firstRoomWelcomeShownThisSession = true;
            // Card visibility follows the chat presentation controller's requested flag.
            // RefreshChatPresentationState applies that flag to the UI.
            EnsureChatPresentationController().SetFirstRoomWelcomeRequested(true);
            RefreshChatPresentationState();

            if (FirstRoomWelcomeDismissButton != null)
            {
                // Focus is posted at Input priority instead of called directly, so it runs after
                // queued work at higher dispatcher priorities, such as render and layout passes.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FirstRoomWelcomeDismissButton.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void FirstRoomWelcomeDismissButton_Click(object sender, RoutedEventArgs e)
        {
            HideFirstRoomWelcomeCard(persist: true);
        }

        private void HideFirstRoomWelcomeCard(bool persist)
        {
            // With persist false only the presentation request is cleared. With true, the marker
            // file is also written so later runs skip the card.
            if (persist)
            {
                MarkFirstRoomWelcomeSeen();
            }

            EnsureChatPresentationController().SetFirstRoomWelcomeRequested(false);
            RefreshChatPresentationState();
        }

        // Role tokens are tiny case-folded domain sets. This avoids a freshly allocated
        // upper-case copy for every login/session response decision.
        private static bool IsRecognizedAccountRoleToken(string value)
        {
            // Blank input is rejected. Otherwise the value is trimmed and compared ordinally
            // ignoring case, so " moderator " matches "Moderator".
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string role = value.Trim();
            return string.Equals(role, "Member", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Moderator", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Premium", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Premium User", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "PremiumUser", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "VIP", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Friend", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Friends", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "DJ", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Guest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Muted", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSafeSessionToken(string value)
        {
            // Rejects blank values and values longer than MaximumSystemChatCharacters. It also
            // rejects any control character or '|', the field separator that the packets in this
            // file are split on.
            if (string.IsNullOrWhiteSpace(value)
                || value.Length > MaximumSystemChatCharacters)
            {
                return false;
            }

            // Every character is scanned, so a single tab or newline anywhere fails the whole
            // token.
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (char.IsControl(ch) || ch == '|')
                {
                    return false;
                }
            }

            return true;
        }

        private static string NormalizeOpaqueSessionToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Trimmed before validation, so surrounding whitespace alone never makes a token
            // invalid.
            string token = value.Trim();
            if (!IsSafeSessionToken(token))
            {
                return string.Empty;
            }

            // Base64 of 32 bytes is 44 characters ending in one '='. A 43-character unpadded token
            // gets that '=' added back, and the padded form is kept only when it decodes to
            // exactly 32 bytes. Any other string is returned as trimmed.
            if (token.Length == 43 && token.IndexOf('=') < 0)
            {
                try
                {
                    string candidate = token + "=";
                    byte[] decoded = Convert.FromBase64String(candidate);

                    // A padded candidate is returned only when it decodes to exactly 32 bytes. A
                    // decode failure lands in the catch and falls through.
                    if (decoded.Length == 32)
                    {
                        return candidate;
                    }
                }
                catch (FormatException)
                {
                    // Not a 32-byte Base64 token. Preserve the exact value below.
                }
            }

            // Reached by 44-character tokens, by other lengths, by 43-character strings that
            // contain '=', and by 43-character strings that are not valid Base64. All of these
            // come back only trimmed.
            return token;
        }

        private static bool TryNormalizeSessionExpiry(string value, out string normalizedExpiry)
        {
            // A blank value counts as success with empty output, meaning no expiry was supplied.
            normalizedExpiry = string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            // A value without a zone designator is read as UTC, and the parsed result is converted
            // to UTC either way.
            if (!DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out DateTime expiryUtc))
            {
                return false;
            }

            // An expiry equal to or earlier than now fails, so the caller rejects the packet
            // instead of keeping a dead token.
            if (expiryUtc <= DateTime.UtcNow)
            {
                return false;
            }

            // Stored in the round-trip "o" form, which for a UTC value ends in Z.
            normalizedExpiry = expiryUtc.ToString("o", CultureInfo.InvariantCulture);
            return true;
        }

        private bool TryParseLoginSuccessPacket(
            string[] parts,
            out string loginUser,
            out string loginRole,
            out string returnedToken,
            out string returnedTokenExpiresUtc,
            out string rejectionReason)
        {
            // Outputs are preset before any check, so callers always get non-null strings. On
            // failure they may be partly filled, and the role default is "Member". Index 0 of
            // parts is never examined here.
            loginUser = string.Empty;
            loginRole = "Member";
            returnedToken = string.Empty;
            returnedTokenExpiresUtc = string.Empty;
            rejectionReason = string.Empty;

            if (parts == null || parts.Length < 3)
            {
                rejectionReason = "Required fields are missing.";
                return false;
            }

            loginUser = CleanUserDisplayName(parts[1]);
            if (string.IsNullOrWhiteSpace(loginUser))
            {
                rejectionReason = "The account name is invalid.";
                return false;
            }

            // Find the server-issued role in the first recognized field at position 2 or 3;
            // the token and expiry follow it.
            int roleIndex = -1;
            // With 3 parts only parts[2] is checked, and with 4 or more parts[2] and parts[3] are
            // checked. A role at index 2 puts the token at 3 and the expiry at 4; a role at 3
            // shifts both by one.
            int inspectedFieldCount = Math.Min(parts.Length - 1, 3);

            for (int i = 2; i <= inspectedFieldCount; i++)
            {
                if (IsRecognizedAccountRoleToken(parts[i]))
                {
                    roleIndex = i;
                    break;
                }
            }

            if (roleIndex < 0)
            {
                rejectionReason = "No recognized account role was supplied.";
                return false;
            }

            loginRole = NormalizeRoleName(parts[roleIndex]);

            int tokenIndex = roleIndex + 1;
            // A missing or blank token field is accepted and leaves returnedToken empty. A field
            // that is present but normalizes to empty fails IsSafeSessionToken and rejects the
            // packet.
            if (tokenIndex < parts.Length
                && !string.IsNullOrWhiteSpace(parts[tokenIndex]))
            {
                returnedToken = NormalizeOpaqueSessionToken(parts[tokenIndex]);
                if (!IsSafeSessionToken(returnedToken))
                {
                    rejectionReason = "The returned session token is invalid.";
                    return false;
                }
            }

            int expiryIndex = tokenIndex + 1;
            // The expiry is cleaned before parsing. A cleaned value that is blank passes as "no
            // expiry", while an unparseable or past value rejects the packet. When the field is
            // absent, the expiry stays empty.
            if (expiryIndex < parts.Length
                && !TryNormalizeSessionExpiry(
                       CleanDisplayText(parts[expiryIndex]),
                       out returnedTokenExpiresUtc))
            {
                rejectionReason = "The returned session expiry is invalid or already expired.";
                return false;
            }

            return true;
        }

        // Subscription data is account-scoped.
        private void ApplyAuthoritativeSubscriptionForRole(
            string accountName,
            string role,
            string reason)
        {
            try
            {
                // The manager is created lazily on first use and then kept for later calls.
                if (subscriptionManager == null)
                {
                    subscriptionManager = new ObneBex.Services.Premium.SubscriptionManager();
                }

                string normalizedRole = NormalizeRoleName(role);

                // Only a normalized role equal to "Premium" gets the premium edition, called with
                // an empty second argument and DateTime.MinValue. Every other normalized role gets
                // the public edition for the same account.
                if (string.Equals(
                        normalizedRole,
                        "Premium",
                        StringComparison.OrdinalIgnoreCase))
                {
                    subscriptionManager.SetPremiumEdition(
                        accountName,
                        string.Empty,
                        DateTime.MinValue);
                }
                else
                {
                    subscriptionManager.SetPublicEdition(accountName);
                }

                AppLogger.Info(
                    "Account entitlement settled as "
                    + subscriptionManager.GetEditionLabel()
                    + ". Reason=" + (reason ?? string.Empty));
            }
            catch (Exception ex)
            {
                // Any exception sets the feature tier to Free, so a failed settlement leaves the
                // Free tier rather than whatever tier was active before.
                FxManager.SetFeatureTier(AccountFeatureTier.Free);
                AppLogger.Error("ApplyAuthoritativeSubscriptionForRole failed closed.", ex);
            }
        }

        private void RevokeAccountSubscriptionAuthority(string reason)
        {
            try
            {
                // With a manager, the public edition is applied under an empty account name.
                // Without one, the tier is set to Free directly, which is also the fallback when
                // either call throws.
                if (subscriptionManager != null)
                {
                    subscriptionManager.SetPublicEdition(string.Empty);
                }
                else
                {
                    FxManager.SetFeatureTier(AccountFeatureTier.Free);
                }

                AppLogger.Info("Account entitlement revoked. Reason=" + (reason ?? string.Empty));
            }
            catch (Exception ex)
            {
                FxManager.SetFeatureTier(AccountFeatureTier.Free);
                AppLogger.Error("RevokeAccountSubscriptionAuthority failed closed.", ex);
            }
        }

        private AccountCredentialStore GetAccountCredentialStore()
        {
            // Built once and cached. The cleaning functions passed in are this window's own text
            // and settings cleaners.
            if (accountCredentialStore == null)
            {
                accountCredentialStore = new AccountCredentialStore(
                    GetUserDataFolder(),
                    CleanDisplayText,
                    CleanSettingsValue);
            }

            return accountCredentialStore;
        }

        private void LoadAccountLoginSettings()
        {
            AccountCredentialSnapshot credential = GetAccountCredentialStore().Load();
            rememberAccountUsername = credential.RememberUsername;
            // The store's RememberToken flag drives rememberAccountPassword. The loaded token goes
            // through NormalizeOpaqueSessionToken, so an unpadded 43-character Base64 token gets
            // its padding back and an unsafe token becomes empty.
            rememberAccountPassword = credential.RememberToken;
            rememberedAccountUsername = credential.Username;
            rememberedAccountToken = NormalizeOpaqueSessionToken(credential.Token);
            rememberedAccountTokenExpiresUtc = credential.TokenExpiresUtc;
        }

        private void SaveAccountLoginSettings(
            string savedUsername,
            string savedToken,
            bool saveUsername,
            bool saveToken)
        {
            // The saved expiry comes from the accountSessionExpiresUtc field, not from a
            // parameter, so that field must be current before this call.
            GetAccountCredentialStore().Save(
                savedUsername,
                savedToken,
                accountSessionExpiresUtc,
                saveUsername,
                saveToken);
        }

        private async System.Threading.Tasks.Task ShowProfessionalPasswordRecoveryAsync(
            AccountDesignerWindow accountWindow)
        {
            // The dialog is owned by the account window, and the method returns only after the
            // dialog closes. The handlers share the locals below: the request id from stage 0, the
            // grant from stage 1, an int gate, a closed flag, and one cancellation source.
            PasswordRecoveryDesignerWindow recoveryWindow = new PasswordRecoveryDesignerWindow();
            recoveryWindow.Owner = accountWindow;

            string recoveryRequestId = string.Empty;
            string resetGrant = string.Empty;
            // Used with Interlocked as a 0/1 gate, so a second click while a request is in flight
            // is ignored.
            int recoveryOperationActive = 0;
            bool recoveryWindowClosed = false;
            System.Threading.CancellationTokenSource recoveryCancellation =
                new System.Threading.CancellationTokenSource();
            // Closing the window cancels any request in flight. Cancel may throw
            // ObjectDisposedException if the source was already disposed after ShowDialog
            // returned; that exception is swallowed.
            recoveryWindow.Closed += (_, _) =>
            {
                recoveryWindowClosed = true;
                try
                {
                    recoveryCancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            };

            // Status changes are skipped once the window is closed, so the finally block below
            // never touches a closed window.
            Action<bool, string> setRecoveryOperationState = (active, status) =>
            {
                if (recoveryWindowClosed)
                    return;

                recoveryWindow.SetOperationActive(active, status);
            };

            recoveryWindow.PrimaryButton.Click += async (_, _) =>
            {
                PlayButtonClickSound();

                // CompareExchange sets the gate to 1 only when it is 0; a nonzero return means
                // another operation holds it. The gate is released in the finally, which also runs
                // on every early return.
                if (System.Threading.Interlocked.CompareExchange(
                        ref recoveryOperationActive,
                        1,
                        0) != 0)
                {
                    return;
                }

                try
                {
                    // Stage 0 sends the identifier, and success looks like
                    // "PWRESET_ACCEPTED|id|message".
                    if (recoveryWindow.CurrentStage == 0)
                    {
                        string identifier = CleanDisplayText(recoveryWindow.IdentifierTextBox.Text);
                        if (string.IsNullOrWhiteSpace(identifier))
                        {
                            recoveryWindow.InfoText.Text =
                                "Enter your username or verified email address.";
                            return;
                        }

                        setRecoveryOperationState(
                            true,
                            "Submitting a privacy-protected recovery request...");

                        string response = await SendPasswordRecoveryRequestAsync(
                            "PWRESET_BEGIN|" + CleanNetworkText(identifier),
                            recoveryCancellation.Token,
                            readTimeoutMilliseconds: 30_000);

                        // Once the recovery window is closed this continuation
                        // must not touch removed controls.
                        if (recoveryWindowClosed || recoveryCancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        // Split into at most 3 parts, so a message containing '|' stays whole in
                        // the third part.
                        string[] responseParts = response.Split(new char[] { '|' }, 3);

                        if (responseParts.Length >= 3
                            && string.Equals(
                                responseParts[0],
                                "PWRESET_ACCEPTED",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // The request id is kept for stage 1, and any earlier grant is dropped
                            // because a new request starts over.
                            recoveryRequestId = CleanDisplayText(responseParts[1]);
                            resetGrant = string.Empty;

                            if (string.IsNullOrWhiteSpace(recoveryRequestId))
                            {
                                recoveryWindow.InfoText.Text =
                                    "The recovery service returned an invalid request identifier. Start again.";
                                return;
                            }

                            recoveryWindow.RecoveryCodeTextBox.Clear();
                            recoveryWindow.ShowStage(1);
                            recoveryWindow.InfoText.Text = responseParts[2];
                            return;
                        }

                        recoveryWindow.InfoText.Text = GetPasswordRecoveryResponseMessage(
                            response,
                            "Password recovery could not be started. Please try again.");
                        return;
                    }

                    // Stage 1 sends the request id and the code. Success is "PWRESET_VERIFIED"
                    // with at least four fields, and only the field at index 2, the grant, is
                    // read.
                    if (recoveryWindow.CurrentStage == 1)
                    {
                        string code = CleanDisplayText(recoveryWindow.RecoveryCodeTextBox.Text);
                        if (string.IsNullOrWhiteSpace(code))
                        {
                            recoveryWindow.InfoText.Text = "Enter the recovery code from your email.";
                            return;
                        }

                        if (string.IsNullOrWhiteSpace(recoveryRequestId))
                        {
                            recoveryWindow.ResetForNewRequest();
                            recoveryWindow.InfoText.Text =
                                "The recovery request is no longer available. Start again.";
                            return;
                        }

                        setRecoveryOperationState(
                            true,
                            "Verifying the one-time recovery code...");

                        string response = await SendPasswordRecoveryRequestAsync(
                            "PWRESET_VERIFY|" + CleanNetworkText(recoveryRequestId)
                                + "|" + CleanNetworkText(code),
                            recoveryCancellation.Token,
                            readTimeoutMilliseconds: 20_000);

                        if (recoveryWindowClosed || recoveryCancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        string[] responseParts = response.Split(new char[] { '|' }, 4);

                        if (responseParts.Length >= 4
                            && string.Equals(
                                responseParts[0],
                                "PWRESET_VERIFIED",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            resetGrant = CleanDisplayText(responseParts[2]);

                            if (string.IsNullOrWhiteSpace(resetGrant))
                            {
                                recoveryWindow.InfoText.Text =
                                    "The server did not issue a valid reset authorization. Start again.";
                                return;
                            }

                            recoveryWindow.NewPasswordBox.Clear();
                            recoveryWindow.ConfirmPasswordBox.Clear();
                            recoveryWindow.ShowStage(2);
                            recoveryWindow.InfoText.Text =
                                "Recovery code accepted. Choose a new password before the reset authorization expires.";
                            return;
                        }

                        // A retry reply keeps stage 1 and the request id and clears only the code
                        // box. The second field is shown as the message and the third as the
                        // attempt count, with fallback text when either is missing.
                        if (response.StartsWith("PWRESET_RETRY|", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] retryParts = response.Split(new char[] { '|' }, 3);

                            string attemptsRemaining =
                                retryParts.Length > 1
                                    ? retryParts[1]
                                    : "The recovery code was not accepted.";

                            string attempts =
                                retryParts.Length > 2
                                    ? retryParts[2]
                                    : "?";

                            recoveryWindow.RecoveryCodeTextBox.Clear();
                            recoveryWindow.InfoText.Text =
                                attemptsRemaining + " Attempts remaining: " + attempts + ".";
                            return;
                        }

                        recoveryWindow.InfoText.Text = GetPasswordRecoveryResponseMessage(
                            response,
                            "The recovery code could not be verified. Start again if the code expired.");
                        return;
                    }

                    // Any stage other than 0 or 1 is handled as the confirm stage.
                    string newPassword = recoveryWindow.NewPasswordBox.Password ?? string.Empty;
                    string confirmPassword = recoveryWindow.ConfirmPasswordBox.Password ?? string.Empty;

                    // Length and match are checked locally before any request. A mismatch clears
                    // only the confirmation box.
                    if (newPassword.Length < 6)
                    {
                        recoveryWindow.InfoText.Text =
                            "Password must be at least 6 characters, matching the current RCZ account policy.";
                        return;
                    }

                    if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
                    {
                        recoveryWindow.ConfirmPasswordBox.Clear();
                        recoveryWindow.InfoText.Text = "The two password entries do not match.";
                        return;
                    }

                    // Without both the id and the grant, the dialog resets to the start and no
                    // request is sent.
                    if (string.IsNullOrWhiteSpace(recoveryRequestId)
                        || string.IsNullOrWhiteSpace(resetGrant))
                    {
                        recoveryWindow.ResetForNewRequest();
                        recoveryRequestId = string.Empty;
                        resetGrant = string.Empty;
                        recoveryWindow.InfoText.Text =
                            "The reset authorization expired. Start password recovery again.";
                        return;
                    }

                    setRecoveryOperationState(
                        true,
                        "Revoking old saved sessions and securely changing the password...");

                    // The password travels as Base64 of its UTF-8 bytes. The Base64 alphabet has
                    // no '|', so no password can split the request fields.
                    byte[] passwordBytes = Encoding.UTF8.GetBytes(newPassword);
                    string encodedPassword = string.Empty;
                    string confirmResponse;

                    try
                    {
                        encodedPassword = Convert.ToBase64String(passwordBytes);

                        confirmResponse = await SendPasswordRecoveryRequestAsync(
                            "PWRESET_CONFIRM|" + CleanNetworkText(recoveryRequestId)
                                + "|" + CleanNetworkText(resetGrant)
                                + "|" + encodedPassword,
                            recoveryCancellation.Token,
                            readTimeoutMilliseconds: 30_000);
                    }
                    finally
                    {
                        // The byte buffer is zeroed whether the send succeeds, throws or is
                        // cancelled.
                        Array.Clear(passwordBytes, 0, passwordBytes.Length);
                    }

                    // Reached only when the send returned a reply. Drops the local references and
                    // empties both password boxes before the reply is checked.
                    newPassword = string.Empty;
                    confirmPassword = string.Empty;
                    encodedPassword = string.Empty;
                    recoveryWindow.NewPasswordBox.Clear();
                    recoveryWindow.ConfirmPasswordBox.Clear();

                    if (recoveryWindowClosed || recoveryCancellation.IsCancellationRequested)
                        return;

                    string[] completeParts = confirmResponse.Split(new char[] { '|' }, 3);

                    // On "PWRESET_OK" the local login memory is wiped. The account window gets the
                    // recovered username when it is not blank, an empty password box, remember
                    // unchecked and a sign-in prompt. Then a message box is shown and the dialog
                    // closes.
                    if (completeParts.Length >= 3
                        && string.Equals(completeParts[0], "PWRESET_OK", StringComparison.OrdinalIgnoreCase))
                    {
                        string recoveredUsername = CleanDisplayText(completeParts[1]);
                        string successMessage = completeParts[2];

                        ResetLocalLoginMemoryAfterPasswordRecovery();

                        if (accountWindow != null)
                        {
                            if (!string.IsNullOrWhiteSpace(recoveredUsername))
                                accountWindow.LoginUsernameTextBox.Text = recoveredUsername;

                            accountWindow.LoginPasswordBox.Clear();
                            accountWindow.RememberPcCheckBox.IsChecked = false;
                            accountWindow.InfoText.Text =
                                "Password changed. Sign in again with the new password.";
                        }

                        RczMessageBox.Show(successMessage, "Password Recovery Complete");
                        recoveryWindow.Close();
                        return;
                    }

                    recoveryWindow.InfoText.Text = GetPasswordRecoveryResponseMessage(
                        confirmResponse,
                        "The password was not changed. Start recovery again.");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation usually comes from closing the window, so the message is set
                    // only while it is still open.
                    if (!recoveryWindowClosed)
                    {
                        recoveryWindow.InfoText.Text = "Password recovery was cancelled.";
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Professional password recovery operation failed.", ex);

                    if (!recoveryWindowClosed)
                    {
                        recoveryWindow.InfoText.Text =
                            "Password recovery could not complete. No password was exposed. Please try again.";
                    }
                }
                finally
                {
                    // Releases the gate first, then returns the window to idle. The idle call does
                    // nothing if the window has closed.
                    System.Threading.Interlocked.Exchange(ref recoveryOperationActive, 0);
                    setRecoveryOperationState(false, null);
                }
            };

            // At stage 0 the secondary button closes the dialog. At later stages it discards the
            // id and grant and returns to the start.
            recoveryWindow.SecondaryButton.Click += (_, _) =>
            {
                PlayButtonClickSound();

                if (recoveryWindow.CurrentStage == 0)
                {
                    recoveryWindow.Close();
                    return;
                }

                recoveryRequestId = string.Empty;
                resetGrant = string.Empty;
                recoveryWindow.ResetForNewRequest();
            };

            recoveryWindow.CancelButton.Click += (_, _) =>
            {
                PlayButtonClickSound();
                recoveryWindow.Close();
            };

            // The skin is applied before ShowDialog, which blocks until the window closes while
            // the handlers above run on the dispatcher.
            RczSkinManager.ApplyToWindowAndChildren(recoveryWindow);
            recoveryWindow.ShowDialog();

            try
            {
                // Disposed only after the dialog has closed, by which point the Closed handler has
                // already cancelled it.
                recoveryCancellation.Dispose();
            }
            catch
            {
                // A still-running continuation observes ObjectDisposedException and stops.
            }
        }

        private async System.Threading.Tasks.Task<string> SendPasswordRecoveryRequestAsync(
            string requestLine,
            System.Threading.CancellationToken cancellationToken,
            int readTimeoutMilliseconds)
        {
            try
            {
                // Sends one line to the configured server address and text port and reads one line
                // back. It passes a fixed 10_000 before the caller's read timeout, along with the
                // caller's token.
                string response = await ObneBex.Services.Networking.TemporaryTcpRequestCoordinator
                    .SendLineAndReadLineAsync(
                        ObneBex.Services.Configuration.EndpointConfigurationService.Current.ServerAddress,
                        ObneBex.Services.Configuration.EndpointConfigurationService.Current.TextPort,
                        requestLine,
                        10_000,
                        readTimeoutMilliseconds,
                        cancellationToken);

                // An empty reply becomes a fixed error line, so callers always get text to split.
                if (string.IsNullOrWhiteSpace(response))
                {
                    return "PWRESETERR|No response from the password recovery service.";
                }

                // A leading byte-order mark is removed before the ordinary whitespace trim, so the
                // keyword comparisons in the caller match.
                return response.TrimStart('\uFEFF').Trim();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller's cancel handler runs. Timeouts and other
                // failures become "PWRESETERR|..." lines that go through the normal reply path.
                throw;
            }
            catch (System.TimeoutException ex)
            {
                return "PWRESETERR|" + ex.Message + " while contacting password recovery.";
            }
            catch (Exception ex)
            {
                AppLogger.Error("Password recovery network request failed.", ex);
                return "PWRESETERR|Password recovery service could not be reached.";
            }
        }

        /// <summary>
        /// Returns the cleaned text after the first '|'. For example, "PWRESETERR|Code expired"
        /// gives "Code expired".
        /// </summary>
        private string GetPasswordRecoveryResponseMessage(string response, string fallback)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return fallback;
            }

            string trimmed = response.TrimStart('\uFEFF').Trim();
            int separator = trimmed.IndexOf('|');

            // When '|' is the last character, nothing follows it, so the whole string is kept;
            // "PWRESETERR|" is shown as it stands after cleaning.
            if (separator >= 0 && separator + 1 < trimmed.Length)
            {
                trimmed = trimmed.Substring(separator + 1);
            }

            trimmed = CleanDisplayText(trimmed);

            // If cleaning leaves only whitespace, the caller's fallback text is returned instead.
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                return trimmed;
            }

            return fallback;
        }

        private void ResetLocalLoginMemoryAfterPasswordRecovery()
        {
            // Clears the authenticated flag, the remembered token and its expiry, the transient
            // and protected passwords, the session, identity and authority objects, and pending
            // verification data, then purges the stored credentials.
            try
            {
                serverAuthenticatedApplicationSession = false;
                rememberAccountPassword = false;
                rememberedAccountToken = string.Empty;
                rememberedAccountTokenExpiresUtc = string.Empty;
                ClearTransientAccountPassword("successful password recovery");
                ClearProtectedSessionPassword("successful password recovery");
                accountSession.ResetForSignOut();
                accountIdentity.Reset();
                accountAuthority.ResetForSignOut();
                pendingAccountVerificationUsername = string.Empty;
                pendingAccountVerificationEmail = string.Empty;
                GetAccountCredentialStore().Purge();
            }
            catch (Exception ex)
            {
                // If any step throws, the fallback still turns off the authenticated flag, empties
                // the remembered token and expiry, and clears the transient password.
                AppLogger.Error("Local password-recovery credential cleanup failed.", ex);
                serverAuthenticatedApplicationSession = false;
                rememberAccountPassword = false;
                rememberedAccountToken = string.Empty;
                rememberedAccountTokenExpiresUtc = string.Empty;
                ClearTransientAccountPassword("password recovery cleanup fallback");
            }
        }
    }
}

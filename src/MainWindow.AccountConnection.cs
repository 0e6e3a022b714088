using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObneBex.Services.Auth;
using ObneBex.Services.Configuration;
using ObneBex.Services.Lifetime;
using ObneBex.Services.Networking;
using ObneBex.Services.Session;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    /// <summary>
    /// Connection and account state of the main window: the TLS text connection, its generation
    /// and room state, the session reset boundary, automatic recovery, and the account flags the
    /// sign-in, token and creator paths share.
    /// </summary>
    public partial class MainWindow : Window
    {
        // ------------------------------------------------------------
        // TEXT CONNECTION
        // ------------------------------------------------------------

        // Published by ConnectToServer: the client as soon as it exists, the reader and writer
        // only after TLS and the protocol handshake. SafeCloseClient clears all three.
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;

        // Bumped by BeginNewConnectionGeneration; read with Volatile.Read.
        private int connectionGeneration;

        // Holds a ConnectionRoomState as int so it can be swapped with Interlocked.
        private int connectionRoomStateValue;

        // Set once by OnClosing; recovery and late callbacks stop when they see it.
        private volatile bool applicationShutdownStarted;

        // Set by the constructor once the required controls are checked.
        private bool mainUiReady;

        // 0 until SendQuitToServer claims the one final QUIT.
        private int finalQuitSendAttempted;

        private ServerMessageRouter serverMessageRouter;
        private GeneralServerPacketRouter generalServerPacketRouter;

        // ------------------------------------------------------------
        // AUTOMATIC NETWORK RECOVERY (guarded by automaticNetworkRecoverySync)
        // ------------------------------------------------------------

        private int automaticNetworkRecoveryRunning;
        private int automaticNetworkRecoveryGeneration;
        private CancellationTokenSource automaticNetworkRecoveryCancellation;
        private TaskCompletionSource<bool> automaticNetworkRecoveryJoinCompletion;
        private bool automaticNetworkRecoveryRestartPending;
        private string automaticNetworkRecoveryRestartReason;

        // ------------------------------------------------------------
        // ACCOUNT STATE
        // ------------------------------------------------------------

        // True only after the server accepted this application session (LOGINOK, TOKEN_LOGIN,
        // creator JOINOK); every sign-out, deletion and failed password clears it.
        private bool serverAuthenticatedApplicationSession;

        // "Remember this PC": the server token is kept in the protected credential store.
        private bool rememberAccountPassword;

        private bool creatorLoginAttemptPending;
        private bool creatorTrustedDeviceAttemptPending;

        // 1 while the header SIGN IN dialog is open.
        private int headerSignInOperationActive;

        // Created on first use by GetAccountCredentialStore.
        private AccountCredentialStore accountCredentialStore;

        private HeaderPresenceState headerPresenceState = HeaderPresenceState.Offline;

        // The personal Home room of a user is HomeRoomPrefix + the upper-cased username; the UI
        // only ever shows HomeRoomDisplayName for it.
        private const string HomeRoomPrefix = "HOME_";
        private const string HomeRoomDisplayName = "Home";

        // Size of the reaction cache; also the QUIT/ROOMVOICEOFF send limit in milliseconds and the
        // z-index of the floating buttons.
        private const int MaxReactionMessageKeys = 500;

        // ------------------------------------------------------------
        // ACCOUNT WINDOW (one at a time; set up by ShowAccountLoginRegisterWindow and read by
        // SignIn_Click and SendNewVerificationCode_Click)
        // ------------------------------------------------------------

        private AccountDesignerWindow accountWindow;
        // Cancelled when the account window closes, so late replies never touch it.
        private CancellationTokenSource accountWindowCancellation;
        private bool accountWindowClosed;
        // 1 while an account request of the window runs.
        private int accountOperationActive;
        // 0 sign in, 1 create account, 2 verify email.
        private int currentMode;
        // Set by the handler that accepted the sign-in just before it closes the window.
        private bool loginAccepted;
        private bool accountCreationAgreementAccepted;
        private string pendingUsername = "";
        private string pendingEmail = "";
        private string pendingPassword = "";
        private Action<bool, string> setAccountOperationState;
        private Action<string, string, string> routeToVerification;
        private Action<int> showMode;

        // Proof of the last accepted email verification (SHA-256 and Unix milliseconds).
        private string accountEmailProofSha256 = "";
        private long accountEmailProofMillis;

        // ------------------------------------------------------------
        // ACCOUNT OPTIONS AND PROFILE PHOTO
        // ------------------------------------------------------------

        // The open Account Options window, so profile replies can update it.
        private ObneBex.Windows.DesignerEditable.AccountOptionsDesignerWindow activeProfileAccountOptionsWindow;

        // Completed by the PROFILEUPDATED/PROFILEERR reply to PROFILEAVATAR_REMOVE.
        private TaskCompletionSource<bool> profileAvatarRemoveCompletion;

        // A profile photo is stored as a square PNG of this many pixels.
        private const int ProfileAvatarOutputPixels = 256;

        // Largest source photo accepted: 12 MB.
        private const int ProfileAvatarMaximumSourceBytes = 12 * 1024 * 1024;

        // ------------------------------------------------------------
        // FIRST-ROOM WELCOME (shown once after the first joined room)
        // ------------------------------------------------------------

        // Presence of this file in the roaming data folder means the card was already seen.
        private const string FirstRoomWelcomeMarkerFileName = "first_room_welcome.seen";
        private bool firstRoomWelcomeShownThisSession;
        private System.Windows.Threading.DispatcherTimer firstRoomWelcomeDelayTimer;
        // The session work the queued card belongs to; a reset or new connection drops it.
        private ConnectionSessionWorkTicket firstRoomWelcomeWorkTicket;
        private bool firstRoomWelcomeWorkQueued;

        // ------------------------------------------------------------
        // ACCOUNT WINDOW REQUESTS
        // ------------------------------------------------------------

        /// <summary>
        /// Create-account gate of the account window: the User Agreement is shown over the window,
        /// and only its acceptance unlocks and opens the create-account fields. A refusal keeps
        /// registration locked and returns to sign-in.
        /// </summary>
        private void AccountWindow_RegistrationAgreementReviewRequested(object sender, EventArgs e)
        {
            AccountDesignerWindow reviewWindow = sender as AccountDesignerWindow;
            if (reviewWindow == null || accountWindowClosed)
                return;

            bool accepted = ShowAccountCreationAgreementWindow(reviewWindow);
            if (accountWindowClosed || !ReferenceEquals(reviewWindow, accountWindow))
                return;

            accountCreationAgreementAccepted = accepted;
            reviewWindow.SetAccountCreationUnlocked(accepted);

            if (!accepted)
            {
                showMode(0);
                reviewWindow.InfoText.Text = "Registration stays locked until the full User Agreement is accepted.";
                return;
            }

            currentMode = 1;
            reviewWindow.ShowMode(1);
            reviewWindow.ShowPasswordCheckBox.IsEnabled = true;
            reviewWindow.PrimaryButton.IsEnabled = true;
            reviewWindow.InfoText.Text = "User Agreement accepted. Enter a username, email and password, then press CREATE ACCOUNT.";
        }

        private static bool ContainsText(string text, string value)
        {
            return !string.IsNullOrEmpty(text) &&
                   !string.IsNullOrEmpty(value) &&
                   text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True only when ACCOUNTSTATUS reports the account UNVERIFIED and, where the server names
        /// its email, for the same email.
        /// </summary>
        private async Task<bool> CanUpdateExistingUnverifiedAccount(string statusUsername, string email, CancellationToken cancellationToken)
        {
            string[] status = (await GetAccountStatusOnServer(statusUsername, cancellationToken)).Split('|');
            string state = status.Length > 0 ? status[0].TrimStart('\uFEFF') : "ERROR";
            if (!string.Equals(state, "UNVERIFIED", StringComparison.OrdinalIgnoreCase))
                return false;

            string serverEmail = status.Length > 2 ? CleanDisplayText(status[2]) : string.Empty;
            return string.IsNullOrWhiteSpace(serverEmail) ||
                   string.Equals(serverEmail, CleanDisplayText(email), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes the unverified account before it is registered again: DELETEACCOUNT|user over a
        /// temporary socket. Only the server's DELETEOK| reply counts as deleted.
        /// </summary>
        private async Task<bool> DeleteAccountOnServer(string deleteUsername, CancellationToken cancellationToken)
        {
            string response = await SendAccountRequestOnServer(
                "DELETEACCOUNT|" + CleanNetworkText(deleteUsername),
                "deleting the unverified account",
                cancellationToken);
            return response.StartsWith("DELETEOK|", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One account request over a temporary socket, as the sign-in checks send theirs. Returns
        /// the server's reply line, or the error text when there is none.
        /// </summary>
        private async Task<string> SendAccountRequestOnServer(string requestLine, string action, CancellationToken cancellationToken)
        {
            try
            {
                string response = await TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                    EndpointConfigurationService.Current.ServerAddress,
                    EndpointConfigurationService.Current.TextPort,
                    requestLine,
                    10000,
                    15000,
                    cancellationToken);

                return string.IsNullOrWhiteSpace(response) ? "No response from server." : response.TrimStart('\uFEFF');
            }
            catch (OperationCanceledException)
            {
                return "Account operation cancelled.";
            }
            catch (TimeoutException ex)
            {
                return ex.Message + " while " + action + ".";
            }
            catch (Exception ex)
            {
                AppLogger.Error("Account request failed while " + action + ".", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// The authoritative LOGIN over a temporary socket: the server answers LOGINOK|,
        /// LOGINERR|, or a two-factor challenge, which ProtectedAccountLoginResult reads.
        /// </summary>
        private Task<string> TryLoginAccountOnServer(string loginUsername, string loginPassword, CancellationToken cancellationToken)
        {
            return SendAccountRequestOnServer(
                "LOGIN|" + CleanNetworkText(loginUsername) + "|" + CleanNetworkText(loginPassword) + "|" +
                CleanNetworkText(HomeRoomPrefix + CleanNetworkText(loginUsername).ToUpperInvariant()),
                "signing in",
                cancellationToken);
        }

        /// <summary>
        /// Checks the account (ACCOUNTSTATUS) and the password (LOGIN) with the server; on success
        /// the credentials are kept for the authoritative LOGIN of the main connection and
        /// "Login OK" is returned. An unverified account asks for email proof first.
        /// </summary>
        private async Task<string> EnsureEmailAuthenticatedLoginAndMarkAccepted(string loginUsername, string loginPassword, CancellationToken cancellationToken)
        {
            string[] status = (await GetAccountStatusOnServer(loginUsername, cancellationToken)).Split('|');
            string state = status.Length > 0 ? status[0].TrimStart('\uFEFF') : "ERROR";
            if (string.Equals(state, "UNVERIFIED", StringComparison.OrdinalIgnoreCase))
                return LiveEmailAuthenticationServerBridge.EmailAuthRequiredResult;
            if (string.Equals(state, "MISSING", StringComparison.OrdinalIgnoreCase))
                return "That account was not found. Check the username, or create an account.";

            ProtectedAccountLoginResult login = ProtectedAccountLoginResult.Parse(
                await TryLoginAccountOnServer(loginUsername, loginPassword, cancellationToken));
            if (!login.IsSuccess)
                return login.UserText;

            PrepareVerifiedPasswordLogin(loginUsername, loginPassword);
            return "Login OK";
        }

        /// <summary>
        /// After the server accepted the email code, the password typed at registration carries the
        /// sign-in; without it the user signs in from the login page. Empty means accepted.
        /// </summary>
        private Task<string> EnterVerifiedAccountAfterAuthoritativeVerification(string verifiedUsername, string verifiedPassword, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.FromResult("Account operation cancelled.");

            if (string.IsNullOrWhiteSpace(verifiedPassword))
                return Task.FromResult("Email verified. Enter your password and press LOGIN.");

            PrepareVerifiedPasswordLogin(verifiedUsername, verifiedPassword);
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// The same session set-up as SignIn_Click: ConnectToServer then sends LOGIN with these
        /// credentials, and only the server's LOGINOK authenticates the session.
        /// </summary>
        private void PrepareVerifiedPasswordLogin(string loginUsername, string loginPassword)
        {
            username = NormalizeCreatorLoginName(loginUsername);
            accountPassword = loginPassword ?? "";
            protectedSessionPassword = IsCreatorName(username) ? string.Empty : AuthService.Protect(accountPassword);
            creatorLoginAttemptPending = IsCreatorName(username);
            accountSessionToken = "";
            accountSessionExpiresUtc = "";
            accountLoginVerifiedLocally = true;
            accountLoginUsingSavedToken = false;
            accountSession.ResetRetryState();
            accountSession.TransitionTo(AccountSessionPhase.AuthenticatingPassword, "Account window accepted the credentials.");
            if (UsernameTextBox != null) UsernameTextBox.Text = username;
        }

        private void SetAccountEmailProofArtifact(string sha256, long verifiedMillis)
        {
            accountEmailProofSha256 = sha256 ?? "";
            accountEmailProofMillis = verifiedMillis;
        }

        /// <summary>
        /// Sends the signed-in user's sign-in two-factor keep-device policy,
        /// LOGIN2FA_KEEPDEVICE|user|required|enabled with ON/OFF flags. Empty means the server
        /// confirmed it with LOGIN2FA_KEEPDEVICEOK|; anything else is the reply to show.
        /// </summary>
        private async Task<string> SyncLogin2FaKeepDevicePolicy(bool serverRequired, bool serverEnabled)
        {
            string response = await SendAccountRequestOnServer(
                "LOGIN2FA_KEEPDEVICE|" + CleanNetworkText(username) + "|" + (serverRequired ? "ON" : "OFF") + "|" + (serverEnabled ? "ON" : "OFF"),
                "applying the sign-in two-factor policy",
                CancellationToken.None);
            return response.StartsWith("LOGIN2FA_KEEPDEVICEOK|", StringComparison.OrdinalIgnoreCase) ? string.Empty : response;
        }

        /// <summary>
        /// Asks the server to confirm the admin login scope of the signed-in user, ADMINSCOPE|user.
        /// Empty means it answered ADMINSCOPEOK|; anything else is the reply to show.
        /// </summary>
        private async Task<string> SyncWindowsAdminLoginScope()
        {
            string response = await SendAccountRequestOnServer(
                "ADMINSCOPE|" + CleanNetworkText(username),
                "confirming the admin login scope",
                CancellationToken.None);
            return response.StartsWith("ADMINSCOPEOK|", StringComparison.OrdinalIgnoreCase) ? string.Empty : response;
        }

        // ------------------------------------------------------------
        // CONNECTION SESSION WORK
        // ------------------------------------------------------------

        /// <summary>
        /// Captured before work is queued; the work is current only while no reset ran and the
        /// connection generation has not moved on.
        /// </summary>
        private ConnectionSessionWorkTicket CaptureConnectionSessionWorkTicket()
        {
            return connectionSessionLifecycleCoordinator.CaptureWorkTicket(CurrentConnectionGeneration);
        }

        private bool IsCurrentConnectionSessionWork(ConnectionSessionWorkTicket ticket)
        {
            return connectionSessionLifecycleCoordinator.IsCurrentWorkTicket(ticket, CurrentConnectionGeneration);
        }

        /// <summary>
        /// Waits delayMilliseconds, then connects again only if the ticket is still current, so a
        /// reset or newer connection in the meantime drops the reconnect.
        /// </summary>
        private async Task ReconnectIfSessionWorkIsCurrentAsync(ConnectionSessionWorkTicket ticket, int delayMilliseconds, string reason)
        {
            if (delayMilliseconds > 0)
            {
                await Task.Delay(delayMilliseconds);
            }

            if (applicationShutdownStarted || !IsCurrentConnectionSessionWork(ticket))
            {
                AppLogger.Info("Skipped stale reconnect: " + (reason ?? "unspecified") + ".");
                return;
            }

            AppLogger.Info("Reconnecting: " + (reason ?? "unspecified") + ".");
            await ConnectToServer();
        }

        /// <summary>
        /// Drops what belonged to the previous room connection before a new join: roster,
        /// capacity and lock, other participants' roles, reactions and talking state. The room
        /// name itself is kept; the caller has just chosen it.
        /// </summary>
        private void ClearRoomScopedConnectionState()
        {
            try
            {
                roomUsers.Clear();
                roomMembershipState.ClearCapacity();
                currentRoomIsLocked = false;
                creatorUsers.Clear();
                voiceActiveUsers.Clear();
                talkingUsers.Clear();
                // Other participants' roles go; the signed-in user's own role stays, as when the
                // roster is pruned.
                foreach (string roleUser in new System.Collections.Generic.List<string>(userRoleMap.Keys))
                {
                    if (!string.Equals(roleUser, username, StringComparison.OrdinalIgnoreCase))
                        userRoleMap.Remove(roleUser);
                }
                messageReactionCache.Clear();
                pendingReactionOperations.Clear();
                RefreshUserListDisplay();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClearRoomScopedConnectionState failed.", ex);
            }
        }

        /// <summary>
        /// One non-reentrant reset of the connection session. It makes every outstanding ticket
        /// stale, invalidates the pending moderation, invite, room-transition, roster and profile
        /// work, stops voice, ends the camera conference and closes the socket. A sign-out also
        /// clears the account login and revokes the account's entitlement; every other kind keeps
        /// the login so the next connection can authenticate again.
        /// </summary>
        private void ResetConnectionSessionState(ConnectionSessionResetKind kind, string reason)
        {
            string resetReason = kind.ToString() + ": " + (reason ?? "unspecified");
            ConnectionSessionResetStep[] steps = new ConnectionSessionResetStep[]
            {
                new ConnectionSessionResetStep("invalidating moderation commands", () => InvalidateModerationCommandOperations(resetReason)),
                new ConnectionSessionResetStep("invalidating room invites", () => InvalidateRoomInviteOperations(resetReason)),
                new ConnectionSessionResetStep("cancelling room transitions", () => CancelRoomTransitionOperations(resetReason)),
                new ConnectionSessionResetStep("advancing the room roster generation", () => BeginNewRoomRosterGeneration(resetReason)),
                new ConnectionSessionResetStep("resetting profile requests", ResetProfileConnectionState),
                new ConnectionSessionResetStep("stopping private voice", StopPrivateVoice),
                new ConnectionSessionResetStep("stopping room voice", StopVoice),
                // At application shutdown ReleaseConferenceResources closes the conference instead.
                new ConnectionSessionResetStep("ending the camera conference", () =>
                {
                    if (kind != ConnectionSessionResetKind.ApplicationShutdown)
                        EndCameraConferenceForConnectionReset();
                }),
                new ConnectionSessionResetStep("closing the text connection", SafeCloseClient),
                new ConnectionSessionResetStep("clearing room-scoped state", ClearRoomScopedConnectionState),
                new ConnectionSessionResetStep("resetting the account session boundary", () =>
                {
                    if (kind == ConnectionSessionResetKind.SignOut)
                    {
                        serverAuthenticatedApplicationSession = false;
                        ClearAccountLoginSession();
                        RevokeAccountSubscriptionAuthority(resetReason);
                    }
                    else
                    {
                        accountSession.ResetForConnectionBoundary(resetReason);
                    }
                })
            };

            connectionSessionLifecycleCoordinator.Execute(kind, reason, steps);
        }

        // ------------------------------------------------------------
        // PROTECTED SESSION PASSWORD
        // ------------------------------------------------------------

        /// <summary>
        /// Puts the protected copy of this session's password back into accountPassword. Any
        /// unprotect failure or empty result wipes the stored value, as for the creator copy.
        /// </summary>
        private bool TryRestoreProtectedSessionPassword(string reason)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(protectedSessionPassword))
                    return false;

                string restored = AuthService.Unprotect(protectedSessionPassword);
                if (string.IsNullOrWhiteSpace(restored))
                {
                    protectedSessionPassword = "";
                    return false;
                }

                accountPassword = restored;
                AppLogger.Info("Protected session credential restored for " + (reason ?? "session") + ".");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("TryRestoreProtectedSessionPassword failed.", ex);
                protectedSessionPassword = "";
                return false;
            }
        }

        private void ClearProtectedSessionPassword(string reason)
        {
            try
            {
                protectedSessionPassword = "";
                AppLogger.Info("Protected session credential cleared after " + (reason ?? "session end") + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClearProtectedSessionPassword failed.", ex);
                protectedSessionPassword = "";
            }
        }
    }
}

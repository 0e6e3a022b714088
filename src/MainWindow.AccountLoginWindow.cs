/*
 * Decides whether an account sign-in can already be used and, when none can, shows a modal
 * login/register window and reports whether a login was accepted. EnsureAccountLoginReady tries
 * the in-memory session, an active login, a protected session password and a saved unexpired
 * token, in that order, before it falls back to ShowAccountLoginRegisterWindow. That method wires
 * the window's buttons and picks a starting mode from local state or an ACCOUNTSTATUS query. It
 * then blocks in ShowDialog until a handler sets loginAccepted. The request helpers send one
 * pipe-delimited line and turn each reply or exception into a string, so callers branch on
 * prefixes instead of catching. Other methods copy, clear or purge the shared account fields, and
 * retry private-room authentication with the session token or the in-memory password.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Threading.Tasks;
using Microsoft.Win32;
using NAudio.Wave;
using System.Linq;
using Concentus.Enums;
using Concentus.Structs;
using System.Windows.Resources;
using System.Windows.Threading;
using SIPSorcery.Net;
using ObneBex.Services;
using ObneBex.Services.Auth;
using ObneBex.Services.Configuration;
using ObneBex.Services.Identity;
using ObneBex.Services.Networking;
using ObneBex.Services.Security;
using ObneBex.Services.Session;
using ObneBex.Windows.TextDesigner;


namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true when some existing credential can carry the login. Returns false when the
        /// window is refused or anything throws; the exception is logged, not rethrown. A true
        /// result from the saved-token branch only means a token was staged: the session is put in
        /// AuthenticatingToken, and the server still has to accept the token later.
        /// </summary>
        private async Task<bool> EnsureAccountLoginReady()
        {
            try
            {
                // The UI is read before the saved login settings are loaded. Every remembered
                // field checked below therefore comes from the settings just loaded, not from
                // values left over from an earlier call.
                ReadSettingsFromUi();
                LoadAccountLoginSettings();

                //
                // If Remember Username is enabled but the local account object was reset (for example after Leave Room),
                // restore the username from saved settings so the login can still continue from the same app session.
                //
                if (string.IsNullOrWhiteSpace(username) && rememberAccountUsername && !string.IsNullOrWhiteSpace(rememberedAccountUsername))
                {
                    // The remembered name is also written back into the main window's username
                    // box, when that control exists, so the box and the username field agree
                    // before the comparisons further down.
                    username = rememberedAccountUsername;
                    if (UsernameTextBox != null)
                    {
                        UsernameTextBox.Text = username;
                    }
                }

                //
                // If they joined directly from the account login window, the active session is already verified.
                // Do not ask them to log in again before entering the main chatroom.
                //
                if (accountLoginVerifiedLocally && !string.IsNullOrWhiteSpace(accountPassword))
                {
                    // This branch needs both the locally verified flag and a non-blank password in
                    // memory. It is checked before HasActiveAccountLogin and returns without
                    // touching the session phase or retry state.
                    AddSystemMessage("Using current in-memory login session.");
                    return true;
                }

                // HasActiveAccountLogin is asked only after the in-memory check fails, and its
                // true result is accepted with no message and no state change.
                if (HasActiveAccountLogin())
                {
                    return true;
                }

                // The protected session password helper is called only when
                // accountLoginVerifiedLocally is already set, so a restore is attempted only for a
                // session this window marked as verified. The string is the reason handed to that
                // helper.
                if (accountLoginVerifiedLocally && TryRestoreProtectedSessionPassword("same-session room transition"))
                {
                    AddSystemMessage("Using your current secure sign-in session.");
                    return true;
                }

                // Saved-token path. Four conditions must all hold: remember-password is on, a
                // remembered username and a remembered token are present, and the current username
                // matches the remembered one ignoring case after CleanDisplayText on both. For
                // example, current "Alice" and remembered "alice" match. Current "Bob" skips the
                // token and falls through to the window.
                if (rememberAccountPassword &&
                    !string.IsNullOrWhiteSpace(rememberedAccountUsername) &&
                    !string.IsNullOrWhiteSpace(rememberedAccountToken) &&
                    string.Equals(CleanDisplayText(username), CleanDisplayText(rememberedAccountUsername), StringComparison.OrdinalIgnoreCase))
                {
                    // An empty expiry string skips the expiry test, so a token with no recorded
                    // expiry is treated as usable. An expired token is wiped from both fields and
                    // the settings are saved again with an empty secret, so the same expired token
                    // is not offered on the next call. Control then falls through to the window.
                    if (!string.IsNullOrWhiteSpace(rememberedAccountTokenExpiresUtc) && IsSavedTokenExpired(rememberedAccountTokenExpiresUtc))
                    {
                        rememberedAccountToken = "";
                        rememberedAccountTokenExpiresUtc = "";
                        SaveAccountLoginSettings(rememberedAccountUsername, "", rememberAccountUsername, rememberAccountPassword);
                    }
                    else
                    {
                        // The saved token and its expiry become the live session values. The two
                        // flags record a locally verified login that rests on a saved token rather
                        // than on a typed password.
                        accountSessionToken = rememberedAccountToken;
                        accountSessionExpiresUtc = rememberedAccountTokenExpiresUtc;
                        accountLoginVerifiedLocally = true;
                        accountLoginUsingSavedToken = true;
                        // Retry state is reset before the move to AuthenticatingToken, so earlier
                        // failures do not count against this attempt. The transition carries a
                        // reason string for the session's own record.
                        accountSession.ResetRetryState();
                        accountSession.TransitionTo(AccountSessionPhase.AuthenticatingToken, "Using protected saved token.");
                        AddClientStatusMessage("Saved login found. Using secure token login.");
                        return true;
                    }
                }

                // Reached only when no stored credential applied. The result is whatever
                // ShowAccountLoginRegisterWindow finds in loginAccepted after its modal dialog
                // closes.
                return await ShowAccountLoginRegisterWindow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("EnsureAccountLoginReady failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Carries sign-in state from another MainWindow into this one. The password is cleared
        /// instead of copied, so this window holds the source's session token but no plain password
        /// of its own.
        /// </summary>
        private void CopyAccountSessionFrom(MainWindow sourceWindow)
        {
            try {
                // A null source returns before anything is changed, so this window keeps the
                // account state it already had, including its password.
                if (sourceWindow == null) {
                    return;
                }

                accountPassword = "";
                accountSessionToken = sourceWindow.accountSessionToken;
                accountSessionExpiresUtc = sourceWindow.accountSessionExpiresUtc;
                accountLoginVerifiedLocally = sourceWindow.accountLoginVerifiedLocally;
                accountLoginUsingSavedToken = sourceWindow.accountLoginUsingSavedToken;
                rememberAccountUsername = sourceWindow.rememberAccountUsername;
                rememberAccountPassword = sourceWindow.rememberAccountPassword;
                rememberedAccountUsername = sourceWindow.rememberedAccountUsername;
                rememberedAccountToken = sourceWindow.rememberedAccountToken;
                rememberedAccountTokenExpiresUtc = sourceWindow.rememberedAccountTokenExpiresUtc;
                username = sourceWindow.username;
                creatorVerifiedLocally = sourceWindow.creatorVerifiedLocally;
                // The creator elevation token is copied only when the source reports it usable;
                // otherwise this window gets an empty token. The expiry on the next line is copied
                // only when a token was kept, so an empty token always comes with an empty expiry.
                creatorElevationToken = sourceWindow.HasUsableCreatorElevationToken() ? sourceWindow.creatorElevationToken : string.Empty;
                creatorElevationExpiresUtc = string.IsNullOrWhiteSpace(creatorElevationToken) ? string.Empty : sourceWindow.creatorElevationExpiresUtc;
                // The role is copied through the authority object. The creator and
                // private-room-host flags are forced to false, so this window does not inherit
                // either privilege from the source.
                accountAuthority.SetRole(sourceWindow.GetCurrentSignedInRole());
                accountAuthority.CurrentUserIsCreator = false;
                accountAuthority.CurrentUserIsPrivateRoomHost = false;
                // Private-room session handling is configured only when the source window was
                // connected. A disconnected source leaves the session's private-room setting as it
                // was.
                if (sourceWindow.isConnected)
                {
                    accountSession.ConfigurePrivateRoomSession(true);
                }
            }
            catch (Exception ex) {
                AppLogger.Error("CopyAccountSessionFrom failed.", ex);
            }
        }

        /// <summary>
        /// Signs out of the current session in memory: the transient password, session phase,
        /// identity, authority, both protected password copies, creator elevation and any pending
        /// two-factor challenge are reset in that order. Unlike DeleteLocalAccountLoginMemory, it
        /// leaves the remember flags, the remembered username and token, and the credential store
        /// as they are, so EnsureAccountLoginReady can still use a saved token afterwards. A throw
        /// partway is logged and swallowed, and the steps after it are then skipped.
        /// </summary>
        private void ClearAccountLoginSession()
        {
            try
            {
                ClearTransientAccountPassword("session reset");
                accountSession.ResetForSignOut();
                accountIdentity.Reset();
                accountAuthority.ResetForSignOut();
                ClearProtectedSessionPassword("account sign-out");
                ClearProtectedCreatorSessionPassword("account sign-out");
                ClearCreatorElevationSession("account sign-out");
                // The three two-factor fields are cleared together. The Cancel handler treats a
                // non-empty correlation id in verify mode as a pending confirmation, so leaving it
                // set would make the next Cancel send a DELETEACCOUNT_CANCEL request.
                userTwoFactorCorrelationId = string.Empty;
                userTwoFactorChallengeExpiresUtc = string.Empty;
                userTwoFactorMode = string.Empty;
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClearAccountLoginSession failed.", ex);
            }
        }

        /// <summary>
        /// Shows the modal account window and returns true only if a handler set loginAccepted
        /// before the dialog closed. All per-window state lives in MainWindow fields: mode, pending
        /// username, email and password, the handler delegates and the cancellation source. Those
        /// fields are reset at the start of each call. Exceptions while building or showing the
        /// window are reported through AddSystemMessage and yield false.
        /// </summary>
        private async Task<bool> ShowAccountLoginRegisterWindow()
        {
            // Both flags start false for this showing. loginAccepted is what the method returns,
            // and accountWindowClosed gates every UI write that an async handler makes after an
            // await.
            loginAccepted = false;
            accountWindowClosed = false;
            // SignIn_Click and SendNewVerificationCode_Click claim this slot, so one server request
            // runs at a time.
            accountOperationActive = 0;
            // A fresh cancellation source for each window. The Closed handler cancels it, so the
            // server calls started from this window see cancellation once the window goes away.
            accountWindowCancellation = new CancellationTokenSource();

            //
            // WINDOW-LOCAL MODE STATE
            //
            // 0 = LOGIN
            // 1 = REGISTER
            // 2 = VERIFY EMAIL
            //
            currentMode = 0;
            // Whether the user agreement was already accepted comes from the acceptance store for
            // one fixed version key. showMode(1) sets the flag back to false whenever register
            // mode is shown.
            accountCreationAgreementAccepted = ObneBex.Services.Auth.AccountAgreementAcceptanceStore.IsAccepted("2026-08-20.1");
            // The pending fields hold the account the window is working on. They are emptied here
            // before the suggestion below fills them.
            pendingUsername = "";
            pendingEmail = "";
            pendingPassword = "";

            try
            {
                // The settings are loaded again so that the remembered username and the remember
                // flags used for the suggestion are current.
                LoadAccountLoginSettings();

                string suggestedUsername = CleanDisplayText(username);
                string suggestedEmail = "";

                // A pending verification wins: its username and email are suggested so the window
                // can resume verification. Otherwise the current username is used, and the
                // remembered name fills in only when that is blank and remember-username is on.
                if (!string.IsNullOrWhiteSpace(pendingAccountVerificationUsername))
                {
                    suggestedUsername = CleanDisplayText(pendingAccountVerificationUsername);
                    suggestedEmail = CleanDisplayText(pendingAccountVerificationEmail);
                }
                else if (string.IsNullOrWhiteSpace(suggestedUsername) && rememberAccountUsername)
                {
                    suggestedUsername = rememberedAccountUsername;
                }

                // The name goes through NormalizeCreatorLoginName after the choice above, so it is
                // normalised the same way whichever source supplied it.
                suggestedUsername = NormalizeCreatorLoginName(suggestedUsername);
                // A new window instance is created on each call. Setting Owner to this MainWindow
                // keeps it above the main window while it is open.
                accountWindow = new ObneBex.Windows.DesignerEditable.AccountDesignerWindow();
                accountWindow.Owner = this;

                // Account creation starts locked. showMode(1) and the agreement review decide
                // later whether the create fields open.
                accountWindow.SetAccountCreationUnlocked(false);
                // Forgot-password goes straight to the recovery flow with this window as its
                // parent, whatever mode is showing.
                accountWindow.ForgotPasswordButton.Click += async delegate { await ShowProfessionalPasswordRecoveryAsync(accountWindow); };

                // The suggestion becomes the pending state that the login and verify layouts read
                // when showLogin or showMode builds them.
                pendingUsername = suggestedUsername;
                pendingEmail = suggestedEmail;

                // Handlers show progress through this delegate. Once the window is closed or its
                // token cancelled, the call is dropped, so a late async completion does not write
                // to a closed window.
                setAccountOperationState = delegate (bool active, string message)
                {
                    if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    accountWindow.SetOperationActive(active, message);
                };

                // Closing the window by any route, whether Cancel, DialogResult or the title bar,
                // marks it closed and cancels the shared token. The handlers in this method check
                // both after each await before they touch the UI.
                accountWindow.Closed += delegate
                {
                    accountWindowClosed = true;
                    try
                    {
                        // The IsCancellationRequested test skips a second Cancel when the Cancel
                        // button already cancelled before closing. Any exception from Cancel is
                        // swallowed, so the close completes.
                        if (!accountWindowCancellation.IsCancellationRequested)
                        {
                            accountWindowCancellation.Cancel();
                        }
                    }
                    catch
                    {
                        //
                        // Window shutdown must never hang waiting for an external account operation.
                        //
                    }
                };

                // The login fields start from the prepared username and the remembered checkbox
                // states. showLogin sets the same three values again whenever login mode is shown.
                accountWindow.LoginUsernameTextBox.Text = pendingUsername;
                accountWindow.RememberUsernameCheckBox.IsChecked = rememberAccountUsername;
                accountWindow.RememberPcCheckBox.IsChecked = rememberAccountPassword;

                // Cleared before the handlers are built. It is assigned further down, before
                // showMode(startMode) uses it to build the first layout.
                showMode = null;

                //
                // ROUTE NON-VERIFIED ACCOUNTS TO VERIFY MODE
                //
                routeToVerification = delegate (string verificationUsername, string verificationEmail, string verificationMessage)
                {
                    // Switches the window into verify mode (2) for one account. The cleaned name
                    // and email become the pending values and fill the verify fields. A blank
                    // message is replaced by a default saying verification is needed. Unlike
                    // showMode(2), this neither clears the code box nor changes the button
                    // captions.
                    pendingUsername = CleanDisplayText(verificationUsername);
                    pendingEmail = CleanDisplayText(verificationEmail);

                    // currentMode is set before the layout changes, so a button handler running
                    // afterwards sees verify mode.
                    currentMode = 2;
                    accountWindow.VerifyUsernameTextBox.Text = pendingUsername;
                    accountWindow.VerifyEmailTextBox.Text = pendingEmail;
                    accountWindow.ShowMode(2);
                    accountWindow.InfoText.Text =
                        string.IsNullOrWhiteSpace(verificationMessage)
                        ? "This account needs email verification before login."
                        : verificationMessage;
                };

                // The buttons run SignIn_Click and SendNewVerificationCode_Click, which hand the
                // checked credentials to the authoritative LOGIN of ConnectToServer. The
                // email-proof variant below is kept but not attached: it never moves the session to
                // AuthenticatingPassword, so the connection would fall back to an unauthenticated JOIN.
                accountWindow.PrimaryButton.Click += SignIn_Click;
                accountWindow.SecondaryButton.Click += SendNewVerificationCode_Click;
                accountWindow.RegistrationAgreementReviewRequested += AccountWindow_RegistrationAgreementReviewRequested;

                RoutedEventHandler emailProofPrimaryClick = async delegate
                {
                    if (accountOperationActive != 0)
                    {
                        return;
                    }

                    string enteredEmail = accountWindow.CreateEmailTextBox.Text ?? "";
                    string enteredPassword = accountWindow.CreatePasswordBox.Password ?? "";
                    string enteredUsername = accountWindow.CreateUsernameTextBox.Text ?? "";
                    string enteredVerifyUsername = accountWindow.VerifyUsernameTextBox.Text ?? "";
                    string enteredVerifyEmail = accountWindow.VerifyEmailTextBox.Text ?? "";
                    string enteredProofCode = accountWindow.VerificationCodeTextBox.Text ?? "";

                    enteredProofCode = new string(enteredProofCode.Where(char.IsDigit).ToArray());
                    accountWindow.VerificationCodeTextBox.Text = enteredProofCode;

                    if (currentMode == 1)
                    {
                        bool freshProofConfigured = LiveEmailAuthenticationServerBridge.EmailProofIsConfigured;
                        bool freshBackendConfigured = LiveEmailAuthenticationServerBridge.BackendIsConfigured;

                        if (!freshProofConfigured || !freshBackendConfigured)
                        {
                            accountCreationAgreementAccepted = false;
                            accountWindow.SetAccountCreationUnlocked(false);
                            accountWindow.InfoText.Text = freshProofConfigured
                                ? RczUiText.Get(RczStringKey.AccountBackendUnavailable)
                                : RczUiText.Get(RczStringKey.AccountInputEmailProofUnavailable);
                            return;
                        }

                        if (!accountCreationAgreementAccepted)
                        {
                            accountWindow.InfoText.Text = RczUiText.Get(RczStringKey.AccountAgreementInputRequired);
                            return;
                        }

                        enteredUsername = (enteredUsername ?? "").Trim();
                        enteredEmail = (enteredEmail ?? "").Trim();

                        if (!LiveEmailAuthenticationServerBridge.IsValidUsername(enteredUsername))
                        {
                            accountWindow.InfoText.Text = RczUiText.Get(RczStringKey.AccountUsernameRules);
                            return;
                        }

                        if (IsCreatorName(enteredUsername))
                        {
                            accountWindow.InfoText.Text = "Creator/dev usernames are fixed and cannot be created here.";
                            return;
                        }

                        if (!LiveEmailAuthenticationServerBridge.IsValidEmail(enteredEmail))
                        {
                            accountWindow.InfoText.Text = RczUiText.Get(RczStringKey.AccountEmailRequired);
                            return;
                        }

                        if (!LiveEmailAuthenticationServerBridge.IsValidPassword(enteredPassword))
                        {
                            accountWindow.InfoText.Text = "Password must be at least 8 letters or numbers and contain at least one letter.";
                            return;
                        }

                        setAccountOperationState(true, "Creating account...");
                        try
                        {
                            string registerResult = await RegisterAccountOnServer(enteredUsername, enteredEmail, enteredPassword, ObneBex.Services.Auth.LiveEmailAuthenticationServerBridge.AccountAgreementVersion, accountWindowCancellation.Token);

                            if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                            {
                                return;
                            }

                            // RegisterAccountOnServer returns "OK|" plus the server payload on
                            // success; anything else goes on to the "already exists" and error
                            // branches.
                            if (registerResult.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                            {
                                //
                                // STRICT VERIFY-FIRST LOGIN:
                                // A newly registered account cannot enter the login form even if the
                                // email/password are correct. The user must confirm the emailed code first.
                                // The server still rejects unverified direct-login attempts as a backup.
                                //
                                pendingUsername = CleanDisplayText(enteredUsername);
                                pendingEmail = CleanDisplayText(enteredEmail);

                                if (IsCreatorName(pendingUsername))
                                {
                                    username = pendingUsername;
                                    accountAuthority.SetRole(AccountRole.Admin);
                                    SaveAccountLoginSettings(pendingUsername, "", rememberAccountUsername, rememberAccountPassword);
                                    pendingAccountVerificationUsername = "";
                                    pendingAccountVerificationEmail = "";
                                    loginAccepted = true;
                                    accountWindow.DialogResult = true;
                                    accountWindow.Close();
                                    return;
                                }

                                pendingAccountVerificationUsername = pendingUsername;
                                pendingAccountVerificationEmail = pendingEmail;

                                routeToVerification(
                                    pendingUsername,
                                    pendingEmail,
                                    "Account created. A verification code was emailed. Unknown devices must pass the account email challenge before browsing, chat, presence, or renting. The action completes only after the server finishes committing the verification change you confirmed.");
                                return;
                            }

                            if (ContainsText(registerResult, "already exists"))
                            {
                                string serverUsernameForState =
                                    string.IsNullOrWhiteSpace(enteredUsername)
                                    ? accountWindow.CreateUsernameTextBox.Text
                                    : enteredUsername;

                                if (IsCreatorName(CleanDisplayText(serverUsernameForState)))
                                {
                                    accountWindow.InfoText.Text = "Creator/dev usernames are fixed and cannot be created or overwritten. Use LOGIN if this username is assigned to your account.";
                                    return;
                                }

                                bool canUpdateExistingAccount = await CanUpdateExistingUnverifiedAccount(
                                    serverUsernameForState,
                                    enteredEmail,
                                    accountWindowCancellation.Token);

                                if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                                {
                                    return;
                                }

                                if (canUpdateExistingAccount)
                                {
                                    bool deleted = await DeleteAccountOnServer(
                                        serverUsernameForState,
                                        accountWindowCancellation.Token);

                                    if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                                    {
                                        return;
                                    }

                                    if (!deleted)
                                    {
                                        accountWindow.InfoText.Text = "Unverified account found, but old account data could not be replaced. Try again or contact the admin/developer.";
                                        return;
                                    }

                                    string replaceResult = await RegisterAccountOnServer(enteredUsername, enteredEmail, enteredPassword, ObneBex.Services.Auth.LiveEmailAuthenticationServerBridge.AccountAgreementVersion, accountWindowCancellation.Token);

                                    if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                                    {
                                        return;
                                    }

                                    if (replaceResult.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                                    {
                                        pendingUsername = CleanDisplayText(enteredUsername);
                                        pendingEmail = CleanDisplayText(enteredEmail);

                                        if (IsCreatorName(pendingUsername))
                                        {
                                            username = pendingUsername;
                                            accountAuthority.SetRole(AccountRole.Admin);
                                            SaveAccountLoginSettings(pendingUsername, "", rememberAccountUsername, rememberAccountPassword);
                                            pendingAccountVerificationUsername = "";
                                            pendingAccountVerificationEmail = "";
                                            loginAccepted = true;
                                            accountWindow.DialogResult = true;
                                            accountWindow.Close();
                                            return;
                                        }

                                        pendingAccountVerificationUsername = pendingUsername;
                                        pendingAccountVerificationEmail = pendingEmail;

                                        routeToVerification(
                                            pendingUsername,
                                            pendingEmail,
                                            "Unverified account was replaced. A new verification code was emailed.");
                                    }
                                    else
                                    {
                                        accountWindow.InfoText.Text = string.IsNullOrWhiteSpace(replaceResult)
                                            ? "Could not replace this unverified account. Try again or contact the admin/developer."
                                            : replaceResult;
                                    }
                                }
                                else
                                {
                                    accountWindow.InfoText.Text = "This username is already registered and verified. Enter its real email and press LOGIN, or choose another username.";
                                }
                            }
                            else
                            {
                                accountWindow.InfoText.Text = string.IsNullOrWhiteSpace(registerResult)
                                    ? RczUiText.Get(RczStringKey.AccountServerUnavailable)
                                    : registerResult;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!accountWindowClosed && !accountWindowCancellation.IsCancellationRequested)
                            {
                                accountWindow.InfoText.Text = "Registration failed: " + ex.Message;
                            }
                        }
                        finally
                        {
                            if (!accountWindowClosed)
                            {
                                setAccountOperationState(false, "");
                            }
                        }
                    }
                    else if (currentMode == 2)
                    {
                        if (!LiveEmailAuthenticationServerBridge.EmailProofIsConfigured || !LiveEmailAuthenticationServerBridge.BackendIsConfigured)
                        {
                            accountCreationAgreementAccepted = false;
                            accountWindow.SetAccountCreationUnlocked(false);
                            accountWindow.InfoText.Text = LiveEmailAuthenticationServerBridge.EmailProofIsConfigured
                                ? RczUiText.Get(RczStringKey.AccountBackendUnavailable)
                                : RczUiText.Get(RczStringKey.AccountInputEmailProofUnavailable);
                            return;
                        }

                        if (string.IsNullOrWhiteSpace(enteredVerifyUsername) ||
                            string.IsNullOrWhiteSpace(enteredVerifyEmail) ||
                            string.IsNullOrWhiteSpace(enteredProofCode))
                        {
                            accountWindow.InfoText.Text = "Enter the username, email, and emailed verification code.";
                            return;
                        }

                        //
                        // Cmd-V uses Clipboard.SetText(), which is a normal copy. It must not touch or clear
                        // the Windows 11 Win+V clipboard-history list. This compact code panel lets users paste
                        // or manually retype the exact emailed digits when Win+V is not what they need.
                        //
                        LiveEmailAuthenticationServerBridge.VerificationPasswordInputDialog codeInputDialog =
                            new LiveEmailAuthenticationServerBridge.VerificationPasswordInputDialog(enteredProofCode);
                        codeInputDialog.Owner = accountWindow;

                        if (codeInputDialog.ShowDialog() != true)
                        {
                            accountWindow.InfoText.Text = codeInputDialog.CancelledByUser
                                ? "Verification-code entry cancelled. Press CONFIRM EMAIL when you are ready to enter the emailed code."
                                : "Verification-code entry could not be completed. Press CONFIRM EMAIL and try again.";
                            return;
                        }

                        enteredProofCode = codeInputDialog.VerificationCode;
                        accountWindow.VerificationCodeTextBox.Text = enteredProofCode;

                        setAccountOperationState(true, "Confirming email...");
                        try
                        {
                            string verifyResult = await LiveEmailAuthenticationServerBridge.VerifyRegisteredAccountAsync(enteredVerifyUsername, enteredProofCode, accountWindowCancellation.Token);

                            if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                            {
                                return;
                            }

                            if (LiveEmailAuthenticationServerBridge.ServerVerificationAccepted(verifyResult))
                            {
                                SetAccountEmailProofArtifact(LiveEmailAuthenticationServerBridge.GetLastVerificationSha256(), LiveEmailAuthenticationServerBridge.GetLastVerificationMillis());
                                //
                                // After verification, automatically log in using the local password already
                                // entered by the user during registration. This avoids asking for the same
                                // password twice and repeatedly forcing the Register/Login window to appear.
                                //
                                pendingAccountVerificationUsername = "";
                                pendingAccountVerificationEmail = "";

                                accountWindow.SetOperationActive(true, "Logging in...");
                                string verifiedLoginResult;
                                try
                                {
                                    verifiedLoginResult = await EnterVerifiedAccountAfterAuthoritativeVerification(
                                        enteredVerifyUsername,
                                        enteredPassword,
                                        accountWindowCancellation.Token);
                                }
                                finally
                                {
                                    if (!accountWindowClosed)
                                    {
                                        accountWindow.SetOperationActive(false);
                                    }
                                }
                                if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                                {
                                    return;
                                }
                                if (!string.IsNullOrWhiteSpace(verifiedLoginResult))
                                {
                                    accountWindow.InfoText.Text = verifiedLoginResult;
                                    return;
                                }

                                loginAccepted = true;
                                accountWindow.DialogResult = true;
                                accountWindow.Close();
                            }
                            else
                            {
                                accountWindow.InfoText.Text = LiveEmailAuthenticationServerBridge.GetUserFacingResultMessage(verifyResult);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!accountWindowClosed && !accountWindowCancellation.IsCancellationRequested)
                            {
                                accountWindow.InfoText.Text = "Email confirmation failed: " + ex.Message;
                            }
                        }
                        finally
                        {
                            if (!accountWindowClosed)
                            {
                                setAccountOperationState(false, "");
                            }
                        }
                    }
                    else
                    {
                        string typedUsername = LiveEmailAuthenticationServerBridge.NormalizeUsername(accountWindow.LoginUsernameTextBox.Text);
                        string typedPassword = accountWindow.LoginPasswordBox.Password ?? "";

                        if (string.IsNullOrWhiteSpace(typedUsername) || string.IsNullOrWhiteSpace(typedPassword))
                        {
                            accountWindow.InfoText.Text = "Username and password are required.";
                            return;
                        }

                        // A username other than the one the window was prepared for resets the
                        // pending state, so nothing of the earlier name is carried over, and the
                        // typed name goes on to the server like any other.
                        if (!string.Equals(typedUsername, pendingUsername, StringComparison.OrdinalIgnoreCase))
                        {
                            pendingUsername = typedUsername;
                            pendingEmail = "";
                            pendingPassword = "";
                            pendingAccountVerificationUsername = "";
                            pendingAccountVerificationEmail = "";
                        }

                        username = pendingUsername;
                        accountPassword = typedPassword;
                        if (IsCreatorName(username))
                        {
                            accountWindow.SetOperationActive(true, "Signing in...");
                            try
                            {
                                string creatorLoginResult = await TryLoginAccountOnServer(
                                    username,
                                    accountPassword,
                                    accountWindowCancellation.Token);

                                if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                                {
                                    return;
                                }

                                ProtectedAccountLoginResult creatorResult =
                                    ProtectedAccountLoginResult.Parse(creatorLoginResult);

                                if (creatorResult.Phase == ProtectedAccountLoginPhase.TwoFactorChallenge)
                                {
                                    string protectedCreatorPassword = accountPassword ?? string.Empty;
                                    accountPassword = "";
                                    userTwoFactorCorrelationId = creatorResult.CorrelationId;
                                    userTwoFactorChallengeExpiresUtc = creatorResult.ChallengeExpiresUtc;
                                    userTwoFactorMode = creatorResult.Mode;
                                    pendingAccountVerificationUsername = username;
                                    pendingAccountVerificationEmail = "";
                                    accountWindow.VerificationCodeTextBox.Text = "";
                                    accountWindow.LoginPasswordBox.Password = "";
                                    accountWindow.InfoText.Text = creatorResult.UserText;
                                    accountWindow.ShowMode(2);
                                    accountWindow.VerificationCodeStickyNoteImage.Visibility = Visibility.Collapsed;
                                    if (accountWindow.VerificationCodeSiblingControl != null) { accountWindow.VerificationCodeSiblingControl.Visibility = Visibility.Visible; }
                                    accountWindow.PrimaryButton.Content = "USE ONE-TIME CODE";
                                    accountWindow.SecondaryButton.Content = "USE RECOVERY CODE";
                                    accountWindow.CancelButton.Content = "CANCEL";
                                    accountWindow.VerificationCodeTextBox.Focus();
                                    currentMode = 2;
                                    return;
                                }

                                if (!creatorResult.IsSuccess)
                                {
                                    accountWindow.InfoText.Text = creatorLoginResult;
                                }
                                else
                                {
                                    accountWindow.InfoText.Text = "Creator password accepted. Enter your verified creator email to continue.";
                                    accountWindow.ShowMode(2);
                                    accountWindow.VerificationCodeStickyNoteImage.Visibility = Visibility.Collapsed;
                                    if (accountWindow.VerificationCodeSiblingControl != null) { accountWindow.VerificationCodeSiblingControl.Visibility = Visibility.Visible; }
                                    accountWindow.PrimaryButton.Content = "CONTINUE";
                                    accountWindow.SecondaryButton.Content = "RESEND";
                                    accountWindow.CancelButton.Content = "CANCEL";
                                    accountWindow.VerificationCodeTextBox.Focus();
                                    currentMode = 2;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (!accountWindowClosed && !accountWindowCancellation.IsCancellationRequested)
                                {
                                    accountWindow.InfoText.Text = "Creator login failed: " + ex.Message;
                                }
                            }
                            finally
                            {
                                if (!accountWindowClosed)
                                {
                                    setAccountOperationState(false, "");
                                }
                            }
                            return;
                        }

                        accountWindow.SetOperationActive(true, "Checking verified email proof...");
                        string accountLoginResult;
                        try
                        {
                            accountLoginResult = await EnsureEmailAuthenticatedLoginAndMarkAccepted(
                                username,
                                accountPassword,
                                accountWindowCancellation.Token);
                        }
                        finally
                        {
                            if (!accountWindowClosed)
                            {
                                accountWindow.SetOperationActive(false);
                            }
                        }

                        if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        bool emailGateSatisfiedByFreshProof = LiveEmailAuthenticationServerBridge.ServerVerificationRecentlyAccepted(
                            LiveEmailAuthenticationServerBridge.GetLastVerificationMillis()) &&
                            !LiveEmailAuthenticationServerBridge.IsPasswordChallengeResult(accountLoginResult);

                        /*
                         * EMAIL-AUTHORITATIVE LOGIN GATE ORDER
                         *
                         * Once the server has accepted a fresh per-login email proof, the account
                         * is usable. The password challenge is only a compatibility/fallback path.
                         * Do not ask for the same password twice right after email authentication.
                         */
                        if (string.Equals(accountLoginResult, "Login OK", StringComparison.OrdinalIgnoreCase) ||
                            emailGateSatisfiedByFreshProof)
                        {
                            try
                            {
                                accountWindow.SetOperationActive(true, "Publishing verified account cache...");
                                string emailCacheInput =
                                    "{\"username\":\"" + System.Security.SecurityElement.Escape(username) + "\"}";
                                string emailCacheResponse = await Task.Run(
                                    () => LiveEmailAuthenticationServerBridge.RunEmailAuthenticatedLoginOneShot(
                                        emailCacheInput,
                                        accountWindowCancellation.Token));
                                if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                                {
                                    return;
                                }
                                if (!emailCacheResponse.TrimStart().StartsWith("CACHESERVERED|", StringComparison.OrdinalIgnoreCase))
                                {
                                    accountWindow.InfoText.Text = "Login failed: the server could not cache the verified account record.";
                                    return;
                                }
                                accountWindow.SetOperationActive(true, "Applying account security state...");
                                string policyResult = await SyncLogin2FaKeepDevicePolicy(serverRequired: true, serverEnabled: false);
                                if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                                {
                                    return;
                                }
                                if (!string.IsNullOrWhiteSpace(policyResult))
                                {
                                    AddClientStatusMessage("Account security essentials could not be confirmed. Login was stopped before the session opened. " + policyResult);
                                    accountWindow.InfoText.Text = "Login failed: account security essentials could not be confirmed. Please try again.";
                                    return;
                                }

                                accountWindow.SetOperationActive(true, "Applying admin scope...");
                                string adminScopeResult = await SyncWindowsAdminLoginScope();
                                if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                                {
                                    return;
                                }
                                if (!string.IsNullOrWhiteSpace(adminScopeResult))
                                {
                                    AddClientStatusMessage("Admin login refused because its account-security scope could not be confirmed. " + adminScopeResult);
                                    accountWindow.InfoText.Text = "Login failed: admin login was refused because its account security could not be confirmed.";
                                    return;
                                }

                                serverAuthenticatedApplicationSession = true;
                                SaveAccountLoginSettings(
                                    username,
                                    rememberAccountPassword ? accountPassword : "",
                                    rememberAccountUsername,
                                    rememberAccountPassword);

                                loginAccepted = true;
                                accountWindow.DialogResult = true;
                                accountWindow.Close();
                            }
                            catch (Exception ex)
                            {
                                if (!accountWindowClosed && !accountWindowCancellation.IsCancellationRequested)
                                {
                                    accountWindow.InfoText.Text = "Login failed while applying account security: " + ex.Message;
                                }
                            }
                        }
                        else if (LiveEmailAuthenticationServerBridge.IsEmailAuthRequiredResult(accountLoginResult))
                        {
                            routeToVerification(
                                username,
                                "",
                                "Login needs a fresh verified email proof. Request a code, verify it, then login again.");
                        }
                        else if (LiveEmailAuthenticationServerBridge.IsPasswordChallengeResult(accountLoginResult))
                        {
                            //
                            // PASSWORD-FIRST 2FA FLOW:
                            // If the password is correct but no account 2FA Authenticator code
                            // was supplied, the server returns REQPRIVATE_PASSWORD. The second
                            // window is only for anti-phishing proof; it is not this second step.
                            //
                            currentMode = 2;
                            accountWindow.VerifyUsernameTextBox.Text = username;
                            accountWindow.VerifyEmailTextBox.Text = "";
                            accountWindow.VerificationCodeTextBox.Text = "";
                            accountWindow.ShowMode(2);
                            accountWindow.VerificationInputLabel.Text = RczUiText.Get(RczStringKey.AccountLabelPassword);
                            accountWindow.VerificationCodeStickyNoteImage.Visibility = Visibility.Visible;
                            if (accountWindow.VerificationCodeSiblingControl != null) { accountWindow.VerificationCodeSiblingControl.Visibility = Visibility.Collapsed; }
                            accountWindow.PrimaryButton.Content = "LOGIN";
                            accountWindow.SecondaryButton.Content = "BACK";
                            accountWindow.CancelButton.Content = "CANCEL";
                            accountWindow.InfoText.Text = "Device verified. Enter your password to continue.";
                            accountWindow.VerificationCodeTextBox.Focus();
                        }
                        else
                        {
                            accountWindow.InfoText.Text =
                                "Login failed: " +
                                (string.IsNullOrWhiteSpace(accountLoginResult)
                                ? "no secure login confirmation was received."
                                : accountLoginResult);
                        }
                    }
                };

                RoutedEventHandler emailProofSecondaryClick = async delegate
                {
                    if (accountOperationActive != 0)
                    {
                        return;
                    }

                    if (currentMode == 2)
                    {
                        string enteredVerifyUsername = accountWindow.VerifyUsernameTextBox.Text ?? "";
                        string enteredVerifyEmail = accountWindow.VerifyEmailTextBox.Text ?? "";

                        enteredVerifyUsername = (enteredVerifyUsername ?? "").Trim();
                        enteredVerifyEmail = (enteredVerifyEmail ?? "").Trim();

                        if (!LiveEmailAuthenticationServerBridge.IsValidUsername(enteredVerifyUsername))
                        {
                            accountWindow.InfoText.Text = "Enter the username first.";
                            return;
                        }

                        if (IsCreatorName(enteredVerifyUsername) && !LiveEmailAuthenticationServerBridge.IsValidEmail(enteredVerifyEmail))
                        {
                            accountWindow.InfoText.Text = "Enter the verified creator email before requesting a code.";
                            return;
                        }

                        if (!LiveEmailAuthenticationServerBridge.SecondaryEmailProofConfigured)
                        {
                            accountWindow.InfoText.Text = LiveEmailAuthenticationServerBridge.BackendIsConfigured
                                ? RczUiText.Get(RczStringKey.AccountSecondaryEmailProofUnavailable)
                                : RczUiText.Get(RczStringKey.AccountBackendUnavailable);
                            return;
                        }

                        if (LiveEmailAuthenticationServerBridge.EmailNeedsVerification(LiveEmailAuthenticationServerBridge.GetLastVerificationMillis()))
                        {
                            LiveEmailAuthenticationServerBridge.ClearServerVerificationState();
                        }

                        if (!LiveEmailAuthenticationServerBridge.AuthenticationThrottleAllows())
                        {
                            accountWindow.InfoText.Text = "Too many verification request attempts. Wait about a minute and try again.";
                            return;
                        }

                        setAccountOperationState(true, "Sending verification code...");
                        try
                        {
                            string resendResult = await ResendVerificationEmailOnServer(enteredVerifyUsername, null, accountWindowCancellation.Token);

                            if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                            {
                                return;
                            }

                            // As with registration, success is "OK|" plus the server payload.
                            if (resendResult.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                            {
                                LiveEmailAuthenticationServerBridge.ClearProofTimingForNewCode();
                                accountWindow.InfoText.Text = "A verification code has been sent. Open the same email address shown above, open the RCZ email, and copy the CODE over.";
                            }
                            else
                            {
                                accountWindow.InfoText.Text = string.IsNullOrWhiteSpace(resendResult)
                                    ? "Could not send a verification code. Try again."
                                    : resendResult;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!accountWindowClosed) { accountWindow.InfoText.Text = accountWindowCancellation.IsCancellationRequested ? "Verification-code resend cancelled." : "Code resend failed: " + ex.Message; }
                        }
                        finally
                        {
                            if (!accountWindowClosed)
                            {
                                setAccountOperationState(false, "");
                            }
                        }
                    }
                    else if (currentMode == 0)
                    {
                        //
                        // FORGOT PASSWORD:
                        // This does not reset or prove an existing password. It uses the same
                        // server-generated email OTP as verification/login and reveals a one-time
                        // writable field only after that exact code succeeds. The user then sets
                        // one new account-wide password that remains valid on every verified browser.
                        //
                        string typedUsername = LiveEmailAuthenticationServerBridge.NormalizeUsername(accountWindow.LoginUsernameTextBox.Text);

                        if (!LiveEmailAuthenticationServerBridge.IsValidUsername(typedUsername))
                        {
                            accountWindow.InfoText.Text = RczUiText.Get(RczStringKey.AccountForgotPasswordUsernameRequired);
                            return;
                        }

                        if (!LiveEmailAuthenticationServerBridge.EmailProofIsConfigured || !LiveEmailAuthenticationServerBridge.BackendIsConfigured)
                        {
                            accountWindow.InfoText.Text = LiveEmailAuthenticationServerBridge.EmailProofIsConfigured
                                ? RczUiText.Get(RczStringKey.AccountBackendUnavailable)
                                : RczUiText.Get(RczStringKey.AccountInputEmailProofUnavailable);
                            return;
                        }

                        if (!LiveEmailAuthenticationServerBridge.VerificationThrottleAllows())
                        {
                            accountWindow.InfoText.Text = "Too many reset-code attempts. Wait about a minute and try again.";
                            return;
                        }

                        pendingUsername = typedUsername;
                        accountWindow.SetOperationActive(true, "Sending reset code...");
                        try
                        {
                            string resetResult = await ResendVerificationEmailOnServer(pendingUsername,null, accountWindowCancellation.Token);

                            if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                            {
                                return;
                            }

                            if (resetResult.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                            {
                                routeToVerification(
                                    pendingUsername,
                                    "",
                                    "Reset code sent. After the emailed code is accepted, one global password can be set for this account on every verified browser.");
                                accountWindow.CreatePasswordBox.Password = "";
                            }
                            else
                            {
                                accountWindow.InfoText.Text = string.IsNullOrWhiteSpace(resetResult)
                                    ? RczUiText.Get(RczStringKey.AccountForgotPasswordSendFailed)
                                    : resetResult;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!accountWindowClosed) { accountWindow.InfoText.Text = accountWindowCancellation.IsCancellationRequested ? "Reset-code request cancelled." : "Forgot Password failed: " + ex.Message; }
                        }
                        finally
                        {
                            if (!accountWindowClosed)
                            {
                                setAccountOperationState(false, "");
                            }
                        }
                    }
                };

                // Cancel has four outcomes, checked in order: abandon a running request, step back
                // from recovery-code entry to login, cancel a pending confirmation on the server,
                // or close the window with DialogResult false. Each of the first two returns
                // before the later ones, so one click performs only one of them, apart from the
                // server cancel that precedes the final close.
                accountWindow.CancelButton.Click += async delegate
                {
                    // A running account request is abandoned: closing the window cancels its token.
                    if (accountOperationActive != 0)
                    {
                        accountWindow.Close();
                        return;
                    }

                    // Recovery-code entry is backed out to the login screen instead of closing the
                    // window. userTwoFactorMode is cleared first, so a later showMode(2) builds
                    // the ordinary code layout again.
                    if (userTwoFactorMode == "recovery" && currentMode == 2)
                    {
                        userTwoFactorMode = "";
                        accountWindow.VerificationCodeTextBox.Text = "";
                        accountWindow.InfoText.Text = RczUiText.Get(RczStringKey.AccountLookupEmailHelp);
                        accountWindow.PrimaryButton.Content = "CREATE ACCOUNT";
                        accountWindow.SecondaryButton.Content = "FORGOT PASSWORD";
                        accountWindow.CancelButton.Content = "CANCEL";
                        if (accountWindow.VerificationCodeSiblingControl != null) { accountWindow.VerificationCodeSiblingControl.Visibility = Visibility.Collapsed; }
                        showLogin();
                        return;
                    }

                    // With a two-factor correlation id pending in verify mode, a
                    // DELETEACCOUNT_CANCEL request is sent first. That helper sends nothing
                    // without a username, the id and a session token, and it swallows failures.
                    // The close below therefore still happens, unless the window was closed during
                    // the await.
                    if (currentMode == 2 && !string.IsNullOrWhiteSpace(userTwoFactorCorrelationId))
                    {
                        // The id is copied into a local before the await, so the request uses the
                        // value as it stood at click time.
                        string correlationId = userTwoFactorCorrelationId;
                        accountWindow.InfoText.Text = "Cancelling account-deletion confirmation...";
                        await CancelSecureAccountDeletionAsync(username, correlationId);

                        if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                        {
                            return;
                        }
                    }

                    // The token is cancelled before DialogResult is set, so any request still tied
                    // to this window sees cancellation. Setting DialogResult to false makes
                    // ShowDialog return, with loginAccepted still false.
                    accountWindowCancellation.Cancel();
                    accountWindow.DialogResult = false;
                    accountWindow.Close();
                };

                //
                // SHOW LOGIN MODE
                //
                void showLogin()
                {
                    // Local function that resets the window to login mode (0). The username field
                    // is refreshed from the main window's username box when that control exists.
                    // The login box itself is filled from pendingUsername, not from that field.
                    currentMode = 0;
                    if (UsernameTextBox != null)
                    {
                        username = CleanDisplayText(UsernameTextBox.Text);
                    }

                    // The kept password survives only if the login box still shows the pending
                    // username. Example: box "bob" and pending "alice" empties pendingPassword, so
                    // that password is not shown under another name. The comparison runs before
                    // the box is overwritten on the next line.
                    if (accountWindow.LoginUsernameTextBox.Text != pendingUsername)
                    {
                        pendingPassword = "";
                    }

                    accountWindow.LoginUsernameTextBox.Text = pendingUsername;
                    accountWindow.RememberUsernameCheckBox.IsChecked = rememberAccountUsername;
                    accountWindow.RememberPcCheckBox.IsChecked = rememberAccountPassword;
                    // The generic mode switch runs before the per-control visibility settings, so
                    // the login inputs and both remember checkboxes end up visible whatever
                    // ShowMode(0) does with them.
                    accountWindow.ShowMode(0);
                    accountWindow.LoginUsernameTextBox.Visibility = Visibility.Visible;
                    accountWindow.LoginUsernameLabel.Visibility = Visibility.Visible;
                    accountWindow.LoginPasswordBox.Visibility = Visibility.Visible;
                    accountWindow.LoginPasswordLabel.Visibility = Visibility.Visible;
                    accountWindow.RememberUsernameCheckBox.Visibility = Visibility.Visible;
                    accountWindow.RememberPcCheckBox.Visibility = Visibility.Visible;
                    // The default guidance replaces the info text only when it is empty or still
                    // starts with the "Enter the email" prompt. A message set by an earlier step,
                    // such as an error or a start message, stays visible.
                    if (accountWindow.InfoText.Text == "" || accountWindow.InfoText.Text.StartsWith("Enter the email"))
                    {
                        accountWindow.InfoText.Text = "Create this account with CREATE ACCOUNT first. The full User Agreement appears before registration; accepting it enables the required email and password fields. Creator logins use password 2FA.";
                    }
                    accountWindow.PrimaryButton.Content = "LOGIN";
                    accountWindow.SecondaryButton.Content = "CREATE ACCOUNT";
                    accountWindow.CancelButton.Content = "CANCEL";
                    accountWindow.VerificationCodeStickyNoteImage.Visibility = Visibility.Collapsed;
                    accountWindow.VerificationCodeSiblingControl.Visibility = Visibility.Collapsed;
                    // The password box is filled last, after the mode switch. It shows the kept
                    // pending password for the pending username, or nothing if the comparison
                    // above emptied it.
                    accountWindow.LoginPasswordBox.Password = pendingPassword;
                }

                //
                // SHOW MODE
                //
                showMode = (mode) =>
                {
                    // Sets the shared mode that the button handlers read. It then builds the
                    // layout for 1 (register) or 2 (verify); any other value goes to showLogin,
                    // which sets the mode to 0 again.
                    currentMode = mode;

                    if (mode == 1)
                    {
                        // Register mode starts with the agreement unaccepted. The create fields,
                        // the show-password box and the primary button are all disabled.
                        // BeginRegistrationAgreementReview opens the review, and it is skipped
                        // when the window has already closed.
                        accountCreationAgreementAccepted = false;

                        // The create-username box is prefilled from the current username, falling
                        // back to the remembered name when that is blank and remember-username is
                        // on. Email and password always start empty.
                        string suggested = CleanDisplayText(username);

                        if (string.IsNullOrWhiteSpace(suggested) && rememberAccountUsername)
                        {
                            suggested = rememberedAccountUsername;
                        }

                        accountWindow.CreateUsernameTextBox.Text = suggested;
                        accountWindow.CreateEmailTextBox.Text = "";
                        accountWindow.CreatePasswordBox.Password = "";
                        accountWindow.ShowMode(1);
                        accountWindow.CreateUsernameTextBox.Visibility = Visibility.Visible;
                        accountWindow.RegisterUsernameLabel.Visibility = Visibility.Visible;
                        accountWindow.CreateEmailTextBox.Visibility = Visibility.Visible;
                        accountWindow.RegisterEmailLabel.Visibility = Visibility.Visible;
                        accountWindow.ShowPasswordCheckBox.Visibility = Visibility.Visible;
                        accountWindow.HideAccountRegistered = false;
                        // This text asks the user to scroll the agreement to its end. It replaces
                        // any start message, but the caller writes startInfo after showMode
                        // returns.
                        accountWindow.InfoText.Text = "Review the User Agreement to continue. The agreement is longer than the window, and the Agree button stays locked until you scroll to the end.";
                        accountWindow.PrimaryButton.Content = "CREATE ACCOUNT";
                        accountWindow.SecondaryButton.Content = "BACK";
                        accountWindow.CancelButton.Content = "CANCEL"; accountWindow.SetAccountCreationUnlocked(false);
                        accountWindow.CreateUsernameTextBox.IsEnabled = false;
                        accountWindow.CreateEmailTextBox.IsEnabled = false;
                        accountWindow.CreatePasswordBox.IsEnabled = false;
                        accountWindow.ShowPasswordCheckBox.IsEnabled = false;
                        accountWindow.PrimaryButton.IsEnabled = false;
                        if (!accountWindowClosed)
                        {
                            accountWindow.BeginRegistrationAgreementReview();
                        }
                    }

                    else if (mode == 2)
                    {
                        // Verify mode fills from the pending username and email and clears any
                        // earlier code. Recovery mode (userTwoFactorMode "recovery") swaps in
                        // recovery wording and captions. In both variants the sibling control ends
                        // up visible, because the line after the branch sets it unconditionally.
                        accountWindow.VerifyUsernameTextBox.Text = pendingUsername;
                        accountWindow.VerifyEmailTextBox.Text = pendingEmail;
                        accountWindow.VerificationCodeTextBox.Text = "";
                        accountWindow.ShowMode(2);
                        accountWindow.InfoText.Text = "Enter the username, email, and emailed verification code.";
                        // These captions are the default for verify mode. The recovery branch
                        // below overwrites both when recovery codes are in use.
                        accountWindow.PrimaryButton.Content = "CONFIRM EMAIL"; accountWindow.SecondaryButton.Content = "RESEND CODE";
                        if (userTwoFactorMode == "recovery")
                        {
                            accountWindow.InfoText.Text = "Enter one stored recovery code exactly as issued. Each backup scratch code works once; suspicious fresh login alerts include a one-click sign-in-lockdown link.";
                            accountWindow.PrimaryButton.Content = "USE RECOVERY CODE";
                            accountWindow.SecondaryButton.Content = "ONE-TIME CODE";
                            accountWindow.CancelButton.Content = "CANCEL";
                            accountWindow.VerificationCodeStickyNoteImage.Visibility = Visibility.Collapsed;
                            if (accountWindow.VerificationCodeSiblingControl != null) { accountWindow.VerificationCodeSiblingControl.Visibility = Visibility.Visible; }
                        }
                        else
                        {
                            accountWindow.CancelButton.Content = "CANCEL";
                        }
                        if (accountWindow.VerificationCodeSiblingControl != null) { accountWindow.VerificationCodeSiblingControl.Visibility = Visibility.Visible; }
                    }

                    else
                    {
                        showLogin();
                    }
                };

                // Start mode defaults to login with no extra message. The checks below may move it
                // to verify (2) and supply a message that is shown after showMode has run.
                int startMode = 0;
                string startInfo = "";

                // A remembered pending verification for a non-creator name opens verify mode
                // directly, with no server call. Creator names are excluded here and fall to the
                // next branch, where they also skip the status query.
                if (!string.IsNullOrWhiteSpace(pendingAccountVerificationUsername) && !IsCreatorName(pendingAccountVerificationUsername))
                {
                    pendingUsername = CleanDisplayText(pendingAccountVerificationUsername);
                    pendingEmail = CleanDisplayText(pendingAccountVerificationEmail);
                    startMode = 2;
                    startInfo = "This account still needs email verification. Enter the newest code, or press RESEND CODE for a fresh one.";
                }
                else if (!string.IsNullOrWhiteSpace(pendingUsername))
                {
                    // Creator names go straight to login with a password prompt and no
                    // ACCOUNTSTATUS query.
                    if (IsCreatorName(pendingUsername))
                    {
                        startMode = 0;
                        startInfo = "Enter your password to sign in.";
                    }
                    else
                    {
                        // The busy state and text are set around the status query. The finally
                        // clears busy on every path, including the early return when the window
                        // was closed.
                        accountWindow.SetOperationActive(true);
                        accountWindow.InfoText.Text = "Checking account status...";

                        try
                        {
                            // GetAccountStatusOnServer catches its own exceptions and returns a
                            // status line such as "CANCELLED||||..." instead. A failed query is
                            // therefore handled by the branches below as an unrecognised state.
                            string accountStatusResult = await GetAccountStatusOnServer(pendingUsername, accountWindowCancellation.Token);

                            // If the window was closed or cancelled during the query, the method
                            // returns false without ever showing the dialog.
                            if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested)
                            {
                                return false;
                            }

                            // Fields are positional: state|username|email|error.
                            // "UNVERIFIED|Bob|e|" splits into state UNVERIFIED, server name Bob,
                            // email e and an empty error. Missing fields fall back to the pending
                            // username, an empty email or an empty error. A byte-order mark in
                            // front of the state is stripped.
                            string[] accountStatusParts = accountStatusResult.Split('|');
                            string accountState = accountStatusParts.Length >= 1 ? accountStatusParts[0].TrimStart('\uFEFF') : "ERROR";
                            string serverUsername = accountStatusParts.Length >= 2 ? CleanDisplayText(accountStatusParts[1]) : pendingUsername;
                            string serverEmail = accountStatusParts.Length >= 3 ? CleanDisplayText(accountStatusParts[2]) : "";
                            string serverError = accountStatusParts.Length >= 4 ? accountStatusParts[3] : "";

                            // MISSING keeps login mode and points the user to CREATE ACCOUNT. No
                            // pending state is changed.
                            if (string.Equals(accountState, "MISSING", StringComparison.OrdinalIgnoreCase))
                            {
                                startMode = 0;
                                startInfo = "No account was found for this username. Press CREATE ACCOUNT. The full User Agreement appears first; registration fields remain locked until you accept it.";
                            }
                            else if (string.Equals(accountState, "UNVERIFIED", StringComparison.OrdinalIgnoreCase))
                            {
                                //
                                // Do not send an email from an ordinary login-page status check.
                                // Sending a verification email is sensitive: it can reveal account/email state and can annoy the real user.
                                // The user must first prove possession of the username/password by using RESEND CODE/CONFIRM EMAIL.
                                //
                                startMode = 2;
                                // The server's name replaces the pending one only when it is
                                // non-blank. Name and email are also stored as the pending
                                // verification, so the next call of this method opens verify mode
                                // straight away through the check near its top.
                                pendingUsername = string.IsNullOrWhiteSpace(serverUsername) ? pendingUsername : serverUsername;
                                pendingEmail = serverEmail;
                                pendingAccountVerificationUsername = pendingUsername;
                                pendingAccountVerificationEmail = pendingEmail;
                                // No verification email is sent here. The user has to press RESEND
                                // CODE or enter an existing code.
                                startInfo = "This account was created but not verified. Enter the email code or press RESEND CODE.";
                            }
                            else if (string.Equals(accountState, "VERIFIED", StringComparison.OrdinalIgnoreCase))
                            {
                                // VERIFIED clears any stale pending verification, so the next
                                // window does not reopen verify mode for this account.
                                startMode = 0;
                                pendingUsername = string.IsNullOrWhiteSpace(serverUsername) ? pendingUsername : serverUsername;
                                pendingEmail = serverEmail;
                                pendingAccountVerificationUsername = "";
                                pendingAccountVerificationEmail = "";
                                startInfo = "Account found. Enter your password to sign in.";
                            }
                            else
                            {
                                // Any other state keeps login mode and shows the error field when
                                // it has text, or a generic message otherwise.
                                startInfo = string.IsNullOrWhiteSpace(serverError)
                                    ? "Could not check account status. Enter your password or create an account."
                                    : serverError;
                            }
                        }
                        finally
                        {
                            if (!accountWindowClosed)
                            {
                                accountWindow.SetOperationActive(false);
                            }
                        }
                    }
                }

                // The first layout is built only now, after every delegate exists and the start
                // mode is known. startInfo is applied after it because showMode writes its own
                // info text, which would otherwise overwrite the start message.
                showMode(startMode);

                if (!string.IsNullOrWhiteSpace(startInfo))
                {
                    accountWindow.InfoText.Text = startInfo;
                }

                // ShowDialog blocks this method until the window closes while the UI keeps
                // processing events. loginAccepted is read only after whichever handler or close
                // has set it.
                accountWindow.ShowDialog();

                return loginAccepted;
            }
            catch (Exception ex)
            {
                // A failure while building or showing the window is reported through
                // AddSystemMessage rather than AppLogger, and counts as a refused login.
                AddSystemMessage("Account login window failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a bold label of font size 12. Its magenta base colour passes through
        /// RczSkinManager.AdaptColor, so the final colour depends on the active skin.
        /// </summary>
        private TextBlock CreateAccountLabel(string text)
        {
            TextBlock label = new TextBlock();
            label.Text = text;
            label.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(238, 108, 255)));
            label.FontSize = 12;
            label.FontWeight = FontWeights.Bold;
            return label;
        }

        /// <summary>
        /// Builds a dark text box with a background alpha of 242 out of 255, a cyan border and
        /// caret, and a pink selection brush. The focus style comes from the application resource
        /// "RczKeyboardFocusVisualStyle". It becomes null when there is no Application or the key
        /// is missing, because TryFindResource returns null and the as cast passes null through.
        /// </summary>
        private TextBox CreateAccountTextBox()
        {
            TextBox box = new TextBox();
            box.Height = 40;
            box.Margin = new Thickness(0, 4, 0, 12);
            box.Padding = new Thickness(9, 4, 9, 4);
            box.FontFamily = new FontFamily("Segoe UI");
            box.FontSize = 13;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.FocusVisualStyle = Application.Current?.TryFindResource("RczKeyboardFocusVisualStyle") as System.Windows.Style;
            box.Background = new SolidColorBrush(Color.FromArgb(242, 10, 17, 24));
            box.Foreground = new SolidColorBrush(Color.FromRgb(242, 255, 255));
            box.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 78, 239, 255));
            box.BorderThickness = new Thickness(2.5);
            box.CaretBrush = new SolidColorBrush(Color.FromRgb(0, 239, 255));
            box.SelectionBrush = new SolidColorBrush(Color.FromRgb(255, 24, 142));
            return box;
        }

        /// <summary>
        /// Sets the same size, spacing, font, colours and focus style as CreateAccountTextBox, so
        /// password and text inputs match side by side. The only difference is that no selection
        /// brush is set.
        /// </summary>
        private PasswordBox CreateAccountPasswordBox()
        {
            PasswordBox box = new PasswordBox();
            box.Height = 40;
            box.Margin = new Thickness(0, 4, 0, 12);
            box.Padding = new Thickness(9, 4, 9, 4);
            box.FontFamily = new FontFamily("Segoe UI");
            box.FontSize = 13;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.FocusVisualStyle = Application.Current?.TryFindResource("RczKeyboardFocusVisualStyle") as System.Windows.Style;
            box.Background = new SolidColorBrush(Color.FromArgb(242, 10, 17, 24));
            box.Foreground = new SolidColorBrush(Color.FromRgb(242, 255, 255));
            box.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 78, 239, 255));
            box.BorderThickness = new Thickness(2.5);
            box.CaretBrush = new SolidColorBrush(Color.FromRgb(0, 239, 255));
            return box;
        }

        /// <summary>
        /// SetResourceReference ties the style dynamically to "RczPrimaryButtonStyle", so the
        /// button picks up changes to that resource. Properties set locally above take precedence
        /// over that style's setters.
        /// </summary>
        private Button CreateAccountWindowButton(string text)
        {
            Button button = new Button();
            button.Content = text;
            button.Height = 30;
            button.FontFamily = new FontFamily("Segoe UI");
            button.FontWeight = FontWeights.SemiBold;
            button.Padding = new Thickness(10, 3, 10, 3);
            button.Cursor = Cursors.Hand;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            button.SetResourceReference(FrameworkElement.StyleProperty, "RczPrimaryButtonStyle");
            return button;
        }

        //
        // SERVER ACCOUNT HELPERS
        //
        // REGISTER|username|email|password|agreementVersion|AGREE -> REGISTEROK|... or REGISTERERR|...
        // NOTE: email is required so a verification code can be sent.
        // RESENDVERIFY|username|email -> RESENDOK|... or RESENDERR|...
        // ACCOUNTSTATUS|username -> ACCOUNTSTATUS|MISSING/UNVERIFIED/VERIFIED|username|email|error
        //
        private async Task<string> GetAccountStatusOnServer(string statusUsername, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // Sends one ACCOUNTSTATUS line on the configured text port and reads one reply
                // line. The username is cleaned with CleanNetworkText first, and the token lets
                // the account window abandon the query.
                string response = await TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                    EndpointConfigurationService.Current.ServerAddress,
                    EndpointConfigurationService.Current.TextPort,
                    "ACCOUNTSTATUS|" + CleanNetworkText(statusUsername),
                    10000,
                    15000,
                    cancellationToken);

                // Each non-success path returns a status word followed by four pipes, so the
                // caller's split always yields a state in field 0, whatever happened.
                if (string.IsNullOrWhiteSpace(response))
                {
                    return "ERROR||||No response from server while checking account status.";
                }

                // A leading byte-order mark is stripped before the prefix test. Without this, a
                // reply starting with U+FEFF would not match "ACCOUNTSTATUS|" and would be
                // reported as an error.
                response = response.TrimStart('\uFEFF');

                if (response.StartsWith("ACCOUNTSTATUS|", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the prefix is removed: "ACCOUNTSTATUS|VERIFIED|Bob|e|" returns
                    // "VERIFIED|Bob|e|".
                    return response.Substring("ACCOUNTSTATUS|".Length);
                }

                return "ERROR||||" + response;
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a CANCELLED status line instead of propagating as an
                // exception. Timeouts and other failures become ERROR lines carrying the exception
                // message.
                return "CANCELLED||||Account status check cancelled.";
            }
            catch (TimeoutException ex)
            {
                return "ERROR||||" + ex.Message + " while checking account status.";
            }
            catch (Exception ex)
            {
                return "ERROR||||" + ex.Message;
            }
        }


        private async Task<string> RegisterAccountOnServer(string registerUsername, string registerEmail, string registerPassword, string agreementVersion, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // Builds "REGISTER|name|email|password|version|AGREE". Each value goes through
                // CleanNetworkText before it is joined with the pipe delimiter, and the literal
                // AGREE closes the line.
                string response = await TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                    EndpointConfigurationService.Current.ServerAddress,
                    EndpointConfigurationService.Current.TextPort,
                    "REGISTER|" +
                    CleanNetworkText(registerUsername) + "|" +
                    CleanNetworkText(registerEmail) + "|" +
                    CleanNetworkText(registerPassword) + "|" +
                    CleanNetworkText(agreementVersion) + "|AGREE",
                    10000,
                    30000,
                    cancellationToken);

                // A blank reply becomes a plain message rather than an "OK|" result, so it reaches
                // the caller's error path.
                if (string.IsNullOrWhiteSpace(response))
                {
                    return "No response from server.";
                }

                // Translates the protocol. "REGISTEROK|x" becomes "OK|x", the only form treated as
                // success. "REGISTERERR|Username already exists" becomes the bare "Username
                // already exists". Any other reply is returned as it stands.
                if (response.StartsWith("REGISTEROK|", StringComparison.OrdinalIgnoreCase))
                {
                    return "OK|" + response.Substring("REGISTEROK|".Length);
                }

                if (response.StartsWith("REGISTERERR|", StringComparison.OrdinalIgnoreCase))
                {
                    return response.Substring("REGISTERERR|".Length);
                }

                return response;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, timeouts and other exceptions are all returned as message text, so
                // this method hands its failures to the caller as strings rather than exceptions.
                return "Account creation cancelled.";
            }
            catch (TimeoutException ex)
            {
                return ex.Message + " while creating account.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private async Task<string> ResendVerificationEmailOnServer(string resendUsername, string resendEmail, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // Sends "RESENDVERIFY|name|email" with both values cleaned by CleanNetworkText,
                // and reads a single reply line, honouring the caller's token.
                string response = await TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                    EndpointConfigurationService.Current.ServerAddress,
                    EndpointConfigurationService.Current.TextPort,
                    "RESENDVERIFY|" + CleanNetworkText(resendUsername) + "|" + CleanNetworkText(resendEmail),
                    10000,
                    30000,
                    cancellationToken);

                if (string.IsNullOrWhiteSpace(response))
                {
                    return "No response from server.";
                }

                // Same mapping as RegisterAccountOnServer: "RESENDOK|x" becomes "OK|x",
                // "RESENDERR|msg" becomes "msg", and any other reply is returned unchanged. Blank
                // replies and exceptions become message text further up and down.
                if (response.StartsWith("RESENDOK|", StringComparison.OrdinalIgnoreCase))
                {
                    return "OK|" + response.Substring("RESENDOK|".Length);
                }

                if (response.StartsWith("RESENDERR|", StringComparison.OrdinalIgnoreCase))
                {
                    return response.Substring("RESENDERR|".Length);
                }

                return response;
            }
            catch (OperationCanceledException)
            {
                return "Verification-code resend cancelled.";
            }
            catch (TimeoutException ex)
            {
                return ex.Message + " while resending verification code.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private async Task<string> SendSecureAccountDeletionRequestAsync(string requestLine)
        {
            try
            {
                // Uses CancellationToken.None, so closing the account window does not interrupt a
                // deletion request, or a deletion cancel, once it has been sent.
                string response = await TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                    EndpointConfigurationService.Current.ServerAddress,
                    EndpointConfigurationService.Current.TextPort,
                    requestLine,
                    10000,
                    15000,
                    CancellationToken.None);

                // Each failure comes back with the DELETEERR| prefix, so callers can read every
                // outcome as a DELETE-prefixed line. The texts say that no account changes were
                // made.
                if (string.IsNullOrWhiteSpace(response))
                {
                    return "DELETEERR|No response from the server. No account changes were made.";
                }

                // The byte-order mark and surrounding whitespace are removed before any prefix
                // test.
                response = response.TrimStart('\uFEFF').Trim();

                // JOINERR and TOKENERR replies are rewritten into DELETEERR messages. The server's
                // text is pulled out first so it can be checked for invalid-request wording.
                if (response.StartsWith("JOINERR|", StringComparison.OrdinalIgnoreCase) ||
                    response.StartsWith("TOKENERR|", StringComparison.OrdinalIgnoreCase))
                {
                    string rawServerMessage = GetSecureDeleteResponseMessage(response, "The server did not recognize the secure deletion request.");

                    /*
                     * COMPATIBILITY NOTICE:
                     * Older servers do not recognize the encrypted HELP and deletion verbs.
                     * Keep that message on the deletion form instead of allowing it to land
                     * beneath the login/register modal after the delete window closes.
                     */
                    if (rawServerMessage.IndexOf("Invalid connection request", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        rawServerMessage.IndexOf("Invalid join request", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        rawServerMessage.IndexOf("Invalid connection", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return "DELETEERR|Secure account deletion is not available on the currently running server. The matching server security update must be deployed before deletion can continue. No account changes were made.";
                    }

                    // For any other JOINERR or TOKENERR text, the server's message is embedded
                    // inside the DELETEERR line.
                    return "DELETEERR|The server rejected the secure deletion session: " + rawServerMessage + " No account changes were made.";
                }

                // A reply that does not start with DELETE is replaced by a generic DELETEERR line.
                // Only DELETE-prefixed replies reach the caller unchanged.
                if (!response.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    return "DELETEERR|The server returned an unsupported secure deletion response. No account changes were made.";
                }

                return response;
            }
            catch (TimeoutException ex)
            {
                // Timeouts and other failures are logged with their exception and returned as
                // fixed text, so only the logged copy keeps the exception detail.
                AppLogger.Error("Secure account deletion request timed out.", ex);
                return "DELETEERR|The secure deletion request timed out. No account changes were made.";
            }
            catch (Exception ex)
            {
                AppLogger.Error("Secure account deletion request failed.", ex);
                return "DELETEERR|The secure deletion request could not be completed safely. No account changes were made.";
            }
        }

        private string GetSecureDeleteResponseMessage(string response, string fallback)
        {
            // Returns the text after the first pipe of the cleaned response. It falls back to the
            // whole cleaned text when nothing follows that pipe, and to the supplied fallback when
            // the cleaned text is blank.
            string cleaned = CleanDisplayText(response ?? "");
            int pipe = cleaned.IndexOf('|');

            // The pipe must not be the last character. "DELETEERR|" has nothing after it and falls
            // through to returning "DELETEERR|" itself.
            if (pipe >= 0 && pipe + 1 < cleaned.Length)
            {
                string remainder = cleaned.Substring(pipe + 1);
                int trailingPipe = remainder.LastIndexOf('|');

                /*
                 * Structured responses include an email-proof outcome as the final pipe field.
                 * Remove only that known trailing transport field; do not remove ordinary text
                 * punctuation such as the "|" used by specialized server approval messages.
                 */
                if (trailingPipe > 0 && response != null &&
                    (response.StartsWith("DELETE2FA_RETRY|", StringComparison.OrdinalIgnoreCase) ||
                     response.StartsWith("DELETEEMAIL_RETRY|", StringComparison.OrdinalIgnoreCase)))
                {
                    // Example, assuming cleaning keeps the pipes: "DELETE2FA_RETRY|Code
                    // expired|FAIL" gives the remainder "Code expired|FAIL", and the last-pipe cut
                    // leaves "Code expired". "DELETEERR|a|b" keeps "a|b", because only the two
                    // retry prefixes are cut. The prefix test reads the raw response, while the
                    // cut position comes from the cleaned text.
                    remainder = remainder.Substring(0, trailingPipe);
                }

                if (!string.IsNullOrWhiteSpace(remainder))
                {
                    return remainder;
                }
            }

            return !string.IsNullOrWhiteSpace(cleaned) ? cleaned : fallback;
        }

        private async Task CancelSecureAccountDeletionAsync(string deleteUsername, string correlationId)
        {
            // Nothing is sent unless the username, the correlation id and the current session
            // token are all non-blank, since the request line carries all three.
            if (string.IsNullOrWhiteSpace(deleteUsername) ||
                string.IsNullOrWhiteSpace(correlationId) ||
                string.IsNullOrWhiteSpace(accountSessionToken))
            {
                return;
            }

            try
            {
                // Sends "DELETEACCOUNT_CANCEL|user|token|id" and ignores the reply. The helper
                // already turns request failures into DELETEERR text, so this catch only sees
                // exceptions raised outside that helper's own handling.
                await SendSecureAccountDeletionRequestAsync(
                    "DELETEACCOUNT_CANCEL|" + CleanNetworkText(deleteUsername) + "|" +
                    CleanNetworkText(accountSessionToken) + "|" + CleanNetworkText(correlationId));
            }
            catch (Exception ex)
            {
                AppLogger.Error("CancelSecureAccountDeletionAsync failed.", ex);
            }
        }

        private void DeleteLocalAccountLoginMemory()
        {
            try
            {
                // Goes further than ClearAccountLoginSession. Besides the in-memory sign-out, it
                // turns off both remember options, erases the remembered username and token, drops
                // the server-authenticated flag and the creator and host flags, closes the header
                // user menus and finally purges the credential store.
                serverAuthenticatedApplicationSession = false;
                rememberAccountUsername = false;
                rememberAccountPassword = false;
                rememberedAccountUsername = "";
                rememberedAccountToken = "";
                rememberedAccountTokenExpiresUtc = "";
                ClearTransientAccountPassword("local account memory deletion");
                accountSession.ResetForSignOut();
                accountIdentity.Reset();
                accountAuthority.ResetForSignOut();
                ClearProtectedSessionPassword("account permanently deleted");
                ClearProtectedCreatorSessionPassword("account permanently deleted");
                ClearCreatorElevationSession("account permanently deleted");
                userTwoFactorCorrelationId = string.Empty;
                userTwoFactorChallengeExpiresUtc = string.Empty;
                userTwoFactorMode = string.Empty;
                currentUserIsCreator = false;
                currentUserIsPrivateRoomHost = false;

                // The named context menu and the menu button's own ContextMenu are closed
                // separately, each only if it exists.
                if (HeaderUserContextMenu != null)
                {
                    HeaderUserContextMenu.IsOpen = false;
                }

                if (HeaderUserMenuButton != null && HeaderUserMenuButton.ContextMenu != null)
                {
                    HeaderUserMenuButton.ContextMenu.IsOpen = false;
                }

                // The purge runs last. A throw in any earlier step is logged and leaves the stored
                // credentials in place.
                GetAccountCredentialStore().Purge();
            }
            catch (Exception ex)
            {
                AppLogger.Error("DeleteLocalAccountLoginMemory failed.", ex);
            }
        }

        private bool HasUsablePrivateRoomSessionToken()
        {
            try
            {
                // Three outcomes: no token gives false; a token with no recorded expiry gives true
                // and is treated as non-expiring; otherwise the result is true only while
                // IsSavedTokenExpired reports it has not expired. Exceptions are logged and count
                // as unusable.
                if (string.IsNullOrWhiteSpace(accountSessionToken))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(accountSessionExpiresUtc))
                {
                    return true;
                }

                return !IsSavedTokenExpired(accountSessionExpiresUtc);
            }
            catch (Exception ex)
            {
                AppLogger.Error("HasUsablePrivateRoomSessionToken failed.", ex);
                return false;
            }
        }

        private void SendPrivateRoomJoinAfterAuth()
        {
            try
            {
                // The session object decides whether to mark the post-auth join as sent, given
                // whether this window is a private-room instance, private rooms are enabled and a
                // writer exists. The status message is added only when it reports that it did.
                if (accountSession.TryMarkPrivateRoomJoinAfterAuthSent(isPrivateRoomWindowInstance, privateRoomEnabled, writer != null))
                {
                    AddSystemMessage("Private account auth accepted. Waiting for room confirmation...");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SendPrivateRoomJoinAfterAuth failed.", ex);
            }
        }

        /*
         * PRIVATE-ROOM AUTH RETRY:
         *
         * Retries the private-room sign-in with the current secure session token,
         * or with the in-memory password when the token is no longer usable.
         */
        private async Task RetryPrivateRoomAuthAfterJoinErrorAsync()
        {
            try
            {
                // A retry can use either a usable session token or an in-memory password. That
                // result, the window kind and the presence of a writer go to the session, which
                // may refuse the retry.
                bool canRetryAuth = HasUsablePrivateRoomSessionToken() || !string.IsNullOrWhiteSpace(accountPassword);
                if (!accountSession.TryBeginPrivateRoomAuthRetry(isPrivateRoomWindowInstance, writer != null, canRetryAuth))
                {
                    return;
                }
                // The username, room and private-room password are cleaned once and reused in
                // whichever packet is sent.
                string cleanUsername = CleanNetworkText(username);
                string room = CleanNetworkText(roomName);
                // Private rooms append "|PRIVATE|password". For user alice, token tok, room Lobby
                // and password pw, the packet is "TOKEN_LOGIN|alice|tok|Lobby|PRIVATE|pw". A
                // public room sends no suffix.
                string privateSuffix = privateRoomEnabled ? "|PRIVATE|" + CleanNetworkText(privateRoomPassword) : "";
                // The token is preferred over the password. accountLoginUsingSavedToken is set to
                // match the credential actually sent in each branch.
                if (HasUsablePrivateRoomSessionToken())
                {
                    AddClientStatusMessage("Retrying private room with current secure session.");
                    accountLoginUsingSavedToken = true;
                    await SendCurrentServerPacketAsync("TOKEN_LOGIN|" + cleanUsername + "|" + CleanNetworkText(accountSessionToken) + "|" + room + privateSuffix);
                    return;
                }
                if (!string.IsNullOrWhiteSpace(accountPassword))
                {
                    AddClientStatusMessage("Refreshing private-room authentication from the current session.");
                    accountLoginUsingSavedToken = false;
                    // Falls back to a full LOGIN with the in-memory password when the token is
                    // missing or expired.
                    await SendCurrentServerPacketAsync("LOGIN|" + cleanUsername + "|" + CleanNetworkText(accountPassword) + "|" + room + privateSuffix);
                    return;
                }
                // Reached when neither credential is usable at send time, so no packet goes out.
                AddSystemMessage("Private room cannot retry auth: expired token and no copied password session.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("RetryPrivateRoomAuthAfterJoinErrorAsync failed.", ex);
            }
        }

        private async void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            // async void because this is a WPF click handler. The click sound plays before the
            // options window is awaited.
            PlayButtonClickSound();
            await ShowAccountOptionsWindow();
        }
    }
}

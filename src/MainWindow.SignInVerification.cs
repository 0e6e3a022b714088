/*
 * Handles the two buttons of the account window, with each branch chosen by currentMode: 0 is
 * sign-in, 1 is account creation and any other value is email verification. Both handlers share
 * accountOperationActive, which is claimed with Interlocked so that only one account operation
 * runs at a time, and both release it in finally. Server replies are pipe-separated strings,
 * either "OK|message" or a status code followed by fields. After every await, the handlers stop if
 * the account window has closed or its cancellation token has fired. Sign-in does not contact the
 * login endpoint itself: it stores the credentials and remember settings, sets the session phase
 * to AuthenticatingPassword and closes the account window.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using ObneBex.Services;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The primary button of the account window. It validates the fields of the current mode,
        /// makes at most two server calls, and either changes mode, shows an error or accepts the
        /// sign-in.
        /// </summary>
        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            // The flag moves from 0 to 1 only if it was 0, so a click during another operation
            // returns silently. This return comes before the try, so it cannot clear the other
            // operation's flag.
            if (Interlocked.CompareExchange(ref accountOperationActive, 1, 0) != 0) return;
            try
            {
                if (currentMode == 0)
                {
                    string username = NormalizeCreatorLoginName(accountWindow.LoginUsernameTextBox.Text),
                           password = accountWindow.LoginPasswordBox.Password ?? "";
                    // When normalizing changed the name, the text box is rewritten so that the
                    // user sees the name that will be used.
                    if (!string.Equals(CleanDisplayText(accountWindow.LoginUsernameTextBox.Text), username, StringComparison.Ordinal))
                        accountWindow.LoginUsernameTextBox.Text = username;
                    // The rate limit is checked before the empty-field checks, so a limited user
                    // gets no field prompts.
                    if (IsAccountLoginRateLimited()) return;
                    if (string.IsNullOrWhiteSpace(username))
                    { RczMessageBox.Show("Enter your username.", "Missing Username"); return; }
                    if (string.IsNullOrWhiteSpace(password))
                    { RczMessageBox.Show("Enter your password.", "Missing Password"); return; }


                    // Preflight to avoid wasting a password attempt on an
                    // unverified account. Infrastructure failures are non-blocking;
                    // the authoritative LOGIN below still enforces verification.
                    if (!IsCreatorName(username))
                    {
                        setAccountOperationState(true, "Checking account verification status...");
                        string statusResult = await GetAccountStatusOnServer(username, accountWindowCancellation.Token);
                        if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested) return;
                        // The first field has a leading BOM trimmed. For example,
                        // "UNVERIFIED|user1|u@x" gives code UNVERIFIED, user user1 and email u@x.
                        // An empty reply splits into one empty field, so the code is "" and the
                        // handler takes the non-blocking branch below.
                        string[] statusParts = statusResult.Split('|');
                        string statusCode = statusParts.Length > 0 ? statusParts[0].TrimStart('\uFEFF') : "ERROR";
                        if (string.Equals(statusCode, "UNVERIFIED", StringComparison.OrdinalIgnoreCase))
                        {
                            // A missing or blank user field falls back to the typed username, and
                            // a missing email becomes empty.
                            string verifiedUser = statusParts.Length > 1 ? CleanDisplayText(statusParts[1]) : username;
                            string verifiedEmail = statusParts.Length > 2 ? CleanDisplayText(statusParts[2]) : string.Empty;
                            // The password is kept in pendingPassword, and the password box is
                            // cleared before switching to verification.
                            pendingPassword = password;
                            accountWindow.LoginPasswordBox.Clear();
                            routeToVerification(string.IsNullOrWhiteSpace(verifiedUser) ? username : verifiedUser,
                                verifiedEmail,
                                "Email verification is required before sign-in. Enter the code sent to your email, or press RESEND CODE.");
                            return;
                        }
                        // A MISSING account stops here without storing any credentials.
                        if (string.Equals(statusCode, "MISSING", StringComparison.OrdinalIgnoreCase))
                        {
                            accountWindow.LoginPasswordBox.Clear();
                            accountWindow.InfoText.Text = "That account was not found. Check the username, or create an account.";
                            AppLogger.Warn("Professional login preflight rejected a missing account before LOGIN. User=" + CleanDisplayText(username));
                            return;
                        }
                        // Any code other than VERIFIED, including ERROR and empty, only logs a
                        // warning and shows a notice before sign-in continues.
                        if (!string.Equals(statusCode, "VERIFIED", StringComparison.OrdinalIgnoreCase))
                        {
                            AppLogger.Warn("Account-status preflight returned " + statusCode + "; continuing to authoritative LOGIN instead of blocking sign-in.");
                            accountWindow.InfoText.Text = "Account pre-check was unavailable. Continuing secure sign-in...";
                        }
                        else
                        {
                            AppLogger.Info("Account-status preflight verified; continuing to authoritative LOGIN.");
                        }
                    }

                    pendingAccountVerificationUsername = string.Empty;
                    pendingAccountVerificationEmail = string.Empty;
                    this.username = username;
                    accountPassword = password;
                    // Non-creator passwords are kept in protected form through
                    // AuthService.Protect. Creator names store an empty value and have their
                    // creator flags reset, so creator status has to be established again.
                    protectedSessionPassword = IsCreatorName(username) ? string.Empty : AuthService.Protect(password);
                    if (IsCreatorName(username))
                    {
                        protectedCreatorSessionPassword = string.Empty;
                        creatorLoginAttemptPending = true;
                        creatorVerifiedLocally = false;
                        currentUserIsCreator = false;
                        accountAuthority.CurrentUserIsCreator = false;
                    }
                    else
                    {
                        creatorLoginAttemptPending = false;
                    }
                    accountWindow.LoginPasswordBox.Clear();
                    // The session token and its expiry are cleared, and retry state is reset,
                    // before the phase moves to AuthenticatingPassword. This way the new password
                    // attempt does not reuse an old session.
                    accountSessionToken = "";
                    accountSessionExpiresUtc = "";
                    accountLoginVerifiedLocally = true;
                    accountLoginUsingSavedToken = false;
                    accountSession.ResetRetryState();
                    accountSession.TransitionTo(AccountSessionPhase.AuthenticatingPassword, "User submitted account credentials.");
                    if (UsernameTextBox != null) UsernameTextBox.Text = this.username;

                    // Creator names can never be remembered on this PC. Remember PC implies
                    // remember username: if PC is ticked and username is not, both become true and
                    // the username box is ticked.
                    bool rememberPc = accountWindow.RememberPcCheckBox.IsChecked == true;
                    if (IsCreatorName(this.username))
                    {
                        rememberPc = false;
                        accountWindow.RememberPcCheckBox.IsChecked = false;
                    }
                    bool rememberUsername = accountWindow.RememberUsernameCheckBox.IsChecked == true || rememberPc;
                    if (rememberPc) accountWindow.RememberUsernameCheckBox.IsChecked = true;

                    rememberAccountUsername = rememberUsername;
                    rememberAccountPassword = rememberPc;
                    rememberedAccountUsername = rememberUsername ? this.username : "";

                    // The settings are always saved with an empty password argument and differ
                    // only in the last flag. Turning Remember PC off also clears the remembered
                    // token and its expiry first.
                    if (!rememberPc)
                    {
                        rememberedAccountToken = "";
                        rememberedAccountTokenExpiresUtc = "";
                        SaveAccountLoginSettings(this.username, "", rememberUsername, false);
                    }
                    else
                    {
                        SaveAccountLoginSettings(this.username, "", rememberUsername, true);
                    }

                    // loginAccepted and the header status are set before the account window
                    // closes.
                    loginAccepted = true;
                    UpdateHeaderUsername();
                    UpdateHeaderOnlineStatus();
                    if (ConnectionStatusText != null) SetConnectionStatusPresentation("AUTHENTICATING...");
                    accountWindow.Close();
                }
                else if (currentMode == 1)
                {
                    // Create Account is locked until the full User Agreement has been accepted.
                    if (!accountCreationAgreementAccepted)
                    {
                        // If the agreement has not been accepted, creation is relocked and the
                        // window is sent back to sign-in mode before any field is read.
                        accountWindow.SetAccountCreationUnlocked(false);
                        currentMode = 0;
                        accountWindow.ShowMode(0);
                        accountWindow.InfoText.Text = "Registration is locked. Read and accept the full User Agreement before any account-creation fields can be opened.";
                        return;
                    }

                    // The username and email are cleaned, while the passwords are used exactly as
                    // typed.
                    string newUsername = CleanDisplayText(accountWindow.CreateUsernameTextBox.Text),
                           newEmail = CleanDisplayText(accountWindow.CreateEmailTextBox.Text),
                           newPassword = accountWindow.CreatePasswordBox.Password ?? "",
                           confirmPassword = accountWindow.ConfirmPasswordBox.Password ?? "";
                    if (string.IsNullOrWhiteSpace(newUsername))
                    { RczMessageBox.Show("Enter a username first.", "Missing Username"); return; }
                    // The email check only requires an "@". A password needs at least 6
                    // characters, so "abc12" (5 characters) is rejected.
                    if (string.IsNullOrWhiteSpace(newEmail) || !newEmail.Contains("@"))
                    { RczMessageBox.Show("Enter a valid email address.", "Missing Email"); return; }
                    if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6)
                    { RczMessageBox.Show("Password must be at least 6 characters.", "Password Too Short"); return; }
                    if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
                    { RczMessageBox.Show("Passwords do not match.", "Password Mismatch"); return; }

                    setAccountOperationState(true, "Creating account and sending verification email...");
                    string registerResult = await RegisterAccountOnServer(newUsername, newEmail, newPassword, "2026-08-20.1", accountWindowCancellation.Token);
                    if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested) return;
                    // On success, the password stays in pendingPassword for the step after
                    // verification.
                    if (registerResult.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                    {
                        pendingPassword = newPassword;
                        routeToVerification(newUsername, newEmail,
                            "Account created. The verification email was accepted for delivery. Enter the newest code from Inbox, Junk, Spam, or Other.");
                        return;
                    }

                    // Normal visible path for an account that already exists but was never completed.
                    // The existing user does not re-enter the register password on the verify screen;
                    // the server sends a fresh code for the stored UNVERIFIED account.
                    string unfinishedResult = await GetAccountStatusOnServer(newUsername, accountWindowCancellation.Token);
                    if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested) return;
                    // This status lookup only changes the outcome for UNVERIFIED. In every other
                    // case, the original registerResult text is shown below.
                    string[] unfinishedParts = unfinishedResult.Split('|');
                    string unfinishedStatus = unfinishedParts.Length > 0 ? unfinishedParts[0].TrimStart('\uFEFF') : "ERROR";
                    if (string.Equals(unfinishedStatus, "UNVERIFIED", StringComparison.OrdinalIgnoreCase))
                    {
                        string verifyUser = unfinishedParts.Length > 1 ? CleanDisplayText(unfinishedParts[1]) : newUsername;
                        string verifyEmail = unfinishedParts.Length > 2 ? CleanDisplayText(unfinishedParts[2]) : newEmail;
                        // The pending password is cleared here, because the register password was
                        // not proven to match the stored account.
                        pendingPassword = string.Empty;
                        routeToVerification(string.IsNullOrWhiteSpace(verifyUser) ? newUsername : verifyUser,
                            string.IsNullOrWhiteSpace(verifyEmail) ? newEmail : verifyEmail,
                            "This account already exists but still needs email verification. Enter the code already sent, or press RESEND CODE for a fresh one.");
                        return;
                    }

                    RczMessageBox.Show(registerResult, "Create Account Failed");
                    accountWindow.InfoText.Text = registerResult;
                }
                else
                {
                    // Spaces and hyphens are removed from the code, so "123 456" and "123-456"
                    // both become "123456".
                    string username = CleanDisplayText(accountWindow.VerifyUsernameTextBox.Text),
                           code = CleanDisplayText(accountWindow.VerificationCodeTextBox.Text).Replace(" ", "").Replace("-", "");
                    if (string.IsNullOrWhiteSpace(username))
                    { RczMessageBox.Show("Enter your username first.", "Missing Username"); return; }
                    if (string.IsNullOrWhiteSpace(code))
                    { RczMessageBox.Show("Enter the verification code from your email.", "Missing Code"); return; }

                    setAccountOperationState(true, "Verifying email code...");
                    string result = await VerifyEmailOnServer(username, code, accountWindowCancellation.Token);
                    if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested) return;
                    // On success, the text after "OK|" is shown, the verified name becomes the
                    // current username and the window returns to sign-in mode. The password still
                    // has to be entered.
                    if (result.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                    {
                        pendingUsername = username;
                        pendingAccountVerificationUsername = string.Empty;
                        pendingAccountVerificationEmail = string.Empty;
                        this.username = username;
                        if (UsernameTextBox != null) UsernameTextBox.Text = this.username;
                        RczMessageBox.Show(accountWindow, result.Substring(3), "Email Verified");
                        showMode(0);
                        accountWindow.InfoText.Text = "Email verified. Enter your password and press SIGN IN.";
                    }
                    else
                    {
                        RczMessageBox.Show(result, "Verify Email Failed");
                        accountWindow.InfoText.Text = result;
                    }
                }
            }
            catch (OperationCanceledException) { if (!accountWindowClosed) accountWindow.InfoText.Text = "Account operation cancelled."; }
            catch (Exception ex)
            {
                AppLogger.Error("Account window primary operation failed.", ex);
                if (!accountWindowClosed) accountWindow.InfoText.Text = "Account operation failed. Please try again.";
            }
            finally
            {
                // This runs after every return inside the try block, so the flag is always
                // released and the busy state cleared.
                Interlocked.Exchange(ref accountOperationActive, 0);
                setAccountOperationState(false, null);
            }
        }

        /// <summary>
        /// The secondary button of the account window. In modes 0 and 1 it only switches mode and
        /// carries the typed fields along; the verify branch is the only one that calls the server.
        /// </summary>
        private async void SendNewVerificationCode_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            if (Interlocked.CompareExchange(ref accountOperationActive, 1, 0) != 0) return;
            try
            {
                if (currentMode == 0)
                {
                    // Creator names are not carried into the create form, and the typed password
                    // is kept in pendingPassword.
                    pendingUsername = NormalizeCreatorLoginName(accountWindow.LoginUsernameTextBox.Text);
                    if (IsCreatorName(pendingUsername)) pendingUsername = "";
                    pendingPassword = accountWindow.LoginPasswordBox.Password ?? "";
                    showMode(1);
                    // If showMode(1) did not end in mode 1, the pending password and the password
                    // box are cleared, so nothing is held for a form that is not shown.
                    if (currentMode != 1)
                    {
                        pendingPassword = string.Empty;
                        accountWindow.LoginPasswordBox.Clear();
                    }
                    return;
                }

                if (currentMode == 1)
                {
                    // The create fields are kept in pending values. Agreement acceptance is reset,
                    // so returning to create mode requires accepting the agreement again.
                    pendingUsername = CleanDisplayText(accountWindow.CreateUsernameTextBox.Text);
                    pendingEmail = CleanDisplayText(accountWindow.CreateEmailTextBox.Text);
                    pendingPassword = accountWindow.CreatePasswordBox.Password ?? "";
                    accountCreationAgreementAccepted = false;
                    accountWindow.SetAccountCreationUnlocked(false);
                    showMode(0);
                    return;
                }

                string username = CleanDisplayText(accountWindow.VerifyUsernameTextBox.Text),
                       email = CleanDisplayText(accountWindow.VerifyEmailTextBox.Text);
                // A resend needs a username and an email containing "@".
                if (string.IsNullOrWhiteSpace(username))
                { RczMessageBox.Show("Enter your username first.", "Missing Username"); return; }
                if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
                { RczMessageBox.Show("Enter the email used for this account.", "Missing Email"); return; }

                setAccountOperationState(true, "Sending a new verification code...");
                string result = await ResendVerificationEmailOnServer(username, email, accountWindowCancellation.Token);
                if (accountWindowClosed || accountWindowCancellation.IsCancellationRequested) return;
                // On success, the text after "OK|" is shown; any other reply is shown as it is.
                if (result.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                {
                    RczMessageBox.Show(result.Substring(3), "Code Sent");
                    accountWindow.InfoText.Text = "New code sent. Check Inbox, Junk, Spam, or Other.";
                }
                else
                {
                    RczMessageBox.Show(result, "Resend Failed");
                    accountWindow.InfoText.Text = result;
                }
            }
            catch (OperationCanceledException) { if (!accountWindowClosed) accountWindow.InfoText.Text = "Account operation cancelled."; }
            catch (Exception ex)
            {
                AppLogger.Error("Account window secondary operation failed.", ex);
                if (!accountWindowClosed) accountWindow.InfoText.Text = "Account operation failed. Please try again.";
            }
            finally
            {
                Interlocked.Exchange(ref accountOperationActive, 0);
                setAccountOperationState(false, null);
            }
        }
    }
}

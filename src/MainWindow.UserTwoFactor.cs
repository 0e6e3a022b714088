/*
 * Handles the user two-factor messages that arrive on the live server connection during sign-in.
 * It also runs the account-options flow that checks, enables or disables two-factor security.
 * Login challenges keep their correlation id, expiry and mode in shared fields: the packet handler
 * fills them and the verification dialog reads them, and any failure clears them, resets the
 * account session and disconnects. Management requests go over a separate one-line TCP exchange
 * instead, and need a server-authenticated session token for a non-creator account. The options
 * window's two-factor button text doubles as state: the refresh step writes it, and the manage
 * step reads it back to tell a known status from an error.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObneBex
{
    public partial class MainWindow
    {
        private bool HandleUserTwoFactorServerPacket(string line)
        {
            // Returning false for lines without the USER2FA_ prefix lets the caller route them
            // elsewhere. True means the line was consumed.
            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("USER2FA_", StringComparison.Ordinal)) return false;
            try
            {
                if (line.StartsWith("USER2FA_REQUIRED|", StringComparison.Ordinal))
                {
                    string[] parts = line.Split('|');
                    // At least "USER2FA_REQUIRED|id|expiry" is needed. Fewer fields fails the
                    // login outright.
                    if (parts.Length < 3) { FailUserTwoFactorLogin("Two-factor challenge data was incomplete."); return true; }
                    userTwoFactorCorrelationId = CleanDisplayText(parts[1]);
                    userTwoFactorChallengeExpiresUtc = CleanDisplayText(parts[2]); userTwoFactorMode = "VERIFY";
                    // An empty string means the dialog opens without an error line.
                    ShowUserTwoFactorLoginVerification(string.Empty);
                    return true;
                }
                if (line.StartsWith("USER2FA_RETRY|", StringComparison.Ordinal))
                {
                    // The split is capped at 5 fields, so any pipes after the attempts field stay
                    // in the last part. Field 2 is the message and field 3 is attempts:
                    // "USER2FA_RETRY|id|Code rejected.|2" shows "Code rejected. Attempts
                    // remaining: 2.".
                    string[] parts = line.Split(new[] { '|' }, 5);
                    string message = parts.Length >= 3 ? CleanDisplayText(parts[2]) : "That authenticator code was not accepted."; string attempts = parts.Length >= 4 ? CleanDisplayText(parts[3]) : string.Empty;
                    if (!string.IsNullOrWhiteSpace(attempts)) message += " Attempts remaining: " + attempts + ".";
                    // Only an attempts value of exactly "0" ends the login. Any other value, or
                    // none, reopens the dialog with the message.
                    if (string.Equals(attempts, "0", StringComparison.Ordinal)) { FailUserTwoFactorLogin(message); return true; }
                    ShowUserTwoFactorLoginVerification(message); return true;
                }
                if (line.StartsWith("USER2FA_RECOVERY_USED|", StringComparison.Ordinal))
                {
                    // Everything after the prefix is shown as the remaining count, with no
                    // parsing.
                    string remaining = CleanDisplayText(line.Substring("USER2FA_RECOVERY_USED|".Length));
                    AddSystemMessage("A one-time account recovery code was accepted. Recovery codes remaining: " + remaining + ".");
                    return true;
                }
                // Success only clears the challenge fields and updates the status line. The
                // joining itself happens outside this method.
                if (line.StartsWith("USER2FA_OK|", StringComparison.Ordinal)) { userTwoFactorCorrelationId = userTwoFactorChallengeExpiresUtc = userTwoFactorMode = string.Empty; AddSystemMessage("Account two-factor verification accepted by the server."); SetConnectionStatusPresentation("2FA VERIFIED • JOINING..."); return true; }
                // A cancel from the server clears the challenge fields without a dialog or a
                // disconnect.
                if (line.StartsWith("USER2FA_CANCELLED|", StringComparison.Ordinal)) { userTwoFactorCorrelationId = userTwoFactorChallengeExpiresUtc = userTwoFactorMode = string.Empty; return true; }
                // Empty error text falls back to a generic message before the login fails.
                if (line.StartsWith("USER2FA_ERROR|", StringComparison.Ordinal)) { string message = CleanDisplayText(line.Substring("USER2FA_ERROR|".Length)); FailUserTwoFactorLogin(string.IsNullOrWhiteSpace(message) ? "Two-factor verification could not be completed." : message); return true; }
            }
            catch (Exception ex) { AppLogger.Error("User two-factor packet handling failed.", ex); FailUserTwoFactorLogin("Two-factor verification could not be completed."); return true; }
            // A USER2FA_ line with an unrecognised subtype also returns false.
            return false;
        }

        private void ShowUserTwoFactorLoginVerification(string errorMessage)
        {
            // Without a correlation id, the challenge cannot be answered, so the login fails.
            if (string.IsNullOrWhiteSpace(userTwoFactorCorrelationId)) { FailUserTwoFactorLogin("Two-factor challenge was unavailable."); return; }
            try
            {
                var window = new Windows.DesignerEditable.CreatorTwoFactorDesignerWindow { Owner = this };
                // The creator dialog window is reused here in account-verification mode.
                window.ConfigureAccountVerification(FormatUserTwoFactorExpiry(userTwoFactorChallengeExpiresUtc), errorMessage, false);
                if (window.ShowDialog() != true)
                {
                    // Dismissing the dialog sends a cancel for this challenge and then fails the
                    // login, which disconnects.
                    SendUserTwoFactorLoginResponse("USER2FA_CANCEL|" + CleanNetworkText(userTwoFactorCorrelationId));
                    FailUserTwoFactorLogin("Two-factor verification was cancelled.");
                    return;
                }
                string code = CleanNetworkText(window.EnteredCode);
                // A blank code reopens the dialog through recursion, sending nothing until a
                // non-blank code is entered.
                if (string.IsNullOrWhiteSpace(code)) { ShowUserTwoFactorLoginVerification("Enter the current authenticator code or a recovery code."); return; }
                // Unlike the creator flow, this packet never carries a trust-this-PC field.
                SendUserTwoFactorLoginResponse("USER2FA_VERIFY|" + userTwoFactorCorrelationId + "|" + code);
            }
            catch (Exception ex) { AppLogger.Error("Account two-factor verification window failed.", ex); FailUserTwoFactorLogin("The two-factor verification window could not be opened."); }
        }

        private void SendUserTwoFactorLoginResponse(string packet)
        {
            // This is fire-and-forget: a send fault is only logged, on the thread pool.
            _ = SendCurrentServerPacketAsync(packet).ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null) AppLogger.Error("Account two-factor response could not be sent.", t.Exception.GetBaseException());
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        private void FailUserTwoFactorLogin(string message)
        {
            // Only the user challenge fields and account flags are reset here. Creator fields are
            // left as they are.
            userTwoFactorCorrelationId = userTwoFactorChallengeExpiresUtc = userTwoFactorMode = string.Empty;
            serverAuthenticatedApplicationSession = accountLoginVerifiedLocally = false;
            accountSession.ResetForSignOut();
            ClearTransientAccountPassword("user 2FA failure");
            PlayErrorSound();
            RczMessageBox.Show(this, message, "Account Security", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // The disconnect follows the modal box, so it happens once the user has read the
            // message.
            DisconnectFromServer(false);
        }

        private async System.Threading.Tasks.Task<string> SendUserTwoFactorManagementRequestAsync(string packet)
        {
            try
            {
                // Each request opens its own TCP exchange to the configured address and text port,
                // separate from the live connection. It sends one line, reads one line, passes
                // timeouts of 10000 and 15000 ms, and cannot be cancelled.
                string response = await Services.Networking.TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(Services.Configuration.EndpointConfigurationService.Current.ServerAddress, Services.Configuration.EndpointConfigurationService.Current.TextPort, packet, 10000, 15000, System.Threading.CancellationToken.None).ConfigureAwait(true);
                // Leading U+FEFF characters are stripped so that the callers' StartsWith prefix
                // checks match. A null response becomes empty.
                return (response ?? string.Empty).TrimStart('\uFEFF');
            }
            catch (TimeoutException ex) { return "USER2FA_ERROR|" + ex.Message; }
            catch (Exception ex) { return "USER2FA_ERROR|" + ex.Message; }
        }

        private bool HasUsableUserTwoFactorManagementSession()
        {
            // Creator accounts are always excluded from user two-factor management.
            if (currentUserIsCreator || IsCreatorName(username)) return false;
            if (!accountLoginVerifiedLocally || !serverAuthenticatedApplicationSession || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(accountSessionToken)) return false;
            // Expiry is checked only when present, so an empty expiry counts as not expired.
            if (!string.IsNullOrWhiteSpace(accountSessionExpiresUtc) && IsSavedTokenExpired(accountSessionExpiresUtc)) return false;
            return true;
        }

        private async System.Threading.Tasks.Task<bool> WaitForUserTwoFactorManagementSessionAsync(int timeoutMilliseconds)
        {
            // A negative timeout clamps to 0, which skips the loop and leaves a single final
            // check. A timeout of 12000 allows up to 80 polls 150 ms apart, counted by delays
            // rather than wall-clock time.
            int elapsed = 0; int timeout = Math.Max(0, timeoutMilliseconds);
            while (elapsed < timeout)
            {
                if (HasUsableUserTwoFactorManagementSession()) return true;
                // Waiting stops early if the local sign-in or username is lost, since the session
                // can then never become usable.
                if (!accountLoginVerifiedLocally || string.IsNullOrWhiteSpace(username)) return false;
                await System.Threading.Tasks.Task.Delay(150);
                elapsed += 150;
            }
            return HasUsableUserTwoFactorManagementSession();
        }

        private async System.Threading.Tasks.Task<bool> EnsureUserTwoFactorManagementSessionAsync(Windows.DesignerEditable.AccountOptionsDesignerWindow optionsWindow, bool startConnectionIfNeeded)
        {
            if (optionsWindow == null) return false;
            // For creators the button is hidden and no session is sought.
            if (currentUserIsCreator || IsCreatorName(username)) { optionsWindow.TwoFactorButton.Visibility = Visibility.Collapsed; return false; }
            // With no local sign-in, the button invites a login and no network work starts.
            if (!accountLoginVerifiedLocally || string.IsNullOrWhiteSpace(username))
            {
                optionsWindow.TwoFactorButton.Visibility = Visibility.Visible;
                optionsWindow.TwoFactorButton.Content = "LOGIN FOR TWO-FACTOR SECURITY";
                optionsWindow.TwoFactorButton.IsEnabled = true;
                optionsWindow.TwoFactorButton.ToolTip = "Sign in to your registered account before managing two-factor security.";
                return false;
            }
            if (HasUsableUserTwoFactorManagementSession())
            {
                return true;
            }
            optionsWindow.TwoFactorButton.Visibility = Visibility.Visible;
            optionsWindow.TwoFactorButton.Content = "SECURING ACCOUNT SESSION...";
            // The button is disabled while waiting so it cannot start a second attempt.
            optionsWindow.TwoFactorButton.IsEnabled = false;
            optionsWindow.TwoFactorButton.ToolTip = "Waiting for the server to finish the secure account sign-in.";
            // A connection is started only when the caller allows it and the server has not yet
            // authenticated the session.
            if (startConnectionIfNeeded && !serverAuthenticatedApplicationSession)
            {
                try
                {
                    // A protected saved password is restored first when none is in memory, before
                    // entering the home waiting room.
                    if (string.IsNullOrWhiteSpace(accountPassword)) TryRestoreProtectedSessionPassword("two-factor management");
                    await EnterHomeWaitingRoomAsync();
                }
                catch (Exception ex) { AppLogger.Error("Two-factor management could not start the authenticated account connection.", ex); }
            }
            // Connection errors above are only logged, so this wait of up to 12 seconds decides
            // the result either way.
            bool ready = await WaitForUserTwoFactorManagementSessionAsync(12000).ConfigureAwait(true);
            if (ready) { optionsWindow.TwoFactorButton.ToolTip = null; return true; }
            optionsWindow.TwoFactorButton.Content = "RETRY TWO-FACTOR SECURITY";
            optionsWindow.TwoFactorButton.IsEnabled = true;
            // The tooltip tells apart a connected session that lacks a token from a sign-in that
            // has not finished.
            optionsWindow.TwoFactorButton.ToolTip = serverAuthenticatedApplicationSession ? "The account is connected, but no usable secure session token is available. Sign out and sign in again if retry does not recover it." : "The secure account sign-in has not completed yet. Click to retry.";
            return false;
        }

        private async System.Threading.Tasks.Task<bool> RefreshUserTwoFactorButtonAsync(Windows.DesignerEditable.AccountOptionsDesignerWindow optionsWindow)
        {
            if (optionsWindow == null) return false;
            if (currentUserIsCreator || IsCreatorName(username)) { optionsWindow.TwoFactorButton.Visibility = Visibility.Collapsed; return false; }
            optionsWindow.TwoFactorButton.Visibility = Visibility.Visible;
            if (!accountLoginVerifiedLocally || string.IsNullOrWhiteSpace(username))
            {
                optionsWindow.TwoFactorButton.Content = "LOGIN FOR TWO-FACTOR SECURITY";
                optionsWindow.TwoFactorButton.IsEnabled = true;
                optionsWindow.TwoFactorButton.ToolTip = "Sign in to your registered account before managing two-factor security.";
                return false;
            }
            if (!HasUsableUserTwoFactorManagementSession())
            {
                // When the session is not usable, the button stays enabled so it can be clicked
                // again, with text chosen by whether the server has authenticated.
                optionsWindow.TwoFactorButton.Content = serverAuthenticatedApplicationSession ? "RETRY TWO-FACTOR SECURITY" : "SECURING ACCOUNT SESSION...";
                optionsWindow.TwoFactorButton.IsEnabled = true;
                optionsWindow.TwoFactorButton.ToolTip = serverAuthenticatedApplicationSession ? "The server session is active, but the two-factor management token is not ready. Click to retry." : "Your sign-in is still being completed by the server. Click to finish or retry the secure session.";
                return false;
            }
            // The button is disabled while the status request is in flight.
            optionsWindow.TwoFactorButton.IsEnabled = false;
            optionsWindow.TwoFactorButton.Content = "CHECKING TWO-FACTOR SECURITY...";
            optionsWindow.TwoFactorButton.ToolTip = null;
            string response = await SendUserTwoFactorManagementRequestAsync("USER2FA_STATUS|" + CleanNetworkText(username) + "|" + CleanNetworkText(accountSessionToken));
            // The prefixes do not overlap: "USER2FA_STATUS|DISABLED" does not start with
            // "USER2FA_STATUS|ENABLED", so at most one flag is true. Matching ignores case.
            bool enabled = response.StartsWith("USER2FA_STATUS|ENABLED", StringComparison.OrdinalIgnoreCase);
            bool disabled = response.StartsWith("USER2FA_STATUS|DISABLED", StringComparison.OrdinalIgnoreCase);
            if (!enabled && !disabled)
            {
                // Text up to the first '|' is dropped, so "USER2FA_ERROR|Session expired" becomes
                // "Session expired". With no pipe, or a pipe as the last character, the whole text
                // is kept.
                string cleanError = CleanDisplayText(response ?? string.Empty); int separatorIndex = cleanError.IndexOf('|'); if (separatorIndex >= 0 && separatorIndex + 1 < cleanError.Length) cleanError = cleanError.Substring(separatorIndex + 1);
                optionsWindow.TwoFactorButton.Content = "RETRY TWO-FACTOR SECURITY";
                optionsWindow.TwoFactorButton.IsEnabled = true;
                optionsWindow.TwoFactorButton.ToolTip = string.IsNullOrWhiteSpace(cleanError) ? "The server could not verify the current two-factor status. Click to retry." : cleanError;
                return false;
            }
            optionsWindow.TwoFactorButton.Content = enabled ? "DISABLE TWO-FACTOR SECURITY" : "ENABLE TWO-FACTOR SECURITY";
            optionsWindow.TwoFactorButton.IsEnabled = true;
            optionsWindow.TwoFactorButton.ToolTip = enabled ? "Authenticator two-factor security is currently enabled." : "Authenticator two-factor security is available for this account.";
            // True means enabled. False covers disabled, not-ready and error cases alike, so
            // callers read the button text to tell them apart.
            return enabled;
        }

        private async System.Threading.Tasks.Task ManageUserTwoFactorAsync(Windows.DesignerEditable.AccountOptionsDesignerWindow optionsWindow)
        {
            if (optionsWindow == null) return;
            if (currentUserIsCreator || IsCreatorName(username))
            {
                optionsWindow.TwoFactorButton.Visibility = Visibility.Collapsed;
                return;
            }
            if (!accountLoginVerifiedLocally || string.IsNullOrWhiteSpace(username))
            {
                // Without a local sign-in, the login window comes first. If it is declined, the
                // button is refreshed and nothing else happens.
                bool accountVerified = await ShowAccountLoginRegisterWindow().ConfigureAwait(true);
                if (!accountVerified)
                {
                    await RefreshUserTwoFactorButtonAsync(optionsWindow);
                    return;
                }
            }
            // Passing true lets this step start the authenticated connection when needed.
            bool sessionReady = await EnsureUserTwoFactorManagementSessionAsync(optionsWindow, true);
            if (!sessionReady)
            {
                RczMessageBox.Show(this, serverAuthenticatedApplicationSession ? "The account is signed in, but the secure two-factor management token is not available yet. Click RETRY TWO-FACTOR SECURITY. If it remains unavailable, sign out and sign in again." : "The secure account sign-in has not finished yet. Click RETRY TWO-FACTOR SECURITY after the connection completes.", "Account Security", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            bool enabled = await RefreshUserTwoFactorButtonAsync(optionsWindow);
            // The bool from the refresh cannot tell disabled from failed, so the button text it
            // wrote shows whether the status is actually known.
            string buttonText = Convert.ToString(optionsWindow.TwoFactorButton.Content) ?? string.Empty;
            bool knownState = buttonText.StartsWith("ENABLE TWO-FACTOR SECURITY", StringComparison.OrdinalIgnoreCase) || buttonText.StartsWith("DISABLE TWO-FACTOR SECURITY", StringComparison.OrdinalIgnoreCase);
            if (!knownState)
            {
                RczMessageBox.Show(this, "The server could not verify your current two-factor security status. Use RETRY TWO-FACTOR SECURITY to try again.", "Account Security", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (enabled)
                await DisableUserTwoFactorAsync(optionsWindow);
            else
                await EnableUserTwoFactorAsync(optionsWindow);
        }

        private async System.Threading.Tasks.Task EnableUserTwoFactorAsync(Windows.DesignerEditable.AccountOptionsDesignerWindow optionsWindow)
        {
            // The username and token are cleaned once and reused in every packet of this
            // enrollment.
            string cleanUsername = CleanNetworkText(username); string token = CleanNetworkText(accountSessionToken);
            string response = await SendUserTwoFactorManagementRequestAsync("USER2FA_SETUP|" + cleanUsername + "|" + token);
            // Any response other than SETUP, including a transport error mapped to USER2FA_ERROR,
            // is shown and the button is refreshed.
            if (!response.StartsWith("USER2FA_SETUP|", StringComparison.OrdinalIgnoreCase)) { ShowUserTwoFactorManagementError(response); await RefreshUserTwoFactorButtonAsync(optionsWindow); return; }
            // The split is capped at 5 fields: enrollment id, secret, encoded setup URI and
            // expiry. Fewer than 5 fields aborts the setup.
            string[] parts = response.Split(new[] { '|' }, 5); if (parts.Length < 5) { ShowUserTwoFactorManagementError("USER2FA_ERROR|Two-factor setup data was incomplete."); return; }
            string enrollmentId = CleanDisplayText(parts[1]), setupSecret = CleanDisplayText(parts[2]), setupUri = DecodeUserTwoFactorProtocolField(parts[3]), expires = CleanDisplayText(parts[4]), entryError = string.Empty;
            // The loop repeats only on a RETRY response. Each pass rebuilds the QR code from the
            // same setup URI and opens a new window showing the last error.
            while (true)
            {
                var qrCode = Services.Security.QrCodeGenerator.CreateBitmap(setupUri, 300);
                var window = new Windows.DesignerEditable.CreatorTwoFactorDesignerWindow { Owner = this };
                window.ConfigureAccountEnrollment(qrCode, setupSecret, FormatUserTwoFactorExpiry(expires), entryError);
                // Dismissing the enrollment window sends a cancel with the enrollment id, ignores
                // the reply and leaves the button as it was.
                if (window.ShowDialog() != true) { await SendUserTwoFactorManagementRequestAsync("USER2FA_CANCEL|" + cleanUsername + "|" + token + "|" + enrollmentId); return; }
                string code = CleanNetworkText(window.EnteredCode);
                response = await SendUserTwoFactorManagementRequestAsync("USER2FA_ENROLL|" + cleanUsername + "|" + token + "|" + enrollmentId + "|" + code);
                // Any response other than RETRY ends the loop, and the check after it decides
                // success or error.
                if (!response.StartsWith("USER2FA_RETRY|", StringComparison.OrdinalIgnoreCase)) break;
                // Field 2 is the message and field 3 is attempts: "USER2FA_RETRY|id|Wrong code|3"
                // shows "Wrong code Attempts remaining: 3.".
                string[] retryParts = response.Split('|'); entryError = retryParts.Length >= 3 ? CleanDisplayText(retryParts[2]) : "That code was not accepted."; if (retryParts.Length >= 4) entryError += " Attempts remaining: " + CleanDisplayText(retryParts[3]) + ".";
            }
            if (!response.StartsWith("USER2FA_ENABLED|", StringComparison.OrdinalIgnoreCase)) { ShowUserTwoFactorManagementError(response); await RefreshUserTwoFactorButtonAsync(optionsWindow); return; }
            // The split is capped at 4 fields. Fields 1 and 2 go to ApplyRefreshedAccountToken,
            // and field 3 is the comma-separated list of recovery codes.
            string[] enabledParts = response.Split(new[] { '|' }, 4);
            if (enabledParts.Length < 4) { ShowUserTwoFactorManagementError("USER2FA_ERROR|The server did not return the refreshed account session."); return; }
            // The refreshed session is applied before the recovery codes are shown.
            ApplyRefreshedAccountToken(enabledParts[1], enabledParts[2]);
            string[] codes = enabledParts[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); var recoveryCodes = new System.Collections.Generic.List<string>();
            // Empty entries and codes that are blank after cleaning are dropped, so "a,,b" yields
            // two codes.
            foreach (string code in codes) { string cleanCode = CleanDisplayText(code); if (!string.IsNullOrWhiteSpace(cleanCode)) recoveryCodes.Add(cleanCode); }
            var recoveryWindow = new Windows.DesignerEditable.CreatorTwoFactorDesignerWindow { Owner = this };
            // The recovery-code window is modal, so the chat notice and the button refresh follow
            // only after it closes.
            recoveryWindow.ConfigureAccountRecoveryCodes(recoveryCodes); recoveryWindow.ShowDialog();
            AddSystemMessage("Optional authenticator 2FA is enabled for your account.");
            // A successful refresh here now reads ENABLED and sets the button to the disable
            // action.
            await RefreshUserTwoFactorButtonAsync(optionsWindow);
        }
    }
}

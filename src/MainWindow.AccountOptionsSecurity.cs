/*
 * Opens a modal account-options dialog whose label and login button show one of three sign-in
 * states, and routes its buttons to the login, profile photo, chat-avatar, two-factor and deletion
 * flows. A shared refreshState closure repaints the dialog after each action. The rest decides
 * whether the server still accepts the account-security session. It probes with a status request
 * and sorts the reply as accepted, rejected or neither, and only a rejected reply clears the local
 * session and forces a fresh sign-in. A second probe must then succeed before the check returns
 * true.
 */
using ObneBex.Windows.DesignerEditable;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ObneBex
{
    public partial class MainWindow
    {
        private async Task ShowAccountOptionsWindow()
        {
            try
            {
                // The username is needed for the dialog text and the avatar request, so it is read
                // from the settings UI when it is blank.
                if (string.IsNullOrWhiteSpace(username))
                {
                    ReadSettingsFromUi();
                }

                AccountOptionsDesignerWindow accountOptionsWindow = new AccountOptionsDesignerWindow();
                accountOptionsWindow.Owner = this;
                // The Closed handler clears this reference only while it still points to this
                // instance, so an older dialog closing cannot unregister a newer one.
                activeProfileAccountOptionsWindow = accountOptionsWindow;
                accountOptionsWindow.Closed += (sender, args) =>
                {
                    if (Object.ReferenceEquals(activeProfileAccountOptionsWindow, accountOptionsWindow))
                    {
                        activeProfileAccountOptionsWindow = null;
                    }
                };

                RczSkinManager.PrepareWindow(accountOptionsWindow);
                // Picks one of three states. For example, with username "sam", a local
                // verification and no authenticated session, signingIn is true and the button
                // reads "SIGNING IN..." and is disabled.
                Action refreshState = () =>
                {
                    bool authenticated = HasAuthenticatedApplicationSession();
                    bool signingIn = accountLoginVerifiedLocally && !authenticated && !string.IsNullOrWhiteSpace(username);

                    if (authenticated && !string.IsNullOrWhiteSpace(username))
                    {
                        accountOptionsWindow.AccountInfoText.Text = "Logged in as: " + username;
                        accountOptionsWindow.LoginButton.Content = "ACCOUNT LOGGED IN";
                        accountOptionsWindow.LoginButton.IsEnabled = false;
                    }
                    else if (signingIn)
                    {
                        accountOptionsWindow.AccountInfoText.Text = "Secure sign-in in progress for: " + username;
                        accountOptionsWindow.LoginButton.Content = "SIGNING IN...";
                        accountOptionsWindow.LoginButton.IsEnabled = false;
                    }
                    else
                    {
                        accountOptionsWindow.AccountInfoText.Text = "Login to your account first, then you can manage account security or delete it.";
                        accountOptionsWindow.LoginButton.Content = "LOGIN";
                        accountOptionsWindow.LoginButton.IsEnabled = true;
                    }

                    RefreshAccountProfilePanel(accountOptionsWindow);

                    // The checkbox is null-checked here before its IsChecked value is synced from
                    // the saved preference.
                    if (accountOptionsWindow.ChatAvatarPreferenceCheckBox != null)
                    {
                        accountOptionsWindow.ChatAvatarPreferenceCheckBox.IsChecked = showProfileImagesInChat;
                    }
                };

                // The first paint and the awaited two-factor button refresh both finish before
                // ShowDialog, so the dialog opens already filled in.
                refreshState();
                RequestProfileAvatarIfNeeded(username, true);
                await RefreshUserTwoFactorButtonAsync(accountOptionsWindow);

                // A failed or cancelled login only repaints. On success, the waiting room is
                // entered only if no authenticated session exists yet, and its failure is logged
                // rather than shown. The handler then waits for the two-factor management session
                // with a limit of 12000 before the final repaint.
                accountOptionsWindow.LoginButton.Click += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    bool signedIn = await ShowAccountLoginRegisterWindow();
                    if (!signedIn)
                    {
                        refreshState();
                        await RefreshUserTwoFactorButtonAsync(accountOptionsWindow);
                        return;
                    }
                    refreshState();
                    if (!HasAuthenticatedApplicationSession())
                    {
                        try
                        {
                            await EnterHomeWaitingRoomAsync();
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("Account options could not enter the waiting room after sign-in.", ex);
                        }
                    }
                    await WaitForUserTwoFactorManagementSessionAsync(12000);
                    refreshState();
                    await RefreshUserTwoFactorButtonAsync(accountOptionsWindow);
                };

                accountOptionsWindow.ChangeProfilePhotoButton.Click += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    await ChangeProfilePhotoAsync(accountOptionsWindow);
                    refreshState();
                };

                accountOptionsWindow.RemoveProfilePhotoButton.Click += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    await RemoveProfilePhotoAsync(accountOptionsWindow);
                    refreshState();
                };

                // Checked and Unchecked share this handler. "IsChecked == true" treats an
                // indeterminate (null) state as false, and the choice is applied to chat and saved
                // at once.
                RoutedEventHandler avatarPreferenceChanged = (sender, args) =>
                {
                    showProfileImagesInChat = accountOptionsWindow.ChatAvatarPreferenceCheckBox.IsChecked == true;
                    RefreshPublicChatAvatarPresentation();
                    SaveSettings();
                };

                accountOptionsWindow.ChatAvatarPreferenceCheckBox.Checked += avatarPreferenceChanged;
                accountOptionsWindow.ChatAvatarPreferenceCheckBox.Unchecked += avatarPreferenceChanged;

                accountOptionsWindow.TwoFactorButton.Click += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    await ManageUserTwoFactorAsync(accountOptionsWindow);
                    refreshState();
                };

                // The options dialog is closed before the deletion window opens, so the two are
                // never shown together.
                accountOptionsWindow.DeleteAccountButton.Click += async (sender, args) =>
                {
                    PlayButtonClickSound();
                    accountOptionsWindow.Close();
                    await ShowDeleteAccountWindow();
                };

                accountOptionsWindow.CloseButton.Click += (sender, args) =>
                {
                    PlayButtonClickSound();
                    accountOptionsWindow.Close();
                };

                // Skinning is applied after every handler and state is in place, and ShowDialog
                // blocks until the dialog closes.
                RczSkinManager.ApplyToWindowAndChildren(accountOptionsWindow);
                accountOptionsWindow.ShowDialog();
            }
            catch (Exception e)
            {
                PlayErrorSound();
                AddSystemMessage("Account options failed: " + e.Message);
            }
        }

        /// <summary>
        /// Both ENABLED and DISABLED count as acceptance, because either reply means the server
        /// honoured the session. The prefix match ignores case, so "user2fa_status|disabled" is
        /// accepted.
        /// </summary>
        private static bool IsAcceptedAccountSecuritySessionStatus(string response)
        {
            return !string.IsNullOrWhiteSpace(response)
                && (response.StartsWith("USER2FA_STATUS|ENABLED", StringComparison.OrdinalIgnoreCase)
                    || response.StartsWith("USER2FA_STATUS|DISABLED", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A rejection needs the error prefix plus "session" and one of the listed words, matched
        /// after lowering. For example, "USER2FA_ERROR|Session expired" is rejected, while
        /// "USER2FA_ERROR|Server busy" is neither accepted nor rejected.
        /// </summary>
        private static bool IsRejectedAccountSecuritySessionStatus(string response)
        {
            if (string.IsNullOrWhiteSpace(response)
                || !response.StartsWith("USER2FA_ERROR|", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string lowered = response.ToLowerInvariant();
            return lowered.Contains("session")
                && (lowered.Contains("expired")
                    || lowered.Contains("sign in")
                    || lowered.Contains("login")
                    || lowered.Contains("verified"));
        }

        private async Task<string> ProbeAccountSecuritySessionOnServerAsync()
        {
            // The local reply contains "session" but none of the rejection words, so callers treat
            // it as neither accepted nor rejected, not as a revoked session.
            if (!HasUsableUserTwoFactorManagementSession())
            {
                return "USER2FA_ERROR|No usable secure account session is available.";
            }

            // The request is the status keyword, the cleaned username and the cleaned session
            // token, joined by "|".
            return await SendUserTwoFactorManagementRequestAsync(
                "USER2FA_STATUS|" + CleanNetworkText(username) + "|" + CleanNetworkText(accountSessionToken));
        }

        /// <summary>
        /// Clears the token, its expiry and both login flags, and resets retry state, so the next
        /// sign-in cannot reuse the rejected token.
        /// </summary>
        private void ClearRejectedAccountSecuritySessionForReauthentication()
        {
            accountSessionToken = string.Empty;
            accountSessionExpiresUtc = string.Empty;
            accountLoginUsingSavedToken = false;
            accountLoginVerifiedLocally = false;
            accountSession.ResetRetryState();
        }

        /// <summary>
        /// Returns true only when a probe is accepted. A reply that is neither accepted nor
        /// rejected stops with a warning and no sign-in, since the server's view is unknown. A
        /// rejected reply, or no usable session at all, leads to a fresh sign-in and a second
        /// probe.
        /// </summary>
        private async Task<bool> EnsureFreshAccountSecuritySessionForDeletionAsync()
        {
            if (HasUsableUserTwoFactorManagementSession())
            {
                string initialProbe = await ProbeAccountSecuritySessionOnServerAsync();
                if (IsAcceptedAccountSecuritySessionStatus(initialProbe))
                {
                    return true;
                }

                if (!IsRejectedAccountSecuritySessionStatus(initialProbe))
                {
                    PlayErrorSound();
                    RczMessageBox.Show(
                        this,
                        "Reapers Chat Zone could not verify the account-security session with the server. Nothing was changed. Check the connection and try again.",
                        "Account Security Unavailable",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                // The session is cleared before the notice and the login window, so the sign-in
                // starts from no token.
                ClearRejectedAccountSecuritySessionForReauthentication();
                RczMessageBox.Show(
                    this,
                    "Your secure account session has expired or was revoked.\n\nFor your protection, sign in once to refresh the server session. The deletion window will open only after the new session is verified.",
                    "Refresh Secure Sign-In",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // A cancelled or failed sign-in returns false without a further message.
            bool signedIn = await ShowAccountLoginRegisterWindow();
            if (!signedIn)
            {
                return false;
            }

            // A waiting-room failure is only logged, because the wait and the probe below still
            // decide the result.
            try
            {
                await EnterHomeWaitingRoomAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Secure account deletion could not establish a fresh authenticated session.", ex);
            }

            // This limit of 15000 is longer than the 12000 used by the login button handler.
            bool sessionReady = await WaitForUserTwoFactorManagementSessionAsync(15000);
            if (!sessionReady)
            {
                PlayErrorSound();
                RczMessageBox.Show(
                    this,
                    "The fresh sign-in did not finish creating a secure server session. Account deletion remains locked. Please retry sign-in.",
                    "Secure Sign-In Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // A locally ready session does not prove the server accepts it, so the server is asked
            // again and only an accepted reply unlocks deletion.
            string verifiedProbe = await ProbeAccountSecuritySessionOnServerAsync();
            if (IsAcceptedAccountSecuritySessionStatus(verifiedProbe))
            {
                return true;
            }

            PlayErrorSound();
            RczMessageBox.Show(
                this,
                "The server did not accept the refreshed account-security session. Nothing was changed. Sign out, sign in again, and retry account security.",
                "Secure Sign-In Not Verified",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }
}

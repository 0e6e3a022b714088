/*
 * Runs a staged, server-checked account deletion dialog for the signed-in user, plus helpers that
 * reset login state after a failed password and choose the token used for profile-photo calls.
 * ShowDeleteAccountWindow blocks creator accounts and refreshes the account session, then builds a
 * modal window whose click handlers share local state captured by closures: the stage number, the
 * server flow id, the two-factor challenge id, the authorization expiry and the busy and completed
 * flags. Each stage sends one pipe-delimited request through SendSecureAccountDeletionRequestAsync
 * and moves on by the reply prefix: password, then email code, then an optional two-factor code,
 * then a typed phrase, a confirmation overlay and the final commit. On success it removes the
 * local avatar, the remembered login and private chat history, sends QUIT, disconnects and clears
 * room state; closing the window with a flow still open asks the server to cancel it.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Media;
using System.Threading.Tasks;
using System.Threading;
using NAudio.Wave;
using ObneBex.Services;
using ObneBex.Services.Lifetime;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds and shows the deletion dialog, then awaits until the modal window closes. All
        /// deletion logic lives in the event handlers wired below, and they share the locals
        /// declared before them, so the whole flow is one closure per call. Any exception during
        /// setup is reported as a system message rather than a dialog.
        /// </summary>
        private async Task ShowDeleteAccountWindow()
        {
            try
            {
                // An empty name is filled from the UI first, so the creator check and every later
                // request use the name currently entered.
                if (string.IsNullOrWhiteSpace(username))
                    ReadSettingsFromUi();

                // The protected-account check runs before the session refresh, so a creator name
                // never causes any deletion traffic to the server.
                if (currentUserIsCreator || IsCreatorName(username))
                {
                    PlayErrorSound();
                    RczMessageBox.Show(this,
                        "The protected creator account cannot be deleted from the client.",
                        "Protected Account",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Deletion requires a freshly confirmed session. A false result ends this method
                // with no further message here and no window shown.
                bool secureSessionReady =
                    await EnsureFreshAccountSecuritySessionForDeletionAsync();

                if (!secureSessionReady)
                    return;

                // The cleaned name is computed once and reused in every request, in the phrase
                // hint and in the expected phrase, so all stages agree on the same text.
                string deleteUsername = CleanDisplayText(username);

                // Both the name and the session token must be present after the refresh, because
                // each request below puts them in its first two fields.
                if (string.IsNullOrWhiteSpace(deleteUsername) ||
                    string.IsNullOrWhiteSpace(accountSessionToken))
                {
                    PlayErrorSound();
                    RczMessageBox.Show(this,
                        "The secure account session was not available after sign-in. Nothing was changed.",
                        "Secure Account Deletion",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The window starts with only the identity panel visible and every code box empty,
                // which matches stage 0 in the click handler.
                DeleteAccountDesignerWindow deleteWindow =
                    new DeleteAccountDesignerWindow();

                deleteWindow.Owner = this;
                deleteWindow.AccountNameTextBox.Text = deleteUsername;
                deleteWindow.PasswordInput.Password = "";

                deleteWindow.EmailVerificationPanel.Visibility =
                    Visibility.Collapsed;
                deleteWindow.EmailVerificationCodeTextBox.Text = "";

                deleteWindow.TwoFactorPanel.Visibility = Visibility.Collapsed;
                deleteWindow.TwoFactorCodeTextBox.Text = "";

                deleteWindow.FinalConfirmationPanel.Visibility =
                    Visibility.Collapsed;
                // The hint shows the exact phrase that stage 3 compares. For a user named Nova the
                // hint reads "DELETE Nova" and nothing else is accepted.
                deleteWindow.FinalPhraseHintText.Text =
                    "DELETE " + deleteUsername;

                deleteWindow.IdentityPanel.Visibility = Visibility.Visible;
                deleteWindow.DeleteButton.Content = "VERIFY IDENTITY";
                deleteWindow.DeleteButton.IsEnabled = true;
                deleteWindow.ResultText.Text =
                    "Step 1 of 4 — re-enter your account password to verify identity.";

                RczSkinManager.PrepareWindow(deleteWindow);

                // Stage values used by the Delete button: 0 is the password, 1 the email code, 2
                // the two-factor code and 3 the final phrase. All handlers run on the UI thread
                // and read and write these captured locals directly.
                int deleteStage = 0;
                // Replaced by the flow id from each server reply. The Closed handler treats a
                // non-empty value as an open server flow that must be cancelled.
                string deletionFlowId = "";
                string twoFactorChallengeId = "";
                // MinValue means no expiry is known. Both expiry checks skip the test in that
                // case, and the minutes shown fall back to 10.
                DateTime finalAuthorizationExpiresUtc = DateTime.MinValue;
                // Once set, this locks the Delete and Cancel buttons, turns the overlay button
                // into a Close button and stops the Closed handler from cancelling.
                bool deletionCompleted = false;
                // Blocks a second click while an awaited request is still pending. The buttons are
                // also disabled, but the flag is what each handler checks first.
                bool requestBusy = false;

                // The "complete" actions all use the same fixed color. The "active" actions use
                // the skin's accent, except step four, which uses its own fixed color.
                Action markStepOneComplete = new Action(delegate
                {
                    deleteWindow.StepOneBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(84, 247, 180)));
                });

                Action markStepTwoActive = new Action(delegate
                {
                    deleteWindow.StepTwoBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                });

                Action markStepTwoComplete = new Action(delegate
                {
                    deleteWindow.StepTwoBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(84, 247, 180)));
                });

                Action markStepThreeActive = new Action(delegate
                {
                    deleteWindow.StepThreeBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                });

                Action markStepThreeComplete = new Action(delegate
                {
                    deleteWindow.StepThreeBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(84, 247, 180)));
                });

                Action markStepFourActive = new Action(delegate
                {
                    deleteWindow.StepFourBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 24, 90)));
                });

                Action markStepFourComplete = new Action(delegate
                {
                    deleteWindow.StepFourBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(84, 247, 180)));
                });

                // Returns the dialog to stage 0 and clears the flow id, challenge id and expiry.
                // Because the flow id becomes empty, closing the window afterwards sends no cancel
                // request for the abandoned flow.
                Action resetDeleteFlowToIdentity = new Action(delegate
                {
                    deleteStage = 0;
                    deletionFlowId = "";
                    twoFactorChallengeId = "";
                    finalAuthorizationExpiresUtc = DateTime.MinValue;

                    deleteWindow.FinalDecisionOverlay.Visibility = Visibility.Collapsed;
                    deleteWindow.IdentityPanel.Visibility = Visibility.Visible;
                    deleteWindow.EmailVerificationPanel.Visibility = Visibility.Collapsed;
                    deleteWindow.TwoFactorPanel.Visibility = Visibility.Collapsed;
                    deleteWindow.FinalConfirmationPanel.Visibility = Visibility.Collapsed;

                    // Inputs that earlier stages disabled are re-enabled here, because this reset
                    // is the only path that turns them back on.
                    deleteWindow.PasswordInput.Password = "";
                    deleteWindow.PasswordInput.IsEnabled = true;
                    deleteWindow.EmailVerificationCodeTextBox.Text = "";
                    deleteWindow.EmailVerificationCodeTextBox.IsEnabled = true;
                    deleteWindow.TwoFactorCodeTextBox.Text = "";
                    deleteWindow.TwoFactorCodeTextBox.IsEnabled = true;
                    deleteWindow.DeleteConfirmationTextBox.Text = "";

                    // Step one returns to the accent color and the other three to the neutral
                    // color, which matches a fresh start.
                    deleteWindow.StepOneBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                    deleteWindow.StepTwoBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(80, 100, 109)));
                    deleteWindow.StepThreeBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(80, 100, 109)));
                    deleteWindow.StepFourBadge.BorderBrush =
                        new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(80, 100, 109)));

                    deleteWindow.DeleteButton.Content = "VERIFY IDENTITY";
                    deleteWindow.DeleteButton.IsEnabled = true;
                    deleteWindow.CancelButton.IsEnabled = true;
                    deleteWindow.ResultText.Text =
                        "Security flow reset safely. Re-enter your account password to begin again.";
                    deleteWindow.PasswordInput.Focus();
                });

                // Shared by the email path, for accounts with no two-factor step, and by the
                // two-factor path. Both set the flow id and expiry before calling it.
                Action enterFinalConfirmationStage = new Action(delegate
                {
                    deleteStage = 3;

                    deleteWindow.IdentityPanel.Visibility = Visibility.Collapsed;
                    deleteWindow.EmailVerificationPanel.Visibility = Visibility.Collapsed;
                    deleteWindow.TwoFactorPanel.Visibility = Visibility.Collapsed;
                    deleteWindow.FinalConfirmationPanel.Visibility = Visibility.Visible;
                    deleteWindow.DeleteConfirmationTextBox.Text = "";
                    deleteWindow.DeleteButton.Content = "PERMANENTLY DELETE ACCOUNT";
                    deleteWindow.FinalDecisionOverlay.Visibility = Visibility.Collapsed;

                    // Rounds the remaining time up to whole minutes. With 4 min 10 s left,
                    // Ceiling(4.17) gives 5; with 20 s left, Ceiling(0.33) gives 1 and Max keeps
                    // it at least 1; if the expiry has already passed or is MinValue, 10 is shown.
                    int authorizationMinutes =
                        finalAuthorizationExpiresUtc > DateTime.UtcNow
                            ? Math.Max(
                                1,
                                (int)Math.Ceiling(
                                    (finalAuthorizationExpiresUtc - DateTime.UtcNow)
                                        .TotalMinutes))
                            : 10;

                    deleteWindow.ResultText.Text =
                        "Step 4 of 4 — final lock. Type the exact confirmation phrase. The one-time authorization is valid for about " +
                        authorizationMinutes.ToString() + " minute(s).";
                    markStepFourActive();
                    deleteWindow.DeleteConfirmationTextBox.Focus();
                });

                // A single button drives stages 0 to 3. Each branch sends at most one request and
                // returns, and the finally block restores the buttons on every return path inside
                // the try.
                deleteWindow.DeleteButton.Click += async delegate
                {
                    // This guard sits before the try, so an ignored re-entrant click leaves the
                    // buttons in whatever state the running request set.
                    if (requestBusy)
                        return;

                    PlayButtonClickSound();
                    // The flag is set and both buttons are disabled before any await, so nothing
                    // can start a second request while the first is pending.
                    requestBusy = true;
                    deleteWindow.DeleteButton.IsEnabled = false;
                    deleteWindow.CancelButton.IsEnabled = false;

                    try
                    {
                        if (deleteStage == 0)
                        {
                            // Password can come back empty but is coalesced, so the whitespace
                            // check below covers a missing value.
                            string enteredPassword = deleteWindow.PasswordInput.Password ?? "";

                            if (string.IsNullOrWhiteSpace(enteredPassword))
                            {
                                deleteWindow.ResultText.Text =
                                    "Enter your account password before continuing.";
                                PlayErrorSound();
                                return;
                            }

                            deleteWindow.ResultText.Text =
                                "Verifying your live session and password, then sending an email security code...";

                            // Request format is command|name|token|password, and each field is
                            // passed through CleanNetworkText before the pipes join them.
                            string firstResponse =
                                await SendSecureAccountDeletionRequestAsync(
                                    "DELETEACCOUNT_BEGIN|" +
                                    CleanNetworkText(deleteUsername) + "|" +
                                    CleanNetworkText(accountSessionToken) + "|" +
                                    CleanNetworkText(enteredPassword));

                            // The password is cleared from the box and the local variable right
                            // after sending, whatever the reply, so a failed attempt means typing
                            // it again.
                            deleteWindow.PasswordInput.Password = "";
                            enteredPassword = "";

                            // Expected success reply is DELETEEMAIL_REQUIRED|flowId|maskedEmail.
                            // For example, "DELETEEMAIL_REQUIRED|abc|masked" splits into three
                            // parts and moves the dialog to stage 1 with flow id abc. The prefix
                            // match ignores case.
                            if (firstResponse.StartsWith(
                                "DELETEEMAIL_REQUIRED|",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                string[] parts = firstResponse.Split('|');

                                // The reply needs at least three fields and a non-empty flow id.
                                // The masked email field may be empty and is then shown as empty
                                // text.
                                if (parts.Length < 3 ||
                                    string.IsNullOrWhiteSpace(parts[1]))
                                {
                                    deleteWindow.ResultText.Text =
                                        "The server returned an incomplete email verification challenge.";
                                    PlayErrorSound();
                                    return;
                                }

                                deletionFlowId = CleanDisplayText(parts[1]);
                                string maskedEmail = CleanDisplayText(parts[2]);

                                deleteStage = 1;
                                markStepOneComplete();
                                markStepTwoActive();
                                // The password box is disabled after leaving stage 0. Only
                                // resetDeleteFlowToIdentity enables it again.
                                deleteWindow.PasswordInput.IsEnabled = false;
                                deleteWindow.IdentityPanel.Visibility = Visibility.Collapsed;
                                deleteWindow.EmailVerificationPanel.Visibility =
                                    Visibility.Visible;
                                deleteWindow.EmailVerificationCodeTextBox.Text = "";
                                deleteWindow.EmailVerificationInstructionText.Text =
                                    "Enter the one-time code sent to " + maskedEmail +
                                    ". This proves access to the verified email address on the account.";
                                deleteWindow.DeleteButton.Content = "VERIFY EMAIL CODE";
                                deleteWindow.ResultText.Text =
                                    "Step 2 of 4 — a fresh account-deletion verification code was sent to " +
                                    maskedEmail + ".";
                                deleteWindow.EmailVerificationCodeTextBox.Focus();
                                return;
                            }

                            // Any other reply, including an unknown prefix, keeps stage 0 and
                            // shows the server's message or the fallback text.
                            deleteWindow.ResultText.Text =
                                GetSecureDeleteResponseMessage(
                                    firstResponse,
                                    "Identity verification failed.");
                            PlayErrorSound();
                            return;
                        }

                        if (deleteStage == 1)
                        {
                            // The email code goes through CleanDisplayText before the empty check,
                            // so input that cleans to empty text is rejected here without sending
                            // a request.
                            string enteredEmailCode =
                                CleanDisplayText(
                                    deleteWindow.EmailVerificationCodeTextBox.Text);

                            if (string.IsNullOrWhiteSpace(enteredEmailCode))
                            {
                                deleteWindow.ResultText.Text =
                                    "Enter the verification code sent to your account email.";
                                PlayErrorSound();
                                return;
                            }

                            deleteWindow.ResultText.Text =
                                "Verifying the fresh account email security code with the server...";

                            // Same layout as stage 0, with the flow id added before the code. The
                            // flow id must be the one the server returned with the email
                            // challenge.
                            string emailResponse =
                                await SendSecureAccountDeletionRequestAsync(
                                    "DELETEACCOUNT_EMAIL|" +
                                    CleanNetworkText(deleteUsername) + "|" +
                                    CleanNetworkText(accountSessionToken) + "|" +
                                    CleanNetworkText(deletionFlowId) + "|" +
                                    CleanNetworkText(enteredEmailCode));

                            // The code box is cleared after every attempt, so after a retry reply
                            // the user must type the code again.
                            deleteWindow.EmailVerificationCodeTextBox.Text = "";
                            enteredEmailCode = "";

                            // A retry reply keeps stage 1. When a third field exists it is shown
                            // as the remaining count, for example a three-field reply ending in 2
                            // appends " Attempts remaining: 2." to the message.
                            if (emailResponse.StartsWith(
                                "DELETEEMAIL_RETRY|",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                string[] retryParts = emailResponse.Split('|');
                                string attemptsRemaining =
                                    retryParts.Length >= 3
                                        ? CleanDisplayText(retryParts[2])
                                        : "";

                                string message =
                                    GetSecureDeleteResponseMessage(
                                        emailResponse,
                                        "The email verification code was not accepted.");

                                deleteWindow.ResultText.Text =
                                    string.IsNullOrWhiteSpace(attemptsRemaining)
                                        ? message
                                        : message + " Attempts remaining: " +
                                          attemptsRemaining + ".";
                                PlayErrorSound();
                                deleteWindow.EmailVerificationCodeTextBox.Focus();
                                return;
                            }

                            // The email step passed and the account also needs two-factor. Both
                            // the new flow id and the challenge id must be non-empty, because
                            // stage 2 sends both.
                            if (emailResponse.StartsWith(
                                "DELETE2FA_REQUIRED|",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                string[] parts = emailResponse.Split('|');

                                if (parts.Length < 3 ||
                                    string.IsNullOrWhiteSpace(parts[1]) ||
                                    string.IsNullOrWhiteSpace(parts[2]))
                                {
                                    deleteWindow.ResultText.Text =
                                        "The server returned an incomplete two-factor challenge.";
                                    PlayErrorSound();
                                    return;
                                }

                                // The flow id from this reply replaces the earlier one, so later
                                // requests carry the server's latest value.
                                deletionFlowId = CleanDisplayText(parts[1]);
                                twoFactorChallengeId = CleanDisplayText(parts[2]);

                                deleteStage = 2;
                                markStepTwoComplete();
                                markStepThreeActive();
                                deleteWindow.EmailVerificationCodeTextBox.IsEnabled = false;
                                deleteWindow.EmailVerificationPanel.Visibility =
                                    Visibility.Collapsed;
                                deleteWindow.TwoFactorPanel.Visibility =
                                    Visibility.Visible;
                                deleteWindow.TwoFactorCodeTextBox.Text = "";
                                deleteWindow.DeleteButton.Content = "VERIFY TWO-FACTOR";
                                deleteWindow.ResultText.Text =
                                    "Step 3 of 4 — email verified. Enter a fresh authenticator code or recovery code.";
                                deleteWindow.TwoFactorCodeTextBox.Focus();
                                return;
                            }

                            // The email step can go straight to the final stage. This branch marks
                            // steps two and three complete together, since the two-factor step is
                            // skipped.
                            if (emailResponse.StartsWith(
                                "DELETECONFIRM_REQUIRED|",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                string[] parts = emailResponse.Split('|');

                                if (parts.Length < 3 ||
                                    string.IsNullOrWhiteSpace(parts[1]))
                                {
                                    deleteWindow.ResultText.Text =
                                        "The server returned an incomplete final deletion authorization.";
                                    PlayErrorSound();
                                    return;
                                }

                                deletionFlowId = CleanDisplayText(parts[1]);
                                DateTime expiresUtc;

                                // The expiry is parsed with the invariant culture and
                                // RoundtripKind, then converted to UTC. Text ending in Z stays as
                                // UTC; text with no zone is Unspecified, and ToUniversalTime
                                // treats that as local time. Text that does not parse gives a
                                // 10-minute window from now.
                                finalAuthorizationExpiresUtc =
                                    DateTime.TryParse(
                                        CleanDisplayText(parts[2]),
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.RoundtripKind,
                                        out expiresUtc)
                                            ? expiresUtc.ToUniversalTime()
                                            : DateTime.UtcNow.AddMinutes(10);

                                markStepTwoComplete();
                                markStepThreeComplete();
                                deleteWindow.EmailVerificationCodeTextBox.IsEnabled = false;
                                enterFinalConfirmationStage();
                                return;
                            }

                            // Unrecognized replies keep stage 1 and the current flow id, so the
                            // user can enter the code again.
                            deleteWindow.ResultText.Text =
                                GetSecureDeleteResponseMessage(
                                    emailResponse,
                                    "Email verification failed.");
                            PlayErrorSound();
                            return;
                        }

                        if (deleteStage == 2)
                        {
                            // The two-factor or recovery code is cleaned the same way as the email
                            // code before the empty check.
                            string enteredTwoFactorCode =
                                CleanDisplayText(deleteWindow.TwoFactorCodeTextBox.Text);

                            if (string.IsNullOrWhiteSpace(enteredTwoFactorCode))
                            {
                                deleteWindow.ResultText.Text =
                                    "Enter your authenticator code or recovery code.";
                                PlayErrorSound();
                                return;
                            }

                            deleteWindow.ResultText.Text =
                                "Verifying fresh two-factor security with the server...";

                            // This is the only request that carries the challenge id, placed
                            // between the flow id and the code.
                            string twoFactorResponse =
                                await SendSecureAccountDeletionRequestAsync(
                                    "DELETEACCOUNT_2FA|" +
                                    CleanNetworkText(deleteUsername) + "|" +
                                    CleanNetworkText(accountSessionToken) + "|" +
                                    CleanNetworkText(deletionFlowId) + "|" +
                                    CleanNetworkText(twoFactorChallengeId) + "|" +
                                    CleanNetworkText(enteredTwoFactorCode));

                            // The code is cleared after each attempt, as in the email stage.
                            deleteWindow.TwoFactorCodeTextBox.Text = "";
                            enteredTwoFactorCode = "";

                            // Same handling as the email retry reply: the stage stays at 2 and the
                            // optional third field is appended as the remaining count.
                            if (twoFactorResponse.StartsWith(
                                "DELETE2FA_RETRY|",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                string[] retryParts = twoFactorResponse.Split('|');
                                string attemptsRemaining =
                                    retryParts.Length >= 3
                                        ? CleanDisplayText(retryParts[2])
                                        : "";

                                string message =
                                    GetSecureDeleteResponseMessage(
                                        twoFactorResponse,
                                        "The two-factor code was not accepted.");

                                deleteWindow.ResultText.Text =
                                    string.IsNullOrWhiteSpace(attemptsRemaining)
                                        ? message
                                        : message + " Attempts remaining: " +
                                          attemptsRemaining + ".";
                                PlayErrorSound();
                                deleteWindow.TwoFactorCodeTextBox.Focus();
                                return;
                            }

                            // The final authorization reply has the same shape as in the email
                            // stage and is parsed the same way, including the 10-minute fallback.
                            if (twoFactorResponse.StartsWith(
                                "DELETECONFIRM_REQUIRED|",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                string[] parts = twoFactorResponse.Split('|');

                                if (parts.Length < 3 ||
                                    string.IsNullOrWhiteSpace(parts[1]))
                                {
                                    deleteWindow.ResultText.Text =
                                        "The server returned an incomplete final deletion authorization.";
                                    PlayErrorSound();
                                    return;
                                }

                                deletionFlowId = CleanDisplayText(parts[1]);
                                DateTime expiresUtc;

                                finalAuthorizationExpiresUtc =
                                    DateTime.TryParse(
                                        CleanDisplayText(parts[2]),
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.RoundtripKind,
                                        out expiresUtc)
                                            ? expiresUtc.ToUniversalTime()
                                            : DateTime.UtcNow.AddMinutes(10);

                                // Step two was already marked complete when the dialog entered
                                // stage 2, so only step three changes here.
                                markStepThreeComplete();
                                deleteWindow.TwoFactorCodeTextBox.IsEnabled = false;
                                enterFinalConfirmationStage();
                                return;
                            }

                            // Any other reply keeps stage 2 with the same flow and challenge ids.
                            deleteWindow.ResultText.Text =
                                GetSecureDeleteResponseMessage(
                                    twoFactorResponse,
                                    "Two-factor verification failed.");
                            PlayErrorSound();
                            return;
                        }

                        // Reached only at stage 3. No request is sent here; this step checks the
                        // phrase and the expiry, then opens the overlay where the real commit
                        // happens.
                        string expectedPhrase = "DELETE " + deleteUsername;
                        string typedPhrase =
                            deleteWindow.DeleteConfirmationTextBox.Text ?? "";

                        // Leading and trailing spaces are trimmed, but case must match exactly.
                        // For Nova, " DELETE Nova " passes and "delete Nova" fails.
                        if (!string.Equals(
                                typedPhrase.Trim(),
                                expectedPhrase,
                                StringComparison.Ordinal))
                        {
                            deleteWindow.ResultText.Text =
                                "The final phrase must match exactly: " + expectedPhrase;
                            PlayErrorSound();
                            return;
                        }

                        // An expiry within 5 seconds of now counts as expired. With 3 s left the
                        // flow resets to stage 0 rather than opening the overlay.
                        if (finalAuthorizationExpiresUtc != DateTime.MinValue &&
                            finalAuthorizationExpiresUtc <= DateTime.UtcNow.AddSeconds(5))
                        {
                            resetDeleteFlowToIdentity();
                            deleteWindow.ResultText.Text =
                                "The one-time final authorization expired before submission. Nothing was deleted. Start the secure check again.";
                            PlayErrorSound();
                            return;
                        }

                        // The overlay repeats the account name and gives a Back button and a
                        // Confirm button. Stage 3 is left unchanged, so dismissing the overlay
                        // returns here.
                        deleteWindow.FinalDecisionAccountText.Text = deleteUsername;
                        deleteWindow.FinalDecisionStatusText.Text =
                            "All server security checks are complete. Confirm once to submit the one-time deletion authorization.";
                        deleteWindow.FinalDeleteBackButton.Visibility = Visibility.Visible;
                        deleteWindow.FinalDeleteBackButton.IsEnabled = true;
                        deleteWindow.FinalDeleteConfirmButton.Content =
                            "DELETE ACCOUNT NOW";
                        deleteWindow.FinalDeleteConfirmButton.IsEnabled = true;
                        deleteWindow.FinalDecisionOverlay.Visibility = Visibility.Visible;
                        deleteWindow.FinalDeleteConfirmButton.Focus();
                    }
                    catch (Exception deleteAttemptEx)
                    {
                        // A failure in a request or in UI updates is logged and shown without
                        // changing the stage, so the same step can be tried again.
                        AppLogger.Error(
                            "Secure account deletion workflow failed.",
                            deleteAttemptEx);

                        deleteWindow.ResultText.Text =
                            "Secure account deletion failed: " +
                            deleteAttemptEx.Message;
                        PlayErrorSound();
                    }
                    finally
                    {
                        // The finally block also runs for the early returns inside the try, so
                        // each branch relies on it to clear the busy flag.
                        requestBusy = false;

                        // The window may have closed during an await, and after a completed
                        // deletion the main buttons must stay disabled.
                        if (deleteWindow.IsLoaded && !deletionCompleted)
                        {
                            deleteWindow.DeleteButton.IsEnabled = true;
                            deleteWindow.CancelButton.IsEnabled = true;
                        }
                    }
                };

                // Back only hides the overlay. The stage, flow id and expiry are kept, so pressing
                // Delete again re-checks the phrase and reopens the overlay.
                deleteWindow.FinalDeleteBackButton.Click += delegate
                {
                    if (requestBusy || deletionCompleted)
                        return;

                    PlayButtonClickSound();
                    deleteWindow.FinalDecisionOverlay.Visibility = Visibility.Collapsed;
                    deleteWindow.ResultText.Text =
                        "Final confirmation dismissed. Nothing was deleted. The current one-time authorization remains available until it expires.";
                    deleteWindow.DeleteConfirmationTextBox.Focus();
                };

                // Sends the single commit request. After success the same button is relabelled
                // CLOSE and only closes the window.
                deleteWindow.FinalDeleteConfirmButton.Click += async delegate
                {
                    if (deletionCompleted)
                    {
                        deleteWindow.Close();
                        return;
                    }

                    if (requestBusy)
                        return;

                    // The expiry is checked again because time may have passed while the overlay
                    // was open. The same 5-second margin applies as at stage 3.
                    if (finalAuthorizationExpiresUtc != DateTime.MinValue &&
                        finalAuthorizationExpiresUtc <= DateTime.UtcNow.AddSeconds(5))
                    {
                        deleteWindow.FinalDecisionOverlay.Visibility = Visibility.Collapsed;
                        resetDeleteFlowToIdentity();
                        deleteWindow.ResultText.Text =
                            "The one-time final authorization expired. Nothing was deleted. Re-enter your password to restart securely.";
                        PlayErrorSound();
                        return;
                    }

                    PlayButtonClickSound();
                    // All four buttons are disabled for the commit, including Back, so the overlay
                    // cannot be dismissed while the request is pending.
                    requestBusy = true;
                    deleteWindow.FinalDeleteBackButton.IsEnabled = false;
                    deleteWindow.FinalDeleteConfirmButton.IsEnabled = false;
                    deleteWindow.DeleteButton.IsEnabled = false;
                    deleteWindow.CancelButton.IsEnabled = false;
                    deleteWindow.FinalDecisionStatusText.Text =
                        "Submitting the one-time deletion authorization to the server...";

                    try
                    {
                        // The phrase sent is the computed expected phrase, not the typed text.
                        // Stage 3 already required the typed text to match it.
                        string expectedPhrase = "DELETE " + deleteUsername;

                        string finalResponse =
                            await SendSecureAccountDeletionRequestAsync(
                                "DELETEACCOUNT_CONFIRM|" +
                                CleanNetworkText(deleteUsername) + "|" +
                                CleanNetworkText(accountSessionToken) + "|" +
                                CleanNetworkText(deletionFlowId) + "|" +
                                CleanNetworkText(expectedPhrase));

                        // Any reply starting with DELETEOK, in any case, counts as success. The
                        // server's message text or the fallback is shown in the overlay.
                        if (finalResponse.StartsWith(
                            "DELETEOK|",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // Set before the cleanup steps, so the finally block and the Closed
                            // handler treat the flow as finished even if a later step throws.
                            deletionCompleted = true;
                            markStepFourComplete();
                            string message =
                                GetSecureDeleteResponseMessage(
                                    finalResponse,
                                    "Your account has been permanently deleted.");
                            deleteWindow.FinalDecisionStatusText.Text =
                                message +
                                " You have been securely signed out.";
                            deleteWindow.FinalDeleteBackButton.Visibility =
                                Visibility.Collapsed;
                            deleteWindow.FinalDeleteConfirmButton.Content = "CLOSE";

                            // Avatar cleanup has its own try, so a file or remote failure is only
                            // logged and the sign-out steps below still run.
                            try
                            {
                                string avatarPath =
                                    ReaperVisualIdentity.GetLocalAvatarPath(deleteUsername);

                                if (!string.IsNullOrWhiteSpace(avatarPath) &&
                                    File.Exists(avatarPath))
                                    File.Delete(avatarPath);

                                ReaperVisualIdentity.RemoveRemoteAvatar(deleteUsername);
                                ReaperVisualIdentity.InvalidateLocalAvatar(deleteUsername);
                            }
                            catch (Exception avatarCleanupEx)
                            {
                                AppLogger.Error(
                                    "Deleted account profile-photo cleanup failed.",
                                    avatarCleanupEx);
                            }

                            // Local login memory and private chat history for the deleted account
                            // are cleared before the connection is closed.
                            DeleteLocalAccountLoginMemory();

                            PrivateChatRuntimeWindow.ClearAllPrivateSessionHistory();

                            try
                            {
                                // QUIT is sent only when a writer exists, with 500 as the timeout
                                // argument. A failure is logged and the disconnect below still
                                // runs.
                                if (writer != null)
                                    await SendCurrentServerPacketWithTimeoutAsync(
                                        "QUIT|",
                                        500);
                            }
                            catch (Exception deleteQuitEx)
                            {
                                AppLogger.Error(
                                    "Secure delete post-delete QUIT failed.",
                                    deleteQuitEx);
                            }

                            // Disconnects using the sign-out reset kind, then clears room,
                            // private-room and creator state so the main window no longer reflects
                            // the deleted account.
                            DisconnectFromServer(
                                false,
                                ConnectionSessionResetKind.SignOut);

                            roomName = string.Empty;
                            privateRoomEnabled = false;
                            privateRoomPassword = string.Empty;
                            currentRoomIsPrivate = false;
                            currentUserIsPrivateRoomHost = false;
                            currentUserIsCreator = false;

                            // Each control is null-checked before use, and the room box is made
                            // editable again for the next session.
                            if (RoomNameTextBox != null)
                            {
                                RoomNameTextBox.IsReadOnly = false;
                                RoomNameTextBox.IsEnabled = true;
                                RoomNameTextBox.Text = string.Empty;
                            }

                            if (UsernameTextBox != null)
                                UsernameTextBox.Text = string.Empty;

                            if (DisconnectButton != null)
                                SetLeaveRoomActionPresentation(
                                    "LEAVE ROOM",
                                    false,
                                    true);

                            // These refreshes bring the header, social menu and control state in
                            // line with the cleared fields above.
                            UpdateCurrentRoomDisplay(string.Empty);
                            UpdateControlState();
                            RefreshHeaderAccountPresentation();
                            RefreshSocialMenuPresentation();
                            AddSystemMessage("Account securely deleted and signed out.");
                            // Returning here still runs the finally block, which leaves only the
                            // CLOSE button enabled.
                            return;
                        }

                        string errorMessage =
                            GetSecureDeleteResponseMessage(
                                finalResponse,
                                "Secure account deletion failed.");

                        // Whether to reset is decided by text in the message. A message containing
                        // "expired" or "no longer valid", in any case, hides the overlay and
                        // returns to stage 0; anything else keeps the overlay open with "Nothing
                        // was deleted." appended.
                        if (errorMessage.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            errorMessage.IndexOf("no longer valid", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            deleteWindow.FinalDecisionOverlay.Visibility = Visibility.Collapsed;
                            resetDeleteFlowToIdentity();
                            deleteWindow.ResultText.Text =
                                "The one-time deletion authorization expired before the final server commit. Nothing was deleted. Re-enter your password to restart securely.";
                        }
                        else
                        {
                            deleteWindow.FinalDecisionStatusText.Text =
                                errorMessage + " Nothing was deleted.";
                        }

                        PlayErrorSound();
                    }
                    catch (Exception finalDeleteEx)
                    {
                        // An exception leaves the overlay visible and deletionCompleted false, so
                        // the finally block re-enables both overlay buttons for another try.
                        AppLogger.Error(
                            "Final secure account deletion submission failed.",
                            finalDeleteEx);

                        deleteWindow.FinalDecisionStatusText.Text =
                            "The final deletion request could not be completed safely. Nothing was deleted.";
                        PlayErrorSound();
                    }
                    finally
                    {
                        // Three end states: after success only Close stays enabled; with the
                        // overlay still open all four buttons are enabled; after a reset only
                        // Delete and Cancel are enabled.
                        requestBusy = false;

                        if (deleteWindow.IsLoaded)
                        {
                            if (deletionCompleted)
                            {
                                deleteWindow.FinalDeleteConfirmButton.IsEnabled = true;
                                deleteWindow.FinalDeleteBackButton.IsEnabled = false;
                                deleteWindow.DeleteButton.IsEnabled = false;
                                deleteWindow.CancelButton.IsEnabled = false;
                            }
                            else if (deleteWindow.FinalDecisionOverlay.Visibility == Visibility.Visible)
                            {
                                deleteWindow.FinalDeleteBackButton.IsEnabled = true;
                                deleteWindow.FinalDeleteConfirmButton.IsEnabled = true;
                                deleteWindow.DeleteButton.IsEnabled = true;
                                deleteWindow.CancelButton.IsEnabled = true;
                            }
                            else
                            {
                                deleteWindow.DeleteButton.IsEnabled = true;
                                deleteWindow.CancelButton.IsEnabled = true;
                            }
                        }
                    }
                };

                // Cancel only closes the window. Cancelling the server flow is left to the Closed
                // handler, so the title-bar close takes the same path.
                deleteWindow.CancelButton.Click += delegate
                {
                    PlayButtonClickSound();
                    deleteWindow.Close();
                };

                // Runs after any close. It skips the cancel request when deletion finished or no
                // flow id exists, which includes any close after a reset.
                deleteWindow.Closed += async delegate
                {
                    if (deletionCompleted ||
                        string.IsNullOrWhiteSpace(deletionFlowId))
                        return;

                    await CancelSecureAccountDeletionAsync(
                        deleteUsername,
                        deletionFlowId);
                };

                // The skin is applied after all handlers are attached, and ShowDialog blocks this
                // method until the window closes.
                RczSkinManager.ApplyToWindowAndChildren(deleteWindow);
                deleteWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Catches failures in building or showing the window. Errors inside the click
                // handlers are handled by their own catch blocks.
                PlayErrorSound();
                AddSystemMessage("Delete account window failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the current login after a rejected password. It clears session state, stored
        /// credentials and the connection, but keeps the remembered username.
        /// </summary>
        private void ResetAccountLoginAfterFailedPassword()
        {
            // Cleared before the try, so even if a later step throws, the application session is
            // no longer marked as authenticated.
            serverAuthenticatedApplicationSession = false;

            try
            {
                ClearTransientAccountPassword("failed password reset");
                accountSession.ResetForSignOut();
                accountAuthority.ResetForSignOut();

                // The remembered password and token are dropped, and the settings are saved with
                // the previous username and its remember flag, so the username field can still be
                // prefilled.
                rememberAccountPassword = false;
                rememberedAccountToken = "";
                rememberedAccountTokenExpiresUtc = "";
                SaveAccountLoginSettings(
                    rememberedAccountUsername,
                    "",
                    rememberAccountUsername,
                    false);

                // Order matters: the connection is marked offline and the disconnect state begins
                // before voice is stopped and the client is closed.
                MarkConnectionOffline("connection cleared");
                BeginDisconnectState("disconnect requested");
                StopPrivateVoice();
                StopVoice();
                SafeCloseClient();

                // The status presentation is updated only when its text control exists, so the
                // method also works before the UI is built.
                if (ConnectionStatusText != null)
                {
                    SetConnectionStatusPresentation("DISCONNECTED");
                    UpdateHeaderUsername();
                    UpdateHeaderOnlineStatus();
                }

                UpdateControlState();
            }
            catch (Exception ex)
            {
                // Errors are logged only, because the method is called from a login failure path
                // that has already reported the failure.
                AppLogger.Error("ResetAccountLoginAfterFailedPassword failed.", ex);
            }
        }

        #region Local profile photo system

        /// <summary>
        /// Creates a new client on every call with a 25-second timeout and a fixed User-Agent. The
        /// caller owns the returned client and must dispose it.
        /// </summary>
        private static HttpClient CreateProfileAvatarHttpClient()
        {
            HttpClient httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(25);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
                "ReapersChatZone/ProfileAvatar");
            return httpClient;
        }

        /// <summary>
        /// The session token comes first. Only when it is empty does a creator with a usable
        /// elevation token get that token; otherwise the result is empty text.
        /// </summary>
        private string GetProfileAuthorizationToken()
        {
            if (!string.IsNullOrWhiteSpace(accountSessionToken))
                return accountSessionToken;

            if ((currentUserIsCreator || IsCreatorName(username)) &&
                HasUsableCreatorElevationToken())
                return creatorElevationToken ?? string.Empty;

            return string.Empty;
        }

        /// <summary>
        /// Profile calls need both a username and a non-empty token from
        /// GetProfileAuthorizationToken.
        /// </summary>
        private bool HasProfileAuthorization()
        {
            return !string.IsNullOrWhiteSpace(username) &&
                   !string.IsNullOrWhiteSpace(GetProfileAuthorizationToken());
        }

        private void InitializeProfileSystem()
        {
            // A static event holds a reference to this window through the handler until it is
            // removed, which is why the Closed handler below detaches it.
            ReaperVisualIdentity.AvatarChanged += ReaperVisualIdentity_AvatarChanged;

            Closed += delegate
            {
                // Detach the static handler and cancel every remote avatar
                // request that was started through this owner.
                try
                {
                    ReaperVisualIdentity.AvatarChanged -=
                        ReaperVisualIdentity_AvatarChanged;
                    profileAvatarLifetimeCancellation.Cancel();
                }
                catch
                {
                    // Shutdown cleanup is best-effort and must not
                    // mask the normal window-close path.
                }
            };
        }

        #endregion
    }
}

/*
 * Runs the client side of creator two-factor login and keeps the creator's elevation token and
 * trusted-PC credential in memory and on disk. A challenge correlation id, held in shared fields,
 * must be set before the verification dialog opens. The entered code goes back to the server as a
 * pipe-delimited packet through a fire-and-forget send. The cancel and failure paths both wipe the
 * challenge fields and the signed-in account flags, then disconnect. The elevation token and
 * trusted-PC credential carry expiry text that is parsed on every check, and each is cleared as
 * soon as a check finds it expired or unparsable.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ObneBex
{
    public partial class MainWindow
    {
        private void ShowCreatorTwoFactorVerification(string errorMessage)
        {
            // Without a correlation id from an earlier challenge there is nothing to answer, so
            // the whole flow fails and disconnects instead of opening the dialog.
            if (string.IsNullOrWhiteSpace(creatorTwoFactorCorrelationId)) { FailCreatorTwoFactorFlow("Creator security challenge was unavailable."); return; }
            try
            {
                var window = new Windows.DesignerEditable.CreatorTwoFactorDesignerWindow { Owner = this };
                // The expiry shown in the dialog comes from FormatCreatorTwoFactorExpiry, which
                // gives a local time or the word "soon".
                window.ConfigureVerification(FormatCreatorTwoFactorExpiry(creatorTwoFactorChallengeExpiresUtc), errorMessage);
                // Any dialog result other than true, including closing the window, counts as a
                // cancel: the server is told and the client disconnects.
                if (window.ShowDialog() != true) { CancelCreatorTwoFactorFlow("Creator two-factor verification was cancelled."); return; }
                string code = CleanNetworkText(window.EnteredCode);
                // A blank code sends nothing. It reopens a fresh dialog through recursion with a
                // prompt, and this repeats until a non-blank code is entered or the dialog is
                // dismissed.
                if (string.IsNullOrWhiteSpace(code)) { ShowCreatorTwoFactorVerification("Enter the current authenticator code or one recovery code."); return; }
                // The TRUST field is appended only when the user ticks trust-this-PC. For example,
                // id "abc", code "123456" and trusted gives "CREATOR2FA_VERIFY|abc|123456|TRUST".
                SendCreatorTwoFactorResponse("CREATOR2FA_VERIFY|" + creatorTwoFactorCorrelationId + "|" + code + (window.TrustThisPc ? "|TRUST" : string.Empty));
            }
            catch (Exception ex) { AppLogger.Error("Creator two-factor verification window failed.", ex); FailCreatorTwoFactorFlow("The creator verification window could not be opened."); }
        }

        private void ShowCreatorRecoveryCodes(System.Collections.Generic.IReadOnlyList<string> codes)
        {
            try
            {
                // A null or empty list returns quietly without opening any window.
                if (codes == null || codes.Count == 0) return;
                var window = new Windows.DesignerEditable.CreatorTwoFactorDesignerWindow { Owner = this };
                window.ConfigureRecoveryCodes(codes);
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Creator recovery-code display failed.", ex);
                // When the codes could not be shown, the user is told that 2FA is already on and
                // is warned not to reset the authenticator.
                RczMessageBox.Show(this, "Authenticator 2FA was enabled, but the recovery-code window could not be displayed. Do not reset or remove your authenticator.", "Creator Security", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void SendCreatorTwoFactorResponse(string packet)
        {
            // The task is discarded, so the UI thread does not wait on the network. The
            // continuation runs on the thread pool and only logs a fault, so a failed send leaves
            // all flow state as it was.
            _ = SendCurrentServerPacketAsync(packet).ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null) AppLogger.Error("Creator two-factor response could not be sent.", t.Exception.GetBaseException());
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        private void CancelCreatorTwoFactorFlow(string message)
        {
            // The server is notified only when there is a challenge id to cancel. This must happen
            // before the next line, which blanks the id that the packet reads.
            if (!string.IsNullOrWhiteSpace(creatorTwoFactorCorrelationId)) SendCreatorTwoFactorResponse("CREATOR2FA_CANCEL|" + CleanNetworkText(creatorTwoFactorCorrelationId));
            creatorTwoFactorCorrelationId = creatorTwoFactorSetupSecret = creatorTwoFactorSetupUri = creatorTwoFactorChallengeExpiresUtc = creatorTwoFactorMode = string.Empty;
            creatorLoginAttemptPending = creatorVerifiedLocally = false;
            // All creator and authenticated flags drop together, so nothing treats the user as
            // signed in once the disconnect happens.
            currentUserIsCreator = accountAuthority.CurrentUserIsCreator = serverAuthenticatedApplicationSession = accountLoginVerifiedLocally = false;
            accountSession.ResetForSignOut();
            ClearTransientAccountPassword("creator 2FA cancelled");
            protectedCreatorSessionPassword = string.Empty;
            AddSystemMessage(message);
            DisconnectFromServer(false);
        }

        private void FailCreatorTwoFactorFlow(string message)
        {
            // Unlike the cancel path, this sends nothing to the server. It also blanks the
            // elevation token and its expiry through ClearCreatorElevationSession.
            ClearCreatorElevationSession("creator 2FA flow failed");
            creatorLoginAttemptPending = creatorVerifiedLocally = false;
            currentUserIsCreator = accountAuthority.CurrentUserIsCreator = serverAuthenticatedApplicationSession = accountLoginVerifiedLocally = false;
            accountSession.ResetForSignOut();
            ClearTransientAccountPassword("creator 2FA failure");
            protectedCreatorSessionPassword = string.Empty;
            PlayErrorSound();
            // The message box is modal, so the disconnect only happens after the user dismisses
            // it.
            RczMessageBox.Show(this, message, "Creator Security", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            DisconnectFromServer(false);
        }

        private bool HasUsableCreatorElevationToken()
        {
            // A missing token or expiry just reports false and clears nothing.
            if (string.IsNullOrWhiteSpace(creatorElevationToken) || string.IsNullOrWhiteSpace(creatorElevationExpiresUtc)) return false;
            // With RoundtripKind and a null provider, the text is parsed with the current culture.
            // An unparsable expiry wipes the whole elevation session.
            if (!DateTime.TryParse(creatorElevationExpiresUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime expires)) { ClearCreatorElevationSession("creator token expiry could not be parsed"); return false; }
            // A 5-second margin applies. An expiry of 12:00:04 UTC checked at 12:00:00 counts as
            // expired, because 12:00:04 <= 12:00:05.
            if (expires.ToUniversalTime() <= DateTime.UtcNow.AddSeconds(5)) { ClearCreatorElevationSession("creator token expired"); return false; }
            return true;
        }

        private void ClearCreatorElevationSession(string reason)
        {
            // The challenge and setup fields are blanked along with the token, so any creator
            // challenge in progress ends too.
            creatorElevationToken = creatorElevationExpiresUtc = creatorTwoFactorCorrelationId = creatorTwoFactorSetupSecret = creatorTwoFactorSetupUri = creatorTwoFactorChallengeExpiresUtc = creatorTwoFactorMode = string.Empty;
            AppLogger.Info("Creator elevation session cleared after " + (reason ?? "session end") + ".");
        }

        private async Task RevokeCreatorElevationSessionAsync()
        {
            // The token is read before any await, so the packet carries the value that was current
            // when revocation began.
            string token = creatorElevationToken;
            if (string.IsNullOrWhiteSpace(token)) { ClearCreatorElevationSession("no active token"); return; }
            try
            {
                // The server is told only when a writer exists and the connection is active. The
                // send is capped at 450 ms so that sign-out is not held up.
                if (writer != null && IsConnectionActive(CurrentConnectionRoomState))
                    await SendCurrentServerPacketWithTimeoutAsync("CREATOR2FA_REVOKE|" + CleanNetworkText(token), 450).ConfigureAwait(true);
            }
            catch (Exception ex) { AppLogger.Warn("Creator elevation revoke notification failed: " + ex.Message); }
            finally { ClearCreatorElevationSession("sign out or application session end"); }
        }

        private bool HasUsableCreatorTrustedDeviceCredential(string accountName)
        {
            // Names that fail IsCreatorName never have a trusted-PC credential.
            accountName = CleanDisplayText(accountName);
            if (!IsCreatorName(accountName)) return false;
            // The credential is loaded lazily from the store, and only when either in-memory field
            // is blank.
            if (string.IsNullOrWhiteSpace(creatorTrustedDeviceToken) || string.IsNullOrWhiteSpace(creatorTrustedDeviceExpiresUtc)) LoadCreatorTrustedDeviceCredential(accountName);
            if (string.IsNullOrWhiteSpace(creatorTrustedDeviceToken) || string.IsNullOrWhiteSpace(creatorTrustedDeviceExpiresUtc)) return false;
            // The text is parsed with the invariant culture and treated as UTC. An unparsable
            // value, or one within 10 seconds of now, clears both memory and the stored file.
            if (!DateTime.TryParse(creatorTrustedDeviceExpiresUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime expiresUtc) || expiresUtc <= DateTime.UtcNow.AddSeconds(10))
            {
                ClearCreatorTrustedDeviceCredential("trusted-PC credential expired");
                return false;
            }
            return true;
        }

        private void LoadCreatorTrustedDeviceCredential(string accountName)
        {
            try
            {
                accountName = CleanDisplayText(accountName);
                if (!IsCreatorName(accountName)) return;
                // The store lookup takes the account name and the current server identity as keys.
                Services.ProtectedTokenRecord record = GetCreatorTrustedDeviceStore().Load(accountName, GetCreatorTrustedDeviceServerIdentity());
                // When there is no record, the in-memory fields are blanked and the store is left
                // untouched.
                if (record == null) { creatorTrustedDeviceToken = creatorTrustedDeviceExpiresUtc = string.Empty; return; }
                creatorTrustedDeviceToken = record.Token ?? string.Empty;
                // The expiry is kept as UTC round-trip "o" text, which the invariant-culture parse
                // in HasUsableCreatorTrustedDeviceCredential reads back as the same instant.
                creatorTrustedDeviceExpiresUtc = record.ExpiresUtc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { AppLogger.Error("Creator trusted-PC credential load failed.", ex); ClearCreatorTrustedDeviceCredential("trusted-PC load failure"); }
        }

        private void SaveCreatorTrustedDeviceCredential(string accountName, string token, string expiresUtcText)
        {
            try
            {
                // A non-creator name, blank token, unparsable expiry or already-past expiry
                // returns without saving or changing memory.
                if (!IsCreatorName(accountName) || string.IsNullOrWhiteSpace(token) || !DateTime.TryParse(expiresUtcText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime expiresUtc) || expiresUtc <= DateTime.UtcNow) return;
                // The in-memory copy and the chat notice are updated only when the store reports
                // that the save succeeded.
                if (GetCreatorTrustedDeviceStore().Save(CleanDisplayText(accountName), token, expiresUtc, GetCreatorTrustedDeviceServerIdentity()))
                {
                    creatorTrustedDeviceToken = token;
                    creatorTrustedDeviceExpiresUtc = expiresUtc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                    AddSystemMessage("This PC is trusted for creator 2FA until " + expiresUtc.ToLocalTime().ToString("MMM d, h:mm tt") + ".");
                }
            }
            catch (Exception ex) { AppLogger.Error("Creator trusted-PC credential save failed.", ex); }
        }

        private void ClearCreatorTrustedDeviceCredential(string reason)
        {
            try
            {
                // Memory is cleared before the store, so even if clearing the file throws, the
                // in-memory credential is already gone.
                creatorTrustedDeviceToken = string.Empty;
                creatorTrustedDeviceExpiresUtc = string.Empty;
                GetCreatorTrustedDeviceStore().Clear();
                AppLogger.Info("Creator trusted-PC credential cleared after " + (reason ?? "security reset") + ".");
            }
            catch (Exception ex) { AppLogger.Error("Creator trusted-PC credential clear failed.", ex); }
        }

        private Services.ProtectedTokenStore GetCreatorTrustedDeviceStore()
        {
            // Each call builds a new store over creator-trusted-device.dat in the user data
            // folder.
            return new Services.ProtectedTokenStore(System.IO.Path.Combine(GetUserDataFolder(), "creator-trusted-device.dat"));
        }

        private static string GetCreatorTrustedDeviceServerIdentity()
        {
            var endpoint = Services.Configuration.EndpointConfigurationService.Current;
            // The identity is the configured address, a colon and the text port formatted with the
            // invariant culture. For example, port 5000 gives "<address>:5000".
            return endpoint.ServerAddress + ":" + endpoint.TextPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string DecodeCreatorTwoFactorProtocolField(string value)
        {
            // This turns Base64url into standard Base64: '-' becomes '+', '_' becomes '/', and '='
            // is appended until the length is a multiple of 4. A 6-character value gets "==" to
            // reach 8. Null becomes empty and decodes to an empty string; invalid Base64 throws
            // FormatException.
            value = (value ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
            while ((value.Length & 3) != 0) value += "=";
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        private static string FormatCreatorTwoFactorExpiry(string value)
        {
            // Unparsable or empty expiry text falls back to the word "soon" for display.
            if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsed)) return parsed.ToLocalTime().ToString("h:mm tt");
            return "soon";
        }
    }
}

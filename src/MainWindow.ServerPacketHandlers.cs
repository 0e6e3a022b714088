/*
 * Turns server text packets into client state and UI changes, and runs the account flow that turns
 * off authenticator 2FA. Each packet is one pipe-delimited line. Handlers per area (social,
 * room/chat, room actions and moderation, private messages) check prefixes in a fixed order and
 * return after the first match, so a line no branch recognises is ignored. The 2FA flow is a
 * challenge and response: a begin request, then a code loop, then a refreshed session token that
 * is saved. Popup notifications share one duplicate-suppression table guarded by a lock. They show
 * either as in-app cards or as tray balloons, depending on whether the window is visible.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObneBex.Services.Administration;
using ObneBex.Services.Camera;
using ObneBex.Services.Camera.Sipsorcery;
using ObneBex.Services.Chat;
using ObneBex.Services.FileTransfer;
using ObneBex.Services.Lifetime;
using ObneBex.Services.Networking;
using ObneBex.Services.Notifications;
using ObneBex.Services.Rooms;
using ObneBex.Services.Voice;
using UdpSocket = System.Net.Sockets.Socket;
using UdpSocketType = System.Net.Sockets.SocketType;
using UdpProtocolType = System.Net.Sockets.ProtocolType;
using UdpSocketShutdown = System.Net.Sockets.SocketShutdown;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsToolTipIcon = System.Windows.Forms.ToolTipIcon;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDataObject = System.Windows.DataObject;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfSize = System.Windows.Size;
using WpfSlider = System.Windows.Controls.Slider;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfToolTip = System.Windows.Controls.ToolTip;
using WpfWindow = System.Windows.Window;
namespace ObneBex
{
public partial class MainWindow : Window
    {
        #region 2FA Account Settings (INSIDE account menu)
        /// <summary>
        /// Asks for confirmation, then sends USER2FA_DISABLE_BEGIN and expects a challenge. It
        /// repeats a code dialog until the server stops answering with USER2FA_RETRY. On
        /// USER2FA_DISABLED it stores the new token the server returns. Cancelling any dialog stops
        /// the flow with no further request, and the server's 2FA state is left as it was.
        /// </summary>
        private async System.Threading.Tasks.Task DisableUserTwoFactorAsync(
            Windows.DesignerEditable.AccountOptionsDesignerWindow optionsWindow)
        {
            // The default result is No, so dismissing the box or pressing Enter does not start the
            // disable flow.
            var confirm = RczMessageBox.Show(
                this,
                "Turn off authenticator 2FA for this account?",
                "Disable Two-Factor Security",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Both values are cleaned before they go into a '|'-delimited request, because they
            // become fields of that request.
            string cleanUsername = CleanNetworkText(username);
            string token = CleanNetworkText(accountSessionToken);

            string response = await SendUserTwoFactorManagementRequestAsync(
                "USER2FA_DISABLE_BEGIN|" + cleanUsername + "|" + token);

            // Any reply without the challenge prefix counts as a failure. The server text is
            // shown, and the account button is refreshed to reflect the real server state.
            if (!response.StartsWith("USER2FA_DISABLE_REQUIRED|", StringComparison.OrdinalIgnoreCase))
            {
                ShowUserTwoFactorManagementError(response);
                await RefreshUserTwoFactorButtonAsync(optionsWindow);
                return;
            }

            // The expected layout is prefix|challengeId|expiry. "USER2FA_DISABLE_REQUIRED|c1|t"
            // splits into 3 parts. With fewer parts there is no challenge to answer.
            string[] parts = response.Split(new[] { '|' });
            if (parts.Length < 3)
            {
                ShowUserTwoFactorManagementError("USER2FA_ERROR|The disable challenge was incomplete.");
                return;
            }

            string challengeId = CleanDisplayText(parts[1]);
            string expires = CleanDisplayText(parts[2]);
            string attemptError = string.Empty;

            // Each pass builds a new dialog that carries the previous rejection text. The loop
            // only continues on a USER2FA_RETRY reply. Any other reply, success or error, leaves
            // the loop and is checked below.
            while (true)
            {
                Windows.DesignerEditable.CreatorTwoFactorDesignerWindow codeWindow =
                    new Windows.DesignerEditable.CreatorTwoFactorDesignerWindow();
                codeWindow.Owner = this;
                codeWindow.ConfigureAccountVerification(
                    FormatUserTwoFactorExpiry(expires),
                    attemptError,
                    true);

                bool? codeResult = codeWindow.ShowDialog();
                if (codeResult != true)
                    return;

                // The challenge id from the begin reply is sent with every attempt, so all retries
                // answer the same challenge.
                string code = CleanNetworkText(codeWindow.EnteredCode);
                response = await SendUserTwoFactorManagementRequestAsync(
                    "USER2FA_DISABLE|" + cleanUsername + "|" + token + "|" + challengeId + "|" + code);

                if (!response.StartsWith("USER2FA_RETRY|", StringComparison.OrdinalIgnoreCase))
                    break;

                // Retry layout is prefix|x|reason|remaining. For example, "USER2FA_RETRY|x|Wrong
                // code|2" gives "Wrong code Attempts remaining: 2.". With only 2 parts, the
                // generic text is used and no count is added.
                string[] retryParts = response.Split(new[] { '|' });
                attemptError = retryParts.Length >= 3
                    ? CleanDisplayText(retryParts[2])
                    : "That code was not accepted.";
                if (retryParts.Length >= 4)
                    attemptError += " Attempts remaining: " + CleanDisplayText(retryParts[3]) + ".";
            }

            // Only an explicit USER2FA_DISABLED counts as success. Errors and expired challenges
            // go to the error box.
            if (!response.StartsWith("USER2FA_DISABLED|", StringComparison.OrdinalIgnoreCase))
            {
                ShowUserTwoFactorManagementError(response);
                await RefreshUserTwoFactorButtonAsync(optionsWindow);
                return;
            }

            // Layout is prefix|token|expiresUtc. If the reply has fewer than 3 parts, the old
            // session token stays in place, although 2FA is still reported as disabled.
            string[] readyParts = response.Split(new[] { '|' });
            if (readyParts.Length >= 3)
                ApplyRefreshedAccountToken(readyParts[1], readyParts[2]);

            AddSystemMessage("Authenticator 2FA is disabled for your account.");
            await RefreshUserTwoFactorButtonAsync(optionsWindow);
        }

        /// <summary>
        /// Replaces the live session token and its expiry, mirrors them into the remembered fields,
        /// and saves the login settings. It must run after a token rotation, or the client would
        /// keep using the token the server replaced.
        /// </summary>
        private void ApplyRefreshedAccountToken(string token, string expiresUtc)
        {
            accountSessionToken = NormalizeOpaqueSessionToken(token);
            accountSessionExpiresUtc = CleanDisplayText(expiresUtc);

            // The remembered copy follows the "remember password" choice. When that choice is off,
            // the remembered token and expiry are cleared instead of being kept stale.
            rememberedAccountToken = rememberAccountPassword
                ? accountSessionToken
                : string.Empty;

            rememberedAccountTokenExpiresUtc = rememberAccountPassword
                ? accountSessionExpiresUtc
                : string.Empty;

            SaveAccountLoginSettings(
                username,
                accountSessionToken,
                rememberAccountUsername,
                rememberAccountPassword);
        }

        /// <summary>
        /// Shows the part of a protocol reply after its first '|' as the message.
        /// "USER2FA_ERROR|Bad code" displays "Bad code". If the '|' is the last character, as in
        /// "USER2FA_ERROR|", the whole text is kept because nothing follows it. Null becomes empty
        /// and falls through to the generic message.
        /// </summary>
        private void ShowUserTwoFactorManagementError(string response)
        {
            string message = CleanDisplayText(response ?? string.Empty);
            int separator = message.IndexOf('|');
            if (separator >= 0 && separator + 1 < message.Length)
                message = message.Substring(separator + 1);

            if (string.IsNullOrWhiteSpace(message))
                message = "Two-factor security could not be updated.";

            PlayErrorSound();
            RczMessageBox.Show(
                this,
                message,
                "Account Security",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Converts a URL-safe Base64 field to standard Base64 ('-' to '+', '_' to '/') and pads it
        /// with '=' to a multiple of 4. A 6-character value gets "==" and becomes 8 characters. The
        /// bytes are then read as UTF-8. A length of 4k+1 cannot be valid Base64, and
        /// Convert.FromBase64String throws FormatException for it.
        /// </summary>
        private static string DecodeUserTwoFactorProtocolField(string value)
        {
            value = (value ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
            while ((value.Length & 3) != 0)
                value += "=";

            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// RoundtripKind keeps a trailing 'Z' or offset, so ToLocalTime converts the server time
        /// correctly. The result is a short local clock time such as "3:05 PM". Text that cannot be
        /// parsed shows as "soon", so the dialog always has something to display.
        /// </summary>
        private static string FormatUserTwoFactorExpiry(string value)
        {
            DateTime expiry;
            if (DateTime.TryParse(
                value,
                null,
                DateTimeStyles.RoundtripKind,
                out expiry))
            {
                return expiry.ToLocalTime().ToString("h:mm tt");
            }

            return "soon";
        }
        #endregion
        #region Authoritative Social, Presence, and Role Intake

        /// <summary>
        /// Handles ROLE, FRIENDLIST, FRIENDREQ, FRIENDOK and FRIENDERR lines. These StartsWith
        /// checks use no comparison argument, so they are case-sensitive. Lines with any other
        /// prefix fall through with no effect.
        /// </summary>
        private void HandleSocialAuthorityServerPacket(string line)
        {
            if (line.StartsWith("ROLE|"))
            {
                // Layout is ROLE|user|role. Extra fields are ignored, and a blank user name drops
                // the packet. The role is normalised before it is queued.
                string[] parts = line.Split(new[] { '|' });
                if (parts.Length >= 3)
                {
                    string roleUserName = CleanUserDisplayName(parts[1]);
                    string normalizedRole = NormalizeRoleName(parts[2]);

                    if (!string.IsNullOrWhiteSpace(roleUserName))
                    {
                        QueueAuthoritativeParticipantRole(roleUserName, normalizedRole);
                    }
                }
                return;
            }

            if (line.StartsWith("FRIENDLIST|"))
            {
                HandleFriendListPacket(line);

                // Only a refresh the user started (pending action LIST) gets a completion status.
                // A refresh pushed by the server updates the lists quietly.
                if (string.Equals(PendingFriendAction, "LIST", StringComparison.OrdinalIgnoreCase))
                {
                    CompleteFriendActionStatus("Friends data refreshed.", false);
                }

                return;
            }

            if (line.StartsWith("FRIENDREQ|"))
            {
                // 10 is the length of "FRIENDREQ|". The whole rest of the line is treated as the
                // sender's name.
                string requestFrom = CleanUserDisplayName(line.Substring(10));
                string localUserName = CleanUserDisplayName(username);

                // Requests from an empty name, from the local user, or from a blocked user are
                // dropped before they can change any state or raise an alert.
                if (string.IsNullOrWhiteSpace(requestFrom) ||
                    string.Equals(requestFrom, localUserName, StringComparison.OrdinalIgnoreCase) ||
                    blockedUserNames.Contains(requestFrom))
                {
                    AppLogger.Warn("Ignored invalid or blocked friend request packet.");
                    return;
                }

                // The duplicate check ignores case, so "Name" and "NAME" count as one request. A
                // repeat returns silently, without sound or notification.
                bool alreadyPending = pendingFriendRequests.Exists(delegate(string item)
                {
                    return string.Equals(item, requestFrom, StringComparison.OrdinalIgnoreCase);
                });

                if (alreadyPending)
                    return;

                pendingFriendRequests.Add(requestFrom);
                // The list is re-sorted after every add, so the friends window always shows
                // pending requests in case-insensitive order.
                pendingFriendRequests.Sort(StringComparer.OrdinalIgnoreCase);

                RefreshFriendsWindowLists();
                AddSystemMessage("Friend request from " + requestFrom + ".");
                StartFriendRequestAttention();
                ShowFriendRequestToast(requestFrom);
                PlayPrivateMessageSound();

                // The tray balloon is added only when the in-app card would not be seen, which is
                // when the window is hidden or minimized.
                if (!ShouldShowInAppNotificationCard())
                {
                    ShowTrayNotification(
                        "FRIEND REQUEST",
                        requestFrom + " sent you a friend request.",
                        WinFormsToolTipIcon.Info);
                }

                return;
            }

            if (line.StartsWith("FRIENDOK|"))
            {
                // 9 is the length of "FRIENDOK|". The server text becomes both the chat notice and
                // the action status, and the list is re-fetched so it shows the change.
                string responseText = line.Substring(9);
                AddSystemMessage(responseText);
                CompleteFriendActionStatus(responseText, false);
                RequestFriendListRefresh();
                return;
            }

            if (line.StartsWith("FRIENDERR|"))
            {
                PlayErrorSound();
                string responseText = line.Substring(10);
                AddSystemMessage("Friends: " + responseText);
                CompleteFriendActionStatus(responseText, true);
                return;
            }
        }

        #endregion
        #region Room, Chat, Upload, and TURN Packet Intake

        /// <summary>
        /// Handles profile, chat, user list, room count and capacity, upload, TURN and voice token
        /// packets. Profile prefixes are matched case-insensitively. Most of the others are
        /// case-sensitive. Every matched branch returns, so the order only matters where one prefix
        /// could begin another.
        /// </summary>
        private void HandleRoomChatServerPacket(string line)
        {
            if (line.StartsWith("PROFILE|", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("PROFILEUPDATED|", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("PROFILEAVATAR_REMOVED|", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("PROFILEERR|", StringComparison.OrdinalIgnoreCase))
            {
                HandleProfileServerPacket(line);
                return;
            }

            if (line.StartsWith("SYS|"))
            {
                // SYS and MSG share one queue. The flag marks the payload as a system line instead
                // of a user message.
                QueuePublicChatServerPacket(line.Substring(4), true);
                return;
            }

            if (line.StartsWith("MSG|"))
            {
                QueuePublicChatServerPacket(line.Substring(4), false);
                return;
            }

            if (line.StartsWith("USERLIST|"))
            {
                QueueAuthoritativeRoomUserList(line.Substring(9));
                return;
            }

            if (line.StartsWith("USERJOIN|"))
            {
                QueueRoomParticipantJoin(line.Substring(9));
                return;
            }

            if (line.StartsWith("USERLEAVE|"))
            {
                QueueRoomParticipantLeave(line.Substring(10));
                return;
            }

            if (line.StartsWith("ROOMCOUNTS|"))
            {
                HandleRoomCounts(line.Substring(11));
                return;
            }

            if (line.StartsWith("ROOMCAPACITY|"))
            {
                HandleRoomCapacityPacket(line.Substring(13));
                return;
            }

            // An upload token must be 20 to 128 characters after cleaning. A token of the wrong
            // length also clears the stored one, so a token from an earlier session is not reused.
            if (line.StartsWith("UPLOADAUTH|", StringComparison.OrdinalIgnoreCase))
            {
                string tokenText = CleanNetworkText(line.Substring("UPLOADAUTH|".Length));
                if (tokenText.Length < 20 || tokenText.Length > 128)
                {
                    fileUploadAuthToken = string.Empty;
                    AppLogger.Warn("Rejected invalid upload authentication token from server.");
                    return;
                }

                fileUploadAuthToken = tokenText;
                AppLogger.Info("Authenticated upload session token accepted for the current room connection.");
                return;
            }
            // Layout is TURNCONFIG|uri|user|password|expiry. The first three fields are Base64 of
            // UTF-8 text. Expiry is parsed with invariant culture and round-trip kind. A short
            // packet, bad Base64, a bad date, or an exception from the setter is logged, and no
            // configuration is applied.
            if (line.StartsWith("TURNCONFIG|", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string[] parts = line.Split(new[] { '|' });
                    if (parts.Length < 5)
                        throw new System.IO.InvalidDataException("TURN configuration packet was incomplete.");

                    string uriText = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                    string usernameText = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                    string passwordText = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));
                    DateTime expiresUtc;
                    if (!DateTime.TryParse(
                            parts[4],
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind,
                            out expiresUtc))
                    {
                        throw new System.IO.InvalidDataException("TURN configuration expiry was invalid.");
                    }

                    ReapersIceConfiguration.SetRuntimeTurnConfiguration(
                        uriText,
                        usernameText,
                        passwordText,
                        expiresUtc);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("TURN configuration packet was rejected.", ex);
                }
                return;
            }

            if (line.StartsWith("TURNCONFIGERR|", StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Warn("Server TURN configuration is unavailable.");
                return;
            }

            // Uses the same 20–128 length rule as upload tokens. When the token actually changes,
            // both the room voice sequence and the private voice sequence restart at zero so they
            // begin fresh for the new token. Interlocked is used because other threads read
            // voiceSequence.
            if (line.StartsWith("VOICEAUTH|", StringComparison.OrdinalIgnoreCase))
            {
                string tokenText = CleanNetworkText(line.Substring("VOICEAUTH|".Length));
                if (tokenText.Length < 20 || tokenText.Length > 128)
                {
                    voiceAuthToken = string.Empty;
                    AppLogger.Warn("Rejected invalid voice authentication token from server.");
                    return;
                }

                bool replacedToken = !string.Equals(voiceAuthToken, tokenText, StringComparison.Ordinal);
                voiceAuthToken = tokenText;
                if (replacedToken)
                {
                    Interlocked.Exchange(ref voiceSequence, 0L);
                    privateVoiceSessionState.ResetPacketSequence();
                }
                AppLogger.Info("Authenticated voice session token accepted for the current room connection.");

                // Channels that are already enabled re-send their join with the new token.
                // Channels that are off stay off.
                if (voiceEnabled)
                {
                    SendVoiceJoin(false);
                }

                if (privateVoiceEnabled)
                {
                    SendPrivateVoiceJoin(false);
                }

                return;
            }

            // Layout is PVCODEC|a|b. The two fields are passed on unchanged, and shorter lines are
            // ignored.
            if (line.StartsWith("PVCODEC|", StringComparison.Ordinal))
            {
                string[] parts = line.Split(new[] { '|' });
                if (parts.Length >= 3)
                {
                    SetPrivateVoicePeerCodecCapability(parts[1], parts[2]);
                }

                return;
            }

            if (line.StartsWith("VOICE|"))
            {
                AddSystemMessage("Voice relay available.");
                return;
            }

            if (line.StartsWith("PONG|"))
            {
                AddSystemMessage("Server pong.");
                return;
            }
        }

        #endregion
        #region Room Actions, Conference Control Plane, and Moderation

        /// <summary>
        /// The order matters here. "CONF" has no '|', so any line starting with those four letters
        /// goes to the conference handler first. CLEARCHAT| is caught here before the moderation
        /// table, and "CLEARCHATOK|" does not match it. Lines no branch recognises go to the
        /// moderation result parser.
        /// </summary>
        private void HandleRoomActionsServerPacket(string line)
        {
            if (line.StartsWith("CONF", StringComparison.Ordinal))
            {
                HandlePrivateConferenceServerPacket(line);
                return;
            }

            if (line.StartsWith("PRIVATEHOST|"))
            {
                HandlePrivateRoomHostPacket(line);
                return;
            }

            if (line.StartsWith("PRIVATEROOMCLOSED|"))
            {
                HandlePrivateRoomClosedPacketAsync(line);
                return;
            }

            if (line.StartsWith("ROOMINVITE|"))
            {
                HandlePublicRoomInviteNoticeAsync(line);
                return;
            }

            if (line.StartsWith("PRIVATEINVITE|"))
            {
                HandlePrivateRoomInviteNoticeAsync(line);
                return;
            }

            if (line.StartsWith("CLEARCHAT|", StringComparison.OrdinalIgnoreCase))
            {
                HandleAuthoritativeRoomChatClear(line);
                return;
            }


            if (line.StartsWith("INVITEOK|"))
            {
                AddSystemMessage(line.Substring(9));
                return;
            }

            if (line.StartsWith("INVITEERR|"))
            {
                PlayErrorSound();
                AddSystemMessage("Invite failed: " + line.Substring(10));
                return;
            }

            // A kick reply is shown only if it matches an outstanding kick request. Otherwise it
            // is dropped without a message. 7 is the length of "KICKOK|".
            if (line.StartsWith("KICKOK|"))
            {
                if (!TryConsumeKickResponse(line))
                {
                    return;
                }

                AddSystemMessage(line.Substring(7));
                return;
            }

            if (line.StartsWith("KICKERR|"))
            {
                if (!TryConsumeKickResponse(line))
                {
                    return;
                }

                PlayErrorSound();
                AddSystemMessage("Kick failed: " + line.Substring(8));
                return;
            }

            // Being kicked shows the server reason in chat and in a box, then disconnects from the
            // server.
            if (line.StartsWith("KICKED|"))
            {
                PlayErrorSound();
                AddSystemMessage(line.Substring(7));
                RczMessageBox.Show(line.Substring(7), "Removed From Room");
                DisconnectFromServer(false, null);
                return;
            }

            // The return value is not needed here because this is the last handler in the chain.
            TryHandleAuthoritativeModerationResultPacket(line);
        }

        /// <summary>
        /// Clears the public transcript when the server orders it. If called off the UI thread, it
        /// re-posts itself to the Dispatcher and returns, so the UI collections are only changed on
        /// the UI thread.
        /// </summary>
        private void HandleAuthoritativeRoomChatClear(string line)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        HandleAuthoritativeRoomChatClear(line);
                    }));
                    return;
                }

                // Pending local echoes and render-stability state are reset together with the
                // messages. Otherwise an echo still in flight could put a cleared line back.
                publicChatMessages.Clear();
                ClearPendingLocalPublicChatEchoes();
                ResetPublicChatRenderStability();
                UpdateChatEmptyState();

                // Whatever follows "CLEARCHAT|" is taken as the actor's name, and it is used only
                // in the log line.
                string actorName = line.Length > "CLEARCHAT|".Length
                    ? CleanDisplayText(line.Substring("CLEARCHAT|".Length))
                    : string.Empty;

                AppLogger.Info("Authoritative room transcript clear received"
                    + (string.IsNullOrWhiteSpace(actorName) ? "." : " from " + actorName + "."));
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandleAuthoritativeRoomChatClear failed.", ex);
            }
        }

        /// <summary>
        /// Matches lines of the form OPOK|... or OPERR|... for the listed operations, ignoring
        /// case. It returns true whenever an operation prefix matched, including when the response
        /// was not consumed, and false when no operation matched. "UNBANOK|x" matches only UNBAN,
        /// because "UNBANOK|" does not start with "BANOK|".
        /// </summary>
        private bool TryHandleAuthoritativeModerationResultPacket(string line)
        {
            string[] operationNames = new string[]
            {
                "BAN",
                "UNBAN",
                "BLACKLIST",
                "UNBLACKLIST",
                "MUTE",
                "UNMUTE",
                "ROLE",
                "ANNOUNCE",
                "CLEARCHAT",
                "LOCKROOM",
                "UNLOCKROOM"
            };

            for (int i = 0; i < operationNames.Length; i++)
            {
                string operationName = operationNames[i];
                string okPrefix = operationName + "OK|";
                string errorPrefix = operationName + "ERR|";

                bool successPacket;
                int messageStart;

                if (line.StartsWith(okPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    successPacket = true;
                    messageStart = okPrefix.Length;
                }
                else if (line.StartsWith(errorPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    successPacket = false;
                    messageStart = errorPrefix.Length;
                }
                else
                {
                    continue;
                }

                string requestId;
                string remainder;
                // A reply that does not match an outstanding request is swallowed (true is
                // returned) and shows no message. The remainder from this call is not used.
                // Messages below are taken from the raw line.
                if (!TryConsumeModerationResponse(
                    operationName,
                    successPacket,
                    line,
                    out requestId,
                    out remainder))
                {
                    return true;
                }

                if (successPacket)
                {
                    // The coordinator only hears about successes. A failed reply changes no
                    // coordinator state here.
                    if (adminModerationCoordinator != null)
                    {
                        adminModerationCoordinator.ApplyAuthoritativeResult(
                            operationName,
                            requestId,
                            true);
                    }

                    // The lock flag follows only the server's confirmation, never the local
                    // request, so it matches the room's real access state.
                    if (string.Equals(operationName, "LOCKROOM", StringComparison.OrdinalIgnoreCase))
                    {
                        currentRoomIsLocked = true;
                        if (adminModerationCoordinator != null)
                            adminModerationCoordinator.SetRoomLockState(
                                true,
                                "Room locked. New joins are blocked.");

                        AppLogger.Info("Authoritative room access state changed. Room=" + roomName + ", Locked=True.");
                    }
                    else if (string.Equals(operationName, "UNLOCKROOM", StringComparison.OrdinalIgnoreCase))
                    {
                        currentRoomIsLocked = false;
                        if (adminModerationCoordinator != null)
                            adminModerationCoordinator.SetRoomLockState(
                                false,
                                "Room unlocked. New joins are allowed.");

                        AppLogger.Info("Authoritative room access state changed. Room=" + roomName + ", Locked=False.");
                    }

                    // The text after the prefix is shown. "MUTEOK|" is exactly as long as its
                    // prefix, so it shows "MUTE confirmed by the server.". A message that is only
                    // whitespace becomes empty after Trim and falls back to the same text below.
                    string successMessage = line.Length > messageStart
                        ? line.Substring(messageStart).Trim()
                        : operationName + " confirmed by the server.";

                    AddSystemMessage(string.IsNullOrWhiteSpace(successMessage)
                        ? operationName + " confirmed by the server."
                        : successMessage);
                }
                else
                {
                    PlayErrorSound();

                    string errorMessage = line.Length > messageStart
                        ? line.Substring(messageStart).Trim()
                        : operationName + " was rejected by the server.";

                    AddSystemMessage(operationName + " failed: " + errorMessage);
                }

                return true;
            }

            return false;
        }

        #endregion
        #region Private Message Protocol Intake

        /// <summary>
        /// Routes private-message packets. The PMSESSION* prefixes are checked first and use
        /// ordinal, case-sensitive matching. A session error plays the error sound before its
        /// handler runs. Unmatched lines are ignored.
        /// </summary>
        private void HandlePrivateMessagesServerPacket(string line)
        {
            if (line.StartsWith("PMSESSIONSTATE|", StringComparison.Ordinal))
            {
                HandlePrivateSessionStatePacket(line);
                return;
            }

            if (line.StartsWith("PMSESSIONFROM|", StringComparison.Ordinal))
            {
                HandlePrivateSessionFromPacket(line);
                return;
            }

            if (line.StartsWith("PMSESSIONTO|", StringComparison.Ordinal))
            {
                HandlePrivateSessionToPacket(line);
                return;
            }

            if (line.StartsWith("PMSESSIONCLOSED|", StringComparison.Ordinal))
            {
                HandlePrivateSessionClosedPacket(line);
                return;
            }

            if (line.StartsWith("PMSESSIONERR|", StringComparison.Ordinal))
            {
                PlayErrorSound();
                HandlePrivateSessionErrorPacket(line);
                return;
            }

            if (line.StartsWith("PMUSERLIST|", StringComparison.Ordinal))
            {
                HandlePrivateMessageUserListPacket(line);
                return;
            }

            if (line.StartsWith("PMFROM|"))
            {
                HandleIncomingPrivateMessage(line);
                return;
            }

            if (line.StartsWith("PMTO|"))
            {
                HandleOutgoingPrivateMessageEcho(line);
                return;
            }

            if (line.StartsWith("PMERR|"))
            {
                PlayErrorSound();
                // 6 is the length of "PMERR|". Only the text after it is reported.
                ReportPrivateMessageProtocolError(line.Substring(6));
                return;
            }
        }

        #endregion

        #region Notifications / 3PT Platinum

        /// <summary>
        /// Creates the notification controller the first time it is used. After
        /// DisposePlatinumNotifications sets the field to null, the next access builds a new one.
        /// </summary>
        private Services.Notifications.PlatinumNotificationController PlatinumNotifications
        {
            get
            {
                if (platinumNotificationController == null)
                {
                    platinumNotificationController =
                        new Services.Notifications.PlatinumNotificationController(this);
                }

                return platinumNotificationController;
            }
        }

        /// <summary>
        /// An in-app card counts as visible only when the window is shown and not minimized.
        /// Otherwise the tray is used.
        /// </summary>
        private bool ShouldShowInAppNotificationCard()
        {
            return IsVisible && WindowState != WindowState.Minimized;
        }

        /// <summary>
        /// Messages longer than 150 characters are cut to 147 characters plus "...". A
        /// 200-character message is shown as exactly 150 characters. Empty senders and messages get
        /// placeholder text.
        /// </summary>
        private void ShowPrivateMessagePlatinumNotification(string senderName, string message)
        {
            string safeSender = string.IsNullOrWhiteSpace(senderName) ? "Unknown user" : senderName.Trim();
            string safeMessage = string.IsNullOrWhiteSpace(message) ? "Sent you a private message." : message.Trim();
            if (safeMessage.Length > 150)
                safeMessage = safeMessage.Substring(0, 147) + "...";

            // The same sender and the same trimmed text within 3 seconds is shown only once. The
            // check runs on the truncated text.
            if (ShouldSuppressRepeatedNotification(
                    "private",
                    safeSender,
                    safeMessage,
                    TimeSpan.FromSeconds(3)))
            {
                AppLogger.Info("Suppressed repeated private-message notification from " + safeSender + ".");
                return;
            }

            if (!ShouldShowInAppNotificationCard())
            {
                ShowTrayNotification(
                    "PRIVATE MESSAGE · " + safeSender,
                    safeMessage,
                    WinFormsToolTipIcon.Info);
                return;
            }

            // The card key uses the lowercased sender. Clicking the card restores the window and
            // opens that sender's private chat.
            PlatinumNotifications.Show(
                "private:" + safeSender.ToLowerInvariant(),
                "PRIVATE MESSAGE",
                safeSender,
                safeMessage,
                false,
                delegate
                {
                    RestoreFromTray();
                    OpenPrivateMessageWindow(safeSender, true);
                },
                8);
        }

        /// <summary>
        /// Urgent notifications use a 1-second duplicate window; others use 4 seconds. Urgent ones
        /// always show as an in-app card, even when the window is hidden or minimized. Non-urgent
        /// ones go to the tray in that case.
        /// </summary>
        private void ShowPlatinumGeneralNotification(string title, string message, bool urgent)
        {
            if (ShouldSuppressRepeatedNotification(
                    urgent ? "urgent" : "general",
                    title,
                    message,
                    urgent ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(4)))
            {
                AppLogger.Info("Suppressed repeated general notification: " + (title ?? "Notification") + ".");
                return;
            }
            if (!ShouldShowInAppNotificationCard() && !urgent)
            {
                ShowTrayNotification(title, message, WinFormsToolTipIcon.Info);
                return;
            }

            PlatinumNotifications.Show(
                "general:" + (title ?? "notification").ToLowerInvariant(),
                urgent ? "ACTION REQUIRED" : "REAPERS CHAT ZONE",
                title,
                message,
                urgent,
                delegate
                {
                    StartPlatinumGeneralNotificationAction(title);
                },
                urgent ? 0 : 8);
        }


        /// <summary>
        /// Starts the open action without waiting for it. The OnlyOnFaulted continuation logs the
        /// base exception of any fault that escapes the async method. It runs on the default
        /// scheduler, so it does not need the UI thread.
        /// </summary>
        private void StartPlatinumGeneralNotificationAction(string title)
        {
            OpenPlatinumGeneralNotificationActionAsync(title)
                .ContinueWith(delegate(System.Threading.Tasks.Task task)
                {
                    if (task != null && task.IsFaulted && task.Exception != null)
                    {
                        AppLogger.Error(
                            "Conference notification OPEN task failed.",
                            task.Exception.GetBaseException());
                    }
                }, System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted,
                System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Runs when a general notification card is clicked. "CAMERA INVITE" and "INCOMING CAMERA
        /// CALL" (ignoring case) open the camera conference. Any other title only restores and
        /// focuses the main window. Exceptions are logged, sounded and posted to chat, not
        /// rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task OpenPlatinumGeneralNotificationActionAsync(string title)
        {
            try
            {
                RestoreFromTray();

                string safeTitle = string.IsNullOrWhiteSpace(title) ? string.Empty : title.Trim();
                bool inviteAction = string.Equals(safeTitle, "CAMERA INVITE", StringComparison.OrdinalIgnoreCase);
                bool incomingCallAction = string.Equals(safeTitle, "INCOMING CAMERA CALL", StringComparison.OrdinalIgnoreCase);

                if (!inviteAction && !incomingCallAction)
                {
                    if (WindowState == WindowState.Minimized)
                        WindowState = WindowState.Normal;

                    Activate();
                    Focus();
                    return;
                }

                AppLogger.Info("Conference notification OPEN selected. Title=" + safeTitle + ".");

                // For an invite, the conference window is made to exist and take focus before the
                // accept is sent, so the accepted session has a window to show in.
                if (inviteAction)
                {
                    if (!cameraConferenceController.WindowCoordinator.TryFocusExisting())
                    {
                        ShowCameraConferenceWindow();
                        cameraConferenceController.WindowCoordinator.TryFocusExisting();
                    }

                    await ConferenceAcceptAsync();
                }
                else
                {
                    // For a call, an existing window is reused. Otherwise preparation must succeed
                    // before a window is shown, and a failed preparation ends the action with only
                    // a log entry.
                    if (!cameraConferenceController.WindowCoordinator.TryFocusExisting())
                    {
                        bool prepared = await PrepareConferenceAsync();
                        if (!prepared)
                        {
                            AppLogger.Warn("Conference notification OPEN could not prepare the conference window.");
                            return;
                        }

                        ShowCameraConferenceWindow();
                    }
                }

                // The window is refreshed after accept or preparation, then focused again. It is
                // shown a second time if it closed in the meantime.
                ConferenceRefreshWindow();

                if (!cameraConferenceController.WindowCoordinator.TryFocusExisting())
                {
                    ShowCameraConferenceWindow();
                    cameraConferenceController.WindowCoordinator.TryFocusExisting();
                }

                AppLogger.Info("Conference notification OPEN completed. Title=" + safeTitle + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenPlatinumGeneralNotificationActionAsync failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CONFERENCE ERROR] Could not open the conference invitation: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Disposes the controller and clears the field, so a later notification creates a new
        /// controller instead of using a disposed one.
        /// </summary>
        private void DisposePlatinumNotifications()
        {
            if (platinumNotificationController == null)
                return;

            platinumNotificationController.Dispose();
            platinumNotificationController = null;
        }

        /// <summary>
        /// Returns true when the same channel, key and message were shown within duplicateWindow.
        /// Otherwise it records the time and returns false. Channel and key ignore case and
        /// surrounding spaces. The message is trimmed but case is kept. "private|sender|hi" shown
        /// at time t and again at t+2s inside a 3s window is suppressed. A suppressed call does not
        /// update the timestamp, so the window is measured from the last display.
        /// </summary>
        private bool ShouldSuppressRepeatedNotification(
            string channel,
            string key,
            string message,
            TimeSpan duplicateWindow)
        {
            string safeChannel = (channel ?? string.Empty).Trim().ToLowerInvariant();
            string safeKey = (key ?? string.Empty).Trim().ToLowerInvariant();
            string safeMessage = (message ?? string.Empty).Trim();
            string composite = safeChannel + "|" + safeKey + "|" + safeMessage;
            DateTime now = DateTime.UtcNow;

            // The lock keeps every read, write and prune of the shared table as one step, because
            // notifications can come from more than one thread.
            lock (notificationReliabilitySync)
            {
                DateTime lastDisplayed;
                if (recentNotificationDeliveries.TryGetValue(composite, out lastDisplayed) &&
                    now - lastDisplayed <= duplicateWindow)
                {
                    return true;
                }

                recentNotificationDeliveries[composite] = now;

                // Pruning starts only above 160 entries. First, entries older than 2 minutes are
                // removed. Then the oldest are evicted one at a time until 128 remain. For
                // example, 161 entries all newer than 2 minutes lose their 33 oldest.
                if (recentNotificationDeliveries.Count > 160)
                {
                    List<string> staleKeys = new List<string>();
                    foreach (var entry in recentNotificationDeliveries)
                    {
                        if (now - entry.Value > TimeSpan.FromMinutes(2))
                            staleKeys.Add(entry.Key);
                    }

                    for (int i = 0; i < staleKeys.Count; i++)
                        recentNotificationDeliveries.Remove(staleKeys[i]);

                    while (recentNotificationDeliveries.Count > 128)
                    {
                        string oldestKey = null;
                        DateTime oldestValue = DateTime.MaxValue;
                        foreach (var entry in recentNotificationDeliveries)
                        {
                            if (entry.Value < oldestValue)
                            {
                                oldestKey = entry.Key;
                                oldestValue = entry.Value;
                            }
                        }

                        // Stops the loop if no entry was picked as oldest. That can only happen
                        // when every timestamp equals DateTime.MaxValue.
                        if (oldestKey == null)
                            break;

                        recentNotificationDeliveries.Remove(oldestKey);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Forgets every recorded delivery, so the next notification of any kind is shown even if
        /// it repeats one just displayed.
        /// </summary>
        private void ResetNotificationReliabilityState()
        {
            lock (notificationReliabilitySync)
                recentNotificationDeliveries.Clear();
        }
        #endregion

        #region Audio Queue

        private void PlayPrivateMessageSound()
        {
            PlayAppSound("private_message.wav");
        }



        #endregion




        /// <summary>
        /// Cleans the target name and the message text, then sends the message. An empty target or
        /// message throws InvalidOperationException with text meant for the user, so the calling
        /// code must catch it and show it.
        /// </summary>
        internal async System.Threading.Tasks.Task ConferenceSendPrivateChatAsync(string targetUser, string message)
        {
            targetUser = CleanUserDisplayName(targetUser);
            message = CleanPrivateMessageText(message);

            if (string.IsNullOrWhiteSpace(targetUser))
                throw new InvalidOperationException("Select a friend first.");

            if (string.IsNullOrWhiteSpace(message))
                throw new InvalidOperationException("Enter a message first.");

            await SendPrivateMessage(targetUser, message);
        }

        /// <summary>
        /// Returns true when a private message is a camera alert of the form "[CAMERA
        /// ALERT]|kind|x|room" and it has been handled. The caller should then not show it as a
        /// normal message. Otherwise, or if an exception occurs, it returns false. "[CAMERA
        /// ALERT]|invite|x|Lobby" gives kind INVITE and room Lobby. With fewer than 4 parts, the
        /// current room name is used.
        /// </summary>
        private bool HandleCameraConferenceAlertPrivateMessage(string senderName, string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message) || !message.StartsWith("[CAMERA ALERT]|", StringComparison.OrdinalIgnoreCase))
                    return false;

                string[] parts = message.Split(new[] { '|' });
                string kind = parts.Length > 1 ? CleanDisplayText(parts[1]).ToUpperInvariant() : "CAMERA";
                string roomHint = parts.Length > 3 ? CleanDisplayText(parts[3]) : roomName;

                // The receive time is recorded for every alert kind before branching.
                cameraConferenceController.LastIncomingUtc = DateTime.UtcNow;

                if (kind == "INVITE")
                {
                    cameraConferenceController.LastInviteFrom = senderName;
                    cameraConferenceController.LastInviteRoom = roomHint;
                    UpdateCameraConferenceIncomingStatusText();
                    StartCameraConferenceAcceptFlash("private-message-invite");
                    StartReapersTaskbarAttention();
                    ShowReapersProNotification("CAMERA INVITE", senderName + " invited you to camera conference in " + roomHint + ".", true);
                    AddSystemMessage("[CAMERA] Camera invite notification from " + senderName + ".");
                    return true;
                }

                if (kind == "CALL")
                {
                    // A call notice carries no offer payload, so the payload is blanked. The
                    // sender becomes the call target, and the user must accept from the camera
                    // window.
                    cameraConferenceController.PendingOfferFrom = senderName;
                    cameraConferenceController.PendingOfferPayload = "";
                    cameraConferenceController.LastInviteFrom = senderName;
                    cameraConferenceController.LastInviteRoom = roomHint;
                    cameraConferenceController.CallTarget = senderName;
                    MarkCameraConferenceCallStatus("call-notified");
                    UpdateCameraConferenceIncomingStatusText();
                    StartCameraConferenceAcceptFlash("private-message-call");
                    StartReapersTaskbarAttention();
                    ShowReapersProNotification("INCOMING CAMERA CALL", senderName + " is trying to start a camera call. Open camera and press ACCEPT.", true);
                    AddSystemMessage("[CAMERA] Incoming camera call notification from " + senderName + ".");
                    return true;
                }

                // Any other kind, including an alert with no kind field, gets a generic
                // notification. It still counts as handled.
                ShowReapersProNotification("CAMERA ALERT", senderName + " sent a camera alert.", true);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandleCameraConferenceAlertPrivateMessage failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// The whole body is wrapped in try/catch because this is an async void event handler. An
        /// exception escaping it would not reach any caller, so errors are posted to chat instead.
        /// </summary>
        private async void PrivateChatButton_Click(
            object sender,
            System.Windows.RoutedEventArgs e)
        {
            try
            {
                PlayButtonClickSound();

                // A signed-in account in the home waiting state may open private chat even without
                // an active room connection.
                bool hasPreparedSession = IsHomeWaitingState(CurrentConnectionRoomState)
                    && HasActiveAccountLogin();

                if (!IsConnectionActive(CurrentConnectionRoomState) && !hasPreparedSession)
                {
                    AddSystemMessage("[SYSTEM] Sign in first, then open Private Chat.");
                    return;
                }

                object selectedItem = GetSelectedUserFromListBox();
                string targetUser = selectedItem == null ? "" : selectedItem.ToString().Trim();

                targetUser = CleanUserDisplayName(targetUser);

                // If no user is selected, the global directory opens so the user can choose
                // someone there.
                if (string.IsNullOrWhiteSpace(targetUser))
                {
                    await ShowGlobalPrivateChatDirectory();
                    return;
                }

                // The user's own name, compared without case, is refused, so a chat with oneself
                // is never opened.
                if (targetUser.Equals(username, StringComparison.OrdinalIgnoreCase))
                {
                    AddSystemMessage("[SYSTEM] Select a different user.");
                    return;
                }

                OpenPrivateMessageWindow(targetUser, true);
            }
            catch (Exception ex)
            {
                AddSystemMessage("[SYSTEM] Private chat error: " + ex.Message);
            }
        }
    }
}

/*
 * Partial window logic for per-room notification profiles, accessibility themes, message
 * reactions, role-based permissions, sharing rules, client updates, diagnostics fallbacks and the
 * connection/room state machine. Connection state is one int field that is swapped atomically.
 * Every transition clears the room-authority flag unless it lands on ConnectedRoom, and it queues
 * a UI refresh. Permission checks such as invite, kick and admin first require that settled
 * authority and a live writer. They then combine creator, private-host and role checks, and the
 * host-action controller pulls the result through BuildHostActionPermissionSnapshot. Reaction
 * packets are applied on the dispatcher only if the session ticket and room captured on receipt
 * still match.
 */
using Concentus.Enums;
using Concentus.Structs;
using Emoji.Wpf;
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ObneBex.Services.Configuration;
using ObneBex.Services.Diagnostics;
using ObneBex.Services.Notifications;
using ObneBex.Services.Lifetime;
using ObneBex.Services.Permissions;
using ObneBex.Services.Updates;
using NAudio.CoreAudioApi;

namespace ObneBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        private void SetCurrentRoomNotificationProfile(RoomNotificationProfile profile)
        {
            // Blank or whitespace room names share one fixed default key, and other names are
            // trimmed, so " Lobby " and "Lobby" map to the same profile entry.
            var roomKey = string.IsNullOrWhiteSpace(roomName) ? "Reapers Chat Zone" : roomName.Trim();
            // The indexer overwrites any earlier profile for the room, and the whole map is
            // persisted right away through SaveSettings.
            roomNotificationProfiles[roomKey] = profile;
            SaveSettings();
            AddSystemMessage("Notification profile for " + roomKey + ": " + profile.ToString() + ".");
        }
        private string SerializeRoomNotificationProfiles()
        {
            // Each pair becomes escapedRoom:Profile, and pairs are joined with ';'.
            // Uri.EscapeDataString percent-encodes ':' and ';' inside room names, so a room "a:b"
            // set to Silent is written as "a%3Ab:Silent" and cannot break the separators.
            return string.Join(";", roomNotificationProfiles.Select(p => Uri.EscapeDataString(p.Key) + ":" + p.Value.ToString()));
        }
        private void LoadRoomNotificationProfiles(string value)
        {
            // The existing map is cleared first, so loading replaces the profiles rather than
            // merging into them. A null or empty value leaves the map empty.
            roomNotificationProfiles.Clear();
            foreach (string item in (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // LastIndexOf is used because the profile name never contains ':', while only the
                // encoded room name comes before it. For "a%3Ab:Silent" the index lands just
                // before "Silent".
                int separatorIndex = item.LastIndexOf(':');
                RoomNotificationProfile profile;
                // An entry is dropped silently if it has no room part (separator at index 0 or
                // missing) or an unknown profile name. Parsing ignores case, so "silent" is
                // accepted.
                if (separatorIndex > 0 && Enum.TryParse(item.Substring(separatorIndex + 1), true, out profile))
                    roomNotificationProfiles[Uri.UnescapeDataString(item.Substring(0, separatorIndex))] = profile;
            }
        }
        private void ApplyAccessibilityTheme(AccessibilityThemeMode mode)
        {
            // The field is updated before the Application check, so with no current Application
            // the mode is remembered but not applied or saved.
            accessibilityThemeMode = mode;
            var app = Application.Current;
            if (app == null) return;
            var existing = false;
            // The loop walks backwards so that RemoveAt does not shift the indexes of dictionaries
            // still to be visited. It removes every merged dictionary whose source path contains
            // the accessibility theme folder.
            for (int i = app.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
            {
                Uri source = app.Resources.MergedDictionaries[i].Source;
                if (source != null && source.OriginalString.IndexOf("Themes/Accessibility/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    app.Resources.MergedDictionaries.RemoveAt(i);
                    existing = true;
                }
            }
            // Dark adds no dictionary. The runtime skin is re-applied only when an accessibility
            // dictionary was actually removed, because only then did the resources change.
            if (mode == AccessibilityThemeMode.Dark)
            {
                if (existing)
                    RczSkinManager.ApplyMainWindowRuntimeSkin(this);
            }
            else
            {
                // Any mode other than Dark and Light falls through to the high-contrast
                // dictionary.
                string fileName = mode == AccessibilityThemeMode.Light ? "Light.xaml" : "HighContrast.xaml";
                app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/Accessibility/" + fileName, UriKind.Relative) });
                RczSkinManager.ApplyMainWindowRuntimeSkin(this);
            }
            SaveSettings();
        }
        private string BuildReactionMessageKey(ChatLineItem item)
        {
            if (item == null)
                return string.Empty;
            // The sender is trimmed and lowercased before hashing, and local-echo labels are
            // replaced by the signed-in username. This lets the local copy of your own message
            // hash to the same key that other clients compute.
            string sender = (item.SenderName ?? string.Empty).Trim();
            if (string.Equals(sender, "You", StringComparison.OrdinalIgnoreCase) || string.Equals(sender, "[You]", StringComparison.OrdinalIgnoreCase))
                sender = (username ?? string.Empty).Trim();
            // MessageText takes priority over DisplayText. For sender "Alice" and text " hi ", the
            // hashed input is "alice|hi".
            string raw = sender.ToLowerInvariant() + "|" + (item.MessageText ?? item.DisplayText ?? string.Empty).Trim();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // Only the first 16 of the 32 SHA-256 bytes are kept, and they are rendered as 32
                // uppercase hex characters with the dashes from BitConverter removed. A null item
                // gives an empty key.
                return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty);
            }
        }
        private async void ChatReactionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
                return;
            // The chat row is found through the menu's ContextMenu PlacementTarget, and the
            // handler exits quietly if any link in that chain is not the expected type.
            var contextMenu = menuItem.Parent as ContextMenu;
            var listItem = contextMenu != null ? contextMenu.PlacementTarget as ListBoxItem : null;
            var item = listItem != null ? listItem.DataContext as ChatLineItem : null;
            if (item == null)
                return;
            // The emoji to send travels in the menu item's Tag. Items without a tag do nothing.
            string emoji = menuItem.Tag as string;
            if (string.IsNullOrWhiteSpace(emoji))
                return;
            string key = BuildReactionMessageKey(item);
            // TryBeginReactionOperation gates duplicate in-flight sends for the same key and
            // emoji. A refused begin returns before the try, so EndReactionOperation runs only for
            // operations that began.
            if (!TryBeginReactionOperation(key, emoji))
                return;
            try
            {
                // The packet is REACT|key|emoji. When not connected nothing is sent, but the
                // finally block still ends the operation.
                if (writer != null && IsConnectionActive(CurrentConnectionRoomState))
                    await SendCurrentServerPacketAsync("REACT|" + key + "|" + emoji);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Sending message reaction failed.", ex);
            }
            finally
            {
                EndReactionOperation(key, emoji);
            }
        }
        private bool HandleReactionPacket(string line)
        {
            // Error replies are checked first and always count as handled. The server's text is
            // cleaned, and a fixed message is used if nothing remains.
            if (line.StartsWith("REACTIONERR|", StringComparison.OrdinalIgnoreCase))
            {
                string message = CleanDisplayText(line.Substring("REACTIONERR|".Length));
                if (string.IsNullOrWhiteSpace(message))
                    message = "The reaction could not be applied.";
                AppLogger.Warn("Reaction rejected by server: " + message);
                AddSystemMessage(message);
                return true;
            }
            // False is returned only when the line is not a reaction packet at all, so the caller
            // can try other handlers. Malformed reaction packets still return true and are
            // consumed.
            if (!line.StartsWith("REACTION|", StringComparison.OrdinalIgnoreCase))
                return false;
            // The split is limited to 4 parts, so the count field receives any remaining text. For
            // example, "REACTION|ABC|👍|12" gives key ABC, emoji 👍 and count 12.
            string[] parts = line.Split(new[] { '|' }, 4);
            if (parts.Length < 4)
                return true;
            int safeCount;
            // A count that is not a number becomes 0, which later removes that emoji from the
            // message's counts.
            if (!int.TryParse(parts[3], out safeCount))
                safeCount = 0;
            string messageKey = parts[1];
            string emoji = parts[2];
            if (!IsValidReactionMessageKey(messageKey) || !IsSupportedReactionEmoji(emoji))
            {
                AppLogger.Warn("Rejected malformed or unsupported reaction packet.");
                return true;
            }
            // Counts are clamped to 0..9999. For example, 12000 is stored as 9999 and -3 becomes
            // 0.
            safeCount = Math.Max(0, Math.Min(9999, safeCount));
            // The session ticket and room are captured now. If the dispatcher runs the update
            // after a reconnect or room change, the check inside apply discards it instead of
            // writing counts into the wrong session.
            var ticket = CaptureConnectionSessionWorkTicket();
            var roomAtReceipt = roomName ?? string.Empty;
            Action apply = delegate
            {
                if (!IsCurrentConnectionSessionWork(ticket) || !IsConnectionActive(CurrentConnectionRoomState) ||
                    !string.Equals(roomAtReceipt, roomName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Info("Discarded stale reaction packet after connection or room transition.");
                    return;
                }
                Dictionary<string, int> counts;
                if (!messageReactionCache.TryGetValue(messageKey, out counts))
                {
                    // Once the cache holds MaxReactionMessageKeys entries, one existing key (the
                    // first the dictionary enumerates) is removed before the new key's entry is
                    // created.
                    if (messageReactionCache.Count >= MaxReactionMessageKeys)
                    {
                        var oldestKey = messageReactionCache.Keys.FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(oldestKey))
                            messageReactionCache.Remove(oldestKey);
                    }
                    counts = new Dictionary<string, int>();
                    messageReactionCache[messageKey] = counts;
                }
                if (safeCount <= 0)
                    counts.Remove(emoji);
                else
                    counts[emoji] = safeCount;
                // The summary lists the positive counts separated by two spaces, for example "👍 3
                // ❤ 1". An empty dictionary gives an empty string, which clears the line's
                // reactions.
                string summary = string.Join("  ", counts.Where(pair => pair.Value > 0).Select(pair => pair.Key + " " + pair.Value));
                // Every public line whose recomputed key matches gets the summary. The comparison
                // ignores case because local keys are uppercase hex, and two identical messages
                // from the same sender share one key.
                for (int i = 0; i < publicChatMessages.Count; i++)
                {
                    ChatLineItem candidate = publicChatMessages[i];
                    if (string.Equals(BuildReactionMessageKey(candidate), messageKey, StringComparison.OrdinalIgnoreCase))
                        candidate.ReactionsText = summary;
                }
            };
            // On the UI thread the update runs at once. From another thread it is queued unless
            // the dispatcher is shutting down, in which case it is dropped.
            if (Dispatcher.CheckAccess())
                apply();
            else if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                Dispatcher.BeginInvoke(apply);
            return true;
        }
        private void AddStage2Commands(List<Tuple<string, Action>> commands)
        {
            // Each entry pairs a palette label with the action it runs. The entries are appended
            // in this order to the caller's list.
            commands.Add(Tuple.Create<string, Action>("Notification profile: Silent", () => SetCurrentRoomNotificationProfile(RoomNotificationProfile.Silent)));
            commands.Add(Tuple.Create<string, Action>("Notification profile: Subtle", () => SetCurrentRoomNotificationProfile(RoomNotificationProfile.Subtle)));
            commands.Add(Tuple.Create<string, Action>("Notification profile: Standard", () => SetCurrentRoomNotificationProfile(RoomNotificationProfile.Standard)));
            commands.Add(Tuple.Create<string, Action>("Notification profile: Active", () => SetCurrentRoomNotificationProfile(RoomNotificationProfile.Active)));
            commands.Add(Tuple.Create<string, Action>("Accessibility: Dark", () => ApplyAccessibilityTheme(AccessibilityThemeMode.Dark)));
            commands.Add(Tuple.Create<string, Action>("Accessibility: Light", () => ApplyAccessibilityTheme(AccessibilityThemeMode.Light)));
            commands.Add(Tuple.Create<string, Action>("Accessibility: High Contrast", () => ApplyAccessibilityTheme(AccessibilityThemeMode.HighContrast)));
            commands.Add(Tuple.Create<string, Action>("Toggle minimize to tray", () =>
            {
                // The toggle flips the in-memory flag, persists it and then reports the new value
                // in chat.
                minimizeToTrayEnabled = !minimizeToTrayEnabled;
                SaveSettings();
                AddSystemMessage("Minimize to tray: " + (minimizeToTrayEnabled ? "On" : "Off"));
            }));
        }

        /// <summary>
        /// The flag is stored as an int (1 or 0) so it can be read with Volatile and swapped with
        /// Interlocked from any thread.
        /// </summary>
        private bool IsRoomAuthoritySettled => Volatile.Read(ref roomAuthoritySettledValue) != 0;
        private void SetRoomAuthoritySettled(bool settled, string reason)
        {
            int normalized = settled ? 1 : 0;
            // Exchange returns the old value, so only a real change is logged. Repeated calls with
            // the same value are silent.
            int previous = Interlocked.Exchange(ref roomAuthoritySettledValue, normalized);
            if (previous != normalized)
                AppLogger.Info("Room authority settlement: " + (settled ? "READY" : "PENDING") + ". Reason=" + (reason ?? string.Empty));
        }

        private bool IsHostActionSessionReady()
        {
            // Host actions need exactly ConnectedRoom, unlike IsRoomSessionReadyForFeatures, which
            // accepts any active state such as HomeWaiting or SwitchingRoom.
            return IsRoomAuthoritySettled &&
                   CurrentConnectionRoomState == ConnectionRoomState.ConnectedRoom &&
                   writer != null &&
                   !string.IsNullOrWhiteSpace(roomName);
        }

        private bool IsRoomSessionReadyForFeatures()
        {
            return IsConnectionActive(CurrentConnectionRoomState) &&
                   IsRoomAuthoritySettled &&
                   writer != null &&
                   !string.IsNullOrWhiteSpace(roomName);
        }

        private string GetCurrentSignedInRole()
        {
            try
            {
                // A role settled by the account authority wins. Otherwise the role is looked up
                // for the username. Any exception falls back to "Member" so that permission checks
                // keep working.
                string settled = accountAuthority.CurrentRole;
                if (!string.IsNullOrWhiteSpace(settled))
                    return NormalizeRoleName(settled);
                return NormalizeRoleName(GetUserRole(username));
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetCurrentSignedInRole failed.", ex);
                return "Member";
            }
        }

        private void SetCurrentSignedInRole(string roleName, string reason)
        {
            string safeRole = NormalizeRoleName(roleName);
            accountAuthority.SetRole(safeRole);
            AppLogger.Info("Current account role settled as " + safeRole + ". Reason=" + reason);
        }

        private bool CurrentUserHasRole(string roleName)
        {
            return accountAuthority.HasRole(NormalizeRoleName(roleName));
        }

        private bool IsCurrentUserRecognizedCreator()
        {
            // Both the window's own creator flag and the account authority's creator flag must be
            // set.
            return currentUserIsCreator && accountAuthority.CurrentUserIsCreator;
        }

        private bool IsCurrentUserPrivateRoomHost()
        {
            return currentRoomIsPrivate && currentUserIsPrivateRoomHost;
        }

        private bool CanCurrentUserInvite()
        {
            if (!IsHostActionSessionReady())
                return false;
            string role = GetCurrentSignedInRole();
            // Once the session is ready, every role except Muted and Guest may invite, after the
            // role name has been normalized.
            return !string.Equals(role, "Muted", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(role, "Guest", StringComparison.OrdinalIgnoreCase);
        }

        private bool CanCurrentUserManageConference()
        {
            if (!IsHostActionSessionReady())
                return false;
            // This uses the same rule as CanCurrentUserKick: creator, host of the current private
            // room, Admin or Moderator.
            return IsCurrentUserRecognizedCreator() ||
                   IsCurrentUserPrivateRoomHost() ||
                   CurrentUserHasRole("Admin") ||
                   CurrentUserHasRole("Moderator");
        }

        private bool CanCurrentUserKick()
        {
            if (!IsHostActionSessionReady())
                return false;
            return IsCurrentUserRecognizedCreator() ||
                   IsCurrentUserPrivateRoomHost() ||
                   CurrentUserHasRole("Admin") ||
                   CurrentUserHasRole("Moderator");
        }

        private string GetModerationTargetProtectionFailure(string actionName, string targetUser)
        {
            // The method returns null when the action may be sent, otherwise the message
            // explaining the refusal. The checks run in order, and the first failing one decides.
            string safeTarget = CleanUserDisplayName(targetUser ?? string.Empty);
            string safeAction = string.IsNullOrWhiteSpace(actionName) ? "Moderation action" : actionName.Trim();
            if (string.IsNullOrWhiteSpace(safeTarget))
                return safeAction + " was not sent because no valid user is selected.";

            string signedIn = CleanUserDisplayName(username ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(signedIn) && string.Equals(signedIn, safeTarget, StringComparison.OrdinalIgnoreCase))
                return safeAction + " was not sent because you cannot target your own account.";

            // Creator protection checks the creatorUsers set against the cleaned name before any
            // role comparison.
            bool targetIsCreator = creatorUsers.Contains(safeTarget);
            if (targetIsCreator)
                return safeAction + " was not sent because Creator accounts are protected from moderation actions.";

            string actorRole = GetCurrentSignedInRole();
            string targetRole = NormalizeRoleName(GetUserRole(safeTarget));
            bool actorIsCreator = IsCurrentUserRecognizedCreator();
            bool actorIsAdmin = string.Equals(actorRole, "Admin", StringComparison.OrdinalIgnoreCase);
            bool actorIsModerator = string.Equals(actorRole, "Moderator", StringComparison.OrdinalIgnoreCase);

            // Examples: a Moderator targeting an Admin is stopped here. An Admin targeting a
            // Moderator passes every check and gets null.
            if (string.Equals(targetRole, "Admin", StringComparison.OrdinalIgnoreCase) && !actorIsCreator)
                return safeAction + " was not sent because only the Creator can target an Admin account.";
            if (string.Equals(targetRole, "Moderator", StringComparison.OrdinalIgnoreCase) && !actorIsCreator && !actorIsAdmin)
                return safeAction + " was not sent because Moderator accounts require Admin or Creator authority.";
            if (actorIsModerator && string.Equals(targetRole, "Moderator", StringComparison.OrdinalIgnoreCase))
                return safeAction + " was not sent because Moderators cannot target another Moderator.";

            return null;
        }

        private bool CanCurrentUserOpenAdminDashboard()
        {
            if (!IsHostActionSessionReady())
                return false;
            return IsCurrentUserRecognizedCreator() || CurrentUserHasRole("Admin");
        }

        private HostActionPermissionController EnsureHostActionPermissionController()
        {
            // The controller is created once, on first use. It receives the snapshot builder as a
            // delegate, so each refresh pulls current permissions instead of a copy taken now.
            if (hostActionPermissionController == null)
                hostActionPermissionController = new HostActionPermissionController(
                    Dispatcher,
                    InviteButton,
                    KickButton,
                    AdminButton,
                    BuildHostActionPermissionSnapshot,
                    message => AppLogger.Info(message),
                    (message, exception) => AppLogger.Error(message, exception));
            return hostActionPermissionController;
        }

        private HostActionPermissionSnapshot BuildHostActionPermissionSnapshot()
        {
            bool inviteAvailable = CanCurrentUserInvite();
            bool kickAvailable = CanCurrentUserKick();
            bool adminAvailable = CanCurrentUserOpenAdminDashboard();
            string inviteToolTip = currentRoomIsPrivate
                ? "Invite a friend to this private chat"
                : "Invite a friend to this public room";
            // The tooltip takes the first match in the order Creator, Admin, Moderator. Anyone
            // else who can kick is treated as the private-room host.
            string kickToolTip = IsCurrentUserRecognizedCreator()
                ? "Creator: kick a user from this room"
                : CurrentUserHasRole("Admin")
                    ? "Admin: kick a user from this room"
                    : CurrentUserHasRole("Moderator")
                        ? "Moderator: kick a user from this room"
                        : "Host: kick a user from this private room";
            return new HostActionPermissionSnapshot
            {
                InviteAvailable = inviteAvailable,
                KickAvailable = kickAvailable,
                AdminAvailable = adminAvailable,
                InviteToolTip = inviteToolTip,
                KickToolTip = kickToolTip,
                AdminToolTip = "Creator admin dashboard: bans, blacklist, roles, room control, announcements."
            };
        }

        private void RefreshHostActionsAfterAuthorityChange(string reason)
        {
            try
            {
                EnsureHostActionPermissionController().RefreshAfterAuthorityChange(reason);
                // If authority is lost while the admin dashboard coordinator exists, the dashboard
                // is closed so it cannot keep running admin actions.
                if (!CanCurrentUserOpenAdminDashboard() && adminModerationCoordinator != null)
                    adminModerationCoordinator.CloseForAuthorityLoss();
                ConferenceRefreshWindow();
            }
            catch (Exception ex)
            {
                // Failures are logged with the reason and not rethrown, because this runs from
                // Loaded handlers and authority changes.
                AppLogger.Error("RefreshHostActionsAfterAuthorityChange failed. Reason=" + reason, ex);
            }
        }

        private void HostActionButton_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshHostActionsAfterAuthorityChange("button loaded");
        }

        private void InitializeHostActionPermissionPresentation()
        {
            RefreshHostActionsAfterAuthorityChange("window loaded");
        }

        private void RefreshActionPermissionPresentation()
        {
            EnsureHostActionPermissionController().Present("control state refresh");
        }

        private bool IsCurrentUserPremiumForPublicImageSharing()
        {
            try
            {
                // The local creator-admin check and the Admin role grant the permission before any
                // role string is compared. Three spellings of the premium role are accepted.
                if (IsLocalCreatorAdmin() || CurrentUserHasRole("Admin"))
                    return true;
                string role = GetCurrentSignedInRole();
                return string.Equals(role, "Premium", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(role, "Premium User", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(role, "PremiumUser", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsCurrentUserPremiumForPublicImageSharing failed.", ex);
                return false;
            }
        }

        private bool CanShareImageInCurrentRoom()
        {
            if (!IsConnectionActive(CurrentConnectionRoomState))
                return false;
            return true;
        }

        private bool CanShareFileInCurrentRoom()
        {
            if (!IsConnectionActive(CurrentConnectionRoomState))
                return false;
            // Files need an active connection and either a private-room window or a private
            // current room. Public rooms are always refused.
            return isPrivateRoomWindowInstance || currentRoomIsPrivate;
        }
        private string GetCurrentRoomImageShareBlockMessage()
        {
            return "Join a room before sharing an image.";
        }
        private string GetCurrentRoomFileShareBlockMessage()
        {
            return "Files cannot be shared in public rooms. Use a private chat, private room, or conference.";
        }
        private void RefreshSharingPermissionPresentation()
        {
            try
            {
                bool connected = IsConnectionActive(CurrentConnectionRoomState);
                bool imageAllowed = connected && CanShareImageInCurrentRoom();
                bool fileAllowed = connected && CanShareFileInCurrentRoom();
                // The buttons are null-checked before use, so the method is safe to call before
                // the template has been built. Each button's tooltip shows either the room type or
                // the reason it is blocked.
                if (ShareImageButton != null)
                {
                    ShareImageButton.IsEnabled = imageAllowed;
                    ShareImageButton.ToolTip = imageAllowed
                        ? (currentRoomIsPrivate || isPrivateRoomWindowInstance ? "Share an image in this private room." : "Share an image in this public room.")
                        : GetCurrentRoomImageShareBlockMessage();
                }
                if (ShareFileButton != null)
                {
                    ShareFileButton.IsEnabled = fileAllowed;
                    ShareFileButton.ToolTip = fileAllowed
                        ? "Share a file in this private room."
                        : GetCurrentRoomFileShareBlockMessage();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshSharingPermissionPresentation failed.", ex);
            }
        }

        private bool EnsureCurrentRoomShareAllowed(bool imageOnly)
        {
            // When sharing is refused the method plays the error sound, posts the matching block
            // message to chat and returns false, so callers only need to stop.
            bool allowed = imageOnly ? CanShareImageInCurrentRoom() : CanShareFileInCurrentRoom();
            if (allowed)
                return true;
            PlayErrorSound();
            AddSystemMessage(imageOnly ? GetCurrentRoomImageShareBlockMessage() : GetCurrentRoomFileShareBlockMessage());
            return false;
        }

        private ClientUpdateCoordinator EnsureClientUpdateCoordinator()
        {
            // The manifest URL candidates are passed as a lambda, so they are read from the
            // endpoint configuration each time the coordinator asks, not fixed at creation.
            if (clientUpdateCoordinator == null)
                clientUpdateCoordinator = new ClientUpdateCoordinator(
                    CurrentClientVersion,
                    () => EndpointConfigurationService.Current.GetUpdateManifestUrlCandidates());
            return clientUpdateCoordinator;
        }

        private ClientUpdateWindowPresenter EnsureClientUpdateWindowPresenter()
        {
            // The presenter wraps the same lazily created coordinator and uses
            // CanCurrentUserUseUpdateSystem to gate what it shows.
            if (clientUpdateWindowPresenter == null)
                clientUpdateWindowPresenter = new ClientUpdateWindowPresenter(
                    this,
                    EnsureClientUpdateCoordinator(),
                    PlayButtonClickSound,
                    CanCurrentUserUseUpdateSystem);
            return clientUpdateWindowPresenter;
        }

        private Task<ClientUpdateCheckResult> CheckForClientUpdate()
        {
            return EnsureClientUpdateCoordinator().CheckAsync(CancellationToken.None);
        }

        private void ShowUpdateAvailableWindow(ClientUpdateCheckResult result)
        {
            EnsureClientUpdateWindowPresenter().Show(result);
        }

        private async Task PresentRequiredClientUpdateAsync(string minimumVersion)
        {
            try
            {
                ClientUpdateCheckResult result = await CheckForClientUpdate();
                // If a signed update is found, the update window replaces the warning. Otherwise
                // the message names the server's minimum version, or "a newer release" when none
                // was given.
                if (result != null && result.UpdateAvailable)
                {
                    ShowUpdateAvailableWindow(result);
                    return;
                }

                string requiredVersion = string.IsNullOrWhiteSpace(minimumVersion) ? "a newer release" : minimumVersion.Trim();
                RczMessageBox.Show(
                    "This client must be updated to " + requiredVersion + " or newer before it can connect.\n\n" +
                    (result == null ? "The signed update service did not return an update." : result.StatusMessage),
                    "Reapers Chat Zone Update Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Failures in the check or the window are logged, and the user still sees a
                // required-update warning that includes the exception text.
                AppLogger.Error("Required client update recovery failed.", ex);
                RczMessageBox.Show(
                    "This client is below the server's minimum supported version, and the signed update service could not be reached.\n\n" + ex.Message,
                    "Reapers Chat Zone Update Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void DisposeClientUpdateCoordinator()
        {
            // The presenter is cleared first because it holds the coordinator about to be
            // disposed. The next Ensure call builds both again.
            clientUpdateWindowPresenter = null;
            if (clientUpdateCoordinator == null)
                return;
            clientUpdateCoordinator.Dispose();
            clientUpdateCoordinator = null;
        }

        private void InitializeRuntimeDiagnostics()
        {
            // The coordinator is created at most once, and later calls are ignored.
            if (runtimeDiagnostics != null)
                return;
            runtimeDiagnostics = new RuntimeDiagnosticsCoordinator(this, message => AddSystemMessage(message));
        }

        private void ReportRuntimeFailure(string operation, string userMessage, Exception exception, bool showToUser)
        {
            // Before diagnostics is initialized, failures are only logged and never shown to the
            // user, whatever showToUser says.
            if (runtimeDiagnostics == null)
            {
                AppLogger.Error(operation + ": " + userMessage, exception);
                return;
            }
            runtimeDiagnostics.Failure(operation, userMessage, exception, showToUser);
        }

        private void ReportRuntimeInfo(string operation, string message)
        {
            if (runtimeDiagnostics == null)
            {
                AppLogger.Info(operation + ": " + message);
                return;
            }
            runtimeDiagnostics.Info(operation, message);
        }

        /// <summary>
        /// These properties read from the shared voice hardware on every access, so callers always
        /// see its current UDP client, microphone and playback buffer.
        /// </summary>
        private UdpClient voiceUdpClient { get { return sharedVoiceHardware.UdpClient; } }
        private WaveInEvent waveIn { get { return sharedVoiceHardware.Microphone; } }
        private BufferedWaveProvider playbackBuffer { get { return sharedVoiceHardware.PlaybackBuffer; } }

        // Compatibility adapters. The account/session authority owns these values now.
        private string username
        {
            get { return accountIdentity.Username; }
            set { accountIdentity.Username = value; }
        }
        private string accountSessionToken
        {
            get { return accountSession.SessionToken; }
            // Tokens are normalized on every write, so callers cannot store a raw token in the
            // session.
            set { accountSession.SessionToken = NormalizeOpaqueSessionToken(value); }
        }
        private string accountSessionExpiresUtc
        {
            get { return accountSession.SessionExpiresUtc; }
            set { accountSession.SessionExpiresUtc = value; }
        }
        private bool accountLoginVerifiedLocally
        {
            get { return accountSession.IsLocallyVerified; }
            set { accountSession.IsLocallyVerified = value; }
        }
        private bool accountLoginUsingSavedToken
        {
            get { return accountSession.IsUsingSavedToken; }
            set { accountSession.IsUsingSavedToken = value; }
        }

        private ConnectionRoomState CurrentConnectionRoomState
        {
            // The state is stored as an int so it can be swapped atomically in
            // TransitionConnectionState and read without a lock.
            get { return (ConnectionRoomState)Volatile.Read(ref connectionRoomStateValue); }
        }

        private bool isConnected
        {
            get { return IsConnectionActive(CurrentConnectionRoomState); }
        }

        private void TransitionConnectionState(ConnectionRoomState nextState, string reason)
        {
            // Exchange makes the swap atomic, so when two threads race, only the caller that
            // actually changes the value logs and refreshes. A transition to the same state does
            // nothing.
            ConnectionRoomState previous = (ConnectionRoomState)Interlocked.Exchange(ref connectionRoomStateValue, (int)nextState);
            if (previous != nextState)
            {
                // Any state other than ConnectedRoom clears room authority, so host actions stay
                // disabled until authority is settled again.
                if (nextState != ConnectionRoomState.ConnectedRoom)
                    SetRoomAuthoritySettled(false, "connection state " + nextState.ToString());
                AppLogger.Info("Connection state: " + previous.ToString() + " -> " + nextState.ToString() +
                               (string.IsNullOrWhiteSpace(reason) ? "" : " (" + reason + ")") +
                               "; Generation=" + CurrentConnectionGeneration.ToString());
                // The UI refresh is queued at DataBind priority only after the main UI is ready
                // and while the dispatcher is not shutting down.
                if (mainUiReady && Dispatcher != null && !Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    Dispatcher.BeginInvoke(() =>
                    {
                        UpdateControlState();
                        RefreshChatPresentationState();
                    }, DispatcherPriority.DataBind);
            }
        }

        private static bool IsConnectionActive(ConnectionRoomState state)
        {
            // Only these four states count as connected. Any other state, such as Connecting,
            // Offline or Disconnecting, is treated as not connected.
            return state == ConnectionRoomState.ConnectedRoom ||
                   state == ConnectionRoomState.HomeWaiting ||
                   state == ConnectionRoomState.SwitchingRoom ||
                   state == ConnectionRoomState.ReturningHome;
        }

        private static bool IsDisconnectingState(ConnectionRoomState state)
        {
            return state == ConnectionRoomState.Disconnecting;
        }

        private static bool IsHomeWaitingState(ConnectionRoomState state)
        {
            return state == ConnectionRoomState.HomeWaiting;
        }

        private static bool IsReturningHomeState(ConnectionRoomState state)
        {
            return state == ConnectionRoomState.ReturningHome;
        }

        private static bool IsRoomSwitchingState(ConnectionRoomState state)
        {
            return state == ConnectionRoomState.SwitchingRoom;
        }

        private void MarkConnectionEstablished(string reason)
        {
            ConnectionRoomState current = CurrentConnectionRoomState;
            // Only moves from Offline or Connecting, so a late call cannot pull a room that
            // is switching or waiting at home back to ConnectedRoom.
            if (current == ConnectionRoomState.Offline || current == ConnectionRoomState.Connecting)
                TransitionConnectionState(ConnectionRoomState.ConnectedRoom, reason);
        }

        private void MarkConnectionOffline(string reason)
        {
            // During Disconnecting this call is ignored, so that CompleteDisconnectState, not a
            // failure path, finishes the move to Offline.
            if (CurrentConnectionRoomState != ConnectionRoomState.Disconnecting)
                TransitionConnectionState(ConnectionRoomState.Offline, reason);
        }

        private void BeginDisconnectState(string reason)
        {
            TransitionConnectionState(ConnectionRoomState.Disconnecting, reason);
        }

        private void CompleteDisconnectState(string reason)
        {
            // This is a no-op unless a disconnect is under way, so a completion that arrives late
            // cannot override a newer state.
            if (CurrentConnectionRoomState == ConnectionRoomState.Disconnecting)
                TransitionConnectionState(ConnectionRoomState.Offline, reason);
        }

        private void SetHomeWaitingState(bool enabled, string reason)
        {
            // Turning home waiting off only moves to ConnectedRoom if the state is still
            // HomeWaiting, so it cannot undo a switch or a disconnect that started meanwhile.
            if (enabled)
                TransitionConnectionState(ConnectionRoomState.HomeWaiting, reason);
            else if (CurrentConnectionRoomState == ConnectionRoomState.HomeWaiting)
                TransitionConnectionState(ConnectionRoomState.ConnectedRoom, reason);
        }

        private void BeginReturningHomeState(string reason)
        {
            TransitionConnectionState(ConnectionRoomState.ReturningHome, reason);
        }

        private void CompleteReturningHomeState(string reason)
        {
            // This resolves only from ReturningHome. With the socket still connected, the state
            // becomes HomeWaiting for a personal home room and ConnectedRoom otherwise. A dropped
            // socket gives Offline.
            if (CurrentConnectionRoomState == ConnectionRoomState.ReturningHome)
                TransitionConnectionState(client != null && client.Connected ? (IsPersonalHomeRoom(roomName) ? ConnectionRoomState.HomeWaiting : ConnectionRoomState.ConnectedRoom) : ConnectionRoomState.Offline, reason);
        }

        private void BeginRoomSwitchState(string reason)
        {
            TransitionConnectionState(ConnectionRoomState.SwitchingRoom, reason);
        }

        private void CompleteRoomSwitchState(string reason)
        {
            // This uses the same resolution as returning home, applied only while the state is
            // still SwitchingRoom.
            if (CurrentConnectionRoomState == ConnectionRoomState.SwitchingRoom)
                TransitionConnectionState(client != null && client.Connected ? (IsPersonalHomeRoom(roomName) ? ConnectionRoomState.HomeWaiting : ConnectionRoomState.ConnectedRoom) : ConnectionRoomState.Offline, reason);
        }

        private bool connectionExperienceOverlayVisible
        {
            get { return connectionExperiencePresentationController != null && connectionExperiencePresentationController.IsOverlayVisible; }
        }

        private VoiceTransmitState CurrentVoiceTransmitState
        {
            get { return (VoiceTransmitState)Volatile.Read(ref voiceTransmitStateValue); }
        }

        private static bool IsRoomPushToTalkPhysicalInputDown()
        {
            // The high bit (0x8000) of GetAsyncKeyState means the key is currently down. Either
            // virtual key 0x01 or VirtualKeySpace holds push-to-talk open.
            return (GetAsyncKeyState(0x01) & 0x8000) != 0 ||
                   (GetAsyncKeyState(VirtualKeySpace) & 0x8000) != 0;
        }

        /// <summary>
        /// This reads the push-to-talk state object each time and does not cache the value.
        /// </summary>
        private bool RoomPushToTalkTransmitGateOpen => roomPushToTalkState.IsTransmitGateOpen;
    }
}

/*
 * Handles moderation requests from the admin dashboard window. Each dashboard callback checks its
 * target against the last roster snapshot and asks for confirmation on disruptive actions. It then
 * sends a pipe-delimited command through the injected sender, or, for role changes, calls
 * applyRole. Authority is rechecked through canOpenDashboard before each send, and losing it
 * closes the window and drops the roster snapshot. Refresh and Open store a normalized copy of the
 * roster and roles, while the ban and blacklist sets change only in ApplyAuthoritativeResult (and
 * are emptied by Dispose). pendingActionNames allows one outstanding request per action name: it
 * is set on send and cleared by SetActionPending, ClearPendingActions or a failed send.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace ObneBex.Services.Administration
{
    internal sealed class AdminModerationCoordinator : IDisposable
    {
        private readonly Window owner;
        private readonly Func<bool> canOpenDashboard;
        private readonly Func<string, string> cleanUserName;
        private readonly Func<string, string, string> getTargetProtectionFailure;
        private readonly Action<string> sendCommand;
        private readonly Action<string, string> applyRole;
        private readonly Action<string> addSystemMessage;
        private readonly Action clearPublicChat;
        private readonly Action refreshRoomData;
        /// <summary>
        /// Roles a dashboard role change may assign. Matching ignores case, so "vip" passes, and a
        /// role outside this set is refused before any confirmation dialog appears.
        /// </summary>
        private static readonly HashSet<string> AllowedRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Member",
            "Friend",
            "Premium",
            "VIP",
            "Moderator",
            "DJ",
            "Guest",
            "Muted"
        };
        /// <summary>
        /// The single dashboard this coordinator drives. It is null when none is open and is reset
        /// to null on close, authority loss and disposal, so the next Open builds a fresh window.
        /// </summary>
        private AdminDashboardWindow dashboardWindow;
        /// <summary>
        /// Deduplicated, normalized roster from the last Refresh or Open. It is null before the
        /// first call and after authority loss, which makes every current-room target check fail.
        /// </summary>
        private List<string> currentRoomUsers;
        /// <summary>
        /// Case-insensitive role per roster user, built by CaptureAuthoritativeSnapshot so every
        /// roster user has an entry, defaulting to Member.
        /// </summary>
        private Dictionary<string, string> currentRoleMap;
        /// <summary>
        /// Local ban and blacklist mirrors, changed only on a successful server result. Unban and
        /// blacklist-removal targets must still be listed here.
        /// </summary>
        private readonly HashSet<string> localBanList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> localBlackList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Upper-cased names of actions with a request in flight. The set is keyed by action, not
        /// user, so a pending KICK blocks kicking anyone else until it is cleared.
        /// </summary>
        private readonly HashSet<string> pendingActionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool disposed;

        internal AdminModerationCoordinator(
            Window owner,
            Func<bool> canOpenDashboard,
            Func<string, string> cleanUserName,
            Func<string, string, string> getTargetProtectionFailure,
            Action<string> sendCommand,
            Action<string, string> applyRole,
            Action<string> addSystemMessage,
            Action clearPublicChat,
            Action refreshRoomData)
        {
            this.owner = owner;
            this.canOpenDashboard = canOpenDashboard;
            this.cleanUserName = cleanUserName;
            this.getTargetProtectionFailure = getTargetProtectionFailure;
            this.sendCommand = sendCommand;
            this.applyRole = applyRole;
            this.addSystemMessage = addSystemMessage;
            this.clearPublicChat = clearPublicChat;
            this.refreshRoomData = refreshRoomData;
        }

        /// <summary>
        /// Can be called outside the dashboard. It applies the protection check and, through
        /// TrySubmitCommand, the authority check, but not the current-room check, so any normalized
        /// name can be banned.
        /// </summary>
        internal void AddBan(string user)
        {
            user = NormalizeUser(user);
            if (string.IsNullOrWhiteSpace(user))
                return;

            if (!EnsureTargetAllowed("Ban", user))
                return;

            TrySubmitCommand(
                "BAN",
                "BAN|" + user,
                "Ban request sent for " + user + ". Waiting for server confirmation.");
        }

        /// <summary>
        /// No protection check runs here, and the name need not be in the local ban list; only the
        /// dashboard path checks that.
        /// </summary>
        internal void RemoveBan(string user)
        {
            user = NormalizeUser(user);
            if (string.IsNullOrWhiteSpace(user))
                return;

            TrySubmitCommand(
                "UNBAN",
                "UNBAN|" + user,
                "Unban request sent for " + user + ". Waiting for server confirmation.");
        }

        internal void AddBlacklist(string user)
        {
            user = NormalizeUser(user);
            if (string.IsNullOrWhiteSpace(user))
                return;

            if (!EnsureTargetAllowed("Blacklist", user))
                return;

            TrySubmitCommand(
                "BLACKLIST",
                "BLACKLIST|" + user,
                "Blacklist request sent for " + user + ". Waiting for server confirmation.");
        }

        internal void RemoveBlacklist(string user)
        {
            user = NormalizeUser(user);
            if (string.IsNullOrWhiteSpace(user))
                return;

            TrySubmitCommand(
                "UNBLACKLIST",
                "UNBLACKLIST|" + user,
                "Blacklist removal request sent for " + user + ". Waiting for server confirmation.");
        }

        /// <summary>
        /// Stores the roster even when no dashboard is visible, so later target checks use it. If
        /// authority is gone, the window is closed without a message, unlike Open, which reports
        /// the refusal.
        /// </summary>
        internal void Refresh(List<string> roomUsers, Dictionary<string, string> userRoleMap)
        {
            if (disposed)
                return;

            CaptureAuthoritativeSnapshot(roomUsers, userRoleMap);

            if (!canOpenDashboard())
            {
                CloseForAuthorityLoss();
                return;
            }

            // A hidden or missing window is left alone; the data is pushed on the next Open.
            if (dashboardWindow == null || !dashboardWindow.IsVisible)
                return;

            dashboardWindow.SetData(currentRoomUsers, currentRoleMap, localBanList, localBlackList);
        }

        internal void Open(List<string> roomUsers, Dictionary<string, string> userRoleMap)
        {
            if (disposed)
                return;

            CaptureAuthoritativeSnapshot(roomUsers, userRoleMap);

            if (!canOpenDashboard())
            {
                addSystemMessage("Admin dashboard is creator/admin only.");
                return;
            }

            // A window that is missing or no longer visible is replaced by a new one. The new
            // window is wired and subscribed to Closed before Show, so its callbacks and close
            // handling are live from the first render.
            if (dashboardWindow == null || !dashboardWindow.IsVisible)
            {
                dashboardWindow = new AdminDashboardWindow();
                dashboardWindow.Owner = owner;
                WireDashboardActions(dashboardWindow);
                dashboardWindow.Closed += DashboardWindow_Closed;
                dashboardWindow.SetData(currentRoomUsers, currentRoleMap, localBanList, localBlackList);
                dashboardWindow.Show();
                return;
            }

            // Reuses the open window: refreshes its data, restores it if minimized and brings it
            // forward instead of opening a second dashboard.
            dashboardWindow.SetData(currentRoomUsers, currentRoleMap, localBanList, localBlackList);
            if (dashboardWindow.WindowState == System.Windows.WindowState.Minimized)
                dashboardWindow.WindowState = System.Windows.WindowState.Normal;
            dashboardWindow.Activate();
        }

        /// <summary>
        /// Common send path: normalizes the action name, rechecks authority, rejects blank input
        /// and duplicates, then marks the action pending before calling sendCommand. It returns
        /// true only when sendCommand returns without throwing. For example, a second "kick" while
        /// KICK is pending is refused with a message and nothing is sent.
        /// </summary>
        private bool TrySubmitCommand(string action, string command, string status)
        {
            action = (action ?? string.Empty).Trim().ToUpperInvariant();
            // Authority is checked before input validation, so lost authority closes the dashboard
            // even for a malformed request.
            if (!EnsureAuthorized(string.IsNullOrWhiteSpace(action) ? "Admin action" : action))
                return false;
            if (string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(command))
            {
                addSystemMessage("Admin action was not sent because the command was invalid.");
                return false;
            }

            if (pendingActionNames.Contains(action))
            {
                addSystemMessage(action + " is already waiting for server confirmation.");
                return false;
            }

            // Marked before sending so that a request for the same action made during sendCommand
            // is already seen as pending; the catch undoes the mark if the send throws.
            pendingActionNames.Add(action);
            try
            {
                sendCommand(command);
                if (!string.IsNullOrWhiteSpace(status))
                    addSystemMessage(status);
                return true;
            }
            catch (Exception ex)
            {
                pendingActionNames.Remove(action);
                AppLogger.Error("Admin command submission failed. Action=" + action + ".", ex);
                addSystemMessage(action + " could not be sent. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A failure here also closes the dashboard through CloseForAuthorityLoss, so callers only
        /// need to return after false.
        /// </summary>
        private bool EnsureAuthorized(string actionName)
        {
            if (disposed || canOpenDashboard == null || !canOpenDashboard())
            {
                addSystemMessage("Admin authority changed. " + actionName + " was not sent.");
                CloseForAuthorityLoss();
                return false;
            }

            return true;
        }

        private void RunAuthorized(string actionName, Action action)
        {
            if (!EnsureAuthorized(actionName))
                return;

            if (action != null)
                action();
        }

        /// <summary>
        /// Both sides go through NormalizeUser and compare ignoring case, so "Ann" matches a roster
        /// entry "ann"; a null roster matches nobody.
        /// </summary>
        private bool IsCurrentRoomUser(string user)
        {
            user = NormalizeUser(user);
            if (string.IsNullOrWhiteSpace(user) || currentRoomUsers == null)
                return false;

            for (int i = 0; i < currentRoomUsers.Count; i++)
            {
                if (string.Equals(NormalizeUser(currentRoomUsers[i]), user, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A missing protection callback means no target is protected. A non-blank returned string
        /// is the refusal reason, shown to the admin before the dashboard is redrawn from the
        /// stored snapshot.
        /// </summary>
        private bool EnsureTargetAllowed(string actionName, string normalizedUser)
        {
            if (getTargetProtectionFailure == null)
                return true;

            string failure = getTargetProtectionFailure(actionName, normalizedUser);
            if (string.IsNullOrWhiteSpace(failure))
                return true;

            addSystemMessage(failure);
            RefreshCurrentData();
            return false;
        }

        /// <summary>
        /// Checks in order: authority, a non-blank name, roster membership, then the protection
        /// check. The normalized name is output even on failure, but callers use it only after
        /// true.
        /// </summary>
        private bool TryPrepareCurrentRoomTarget(string actionName, string user, out string normalizedUser)
        {
            normalizedUser = NormalizeUser(user);
            if (!EnsureAuthorized(actionName))
                return false;

            if (string.IsNullOrWhiteSpace(normalizedUser))
            {
                addSystemMessage(actionName + " was not sent because no valid user is selected.");
                return false;
            }

            // A stale selection, such as a user who left after the list was drawn, triggers a
            // redraw so the admin sees the stored roster.
            if (!IsCurrentRoomUser(normalizedUser))
            {
                addSystemMessage(actionName + " was not sent because " + normalizedUser + " is no longer in the current room. Refresh the user list and try again.");
                RefreshCurrentData();
                return false;
            }

            return EnsureTargetAllowed(actionName, normalizedUser);
        }

        /// <summary>
        /// Removal targets are checked against the local mirror instead of the room roster, so the
        /// target need not be in the room but must still be listed. The set's case-insensitive
        /// comparer lets "Ann" match "ann".
        /// </summary>
        private bool TryPrepareKnownListTarget(string actionName, string user, HashSet<string> authoritativeLocalList, out string normalizedUser)
        {
            normalizedUser = NormalizeUser(user);
            if (!EnsureAuthorized(actionName))
                return false;

            if (string.IsNullOrWhiteSpace(normalizedUser) || authoritativeLocalList == null || !authoritativeLocalList.Contains(normalizedUser))
            {
                addSystemMessage(actionName + " was not sent because the selected entry is no longer current.");
                RefreshCurrentData();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rechecks authority before showing the dialog. Only an explicit Yes counts as
        /// confirmation; No is passed as the default result.
        /// </summary>
        private bool ConfirmDestructiveAction(string title, string message)
        {
            if (disposed || !EnsureAuthorized(title))
                return false;

            var result = RczMessageBox.Show(
                owner,
                message,
                "Reapers Chat Zone - " + title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation,
                MessageBoxResult.No);
            return result == MessageBoxResult.Yes;
        }

        private bool TryValidateAnnouncement(string message, out string safeMessage)
        {
            // Trims first, so the length is measured after trimming: 500 characters pass, 501 are
            // refused.
            safeMessage = (message ?? string.Empty).Trim();
            if (!EnsureAuthorized("Announcement"))
                return false;

            if (safeMessage.Length == 0)
            {
                addSystemMessage("Announcement was not sent because the message is empty.");
                return false;
            }
            if (safeMessage.Length > 500)
            {
                addSystemMessage("Announcement was not sent because it exceeds 500 characters.");
                return false;
            }
            // Commands are built as NAME|argument, so a '|' or a line break in the text would
            // change how the command splits. Such text is refused rather than stripped.
            if (safeMessage.IndexOf('|') >= 0 || safeMessage.IndexOf('\r') >= 0 || safeMessage.IndexOf('\n') >= 0)
            {
                addSystemMessage("Announcement was not sent because it contains unsupported protocol characters.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts role-map entries whose trimmed role is Admin in any case, and returns true only
        /// when the target is one of them and the count is one. For example, {Ann: Admin, Bo:
        /// Member} with target Ann gives a count of 1 and true; adding Cy: admin gives 2 and false.
        /// Only the roster snapshot is consulted.
        /// </summary>
        private bool IsLastKnownAdmin(string targetUser)
        {
            if (currentRoleMap == null || currentRoleMap.Count == 0)
                return false;

            string normalizedTarget = NormalizeUser(targetUser);
            if (string.IsNullOrWhiteSpace(normalizedTarget))
                return false;

            int adminCount = 0;
            bool targetIsAdmin = false;
            foreach (KeyValuePair<string, string> item in currentRoleMap)
            {
                string role = (item.Value ?? string.Empty).Trim();
                if (!string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase))
                    continue;

                string normalized = NormalizeUser(item.Key);
                if (string.IsNullOrWhiteSpace(normalized))
                    continue;

                adminCount++;
                if (string.Equals(normalized, normalizedTarget, StringComparison.OrdinalIgnoreCase))
                    targetIsAdmin = true;
            }

            return targetIsAdmin && adminCount == 1;
        }

        /// <summary>
        /// Assigns one delegate per dashboard callback. UnwireDashboardActions nulls the same set,
        /// so a closed window stops reaching this coordinator.
        /// </summary>
        private void WireDashboardActions(AdminDashboardWindow window)
        {
            window.OnKickUser = delegate (string user)
            {
                string validatedUser;
                if (!TryPrepareCurrentRoomTarget("Kick", user, out validatedUser))
                    return;

                if (!ConfirmDestructiveAction(
                    "Confirm Kick",
                    "Kick " + validatedUser + " from the current room?"))
                {
                    return;
                }

                TrySubmitCommand(
                    "KICK",
                    "KICK|" + validatedUser,
                    "Kick request sent for " + validatedUser + ". Waiting for server confirmation.");
            };

            // Validated here against the roster; AddBan then repeats normalization, the protection
            // check and the authority check before sending.
            window.OnBanUser = delegate (string user)
            {
                string validatedUser;
                if (!TryPrepareCurrentRoomTarget("Ban", user, out validatedUser))
                    return;

                if (!ConfirmDestructiveAction(
                    "Confirm Ban",
                    "Ban " + validatedUser + " from this room? This action waits for server confirmation."))
                {
                    return;
                }

                AddBan(validatedUser);
            };
            // Unban needs no confirmation; the target only has to be in the local ban list.
            window.OnUnbanUser = delegate (string user)
            {
                string validatedUser;
                if (!TryPrepareKnownListTarget("Unban", user, localBanList, out validatedUser))
                    return;

                RemoveBan(validatedUser);
            };
            window.OnBlacklistUser = delegate (string user)
            {
                string validatedUser;
                if (!TryPrepareCurrentRoomTarget("Blacklist", user, out validatedUser))
                    return;

                if (!ConfirmDestructiveAction(
                    "Confirm Blacklist",
                    "Blacklist " + validatedUser + "? This is a high-impact action and waits for server confirmation."))
                {
                    return;
                }

                AddBlacklist(validatedUser);
            };
            window.OnUnblacklistUser = delegate (string user)
            {
                string validatedUser;
                if (!TryPrepareKnownListTarget("Blacklist removal", user, localBlackList, out validatedUser))
                    return;

                RemoveBlacklist(validatedUser);
            };
            window.OnMuteUser = delegate (string user)
            {
                string validatedUser;
                if (!TryPrepareCurrentRoomTarget("Mute", user, out validatedUser))
                    return;

                TrySubmitCommand(
                    "MUTE",
                    "MUTE|" + validatedUser,
                    "Mute request sent for " + validatedUser + ". Waiting for server confirmation.");
            };
            window.OnUnmuteUser = delegate (string user)
            {
                string validatedUser;
                if (!TryPrepareCurrentRoomTarget("Unmute", user, out validatedUser))
                    return;

                TrySubmitCommand(
                    "UNMUTE",
                    "UNMUTE|" + validatedUser,
                    "Unmute request sent for " + validatedUser + ". Waiting for server confirmation.");
            };
            // Role changes go through applyRole rather than sendCommand. They still use the ROLE
            // pending slot, which is set here and rolled back on failure the same way
            // TrySubmitCommand does it.
            window.OnRoleUser = delegate (string user, string role)
            {
                string validatedUser;
                if (!TryPrepareCurrentRoomTarget("Role change", user, out validatedUser))
                    return;

                string validatedRole = (role ?? string.Empty).Trim();
                if (validatedRole.Length == 0
                    || !AllowedRoles.Contains(validatedRole)
                    || validatedRole.IndexOf('|') >= 0
                    || validatedRole.IndexOf('\r') >= 0
                    || validatedRole.IndexOf('\n') >= 0)
                {
                    addSystemMessage("Role change was not sent because the selected role is invalid.");
                    return;
                }

                // The role map ignores case and is keyed by normalized name, so the already
                // normalized user finds its entry.
                string currentRole = currentRoleMap != null && currentRoleMap.ContainsKey(validatedUser)
                    ? currentRoleMap[validatedUser]
                    : string.Empty;
                // A blank current role never counts as a match, so the change goes ahead.
                if (!string.IsNullOrWhiteSpace(currentRole)
                    && string.Equals(currentRole, validatedRole, StringComparison.OrdinalIgnoreCase))
                {
                    addSystemMessage(validatedUser + " already has the " + validatedRole + " role.");
                    return;
                }

                bool removesLastKnownAdmin = IsLastKnownAdmin(validatedUser)
                    && !string.Equals(validatedRole, "Admin", StringComparison.OrdinalIgnoreCase);
                // For Ann, currently VIP, choosing Moderator produces "Change Ann from VIP to
                // Moderator?"; with no known role it says "their current role".
                string confirmation = "Change " + validatedUser + " from " + (string.IsNullOrWhiteSpace(currentRole) ? "their current role" : currentRole) + " to " + validatedRole + "?";
                if (removesLastKnownAdmin)
                {
                    confirmation += "\n\nThis is the last known Admin in the current room. Creator authority will still remain, but no Admin role will remain until the server assigns another one.";
                }

                if (!ConfirmDestructiveAction("Confirm Role Change", confirmation))
                {
                    return;
                }

                // The pending check comes after the dialog, so a role change that became pending
                // while the dialog was open is still refused.
                if (pendingActionNames.Contains("ROLE"))
                {
                    addSystemMessage("ROLE is already waiting for server confirmation.");
                    return;
                }

                pendingActionNames.Add("ROLE");
                try
                {
                    applyRole(validatedUser, validatedRole);
                }
                catch (Exception ex)
                {
                    pendingActionNames.Remove("ROLE");
                    AppLogger.Error("Role submission failed.", ex);
                    addSystemMessage("Role change could not be sent. " + ex.Message);
                }
            };
            window.OnAnnouncement = delegate (string message)
            {
                string safeMessage;
                if (!TryValidateAnnouncement(message, out safeMessage))
                    return;

                TrySubmitCommand(
                    "ANNOUNCE",
                    "ANNOUNCE|" + safeMessage,
                    "Announcement submitted. Waiting for server confirmation.");
            };
            // The local transcript is not cleared here; ApplyAuthoritativeResult calls
            // clearPublicChat once a successful CLEARCHAT result arrives.
            window.OnClearChat = delegate
            {
                if (!ConfirmDestructiveAction(
                    "Confirm Clear Chat",
                    "Clear the current room transcript for everyone? This cannot be undone after the server confirms it."))
                {
                    return;
                }

                TrySubmitCommand("CLEARCHAT", "CLEARCHAT|", "Clear-chat request submitted. Waiting for server confirmation.");
            };
            window.OnLockRoom = delegate
            {
                if (!ConfirmDestructiveAction(
                    "Confirm Room Lock",
                    "Lock the current room and prevent new joins until it is unlocked?"))
                {
                    return;
                }

                TrySubmitCommand("LOCKROOM", "LOCKROOM|", "Room lock request submitted. Waiting for server confirmation.");
            };
            // Unlock has no confirmation dialog, only the authority check, which TrySubmitCommand
            // repeats before sending.
            window.OnUnlockRoom = delegate
            {
                RunAuthorized("Unlock room", delegate
                {
                    TrySubmitCommand("UNLOCKROOM", "UNLOCKROOM|", "Room unlock request submitted. Waiting for server confirmation.");
                });
            };
            // Refresh asks the owner for its current roster, which comes back through Refresh.
            window.OnRefresh = refreshRoomData;
        }

        /// <summary>
        /// Action names are upper-cased to match TrySubmitCommand's keys. The set is updated even
        /// when no dashboard is visible; only the window update is skipped.
        /// </summary>
        internal void SetActionPending(string action, bool isPending, string status)
        {
            if (disposed)
                return;

            action = (action ?? string.Empty).Trim().ToUpperInvariant();
            if (action.Length == 0)
                return;

            if (isPending)
                pendingActionNames.Add(action);
            else
                pendingActionNames.Remove(action);

            AdminDashboardWindow window = dashboardWindow;
            if (window == null || !window.IsVisible)
                return;

            window.SetModerationActionPending(action, isPending, status);
        }

        /// <summary>
        /// Empties the pending set so every action can be sent again, then resets the window's
        /// pending display if it is visible.
        /// </summary>
        internal void ClearPendingActions(string status)
        {
            if (disposed)
                return;

            pendingActionNames.Clear();
            AdminDashboardWindow window = dashboardWindow;
            if (window == null || !window.IsVisible)
                return;

            window.ClearModerationPendingState(status);
        }

        internal void SetRoomLockState(bool isLocked, string status)
        {
            if (disposed)
                return;

            AdminDashboardWindow window = dashboardWindow;
            if (window == null || !window.IsVisible)
                return;

            window.SetRoomLockState(isLocked, status);
        }

        /// <summary>
        /// Failed results change nothing and do not redraw. Successful BAN, UNBAN, BLACKLIST or
        /// UNBLACKLIST results with a name update the mirrors, CLEARCHAT clears the local
        /// transcript, and any other successful action only redraws. Pending flags are left for
        /// SetActionPending or ClearPendingActions.
        /// </summary>
        internal void ApplyAuthoritativeResult(string action, string user, bool success)
        {
            if (disposed || !success)
                return;

            action = (action ?? string.Empty).Trim().ToUpperInvariant();
            user = NormalizeUser(user);

            if (action == "BAN" && !string.IsNullOrWhiteSpace(user))
                localBanList.Add(user);
            else if (action == "UNBAN" && !string.IsNullOrWhiteSpace(user))
                localBanList.Remove(user);
            else if (action == "BLACKLIST" && !string.IsNullOrWhiteSpace(user))
                localBlackList.Add(user);
            else if (action == "UNBLACKLIST" && !string.IsNullOrWhiteSpace(user))
                localBlackList.Remove(user);
            else if (action == "CLEARCHAT" && clearPublicChat != null)
                clearPublicChat();

            RefreshCurrentData();
        }

        private void CaptureAuthoritativeSnapshot(List<string> roomUsers, Dictionary<string, string> userRoleMap)
        {
            List<string> normalizedUsers = new List<string>();
            HashSet<string> seenUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (roomUsers != null)
            {
                for (int i = 0; i < roomUsers.Count; i++)
                {
                    string normalized = NormalizeUser(roomUsers[i]);
                    // Blank names are skipped, and the case-insensitive set keeps only the first
                    // spelling of each name.
                    if (string.IsNullOrWhiteSpace(normalized) || !seenUsers.Add(normalized))
                        continue;
                    normalizedUsers.Add(normalized);
                }
            }

            Dictionary<string, string> normalizedRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (userRoleMap != null)
            {
                foreach (KeyValuePair<string, string> entry in userRoleMap)
                {
                    string normalizedUser = NormalizeUser(entry.Key);
                    // Role entries for users not in the roster are dropped, so the map names only
                    // room members.
                    if (string.IsNullOrWhiteSpace(normalizedUser) || !seenUsers.Contains(normalizedUser))
                        continue;

                    string safeRole = (entry.Value ?? string.Empty).Trim();
                    // Blank roles, and roles containing '|' or line breaks, become Member rather
                    // than being dropped.
                    if (safeRole.Length == 0 || safeRole.IndexOf('|') >= 0 || safeRole.IndexOf('\r') >= 0 || safeRole.IndexOf('\n') >= 0)
                        safeRole = "Member";

                    normalizedRoles[normalizedUser] = safeRole;
                }
            }

            // Fills in Member for roster users without a role. For roster [Ann, ann, ""] and roles
            // {Ann: " VIP ", Zed: Admin}, the result is [Ann] with {Ann: VIP}, provided the
            // cleaner returns those names unchanged.
            for (int i = 0; i < normalizedUsers.Count; i++)
            {
                if (!normalizedRoles.ContainsKey(normalizedUsers[i]))
                    normalizedRoles[normalizedUsers[i]] = "Member";
            }

            // Both fields are replaced by new objects, so collections handed to the dashboard
            // earlier are not altered.
            currentRoomUsers = normalizedUsers;
            currentRoleMap = normalizedRoles;
        }

        /// <summary>
        /// Redraws from stored state only and does not ask the owner for a new roster, which is
        /// what refreshRoomData does. Empty collections are passed when the snapshot is null.
        /// </summary>
        private void RefreshCurrentData()
        {
            if (dashboardWindow == null || !dashboardWindow.IsVisible)
                return;

            dashboardWindow.SetData(
                currentRoomUsers ?? new List<string>(),
                currentRoleMap ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                localBanList,
                localBlackList);
        }

        /// <summary>
        /// Null becomes empty before the cleaner runs; callers treat a blank result as no user.
        /// </summary>
        private string NormalizeUser(string user)
        {
            return cleanUserName(user ?? string.Empty);
        }

        /// <summary>
        /// Drops the window reference and snapshot before closing, so callbacks see no roster. The
        /// ban and blacklist mirrors are kept for a later reopen.
        /// </summary>
        internal void CloseForAuthorityLoss()
        {
            if (disposed)
                return;

            AdminDashboardWindow window = dashboardWindow;
            dashboardWindow = null;
            currentRoomUsers = null;
            currentRoleMap = null;

            if (window != null)
            {
                // Only the window's pending display is cleared. pendingActionNames keeps its
                // entries, so a reopened dashboard still refuses actions awaiting confirmation.
                window.ClearModerationPendingState("Admin authority changed. Pending actions cancelled.");
                // Closed is detached before Close so DashboardWindow_Closed does not run for this
                // window; callbacks are unwired here instead, and a failing Close is ignored.
                window.Closed -= DashboardWindow_Closed;
                UnwireDashboardActions(window);
                try { window.Close(); }
                catch { }
            }
        }

        /// <summary>
        /// Handles a window closed by other means. It detaches handlers and clears dashboardWindow
        /// only if it still points at this window, so closing an older window cannot drop a newer
        /// one.
        /// </summary>
        private void DashboardWindow_Closed(object sender, EventArgs e)
        {
            AdminDashboardWindow window = sender as AdminDashboardWindow;
            if (window != null)
            {
                window.Closed -= DashboardWindow_Closed;
                UnwireDashboardActions(window);
            }

            if (ReferenceEquals(dashboardWindow, window))
                dashboardWindow = null;
        }

        private static void UnwireDashboardActions(AdminDashboardWindow window)
        {
            if (window == null)
                return;

            window.OnKickUser = null;
            window.OnBanUser = null;
            window.OnUnbanUser = null;
            window.OnBlacklistUser = null;
            window.OnUnblacklistUser = null;
            window.OnMuteUser = null;
            window.OnUnmuteUser = null;
            window.OnRoleUser = null;
            window.OnAnnouncement = null;
            window.OnClearChat = null;
            window.OnLockRoom = null;
            window.OnUnlockRoom = null;
            window.OnRefresh = null;
        }

        /// <summary>
        /// Runs once. Afterwards Refresh, Open, SetActionPending, ClearPendingActions,
        /// SetRoomLockState and ApplyAuthoritativeResult return early, and command sends fail the
        /// authority check.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            AdminDashboardWindow window = dashboardWindow;
            dashboardWindow = null;
            if (window != null)
            {
                window.Closed -= DashboardWindow_Closed;
                UnwireDashboardActions(window);
                try { window.Close(); }
                catch { }
            }
            currentRoomUsers = null;
            currentRoleMap = null;
            localBanList.Clear();
            localBlackList.Clear();
            pendingActionNames.Clear();
        }
    }
}

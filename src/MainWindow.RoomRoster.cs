/*
 * Keeps the window's room roster and per-participant state in step with server packets, and also
 * drives the connection and composer presentation, file uploads, voice-presence animations and
 * appearance settings. Roster packets are stamped with the current roster generation when they
 * arrive and go through QueueRoomRosterMutation, which runs them on the UI thread only if that
 * generation is still current and shutdown has not begun. Joins, leaves and ROLE updates then
 * change roomUsers, userRoleMap, the voice and talking collections and camera participants before
 * the list, dashboard and directory views are refreshed. The presentation controllers and the
 * upload coordinator are each created on first use and kept in fields, and upload progress
 * callbacks are moved onto the dispatcher before they reach the composer controller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ObneBex.Services;
using ObneBex.Services.Camera;
using ObneBex.Services.Chat;
using ObneBex.Services.FileTransfer;
using ObneBex.Services.Room;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clicking anywhere on the advanced-voice header toggles the expander, except when the
        /// click lands inside a Button in the header, so those buttons keep their own behaviour.
        /// Marking the preview event handled stops the matching bubbling mouse-down from reaching
        /// the header as well.
        /// </summary>
        private void AdvancedVoiceHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (FindVisualAncestor<Button>(e.OriginalSource as DependencyObject) != null) return;

            if (AdvancedVoiceExpander != null)
            {
                e.Handled = true;
                AdvancedVoiceExpander.IsExpanded = !AdvancedVoiceExpander.IsExpanded;
            }
        }

        /// <summary>
        /// The generation is read when the packet arrives, not when the queued work runs. If the
        /// room changes in between, the captured number no longer matches and the update is
        /// dropped.
        /// </summary>
        private void QueueAuthoritativeParticipantRole(string user, string role)
        {
            int generation = Volatile.Read(ref roomRosterGeneration);

            QueueRoomRosterMutation(generation, "ROLE", () =>
            {
                ApplyAuthoritativeParticipantRole(user, role, generation);
            });
        }

        /// <summary>
        /// Accepts a ROLE update only for the signed-in user or someone already in roomUsers. The
        /// role map is written before the user list and dashboard are refreshed, so both show the
        /// new role. For the signed-in user, the signed-in role, the subscription and the host
        /// actions are then worked out again from the new role.
        /// </summary>
        private void ApplyAuthoritativeParticipantRole(string user, string role, int generation)
        {
            // Returns with no effect when the generation is stale or shutdown has started.
            if (!IsCurrentRoomRosterGeneration(generation))
                return;

            string cleanUser = CleanUserDisplayName(user);
            string cleanRole = NormalizeRoleName(role);

            // A blank name or role after cleaning counts as malformed and changes nothing.
            if (string.IsNullOrWhiteSpace(cleanUser) || string.IsNullOrWhiteSpace(cleanRole))
            {
                AppLogger.Warn("Ignored malformed ROLE participant update.");
                return;
            }

            // Names compare ordinally and ignore case, as in every roster helper in this file, so
            // "BOB" and "bob" are the same participant.
            bool isCurrentUser = string.Equals(
                cleanUser,
                username,
                StringComparison.OrdinalIgnoreCase);

            bool isKnownParticipant =
                isCurrentUser ||
                IndexOfRoomUser(cleanUser) >= 0;

            // A ROLE for someone not in the roster, for example one that arrives before that
            // user's USERJOIN, is logged and discarded. It is not kept for later.
            if (!isKnownParticipant)
            {
                AppLogger.Info(
                    "Ignored ROLE update for a participant not present in the current roster. " +
                    "User=" + cleanUser + "; Generation=" + generation + ".");

                return;
            }

            // Called before the role map changes. Its return value is not used.
            TryConsumeRoleConfirmation(cleanUser, cleanRole);
            SetRoleMapValue(cleanUser, cleanRole);
            RefreshUserListDisplay();
            RefreshAdminDashboardData();

            if (isCurrentUser)
            {
                SetCurrentSignedInRole(cleanRole, "ROLE packet for current user");
                ApplyAuthoritativeSubscriptionForRole(
                    cleanUser,
                    cleanRole,
                    "ROLE packet for current user");
                RefreshHostActionsAfterAuthorityChange(
                    "ROLE packet for current user");
            }
        }

        /// <summary>
        /// Stores the role under the casing passed in. If the map already holds the same user under
        /// another casing, that key is removed first, so one user never has two entries. Example:
        /// the map holds "Bob"→"member", and SetRoleMapValue("bob", "admin") removes "Bob" and then
        /// adds "bob"→"admin".
        /// </summary>
        private void SetRoleMapValue(string user, string role)
        {
            string existingKey = FindRoleMapKey(user);

            if (!string.IsNullOrEmpty(existingKey) &&
                !string.Equals(existingKey, user, StringComparison.Ordinal))
            {
                userRoleMap.Remove(existingKey);
            }

            userRoleMap[user] = role;
        }

        /// <summary>
        /// Walks every key, so the cost grows with the map's size, and returns the key as it is
        /// stored. An empty string means blank input or no match.
        /// </summary>
        private string FindRoleMapKey(string user)
        {
            if (string.IsNullOrWhiteSpace(user))
                return string.Empty;

            foreach (string key in userRoleMap.Keys)
            {
                if (string.Equals(key, user, StringComparison.OrdinalIgnoreCase))
                    return key;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the case-insensitive lookup, so the entry is removed whatever casing it was stored
        /// under.
        /// </summary>
        private void RemoveParticipantRoleState(string user)
        {
            string key = FindRoleMapKey(user);

            if (!string.IsNullOrEmpty(key))
                userRoleMap.Remove(key);
        }

        /// <summary>
        /// Builds a case-insensitive set from roomUsers plus the signed-in user, then removes every
        /// entry outside that set from the role map, the voice-active, muted and talking
        /// collections, the current speaker and the camera participants.
        /// </summary>
        private void PruneParticipantScopedStateToCurrentRoster()
        {
            HashSet<string> activeRoster =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < roomUsers.Count; i++)
            {
                string participant = roomUsers[i];

                if (!string.IsNullOrWhiteSpace(participant))
                    activeRoster.Add(participant);
            }

            // The signed-in user always stays in the set, even if the server roster leaves them
            // out, so their own role and voice state are never pruned.
            if (!string.IsNullOrWhiteSpace(username))
                activeRoster.Add(username);

            // Stale keys are collected first and removed after the loop, because changing a
            // standard .NET collection while enumerating it throws InvalidOperationException.
            List<string> staleRoleUsers = new List<string>();

            foreach (string key in userRoleMap.Keys)
            {
                if (!activeRoster.Contains(key))
                    staleRoleUsers.Add(key);
            }

            for (int i = 0; i < staleRoleUsers.Count; i++)
                userRoleMap.Remove(staleRoleUsers[i]);

            List<string> staleVoiceUsers = new List<string>();

            foreach (string participant in voiceActiveUsers)
            {
                if (!activeRoster.Contains(participant))
                    staleVoiceUsers.Add(participant);
            }

            for (int i = 0; i < staleVoiceUsers.Count; i++)
                voiceActiveUsers.Remove(staleVoiceUsers[i]);

            List<string> staleMutedUsers = new List<string>();

            foreach (string participant in mutedVoiceUsers)
            {
                if (!activeRoster.Contains(participant))
                    staleMutedUsers.Add(participant);
            }

            for (int i = 0; i < staleMutedUsers.Count; i++)
                mutedVoiceUsers.Remove(staleMutedUsers[i]);

            List<string> staleTalkingUsers = new List<string>();

            foreach (string speaker in talkingUsers.Keys)
            {
                if (!activeRoster.Contains(speaker))
                    staleTalkingUsers.Add(speaker);
            }

            for (int i = 0; i < staleTalkingUsers.Count; i++)
                talkingUsers.Remove(staleTalkingUsers[i]);

            // A departed current speaker gets the same reset as in ApplyRoomParticipantLeave:
            // empty name, DateTime.MinValue as the time, and "None" as the display text.
            if (!string.IsNullOrWhiteSpace(currentTalkingName))
            {
                bool currentSpeakerStillPresent =
                    activeRoster.Contains(currentTalkingName);

                if (!currentSpeakerStillPresent)
                {
                    currentTalkingName = string.Empty;
                    currentTalkingTime = DateTime.MinValue;
                    UpdateNowTalkingText("None");
                }
            }

            // Camera entries with no name are skipped. The signed-in user and the controller's
            // CallTarget are kept even when they are not in the roster, so pruning never removes a
            // direct call's participant.
            List<string> staleCameraParticipants = new List<string>();

            foreach (var participant in cameraConferenceController.MediaService.Participants)
            {
                if (participant == null ||
                    string.IsNullOrWhiteSpace(participant.UserName))
                {
                    continue;
                }

                bool isSelf = string.Equals(
                    participant.UserName,
                    username,
                    StringComparison.OrdinalIgnoreCase);

                bool isExplicitCallTarget = string.Equals(
                    participant.UserName,
                    cameraConferenceController.CallTarget,
                    StringComparison.OrdinalIgnoreCase);

                if (!isSelf &&
                    !isExplicitCallTarget &&
                    !activeRoster.Contains(participant.UserName))
                {
                    staleCameraParticipants.Add(participant.UserName);
                }
            }

            // Each stale participant leaves the media service and loses its remote tile. The
            // participant rows are rebuilt and a log line is written once, and only when at least
            // one entry was removed.
            for (int i = 0; i < staleCameraParticipants.Count; i++)
            {
                string participant = staleCameraParticipants[i];
                cameraConferenceController.MediaService.RemoveParticipant(participant);
                RemoveCameraConferenceRemoteTile(participant);
            }

            if (staleCameraParticipants.Count > 0)
            {
                RefreshCameraConferenceParticipantRows();
                AppLogger.Info(
                    "Pruned stale camera participants against current room roster. Count=" +
                    staleCameraParticipants.Count + ".");
            }
        }

        /// <summary>
        /// Interlocked.Increment returns the new value atomically, so callers on different threads
        /// each get a different generation. Advancing it makes every queued roster packet captured
        /// under an older number stale. Example: a USERJOIN queued at 4, then a room change moves
        /// the counter to 5, and the dispatcher later discards the join because 4 != 5.
        /// </summary>
        private int BeginNewRoomRosterGeneration(string reason)
        {
            int generation = Interlocked.Increment(ref roomRosterGeneration);

            AppLogger.Info(
                "Room roster generation advanced. Generation=" + generation +
                "; Reason=" + (reason ?? string.Empty) + ".");

            return generation;
        }

        /// <summary>
        /// Volatile.Read sees the newest value written from any thread. The shutdown checks also
        /// keep mutations from running on a window that is closing, even when the generation still
        /// matches.
        /// </summary>
        private bool IsCurrentRoomRosterGeneration(int generation)
        {
            return
                generation == Volatile.Read(ref roomRosterGeneration) &&
                !applicationShutdownStarted &&
                !Dispatcher.HasShutdownStarted &&
                !Dispatcher.HasShutdownFinished;
        }

        /// <summary>
        /// The whole USERLIST payload goes unparsed to UpdateUserList.
        /// </summary>
        private void QueueAuthoritativeRoomUserList(string payload)
        {
            int generation = Volatile.Read(ref roomRosterGeneration);

            QueueRoomRosterMutation(
                generation,
                "USERLIST",
                () => UpdateUserList(payload));
        }

        private void QueueRoomParticipantJoin(string payload)
        {
            int generation = Volatile.Read(ref roomRosterGeneration);

            QueueRoomRosterMutation(
                generation,
                "USERJOIN",
                () => ApplyRoomParticipantJoin(payload));
        }

        private void QueueRoomParticipantLeave(string payload)
        {
            int generation = Volatile.Read(ref roomRosterGeneration);

            QueueRoomRosterMutation(
                generation,
                "USERLEAVE",
                () => ApplyRoomParticipantLeave(payload));
        }

        /// <summary>
        /// The generation is checked twice. The first check avoids queueing work that is already
        /// stale. Posted work is checked again when it runs, because the generation can advance
        /// while it waits in the dispatcher queue. A null mutation does nothing.
        /// </summary>
        private void QueueRoomRosterMutation(
            int generation,
            string packetType,
            Action mutation)
        {
            if (mutation == null)
                return;

            if (!IsCurrentRoomRosterGeneration(generation))
                return;

            // On the UI thread the mutation runs at once, in the caller's order, instead of being
            // queued.
            if (Dispatcher.CheckAccess())
            {
                if (IsCurrentRoomRosterGeneration(generation))
                    mutation();

                return;
            }

            // DataBind ranks above Render among WPF dispatcher priorities, so the roster change is
            // applied before the next render pass picks up the list.
            Dispatcher.BeginInvoke(
                DispatcherPriority.DataBind,
                new Action(delegate
                {
                    if (!IsCurrentRoomRosterGeneration(generation))
                    {
                        // Only the posted path logs discarded packets. Stale packets rejected
                        // before queueing are dropped without a log line.
                        AppLogger.Info(
                            "Discarded stale room roster packet. Type=" + (packetType ?? string.Empty) +
                            "; Generation=" + generation + ".");

                        return;
                    }

                    mutation();
                }));
        }

        /// <summary>
        /// Adds one participant. An empty parsed name means either a malformed payload or a payload
        /// for another room, and both are logged as malformed. A name already present in any casing
        /// is ignored without a log line.
        /// </summary>
        private void ApplyRoomParticipantJoin(string payload)
        {
            string userName = ParseRoomRosterUserName(payload);

            if (string.IsNullOrWhiteSpace(userName))
            {
                AppLogger.Warn("Ignored malformed USERJOIN packet.");
                return;
            }

            if (IndexOfRoomUser(userName) >= 0)
                return;

            roomUsers.Add(userName);
            // Deduplicates and drops blanks across the whole list, not only the name just added,
            // before the muted and talking collections are cleaned against it.
            NormalizeRoomParticipantSnapshot();
            CleanupMutedUsers();
            CleanupTalkingUsers();
            RefreshUserListDisplay();
            RefreshAdminDashboardData();
            UpdateCurrentRoomPopulationInOpenDirectory();
            AppLogger.Info("Room participant joined. User=" + userName + ".");
        }

        /// <summary>
        /// Removes one participant and every piece of state kept for them: role, creator flag,
        /// mute, voice activity, talking entry, camera media and tile. Names not in roomUsers are
        /// ignored without a log line.
        /// </summary>
        private void ApplyRoomParticipantLeave(string payload)
        {
            string userName = ParseRoomRosterUserName(payload);

            if (string.IsNullOrWhiteSpace(userName))
            {
                AppLogger.Warn("Ignored malformed USERLEAVE packet.");
                return;
            }

            int index = IndexOfRoomUser(userName);

            if (index < 0)
                return;

            roomUsers.RemoveAt(index);
            RemoveParticipantRoleState(userName);
            creatorUsers.Remove(userName);
            mutedVoiceUsers.Remove(userName);
            voiceActiveUsers.Remove(userName);
            talkingUsers.Remove(userName);
            cameraConferenceController.MediaService.RemoveParticipant(userName);
            RemoveCameraConferenceRemoteTile(userName);
            RefreshCameraConferenceParticipantRows();

            // If the person leaving was the current speaker, the "now talking" state is reset so
            // no name that has left stays on display.
            if (string.Equals(currentTalkingName, userName, StringComparison.OrdinalIgnoreCase))
            {
                currentTalkingName = string.Empty;
                currentTalkingTime = DateTime.MinValue;
                UpdateNowTalkingText("None");
            }

            RefreshUserListDisplay();
            RefreshAdminDashboardData();
            UpdateCurrentRoomPopulationInOpenDirectory();
            AppLogger.Info("Room participant left. User=" + userName + ".");
        }

        /// <summary>
        /// Returns the first index whose name matches ignoring case, or -1 for a blank or absent
        /// name.
        /// </summary>
        private int IndexOfRoomUser(string user)
        {
            if (string.IsNullOrWhiteSpace(user))
                return -1;

            for (int i = 0; i < roomUsers.Count; i++)
            {
                if (string.Equals(roomUsers[i], user, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Takes either "name" or "room|name", splitting at the first '|'. A non-blank room part
        /// that differs from roomName (ignoring case) gives an empty result, so packets for another
        /// room are dropped. Example: " Lobby | bob " with roomName "lobby" yields
        /// CleanUserDisplayName("bob"). "|bob" has a blank room part and is accepted. Text after
        /// the first '|', including any later '|', is passed on as the name.
        /// </summary>
        private string ParseRoomRosterUserName(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return string.Empty;

            string clean = payload.Trim();
            int separator = clean.IndexOf('|');

            if (separator >= 0)
            {
                string roomPart = clean.Substring(0, separator).Trim();
                string namePart = clean.Substring(separator + 1).Trim();

                if (!string.IsNullOrWhiteSpace(roomPart) &&
                    !string.Equals(roomPart, roomName, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                clean = namePart;
            }

            return CleanUserDisplayName(clean);
        }

        /// <summary>
        /// Expects "room|count|limit", and any further fields are ignored. Only the limit is
        /// stored. The count is logged and compared but never replaces the USERLIST-based
        /// participant count.
        /// </summary>
        private void HandleRoomCapacityPacket(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                AppLogger.Warn("Ignored empty ROOMCAPACITY packet.");
                return;
            }

            string[] parts = payload.Split('|');
            if (parts.Length < 3)
            {
                AppLogger.Warn("Ignored malformed ROOMCAPACITY packet.");
                return;
            }

            string packetRoomName = (parts[0] ?? string.Empty).Trim();
            int participantCount;
            int limit;

            // Accepted ranges are 0 ≤ count ≤ limit and 1 ≤ limit ≤ 10000. Example: "Lobby|12|20"
            // passes, "Lobby|21|20" is rejected because the count exceeds the limit, and
            // "Lobby|0|0" is rejected because the limit must be positive.
            if (string.IsNullOrWhiteSpace(packetRoomName) ||
                !int.TryParse(parts[1], out participantCount) ||
                !int.TryParse(parts[2], out limit) ||
                participantCount < 0 || limit <= 0 || limit > 10000 ||
                participantCount > 10000 || participantCount > limit)
            {
                AppLogger.Warn("Ignored invalid ROOMCAPACITY values.");
                return;
            }

            // A packet for another room, or one arriving before room authority is settled, is
            // dropped even if its values are valid.
            if (!string.Equals(packetRoomName, roomName, StringComparison.OrdinalIgnoreCase) ||
                !IsRoomAuthoritySettled)
            {
                AppLogger.Info("Ignored stale ROOMCAPACITY packet for a non-current room.");
                return;
            }

            roomMembershipState.CapacityLimit = limit;
            // Full is true when count ≥ limit. Example: "Lobby|20|20" logs Full=True.
            AppLogger.Info(
                "Authoritative room capacity updated. Room=" + packetRoomName +
                "; Count=" + participantCount +
                "; Limit=" + limit + "; Full=" +
                (participantCount >= limit) + ".");

            if (participantCount != roomMembershipState.ParticipantCount)
            {
                AppLogger.Info(
                    "Room capacity count differs from current USERLIST snapshot; " +
                    "waiting for the next authoritative USERLIST. CapacityCount=" +
                    participantCount + "; UserListCount=" +
                    roomMembershipState.ParticipantCount + ".");
            }
        }

        /// <summary>
        /// Matches case-insensitive substrings from a fixed phrase list, so any text containing
        /// "capacity" counts as a full room. Example: "Join refused: room is full" returns true,
        /// and null or blank returns false.
        /// </summary>
        private static bool IsRoomFullJoinError(string joinError)
        {
            if (string.IsNullOrWhiteSpace(joinError))
                return false;

            return
                joinError.IndexOf("room full", StringComparison.OrdinalIgnoreCase) >= 0 ||
                joinError.IndexOf("room is full", StringComparison.OrdinalIgnoreCase) >= 0 ||
                joinError.IndexOf("capacity", StringComparison.OrdinalIgnoreCase) >= 0 ||
                joinError.IndexOf("maximum participants", StringComparison.OrdinalIgnoreCase) >= 0 ||
                joinError.IndexOf("maximum users", StringComparison.OrdinalIgnoreCase) >= 0 ||
                joinError.IndexOf("too many users", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited. The last occurrence
        /// of each name is kept and earlier case-variants go. Example: ["bob", "Ann", "BOB"]
        /// becomes ["Ann", "BOB"]. Trimming is used only for comparison and stored values are not
        /// trimmed. Lists of zero or one entry are returned untouched, even if the single entry is
        /// blank.
        /// </summary>
        private void NormalizeRoomParticipantSnapshot()
        {
            if (roomUsers == null || roomUsers.Count <= 1)
                return;

            HashSet<string> seenUsers =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = roomUsers.Count - 1; i >= 0; i--)
            {
                string user = (roomUsers[i] ?? string.Empty).Trim();

                if (user.Length == 0 || !seenUsers.Add(user))
                    roomUsers.RemoveAt(i);
            }
        }

        /// <summary>
        /// Created on first call with references to the named XAML controls, so the first call has
        /// to come after those controls exist. Later calls reuse the same instance.
        /// </summary>
        private RoomConnectionPresentationController EnsureRoomConnectionPresentationController()
        {
            if (roomConnectionPresentationController == null)
            {
                roomConnectionPresentationController =
                    new RoomConnectionPresentationController(
                        ConnectionStatusText,
                        CurrentRoomDisplayText,
                        RoomNameTextBox,
                        JoinRoomButton,
                        DisconnectButton);
            }

            return roomConnectionPresentationController;
        }

        private void SetConnectionStatusPresentation(string text)
        {
            EnsureRoomConnectionPresentationController().SetConnectionStatus(text);
        }

        private void SetJoinRoomActionPresentation(
            string content,
            bool enabled,
            bool visible)
        {
            EnsureRoomConnectionPresentationController().ConfigureJoinAction(
                content,
                enabled,
                visible);
        }

        private void SetLeaveRoomActionPresentation(
            string content,
            bool enabled,
            bool visible)
        {
            EnsureRoomConnectionPresentationController().ConfigureLeaveAction(
                content,
                enabled,
                visible);
        }

        /// <summary>
        /// Status priority is a private-room window, then an active connection (home or room), then
        /// an account login, then plain READY. The room shown is empty when not connected,
        /// HomeRoomDisplayName in the home-waiting state, and otherwise the visible name of
        /// roomName.
        /// </summary>
        private void RefreshRoomConnectionPresentation()
        {
            string statusText;

            if (isPrivateRoomWindowInstance)
            {
                statusText = IsConnectionActive(CurrentConnectionRoomState)
                    ? "PRIVATE CONNECTED"
                    : "PRIVATE READY";
            }
            else if (IsConnectionActive(CurrentConnectionRoomState))
            {
                statusText = IsHomeWaitingState(CurrentConnectionRoomState)
                    ? "CONNECTED • HOME"
                    : "CONNECTED • ROOM";
            }
            else if (HasActiveAccountLogin())
            {
                statusText = "SIGNED IN • READY";
            }
            else
            {
                statusText = "READY";
            }

            SetConnectionStatusPresentation(statusText);

            string displayedRoom = IsConnectionActive(CurrentConnectionRoomState)
                ? (IsHomeWaitingState(CurrentConnectionRoomState)
                    ? HomeRoomDisplayName
                    : GetVisibleRoomName(roomName))
                : string.Empty;

            EnsureRoomConnectionPresentationController().PresentCurrentRoom(
                CleanDisplayText(displayedRoom),
                IsConnectionActive(CurrentConnectionRoomState),
                currentRoomIsPrivate);
        }

        /// <summary>
        /// Created lazily like the connection controller. File sizes are formatted through this
        /// window's FormatFileSize.
        /// </summary>
        private MessageComposerPresentationController EnsureMessageComposerPresentationController()
        {
            if (messageComposerPresentationController == null)
            {
                messageComposerPresentationController =
                    new MessageComposerPresentationController(
                        MessageInput,
                        SendButton,
                        MessageCharacterCounter,
                        MessageCharacterCounterText,
                        FileUploadProgressText,
                        FileUploadProgressBar,
                        CancelFileUploadButton,
                        AttachmentDockPopup,
                        size => FormatFileSize(size));
            }

            return messageComposerPresentationController;
        }

        /// <summary>
        /// Combines session readiness with whether a public message send is in progress.
        /// </summary>
        private void RefreshMessageComposerPresentation()
        {
            bool sessionReady = IsRoomSessionReadyForFeatures();
            EnsureMessageComposerPresentationController()
                .PresentComposerState(sessionReady, publicMessageSendInProgress);
        }

        private void RefreshMessageCharacterCounter(Emoji.Wpf.RichTextBox source)
        {
            EnsureMessageComposerPresentationController()
                .UpdateCharacterCounter(source);
        }

        /// <summary>
        /// Built once with the timeout, a byte-size argument, the three progress callbacks, and
        /// delegates that read username and fileUploadAuthToken at call time. Changes to those
        /// fields therefore reach later uploads without recreating the coordinator, and null values
        /// are passed as empty strings.
        /// </summary>
        private FileUploadCoordinator EnsureFileUploadCoordinator()
        {
            if (fileUploadCoordinator == null)
            {
                fileUploadCoordinator =
                    new FileUploadCoordinator(
                        FileUploadTimeout,
                        209715200L,
                        ShowFileUploadProgress,
                        UpdateFileUploadProgress,
                        HideFileUploadProgress,
                        () => username ?? string.Empty,
                        () => fileUploadAuthToken ?? string.Empty);
            }

            return fileUploadCoordinator;
        }

        /// <summary>
        /// Returns the coordinator's task directly, so faults and cancellations surface to whoever
        /// awaits it.
        /// </summary>
        private Task<FileUploadResult> UploadFileToServer(
            string filePath,
            string shareType)
        {
            return EnsureFileUploadCoordinator()
                .UploadAsync(filePath, shareType);
        }

        /// <summary>
        /// Starts a file-transfer upload that must not take over the public
        /// room/main composer.
        /// </summary>
        private Task<FileUploadResult> UploadFileToServerWithoutMainPresentation(
            string filePath,
            string shareType)
        {
            // Differs from UploadFileToServer only in the false third argument.
            return EnsureFileUploadCoordinator()
                .UploadAsync(filePath, shareType, false);
        }

        /// <summary>
        /// The coordinator may call this from any thread. Off the UI thread, it posts itself back
        /// to the dispatcher with the same argument and returns without waiting, so the composer
        /// controller is only touched on the UI thread.
        /// </summary>
        private void ShowFileUploadProgress(string fileName)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(
                    new Action<string>(ShowFileUploadProgress),
                    fileName);

                return;
            }

            EnsureMessageComposerPresentationController().BeginUpload(fileName);
        }

        private void UpdateFileUploadProgress(UploadProgressInfo progress)
        {
            // Null progress is dropped before any marshalling.
            if (progress == null)
                return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(
                    new Action<UploadProgressInfo>(UpdateFileUploadProgress),
                    progress);

                return;
            }

            EnsureMessageComposerPresentationController().UpdateUpload(
                progress.BytesSent,
                progress.TotalBytes,
                progress.Percent);
        }

        private void HideFileUploadProgress()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(
                    new Action(HideFileUploadProgress));

                return;
            }

            EnsureMessageComposerPresentationController().EndUpload();
        }

        /// <summary>
        /// The composer is marked and the system message is posted only when a coordinator exists
        /// and its Cancel returned true, so a click with no active upload does nothing.
        /// </summary>
        private void CancelFileUploadButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryCancelActiveFileUpload("user request"))
                return;

            EnsureMessageComposerPresentationController()
                .MarkUploadCancellationRequested();

            AddSystemMessage("Cancelling upload...");
        }

        /// <summary>
        /// For callers that do not need to know whether anything was cancelled.
        /// </summary>
        private void CancelActiveFileUpload(string reason)
        {
            TryCancelActiveFileUpload(reason);
        }

        private bool TryCancelActiveFileUpload(string reason)
        {
            return
                fileUploadCoordinator != null &&
                fileUploadCoordinator.Cancel(reason);
        }

        /// <summary>
        /// The field is cleared after Dispose, so the next EnsureFileUploadCoordinator builds a new
        /// coordinator. A second call does nothing.
        /// </summary>
        private void DisposeFileUploadCoordinator()
        {
            if (fileUploadCoordinator == null)
                return;

            fileUploadCoordinator.Dispose();
            fileUploadCoordinator = null;
        }

        /// <summary>
        /// A blank name is treated as "None", which means nobody is talking. The local user counts
        /// as talking when the name is "You" or matches username after CleanUserDisplayName on both
        /// sides, ignoring case. Any exception from the visual updates is logged and swallowed.
        /// </summary>
        private void UpdateVoicePresenceVisuals(string talkingName)
        {
            try
            {
                string cleanTalking = string.IsNullOrWhiteSpace(talkingName)
                    ? "None"
                    : talkingName.Trim();

                bool someoneTalking = !string.Equals(
                    cleanTalking,
                    "None",
                    StringComparison.OrdinalIgnoreCase);

                bool localUserTalking = someoneTalking &&
                    (string.Equals(cleanTalking, "You", StringComparison.OrdinalIgnoreCase) ||
                     (!string.IsNullOrWhiteSpace(username) &&
                      string.Equals(CleanUserDisplayName(cleanTalking), CleanUserDisplayName(username), StringComparison.OrdinalIgnoreCase)));

                UpdateNowTalkingPulse(someoneTalking);
                UpdateLocalTransmitPulse(localUserTalking);
                // The panel glow reacts when either public or private voice is enabled.
                UpdateVoicePanelAmbientGlow(voiceEnabled || privateVoiceEnabled, someoneTalking);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Voice presence visual update failed.", ex);
            }
        }

        /// <summary>
        /// Passing null to BeginAnimation removes the running animation, so the base values set
        /// below take effect again instead of staying hidden behind the old animation.
        /// </summary>
        private void UpdateNowTalkingPulse(bool active)
        {
            if (NowTalkingText == null) return;

            NowTalkingText.BeginAnimation(
                UIElement.OpacityProperty,
                null);

            NowTalkingText.BeginAnimation(
                UIElement.RenderTransformProperty,
                null);

            if (!active)
            {
                NowTalkingText.Opacity = 1.0;
                NowTalkingText.RenderTransform = Transform.Identity;
                NowTalkingText.Effect = null;
                return;
            }

            // A new centred ScaleTransform each time makes the pulse grow from the middle of the
            // text.
            ScaleTransform scale = new ScaleTransform(1.0, 1.0);
            NowTalkingText.RenderTransform = scale;
            NowTalkingText.RenderTransformOrigin = new Point(0.5, 0.5);

            DropShadowEffect glow = new DropShadowEffect
            {
                Color = RczSkinManager.AdaptColor(Color.FromRgb(
                    0,
                    255,
                    170)),
                BlurRadius = 12,
                ShadowDepth = 0,
                Opacity = 0.42
            };

            NowTalkingText.Effect = glow;

            // All three pulses start together with the same duration, so opacity, scale and glow
            // rise and fall in step.
            DoubleAnimation opacity =
                CreatePulseAnimation(0.82, 1.00, VoicePresencePulseDuration);

            DoubleAnimation scaleAnim =
                CreatePulseAnimation(1.00, 1.025, VoicePresencePulseDuration);

            DoubleAnimation glowOpacity =
                CreatePulseAnimation(0.28, 0.58, VoicePresencePulseDuration);

            // SnapshotAndReplace starts the new animation from the property's current value, so
            // the change does not jump.
            NowTalkingText.BeginAnimation(
                UIElement.OpacityProperty,
                opacity,
                HandoffBehavior.SnapshotAndReplace);

            scale.BeginAnimation(
                ScaleTransform.ScaleXProperty,
                scaleAnim,
                HandoffBehavior.SnapshotAndReplace);

            scale.BeginAnimation(
                ScaleTransform.ScaleYProperty,
                scaleAnim,
                HandoffBehavior.SnapshotAndReplace);

            glow.BeginAnimation(
                DropShadowEffect.OpacityProperty,
                glowOpacity,
                HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Nothing happens before the host is loaded. An existing DropShadowEffect is reused and a
        /// new one is created only when there is none. When inactive, BlurRadius and Opacity go to
        /// 0 so the outline disappears.
        /// </summary>
        private void UpdateLocalTransmitPulse(bool active)
        {
            if (VoiceTogglePulseHost == null || !VoiceTogglePulseHost.IsLoaded)
                return;

            VoiceTogglePulseHost.BeginAnimation(UIElement.OpacityProperty, null);

            DropShadowEffect outlineGlow =
                VoiceTogglePulseHost.Effect as DropShadowEffect;

            if (outlineGlow != null)
                outlineGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);

            if (!active)
            {
                VoiceTogglePulseHost.Opacity = 1.0;

                if (outlineGlow != null)
                {
                    outlineGlow.BlurRadius = 0;
                    outlineGlow.Opacity = 0.0;
                }

                return;
            }

            if (outlineGlow == null)
            {
                outlineGlow = new DropShadowEffect
                {
                    Color = RczSkinManager.AdaptColor(Color.FromRgb(
                        0,
                        255,
                        170)),
                    ShadowDepth = 0
                };

                VoiceTogglePulseHost.Effect = outlineGlow;
            }

            // AdaptColor is evaluated again on each activation, so an effect created earlier still
            // takes the current adapted colour.
            outlineGlow.Color = RczSkinManager.AdaptColor(Color.FromRgb(
                0,
                255,
                170));
            outlineGlow.BlurRadius = 14;

            DoubleAnimation glowOpacity =
                CreatePulseAnimation(0.28, 0.70, VoicePresencePulseDuration);

            outlineGlow.BeginAnimation(
                DropShadowEffect.OpacityProperty,
                glowOpacity,
                HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Three states: voice off sets the panel opacity to 0 and fixes the border glow at 0.22.
        /// Voice on with nobody talking pulses the panel between 0.07 and 0.15 and the border
        /// between 0.20 and 0.30. Someone talking pulses 0.12 to 0.26 and 0.20 to 0.42. Each
        /// direction takes 1100 ms.
        /// </summary>
        private void UpdateVoicePanelAmbientGlow(bool voiceActive, bool someoneTalking)
        {
            if (VoicePanelAmbientGlow == null || !VoicePanelAmbientGlow.IsLoaded)
                return;

            VoicePanelAmbientGlow.BeginAnimation(UIElement.OpacityProperty, null);

            DropShadowEffect ambientGlow =
                VoicePanelAmbientGlow.Effect as DropShadowEffect;

            if (ambientGlow != null)
                ambientGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);

            if (!voiceActive)
            {
                VoicePanelAmbientGlow.Opacity = 0.00;

                if (ambientGlow != null)
                    ambientGlow.Opacity = 0.22;

                return;
            }

            double glowFrom = someoneTalking ? 0.12 : 0.07;
            double glowTo = someoneTalking ? 0.26 : 0.15;

            DoubleAnimation diffusionOpacity =
                CreatePulseAnimation(glowFrom, glowTo, new Duration(TimeSpan.FromMilliseconds(1100)));

            VoicePanelAmbientGlow.BeginAnimation(
                UIElement.OpacityProperty,
                diffusionOpacity,
                HandoffBehavior.SnapshotAndReplace);

            if (ambientGlow != null)
            {
                DoubleAnimation borderGlowOpacity =
                    CreatePulseAnimation(0.20, someoneTalking ? 0.42 : 0.30, new Duration(TimeSpan.FromMilliseconds(1100)));

                ambientGlow.BeginAnimation(
                    DropShadowEffect.OpacityProperty,
                    borderGlowOpacity,
                    HandoffBehavior.SnapshotAndReplace);
            }
        }

        /// <summary>
        /// Does nothing for a null or non-talking row and never removes a pulse. When the row is
        /// talking, it gets a new centred scale pulse and a reused or new glow effect, and each
        /// direction takes 820 ms.
        /// </summary>
        private void ApplySpeakingUserVisual(ListBoxItem rowItem, bool isTalking)
        {
            if (rowItem == null || !isTalking)
                return;

            rowItem.RenderTransformOrigin = new Point(0.5, 0.5);

            ScaleTransform scale = new ScaleTransform(1.0, 1.0);
            rowItem.RenderTransform = scale;

            DoubleAnimation rowScale =
                CreatePulseAnimation(1.000, 1.018, new Duration(TimeSpan.FromMilliseconds(820)));

            scale.BeginAnimation(
                ScaleTransform.ScaleXProperty,
                rowScale,
                HandoffBehavior.SnapshotAndReplace);

            scale.BeginAnimation(
                ScaleTransform.ScaleYProperty,
                rowScale,
                HandoffBehavior.SnapshotAndReplace);

            DropShadowEffect rowGlow =
                rowItem.Effect as DropShadowEffect;

            if (rowGlow == null)
            {
                rowGlow = new DropShadowEffect
                {
                    Color = RczSkinManager.AdaptColor(Color.FromRgb(
                        0,
                        255,
                        170)),
                    BlurRadius = 10,
                    ShadowDepth = 0,
                    Opacity = 0.55
                };

                rowItem.Effect = rowGlow;
            }

            rowGlow.Color = RczSkinManager.AdaptColor(Color.FromRgb(
                0,
                255,
                170));

            DoubleAnimation glowOpacity =
                CreatePulseAnimation(0.42, 0.82, new Duration(TimeSpan.FromMilliseconds(820)));

            rowGlow.BeginAnimation(
                DropShadowEffect.OpacityProperty,
                glowOpacity,
                HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Animates from From to To and back with AutoReverse, and repeats forever, so one full
        /// cycle takes twice the duration. Example: 820 ms gives a 1640 ms cycle. SineEase with
        /// EaseInOut slows the motion at both ends.
        /// </summary>
        private static DoubleAnimation CreatePulseAnimation(
            double from,
            double to,
            Duration duration)
        {
            return new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = duration,
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase
                {
                    EasingMode = EasingMode.EaseInOut
                }
            };
        }

        /// <summary>
        /// These properties are thin wrappers over appearanceFxState, so appearance settings are
        /// stored in one place.
        /// </summary>
        private bool fxAdaptiveRendererEnabled
        {
            get { return appearanceFxState.AdaptiveRendererEnabled; }
            set { appearanceFxState.AdaptiveRendererEnabled = value; }
        }

        /// <summary>
        /// Normalized on both read and write, so a value written straight into appearanceFxState
        /// still comes back normalized.
        /// </summary>
        private string fxRendererQualityMode
        {
            get { return NormalizeFxRendererQuality(appearanceFxState.RendererQualityMode); }
            set { appearanceFxState.RendererQualityMode = NormalizeFxRendererQuality(value); }
        }

        /// <summary>
        /// Same normalization on both read and write as the quality mode.
        /// </summary>
        private int fxTargetFrameRate
        {
            get { return NormalizeFxTargetFrameRate(appearanceFxState.TargetFrameRate); }
            set { appearanceFxState.TargetFrameRate = NormalizeFxTargetFrameRate(value); }
        }

        private bool fxParticleImageEnabled
        {
            get { return appearanceFxState.ParticleImageEnabled; }
            set { appearanceFxState.ParticleImageEnabled = value; }
        }

        /// <summary>
        /// Null maps to an empty string in both directions.
        /// </summary>
        private string fxParticleImagePath
        {
            get { return appearanceFxState.ParticleImagePath ?? string.Empty; }
            set { appearanceFxState.ParticleImagePath = value ?? string.Empty; }
        }

        private bool fxAnimatedBackgroundEnabled
        {
            get { return appearanceFxState.AnimatedBackgroundEnabled; }
            set { appearanceFxState.AnimatedBackgroundEnabled = value; }
        }

        /// <summary>
        /// Scene names go through the render surface's static normalizer on both read and write.
        /// </summary>
        private string fxBackgroundScenePreset
        {
            get { return MainFxRenderSurface.NormalizeBackgroundScene(appearanceFxState.BackgroundScenePreset); }
            set { appearanceFxState.BackgroundScenePreset = MainFxRenderSurface.NormalizeBackgroundScene(value); }
        }

        private string fxBackgroundImagePath
        {
            get { return appearanceFxState.BackgroundImagePath ?? string.Empty; }
            set { appearanceFxState.BackgroundImagePath = value ?? string.Empty; }
        }
    }
}

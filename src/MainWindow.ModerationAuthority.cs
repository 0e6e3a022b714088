/*
 * Tracks the client's outstanding moderation commands, private-room host authority, private-room
 * password joins, room invites and expected room joins, and starts audio device recovery after a
 * voice fault. Each kind of work is keyed by a generation counter and guarded by its own lock, so
 * a server response or async continuation from an older request, room or connection is discarded
 * instead of applied. Moderation operations sit in a dictionary keyed by generation, with a
 * per-action index of the newest generation and a timeout timer each. Responses, timeouts,
 * cancellations and invalidation all remove operations through RemovePendingModerationOperation.
 * Invalidate methods bump their generation and clear state, so anything captured earlier fails its
 * later IsCurrent check.
 */
using Concentus.Enums;
using Concentus.Structs;
using Emoji.Wpf;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using Newtonsoft.Json;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Media;
using ObneBex.Services.Administration;
using ObneBex.Services.Lifetime;
using ObneBex.Services.Moderation;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingPoint = System.Drawing.Point;
using Icon = System.Drawing.Icon;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on a timer thread when a moderation command gets no server answer in time; state
        /// carries the generation the timer was armed with. The operation is removed under the
        /// correlation gate, and the user message is posted to the dispatcher afterwards, outside
        /// the lock.
        /// </summary>
        private void OnModerationOperationTimeout(object state)
        {
            // A missing or non-int state becomes 0, which the next check treats as no operation
            // because only positive generations are looked up.
            int generation = state is int value ? value : 0;
            if (generation <= 0)
            {
                return;
            }

            PendingModerationOperation timedOutOperation = null;

            lock (moderationCommandCorrelationGate)
            {
                // A late timer finds nothing once the operation was consumed, cancelled or
                // invalidated. For example, if a response removes generation 5 at 9.9 seconds and
                // the timer fires at 10 seconds, the lookup fails and the callback returns.
                if (!pendingModerationByGeneration.TryGetValue(generation, out PendingModerationOperation operation))
                {
                    return;
                }

                timedOutOperation = operation;
                // Removal detaches and disposes this operation's own timer and clears the
                // per-action index if it still points at this generation. It also releases the
                // dashboard pending flag, so the order here matters only for logging.
                RemovePendingModerationOperation(operation);

                AppLogger.Warn(
                    "Moderation operation timed out. Generation=" +
                    operation.Generation.ToString() +
                    ", Action=" +
                    operation.Action +
                    ", Room=" +
                    operation.Room +
                    ", Target=" +
                    operation.Target +
                    ", WaitSeconds=" +
                    ModerationOperationTimeout.TotalSeconds.ToString("0") +
                    ".");

                ModerationAuditTrail.Record(
                    "TIMED_OUT",
                    operation.Generation,
                    operation.Action,
                    operation.Room,
                    operation.Target,
                    "TIMEOUT",
                    "No authoritative server response within " + ModerationOperationTimeout.TotalSeconds.ToString("0") + " seconds");
            }

            // The message is skipped once dispatcher shutdown has begun, because a posted action
            // would not run then.
            if (timedOutOperation == null ||
                Dispatcher == null ||
                Dispatcher.HasShutdownStarted)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again inside the posted action, because application shutdown can begin
                // between posting and execution.
                if (applicationShutdownCoordinator.IsRunning || applicationShutdownCoordinator.IsComplete)
                {
                    return;
                }

                AddSystemMessage(
                    timedOutOperation.Action +
                    " was not confirmed by the server. No local moderation state was changed.");
            }));
        }

        /// <summary>
        /// Uses a case-sensitive switch, so only these exact upper-case names count as correlated
        /// and anything else returns false. The last four actions have no per-user target, and
        /// TryGetExplicitModerationResponseTarget leaves them out of its positional-target list.
        /// </summary>
        private static bool IsCorrelatedModerationAction(string action)
        {
            switch (action)
            {
                case "KICK":
                case "MUTE":
                case "ROLE":
                case "BAN":
                case "UNBAN":
                case "BLACKLIST":
                case "CLEARCHAT":
                case "UNBLACKLIST":
                case "UNMUTE":
                case "ANNOUNCE":
                case "LOCKROOM":
                case "UNLOCKROOM":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Abandons one pending operation and records it as CANCELLED, without showing a user
        /// message. Non-positive or unknown generations are no-ops, so a second call for the same
        /// generation is harmless.
        /// </summary>
        private void CancelModerationCommandOperation(int generation, string reason)
        {
            if (generation <= 0)
            {
                return;
            }

            lock (moderationCommandCorrelationGate)
            {
                if (!pendingModerationByGeneration.TryGetValue(generation, out PendingModerationOperation operation))
                {
                    return;
                }

                RemovePendingModerationOperation(operation);
                AppLogger.Info(
                    "Moderation operation cancelled. Generation=" +
                    generation.ToString() +
                    ", Action=" +
                    operation.Action +
                    ", Reason=" +
                    (reason ?? string.Empty) +
                    ".");
                ModerationAuditTrail.Record(
                    "CANCELLED",
                    operation.Generation,
                    operation.Action,
                    operation.Room,
                    operation.Target,
                    "CANCELLED",
                    reason);
            }
        }

        /// <summary>
        /// Matches a server response to the newest pending operation for its action. On acceptance
        /// it returns that operation's stored target and argument, which the response line may not
        /// carry. It returns false for a duplicate, for a response with no pending operation, for a
        /// stale session, room or authority, and for an explicit target that differs. In the stale
        /// case the operation is removed. On a target mismatch it stays pending, so the right
        /// response or the timeout can still finish it.
        /// </summary>
        private bool TryConsumeModerationResponse(
            string action,
            bool success,
            string line,
            out string target,
            out string argument)
        {
            // The outs are always assigned, so callers get empty strings on every false return.
            target = string.Empty;
            argument = string.Empty;

            // Normalising the action makes "kick " and "KICK" share the same index keys and
            // duplicate fingerprints.
            action = (action ?? string.Empty).Trim().ToUpperInvariant();

            lock (moderationCommandCorrelationGate)
            {
                // The duplicate check runs first and inside the lock because it reads and writes
                // the shared recent-response dictionary.
                if (IsDuplicateModerationResponse(action, success, line))
                {
                    AppLogger.Info("Suppressed duplicate " + action + " moderation response.");
                    return false;
                }

                // Only the generation recorded as newest for this action can be matched. The audit
                // entry uses generation 0 and the current room because no operation exists to
                // describe.
                if (!latestModerationGenerationByAction.TryGetValue(action, out int generation) ||
                    !pendingModerationByGeneration.TryGetValue(generation, out PendingModerationOperation operation))
                {
                    AppLogger.Info("Ignored stale " + action + " response because no matching operation is pending.");
                    ModerationAuditTrail.Record(
                        "IGNORED",
                        0,
                        action,
                        roomName,
                        string.Empty,
                        success ? "OK" : "ERROR",
                        "No matching operation pending");
                    return false;
                }

                // A response that arrives after the connection session, the room or the room
                // authority state changed cannot belong to this operation. The operation is
                // therefore dropped rather than left to time out.
                if (!IsCurrentConnectionSessionWork(operation.SessionTicket) ||
                    !string.Equals(operation.Room, roomName ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                    !IsRoomAuthoritySettled)
                {
                    RemovePendingModerationOperation(operation);
                    AppLogger.Info(
                        "Ignored stale moderation response. Generation=" +
                        operation.Generation.ToString() +
                        ", Action=" +
                        operation.Action +
                        ", ExpectedRoom=" +
                        operation.Room +
                        ", CurrentRoom=" +
                        (roomName ?? string.Empty) +
                        ".");
                    ModerationAuditTrail.Record(
                        "IGNORED",
                        operation.Generation,
                        operation.Action,
                        operation.Room,
                        operation.Target,
                        success ? "OK" : "ERROR",
                        "Session, room, or authority no longer current");
                    return false;
                }

                // The server emits several moderation responses without a
                // target (for example "MUTEOK|muted"). A response for a
                // different target can overlap an unrelated confirmation and
                // consume the wrong operation. Match the operation itself, not
                // merely the action name. Responses with an explicit, different
                // target are rejected; targetless responses retain compatibility
                // with the existing action-specific packet format.
                if (TryGetExplicitModerationResponseTarget(action, line, out string responseTarget) &&
                    !string.IsNullOrWhiteSpace(operation.Target) &&
                    !string.Equals(
                        CleanUserDisplayName(responseTarget),
                        CleanUserDisplayName(operation.Target),
                        StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Warn(
                        "Ignored mismatched moderation response. Generation=" +
                        operation.Generation.ToString() +
                        ", Action=" +
                        operation.Action +
                        ", ExpectedTarget=" +
                        operation.Target +
                        ", ResponseTarget=" +
                        responseTarget +
                        ".");
                    ModerationAuditTrail.Record(
                        "IGNORED",
                        operation.Generation,
                        operation.Action,
                        operation.Room,
                        operation.Target,
                        success ? "OK" : "ERROR",
                        "Explicit response target did not match the pending operation");
                    return false;
                }

                // The target and argument are filled only on this accepting path, which is the
                // point where the operation is known to match.
                target = operation.Target;
                argument = operation.Argument;

                RemovePendingModerationOperation(operation);

                AppLogger.Info(
                    "Moderation operation completed. Generation=" +
                    operation.Generation.ToString() +
                    ", Action=" +
                    operation.Action +
                    ", Target=" +
                    operation.Target +
                    ", Response=" +
                    (success ? "OK" : "ERROR") +
                    ".");
                ModerationAuditTrail.Record(
                    "COMPLETED",
                    operation.Generation,
                    operation.Action,
                    operation.Room,
                    operation.Target,
                    success ? "OK" : "ERROR",
                    string.Empty);

                return true;
            }
        }

        /// <summary>
        /// Returns a target only when the response names one explicitly. Two forms are accepted:
        /// "ACTIONOK|TARGET=name|..." for any action, or "ACTIONOK|name|status" for the eight
        /// per-user actions. For example, "KICKOK|alice|kicked" with action KICK gives payload
        /// "alice|kicked", the separator at index 5, and target "alice". "MUTEOK|muted" has no
        /// second separator and returns false.
        /// </summary>
        private static bool TryGetExplicitModerationResponseTarget(
            string action,
            string line,
            out string target)
        {
            target = string.Empty;

            if (string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            int separator = line.IndexOf('|');
            // A separator that is the last character, as in "KICKOK|", leaves nothing to read.
            if (separator < 0 || separator >= line.Length - 1)
            {
                return false;
            }

            string payload = line.Substring(separator + 1).Trim();
            if (payload.Length == 0)
            {
                return false;
            }

            const string explicitTargetPrefix = "TARGET=";
            // For example, "BANOK|TARGET=bob|done" gives "bob|done", which is cut at the next
            // separator to "bob". A bare "TARGET=" trims to empty and returns false.
            if (payload.StartsWith(explicitTargetPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string explicitTarget = payload.Substring(explicitTargetPrefix.Length);
                int nextPayloadSeparator = explicitTarget.IndexOf('|');
                if (nextPayloadSeparator >= 0)
                {
                    explicitTarget = explicitTarget.Substring(0, nextPayloadSeparator);
                }

                target = explicitTarget.Trim();
                return target.Length > 0;
            }

            // Some targetless responses are ordinary status text such as
            // "LOCKROOMOK|locked". The second token must be a delimited
            // target such as "KICKOK|target|kicked".
            int firstPayloadSeparator = payload.IndexOf('|');
            // A value of 0 means the payload starts with a separator, as in "KICKOK||x", where the
            // target would be empty, so it is rejected along with payloads that have no separator.
            if (firstPayloadSeparator <= 0)
            {
                return false;
            }

            // Room-wide actions such as LOCKROOM fall to default, so "LOCKROOMOK|a|b" never yields
            // a target even though it has two tokens.
            switch ((action ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "KICK":
                case "MUTE":
                case "ROLE":
                case "BAN":
                case "UNBAN":
                case "BLACKLIST":
                case "UNBLACKLIST":
                case "UNMUTE":
                    target = payload.Substring(0, firstPayloadSeparator).Trim();
                    return target.Length > 0;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Must be called under moderationCommandCorrelationGate. The fingerprint combines action,
        /// outcome and the trimmed line. A match within ModerationResponseDuplicateWindow is a
        /// duplicate and does not refresh the timestamp, so the window runs from the last accepted
        /// sighting, not from the latest repeat.
        /// </summary>
        private bool IsDuplicateModerationResponse(string action, bool success, string line)
        {
            DateTime now = DateTime.UtcNow;
            string normalisedLine = (line ?? string.Empty).Trim();
            // Truncation bounds the key size. As a result, two long lines that share their first
            // 256 characters count as the same response.
            if (normalisedLine.Length > 256)
            {
                normalisedLine = normalisedLine.Substring(0, 256);
            }

            string fingerprint = action + "|" + (success ? "OK" : "ERROR") + "|" + normalisedLine;

            if (recentModerationResponseUtc.TryGetValue(fingerprint, out DateTime lastSeen))
            {
                if (now - lastSeen <= ModerationResponseDuplicateWindow)
                {
                    return true;
                }
            }

            recentModerationResponseUtc[fingerprint] = now;

            // Pruning starts only above 128 entries and removes only expired ones, so the
            // dictionary can stay above 128 while all entries are inside the window.
            if (recentModerationResponseUtc.Count > 128)
            {
                List<string> expiredKeys = new List<string>();

                foreach (var pair in recentModerationResponseUtc)
                {
                    if (now - pair.Value > ModerationResponseDuplicateWindow)
                    {
                        expiredKeys.Add(pair.Key);
                    }
                }

                for (int i = 0; i < expiredKeys.Count; i++)
                {
                    recentModerationResponseUtc.Remove(expiredKeys[i]);
                }
            }

            return false;
        }

        /// <summary>
        /// Every shown caller holds moderationCommandCorrelationGate. The timer field is set to
        /// null before disposal so no other path can dispose it again, and disposal errors are
        /// swallowed so removal always finishes.
        /// </summary>
        private void RemovePendingModerationOperation(PendingModerationOperation operation)
        {
            if (operation == null)
            {
                return;
            }

            Timer timer = operation.TimeoutTimer;
            operation.TimeoutTimer = null;
            if (timer != null)
            {
                try
                {
                    timer.Dispose();
                }
                catch
                {
                }
            }

            pendingModerationByGeneration.Remove(operation.Generation);

            // The index is cleared only if it still points at this generation. For example, with
            // KICK generation 3 and then 4 pending, a timeout of 3 leaves the index at 4 so the
            // newer command can still be matched.
            if (latestModerationGenerationByAction.TryGetValue(operation.Action, out int latestGeneration) &&
                latestGeneration == operation.Generation)
            {
                latestModerationGenerationByAction.Remove(operation.Action);
            }

            // This runs for every removal, including timeouts on a timer thread, which is why
            // SetAdminModerationActionPending marshals to the UI thread.
            SetAdminModerationActionPending(
                operation.Action,
                false,
                operation.Action + " operation finished.");
        }

        /// <summary>
        /// Success is a case-insensitive "KICKOK|" prefix. Anything else, including null, is
        /// reported as an error response. The returned target and argument are discarded, and the
        /// result only says whether a pending KICK was consumed.
        /// </summary>
        private bool TryConsumeKickResponse(string line)
        {
            bool success = line != null &&
                           line.StartsWith("KICKOK|", StringComparison.OrdinalIgnoreCase);

            return TryConsumeModerationResponse(
                "KICK",
                success,
                line,
                out string target,
                out string argument);
        }

        /// <summary>
        /// Completes a pending ROLE operation from a separate ROLE packet that carries user and
        /// role, not through the response path. It needs a case-insensitive match on the stored
        /// target and on the normalised role name. A mismatch leaves the operation pending, while a
        /// changed session, room or authority drops it without an audit entry.
        /// </summary>
        private void TryConsumeRoleConfirmation(string roleUser, string roleName)
        {
            lock (moderationCommandCorrelationGate)
            {
                if (!latestModerationGenerationByAction.TryGetValue("ROLE", out int generation) ||
                    !pendingModerationByGeneration.TryGetValue(generation, out PendingModerationOperation operation))
                {
                    return;
                }

                if (!IsCurrentConnectionSessionWork(operation.SessionTicket) ||
                    !string.Equals(operation.Room, roomName ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                    !IsRoomAuthoritySettled)
                {
                    RemovePendingModerationOperation(operation);
                    return;
                }

                if (!string.Equals(operation.Target, roleUser, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        NormalizeRoleName(operation.Argument),
                        NormalizeRoleName(roleName),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                RemovePendingModerationOperation(operation);

                AppLogger.Info(
                    "Moderation operation completed. Generation=" +
                    operation.Generation.ToString() +
                    ", Action=ROLE, Target=" +
                    operation.Target +
                    ", Response=OK.");
                ModerationAuditTrail.Record(
                    "COMPLETED",
                    operation.Generation,
                    operation.Action,
                    operation.Room,
                    operation.Target,
                    "OK",
                    "Confirmed by authoritative ROLE packet");
            }
        }

        private void SetAdminModerationActionPending(string action, bool isPending, string status)
        {
            // The field is copied to a local so that the later dispatcher callback and the null
            // check use the same instance.
            AdminModerationCoordinator coordinator = adminModerationCoordinator;

            if (coordinator == null)
            {
                return;
            }

            // The moderation timeout finishes its operation on a timer thread; the dashboard is
            // only touched on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => coordinator.SetActionPending(action, isPending, status)));
                return;
            }

            coordinator.SetActionPending(action, isPending, status);
        }

        /// <summary>
        /// Unlike the pending-flag setter, this calls the coordinator on the caller's thread. Its
        /// only shown caller is InvalidateModerationCommandOperations, inside the correlation lock.
        /// </summary>
        private void ClearAdminModerationPendingActions(string status)
        {
            AdminModerationCoordinator coordinator = adminModerationCoordinator;

            if (coordinator == null)
            {
                return;
            }

            coordinator.ClearPendingActions(status);
        }

        /// <summary>
        /// Abandons every pending moderation operation at once and bumps
        /// moderationCommandGeneration. A timer callback already queued can still run, but it finds
        /// the dictionary empty and returns. Clearing the fingerprints means a repeated response is
        /// no longer suppressed as a duplicate; it is then ignored as stale because nothing is
        /// pending.
        /// </summary>
        private void InvalidateModerationCommandOperations(string reason)
        {
            lock (moderationCommandCorrelationGate)
            {
                moderationCommandGeneration++;

                // Timers are disposed inline instead of through RemovePendingModerationOperation,
                // because that method removes from the dictionary being enumerated. Both
                // dictionaries are cleared after the loop instead.
                foreach (PendingModerationOperation operation in pendingModerationByGeneration.Values)
                {
                    Timer timer = operation.TimeoutTimer;
                    operation.TimeoutTimer = null;
                    if (timer != null)
                    {
                        try
                        {
                            timer.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    ModerationAuditTrail.Record(
                        "CANCELLED",
                        operation.Generation,
                        operation.Action,
                        operation.Room,
                        operation.Target,
                        "INVALIDATED",
                        reason);
                }

                pendingModerationByGeneration.Clear();
                latestModerationGenerationByAction.Clear();
                recentModerationResponseUtc.Clear();
                ClearAdminModerationPendingActions(
                    "Pending moderation actions cancelled: " + (reason ?? string.Empty));

                AppLogger.Info(
                    "Moderation operations invalidated. Generation=" +
                    moderationCommandGeneration.ToString() +
                    ", Reason=" +
                    (reason ?? string.Empty) +
                    ".");
            }
        }

        /// <summary>
        /// The caller keeps the returned value and later compares it with a Volatile.Read of the
        /// field. Any later increment, including InvalidatePrivateRoomAuthority, makes the kept
        /// value stale.
        /// </summary>
        private long BeginPrivateRoomAuthorityGeneration(string reason)
        {
            long generation = Interlocked.Increment(ref privateRoomAuthorityGeneration);
            AppLogger.Info("Private-room authority generation " + generation.ToString() + " started. Reason=" + (reason ?? string.Empty));
            return generation;
        }

        /// <summary>
        /// Bumping the generation makes pending closure work, such as the await in
        /// HandlePrivateRoomClosedPacketAsync, discard itself. The state is then reset to
        /// not-private with no host and no announcement.
        /// </summary>
        private void InvalidatePrivateRoomAuthority(string reason)
        {
            long generation = Interlocked.Increment(ref privateRoomAuthorityGeneration);

            // The host name is a server-authored queue/presence fact, not a
            // local UI preference. Once that room/connection is invalid it must
            // never leak into a later connection or window instance.
            currentPrivateRoomHostName = string.Empty;
            ApplyPrivateRoomAuthority(false, false, string.Empty, reason ?? "private-room authority invalidated", false);
            AppLogger.Info("Private-room authority invalidated. Generation=" + generation.ToString() + ". Reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Writes private-room state on the UI thread. When called from another thread it posts
        /// itself and returns at once, so the caller continues before the new state is visible.
        /// Host actions are refreshed on every call, while logging and announcements happen only
        /// when something actually changed.
        /// </summary>
        private void ApplyPrivateRoomAuthority(
            bool isPrivateRoom,
            bool isCurrentUserHost,
            string hostUserName,
            string reason,
            bool announceChange = false)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ApplyPrivateRoomAuthority(isPrivateRoom, isCurrentUserHost, hostUserName, reason, announceChange)));
                return;
            }

            bool previousPrivate = currentRoomIsPrivate;
            bool previousHost = currentUserIsPrivateRoomHost;
            string previousHostName = currentPrivateRoomHostName;

            currentRoomIsPrivate = isPrivateRoom;
            // The host flag can only be true inside a private room. For example, isPrivateRoom
            // false with isCurrentUserHost true still stores false.
            currentUserIsPrivateRoomHost = isPrivateRoom && isCurrentUserHost;
            currentPrivateRoomHostName = isPrivateRoom ? CleanUserDisplayName(hostUserName ?? string.Empty) : string.Empty;
            accountAuthority.CurrentUserIsPrivateRoomHost = currentUserIsPrivateRoomHost;

            // Leaving private-room state also drops any stored room password.
            if (!isPrivateRoom)
            {
                privateRoomPassword = string.Empty;
            }

            // Host names are compared case-insensitively, so "Alice" becoming "alice" does not
            // count as a change.
            bool authorityChanged = previousPrivate != currentRoomIsPrivate ||
                                    previousHost != currentUserIsPrivateRoomHost ||
                                    !string.Equals(previousHostName, currentPrivateRoomHostName, StringComparison.OrdinalIgnoreCase);

            RefreshHostActionsAfterAuthorityChange("private-room authority: " + (reason ?? string.Empty));

            if (authorityChanged)
            {
                AppLogger.Info(
                    "Private-room authority changed. private=" + currentRoomIsPrivate.ToString() +
                    ", localHost=" + currentUserIsPrivateRoomHost.ToString() +
                    ", host=" + (string.IsNullOrWhiteSpace(currentPrivateRoomHostName) ? "<unknown>" : currentPrivateRoomHostName) +
                    ", reason=" + (reason ?? string.Empty));
            }

            // Announcements are made only while in a private room, so leaving one is silent here
            // and the caller reports it.
            if (announceChange && authorityChanged && isPrivateRoom)
            {
                if (currentUserIsPrivateRoomHost)
                {
                    AddSystemMessage("You are now the private-room host. Host controls are enabled.");
                }
                else if (!string.IsNullOrWhiteSpace(currentPrivateRoomHostName))
                {
                    AddSystemMessage("Private-room host is now " + currentPrivateRoomHostName + ".");
                }
                else
                {
                    AddSystemMessage("Private-room host authority was removed.");
                }
            }
        }

        /// <summary>
        /// Expects "PRIVATEHOST|room|host"; fields after the third are ignored. The packet applies
        /// only when already in a private room, the room matches the current roomName, and room
        /// authority is settled. This keeps a host change for another or earlier room from granting
        /// host controls.
        /// </summary>
        private void HandlePrivateRoomHostPacket(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            string[] parts = line.Split(new char[] { '|' });
            if (parts.Length < 3)
            {
                AppLogger.Warn("Ignored malformed PRIVATEHOST packet.");
                return;
            }

            string packetRoom = CleanDisplayText(parts[1]);
            string hostUser = CleanUserDisplayName(parts[2]);

            if (!currentRoomIsPrivate ||
                string.IsNullOrWhiteSpace(packetRoom) ||
                !string.Equals(packetRoom, roomName, StringComparison.OrdinalIgnoreCase) ||
                !IsRoomAuthoritySettled)
            {
                AppLogger.Warn("Ignored stale PRIVATEHOST packet for room " + packetRoom + ".");
                return;
            }

            // An empty host name is never the local user. When the state changes,
            // ApplyPrivateRoomAuthority then announces that host authority was removed.
            bool isLocalHost = !string.IsNullOrWhiteSpace(hostUser) &&
                               string.Equals(hostUser, username, StringComparison.OrdinalIgnoreCase);

            ApplyPrivateRoomAuthority(true, isLocalHost, hostUser, "PRIVATEHOST packet", true);
        }

        /// <summary>
        /// Expects "PRIVATEROOMCLOSED|room" with an optional reason, and ignores it unless the
        /// current room is private and has that name. Any exception is logged and reported in chat
        /// instead of escaping the async Task.
        /// </summary>
        private async Task HandlePrivateRoomClosedPacketAsync(string line)
        {
            try
            {
                string[] parts = (line ?? string.Empty).Split(new char[] { '|' });
                if (parts.Length < 2)
                {
                    AppLogger.Warn("Ignored malformed PRIVATEROOMCLOSED packet.");
                    return;
                }

                string closedRoom = CleanDisplayText(parts[1]);
                // A missing reason uses the default text. A reason that is empty after cleaning
                // falls back to the shorter message below.
                string closureReason = parts.Length >= 3
                    ? CleanDisplayText(parts[2])
                    : "The private room was closed by its host.";

                if (!currentRoomIsPrivate ||
                    string.IsNullOrWhiteSpace(closedRoom) ||
                    !string.Equals(closedRoom, roomName, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Warn("Ignored stale PRIVATEROOMCLOSED packet for room " + closedRoom + ".");
                    return;
                }

                // The generation is captured before the await. If anything bumps it while the
                // message is being posted, the disconnect, close and return steps below are
                // skipped.
                long generation = BeginPrivateRoomAuthorityGeneration("private room closed");
                currentPrivateRoomHostName = string.Empty;
                // ApplyPrivateRoomAuthority does not bump the authority generation, so the value
                // captured above stays current through this call.
                ApplyPrivateRoomAuthority(false, false, string.Empty, "private room closed by server", false);

                await Dispatcher.InvokeAsync(() =>
                {
                    AddSystemMessage(string.IsNullOrWhiteSpace(closureReason)
                        ? "The private room was closed."
                        : closureReason);
                });

                // For example, if generation 7 was captured and InvalidatePrivateRoomAuthority ran
                // during the await and raised it to 8, this closure work is dropped.
                if (generation != Volatile.Read(ref privateRoomAuthorityGeneration))
                {
                    AppLogger.Info("Discarded stale private-room closure work. Generation=" + generation.ToString());
                    return;
                }

                if (isPrivateRoomWindowInstance)
                {
                    // This instance owns its private room, so close the
                    // connection and this temporary window instead of
                    // returning to Home.
                    DisconnectFromServer(false, null);

                    if (!applicationShutdownStarted)
                    {
                        Close();
                    }

                    return;
                }

                await ReturnToHomeAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandlePrivateRoomClosedPacketAsync failed.", ex);
                AddSystemMessage("The private room closed, but RCZ could not finish returning to Home: " + ex.Message);
            }
        }

        /// <summary>
        /// Only one private-room authentication can be active. Arming a new one bumps the
        /// generation and overwrites the expected room, which supersedes any earlier attempt. The
        /// returned generation must be passed to the later IsCurrent and Complete calls.
        /// </summary>
        private long BeginPrivateRoomAuthOperation(string expectedRoom, string reason)
        {
            string normalisedRoom = CleanDisplayText(expectedRoom);
            long generation = Interlocked.Increment(ref privateRoomAuthOperationGeneration);

            lock (privateRoomAuthOperationSync)
            {
                privateRoomAuthExpectedRoom = normalisedRoom;
                privateRoomAuthOperationActive = true;
            }

            AppLogger.Info("Private-room authentication operation armed. Generation=" + generation.ToString() + "; Room=" + normalisedRoom + "; Reason=" + (reason ?? string.Empty) + ".");
            return generation;
        }

        /// <summary>
        /// Work is current only if an attempt is active, its generation is still the newest, and
        /// the cleaned room matches case-insensitively. A stale result is logged with the step it
        /// was about to perform.
        /// </summary>
        private bool IsCurrentPrivateRoomAuthOperation(long generation, string expectedRoom, string operation)
        {
            string normalisedRoom = CleanDisplayText(expectedRoom);
            bool current;

            lock (privateRoomAuthOperationSync)
            {
                current = privateRoomAuthOperationActive &&
                          generation == Volatile.Read(ref privateRoomAuthOperationGeneration) &&
                          string.Equals(privateRoomAuthExpectedRoom, normalisedRoom, StringComparison.OrdinalIgnoreCase);
            }

            if (!current)
            {
                AppLogger.Info("Discarded stale private-room authentication work before " + (operation ?? "operation") + ". Generation=" + generation.ToString() + "; Room=" + normalisedRoom + ".");
            }

            return current;
        }

        /// <summary>
        /// Completion is a no-op for a stale generation, so a late result from a superseded attempt
        /// cannot disarm the active attempt or clear its password.
        /// </summary>
        private void CompletePrivateRoomAuthOperation(long generation, string expectedRoom, string reason)
        {
            if (!IsCurrentPrivateRoomAuthOperation(generation, expectedRoom, "completing private-room authentication"))
            {
                return;
            }

            lock (privateRoomAuthOperationSync)
            {
                privateRoomAuthOperationActive = false;
                privateRoomAuthExpectedRoom = string.Empty;
            }

            // Password text is only part of the join request. Clearing it here
            // removes a longer-lived authority secret once the server has either
            // granted or authoritatively refused the join.
            privateRoomPassword = string.Empty;

            AppLogger.Info("Private-room authentication operation " +
                           "completed. Generation=" + generation.ToString() + "; Room=" + CleanDisplayText(expectedRoom) + "; Reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// For callers that did not keep the generation, this completes whichever attempt is
        /// newest. It still requires an active attempt for the same room.
        /// </summary>
        private void CompleteCurrentPrivateRoomAuthOperation(string expectedRoom, string reason)
        {
            long generation = Volatile.Read(ref privateRoomAuthOperationGeneration);
            CompletePrivateRoomAuthOperation(generation, expectedRoom, reason);
        }

        /// <summary>
        /// Bumps the generation so every captured value becomes stale, then disarms the attempt,
        /// clears the password, and resets the attempt state held in accountSession.
        /// </summary>
        private void InvalidatePrivateRoomAuthOperations(string reason)
        {
            long generation = Interlocked.Increment(ref privateRoomAuthOperationGeneration);

            lock (privateRoomAuthOperationSync)
            {
                privateRoomAuthOperationActive = false;
                privateRoomAuthExpectedRoom = string.Empty;
            }

            privateRoomPassword = string.Empty;
            accountSession.ResetPrivateRoomAttempt();

            AppLogger.Info("Private-room authentication operations " +
                           "invalidated. Generation=" + generation.ToString() + "; Reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// Registers an incoming invite as the single active invite operation. It rejects an empty
        /// sender or room, application shutdown, and a repeat of the same kind, sender and room
        /// within 30 seconds. On success it records the generation, expected sender and room, and
        /// the connection session ticket, and the generation is returned for later checks.
        /// </summary>
        private bool TryBeginRoomInviteOperation(string inviteKind, string fromUser, string invitedRoom, out long generation)
        {
            generation = 0;
            string normalisedKind = CleanDisplayText(inviteKind);
            string normalisedSender = CleanUserDisplayName(fromUser);
            string normalisedRoom = CleanDisplayText(invitedRoom);

            if (string.IsNullOrWhiteSpace(normalisedSender) ||
                string.IsNullOrWhiteSpace(normalisedRoom) ||
                applicationShutdownStarted)
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            // For example, a fingerprint first seen at 0 seconds is suppressed at 20 seconds. At
            // 31 seconds it is accepted again and its timestamp reset.
            string fingerprint = normalisedKind + "|" + normalisedSender + "|" + normalisedRoom;

            lock (roomInviteOperationSync)
            {
                if (recentRoomInviteFingerprints.TryGetValue(fingerprint, out DateTime previousUtc) &&
                    (now - previousUtc) < TimeSpan.FromSeconds(30))
                {
                    AppLogger.Info("Suppressed duplicate room invite. Kind=" + normalisedKind + "; Sender=" + normalisedSender + "; Room=" + normalisedRoom + ".");
                    return false;
                }

                // The timestamp is stored before the operation is armed, so a repeat within 30
                // seconds is suppressed whatever becomes of this invite.
                recentRoomInviteFingerprints[fingerprint] = now;
                PruneRecentRoomInviteFingerprintsLocked(now);

                generation = Interlocked.Increment(ref roomInviteOperationGeneration);
                roomInviteOperationActive = true;
                roomInviteExpectedRoom = normalisedRoom;
                roomInviteExpectedSender = normalisedSender;
                // The session ticket lets later checks reject invite work once the connection
                // session has changed.
                roomInviteSessionTicket = CaptureConnectionSessionWorkTicket();
            }

            AppLogger.Info("Room invite operation armed. Generation=" + generation.ToString() + "; Kind=" + normalisedKind + "; Sender=" + normalisedSender + "; Room=" + normalisedRoom + ".");
            return true;
        }

        /// <summary>
        /// Work is current only if all of these hold: the operation is active, the generation is
        /// the newest, sender and room match after cleaning, the connection session is unchanged,
        /// and shutdown has not begun.
        /// </summary>
        private bool IsCurrentRoomInviteOperation(long generation, string fromUser, string invitedRoom, string operation)
        {
            bool current;
            string normalisedSender = CleanUserDisplayName(fromUser);
            string normalisedRoom = CleanDisplayText(invitedRoom);

            lock (roomInviteOperationSync)
            {
                current = roomInviteOperationActive &&
                          generation == Volatile.Read(ref roomInviteOperationGeneration) &&
                          string.Equals(roomInviteExpectedSender, normalisedSender, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(roomInviteExpectedRoom, normalisedRoom, StringComparison.OrdinalIgnoreCase) &&
                          IsCurrentConnectionSessionWork(roomInviteSessionTicket) &&
                          !applicationShutdownStarted;
            }

            if (!current)
            {
                AppLogger.Info("Discarded stale room invite work before " + (operation ?? "operation") + ". Generation=" + generation.ToString() + "; Sender=" + normalisedSender + "; Room=" + normalisedRoom + ".");
            }

            return current;
        }

        /// <summary>
        /// Completion is a no-op when stale, so finishing an older invite cannot disarm a newer
        /// one.
        /// </summary>
        private void CompleteRoomInviteOperation(long generation, string fromUser, string invitedRoom, string reason)
        {
            if (!IsCurrentRoomInviteOperation(generation, fromUser, invitedRoom, "completing invite operation"))
            {
                return;
            }

            lock (roomInviteOperationSync)
            {
                roomInviteOperationActive = false;
                roomInviteExpectedRoom = string.Empty;
                roomInviteExpectedSender = string.Empty;
                roomInviteSessionTicket = default(ConnectionSessionWorkTicket);
            }

            AppLogger.Info("Room invite operation completed. Generation=" + generation.ToString() + "; Reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// Also clears the duplicate fingerprints, so after invalidation the same invite is
        /// accepted again right away.
        /// </summary>
        private void InvalidateRoomInviteOperations(string reason)
        {
            long generation = Interlocked.Increment(ref roomInviteOperationGeneration);
            lock (roomInviteOperationSync)
            {
                roomInviteOperationActive = false;
                roomInviteExpectedRoom = string.Empty;
                roomInviteExpectedSender = string.Empty;
                roomInviteSessionTicket = default(ConnectionSessionWorkTicket);
                recentRoomInviteFingerprints.Clear();
            }

            AppLogger.Info("Room invite operations invalidated. Generation=" + generation.ToString() + "; Reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// Must be called under roomInviteOperationSync. Pruning starts only once the count exceeds
        /// 32, and it drops only entries older than 5 minutes, which is longer than
        /// the 30-second duplicate window.
        /// </summary>
        private void PruneRecentRoomInviteFingerprintsLocked(DateTime nowUtc)
        {
            // For example, with 40 entries that are all younger than five minutes, nothing is
            // removed and the count stays at 40.
            if (recentRoomInviteFingerprints.Count <= 32)
            {
                return;
            }

            List<string> expiredKeys = new List<string>();
            foreach (KeyValuePair<string, DateTime> pair in recentRoomInviteFingerprints)
            {
                if ((nowUtc - pair.Value) > TimeSpan.FromMinutes(5))
                {
                    expiredKeys.Add(pair.Key);
                }
            }

            foreach (string key in expiredKeys)
            {
                recentRoomInviteFingerprints.Remove(key);
            }
        }

        /// <summary>
        /// Records the username and room that the server's join acceptance must match for this
        /// connection generation. It becomes active only with a positive generation and non-empty
        /// cleaned names; otherwise the values are stored but later acceptance reports that no join
        /// is pending. Only the handshake's command name is logged, not its other fields.
        /// </summary>
        private void ArmExpectedRoomJoin(int connectionGeneration, string requestedUsername, string requestedRoom, string handshakePacket)
        {
            string normalisedUsername = CleanUserDisplayName(requestedUsername);
            string normalisedRoom = CleanDisplayText(requestedRoom);

            lock (roomJoinCorrelationSync)
            {
                expectedRoomJoinGeneration = connectionGeneration;
                expectedRoomJoinUsername = normalisedUsername;
                expectedRoomJoinName = normalisedRoom;
                expectedRoomJoinActive = connectionGeneration > 0 &&
                                         !string.IsNullOrWhiteSpace(normalisedUsername) &&
                                         !string.IsNullOrWhiteSpace(normalisedRoom);
            }

            AppLogger.Info("Room join expectation armed. Generation=" + connectionGeneration.ToString() +
                           "; User=" + normalisedUsername + "; Room=" + normalisedRoom + "; Handshake=" + GetPacketCommandName(handshakePacket) + ".");
        }

        /// <summary>
        /// Checks in order: active, same connection generation, same username, same room, with
        /// names compared case-insensitively after cleaning. A full match disarms the expectation,
        /// so each arming accepts one join. A mismatch leaves it armed and returns the reason.
        /// </summary>
        private bool TryAcceptExpectedRoomJoin(string acceptedUsername, string acceptedRoom, out string rejectionReason)
        {
            string normalisedUsername = CleanUserDisplayName(acceptedUsername);
            string normalisedRoom = CleanDisplayText(acceptedRoom);

            lock (roomJoinCorrelationSync)
            {
                if (!expectedRoomJoinActive)
                {
                    rejectionReason = "no room join is pending";
                    return false;
                }

                if (expectedRoomJoinGeneration != CurrentConnectionGeneration)
                {
                    rejectionReason = "connection generation changed from " + expectedRoomJoinGeneration.ToString() + " to " + CurrentConnectionGeneration.ToString();
                    return false;
                }

                if (!string.Equals(expectedRoomJoinUsername, normalisedUsername, StringComparison.OrdinalIgnoreCase))
                {
                    rejectionReason = "username mismatch; expected=" + expectedRoomJoinUsername + "; accepted=" + normalisedUsername;
                    return false;
                }

                if (!string.Equals(expectedRoomJoinName, normalisedRoom, StringComparison.OrdinalIgnoreCase))
                {
                    rejectionReason = "room mismatch; expected=" + expectedRoomJoinName + "; accepted=" + normalisedRoom;
                    return false;
                }

                expectedRoomJoinActive = false;
                rejectionReason = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// A join error carries no user or room, so only the active flag and connection generation
        /// are checked. Success disarms the expectation just like an accepted join.
        /// </summary>
        private bool TryAcceptExpectedRoomJoinError(out string rejectionReason)
        {
            lock (roomJoinCorrelationSync)
            {
                if (!expectedRoomJoinActive)
                {
                    rejectionReason = "no room join is pending";
                    return false;
                }

                if (expectedRoomJoinGeneration != CurrentConnectionGeneration)
                {
                    rejectionReason = "connection generation changed from " + expectedRoomJoinGeneration.ToString() + " to " + CurrentConnectionGeneration.ToString();
                    return false;
                }

                expectedRoomJoinActive = false;
                rejectionReason = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Resets every field even when nothing was active, and logs only if an expectation was
        /// actually cancelled, so repeated calls stay quiet.
        /// </summary>
        private void CancelExpectedRoomJoin(string reason)
        {
            bool wasActive;
            int oldGeneration;
            string oldRoom;

            lock (roomJoinCorrelationSync)
            {
                wasActive = expectedRoomJoinActive;
                oldGeneration = expectedRoomJoinGeneration;
                oldRoom = expectedRoomJoinName;
                expectedRoomJoinActive = false;
                expectedRoomJoinGeneration = 0;
                expectedRoomJoinUsername = string.Empty;
                expectedRoomJoinName = string.Empty;
            }

            if (wasActive)
            {
                AppLogger.Info("Room join expectation cancelled. Generation=" + oldGeneration.ToString() + "; Room=" + oldRoom + "; Reason=" + (reason ?? string.Empty) + ".");
            }
        }

        /// <summary>
        /// For example, "CMD|a|b" gives "CMD". A packet with no separator, or one starting with a
        /// separator such as "|x", is returned whole.
        /// </summary>
        private static string GetPacketCommandName(string packet)
        {
            if (string.IsNullOrWhiteSpace(packet))
            {
                return "UNKNOWN";
            }

            int separator = packet.IndexOf('|');
            return separator <= 0 ? packet : packet.Substring(0, separator);
        }

        /// <summary>
        /// Creates the recovery timer only once, at Background priority with a two-second interval.
        /// It is not started here.
        /// </summary>
        private void InitializeAudioDeviceRecoveryMonitor()
        {
            if (audioDeviceRecoveryTimer != null)
            {
                return;
            }

            audioDeviceRecoveryTimer = new DispatcherTimer(DispatcherPriority.Background);
            audioDeviceRecoveryTimer.Interval = TimeSpan.FromSeconds(2);
            audioDeviceRecoveryTimer.Tick += AudioDeviceRecoveryTimer_Tick;
        }

        /// <summary>
        /// Entry point after a voice device fault. It bumps the recovery generation, resets the
        /// stable-poll count, and takes the current input and output device counts as the baseline.
        /// It then adjusts the selected device numbers against those counts and starts the timer if
        /// it is not running. A second call restarts the baseline rather than adding another timer.
        /// </summary>
        private void BeginAudioDeviceRecovery(string detail, Exception exception)
        {
            // Nothing is started once the dispatcher is shutting down or has shut down.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            InitializeAudioDeviceRecoveryMonitor();

            audioDeviceRecoveryGeneration++;
            audioDeviceRecoveryActive = true;
            audioDeviceRecoveryStablePolls = 0;
            audioDeviceRecoveryLastInputCount = SafeGetInputDeviceCount();
            audioDeviceRecoveryLastOutputCount = SafeGetOutputDeviceCount();
            // An empty or whitespace detail becomes a default message; any other detail is
            // trimmed.
            audioDeviceRecoveryFaultDetail = string.IsNullOrWhiteSpace(detail)
                ? "Voice hardware stopped unexpectedly."
                : detail.Trim();

            NormalizeSelectedAudioDeviceNumbers(
                audioDeviceRecoveryLastInputCount,
                audioDeviceRecoveryLastOutputCount);

            if (!audioDeviceRecoveryTimer.IsEnabled)
            {
                audioDeviceRecoveryTimer.Start();
            }

            AppLogger.Info(
                "Audio device recovery started. generation=" +
                audioDeviceRecoveryGeneration.ToString() +
                ", inputs=" +
                audioDeviceRecoveryLastInputCount.ToString() +
                ", outputs=" +
                audioDeviceRecoveryLastOutputCount.ToString() +
                ", fault=" +
                audioDeviceRecoveryFaultDetail);

            AddSystemMessage(
                "Voice was forced Off because an audio device stopped. " +
                "Reconnect or re-enable the microphone/headset. Device recovery is monitoring automatically.");
        }
    }
}

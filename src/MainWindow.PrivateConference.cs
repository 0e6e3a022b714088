/*
 * Runs the client side of private conferences: creating or joining one with a ticket-authorized
 * HTTP request, attaching over the chat connection, and then starting camera-conference media and
 * peer offers. The host-only actions (key access on or off, key rotation, lock, close) each fetch
 * a ticket and post a request. On success they update the shared lock and key fields under
 * privateConferenceSync and refresh the windows. HandlePrivateConferenceServerPacket routes server
 * lines by prefix: it completes pending ticket waits, applies attach results, keeps the member
 * list current and tears the session down when the conference is kicked or closed. The member list
 * also decides which peer signals count as authenticated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Controls;

namespace ObneBex
{
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Pending wait for an HTTP ticket. A CONFHTTPTICKET packet completes it with the ticket
        /// and a CONFERROR packet fails it. Both take the source and set the field to null under
        /// privateConferenceSync, so only the first matching packet settles a given wait.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<string> privateConferenceHttpTicketCompletion;
        /// <summary>
        /// Local copy of whether joining is locked. SetPrivateConferenceLockedAsync sets it after a
        /// successful request, and a CONFACCESS packet sets it whenever one arrives.
        /// </summary>
        private bool privateConferenceLocked;
        /// <summary>
        /// Whether key-based joining is on. Every path that sets it to false also clears
        /// privateConferenceJoinKey, so a stale key is never shown once access is off.
        /// </summary>
        private bool privateConferenceKeyEnabled;
        /// <summary>
        /// Currently open access window, if any. It is cleared when that window is closed for
        /// Command Center navigation.
        /// </summary>
        private ObneBex.Windows.DesignerEditable.PrivateConferenceAccessWindow privateConferenceAccessWindow;
        /// <summary>
        /// Creates and enters a new conference. The checks run in this order: allowed capacity, no
        /// private session already active, no joined camera conference, unified server available,
        /// then the local media privacy preflight. Only after all of them pass does it ask for a
        /// ticket, post "create" and attach with the returned id and attach token. The HTTP result
        /// is returned on success, so callers see the server's reply rather than the attach reply.
        /// </summary>
        internal async System.Threading.Tasks.Task<PrivateConferenceClientResult> CreatePrivateConferenceAsync(int capacity)
        {
            EnsurePrivateConferenceConnectionReady();
            // Only the four listed sizes pass. For example, 20 or 30 is rejected here, before any
            // network call.
            if (capacity != 10 && capacity != 25 && capacity != 50 && capacity != 100)
            {
                return PrivateConferenceClientResult.Fail("Choose a 10, 25, 50, or 100 person conference.");
            }

            if (ConferencePrivateSessionActive)
            {
                return PrivateConferenceClientResult.Fail("Leave your current conference before creating another one.");
            }

            if (cameraConferenceController != null && cameraConferenceController.Joined)
            {
                return PrivateConferenceClientResult.Fail("Leave the active camera conference before starting another conference.");
            }

            PrivateConferenceClientResult unifiedServer = await RequireUnifiedConferenceServerAsync();
            if (!unifiedServer.Success)
            {
                return unifiedServer;
            }

            // Camera, microphone and screen share must be off before entering a conference. If any
            // of them cannot be turned off, nothing is sent to the server.
            PrivateConferenceClientResult privacy = await PreparePrivateConferencePrivacyBoundaryAsync();
            if (!privacy.Success)
            {
                return privacy;
            }

            string ticket = await RequestPrivateConferenceHttpTicketAsync();
            var result = await PostPrivateConferenceRequestAsync("create", capacity.ToString(), ticket);
            if (!result.Success)
            {
                return result;
            }

            // The server reply is applied locally before attaching. If the attach below fails,
            // ClearPrivateConferenceState undoes that local state, so no half-joined session
            // remains.
            ApplyPrivateConferenceHttpResult(result, false);

            PrivateConferenceAttachResponse attach = await AttachPrivateConferenceAsync(result.ConferenceId, result.AttachToken);
            if (!attach.Success)
            {
                ClearPrivateConferenceState("attach failed");
                return PrivateConferenceClientResult.Fail(attach.Message);
            }

            // Media starts from the member list in the attach reply, not from the HTTP result.
            await ActivatePrivateConferenceMediaAsync(attach.Members);
            AddSystemMessage("[CONFERENCE] " + capacity.ToString() + "-person conference started. You are in the room alone and can invite people when ready.");
            ConferenceRefreshWindow();
            return result;
        }

        /// <summary>
        /// Invites a user picked from the chat room list. If no private session exists it first
        /// creates a 25-person conference, which makes the caller the host. It then rejects
        /// non-hosts, opens the Command Center and sends the invite. Every failure path plays the
        /// error sound and posts a system message; unexpected exceptions are also logged rather
        /// than rethrown.
        /// </summary>
        internal async System.Threading.Tasks.Task InviteRoomRosterUserToCameraConferenceAsync(string selectedUser)
        {
            try
            {
                selectedUser = CleanUserDisplayName(selectedUser);
                // The user is cleaned before the checks, so a name that is blank after cleaning,
                // or the caller's own name, is refused.
                if (string.IsNullOrWhiteSpace(selectedUser) || CameraConferenceIsMe(selectedUser))
                {
                    PlayErrorSound();
                    AddSystemMessage("[CONFERENCE] Choose another user before sending a camera conference invite.");
                    return;
                }

                // An active room connection and a writer are both required, because the invite
                // travels over the chat connection.
                if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("[CONFERENCE] Join a chat room before sending a camera conference invite.");
                    return;
                }

                if (!ConferencePrivateSessionActive)
                {
                    if (cameraConferenceController != null && cameraConferenceController.Joined)
                    {
                        PlayErrorSound();
                        AddSystemMessage("[CONFERENCE] Leave the active camera session before starting a new conference invite.");
                        return;
                    }

                    // A session that already exists is reused; a new one is created only when none
                    // is active, and always with capacity 25.
                    PrivateConferenceClientResult created = await CreatePrivateConferenceAsync(25);
                    if (created == null || !created.Success)
                    {
                        PlayErrorSound();
                        AddSystemMessage("[CONFERENCE] Camera conference could not start: " + (created == null ? "No server response." : created.Message));
                        return;
                    }
                }

                // A member who joined someone else's conference passes the checks above but stops
                // here, since only the host may invite.
                if (!ConferencePrivateSessionIsHost)
                {
                    PlayErrorSound();
                    AddSystemMessage("[CONFERENCE] Only the conference host can invite another user.");
                    return;
                }

                OpenConferenceCommandCenterFromPrivateSession();
                await ConferenceInviteUserAsync(selectedUser);
                AddCameraConferenceHistory("ROOM ROSTER authoritative conference invite sent to " + selectedUser + " in " + ConferencePrivateSessionId + ".");
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("InviteRoomRosterUserToCameraConferenceAsync failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CONFERENCE] Room-list camera invite failed: " + ex.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Joins an existing conference by key. It follows the same order as creation: reject an
        /// active session or a joined camera conference, run the media privacy preflight, validate
        /// the key, get a ticket, post "join", apply the reply and attach. If the attach fails, the
        /// applied state is cleared again.
        /// </summary>
        internal async System.Threading.Tasks.Task<PrivateConferenceClientResult> JoinPrivateConferenceByKeyAsync(string joinKey)
        {
            EnsurePrivateConferenceConnectionReady();
            if (ConferencePrivateSessionActive)
            {
                return PrivateConferenceClientResult.Fail("Leave your current private conference before joining another one.");
            }

            if (cameraConferenceController != null && cameraConferenceController.Joined)
            {
                return PrivateConferenceClientResult.Fail("Leave the active camera conference before joining a private key conference.");
            }

            PrivateConferenceClientResult privacy = await PreparePrivateConferencePrivacyBoundaryAsync();
            if (!privacy.Success)
            {
                return privacy;
            }

            // The key is normalized before the format check, so the validation sees the normalized
            // form rather than the raw input.
            joinKey = NormalizePrivateConferenceJoinKey(joinKey);
            if (!IsPrivateConferenceJoinKeyFormatValid(joinKey))
            {
                return PrivateConferenceClientResult.Fail("Enter a valid Reapers Chat Zone conference key.");
            }

            string ticket = await RequestPrivateConferenceHttpTicketAsync();
            var result = await PostPrivateConferenceRequestAsync("join", joinKey, ticket);
            if (!result.Success)
            {
                return result;
            }

            ApplyPrivateConferenceHttpResult(result, false);

            PrivateConferenceAttachResponse attach = await AttachPrivateConferenceAsync(result.ConferenceId, result.AttachToken);
            if (!attach.Success)
            {
                ClearPrivateConferenceState("attach failed");
                return PrivateConferenceClientResult.Fail(attach.Message);
            }

            await ActivatePrivateConferenceMediaAsync(attach.Members);
            AddSystemMessage("[PRIVATE CONFERENCE] Key verified. Joined private conference hosted by " + privateConferenceHost + ".");
            ConferenceRefreshWindow();
            return result;
        }

        /// <summary>
        /// Turns key-based joining on or off for the host's conference. The local flag follows the
        /// server's reported KeyEnabled, not the requested value. A key is stored only while access
        /// is reported on, and a null key becomes an empty string.
        /// </summary>
        internal async System.Threading.Tasks.Task<PrivateConferenceClientResult> SetPrivateConferenceKeyEnabledAsync(bool enabled)
        {
            EnsurePrivateConferenceHost();
            PrivateConferenceClientResult unifiedServer = await RequireUnifiedConferenceServerAsync();
            if (!unifiedServer.Success)
            {
                return unifiedServer;
            }

            string ticket = await RequestPrivateConferenceHttpTicketAsync();
            var result = await PostPrivateConferenceRequestAsync(
                enabled ? "enablekey" : "disablekey",
                ConferencePrivateSessionId,
                ticket);

            // A failed request leaves the local key state unchanged and is simply returned to the
            // caller.
            if (result.Success)
            {
                lock (privateConferenceSync)
                {
                    privateConferenceKeyEnabled = result.KeyEnabled;
                    privateConferenceJoinKey = result.KeyEnabled ? (result.JoinKey ?? string.Empty) : string.Empty;
                }
                RefreshPrivateConferenceWindows();
                AddSystemMessage(result.KeyEnabled
                    ? "[CONFERENCE] Key access enabled. Share the current key only with people you want to admit."
                    : "[CONFERENCE] Key access disabled. The conference is invite-only again.");
            }
            return result;
        }

        /// <summary>
        /// Asks the server for a new join key. The conference id is captured before the ticket
        /// await, so the request targets the conference that was active when the call started.
        /// </summary>
        internal async System.Threading.Tasks.Task<PrivateConferenceClientResult> RotatePrivateConferenceKeyAsync()
        {
            EnsurePrivateConferenceHost();
            string conferenceId = ConferencePrivateSessionId;
            string ticket = await RequestPrivateConferenceHttpTicketAsync();
            var result = await PostPrivateConferenceRequestAsync("rotate", conferenceId, ticket);
            if (result.Success)
            {
                lock (privateConferenceSync)
                {
                    // A successful rotation means key access is on, whatever the flag was before,
                    // and the reply's key replaces the stored one.
                    privateConferenceKeyEnabled = true;
                    privateConferenceJoinKey = result.JoinKey ?? string.Empty;
                }

                RefreshPrivateConferenceWindows();
                AddSystemMessage("[PRIVATE CONFERENCE] Join key rotated. The previous key is no longer valid.");
            }

            return result;
        }

        /// <summary>
        /// Locks or reopens joining. Unlike the key toggle, the local flag takes the requested
        /// value once the server reports success.
        /// </summary>
        internal async System.Threading.Tasks.Task<PrivateConferenceClientResult> SetPrivateConferenceLockedAsync(bool locked)
        {
            EnsurePrivateConferenceHost();
            string ticket = await RequestPrivateConferenceHttpTicketAsync();
            var result = await PostPrivateConferenceRequestAsync(
                locked ? "lock" : "unlock",
                ConferencePrivateSessionId,
                ticket);

            if (result.Success)
            {
                lock (privateConferenceSync)
                {
                    privateConferenceLocked = locked;
                }
                RefreshPrivateConferenceWindows();
                AddSystemMessage(locked
                    ? "[CONFERENCE] Joining locked. Existing members stay connected."
                    : "[CONFERENCE] Joining reopened. Host invites and enabled key access can admit new members.");
            }

            return result;
        }

        /// <summary>
        /// Host close. The conference id is read before awaiting the ticket. Local teardown happens
        /// only after the server confirms; on failure the conference stays attached locally.
        /// </summary>
        internal async System.Threading.Tasks.Task<PrivateConferenceClientResult> ClosePrivateConferenceAsync()
        {
            EnsurePrivateConferenceHost();
            string conferenceId = ConferencePrivateSessionId;
            string ticket = await RequestPrivateConferenceHttpTicketAsync();
            var result = await PostPrivateConferenceRequestAsync("close", conferenceId, ticket);
            if (result.Success)
            {
                // Peers are hung up without notifying them (false). Media cleanup runs before the
                // state is cleared, so it still runs while the conference id is set.
                await CleanupPrivateConferenceMediaAsync(false);
                ClearPrivateConferenceState("host closed conference");
                RefreshPrivateConferenceWindows();
            }
            return result;
        }

        /// <summary>
        /// Leaves the current conference locally and tells the server. If no conference id is set,
        /// it does nothing. The finally block always tears down local media and state, even if
        /// sending CONFDETACH throws; that exception still reaches the caller after the cleanup.
        /// </summary>
        internal async System.Threading.Tasks.Task LeavePrivateConferenceAsync()
        {
            string conferenceId = ConferencePrivateSessionId;
            if (string.IsNullOrWhiteSpace(conferenceId))
            {
                return;
            }

            try
            {
                // The leave signal and the hang-up each swallow their own errors, so a failure
                // there cannot stop the detach packet from being sent.
                if (cameraConferenceController.Joined)
                {
                    try { await SendCameraConferenceLeaveSignalAsync(); } catch { }
                }

                // Peers are notified here (true); the cleanup in the finally block then hangs up
                // again with false.
                try { await GetCameraConferencePeerSessionCoordinator().HangUpAsync(true); } catch { }
                await SendCurrentServerPacketAsync("CONFDETACH|" + CleanNetworkText(conferenceId));
            }
            finally
            {
                await CleanupPrivateConferenceMediaAsync(false);
                ClearPrivateConferenceState("local leave");
                RefreshPrivateConferenceWindows();
            }
        }

        /// <summary>
        /// Shows the conference UI that fits the current state. It re-posts itself to the UI thread
        /// when called from elsewhere, and drops the request if the dispatcher is shutting down.
        /// With no active session it shows the access window. Otherwise it closes that window, then
        /// focuses the existing Command Center or opens one through the camera conference button
        /// handler.
        /// </summary>
        internal void OpenConferenceCommandCenterFromPrivateSession()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                if (!this.Dispatcher.HasShutdownStarted && !this.Dispatcher.HasShutdownFinished)
                {
                    this.Dispatcher.BeginInvoke(new System.Action(OpenConferenceCommandCenterFromPrivateSession));
                }
                return;
            }

            try
            {
                if (!ConferencePrivateSessionActive)
                {
                    ShowPrivateConferenceAccessWindow();
                    return;
                }

                ClosePrivateConferenceAccessWindowForConferenceNavigation();

                // An existing Command Center window is reused. Only when none can be focused does
                // it open one by raising the button's click handler.
                if (cameraConferenceController.WindowCoordinator.TryFocusExisting())
                {
                    ConferenceRefreshWindow();
                    AppLogger.Info("Conference navigation returned to the existing Command Center.");
                    return;
                }

                CameraConferenceButton_Click(CameraConferenceButton, new System.Windows.RoutedEventArgs());
                AppLogger.Info("Conference navigation requested a new Command Center window.");
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("OpenConferenceCommandCenterFromPrivateSession failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CONFERENCE] The Command Center could not be opened: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Closes the access window if it is visible and forgets it. An InvalidOperationException
        /// from Close is ignored. The finally block clears the field only if it still points to the
        /// same window, so a different window stored in the meantime is kept.
        /// </summary>
        private void ClosePrivateConferenceAccessWindowForConferenceNavigation()
        {
            ObneBex.Windows.DesignerEditable.PrivateConferenceAccessWindow window = privateConferenceAccessWindow;
            if (window == null)
            {
                return;
            }

            try
            {
                if (window.IsVisible)
                {
                    window.Close();
                }
            }
            catch (System.InvalidOperationException)
            {
            }
            finally
            {
                if (object.ReferenceEquals(privateConferenceAccessWindow, window))
                {
                    privateConferenceAccessWindow = null;
                }
            }
        }

        /// <summary>
        /// Dispatches one server line by its prefix, using ordinal (case-sensitive) matching. At
        /// most one branch runs for each line. Blank lines are ignored, and any exception is logged
        /// rather than thrown back to the network reader.
        /// </summary>
        internal void HandlePrivateConferenceServerPacket(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            try
            {
                if (line.StartsWith("CONFHTTPTICKET|", StringComparison.Ordinal))
                {
                    // Splitting into at most three parts keeps only the second field as the
                    // ticket. For example, "CONFHTTPTICKET|abc|x" yields "abc", and a line with no
                    // second field yields an empty ticket.
                    string[] parts = line.Split(new[] { '|' }, 3);
                    string ticket = parts.Length > 1 ? CleanDisplayText(parts[1]) : string.Empty;
                    System.Threading.Tasks.TaskCompletionSource<string> completion;
                    // The pending source is taken and cleared under the lock, so a second ticket
                    // line arriving later finds null and is ignored.
                    lock (privateConferenceSync)
                    {
                        completion = privateConferenceHttpTicketCompletion;
                        privateConferenceHttpTicketCompletion = null;
                    }

                    if (completion != null)
                    {
                        completion.TrySetResult(ticket);
                    }
                    return;
                }

                if (line.StartsWith("CONFATTACHOK|", StringComparison.Ordinal))
                {
                    // Read before the reply is applied, so the mesh step below runs only when this
                    // attach is new rather than a repeat.
                    bool wasAttached = ConferencePrivateSessionActive;
                    PrivateConferenceAttachResponse attach = ParsePrivateConferenceAttachResponse(line);
                    if (attach.Success)
                    {
                        ApplyPrivateConferenceAttachResponse(attach);
                    }

                    // The waiting attach call is completed whether the reply parsed as success or
                    // not, so the caller never waits on a bad reply.
                    CompletePrivateConferenceAttach(attach);
                    // Runs only for a new, successful attach while the camera conference is
                    // already joined in a room whose name matches the conference id, ignoring
                    // case. The mesh task is started without awaiting it.
                    if (!wasAttached && attach.Success && cameraConferenceController != null && cameraConferenceController.Joined && string.Equals(cameraConferenceController.Room, attach.ConferenceId, StringComparison.OrdinalIgnoreCase))
                    {
                        _ = CompleteDirectConferenceInviteMeshAsync(attach.Members);
                    }
                    return;
                }

                if (line.StartsWith("CONFATTACHERR|", StringComparison.Ordinal))
                {
                    // The text after the prefix becomes the error message. A bare prefix falls
                    // back to the default authorization message.
                    string message = line.Length > "CONFATTACHERR|".Length
                        ? CleanDisplayText(line.Substring("CONFATTACHERR|".Length))
                        : "Private conference authorization was not accepted.";
                    CompletePrivateConferenceAttach(PrivateConferenceAttachResponse.Fail(message));
                    return;
                }

                if (line.StartsWith("CONFMEMBER|", StringComparison.Ordinal))
                {
                    HandlePrivateConferenceMemberPacket(line);
                    return;
                }

                if (line.StartsWith("CONFCHATFROM|", StringComparison.Ordinal))
                {
                    // The limit of three parts lets the chat text itself contain '|'. For example,
                    // "CONFCHATFROM|u1|a|b" gives sender "u1" and text "a|b". Lines with fewer
                    // fields are dropped.
                    string[] chatParts = line.Split(new[] { '|' }, 3);
                    if (chatParts.Length >= 3)
                    {
                        string chatSender = CleanUserDisplayName(chatParts[1]);
                        string chatText = CleanDisplayText(chatParts[2]);
                        AppLogger.Info("Conference chat RX accepted. Sender=" + chatSender + ", Length=" + chatText.Length + ".");
                        // Chat arriving while no conference window is open is logged but not shown
                        // or stored.
                        VideoConferenceWindow activeConferenceWindow = cameraConferenceController.ActiveWindow;
                        if (activeConferenceWindow != null)
                        {
                            activeConferenceWindow.AppendPrivateConferenceChat(chatSender, chatText);
                        }
                    }
                    return;
                }

                if (line.StartsWith("CONFACCESS|", StringComparison.Ordinal))
                {
                    string state = CleanDisplayText(line.Substring("CONFACCESS|".Length));
                    lock (privateConferenceSync)
                    {
                        // Only "LOCKED", in any letter case, counts as locked. Any other value,
                        // including an empty one, unlocks.
                        privateConferenceLocked = string.Equals(state, "LOCKED", StringComparison.OrdinalIgnoreCase);
                    }
                    RefreshPrivateConferenceWindows();
                    return;
                }

                if (line.StartsWith("CONFKEYACCESS|", StringComparison.Ordinal))
                {
                    string state = CleanDisplayText(line.Substring("CONFKEYACCESS|".Length));
                    lock (privateConferenceSync)
                    {
                        // Only "ON", ignoring case, enables key access. Anything else disables it
                        // and clears the stored key.
                        privateConferenceKeyEnabled = string.Equals(state, "ON", StringComparison.OrdinalIgnoreCase);
                        if (!privateConferenceKeyEnabled)
                        {
                            privateConferenceJoinKey = string.Empty;
                        }
                    }
                    RefreshPrivateConferenceWindows();
                    return;
                }


                if (line.StartsWith("CONFINFO|", StringComparison.Ordinal))
                {
                    string[] infoParts = line.Split(new[] { '|' }, 3);
                    // Only the INVITE_SENT subtype with a user field produces a message; other
                    // CONFINFO lines are silently ignored.
                    if (infoParts.Length >= 3 && string.Equals(infoParts[1], "INVITE_SENT", StringComparison.OrdinalIgnoreCase))
                    {
                        AddSystemMessage("[CONFERENCE] Invite sent to " + CleanUserDisplayName(infoParts[2]) + ".");
                    }
                    return;
                }

                if (line.StartsWith("CONFKEYROTATED|", StringComparison.Ordinal))
                {
                    lock (privateConferenceSync)
                    {
                        privateConferenceKeyEnabled = true;
                        // Members other than the host drop their stored key, since the old key no
                        // longer works. The host keeps its stored key, which
                        // RotatePrivateConferenceKeyAsync sets from the server reply.
                        if (!ConferencePrivateSessionIsHost)
                        {
                            privateConferenceJoinKey = string.Empty;
                        }
                    }
                    AddSystemMessage("[PRIVATE CONFERENCE] The host rotated the join key.");
                    RefreshPrivateConferenceWindows();
                    return;
                }

                if (line.StartsWith("CONFKICKED|", StringComparison.Ordinal) || line.StartsWith("CONFCLOSED|", StringComparison.Ordinal))
                {
                    // Kick and close share one path; only the prefix stripped from the message
                    // differs.
                    string prefix = line.StartsWith("CONFKICKED|", StringComparison.Ordinal) ? "CONFKICKED|" : "CONFCLOSED|";
                    string message = line.Length > prefix.Length ? CleanDisplayText(line.Substring(prefix.Length)) : "Private conference ended.";
                    // Started without awaiting; HandlePrivateConferenceEndedAsync logs its own
                    // cleanup failures.
                    _ = HandlePrivateConferenceEndedAsync(message);
                    return;
                }

                if (line.StartsWith("CONFERROR|", StringComparison.Ordinal))
                {
                    string message = CleanDisplayText(line.Substring("CONFERROR|".Length));
                    // A server error also fails any pending ticket wait, so an awaiting caller
                    // gets an InvalidOperationException instead of waiting forever. A blank
                    // message is replaced with a default.
                    System.Threading.Tasks.TaskCompletionSource<string> ticketCompletion = null;
                    lock (privateConferenceSync)
                    {
                        if (privateConferenceHttpTicketCompletion != null)
                        {
                            ticketCompletion = privateConferenceHttpTicketCompletion;
                            privateConferenceHttpTicketCompletion = null;
                        }
                    }

                    if (ticketCompletion != null)
                    {
                        ticketCompletion.TrySetException(new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Private conference authorization failed." : message));
                    }

                    PlayErrorSound();
                    AddSystemMessage("[PRIVATE CONFERENCE] " + message);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandlePrivateConferenceServerPacket failed.", ex);
            }
        }

        /// <summary>
        /// Ends the session after a server kick or close. Media cleanup errors are logged, and
        /// state clearing, the error sound, the message and the window refresh still run.
        /// </summary>
        private async System.Threading.Tasks.Task HandlePrivateConferenceEndedAsync(string message)
        {
            try
            {
                await CleanupPrivateConferenceMediaAsync(false);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private conference end cleanup failed.", ex);
            }

            ClearPrivateConferenceState("server ended private conference");
            PlayErrorSound();
            AddSystemMessage("[PRIVATE CONFERENCE] " + (string.IsNullOrWhiteSpace(message) ? "Conference ended." : message));
            RefreshPrivateConferenceWindows();
        }

        /// <summary>
        /// Applies a member JOIN or LEAVE packet. It needs at least three fields and an active
        /// session. JOIN adds the name only if it is not already present, ignoring case. LEAVE
        /// removes every entry that matches, ignoring case. Remote media changes only for other
        /// users. Other action words leave the list unchanged, but the rows and windows are still
        /// refreshed.
        /// </summary>
        private void HandlePrivateConferenceMemberPacket(string line)
        {
            string[] parts = line.Split('|');
            if (parts.Length < 3 || !ConferencePrivateSessionActive)
            {
                return;
            }

            // The action is upper-cased, so "join" and "JOIN" are handled the same way.
            string action = CleanNetworkText(parts[1]).ToUpperInvariant();
            string member = CleanUserDisplayName(parts[2]);
            if (string.IsNullOrWhiteSpace(member))
            {
                return;
            }

            lock (privateConferenceSync)
            {
                if (action == "JOIN")
                {
                    if (!privateConferenceMembers.Any(value => string.Equals(value, member, StringComparison.OrdinalIgnoreCase)))
                    {
                        privateConferenceMembers.Add(member);
                    }
                }
                else if (action == "LEAVE")
                {
                    privateConferenceMembers.RemoveAll(value => string.Equals(value, member, StringComparison.OrdinalIgnoreCase));
                }
            }

            if (!CameraConferenceIsMe(member))
            {
                if (action == "JOIN")
                {
                    // A joining member is registered as a participant with no media flags set. The
                    // peer connection itself is not started here.
                    cameraConferenceController.MediaService.UpsertParticipant(member, ConferencePrivateSessionId, false, false, false);
                }
                else if (action == "LEAVE")
                {
                    cameraConferenceController.MediaService.RemoveParticipant(member);
                    // Tile removal errors are ignored, so the peer hang-up below still runs.
                    try { EnsureCameraConferenceFramePresenter().RemoveRemoteTile(member); } catch { }
                    // Hangs up only this peer, without notifying it, and does not await the
                    // result.
                    _ = GetCameraConferencePeerSessionCoordinator().HangUpPeerAsync(member, false);
                }
            }

            RefreshCameraConferenceParticipantRows();
            RefreshPrivateConferenceWindows();
        }

        /// <summary>
        /// Privacy preflight that turns off all local media before entering a conference. It stops
        /// screen share, then camera or preview, then the microphone, checking the controller flags
        /// after each step. Screen share is checked again at the end because the first stop is not
        /// verified. Any flag still on, or any exception, returns a failure telling the user what
        /// to turn off.
        /// </summary>
        private async System.Threading.Tasks.Task<PrivateConferenceClientResult> PreparePrivateConferencePrivacyBoundaryAsync()
        {
            if (cameraConferenceController == null)
            {
                return PrivateConferenceClientResult.Fail("Conference services are not ready yet.");
            }

            try
            {
                if (cameraConferenceController.ScreenShareOn)
                {
                    await ConferenceSetScreenShareAsync(false);
                }

                if (cameraConferenceController.CameraOn || cameraConferenceController.PreviewOn)
                {
                    // Both the method's return value and the flags must agree that the camera is
                    // off. For example, a true return with PreviewOn still set still fails.
                    bool cameraStopped = await ConferenceSetCameraAsync(false);
                    if (!cameraStopped || cameraConferenceController.CameraOn || cameraConferenceController.PreviewOn)
                    {
                        return PrivateConferenceClientResult.Fail("Private Conference could not safely turn the camera off. Turn Camera off and try again.");
                    }
                }

                if (cameraConferenceController.MicrophoneOn)
                {
                    await ConferenceSetMicrophoneAsync(false);
                    if (cameraConferenceController.MicrophoneOn)
                    {
                        return PrivateConferenceClientResult.Fail("Private Conference could not safely turn the microphone off. Turn the microphone off and try again.");
                    }
                }

                if (cameraConferenceController.ScreenShareOn)
                {
                    return PrivateConferenceClientResult.Fail("Private Conference could not safely stop screen sharing. Stop sharing and try again.");
                }

                return new PrivateConferenceClientResult { Success = true, Message = "Local media is safely off." };
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private conference privacy preflight failed.", ex);
                return PrivateConferenceClientResult.Fail("Private Conference could not verify that local media is safely off. Turn camera, microphone, and screen sharing off, then try again.");
            }
        }

        /// <summary>
        /// Starts media for an attached conference. The controller is first marked as joined with
        /// all local media off. It then joins the media room, registers this user and sends the
        /// join signal. If that fails, chat stays attached and no peer offers are made. Otherwise
        /// each other member is registered, then an outgoing offer goes to each one; one peer
        /// failing does not stop the rest.
        /// </summary>
        private async System.Threading.Tasks.Task ActivatePrivateConferenceMediaAsync(IList<string> members)
        {
            string conferenceId = ConferencePrivateSessionId;
            if (string.IsNullOrWhiteSpace(conferenceId))
            {
                return;
            }

            cameraConferenceController.HostUser = ConferencePrivateHost;
            cameraConferenceController.Room = conferenceId;
            cameraConferenceController.CameraOn = false;
            cameraConferenceController.PreviewOn = false;
            cameraConferenceController.MicrophoneOn = false;
            cameraConferenceController.ScreenShareOn = false;
            // Joined is set before JoinRoomAsync, and it stays true if the media join below fails.
            cameraConferenceController.Joined = true;

            try
            {
                await cameraConferenceController.MediaService.JoinRoomAsync(conferenceId);
                cameraConferenceController.MediaService.UpsertParticipant(username, conferenceId, false, false, false);
                await SendCameraConferenceJoinSignalAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private conference media room initialization failed; chat remains attached.", ex);
                AddSystemMessage("[PRIVATE CONFERENCE] Joined securely, but camera media could not initialize yet. Chat remains available.");
                ConferenceRefreshWindow();
                return;
            }
            List<string> remotes = new List<string>();
            if (members != null)
            {
                foreach (string value in members)
                {
                    string member = CleanUserDisplayName(value);
                    // Names are cleaned, blanks and the caller's own name are skipped, and
                    // duplicates are removed ignoring case. For example, members "A", "a" and self
                    // give the single remote "A".
                    if (!string.IsNullOrWhiteSpace(member) && !CameraConferenceIsMe(member) && !remotes.Any(item => string.Equals(item, member, StringComparison.OrdinalIgnoreCase)))
                    {
                        remotes.Add(member);
                    }
                }
            }

            // Every remote is registered before any offer starts, so the participant rows show the
            // whole room at once.
            for (int i = 0; i < remotes.Count; i++)
            {
                cameraConferenceController.MediaService.UpsertParticipant(remotes[i], conferenceId, false, false, false);
            }
            RefreshCameraConferenceParticipantRows();

            for (int i = 0; i < remotes.Count; i++)
            {
                string remote = remotes[i];
                try
                {
                    BeginCameraConferenceSignalOperation(remote, conferenceId, "private conference auto-connect");
                    await GetCameraConferencePeerSessionCoordinator().StartOutgoingAsync(remote);
                    // The controller's current CallId is bound to this remote right after its
                    // offer starts, before the next remote's offer begins.
                    BindCameraConferenceSignalCallId(remote, cameraConferenceController.CallId, "private conference outgoing offer");
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Private conference peer auto-connect failed for " + remote + ".", ex);
                    AddCameraConferenceHistory("Private conference peer connection pending for " + remote + ": " + ex.GetBaseException().Message);
                }
            }

            SetConferenceState(ObneBex.Services.Camera.ConferenceState.Connected, "Private conference key accepted and session attached.");
            ConferenceRefreshWindow();
        }


        /// <summary>
        /// Builds the peer mesh after attaching through a direct invite while the camera conference
        /// is already joined. Members are filtered as in ActivatePrivateConferenceMediaAsync and
        /// registered as they are found. Offers go to every remote except the host. Errors for a
        /// single peer are logged and skipped, and any other error ends the method with a log
        /// entry.
        /// </summary>
        private async System.Threading.Tasks.Task CompleteDirectConferenceInviteMeshAsync(IList<string> members)
        {
            string conferenceId = ConferencePrivateSessionId;
            if (string.IsNullOrWhiteSpace(conferenceId) || cameraConferenceController == null)
            {
                return;
            }

            try
            {
                cameraConferenceController.HostUser = ConferencePrivateHost;
                List<string> remotes = new List<string>();
                if (members != null)
                {
                    foreach (string value in members)
                    {
                        string member = CleanUserDisplayName(value);
                        if (!string.IsNullOrWhiteSpace(member) && !CameraConferenceIsMe(member) && !remotes.Any(item => string.Equals(item, member, StringComparison.OrdinalIgnoreCase)))
                        {
                            remotes.Add(member);
                            cameraConferenceController.MediaService.UpsertParticipant(member, conferenceId, false, false, false);
                        }
                    }
                }
                RefreshCameraConferenceParticipantRows();

                string host = CleanUserDisplayName(ConferencePrivateHost);
                for (int i = 0; i < remotes.Count; i++)
                {
                    string remote = remotes[i];

                    // When the host name is blank, no remote is excluded and every one gets an
                    // offer.
                    if (string.IsNullOrWhiteSpace(host) || !string.Equals(remote, host, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            BeginCameraConferenceSignalOperation(remote, conferenceId, "direct conference invite mesh connect");
                            await GetCameraConferencePeerSessionCoordinator().StartOutgoingAsync(remote);
                            BindCameraConferenceSignalCallId(remote, cameraConferenceController.CallId, "direct conference invite mesh outgoing offer");
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("Direct conference invite peer auto-connect failed for " + remote + ".", ex);
                            AddCameraConferenceHistory("Direct invite peer connection pending for " + remote + ": " + ex.GetBaseException().Message);
                        }
                    }
                }

                SetConferenceState(ObneBex.Services.Camera.ConferenceState.Connected, "Direct conference invitation accepted and membership attached.");
                ConferenceRefreshWindow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("CompleteDirectConferenceInviteMeshAsync failed.", ex);
            }
        }

        /// <summary>
        /// Answers an offer from a conference member without asking the user. The sender is
        /// registered as a participant first, then the offer payload is answered. Does nothing
        /// without a signal or an active session. Failures are only logged.
        /// </summary>
        private async System.Threading.Tasks.Task AutoAcceptPrivateConferenceOfferAsync(ObneBex.Services.Camera.CameraConferenceSignal signal)
        {
            if (signal == null || !ConferencePrivateSessionActive)
            {
                return;
            }

            string fromUser = CleanUserDisplayName(signal.FromUser);
            try
            {
                cameraConferenceController.MediaService.UpsertParticipant(fromUser, ConferencePrivateSessionId, false, false, false);
                await AnswerCameraConferenceOfferAsync(fromUser, signal.Payload);
                AddCameraConferenceHistory("Private conference offer auto-accepted from authenticated member " + fromUser + ".");
                SetConferenceState(ObneBex.Services.Camera.ConferenceState.Connected, "Private conference peer connected: " + fromUser);
                ConferenceRefreshWindow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("AutoAcceptPrivateConferenceOfferAsync failed for " + fromUser + ".", ex);
            }
        }

        /// <summary>
        /// A signal counts as authenticated only when a session is active, the signal's room equals
        /// the session id ignoring case, the sender is not blank after cleaning and the sender is
        /// in the member list. The member list is read under the lock.
        /// </summary>
        private bool IsAuthenticatedPrivateConferenceSignal(ObneBex.Services.Camera.CameraConferenceSignal signal)
        {
            if (signal == null || !ConferencePrivateSessionActive)
            {
                return false;
            }

            string activeRoom = ConferencePrivateSessionId;
            string sender = CleanUserDisplayName(signal.FromUser);
            if (!string.Equals(CleanDisplayText(signal.Room), activeRoom, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(sender))
            {
                return false;
            }

            lock (privateConferenceSync)
            {
                return privateConferenceMembers.Any(value => string.Equals(value, sender, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Chooses the scope for camera signals: the private session id first, then the joined
        /// camera room, then the chat room name, and an empty string if all are missing.
        /// </summary>
        internal string GetCameraConferenceSignalScope()
        {
            string conferenceId = ConferencePrivateSessionId;
            if (!string.IsNullOrWhiteSpace(conferenceId))
            {
                return conferenceId;
            }

            if (cameraConferenceController != null && cameraConferenceController.Joined && !string.IsNullOrWhiteSpace(cameraConferenceController.Room))
            {
                return cameraConferenceController.Room;
            }

            return roomName ?? string.Empty;
        }

        /// <summary>
        /// Case-insensitive lookup in the member list under the lock. A name that is blank after
        /// cleaning is never a member.
        /// </summary>
        internal bool IsPrivateConferenceMember(string user)
        {
            user = CleanUserDisplayName(user);
            if (string.IsNullOrWhiteSpace(user))
            {
                return false;
            }

            lock (privateConferenceSync)
            {
                return privateConferenceMembers.Any(value => string.Equals(value, user, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Tears down conference media. Peer hang-up and participant/tile clearing each run in
        /// their own try, so a failure in one still lets the rest run. The controller fields are
        /// then reset to not joined with no room, host, pin, speaker or active media, and pending
        /// signal operations are invalidated.
        /// </summary>
        private async System.Threading.Tasks.Task CleanupPrivateConferenceMediaAsync(bool notifyRemote)
        {
            try { await GetCameraConferencePeerSessionCoordinator().HangUpAsync(notifyRemote); }
            catch (Exception ex) { AppLogger.Error("CleanupPrivateConferenceMediaAsync peer cleanup failed.", ex); }

            try
            {
                cameraConferenceController.MediaService.ClearParticipants();
                ClearCameraConferenceVideoTiles();
            }
            catch (Exception ex) { AppLogger.Error("Private conference participant/tile cleanup failed.", ex); }

            cameraConferenceController.Joined = false;
            cameraConferenceController.Room = string.Empty;
            cameraConferenceController.HostUser = string.Empty;
            cameraConferenceController.PinnedUser = string.Empty;
            cameraConferenceController.ActiveSpeaker = string.Empty;
            cameraConferenceController.CameraOn = false;
            cameraConferenceController.MicrophoneOn = false;
            cameraConferenceController.ScreenShareOn = false;
            RefreshCameraConferenceParticipantRows();
            InvalidateCameraConferenceSignalOperations("private conference ended");
        }
    }
}

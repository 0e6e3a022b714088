/*
 * Filters incoming peer-to-peer camera conference signals so that stale, duplicate, unauthorized
 * or other-room messages are dropped before dispatch. Each peer gets a token from the shared
 * Interlocked counter, plus the room and call id the operation belongs to, kept in three
 * dictionaries under cameraConferenceSignalOperationSync. INVITE, OFFER and ACCEPT arm a new
 * token; ANSWER, ICE, HANGUP and DECLINE must match the current token, room and call id. A
 * separate map of hashed signals under cameraConferenceSignalReplaySync suppresses repeats within
 * a short window. InvalidateCameraConferenceSignalOperations bumps the counter and clears both
 * stores, so every outstanding operation reads as stale.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ObneBex.Services.Camera.Sipsorcery;

namespace ObneBex
{
    public partial class MainWindow
    {
        private int BeginCameraConferenceSignalOperation(string peer, string signalRoom, string reason)
        {
            string cleanPeer = CleanUserDisplayName(peer);
            string cleanRoom = CleanDisplayText(signalRoom);
            // Each call takes a new value from the shared counter, so any token previously stored
            // for this peer stops matching. For a blank peer the token is still used up and
            // returned, but nothing is stored, so later checks for that peer fail.
            int token = Interlocked.Increment(ref cameraConferenceSignalGeneration);
            if (!string.IsNullOrWhiteSpace(cleanPeer))
            {
                lock (cameraConferenceSignalOperationSync)
                {
                    cameraConferenceSignalTokenByPeer[cleanPeer] = token;
                    cameraConferenceSignalRoomByPeer[cleanPeer] = cleanRoom;
                    // The call id is reset to empty until BindCameraConferenceSignalCallId records
                    // the call this operation belongs to.
                    cameraConferenceSignalCallIdByPeer[cleanPeer] = string.Empty;
                }
            }

            AppLogger.Info("Camera conference peer signaling operation armed. Token=" + token.ToString() + ", Peer=" + cleanPeer + ", Room=" + cleanRoom + ", Reason=" + CleanDisplayText(reason));
            return token;
        }

        private int GetCameraConferenceSignalOperationToken(string peer)
        {
            string cleanPeer = CleanUserDisplayName(peer);
            if (string.IsNullOrWhiteSpace(cleanPeer))
            {
                // A blank or unknown peer yields 0, which IsCurrentCameraConferenceSignalOperation
                // always rejects because it requires a positive token.
                return 0;
            }

            lock (cameraConferenceSignalOperationSync)
            {
                int token;
                return cameraConferenceSignalTokenByPeer.TryGetValue(cleanPeer, out token) ? token : 0;
            }
        }

        private void InvalidateCameraConferenceSignalOperations(string reason)
        {
            // Bumping the counter means no earlier token is handed out again, and clearing the
            // maps makes every peer lookup fail until a new operation is armed.
            int generation = Interlocked.Increment(ref cameraConferenceSignalGeneration);
            lock (cameraConferenceSignalOperationSync)
            {
                cameraConferenceSignalTokenByPeer.Clear();
                cameraConferenceSignalRoomByPeer.Clear();
                cameraConferenceSignalCallIdByPeer.Clear();
            }
            // The replay history is cleared as well, so an identical signal that arrives after
            // invalidation is not taken for a duplicate.
            lock (cameraConferenceSignalReplaySync)
            {
                cameraConferenceSignalReplayUtc.Clear();
            }

            AppLogger.Info("Camera conference signaling operations invalidated. Generation=" + generation.ToString() + ", Reason=" + CleanDisplayText(reason));
        }

        private void BindCameraConferenceSignalCallId(string peer, string callId, string reason)
        {
            string cleanPeer = CleanUserDisplayName(peer);
            string cleanCallId = CleanNetworkText(callId);
            // A blank peer or call id leaves all state untouched.
            if (string.IsNullOrWhiteSpace(cleanPeer) || string.IsNullOrWhiteSpace(cleanCallId))
            {
                return;
            }

            int tokenAfter;
            lock (cameraConferenceSignalOperationSync)
            {
                // When the peer has no operation yet, one is created and scoped to the current
                // signal room, so the later ANSWER and ICE checks have a token and room to match.
                if (!cameraConferenceSignalTokenByPeer.TryGetValue(cleanPeer, out tokenAfter))
                {
                    tokenAfter = Interlocked.Increment(ref cameraConferenceSignalGeneration);
                    cameraConferenceSignalTokenByPeer[cleanPeer] = tokenAfter;
                    cameraConferenceSignalRoomByPeer[cleanPeer] = CleanDisplayText(GetCameraConferenceSignalScope());
                }

                // Any earlier call id is overwritten, so the latest bound call id is the one that
                // later responses must carry.
                cameraConferenceSignalCallIdByPeer[cleanPeer] = cleanCallId;
            }

            AppLogger.Info("Camera conference peer call bound. Token=" + tokenAfter.ToString() + ", Peer=" + cleanPeer + ", CallId=" + cleanCallId + ", Reason=" + CleanDisplayText(reason));
        }

        private string GetCameraConferenceSignalCallId(string peer)
        {
            string cleanPeer = CleanUserDisplayName(peer);
            if (string.IsNullOrWhiteSpace(cleanPeer))
            {
                return string.Empty;
            }

            lock (cameraConferenceSignalOperationSync)
            {
                string callId;
                return cameraConferenceSignalCallIdByPeer.TryGetValue(cleanPeer, out callId) ? CleanNetworkText(callId) : string.Empty;
            }
        }


        private static string TryGetCameraConferenceCallId(string payload)
        {
            ReapersWebRtcSignal signal;
            // Returns the trimmed call id of the decoded signal, or empty when decoding fails or
            // yields null.
            return ReapersWebRtcSignalCodec.TryDecode(payload, out signal) && signal != null ? (signal.CallId ?? string.Empty).Trim() : string.Empty;
        }
        private bool IsDuplicateCameraConferenceSignal(string action, string peer, string payload)
        {
            string cleanAction = CleanNetworkText(action).ToUpperInvariant();
            // Only these six call-flow actions are tracked. PING, INVITE, STATE and the other
            // actions are never reported as duplicates.
            if (cleanAction != "OFFER" && cleanAction != "ANSWER" && cleanAction != "ICE" && cleanAction != "HANGUP" && cleanAction != "DECLINE" && cleanAction != "ACCEPT")
            {
                return false;
            }

            // The key joins the action, the cleaned peer and the full payload. SHA-256 turns it
            // into a fixed 44-character Base64 string, so large payloads are not kept in the map.
            string raw = cleanAction + "|" + CleanUserDisplayName(peer) + "|" + (payload ?? string.Empty);
            string key;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                key = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
            }

            DateTime now = DateTime.UtcNow;
            // An identical ICE signal is suppressed for 30 seconds and the other actions for 10.
            // Example: the same ANSWER arriving 12 seconds later is accepted and its timestamp is
            // refreshed.
            TimeSpan window = cleanAction == "ICE" ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(10);
            lock (cameraConferenceSignalReplaySync)
            {
                DateTime previous;
                if (cameraConferenceSignalReplayUtc.TryGetValue(key, out previous) && now - previous <= window)
                {
                    return true;
                }

                cameraConferenceSignalReplayUtc[key] = now;
                // Pruning runs only once the map holds more than 256 entries. Entries older than
                // two minutes are removed first, then the oldest remaining entries are evicted one
                // by one until 256 are left.
                if (cameraConferenceSignalReplayUtc.Count > 256)
                {
                    List<string> stale = new List<string>();
                    foreach (KeyValuePair<string, DateTime> pair in cameraConferenceSignalReplayUtc)
                    {
                        if (now - pair.Value > TimeSpan.FromMinutes(2))
                        {
                            stale.Add(pair.Key);
                        }
                    }
                    for (int i = 0; i < stale.Count; i++)
                    {
                        cameraConferenceSignalReplayUtc.Remove(stale[i]);
                    }

                    while (cameraConferenceSignalReplayUtc.Count > 256)
                    {
                        string oldestKey = null;
                        DateTime oldestValue = DateTime.MaxValue;
                        foreach (KeyValuePair<string, DateTime> item in cameraConferenceSignalReplayUtc)
                        {
                            if (item.Value < oldestValue)
                            {
                                oldestValue = item.Value;
                                oldestKey = item.Key;
                            }
                        }

                        // Stops the eviction loop if no entry was found, so it cannot spin on an
                        // empty map.
                        if (oldestKey == null)
                        {
                            break;
                        }

                        cameraConferenceSignalReplayUtc.Remove(oldestKey);
                    }
                }
            }

            return false;
        }

        private bool IsCurrentCameraConferenceSignalOperation(int token, string peer, string expectedRoom)
        {
            // Tokens of zero or below, and any check after application or dispatcher shutdown has
            // begun, count as not current.
            if (token <= 0 || applicationShutdownStarted || Dispatcher == null || Dispatcher.HasShutdownStarted)
            {
                return false;
            }

            string cleanPeer = CleanUserDisplayName(peer);
            string peerRoom;
            int currentToken;
            lock (cameraConferenceSignalOperationSync)
            {
                if (string.IsNullOrWhiteSpace(cleanPeer) || !cameraConferenceSignalTokenByPeer.TryGetValue(cleanPeer, out currentToken) || currentToken != token)
                {
                    return false;
                }

                cameraConferenceSignalRoomByPeer.TryGetValue(cleanPeer, out peerRoom);
            }

            string activeRoom = CleanDisplayText(GetCameraConferenceSignalScope());
            string cleanPeerRoom = CleanDisplayText(peerRoom);
            string cleanExpectedRoom = CleanDisplayText(expectedRoom);
            // A blank stored room or a blank expected room skips its own comparison. Any room that
            // is set must equal the active signal room, ignoring case.
            if (!string.IsNullOrWhiteSpace(cleanPeerRoom) && !string.Equals(cleanPeerRoom, activeRoom, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(cleanExpectedRoom) && !string.Equals(cleanExpectedRoom, activeRoom, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Even a matching token and room are rejected until IsRoomAuthoritySettled is true.
            return IsRoomAuthoritySettled;
        }

        /// <summary>
        /// Returns true when the signal should be dispatched. As a side effect it arms or binds the
        /// sender's operation state. Checks run in this order: known action, non-local sender,
        /// payload size, duplicate, room, then the rules for each action.
        /// </summary>
        private bool PrepareCameraConferenceSignalForDispatch(ObneBex.Services.Camera.CameraConferenceSignal signal)
        {
            if (signal == null)
            {
                return false;
            }

            string action = CleanNetworkText(signal.Action).ToUpperInvariant();
            string fromUser = CleanUserDisplayName(signal.FromUser);
            string signalRoom = CleanDisplayText(signal.Room);
            string activeRoom = CleanDisplayText(GetCameraConferenceSignalScope());
            string signalCallId = TryGetCameraConferenceCallId(signal.Payload);

            if (string.IsNullOrWhiteSpace(action) ||
                (action != "PING" && action != "PONG" && action != "INVITE" && action != "ACCEPT" && action != "DECLINE" &&
                 action != "JOIN" && action != "JOINED" && action != "LEAVE" && action != "LEFT" && action != "STATE" &&
                 action != "OFFER" && action != "ANSWER" && action != "ICE" && action != "HANGUP" && action != "PIN" && action != "HOSTMUTE" && action != "HOSTKICK"))
            {
                AppLogger.Info("Ignored unknown camera conference signal action: " + action + ".");
                return false;
            }

            if (string.IsNullOrWhiteSpace(fromUser) || CameraConferenceIsMe(fromUser))
            {
                AppLogger.Info("Ignored camera conference signal with an invalid or local sender. Action=" + action + ".");
                return false;
            }

            // The size limit is 256 * 1024 and is measured in UTF-16
            // characters, not bytes.
            if ((signal.Payload ?? string.Empty).Length > 256 * 1024)
            {
                AppLogger.Warn("Ignored oversized camera conference signal payload. Action=" + action + ", Peer=" + fromUser + ".");
                return false;
            }

            // Unknown, local-sender or oversized signals never reach the replay map. A signal
            // dropped later, for example for its room, has already been recorded.
            if (IsDuplicateCameraConferenceSignal(action, fromUser, signal.Payload))
            {
                AppLogger.Info("Ignored duplicate camera conference signal. Action=" + action + ", Peer=" + fromUser + ".");
                return false;
            }

            // An INVITE whose room starts with "CF-" may come from another room only while no
            // private conference is active. This lets a private conference invite reach a user who
            // is in a public room.
            bool privateInvite = string.Equals(action, "INVITE", StringComparison.OrdinalIgnoreCase) && !ConferencePrivateSessionActive && !string.IsNullOrWhiteSpace(signalRoom) && signalRoom.StartsWith("CF-", StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(signalRoom) && !string.Equals(signalRoom, activeRoom, StringComparison.OrdinalIgnoreCase) && !privateInvite)
            {
                AppLogger.Info("Ignored stale camera conference signal from another room. Action=" + action + ", SignalRoom=" + signalRoom + ", ActiveRoom=" + activeRoom);
                return false;
            }

            if (action == "PIN" || action == "HOSTMUTE" || action == "HOSTKICK")
            {
                // Control actions need an authorized sender and a target who is in the conference,
                // meaning a private conference member or otherwise a room user. They may not
                // target the sender and they arm no operation.
                string target = CleanUserDisplayName(signal.TargetUser);
                if (!IsAuthorizedCameraConferenceControlSender(fromUser))
                {
                    AppLogger.Warn("Rejected unauthorized camera conference control. Action=" + action + ", Sender=" + fromUser + ", Target=" + target + ".");
                    return false;
                }

                bool targetKnown = ConferencePrivateSessionActive ? IsPrivateConferenceMember(target) : (IndexOfRoomUser(target) >= 0);
                if (string.IsNullOrWhiteSpace(target) || !targetKnown)
                {
                    AppLogger.Info("Ignored camera conference control for an unknown conference participant. Action=" + action + ", Sender=" + fromUser + ", Target=" + target + ".");
                    return false;
                }

                if (string.Equals(fromUser, target, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Info("Ignored self-targeted camera conference control. Action=" + action + ", Sender=" + fromUser + ".");
                    return false;
                }

                return true;
            }

            if (action == "INVITE")
            {
                // A private invite scopes the new operation to the invite's room rather than the
                // active room.
                string operationRoom = privateInvite ? signalRoom : activeRoom;
                BeginCameraConferenceSignalOperation(fromUser, operationRoom, "INVITE received");
                return true;
            }

            if (action == "OFFER")
            {
                string existingCallId = GetCameraConferenceSignalCallId(fromUser);
                bool haveCall = !string.IsNullOrWhiteSpace(existingCallId);
                // Glare: both sides sent offers with different call ids, and this side's offer to
                // that peer still waits for its answer; otherwise the new offer replaces the old
                // call. Each side compares usernames case-insensitively, so both pick the same
                // winner. Example: local "amy" and peer "bob" give amy < bob, so amy keeps her
                // outgoing offer and declines bob's.
                if (haveCall && !string.Equals(existingCallId, signalCallId, StringComparison.OrdinalIgnoreCase) &&
                    cameraConferencePeerSessionCoordinator != null && cameraConferencePeerSessionCoordinator.HasOfferAwaitingAnswer(fromUser))
                {
                    string localUser = CleanUserDisplayName(username);
                    bool keepLocal = string.Compare(localUser, fromUser, StringComparison.OrdinalIgnoreCase) < 0;
                    if (keepLocal)
                    {
                        AppLogger.Info("Camera offer glare resolved: local outgoing offer retained. Peer=" + fromUser + ".");
                        // The decline is started without awaiting it, and its result is discarded.
                        _ = SendCameraConferenceSignalAsync("DECLINE", fromUser, "GLARE_KEEP_OUTGOING");
                        return false;
                    }

                    AppLogger.Info("Camera offer glare resolved: incoming offer retained. Peer=" + fromUser + ".");
                }

                // A new token plus the incoming call id replace whatever operation this peer had
                // before.
                BeginCameraConferenceSignalOperation(fromUser, activeRoom, "OFFER received");
                BindCameraConferenceSignalCallId(fromUser, signalCallId, "incoming offer");
                return true;
            }


            if (action == "ACCEPT")
            {
                BeginCameraConferenceSignalOperation(fromUser, activeRoom, "ACCEPT received");
                return true;
            }

            if (action == "ANSWER" || action == "ICE" || action == "HANGUP" || action == "DECLINE")
            {
                // A response must belong to the peer's current operation in the active room.
                int operationToken = GetCameraConferenceSignalOperationToken(fromUser);
                if (!IsCurrentCameraConferenceSignalOperation(operationToken, fromUser, activeRoom))
                {
                    AppLogger.Info("Ignored stale camera conference signal. Action=" + action + ", Peer=" + fromUser + ", Generation=" + operationToken.ToString());
                    return false;
                }

                string expectedCallId = GetCameraConferenceSignalCallId(fromUser);
                // A call id mismatch is rejected only when both ids are known, so a payload
                // without a call id still passes.
                if (!string.IsNullOrWhiteSpace(expectedCallId) && !string.IsNullOrWhiteSpace(signalCallId) && !string.Equals(expectedCallId, signalCallId, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Info("Ignored camera conference signal for a different call. Action=" + action + ", Peer=" + fromUser + ", ExpectedCallId=" + expectedCallId + ", SignalCallId=" + signalCallId + ".");
                    return false;
                }
            }

            // Remaining actions such as PING, PONG, JOIN, LEAVE or STATE pass without further
            // checks.
            return true;
        }

        private bool IsAuthorizedCameraConferenceControlSender(string senderUser)
        {
            string cleanSender = CleanUserDisplayName(senderUser);
            // The sender must first be in the same conference: a private member when a private
            // session is active, otherwise a user in the room.
            bool sameRoom = ConferencePrivateSessionActive ? IsPrivateConferenceMember(cleanSender) : (IndexOfRoomUser(cleanSender) >= 0);
            if (string.IsNullOrWhiteSpace(cleanSender) || !sameRoom)
            {
                return false;
            }

            string conferenceHost = CleanUserDisplayName(cameraConferenceController.HostUser);
            if (!string.IsNullOrWhiteSpace(conferenceHost) && string.Equals(conferenceHost, cleanSender, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Past that, any of three grants is enough: conference host, a listed creator, or an
            // Admin or Moderator role.
            if (creatorUsers.Contains(cleanSender))
            {
                return true;
            }

            string role = NormalizeRoleName(GetUserRole(cleanSender));
            return string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase) || string.Equals(role, "Moderator", StringComparison.OrdinalIgnoreCase);
        }
    }
}

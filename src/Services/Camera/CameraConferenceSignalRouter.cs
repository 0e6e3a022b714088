/*
 * Receives raw signaling lines, parses them through the controller's signaling service, and turns
 * each action into state changes on the controller and calls to delegates supplied by the owner.
 * Each line is parsed, recorded as received, checked against the ignore predicate, and only then
 * dispatched by action name; an exception anywhere on that path is logged instead of thrown.
 * Asynchronous work such as replies, accepted-call start, remote SDP or ICE application and
 * hang-up is started without awaiting. Faults from that work go to the same failure delegate. Call
 * state lives on the controller: CallTarget, CallActive, RemoteSdp, PinnedUser and Joined.
 */
using System;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceSignalRouter
    {
        private readonly CameraConferenceController controller;
        private readonly Func<string, string> cleanUser;
        private readonly Func<string, string> cleanDisplay;
        private readonly Func<string, string, string, bool> shouldIgnore;
        private readonly Action updateSignalStatus;
        private readonly Action updateIncomingStatus;
        private readonly Action<string> addSystemMessage;
        private readonly Action<string> addHistory;
        private readonly Func<string, string, string, Task> sendSignalAsync;
        private readonly Action<string, string, string> upsertParticipant;
        private readonly Action<string> removeRemoteTile;
        private readonly Action refreshParticipants;
        private readonly Action<string> startAcceptFlash;
        private readonly Action startTaskbarAttention;
        private readonly Action<string, string, bool> showNotification;
        private readonly Action<string> markCallStatus;
        private readonly Func<string, string, string, Task> applyRemoteSignalAsync;
        private readonly Func<string, Task> startAcceptedCallAsync;
        private readonly Func<string, string, Task> hangUpPeerAsync;
        private readonly Func<string, bool> isLocalParticipant;
        private readonly Func<Task> forceLocalMuteAsync;
        private readonly Func<Task> leaveLocalConferenceAsync;
        private readonly Action<Exception> logFailure;

        /// <summary>
        /// The controller, the two cleaning functions, the ignore predicate, and the send, upsert,
        /// apply, start-call and hang-up delegates throw on null. Every other delegate falls back
        /// to a no-op, so Dispatch calls them without null checks.
        /// </summary>
        internal CameraConferenceSignalRouter(
            CameraConferenceController conferenceController,
            Func<string, string> cleanUserName,
            Func<string, string> cleanDisplayText,
            Func<string, string, string, bool> shouldIgnoreSignal,
            Action refreshSignalStatus,
            Action refreshIncomingStatus,
            Action<string> systemMessage,
            Action<string> history,
            Func<string, string, string, Task> sendSignal,
            Action<string, string, string> upsertParticipantFromSignal,
            Action<string> removeRemoteVideoTile,
            Action refreshParticipantRows,
            Action<string> beginAcceptFlash,
            Action beginTaskbarAttention,
            Action<string, string, bool> notification,
            Action<string> updateCallStatus,
            Func<string, string, string, Task> applyRemoteSignal,
            Func<string, Task> startAcceptedCall,
            Func<string, string, Task> hangUpPeer,
            Func<string, bool> localParticipantCheck,
            Func<Task> forceLocalMute,
            Func<Task> leaveLocalConference,
            Action<Exception> failureLogger)
        {
            controller = conferenceController ?? throw new ArgumentNullException(nameof(conferenceController));
            cleanUser = cleanUserName ?? throw new ArgumentNullException(nameof(cleanUserName));
            cleanDisplay = cleanDisplayText ?? throw new ArgumentNullException(nameof(cleanDisplayText));
            shouldIgnore = shouldIgnoreSignal ?? throw new ArgumentNullException(nameof(shouldIgnoreSignal));
            updateSignalStatus = refreshSignalStatus ?? (() => { });
            updateIncomingStatus = refreshIncomingStatus ?? (() => { });
            addSystemMessage = systemMessage ?? (_ => { });
            addHistory = history ?? (_ => { });
            sendSignalAsync = sendSignal ?? throw new ArgumentNullException(nameof(sendSignal));
            upsertParticipant = upsertParticipantFromSignal ?? throw new ArgumentNullException(nameof(upsertParticipantFromSignal));
            removeRemoteTile = removeRemoteVideoTile ?? (_ => { });
            refreshParticipants = refreshParticipantRows ?? (() => { });
            startAcceptFlash = beginAcceptFlash ?? (_ => { });
            startTaskbarAttention = beginTaskbarAttention ?? (() => { });
            showNotification = notification ?? ((_, __, ___) => { });
            markCallStatus = updateCallStatus ?? (_ => { });
            applyRemoteSignalAsync = applyRemoteSignal ?? throw new ArgumentNullException(nameof(applyRemoteSignal));
            startAcceptedCallAsync = startAcceptedCall ?? throw new ArgumentNullException(nameof(startAcceptedCall));
            hangUpPeerAsync = hangUpPeer ?? throw new ArgumentNullException(nameof(hangUpPeer));
            // A missing local check defaults to false, so HOSTMUTE never forces a local mute and
            // HOSTKICK always treats its target as remote.
            isLocalParticipant = localParticipantCheck ?? (_ => false);
            forceLocalMuteAsync = forceLocalMute ?? (() => Task.CompletedTask);
            leaveLocalConferenceAsync = leaveLocalConference ?? (() => Task.CompletedTask);
            logFailure = failureLogger ?? (_ => { });
        }

        /// <summary>
        /// Exceptions from parsing, status callbacks or dispatch are handed to the failure logger
        /// rather than rethrown to the caller.
        /// </summary>
        internal void Handle(string line)
        {
            try
            {
                var signal = controller.SignalingService.Parse(line, cleanUser, cleanDisplay);
                // A null parse result drops the line before anything is recorded.
                if (signal == null)
                    return;

                // The receipt is recorded and the status refreshed before the ignore check, so
                // ignored signals still count in the signal status.
                controller.SignalingService.RecordReceived(signal.Action, signal.FromUser);
                updateSignalStatus();

                if (shouldIgnore(signal.Action, signal.FromUser, signal.TargetUser))
                    return;

                Dispatch(signal);
            }
            catch (Exception ex)
            {
                logFailure(ex);
            }
        }

        /// <summary>
        /// A C# string switch matches exactly and case-sensitively. Actions not listed fall to the
        /// default branch, which only posts a system message.
        /// </summary>
        private void Dispatch(CameraConferenceSignal signal)
        {
            var action = signal.Action;
            var from = signal.FromUser;
            var room = signal.Room;
            var payload = signal.Payload;

            switch (action)
            {
                case "PING":
                    addSystemMessage("[CAMERA] PING received from " + from + ". Sending PONG.");
                    // The reply goes back to the sender and echoes the ping payload unchanged.
                    Forget(sendSignalAsync("PONG", from, payload));
                    updateSignalStatus();
                    break;

                case "PONG":
                    addSystemMessage("[CAMERA] PONG received from " + from + ". Camera signaling relay is working.");
                    updateSignalStatus();
                    break;

                case "INVITE":
                    addHistory("Happy path 1/6: invite received from " + from + ".");
                    // The invite is recorded on the session controller before the incoming status
                    // is refreshed and the flash and notification start.
                    controller.SessionController.RecordInvite(from, room);
                    updateIncomingStatus();
                    startAcceptFlash("video-invite");
                    startTaskbarAttention();
                    showNotification("CAMERA INVITE", from + " invited you to camera conference in " + room + ".", true);
                    addSystemMessage("[CAMERA] " + from + " invited you to camera conference in " + room + ". Press ACCEPT or DECLINE.");
                    break;

                case "ACCEPT":
                    addHistory("Happy path 2/6: invite accepted by " + from + ". Starting media negotiation.");
                    addSystemMessage("[CAMERA] " + from + " accepted your camera invite. Starting the secure media connection.");
                    markCallStatus("invite-accepted-by-remote");
                    // The accepted call starts without awaiting; a failure shows up only through
                    // the failure logger.
                    Forget(startAcceptedCallAsync(from));
                    break;

                case "DECLINE":
                    // Only a decline from the current call target ends the call, with names
                    // compared ignoring case; a decline from anyone else leaves CallActive and
                    // CallTarget untouched.
                    if (string.Equals(from, controller.CallTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        controller.CallActive = false;
                        controller.CallTarget = string.Empty;
                    }
                    addSystemMessage("[CAMERA] " + from + " declined the camera request.");
                    markCallStatus("declined-by-remote");
                    break;

                case "JOIN":
                case "JOINED":
                    // JOIN, JOINED and STATE are applied only after the local user has joined;
                    // before that they are noted in history and otherwise ignored.
                    if (!controller.Joined)
                    {
                        addHistory("IGNORED JOIN from " + from + " because local user has not joined camera.");
                        break;
                    }
                    upsertParticipant(from, room, payload);
                    addSystemMessage("[CAMERA] " + from + " joined camera conference" + (string.IsNullOrWhiteSpace(room) ? "." : " in " + room + "."));
                    break;

                case "LEFT":
                case "LEAVE":
                    // Leaving is not gated on Joined: the participant, its tile and the
                    // participant rows are removed in that order whatever the local state.
                    controller.MediaService.RemoveParticipant(from);
                    removeRemoteTile(from);
                    refreshParticipants();
                    addSystemMessage("[CAMERA] " + from + " left camera conference.");
                    break;

                case "STATE":
                    if (!controller.Joined)
                    {
                        addHistory("IGNORED STATE from " + from + " because local user has not joined camera.");
                        break;
                    }
                    upsertParticipant(from, room, payload);
                    addSystemMessage("[CAMERA] " + from + " camera state: " + payload);
                    break;

                case "OFFER":
                    addHistory("Happy path 3/6: SDP offer received from " + from + ". Awaiting local acceptance.");
                    controller.SessionController.RecordOffer(from, payload);
                    markCallStatus("offer-received");
                    updateIncomingStatus();
                    startAcceptFlash("video-offer");
                    startTaskbarAttention();
                    showNotification("INCOMING CAMERA CALL", from + " is calling you on camera. Press ACCEPT or DECLINE.", true);
                    addSystemMessage("[CAMERA] WebRTC offer received from " + from + ". Press ACCEPT to answer or DECLINE to reject.");
                    break;

                case "ANSWER":
                    addHistory("Happy path 4/6: SDP answer received from " + from + ". Applying remote media description.");
                    // Call state is set before the answer is applied, so CallActive stays true
                    // even if applying the remote description later fails.
                    controller.RemoteSdp = payload;
                    controller.CallTarget = from;
                    controller.CallActive = true;
                    markCallStatus("answer-received");
                    Forget(applyRemoteSignalAsync(from, payload, "answer"));
                    break;

                case "ICE":
                    markCallStatus("ice-received");
                    // The status is marked for every ICE signal, but a blank candidate is not
                    // applied.
                    if (!string.IsNullOrWhiteSpace(payload))
                        Forget(applyRemoteSignalAsync(from, payload, "ICE candidate"));
                    break;

                case "HANGUP":
                    addHistory("Happy path 5/6: remote hangup received from " + from + ".");
                    markCallStatus("remote-hangup");
                    // The peer's participant and tile are removed synchronously before the
                    // asynchronous hang-up is started.
                    controller.MediaService.RemoveParticipant(from);
                    removeRemoteTile(from);
                    refreshParticipants();
                    Forget(hangUpPeerAsync(from, payload));
                    addSystemMessage("[CAMERA] " + from + " ended the camera call. Media resources are being cleaned up.");
                    break;

                case "PIN":
                    // PIN uses the target user, not the sender, and replaces any previous pinned
                    // user on the controller.
                    controller.PinnedUser = signal.TargetUser;
                    controller.MediaService.PinParticipant(signal.TargetUser);
                    refreshParticipants();
                    addSystemMessage("[CAMERA] " + from + " pinned " + signal.TargetUser + ".");
                    break;

                case "HOSTMUTE":
                    controller.MediaService.SetParticipantHostMuted(signal.TargetUser, true);
                    // The host-mute flag is set for any target; the local microphone is forced off
                    // only when the target is the local participant.
                    if (isLocalParticipant(signal.TargetUser))
                        Forget(forceLocalMuteAsync());
                    refreshParticipants();
                    addSystemMessage("[CAMERA] Host mute signal received for " + signal.TargetUser + ".");
                    break;

                case "HOSTKICK":
                    // When the local user is the target, the router leaves the conference and
                    // skips the tile removal; otherwise the target is removed as for a remote
                    // leave.
                    if (isLocalParticipant(signal.TargetUser))
                    {
                        addSystemMessage("[CAMERA] You were removed from the camera conference by " + from + ".");
                        Forget(leaveLocalConferenceAsync());
                        break;
                    }
                    controller.MediaService.RemoveParticipant(signal.TargetUser);
                    removeRemoteTile(signal.TargetUser);
                    refreshParticipants();
                    addSystemMessage("[CAMERA] Host removed " + signal.TargetUser + " from camera conference.");
                    break;

                case "ERROR":
                    addSystemMessage("[CAMERA] Server error: " + payload);
                    break;

                default:
                    addSystemMessage("[CAMERA] Signal received: " + action + " from " + from);
                    break;
            }
        }

        /// <summary>
        /// Faulted tasks have their innermost exception logged, while cancelled and successful
        /// tasks are ignored. The continuation runs on the default thread-pool scheduler, so
        /// logFailure can be called off the UI thread.
        /// </summary>
        private void Forget(Task task)
        {
            if (task == null)
                return;

            task.ContinueWith(completed =>
            {
                if (completed.IsFaulted && completed.Exception != null)
                    logFailure(completed.Exception.GetBaseException());
            }, TaskScheduler.Default);
        }
    }
}

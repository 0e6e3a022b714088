/*
 * Keeps a registry of WebRTC peer sessions for a camera conference, one per remote user, and
 * drives each peer through offer, answer, ICE and hangup using the controller's media service. A
 * call-ID-keyed map and a reverse user-to-call index are kept in step by RegisterSession and
 * RemoveSession. The public async operations and the local ICE sender are serialized by one
 * single-slot semaphore, while the peer-state and recovery event handlers and MarkPeerEnded run
 * without it. Remote ICE that arrives before its session exists is held in 30-second buffers per
 * call and user, and is moved into the session's pending queue when the answering session
 * registers. Pending candidates are applied once the remote description is set. The controller's
 * single-call fields are repointed at one preferred session whenever sessions are added or
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services.Camera.Sipsorcery;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Coordinates one WebRTC peer connection per conference remote user.
    /// </summary>
    internal sealed class CameraConferencePeerSessionCoordinator : IDisposable
    {
        /// <summary>
        /// Shared controller: its MediaService owns the actual peer connections, and its
        /// CallTarget, CallId, SDP and activity fields are rewritten here to mirror one preferred
        /// session.
        /// </summary>
        private readonly CameraConferenceController controller;
        /// <summary>
        /// Read through the delegate on every use, so a change of local user between calls is
        /// picked up by the next signal built.
        /// </summary>
        private readonly Func<string> getLocalUser;
        private readonly Func<string> getRoom;
        /// <summary>
        /// Arguments are the signal kind ("OFFER", "ANSWER", "ICE" or "HANGUP"), the target user
        /// and the encoded payload; unlike the callbacks below, this one is required.
        /// </summary>
        private readonly Func<string, string, string, Task> sendSignalAsync;
        /// <summary>
        /// Called with the target user and "CALL" after an outgoing offer is sent; the constructor
        /// substitutes a no-op returning a completed task when null.
        /// </summary>
        private readonly Func<string, string, Task> sendAttentionAsync;
        private readonly Action<string> addHistory;
        private readonly Action<string> addSystemMessage;
        private readonly Action<string> updateCallStatus;
        private readonly Action<Exception> logFailure;
        /// <summary>
        /// Single-slot gate around every lifecycle transition and each outgoing local candidate.
        /// SemaphoreSlim is not reentrant, so a gated method must only call the ungated helpers
        /// (FailPeerAsync, FlushPendingIceAsync, SendHangUpForSessionAsync), never another gated
        /// method, or it waits on itself forever.
        /// </summary>
        private readonly SemaphoreSlim transitionGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Primary registry with case-insensitive call IDs; the dictionary itself is also the lock
        /// object for both session maps.
        /// </summary>
        private readonly Dictionary<string, PeerSessionState> sessionsByCallId =
            new Dictionary<string, PeerSessionState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse index allowing one call per remote user; a new call registered for a user evicts
        /// that user's previous call from the primary map.
        /// </summary>
        private readonly Dictionary<string, string> callIdByRemoteUser =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys come from BuildEarlyIceKey as "callId|user", compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, EarlyIceBuffer> earlyIceByCallAndUser =
            new Dictionary<string, EarlyIceBuffer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Measured from a buffer's creation, not its latest candidate; expired buffers are only
        /// removed when PruneEarlyIceBuffers runs during the next queue or adopt.
        /// </summary>
        private static readonly TimeSpan EarlyIceLifetime = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Shared cap for a session's pending queue and for each early buffer.
        /// </summary>
        private const int MaximumPendingIceCandidatesPerPeer = 64;
        /// <summary>
        /// When this many early buffers exist, creating another evicts the one with the oldest
        /// CreatedUtc.
        /// </summary>
        private const int MaximumEarlyIcePeerBuffers = 32;
        private bool disposed;
        /// <summary>
        /// One aggregate state for the whole conference, not per peer: whichever peer last called
        /// SetState decides it.
        /// </summary>
        private CameraConferenceCallLifecycleState state;

        internal CameraConferenceCallLifecycleState State => state;

        /// <summary>
        /// Only these four in-progress states count; OfferSent, Connecting, Connected, Failed and
        /// Idle are all reported as not transitioning.
        /// </summary>
        internal bool IsTransitioning =>
            state == CameraConferenceCallLifecycleState.PreparingMedia ||
            state == CameraConferenceCallLifecycleState.Answering ||
            state == CameraConferenceCallLifecycleState.HangingUp ||
            state == CameraConferenceCallLifecycleState.CleaningUp;

        /// <summary>
        /// Counts every registered session, including ones still negotiating or marked Failed but
        /// not yet removed.
        /// </summary>
        internal int ActivePeerCount
        {
            get
            {
                lock (sessionsByCallId)
                {
                    return sessionsByCallId.Count;
                }
            }
        }

        /// <summary>
        /// Subscribes to three media-service events immediately, so callbacks may arrive before the
        /// constructor's caller holds the instance; Dispose must be called to unsubscribe them.
        /// </summary>
        internal CameraConferencePeerSessionCoordinator(
            CameraConferenceController conferenceController,
            Func<string> localUser,
            Func<string> room,
            Func<string, string, string, Task> sendSignal,
            Func<string, string, Task> sendAttention,
            Action<string> history,
            Action<string> systemMessage,
            Action<string> callStatus,
            Action<Exception> failureLogger)
        {
            // Only the controller, user and room providers and the signal sender are mandatory;
            // the remaining delegates fall back to no-ops below.
            controller = conferenceController ?? throw new ArgumentNullException(nameof(conferenceController));
            getLocalUser = localUser ?? throw new ArgumentNullException(nameof(localUser));
            getRoom = room ?? throw new ArgumentNullException(nameof(room));
            sendSignalAsync = sendSignal ?? throw new ArgumentNullException(nameof(sendSignal));
            sendAttentionAsync = sendAttention ?? ((target, kind) => Task.CompletedTask);
            addHistory = history ?? (_ => { });
            addSystemMessage = systemMessage ?? (_ => { });
            updateCallStatus = callStatus ?? (_ => { });
            logFailure = failureLogger ?? (_ => { });

            controller.MediaService.LocalIceCandidateReady += MediaService_LocalIceCandidateReady;
            controller.MediaService.PeerStateChanged += MediaService_PeerStateChanged;
            controller.MediaService.RecoverySignalReady += MediaService_RecoverySignalReady;
        }

        /// <summary>
        /// Native local-candidate callback: it starts the send without awaiting so the callback
        /// never blocks on the gate; exceptions are handled inside SendLocalIceCandidateAsync.
        /// </summary>
        private void MediaService_LocalIceCandidateReady(ReapersWebRtcSignal signal)
        {
            if (signal == null || disposed)
            {
                return;
            }

            _ = SendLocalIceCandidateAsync(signal);
        }

        private async Task SendLocalIceCandidateAsync(ReapersWebRtcSignal signal)
        {
            try
            {
                // Waiting here delays candidates produced while a transition holds the gate. For
                // example, candidates raised during StartOutgoingAsync's media start are only sent
                // after the gate is released, by which time the session is registered and the
                // OFFER has already gone out.
                await transitionGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (disposed)
                    {
                        return;
                    }

                    // Matches on the candidate's call ID and its intended recipient, so a
                    // candidate for a removed or replaced call finds nothing.
                    PeerSessionState session = FindSession(signal.CallId, signal.ToUser);
                    if (session == null)
                    {
                        addHistory("Peer session: stale local ICE candidate ignored after its call ended.");
                        return;
                    }

                    // Identity of a candidate for de-duplication: candidate text, media id and
                    // line index joined with "|"; with a null candidate and media id and index 0
                    // the key is "||0".
                    string dedupeKey = (signal.Candidate ?? string.Empty) + "|" +
                                       (signal.SdpMid ?? string.Empty) + "|" +
                                       signal.SdpMLineIndex;
                    // HashSet.Add returns false for a key already sent on this session, so a
                    // candidate reported twice by the engine is sent once.
                    if (!session.SentLocalIceCandidateKeys.Add(dedupeKey))
                    {
                        return;
                    }

                    string payload = ReapersWebRtcSignalCodec.Encode(signal);
                    // The send happens while the gate is held, so a slow signal sender also delays
                    // every queued transition.
                    await sendSignalAsync("ICE", session.RemoteUser, payload).ConfigureAwait(false);
                    addHistory("Peer session: trickle ICE candidate sent to " + session.RemoteUser + ".");
                }
                finally
                {
                    transitionGate.Release();
                }
            }
            catch (ObjectDisposedException)
            {
                // Media teardown may race a native candidate callback.
            }
            catch (Exception ex)
            {
                // Failures are logged and reported to history but not rethrown, because the
                // fire-and-forget caller would never observe the task.
                logFailure(ex);
                addHistory("Peer session: trickle ICE send failed safely: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The engine has closed a disconnected peer and started a new call to the same user; its
        /// offer goes to that user as an OFFER signal. Fire-and-forget, like the ICE hand-on; the
        /// signal sender reports its own failures. The new call ID is registered first as an
        /// offer waiting for its answer, as StartOutgoingAsync leaves one, and RegisterSession
        /// drops the user's older call.
        /// </summary>
        private void MediaService_RecoverySignalReady(object sender, ReapersConferenceRecoverySignalEventArgs e)
        {
            if (e == null || e.Signal == null || disposed)
            {
                return;
            }

            // Runs without the gate. Both values are trimmed, and RegisterSession throws
            // InvalidOperationException out of this handler when either is blank.
            // RemoteDescriptionApplied stays false, so HasOfferAwaitingAnswer reports true for
            // this user until ApplyAnswerAsync runs.
            RegisterSession(new PeerSessionState { CallId = Safe(e.Signal.CallId), RemoteUser = Safe(e.Signal.ToUser), State = CameraConferenceCallLifecycleState.OfferSent });
            // The returned task is discarded, so send failures are not observed here.
            _ = sendSignalAsync("OFFER", e.Signal.ToUser, ReapersWebRtcSignalCodec.Encode(e.Signal));
        }

        /// <summary>
        /// Maps engine peer states onto the session record without taking the gate; events for
        /// sessions no longer registered are ignored. Failed marks the session and reports status
        /// but leaves it registered; any other engine state not tested below changes nothing.
        /// </summary>
        private void MediaService_PeerStateChanged(object sender, ReapersWebRtcStateChangedEventArgs e)
        {
            if (e == null || disposed)
            {
                return;
            }

            PeerSessionState session = FindSession(e.CallId, e.RemoteUser);
            if (session == null)
            {
                return;
            }

            if (e.State == ReapersWebRtcPeerState.Connected)
            {
                session.State = CameraConferenceCallLifecycleState.Connected;
                // The aggregate state becomes Connected as soon as any one peer connects, even
                // while other peers are still negotiating.
                SetState(CameraConferenceCallLifecycleState.Connected, "peer-connected");
                controller.MediaPathVerifier.MarkConnected();
                addHistory("Peer session: ICE + DTLS connected for " + session.RemoteUser + ".");
                return;
            }

            if (e.State == ReapersWebRtcPeerState.Connecting ||
                e.State == ReapersWebRtcPeerState.Gathering ||
                e.State == ReapersWebRtcPeerState.Initializing)
            {
                // Only the per-peer state changes here; the aggregate state is left as it is.
                session.State = CameraConferenceCallLifecycleState.Connecting;
                return;
            }

            if (e.State == ReapersWebRtcPeerState.Failed)
            {
                session.State = CameraConferenceCallLifecycleState.Failed;
                updateCallStatus("peer-ice-failed");
                addHistory("Peer session: WebRTC transport failed for " + session.RemoteUser + ".");
            }
        }

        /// <summary>
        /// Outgoing flow: PreparingMedia, media start, offer built and decoded, session registered
        /// and made current, OFFER sent, state OfferSent, then the attention signal. Any exception
        /// passes through FailPeerAsync and is rethrown to the caller.
        /// </summary>
        internal async Task StartOutgoingAsync(string targetUser)
        {
            await transitionGate.WaitAsync().ConfigureAwait(false);
            // Stays null until the offer decodes, so a failure during media start reaches
            // FailPeerAsync with no session: the state is set to Failed and refreshed, but no peer
            // is closed.
            PeerSessionState createdSession = null;
            try
            {
                ThrowIfDisposed();
                targetUser = Safe(targetUser);
                if (string.IsNullOrWhiteSpace(targetUser))
                {
                    throw new InvalidOperationException("A camera call target is required.");
                }

                // Any registered session for the user blocks a new call, including one whose
                // engine state is Failed but that has not yet been removed.
                PeerSessionState existing = FindSessionByUser(targetUser);
                if (existing != null)
                {
                    throw new InvalidOperationException("A conference media connection with " + targetUser + " is already active or starting.");
                }

                SetState(CameraConferenceCallLifecycleState.PreparingMedia, "peer-preparing");
                controller.MediaPathVerifier.Begin(targetUser);
                string localUser = Safe(getLocalUser());
                string room = Safe(getRoom());
                addHistory("Peer session: media initialization started for " + targetUser + ".");

                // WithTimeout stops waiting after 20 seconds but does not cancel the media start
                // itself.
                await WithTimeout(
                    controller.MediaService.StartOneToOneCallAsync(targetUser),
                    TimeSpan.FromSeconds(20),
                    "Local media initialization timed out.").ConfigureAwait(false);

                // An empty call ID is passed in; the session's real ID is read back from the
                // decoded offer, and DecodeRequired rejects an offer whose call ID is blank.
                string offerPayload = controller.MediaService.BuildLocalOffer(string.Empty, localUser, targetUser, room);
                ReapersWebRtcSignal offerSignal = DecodeRequired(offerPayload, ReapersWebRtcSignalType.Offer);
                createdSession = new PeerSessionState
                {
                    CallId = Safe(offerSignal.CallId),
                    RemoteUser = targetUser,
                    RemoteDescriptionApplied = false,
                    State = CameraConferenceCallLifecycleState.OfferSent
                };
                // Registered before the OFFER is sent so that candidates queued on the gate and an
                // early answer can find the session by its call ID.
                RegisterSession(createdSession);
                PresentSessionAsCurrent(createdSession, offerPayload, string.Empty);

                addHistory("Peer session: offer created for " + targetUser + ". Call ID " + createdSession.CallId + ".");
                await sendSignalAsync("OFFER", targetUser, offerPayload).ConfigureAwait(false);
                createdSession.State = CameraConferenceCallLifecycleState.OfferSent;
                SetState(CameraConferenceCallLifecycleState.OfferSent, "offer-sent");
                controller.MediaPathVerifier.MarkOfferSent();
                // Runs after the offer has been sent; if this throws, the catch below still closes
                // and removes the session.
                await sendAttentionAsync(targetUser, "CALL").ConfigureAwait(false);

                /*
                 * The native WebRTC engine owns the per-peer connection timeout and
                 * recovery lifecycle. A separate coordinator timer would incorrectly
                 * tear down one slow remote peer and erase the live registry entry
                 * for the other peers in the group conference.
                 */
                addHistory("Peer session: offer sent to " + targetUser +
                           ". The WebRTC engine owns the per-peer connection timeout/recovery lifecycle.");
            }
            catch (Exception ex)
            {
                // Closes and unregisters the partly created peer, then the original exception
                // propagates to the caller.
                await FailPeerAsync(createdSession, "call-start-failed", ex).ConfigureAwait(false);
                throw;
            }
            finally
            {
                transitionGate.Release();
            }
        }

        /// <summary>
        /// Incoming flow: decode the offer, resolve the remote user, retire any other call for that
        /// user, start media, build and verify the answer, register the session, adopt early ICE,
        /// send ANSWER, then flush queued ICE.
        /// </summary>
        internal async Task AcceptOfferAsync(string fromUser, string offerPayload)
        {
            await transitionGate.WaitAsync().ConfigureAwait(false);
            PeerSessionState createdSession = null;
            try
            {
                ThrowIfDisposed();
                ReapersWebRtcSignal offer = DecodeRequired(offerPayload, ReapersWebRtcSignalType.Offer);
                fromUser = Safe(fromUser);
                if (string.IsNullOrWhiteSpace(fromUser))
                {
                    // The argument takes precedence; the user named inside the offer is used only
                    // when the argument is blank.
                    fromUser = Safe(offer.FromUser);
                }
                if (string.IsNullOrWhiteSpace(fromUser))
                {
                    throw new InvalidOperationException("The incoming camera offer does not identify a remote user.");
                }

                PeerSessionState existingForUser = FindSessionByUser(fromUser);
                // An offer repeating the current call ID keeps that peer; a different call ID
                // means the remote side restarted, so the old call is closed.
                if (existingForUser != null &&
                    !string.Equals(existingForUser.CallId, offer.CallId, StringComparison.OrdinalIgnoreCase))
                {
                    // Only closes the engine call here; the old registry entry is dropped later by
                    // RegisterSession, when this user's mapping moves to the new call ID.
                    ClosePeerLocally(existingForUser, "Replaced by a newer incoming conference offer.");
                }

                SetState(CameraConferenceCallLifecycleState.Answering, "peer-answering");
                controller.MediaPathVerifier.Begin(fromUser);
                controller.MediaPathVerifier.MarkInviteAccepted();
                await WithTimeout(
                    controller.MediaService.StartOneToOneCallAsync(fromUser),
                    TimeSpan.FromSeconds(20),
                    "Incoming media initialization timed out.").ConfigureAwait(false);

                // Marked as having its remote description from the start, because the offer
                // payload is handed to BuildLocalAnswer below; this also lets FlushPendingIceAsync
                // run for this session.
                createdSession = new PeerSessionState
                {
                    CallId = Safe(offer.CallId),
                    RemoteUser = fromUser,
                    RemoteDescriptionApplied = true,
                    State = CameraConferenceCallLifecycleState.Answering
                };

                string answerPayload = controller.MediaService.BuildLocalAnswer(
                    Safe(offer.CallId),
                    Safe(getLocalUser()),
                    fromUser,
                    Safe(getRoom()),
                    offerPayload);
                ReapersWebRtcSignal answerSignal = DecodeRequired(answerPayload, ReapersWebRtcSignalType.Answer);
                // Guards against the media service answering under a different call, which would
                // register the session under an ID the remote side does not know.
                if (!string.Equals(answerSignal.CallId, offer.CallId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The generated answer does not match the incoming call ID.");
                }
                createdSession.CallId = Safe(answerSignal.CallId);
                createdSession.State = CameraConferenceCallLifecycleState.AnswerSent;
                RegisterSession(createdSession);
                // Must follow registration of this call and user: remote candidates that arrived
                // before the offer was processed move from the early buffer into this session's
                // pending queue.
                AdoptEarlyIceCandidates(createdSession);
                PresentSessionAsCurrent(createdSession, answerPayload, offerPayload);

                addHistory("Peer session: accepted offer " + createdSession.CallId + " from " + fromUser + ".");
                await sendSignalAsync("ANSWER", fromUser, answerPayload).ConfigureAwait(false);
                createdSession.State = CameraConferenceCallLifecycleState.Connecting;
                SetState(CameraConferenceCallLifecycleState.Connecting, "peer-connecting");
                addHistory("Peer session: answer sent to " + fromUser + ". Waiting for the peer engine to report connectivity.");
                // Queued candidates are applied only after the ANSWER is sent; a 10-second timeout
                // on any one of them fails the whole accept and removes the peer.
                await FlushPendingIceAsync(createdSession).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await FailPeerAsync(createdSession, "answer-failed", ex).ConfigureAwait(false);
                throw;
            }
            finally
            {
                transitionGate.Release();
            }
        }

        /// <summary>
        /// Applies the remote answer to the matching outgoing session. An unknown call throws the
        /// "stale answer" error; failures are logged and rethrown, but the session is neither
        /// closed nor removed here.
        /// </summary>
        internal async Task ApplyAnswerAsync(string fromUser, string payload)
        {
            await transitionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                ReapersWebRtcSignal answer = DecodeRequired(payload, ReapersWebRtcSignalType.Answer);
                // If fromUser is blank, any session holding the answer's call ID matches.
                PeerSessionState session = FindSession(answer.CallId, fromUser);
                if (session == null)
                {
                    throw new InvalidOperationException(
                        "Ignored stale WebRTC answer for unknown call " + Safe(answer.CallId) + ".");
                }

                await WithTimeout(
                    controller.MediaService.ApplyRemoteSignalAsync(payload),
                    TimeSpan.FromSeconds(15),
                    "Applying the remote answer timed out.").ConfigureAwait(false);
                // Setting the flag is what lets FlushPendingIceAsync and later ApplyIceAsync calls
                // apply candidates directly instead of queuing them.
                session.RemoteDescriptionApplied = true;
                session.State = CameraConferenceCallLifecycleState.Connecting;
                // Keeps the controller's current local SDP and records the answer payload as the
                // remote SDP.
                PresentSessionAsCurrent(session, controller.LocalSdp, payload);
                SetState(CameraConferenceCallLifecycleState.Connecting, "answer-applied-waiting-for-ice");
                addHistory("Peer session: remote answer applied for " + session.RemoteUser + "; waiting for ICE + DTLS connectivity.");
                controller.MediaPathVerifier.MarkAnswerApplied();
                await FlushPendingIceAsync(session).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logFailure(ex);
                throw;
            }
            finally
            {
                transitionGate.Release();
            }
        }

        /// <summary>
        /// Three paths: no matching session buffers the candidate as early ICE; a session without a
        /// remote description queues it; otherwise it is applied immediately. On the outgoing side,
        /// candidates the answerer sends before its ANSWER is applied take the queue path.
        /// </summary>
        internal async Task ApplyIceAsync(string fromUser, string payload)
        {
            await transitionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                ReapersWebRtcSignal ice = DecodeRequired(payload, ReapersWebRtcSignalType.IceCandidate);
                PeerSessionState session = FindSession(ice.CallId, fromUser);
                if (session == null)
                {
                    QueueEarlyIceCandidate(ice, fromUser, payload);
                    return;
                }

                if (!session.RemoteDescriptionApplied)
                {
                    // Duplicates are detected by exact, ordinal payload text, so the same
                    // candidate encoded differently is queued twice.
                    if (session.PendingIcePayloadSet.Contains(payload))
                    {
                        addHistory("Peer session: duplicate queued ICE candidate ignored for " + session.RemoteUser + ".");
                        return;
                    }
                    // The 65th distinct candidate throws, and the catch below logs and rethrows;
                    // the candidate is not queued.
                    if (session.PendingIcePayloads.Count >= MaximumPendingIceCandidatesPerPeer)
                    {
                        throw new InvalidOperationException("Too many ICE candidates were queued for " + session.RemoteUser + ".");
                    }
                    session.PendingIcePayloads.Add(payload);
                    session.PendingIcePayloadSet.Add(payload);
                    addHistory("Peer session: ICE queued for " + session.RemoteUser + " until its remote description is ready.");
                    return;
                }

                await WithTimeout(
                    controller.MediaService.ApplyRemoteSignalAsync(payload),
                    TimeSpan.FromSeconds(10),
                    "Applying the ICE candidate timed out.").ConfigureAwait(false);
                session.State = CameraConferenceCallLifecycleState.Connecting;
                // Passes the controller's own SDP values back in, so they stay unchanged; the
                // effect is to make this peer the controller's current call target.
                PresentSessionAsCurrent(session, controller.LocalSdp, controller.RemoteSdp);
                SetState(CameraConferenceCallLifecycleState.Connecting, "ice-applied-waiting-for-connected");
                controller.MediaPathVerifier.MarkIceApplied();
                addHistory("Peer session: ICE candidate applied for " + session.RemoteUser + "; waiting for ICE + DTLS connected state.");
            }
            catch (Exception ex)
            {
                logFailure(ex);
                throw;
            }
            finally
            {
                transitionGate.Release();
            }
        }

        /// <summary>
        /// Ungated removal used for terminal engine states. It does not call CloseWebRtcCall; an
        /// unknown call or user is ignored.
        /// </summary>
        internal void MarkPeerEnded(string callId, string remoteUser)
        {
            if (disposed)
            {
                return;
            }
            PeerSessionState session = FindSession(Safe(callId), Safe(remoteUser));
            if (session == null)
            {
                return;
            }

            RemoveSession(session);
            addHistory("Peer session: terminal media state removed " + session.RemoteUser +
                       " from the conference peer registry.");
            RefreshAggregateState();
        }
        /// <summary>
        /// When the payload decodes as a Hangup, the engine gets the signal and local close is only
        /// a fallback. Otherwise the user's current session is closed directly. In both cases the
        /// session found is unregistered, and ThrowIfDisposed errors propagate unlogged.
        /// </summary>
        internal async Task HandleRemoteHangUpAsync(string remoteUser, string payload)
        {
            await transitionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                remoteUser = Safe(remoteUser);
                ReapersWebRtcSignal hangup;
                bool signalMatchesCall =
                    ReapersWebRtcSignalCodec.TryDecode(payload, out hangup) &&
                    hangup != null &&
                    hangup.Type == ReapersWebRtcSignalType.Hangup;

                PeerSessionState session = null;
                if (signalMatchesCall)
                {
                    session = FindSession(hangup.CallId, remoteUser);
                    try
                    {
                        // Applied even when no registered session matched, so the engine still
                        // sees hangups for calls the registry has already dropped.
                        await controller.MediaService.ApplyRemoteSignalAsync(payload).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        logFailure(ex);
                        if (session != null)
                        {
                            ClosePeerLocally(session, "Remote hangup fallback cleanup.");
                        }
                    }
                }
                else
                {
                    session = FindSessionByUser(remoteUser);
                    if (session != null)
                    {
                        ClosePeerLocally(session, "Remote hangup.");
                    }
                }

                if (session != null)
                {
                    RemoveSession(session);
                    addHistory("Peer session: remote hangup cleaned only " + session.RemoteUser + ".");
                }
                RefreshAggregateState();
            }
            finally
            {
                transitionGate.Release();
            }
        }

        /// <summary>
        /// Ends one peer while leaving the rest of the conference running. When notifyRemote is
        /// true, an exception from the 5-second hangup send propagates before the local close,
        /// leaving that session registered.
        /// </summary>
        internal async Task HangUpPeerAsync(string remoteUser, bool notifyRemote)
        {
            await transitionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                PeerSessionState session = FindSessionByUser(Safe(remoteUser));
                if (session == null)
                {
                    return;
                }

                if (notifyRemote)
                {
                    await SendHangUpForSessionAsync(session).ConfigureAwait(false);
                }

                // The close reason only distinguishes a user-initiated hangup from stale cleanup;
                // both paths close and unregister the same way.
                ClosePeerLocally(session, notifyRemote ? "Local peer hangup." : "Stale peer cleanup.");
                RemoveSession(session);
                addHistory("Peer session: " + session.RemoteUser + " was removed without affecting the remaining conference peers.");
                RefreshAggregateState();
            }
            finally
            {
                transitionGate.Release();
            }
        }

        /// <summary>
        /// Ends the whole conference. Per-peer notifications are sent one at a time and failures
        /// are logged without stopping. The shared media hangup gets 10 seconds and failures are
        /// logged. The registry, early ICE and controller fields are then cleared regardless of
        /// what failed.
        /// </summary>
        internal async Task HangUpAsync(bool notifyRemote)
        {
            await transitionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                SetState(CameraConferenceCallLifecycleState.HangingUp, notifyRemote ? "conference-hangup" : "conference-cleanup");

                // A copy is taken under the lock; sessions are not closed one by one, because the
                // shared media HangUpAsync below handles all media.
                List<PeerSessionState> sessions = SnapshotSessions();
                if (notifyRemote)
                {
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        try
                        {
                            await SendHangUpForSessionAsync(sessions[i]).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logFailure(ex);
                            addHistory("Peer session: hangup notification failed for " + sessions[i].RemoteUser + "; local cleanup continued.");
                        }
                    }
                }

                SetState(CameraConferenceCallLifecycleState.CleaningUp, "conference-cleanup");
                try
                {
                    await WithTimeout(
                        controller.MediaService.HangUpAsync(),
                        TimeSpan.FromSeconds(10),
                        "Conference media cleanup timed out.").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logFailure(ex);
                }

                ClearSessions();
                ClearLegacyCallState();
                SetState(CameraConferenceCallLifecycleState.Idle, "idle");
                addHistory("Peer session: all conference peers ended and shared media resources were disposed.");
                controller.MediaPathVerifier.CompleteCleanup();
            }
            finally
            {
                transitionGate.Release();
            }
        }

        /// <summary>
        /// Holds a remote candidate whose session does not exist yet. Input with a blank call ID,
        /// user or payload is dropped silently, and expired buffers are pruned before any lookup.
        /// </summary>
        private void QueueEarlyIceCandidate(
            ReapersWebRtcSignal ice,
            string fromUser,
            string payload)
        {
            string callId = Safe(ice == null ? string.Empty : ice.CallId);
            string remoteUser = Safe(fromUser);
            if (string.IsNullOrWhiteSpace(callId) ||
                string.IsNullOrWhiteSpace(remoteUser) ||
                string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            PruneEarlyIceBuffers();
            string key = BuildEarlyIceKey(callId, remoteUser);
            EarlyIceBuffer buffer;
            if (!earlyIceByCallAndUser.TryGetValue(key, out buffer) || buffer == null)
            {
                // With 32 buffers present and a new key arriving, the buffer with the oldest
                // CreatedUtc is removed first, so the count returns to 32 after the new one is
                // added.
                if (earlyIceByCallAndUser.Count >= MaximumEarlyIcePeerBuffers)
                {
                    string oldestKey = null;
                    // Starting at MaxValue makes any real creation time compare smaller on the
                    // first entry.
                    DateTime oldestCreatedUtc = DateTime.MaxValue;
                    foreach (KeyValuePair<string, EarlyIceBuffer> entry in earlyIceByCallAndUser)
                    {
                        if (entry.Value != null && entry.Value.CreatedUtc < oldestCreatedUtc)
                        {
                            oldestCreatedUtc = entry.Value.CreatedUtc;
                            oldestKey = entry.Key;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(oldestKey))
                    {
                        earlyIceByCallAndUser.Remove(oldestKey);
                    }
                }

                buffer = new EarlyIceBuffer();
                earlyIceByCallAndUser[key] = buffer;
            }

            // An identical payload already buffered for this call and user is ignored silently.
            if (!buffer.PayloadSet.Add(payload))
            {
                return;
            }
            if (buffer.Payloads.Count >= MaximumPendingIceCandidatesPerPeer)
            {
                // Removed again so the set keeps mirroring the list once the 64-entry cap rejects
                // the payload.
                buffer.PayloadSet.Remove(payload);
                addHistory("Peer session: early ICE buffer reached its safe limit for " + remoteUser + "; extra candidate ignored.");
                return;
            }
            buffer.Payloads.Add(payload);
            addHistory("Peer session: early ICE candidate buffered for " + remoteUser + " until call " + callId + " is registered.");
        }

        /// <summary>
        /// Moves the buffer for this exact call and user into the session's pending queue, skipping
        /// duplicates and stopping at 64. The logged count is the whole pending queue size, not
        /// only the adopted candidates.
        /// </summary>
        private void AdoptEarlyIceCandidates(PeerSessionState session)
        {
            if (session == null)
            {
                return;
            }

            PruneEarlyIceBuffers();
            string key = BuildEarlyIceKey(session.CallId, session.RemoteUser);
            EarlyIceBuffer buffer;
            if (!earlyIceByCallAndUser.TryGetValue(key, out buffer) || buffer == null)
            {
                return;
            }
            // Removed before copying, so candidates beyond the session cap are discarded rather
            // than left buffered.
            earlyIceByCallAndUser.Remove(key);

            for (int i = 0; i < buffer.Payloads.Count && session.PendingIcePayloads.Count < MaximumPendingIceCandidatesPerPeer; i++)
            {
                string queuedPayload = buffer.Payloads[i];
                if (session.PendingIcePayloadSet.Add(queuedPayload))
                {
                    session.PendingIcePayloads.Add(queuedPayload);
                }
            }
            if (session.PendingIcePayloads.Count > 0)
            {
                addHistory("Peer session: adopted " + session.PendingIcePayloads.Count +
                           " early ICE candidate(s) for " + session.RemoteUser + ".");
            }
        }

        /// <summary>
        /// Drops null buffers and buffers created more than 30 seconds ago: one created 31 seconds
        /// earlier is removed, one created 29 seconds earlier is kept.
        /// </summary>
        private void PruneEarlyIceBuffers()
        {
            if (earlyIceByCallAndUser.Count == 0)
            {
                return;
            }

            DateTime oldestAllowed = DateTime.UtcNow - EarlyIceLifetime;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws InvalidOperationException.
            List<string> obsolete = new List<string>();
            foreach (KeyValuePair<string, EarlyIceBuffer> entry in earlyIceByCallAndUser)
            {
                if (entry.Value == null || entry.Value.CreatedUtc < oldestAllowed)
                {
                    obsolete.Add(entry.Key);
                }
            }
            for (int i = 0; i < obsolete.Count; i++)
            {
                earlyIceByCallAndUser.Remove(obsolete[i]);
            }
        }

        private static string BuildEarlyIceKey(string callId, string remoteUser)
        {
            // Both parts are trimmed, so " A " and "A" for the same user produce the same key.
            return Safe(callId) + "|" + Safe(remoteUser);
        }

        /// <summary>
        /// Runs only once the remote description is applied. The queue is copied and cleared before
        /// applying, so if one candidate times out or throws, the rest of the copy is neither
        /// applied nor re-queued.
        /// </summary>
        private async Task FlushPendingIceAsync(PeerSessionState session)
        {
            if (session == null || !session.RemoteDescriptionApplied || session.PendingIcePayloads.Count == 0)
            {
                return;
            }

            string[] queued = session.PendingIcePayloads.ToArray();
            session.PendingIcePayloads.Clear();
            session.PendingIcePayloadSet.Clear();
            for (int i = 0; i < queued.Length; i++)
            {
                await WithTimeout(
                    controller.MediaService.ApplyRemoteSignalAsync(queued[i]),
                    TimeSpan.FromSeconds(10),
                    "Applying queued ICE timed out.").ConfigureAwait(false);
            }
            addHistory("Peer session: " + queued.Length + " queued ICE candidate(s) applied for " + session.RemoteUser + ".");
        }

        private async Task SendHangUpForSessionAsync(PeerSessionState session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.RemoteUser))
            {
                return;
            }

            // The hangup carries the session's call ID, so the remote FindSession can match this
            // exact call and not just the user.
            ReapersWebRtcSignal hangup = new ReapersWebRtcSignal
            {
                Type = ReapersWebRtcSignalType.Hangup,
                CallId = session.CallId,
                FromUser = Safe(getLocalUser()),
                ToUser = session.RemoteUser,
                Room = Safe(getRoom()),
                Detail = "Local hangup"
            };
            await WithTimeout(
                sendSignalAsync("HANGUP", session.RemoteUser, ReapersWebRtcSignalCodec.Encode(hangup)),
                TimeSpan.FromSeconds(5),
                "Hangup signaling timed out for " + session.RemoteUser + ".").ConfigureAwait(false);
        }

        /// <summary>
        /// Reports the failure through every callback, then closes and unregisters the session if
        /// there is one. RefreshAggregateState may then overwrite Failed: with no peers left the
        /// state becomes Idle, while with other peers remaining it stays Failed.
        /// </summary>
        private async Task FailPeerAsync(PeerSessionState session, string status, Exception ex)
        {
            SetState(CameraConferenceCallLifecycleState.Failed, status);
            logFailure(ex);
            addHistory("Peer session failure: " + ex.GetBaseException().Message);
            addSystemMessage("[CAMERA] " + ex.GetBaseException().Message);
            updateCallStatus(status);

            if (session != null)
            {
                ClosePeerLocally(session, status);
                RemoveSession(session);
            }
            RefreshAggregateState();
            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Does nothing for a blank call ID; engine exceptions are logged and swallowed so that
        /// cleanup paths continue.
        /// </summary>
        private void ClosePeerLocally(PeerSessionState session, string reason)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.CallId))
            {
                return;
            }
            try
            {
                controller.MediaService.CloseWebRtcCall(session.CallId, reason);
            }
            catch (Exception ex)
            {
                logFailure(ex);
            }
        }

        /// <summary>
        /// Requires a call ID and a remote user. It keeps one call per user: if user U already maps
        /// to call A and call B is registered for U, A is removed from the primary map and U then
        /// maps to B. Aggregate state is refreshed after the lock is released.
        /// </summary>
        private void RegisterSession(PeerSessionState session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.CallId) ||
                string.IsNullOrWhiteSpace(session.RemoteUser))
            {
                throw new InvalidOperationException("A conference peer session requires both a call ID and a remote user.");
            }

            lock (sessionsByCallId)
            {
                PeerSessionState previousForCall;
                // Another object already stored under this call ID loses its user mapping, so no
                // user is left pointing at a replaced record.
                if (sessionsByCallId.TryGetValue(session.CallId, out previousForCall) &&
                    previousForCall != null &&
                    !ReferenceEquals(previousForCall, session))
                {
                    callIdByRemoteUser.Remove(previousForCall.RemoteUser);
                }

                string previousCallForUser;
                if (callIdByRemoteUser.TryGetValue(session.RemoteUser, out previousCallForUser) &&
                    !string.Equals(previousCallForUser, session.CallId, StringComparison.OrdinalIgnoreCase))
                {
                    sessionsByCallId.Remove(previousCallForUser);
                }

                sessionsByCallId[session.CallId] = session;
                callIdByRemoteUser[session.RemoteUser] = session.CallId;
            }
            RefreshAggregateState();
        }

        /// <summary>
        /// Looks up by call ID first, and checks the user when one is given. Otherwise it goes
        /// through the user index, checking the call ID when one is given. With both arguments
        /// blank it returns null; FindSession("", "U") goes straight to the user index.
        /// </summary>
        private PeerSessionState FindSession(string callId, string remoteUser)
        {
            lock (sessionsByCallId)
            {
                PeerSessionState session;
                if (!string.IsNullOrWhiteSpace(callId) &&
                    sessionsByCallId.TryGetValue(callId, out session) &&
                    (string.IsNullOrWhiteSpace(remoteUser) ||
                     string.Equals(session.RemoteUser, Safe(remoteUser), StringComparison.OrdinalIgnoreCase)))
                {
                    return session;
                }

                string sessionCallForUser;
                if (!string.IsNullOrWhiteSpace(remoteUser) &&
                    callIdByRemoteUser.TryGetValue(Safe(remoteUser), out sessionCallForUser) &&
                    sessionsByCallId.TryGetValue(sessionCallForUser, out session) &&
                    (string.IsNullOrWhiteSpace(callId) ||
                     string.Equals(session.CallId, Safe(callId), StringComparison.OrdinalIgnoreCase)))
                {
                    return session;
                }
            }
            return null;
        }

        private PeerSessionState FindSessionByUser(string remoteUser)
        {
            return FindSession(string.Empty, remoteUser);
        }

        /// <summary>
        /// True while this side's own offer to the user waits for its answer: an outgoing session
        /// has no remote description until the answer is applied.
        /// </summary>
        internal bool HasOfferAwaitingAnswer(string remoteUser)
        {
            // Sessions created by AcceptOfferAsync are marked applied at creation, so only
            // outgoing or recovery sessions can return true.
            PeerSessionState session = FindSessionByUser(Safe(remoteUser));
            return session != null && !session.RemoteDescriptionApplied;
        }

        /// <summary>
        /// The user mapping is removed only if it still points at this call, so removing an older
        /// replaced session does not unmap the user's newer call.
        /// </summary>
        private void RemoveSession(PeerSessionState session)
        {
            if (session == null)
            {
                return;
            }

            lock (sessionsByCallId)
            {
                sessionsByCallId.Remove(session.CallId ?? string.Empty);
                string currentCallForUser;
                if (callIdByRemoteUser.TryGetValue(session.RemoteUser ?? string.Empty, out currentCallForUser) &&
                    string.Equals(currentCallForUser, session.CallId, StringComparison.OrdinalIgnoreCase))
                {
                    callIdByRemoteUser.Remove(session.RemoteUser ?? string.Empty);
                }
            }
        }

        private List<PeerSessionState> SnapshotSessions()
        {
            lock (sessionsByCallId)
            {
                return new List<PeerSessionState>(sessionsByCallId.Values);
            }
        }

        /// <summary>
        /// Early ICE buffers are cleared under the same lock as both session maps.
        /// </summary>
        private void ClearSessions()
        {
            lock (sessionsByCallId)
            {
                sessionsByCallId.Clear();
                callIdByRemoteUser.Clear();
                earlyIceByCallAndUser.Clear();
            }
        }

        /// <summary>
        /// Overwrites the controller's single-call fields with this session. A null SDP leaves the
        /// stored value, but an empty string replaces it; StartOutgoingAsync passes an empty remote
        /// SDP, which clears the previous peer's remote SDP.
        /// </summary>
        private void PresentSessionAsCurrent(PeerSessionState session, string localSdp, string remoteSdp)
        {
            if (session == null)
            {
                return;
            }
            controller.CallTarget = session.RemoteUser;
            controller.CallId = session.CallId;
            controller.CallActive = true;
            controller.Joined = true;
            controller.Room = Safe(getRoom());
            if (localSdp != null)
            {
                controller.LocalSdp = localSdp;
            }
            if (remoteSdp != null)
            {
                controller.RemoteSdp = remoteSdp;
            }
        }

        /// <summary>
        /// With no sessions, it clears the controller fields and moves to Idle unless a conference
        /// hangup is running. Otherwise it keeps the controller's current call if that call is
        /// still registered, or else falls back to the first session, which follows Dictionary
        /// enumeration order. The lifecycle state is left alone while peers remain.
        /// </summary>
        private void RefreshAggregateState()
        {
            List<PeerSessionState> sessions = SnapshotSessions();
            controller.CallActive = sessions.Count > 0;
            if (sessions.Count == 0)
            {
                ClearLegacyCallState();
                // Skipped during HangingUp and CleaningUp so the conference hangup sequence sets
                // Idle itself at its end.
                if (state != CameraConferenceCallLifecycleState.HangingUp &&
                    state != CameraConferenceCallLifecycleState.CleaningUp)
                {
                    SetState(CameraConferenceCallLifecycleState.Idle, "idle");
                }
                return;
            }

            PeerSessionState preferred = null;
            for (int i = 0; i < sessions.Count; i++)
            {
                if (string.Equals(sessions[i].CallId, controller.CallId, StringComparison.OrdinalIgnoreCase))
                {
                    preferred = sessions[i];
                    break;
                }
            }
            if (preferred == null)
            {
                preferred = sessions[0];
            }

            controller.CallTarget = preferred.RemoteUser;
            controller.CallId = preferred.CallId;
            controller.CallActive = true;
        }

        private void ClearLegacyCallState()
        {
            controller.CallActive = false;
            controller.CallTarget = string.Empty;
            controller.LocalSdp = string.Empty;
            controller.RemoteSdp = string.Empty;
            controller.CallId = string.Empty;
            // The ICE counter is reset along with the call fields, so it starts from zero for the
            // next call.
            controller.IceCounter = 0;
        }

        /// <summary>
        /// There is no transition check: any state may follow any other, and a blank status skips
        /// the callback.
        /// </summary>
        private void SetState(CameraConferenceCallLifecycleState nextState, string status)
        {
            state = nextState;
            if (!string.IsNullOrWhiteSpace(status))
            {
                updateCallStatus(status);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the payload does not decode, has the wrong type,
        /// or lacks a call ID; callers can therefore use CallId without a null check.
        /// </summary>
        private static ReapersWebRtcSignal DecodeRequired(string payload, ReapersWebRtcSignalType expected)
        {
            ReapersWebRtcSignal signal;
            if (!ReapersWebRtcSignalCodec.TryDecode(payload, out signal) ||
                signal == null ||
                signal.Type != expected)
            {
                throw new InvalidOperationException("Invalid WebRTC " + expected.ToString() + " payload.");
            }
            if (string.IsNullOrWhiteSpace(signal.CallId))
            {
                throw new InvalidOperationException("WebRTC signal is missing its call ID.");
            }
            return signal;
        }

        /// <summary>
        /// On timeout it throws TimeoutException but cancels neither the operation nor the delay;
        /// the operation keeps running and any later fault is not observed here. A null operation
        /// throws InvalidOperationException with the same message.
        /// </summary>
        private static async Task WithTimeout(Task operation, TimeSpan timeout, string message)
        {
            if (operation == null)
            {
                throw new InvalidOperationException(message);
            }
            Task delay = Task.Delay(timeout);
            Task completed = await Task.WhenAny(operation, delay).ConfigureAwait(false);
            if (!ReferenceEquals(completed, operation))
            {
                throw new TimeoutException(message);
            }
            // Awaiting the finished operation rethrows its own exception, if any.
            await operation.ConfigureAwait(false);
        }

        private static string Safe(string value)
        {
            // Null becomes empty and whitespace is trimmed, so every comparison and key uses
            // trimmed text.
            return value == null ? string.Empty : value.Trim();
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Unsubscribes first so that no new engine callbacks start, then sets the flag checked by
        /// handlers and ThrowIfDisposed, clears the registries and disposes the gate. A later gated
        /// call fails in WaitAsync with ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            controller.MediaService.LocalIceCandidateReady -= MediaService_LocalIceCandidateReady;
            controller.MediaService.PeerStateChanged -= MediaService_PeerStateChanged;
            controller.MediaService.RecoverySignalReady -= MediaService_RecoverySignalReady;
            disposed = true;
            ClearSessions();
            transitionGate.Dispose();
        }

        /// <summary>
        /// Mutable per-peer record. Its State is the peer's own view, separate from the
        /// coordinator's aggregate state.
        /// </summary>
        private sealed class PeerSessionState
        {
            internal string CallId = string.Empty;
            internal string RemoteUser = string.Empty;
            internal bool RemoteDescriptionApplied;
            internal CameraConferenceCallLifecycleState State;
            /// <summary>
            /// The list keeps arrival order for FlushPendingIceAsync, and the set beside it gives
            /// duplicate checks; both are cleared together.
            /// </summary>
            internal readonly List<string> PendingIcePayloads = new List<string>();
            internal readonly HashSet<string> PendingIcePayloadSet = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Never cleared while the session exists, so a candidate key is sent at most once per
            /// session.
            /// </summary>
            internal readonly HashSet<string> SentLocalIceCandidateKeys = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class EarlyIceBuffer
        {
            /// <summary>
            /// Set once at construction and not refreshed when candidates are added, so the
            /// 30-second lifetime counts from the first buffered candidate.
            /// </summary>
            internal DateTime CreatedUtc = DateTime.UtcNow;
            internal readonly List<string> Payloads = new List<string>();
            internal readonly HashSet<string> PayloadSet = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}

/*
 * Runs a multi-party conference with one WebRTC peer per call, kept in a case-insensitive map
 * keyed by call ID and guarded by a single lock. Callers start or accept calls, then pass remote
 * signals through HandleSignalAsync. Each new peer receives the cached video profile, audio
 * devices and mute flags, and the engine re-raises that peer's events as its own. One shared
 * microphone capture sends its frames to every peer, while incoming audio levels from all calls
 * are reduced to the loudest recent speaker. A session manager tracks call state, and a recovery
 * coordinator that watches it can ask the engine to close a call and place a fresh offer to the
 * same user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera.Sipsorcery
{
    public sealed class ReapersSipsorceryConferenceEngine : IDisposable
    {
        /// <summary>
        /// Last audio level reported for one call, with the remote user's name and the UTC time it
        /// arrived. Entries older than 360 ms are ignored and pruned when the next level comes in.
        /// </summary>
        private sealed class IncomingAudioActivity
        {
            public string UserName;
            public int Level;
            public DateTime LastUpdatedUtc;
        }
        /// <summary>
        /// Guards peers and incomingAudioActivity; the session manager, recovery coordinator and
        /// microphone are used outside it.
        /// </summary>
        private readonly object syncRoot;
        /// <summary>
        /// Active peers by call ID, compared without regard to case. CreatePeer adds entries, and
        /// CloseCall, timed-out or removed participant changes, and Dispose remove them.
        /// </summary>
        private readonly Dictionary<string, ReapersSipsorceryPeer> peers;
        /// <summary>
        /// Latest incoming level per call ID, used to pick the loudest speaker across calls.
        /// </summary>
        private readonly Dictionary<string, IncomingAudioActivity> incomingAudioActivity;
        private readonly ReapersConferenceSessionManager sessionManager;
        private readonly ReapersConferenceRecoveryCoordinator recoveryCoordinator;
        private readonly ReapersSharedConferenceMicrophone microphoneCapture;
        /// <summary>
        /// Set by Dispose. Sending and event-forwarding paths check it and drop their work rather
        /// than touch disposed peers.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Device and mute settings are cached here so CreatePeer can apply them to peers created
        /// later. The output device starts at -1, the speaker starts enabled and the microphone
        /// starts disabled.
        /// </summary>
        private int inputDeviceNumber;
        private int outputDeviceNumber = -1;
        private bool microphoneEnabled;
        private bool speakerEnabled = true;
        private ReapersVideoQualityProfile videoQualityProfile;

        /// <summary>
        /// Passed to each new peer and session entry; it can change only while no peers exist.
        /// </summary>
        public string LocalUser { get; private set; }

        public event EventHandler<ReapersWebRtcStateChangedEventArgs> PeerStateChanged;
        public event Action<ReapersWebRtcSignal> LocalIceCandidateReady;
        public event EventHandler<int> MicrophoneLevelChanged;
        public event EventHandler<int> IncomingAudioLevelChanged;
        public event EventHandler<CameraConferenceAudioLevelEventArgs> AudioLevelChanged;
        public event EventHandler<CameraConferenceVideoFrame> RemoteVideoFrameReady;
        public event EventHandler<ReapersConferenceParticipantChangedEventArgs> ParticipantChanged;
        public event EventHandler<ReapersConferenceRecoverySignalEventArgs> RecoverySignalReady;
        public event EventHandler<ReapersConferenceChatMessageEventArgs> ConferenceChatMessageReceived;
        public event EventHandler<ReapersVideoTransportStatsEventArgs> VideoTransportStatisticsChanged;

        /// <summary>
        /// Creates the helper components and subscribes to their events at once, so the engine
        /// reacts to participant changes, recovery requests and microphone output for its whole
        /// life. A null local user becomes an empty string.
        /// </summary>
        public ReapersSipsorceryConferenceEngine(string localUser)
        {
            LocalUser = localUser ?? string.Empty;
            syncRoot = new object();
            peers = new Dictionary<string, ReapersSipsorceryPeer>(StringComparer.OrdinalIgnoreCase);
            incomingAudioActivity = new Dictionary<string, IncomingAudioActivity>(StringComparer.OrdinalIgnoreCase);
            sessionManager = new ReapersConferenceSessionManager();
            sessionManager.ParticipantChanged += SessionManager_ParticipantChanged;
            recoveryCoordinator = new ReapersConferenceRecoveryCoordinator();
            recoveryCoordinator.RecoveryRequested += RecoveryCoordinator_RecoveryRequested;
            microphoneCapture = new ReapersSharedConferenceMicrophone();
            microphoneCapture.LevelChanged += MicrophoneCapture_LevelChanged;
            microphoneCapture.FrameReady += MicrophoneCapture_FrameReady;
            microphoneCapture.StatusChanged += MicrophoneCapture_StatusChanged;
        }

        /// <summary>
        /// Trims the new name and ignores blank input. The change is skipped while any peer exists,
        /// because each peer and session entry was already built with the current LocalUser.
        /// </summary>
        public void UpdateLocalUser(string localUser)
        {
            localUser = string.IsNullOrWhiteSpace(localUser) ? string.Empty : localUser.Trim();
            if (string.IsNullOrWhiteSpace(localUser))
            {
                return;
            }

            lock (syncRoot)
            {
                if (peers.Count == 0)
                {
                    LocalUser = localUser;
                }
            }
        }

        /// <summary>
        /// Places an outgoing call as caller and returns the local offer to send to the remote
        /// user. The session manager allows only one call per remote user, so a second attempt
        /// throws InvalidOperationException.
        /// </summary>
        public async Task<ReapersWebRtcSignal> StartCallAsync(string remoteUser, string room)
        {
            ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(remoteUser))
            {
                throw new ArgumentException("Remote user is required.", nameof(remoteUser));
            }

            if (sessionManager.HasCallWithUser(remoteUser))
            {
                throw new InvalidOperationException("An active conference call already exists with " + remoteUser + ".");
            }

            // A fresh GUID written as 32 hex digits with no hyphens identifies the call in the
            // peer map, the session manager and every later signal.
            string callId = Guid.NewGuid().ToString("N");
            ReapersSipsorceryPeer peer = CreatePeer(callId, remoteUser, room, true);
            return await peer.CreateOfferAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Answers a remote offer. A known call ID reuses its peer; otherwise a callee peer is
        /// created from the offer's sender and room before the SDP is applied and the answer
        /// returned.
        /// </summary>
        public async Task<ReapersWebRtcSignal> AcceptOfferAsync(ReapersWebRtcSignal offer)
        {
            ValidateSignal(offer);
            ReapersSipsorceryPeer peer = GetPeer(offer.CallId);
            if (peer == null)
            {
                peer = CreatePeer(offer.CallId, offer.FromUser, offer.Room, false);
            }

            return await peer.AcceptOfferAsync(offer.Sdp).ConfigureAwait(false);
        }

        /// <summary>
        /// Routes a remote signal by type. Answers and ICE candidates need a peer already
        /// registered under the call ID and throw otherwise. A hangup closes the call, and any
        /// other type is ignored.
        /// </summary>
        public async Task HandleSignalAsync(ReapersWebRtcSignal signal)
        {
            ValidateSignal(signal);
            ReapersSipsorceryPeer peer = GetPeer(signal.CallId);

            if (signal.Type == ReapersWebRtcSignalType.Answer)
            {
                if (peer == null)
                {
                    throw new InvalidOperationException("No WebRTC peer exists for answer " + signal.CallId + ".");
                }

                await peer.ApplyAnswerAsync(signal.Sdp).ConfigureAwait(false);
                return;
            }

            if (signal.Type == ReapersWebRtcSignalType.IceCandidate)
            {
                if (peer == null)
                {
                    throw new InvalidOperationException("No WebRTC peer exists for ICE candidate " + signal.CallId + ".");
                }

                await peer.AddRemoteIceCandidateAsync(signal.Candidate, signal.SdpMid, signal.SdpMLineIndex).ConfigureAwait(false);
                return;
            }

            if (signal.Type == ReapersWebRtcSignalType.Hangup)
            {
                CloseCall(signal.CallId, "Remote hangup");
            }
        }

        public IList<ReapersConferenceCallSnapshot> GetCallSnapshots()
        {
            return sessionManager.GetSnapshots();
        }

        public bool HasActiveCallWithUser(string remoteUser)
        {
            return sessionManager.HasCallWithUser(remoteUser);
        }

        /// <summary>
        /// An unknown call ID reports Closed instead of throwing, so a call already removed by
        /// CloseCall reads as closed.
        /// </summary>
        public ReapersWebRtcPeerState GetCallState(string callId)
        {
            ReapersSipsorceryPeer peer = GetPeer(callId);
            return peer != null ? peer.RefreshState() : ReapersWebRtcPeerState.Closed;
        }

        /// <summary>
        /// Hands one frame to each current peer and returns how many accepted it. A null or invalid
        /// frame, or a disposed engine, yields 0 without sending.
        /// </summary>
        public int SendVideoFrame(CameraConferenceVideoFrame frame)
        {
            if (frame == null || !frame.IsValid || disposed)
            {
                return 0;
            }

            List<ReapersSipsorceryPeer> snapshot;
            lock (syncRoot)
            {
                // Copying the values lets peers be called outside the lock, so a slow send does
                // not block other threads and a call closing at the same time cannot break the
                // loop.
                snapshot = new List<ReapersSipsorceryPeer>(peers.Values);
            }

            int sent = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                if (snapshot[i].SendVideoFrame(frame))
                {
                    sent++;
                }
            }

            return sent;
        }

        /// <summary>
        /// Sends chat text and returns how many peers accepted it. A blank targetUser sends to
        /// every peer; otherwise only peers whose remote user matches, ignoring case, receive it,
        /// so two calls with the same user both get it.
        /// </summary>
        public int SendConferenceChatMessage(string text, string targetUser)
        {
            if (string.IsNullOrWhiteSpace(text) || disposed)
            {
                return 0;
            }

            List<ReapersSipsorceryPeer> snapshot;
            lock (syncRoot)
            {
                snapshot = new List<ReapersSipsorceryPeer>(peers.Values);
            }

            int sent = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                ReapersSipsorceryPeer peer = snapshot[i];
                if (!string.IsNullOrWhiteSpace(targetUser)
                    && !string.Equals(peer.RemoteUser, targetUser, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (peer.SendConferenceChatMessage(text))
                {
                    sent++;
                }
            }

            return sent;
        }

        /// <summary>
        /// The profile is stored first so peers created later start with it, then it is pushed to
        /// all existing peers.
        /// </summary>
        public void SetVideoQualityProfile(ReapersVideoQualityProfile profile)
        {
            videoQualityProfile = profile;
            List<ReapersSipsorceryPeer> snapshot;
            lock (syncRoot)
            {
                snapshot = new List<ReapersSipsorceryPeer>(peers.Values);
            }

            for (int i = 0; i < snapshot.Count; i++)
            {
                snapshot[i].SetVideoQualityProfile(profile);
            }
        }

        /// <summary>
        /// Caches the device numbers, points the shared microphone capture at the input device,
        /// then gives both numbers to each existing peer.
        /// </summary>
        public void ConfigureAudioDevices(int inputDevice, int outputDevice)
        {
            inputDeviceNumber = inputDevice;
            outputDeviceNumber = outputDevice;
            microphoneCapture.ConfigureDevice(inputDeviceNumber);
            List<ReapersSipsorceryPeer> snapshot;
            lock (syncRoot)
            {
                snapshot = new List<ReapersSipsorceryPeer>(peers.Values);
            }
            for (int i = 0; i < snapshot.Count; i++)
            {
                snapshot[i].ConfigureAudioDevices(inputDeviceNumber, outputDeviceNumber);
            }
        }

        /// <summary>
        /// Turns the shared capture and each peer's microphone on or off. The cached flag also
        /// gates MicrophoneCapture_FrameReady, so frames stop being forwarded at once.
        /// </summary>
        public void SetMicrophoneEnabled(bool enabled)
        {
            microphoneEnabled = enabled;
            microphoneCapture.SetEnabled(enabled);
            List<ReapersSipsorceryPeer> snapshot;
            lock (syncRoot)
            {
                snapshot = new List<ReapersSipsorceryPeer>(peers.Values);
            }

            for (int i = 0; i < snapshot.Count; i++)
            {
                snapshot[i].SetMicrophoneEnabled(enabled);
            }
        }

        /// <summary>
        /// Cached for future peers and applied to existing ones; the shared capture is not
        /// involved.
        /// </summary>
        public void SetSpeakerEnabled(bool enabled)
        {
            speakerEnabled = enabled;
            List<ReapersSipsorceryPeer> snapshot;
            lock (syncRoot)
            {
                snapshot = new List<ReapersSipsorceryPeer>(peers.Values);
            }

            for (int i = 0; i < snapshot.Count; i++)
            {
                snapshot[i].SetSpeakerEnabled(enabled);
            }
        }

        /// <summary>
        /// Removes the peer and its audio activity under the lock, then closes and disposes the
        /// peer outside it. The session manager is told to remove the call even when no peer was
        /// found, with a default reason when none is given.
        /// </summary>
        public void CloseCall(string callId, string reason)
        {
            ReapersSipsorceryPeer peer = null;
            lock (syncRoot)
            {
                if (peers.TryGetValue(callId, out peer))
                {
                    peers.Remove(callId);
                }

                incomingAudioActivity.Remove(callId ?? string.Empty);
            }

            if (peer != null)
            {
                peer.Close(reason);
                peer.Dispose();
            }

            // If the session manager raises Removed for this call,
            // SessionManager_ParticipantChanged finds the peer already gone and only forwards the
            // event.
            sessionManager.Remove(callId, ReapersConferenceParticipantChange.Removed, reason ?? "Call closed.");
        }

        public string EncodeSignal(ReapersWebRtcSignal signal)
        {
            return ReapersWebRtcSignalCodec.Encode(signal);
        }

        public bool TryDecodeSignal(string line, out ReapersWebRtcSignal signal)
        {
            return ReapersWebRtcSignalCodec.TryDecode(line, out signal);
        }

        /// <summary>
        /// Builds a peer, subscribes to its events and applies the cached profile, devices and mute
        /// flags before publishing it in the map, so broadcasts reach it only once it carries the
        /// current settings. Registration with the session manager follows, and the caller then
        /// creates the offer or answer.
        /// </summary>
        private ReapersSipsorceryPeer CreatePeer(string callId, string remoteUser, string room, bool isCaller)
        {
            ReapersSipsorceryPeer peer = new ReapersSipsorceryPeer(callId, LocalUser, remoteUser, room, isCaller);
            peer.StateChanged += Peer_StateChanged;
            peer.LocalIceCandidateReady += Peer_LocalIceCandidateReady;
            peer.IncomingAudioLevelChanged += Peer_IncomingAudioLevelChanged;
            peer.RemoteVideoFrameReady += Peer_RemoteVideoFrameReady;
            peer.ConferenceChatMessageReceived += Peer_ConferenceChatMessageReceived;
            peer.VideoTransportStatisticsChanged += Peer_VideoTransportStatisticsChanged;
            peer.SetVideoQualityProfile(videoQualityProfile);
            peer.ConfigureAudioDevices(inputDeviceNumber, outputDeviceNumber);
            peer.SetMicrophoneEnabled(microphoneEnabled);
            peer.SetSpeakerEnabled(speakerEnabled);
            lock (syncRoot)
            {
                // The indexer stores the peer under its call ID and replaces any entry already
                // there.
                peers[callId] = peer;
            }

            sessionManager.Register(callId, LocalUser, remoteUser, room, isCaller);

            return peer;
        }

        /// <summary>
        /// A null call ID is looked up as an empty string so TryGetValue does not throw; a missing
        /// entry returns null.
        /// </summary>
        private ReapersSipsorceryPeer GetPeer(string callId)
        {
            lock (syncRoot)
            {
                ReapersSipsorceryPeer peer;
                peers.TryGetValue(callId ?? string.Empty, out peer);
                return peer;
            }
        }

        /// <summary>
        /// Clamps the capture level to 0-100, so 130 becomes 100 and -5 becomes 0. It reports the
        /// level twice: as a bare number and as a level event for the local user.
        /// </summary>
        private void MicrophoneCapture_LevelChanged(object sender, int level)
        {
            int safeLevel = Math.Max(0, Math.Min(100, level));
            EventHandler<int> localHandler = MicrophoneLevelChanged;
            if (localHandler != null)
            {
                localHandler(this, safeLevel);
            }

            EventHandler<CameraConferenceAudioLevelEventArgs> handler = AudioLevelChanged;
            if (handler != null)
            {
                handler(this, new CameraConferenceAudioLevelEventArgs(LocalUser, safeLevel, isLocal: true));
            }
        }

        /// <summary>
        /// Forwards one encoded microphone frame to every peer. The frame is dropped when the
        /// engine is disposed, the microphone is off or the payload is empty. Each peer receives
        /// the same payload array reference.
        /// </summary>
        private void MicrophoneCapture_FrameReady(object sender, ReapersConferenceMicrophoneFrameEventArgs e)
        {
            if (disposed || !microphoneEnabled || e == null || e.PcmuPayload == null || e.PcmuPayload.Length == 0)
            {
                return;
            }

            List<ReapersSipsorceryPeer> snapshot;
            lock (syncRoot)
            {
                snapshot = new List<ReapersSipsorceryPeer>(peers.Values);
            }

            for (int i = 0; i < snapshot.Count; i++)
            {
                snapshot[i].SendMicrophoneFrame(e.DurationRtpUnits, e.PcmuPayload);
            }
        }

        /// <summary>
        /// Blank status messages are skipped; others are written to the info log with a prefix.
        /// </summary>
        private void MicrophoneCapture_StatusChanged(object sender, string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                AppLogger.Info("Conference microphone: " + message);
            }
        }

        /// <summary>
        /// Passes a peer's local ICE candidate on for the caller to send. Nothing is raised after
        /// Dispose or for a null signal.
        /// </summary>
        private void Peer_LocalIceCandidateReady(ReapersWebRtcSignal signal)
        {
            if (disposed || signal == null)
            {
                return;
            }

            Action<ReapersWebRtcSignal> localHandler = LocalIceCandidateReady;
            if (localHandler != null)
            {
                localHandler(signal);
            }
        }

        /// <summary>
        /// Reduces the incoming levels of all calls to one loudest recent speaker. The reporting
        /// call's entry is refreshed, then every entry is scanned. Entries older than 360 ms are
        /// marked stale, and the highest level among the rest wins, with ties keeping the first one
        /// found. Example: A at 40 updated 100 ms ago, B at 70 updated 500 ms ago, and reporting
        /// call C at 20; B is pruned and A wins with 40.
        /// </summary>
        private void Peer_IncomingAudioLevelChanged(object sender, int level)
        {
            ReapersSipsorceryPeer peer = sender as ReapersSipsorceryPeer;
            if (peer == null || disposed)
            {
                return;
            }

            int safeLevel = Math.Max(0, Math.Min(100, level));
            string displayUser = string.Empty;
            int displayLevel = 0;
            DateTime now = DateTime.UtcNow;
            lock (syncRoot)
            {
                IncomingAudioActivity activity;
                if (!incomingAudioActivity.TryGetValue(peer.CallId, out activity))
                {
                    activity = new IncomingAudioActivity();
                    incomingAudioActivity[peer.CallId] = activity;
                }

                activity.UserName = peer.RemoteUser ?? string.Empty;
                activity.Level = safeLevel;
                activity.LastUpdatedUtc = now;

                // Stale keys are removed after the loop because changing a Dictionary while
                // enumerating it throws.
                List<string> staleCalls = null;
                foreach (KeyValuePair<string, IncomingAudioActivity> pair in incomingAudioActivity)
                {
                    IncomingAudioActivity candidate = pair.Value;
                    // The entry just refreshed has an age of zero, so the reporting call's level
                    // is always considered.
                    if (candidate == null || now - candidate.LastUpdatedUtc > TimeSpan.FromMilliseconds(360))
                    {
                        if (staleCalls == null)
                        {
                            staleCalls = new List<string>();
                        }

                        staleCalls.Add(pair.Key);
                        continue;
                    }

                    if (candidate.Level > displayLevel)
                    {
                        displayLevel = candidate.Level;
                        displayUser = candidate.UserName ?? string.Empty;
                    }
                }

                if (staleCalls != null)
                {
                    for (int i = 0; i < staleCalls.Count; i++)
                    {
                        incomingAudioActivity.Remove(staleCalls[i]);
                    }
                }
            }

            // Both events are raised outside the lock. When every fresh level is 0, they report
            // level 0 with an empty user name.
            EventHandler<int> handler = IncomingAudioLevelChanged;
            if (handler != null)
            {
                handler(this, displayLevel);
            }

            EventHandler<CameraConferenceAudioLevelEventArgs> audioHandler = AudioLevelChanged;
            if (audioHandler != null)
            {
                audioHandler(this, new CameraConferenceAudioLevelEventArgs(displayUser, displayLevel, isLocal: false));
            }
        }

        /// <summary>
        /// This handler and the next two re-raise peer events unchanged, with the engine as sender.
        /// </summary>
        private void Peer_ConferenceChatMessageReceived(object sender, ReapersConferenceChatMessageEventArgs e)
        {
            EventHandler<ReapersConferenceChatMessageEventArgs> handler = ConferenceChatMessageReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void Peer_VideoTransportStatisticsChanged(object sender, ReapersVideoTransportStatsEventArgs e)
        {
            EventHandler<ReapersVideoTransportStatsEventArgs> handler = VideoTransportStatisticsChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void Peer_RemoteVideoFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            EventHandler<CameraConferenceVideoFrame> handler = RemoteVideoFrameReady;
            if (handler != null)
            {
                handler(this, frame);
            }
        }

        /// <summary>
        /// Handles a recovery request by closing the call and placing a new offer to the same user
        /// and room. Because the method is async void, every exception is caught and logged here,
        /// and the finally block always reports the outcome to the coordinator under the old call
        /// ID.
        /// </summary>
        private async void RecoveryCoordinator_RecoveryRequested(object sender, ReapersConferenceRecoveryRequestedEventArgs e)
        {
            if (disposed || e == null || e.Call == null)
            {
                return;
            }

            bool succeeded = false;
            try
            {
                // Closing first removes the old call through the session manager before
                // StartCallAsync runs its duplicate-user check. If that check still throws, the
                // catch counts the attempt as failed.
                CloseCall(e.Call.CallId, "Reconnecting conference peer.");
                ReapersWebRtcSignal offer = await StartCallAsync(e.Call.RemoteUser, e.Call.Room).ConfigureAwait(false);
                succeeded = offer != null;
                EventHandler<ReapersConferenceRecoverySignalEventArgs> handler = RecoverySignalReady;
                if (handler != null && offer != null)
                {
                    // The new offer carries a fresh call ID. The event also passes the old ID and
                    // the attempt number so the receiver can relate the two.
                    handler(this, new ReapersConferenceRecoverySignalEventArgs(offer, e.Call.CallId, e.Attempt));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("RecoveryCoordinator_RecoveryRequested failed.", ex);
                succeeded = false;
            }
            finally
            {
                recoveryCoordinator.CompleteAttempt(e.Call.CallId, succeeded);
            }
        }

        /// <summary>
        /// The recovery coordinator sees every change first. A timed-out or removed call then loses
        /// its peer, which is closed with the call's last detail. The event is forwarded to
        /// subscribers in every case, even when the argument is null.
        /// </summary>
        private void SessionManager_ParticipantChanged(object sender, ReapersConferenceParticipantChangedEventArgs e)
        {
            if (e != null)
            {
                recoveryCoordinator.Observe(e.Change, e.Call);
            }

            if (e != null
                && (e.Change == ReapersConferenceParticipantChange.TimedOut
                    || e.Change == ReapersConferenceParticipantChange.Removed)
                && e.Call != null)
            {
                ReapersSipsorceryPeer stalePeer = null;
                lock (syncRoot)
                {
                    if (peers.TryGetValue(e.Call.CallId, out stalePeer))
                    {
                        peers.Remove(e.Call.CallId);
                    }

                    incomingAudioActivity.Remove(e.Call.CallId ?? string.Empty);
                }

                if (stalePeer != null)
                {
                    stalePeer.Close(e.Call.LastDetail);
                    stalePeer.Dispose();
                }
            }

            EventHandler<ReapersConferenceParticipantChangedEventArgs> handler = ParticipantChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Records the peer's new state in the session manager before re-raising the event, so the
        /// session's view is updated ahead of subscribers.
        /// </summary>
        private void Peer_StateChanged(object sender, ReapersWebRtcStateChangedEventArgs e)
        {
            if (e != null)
            {
                sessionManager.UpdateState(e.CallId, e.State, e.Detail);
            }

            EventHandler<ReapersWebRtcStateChangedEventArgs> handler = PeerStateChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Rejects a null signal with ArgumentNullException and a blank call ID with
        /// InvalidOperationException, since every later lookup is keyed by that ID.
        /// </summary>
        private static void ValidateSignal(ReapersWebRtcSignal signal)
        {
            if (signal == null)
            {
                throw new ArgumentNullException(nameof(signal));
            }

            if (string.IsNullOrWhiteSpace(signal.CallId))
            {
                throw new InvalidOperationException("WebRTC signal call ID is missing.");
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ReapersSipsorceryConferenceEngine));
            }
        }

        /// <summary>
        /// Runs once; later calls return immediately. The flag is set first so handlers that check
        /// it drop late events. Helper events are unhooked before each helper is disposed. The peer
        /// map is emptied under the lock, and the peers are then disposed outside it without Close,
        /// unlike CloseCall.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            microphoneCapture.LevelChanged -= MicrophoneCapture_LevelChanged;
            microphoneCapture.FrameReady -= MicrophoneCapture_FrameReady;
            microphoneCapture.StatusChanged -= MicrophoneCapture_StatusChanged;
            microphoneCapture.Dispose();
            recoveryCoordinator.RecoveryRequested -= RecoveryCoordinator_RecoveryRequested;
            recoveryCoordinator.Dispose();
            sessionManager.ParticipantChanged -= SessionManager_ParticipantChanged;
            sessionManager.Dispose();
            List<ReapersSipsorceryPeer> snapshot;
            lock (syncRoot)
            {
                snapshot = new List<ReapersSipsorceryPeer>(peers.Values);
                peers.Clear();
                incomingAudioActivity.Clear();
            }

            for (int i = 0; i < snapshot.Count; i++)
            {
                snapshot[i].Dispose();
            }
        }
    }
}

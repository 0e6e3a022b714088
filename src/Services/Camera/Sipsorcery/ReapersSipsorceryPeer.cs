/*
 * Runs one WebRTC call between a local and a remote user on a SIPSorcery RTCPeerConnection,
 * carrying audio through an audio bridge and camera video and chat over two data channels.
 * InitializeAsync builds the connection and the bridges; the caller then opens both channels
 * itself, while the callee receives them through the ondatachannel event. Signalling runs
 * CreateOfferAsync on the caller, AcceptOfferAsync on the callee, then ApplyAnswerAsync on the
 * caller. Local ICE candidates leave through LocalIceCandidateReady, and remote ones arrive
 * through AddRemoteIceCandidateAsync, which queues them until a remote description is set. The
 * public async operations take turns on a single-slot semaphore, and every library state change or
 * bridge status message is funnelled through SetState into StateChanged.
 */
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services.Camera;
namespace ObneBex.Services.Camera.Sipsorcery
{
    public sealed class ReapersSipsorceryPeer : IDisposable
    {
        /// <summary>
        /// Semaphore with one slot that serializes InitializeAsync, the offer, answer and candidate
        /// operations. SemaphoreSlim is not reentrant, so CreateOfferAsync and AcceptOfferAsync let
        /// InitializeAsync take and release it before acquiring it themselves; calling
        /// InitializeAsync while holding it would deadlock.
        /// </summary>
        private readonly SemaphoreSlim operationLock;
        /// <summary>
        /// Remote candidates that arrive before the connection exists or before a remote
        /// description is accepted; FlushQueuedCandidates replays them in arrival order.
        /// </summary>
        private readonly List<RTCIceCandidateInit> queuedCandidates;

        private RTCPeerConnection peerConnection;
        private ReapersSipsorceryAudioBridge audioBridge;
        private ReapersWebRtcVideoDataBridge videoBridge;
        private RTCDataChannel videoDataChannel;
        private ReapersConferenceChatBridge chatBridge;
        private RTCDataChannel chatDataChannel;
        /// <summary>
        /// Set only after setRemoteDescription returns OK and never reset; it decides whether a
        /// remote candidate is added at once or queued.
        /// </summary>
        private bool remoteDescriptionSet;
        private bool disposed;
        /// <summary>
        /// Device and mute settings are kept here so values set before InitializeAsync are applied
        /// when the audio bridge is created; defaults are input 0, output -1, microphone off and
        /// speaker on.
        /// </summary>
        private int inputDeviceNumber;
        private int outputDeviceNumber = -1;
        private bool microphoneEnabled;
        private bool speakerEnabled = true;

        public string CallId { get; private set; }
        public string LocalUser { get; private set; }
        public string RemoteUser { get; private set; }
        public string Room { get; private set; }
        public bool IsCaller { get; private set; }
        public ReapersWebRtcPeerState State { get; private set; }

        public event EventHandler<ReapersWebRtcStateChangedEventArgs> StateChanged;
        public event Action<ReapersWebRtcSignal> LocalIceCandidateReady;
        public event EventHandler<int> IncomingAudioLevelChanged;
        public event EventHandler<CameraConferenceVideoFrame> RemoteVideoFrameReady;
        public event EventHandler<ReapersConferenceChatMessageEventArgs> ConferenceChatMessageReceived;
        public event EventHandler<ReapersVideoTransportStatsEventArgs> VideoTransportStatisticsChanged;

        public ReapersSipsorceryPeer(
            string callId,
            string localUser,
            string remoteUser,
            string room,
            bool isCaller)
        {
            // Null identifiers become empty strings, so signals and log text built from them never
            // carry null.
            CallId = callId ?? "";
            LocalUser = localUser ?? "";
            RemoteUser = remoteUser ?? "";
            Room = room ?? "";
            IsCaller = isCaller;
            State = ReapersWebRtcPeerState.New;
            operationLock = new SemaphoreSlim(1, 1);
            queuedCandidates = new List<RTCIceCandidateInit>();
        }

        public async Task InitializeAsync()
        {
            await operationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                // A second call returns without doing anything, which lets CreateOfferAsync and
                // AcceptOfferAsync call this unconditionally; the finally block still releases the
                // lock on this early return.
                if (peerConnection != null)
                {
                    return;
                }

                SetState(ReapersWebRtcPeerState.Initializing, "Creating SIPSorcery RTCPeerConnection.");

                // ICE servers and the gathering timeout come from the loaded configuration, and
                // the server list is copied into a new list for the RTCConfiguration.
                ReapersIceConfiguration iceConfiguration = ReapersIceConfiguration.Load();

                RTCConfiguration configuration = new RTCConfiguration
                {
                    iceServers = new List<RTCIceServer>(iceConfiguration.IceServers),
                    X_GatherTimeoutMs = iceConfiguration.GatheringTimeoutMilliseconds
                };

                SetState(ReapersWebRtcPeerState.Initializing, "Initializing WebRTC peer. " + iceConfiguration.Summary);

                peerConnection =
                    new RTCPeerConnection(configuration);

                // Handlers are attached before any offer or answer exists, so candidates gathered
                // once setLocalDescription runs already reach PeerConnection_OnIceCandidate.
                peerConnection.onconnectionstatechange += PeerConnection_OnConnectionStateChange;
                peerConnection.oniceconnectionstatechange += PeerConnection_OnIceConnectionStateChange;
                peerConnection.onicecandidate += PeerConnection_OnIceCandidate;
                peerConnection.onicecandidateerror += PeerConnection_OnIceCandidateError;
                peerConnection.onicegatheringstatechange += PeerConnection_OnIceGatheringStateChange;
                peerConnection.ondatachannel += PeerConnection_OnDataChannel;

                // The bridges must exist before the channels are bound: BindVideoDataChannel and
                // BindChatDataChannel only hand a channel to a bridge that is already there, and
                // otherwise just store it.
                videoBridge = new ReapersWebRtcVideoDataBridge();
                videoBridge.StatusChanged += VideoBridge_StatusChanged;
                videoBridge.RemoteFrameReady += VideoBridge_RemoteFrameReady;
                videoBridge.StatisticsChanged += VideoBridge_StatisticsChanged;

                chatBridge = new ReapersConferenceChatBridge();
                chatBridge.StatusChanged += ChatBridge_StatusChanged;
                chatBridge.MessageReceived += ChatBridge_MessageReceived;

                // Only the caller creates the channels, labelled "reapers-camera" and
                // "reapers-chat"; the callee matches those same labels in
                // PeerConnection_OnDataChannel. Creating them here, before CreateOfferAsync, puts
                // the data channel into the offer.
                if (IsCaller)
                {
                    videoDataChannel = await peerConnection.createDataChannel(
                        "reapers-camera").ConfigureAwait(false);
                    BindVideoDataChannel(videoDataChannel);

                    chatDataChannel = await peerConnection.createDataChannel(
                        "reapers-chat").ConfigureAwait(false);
                    BindChatDataChannel(chatDataChannel);
                }

                // Checked again because Dispose does not take the lock and may have run while
                // createDataChannel was awaited.
                ThrowIfDisposed();
                audioBridge = new ReapersSipsorceryAudioBridge();
                audioBridge.StatusChanged += AudioBridge_StatusChanged;
                audioBridge.IncomingLevelChanged += AudioBridge_IncomingLevelChanged;
                // Devices are configured and the bridge is attached to the connection before
                // Start; the stored mute flags are applied last, after the bridge is running.
                audioBridge.ConfigureDevices(inputDeviceNumber, outputDeviceNumber);
                audioBridge.Attach(peerConnection);
                audioBridge.Start();
                audioBridge.SetMicrophoneEnabled(microphoneEnabled);
                audioBridge.SetSpeakerEnabled(speakerEnabled);
            }
            finally
            {
                // Dispose may already have disposed the semaphore on another thread;
                // ReleaseOperationLock tolerates that.
                ReleaseOperationLock();
            }
        }

        /// <summary>
        /// Caller side. The offer returns without waiting for ICE gathering, so candidates follow
        /// separately as trickle signals. State moves from Gathering to Connecting.
        /// </summary>
        public async Task<ReapersWebRtcSignal> CreateOfferAsync()
        {
            await InitializeAsync().ConfigureAwait(false);

            await operationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();

                SetState(ReapersWebRtcPeerState.Gathering, "Creating SDP offer and gathering ICE candidates.");

                RTCOfferOptions options = new RTCOfferOptions
                {
                    X_WaitForIceGatheringToComplete = false
                };

                RTCSessionDescriptionInit offer =
                    peerConnection.createOffer(options);

                await peerConnection.setLocalDescription(offer).ConfigureAwait(false);

                SetState(ReapersWebRtcPeerState.Connecting, "Local SDP offer and ICE candidates are ready.");
                // The returned SDP is taken from the offer object that was passed to
                // setLocalDescription.
                return CreateSdpSignal(ReapersWebRtcSignalType.Offer, offer.sdp);
            }
            finally
            {
                ReleaseOperationLock();
            }
        }

        /// <summary>
        /// Callee side: initializes if needed, applies the remote offer and returns the answer
        /// signal to send back.
        /// </summary>
        public async Task<ReapersWebRtcSignal> AcceptOfferAsync(string offerSdp)
        {
            if (string.IsNullOrWhiteSpace(offerSdp))
            {
                throw new ArgumentException("Offer SDP is empty.", nameof(offerSdp));
            }

            await InitializeAsync().ConfigureAwait(false);

            await operationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();

                RTCSessionDescriptionInit remoteOffer = new RTCSessionDescriptionInit
                {
                    type = RTCSdpType.offer,
                    sdp = offerSdp
                };

                // setRemoteDescription reports failure through its result rather than by throwing.
                // A non-OK result becomes an exception and leaves remoteDescriptionSet false, so
                // later candidates keep queuing.
                SetDescriptionResultEnum result = peerConnection.setRemoteDescription(remoteOffer);
                if (result != SetDescriptionResultEnum.OK)
                {
                    throw new InvalidOperationException("Remote SDP offer was rejected: " + result);
                }

                // The flag must be set before flushing, because FlushQueuedCandidates returns
                // early while it is false; queued candidates are added before the answer is
                // created.
                remoteDescriptionSet = true;
                FlushQueuedCandidates();

                RTCAnswerOptions options = new RTCAnswerOptions
                {
                    X_WaitForIceGatheringToComplete = false
                };

                RTCSessionDescriptionInit answer =
                    peerConnection.createAnswer(options);

                await peerConnection.setLocalDescription(answer).ConfigureAwait(false);

                SetState(ReapersWebRtcPeerState.Connecting, "Remote offer accepted and local answer is ready.");
                return CreateSdpSignal(ReapersWebRtcSignalType.Answer, answer.sdp);
            }
            finally
            {
                ReleaseOperationLock();
            }
        }

        /// <summary>
        /// Caller side, after CreateOfferAsync. Unlike the other signalling methods it does not
        /// initialize, and it throws if no connection exists yet.
        /// </summary>
        public async Task ApplyAnswerAsync(string answerSdp)
        {
            if (string.IsNullOrWhiteSpace(answerSdp))
            {
                throw new ArgumentException("Answer SDP is empty.", nameof(answerSdp));
            }

            await operationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();

                if (peerConnection == null)
                {
                    throw new InvalidOperationException("Peer connection is not initialized.");
                }

                RTCSessionDescriptionInit remoteAnswer = new RTCSessionDescriptionInit
                {
                    type = RTCSdpType.answer,
                    sdp = answerSdp
                };

                SetDescriptionResultEnum result = peerConnection.setRemoteDescription(remoteAnswer);
                if (result != SetDescriptionResultEnum.OK)
                {
                    throw new InvalidOperationException("Remote SDP answer was rejected: " + result);
                }

                remoteDescriptionSet = true;
                FlushQueuedCandidates();
                // The state is read back from the connection now that both descriptions are set,
                // without waiting for the next state-change event.
                RefreshState();
            }
            finally
            {
                ReleaseOperationLock();
            }
        }

        public async Task AddRemoteIceCandidateAsync(
            string candidate,
            string sdpMid,
            int sdpMLineIndex)
        {
            // An empty candidate is ignored before the lock is taken, so no work is queued for it.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }

            await operationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();

                RTCIceCandidateInit init = new RTCIceCandidateInit
                {
                    candidate = candidate,
                    sdpMid = sdpMid ?? "",
                    sdpMLineIndex = (ushort)Math.Max(0, sdpMLineIndex)
                };

                // Candidates that arrive before the offer or answer has been applied are held
                // until FlushQueuedCandidates runs under the same lock.
                if (peerConnection == null || !remoteDescriptionSet)
                {
                    queuedCandidates.Add(init);
                    return;
                }

                peerConnection.addIceCandidate(init);
                RefreshState();
            }
            finally
            {
                ReleaseOperationLock();
            }
        }

        /// <summary>
        /// Not under the lock. It reads the field once into a local variable and returns State
        /// unchanged when no connection exists yet.
        /// </summary>
        public ReapersWebRtcPeerState RefreshState()
        {
            RTCPeerConnection pc = peerConnection;
            if (pc == null)
            {
                return State;
            }

            ApplyPeerConnectionState(pc.connectionState);
            return State;
        }

        /// <summary>
        /// Library events can fire on their own threads; after Dispose they are ignored.
        /// </summary>
        private void PeerConnection_OnConnectionStateChange(RTCPeerConnectionState connectionState)
        {
            if (disposed)
            {
                return;
            }

            ApplyPeerConnectionState(connectionState);
        }

        private void PeerConnection_OnIceConnectionStateChange(RTCIceConnectionState iceState)
        {
            if (disposed)
            {
                return;
            }

            AppLogger.Info(
                "WebRTC ICE state [" +
                CallId +
                " -> " +
                RemoteUser +
                "]: " +
                iceState +
                ".");
        }

        /// <summary>
        /// Each non-empty local candidate is logged and then forwarded as an IceCandidate signal
        /// with Detail "trickle". If there is no subscriber, the candidate is dropped rather than
        /// queued.
        /// </summary>
        private void PeerConnection_OnIceCandidate(RTCIceCandidate candidate)
        {
            if (disposed || candidate == null || string.IsNullOrWhiteSpace(candidate.candidate))
            {
                return;
            }

            AppLogger.Info(
                "WebRTC local ICE candidate [" +
                CallId +
                " -> " +
                RemoteUser +
                "]: type=" +
                candidate.type +
                ", protocol=" +
                candidate.protocol +
                ".");

            // The delegate is copied into a local variable so an unsubscribe between the null
            // check and the call cannot make it null.
            Action<ReapersWebRtcSignal> ready = LocalIceCandidateReady;
            if (ready != null)
            {
                ready(new ReapersWebRtcSignal
                {
                    Type = ReapersWebRtcSignalType.IceCandidate,
                    CallId = CallId,
                    FromUser = LocalUser,
                    ToUser = RemoteUser,
                    Room = Room,
                    Candidate = candidate.candidate,
                    SdpMid = candidate.sdpMid ?? string.Empty,
                    SdpMLineIndex = candidate.sdpMLineIndex,
                    Detail = "trickle"
                });
            }
        }

        private void PeerConnection_OnIceCandidateError(RTCIceCandidate candidate, string error)
        {
            if (disposed)
            {
                return;
            }

            AppLogger.Warn(
                "WebRTC ICE candidate error [" +
                CallId +
                " -> " +
                RemoteUser +
                "]: " +
                (string.IsNullOrWhiteSpace(error) ? "unspecified candidate error" : error.Trim()));
        }

        private void PeerConnection_OnIceGatheringStateChange(RTCIceGatheringState gatheringState)
        {
            if (disposed)
            {
                return;
            }

            AppLogger.Info(
                "WebRTC ICE gathering [" +
                CallId +
                " -> " +
                RemoteUser +
                "]: " +
                gatheringState +
                ".");
        }

        /// <summary>
        /// Maps library connection states onto peer states. Values not listed, such as new, leave
        /// State unchanged.
        /// </summary>
        private void ApplyPeerConnectionState(RTCPeerConnectionState connectionState)
        {
            switch (connectionState)
            {
                case RTCPeerConnectionState.connected:
                    SetState(ReapersWebRtcPeerState.Connected, "WebRTC peer connection established.");
                    break;

                case RTCPeerConnectionState.connecting:
                    SetState(ReapersWebRtcPeerState.Connecting, "WebRTC peer connection is connecting.");
                    break;

                case RTCPeerConnectionState.disconnected:
                    SetState(ReapersWebRtcPeerState.Disconnected, "WebRTC peer connection disconnected.");
                    break;

                case RTCPeerConnectionState.failed:
                    SetState(ReapersWebRtcPeerState.Failed, "WebRTC peer connection failed.");
                    break;

                case RTCPeerConnectionState.closed:
                    SetState(ReapersWebRtcPeerState.Closed, "WebRTC peer connection closed.");
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Returns false until InitializeAsync has created the video bridge; after that, the
        /// bridge's own result is returned.
        /// </summary>
        public bool SendVideoFrame(CameraConferenceVideoFrame frame)
        {
            if (videoBridge == null)
            {
                return false;
            }

            return videoBridge.TrySendFrame(frame);
        }

        public void SetVideoQualityProfile(ReapersVideoQualityProfile profile)
        {
            if (videoBridge != null)
            {
                videoBridge.SetQualityProfile(profile);
            }
        }

        /// <summary>
        /// Reached on the callee for channels the caller opened. Labels are compared
        /// case-insensitively, and channels with any other label are ignored.
        /// </summary>
        private void PeerConnection_OnDataChannel(RTCDataChannel dataChannel)
        {
            if (dataChannel == null)
            {
                return;
            }

            if (string.Equals(dataChannel.label, "reapers-camera", StringComparison.OrdinalIgnoreCase))
            {
                BindVideoDataChannel(dataChannel);
                return;
            }

            if (string.Equals(dataChannel.label, "reapers-chat", StringComparison.OrdinalIgnoreCase))
            {
                BindChatDataChannel(dataChannel);
            }
        }

        private void BindVideoDataChannel(RTCDataChannel dataChannel)
        {
            // The channel is stored even when no bridge exists yet.
            videoDataChannel = dataChannel;
            if (videoBridge != null)
            {
                videoBridge.BindChannel(dataChannel, RemoteUser);
            }
        }

        private void BindChatDataChannel(RTCDataChannel dataChannel)
        {
            chatDataChannel = dataChannel;
            if (chatBridge != null)
            {
                chatBridge.BindChannel(
                    dataChannel,
                    CallId,
                    LocalUser,
                    RemoteUser,
                    Room);
            }
        }

        public bool SendConferenceChatMessage(string text)
        {
            if (chatBridge == null)
            {
                return false;
            }

            return chatBridge.SendMessage(text);
        }

        private void ChatBridge_MessageReceived(
            object sender,
            ReapersConferenceChatMessageEventArgs e)
        {
            EventHandler<ReapersConferenceChatMessageEventArgs> handler = ConferenceChatMessageReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Bridge status text is republished as a StateChanged event without changing the state;
        /// SetState raises the event whenever detail is non-empty.
        /// </summary>
        private void ChatBridge_StatusChanged(object sender, string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                SetState(State, message);
            }
        }

        private void VideoBridge_RemoteFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            EventHandler<CameraConferenceVideoFrame> handler = RemoteVideoFrameReady;
            if (handler != null)
            {
                handler(this, frame);
            }
        }

        private void VideoBridge_StatusChanged(object sender, string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                SetState(State, message);
            }
        }

        private void VideoBridge_StatisticsChanged(
            object sender,
            ReapersVideoTransportStatsEventArgs e)
        {
            EventHandler<ReapersVideoTransportStatsEventArgs> handler =
                VideoTransportStatisticsChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public bool SendMicrophoneFrame(uint durationRtpUnits, byte[] encoded)
        {
            // The field is read once into a local variable, so a concurrent Dispose that sets it
            // to null cannot cause a null dereference between the check and the call.
            ReapersSipsorceryAudioBridge bridge = audioBridge;
            return bridge != null && bridge.SendMicrophoneFrame(
                durationRtpUnits,
                encoded);
        }

        /// <summary>
        /// Before InitializeAsync this only stores the values; afterwards it also reconfigures the
        /// live audio bridge.
        /// </summary>
        public void ConfigureAudioDevices(int inputDevice, int outputDevice)
        {
            inputDeviceNumber = inputDevice;
            outputDeviceNumber = outputDevice;

            if (audioBridge != null)
            {
                audioBridge.ConfigureDevices(inputDevice, outputDevice);
            }
        }

        public void SetMicrophoneEnabled(bool enabled)
        {
            microphoneEnabled = enabled;
            if (audioBridge != null)
            {
                audioBridge.SetMicrophoneEnabled(enabled);
            }
        }

        public void SetSpeakerEnabled(bool enabled)
        {
            speakerEnabled = enabled;
            if (audioBridge != null)
            {
                audioBridge.SetSpeakerEnabled(enabled);
            }
        }

        private void AudioBridge_IncomingLevelChanged(object sender, int level)
        {
            EventHandler<int> handler = IncomingAudioLevelChanged;
            if (handler != null)
            {
                handler(this, level);
            }
        }

        private void AudioBridge_StatusChanged(object sender, string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                SetState(State, message);
            }
        }

        /// <summary>
        /// Does not take the lock or dispose anything. It always sets Closed and raises
        /// StateChanged, even with no connection, and logs exceptions from the connection's Close
        /// instead of rethrowing them.
        /// </summary>
        public void Close(string reason)
        {
            if (peerConnection != null)
            {
                try
                {
                    peerConnection.Close(reason ?? "Closed");
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Close failed.", ex);
                }
            }

            SetState(ReapersWebRtcPeerState.Closed, reason ?? "Closed");
        }

        private ReapersWebRtcSignal CreateSdpSignal(ReapersWebRtcSignalType type, string sdp)
        {
            return new ReapersWebRtcSignal
            {
                Type = type,
                CallId = CallId,
                FromUser = LocalUser,
                ToUser = RemoteUser,
                Room = Room,
                Sdp = sdp ?? ""
            };
        }

        /// <summary>
        /// Called only under the lock, after a remote description is accepted. It adds candidates
        /// in arrival order and then empties the queue.
        /// </summary>
        private void FlushQueuedCandidates()
        {
            if (peerConnection == null || !remoteDescriptionSet)
            {
                return;
            }

            for (int i = 0; i < queuedCandidates.Count; i++)
            {
                peerConnection.addIceCandidate(queuedCandidates[i]);
            }

            queuedCandidates.Clear();
        }

        /// <summary>
        /// Skips only a repeat of the same state with empty detail. For example, with State
        /// Connected, SetState(Connected, "") does nothing, while SetState(Connected, "x") raises
        /// an event carrying that text.
        /// </summary>
        private void SetState(ReapersWebRtcPeerState state, string detail)
        {
            if (State == state && string.IsNullOrWhiteSpace(detail))
            {
                return;
            }

            State = state;

            EventHandler<ReapersWebRtcStateChangedEventArgs> handler = StateChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new ReapersWebRtcStateChangedEventArgs(
                        CallId,
                        RemoteUser,
                        state,
                        detail));
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ReapersSipsorceryPeer));
            }
        }

        private void ReleaseOperationLock()
        {
            try
            {
                operationLock.Release();
            }
            catch (ObjectDisposedException)
            {
                // Dispose on another thread has already disposed the semaphore.
            }
        }

        /// <summary>
        /// Runs without the lock. Close goes first, so the Closed event still reaches subscribers;
        /// then each bridge is unhooked and disposed, and the connection's handlers are removed.
        /// The connection itself is neither disposed nor cleared here.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            try
            {
                Close("Disposed");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Dispose failed.", ex);
            }

            if (videoBridge != null)
            {
                videoBridge.StatusChanged -= VideoBridge_StatusChanged;
                videoBridge.RemoteFrameReady -= VideoBridge_RemoteFrameReady;
                videoBridge.StatisticsChanged -=
                    VideoBridge_StatisticsChanged;
                videoBridge.Dispose();
                videoBridge = null;
            }

            if (chatBridge != null)
            {
                chatBridge.StatusChanged -= ChatBridge_StatusChanged;
                chatBridge.MessageReceived -= ChatBridge_MessageReceived;
                chatBridge.Dispose();
                chatBridge = null;
            }

            if (peerConnection != null)
            {
                try
                {
                    peerConnection.onconnectionstatechange -= PeerConnection_OnConnectionStateChange;
                    peerConnection.oniceconnectionstatechange -= PeerConnection_OnIceConnectionStateChange;
                    peerConnection.onicecandidate -= PeerConnection_OnIceCandidate;
                    peerConnection.onicecandidateerror -= PeerConnection_OnIceCandidateError;
                    peerConnection.onicegatheringstatechange -= PeerConnection_OnIceGatheringStateChange;
                    peerConnection.ondatachannel -= PeerConnection_OnDataChannel;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Dispose failed.", ex);
                }
            }

            if (audioBridge != null)
            {
                audioBridge.StatusChanged -= AudioBridge_StatusChanged;
                audioBridge.IncomingLevelChanged -= AudioBridge_IncomingLevelChanged;
                audioBridge.Dispose();
                audioBridge = null;
            }

            // The flag is set before the semaphore is disposed. A waiter that later gets the lock
            // then fails ThrowIfDisposed, and its release is absorbed by ReleaseOperationLock.
            disposed = true;
            operationLock.Dispose();
        }
    }
}

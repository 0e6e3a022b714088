// Stand-in for the SIPSorcery library, which no registry serves: see README.md.
// A peer connection without ICE, DTLS, SRTP or any network transport. It keeps its state, makes
// offers and answers as SDP text, takes the remote side's SDP, and raises its events in the
// order its callers wait for. It gathers no candidates and so never connects: once both
// descriptions are set it stays connecting until it is closed.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SIPSorcery.Net
{
    public class RTCPeerConnection
    {
        private readonly object sync = new object();
        private readonly List<RTCDataChannel> dataChannels = new List<RTCDataChannel>();
        private readonly List<MediaStreamTrack> tracks = new List<MediaStreamTrack>();
        private readonly string sessionId = ((ulong)DateTime.UtcNow.Ticks).ToString();
        private int sdpVersion;
        private bool localDescriptionSet;
        private bool remoteDescriptionSet;
        /// <summary>This side's offer is set and waits for the remote answer.</summary>
        private bool localOfferWaiting;
        /// <summary>The remote offer is set and waits for this side's answer.</summary>
        private bool remoteOfferWaiting;

        public RTCPeerConnection(RTCConfiguration configuration)
        {
            Configuration = configuration ?? new RTCConfiguration();
            connectionState = RTCPeerConnectionState.@new;
        }

        internal RTCConfiguration Configuration { get; private set; }

        public RTCPeerConnectionState connectionState { get; private set; }

        public event Action<RTCPeerConnectionState> onconnectionstatechange;
        public event Action<RTCIceConnectionState> oniceconnectionstatechange;
        /// <summary>Raised once per gathering with null, the end of candidates: no candidate is found.</summary>
        public event Action<RTCIceCandidate> onicecandidate;
        public event Action<RTCIceGatheringState> onicegatheringstatechange;
#pragma warning disable CS0067 // Raised only by a transport, which the stand-in does not have.
        public event Action<RTCIceCandidate, string> onicecandidateerror;
        public event Action<RTCDataChannel> ondatachannel;
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket> OnRtpPacketReceived;
#pragma warning restore CS0067

        public Task<RTCDataChannel> createDataChannel(string label)
        {
            RTCDataChannel channel = new RTCDataChannel(label);
            lock (sync)
            {
                ThrowIfClosed();
                dataChannels.Add(channel);
            }

            return Task.FromResult(channel);
        }

        public void addTrack(MediaStreamTrack track)
        {
            if (track == null)
            {
                throw new ArgumentNullException("track");
            }

            lock (sync)
            {
                ThrowIfClosed();
                tracks.Add(track);
            }
        }

        public RTCSessionDescriptionInit createOffer(RTCOfferOptions options)
        {
            lock (sync)
            {
                ThrowIfClosed();
                return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = BuildSdp() };
            }
        }

        public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions options)
        {
            lock (sync)
            {
                ThrowIfClosed();
                if (!remoteOfferWaiting)
                {
                    throw new InvalidOperationException("An answer needs a remote offer.");
                }

                return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = BuildSdp() };
            }
        }

        /// <summary>
        /// Sets this side's description. Once it is done, ICE gathering runs on another thread:
        /// gathering, the end of candidates (null), complete.
        /// </summary>
        public Task setLocalDescription(RTCSessionDescriptionInit description)
        {
            if (description == null || string.IsNullOrWhiteSpace(description.sdp))
            {
                throw new ArgumentException("The local description is empty.", "description");
            }

            bool bothSet;
            lock (sync)
            {
                ThrowIfClosed();
                if (description.type == RTCSdpType.answer && !remoteOfferWaiting)
                {
                    throw new InvalidOperationException("An answer needs a remote offer.");
                }

                localOfferWaiting = description.type == RTCSdpType.offer;
                remoteOfferWaiting = false;
                localDescriptionSet = true;
                bothSet = remoteDescriptionSet;
            }

            if (bothSet)
            {
                StartConnecting();
            }

            Task.Run(new Action(GatherCandidates));
            return Task.CompletedTask;
        }

        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
        {
            if (description == null || description.sdp == null || !description.sdp.StartsWith("v=0", StringComparison.Ordinal))
            {
                return SetDescriptionResultEnum.InvalidSdp;
            }

            bool bothSet;
            lock (sync)
            {
                if (connectionState == RTCPeerConnectionState.closed)
                {
                    return SetDescriptionResultEnum.WrongState;
                }

                // An offer is taken only while this side waits for no answer, an answer only while it does.
                bool isOffer = description.type == RTCSdpType.offer;
                if (isOffer == localOfferWaiting)
                {
                    return SetDescriptionResultEnum.WrongState;
                }

                remoteOfferWaiting = isOffer;
                localOfferWaiting = false;
                remoteDescriptionSet = true;
                bothSet = localDescriptionSet;
            }

            if (bothSet)
            {
                StartConnecting();
            }

            return SetDescriptionResultEnum.OK;
        }

        /// <summary>With no ICE there is nothing to check a remote candidate against; it is dropped.</summary>
        public void addIceCandidate(RTCIceCandidateInit candidate)
        {
        }

        /// <summary>With no RTP transport the sample goes nowhere.</summary>
        public void SendAudio(uint durationRtpUnits, byte[] sample)
        {
        }

        /// <summary>Closes the data channels, then reports ICE and the connection closed. A second call does nothing.</summary>
        public void Close(string reason)
        {
            List<RTCDataChannel> channels;
            lock (sync)
            {
                if (connectionState == RTCPeerConnectionState.closed)
                {
                    return;
                }

                connectionState = RTCPeerConnectionState.closed;
                channels = new List<RTCDataChannel>(dataChannels);
            }

            foreach (RTCDataChannel channel in channels)
            {
                channel.Close();
            }

            Raise(oniceconnectionstatechange, RTCIceConnectionState.closed);
            Raise(onconnectionstatechange, RTCPeerConnectionState.closed);
        }

        /// <summary>Both descriptions are set: ICE starts checking and the connection is connecting.</summary>
        private void StartConnecting()
        {
            lock (sync)
            {
                if (connectionState != RTCPeerConnectionState.@new)
                {
                    return;
                }

                connectionState = RTCPeerConnectionState.connecting;
            }

            Raise(oniceconnectionstatechange, RTCIceConnectionState.checking);
            Raise(onconnectionstatechange, RTCPeerConnectionState.connecting);
        }

        private void GatherCandidates()
        {
            if (IsClosed()) return;
            Raise(onicegatheringstatechange, RTCIceGatheringState.gathering);
            if (IsClosed()) return;
            Raise(onicecandidate, (RTCIceCandidate)null);
            if (IsClosed()) return;
            Raise(onicegatheringstatechange, RTCIceGatheringState.complete);
        }

        /// <summary>SDP text (RFC 4566) with an m= line per audio track and one for the data channels.</summary>
        private string BuildSdp()
        {
            sdpVersion++;
            StringBuilder sdp = new StringBuilder();
            sdp.Append("v=0\r\n");
            sdp.Append("o=- ").Append(sessionId).Append(' ').Append(sdpVersion).Append(" IN IP4 0.0.0.0\r\n");
            sdp.Append("s=-\r\n");
            sdp.Append("t=0 0\r\n");
            int mid = 0;
            foreach (MediaStreamTrack track in tracks)
            {
                sdp.Append("m=").Append(SDPMediaTypesEnum.audio).Append(" 9 RTP/AVP ").Append(track.Format.PayloadType).Append("\r\n");
                sdp.Append("c=IN IP4 0.0.0.0\r\n");
                sdp.Append("a=mid:").Append(mid++).Append("\r\n");
                sdp.Append("a=rtpmap:").Append(track.Format.PayloadType).Append(' ').Append(track.Format.RtpMap).Append("\r\n");
                sdp.Append("a=").Append(track.Status.ToString().ToLowerInvariant()).Append("\r\n");
            }

            if (dataChannels.Count > 0)
            {
                sdp.Append("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n");
                sdp.Append("c=IN IP4 0.0.0.0\r\n");
                sdp.Append("a=mid:").Append(mid).Append("\r\n");
            }

            return sdp.ToString();
        }

        private bool IsClosed()
        {
            lock (sync)
            {
                return connectionState == RTCPeerConnectionState.closed;
            }
        }

        private void ThrowIfClosed()
        {
            if (connectionState == RTCPeerConnectionState.closed)
            {
                throw new InvalidOperationException("The peer connection is closed.");
            }
        }

        private static void Raise<T>(Action<T> handler, T value)
        {
            if (handler != null)
            {
                handler(value);
            }
        }
    }
}

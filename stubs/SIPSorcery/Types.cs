// Stand-in for the SIPSorcery library, which no registry serves: see README.md.
// Configuration, session description and ICE types, with the members the client uses.
using System.Collections.Generic;

namespace SIPSorcery.Net
{
    public class RTCIceServer
    {
        public string urls { get; set; }
        public string username { get; set; }
        public string credential { get; set; }
    }

    public class RTCConfiguration
    {
        public List<RTCIceServer> iceServers { get; set; }
        public int X_GatherTimeoutMs { get; set; }
    }

    public class RTCOfferOptions
    {
        public bool X_WaitForIceGatheringToComplete { get; set; }
    }

    public class RTCAnswerOptions
    {
        public bool X_WaitForIceGatheringToComplete { get; set; }
    }

    public enum RTCSdpType
    {
        offer,
        answer
    }

    public class RTCSessionDescriptionInit
    {
        public RTCSdpType type { get; set; }
        public string sdp { get; set; }
    }

    /// <summary>The result of setRemoteDescription, which reports a refusal instead of throwing.</summary>
    public enum SetDescriptionResultEnum
    {
        OK,
        /// <summary>The text is not SDP (it does not start with "v=0").</summary>
        InvalidSdp,
        /// <summary>An offer while this side's own offer waits for its answer, or an answer to no offer.</summary>
        WrongState
    }

    public class RTCIceCandidateInit
    {
        public string candidate { get; set; }
        public string sdpMid { get; set; }
        public ushort sdpMLineIndex { get; set; }
    }

    public class RTCIceCandidate
    {
        public string candidate { get; set; }
        public string sdpMid { get; set; }
        public ushort sdpMLineIndex { get; set; }
        public string type { get; set; }
        public string protocol { get; set; }
    }

    public enum RTCPeerConnectionState
    {
        @new,
        connecting,
        connected,
        disconnected,
        failed,
        closed
    }

    public enum RTCIceConnectionState
    {
        @new,
        checking,
        closed
    }

    public enum RTCIceGatheringState
    {
        @new,
        gathering,
        complete
    }
}

// Stand-in for the SIPSorcery library, which no registry serves: see README.md.
// Media types the client names. There is no RTP transport, so no packet is ever received.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum
    {
        audio
    }

    /// <summary>The SDP direction of a track; the name, lower-cased, is its SDP attribute.</summary>
    public enum MediaStreamStatusEnum
    {
        SendRecv
    }

    public class MediaStreamTrack
    {
        public MediaStreamTrack(AudioFormat format, MediaStreamStatusEnum status)
        {
            Format = format;
            Status = status;
        }

        internal AudioFormat Format { get; private set; }
        internal MediaStreamStatusEnum Status { get; private set; }
    }

    public class RTPPacket
    {
        public byte[] Payload { get; set; }
    }
}

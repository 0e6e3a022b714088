// Stand-in for the SIPSorcery library, which no registry serves: see README.md.
// Only the media format the client names: PCMU.
namespace SIPSorceryMedia.Abstractions
{
    /// <summary>Formats with a fixed RTP payload type; the value is that payload type.</summary>
    public enum SDPWellKnownMediaFormatsEnum
    {
        PCMU = 0
    }

    public class AudioFormat
    {
        private readonly SDPWellKnownMediaFormatsEnum format;

        public AudioFormat(SDPWellKnownMediaFormatsEnum format)
        {
            this.format = format;
        }

        internal int PayloadType
        {
            get { return (int)format; }
        }

        /// <summary>The SDP rtpmap value; PCMU, the only format named, runs at 8000 Hz.</summary>
        internal string RtpMap
        {
            get { return format + "/8000"; }
        }
    }
}

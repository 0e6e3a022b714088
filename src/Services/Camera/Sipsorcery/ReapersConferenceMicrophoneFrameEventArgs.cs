/*
 * Carries one captured microphone frame: its duration in RTP time units and its PCMU payload, with
 * a null payload replaced by an empty array.
 */
using System;

namespace ObneBex.Services.Camera.Sipsorcery
{
    internal sealed class ReapersConferenceMicrophoneFrameEventArgs : EventArgs
    {
        public uint DurationRtpUnits { get; private set; }
        public byte[] PcmuPayload { get; private set; }

        public ReapersConferenceMicrophoneFrameEventArgs(uint durationRtpUnits, byte[] pcmuPayload)
        {
            DurationRtpUnits = durationRtpUnits;
            PcmuPayload = pcmuPayload ?? new byte[0];
        }
    }
}

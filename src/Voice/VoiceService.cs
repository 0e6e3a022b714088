using System;

namespace ObneBex.Voice
{
    /// <summary>
    /// Checks and scales captured 16-bit little-endian mono PCM mic frames before they are
    /// metered or sent.
    /// </summary>
    internal static class VoiceService
    {
        /// <summary>
        /// A frame is usable when it holds at least one whole sample within the buffer and is not
        /// pure digital silence. A muted or gated mic delivers all-zero frames, which give no
        /// meter, no talking state and no packets.
        /// </summary>
        internal static bool HasValidMicData(byte[] buffer, int bytesRecorded)
        {
            if (buffer == null || bytesRecorded < 2 || bytesRecorded > buffer.Length)
                return false;

            for (int i = 0; i < bytesRecorded; i++)
            {
                if (buffer[i] != 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a new buffer of exactly bytesRecorded bytes and never changes the input. A gain
        /// within 0.0001 of 1.0 is a straight copy; otherwise each sample is scaled and clamped to
        /// the 16-bit range, so a gain of 2 on 20000 gives 32767 instead of wrapping.
        /// </summary>
        internal static byte[] ApplyMicVolume(byte[] buffer, int bytesRecorded, double multiplier)
        {
            if (buffer == null || bytesRecorded <= 0)
                return new byte[0];

            int length = Math.Min(bytesRecorded, buffer.Length);
            byte[] adjustedData = new byte[length];

            if (Math.Abs(multiplier - 1.0) < 0.0001)
            {
                Buffer.BlockCopy(buffer, 0, adjustedData, 0, length);
                return adjustedData;
            }

            for (int i = 0; i < length - 1; i += 2)
            {
                short sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                double scaled = sample * multiplier;

                if (scaled > short.MaxValue)
                    scaled = short.MaxValue;

                if (scaled < short.MinValue)
                    scaled = short.MinValue;

                short adjusted = (short)scaled;
                adjustedData[i] = (byte)(adjusted & 0xFF);
                adjustedData[i + 1] = (byte)((adjusted >> 8) & 0xFF);
            }

            return adjustedData;
        }
    }
}

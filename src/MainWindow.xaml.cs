/*
 * Negotiates and converts private voice audio between the local hardware and each peer. Each
 * peer's advertised codec is recorded, and Opus is used only when it is enabled locally and the
 * peer advertised OPUS48. Outbound audio is either resampled to the legacy PCM rate or gathered
 * into fixed-size Opus frames, and inbound audio is decoded or resampled to the hardware rate. The
 * Opus encoder, decoder, frame accumulator and decoder stream key are shared state guarded by
 * privateVoiceOpus48Sync. privateVoiceHardwareSampleRate, set when the hardware starts, drives
 * every conversion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;
using System.IO.Compression;
using Microsoft.VisualBasic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.Wave;
using ObneBex.Services;
using Microsoft.Win32;
using System.Linq;
using System.Threading;
using System.Windows.Controls.Primitives;
using ObneBex.Services.Camera;
using ObneBex.Services.Identity;
using ObneBex.Services.Security;
using ObneBex.Services.UI;
using ObneBex.Services.Voice;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Clipboard = System.Windows.Clipboard;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using PaintEventArgs = System.Windows.Forms.PaintEventArgs;
using Point = System.Windows.Point;
using RichTextBox = Emoji.Wpf.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Threading.Timer;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        private readonly RightRailAccordionState rightRailAccordionState = new RightRailAccordionState();
        /// <summary>
        /// Created on first use by EnsureRightRailAccordionPresentationController.
        /// </summary>
        private RightRailAccordionPresentationController rightRailAccordionPresentationController;

        private void SetPrivateVoicePeerCodecCapability(string user, string codec)
        {
            // Names are cleaned before they are used as dictionary keys, so lookups in
            // ShouldUsePrivateVoiceOpus48 match.
            user = CleanUserDisplayName(user);
            if (string.IsNullOrWhiteSpace(user))
                return;

            // Anything other than a trimmed, case-insensitive "OPUS48" becomes "PCM16", including
            // null. For example, " opus48 " stores "OPUS48" and "AAC" stores "PCM16". A later
            // report for the same user overwrites the earlier one.
            string normalizedCodec = string.Equals((codec ?? string.Empty).Trim(), "OPUS48", StringComparison.OrdinalIgnoreCase)
                ? "OPUS48"
                : "PCM16";

            lock (privateVoiceOpus48Sync)
            {
                privateVoicePeerCodecByUser[user] = normalizedCodec;
            }

            AppLogger.Info("PRIVATE VOICE CODEC: " + user + " -> " + normalizedCodec);
        }

        /// <summary>
        /// Peers that never reported a codec default to PCM. The ordinal compare works because
        /// stored values are already normalized.
        /// </summary>
        private bool ShouldUsePrivateVoiceOpus48(string targetUser)
        {
            if (!IsPrivateVoiceOpus48LocallyEnabled())
                return false;

            targetUser = CleanUserDisplayName(targetUser);
            if (string.IsNullOrWhiteSpace(targetUser))
                return false;

            lock (privateVoiceOpus48Sync)
            {
                return privateVoicePeerCodecByUser.TryGetValue(targetUser, out string codec) &&
                    string.Equals(codec, "OPUS48", StringComparison.Ordinal);
            }
        }

        private int GetPrivateVoiceOpus48Bitrate()
        {
            int bitrate = 64000;

            string overrideValue = Environment.GetEnvironmentVariable("RCZ_PRIVATE_VOICE_OPUS_BITRATE");
            if (!string.IsNullOrWhiteSpace(overrideValue) && int.TryParse(overrideValue, out int configuredBitrate))
                bitrate = configuredBitrate;

            // The environment override is clamped to 32000–96000 bps. For example, 128000 becomes
            // 96000, and an unparsable value keeps the 64000 default.
            return Math.Max(32000, Math.Min(96000, bitrate));
        }

        private Concentus.IOpusEncoder EnsurePrivateVoiceOpus48Encoder()
        {
            // The encoder is created once under the lock, so the bitrate override is read only at
            // creation time.
            lock (privateVoiceOpus48Sync)
            {
                if (privateVoiceOpus48Encoder == null)
                {
                    privateVoiceOpus48Encoder = Concentus.OpusCodecFactory.CreateEncoder(
                        PrivateVoiceOpus48SampleRate,
                        1,
                        Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP,
                        null);

                    privateVoiceOpus48Encoder.Bitrate = GetPrivateVoiceOpus48Bitrate();
                    privateVoiceOpus48Encoder.Complexity = 10;
                    privateVoiceOpus48Encoder.UseVBR = true;
                    privateVoiceOpus48Encoder.UseConstrainedVBR = false;
                    // In-band FEC tuned for 10% expected loss adds redundancy for lost packets.
                    // DTX stays off, so frames keep flowing through silence.
                    privateVoiceOpus48Encoder.UseInbandFEC = true;
                    privateVoiceOpus48Encoder.PacketLossPercent = 10;
                    privateVoiceOpus48Encoder.UseDTX = false;
                    privateVoiceOpus48Encoder.SignalType = Concentus.Enums.OpusSignal.OPUS_SIGNAL_VOICE;

                    AppLogger.Info("PRIVATE VOICE OPUS48: encoder ready at " + privateVoiceOpus48Encoder.Bitrate + " bps, complexity 10, FEC ON.");
                }

                return privateVoiceOpus48Encoder;
            }
        }

        private Concentus.IOpusDecoder EnsurePrivateVoiceOpus48Decoder()
        {
            lock (privateVoiceOpus48Sync)
            {
                if (privateVoiceOpus48Decoder == null)
                {
                    privateVoiceOpus48Decoder = Concentus.OpusCodecFactory.CreateDecoder(
                        PrivateVoiceOpus48SampleRate,
                        1,
                        null);

                    AppLogger.Info("PRIVATE VOICE OPUS48: 48 kHz mono decoder ready.");
                }

                return privateVoiceOpus48Decoder;
            }
        }

        /// <summary>
        /// Clears any partial outbound frame and forgets the current decoder stream, so the next
        /// inbound packet resets the decoder. It runs after each hardware start so samples captured
        /// at an old rate are not mixed with new ones.
        /// </summary>
        private void ResetPrivateVoiceOpus48StreamState()
        {
            lock (privateVoiceOpus48Sync)
            {
                privateVoiceOpus48EncodeAccumulator.Clear();
                privateVoiceOpus48DecoderStream = string.Empty;
                privateVoiceOpus48LastDecodedSequence = -1;

                try { privateVoiceOpus48Encoder?.ResetState(); } catch (Exception ex) { AppLogger.Error("Resetting private Opus encoder failed.", ex); }
                try { privateVoiceOpus48Decoder?.ResetState(); } catch (Exception ex) { AppLogger.Error("Resetting private Opus decoder failed.", ex); }
            }
        }

        /// <summary>
        /// Tries the Opus sample rate when Opus is enabled locally, and otherwise uses voiceFormat.
        /// privateVoiceHardwareSampleRate is updated only after a start succeeds.
        /// </summary>
        private void StartPrivateVoiceHardwareWithBestFormat(
            string serverAddress,
            int serverPort,
            int inputDeviceNumber,
            int outputDeviceNumber,
            bool startMicrophone)
        {
            WaveFormat desiredFormat = IsPrivateVoiceOpus48LocallyEnabled()
                ? new WaveFormat(PrivateVoiceOpus48SampleRate, 16, 1)
                : voiceFormat;

            try
            {
                if (startMicrophone)
                    passivePrivateVoiceHardware.Start(serverAddress, serverPort, inputDeviceNumber, outputDeviceNumber, desiredFormat);
                else
                    passivePrivateVoiceHardware.StartReceiveOnly(serverAddress, serverPort, outputDeviceNumber, desiredFormat);

                privateVoiceHardwareSampleRate = desiredFormat.SampleRate;

                if (desiredFormat.SampleRate == PrivateVoiceOpus48SampleRate)
                    AppLogger.Info("PRIVATE VOICE OPUS48: hardware running at 48 kHz mono.");

                ResetPrivateVoiceOpus48StreamState();
            }
            catch (Exception hardwareEx)
            {
                // When the format that failed already has voiceFormat's rate there is no fallback,
                // so the original exception is rethrown. An exception from the fallback start
                // below also propagates.
                if (desiredFormat.SampleRate == voiceFormat.SampleRate)
                    throw;

                AppLogger.Warn("PRIVATE VOICE OPUS48: 48 kHz hardware format was unavailable. Falling back to proven 16 kHz hardware: " + hardwareEx.Message);

                if (startMicrophone)
                    passivePrivateVoiceHardware.Start(serverAddress, serverPort, inputDeviceNumber, outputDeviceNumber, voiceFormat);
                else
                    passivePrivateVoiceHardware.StartReceiveOnly(serverAddress, serverPort, outputDeviceNumber, voiceFormat);

                privateVoiceHardwareSampleRate = voiceFormat.SampleRate;
                ResetPrivateVoiceOpus48StreamState();
            }
        }

        private byte[] BuildPrivateVoiceOutboundPayload(string targetUser, byte[] adjustedAudio, out bool useOpus48)
        {
            // The codec choice is set before the null check, so callers learn it even when no
            // payload comes back. A null result means there is nothing to send yet.
            useOpus48 = ShouldUsePrivateVoiceOpus48(targetUser);

            if (adjustedAudio == null || adjustedAudio.Length < 2)
                return null;

            if (!useOpus48)
            {
                // The PCM path converts from the hardware rate to the legacy rate that PCM peers
                // expect.
                return ConvertPrivateVoicePcmRate(
                    adjustedAudio,
                    privateVoiceHardwareSampleRate,
                    PrivateVoiceLegacyPcmSampleRate);
            }

            try
            {
                short[] hardwareSamples = BytesToPrivateVoiceSamples(adjustedAudio);
                short[] samples48k = ResamplePrivateVoiceSamples(
                    hardwareSamples,
                    privateVoiceHardwareSampleRate,
                    PrivateVoiceOpus48SampleRate);

                lock (privateVoiceOpus48Sync)
                {
                    // Hardware buffers do not line up with Opus frame size, so samples build up
                    // here. At most one frame is encoded per call and any remainder waits for the
                    // next call. For example, gathering one and a half frames sends one packet and
                    // carries half a frame forward.
                    privateVoiceOpus48EncodeAccumulator.AddRange(samples48k);
                    if (privateVoiceOpus48EncodeAccumulator.Count < PrivateVoiceOpus48FrameSamples)
                        return null;

                    short[] primaryFrame = new short[PrivateVoiceOpus48FrameSamples];
                    privateVoiceOpus48EncodeAccumulator.CopyTo(0, primaryFrame, 0, PrivateVoiceOpus48FrameSamples);
                    privateVoiceOpus48EncodeAccumulator.RemoveRange(0, PrivateVoiceOpus48FrameSamples);

                    byte[] output = new byte[4000];
                    Concentus.IOpusEncoder encoder = EnsurePrivateVoiceOpus48Encoder();
                    int length = encoder.Encode(primaryFrame.AsSpan(), PrivateVoiceOpus48FrameSamples, output.AsSpan(), output.Length);
                    // A length outside 1–4000 is treated as failure. The accumulator is cleared
                    // and the encoder reset so the next frame starts clean.
                    if (length <= 0 || length > output.Length)
                    {
                        privateVoiceOpus48EncodeAccumulator.Clear();
                        try { encoder.ResetState(); } catch { }
                        return null;
                    }

                    byte[] result = new byte[length];
                    Buffer.BlockCopy(output, 0, result, 0, length);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Exceptions clear the same state under the lock, so a failed frame does not leave
                // partial samples behind.
                lock (privateVoiceOpus48Sync)
                {
                    privateVoiceOpus48EncodeAccumulator.Clear();
                    try { privateVoiceOpus48Encoder?.ResetState(); } catch { }
                }
                AppLogger.Error("PRIVATE VOICE OPUS48 encoding failed.", ex);
                return null;
            }
        }

        private byte[] DecodePrivateVoiceOpus48Payload(byte[] packet, int offset, int length, string streamKey, long sequence)
        {
            // The bounds are checked as offset > Length - length, which avoids the integer
            // overflow that offset + length could cause.
            if (packet == null || offset < 0 || length <= 0 || offset > packet.Length - length)
                return null;

            try
            {
                byte[] payload = new byte[length];
                Buffer.BlockCopy(packet, offset, payload, 0, length);

                lock (privateVoiceOpus48Sync)
                {
                    Concentus.IOpusDecoder decoder = EnsurePrivateVoiceOpus48Decoder();

                    // A new sender stream, compared without regard to case, resets the decoder so
                    // state left over from another stream does not distort this one.
                    if (!string.Equals(privateVoiceOpus48DecoderStream, streamKey, StringComparison.OrdinalIgnoreCase))
                    {
                        decoder.ResetState();
                        privateVoiceOpus48DecoderStream = streamKey;
                        privateVoiceOpus48LastDecodedSequence = -1;
                    }

                    short[] pcm = new short[PrivateVoiceOpus48FrameSamples];
                    int samples = decoder.Decode(payload.AsSpan(), pcm.AsSpan(), PrivateVoiceOpus48FrameSamples, false);
                    if (samples <= 0)
                        return null;

                    privateVoiceOpus48LastDecodedSequence = sequence;

                    // When the decoder returns fewer samples than a full frame, the buffer is
                    // trimmed so the zero padding is not played.
                    if (samples != pcm.Length)
                    {
                        short[] trimmed = new short[samples];
                        Array.Copy(pcm, trimmed, samples);
                        pcm = trimmed;
                    }

                    short[] devicePcm = ResamplePrivateVoiceSamples(
                        pcm,
                        PrivateVoiceOpus48SampleRate,
                        privateVoiceHardwareSampleRate);

                    return PrivateVoiceSamplesToBytes(devicePcm);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("PRIVATE VOICE OPUS48 decoding failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies the PCM slice out of the packet and resamples it from the legacy rate to the
        /// current hardware rate.
        /// </summary>
        private byte[] PreparePrivateVoiceLegacyPcmForPlayback(byte[] packet, int offset, int length)
        {
            if (packet == null || offset < 0 || length <= 0 || offset > packet.Length - length)
                return null;

            byte[] input = new byte[length];
            Buffer.BlockCopy(packet, offset, input, 0, length);

            return ConvertPrivateVoicePcmRate(
                input,
                PrivateVoiceLegacyPcmSampleRate,
                privateVoiceHardwareSampleRate);
        }

        private static byte[] ConvertPrivateVoicePcmRate(byte[] pcm, int inputRate, int outputRate)
        {
            if (pcm == null || pcm.Length < 2)
                return null;

            // Equal or invalid rates return a copy, so the caller never shares the input buffer.
            // This path keeps an odd trailing byte, which the resampling path drops.
            if (inputRate <= 0 || outputRate <= 0 || inputRate == outputRate)
            {
                byte[] copy = new byte[pcm.Length];
                Buffer.BlockCopy(pcm, 0, copy, 0, pcm.Length);
                return copy;
            }

            short[] input = BytesToPrivateVoiceSamples(pcm);
            short[] output = ResamplePrivateVoiceSamples(input, inputRate, outputRate);
            return PrivateVoiceSamplesToBytes(output);
        }

        /// <summary>
        /// Reads little-endian 16-bit samples, ignoring an odd last byte. For example, bytes
        /// 0x34,0x12 give 0x1234, and 0xFF,0xFF give -1.
        /// </summary>
        private static short[] BytesToPrivateVoiceSamples(byte[] pcm)
        {
            int sampleCount = pcm.Length / 2;
            short[] result = new short[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                int offset = i * 2;
                result[i] = (short)(pcm[offset] | (pcm[offset + 1] << 8));
            }
            return result;
        }

        private static byte[] PrivateVoiceSamplesToBytes(short[] samples)
        {
            // Returns null for empty input, unlike ResamplePrivateVoiceSamples, so a conversion
            // that ends with no samples yields null.
            if (samples == null || samples.Length == 0)
                return null;

            byte[] result = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                short sample = samples[i];
                result[i * 2] = (byte)(sample & 0xFF);
                result[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
            }
            return result;
        }

        /// <summary>
        /// Equal or invalid rates copy the input. Converting from the Opus rate to the legacy rate
        /// averages each group of three samples, for example 10 inputs give 3 outputs and the last
        /// sample is dropped. Every other pair of rates uses linear interpolation.
        /// </summary>
        private static short[] ResamplePrivateVoiceSamples(short[] input, int inputRate, int outputRate)
        {
            if (input == null || input.Length == 0)
                return new short[0];

            if (inputRate <= 0 || outputRate <= 0 || inputRate == outputRate)
            {
                short[] passthrough = new short[input.Length];
                Array.Copy(input, passthrough, input.Length);
                return passthrough;
            }

            if (inputRate == PrivateVoiceOpus48SampleRate && outputRate == PrivateVoiceLegacyPcmSampleRate)
            {
                int groupCount = input.Length / 3;
                if (groupCount <= 0)
                    return new short[0];

                short[] averaged = new short[groupCount];
                for (int i = 0; i < groupCount; i++)
                {
                    int start = i * 3;
                    // Summing in an int avoids short overflow, and integer division truncates
                    // toward zero.
                    int sum = input[start] + input[start + 1] + input[start + 2];
                    averaged[i] = (short)(sum / 3);
                }
                return averaged;
            }

            // For example, [0, 300] at 2000 Hz to 3000 Hz gives round(2 × 1.5) = 3 outputs with a
            // step of 0.667. Position 0 gives 0, position 0.667 gives 200, and position 1.333 is
            // past the last pair, so it yields 300.
            int outputLength = Math.Max(1, (int)Math.Round(input.Length * ((double)outputRate / inputRate)));
            short[] output = new short[outputLength];
            double ratio = (double)inputRate / outputRate;

            for (int i = 0; i < outputLength; i++)
            {
                double sourcePosition = i * ratio;
                int leftIndex = (int)Math.Floor(sourcePosition);
                // Positions at or beyond the last sample repeat that sample instead of reading
                // past the end of the array.
                if (leftIndex >= input.Length - 1)
                {
                    output[i] = input[input.Length - 1];
                    continue;
                }

                int rightIndex = leftIndex + 1;
                double fraction = sourcePosition - leftIndex;
                double value = input[leftIndex] + ((input[rightIndex] - input[leftIndex]) * fraction);
                // Clamping before the cast keeps an out-of-range value from wrapping around to the
                // opposite sign.
                if (value > short.MaxValue) value = short.MaxValue;
                if (value < short.MinValue) value = short.MinValue;
                output[i] = (short)Math.Round(value);
            }

            return output;
        }
    }
}

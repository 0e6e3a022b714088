using Concentus;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;


using System.Drawing;

using NAudio.Wave;
using WinFormsPaths = System.Windows.Forms.Application;
using Newtonsoft.Json;
using Emoji.Wpf;
using ObneBex.Windows.DesignerEditable;
using ObneBex.Voice;
using VoiceServices = ObneBex.Services.Voice;
namespace ObneBex
{
    /// <summary>
    /// Main client window for ObneBex.
    /// This part holds:
    /// - private chat voice
    /// - room chat (voice)
    /// - voice meters and buttons
    /// - friends action status
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Handles one captured room buffer. Most early exits set the room meter to 0, so the meter
        /// never keeps a level for audio that was not sent. The exception is the push-to-talk
        /// release path, which returns after queueing a forced release. Any exception is logged and
        /// also zeroes the meter.
        /// </summary>
        private void HandleRoomVoiceMicData(WaveInEventArgs e)
        {
            try
            {
                // A null event means there is no buffer to inspect at all, so the meter is cleared
                // straight away.
                if (e == null)
                {
                    SetVoiceMeter(0);
                    return;
                }

                // V34.5.2: Mic gate mute means no meter, no talking state, and no packets.
                // We clear the room mic signal directly instead of waiting for stale-age logic.

                if (!VoiceService.HasValidMicData(e.Buffer, e.BytesRecorded))
                {
                    SetVoiceMeter(0);
                    return;
                }

                // The client is only checked for presence here; the packet itself goes out through
                // sharedVoiceHardware further down.
                UdpClient client = voiceUdpClient;
                if (client == null || !voiceEnabled)
                {
                    SetVoiceMeter(0);
                    return;
                }

                // Mic volume is applied before any gating, and the scaled copy is what gets
                // metered, encrypted and sent. A null or empty result stops the buffer here.
                byte[] outgoingData = ApplyMicVolume(e.Buffer, e.BytesRecorded);

                if (outgoingData == null || outgoingData.Length == 0)
                {
                    SetVoiceMeter(0);
                    return;
                }

                // The transmit state is read once, so both flags below come from the same snapshot
                // even if another thread changes the state meanwhile.
                VoiceTransmitState transmitState = CurrentVoiceTransmitState;
                bool isRoomOpenMic =
                    transmitState == VoiceTransmitState.RoomOpenMic;
                bool isRoomPushToTalkTransmitting =
                    transmitState == VoiceTransmitState.RoomPushToTalkTransmitting;

                bool isRoomPushToTalkHeld =
                    pushToTalkHeld;

                // A press counts as real only when all four agree: the transmit state, the held
                // flag, the transmit gate and the physical input check. Because of
                // short-circuiting, IsRoomPushToTalkPhysicalInputDown runs only when the first
                // three are already true.
                bool pushToTalkPhysicalInputDown =
                    isRoomPushToTalkTransmitting
                    && isRoomPushToTalkHeld
                    && RoomPushToTalkTransmitGateOpen
                    && IsRoomPushToTalkPhysicalInputDown();

                // V34.5.7: ROOM PTT CUT OFF WATCHDOG.
                // If state, button-held flag, transmit gate, and physical input disagree, release immediately.
                if (isRoomPushToTalkTransmitting && !pushToTalkPhysicalInputDown)
                {
                    // The release is queued on the UI thread at Send priority and is skipped once
                    // the dispatcher is shutting down. The buffer is dropped, and the meter is
                    // left for the release path to handle.
                    if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ForceReleaseRoomPushToTalk("audio transmit gate detected physical release");
                        }), DispatcherPriority.Send);
                    }

                    return;
                }

                // Reached with the state neither RoomOpenMic nor RoomPushToTalkTransmitting, for
                // example a private voice state. Such buffers are dropped with the room meter at
                // zero.
                if (!isRoomOpenMic && !pushToTalkPhysicalInputDown)
                {
                    SetVoiceMeter(0);
                    return;
                }

                // The meter is updated before the credential checks. If one of them then fails,
                // the meter is set back to 0 on the same call.
                UpdateVoiceMeter(outgoingData, outgoingData.Length);

                // Counts only buffers that passed the gate. A voice join is re-sent on the 1st
                // buffer and then on every 50th (50, 100, 150 …), which acts as a periodic
                // presence refresh during transmission.
                voicePacketCounter++;

                if (voicePacketCounter == 1 || voicePacketCounter % 50 == 0)
                {
                    SendVoiceJoin(false);
                }

                // The talking light is set before encryption and sending, so it lights even when a
                // later step fails.
                MarkSelfTalking();

                string safeUsername =
                    CleanNetworkText(username);

                string safeRoom =
                    CleanNetworkText(roomName);

                string authToken =
                    CleanNetworkText(voiceAuthToken);

                // All three values are required in the header and for encryption. Any blank one
                // drops the buffer.
                if (string.IsNullOrWhiteSpace(safeUsername) ||
                    string.IsNullOrWhiteSpace(safeRoom) ||
                    string.IsNullOrWhiteSpace(authToken))
                {
                    SetVoiceMeter(0);
                    return;
                }

                // The session id is derived from the same auth token used for encryption. A blank
                // result means no packet can be built.
                string sessionId =
                    ObneBex.Services.Voice.VoicePacketCrypto.GetSessionId(authToken);

                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    SetVoiceMeter(0);
                    return;
                }

                // Interlocked.Increment gives each room packet a unique, increasing sequence
                // number even if capture callbacks overlap. The first packet after startup gets
                // the field's initial value plus one.
                long sequence =
                    Interlocked.Increment(ref voiceSequence);

                // Pipe-separated header: tag, user, room, session id, sequence. The sequence uses
                // the invariant culture so it formats the same on every machine. For example, user
                // "ann" in room "lobby" with sequence 7 gives "VAUD|ann|lobby|<session>|7".
                string headerText =
                    "VAUD|" +
                    safeUsername + "|" +
                    safeRoom + "|" +
                    sessionId + "|" +
                    sequence.ToString(CultureInfo.InvariantCulture);

                byte[] outgoingPacket;

                // The whole scaled buffer is encrypted under the auth token together with the
                // header text. outgoingPacket is used only when this returns true.
                bool encryptedOk =
                    ObneBex.Services.Voice.VoicePacketCrypto.TryEncryptPacket(
                        headerText,
                        outgoingData,
                        0,
                        outgoingData.Length,
                        authToken,
                        out outgoingPacket);

                if (!encryptedOk)
                {
                    SetVoiceMeter(0);
                    return;
                }

                // A failed send only zeroes the meter. It is not logged, and the packet counter
                // and sequence number stay consumed.
                bool sent =
                    sharedVoiceHardware.TrySend(outgoingPacket, outgoingPacket.Length);

                if (!sent)
                {
                    SetVoiceMeter(0);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandleRoomVoiceMicData failed.", ex);
                SetVoiceMeter(0);
            }
        }

        // V34.0.4: Private is less sensitive than room voice.
        // Main room keeps the existing meter, but private voice uses its own softer meter curve.
        private int CalculatePrivateVoiceMeterLevel(byte[] buffer, int bytesRecorded)
        {
            try
            {
                // At least two bytes are needed for one 16-bit sample, so a null buffer or a
                // 0/1-byte count reads as silence.
                if (buffer == null || bytesRecorded <= 1)
                {
                    return 0;
                }

                double sumSquares = 0;
                int sampleCount = 0;
                int peak = 0;

                // Reads little-endian signed 16-bit PCM. With an odd byte count the last byte is
                // skipped.
                for (int i = 0; i < bytesRecorded - 1; i += 2)
                {
                    short sample = (short)(buffer[i] | (buffer[i + 1] << 8));

                    // Taking the absolute value on an int avoids the overflow that short -32768
                    // would cause. That sample gives a peak of 32768, which normalises to exactly
                    // 1.0.
                    int absSample = Math.Abs((int)sample);

                    if (absSample > peak)
                    {
                        peak = absSample;
                    }

                    double normalized = sample / 32768.0;

                    sumSquares += normalized * normalized;
                    sampleCount++;
                }

                // An all-zero buffer has a peak of 0 and returns 0 without reaching the logarithm.
                if (sampleCount <= 0 || peak <= 0)
                {
                    return 0;
                }

                double rms = Math.Sqrt(sumSquares / sampleCount);

                // V34.0.7: Normal for your hardware.
                // Keep the fixed -48 dB zero floor, but restore the stronger response/gain
                // so normal speaking reaches the meter again.
                double db = 20.0 * Math.Log10(Math.Max(rms, 0.000001));

                // The peak is normalised to the same 0..1 scale as the RMS.
                double peakNormalized = peak / 32768.0;

                // Quiet gate: the buffer is treated as silent only when both the RMS is below -50
                // dB and the peak is under 0.03 of full scale (about 983 of 32768). A single loud
                // click above 0.03 still passes.
                if (db < -50.0 && peakNormalized < 0.03)
                {
                    return 0;
                }

                // Maps -48 dB to 0 and -6 dB to 1 across a 42 dB span. For example, RMS 0.1 is -20
                // dB, giving (−20 + 48) / 42 ≈ 0.667, which becomes 67 after rounding.
                double responseRaw = (db + 48.0) / 42.0;

                if (responseRaw < 0)
                {
                    responseRaw = 0;
                }

                if (responseRaw > 1)
                {
                    responseRaw = 1;
                }

                int responseLevel =
                    (int)Math.Round(responseRaw * 100.0);

                // The peak scales by 1.2 and is capped at 100. For example, a peak of 16384 (0.5)
                // gives 60, and a peak of about 0.84 or more already gives 100.
                int peakLevel =
                    (int)Math.Round(Math.Min(100.0, peakNormalized * 120.0));

                // The larger of the RMS and peak readings wins. With the two examples above, the
                // result is max(67, 60) = 67.
                int finalLevel =
                    Math.Max(responseLevel, peakLevel);

                if (finalLevel <= 0)
                {
                    return 0;
                }

                // Any nonzero result is raised to at least 2, so a faint but real signal stays
                // visible on the private meter.
                return Math.Max(2, Math.Min(100, finalLevel));
            }
            catch (Exception ex)
            {
                AppLogger.Error("CalculatePrivateVoiceMeterLevel failed.", ex);
                // If this calculation throws, the room meter curve is used as a fallback.
                return CalculateVoiceLevel(buffer, bytesRecorded);
            }
        }

        /// <summary>
        /// Handles one captured buffer for private voice. The checks run in order: enabled, buffer
        /// valid, volume, meter, permission, network client, credentials, payload, encryption,
        /// send. Each failure after the permission check writes its own status line to the private
        /// window. Exceptions are only logged, and the meters keep their last values.
        /// </summary>
        private void HandlePrivateVoiceMicData(WaveInEventArgs e)
        {
            try
            {
                // When private voice is off, both meters are zeroed but the windows are not
                // refreshed, unlike the later early exits.
                if (!privateVoiceEnabled)
                {
                    SetVoiceMeter(0);
                    SetPrivateLocalVoiceMeter(0);
                    return;
                }

                if (e == null)
                {
                    SetVoiceMeter(0);
                    SetPrivateLocalVoiceMeter(0);
                    UpdatePrivateVoiceWindowState();
                    return;
                }

                // A rejected buffer clears both meters and re-syncs the private windows' state.
                if (!VoiceService.HasValidMicData(e.Buffer, e.BytesRecorded))
                {
                    SetVoiceMeter(0);
                    SetPrivateLocalVoiceMeter(0);
                    UpdatePrivateVoiceWindowState();
                    return;
                }

                // Two gain stages apply in series: the general mic volume first, then the
                // private-chat-only volume.
                byte[] outgoingData =
                    ApplyMicVolume(e.Buffer, e.BytesRecorded);

                outgoingData =
                    ApplyPrivateChatMicVolume(outgoingData);

                // At this point only the private meter is cleared; the room meter is left as it
                // was.
                if (outgoingData == null || outgoingData.Length == 0)
                {
                    SetPrivateLocalVoiceMeter(0);
                    UpdatePrivateVoiceWindowState();
                    return;
                }

                // The level comes from the fully adjusted data, so the private meter reflects what
                // would actually be sent.
                int privateMeterLevel =
                    CalculatePrivateVoiceMeterLevel(
                        outgoingData,
                        outgoingData.Length);

                // The capture signal is recorded before the permission check, so it registers even
                // when the user is not allowed to transmit.
                MarkDedicatedPrivateVoiceMicSignal(privateMeterLevel);

                VoiceTransmitState transmitState =
                    CurrentVoiceTransmitState;

                // Transmission is allowed when either the local flags (hands-free or push-to-talk
                // held) or the shared transmit state says private hands-free or private
                // push-to-talk. Any one of the four is enough once private voice is enabled.
                bool privateMicAllowed =
                    privateVoiceEnabled &&
                    (
                        privateHandsFreeEnabled ||
                        privatePushToTalkHeld ||
                        transmitState == VoiceTransmitState.PrivateHandsFree ||
                        transmitState == VoiceTransmitState.PrivatePushToTalkTransmitting
                    );

                // Not allowed: both meters show 0 and the window shows the idle prompt.
                if (!privateMicAllowed)
                {
                    SetVoiceMeter(0);
                    SetPrivateLocalVoiceMeter(0);

                    PrivateChatRuntimeWindow idleWindow =
                        ResolvePrivateVoiceMeterWindow();

                    if (idleWindow != null)
                    {
                        idleWindow.SetPrivateVoiceTransportStatus(
                            "PRIVATE VOICE: READY / HOLD PTT",
                            false);
                    }

                    return;
                }

                SetPrivateLocalVoiceMeter(privateMeterLevel);

                // Silence does not stop the send path. The status line is updated and the buffer
                // continues towards encoding and sending.
                if (privateMeterLevel <= 0)
                {
                    PrivateChatRuntimeWindow silenceWindow =
                        ResolvePrivateVoiceMeterWindow();

                    if (silenceWindow != null)
                    {
                        silenceWindow.SetPrivateVoiceTransportStatus(
                            "PRIVATE VOICE: MIC CAPTURE OK / SILENCE",
                            true);
                    }
                }
                    

                // Private voice sends through its own hardware object and client, separate from
                // the room's voiceUdpClient.
                UdpClient client =
                    passivePrivateVoiceHardware.UdpClient;

                if (client == null || !privateVoiceEnabled)
                {
                    PrivateChatRuntimeWindow noPrivateClientWindow =
                        ResolvePrivateVoiceMeterWindow();

                    if (noPrivateClientWindow != null)
                    {
                        noPrivateClientWindow.SetPrivateVoiceTransportStatus(
                            "PRIVATE VOICE: MIC OK / NETWORK OFF",
                            true);
                    }

                    UpdatePrivateVoiceWindowState();
                    return;
                }

                // Uses its own counter with the same cadence as room voice: a private join is
                // re-sent on the 1st buffer and on every 50th.
                privateVoicePacketCounter++;

                if (privateVoicePacketCounter == 1 || privateVoicePacketCounter % 50 == 0)
                {
                    SendPrivateVoiceJoin(false);
                }

                // Keep normal room voice meter lower so private voice looks clean.
                SetVoiceMeter(0);

                string safeUsername =
                    CleanNetworkText(username);

                // The target comes from the coordinator's active window and target user, passed
                // through both helpers. A blank result blocks the send and is reported below as
                // auth waiting.
                string safePrivateTarget =
                    // V95: Fix private voice routing hole by validating target before send path.
                    CleanPrivateVoiceNetworkTargetV95(
                        GetPrivateVoiceNetworkTargetV92(
                            privateVoiceTargetCoordinator.ActiveWindow,
                            privateVoiceTargetCoordinator.TargetUser));

                string safeRoom =
                    CleanNetworkText(roomName);

                string authToken =
                    CleanNetworkText(voiceAuthToken);

                // Any blank user, target, room or token gives the same "AUTH WAITING" status.
                if (string.IsNullOrWhiteSpace(safeUsername) ||
                    string.IsNullOrWhiteSpace(safePrivateTarget) ||
                    string.IsNullOrWhiteSpace(safeRoom) ||
                    string.IsNullOrWhiteSpace(authToken))
                {
                    PrivateChatRuntimeWindow authWaitWindow =
                        ResolvePrivateVoiceMeterWindow();

                    if (authWaitWindow != null)
                    {
                        authWaitWindow.SetPrivateVoiceTransportStatus(
                            "PRIVATE VOICE: MIC OK / AUTH WAITING",
                            true);
                    }

                    UpdatePrivateVoiceWindowState();
                    return;
                }

                // The session id is derived from the auth token, exactly as on the room path.
                string sessionId =
                    ObneBex.Services.Voice.VoicePacketCrypto.GetSessionId(authToken);

                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    PrivateChatRuntimeWindow sessionWaitWindow =
                        ResolvePrivateVoiceMeterWindow();

                    if (sessionWaitWindow != null)
                    {
                        sessionWaitWindow.SetPrivateVoiceTransportStatus(
                            "PRIVATE VOICE: MIC OK / SESSION WAITING",
                            true);
                    }

                    UpdatePrivateVoiceWindowState();
                    return;
                }

                // V34.6.6x: Prefer Opus for private voice, but keep PCM fallback when Opus init fails.
                bool sentOpusPacket;

                // Returns either an Opus frame or PCM and reports which one through the out flag.
                // The flag decides the header suffix below.
                byte[] codecPayload =
                    BuildPrivateVoiceOutboundPayload(
                        safePrivateTarget,
                        outgoingData,
                        out sentOpusPacket);

                // Null means the Opus accumulator does not hold a whole frame yet.
                if (codecPayload == null)
                    return;

                // The sequence comes from the private session state, not the room's voiceSequence.
                // It is only taken once a payload exists, so buffers still accumulating for Opus
                // do not use up numbers.
                long packetSequence =
                    privateVoiceSessionState.NextPacketSequence();

                // Same layout as the room header, with the target inserted after the user, plus an
                // "|OPUS48" suffix only when the payload is Opus. A receiver can therefore tell
                // Opus from PCM by the field count.
                string headerText =
                    "VPAUD|" +
                    safeUsername + "|" +
                    safePrivateTarget + "|" +
                    safeRoom + "|" +
                    sessionId + "|" +
                    packetSequence.ToString() +
                    (sentOpusPacket ? "|OPUS48" : string.Empty);

                byte[] outgoingPacket;

                // The codec payload, not the raw PCM, is what gets encrypted under the auth token.
                bool encryptedOk =
                    ObneBex.Services.Voice.VoicePacketCrypto.TryEncryptPacket(
                        headerText,
                        codecPayload,
                        0,
                        codecPayload.Length,
                        authToken,
                        out outgoingPacket);

                if (!encryptedOk)
                {
                    PrivateChatRuntimeWindow encryptFailedWindow =
                        ResolvePrivateVoiceMeterWindow();

                    if (encryptFailedWindow != null)
                    {
                        encryptFailedWindow.SetPrivateVoiceTransportStatus(
                            "PRIVATE VOICE: MIC OK / ENCRYPTION BLOCKED",
                            true);
                    }

                    UpdatePrivateVoiceWindowState();
                    return;
                }

                // The send goes through the same hardware object whose client was checked above.
                bool sent =
                    passivePrivateVoiceHardware.TrySend(
                        outgoingPacket,
                        outgoingPacket.Length);

                if (!sent)
                {
                    PrivateChatRuntimeWindow sendFailedWindow =
                        ResolvePrivateVoiceMeterWindow();

                    if (sendFailedWindow != null)
                    {
                        sendFailedWindow.SetPrivateVoiceTransportStatus(
                            "PRIVATE VOICE: MIC OK / TX BLOCKED",
                            true);
                    }

                    UpdatePrivateVoiceWindowState();
                    return;
                }

                // Sent audio is recorded only after a successful send, and the window then
                // switches to "TRANSMITTING".
                MarkDedicatedPrivateVoiceAudioSent();

                PrivateChatRuntimeWindow txWindow =
                    ResolvePrivateVoiceMeterWindow();

                if (txWindow != null)
                {
                    txWindow.SetPrivateVoiceTransportStatus(
                        "PRIVATE VOICE: TRANSMITTING",
                        false);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("HandlePrivateVoiceMicData failed.", ex);
            }
        }

        /// <summary>
        /// Returns a new array of exactly length bytes and never writes to the input buffer. The
        /// input's offset is dropped, so the result always starts at index 0.
        /// </summary>
        private byte[] ApplySpeakerVolume(byte[] buffer, int offset, int length)
        {
            byte[] adjustedData =
                new byte[length];

            try
            {
                // A multiplier within 0.0001 of 1.0 is treated as unity gain, and the bytes are
                // copied without per-sample work.
                if (Math.Abs(speakerVolumeMultiplier - 1.0) < 0.0001)
                {
                    Buffer.BlockCopy(
                        buffer,
                        offset,
                        adjustedData,
                        0,
                        length);

                    return adjustedData;
                }

                int outputIndex = 0;

                // Steps through whole 16-bit samples. If length is odd, the final output byte
                // keeps the array's default 0.
                for (int i = offset; i < offset + length - 1; i += 2)
                {
                    short sample =
                        (short)(buffer[i] | (buffer[i + 1] << 8));

                    // Scaled in double and then clamped. For example, a multiplier of 2.0 turns
                    // sample 20000 into 40000, which is clamped to 32767 instead of wrapping to a
                    // negative value.
                    double boosted =
                        sample * speakerVolumeMultiplier;

                    if (boosted > short.MaxValue)
                    {
                        boosted = short.MaxValue;
                    }

                    if (boosted < short.MinValue)
                    {
                        boosted = short.MinValue;
                    }

                    short adjustedSample =
                        (short)boosted;

                    // Written back little-endian, low byte first, matching how the sample was
                    // read.
                    adjustedData[outputIndex] =
                        (byte)(adjustedSample & 0xff);

                    adjustedData[outputIndex + 1] =
                        (byte)((adjustedSample >> 8) & 0xff);

                    outputIndex += 2;
                }
            }
            catch (Exception ex)
            {
                // On any exception the unscaled input is copied instead, so playback continues at
                // the original volume.
                AppLogger.Error("ApplySpeakerVolume failed.", ex);

                Buffer.BlockCopy(
                    buffer,
                    offset,
                    adjustedData,
                    0,
                    length);
            }

            return adjustedData;
        }

        /// <summary>
        /// Room meter curve: plain RMS over 16-bit little-endian samples, times 350, truncated and
        /// clamped to 0..100. For example, RMS 0.1 gives 35, and any RMS of about 0.286 or more
        /// reads as 100.
        /// </summary>
        private int CalculateVoiceLevel(byte[] buffer, int bytesRecorded)
        {
            try
            {
                // A count of exactly 1 passes this check, but the loop then reads no sample and
                // the result is 0 through the sampleCount check.
                if (buffer == null || bytesRecorded <= 0)
                {
                    return 0;
                }

                double sumSquares = 0;
                int sampleCount = 0;

                for (int i = 0; i < bytesRecorded - 1; i += 2)
                {
                    short sample =
                        (short)(buffer[i] | (buffer[i + 1] << 8));

                    double normalized =
                        sample / 32768.0;

                    sumSquares += normalized * normalized;
                    sampleCount++;
                }

                if (sampleCount == 0)
                {
                    return 0;
                }

                double rms =
                    Math.Sqrt(sumSquares / sampleCount);

                // Truncation rather than rounding means an RMS below 1/350 (about 0.0029) shows 0.
                int level =
                    (int)(rms * 350.0);

                if (level < 0)
                {
                    level = 0;
                }

                if (level > 100)
                {
                    level = 100;
                }

                return level;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CalculateVoiceLevel failed.", ex);
                return 0;
            }
        }

        /// <summary>
        /// The timestamp is refreshed only for nonzero levels, so it keeps the local time of the
        /// last audible outgoing buffer rather than the last buffer processed.
        /// </summary>
        private void UpdateVoiceMeter(byte[] buffer, int bytesRecorded)
        {
            try
            {
                int level =
                    CalculateVoiceLevel(buffer, bytesRecorded);


                if (level > 0)
                {
                    lastOutgoingVoiceLevelTime =
                        DateTime.Now;
                }

                SetVoiceMeter(level);
            }
            catch (Exception ex)
            {
                AppLogger.Error("UpdateVoiceMeter failed.", ex);

                SetVoiceMeter(0);
            }
        }

        // V34.6.6x: ONE METER UPDATE GATE.
        // Called from real microphone packets only. No fake silence loop.
        // Limits UI meter updates to about 18/sec and sends final 0 once after talking stops.
        private static bool TryBeginMeterUiUpdate(
            ref long lastUpdateTicks,
            ref int lastRequestedLevel,
            int level)
        {
            // Stores the new level atomically and gets back the previous one for this meter. This
            // is how a drop from speech to silence is detected.
            int previousRequestedLevel =
                Interlocked.Exchange(
                    ref lastRequestedLevel,
                    level);

            long nowTicks =
                Stopwatch.GetTimestamp();

            // Minimum spacing between UI updates: 0.056 s, which is about 18 per second.
            long updateTicks =
                (long)(Stopwatch.Frequency * 0.056);

            // Repeated zeros are dropped unless 0.75 s has passed since the last UI update. This
            // lets a zero through at most about every 0.75 s as a keep-alive, while a stamp of 0
            // (never updated) lets it through at once.
            if (level == 0 && previousRequestedLevel == 0)
            {
                long lastUiUpdate = Interlocked.Read(ref lastUpdateTicks);
                long keepAliveTicks = (long)(Stopwatch.Frequency * 0.75);

                if (lastUiUpdate != 0 && (nowTicks - lastUiUpdate) < keepAliveTicks)
                {
                    return false;
                }
            }

            while (true)
            {
                long observedLastUpdate =
                    Interlocked.Read(ref lastUpdateTicks);

                // The first zero after a nonzero level skips the 56 ms throttle, so the meter
                // drops the moment talking stops.
                bool isFinalZeroTransition =
                    level == 0 && previousRequestedLevel != 0;

                // For example, with the last update 30 ms ago and level 40 this returns false. At
                // 60 ms it falls through to claim the slot.
                if (!isFinalZeroTransition &&
                    observedLastUpdate != 0 &&
                    (nowTicks - observedLastUpdate) < updateTicks)
                {
                    return false;
                }

                // Compare-and-swap claims the update slot. If another thread moved the stamp
                // first, the loop re-reads it and re-checks the interval, so only one of them wins
                // that window.
                if (Interlocked.CompareExchange(
                    ref lastUpdateTicks,
                    nowTicks,
                    observedLastUpdate) == observedLastUpdate)
                {
                    return true;
                }
            }
        }

        // V34.6.6x: MAIN MIC METER FILL RENDERER.
        // This replaces reliance on ScaleTransform loops on every audio frame.
        // Main VU: pink feels smoother, red stays sharper or shows clipping.
        private static void SetMainVoiceMeterFillWidth(Border track, Border fill, int level)
        {
            // Without a fill element there is nothing to size.
            if (fill == null)
            {
                return;
            }

            // Zero level or a missing track collapses the fill. Any running Width animation is
            // removed first; otherwise the animated value would override the 0.
            if (level <= 0 || track == null)
            {
                if (double.IsNaN(fill.Width) || fill.Width != 0)
                {
                    fill.BeginAnimation(FrameworkElement.WidthProperty, null);
                    fill.Width = 0;
                }

                return;
            }

            // The usable width is the track's rendered width minus its borders and padding and the
            // fill's own margins. For example, a 200-wide track with 1+1 border, 2+2 padding and
            // no margin leaves 194, so level 50 gives 97.
            double availableWidth = track.ActualWidth;
            availableWidth -= track.BorderThickness.Left + track.BorderThickness.Right;
            availableWidth -= track.Padding.Left + track.Padding.Right;
            availableWidth -= fill.Margin.Left + fill.Margin.Right;

            // Before layout, ActualWidth is 0, which lands here and keeps the fill at 0 instead of
            // setting a negative or invalid width.
            if (double.IsNaN(availableWidth) || double.IsInfinity(availableWidth) || availableWidth <= 0)
            {
                if (fill.Width != 0)
                {
                    fill.Width = 0;
                }

                return;
            }

            double safeLevel = Math.Max(0, Math.Min(100, level));
            double normalizedLevel = safeLevel / 100.0;
            double targetWidth = Math.Max(0, availableWidth * normalizedLevel);

            // Changes of 0.25 or less are skipped to avoid needless layout passes. A NaN (auto)
            // width is always replaced.
            if (double.IsNaN(fill.Width) || Math.Abs(fill.Width - targetWidth) > 0.25)
            {
                fill.Width = targetWidth;
            }
        }

        /// <summary>
        /// Room mic meter setter, callable from capture threads. The level is clamped and stored in
        /// currentMicLevelPercent even when the UI update is throttled, so that field always holds
        /// the latest requested level.
        /// </summary>
        private void SetVoiceMeter(int level)
        {
            try
            {
                if (level < 0)
                {
                    level = 0;
                }

                if (level > 100)
                {
                    level = 100;
                }

                // V34.6.6x: ABSOLUTE ZERO ENFORCEMENT.
                // Silence wins over meter smoothing, animation layers, or stale UI state.
                int finalLevel = level;

                currentMicLevelPercent =
                    finalLevel;

                // Uses the room mic meter's own tick and last-level fields, so its throttling is
                // independent of the other three meters.
                if (!TryBeginMeterUiUpdate(
                    ref lastMicMeterUiUpdateTicks,
                    ref lastMicMeterRequestedLevel,
                    finalLevel))
                {
                    return;
                }

                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                // Runs at Background priority on the UI thread. finalLevel is captured by the
                // closure, so the text and fill show the same value.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (VoiceLevelText != null)
                    {
                        VoiceLevelText.Text =
                            finalLevel + "%";
                    }

                    SetMainVoiceMeterFillWidth(VoiceLevelBar, VoiceLevelFill, finalLevel);
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetVoiceMeter failed.", ex);
            }
        }

        /// <summary>
        /// Incoming room meter setter. It follows the same clamp, store, throttle and dispatch
        /// steps as SetVoiceMeter, with its own fields and controls.
        /// </summary>
        private void SetIncomingVoiceMeter(int level)
        {
            try
            {
                if (level < 0)
                {
                    level = 0;
                }

                if (level > 100)
                {
                    level = 100;
                }

                // V34.6.6x: ABSOLUTE ZERO ENFORCEMENT FOR INCOMING METER.
                int finalLevel = level;

                currentIncomingLevelPercent =
                    finalLevel;

                if (!TryBeginMeterUiUpdate(
                    ref lastIncomingMeterUiUpdateTicks,
                    ref lastIncomingMeterRequestedLevel,
                    finalLevel))
                {
                    return;
                }

                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IncomingVoiceLevelText != null)
                    {
                        IncomingVoiceLevelText.Text =
                            finalLevel + "%";
                    }

                    SetMainVoiceMeterFillWidth(IncomingVoiceLevelBar, IncomingVoiceLevelFill, finalLevel);
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetIncomingVoiceMeter failed.", ex);
            }
        }

        /// <summary>
        /// Everything runs inside one UI-thread action at default priority, including recording
        /// that private audio was received, which happens even when no window is found.
        /// </summary>
        private void ShowPrivateVoiceReceiving(string senderName)
        {
            try
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MarkDedicatedPrivateVoiceAudioReceived();

                    PrivateChatRuntimeWindow w =
                        GetEffectivePrivateVoiceReceiveWindow();

                    if (w != null)
                    {
                        // With local private voice on, the full state is rewritten with the
                        // current hands-free and push-to-talk flags. Otherwise only the receive
                        // status line changes.
                        bool localPrivateVoiceActive =
                            privateVoiceEnabled;

                        if (localPrivateVoiceActive)
                        {
                            w.SetPrivateVoiceState(
                                true,
                                privateHandsFreeEnabled,
                                privatePushToTalkHeld,
                                "PRIVATE VOICE: RECEIVING " + senderName);
                        }
                        else
                        {
                            w.SetPrivateVoiceReceiveStatus(
                                "PRIVATE VOICE: RECEIVING " + senderName);
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowPrivateVoiceReceiving failed.", ex);
            }
        }


        /// <summary>
        /// A single indirection used by all private meters and status lines. Each call asks afresh
        /// which window receives private voice.
        /// </summary>
        private PrivateChatRuntimeWindow ResolvePrivateVoiceMeterWindow()
        {
            return GetEffectivePrivateVoiceReceiveWindow();
        }

        /// <summary>
        /// Private incoming meter. It does not update currentIncomingLevelPercent and never touches
        /// the room controls.
        /// </summary>
        private void SetPrivateIncomingVoiceMeter(int level)
        {
            try
            {
                int safeLevel =
                    Math.Max(0, Math.Min(100, level));

                // A square-root curve lifts quiet levels: 25 becomes 50, 4 becomes 20 and 1
                // becomes 10. Any nonzero result is at least 2, and 0 stays 0.
                int finalLevel =
                    safeLevel <= 0
                        ? 0
                        : Math.Min(100, Math.Max(2, (int)Math.Round(Math.Sqrt(safeLevel / 100.0) * 100.0)));

                if (!TryBeginMeterUiUpdate(
                    ref lastPrivateIncomingMeterUiUpdateTicks,
                    ref lastPrivateIncomingMeterRequestedLevel,
                    finalLevel))
                {
                    return;
                }

                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                // V34.6.6x: Private chat owns its own VU. Do not touch main room metering.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    PrivateChatRuntimeWindow w = ResolvePrivateVoiceMeterWindow();

                    if (w != null)
                    {
                        w.SetPrivateIncomingVoiceMeter(finalLevel);
                    }
                }), DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrivateIncomingVoiceMeter failed.", ex);
            }
        }


        /// <summary>
        /// Private mic meter. The level is forced to 0 unless private voice is enabled and one of
        /// the hands-free or push-to-talk flags or states holds.
        /// </summary>
        private void SetPrivateLocalVoiceMeter(int level)
        {
            try
            {
                VoiceTransmitState currentState =
                    CurrentVoiceTransmitState;

                bool privateMeterActive =
                    privateVoiceEnabled &&
                    (
                        privateHandsFreeEnabled ||
                        privatePushToTalkHeld ||
                        currentState == VoiceTransmitState.PrivateHandsFree ||
                        currentState == VoiceTransmitState.PrivatePushToTalkTransmitting
                    );

                int finalLevel =
                    privateMeterActive
                        ? Math.Max(0, Math.Min(100, level))
                        : 0;

                if (!TryBeginMeterUiUpdate(
                    ref lastPrivateMicMeterUiUpdateTicks,
                    ref lastPrivateMicMeterRequestedLevel,
                    finalLevel))
                {
                    return;
                }

                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                // V34.6.6x: Private chat owns its own MIC VU. Do not feed main room transmitter meter here.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    PrivateChatRuntimeWindow w =
                        ResolvePrivateVoiceMeterWindow();

                    if (w != null)
                    {
                        // The gate is checked again on the UI thread because the flags can change
                        // between queueing and running. Without this, a late action could show a
                        // level after the user stopped transmitting.
                        VoiceTransmitState currentUiState =
                            CurrentVoiceTransmitState;

                        bool currentUiPrivateMeterActive =
                            privateVoiceEnabled &&
                            (
                                privateHandsFreeEnabled ||
                                privatePushToTalkHeld ||
                                currentUiState == VoiceTransmitState.PrivateHandsFree ||
                                currentUiState == VoiceTransmitState.PrivatePushToTalkTransmitting
                            );

                        int panelLevel =
                            currentUiPrivateMeterActive
                                ? finalLevel
                                : 0;

                        w.SetPrivateVoiceMeter(panelLevel);
                    }
                }), DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrivateLocalVoiceMeter failed.", ex);
            }
        }

        /// <summary>
        /// Updates the private mic meter (which has its own throttling and error handling), then
        /// queues a "TALKING" state at Background priority. The state change only applies while
        /// private voice is still enabled when the action runs.
        /// </summary>
        private void SetPrivateLocalVoiceTalking(int level)
        {
            SetPrivateLocalVoiceMeter(level);

            try
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    PrivateChatRuntimeWindow w = ResolvePrivateVoiceMeterWindow();

                    if (w != null &&
                        privateVoiceEnabled)
                    {
                        w.SetPrivateVoiceState(
                            true,
                            privateHandsFreeEnabled,
                            privatePushToTalkHeld,
                            "PRIVATE VOICE: TALKING");
                    }
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrivateLocalVoiceTalking failed.", ex);
            }
        }

        /// <summary>
        /// Marks a user as currently talking.
        /// This uses the same room talking helper used by local/incoming room voice.
        /// </summary>
        private void MarkUserTalking(string senderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(senderName))
                {
                    return;
                }

                if (Dispatcher.HasShutdownStarted ||
                    Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                // Name cleaning and all dictionary and text updates happen on the UI thread, so
                // talkingUsers and currentTalkingName are only changed there.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // V34.4.5: Use clean display names for talking lights and stamps.
                    string safeSenderName = CleanUserDisplayName(senderName);
                    // Despite its name, wasTalking is true when the name was not yet in
                    // talkingUsers, meaning the user has just started talking. Only that case
                    // triggers the costlier user list refresh.
                    bool wasTalking = !talkingUsers.ContainsKey(safeSenderName);
                    // Compared case-insensitively with the current talker, so the "now talking"
                    // text is rewritten only when the speaker changes.
                    bool changedNowTalking = !string.Equals(currentTalkingName, safeSenderName, StringComparison.OrdinalIgnoreCase);
                    // The timestamp is refreshed on every call, while the user keeps talking.
                    talkingUsers[safeSenderName] =
                        DateTime.Now;
                    currentTalkingName =
                        safeSenderName;
                    currentTalkingTime =
                        DateTime.Now;
                    if (changedNowTalking)
                    {
                        UpdateNowTalkingText(safeSenderName);
                    }
                    if (wasTalking)
                    {
                        RefreshUserListDisplay();
                    }
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Error("MarkUserTalking failed.", ex);
            }
        }

        /// <summary>
        /// Marks the local user as currently talking.
        ///
        /// V34.7.1: We now record the exact local username in
        /// talkingUsers, so the user's own orange talking light
        /// is marked exactly like remote users.
        ///
        /// currentTalkingName stays as "You" for the yellow
        /// right speaker bar, so the visible UI behavior is
        /// unchanged.
        /// </summary>
        private void MarkSelfTalking()
        {
            try
            {
                if (Dispatcher.HasShutdownStarted ||
                    Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // V34.4.5: Local username uses the shared clean display helper.
                    string safeSelfName = CleanUserDisplayName(username);
                    // If the cleaned local name is blank, nothing is recorded in talkingUsers and
                    // the list is not refreshed, but "You" is still shown.
                    bool wasTalking = false;

                    if (!string.IsNullOrWhiteSpace(safeSelfName))
                    {
                        wasTalking = !talkingUsers.ContainsKey(safeSelfName);
                        talkingUsers[safeSelfName] = DateTime.Now;
                    }
                    currentTalkingName = "You";
                    currentTalkingTime = DateTime.Now;
                    // Unlike MarkUserTalking, the text is rewritten on every call, even when "You"
                    // was already the current talker.
                    UpdateNowTalkingText("You");
                    if (wasTalking)
                    {
                        RefreshUserListDisplay();
                    }
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Error("MarkSelfTalking failed.", ex);
            }
        }

        /// <summary>
        /// Updates open private chat windows when HAND or PTT
        /// state changes.
        /// </summary>
        private void UpdatePrivateVoiceWindowState()
        {
            try
            {
                // Calls from other threads re-queue this method on the UI thread at Background
                // priority, unless shutdown has begun, and return at once.
                if (!Dispatcher.CheckAccess())
                {
                    if (!Dispatcher.HasShutdownStarted &&
                        !Dispatcher.HasShutdownFinished)
                    {
                        Dispatcher.BeginInvoke(
                            new Action(UpdatePrivateVoiceWindowState),
                            DispatcherPriority.Background);
                    }

                    return;
                }

                // If a window exists for the coordinator's current target, it is bound to the
                // target again, so the coordinator follows a window that was reopened for the same
                // user.
                string safePrivateTarget =
                    privateVoiceTargetCoordinator.TargetUser;

                PrivateChatRuntimeWindow fallbackWindow =
                    GetPrivateVoiceWindowForTarget(
                        safePrivateTarget);

                if (fallbackWindow != null)
                {
                    privateVoiceTargetCoordinator.SetTarget(
                        safePrivateTarget,
                        fallbackWindow);
                }

                // Goes through every open private chat window. Only the one whose key matches the
                // target case-insensitively, with private voice enabled, stays on. The others are
                // turned off and both of their meters are zeroed.
                foreach (KeyValuePair<string, PrivateChatRuntimeWindow> kvp in privateChatWindows)
                {
                    PrivateChatRuntimeWindow w =
                        kvp.Value;

                    if (w == null)
                    {
                        continue;
                    }

                    bool isTarget =
                        privateVoiceEnabled &&
                        !string.IsNullOrWhiteSpace(safePrivateTarget) &&
                        string.Equals(
                            kvp.Key,
                            safePrivateTarget,
                            StringComparison.OrdinalIgnoreCase);

                    if (!isTarget)
                    {
                        w.SetPrivateVoiceState(
                            false,
                            false,
                            false,
                            "PRIVATE VOICE: OFF");

                        w.SetPrivateVoiceMeter(0);
                        w.SetPrivateIncomingVoiceMeter(0);

                        continue;
                    }

                    // Hands-free takes precedence over a held push-to-talk, which takes precedence
                    // over the idle "READY" state.
                    if (privateHandsFreeEnabled)
                    {
                        w.SetPrivateVoiceState(
                            true,
                            true,
                            false,
                            "PRIVATE VOICE: HANDS FREE");
                    }
                    else if (privatePushToTalkHeld)
                    {
                        w.SetPrivateVoiceState(
                            true,
                            false,
                            true,
                            "PRIVATE VOICE: TALKING");
                    }
                    else
                    {
                        w.SetPrivateVoiceState(
                            true,
                            false,
                            false,
                            "PRIVATE VOICE: READY / HOLD PTT");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "UpdatePrivateVoiceWindowState failed.",
                    ex);
            }
        }

        /// <summary>
        /// Sets controls directly, so it has to run on the UI thread. Every control is null-checked
        /// and skipped when absent.
        /// </summary>
        private void UpdateVoiceButtons()
        {
            bool ready = IsRoomSessionReadyForFeatures();

            if (VoiceToggleButton != null)
            {
                // The button text names the action a click will take, so an enabled voice shows
                // "VOICE OFF".
                if (voiceEnabled)
                {
                    VoiceToggleButton.Content = "VOICE OFF";
                }
                else
                {
                    VoiceToggleButton.Content = "VOICE ON";
                }
            }

            if (OpenMicCheckBox != null)
            {
                // Open mic can only be changed while the room session is ready and private voice
                // is off.
                OpenMicCheckBox.IsEnabled =
                    ready && !privateVoiceEnabled;

                // The handlers are detached while the box is synced to openMicEnabled, so the
                // programmatic change does not run the check handlers. The finally block
                // reattaches them even if the assignment throws.
                if (OpenMicCheckBox.IsChecked.GetValueOrDefault() != openMicEnabled)
                {
                    OpenMicCheckBox.Checked -= OpenMicCheckBox_Checked;
                    OpenMicCheckBox.Unchecked -= OpenMicCheckBox_Unchecked;

                    try
                    {
                        OpenMicCheckBox.IsChecked = openMicEnabled;
                    }
                    finally
                    {
                        OpenMicCheckBox.Checked += OpenMicCheckBox_Checked;
                        OpenMicCheckBox.Unchecked += OpenMicCheckBox_Unchecked;
                    }
                }
            }



            // Precedence is private voice, then open mic, then normal push-to-talk. Only the last
            // branch sets the tooltip and the enabled state from session readiness.
            if (PushToTalkButton != null)
            {
                if (privateVoiceEnabled)
                {
                    PushToTalkButton.Content =
                        "PRIVATE ACTIVE";

                    PushToTalkButton.IsEnabled =
                        false;
                }
                else if (openMicEnabled)
                {
                    PushToTalkButton.Content =
                        "OPEN MIC";

                    PushToTalkButton.IsEnabled =
                        false;
                }
                else
                {
                    PushToTalkButton.IsEnabled =
                        ready;

                    PushToTalkButton.ToolTip =
                        voiceEnabled
                            ? "Hold to talk in the current room"
                            : "Hold to start voice and talk in the current room";

                    if (pushToTalkHeld)
                    {
                        PushToTalkButton.Content =
                            "TALKING...";
                    }
                    else
                    {
                        PushToTalkButton.Content =
                            "HOLD TALK";
                    }
                }
            }

            if (MuteVoiceButton != null)
            {
                if (muteVoice)
                {
                    MuteVoiceButton.Content =
                        "MUTE: ON";
                }
                else
                {
                    MuteVoiceButton.Content =
                        "MUTE: OFF";
                }
            }

            if (VoiceToggleButton != null)
            {
                VoiceToggleButton.IsEnabled =
                    ready && !privateVoiceEnabled;
            }

            if (MuteVoiceButton != null)
            {
                MuteVoiceButton.IsEnabled =
                    ready && !privateVoiceEnabled;
            }

            // Status precedence is private, off, muted, open mic, talking, then push ready. Only
            // the muted red is applied without passing through RczSkinManager.AdaptColor.
            if (VoiceStatusText != null)
            {
                if (privateVoiceEnabled)
                {
                    VoiceStatusText.Text =
                        "VOICE: PRIVATE";

                    VoiceStatusText.Foreground =
                        new SolidColorBrush(RczSkinManager.AdaptColor(
                            System.Windows.Media.Color.FromRgb(
                                255,
                                0,
                                170)));
                }
                else if (!voiceEnabled)
                {
                    VoiceStatusText.Text =
                        "VOICE: OFF";

                    VoiceStatusText.Foreground =
                        new SolidColorBrush(RczSkinManager.AdaptColor(
                            System.Windows.Media.Color.FromRgb(
                                255,
                                0,
                                170)));
                }
                else if (muteVoice)
                {
                    VoiceStatusText.Text =
                        "VOICE: MUTED";

                    VoiceStatusText.Foreground =
                        new SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(
                                255,
                                80,
                                80));
                }
                else if (openMicEnabled)
                {
                    VoiceStatusText.Text =
                        "VOICE: OPEN MIC";

                    VoiceStatusText.Foreground =
                        new SolidColorBrush(RczSkinManager.AdaptColor(
                            System.Windows.Media.Color.FromRgb(
                                0,
                                255,
                                170)));
                }
                else if (pushToTalkHeld)
                {
                    VoiceStatusText.Text =
                        "VOICE: TALKING";

                    VoiceStatusText.Foreground =
                        new SolidColorBrush(RczSkinManager.AdaptColor(
                            System.Windows.Media.Color.FromRgb(
                                0,
                                255,
                                170)));
                }
                else
                {
                    VoiceStatusText.Text =
                        "VOICE: PUSH READY";

                    VoiceStatusText.Foreground =
                        new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                }
            }

            if (AudioSettingsButton != null)
            {
                AudioSettingsButton.IsEnabled = true;
            }


            // "None" is passed when no one is recorded as the current talker.
            UpdateVoicePresenceVisuals(string.IsNullOrWhiteSpace(currentTalkingName) ? "None" : currentTalkingName);
        }

        private string PendingFriendAction
        {
            get
            {
                // With no coordinator, an empty string is returned rather than null.
                if (friendActionCoordinator != null)
                {
                    return friendActionCoordinator.PendingAction;
                }

                return string.Empty;
            }
        }

        private FriendsListDesignerWindow ActiveFriendsDesignerWindow
        {
            get
            {
                // Returns null when the friends window is missing or is some other window type.
                return friendsWindow as FriendsListDesignerWindow;
            }
        }

        private void SetFriendsActionStatus(
            string message,
            bool isWorking,
            bool isError)
        {
            // Calls from other threads are re-queued on the UI thread with the same three
            // arguments.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(
                    new Action<string, bool, bool>(
                        SetFriendsActionStatus),
                    message,
                    isWorking,
                    isError);

                return;
            }

            FriendsListDesignerWindow designerWindow =
                ActiveFriendsDesignerWindow;

            // The message is shown only when the friends designer window exists and is loaded.
            // Otherwise it is dropped without being logged.
            if (designerWindow != null &&
                designerWindow.IsLoaded)
            {
                designerWindow.SetGeneralActionStatus(
                    message,
                    isWorking,
                    isError);

                return;
            }
        }
    }
}

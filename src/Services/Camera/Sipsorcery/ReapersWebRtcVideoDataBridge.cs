/*
 * Sends local camera frames to one peer over a WebRTC data channel and rebuilds the peer's frames
 * from the same channel. TrySendFrame drops frames that arrive faster than the active profile's
 * frame rate or while the channel's send buffer is over its limit, then scales and JPEG-encodes
 * the frame and splits it into chunks, each with a 28-byte header. Channel_OnMessage gathers
 * chunks by frame GUID in pendingFrames, discards partial frames after two seconds or when a ninth
 * one starts, and decodes each completed JPEG to BGRA for RemoteFrameReady. In Automatic mode
 * AdaptQuality steps the profile between Low, Balanced and High using the buffered byte count and
 * streaks of drops or successful sends. A channel must be bound with BindChannel before anything
 * is sent, and counters are reported through StatisticsChanged at most every two seconds.
 */
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneBex.Services.Camera.Sipsorcery
{
    public sealed class ReapersWebRtcVideoDataBridge : IDisposable
    {
        /// <summary>
        /// Four-byte marker written at offset 0 of every chunk; incoming messages that do not start
        /// with it are ignored.
        /// </summary>
        private static readonly byte[] Magic = new byte[] { 0x52, 0x5A, 0x56, 0x31 };
        /// <summary>
        /// Header layout: bytes 0 to 3 marker, 4 to 19 frame GUID, 20 to 21 chunk index, 22 to 23
        /// chunk count, 24 to 27 total payload length, all little-endian, giving 4 + 16 + 2 + 2 + 4
        /// = 28.
        /// </summary>
        private const int HeaderSize = 28;
        /// <summary>
        /// A 30,000-byte JPEG becomes three chunks carrying 12,000, 12,000 and 6,000 bytes, sent as
        /// messages of 12,028, 12,028 and 6,028 bytes.
        /// </summary>
        private const int MaximumChunkPayload = 12000;
        /// <summary>
        /// Limits both the encoded frames sent and the total length accepted from the peer;
        /// 2,097,152 bytes splits into at most 175 chunks.
        /// </summary>
        private const int MaximumFrameBytes = 2 * 1024 * 1024;

        /// <summary>
        /// When a chunk for a new frame arrives while this many frames are still incomplete, the
        /// oldest one is discarded to make room.
        /// </summary>
        private const int MaximumPendingFrames = 8;

        private readonly object syncRoot = new object();
        private readonly Dictionary<Guid, PendingFrame> pendingFrames = new Dictionary<Guid, PendingFrame>();

        private RTCDataChannel channel;
        private string remoteUser = "";

        /// <summary>
        /// MinValue lets the first frame pass the frame-rate check.
        /// </summary>
        private DateTime lastSentUtc = DateTime.MinValue;
        private DateTime lastStatsUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue marks that no profile has been applied yet; ApplyProfile uses it to force the
        /// first application and its status message.
        /// </summary>
        private DateTime lastProfileChangeUtc = DateTime.MinValue;
        private bool disposed;

        /// <summary>
        /// requestedProfile is what the caller chose and may be Automatic; activeProfile is the
        /// concrete profile whose settings are used and is never Automatic, because ApplyProfile
        /// maps Automatic to Balanced.
        /// </summary>
        private ReapersVideoQualityProfile requestedProfile = ReapersVideoQualityProfile.Balanced;
        private ReapersVideoQualityProfile activeProfile = ReapersVideoQualityProfile.Balanced;
        /// <summary>
        /// Opposing streaks: a failed or congested send zeroes the healthy streak and a completed
        /// send zeroes the congestion streak, so only one can be growing at a time.
        /// </summary>
        private int consecutiveCongestionDrops;
        private int consecutiveHealthySends;

        /// <summary>
        /// Totals since construction; they are only read when building statistics events.
        /// </summary>
        private long framesAttempted;
        private long framesSent;
        private long framesDropped;
        private long framesReceived;
        private long bytesSent;
        private long bytesReceived;

        public event EventHandler<CameraConferenceVideoFrame> RemoteFrameReady;
        public event EventHandler<string> StatusChanged;
        public event EventHandler<ReapersVideoTransportStatsEventArgs> StatisticsChanged;

        public ReapersVideoQualityProfile QualityProfile
        {
            get { return requestedProfile; }
        }

        public ReapersVideoQualityProfile ActiveProfile
        {
            get { return activeProfile; }
        }

        /// <summary>
        /// Automatic starts at Balanced and lets AdaptQuality move from there; a manual profile is
        /// applied directly. Choosing the profile that is already active raises no status message,
        /// because ApplyProfile returns early once a profile has been applied.
        /// </summary>
        public void SetQualityProfile(ReapersVideoQualityProfile profile)
        {
            lock (syncRoot)
            {
                requestedProfile = profile;

                if (profile == ReapersVideoQualityProfile.Automatic)
                {
                    ApplyProfile(ReapersVideoQualityProfile.Balanced, "Automatic video quality enabled.");
                    return;
                }

                ApplyProfile(profile, "Manual video quality selected.");
            }
        }

        /// <summary>
        /// Replaces any earlier channel, unhooking its handlers so its events stop reaching this
        /// bridge; the old channel is not closed here and partly received frames are kept.
        /// </summary>
        public void BindChannel(RTCDataChannel dataChannel, string peerUser)
        {
            if (dataChannel == null)
            {
                throw new ArgumentNullException("dataChannel");
            }

            lock (syncRoot)
            {
                ThrowIfDisposed();

                if (channel != null)
                {
                    UnwireChannel(channel);
                }

                channel = dataChannel;
                remoteUser = peerUser ?? "";

                WireChannel(channel);
            }
        }

        public bool TrySendFrame(CameraConferenceVideoFrame frame)
        {
            // Every call counts as an attempt, including ones rejected before the lock.
            framesAttempted++;

            if (frame == null || !frame.IsValid || disposed)
            {
                framesDropped++;
                RaiseStatisticsIfDue();
                return false;
            }

            RTCDataChannel currentChannel;
            VideoProfileSettings settings;

            lock (syncRoot)
            {
                currentChannel = channel;

                // Frames are dropped rather than queued when no channel is bound or it is not
                // open.
                if (currentChannel == null || currentChannel.readyState != RTCDataChannelState.open)
                {
                    framesDropped++;
                    RaiseStatisticsIfDue();
                    return false;
                }

                // Adapting before reading the settings means this frame already uses a profile
                // chosen because of the current buffer level.
                AdaptQuality(currentChannel.bufferedAmount);

                settings = GetSettings(activeProfile);

                DateTime now = DateTime.UtcNow;
                // For example, Balanced at 8 fps needs 125 ms between sends; a frame arriving 100
                // ms after the previous send is dropped.
                double minimumMilliseconds = 1000.0 / settings.FramesPerSecond;

                if ((now - lastSentUtc).TotalMilliseconds < minimumMilliseconds)
                {
                    framesDropped++;
                    RaiseStatisticsIfDue();
                    return false;
                }

                // A backed-up send buffer drops the frame and adds to the congestion streak; the
                // fourth drop in a row marks the connection as congested in AdaptQuality. Balanced
                // allows 650,000 buffered bytes.
                if (currentChannel.bufferedAmount > settings.MaximumBufferedBytes)
                {
                    framesDropped++;
                    consecutiveCongestionDrops++;
                    consecutiveHealthySends = 0;
                    AdaptQuality(currentChannel.bufferedAmount);
                    RaiseStatisticsIfDue();
                    return false;
                }

                // The time slot is taken before encoding, so a frame that later fails to encode or
                // send still holds back the next frame for one frame interval.
                lastSentUtc = now;
            }

            // Encoding and sending run outside the lock so the slow JPEG work does not block
            // incoming chunk handling.
            try
            {
                byte[] payload = EncodeFrame(frame, settings);

                if (payload == null || payload.Length == 0 || payload.Length > MaximumFrameBytes)
                {
                    framesDropped++;
                    RaiseStatisticsIfDue();
                    return false;
                }

                Guid frameId = Guid.NewGuid();
                // Ceiling division: a 25,000-byte payload gives (25,000 + 11,999) / 12,000 = 3
                // chunks.
                int totalChunks = (payload.Length + MaximumChunkPayload - 1) / MaximumChunkPayload;

                if (totalChunks <= 0 || totalChunks > ushort.MaxValue)
                {
                    framesDropped++;
                    RaiseStatisticsIfDue();
                    return false;
                }

                for (int chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
                {
                    int offset = chunkIndex * MaximumChunkPayload;
                    int chunkLength = Math.Min(MaximumChunkPayload, payload.Length - offset);
                    byte[] message = new byte[HeaderSize + chunkLength];

                    Buffer.BlockCopy(Magic, 0, message, 0, Magic.Length);
                    // Every chunk of a frame carries the same GUID so the receiver can group them;
                    // the bytes are in Guid.ToByteArray order, which new Guid(byte[]) reads back.
                    Buffer.BlockCopy(frameId.ToByteArray(), 0, message, 4, 16);
                    WriteUInt16(message, 20, (ushort)chunkIndex);
                    WriteUInt16(message, 22, (ushort)totalChunks);
                    // Each chunk repeats the whole payload length, not its own length, so the
                    // receiver can size the frame from whichever chunk arrives first.
                    WriteInt32(message, 24, payload.Length);
                    Buffer.BlockCopy(payload, offset, message, HeaderSize, chunkLength);

                    // If a send throws partway through, the chunks already sent leave an
                    // incomplete frame at the peer, which its two-second expiry discards.
                    currentChannel.send(message, 0, message.Length);
                    bytesSent += message.Length;
                }

                framesSent++;
                // A completed send extends the healthy streak and ends any congestion streak,
                // which is what lets AdaptQuality raise quality later.
                consecutiveHealthySends++;
                consecutiveCongestionDrops = 0;
                AdaptQuality(currentChannel.bufferedAmount);
                RaiseStatisticsIfDue();
                return true;
            }
            catch (Exception ex)
            {
                // A send exception counts as a congestion drop as well, so repeated failures lower
                // quality in Automatic mode.
                framesDropped++;
                consecutiveCongestionDrops++;
                consecutiveHealthySends = 0;
                RaiseStatus("Camera frame send failed: " + ex.Message);
                RaiseStatisticsIfDue();
                return false;
            }
        }

        /// <summary>
        /// Only runs in Automatic mode and changes at most one step per four seconds after the last
        /// change. Congested means more than 900,000 buffered bytes or four drops in a row; healthy
        /// means under 90,000 buffered bytes and 80 successful sends in a row. Congestion steps
        /// High to Balanced to Low and health steps back up; since ApplyProfile clears both
        /// streaks, at Balanced's 8 fps the 80 sends needed for High take at least 10 s after a
        /// change.
        /// </summary>
        private void AdaptQuality(ulong bufferedAmount)
        {
            if (requestedProfile != ReapersVideoQualityProfile.Automatic)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;

            if ((now - lastProfileChangeUtc).TotalSeconds < 4)
            {
                return;
            }

            bool congested = bufferedAmount > 900000 ||
                             consecutiveCongestionDrops >= 4;

            bool healthy = bufferedAmount < 90000 &&
                           consecutiveHealthySends >= 80;

            if (congested)
            {
                if (activeProfile == ReapersVideoQualityProfile.High)
                {
                    ApplyProfile(ReapersVideoQualityProfile.Balanced, "Video quality reduced to protect the connection.");
                }
                else if (activeProfile == ReapersVideoQualityProfile.Balanced)
                {
                    ApplyProfile(ReapersVideoQualityProfile.Low, "Video quality reduced for network stability.");
                }

                return;
            }

            if (healthy)
            {
                if (activeProfile == ReapersVideoQualityProfile.Low)
                {
                    ApplyProfile(ReapersVideoQualityProfile.Balanced, "Video quality improved after the connection stabilized.");
                }
                else if (activeProfile == ReapersVideoQualityProfile.Balanced)
                {
                    ApplyProfile(ReapersVideoQualityProfile.High, "Video quality improved for the healthy connection.");
                }
            }
        }

        /// <summary>
        /// Skips work when the profile is unchanged and a profile has been applied before, so the
        /// first call always takes effect. Applying restarts the four-second hold-off in
        /// AdaptQuality and clears both streaks.
        /// </summary>
        private void ApplyProfile(ReapersVideoQualityProfile profile, string reason)
        {
            if (profile == ReapersVideoQualityProfile.Automatic)
            {
                profile = ReapersVideoQualityProfile.Balanced;
            }

            if (activeProfile == profile && lastProfileChangeUtc != DateTime.MinValue)
            {
                return;
            }

            activeProfile = profile;
            lastProfileChangeUtc = DateTime.UtcNow;
            consecutiveCongestionDrops = 0;
            consecutiveHealthySends = 0;

            RaiseStatus(reason + " Active profile: " + profile + ".");
        }

        /// <summary>
        /// Arguments are maximum width, maximum height, frames per second, JPEG quality and the
        /// buffered-byte limit; every profile other than High and Low, Automatic included, gets the
        /// Balanced values.
        /// </summary>
        private static VideoProfileSettings GetSettings(ReapersVideoQualityProfile profile)
        {
            switch (profile)
            {
                case ReapersVideoQualityProfile.High:
                    return new VideoProfileSettings(640, 360, 10, 64, 1000000);

                case ReapersVideoQualityProfile.Low:
                    return new VideoProfileSettings(320, 180, 5, 42, 350000);

                default:
                    return new VideoProfileSettings(480, 270, 8, 54, 650000);
            }
        }

        private void WireChannel(RTCDataChannel dataChannel)
        {
            dataChannel.onopen += Channel_OnOpen;
            dataChannel.onmessage += Channel_OnMessage;
            dataChannel.onclose += Channel_OnClose;
            dataChannel.onerror += Channel_OnError;
        }

        /// <summary>
        /// Each removal sits in its own try so one failure still lets the remaining handlers be
        /// removed; failures are logged, not rethrown.
        /// </summary>
        private void UnwireChannel(RTCDataChannel dataChannel)
        {
            try { dataChannel.onopen -= Channel_OnOpen; } catch (Exception ex) { AppLogger.Error("UnwireChannel failed.", ex); }
            try { dataChannel.onmessage -= Channel_OnMessage; } catch (Exception ex) { AppLogger.Error("UnwireChannel failed.", ex); }
            try { dataChannel.onclose -= Channel_OnClose; } catch (Exception ex) { AppLogger.Error("UnwireChannel failed.", ex); }
            try { dataChannel.onerror -= Channel_OnError; } catch (Exception ex) { AppLogger.Error("UnwireChannel failed.", ex); }
        }

        private void Channel_OnOpen()
        {
            RaiseStatus("WebRTC camera data channel opened.");
        }

        /// <summary>
        /// Any exception while reassembling or decoding is reported through StatusChanged and not
        /// rethrown into the data channel.
        /// </summary>
        private void Channel_OnMessage(RTCDataChannel dataChannel, DataChannelPayloadProtocols protocol, byte[] data)
        {
            try
            {
                // A message no longer than the header carries no payload, and a message of exactly
                // 28 bytes is rejected by the payloadLength check below.
                if (data == null || data.Length < HeaderSize || disposed)
                {
                    return;
                }

                if (data[0] != Magic[0] || data[1] != Magic[1] || data[2] != Magic[2] || data[3] != Magic[3])
                {
                    return;
                }

                // Counted once the marker matches, so messages rejected by the checks below still
                // add to bytesReceived.
                bytesReceived += data.Length;

                byte[] frameIdBytes = new byte[16];
                Buffer.BlockCopy(data, 4, frameIdBytes, 0, 16);

                Guid frameId = new Guid(frameIdBytes);
                int chunkIndex = ReadUInt16(data, 20);
                int totalChunks = ReadUInt16(data, 22);
                int totalLength = ReadInt32(data, 24);
                int payloadLength = data.Length - HeaderSize;

                // Indices run from 0 to totalChunks - 1, so a chunk labelled 3 of 3 is rejected; a
                // length with the top bit set reads as negative and fails the totalLength check.
                if (totalChunks <= 0 || chunkIndex < 0 || chunkIndex >= totalChunks || totalLength <= 0 || totalLength > MaximumFrameBytes || payloadLength <= 0)
                {
                    return;
                }

                byte[] completeFrame = null;

                lock (syncRoot)
                {
                    // Frames started more than two seconds ago are dropped before the lookup, so a
                    // late chunk for one of them starts a new frame.
                    CleanupExpiredFrames();

                    PendingFrame pendingFrame;
                    if (!pendingFrames.TryGetValue(frameId, out pendingFrame))
                    {
                        while (pendingFrames.Count >= MaximumPendingFrames)
                        {
                            RemoveOldestPendingFrame();
                        }

                        pendingFrame = new PendingFrame(totalChunks, totalLength);
                        pendingFrames[frameId] = pendingFrame;
                    }

                    // A chunk whose count or length disagrees with the first chunk seen for that
                    // GUID discards the whole frame.
                    if (pendingFrame.TotalChunks != totalChunks || pendingFrame.TotalLength != totalLength)
                    {
                        pendingFrames.Remove(frameId);
                        return;
                    }

                    // A repeated chunk is ignored, so duplicates never inflate the counts.
                    if (pendingFrame.Chunks[chunkIndex] == null)
                    {
                        byte[] chunk = new byte[payloadLength];
                        Buffer.BlockCopy(data, HeaderSize, chunk, 0, payloadLength);
                        pendingFrame.Chunks[chunkIndex] = chunk;
                        pendingFrame.ReceivedChunks++;
                        pendingFrame.ReceivedBytes += payloadLength;
                    }

                    // Both counts must match, so a full set of chunks whose sizes do not add up to
                    // the declared length waits until it expires.
                    if (pendingFrame.ReceivedChunks == pendingFrame.TotalChunks && pendingFrame.ReceivedBytes == pendingFrame.TotalLength)
                    {
                        completeFrame = new byte[pendingFrame.TotalLength];
                        int offset = 0;

                        for (int index = 0; index < pendingFrame.TotalChunks; index++)
                        {
                            byte[] chunk = pendingFrame.Chunks[index];
                            // Guards the copy so a null slot or overlong chunk yields no frame
                            // rather than an out-of-range copy.
                            if (chunk == null || offset + chunk.Length > completeFrame.Length)
                            {
                                completeFrame = null;
                                break;
                            }

                            Buffer.BlockCopy(chunk, 0, completeFrame, offset, chunk.Length);
                            offset += chunk.Length;
                        }

                        // The entry is removed once all chunks are in, whether or not assembly
                        // succeeded.
                        pendingFrames.Remove(frameId);
                    }
                }

                // Decoding happens outside the lock; framesReceived only counts frames that
                // decoded and whose handlers returned without throwing.
                if (completeFrame != null)
                {
                    DecodeAndRaiseFrame(completeFrame);
                    framesReceived++;
                    RaiseStatisticsIfDue();
                }
            }
            catch (Exception ex)
            {
                RaiseStatus("Remote camera frame receive failed: " + ex.Message);
            }
        }

        private void Channel_OnClose()
        {
            RaiseStatus("WebRTC camera data channel closed.");
        }

        private void Channel_OnError(string error)
        {
            RaiseStatus("WebRTC camera data channel error: " + (error ?? "Unknown error"));
        }

        /// <summary>
        /// Wraps the BGRA buffer and scales it down, keeping its aspect ratio and never enlarging
        /// it. A 1280x720 frame under Balanced gets min(480/1280, 270/720) = 0.375 and becomes
        /// 480x270; a 640x480 frame gets min(0.75, 0.5625) = 0.5625 and becomes 360x270.
        /// </summary>
        private static byte[] EncodeFrame(CameraConferenceVideoFrame frame, VideoProfileSettings settings)
        {
            BitmapSource source = BitmapSource.Create(
                frame.Width,
                frame.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                frame.Bgra32,
                frame.Stride);
            // Freezing makes the WPF bitmap read-only, so it can be used off the thread that
            // created it.
            source.Freeze();

            double scale = Math.Min(
                1.0,
                Math.Min(settings.MaximumWidth / (double)frame.Width, settings.MaximumHeight / (double)frame.Height));

            BitmapSource outputSource = source;
            // Scales within 0.1% of 1 are treated as no scaling, so no transform is made for them.
            if (scale < 0.999)
            {
                TransformedBitmap scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
                scaled.Freeze();
                outputSource = scaled;
            }

            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.QualityLevel = settings.JpegQuality;
            encoder.Frames.Add(BitmapFrame.Create(outputSource));

            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        private void DecodeAndRaiseFrame(byte[] jpeg)
        {
            using (MemoryStream stream = new MemoryStream(jpeg, false))
            {
                // OnLoad reads the whole image into memory, so the frame stays usable after the
                // stream is disposed.
                BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapSource frameSource = decoder.Frames[0];

                FormatConvertedBitmap converted = new FormatConvertedBitmap(frameSource, PixelFormats.Bgra32, null, 0);
                converted.Freeze();

                int width = converted.PixelWidth;
                int height = converted.PixelHeight;
                // Pixels are tightly packed with four bytes per pixel; a 480x270 frame gives a
                // 1,920-byte stride and 518,400 bytes.
                int stride = width * 4;
                byte[] pixels = new byte[stride * height];
                converted.CopyPixels(pixels, stride, 0);

                CameraConferenceVideoFrame decodedFrame = new CameraConferenceVideoFrame
                {
                    UserName = remoteUser,
                    Bgra32 = pixels,
                    Width = width,
                    Height = height,
                    Stride = stride,
                    IsLocal = false,
                    TimestampUtc = DateTime.UtcNow
                };

                EventHandler<CameraConferenceVideoFrame> handler = RemoteFrameReady;
                if (handler != null)
                {
                    handler(this, decodedFrame);
                }
            }
        }

        /// <summary>
        /// Uses the time the first chunk arrived and collects keys first, because the dictionary
        /// cannot be changed while it is enumerated.
        /// </summary>
        private void CleanupExpiredFrames()
        {
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-2);
            List<Guid> expired = new List<Guid>();

            foreach (KeyValuePair<Guid, PendingFrame> pair in pendingFrames)
            {
                if (pair.Value.CreatedUtc < cutoff)
                {
                    expired.Add(pair.Key);
                }
            }

            for (int index = 0; index < expired.Count; index++)
            {
                pendingFrames.Remove(expired[index]);
            }
        }


        /// <summary>
        /// Finds the frame with the earliest CreatedUtc; with an empty table the MaxValue sentinel
        /// stays unchanged and nothing is removed.
        /// </summary>
        private void RemoveOldestPendingFrame()
        {
            Guid oldestId = Guid.Empty;
            DateTime oldestCreatedUtc = DateTime.MaxValue;

            foreach (KeyValuePair<Guid, PendingFrame> pair in pendingFrames)
            {
                if (pair.Value.CreatedUtc < oldestCreatedUtc)
                {
                    oldestCreatedUtc = pair.Value.CreatedUtc;
                    oldestId = pair.Key;
                }
            }

            if (oldestCreatedUtc != DateTime.MaxValue)
            {
                pendingFrames.Remove(oldestId);
            }
        }
        /// <summary>
        /// Raises at most once per two seconds, and the first call always raises because
        /// lastStatsUtc starts at MinValue. The buffered amount is 0 when no channel is bound.
        /// </summary>
        private void RaiseStatisticsIfDue()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastStatsUtc).TotalSeconds < 2)
            {
                return;
            }

            lastStatsUtc = now;

            RTCDataChannel currentChannel = channel;
            ulong bufferedAmount = currentChannel == null
                ? 0
                : currentChannel.bufferedAmount;

            EventHandler<ReapersVideoTransportStatsEventArgs> handler = StatisticsChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new ReapersVideoTransportStatsEventArgs(
                        framesAttempted,
                        framesSent,
                        framesDropped,
                        framesReceived,
                        bytesSent,
                        bytesReceived,
                        bufferedAmount,
                        activeProfile));
            }
        }

        /// <summary>
        /// A null message is sent as an empty string.
        /// </summary>
        private void RaiseStatus(string message)
        {
            EventHandler<string> handler = StatusChanged;
            if (handler != null)
            {
                handler(this, message ?? "");
            }
        }

        /// <summary>
        /// Little-endian, low byte first; 300 is written as 0x2C then 0x01.
        /// </summary>
        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
        }

        private static int ReadUInt16(byte[] buffer, int offset)
        {
            return buffer[offset] | (buffer[offset + 1] << 8);
        }

        private static void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
            buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        /// <summary>
        /// Little-endian; a length of 30,000 arrives as 0x30, 0x75, 0x00, 0x00.
        /// </summary>
        private static int ReadInt32(byte[] buffer, int offset)
        {
            return buffer[offset]
                | (buffer[offset + 1] << 8)
                | (buffer[offset + 2] << 16)
                | (buffer[offset + 3] << 24);
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("ReapersWebRtcVideoDataBridge");
            }
        }

        /// <summary>
        /// Unhooks and releases the channel without closing it and drops partial frames; afterwards
        /// TrySendFrame returns false, BindChannel throws and incoming messages are ignored.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;

            lock (syncRoot)
            {
                if (channel != null)
                {
                    UnwireChannel(channel);
                    channel = null;
                }

                pendingFrames.Clear();
            }
        }

        /// <summary>
        /// Holds the chunks of one frame being reassembled; each slot stays null until its chunk
        /// arrives.
        /// </summary>
        private sealed class PendingFrame
        {
            public byte[][] Chunks { get; private set; }
            public int TotalChunks { get; private set; }
            public int TotalLength { get; private set; }
            public int ReceivedChunks { get; set; }
            public int ReceivedBytes { get; set; }
            public DateTime CreatedUtc { get; private set; }

            public PendingFrame(int totalChunks, int totalLength)
            {
                TotalChunks = totalChunks;
                TotalLength = totalLength;
                Chunks = new byte[totalChunks][];
                CreatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Fixed limits for one quality profile, built by GetSettings.
        /// </summary>
        private sealed class VideoProfileSettings
        {
            public int MaximumWidth { get; private set; }
            public int MaximumHeight { get; private set; }
            public int FramesPerSecond { get; private set; }
            public int JpegQuality { get; private set; }
            public ulong MaximumBufferedBytes { get; private set; }

            public VideoProfileSettings(
                int maximumWidth,
                int maximumHeight,
                int framesPerSecond,
                int jpegQuality,
                ulong maximumBufferedBytes)
            {
                MaximumWidth = maximumWidth;
                MaximumHeight = maximumHeight;
                FramesPerSecond = framesPerSecond;
                JpegQuality = jpegQuality;
                MaximumBufferedBytes = maximumBufferedBytes;
            }
        }
    }

    /// <summary>
    /// Carries the bridge's running totals since construction, the current send-buffer size and the
    /// profile in use.
    /// </summary>
    public sealed class ReapersVideoTransportStatsEventArgs : EventArgs
    {
        public long FramesAttempted { get; private set; }
        public long FramesSent { get; private set; }
        public long FramesDropped { get; private set; }
        public long FramesReceived { get; private set; }
        public long BytesSent { get; private set; }
        public long BytesReceived { get; private set; }
        public ulong BufferedAmount { get; private set; }
        public ReapersVideoQualityProfile ActiveProfile { get; private set; }

        public ReapersVideoTransportStatsEventArgs(
            long framesAttempted,
            long framesSent,
            long framesDropped,
            long framesReceived,
            long bytesSent,
            long bytesReceived,
            ulong bufferedAmount,
            ReapersVideoQualityProfile activeProfile)
        {
            FramesAttempted = framesAttempted;
            FramesSent = framesSent;
            FramesDropped = framesDropped;
            FramesReceived = framesReceived;
            BytesSent = bytesSent;
            BytesReceived = bytesReceived;
            BufferedAmount = bufferedAmount;
            ActiveProfile = activeProfile;
        }
    }
}

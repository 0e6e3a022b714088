/*
 * Carries conference audio over a SIPSorcery RTCPeerConnection. Attach adds a send-and-receive
 * PCMU track and subscribes to incoming RTP, Start opens an NAudio WaveOut speaker fed from a
 * buffer, and Stop and Dispose tear these down; Attach must come before Start, which throws
 * otherwise. Outgoing audio arrives already PCMU-encoded through SendMicrophoneFrame and is sent
 * only while started with the microphone gate on. Incoming audio packets are mu-law decoded to
 * 16-bit PCM, metered with the microphone class's level functions and queued for playback while
 * the speaker is enabled.
 */
using NAudio.Codecs;
using NAudio.Wave;
using System;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using System.Net;

namespace ObneBex.Services.Camera.Sipsorcery
{
    /// <summary>
    /// SIPSorcery WebRTC audio path for the conference window.
    ///
    /// Sends mono 8 kHz PCMU payloads through a two-way SIPSorcery MediaStreamTrack.
    /// Incoming PCMU payloads are decoded to PCM16 and played through WaveOut.
    /// </summary>
    public sealed class ReapersSipsorceryAudioBridge : IDisposable
    {
        private const int SampleRate = 8000;
        private const int BitsPerSample = 16;
        private const int Channels = 1;

        private readonly object syncRoot = new object();

        private SIPSorcery.Net.RTCPeerConnection peerConnection;
        private SIPSorcery.Net.MediaStreamTrack audioTrack;

        private WaveOutEvent speaker;
        private BufferedWaveProvider speakerBuffer;

        /// <summary>
        /// Transmit gate: it starts muted, so SendMicrophoneFrame sends nothing until
        /// SetMicrophoneEnabled(true).
        /// </summary>
        private volatile bool microphoneEnabled = false;
        /// <summary>
        /// Playback gate: it starts on; when off, received audio is still metered but not queued.
        /// </summary>
        private volatile bool speakerEnabled = true;
        private volatile bool started = false;
        private volatile bool disposed = false;
        /// <summary>
        /// -1 until configured; it is passed straight to WaveOutEvent, where -1 selects the default
        /// output mapper.
        /// </summary>
        private int outputDeviceNumber = -1;
        /// <summary>
        /// Smoothing state for the incoming meter, carried across packets and reset to 0 by Stop.
        /// </summary>
        private int smoothedIncomingMeterLevel = 0;

        public bool IsStarted
        {
            get { return started; }
        }

        public bool MicrophoneEnabled
        {
            get { return microphoneEnabled; }
        }

        public bool SpeakerEnabled
        {
            get { return speakerEnabled; }
        }

        public event EventHandler<string> StatusChanged;
        public event EventHandler<int> IncomingLevelChanged;

        /// <summary>
        /// Only the output device is used; this bridge owns transport and playback only.
        /// </summary>
        public void ConfigureDevices(int inputDevice, int outputDevice)
        {
            // Takes effect at the next Start, since the speaker reads the device number only when
            // it is created.
            outputDeviceNumber = outputDevice;
        }

        public void Attach(SIPSorcery.Net.RTCPeerConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            lock (syncRoot)
            {
                ThrowIfDisposed();

                // A second Attach, even with a different connection, is ignored; the first
                // connection stays bound.
                if (peerConnection != null)
                {
                    return;
                }

                peerConnection = connection;
                var transportFormat = new SIPSorceryMedia.Abstractions.AudioFormat(SIPSorceryMedia.Abstractions.SDPWellKnownMediaFormatsEnum.PCMU);
                audioTrack = new SIPSorcery.Net.MediaStreamTrack(transportFormat, SIPSorcery.Net.MediaStreamStatusEnum.SendRecv);
                peerConnection.addTrack(audioTrack);
                // Incoming RTP reaches the handler from here on, but the handler drops packets
                // until Start sets started.
                peerConnection.OnRtpPacketReceived += PeerConnection_OnRtpPacketReceived;

                RaiseStatus("SIPSorcery two-way PCMU audio track attached.");
            }
        }

        public void Start()
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();

                if (started)
                {
                    return;
                }

                if (peerConnection == null)
                {
                    throw new InvalidOperationException("The audio bridge must be attached before starting.");
                }

                // The speaker is created before started is set, so a packet accepted after this
                // point finds a buffer to queue into.
                StartSpeakerInternal();
                started = true;
                RaiseStatus("WebRTC peer audio transport started.");
            }
        }

        private void StartSpeakerInternal()
        {
            // 2 seconds of 8 kHz 16-bit mono is 32000 bytes; with DiscardOnBufferOverflow, a full
            // buffer drops new samples instead of throwing inside the receive handler.
            speakerBuffer = new BufferedWaveProvider(new NAudio.Wave.WaveFormat(SampleRate, BitsPerSample, Channels));
            speakerBuffer.BufferDuration = TimeSpan.FromSeconds(2);
            speakerBuffer.DiscardOnBufferOverflow = true;

            speaker = new WaveOutEvent();
            speaker.DeviceNumber = outputDeviceNumber;
            speaker.DesiredLatency = 100;
            speaker.NumberOfBuffers = 3;
            speaker.Init(speakerBuffer);
            speaker.Play();
        }

        public void SetMicrophoneEnabled(bool enabled)
        {
            microphoneEnabled = enabled;
            RaiseStatus(enabled ? "WebRTC microphone transmit gate enabled." : "WebRTC microphone transmit gate muted.");
        }

        public void SetSpeakerEnabled(bool enabled)
        {
            speakerEnabled = enabled;

            // Before Start there is no speaker, so only the flag changes; the receive handler also
            // checks it, so muted audio is not queued.
            if (speaker != null)
            {
                speaker.Volume = enabled ? 1.0f : 0.0f;
            }

            RaiseStatus(enabled ? "WebRTC speaker enabled." : "WebRTC speaker muted.");
        }

        /// <summary>
        /// Sends one PCMU RTP frame; durationRtpUnits is the RTP timestamp increment.
        /// </summary>
        public bool SendMicrophoneFrame(uint durationRtpUnits, byte[] encoded)
        {
            // Each rejection returns false rather than throwing: disposed, not started, muted, or
            // no payload.
            if (disposed || !started || !microphoneEnabled)
            {
                return false;
            }

            if (encoded == null || encoded.Length == 0)
            {
                return false;
            }

            try
            {
                // Read once into a local so the null check and the send use the same reference
                // even if Dispose clears the field meanwhile.
                var connection = peerConnection;
                if (connection == null)
                {
                    return false;
                }

                // For PCMU at 8 kHz the duration equals the byte count, e.g. 160 for a 20 ms
                // frame.
                connection.SendAudio(durationRtpUnits, encoded);
                return true;
            }
            catch (Exception ex)
            {
                RaiseStatus("WebRTC microphone send failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        public void Stop()
        {
            WaveOutEvent speakerToDispose = null;
            lock (syncRoot)
            {
                // Nulling speakerBuffer here makes the receive handler stop queuing; the speaker
                // itself is stopped and disposed outside the lock.
                speakerToDispose = speaker;
                speaker = null;
                speakerBuffer = null;
                started = false;
            }

            if (speakerToDispose != null)
            {
                try { speakerToDispose.Stop(); }
                catch (Exception ex) { AppLogger.Error("Conference speaker stop failed.", ex); }

                try { speakerToDispose.Dispose(); }
                catch (Exception ex) { AppLogger.Error("Conference speaker dispose failed.", ex); }
            }

            // Also runs when Start was never called, so subscribers always get a zero incoming
            // level and a stopped status.
            smoothedIncomingMeterLevel = 0;
            RaiseIncomingLevel(0);
            RaiseStatus("WebRTC peer audio transport stopped.");
        }

        private void PeerConnection_OnRtpPacketReceived(System.Net.IPEndPoint remoteEndPoint, SIPSorcery.Net.SDPMediaTypesEnum mediaType, SIPSorcery.Net.RTPPacket packet)
        {
            try
            {
                // Video and empty packets are skipped, as is everything before Start or after Stop
                // and Dispose.
                if (disposed || !started || mediaType != SIPSorcery.Net.SDPMediaTypesEnum.audio || packet == null || packet.Payload == null || packet.Payload.Length == 0)
                {
                    return;
                }

                // Each mu-law byte decodes to one 16-bit sample written little-endian, matching
                // the speaker buffer's format: a 160-byte payload becomes 320 bytes, 20 ms at 8
                // kHz.
                var pcm = new byte[packet.Payload.Length * 2];
                int bytes = 0;
                int peakSample = 0;
                double sumSquares = 0d;
                for (int i = 0; i < packet.Payload.Length; i++)
                {
                    short sample = MuLawDecoder.MuLawToLinearSample(packet.Payload[i]);
                    int magnitude = Math.Abs((int)sample);
                    if (magnitude > peakSample)
                    {
                        peakSample = magnitude;
                    }

                    double normalized = sample / 32768.0;
                    sumSquares += normalized * normalized;
                    bytes = i * 2;
                    pcm[bytes] = (byte)(sample & 0xff);
                    pcm[bytes + 1] = (byte)((sample >> 8) & 0xff);
                }

                // Uses the same meter maths as the outgoing microphone, with the payload length as
                // the sample count.
                int incomingLevel = ReapersSharedConferenceMicrophone.CalculateSpeechMeterLevel(peakSample, sumSquares, packet.Payload.Length);
                incomingLevel = ReapersSharedConferenceMicrophone.SmoothMeterLevel(ref smoothedIncomingMeterLevel, incomingLevel);
                RaiseIncomingLevel(incomingLevel);

                // Copied to a local because Stop may null the field on another thread.
                var playback = speakerBuffer;
                if (speakerEnabled && playback != null)
                {
                    playback.AddSamples(pcm, 0, pcm.Length);
                }
            }
            catch (Exception ex)
            {
                RaiseStatus("WebRTC speaker playback failed: " + ex.GetBaseException().Message);
            }
        }

        private void RaiseStatus(string message)
        {
            var eventArgs = StatusChanged;
            if (eventArgs != null)
            {
                eventArgs(this, message ?? string.Empty);
            }
        }

        private void RaiseIncomingLevel(int level)
        {
            var eventArgs = IncomingLevelChanged;
            if (eventArgs != null)
            {
                eventArgs(this, Math.Max(0, Math.Min(100, level)));
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("ReapersSipsorceryAudioBridge");
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Stop runs first while the events are still attached, so the final zero level and
            // stopped status reach subscribers.
            Stop();

            if (peerConnection != null)
            {
                // Unsubscribing stops the peer connection calling into this bridge; the connection
                // itself is not closed or disposed here.
                try { peerConnection.OnRtpPacketReceived -= PeerConnection_OnRtpPacketReceived; }
                catch (Exception ex) { AppLogger.Error("Conference audio bridge event detach failed.", ex); }
            }

            disposed = true;
            peerConnection = null;
            audioTrack = null;
            StatusChanged = null;
            IncomingLevelChanged = null;
        }
    }
}

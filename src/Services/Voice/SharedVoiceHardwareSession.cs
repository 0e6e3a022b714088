/*
 * Manages one NAudio playback device, an optional capture device and a connected UDP socket as a
 * single voice session. Start or StartReceiveOnly first stops any current session. It then builds
 * each new object, publishes them under lifetimeSync, and only after that starts playback and
 * capture; a failure unwinds whatever was built. operationSync serialises start, stop and dispose.
 * lifetimeSync guards the fields that the properties and hot paths read, and sendSync serialises
 * sends. Microphone data is forwarded through DataAvailable. An unexpected device stop or socket
 * error raises HardwareFaulted at most once per start, unless a stop was requested.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NAudio.Wave;

namespace ObneBex.Services.Voice
{
    /// <summary>
    /// Owns exactly one NAudio capture device, one playback device, and one shared
    /// UDP socket for a conference. Starting again stops and replaces the current
    /// devices and socket.
    /// </summary>
    internal sealed class SharedVoiceHardwareSession : IDisposable
    {
        /// <summary>
        /// Guards the device, socket and flag fields. It is held only briefly, never across device
        /// start, send or disposal.
        /// </summary>
        private readonly object lifetimeSync = new object();
        /// <summary>
        /// Serialises Start, StartReceiveOnly, Stop and Dispose so that one lifecycle change runs
        /// at a time. Lock order is operationSync, then lifetimeSync.
        /// </summary>
        private readonly object operationSync = new object();
        /// <summary>
        /// Serialises TrySend; lifetimeSync is taken inside it, never the reverse.
        /// </summary>
        private readonly object sendSync = new object();

        private WaveInEvent microphone;
        private WaveOutEvent speaker;
        private BufferedWaveProvider playbackBuffer;
        private UdpClient udpClient;
        private IPEndPoint serverEndPoint;
        private bool disposed;
        /// <summary>
        /// Set by each stop and by a failed start. It blocks fault events and sends until the next
        /// start clears it.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// Set from 0 to 1 by the first fault signal after a start.
        /// </summary>
        private int hardwareFaultSignaled;

        internal event EventHandler<WaveInEventArgs> DataAvailable;
        internal event EventHandler<VoiceHardwareFaultEventArgs> HardwareFaulted;

        internal UdpClient UdpClient { get { lock (lifetimeSync) { return udpClient; } } }
        internal WaveInEvent Microphone { get { lock (lifetimeSync) { return microphone; } } }
        /// <summary>
        /// Null when there is no socket or its Client is gone. Any exception while reading the
        /// endpoint also yields null.
        /// </summary>
        internal IPEndPoint LocalEndPoint
        {
            get
            {
                lock (lifetimeSync)
                {
                    try { return udpClient == null || udpClient.Client == null ? null : udpClient.Client.LocalEndPoint as IPEndPoint; }
                    catch { return null; }
                }
            }
        }
        internal BufferedWaveProvider PlaybackBuffer { get { lock (lifetimeSync) { return playbackBuffer; } } }
        /// <summary>
        /// A full session has capture, playback and socket all present. Receive-only differs only
        /// in having no capture device.
        /// </summary>
        internal bool IsRunning
        {
            get
            {
                lock (lifetimeSync)
                {
                    return !disposed && microphone != null && speaker != null && udpClient != null;
                }
            }
        }

        internal bool IsReceiveOnlyRunning
        {
            get
            {
                lock (lifetimeSync)
                {
                    return !disposed && microphone == null && speaker != null && udpClient != null;
                }
            }
        }

        internal void Start(string serverAddress, int serverPort, int inputDeviceNumber, int outputDeviceNumber, WaveFormat format)
        {
            lock (operationSync)
            {
                StartCore(serverAddress, serverPort, inputDeviceNumber, outputDeviceNumber, format, true);
            }
        }

        internal void StartReceiveOnly(string serverAddress, int serverPort, int outputDeviceNumber, WaveFormat format)
        {
            lock (operationSync)
            {
                StartCore(serverAddress, serverPort, -1, outputDeviceNumber, format, false);
            }
        }

        /// <summary>
        /// Validation errors thrown inside the try also take the unwind path after the previous
        /// session has already been stopped. A failed start therefore leaves nothing running.
        /// </summary>
        private void StartCore(string serverAddress, int serverPort, int inputDeviceNumber, int outputDeviceNumber, WaveFormat format, bool startMicrophone)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }

            StopCore();
            lock (lifetimeSync)
            {
                ThrowIfDisposed();
                stopRequested = false;
                // A new start re-arms fault reporting.
                hardwareFaultSignaled = 0;
            }

            WaveInEvent newCapture = null;
            WaveOutEvent newPlayback = null;
            BufferedWaveProvider newPlaybackBuffer = null;
            UdpClient newUdp = null;
            IPEndPoint newEndPoint = null;

            try
            {
                if (string.IsNullOrWhiteSpace(serverAddress))
                {
                    throw new ArgumentException("A voice server address is required.", "serverAddress");
                }

                if (serverPort < IPEndPoint.MinPort || serverPort > IPEndPoint.MaxPort)
                {
                    throw new ArgumentOutOfRangeException("serverPort");
                }

                // A literal IP address is used as given. A host name is resolved, and the first
                // IPv4 address is preferred, falling back to the first address of any family.
                IPAddress resolvedAddress;
                if (!IPAddress.TryParse(serverAddress.Trim(), out resolvedAddress))
                {
                    IPAddress[] resolvedAddresses = Dns.GetHostAddresses(serverAddress.Trim());
                    resolvedAddress = Array.Find(resolvedAddresses, delegate (IPAddress candidate)
                    {
                        return candidate != null && candidate.AddressFamily == AddressFamily.InterNetwork;
                    });
                    if (resolvedAddress == null && resolvedAddresses != null && resolvedAddresses.Length > 0)
                    {
                        resolvedAddress = resolvedAddresses[0];
                    }
                }

                if (resolvedAddress == null)
                {
                    throw new InvalidOperationException("The voice server address could not be resolved.");
                }

                newEndPoint = new IPEndPoint(resolvedAddress, serverPort);
                // The socket family matches the chosen address. Connect fixes the peer, so Send
                // needs no endpoint.
                newUdp = new UdpClient(resolvedAddress.AddressFamily);
                newUdp.Connect(newEndPoint);

                // A small bounded jitter buffer keeps remote playback responsive.
                newPlaybackBuffer = new BufferedWaveProvider(format);
                // With DiscardOnBufferOverflow, samples added to a full 700 ms buffer are dropped
                // instead of throwing.
                newPlaybackBuffer.BufferDuration = TimeSpan.FromMilliseconds(700);
                newPlaybackBuffer.DiscardOnBufferOverflow = true;

                newPlayback = new WaveOutEvent();
                newPlayback.DeviceNumber = outputDeviceNumber;
                newPlayback.DesiredLatency = 120;
                newPlayback.PlaybackStopped += Speaker_PlaybackStopped;
                newPlayback.Init(newPlaybackBuffer);

                if (startMicrophone)
                {
                    newCapture = new WaveInEvent();
                    newCapture.DeviceNumber = inputDeviceNumber;
                    newCapture.WaveFormat = format;
                    // Three 20 ms capture buffers, so DataAvailable delivers audio in 20 ms
                    // chunks.
                    newCapture.BufferMilliseconds = 20;
                    newCapture.NumberOfBuffers = 3;
                    newCapture.DataAvailable += Microphone_DataAvailable;
                    newCapture.RecordingStopped += Microphone_RecordingStopped;
                }

                // Publish the fully constructed session before starting either
                // hardware device. NAudio callbacks can arrive immediately, and
                // publication must never precede object safety.
                lock (lifetimeSync)
                {
                    ThrowIfDisposed();
                    serverEndPoint = newEndPoint;
                    udpClient = newUdp;
                    playbackBuffer = newPlaybackBuffer;
                    speaker = newPlayback;
                    microphone = newCapture;
                }

                // Playback starts before capture. If either start throws, the locals still hold
                // the objects and the catch disposes them.
                newPlayback.Play();
                if (startMicrophone && newCapture != null)
                {
                    newCapture.StartRecording();
                }

                // Transfer ownership only after every native device has started.
                newEndPoint = null;
                newUdp = null;
                newPlaybackBuffer = null;
                newPlayback = null;
                newCapture = null;
            }
            catch
            {
                // Clears only fields that still point at this attempt's objects; StopCore emptied
                // them first. stopRequested is set so that late callbacks from the failed devices
                // raise no fault.
                lock (lifetimeSync)
                {
                    if (object.ReferenceEquals(microphone, newCapture)) { microphone = null; }
                    if (object.ReferenceEquals(speaker, newPlayback)) { speaker = null; }
                    if (object.ReferenceEquals(playbackBuffer, newPlaybackBuffer)) { playbackBuffer = null; }
                    if (object.ReferenceEquals(udpClient, newUdp)) { udpClient = null; }
                    if (object.ReferenceEquals(serverEndPoint, newEndPoint)) { serverEndPoint = null; }
                    stopRequested = true;
                }

                // Disposal runs outside lifetimeSync; the buffer needs no disposal.
                DisposeCapture(newCapture);
                DisposePlayback(newPlayback);
                DisposeUdp(newUdp);
                throw;
            }
        }

        /// <summary>
        /// Returns false for a bad count, a stopped or disposed session, or a missing socket. A
        /// send that writes fewer than count bytes also returns false. Only a SocketException is
        /// reported as a fault. Disposed or invalid-state errors from a socket closed by a
        /// concurrent stop just return false.
        /// </summary>
        internal bool TrySend(byte[] packet, int count)
        {
            if (packet == null || count <= 0 || count > packet.Length)
            {
                return false;
            }

            lock (sendSync)
            {
                UdpClient network;
                lock (lifetimeSync)
                {
                    if (disposed || stopRequested) { return false; }
                    // The socket is copied out so the send runs without holding lifetimeSync.
                    network = udpClient;
                }

                if (network == null) { return false; }
                try { return network.Send(packet, count) == count; }
                catch (ObjectDisposedException) { return false; }
                catch (InvalidOperationException) { return false; }
                catch (SocketException exception)
                {
                    SignalUnexpectedHardwareStop("Voice network transmission failed.", exception);
                    return false;
                }
            }
        }

        internal void AddPlaybackSamples(byte[] buffer, int offset, int count)
        {
            // Written as offset > Length - count so the check cannot overflow offset + count.
            // Example: length 100, offset 90 and count 20 give 90 > 80, so the call is rejected.
            if (buffer == null || offset < 0 || count <= 0 || offset > buffer.Length - count)
            {
                return;
            }

            BufferedWaveProvider provider;
            lock (lifetimeSync)
            {
                if (disposed) { return; }
                provider = playbackBuffer;
            }

            if (provider == null)
            {
                return;
            }

            // Errors from AddSamples during a concurrent stop are swallowed and never reach the
            // caller.
            try { provider.AddSamples(buffer, offset, count); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        internal void Stop()
        {
            lock (operationSync)
            {
                StopCore();
            }
        }

        /// <summary>
        /// Sets stopRequested and detaches every field under lifetimeSync, so callbacks still in
        /// flight raise no fault. The devices and socket are then disposed outside the lock.
        /// </summary>
        private void StopCore()
        {
            WaveInEvent activeCapture;
            WaveOutEvent activePlayback;
            UdpClient activeUdp;

            lock (lifetimeSync)
            {
                stopRequested = true;
                activeCapture = microphone;
                activePlayback = speaker;
                activeUdp = udpClient;

                microphone = null;
                speaker = null;
                udpClient = null;
                playbackBuffer = null;
                serverEndPoint = null;
            }

            DisposeCapture(activeCapture);
            DisposePlayback(activePlayback);
            DisposeUdp(activeUdp);
        }

        /// <summary>
        /// disposed is set before stopping. A second Dispose is therefore a no-op, and a later
        /// Start throws ObjectDisposedException. Event subscribers are dropped last.
        /// </summary>
        public void Dispose()
        {
            lock (operationSync)
            {
                lock (lifetimeSync)
                {
                    if (disposed) { return; }
                    disposed = true;
                }

                StopCore();
                DataAvailable = null;
                HardwareFaulted = null;
            }
        }

        private void Microphone_RecordingStopped(object sender, StoppedEventArgs e)
        {
            SignalUnexpectedHardwareStop("Microphone capture stopped unexpectedly.", e == null ? null : e.Exception);
        }

        private void Speaker_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            SignalUnexpectedHardwareStop("Speaker playback stopped unexpectedly.", e == null ? null : e.Exception);
        }

        /// <summary>
        /// The checks and the one-shot flag are handled under lifetimeSync. The handler is invoked
        /// outside the lock, so subscribers can read the session's properties.
        /// </summary>
        private void SignalUnexpectedHardwareStop(string message, Exception exception)
        {
            EventHandler<VoiceHardwareFaultEventArgs> handler;
            lock (lifetimeSync)
            {
                if (disposed || stopRequested || Interlocked.Exchange(ref hardwareFaultSignaled, 1) != 0)
                {
                    return;
                }
                handler = HardwareFaulted;
            }

            if (handler != null)
            {
                handler(this, new VoiceHardwareFaultEventArgs(message, exception));
            }
        }

        /// <summary>
        /// Forwards the original sender, the capture device, rather than the session.
        /// </summary>
        private void Microphone_DataAvailable(object sender, WaveInEventArgs e)
        {
            EventHandler<WaveInEventArgs> handler = DataAvailable;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SharedVoiceHardwareSession");
            }
        }

        /// <summary>
        /// Unsubscribes before stopping, so the stop's own RecordingStopped event is not reported.
        /// Each step is isolated so that one failure does not skip disposal.
        /// </summary>
        private void DisposeCapture(WaveInEvent capture)
        {
            if (capture == null) { return; }
            try { capture.DataAvailable -= Microphone_DataAvailable; }
            catch { }
            try { capture.RecordingStopped -= Microphone_RecordingStopped; }
            catch { }
            try { capture.StopRecording(); }
            catch (Exception exception) { AppLogger.Error("Stopping microphone capture failed.", exception); }
            try { capture.Dispose(); }
            catch (Exception exception) { AppLogger.Error("Disposing microphone capture failed.", exception); }
        }

        private void DisposePlayback(WaveOutEvent playback)
        {
            if (playback == null) { return; }
            try { playback.PlaybackStopped -= Speaker_PlaybackStopped; }
            catch { }
            try { playback.Stop(); }
            catch (Exception exception) { AppLogger.Error("Stopping voice playback failed.", exception); }
            try { playback.Dispose(); }
            catch (Exception exception) { AppLogger.Error("Disposing voice playback failed.", exception); }
        }

        /// <summary>
        /// Closes and then disposes; each failure is logged, not thrown.
        /// </summary>
        private static void DisposeUdp(UdpClient network)
        {
            if (network == null) { return; }
            try { network.Close(); }
            catch (Exception exception) { AppLogger.Error("Closing the voice UDP client failed.", exception); }
            try { network.Dispose(); }
            catch (Exception exception) { AppLogger.Error("Disposing the voice UDP client failed.", exception); }
        }
    }

    /// <summary>
    /// Carries the fault description; a blank message is replaced by a default.
    /// </summary>
    internal sealed class VoiceHardwareFaultEventArgs : EventArgs
    {
        internal VoiceHardwareFaultEventArgs(string message, Exception exception)
        {
            Message = string.IsNullOrWhiteSpace(message) ? "Voice hardware stopped unexpectedly." : message;
            Exception = exception;
        }

        internal string Message { get; private set; }
        internal Exception Exception { get; private set; }
    }
}

/*
 * Captures mono 16-bit audio from a recording device, using the first capture rate in a fallback
 * list that the device accepts. Each captured buffer becomes 8 kHz PCMU bytes raised through
 * FrameReady, together with a smoothed 0–100 speech level through LevelChanged; text goes out
 * through StatusChanged. SetEnabled and ConfigureDevice drive StartCapture and StopCapture, and
 * capture runs only while enabled and not disposed. syncRoot guards the live device, the active
 * capture rate and the startingCapture flag, which the capture callback reads on NAudio's thread.
 * CalculateSpeechMeterLevel and SmoothMeterLevel are static and internal, and the audio bridge
 * reuses them for incoming audio.
 */
using NAudio.Codecs;
using NAudio.Wave;
using System;
using System.Globalization;
using System.Linq;
using ObneBex;

namespace ObneBex.Services.Camera.Sipsorcery
{
    internal sealed class ReapersSharedConferenceMicrophone : IDisposable
    {
        /// <summary>
        /// Output rate for PCMU and also its RTP clock, so one encoded byte is one RTP timestamp
        /// unit.
        /// </summary>
        private const int RtpSampleRate = 8000;
        private const int BitsPerSample = 16;
        private const int Channels = 1;

        // Capture rates tried in order; the captured audio is resampled to 8 kHz for RTP.
        private static readonly int[] CaptureSampleRateCandidates = { 48000, 44100, 32000, 16000, 8000 };
        private readonly object syncRoot = new object();

        private NAudio.Wave.WaveInEvent microphone;
        /// <summary>
        /// -1 means no device chosen; StartCapture falls back to device 0 for this and for any
        /// index beyond the current device count.
        /// </summary>
        private int inputDeviceNumber = -1;
        private volatile bool enabled;
        private bool disposed;
        /// <summary>
        /// Set while StartCapture opens a device outside the lock, so a second StartCapture during
        /// that window returns instead of opening a second device.
        /// </summary>
        private bool startingCapture;
        /// <summary>
        /// Rate the live device records at; the callback resamples from it, and 0 makes the
        /// callback drop buffers.
        /// </summary>
        private int activeCaptureSampleRate;
        /// <summary>
        /// Meter state carried between buffers by SmoothMeterLevel; it is reset to 0 whenever
        /// capture stops or fails to start.
        /// </summary>
        private int smoothedMeterLevel;

        public bool IsRunning
        {
            get { lock (syncRoot) { return microphone != null; } }
        }

        public event EventHandler<int> LevelChanged;
        public event EventHandler<ReapersConferenceMicrophoneFrameEventArgs> FrameReady;
        public event EventHandler<string> StatusChanged;

        public void ConfigureDevice(int inputDevice)
        {
            bool restart;
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                // Restart only when capture is wanted and the device actually changes; while
                // disabled, the new index is just stored for the next StartCapture.
                restart = enabled && inputDeviceNumber != inputDevice;
                inputDeviceNumber = inputDevice;
            }

            if (restart)
            {
                // Stop first so StartCapture's microphone != null guard lets the new device open.
                StopCapture();
                StartCapture();
            }
        }

        public void SetEnabled(bool value)
        {
            if (disposed)
            {
                return;
            }

            // Set before starting or stopping so StartCapture's checks and the capture callback
            // see the new state.
            enabled = value;
            if (value)
            {
                StartCapture();
            }
            else
            {
                StopCapture();
            }
        }

        private void StartCapture()
        {
            lock (syncRoot)
            {
                // Returns when a device is already live or another call is mid-start, so repeated
                // SetEnabled(true) calls open only one device.
                if (disposed || !enabled || microphone != null || startingCapture)
                {
                    return;
                }

                startingCapture = true;
            }

            try
            {
                int actualDevices = NAudio.Wave.WaveInEvent.DeviceCount;
                if (actualDevices <= 0)
                {
                    RaiseStatus("Conference microphone unavailable: Windows reported no recording devices.");
                    RaiseLevel(0);
                    return;
                }

                int deviceNumber;
                lock (syncRoot)
                {
                    deviceNumber = inputDeviceNumber;
                }

                // An unset (-1) or stale index falls back to the first device; e.g. index 3 with
                // two devices present records from device 0.
                if (deviceNumber < 0 || deviceNumber >= actualDevices)
                {
                    deviceNumber = 0;
                }

                Exception lastPrimaryException = null;
                // The first rate whose StartRecording succeeds becomes the capture rate, so
                // buffers usually need resampling down to 8 kHz.
                for (int candidateIndex = 0; candidateIndex < CaptureSampleRateCandidates.Length; candidateIndex++)
                {
                    // Checked on each attempt because SetEnabled(false) or Dispose may run while
                    // devices are being opened.
                    if (disposed || !enabled)
                    {
                        return;
                    }

                    int primarySampleRate = CaptureSampleRateCandidates[candidateIndex];
                    // 20 ms buffers: at 48000 Hz a buffer holds 960 samples (1920 bytes), which
                    // resample to 160 PCMU bytes.
                    var primary = new NAudio.Wave.WaveInEvent
                    {
                        DeviceNumber = deviceNumber,
                        WaveFormat = new NAudio.Wave.WaveFormat(primarySampleRate, BitsPerSample, Channels),
                        BufferMilliseconds = 20,
                        NumberOfBuffers = 3
                    };
                    primary.DataAvailable += Microphone_DataAvailable;
                    primary.RecordingStopped += Microphone_RecordingStopped;

                    try
                    {
                        primary.StartRecording();
                        bool ownsCapture;
                        lock (syncRoot)
                        {
                            // Recording started outside the lock, so the state is re-checked; if
                            // capture was disabled or disposed, or another device took the slot
                            // meanwhile, this device is stopped and disposed instead of kept.
                            ownsCapture = !disposed && enabled && microphone == null;
                            if (ownsCapture)
                            {
                                microphone = primary;
                                activeCaptureSampleRate = primarySampleRate;
                            }
                        }

                        if (!ownsCapture)
                        {
                            primary.DataAvailable -= Microphone_DataAvailable;
                            primary.RecordingStopped -= Microphone_RecordingStopped;
                            try { primary.StopRecording(); } catch { }
                            primary.Dispose();
                            return;
                        }

                        // One-based fallback label, replaced by the driver's product name when the
                        // capabilities query returns one; a failing query keeps the fallback.
                        string microphoneName = "Microphone " + (deviceNumber + 1).ToString(CultureInfo.InvariantCulture);
                        try
                        {
                            NAudio.Wave.WaveInCapabilities capabilities = NAudio.Wave.WaveInEvent.GetCapabilities(deviceNumber);
                            if (!string.IsNullOrWhiteSpace(capabilities.ProductName))
                            {
                                microphoneName = capabilities.ProductName;
                            }
                        }
                        catch { }

                        RaiseStatus("Conference microphone capture live: " + microphoneName + " @ " + primarySampleRate.ToString(CultureInfo.InvariantCulture) + " Hz.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Only the latest failure is kept for the final status message; this
                        // device is disposed and the next rate is tried.
                        lastPrimaryException = ex;
                        primary.DataAvailable -= Microphone_DataAvailable;
                        primary.RecordingStopped -= Microphone_RecordingStopped;
                        try { primary.Dispose(); } catch { }
                    }
                }

                // Reached only when every candidate rate failed: the meter is zeroed and the last
                // error reported, leaving microphone null so a later StartCapture can retry.
                smoothedMeterLevel = 0;
                RaiseLevel(0);
                RaiseStatus("Conference microphone could not start with a supported voice format: " + (lastPrimaryException == null ? "unknown audio-device error." : lastPrimaryException.GetBaseException().Message));
            }
            finally
            {
                // Cleared on every exit, including early returns and exceptions, so a failed start
                // does not block later starts.
                lock (syncRoot)
                {
                    startingCapture = false;
                }
            }
        }

        private void StopCapture()
        {
            NAudio.Wave.WaveInEvent toStop;
            lock (syncRoot)
            {
                // The device is detached under the lock and stopped outside it, so the stop does
                // not run while holding syncRoot, which the capture callback also takes.
                toStop = microphone;
                microphone = null;
            }

            if (toStop != null)
            {
                try
                {
                    toStop.DataAvailable -= Microphone_DataAvailable;
                    toStop.RecordingStopped -= Microphone_RecordingStopped;
                    toStop.StopRecording();
                }
                catch { }
                try { toStop.Dispose(); } catch { }
            }

            // Runs even when no device was live, so subscribers always see the meter drop to 0.
            activeCaptureSampleRate = 0;
            smoothedMeterLevel = 0;
            RaiseLevel(0);
        }

        private void Microphone_DataAvailable(object sender, NAudio.Wave.WaveInEventArgs e)
        {
            try
            {
                int captureSampleRate;
                lock (syncRoot)
                {
                    // Only buffers from the current live device are processed; a sender that is no
                    // longer in microphone is ignored.
                    if (disposed || !enabled || microphone == null || !object.ReferenceEquals(microphone, sender))
                    {
                        return;
                    }

                    captureSampleRate = activeCaptureSampleRate;
                }

                if (e == null || e.Buffer == null || e.BytesRecorded < 2 || captureSampleRate <= 0)
                {
                    return;
                }

                // Samples are 16-bit little-endian; an odd trailing byte is ignored, e.g. 1921
                // bytes give 960 samples.
                int sampleCount = Math.Min(e.BytesRecorded, e.Buffer.Length) / 2;
                if (sampleCount <= 0)
                {
                    return;
                }

                var samples = new short[sampleCount];
                int peakSample = 0;
                double sumSquares = 0d;
                for (int i = 0; i < sampleCount; i++)
                {
                    int byteIndex = i * 2;
                    short sample = (short)(e.Buffer[byteIndex] | (e.Buffer[byteIndex + 1] << 8));
                    samples[i] = sample;
                    int magnitude = Math.Abs((int)sample);
                    if (magnitude > peakSample)
                    {
                        peakSample = magnitude;
                    }

                    // Normalised to -1..1 so that sumSquares / sampleCount is the mean square used
                    // for RMS.
                    double normalized = sample / 32768.0;
                    sumSquares += normalized * normalized;
                }

                int targetMeterLevel = CalculateSpeechMeterLevel(peakSample, sumSquares, sampleCount);
                int meterLevel = SmoothMeterLevel(ref smoothedMeterLevel, targetMeterLevel);
                RaiseLevel(meterLevel);

                byte[] encoded = ResampleAndEncodePcmu(samples, captureSampleRate);
                if (encoded.Length == 0)
                {
                    return;
                }

                var eventArgs = FrameReady;
                if (eventArgs != null)
                {
                    // The first argument is the encoded byte count, which at one PCMU byte per 8
                    // kHz sample is the frame's length in RTP clock units, e.g. 160 for 20 ms.
                    eventArgs(this, new ReapersConferenceMicrophoneFrameEventArgs((uint)encoded.Length, encoded));
                }
            }
            catch (Exception ex)
            {
                // A failure in one buffer is reported as status; later buffers are still
                // processed.
                RaiseStatus("Conference microphone sample processing failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Linear-interpolation resampler to 8 kHz followed by G.711 mu-law encoding, one output
        /// byte per output sample.
        /// </summary>
        private static byte[] ResampleAndEncodePcmu(short[] inputSamples, int inputSampleRate)
        {
            if (inputSamples == null || inputSamples.Length == 0 || inputSampleRate <= 0)
            {
                return new byte[0];
            }

            if (inputSampleRate == RtpSampleRate)
            {
                byte[] direct = new byte[inputSamples.Length];
                for (int i = 0; i < inputSamples.Length; i++)
                {
                    direct[i] = MuLawEncoder.LinearToMuLawSample(inputSamples[i]);
                }

                return direct;
            }

            // Output length is the input length scaled by 8000 / input rate, at least 1; e.g. 882
            // samples at 44100 Hz give round(160.0) = 160.
            int outputCount = Math.Max(1, (int)Math.Round(inputSamples.Length * (RtpSampleRate / (double)inputSampleRate)));
            byte[] output = new byte[outputCount];
            // Distance in input samples between consecutive output samples, e.g. 6.0 at 48000 Hz
            // or 5.5125 at 44100 Hz.
            double step = inputSampleRate / (double)RtpSampleRate;

            for (int i = 0; i < outputCount; i++)
            {
                double sourcePosition = i * step;
                int index = (int)sourcePosition;
                // At or past the second-to-last input sample there is no right neighbour, so the
                // last sample is repeated rather than reading beyond the array.
                if (index >= inputSamples.Length - 1)
                {
                    index = inputSamples.Length - 1;
                    output[i] = MuLawEncoder.LinearToMuLawSample(inputSamples[index]);
                    continue;
                }

                // At 44100 Hz, output 159 sits at 876.4875, so it blends sample 876 with 0.4875 of
                // the step toward sample 877.
                double fraction = sourcePosition - index;
                double value = inputSamples[index] + ((inputSamples[index + 1] - inputSamples[index]) * fraction);
                int clamped = Math.Max(short.MinValue, Math.Min(short.MaxValue, (int)Math.Round(value)));
                output[i] = MuLawEncoder.LinearToMuLawSample((short)clamped);
            }

            return output;
        }

        private void Microphone_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // Stops while disabled or disposed report nothing; only a stop that carries an
            // exception produces a status message.
            if (disposed || enabled == false)
            {
                return;
            }

            if (e != null && e.Exception != null)
            {
                RaiseStatus("Conference microphone stopped: " + e.Exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Maps a buffer's peak and sum of squared normalised samples to 0–100 on a dB scale, for
        /// outgoing and incoming audio alike.
        /// </summary>
        internal static int CalculateSpeechMeterLevel(int peakSample, double sumSquares, int sampleCount)
        {
            if (peakSample <= 0 || sampleCount <= 0 || sumSquares <= 0d)
            {
                return 0;
            }

            double normalizedPeak = Math.Min(1d, peakSample / 32768d);
            double rms = Math.Sqrt(Math.Max(0d, sumSquares / sampleCount));
            // RMS is floored at 1e-6 before the log, so silence gives -120 dB instead of negative
            // infinity.
            double rmsDb = 20d * Math.Log10(Math.Max(rms, 0.000001d));

            // Suppress very quiet background bursts. The threshold is intentionally low for normal quiet talkers.
            if (rmsDb < -58d && normalizedPeak < 0.012d)
            {
                return 0;
            }

            // The louder of RMS and a fifth of the peak drives the meter, so short loud transients
            // still register: a peak of 0.5 with RMS 0.05 uses 0.1.
            double signal = Math.Max(rms, normalizedPeak * 0.20d);
            double signalDb = 20d * Math.Log10(Math.Max(signal, 0.000001d));
            if (signalDb <= -55d)
            {
                return 0;
            }

            // -55 dB -> 0%, -8 dB -> 100%.
            double percent = ((signalDb + 55d) / 47d) * 100d;
            // E.g. a signal of 0.1 is -20 dB, giving (35 / 47) * 100 = 74.5, rounded to 74;
            // anything above -8 dB clamps to 100.
            return Math.Max(0, Math.Min(100, (int)Math.Round(percent)));
        }

        /// <summary>
        /// Exponential smoothing that rises fast (72% of the gap per call) and falls slowly (32%),
        /// updating current in place: from 0 toward 74 gives round(53.28) = 53, then toward 0 gives
        /// round(36.04) = 36.
        /// </summary>
        internal static int SmoothMeterLevel(ref int current, int target)
        {
            target = Math.Max(0, Math.Min(100, target));
            const double attack = 0.72d;
            const double release = 0.32d;
            double alpha = target >= current ? attack : release;
            current = (int)Math.Round(current + ((target - current) * alpha));
            // Rounding alone would stall above silence (from 1 toward 0 gives round(0.68) = 1
            // every time), so small residues snap to 0.
            if (target == 0 && current <= 2)
            {
                current = 0;
            }

            return current;
        }

        private void RaiseLevel(int level)
        {
            var eventArgs = LevelChanged;
            if (eventArgs != null)
            {
                eventArgs(this, Math.Max(0, Math.Min(100, level)));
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

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // enabled is cleared before stopping so a running StartCapture loop and the callbacks
            // bail out, and StopCapture's final level 0 reaches subscribers before the events are
            // cleared.
            enabled = false;
            StopCapture();
            disposed = true;
            LevelChanged = null;
            FrameReady = null;
            StatusChanged = null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.Wave;
using ObneBex.Services.Voice;

namespace ObneBex
{
    /// <summary>
    /// Room voice and private voice state: the voice core fields, meters, push-to-talk timers and
    /// certification counters, the advanced voice panel flags, and the dedicated private voice
    /// transport (passivePrivateVoiceHardware) with its receive path and Opus 48 kHz codec.
    /// </summary>
    public partial class MainWindow
    {
        // Voice core. voiceFormat and voiceReceiveCoordinator are set in the constructor.
        private WaveFormat voiceFormat;
        private VoiceReceiveCoordinator voiceReceiveCoordinator;
        private int selectedInputDeviceNumber = 0;
        private long voicePacketCounter;
        private long voiceSequence;
        private bool roomVoiceToggleInProgress;

        /// <summary>
        /// Int backing fields so the states can be swapped atomically with Interlocked. 0 is Off,
        /// open mic off and incoming voice not muted.
        /// </summary>
        private int voiceTransmitStateValue;
        private int roomOpenMicPreferenceValue;
        private int incomingVoiceMutedValue;
        private int voiceHardwareFaultHandling;

        // Meters. The percents are read by the settings live meters; the tick and level pairs
        // throttle the UI updates (TryBeginMeterUiUpdate).
        private int currentMicLevelPercent;
        private int currentIncomingLevelPercent;
        private long lastMicMeterUiUpdateTicks;
        private int lastMicMeterRequestedLevel;
        private long lastIncomingMeterUiUpdateTicks;
        private int lastIncomingMeterRequestedLevel;
        private long lastPrivateIncomingMeterUiUpdateTicks;
        private int lastPrivateIncomingMeterRequestedLevel;
        private long lastPrivateMicMeterUiUpdateTicks;
        private int lastPrivateMicMeterRequestedLevel;

        private DispatcherTimer talkingIconTimer;
        private DispatcherTimer voiceMeterDecayTimer;
        private DispatcherTimer roomPushToTalkSafetyTimer;
        private System.Threading.Timer roomPushToTalkHardReleaseTimer;

        // Audio device recovery.
        private DispatcherTimer audioDeviceRecoveryTimer;
        private int audioDeviceRecoveryStablePolls;
        private bool audioDeviceRecoveryTickInProgress;
        private int audioDeviceRecoveryGeneration;
        private bool audioDeviceRecoveryActive;

        // Push-to-talk stress certification (Ctrl+Shift+F12).
        private bool pttCertificationActive;
        private PttCertificationInputPath pttCertificationInputPath = PttCertificationInputPath.None;
        private DispatcherTimer pttCertificationTimer;
        private DateTime pttCertificationStartedUtc = DateTime.MinValue;
        private TimeSpan pttCertificationActiveElapsed = TimeSpan.Zero;
        private DateTime pttCertificationLastTickUtc = DateTime.MinValue;
        private bool pttCertificationPauseNoticeShown;
        private int pttCertificationRapidMouseReleases;
        private int pttCertificationSpaceReleases;
        private int pttCertificationDragOffReleases;
        private int pttCertificationDeactivateReleases;
        private int pttCertificationColdFailures;
        private bool pttCertificationPointerLeftWhileHeld;
        private bool pttCertificationMousePressObserved;
        private bool pttCertificationKeyboardPressObserved;
        private bool pttCertificationDragObservedForCurrentPress;

        // Advanced voice panel.
        private bool advancedVoicePinned;
        private bool advancedVoiceExpandedPreference;
        private bool advancedVoiceAutoExpandedThisSession;
        private bool restoringAdvancedVoicePreferences;
        private bool skipSettingsSave;
        private DoubleAnimation voiceTransmitPulseOpacityAnimation;

        /// <summary>
        /// Virtual key code of the Space bar for GetAsyncKeyState.
        /// </summary>
        private const int VirtualKeySpace = 0x20;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        // Private voice transport.
        private bool passivePrivateVoiceEnabled;
        private PrivateChatRuntimeWindow passivePrivateVoiceWindow;
        private long privateVoicePacketCounter;
        private VoiceReceiveCoordinator privateVoiceReceiveCoordinator;
        private long dedicatedPrivateMicSignalFrames;
        private long dedicatedPrivateAudioSentPackets;
        private long dedicatedPrivateAudioReceivedPackets;
        private DateTime passivePrivateVoiceRetryAfterUtc = DateTime.MinValue;

        // Opus 48 kHz private voice. One frame is 20 ms at 48 kHz; PCM peers get 16 kHz.
        private const int PrivateVoiceOpus48SampleRate = 48000;
        private const int PrivateVoiceOpus48FrameSamples = 960;
        private const int PrivateVoiceLegacyPcmSampleRate = 16000;
        private Concentus.IOpusEncoder privateVoiceOpus48Encoder;
        private Concentus.IOpusDecoder privateVoiceOpus48Decoder;
        private bool privateVoiceOpus48Unavailable;

        /// <summary>
        /// Opus is on locally while the Concentus codec can be created. A failure is logged once
        /// and private voice keeps the PCM fallback from then on.
        /// </summary>
        private bool IsPrivateVoiceOpus48LocallyEnabled()
        {
            if (privateVoiceOpus48Unavailable)
                return false;

            try
            {
                return EnsurePrivateVoiceOpus48Encoder() != null;
            }
            catch (Exception ex)
            {
                privateVoiceOpus48Unavailable = true;
                AppLogger.Error("PRIVATE VOICE OPUS48 is unavailable; private voice falls back to PCM.", ex);
                return false;
            }
        }

        /// <summary>
        /// The join announces Opus with the same suffix the audio packets carry.
        /// </summary>
        private string GetPrivateVoiceOpus48JoinSuffix()
        {
            return IsPrivateVoiceOpus48LocallyEnabled() ? "|OPUS48" : string.Empty;
        }

        /// <summary>
        /// Resolves the peer from the coordinator target and the bound window. A window bound to a
        /// different user gives an empty target, so audio is never sent to an unintended peer.
        /// </summary>
        private string GetPrivateVoiceNetworkTargetV92(PrivateChatRuntimeWindow window, string targetUser)
        {
            string target = CleanUserDisplayName(targetUser ?? string.Empty).Trim();
            string windowTarget = window == null ? string.Empty : CleanUserDisplayName(window.TargetUser ?? string.Empty).Trim();

            if (target.Length == 0)
                return windowTarget;

            if (windowTarget.Length > 0 &&
                !string.Equals(target, windowTarget, StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Warn("PRIVATE VOICE: target " + target + " does not match the bound window " + windowTarget + "; packet not routed.");
                return string.Empty;
            }

            return target;
        }

        /// <summary>
        /// A target is used only as it stands: one that protocol cleaning would change (a pipe or
        /// line break in it), one longer than a voice identity (128) or the local user is refused
        /// with an empty result.
        /// </summary>
        private string CleanPrivateVoiceNetworkTargetV95(string target)
        {
            string trimmed = (target ?? string.Empty).Trim();
            string clean = CleanNetworkText(trimmed);

            if (clean.Length == 0 ||
                clean.Length > 128 ||
                !string.Equals(clean, trimmed, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            if (string.Equals(clean, CleanNetworkText(username), StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            return clean;
        }

        /// <summary>
        /// Hooks the dedicated private hardware and builds the private receive coordinator, which
        /// reads the dedicated socket and decodes |OPUS48 or legacy PCM before playback on the
        /// private speaker.
        /// </summary>
        private void InitializePassivePrivateVoiceReceive()
        {
            passivePrivateVoiceHardware.DataAvailable += PassivePrivateVoiceHardware_DataAvailable;
            passivePrivateVoiceHardware.HardwareFaulted += PassivePrivateVoiceHardware_HardwareFaulted;

            privateVoiceReceiveCoordinator = new VoiceReceiveCoordinator(
                () => passivePrivateVoiceHardware.UdpClient,
                () => false,
                () => privateVoiceEnabled || IsPassivePrivateVoiceReceiveEnabled(),
                () => muteVoice,
                () => username,
                () => roomName,
                () => privateVoiceEnabled ? privateVoiceTargetCoordinator.TargetUser : passivePrivateVoiceTarget,
                () => voiceAuthToken,
                sender => mutedVoiceUsers.Contains(sender),
                CleanUserDisplayName,
                null,
                ShowPrivateVoiceReceiving,
                // The private chat window's playback slider (SetPrivateChatPlaybackVolumePercent)
                // on top of the speaker volume.
                (buffer, offset, length) => ObneBex.Voice.VoiceService.ApplyMicVolume(ApplySpeakerVolume(buffer, offset, length), length, privateChatPlaybackVolumePercent / 100.0),
                CalculateVoiceLevel,
                null,
                SetPrivateIncomingVoiceMeter,
                null,
                () => lastPrivateIncomingVoiceLevelTime = DateTime.Now,
                passivePrivateVoiceHardware.AddPlaybackSamples,
                DecodePrivateVoiceReceivePayload);
        }

        private byte[] DecodePrivateVoiceReceivePayload(byte[] packet, int offset, int length, string streamKey, long sequence, bool opus48)
        {
            lock (dedicatedPrivateReceiveSync)
            {
                dedicatedPrivateLastReceivedStream = streamKey ?? string.Empty;
                dedicatedPrivateLastReceivedSequence = sequence;
            }

            return opus48
                ? DecodePrivateVoiceOpus48Payload(packet, offset, length, streamKey, sequence)
                : PreparePrivateVoiceLegacyPcmForPlayback(packet, offset, length);
        }

        private void PassivePrivateVoiceHardware_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (privateVoiceEnabled)
                HandlePrivateVoiceMicData(e);
        }

        /// <summary>
        /// A fault during a call goes through the common fault path, which stops private voice and
        /// starts device recovery. A fault of the receive-only listener just releases it; the next
        /// maintenance tick tries to reopen it.
        /// </summary>
        private void PassivePrivateVoiceHardware_HardwareFaulted(object sender, VoiceHardwareFaultEventArgs e)
        {
            if (privateVoiceEnabled)
            {
                SharedVoiceHardware_HardwareFaulted(sender, e);
                return;
            }

            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                AppLogger.Warn("PRIVATE VOICE: passive receive hardware stopped: " + (e == null ? "unknown fault" : e.Message));
                if (!privateVoiceEnabled)
                {
                    passivePrivateVoiceRetryAfterUtc = DateTime.UtcNow.AddSeconds(5);
                    SuspendPassivePrivateVoiceTransport();
                }
            }));
        }

        /// <summary>
        /// Opens the dedicated private transport (mic, speaker, UDP to the voice port) at the best
        /// format and starts its receive loop. A failure throws to the caller, which tears the call
        /// down.
        /// </summary>
        private void StartDedicatedPrivateVoiceTransmitTransport(int inputDeviceNumber, int outputDeviceNumber, bool startMicrophone)
        {
            dedicatedPrivateInputDeviceNumber = inputDeviceNumber;
            dedicatedPrivateOutputDeviceNumber = outputDeviceNumber;
            Interlocked.Exchange(ref dedicatedPrivateMicSignalFrames, 0);
            Interlocked.Exchange(ref dedicatedPrivateAudioSentPackets, 0);
            Interlocked.Exchange(ref dedicatedPrivateAudioReceivedPackets, 0);

            privateVoiceReceiveCoordinator.Stop();

            StartPrivateVoiceHardwareWithBestFormat(
                Services.Configuration.EndpointConfigurationService.Current.ServerAddress,
                Services.Configuration.EndpointConfigurationService.Current.VoicePort,
                inputDeviceNumber,
                outputDeviceNumber,
                startMicrophone);

            privateVoiceReceiveCoordinator.Start();

            AppLogger.Info(
                "PRIVATE VOICE: dedicated transport running at " +
                privateVoiceHardwareSampleRate +
                " Hz, microphone " +
                (startMicrophone ? "on" : "off") +
                ".");
        }

        /// <summary>
        /// Stops the private receive loop and releases the dedicated mic, speaker and socket. The
        /// passive target stays armed, so ResumePassivePrivateVoiceReceive can reopen it.
        /// </summary>
        private void SuspendPassivePrivateVoiceTransport()
        {
            try
            {
                if (privateVoiceReceiveCoordinator != null)
                    privateVoiceReceiveCoordinator.Stop();

                passivePrivateVoiceHardware.Stop();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Suspending the private voice transport failed.", ex);
            }
        }

        private bool IsPassivePrivateVoiceReceiveEnabled()
        {
            return passivePrivateVoiceEnabled &&
                !string.IsNullOrWhiteSpace(passivePrivateVoiceTarget);
        }

        private static bool IsPrivateVoiceWindowAlive(PrivateChatRuntimeWindow window)
        {
            try
            {
                return window != null &&
                    window.Dispatcher != null &&
                    !window.Dispatcher.HasShutdownStarted &&
                    !window.Dispatcher.HasShutdownFinished;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// During a call the window is the call's; otherwise the passive listener's window, or the
        /// open chat with the passive target.
        /// </summary>
        private PrivateChatRuntimeWindow GetEffectivePrivateVoiceReceiveWindow()
        {
            if (privateVoiceEnabled)
            {
                return privateVoiceTargetCoordinator.ActiveWindow ??
                    GetPrivateVoiceWindowForTarget(privateVoiceTargetCoordinator.TargetUser);
            }

            if (!IsPassivePrivateVoiceReceiveEnabled())
                return null;

            PrivateChatRuntimeWindow window = passivePrivateVoiceWindow;
            if (IsPrivateVoiceWindowAlive(window))
                return window;

            return GetPrivateVoiceWindowForTarget(passivePrivateVoiceTarget);
        }

        /// <summary>
        /// Arms receive-only listening for the peer of an activated private chat, so the peer's
        /// private voice can be heard before this side starts talking.
        /// </summary>
        private void ArmPassivePrivateVoiceReceive(string targetUser, PrivateChatRuntimeWindow window)
        {
            targetUser = CleanUserDisplayName(targetUser);
            if (string.IsNullOrWhiteSpace(targetUser) || !IsPrivateVoiceWindowAlive(window))
                return;

            passivePrivateVoiceEnabled = true;
            passivePrivateVoiceTarget = targetUser;
            passivePrivateVoiceWindow = window;

            ResumePassivePrivateVoiceReceive();
        }

        /// <summary>
        /// Ends passive listening when its window closes. Without a running call the transport is
        /// released and the server registration is ended with PRIVATEVOICEOFF.
        /// </summary>
        private void DisarmPassivePrivateVoiceReceive(string targetUser, PrivateChatRuntimeWindow window)
        {
            targetUser = CleanUserDisplayName(targetUser);

            bool ownsListener =
                passivePrivateVoiceEnabled &&
                (ReferenceEquals(passivePrivateVoiceWindow, window) ||
                 string.Equals(passivePrivateVoiceTarget, targetUser, StringComparison.OrdinalIgnoreCase));

            if (!ownsListener)
                return;

            passivePrivateVoiceEnabled = false;
            passivePrivateVoiceTarget = string.Empty;
            passivePrivateVoiceWindow = null;

            if (privateVoiceEnabled)
                return;

            SuspendPassivePrivateVoiceTransport();
            SendPrivateVoiceOffToServerAsync();
        }

        /// <summary>
        /// Reopens the dedicated transport receive-only for the passive target while no private
        /// call is running, and registers it with the server.
        /// </summary>
        private void ResumePassivePrivateVoiceReceive()
        {
            try
            {
                if (privateVoiceEnabled ||
                    !IsPassivePrivateVoiceReceiveEnabled() ||
                    applicationShutdownCoordinator.IsRunning ||
                    applicationShutdownCoordinator.IsComplete ||
                    Dispatcher.HasShutdownStarted ||
                    Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                if (!IsPrivateVoiceWindowAlive(passivePrivateVoiceWindow) &&
                    GetPrivateVoiceWindowForTarget(passivePrivateVoiceTarget) == null)
                {
                    passivePrivateVoiceEnabled = false;
                    passivePrivateVoiceWindow = null;
                    return;
                }

                if (!IsRoomSessionReadyForFeatures())
                    return;

                // A freshly opened socket is registered at once; a running one only when the
                // target changed or the heartbeat is due.
                bool opened = false;
                if (!passivePrivateVoiceHardware.IsReceiveOnlyRunning &&
                    !passivePrivateVoiceHardware.IsRunning)
                {
                    // After a failed open the listener waits 5 seconds before the next try.
                    if (DateTime.UtcNow < passivePrivateVoiceRetryAfterUtc)
                        return;

                    int outputCount = SafeGetOutputDeviceCount();
                    if (outputCount <= 0)
                        return;

                    int outputDevice =
                        selectedOutputDeviceNumber < -1 || selectedOutputDeviceNumber >= outputCount
                            ? -1
                            : selectedOutputDeviceNumber;

                    dedicatedPrivateOutputDeviceNumber = outputDevice;

                    StartPrivateVoiceHardwareWithBestFormat(
                        Services.Configuration.EndpointConfigurationService.Current.ServerAddress,
                        Services.Configuration.EndpointConfigurationService.Current.VoicePort,
                        -1,
                        outputDevice,
                        false);

                    opened = true;
                    AppLogger.Info("PRIVATE VOICE: passive receive armed for " + passivePrivateVoiceTarget + ".");
                }

                privateVoiceReceiveCoordinator.Start();
                SendPassivePrivateVoiceJoin(opened);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("PRIVATE VOICE: passive receive could not start: " + ex.Message);
                passivePrivateVoiceRetryAfterUtc = DateTime.UtcNow.AddSeconds(5);
                SuspendPassivePrivateVoiceTransport();
            }
        }

        /// <summary>
        /// Runs on the talking timer while no private call is on: reopens a dropped listener and
        /// keeps its registration alive through the 5 second private heartbeat.
        /// </summary>
        private void MaintainPassivePrivateVoiceReceive()
        {
            if (!IsPassivePrivateVoiceReceiveEnabled())
                return;

            if (!passivePrivateVoiceHardware.IsReceiveOnlyRunning &&
                !passivePrivateVoiceHardware.IsRunning)
            {
                ResumePassivePrivateVoiceReceive();
                return;
            }

            privateVoiceReceiveCoordinator.Start();
            SendPassivePrivateVoiceJoin(false);
        }

        /// <summary>
        /// The passive listener's VPJOIN: the same packet and throttle as SendPrivateVoiceJoin,
        /// for the passive target, sent from the dedicated socket.
        /// </summary>
        private void SendPassivePrivateVoiceJoin(bool force)
        {
            if (!privateVoiceEnabled && IsPassivePrivateVoiceReceiveEnabled())
                SendPrivateVoiceJoin(passivePrivateVoiceWindow, passivePrivateVoiceTarget, force);
        }

        /// <summary>
        /// The Mark calls count capture, send and receive on the dedicated transport, and log the
        /// first of each after the transport starts, so a one-way call shows where audio stops.
        /// </summary>
        private void MarkDedicatedPrivateVoiceMicSignal(int level)
        {
            if (Interlocked.Increment(ref dedicatedPrivateMicSignalFrames) == 1)
                AppLogger.Info("PRIVATE VOICE: first microphone frame captured, level " + level + ", device " + dedicatedPrivateInputDeviceNumber + ".");
        }

        private void MarkDedicatedPrivateVoiceAudioSent()
        {
            if (Interlocked.Increment(ref dedicatedPrivateAudioSentPackets) == 1)
                AppLogger.Info("PRIVATE VOICE: first audio packet sent.");
        }

        private void MarkDedicatedPrivateVoiceAudioReceived()
        {
            if (Interlocked.Increment(ref dedicatedPrivateAudioReceivedPackets) == 1)
            {
                string stream;
                long sequence;
                lock (dedicatedPrivateReceiveSync)
                {
                    stream = dedicatedPrivateLastReceivedStream;
                    sequence = dedicatedPrivateLastReceivedSequence;
                }

                AppLogger.Info("PRIVATE VOICE: first audio packet received, sequence " + sequence + ", output device " + dedicatedPrivateOutputDeviceNumber + ", stream " + stream + ".");
            }
        }

        /// <summary>
        /// Drops mute entries for users no longer in the room roster.
        /// </summary>
        private void CleanupMutedUsers()
        {
            HashSet<string> present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string user in roomUsers)
                present.Add(CleanUserDisplayName(user));

            mutedVoiceUsers.RemoveWhere(user => !present.Contains(user));
        }

        /// <summary>
        /// Drops talking marks for users no longer in the room roster.
        /// </summary>
        private void CleanupTalkingUsers()
        {
            HashSet<string> present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string user in roomUsers)
                present.Add(CleanUserDisplayName(user));

            List<string> gone = new List<string>();
            foreach (string user in talkingUsers.Keys)
            {
                if (!present.Contains(user))
                    gone.Add(user);
            }

            for (int i = 0; i < gone.Count; i++)
                talkingUsers.Remove(gone[i]);
        }

        /// <summary>
        /// The private chat window's microphone slider (GetPrivateChatMicVolumePercent) on top of
        /// the room microphone volume already applied to the frame.
        /// </summary>
        private byte[] ApplyPrivateChatMicVolume(byte[] data)
        {
            if (data == null)
                return data;

            return ObneBex.Voice.VoiceService.ApplyMicVolume(data, data.Length, privateChatMicVolumePercent / 100.0);
        }
    }
}

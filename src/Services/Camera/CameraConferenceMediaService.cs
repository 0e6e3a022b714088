/*
 * Owns the local side of camera conferencing: device lists, a participant roster, camera, mic and
 * share flags, and the current room and call target. It wraps three media sources, the camera
 * preview bridge for local capture, a native WebRTC bridge, and a SIPSorcery engine created on
 * demand by EnsureSipsorceryEngine, and re-raises their frame, peer, audio and ICE events as its
 * own. A call runs as BuildLocalOffer on the caller, BuildLocalAnswer with the offer payload on
 * the callee, then ApplyRemoteSignalAsync for each later signal, with HangUpAsync tearing the
 * engine down. Local frames reach the engine only while the preview runs and the service is
 * Joined. Nearly every change ends in RaiseState, which sends a full CameraConferenceMediaState
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using ObneBex.Services.Camera.Sipsorcery;

namespace ObneBex.Services.Camera
{
    public sealed class CameraConferenceMediaService : IDisposable
    {
        /// <summary>
        /// Device lists are cleared and refilled as a whole on each refresh and exposed only
        /// through read-only wrappers.
        /// </summary>
        private readonly List<CameraConferenceDevice> cameras = new List<CameraConferenceDevice>();
        private readonly List<CameraConferenceDevice> microphones = new List<CameraConferenceDevice>();
        private readonly List<CameraConferenceDevice> speakers = new List<CameraConferenceDevice>();
        /// <summary>
        /// When non-empty this message overrides CameraAvailabilityText; refreshes and a successful
        /// preview start clear it, and a failed start sets it.
        /// </summary>
        private string lastCameraOpenError = "";
        private readonly List<CameraConferenceParticipant> participants = new List<CameraConferenceParticipant>();
        private readonly ICameraConferenceNativeWebRtcBridge nativeBridge = new CameraConferenceNativeWebRtcBridge();
        private readonly ReapersCameraPreviewBridge cameraPreviewBridge = new ReapersCameraPreviewBridge();
        /// <summary>
        /// Created lazily by EnsureSipsorceryEngine and set back to null by HangUpAsync and
        /// Dispose, so every use in this class checks it for null first or goes through
        /// EnsureSipsorceryEngine.
        /// </summary>
        private ReapersSipsorceryConferenceEngine sipsorceryEngine;
        /// <summary>
        /// Remembered device numbers, applied to the engine when it is created and whenever
        /// ConfigureAudioDevices runs.
        /// </summary>
        private int audioInputDeviceNumber = 0;
        private int audioOutputDeviceNumber = -1;
        private bool disposed;
        /// <summary>
        /// Placeholder status until CheckNativeWebRtc replaces it; HangUpAsync reads its EngineName
        /// to decide whether to rethrow a native failure.
        /// </summary>
        private NativeWebRtcStatus nativeStatus = new NativeWebRtcStatus { IsAvailable = false, EngineName = "Native WebRTC", Details = "Not checked yet." };

        public bool PreviewRunning { get; private set; }
        public bool Joined { get; private set; }
        public bool CameraEnabled { get; private set; }
        public bool MicrophoneEnabled { get; private set; }
        public bool ScreenShareEnabled { get; private set; }
        public string CurrentRoom { get; private set; } = "";
        public string CurrentTarget { get; private set; } = "";

        public event EventHandler<CameraConferenceMediaState> StateChanged;
        public event EventHandler<CameraConferenceVideoFrame> LocalFrameReady;
        public event EventHandler<CameraConferenceVideoFrame> RemoteFrameReady;
        public event EventHandler<ReapersConferenceParticipantChangedEventArgs> ParticipantChanged;
        public event EventHandler<CameraConferenceAudioLevelEventArgs> AudioLevelChanged;
        public event Action<ReapersWebRtcSignal> LocalIceCandidateReady;
        public event EventHandler<ReapersWebRtcStateChangedEventArgs> PeerStateChanged;
        public event EventHandler<ReapersConferenceRecoverySignalEventArgs> RecoverySignalReady;

        /// <summary>
        /// Only audio devices are enumerated at startup; the camera list stays empty, so
        /// HasCameraDevice is false until RefreshDevices runs.
        /// </summary>
        public CameraConferenceMediaService()
        {
            cameraPreviewBridge.LocalFrameReady += CameraPreviewBridge_LocalFrameReady;
            cameraPreviewBridge.StatusChanged += CameraPreviewBridge_StatusChanged;
            RefreshStartupAudioDevices();
        }

        private void CameraPreviewBridge_LocalFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            // Frames are dropped after dispose or while the camera is off or the preview is
            // stopped, so pausing stops both the LocalFrameReady event and forwarding to the
            // engine.
            if (disposed || frame == null || !frame.IsValid || !CameraEnabled || !PreviewRunning) return;
            ForwardLocalVideoFrame(frame);
            var handler = LocalFrameReady;
            if (handler != null) handler(this, frame);
        }

        private void ForwardLocalVideoFrame(CameraConferenceVideoFrame frame)
        {
            // Sending also needs Joined and a live engine; a send error is logged and swallowed so
            // one bad frame does not break the capture event chain.
            if (disposed || frame == null || !frame.IsValid || !Joined) return;
            // Copying the field to a local keeps the null check and the call on the same engine
            // even if HangUpAsync clears the field in between.
            var engine = sipsorceryEngine;
            if (engine == null) return;
            try
            {
                engine.SendVideoFrame(frame);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ForwardLocalVideoFrame failed safely.", ex);
            }
        }

        private void CameraPreviewBridge_StatusChanged(object sender, string message)
        {
            if (!string.IsNullOrWhiteSpace(message)) RaiseState(message);
        }

        public bool LocalCaptureRunning { get { return cameraPreviewBridge.IsRunning; } }
        public DateTime LastLocalFrameUtc { get { return cameraPreviewBridge.LastFrameUtc; } }
        /// <summary>
        /// True only after a refresh found a camera or added the default fallback entry.
        /// </summary>
        public bool HasCameraDevice { get { return cameras != null && cameras.Count > 0; } }
        public string CameraAvailabilityText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(lastCameraOpenError)) return lastCameraOpenError;
                return HasCameraDevice ? "Camera available" : "No camera detected";
            }
        }

        /// <summary>
        /// AsReadOnly wraps the live list, so callers see later refreshes and roster changes but
        /// cannot modify them.
        /// </summary>
        public IList<CameraConferenceDevice> Cameras { get { return cameras.AsReadOnly(); } }
        public IList<CameraConferenceDevice> Microphones { get { return microphones.AsReadOnly(); } }
        public IList<CameraConferenceDevice> Speakers { get { return speakers.AsReadOnly(); } }
        public IList<CameraConferenceParticipant> Participants { get { return participants.AsReadOnly(); } }
        public NativeWebRtcStatus NativeStatus { get { return nativeStatus; } }

        private void EnsureNativeFrameEvents()
        {
            try
            {
                // Removing before adding keeps one subscription per handler, since this runs from
                // several entry points and would otherwise stack duplicates.
                nativeBridge.LocalFrameReady -= NativeBridge_LocalFrameReady;
                nativeBridge.RemoteFrameReady -= NativeBridge_RemoteFrameReady;
                nativeBridge.LocalFrameReady += NativeBridge_LocalFrameReady;
                nativeBridge.RemoteFrameReady += NativeBridge_RemoteFrameReady;
            }
            catch (Exception ex) { AppLogger.Error("EnsureNativeFrameEvents failed.", ex); }
        }

        /// <summary>
        /// Native bridge frames are passed on without the camera and preview checks applied to
        /// preview-bridge frames.
        /// </summary>
        private void NativeBridge_LocalFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            var handler = LocalFrameReady;
            if (handler != null) handler(this, frame);
        }

        private void NativeBridge_RemoteFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            var handler = RemoteFrameReady;
            if (handler != null) handler(this, frame);
        }

        public NativeWebRtcStatus CheckNativeWebRtc()
        {
            EnsureNativeFrameEvents();
            string sip = ReapersSipsorceryRuntimeCheck.GetStatus();
            var raw = nativeBridge.CheckStatus();
            // Readiness is a case-insensitive search for 'ready' in the runtime status text; for
            // example status 'SIPSorcery ready' with an unavailable native bridge gives
            // IsAvailable true and engine name 'SIPSorcery WebRTC'.
            bool sipReady = !string.IsNullOrWhiteSpace(sip) && sip.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0;
            // The SIPSorcery name wins whenever its runtime is ready; StartOneToOneCallAsync and
            // HangUpAsync later branch on that name.
            nativeStatus = new NativeWebRtcStatus
            {
                IsAvailable = sipReady || (raw != null && raw.IsAvailable),
                EngineName = sipReady ? "SIPSorcery WebRTC" : (raw == null ? "WebRTC" : raw.EngineName),
                Details = sip + (raw == null ? "" : " | Windows camera layer: " + raw.Details)
            };
            RaiseState("WebRTC check: " + nativeStatus.ToString());
            return nativeStatus;
        }

        private void RefreshStartupAudioDevices()
        {
            // Clears cameras as well, since only audio is enumerated here.
            cameras.Clear();
            microphones.Clear();
            speakers.Clear();
            lastCameraOpenError = "";
            ReapersConferenceDeviceSnapshot audio = ReapersConferenceDeviceCatalog.RefreshAudioOnly();
            microphones.AddRange(audio.Microphones);
            speakers.AddRange(audio.Speakers);
        }

        public void RefreshDevices()
        {
            cameras.Clear();
            microphones.Clear();
            speakers.Clear();
            lastCameraOpenError = "";
            ReapersConferenceDeviceSnapshot snapshot = ReapersConferenceDeviceCatalog.Refresh();
            cameras.AddRange(snapshot.Cameras);
            microphones.AddRange(snapshot.Microphones);
            speakers.AddRange(snapshot.Speakers);

            // If enumeration found no camera but the preview bridge reports one, a single
            // placeholder entry with id 'directshow-default' is added so HasCameraDevice turns
            // true.
            if (cameras.Count == 0 && ReapersCameraPreviewBridge.HasAnyCamera())
            {
                cameras.Add(new CameraConferenceDevice
                {
                    Id = "directshow-default",
                    Name = "Windows default camera"
                });
            }

            RaiseState("Devices refreshed. " + snapshot.CameraStatus + " " + snapshot.AudioStatus);
        }

        public async Task StartPreviewAsync(string userName)
        {
            try
            {
                EnsureNativeFrameEvents();
                string local = string.IsNullOrWhiteSpace(userName) ? "Local User" : userName.Trim();

                cameraPreviewBridge.SetEnabled(true);
                // Only the first camera supplies the name in status messages; the bridge is
                // started with the local user name, not a device id.
                CameraConferenceDevice selectedCamera = cameras.Count > 0 ? cameras[0] : null;
                string selectedCameraName = selectedCamera == null ? "Windows default camera" : selectedCamera.Name;
                RaiseState("Opening Windows default camera" + (selectedCamera == null ? " (device enumeration returned no entries)" : " (detected: " + selectedCameraName + ")"));
                await cameraPreviewBridge.StartAsync(local).ConfigureAwait(false);

                // Flags are set only after StartAsync completes; ConfigureAwait(false) means this
                // and the following RaiseState may run on a thread-pool thread.
                CameraEnabled = true;
                PreviewRunning = true;
                lastCameraOpenError = "";
                RaiseState("Camera preview started: " + selectedCameraName);
            }
            catch (Exception ex)
            {
                // On failure the flags are cleared and the base exception message is kept for
                // CameraAvailabilityText, then the exception is rethrown to the caller.
                PreviewRunning = false;
                CameraEnabled = false;
                lastCameraOpenError = "Camera could not start: " + ex.GetBaseException().Message;
                RaiseState(lastCameraOpenError);
                throw;
            }
        }

        /// <summary>
        /// Disables the camera in the bridge instead of stopping capture; bridge errors are logged,
        /// and the returned task is already complete.
        /// </summary>
        public Task PausePreviewAsync()
        {
            CameraEnabled = false;
            PreviewRunning = false;
            try { cameraPreviewBridge.SetCameraEnabled(false); } catch (Exception ex) { AppLogger.Error("PausePreviewAsync failed safely.", ex); }
            RaiseState(HasCameraDevice ? "Camera preview stopped" : "No camera detected");
            return Task.FromResult(true);
        }

        public async Task StopPreviewAsync()
        {
            // Each bridge stops in its own try, so a failure in one still lets the other stop and
            // the flags reset.
            try { await cameraPreviewBridge.StopAsync().ConfigureAwait(false); } catch (Exception ex) { AppLogger.Error("StopPreviewAsync failed.", ex); }
            try { await nativeBridge.StopLocalPreviewAsync().ConfigureAwait(false); } catch (Exception ex) { AppLogger.Error("StopPreviewAsync failed.", ex); }
            PreviewRunning = false;
            CameraEnabled = false;
            RaiseState(HasCameraDevice ? "Camera preview stopped" : "No camera detected");
        }

        public void ConfigureAudioDevices(int inputDeviceNumber, int outputDeviceNumber)
        {
            // A negative input number is stored as 0, for example -1 becomes 0; the output number
            // is kept as given. A live engine receives the new values at once; otherwise they wait
            // for the next engine.
            audioInputDeviceNumber = inputDeviceNumber < 0 ? 0 : inputDeviceNumber;
            audioOutputDeviceNumber = outputDeviceNumber;
            if (sipsorceryEngine != null)
            {
                sipsorceryEngine.ConfigureAudioDevices(audioInputDeviceNumber, audioOutputDeviceNumber);
            }
        }

        public Task JoinRoomAsync(string roomName)
        {
            EnsureNativeFrameEvents();
            // Safe strips pipe, CR and LF characters, so a name made only of them is rejected like
            // a blank one.
            CurrentRoom = Safe(roomName);
            if (string.IsNullOrWhiteSpace(CurrentRoom)) throw new ArgumentException("A conference room name is required.", nameof(roomName));
            Joined = true;
            RaiseState("Joined media room: " + CurrentRoom);
            return Task.CompletedTask;
        }

        public Task LeaveRoomAsync()
        {
            // Leaving mutes the engine but keeps it alive and leaves CameraEnabled and CurrentRoom
            // unchanged; clearing PreviewRunning also stops local frames from being forwarded.
            Joined = false;
            PreviewRunning = false;
            MicrophoneEnabled = false;
            ScreenShareEnabled = false;
            CurrentTarget = "";
            if (sipsorceryEngine != null) sipsorceryEngine.SetMicrophoneEnabled(false);
            RaiseState("Left media room");
            return Task.FromResult(true);
        }

        public async Task StartOneToOneCallAsync(string targetUser)
        {
            EnsureNativeFrameEvents();
            CurrentTarget = Safe(targetUser);
            if (string.IsNullOrWhiteSpace(CurrentTarget)) throw new ArgumentException("A call target is required.", nameof(targetUser));
            // This refreshes nativeStatus, whose engine name picks the path below.
            NativeWebRtcStatus status = CheckNativeWebRtc();
            if (status == null || !status.IsAvailable)
            {
                throw new InvalidOperationException("WebRTC is not ready. " + (status == null ? "No runtime status was returned." : status.Details));
            }

            // On the SIPSorcery path no offer is made here; the engine is only created with an
            // empty local user, and BuildLocalOffer produces the offer.
            if (status.EngineName.IndexOf("SIPSorcery", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                EnsureSipsorceryEngine("");
                Joined = true;
                RaiseState("SIPSorcery media session ready: " + CurrentTarget);
                return;
            }

            await nativeBridge.StartCallAsync(CurrentTarget).ConfigureAwait(false);
            Joined = true;
            RaiseState("Native one-to-one media bridge ready: " + CurrentTarget);
        }

        public void CloseWebRtcCall(string callId, string reason)
        {
            // After Safe, a blank id or a missing engine makes this a no-op with no state event; a
            // blank reason falls back to a fixed text.
            callId = Safe(callId);
            if (string.IsNullOrWhiteSpace(callId) || sipsorceryEngine == null) return;
            sipsorceryEngine.CloseCall(callId, string.IsNullOrWhiteSpace(reason) ? "Conference peer closed." : reason.Trim());
            RaiseState("Conference peer closed: " + callId);
        }

        public async Task HangUpAsync()
        {
            // A native hang-up failure is held so the SIPSorcery engine and the flags are still
            // cleaned up first.
            Exception nativeFailure = null;
            try
            {
                await nativeBridge.HangUpAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                nativeFailure = ex;
            }

            // Only three of the six engine handlers are detached here; the engine is disposed and
            // the field cleared, so the next call or microphone toggle builds a fresh engine
            // through EnsureSipsorceryEngine.
            if (sipsorceryEngine != null)
            {
                sipsorceryEngine.RemoteVideoFrameReady -= SipsorceryEngine_RemoteVideoFrameReady;
                sipsorceryEngine.ParticipantChanged -= SipsorceryEngine_ParticipantChanged;
                sipsorceryEngine.AudioLevelChanged -= SipsorceryEngine_AudioLevelChanged;
                sipsorceryEngine.Dispose();
                sipsorceryEngine = null;
            }

            CurrentTarget = "";
            Joined = false;
            MicrophoneEnabled = false;
            ScreenShareEnabled = false;
            RaiseState("Conference media peers ended");
            // The held failure is rethrown only when the engine name lacks 'SIPSorcery';
            // ExceptionDispatchInfo keeps its original stack trace.
            if (nativeFailure != null && (nativeStatus == null || nativeStatus.EngineName.IndexOf("SIPSorcery", StringComparison.OrdinalIgnoreCase) < 0)) ExceptionDispatchInfo.Capture(nativeFailure).Throw();
        }

        public Task SetCameraEnabledAsync(bool enabled)
        {
            // Enabling is refused when no camera is known; the task result reports false and the
            // bridge camera is forced off.
            if (enabled && !HasCameraDevice)
            {
                CameraEnabled = false;
                try { cameraPreviewBridge.SetCameraEnabled(false); } catch (Exception ex) { AppLogger.Error("SetCameraEnabledAsync failed.", ex); }
                RaiseState("No camera detected");
                return Task.FromResult(false);
            }

            CameraEnabled = enabled;
            // If the bridge throws, the camera flag is rolled back and the task result is false
            // instead of a faulted task.
            try { cameraPreviewBridge.SetEnabled(enabled); }
            catch (Exception ex) { CameraEnabled = false; RaiseState("Camera error: " + ex.Message); return Task.FromResult(false); }
            RaiseState(enabled ? "Camera enabled" : "Camera disabled");
            return Task.FromResult(true);
        }

        public Task SetMicrophoneEnabledAsync(bool enabled)
        {
            // Returns false after dispose without touching any state.
            if (disposed) return Task.FromResult(false);
            MicrophoneEnabled = enabled;
            var engine = sipsorceryEngine;
            // Enabling creates the engine if needed, so the microphone works before any call
            // exists; disabling with no engine only changes the flag.
            if (enabled && engine == null)
            {
                engine = EnsureSipsorceryEngine(string.Empty);
            }

            if (engine != null)
            {
                try { engine.SetMicrophoneEnabled(enabled); }
                catch (Exception ex)
                {
                    // On failure the flag and the engine are both forced off; a second error while
                    // muting is ignored so the first message is reported.
                    MicrophoneEnabled = false;
                    try { engine.SetMicrophoneEnabled(false); } catch { }
                    RaiseState("Microphone control failed: " + ex.Message);
                    return Task.FromResult(false);
                }
            }

            RaiseState(enabled ? "Microphone enabled" : "Microphone muted");
            return Task.FromResult(true);
        }

        public void PublishScreenShareFrame(CameraConferenceVideoFrame frame)
        {
            // Screen frames take the same route as camera frames, to the engine when Joined and
            // then to local listeners, but only while sharing is on.
            if (!ScreenShareEnabled || frame == null || !frame.IsValid) return;
            ForwardLocalVideoFrame(frame);
            var handler = LocalFrameReady;
            if (handler != null) handler(this, frame);
        }

        public Task SetScreenShareEnabledAsync(bool enabled)
        {
            // Only the flag changes; frames must still be pushed through PublishScreenShareFrame.
            ScreenShareEnabled = enabled;
            RaiseState(enabled ? "Screen share enabled" : "Screen share disabled");
            return Task.FromResult(true);
        }

        private ReapersSipsorceryConferenceEngine EnsureSipsorceryEngine(string localUser)
        {
            // An existing engine is kept and only has its local user updated, even to an empty
            // name when a caller passes one.
            if (sipsorceryEngine != null)
            {
                sipsorceryEngine.UpdateLocalUser(localUser);
                return sipsorceryEngine;
            }

            // A new engine gets the stored audio devices and the current microphone flag, so
            // settings made before it existed carry over.
            sipsorceryEngine = new ReapersSipsorceryConferenceEngine(localUser ?? "");
            sipsorceryEngine.RemoteVideoFrameReady += SipsorceryEngine_RemoteVideoFrameReady;
            sipsorceryEngine.LocalIceCandidateReady += SipsorceryEngine_LocalIceCandidateReady;
            sipsorceryEngine.PeerStateChanged += SipsorceryEngine_PeerStateChanged;
            sipsorceryEngine.ParticipantChanged += SipsorceryEngine_ParticipantChanged;
            sipsorceryEngine.AudioLevelChanged += SipsorceryEngine_AudioLevelChanged;
            sipsorceryEngine.RecoverySignalReady += SipsorceryEngine_RecoverySignalReady;
            sipsorceryEngine.ConfigureAudioDevices(audioInputDeviceNumber, audioOutputDeviceNumber);
            sipsorceryEngine.SetMicrophoneEnabled(MicrophoneEnabled);
            return sipsorceryEngine;
        }

        private void SipsorceryEngine_LocalIceCandidateReady(ReapersWebRtcSignal signal)
        {
            // Signals and peer events are dropped after dispose or when null.
            if (disposed || signal == null) return;
            var handler = LocalIceCandidateReady;
            if (handler != null) handler(signal);
        }

        private void SipsorceryEngine_PeerStateChanged(object sender, ReapersWebRtcStateChangedEventArgs e)
        {
            if (disposed || e == null) return;
            var handler = PeerStateChanged;
            if (handler != null) handler(this, e);
            // Subscribers get the raw event first, then a status line with the peer name, state
            // and detail.
            RaiseState("WebRTC peer " + e.RemoteUser + ": " + e.State.ToString() + " - " + e.Detail);
        }

        private void SipsorceryEngine_RecoverySignalReady(object sender, ReapersConferenceRecoverySignalEventArgs e)
        {
            if (disposed || e == null) return;
            var handler = RecoverySignalReady;
            if (handler != null) handler(this, e);
        }

        private void SipsorceryEngine_RemoteVideoFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            var handler = RemoteFrameReady;
            if (handler != null) handler(this, frame);
        }

        private void SipsorceryEngine_ParticipantChanged(object sender, ReapersConferenceParticipantChangedEventArgs e)
        {
            var handler = ParticipantChanged;
            if (handler != null) handler(this, e);
        }

        private void SipsorceryEngine_AudioLevelChanged(object sender, CameraConferenceAudioLevelEventArgs e)
        {
            var handler = AudioLevelChanged;
            // Null audio-level arguments are not passed on.
            if (handler != null && e != null) handler(this, e);
        }

        public string BuildLocalOffer(string callId, string fromUser, string toUser, string roomName)
        {
            var engine = EnsureSipsorceryEngine(fromUser);
            // GetAwaiter().GetResult() blocks the calling thread until the engine has built the
            // offer; its exceptions surface here directly.
            var signal = engine.StartCallAsync(toUser, roomName).GetAwaiter().GetResult();
            CurrentTarget = toUser ?? "";
            Joined = true;
            CurrentRoom = roomName ?? "";
            RaiseState("WebRTC offer created for " + CurrentTarget);
            // The encoded signal text is what the caller sends over its own signaling channel to
            // the other client.
            return ReapersWebRtcSignalCodec.Encode(signal);
        }

        public string BuildLocalAnswer(string callId, string fromUser, string toUser, string roomName)
        {
            // This overload always throws; an answer can only be built with the offer payload.
            throw new InvalidOperationException("The incoming WebRTC offer payload is required to create an answer.");
        }

        public string BuildLocalAnswer(string callId, string fromUser, string toUser, string roomName, string offerPayload)
        {
            ReapersWebRtcSignal offer;
            // The payload must decode and be of type Offer, otherwise InvalidOperationException is
            // thrown before any engine is created.
            if (!ReapersWebRtcSignalCodec.TryDecode(offerPayload, out offer) || offer == null || offer.Type != ReapersWebRtcSignalType.Offer)
            {
                throw new InvalidOperationException("The incoming WebRTC offer is invalid.");
            }

            var engine = EnsureSipsorceryEngine(fromUser);
            var answer = engine.AcceptOfferAsync(offer).GetAwaiter().GetResult();
            // A null toUser falls back to the offer's sender; an empty string is kept as is, for
            // example toUser '' leaves CurrentTarget ''.
            CurrentTarget = toUser ?? offer.FromUser ?? "";
            Joined = true;
            CurrentRoom = roomName ?? offer.Room ?? "";
            RaiseState("WebRTC offer accepted from " + CurrentTarget);
            return ReapersWebRtcSignalCodec.Encode(answer);
        }

        public string BuildIceCandidate(string callId, string fromUser, string toUser, int index)
        {
            return "";
        }

        public async Task ApplyRemoteSignalAsync(string payload)
        {
            ReapersWebRtcSignal signal;
            if (!ReapersWebRtcSignalCodec.TryDecode(payload, out signal) || signal == null)
            {
                throw new InvalidOperationException("The remote WebRTC signal is invalid.");
            }
            // The signal's ToUser is used as the engine's local user.
            var engine = EnsureSipsorceryEngine(signal.ToUser);
            await engine.HandleSignalAsync(signal).ConfigureAwait(false);
            // Any signal other than Hangup marks the service Joined and makes the sender the
            // target, unless FromUser is null.
            if (signal.Type != ReapersWebRtcSignalType.Hangup)
            {
                CurrentTarget = signal.FromUser ?? CurrentTarget;
                Joined = true;
            }
            else
            {
                // After a hangup, Joined stays true only while a room is set, and the target
                // clears only if the hangup came from it; for example target 'bob' and a hangup
                // from 'BOB' clears it, one from 'amy' does not.
                Joined = !string.IsNullOrWhiteSpace(CurrentRoom);
                if (string.Equals(CurrentTarget, signal.FromUser, StringComparison.OrdinalIgnoreCase)) CurrentTarget = string.Empty;
            }
            RaiseState("Remote WebRTC " + signal.Type + " applied.");
        }

        public CameraConferenceParticipant UpsertParticipant(string userName, string roomName, bool cameraEnabled, bool microphoneEnabled, bool screenShareEnabled)
        {
            userName = Safe(userName);
            roomName = Safe(roomName);
            // Blank names map to 'Unknown', so every blank name updates the same roster entry.
            if (string.IsNullOrWhiteSpace(userName)) userName = "Unknown";
            CameraConferenceParticipant participant = null;
            for (int i = 0; i < participants.Count; i++)
            {
                if (string.Equals(participants[i].UserName, userName, StringComparison.OrdinalIgnoreCase))
                {
                    participant = participants[i];
                    break;
                }
            }
            if (participant == null)
            {
                // New entries start at 100 quality; existing ones keep their pin, host-mute and
                // quality values, and only the room and media flags are overwritten.
                participant = new CameraConferenceParticipant { UserName = userName, RoomName = roomName, QualityPercent = 100 };
                participants.Add(participant);
            }
            participant.RoomName = roomName;
            participant.CameraEnabled = cameraEnabled;
            participant.MicrophoneEnabled = microphoneEnabled;
            participant.ScreenShareEnabled = screenShareEnabled;
            RaiseState("Participant updated: " + userName);
            return participant;
        }

        public void RemoveParticipant(string userName)
        {
            userName = Safe(userName);
            // Iterates backwards so RemoveAt does not skip the element after a removed one; the
            // state event is raised even when nothing matched.
            for (int i = participants.Count - 1; i >= 0; i--)
            {
                if (string.Equals(participants[i].UserName, userName, StringComparison.OrdinalIgnoreCase))
                {
                    participants.RemoveAt(i);
                }
            }
            RaiseState("Participant removed: " + userName);
        }

        public void PinParticipant(string userName)
        {
            userName = Safe(userName);
            for (int i = 0; i < participants.Count; i++)
            {
                // Every entry is rewritten, so pinning one user unpins all others, and pinning a
                // name not in the roster clears every pin.
                participants[i].IsPinned = string.Equals(participants[i].UserName, userName, StringComparison.OrdinalIgnoreCase);
            }
            RaiseState("Pinned participant: " + userName);
        }

        public void SetParticipantHostMuted(string userName, bool muted)
        {
            userName = Safe(userName);
            // Only the first case-insensitive match is changed; UpsertParticipant keeps names
            // unique, so there is normally one.
            for (int i = 0; i < participants.Count; i++)
            {
                if (string.Equals(participants[i].UserName, userName, StringComparison.OrdinalIgnoreCase))
                {
                    participants[i].IsHostMuted = muted;
                    break;
                }
            }
            RaiseState((muted ? "Host muted: " : "Host unmuted: ") + userName);
        }

        public void ClearParticipants()
        {
            participants.Clear();
            RaiseState("Participant roster cleared");
        }

        public void PushSyntheticVideoFrame(string userName, bool isLocal)
        {
            try
            {
                EnsureNativeFrameEvents();
                // Synthetic frames are pushed only when the bridge is the concrete
                // CameraConferenceNativeWebRtcBridge; errors are logged, not thrown.
                var sim = nativeBridge as CameraConferenceNativeWebRtcBridge;
                if (sim != null) sim.PushSyntheticVideoFrame(userName, isLocal);
            }
            catch (Exception ex) { AppLogger.Error("PushSyntheticVideoFrame failed.", ex); }
        }

        private void RaiseState(string status)
        {
            // Each event carries a fresh copy of the public state plus the message, raised on
            // whichever thread made the change.
            var handler = StateChanged;
            if (handler != null)
            {
                handler(this, new CameraConferenceMediaState
                {
                    PreviewRunning = PreviewRunning,
                    Joined = Joined,
                    CameraEnabled = CameraEnabled,
                    MicrophoneEnabled = MicrophoneEnabled,
                    ScreenShareEnabled = ScreenShareEnabled,
                    RoomName = CurrentRoom,
                    TargetUser = CurrentTarget,
                    StatusText = status
                });
            }
        }

        private static string Safe(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Removes pipe, CR and LF anywhere in the text, then trims; for example ' a|b\n '
            // becomes 'ab'.
            return value.Replace("|", "").Replace("\r", "").Replace("\n", "").Trim();
        }

        public void Dispose()
        {
            if (disposed) return;
            // The engine is disposed before the disposed flag is set, and each of the three
            // teardown steps has its own try so one failure does not skip the rest.
            if (sipsorceryEngine != null)
            {
                try
                {
                    sipsorceryEngine.RemoteVideoFrameReady -= SipsorceryEngine_RemoteVideoFrameReady;
                    sipsorceryEngine.ParticipantChanged -= SipsorceryEngine_ParticipantChanged;
                    sipsorceryEngine.AudioLevelChanged -= SipsorceryEngine_AudioLevelChanged;
                    sipsorceryEngine.Dispose();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Disposing SIPSorcery conference engine failed.", ex);
                }
                sipsorceryEngine = null;
            }
            disposed = true;
            try
            {
                cameraPreviewBridge.LocalFrameReady -= CameraPreviewBridge_LocalFrameReady;
                cameraPreviewBridge.StatusChanged -= CameraPreviewBridge_StatusChanged;
                cameraPreviewBridge.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Disposing camera preview bridge failed.", ex);
            }
            try
            {
                nativeBridge.LocalFrameReady -= NativeBridge_LocalFrameReady;
                nativeBridge.RemoteFrameReady -= NativeBridge_RemoteFrameReady;
                var disposableBridge = nativeBridge as IDisposable;
                if (disposableBridge != null) disposableBridge.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Disposing native conference bridge failed.", ex);
            }
            // Clearing every event field drops all subscribers, so handlers outside this class are
            // released after disposal.
            participants.Clear();
            cameras.Clear();
            microphones.Clear();
            speakers.Clear();
            StateChanged = null;
            LocalFrameReady = null;
            RemoteFrameReady = null;
            ParticipantChanged = null;
            AudioLevelChanged = null;
            LocalIceCandidateReady = null;
            PeerStateChanged = null;
            RecoverySignalReady = null;
        }
    }
}

/*
 * Holds the state of one camera conference session and owns the services that carry it out: media,
 * signaling, diagnostics, participants, devices, screen share, windows, timers, tests and
 * media-path checks. Participant, window, test and diagnostic values are not stored here; the
 * properties forward to the service that owns them, so callers get one surface while each service
 * keeps its own data. Call, loopback, invite and toggle flags live directly on this object. The
 * constructor wires the services in dependency order and then calls ResetSessionState, which puts
 * every value back to its idle default.
 */
using SIPSorcery.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.WebSockets;
using System.Threading;
using System.Windows;
using WF = System.Windows.Forms;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceController
    {
        /// <summary>
        /// Order matters here: DiagnosticsService must exist before SignalingService, and
        /// MediaService before the device, screen-share and media-path objects, because each is
        /// passed into the next constructor.
        /// </summary>
        internal CameraConferenceController()
        {
            MediaService = new CameraConferenceMediaService();
            DiagnosticsService = new CameraConferenceDiagnosticsService();
            SignalingService = new CameraConferenceSignalingService(DiagnosticsService);
            ParticipantStore = new CameraConferenceParticipantStore();
            DeviceController = new CameraConferenceDeviceController(MediaService);
            ScreenShareController = new CameraConferenceScreenShareController(MediaService);
            WindowCoordinator = new CameraConferenceWindowCoordinator();
            // SessionController receives this controller while TimerManager, TestCoordinator and
            // MediaPathVerifier are still unassigned, so it can rely during its own construction
            // only on the services created above.
            SessionController = new CameraConferenceSessionController(this);
            TimerManager = new CameraConferenceTimerManager();
            TestCoordinator = new CameraConferenceTestCoordinator();
            // The verifier writes its results into the diagnostics call history through this
            // AddHistory delegate rather than keeping its own log.
            MediaPathVerifier = new CameraConferenceMediaPathVerifier(MediaService, DiagnosticsService.AddHistory);
            // Runs last because it calls into WindowCoordinator, ParticipantStore, TestCoordinator
            // and DiagnosticsService, which all have to exist first.
            ResetSessionState();
        }

        internal CameraConferenceMediaService MediaService { get; private set; }
        internal CameraConferenceSignalingService SignalingService { get; private set; }
        internal CameraConferenceDiagnosticsService DiagnosticsService { get; private set; }
        internal CameraConferenceParticipantStore ParticipantStore { get; private set; }
        internal CameraConferenceDeviceController DeviceController { get; private set; }
        internal CameraConferenceScreenShareController ScreenShareController { get; private set; }
        internal CameraConferenceWindowCoordinator WindowCoordinator { get; private set; }
        internal CameraConferenceSessionController SessionController { get; private set; }
        internal CameraConferenceTimerManager TimerManager { get; private set; }
        internal CameraConferenceTestCoordinator TestCoordinator { get; private set; }
        internal CameraConferenceMediaPathVerifier MediaPathVerifier { get; private set; }

        /// <summary>
        /// From here to RemoteTiles, each property is a pass-through to WindowCoordinator or
        /// ParticipantStore. Setting PinnedUser, for example, changes the store's value, and
        /// ParticipantStore.Reset clears it.
        /// </summary>
        internal VideoConferenceWindow ActiveWindow
        {
            get { return WindowCoordinator.ActiveWindow; }
            set { WindowCoordinator.ActiveWindow = value; }
        }

        internal string HostUser
        {
            get { return ParticipantStore.HostUser; }
            set { ParticipantStore.HostUser = value; }
        }

        internal ObservableCollection<string> ParticipantRows
        {
            get { return ParticipantStore.Rows; }
        }

        internal string PinnedUser
        {
            get { return ParticipantStore.PinnedUser; }
            set { ParticipantStore.PinnedUser = value; }
        }

        internal string ActiveSpeaker
        {
            get { return ParticipantStore.ActiveSpeaker; }
            set { ParticipantStore.ActiveSpeaker = value; }
        }

        internal CameraConferenceVideoTile LocalTile
        {
            get { return ParticipantStore.LocalTile; }
            set { ParticipantStore.LocalTile = value; }
        }

        internal Dictionary<string, CameraConferenceVideoTile> RemoteTiles
        {
            get { return ParticipantStore.RemoteTiles; }
        }

        /// <summary>
        /// Loopback test state is kept here rather than in TestCoordinator, so
        /// TestCoordinator.Reset does not clear it; ResetSessionState does.
        /// </summary>
        internal bool LoopbackTestRunning { get; set; }
        internal int LoopbackFrameCounter { get; set; }
        internal DateTime LoopbackStartedUtc { get; set; }

        internal bool EngineAutoChecked { get { return TestCoordinator.EngineAutoChecked; } }

        internal int SignalsSent { get { return DiagnosticsService.SignalsSent; } }
        internal int SignalsReceived { get { return DiagnosticsService.SignalsReceived; } }

        internal DateTime LastSignalTestUtc
        {
            get { return DiagnosticsService.LastSignalTestUtc; }
            set { DiagnosticsService.LastSignalTestUtc = value; }
        }

        internal DateTime LastCallAttemptUtc { get; set; }
        internal string LastCallStatus { get; set; }
        internal string LastCameraStatus { get; set; }
        internal string LastInviteFrom { get; set; }
        internal string LastInviteRoom { get; set; }
        internal string PendingOfferFrom { get; set; }
        internal string PendingOfferPayload { get; set; }
        internal DateTime LastIncomingUtc { get; set; }
        internal ObservableCollection<string> CallHistoryRows { get { return DiagnosticsService.HistoryRows; } }
        internal string LastReportPath { get; set; }
        internal int PanelOpenCount { get; set; }
        internal string LastWireCheck { get; set; }

        internal DateTime LastQuickTestUtc { get { return TestCoordinator.LastQuickTestUtc; } }
        internal string LastQuickTestResult { get { return TestCoordinator.LastQuickTestResult; } }

        internal bool Joined { get; set; }
        internal bool PreviewOn { get; set; }
        /// <summary>
        /// The value is stored as an int (1 for on, 0 for off) so that Interlocked and Volatile can
        /// be used on it. The other bool flags have no such handling.
        /// </summary>
        private int microphoneEnabledValue;

        internal bool MicrophoneOn
        {
            // Volatile.Read returns the latest value written by any thread, so a reader on another
            // thread does not see an old microphone state.
            get { return Volatile.Read(ref microphoneEnabledValue) != 0; }
            // Interlocked.Exchange stores the new value as one atomic write. Setting true stores
            // 1, and the getter reads it back as 1 != 0, which is true.
            set { Interlocked.Exchange(ref microphoneEnabledValue, value ? 1 : 0); }
        }

        internal bool CameraOn { get; set; }
        internal bool ScreenShareOn { get; set; }
        internal bool CallActive { get; set; }
        internal string CallTarget { get; set; }
        internal string LocalSdp { get; set; }
        internal string RemoteSdp { get; set; }
        internal string CallId { get; set; }
        internal int IceCounter { get; set; }
        internal string Room { get; set; }

        /// <summary>
        /// Returns everything to the idle state: the forwarded services are reset through their own
        /// Reset methods, and the local fields get fixed defaults. DateTime.MinValue marks a time
        /// as "never happened".
        /// </summary>
        internal void ResetSessionState()
        {
            // Dropping the reference to the active window does not close the window.
            WindowCoordinator.ActiveWindow = null;
            ParticipantStore.Reset();

            LoopbackTestRunning = false;
            LoopbackFrameCounter = 0;
            LoopbackStartedUtc = DateTime.MinValue;

            TestCoordinator.Reset();

            DiagnosticsService.Reset();

            LastCallAttemptUtc = DateTime.MinValue;
            LastCallStatus = "idle";
            LastCameraStatus = string.Empty;
            LastInviteFrom = string.Empty;
            LastInviteRoom = string.Empty;
            PendingOfferFrom = string.Empty;
            PendingOfferPayload = string.Empty;
            LastIncomingUtc = DateTime.MinValue;
            LastReportPath = string.Empty;
            PanelOpenCount = 0;
            // "idle" and "not run" are the status texts shown before any call or wire check has
            // happened, in place of empty strings.
            LastWireCheck = "not run";

            Joined = false;
            PreviewOn = false;
            MicrophoneOn = false;
            CameraOn = false;
            ScreenShareOn = false;
            CallActive = false;
            CallTarget = string.Empty;
            LocalSdp = string.Empty;
            RemoteSdp = string.Empty;
            CallId = string.Empty;
            IceCounter = 0;
            Room = string.Empty;
        }

        /// <summary>
        /// Releases the media-path verifier, the timers, the window coordinator and the signaling
        /// service, in that order. It does not reset session state, so call ResetSessionState as
        /// well if the object is reused.
        /// </summary>
        internal void Dispose()
        {
            MediaPathVerifier.Dispose();
            TimerManager.Dispose();
            WindowCoordinator.Dispose();
            SignalingService.Dispose();
        }
    }
}

using System;
using System.Windows.Threading;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// The loopback render test: for a few seconds the media service raises generated test frames
    /// (MediaService.PushSyntheticVideoFrame) as remote frames of a "(loopback)" user, and the
    /// frames that come back through its RemoteFrameReady event are counted, so the frame path to
    /// the tiles can be checked without a camera or a peer. It never runs during a camera call, so
    /// no generated frame reaches a real participant's tile, and the frames are never sent to a
    /// peer.
    /// </summary>
    internal sealed class CameraConferenceLoopbackController : IDisposable
    {
        private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan TestDuration = TimeSpan.FromSeconds(3);

        private readonly CameraConferenceController controller;
        private readonly Action ensureMediaEngineReady;
        private readonly Func<string> getLocalUser;
        private readonly Func<string> getCallTarget;
        private readonly Action updateDiagnostics;
        private readonly Action<string> addSystemMessage;
        private DispatcherTimer timer;
        private string loopbackUserName = string.Empty;
        private bool disposed;

        internal CameraConferenceLoopbackController(
            CameraConferenceController controller,
            Action ensureMediaEngineReady,
            Func<string> getLocalUser,
            Func<string> getCallTarget,
            Action updateDiagnostics,
            Action<string> addSystemMessage)
        {
            this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
            this.ensureMediaEngineReady = ensureMediaEngineReady ?? (() => { });
            this.getLocalUser = getLocalUser ?? (() => string.Empty);
            this.getCallTarget = getCallTarget ?? (() => string.Empty);
            this.updateDiagnostics = updateDiagnostics ?? (() => { });
            this.addSystemMessage = addSystemMessage ?? (_ => { });
        }

        /// <summary>
        /// The name the test frames carry, which is also the name of the tile they are drawn on.
        /// Empty while no test has run.
        /// </summary>
        internal string LoopbackUserName { get { return loopbackUserName; } }

        /// <summary>
        /// Starts the test on the calling (UI) thread. False when a camera call is active or the
        /// controller is disposed; true when the test runs, also when it was already running.
        /// </summary>
        internal bool Start()
        {
            if (disposed)
            {
                return false;
            }

            if (controller.LoopbackTestRunning)
            {
                return true;
            }

            string callTarget = getCallTarget();
            if (!string.IsNullOrWhiteSpace(callTarget))
            {
                addSystemMessage("[CAMERA] Loopback render test skipped: a camera call with " + callTarget.Trim() + " is active.");
                return false;
            }

            // The media engine's frame events are hooked to the main window first, so the test
            // frames reach the tile presenter.
            ensureMediaEngineReady();
            string localUser = getLocalUser();
            loopbackUserName = (string.IsNullOrWhiteSpace(localUser) ? "Local User" : localUser.Trim()) + " (loopback)";

            controller.LoopbackFrameCounter = 0;
            controller.LoopbackStartedUtc = DateTime.UtcNow;
            controller.LoopbackTestRunning = true;
            controller.MediaService.RemoteFrameReady -= MediaService_RemoteFrameReady;
            controller.MediaService.RemoteFrameReady += MediaService_RemoteFrameReady;

            timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = FrameInterval };
            timer.Tick += Timer_Tick;
            controller.TimerManager.LoopbackTestTimer = timer;
            timer.Start();
            // The first frame goes out at once, so a caller can read the counter right after
            // Start.
            controller.MediaService.PushSyntheticVideoFrame(loopbackUserName, false);

            addSystemMessage("[CAMERA] Loopback render test started.");
            updateDiagnostics();
            return true;
        }

        /// <summary>
        /// Ends a running test and reports the frames that came back. False when none was running.
        /// </summary>
        internal bool Stop()
        {
            DispatcherTimer runningTimer = timer;
            timer = null;
            if (runningTimer != null)
            {
                runningTimer.Stop();
                runningTimer.Tick -= Timer_Tick;
                if (ReferenceEquals(controller.TimerManager.LoopbackTestTimer, runningTimer))
                {
                    controller.TimerManager.LoopbackTestTimer = null;
                }
            }

            controller.MediaService.RemoteFrameReady -= MediaService_RemoteFrameReady;
            if (!controller.LoopbackTestRunning)
            {
                return false;
            }

            controller.LoopbackTestRunning = false;
            int frames = controller.LoopbackFrameCounter;
            addSystemMessage(frames > 0
                ? "[CAMERA] Loopback render test finished: " + frames + " test frame(s) came back through the media engine."
                : "[CAMERA] Loopback render test finished: no test frame came back through the media engine.");
            updateDiagnostics();
            return true;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!controller.LoopbackTestRunning || DateTime.UtcNow - controller.LoopbackStartedUtc >= TestDuration)
                {
                    Stop();
                    return;
                }

                controller.MediaService.PushSyntheticVideoFrame(loopbackUserName, false);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Camera loopback render test tick failed.", ex);
                Stop();
            }
        }

        private void MediaService_RemoteFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            if (frame != null && frame.IsValid && controller.LoopbackTestRunning &&
                string.Equals(frame.UserName, loopbackUserName, StringComparison.Ordinal))
            {
                controller.LoopbackFrameCounter++;
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            Stop();
            disposed = true;
        }
    }
}

/*
 * Drives conference screen sharing. ToggleAsync either stops an active share or shows a source
 * picker, then starts the capture service on the chosen source, tells the transport through
 * setScreenShareAsync and shows the preview panel in place of the camera panel. Each frame from
 * the capture service goes two ways: the preview bitmap and source name are posted to the owner
 * window's dispatcher, while the video frame goes to publishFrame on the thread that raised the
 * event. The sharing flag lives in the shared session state, and every stop route ends in
 * ResetStoppedPresentation. This class creates the capture service and disposes it in Dispose.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ObneBex.Services.Camera.Window
{
    internal sealed class ConferenceScreenShareUiController : IDisposable
    {
        private readonly System.Windows.Window owner;
        private readonly ConferenceWindowSessionState mediaState;
        private readonly Dispatcher dispatcher;
        private readonly Border previewPanel;
        private readonly Image previewImage;
        private readonly TextBlock sourceText;
        private readonly Panel cameraPanel;
        private readonly Func<bool, Task> setScreenShareAsync;
        private readonly Action<CameraConferenceVideoFrame> publishFrame;
        private readonly Func<string, Func<Task>, Task> runBusyAsync;
        private readonly Action<string, bool> setStatus;
        private readonly Action refreshPresentation;
        private readonly ScreenShareCaptureService captureService;
        /// <summary>
        /// Holds the last preview bitmap for OpenViewer. ResetStoppedPresentation clears it.
        /// </summary>
        private BitmapSource latestPreview;
        private readonly Action<string, BitmapSource> openViewer;
        /// <summary>
        /// Checked by the event handlers and by callbacks already queued on the dispatcher, so
        /// nothing touches the UI after Dispose.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The panels, the image and the text block may be null, and each use checks for that. The
        /// dispatcher is taken from the owner so that capture callbacks can be posted to the
        /// owner's thread.
        /// </summary>
        public ConferenceScreenShareUiController(System.Windows.Window owner, ConferenceWindowSessionState mediaState, Border previewPanel, Image previewImage, TextBlock sourceText, Panel cameraPanel, Func<bool, Task> setScreenShareAsync, Action<CameraConferenceVideoFrame> publishFrame, Func<string, Func<Task>, Task> runBusyAsync, Action<string, bool> setStatus, Action refreshPresentation, Action<string, BitmapSource> openViewer)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.mediaState = mediaState ?? throw new ArgumentNullException(nameof(mediaState));
            this.dispatcher = owner.Dispatcher;
            this.previewPanel = previewPanel;
            this.previewImage = previewImage;
            this.sourceText = sourceText;
            this.cameraPanel = cameraPanel;
            this.setScreenShareAsync = setScreenShareAsync ?? throw new ArgumentNullException(nameof(setScreenShareAsync));
            this.publishFrame = publishFrame ?? throw new ArgumentNullException(nameof(publishFrame));
            this.runBusyAsync = runBusyAsync ?? throw new ArgumentNullException(nameof(runBusyAsync));
            this.setStatus = setStatus ?? throw new ArgumentNullException(nameof(setStatus));
            this.refreshPresentation = refreshPresentation ?? throw new ArgumentNullException(nameof(refreshPresentation));
            this.openViewer = openViewer ?? throw new ArgumentNullException(nameof(openViewer));
            captureService = new ScreenShareCaptureService();
            // Subscribed here and removed in Dispose before capture stops, so frames raised during
            // shutdown are not handled.
            captureService.FrameReady += CaptureService_FrameReady;
            captureService.StatusChanged += CaptureService_StatusChanged;
        }

        public bool IsSharing { get { return mediaState.ScreenSharing; } }
        public ScreenShareCaptureService CaptureService { get { return captureService; } }

        public async Task ToggleAsync()
        {
            if (IsSharing)
            {
                await StopAsync().ConfigureAwait(true);
                return;
            }

            ScreenShareSourcePickerWindow picker = new ScreenShareSourcePickerWindow(owner, captureService);
            // ShowDialog blocks until the picker closes. A false or null result, or a close with
            // no selection, counts as cancelled.
            bool picked = picker.ShowDialog() == true;
            if (!picked || picker.SelectedSource == null)
            {
                setStatus("Screen sharing was cancelled.", false);
                return;
            }

            ScreenShareSource source = picker.SelectedSource;
            try
            {
                await runBusyAsync("Starting " + source.Name + "...", async () =>
                {
                    // Capture starts before the transport is told. If either step throws, the
                    // catch clears the flag, stops capture and restores the camera view.
                    captureService.Start(source);
                    await setScreenShareAsync(true).ConfigureAwait(true);
                    mediaState.SetScreenSharing(true);
                    if (previewPanel != null) previewPanel.Visibility = Visibility.Visible;
                    if (cameraPanel != null) cameraPanel.Visibility = Visibility.Collapsed;
                    if (sourceText != null) sourceText.Text = source.Name;
                    refreshPresentation();
                    setStatus("Sharing " + source.Name + " at a 1920 × 1080 target. Webcam is not required.", false);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                mediaState.SetScreenSharing(false);
                try { captureService.Stop(); }
                catch (Exception stopEx) { AppLogger.Error("Screen-share rollback could not stop capture cleanly.", stopEx); }
                ResetStoppedPresentation();
                setStatus("Screen sharing could not start: " + ex.GetBaseException().Message, true);
            }
        }

        public async Task StopAsync()
        {
            // The flag is cleared and the view reset before the busy wrapper, so sharing shows as
            // stopped while the transport call is pending. The finally repeats both steps, so the
            // stopped state holds even if Stop or the delegate throws; the exception still reaches
            // the caller.
            mediaState.SetScreenSharing(false);
            ResetStoppedPresentation();
            await runBusyAsync("Stopping screen share...", async () =>
            {
                try
                {
                    captureService.Stop();
                    await setScreenShareAsync(false).ConfigureAwait(true);
                    setStatus("Screen sharing stopped.", false);
                }
                finally
                {
                    mediaState.SetScreenSharing(false);
                    ResetStoppedPresentation();
                }
            }).ConfigureAwait(true);
        }

        public void OpenViewer()
        {
            if (latestPreview == null) return;
            // The title comes from the current source label, which FrameReady keeps up to date.
            // Without a label the fixed text is used.
            string title = sourceText == null ? "Screen share" : sourceText.Text;
            openViewer(title, latestPreview);
        }

        /// <summary>
        /// Applies a sharing state supplied by the caller without calling the capture service or
        /// the transport.
        /// </summary>
        public void ApplyState(bool sharing)
        {
            mediaState.SetScreenSharing(sharing);
            if (!sharing)
            {
                ResetStoppedPresentation();
                return;
            }
            refreshPresentation();
        }

        private void ResetStoppedPresentation()
        {
            // Clears the shared flag itself, so every caller gets a consistent stopped state, then
            // redraws.
            mediaState.SetScreenSharing(false);
            latestPreview = null;
            if (previewImage != null) previewImage.Source = null;
            if (previewPanel != null) previewPanel.Visibility = Visibility.Collapsed;
            if (cameraPanel != null) cameraPanel.Visibility = Visibility.Visible;
            if (sourceText != null) sourceText.Text = "Screen share preview";
            refreshPresentation();
        }

        private void CaptureService_FrameReady(object sender, ScreenShareFrameEventArgs e)
        {
            if (e == null || disposed) return;
            // UI work is skipped once the dispatcher begins shutting down. In that case the method
            // returns before publishFrame as well.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Both checks are repeated inside the queued callback because a stop or Dispose
                // may run between queuing and execution; without them a late frame could put a
                // preview back after ResetStoppedPresentation cleared it.
                if (!IsSharing || disposed) return;
                if (e.Preview != null)
                {
                    latestPreview = e.Preview;
                    if (previewImage != null) previewImage.Source = e.Preview;
                }
                if (sourceText != null && !string.IsNullOrWhiteSpace(e.SourceName)) sourceText.Text = e.SourceName;
            }));
            // The frame is published directly, not through the dispatcher, and only while the
            // shared flag says sharing.
            if (IsSharing && e.Frame != null) publishFrame(e.Frame);
        }

        private void CaptureService_StatusChanged(object sender, string message)
        {
            if (disposed || string.IsNullOrWhiteSpace(message)) return;
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
            // A status counts as an error when its text contains "error" in any letter case. For
            // example, "Capture Error: lost window" is shown with the error flag set.
            dispatcher.BeginInvoke(new Action(() => setStatus(message, message.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)));
        }

        public void Dispose()
        {
            // Only the first call does any work, so calling Dispose again does nothing.
            if (disposed) return;
            disposed = true;
            captureService.FrameReady -= CaptureService_FrameReady;
            captureService.StatusChanged -= CaptureService_StatusChanged;
            mediaState.SetScreenSharing(false);
            captureService.Stop();
            ResetStoppedPresentation();
            captureService.Dispose();
        }
    }
}

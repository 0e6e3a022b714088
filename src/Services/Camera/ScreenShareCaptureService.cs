using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObneBex.Services.Camera.Sipsorcery;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Screen share for the conference window: captures the chosen display or window through
    /// ReapersScreenShareBridge and hands each frame on with a frozen preview image, so the
    /// preview can be shown on the UI thread while the frame is published from the capture
    /// thread.
    /// </summary>
    public sealed class ScreenShareCaptureService : IDisposable
    {
        private readonly ReapersScreenShareBridge bridge = new ReapersScreenShareBridge();
        private string sourceName = string.Empty;
        private bool disposed;

        public event EventHandler<ScreenShareFrameEventArgs> FrameReady;
        public event EventHandler<string> StatusChanged;

        public ScreenShareCaptureService()
        {
            // The conference window reports a 1920 × 1080 target when sharing starts.
            bridge.MaximumWidth = 1920;
            bridge.MaximumHeight = 1080;
            bridge.FrameReady += Bridge_FrameReady;
            bridge.StatusChanged += Bridge_StatusChanged;
        }

        public bool IsRunning { get { return bridge.IsRunning; } }

        public IList<ScreenShareSource> GetSources()
        {
            return ScreenShareSourceCatalog.GetSources();
        }

        /// <summary>
        /// Starts capturing the source's area; a running capture is stopped first.
        /// </summary>
        public void Start(ScreenShareSource source)
        {
            if (disposed) throw new ObjectDisposedException(nameof(ScreenShareCaptureService));
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (source.Width <= 0 || source.Height <= 0) throw new ArgumentException("The screen share source has no area.", nameof(source));

            if (bridge.IsRunning) bridge.Stop();
            sourceName = string.IsNullOrWhiteSpace(source.Name) ? source.ToString() : source.Name;
            bridge.CaptureArea = new System.Drawing.Rectangle(source.Left, source.Top, source.Width, source.Height);
            bridge.Start(null);
        }

        public void Stop()
        {
            if (disposed) return;
            bridge.Stop();
        }

        private void Bridge_FrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            if (disposed || frame == null || !frame.IsValid) return;
            BitmapSource preview = null;
            try
            {
                preview = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Bgra32, frame.Stride);
                preview.Freeze();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Screen share preview failed.", ex);
            }

            EventHandler<ScreenShareFrameEventArgs> handler = FrameReady;
            if (handler != null)
            {
                handler(this, new ScreenShareFrameEventArgs { Frame = frame, Preview = preview, SourceName = sourceName });
            }
        }

        private void Bridge_StatusChanged(object sender, string message)
        {
            EventHandler<string> handler = StatusChanged;
            if (handler != null) handler(this, message);
        }

        public void Dispose()
        {
            if (disposed) return;
            bridge.FrameReady -= Bridge_FrameReady;
            bridge.StatusChanged -= Bridge_StatusChanged;
            bridge.Dispose();
            disposed = true;
        }
    }
}

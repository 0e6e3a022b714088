/*
 * Produces a stream of local video frames from the desktop for a conference. Start creates a
 * thread-pool timer, and each tick copies the capture area (CaptureArea, or else the whole virtual
 * screen) into a bitmap. The tick then downscales the image to fit within MaximumWidth by
 * MaximumHeight and raises FrameReady with the 32-bit BGRA pixels; Stop disposes the timer. The
 * running and captureBusy flags and the timer field are guarded by syncRoot, and captureBusy makes
 * a tick that arrives during an unfinished capture return at once. Capture errors go to
 * StatusChanged, and the next tick tries again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;

namespace ObneBex.Services.Camera.Sipsorcery
{
    /// <summary>
    /// Desktop/screen-share source. Captures the virtual screen, or CaptureArea when one is set,
    /// scales it to a bounded size and emits ordinary conference frames.
    /// </summary>
    public sealed class ReapersScreenShareBridge : IDisposable
    {
        private System.Threading.Timer captureTimer;
        private readonly object syncRoot = new object();
        private string localUserName = "local";
        private bool running;
        private bool disposed;
        private bool captureBusy;

        /// <summary>
        /// The frame rate is read only at Start, while the size limits are read on every tick.
        /// </summary>
        public int FramesPerSecond { get; set; }
        public int MaximumWidth { get; set; }
        public int MaximumHeight { get; set; }
        /// <summary>
        /// Screen area to capture, in screen pixels; null captures the whole virtual screen.
        /// </summary>
        public Rectangle? CaptureArea { get; set; }
        public bool IsRunning => running;

        public event EventHandler<CameraConferenceVideoFrame> FrameReady;
        public event EventHandler<string> StatusChanged;

        public ReapersScreenShareBridge()
        {
            FramesPerSecond = 6;
            MaximumWidth = 1280;
            MaximumHeight = 720;
        }

        /// <summary>
        /// Does nothing when already running. A blank userName keeps the previous name or the
        /// default "local". Throws after Dispose.
        /// </summary>
        public void Start(string userName)
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();
                if (running)
                {
                    return;
                }
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    localUserName = userName.Trim();
                }
                // The interval is 1000/FPS ms with an 80 ms floor: 6 fps gives 166 ms, and 20 fps
                // would give 50 ms but is raised to 80 (about 12.5 fps). Zero or less is treated
                // as 1 fps. The first tick fires immediately.
                int intervalMilliseconds = Math.Max(80, 1000 / Math.Max(1, FramesPerSecond));
                captureTimer = new System.Threading.Timer(CaptureTimer_Tick, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMilliseconds));
                running = true;
            }
            RaiseStatus("Desktop screen sharing started.");
        }

        /// <summary>
        /// Can be called when not running and still raises the stopped status. The timer is
        /// disposed outside the lock, so a tick already past its check finishes and may raise one
        /// more frame.
        /// </summary>
        public void Stop()
        {
            System.Threading.Timer timerToDispose = null;
            lock (syncRoot)
            {
                timerToDispose = captureTimer;
                captureTimer = null;
                running = false;
                captureBusy = false;
            }
            if (timerToDispose != null)
            {
                try { timerToDispose.Dispose(); } catch (Exception ex) { AppLogger.Error("Stop failed.", ex); }
            }
            RaiseStatus("Desktop screen sharing stopped.");
        }

        private void CaptureTimer_Tick(object state)
        {
            lock (syncRoot)
            {
                // Keeps ticks from overlapping when one capture takes longer than the interval;
                // the late tick is dropped, not queued.
                if (disposed || !running || captureBusy)
                {
                    return;
                }
                captureBusy = true;
            }

            try
            {
                // Virtual-screen bounds cover every monitor; left and top can be negative when a
                // monitor lies left of or above the primary one. They are taken in screen pixels,
                // as CopyFromScreen wants, not in WPF's device-independent units.
                Rectangle? area = CaptureArea;
                double left = area.HasValue ? area.Value.Left : System.Windows.Forms.SystemInformation.VirtualScreen.Left;
                double top = area.HasValue ? area.Value.Top : System.Windows.Forms.SystemInformation.VirtualScreen.Top;
                double width = area.HasValue ? area.Value.Width : System.Windows.Forms.SystemInformation.VirtualScreen.Width;
                double height = area.HasValue ? area.Value.Height : System.Windows.Forms.SystemInformation.VirtualScreen.Height;

                int sourceWidth = Math.Max(1, (int)Math.Round(width));
                int sourceHeight = Math.Max(1, (int)Math.Round(height));
                // The scale only ever shrinks the image and preserves its aspect ratio. Example: a
                // 3840x1080 virtual screen with the 1280x720 limit gives min(0.333, 0.667) = 0.333
                // and a 1280x360 frame, while a 1024x768 area keeps scale 1.
                double scale = Math.Min(1.0, Math.Min((double)MaximumWidth / sourceWidth, (double)MaximumHeight / sourceHeight));
                int targetWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
                int targetHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));

                using (Bitmap source = new Bitmap(sourceWidth, sourceHeight, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(source))
                    {
                        // Copies from the area's screen origin into the top-left corner of the
                        // bitmap.
                        graphics.CopyFromScreen((int)Math.Round(left), (int)Math.Round(top), 0, 0, new System.Drawing.Size(sourceWidth, sourceHeight), CopyPixelOperation.SourceCopy);
                    }

                    using (Bitmap scaled = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics graphics = Graphics.FromImage(scaled))
                        {
                            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            graphics.CompositingQuality = CompositingQuality.HighSpeed;
                            graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                            graphics.DrawImage(source, new Rectangle(0, 0, targetWidth, targetHeight), new Rectangle(0, 0, sourceWidth, sourceHeight), GraphicsUnit.Pixel);
                        }

                        Rectangle rect = new Rectangle(0, 0, targetWidth, targetHeight);
                        BitmapData data = scaled.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                        try
                        {
                            // Stride is each row's length in bytes. It travels with the frame so
                            // consumers step rows by it rather than by Width*4.
                            int stride = Math.Abs(data.Stride);
                            byte[] bgra = new byte[stride * targetHeight];
                            // The pixels are copied into a managed array before UnlockBits, so the
                            // frame stays valid after the bitmap is disposed.
                            Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
                            CameraConferenceVideoFrame frame = new CameraConferenceVideoFrame
                            {
                                UserName = localUserName,
                                Bgra32 = bgra,
                                Width = targetWidth,
                                Height = targetHeight,
                                Stride = stride,
                                IsLocal = true,
                                TimestampUtc = DateTime.UtcNow
                            };
                            FrameReady?.Invoke(this, frame);
                        }
                        finally
                        {
                            scaled.UnlockBits(data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost cause.
                RaiseStatus("Screen capture failed: " + ex.GetBaseException().Message);
            }
            finally
            {
                lock (syncRoot)
                {
                    captureBusy = false;
                }
            }
        }

        private void RaiseStatus(string message)
        {
            StatusChanged?.Invoke(this, message ?? "");
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ReapersScreenShareBridge));
            }
        }

        /// <summary>
        /// Stops capture before marking the bridge disposed, so Stop's status event still fires;
        /// later Start calls throw.
        /// </summary>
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

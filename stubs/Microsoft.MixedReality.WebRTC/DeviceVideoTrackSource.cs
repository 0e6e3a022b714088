// Stand-in for the Microsoft.MixedReality.WebRTC camera library, which no registry serves: see README.md.
// No real camera: it lists its generated picture as the one capture device, and its video track
// source hands plain generated ARGB32 frames (a grey picture with a moving light bar) to the
// Argb32VideoFrameReady event on a timer. It declares only what ReapersConferenceDeviceCatalog,
// ReapersCameraPreviewBridge and CameraConferenceNativeWebRtcBridge look up by name.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.MixedReality.WebRTC
{
    public class LocalVideoDeviceInitConfig
    {
        /// <summary>
        /// The id of the camera to open. There is no camera behind the stand-in, so it is only kept.
        /// </summary>
        public string videoDevice;
    }

    /// <summary>
    /// One frame: width x height pixels of 4 bytes each (B, G, R, A in memory), rows stride bytes
    /// apart, at data. The memory is valid only while the event handler runs.
    /// </summary>
    public struct Argb32VideoFrame
    {
        public int width;
        public int height;
        public int stride;
        public IntPtr data;
    }

    public delegate void Argb32VideoFrameDelegate(Argb32VideoFrame frame);

    /// <summary>
    /// A camera as the capture device list gives it: the id to open it by and the name to show.
    /// </summary>
    public class VideoCaptureDevice
    {
        public string id;
        public string name;
    }

    public class DeviceVideoTrackSource : IDisposable
    {
        private const int FrameWidth = 640;
        private const int FrameHeight = 480;
        private const int FrameIntervalMilliseconds = 66;

        private readonly object frameLock = new object();
        private readonly byte[] pixels = new byte[FrameWidth * 4 * FrameHeight];
        private readonly Timer timer;
        private int frameCounter;
        private bool disposed;

        public event Argb32VideoFrameDelegate Argb32VideoFrameReady;

        /// <summary>
        /// While false the timer keeps running but no frames are raised.
        /// </summary>
        public bool Enabled { get; set; } = true;

        private DeviceVideoTrackSource()
        {
            timer = new Timer(RaiseFrame, null, FrameIntervalMilliseconds, FrameIntervalMilliseconds);
        }

        /// <summary>
        /// The one device is the generated picture that CreateAsync opens.
        /// </summary>
        public static Task<IReadOnlyList<VideoCaptureDevice>> GetCaptureDevicesAsync()
        {
            IReadOnlyList<VideoCaptureDevice> devices = new[] { new VideoCaptureDevice { id = "generated-picture", name = "Generated picture (camera stand-in)" } };
            return Task.FromResult(devices);
        }

        public static Task<DeviceVideoTrackSource> CreateAsync(LocalVideoDeviceInitConfig initConfig = null)
        {
            return Task.FromResult(new DeviceVideoTrackSource());
        }

        private void RaiseFrame(object state)
        {
            // A tick that comes while the last frame is still being handled is skipped, so the
            // one pixel buffer is never written while a handler reads it.
            if (!Monitor.TryEnter(frameLock)) return;
            try
            {
                Argb32VideoFrameDelegate handler = Argb32VideoFrameReady;
                if (disposed || !Enabled || handler == null) return;

                int stride = FrameWidth * 4;
                int barX = (frameCounter++ * 8) % FrameWidth;
                for (int y = 0; y < FrameHeight; y++)
                {
                    for (int x = 0; x < FrameWidth; x++)
                    {
                        byte level = x >= barX && x < barX + 16 ? (byte)220 : (byte)48;
                        int offset = y * stride + x * 4;
                        pixels[offset] = level;
                        pixels[offset + 1] = level;
                        pixels[offset + 2] = level;
                        pixels[offset + 3] = 255;
                    }
                }

                GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    handler(new Argb32VideoFrame { width = FrameWidth, height = FrameHeight, stride = stride, data = pin.AddrOfPinnedObject() });
                }
                finally
                {
                    pin.Free();
                }
            }
            finally
            {
                Monitor.Exit(frameLock);
            }
        }

        public void Dispose()
        {
            disposed = true;
            timer.Dispose();
        }
    }
}

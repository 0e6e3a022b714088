using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// The Windows camera layer under the conference media service: it reports whether
    /// Microsoft.MixedReality.WebRTC can be loaded and raises frames of its own for the loopback
    /// render test.
    /// </summary>
    public interface ICameraConferenceNativeWebRtcBridge
    {
        event EventHandler<CameraConferenceVideoFrame> LocalFrameReady;
        event EventHandler<CameraConferenceVideoFrame> RemoteFrameReady;

        NativeWebRtcStatus CheckStatus();
        Task StartCallAsync(string targetUser);
        Task HangUpAsync();
        Task StopLocalPreviewAsync();
    }

    /// <summary>
    /// Calls are carried by the SIPSorcery engine; this layer places none itself, so it never
    /// reports itself available for a call and StartCallAsync refuses. The camera preview runs
    /// through ReapersCameraPreviewBridge, so there is no preview of its own to stop.
    /// </summary>
    public sealed class CameraConferenceNativeWebRtcBridge : ICameraConferenceNativeWebRtcBridge, IDisposable
    {
        private const string LibraryName = "Microsoft.MixedReality.WebRTC";
        private const int SyntheticWidth = 320;
        private const int SyntheticHeight = 180;

        private int syntheticFrameCounter;
        private bool disposed;

        public event EventHandler<CameraConferenceVideoFrame> LocalFrameReady;
        public event EventHandler<CameraConferenceVideoFrame> RemoteFrameReady;

        public NativeWebRtcStatus CheckStatus()
        {
            string location = FindLibrary();
            return new NativeWebRtcStatus
            {
                IsAvailable = false,
                EngineName = "Windows camera layer",
                Details = string.IsNullOrEmpty(location)
                    ? LibraryName + ".dll was not found; the camera preview is unavailable."
                    : LibraryName + " found (" + location + "); it serves the camera preview, calls use SIPSorcery."
            };
        }

        public Task StartCallAsync(string targetUser)
        {
            if (disposed) throw new ObjectDisposedException(nameof(CameraConferenceNativeWebRtcBridge));
            throw new InvalidOperationException("The Windows camera layer places no calls; " +
                (string.IsNullOrWhiteSpace(targetUser) ? "a call" : "the call to " + targetUser.Trim()) +
                " needs the SIPSorcery engine.");
        }

        public Task HangUpAsync()
        {
            return Task.CompletedTask;
        }

        public Task StopLocalPreviewAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises one generated BGRA test frame (colour bars with a moving marker) as a local or a
        /// remote frame, so tiles can be checked without a camera or a peer.
        /// </summary>
        public void PushSyntheticVideoFrame(string userName, bool isLocal)
        {
            if (disposed) return;
            int counter = Interlocked.Increment(ref syntheticFrameCounter);
            int stride = SyntheticWidth * 4;
            byte[] pixels = new byte[stride * SyntheticHeight];
            int markerX = (counter * 8) % SyntheticWidth;
            for (int y = 0; y < SyntheticHeight; y++)
            {
                for (int x = 0; x < SyntheticWidth; x++)
                {
                    int offset = y * stride + x * 4;
                    int bar = x * 8 / SyntheticWidth;
                    bool marker = x >= markerX && x < markerX + 12;
                    pixels[offset] = marker ? (byte)255 : (byte)((bar & 1) != 0 ? 230 : 40);
                    pixels[offset + 1] = marker ? (byte)255 : (byte)((bar & 2) != 0 ? 230 : 40);
                    pixels[offset + 2] = marker ? (byte)255 : (byte)((bar & 4) != 0 ? 230 : 40);
                    pixels[offset + 3] = 255;
                }
            }

            CameraConferenceVideoFrame frame = new CameraConferenceVideoFrame
            {
                UserName = string.IsNullOrWhiteSpace(userName) ? (isLocal ? "Local User" : "Loopback") : userName.Trim(),
                Bgra32 = pixels,
                Width = SyntheticWidth,
                Height = SyntheticHeight,
                Stride = stride,
                IsLocal = isLocal,
                TimestampUtc = DateTime.UtcNow
            };

            EventHandler<CameraConferenceVideoFrame> handler = isLocal ? LocalFrameReady : RemoteFrameReady;
            if (handler != null) handler(this, frame);
        }

        /// <summary>
        /// The library is searched where the camera preview bridge loads it from: already loaded,
        /// or beside the program. An empty result means not found.
        /// </summary>
        private static string FindLibrary()
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    if (string.Equals(assemblies[i].GetName().Name, LibraryName, StringComparison.OrdinalIgnoreCase))
                    {
                        return string.IsNullOrEmpty(assemblies[i].Location) ? LibraryName : assemblies[i].Location;
                    }
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string[] candidates =
                {
                    Path.Combine(baseDir, LibraryName + ".dll"),
                    Path.Combine(baseDir, "References", LibraryName + ".dll"),
                    Path.Combine(baseDir, "ThirdParty", "WebRTC", LibraryName + ".dll")
                };
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (File.Exists(candidates[i])) return candidates[i];
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("FindLibrary failed.", ex);
            }

            return string.Empty;
        }

        public void Dispose()
        {
            disposed = true;
            LocalFrameReady = null;
            RemoteFrameReady = null;
        }
    }
}

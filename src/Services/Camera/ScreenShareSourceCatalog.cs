using System;
using System.Windows.Media.Imaging;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Left, Top, Width and Height give the area to share, and Handle gives the window or display
    /// it came from.
    /// </summary>
    public sealed class ScreenShareSource
    {
        public ScreenShareSourceType SourceType { get; set; }

        public string Name { get; set; }

        public IntPtr Handle { get; set; }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public override string ToString()
        {
            // Every type other than Display is labelled as a window.
            string prefix = SourceType == ScreenShareSourceType.Display ? "DISPLAY" : "WINDOW";
            return prefix + "  •  " + (string.IsNullOrWhiteSpace(Name) ? "Untitled" : Name);
        }
    }

    public sealed class ScreenShareFrameEventArgs : EventArgs
    {
        public BitmapSource Preview { get; set; }

        public CameraConferenceVideoFrame Frame { get; set; }

        public string SourceName { get; set; }
    }
}

/*
 * Builds the list of capture sources offered for screen sharing, and defines the source record and
 * the frame event arguments. Displays come from Windows Forms' Screen.AllScreens in that order.
 * Windows then come from the user32 EnumWindows callback, filtered to visible, non-minimised
 * windows with a non-blank title and at least 16 pixels each way. Any exception is logged and the
 * sources gathered so far are returned, so the list may be partial but is never null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;

namespace ObneBex.Services.Camera
{
    public enum ScreenShareSourceType
    {
        Display,
        Window
    }

    /// <summary>
    /// Lists what can be shared: every display, then every visible top-level window that has a
    /// title and a size, in screen pixels.
    /// </summary>
    public static class ScreenShareSourceCatalog
    {
        public static IList<ScreenShareSource> GetSources()
        {
            List<ScreenShareSource> sources = new List<ScreenShareSource>();
            try
            {
                System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
                for (int i = 0; i < screens.Length; i++)
                {
                    System.Drawing.Rectangle bounds = screens[i].Bounds;
                    // For example, a second, non-primary screen of 1920 by 1080 is named "Display
                    // 2  1920 × 1080". A zero Handle marks a display, and its bounds are
                    // virtual-screen coordinates.
                    sources.Add(new ScreenShareSource
                    {
                        SourceType = ScreenShareSourceType.Display,
                        Name = "Display " + (i + 1).ToString() + (screens[i].Primary ? " (primary)" : string.Empty) + "  " + bounds.Width.ToString() + " × " + bounds.Height.ToString(),
                        Handle = IntPtr.Zero,
                        Left = bounds.Left,
                        Top = bounds.Top,
                        Width = bounds.Width,
                        Height = bounds.Height
                    });
                }

                // The callback runs synchronously during EnumWindows and returns true on every
                // path, so enumeration continues past skipped windows.
                EnumWindows((handle, lParam) =>
                {
                    if (!IsWindowVisible(handle) || IsIconic(handle)) return true;
                    int length = GetWindowTextLength(handle);
                    if (length <= 0) return true;
                    // Capacity is one larger than the reported length to leave room for the
                    // terminating null that GetWindowText writes.
                    StringBuilder title = new StringBuilder(length + 1);
                    GetWindowText(handle, title, title.Capacity);
                    NativeRect rect;
                    if (!GetWindowRect(handle, out rect)) return true;
                    int width = rect.Right - rect.Left;
                    int height = rect.Bottom - rect.Top;
                    // Windows narrower or shorter than 16 pixels, or with whitespace-only titles,
                    // are skipped.
                    if (width < 16 || height < 16 || string.IsNullOrWhiteSpace(title.ToString())) return true;
                    sources.Add(new ScreenShareSource
                    {
                        SourceType = ScreenShareSourceType.Window,
                        Name = title.ToString().Trim(),
                        Handle = handle,
                        Left = rect.Left,
                        Top = rect.Top,
                        Width = width,
                        Height = height
                    });
                    return true;
                }, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ScreenShareSourceCatalog.GetSources failed.", ex);
            }

            return sources;
        }

        private delegate bool EnumWindowsProc(IntPtr handle, IntPtr lParam);

        /// <summary>
        /// Sequential layout of four ints matches the Win32 RECT that GetWindowRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr handle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr handle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
    }

    public sealed class ScreenShareSource
    {
        public ScreenShareSourceType SourceType { get; set; }

        public string Name { get; set; }

        public IntPtr Handle { get; set; }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Used as the list text; an unnamed window shows as "WINDOW  •  Untitled".
        /// </summary>
        public override string ToString()
        {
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

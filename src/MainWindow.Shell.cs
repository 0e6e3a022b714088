using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace ObneBex
{
    /// <summary>
    /// The window shell: framed-fullscreen state, the monitor lookups behind it, the close and
    /// exit request, the accessibility theme in use, and the layout and presentation state the
    /// window's own header and chat overlays keep.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// WM_GETMINMAXINFO, which WindowMessageHook answers with the monitor work area.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;

        /// <summary>
        /// MonitorFromWindow flag: the monitor nearest to the window when it lies on none.
        /// </summary>
        private const int MONITOR_DEFAULTTONEAREST = 2;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// True while the window fills the framed-fullscreen area (ToggleMaximizeRestore), which
        /// is a Normal window sized to the monitor, not WindowState.Maximized.
        /// </summary>
        private bool customMaximized;

        /// <summary>
        /// Topmost as it was before framed fullscreen forced it on; put back on restore.
        /// </summary>
        private bool restoreTopmost;

        private AccessibilityThemeMode accessibilityThemeMode = AccessibilityThemeMode.Dark;

        private bool runtimeVisualTreeStylingApplied;
        private bool runtimeVisualTreeStylingScheduled;
        private bool mainWindowResponsiveWorkRequested;
        private bool mainWindowGeometryWorkQueued;

        private Services.UI.HeaderAccountPresentationController headerAccountPresentationController;
        private Services.UI.ConnectionExperiencePresentationController connectionExperiencePresentationController;

        private int applicationShutdownRequested;

        /// <summary>
        /// The close button (on its preview mouse-down and again on Click) and the tray's Exit
        /// come here. Only the first request closes the window; OnClosing then runs the shutdown
        /// once and OnClosed ends the application.
        /// </summary>
        private void RequestApplicationShutdown()
        {
            if (Interlocked.Exchange(ref applicationShutdownRequested, 1) != 0)
                return;

            try
            {
                Close();
            }
            catch (Exception ex)
            {
                AppLogger.Error("RequestApplicationShutdown could not close the main window.", ex);
                Application application = Application.Current;
                if (application != null)
                    application.Shutdown();
            }
        }
    }
}

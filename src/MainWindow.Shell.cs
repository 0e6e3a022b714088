using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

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

        // FLASHWINFO flags: stop, flash caption and taskbar button, flash until the window comes
        // to the foreground.
        private const uint FLASHW_STOP = 0;
        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FlashWindowInfo info);

        /// <summary>
        /// Ends a taskbar alert the user has not answered; released by the shutdown plan.
        /// </summary>
        private DispatcherTimer reapersTaskbarFlashTimer;

        /// <summary>
        /// Flashes the window's taskbar button for an incoming camera invite or call while the
        /// window is not in front. Windows stops the flash when the window is activated; the timer
        /// stops it after 30 seconds otherwise.
        /// </summary>
        private void StartReapersTaskbarAttention()
        {
            try
            {
                if (IsActive)
                    return;

                FlashTaskbarButton(FLASHW_ALL | FLASHW_TIMERNOFG);

                if (reapersTaskbarFlashTimer == null)
                {
                    reapersTaskbarFlashTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
                    reapersTaskbarFlashTimer.Interval = TimeSpan.FromSeconds(30);
                    reapersTaskbarFlashTimer.Tick += (sender, e) => StopReapersTaskbarAttention();
                }

                reapersTaskbarFlashTimer.Stop();
                reapersTaskbarFlashTimer.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartReapersTaskbarAttention failed.", ex);
            }
        }

        private void StopReapersTaskbarAttention()
        {
            try
            {
                if (reapersTaskbarFlashTimer != null)
                    reapersTaskbarFlashTimer.Stop();

                FlashTaskbarButton(FLASHW_STOP);
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopReapersTaskbarAttention failed.", ex);
            }
        }

        private void FlashTaskbarButton(uint flags)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            FlashWindowInfo info = new FlashWindowInfo();
            info.Size = (uint)Marshal.SizeOf(typeof(FlashWindowInfo));
            info.WindowHandle = hwnd;
            info.Flags = flags;
            info.Count = uint.MaxValue;
            info.Timeout = 0;
            FlashWindowEx(ref info);
        }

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

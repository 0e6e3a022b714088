/*
 * Keeps at most one conference window reference and hands it out only while that window's
 * dispatcher is not shutting down. Callers focus an existing window, create and show a new one,
 * queue a refresh on a dispatcher, or release and close the window; each path drops the stored
 * reference once it finds the window unusable. CloseAndRelease detaches the Closed handler it is
 * given before closing, so that handler does not run for that close.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceWindowCoordinator : IDisposable
    {
        private VideoConferenceWindow activeWindow;

        /// <summary>
        /// The getter hides stale windows but does not clear the field; the methods that see null
        /// clear it.
        /// </summary>
        internal VideoConferenceWindow ActiveWindow
        {
            get => IsUsable(activeWindow) ? activeWindow : null;
            set => activeWindow = value;
        }

        /// <summary>
        /// A window counts as usable while its dispatcher exists and has neither started nor
        /// finished shutdown; an InvalidOperationException during the check counts as unusable.
        /// </summary>
        internal static bool IsUsable(VideoConferenceWindow window)
        {
            if (window == null)
                return false;

            try
            {
                return window.Dispatcher != null
                    && !window.Dispatcher.HasShutdownStarted
                    && !window.Dispatcher.HasShutdownFinished;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        internal bool TryFocusExisting()
        {
            var window = ActiveWindow;
            if (window == null)
            {
                activeWindow = null;
                return false;
            }

            try
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;

                window.RefreshFromMainWindow();
                window.Activate();
                window.Focus();
                return true;
            }
            catch (InvalidOperationException)
            {
                activeWindow = null;
                return false;
            }
        }

        internal VideoConferenceWindow CreateAndShow(
            MainWindow owner,
            Action<VideoConferenceWindow> configure,
            EventHandler closedHandler)
        {
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));

            // The Closed handler is attached before configure and Show, and the field is set
            // before Show, so ActiveWindow already returns this window while Show runs.
            var window = new VideoConferenceWindow(owner);
            window.Owner = owner;

            if (closedHandler != null)
                window.Closed += closedHandler;

            configure?.Invoke(window);
            activeWindow = window;
            window.Show();
            window.RefreshFromMainWindow();
            return window;
        }

        internal void RefreshAsync(Dispatcher dispatcher, Action<Exception> onError)
        {
            try
            {
                var window = ActiveWindow;
                if (window == null)
                {
                    activeWindow = null;
                    return;
                }

                // The window is checked again inside the queued action, because it may become
                // unusable between queuing and running.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    var finalWindow = ActiveWindow;
                    if (finalWindow != null)
                        finalWindow.RefreshFromMainWindow();
                    else
                        activeWindow = null;
                }));
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }
        }

        internal void Release(VideoConferenceWindow window)
        {
            // A closing window clears the field only if it is the active one or the active one is
            // already unusable, so an older window closing does not drop a newer one.
            if (ReferenceEquals(activeWindow, window) || !IsUsable(activeWindow))
                activeWindow = null;
        }

        internal void CloseAndRelease(EventHandler closedHandler)
        {
            var window = activeWindow;
            // The field is cleared before closing, so anything reading ActiveWindow during Close
            // sees null.
            activeWindow = null;

            if (window == null)
                return;

            try
            {
                if (closedHandler != null)
                    window.Closed -= closedHandler;

                if (IsUsable(window))
                    window.Close();
            }
            catch (InvalidOperationException)
            {
                // The window closed before this release completed.
            }
        }

        /// <summary>
        /// Passes no handler, so any Closed handler attached by CreateAndShow still runs when the
        /// window closes here.
        /// </summary>
        public void Dispose()
        {
            CloseAndRelease(null);
        }
    }
}

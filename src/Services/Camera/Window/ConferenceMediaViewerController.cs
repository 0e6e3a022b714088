/*
 * Keeps at most one viewer window and reuses it. Open creates the window on first use, updates its
 * title and frame, then shows, un-minimizes and focuses it. When the user closes it, the Closed
 * handler drops the reference so the next Open creates a fresh window. After Dispose, Open does
 * nothing.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ObneBex.Services.Camera.Window
{
    internal sealed class ConferenceMediaViewerController : IDisposable
    {
        private readonly System.Windows.Window owner;
        private readonly Action<string, bool> setStatus;
        private ConferenceMediaViewerWindow viewerWindow;
        private bool disposed;

        public ConferenceMediaViewerController(System.Windows.Window owner, Action<string, bool> setStatus)
        {
            if (owner == null)
                throw new ArgumentNullException("owner");

            this.owner = owner;
            this.setStatus = setStatus;
        }

        public void Open(string title, BitmapSource source)
        {
            if (disposed)
                return;

            // A null frame produces an error status instead of an empty window.
            if (source == null)
            {
                ReportStatus("No video frame is available yet.", true);
                return;
            }

            if (viewerWindow == null)
            {
                viewerWindow = new ConferenceMediaViewerWindow(owner, title);
                viewerWindow.Closed += ViewerWindow_Closed;
            }

            viewerWindow.SetTitleText(title);
            viewerWindow.UpdateFrame(source);
            if (!viewerWindow.IsVisible)
                viewerWindow.Show();
            if (viewerWindow.WindowState == WindowState.Minimized)
                viewerWindow.WindowState = WindowState.Normal;
            viewerWindow.Activate();
            viewerWindow.Focus();
        }

        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            // The reference is cleared and the handler unhooked before closing, so
            // ViewerWindow_Closed does not run during disposal.
            ConferenceMediaViewerWindow window = viewerWindow;
            viewerWindow = null;
            if (window == null)
                return;

            window.Closed -= ViewerWindow_Closed;
            // An InvalidOperationException from Close is caught, so disposal completes without
            // surfacing it.
            try
            {
                if (window.IsVisible)
                    window.Close();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void ViewerWindow_Closed(object sender, EventArgs e)
        {
            ConferenceMediaViewerWindow window = sender as ConferenceMediaViewerWindow;
            if (window != null)
                window.Closed -= ViewerWindow_Closed;
            viewerWindow = null;
        }

        private void ReportStatus(string message, bool isError)
        {
            if (setStatus != null)
                setStatus(message, isError);
        }
    }
}

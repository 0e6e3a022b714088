/*
 * Clamps the conference window to the current desktop work area, less a 30-pixel margin, and
 * centers it there. Any failure goes to the optional logger rather than being thrown.
 */
using System;
using System.Windows;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Owns Conference-window geometry. Keeping placement separate prevents layout concerns
    /// from being mixed with media, networking, or control-visibility behavior.
    /// </summary>
    internal sealed class ConferenceWindowPlacementController
    {
        private readonly global::System.Windows.Window window;
        private readonly Action<string, Exception> logError;

        public ConferenceWindowPlacementController(global::System.Windows.Window window, Action<string, Exception> logError)
        {
            this.window = window ?? throw new ArgumentNullException("window");
            this.logError = logError;
        }

        public void FitInsideWorkingArea()
        {
            try
            {
                Rect workArea = SystemParameters.WorkArea;
                // The floors of 760 and 620 keep a usable size on very small work areas. On a
                // 1366×728 work area the limits come to 1336 and 698, so an 860-high window
                // shrinks to 698.
                double maxWidth = Math.Max(760, workArea.Width - 30);
                double maxHeight = Math.Max(620, workArea.Height - 30);

                // Minimums are lowered first because in WPF a minimum wins over a maximum; without
                // this, a MinHeight of 720 would defeat the 698 limit.
                window.MinWidth = Math.Min(window.MinWidth, maxWidth);
                window.MinHeight = Math.Min(window.MinHeight, maxHeight);
                window.MaxWidth = maxWidth;
                window.MaxHeight = maxHeight;

                if (window.Width > maxWidth || window.ActualWidth > maxWidth)
                {
                    window.Width = maxWidth;
                }

                if (window.Height > maxHeight || window.ActualHeight > maxHeight)
                {
                    window.Height = maxHeight;
                }

                // Math.Max stops the window from starting left of or above the work area when it
                // is larger than that area.
                window.Left = workArea.Left + Math.Max(0, (workArea.Width - window.Width) / 2);
                window.Top = workArea.Top + Math.Max(0, (workArea.Height - window.Height) / 2);
            }
            catch (Exception ex)
            {
                logError?.Invoke("FitInsideWorkingArea failed.", ex);
            }
        }
    }
}

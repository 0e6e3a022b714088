/*
 * Applies a fixed title, size, theme and rendering settings to the conference window at
 * construction, then forwards its Loaded and Closing events to async callbacks from the host.
 * Configuration runs before the event subscriptions. Dispose only unsubscribes and does not undo
 * the window settings.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Owns construction-time window wiring for Conference: theme resources,
    /// sane window sizing, and the two lifecycle events that trigger runtime bootstrap
    /// and local-media cleanup. All callbacks remain in the host so behavior stays unchanged.
    /// </summary>
    internal sealed class ConferenceWindowBootstrapController : IDisposable
    {
        private readonly global::System.Windows.Window window;
        private readonly Func<Task> loadedAction;
        private readonly Func<CancelEventArgs, Task> closingAction;
        private bool disposed;

        public ConferenceWindowBootstrapController(
            global::System.Windows.Window window,
            Func<Task> loadedAction,
            Func<CancelEventArgs, Task> closingAction)
        {
            this.window = window ?? throw new ArgumentNullException("window");
            // All three arguments are required, and a null one throws before anything on the
            // window changes.
            this.loadedAction = loadedAction ?? throw new ArgumentNullException("loadedAction");
            this.closingAction = closingAction ?? throw new ArgumentNullException("closingAction");

            ConfigureWindow();
            window.Loaded += Window_Loaded;
            window.Closing += Window_Closing;
        }

        private void ConfigureWindow()
        {
            window.Title = "Reapers Chat Zone Conference";
            window.Width = 1480;
            window.Height = 860;
            window.MinWidth = 1120;
            window.MinHeight = 720;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The base dark color passes through the skin manager before use. The foreground is a
            // resource reference, so it follows later changes to the "RczTextPrimary" resource.
            window.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(6, 12, 18)));
            window.SetResourceReference(global::System.Windows.Controls.Control.ForegroundProperty, "RczTextPrimary");
            window.FontFamily = new global::System.Windows.Media.FontFamily("Segoe UI");
            window.ResizeMode = ResizeMode.CanResize;
            window.ShowInTaskbar = true;
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;

            // Null content, or content that is not a UIElement, is left alone; any other content
            // is forced visible, fully opaque and clickable.
            UIElement content = window.Content as UIElement;
            if (content != null)
            {
                content.Visibility = Visibility.Visible;
                content.Opacity = 1;
                content.IsHitTestVisible = true;
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (disposed) return;
            await loadedAction().ConfigureAwait(true);
        }

        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            if (disposed) return;
            // WPF reads e.Cancel as soon as this async void handler returns, which happens at the
            // callback's first incomplete await, so only a Cancel set before that point can stop
            // the close. ConfigureAwait(true) resumes on the UI thread.
            await closingAction(e).ConfigureAwait(true);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            window.Loaded -= Window_Loaded;
            window.Closing -= Window_Closing;
        }
    }
}

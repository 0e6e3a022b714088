/*
 * Opens the shared emoji palette for the conference chat text box when the given button is
 * clicked. On disposal it closes any palette left open for the button's window. Both paths look up
 * the host window from the button when they run rather than storing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObneBex.Services.Chat;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Binds the Conference XAML emoji adapter to the shared WPF palette service.
    /// </summary>
    internal sealed class ConferenceEmojiMenuController : IDisposable
    {
        private readonly Button button;
        private readonly TextBox input;
        private bool disposed;

        public ConferenceEmojiMenuController(Button button, TextBox input)
        {
            // Both controls are required, and the button gets its click subscription here, so
            // Dispose must run to release it.
            this.button = button ?? throw new ArgumentNullException("button");
            this.input = input ?? throw new ArgumentNullException("input");
            this.button.Click += Button_Click;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (disposed) return;

            // GetWindow yields null while the button is not inside a window, and in that case the
            // click does nothing.
            var owner = global::System.Windows.Window.GetWindow(button);
            if (owner == null) return;

            try
            {
                EmojiPaletteService.Show(owner, input);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a palette error never escapes the click
                // handler.
                AppLogger.Error("Opening Conference emoji palette failed.", ex);
            }
        }

        public void Dispose()
        {
            if (disposed) return;

            disposed = true;
            button.Click -= Button_Click;

            var owner = global::System.Windows.Window.GetWindow(button);
            if (owner != null)
            {
                EmojiPaletteService.CloseForOwner(owner);
            }
        }
    }
}

/*
 * Catches Escape at the window level while an incoming invite is shown, hides the invite, and
 * keeps the key from reaching the controls beneath. The host supplies callbacks that report
 * whether the invite is visible and that hide it, so the invite state stays with the host.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Keyboard ownership for the Conference shell. The window handles Escape first so
    /// an incoming conference invite can be declined before background chat/navigation
    /// controls receive the key event.
    /// </summary>
    internal sealed class ConferenceKeyboardCommandController : IDisposable
    {
        private readonly global::System.Windows.Window window;
        private readonly Func<bool> isIncomingInviteVisible;
        private readonly Action hideIncomingInvite;
        private bool disposed;

        public ConferenceKeyboardCommandController(
            global::System.Windows.Window window,
            Func<bool> isIncomingInviteVisible,
            Action hideIncomingInvite)
        {
            this.window = window ?? throw new ArgumentNullException("window");
            // Either callback may be null. Without the visibility callback, Escape is never
            // intercepted.
            this.isIncomingInviteVisible = isIncomingInviteVisible;
            this.hideIncomingInvite = hideIncomingInvite;
            // PreviewKeyDown tunnels from the window downward, so this handler runs before any
            // child control sees the key.
            this.window.PreviewKeyDown += Window_PreviewKeyDown;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (disposed || e == null)
            {
                return;
            }

            if (e.Key == Key.Escape
                && isIncomingInviteVisible != null
                && isIncomingInviteVisible())
            {
                if (hideIncomingInvite != null)
                {
                    hideIncomingInvite();
                }

                // The key is consumed whenever the invite is visible, even if no hide callback was
                // given. Marking the preview event handled also stops the bubbling KeyDown from
                // reaching ordinary handlers.
                e.Handled = true;
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            window.PreviewKeyDown -= Window_PreviewKeyDown;
        }
    }
}

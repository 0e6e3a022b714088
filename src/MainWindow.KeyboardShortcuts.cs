/*
 * Handles Ctrl-only keyboard shortcuts for the main window. Ctrl+L focuses the message composer,
 * Ctrl+1, Ctrl+2 and Ctrl+3 (on the main row or numpad) run the navigation button handlers, and
 * Ctrl+comma opens audio settings. With no authenticated session, every Ctrl key except comma is
 * swallowed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Emoji.Wpf;
using RichTextBox = Emoji.Wpf.RichTextBox;

namespace ObneBex
{
    // Global Ctrl shortcuts fail closed while no authenticated session exists.
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true when the key was consumed. Null, already handled or auto-repeat events are
        /// ignored, so holding a key down fires the action only once.
        /// </summary>
        private bool HandleGlobalNavigationShortcut(KeyEventArgs e)
        {
            if (e == null || e.Handled || e.IsRepeat)
                return false;

            ModifierKeys modifiers = Keyboard.Modifiers;
            // Exact equality means combinations such as Ctrl+Shift+L do not match.
            if (modifiers != ModifierKeys.Control)
                return false;

            try
            {
                // Permit only the audio settings shortcut while no authenticated session
                // exists. Every navigation/composer shortcut fails closed.
                if (!HasAuthenticatedApplicationSession() && e.Key != Key.OemComma)
                {
                    // Any Ctrl key other than comma is marked handled here, including keys with no
                    // shortcut, so nothing can act on them without a session.
                    e.Handled = true;
                    return true;
                }

                // Keys not listed fall through to return false and are left for other handlers.
                switch (e.Key)
                {
                    case Key.L:
                        FocusMainMessageComposer();
                        e.Handled = true;
                        return true;

                    case Key.D1:
                    case Key.NumPad1:
                        PublicRoomsButton_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        return true;

                    case Key.D2:
                    case Key.NumPad2:
                        PrivateChatButton_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        return true;

                    case Key.D3:
                    case Key.NumPad3:
                        OpenFriendsWindowButton_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        return true;

                    case Key.OemComma:
                        AudioSettingsButton_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                        return true;
                }
            }
            catch (Exception ex)
            {
                // On an exception the event is left unhandled and the method returns false.
                AppLogger.Error("Global navigation shortcut failed.", ex);
            }

            return false;
        }

        private void FocusMainMessageComposer()
        {
            RichTextBox composer = MessageInput;
            // Does nothing when the composer is missing, hidden or disabled. Otherwise the window
            // is restored if minimized, activated, and the caret moved to the end of the text.
            if (composer == null || !composer.IsVisible || !composer.IsEnabled)
                return;

            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            Activate();
            composer.Focus();
            Keyboard.Focus(composer);
            composer.CaretPosition = composer.Document.ContentEnd;
            composer.ScrollToEnd();
        }
    }
}

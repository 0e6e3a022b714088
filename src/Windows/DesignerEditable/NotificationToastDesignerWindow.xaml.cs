/*
 * Shows a notification with a title, a message and either Accept and Decline buttons or a single
 * Dismiss button, then raises at most one of Accepted or Declined and closes. Configure sets the
 * text and the button mode. Button clicks and the Escape and Return keys all go through
 * CompleteAction, whose actionCompleted flag lets only the first response count.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class NotificationToastDesignerWindow : Window
    {
        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                nameof(BodyContent),
                typeof(object),
                typeof(NotificationToastDesignerWindow),
                new PropertyMetadata(null, OnBodyContentChanged));

        public object BodyContent
        {
            get => GetValue(BodyContentProperty);
            set => SetValue(BodyContentProperty, value);
        }

        public event EventHandler Accepted;

        public event EventHandler Declined;

        private bool actionCompleted;

        public NotificationToastDesignerWindow()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }

            PreviewKeyDown += Window_PreviewKeyDown;
            // Closing by any other route marks the action as done, so a later click or key press
            // raises no event.
            Closed += (s, e) => actionCompleted = true;
        }

        private static void OnBodyContentChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            NotificationToastDesignerWindow window = dependencyObject as NotificationToastDesignerWindow;
            // Unlike the invite window, this replaces the whole window Content, and a null value
            // is ignored rather than restoring the previous layout.
            if (window != null && e.NewValue != null)
            {
                window.Content = e.NewValue;
            }
        }

        public void Configure(string title, string message, bool showDecisionButtons)
        {
            // Clearing the flag lets a fresh response count after an earlier one.
            actionCompleted = false;

            // A blank or whitespace-only title such as "  " falls back to the default text;
            // otherwise the title is trimmed, so " Hi " shows as "Hi".
            NotificationTitleText.Text = string.IsNullOrWhiteSpace(title)
                ? "REAPERS CHAT ZONE"
                : title.Trim();

            NotificationMessageText.Text = message ?? string.Empty;

            // Decision mode and dismiss mode are exclusive: either Accept and Decline are visible,
            // or only Dismiss is.
            AcceptButton.Visibility = showDecisionButtons ? Visibility.Visible : Visibility.Collapsed;
            DeclineButton.Visibility = showDecisionButtons ? Visibility.Visible : Visibility.Collapsed;
            DismissButton.Visibility = showDecisionButtons ? Visibility.Collapsed : Visibility.Visible;
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteAction(true);
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteAction(false);
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteAction(null);
        }

        /// <summary>
        /// true raises Accepted, false raises Declined, and null raises neither and only closes;
        /// the buttons are disabled before any handler runs, so a repeated click during a handler
        /// does nothing.
        /// </summary>
        private void CompleteAction(bool? accepted)
        {
            if (actionCompleted)
            {
                return;
            }

            actionCompleted = true;
            AcceptButton.IsEnabled = false;
            DeclineButton.IsEnabled = false;
            DismissButton.IsEnabled = false;

            if (accepted == true)
            {
                Accepted?.Invoke(this, EventArgs.Empty);
            }
            else if (accepted == false)
            {
                Declined?.Invoke(this, EventArgs.Empty);
            }

            Close();
        }

        /// <summary>
        /// Return is handled only when Accept is visible, so in dismiss mode it passes through
        /// unchanged.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape counts as a decline when decision buttons are shown, and otherwise
                // dismisses without raising an event.
                CompleteAction(DeclineButton.Visibility == Visibility.Visible ? false : null);
            }
            else if (e.Key == Key.Return && AcceptButton.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                CompleteAction(true);
            }
        }
    }
}

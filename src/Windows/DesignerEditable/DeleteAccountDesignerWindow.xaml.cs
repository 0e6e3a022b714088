/*
 * Builds a delete account window that is run-time skinned through
 * RczSkinManager.PrepareWindowForFirstPaint, can be dragged by its header and closed from a top
 * button. When it closes it empties the password box and the three text boxes before the base
 * class finishes closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class DeleteAccountDesignerWindow : Window
    {
        public DeleteAccountDesignerWindow()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }

        private void HeaderBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This tests the current left-button state rather than which button changed.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                DragMove();
            }
            catch
            {
                // DragMove can throw while the button state changes between events.
            }
        }

        private void TopCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close can be cancelled by a Closing handler; the clearing in OnClosed only runs if
            // the window really closes.
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Clear the typed password and codes when the window goes away.
                if (PasswordInput != null) PasswordInput.Password = string.Empty;
                // An exception from any clear skips the remaining ones, since they share one try
                // block.
                if (EmailVerificationCodeTextBox != null) EmailVerificationCodeTextBox.Clear();
                if (TwoFactorCodeTextBox != null) TwoFactorCodeTextBox.Clear();
                if (DeleteConfirmationTextBox != null) DeleteConfirmationTextBox.Clear();
            }
            catch
            {
            }

            // Calling the base last raises Closed only after the fields are already empty.
            base.OnClosed(e);
        }
    }
}

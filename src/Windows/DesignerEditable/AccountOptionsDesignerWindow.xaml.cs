/*
 * Sets up an account options window: after loading its XAML it passes itself to
 * RczSkinManager.PrepareWindowForFirstPaint, but only outside the designer, then shrinks its size
 * to fit the screen work area. A header mouse handler lets the user drag the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class AccountOptionsDesignerWindow : Window
    {
        public AccountOptionsDesignerWindow()
        {
            InitializeComponent();
            // GetIsInDesignMode is true when the XAML designer creates the window, so the skin
            // call runs only in the running app.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
            // This runs after InitializeComponent so the Width, Height, MinWidth and MinHeight
            // from XAML are already set; it never enlarges the window.
            FitInsideWorkingArea();
        }

        private void FitInsideWorkingArea()
        {
            try
            {
                // SystemParameters.WorkArea is measured in WPF device-independent
                // pixels and excludes the taskbar. Keep 14 px of margin on each side.
                Rect workArea = SystemParameters.WorkArea;
                // MinWidth and MinHeight win over the margin, so on a very small screen the window
                // can still exceed the work area.
                double maxWidth = Math.Max(MinWidth, workArea.Width - 28.0);
                double maxHeight = Math.Max(MinHeight, workArea.Height - 28.0);

                // Example: with a 1366x728 work area the limits are 1338x700, so an 1400x760
                // window becomes 1338x700. A NaN (Auto) size stays NaN because Math.Min returns
                // NaN.
                Width = Math.Min(Width, maxWidth);
                Height = Math.Min(Height, maxHeight);
            }
            catch
            {
            }
        }

        private void HeaderChrome_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a left-button press starts a drag; releases and other buttons are ignored.
            if (e == null || e.ChangedButton != System.Windows.Input.MouseButton.Left || e.ButtonState != System.Windows.Input.MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                DragMove();
                // Marking the event handled stops parent elements from also reacting to this
                // click.
                e.Handled = true;
            }
            catch
            {
                // DragMove can only run while the left button is really pressed.
            }
        }

    }
}

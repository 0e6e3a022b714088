/*
 * Builds a modal WPF dialog in code around a ListBox filled from the capture service's sources,
 * with Refresh, Share and Cancel buttons. Selecting a source enables Share. Share or a
 * double-click stores the selection in SelectedSource and sets DialogResult, which ends
 * ShowDialog. Cancel, an IsCancel button, or closing the window leaves SelectedSource null. The
 * service is only asked for sources here; starting the capture is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Modal list of the displays and windows the capture service can share. ShowDialog returns
    /// true with SelectedSource set when the user picks one.
    /// </summary>
    internal sealed class ScreenShareSourcePickerWindow : System.Windows.Window
    {
        private readonly ScreenShareCaptureService captureService;
        private readonly ListBox sourceList;
        private readonly Button shareButton;

        public ScreenShareSourcePickerWindow(System.Windows.Window owner, ScreenShareCaptureService captureService)
        {
            // The service is checked first because LoadSources, at the end of this constructor,
            // calls it at once.
            this.captureService = captureService ?? throw new ArgumentNullException(nameof(captureService));
            // An owner is only used once loaded, since WPF rejects an owner that has never been
            // shown.
            if (owner != null && owner.IsLoaded) Owner = owner;
            Title = "Share your screen";
            WindowStartupLocation = owner != null && owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            Width = 520;
            Height = 460;
            MinWidth = 360;
            MinHeight = 300;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResize;
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x19, 0x21));

            DockPanel root = new DockPanel { Margin = new Thickness(12) };

            TextBlock heading = new TextBlock
            {
                Text = "Choose a display or a window to share:",
                Foreground = Brushes.White,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(heading, Dock.Top);
            root.Children.Add(heading);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            Button refreshButton = new Button { Content = "Refresh", MinWidth = 84, Margin = new Thickness(0, 0, 8, 0) };
            // Refresh replaces the whole list and selects the first entry again, so an earlier
            // selection is dropped.
            refreshButton.Click += (s, e) => LoadSources();
            // Share starts disabled, so Enter, through IsDefault, does nothing until a source is
            // selected.
            shareButton = new Button { Content = "Share", MinWidth = 84, IsDefault = true, IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
            shareButton.Click += (s, e) => Accept();
            Button cancelButton = new Button { Content = "Cancel", MinWidth = 84, IsCancel = true };
            buttons.Children.Add(refreshButton);
            buttons.Children.Add(shareButton);
            buttons.Children.Add(cancelButton);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            sourceList = new ListBox
            {
                Background = new SolidColorBrush(Color.FromRgb(0x10, 0x12, 0x18)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(1)
            };
            // The type test also covers a null SelectedItem, as after a refresh to an empty list,
            // and disables Share again.
            sourceList.SelectionChanged += (s, e) => shareButton.IsEnabled = sourceList.SelectedItem is ScreenShareSource;
            // The handler tests the selection, not the clicked row, so a double-click on empty
            // list space still accepts the selected source.
            sourceList.MouseDoubleClick += (s, e) => { if (sourceList.SelectedItem is ScreenShareSource) Accept(); };
            // Added last and without a dock, the list fills the space between the heading and the
            // buttons.
            root.Children.Add(sourceList);

            Content = root;
            LoadSources();
        }

        public ScreenShareSource SelectedSource { get; private set; }

        private void LoadSources()
        {
            // Count is read directly, so GetSources must not return null.
            IList<ScreenShareSource> sources = captureService.GetSources();
            sourceList.ItemsSource = sources;
            // Selecting index 0 raises SelectionChanged, which enables Share, so the first source
            // can be accepted with Enter at once.
            if (sources.Count > 0) sourceList.SelectedIndex = 0;
        }

        private void Accept()
        {
            ScreenShareSource source = sourceList.SelectedItem as ScreenShareSource;
            // Returns without effect when nothing is selected, so SelectedSource is only set
            // together with a true DialogResult.
            if (source == null) return;
            SelectedSource = source;
            // Setting DialogResult closes the dialog and makes ShowDialog return true; it is only
            // valid on a window shown with ShowDialog.
            DialogResult = true;
        }
    }
}

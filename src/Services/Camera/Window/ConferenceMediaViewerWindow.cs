/*
 * Builds a WPF window entirely in code: a title line docked at the top and a uniformly scaled
 * image that fills the rest. Callers retitle it with SetTitleText and swap the picture with
 * UpdateFrame. The window holds no frame state of its own, so the last BitmapSource passed stays
 * on screen until it is replaced or set to null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// A resizable window that shows one conference video or screen-share frame at full size.
    /// The controller replaces the title and the frame; closing the window only closes it.
    /// </summary>
    internal sealed class ConferenceMediaViewerWindow : System.Windows.Window
    {
        private readonly Image frameImage;
        private readonly TextBlock titleText;

        public ConferenceMediaViewerWindow(System.Windows.Window owner, string title)
        {
            // WPF refuses an Owner that has never been shown, so an owner is only set once it is
            // loaded; without one the window centres on the screen.
            if (owner != null && owner.IsLoaded) Owner = owner;
            WindowStartupLocation = owner != null && owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            Width = 1024;
            Height = 640;
            MinWidth = 320;
            MinHeight = 200;
            ShowInTaskbar = true;
            Background = new SolidColorBrush(Color.FromRgb(0x10, 0x12, 0x18));

            DockPanel root = new DockPanel();
            titleText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(12, 8, 12, 8),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            DockPanel.SetDock(titleText, Dock.Top);
            root.Children.Add(titleText);

            frameImage = new Image
            {
                Stretch = Stretch.Uniform,
                Margin = new Thickness(8, 0, 8, 8)
            };
            RenderOptions.SetBitmapScalingMode(frameImage, BitmapScalingMode.HighQuality);
            // Added last and without a dock, the image takes all the space the DockPanel leaves
            // below the title.
            root.Children.Add(frameImage);

            Content = root;
            // Goes through SetTitleText so the caption and the in-window title get the same
            // cleaned text.
            SetTitleText(title);
        }

        public void SetTitleText(string title)
        {
            // A blank title falls back to the default; "  Camera 2 " becomes "Camera 2".
            string text = string.IsNullOrWhiteSpace(title) ? "Conference media" : title.Trim();
            Title = text;
            titleText.Text = text;
        }

        public void UpdateFrame(BitmapSource source)
        {
            // Runs on the window's thread; a bitmap made on another thread must be frozen before
            // it is passed here.
            frameImage.Source = source;
        }
    }
}

/*
 * Draws one conference participant as a bordered tile. The tile stacks a camera placeholder, the
 * video image, a pin mark, a quality label and a name and status caption in one grid. Frames are
 * copied into a single WriteableBitmap that is reused until the frame size changes. SetPinned and
 * FlashFrame share one border brush: the flash animates its colour, and pinning cancels that
 * animation before setting the colour. Whether video or the placeholder shows depends on both the
 * active flag and whether a frame has arrived.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ObneBex
{
    /// <summary>
    /// One video tile of the camera conference: the newest BGRA frame over a dark background, the
    /// participant name, a status line, the quality and a pin mark. It draws into one
    /// WriteableBitmap that is only replaced when the frame size changes. Every member must be
    /// called on the UI thread.
    /// </summary>
    public sealed class CameraConferenceVideoTile : Border
    {
        private static readonly Color FrameColor = Color.FromRgb(0x2E, 0x34, 0x40);
        private static readonly Color FlashColor = Color.FromRgb(0x4F, 0xC3, 0xF7);
        private static readonly Color PinnedColor = Color.FromRgb(0xFF, 0xC1, 0x07);

        private readonly Image videoImage;
        private readonly TextBlock placeholderText;
        private readonly TextBlock userNameText;
        private readonly TextBlock statusText;
        private readonly TextBlock qualityText;
        private readonly TextBlock pinText;
        /// <summary>
        /// Owned by this tile alone, so animating its colour affects only this border.
        /// </summary>
        private readonly SolidColorBrush frameBrush;
        /// <summary>
        /// Null until the first valid frame, and again after ClearVideoFrame.
        /// </summary>
        private WriteableBitmap bitmap;
        private bool pinned;
        /// <summary>
        /// Starts true, so the first frame appears without a call to SetVideoActive.
        /// </summary>
        private bool videoActive = true;

        public CameraConferenceVideoTile()
        {
            frameBrush = new SolidColorBrush(FrameColor);
            BorderBrush = frameBrush;
            BorderThickness = new Thickness(2);
            CornerRadius = new CornerRadius(8);
            Background = new SolidColorBrush(Color.FromRgb(0x10, 0x12, 0x18));
            Margin = new Thickness(4);
            MinWidth = 160;
            MinHeight = 120;
            ClipToBounds = true;

            // Grid children overlap in the order they are added, so the caption, quality and pin
            // texts draw over the video.
            Grid root = new Grid();

            placeholderText = new TextBlock
            {
                Text = "📷",
                FontSize = 32,
                Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x63, 0x70)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            root.Children.Add(placeholderText);

            videoImage = new Image
            {
                Stretch = Stretch.Uniform,
                Visibility = Visibility.Collapsed
            };
            // Uses cheaper scaling, because the image is rescaled to the tile for every frame.
            RenderOptions.SetBitmapScalingMode(videoImage, BitmapScalingMode.LowQuality);
            root.Children.Add(videoImage);

            pinText = new TextBlock
            {
                Text = "📌 PINNED",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(PinnedColor),
                Margin = new Thickness(8, 6, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(pinText);

            qualityText = new TextBlock
            {
                FontSize = 11,
                Foreground = Brushes.White,
                Margin = new Thickness(8, 6, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            root.Children.Add(qualityText);

            StackPanel caption = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Color.FromArgb(0xA0, 0x00, 0x00, 0x00))
            };
            userNameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Margin = new Thickness(8, 4, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            statusText = new TextBlock
            {
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB0, 0xBE, 0xC5)),
                Margin = new Thickness(8, 0, 8, 4),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            caption.Children.Add(userNameText);
            caption.Children.Add(statusText);
            root.Children.Add(caption);

            Child = root;
        }

        public void SetUserName(string userName)
        {
            userNameText.Text = userName ?? string.Empty;
            // A blank name clears the tooltip instead of showing an empty one.
            ToolTip = string.IsNullOrWhiteSpace(userName) ? null : userName;
        }

        public void SetStatus(string status)
        {
            statusText.Text = status ?? string.Empty;
        }

        /// <summary>
        /// Shows the video image when true, the camera placeholder when false. The last frame is
        /// kept, so switching back shows it again until a new one arrives.
        /// </summary>
        public void SetVideoActive(bool active)
        {
            videoActive = active;
            ShowVideo(active && bitmap != null);
        }

        public void SetQuality(int percent)
        {
            // Clamps to 0–100, so 140 shows "Q 100%" and -5 shows "Q 0%".
            qualityText.Text = "Q " + Math.Max(0, Math.Min(100, percent)).ToString() + "%";
        }

        public void SetPinned(bool isPinned)
        {
            pinned = isPinned;
            pinText.Visibility = isPinned ? Visibility.Visible : Visibility.Collapsed;
            // Removes any running flash first, because an active animation would override the
            // colour set on the next line.
            frameBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            frameBrush.Color = isPinned ? PinnedColor : FrameColor;
        }

        /// <summary>
        /// Copies the frame's BGRA rows into the tile's bitmap; an invalid frame is ignored.
        /// </summary>
        public void RenderVideoFrame(CameraConferenceVideoFrame frame)
        {
            if (frame == null || !frame.IsValid)
            {
                return;
            }

            // Example: successive 320×180 frames reuse one bitmap, and a 640×360 frame replaces it
            // and rebinds the image.
            if (bitmap == null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
            {
                bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
                videoImage.Source = bitmap;
            }

            // Stride is the source row length in bytes, e.g. 320 × 4 = 1280 for a 320-pixel-wide
            // BGRA frame.
            bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Bgra32, frame.Stride, 0);
            // A frame that arrives while the video is inactive is still drawn but stays hidden.
            ShowVideo(videoActive);
        }

        /// <summary>
        /// Drops the last frame and shows the placeholder.
        /// </summary>
        public void ClearVideoFrame()
        {
            // Dropping the bitmap means SetVideoActive(true) keeps the placeholder until a new
            // frame arrives.
            bitmap = null;
            videoImage.Source = null;
            ShowVideo(false);
        }

        private void ShowVideo(bool show)
        {
            videoImage.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            placeholderText.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Lights the border briefly and fades it back to its pinned or normal colour.
        /// </summary>
        public void FlashFrame()
        {
            // Fades from the flash colour to the current resting colour over 600 ms.
            // FillBehavior.Stop then releases the property, so the brush returns to the colour
            // last set by SetPinned.
            ColorAnimation fade = new ColorAnimation(FlashColor, pinned ? PinnedColor : FrameColor, TimeSpan.FromMilliseconds(600))
            {
                FillBehavior = FillBehavior.Stop
            };
            frameBrush.BeginAnimation(SolidColorBrush.ColorProperty, fade);
        }
    }
}

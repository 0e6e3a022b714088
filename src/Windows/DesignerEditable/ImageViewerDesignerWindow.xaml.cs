/*
 * Shows one bitmap in a zoomable, pannable window, with a status overlay for loading and failure,
 * saving to disk, and a request to open the image's source link. A host calls SetSourceUrl and
 * SetLoading, then SetImage or SetFailure. SetImage stores the bitmap and enters fit mode. Every
 * zoom path ends in ApplyZoom or FitImage, which share the zoom, fitMode and base-size fields and
 * resize the image and its canvas through UpdateImageGeometry. Wheel, buttons, slider and keyboard
 * shortcuts all feed those two methods, while the press, move and release handlers pan by changing
 * scroll offsets.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class ImageViewerDesignerWindow : Window
    {
        /// <summary>
        /// Hard bounds that ApplyZoom clamps every requested zoom into; FitImage applies only the
        /// lower one.
        /// </summary>
        private const double MinimumZoom = 0.05;
        private const double MaximumZoom = 12.0;

        /// <summary>
        /// Null until SetImage succeeds, and reset to null by SetFailure; most handlers return
        /// early while it is null.
        /// </summary>
        private BitmapSource sourceBitmap;
        /// <summary>
        /// Taken from the bitmap's pixel counts, floored at 1 so that fit and fill ratios never
        /// divide by zero.
        /// </summary>
        private double baseImageWidth;
        private double baseImageHeight;
        /// <summary>
        /// Scale factor: 1.0 makes the image as many layout units wide as the bitmap has pixels,
        /// since SetImage sizes ViewerImage to PixelWidth and PixelHeight.
        /// </summary>
        private double zoom = 1.0;
        /// <summary>
        /// True while the current zoom came from FitImage; ApplyZoom clears it, and Loaded and
        /// SizeChanged refit only while it is set.
        /// </summary>
        private bool fitMode;
        private bool isDragging;
        /// <summary>
        /// Press position, relative to the window, plus the scroll offsets at the moment of the
        /// press; each move is measured against these rather than against the previous move.
        /// </summary>
        private Point dragStart;
        private double dragHorizontalOffset;
        private double dragVerticalOffset;
        private string sourceUrl;
        /// <summary>
        /// Set while UpdateZoomDisplay writes the slider, so ZoomSlider_ValueChanged does not feed
        /// the rounded value back into ApplyZoom.
        /// </summary>
        private bool updatingZoomSlider;
        /// <summary>
        /// Saved only when full screen is entered, so leaving full screen restores the state the
        /// window had before.
        /// </summary>
        private WindowState previousWindowState;
        private bool isFullScreen;


        /// <summary>
        /// Default value is null; as a dependency property it can be set or bound from XAML.
        /// </summary>
        public static readonly DependencyProperty BodyContentProperty = DependencyProperty.Register("BodyContent", typeof(object), typeof(ImageViewerDesignerWindow), new PropertyMetadata(null));
        public object BodyContent
        {
            get { return GetValue(BodyContentProperty); }
            set { SetValue(BodyContentProperty, value); }
        }

        /// <summary>
        /// The window never opens the link itself; it only passes sourceUrl to whoever subscribes.
        /// </summary>
        public event Action<string> OpenLinkRequested;

        public ImageViewerDesignerWindow()
        {
            InitializeComponent();

            // Skipped inside the XAML designer, where the skin setup would run against a
            // design-time instance.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }

            // The last argument asks for the handler to run even when the wheel event is already
            // marked handled; the handler then marks it handled itself, so the wheel zooms instead
            // of scrolling.
            AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(Window_PreviewMouseWheel), true);
            Loaded += ImageViewerDesignerWindow_Loaded;
            SizeChanged += ImageViewerDesignerWindow_SizeChanged;
            // Zoom and save controls stay disabled until SetImage supplies a bitmap.
            SetControlsEnabled(false);
        }

        public void SetSourceUrl(string url)
        {
            sourceUrl = url;
            // The link button depends only on having a non-blank URL, so it can work even when
            // loading fails.
            OpenLinkButton.IsEnabled = !string.IsNullOrWhiteSpace(sourceUrl);
        }

        public void SetLoading(string detail)
        {
            StatusOverlay.Visibility = Visibility.Visible;
            StatusTitleText.Text = "LOADING IMAGE";
            StatusDetailText.Text = string.IsNullOrWhiteSpace(detail) ? "Please wait…" : detail;
            // Leaves any bitmap that is already shown in place; only the overlay and the controls
            // change.
            SetControlsEnabled(false);
        }

        public void SetFailure(string detail)
        {
            // Clears every image field and the canvas size so that stale dimensions cannot drive a
            // later fit or zoom.
            sourceBitmap = null;
            ViewerImage.Source = null;
            baseImageWidth = 0;
            baseImageHeight = 0;
            ImageCanvas.Width = 0;
            ImageCanvas.Height = 0;
            StatusOverlay.Visibility = Visibility.Visible;
            StatusTitleText.Text = "IMAGE COULD NOT BE LOADED";
            StatusDetailText.Text = string.IsNullOrWhiteSpace(detail)
                ? "The image could not be displayed. Use OPEN LINK to view it in your browser."
                : detail;
            ImageInfoText.Text = "Load failed";
            SetControlsEnabled(false);
            // Done again after SetControlsEnabled so that OPEN LINK remains the way out when a URL
            // is known.
            OpenLinkButton.IsEnabled = !string.IsNullOrWhiteSpace(sourceUrl);
        }

        public void SetImage(BitmapSource bitmap, string title)
        {
            // A null bitmap is treated as a load failure with the default message.
            if (bitmap == null)
            {
                SetFailure(null);
                return;
            }

            sourceBitmap = bitmap;
            baseImageWidth = Math.Max(1.0, bitmap.PixelWidth);
            baseImageHeight = Math.Max(1.0, bitmap.PixelHeight);
            ViewerImage.Source = bitmap;
            ViewerImage.Width = baseImageWidth;
            ViewerImage.Height = baseImageHeight;
            ImageTitleText.Text = string.IsNullOrWhiteSpace(title) ? "IMAGE VIEWER" : title;
            ImageInfoText.Text = bitmap.PixelWidth + " × " + bitmap.PixelHeight + " pixels";
            StatusOverlay.Visibility = Visibility.Collapsed;
            SetControlsEnabled(true);

            fitMode = true;
            // The fit is queued on the dispatcher instead of running inside this call; Loaded and
            // SizeChanged also refit for as long as fitMode stays set.
            Dispatcher.BeginInvoke(new Action(FitImage));
        }

        private void SetControlsEnabled(bool enabled)
        {
            ZoomInButton.IsEnabled = enabled;
            ZoomOutButton.IsEnabled = enabled;
            // Save needs both the enabled flag and a bitmap, so SetFailure's disable also disables
            // save.
            SaveImageButton.IsEnabled = enabled && sourceBitmap != null;
            ZoomSlider.IsEnabled = enabled;
            OpenLinkButton.IsEnabled = !string.IsNullOrWhiteSpace(sourceUrl);
        }

        private void ImageViewerDesignerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Focus();
            // Covers a SetImage call made before the window was loaded, when the viewport had no
            // real size yet.
            if (sourceBitmap != null && fitMode)
            {
                FitImage();
            }
        }

        private void ImageViewerDesignerWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sourceBitmap != null && fitMode)
            {
                FitImage();
            }
        }

        /// <summary>
        /// Sizes the image to the requested display size and makes the canvas at least as large as
        /// the viewport, so a small image fills no more than the view and a large one gives the
        /// ScrollViewer an extent to scroll.
        /// </summary>
        private void UpdateImageGeometry(double displayedWidth, double displayedHeight)
        {
            double viewportWidth = ImageScrollViewer.ViewportWidth;
            double viewportHeight = ImageScrollViewer.ViewportHeight;

            // Before the first layout, ViewportWidth and ViewportHeight can still be 0, so the
            // control's actual size is used instead, floored at 1.
            if (viewportWidth <= 1.0)
            {
                viewportWidth = Math.Max(1.0, ImageScrollViewer.ActualWidth);
            }

            if (viewportHeight <= 1.0)
            {
                viewportHeight = Math.Max(1.0, ImageScrollViewer.ActualHeight);
            }

            ViewerImage.Width = Math.Max(1.0, displayedWidth);
            ViewerImage.Height = Math.Max(1.0, displayedHeight);

            // The Image uses Stretch="Fill" and the Grid fills available space. Zooming the
            // Image itself would wait for a new layout pass, while the ScrollViewer already
            // saw the old Grid bounds. Resize the Grid before ScrollToHorizontalOffset().
            ImageCanvas.Width = Math.Max(ViewerImage.Width, viewportWidth);
            ImageCanvas.Height = Math.Max(ViewerImage.Height, viewportHeight);
        }

        private void ApplyZoom(double requestedZoom, Point? viewportAnchor)
        {
            if (sourceBitmap == null) return;

            double oldZoom = zoom;
            double newZoom = Math.Max(MinimumZoom, Math.Min(MaximumZoom, requestedZoom));
            // Returns before changing anything when the clamped value equals the current zoom, for
            // example a wheel step at 1200%, so nothing is logged and the view does not scroll.
            if (Math.Abs(newZoom - oldZoom) < 0.0001) return;

            // Without an explicit anchor, such as from the buttons, slider or keys, zooming keeps
            // the centre of the viewport in place.
            Point anchor = viewportAnchor ?? new Point(Math.Max(0.0, ImageScrollViewer.ViewportWidth / 2.0), Math.Max(0.0, ImageScrollViewer.ViewportHeight / 2.0));
            // Converts the anchor to unscaled image coordinates. Example: offset 100, anchor 200,
            // old zoom 0.5 gives documentX 600; at zoom 1.0 the new offset is 600 × 1.0 − 200 =
            // 400, so the same pixel stays under the cursor.
            double documentX = (ImageScrollViewer.HorizontalOffset + anchor.X) / Math.Max(0.0001, oldZoom);
            double documentY = (ImageScrollViewer.VerticalOffset + anchor.Y) / Math.Max(0.0001, oldZoom);

            zoom = newZoom;
            // Any manual zoom leaves fit mode, so later window resizes no longer refit the image.
            fitMode = false;

            double displayedWidth = Math.Max(1.0, baseImageWidth * zoom);
            double displayedHeight = Math.Max(1.0, baseImageHeight * zoom);
            UpdateImageGeometry(displayedWidth, displayedHeight);

            UpdateZoomDisplay();
            ImageInfoText.Text = sourceBitmap.PixelWidth + " × " + sourceBitmap.PixelHeight + " pixels  •  Zoom " + Math.Round(zoom * 100.0) + "%";
            // ActualWidth and ActualHeight are read before the layout update below, so the logged
            // image size can be the one from the previous zoom.
            AppLogger.Info("Image viewer zoom applied: " + Math.Round(oldZoom * 100.0) + "% -> " + Math.Round(zoom * 100.0) + "%; canvas=" + Math.Round(ImageCanvas.Width) + "x" + Math.Round(ImageCanvas.Height) + "; image=" + Math.Round(ViewerImage.ActualWidth) + "x" + Math.Round(ViewerImage.ActualHeight) + ".");

            // Force layout now so the ScrollViewer knows about the new content extent. Without
            // this, the first scroll adjustment can be ignored and the displayed image remains
            // visually unchanged until another event triggers layout.
            ImageCanvas.UpdateLayout();
            ImageScrollViewer.UpdateLayout();

            // Offsets below 0 are clamped here; near the top-left edge the anchor cannot stay
            // fixed.
            double targetHorizontal = Math.Max(0.0, documentX * zoom - anchor.X);
            double targetVertical = Math.Max(0.0, documentY * zoom - anchor.Y);
            ImageScrollViewer.ScrollToHorizontalOffset(targetHorizontal);
            ImageScrollViewer.ScrollToVerticalOffset(targetVertical);
        }

        private void UpdateZoomDisplay()
        {
            double roundedZoom = Math.Round(zoom * 100.0);
            ZoomPercentText.Text = roundedZoom + "%";
            Title = "Image Viewer - " + roundedZoom + "%";

            updatingZoomSlider = true;
            // The slider is in percent, so the rounded zoom is clamped into its Minimum..Maximum
            // range, which can differ from 5%..1200%.
            ZoomSlider.Value = Math.Max(ZoomSlider.Minimum, Math.Min(ZoomSlider.Maximum, roundedZoom));
            updatingZoomSlider = false;
        }

        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (updatingZoomSlider || sourceBitmap == null) return;
            // The slider works in percent, so 150 becomes a zoom of 1.5, anchored on the viewport
            // centre.
            ApplyZoom(e.NewValue / 100.0, null);
        }

        private void FillButton_Click(object sender, RoutedEventArgs e)
        {
            if (sourceBitmap == null) return;
            // Reduces each viewport dimension by 8, the same as FitImage.
            double availableWidth = Math.Max(1.0, ImageScrollViewer.ViewportWidth - 8.0);
            double availableHeight = Math.Max(1.0, ImageScrollViewer.ViewportHeight - 8.0);
            // Takes the larger of the two ratios, so the image covers the viewport on both axes.
            // Example: 800×600 available and a 2000×1000 image give max(0.4, 0.6) = 0.6. ApplyZoom
            // then clamps the result.
            double fillZoom = Math.Max(availableWidth / Math.Max(1.0, baseImageWidth), availableHeight / Math.Max(1.0, baseImageHeight));
            ApplyZoom(fillZoom, null);
        }

        private void ResetViewButton_Click(object sender, RoutedEventArgs e)
        {
            FitImage();
            // FitImage already scrolls to the origin; these calls repeat that reset.
            ImageScrollViewer.ScrollToHorizontalOffset(0.0);
            ImageScrollViewer.ScrollToVerticalOffset(0.0);
        }

        private void FullScreenButton_Click(object sender, RoutedEventArgs e)
        {
            // Only toggles between Maximized and the saved state; the window style is not changed
            // here.
            if (!isFullScreen)
            {
                previousWindowState = WindowState;
                isFullScreen = true;
                WindowState = WindowState.Maximized;
            }
            else
            {
                isFullScreen = false;
                // A saved Minimized state is restored as Normal, so leaving full screen does not
                // hide the window.
                WindowState = previousWindowState == WindowState.Minimized ? WindowState.Normal : previousWindowState;
            }
        }

        private void FitImage()
        {
            if (sourceBitmap == null) return;

            double availableWidth = Math.Max(1.0, ImageScrollViewer.ViewportWidth - 8.0);
            double availableHeight = Math.Max(1.0, ImageScrollViewer.ViewportHeight - 8.0);
            // Takes the smaller ratio so the whole image is visible, then caps it at 1.0 so small
            // images are never enlarged. Example: 800×600 available and a 2000×1000 image give
            // 0.4; a 200×100 image would give 4, capped to 1.0.
            double fitZoom = Math.Min(availableWidth / Math.Max(1.0, baseImageWidth), availableHeight / Math.Max(1.0, baseImageHeight));
            // Sets zoom directly rather than through ApplyZoom, so no anchor is kept; the view
            // returns to the top-left below.
            zoom = Math.Max(MinimumZoom, Math.Min(1.0, fitZoom));
            fitMode = true;

            double displayedWidth = Math.Max(1.0, baseImageWidth * zoom);
            double displayedHeight = Math.Max(1.0, baseImageHeight * zoom);
            UpdateImageGeometry(displayedWidth, displayedHeight);

            UpdateZoomDisplay();
            ImageInfoText.Text = sourceBitmap.PixelWidth + " × " + sourceBitmap.PixelHeight + " pixels  •  Fit " + Math.Round(zoom * 100.0) + "%";
            ImageCanvas.UpdateLayout();
            ImageScrollViewer.UpdateLayout();
            ImageScrollViewer.ScrollToHorizontalOffset(0.0);
            ImageScrollViewer.ScrollToVerticalOffset(0.0);
        }

        private void ActualSize()
        {
            // If the zoom is already 1.0, ApplyZoom returns early, but the scroll reset below
            // still takes effect.
            ApplyZoom(1.0, null);
            ImageScrollViewer.ScrollToHorizontalOffset(0.0);
            ImageScrollViewer.ScrollToVerticalOffset(0.0);
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sourceBitmap == null) return;

            Point viewportPoint = e.GetPosition(ImageScrollViewer);
            // Each notch moves the zoom by a fixed 0.15, whatever the size of Delta; the step is
            // added, not multiplied, so going from 5% to 20% takes a single notch.
            double increment = e.Delta > 0 ? 0.15 : -0.15;
            // The pointer position relative to the ScrollViewer becomes the anchor, so the pixel
            // under the cursor stays fixed.
            ApplyZoom(zoom + increment, viewportPoint);
            e.Handled = true;
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyZoom(zoom + 0.25, null);
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyZoom(zoom - 0.25, null);
        }

        private void FitButton_Click(object sender, RoutedEventArgs e)
        {
            FitImage();
        }

        private void ActualSizeButton_Click(object sender, RoutedEventArgs e)
        {
            ActualSize();
        }

        private void SaveImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (sourceBitmap == null) return;

            try
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Title = "Download Private Chat Image";
                dialog.FileName = BuildSuggestedFileName();
                dialog.DefaultExt = ".png";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg;*.jpeg)|*.jpg;*.jpeg|Bitmap image (*.bmp)|*.bmp";

                // Passing this window makes the dialog modal to the viewer.
                bool? result = dialog.ShowDialog(this);
                if (result != true || string.IsNullOrWhiteSpace(dialog.FileName)) return;

                // The format comes from the extension of the chosen path, not from the selected
                // filter entry; an unknown or missing extension produces a PNG.
                BitmapEncoder encoder = CreateEncoderForPath(dialog.FileName);
                encoder.Frames.Add(BitmapFrame.Create(sourceBitmap));
                // FileMode.Create overwrites an existing file after the dialog's overwrite prompt;
                // the stream closes before the status text changes.
                using (FileStream stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    encoder.Save(stream);
                }

                ImageInfoText.Text = sourceBitmap.PixelWidth + " × " + sourceBitmap.PixelHeight + " pixels  •  Saved: " + Path.GetFileName(dialog.FileName);
                AppLogger.Info("Private image checklist 4/4: downloaded image to " + dialog.FileName + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private chat image save failed.", ex);
                RczMessageBox.Show(this, "The image could not be saved. Check the selected folder and try again.\n\n" + ex.Message, "Save Image Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string BuildSuggestedFileName()
        {
            // Used whenever no usable name comes from the URL, including when parsing throws.
            string baseName = "Reapers-Chat-Zone-Image.png";
            try
            {
                Uri uri;
                if (!string.IsNullOrWhiteSpace(sourceUrl) && Uri.TryCreate(sourceUrl, UriKind.Absolute, out uri))
                {
                    // Uses the unescaped last path segment and keeps its stem, forcing .png; a
                    // path ending in "photo%20one.jpg" gives "photo one.png".
                    string candidate = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        string stem = Path.GetFileNameWithoutExtension(candidate);
                        if (!string.IsNullOrWhiteSpace(stem)) baseName = stem + ".png";
                    }
                }
            }
            catch
            {
            }
            return baseName;
        }

        private static BitmapEncoder CreateEncoderForPath(string path)
        {
            // Compared case-insensitively, so ".JPG" and ".jpeg" both select JPEG at quality 95.
            string extension = Path.GetExtension(path) ?? string.Empty;
            if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                return new JpegBitmapEncoder { QualityLevel = 95 };
            }
            if (extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase))
            {
                return new BmpBitmapEncoder();
            }
            return new PngBitmapEncoder();
        }

        private void OpenLinkButton_Click(object sender, RoutedEventArgs e)
        {
            // Copied to a local first, so the null check and the call use the same delegate
            // instance.
            Action<string> handler = OpenLinkRequested;
            if (handler != null && !string.IsNullOrWhiteSpace(sourceUrl))
                handler(sourceUrl);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ImageScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A second press of a double click does not start a pan, which leaves it to
            // MouseDoubleClick; presses on a scroll bar keep their normal behaviour.
            if (sourceBitmap == null || e.ClickCount > 1 || IsInsideScrollBar(e.OriginalSource as DependencyObject)) return;
            isDragging = true;
            dragStart = e.GetPosition(this);
            dragHorizontalOffset = ImageScrollViewer.HorizontalOffset;
            dragVerticalOffset = ImageScrollViewer.VerticalOffset;
            // Capturing the mouse keeps move and release events coming while the pointer is
            // outside the viewer.
            ImageScrollViewer.CaptureMouse();
            ImageScrollViewer.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private static bool IsInsideScrollBar(DependencyObject element)
        {
            while (element != null)
            {
                if (element is ScrollBar) return true;
                // Visual elements are walked through the visual tree; others, such as content
                // elements in text, through the logical tree.
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return false;
        }

        private void ImageScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!isDragging || e.LeftButton != MouseButtonState.Pressed) return;
            Point current = e.GetPosition(this);
            // Positions are taken relative to the window, which does not move while the content
            // scrolls. Dragging 50 units right lowers the horizontal offset by 50, so the image
            // follows the pointer.
            Vector delta = current - dragStart;
            ImageScrollViewer.ScrollToHorizontalOffset(Math.Max(0, dragHorizontalOffset - delta.X));
            ImageScrollViewer.ScrollToVerticalOffset(Math.Max(0, dragVerticalOffset - delta.Y));
            e.Handled = true;
        }

        private void ImageScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release that ends no pan, such as on a scroll bar, is left to its target.
            if (!isDragging) return;
            EndDrag();
            e.Handled = true;
        }

        private void ImageScrollViewer_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Also ends a pan when capture is lost some other way, for example when the window is
            // deactivated.
            EndDrag();
        }

        private void EndDrag()
        {
            // Releasing capture below raises LostMouseCapture, which calls this method again; the
            // guard makes that second call do nothing.
            if (!isDragging) return;
            isDragging = false;
            if (ImageScrollViewer.IsMouseCaptured) ImageScrollViewer.ReleaseMouseCapture();
            ImageScrollViewer.Cursor = Cursors.Arrow;
        }

        private void ImageScrollViewer_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sourceBitmap == null) return;
            // Double click toggles between fit and 100%, decided by fitMode.
            if (fitMode) ActualSize();
            else FitImage();
            e.Handled = true;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMaximizeRestore();
                e.Handled = true;
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    // DragMove throws InvalidOperationException when the primary button is not
                    // pressed; that case is ignored.
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximizeRestore();
        }

        private void ToggleMaximizeRestore()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // Escape closes the window even when no image is loaded.
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }

            // Both the main keyboard and numeric keypad plus and minus keys zoom in steps of 0.25,
            // the same as the buttons.
            if (sourceBitmap != null && ctrl && (e.Key == Key.Add || e.Key == Key.OemPlus))
            {
                ApplyZoom(zoom + 0.25, null);
                e.Handled = true;
                return;
            }

            if (sourceBitmap != null && ctrl && (e.Key == Key.Subtract || e.Key == Key.OemMinus))
            {
                ApplyZoom(zoom - 0.25, null);
                e.Handled = true;
                return;
            }

            if (sourceBitmap != null && ctrl && e.Key == Key.S)
            {
                // Calls the button handler directly, so it gets the same dialog, error handling
                // and bitmap check.
                SaveImageButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (sourceBitmap != null && ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0))
            {
                ActualSize();
                e.Handled = true;
                return;
            }

            // No modifier is checked, so F also refits when Ctrl or another modifier is held.
            if (sourceBitmap != null && e.Key == Key.F)
            {
                FitImage();
                e.Handled = true;
            }
        }
    }
}

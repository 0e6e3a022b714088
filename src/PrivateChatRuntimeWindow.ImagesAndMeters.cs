/*
 * Shows shared images in the private chat transcript, opens them in a viewer window, and drives
 * the private voice controls and level meters. Sent local images are normalized to a full file
 * path, registered with AsyncImageLoader, and rendered as a caption paragraph plus a clickable
 * preview block whose thumbnail loads in the background. A transcript-wide preview mouse handler
 * turns a press on a preview into a viewer request, either by rectangle hit testing or by walking
 * up from the pressed element to a tagged ancestor. The zoom viewer uses a generation counter and
 * a cancellation source linked to the window lifetime, so only the newest viewer receives its
 * downloaded bitmap. Meter updates may come from any thread; they are throttled with an
 * interlocked timestamp and then posted to the dispatcher at Render priority.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Diagnostics;
using System.Threading;
using ObneBex.Services;

namespace ObneBex
{
    internal sealed partial class PrivateChatRuntimeWindow : Windows.DesignerEditable.PrivateChatWindow
    {
        /// <summary>
        /// Runs on the tunnelling press so an image click is caught before transcript controls
        /// react. It makes two passes. The first hit tests every border in
        /// privateImagePreviewTargets against the press point in chatBox coordinates. The second
        /// walks up from the pressed element looking for a tagged surface, button or hyperlink. The
        /// first match opens a viewer, marks the event handled and returns, which also keeps the
        /// bubbling MouseLeftButtonDown from reaching the matched button. Any exception is logged
        /// rather than thrown out of input routing.
        /// </summary>
        private void PrivateChatTranscript_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            try
            {
                if (chatBox != null && privateImagePreviewTargets.Count > 0)
                {
                    Point transcriptPoint = args.GetPosition(chatBox);
                    // Created only when needed; removals are collected here and applied after the
                    // loop because removing entries from the collection during foreach would
                    // throw.
                    List<Border> staleTargets = null;
                    foreach (KeyValuePair<Border, string> target in privateImagePreviewTargets)
                    {
                        Border previewBorder = target.Key;
                        // A border that is unloaded, hidden or has zero size cannot be under the
                        // pointer, so it is marked stale instead of being measured.
                        if (previewBorder == null || !previewBorder.IsLoaded || !previewBorder.IsVisible ||
                            previewBorder.ActualWidth <= 0 || previewBorder.ActualHeight <= 0)
                        {
                            if (staleTargets == null) staleTargets = new List<Border>();
                            staleTargets.Add(previewBorder);
                            continue;
                        }

                        Point topLeft;
                        // TranslatePoint throws InvalidOperationException when the border and
                        // chatBox share no visual ancestor. Such a target is skipped for this
                        // press but is not added to the stale list.
                        try { topLeft = previewBorder.TranslatePoint(new Point(0, 0), chatBox); }
                        catch (InvalidOperationException) { continue; }
                        // For example, a border whose top-left maps to (10, 200) with a size of
                        // 430 by 150 covers x 10 to 440 and y 200 to 350, so a press at (100, 250)
                        // is inside it.
                        Rect bounds = new Rect(topLeft, new Size(previewBorder.ActualWidth, previewBorder.ActualHeight));
                        if (bounds.Contains(transcriptPoint))
                        {
                            // A blank or whitespace value does not stop the scan; later targets
                            // are still tested.
                            string rectangleImageUrl = TrimPrivateChatUrl(target.Value);
                            if (!string.IsNullOrWhiteSpace(rectangleImageUrl))
                            {
                                AppLogger.Info("Private chat image rectangle hit; opening sender/receiver viewer directly.");
                                // The returned task is discarded, so the handler returns at once
                                // while the viewer opens and loads in the background.
                                _ = ShowPrivateImageZoomViewerAsync(rectangleImageUrl);
                                args.Handled = true;
                                return;
                            }
                        }
                    }

                    // This is reached only when no rectangle matched, because a hit returns
                    // earlier. Stale borders therefore stay registered until a press that misses
                    // every preview.
                    if (staleTargets != null)
                    {
                        for (int staleIndex = 0; staleIndex < staleTargets.Count; staleIndex++)
                            privateImagePreviewTargets.Remove(staleTargets[staleIndex]);
                    }
                }

                // This fallback covers presses on elements whose rectangles were not registered.
                // Ancestors are checked from the pressed element outward, and the nearest match
                // wins.
                DependencyObject original = args.OriginalSource as DependencyObject;
                while (original != null)
                {
                    FrameworkElement element = original as FrameworkElement;
                    if (element != null && element.Tag is string)
                    {
                        string elementPreviewTag = (string)element.Tag;
                        // The prefix is compared ordinally, and everything after it, trimmed, is
                        // the URL. A tag without the prefix, such as the plain viewer source set
                        // on preview images, is ignored here.
                        if (elementPreviewTag.StartsWith("RCZ_PRIVATE_IMAGE|", StringComparison.Ordinal))
                        {
                            string thumbnailUrl = TrimPrivateChatUrl(elementPreviewTag.Substring("RCZ_PRIVATE_IMAGE|".Length));
                            if (!string.IsNullOrWhiteSpace(thumbnailUrl))
                            {
                                AppLogger.Info("Private chat transcript captured tagged thumbnail surface; opening viewer V3.");
                                _ = ShowPrivateImageZoomViewerAsync(thumbnailUrl);
                                args.Handled = true;
                                return;
                            }
                        }
                    }

                    // Preview buttons built by CreatePrivateImagePreviewBlock carry the viewer
                    // source in Tag, so a press inside one reaches this branch when the walk
                    // climbs to the button.
                    Button button = original as Button;
                    if (button != null && button.Tag is string)
                    {
                        string buttonImageUrl = TrimPrivateChatUrl((string)button.Tag);
                        if (!string.IsNullOrWhiteSpace(buttonImageUrl))
                        {
                            AppLogger.Info("Private chat transcript captured legacy image button; opening viewer V3.");
                            _ = OpenPrivateImageViewerAsync(buttonImageUrl);
                            args.Handled = true;
                            return;
                        }
                    }

                    // Hyperlink is a content element rather than a Visual, so it is reached
                    // through the logical-parent fallback below, or when it is the original source
                    // itself.
                    Hyperlink link = original as Hyperlink;
                    if (link != null && link.Tag is string)
                    {
                        string imageUrl = TrimPrivateChatUrl((string)link.Tag);
                        if (!string.IsNullOrWhiteSpace(imageUrl))
                        {
                            AppLogger.Info("Private chat transcript captured image hyperlink; opening viewer V3.");
                            _ = OpenPrivateImageViewerAsync(imageUrl);
                            args.Handled = true;
                            return;
                        }
                    }

                    // VisualTreeHelper.GetParent throws for non-Visual objects such as Run or
                    // Hyperlink. The catch leaves parent null so the logical tree is used instead.
                    // The loop ends when neither tree has a parent.
                    DependencyObject parent = null;
                    try { parent = System.Windows.Media.VisualTreeHelper.GetParent(original); }
                    catch (InvalidOperationException) { }

                    if (parent != null)
                        original = parent;
                    else
                        original = LogicalTreeHelper.GetParent(original);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private chat transcript image click routing failed.", ex);
            }
        }

        /// <summary>
        /// The previous viewer is closed first, then the generation is bumped and a new
        /// cancellation source is linked to the window lifetime token. Closing the chat window
        /// therefore cancels the download as well as closing the viewer. The window is shown in a
        /// loading state before the await, so the user sees it at once.
        /// </summary>
        private async Task ShowPrivateImageZoomViewerAsync(string imageUrl)
        {
            imageUrl = TrimPrivateChatUrl(imageUrl);
            if (string.IsNullOrWhiteSpace(imageUrl))
                return;

            CloseActivePrivateImageViewer();
            // Every call increments the shared counter. For example, if image A opens as
            // generation 5 and image B opens as generation 6 before A's download ends, A's
            // post-await check sees 5 != 6 and discards its bitmap.
            int viewerGeneration = ++privateImageViewerGeneration;
            CancellationTokenSource loadCancellation = CancellationTokenSource.CreateLinkedTokenSource(privateWindowLifetimeCancellation.Token);
            activePrivateImageViewerCancellation = loadCancellation;

            AppLogger.Info("Private image checklist 2/4: creating themed viewer for " + imageUrl + ".");
            PrivateChatImageViewerWindow viewer = new PrivateChatImageViewerWindow();
            activePrivateImageViewer = viewer;
            viewer.Owner = this;
            viewer.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            viewer.SetSourceUrl(imageUrl);
            viewer.SetLoading("Downloading the full-resolution image…");
            viewer.OpenLinkRequested += OpenPrivateChatUrl;
            bool viewerClosed = false;
            // The Closed handler records the close, detaches the link handler and cancels any load
            // still running. It clears the shared active fields only when this viewer is still the
            // current one, so closing an older viewer cannot wipe a newer viewer's state.
            // ObjectDisposedException is caught because the finally block below may already have
            // disposed the source by the time the user closes the window.
            viewer.Closed += delegate
            {
                viewerClosed = true;
                viewer.OpenLinkRequested -= OpenPrivateChatUrl;
                try { if (!loadCancellation.IsCancellationRequested) loadCancellation.Cancel(); }
                catch (ObjectDisposedException) { }
                if (viewerGeneration == privateImageViewerGeneration && ReferenceEquals(activePrivateImageViewer, viewer))
                {
                    activePrivateImageViewer = null;
                    activePrivateImageViewerCancellation = null;
                }
            };

            try
            {
                RczSkinManager.PrepareWindow(viewer);
                viewer.Show();
                viewer.Activate();
                AppLogger.Info("Private image checklist 2/4: viewer opened; starting full-image load.");

                BitmapSource bitmap = await AsyncImageLoader.LoadViewerImageAsync(imageUrl, loadCancellation.Token);
                // Any of these conditions means the result is no longer wanted: the window was
                // closed, the load was cancelled, or a newer viewer has replaced this one. In that
                // case the bitmap is dropped silently.
                if (viewerClosed || loadCancellation.IsCancellationRequested || !viewer.IsLoaded ||
                    viewerGeneration != privateImageViewerGeneration || !ReferenceEquals(activePrivateImageViewer, viewer))
                    return;

                viewer.SetImage(bitmap, "PRIVATE CHAT IMAGE");
                AppLogger.Info("Private image checklist 3/4: full image loaded; zoom and download enabled.");
            }
            catch (OperationCanceledException)
            {
                AppLogger.Info("Private image viewer load cancelled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private image viewer load failed.", ex);
                // The failure text is written only while the viewer is still open. A closed viewer
                // just gets the log entry.
                if (!viewerClosed && viewer.IsLoaded)
                    viewer.SetFailure("The image could not be downloaded. Check the file server connection, or use OPEN LINK.");
            }
            finally
            {
                // The shared field is released only if it still points at this call's source. The
                // source itself is always disposed, whether the load succeeded, failed or was
                // cancelled.
                if (viewerGeneration == privateImageViewerGeneration && ReferenceEquals(activePrivateImageViewerCancellation, loadCancellation))
                    activePrivateImageViewerCancellation = null;
                loadCancellation.Dispose();
            }
        }

        /// <summary>
        /// Turns a path or URL into one form. Blank input gives an empty string. Otherwise
        /// surrounding whitespace and double quotes are stripped. An existing local path, or a file
        /// URI whose local path exists, becomes a full path; anything else goes through
        /// TrimPrivateChatUrl. Exceptions from the file or path calls, such as illegal path
        /// characters, are logged and the input still falls through to URL trimming.
        /// </summary>
        private static string NormalizePrivateImageSource(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return string.Empty;

            string trimmed = source.Trim().Trim('"');
            try
            {
                if (File.Exists(trimmed))
                    return Path.GetFullPath(trimmed);

                Uri uri;
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && uri.IsFile && File.Exists(uri.LocalPath))
                    return Path.GetFullPath(uri.LocalPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("NormalizePrivateImageSource failed.", ex);
            }

            return TrimPrivateChatUrl(trimmed);
        }

        /// <summary>
        /// May be called from any thread. Off the UI thread it re-posts itself at DataBind priority
        /// and returns, dropping the message if the window is closed or the dispatcher is shutting
        /// down. On the UI thread, a missing local file, or any exception, falls back to AddMessage
        /// with historyMessage.
        /// </summary>
        public void AddLocalImageMessage(string senderDisplayName, string localFilePath, string uploadedUrl, string historyMessage)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!privateWindowClosed && !Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    Dispatcher.BeginInvoke(DispatcherPriority.DataBind, AddLocalImageMessage, senderDisplayName, localFilePath, uploadedUrl, historyMessage);
                return;
            }

            try
            {
                string safeSenderPath = NormalizePrivateImageSource(localFilePath);
                if (string.IsNullOrWhiteSpace(safeSenderPath) || !File.Exists(safeSenderPath))
                {
                    AppLogger.Warn("Local private image path was unavailable; falling back to uploaded URL message.");
                    AddMessage(historyMessage);
                    return;
                }

                // The uploaded URL is mapped to the local file only when a URL was supplied. The
                // history text and the URL are passed to the two Register methods, and the history
                // is stored, before anything is rendered.
                if (!string.IsNullOrWhiteSpace(uploadedUrl))
                    AsyncImageLoader.RegisterLocalUploadedImage(uploadedUrl, safeSenderPath);

                RegisterLocallyRenderedPrivateImage(historyMessage);
                RegisterLocallyRenderedPrivateImageUrl(uploadedUrl);
                StorePrivateSessionHistory(historyMessage ?? string.Empty);

                Paragraph captionParagraph = CreatePrivateImageCaptionParagraph();
                // A null sender name becomes "You". The local path serves as both the thumbnail
                // source and the viewer source.
                string captionText = (senderDisplayName ?? "You") + " shared an image";
                AddPrivateImageMessageCore(captionParagraph, captionText, safeSenderPath, safeSenderPath);
                chatBox.ScrollToEnd();
                AppLogger.Info("Private sender image inserted with openable local source: " + safeSenderPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AddLocalImageMessage failed.", ex);
                AddMessage(historyMessage);
            }
        }

        /// <summary>
        /// Returns a paragraph that holds only the bold timestamp run. The caller appends the
        /// message text and adds the paragraph to the document. The colour passes through
        /// RczSkinManager.AdaptColor so it follows the current skin.
        /// </summary>
        private Paragraph CreatePrivateImageCaptionParagraph()
        {
            Paragraph paragraph = new Paragraph();
            paragraph.Margin = new Thickness(0, 3, 0, 14);
            paragraph.FontFamily = new FontFamily("Segoe UI");
            paragraph.FontSize = 22;
            paragraph.LineHeight = 30;

            Run time = new Run("[" + GetPrivateTimestamp() + "] ");
            time.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0x87, 0xA8, 0xB2)));
            time.FontWeight = FontWeights.Bold;
            time.FontSize = 16;
            paragraph.Inlines.Add(time);
            return paragraph;
        }

        /// <summary>
        /// Does nothing when the caption paragraph or chatBox is null. Otherwise the caption is
        /// appended first and the preview follows it. A null preview block leaves a caption with no
        /// image. The transcript trim runs after both blocks are added.
        /// </summary>
        private void AddPrivateImageMessageCore(Paragraph captionParagraph, string captionText, string thumbnailSource, string viewerSource)
        {
            if (captionParagraph == null || chatBox == null)
                return;

            Run messageText = new Run(string.IsNullOrWhiteSpace(captionText) ? "shared an image" : captionText);
            messageText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0xE8, 0xFF, 0xFF)));
            messageText.FontWeight = FontWeights.SemiBold;
            captionParagraph.Inlines.Add(messageText);
            chatBox.Document.Blocks.Add(captionParagraph);

            Block previewBlock = CreatePrivateImagePreviewBlock(thumbnailSource, viewerSource);
            if (previewBlock != null)
                chatBox.Document.Blocks.Add(previewBlock);

            TrimPrivateTranscriptIfNeeded();
        }

        /// <summary>
        /// The visual tree is Button, then Border, then Grid holding a status text and an Image.
        /// Both sources are normalized separately, and viewerSource defaults to the thumbnail
        /// source. Null is returned when either source is blank or building fails.
        /// </summary>
        private Block CreatePrivateImagePreviewBlock(string imageUrl, string viewerSource = null)
        {
            try
            {
                imageUrl = NormalizePrivateImageSource(imageUrl);
                viewerSource = NormalizePrivateImageSource(string.IsNullOrWhiteSpace(viewerSource) ? imageUrl : viewerSource);
                if (string.IsNullOrWhiteSpace(imageUrl) || string.IsNullOrWhiteSpace(viewerSource))
                    return null;

                TextBlock statusText = new TextBlock();
                statusText.Text = "Loading image…";
                statusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0xBD, 0xEE, 0xFF)));
                statusText.FontSize = 14;
                statusText.FontWeight = FontWeights.SemiBold;
                statusText.HorizontalAlignment = HorizontalAlignment.Center;
                statusText.VerticalAlignment = VerticalAlignment.Center;
                statusText.Margin = new Thickness(18);
                statusText.TextAlignment = TextAlignment.Center;
                // The status text, image and border are all invisible to hit testing, so a press
                // inside the preview lands on the Grid. Its Transparent background, unlike a null
                // one, makes the empty areas hittable too. From the Grid, the tree walk climbs to
                // the tagged Button.
                statusText.IsHitTestVisible = false;

                Image previewImage = new Image();
                previewImage.MaxWidth = 420;
                previewImage.MaxHeight = 260;
                previewImage.Stretch = Stretch.Uniform;
                previewImage.SnapsToDevicePixels = true;
                // The image stays collapsed while the status text shows "Loading image…".
                // LoadPrivateChatThumbnailAsync swaps the two once a thumbnail arrives.
                previewImage.Visibility = Visibility.Collapsed;
                previewImage.IsHitTestVisible = false;
                previewImage.Cursor = Cursors.Hand;
                previewImage.Tag = viewerSource;
                previewImage.ToolTip = "Click to open full-size image viewer";

                Grid previewContent = new Grid();
                previewContent.Background = Brushes.Transparent;
                previewContent.IsHitTestVisible = true;
                previewContent.Children.Add(statusText);
                previewContent.Children.Add(previewImage);

                Border previewBorder = new Border();
                previewBorder.Padding = new Thickness(4);
                previewBorder.MaxWidth = 430;
                previewBorder.MinWidth = 220;
                previewBorder.MinHeight = 90;
                previewBorder.HorizontalAlignment = HorizontalAlignment.Left;
                previewBorder.BorderThickness = new Thickness(1);
                previewBorder.CornerRadius = new CornerRadius(8);
                previewBorder.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                previewBorder.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(90, 0, 20, 28)));
                previewBorder.IsHitTestVisible = false;
                previewBorder.Child = previewContent;

                Button previewButton = new Button();
                previewButton.Content = previewBorder;
                previewButton.Tag = viewerSource;
                previewButton.Cursor = Cursors.Hand;
                previewButton.ToolTip = "Open full-size image viewer";
                previewButton.Background = Brushes.Transparent;
                previewButton.BorderBrush = Brushes.Transparent;
                previewButton.BorderThickness = new Thickness(0);
                previewButton.Padding = new Thickness(0);
                previewButton.Margin = new Thickness(10, 4, 0, 8);
                previewButton.HorizontalAlignment = HorizontalAlignment.Left;
                previewButton.HorizontalContentAlignment = HorizontalAlignment.Left;
                previewButton.VerticalContentAlignment = VerticalAlignment.Top;
                previewButton.Focusable = true;
                previewButton.IsHitTestVisible = true;
                // Both handlers open the viewer with viewerSource, not the thumbnail source. The
                // returned task is not awaited.
                previewButton.Click += delegate(object sender, RoutedEventArgs args)
                {
                    AppLogger.Info("Private chat image button clicked; opening viewer directly.");
                    OpenPrivateImageViewerAsync(viewerSource);
                    args.Handled = true;
                };
                // Return and Space open the viewer from the keyboard when the button has focus.
                previewButton.KeyDown += delegate(object sender, KeyEventArgs args)
                {
                    if (args.Key == Key.Return || args.Key == Key.Space)
                    {
                        OpenPrivateImageViewerAsync(viewerSource);
                        args.Handled = true;
                    }
                };
                AutomationProperties.SetName(previewButton, "Open shared image preview");

                BlockUIContainer blockContainer = new BlockUIContainer(previewButton);
                blockContainer.Margin = new Thickness(0);
                blockContainer.Padding = new Thickness(0);

                // The thumbnail load starts without being awaited, so the block is returned and
                // placed in the document straight away while the preview fills in later.
                LoadPrivateChatThumbnailAsync(imageUrl, previewImage, statusText, previewBorder);
                return blockContainer;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreatePrivateImagePreviewBlock failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Awaits the thumbnail under the window lifetime token. The result is dropped if the
        /// window has closed, cancellation was requested, or the border no longer has a parent.
        /// Cancellation is swallowed quietly. Other failures are logged and, while the window is
        /// still open, replace the loading text with a clickable-fallback message and tint the
        /// border.
        /// </summary>
        private async Task LoadPrivateChatThumbnailAsync(string imageUrl, Image image, TextBlock statusText, Border previewBorder)
        {
            try
            {
                BitmapSource thumbnail = await AsyncImageLoader.LoadChatThumbnailAsync(imageUrl, privateWindowLifetimeCancellation.Token);
                if (privateWindowClosed || privateWindowLifetimeCancellation.IsCancellationRequested || image == null ||
                    statusText == null || previewBorder == null || previewBorder.Parent == null)
                    return;
                image.Source = thumbnail;
                image.Visibility = Visibility.Visible;
                statusText.Visibility = Visibility.Collapsed;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AppLogger.Error("Private chat image preview failed for " + imageUrl + ".", ex);
                if (privateWindowClosed || privateWindowLifetimeCancellation.IsCancellationRequested)
                    return;
                if (statusText != null)
                {
                    statusText.Text = "Preview unavailable — click to open image";
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xBE, 0xCD));
                    statusText.Visibility = Visibility.Visible;
                }
                if (previewBorder != null)
                    previewBorder.BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0xFF, 0x49, 0x7C)));
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Each handler is removed before it is added, and removing a
        /// handler that is not attached does nothing, so repeated calls leave one subscription per
        /// event. When RuntimeHandsFreeCheckBox exists it becomes both hands-free fields, which
        /// makes the second hands-free block a no-op. Check states and the push-to-talk label are
        /// resynchronized from privateHandsFree and privatePushHeld.
        /// </summary>
        private void EnsurePrivateVoiceControlWiring()
        {
            try
            {
                if (RuntimeHandsFreeCheckBox != null)
                {
                    handsFreeCheckBox = RuntimeHandsFreeCheckBox;
                    privateHandsFreeCheckBox = RuntimeHandsFreeCheckBox;
                }

                if (privateVoiceButton != null)
                {
                    privateVoiceButton.Click -= PrivateVoiceButton_Click;
                    privateVoiceButton.Click += PrivateVoiceButton_Click;
                    privateVoiceButton.IsHitTestVisible = true;
                    privateVoiceButton.Focusable = true;
                }

                if (handsFreeCheckBox != null)
                {
                    handsFreeCheckBox.Click -= HandsFreePrivateVoiceCheckBox_Click;
                    handsFreeCheckBox.Click += HandsFreePrivateVoiceCheckBox_Click;
                    handsFreeCheckBox.IsHitTestVisible = true;
                    handsFreeCheckBox.Focusable = true;
                    handsFreeCheckBox.IsEnabled = true;
                    handsFreeCheckBox.IsChecked = privateHandsFree;
                }

                // This runs only when the two hands-free fields point at different instances, so a
                // shared check box is not wired twice.
                if (privateHandsFreeCheckBox != null && !ReferenceEquals(privateHandsFreeCheckBox, handsFreeCheckBox))
                {
                    privateHandsFreeCheckBox.Click -= HandsFreePrivateVoiceCheckBox_Click;
                    privateHandsFreeCheckBox.Click += HandsFreePrivateVoiceCheckBox_Click;
                    privateHandsFreeCheckBox.IsHitTestVisible = true;
                    privateHandsFreeCheckBox.Focusable = true;
                    privateHandsFreeCheckBox.IsChecked = privateHandsFree;
                }

                if (pushToTalkCheckBox != null)
                {
                    pushToTalkCheckBox.Click -= PushToTalkPrivateCheckBox_Click;
                    pushToTalkCheckBox.Click += PushToTalkPrivateCheckBox_Click;
                    pushToTalkCheckBox.IsChecked = privatePushHeld;
                }

                // The push-to-talk button subscribes to press, release, key, capture-loss,
                // focus-loss and mouse-leave events. Its label shows "TALKING" while
                // privatePushHeld is set.
                if (privatePushToTalkButton != null)
                {
                    privatePushToTalkButton.PreviewMouseDown -= PrivatePushToTalkButton_PreviewMouseDown;
                    privatePushToTalkButton.PreviewMouseUp -= PrivatePushToTalkButton_PreviewMouseUp;
                    privatePushToTalkButton.PreviewKeyDown -= PrivatePushToTalkButton_PreviewKeyDown;
                    privatePushToTalkButton.PreviewKeyUp -= PrivatePushToTalkButton_PreviewKeyUp;
                    privatePushToTalkButton.LostMouseCapture -= PrivatePushToTalkButton_LostMouseCapture;
                    privatePushToTalkButton.LostKeyboardFocus -= PrivatePushToTalkButton_LostKeyboardFocus;
                    privatePushToTalkButton.MouseLeave -= PrivatePushToTalkButton_MouseLeave;
                    privatePushToTalkButton.PreviewMouseDown += PrivatePushToTalkButton_PreviewMouseDown;
                    privatePushToTalkButton.PreviewMouseUp += PrivatePushToTalkButton_PreviewMouseUp;
                    privatePushToTalkButton.PreviewKeyDown += PrivatePushToTalkButton_PreviewKeyDown;
                    privatePushToTalkButton.PreviewKeyUp += PrivatePushToTalkButton_PreviewKeyUp;
                    privatePushToTalkButton.LostMouseCapture += PrivatePushToTalkButton_LostMouseCapture;
                    privatePushToTalkButton.LostKeyboardFocus += PrivatePushToTalkButton_LostKeyboardFocus;
                    privatePushToTalkButton.MouseLeave += PrivatePushToTalkButton_MouseLeave;
                    privatePushToTalkButton.IsHitTestVisible = true;
                    privatePushToTalkButton.Focusable = true;
                    privatePushToTalkButton.Content = privatePushHeld ? "TALKING" : "PUSH TO TALK";
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("EnsurePrivateVoiceControlWiring failed.", ex);
            }
        }

        /// <summary>
        /// Exposes the private wiring routine to callers outside this class.
        /// </summary>
        public void EnsurePrivateVoiceControlWiringPublic()
        {
            EnsurePrivateVoiceControlWiring();
        }

        /// <summary>
        /// Throttles meter updates. A nonzero level is rejected when fewer than 0.056 seconds have
        /// passed since the last accepted update. A zero level is always accepted, so the meter can
        /// always fall to empty, and a stored value of 0 means no update yet. For example, with a
        /// Frequency of 10,000,000 the interval is 560,000 ticks, so level 40 arriving 300,000
        /// ticks later is rejected while level 0 is accepted.
        /// </summary>
        private static bool TryBeginPrivateMeterUiUpdate(ref long lastUpdateTicks, int level)
        {
            long now = Stopwatch.GetTimestamp();
            long minimumInterval = (long)(Stopwatch.Frequency * 0.056);
            long previous;
            do
            {
                previous = Interlocked.Read(ref lastUpdateTicks);
                if (level > 0 && previous != 0L && now - previous < minimumInterval) return false;
            } while (Interlocked.CompareExchange(ref lastUpdateTicks, now, previous) != previous);
            return true;
        }

        /// <summary>
        /// Clamps the level to 0 through 100 and writes "prefix N%" into the label. The fill width
        /// is the frame's inner width times the level fraction: ActualWidth minus horizontal border
        /// and padding, or 110 when the frame is missing or not yet laid out. For example, a
        /// 130-wide frame with 1+1 border and 4+4 padding gives 120, so level 25 yields 30 and
        /// level 1 yields 1.2, raised to the 2 minimum.
        /// </summary>
        private static void ApplyPrivateMeterVisual(Border frame, Border fill, TextBlock label, string prefix, int level)
        {
            int finalLevel = Math.Max(0, Math.Min(100, level));
            if (label != null) label.Text = prefix + " " + finalLevel + "%";
            if (fill == null) return;

            double frameWidth = frame == null ? 0 : frame.ActualWidth;
            if (frame != null) frameWidth -= frame.BorderThickness.Left + frame.BorderThickness.Right + frame.Padding.Left + frame.Padding.Right;
            if (double.IsNaN(frameWidth) || double.IsInfinity(frameWidth) || frameWidth <= 1) frameWidth = 110;

            // Remove any legacy animation before writing our final width. Otherwise
            // an old animation's HandoffBehavior can briefly win and play a shrink.
            fill.BeginAnimation(FrameworkElement.WidthProperty, null);
            // Left alignment makes the fill grow from the left edge instead of being centred in
            // the frame.
            fill.HorizontalAlignment = HorizontalAlignment.Left;
            fill.Width = finalLevel <= 0 ? 0 : Math.Max(2, frameWidth * (finalLevel / 100.0));
        }

        /// <summary>
        /// Blank or null text is ignored, so the previous status stays. Warnings are shown in amber
        /// and normal status in green, both adapted to the skin.
        /// </summary>
        public void SetPrivateVoiceTransportStatus(string statusText, bool warning)
        {
            try
            {
                if (privateVoiceStatusText == null || string.IsNullOrWhiteSpace(statusText)) return;
                privateVoiceStatusText.Text = statusText.Trim();
                privateVoiceStatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(warning ? Color.FromRgb(0xFF, 0xBE, 0x50) : Color.FromRgb(0x00, 0xFF, 0xAA)));
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrivateVoiceTransportStatus failed.", ex);
            }
        }

        /// <summary>
        /// Callable from any thread. The level is clamped, then forced to 0 unless voice is on and
        /// either hands-free or push-to-talk is active. It then passes the throttle before being
        /// posted at Render priority.
        /// </summary>
        public void SetPrivateVoiceMeter(int level)
        {
            try
            {
                if (level < 0) level = 0;
                if (level > 100) level = 100;
                bool active = privateVoiceOn && (privateHandsFree || privatePushHeld);
                int finalLevel = active ? level : 0;
                if (!TryBeginPrivateMeterUiUpdate(ref lastPrivateMicMeterUiUpdateTicks, finalLevel) ||
                    Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // Activity is read again on the UI thread because hands-free or push state
                        // may change between posting and running. A stale nonzero level posted
                        // before a release is shown as 0.
                        bool visualActive = privateVoiceOn && (privateHandsFree || privatePushHeld);
                        int visualLevel = visualActive ? finalLevel : 0;
                        // The prefix is MIC in hands-free mode and TX otherwise. If the primary
                        // fill or label is null, micMeterFill and privateMicLevelText are used
                        // instead. A distinct second label is updated separately so both show the
                        // same text.
                        string txPrefix = privateHandsFree ? "MIC" : "TX";
                        ApplyPrivateMeterVisual(privateVoiceLevelBar, privateVoiceLevelFill ?? micMeterFill,
                                                privateVoiceLevelText ?? privateMicLevelText, txPrefix, visualLevel);
                        if (privateMicLevelText != null && privateMicLevelText != privateVoiceLevelText)
                            privateMicLevelText.Text = txPrefix + " " + visualLevel + "%";
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("SetPrivateVoiceMeter failed.", ex);
                    }
                }, DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrivateVoiceMeter failed.", ex);
            }
        }

        /// <summary>
        /// Works like the outgoing meter but with no activity gating: any clamped incoming level is
        /// shown, prefixed IN. It has its own throttle timestamp, so incoming and outgoing updates
        /// do not block each other.
        /// </summary>
        public void SetPrivateIncomingVoiceMeter(int level)
        {
            try
            {
                if (level < 0) level = 0;
                if (level > 100) level = 100;
                int finalLevel = level;
                if (!TryBeginPrivateMeterUiUpdate(ref lastPrivateIncomingMeterUiUpdateTicks, finalLevel) ||
                    Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        ApplyPrivateMeterVisual(privateIncomingVoiceLevelBar, privateIncomingVoiceLevelFill,
                                                privateIncomingVoiceLevelText ?? privateIncomingLevelText, "IN", finalLevel);
                        if (privateIncomingLevelText != null && privateIncomingLevelText != privateIncomingVoiceLevelText)
                            privateIncomingLevelText.Text = "IN " + finalLevel + "%";
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("SetPrivateIncomingVoiceMeter failed.", ex);
                    }
                }, DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrivateIncomingVoiceMeter failed.", ex);
            }
        }

        /// <summary>
        /// Does nothing while the microphone is on. Otherwise it resets the voice controls to a
        /// receive-only state: the default status text when none is given, a secondary-tone VOICE
        /// ON button, push-to-talk disabled and unchecked, and hands-free enabled but unchecked.
        /// </summary>
        internal void SetPrivateVoiceReceiveStatus(string statusText)
        {
            try
            {
                if (privateVoiceOn)
                    return;

                if (privateVoiceStatusText != null)
                {
                    privateVoiceStatusText.Text = string.IsNullOrWhiteSpace(statusText)
                        ? "PRIVATE VOICE: MIC OFF / RECEIVE READY"
                        : statusText;
                    privateVoiceStatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0x78, 0xBE, 0xFF)));
                }

                if (privateVoiceButton != null)
                {
                    privateVoiceButton.Content = "VOICE ON";
                    privateVoiceButton.ToolTip = "Enable your microphone for authenticated private voice";
                    RczSkinManager.ApplyUnifiedButtonTone(privateVoiceButton, RczButtonTone.Secondary);
                }

                if (privatePushToTalkButton != null)
                {
                    privatePushToTalkButton.IsEnabled = false;
                    privatePushToTalkButton.Content = "PUSH TO TALK";
                }

                if (handsFreeCheckBox != null)
                {
                    handsFreeCheckBox.IsEnabled = true;
                    handsFreeCheckBox.IsChecked = false;
                }

                if (privateHandsFreeCheckBox != null)
                {
                    privateHandsFreeCheckBox.IsEnabled = true;
                    privateHandsFreeCheckBox.IsChecked = false;
                }

                if (pushToTalkCheckBox != null)
                {
                    pushToTalkCheckBox.IsEnabled = false;
                    pushToTalkCheckBox.IsChecked = false;
                }

                // Both flags are cleared before the meter call, so the zero level, which always
                // passes the throttle, empties the outgoing meter.
                privateHandsFree = false;
                privatePushHeld = false;
                SetPrivateVoiceMeter(0);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetPrivateVoiceReceiveStatus failed.", ex);
            }
        }
    }
}

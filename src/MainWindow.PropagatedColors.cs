/*
 * Handles chat in the main window: deciding whether URLs and messages refer to images, opening
 * links, copying and clicking chat lines, and routing system events into toast feedback or the
 * log. Public chat packets are cleaned, then posted to the UI thread. There they are checked
 * against the current connection session and room, matched against echoes of locally sent
 * messages, and appended as chat lines whose image previews load asynchronously. Two lock-guarded
 * dictionaries hold shared state: pending local echoes, and a throttle that collapses repeated
 * system messages. Presentation helpers pick which overlay or empty state the chat area shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObneBex.Services;
using ObneBex.Services.Chat;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true when the URL looks like a link to an image file. It first checks the file
        /// extension of the path, then falls back to searching the decoded path and query for an
        /// image extension. Any exception is logged and treated as "not an image".
        /// </summary>
        private static bool IsImageUrl(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return false;
                }

                var cleanUrl = TrimChatUrl(url);
                var queryIndex = cleanUrl.IndexOf('?');
                if (queryIndex >= 0)
                {
                    cleanUrl = cleanUrl.Substring(0, queryIndex);
                }

                var fragmentIndex = cleanUrl.IndexOf('#');
                if (fragmentIndex >= 0)
                {
                    cleanUrl = cleanUrl.Substring(0, fragmentIndex);
                }

                var extension = Path.GetExtension(cleanUrl).ToLowerInvariant();
                if (IsSupportedChatImageExtension(extension))
                {
                    return true;
                }

                if (Uri.TryCreate(TrimChatUrl(url), UriKind.Absolute, out var absoluteUri))
                {
                    var query = Uri.UnescapeDataString(absoluteUri.Query ?? string.Empty);
                    var decodedTarget = Uri.UnescapeDataString(absoluteUri.AbsolutePath + query);
                    return Regex.IsMatch(decodedTarget, @"\.(png|jpe?g|gif|webp|bmp)(?:$|[&=/?#])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }

                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsImageUrl failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive whitelist of the six image extensions that the regexes in this file
        /// also accept. The argument includes the leading dot, as Path.GetExtension returns it.
        /// </summary>
        private static bool IsSupportedChatImageExtension(string extension)
        {
            return string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".bmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Detects a chat message that shares an image, either through an "[IMAGE]" marker anywhere
        /// in the text or through a token ending in an image extension.
        /// </summary>
        private static bool IsImageShareMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            if (message.IndexOf("[IMAGE]", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // A token must start the message or follow whitespace, "/" or "\", and must contain no
            // spaces or angle brackets. Its extension must end the message or be followed by
            // whitespace, ?, &, #, :, / or -. For example "see cat.png now" matches, but
            // "cat.pngs" does not.
            return Regex.IsMatch(
                message,
                @"(?:^|[\s/\\])[^\s<>]+\.(png|jpe?g|gif|webp|bmp)(?=$|[\s?&#:/-])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Opens an http or https link in the shell's default handler. Links with other schemes are
        /// logged and ignored. Every exception is caught and logged here, so callers never see a
        /// failure.
        /// </summary>
        private static void OpenChatUrl(string url)
        {
            string target = null;
            try
            {
                url = TrimChatUrl(url);
                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                if (!TryCreateWebLinkUri(url, out var linkUri))
                {
                    AppLogger.Warn("Chat link with unsupported scheme was not opened.");
                    return;
                }

                target = linkUri.AbsoluteUri;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenChatUrl failed.", ex);

                // The fallback only runs once a web URI has been resolved. Failures in trimming or
                // parsing return without any second attempt.
                if (target == null)
                {
                    return;
                }

                try
                {
                    // Second attempt with the string overload of Process.Start. Its own failure is
                    // logged separately and otherwise swallowed.
                    System.Diagnostics.Process.Start(target);
                }
                catch (Exception fallbackEx)
                {
                    AppLogger.Error("OpenChatUrl failed.", fallbackEx);
                }
            }
        }

        private static bool TryCreateWebLinkUri(string url, out Uri linkUri)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out linkUri) &&
                !Uri.TryCreate("http://" + url, UriKind.Absolute, out linkUri))
            {
                return false;
            }

            return string.Equals(linkUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(linkUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private void ChatCopyMessageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var menuItem = sender as MenuItem;
                var chatLine = menuItem?.DataContext as ChatLineItem;
                if (chatLine == null)
                {
                    return;
                }

                var textToCopy = (chatLine.DisplayText ?? string.Empty).Trim();
                if (textToCopy.Length == 0 && !string.IsNullOrWhiteSpace(chatLine.LinkUrl))
                {
                    textToCopy = chatLine.LinkUrl.Trim();
                }

                if (!string.IsNullOrWhiteSpace(chatLine.ImageUrl))
                {
                    var imageUrl = chatLine.ImageUrl.Trim();
                    textToCopy = textToCopy.Length == 0 ? imageUrl : textToCopy + Environment.NewLine + imageUrl;
                }

                // Lines whose text begins with "[SYSTEM]" are copied without a sender prefix.
                var isSystemMessage = textToCopy.StartsWith("[SYSTEM]", StringComparison.OrdinalIgnoreCase);
                if (!isSystemMessage && !string.IsNullOrWhiteSpace(chatLine.SenderName))
                {
                    textToCopy = chatLine.SenderName.Trim() + ": " + textToCopy;
                }

                // When nothing is left to copy the clipboard is not touched, but the event is
                // still marked handled.
                if (textToCopy.Length > 0)
                {
                    Clipboard.SetText(textToCopy);
                }

                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("ChatCopyMessageMenuItem_Click failed.", ex);
            }
        }

        /// <summary>
        /// Handles a left click on the chat list. It finds the chat line behind the clicked
        /// element, then opens the image viewer for an image click or opens the link for a click on
        /// the link text. Images are tested first, so a line with both an image and a link opens
        /// the viewer when the image is hit.
        /// </summary>
        private void ChatItemsControl_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var originalSource = e.OriginalSource as DependencyObject;
                var element = originalSource as FrameworkElement ?? FindVisualParent<FrameworkElement>(originalSource);
                var chatLine = element?.DataContext as ChatLineItem;
                if (chatLine == null)
                {
                    return;
                }

                var image = FindVisualParent<Image>(originalSource);
                if (image != null && !string.IsNullOrWhiteSpace(chatLine.ImageUrl))
                {
                    // The zoom viewer task is started without awaiting it so the mouse handler
                    // returns at once.
                    _ = ShowImageZoomViewerAsync(chatLine.ImageUrl);
                    e.Handled = true;
                    return;
                }

                var textBlock = FindVisualParent<TextBlock>(originalSource);
                // A text block counts as the link only when its text exactly matches the line's
                // LinkText, so clicks on other text in the same line do nothing.
                if (textBlock != null &&
                    !string.IsNullOrWhiteSpace(chatLine.LinkUrl) &&
                    string.Equals(textBlock.Text, chatLine.LinkText, StringComparison.Ordinal))
                {
                    OpenChatUrl(chatLine.LinkUrl);
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ChatItemsControl_PreviewMouseLeftButtonUp failed.", ex);
            }
        }

        /// <summary>
        /// Routes one system event. Calls from other threads are posted back to the UI thread at
        /// Background priority. Events that are diagnostic-only or silent are just logged. The rest
        /// pass through the duplicate throttle and appear as an error, success or info toast. These
        /// messages are never added to the public transcript. Every path that gets past the
        /// empty-message check ends by refreshing the chat empty state.
        /// </summary>
        private void AddSystemMessage(string message)
        {
            try
            {
                if (Dispatcher != null && !Dispatcher.CheckAccess())
                {
                    // Once the dispatcher is shutting down, the message is dropped instead of
                    // queued.
                    if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<string>(AddSystemMessage), message);
                    }

                    return;
                }

                var cleanMessage = (message ?? string.Empty).Trim();
                if (cleanMessage.StartsWith("[SYSTEM]", StringComparison.OrdinalIgnoreCase))
                {
                    // The "[SYSTEM]" tag is stripped so that tagged and untagged copies of the
                    // same event share one throttle key.
                    cleanMessage = cleanMessage.Substring("[SYSTEM]".Length).TrimStart();
                }

                if (cleanMessage.Length == 0)
                {
                    return;
                }

                if (IsProtocolDiagnosticOnlySystemEvent(cleanMessage))
                {
                    AppLogger.Warn("SYSTEM EVENT: " + cleanMessage);
                    RefreshCleanConversationEmptyState();
                    return;
                }

                AppLogger.Info("SYSTEM EVENT: " + cleanMessage);

                if (IsSilentSystemEvent(cleanMessage))
                {
                    RefreshCleanConversationEmptyState();
                    return;
                }

                if (!ShouldDisplaySystemMessage(cleanMessage, out var suppressedSinceLastDisplay))
                {
                    AppLogger.Info("System feedback suppressed by duplicate/status throttle.");
                    RefreshCleanConversationEmptyState();
                    return;
                }

                var displayMessage = cleanMessage;
                // Reports how many copies the throttle hid since the last display. For example, 3
                // gives " (3 repeated updates suppressed)" and 1 gives " (1 repeated update
                // suppressed)".
                if (suppressedSinceLastDisplay > 0)
                {
                    displayMessage += " (" + suppressedSinceLastDisplay + " repeated update" + (suppressedSinceLastDisplay == 1 ? string.Empty : "s") + " suppressed)";
                }

                // Toasts are only raised while the window is loaded and visible. Otherwise the
                // event is only logged.
                if (IsLoaded && IsVisible)
                {
                    // Failure terms are tested before success terms, so "Login not accepted" is
                    // shown as an error even though it also contains "accepted".
                    if (IsFailureSystemEvent(displayMessage))
                    {
                        ActionFeedbackService.Error(this, displayMessage);
                    }
                    else if (IsSuccessSystemEvent(displayMessage))
                    {
                        ActionFeedbackService.Success(this, displayMessage);
                    }
                    else
                    {
                        ActionFeedbackService.Info(this, displayMessage);
                    }
                }

                RefreshCleanConversationEmptyState();
            }
            catch (Exception ex)
            {
                AppLogger.Error("AddSystemMessage routing failed.", ex);
            }
        }

        /// <summary>
        /// Refreshes the chat empty state on the UI thread, either directly or by posting at
        /// Background priority. It does nothing when there is no dispatcher or the dispatcher is
        /// shutting down.
        /// </summary>
        private void RefreshCleanConversationEmptyState()
        {
            try
            {
                if (Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                if (Dispatcher.CheckAccess())
                {
                    UpdateChatEmptyState();
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(UpdateChatEmptyState), DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Clean conversation empty-state refresh failed.", ex);
            }
        }

        /// <summary>
        /// Decides whether an event is only logged. That applies to blank text, to messages
        /// starting with any entry of SilentSystemEventPrefixes, and to camera or conference events
        /// with no failure term. "[CAMERA] Camera started" is silent, while "[CAMERA] Camera device
        /// was lost" is shown because "lost" is a failure term.
        /// </summary>
        private static bool IsSilentSystemEvent(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return true;
            }

            for (var index = 0; index < SilentSystemEventPrefixes.Length; index++)
            {
                if (message.StartsWith(SilentSystemEventPrefixes[index], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (message.StartsWith("[CAMERA]", StringComparison.OrdinalIgnoreCase) ||
                message.StartsWith("[CONFERENCE]", StringComparison.OrdinalIgnoreCase) ||
                message.StartsWith("[PRIVATE CONFERENCE]", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsFailureSystemEvent(message))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the exact text "Unknown command." (ignoring case) counts. AddSystemMessage logs it
        /// as a warning and shows nothing.
        /// </summary>
        private static bool IsProtocolDiagnosticOnlySystemEvent(string message)
        {
            return string.Equals(message, "Unknown command.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive substring test over failure phrases. The leading or trailing spaces in
        /// terms such as " failed" and "cannot " are part of the match.
        /// </summary>
        private static bool IsFailureSystemEvent(string message)
        {
            return ContainsSystemEventTerm(
                message,
                " failed", "failed:", " error", "error:", "denied", "rejected", "could not", "cannot ", "unable ",
                "not accepted", "not allowed", "blocked", "expired", "too large", "not found", " missing",
                "lost", "stopped after", "was not sent", "not sent", "invalid");
        }

        /// <summary>
        /// Case-insensitive substring test over success phrases. It is only consulted after
        /// IsFailureSystemEvent has returned false.
        /// </summary>
        private static bool IsSuccessSystemEvent(string message)
        {
            return ContainsSystemEventTerm(
                message,
                "successfully", " verified", "accepted", "created:", "created.", "sent to ", " saved", "enabled", "disabled",
                "restored", "refreshed", "applied", "copied", "exported", "available again", "joined securely", "recovered");
        }

        /// <summary>
        /// Returns true when any non-empty term occurs in the message, ignoring case. It returns
        /// false for a blank message or a null term array.
        /// </summary>
        private static bool ContainsSystemEventTerm(string message, params string[] terms)
        {
            if (string.IsNullOrWhiteSpace(message) || terms == null)
            {
                return false;
            }

            for (var index = 0; index < terms.Length; index++)
            {
                var term = terms[index];
                if (!string.IsNullOrEmpty(term) && message.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Logs a client status line and refreshes the empty state. Nothing is shown in the
        /// transcript or as a toast.
        /// </summary>
        private void AddClientStatusMessage(string message)
        {
            try
            {
                var cleanMessage = (message ?? string.Empty).Trim();
                if (cleanMessage.Length == 0)
                {
                    return;
                }

                AppLogger.Info("CLIENT STATUS: " + cleanMessage);

                if (Dispatcher.CheckAccess())
                {
                    UpdateChatEmptyState();
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(UpdateChatEmptyState), DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("AddClientStatusMessage failed.", ex);
            }
        }

        /// <summary>
        /// Empties the public transcript and the pending local echoes. It uses a blocking Invoke,
        /// so a caller on a background thread only continues after the reset has finished on the UI
        /// thread.
        /// </summary>
        private void ResetPublicChatForFreshClientStart()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action(ResetPublicChatForFreshClientStart));
                    return;
                }

                publicChatMessages.Clear();
                ResetPublicChatRenderStability();
                UpdateChatEmptyState();
                AppLogger.Info("Fresh client transcript initialized empty.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("ResetPublicChatForFreshClientStart failed.", ex);
            }
        }

        /// <summary>
        /// Appends a non-system chat line, logging instead of throwing on failure.
        /// </summary>
        private void AddChatMessage(string message)
        {
            try
            {
                AppendChatLine(message, false);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AddChatMessage failed.", ex);
            }
        }

        /// <summary>
        /// Adds one public chat line on the UI thread. It records whether the view was near the
        /// bottom before the add, so the list only scrolls to the new line when the user was
        /// already reading the latest messages. The line is built by the factory from the message,
        /// the previous line (null for the first) and the local time.
        /// </summary>
        private void AppendChatLine(string message, bool isSystemMessage)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Off-thread calls are re-posted with the same arguments and the current call
                    // returns without doing anything else.
                    Dispatcher.BeginInvoke(new Action(() => AppendChatLine(message, isSystemMessage)));
                    return;
                }

                if (isSystemMessage)
                {
                    AddSystemMessage(message);
                    return;
                }

                if (!ShouldAppendPublicChatLine(message, isSystemMessage))
                {
                    AppLogger.Info("Duplicate public chat delivery suppressed.");
                    return;
                }

                var shouldScrollToLatest = EnsurePublicChatListController().IsNearBottom();
                var previousLine = publicChatMessages.Count > 0 ? publicChatMessages[publicChatMessages.Count - 1] : null;
                var chatLine = chatMessageFactory.Create(message, false, previousLine, DateTime.Now);
                EnsurePublicChatItemsBinding();
                EnsurePublicChatListController().Add(chatLine, shouldScrollToLatest);

                if (chatLine.ImageVisibility == Visibility.Visible && !string.IsNullOrWhiteSpace(chatLine.ImageUrl))
                {
                    // Image lines start their thumbnail download without awaiting it. The loader
                    // checks whether the line is still in the transcript before it writes the
                    // result.
                    _ = LoadPublicChatImageAsync(chatLine);
                }

                // IsFresh is cleared at ApplicationIdle priority, after the dispatcher has done
                // the pending layout and render work for the new line.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    chatLine.IsFresh = false;
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AppendChatLine failed.", ex);
            }
        }

        private bool ShouldAppendPublicChatLine(string message, bool isSystemMessage)
        {
            return !isSystemMessage;
        }

        /// <summary>
        /// A line counts as active only while it is still in publicChatMessages. After a transcript
        /// reset, late image results for old lines are dropped.
        /// </summary>
        private bool IsPublicChatLineStillActive(ChatLineItem chatLine)
        {
            return chatLine != null && publicChatMessages.Contains(chatLine);
        }

        private void ResetPublicChatRenderStability()
        {
            ClearPendingLocalPublicChatEchoes();
        }

        /// <summary>
        /// Downloads a chat thumbnail with no cancellation and stores it on the line. On failure it
        /// replaces the preview with a placeholder and an explanatory text. Each update runs on the
        /// UI thread and is skipped when the line has left the transcript.
        /// </summary>
        private async Task LoadPublicChatImageAsync(ChatLineItem chatLine)
        {
            if (chatLine == null || string.IsNullOrWhiteSpace(chatLine.ImageUrl))
            {
                return;
            }

            try
            {
                var bitmap = await AsyncImageLoader.LoadChatThumbnailAsync(
                    chatLine.ImageUrl,
                    CancellationToken.None);

                void applyBitmap()
                {
                    if (IsPublicChatLineStillActive(chatLine))
                    {
                        chatLine.ImageSource = bitmap;
                    }
                }

                // The code after the await may not be on the UI thread, so the bitmap is handed to
                // the dispatcher unless this is already the UI thread.
                if (!Dispatcher.CheckAccess())
                    Dispatcher.BeginInvoke(applyBitmap);
                else
                    applyBitmap();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Public chat image preview failed for " + chatLine.ImageUrl + ".", ex);
                void applyFailure()
                {
                    if (!IsPublicChatLineStillActive(chatLine))
                    {
                        return;
                    }

                    // The failure view keeps the image card visible, with the placeholder as its
                    // source, and hides the link, so a click still goes to the image viewer branch
                    // of the mouse handler.
                    chatLine.ImageSource = CreateChatImageFailurePlaceholder();
                    chatLine.ImageVisibility = Visibility.Visible;
                    chatLine.TextVisibility = Visibility.Visible;
                    chatLine.LinkVisibility = Visibility.Collapsed;
                    chatLine.LinkText = string.Empty;
                    chatLine.DisplayText = "Image preview could not be downloaded. Click the image card to open it in the viewer.";
                }

                if (!Dispatcher.CheckAccess())
                    Dispatcher.BeginInvoke(applyFailure);
                else
                    applyFailure();
            }
        }

        /// <summary>
        /// Builds a 640×240 Bgra32 bitmap in memory, with a 3-pixel border around a solid interior.
        /// Each pixel takes 4 bytes, so a row is 2560 bytes and the buffer is 614,400 bytes.
        /// </summary>
        private static BitmapSource CreateChatImageFailurePlaceholder()
        {
            const int width = 640;
            const int height = 240;
            const int stride = width * 4;
            var pixels = new byte[stride * height];

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Byte order follows Bgra32: blue, green, red, alpha. For pixel (x=5, y=2) the
                    // offset is 2×2560 + 5×4 = 5140, and that pixel gets the border values because
                    // y < 3.
                    var offset = y * stride + x * 4;
                    var border = x < 3 || y < 3 || x >= width - 3 || y >= height - 3;
                    pixels[offset] = border ? (byte)180 : (byte)20;
                    pixels[offset + 1] = border ? (byte)70 : (byte)26;
                    pixels[offset + 2] = border ? (byte)0 : (byte)10;
                    pixels[offset + 3] = 255;
                }
            }

            var fallback = BitmapSource.Create(
                width,
                height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
            // Freezing makes the bitmap read-only, which lets WPF use it from any thread.
            fallback.Freeze();
            return fallback;
        }


        /// <summary>
        /// Only makes sure the list controller has its scroll viewer attached. The viewer itself is
        /// not returned.
        /// </summary>
        private ScrollViewer GetPublicChatScrollViewer()
        {
            EnsurePublicChatListController().EnsureScrollViewerAttached();
            return null;
        }

        private bool IsChatTranscriptNearBottom()
        {
            return EnsurePublicChatListController().IsNearBottom();
        }

        private void QueuePublicChatScrollToLatest()
        {
            EnsurePublicChatListController().QueueScrollToLatest();
        }

        /// <summary>
        /// Walks the message by text elements, so a multi-code-unit emoji is examined as one unit.
        /// It returns true at the first element judged to be an emoji. Exceptions are logged and
        /// give false.
        /// </summary>
        private bool MessageContainsEmoji(string message)
        {
            try
            {
                if (string.IsNullOrEmpty(message))
                {
                    return false;
                }

                var enumerator = StringInfo.GetTextElementEnumerator(message);
                while (enumerator.MoveNext())
                {
                    var textElement = enumerator.GetTextElement();
                    if (IsEmojiTextElement(textElement))
                    {
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                AppLogger.Error("MessageContainsEmoji failed.", ex);
            }

            return false;
        }

        /// <summary>
        /// Scans each code point of one text element. It matches the U+1F000–U+1FAFF,
        /// U+2600–U+27BF, U+2B00–U+2BFF and U+2300–U+23FF ranges, the emoji variation selector
        /// U+FE0F and the zero-width joiner U+200D.
        /// </summary>
        private bool IsEmojiTextElement(string textElement)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(textElement))
                {
                    return false;
                }

                for (var i = 0; i < textElement.Length; i++)
                {
                    // For "👍" the two UTF-16 units at index 0 convert to 0x1F44D, which falls in
                    // the first range. An unpaired surrogate makes ConvertToUtf32 throw, which is
                    // logged and gives false.
                    var codePoint = char.ConvertToUtf32(textElement, i);

                    if (char.IsSurrogatePair(textElement, i))
                    {
                        // Skips the low surrogate so the next pass starts at the following code
                        // point.
                        i++;
                    }

                    if (codePoint >= 0x1F000 && codePoint <= 0x1FAFF) return true;
                    if (codePoint >= 0x2600 && codePoint <= 0x27BF) return true;
                    if (codePoint == 0xFE0F || codePoint == 0x200D) return true;
                    if (codePoint >= 0x2B00 && codePoint <= 0x2BFF) return true;

                    if (codePoint >= 0x2300 && codePoint <= 0x23FF) return true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsEmojiTextElement failed.", ex);
            }

            return false;
        }

        /// <summary>
        /// Remembers that a public message was rendered locally so the server's echo of it can be
        /// skipped. Each send adds its own expiry to a queue keyed by the normalized text, so
        /// sending "hi" twice lets two echoes of "hi" be consumed.
        /// </summary>
        private void RegisterPendingLocalPublicChatEcho(string message)
        {
            var normalized = NormalizePublicChatEchoText(message);
            if (normalized.Length == 0)
            {
                return;
            }

            lock (pendingLocalPublicChatEchoSync)
            {
                var now = DateTime.UtcNow;
                // Expired entries are pruned under the same lock before the new expiry is added,
                // which keeps the dictionary from growing with stale keys.
                PrunePendingLocalPublicChatEchoes(now);

                if (!pendingLocalPublicChatEchoes.TryGetValue(normalized, out var queue))
                {
                    queue = new Queue<DateTime>();
                    pendingLocalPublicChatEchoes[normalized] = queue;
                }

                queue.Enqueue(now.Add(PendingLocalPublicChatEchoLifetime));
            }
        }

        /// <summary>
        /// Consumes one pending echo when a server message comes from the local user and its body
        /// matches a registered text that has not expired. Returns true when the message should be
        /// dropped. Messages from other senders, empty bodies and unmatched texts return false and
        /// are displayed.
        /// </summary>
        private bool ConsumePendingLocalPublicChatEcho(string serverMessage)
        {
            TrySplitChatSender(serverMessage ?? string.Empty, out var sender, out var body);
            if (!IsLocalPublicChatSender(sender))
            {
                return false;
            }

            var normalizedBody = NormalizePublicChatEchoText(body);
            if (normalizedBody.Length == 0)
            {
                return false;
            }

            lock (pendingLocalPublicChatEchoSync)
            {
                PrunePendingLocalPublicChatEchoes(DateTime.UtcNow);

                if (!pendingLocalPublicChatEchoes.TryGetValue(normalizedBody, out var queue) || queue.Count == 0)
                {
                    return false;
                }

                // Only one entry is removed, so each local send hides at most one matching server
                // message. An empty queue is removed together with its key.
                queue.Dequeue();
                if (queue.Count == 0)
                {
                    pendingLocalPublicChatEchoes.Remove(normalizedBody);
                }

                AppLogger.Info("Suppressed authoritative echo for locally rendered public chat message.");
                return true;
            }
        }

        /// <summary>
        /// Compares the sender against both the login name and the display name after normalizing
        /// all three, ignoring case. A blank sender never counts as local.
        /// </summary>
        private bool IsLocalPublicChatSender(string sender)
        {
            var normalizedSender = NormalizePublicChatIdentity(sender);
            if (normalizedSender.Length == 0)
            {
                return false;
            }

            var localUsername = NormalizePublicChatIdentity(username);
            var localDisplayName = NormalizePublicChatIdentity(GetLocalChatDisplayName());

            return string.Equals(normalizedSender, localUsername, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalizedSender, localDisplayName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the name, removes any crown emoji and strips one pair of surrounding brackets. "[👑
        /// Ann]" becomes "Ann". "[]" is left unchanged because it needs more than two characters.
        /// </summary>
        private static string NormalizePublicChatIdentity(string value)
        {
            var clean = (value ?? string.Empty).Trim();
            clean = clean.Replace("👑", string.Empty).Trim();

            if (clean.StartsWith("[", StringComparison.Ordinal) &&
                clean.EndsWith("]", StringComparison.Ordinal) &&
                clean.Length > 2)
            {
                clean = clean.Substring(1, clean.Length - 2).Trim();
            }

            return clean;
        }

        /// <summary>
        /// Turns CR and LF into spaces and trims, so a registered local text and the server body
        /// compare equal despite line-break differences.
        /// </summary>
        private static string NormalizePublicChatEchoText(string value)
        {
            return (value ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        /// <summary>
        /// Drops expired expiries from the front of each queue, then removes keys whose queue is
        /// empty. Expiries are enqueued in time order, so stopping at the first unexpired one is
        /// enough. The caller must hold pendingLocalPublicChatEchoSync. Keys are collected first
        /// because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private void PrunePendingLocalPublicChatEchoes(DateTime nowUtc)
        {
            List<string> emptyKeys = null;

            foreach (var pair in pendingLocalPublicChatEchoes)
            {
                var queue = pair.Value;
                while (queue != null && queue.Count > 0 && queue.Peek() <= nowUtc)
                {
                    queue.Dequeue();
                }

                if (queue == null || queue.Count == 0)
                {
                    if (emptyKeys == null)
                    {
                        emptyKeys = new List<string>();
                    }
                    emptyKeys.Add(pair.Key);
                }
            }

            if (emptyKeys == null)
            {
                return;
            }

            for (var index = 0; index < emptyKeys.Count; index++)
            {
                pendingLocalPublicChatEchoes.Remove(emptyKeys[index]);
            }
        }

        private void ClearPendingLocalPublicChatEchoes()
        {
            lock (pendingLocalPublicChatEchoSync)
            {
                pendingLocalPublicChatEchoes.Clear();
            }
        }

        /// <summary>
        /// Flattens line breaks into spaces and trims, then rejects a packet that is empty, longer
        /// than the system or public chat limit, or holds any control character other than tab. A
        /// rejected packet yields an empty output string. Because CR and LF are already replaced,
        /// they never cause a rejection.
        /// </summary>
        private bool TryNormalizeIncomingPublicChatPayload(string payload, bool isSystemMessage, out string normalizedPayload)
        {
            normalizedPayload = (payload ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();

            var maximum = isSystemMessage ? MaximumSystemChatCharacters : MaximumPublicChatEnvelopeCharacters;
            if (normalizedPayload.Length == 0 || normalizedPayload.Length > maximum)
            {
                AppLogger.Warn("Rejected empty or oversized public chat packet.");
                normalizedPayload = string.Empty;
                return false;
            }

            for (var index = 0; index < normalizedPayload.Length; index++)
            {
                var character = normalizedPayload[index];
                if (char.IsControl(character) && character != '\t')
                {
                    AppLogger.Warn("Rejected public chat packet containing control characters.");
                    normalizedPayload = string.Empty;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validates a server chat packet and delivers it on the UI thread at DataBind priority, or
        /// immediately when already on the UI thread. The session ticket and room name are captured
        /// now and checked at delivery time, so packets that arrive around a reconnect or room
        /// switch are discarded.
        /// </summary>
        private void QueuePublicChatServerPacket(string payload, bool isSystemMessage)
        {
            if (!TryNormalizeIncomingPublicChatPayload(payload, isSystemMessage, out var normalizedPayload))
            {
                return;
            }

            var ticket = CaptureConnectionSessionWorkTicket();
            var expectedRoom = roomName ?? string.Empty;
            Action deliver = () =>
            {
                if (!IsCurrentConnectionSessionWork(ticket) ||
                    !IsConnectionActive(CurrentConnectionRoomState) ||
                    !string.Equals(expectedRoom, roomName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Info("Discarded stale public chat packet after connection or room transition.");
                    return;
                }

                // The local echo check runs before display, so a message already shown locally is
                // neither duplicated nor announced with the notification sound.
                if (!isSystemMessage && ConsumePendingLocalPublicChatEcho(normalizedPayload))
                {
                    return;
                }

                if (isSystemMessage)
                {
                    AddSystemMessage(normalizedPayload);
                    return;
                }

                AddChatMessage(normalizedPayload);
                PlayRoomMessageNotification();
            };

            if (Dispatcher.CheckAccess())
            {
                deliver();
                return;
            }

            Dispatcher.BeginInvoke(deliver, DispatcherPriority.DataBind);

        }

        /// <summary>
        /// Throttles system messages by key. The first message for a key is shown. Copies within
        /// the cooldown after the last shown one are counted and hidden. The next copy after the
        /// cooldown is shown and reports the count. With a 12-second window: shown at 0s, hidden at
        /// 5s and 8s, shown at 15s with a count of 2. Hidden copies do not move LastShownUtc, so
        /// the window is measured from the last display.
        /// </summary>
        private bool ShouldDisplaySystemMessage(string message, out int suppressedSinceLastDisplay)
        {
            suppressedSinceLastDisplay = 0;
            var key = BuildSystemMessageThrottleKey(message);
            if (string.IsNullOrEmpty(key))
            {
                return true;
            }

            var now = DateTime.UtcNow;
            var window = GetSystemMessageCooldown(key);

            lock (systemMessageThrottleSync)
            {
                PruneSystemMessageThrottle_NoLock(now);

                if (!systemMessageThrottle.TryGetValue(key, out var entry))
                {
                    systemMessageThrottle[key] = new SystemMessageThrottleEntry
                    {
                        LastShownUtc = now,
                        SuppressedCount = 0
                    };
                    return true;
                }

                if (now - entry.LastShownUtc < window)
                {
                    entry.SuppressedCount++;
                    return false;
                }

                suppressedSinceLastDisplay = entry.SuppressedCount;
                entry.SuppressedCount = 0;
                entry.LastShownUtc = now;
                return true;
            }
        }

        /// <summary>
        /// Maps a message to a throttle key. Known noisy event families (auto Low-FX, reconnects,
        /// camera and audio device transitions, PTT certification failures) share a key per leading
        /// category. Everything else is keyed by its exact text. For example, "Network:
        /// reconnecting in 5s" gives "network:reconnect:Network".
        /// </summary>
        private static string BuildSystemMessageThrottleKey(string message)
        {
            var clean = (message ?? string.Empty).Trim();
            if (clean.Length == 0)
            {
                return string.Empty;
            }

            if (clean.StartsWith("Auto Low-FX enabled for performance:", StringComparison.OrdinalIgnoreCase))
            {
                return "performance:auto-low-fx";
            }

            if (clean.IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                clean.IndexOf("reconnecting", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "network:reconnect:" + GetLeadingCategory(clean);
            }

            if (clean.StartsWith("[CAMERA] Camera device is available again", StringComparison.OrdinalIgnoreCase) ||
                clean.StartsWith("[CAMERA] Camera device was lost", StringComparison.OrdinalIgnoreCase))
            {
                return "camera:device-transition:" + GetLeadingCategory(clean);
            }

            // Since && binds tighter than ||, this matches either the "available again" sentence
            // or any text containing both "audio device" and "available".
            if (clean.IndexOf("Microphone and speaker devices are available again", StringComparison.OrdinalIgnoreCase) >= 0 ||
                clean.IndexOf("audio device", StringComparison.OrdinalIgnoreCase) >= 0 && clean.IndexOf("available", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "audio:device-transition:" + GetLeadingCategory(clean);
            }


            if (clean.IndexOf("PTT certification failure", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "ptt:certification-failure:" + GetLeadingCategory(clean);
            }

            return "exact:" + clean;
        }

        /// <summary>
        /// Returns the trimmed text before the first colon when that colon is at index 1 to 79,
        /// otherwise the first 80 characters. "Voice: reconnect attempt 3" gives "Voice". A leading
        /// colon does not count, so ":x" is returned whole.
        /// </summary>
        private static string GetLeadingCategory(string value)
        {
            var separatorIndex = value.IndexOf(':');
            if (separatorIndex > 0 && separatorIndex < 80)
            {
                return value.Substring(0, separatorIndex).Trim();
            }

            return value.Length > 80 ? value.Substring(0, 80) : value;
        }

        /// <summary>
        /// Exact-text keys cool down for 12 seconds and PTT certification failures for 20 seconds.
        /// All grouped families use 60 seconds.
        /// </summary>
        private static TimeSpan GetSystemMessageCooldown(string key)
        {
            if (key.StartsWith("exact:", StringComparison.OrdinalIgnoreCase))
            {
                return TimeSpan.FromSeconds(12);
            }

            if (key.StartsWith("ptt:certification-failure", StringComparison.OrdinalIgnoreCase))
            {
                return TimeSpan.FromSeconds(20);
            }

            return TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// Bounds the throttle dictionary. Nothing happens below 160 entries. Above that, entries
        /// last shown more than 10 minutes ago are removed, and if more than 256 remain the whole
        /// table is cleared. The caller must hold systemMessageThrottleSync.
        /// </summary>
        private void PruneSystemMessageThrottle_NoLock(DateTime nowUtc)
        {
            if (systemMessageThrottle.Count < 160)
            {
                return;
            }

            var expiredKeys = new List<string>();
            foreach (var pair in systemMessageThrottle)
            {
                if (nowUtc - pair.Value.LastShownUtc > TimeSpan.FromMinutes(10))
                {
                    expiredKeys.Add(pair.Key);
                }
            }

            foreach (var key in expiredKeys)
            {
                systemMessageThrottle.Remove(key);
            }

            if (systemMessageThrottle.Count > 256)
            {
                systemMessageThrottle.Clear();
            }
        }

        private void ClearSystemMessageThrottle()
        {
            lock (systemMessageThrottleSync)
            {
                systemMessageThrottle.Clear();
            }
        }


        /// <summary>
        /// Creates the presentation controller on first use, handing it the dispatcher, the three
        /// state panels and the fade-in duration. Later calls reuse the same instance.
        /// </summary>
        private ChatPresentationController EnsureChatPresentationController()
        {
            if (chatPresentationController == null)
            {
                chatPresentationController = new ChatPresentationController(Dispatcher, ChatEmptyStatePanel, ConnectionStateOverlay, FirstRoomWelcomeCard, StateOverlayFadeInDuration);
            }

            return chatPresentationController;
        }

        /// <summary>
        /// Chooses the chat area state in priority order. The connection overlay wins while it is
        /// flagged visible or a connect, room switch, return home or disconnect is in progress.
        /// Then comes a requested first-room welcome, then the conversation when any message
        /// exists, and finally the empty room.
        /// </summary>
        private void RefreshChatPresentationState()
        {
            var currentState = CurrentConnectionRoomState;
            var connectionVisible = connectionExperienceOverlayVisible ||
                currentState == ConnectionRoomState.Connecting ||
                currentState == ConnectionRoomState.SwitchingRoom ||
                currentState == ConnectionRoomState.ReturningHome ||
                currentState == ConnectionRoomState.Disconnecting;

            var state = connectionVisible
                ? ChatPresentationState.Connection
                : EnsureChatPresentationController().FirstRoomWelcomeRequested
                    ? ChatPresentationState.FirstRoomWelcome
                    : (publicChatMessages != null && publicChatMessages.Count > 0
                        ? ChatPresentationState.Conversation
                        : ChatPresentationState.EmptyRoom);

            EnsureChatPresentationController().SetState(state);
        }
        private void PlayJoinSound()
        {
            PlayAppSound("join.wav");
        }

        private void PlayLeaveSound()
        {
            PlayAppSound("leave.wav");
        }



        /// <summary>
        /// Shows the cleaned room name together with the current connection flag and the
        /// private-room flag. Failures are logged.
        /// </summary>
        private void UpdateCurrentRoomDisplay(string roomToDisplay)
        {
            try
            {
                EnsureRoomConnectionPresentationController().PresentCurrentRoom(
                    CleanDisplayText(roomToDisplay),
                    IsConnectionActive(CurrentConnectionRoomState),
                    currentRoomIsPrivate);
            }
            catch (Exception ex)
            {
                AppLogger.Error("UpdateCurrentRoomDisplay failed.", ex);
            }
        }
    }
}

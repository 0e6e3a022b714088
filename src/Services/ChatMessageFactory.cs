/*
 * Builds one chat-line view model from a raw protocol message. The message goes through
 * caller-supplied delegates for URL extraction, image detection, sender splitting, emoji detection
 * and avatar lookup, and the results set the line's text, brushes, fonts, visibilities and
 * spacing. A message becomes an image share only when it contains a link and one of the two image
 * tests passes. System, admin and ordinary messages get different senders and brushes. A null
 * delegate is skipped in favour of an empty or false result, so a partly filled Dependencies
 * object still produces a line.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ObneBex.Services
{
    /// <summary>
    /// Creates chat-line presentation models from raw protocol messages.
    /// Dependencies are delegated to keep formatting/factory concerns out of transport and UI code.
    /// </summary>
    public sealed class ChatMessageFactory
    {
        private readonly Dependencies dependencies;

        public ChatMessageFactory(Dependencies dependencies)
        {
            if (dependencies == null)
            {
                throw new ArgumentNullException(nameof(dependencies));
            }

            this.dependencies = dependencies;
        }

        /// <summary>
        /// messageTime is formatted as "h:mm tt" in the current culture, so 14:05 gives "2:05 PM"
        /// under en-US.
        /// </summary>
        public MainWindow.ChatLineItem Create(
            string message,
            bool isSystemMessage,
            MainWindow.ChatLineItem previousLine,
            DateTime messageTime)
        {
            string rawMessage = message ?? string.Empty;
            string extractedUrl = Invoke(dependencies.ExtractFirstUrl, rawMessage, string.Empty);
            bool hasLink = !string.IsNullOrWhiteSpace(extractedUrl);
            // IsImageShareMessage and IsImageUrl are consulted only when a URL was extracted;
            // without one the line is always text.
            bool isImageShare = hasLink &&
                                (Invoke(dependencies.IsImageShareMessage, rawMessage, false) ||
                                 Invoke(dependencies.IsImageUrl, extractedUrl, false));

            MainWindow.ChatLineItem line = new MainWindow.ChatLineItem
            {
                Timestamp = messageTime,
                TimestampText = messageTime.ToString("h:mm tt", CultureInfo.CurrentCulture),
                LinkUrl = hasLink ? extractedUrl : string.Empty,
                LinkText = hasLink ? extractedUrl : string.Empty,
                ImageUrl = isImageShare ? extractedUrl : string.Empty,
                ImageVisibility = isImageShare ? Visibility.Visible : Visibility.Collapsed,
                TextVisibility = isImageShare ? Visibility.Collapsed : Visibility.Visible,
                LinkVisibility = hasLink && !isImageShare ? Visibility.Visible : Visibility.Collapsed,
                IsFresh = true
            };

            string displaySender;
            string displayMessage;
            if (isSystemMessage)
            {
                displaySender = "SYSTEM";
                displayMessage = rawMessage;
                line.PrefixBrush = dependencies.SystemBrush;
                line.MessageBrush = dependencies.SystemBrush;
            }
            else
            {
                // When Item1 is true, Item2 becomes the sender and Item3 the body; otherwise the
                // ordinary sender split below runs.
                Tuple<bool, string, string> adminIdentity =
                    dependencies.SplitAdminDisplayName != null
                        ? dependencies.SplitAdminDisplayName(rawMessage)
                        : null;
                if (adminIdentity != null && adminIdentity.Item1)
                {
                    displaySender = adminIdentity.Item2 ?? string.Empty;
                    displayMessage = adminIdentity.Item3 ?? string.Empty;
                    line.PrefixBrush = dependencies.AdminBrush;
                    line.MessageBrush = hasLink ? dependencies.LinkBrush : dependencies.NormalBrush;
                }
                else
                {
                    Tuple<string, string> split = dependencies.SplitSender != null
                        ? dependencies.SplitSender(rawMessage)
                        : null;
                    // With no SplitSender delegate or no result, the whole message is shown with
                    // an empty sender, which also hides the header and avatar below.
                    displaySender = split != null ? (split.Item1 ?? string.Empty) : string.Empty;
                    displayMessage = split != null ? (split.Item2 ?? string.Empty) : rawMessage;
                    line.PrefixBrush = dependencies.NormalBrush;
                    line.MessageBrush = hasLink ? dependencies.LinkBrush : dependencies.NormalBrush;
                }
            }

            line.SenderName = displaySender;
            // System lines never get an avatar, even though their sender is "SYSTEM".
            if (!isSystemMessage && !string.IsNullOrWhiteSpace(displaySender) && dependencies.ResolveAvatar != null)
            {
                line.AvatarImageSource = dependencies.ResolveAvatar(displaySender);
            }

            line.MessageText = displayMessage;
            bool containsEmoji = Invoke(dependencies.ContainsEmoji, displayMessage, false);
            line.MessageFontFamily = containsEmoji ? dependencies.EmojiFont : dependencies.TextFont;
            // Emoji lines use 16 instead of 13.5, together with the emoji font.
            line.MessageFontSize = containsEmoji ? 16 : 13.5;

            bool shouldShowHeader = !string.IsNullOrWhiteSpace(displaySender);
            line.HeaderVisibility = shouldShowHeader ? Visibility.Visible : Visibility.Collapsed;
            bool shouldShowHeaderAvatar = shouldShowHeader && line.AvatarImageSource != null;
            line.AvatarVisibility = shouldShowHeaderAvatar ? Visibility.Visible : Visibility.Collapsed;

            line.ItemMargin = new Thickness(0, 8, 0, 0);
            line.TimestampOpacity = 0.72;

            // For image shares the text block shows only the caption built from the message body.
            // The link row is cleared and hidden because ImageUrl already holds the URL.
            // TextVisibility is switched back on after the initializer collapsed it.
            if (isImageShare)
            {
                string cleanCaption = Invoke(dependencies.BuildImageSenderCaption, displayMessage, string.Empty);
                line.DisplayText = cleanCaption;
                line.MessageText = cleanCaption;
                line.LinkText = string.Empty;
                line.LinkUrl = string.Empty;
                line.LinkVisibility = Visibility.Collapsed;
                line.TextVisibility = Visibility.Visible;
            }
            else
            {
                line.DisplayText = displayMessage;
            }

            return line;
        }

        /// <summary>
        /// Returns the fallback when the delegate is null; an exception from a non-null delegate
        /// propagates to the caller of Create.
        /// </summary>
        private static TResult Invoke<TArg, TResult>(Func<TArg, TResult> callback, TArg value, TResult fallback)
        {
            return callback != null ? callback(value) : fallback;
        }

        /// <summary>
        /// Every member is optional, and null brushes and fonts are assigned to the line as they
        /// are.
        /// </summary>
        public sealed class Dependencies
        {
            public Func<string, string> ExtractFirstUrl { get; set; }
            public Func<string, bool> IsImageShareMessage { get; set; }
            public Func<string, bool> IsImageUrl { get; set; }
            public Func<string, Tuple<bool, string, string>> SplitAdminDisplayName { get; set; }
            public Func<string, Tuple<string, string>> SplitSender { get; set; }
            public Func<string, bool> ContainsEmoji { get; set; }
            public Func<string, string> BuildImageSenderCaption { get; set; }
            public Func<string, ImageSource> ResolveAvatar { get; set; }
            public Brush NormalBrush { get; set; }
            public Brush SystemBrush { get; set; }
            public Brush LinkBrush { get; set; }
            public Brush AdminBrush { get; set; }
            public FontFamily TextFont { get; set; }
            public FontFamily EmojiFont { get; set; }
        }
    }
}

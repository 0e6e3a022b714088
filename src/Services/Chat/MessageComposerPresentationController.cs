/*
 * Drives the message composer's visible state from calls made by its owner: the send button text
 * and enablement, a character counter, upload progress widgets and composer focus. It keeps only
 * references to the controls passed to the constructor, and each method tolerates any of them
 * being null. An upload is shown by BeginUpload, refreshed by UpdateUpload and hidden by
 * EndUpload. MarkUploadCancellationRequested disables the cancel button in between.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneBex.Services.Chat
{
    internal sealed class MessageComposerPresentationController
    {
        private readonly Emoji.Wpf.RichTextBox messageInput;
        private readonly Button sendButton;
        private readonly Border characterCounter;
        private readonly TextBlock characterCounterText;
        private readonly TextBlock uploadProgressText;
        private readonly ProgressBar uploadProgressBar;
        private readonly Button cancelUploadButton;
        private readonly Popup attachmentPopup;
        /// <summary>
        /// Optional formatter for byte counts in the progress text; when it is null, raw numbers
        /// are shown.
        /// </summary>
        private readonly Func<long, string> formatFileSize;

        internal MessageComposerPresentationController(
            Emoji.Wpf.RichTextBox messageInput,
            Button sendButton,
            Border characterCounter,
            TextBlock characterCounterText,
            TextBlock uploadProgressText,
            ProgressBar uploadProgressBar,
            Button cancelUploadButton,
            Popup attachmentPopup,
            Func<long, string> formatFileSize)
        {
            this.messageInput = messageInput;
            this.sendButton = sendButton;
            this.characterCounter = characterCounter;
            this.characterCounterText = characterCounterText;
            this.uploadProgressText = uploadProgressText;
            this.uploadProgressBar = uploadProgressBar;
            this.cancelUploadButton = cancelUploadButton;
            this.attachmentPopup = attachmentPopup;
            this.formatFileSize = formatFileSize;
        }

        /// <summary>
        /// The send button is enabled only when connected and not sending. The input is forced to
        /// be editable and focusable in every state, so typing can continue while a message is in
        /// flight or while disconnected.
        /// </summary>
        internal void PresentComposerState(bool connected, bool sending)
        {
            if (sendButton != null)
            {
                sendButton.Content = sending ? "SENDING..." : "SEND  ➤";
                sendButton.IsEnabled = connected && !sending;
            }

            if (messageInput != null)
            {
                messageInput.IsEnabled = true;
                messageInput.IsReadOnly = false;
                messageInput.Focusable = true;
                messageInput.IsTabStop = true;
                messageInput.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Counts the Text length of the given box, falling back to the stored input when source is
        /// null. The counter appears from 80% of 2000, which is ceiling(1600) = 1600 characters. It
        /// switches to the second color pair at 2000 or more. Example: 1599 characters hides it,
        /// 1600 shows "1600 / 2000" in the accent color, and 2000 shows the other pair.
        /// </summary>
        internal void UpdateCharacterCounter(Emoji.Wpf.RichTextBox source)
        {
            var target = source ?? messageInput;
            if (target == null || characterCounter == null || characterCounterText == null)
            {
                return;
            }

            const int maxLength = 2000;
            int currentLength = target.Text == null ? 0 : target.Text.Length;
            int visibleThreshold = (int)Math.Ceiling(maxLength * 0.8);
            bool overLimit = currentLength >= maxLength;

            characterCounterText.Text = currentLength + " / " + maxLength;
            characterCounter.Visibility = currentLength >= visibleThreshold ? Visibility.Visible : Visibility.Collapsed;
            // New brushes are built on each call, and the colors go through RczSkinManager so the
            // current skin applies.
            characterCounter.BorderBrush = new SolidColorBrush(overLimit
                ? RczSkinManager.AdaptColor(Color.FromRgb(0xFF, 0x49, 0x7C))
                : RczSkinManager.CurrentUiAccentColor);
            characterCounterText.Foreground = new SolidColorBrush(overLimit
                ? RczSkinManager.AdaptColor(Color.FromRgb(0xFF, 0xB4, 0xC8))
                : RczSkinManager.AdaptColor(Color.FromRgb(0xBD, 0xEF, 0xFF)));
        }

        /// <summary>
        /// Resets progress to a determinate 0% and shows the bar, the text and the cancel button.
        /// StaysOpen is set to true so the attachment popup stays open during the upload. EndUpload
        /// restores false but leaves IsOpen unchanged.
        /// </summary>
        internal void BeginUpload(string fileName)
        {
            if (uploadProgressText != null)
            {
                uploadProgressText.Text = "Uploading " + (fileName ?? string.Empty) + " — 0%";
                uploadProgressText.Visibility = Visibility.Visible;
            }

            if (uploadProgressBar != null)
            {
                uploadProgressBar.IsIndeterminate = false;
                uploadProgressBar.Value = 0;
                uploadProgressBar.Visibility = Visibility.Visible;
            }

            if (cancelUploadButton != null)
            {
                cancelUploadButton.Visibility = Visibility.Visible;
                cancelUploadButton.IsEnabled = true;
            }

            if (attachmentPopup != null)
            {
                attachmentPopup.StaysOpen = true;
                attachmentPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// An unknown size (totalBytes 0 or less) makes the bar indeterminate, and the text shows
        /// only the bytes sent. With a known size, the bar value is percent clamped to 0–100, while
        /// the text shows percent as given. Example: 512 of 2048 bytes at percent 25 sets the bar
        /// to 25, and the text shows both sizes through formatFileSize.
        /// </summary>
        internal void UpdateUpload(long bytesSent, long totalBytes, int percent)
        {
            if (uploadProgressBar != null)
            {
                uploadProgressBar.IsIndeterminate = totalBytes <= 0;
                if (totalBytes > 0)
                {
                    uploadProgressBar.Value = Math.Max(0, Math.Min(100, percent));
                }
            }

            if (uploadProgressText != null)
            {
                string sent = formatFileSize == null ? bytesSent.ToString() : formatFileSize(bytesSent);
                string total = formatFileSize == null ? totalBytes.ToString() : formatFileSize(totalBytes);
                uploadProgressText.Text = totalBytes > 0
                    ? "Uploading — " + percent.ToString() + "% (" + sent + " / " + total + ")"
                    : "Uploading — " + sent;
            }
        }

        /// <summary>
        /// Hides and resets each upload widget so the next BeginUpload starts from a clean state.
        /// </summary>
        internal void EndUpload()
        {
            if (uploadProgressText != null)
            {
                uploadProgressText.Visibility = Visibility.Collapsed;
                uploadProgressText.Text = string.Empty;
            }

            if (uploadProgressBar != null)
            {
                uploadProgressBar.Visibility = Visibility.Collapsed;
                uploadProgressBar.IsIndeterminate = false;
                uploadProgressBar.Value = 0;
            }

            if (cancelUploadButton != null)
            {
                cancelUploadButton.Visibility = Visibility.Collapsed;
                cancelUploadButton.IsEnabled = false;
            }

            if (attachmentPopup != null)
            {
                attachmentPopup.StaysOpen = false;
            }
        }

        /// <summary>
        /// Disables only the cancel button, so a second click is impossible. The progress display
        /// stays visible until EndUpload.
        /// </summary>
        internal void MarkUploadCancellationRequested()
        {
            if (cancelUploadButton != null)
            {
                cancelUploadButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Sets logical and keyboard focus, then moves the caret to the document end so typing
        /// continues after the existing content.
        /// </summary>
        internal void FocusComposer()
        {
            if (messageInput == null)
            {
                return;
            }

            messageInput.Focus();
            System.Windows.Input.Keyboard.Focus(messageInput);
            messageInput.CaretPosition = messageInput.Document.ContentEnd;
        }
    }
}

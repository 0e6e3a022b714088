/*
 * Renders the private-chat transcript and keeps the per-window and per-process state behind it.
 * AddMessage is the central path: it moves calls onto the UI thread, drops muted lines and server
 * echoes of locally shown images, stores the line in a shared session history, then builds a
 * Paragraph with avatar, timestamp and either an image block or text runs with clickable links,
 * and trims old blocks. Local image sends are registered by message text and by URL with a
 * timestamp, so a matching echo inside the window is dropped once. The static, lock-guarded
 * history dictionary outlives the window, is pruned by age and user count, and is replayed by
 * LoadPrivateSessionHistory under a flag that keeps replayed lines from being stored again or
 * consumed as echoes. The button handlers for sharing, mute, block, save and quick messages route
 * through callbacks and report back through AddMessage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Media;
using ObneBex.Services;

namespace ObneBex
{
    internal sealed partial class PrivateChatRuntimeWindow : Windows.DesignerEditable.PrivateChatWindow
    {
        /// <summary>
        /// Debounces viewer requests: the same source, compared case-insensitively, is ignored if
        /// it arrives less than 600 ms after the last accepted request. Cancellation is only
        /// logged. Other failures are logged and also shown to the user as feedback.
        /// </summary>
        private async Task OpenPrivateImageViewerAsync(string imageSource)
        {
            try
            {
                imageSource = TrimPrivateChatUrl(imageSource);
                if (string.IsNullOrWhiteSpace(imageSource))
                {
                    AppLogger.Warn("Private image click handler received an empty source.");
                    return;
                }

                DateTime now = DateTime.UtcNow;
                if (string.Equals(lastPrivateImageViewerSource, imageSource, StringComparison.OrdinalIgnoreCase) &&
                    (now - lastPrivateImageViewerRequestUtc).TotalMilliseconds < 600)
                {
                    AppLogger.Info("Suppressed duplicate Private Chat image viewer request.");
                    return;
                }

                // The timestamp moves only when a request is accepted, so suppressed clicks do not
                // extend the window. With clicks at 0, 500 and 1000 ms, the second is dropped and
                // the third opens, because it is compared with 0 ms.
                lastPrivateImageViewerSource = imageSource;
                lastPrivateImageViewerRequestUtc = now;
                AppLogger.Info("Private image viewer request entered: " + imageSource);
                // ConfigureAwait(true) resumes on the window's dispatcher context, so the catch
                // blocks can show feedback on this window from the UI thread.
                await ShowPrivateImageZoomViewerAsync(imageSource).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                AppLogger.Info("Private image viewer request was cancelled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private image viewer request failed.", ex);
                ActionFeedbackService.Error(this, "Image viewer could not open. Try the image again.");
            }
        }

        /// <summary>
        /// The key is the message with only outer whitespace removed, and null becomes empty. Any
        /// other difference, including inner spacing, gives a different key.
        /// </summary>
        private static string NormalizePrivateImageEchoKey(string message)
        {
            return (message ?? string.Empty).Trim();
        }

        /// <summary>
        /// If the normalized source names an existing local file, the key becomes its full path, so
        /// relative and absolute spellings of one file collide. Any exception from the file checks
        /// is swallowed, and the trimmed normalized string is used instead.
        /// </summary>
        private static string NormalizePrivateImageUrlKey(string source)
        {
            string normalized = NormalizePrivateImageSource(source);
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;

            try
            {
                if (File.Exists(normalized))
                    return Path.GetFullPath(normalized).Trim();
            }
            catch
            {
            }

            return normalized.Trim();
        }

        /// <summary>
        /// Records when this URL was rendered locally, then sweeps out entries older than 60
        /// seconds. The entry just written is 0 seconds old, so the sweep never removes it.
        /// </summary>
        private void RegisterLocallyRenderedPrivateImageUrl(string source)
        {
            string key = NormalizePrivateImageUrlKey(source);
            if (key.Length == 0)
                return;

            DateTime now = DateTime.UtcNow;
            locallyRenderedPrivateImageUrls[key] = now;

            // Stale keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws. The list is created lazily, so nothing is
            // allocated when no entry is stale.
            List<string> staleKeys = null;
            foreach (var entry in locallyRenderedPrivateImageUrls)
            {
                if ((now - entry.Value).TotalSeconds > 60)
                {
                    if (staleKeys == null)
                        staleKeys = new List<string>();
                    staleKeys.Add(entry.Key);
                }
            }

            if (staleKeys != null)
            {
                for (int i = 0; i < staleKeys.Count; i++)
                    locallyRenderedPrivateImageUrls.Remove(staleKeys[i]);
            }
        }

        /// <summary>
        /// Suppresses an incoming message whose first http(s) URL matches a locally registered
        /// image URL. The match is one-shot: the entry is removed even when it is too old, so only
        /// the first echo is hidden. For example, with a registration at t=0, an echo at 45 s is
        /// hidden and a later repeat is shown.
        /// </summary>
        private bool ConsumeLocallyRenderedPrivateImageUrlEcho(string message)
        {
            string url = ExtractFirstPrivateChatUrl(message);
            string key = NormalizePrivateImageUrlKey(url);
            DateTime renderedAtUtc;
            if (key.Length == 0 || !locallyRenderedPrivateImageUrls.TryGetValue(key, out renderedAtUtc))
                return false;

            locallyRenderedPrivateImageUrls.Remove(key);
            // An entry older than 60 seconds is removed but does not suppress, so a late echo is
            // rendered normally.
            if ((DateTime.UtcNow - renderedAtUtc).TotalSeconds > 60)
                return false;

            AppLogger.Info("Suppressed duplicate private-image server echo by uploaded URL.");
            return true;
        }

        /// <summary>
        /// Same pattern as the URL registry, but keyed by the whole trimmed message text and with a
        /// shorter 20-second lifetime.
        /// </summary>
        private void RegisterLocallyRenderedPrivateImage(string message)
        {
            string key = NormalizePrivateImageEchoKey(message);
            if (key.Length == 0)
                return;

            DateTime now = DateTime.UtcNow;
            locallyRenderedPrivateImageMessages[key] = now;

            List<string> staleKeys = null;
            foreach (var entry in locallyRenderedPrivateImageMessages)
            {
                if ((now - entry.Value).TotalSeconds > 20)
                {
                    if (staleKeys == null)
                        staleKeys = new List<string>();
                    staleKeys.Add(entry.Key);
                }
            }

            if (staleKeys != null)
            {
                for (int i = 0; i < staleKeys.Count; i++)
                    locallyRenderedPrivateImageMessages.Remove(staleKeys[i]);
            }
        }

        /// <summary>
        /// One-shot consume for the text-keyed registry. A hit within 20 seconds hides the message,
        /// and a stale hit is removed and shown.
        /// </summary>
        private bool ConsumeLocallyRenderedPrivateImageEcho(string message)
        {
            string key = NormalizePrivateImageEchoKey(message);
            DateTime renderedAtUtc;
            if (key.Length == 0 || !locallyRenderedPrivateImageMessages.TryGetValue(key, out renderedAtUtc))
                return false;

            locallyRenderedPrivateImageMessages.Remove(key);
            if ((DateTime.UtcNow - renderedAtUtc).TotalSeconds > 20)
                return false;

            AppLogger.Info("Suppressed duplicate private-image server echo for the sender.");
            return true;
        }

        /// <summary>
        /// The generation counter is bumped on every close, before any teardown happens.
        /// </summary>
        private void CloseActivePrivateImageViewer()
        {
            privateImageViewerGeneration++;

            // The field is cleared before Cancel and Dispose run, so a repeat call finds null and
            // cannot cancel or dispose the same source twice.
            CancellationTokenSource cancellation = activePrivateImageViewerCancellation;
            activePrivateImageViewerCancellation = null;
            if (cancellation != null)
            {
                try
                {
                    // Cancel is skipped when already requested. ObjectDisposedException is
                    // ignored, and Dispose runs in finally either way.
                    if (!cancellation.IsCancellationRequested)
                        cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    cancellation.Dispose();
                }
            }

            // The viewer reference is detached before closing. Close is called only on a loaded
            // window, and InvalidOperationException from Close is ignored.
            PrivateChatImageViewerWindow oldViewer = activePrivateImageViewer;
            activePrivateImageViewer = null;
            if (oldViewer != null)
            {
                try
                {
                    if (oldViewer.IsLoaded)
                        oldViewer.Close();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Setting Text resets the caret, so the index is saved before the insert. The caret then
        /// moves past the inserted UTF-16 length. For example, with text "hi", caret 2 and an emoji
        /// of length 2, the caret ends at 4.
        /// </summary>
        private void InsertEmoji(string emoji)
        {
            try
            {
                if (messageBox == null) return;
                int index = messageBox.CaretIndex;
                messageBox.Text = messageBox.Text.Insert(index, emoji);
                messageBox.CaretIndex = index + emoji.Length;
                messageBox.Focus();
            }
            catch (Exception ex)
            {
                AppLogger.Error("InsertEmoji failed.", ex);
            }
        }

        /// <summary>
        /// Opens the image-share flow: it awaits the owner's callback with the target user, true
        /// for image, and this window. As an async void handler it catches everything, because an
        /// escaping exception would go to the dispatcher. A disabled flag or a missing callback
        /// only adds a system line.
        /// </summary>
        private async void PrivateImageButton_Click(object sender, RoutedEventArgs e)
        {
            if (!privateFileButtonsEnabled)
            {
                AddMessage("[SYSTEM] File sharing is disabled right now.");
                return;
            }

            if (PrivateFileShareRequested != null)
            {
                try
                {
                    await PrivateFileShareRequested(targetUser, true, this);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Private image-share callback failed.", ex);
                    AddMessage("[SYSTEM] Image sharing failed. Reconnect and try again.");
                }
            }
            else
            {
                AddMessage("[SYSTEM] Image sharing is unavailable. Reconnect and reopen Private Chat.");
                AppLogger.Warn("Private image share requested without a configured MainWindow callback.");
            }
        }

        /// <summary>
        /// Same flow as the image button, but passes false so the callback treats the request as a
        /// general file share.
        /// </summary>
        private async void PrivateFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!privateFileButtonsEnabled)
            {
                AddMessage("[SYSTEM] File sharing is disabled right now.");
                return;
            }

            if (PrivateFileShareRequested != null)
            {
                try
                {
                    await PrivateFileShareRequested(targetUser, false, this);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Private file-share callback failed.", ex);
                    AddMessage("[SYSTEM] File sharing failed. Reconnect and try again.");
                }
            }
            else
            {
                AddMessage("[SYSTEM] File sharing is unavailable. Reconnect and reopen Private Chat.");
                AppLogger.Warn("Private file share requested without a configured MainWindow callback.");
            }
        }

        /// <summary>
        /// Writes the transcript's plain text to the Desktop as UTF-8, overwriting any earlier file
        /// of the same name. Every invalid filename character in the target name becomes "_", so
        /// "a:b" gives PrivateChat_a_b_Log.txt. The confirmation line is added after writing, so it
        /// is not in the file.
        /// </summary>
        private void SaveLogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string safeName = targetUser;
                foreach (char c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c.ToString(), "_");
                string path = Path.Combine(desktop, "PrivateChat_" + safeName + "_Log.txt");
                File.WriteAllText(path, chatBox == null ? "" : new TextRange(chatBox.Document.ContentStart, chatBox.Document.ContentEnd).Text, Encoding.UTF8);
                AddMessage("[SYSTEM] Chat log saved to Desktop: " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                AppLogger.Error("SaveChatLog failed. No chat content was changed.", ex);
                AddMessage("[SYSTEM] The chat log could not be saved. Check Desktop folder access and try again.");
            }
        }

        /// <summary>
        /// Mute is local only. The confirmation is a [SYSTEM] line, so AddMessage still shows it
        /// while muted.
        /// </summary>
        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            muted = !muted;
            muteButton.Content = muted ? "UNMUTE" : "MUTE";
            UpdatePrivateMuteChatPresentation();
            AddMessage(muted ? "[SYSTEM] Private chat muted locally." : "[SYSTEM] Private chat unmuted locally.");
        }

        /// <summary>
        /// Toggles the local block state and tells any subscriber the new value. While blocked,
        /// SendSpecialMessageAsync refuses to send.
        /// </summary>
        private void BlockButton_Click(object sender, RoutedEventArgs e)
        {
            blocked = !blocked;
            blockButton.Content = blocked ? "UNBLOCK" : "BLOCK";
            AddMessage(blocked ? "[SYSTEM] User blocked locally. Outgoing messages are paused." : "[SYSTEM] User unblocked locally.");
            if (BlockStateChanged != null) BlockStateChanged(targetUser, blocked);
        }

        /// <summary>
        /// Sends a canned message through the SendRequested callback. A blocked user is refused
        /// first. With no subscriber nothing happens and no line is added, and a false result or an
        /// exception adds the same failure notice.
        /// </summary>
        private async Task SendSpecialMessageAsync(string specialText)
        {
            try
            {
                if (blocked)
                {
                    AddMessage("[SYSTEM] User is blocked locally. Unblock before sending.");
                    return;
                }
                if (SendRequested != null)
                {
                    bool sent = await SendRequested(targetUser, specialText);
                    if (!sent)
                    {
                        AddMessage("[SYSTEM] The quick message could not be sent.");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Sending private quick message failed.", ex);
                AddMessage("[SYSTEM] The quick message could not be sent.");
            }
        }

        /// <summary>
        /// The flag is kept separately from the controls because both click handlers check it. The
        /// null checks cover buttons that are not yet created.
        /// </summary>
        public void SetPrivateFileShareButtonsEnabled(bool enabled)
        {
            privateFileButtonsEnabled = enabled;

            if (privateImageButton != null)
                privateImageButton.IsEnabled = enabled;

            if (privateFileButton != null)
                privateFileButton.IsEnabled = enabled;
        }

        /// <summary>
        /// Recognises a fixed list of display names written either as "Name:" or as "[Name]" at the
        /// start of the message, ignoring case. The first candidate that matches wins. For output,
        /// any crown emoji is stripped and the crown is added back, so every form displays the same
        /// way. For example, "Name: hi" yields "👑 Name" and " hi", with the leading space kept.
        /// </summary>
        private bool PrivateMessageStartsWithAdminDisplayName(string message, out string adminNamePart, out string restOfMessage)
        {
            adminNamePart = "";
            restOfMessage = message;

            try
            {
                if (string.IsNullOrWhiteSpace(message))
                    return false;

                string[] candidates = new[]
                {
                    "👑 Nova Admin",
                    "Nova Admin",
                    "NovaAdmin",
                    "Nova",
                    "Ember",
                    "skyfox42"
                };

                foreach (string candidate in candidates)
                {
                    // coreName removes the crown only for display. The prefix test still uses the
                    // candidate exactly as listed.
                    string coreName = candidate.Replace("👑", "").Trim();

                    if (message.StartsWith(candidate + ":", StringComparison.OrdinalIgnoreCase))
                    {
                        adminNamePart = "👑 " + coreName;
                        restOfMessage = message.Substring((candidate + ":").Length);
                        return true;
                    }

                    if (message.StartsWith("[" + candidate + "]", StringComparison.OrdinalIgnoreCase))
                    {
                        adminNamePart = "👑 " + coreName;
                        restOfMessage = message.Substring(("[" + candidate + "]").Length);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("PrivateMessageStartsWithAdminDisplayName failed.", ex);
            }

            return false;
        }

        /// <summary>
        /// Uses local time in a 12-hour format with the current culture's AM/PM designator. If
        /// formatting throws, it falls back to 24-hour "HH:mm".
        /// </summary>
        private string GetPrivateTimestamp()
        {
            try
            {
                return DateTime.Now.ToString("h:mm tt", CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetPrivateTimestamp failed.", ex);
                return DateTime.Now.ToString("HH:mm");
            }
        }

        /// <summary>
        /// Empties the process-wide history for every user and session, under the same lock the
        /// other history methods use.
        /// </summary>
        internal static void ClearAllPrivateSessionHistory()
        {
            lock (PrivateSessionHistoryLock)
            {
                PrivateSessionHistoryByUser.Clear();
            }
        }

        /// <summary>
        /// The caller must already hold PrivateSessionHistoryLock. The first pass drops null
        /// entries and entries not accessed within the retention period. The second pass evicts the
        /// least recently accessed entry, one per loop, until the count is within the cap. A null
        /// value sorts as MinValue, so it would be evicted first.
        /// </summary>
        private static void PrunePrivateSessionHistoryLocked(DateTime nowUtc)
        {
            var keysToRemove = new List<string>();
            foreach (var pair in PrivateSessionHistoryByUser)
            {
                PrivateSessionHistoryEntry entry = pair.Value;
                if (entry == null || nowUtc - entry.LastAccessUtc > PrivateSessionHistoryRetention)
                    keysToRemove.Add(pair.Key);
            }

            for (int i = 0; i < keysToRemove.Count; i++)
            {
                PrivateSessionHistoryByUser.Remove(keysToRemove[i]);
            }

            while (PrivateSessionHistoryByUser.Count > MaxPrivateSessionHistoryUsers)
            {
                string oldestKey = null;
                DateTime oldestAccessUtc = DateTime.MaxValue;
                foreach (var pair in PrivateSessionHistoryByUser)
                {
                    DateTime entryAccessUtc = pair.Value == null ? DateTime.MinValue : pair.Value.LastAccessUtc;
                    if (oldestKey == null || entryAccessUtc < oldestAccessUtc)
                    {
                        oldestKey = pair.Key;
                        oldestAccessUtc = entryAccessUtc;
                    }
                }

                // oldestKey is null only when the dictionary is empty, so this ends the loop
                // instead of spinning.
                if (oldestKey == null)
                    break;

                PrivateSessionHistoryByUser.Remove(oldestKey);
            }
        }

        private string GetPrivateSessionHistoryKey()
        {
            if (!string.IsNullOrWhiteSpace(privateSessionId))
                return "@SESSION:" + privateSessionId.Trim().ToLowerInvariant();

            return (targetUser ?? string.Empty).Trim();
        }

        /// <summary>
        /// Appends one displayed line to this conversation's shared history. Nothing is stored
        /// during replay, because replayed lines would otherwise be appended again.
        /// </summary>
        private void StorePrivateSessionHistory(string message)
        {
            try
            {
                if (loadingPrivateSessionHistory)
                    return;

                string key = GetPrivateSessionHistoryKey();
                if (key.Length == 0)
                    return;

                if (string.IsNullOrWhiteSpace(message))
                    return;

                // Opening banners and the "Last N" replay header are not stored, so reopening the
                // chat does not pile up headers in the history.
                if (message.StartsWith("[SYSTEM] Private chat opened", StringComparison.OrdinalIgnoreCase) ||
                    message.StartsWith("[SYSTEM] Tools ready", StringComparison.OrdinalIgnoreCase) ||
                    message.StartsWith("[SYSTEM] Last", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                lock (PrivateSessionHistoryLock)
                {
                    DateTime nowUtc = DateTime.UtcNow;
                    // Pruning before the lookup keeps an expired entry from being revived by this
                    // write. Pruning afterwards enforces the user cap once a new key has been
                    // added.
                    PrunePrivateSessionHistoryLocked(nowUtc);

                    PrivateSessionHistoryEntry entry;
                    if (!PrivateSessionHistoryByUser.TryGetValue(key, out entry) || entry == null)
                    {
                        entry = new PrivateSessionHistoryEntry();
                        PrivateSessionHistoryByUser[key] = entry;
                    }

                    entry.LastAccessUtc = nowUtc;

                    // An exact, ordinal repeat of the last stored line is skipped, so the same
                    // text arriving twice in a row is kept once.
                    if (entry.Messages.Count == 0 || !string.Equals(entry.Messages[entry.Messages.Count - 1], message, StringComparison.Ordinal))
                        entry.Messages.Add(message);

                    // Oldest messages are dropped first until the list is within
                    // MaxPrivateSessionHistoryMessages.
                    while (entry.Messages.Count > MaxPrivateSessionHistoryMessages)
                        entry.Messages.RemoveAt(0);

                    PrunePrivateSessionHistoryLocked(nowUtc);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("StorePrivateSessionHistory failed.", ex);
            }
        }

        /// <summary>
        /// Copies the stored lines under the lock and touches their access time, then replays them
        /// through AddMessage outside the lock. The replay is preceded by a "Last N" header. The
        /// flag set for the replay stops re-storing and echo consumption, and finally clears it on
        /// every exit path. Muted non-system lines are still dropped by AddMessage during replay.
        /// </summary>
        private void LoadPrivateSessionHistory()
        {
            try
            {
                string key = GetPrivateSessionHistoryKey();
                if (key.Length == 0)
                    return;

                List<string> history = new List<string>();
                lock (PrivateSessionHistoryLock)
                {
                    DateTime nowUtc = DateTime.UtcNow;
                    PrunePrivateSessionHistoryLocked(nowUtc);
                    PrivateSessionHistoryEntry entry;
                    if (PrivateSessionHistoryByUser.TryGetValue(key, out entry) && entry != null)
                    {
                        entry.LastAccessUtc = nowUtc;
                        history.AddRange(entry.Messages);
                    }
                }

                if (history.Count <= 0)
                    return;

                loadingPrivateSessionHistory = true;
                AddMessage("[SYSTEM] Last " + history.Count.ToString() + " private message(s) from this app session:");
                for (int i = 0; i < history.Count; i++)
                {
                    AddMessage(history[i]);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("LoadPrivateSessionHistory failed.", ex);
            }
            finally
            {
                loadingPrivateSessionHistory = false;
            }
        }

        /// <summary>
        /// Removes blocks from the front of the document until the count is within
        /// MaxPrivateTranscriptBlocks. With a cap of 200 and 203 blocks, the three oldest
        /// paragraphs go.
        /// </summary>
        private void TrimPrivateTranscriptIfNeeded()
        {
            try
            {
                if (chatBox == null || chatBox.Document == null)
                    return;

                while (chatBox.Document.Blocks.Count > MaxPrivateTranscriptBlocks)
                {
                    Block first = chatBox.Document.Blocks.FirstBlock;
                    if (first == null)
                        break;

                    chatBox.Document.Blocks.Remove(first);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("TrimPrivateTranscriptIfNeeded failed.", ex);
            }
        }

        /// <summary>
        /// Takes the text before the first colon as the sender. System lines and lines whose colon
        /// is missing or first give an empty result. Among the session members, the longest name
        /// found inside the sender wins, ignoring case, so with members "ab" and "abc" the sender
        /// "abc" resolves to "abc". The fallbacks are the target user, then the local profile
        /// username, then the local display name.
        /// </summary>
        private string ResolvePrivateMessageSenderProfileName(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || message.StartsWith("[SYSTEM]", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            int colon = message.IndexOf(':');
            if (colon <= 0)
                return string.Empty;

            string sender = message.Substring(0, colon).Trim();
            string bestMatch = string.Empty;
            for (int i = 0; i < privateSessionMembers.Count; i++)
            {
                string member = privateSessionMembers[i];
                if (string.IsNullOrWhiteSpace(member))
                    continue;

                if (sender.IndexOf(member, StringComparison.OrdinalIgnoreCase) >= 0 && member.Length > bestMatch.Length)
                    bestMatch = member;
            }

            if (!string.IsNullOrWhiteSpace(bestMatch))
                return bestMatch;

            if (!string.IsNullOrWhiteSpace(targetUser) && sender.IndexOf(targetUser, StringComparison.OrdinalIgnoreCase) >= 0)
                return targetUser;

            if (!string.IsNullOrWhiteSpace(localProfileUsername) && sender.IndexOf(localProfileUsername, StringComparison.OrdinalIgnoreCase) >= 0)
                return localProfileUsername;

            // A display-name match returns the profile username, so the avatar lookup is keyed by
            // profile name.
            if (!string.IsNullOrWhiteSpace(localDisplayName) && sender.IndexOf(localDisplayName, StringComparison.OrdinalIgnoreCase) >= 0)
                return localProfileUsername;

            return string.Empty;
        }

        /// <summary>
        /// Adds an avatar only when a resolver is set, a sender can be resolved and an image is
        /// found. Otherwise the line starts with the timestamp. Failures are logged and the message
        /// renders without an avatar.
        /// </summary>
        private void AddPrivateMessageAvatarInline(Paragraph paragraph, string message)
        {
            try
            {
                if (paragraph == null || privateMessageAvatarResolver == null)
                    return;

                string profileUsername = ResolvePrivateMessageSenderProfileName(message);
                if (string.IsNullOrWhiteSpace(profileUsername))
                    return;

                ImageSource avatar = ResolvePrivateProfileAvatar(profileUsername);
                if (avatar == null)
                    return;

                Border frame = new Border
                {
                    Width = 54,
                    Height = 54,
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 2, 14, 2),
                    ClipToBounds = true
                };
                // Resource references rather than fixed brushes, so the frame follows later theme
                // changes.
                frame.SetResourceReference(Border.BackgroundProperty, "RczMutedSurface");
                frame.SetResourceReference(Border.BorderBrushProperty, "RczBorderHot");

                Image image = new Image
                {
                    Source = avatar,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(1),
                    SnapsToDevicePixels = true
                };
                // The Image is registered under the resolved profile name before it is placed in
                // the frame.
                RegisterPrivateMessageAvatarImage(profileUsername, image);
                frame.Child = image;

                InlineUIContainer container = new InlineUIContainer(frame)
                {
                    BaselineAlignment = BaselineAlignment.Center
                };
                paragraph.Inlines.Add(container);
                // The space Run separates the avatar from the timestamp that follows.
                paragraph.Inlines.Add(new Run(" "));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private message avatar presentation failed safely.", ex);
            }
        }

        /// <summary>
        /// The single entry point for transcript lines, and the only public method here that
        /// renders them. Calls from other threads are queued at DataBind priority and return at
        /// once. They are dropped if the window has closed or the dispatcher is shutting down.
        /// </summary>
        public void AddMessage(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!privateWindowClosed && !Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action<string>(AddMessage), message);
                return;
            }

            try
            {
                if (privateWindowClosed || chatBox == null)
                    return;

                // Muting drops every non-system line before it is stored, so muted lines are not
                // kept in the session history either. A null message passes this check.
                if (muted && message != null && !message.StartsWith("[SYSTEM]", StringComparison.OrdinalIgnoreCase))
                    return;

                // Echo checks are skipped during replay, so stored lines are not swallowed by
                // pending local registrations. The URL check runs first, then the text check.
                if (!loadingPrivateSessionHistory)
                {
                    if (ConsumeLocallyRenderedPrivateImageUrlEcho(message))
                        return;

                    if (ConsumeLocallyRenderedPrivateImageEcho(message))
                        return;
                }

                if (message == null)
                    message = "";

                // The line is stored before rendering, so it stays in history even if building the
                // paragraph fails.
                StorePrivateSessionHistory(message);

                // Brushes are rebuilt for each message from the current skin. A line takes the
                // colours active when it was added, and earlier lines keep theirs.
                Brush messageBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(232, 255, 255)));
                Brush systemBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(201, 255, 255)));
                Brush adminBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(45, 110, 220)));
                Brush accentBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(135, 168, 178)));

                Paragraph paragraph = new Paragraph();
                paragraph.Margin = new Thickness(0, 3, 0, 14);
                paragraph.FontFamily = new FontFamily("Segoe UI");
                paragraph.FontSize = 22;
                paragraph.LineHeight = 30;

                AddPrivateMessageAvatarInline(paragraph, message);

                Run timeRun = new Run("[" + GetPrivateTimestamp() + "] ");
                timeRun.Foreground = accentBrush;
                timeRun.FontWeight = FontWeights.Bold;
                timeRun.FontSize = 16.0;
                paragraph.Inlines.Add(timeRun);

                string adminNamePart;
                string restOfMessage;

                string detectedPrivateChatUrl = ExtractFirstPrivateChatUrl(message);
                bool privateImageShare = !string.IsNullOrWhiteSpace(detectedPrivateChatUrl) &&
                    (IsPrivateImageShareMessage(message) || IsPrivateImageUrl(detectedPrivateChatUrl));

                if (privateImageShare)
                {
                    // The caption comes from the message text, and the detected URL is passed for
                    // both URL parameters. The text branch adds the paragraph to the document
                    // itself, but this branch leaves the paragraph to AddPrivateImageMessageCore.
                    AddPrivateImageMessageCore(
                        paragraph,
                        BuildPrivateImageSenderCaption(message),
                        detectedPrivateChatUrl,
                        detectedPrivateChatUrl);
                }
                else
                {
                    // The admin styling applies only to non-system lines. The detected name
                    // becomes a bold, separately coloured run, and the rest goes through normal
                    // link splitting.
                    if (!message.StartsWith("[SYSTEM]", StringComparison.OrdinalIgnoreCase) &&
                        PrivateMessageStartsWithAdminDisplayName(message, out adminNamePart, out restOfMessage))
                    {
                        Run adminRun = new Run(adminNamePart + ":");
                        adminRun.FontFamily = new FontFamily("Segoe UI Emoji");
                        adminRun.FontWeight = FontWeights.ExtraBold;
                        adminRun.Foreground = adminBrush;
                        paragraph.Inlines.Add(adminRun);
                        AddPrivateMessageInlines(paragraph, restOfMessage, messageBrush);
                    }
                    else
                    {
                        Brush brush = message.StartsWith("[SYSTEM]", StringComparison.OrdinalIgnoreCase) ? systemBrush : messageBrush;
                        AddPrivateMessageInlines(paragraph, message, brush);
                    }

                    chatBox.Document.Blocks.Add(paragraph);
                }
                // Trimming and scrolling run for both the image branch and the text branch.
                TrimPrivateTranscriptIfNeeded();
                chatBox.ScrollToEnd();
            }
            catch (Exception ex)
            {
                // If rendering fails, the line is appended as plain timestamped text. By this
                // point it has already been stored in history.
                AppLogger.Error("AddMessage failed.", ex);
                try
                {
                    if (chatBox != null)
                    {
                        chatBox.AppendText("[" + GetPrivateTimestamp() + "] " + message + Environment.NewLine);
                        chatBox.ScrollToEnd();
                    }
                }
                catch (Exception fallbackEx)
                {
                    AppLogger.Error("AddMessage fallback failed.", fallbackEx);
                }
            }
        }

        private static string ExtractFirstPrivateChatUrl(string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message))
                    return "";

                Match match = Regex.Match(message, @"https?://[^\s<>""]+", RegexOptions.IgnoreCase);
                if (!match.Success)
                    return "";

                return TrimPrivateChatUrl(match.Value);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ExtractFirstPrivateChatUrl failed.", ex);
                return "";
            }
        }

        private static string BuildPrivateImageSenderCaption(string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message))
                    return "shared an image";

                string caption = message.Trim();
                int imageMarker = caption.IndexOf("[IMAGE]", StringComparison.OrdinalIgnoreCase);
                if (imageMarker >= 0)
                    caption = caption.Substring(0, imageMarker).Trim();

                caption = Regex.Replace(caption, @"https?://[^\s<>""]+", "", RegexOptions.IgnoreCase).Trim();
                caption = caption.Trim(new[] { '-', '|', ':', ' ', '\t' });

                if (string.IsNullOrWhiteSpace(caption))
                    return "shared an image";

                return caption + " shared an image";
            }
            catch (Exception ex)
            {
                AppLogger.Error("BuildPrivateImageSenderCaption failed.", ex);
                return "shared an image";
            }
        }

        private static string TrimPrivateChatUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "";

            return url.Trim().TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
        }

        /// <summary>
        /// True when the text contains an [IMAGE] marker anywhere. Otherwise it needs a token with
        /// an image extension that starts the text or follows whitespace or a slash, and is
        /// followed by the end or a delimiter. "photo.PNG" matches, while "file.pngx" does not.
        /// </summary>
        private static bool IsPrivateImageShareMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            if (message.IndexOf("[IMAGE]", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return Regex.IsMatch(message, @"(?:^|[\s/\\])[^\s<>]+\.(png|jpe?g|gif|webp|bmp)(?=$|[\s?&#:/-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static bool IsPrivateImageUrl(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                    return false;

                string pathOnly = TrimPrivateChatUrl(url);
                int queryIndex = pathOnly.IndexOf('?');
                if (queryIndex >= 0)
                    pathOnly = pathOnly.Substring(0, queryIndex);

                int fragmentIndex = pathOnly.IndexOf('#');
                if (fragmentIndex >= 0)
                    pathOnly = pathOnly.Substring(0, fragmentIndex);

                string ext = Path.GetExtension(pathOnly).ToLowerInvariant();
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp" || ext == ".bmp")
                    return true;

                Uri absoluteUri;
                if (Uri.TryCreate(TrimPrivateChatUrl(url), UriKind.Absolute, out absoluteUri))
                {
                    // Unescaping lets an encoded dot such as "cat%2Ejpg" be matched as "cat.jpg".
                    string fullPath = Uri.UnescapeDataString(absoluteUri.AbsolutePath + (absoluteUri.Query ?? string.Empty));
                    return Regex.IsMatch(fullPath, @"\.(png|jpe?g|gif|webp|bmp)(?:$|[&=/?#])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }

                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsPrivateImageUrl failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Opens the URL with the system's default handler through shell execute. If that throws,
        /// it retries with Process.Start(string). Both failures are only logged.
        /// </summary>
        private static void OpenPrivateChatUrl(string url)
        {
            try
            {
                url = TrimPrivateChatUrl(url);
                if (string.IsNullOrWhiteSpace(url))
                    return;

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenPrivateChatUrl failed.", ex);

                try
                {
                    System.Diagnostics.Process.Start(url);
                }
                catch (Exception fallbackEx)
                {
                    AppLogger.Error("OpenPrivateChatUrl failed.", fallbackEx);
                }
            }
        }

        private void AddPrivateMessageInlines(Paragraph paragraph, string text, Brush brush)
        {
            if (paragraph == null)
                return;

            if (text == null)
                text = "";

            int currentIndex = 0;
            MatchCollection matches = Regex.Matches(text, @"https?://[^\s<>""]+", RegexOptions.IgnoreCase);

            for (int i = 0; i < matches.Count; i++)
            {
                Match match = matches[i];

                if (match.Index > currentIndex)
                {
                    Run normalRun = new Run(text.Substring(currentIndex, match.Index - currentIndex));
                    normalRun.Foreground = brush;
                    normalRun.FontWeight = FontWeights.SemiBold;
                    paragraph.Inlines.Add(normalRun);
                }

                // The link text and target have trailing punctuation trimmed, but currentIndex
                // still advances past the full regex match.
                string url = TrimPrivateChatUrl(match.Value);

                Hyperlink link = new Hyperlink(new Run(url));
                link.NavigateUri = new Uri(url);
                link.Foreground = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                link.FontWeight = FontWeights.ExtraBold;
                link.TextDecorations = TextDecorations.Underline;
                // The handler opens the link itself through OpenPrivateChatUrl and marks the event
                // handled, so it is not routed further.
                link.RequestNavigate += delegate(object sender, System.Windows.Navigation.RequestNavigateEventArgs args)
                {
                    try
                    {
                        if (args != null && args.Uri != null)
                        {
                            OpenPrivateChatUrl(args.Uri.ToString());
                            args.Handled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("AddPrivateMessageInlines failed.", ex);
                    }
                };

                paragraph.Inlines.Add(link);
                // Moves the cursor past the whole match, so the next plain run starts right after
                // this URL.
                currentIndex = match.Index + match.Length;
            }

            // Whatever follows the last URL, or the whole text when there is none, becomes one
            // final plain run.
            if (currentIndex < text.Length)
            {
                Run normalRun = new Run(text.Substring(currentIndex));
                normalRun.Foreground = brush;
                normalRun.FontWeight = FontWeights.SemiBold;
                paragraph.Inlines.Add(normalRun);
            }
        }
    }
}

/*
 * Opens one emoji palette window per owner window and sends each picked emoji into either a plain
 * TextBox or an Emoji.Wpf rich text box. It also builds chat history rows that draw emoji through
 * Emoji.Wpf text blocks. Both Show overloads wrap their target in an insert callback and pass it
 * to ShowCore. ShowCore either reuses the live palette recorded for the owner in the static states
 * dictionary or creates a new one. The palette always calls through a shared PaletteState, so a
 * later Show can point an open palette at a new control without recreating it. The owner's
 * dictionary entry is removed by CloseForOwner or by the palette's Closed handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using Emoji.Wpf;
using RichTextBoxControl = Emoji.Wpf.RichTextBox;

namespace ObneBex.Services.Chat
{
    internal static class EmojiPaletteService
    {
        /// <summary>
        /// The target is checked here so a null target fails when Show is called, not silently
        /// later inside the insert callback.
        /// </summary>
        public static void Show(Window owner, TextBox target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            ShowCore(owner, emoji => InsertEmoji(target, emoji));
        }

        public static void Show(Window owner, RichTextBoxControl target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            ShowCore(owner, emoji => InsertEmoji(target, emoji));
        }

        /// <summary>
        /// The owner is the dictionary key, so a null owner is rejected before the lookup. A
        /// recorded palette is reused only while it is still loaded. A stale or null entry falls
        /// through and is replaced by a new window and state under the same owner.
        /// </summary>
        private static void ShowCore(Window owner, Action<string> insertEmoji)
        {
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }

            if (insertEmoji == null)
            {
                throw new ArgumentNullException("insertEmoji");
            }

            PaletteState state;
            if (states.TryGetValue(owner, out state) && state != null && state.Palette != null && state.Palette.IsLoaded)
            {
                // Swapping the callback on the shared state makes the already open palette insert
                // into the latest caller's control.
                state.InsertEmoji = insertEmoji;
                if (state.Palette.WindowState == WindowState.Minimized)
                {
                    state.Palette.WindowState = WindowState.Normal;
                }

                state.Palette.Activate();
                return;
            }

            state = new PaletteState();
            state.InsertEmoji = insertEmoji;
            // The palette callback reads state.InsertEmoji on each pick instead of capturing
            // insertEmoji. That is what lets a reused palette be pointed at a different control.
            var palette = new EmojiPaletteWindow(emoji =>
            {
                var currentInserter = state.InsertEmoji;
                if (currentInserter != null)
                {
                    currentInserter(emoji);
                }
            });
            state.Palette = palette;
            states[owner] = state;
            // An owned WPF window stays above its owner and closes along with it.
            palette.Owner = owner;
            palette.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The entry is removed only if it still refers to this state. A palette that closes
            // after a newer state was registered for the same owner therefore leaves the newer
            // entry in place.
            palette.Closed += delegate
            {
                PaletteState current;
                if (states.TryGetValue(owner, out current) && object.ReferenceEquals(current, state))
                {
                    states.Remove(owner);
                }
            };

            palette.Show();
            palette.Activate();
        }


        /// <summary>
        /// Rebuilds an existing list so that each non-blank string item becomes an emoji-drawing
        /// row. Clearing ItemTemplate lets the Border rows display as themselves. When at least one
        /// string is found, the list is cleared and refilled, so items of other types are dropped
        /// at that point. When none is found, the items are left as they are. Rebuilt rows pass
        /// false, so they are not logged.
        /// </summary>
        public static void ConfigureColorEmojiHistory(ListBox historyList)
        {
            if (historyList == null)
            {
                return;
            }

            var existing = new List<string>();
            for (int i = 0; i < historyList.Items.Count; i++)
            {
                object item = historyList.Items[i];
                string visual = item as string;
                if (!string.IsNullOrWhiteSpace(visual))
                {
                    existing.Add(visual);
                }
            }

            historyList.ItemTemplate = null;
            if (existing.Count > 0)
            {
                historyList.Items.Clear();
                for (int i = 0; i < existing.Count; i++)
                {
                    AppendColorEmojiHistoryRow(historyList, existing[i], false);
                }
            }
        }

        /// <summary>
        /// Entry point for adding one new row; each append made this way is logged.
        /// </summary>
        public static void AppendColorEmojiHistoryRow(ListBox historyList, string text)
        {
            AppendColorEmojiHistoryRow(historyList, text, true);
        }

        /// <summary>
        /// A null list or blank text adds nothing. Each row is a transparent, padded Border around
        /// an Emoji.Wpf TextBlock that wraps and stretches to the list width. ScrollIntoView keeps
        /// the newest row visible.
        /// </summary>
        private static void AppendColorEmojiHistoryRow(ListBox historyList, string text, bool logAppend)
        {
            if (historyList == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var visual = new Emoji.Wpf.TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0xD9, 0xF0, 0xF7)),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var row = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(7, 5, 7, 5),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = visual
            };

            historyList.Items.Add(row);
            historyList.ScrollIntoView(row);
            if (logAppend)
            {
                AppLogger.Info("Conference chat visual row appended. Count=" + historyList.Items.Count +
                    ", Visible=" + historyList.IsVisible + ", Height=" + Math.Round(historyList.ActualHeight, 0) + ".");
            }
        }

        /// <summary>
        /// Removes the owner's entry before closing the palette. The Closed handler then finds no
        /// matching entry and does nothing. An entry without a palette is simply dropped.
        /// </summary>
        public static void CloseForOwner(Window owner)
        {
            if (owner == null)
            {
                return;
            }

            PaletteState state;
            if (!states.TryGetValue(owner, out state))
            {
                return;
            }

            states.Remove(owner);
            var palette = state == null ? null : state.Palette;
            if (palette == null)
            {
                return;
            }

            try
            {
                palette.Close();
            }
            catch (InvalidOperationException)
            {
                // The owning window may already be closing.
            }
        }

        /// <summary>
        /// Keyed by owner window reference. Entries are added in ShowCore and removed when the
        /// palette closes or by CloseForOwner.
        /// </summary>
        private static readonly Dictionary<Window, PaletteState> states = new Dictionary<Window, PaletteState>();

        /// <summary>
        /// Mutable holder shared by the dictionary entry and the palette callback. InsertEmoji is
        /// the current destination for picked emoji.
        /// </summary>
        private sealed class PaletteState
        {
            public EmojiPaletteWindow Palette;
            public Action<string> InsertEmoji;
        }

        /// <summary>
        /// Works on the raw Text string. The selection start and length are clamped into the text,
        /// the selection is replaced by the emoji, and the caret is placed after it. Example: for
        /// text "hello" with start 2, length 1 and a two-character emoji, the proposed length is 5
        /// - 1 + 2 = 6. With MaxLength 5, nothing changes and only focus returns. MaxLength 0 means
        /// no limit here. Exceptions are logged, not rethrown.
        /// </summary>
        private static void InsertEmoji(TextBox target, string emoji)
        {
            if (target == null || string.IsNullOrEmpty(emoji))
            {
                return;
            }

            try
            {
                string existing = target.Text ?? string.Empty;
                int start = Math.Max(0, Math.Min(target.SelectionStart, existing.Length));
                int selectedLength = Math.Max(0, Math.Min(target.SelectionLength, existing.Length - start));
                int proposedLength = existing.Length - selectedLength + emoji.Length;
                if (target.MaxLength > 0 && proposedLength > target.MaxLength)
                {
                    target.Focus();
                    return;
                }

                target.Text = existing.Remove(start, selectedLength).Insert(start, emoji);
                target.SelectionStart = start + emoji.Length;
                target.SelectionLength = 0;
                target.Focus();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Shared emoji insertion failed.", exception);
            }
        }

        /// <summary>
        /// Applies a fixed 2000-character cap to the rich box's Text, the same number the
        /// composer's counter uses. Exactly 2000 is allowed. Example: 1999 characters, no selection
        /// and a two-character emoji give 2001, so the insert is refused. Setting selection.Text
        /// replaces the current selection, and the caret then moves to the end of the inserted
        /// range.
        /// </summary>
        private static void InsertEmoji(RichTextBoxControl target, string emoji)
        {
            if (target == null || string.IsNullOrEmpty(emoji))
            {
                return;
            }

            try
            {
                string existing = target.Text ?? string.Empty;
                string selectedText = target.Selection == null ? string.Empty : (target.Selection.Text ?? string.Empty);
                int proposedLength = existing.Length - selectedText.Length + emoji.Length;
                if (proposedLength > 2000)
                {
                    target.Focus();
                    return;
                }

                TextRange selection = target.Selection;
                selection.Text = emoji;
                target.CaretPosition = selection.End;
                target.Focus();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Shared color-emoji insertion failed.", exception);
            }
        }
    }
}

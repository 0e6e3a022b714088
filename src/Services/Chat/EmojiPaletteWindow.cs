/*
 * Builds the palette in code from a static table in which each row's first string is a heading and
 * the rest are emoji. Each row becomes a bold heading over a wrapping panel of buttons, and all
 * rows sit in one vertical scroller. Every button calls the single callback given to the
 * constructor with its own emoji string. The window keeps no selection and never closes itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneBex.Services.Chat
{
    /// <summary>
    /// The shared emoji palette that EmojiPaletteService opens: a plain window of emoji buttons
    /// grouped by category. A click hands the emoji to the callback and leaves the palette open,
    /// so several emoji can be picked in a row.
    /// </summary>
    internal sealed class EmojiPaletteWindow : Window
    {
        /// <summary>
        /// Row layout: index 0 is the heading text and index 1 onward are emoji. Some entries are
        /// longer than one UTF-16 character; each is passed on unchanged as a whole string.
        /// </summary>
        private static readonly string[][] Categories =
        {
            new[] { "SMILEYS", "😀", "😃", "😄", "😁", "😂", "🤣", "😊", "😎", "😍", "🥳", "😮", "😱", "😭", "😡", "🤔", "🙄", "😴", "🤯", "😅", "😇", "😏", "😐", "🤨", "🥶" },
            new[] { "HANDS", "👍", "👎", "👏", "🙌", "🙏", "🤝", "👊", "✊", "🤘", "👌", "✌️", "👋", "💪", "🤙", "☝️", "👉", "🫶" },
            new[] { "HEARTS / SYMBOLS", "❤️", "🧡", "💛", "💚", "💙", "💜", "🖤", "🤍", "💔", "💯", "✨", "🎉", "🎊", "🔥", "💥", "⭐", "🌟", "✅", "❌" },
            new[] { "DARK", "☠️", "💀", "👻", "😈", "👹", "🗡️", "⚔️", "🛡️", "🕯️", "🦇", "🕷️", "🕸️", "🌑", "🔮", "👁️" },
            new[] { "GAMING / CHAT", "🎮", "🕹️", "🎧", "🎤", "📢", "🎬", "📷", "💻", "🚀", "🏆", "🎯", "💎", "👑", "💬", "🔗", "🔒", "☕", "🍕", "🎵", "🔔" }
        };

        private readonly Action<string> onEmoji;

        public EmojiPaletteWindow(Action<string> onEmoji)
        {
            // Rejected here because each button click calls the callback with no null check.
            if (onEmoji == null)
            {
                throw new ArgumentNullException("onEmoji");
            }

            this.onEmoji = onEmoji;
            Title = "Emoji";
            Width = 380;
            Height = 420;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = false;

            StackPanel content = new StackPanel { Margin = new Thickness(8) };
            foreach (string[] category in Categories)
            {
                content.Children.Add(new TextBlock
                {
                    Text = category[0],
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(2, 8, 0, 4)
                });

                WrapPanel emojis = new WrapPanel();
                // Starts at 1 to skip the heading in index 0; a row of five strings gives four
                // buttons.
                for (int i = 1; i < category.Length; i++)
                {
                    emojis.Children.Add(CreateEmojiButton(category[i]));
                }
                content.Children.Add(emojis);
            }

            // With horizontal scrolling disabled, the WrapPanels get the window's width and wrap
            // to it. With it enabled they would get unlimited width and lay out on one line.
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content
            };
        }

        private Button CreateEmojiButton(string emoji)
        {
            // The Emoji.Wpf text block draws the glyph; the tooltip shows the same string.
            Button button = new Button
            {
                Width = 40,
                Height = 40,
                Margin = new Thickness(2),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = emoji,
                Content = new Emoji.Wpf.TextBlock { Text = emoji, FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // The handler captures this call's emoji parameter, so each button reports its own
            // string.
            button.Click += delegate { onEmoji(emoji); };
            return button;
        }
    }
}

/*
 * Restyles a WPF window's visual tree for image-pack skins and builds the window, button and
 * header brushes those skins use. CleanImagePackWindowTree walks the tree depth-first. It strips
 * borders, corners and fills from containers and gives text, password and rich-text inputs an
 * opaque dark fill, a skin-coloured border and accent caret colours. CreateWindowBrushForWindow
 * and CreateButtonBrush hand non-image-pack skins to other overloads. For image packs they pick an
 * image path by keyword matching on window title and type name, or on button name and content, and
 * pass it to CreateImageBrush. CreateCleanHeaderBrush returns fixed horizontal gradients for a set
 * of skin keys and otherwise derives one from the skin's input fallback colour; all three brush
 * methods return Transparent for a null skin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Restyles root, then recurses into every visual child with the same skin and mainRoom
        /// flag. The type checks below are independent rather than else-if, so an element matching
        /// several types gets every matching block. A ListView, being a ListBox, runs both list
        /// blocks with the same values. When mainRoom is true, borders keep their background and
        /// effect, and only their edge and corners are flattened.
        /// </summary>
        private static void CleanImagePackWindowTree(DependencyObject root, RczSkinDefinition skin, bool mainRoom)
        {
            // A null root also ends recursion cleanly if a child lookup yields null.
            if (root == null || skin == null)
            {
                return;
            }

            var element = root as FrameworkElement;
            // Non-FrameworkElements get an empty name, so the voice-level name checks below simply
            // fail for them.
            var name = element == null ? "" : (element.Name ?? "");

            var border = root as Border;
            // Borders that IsWindowRootSurface accepts are left entirely untouched.
            if (border != null && !IsWindowRootSurface(border))
            {
                // Computed once because it gates all three border changes; borders inside editable
                // inputs keep their chrome so the field outline survives.
                var insideInput = IsInsideEditableInputControl(border);

                // Keep embedded voice/input controls visible even when the skin suppresses normal card visuals.
                if (!insideInput &&
                    !string.Equals(name, "VoiceLevelFill", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "IncomingVoiceLevelFill", StringComparison.OrdinalIgnoreCase))
                {
                    border.BorderBrush = Brushes.Transparent;
                    border.BorderThickness = new Thickness(0);
                }

                // Corner radius is cleared even for the two voice level fills; only their border
                // brush and thickness are exempt.
                if (!insideInput)
                {
                    border.CornerRadius = new CornerRadius(0);
                }

                if (!mainRoom && !insideInput)
                {
                    border.Background = Brushes.Transparent;
                    border.Effect = null;
                }
            }

            // Panels are cleared without the insideInput check, so panels inside input templates
            // also lose their background.
            var panel = root as Panel;
            if (panel != null)
            {
                panel.Background = Brushes.Transparent;
            }

            var groupBox = root as GroupBox;
            if (groupBox != null)
            {
                groupBox.Background = Brushes.Transparent;
                groupBox.BorderBrush = Brushes.Transparent;
                groupBox.BorderThickness = new Thickness(0);
                groupBox.Padding = new Thickness(8);
                groupBox.Margin = new Thickness(2);
            }

            // RichTextBox is not a TextBox, so it is styled by its own block below rather than
            // this one.
            var textBox = root as TextBox;
            if (textBox != null)
            {
                // A ZIndex of 500 lifts the field above siblings that keep the default, but only
                // when its parent is a Panel.
                Panel.SetZIndex(textBox, 500);

                // The message composer takes its look from ApplyMessageComposerThemeResources
                // instead of the direct property sets in the else branch.
                if (IsMessageComposerTextBox(textBox))
                {
                    ApplyMessageComposerThemeResources(textBox);
                }
                else
                {
                    bool mainField = IsMainChatTextBox(textBox);
                    // The main chat field stays transparent and borderless over the skin image.
                    // Other fields get a dark fill at alpha 242 and a 2.5 border using
                    // BorderHotColor's RGB with alpha forced to 255, so a translucent hot colour
                    // still draws opaque.
                    textBox.Background = mainField ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(242, 10, 17, 24));
                    textBox.BorderBrush = mainField ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(255, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B));
                    textBox.BorderThickness = mainField ? new Thickness(0) : new Thickness(2.5);
                    textBox.Padding = NormalizePadding(textBox.Padding, 6);
                    textBox.Foreground = CreateReadableInputForeground();
                    textBox.CaretBrush = new SolidColorBrush(skin.AccentPrimary);
                    textBox.SelectionBrush = new SolidColorBrush(skin.AccentSecondary);
                }
            }

            // Same treatment as a non-main TextBox, minus the selection brush.
            var passwordBox = root as PasswordBox;
            if (passwordBox != null)
            {
                Panel.SetZIndex(passwordBox, 500);

                passwordBox.Background = new SolidColorBrush(Color.FromArgb(242, 10, 17, 24));
                passwordBox.BorderBrush = new SolidColorBrush(Color.FromArgb(255, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B));
                passwordBox.BorderThickness = new Thickness(2.5);
                passwordBox.Padding = NormalizePadding(passwordBox.Padding, 6);
                passwordBox.Foreground = CreateReadableInputForeground();
                passwordBox.CaretBrush = new SolidColorBrush(skin.AccentPrimary);
            }

            var rich = root as RichTextBox;
            if (rich != null)
            {
                Panel.SetZIndex(rich, 500);

                rich.Background = new SolidColorBrush(Color.FromArgb(242, 10, 17, 24));
                rich.BorderBrush = new SolidColorBrush(Color.FromArgb(255, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B));
                rich.BorderThickness = new Thickness(2.5);
                rich.Padding = NormalizePadding(rich.Padding, 6);
                rich.Foreground = CreateReadableInputForeground();
                rich.CaretBrush = new SolidColorBrush(skin.AccentPrimary);
            }

            // Lists go fully transparent and borderless so the skin image shows through their
            // rows' container.
            var list = root as ListBox;
            if (list != null)
            {
                list.Background = Brushes.Transparent;
                list.BorderBrush = Brushes.Transparent;
                list.BorderThickness = new Thickness(0);
                list.Padding = NormalizePadding(list.Padding, 4);
            }

            var lv = root as ListView;
            if (lv != null)
            {
                lv.Background = Brushes.Transparent;
                lv.BorderBrush = Brushes.Transparent;
                lv.BorderThickness = new Thickness(0);
                lv.Padding = NormalizePadding(lv.Padding, 4);
            }

            // Unlike the inputs, the combo border comes from CurrentUiAccentColor rather than the
            // skin passed in, and the fill is fully opaque.
            var combo = root as ComboBox;
            if (combo != null)
            {
                combo.Background = new SolidColorBrush(Color.FromArgb(255, 7, 16, 23));
                combo.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                combo.BorderThickness = new Thickness(1.5);
                combo.Padding = NormalizePadding(combo.Padding, 4);
                combo.Foreground = new SolidColorBrush(Color.FromRgb(189, 239, 255));
                PrepareComboBox(combo);
            }

            // Only Button is matched here; other ButtonBase types such as toggle buttons skip this
            // block.
            var button = root as Button;
            if (button != null)
            {
                NormalizeLoadedButton(button);
                button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                button.VerticalContentAlignment = VerticalAlignment.Center;

                // Centering reaches the text only when Content is a TextBlock itself; a TextBlock
                // nested inside another panel is not aligned here.
                var contentText = button.Content as TextBlock;
                if (contentText != null)
                {
                    contentText.TextAlignment = TextAlignment.Center;
                    contentText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    contentText.VerticalAlignment = VerticalAlignment.Center;
                }
            }

            // If reading the child count throws, the error is logged and the count treated as
            // zero. That element's descendants stay unstyled, while the caller's loop carries on
            // with its remaining siblings.
            var childCount = 0;
            try { childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); }
            catch (Exception x) { AppLogger.Error("CleanImagePackWindowTree failed while reading visual children.", x); childCount = 0; }

            for (int i = 0; i < childCount; i++)
            {
                CleanImagePackWindowTree(System.Windows.Media.VisualTreeHelper.GetChild(root, i), skin, mainRoom);
            }
        }

        /// <summary>
        /// Image packs get an image brush chosen per window. When SelectWindowImagePath returns
        /// null, empty or whitespace, the main chat image path is used instead.
        /// </summary>
        public static Brush CreateWindowBrushForWindow(Window window, RczSkinDefinition skin)
        {
            if (skin == null)
            {
                return Brushes.Transparent;
            }

            if (!skin.IsImagePack)
            {
                return CreateWindowBrush(skin);
            }

            // A null window is accepted here; SelectWindowImagePath then sees empty title and type
            // strings and returns the main chat path.
            var path = SelectWindowImagePath(window, skin);
            if (string.IsNullOrWhiteSpace(path))
            {
                path = skin.MainChatImageRelativePath;
            }

            return CreateImageBrush(path, Stretch.Fill, Color.FromRgb(3, 7, 12), Color.FromRgb(16, 3, 17));
        }

        /// <summary>
        /// Matches lower-cased title and type-name keywords in a fixed order; the first hit wins,
        /// so order decides overlaps. For example, "Create Account" also contains "account" but is
        /// caught earlier as account creation. "Audio Friend Settings" lands on settings before the
        /// friend check. "Private Chat With Sam" matches private chat, not private room. The
        /// returned path may be empty; the caller supplies the fallback.
        /// </summary>
        private static string SelectWindowImagePath(Window window, RczSkinDefinition skin)
        {
            var title = window == null ? "" : (window.Title ?? "").ToLowerInvariant();
            var typeName = window == null ? "" : window.GetType().Name.ToLowerInvariant();

            if (typeName.Contains("videoconference") || typeName.Contains("conference") || title.Contains("conference"))
            {
                return skin.ConferenceImageRelativePath;
            }

            if (title.Contains("public rooms") || title.Contains("public room"))
            {
                return skin.PublicRoomsImageRelativePath;
            }

            if (typeName.Contains("privatechatwindow") || title.Contains("private chat with"))
            {
                return skin.PrivateChatImageRelativePath;
            }

            if (title.Contains("private chat room") || title.Contains("create separate private") || title.Contains("private room"))
            {
                return skin.PrivateRoomLoginImageRelativePath;
            }

            if (title.Contains("create account") || title.Contains("account creation") || title.Contains("register"))
            {
                return skin.AccountCreationImageRelativePath;
            }

            if (title.Contains("account") || title.Contains("sign in") || title.Contains("login"))
            {
                return skin.AccountLoginImageRelativePath;
            }

            if (title.Contains("settings") || title.Contains("audio") || title.Contains("fx"))
            {
                return skin.SettingsImageRelativePath;
            }

            if (title.Contains("friend") || title.Contains("invite center"))
            {
                return skin.FriendsImageRelativePath;
            }

            return skin.MainChatImageRelativePath;
        }

        /// <summary>
        /// Image packs pick among button images by the lower-cased button name and, for Button
        /// only, the string form of its Content. The checks run in order and the first match wins.
        /// A button named "closeBtn" with content "Send" gets the purple image, because the close
        /// test runs before the send test. With no keyword match, a laid-out width above 0 and up
        /// to 90 selects the diamond image. Anything else, including a width of 0 before layout,
        /// stays cyan.
        /// </summary>
        public static Brush CreateButtonBrush(ButtonBase button, RczSkinDefinition skin)
        {
            if (skin == null)
            {
                return Brushes.Transparent;
            }

            if (!skin.IsImagePack)
            {
                return CreateButtonBrush(skin);
            }

            var name = button == null ? "" : (button.Name ?? "").ToLowerInvariant();
            var content = "";
            var b = button as Button;
            if (b != null && b.Content != null)
            {
                // Convert.ToString turns non-string content into its string form, so keywords are
                // searched in whatever that form contains.
                content = Convert.ToString(b.Content).ToLowerInvariant();
            }

            var buttonPath = skin.CyanButtonImageRelativePath;
            if (name.Contains("close") || content.Contains("close") || content.Contains("cancel") || content.Contains("leave"))
            {
                buttonPath = skin.PurpleButtonImageRelativePath;
            }
            else if (name.Contains("window") || name.Contains("minimize") || name.Contains("maximize"))
            {
                buttonPath = skin.WindowControlImageRelativePath;
            }
            else if (content.Contains("private") || content.Contains("invite") || content.Contains("friend") || content.Contains("accept"))
            {
                buttonPath = skin.PurpleCyanButtonImageRelativePath;
            }
            else if (content.Contains("join") || content.Contains("open") || content.Contains("send") || content.Contains("refresh"))
            {
                buttonPath = skin.RoundedCyanButtonImageRelativePath;
            }
            else if (button != null && button.ActualWidth > 0 && button.ActualWidth <= 90)
            {
                buttonPath = skin.DiamondButtonImageRelativePath;
            }

            // A skin that leaves the chosen image path blank falls back to the cyan path; if that
            // is blank too, it is passed on as is.
            if (string.IsNullOrWhiteSpace(buttonPath))
            {
                buttonPath = skin.CyanButtonImageRelativePath;
            }

            return CreateImageBrush(buttonPath, Stretch.Fill, Color.FromRgb(8, 13, 18), skin.AccentPrimary);
        }

        /// <summary>
        /// Returns a new left-to-right gradient for each matching skin key, compared
        /// case-insensitively. Each fixed gradient is frozen, so it cannot be modified afterwards
        /// and can be shared across threads. Keys are matched by exact equality, so "rcz-midnight"
        /// and "rcz-midnight-flat" never collide.
        /// </summary>
        public static Brush CreateCleanHeaderBrush(RczSkinDefinition skin)
        {
            if (skin == null)
            {
                return Brushes.Transparent;
            }

            if (string.Equals(skin.Key, "rcz-herbal-dream-420", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                // StartPoint (0,0) to EndPoint (1,0) in the default relative mapping runs the
                // stops horizontally across the header's full width.
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(4, 18, 6), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(8, 35, 11), 0.5));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 20, 6), 1.0));
                brush.Freeze();
                return brush;
            }

            if (string.Equals(skin.Key, "rcz-silver-bullet", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(24, 27, 31), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(42, 46, 51), 0.5));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(18, 20, 23), 1.0));
                brush.Freeze();
                return brush;
            }
            // This key and the next two use five to seven uneven stop offsets instead of the
            // three-stop 0, 0.5, 1 layout of the others.
            if (string.Equals(skin.Key, "rcz-reaper-ascendant", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(4, 5, 6), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(35, 40, 44), 0.2));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(15, 17, 19), 0.45));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(45, 11, 17), 0.67));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(12, 14, 16), 0.84));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(2, 3, 4), 1.0));
                brush.Freeze();
                return brush;
            }

            if (string.Equals(skin.Key, "rcz-neon-cathedral", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(3, 2, 5), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(16, 32, 39), 0.18));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(37, 10, 34), 0.40));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(58, 39, 13), 0.56));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(35, 8, 31), 0.72));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(8, 28, 34), 0.88));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(3, 2, 5), 1.0));
                brush.Freeze();
                return brush;
            }

            if (string.Equals(skin.Key, "rcz-imperial-luxe", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(7, 5, 6), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(43, 25, 31), 0.24));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(18, 12, 14), 0.50));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(51, 32, 39), 0.72));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 4, 5), 1.0));
                brush.Freeze();
                return brush;
            }

            if (string.Equals(skin.Key, "rcz-sunshine", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 5, 0), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(50, 42, 7), 0.20));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(22, 18, 3), 0.45));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(63, 51, 8), 0.68));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 4, 0), 1.0));
                brush.Freeze();
                return brush;
            }

            if (string.Equals(skin.Key, "rcz-sunset", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(29, 14, 5), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(67, 29, 6), 0.5));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(23, 11, 4), 1.0));
                brush.Freeze();
                return brush;
            }

            if (string.Equals(skin.Key, "rcz-midnight", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 0, 0), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(24, 26, 29), 0.5));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(2, 2, 3), 1.0));
                brush.Freeze();
                return brush;
            }

            if (string.Equals(skin.Key, "rcz-midnight-flat", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(2, 2, 3), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(18, 18, 20), 0.5));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(1, 1, 2), 1.0));
                brush.Freeze();
                return brush;
            }

            // Fallback for every other key: from the input fallback colour at alpha 252 to each
            // channel passed through Darken with 5, at angle 0, which is also horizontal. This
            // brush is not frozen, unlike the fixed ones.
            var c1 = Color.FromArgb(252, skin.InputFallbackColor.R, skin.InputFallbackColor.G, skin.InputFallbackColor.B);
            var c2 = Color.FromArgb(252, Darken(skin.InputFallbackColor.R, 5), Darken(skin.InputFallbackColor.G, 5), Darken(skin.InputFallbackColor.B, 5));
            return new LinearGradientBrush(c1, c2, 0);
        }
    }
}

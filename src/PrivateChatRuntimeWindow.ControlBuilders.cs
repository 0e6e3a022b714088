/*
 * Builds the WPF controls for the private chat window's voice panel and message input area, plus
 * helpers that load image assets and make styled buttons and text. The two Build methods create
 * nested grids, attach event handlers, and store the controls they create in fields of the partial
 * class so other members can later update text, meter widths and button state. Every image helper
 * goes through LoadPrivateAssetImage, which tries pack and relative URIs first and then searches
 * folders on disk. When nothing loads, the image helpers return null and CreateAssetPanelBrush
 * returns a solid colour brush instead. Button styles are set as resource references by key, so
 * the named styles come from the application's resources when they are resolved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    internal sealed partial class PrivateChatRuntimeWindow : PrivateChatWindow
    {
        /// <summary>
        /// Returns a grid with two rows and three columns. Row 0 holds the status text, the mic and
        /// incoming percentage texts, and the Hands Free checkbox. Row 1 holds the mic level bar,
        /// which spans all three columns. As a side effect it fills the voice-related fields; until
        /// this method runs, those fields keep whatever values they had before.
        /// </summary>
        private Grid BuildPrivateVoicePanel()
        {
            Grid voiceGrid = new Grid
            {
                Margin = new Thickness(0, 2, 0, 2),
                ClipToBounds = false
            };

            // Both row heights are fixed, so the panel is always 58 pixels tall plus its 2-pixel
            // top and bottom margins.
            voiceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            voiceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });

            // The star column gets whatever width is left after the fixed 174 and 122 columns. On
            // a 500-pixel-wide grid the status text gets 204 pixels and is cut with an ellipsis if
            // it is longer.
            voiceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            voiceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(174) });
            voiceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(122) });

            // The status text starts as "PRIVATE VOICE: OFF". It is stored in
            // privateVoiceStatusText below so it can be changed later.
            TextBlock status = new TextBlock
            {
                Text = "PRIVATE VOICE: OFF",
                Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255))),
                FontSize = 11.5,
                FontWeight = FontWeights.ExtraBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            Grid.SetRow(status, 0);
            Grid.SetColumn(status, 0);
            voiceGrid.Children.Add(status);

            // The two percentage readouts sit side by side in column 1, pushed to the right, with
            // an 8-pixel gap before the checkbox column.
            StackPanel meterPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            Grid.SetRow(meterPanel, 0);
            Grid.SetColumn(meterPanel, 1);
            voiceGrid.Children.Add(meterPanel);

            TextBlock micMeterText = new TextBlock
            {
                Text = "MIC: 0%",
                Foreground = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor),
                FontSize = 10.5,
                FontWeight = FontWeights.ExtraBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 10, 0)
            };
            meterPanel.Children.Add(micMeterText);

            TextBlock incomingMeterText = new TextBlock
            {
                Text = "IN: 0%",
                Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255))),
                FontSize = 10.5,
                FontWeight = FontWeights.ExtraBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            meterPanel.Children.Add(incomingMeterText);

            // The checkbox instance is stored in handsFreeCheckBox here and also in
            // privateHandsFreeCheckBox further down, so both fields point to the same control.
            handsFreeCheckBox = new System.Windows.Controls.CheckBox
            {
                Content = "Hands Free",
                Foreground = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = FontWeights.ExtraBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0),
                Focusable = true,
                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            handsFreeCheckBox.Click += HandsFreePrivateVoiceCheckBox_Click;
            // Z-index 330 draws the checkbox, and lets it take hit tests, above any sibling in
            // voiceGrid with a lower z-index.
            Panel.SetZIndex(handsFreeCheckBox, 330);
            Grid.SetRow(handsFreeCheckBox, 0);
            Grid.SetColumn(handsFreeCheckBox, 2);
            voiceGrid.Children.Add(handsFreeCheckBox);
            privateHandsFreeCheckBox = handsFreeCheckBox;

            // The inner grid has one star column, so the level bar stretches across the full width
            // of row 1.
            Grid meterGrid = new Grid();
            meterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(meterGrid, 1);
            Grid.SetColumnSpan(meterGrid, 3);
            voiceGrid.Children.Add(meterGrid);

            // The outer border is the 12-pixel track of the mic meter. Its rounded corners and
            // accent outline frame the fill placed inside it.
            Border meterSelectBar = new Border
            {
                Height = 12,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor),
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(110, 0, 20, 28))),
                VerticalAlignment = VerticalAlignment.Center
            };

            // The fill is left-aligned and starts with a width of 0, so the meter shows empty
            // until some code sets micMeterFill's Width.
            micMeterFill = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 0,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor)
            };

            meterSelectBar.Child = micMeterFill;
            Grid.SetColumn(meterSelectBar, 0);
            meterGrid.Children.Add(meterSelectBar);

            // Several fields share the same instances: privateMicLevelText and
            // privateVoiceLevelText both refer to micMeterText, and privateIncomingLevelText and
            // privateIncomingVoiceLevelText both refer to incomingMeterText. A write through
            // either field of a pair changes the same TextBlock.
            privateVoiceStatusText = status;
            privateMicLevelText = micMeterText;
            privateIncomingLevelText = incomingMeterText;
            privateVoiceLevelText = micMeterText;
            privateIncomingVoiceLevelText = incomingMeterText;
            privateVoiceLevelBar = meterSelectBar;
            privateVoiceLevelFill = micMeterFill;
            // The panel has no voice button, so privateVoiceButton is set to null. Code that reads
            // it must allow for null.
            privateVoiceButton = null;

            // The push-to-talk checkbox is created collapsed and is not added to voiceGrid or any
            // other parent here. Only its Click handler is attached.
            pushToTalkCheckBox = new System.Windows.Controls.CheckBox
            {
                Content = "Push To Talk",
                Foreground = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary),
                Focusable = true,
                IsHitTestVisible = true,
                Visibility = Visibility.Collapsed
            };

            pushToTalkCheckBox.Click += PushToTalkPrivateCheckBox_Click;

            return voiceGrid;
        }

        /// <summary>
        /// Builds the row under the message box: a hint on the left, a 5-pixel spacer, and the SEND
        /// button in an 82-pixel column. It also assigns the sendButton field.
        /// </summary>
        private Grid CreateCompactInputRow()
        {
            Grid row = new Grid
            {
                Margin = new Thickness(0, 4, 0, 0),
                ClipToBounds = false
            };

            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });

            TextBlock hint = new TextBlock
            {
                Text = "Enter to send",
                Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(142, 220, 232))),
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0)
            };

            Grid.SetColumn(hint, 0);
            row.Children.Add(hint);

            sendButton = CreateElitePrivateButton(
                "SEND",
                RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255)),
                10);

            // Width 82 matches the third column exactly. MinWidth 74 is a lower bound in case the
            // width is changed later.
            sendButton.Height = 26;
            sendButton.Width = 82;
            sendButton.MinWidth = 74;
            sendButton.Padding = new Thickness(4, 0, 4, 0);
            sendButton.Margin = new Thickness(0);
            sendButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            sendButton.VerticalAlignment = VerticalAlignment.Center;
            sendButton.IsHitTestVisible = true;
            sendButton.Focusable = true;
            sendButton.Click += SendButton_Click;

            Grid.SetColumn(sendButton, 2);
            row.Children.Add(sendButton);

            return row;
        }

        /// <summary>
        /// Returns a grid with three fixed rows of 14, 40 and 30 pixels. They hold the MESSAGE
        /// label, the bordered text box, and the hint and SEND row. It also creates the
        /// push-to-talk overlay and the toolbar buttons from EMOJI to BLOCK. Those buttons get
        /// their handlers and are stored in fields, but are not added to inputGrid here.
        /// </summary>
        private Grid BuildPrivateInputArea()
        {
            Grid inputGrid = new Grid
            {
                Margin = new Thickness(8, 3, 8, 6),
                ClipToBounds = false
            };

            // Z-index 220 keeps the input area above lower-z siblings wherever the caller places
            // this grid.
            Panel.SetZIndex(inputGrid, 220);

            inputGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            inputGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            inputGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });

            TextBlock messageLabel = CreatePrivateTinyLabel("MESSAGE");
            messageLabel.FontSize = 9;
            messageLabel.Margin = new Thickness(2, 0, 0, 1);
            messageLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(messageLabel, 0);
            inputGrid.Children.Add(messageLabel);

            // The canvas is only 1 pixel tall and does not clip. Children with negative offsets
            // are therefore drawn above it, outside row 0, without taking up layout space.
            Canvas talkOverlayHost = new Canvas
            {
                Height = 1,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = true,
                ClipToBounds = false
            };

            // Z-index 500 puts the overlay, and the push-to-talk button inside it, above the
            // MESSAGE label that shares row 0.
            Panel.SetZIndex(talkOverlayHost, 500);
            Grid.SetRow(talkOverlayHost, 0);
            inputGrid.Children.Add(talkOverlayHost);

            privatePushToTalkButton = CreateElitePrivateButton(
                "PUSH TO TALK",
                RczSkinManager.CurrentUiAccentColor,
                9);

            privatePushToTalkButton.Width = 112;
            privatePushToTalkButton.Height = 24;
            privatePushToTalkButton.Padding = new Thickness(4, 0, 4, 0);
            privatePushToTalkButton.Margin = new Thickness(0);
            privatePushToTalkButton.IsHitTestVisible = true;
            privatePushToTalkButton.Focusable = true;
            privatePushToTalkButton.ToolTip = "Hold to talk in private voice";
            // The Preview events tunnel, so the handlers see a press and a release before the
            // button's own mouse handling. MouseLeave is wired as well, so the handler also runs
            // when the pointer leaves the button.
            privatePushToTalkButton.PreviewMouseDown += PrivatePushToTalkButton_PreviewMouseDown;
            privatePushToTalkButton.PreviewMouseUp += PrivatePushToTalkButton_PreviewMouseUp;
            privatePushToTalkButton.MouseLeave += PrivatePushToTalkButton_MouseLeave;

            // Right 0 and Top -18 pin the 24-pixel button to the right edge, 18 pixels above the
            // canvas. It overlaps the label row and the area above the input grid.
            Canvas.SetRight(privatePushToTalkButton, 0);
            Canvas.SetTop(privatePushToTalkButton, -18);
            talkOverlayHost.Children.Add(privatePushToTalkButton);

            Border messageBorder = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor),
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(226, 4, 14, 22))),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0),
                Effect = CreatePrivateEliteGlow(
                    RczSkinManager.CurrentUiAccentColor,
                    8,
                    0.22)
            };

            // AcceptsReturn is false, so Enter does not add a new line. The key reaches
            // MessageBox_KeyDown instead, which matches the "Enter to send" hint. Wrapped text is
            // limited by the 40-pixel row.
            messageBox = new TextBox
            {
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(240, 252, 255)),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CaretBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor),
                SelectionBrush = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(190)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalContentAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = false,
                MinHeight = 22,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                IsHitTestVisible = true,
                Focusable = true
            };

            messageBox.KeyDown += MessageBox_KeyDown;

            messageBorder.Child = messageBox;
            Grid.SetRow(messageBorder, 1);
            inputGrid.Children.Add(messageBorder);

            // CreateCompactInputRow also assigns sendButton, so that field is set once this line
            // has run.
            Grid actionGrid = CreateCompactInputRow();

            Grid.SetRow(actionGrid, 2);
            inputGrid.Children.Add(actionGrid);

            emojiButton = CreateElitePrivateButton(
                "EMOJI",
                RczSkinManager.CurrentUiAccentColor,
                10);

            emojiButton.Click += (s, e) => ShowPrivateEmojiPalette();

            privateImageButton = CreateElitePrivateButton(
                "IMAGE",
                RczSkinManager.CurrentUiAccentColor,
                10);

            privateImageButton.Click += PrivateImageButton_Click;

            privateFileButton = CreateElitePrivateButton(
                "FILE",
                RczSkinManager.CurrentUiAccentColor,
                10);

            privateFileButton.Click += PrivateFileButton_Click;

            saveLogButton = CreateElitePrivateButton(
                "SAVE",
                RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255)),
                10);

            saveLogButton.Click += SaveLogButton_Click;

            muteButton = CreateElitePrivateButton(
                "MUTE",
                RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255)),
                10);

            muteButton.Click += MuteButton_Click;

            clearButton = CreateElitePrivateButton(
                "CLEAR",
                RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255)),
                10);

            // The order matters here. The document is cleared first, so the "[SYSTEM]" notice
            // added last is the only block left in the view.
            clearButton.Click += (s, e) =>
            {
                chatBox.Document.Blocks.Clear();
                ClearPrivateMessageAvatarReferences();
                AddMessage("[SYSTEM] Chat view cleared.");
            };

            screenshotButton = CreateElitePrivateButton(
                "SHOT",
                RczSkinManager.CurrentUiAccentColor,
                10);

            // SHOT only posts an instruction message. It captures nothing itself.
            screenshotButton.Click += (s, e) =>
                AddMessage("[SYSTEM] Screenshot tool ready. Use Windows Snipping Tool, then send it with IMAGE.");

            nudgeButton = CreateElitePrivateButton(
                "NUDGE",
                RczSkinManager.CurrentUiAccentColor,
                10);

            // The handler is an async lambda, so the click returns to the UI thread while
            // SendSpecialMessageAsync is still running.
            nudgeButton.Click += async (s, e) => await SendSpecialMessageAsync("[NUDGE]");

            inviteButton = CreateElitePrivateButton(
                "INVITE",
                RczSkinManager.CurrentUiAccentColor,
                10);

            inviteButton.Click += (s, e) => RequestPrivateSessionInvite();

            blockButton = CreateElitePrivateButton(
                "BLOCK",
                RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255)),
                10);

            blockButton.Click += BlockButton_Click;

            return inputGrid;
        }

        private BitmapImage LoadPrivateAssetImage(string relativePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    return null;
                }

                string normalized = relativePath.Replace('\\', '/').TrimStart('/');
                string[] packCandidates = new string[]
                {
                    "pack://application:,,,/" + normalized,
                    "/" + normalized,
                    normalized
                };

                for (int i = 0; i < packCandidates.Length; i++)
                {
                    try
                    {
                        Uri uri;

                        // Only the pack form is an absolute URI. The other two are built as
                        // relative URIs.
                        if (packCandidates[i].StartsWith(
                            "pack://",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            uri = new Uri(packCandidates[i], UriKind.Absolute);
                        }
                        else
                        {
                            uri = new Uri(packCandidates[i], UriKind.Relative);
                        }

                        BitmapImage packImage = new BitmapImage();
                        packImage.BeginInit();
                        // OnLoad decodes the whole image during EndInit. A bad or missing resource
                        // therefore throws inside this try, and no stream stays open afterwards.
                        packImage.CacheOption = BitmapCacheOption.OnLoad;
                        packImage.UriSource = uri;
                        packImage.EndInit();

                        // The first candidate with a nonzero pixel width or height is returned, so
                        // later candidates are not tried.
                        if (packImage.PixelWidth > 0 || packImage.PixelHeight > 0)
                        {
                            return packImage;
                        }
                    }
                    catch (Exception ex)
                    {AppLogger.Error("LoadPrivateAssetImage failed.", ex);
                    }
                }

                // The disk fallback turns the normalised path back into the platform's separator
                // and tries it against a list of root folders, in order.
                string diskRelative = normalized.Replace('/', System.IO.Path.DirectorySeparatorChar);
                System.Collections.Generic.List<string> roots = new System.Collections.Generic.List<string>();
                roots.Add(System.AppDomain.CurrentDomain.BaseDirectory);
                roots.Add(System.Environment.CurrentDirectory);

                System.IO.DirectoryInfo cursor = new System.IO.DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);

                // Adds the base directory itself and then up to 7 parents, stopping early at the
                // drive root. For C:\app\bin\Debug\ this adds Debug, bin, app and C:\. Because the
                // base directory is already first in the list, it is checked twice; the repeat
                // only costs an extra File.Exists call.
                for (int i = 0; i < 8 && cursor != null; i++)
                {
                    roots.Add(cursor.FullName);
                    cursor = cursor.Parent;
                }

                for (int i = 0; i < roots.Count; i++)
                {
                    try
                    {
                        string fullPath = System.IO.Path.Combine(roots[i], diskRelative);

                        // Roots where the file does not exist are skipped without creating a
                        // bitmap.
                        if (!System.IO.File.Exists(fullPath))
                        {
                            continue;
                        }

                        BitmapImage diskImage = new BitmapImage();
                        diskImage.BeginInit();
                        diskImage.CacheOption = BitmapCacheOption.OnLoad;
                        diskImage.UriSource = new Uri(fullPath, UriKind.Absolute);
                        diskImage.EndInit();

                        if (diskImage.PixelWidth > 0 || diskImage.PixelHeight > 0)
                        {
                            return diskImage;
                        }
                    }
                    catch (Exception ex)
                    {AppLogger.Error("LoadPrivateAssetImage failed.", ex);
                    }
                }
            }
            catch (Exception ex)
            {AppLogger.Error("LoadPrivateAssetImage failed.", ex);
            }

            return null;
        }

        /// <summary>
        /// Wraps the loaded image in an ImageBrush. Stretch.Fill scales it to the painted area and
        /// ignores its aspect ratio. Returns null if the image did not load or the brush could not
        /// be built.
        /// </summary>
        private Brush CreateAssetBrush(string relativePath)
        {
            try
            {
                BitmapImage image = LoadPrivateAssetImage(relativePath);

                if (image == null)
                {
                    return null;
                }

                ImageBrush brush = new ImageBrush(image);
                brush.Stretch = Stretch.Fill;
                return brush;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateAssetBrush failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Uses the asset brush when one loads. Otherwise it returns a new solid brush of
        /// fallbackColor, so the result is never null.
        /// </summary>
        private Brush CreateAssetPanelBrush(string relativePath, Color fallbackColor)
        {
            Brush image = CreateAssetBrush(relativePath);

            if (image != null)
            {
                return image;
            }

            return new SolidColorBrush(fallbackColor);
        }

        /// <summary>
        /// Returns an Image that fills its slot, with the given opacity, or null if the asset does
        /// not load. Because it does not take hit tests, clicks pass through to the elements
        /// beneath it.
        /// </summary>
        private Image CreateSkinImage(string relativePath, double opacity)
        {
            try
            {
                BitmapImage image = LoadPrivateAssetImage(relativePath);

                if (image == null)
                {
                    return null;
                }

                Image element = new Image();
                element.Source = image;
                element.Stretch = Stretch.Fill;
                element.Opacity = opacity;
                element.IsHitTestVisible = false;
                return element;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateSkinImage failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Makes a square image, width by width, centred in its parent. Stretch.Uniform keeps the
        /// asset's aspect ratio inside that square. Returns null if the asset does not load.
        /// </summary>
        private Image CreateCenteredWatermark(string relativePath, double width, double opacity)
        {
            try
            {
                BitmapImage image = LoadPrivateAssetImage(relativePath);

                if (image == null)
                {
                    return null;
                }

                Image element = new Image();
                element.Source = image;
                element.Stretch = Stretch.Uniform;
                element.Width = width;
                element.Height = width;
                element.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                element.VerticalAlignment = VerticalAlignment.Center;
                element.Opacity = opacity;
                element.IsHitTestVisible = false;
                return element;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateCenteredWatermark failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Like the watermark, but with separate width and height and no horizontal alignment. It
        /// is vertically centred for inline use, ignores hit tests, and returns null when the asset
        /// does not load.
        /// </summary>
        private Image CreateInlineBadgeImage(string relativePath, double width, double height, double opacity)
        {
            try
            {
                BitmapImage image = LoadPrivateAssetImage(relativePath);

                if (image == null)
                {
                    return null;
                }

                Image element = new Image();
                element.Source = image;
                element.Width = width;
                element.Height = height;
                element.Stretch = Stretch.Uniform;
                element.VerticalAlignment = VerticalAlignment.Center;
                element.Opacity = opacity;
                element.IsHitTestVisible = false;
                return element;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateInlineBadgeImage failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// The button style is chosen by exact ordinal comparison with "×". Only that text gets the
        /// close-button style; every other text gets the control-button style.
        /// </summary>
        private Button CreateMiniHeaderButton(string text, Color glowColor)
        {
            Button button = new Button();
            button.Content = text;

            button.Width = 30;
            button.Height = 26;
            button.Margin = new Thickness(8, 0, 0, 0);
            button.FontSize = 18;
            button.FontWeight = FontWeights.Bold;
            button.Cursor = Cursors.Hand;

            button.SetResourceReference(
                Button.StyleProperty,
                string.Equals(text, "×", StringComparison.Ordinal)
                    ? "RczWindowCloseButtonStyle"
                    : "RczWindowControlButtonStyle");

            // The identity ScaleTransform around the centre gives the button a transform whose
            // ScaleX and ScaleY can be changed later without shifting the button's position.
            button.RenderTransformOrigin = new Point(0.5, 0.5);
            button.RenderTransform = new ScaleTransform(1.0, 1.0);

            WireButtonGlow(button, glowColor);
            return button;
        }

        /// <summary>
        /// Sets the height from the button text and the style from glowColor, then calls
        /// WireButtonGlow.
        /// </summary>
        private Button CreateCyberButton(string text, Color glowColor, int fontSize)
        {
            Button button = new Button();
            button.Content = text;

            // Buttons whose text contains VOICE or TALK, in any case, get
            // a height of 32. All others are 25 high.
            button.Height = text.IndexOf("VOICE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            text.IndexOf("TALK", StringComparison.OrdinalIgnoreCase) >= 0
                ? 32
                : 25;

            button.Margin = new Thickness(7, 0, 7, 0);
            button.Padding = new Thickness(8, 2, 8, 2);
            button.FontWeight = FontWeights.Bold;
            button.FontSize = fontSize;
            button.Cursor = Cursors.Hand;

            // The danger style needs red above 220 and blue above 100. Colour (255, 80, 120) gets
            // RczDangerButtonStyle. The accent blue (120, 190, 255) fails the red test and gets
            // RczPrimaryButtonStyle.
            button.SetResourceReference(
                Button.StyleProperty,
                glowColor.R > 220 && glowColor.B > 100
                    ? "RczDangerButtonStyle"
                    : "RczPrimaryButtonStyle");

            button.RenderTransformOrigin = new Point(0.5, 0.5);
            button.RenderTransform = new ScaleTransform(1.0, 1.0);

            WireButtonGlow(button, glowColor);
            return button;
        }

        /// <summary>
        /// Sets a non-null button to full opacity. A null button is ignored.
        /// </summary>
        private void WireButtonGlow(Button button, Color glowColor)
        {
            if (button != null)
            {
                button.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Makes a bold 11-point, right-aligned, vertically centred TextBlock in a solid brush of
        /// the given colour.
        /// </summary>
        private TextBlock CreateVoiceText(string text, Color color)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = text;
            textBlock.Foreground = new SolidColorBrush(color);
            textBlock.FontWeight = FontWeights.Bold;
            textBlock.FontSize = 11;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            return textBlock;
        }
    }
}

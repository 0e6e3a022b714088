/*
 * Builds the private chat window's interface in code and routes its tool actions. The header has a
 * title card with the target user's name, a TOOLS button that opens a skinned context menu, a
 * PRIVATE CALL button, and minimize and close buttons. The chat area holds a read-only transcript
 * box with a custom vertical scrollbar, plus a voice panel row. RunPrivateActionMenu maps action
 * strings to existing click handlers and helpers. The chatBox field is assigned in
 * BuildPrivateChatArea and read by the Clear Chat action and the wiring check, so the chat area
 * must be built first or those paths see null. FixPrivateInteractiveLayers only reaches controls
 * already in the visual tree, so it is meant to run after the layout exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    internal sealed partial class PrivateChatRuntimeWindow : PrivateChatWindow
    {
        /// <summary>
        /// Builds the TOOLS button with its own context menu. A WPF ContextMenu normally opens on
        /// right-click, so the Click handler below opens it on left-click as well.
        /// </summary>
        private Button CreatePrivateToolsMenuButton()
        {
            // CreateElitePrivateButton sets height 30 and a 4/6 margin. The size and margin lines
            // that follow override those defaults.
            Button toolsButton = CreateElitePrivateButton("TOOLS ▾", RczSkinManager.CurrentUiAccentColor, 12);
            toolsButton.Width = 82;
            toolsButton.Height = 28;
            toolsButton.Margin = new Thickness(8, 0, 8, 0);
            toolsButton.ToolTip = "Private chat tools";
            toolsButton.IsHitTestVisible = true;
            toolsButton.Focusable = true;
            // Z-index 300 is the same value FixPrivateInteractiveLayers gives interactive
            // controls. That keeps the button above the effects canvas, which sits at 0. Z-index
            // only orders siblings within the same Panel.
            Panel.SetZIndex(toolsButton, 300);

            ContextMenu menu = new ContextMenu();
            // The skin is applied first, so the explicit background, border and foreground brushes
            // below win. If this call moved after them, the skin could replace those brushes.
            ApplyCurrentSkinToContextMenu(menu);
            menu.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(10, 30, 40)));
            menu.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
            menu.BorderThickness = new Thickness(1);
            menu.Foreground = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary);
            menu.FontFamily = new FontFamily("Segoe UI");
            menu.FontSize = 12;
            menu.FontWeight = FontWeights.ExtraBold;
            menu.PlacementTarget = toolsButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            // Putting system colour keys in the menu's resources overrides the default item text
            // and hover highlight colours. Without them, menu items would use the operating system
            // theme instead of the skin.
            menu.Resources[SystemColors.MenuTextBrushKey] = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary);
            menu.Resources[SystemColors.ControlTextBrushKey] = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary);
            menu.Resources[SystemColors.HighlightBrushKey] = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
            menu.Resources[SystemColors.HighlightTextBrushKey] = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(2, 8, 13)));

            // These strings match the exact values RunPrivateActionMenu compares against. An item
            // whose text is not listed there does nothing when chosen.
            menu.Items.Add(CreatePrivateActionMenuItem("Emoji", "Emoji"));
            menu.Items.Add(CreatePrivateActionMenuItem("Share Image", "Share Image"));
            menu.Items.Add(CreatePrivateActionMenuItem("Share File", "Share File"));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreatePrivateActionMenuItem("Private Voice", "Private Voice"));
            menu.Items.Add(CreatePrivateActionMenuItem("Open Cam", "Open Cam"));
            menu.Items.Add(CreatePrivateActionMenuItem("Save Log", "Save Log"));
            menu.Items.Add(CreatePrivateActionMenuItem("Clear Chat", "Clear Chat"));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreatePrivateActionMenuItem("Nudge", "Nudge"));
            menu.Items.Add(CreatePrivateActionMenuItem("Invite", "Invite"));
            menu.Items.Add(CreatePrivateActionMenuItem("Mute Toggle", "Mute Toggle"));
            menu.Items.Add(CreatePrivateActionMenuItem("Block Toggle", "Block Toggle"));

            // Assigning ContextMenu keeps right-click opening working. The Click handler adds the
            // left-click path.
            toolsButton.ContextMenu = menu;
            toolsButton.Click += (b, e) =>
            {
                try
                {
                    // The button takes keyboard focus before the menu opens. PlacementTarget is
                    // set again on each click so the menu always anchors directly below this
                    // button. Failures are only logged.
                    toolsButton.Focus();
                    Keyboard.Focus(toolsButton);
                    menu.PlacementTarget = toolsButton;
                    menu.IsOpen = true;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("CreatePrivateToolsMenuButton failed.", ex);
                }
            };

            return toolsButton;
        }

        /// <summary>
        /// Checks that eight control fields are non-null. It only reports a missing control as a
        /// system line in the transcript and never throws; any exception is logged.
        /// </summary>
        private void DebugPrivateActionWiring()
        {
            try
            {
                bool ready =
                    sendButton != null &&
                    messageBox != null &&
                    chatBox != null &&
                    privateImageButton != null &&
                    privateFileButton != null &&
                    saveLogButton != null &&
                    muteButton != null &&
                    blockButton != null;

                if (!ready)
                {
                    AddMessage("[SYSTEM] Private chat wiring check: one or more controls were not initialized.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("DebugPrivateActionWiring failed.", ex);
            }
        }

        /// <summary>
        /// Lowers the effects canvas to z-index 0 and turns off its hit testing so it cannot
        /// swallow clicks. It then walks every ComboBox, Button and CheckBox currently in the
        /// visual tree and forces them hit-testable, focusable and to z-index 300. Controls added
        /// after this call are not touched.
        /// </summary>
        private void FixPrivateInteractiveLayers()
        {
            try
            {
                if (privateEffectsCanvas != null)
                {
                    privateEffectsCanvas.IsHitTestVisible = false;
                    Panel.SetZIndex(privateEffectsCanvas, 0);
                }

                foreach (ComboBox combo in this.FindVisualChildren<ComboBox>(this))
                {
                    combo.IsHitTestVisible = true;
                    combo.Focusable = true;
                    combo.IsTabStop = true;
                    // Each control gets a new brush built from the current skin. A later skin
                    // change is not picked up until this method runs again.
                    combo.Foreground = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary);
                    Panel.SetZIndex(combo, 300);
                }

                foreach (Button btn in this.FindVisualChildren<Button>(this))
                {
                    btn.IsHitTestVisible = true;
                    btn.Focusable = true;
                    Panel.SetZIndex(btn, 300);
                }

                foreach (CheckBox check in this.FindVisualChildren<CheckBox>(this))
                {
                    check.IsHitTestVisible = true;
                    check.Focusable = true;
                    check.Foreground = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary);
                    Panel.SetZIndex(check, 300);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("FixPrivateInteractiveLayers failed.", ex);
            }
        }

        /// <summary>
        /// Wraps CreateCyberButton and then fixes the height to 30, adds horizontal margin and
        /// padding, and sets a Segoe UI ExtraBold font, so header buttons share one look.
        /// </summary>
        private Button CreateElitePrivateButton(string text, Color accent, int fontSize = 12)
        {
            Button b = CreateCyberButton(text, accent, fontSize);
            b.Height = 30;
            b.Margin = new Thickness(4, 0, 4, 0);
            b.Padding = new Thickness(6, 0, 6, 0);
            b.FontFamily = new FontFamily("Segoe UI");
            b.FontWeight = FontWeights.ExtraBold;
            return b;
        }
        private void ShowPrivateEmojiPalette()
        {
            try
            {
                // Returns silently when the window is closed, a message is being sent, or there is
                // no message box to insert into.
                if (privateWindowClosed || privateMessageSendInProgress || messageBox == null) return;
                Services.Chat.EmojiPaletteService.Show(this, messageBox);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Opening private emoji palette failed.", ex);
                AddMessage("[SYSTEM] Emoji picker could not be opened.");
            }
        }

        private void OpenPrivateCameraSuite()
        {
            try
            {
                // The delegate is copied to a local before the null check. If a subscriber is
                // removed between the check and the call, the call still uses the copy and cannot
                // hit a null reference.
                Action<string> handler = PrivateCameraRequested;
                if (handler == null)
                {
                    // With no subscriber, the user sees an error and a warning naming the target
                    // user is logged. No camera is opened.
                    Services.ActionFeedbackService.Error(this, "Camera is not attached to the active RCZ session. Reopen Private Chat and try again.");
                    AppLogger.Warn("Private camera requested without a MainWindow camera callback for " + targetUser + ".");
                    return;
                }

                handler(targetUser);
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenPrivateCameraSuite failed.", ex);
                Services.ActionFeedbackService.Error(this, "Camera/private call could not be opened.");
            }
        }



        /// <summary>
        /// Dispatches a tools action by exact string match. Null, whitespace and "Quick Actions"
        /// return at once, and unknown strings fall through with no effect. Button handlers are
        /// called with this window as sender and a fresh RoutedEventArgs, so they run as if their
        /// buttons were clicked.
        /// </summary>
        private void RunPrivateActionMenu(string action)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(action) || action == "Quick Actions") return;

                if (action == "Emoji")
                {
                    ShowPrivateEmojiPalette();
                }
                else if (action == "Share Image")
                {
                    PrivateImageButton_Click(this, new RoutedEventArgs());
                }
                else if (action == "Share File")
                {
                    PrivateFileButton_Click(this, new RoutedEventArgs());
                }
                else if (action == "Save Log")
                {
                    SaveLogButton_Click(this, new RoutedEventArgs());
                }
                else if (action == "Clear Chat")
                {
                    // Clear Chat does nothing if the transcript has not been built yet.
                    if (chatBox != null)
                    {
                        // Clears only the local view: the document blocks first, then the avatar
                        // references kept for those messages. After that, one system line is
                        // added, so the transcript is never left empty.
                        chatBox.Document.Blocks.Clear();
                        ClearPrivateMessageAvatarReferences();
                        AddMessage("[SYSTEM] Chat view cleared.");
                    }
                }
                else if (action == "Mute Toggle")
                {
                    MuteButton_Click(this, new RoutedEventArgs());
                }
                else if (action == "Block Toggle")
                {
                    BlockButton_Click(this, new RoutedEventArgs());
                }
                else if (action == "Nudge")
                {
                    // The returned result is not awaited, so this catch only sees exceptions
                    // thrown before the call returns.
                    SendSpecialMessageAsync("[NUDGE]");
                }
                else if (action == "Invite")
                {
                    RequestPrivateSessionInvite();
                }
                else if (action == "Private Voice")
                {
                    PrivateVoiceButton_Click(this, new RoutedEventArgs());
                }
                else if (action == "Open Cam")
                {
                    OpenPrivateCameraSuite();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("RunPrivateActionMenu failed.", ex);
                // The raw exception message is shown to the user in the transcript, in addition to
                // being logged.
                AddMessage("[SYSTEM] Action failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses the scrollbar style from a XAML string at runtime. It returns null if parsing
        /// fails, and the caller only applies a non-null style.
        /// </summary>
        private Style CreateModernPrivateScrollBarStyle()
        {
            try
            {
                // The template draws only a vertical bar: a 4-wide track line with an 8-wide
                // thumb. IsDirectionReversed keeps the minimum at the top, as vertical scrollbars
                // expect. The transparent repeat buttons still page up and down when clicked.
                // DynamicResource brushes follow later changes to RczBorder and RczAccentPrimary.
                string xaml = @"
    <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
           xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
           TargetType='{x:Type ScrollBar}'>
        <Setter Property='Width' Value='10'/>
        <Setter Property='MinWidth' Value='10'/>
        <Setter Property='Background' Value='Transparent'/>
        <Setter Property='Template'>
    <Setter.Value>
        <ControlTemplate TargetType='{x:Type ScrollBar}'>
            <Grid Background='Transparent'>
                <Border Width='4' HorizontalAlignment='Center' CornerRadius='2' Background='{DynamicResource RczBorder}' Opacity='0.55'/>
                <Track x:Name='PART_Track' IsDirectionReversed='True'>
                    <Track.DecreaseRepeatButton>
                        <RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0' Focusable='False'/>
                    </Track.DecreaseRepeatButton>
                    <Track.Thumb>
                        <Thumb>
                            <Thumb.Template>
                                <ControlTemplate TargetType='{x:Type Thumb}'>
                                    <Border Width='8' HorizontalAlignment='Center' CornerRadius='4' Background='{DynamicResource RczAccentPrimary}' Opacity='0.88'/>
                                </ControlTemplate>
                            </Thumb.Template>
                        </Thumb>
                    </Track.Thumb>
                    <Track.IncreaseRepeatButton>
                        <RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0' Focusable='False'/>
                    </Track.IncreaseRepeatButton>
                </Track>
            </Grid>
        </ControlTemplate>
    </Setter.Value>
        </Setter>
    </Style>";
                return (Style)System.Windows.Markup.XamlReader.Parse(xaml);
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreateModernPrivateScrollBarStyle failed.", ex);
                return null;
            }
        }


        /// <summary>
        /// Lays out the header as a four-column grid. Column 0 stretches for the title card, and
        /// columns 1 to 3 size to the tools button, the call button and the window buttons.
        /// </summary>
        private Grid BuildPrivateHeader()
        {
            Grid activeHeader = new Grid();
            activeHeader.Margin = new Thickness(10, 6, 10, 2);
            activeHeader.MouseLeftButtonDown += PrivateHeader_MouseLeftButtonDown;
            // Z-index 260 places the header above ordinary content, while its buttons still get
            // 300 from FixPrivateInteractiveLayers.
            Panel.SetZIndex(activeHeader, 260);
            activeHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            activeHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            activeHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            activeHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border titlePanel = new Border();
            titlePanel.CornerRadius = new CornerRadius(10);
            titlePanel.BorderThickness = new Thickness(1);
            titlePanel.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
            titlePanel.Background = CreatePrivateElitePanelBrush();
            titlePanel.Padding = new Thickness(8, 4, 8, 4);
            titlePanel.Effect = CreatePrivateEliteGlow(RczSkinManager.CurrentUiAccentColor, 10, 0.30);

            // Real RCZ header: a soft round logo sits beside PRIVATE CHAT.
            Grid titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border logoPanel = new Border();
            logoPanel.Width = 28;
            logoPanel.Height = 28;
            logoPanel.CornerRadius = new CornerRadius(14);
            logoPanel.BorderThickness = new Thickness(1);
            logoPanel.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
            // Alpha 115 of 255 makes the round logo background roughly 45% opaque over the title
            // card.
            logoPanel.Background = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(115));
            logoPanel.Effect = CreatePrivateEliteGlow(RczSkinManager.CurrentUiAccentColor, 9, 0.52);
            TextBlock logoText = new TextBlock();
            logoText.Text = "☠";
            logoText.FontSize = 14;
            logoText.FontWeight = FontWeights.ExtraBold;
            logoText.Foreground = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary);
            logoText.HorizontalAlignment = HorizontalAlignment.Center;
            logoText.VerticalAlignment = VerticalAlignment.Center;
            logoPanel.Child = logoText;
            Grid.SetColumn(logoPanel, 0);
            titleRow.Children.Add(logoPanel);

            StackPanel titleStack = new StackPanel();
            titleStack.Margin = new Thickness(8, 0, 6, 0);
            TextBlock title = new TextBlock();
            title.Text = "PRIVATE CHAT";
            title.Foreground = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
            title.FontSize = 14;
            title.FontWeight = FontWeights.ExtraBold;
            title.Effect = CreatePrivateEliteGlow(RczSkinManager.CurrentUiAccentColor, 7, 0.48);
            titleStack.Children.Add(title);
            TextBlock target = new TextBlock();
            // targetUser must be non-null here. This method has no try block, so a null name would
            // abort building the header.
            target.Text = targetUser.ToUpperInvariant();
            target.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(212, 248, 255)));
            target.FontSize = 9.5;
            target.FontWeight = FontWeights.Bold;
            // Long user names are cut with an ellipsis instead of widening the title column.
            target.TextTrimming = TextTrimming.CharacterEllipsis;
            titleStack.Children.Add(target);
            Grid.SetColumn(titleStack, 1);
            titleRow.Children.Add(titleStack);
            titlePanel.Child = titleRow;

            Grid.SetColumn(titlePanel, 0);
            activeHeader.Children.Add(titlePanel);

            Button toolsButton = CreatePrivateToolsMenuButton();
            // The width and height repeat the values already set inside
            // CreatePrivateToolsMenuButton. Only the margin really changes, from 8,0,8,0 to
            // 6,0,4,0.
            toolsButton.Width = 82;
            toolsButton.Height = 28;
            toolsButton.Margin = new Thickness(6, 0, 4, 0);
            Grid.SetColumn(toolsButton, 1);
            activeHeader.Children.Add(toolsButton);

            Button privateCallButton = CreateElitePrivateButton("PRIVATE CALL", RczSkinManager.CurrentUiAccentColor, 9);
            privateCallButton.Width = 108;
            privateCallButton.Height = 28;
            privateCallButton.Margin = new Thickness(2, 0, 4, 0);
            privateCallButton.ToolTip = "Open private voice, camera, screen share, messages, and group invites";
            // PRIVATE CALL takes the same path as the Open Cam menu action, so both depend on a
            // camera subscriber being attached.
            privateCallButton.Click += (b, e) => OpenPrivateCameraSuite();
            Grid.SetColumn(privateCallButton, 2);
            activeHeader.Children.Add(privateCallButton);

            StackPanel buttons = new StackPanel();
            buttons.Orientation = Orientation.Horizontal;
            buttons.VerticalAlignment = VerticalAlignment.Top;
            buttons.Margin = new Thickness(2, 0, 0, 0);
            Grid.SetColumn(buttons, 3);

            Button minimizeButton = CreateMiniHeaderButton("−", RczSkinManager.CurrentUiAccentColor);
            minimizeButton.Width = 28;
            minimizeButton.Height = 28;
            minimizeButton.ToolTip = "Minimize";
            minimizeButton.Click += (b, e) => WindowState = WindowState.Minimized;
            buttons.Children.Add(minimizeButton);

            // The close button uses a fixed red-pink accent instead of the skin accent, so it
            // stays distinct in every skin.
            Button closeButton = CreateMiniHeaderButton("×", Color.FromRgb(255, 75, 120));
            closeButton.Width = 28;
            closeButton.Height = 28;
            closeButton.ToolTip = "Close";
            closeButton.Click += (b, e) => Close();
            buttons.Children.Add(closeButton);

            activeHeader.Children.Add(buttons);


            return activeHeader;
        }

        /// <summary>
        /// Splits the area into a stretching transcript row and a fixed 72-pixel row for the voice
        /// panel. ClipToBounds stops glow effects from spilling over neighbouring content.
        /// </summary>
        private Grid BuildPrivateChatArea()
        {
            Grid area = new Grid();
            area.ClipToBounds = true;
            area.Margin = new Thickness(10, 2, 10, 0);
            area.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            area.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });

            Border chatPanel = new Border();
            chatPanel.CornerRadius = new CornerRadius(16);
            chatPanel.BorderThickness = new Thickness(1);
            chatPanel.BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 180, 220)));
            chatPanel.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(178, 2, 10, 16)));
            chatPanel.Padding = new Thickness(8);
            chatPanel.Effect = CreatePrivateEliteGlow(RczSkinManager.CurrentUiAccentColor, 16, 0.28);
            Grid.SetRow(chatPanel, 0);

            Grid chatHost = new Grid();

            // Assigns the shared chatBox field that other methods read. Calling this method again
            // replaces the field with a new, empty transcript.
            chatBox = new Emoji.Wpf.RichTextBox();
            chatBox.IsReadOnly = true;
            chatBox.IsDocumentEnabled = true;
            // Passing true registers the handler for events already marked handled. It therefore
            // still runs when the read-only RichTextBox consumes the mouse-down for text
            // selection.
            chatBox.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(PrivateChatTranscript_PreviewMouseLeftButtonDown), true);
            chatBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Disabling horizontal scrolling makes long lines wrap, which is why the custom
            // scrollbar style only draws a vertical bar.
            chatBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            chatBox.Background = Brushes.Transparent;
            chatBox.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(232, 255, 255)));
            chatBox.BorderBrush = Brushes.Transparent;
            chatBox.BorderThickness = new Thickness(0);
            chatBox.Padding = new Thickness(6);
            chatBox.FontFamily = new FontFamily("Segoe UI");
            chatBox.FontSize = 13.5;
            chatBox.CaretBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
            chatBox.SelectionBrush = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(180));
            // A fresh FlowDocument starts empty. Zero page padding lets text line up with the
            // box's own 6-pixel padding.
            chatBox.Document = new System.Windows.Documents.FlowDocument();
            chatBox.Document.PagePadding = new Thickness(0);
            chatBox.Document.Background = Brushes.Transparent;

            Style modernChatScrollStyle = CreateModernPrivateScrollBarStyle();
            if (modernChatScrollStyle != null)
            {
                // The style is stored in chatBox's resources under the ScrollBar type, so it
                // applies implicitly to scrollbars inside the transcript only.
                chatBox.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = modernChatScrollStyle;
            }

            chatHost.Children.Add(chatBox);

            chatPanel.Child = chatHost;
            area.Children.Add(chatPanel);

            // The voice panel goes into the fixed 72-pixel second row under the transcript.
            Grid controls = BuildPrivateVoicePanel();
            Grid.SetRow(controls, 1);
            area.Children.Add(controls);

            return area;
        }

    }
}

/*
 * Drives the window's effects engine, builds the public chat plumbing, and runs a chat emoji
 * picker wired into the message box. Effect state lives in shared fields: selectedFxPreset,
 * lowFxMode, fxMasterEnabled and the fx*Enabled flags. StartFxEngineAfterLoaded and
 * ApplyCentralFxProfile write these fields and then push them to shared settings and the FX
 * manager. The picker rebuilds a StackPanel from the favoriteStormEmojis and recentStormEmojis
 * collections and seven fixed categories, and each button writes back into those collections. The
 * typed message, emoji insertion and shared-file messages are all held to 2000 UTF-16 characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs the effects startup sequence with every step inside one try block. An exception is
        /// logged and not rethrown, so any steps after the failing one are skipped for that call.
        /// </summary>
        private void StartFxEngineAfterLoaded()
        {
            try
            {
                // The stored preset name is normalized before anything reads it, so later steps
                // see the value FxManager accepts.
                selectedFxPreset = FxManager.NormalizePreset(selectedFxPreset);
                // Here low-FX mode is just the inverse of the master switch. ApplyCentralFxProfile
                // derives lowFxMode from the chosen profile instead.
                lowFxMode = !fxMasterEnabled;
                ApplyGlobalInteractionSafetyFix();
                EnsureAnimationLayersStayVisible();

                if (MainEffectsCanvas != null)
                {
                    // With hit testing and focus off, mouse input reaches the elements beneath the
                    // effects canvas and the canvas cannot take keyboard focus.
                    MainEffectsCanvas.IsHitTestVisible = false;
                    MainEffectsCanvas.Focusable = false;
                }

                if (mainProfessionalMagicOverlay != null)
                {
                    mainProfessionalMagicOverlay.IsHitTestVisible = false;
                    mainProfessionalMagicOverlay.Focusable = false;
                }

                // The effects infrastructure is built only when something still needs it;
                // otherwise it is released, so a disabled engine holds no leftover layers.
                if (AnyMainFxInfrastructureRequired())
                {
                    EnsureMainFxInfrastructure();
                }
                else
                {
                    ReleaseMainFxInfrastructure();
                }
                // These run after the infrastructure has been built or released, so shared
                // settings, the control panel, the dirty mark and the renderer all see the final
                // state.
                SyncSharedFxSettings();
                ApplyFxControlPanelState();
                MarkGlobalWindowFxDirty();
                ConfigureProfessionalFxRenderer();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartFxEngineAfterLoaded failed.", ex);
            }
        }
        /// <summary>
        /// This handler only refreshes the header command rail theme. It changes no effect flag or
        /// profile itself.
        /// </summary>
        private void FxModeButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshHeaderCommandRailTheme();
        }

        /// <summary>
        /// Looks up resourceKey in the application resources. If there is no Application, the key
        /// is missing, the resource is not a Brush, or the lookup throws, it returns a new
        /// SolidColorBrush of the fallback colour, so callers never get null.
        /// </summary>
        private Brush FindThemeBrush(string resourceKey, Color fallback)
        {
            try
            {
                Brush brush = Application.Current == null
                    ? null
                    : Application.Current.TryFindResource(resourceKey) as Brush;

                return brush ?? new SolidColorBrush(fallback);
            }
            catch (Exception ex)
            {
                AppLogger.Error("FindThemeBrush failed.", ex);
                return new SolidColorBrush(fallback);
            }
        }



        /// <summary>
        /// Throttles the save-failure notice to at most one every 30 seconds. For example, failures
        /// at 0 s, 10 s and 35 s post notices at 0 s and 35 s only.
        /// </summary>
        private void NotifySettingsSaveFailure()
        {
            try
            {
                DateTime utcNow = DateTime.UtcNow;
                if ((utcNow - lastSettingsSaveFailureNoticeUtc).TotalSeconds < 30.0)
                {
                    return;
                }

                // The timestamp is updated before the IsLoaded check, so a failure while the
                // window is not loaded still starts a 30-second quiet period without showing
                // anything.
                lastSettingsSaveFailureNoticeUtc = utcNow;
                if (IsLoaded)
                {
                    AddSystemMessage("Settings could not be saved. Your previous settings are still intact.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("NotifySettingsSaveFailure failed.", ex);
            }
        }

        /// <summary>
        /// Switches all effect flags to a named profile. fxStateService records the change and its
        /// returned snapshot supplies the master switch. Then every flag is cleared, only the
        /// profile's subset is turned back on, and the result is published. UltraLow gets the
        /// "Minimal Pro" preset with frame glow. Balanced adds header glow. Full uses "Reaper
        /// Inferno" with nearly every flag on. Off becomes "Custom" with none. Any other profile
        /// value leaves all flags off and the preset unchanged.
        /// </summary>
        private void ApplyCentralFxProfile(Services.FxProfile profile, bool causedByAutomaticMode, string reason)
        {
            try
            {
                Services.FxStateSnapshot state = fxStateService.ApplyProfile(profile, autoLowFxEnabled, causedByAutomaticMode, reason);
                fxMasterEnabled = state.MasterEnabled;
                // lowFxMode comes from the profile itself, not from the snapshot, so UltraLow
                // counts as low even when the master switch stays on.
                lowFxMode = profile == Services.FxProfile.UltraLow || profile == Services.FxProfile.Off;

                // Clearing first means each branch below lists only what it enables; any flag a
                // branch does not name stays off.
                SetAllFxFlagsOff();

                if (profile == Services.FxProfile.UltraLow)
                {
                    selectedFxPreset = "Minimal Pro";
                    fxFrameGlowEnabled = true;
                }
                else if (profile == Services.FxProfile.Balanced)
                {
                    selectedFxPreset = "Minimal Pro";
                    fxFrameGlowEnabled = true;
                    fxHeaderGlowEnabled = true;
                }
                else if (profile == Services.FxProfile.Full)
                {
                    selectedFxPreset = "Reaper Inferno";
                    // Full explicitly keeps settings-window effects off while turning the others
                    // on.
                    fxSettingsWindowFxEnabled = false;
                    fxReaperPulseEnabled = true;
                    fxScanLineEnabled = true;
                    fxEnergySweepEnabled = true;
                    fxEmberWindEnabled = true;
                    fxMainShineEnabled = true;
                    fxFrameGlowEnabled = true;
                    fxGhostParticlesEnabled = true;
                    fxFloatingSparksEnabled = true;
                    fxCursorTrailEnabled = true;
                    fxClickBurstEnabled = true;
                    fxCursorGlowEnabled = true;
                    fxMouseMagicEnabled = true;
                    fxHeaderGlowEnabled = true;
                    fxWindowBorderPulseEnabled = true;
                }
                else if (profile == Services.FxProfile.Off)
                {
                    selectedFxPreset = "Custom";
                }

                // The renderer preset is applied only for a non-Off profile with a named preset
                // (compared case-insensitively). Off always lands on "Custom", and an unknown
                // profile that was already on "Custom" also skips this.
                if (profile != Services.FxProfile.Off && !string.Equals(selectedFxPreset, "Custom", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyProfessionalRendererPreset(selectedFxPreset);
                }

                // The two lowest profiles also tear down animations, particles and overlays still
                // running from a previous profile. Clearing the flags alone does not stop them.
                if (profile == Services.FxProfile.Off || profile == Services.FxProfile.UltraLow)
                {
                    HardResetResidualFx();
                }

                // Publishing comes last, so shared settings and the FX manager receive the final
                // flag set rather than an intermediate one.
                SyncSharedFxSettings();
                PublishPrivateFxControlsToFxManager();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyCentralFxProfile failed.", ex);
            }
        }

        /// <summary>
        /// Stops local animations and timers, clears particles, releases the effects layers and
        /// hides the overlay. It then resets every open window through FxVisualResetService and
        /// rebroadcasts to private windows. An exception aborts the remaining steps and is only
        /// logged.
        /// </summary>
        private void HardResetResidualFx()
        {
            try
            {
                StopRuntimeFxAnimations();
                StopHighFxAnimations();
                StopButtonShineAndGlow();
                StopGlobalWindowFxRefreshTimer();
                ClearMainEmberParticles();
                ReleaseMainFxInfrastructure();
                if (mainProfessionalMagicOverlay != null)
                {
                    mainProfessionalMagicOverlay.ClearAndHide();
                }

                Services.FxVisualResetService.ResetAllOpenWindows();
                BroadcastFxToPrivateWindows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("HardResetResidualFx failed.", ex);
            }
        }

        /// <summary>
        /// Creates the controller on first use and returns the same instance afterwards. The
        /// controller receives the message collection, the message cap, this window's Dispatcher
        /// and ChatItemsControl.
        /// </summary>
        private Services.Chat.PublicChatListController EnsurePublicChatListController()
        {
            if (publicChatListController == null)
            {
                publicChatListController = new Services.Chat.PublicChatListController(
                    publicChatMessages,
                    MaxPublicChatMessages,
                    Dispatcher,
                    ChatItemsControl,
                    48.0);
            }
            return publicChatListController;
        }

        /// <summary>
        /// Creates a brush from raw RGB bytes and freezes it when possible. A frozen Freezable is
        /// immutable and can be shared across threads and elements without change tracking.
        /// </summary>
        private static System.Windows.Media.Brush CreateFrozenChatBrush(byte red, byte green, byte blue)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }
            return brush;
        }

        /// <summary>
        /// Builds the chat message factory from callbacks into this window and the public chat
        /// brushes and fonts. The two lambdas adapt out-parameter methods into Tuple results and
        /// turn null out values into empty strings.
        /// </summary>
        private Services.ChatMessageFactory CreateChatMessageFactory()
        {
            var dependencies = new Services.ChatMessageFactory.Dependencies
            {
                ExtractFirstUrl = ExtractFirstChatUrl,
                IsImageShareMessage = IsImageShareMessage,
                IsImageUrl = IsImageUrl,
                SplitAdminDisplayName = value =>
                {
                    string displayName;
                    string suffix;
                    var matched = MessageStartsWithAdminDisplayName(value, out displayName, out suffix);
                    // Item1 is whether the value started with an admin display name. Items 2 and 3
                    // are the split parts, never null.
                    return Tuple.Create(matched, displayName ?? string.Empty, suffix ?? string.Empty);
                },
                SplitSender = value =>
                {
                    string sender;
                    string text;
                    // Only the out values are used here, so a failed split yields whatever those
                    // values hold, turned into empty strings when null.
                    TrySplitChatSender(value, out sender, out text);
                    return Tuple.Create(sender ?? string.Empty, text ?? string.Empty);
                },
                ContainsEmoji = MessageContainsEmoji,
                BuildImageSenderCaption = BuildImageSenderCaption,
                ResolveAvatar = ResolveChatProfileAvatarForUi,
                NormalBrush = PublicChatNormalBrush,
                SystemBrush = PublicChatSystemBrush,
                LinkBrush = PublicChatLinkBrush,
                AdminBrush = PublicChatAdminBrush,
                TextFont = PublicChatTextFontFamily,
                EmojiFont = PublicChatEmojiFontFamily
            };
            return new Services.ChatMessageFactory(dependencies);
        }

        private void PlayMessageSound()
        {
            PlayAppSound("message.wav");
        }

        /// <summary>
        /// Win32 message hook. On WM_GETMINMAXINFO it lets UpdateMinMaxInfo edit the structure at
        /// lParam and leaves handled false, so default processing still runs. Every message returns
        /// zero, and other messages pass through untouched.
        /// </summary>
        private System.IntPtr WindowMessageHook(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == WM_GETMINMAXINFO)
                {
                    UpdateMinMaxInfo(hwnd, lParam);
                    handled = false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("WindowMessageHook failed.", ex);
            }

            return System.IntPtr.Zero;
        }

        /// <summary>
        /// Common target for the emoji button, ShowEmojiPickerWindow and Ctrl+E. Without
        /// MessageInput it does nothing. Otherwise the palette service opens against this window
        /// and the input box, and the window effects are marked dirty to be redrawn.
        /// </summary>
        private void ShowEmojiPalette()
        {
            try
            {
                if (MessageInput == null)
                {
                    return;
                }

                Services.Chat.EmojiPaletteService.Show(this, MessageInput);
                MarkGlobalWindowFxDirty();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowEmojiPalette failed.", ex);
            }
        }

        /// <summary>
        /// Walks the visual tree under ChatItemsControl on each call. Nothing happens while that
        /// control is null.
        /// </summary>
        private void EnforceInvisibleMainChatTextBoxes()
        {
            try
            {
                if (ChatItemsControl != null)
                {
                    ApplyInvisibleTextBoxesInVisualTree(ChatItemsControl);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("EnforceInvisibleMainChatTextBoxes failed.", ex);
            }
        }

        private void EmojiButton_Click(object sender, RoutedEventArgs e)
        {
            ShowEmojiPalette();
        }

        /// <summary>
        /// Opens the same palette as the emoji button and Ctrl+E; it builds no picker window of its
        /// own.
        /// </summary>
        private void ShowEmojiPickerWindow()
        {
            ShowEmojiPalette();
        }

        /// <summary>
        /// Forwards to the four-argument overload, which in turn passes an empty filter, so every
        /// emoji in the list is shown.
        /// </summary>
        private void AddEmojiCategory(StackPanel parentPanel, string categoryName, string[] emojis, Window emojiWindow)
        {
            AddStormEmojiCategory(parentPanel, categoryName, emojis, emojiWindow);
        }

        /// <summary>
        /// Builds a new dictionary on every call with seven fixed categories. Keys must stay unique
        /// or Add throws. Some emojis appear in more than one category, such as 🔥, ✨, 🫡, 🖤, 💜 and
        /// 🩶. Each category renders them separately; duplicates are only removed inside one list.
        /// </summary>
        private Dictionary<string, string[]> GetStormEmojiCategories()
        {
            var categories = new Dictionary<string, string[]>();

            categories.Add(
                "STORM / LIGHTNING",
                new string[]
                {
                    "🌩️", "⛈️", "🌧️", "🌪️", "⚡",
                    "☁️", "🌫️", "❄️", "💧", "💦",
                    "🌊", "🔥", "💥", "✨", "💫",
                    "🌌", "🌙", "⭐", "🌟", "🔆",
                    "🔅", "🌀", "☄️", "🌋"
                }
            );

            categories.Add(
                "REAPER / DARK",
                new string[]
                {
                    "☠️", "💀", "👻", "😈", "👹",
                    "🖤", "🩶", "💜", "🗡️", "⚔️",
                    "🛡️", "🕯️", "⚰️", "🪦", "🦇",
                    "🕷️", "🕸️", "🌑", "🌒", "🔮",
                    "👁️", "🧿", "♠️", "♣️"
                }
            );

            categories.Add(
                "GAMING / STREAM",
                new string[]
                {
                    "🎮", "🕹️", "🎧", "🎤", "🎙️",
                    "📢", "📣", "🎬", "📷", "🖼️",
                    "💻", "⌨️", "🖱️", "📡", "🚀",
                    "🏆", "🥇", "🎯", "🔥", "💎",
                    "💠", "👑", "✅", "❌"
                }
            );

            categories.Add(
                "REACTIONS",
                new string[]
                {
                    "😀", "😃", "😄", "😁", "😂",
                    "🤣", "😊", "😎", "😍", "🥳",
                    "😮", "😱", "😭", "😡", "🤔",
                    "🙄", "😴", "🤯", "😤", "😬",
                    "😇", "😏", "😐", "😶", "🫡",
                    "🤨", "😅", "🤐", "😵‍💫", "🥶"
                }
            );

            categories.Add(
                "HANDS / HYPE",
                new string[]
                {
                    "👍", "👎", "👏", "🙌", "🙏",
                    "🤝", "👊", "✊", "🤘", "👌",
                    "✌️", "👋", "💪", "🫡", "🤙",
                    "☝️", "👇", "👈", "👉", "🖐️",
                    "✋", "🤚", "🫶", "🫵"
                }
            );

            categories.Add(
                "HEARTS / SYMBOLS",
                new string[]
                {
                    "❤️", "🧡", "💛", "💚", "💙",
                    "💜", "🖤", "🤍", "🩶", "💔",
                    "💯", "💢", "💤", "✨", "🎉",
                    "🎊", "🔴", "🟠", "🟡", "🟢",
                    "🔵", "🟣", "⚫", "⚪"
                }
            );

            categories.Add(
                "OBJECTS / CHAT",
                new string[]
                {
                    "📌", "📎", "📁", "📦", "📞",
                    "💬", "💭", "🔗", "🔒", "🔓",
                    "🧠", "👀", "☕", "🍕", "🍔",
                    "🍟", "🎵", "🎶", "🔔", "🔕",
                    "📜", "📝", "⚙️", "🛠️"
                }
            );

            return categories;
        }

        /// <summary>
        /// Rebuilds the picker from scratch on each call, in this order: favorites, recent, then
        /// the fixed categories. The filter is trimmed and lower-cased once here, and each section
        /// applies it through AddStormEmojiCategory. For example, "  Storm " becomes "storm", which
        /// matches the label "STORM / LIGHTNING", so all 24 of its emojis show. "fav" shows every
        /// favorite because the lower-cased label contains "favorites".
        /// </summary>
        private void RefreshStormEmojiPanel(StackPanel contentPanel, string filterText, Window emojiWindow)
        {
            try
            {
                contentPanel.Children.Clear();

                string cleanFilter = "";

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    cleanFilter = filterText.Trim().ToLowerInvariant();
                }

                if (favoriteStormEmojis.Count > 0)
                {
                    // The favorites collection is copied into a list to get the array the category
                    // overload takes.
                    List<string> favoriteList = new List<string>(favoriteStormEmojis);

                    AddStormEmojiCategory(
                        contentPanel,
                        "⭐ FAVORITES",
                        favoriteList.ToArray(),
                        emojiWindow,
                        cleanFilter
                    );
                }

                if (recentStormEmojis.Count > 0)
                {
                    AddStormEmojiCategory(
                        contentPanel,
                        "🕘 RECENT",
                        recentStormEmojis.ToArray(),
                        emojiWindow,
                        cleanFilter
                    );
                }

                Dictionary<string, string[]> categories = GetStormEmojiCategories();

                foreach (KeyValuePair<string, string[]> category in categories)
                {
                    AddStormEmojiCategory(contentPanel, category.Key, category.Value, emojiWindow, cleanFilter);
                }

                // With an empty filter every fixed category adds children. This message therefore
                // appears only when a filter excludes everything, or when every category failed
                // and was logged.
                if (contentPanel.Children.Count == 0)
                {
                    TextBlock noResultsText = new TextBlock();
                    // Shows the caller's original filterText, not the trimmed, lower-cased form
                    // used for matching.
                    noResultsText.Text = "No emoji found for: " + filterText;
                    noResultsText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 120, 180)));
                    noResultsText.FontFamily = new FontFamily("Consolas");
                    noResultsText.FontSize = 14;
                    noResultsText.Margin = new Thickness(0, 20, 0, 0);

                    contentPanel.Children.Add(noResultsText);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshStormEmojiPanel failed.", ex);
            }
        }

        private void AddStormEmojiCategory(StackPanel parentPanel, string categoryName, string[] emojis, Window emojiWindow)
        {
            AddStormEmojiCategory(parentPanel, categoryName, emojis, emojiWindow, "");
        }

        /// <summary>
        /// Renders one category as a glowing label over a rounded bordered WrapPanel of emoji
        /// buttons. An emoji is kept when the filter is blank, when the lower-cased category name
        /// contains the filter, or when the emoji string itself contains it. The filter is expected
        /// to be lower-cased already. A name match admits the whole category. Duplicates within the
        /// list are dropped, keeping first-occurrence order. An empty result adds nothing at all,
        /// not even the label.
        /// </summary>
        private void AddStormEmojiCategory(StackPanel parentPanel, string categoryName, string[] emojis, Window emojiWindow, string filter)
        {
            try
            {
                List<string> filteredEmojis = new List<string>();

                for (int i = 0; i < emojis.Length; i++)
                {
                    string emoji = emojis[i];

                    bool matchesCategory = false;
                    bool matchesEmoji = false;

                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        matchesCategory = true;
                        matchesEmoji = true;
                    }
                    else
                    {
                        string cleanCategory = categoryName.ToLowerInvariant();

                        if (cleanCategory.Contains(filter))
                        {
                            matchesCategory = true;
                        }

                        // string.Contains is ordinal, so typing or pasting an emoji into the
                        // search finds buttons whose text contains that exact UTF-16 sequence.
                        if (emoji.Contains(filter))
                        {
                            matchesEmoji = true;
                        }
                    }

                    if (matchesCategory || matchesEmoji)
                    {
                        if (!filteredEmojis.Contains(emoji))
                        {
                            filteredEmojis.Add(emoji);
                        }
                    }
                }

                // Returning here keeps empty categories from leaving an orphan heading in the
                // panel.
                if (filteredEmojis.Count == 0)
                {
                    return;
                }

                TextBlock categoryLabel = new TextBlock();
                categoryLabel.Text = categoryName;
                // Label and container colours pass through RczSkinManager.AdaptColor, so the
                // picker follows the current skin rather than the raw RGB values.
                categoryLabel.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 210)));
                categoryLabel.FontFamily = new FontFamily("Consolas");
                categoryLabel.FontSize = 14;
                categoryLabel.FontWeight = FontWeights.ExtraBold;
                categoryLabel.Margin = new Thickness(0, 12, 0, 6);
                categoryLabel.Effect = new DropShadowEffect
                {
                    Color = RczSkinManager.AdaptColor(Color.FromRgb(0, 238, 255)),
                    BlurRadius = 12,
                    ShadowDepth = 0,
                    Opacity = 0.78
                };

                parentPanel.Children.Add(categoryLabel);

                Border containerBorder = new Border();
                containerBorder.CornerRadius = new CornerRadius(14);
                containerBorder.BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 150, 190)));
                containerBorder.BorderThickness = new Thickness(1.5);
                containerBorder.Background = new LinearGradientBrush(
                    RczSkinManager.AdaptColor(Color.FromRgb(4, 13, 22)),
                    RczSkinManager.AdaptColor(Color.FromRgb(8, 26, 42)),
                    90
                );
                containerBorder.Padding = new Thickness(8);
                containerBorder.Margin = new Thickness(0, 0, 0, 4);
                containerBorder.Effect = new DropShadowEffect
                {
                    Color = RczSkinManager.AdaptColor(Color.FromRgb(0, 180, 255)),
                    BlurRadius = 10,
                    ShadowDepth = 0,
                    Opacity = 0.38
                };

                WrapPanel categoryPanel = new WrapPanel();
                categoryPanel.Margin = new Thickness(0);

                for (int i = 0; i < filteredEmojis.Count; i++)
                {
                    Button emojiButton = CreateStormEmojiButton(filteredEmojis[i], categoryName, emojiWindow);
                    categoryPanel.Children.Add(emojiButton);
                }

                containerBorder.Child = categoryPanel;
                parentPanel.Children.Add(containerBorder);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AddStormEmojiCategory failed.", ex);
            }
        }

        /// <summary>
        /// Builds one fixed 52×46 emoji button. The style is attached by resource reference, so
        /// later changes to "RczSecondaryButtonStyle" apply to existing buttons. Left click plays a
        /// sound, records the emoji as recent, inserts it and returns focus to the input. Right
        /// click toggles the emoji in favorites and posts a system message. Neither handler
        /// rebuilds the panel, so the favorites and recent sections change on the next
        /// RefreshStormEmojiPanel.
        /// </summary>
        private Button CreateStormEmojiButton(string emoji, string categoryName, Window emojiWindow)
        {
            Button emojiButton = new Button();
            emojiButton.Content = emoji;
            emojiButton.Width = 52;
            emojiButton.Height = 46;
            emojiButton.Margin = new Thickness(4);
            emojiButton.FontFamily = new FontFamily("Segoe UI Emoji");
            emojiButton.FontSize = 24;
            emojiButton.FontWeight = FontWeights.Bold;
            emojiButton.SetResourceReference(Control.StyleProperty, "RczSecondaryButtonStyle");
            emojiButton.Cursor = System.Windows.Input.Cursors.Hand;
            emojiButton.Padding = new Thickness(0);
            emojiButton.ToolTip = "Left click: insert " + emoji + "    Right click: pin favorite";

            emojiButton.Click += delegate(object sender, System.Windows.RoutedEventArgs args)
            {
                PlayButtonClickSound();
                // The emoji is recorded as recent before insertion, so it enters the recent list
                // even when the 2000-character limit stops the insert.
                TrackRecentStormEmoji(emoji);
                InsertEmojiIntoMessageInput(emoji);

                if (MessageInput != null)
                {
                    MessageInput.Focus();
                }
            };

            emojiButton.PreviewMouseRightButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                try
                {
                    PlayButtonClickSound();

                    if (favoriteStormEmojis.Contains(emoji))
                    {
                        favoriteStormEmojis.Remove(emoji);
                        AddSystemMessage("Emoji unpinned: " + emoji);
                    }
                    else
                    {
                        favoriteStormEmojis.Add(emoji);
                        AddSystemMessage("Emoji pinned to favorites: " + emoji);
                    }

                    // Marking the right-button release handled stops it from routing any further
                    // up the element tree.
                    args.Handled = true;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("CreateStormEmojiButton failed.", ex);
                }
            };

            return emojiButton;
        }

        /// <summary>
        /// Keeps a most-recent-first list of at most 18 distinct emojis. An emoji already present
        /// is moved to the front rather than duplicated. For example, using B on [A, B, C] gives
        /// [B, A, C], and a 19th distinct emoji pushes the last entry out.
        /// </summary>
        private void TrackRecentStormEmoji(string emoji)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(emoji))
                {
                    return;
                }

                if (recentStormEmojis.Contains(emoji))
                {
                    recentStormEmojis.Remove(emoji);
                }

                recentStormEmojis.Insert(0, emoji);

                while (recentStormEmojis.Count > 18)
                {
                    recentStormEmojis.RemoveAt(recentStormEmojis.Count - 1);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("TrackRecentStormEmoji failed.", ex);
            }
        }

        /// <summary>
        /// Picks an accent colour by testing the emoji against groups of base characters in a fixed
        /// order; the first group that matches wins. Substring tests let "⛈️" match "⛈" whether or
        /// not a variation selector follows. When no group matches, uppercase keywords in the
        /// category name decide, and last comes the current UI accent. For example, "😀" matches no
        /// group, and in "REACTIONS" it gets (255, 190, 70).
        /// </summary>
        private Color GetEmojiAccentColor(string emoji, string categoryName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(emoji))
                {
                    return RczSkinManager.CurrentUiAccentColor;
                }

                if (
                    emoji.Contains("🌩") ||
                    emoji.Contains("⛈") ||
                    emoji.Contains("🌧") ||
                    emoji.Contains("🌪") ||
                    emoji.Contains("☁") ||
                    emoji.Contains("🌫") ||
                    emoji.Contains("💧") ||
                    emoji.Contains("💦") ||
                    emoji.Contains("🌊") ||
                    emoji.Contains("🌀")
                )
                {
                    return RczSkinManager.AdaptColor(Color.FromRgb(0, 210, 255));
                }

                if (
                    emoji.Contains("⚡") ||
                    emoji.Contains("✨") ||
                    emoji.Contains("💫") ||
                    emoji.Contains("⭐") ||
                    emoji.Contains("🌟") ||
                    emoji.Contains("☄") ||
                    emoji.Contains("💛") ||
                    emoji.Contains("🏆") ||
                    emoji.Contains("🥇") ||
                    emoji.Contains("🎉") ||
                    emoji.Contains("🎊") ||
                    emoji.Contains("🟡")
                )
                {
                    return Color.FromRgb(255, 225, 70);
                }

                if (
                    emoji.Contains("🔥") ||
                    emoji.Contains("💥") ||
                    emoji.Contains("🚀") ||
                    emoji.Contains("😡") ||
                    emoji.Contains("💢") ||
                    emoji.Contains("🔴") ||
                    emoji.Contains("❤️") ||
                    emoji.Contains("🌋")
                )
                {
                    return Color.FromRgb(255, 90, 45);
                }

                if (
                    emoji.Contains("💜") ||
                    emoji.Contains("🟣") ||
                    emoji.Contains("🔮") ||
                    emoji.Contains("😈") ||
                    emoji.Contains("💀") ||
                    emoji.Contains("☠") ||
                    emoji.Contains("👻") ||
                    emoji.Contains("👹") ||
                    emoji.Contains("🧿")
                )
                {
                    return RczSkinManager.AdaptColor(Color.FromRgb(205, 95, 255));
                }

                if (
                    emoji.Contains("💚") ||
                    emoji.Contains("✅") ||
                    emoji.Contains("👍") ||
                    emoji.Contains("🙌") ||
                    emoji.Contains("👏") ||
                    emoji.Contains("💪") ||
                    emoji.Contains("🟢")
                )
                {
                    return RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 170));
                }

                if (
                    emoji.Contains("💙") ||
                    emoji.Contains("🔵") ||
                    emoji.Contains("🎧") ||
                    emoji.Contains("🎤") ||
                    emoji.Contains("🎮") ||
                    emoji.Contains("🕹") ||
                    emoji.Contains("📢") ||
                    emoji.Contains("📣") ||
                    emoji.Contains("💠")
                )
                {
                    return RczSkinManager.AdaptColor(Color.FromRgb(0, 170, 255));
                }

                if (
                    emoji.Contains("🖤") ||
                    emoji.Contains("⚫") ||
                    emoji.Contains("🌙") ||
                    emoji.Contains("🗡") ||
                    emoji.Contains("⚔") ||
                    emoji.Contains("🛡") ||
                    emoji.Contains("🦇") ||
                    emoji.Contains("🕷") ||
                    emoji.Contains("🕸")
                )
                {
                    return RczSkinManager.AdaptColor(Color.FromRgb(255, 0, 170));
                }

                if (
                    emoji.Contains("🤍") ||
                    emoji.Contains("🩶") ||
                    emoji.Contains("⚪") ||
                    emoji.Contains("❄")
                )
                {
                    return Color.FromRgb(230, 250, 255);
                }

                // Category keywords are compared case-sensitively. Labels such as "⭐ FAVORITES" or
                // "🕘 RECENT" contain none of them, so unmatched emojis there fall through to the
                // current UI accent.
                if (!string.IsNullOrWhiteSpace(categoryName))
                {
                    if (categoryName.Contains("STORM"))
                        return RczSkinManager.AdaptColor(Color.FromRgb(0, 210, 255));

                    if (categoryName.Contains("REAPER") || categoryName.Contains("DARK"))
                        return RczSkinManager.AdaptColor(Color.FromRgb(190, 90, 255));

                    if (categoryName.Contains("GAMING") || categoryName.Contains("STREAM"))
                        return RczSkinManager.AdaptColor(Color.FromRgb(0, 170, 255));

                    if (categoryName.Contains("REACTIONS"))
                        return Color.FromRgb(255, 190, 70);

                    if (categoryName.Contains("HANDS"))
                        return RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 170));

                    if (categoryName.Contains("HEARTS"))
                        return RczSkinManager.AdaptColor(Color.FromRgb(255, 80, 170));

                    if (categoryName.Contains("OBJECTS"))
                        return RczSkinManager.AdaptColor(Color.FromRgb(0, 210, 255));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetEmojiAccentColor failed.", ex);
            }

            return RczSkinManager.CurrentUiAccentColor;
        }

        /// <summary>
        /// Derives a dark hover shade by integer-dividing each channel by 3 and adding 24, 24 and
        /// 30. Results stay between 24 and 115, so the 255 cap is never reached. For example, (0,
        /// 210, 255) becomes (24, 94, 115).
        /// </summary>
        private Color GetEmojiHoverColor(Color accentColor)
        {
            byte hoverRed = (byte)Math.Min(255, accentColor.R / 3 + 24);
            byte hoverGreen = (byte)Math.Min(255, accentColor.G / 3 + 24);
            byte hoverBlue = (byte)Math.Min(255, accentColor.B / 3 + 30);

            return Color.FromRgb(hoverRed, hoverGreen, hoverBlue);
        }

        /// <summary>
        /// Replaces the current selection with the emoji, or inserts it at the caret when nothing
        /// is selected, and puts the caret after it. Lengths count UTF-16 units. For example, with
        /// 1999 characters and no selection, a two-unit emoji such as "😀" gives 2001, so nothing is
        /// inserted and the box just regains focus.
        /// </summary>
        private void InsertEmojiIntoMessageInput(string emoji)
        {
            try
            {
                if (MessageInput == null || string.IsNullOrWhiteSpace(emoji))
                {
                    return;
                }

                string oldText = MessageInput.Text ?? string.Empty;
                string selectedText = MessageInput.Selection != null ? (MessageInput.Selection.Text ?? string.Empty) : string.Empty;
                int newTextLength = oldText.Length - selectedText.Length + emoji.Length;
                if (newTextLength > 2000)
                {
                    MessageInput.Focus();
                    return;
                }

                var selection = MessageInput.Selection;
                selection.Text = emoji;
                // Setting TextRange.Text replaces the selected content. Moving the caret to the
                // selection's end places typing after the new emoji rather than before it.
                MessageInput.CaretPosition = selection.End;
                MessageInput.Focus();
            }
            catch (Exception ex)
            {
                AppLogger.Error("InsertEmojiIntoMessageInput failed.", ex);
            }
        }

        /// <summary>
        /// Formats a successful upload as "[IMAGE] name - uri" or "[FILE] name - uri" and throws
        /// InvalidDataException on every rejection. The cases are a null or unsuccessful result, a
        /// cleaned name that is blank or over 180 characters, a URL that is not absolute http or
        /// https, carries user info, or exceeds 2048 characters, and a final message over 2000
        /// characters. ShareType "Image" in any letter case gets the IMAGE tag; anything else is
        /// FILE.
        /// </summary>
        private string BuildSharedFileChatMessage(FileUploadResult uploadResult)
        {
            if (uploadResult == null || !uploadResult.Success)
                throw new System.IO.InvalidDataException("The uploaded file result is unavailable.");

            string tag = string.Equals(uploadResult.ShareType, "image", StringComparison.OrdinalIgnoreCase) ? "IMAGE" : "FILE";

            // Path.GetFileName drops any directory part, so only the last segment of the original
            // name is cleaned and shown.
            string fileName = CleanFileShareText(System.IO.Path.GetFileName(uploadResult.OriginalFileName ?? string.Empty));
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > 180)
                throw new System.IO.InvalidDataException("The uploaded filename is invalid.");

            Uri shareUri;
            // Checks short-circuit left to right, so shareUri is read only after TryCreate
            // succeeded.
            if (!Uri.TryCreate((uploadResult.Url ?? string.Empty).Trim(), UriKind.Absolute, out shareUri) ||
                (shareUri.Scheme != Uri.UriSchemeHttps && shareUri.Scheme != Uri.UriSchemeHttp) ||
                !string.IsNullOrEmpty(shareUri.UserInfo) ||
                shareUri.AbsoluteUri.Length > 2048)
            {
                throw new System.IO.InvalidDataException("The uploaded file URL is invalid.");
            }

            string message = "[" + tag + "] " + fileName + " - " + shareUri.AbsoluteUri;
            if (message.Length > 2000)
                throw new System.IO.InvalidDataException("The uploaded file message is too long to send.");

            return message;
        }

        /// <summary>
        /// Cuts the input back to 2000 UTF-16 units whenever it grows past that, then always
        /// refreshes the character counter. If the cut would split a surrogate pair, it steps back
        /// one more. For example, with a high surrogate at index 1999 and its low surrogate at
        /// 2000, the text is cut to 1999 characters so no half emoji remains.
        /// </summary>
        private void MessageInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var input = sender as Emoji.Wpf.RichTextBox ?? MessageInput;
                if (input == null)
                {
                    return;
                }

                string currentText = input.Text ?? string.Empty;
                int maxLength = 2000;
                if (currentText.Length > maxLength)
                {
                    int trimLength = maxLength;
                    if (trimLength > 0 && trimLength < currentText.Length &&
                        char.IsHighSurrogate(currentText[trimLength - 1]) &&
                        char.IsLowSurrogate(currentText[trimLength]))
                    {
                        trimLength--;
                    }
                    input.Text = currentText.Substring(0, trimLength);
                    // After the text is replaced the caret moves to the document end, since its
                    // old position may no longer exist.
                    input.CaretPosition = input.Document.ContentEnd;
                }

                RefreshMessageCharacterCounter(input);
            }
            catch (Exception ex)
            {
                AppLogger.Error("MessageInput_TextChanged failed.", ex);
            }
        }

        /// <summary>
        /// Ctrl+E opens the emoji palette. Return is always marked handled, but only Return without
        /// Shift awaits SendMessage; Shift+Return is consumed here without sending. Every other key
        /// passes through untouched.
        /// </summary>
        private async void MessageInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.E && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                e.Handled = true;
                ShowEmojiPalette();
                return;
            }

            if (e.Key != System.Windows.Input.Key.Return)
            {
                return;
            }

            e.Handled = true;

            if (!System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                await SendMessage();
            }
        }

        /// <summary>
        /// Uses the cleaned username, or "Me" when it is blank. The name gets the admin form when
        /// the local user is the creator admin or the cleaned name is a creator name.
        /// </summary>
        private string GetLocalChatDisplayName()
        {
            string cleanName = CleanDisplayText(username);

            if (string.IsNullOrWhiteSpace(cleanName))
            {
                cleanName = "Me";
            }

            if (IsLocalCreatorAdmin() || IsCreatorName(cleanName))
            {
                return GetAdminDisplayName(cleanName);
            }

            return cleanName;
        }



        /// <summary>
        /// Formats local time in the current culture as hour, minutes and AM/PM designator, for
        /// example "3:07 PM". If formatting throws, it falls back to 24-hour "15:07" style.
        /// </summary>
        private string GetChatTimestamp()
        {
            try
            {
                return DateTime.Now.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetChatTimestamp failed.", ex);
                return DateTime.Now.ToString("HH:mm");
            }
        }

        /// <summary>
        /// Creates the controller on first call if needed, then asks it to make sure the items
        /// control is bound. Failures are only logged.
        /// </summary>
        private void EnsurePublicChatItemsBinding()
        {
            try
            {
                EnsurePublicChatListController().EnsureBinding();
            }
            catch (Exception ex)
            {
                AppLogger.Error("EnsurePublicChatItemsBinding failed.", ex);
            }
        }

        /// <summary>
        /// Returns the first match of PublicChatUrlRegex after trimming trailing punctuation. Blank
        /// input, no match and any exception all give an empty string, never null.
        /// </summary>
        private static string ExtractFirstChatUrl(string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    return "";
                }

                System.Text.RegularExpressions.Match match = PublicChatUrlRegex.Match(message);

                if (!match.Success)
                {
                    return "";
                }

                return TrimChatUrl(match.Value);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ExtractFirstChatUrl failed.", ex);
                return "";
            }
        }

        /// <summary>
        /// Trims whitespace, then repeatedly removes any of . , ; : ! ? ) ] } from the end, so a
        /// match ending in "page)." becomes "page".
        /// </summary>
        private static string TrimChatUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return "";
            }

            return url.Trim().TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
        }
    }
}

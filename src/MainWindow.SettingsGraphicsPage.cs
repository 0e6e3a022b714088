/*
 * Builds and drives the Main Chat FX page of the settings window as part of the nested
 * SettingsWindowContext. BuildGraphicsPanel creates fresh controls from owner's current fx fields,
 * stores them in the context's fx* fields, and attaches handlers only after each control has its
 * initial value. Checkbox handlers write one owner flag each through HookFxCheckBox. The combo and
 * button handlers call owner's preset methods instead. Every path then goes through
 * ApplyGraphicsChoice, which lets owner refresh and restyles the window chrome. Only the combo and
 * button handlers go on to call RefreshGraphicsPanel, which queues a full page rebuild on the
 * dispatcher so every control shows the new state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ObneBex
{
    public partial class MainWindow
    {
        private sealed partial class SettingsWindowContext
        {
            /// <summary>
            /// Builds the Main Chat FX settings page from the current values on owner. Every rebuild
            /// creates fresh controls and replaces the fx* fields, so handlers stay attached only
            /// to the current page.
            /// </summary>
            internal UIElement BuildGraphicsPanel()
            {
                // The page is one vertical stack: a heading and notes, a three-panel top row, a
                // two-column effects row, a row of preset buttons, and a closing note.
                StackPanel panel = new StackPanel();
                panel.Margin = new Thickness(5);

                panel.Children.Add(CreateHeading("MAIN CHAT FX SETTINGS"));
                panel.Children.Add(CreateNoteText("Every control on this page is live and affects Main Chat only. Dead/legacy animation switches have been removed so every visible option has a real runtime effect."));

                Border liveNote = CreateFxPanel(
                    "MAIN CHAT ONLY • LIVE APPLY",
                    "The render-synchronized FX engine runs only on Main Chat. Settings, Private Chat, Conference, Account, Friends, Emoji, security windows, and every utility window remain static.",
                    greenBrush);
                panel.Children.Add(liveNote);

                // Five columns: three equal star columns for the master, preset and display
                // panels, separated by fixed 8-pixel gutters at indexes 1 and 3. The panels are
                // placed at columns 0, 2 and 4 further down.
                Grid topRow = new Grid();
                topRow.Margin = new Thickness(0, 4, 0, 8);
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Both the body text and the accent brush of this card are chosen from
                // fxMasterEnabled at build time, so they only change when the page is rebuilt.
                Border masterPanel = CreateFxPanel(
                    "MASTER FX ENGINE",
                    owner.fxMasterEnabled ? "FX is ON. All visible controls below apply immediately." : "FX is OFF. Main Chat decorative animation is detached.",
                    owner.fxMasterEnabled ? greenBrush : pinkBrush);
                // CreateFxPanel always sets a StackPanel as the Border's child, so this cast
                // yields the card's stack, and new controls are appended below its title and body
                // text.
                StackPanel masterBody = masterPanel.Child as StackPanel;
                fxMasterComboBox = CreateSettingsComboBox();
                fxMasterComboBox.Items.Add("FX ON");
                fxMasterComboBox.Items.Add("FX OFF");
                // These item strings must match the literal "FX ON" compared in
                // FxMasterComboBox_SelectionChanged; any other selection is treated as off.
                fxMasterComboBox.SelectedItem = owner.fxMasterEnabled ? "FX ON" : "FX OFF";
                fxMasterComboBox.Margin = new Thickness(0, 6, 0, 0);
                fxMasterComboBox.MaxDropDownHeight = 160;
                masterBody.Children.Add(fxMasterComboBox);

                StackPanel lowFullRow = new StackPanel();
                lowFullRow.Orientation = Orientation.Horizontal;
                lowFullRow.Margin = new Thickness(0, 6, 0, 0);

                Button lowFxButton = CreateActionButton("LOW FX", false, 86, 28);
                lowFxButton.Margin = new Thickness(0, 0, 6, 0);
                lowFxButton.ToolTip = "Minimal Pro: lowest render load with a clean static neon finish.";
                lowFxButton.Click += LowFxButton_Click;
                lowFullRow.Children.Add(lowFxButton);

                Button fullFxButton = CreateActionButton("FULL FX", false, 82, 28);
                fullFxButton.ToolTip = "Reaper Inferno: full professional Main Chat FX preset.";
                fullFxButton.Click += FullFxButton_Click;
                lowFullRow.Children.Add(fullFxButton);
                masterBody.Children.Add(lowFullRow);

                // The handler is attached only after SelectedItem has been set, so filling in the
                // current value does not fire a change, apply settings or queue another rebuild.
                fxMasterComboBox.SelectionChanged += FxMasterComboBox_SelectionChanged;

                Border presetPanel = CreateFxPanel(
                    "PRO PRESET",
                    "Presets configure only proven renderer/surface effects plus the optimized particle/background pipeline.",
                    cyanBrush);
                StackPanel presetBody = presetPanel.Child as StackPanel;
                fxPresetComboBox = CreateSettingsComboBox();
                fxPresetComboBox.Items.Add("Reaper Inferno");
                fxPresetComboBox.Items.Add("Cyber Neon");
                fxPresetComboBox.Items.Add("Phantom Drift");
                fxPresetComboBox.Items.Add("Minimal Pro");
                fxPresetComboBox.Items.Add("Custom");
                // The stored preset name is passed through FxManager.NormalizePreset before it is
                // matched against the five item strings.
                fxPresetComboBox.SelectedItem = FxManager.NormalizePreset(owner.selectedFxPreset);
                fxPresetComboBox.Margin = new Thickness(0, 6, 0, 0);
                fxPresetComboBox.MaxDropDownHeight = 190;
                presetBody.Children.Add(fxPresetComboBox);

                // As with the master combo, hooking after the initial selection keeps the restore
                // from counting as a user choice.
                fxPresetComboBox.SelectionChanged += FxPresetComboBox_SelectionChanged;

                Border displayPanel = CreateFxPanel(
                    "DISPLAY PROFILE",
                    string.IsNullOrWhiteSpace(owner.selectedScreenSizeProfile) ? "Default profile" : owner.selectedScreenSizeProfile,
                    pinkBrush);
                StackPanel displayProfileBody = displayPanel.Child as StackPanel;
                screenSizeComboBox = CreateSettingsComboBox();
                // Items are ScreenSizeItem objects, and DisplayMemberPath makes the dropdown show
                // each item's Name property.
                screenSizeComboBox.DisplayMemberPath = "Name";
                // ItemsSource is cleared before Items.Clear because WPF does not allow changes to
                // the Items collection while an ItemsSource is set.
                screenSizeComboBox.ItemsSource = null;
                screenSizeComboBox.Items.Clear();

                List<ScreenSizeItem> screenProfiles = owner.GetScreenSizeProfiles();

                for (int i = 0; i < screenProfiles.Count; i++)
                {
                    screenSizeComboBox.Items.Add(screenProfiles[i]);
                }

                // Picking the entry that matches the stored profile name is left to owner. No
                // SelectionChanged handler is attached to this combo on this page.
                owner.SelectScreenSizeInComboBox(screenSizeComboBox, owner.selectedScreenSizeProfile);
                screenSizeComboBox.Margin = new Thickness(0, 6, 0, 0);
                screenSizeComboBox.MaxDropDownHeight = 240;
                displayProfileBody.Children.Add(screenSizeComboBox);

                Grid.SetColumn(masterPanel, 0);
                Grid.SetColumn(presetPanel, 2);
                Grid.SetColumn(displayPanel, 4);
                topRow.Children.Add(masterPanel);
                topRow.Children.Add(presetPanel);
                topRow.Children.Add(displayPanel);
                panel.Children.Add(topRow);

                // Two equal columns with a 10-pixel gutter. The left stack holds the motion-layer
                // and frame cards; the right stack holds the cursor card and the status summary.
                Grid effectsRow = new Grid();
                effectsRow.Margin = new Thickness(0, 0, 0, 8);
                effectsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                effectsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                effectsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                StackPanel leftColumn = new StackPanel();
                StackPanel rightColumn = new StackPanel();
                Grid.SetColumn(leftColumn, 0);
                Grid.SetColumn(rightColumn, 2);
                effectsRow.Children.Add(leftColumn);
                effectsRow.Children.Add(rightColumn);

                Border effectsPanel = CreateFxPanel(
                    "RENDERED MOTION LAYERS",
                    "Frame-synchronized DrawingVisual layers. Each switch below maps directly to a renderer feature.",
                    cyanBrush);
                StackPanel effectsBody = effectsPanel.Child as StackPanel;
                // Each checkbox starts from its owner flag and receives fxMasterEnabled as the
                // enabled argument. When the master engine is off, CreateFxCheck builds every
                // effect box dimmed.
                fxReaperPulseCheckBox = CreateFxCheck("Reaper watermark pulse", owner.fxReaperPulseEnabled, owner.fxMasterEnabled);
                fxScanLineCheckBox = CreateFxCheck("Chat scan line", owner.fxScanLineEnabled, owner.fxMasterEnabled);
                fxEnergySweepCheckBox = CreateFxCheck("Energy sweep bands", owner.fxEnergySweepEnabled, owner.fxMasterEnabled);
                fxMainShineCheckBox = CreateFxCheck("Main surface shine sweep", owner.fxMainShineEnabled, owner.fxMasterEnabled);
                fxEmberWindCheckBox = CreateFxCheck("Pooled ember particles", owner.fxEmberWindEnabled, owner.fxMasterEnabled);
                fxGhostParticlesCheckBox = CreateFxCheck("Phantom drift particles", owner.fxGhostParticlesEnabled, owner.fxMasterEnabled);
                fxFloatingSparksCheckBox = CreateFxCheck("Floating cyan micro-sparks", owner.fxFloatingSparksEnabled, owner.fxMasterEnabled);
                effectsBody.Children.Add(fxReaperPulseCheckBox);
                effectsBody.Children.Add(fxScanLineCheckBox);
                effectsBody.Children.Add(fxEnergySweepCheckBox);
                effectsBody.Children.Add(fxMainShineCheckBox);
                effectsBody.Children.Add(fxEmberWindCheckBox);
                effectsBody.Children.Add(fxGhostParticlesCheckBox);
                effectsBody.Children.Add(fxFloatingSparksCheckBox);
                leftColumn.Children.Add(effectsPanel);

                Border windowFxPanel = CreateFxPanel(
                    "MAIN CHAT FRAME + HEADER",
                    "Dedicated in-window accent layers: visible, lightweight, and never clipped outside the app. Utility windows stay static.",
                    cyanBrush);
                StackPanel windowFxBody = windowFxPanel.Child as StackPanel;
                fxHeaderGlowCheckBox = CreateFxCheck("Header logo glow pulse", owner.fxHeaderGlowEnabled, owner.fxMasterEnabled);
                fxFrameGlowCheckBox = CreateFxCheck("Static frame accent glow", owner.fxFrameGlowEnabled, owner.fxMasterEnabled);
                fxWindowPulseCheckBox = CreateFxCheck("Outer frame opacity pulse", owner.fxWindowBorderPulseEnabled, owner.fxMasterEnabled);
                windowFxBody.Children.Add(fxHeaderGlowCheckBox);
                windowFxBody.Children.Add(fxFrameGlowCheckBox);
                windowFxBody.Children.Add(fxWindowPulseCheckBox);
                leftColumn.Children.Add(windowFxPanel);

                Border cursorFxPanel = CreateFxPanel(
                    "CURSOR PARTICLE FX",
                    "Direct Main Chat pointer input drives the DrawingVisual renderer. Trail, burst, and aura are independent with no hidden master switch.",
                    pinkBrush);
                StackPanel cursorFxBody = cursorFxPanel.Child as StackPanel;
                fxCursorTrailCheckBox = CreateFxCheck("Cursor particle trail", owner.fxCursorTrailEnabled, owner.fxMasterEnabled);
                fxClickBurstCheckBox = CreateFxCheck("Click particle burst", owner.fxClickBurstEnabled, owner.fxMasterEnabled);
                fxCursorGlowCheckBox = CreateFxCheck("Cursor glow aura", owner.fxCursorGlowEnabled, owner.fxMasterEnabled);
                cursorFxBody.Children.Add(fxCursorTrailCheckBox);
                cursorFxBody.Children.Add(fxClickBurstCheckBox);
                cursorFxBody.Children.Add(fxCursorGlowCheckBox);
                rightColumn.Children.Add(cursorFxPanel);

                Border effectsSummaryPanel = CreateFxPanel(
                    "LIVE ENGINE STATUS",
                    "Every visible control is live. Advanced quality, FPS, sprite images, particle density, and animated background scenes are in Particle Control Center.",
                    greenBrush);
                StackPanel effectsSummaryBody = effectsSummaryPanel.Child as StackPanel;
                // These status rows are snapshots taken at build time. They are current after each
                // rebuild, but a checkbox toggle alone does not rebuild the page, so it does not
                // update them.
                effectsSummaryBody.Children.Add(CreateStatusRow("Master", owner.fxMasterEnabled ? "ON" : "OFF"));
                effectsSummaryBody.Children.Add(CreateStatusRow("Preset", owner.selectedFxPreset));
                // The renderer row joins the quality mode, the frame rate and an optional suffix.
                // For example, a mode named High at 60 with adaptive on reads "High @ 60 FPS +
                // adaptive".
                effectsSummaryBody.Children.Add(CreateStatusRow("Renderer", owner.fxRendererQualityMode + " @ " + owner.fxTargetFrameRate.ToString() + " FPS" + (owner.fxAdaptiveRendererEnabled ? " + adaptive" : "")));
                effectsSummaryBody.Children.Add(CreateStatusRow("Health", owner.FormatFxRendererStats()));
                effectsSummaryBody.Children.Add(CreateStatusRow("Background", owner.GetFxBackgroundSceneStatus()));
                effectsSummaryBody.Children.Add(CreateStatusRow("Particle sprite", owner.GetFxParticleImageStatus()));
                rightColumn.Children.Add(effectsSummaryPanel);
                panel.Children.Add(effectsRow);

                // Hooking happens after every box has its initial state, so building the page
                // raises no apply calls. The label becomes the start of the system message, as in
                // "Chat scan line enabled.".
                HookFxCheckBox(fxReaperPulseCheckBox, value => owner.fxReaperPulseEnabled = value, "Reaper watermark pulse");
                HookFxCheckBox(fxScanLineCheckBox, value => owner.fxScanLineEnabled = value, "Chat scan line");
                HookFxCheckBox(fxEnergySweepCheckBox, value => owner.fxEnergySweepEnabled = value, "Energy sweep");
                HookFxCheckBox(fxMainShineCheckBox, value => owner.fxMainShineEnabled = value, "Main surface shine");
                HookFxCheckBox(fxEmberWindCheckBox, value => owner.fxEmberWindEnabled = value, "Ember particles");
                HookFxCheckBox(fxGhostParticlesCheckBox, value => owner.fxGhostParticlesEnabled = value, "Phantom drift particles");
                HookFxCheckBox(fxFloatingSparksCheckBox, value => owner.fxFloatingSparksEnabled = value, "Floating sparks");
                HookFxCheckBox(fxHeaderGlowCheckBox, value => owner.fxHeaderGlowEnabled = value, "Header glow pulse");
                HookFxCheckBox(fxFrameGlowCheckBox, value => owner.fxFrameGlowEnabled = value, "Frame accent glow");
                HookFxCheckBox(fxWindowPulseCheckBox, value => owner.fxWindowBorderPulseEnabled = value, "Outer frame pulse");
                // Each of the three cursor handlers stores its own flag and then recomputes
                // fxMouseMagicEnabled as the OR of all three. For example, turning the trail off
                // while the burst is on leaves it true; it becomes false only once trail, burst
                // and glow are all off.
                HookFxCheckBox(fxCursorTrailCheckBox, value =>
                {
                    owner.fxCursorTrailEnabled = value;
                    owner.fxMouseMagicEnabled = owner.fxCursorTrailEnabled || owner.fxClickBurstEnabled || owner.fxCursorGlowEnabled;
                }, "Cursor particle trail");
                HookFxCheckBox(fxClickBurstCheckBox, value =>
                {
                    owner.fxClickBurstEnabled = value;
                    owner.fxMouseMagicEnabled = owner.fxCursorTrailEnabled || owner.fxClickBurstEnabled || owner.fxCursorGlowEnabled;
                }, "Click particle burst");
                HookFxCheckBox(fxCursorGlowCheckBox, value =>
                {
                    owner.fxCursorGlowEnabled = value;
                    owner.fxMouseMagicEnabled = owner.fxCursorTrailEnabled || owner.fxClickBurstEnabled || owner.fxCursorGlowEnabled;
                }, "Cursor glow aura");

                // One row of five equal cells, one per preset button; each button's margin spaces
                // it within its cell.
                UniformGrid presetButtons = new UniformGrid();
                presetButtons.Columns = 5;
                presetButtons.Rows = 1;
                presetButtons.Margin = new Thickness(0, 0, 0, 8);

                Button reaperPresetButton = CreateActionButton("INFERNO", false, 120, 30);
                reaperPresetButton.Margin = new Thickness(0, 0, 6, 0);
                reaperPresetButton.Click += ReaperPresetButton_Click;
                presetButtons.Children.Add(reaperPresetButton);

                Button cyberPresetButton = CreateActionButton("CYBER", false, 120, 30);
                cyberPresetButton.Margin = new Thickness(3, 0, 3, 0);
                cyberPresetButton.Click += CyberPresetButton_Click;
                presetButtons.Children.Add(cyberPresetButton);

                Button phantomPresetButton = CreateActionButton("PHANTOM", false, 120, 30);
                phantomPresetButton.Margin = new Thickness(3, 0, 3, 0);
                phantomPresetButton.Click += PhantomPresetButton_Click;
                presetButtons.Children.Add(phantomPresetButton);

                Button ultraPresetButton = CreateActionButton("MINIMAL PRO", false, 120, 30);
                ultraPresetButton.Margin = new Thickness(3, 0, 3, 0);
                ultraPresetButton.Click += UltraPresetButton_Click;
                presetButtons.Children.Add(ultraPresetButton);

                Button offPresetButton = CreateActionButton("ALL FX OFF", true, 120, 30);
                offPresetButton.Margin = new Thickness(6, 0, 0, 0);
                offPresetButton.Click += OffPresetButton_Click;
                presetButtons.Children.Add(offPresetButton);

                panel.Children.Add(presetButtons);

                panel.Children.Add(CreateNoteText("All controls above apply immediately. Particle Control Center contains renderer quality, adaptive frame protection, FPS target, particle images, density/speed/opacity/size controls, and animated background scenes."));
                return panel;
            }

            /// <summary>
            /// Rebuilds the page by queuing BuildGraphicsPanel on the settings window's dispatcher
            /// at Background priority and placing the result in contentHost. The callers are event
            /// handlers of controls on this same page, so the swap happens after the current
            /// handler has returned rather than while it is still running. Nothing is queued when
            /// settingsWindow is null.
            /// </summary>
            internal void RefreshGraphicsPanel()
            {
                try
                {
                    if (settingsWindow != null && settingsWindow.Dispatcher != null)
                    {
                        settingsWindow.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The queued rebuild runs later on the dispatcher, outside the outer
                            // try, so it needs its own catch to log failures.
                            try { contentHost.Content = BuildGraphicsPanel(); }
                            catch (Exception ex) { AppLogger.Error("Graphics panel rebuild failed.", ex); }
                        }), DispatcherPriority.Background);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("RefreshGraphicsPanel failed.", ex);
                }
            }

            internal void ApplyGraphicsChoice(string systemMessage)
            {
                try
                {
                    // This runs first, so the status text below reads the flags after owner has
                    // processed the change.
                    owner.RefreshFxUiAfterChange(systemMessage);

                    // The subtitle, its color, the outer glow border and the footer hint all
                    // follow fxMasterEnabled. ON uses green text and a cyan glow; OFF uses soft
                    // text and a pink glow.
                    subtitleText.Text = owner.fxMasterEnabled
                        ? "MAIN CHAT FX ON  •  live controls active"
                        : "MAIN CHAT FX OFF  •  utility windows remain static";
                    subtitleText.Foreground = owner.fxMasterEnabled ? greenBrush : softTextBrush;

                    outerGlow.BorderBrush = owner.fxMasterEnabled ? cyanBrush : pinkBrush;

                    footerHintText.Text = owner.fxMasterEnabled
                        ? "Main Chat FX update applied live. Auxiliary windows stay static."
                        : "Main Chat FX OFF. Auxiliary windows stay static.";

                    // Turning the master off also calls closeSettingsFxOverlay; with the master
                    // on, the overlay is not touched here.
                    if (!owner.fxMasterEnabled)
                        closeSettingsFxOverlay();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("ApplyGraphicsChoice failed.", ex);
                }
            }

            /// <summary>
            /// Builds a rounded card with an accent border. Its Child is always a StackPanel
            /// holding a wrapped title and, when body has text, a wrapped note. Callers rely on
            /// this to cast Child and append their own controls.
            /// </summary>
            internal Border CreateFxPanel(string title, string body, Brush accent)
            {
                Border shell = new Border();
                shell.Margin = new Thickness(0, 0, 0, 8);
                shell.Padding = new Thickness(16, 14, 16, 14);
                // The fixed background color goes through RczSkinManager.AdaptColor, so the card
                // follows the current skin.
                shell.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(180, 4, 14, 20)));
                shell.BorderBrush = accent;
                shell.BorderThickness = new Thickness(1.35);
                shell.CornerRadius = new CornerRadius(9);
                shell.VerticalAlignment = VerticalAlignment.Top;
                // The glow color is chosen by a reference comparison with pinkBrush. Pink cards
                // get the skin's secondary accent; any other brush, including greenBrush and
                // cyanBrush, gets the UI accent color. ShadowDepth 0 centers the shadow around the
                // card.
                shell.Effect = new DropShadowEffect
                {
                    Color = accent == pinkBrush ? RczSkinManager.CurrentAccentSecondaryColor : RczSkinManager.CurrentUiAccentColor,
                    BlurRadius = 10,
                    ShadowDepth = 0,
                    Opacity = 0.30
                };

                StackPanel stack = new StackPanel();

                TextBlock titleText = new TextBlock();
                titleText.Text = title;
                titleText.Foreground = accent;
                titleText.FontSize = 14.5;
                titleText.FontWeight = FontWeights.ExtraBold;
                titleText.Margin = new Thickness(0, 0, 0, 3);
                titleText.TextWrapping = TextWrapping.Wrap;
                titleText.TextTrimming = TextTrimming.None;
                stack.Children.Add(titleText);

                // A null, empty or whitespace body adds no text block, so the title is the only
                // child.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    TextBlock bodyText = CreateNoteText(body);
                    bodyText.Margin = new Thickness(0, 0, 0, 2);
                    bodyText.TextWrapping = TextWrapping.Wrap;
                    bodyText.TextTrimming = TextTrimming.None;
                    stack.Children.Add(bodyText);
                }

                shell.Child = stack;
                return shell;
            }

            internal CheckBox CreateFxCheck(string text, bool isChecked, bool enabled)
            {
                CheckBox checkBox = CreateSettingsCheckBox(text, isChecked, enabled);
                checkBox.Margin = new Thickness(0, 4, 0, 4);
                // When enabled is false, the box is also shown in soft text at 45 percent opacity
                // on top of whatever CreateSettingsCheckBox does with the flag.
                checkBox.Foreground = enabled ? whiteBrush : softTextBrush;
                checkBox.Opacity = enabled ? 1.0 : 0.45;
                return checkBox;
            }

            /// <summary>
            /// The setter always runs, so the flag on owner tracks the checkbox. The live apply is
            /// skipped during a UI restore, or when the label is the "MAIN_CHAT_FX_BATCH" marker,
            /// so batch changes do not apply once per box.
            /// </summary>
            internal void HookFxCheckBox(CheckBox checkBox, Action<bool> setter, string label)
            {
                // A null checkbox is skipped without attaching anything.
                if (checkBox == null)
                    return;

                checkBox.Checked += delegate
                {
                    // The flag is written before the live apply, so ApplyGraphicsChoice and owner
                    // read the new value.
                    setter(true);

                    if (!owner.uiRestoreInProgress && label != "MAIN_CHAT_FX_BATCH")
                    {
                        ApplyGraphicsChoice(label + " enabled.");
                    }
                };

                checkBox.Unchecked += delegate
                {
                    setter(false);

                    if (!owner.uiRestoreInProgress && label != "MAIN_CHAT_FX_BATCH")
                    {
                        ApplyGraphicsChoice(label + " disabled.");
                    }
                };
            }

            /// <summary>
            /// Has the same effect as the MINIMAL PRO button: ApplyUltraLowDefaultFx sets owner's
            /// state, ApplyGraphicsChoice reports and restyles, and RefreshGraphicsPanel queues a
            /// rebuild.
            /// </summary>
            internal void LowFxButton_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    owner.ApplyUltraLowDefaultFx();
                    ApplyGraphicsChoice("Minimal Pro performance profile enabled.");
                    // The rebuild comes last because new controls read owner's fields at build
                    // time. Their handlers are attached after their initial state is set, so the
                    // rebuild does not apply settings a second time.
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    // Failures are logged with AppLogger and not rethrown, as in every handler on
                    // this page.
                    AppLogger.Error("Low FX button failed.", ex);
                }
            }

            /// <summary>
            /// Unlike the INFERNO button, this sets fxMasterEnabled to true before applying the
            /// Reaper Inferno defaults, so it also works starting from the OFF state.
            /// </summary>
            internal void FullFxButton_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    owner.lowFxMode = false;
                    owner.fxMasterEnabled = true;
                    owner.ApplyFxPresetDefaults("Reaper Inferno");
                    ApplyGraphicsChoice("Reaper Inferno full FX profile enabled.");
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Full FX button failed.", ex);
                }
            }

            /// <summary>
            /// Only the text "FX ON", compared ignoring case, turns the master on; anything else,
            /// including a null selection, turns it off. lowFxMode is set to the opposite of the
            /// master flag. For example, choosing "FX OFF" leaves master false, lowFxMode true and
            /// the message "FX engine disabled.".
            /// </summary>
            internal void FxMasterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
            {
                try
                {
                    string selected = fxMasterComboBox.SelectedItem as string;
                    owner.fxMasterEnabled = string.Equals(selected, "FX ON", StringComparison.OrdinalIgnoreCase);
                    owner.lowFxMode = !owner.fxMasterEnabled;

                    // Switching on while the stored preset is Minimal Pro applies the ultra-low
                    // profile again through ForceUltraLowFxProfile.
                    if (owner.fxMasterEnabled && string.Equals(owner.selectedFxPreset, "Minimal Pro", StringComparison.OrdinalIgnoreCase))
                        owner.ForceUltraLowFxProfile();

                    ApplyGraphicsChoice(owner.fxMasterEnabled ? "FX engine enabled." : "FX engine disabled.");
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("FX master dropdown changed failed.", ex);
                }
            }

            /// <summary>
            /// A null or whitespace selection returns before any state changes. lowFxMode becomes
            /// true only for "Minimal Pro", compared ignoring case. Every other item, including
            /// Custom, clears it before its defaults are applied.
            /// </summary>
            internal void FxPresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
            {
                try
                {
                    string selected = fxPresetComboBox.SelectedItem as string;

                    if (string.IsNullOrWhiteSpace(selected))
                        return;

                    owner.lowFxMode = string.Equals(selected, "Minimal Pro", StringComparison.OrdinalIgnoreCase);
                    owner.ApplyFxPresetDefaults(selected);
                    // The message reads selectedFxPreset after the apply, not the raw combo text,
                    // so it reports the value owner actually stored.
                    ApplyGraphicsChoice("FX preset applied: " + owner.selectedFxPreset + ".");
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("FX preset changed failed.", ex);
                }
            }

            /// <summary>
            /// Each named preset button clears lowFxMode and applies that preset's defaults without
            /// setting fxMasterEnabled here, then reports, restyles and queues a rebuild.
            /// </summary>
            internal void ReaperPresetButton_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    owner.lowFxMode = false;
                    owner.ApplyFxPresetDefaults("Reaper Inferno");
                    ApplyGraphicsChoice("Reaper Inferno preset enabled.");
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Reaper Inferno preset button failed.", ex);
                }
            }

            /// <summary>
            /// Follows the same sequence as the INFERNO button with the Cyber Neon defaults.
            /// </summary>
            internal void CyberPresetButton_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    owner.lowFxMode = false;
                    owner.ApplyFxPresetDefaults("Cyber Neon");
                    ApplyGraphicsChoice("Cyber Neon preset enabled.");
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Cyber Neon preset button failed.", ex);
                }
            }

            /// <summary>
            /// Follows the same sequence as the INFERNO button with the Phantom Drift defaults.
            /// </summary>
            internal void PhantomPresetButton_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    owner.lowFxMode = false;
                    owner.ApplyFxPresetDefaults("Phantom Drift");
                    ApplyGraphicsChoice("Phantom Drift preset enabled.");
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Phantom Drift preset button failed.", ex);
                }
            }

            /// <summary>
            /// Has the same effect as LOW FX; only the system message differs.
            /// </summary>
            internal void UltraPresetButton_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    owner.ApplyUltraLowDefaultFx();
                    ApplyGraphicsChoice("Minimal Pro preset enabled.");
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Minimal Pro preset button failed.", ex);
                }
            }

            internal void OffPresetButton_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    // ApplyGraphicsChoice runs after this call and reads fxMasterEnabled, so the
                    // subtitle, glow and overlay follow whatever master value ApplyAllFxOffDefault
                    // leaves on owner.
                    owner.ApplyAllFxOffDefault();
                    ApplyGraphicsChoice("All Main Chat FX disabled.");
                    RefreshGraphicsPanel();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("All FX Off button failed.", ex);
                }
            }
        }
    }
}

/*
 * Builds the sound page of the settings window: status tiles, app-sound checkboxes, two live level
 * meters, microphone and speaker pickers, two volume sliders and a row of quick action buttons.
 * The built controls are kept in fields of SettingsWindowContext, not locals, so they stay
 * reachable after the builder returns; RefreshAudioDeviceLists and the preset handlers work
 * through those fields. A background DispatcherTimer polls the owner's current mic and incoming
 * level percentages every 120 ms and resizes the meter fill bars. Slider moves, presets and
 * checkbox changes stay in the controls and are not written to the owner here, which is why the
 * preset messages tell the user to press SAVE SETTINGS.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Net.Http;
using System.Linq;
using System.Windows.Interop;

using SIPSorceryMedia.Abstractions;
using NAudio.Wave;
using NAudio.Codecs;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using Concentus.Structs;
using SIPSorcery.Net;
namespace ObneBex 
{
    public partial class MainWindow : Window
    {
        private sealed partial class SettingsWindowContext
        {
            /// <summary>
            /// Builds the page top to bottom. EnsureSoundPreferencesLoaded runs before the
            /// checkboxes read soundEffectsEnabled and notificationSoundsEnabled, so they start
            /// from the loaded values. RefreshAudioDeviceLists runs last, because it uses
            /// inputComboBox and outputComboBox, which are only created partway through.
            /// </summary>
            internal UIElement BuildSoundSettingsPanel()
            {
                StackPanel soundPage = new StackPanel();
                soundPage.Margin = new Thickness(8.0, 6.0, 8.0, 16.0);
                TextBlock headingText = CreateHeading("SOUND SETTINGS");
                headingText.FontSize = 20.0;
                headingText.Margin = new Thickness(0.0, 0.0, 0.0, 3.0);
                soundPage.Children.Add(headingText);
                soundPage.Children.Add(MainWindow.CreateNoteText("Choose your microphone, speaker output, voice volume, and quick voice options. Press SAVE SETTINGS when finished."));
                // Five columns: three equal star columns with two fixed 8-pixel gaps between them.
                // The tiles go in columns 0, 2 and 4, so each gets a third of the remaining width.
                Grid statusTilesGrid = new Grid();
                statusTilesGrid.Margin = new Thickness(0.0, 3.0, 0.0, 6.0);
                statusTilesGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                statusTilesGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(8.0)
                });
                statusTilesGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                statusTilesGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(8.0)
                });
                statusTilesGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                // Each tile shows the owner's state at the moment the page is built. The tiles are
                // locals, and nothing here rewrites them later, including the mute toggle below.
                Border voiceStatusTile = CreateStatusTile("VOICE STATUS", owner.voiceEnabled ? "ONLINE" : "STANDBY", owner.voiceEnabled ? (greenBrush) : (cyanBrush));
                Grid.SetColumn(voiceStatusTile, 0);
                statusTilesGrid.Children.Add(voiceStatusTile);
                Border talkModeTile = CreateStatusTile("TALK MODE", owner.openMicEnabled ? "OPEN MIC" : "PUSH TO TALK", owner.openMicEnabled ? (greenBrush) : (cyanBrush));
                Grid.SetColumn(talkModeTile, 2);
                statusTilesGrid.Children.Add(talkModeTile);
                Border incomingSoundTile = CreateStatusTile("INCOMING SOUND", owner.muteVoice ? "MUTED" : "LIVE", owner.muteVoice ? (pinkBrush) : (greenBrush));
                Grid.SetColumn(incomingSoundTile, 4);
                statusTilesGrid.Children.Add(incomingSoundTile);
                soundPage.Children.Add(statusTilesGrid);
                // Loads the app sound flags before the checkboxes read them. If this call came
                // after the checkboxes were built, they could show unloaded defaults.
                owner.EnsureSoundPreferencesLoaded();
                Border appSoundsCard = CreateSoundCard("APP SOUND PREFERENCES", "Choose which RCZ application sounds are allowed. Voice chat audio is controlled separately.", greenBrush);
                // CreateSoundCard always sets Child to a StackPanel, so this cast yields the
                // card's content panel. Rows appended to it appear below the title and subtitle.
                StackPanel appSoundsCardPanel = appSoundsCard.Child as StackPanel;
                // Kept in a field, not a local. The box is only seeded from
                // owner.soundEffectsEnabled; ticking it does not change the owner here.
                soundEffectsCheckBox = new CheckBox();
                soundEffectsCheckBox.Content = "Sound Effects";
                soundEffectsCheckBox.IsChecked = owner.soundEffectsEnabled;
                soundEffectsCheckBox.Foreground = (whiteBrush);
                soundEffectsCheckBox.FontSize = 12.0;
                soundEffectsCheckBox.FontWeight = FontWeights.Bold;
                soundEffectsCheckBox.Margin = new Thickness(0.0, 6.0, 0.0, 2.0);
                soundEffectsCheckBox.ToolTip = "Buttons, hover feedback, errors, join/leave, and voice on/off feedback.";
                appSoundsCardPanel.Children.Add(soundEffectsCheckBox);
                TextBlock soundEffectsNote = MainWindow.CreateNoteText("Buttons, hover feedback, errors, join/leave, and voice on/off feedback.");
                soundEffectsNote.Margin = new Thickness(24.0, 0.0, 0.0, 7.0);
                appSoundsCardPanel.Children.Add(soundEffectsNote);
                notificationSoundsCheckBox = new CheckBox();
                notificationSoundsCheckBox.Content = "Notification Sounds";
                notificationSoundsCheckBox.IsChecked = owner.notificationSoundsEnabled;
                notificationSoundsCheckBox.Foreground = (whiteBrush);
                notificationSoundsCheckBox.FontSize = 12.0;
                notificationSoundsCheckBox.FontWeight = FontWeights.Bold;
                notificationSoundsCheckBox.Margin = new Thickness(0.0, 3.0, 0.0, 2.0);
                notificationSoundsCheckBox.ToolTip = "Message, private-message, friend-request, invite, and alert sounds.";
                appSoundsCardPanel.Children.Add(notificationSoundsCheckBox);
                TextBlock notificationSoundsNote = MainWindow.CreateNoteText("Messages, private messages, friend requests, invites, and attention alerts. Visual notifications stay enabled.");
                notificationSoundsNote.Margin = new Thickness(24.0, 0.0, 0.0, 2.0);
                appSoundsCardPanel.Children.Add(notificationSoundsNote);
                soundPage.Children.Add(appSoundsCard);
                Grid metersGrid = MainWindow.CreateTwoColumnGrid();
                // These start as null because CreateLevelMeterCard assigns them through out
                // parameters. The timer's tick delegate captures them and reads them on every
                // tick.
                Border liveMicFill = null;
                Border liveIncomingFill = null;
                TextBlock liveMicValueText = null;
                TextBlock liveIncomingValueText = null;
                Border micMeterCard = CreateLevelMeterCard("LIVE MIC METER", "Real-time mic level mirror from the main voice engine.", (cyanBrush), out liveMicFill, out liveMicValueText);
                Border incomingMeterCard = CreateLevelMeterCard("LIVE INCOMING METER", "Real-time incoming voice level mirror from the main voice engine.", (pinkBrush), out liveIncomingFill, out liveIncomingValueText);
                Grid.SetColumn(micMeterCard, 0);
                Grid.SetColumn(incomingMeterCard, 2);
                metersGrid.Children.Add(micMeterCard);
                metersGrid.Children.Add(incomingMeterCard);
                soundPage.Children.Add(metersGrid);
                // Background priority lets the meter updates yield to input and rendering. The
                // timer is kept in a field, so other code can reach it after this method returns.
                soundDashboardMeterTimer = new DispatcherTimer(DispatcherPriority.Background);
                soundDashboardMeterTimer.Interval = TimeSpan.FromMilliseconds(120.0);
                soundDashboardMeterTimer.Tick += delegate
                {
                    // Any exception in a tick is caught and logged, so a bad tick does not escape
                    // the dispatcher. The timer keeps running and the next tick tries again.
                    try
                    {
                        // Clamps level to 0..100 and sets the fill width to that share of the
                        // track's inner width. The track's width minus 4 is used because the track
                        // border (1 each side) and the fill margin (1 each side) take up 4 pixels.
                        // Example: a 204-pixel track at level 37 gives 200 * 37 / 100 = 74 pixels.
                        // A level of 150 clamps to 100 and fills all 200 pixels, and -5 clamps to
                        // 0.
                        Action<Border, TextBlock, int> drawMeter = delegate (Border fill, TextBlock text, int level)
                        {
                            if (fill != null)
                            {
                                // The fill's parent is the meterTrack Border built in
                                // CreateLevelMeterCard. If there is no parent, a fixed 160-pixel
                                // width is used instead.
                                FrameworkElement meterTrack = fill.Parent as FrameworkElement;
                                // ActualWidth is 0 before the first layout pass, and Math.Max
                                // keeps the result at 0 rather than -4. So the bar stays empty
                                // until the page has been measured.
                                double trackWidth = ((meterTrack != null) ? Math.Max(0.0, meterTrack.ActualWidth - 4.0) : 160.0);
                                fill.Width = trackWidth * Math.Max(0, Math.Min(100, level)) / 100.0;
                                if (text != null)
                                {
                                    // Uses the same clamp as the width, so the percent text and
                                    // the bar always agree.
                                    text.Text = Math.Max(0, Math.Min(100, level)) + "%";
                                }
                            }
                        };
                        // The owner's level fields are polled, not pushed. The meters show
                        // whatever value those fields hold at each 120 ms tick.
                        drawMeter(liveMicFill, liveMicValueText, owner.currentMicLevelPercent);
                        drawMeter(liveIncomingFill, liveIncomingValueText, owner.currentIncomingLevelPercent);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("CreateStatusTile failed.", ex);
                    }
                };
                soundDashboardMeterTimer.Start();
                Grid devicesGrid = MainWindow.CreateTwoColumnGrid();
                Border microphoneInputCard = CreateSoundCard("MICROPHONE INPUT", "Choose the microphone used for voice chat.", (cyanBrush));
                StackPanel microphoneInputCardPanel = microphoneInputCard.Child as StackPanel;
                // DisplayMemberPath "Name" makes the drop-down show each device item's Name
                // property instead of the item's ToString text.
                inputComboBox = CreateSettingsComboBox();
                inputComboBox.DisplayMemberPath = "Name";
                inputComboBox.MinHeight = 44.0;
                microphoneInputCardPanel.Children.Add(inputComboBox);
                StackPanel microphoneButtonRow = new StackPanel();
                microphoneButtonRow.Orientation = Orientation.Horizontal;
                microphoneButtonRow.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
                // The REFRESH buttons under both device cards refresh both the input and output
                // lists. They differ only in colour and in the message they log.
                Button inputRefreshButton = MainWindow.CreateActionButton("REFRESH", mauve: false, 92.0, 30.0);
                inputRefreshButton.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
                microphoneButtonRow.Children.Add(inputRefreshButton);
                Button micTestButton = MainWindow.CreateActionButton("MIC TEST", mauve: false, 96.0, 30.0);
                micTestButton.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
                microphoneButtonRow.Children.Add(micTestButton);
                microphoneInputCardPanel.Children.Add(microphoneButtonRow);
                Border speakerOutputCard = CreateSoundCard("SPEAKER OUTPUT", "Choose where voice and app sounds will play.", (pinkBrush));
                StackPanel speakerOutputCardPanel = speakerOutputCard.Child as StackPanel;
                outputComboBox = CreateSettingsComboBox();
                outputComboBox.DisplayMemberPath = "Name";
                outputComboBox.MinHeight = 44.0;
                speakerOutputCardPanel.Children.Add(outputComboBox);
                StackPanel speakerButtonRow = new StackPanel();
                speakerButtonRow.Orientation = Orientation.Horizontal;
                speakerButtonRow.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
                Button outputRefreshButton = MainWindow.CreateActionButton("REFRESH", mauve: true, 92.0, 30.0);
                outputRefreshButton.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
                speakerButtonRow.Children.Add(outputRefreshButton);
                Button testSoundButton = MainWindow.CreateActionButton("TEST SOUND", mauve: true, 104.0, 30.0);
                speakerButtonRow.Children.Add(testSoundButton);
                speakerOutputCardPanel.Children.Add(speakerButtonRow);
                Grid.SetColumn(microphoneInputCard, 0);
                Grid.SetColumn(speakerOutputCard, 2);
                devicesGrid.Children.Add(microphoneInputCard);
                devicesGrid.Children.Add(speakerOutputCard);
                soundPage.Children.Add(devicesGrid);
                Grid volumesGrid = MainWindow.CreateTwoColumnGrid();
                Border micVolumeCard = CreateSoundCard("MICROPHONE VOLUME", "Adjust how loud your microphone sounds to other users.", (cyanBrush));
                StackPanel micVolumeCardPanel = micVolumeCard.Child as StackPanel;
                // Converts the stored multiplier to a whole percent. The int cast truncates, so
                // 1.05 shows 105% and 0.999 shows 99%.
                micVolumeLabel = CreateSectionLabel("MIC VOLUME: " + (int)(owner.micVolumeMultiplier * 100.0) + "%");
                micVolumeLabel.Margin = new Thickness(0.0, 4.0, 0.0, 3.0);
                micVolumeCardPanel.Children.Add(micVolumeLabel);
                // The slider works in percent (multiplier * 100). Turning a slider value back into
                // a multiplier is not done in this code.
                micVolumeSettingSlider = CreatePercentSlider(owner.micVolumeMultiplier * 100.0);
                micVolumeSettingSlider.Margin = new Thickness(0.0, 6.0, 0.0, 8.0);
                micVolumeCardPanel.Children.Add(micVolumeSettingSlider);
                TextBlock micVolumeNote = MainWindow.CreateNoteText("Recommended: 85% - 110%. Lower it if people hear clipping or distortion.");
                micVolumeCardPanel.Children.Add(micVolumeNote);
                Border speakerVolumeCard = CreateSoundCard("SPEAKER VOLUME", "Adjust how loud incoming voice sounds to you.", (pinkBrush));
                StackPanel speakerVolumeCardPanel = speakerVolumeCard.Child as StackPanel;
                speakerVolumeLabel = CreateSectionLabel("SPEAKER VOLUME: " + (int)(owner.speakerVolumeMultiplier * 100.0) + "%");
                speakerVolumeLabel.Margin = new Thickness(0.0, 4.0, 0.0, 3.0);
                speakerVolumeCardPanel.Children.Add(speakerVolumeLabel);
                speakerVolumeSettingSlider = CreatePercentSlider(owner.speakerVolumeMultiplier * 100.0);
                speakerVolumeSettingSlider.Margin = new Thickness(0.0, 6.0, 0.0, 8.0);
                speakerVolumeCardPanel.Children.Add(speakerVolumeSettingSlider);
                TextBlock speakerVolumeNote = MainWindow.CreateNoteText("Recommended: 80% - 100%. Raise it only if incoming voice is too quiet.");
                speakerVolumeCardPanel.Children.Add(speakerVolumeNote);
                Grid.SetColumn(micVolumeCard, 0);
                Grid.SetColumn(speakerVolumeCard, 2);
                volumesGrid.Children.Add(micVolumeCard);
                volumesGrid.Children.Add(speakerVolumeCard);
                soundPage.Children.Add(volumesGrid);
                Border quickActionsCard = CreateSoundCard("QUICK SOUND ACTIONS", "Quick tools for testing and resetting your sound setup.", (greenBrush));
                StackPanel quickActionsCardPanel = quickActionsCard.Child as StackPanel;
                StackPanel quickActionsButtonRow = new StackPanel();
                quickActionsButtonRow.Orientation = Orientation.Horizontal;
                quickActionsButtonRow.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
                Button resetLevelsButton = MainWindow.CreateActionButton("RESET LEVELS", mauve: false, 128.0, 30.0);
                resetLevelsButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                quickActionsButtonRow.Children.Add(resetLevelsButton);
                Button safeVoiceButton = MainWindow.CreateActionButton("SAFE VOICE", mauve: false, 112.0, 30.0);
                safeVoiceButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                quickActionsButtonRow.Children.Add(safeVoiceButton);
                // The caption is chosen from the current mute state. The click handler below
                // rewrites it after each toggle.
                Button muteIncomingButton = MainWindow.CreateActionButton(owner.muteVoice ? "UNMUTE ROOM" : "MUTE ROOM", mauve: true, 122.0, 30.0);
                muteIncomingButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                quickActionsButtonRow.Children.Add(muteIncomingButton);
                Button voiceOffButton = MainWindow.CreateActionButton("VOICE OFF", mauve: true, 104.0, 30.0);
                quickActionsButtonRow.Children.Add(voiceOffButton);
                quickActionsCardPanel.Children.Add(quickActionsButtonRow);
                soundPage.Children.Add(quickActionsCard);
                // Only updates the label text as the slider moves. The new value stays in the
                // slider until it is saved elsewhere. Programmatic changes from the preset buttons
                // also fire this, so the labels follow them.
                micVolumeSettingSlider.ValueChanged += delegate (object sender, RoutedPropertyChangedEventArgs<double> args)
                {
                    if (micVolumeLabel != null)
                    {
                        micVolumeLabel.Text = "MIC VOLUME: " + (int)args.NewValue + "%";
                    }
                };
                speakerVolumeSettingSlider.ValueChanged += delegate (object sender, RoutedPropertyChangedEventArgs<double> args)
                {
                    if (speakerVolumeLabel != null)
                    {
                        speakerVolumeLabel.Text = "SPEAKER VOLUME: " + (int)args.NewValue + "%";
                    }
                };
                inputRefreshButton.Click += OnInputRefreshClick;
                outputRefreshButton.Click += OnOutputRefreshClick;
                // Plays the click sound and posts a status line. This handler does not open or
                // test any audio device.
                micTestButton.Click += delegate
                {
                    owner.PlayButtonClickSound();
                    owner.AddClientStatusMessage("Mic test ready.");
                };
                // Plays the click sound through the owner and posts a system message. It does not
                // read the selected output device from outputComboBox.
                testSoundButton.Click += delegate
                {
                    owner.PlayButtonClickSound();
                    owner.AddSystemMessage("Speaker test played.");
                };
                resetLevelsButton.Click += OnResetLevelsClick;
                safeVoiceButton.Click += OnSafeVoiceClick;
                // Flips the owner's mute flag, then reads muteVoice again for the caption and
                // message. This way they show the state after SetIncomingVoiceMuted, not the value
                // requested.
                muteIncomingButton.Click += delegate
                {
                    owner.PlayButtonClickSound();
                    owner.SetIncomingVoiceMuted(!owner.muteVoice, "user toggled room playback");
                    muteIncomingButton.Content = (owner.muteVoice ? "UNMUTE ROOM" : "MUTE ROOM");
                    owner.UpdateVoiceButtons();
                    if (owner.muteVoice)
                    {
                        owner.AddSystemMessage("Incoming room voice muted.");
                    }
                    else
                    {
                        owner.AddSystemMessage("Incoming room voice unmuted.");
                    }
                };
                // Shuts voice down step by step: stop the engine, disable room voice, clear open
                // mic, force-release push-to-talk. Then the voice buttons are refreshed once,
                // after all the flags have changed.
                voiceOffButton.Click += delegate
                {
                    owner.PlayButtonClickSound();
                    owner.StopVoice();
                    owner.SetRoomVoiceEnabled(false, "room voice stopped");
                    owner.SetRoomOpenMic(false, "open mic unchecked");
                    owner.ForceReleaseRoomPushToTalk("room PTT released/reset");
                    owner.UpdateVoiceButtons();
                    owner.AddSystemMessage("Voice engine stopped from sound dashboard.");
                };
                // Fills both device lists now that the combo boxes exist, using the owner's saved
                // device numbers as the starting selection.
                RefreshAudioDeviceLists();
                return soundPage;
            }

            /// <summary>
            /// Returns a rounded Border whose Child is a StackPanel holding a title in the accent
            /// brush and an optional subtitle note. Callers cast Child back to StackPanel and
            /// append their own rows.
            /// </summary>
            internal Border CreateSoundCard(string title, string subtitle, Brush borderBrush)
            {
                Border card = new Border();
                card.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
                card.Padding = new Thickness(16.0, 14.0, 16.0, 14.0);
                // The card colour goes through RczSkinManager.AdaptColor, so the background
                // follows the current skin instead of a fixed ARGB value.
                card.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(244, 4, 14, 20)));
                card.BorderBrush = (borderBrush);
                card.BorderThickness = new Thickness(1.35);
                card.CornerRadius = new CornerRadius(9.0);
                card.Effect = new DropShadowEffect
                {
                    Color = ((borderBrush == pinkBrush) ? RczSkinManager.CurrentAccentSecondaryColor : RczSkinManager.CurrentUiAccentColor),
                    BlurRadius = 10.0,
                    ShadowDepth = 0.0,
                    Opacity = 0.3
                };
                StackPanel cardPanel = new StackPanel();
                TextBlock titleText = new TextBlock();
                titleText.Text = title;
                titleText.Foreground = (borderBrush);
                titleText.FontSize = 14.5;
                titleText.FontWeight = FontWeights.ExtraBold;
                titleText.Margin = new Thickness(0.0, 0.0, 0.0, 2.0);
                cardPanel.Children.Add(titleText);
                // A null, empty or whitespace subtitle adds no note, so the card does not get a
                // blank row under the title.
                if (!string.IsNullOrWhiteSpace(subtitle))
                {
                    TextBlock subtitleNote = MainWindow.CreateNoteText(subtitle);
                    subtitleNote.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
                    cardPanel.Children.Add(subtitleNote);
                }
                card.Child = cardPanel;
                return card;
            }

            /// <summary>
            /// Builds a sound card with a right-aligned percent label and a 14-pixel track holding
            /// a fill bar. The fill bar and label are handed back through out parameters for the
            /// timer to drive. The fill must stay the track's direct child, because drawMeter
            /// measures fill.Parent.
            /// </summary>
            internal Border CreateLevelMeterCard(string title, string label, Brush accentBrush, out Border fillBar, out TextBlock valueText)
            {
                Border card = CreateSoundCard(title, label, (accentBrush));
                StackPanel cardPanel = card.Child as StackPanel;
                // Starts at "0%". The timer overwrites it on its first tick.
                valueText = CreateSectionLabel("0%");
                valueText.Foreground = (accentBrush);
                valueText.HorizontalAlignment = HorizontalAlignment.Right;
                valueText.Margin = new Thickness(0.0, 2.0, 0.0, 3.0);
                cardPanel.Children.Add(valueText);
                Border meterTrack = new Border();
                meterTrack.Height = 14.0;
                meterTrack.CornerRadius = new CornerRadius(7.0);
                meterTrack.BorderBrush = (accentBrush);
                meterTrack.BorderThickness = new Thickness(1.0);
                meterTrack.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(7, 16, 21)));
                // Clips the fill bar and its glow to the track's bounds, so they cannot draw
                // outside the track.
                meterTrack.ClipToBounds = true;
                cardPanel.Children.Add(meterTrack);
                fillBar = new Border();
                // Left alignment with an explicit Width makes the bar grow from the left edge.
                // Starting at 0 means an empty meter until the first tick.
                fillBar.HorizontalAlignment = HorizontalAlignment.Left;
                fillBar.Width = 0.0;
                fillBar.CornerRadius = new CornerRadius(6.0);
                fillBar.Margin = new Thickness(1.0);
                fillBar.Background = (accentBrush);
                fillBar.Effect = new DropShadowEffect
                {
                    Color = ((accentBrush == pinkBrush) ? RczSkinManager.CurrentAccentSecondaryColor : RczSkinManager.CurrentUiAccentColor),
                    BlurRadius = 12.0,
                    ShadowDepth = 0.0,
                    Opacity = 0.75
                };
                meterTrack.Child = fillBar;
                return card;
            }

            /// <summary>
            /// Builds a small bordered tile with a muted title and a bold value in the accent
            /// colour. The value wraps, so long values such as PUSH TO TALK can take a second line
            /// in a narrow column.
            /// </summary>
            internal Border CreateStatusTile(string title, string value, Brush accentBrush)
            {
                Border tile = new Border();
                tile.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
                tile.Padding = new Thickness(14.0, 11.0, 14.0, 11.0);
                tile.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(236, 5, 16, 22)));
                tile.BorderBrush = (accentBrush);
                tile.BorderThickness = new Thickness(1.0);
                tile.CornerRadius = new CornerRadius(8.0);
                StackPanel tilePanel = new StackPanel();
                TextBlock titleText = new TextBlock();
                titleText.Text = title;
                titleText.Foreground = (softTextBrush);
                titleText.FontSize = 11.5;
                titleText.FontWeight = FontWeights.Bold;
                titleText.Margin = new Thickness(0.0, 0.0, 0.0, 2.0);
                tilePanel.Children.Add(titleText);
                TextBlock valueText = new TextBlock();
                valueText.Text = value;
                valueText.Foreground = (accentBrush);
                valueText.FontSize = 14.0;
                valueText.FontWeight = FontWeights.ExtraBold;
                valueText.TextWrapping = TextWrapping.Wrap;
                tilePanel.Children.Add(valueText);
                tile.Child = tilePanel;
                return tile;
            }

            /// <summary>
            /// Rebuilds both device lists while keeping the selection. A device currently picked in
            /// a combo box wins over the owner's saved number, so an unsaved choice survives a
            /// refresh. Example: saved input 0, user picks 2 and refreshes, then 2 is reselected.
            /// Any exception, including combo boxes that do not exist yet, is caught and logged,
            /// and the lists are left as far as they got.
            /// </summary>
            internal void RefreshAudioDeviceLists()
            {
                try
                {
                    // These are the fallbacks used when a combo box is missing or has nothing
                    // selected.
                    int inputDeviceNumber = owner.selectedInputDeviceNumber;
                    int outputDeviceNumber = owner.selectedOutputDeviceNumber;
                    AudioDeviceItem selectedInputDevice = ((inputComboBox != null) ? (inputComboBox.SelectedItem as AudioDeviceItem) : null);
                    AudioDeviceItem selectedOutputDevice = ((outputComboBox != null) ? (outputComboBox.SelectedItem as AudioDeviceItem) : null);
                    if (selectedInputDevice != null)
                    {
                        inputDeviceNumber = selectedInputDevice.DeviceNumber;
                    }
                    if (selectedOutputDevice != null)
                    {
                        outputDeviceNumber = selectedOutputDevice.DeviceNumber;
                    }
                    List<AudioDeviceItem> inputDevices = owner.GetInputDevices();
                    List<AudioDeviceItem> outputDevices = owner.GetOutputDevices();
                    // ItemsSource is cleared first because WPF throws when Items is changed while
                    // ItemsSource is set. The Items.Add calls below depend on this.
                    inputComboBox.ItemsSource = null;
                    outputComboBox.ItemsSource = null;
                    inputComboBox.Items.Clear();
                    outputComboBox.Items.Clear();
                    for (int i = 0; i < inputDevices.Count; i++)
                    {
                        inputComboBox.Items.Add(inputDevices[i]);
                    }
                    for (int j = 0; j < outputDevices.Count; j++)
                    {
                        outputComboBox.Items.Add(outputDevices[j]);
                    }
                    // Selection is matched by device number through the owner. How a number that
                    // is no longer in the list is handled is up to SelectDeviceInComboBox.
                    owner.SelectDeviceInComboBox(inputComboBox, inputDeviceNumber);
                    owner.SelectDeviceInComboBox(outputComboBox, outputDeviceNumber);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("RefreshAudioDeviceLists failed.", ex);
                }
            }

            /// <summary>
            /// Does the same label update as the inline handler attached in
            /// BuildSoundSettingsPanel: it truncates the value to a whole percent and skips the
            /// update if the label has not been built.
            /// </summary>
            internal void OnMicVolumeSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
            {
                if (micVolumeLabel != null)
                {
                    micVolumeLabel.Text = "MIC VOLUME: " + (int)args.NewValue + "%";
                }
            }

            /// <summary>
            /// The speaker version of the mic label handler. It truncates the value to a whole
            /// percent and does nothing while speakerVolumeLabel is null.
            /// </summary>
            internal void OnSpeakerVolumeSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
            {
                if (speakerVolumeLabel != null)
                {
                    speakerVolumeLabel.Text = "SPEAKER VOLUME: " + (int)args.NewValue + "%";
                }
            }

            /// <summary>
            /// Refreshes both lists, then reports their item counts. A count is reported as "0"
            /// when its combo box does not exist.
            /// </summary>
            internal void OnInputRefreshClick(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound();
                RefreshAudioDeviceLists();
                owner.AddSystemMessage("Audio input/output device list refreshed.");
                owner.AddSystemMessage("Input devices found: " + ((inputComboBox != null) ? inputComboBox.Items.Count.ToString() : "0") + " | Output devices found: " + ((outputComboBox != null) ? outputComboBox.Items.Count.ToString() : "0"));
            }

            /// <summary>
            /// Does the same refresh of both lists as the input button, without the count message.
            /// </summary>
            internal void OnOutputRefreshClick(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound();
                RefreshAudioDeviceLists();
                owner.AddSystemMessage("Audio input/output device list refreshed.");
            }

            /// <summary>
            /// Moves both sliders to 100. Their ValueChanged handlers update the labels, but the
            /// owner's multipliers stay unchanged until saved.
            /// </summary>
            internal void OnResetLevelsClick(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound();
                if (micVolumeSettingSlider != null)
                {
                    micVolumeSettingSlider.Value = 100.0;
                }
                if (speakerVolumeSettingSlider != null)
                {
                    speakerVolumeSettingSlider.Value = 100.0;
                }
                owner.AddSystemMessage("Sound levels reset to 100%. Press SAVE SETTINGS to keep them.");
            }

            /// <summary>
            /// Moves the sliders to 90% mic and 85% speaker. Both values sit inside the recommended
            /// ranges shown on the cards (85–110 and 80–100). As with reset, nothing is saved here.
            /// </summary>
            internal void OnSafeVoiceClick(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound();
                if (micVolumeSettingSlider != null)
                {
                    micVolumeSettingSlider.Value = 90.0;
                }
                if (speakerVolumeSettingSlider != null)
                {
                    speakerVolumeSettingSlider.Value = 85.0;
                }
                owner.AddSystemMessage("Safe voice preset applied. Press SAVE SETTINGS to keep it.");
            }

            /// <summary>
            /// A disabled box is shown with the soft text brush and 0.72 opacity, so it reads as
            /// unavailable as well as being unclickable.
            /// </summary>
            internal CheckBox CreateSettingsCheckBox(string text, bool isChecked, bool enabled)
            {
                CheckBox checkBox = new CheckBox();
                checkBox.Content = text;
                checkBox.IsChecked = isChecked;
                checkBox.IsEnabled = enabled;
                checkBox.Foreground = (enabled ? whiteBrush : softTextBrush);
                checkBox.FontSize = 10.5;
                checkBox.FontWeight = FontWeights.Bold;
                checkBox.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);
                checkBox.Opacity = (enabled ? 1.0 : 0.72);
                return checkBox;
            }

            /// <summary>
            /// Builds a single wrapping line of the form "label: value". Long values wrap instead
            /// of being cut off with an ellipsis.
            /// </summary>
            internal TextBlock CreateStatusRow(string label, string value)
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Text = label + ": " + value;
                textBlock.Foreground = (softTextBrush);
                textBlock.FontSize = 11.0;
                textBlock.FontWeight = FontWeights.Bold;
                textBlock.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.TextTrimming = TextTrimming.None;
                return textBlock;
            }
        }
    }
}

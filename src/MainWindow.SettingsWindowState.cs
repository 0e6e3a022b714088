/*
 * Event handlers and control builders for three nested context objects of MainWindow: the public
 * rooms window, its category buttons and the settings window. The rooms context refreshes the
 * public room list on first load and then on a timer, but only while the window is visible. Each
 * category context shares one rooms context, whose button list and selected category it updates
 * before refreshing the filter. The settings context stops its meter timer when the window closes,
 * lets the header drag the window, and builds headings, labels, combo boxes and percent sliders in
 * one shared look.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        private sealed partial class PublicRoomsWindowContext
        {
            /// <summary>
            /// Timer tick handler. It returns early while the rooms window is hidden, so a hidden
            /// window does not keep refreshing in the background.
            /// </summary>
            internal async void OnLivePopulationTimerTick(object sender, EventArgs args)
            {
                if (!roomsWindow.IsVisible)
                    return;

                await mainWindow.RefreshPublicRoomsWindowAsync();
            }

            internal async void OnRoomsWindowLoaded(object sender, EventArgs args)
            {
                // WPF can raise Loaded more than once for the same window. The flag makes sure the
                // directory build and the timer start happen only the first time.
                if (initialPopulationRefreshStarted)
                    return;

                initialPopulationRefreshStarted = true;
                // Queuing the build slice at Background priority lets input and rendering run
                // first, so the window can finish showing before the directory work starts.
                roomsWindow.Dispatcher.BeginInvoke(processPublicRoomDirectoryBuildSlice, DispatcherPriority.Background);
                // Yielding hands control back to the dispatcher before the counts and the refresh
                // run. The continuation resumes on the UI thread.
                await Task.Yield();

                mainWindow.UpdatePublicRoomCountTextBlocks();
                await mainWindow.RefreshPublicRoomsWindowAsync();
                // The timer starts only after the first refresh has been awaited, so the first
                // tick cannot overlap the initial load.
                livePopulationTimer.Start();
            }
        }

        /// <summary>
        /// One instance is attached to each category button. It pairs that button's category name
        /// with the shared rooms context it changes.
        /// </summary>
        private sealed class PublicRoomCategoryContext
        {
            public string categoryName;
            public PublicRoomsWindowContext roomsContext;

            internal void OnCategoryButtonClick(object sender, RoutedEventArgs args)
            {
                roomsContext.mainWindow.PlayButtonClickSound();
                roomsContext.selectedPublicRoomCategory = categoryName;

                for (int buttonIndex = 0; buttonIndex < roomsContext.categoryButtons.Count; buttonIndex++)
                {
                    // Each button's Tag is turned into a string and compared by ordinal rules,
                    // ignoring case. A Tag of "Music" matches "music", and a null Tag becomes an
                    // empty string, so it matches no named category.
                    bool selected = string.Equals(
                        Convert.ToString(roomsContext.categoryButtons[buttonIndex].Tag),
                        roomsContext.selectedPublicRoomCategory,
                        StringComparison.OrdinalIgnoreCase);
                    roomsContext.mainWindow.SetPublicRoomsCategoryButtonSelected(roomsContext.categoryButtons[buttonIndex], selected);
                }

                // The filter is refreshed only after every button's highlight matches the new
                // selection.
                roomsContext.refreshPublicRoomFilter();
            }
        }

        private sealed partial class SettingsWindowContext
        {
            /// <summary>
            /// Set while the sound dashboard meter is running. It is cleared when the window
            /// closes.
            /// </summary>
            public DispatcherTimer soundDashboardMeterTimer;
            public Window settingsWindow;
            public Brush cyanSoftBrush;
            public Action closeSettingsFxOverlay;
            public Style sliderStyle;
            public Brush pinkBrush;
            public Brush softTextBrush;
            public Brush greenBrush;
            public Brush cyanBrush;
            public CheckBox soundEffectsCheckBox;
            public Brush whiteBrush;
            public CheckBox notificationSoundsCheckBox;
            public ComboBox inputComboBox;
            public ComboBox outputComboBox;
            public TextBlock micVolumeLabel;
            public Slider micVolumeSettingSlider;
            public TextBlock speakerVolumeLabel;
            public Slider speakerVolumeSettingSlider;
            public ContentControl contentHost;
            public TextBlock subtitleText;
            public Border outerGlow;
            public TextBlock footerHintText;
            public ComboBox fxMasterComboBox;
            public ComboBox fxPresetComboBox;
            public ComboBox screenSizeComboBox;
            public CheckBox fxReaperPulseCheckBox;
            public CheckBox fxScanLineCheckBox;
            public CheckBox fxEnergySweepCheckBox;
            public CheckBox fxMainShineCheckBox;
            public CheckBox fxEmberWindCheckBox;
            public CheckBox fxGhostParticlesCheckBox;
            public CheckBox fxFloatingSparksCheckBox;
            public CheckBox fxHeaderGlowCheckBox;
            public CheckBox fxFrameGlowCheckBox;
            public CheckBox fxWindowPulseCheckBox;
            public CheckBox fxCursorTrailCheckBox;
            public CheckBox fxClickBurstCheckBox;
            public CheckBox fxCursorGlowCheckBox;
            public Slider particleSpeedSlider;
            public Slider particleAmountSlider;
            public Slider particleWindSlider;
            public Slider particleOpacitySlider;
            public Slider particleSizeSlider;
            public ComboBox friendNotificationComboBox;
            public ComboBox friendFilterComboBox;
            public ComboBox friendInviteActionComboBox;
            public Dictionary<string, Button> tabButtons;
            public ComboBox moduleMenuComboBox;
            public string originalScreenSizeProfileForSettings;
            public MainWindow owner;

            internal void OnSettingsWindowClosed(object sender, EventArgs args)
            {
                try
                {
                    if (soundDashboardMeterTimer != null)
                    {
                        // The field is copied and set to null before Stop is called. Any other
                        // code that checks the field then sees the timer as gone, even if Stop
                        // throws.
                        DispatcherTimer meterTimer = soundDashboardMeterTimer;
                        soundDashboardMeterTimer = null;
                        meterTimer.Stop();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged instead of rethrown, so the Closed event never throws.
                    AppLogger.Error("Settings meter cleanup failed.", ex);
                }
            }

            internal void OnCloseButtonClick(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound();
                settingsWindow.Close();
            }

            internal void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
            {
                try
                {
                    // DragMove throws if the left button is not pressed, hence the state check.
                    // The catch covers any remaining cases.
                    if (args.ButtonState == MouseButtonState.Pressed)
                        settingsWindow.DragMove();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("ImageBrush failed.", ex);
                }
            }

            internal TextBlock CreateHeading(string text)
            {
                TextBlock title = new TextBlock();
                title.Text = text;
                title.Foreground = cyanSoftBrush;
                title.FontSize = 15;
                title.FontWeight = FontWeights.ExtraBold;
                title.Margin = new Thickness(0, 0, 0, 6);
                title.TextWrapping = TextWrapping.Wrap;
                title.TextTrimming = TextTrimming.None;
                // The glow takes the accent color current at creation time. A heading made earlier
                // keeps its old color if the accent changes later.
                title.Effect = new DropShadowEffect { Color = RczSkinManager.CurrentUiAccentColor, BlurRadius = 7, ShadowDepth = 0, Opacity = 0.48 };
                return title;
            }

            internal TextBlock CreateSectionLabel(string text)
            {
                TextBlock label = new TextBlock();
                label.Text = text;
                label.Foreground = cyanSoftBrush;
                label.FontSize = 11.7;
                label.FontWeight = FontWeights.ExtraBold;
                label.Margin = new Thickness(0, 5, 0, 3);
                label.TextWrapping = TextWrapping.Wrap;
                label.TextTrimming = TextTrimming.None;
                return label;
            }

            internal ComboBox CreateSettingsComboBox()
            {
                ComboBox comboBox = new ComboBox();
                RczSkinManager.PrepareComboBox(comboBox);
                // A resource reference, not a fixed style, so the combo box picks up a replaced
                // style resource. The Foreground, Background and BorderBrush set below are local
                // values and override what the style sets.
                comboBox.SetResourceReference(FrameworkElement.StyleProperty, "RczProfessionalComboBoxStyle");
                comboBox.Margin = new Thickness(0, 0, 0, 5);
                comboBox.Cursor = Cursors.Hand;
                comboBox.IsTextSearchEnabled = true;
                comboBox.StaysOpenOnEdit = false;
                comboBox.IsEditable = false;
                comboBox.IsSynchronizedWithCurrentItem = false;
                comboBox.Focusable = true;
                comboBox.IsHitTestVisible = true;
                comboBox.MinHeight = 40;
                comboBox.Height = 42;
                comboBox.Padding = new Thickness(12, 7, 12, 7);
                comboBox.Foreground = new SolidColorBrush(Color.FromRgb(244, 252, 255));
                comboBox.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(255, 7, 16, 23)));
                comboBox.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                comboBox.BorderThickness = new Thickness(1.5);
                comboBox.MaxDropDownHeight = 320;
                comboBox.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "RczDarkNeonComboBoxItemStyle");

                // Opening any settings dropdown first closes the FX overlay. The
                // closeSettingsFxOverlay delegate must be assigned by then; if it is null, the
                // call throws, and the error is caught and logged.
                comboBox.DropDownOpened += delegate(object dropDownSender, EventArgs dropDownArgs)
                {
                    try
                    {
                        closeSettingsFxOverlay();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("ComboBox DropDownOpened cleanup failed.", ex);
                    }
                };

                // After each selection, the text and background colors are set again and the
                // dropdown is closed. The selected item therefore never leaves the box showing
                // other colors.
                comboBox.SelectionChanged += delegate(object selectionSender, SelectionChangedEventArgs selectionArgs)
                {
                    try
                    {
                        ComboBox changedComboBox = selectionSender as ComboBox;
                        if (changedComboBox != null)
                        {
                            changedComboBox.Foreground = new SolidColorBrush(Color.FromRgb(244, 252, 255));
                            changedComboBox.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(255, 7, 16, 23)));
                            changedComboBox.IsDropDownOpen = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("ComboBox SelectionChanged cleanup failed.", ex);
                    }
                };

                comboBox.KeyDown += delegate(object keySender, KeyEventArgs keyArgs)
                {
                    try
                    {
                        ComboBox keyComboBox = keySender as ComboBox;
                        // Enter, Space and Down open the dropdown and focus the box. Setting
                        // Handled stops the key from reaching parent handlers.
                        if (keyComboBox != null
                            && (keyArgs.Key == Key.Return || keyArgs.Key == Key.Space || keyArgs.Key == Key.Down))
                        {
                            keyComboBox.Focus();
                            keyComboBox.IsDropDownOpen = true;
                            keyArgs.Handled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("ComboBox key dropdown failed.", ex);
                    }
                };

                return comboBox;
            }

            /// <summary>
            /// The range runs from 0 to 200 percent, with 100 as the midpoint. Snapping is off, so
            /// values such as 137.5 stay as given while the ticks mark every 10. Value is set after
            /// Maximum, so a value such as 150 is not clamped to the default maximum of 10. Values
            /// outside 0 to 200 are clamped to the range, so 250 becomes 200.
            /// </summary>
            internal Slider CreatePercentSlider(double value)
            {
                Slider slider = new Slider();
                slider.Style = sliderStyle;
                slider.Minimum = 0;
                slider.Maximum = 200;
                slider.Value = value;
                slider.TickFrequency = 10;
                slider.IsSnapToTickEnabled = false;
                slider.Margin = new Thickness(0, 4, 0, 10);
                slider.VerticalAlignment = VerticalAlignment.Center;
                // Turning clipping off lets parts drawn by the slider style reach past the
                // slider's own bounds.
                slider.ClipToBounds = false;
                return slider;
            }
        }
    }
}

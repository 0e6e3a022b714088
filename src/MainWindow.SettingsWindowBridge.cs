/*
 * Routes the settings window's controls, brushes and timer through one lazily created
 * SettingsWindowContext, so that MainWindow code and the context's page builders read and write
 * the same objects under the same names. The save handler reads whichever page controls exist at
 * that moment, copies their values into the client's fields, reconfigures the affected subsystems
 * and then calls SaveSettings, returning false on any exception so the window can stay open.
 * Module switching goes from the module dropdown through SettingsModuleNames and SelectMenu to the
 * context's SelectSettingsTab. The friend helpers strip the Friends page's status decorations from
 * a displayed name before sending an ACCEPT, DECLINE or REMOVE command.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        // The settings window's context. ShowAudioSettingsWindow and the pages it hosts share one
        // instance; owner is the owning MainWindow.
        private SettingsWindowContext settingsWindowContext;

        /// <summary>
        /// Creates the context on first access with owner set to this window, so the context can
        /// call back into MainWindow. Every forwarding property below goes through this getter, so
        /// reading any of them, even just to check for null, creates the context.
        /// </summary>
        private SettingsWindowContext CurrentSettingsWindowContext
        {
            get
            {
                // The context is assigned only while the field is null, so later accesses return
                // the same object and its fields keep their values between calls.
                if (settingsWindowContext == null)
                    settingsWindowContext = new SettingsWindowContext { owner = this };
                return settingsWindowContext;
            }
        }

        // ShowAudioSettingsWindow writes and reads the context's fields under their own names.
        private DispatcherTimer soundDashboardMeterTimer { get { return CurrentSettingsWindowContext.soundDashboardMeterTimer; } set { CurrentSettingsWindowContext.soundDashboardMeterTimer = value; } }
        /// <summary>
        /// The forwarding properties hold no state of their own; a null result means that control
        /// or brush has not been assigned on the shared context.
        /// </summary>
        private Window settingsWindow { get { return CurrentSettingsWindowContext.settingsWindow; } set { CurrentSettingsWindowContext.settingsWindow = value; } }
        private Brush cyanSoftBrush { get { return CurrentSettingsWindowContext.cyanSoftBrush; } set { CurrentSettingsWindowContext.cyanSoftBrush = value; } }
        private Action closeSettingsFxOverlay { get { return CurrentSettingsWindowContext.closeSettingsFxOverlay; } set { CurrentSettingsWindowContext.closeSettingsFxOverlay = value; } }
        private Style sliderStyle { get { return CurrentSettingsWindowContext.sliderStyle; } set { CurrentSettingsWindowContext.sliderStyle = value; } }
        private Brush pinkBrush { get { return CurrentSettingsWindowContext.pinkBrush; } set { CurrentSettingsWindowContext.pinkBrush = value; } }
        private Brush softTextBrush { get { return CurrentSettingsWindowContext.softTextBrush; } set { CurrentSettingsWindowContext.softTextBrush = value; } }
        private Brush greenBrush { get { return CurrentSettingsWindowContext.greenBrush; } set { CurrentSettingsWindowContext.greenBrush = value; } }
        private Brush cyanBrush { get { return CurrentSettingsWindowContext.cyanBrush; } set { CurrentSettingsWindowContext.cyanBrush = value; } }
        private CheckBox soundEffectsCheckBox { get { return CurrentSettingsWindowContext.soundEffectsCheckBox; } set { CurrentSettingsWindowContext.soundEffectsCheckBox = value; } }
        private Brush whiteBrush { get { return CurrentSettingsWindowContext.whiteBrush; } set { CurrentSettingsWindowContext.whiteBrush = value; } }
        private CheckBox notificationSoundsCheckBox { get { return CurrentSettingsWindowContext.notificationSoundsCheckBox; } set { CurrentSettingsWindowContext.notificationSoundsCheckBox = value; } }
        private ComboBox inputComboBox { get { return CurrentSettingsWindowContext.inputComboBox; } set { CurrentSettingsWindowContext.inputComboBox = value; } }
        private ComboBox outputComboBox { get { return CurrentSettingsWindowContext.outputComboBox; } set { CurrentSettingsWindowContext.outputComboBox = value; } }
        private TextBlock micVolumeLabel { get { return CurrentSettingsWindowContext.micVolumeLabel; } set { CurrentSettingsWindowContext.micVolumeLabel = value; } }
        private Slider micVolumeSettingSlider { get { return CurrentSettingsWindowContext.micVolumeSettingSlider; } set { CurrentSettingsWindowContext.micVolumeSettingSlider = value; } }
        private TextBlock speakerVolumeLabel { get { return CurrentSettingsWindowContext.speakerVolumeLabel; } set { CurrentSettingsWindowContext.speakerVolumeLabel = value; } }
        private Slider speakerVolumeSettingSlider { get { return CurrentSettingsWindowContext.speakerVolumeSettingSlider; } set { CurrentSettingsWindowContext.speakerVolumeSettingSlider = value; } }
        private ContentControl contentHost { get { return CurrentSettingsWindowContext.contentHost; } set { CurrentSettingsWindowContext.contentHost = value; } }
        private TextBlock subtitleText { get { return CurrentSettingsWindowContext.subtitleText; } set { CurrentSettingsWindowContext.subtitleText = value; } }
        private Border outerGlow { get { return CurrentSettingsWindowContext.outerGlow; } set { CurrentSettingsWindowContext.outerGlow = value; } }
        private TextBlock footerHintText { get { return CurrentSettingsWindowContext.footerHintText; } set { CurrentSettingsWindowContext.footerHintText = value; } }
        private ComboBox fxMasterComboBox { get { return CurrentSettingsWindowContext.fxMasterComboBox; } set { CurrentSettingsWindowContext.fxMasterComboBox = value; } }
        private ComboBox fxPresetComboBox { get { return CurrentSettingsWindowContext.fxPresetComboBox; } set { CurrentSettingsWindowContext.fxPresetComboBox = value; } }
        private ComboBox screenSizeComboBox { get { return CurrentSettingsWindowContext.screenSizeComboBox; } set { CurrentSettingsWindowContext.screenSizeComboBox = value; } }
        private CheckBox fxReaperPulseCheckBox { get { return CurrentSettingsWindowContext.fxReaperPulseCheckBox; } set { CurrentSettingsWindowContext.fxReaperPulseCheckBox = value; } }
        private CheckBox fxScanLineCheckBox { get { return CurrentSettingsWindowContext.fxScanLineCheckBox; } set { CurrentSettingsWindowContext.fxScanLineCheckBox = value; } }
        private CheckBox fxEnergySweepCheckBox { get { return CurrentSettingsWindowContext.fxEnergySweepCheckBox; } set { CurrentSettingsWindowContext.fxEnergySweepCheckBox = value; } }
        private CheckBox fxMainShineCheckBox { get { return CurrentSettingsWindowContext.fxMainShineCheckBox; } set { CurrentSettingsWindowContext.fxMainShineCheckBox = value; } }
        private CheckBox fxEmberWindCheckBox { get { return CurrentSettingsWindowContext.fxEmberWindCheckBox; } set { CurrentSettingsWindowContext.fxEmberWindCheckBox = value; } }
        private CheckBox fxGhostParticlesCheckBox { get { return CurrentSettingsWindowContext.fxGhostParticlesCheckBox; } set { CurrentSettingsWindowContext.fxGhostParticlesCheckBox = value; } }
        private CheckBox fxFloatingSparksCheckBox { get { return CurrentSettingsWindowContext.fxFloatingSparksCheckBox; } set { CurrentSettingsWindowContext.fxFloatingSparksCheckBox = value; } }
        private CheckBox fxHeaderGlowCheckBox { get { return CurrentSettingsWindowContext.fxHeaderGlowCheckBox; } set { CurrentSettingsWindowContext.fxHeaderGlowCheckBox = value; } }
        private CheckBox fxFrameGlowCheckBox { get { return CurrentSettingsWindowContext.fxFrameGlowCheckBox; } set { CurrentSettingsWindowContext.fxFrameGlowCheckBox = value; } }
        private CheckBox fxWindowPulseCheckBox { get { return CurrentSettingsWindowContext.fxWindowPulseCheckBox; } set { CurrentSettingsWindowContext.fxWindowPulseCheckBox = value; } }
        private CheckBox fxCursorTrailCheckBox { get { return CurrentSettingsWindowContext.fxCursorTrailCheckBox; } set { CurrentSettingsWindowContext.fxCursorTrailCheckBox = value; } }
        private CheckBox fxClickBurstCheckBox { get { return CurrentSettingsWindowContext.fxClickBurstCheckBox; } set { CurrentSettingsWindowContext.fxClickBurstCheckBox = value; } }
        private CheckBox fxCursorGlowCheckBox { get { return CurrentSettingsWindowContext.fxCursorGlowCheckBox; } set { CurrentSettingsWindowContext.fxCursorGlowCheckBox = value; } }
        private Slider particleSpeedSlider { get { return CurrentSettingsWindowContext.particleSpeedSlider; } set { CurrentSettingsWindowContext.particleSpeedSlider = value; } }
        private Slider particleAmountSlider { get { return CurrentSettingsWindowContext.particleAmountSlider; } set { CurrentSettingsWindowContext.particleAmountSlider = value; } }
        private Slider particleWindSlider { get { return CurrentSettingsWindowContext.particleWindSlider; } set { CurrentSettingsWindowContext.particleWindSlider = value; } }
        private Slider particleOpacitySlider { get { return CurrentSettingsWindowContext.particleOpacitySlider; } set { CurrentSettingsWindowContext.particleOpacitySlider = value; } }
        private Slider particleSizeSlider { get { return CurrentSettingsWindowContext.particleSizeSlider; } set { CurrentSettingsWindowContext.particleSizeSlider = value; } }
        private ComboBox friendNotificationComboBox { get { return CurrentSettingsWindowContext.friendNotificationComboBox; } set { CurrentSettingsWindowContext.friendNotificationComboBox = value; } }
        private ComboBox friendFilterComboBox { get { return CurrentSettingsWindowContext.friendFilterComboBox; } set { CurrentSettingsWindowContext.friendFilterComboBox = value; } }
        private ComboBox friendInviteActionComboBox { get { return CurrentSettingsWindowContext.friendInviteActionComboBox; } set { CurrentSettingsWindowContext.friendInviteActionComboBox = value; } }
        private Dictionary<string, Button> tabButtons { get { return CurrentSettingsWindowContext.tabButtons; } set { CurrentSettingsWindowContext.tabButtons = value; } }
        private ComboBox moduleMenuComboBox { get { return CurrentSettingsWindowContext.moduleMenuComboBox; } set { CurrentSettingsWindowContext.moduleMenuComboBox = value; } }
        /// <summary>
        /// Holds the profile name the save handler compares against, so an unchanged screen size is
        /// not applied again.
        /// </summary>
        private string originalScreenSizeProfileForSettings { get { return CurrentSettingsWindowContext.originalScreenSizeProfileForSettings; } set { CurrentSettingsWindowContext.originalScreenSizeProfileForSettings = value; } }

        // Set once the sound preferences file has been read.
        private bool soundPreferencesLoaded;

        /// <summary>
        /// While true, the FX page check boxes change their flags without applying them live.
        /// </summary>
        private bool uiRestoreInProgress;

        /// <summary>
        /// Text lookup for the settings pages; there is no string table, so the fallback is the
        /// text.
        /// </summary>
        private string T(string key, string fallback)
        {
            return fallback;
        }

        private void LogSafe(string context, Exception ex)
        {
            // Builds the message from the context tag, so LogSafe("friend_remove", ex) logs
            // "friend_remove failed." with the exception attached.
            AppLogger.Error(context + " failed.", ex);
        }

        /// <summary>
        /// Strips the status decorations the Friends page puts before a name, such as
        /// "🟢 ONLINE  •  " or "⚡ ".
        /// </summary>
        private static string CleanTabAlertUsername(string value)
        {
            // A null value becomes an empty string, so the method returns "" instead of throwing.
            // Example: "🟢 ONLINE  •  player1" has a bullet, the text after it is "  player1", and
            // the final trims give "player1".
            string text = (value ?? string.Empty).Trim();
            // The last bullet is used, so a name that itself contains '•' keeps only the part
            // after its last bullet.
            int bullet = text.LastIndexOf('•');
            if (bullet >= 0)
                text = text.Substring(bullet + 1);
            // Example without a bullet: "⚡ player1" loses the leading bolt to TrimStart, and the
            // last Trim removes the space it leaves, giving "player1".
            return text.Trim().TrimStart('⚡').Trim();
        }

        /// <summary>
        /// Exceptions from SendFriendCommand are not caught here; they reach whoever awaits the
        /// returned task.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyFriendRequestResponse(string username, bool accept)
        {
            await SendFriendCommand(accept ? "ACCEPT" : "DECLINE", CleanTabAlertUsername(username));
        }

        /// <summary>
        /// Being async void, this method cannot be awaited by its callers, and they cannot catch
        /// its failures, so the catch below is the only place a failed REMOVE is handled; it is
        /// logged as "friend_remove failed.".
        /// </summary>
        private async void RemoveFriendFromSelector(string username)
        {
            try
            {
                await SendFriendCommand("REMOVE", CleanTabAlertUsername(username));
            }
            catch (Exception ex)
            {
                LogSafe("friend_remove", ex);
            }
        }

        // The module dropdown's items, in the order ShowAudioSettingsWindow adds them.
        private static readonly string[] SettingsModuleNames = { "SOUND", "FXSETTINGS", "PARTICLES", "CUSTOMPARTICLES", "FRIENDS", "ACCOUNT" };

        private void SelectMenu(string moduleName)
        {
            CurrentSettingsWindowContext.SelectSettingsTab(moduleName);
        }

        /// <summary>
        /// Entry point for a module change; failures are logged and not rethrown, so a page that
        /// fails to build leaves the window open.
        /// </summary>
        private void SwitchSettingsModule(string moduleName)
        {
            try
            {
                // A null or blank name returns before the click sound, so nothing plays and the
                // current page stays.
                if (string.IsNullOrWhiteSpace(moduleName))
                    return;

                // The click sound plays before the switch, so it is heard even when SelectMenu
                // then throws.
                PlayButtonClickSound();
                SelectMenu(moduleName);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SwitchSettingsModule failed.", ex);
            }
        }

        private string GetSelectedSettingsModuleName()
        {
            // SelectedIndex is -1 when nothing is selected, and the same -1 is used when the
            // dropdown has not been built.
            int index = moduleMenuComboBox != null ? moduleMenuComboBox.SelectedIndex : -1;
            // Maps the dropdown position to its module name. Example: index 4 gives "FRIENDS",
            // while -1 or 6 gives null. The result is right only while the dropdown's items stay
            // in the same order as SettingsModuleNames.
            return index >= 0 && index < SettingsModuleNames.Length ? SettingsModuleNames[index] : null;
        }

        private ComboBox CreateSettingsMenuCombo()
        {
            // Starts from the context's shared settings combo and then sets a 260 pixel drop-down
            // height on it.
            ComboBox comboBox = CurrentSettingsWindowContext.CreateSettingsComboBox();
            comboBox.MaxDropDownHeight = 260;
            return comboBox;
        }

        private TextBlock MakeSmallText(string text)
        {
            // softTextBrush is read from the context when this method is called, so the brushes
            // must already be assigned for the text to get its color.
            return new TextBlock
            {
                Text = text,
                Foreground = softTextBrush,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None
            };
        }

        /// <summary>
        /// SAVE SETTINGS: copies the values of the pages that were opened into the fields the rest
        /// of the client reads, then saves. A page that was never opened leaves its controls null
        /// and its values unchanged; the FX page and the particle sliders count only while shown,
        /// since SelectSettingsTab clears them on every switch. Returns false, keeping the window
        /// open, when saving fails.
        /// </summary>
        private bool SaveAudioSettingsFromWindow()
        {
            try
            {
                // The click sound plays before any value is read, so it is heard even when the
                // save then fails.
                PlayButtonClickSound();

                // The "as" cast gives null for an empty selection or for an item of another type,
                // and in that case the stored device number is left unchanged.
                AudioDeviceItem inputDevice = inputComboBox != null ? inputComboBox.SelectedItem as AudioDeviceItem : null;
                AudioDeviceItem outputDevice = outputComboBox != null ? outputComboBox.SelectedItem as AudioDeviceItem : null;
                if (inputDevice != null)
                    selectedInputDeviceNumber = inputDevice.DeviceNumber;
                if (outputDevice != null)
                    selectedOutputDeviceNumber = outputDevice.DeviceNumber;

                if (micVolumeSettingSlider != null)
                {
                    // The slider works in percent, so 150 becomes a multiplier of 1.5. The value
                    // is also copied to the main window's slider so both show the same level.
                    micVolumeMultiplier = micVolumeSettingSlider.Value / 100.0;
                    if (MicVolumeSlider != null)
                        MicVolumeSlider.Value = micVolumeSettingSlider.Value;
                }
                if (speakerVolumeSettingSlider != null)
                {
                    speakerVolumeMultiplier = speakerVolumeSettingSlider.Value / 100.0;
                    if (SpeakerVolumeSlider != null)
                        SpeakerVolumeSlider.Value = speakerVolumeSettingSlider.Value;
                }

                // Sound preferences are written only when at least one of the two check boxes
                // exists. IsChecked == true counts an unchecked or indeterminate box as false.
                if (soundEffectsCheckBox != null || notificationSoundsCheckBox != null)
                {
                    if (soundEffectsCheckBox != null)
                        soundEffectsEnabled = soundEffectsCheckBox.IsChecked == true;
                    if (notificationSoundsCheckBox != null)
                        notificationSoundsEnabled = notificationSoundsCheckBox.IsChecked == true;
                    SaveSoundPreferences();
                }

                if (fxMasterComboBox != null)
                {
                    // Any selection other than "FX ON", including no selection, turns the FX
                    // master off, and lowFxMode is always set to the opposite of it.
                    fxMasterEnabled = string.Equals(fxMasterComboBox.SelectedItem as string, "FX ON", StringComparison.OrdinalIgnoreCase);
                    lowFxMode = !fxMasterEnabled;
                    if (fxReaperPulseCheckBox != null) fxReaperPulseEnabled = fxReaperPulseCheckBox.IsChecked == true;
                    if (fxScanLineCheckBox != null) fxScanLineEnabled = fxScanLineCheckBox.IsChecked == true;
                    if (fxEnergySweepCheckBox != null) fxEnergySweepEnabled = fxEnergySweepCheckBox.IsChecked == true;
                    if (fxMainShineCheckBox != null) fxMainShineEnabled = fxMainShineCheckBox.IsChecked == true;
                    if (fxEmberWindCheckBox != null) fxEmberWindEnabled = fxEmberWindCheckBox.IsChecked == true;
                    if (fxGhostParticlesCheckBox != null) fxGhostParticlesEnabled = fxGhostParticlesCheckBox.IsChecked == true;
                    if (fxFloatingSparksCheckBox != null) fxFloatingSparksEnabled = fxFloatingSparksCheckBox.IsChecked == true;
                    if (fxHeaderGlowCheckBox != null) fxHeaderGlowEnabled = fxHeaderGlowCheckBox.IsChecked == true;
                    if (fxFrameGlowCheckBox != null) fxFrameGlowEnabled = fxFrameGlowCheckBox.IsChecked == true;
                    if (fxWindowPulseCheckBox != null) fxWindowBorderPulseEnabled = fxWindowPulseCheckBox.IsChecked == true;
                    if (fxCursorTrailCheckBox != null) fxCursorTrailEnabled = fxCursorTrailCheckBox.IsChecked == true;
                    if (fxClickBurstCheckBox != null) fxClickBurstEnabled = fxClickBurstCheckBox.IsChecked == true;
                    if (fxCursorGlowCheckBox != null) fxCursorGlowEnabled = fxCursorGlowCheckBox.IsChecked == true;
                    // Computed from the flags after the updates above, so when one of the three
                    // check boxes is null, that effect's earlier flag still counts.
                    fxMouseMagicEnabled = fxCursorTrailEnabled || fxClickBurstEnabled || fxCursorGlowEnabled;
                    // Runs after every flag has been assigned, so the refresh sees the complete
                    // new FX state.
                    RefreshFxUiAfterChange(null);
                }

                // The screen size is applied only when the choice differs from the profile the
                // window opened with.
                ScreenSizeItem screenSize = screenSizeComboBox != null ? screenSizeComboBox.SelectedItem as ScreenSizeItem : null;
                // The comparison ignores case, so a choice whose name differs from the opening
                // profile only in letter case is not applied.
                if (screenSize != null && !string.Equals(screenSize.Name, originalScreenSizeProfileForSettings, StringComparison.OrdinalIgnoreCase))
                    ApplyScreenSizeProfile(screenSize);

                // All five sliders must exist; if any one is null, none of the particle values is
                // copied and the renderer is not reconfigured.
                if (particleSpeedSlider != null && particleAmountSlider != null && particleWindSlider != null && particleOpacitySlider != null && particleSizeSlider != null)
                {
                    particleControlSpeedMultiplier = particleSpeedSlider.Value / 100.0;
                    particleControlAmountMultiplier = particleAmountSlider.Value / 100.0;
                    // The wind slider is centered on 100: a value of 100 gives 0, 150 gives 0.5,
                    // and 50 gives -0.5, so direction is carried by the sign.
                    particleControlWindDirection = (particleWindSlider.Value - 100.0) / 100.0;
                    particleControlOpacityMultiplier = particleOpacitySlider.Value / 100.0;
                    particleControlSizeMultiplier = particleSizeSlider.Value / 100.0;
                    // Called after all five multipliers are assigned, so the renderer is
                    // configured from the new values.
                    ConfigureProfessionalFxRenderer();
                }

                // The notification flag changes only when the Friends combo exists; any text other
                // than "Notifications ON" turns it off.
                if (friendNotificationComboBox != null)
                    friendActivityNotificationsEnabled = string.Equals(friendNotificationComboBox.SelectedItem as string, "Notifications ON", StringComparison.OrdinalIgnoreCase);

                // SaveSettings runs last, after every field has been copied, so everything
                // assigned above is in place when it is called.
                SaveSettings();
                AddSystemMessage("Settings saved.");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from an earlier step, including SaveSettings, ends up here. Fields
                // copied before the failure keep their new values; the user hears the error sound
                // and sees the exception message.
                AppLogger.Error("SaveAudioSettingsFromWindow failed.", ex);
                PlayErrorSound();
                AddSystemMessage("Settings could not be saved: " + ex.Message);
                return false;
            }
        }

        private sealed partial class SettingsWindowContext
        {
            // The Custom Particle Studio page's root while it is built into contentHost.
            internal StackPanel customParticleStudioRoot;

            /// <summary>
            /// Custom Particle Studio page; its buttons rebuild it in place on the same root.
            /// </summary>
            internal UIElement BuildCustomParticlesTab()
            {
                // Each call creates a new panel, so a rebuild replaces the earlier panel rather
                // than reusing it.
                StackPanel rootPanel = new StackPanel();
                // The field is set before the content is built, so it already points at this panel
                // while owner builds into it.
                customParticleStudioRoot = rootPanel;
                // owner builds the page's content for this root panel, and Emojis.ReplaceContent
                // places that content into the same panel before it is returned.
                Emojis.ReplaceContent(rootPanel, owner.BuildCustomParticleCreatorRuntimeContent(rootPanel));
                return rootPanel;
            }
        }
    }
}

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
        // The settings window's closure. ShowAudioSettingsWindow and the pages it hosts share one
        // instance; owner is the owning MainWindow.
        private SettingsWindowContext settingsWindowClosure;

        private SettingsWindowContext SettingsWindowClosure
        {
            get
            {
                if (settingsWindowClosure == null)
                    settingsWindowClosure = new SettingsWindowContext { owner = this };
                return settingsWindowClosure;
            }
        }

        // ShowAudioSettingsWindow writes and reads the closure's fields under their own names.
        private DispatcherTimer soundDashboardMeterTimer { get { return SettingsWindowClosure.soundDashboardMeterTimer; } set { SettingsWindowClosure.soundDashboardMeterTimer = value; } }
        private Window settingsWindow { get { return SettingsWindowClosure.settingsWindow; } set { SettingsWindowClosure.settingsWindow = value; } }
        private Brush cyanSoftBrush { get { return SettingsWindowClosure.cyanSoftBrush; } set { SettingsWindowClosure.cyanSoftBrush = value; } }
        private Action closeSettingsFxOverlay { get { return SettingsWindowClosure.closeSettingsFxOverlay; } set { SettingsWindowClosure.closeSettingsFxOverlay = value; } }
        private Style sliderStyle { get { return SettingsWindowClosure.sliderStyle; } set { SettingsWindowClosure.sliderStyle = value; } }
        private Brush pinkBrush { get { return SettingsWindowClosure.pinkBrush; } set { SettingsWindowClosure.pinkBrush = value; } }
        private Brush softTextBrush { get { return SettingsWindowClosure.softTextBrush; } set { SettingsWindowClosure.softTextBrush = value; } }
        private Brush greenBrush { get { return SettingsWindowClosure.greenBrush; } set { SettingsWindowClosure.greenBrush = value; } }
        private Brush cyanBrush { get { return SettingsWindowClosure.cyanBrush; } set { SettingsWindowClosure.cyanBrush = value; } }
        private CheckBox soundEffectsCheckBox { get { return SettingsWindowClosure.soundEffectsCheckBox; } set { SettingsWindowClosure.soundEffectsCheckBox = value; } }
        private Brush whiteBrush { get { return SettingsWindowClosure.whiteBrush; } set { SettingsWindowClosure.whiteBrush = value; } }
        private CheckBox notificationSoundsCheckBox { get { return SettingsWindowClosure.notificationSoundsCheckBox; } set { SettingsWindowClosure.notificationSoundsCheckBox = value; } }
        private ComboBox inputComboBox { get { return SettingsWindowClosure.inputComboBox; } set { SettingsWindowClosure.inputComboBox = value; } }
        private ComboBox outputComboBox { get { return SettingsWindowClosure.outputComboBox; } set { SettingsWindowClosure.outputComboBox = value; } }
        private TextBlock micVolumeLabel { get { return SettingsWindowClosure.micVolumeLabel; } set { SettingsWindowClosure.micVolumeLabel = value; } }
        private Slider micVolumeSettingSlider { get { return SettingsWindowClosure.micVolumeSettingSlider; } set { SettingsWindowClosure.micVolumeSettingSlider = value; } }
        private TextBlock speakerVolumeLabel { get { return SettingsWindowClosure.speakerVolumeLabel; } set { SettingsWindowClosure.speakerVolumeLabel = value; } }
        private Slider speakerVolumeSettingSlider { get { return SettingsWindowClosure.speakerVolumeSettingSlider; } set { SettingsWindowClosure.speakerVolumeSettingSlider = value; } }
        private ContentControl contentHost { get { return SettingsWindowClosure.contentHost; } set { SettingsWindowClosure.contentHost = value; } }
        private TextBlock subtitleText { get { return SettingsWindowClosure.subtitleText; } set { SettingsWindowClosure.subtitleText = value; } }
        private Border outerGlow { get { return SettingsWindowClosure.outerGlow; } set { SettingsWindowClosure.outerGlow = value; } }
        private TextBlock footerHintText { get { return SettingsWindowClosure.footerHintText; } set { SettingsWindowClosure.footerHintText = value; } }
        private ComboBox fxMasterComboBox { get { return SettingsWindowClosure.fxMasterComboBox; } set { SettingsWindowClosure.fxMasterComboBox = value; } }
        private ComboBox fxPresetComboBox { get { return SettingsWindowClosure.fxPresetComboBox; } set { SettingsWindowClosure.fxPresetComboBox = value; } }
        private ComboBox screenSizeComboBox { get { return SettingsWindowClosure.screenSizeComboBox; } set { SettingsWindowClosure.screenSizeComboBox = value; } }
        private CheckBox fxReaperPulseCheckBox { get { return SettingsWindowClosure.fxReaperPulseCheckBox; } set { SettingsWindowClosure.fxReaperPulseCheckBox = value; } }
        private CheckBox fxScanLineCheckBox { get { return SettingsWindowClosure.fxScanLineCheckBox; } set { SettingsWindowClosure.fxScanLineCheckBox = value; } }
        private CheckBox fxEnergySweepCheckBox { get { return SettingsWindowClosure.fxEnergySweepCheckBox; } set { SettingsWindowClosure.fxEnergySweepCheckBox = value; } }
        private CheckBox fxMainShineCheckBox { get { return SettingsWindowClosure.fxMainShineCheckBox; } set { SettingsWindowClosure.fxMainShineCheckBox = value; } }
        private CheckBox fxEmberWindCheckBox { get { return SettingsWindowClosure.fxEmberWindCheckBox; } set { SettingsWindowClosure.fxEmberWindCheckBox = value; } }
        private CheckBox fxGhostParticlesCheckBox { get { return SettingsWindowClosure.fxGhostParticlesCheckBox; } set { SettingsWindowClosure.fxGhostParticlesCheckBox = value; } }
        private CheckBox fxFloatingSparksCheckBox { get { return SettingsWindowClosure.fxFloatingSparksCheckBox; } set { SettingsWindowClosure.fxFloatingSparksCheckBox = value; } }
        private CheckBox fxHeaderGlowCheckBox { get { return SettingsWindowClosure.fxHeaderGlowCheckBox; } set { SettingsWindowClosure.fxHeaderGlowCheckBox = value; } }
        private CheckBox fxFrameGlowCheckBox { get { return SettingsWindowClosure.fxFrameGlowCheckBox; } set { SettingsWindowClosure.fxFrameGlowCheckBox = value; } }
        private CheckBox fxWindowPulseCheckBox { get { return SettingsWindowClosure.fxWindowPulseCheckBox; } set { SettingsWindowClosure.fxWindowPulseCheckBox = value; } }
        private CheckBox fxCursorTrailCheckBox { get { return SettingsWindowClosure.fxCursorTrailCheckBox; } set { SettingsWindowClosure.fxCursorTrailCheckBox = value; } }
        private CheckBox fxClickBurstCheckBox { get { return SettingsWindowClosure.fxClickBurstCheckBox; } set { SettingsWindowClosure.fxClickBurstCheckBox = value; } }
        private CheckBox fxCursorGlowCheckBox { get { return SettingsWindowClosure.fxCursorGlowCheckBox; } set { SettingsWindowClosure.fxCursorGlowCheckBox = value; } }
        private Slider particleSpeedSlider { get { return SettingsWindowClosure.particleSpeedSlider; } set { SettingsWindowClosure.particleSpeedSlider = value; } }
        private Slider particleAmountSlider { get { return SettingsWindowClosure.particleAmountSlider; } set { SettingsWindowClosure.particleAmountSlider = value; } }
        private Slider particleWindSlider { get { return SettingsWindowClosure.particleWindSlider; } set { SettingsWindowClosure.particleWindSlider = value; } }
        private Slider particleOpacitySlider { get { return SettingsWindowClosure.particleOpacitySlider; } set { SettingsWindowClosure.particleOpacitySlider = value; } }
        private Slider particleSizeSlider { get { return SettingsWindowClosure.particleSizeSlider; } set { SettingsWindowClosure.particleSizeSlider = value; } }
        private ComboBox friendNotificationComboBox { get { return SettingsWindowClosure.friendNotificationComboBox; } set { SettingsWindowClosure.friendNotificationComboBox = value; } }
        private ComboBox friendFilterComboBox { get { return SettingsWindowClosure.friendFilterComboBox; } set { SettingsWindowClosure.friendFilterComboBox = value; } }
        private ComboBox friendInviteActionComboBox { get { return SettingsWindowClosure.friendInviteActionComboBox; } set { SettingsWindowClosure.friendInviteActionComboBox = value; } }
        private Dictionary<string, Button> tabButtons { get { return SettingsWindowClosure.tabButtons; } set { SettingsWindowClosure.tabButtons = value; } }
        private ComboBox moduleMenuComboBox { get { return SettingsWindowClosure.moduleMenuComboBox; } set { SettingsWindowClosure.moduleMenuComboBox = value; } }
        private string originalScreenSizeProfileForSettings { get { return SettingsWindowClosure.originalScreenSizeProfileForSettings; } set { SettingsWindowClosure.originalScreenSizeProfileForSettings = value; } }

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
            AppLogger.Error(context + " failed.", ex);
        }

        /// <summary>
        /// Strips the status decorations the Friends page puts before a name, such as
        /// "🟢 ONLINE  •  " or "⚡ ".
        /// </summary>
        private static string CleanTabAlertUsername(string value)
        {
            string text = (value ?? string.Empty).Trim();
            int bullet = text.LastIndexOf('•');
            if (bullet >= 0)
                text = text.Substring(bullet + 1);
            return text.Trim().TrimStart('⚡').Trim();
        }

        private async System.Threading.Tasks.Task ApplyFriendRequestResponse(string username, bool accept)
        {
            await SendFriendCommand(accept ? "ACCEPT" : "DECLINE", CleanTabAlertUsername(username));
        }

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
            SettingsWindowClosure.SelectSettingsTab(moduleName);
        }

        private void SwitchSettingsModule(string moduleName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(moduleName))
                    return;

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
            int index = moduleMenuComboBox != null ? moduleMenuComboBox.SelectedIndex : -1;
            return index >= 0 && index < SettingsModuleNames.Length ? SettingsModuleNames[index] : null;
        }

        private ComboBox CreateSettingsMenuCombo()
        {
            ComboBox comboBox = SettingsWindowClosure.CreateSettingsComboBox();
            comboBox.MaxDropDownHeight = 260;
            return comboBox;
        }

        private TextBlock MakeSmallText(string text)
        {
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
                PlayButtonClickSound();

                AudioDeviceItem inputDevice = inputComboBox != null ? inputComboBox.SelectedItem as AudioDeviceItem : null;
                AudioDeviceItem outputDevice = outputComboBox != null ? outputComboBox.SelectedItem as AudioDeviceItem : null;
                if (inputDevice != null)
                    selectedInputDeviceNumber = inputDevice.DeviceNumber;
                if (outputDevice != null)
                    selectedOutputDeviceNumber = outputDevice.DeviceNumber;

                if (micVolumeSettingSlider != null)
                {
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
                    fxMouseMagicEnabled = fxCursorTrailEnabled || fxClickBurstEnabled || fxCursorGlowEnabled;
                    RefreshFxUiAfterChange(null);
                }

                // The screen size is applied only when the choice differs from the profile the
                // window opened with.
                ScreenSizeItem screenSize = screenSizeComboBox != null ? screenSizeComboBox.SelectedItem as ScreenSizeItem : null;
                if (screenSize != null && !string.Equals(screenSize.Name, originalScreenSizeProfileForSettings, StringComparison.OrdinalIgnoreCase))
                    ApplyScreenSizeProfile(screenSize);

                if (particleSpeedSlider != null && particleAmountSlider != null && particleWindSlider != null && particleOpacitySlider != null && particleSizeSlider != null)
                {
                    particleControlSpeedMultiplier = particleSpeedSlider.Value / 100.0;
                    particleControlAmountMultiplier = particleAmountSlider.Value / 100.0;
                    particleControlWindDirection = (particleWindSlider.Value - 100.0) / 100.0;
                    particleControlOpacityMultiplier = particleOpacitySlider.Value / 100.0;
                    particleControlSizeMultiplier = particleSizeSlider.Value / 100.0;
                    ConfigureProfessionalFxRenderer();
                }

                if (friendNotificationComboBox != null)
                    friendActivityNotificationsEnabled = string.Equals(friendNotificationComboBox.SelectedItem as string, "Notifications ON", StringComparison.OrdinalIgnoreCase);

                SaveSettings();
                AddSystemMessage("Settings saved.");
                return true;
            }
            catch (Exception ex)
            {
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
                StackPanel rootPanel = new StackPanel();
                customParticleStudioRoot = rootPanel;
                Emojis.ReplaceContent(rootPanel, owner.BuildCustomParticleCreatorRuntimeContent(rootPanel));
                return rootPanel;
            }
        }
    }
}

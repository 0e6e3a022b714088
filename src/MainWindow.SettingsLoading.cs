/*
 * Loads the persisted settings into the window's fields and controls. LoadSettings gets key/value
 * pairs from settingsStore for the current or legacy settings path and routes each pair to a field
 * by a case-insensitive key match, clamping numbers and normalizing text on the way. It then
 * validates the audio device indexes, applies the username and room rules, forces some effect
 * flags off and writes volumes and names into the controls. It finishes by calling
 * RestoreAdvancedVoicePreferencesToUi, refreshing the voice rail and applying the effect mode, and
 * it calls ApplyAllFxOffDefault first when neither settings file existed. If anything throws, the
 * exception is logged and only the username and room fallbacks are applied again.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Concentus;
using Concentus.Enums;

namespace ObneBex
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// A setting with no matching key keeps whatever value its field held before the call, so
        /// the fields' initial values act as defaults. The exceptions are the values that later
        /// steps in this method assign outright, such as the device fallbacks, the room name and
        /// the forced effect flags.
        /// </summary>
        private void LoadSettings()
        {
            // The try covers the whole load, including the UI writes. If something throws partway,
            // the assignments already made stay in place and every later step is skipped,
            // including device validation and ApplyFxMode. The catch then runs only its reduced
            // fallback.
            try
            {
                var settingsPath = GetSettingsPath();
                var legacySettingsPath = GetLegacySettingsPath();
                // hadSettings is true if either file exists. It decides whether the store is read
                // at all, and it also decides near the end whether ApplyAllFxOffDefault runs, so a
                // launch with no settings file gets the all-off effect defaults.
                var hadSettings = File.Exists(settingsPath) || File.Exists(legacySettingsPath);

                if (hadSettings)
                {
                    // Both paths are passed in, and the store decides which file it reads from.
                    var values = settingsStore.Load(settingsPath, legacySettingsPath);
                    // Each pair is joined back into a key=value line and split again below at the
                    // first '=' sign. A value containing '=' therefore survives intact, but a key
                    // containing '=' is cut at it. For example, key A with value b=c becomes
                    // A=b=c, which gives key A and value b=c. ToArray takes a snapshot of the
                    // pairs before the loop starts.
                    foreach (var line in values.Select(pair => pair.Key + "=" + pair.Value).ToArray())
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        var index = line.IndexOf('=');
                        // An index of 0 means the key part is empty, as in "=x", and such a line
                        // is skipped. A key made only of spaces gets past this check but trims to
                        // an empty key that no named branch matches.
                        if (index <= 0)
                            continue;

                        // If a branch's parse fails, as with MicVolume=abc, the else-if chain does
                        // not stop. Later branches are still tested, and since none of them match
                        // that key, it reaches TryLoadCustomParticleFavoriteSetting and
                        // TryLoadCustomParticlePresetSetting. The line is ignored only if both of
                        // those return false.
                        var key = line.Substring(0, index).Trim();
                        // Both halves are trimmed, so " true " still reads as true. Effect and
                        // particle numbers are parsed with the invariant culture, so 1.5 is read
                        // with a dot whatever the system locale. Each of them is clamped to its
                        // own range: FxParticleSpeedMultiplier 3.0 becomes 2.0, and
                        // CustomParticleAmountLimit 5 becomes 10.
                        var value = line.Substring(index + 1).Trim();

                        // The first matching branch wins, and when a key occurs more than once,
                        // the later pair overwrites the earlier one. A flag is true only for the
                        // text "true" in any case, so "1" or "yes" reads as false.
                        // ShowProfileImagesInChat is the exception and is true for anything except
                        // "false". FxMasterEnabled also sets lowFxMode to its opposite, so
                        // whichever of FxMasterEnabled and LowFxMode comes later decides
                        // lowFxMode.
                        if (string.Equals(key, "SaveUserRoom", StringComparison.OrdinalIgnoreCase))
                            saveUserRoomEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "PrivateRoom", StringComparison.OrdinalIgnoreCase))
                            privateRoomEnabled = false;
                        else if (string.Equals(key, "Username", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
                            username = value;
                        else if (string.Equals(key, "RoomName", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
                            roomName = value;
                        else if (string.Equals(key, "InputDeviceNumber", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var savedDevice))
                            selectedInputDeviceNumber = savedDevice;
                        else if (string.Equals(key, "OutputDeviceNumber", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var savedOutputDevice))
                            selectedOutputDeviceNumber = savedOutputDevice;
                        else if (string.Equals(key, "MicVolume", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var savedMicVolume))
                        {
                            // The saved percentage is clamped to 0..200 before scaling. For
                            // example, 250 becomes 200 and a multiplier of 2.0, and -5 becomes 0
                            // and a multiplier of 0.
                            if (savedMicVolume < 0) savedMicVolume = 0;
                            if (savedMicVolume > 200) savedMicVolume = 200;
                            // Dividing by 100.0 keeps the result a double, so 150 gives 1.5
                            // instead of the 1 that integer division would give.
                            micVolumeMultiplier = savedMicVolume / 100.0;
                        }
                        else if (string.Equals(key, "SpeakerVolume", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var savedSpeakerVolume))
                        {
                            // Speaker volume uses the same 0..200 percent clamp and scaling as the
                            // microphone, so 80 gives 0.8.
                            if (savedSpeakerVolume < 0) savedSpeakerVolume = 0;
                            if (savedSpeakerVolume > 200) savedSpeakerVolume = 200;
                            speakerVolumeMultiplier = savedSpeakerVolume / 100.0;
                        }
                        else if (string.Equals(key, "ScreenSizeProfile", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
                            selectedScreenSizeProfile = value;
                        else if (string.Equals(key, "FxPreset", StringComparison.OrdinalIgnoreCase))
                            selectedFxPreset = FxManager.NormalizePreset(value);
                        else if (string.Equals(key, "LowFxMode", StringComparison.OrdinalIgnoreCase))
                            lowFxMode = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "AdvancedVoicePinned", StringComparison.OrdinalIgnoreCase))
                            advancedVoicePinned = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "AdvancedVoiceExpanded", StringComparison.OrdinalIgnoreCase))
                            advancedVoiceExpandedPreference = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "MinimizeToTray", StringComparison.OrdinalIgnoreCase))
                            minimizeToTrayEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "AccessibilityThemeMode", StringComparison.OrdinalIgnoreCase) &&
                            Enum.TryParse<AccessibilityThemeMode>(value, true, out var savedAccessibilityThemeMode))
                            accessibilityThemeMode = savedAccessibilityThemeMode;
                        else if (string.Equals(key, "RoomNotificationProfiles", StringComparison.OrdinalIgnoreCase))
                            LoadRoomNotificationProfiles(value);
                        else if (string.Equals(key, "FxMasterEnabled", StringComparison.OrdinalIgnoreCase))
                        { fxMasterEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); lowFxMode = !fxMasterEnabled; }
                        else if (string.Equals(key, "FxMouseMagicEnabled", StringComparison.OrdinalIgnoreCase))
                            fxMouseMagicEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxSettingsWindowFxEnabled", StringComparison.OrdinalIgnoreCase))
                            fxSettingsWindowFxEnabled = false;
                        else if (string.Equals(key, "FxReaperPulseEnabled", StringComparison.OrdinalIgnoreCase))
                            fxReaperPulseEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxScanLineEnabled", StringComparison.OrdinalIgnoreCase))
                            fxScanLineEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxEnergySweepEnabled", StringComparison.OrdinalIgnoreCase))
                            fxEnergySweepEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxEmberWindEnabled", StringComparison.OrdinalIgnoreCase))
                            fxEmberWindEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxMainShineEnabled", StringComparison.OrdinalIgnoreCase))
                            fxMainShineEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxFrameGlowEnabled", StringComparison.OrdinalIgnoreCase))
                            fxFrameGlowEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxGhostParticlesEnabled", StringComparison.OrdinalIgnoreCase))
                            fxGhostParticlesEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxFloatingSparksEnabled", StringComparison.OrdinalIgnoreCase))
                            fxFloatingSparksEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxCursorTrailEnabled", StringComparison.OrdinalIgnoreCase))
                            fxCursorTrailEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxClickBurstEnabled", StringComparison.OrdinalIgnoreCase))
                            fxClickBurstEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxCursorGlowEnabled", StringComparison.OrdinalIgnoreCase))
                            fxCursorGlowEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxButtonGlowEnabled", StringComparison.OrdinalIgnoreCase))
                            fxButtonGlowEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxButtonSweepEnabled", StringComparison.OrdinalIgnoreCase))
                            fxButtonSweepEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxHeaderGlowEnabled", StringComparison.OrdinalIgnoreCase))
                            fxHeaderGlowEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxWindowBorderPulseEnabled", StringComparison.OrdinalIgnoreCase))
                            fxWindowBorderPulseEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxPanelIdleGlowEnabled", StringComparison.OrdinalIgnoreCase))
                            fxPanelIdleGlowEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxAnimateHeadersEnabled", StringComparison.OrdinalIgnoreCase))
                            fxAnimateHeadersEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxAnimateButtonsEnabled", StringComparison.OrdinalIgnoreCase))
                            fxAnimateButtonsEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxAnimateStatusEnabled", StringComparison.OrdinalIgnoreCase))
                            fxAnimateStatusEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxAnimateNotificationsEnabled", StringComparison.OrdinalIgnoreCase))
                            fxAnimateNotificationsEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxAdaptiveRendererEnabled", StringComparison.OrdinalIgnoreCase))
                            fxAdaptiveRendererEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxRendererQualityMode", StringComparison.OrdinalIgnoreCase))
                            fxRendererQualityMode = value;
                        else if (string.Equals(key, "FxTargetFrameRate", StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(value, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedFxTargetFrameRate))
                            fxTargetFrameRate = savedFxTargetFrameRate;
                        else if (string.Equals(key, "FxParticleSpeedMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedFxParticleSpeedMultiplier))
                            particleControlSpeedMultiplier = Math.Max(0.25, Math.Min(2.0, savedFxParticleSpeedMultiplier));
                        else if (string.Equals(key, "FxParticleAmountMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedFxParticleAmountMultiplier))
                            particleControlAmountMultiplier = Math.Max(0.25, Math.Min(2.2, savedFxParticleAmountMultiplier));
                        else if (string.Equals(key, "FxParticleWindDirection", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedFxParticleWindDirection))
                            particleControlWindDirection = Math.Max(-1.0, Math.Min(1.0, savedFxParticleWindDirection));
                        else if (string.Equals(key, "FxParticleOpacityMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedFxParticleOpacityMultiplier))
                            particleControlOpacityMultiplier = Math.Max(0.25, Math.Min(1.6, savedFxParticleOpacityMultiplier));
                        else if (string.Equals(key, "FxParticleSizeMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedFxParticleSizeMultiplier))
                            particleControlSizeMultiplier = Math.Max(0.5, Math.Min(2.0, savedFxParticleSizeMultiplier));
                        else if (string.Equals(key, "FxParticleImageEnabled", StringComparison.OrdinalIgnoreCase))
                            fxParticleImageEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxParticleImagePath", StringComparison.OrdinalIgnoreCase))
                            fxParticleImagePath = value;
                        else if (string.Equals(key, "CustomParticleSystemEnabled", StringComparison.OrdinalIgnoreCase))
                            customParticleSystemEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "CustomParticleFlowMode", StringComparison.OrdinalIgnoreCase))
                            customParticleFlowMode = NormalizeCustomParticleFlow(value);
                        else if (string.Equals(key, "CustomParticleDriftMode", StringComparison.OrdinalIgnoreCase))
                            customParticleDriftMode = NormalizeCustomParticleDrift(value);
                        else if (string.Equals(key, "CustomParticleSpawnPattern", StringComparison.OrdinalIgnoreCase))
                            customParticleSpawnPattern = NormalizeCustomParticleSpawnPattern(value);
                        else if (string.Equals(key, "CustomParticleShape", StringComparison.OrdinalIgnoreCase))
                            customParticleShape = NormalizeCustomParticleShape(value);
                        else if (string.Equals(key, "CustomParticleColorMode", StringComparison.OrdinalIgnoreCase))
                            customParticleColorMode = NormalizeCustomParticleColorMode(value);
                        else if (string.Equals(key, "CustomParticleFadeMode", StringComparison.OrdinalIgnoreCase))
                            customParticleFadeMode = NormalizeCustomParticleFadeMode(value);
                        else if (string.Equals(key, "CustomParticleWindStrength", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleWindStrength))
                            customParticleWindStrength = Math.Max(0.0, Math.Min(1.0, savedCustomParticleWindStrength));
                        else if (string.Equals(key, "CustomParticleGravityStrength", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleGravityStrength))
                            customParticleGravityStrength = Math.Max(-1.0, Math.Min(1.0, savedCustomParticleGravityStrength));
                        else if (string.Equals(key, "CustomParticleTurbulenceStrength", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleTurbulenceStrength))
                            customParticleTurbulenceStrength = Math.Max(0.0, Math.Min(1.0, savedCustomParticleTurbulenceStrength));
                        else if (string.Equals(key, "CustomParticleSpinRate", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleSpinRate))
                            customParticleSpinRate = Math.Max(-360.0, Math.Min(360.0, savedCustomParticleSpinRate));
                        else if (string.Equals(key, "CustomParticleSpeedVariation", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleSpeedVariation))
                            customParticleSpeedVariation = Math.Max(0.0, Math.Min(0.9, savedCustomParticleSpeedVariation));
                        else if (string.Equals(key, "CustomParticleSizeVariation", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleSizeVariation))
                            customParticleSizeVariation = Math.Max(0.0, Math.Min(0.9, savedCustomParticleSizeVariation));
                        else if (string.Equals(key, "CustomParticleLifetimeMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleLifetimeMultiplier))
                            customParticleLifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, savedCustomParticleLifetimeMultiplier));
                        else if (string.Equals(key, "CustomParticleAmountLimit", StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(value, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleAmountLimit))
                            customParticleAmountLimit = Math.Max(10, Math.Min(150, savedCustomParticleAmountLimit));
                        else if (string.Equals(key, "CustomParticleDensityMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleDensityMultiplier))
                            customParticleDensityMultiplier = Math.Max(0.25, Math.Min(2.5, savedCustomParticleDensityMultiplier));
                        else if (string.Equals(key, "CustomParticleSpeedMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleSpeedMultiplier))
                            customParticleSpeedMultiplier = Math.Max(0.25, Math.Min(2.5, savedCustomParticleSpeedMultiplier));
                        else if (string.Equals(key, "CustomParticleOpacityMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleOpacityMultiplier))
                            customParticleOpacityMultiplier = Math.Max(0.15, Math.Min(1.5, savedCustomParticleOpacityMultiplier));
                        else if (string.Equals(key, "CustomParticleSizeMultiplier", StringComparison.OrdinalIgnoreCase) &&
                            double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var savedCustomParticleSizeMultiplier))
                            customParticleSizeMultiplier = Math.Max(0.35, Math.Min(2.5, savedCustomParticleSizeMultiplier));
                        else if (string.Equals(key, "CustomParticleTintHex", StringComparison.OrdinalIgnoreCase))
                            customParticleTintHex = NormalizeCustomParticleTintHex(value);
                        else if (string.Equals(key, "CustomParticleSecondaryTintHex", StringComparison.OrdinalIgnoreCase))
                            customParticleSecondaryTintHex = NormalizeCustomParticleTintHex(value);
                        else if (string.Equals(key, "CustomParticleImageEnabled", StringComparison.OrdinalIgnoreCase))
                            customParticleImageEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "CustomParticleImagePath", StringComparison.OrdinalIgnoreCase))
                            customParticleImagePath = value;
                        else if (TryLoadCustomParticleFavoriteSetting(key, value))
                        {
                        }
                        else if (TryLoadCustomParticlePresetSetting(key, value))
                        {
                        }
                        else if (string.Equals(key, "FxAnimatedBackgroundEnabled", StringComparison.OrdinalIgnoreCase))
                            fxAnimatedBackgroundEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "FxBackgroundScenePreset", StringComparison.OrdinalIgnoreCase))
                            fxBackgroundScenePreset = value;
                        else if (string.Equals(key, "FxBackgroundImagePath", StringComparison.OrdinalIgnoreCase))
                            fxBackgroundImagePath = value;
                        else if (string.Equals(key, "FriendActivityNotificationsEnabled", StringComparison.OrdinalIgnoreCase))
                            friendActivityNotificationsEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "ShowProfileImagesInChat", StringComparison.OrdinalIgnoreCase))
                            showProfileImagesInChat = !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
                        else if (string.Equals(key, "BlockedUsers", StringComparison.OrdinalIgnoreCase))
                            LoadBlockedUsers(value);
                    }
                }

                // Device indexes are checked on every call, even when no settings file exists,
                // against the device counts at this moment. An input index outside 0..count-1
                // resets to 0, so an index of 3 with two capture devices becomes 0.
                if (selectedInputDeviceNumber < 0 || selectedInputDeviceNumber >= WaveInEvent.DeviceCount)
                    selectedInputDeviceNumber = 0;
                // Output also accepts -1, which NAudio's WaveOut uses for the default wave mapper.
                // Anything outside -1..count-1 resets to -1.
                if (selectedOutputDeviceNumber < -1 || selectedOutputDeviceNumber >= WaveOut.DeviceCount)
                    selectedOutputDeviceNumber = -1;

                // When SaveUserRoom is off, the username and room read above are discarded, and
                // the room falls back to the fixed default name.
                if (!saveUserRoomEnabled)
                {
                    username = "";
                    roomName = "Reapers Chat Zone";
                }

                // The RoomName branch never stores a blank value, so this covers a roomName that
                // was already blank before loading, or one that no file entry replaced.
                if (string.IsNullOrWhiteSpace(roomName))
                    roomName = "Reapers Chat Zone";

                // Each control is null-checked separately, so a missing control skips only its own
                // update and the rest of the load continues.
                if (UsernameTextBox != null)
                    UsernameTextBox.Text = username;

                if (RoomNameTextBox != null)
                    RoomNameTextBox.Text = roomName;

                // The checkbox shows the same flag that decided, just above, whether the stored
                // names were kept.
                if (SaveUserRoomCheckBox != null)
                    SaveUserRoomCheckBox.IsChecked = saveUserRoomEnabled;

                // The private room flag is forced off after every load. This holds whatever
                // PrivateRoom value was stored (the loop already ignores it) and also when no
                // settings file exists.
                privateRoomEnabled = false;

                // The sliders work in percent, so the multipliers are scaled back by 100; a
                // multiplier of 1.5 sets the slider to 150.
                if (MicVolumeSlider != null)
                    MicVolumeSlider.Value = micVolumeMultiplier * 100.0;
                if (SpeakerVolumeSlider != null)
                    SpeakerVolumeSlider.Value = speakerVolumeMultiplier * 100.0;
                // The label casts to int, which truncates rather than rounds, so a product of 99.9
                // shows as 99%.
                if (MicVolumeText != null)
                    MicVolumeText.Text = ((int)(micVolumeMultiplier * 100.0)) + "%";
                if (SpeakerVolumeText != null)
                    SpeakerVolumeText.Text = ((int)(speakerVolumeMultiplier * 100.0)) + "%";

                // These effect flags are set false after the loop, overriding whatever the file
                // held for their keys. FxSettingsWindowFxEnabled is also forced false inside the
                // loop, so it ends false on every path that gets this far.
                fxSettingsWindowFxEnabled = false;
                fxButtonGlowEnabled = false;
                fxButtonSweepEnabled = false;
                fxPanelIdleGlowEnabled = false;
                fxAnimateHeadersEnabled = false;
                fxAnimateButtonsEnabled = false;
                fxAnimateStatusEnabled = false;
                fxAnimateNotificationsEnabled = false;
                // The stored FxMouseMagicEnabled is replaced by a value computed from the three
                // cursor effects. It is true when at least one of cursor trail, click burst or
                // cursor glow is on, and false only when all three are off.
                fxMouseMagicEnabled = fxCursorTrailEnabled || fxClickBurstEnabled || fxCursorGlowEnabled;
                // This runs after advancedVoicePinned and advancedVoiceExpandedPreference have
                // their loaded values, so the expander and pin button reflect the stored state.
                RestoreAdvancedVoicePreferencesToUi();
                // The voice rail is refreshed with the current transmit state only after the
                // advanced voice controls have been restored.
                RefreshVoiceRailPresentation(CurrentVoiceTransmitState);

                // ApplyAllFxOffDefault runs only when neither settings file existed. It runs
                // before ApplyFxMode, so the mode is applied on top of those defaults.
                if (!hadSettings)
                    ApplyAllFxOffDefault();

                // ApplyFxMode runs last, once every effect flag has its final value, including the
                // forced ones and lowFxMode.
                ApplyFxMode();
            }
            catch (Exception ex)
            {
                // The exception is logged but not rethrown, so the caller sees a normal return.
                AppLogger.Error("LoadSettings failed.", ex);

                // The username and room rules from the normal path are applied again because the
                // throw may have happened before they ran. The sliders, volume labels, checkbox,
                // device validation and effect application are not redone here.
                if (!saveUserRoomEnabled)
                {
                    username = "";
                    roomName = "Reapers Chat Zone";
                }

                // The room-name fallback also holds here, so the room box never ends up showing a
                // blank name.
                if (string.IsNullOrWhiteSpace(roomName))
                    roomName = "Reapers Chat Zone";

                // Only the two name boxes are refreshed in the fallback, each with the same null
                // check as in the main path.
                if (UsernameTextBox != null)
                    UsernameTextBox.Text = username;

                if (RoomNameTextBox != null)
                    RoomNameTextBox.Text = roomName;
            }
        }

        /// <summary>
        /// This method reads advancedVoicePinned and advancedVoiceExpandedPreference, so it must
        /// run after they are set. LoadSettings calls it once the file has been processed.
        /// </summary>
        private void RestoreAdvancedVoicePreferencesToUi()
        {
            // Pinning implies expanded, so the stored preference is overwritten. Pinned=true with
            // Expanded=false ends with the preference true, and that value stays in the field
            // afterwards.
            if (advancedVoicePinned)
                advancedVoiceExpandedPreference = true;

            // restoringAdvancedVoicePreferences is set while the controls are changed. Setting
            // IsExpanded in WPF raises the Expanded or Collapsed event, and any code that checks
            // this flag during those events sees it as true.
            restoringAdvancedVoicePreferences = true;
            try
            {
                // The expander opens when either flag is true. Because pinning has already forced
                // the preference to true above, the OR matters only for a preference that was set
                // without pinning.
                if (AdvancedVoiceExpander != null)
                    AdvancedVoiceExpander.IsExpanded = advancedVoicePinned || advancedVoiceExpandedPreference;

                if (AdvancedVoicePinButton != null)
                {
                    // The button text and tooltip switch together on the pinned flag, so both
                    // always describe the same state.
                    AdvancedVoicePinButton.Content = advancedVoicePinned ? "PINNED" : "PIN";
                    AdvancedVoicePinButton.ToolTip = advancedVoicePinned
                        ? "Advanced Voice is pinned open"
                        : "Keep Advanced Voice open";
                }
            }
            finally
            {
                // The flag is cleared in finally, so it is reset even if a control update throws.
                restoringAdvancedVoicePreferences = false;
            }
        }
    }
}

/*
 * Event handlers and small builders for the main window's update check, effects settings and
 * custom particle creator. Most handlers copy a control's choice into window fields, then call
 * ConfigureProfessionalFxRenderer so the renderer follows it and SaveSettings so it persists.
 * Creator-panel handlers end with RefreshCustomParticleCreatorPanel, which redraws the panel from
 * the changed state. The attach methods take controls, indexes and delegates from their caller and
 * capture them in closures, so the values passed at attach time decide which favorite slot or
 * server preset each button edits. GetCustomParticleTuningTargetActions supplies the delegate set
 * for favorites or server presets, and the attach methods invoke whichever set they are given.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using ObneBex.Services.Updates;

namespace ObneBex
{
    public partial class MainWindow : Window
    {

        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PlayButtonClickSound();
                // The button stays disabled while the check is awaited, so a second click cannot
                // start another check; the finally block restores the state and label after both
                // success and failure.
                checkUpdatesButton.IsEnabled = false;
                checkUpdatesButton.Content = "CHECKING...";
                updateStatusText.Text = "Checking update server...";

                ClientUpdateCheckResult result = await CheckForClientUpdate();
                updateStatusText.Text = result.StatusMessage;

                // The status line is updated in both branches, but only the no-update branch shows
                // a message box; an available update opens the update window instead.
                if (result.UpdateAvailable)
                    ShowUpdateAvailableWindow(result);
                else
                    RczMessageBox.Show(result.StatusMessage, "Reapers Chat Zone Updates", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Because the method is async void, this catch is the only place a failure from
                // the awaited check can be handled before it reaches the dispatcher.
                AppLogger.Error("CheckUpdatesButton_Click failed.", ex);
                updateStatusText.Text = "Update check failed: " + ex.Message;
                RczMessageBox.Show("Update check failed:\n" + ex.Message, "Reapers Chat Zone Updates", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            finally
            {
                checkUpdatesButton.IsEnabled = true;
                checkUpdatesButton.Content = "CHECK UPDATES";
            }
        }

        /// <summary>
        /// The initial IsChecked comes from the getter and is set before the handlers are attached,
        /// so building the box fires no Checked event and does not switch the preset to Custom.
        /// </summary>
        private CheckBox BuildSettingsFxCategoryCheckbox(string label, Action<bool> setter, Func<bool> getter)
        {
            CheckBox checkBox = new CheckBox
            {
                Content = label,
                IsChecked = getter()
            };

            // Every manual toggle, on or off, leaves low-FX mode, turns the master switch on and
            // marks the preset as Custom before the category setter runs.
            checkBox.Checked += delegate(object sender, RoutedEventArgs args)
            {
                try
                {
                    PlayButtonClickSound();
                    lowFxMode = false;
                    fxMasterEnabled = true;
                    selectedFxPreset = "Custom";
                    setter(true);
                    SetFxSettingsStatus(label + " enabled.");
                }
                catch (Exception ex)
                {
                    AppLogger.Error(label + " checkbox enable failed.", ex);
                }
            };

            // Mirrors the Checked handler with false, so unchecking a category still enables the
            // master switch.
            checkBox.Unchecked += delegate(object sender, RoutedEventArgs args)
            {
                try
                {
                    PlayButtonClickSound();
                    lowFxMode = false;
                    fxMasterEnabled = true;
                    selectedFxPreset = "Custom";
                    setter(false);
                    SetFxSettingsStatus(label + " disabled.");
                }
                catch (Exception ex)
                {
                    AppLogger.Error(label + " checkbox disable failed.", ex);
                }
            };

            return checkBox;
        }

        private void AttachParticleSliderHandler(string label, TextBlock valueText, Slider slider, double divisor, string suffix)
        {
            // Each slider gets this handler, but it recomputes all five multipliers from all five
            // sliders; label, divisor and suffix only shape this slider's value text.
            slider.ValueChanged += delegate(object sender, RoutedPropertyChangedEventArgs<double> args)
            {
                try
                {
                    // Slider values are percentages: a speed slider at 150 gives a multiplier of
                    // 1.5.
                    particleControlSpeedMultiplier = particleSpeedSlider.Value / 100.0;
                    particleControlAmountMultiplier = particleAmountSlider.Value / 100.0;
                    // Wind is centred on a slider value of 100: 100 gives 0, 150 gives 0.5 and 50
                    // gives -0.5.
                    particleControlWindDirection = (particleWindSlider.Value - 100.0) / 100.0;
                    particleControlOpacityMultiplier = particleOpacitySlider.Value / 100.0;
                    particleControlSizeMultiplier = particleSizeSlider.Value / 100.0;

                    // Wind shows the signed direction rather than value divided by divisor; other
                    // sliders show, for example, 125 with divisor 100 as "1.25" followed by the
                    // suffix.
                    if (string.Equals(label, "Wind direction", StringComparison.OrdinalIgnoreCase))
                        valueText.Text = label + ": " + particleControlWindDirection.ToString("0.##");
                    else
                        valueText.Text = label + ": " + Math.Round(slider.Value / divisor, 2).ToString("0.##") + suffix;

                    // This runs on every ValueChanged, including each step of a drag, so the
                    // renderer is reconfigured and settings saved once per change.
                    ConfigureProfessionalFxRenderer();
                    SaveSettings();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Particle slider update failed.", ex);
                }
            };
        }

        private void RendererQualityCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The cast gives null when the selected item is not a string, and the early return
            // then leaves the quality mode unchanged.
            string selected = rendererQualityCombo.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selected)) return;
            fxRendererQualityMode = selected;
            selectedFxPreset = "Custom";
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            footerHintText.Text = "Main Chat renderer quality: " + fxRendererQualityMode + ".";
        }

        private void TargetFpsCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string selected = targetFpsCombo.SelectedItem as string;
            int fps;
            if (string.IsNullOrWhiteSpace(selected)) return;
            // An item such as "60 FPS" becomes "60" after removing "FPS" and trimming, giving 60;
            // an item that does not parse leaves the frame rate as it was.
            if (!int.TryParse(selected.Replace("FPS", "").Trim(), out fps)) return;
            fxTargetFrameRate = fps;
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        private void BackgroundSceneCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string selected = backgroundSceneCombo.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selected)) return;
            fxBackgroundScenePreset = selected;
            // The chosen scene name is stored even when it is "OFF" in any casing; that value only
            // clears the animated-background flag.
            fxAnimatedBackgroundEnabled = !string.Equals(fxBackgroundScenePreset, "OFF", StringComparison.OrdinalIgnoreCase);
            selectedFxPreset = "Custom";
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Reverse lookup from current settings to a named behavior: the first choice whose recipe
        /// matches all three modes and all four forces wins, so the order of behaviorChoices
        /// decides ties, and "CUSTOM / MANUAL" is returned when none match.
        /// </summary>
        private string FindCustomParticleBehaviorName(string[] behaviorChoices, string flow, string drift, string spawn, double wind, double gravity, double turbulence, double spin)
        {
            // Inputs are normalized once outside the loop, and each recipe's modes pass through
            // the same normalizers, so both sides are compared in one form.
            string normalizedFlow = NormalizeCustomParticleFlow(flow);
            string normalizedDrift = NormalizeCustomParticleDrift(drift);
            string normalizedSpawn = NormalizeCustomParticleSpawnPattern(spawn);

            foreach (string choice in behaviorChoices)
            {
                if (choice == "CUSTOM / MANUAL")
                    continue;

                CustomParticleBehaviorRecipe recipe = GetCustomParticleBehaviorRecipe(choice);
                // Choices without a recipe are skipped rather than failing the lookup.
                if (recipe == null)
                    continue;

                bool sameModes = NormalizeCustomParticleFlow(recipe.FlowMode) == normalizedFlow
                    && NormalizeCustomParticleDrift(recipe.DriftMode) == normalizedDrift
                    && NormalizeCustomParticleSpawnPattern(recipe.SpawnPattern) == normalizedSpawn;
                // Forces are compared with NearlyEqual instead of ==, so the floating-point values
                // need only be close to match.
                bool sameForces = NearlyEqual(recipe.WindStrength, wind)
                    && NearlyEqual(recipe.GravityStrength, gravity)
                    && NearlyEqual(recipe.TurbulenceStrength, turbulence)
                    && NearlyEqual(recipe.SpinRate, spin);

                if (sameModes && sameForces)
                    return choice;
            }

            return "CUSTOM / MANUAL";
        }

        /// <summary>
        /// Wires one favorite slot; favoriteIndex and selectedCloudIndex are captured when
        /// attached, so the buttons keep acting on those values until the handlers are attached
        /// again.
        /// </summary>
        private void AttachCustomParticleFavoriteHandlers(ComboBox favoriteSelect, TextBox favoriteName, int favoriteIndex, int selectedCloudIndex, Button saveButton, Button saveImageButton, Button saveCloudPresetButton, Button clearButton)
        {
            favoriteSelect.SelectionChanged += delegate(object sender, SelectionChangedEventArgs args)
            {
                // SelectedIndex is -1 when the selection is cleared, and that case is ignored.
                if (favoriteSelect.SelectedIndex < 0)
                    return;

                // Picking a favorite also switches the tuning target to FAVORITE, so the panel
                // refresh shows that slot's tuning.
                customParticleCreatorFavoriteEditSlot = favoriteSelect.SelectedIndex;
                customParticleCreatorTuningTarget = "FAVORITE";
                SaveSettings();
                RefreshCustomParticleCreatorPanel();
            };

            saveButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                PlayButtonClickSound();
                string status;
                // A failed save plays the error sound, but the status message is shown either way.
                if (!SaveCustomParticleFavorite(favoriteIndex, favoriteName.Text, out status))
                    PlayErrorSound();
                AddClientStatusMessage(status);
                RefreshCustomParticleCreatorPanel();
            };

            saveImageButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                PlayButtonClickSound();
                string status;
                if (!SaveCustomParticleImageFavorite(favoriteIndex, favoriteName.Text, out status))
                    PlayErrorSound();
                AddClientStatusMessage(status);
                RefreshCustomParticleCreatorPanel();
            };

            saveCloudPresetButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                PlayButtonClickSound();
                // If selectedCloudIndex is negative, the || skips the call, so this default text
                // stays as the status; otherwise the call's out value replaces it.
                string status = "No server preset image is selected.";
                if (selectedCloudIndex < 0 || !SaveCustomParticleCloudPresetToFavorite(selectedCloudIndex, favoriteIndex, favoriteName.Text, out status))
                    PlayErrorSound();
                AddClientStatusMessage(status);
                RefreshCustomParticleCreatorPanel();
            };

            clearButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                PlayButtonClickSound();
                ClearCustomParticleFavorite(favoriteIndex);
                // Shown numbers are 1-based: index 0 is reported as "Favorite 1 cleared."
                AddClientStatusMessage("Favorite " + (favoriteIndex + 1).ToString() + " cleared.");
                RefreshCustomParticleCreatorPanel();
            };
        }

        private void AttachCustomParticleTuningTargetHandlers(ComboBox tuningTarget, Button saveTuningButton, Button resetTuningButton, string targetName, Action commitTarget, Action resetTarget)
        {
            tuningTarget.SelectionChanged += delegate(object sender, SelectionChangedEventArgs args)
            {
                string selected = tuningTarget.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(selected))
                    return;

                customParticleCreatorTuningTarget = selected;
                SaveSettings();
                RefreshCustomParticleCreatorPanel();
            };

            saveTuningButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                PlayButtonClickSound();
                // The commit runs before SaveSettings, so the saved settings include the committed
                // tuning.
                commitTarget();
                SaveSettings();
                AddClientStatusMessage(targetName + " tuning saved.");
                RefreshCustomParticleCreatorPanel();
            };

            resetTuningButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                PlayButtonClickSound();
                resetTarget();
                SaveSettings();
                RefreshCustomParticleCreatorPanel();
            };
        }

        /// <summary>
        /// Both branches assign all four out delegates. Server presets keep preview and commit
        /// separate, while for favorites previewTarget is the same delegate as commitTarget, so
        /// previewing a favorite applies the change to its slot at once.
        /// </summary>
        private void GetCustomParticleTuningTargetActions(bool favoriteTarget, int selectedCloudIndex, int favoriteIndex, CustomParticleFavorite selectedFavorite, out Action<string> applyBehavior, out Action previewTarget, out Action commitTarget, out Action resetTarget)
        {
            if (!favoriteTarget)
            {
                applyBehavior = value => ApplyCustomParticleBehaviorToCloudPreset(selectedCloudIndex, value);
                previewTarget = () => PreviewCustomParticlePresetRuntimeChange(selectedCloudIndex);
                commitTarget = () => ApplyCustomParticlePresetRuntimeChange(selectedCloudIndex);
                resetTarget = () => ResetCustomParticlePresetRuntimeSettings(selectedCloudIndex);
                return;
            }

            applyBehavior = value => ApplyCustomParticleBehaviorToFavorite(favoriteIndex, selectedFavorite, value);
            commitTarget = () => ApplyCustomParticleSlotChange(favoriteIndex, true);
            previewTarget = commitTarget;
            resetTarget = () => ResetCustomParticleFavoriteTuning(favoriteIndex, selectedFavorite);
        }

        private void ApplyCustomParticleBehaviorToFavorite(int favoriteIndex, CustomParticleFavorite favorite, string behavior)
        {
            // Unlike the lookup above, there is no null check on the recipe here, so behavior must
            // name an existing recipe.
            CustomParticleBehaviorRecipe recipe = GetCustomParticleBehaviorRecipe(behavior);
            // Only the three modes and four forces are copied; fade mode, variations and
            // multipliers keep their current values.
            favorite.FlowMode = recipe.FlowMode;
            favorite.DriftMode = recipe.DriftMode;
            favorite.SpawnPattern = recipe.SpawnPattern;
            favorite.WindStrength = recipe.WindStrength;
            favorite.GravityStrength = recipe.GravityStrength;
            favorite.TurbulenceStrength = recipe.TurbulenceStrength;
            favorite.SpinRate = recipe.SpinRate;
            ApplyCustomParticleSlotChange(favoriteIndex, true);
        }

        private void ResetCustomParticleFavoriteTuning(int favoriteIndex, CustomParticleFavorite favorite)
        {
            // Resets every tuning field to fixed defaults; tint members are not assigned here and
            // keep their values.
            favorite.FlowMode = "RAIN DOWN";
            favorite.DriftMode = "NO WIND";
            favorite.SpawnPattern = "FLOW EDGE";
            favorite.FadeMode = "SMOOTH";
            favorite.WindStrength = 0.35;
            favorite.GravityStrength = 0.0;
            favorite.TurbulenceStrength = 0.25;
            favorite.SpinRate = 0.0;
            favorite.SpeedVariation = 0.2;
            favorite.SizeVariation = 0.25;
            favorite.LifetimeMultiplier = 1.0;
            favorite.AmountLimit = 80;
            favorite.DensityMultiplier = 1.0;
            favorite.SpeedMultiplier = 1.0;
            favorite.OpacityMultiplier = 1.0;
            favorite.SizeMultiplier = 1.0;
            ApplyCustomParticleSlotChange(favoriteIndex, true);
        }

        /// <summary>
        /// Positional array: 0 amount (cast truncates, 80.9 gives 80), 1 density, 2 speed, 3
        /// opacity, 4 size, 5 lifetime. Values are stored as given, without the scaling or clamping
        /// the setters below apply.
        /// </summary>
        private static void ApplyCustomParticleTuningValues(CustomParticleFavorite target, double[] values)
        {
            target.AmountLimit = (int)values[0];
            target.DensityMultiplier = values[1];
            target.SpeedMultiplier = values[2];
            target.OpacityMultiplier = values[3];
            target.SizeMultiplier = values[4];
            target.LifetimeMultiplier = values[5];
        }

        /// <summary>
        /// Setters take raw slider values by index: most divide by 100 and clamp. For example, 300
        /// for density gives 3.0, clamped to 2.5, and amount 1.6 rounds to 2, then clamps to 3.
        /// Spin uses the raw value, clamped to -360..360, and gravity alone may go negative. Here
        /// size is index 3 and opacity index 4, the reverse of the array above.
        /// </summary>
        private static Action<double>[] CreateCustomParticleTuningSetters(CustomParticleFavorite target)
        {
            return new Action<double>[]
            {
                v => target.AmountLimit = Math.Max(3, Math.Min(150, (int)Math.Round(v))),
                v => target.DensityMultiplier = Math.Max(0.25, Math.Min(2.5, v / 100.0)),
                v => target.SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, v / 100.0)),
                v => target.SizeMultiplier = Math.Max(0.35, Math.Min(2.5, v / 100.0)),
                v => target.OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, v / 100.0)),
                v => target.LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, v / 100.0)),
                v => target.WindStrength = Math.Max(0.0, Math.Min(1.0, v / 100.0)),
                v => target.GravityStrength = Math.Max(-1.0, Math.Min(1.0, v / 100.0)),
                v => target.TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, v / 100.0)),
                v => target.SpinRate = Math.Max(-360.0, Math.Min(360.0, v)),
                v => target.SpeedVariation = Math.Max(0.0, Math.Min(0.9, v / 100.0)),
                v => target.SizeVariation = Math.Max(0.0, Math.Min(0.9, v / 100.0))
            };
        }

        /// <summary>
        /// Each mode string is normalized before storing; indexes are flow, spawn, drift, fade.
        /// </summary>
        private Action<string>[] CreateCustomParticleModeSetters(CustomParticleFavorite target)
        {
            return new Action<string>[]
            {
                v => target.FlowMode = NormalizeCustomParticleFlow(v),
                v => target.SpawnPattern = NormalizeCustomParticleSpawnPattern(v),
                v => target.DriftMode = NormalizeCustomParticleDrift(v),
                v => target.FadeMode = NormalizeCustomParticleFadeMode(v)
            };
        }

        private void AttachCustomParticleImageTintButtons(Button tintButton, Button secondaryTintButton, CustomParticleFavorite imageLayer)
        {
            tintButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                // The picker starts from the layer's current tint, or white when it cannot be
                // parsed; the picked hex is written back through the lambda before the change
                // callback is passed along.
                CurrentSettingsWindowContext.PickCustomParticleColor(
                    ParseCustomParticleTintColor(imageLayer.TintHex, Colors.White),
                    v => imageLayer.TintHex = v,
                    OnImageLayerTintChanged);
            };

            secondaryTintButton.Click += delegate(object sender, RoutedEventArgs args)
            {
                // Same as the primary tint, but falling back to a fixed RGB color and writing
                // SecondaryTintHex.
                CurrentSettingsWindowContext.PickCustomParticleColor(
                    ParseCustomParticleTintColor(imageLayer.SecondaryTintHex, Color.FromRgb(181, 124, 255)),
                    v => imageLayer.SecondaryTintHex = v,
                    OnImageLayerSecondaryTintChanged);
            };
        }

        private void AttachCustomParticleProfileButton(Button button, string profile, Action<double[]> apply, Action commit)
        {
            button.Click += delegate(object sender, RoutedEventArgs args)
            {
                PlayButtonClickSound();
                // The profile's preset values are applied first, then committed, then the panel is
                // redrawn, so the committed state already holds the new values.
                apply(GetCustomParticleQualityPresetValues(profile));
                commit();
                RefreshCustomParticleCreatorPanel();
            };
        }

    }
}

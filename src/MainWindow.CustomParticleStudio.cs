/*
 * Holds the main window's FX state and connects the skin menu and the Custom Particle Studio page
 * to the particle renderer. When the skin changes, the FX accent colour is recomputed before the
 * FX layers and renderer are refreshed. Studio actions mostly forward to lane, favourite and
 * preset helpers and play the error sound when those report failure. They hand back a status
 * string for the page, and several also reconfigure the renderer and save settings. Page-building
 * helpers forward to CurrentSettingsWindowContext, and the cloud preset refresh rebuilds the
 * studio page through the dispatcher only while that page is on screen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        #region Main Chat FX state

        private Storyboard globalFxStoryboard;
        private Storyboard reaperSkinStoryboard;
        private bool highFxAnimationsRunning;
        private DispatcherTimer globalWindowFxRefreshTimer;
        private bool globalWindowFxDirty;
        private DispatcherTimer reaperParticleTimer;
        // Class handlers are process-wide, so they are registered once per process, not per window.
        private static bool globalButtonFxClassHandlersRegistered;
        private DispatcherTimer autoLowFxTimer;
        private int autoLowFxPressureSampleCount;
        private bool autoLowFxSampleInProgress;
        private SystemDiagnosticsService systemDiagnosticsService;
        private System.Windows.Point mainLastProfessionalMagicPoint;
        // Read and closed by the FX code; nothing creates the main overlay window.
        private ProfessionalMagicOverlayWindow mainProfessionalMagicOverlay;
        /// <summary>
        /// Wind direction of the Particle Control Center, -1 (left) to 1 (right).
        /// </summary>
        private double particleControlWindDirection;

        // Renderer-only settings combos of the Particle Control Center; the page builds its own.
        private ComboBox rendererQualityCombo;
        private ComboBox targetFpsCombo;
        private ComboBox backgroundSceneCombo;

        /// <summary>
        /// Header FX mode button and skin cleanup: restyles the header command buttons for the
        /// current skin and FX state.
        /// </summary>
        private void RefreshHeaderCommandRailTheme()
        {
            // The three steps run in order, and an exception in any of them is logged and skips
            // the steps after it, so this method does not throw.
            try
            {
                InvalidateRuntimeVisualTreeStyling();
                ScheduleRuntimeVisualTreeStyling();
                MarkGlobalWindowFxDirty();
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshHeaderCommandRailTheme failed.", ex);
            }
        }

        private void SetFxSettingsStatus(string message)
        {
            // Forwards the message as is; nothing here checks it for null or empty text.
            CurrentSettingsWindowContext.ApplyGraphicsChoice(message);
        }

        #endregion

        #region Skins

        /// <summary>
        /// Theme Library: lists the built-in skins and applies the chosen one.
        /// </summary>
        private void SkinSelectorButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PlayButtonClickSound();
                // A new menu is built on every click, so it shows the skin list and the current
                // skin as they are at that moment.
                ContextMenu menu = new ContextMenu();
                foreach (RczSkinDefinition skin in RczSkinManager.Skins)
                {
                    // Null entries in the skin list are skipped instead of failing the whole menu.
                    if (skin == null)
                        continue;

                    // key and item are declared inside the loop, so each click handler captures
                    // its own skin rather than the last one listed.
                    string key = skin.Key;
                    MenuItem item = new MenuItem();
                    // A blank display name falls back to the key for the item's label.
                    item.Header = string.IsNullOrWhiteSpace(skin.DisplayName) ? key : skin.DisplayName;
                    item.IsCheckable = true;
                    // The tick compares keys ignoring case, e.g. a skin keyed "Dark" is ticked
                    // when the current key is "DARK".
                    item.IsChecked = string.Equals(key, RczSkinManager.CurrentSkinKey, StringComparison.OrdinalIgnoreCase);
                    item.Click += delegate
                    {
                        // This handler runs after the outer method has returned and outside its
                        // try block, so it logs its own failures.
                        try
                        {
                            RczSkinManager.ApplySkin(key);
                            AddClientStatusMessage("Theme applied: " + item.Header + ".");
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("Applying skin " + key + " failed.", ex);
                        }
                    };
                    menu.Items.Add(item);
                }

                // When the sender is not a UIElement, the window itself is the target and the menu
                // opens at the mouse pointer; otherwise the menu drops below the clicked element.
                UIElement target = sender as UIElement ?? this;
                menu.PlacementTarget = target;
                menu.Placement = target == this ? System.Windows.Controls.Primitives.PlacementMode.MousePoint : System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("SkinSelectorButton_Click failed.", ex);
            }
        }

        /// <summary>
        /// Skin cleanup pass: puts the Main Chat FX layers back on the new skin's accent colour.
        /// </summary>
        private void ForceDarkNeonCleanup()
        {
            try
            {
                // The accent field is updated before ApplyVisibleFxPresetSkin runs, so that call
                // sees the new value rather than the previous skin's.
                currentFxAccentColor = GetCurrentFxAccentColor();
                ApplyVisibleFxPresetSkin();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ForceDarkNeonCleanup failed.", ex);
            }
        }

        private void RczSkinManager_SkinChanged(object sender, EventArgs e)
        {
            try
            {
                // Same order as the cleanup pass: the accent colour is set first, then the window
                // FX is marked dirty and the renderer is reconfigured.
                currentFxAccentColor = GetCurrentFxAccentColor();
                MarkGlobalWindowFxDirty();
                ConfigureProfessionalFxRenderer();
            }
            catch (Exception ex)
            {
                AppLogger.Error("RczSkinManager_SkinChanged failed.", ex);
            }
        }

        #endregion

        #region Custom Particle Studio

        // Layer ids: 0 regular lane, 1-5 favourites, 6 + preset index for cloud presets, and the
        // last renderer slot for the custom image lane.
        private const int CustomParticleCloudMaxPresets = 60;
        /// <summary>
        /// 66 is 6 plus the 60 cloud presets: presets take ids 6 to 65, so the image lane sits in
        /// the next slot, and the two constants have to change together.
        /// </summary>
        private const int CustomParticleImageCreatorLayerId = 66;
        /// <summary>
        /// 256 * 1024 = 262,144 bytes for a cloud manifest.
        /// </summary>
        private const int CustomParticleCloudManifestMaxBytes = 256 * 1024;
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes for one cloud image.
        /// </summary>
        private const int CustomParticleCloudImageMaxBytes = 4 * 1024 * 1024;

        private bool customParticleSystemEnabled;
        /// <summary>
        /// Legacy single-lane image switch; the image lane now lives in
        /// customParticleImageCreatorLayer.
        /// </summary>
        private bool customParticleImageEnabled;
        private double customParticleSpinRate;
        private double customParticleGravityStrength;
        private bool customParticleDualLaneMigrationChecked;
        private bool customParticleCloudRefreshing;
        private bool customParticleCloudLoaded;
        private bool customParticleCloudLoading;
        private DispatcherTimer customParticlePresetPreviewTimer;

        // The studio page uses the settings window's own controls.
        private TextBlock CreateCreatorHeading(string text) { return CurrentSettingsWindowContext.CreateHeading(text); }
        private TextBlock CreateCreatorSectionLabel(string text) { return CurrentSettingsWindowContext.CreateSectionLabel(text); }
        private TextBlock CreateCreatorNote(string text) { return CreateNoteText(text); }
        private TextBlock CreateCreatorStatusRow(string label, string value) { return CurrentSettingsWindowContext.CreateStatusRow(label, value); }
        private ComboBox CreateCreatorComboBox() { return CurrentSettingsWindowContext.CreateSettingsComboBox(); }
        private Border CreateCreatorCard(string title, string body, Brush accent) { return CurrentSettingsWindowContext.CreateFriendCard(title, body, accent); }
        private Button CreateCreatorButton(string text, bool mauve, double width, double height) { return CreateActionButton(text, mauve, width, height); }

        /// <summary>
        /// Every argument is passed through unchanged, including the apply, preview and commit
        /// callbacks.
        /// </summary>
        private void AddCreatorSlider(StackPanel host, string label, string help, double value, double minimum, double maximum, double tick, Func<double, string> format, Action<double> apply, Action preview, Action commit)
        {
            CurrentSettingsWindowContext.AddCustomParticleSlider(host, label, help, value, minimum, maximum, tick, format, apply, preview, commit);
        }

        private void AddCreatorChoice(StackPanel host, string label, string help, string[] items, string selected, Action<string> apply, Action commit)
        {
            CurrentSettingsWindowContext.AddCustomParticleChoice(host, label, help, items, selected, apply, commit);
        }

        /// <summary>
        /// Named as a component editor, but it is built from the settings window's quick intensity
        /// buttons.
        /// </summary>
        private void AddCreatorComponentEditor(StackPanel host, Action<double[]> apply, Action commit)
        {
            CurrentSettingsWindowContext.AddQuickIntensityButtons(host, apply, commit);
        }

        private void QueueOnUi(Action action)
        {
            // A null action is dropped, and so is anything queued once the dispatcher has begun
            // shutting down, so late callbacks after the window closes do nothing.
            if (action == null || Dispatcher == null || Dispatcher.HasShutdownStarted)
                return;

            // BeginInvoke returns at once. The action runs later at Background priority, and its
            // exceptions are logged instead of reaching the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { action(); }
                catch (Exception ex) { AppLogger.Error("Queued UI action failed.", ex); }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Studio results go to the chat status console.
        /// </summary>
        private void WriteConsoleLine(string text)
        {
            // Blank or whitespace-only text is dropped, so empty results from the studio add no
            // status line.
            if (!string.IsNullOrWhiteSpace(text))
                AddClientStatusMessage(text);
        }

        /// <summary>
        /// Joins two status sentences with one space: join("Saved.", " Lane on. ") gives "Saved.
        /// Lane on.", join("", "B") gives "B", and join(null, null) gives an empty string. A blank
        /// second part returns first unchanged, trailing spaces included.
        /// </summary>
        private static string join(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first)) return second ?? string.Empty;
            if (string.IsNullOrWhiteSpace(second)) return first;
            return first.TrimEnd() + " " + second.Trim();
        }

        private static string target_behavior_notice(string targetName, string behavior)
        {
            // Example: ("Favorite 2", "ORBIT") gives "Favorite 2 behavior set to ORBIT.".
            return targetName + " behavior set to " + behavior + ".";
        }

        private void pickColor(string title, Action<string> apply, Action commit)
        {
            // The picker is opened with white as its starting colour, and only apply and commit
            // are handed on.
            CurrentSettingsWindowContext.PickCustomParticleColor(Colors.White, apply, commit);
        }

        /// <summary>
        /// Pushes edited preset, favourite and lane values to the renderer.
        /// </summary>
        private void RefreshPresetTools()
        {
            ConfigureProfessionalFxRenderer();
        }

        private void RefreshCustomParticleCreatorPanel()
        {
            // The tab is refreshed only when a content host exists; without one the call does
            // nothing.
            if (contentHost != null)
                CurrentSettingsWindowContext.RefreshCustomParticlesTab();
        }

        private string EnableCustomParticleSystem()
        {
            // Both toggles set the flag, reconfigure the renderer and save settings. Enabling also
            // calls EnsureCustomParticleFxMasterEnabled first.
            customParticleSystemEnabled = true;
            EnsureCustomParticleFxMasterEnabled();
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            return "Regular particles are ON.";
        }

        private string DisableCustomParticleSystem()
        {
            customParticleSystemEnabled = false;
            // Disabling also clears the particles already on layer 0 before the renderer is
            // reconfigured.
            ClearCustomParticleLayerParticles(0);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            return "Regular particles are OFF.";
        }

        private int GetActiveCustomParticleSourceCount()
        {
            // Each active source counts once: with the regular lane on, the image lane off, two
            // favourites and one preset active, this gives 1 + 0 + 2 + 1 = 4.
            return (customParticleSystemEnabled ? 1 : 0)
                + (IsCustomParticleImageCreatorActive() ? 1 : 0)
                + GetActiveCustomParticleFavoriteCount()
                + GetActiveCustomParticlePresetCount();
        }

        private string StartCustomParticleImageCreator(bool activate)
        {
            string status;
            // A failure still returns the status text so the page can show the reason; the error
            // sound is the only extra reaction.
            if (!SetCustomParticleImageCreatorActive(activate, out status))
                PlayErrorSound();
            return status;
        }

        private string StopCustomParticleImageCreator()
        {
            string status;
            // Stop calls ignore the success result and make no error sound.
            SetCustomParticleImageCreatorActive(false, out status);
            return status;
        }

        private string StopCustomParticleImageSourcesAndPresets()
        {
            string status;
            // The image lane's own status text is discarded in favour of a fixed summary. The
            // regular flag and favourites are not touched here.
            SetCustomParticleImageCreatorActive(false, out status);
            StopAllCustomParticlePresets();
            return "Custom Image and preset-image layers stopped.";
        }

        private string StopAllCustomParticleSources()
        {
            StopAllCustomParticleStudioLayers();
            return "Particle Studio stopped all layers.";
        }

        private string StartCustomParticlePreset(int presetIndex, bool activate)
        {
            string status;
            if (!SetCustomParticlePresetActive(presetIndex, activate, out status))
                PlayErrorSound();
            return status;
        }

        private string StopCustomParticlePreset(int presetIndex)
        {
            string status;
            SetCustomParticlePresetActive(presetIndex, false, out status);
            return status;
        }

        private string ResetCustomParticlePresetTuning(int presetIndex)
        {
            // Runtime tuning is reset before the preset is looked up, and an unknown index uses
            // the generic name "Preset" in the message.
            ResetCustomParticlePresetRuntimeSettings(presetIndex);
            CustomParticlePresetDefinition preset = GetCustomParticlePreset(presetIndex);
            return (preset == null ? "Preset" : preset.Name) + " tuning reset to the server recipe.";
        }

        private string LoadCustomParticlePresetIntoImageCreator(int presetIndex, bool activate)
        {
            string status;
            if (!LoadCustomParticlePresetIntoEditor(presetIndex, out status))
            {
                PlayErrorSound();
                return status;
            }

            // After a successful load, activate false switches the image lane off, while activate
            // true leaves the lane as the load left it.
            if (!activate)
                SetCustomParticleImageCreatorActive(false, out _);
            return status;
        }

        /// <summary>
        /// UPLOAD / REPLACE: picks an image for the custom image lane and, when asked, turns the
        /// lane on.
        /// </summary>
        private string ShowCustomParticleImageUploadPicker(bool activate)
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose a particle image", Filter = "Particle Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*", CheckFileExists = true, Multiselect = false };
            // The settings window owns the dialog when it is visible, so the dialog opens over the
            // studio; otherwise the main window owns it.
            Window owner = settingsWindow != null && settingsWindow.IsVisible ? settingsWindow : this;
            // ShowDialog returns a nullable bool, and false and null both count as cancelled.
            if (openDialog.ShowDialog(owner) != true)
                return "Image upload cancelled.";

            string status;
            // A failed import returns before the tuning target is changed or settings are saved.
            if (!ImportCustomParticleImageToCreatorLayer(openDialog.FileName, out status))
            {
                PlayErrorSound();
                return status;
            }

            // Studio tuning is pointed at the newly imported lane. With activate, the start
            // message is appended to the import message through join.
            customParticleCreatorTuningTarget = "CUSTOM IMAGE";
            if (activate)
                status = join(status, StartCustomParticleImageCreator(true));
            SaveSettings();
            return status;
        }

        private string ClearCustomParticleImageCreatorPicture()
        {
            ClearCustomParticleImageCreatorLayer();
            return "Custom image cleared. Presets, Favorites and Regular particles were left alone.";
        }

        private string ToggleCustomParticleFavoriteSlot(int slotIndex)
        {
            CustomParticleFavorite favorite = GetCustomParticleFavorite(slotIndex);
            string status;
            // A missing favourite counts as inactive, so toggling an empty slot asks the helper to
            // activate it.
            if (!SetCustomParticleFavoriteActive(slotIndex, !(favorite != null && favorite.Active), out status))
                PlayErrorSound();
            return status;
        }

        /// <summary>
        /// Saves the chosen lane (REGULAR, CUSTOM IMAGE or PRESET IMAGE) into a favourite slot.
        /// </summary>
        private string SaveCustomParticleLaneFavorite(string lane, int slotIndex, string requestedName)
        {
            string status;
            bool saved;
            // Lane names are compared ignoring case; any other text, null included, saves the
            // regular lane.
            if (string.Equals(lane, "CUSTOM IMAGE", StringComparison.OrdinalIgnoreCase))
            {
                saved = SaveCustomParticleImageFavorite(slotIndex, requestedName, out status);
            }
            else if (string.Equals(lane, "PRESET IMAGE", StringComparison.OrdinalIgnoreCase))
            {
                int presetIndex = GetSelectedCustomParticleCloudPresetIndex();
                // With nothing selected, the first cloud preset is used if any exist.
                if (presetIndex < 0 && CustomParticlePresetCount > 0) presetIndex = 0;
                // This default message is kept only when no preset index is available: the &&
                // short-circuits, so the save helper, which would overwrite status through out, is
                // never called.
                status = "No server preset image is selected.";
                saved = presetIndex >= 0 && SaveCustomParticleCloudPresetToFavorite(presetIndex, slotIndex, requestedName, out status);
            }
            else
            {
                saved = SaveCustomParticleFavorite(slotIndex, requestedName, out status);
            }

            if (!saved)
                PlayErrorSound();
            return status;
        }

        /// <summary>
        /// Applies and saves the favourite being edited in the studio.
        /// </summary>
        private void ApplyCustomParticleFavoriteLiveSettings()
        {
            // Only slots 0 to 4 are applied here; any other value, such as -1, does nothing.
            if (customParticleCreatorFavoriteEditSlot < 0 || customParticleCreatorFavoriteEditSlot >= 5)
                return;
            ApplyCustomParticleSlotChange(customParticleCreatorFavoriteEditSlot, false);
        }

        private void ApplyCustomParticleLiveSettings()
        {
            RefreshCustomParticleRegularLayer();
        }

        private void ApplyCustomParticleImageCreatorLiveSettings()
        {
            RefreshCustomParticleImageLayer();
        }

        /// <summary>
        /// Quick intensity profiles: amount, density, speed, opacity, size and lifetime, as
        /// GetCustomParticleQualityPresetValues lists them.
        /// </summary>
        private Dictionary<string, double[]> CustomParticleFxProfiles()
        {
            // Keys compare ignoring case, so "subtle" and "SUBTLE" find the same array. The arrays
            // are fetched from GetCustomParticleQualityPresetValues again on each call.
            var profiles = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in new[] { "SUBTLE", "BALANCED", "INTENSE", "CINEMATIC" })
                profiles[name] = GetCustomParticleQualityPresetValues(name);
            return profiles;
        }

        private void SetCustomParticleComponentValues(double[] values)
        {
            ApplyCustomParticleQualityPresetValues(values);
        }

        private void SaveCustomParticleComponentValues()
        {
            // Saving is separate from setting: the setter above only applies values, and this
            // passes true to ApplyCustomParticleRegularLayerChange, as the image lane's save below
            // does for its layer.
            ApplyCustomParticleRegularLayerChange(true);
        }

        private void SetCustomParticleComponentValues(CustomParticleFavorite target, double[] values)
        {
            // A null favourite is ignored.
            if (target != null)
                ApplyCustomParticleTuningValues(target, values);
        }

        private void SaveCustomParticleImageComponentValues()
        {
            ApplyCustomParticleImageLayerChange(true);
        }

        private void SetCustomParticleComponentValues(CustomParticlePresetRuntimeSettings target, double[] values)
        {
            if (target == null)
                return;
            // values needs at least six entries in the profile order, or indexing throws
            // IndexOutOfRangeException. The amount is truncated toward zero, so 120.9 becomes 120.
            target.AmountLimit = (int)values[0];
            target.DensityMultiplier = values[1];
            target.SpeedMultiplier = values[2];
            target.OpacityMultiplier = values[3];
            target.SizeMultiplier = values[4];
            target.LifetimeMultiplier = values[5];
        }

        /// <summary>
        /// REFRESH PRESETS: fetches the cloud catalog in the background and rebuilds the studio
        /// page, if it is still shown, when the refresh ends.
        /// </summary>
        private async void StartCustomParticleCloudRefresh(bool silent)
        {
            try
            {
                // The refresh task is started before the first rebuild, so the page is redrawn
                // while the fetch is still running, and it is redrawn again in finally once the
                // fetch ends.
                System.Threading.Tasks.Task<string> refresh = RefreshCustomParticlePresetCloudAsync();
                RebuildCustomParticleStudioPageIfShown();
                string result = await refresh;
                // silent hides both success and failure text from the console, but failures are
                // still logged.
                if (!silent)
                    WriteConsoleLine(result);
                // RefreshPresetTools runs only after the refresh completes without an exception.
                RefreshPresetTools();
            }
            catch (Exception ex)
            {
                // The method is async void, so this catch is the only place refresh errors are
                // handled.
                AppLogger.Error("Custom particle cloud refresh failed.", ex);
                if (!silent)
                    WriteConsoleLine("Cloud preset refresh failed: " + ex.Message);
            }
            finally
            {
                // Runs whether the refresh succeeded or failed.
                RebuildCustomParticleStudioPageIfShown();
            }
        }

        private void RebuildCustomParticleStudioPageIfShown()
        {
            // Rebuilds only when the content host is currently showing this exact root panel,
            // compared by reference; if another page is shown, nothing is queued.
            StackPanel root = settingsWindowContext != null ? settingsWindowContext.customParticleStudioRoot : null;
            if (root != null && contentHost != null && ReferenceEquals(contentHost.Content, root))
                QueueOnUi(() => Emojis.ReplaceContent(root, BuildCustomParticleCreatorRuntimeContent(root)));
        }

        /// <summary>
        /// Content helpers of the studio page.
        /// </summary>
        private static class Emojis
        {
            internal static void ReplaceContent(Panel panel, UIElement content)
            {
                // A null panel is ignored, and null content leaves the panel empty after the
                // clear.
                if (panel == null)
                    return;
                panel.Children.Clear();
                if (content != null)
                    panel.Children.Add(content);
            }
        }

        #endregion
    }
}

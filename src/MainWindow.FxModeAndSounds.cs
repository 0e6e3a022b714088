/*
 * Drives the main window's visual effects and its app sounds. On the effects side, ApplyFxMode is
 * the full path: it normalises the preset, collapses the overlay strips, stops running effects,
 * then either tears the effects down when the master switch is off or rebuilds the renderer,
 * reapplies the preset skin and restarts them. The preset skin stores its accent in
 * currentFxAccentColor, which button glows reuse, and then pushes the shared state to open private
 * chat windows. On the sound side, on/off preferences load once from a small ini file under a
 * lock. Playback goes through NAudio, and active players are tracked under soundPlayersLock so
 * StopAllAppSounds can end them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfColor = System.Windows.Media.Color;
using WpfPath = System.Windows.Shapes.Path;
using WpfSize = System.Windows.Size;
using WpfClipboard = System.Windows.Clipboard;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Acts only when the passed object is itself a Button, handing it to
        /// RegisterButtonForGlobalFx. Other element types are ignored, children are not visited
        /// here, and depth is not read.
        /// </summary>
        private void ApplyButtonShineAndGlowForElement(DependencyObject parent, int depth)
        {
            Button button = parent as Button;
            if (button != null)
            {
                RegisterButtonForGlobalFx(button);
            }
        }

        /// <summary>
        /// Puts a button's drop-shadow glow and scale back to the resting look for the current
        /// accent and glow setting, then records the glow so StopButtonShineAndGlow can reset it
        /// later. Errors are logged and swallowed, so one bad button cannot stop a caller that
        /// loops over many.
        /// </summary>
        private void ApplyButtonFxToSingleButton(Button button, int depth)
        {
            try
            {
                // Unloaded buttons are skipped, so a button must be loaded before this has any
                // effect.
                if (button == null || !button.IsLoaded)
                {
                    return;
                }

                // An existing Effect of another type gives null here and is replaced by a new
                // DropShadowEffect below.
                DropShadowEffect glow = button.Effect as DropShadowEffect;
                if (glow == null)
                {
                    glow = new DropShadowEffect();
                    glow.Color = currentFxAccentColor;
                    glow.BlurRadius = fxButtonGlowEnabled ? 12 : 6;
                    glow.ShadowDepth = 0;
                    glow.Opacity = fxButtonGlowEnabled ? 0.42 : 0.10;
                    button.Effect = glow;
                }

                // A running animation overrides local values in WPF. Both animations are cleared
                // first so the Opacity and BlurRadius assignments below actually show.
                glow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
                glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
                glow.Color = currentFxAccentColor;
                glow.ShadowDepth = 0;
                glow.Opacity = fxButtonGlowEnabled ? 0.42 : 0.10;
                glow.BlurRadius = fxButtonGlowEnabled ? 12 : 6;

                // Only a ScaleTransform render transform is reset; any other transform type is
                // left as it is.
                ScaleTransform scale = button.RenderTransform as ScaleTransform;
                if (scale != null)
                {
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    scale.ScaleX = 1.0;
                    scale.ScaleY = 1.0;
                }
                button.Opacity = 1.0;

                activeButtonGlowEffects.Add(glow);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyButtonFxToSingleButton failed.", ex);
            }
        }

        /// <summary>
        /// Returns every tracked glow and sweep button to a static resting state, then empties both
        /// tracking lists, so a later Apply or Start begins from nothing. The resting glow here
        /// (0.36 opacity, blur 10 when glow is on) is slightly softer than the 0.42 and 12 used by
        /// ApplyButtonFxToSingleButton.
        /// </summary>
        private void StopButtonShineAndGlow()
        {
            try
            {
                for (int i = 0; i < activeButtonGlowEffects.Count; i++)
                {
                    DropShadowEffect glow = activeButtonGlowEffects[i];
                    if (glow != null)
                    {
                        glow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
                        glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
                        glow.Opacity = fxButtonGlowEnabled ? 0.36 : 0.12;
                        glow.BlurRadius = fxButtonGlowEnabled ? 10 : 6;
                    }
                }

                for (int i = 0; i < activeButtonSweepButtons.Count; i++)
                {
                    Button button = activeButtonSweepButtons[i];
                    if (button != null)
                    {
                        // Clearing the opacity animation before setting 1.0 keeps a half-finished
                        // fade from leaving the button dimmed.
                        button.BeginAnimation(UIElement.OpacityProperty, null);
                        button.Opacity = 1.0;

                        ScaleTransform scale = button.RenderTransform as ScaleTransform;
                        if (scale != null)
                        {
                            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                            scale.ScaleX = 1.0;
                            scale.ScaleY = 1.0;
                        }
                    }
                }

                // Both lists are cleared only after the loops, so nothing is skipped while they
                // are walked by index.
                activeButtonGlowEffects.Clear();
                activeButtonSweepButtons.Clear();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopButtonShineAndGlow failed.", ex);
            }
        }

        /// <summary>
        /// Works out the accent colour and the opacities of the scan line, shimmer strips and
        /// watermark from the master switch, the individual FX flags and the preset. It applies
        /// them to the window, then refreshes runtime options and private windows. Defaults come
        /// first, then the master-off case, then one branch per known preset, so an unrecognised
        /// preset keeps the defaults.
        /// </summary>
        private void ApplyVisibleFxPresetSkin()
        {
            try
            {
                // The preset is normalised before the case-insensitive comparisons below, so they
                // see the canonical name.
                selectedFxPreset = FxManager.NormalizePreset(selectedFxPreset);

                Color accent = GetCurrentFxAccentColor();
                double scanOpacity = fxScanLineEnabled ? 0.28 : 0.00;
                double shimmerOpacity = fxEnergySweepEnabled ? 0.42 : 0.00;
                double watermarkOpacity = fxReaperPulseEnabled ? 0.055 : 0.030;

                // With the master switch off, the preset is ignored: no scan line or shimmer, a
                // faint 0.020 watermark and the skin's secondary accent.
                if (!fxMasterEnabled)
                {
                    accent = RczSkinManager.CurrentAccentSecondaryColor;
                    scanOpacity = 0.00;
                    shimmerOpacity = 0.00;
                    watermarkOpacity = 0.020;
                }
                else if (string.Equals(selectedFxPreset, "Reaper Inferno", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: Reaper Inferno with scan line on, energy sweep off and pulse on
                    // gives scan 0.30, shimmer 0.00 and watermark 0.075, with a fixed orange
                    // accent that ignores the skin.
                    accent = Color.FromRgb(255, 96, 24);
                    scanOpacity = fxScanLineEnabled ? 0.30 : 0.00;
                    shimmerOpacity = fxEnergySweepEnabled ? 0.55 : 0.00;
                    watermarkOpacity = fxReaperPulseEnabled ? 0.075 : 0.035;
                }
                else if (string.Equals(selectedFxPreset, "Cyber Neon", StringComparison.OrdinalIgnoreCase))
                {
                    accent = RczSkinManager.CurrentAccentPrimaryColor;
                    scanOpacity = fxScanLineEnabled ? 0.36 : 0.00;
                    shimmerOpacity = fxEnergySweepEnabled ? 0.62 : 0.00;
                    watermarkOpacity = fxReaperPulseEnabled ? 0.060 : 0.035;
                }
                else if (string.Equals(selectedFxPreset, "Phantom Drift", StringComparison.OrdinalIgnoreCase))
                {
                    accent = RczSkinManager.AdaptColor(Color.FromRgb(158, 90, 255));
                    scanOpacity = fxScanLineEnabled ? 0.14 : 0.00;
                    shimmerOpacity = fxEnergySweepEnabled ? 0.32 : 0.00;
                    watermarkOpacity = fxReaperPulseEnabled ? 0.095 : 0.040;
                }
                else if (string.Equals(selectedFxPreset, "Minimal Pro", StringComparison.OrdinalIgnoreCase))
                {
                    // Minimal Pro turns the scan line and shimmer fully off whatever the
                    // individual flags say.
                    accent = RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 210));
                    scanOpacity = 0.00;
                    shimmerOpacity = 0.00;
                    watermarkOpacity = 0.025;
                }

                // Stored before the glow and broadcast calls, so code that reads
                // currentFxAccentColor after this point sees the new accent, including
                // ApplyButtonFxToSingleButton.
                currentFxAccentColor = accent;

                DisableLegacyFullWindowFrameShader();
                ApplyStaticFrameAccentGlow();

                // These opacities are only seen while the elements are visible; ApplyFxMode and
                // StartHighFxAnimations collapse these three strips.
                SetElementOpacity(ChatScanLine, scanOpacity);
                SetElementOpacity(GlobalShimmer, shimmerOpacity);
                SetElementOpacity(BottomEnergySweep, shimmerOpacity);
                SetElementOpacity(MainReaperWatermark, watermarkOpacity);

                if (HeaderUsernameText != null)
                {
                    HeaderUsernameText.Foreground = new SolidColorBrush(accent);
                }
                if (ConnectionStatusText != null)
                {
                    // With the master switch off, the connection status text turns a fixed red
                    // instead of taking the accent.
                    ConnectionStatusText.Foreground = fxMasterEnabled ? new SolidColorBrush(accent) : new SolidColorBrush(Color.FromRgb(255, 95, 95));
                }

                ApplyRuntimeFxOptions();
                BroadcastFxToPrivateWindows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyVisibleFxPresetSkin failed.", ex);
            }
        }

        /// <summary>
        /// Asks each open private chat window to re-read the shared FX state. It copies the
        /// non-null windows first, so the refresh loop does not enumerate privateChatWindows while
        /// a refresh could change it.
        /// </summary>
        private void BroadcastFxToPrivateWindows()
        {
            try
            {
                List<PrivateChatRuntimeWindow> windows = new List<PrivateChatRuntimeWindow>();
                foreach (PrivateChatRuntimeWindow window in privateChatWindows.Values)
                {
                    if (window != null)
                    {
                        windows.Add(window);
                    }
                }

                foreach (PrivateChatRuntimeWindow window in windows)
                {
                    if (window != null)
                    {
                        window.RefreshPrivateFxFromSharedState();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("BroadcastFxToPrivateWindows failed.", ex);
            }
        }

        /// <summary>
        /// Kept as a second name for BroadcastFxToPrivateWindows; both run the same code.
        /// </summary>
        private void BroadcastPrivateFxToOpenWindows()
        {
            BroadcastFxToPrivateWindows();
        }

        /// <summary>
        /// Publishing comes before broadcasting so that RefreshPrivateFxFromSharedState in each
        /// window reads the values just written.
        /// </summary>
        private void PublishAndBroadcastPrivateFx()
        {
            try
            {
                PublishPrivateFxControlsToFxManager();
                BroadcastFxToPrivateWindows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("PublishAndBroadcastPrivateFx failed.", ex);
            }
        }

        /// <summary>
        /// Writes false to every shared private-window FX flag on FxManager, whatever the main
        /// window's settings are. It then sends a single change notification after all writes, so
        /// listeners see the complete new set rather than a partial one.
        /// </summary>
        private void PublishPrivateFxControlsToFxManager()
        {
            try
            {
                FxManager.SharedPrivateFxEnabled = false;
                FxManager.SharedPrivateShineEnabled = false;
                FxManager.SharedPrivateEmbersEnabled = false;
                FxManager.SharedPrivateGhostParticlesEnabled = false;
                FxManager.SharedPrivateSparksEnabled = false;
                FxManager.SharedPrivateParticlesEnabled = false;
                FxManager.SharedPrivateCursorTrailEnabled = false;
                FxManager.SharedPrivateClickBurstEnabled = false;
                FxManager.SharedPrivateCursorGlowEnabled = false;
                FxManager.SharedPrivateButtonGlowEnabled = false;
                FxManager.SharedPrivateButtonSweepEnabled = false;
                FxManager.SharedPrivateHeaderGlowEnabled = false;
                FxManager.SharedPrivatePanelIdleGlowEnabled = false;
                FxManager.SharedPrivateAnimateButtonsEnabled = false;
                FxManager.SharedPrivateAnimateHeadersEnabled = false;
                FxManager.SharedPrivateAnimateStatusEnabled = false;
                FxManager.SharedPrivateAnimateNotificationsEnabled = false;
                FxManager.NotifySharedFxChanged();
            }
            catch (Exception ex)
            {
                AppLogger.Error("PublishPrivateFxControlsToFxManager failed.", ex);
            }
        }

        /// <summary>
        /// Main entry for switching effects on or off or changing the preset. It syncs shared
        /// settings, hides the overlay strips, then takes one of two paths. With the master switch
        /// off, it stops all animation, releases the effects infrastructure and applies the muted
        /// skin. With it on, it stops what is running, rebuilds the renderer, applies the preset
        /// skin and starts again. Stopping before starting keeps old storyboards and particles from
        /// stacking on new ones.
        /// </summary>
        private void ApplyFxMode()
        {
            try
            {
                selectedFxPreset = FxManager.NormalizePreset(selectedFxPreset);
                // lowFxMode is always the inverse of fxMasterEnabled after this call.
                lowFxMode = !fxMasterEnabled;

                SyncSharedFxSettings();

                // The shimmer, sweep and scan line are collapsed and zeroed on both paths;
                // StartHighFxAnimations also keeps them collapsed.
                SetElementVisibility(GlobalShimmer, Visibility.Collapsed);
                SetElementVisibility(BottomEnergySweep, Visibility.Collapsed);
                SetElementVisibility(ChatScanLine, Visibility.Collapsed);
                SetElementOpacity(GlobalShimmer, 0.00);
                SetElementOpacity(BottomEnergySweep, 0.00);
                SetElementOpacity(ChatScanLine, 0.00);

                if (!fxMasterEnabled)
                {
                    StopHighFxAnimations();
                    SetElementOpacity(GridOverlay, 0.004);
                    SetElementOpacity(MainReaperWatermark, 0.030);
                    DisableLegacyFullWindowFrameShader();
                    ReleaseMainFxInfrastructure();
                    if (mainProfessionalMagicOverlay != null)
                    {
                        mainProfessionalMagicOverlay.ClearAndHide();
                    }
                    StopRuntimeFxAnimations();
                    // The skin is still applied when effects are off, so the muted accent,
                    // watermark and red status text take effect, and private windows are refreshed
                    // by its broadcast.
                    ApplyVisibleFxPresetSkin();
                    return;
                }

                StopHighFxAnimations();
                // Infrastructure must exist before ConfigureProfessionalFxRenderer runs, so these
                // two calls stay in this order.
                EnsureMainFxInfrastructure();
                ConfigureProfessionalFxRenderer();

                SetElementOpacity(GridOverlay, fxEnergySweepEnabled ? 0.010 : 0.004);
                // ApplyVisibleFxPresetSkin below sets MainReaperWatermark opacity again from the
                // preset, so the value here holds only until that call.
                SetElementOpacity(MainReaperWatermark, fxReaperPulseEnabled ? 0.055 : 0.035);
                DisableLegacyFullWindowFrameShader();
                ApplyStaticFrameAccentGlow();
                if (mainProfessionalMagicOverlay != null)
                {
                    mainProfessionalMagicOverlay.ClearAndHide();
                }

                ApplyVisibleFxPresetSkin();
                StartHighFxAnimations();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyFxMode failed.", ex);
            }
        }

        /// <summary>
        /// Restarts the effects without the strip hiding and infrastructure release that
        /// ApplyFxMode does. The skin is applied before the master check, so switching off still
        /// mutes the visuals before the renderer is shut down.
        /// </summary>
        private void RestartFxAnimationsNow()
        {
            try
            {
                StopHighFxAnimations();
                ApplyVisibleFxPresetSkin();
                if (!fxMasterEnabled)
                {
                    ShutdownProfessionalFxRenderer();
                    return;
                }

                EnsureMainFxInfrastructure();
                ConfigureProfessionalFxRenderer();
                StartHighFxAnimations();
                BroadcastFxToPrivateWindows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("RestartFxAnimationsNow failed.", ex);
            }
        }

        /// <summary>
        /// True only when the target exists, is loaded, visible and set to Visible, and this window
        /// is shown and not minimised. Any one failing condition blocks the animation.
        /// </summary>
        private bool CanRunFxAnimation(FrameworkElement target)
        {
            return target != null && IsVisible && WindowState != WindowState.Minimized && target.IsLoaded && target.Visibility == Visibility.Visible && target.IsVisible;
        }

        /// <summary>
        /// With the master switch off, it records that nothing runs and shuts the renderer down.
        /// Otherwise it stops any leftover storyboards, configures the renderer and marks
        /// animations as running. The flag is true only if some render effect, header glow or
        /// border pulse is enabled. A failure leaves the flag false.
        /// </summary>
        private void StartHighFxAnimations()
        {
            try
            {
                if (!fxMasterEnabled)
                {
                    highFxAnimationsRunning = false;
                    ShutdownProfessionalFxRenderer();
                    return;
                }

                // Stop is called with this window because the storyboards are expected to have
                // been started against it. Nulling the fields ensures they are never stopped twice
                // or reused.
                if (reaperSkinStoryboard != null)
                {
                    reaperSkinStoryboard.Stop(this);
                    reaperSkinStoryboard = null;
                }
                if (globalFxStoryboard != null)
                {
                    globalFxStoryboard.Stop(this);
                    globalFxStoryboard = null;
                }

                SetElementVisibility(GlobalShimmer, Visibility.Collapsed);
                SetElementVisibility(BottomEnergySweep, Visibility.Collapsed);
                SetElementVisibility(ChatScanLine, Visibility.Collapsed);

                ConfigureProfessionalFxRenderer();
                highFxAnimationsRunning = AnyProfessionalRenderFxEnabled() || fxHeaderGlowEnabled || fxWindowBorderPulseEnabled;
                ApplyRuntimeFxOptions();
            }
            catch (Exception ex)
            {
                highFxAnimationsRunning = false;
                AppLogger.Error("StartHighFxAnimations failed.", ex);
            }
        }

        /// <summary>
        /// Stops both storyboards, clears the opacity and translate animations on the overlay
        /// elements, resets the scan line position, collapses the strips and clears particles.
        /// Animation fields and the running flag are reset first, so a failure later on still
        /// leaves highFxAnimationsRunning false.
        /// </summary>
        private void StopHighFxAnimations()
        {
            try
            {
                if (reaperSkinStoryboard != null)
                {
                    reaperSkinStoryboard.Stop(this);
                    reaperSkinStoryboard = null;
                }
                if (globalFxStoryboard != null)
                {
                    globalFxStoryboard.Stop(this);
                    globalFxStoryboard = null;
                }

                highFxAnimationsRunning = false;

                ClearAnimation(HeaderLogo, UIElement.OpacityProperty);
                ClearAnimation(MainReaperWatermark, UIElement.OpacityProperty);
                ClearAnimation(ChatScanLine, UIElement.OpacityProperty);
                ClearAnimation(GridOverlay, UIElement.OpacityProperty);
                ClearAnimation(GlobalShimmer, UIElement.OpacityProperty);
                ClearTranslateAnimation(BottomEnergySweep);

                // The scan line's Y animation is removed and its translate Y is set back to -80,
                // so a restart starts from a fixed position rather than wherever the last run
                // stopped.
                TranslateTransform scanTransform = ChatScanLine == null ? null : ChatScanLine.RenderTransform as TranslateTransform;
                if (scanTransform != null)
                {
                    scanTransform.BeginAnimation(TranslateTransform.YProperty, null);
                    scanTransform.Y = -80.0;
                }

                SetElementVisibility(GlobalShimmer, Visibility.Collapsed);
                SetElementVisibility(BottomEnergySweep, Visibility.Collapsed);
                SetElementVisibility(ChatScanLine, Visibility.Collapsed);
                ClearProfessionalFxParticles();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopHighFxAnimations failed.", ex);
            }
        }

        /// <summary>
        /// Removes X and Y animations from a TranslateTransform render transform. Passing null to
        /// BeginAnimation drops the animation and the property returns to its base value. Elements
        /// with another transform type, or none, are left unchanged.
        /// </summary>
        private void ClearTranslateAnimation(FrameworkElement element)
        {
            try
            {
                if (element == null) return;
                TranslateTransform transform = element.RenderTransform as TranslateTransform;
                if (transform != null)
                {
                    transform.BeginAnimation(TranslateTransform.XProperty, null);
                    transform.BeginAnimation(TranslateTransform.YProperty, null);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClearTranslateAnimation failed.", ex);
            }
        }

        /// <summary>
        /// Clearing works by passing a null timeline to BeginAnimation. Targets that do not
        /// implement IAnimatable are silently skipped, so UIElements and Animatable objects both
        /// reach BeginAnimation here.
        /// </summary>
        private void ClearAnimation(DependencyObject target, DependencyProperty property)
        {
            try
            {
                IAnimatable animatable = target as IAnimatable;
                if (animatable != null)
                {
                    animatable.BeginAnimation(property, null);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClearAnimation failed.", ex);
            }
        }

        /// <summary>
        /// Accepts a null element and does nothing, so named elements missing from the loaded
        /// layout do not throw here. A local value set here stays hidden while an opacity animation
        /// is still running on the element.
        /// </summary>
        private void SetElementOpacity(UIElement element, double opacity)
        {
            try
            {
                if (element != null)
                {
                    element.Opacity = opacity;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetElementOpacity failed.", ex);
            }
        }

        /// <summary>
        /// Same null-tolerant pattern as SetElementOpacity, for a drop-shadow effect.
        /// </summary>
        private void SetEffectOpacity(DropShadowEffect effect, double opacity)
        {
            try
            {
                if (effect != null)
                {
                    effect.Opacity = opacity;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetEffectOpacity failed.", ex);
            }
        }

        /// <summary>
        /// Loads the two sound flags once per window, holding soundPreferencesSync so concurrent
        /// callers cannot load twice. Both flags default to true. Lines are key=value pairs: blank
        /// lines, lines starting with # and lines with no '=' or a leading '=' are skipped, and
        /// unknown keys such as Version are ignored. Keys match case-insensitively. For example,
        /// "NotificationSounds = off" gives false.
        /// </summary>
        private void EnsureSoundPreferencesLoaded()
        {
            lock (soundPreferencesSync)
            {
                // After the first call, including one that failed, this returns at once, so a
                // broken file is not read again until restart.
                if (soundPreferencesLoaded)
                {
                    return;
                }

                soundEffectsEnabled = true;
                notificationSoundsEnabled = true;

                try
                {
                    string path = GetSoundPreferencesPath();
                    if (File.Exists(path))
                    {
                        string[] lines = File.ReadAllLines(path);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            string line = (lines[i] ?? string.Empty).Trim();
                            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            int split = line.IndexOf('=');
                            if (split <= 0)
                            {
                                continue;
                            }

                            string key = line.Substring(0, split).Trim();
                            string value = line.Substring(split + 1).Trim();
                            if (string.Equals(key, "SoundEffects", StringComparison.OrdinalIgnoreCase))
                            {
                                soundEffectsEnabled = ParseSoundPreferenceValue(value, true);
                            }
                            else if (string.Equals(key, "NotificationSounds", StringComparison.OrdinalIgnoreCase))
                            {
                                notificationSoundsEnabled = ParseSoundPreferenceValue(value, true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Loading optional sound preferences failed safely.", ex);
                    // On any read error both flags go back to true, so a half-read file cannot
                    // leave one flag from the file and one from the defaults.
                    soundEffectsEnabled = true;
                    notificationSoundsEnabled = true;
                }

                soundPreferencesLoaded = true;
            }
        }

        /// <summary>
        /// Writes both flags to a temporary file, then swaps it in, so a crash mid-write does not
        /// leave the real file truncated. Loading runs first so the flags have been set from the
        /// file or from defaults before they are written. Errors are logged and the temporary file
        /// is removed.
        /// </summary>
        private void SaveSoundPreferences()
        {
            EnsureSoundPreferencesLoaded();

            lock (soundPreferencesSync)
            {
                string tempPath = string.Empty;
                try
                {
                    string path = GetSoundPreferencesPath();
                    tempPath = path + ".tmp";
                    string backupPath = path + ".bak";
                    string content = "Version=1" + Environment.NewLine
                        + "SoundEffects=" + (soundEffectsEnabled ? "true" : "false") + Environment.NewLine
                        + "NotificationSounds=" + (notificationSoundsEnabled ? "true" : "false") + Environment.NewLine;

                    // UTF8Encoding(false) writes no byte-order mark, so the first key of the file
                    // is read cleanly by EnsureSoundPreferencesLoaded.
                    File.WriteAllText(tempPath, content, new System.Text.UTF8Encoding(false));

                    if (File.Exists(path))
                    {
                        try
                        {
                            // File.Replace swaps the new file in and keeps the previous contents
                            // as the .bak file.
                            File.Replace(tempPath, path, backupPath, true);
                            return;
                        }
                        catch (PlatformNotSupportedException)
                        {
                            // When Replace is unsupported or fails with an IO error, the temp file
                            // is copied over the target and then deleted. No backup is made on
                            // this path.
                            File.Copy(tempPath, path, true);
                            File.Delete(tempPath);
                            return;
                        }
                        catch (IOException)
                        {
                            File.Copy(tempPath, path, true);
                            File.Delete(tempPath);
                            return;
                        }
                    }

                    // Reached only when no preferences file exists yet, so the temp file simply
                    // becomes the real one.
                    File.Move(tempPath, path);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Saving optional sound preferences failed safely.", ex);
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(tempPath) && File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        AppLogger.Error("Cleaning optional sound preference temp file failed safely.", cleanupEx);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the per-user application data folder, or the application's base folder if that
        /// comes back empty. It creates the app subfolder on every call, which is harmless when the
        /// folder already exists, so callers can read or write without checking it first.
        /// </summary>
        private string GetSoundPreferencesPath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(root))
            {
                root = AppDomain.CurrentDomain.BaseDirectory;
            }

            string folder = System.IO.Path.Combine(root, "Reapers Chat Zone");
            Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, "sound_preferences.ini");
        }

        /// <summary>
        /// Accepts 1/yes/on as true and 0/no/off as false, case-insensitively. Anything else goes
        /// to bool.TryParse, which accepts true or false in any case. Otherwise the fallback is
        /// returned. Example: "enabled" returns the fallback, true for both callers here.
        /// </summary>
        private static bool ParseSoundPreferenceValue(string value, bool fallback)
        {
            if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool parsed;
            return bool.TryParse(value, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Classifies a sound by its file name alone: any name containing message, notification,
        /// invite, friend or alert, in any case, is a notification sound, and everything else is a
        /// sound effect. Example: "friend_request.wav" is governed by the notification flag,
        /// "button_click.wav" by the effects flag. A null or empty name counts as an effect.
        /// </summary>
        private static bool IsNotificationSoundFile(string soundFileName)
        {
            string name = System.IO.Path.GetFileName(soundFileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.IndexOf("message", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("notification", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("invite", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("friend", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("alert", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Plays one sound file without waiting for it. It checks the matching preference, resolves
        /// the file through FindSoundPath, opens it with an NAudio reader and a WaveOutEvent, and
        /// keeps the player in activeSoundPlayers until playback stops. Missing and broken sounds
        /// are each reported once per file name as a system message and otherwise ignored.
        /// </summary>
        private void PlayAppSound(string soundFileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(soundFileName))
                {
                    return;
                }

                EnsureSoundPreferencesLoaded();
                bool isNotificationSound = IsNotificationSoundFile(soundFileName);
                if ((isNotificationSound && !notificationSoundsEnabled) || (!isNotificationSound && !soundEffectsEnabled))
                {
                    return;
                }

                string realSoundPath = FindSoundPath(soundFileName);
                if (string.IsNullOrWhiteSpace(realSoundPath) || !File.Exists(realSoundPath))
                {
                    // missingSoundWarnings limits the chat message and folder hint to the first
                    // failure for each file name.
                    if (!missingSoundWarnings.Contains(soundFileName))
                    {
                        missingSoundWarnings.Add(soundFileName);
                        AddSystemMessage("Sound missing: " + soundFileName);
                        AddSystemMessage("Expected folder: " + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds"));
                    }
                    return;
                }

                NAudio.Wave.AudioFileReader audioReader = new NAudio.Wave.AudioFileReader(realSoundPath);
                NAudio.Wave.WaveOutEvent outputDevice = new NAudio.Wave.WaveOutEvent();
                try
                {
                    // A stored device number outside 0 to DeviceCount-1, for example after a
                    // device was unplugged, falls back to -1, NAudio's default output device.
                    if (selectedOutputDeviceNumber >= 0 && selectedOutputDeviceNumber < NAudio.Wave.WaveOut.DeviceCount)
                    {
                        outputDevice.DeviceNumber = selectedOutputDeviceNumber;
                    }
                    else
                    {
                        outputDevice.DeviceNumber = -1;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("PlayAppSound failed.", ex);
                    outputDevice.DeviceNumber = -1;
                }
                outputDevice.Init(audioReader);
                // The stopped handler owns cleanup: it disposes the device and reader and drops
                // the player from the tracked set. The reader must stay open until then because
                // the device streams from it during playback.
                outputDevice.PlaybackStopped += (s, e) =>
                {
                    try
                    {
                        outputDevice.Dispose();
                        audioReader.Dispose();
                        lock (soundPlayersLock)
                        {
                            if (activeSoundPlayers.Contains(outputDevice))
                            {
                                activeSoundPlayers.Remove(outputDevice);
                            }
                        }

                        if (e.Exception != null)
                        {
                            // The error report is posted to the window's Dispatcher so the chat
                            // message is added on the UI thread, whatever thread raised
                            // PlaybackStopped.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!brokenSoundWarnings.Contains(soundFileName))
                                {
                                    brokenSoundWarnings.Add(soundFileName);
                                    AddSystemMessage("Sound error: " + soundFileName + " - " + e.Exception.Message);
                                }
                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("PlayAppSound failed.", ex);
                    }
                };

                // The player is registered before Play starts, so a StopAllAppSounds call can find
                // a sound that has just begun.
                lock (soundPlayersLock)
                {
                    activeSoundPlayers.Add(outputDevice);
                }

                outputDevice.Play();
            }
            catch (Exception ex)
            {
                // Any failure while opening or starting playback is reported once per file name
                // through brokenSoundWarnings; a failure while reporting is only logged.
                try
                {
                    if (!brokenSoundWarnings.Contains(soundFileName))
                    {
                        brokenSoundWarnings.Add(soundFileName);
                        AddSystemMessage("Sound error: " + soundFileName + " - " + ex.Message);
                    }
                }
                catch (Exception messageEx)
                {
                    AppLogger.Error("PlayAppSound failed.", messageEx);
                }
            }
        }

        /// <summary>
        /// Looks for the file in a Sounds folder at several places and returns the first match. The
        /// order is the base directory, the current directory, then the base directory and up to
        /// seven of its parents, then the same walk from the current directory.
        /// AddSoundFolderCandidate removes repeated folders. If none matches, it returns the
        /// base-directory path anyway, and PlayAppSound's own existence check then reports it as
        /// missing.
        /// </summary>
        private string FindSoundPath(string soundFileName)
        {
            try
            {
                List<string> folders = new List<string>();

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string currentDir = Environment.CurrentDirectory;

                AddSoundFolderCandidate(folders, System.IO.Path.Combine(baseDir, "Sounds"));
                AddSoundFolderCandidate(folders, System.IO.Path.Combine(currentDir, "Sounds"));

                DirectoryInfo walkBase = new DirectoryInfo(baseDir);
                // Each walk starts at the folder itself (i = 0) and stops after eight levels or at
                // the drive root, whichever comes first. For X\bin\Debug it tries
                // X\bin\Debug\Sounds, then X\bin\Sounds, then X\Sounds.
                for (int i = 0; i < 8 && walkBase != null; i++, walkBase = walkBase.Parent)
                {
                    AddSoundFolderCandidate(folders, System.IO.Path.Combine(walkBase.FullName, "Sounds"));
                }

                DirectoryInfo walkCurrent = new DirectoryInfo(currentDir);
                for (int i = 0; i < 8 && walkCurrent != null; i++, walkCurrent = walkCurrent.Parent)
                {
                    AddSoundFolderCandidate(folders, System.IO.Path.Combine(walkCurrent.FullName, "Sounds"));
                }

                for (int i = 0; i < folders.Count; i++)
                {
                    string candidate = System.IO.Path.Combine(folders[i], soundFileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("FindSoundPath failed.", ex);
            }

            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", soundFileName);
        }

        /// <summary>
        /// Adds the folder as a full path unless an equal path, compared case-insensitively, is
        /// already listed. This keeps the order of first appearance and keeps FindSoundPath from
        /// checking one folder twice. Paths that GetFullPath rejects are logged and skipped.
        /// </summary>
        private void AddSoundFolderCandidate(List<string> folders, string folder)
        {
            try
            {
                if (folders == null)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return;
                }

                string normalized = System.IO.Path.GetFullPath(folder);
                for (int i = 0; i < folders.Count; i++)
                {
                    if (string.Equals(folders[i], normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }

                folders.Add(normalized);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AddSoundFolderCandidate failed.", ex);
            }
        }

        /// <summary>
        /// Takes a snapshot of the tracked players under the lock and empties the set, then stops
        /// and disposes each one outside the lock. This keeps the lock short and lets
        /// PlaybackStopped handlers, which also take soundPlayersLock, run without waiting. A
        /// failure on one player is logged and the loop goes on to the next.
        /// </summary>
        private void StopAllAppSounds()
        {
            try
            {
                List<NAudio.Wave.IWavePlayer> players = new List<NAudio.Wave.IWavePlayer>();
                lock (soundPlayersLock)
                {
                    players.AddRange(activeSoundPlayers);
                    activeSoundPlayers.Clear();
                }

                for (int i = 0; i < players.Count; i++)
                {
                    try
                    {
                        players[i].Stop();
                        players[i].Dispose();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("StopAllAppSounds failed.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopAllAppSounds failed.", ex);
            }
        }

        private void PlayButtonClickSound()
        {
            PlayAppSound("button_click.wav");
        }

        private void PlayButtonHoverSound()
        {
            PlayAppSound("button_hover.wav");
        }

        private void PlayErrorSound()
        {
            PlayAppSound("error.wav");
        }

        /// <summary>
        /// Returns exactly what AnyProfessionalRenderFxEnabled returns.
        /// </summary>
        private bool AnyMainFxInfrastructureRequired()
        {
            return AnyProfessionalRenderFxEnabled();
        }

        private void WireHoverSounds()
        {
            try
            {
                WireHoverSoundsForElement(this);
            }
            catch (Exception ex)
            {
                AppLogger.Error("WireHoverSounds failed.", ex);
            }
        }

        /// <summary>
        /// Walks the visual tree below the given element depth-first and attaches a hover-sound
        /// handler to every Button it meets. Only elements already in the visual tree are reached.
        /// Each call adds another handler, so wiring the same tree twice plays the hover sound
        /// twice.
        /// </summary>
        private void WireHoverSoundsForElement(DependencyObject parent)
        {
            try
            {
                if (parent == null)
                {
                    return;
                }

                Button button = parent as Button;
                if (button != null)
                {
                    button.MouseEnter += (s, e) =>
                    {
                        PlayButtonHoverSound();
                    };
                }

                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    WireHoverSoundsForElement(child);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("WireHoverSoundsForElement failed.", ex);
            }
        }

        /// <summary>
        /// Sets the stacking order of the overlay layers. Shimmer is at 8800, the sweep at 8900 and
        /// the effects canvas at 9000, and the disconnect, push-to-talk and message input controls
        /// sit at 10000 above all of them. ZIndex only orders siblings within the same panel. The
        /// overlays are made hit-test invisible so clicks pass through them to the controls
        /// underneath.
        /// </summary>
        private void EnsureAnimationLayersStayVisible()
        {
            try
            {
                if (MainEffectsCanvas != null)
                {
                    MainEffectsCanvas.IsHitTestVisible = false;
                    MainEffectsCanvas.Focusable = false;
                    MainEffectsCanvas.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    MainEffectsCanvas.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                    Panel.SetZIndex(MainEffectsCanvas, 9000);
                }

                if (GlobalShimmer != null)
                {
                    GlobalShimmer.IsHitTestVisible = false;
                    Panel.SetZIndex(GlobalShimmer, 8800);
                }

                if (BottomEnergySweep != null)
                {
                    BottomEnergySweep.IsHitTestVisible = false;
                    Panel.SetZIndex(BottomEnergySweep, 8900);
                }

                if (DisconnectButton != null)
                {
                    Panel.SetZIndex(DisconnectButton, 10000);
                }

                if (PushToTalkButton != null)
                {
                    Panel.SetZIndex(PushToTalkButton, 10000);
                }

                if (MessageInput != null)
                {
                    Panel.SetZIndex(MessageInput, 10000);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("EnsureAnimationLayersStayVisible failed.", ex);
            }
        }

        /// <summary>
        /// The layering is set again before the overlay is positioned over the window, so a
        /// reposition after a resize or move also restores the stacking order.
        /// </summary>
        private void RepositionProfessionalAnimationOverlays()
        {
            try
            {
                EnsureAnimationLayersStayVisible();
                if (mainProfessionalMagicOverlay != null)
                {
                    mainProfessionalMagicOverlay.PositionOver(this);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("RepositionProfessionalAnimationOverlays failed.", ex);
            }
        }
    }
}

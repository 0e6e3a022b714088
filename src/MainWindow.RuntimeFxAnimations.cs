/*
 * Drives the main window's visual effects: switching between central FX profiles, running a
 * background monitor that drops to the ultra-low profile under system pressure, and starting or
 * stopping opacity and scale animations on the frame, watermark, header and buttons. Settings
 * changes flow through ApplyFxControlPanelState or the RefreshFxUi helpers, which recompute flags,
 * then call ApplyRuntimeFxOptions to rebuild each animation from the current accent colour. Shared
 * state is held in window fields such as fxMasterEnabled, lowFxMode, selectedFxPreset and the
 * per-feature flags, so those must be set before the apply methods run. Button effects are
 * coalesced through a dirty flag and applied once at dispatcher idle, using a lazily built list of
 * weakly held buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NAudio.Wave;
using NAudio.Wave.Compression;
using System.Collections.Concurrent;
using Concentus.Structs;
using Concentus.Enums;
using NAudio.Dsp;
using System.Windows.Automation.Peers; 
using ObneBex.Services;

namespace ObneBex
{
    /// <summary>
    /// Main chat/server UI partial class.
    /// This file owns FX profiles, FX animations and button FX registration.
    /// </summary>
    public partial class MainWindow : Window
    {
        private void ApplyAllFxOffDefault()
        {
            // Auto-low is disabled after the Off profile is applied, so the monitor cannot later
            // push the window back to UltraLow on its own.
            ApplyCentralFxProfile(ObneBex.Services.FxProfile.Off, false, "All FX disabled");
            autoLowFxEnabled = false;
            StopAutoLowFxMonitor();
        }

        private void ApplyDefaultLightFxProfile()
        {
            ApplyCentralFxProfile(ObneBex.Services.FxProfile.Balanced, false, "Balanced FX profile");
        }

        private void ApplyFxPresetDefaults()
        {
            // Unlike the overload below, this one normalizes the stored preset name first and has
            // no try/catch, so a failure here reaches the caller.
            ApplyPresetProfile(FxManager.NormalizePreset(selectedFxPreset));
        }

        private void ApplyFxPresetDefaults(string presetName)
        {
            try
            {
                // The name is passed through as given, without normalization; any exception is
                // logged and swallowed.
                ApplyPresetProfile(presetName);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyFxPresetDefaults failed.", ex);
            }
        }


        private void ExitLowFxModeForManualFxChange(string reason)
        {
            try
            {
                // The manual override is recorded on every call, even when low FX mode is already
                // off; only the mode flags and the message depend on lowFxMode.
                fxStateService.SetManualOverride(reason);
                if (lowFxMode)
                {
                    lowFxMode = false;
                    fxMasterEnabled = true;
                    selectedFxPreset = "Custom";
                    // For example, a reason of "glow" produces "Low FX mode disabled for manual FX
                    // control: glow." and a blank reason produces the sentence ending with a plain
                    // period.
                    AddSystemMessage("Low FX mode disabled for manual FX control" + (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason + "."));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ExitLowFxModeForManualFxChange failed.", ex);
            }
        }

        private void ApplyUltraLowDefaultFx()
        {
            try
            {
                ForceUltraLowFxProfile();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyUltraLowDefaultFx failed.", ex);
            }
        }


        private void StartAutoLowFxMonitor()
        {
            try
            {
                // Does nothing unless auto-low is enabled, so callers can invoke it
                // unconditionally.
                if (!autoLowFxEnabled)
                    return;

                // The diagnostics service and the timer are created once and then reused across
                // stop/start cycles.
                if (systemDiagnosticsService == null)
                    systemDiagnosticsService = new SystemDiagnosticsService();

                if (autoLowFxTimer == null)
                {
                    autoLowFxTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
                    autoLowFxTimer.Interval = TimeSpan.FromSeconds(15);
                    // The Tick handler is attached only when the timer is created, so repeated
                    // starts never subscribe it twice.
                    autoLowFxTimer.Tick += AutoLowFxTimer_Tick;
                }

                // Start is skipped when already running, which keeps the 15-second interval from
                // being reset by repeated calls.
                if (!autoLowFxTimer.IsEnabled)
                    autoLowFxTimer.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartAutoLowFxMonitor failed.", ex);
            }
        }

        private void StopAutoLowFxMonitor()
        {
            try
            {
                if (autoLowFxTimer != null)
                    autoLowFxTimer.Stop();

                // Resetting the counter means a restarted monitor needs a fresh run of pressure
                // samples before it acts; the timer object itself is kept for reuse.
                autoLowFxSampleInProgress = false;
                autoLowFxPressureSampleCount = 0;
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopAutoLowFxMonitor failed.", ex);
            }
        }

        private async void AutoLowFxTimer_Tick(object sender, EventArgs e)
        {
            // The handler awaits a background read, so another Tick can arrive before it finishes;
            // this flag drops overlapping ticks instead of sampling twice.
            if (autoLowFxSampleInProgress)
                return;

            autoLowFxSampleInProgress = true;

            try
            {
                // Any disabled state or a refused automatic override also clears the pressure
                // streak, so pressure seen before the pause does not count afterwards.
                if (!autoLowFxEnabled || systemDiagnosticsService == null || !fxStateService.CanAutomaticLowFxOverride(autoLowFxEnabled))
                {
                    autoLowFxPressureSampleCount = 0;
                    return;
                }

                FxStateSnapshot fxBeforeSample = fxStateService.Current;
                // Already at UltraLow: there is nothing further to drop to, so no sample is taken.
                if (fxBeforeSample.Profile == FxProfile.UltraLow)
                {
                    autoLowFxPressureSampleCount = 0;
                    return;
                }

                // The snapshot is read off the UI thread; the code after the await continues on
                // the dispatcher, where the FX fields and UI can be touched.
                SystemResourceSnapshot snapshot = await Task.Run(() => systemDiagnosticsService.ReadSnapshot());
                // Severe pressure only matters when the snapshot also reports ShouldUseLowFx,
                // because the check below returns first otherwise.
                bool severePressure = snapshot.CpuPercent >= 95.0 ||
                                      snapshot.MemoryUsedPercent >= 95.0 ||
                                      snapshot.AvailableMemoryMb <= 768;

                if (!snapshot.ShouldUseLowFx)
                {
                    // One calm sample breaks the streak, so only consecutive pressured samples
                    // accumulate.
                    autoLowFxPressureSampleCount = 0;
                    return;
                }

                autoLowFxPressureSampleCount++;
                // Ordinary pressure needs three consecutive samples: with the 15-second interval,
                // ticks at 15 s and 30 s return here and the tick at 45 s applies UltraLow. A
                // single severe reading, such as CPU at 96 percent or 700 MB available, switches
                // on the first pressured tick.
                if (!severePressure && autoLowFxPressureSampleCount < 3)
                    return;

                ForceUltraLowFxProfile();
                autoLowFxPressureSampleCount = 0;
                FxStateSnapshot fxAfterTransition = fxStateService.Current;
                // The profile is read back because the transition may not settle; in that case the
                // timestamp and UI refresh are skipped and only a warning is logged.
                if (fxAfterTransition.Profile != FxProfile.UltraLow)
                {
                    AppLogger.Warn("Automatic Low-FX request did not settle to UltraLow. " + snapshot.Summary);
                    return;
                }

                lastAutoLowFxTransitionUtc = DateTime.UtcNow;
                RefreshFxUiAfterChange("Auto Low-FX enabled for performance: " + snapshot.Summary);
                AppLogger.Info("Automatic Low-FX transition applied. " + snapshot.Summary);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AutoLowFxTimer_Tick failed.", ex);
            }
            finally
            {
                // Cleared in finally so an exception or early return never leaves the monitor
                // permanently blocked.
                autoLowFxSampleInProgress = false;
            }
        }

        private void ApplyLowFxPerformanceRules()
        {
            try
            {
                // Only acts while low FX mode is on; otherwise the current profile is left
                // untouched.
                if (!lowFxMode)
                    return;

                ForceUltraLowFxProfile();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyLowFxPerformanceRules failed.", ex);
            }
        }

        private void RefreshFxUiAfterToggle(string label, bool enabled)
        {
            try
            {
                // A single feature toggle turns the preset into Custom and leaves low FX mode,
                // with the master switch forced on so the toggled feature can actually show.
                selectedFxPreset = "Custom";
                lowFxMode = false;
                fxMasterEnabled = true;
                // Panel state is recomputed before anything is published, saved or marked dirty,
                // so those later steps see the updated flags.
                ApplyFxControlPanelState();
                PublishPrivateFxControlsToFxManager();
                ApplyVisibleFxPresetSkin();
                SyncSharedFxSettings();
                SaveSettings();
                MarkGlobalWindowFxDirty();
                AddSystemMessage("FX " + label + " " + (enabled ? "enabled." : "disabled."));
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshFxUiAfterToggle failed.", ex);
            }
        }

        private void SyncFxCheckboxValues()
        {
            // Legacy direct FX checkboxes were removed from the main window.
            // FX controls are owned by the central FX profile and private FX panel bindings.
        }

        private void SetAllFxFlagsOff()
        {
            appearanceFxState.DisableAllFeatures();
        }

        private bool AnyFxFlagEnabled()
        {
            // Used by ApplyFxControlPanelState to decide whether an empty feature set should be
            // labelled Custom.
            return appearanceFxState.AnyFeatureEnabled;
        }

        private void ForceUltraLowFxProfile()
        {
            // This call passes true as its second argument, while the Off and Balanced paths in
            // this file pass false.
            ApplyCentralFxProfile(ObneBex.Services.FxProfile.UltraLow, true, "Automatic ultra-low FX profile");
        }

        /// <summary>
        /// Unlike RefreshFxUiAfterToggle, this keeps the current preset, low FX mode and master
        /// switch as they are and only re-applies and persists them.
        /// </summary>
        private void RefreshFxUiAfterChange(string message)
        {
            try
            {
                ApplyFxControlPanelState();
                ApplyVisibleFxPresetSkin();
                SyncSharedFxSettings();
                SaveSettings();
                PublishPrivateFxControlsToFxManager();
                MarkGlobalWindowFxDirty();

                // A blank message refreshes everything silently without adding a status line.
                if (!string.IsNullOrWhiteSpace(message))
                    AddClientStatusMessage(message);

                // Refresh any open FX windows.
                BroadcastFxToPrivateWindows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshFxUiAfterChange failed.", ex);
            }
        }

        private void ApplyFxControlPanelState()
        {
            try
            {
                // The preset name is normalized first so the string comparisons below and in
                // GetCurrentFxAccentColor match the canonical names.
                selectedFxPreset = FxManager.NormalizePreset(selectedFxPreset);
                fxSettingsWindowFxEnabled = false;
                fxButtonGlowEnabled = false;
                fxButtonSweepEnabled = false;
                fxPanelIdleGlowEnabled = false;
                fxAnimateHeadersEnabled = false;
                fxAnimateButtonsEnabled = false;
                fxAnimateStatusEnabled = false;
                fxAnimateNotificationsEnabled = false;
                // Mouse magic is derived rather than stored: it is on when any of the trail, click
                // burst or cursor glow flags is on.
                fxMouseMagicEnabled = fxCursorTrailEnabled || fxClickBurstEnabled || fxCursorGlowEnabled;

                // With the master switch off, every running effect, overlay, particle set and
                // timer is torn down and the method returns before ApplyFxMode or any restart
                // runs.
                if (!fxMasterEnabled)
                {
                    lowFxMode = false;
                    SyncSharedFxSettings();
                    // Resetting the last trail time and point means the next trail starts from
                    // scratch instead of drawing a segment from a stale position.
                    mainLastProfessionalMagicTrailTime = DateTime.MinValue;
                    mainLastProfessionalMagicPoint = default(Point);
                    if (mainProfessionalMagicOverlay != null)
                        mainProfessionalMagicOverlay.ClearAndHide();
                    ClearMainEmberParticles();
                    StopRuntimeFxAnimations();
                    StopHighFxAnimations();
                    StopButtonShineAndGlow();
                    StopGlobalWindowFxRefreshTimer();
                    HardResetResidualFx();
                    return;
                }

                if (lowFxMode)
                    ApplyLowFxPerformanceRules();
                else if (!AnyFxFlagEnabled() && !string.Equals(selectedFxPreset, "Minimal Pro", StringComparison.OrdinalIgnoreCase))
                    selectedFxPreset = "Custom";

                SyncSharedFxSettings();
                // The cursor overlay is cleared whenever all three mouse effects are off, even
                // while the master switch stays on.
                if (!fxCursorTrailEnabled && !fxClickBurstEnabled && !fxCursorGlowEnabled)
                {
                    mainLastProfessionalMagicTrailTime = DateTime.MinValue;
                    mainLastProfessionalMagicPoint = default(Point);
                    if (mainProfessionalMagicOverlay != null)
                        mainProfessionalMagicOverlay.ClearAndHide();
                }

                // Ember particles are removed only when none of the three particle effects remains
                // enabled.
                if (!fxEmberWindEnabled && !fxGhostParticlesEnabled && !fxFloatingSparksEnabled)
                    ClearMainEmberParticles();

                // Mode application runs before publishing and restarting, so the later steps work
                // from the flags it leaves behind.
                ApplyFxMode();

                PublishPrivateFxControlsToFxManager();
                PublishAndBroadcastPrivateFx();
                RestartFxAnimationsNow();
                ApplyRuntimeFxOptions();

                // Button effects and the refresh timer are started or stopped together, based on
                // the three button flags as they stand after the steps above.
                if (fxButtonGlowEnabled || fxButtonSweepEnabled || fxAnimateButtonsEnabled)
                {
                    StartButtonShineAndGlow();
                    StartGlobalWindowFxRefreshTimer();
                }
                else
                {
                    StopButtonShineAndGlow();
                    StopGlobalWindowFxRefreshTimer();
                }
                // The final dirty mark queues one deferred pass over registered buttons, and the
                // broadcast pushes the result to any open private windows.
                MarkGlobalWindowFxDirty();
                BroadcastFxToPrivateWindows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyFxControlPanelState failed.", ex);
            }
        }

        private Color GetCurrentFxAccentColor()
        {
            try
            {
                // Comparisons are case-insensitive on the normalized name; any preset not listed
                // falls through to the skin accent.
                string preset = FxManager.NormalizePreset(selectedFxPreset);
                // Reaper Inferno uses a fixed orange-red that is not passed through AdaptColor,
                // unlike the Phantom Drift and Minimal Pro colours below.
                if (string.Equals(preset, "Reaper Inferno", StringComparison.OrdinalIgnoreCase))
                    return Color.FromRgb(255, 70, 24);

                if (string.Equals(preset, "Cyber Neon", StringComparison.OrdinalIgnoreCase))
                    return RczSkinManager.CurrentAccentPrimaryColor;

                if (string.Equals(preset, "Phantom Drift", StringComparison.OrdinalIgnoreCase))
                    return RczSkinManager.AdaptColor(Color.FromRgb(176, 92, 255));

                if (string.Equals(preset, "Minimal Pro", StringComparison.OrdinalIgnoreCase))
                    return RczSkinManager.AdaptColor(Color.FromRgb(80, 190, 210));

                // Custom/manual FX uses the user's active RCZ accent skin.
                return RczSkinManager.CurrentAccentPrimaryColor;
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetCurrentFxAccentColor failed.", ex);
                // A failure falls back to the same skin accent used for Custom, so callers always
                // receive a usable colour.
                return RczSkinManager.CurrentAccentPrimaryColor;
            }
        }

        private void ApplyRuntimeFxOptions()
        {
            try
            {
                // With the master switch off only the runtime animations are stopped; the cached
                // accent colour and the frame overlays keep their last values.
                if (!fxMasterEnabled)
                {
                    StopRuntimeFxAnimations();
                    return;
                }

                // The accent is cached before any Start call because CreateMainFxAccentBrush reads
                // this field, so the overlays built below pick up the new preset colour.
                currentFxAccentColor = GetCurrentFxAccentColor();
                ApplyStaticFrameAccentGlow();

                // Each effect is explicitly started or stopped on every pass, so flipping a single
                // flag is enough to bring the visuals in line with the settings.
                if (fxReaperPulseEnabled)
                    StartReaperWatermarkPulse();
                else
                    StopReaperWatermarkPulse();

                if (fxWindowBorderPulseEnabled)
                    StartWindowBorderPulse();
                else
                    StopWindowBorderPulse();

                // The button accent option must be applied on every pass. The older
                // early return skipped preset changes such as Minimal Pro after the
                // shine/glow watcher was already running.
                StopButtonShineAndGlow();
                // StartButtonShineAndGlow resets existing button effects again before reapplying,
                // so the stop just above does not leave stale animations behind.
                if (fxButtonSweepEnabled || fxButtonGlowEnabled || fxAnimateButtonsEnabled)
                {
                    StartButtonShineAndGlow();
                    MarkGlobalWindowFxDirty();
                    SyncSharedFxSettings();
                }
                else
                {
                    StopButtonShineAndGlow();
                }

                if (fxHeaderGlowEnabled)
                    StartHeaderGlowPulse();
                else
                    StopHeaderGlowPulse();

                PublishPrivateFxControlsToFxManager();
                BroadcastFxToPrivateWindows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyRuntimeFxOptions failed.", ex);
            }
        }

        /// <summary>
        /// Stops only the four animations owned by ApplyRuntimeFxOptions; particles, overlays and
        /// timers handled elsewhere are not touched.
        /// </summary>
        private void StopRuntimeFxAnimations()
        {
            try
            {
                StopReaperWatermarkPulse();
                StopWindowBorderPulse();
                StopButtonShineAndGlow();
                StopHeaderGlowPulse();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopRuntimeFxAnimations failed.", ex);
            }
        }

        /// <summary>
        /// Builds a top-left to bottom-right gradient: the FX accent stays solid up to 48 percent
        /// of the diagonal, then blends into the skin's secondary accent at the far corner.
        /// </summary>
        private Brush CreateMainFxAccentBrush()
        {
            Color c = currentFxAccentColor;
            Color s = RczSkinManager.CurrentAccentSecondaryColor;
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(1, 1);
            brush.GradientStops.Add(new GradientStop(c, 0.0));
            brush.GradientStops.Add(new GradientStop(c, 0.48));
            brush.GradientStops.Add(new GradientStop(s, 1.0));
            // Freezing makes the brush read-only, so the same instance can be assigned to several
            // borders without change tracking.
            if (brush.CanFreeze)
                brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Removes any running animation on the frame's drop shadow, then zeroes it so the shadow
        /// stops rendering.
        /// </summary>
        private void DisableLegacyFullWindowFrameShader()
        {
            // Full-window FX must use compositor-side overlay animation only.
            if (MainFrameGlow == null)
                return;

            // Passing null removes the animation so the local values set below take effect instead
            // of the animated ones.
            MainFrameGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            MainFrameGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
            MainFrameGlow.Opacity = 0;
            MainFrameGlow.BlurRadius = 0;
            MainFrameGlow.ShadowDepth = 0;
        }

        /// <summary>
        /// Sets a static, non-animated accent outline; when frame glow or the master switch is off,
        /// both layers are collapsed with a transparent brush.
        /// </summary>
        private void ApplyStaticFrameAccentGlow()
        {
            try
            {
                DisableLegacyFullWindowFrameShader();
                bool frameAccentEnabled = fxMasterEnabled && fxFrameGlowEnabled;

                Brush outlineBrush = frameAccentEnabled ? CreateMainFxAccentBrush() : Brushes.Transparent;

                if (MainFrameAccentOverlay != null)
                {
                    // Any opacity animation is cleared first, otherwise it would override the
                    // fixed opacity assigned below.
                    MainFrameAccentOverlay.BeginAnimation(UIElement.OpacityProperty, null);
                    MainFrameAccentOverlay.BorderBrush = outlineBrush;
                    // The crisp outline sits at 0.92 opacity and the wider aura at 0.20, so the
                    // aura reads as a faint halo around the seam.
                    MainFrameAccentOverlay.Opacity = frameAccentEnabled ? 0.92 : 0.0;
                    MainFrameAccentOverlay.Visibility = frameAccentEnabled ? Visibility.Visible : Visibility.Collapsed;
                }

                if (MainFrameAccentAura != null)
                {
                    MainFrameAccentAura.BeginAnimation(UIElement.OpacityProperty, null);
                    MainFrameAccentAura.BorderBrush = outlineBrush;
                    MainFrameAccentAura.Opacity = frameAccentEnabled ? 0.20 : 0.0;
                    MainFrameAccentAura.Visibility = frameAccentEnabled ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyStaticFrameAccentGlow failed.", ex);
            }
        }

        /// <summary>
        /// Pulses the watermark's opacity and, when its transform is a ScaleTransform, its size;
        /// both share a 2.2-second duration so the breath stays in phase with the fade.
        /// </summary>
        private void StartReaperWatermarkPulse()
        {
            try
            {
                if (MainReaperWatermark == null)
                    return;

                MainReaperWatermark.BeginAnimation(UIElement.OpacityProperty, null);
                MainReaperWatermark.Visibility = Visibility.Visible;
                // This value is only shown until the animation starts, because the animation
                // begins at its own From value of 0.12.
                MainReaperWatermark.Opacity = 0.14;

                DoubleAnimation pulse = new DoubleAnimation();
                pulse.From = 0.12;
                pulse.To = 0.36;
                pulse.Duration = TimeSpan.FromSeconds(2.2);
                pulse.AutoReverse = true;
                // With AutoReverse each half lasts 2.2 seconds, so one full fade in and out takes
                // 4.4 seconds and repeats until stopped.
                pulse.RepeatBehavior = RepeatBehavior.Forever;
                // SnapshotAndReplace replaces any animation still running on the property, so
                // repeated starts never stack.
                MainReaperWatermark.BeginAnimation(UIElement.OpacityProperty, pulse, HandoffBehavior.SnapshotAndReplace);

                // Scaling is skipped when the render transform is not a plain ScaleTransform, and
                // the opacity pulse runs alone.
                ScaleTransform scale = MainReaperWatermark.RenderTransform as ScaleTransform;
                if (scale != null)
                {
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

                    DoubleAnimation breath = new DoubleAnimation();
                    breath.From = 0.985;
                    breath.To = 1.045;
                    breath.Duration = TimeSpan.FromSeconds(2.2);
                    breath.AutoReverse = true;
                    breath.RepeatBehavior = RepeatBehavior.Forever;
                    // The same animation object drives both axes, keeping the scale uniform
                    // between 0.985 and 1.045.
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, breath, HandoffBehavior.SnapshotAndReplace);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, breath, HandoffBehavior.SnapshotAndReplace);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartReaperWatermarkPulse failed.", ex);
            }
        }

        private void StopReaperWatermarkPulse()
        {
            try
            {
                if (MainReaperWatermark == null)
                    return;

                // Clearing animations before assigning values matters: an active animation would
                // otherwise keep overriding the reset scale and opacity.
                MainReaperWatermark.BeginAnimation(UIElement.OpacityProperty, null);
                ScaleTransform scale = MainReaperWatermark.RenderTransform as ScaleTransform;
                if (scale != null)
                {
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    scale.ScaleX = 1.0;
                    scale.ScaleY = 1.0;
                }
                MainReaperWatermark.Opacity = 0;
                MainReaperWatermark.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopReaperWatermarkPulse failed.", ex);
            }
        }

        /// <summary>
        /// Pulses a prebuilt overlay's opacity rather than animating the border brush itself, using
        /// a fresh brush built from the current accent.
        /// </summary>
        private void StartWindowBorderPulse()
        {
            try
            {
                DisableLegacyFullWindowFrameShader();

                // Do not animate a raster-heavy border brush. Pulse a pre-built compositor overlay.
                if (MainOuterPulseOverlay == null)
                    return;

                MainOuterPulseOverlay.BeginAnimation(UIElement.OpacityProperty, null);
                MainOuterPulseOverlay.BorderBrush = CreateMainFxAccentBrush();
                MainOuterPulseOverlay.Visibility = Visibility.Visible;

                DoubleAnimation pulse = new DoubleAnimation();
                // When the static frame glow is also on, the pulse runs brighter, 0.24 to 0.94,
                // instead of 0.16 to 0.76; each half lasts 1.55 seconds, giving a 3.1-second
                // cycle.
                pulse.From = fxFrameGlowEnabled ? 0.24 : 0.16;
                pulse.To = fxFrameGlowEnabled ? 0.94 : 0.76;
                pulse.Duration = TimeSpan.FromSeconds(1.55);
                pulse.AutoReverse = true;
                pulse.RepeatBehavior = RepeatBehavior.Forever;
                MainOuterPulseOverlay.BeginAnimation(UIElement.OpacityProperty, pulse, HandoffBehavior.SnapshotAndReplace);
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartWindowBorderPulse failed.", ex);
            }
        }

        private void StopWindowBorderPulse()
        {
            try
            {
                // The legacy drop shadow is zeroed on stop as well, so it stays off whichever path
                // runs last.
                DisableLegacyFullWindowFrameShader();

                if (MainOuterPulseOverlay != null)
                {
                    MainOuterPulseOverlay.BeginAnimation(UIElement.OpacityProperty, null);
                    MainOuterPulseOverlay.Opacity = 0;
                    MainOuterPulseOverlay.Visibility = Visibility.Collapsed;
                }

                // Keep the constant accent seam visible when static frame FX is enabled.
                ApplyStaticFrameAccentGlow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopWindowBorderPulse failed.", ex);
            }
        }

        /// <summary>
        /// Requires both the logo and its glow overlay to be present; if either is missing, the
        /// method does nothing.
        /// </summary>
        private void StartHeaderGlowPulse()
        {
            try
            {
                if (HeaderLogo == null || HeaderLogoGlowOverlay == null)
                    return;

                // The logo itself is reset to full opacity, and only the overlay drawn over it
                // pulses.
                HeaderLogo.BeginAnimation(UIElement.OpacityProperty, null);
                HeaderLogo.Opacity = 1.0;

                HeaderLogoGlowOverlay.BeginAnimation(UIElement.OpacityProperty, null);
                HeaderLogoGlowOverlay.BorderBrush = CreateMainFxAccentBrush();
                HeaderLogoGlowOverlay.Visibility = Visibility.Visible;
                DoubleAnimation opacity = new DoubleAnimation();
                // The overlay fades between 0.22 and full opacity over 1.10 seconds each way while
                // its scale grows from 1.0 to 1.12 on the same timing.
                opacity.From = 0.22;
                opacity.To = 1.0;
                opacity.Duration = TimeSpan.FromSeconds(1.10);
                opacity.AutoReverse = true;
                opacity.RepeatBehavior = RepeatBehavior.Forever;
                HeaderLogoGlowOverlay.BeginAnimation(UIElement.OpacityProperty, opacity, HandoffBehavior.SnapshotAndReplace);

                ScaleTransform scale = HeaderLogoGlowOverlay.RenderTransform as ScaleTransform;
                if (scale != null)
                {
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    DoubleAnimation breath = new DoubleAnimation();
                    breath.From = 1.0;
                    breath.To = 1.12;
                    breath.Duration = TimeSpan.FromSeconds(1.10);
                    breath.AutoReverse = true;
                    breath.RepeatBehavior = RepeatBehavior.Forever;
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, breath, HandoffBehavior.SnapshotAndReplace);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, breath, HandoffBehavior.SnapshotAndReplace);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartHeaderGlowPulse failed.", ex);
            }
        }

        private void StopHeaderGlowPulse()
        {
            try
            {
                // Each element is reset independently, so a missing overlay does not stop the logo
                // from being restored.
                if (HeaderLogo != null)
                {
                    HeaderLogo.BeginAnimation(UIElement.OpacityProperty, null);
                    HeaderLogo.Opacity = 1.0;
                }

                if (HeaderLogoGlowOverlay != null)
                {
                    HeaderLogoGlowOverlay.BeginAnimation(UIElement.OpacityProperty, null);
                    ScaleTransform scale = HeaderLogoGlowOverlay.RenderTransform as ScaleTransform;
                    if (scale != null)
                    {
                        scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                        scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                        scale.ScaleX = 1.0;
                        scale.ScaleY = 1.0;
                    }
                    HeaderLogoGlowOverlay.Opacity = 0;
                    HeaderLogoGlowOverlay.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopHeaderGlowPulse failed.", ex);
            }
        }


        private void StartGlobalWindowFxRefreshTimer()
        {
            // Intentionally disabled. A repeating global button/frame refresh timer was the
            // remaining high-FX sound instability source. FX changes remain on-demand only.
            StopGlobalWindowFxRefreshTimer();
        }

        private void StopGlobalWindowFxRefreshTimer()
        {
            try
            {
                if (globalWindowFxRefreshTimer != null)
                {
                    globalWindowFxRefreshTimer.Stop();
                    // The handler is detached and the field nulled, so the old timer keeps no
                    // reference to the window and cannot be restarted by mistake.
                    globalWindowFxRefreshTimer.Tick -= GlobalWindowFxRefreshTimer_Tick;
                    globalWindowFxRefreshTimer = null;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("StopGlobalWindowFxRefreshTimer failed.", ex);
            }
        }

        private void GlobalWindowFxRefreshTimer_Tick(object sender, EventArgs e)
        {
            // Disabled by design. FX updates must be triggered by explicit setting changes,
            // not by a repeating Tick that can disturb active Pulse/Concentus voice work.
        }

        /// <summary>
        /// A static handler so it can be attached to buttons in any window; registration always
        /// goes through the application's main window instance.
        /// </summary>
        private static void GlobalFxButton_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                MainWindow window = Application.Current == null ? null : Application.Current.MainWindow as MainWindow;
                Button button = sender as Button;
                if (window != null && button != null)
                    window.RegisterButtonForGlobalFx(button);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Global button FX loaded registration failed.", ex);
            }
        }

        private static void GlobalFxButton_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                MainWindow window = Application.Current == null ? null : Application.Current.MainWindow as MainWindow;
                Button button = sender as Button;
                // Release happens only for buttons that still resolve to the main window.
                if (window != null && button != null && Window.GetWindow(button) == window)
                    window.ReleaseButtonGlobalFx(button);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Global button FX unloaded cleanup failed.", ex);
            }
        }

        /// <summary>
        /// Stops the glow and scale animations on one button and returns its scale to 1.0, leaving
        /// the effect and transform objects on the button.
        /// </summary>
        private void ReleaseButtonGlobalFx(Button button)
        {
            if (button == null)
                return;

            try
            {
                DropShadowEffect glow = button.Effect as DropShadowEffect;
                if (glow != null)
                {
                    glow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
                    glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
                }

                ScaleTransform scale = button.RenderTransform as ScaleTransform;
                if (scale != null)
                {
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    scale.ScaleX = 1.0;
                    scale.ScaleY = 1.0;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ReleaseButtonGlobalFx failed.", ex);
            }
        }

        private void MarkGlobalWindowFxDirty()
        {
            try
            {
                // Coalesces bursts of calls: while a pass is already queued, further calls return
                // here, so several changes in one handler cause only one button pass.
                if (globalWindowFxDirty)
                    return;

                globalWindowFxDirty = true;
                // ApplicationIdle runs the work after pending input and rendering, keeping button
                // discovery and animation setup off the path of the change that triggered it.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The flag is checked again inside the callback, so if it was cleared
                        // before the callback ran, the pass is skipped.
                        if (!globalWindowFxDirty)
                            return;
                        // Cleared before applying, so a change that marks the flag dirty during
                        // the apply queues another pass instead of being lost.
                        globalWindowFxDirty = false;
                        ApplyGlobalButtonEffectsToAllWindows(false);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("Deferred global button FX apply failed.", ex);
                    }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                AppLogger.Error("MarkGlobalWindowFxDirty failed.", ex);
            }
        }


        private void EnsureMainWindowFxButtonsRegistered()
        {
            // Discovery runs once: it is skipped when any button is already registered or before
            // the window is loaded, when the visual tree does not exist yet.
            if (registeredGlobalFxButtons.Count > 0 || !this.IsLoaded)
                return;
            try
            {
                // An explicit stack walks the visual tree depth-first without recursion; the walk
                // continues into a button's children, so buttons nested inside buttons are
                // registered too.
                Stack<DependencyObject> stack = new Stack<DependencyObject>();
                stack.Push(this);
                while (stack.Count > 0)
                {
                    DependencyObject current = stack.Pop();
                    Button button = current as Button;
                    if (button != null)
                        RegisterButtonForGlobalFx(button);

                    int childCount = 0;
                    // A child count that cannot be read is treated as zero, so one odd element
                    // ends its branch instead of aborting the whole walk.
                    try { childCount = VisualTreeHelper.GetChildrenCount(current); }
                    catch { childCount = 0; }
                    for (int i = 0; i < childCount; i++)
                    {
                        DependencyObject child = VisualTreeHelper.GetChild(current, i);
                        if (child != null)
                            stack.Push(child);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Lazy Main Chat button FX discovery failed.", ex);
            }
        }

        private void ApplyGlobalButtonEffectsToAllWindows(bool resetFirst)
        {
            try
            {
                if (resetFirst)
                    StopButtonShineAndGlow();

                // The same gate as StartButtonShineAndGlow: with the master switch off or all
                // three button flags off, effects are stopped and nothing is applied.
                if (!fxMasterEnabled || (!fxButtonSweepEnabled && !fxButtonGlowEnabled && !fxAnimateButtonsEnabled))
                {
                    StopButtonShineAndGlow();
                    return;
                }

                EnsureMainWindowFxButtonsRegistered();
                // Discovery runs before pruning so newly found buttons are in the list, and
                // pruning runs before the loop so cleared entries are dropped first.
                PruneRegisteredGlobalFxButtons();
                // The active-effect collections are rebuilt from scratch on each pass, so only
                // buttons applied in this loop are tracked afterwards.
                activeButtonGlowEffects.Clear();
                activeButtonSweepButtons.Clear();

                // Registered buttons are held as weak references; entries whose button was
                // collected, or that are not loaded in this window, are skipped, and the list
                // index is passed along with each button.
                for (int i = 0; i < registeredGlobalFxButtons.Count; i++)
                {
                    Button button;
                    if (registeredGlobalFxButtons[i].TryGetTarget(out button) && button != null)
                    {
                        if (button.IsLoaded && Window.GetWindow(button) == this)
                            ApplyButtonFxToSingleButton(button, i);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyGlobalButtonEffectsToAllWindows failed.", ex);
            }
        }

        private void StartButtonShineAndGlow()
        {
            try
            {
                // Returns after stopping when no button effect is wanted, so the full discovery
                // pass below runs only when at least one button flag is on.
                if (!fxMasterEnabled || (!fxButtonSweepEnabled && !fxButtonGlowEnabled && !fxAnimateButtonsEnabled))
                {
                    StopButtonShineAndGlow();
                    return;
                }

                // Use real button discovery. The previous implementation skipped every button
                // until a logical-name cache existed, so the setting showed enabled but no
                // shine/glow animation was actually attached.
                ApplyGlobalButtonEffectsToAllWindows(true);
            }
            catch (Exception ex)
            {
                AppLogger.Error("StartButtonShineAndGlow failed.", ex);
            }
        }
    }
}

/*
 * Holds appearance-effect settings as plain properties, with no behaviour beyond defaults, one
 * aggregate check and one bulk switch-off. The aggregate check and the switch-off cover different
 * sets of flags, so switching off every feature does not make the aggregate false in every case.
 */
namespace ObneBex.Services.UI
{
    internal sealed class AppearanceFxState
    {
        /// <summary>
        /// A blank preset name falls back to "Custom". The other defaults are low-FX on, master
        /// off, auto low-FX on, adaptive renderer on, "Balanced" quality, 60 as the frame rate and
        /// background scene "OFF". Every flag not set here starts false, and the path strings start
        /// null.
        /// </summary>
        internal AppearanceFxState(string defaultPreset) { SelectedPreset = string.IsNullOrWhiteSpace(defaultPreset) ? "Custom" : defaultPreset; LowFxMode = true; MasterEnabled = false; AutoLowFxEnabled = true; AdaptiveRendererEnabled = true; RendererQualityMode = "Balanced"; TargetFrameRate = 60; BackgroundScenePreset = "OFF"; }

        internal bool LowFxMode { get; set; }
        internal bool MasterEnabled { get; set; }
        internal bool AutoLowFxEnabled { get; set; }
        internal string SelectedPreset { get; set; }
        // Adaptive renderer state belongs with the rest of the
        // durable FX state.  These values are configuration only.
        internal bool AdaptiveRendererEnabled { get; set; }
        internal string RendererQualityMode { get; set; }
        /// <summary>
        /// Stored as given; this class applies no range check.
        /// </summary>
        internal int TargetFrameRate { get; set; }
        internal bool ParticleImageEnabled { get; set; }
        /// <summary>
        /// Paths are not checked here and may be null.
        /// </summary>
        internal string ParticleImagePath { get; set; }
        internal bool AnimatedBackgroundEnabled { get; set; }
        internal string BackgroundScenePreset { get; set; }
        internal string BackgroundImagePath { get; set; }

        internal bool MouseMagicEnabled { get; set; }
        internal bool SettingsWindowFxEnabled { get; set; }
        internal bool ReaperPulseEnabled { get; set; }
        internal bool ScanLineEnabled { get; set; }
        internal bool EnergySweepEnabled { get; set; }
        internal bool EmberWindEnabled { get; set; }
        internal bool MainShineEnabled { get; set; }
        internal bool FrameGlowEnabled { get; set; }
        internal bool GhostParticlesEnabled { get; set; }
        internal bool FloatingSparksEnabled { get; set; }
        internal bool CursorTrailEnabled { get; set; }
        internal bool ClickBurstEnabled { get; set; }
        internal bool CursorGlowEnabled { get; set; }
        internal bool ButtonGlowEnabled { get; set; }
        internal bool ButtonSweepEnabled { get; set; }
        internal bool HeaderGlowEnabled { get; set; }
        internal bool WindowBorderPulseEnabled { get; set; }
        internal bool PanelIdleGlowEnabled { get; set; }
        internal bool AnimateHeadersEnabled { get; set; }
        internal bool AnimateButtonsEnabled { get; set; }
        internal bool AnimateStatusEnabled { get; set; }
        internal bool AnimateNotificationsEnabled { get; set; }

        /// <summary>
        /// True if any of these 14 flags is set. It includes AnimatedBackgroundEnabled but not
        /// MouseMagic, SettingsWindowFx, ButtonGlow, ButtonSweep, PanelIdleGlow, ParticleImage or
        /// the four Animate flags.
        /// </summary>
        internal bool AnyFeatureEnabled
        {
            get
            {
                return ReaperPulseEnabled || ScanLineEnabled || EnergySweepEnabled || EmberWindEnabled || MainShineEnabled || FrameGlowEnabled ||
                       GhostParticlesEnabled || FloatingSparksEnabled || CursorTrailEnabled || ClickBurstEnabled ||
                       CursorGlowEnabled || HeaderGlowEnabled || WindowBorderPulseEnabled || AnimatedBackgroundEnabled;
            }
        }

        /// <summary>
        /// Clears the 22 per-effect flags. It leaves AnimatedBackgroundEnabled,
        /// ParticleImageEnabled, LowFxMode, MasterEnabled, presets, paths and renderer settings as
        /// they were, so AnyFeatureEnabled stays true if the animated background is on.
        /// </summary>
        internal void DisableAllFeatures()
        {
            MouseMagicEnabled = false; SettingsWindowFxEnabled = false; ReaperPulseEnabled = false; ScanLineEnabled = false; EnergySweepEnabled = false; EmberWindEnabled = false; MainShineEnabled = false; FrameGlowEnabled = false;
            GhostParticlesEnabled = false; FloatingSparksEnabled = false; CursorTrailEnabled = false; ClickBurstEnabled = false;
            CursorGlowEnabled = false; ButtonGlowEnabled = false; ButtonSweepEnabled = false; HeaderGlowEnabled = false;
            WindowBorderPulseEnabled = false; PanelIdleGlowEnabled = false; AnimateHeadersEnabled = false; AnimateButtonsEnabled = false;
            AnimateStatusEnabled = false; AnimateNotificationsEnabled = false;
        }
    }
}

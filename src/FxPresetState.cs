/*
 * Holds one flat set of effect switches as public settable properties with no logic or checks, so
 * every switch starts false and the preset name starts null.
 */
namespace ObneBex
{
    /// <summary>
    /// One set of decorative effect switches, as FxManager builds it from a preset and copies it
    /// into its shared fields.
    /// </summary>
    public sealed class FxPresetState
    {
        public bool FxEnabled { get; set; }
        public bool LowFxMode { get; set; }
        /// <summary>
        /// Nothing here trims or checks the name.
        /// </summary>
        public string PresetName { get; set; }

        /// <summary>
        /// Each switch is independent here, so any combination can be stored, whatever FxEnabled or
        /// LowFxMode hold.
        /// </summary>
        public bool EmbersEnabled { get; set; }
        public bool GhostParticlesEnabled { get; set; }
        public bool PanelSweepEnabled { get; set; }
        public bool ScanlinesEnabled { get; set; }
        public bool FloatingSparksEnabled { get; set; }
        public bool CursorTrailEnabled { get; set; }
        public bool ClickBurstEnabled { get; set; }
        public bool CursorGlowEnabled { get; set; }
        public bool ButtonGlowEnabled { get; set; }
        public bool ButtonSweepEnabled { get; set; }
        public bool HeaderGlowEnabled { get; set; }
        public bool WindowBorderPulseEnabled { get; set; }
        public bool PanelIdleGlowEnabled { get; set; }
        public bool AnimateHeadersEnabled { get; set; }
        public bool AnimateButtonsEnabled { get; set; }
        public bool AnimateStatusEnabled { get; set; }
        public bool AnimateNotificationsEnabled { get; set; }
    }
}

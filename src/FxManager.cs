/*
 * Holds process-wide visual-effect settings in static fields and turns preset names into sets of
 * effect flags. A preset name is first normalized to one of five canonical names.
 * ApplyPresetToState then clears every effect flag on an FxPresetState and switches on that
 * preset's own set, and SyncSharedFromState copies the result into the Shared* fields.
 * NotifySharedFxChanged bumps a version counter and raises an event so listeners can re-read the
 * shared fields; the methods here do not call it, so callers must call it after changing those
 * fields. Premium presets are gated by the account tier stored through SetFeatureTier.
 */
using System;

namespace ObneBex
{
    public static class FxManager
    {
        public const bool DecorativeFxMainWindowOnly = true;

        public const string PresetReaperInferno = "Reaper Inferno";
        public const string PresetCyberNeon = "Cyber Neon";
        public const string PresetPhantomDrift = "Phantom Drift";
        public const string PresetMinimalPro = "Minimal Pro";
        public const string PresetCustom = "Custom";
        /// <summary>
        /// Because the default is Custom, a null or blank preset name resolves to Custom rather
        /// than to one of the styled presets.
        /// </summary>
        public const string DefaultPreset = PresetCustom;
        public static bool SharedFxEnabled = false;
        public static string SharedFxPreset = DefaultPreset;
        public static bool SharedEmbersEnabled = false;
        public static bool SharedGhostParticlesEnabled = false;
        public static bool SharedPanelSweepEnabled = false;
        public static bool SharedScanlinesEnabled = false;
        public static bool SharedFloatingSparksEnabled = false;
        public static bool SharedCursorTrailEnabled = false;
        public static bool SharedClickBurstEnabled = false;
        public static bool SharedCursorGlowEnabled = false;
        public static bool SharedButtonGlowEnabled = false;
        public static bool SharedButtonSweepEnabled = false;
        public static bool SharedHeaderGlowEnabled = false;
        public static bool SharedWindowBorderPulseEnabled = false;
        public static bool SharedPanelIdleGlowEnabled = false;
        public static bool SharedAnimateHeadersEnabled = false;
        public static bool SharedAnimateButtonsEnabled = false;
        public static bool SharedAnimateStatusEnabled = false;
        public static bool SharedAnimateNotificationsEnabled = false;

        /// <summary>
        /// SyncSharedFromState does not copy these multipliers or the SharedPrivate* flags below,
        /// so they keep whatever value a caller last assigned directly.
        /// </summary>
        public static double SharedParticleSpeedMultiplier = 1.0;
        public static double SharedParticleAmountMultiplier = 1.0;
        public static double SharedParticleWindDirection = 0.0;
        public static double SharedParticleOpacityMultiplier = 1.0;
        public static double SharedParticleSizeMultiplier = 1.0;

        public static bool SharedPrivateFxEnabled = false;
        public static bool SharedPrivateShineEnabled = false;
        public static bool SharedPrivateParticlesEnabled = false;
        public static bool SharedPrivateEmbersEnabled = false;
        public static bool SharedPrivateGhostParticlesEnabled = false;
        public static bool SharedPrivateSparksEnabled = false;
        public static bool SharedPrivateCursorTrailEnabled = false;
        public static bool SharedPrivateClickBurstEnabled = false;
        public static bool SharedPrivateCursorGlowEnabled = false;
        public static bool SharedPrivateButtonGlowEnabled = false;
        public static bool SharedPrivateButtonSweepEnabled = false;
        public static bool SharedPrivateHeaderGlowEnabled = false;
        public static bool SharedPrivatePanelIdleGlowEnabled = false;
        public static bool SharedPrivateAnimateButtonsEnabled = false;
        public static bool SharedPrivateAnimateHeadersEnabled = false;
        public static bool SharedPrivateAnimateStatusEnabled = false;
        public static bool SharedPrivateAnimateNotificationsEnabled = false;

        /// <summary>
        /// Readers can cache this value and compare it later to tell whether a notification
        /// happened since they last looked.
        /// </summary>
        public static int SharedFxVersion = 0;

        public static event Action SharedFxChanged;

        /// <summary>
        /// The version is incremented before handlers run, so a handler that reads SharedFxVersion
        /// already sees the new value.
        /// </summary>
        public static void NotifySharedFxChanged()
        {
            SharedFxVersion++;
            // Copying the event to a local before the null check means the delegate cannot turn
            // null between the check and the call if another thread unsubscribes in between.
            Action handler = SharedFxChanged;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Starts at Free, so CanUsePreset rejects the premium presets until SetFeatureTier raises
        /// the tier.
        /// </summary>
        public static AccountFeatureTier CurrentTier { get; private set; } = AccountFeatureTier.Free;

        public static void SetFeatureTier(AccountFeatureTier tier)
        {
            CurrentTier = tier;
        }

        /// <summary>
        /// The name is normalized first, so " reaper inferno " counts as premium, while an unknown
        /// name becomes Custom and is not premium.
        /// </summary>
        public static bool IsPresetPremium(string preset)
        {
            preset = NormalizePreset(preset);
            return string.Equals(preset, PresetReaperInferno, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(preset, PresetPhantomDrift, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-premium presets are allowed on any tier. For example, Cyber Neon returns true on
        /// Free, but Phantom Drift returns true only when the tier is Premium or Developer.
        /// </summary>
        public static bool CanUsePreset(string preset)
        {
            if (!IsPresetPremium(preset))
            {
                return true;
            }
            return CurrentTier == AccountFeatureTier.Premium || CurrentTier == AccountFeatureTier.Developer;
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace and returns the constant's canonical
        /// spelling. For example, "  cyber neon " gives "Cyber Neon", and an unrecognized name such
        /// as "Foo" gives "Custom".
        /// </summary>
        public static string NormalizePreset(string preset)
        {
            if (string.IsNullOrWhiteSpace(preset))
            {
                return DefaultPreset;
            }
            string value = preset.Trim();
            if (string.Equals(value, PresetReaperInferno, StringComparison.OrdinalIgnoreCase)) return PresetReaperInferno;
            if (string.Equals(value, PresetCyberNeon, StringComparison.OrdinalIgnoreCase)) return PresetCyberNeon;
            if (string.Equals(value, PresetPhantomDrift, StringComparison.OrdinalIgnoreCase)) return PresetPhantomDrift;
            if (string.Equals(value, PresetMinimalPro, StringComparison.OrdinalIgnoreCase)) return PresetMinimalPro;
            if (string.Equals(value, PresetCustom, StringComparison.OrdinalIgnoreCase)) return PresetCustom;
            return PresetCustom;
        }

        /// <summary>
        /// Every property that the ultra-low initializer sets is overwritten by ApplyPresetToState,
        /// so the preset alone decides those values. Only other FxPresetState properties keep the
        /// defaults from its constructor.
        /// </summary>
        public static FxPresetState CreatePresetState(string preset)
        {
            FxPresetState state = CreateUltraLowState();
            ApplyPresetToState(state, preset);
            return state;
        }

        /// <summary>
        /// Produces FX on, low-effects mode on, the Minimal Pro name and three glow flags off.
        /// Every other property keeps its FxPresetState default.
        /// </summary>
        public static FxPresetState CreateUltraLowState()
        {
            return new FxPresetState
            {
                FxEnabled = true,
                LowFxMode = true,
                PresetName = PresetMinimalPro,
                ButtonGlowEnabled = false,
                HeaderGlowEnabled = false,
                PanelIdleGlowEnabled = false
            };
        }

        /// <summary>
        /// A null state is ignored without error. Otherwise FX is forced on, low-effects mode is
        /// reset to off, and the normalized name is stored before the preset-specific flags are
        /// chosen.
        /// </summary>
        public static void ApplyPresetToState(FxPresetState state, string preset)
        {
            if (state == null) return;
            string presetName = NormalizePreset(preset);
            state.FxEnabled = true;
            state.LowFxMode = false;
            state.PresetName = presetName;

            // All effect flags are cleared first so that switching presets never carries over
            // flags from the previous preset; each branch below only turns flags on.
            state.EmbersEnabled = false;
            state.GhostParticlesEnabled = false;
            state.PanelSweepEnabled = false;
            state.ScanlinesEnabled = false;
            state.FloatingSparksEnabled = false;
            state.CursorTrailEnabled = false;
            state.ClickBurstEnabled = false;
            state.CursorGlowEnabled = false;
            state.ButtonGlowEnabled = false;
            state.ButtonSweepEnabled = false;
            state.HeaderGlowEnabled = false;
            state.WindowBorderPulseEnabled = false;
            state.PanelIdleGlowEnabled = false;
            state.AnimateHeadersEnabled = false;
            state.AnimateButtonsEnabled = false;
            state.AnimateStatusEnabled = false;
            state.AnimateNotificationsEnabled = false;

            // Minimal Pro differs from the cleared baseline only by turning low-effects mode back
            // on, with every effect left off.
            if (string.Equals(presetName, PresetMinimalPro, StringComparison.OrdinalIgnoreCase))
            {
                state.LowFxMode = true;
                return;
            }

            if (string.Equals(presetName, PresetCyberNeon, StringComparison.OrdinalIgnoreCase))
            {
                state.CursorGlowEnabled = true;
                state.CursorTrailEnabled = true;
                state.ButtonGlowEnabled = true;
                state.HeaderGlowEnabled = true;
                state.PanelSweepEnabled = true;
                state.AnimateHeadersEnabled = true;
                state.AnimateStatusEnabled = true;
                return;
            }

            if (string.Equals(presetName, PresetPhantomDrift, StringComparison.OrdinalIgnoreCase))
            {
                state.GhostParticlesEnabled = true;
                state.FloatingSparksEnabled = true;
                state.PanelIdleGlowEnabled = true;
                state.HeaderGlowEnabled = true;
                state.AnimateNotificationsEnabled = true;
                return;
            }

            // Custom, and any name that normalizes to it, matches none of these branches. It
            // therefore ends with every effect flag off and LowFxMode false.
            if (string.Equals(presetName, PresetReaperInferno, StringComparison.OrdinalIgnoreCase))
            {
                state.EmbersEnabled = true;
                state.ButtonGlowEnabled = true;
                state.HeaderGlowEnabled = true;
                state.PanelIdleGlowEnabled = true;
                return;
            }
        }

        /// <summary>
        /// A null state is ignored. Otherwise FxEnabled, the re-normalized preset name and the
        /// seventeen effect flags are copied; LowFxMode has no shared counterpart and is not
        /// copied. SharedFxChanged is not raised here, so the caller must call
        /// NotifySharedFxChanged afterwards.
        /// </summary>
        public static void SyncSharedFromState(FxPresetState state)
        {
            if (state == null) return;
            SharedFxEnabled = state.FxEnabled;
            SharedFxPreset = NormalizePreset(state.PresetName);
            SharedEmbersEnabled = state.EmbersEnabled;
            SharedGhostParticlesEnabled = state.GhostParticlesEnabled;
            SharedPanelSweepEnabled = state.PanelSweepEnabled;
            SharedScanlinesEnabled = state.ScanlinesEnabled;
            SharedFloatingSparksEnabled = state.FloatingSparksEnabled;
            SharedCursorTrailEnabled = state.CursorTrailEnabled;
            SharedClickBurstEnabled = state.ClickBurstEnabled;
            SharedCursorGlowEnabled = state.CursorGlowEnabled;
            SharedButtonGlowEnabled = state.ButtonGlowEnabled;
            SharedButtonSweepEnabled = state.ButtonSweepEnabled;
            SharedHeaderGlowEnabled = state.HeaderGlowEnabled;
            SharedWindowBorderPulseEnabled = state.WindowBorderPulseEnabled;
            SharedPanelIdleGlowEnabled = state.PanelIdleGlowEnabled;
            SharedAnimateHeadersEnabled = state.AnimateHeadersEnabled;
            SharedAnimateButtonsEnabled = state.AnimateButtonsEnabled;
            SharedAnimateStatusEnabled = state.AnimateStatusEnabled;
            SharedAnimateNotificationsEnabled = state.AnimateNotificationsEnabled;
        }

        /// <summary>
        /// Both this method and ApplyFxControlPanelState only re-normalize the shared preset name,
        /// for example turning "phantom drift" into "Phantom Drift" and an empty value into
        /// "Custom".
        /// </summary>
        public static void ApplyFxPresetDefaults()
        {
            SharedFxPreset = NormalizePreset(SharedFxPreset);
        }

        public static void ApplyFxControlPanelState()
        {
            SharedFxPreset = NormalizePreset(SharedFxPreset);
        }

        /// <summary>
        /// The only rule applied is that a disabled master switch forces lowFxMode off.
        /// fxMasterEnabled itself is never changed, and when it is true both values are left as
        /// passed in.
        /// </summary>
        public static void ApplyLegacyCompatibility(ref bool fxMasterEnabled, ref bool lowFxMode)
        {
            if (!fxMasterEnabled)
            {
                lowFxMode = false;
            }
        }
    }
}

/*
 * Exercises the visual-effects settings without drawing anything: preset states built and switched
 * through FxManager, the account-tier gate on presets, the manual-override rules of
 * FxStateService, and the copy made by MainFxRenderConfiguration.Clone. FxManager's feature tier
 * is static, process-wide state, so the tier test puts back whatever tier it found, keeping the
 * other tests independent of the order they run in.
 */
using ObneBex.Services;
using Xunit;

namespace ObneBex.Tests
{
    public class FxEngineTests
    {
        [Fact]
        public void PresetStatesTurnOnOnlyTheirOwnLayers()
        {
            // The name arrives padded and in lower case, yet it resolves to the
            // PresetReaperInferno constant.
            FxPresetState inferno = FxManager.CreatePresetState(" reaper inferno ");
            Assert.Equal(FxManager.PresetReaperInferno, inferno.PresetName);
            Assert.True(inferno.FxEnabled);
            Assert.False(inferno.LowFxMode);
            Assert.True(inferno.EmbersEnabled);
            Assert.False(inferno.GhostParticlesEnabled);

            // Switching presets clears the switches of the earlier one.
            FxManager.ApplyPresetToState(inferno, "Phantom Drift");
            // Embers were on under Reaper Inferno, so their being off now shows that the old
            // preset's layers are reset rather than merged with the new preset's.
            Assert.False(inferno.EmbersEnabled);
            Assert.True(inferno.GhostParticlesEnabled);
            Assert.True(inferno.FloatingSparksEnabled);

            FxPresetState minimal = FxManager.CreatePresetState("Minimal Pro");
            Assert.True(minimal.LowFxMode);
            Assert.False(minimal.HeaderGlowEnabled);
            Assert.False(minimal.CursorTrailEnabled);

            // An unknown name maps to the custom preset, while a blank name maps to the default
            // preset, so these two cases are kept apart.
            Assert.Equal(FxManager.PresetCustom, FxManager.NormalizePreset("no such preset"));
            Assert.Equal(FxManager.DefaultPreset, FxManager.NormalizePreset("  "));
        }

        [Fact]
        public void FreeTierIsRefusedPremiumPresets()
        {
            AccountFeatureTier previous = FxManager.CurrentTier;
            try
            {
                // The Free tier refuses Reaper Inferno but still allows Cyber Neon, so the gate
                // works per preset rather than all or nothing.
                FxManager.SetFeatureTier(AccountFeatureTier.Free);
                Assert.False(FxManager.CanUsePreset("Reaper Inferno"));
                Assert.True(FxManager.CanUsePreset("Cyber Neon"));

                FxManager.SetFeatureTier(AccountFeatureTier.Premium);
                Assert.True(FxManager.CanUsePreset("Reaper Inferno"));
            }
            finally
            {
                // Restoring the captured tier, even when an assertion throws, keeps later tests
                // from running under Premium.
                FxManager.SetFeatureTier(previous);
            }
        }

        [Fact]
        public void ManualCustomProfileBlocksAutomaticLowFx()
        {
            FxStateService service = new FxStateService();
            Assert.Equal(FxProfile.Off, service.Current.Profile);
            Assert.False(service.Current.MasterEnabled);
            // With no manual override, the answer follows the argument: true lets automatic low FX
            // apply and false refuses it.
            Assert.True(service.CanAutomaticLowFxOverride(true));
            Assert.False(service.CanAutomaticLowFxOverride(false));

            FxStateSnapshot custom = service.ApplyProfile(FxProfile.Custom, true, false, "user");
            Assert.True(custom.ManualOverride);
            Assert.True(custom.MasterEnabled);
            Assert.False(service.CanAutomaticLowFxOverride(true));

            // An automatic change keeps the user's override.
            service.ApplyProfile(FxProfile.UltraLow, true, true, "auto");
            Assert.True(service.Current.ManualOverride);

            // A null reason still leaves a reason behind: the service fills in its own text, which
            // is checked two lines below.
            service.ClearManualOverride(null);
            Assert.True(service.CanAutomaticLowFxOverride(true));
            Assert.Equal("Automatic FX mode restored", service.Current.ChangeReason);

            // Choosing Full as the user drops the override, so the override comes with Custom and
            // not with every user choice.
            service.ApplyProfile(FxProfile.Full, true, false, "user");
            Assert.False(service.Current.ManualOverride);
        }

        [Fact]
        public void RenderConfigurationCloneCopiesLayers()
        {
            MainFxRenderConfiguration source = new MainFxRenderConfiguration
            {
                QualityMode = MainFxQualityMode.Cinematic,
                TargetFrameRate = 120,
                CustomParticleLayers = new[] { new CustomParticleLayerConfiguration { LayerId = 66, AmountLimit = 40 }, null }
            };

            MainFxRenderConfiguration copy = source.Clone();
            // The source must still read 40 afterwards, which proves Clone makes new layer objects
            // instead of sharing the elements; the null entry comes across as null.
            copy.CustomParticleLayers[0].AmountLimit = 150;

            Assert.Equal(MainFxQualityMode.Cinematic, copy.QualityMode);
            Assert.Equal(120, copy.TargetFrameRate);
            Assert.Equal(2, copy.CustomParticleLayers.Length);
            Assert.Null(copy.CustomParticleLayers[1]);
            Assert.Equal(40, source.CustomParticleLayers[0].AmountLimit);
            Assert.Equal(66, copy.CustomParticleLayers[0].LayerId);
        }
    }
}

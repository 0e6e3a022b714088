/*
 * Plain data carriers for the main-window effects renderer: a configuration snapshot, per-layer
 * custom particle settings and a set of render statistics. None of the properties are validated
 * here, so ranges, mode strings and hex tints are stored exactly as assigned.
 * MainFxRenderConfiguration.Clone copies the layer array and each layer in it, so a clone's layers
 * can be edited without touching the original's.
 */
namespace ObneBex
{
    /// <summary>
    /// Describes one custom particle layer. Modes, shape and tints are kept as raw strings and are
    /// not parsed by this class.
    /// </summary>
    public sealed class CustomParticleLayerConfiguration
    {
        public int LayerId { get; set; }
        public bool Enabled { get; set; }
        public string FlowMode { get; set; }
        public string DriftMode { get; set; }
        public string SpawnPattern { get; set; }
        public string Shape { get; set; }
        public string ColorMode { get; set; }
        public string FadeMode { get; set; }
        public double WindStrength { get; set; }
        public double GravityStrength { get; set; }
        public double TurbulenceStrength { get; set; }
        public double SpinRate { get; set; }
        public double SpeedVariation { get; set; }
        public double SizeVariation { get; set; }
        public double LifetimeMultiplier { get; set; }
        public int AmountLimit { get; set; }
        public double DensityMultiplier { get; set; }
        public double SpeedMultiplier { get; set; }
        public double OpacityMultiplier { get; set; }
        public double SizeMultiplier { get; set; }
        public string TintHex { get; set; }
        public string SecondaryTintHex { get; set; }
        public bool ImageEnabled { get; set; }
        public string ImagePath { get; set; }

        /// <summary>
        /// A shallow copy is enough here because every property is either a value type or an
        /// immutable string, so the copy shares no mutable state with the source.
        /// </summary>
        public CustomParticleLayerConfiguration Clone()
        {
            return (CustomParticleLayerConfiguration)MemberwiseClone();
        }
    }

    public sealed class MainFxRenderConfiguration
    {
        public bool Enabled { get; set; }
        public MainFxRenderLayer Layer { get; set; }
        public MainFxQualityMode QualityMode { get; set; }
        public bool AdaptiveQualityEnabled { get; set; }
        public int TargetFrameRate { get; set; }
        public bool EmbersEnabled { get; set; }
        public bool GhostParticlesEnabled { get; set; }
        public bool FloatingSparksEnabled { get; set; }
        public bool MainShineEnabled { get; set; }
        public bool ScanLineEnabled { get; set; }
        public bool EnergySweepEnabled { get; set; }
        public bool CursorTrailEnabled { get; set; }
        public bool ClickBurstEnabled { get; set; }
        public bool CursorGlowEnabled { get; set; }
        public double ParticleSpeedMultiplier { get; set; }
        public double ParticleAmountMultiplier { get; set; }
        public double ParticleWindDirection { get; set; }
        public double ParticleOpacityMultiplier { get; set; }
        public double ParticleSizeMultiplier { get; set; }
        public bool ParticleImageEnabled { get; set; }
        public string ParticleImagePath { get; set; }
        public bool CustomParticleSystemEnabled { get; set; }
        public string CustomParticleFlowMode { get; set; }
        public string CustomParticleDriftMode { get; set; }
        public double CustomParticleWindStrength { get; set; }
        public int CustomParticleAmountLimit { get; set; }
        public double CustomParticleDensityMultiplier { get; set; }
        public double CustomParticleSpeedMultiplier { get; set; }
        public double CustomParticleOpacityMultiplier { get; set; }
        public double CustomParticleSizeMultiplier { get; set; }
        public string CustomParticleTintHex { get; set; }
        public bool CustomParticleImageEnabled { get; set; }
        public string CustomParticleImagePath { get; set; }
        /// <summary>
        /// The array may be null and may contain null entries; Clone keeps both cases as they are.
        /// </summary>
        public CustomParticleLayerConfiguration[] CustomParticleLayers { get; set; }
        public bool AnimatedBackgroundEnabled { get; set; }
        public string BackgroundScenePreset { get; set; }
        public string BackgroundImagePath { get; set; }

        /// <summary>
        /// MemberwiseClone alone would leave the clone sharing the same layer array as the
        /// original. The code therefore allocates a new array of the same length and clones each
        /// non-null entry. For example, three layers with a null in the middle yield a new
        /// three-element array holding two fresh layer copies and a null in the middle.
        /// </summary>
        public MainFxRenderConfiguration Clone()
        {
            MainFxRenderConfiguration clone = (MainFxRenderConfiguration)MemberwiseClone();
            if (CustomParticleLayers != null)
            {
                clone.CustomParticleLayers = new CustomParticleLayerConfiguration[CustomParticleLayers.Length];
                for (int i = 0; i < CustomParticleLayers.Length; i++)
                {
                    clone.CustomParticleLayers[i] = CustomParticleLayers[i] == null ? null : CustomParticleLayers[i].Clone();
                }
            }

            return clone;
        }
    }

    /// <summary>
    /// Holds measured renderer figures with no logic of its own. QualityMode is a string here,
    /// unlike the enum used on the configuration.
    /// </summary>
    public sealed class MainFxRenderStats
    {
        public double FramesPerSecond { get; set; }
        public double FrameTimeMilliseconds { get; set; }
        public int ActiveParticles { get; set; }
        public int ParticleBudget { get; set; }
        public double AdaptiveQualityScale { get; set; }
        public int RenderTier { get; set; }
        public string QualityMode { get; set; }
    }
}

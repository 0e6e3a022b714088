/*
 * Draws animated particles and light effects on a WPF element through one DrawingVisual that is
 * redrawn on CompositionTarget.Rendering ticks. Configure sanitizes the settings, reloads images
 * only when a path or tint changes, recomputes the particle budget, and then attaches the
 * per-frame handler or detaches it; the Loaded, Unloaded and IsVisibleChanged handlers also attach
 * or detach it. Each paced tick spawns and moves particles from a fixed pool of 320 reusable
 * objects, redraws, and then feeds the measured frame time and render time into an adaptive
 * quality scale that shrinks or grows the budget. The active counts (total, custom, and per custom
 * layer) stay correct only if every spawn goes through ActivateParticle and every removal goes
 * through DeactivateParticle; ClearParticles is the one place that resets them directly. In
 * background layer mode only a slow ambient scene or a custom image is drawn, and no particle
 * spawns or moves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneBex
{
    /// <summary>
    /// Hit testing and focus are turned off in the constructor, so the surface never receives input
    /// itself. Pointer positions must be pushed in from outside through SetCursorPoint,
    /// EmitCursorTrail and EmitClickBurst.
    /// </summary>
    public sealed class MainFxRenderSurface : FrameworkElement
    {
        /// <summary>
        /// Size of the preallocated pool and the upper clamp on every computed budget, so a budget
        /// can never ask for more particles than there are Particle objects.
        /// </summary>
        private const int AbsoluteParticleCapacity = 320;
        /// <summary>
        /// Custom layer ids must lie in 0..66. Every per-layer array is sized by this value, and
        /// every lookup or spawn rejects ids outside that range.
        /// </summary>
        private const int MaxCustomParticleLayers = 67;
        /// <summary>
        /// Fallback step of one 60 Hz frame. It is used when the rendering timestamp is missing,
        /// repeated, goes backwards or jumps by more than a quarter second. It also seeds the
        /// smoothed frame time.
        /// </summary>
        private const double DefaultFrameSeconds = 1.0 / 60.0;
        /// <summary>
        /// Upper bound of 50 ms on one simulation step, so a long pause cannot move particles far
        /// or pile up spawn debt in a single step.
        /// </summary>
        private const double MaximumSimulationStepSeconds = 0.05;

        /// <summary>
        /// The element's only visual child. Every RenderOpen on it replaces all previously drawn
        /// content, so each frame is drawn from scratch.
        /// </summary>
        private readonly DrawingVisual drawingVisual = new DrawingVisual();
        /// <summary>
        /// Filled once in the constructor. Particles are recycled by toggling Active rather than
        /// allocating a new object per spawn.
        /// </summary>
        private readonly Particle[] particlePool = new Particle[AbsoluteParticleCapacity];
        private readonly Random random = new Random();

        /// <summary>
        /// These brushes are assigned only in the constructor and frozen. Skin colours read from
        /// RczSkinManager are therefore captured once, and later skin changes do not reach them.
        /// </summary>
        private readonly RadialGradientBrush emberBrush;
        private readonly RadialGradientBrush ghostBrush;
        private readonly RadialGradientBrush sparkBrush;
        private readonly RadialGradientBrush cursorBrush;
        private readonly RadialGradientBrush burstBrush;
        private readonly LinearGradientBrush shineBrush;
        private readonly LinearGradientBrush scanLineBrush;
        private readonly LinearGradientBrush energySweepBrush;
        private readonly RadialGradientBrush neonSceneCyanBrush;
        private readonly RadialGradientBrush neonScenePinkBrush;
        private readonly RadialGradientBrush phantomSceneBrush;
        private readonly RadialGradientBrush infernoSceneBrush;
        private readonly SolidColorBrush faintCyanLineBrush;
        /// <summary>
        /// Unit-sized shapes with coordinates within -1..1. DrawParticles scales them by the
        /// particle radius through a per-particle matrix.
        /// </summary>
        private readonly Geometry customDiamondGeometry;
        private readonly Geometry customStarGeometry;
        private readonly Geometry customShardGeometry;
        private readonly Geometry customSparkGeometry;
        private readonly Pen faintCyanLinePen;
        /// <summary>
        /// Starts from the default configuration, whose Enabled is false, so nothing attaches or
        /// draws until Configure receives an enabled configuration.
        /// </summary>
        private MainFxRenderConfiguration configuration = CreateDefaultConfiguration();
        /// <summary>
        /// Fractional spawn debt for each custom layer. It is indexed by LayerId, not by the
        /// layer's position in the configuration array.
        /// </summary>
        private readonly double[] customSpawnAccumulators = new double[MaxCustomParticleLayers];

        /// <summary>
        /// True while the rendering handler is subscribed. It guards against subscribing twice.
        /// </summary>
        private bool renderingAttached;
        /// <summary>
        /// Timestamp of the last measured tick. Zero means there is no previous tick, so the next
        /// delta falls back to the default frame.
        /// </summary>
        private TimeSpan lastRenderingTime;
        /// <summary>
        /// Real time gathered across ticks that were skipped by pacing. It is simulated in one step
        /// when a frame is finally produced.
        /// </summary>
        private double pendingFrameSeconds;
        /// <summary>
        /// Pacing accumulator compared with the minimum frame interval. Its leftover is kept, so
        /// rendered frames average out to the target rate.
        /// </summary>
        private double framePacingSeconds;
        /// <summary>
        /// Kept between 0.35 and 1.0. It multiplies the ambient and custom spawn rates, the click
        /// burst size and the particle budget.
        /// </summary>
        private double adaptiveQualityScale = 1.0;
        private double elapsedSeconds;
        /// <summary>
        /// Fractional ambient spawn debt. Each whole unit becomes one spawn attempt.
        /// </summary>
        private double spawnAccumulator;
        /// <summary>
        /// Exponential average of the simulated step length, giving each new sample 10% weight. It
        /// drives the measured fps used for quality decisions and stats.
        /// </summary>
        private double smoothedFrameSeconds = DefaultFrameSeconds;
        /// <summary>
        /// Exponential average of the CPU time spent on budget, simulation and drawing, in
        /// milliseconds. Zero means nothing has been measured yet, so the first sample is taken as
        /// is.
        /// </summary>
        private double smoothedRenderWorkMilliseconds;
        /// <summary>
        /// Set once the measured rate reaches 75 fps and never reset in this class. It makes
        /// fps-based pressure checks count for 90 and 120 fps targets.
        /// </summary>
        private bool highRefreshCadenceObserved;
        /// <summary>
        /// Time since the last quality evaluation. An evaluation happens once this reaches half a
        /// second.
        /// </summary>
        private double qualityEvaluationSeconds;
        /// <summary>
        /// Time since the adaptive scale last changed. An increase requires at least 1.5 s here.
        /// </summary>
        private double recoverySeconds;
        /// <summary>
        /// Round-robin start for the free-slot search, so reuse is spread across the pool instead
        /// of always scanning from slot zero.
        /// </summary>
        private int nextParticleSearchIndex;
        /// <summary>
        /// Position in the layers array that gets the first chance to spawn on the next frame. It
        /// rotates, so the shared per-frame cap does not always favour the same layer.
        /// </summary>
        private int nextCustomLayerSpawnIndex;
        /// <summary>
        /// Counts active particles of every kind and is compared with currentParticleBudget before
        /// any spawn.
        /// </summary>
        private int activeParticleCount;
        private int activeCustomParticleCount;
        /// <summary>
        /// Live custom particles per LayerId. Spawning compares it with that layer's effective
        /// limit, and Trim uses it to find layers over their limit.
        /// </summary>
        private readonly int[] activeCustomParticleCounts = new int[MaxCustomParticleLayers];
        /// <summary>
        /// Placeholder until Configure or the first tick recomputes the budget.
        /// </summary>
        private int currentParticleBudget = 96;

        /// <summary>
        /// Last pointer position, used by the cursor glow. The glow is drawn only while
        /// cursorPointValid is true, and disabling or Shutdown clears that flag.
        /// </summary>
        private Point cursorPoint;
        private bool cursorPointValid;
        private ImageSource loadedParticleImage;
        /// <summary>
        /// Path that loadedParticleImage came from. It is compared case-insensitively so that an
        /// unchanged path is not decoded again.
        /// </summary>
        private string loadedParticleImagePath = string.Empty;
        /// <summary>
        /// Together with the two tint arrays below, this records what each layer's image and
        /// brushes were built from. These arrays start as null, so the first
        /// EnsureExternalImagesLoaded rebuilds all 67 layers.
        /// </summary>
        private readonly string[] loadedCustomParticleImagePaths = new string[MaxCustomParticleLayers];
        private readonly string[] loadedCustomParticleTintHexes = new string[MaxCustomParticleLayers];
        private readonly string[] loadedCustomParticleSecondaryTintHexes = new string[MaxCustomParticleLayers];
        private readonly ImageSource[] loadedCustomParticleImages = new ImageSource[MaxCustomParticleLayers];
        /// <summary>
        /// Per-layer solid brushes, radial glow brushes and outline pens. The constructor fills
        /// them for every id, and they are replaced when a layer's tints change.
        /// </summary>
        private readonly Brush[] customParticlePrimaryBrushes = new Brush[MaxCustomParticleLayers];
        private readonly Brush[] customParticleSecondaryBrushes = new Brush[MaxCustomParticleLayers];
        private readonly Brush[] customParticleDualGlowBrushes = new Brush[MaxCustomParticleLayers];
        private readonly Pen[] customParticlePrimaryPens = new Pen[MaxCustomParticleLayers];
        private readonly Pen[] customParticleSecondaryPens = new Pen[MaxCustomParticleLayers];
        private ImageSource loadedBackgroundImage;
        private string loadedBackgroundImagePath = string.Empty;
        /// <summary>
        /// Mutated in place by UpdateStats on every produced frame. Callers get a copy through
        /// GetStatsSnapshot.
        /// </summary>
        private MainFxRenderStats lastStats = new MainFxRenderStats();

        private enum ParticleKind
        {
            Ember,
            Ghost,
            Spark,
            Custom,
            CursorTrail,
            ClickBurst
        }

        /// <summary>
        /// Mutable pooled record; Active marks whether a slot is in use. The Custom* and Orbit*
        /// fields, together with gravity, turbulence and rotation, are read only for custom
        /// particles and must be fully rewritten on each spawn, because the object keeps values
        /// from its previous use.
        /// </summary>
        private sealed class Particle
        {
            public bool Active;
            public ParticleKind Kind;
            public double X;
            public double Y;
            public double VX;
            public double VY;
            /// <summary>
            /// Seconds since spawn. The particle is removed once this reaches Lifetime.
            /// </summary>
            public double Age;
            public double Lifetime;
            public double Size;
            public double Opacity;
            /// <summary>
            /// Chosen at spawn time. If the image is missing at draw time, the particle falls back
            /// to a brush.
            /// </summary>
            public bool UseImage;
            /// <summary>
            /// Index into the per-layer arrays. It is read before Active is cleared in
            /// DeactivateParticle so the right layer count is decremented.
            /// </summary>
            public int CustomLayerId;
            /// <summary>
            /// Flow codes from GetCustomParticleFlowCode: 0 rain down, 1 wind left to right, 2 wind
            /// right to left, 3 rise from bottom, 4 float, 5 vortex.
            /// </summary>
            public int CustomFlowCode;
            /// <summary>
            /// Shape codes: 0 soft dot, 1 solid dot, 2 ring, 3 diamond, 4 star, 5 spark, 6 shard.
            /// </summary>
            public int CustomShapeCode;
            /// <summary>
            /// 1 selects the secondary brush and pen. It is set only in random two colour mode,
            /// with a 50% chance per particle.
            /// </summary>
            public int CustomColorVariant;
            /// <summary>
            /// Colour mode codes: 0 solid, 1 dual glow, 2 random two colour.
            /// </summary>
            public int CustomColorModeCode;
            /// <summary>
            /// Fade codes used by CalculateCustomParticleFade: 0 smooth, 1 soft, 2 quick, 3 pulse,
            /// 4 none.
            /// </summary>
            public int CustomFadeCode;
            /// <summary>
            /// Kept in -1..1. UpdateParticles scales it to px/s² (×85 for vortex, ×110 otherwise),
            /// and positive values pull downward.
            /// </summary>
            public double Gravity;
            public double Turbulence;
            public double TurbulencePhase;
            /// <summary>
            /// Rotation is in degrees, as Matrix.Rotate expects. SpinRate is in degrees per second.
            /// </summary>
            public double Rotation;
            public double SpinRate;
            /// <summary>
            /// Used only by vortex flow. The centre drifts with VX/VY, and the position is
            /// recomputed from centre, angle and radius each step.
            /// </summary>
            public double OrbitCenterX;
            public double OrbitCenterY;
            public double OrbitRadius;
            public double OrbitAngle;
            public double OrbitAngularVelocity;
            public double OrbitRadialVelocity;
            /// <summary>
            /// Each particle owns its transform, so a rotated draw only assigns a new Matrix to it
            /// instead of creating a transform object per draw.
            /// </summary>
            public readonly MatrixTransform RenderTransform = new MatrixTransform();
        }

        public MainFxRenderSurface()
        {
            // The surface is purely visual; with hit testing off, the pointer reaches whatever
            // lies beneath it.
            IsHitTestVisible = false;
            Focusable = false;
            SnapsToDevicePixels = false;
            // Low-quality scaling makes drawing resized particle and background images cheaper, at
            // the cost of smoothness.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);

            for (int i = 0; i < particlePool.Length; i++)
            {
                particlePool[i] = new Particle();
            }

            // Each path is parsed and frozen once here. All coordinates lie within -1..1, so
            // scaling by the radius sets the drawn size.
            customDiamondGeometry = CreateNormalizedGeometry("M 0,-1 L 1,0 L 0,1 L -1,0 Z");
            customStarGeometry = CreateNormalizedGeometry("M 0,-1 L 0.224,-0.309 L 0.951,-0.309 L 0.363,0.118 L 0.588,0.809 L 0,0.382 L -0.588,0.809 L -0.363,0.118 L -0.951,-0.309 L -0.224,-0.309 Z");
            customShardGeometry = CreateNormalizedGeometry("M -0.22,-1 L 0.42,-0.45 L 0.18,1 L -0.48,0.40 Z");
            customSparkGeometry = CreateNormalizedGeometry("M -0.12,-1 L 0.14,-0.18 L 0.92,0 L 0.14,0.18 L 0.12,1 L -0.14,0.18 L -0.92,0 L -0.14,-0.18 Z");
            // Gives every possible layer id opaque white and a default secondary tint up front, so
            // the brush and pen arrays are populated before any configuration arrives.
            for (int layerId = 0; layerId < MaxCustomParticleLayers; layerId++)
            {
                UpdateCustomLayerBrushes(layerId, "#FFFFFFFF", "#FFB57CFF");
            }

            // Ember and inferno colours are fixed literals. Most other brushes take their colours
            // from RczSkinManager.
            emberBrush = CreateRadialBrush(
                Color.FromArgb(255, 255, 238, 168),
                Color.FromArgb(205, 255, 102, 22),
                Color.FromArgb(0, 255, 48, 0));
            ghostBrush = CreateRadialBrush(
                Color.FromArgb(210, 244, 238, 255),
                RczSkinManager.AdaptColor(Color.FromArgb(145, 158, 90, 255)),
                RczSkinManager.AdaptColor(Color.FromArgb(0, 158, 90, 255)));
            sparkBrush = CreateRadialBrush(
                Color.FromArgb(255, 215, 255, 255),
                RczSkinManager.AccentPrimaryWithAlpha(230),
                RczSkinManager.AccentPrimaryWithAlpha(0));
            cursorBrush = CreateRadialBrush(
                Color.FromArgb(235, 238, 253, 255),
                RczSkinManager.AccentPrimaryWithAlpha(185),
                RczSkinManager.AccentPrimaryWithAlpha(0));
            burstBrush = CreateRadialBrush(
                Color.FromArgb(255, 255, 242, 252),
                RczSkinManager.AccentSecondaryWithAlpha(210),
                RczSkinManager.AccentSecondaryWithAlpha(0));
            shineBrush = CreateLinearBrush(
                RczSkinManager.AccentPrimaryWithAlpha(0),
                RczSkinManager.AdaptColor(Color.FromArgb(58, 155, 235, 255)),
                RczSkinManager.AccentPrimaryWithAlpha(96),
                RczSkinManager.AccentSecondaryWithAlpha(34),
                RczSkinManager.AccentPrimaryWithAlpha(0));
            scanLineBrush = CreateLinearBrush(
                RczSkinManager.AccentPrimaryWithAlpha(0),
                RczSkinManager.AccentPrimaryWithAlpha(0),
                RczSkinManager.AccentPrimaryWithAlpha(118),
                RczSkinManager.AccentPrimaryWithAlpha(0),
                RczSkinManager.AccentPrimaryWithAlpha(0));
            energySweepBrush = CreateLinearBrush(
                RczSkinManager.AccentPrimaryWithAlpha(0),
                RczSkinManager.AccentPrimaryWithAlpha(0),
                RczSkinManager.AccentPrimaryWithAlpha(105),
                RczSkinManager.AccentSecondaryWithAlpha(72),
                RczSkinManager.AccentSecondaryWithAlpha(0));
            neonSceneCyanBrush = CreateRadialBrush(
                RczSkinManager.AccentPrimaryWithAlpha(42),
                RczSkinManager.AdaptColor(Color.FromArgb(18, 0, 164, 210)),
                RczSkinManager.AdaptColor(Color.FromArgb(0, 0, 80, 120)));
            neonScenePinkBrush = CreateRadialBrush(
                RczSkinManager.AccentSecondaryWithAlpha(34),
                RczSkinManager.AdaptColor(Color.FromArgb(14, 160, 20, 120)),
                RczSkinManager.AdaptColor(Color.FromArgb(0, 90, 10, 70)));
            phantomSceneBrush = CreateRadialBrush(
                RczSkinManager.AdaptColor(Color.FromArgb(34, 188, 128, 255)),
                RczSkinManager.AdaptColor(Color.FromArgb(13, 102, 58, 180)),
                RczSkinManager.AdaptColor(Color.FromArgb(0, 45, 25, 90)));
            infernoSceneBrush = CreateRadialBrush(
                Color.FromArgb(36, 255, 100, 26),
                Color.FromArgb(14, 170, 42, 10),
                Color.FromArgb(0, 80, 18, 2));
            // Shared thin pen for the background grid lines. It is also the fallback outline when
            // a layer's ring pen is null.
            faintCyanLineBrush = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(16));
            FreezeIfPossible(faintCyanLineBrush);
            faintCyanLinePen = new Pen(faintCyanLineBrush, 0.75);
            FreezeIfPossible(faintCyanLinePen);

            // Registers the visual; VisualChildrenCount and GetVisualChild must report it, or WPF
            // will not render it.
            AddVisualChild(drawingVisual);
            // Attaching needs the element to be loaded and visible, so these handlers start and
            // stop the per-frame work with the element's lifetime.
            Loaded += MainFxRenderSurface_Loaded;
            Unloaded += MainFxRenderSurface_Unloaded;
            IsVisibleChanged += MainFxRenderSurface_IsVisibleChanged;
        }

        /// <summary>
        /// Must agree with GetVisualChild: exactly one child, at index 0.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            return drawingVisual;
        }

        /// <summary>
        /// Order matters. Sanitizing comes first so later steps read clamped values, and the budget
        /// is recomputed before trimming because each layer's limit is derived from it. Then either
        /// everything is torn down or rendering is attached and one frame is drawn immediately.
        /// </summary>
        public void Configure(MainFxRenderConfiguration newConfiguration)
        {
            configuration = SanitizeConfiguration(newConfiguration);
            EnsureExternalImagesLoaded();
            // The effective layer limits read currentParticleBudget, so it must be current before
            // TrimCustomParticlesToAmountLimit runs.
            currentParticleBudget = CalculateParticleBudget();
            // Removes excess particles when a layer's limit shrank or the layer was removed or
            // disabled. For example, lowering AmountLimit from 120 to 40 deactivates the surplus
            // in pool order.
            TrimCustomParticlesToAmountLimit();

            // Disabling empties the pool and the drawing, so the last frame does not remain on
            // screen while the handler is detached.
            if (!configuration.Enabled)
            {
                ClearParticles();
                cursorPointValid = false;
                DetachRendering();
                ClearDrawing();
                return;
            }

            AttachRenderingIfNeeded();
            // Draws once right away, so the new settings appear even before the next paced tick.
            RenderCurrentFrame();
        }

        /// <summary>
        /// Returns a fresh copy, so a caller cannot change lastStats. Values describe the last
        /// produced frame and stay at their defaults until one has been produced.
        /// </summary>
        public MainFxRenderStats GetStatsSnapshot()
        {
            return new MainFxRenderStats
            {
                FramesPerSecond = lastStats.FramesPerSecond,
                FrameTimeMilliseconds = lastStats.FrameTimeMilliseconds,
                ActiveParticles = lastStats.ActiveParticles,
                ParticleBudget = lastStats.ParticleBudget,
                AdaptiveQualityScale = lastStats.AdaptiveQualityScale,
                RenderTier = lastStats.RenderTier,
                QualityMode = lastStats.QualityMode
            };
        }

        /// <summary>
        /// Reports the fixed pool size, not the current adaptive budget.
        /// </summary>
        public int ParticleCapacity
        {
            get { return AbsoluteParticleCapacity; }
        }

        /// <summary>
        /// Only records the point for the cursor glow. It spawns nothing and does not check whether
        /// effects are enabled.
        /// </summary>
        public void SetCursorPoint(Point point)
        {
            cursorPoint = point;
            cursorPointValid = true;
        }

        /// <summary>
        /// Works only in enabled foreground mode with cursor trails on. Unlike click bursts, the
        /// count is not scaled by adaptive quality, but each spawn still checks the budget, so
        /// fewer particles may appear.
        /// </summary>
        public void EmitCursorTrail(Point point)
        {
            if (!configuration.Enabled ||
                configuration.Layer != MainFxRenderLayer.Foreground ||
                !configuration.CursorTrailEnabled)
            {
                return;
            }

            SetCursorPoint(point);

            // Per-move count: Performance 2, Quality 4, Cinematic 5, and 3 for any other mode,
            // including Balanced.
            int count = 3;
            if (configuration.QualityMode == MainFxQualityMode.Performance)
            {
                count = 2;
            }
            else if (configuration.QualityMode == MainFxQualityMode.Quality)
            {
                count = 4;
            }
            else if (configuration.QualityMode == MainFxQualityMode.Cinematic)
            {
                count = 5;
            }

            for (int i = 0; i < count; i++)
            {
                SpawnCursorTrailParticle(point);
            }
        }

        /// <summary>
        /// Emits a ring of particles at the point, under the same enabled, foreground and feature
        /// checks as the cursor trail.
        /// </summary>
        public void EmitClickBurst(Point point)
        {
            if (!configuration.Enabled ||
                configuration.Layer != MainFxRenderLayer.Foreground ||
                !configuration.ClickBurstEnabled)
            {
                return;
            }

            SetCursorPoint(point);

            // Base count of 14, or 8 for Performance and 20 for Cinematic.
            int count = 14;
            if (configuration.QualityMode == MainFxQualityMode.Performance)
            {
                count = 8;
            }
            else if (configuration.QualityMode == MainFxQualityMode.Cinematic)
            {
                count = 20;
            }

            // Scaled by adaptive quality with a floor of 4. For example, Cinematic at scale 0.35
            // gives round(7.0) = 7, and Performance at 0.35 gives round(2.8) = 3, which is raised
            // to 4.
            count = Math.Max(4, (int)Math.Round(count * adaptiveQualityScale));
            for (int i = 0; i < count; i++)
            {
                // Passing index and total spreads the particles evenly around the circle.
                SpawnClickBurstParticle(point, i, count);
            }
        }

        /// <summary>
        /// Counters are reset directly instead of through DeactivateParticle, because every slot
        /// becomes inactive at once. Spawn debt is also zeroed, so re-enabling does not start with
        /// a catch-up burst.
        /// </summary>
        public void ClearParticles()
        {
            for (int i = 0; i < particlePool.Length; i++)
            {
                particlePool[i].Active = false;
            }

            activeParticleCount = 0;
            activeCustomParticleCount = 0;
            Array.Clear(activeCustomParticleCounts, 0, activeCustomParticleCounts.Length);
            spawnAccumulator = 0.0;
            Array.Clear(customSpawnAccumulators, 0, customSpawnAccumulators.Length);
            nextCustomLayerSpawnIndex = 0;
        }

        /// <summary>
        /// Goes through DeactivateParticle so the total and per-layer counts stay correct while
        /// other kinds remain alive.
        /// </summary>
        public void ClearCustomParticles()
        {
            for (int i = 0; i < particlePool.Length; i++)
            {
                Particle particle = particlePool[i];
                if (!particle.Active || particle.Kind != ParticleKind.Custom)
                {
                    continue;
                }

                DeactivateParticle(particle);
            }

            Array.Clear(customSpawnAccumulators, 0, customSpawnAccumulators.Length);
            nextCustomLayerSpawnIndex = 0;
            // Redraws at once only when a frame could actually show. Otherwise the next tick picks
            // up the change.
            if (configuration.Enabled && IsVisible)
            {
                RenderCurrentFrame();
            }
        }

        /// <summary>
        /// Ids outside 0..66 are ignored. Only this layer's debt is reset; the round-robin position
        /// is left unchanged.
        /// </summary>
        public void ClearCustomParticleLayer(int layerId)
        {
            if (layerId < 0 || layerId >= MaxCustomParticleLayers)
            {
                return;
            }

            for (int i = 0; i < particlePool.Length; i++)
            {
                Particle particle = particlePool[i];
                if (!particle.Active || particle.Kind != ParticleKind.Custom || particle.CustomLayerId != layerId)
                {
                    continue;
                }

                DeactivateParticle(particle);
            }

            customSpawnAccumulators[layerId] = 0.0;
            if (configuration.Enabled && IsVisible)
            {
                RenderCurrentFrame();
            }
        }

        /// <summary>
        /// For each layer id, compares the live count with the current effective limit. Missing or
        /// disabled layers get a limit of 0, so all of their particles are removed.
        /// </summary>
        private void TrimCustomParticlesToAmountLimit()
        {
            for (int layerId = 0; layerId < MaxCustomParticleLayers; layerId++)
            {
                CustomParticleLayerConfiguration layer = GetCustomParticleLayerById(layerId);
                int limit = GetEffectiveCustomLayerAmountLimit(layer);
                if (activeCustomParticleCounts[layerId] <= limit)
                {
                    continue;
                }

                // The loop condition re-reads the count after each deactivation, so the scan stops
                // as soon as the layer fits within its limit.
                for (int i = 0; i < particlePool.Length && activeCustomParticleCounts[layerId] > limit; i++)
                {
                    Particle particle = particlePool[i];
                    if (!particle.Active || particle.Kind != ParticleKind.Custom || particle.CustomLayerId != layerId)
                    {
                        continue;
                    }

                    DeactivateParticle(particle);
                }
            }
        }

        /// <summary>
        /// Mirrors the disabled path in Configure but leaves the configuration untouched. If that
        /// configuration is still enabled, a later Loaded or visibility change attaches rendering
        /// again.
        /// </summary>
        public void Shutdown()
        {
            ClearParticles();
            cursorPointValid = false;
            DetachRendering();
            ClearDrawing();
        }

        private void MainFxRenderSurface_Loaded(object sender, RoutedEventArgs e)
        {
            AttachRenderingIfNeeded();
        }

        private void MainFxRenderSurface_Unloaded(object sender, RoutedEventArgs e)
        {
            DetachRendering();
        }

        private void MainFxRenderSurface_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                AttachRenderingIfNeeded();
                return;
            }

            DetachRendering();
        }

        /// <summary>
        /// Idempotent. It attaches only when enabled, loaded and visible, and resets timing so the
        /// first tick after attaching uses the default frame instead of the whole time spent
        /// detached.
        /// </summary>
        private void AttachRenderingIfNeeded()
        {
            if (renderingAttached)
            {
                return;
            }

            if (!configuration.Enabled || !IsLoaded || !IsVisible)
            {
                return;
            }

            // CompositionTarget.Rendering is a static event, so while subscribed it holds a
            // reference to this instance. Detaching releases that reference.
            CompositionTarget.Rendering += CompositionTarget_Rendering;
            renderingAttached = true;
            lastRenderingTime = TimeSpan.Zero;
            pendingFrameSeconds = 0.0;
            framePacingSeconds = 0.0;
        }

        /// <summary>
        /// Safe to call repeatedly; it resets the same timing state as attaching.
        /// </summary>
        private void DetachRendering()
        {
            if (!renderingAttached)
            {
                return;
            }

            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            renderingAttached = false;
            lastRenderingTime = TimeSpan.Zero;
            pendingFrameSeconds = 0.0;
            framePacingSeconds = 0.0;
        }

        /// <summary>
        /// Per-tick pipeline: bail out if nothing can show, measure the delta, pace to the target
        /// rate, simulate a bounded step, redraw, time the work, adapt quality, and refresh stats.
        /// Exceptions are logged and swallowed, so the next tick simply tries again.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            try
            {
                // These early returns happen before lastRenderingTime is updated. After a skipped
                // stretch, the next delta is usually over 0.25 s and becomes the default frame.
                if (!configuration.Enabled || !IsVisible || ActualWidth <= 1.0 || ActualHeight <= 1.0)
                {
                    return;
                }

                // With no owning window these checks are skipped and rendering continues.
                Window owner = Window.GetWindow(this);
                if (owner != null && (!owner.IsVisible || owner.WindowState == WindowState.Minimized))
                {
                    return;
                }

                // A non-topmost overlay is necessarily obscured when the RCZ chat
                // window is not its foreground activation owner.
                if (owner != null && !owner.IsActive && IsRczApplicationForeground(owner))
                {
                    return;
                }

                double frameSeconds;
                // When the arguments are not RenderingEventArgs, the timestamp is zero and the
                // default frame length is used.
                RenderingEventArgs renderingArgs = e as RenderingEventArgs;
                TimeSpan renderingTime = renderingArgs == null ? TimeSpan.Zero : renderingArgs.RenderingTime;

                // For example, a previous timestamp of 10.000 s and a current one of 10.011 s give
                // 0.011 s. An equal or earlier timestamp falls back to 1/60 s.
                if (lastRenderingTime == TimeSpan.Zero || renderingTime <= lastRenderingTime)
                {
                    frameSeconds = DefaultFrameSeconds;
                }
                else
                {
                    frameSeconds = (renderingTime - lastRenderingTime).TotalSeconds;
                }

                lastRenderingTime = renderingTime;
                // Deltas above 250 ms are treated as one default frame rather than as a large
                // jump.
                if (frameSeconds <= 0.0 || frameSeconds > 0.25)
                {
                    frameSeconds = DefaultFrameSeconds;
                }

                // Rounds up to 30, 60, 90 or 120.
                int requestedTargetFps = NormalizeTargetFrameRate(configuration.TargetFrameRate);
                int targetFps = requestedTargetFps;
                bool applicationForeground = IsRczApplicationForeground(owner);
                // When no application window is active, output is capped at 20 fps. The requested
                // target is still used for comparison later in this tick.
                if (!applicationForeground)
                {
                    targetFps = Math.Min(targetFps, 20);
                }

                // For example, a target of 60 gives 16.67 ms, and the background cap of 20 gives
                // 50 ms.
                double minimumFrameSeconds = 1.0 / Math.Max(15, targetFps);
                pendingFrameSeconds += frameSeconds;
                framePacingSeconds += frameSeconds;

                // The 0.25 ms tolerance lets a tick that arrives slightly early still count. For
                // example, at 120 Hz with a 60 fps target, the first 8.33 ms tick is skipped and
                // the second, at 16.67 ms, renders.
                if (framePacingSeconds + 0.00025 < minimumFrameSeconds)
                {
                    return;
                }

                // One interval is subtracted and the leftover is capped at one interval. For
                // example, at 60 fps a 40 ms backlog becomes 23.3 ms and then 16.67 ms, so at most
                // the next tick renders immediately.
                framePacingSeconds = Math.Max(0.0, framePacingSeconds - minimumFrameSeconds);
                framePacingSeconds = Math.Min(framePacingSeconds, minimumFrameSeconds);

                // Simulate the accumulated time even when the display exposes
                // an uneven cadence, such as a 60 Hz panel running RCZ at 90.
                // Bound the step so suspend/resume cannot produce a particle burst.
                double simulatedFrameSeconds = Math.Min(MaximumSimulationStepSeconds, pendingFrameSeconds);
                // Time beyond the 50 ms step bound is dropped, not carried into later frames.
                pendingFrameSeconds = 0.0;
                // The measurement covers budget, simulation and drawing on this thread, not WPF's
                // later composition of the frame.
                long renderStart = Stopwatch.GetTimestamp();

                // Recalculate capacity on every emitted frame. It is deliberately
                // low-cost and lets quality/max-particle changes become visible at once.
                currentParticleBudget = CalculateParticleBudget();
                // All time-based animation (shine, sweeps, grid, pulses, turbulence) reads this
                // clock. It advances only by simulated time, so animation pauses while ticks are
                // skipped.
                elapsedSeconds += simulatedFrameSeconds;

                // Particles spawn and move only in foreground mode. Background mode draws its
                // scene alone.
                if (configuration.Layer == MainFxRenderLayer.Foreground)
                {
                    UpdateAmbientSpawning(simulatedFrameSeconds);
                    UpdateParticles(simulatedFrameSeconds);
                }

                RenderCurrentFrame();
                // Stopwatch ticks converted to milliseconds.
                double renderMilliseconds = (Stopwatch.GetTimestamp() - renderStart) * 1000.0 / Stopwatch.Frequency;
                // For example, a previous average of 4.0 ms and a new sample of 10.0 ms give 4.0 ×
                // 0.88 + 10.0 × 0.12 = 4.72 ms.
                smoothedRenderWorkMilliseconds = smoothedRenderWorkMilliseconds <= 0.0
                    ? renderMilliseconds
                    : smoothedRenderWorkMilliseconds * 0.88 + renderMilliseconds * 0.12;

                // Receives the target after the background cap, plus the foreground flag that
                // decides whether quality may change at all.
                UpdateFrameQuality(simulatedFrameSeconds, targetFps, applicationForeground, smoothedRenderWorkMilliseconds);
                // Recomputed after the scale may have changed, so the stats and the next spawns
                // see the new budget.
                currentParticleBudget = CalculateParticleBudget();
                UpdateStats(simulatedFrameSeconds);
            }
            catch (Exception ex)
            {
                AppLogger.Error("MainFxRenderSurface rendering failed.", ex);
            }
        }

        /// <summary>
        /// Every half second of foreground time, lowers the adaptive scale by 0.08 (down to 0.35)
        /// under pressure. It raises the scale by 0.035 (up to 1.0) only after 1.5 s with healthy
        /// fps and spare render time.
        /// </summary>
        private void UpdateFrameQuality(
            double frameSeconds,
            int targetFps,
            bool applicationForeground,
            double renderWorkMilliseconds)
        {
            // Guards the averages against an empty step.
            if (frameSeconds <= 0.0)
            {
                return;
            }

            // For example, an average of 16.67 ms and a 33.3 ms step give 15.0 + 3.33 = 18.33 ms,
            // about 54.5 fps.
            smoothedFrameSeconds = smoothedFrameSeconds * 0.90 + frameSeconds * 0.10;

            // With adaptation off, the scale snaps back to 1.0 at once and both timers are
            // cleared.
            if (!configuration.AdaptiveQualityEnabled)
            {
                adaptiveQualityScale = 1.0;
                qualityEvaluationSeconds = 0.0;
                recoverySeconds = 0.0;
                return;
            }

            // Background throttling is not renderer slowness; preserve the user's
            // chosen visual density and resume smoothly when RCZ is foregrounded.
            if (!applicationForeground)
            {
                qualityEvaluationSeconds = 0.0;
                recoverySeconds = 0.0;
                return;
            }

            // Both timers advance only in the foreground, so background time never counts toward
            // an evaluation or a recovery.
            qualityEvaluationSeconds += frameSeconds;
            recoverySeconds += frameSeconds;

            // Measure over half a second rather than reacting every frame. This prevents a single
            // transient frame-time spike from needlessly reducing the entire visual effect pool.
            if (qualityEvaluationSeconds < 0.5)
            {
                return;
            }

            qualityEvaluationSeconds = 0.0;

            // Derived from the smoothed step, which is capped at 50 ms, so this estimate never
            // falls below 20 fps.
            double actualFps = smoothedFrameSeconds <= 0.0 ? targetFps : 1.0 / smoothedFrameSeconds;

            if (actualFps >= 75.0)
            {
                highRefreshCadenceObserved = true;
            }

            // On a high-refresh monitor the selected 90 fps target may intentionally arrive every
            // two frames. Treating a correct 45-55 fps delivery pattern as congestion would widen
            // that cadence to a misleading ~40 fps.
            bool deliveryCadenceIsCredible = targetFps <= 60 || highRefreshCadenceObserved;
            // At a 60 fps target, pressure means below 51.6 fps and healthy means at least 57.6.
            // At 90 or 120 before any 75 fps reading, fps never signals pressure and always counts
            // as healthy, so only render time matters.
            bool fpsIsUnderPressure = deliveryCadenceIsCredible && actualFps < targetFps * 0.86;
            bool fpsIsHealthy = !deliveryCadenceIsCredible || actualFps >= targetFps * 0.96;

            // At a 60 fps target the budget is 16.67 ms: work above 12.0 ms is over budget, and
            // work below 8.0 ms has headroom.
            double frameBudgetMilliseconds = 1000.0 / Math.Max(30, targetFps);
            bool renderWorkIsOverBudget = renderWorkMilliseconds > frameBudgetMilliseconds * 0.72;
            bool renderWorkHasHeadroom = renderWorkMilliseconds < frameBudgetMilliseconds * 0.48;

            // For example, steady 12.5 ms work at 60 fps drops the scale from 1.0 to 0.36 over
            // eight evaluations, and the ninth clamps it to 0.35, in about 4.5 s.
            if (fpsIsUnderPressure || renderWorkIsOverBudget)
            {
                adaptiveQualityScale = Math.Max(0.35, adaptiveQualityScale - 0.08);
                recoverySeconds = 0.0;
            }
            else if (fpsIsHealthy && renderWorkHasHeadroom && recoverySeconds >= 1.5)
            {
                // Recovering from 0.35 to 1.0 needs 19 steps at 1.5 s each, about 28.5 s. A single
                // pressured evaluation restarts the recovery wait.
                adaptiveQualityScale = Math.Min(1.0, adaptiveQualityScale + 0.035);
                recoverySeconds = 0.0;
            }
        }

        /// <summary>
        /// Turns fractional per-second rates into whole spawns, first for the built-in ambient
        /// kinds and then for each enabled custom layer, with separate per-frame caps for each
        /// group.
        /// </summary>
        private void UpdateAmbientSpawning(double deltaSeconds)
        {
            // Per-second base rates: embers 9, ghosts 4, sparks 6. With all three on, amount 1.0
            // and scale 1.0, that is 19 per second, or about 0.32 spawns per 60 fps frame.
            double ambientRate = 0.0;
            if (configuration.EmbersEnabled) ambientRate += 9.0;
            if (configuration.GhostParticlesEnabled) ambientRate += 4.0;
            if (configuration.FloatingSparksEnabled) ambientRate += 6.0;

            if (ambientRate > 0.0)
            {
                // The same range as SanitizeConfiguration, so a sanitized value passes through
                // unchanged.
                double amount = Clamp(configuration.ParticleAmountMultiplier, 0.25, 2.2);
                double rate = ambientRate * amount * adaptiveQualityScale;
                spawnAccumulator += deltaSeconds * rate;

                // At most 8 ambient spawns per frame. Debt left at the cap or at the budget
                // carries over to later frames.
                int maxSpawnsThisFrame = 8;
                while (spawnAccumulator >= 1.0 &&
                       maxSpawnsThisFrame > 0 &&
                       activeParticleCount < currentParticleBudget)
                {
                    spawnAccumulator -= 1.0;
                    maxSpawnsThisFrame--;
                    SpawnAmbientParticle();
                }
            }
            else
            {
                // With no ambient kind enabled, the debt is dropped so re-enabling starts fresh.
                spawnAccumulator = 0.0;
            }

            // With no layers, all custom debt and the rotation are cleared.
            CustomParticleLayerConfiguration[] layers = configuration.CustomParticleLayers;
            if (layers == null || layers.Length == 0)
            {
                Array.Clear(customSpawnAccumulators, 0, customSpawnAccumulators.Length);
                nextCustomLayerSpawnIndex = 0;
                return;
            }

            // A shared cap of 12 custom spawns per frame across all layers.
            int maxCustomSpawnsThisFrame = 12;
            int layerCount = layers.Length;
            // The starting layer rotates by one each frame. With three layers the order is 0,1,2,
            // then 1,2,0, then 2,0,1.
            int firstLayerIndex = nextCustomLayerSpawnIndex % layerCount;
            nextCustomLayerSpawnIndex = (firstLayerIndex + 1) % layerCount;

            for (int layerOffset = 0; layerOffset < layerCount && maxCustomSpawnsThisFrame > 0; layerOffset++)
            {
                int layerIndex = (firstLayerIndex + layerOffset) % layerCount;
                CustomParticleLayerConfiguration layer = layers[layerIndex];
                // Invalid or disabled entries are skipped. The rotation still counts them, since
                // it works on array positions.
                if (layer == null || !layer.Enabled ||
                    layer.LayerId < 0 || layer.LayerId >= MaxCustomParticleLayers)
                {
                    continue;
                }

                int layerId = layer.LayerId;
                // For example, density 2.5 at scale 1.0 gives 12 × 2.5 = 30 spawns per second, or
                // 0.5 per 60 fps frame.
                double layerDensity = Clamp(layer.DensityMultiplier, 0.25, 2.5);
                int effectiveLayerLimit = GetEffectiveCustomLayerAmountLimit(layer);
                if (effectiveLayerLimit <= 0)
                {
                    customSpawnAccumulators[layerId] = 0.0;
                    continue;
                }

                double customRate = 12.0 * layerDensity * adaptiveQualityScale;
                customSpawnAccumulators[layerId] += deltaSeconds * customRate;
                // Each layer gets at most 4 spawns per frame. The loop also stops at the shared
                // cap, the global budget or the layer limit.
                for (int spawnAttempt = 0;
                     customSpawnAccumulators[layerId] >= 1.0 &&
                     spawnAttempt < 4 &&
                     maxCustomSpawnsThisFrame > 0 &&
                     activeParticleCount < currentParticleBudget &&
                     activeCustomParticleCounts[layerId] < effectiveLayerLimit;
                     spawnAttempt++, maxCustomSpawnsThisFrame--)
                {
                    customSpawnAccumulators[layerId] -= 1.0;
                    // The count before the call shows whether SpawnCustomParticle actually
                    // activated a particle, since it returns nothing.
                    int activeBeforeSpawn = activeCustomParticleCounts[layerId];
                    SpawnCustomParticle(layer);
                    // A spawn can be rejected if no particle slot is available.
                    // Carry no backlog in that case to prevent a catch-up burst.
                    if (activeCustomParticleCounts[layerId] <= activeBeforeSpawn)
                    {
                        customSpawnAccumulators[layerId] = Math.Min(customSpawnAccumulators[layerId], 1.0);
                        break;
                    }
                }

                // At the limit, debt is capped at one spawn, so the layer resumes at its normal
                // pace once particles expire.
                if (activeCustomParticleCounts[layerId] >= effectiveLayerLimit)
                {
                    customSpawnAccumulators[layerId] = Math.Min(customSpawnAccumulators[layerId], 1.0);
                }
            }
        }

        /// <summary>
        /// Ages, moves and culls every active particle. A particle that reaches its lifetime is
        /// removed before it moves, and custom particles whose layer has disappeared or been
        /// disabled are removed at once.
        /// </summary>
        private void UpdateParticles(double deltaSeconds)
        {
            double width = Math.Max(1.0, ActualWidth);
            double height = Math.Max(1.0, ActualHeight);
            for (int i = 0; i < particlePool.Length; i++)
            {
                Particle particle = particlePool[i];
                if (!particle.Active)
                {
                    continue;
                }

                // Age is compared with the Lifetime that was fixed at spawn.
                particle.Age += deltaSeconds;
                if (particle.Age >= particle.Lifetime)
                {
                    DeactivateParticle(particle);
                    continue;
                }

                if (particle.Kind == ParticleKind.Custom)
                {
                    CustomParticleLayerConfiguration layer = GetCustomParticleLayerById(particle.CustomLayerId);
                    // The lookup reads the current configuration, so removing or disabling a layer
                    // clears its particles on the next step.
                    if (layer == null || !layer.Enabled)
                    {
                        DeactivateParticle(particle);
                        continue;
                    }

                    // Rotation in degrees per second times the step.
                    particle.Rotation += particle.SpinRate * deltaSeconds;
                    // The % operator keeps the sign, so 365 becomes 5 and -370 becomes -10, which
                    // keeps the value small over long lifetimes.
                    if (particle.Rotation > 360.0 || particle.Rotation < -360.0)
                    {
                        particle.Rotation %= 360.0;
                    }

                    if (particle.CustomFlowCode == 5)
                    {
                        // Vortex particles move as an orbit around their own slowly drifting
                        // centre. Screen-space gravity must be applied to that centre, otherwise
                        // it would be added again by the shared movement code and the subsequent
                        // absolute position assignment would discard the initial impulse.
                        particle.VY += particle.Gravity * 85.0 * deltaSeconds;
                        // The drift velocity moves the orbit centre rather than the particle
                        // itself.
                        particle.OrbitCenterX += particle.VX * deltaSeconds;
                        particle.OrbitCenterY += particle.VY * deltaSeconds;
                        particle.OrbitAngle += particle.OrbitAngularVelocity * deltaSeconds;
                        // The radius can shrink or grow over time but never falls below 8 px.
                        particle.OrbitRadius = Math.Max(8.0, particle.OrbitRadius + particle.OrbitRadialVelocity * deltaSeconds);

                        // Turbulence wobbles the radius instead of adding velocity. For example,
                        // strength 1.0 adds up to ±12 px.
                        double turbulenceRadius = Math.Sin(elapsedSeconds * 2.0 + particle.TurbulencePhase) * particle.Turbulence * 12.0;
                        particle.X = particle.OrbitCenterX + Math.Cos(particle.OrbitAngle) * (particle.OrbitRadius + turbulenceRadius);
                        // The position is assigned outright from centre, angle and radius on every
                        // step.
                        particle.Y = particle.OrbitCenterY + Math.Sin(particle.OrbitAngle) * (particle.OrbitRadius + turbulenceRadius);
                    }
                    else
                    {
                        // For example, gravity 1.0 adds 110 px/s to VY every second, and -1.0
                        // makes particles accelerate upward.
                        particle.VY += particle.Gravity * 110.0 * deltaSeconds;
                        particle.X += particle.VX * deltaSeconds;
                        particle.Y += particle.VY * deltaSeconds;

                        // Sideways wobble whose phase differs per particle. At strength 1.0 it
                        // adds up to 34 px/s on X and 24 px/s on Y.
                        if (particle.Turbulence > 0.001)
                        {
                            double turbulenceTime = elapsedSeconds * 2.2 + particle.TurbulencePhase;
                            particle.X += Math.Sin(turbulenceTime) * particle.Turbulence * 34.0 * deltaSeconds;
                            particle.Y += Math.Cos(turbulenceTime * 0.77) * particle.Turbulence * 24.0 * deltaSeconds;
                        }
                    }
                }
                else
                {
                    // Built-in kinds move in straight lines with no gravity.
                    particle.X += particle.VX * deltaSeconds;
                    particle.Y += particle.VY * deltaSeconds;
                }

                if (particle.Kind == ParticleKind.Ghost)
                {
                    // The phase is offset by the pool index, so ghosts in different slots sway out
                    // of step.
                    particle.X += Math.Sin(elapsedSeconds * 1.7 + i * 0.71) * 7.0 * deltaSeconds;
                }

                // The 180 px margin lets particles spawned just outside an edge travel inward
                // before they would be culled. Custom edge spawns start at most 160 px outside the
                // surface.
                if (particle.X < -180.0 || particle.X > width + 180.0 ||
                    particle.Y < -180.0 || particle.Y > height + 180.0)
                {
                    DeactivateParticle(particle);
                }
            }
        }

        /// <summary>
        /// RenderOpen replaces the previous content even on an early return, so a disabled or
        /// too-small surface ends up with an empty drawing.
        /// </summary>
        private void RenderCurrentFrame()
        {
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                if (!configuration.Enabled || ActualWidth <= 1.0 || ActualHeight <= 1.0)
                {
                    return;
                }

                // Background mode shows only the scene; the sweeps, particles and cursor glow are
                // not drawn.
                if (configuration.Layer == MainFxRenderLayer.Background)
                {
                    DrawBackgroundScene(dc);
                    return;
                }

                // Drawing order sets stacking: the sweeps lie under the particles, and the cursor
                // glow lies on top.
                DrawShineAndSweeps(dc);
                DrawParticles(dc);
                DrawCursorGlow(dc);
            }
        }

        /// <summary>
        /// Draws nothing unless the animated background is on. Presets compare case-insensitively,
        /// and a null preset counts as OFF. NEON ATMOSPHERE has no branch of its own and uses the
        /// default scene at the end.
        /// </summary>
        private void DrawBackgroundScene(DrawingContext drawingContext)
        {
            if (!configuration.AnimatedBackgroundEnabled)
            {
                return;
            }

            double width = Math.Max(1.0, ActualWidth);
            double height = Math.Max(1.0, ActualHeight);
            string scene = configuration.BackgroundScenePreset ?? "OFF";

            // If the custom image failed to load, nothing is drawn rather than falling back to
            // another scene.
            if (string.Equals(scene, "CUSTOM IMAGE", StringComparison.OrdinalIgnoreCase))
            {
                if (loadedBackgroundImage != null)
                {
                    DrawParallaxBackgroundImage(drawingContext, width, height);
                }
                return;
            }

            if (string.Equals(scene, "OFF", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.Equals(scene, "PHANTOM MIST", StringComparison.OrdinalIgnoreCase))
            {
                // The sway cycle lasts 2π / 0.18 ≈ 35 s, shifting the two glows by ±5% and ±4% of
                // the width in opposite directions.
                double sway = Math.Sin(elapsedSeconds * 0.18);
                drawingContext.DrawEllipse(phantomSceneBrush, null,
                    new Point(width * (0.28 + sway * 0.05), height * 0.40),
                    width * 0.42, height * 0.50);
                drawingContext.DrawEllipse(neonSceneCyanBrush, null,
                    new Point(width * (0.76 - sway * 0.04), height * 0.70),
                    width * 0.36, height * 0.44);
                return;
            }

            if (string.Equals(scene, "INFERNO HORIZON", StringComparison.OrdinalIgnoreCase))
            {
                // The heat cycle lasts about 39 s. The wide orange ellipse sits near the bottom
                // edge and the pink one near the upper right.
                double heat = Math.Sin(elapsedSeconds * 0.16);
                drawingContext.DrawEllipse(infernoSceneBrush, null,
                    new Point(width * (0.20 + heat * 0.04), height * 0.92),
                    width * 0.58, height * 0.34);
                drawingContext.DrawEllipse(neonScenePinkBrush, null,
                    new Point(width * 0.82, height * (0.28 - heat * 0.03)),
                    width * 0.30, height * 0.34);
                return;
            }

            // Default neon atmosphere: a very subtle ambient colour plus a restrained
            // perspective grid. Both effects are intentionally faint so chat remains usable.
            double pulse = Math.Sin(elapsedSeconds * 0.20);
            // Pulse and drift use different speeds, so the two glows never move in lockstep.
            double drift = Math.Cos(elapsedSeconds * 0.16);
            drawingContext.DrawEllipse(neonSceneCyanBrush, null,
                new Point(width * (0.18 + pulse * 0.04), height * (0.28 + drift * 0.03)),
                width * 0.40, height * 0.44);
            drawingContext.DrawEllipse(neonScenePinkBrush, null,
                new Point(width * (0.84 + drift * 0.03), height * (0.72 + pulse * 0.04)),
                width * 0.36, height * 0.42);

            // The grid scrolls at 8 px/s and wraps every 48 px, or every 6 s, so the scroll looks
            // continuous.
            double gridOffset = (elapsedSeconds * 8.0) % 48.0;
            // Starting one spacing to the left and ending one spacing past the right edge keeps
            // the slanted lines covering the whole width while they scroll.
            for (double x = -48.0 + gridOffset; x < width + 48.0; x += 48.0)
            {
                // Each line slants right by 0.32 × height. For example, a 500 px tall surface
                // gives a 160 px offset.
                drawingContext.DrawLine(faintCyanLinePen,
                    new Point(x, height),
                    new Point(x + height * 0.32, 0.0));
            }
        }

        /// <summary>
        /// Scales the image to cover the whole surface, centres it, adds a slow zoom of
        /// 1.025..1.045 and a drift of about 1% of the size, and draws it at 16% opacity.
        /// </summary>
        private void DrawParallaxBackgroundImage(DrawingContext drawingContext, double width, double height)
        {
            double sourceWidth = Math.Max(1.0, loadedBackgroundImage.Width);
            double sourceHeight = Math.Max(1.0, loadedBackgroundImage.Height);
            // For example, a 1000×600 surface and a 1920×1080 image give max(0.521, 0.556) =
            // 0.556, so 1067×600 before the zoom.
            double coverScale = Math.Max(width / sourceWidth, height / sourceHeight);
            // The cycle lasts about 52 s. The zoom stays above 1.0, so the drift never exposes the
            // surface edges.
            double ambientScale = 1.035 + Math.Sin(elapsedSeconds * 0.12) * 0.010;
            double imageWidth = sourceWidth * coverScale * ambientScale;
            double imageHeight = sourceHeight * coverScale * ambientScale;
            double driftX = Math.Sin(elapsedSeconds * 0.10) * width * 0.012;
            double driftY = Math.Cos(elapsedSeconds * 0.08) * height * 0.010;
            Rect target = new Rect(
                (width - imageWidth) * 0.5 + driftX,
                (height - imageHeight) * 0.5 + driftY,
                imageWidth,
                imageHeight);

            // A fixed 16% opacity keeps the picture faint under the content.
            drawingContext.PushOpacity(0.16);
            drawingContext.DrawImage(loadedBackgroundImage, target);
            drawingContext.Pop();
        }

        /// <summary>
        /// Draws the three foreground light effects. Each follows its own repeating cycle of
        /// elapsedSeconds and is on screen for only part of that cycle.
        /// </summary>
        private void DrawShineAndSweeps(DrawingContext drawingContext)
        {
            double width = Math.Max(1.0, ActualWidth);
            double height = Math.Max(1.0, ActualHeight);

            if (configuration.MainShineEnabled)
            {
                // Every 8.5 s the shine crosses the surface during the first 2.2 s, from -24% to
                // +124% of the width, with opacity following a sine curve that peaks at 0.20. For
                // example, at 1.1 s it is centred at half the width at full strength.
                double shineCycle = elapsedSeconds % 8.5;
                if (shineCycle < 2.2)
                {
                    double t = shineCycle / 2.2;
                    double x = -width * 0.24 + t * width * 1.48;
                    double opacity = Math.Sin(t * Math.PI) * 0.20;
                    drawingContext.PushOpacity(opacity);
                    drawingContext.DrawRectangle(shineBrush, null,
                        new Rect(x, -height * 0.08, Math.Max(180.0, width * 0.18), height * 1.16));
                    drawingContext.Pop();
                }
            }

            if (configuration.ScanLineEnabled)
            {
                // The scan line runs continuously from 4 px above the top to 4 px below the bottom
                // every 5.8 s and is 2 px tall.
                double scanT = (elapsedSeconds % 5.8) / 5.8;
                double y = -4.0 + scanT * (height + 8.0);
                drawingContext.DrawRectangle(scanLineBrush, null,
                    new Rect(0.0, y, width, 2.0));
            }

            if (configuration.EnergySweepEnabled)
            {
                // Every 7.2 s the sweep crosses during the first 2.0 s, from -35% to +135% of the
                // width, peaking at 0.12 opacity.
                double sweepCycle = elapsedSeconds % 7.2;
                if (sweepCycle < 2.0)
                {
                    double t = sweepCycle / 2.0;
                    double x = -width * 0.35 + t * width * 1.70;
                    double opacity = Math.Sin(t * Math.PI) * 0.12;
                    drawingContext.PushOpacity(opacity);
                    drawingContext.DrawRectangle(energySweepBrush, null,
                        new Rect(x, 0.0, Math.Max(220.0, width * 0.26), height));
                    drawingContext.Pop();
                }
            }
        }

        /// <summary>
        /// Draws each active particle at an opacity built from its own opacity, its fade curve and
        /// a layer or global multiplier. Custom particles use the layer image or a shape; other
        /// kinds use the shared image or a kind-specific radial brush.
        /// </summary>
        private void DrawParticles(DrawingContext drawingContext)
        {
            // This multiplier applies only to built-in kinds. Custom particles use their layer's
            // OpacityMultiplier instead.
            double particleGlobalOpacity = Clamp(configuration.ParticleOpacityMultiplier, 0.25, 1.60);

            for (int i = 0; i < particlePool.Length; i++)
            {
                Particle particle = particlePool[i];
                if (!particle.Active)
                {
                    continue;
                }

                // A zero or negative lifetime counts as fully aged, which fades the particle out
                // instead of dividing by zero.
                double normalizedAge = particle.Lifetime <= 0.0 ? 1.0 : particle.Age / particle.Lifetime;
                CustomParticleLayerConfiguration customLayer = particle.Kind == ParticleKind.Custom
                    ? GetCustomParticleLayerById(particle.CustomLayerId)
                    : null;
                double fade = particle.Kind == ParticleKind.Custom
                    ? CalculateCustomParticleFade(normalizedAge, particle.CustomFadeCode)
                    : CalculateParticleFade(normalizedAge);
                double layerOpacity = particle.Kind == ParticleKind.Custom && customLayer != null
                    ? Clamp(customLayer.OpacityMultiplier, 0.15, 1.50)
                    : particleGlobalOpacity;
                // For example, opacity 0.8, fade 0.5 and layer multiplier 1.5 give 0.6. Anything
                // at 0.001 or below is skipped entirely.
                double opacity = Clamp(particle.Opacity * fade * layerOpacity, 0.0, 1.0);
                if (opacity <= 0.001)
                {
                    continue;
                }

                // The size has a floor of 1 px, and the rectangle is centred on the particle.
                double renderSize = Math.Max(1.0, particle.Size);
                Rect imageRect = new Rect(
                    particle.X - renderSize * 0.5,
                    particle.Y - renderSize * 0.5,
                    renderSize,
                    renderSize);

                if (particle.Kind == ParticleKind.Custom)
                {
                    int layerId = particle.CustomLayerId;
                    // Particles whose layer is gone are skipped here; UpdateParticles removes them
                    // on its next pass.
                    if (layerId < 0 || layerId >= MaxCustomParticleLayers || customLayer == null)
                    {
                        continue;
                    }

                    ImageSource customImage = loadedCustomParticleImages[layerId];
                    // The image is fitted inside a square of renderSize while keeping its aspect.
                    // For example, a 200×100 image at size 30 is drawn at 30×15.
                    if (particle.UseImage && customImage != null)
                    {
                        double pixelWidth = Math.Max(1.0, customImage.Width);
                        double pixelHeight = Math.Max(1.0, customImage.Height);
                        double aspect = pixelWidth / pixelHeight;
                        double drawWidth = renderSize;
                        double drawHeight = renderSize;
                        if (aspect > 1.0)
                        {
                            drawHeight = renderSize / aspect;
                        }
                        else
                        {
                            drawWidth = renderSize * aspect;
                        }

                        drawingContext.PushOpacity(opacity);
                        // Rotation below 0.01° is drawn without a transform.
                        if (Math.Abs(particle.Rotation) > 0.01)
                        {
                            // Rotating first and translating second turns the image about its own
                            // centre, because it is drawn centred on the origin.
                            Matrix imageMatrix = Matrix.Identity;
                            imageMatrix.Rotate(particle.Rotation);
                            imageMatrix.Translate(particle.X, particle.Y);
                            particle.RenderTransform.Matrix = imageMatrix;
                            drawingContext.PushTransform(particle.RenderTransform);
                            drawingContext.DrawImage(customImage, new Rect(-drawWidth * 0.5, -drawHeight * 0.5, drawWidth, drawHeight));
                            drawingContext.Pop();
                        }
                        else
                        {
                            drawingContext.DrawImage(customImage, new Rect(
                                particle.X - drawWidth * 0.5,
                                particle.Y - drawHeight * 0.5,
                                drawWidth,
                                drawHeight));
                        }
                        drawingContext.Pop();
                    }
                    else
                    {
                        // Variant 1 takes the secondary brush and pen. Dual glow mode then
                        // replaces only the fill; the pen still follows the variant.
                        Brush brush = particle.CustomColorVariant == 1
                            ? customParticleSecondaryBrushes[layerId]
                            : customParticlePrimaryBrushes[layerId];
                        Pen outlinePen = particle.CustomColorVariant == 1
                            ? customParticleSecondaryPens[layerId]
                            : customParticlePrimaryPens[layerId];
                        if (particle.CustomColorModeCode == 1)
                        {
                            brush = customParticleDualGlowBrushes[layerId];
                        }

                        // Fallbacks keep drawing working if a layer's brushes or pens were never
                        // built.
                        if (brush == null)
                        {
                            brush = Brushes.White;
                        }

                        if (outlinePen == null)
                        {
                            outlinePen = faintCyanLinePen;
                        }

                        drawingContext.PushOpacity(opacity);
                        double radius = renderSize * 0.5;
                        // Solid dot fills with the brush and ring strokes with the pen. Shapes
                        // 3..6 use the unit geometries. Any other code, including soft dot, fills
                        // with the dual glow brush in dual glow mode and with the chosen brush
                        // otherwise.
                        if (particle.CustomShapeCode == 1)
                        {
                            drawingContext.DrawEllipse(brush, null, new Point(particle.X, particle.Y), radius, radius);
                        }
                        else if (particle.CustomShapeCode == 2)
                        {
                            drawingContext.DrawEllipse(null, outlinePen, new Point(particle.X, particle.Y), radius, radius);
                        }
                        else if (particle.CustomShapeCode >= 3 && particle.CustomShapeCode <= 6)
                        {
                            // Diamond is the default within 3..6 and is replaced for codes 4, 5
                            // and 6.
                            Geometry shapeGeometry = customDiamondGeometry;
                            if (particle.CustomShapeCode == 4) shapeGeometry = customStarGeometry;
                            else if (particle.CustomShapeCode == 5) shapeGeometry = customSparkGeometry;
                            else if (particle.CustomShapeCode == 6) shapeGeometry = customShardGeometry;

                            // The order is scale, then rotate, then translate. For example, at
                            // radius 10 the point (0,-1) becomes (0,-10), is rotated about the
                            // origin, and is then moved to the particle.
                            Matrix shapeMatrix = Matrix.Identity;
                            shapeMatrix.Scale(radius, radius);
                            shapeMatrix.Rotate(particle.Rotation);
                            shapeMatrix.Translate(particle.X, particle.Y);
                            particle.RenderTransform.Matrix = shapeMatrix;
                            drawingContext.PushTransform(particle.RenderTransform);
                            drawingContext.DrawGeometry(brush, null, shapeGeometry);
                            drawingContext.Pop();
                        }
                        else
                        {
                            Brush glowBrush = particle.CustomColorModeCode == 1
                                ? customParticleDualGlowBrushes[layerId]
                                : brush;
                            drawingContext.DrawEllipse(glowBrush, null, new Point(particle.X, particle.Y), radius, radius);
                        }
                        drawingContext.Pop();
                    }
                    continue;
                }

                // Built-in kinds share the single particle image when it is enabled and loaded.
                if (particle.UseImage && loadedParticleImage != null)
                {
                    drawingContext.PushOpacity(opacity);
                    drawingContext.DrawImage(loadedParticleImage, imageRect);
                    drawingContext.Pop();
                    continue;
                }

                // Ember, and any kind not listed below, uses the ember brush.
                Brush fallbackBrush = emberBrush;
                if (particle.Kind == ParticleKind.Ghost)
                {
                    fallbackBrush = ghostBrush;
                }
                else if (particle.Kind == ParticleKind.Spark)
                {
                    fallbackBrush = sparkBrush;
                }
                else if (particle.Kind == ParticleKind.CursorTrail)
                {
                    fallbackBrush = cursorBrush;
                }
                else if (particle.Kind == ParticleKind.ClickBurst)
                {
                    fallbackBrush = burstBrush;
                }

                drawingContext.PushOpacity(opacity);
                double fallbackRadius = renderSize * 0.5;
                drawingContext.DrawEllipse(fallbackBrush, null, new Point(particle.X, particle.Y), fallbackRadius, fallbackRadius);
                drawingContext.Pop();
            }
        }

        /// <summary>
        /// The glow radius is 31 × (0.76..1.00), between about 23.6 and 31 px, with a period of 2π
        /// / 4.2 ≈ 1.5 s. A fixed 5 px core is drawn on top at higher opacity.
        /// </summary>
        private void DrawCursorGlow(DrawingContext drawingContext)
        {
            if (!configuration.CursorGlowEnabled || !cursorPointValid)
            {
                return;
            }

            double pulse = 0.88 + Math.Sin(elapsedSeconds * 4.2) * 0.12;
            double radius = 31.0 * pulse;
            drawingContext.PushOpacity(0.58);
            drawingContext.DrawEllipse(cursorBrush, null, cursorPoint, radius, radius);
            drawingContext.Pop();

            drawingContext.PushOpacity(0.72);
            drawingContext.DrawEllipse(cursorBrush, null, cursorPoint, 5.0, 5.0);
            drawingContext.Pop();
        }

        /// <summary>
        /// Picks a kind, claims a free slot, fills its fields and activates it. If no slot is free,
        /// nothing spawns, although the caller has already used up one unit of debt.
        /// </summary>
        private void SpawnAmbientParticle()
        {
            ParticleKind kind = PickAmbientParticleKind();
            Particle particle = GetAvailableParticle();
            if (particle == null)
            {
                return;
            }

            double width = Math.Max(1.0, ActualWidth);
            double height = Math.Max(1.0, ActualHeight);
            // Same ranges as SanitizeConfiguration.
            double speed = Clamp(configuration.ParticleSpeedMultiplier, 0.25, 2.0);
            double wind = Clamp(configuration.ParticleWindDirection, -1.0, 1.0);
            double size = Clamp(configuration.ParticleSizeMultiplier, 0.5, 2.0);

            particle.Kind = kind;
            particle.Age = 0.0;
            // Decided at spawn time, so toggling the image option affects only new particles.
            particle.UseImage = configuration.ParticleImageEnabled && loadedParticleImage != null;
            particle.Opacity = 0.78;

            // Ghosts start 20..100 px below the bottom edge, rise at 34..76 px/s times speed, and
            // live 3.6..6.6 s.
            if (kind == ParticleKind.Ghost)
            {
                particle.X = random.NextDouble() * width;
                particle.Y = height + 20.0 + random.NextDouble() * 80.0;
                particle.VX = (-12.0 + random.NextDouble() * 24.0 + wind * 28.0) * speed;
                particle.VY = (-34.0 - random.NextDouble() * 42.0) * speed;
                particle.Lifetime = 3.6 + random.NextDouble() * 3.0;
                particle.Size = (10.0 + random.NextDouble() * 18.0) * size;
                particle.Opacity = 0.52;
            }
            else if (kind == ParticleKind.Spark)
            {
                // Sparks appear anywhere on the surface, move in a random direction and live only
                // 1.1..2.5 s.
                particle.X = random.NextDouble() * width;
                particle.Y = random.NextDouble() * height;
                particle.VX = (-34.0 + random.NextDouble() * 68.0 + wind * 34.0) * speed;
                particle.VY = (-34.0 + random.NextDouble() * 68.0) * speed;
                particle.Lifetime = 1.1 + random.NextDouble() * 1.4;
                particle.Size = (3.0 + random.NextDouble() * 5.0) * size;
                particle.Opacity = 0.82;
            }
            else
            {
                // Embers start 30..190 px left of the surface in the lower half of the height
                // (46%..96%), move right at 95..230 px/s plus up to ±55 px/s of wind, and rise
                // slowly.
                particle.X = -30.0 - random.NextDouble() * 160.0;
                particle.Y = height * (0.46 + random.NextDouble() * 0.5);
                particle.VX = (95.0 + random.NextDouble() * 135.0 + wind * 55.0) * speed;
                particle.VY = (-16.0 - random.NextDouble() * 45.0) * speed;
                particle.Lifetime = 2.6 + random.NextDouble() * 2.4;
                particle.Size = (4.0 + random.NextDouble() * 8.0) * size;
                particle.Opacity = 0.76;
            }

            // Activated only after every field is set, so the counters see the final Kind.
            ActivateParticle(particle);
        }

        /// <summary>
        /// Repeats the checks that UpdateAmbientSpawning makes, so a rejected spawn leaves the
        /// layer count unchanged. The caller relies on that unchanged count to stop the layer.
        /// </summary>
        private void SpawnCustomParticle(CustomParticleLayerConfiguration layer)
        {
            if (layer == null || !layer.Enabled ||
                layer.LayerId < 0 || layer.LayerId >= MaxCustomParticleLayers)
            {
                return;
            }

            int layerId = layer.LayerId;
            // Recomputed from the current budget, since the limit depends on the other enabled
            // layers.
            int effectiveLayerLimit = GetEffectiveCustomLayerAmountLimit(layer);
            if (effectiveLayerLimit <= 0 ||
                activeParticleCount >= currentParticleBudget ||
                activeCustomParticleCounts[layerId] >= effectiveLayerLimit)
            {
                return;
            }

            Particle particle = GetAvailableParticle();
            if (particle == null)
            {
                return;
            }

            double width = Math.Max(1.0, ActualWidth);
            double height = Math.Max(1.0, ActualHeight);
            double speed = Clamp(layer.SpeedMultiplier, 0.25, 2.5);
            double speedVariation = Clamp(layer.SpeedVariation, 0.0, 0.9);
            // Speed is varied per particle. For example, speed 1.0 with variation 0.2 gives a
            // factor between 0.8 and 1.2.
            double speedSample = speed * (1.0 + (random.NextDouble() * 2.0 - 1.0) * speedVariation);
            double size = Clamp(layer.SizeMultiplier, 0.35, 2.5);
            double sizeVariation = Clamp(layer.SizeVariation, 0.0, 0.9);
            double wind = Clamp(layer.WindStrength, 0.0, 1.0);
            // Unknown or blank flow strings map to 0, rain down.
            int flowCode = GetCustomParticleFlowCode(layer.FlowMode);

            string driftMode = NormalizeCustomParticleDrift(layer.DriftMode);
            string spawnPattern = NormalizeCustomParticleSpawnPattern(layer.SpawnPattern);
            double driftBias = 0.0;
            // For example, wind strength 0.35 from the left adds 29.75 px/s to the rightward
            // velocity.
            if (driftMode == "WIND FROM LEFT") driftBias = 85.0 * wind;
            else if (driftMode == "WIND FROM RIGHT") driftBias = -85.0 * wind;

            particle.Kind = ParticleKind.Custom;
            particle.CustomLayerId = layerId;
            particle.CustomFlowCode = flowCode;
            particle.CustomShapeCode = GetCustomParticleShapeCode(layer.Shape);
            particle.CustomColorModeCode = GetCustomParticleColorModeCode(layer.ColorMode);
            // Only random two colour mode picks the secondary variant, with even odds.
            particle.CustomColorVariant = particle.CustomColorModeCode == 2 && random.NextDouble() >= 0.5 ? 1 : 0;
            particle.CustomFadeCode = GetCustomParticleFadeCode(layer.FadeMode);
            particle.Age = 0.0;
            // The layer must have its image option on and a loaded image, or the particle is drawn
            // as a shape.
            particle.UseImage = layer.ImageEnabled && loadedCustomParticleImages[layerId] != null;
            particle.Opacity = 0.72 + random.NextDouble() * 0.24;
            // For example, size 1.0 and variation 0.25 give a base of 18..32 px times 0.75..1.25,
            // so 13.5..40 px, with a 2 px floor.
            double variationScale = 1.0 + (random.NextDouble() * 2.0 - 1.0) * sizeVariation;
            particle.Size = Math.Max(2.0, (18.0 + random.NextDouble() * 14.0) * size * variationScale);
            particle.Gravity = Clamp(layer.GravityStrength, -1.0, 1.0);
            particle.Turbulence = Clamp(layer.TurbulenceStrength, 0.0, 1.0);
            particle.TurbulencePhase = random.NextDouble() * Math.PI * 2.0;
            // Rain-down particles start unrotated; every other flow starts at a random angle.
            particle.Rotation = flowCode == 0 ? 0.0 : random.NextDouble() * 360.0;
            double spinRate = Clamp(layer.SpinRate, -360.0, 360.0);
            // The spin is varied to 70%..130% of the layer rate. For example, 90°/s becomes
            // 63..117°/s, and zero stays exactly zero.
            particle.SpinRate = spinRate == 0.0 ? 0.0 : spinRate * (0.7 + random.NextDouble() * 0.6);
            // The orbit fields are reset for every flow, since the pooled object still holds the
            // values from its previous use.
            particle.OrbitCenterX = width * 0.5;
            particle.OrbitCenterY = height * 0.5;
            particle.OrbitRadius = 0.0;
            particle.OrbitAngle = random.NextDouble() * Math.PI * 2.0;
            particle.OrbitAngularVelocity = 0.0;
            particle.OrbitRadialVelocity = 0.0;

            double lifeSeconds = 6.0;
            // Branch priority: vortex flow ignores the spawn pattern, then center burst, then
            // random field (or float flow), and otherwise an edge spawn chosen by the flow.
            if (flowCode == 5)
            {
                particle.OrbitCenterX = width * (0.45 + random.NextDouble() * 0.10);
                particle.OrbitCenterY = height * (0.42 + random.NextDouble() * 0.16);
                // For example, on an 800×600 surface the extra range is 600 × 0.34 = 204, so the
                // radius is 35..239 px.
                particle.OrbitRadius = 35.0 + random.NextDouble() * Math.Max(45.0, Math.Min(width, height) * 0.34);
                particle.OrbitAngle = random.NextDouble() * Math.PI * 2.0;
                // The angular velocity is 0.55..1.9 rad/s times the speed sample, in a random
                // direction.
                particle.OrbitAngularVelocity = (random.NextDouble() >= 0.5 ? 1.0 : -1.0) * (0.55 + random.NextDouble() * 1.35) * speedSample;
                particle.OrbitRadialVelocity = (-4.0 + random.NextDouble() * 8.0) * speedSample;
                // Vortex drift is horizontal only and uses 22% of the wind bias. It starts with no
                // vertical speed; gravity adds that later.
                particle.VX = driftBias * 0.22 * speedSample;
                particle.VY = 0.0;
                particle.X = particle.OrbitCenterX + Math.Cos(particle.OrbitAngle) * particle.OrbitRadius;
                particle.Y = particle.OrbitCenterY + Math.Sin(particle.OrbitAngle) * particle.OrbitRadius;
                lifeSeconds = 7.0 + random.NextDouble() * 7.0;
            }
            else if (spawnPattern == "CENTER BURST")
            {
                // The particle starts within ±28 px of the centre and flies out at 45..150 px/s
                // times the speed sample.
                particle.X = width * 0.5 + (-28.0 + random.NextDouble() * 56.0);
                particle.Y = height * 0.5 + (-28.0 + random.NextDouble() * 56.0);
                double burstAngle = random.NextDouble() * Math.PI * 2.0;
                double burstSpeed = (45.0 + random.NextDouble() * 105.0) * speedSample;
                particle.VX = Math.Cos(burstAngle) * burstSpeed + driftBias * speedSample;
                particle.VY = Math.Sin(burstAngle) * burstSpeed;
                lifeSeconds = 3.0 + random.NextDouble() * 5.0;
            }
            else if (spawnPattern == "RANDOM FIELD" || flowCode == 4)
            {
                // Here the flow sets only the velocity. Rain down falls at 45..120 px/s, and float
                // wanders slowly in both axes.
                particle.X = random.NextDouble() * width;
                particle.Y = random.NextDouble() * height;
                if (flowCode == 1)
                {
                    particle.VX = (55.0 + random.NextDouble() * 85.0 + driftBias) * speedSample;
                    particle.VY = (-18.0 + random.NextDouble() * 36.0) * speedSample;
                }
                else if (flowCode == 2)
                {
                    particle.VX = (-55.0 - random.NextDouble() * 85.0 + driftBias) * speedSample;
                    particle.VY = (-18.0 + random.NextDouble() * 36.0) * speedSample;
                }
                else if (flowCode == 3)
                {
                    particle.VX = (driftBias + (-20.0 + random.NextDouble() * 40.0)) * speedSample;
                    particle.VY = (-45.0 - random.NextDouble() * 70.0) * speedSample;
                }
                else if (flowCode == 4)
                {
                    particle.VX = (driftBias * 0.55 + (-28.0 + random.NextDouble() * 56.0)) * speedSample;
                    particle.VY = (-26.0 + random.NextDouble() * 52.0) * speedSample;
                }
                else
                {
                    particle.VX = (driftBias + (-20.0 + random.NextDouble() * 40.0)) * speedSample;
                    particle.VY = (45.0 + random.NextDouble() * 75.0) * speedSample;
                }
                // Field spawns live 4..9 s before the lifetime multiplier.
                lifeSeconds = 4.0 + random.NextDouble() * 5.0;
            }
            else if (flowCode == 1)
            {
                // The particle enters from 40..160 px left of the surface.
                particle.X = -40.0 - random.NextDouble() * 120.0;
                particle.Y = random.NextDouble() * height;
                particle.VX = (105.0 + random.NextDouble() * 105.0 + driftBias) * speedSample;
                particle.VY = (-14.0 + random.NextDouble() * 28.0) * speedSample;
                // The lifetime is sized to the crossing time. For example, width 800 and VX 150
                // give (1120 / 150) × 1.35 = 10.08 s, clamped to 3..16 s.
                lifeSeconds = Clamp((width + 320.0) / Math.Max(30.0, Math.Abs(particle.VX)) * 1.35, 3.0, 16.0);
            }
            else if (flowCode == 2)
            {
                // Mirror of the left-to-right case, entering from the right.
                particle.X = width + 40.0 + random.NextDouble() * 120.0;
                particle.Y = random.NextDouble() * height;
                particle.VX = (-105.0 - random.NextDouble() * 105.0 + driftBias) * speedSample;
                particle.VY = (-14.0 + random.NextDouble() * 28.0) * speedSample;
                lifeSeconds = Clamp((width + 320.0) / Math.Max(30.0, Math.Abs(particle.VX)) * 1.35, 3.0, 16.0);
            }
            else if (flowCode == 3)
            {
                // The particle starts 30..130 px below the bottom and rises at 70..155 px/s.
                particle.X = random.NextDouble() * width;
                particle.Y = height + 30.0 + random.NextDouble() * 100.0;
                particle.VX = (driftBias + (-16.0 + random.NextDouble() * 32.0)) * speedSample;
                particle.VY = (-70.0 - random.NextDouble() * 85.0) * speedSample;
                // Sized like the horizontal flows but using the height plus 260 px.
                lifeSeconds = Clamp((height + 260.0) / Math.Max(30.0, Math.Abs(particle.VY)) * 1.35, 3.0, 16.0);
            }
            else
            {
                // Rain down starts 30..130 px above the top and falls at 70..170 px/s.
                particle.X = random.NextDouble() * width;
                particle.Y = -30.0 - random.NextDouble() * 100.0;
                particle.VX = driftBias * speedSample;
                particle.VY = (70.0 + random.NextDouble() * 100.0) * speedSample;
                lifeSeconds = Clamp((height + 260.0) / Math.Max(30.0, Math.Abs(particle.VY)) * 1.35, 3.0, 16.0);
            }

            // The layer multiplier (0.4..3.0) is applied last, and the result is clamped to
            // 0.75..32 s. For example, 10.08 s × 3.0 gives 30.24 s.
            particle.Lifetime = Clamp(lifeSeconds * Clamp(layer.LifetimeMultiplier, 0.4, 3.0), 0.75, 32.0);
            ActivateParticle(particle);
        }

        /// <summary>
        /// Each trail particle is jittered ±4 px around the point, drifts upward at 12..38 px/s and
        /// lives 0.48..0.82 s.
        /// </summary>
        private void SpawnCursorTrailParticle(Point point)
        {
            // The budget is checked here as well as in GetAvailableParticle, so a full pool stops
            // the call early.
            if (activeParticleCount >= currentParticleBudget)
            {
                return;
            }

            Particle particle = GetAvailableParticle();
            if (particle == null)
            {
                return;
            }

            double size = Clamp(configuration.ParticleSizeMultiplier, 0.5, 2.0);
            particle.Kind = ParticleKind.CursorTrail;
            particle.X = point.X + (-4.0 + random.NextDouble() * 8.0);
            particle.Y = point.Y + (-4.0 + random.NextDouble() * 8.0);
            particle.VX = -15.0 + random.NextDouble() * 30.0;
            particle.VY = -12.0 - random.NextDouble() * 26.0;
            particle.Age = 0.0;
            particle.Lifetime = 0.48 + random.NextDouble() * 0.34;
            particle.Size = (7.0 + random.NextDouble() * 6.0) * size;
            particle.Opacity = 0.92;
            particle.UseImage = configuration.ParticleImageEnabled && loadedParticleImage != null;
            ActivateParticle(particle);
        }

        /// <summary>
        /// Places one burst particle at an evenly spaced angle. For example, with 8 particles,
        /// index 2 gets π/2 plus up to ±0.14 rad of jitter.
        /// </summary>
        private void SpawnClickBurstParticle(Point point, int index, int total)
        {
            if (activeParticleCount >= currentParticleBudget)
            {
                return;
            }

            Particle particle = GetAvailableParticle();
            if (particle == null)
            {
                return;
            }

            double angle = (Math.PI * 2.0 * index / Math.Max(1, total)) + ((random.NextDouble() - 0.5) * 0.28);
            // Burst particles fly out at 70..190 px/s and live 0.46..0.84 s.
            double speed = 70.0 + random.NextDouble() * 120.0;
            double size = Clamp(configuration.ParticleSizeMultiplier, 0.5, 2.0);

            particle.Kind = ParticleKind.ClickBurst;
            particle.X = point.X;
            particle.Y = point.Y;
            particle.VX = Math.Cos(angle) * speed;
            particle.VY = Math.Sin(angle) * speed;
            particle.Age = 0.0;
            particle.Lifetime = 0.46 + random.NextDouble() * 0.38;
            particle.Size = (4.0 + random.NextDouble() * 6.0) * size;
            particle.Opacity = 0.92;
            particle.UseImage = configuration.ParticleImageEnabled && loadedParticleImage != null;
            ActivateParticle(particle);
        }

        /// <summary>
        /// Chooses evenly among the enabled ambient kinds. With none enabled it returns Ember, but
        /// the spawner is never called then, because the rate is zero.
        /// </summary>
        private ParticleKind PickAmbientParticleKind()
        {
            int enabledCount = 0;
            if (configuration.EmbersEnabled) enabledCount++;
            if (configuration.GhostParticlesEnabled) enabledCount++;
            if (configuration.FloatingSparksEnabled) enabledCount++;

            // With only one kind enabled, that kind is returned directly, without a random roll.
            if (enabledCount <= 1)
            {
                if (configuration.GhostParticlesEnabled) return ParticleKind.Ghost;
                if (configuration.FloatingSparksEnabled) return ParticleKind.Spark;
                return ParticleKind.Ember;
            }

            // The roll is matched against the enabled kinds in order. For example, with embers and
            // sparks on, 0 gives Ember and 1 drops to 0 and, with ghosts off, gives Spark.
            int roll = random.Next(0, enabledCount);
            if (configuration.EmbersEnabled)
            {
                if (roll == 0) return ParticleKind.Ember;
                roll--;
            }

            if (configuration.GhostParticlesEnabled)
            {
                if (roll == 0) return ParticleKind.Ghost;
            }

            return ParticleKind.Spark;
        }

        /// <summary>
        /// Returns a free slot without activating it; the caller must fill the slot and call
        /// ActivateParticle. It returns null when the budget is reached or all 320 slots are
        /// active.
        /// </summary>
        private Particle GetAvailableParticle()
        {
            if (activeParticleCount >= currentParticleBudget)
            {
                return null;
            }

            for (int offset = 0; offset < particlePool.Length; offset++)
            {
                // The search wraps around from the last used position, so recently freed slots are
                // not always picked first.
                int index = (nextParticleSearchIndex + offset) % particlePool.Length;
                Particle candidate = particlePool[index];
                if (candidate.Active)
                {
                    continue;
                }

                nextParticleSearchIndex = (index + 1) % particlePool.Length;
                return candidate;
            }

            return null;
        }

        /// <summary>
        /// Ignores null and already-active particles, so one particle is never counted twice.
        /// </summary>
        private void ActivateParticle(Particle particle)
        {
            if (particle == null || particle.Active)
            {
                return;
            }

            particle.Active = true;
            activeParticleCount++;
            if (particle.Kind == ParticleKind.Custom)
            {
                activeCustomParticleCount++;
                if (particle.CustomLayerId >= 0 && particle.CustomLayerId < MaxCustomParticleLayers)
                {
                    activeCustomParticleCounts[particle.CustomLayerId]++;
                }
            }
        }

        /// <summary>
        /// The kind and layer id are read before Active is cleared, so the correct per-layer count
        /// is decremented. Counts never drop below zero.
        /// </summary>
        private void DeactivateParticle(Particle particle)
        {
            if (particle == null || !particle.Active)
            {
                return;
            }

            bool wasCustom = particle.Kind == ParticleKind.Custom;
            int layerId = particle.CustomLayerId;
            particle.Active = false;
            activeParticleCount = Math.Max(0, activeParticleCount - 1);
            if (wasCustom)
            {
                activeCustomParticleCount = Math.Max(0, activeCustomParticleCount - 1);
                if (layerId >= 0 && layerId < MaxCustomParticleLayers)
                {
                    activeCustomParticleCounts[layerId] = Math.Max(0, activeCustomParticleCounts[layerId] - 1);
                }
            }
        }

        /// <summary>
        /// Budget = quality base × hardware factor × adaptive scale × amount, kept within 24..320.
        /// For example, Balanced at tier 2 with scale 1.0 and amount 1.0 gives 112, and Cinematic
        /// with amount 1.35 gives 324, capped at 320.
        /// </summary>
        private int CalculateParticleBudget()
        {
            int qualityBase;
            if (configuration.QualityMode == MainFxQualityMode.Performance)
            {
                qualityBase = 64;
            }
            else if (configuration.QualityMode == MainFxQualityMode.Quality)
            {
                qualityBase = 176;
            }
            else if (configuration.QualityMode == MainFxQualityMode.Cinematic)
            {
                qualityBase = 240;
            }
            else
            {
                qualityBase = 112;
            }

            // WPF stores the rendering tier in the high word of RenderCapability.Tier, so shifting
            // by 16 yields 0, 1 or 2.
            int renderTier = RenderCapability.Tier >> 16;
            double hardwareScale;
            if (renderTier <= 0)
            {
                hardwareScale = 0.55;
            }
            else if (renderTier == 1)
            {
                hardwareScale = 0.78;
            }
            else
            {
                hardwareScale = 1.0;
            }

            double customLayerScale = GetCustomParticleBudgetScale();
            // Enabled custom layers can only raise the amount, never lower it.
            double selectedAmount = HasEnabledCustomParticleLayers(configuration)
                ? Math.Max(configuration.ParticleAmountMultiplier, customLayerScale)
                : configuration.ParticleAmountMultiplier;
            // The amount is held to 0.7..1.35, so a ParticleAmountMultiplier of 2.2 counts as 1.35
            // here, even though it raises ambient spawn rates up to 2.2.
            double amount = Math.Min(1.35, Math.Max(0.7, selectedAmount));
            // At the low end, Performance (64) at tier 0 (0.55), scale 0.35 and amount 0.7 gives
            // 8.6, which rounds to 9 and is raised to the floor of 24.
            int final = (int)Math.Round(qualityBase * hardwareScale * adaptiveQualityScale * amount);
            return Math.Max(24, Math.Min(AbsoluteParticleCapacity, final));
        }

        /// <summary>
        /// Copies the current measurements into the reused stats object.
        /// </summary>
        private void UpdateStats(double frameSeconds)
        {
            // The smoothed step never exceeds 50 ms, so the reported fps never drops below 20.
            double fps = smoothedFrameSeconds <= 0.0 ? 0.0 : 1.0 / smoothedFrameSeconds;
            lastStats.FramesPerSecond = fps;
            // This reports the smoothed render work time, not the interval between frames.
            lastStats.FrameTimeMilliseconds = smoothedRenderWorkMilliseconds;
            lastStats.ActiveParticles = activeParticleCount;
            lastStats.ParticleBudget = currentParticleBudget;
            lastStats.AdaptiveQualityScale = adaptiveQualityScale;
            lastStats.RenderTier = RenderCapability.Tier >> 16;
            lastStats.QualityMode = configuration.QualityMode.ToString();
        }

        /// <summary>
        /// True when there is no owner, when the owner is active, or when any visible window of the
        /// application is active. It returns false on any exception.
        /// </summary>
        private static bool IsRczApplicationForeground(Window owner)
        {
            try
            {
                // A null owner counts as foreground, so a surface outside a window is never
                // throttled.
                if (owner == null || owner.IsActive)
                {
                    return true;
                }

                Application application = Application.Current;
                if (application == null)
                {
                    return owner.IsActive;
                }

                // Another active window of the same application, such as a dialog, keeps full
                // frame rate and adaptive quality.
                WindowCollection windows = application.Windows;
                for (int i = 0; i < windows.Count; i++)
                {
                    Window candidate = windows[i];
                    if (candidate != null && candidate.IsVisible && candidate.IsActive)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True when any of the three ambient kinds, or any enabled custom layer, would produce
        /// particles.
        /// </summary>
        private bool AnyAmbientParticleEnabled()
        {
            return configuration.EmbersEnabled ||
                   configuration.GhostParticlesEnabled ||
                   configuration.FloatingSparksEnabled ||
                   HasEnabledCustomParticleLayers(configuration);
        }

        private void EnsureExternalImagesLoaded()
        {
            // Resolve, decode, and tint particle images only when the source or tint changes. This prevents
            // decoding the same image again and leaves rendering limited to drawing.
            string requestedParticlePath = configuration.ParticleImageEnabled
                ? configuration.ParticleImagePath ?? string.Empty
                : string.Empty;

            // Changing the path, or turning the option off (which requests an empty path), reloads
            // the image. An empty path loads as null.
            if (!string.Equals(requestedParticlePath, loadedParticleImagePath, StringComparison.OrdinalIgnoreCase))
            {
                loadedParticleImagePath = requestedParticlePath;
                // The shared particle image is decoded at 192 px width.
                loadedParticleImage = LoadImageSource(requestedParticlePath, 192);
            }

            // Covers every possible layer id, not just the configured ones, so a removed layer
            // gets an empty path and default tints.
            for (int layerId = 0; layerId < MaxCustomParticleLayers; layerId++)
            {
                CustomParticleLayerConfiguration layer = GetCustomParticleLayerById(layerId);
                string requestedCustomPath = layer != null && layer.Enabled && layer.ImageEnabled
                    ? layer.ImagePath ?? string.Empty
                    : string.Empty;
                // Normalizing means different spellings of the same colour compare equal and do
                // not trigger a reload.
                string requestedCustomTint = NormalizeColorHex(layer == null ? "#FFFFFFFF" : layer.TintHex);
                string requestedCustomSecondaryTint = NormalizeColorHex(layer == null ? "#FFB57CFF" : layer.SecondaryTintHex);

                // A layer is rebuilt when its path or either tint differs. The image and the
                // brushes are replaced together, even if only a tint changed.
                if (!string.Equals(requestedCustomPath, loadedCustomParticleImagePaths[layerId], StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(requestedCustomTint, loadedCustomParticleTintHexes[layerId], StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(requestedCustomSecondaryTint, loadedCustomParticleSecondaryTintHexes[layerId], StringComparison.OrdinalIgnoreCase))
                {
                    loadedCustomParticleImagePaths[layerId] = requestedCustomPath;
                    loadedCustomParticleTintHexes[layerId] = requestedCustomTint;
                    loadedCustomParticleSecondaryTintHexes[layerId] = requestedCustomSecondaryTint;
                    // An empty or failed path gives a null image. The brushes are still rebuilt,
                    // so shape drawing uses the new tints.
                    loadedCustomParticleImages[layerId] = LoadTintedImageSource(requestedCustomPath, 256, ParseColorHex(requestedCustomTint));
                    UpdateCustomLayerBrushes(layerId, requestedCustomTint, requestedCustomSecondaryTint);
                }
            }

            // The background image is loaded only when the custom image preset is selected.
            string requestedBackgroundPath = string.Equals(
                NormalizeBackgroundScene(configuration.BackgroundScenePreset),
                "CUSTOM IMAGE",
                StringComparison.OrdinalIgnoreCase)
                    ? configuration.BackgroundImagePath ?? string.Empty
                    : string.Empty;
            // The background image is released when the preset changes away from CUSTOM IMAGE,
            // because the requested path becomes empty.
            if (!string.Equals(requestedBackgroundPath, loadedBackgroundImagePath, StringComparison.OrdinalIgnoreCase))
            {
                loadedBackgroundImagePath = requestedBackgroundPath;
                // Background images are decoded at up to 1920 px width.
                loadedBackgroundImage = LoadImageSource(requestedBackgroundPath, 1920);
            }
        }

        /// <summary>
        /// Returns null for blank paths, missing files, empty files, files over 24 MiB, and any
        /// decoding failure; decoding failures are also logged.
        /// </summary>
        private static ImageSource LoadImageSource(string path, int decodePixelWidth)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                FileInfo info = new FileInfo(path);
                // 24 × 1024 × 1024 = 25,165,824 bytes.
                if (info.Length <= 0 || info.Length > 24L * 1024L * 1024L)
                {
                    return null;
                }

                // OnLoad caching reads all pixels during EndInit, so the stream can be disposed
                // when the using block ends and the file is not kept open.
                BitmapImage image = new BitmapImage();
                // Decode from an already-open read-only stream.
                using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    image.BeginInit();
                    // Loading completes inside the using block, before the stream closes.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    // With only the width set, WPF decodes to that width and keeps the image's
                    // aspect ratio.
                    if (decodePixelWidth > 0)
                    {
                        image.DecodePixelWidth = decodePixelWidth;
                    }
                    image.StreamSource = source;
                    image.EndInit();
                }
                // The image is frozen so it is read-only and cheaper to draw repeatedly.
                if (image.CanFreeze)
                {
                    image.Freeze();
                }

                return image;
            }
            catch (Exception ex)
            {
                AppLogger.Error("FX image asset load failed: " + path, ex);
                return null;
            }
        }

        /// <summary>
        /// Multiplies every pixel channel by the tint channel divided by 255. Returns null if
        /// loading fails, and returns the untinted image if tinting itself fails.
        /// </summary>
        private static ImageSource LoadTintedImageSource(string path, int decodePixelWidth, Color tint)
        {
            ImageSource source = LoadImageSource(path, decodePixelWidth);
            BitmapSource bitmap = source as BitmapSource;
            // A load failure (null) or a non-bitmap source ends here.
            if (bitmap == null)
            {
                return null;
            }

            // Pure white keeps the original pixels. Any other tint is baked
            // once, preserving the original alpha mask.
            if (tint.R == 255 && tint.G == 255 && tint.B == 255 && tint.A == 255)
            {
                return source;
            }

            try
            {
                // Converting to 32-bit BGRA gives a fixed byte order of blue, green, red, alpha,
                // so the loop can step four bytes per pixel.
                FormatConvertedBitmap converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                // The stride is the width times 4 bytes, one row of pixels.
                int stride = converted.PixelWidth * 4;
                byte[] pixels = new byte[stride * converted.PixelHeight];
                converted.CopyPixels(pixels, stride, 0);

                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // Integer math: for example, blue 200 with a tint blue of 128 gives 25600 /
                    // 255 = 100.
                    pixels[i] = (byte)(pixels[i] * tint.B / 255);
                    pixels[i + 1] = (byte)(pixels[i + 1] * tint.G / 255);
                    pixels[i + 2] = (byte)(pixels[i + 2] * tint.R / 255);
                    // Alpha is scaled too, so a translucent tint makes the whole image more
                    // transparent.
                    pixels[i + 3] = (byte)(pixels[i + 3] * tint.A / 255);
                }

                // The new bitmap keeps the source DPI, so its drawn size matches the untinted
                // image.
                WriteableBitmap writable = new WriteableBitmap(
                    converted.PixelWidth,
                    converted.PixelHeight,
                    converted.DpiX,
                    converted.DpiY,
                    PixelFormats.Bgra32,
                    null);
                writable.WritePixels(new Int32Rect(0, 0, converted.PixelWidth, converted.PixelHeight), pixels, stride, 0);
                if (writable.CanFreeze)
                {
                    writable.Freeze();
                }
                return writable;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Custom particle tint creation failed.", ex);
                // On failure the untinted image is used, rather than showing no image.
                return source;
            }
        }

        /// <summary>
        /// Trims, upper-cases and maps the value to one of the six flow names. Blank or unknown
        /// values become RAIN DOWN; for example, " vortex " becomes VORTEX.
        /// </summary>
        private static string NormalizeCustomParticleFlow(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value)
                ? "RAIN DOWN"
                : value.Trim().ToUpperInvariant();

            if (normalized == "WIND LEFT TO RIGHT") return "WIND LEFT TO RIGHT";
            if (normalized == "WIND RIGHT TO LEFT") return "WIND RIGHT TO LEFT";
            if (normalized == "RISE FROM BOTTOM") return "RISE FROM BOTTOM";
            if (normalized == "FLOAT") return "FLOAT";
            if (normalized == "VORTEX") return "VORTEX";
            return "RAIN DOWN";
        }

        /// <summary>
        /// Only the two wind directions are kept; anything else becomes NO WIND.
        /// </summary>
        private static string NormalizeCustomParticleDrift(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value)
                ? "NO WIND"
                : value.Trim().ToUpperInvariant();

            if (normalized == "WIND FROM LEFT") return "WIND FROM LEFT";
            if (normalized == "WIND FROM RIGHT") return "WIND FROM RIGHT";
            return "NO WIND";
        }

        /// <summary>
        /// Unknown patterns become FLOW EDGE, which spawns at the edge chosen by the flow.
        /// </summary>
        private static string NormalizeCustomParticleSpawnPattern(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value)
                ? "FLOW EDGE"
                : value.Trim().ToUpperInvariant();

            if (normalized == "RANDOM FIELD") return "RANDOM FIELD";
            if (normalized == "CENTER BURST") return "CENTER BURST";
            return "FLOW EDGE";
        }

        /// <summary>
        /// Unknown shapes become SOFT DOT.
        /// </summary>
        private static string NormalizeCustomParticleShape(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value)
                ? "SOFT DOT"
                : value.Trim().ToUpperInvariant();

            if (normalized == "SOLID DOT") return "SOLID DOT";
            if (normalized == "RING") return "RING";
            if (normalized == "DIAMOND") return "DIAMOND";
            if (normalized == "STAR") return "STAR";
            if (normalized == "SPARK") return "SPARK";
            if (normalized == "SHARD") return "SHARD";
            return "SOFT DOT";
        }

        /// <summary>
        /// Unknown colour modes become SOLID.
        /// </summary>
        private static string NormalizeCustomParticleColorMode(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value)
                ? "SOLID"
                : value.Trim().ToUpperInvariant();

            if (normalized == "DUAL GLOW") return "DUAL GLOW";
            if (normalized == "RANDOM TWO COLOR") return "RANDOM TWO COLOR";
            return "SOLID";
        }

        /// <summary>
        /// Unknown fade modes become SMOOTH.
        /// </summary>
        private static string NormalizeCustomParticleFadeMode(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value)
                ? "SMOOTH"
                : value.Trim().ToUpperInvariant();

            if (normalized == "SOFT") return "SOFT";
            if (normalized == "QUICK") return "QUICK";
            if (normalized == "PULSE") return "PULSE";
            if (normalized == "NONE") return "NONE";
            return "SMOOTH";
        }

        /// <summary>
        /// Normalizes first, so raw configuration strings in any case or spacing map correctly.
        /// </summary>
        private static int GetCustomParticleFlowCode(string value)
        {
            string normalized = NormalizeCustomParticleFlow(value);
            if (normalized == "WIND LEFT TO RIGHT") return 1;
            if (normalized == "WIND RIGHT TO LEFT") return 2;
            if (normalized == "RISE FROM BOTTOM") return 3;
            if (normalized == "FLOAT") return 4;
            if (normalized == "VORTEX") return 5;
            return 0;
        }

        private static int GetCustomParticleShapeCode(string value)
        {
            string normalized = NormalizeCustomParticleShape(value);
            if (normalized == "SOLID DOT") return 1;
            if (normalized == "RING") return 2;
            if (normalized == "DIAMOND") return 3;
            if (normalized == "STAR") return 4;
            if (normalized == "SPARK") return 5;
            if (normalized == "SHARD") return 6;
            return 0;
        }

        private static int GetCustomParticleColorModeCode(string value)
        {
            string normalized = NormalizeCustomParticleColorMode(value);
            if (normalized == "DUAL GLOW") return 1;
            if (normalized == "RANDOM TWO COLOR") return 2;
            return 0;
        }

        private static int GetCustomParticleFadeCode(string value)
        {
            string normalized = NormalizeCustomParticleFadeMode(value);
            if (normalized == "SOFT") return 1;
            if (normalized == "QUICK") return 2;
            if (normalized == "PULSE") return 3;
            if (normalized == "NONE") return 4;
            return 0;
        }

        /// <summary>
        /// Linear search by LayerId; the first match wins. Sanitized arrays hold unique ids, so
        /// there is exactly one match or none.
        /// </summary>
        private CustomParticleLayerConfiguration GetCustomParticleLayerById(int layerId)
        {
            if (layerId < 0 || layerId >= MaxCustomParticleLayers ||
                configuration == null || configuration.CustomParticleLayers == null)
            {
                return null;
            }

            for (int i = 0; i < configuration.CustomParticleLayers.Length; i++)
            {
                CustomParticleLayerConfiguration layer = configuration.CustomParticleLayers[i];
                if (layer != null && layer.LayerId == layerId)
                {
                    return layer;
                }
            }

            return null;
        }

        /// <summary>
        /// Static so the budget calculation can test any configuration.
        /// </summary>
        private static bool HasEnabledCustomParticleLayers(MainFxRenderConfiguration config)
        {
            if (config == null || config.CustomParticleLayers == null)
            {
                return false;
            }

            for (int i = 0; i < config.CustomParticleLayers.Length; i++)
            {
                CustomParticleLayerConfiguration layer = config.CustomParticleLayers[i];
                if (layer != null && layer.Enabled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the number of live particles this layer may keep, or 0 if the layer is invalid
        /// or disabled. Enabled layers share the budget left after an ambient reserve: each gets a
        /// small fair seed, and the rest is split in proportion to the requested limits.
        /// </summary>
        private int GetEffectiveCustomLayerAmountLimit(CustomParticleLayerConfiguration targetLayer)
        {
            if (targetLayer == null || !targetLayer.Enabled ||
                targetLayer.LayerId < 0 || targetLayer.LayerId >= MaxCustomParticleLayers)
            {
                return 0;
            }

            // Requested limits are read as 3..150.
            int requestedLimit = Math.Max(3, Math.Min(150, targetLayer.AmountLimit));
            // Reached only when there is no layer array; then the layer is limited only by the
            // whole budget.
            if (configuration == null || configuration.CustomParticleLayers == null ||
                configuration.CustomParticleLayers.Length == 0)
            {
                return Math.Min(requestedLimit, Math.Max(1, currentParticleBudget));
            }

            bool ambientAvailable =
                configuration.EmbersEnabled ||
                configuration.GhostParticlesEnabled ||
                configuration.FloatingSparksEnabled;

            // A modest shared ambient reserve prevents the background ember/ghost/spark motifs
            // from being starved while custom layers grow. The remainder is divided among all
            // enabled layers rather than letting a high ID crowd out a lower visible layer.
            int ambientReserve = ambientAvailable
                ? Math.Min(48, Math.Max(12, currentParticleBudget / 5))
                : 0;
            // For example, a budget of 112 with ambient kinds on reserves min(48, max(12, 22)) =
            // 22, which leaves 90 for custom layers.
            int customCandidateBudget = Math.Max(1, currentParticleBudget - ambientReserve);

            // Sums the requests of every enabled layer to see whether they all fit.
            int enabledLayerCount = 0;
            int totalRequestedLimit = 0;
            for (int i = 0; i < configuration.CustomParticleLayers.Length; i++)
            {
                CustomParticleLayerConfiguration activeLayer = configuration.CustomParticleLayers[i];
                if (activeLayer == null || !activeLayer.Enabled ||
                    activeLayer.LayerId < 0 || activeLayer.LayerId >= MaxCustomParticleLayers)
                {
                    continue;
                }

                enabledLayerCount++;
                totalRequestedLimit += Math.Max(3, Math.Min(150, activeLayer.AmountLimit));
            }

            // With a single layer, or when all requests fit, each layer gets what it asked for, up
            // to the custom budget.
            if (enabledLayerCount <= 1 || totalRequestedLimit <= customCandidateBudget)
            {
                return Math.Min(requestedLimit, customCandidateBudget);
            }

            // Reserve a tiny fair seed first. This guarantees a visible particle from later layers
            // before the remaining capacity is distributed proportionally to their requested maxima.
            int fairSeedPerEnabledLayer = Math.Max(1, Math.Min(8, customCandidateBudget / enabledLayerCount));
            // For example, with 90 to share and layers asking 80, 40 and 10, each seed is min(8,
            // 90 / 3) = 8, so 24 is consumed by seeds and 72 + 32 + 2 = 106 is still requested.
            int seedConsumed = 0;
            int seedRequested = 0;
            // This layer's own seed and the part of its request left after the seed.
            int targetLayerSeed = Math.Min(requestedLimit, fairSeedPerEnabledLayer);
            int proportionalCandidatePool = Math.Max(0, requestedLimit - targetLayerSeed);

            for (int i = 0; i < configuration.CustomParticleLayers.Length; i++)
            {
                CustomParticleLayerConfiguration activeLayer = configuration.CustomParticleLayers[i];
                if (activeLayer == null || !activeLayer.Enabled ||
                    activeLayer.LayerId < 0 || activeLayer.LayerId >= MaxCustomParticleLayers)
                {
                    continue;
                }

                int layerRequestedLimit = Math.Max(3, Math.Min(150, activeLayer.AmountLimit));
                int layerSeed = Math.Min(layerRequestedLimit, fairSeedPerEnabledLayer);
                seedConsumed += layerSeed;
                seedRequested += layerRequestedLimit - layerSeed;
            }

            // Continuing the example, 66 remains. The layer asking 80 gets 8 + floor(66 × 72 /
            // 106) = 52, the one asking 40 gets 27, and the one asking 10 gets 9, for 88 in total.
            int seedRemaining = Math.Max(0, customCandidateBudget - seedConsumed);
            int additionalForTarget = seedRequested <= 0
                ? 0
                : (int)Math.Floor((double)seedRemaining * proportionalCandidatePool / seedRequested);
            // At least 1 and never more than the layer requested.
            return Math.Max(1, Math.Min(requestedLimit, targetLayerSeed + additionalForTarget));
        }

        /// <summary>
        /// Returns an amount factor in 0.7..1.35 that custom layers contribute to the budget: the
        /// largest per-layer factor, plus a bonus for extra enabled layers.
        /// </summary>
        private double GetCustomParticleBudgetScale()
        {
            double maximumScale = 0.7;

            if (configuration == null || configuration.CustomParticleLayers == null)
            {
                return maximumScale;
            }

            int enabledCount = 0;
            for (int i = 0; i < configuration.CustomParticleLayers.Length; i++)
            {
                CustomParticleLayerConfiguration layer = configuration.CustomParticleLayers[i];
                if (layer != null && layer.Enabled)
                {
                    enabledCount++;
                    // The amount limit and density of each enabled layer may raise the shared
                    // scale above the 0.70 floor. The ceiling still protects the combined
                    // cursor/screen particle field from overloading.
                    double layerScale = Math.Max(0.7, Math.Min(1.35, layer.AmountLimit / 80.0));
                    // Density gives its own factor. A layer raises the shared scale by whichever
                    // of its two factors is larger.
                    double densityScale = Math.Max(
                        0.7,
                        Math.Min(1.35, layer.DensityMultiplier));
                    // For example, AmountLimit 96 gives 96 / 80 = 1.2, which beats a density of
                    // 1.0.
                    maximumScale = Math.Max(maximumScale, Math.Max(layerScale, densityScale));
                }
            }

            if (enabledCount > 1)
            {
                // Each extra enabled layer adds 0.08, up to +0.30. For example, two layers
                // starting from 1.2 give 1.28.
                maximumScale = Math.Min(1.35, maximumScale + Math.Min(0.30, (enabledCount - 1) * 0.08));
            }

            return maximumScale;
        }

        /// <summary>
        /// Rebuilds the frozen solid brushes, the dual glow brush and the 1.5 px pens for one layer
        /// from its two tints. Ids outside 0..66 are ignored.
        /// </summary>
        private void UpdateCustomLayerBrushes(int layerId, string primaryHex, string secondaryHex)
        {
            if (layerId < 0 || layerId >= MaxCustomParticleLayers)
            {
                return;
            }

            Color primary = ParseColorHex(primaryHex);
            Color secondary = ParseColorHex(secondaryHex);
            SolidColorBrush primaryBrush = new SolidColorBrush(primary);
            SolidColorBrush secondaryBrush = new SolidColorBrush(secondary);
            FreezeIfPossible(primaryBrush);
            FreezeIfPossible(secondaryBrush);
            customParticlePrimaryBrushes[layerId] = primaryBrush;
            customParticleSecondaryBrushes[layerId] = secondaryBrush;
            // Dual glow uses the primary colour at the centre and the secondary colour at the
            // middle stop, with alpha capped at 230, fading to a transparent edge.
            customParticleDualGlowBrushes[layerId] = CreateRadialBrush(
                primary,
                Color.FromArgb((byte)Math.Min(230, (int)secondary.A), secondary.R, secondary.G, secondary.B),
                Color.FromArgb(0, secondary.R, secondary.G, secondary.B));

            Pen primaryPen = new Pen(primaryBrush, 1.5);
            Pen secondaryPen = new Pen(secondaryBrush, 1.5);
            FreezeIfPossible(primaryPen);
            FreezeIfPossible(secondaryPen);
            customParticlePrimaryPens[layerId] = primaryPen;
            customParticleSecondaryPens[layerId] = secondaryPen;
        }

        /// <summary>
        /// Parses the path data once and freezes the result, so the shape can be shared by every
        /// draw.
        /// </summary>
        private static Geometry CreateNormalizedGeometry(string data)
        {
            Geometry geometry = Geometry.Parse(data);
            if (geometry.CanFreeze)
            {
                geometry.Freeze();
            }
            return geometry;
        }

        /// <summary>
        /// Accepts any string ColorConverter understands and returns it as uppercase #AARRGGBB. For
        /// example, "Red" becomes "#FFFF0000". Blank or invalid input becomes opaque white.
        /// </summary>
        private static string NormalizeColorHex(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return "#FFFFFFFF";
                }

                Color color = (Color)ColorConverter.ConvertFromString(value.Trim());
                // A fixed, full-length form, so string comparisons of tints are reliable.
                return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
            }
            catch
            {
                return "#FFFFFFFF";
            }
        }

        /// <summary>
        /// Invalid input ends up as white, either through normalization or through this catch.
        /// </summary>
        private static Color ParseColorHex(string value)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(NormalizeColorHex(value));
            }
            catch
            {
                return Colors.White;
            }
        }

        /// <summary>
        /// An empty RenderOpen replaces the visual's content with nothing.
        /// </summary>
        private void ClearDrawing()
        {
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
            }
        }

        /// <summary>
        /// Builds the fallback settings used at startup and when Configure receives null.
        /// </summary>
        private static MainFxRenderConfiguration CreateDefaultConfiguration()
        {
            var config = new MainFxRenderConfiguration();
            // Off by default, so the surface draws nothing until a caller enables it.
            config.Enabled = false;
            config.Layer = MainFxRenderLayer.Foreground;
            config.QualityMode = MainFxQualityMode.Balanced;
            config.AdaptiveQualityEnabled = true;
            config.TargetFrameRate = 60;
            config.ParticleSpeedMultiplier = 1.0;
            config.ParticleAmountMultiplier = 1.0;
            config.ParticleOpacityMultiplier = 1.0;
            config.ParticleSizeMultiplier = 1.0;
            config.CustomParticleFlowMode = "RAIN DOWN";
            config.CustomParticleDriftMode = "NO WIND";
            config.CustomParticleWindStrength = 0.35;
            config.CustomParticleAmountLimit = 80;
            config.CustomParticleDensityMultiplier = 1.0;
            config.CustomParticleSpeedMultiplier = 1.0;
            config.CustomParticleOpacityMultiplier = 1.0;
            config.CustomParticleSizeMultiplier = 1.0;
            config.CustomParticleTintHex = "#FFFFFFFF";
            config.CustomParticleLayers = new CustomParticleLayerConfiguration[0];
            // Do not render a default decorative scene merely because background
            // rendering is active. Neon Atmosphere is only an explicit user choice.
            config.BackgroundScenePreset = "OFF";
            // A fresh object on every call, so no caller shares it.
            return config;
        }

        /// <summary>
        /// Returns a sanitized copy in which every multiplier, mode, colour and layer is in range.
        /// It assigns only to the clone it gets back, never to the passed instance.
        /// </summary>
        private static MainFxRenderConfiguration SanitizeConfiguration(MainFxRenderConfiguration source)
        {
            // A null input yields the defaults, which are disabled.
            MainFxRenderConfiguration clean = source == null ? CreateDefaultConfiguration() : source.Clone();
            clean.TargetFrameRate = NormalizeTargetFrameRate(clean.TargetFrameRate);
            clean.ParticleSpeedMultiplier = Clamp(clean.ParticleSpeedMultiplier, 0.25, 2.0);
            clean.ParticleAmountMultiplier = Clamp(clean.ParticleAmountMultiplier, 0.25, 2.2);
            clean.ParticleWindDirection = Clamp(clean.ParticleWindDirection, -1.0, 1.0);
            clean.ParticleOpacityMultiplier = Clamp(clean.ParticleOpacityMultiplier, 0.25, 1.6);
            clean.ParticleSizeMultiplier = Clamp(clean.ParticleSizeMultiplier, 0.5, 2.0);
            clean.CustomParticleFlowMode = NormalizeCustomParticleFlow(clean.CustomParticleFlowMode);
            clean.CustomParticleDriftMode = NormalizeCustomParticleDrift(clean.CustomParticleDriftMode);
            clean.CustomParticleWindStrength = Clamp(clean.CustomParticleWindStrength, 0.0, 1.0);
            // Zero or negative means the default of 80, and the result is then held to 3..150. For
            // example, 2 becomes 3 and 500 becomes 150.
            clean.CustomParticleAmountLimit = Math.Max(3, Math.Min(150, clean.CustomParticleAmountLimit <= 0 ? 80 : clean.CustomParticleAmountLimit));
            clean.CustomParticleDensityMultiplier = Clamp(clean.CustomParticleDensityMultiplier, 0.25, 2.5);
            clean.CustomParticleSpeedMultiplier = Clamp(clean.CustomParticleSpeedMultiplier, 0.25, 2.5);
            clean.CustomParticleOpacityMultiplier = Clamp(clean.CustomParticleOpacityMultiplier, 0.15, 1.5);
            clean.CustomParticleSizeMultiplier = Clamp(clean.CustomParticleSizeMultiplier, 0.35, 2.5);
            clean.CustomParticleTintHex = NormalizeColorHex(clean.CustomParticleTintHex);
            // The layers are rebuilt from the partly sanitized clone, so a synthesized default
            // layer inherits the clamped top-level custom settings.
            clean.CustomParticleLayers = SanitizeCustomParticleLayers(clean);
            // Unknown presets become OFF, so the scene drawer only ever sees a known name.
            clean.BackgroundScenePreset = NormalizeBackgroundScene(clean.BackgroundScenePreset);
            return clean;
        }

        /// <summary>
        /// Returns a new array of cloned, clamped layers. Null entries, ids outside 0..66 and
        /// repeated ids are dropped, with the first occurrence of an id kept.
        /// </summary>
        private static CustomParticleLayerConfiguration[] SanitizeCustomParticleLayers(MainFxRenderConfiguration config)
        {
            if (config == null)
            {
                return new CustomParticleLayerConfiguration[0];
            }

            CustomParticleLayerConfiguration[] source = config.CustomParticleLayers;
            if (source == null || source.Length == 0)
            {
                // When no layers are given but the custom particle system flag is on, a single
                // layer with id 0 is built from the top-level custom settings.
                if (config.CustomParticleSystemEnabled)
                {
                    source = new[]
                    {
                        new CustomParticleLayerConfiguration
                        {
                            LayerId = 0,
                            Enabled = true,
                            FlowMode = config.CustomParticleFlowMode,
                            DriftMode = config.CustomParticleDriftMode,
                            SpawnPattern = "FLOW EDGE",
                            Shape = "SOFT DOT",
                            ColorMode = "SOLID",
                            FadeMode = "SMOOTH",
                            WindStrength = config.CustomParticleWindStrength,
                            GravityStrength = 0.0,
                            TurbulenceStrength = 0.25,
                            SpinRate = 0.0,
                            SpeedVariation = 0.2,
                            SizeVariation = 0.25,
                            LifetimeMultiplier = 1.0,
                            AmountLimit = config.CustomParticleAmountLimit,
                            DensityMultiplier = config.CustomParticleDensityMultiplier,
                            SpeedMultiplier = config.CustomParticleSpeedMultiplier,
                            OpacityMultiplier = config.CustomParticleOpacityMultiplier,
                            SizeMultiplier = config.CustomParticleSizeMultiplier,
                            TintHex = config.CustomParticleTintHex,
                            SecondaryTintHex = "#FFB57CFF",
                            ImageEnabled = config.CustomParticleImageEnabled,
                            ImagePath = config.CustomParticleImagePath
                        }
                    };
                }
            }

            if (source == null || source.Length == 0)
            {
                return new CustomParticleLayerConfiguration[0];
            }

            // The array is sized to at most 67 entries and trimmed later if any entries were
            // dropped.
            CustomParticleLayerConfiguration[] cleanLayers = new CustomParticleLayerConfiguration[Math.Min(MaxCustomParticleLayers, source.Length)];
            int cleanCount = 0;
            // Records which ids have already been taken, so duplicates are skipped.
            bool[] seenLayerIds = new bool[MaxCustomParticleLayers];
            for (int i = 0; i < source.Length && cleanCount < MaxCustomParticleLayers; i++)
            {
                CustomParticleLayerConfiguration layer = source[i];
                if (layer == null ||
                    layer.LayerId < 0 ||
                    layer.LayerId >= MaxCustomParticleLayers ||
                    seenLayerIds[layer.LayerId])
                {
                    continue;
                }

                seenLayerIds[layer.LayerId] = true;
                CustomParticleLayerConfiguration cleanLayer = layer.Clone();
                cleanLayer.FlowMode = NormalizeCustomParticleFlow(cleanLayer.FlowMode);
                cleanLayer.DriftMode = NormalizeCustomParticleDrift(cleanLayer.DriftMode);
                cleanLayer.SpawnPattern = NormalizeCustomParticleSpawnPattern(cleanLayer.SpawnPattern);
                cleanLayer.Shape = NormalizeCustomParticleShape(cleanLayer.Shape);
                cleanLayer.ColorMode = NormalizeCustomParticleColorMode(cleanLayer.ColorMode);
                cleanLayer.FadeMode = NormalizeCustomParticleFadeMode(cleanLayer.FadeMode);
                cleanLayer.WindStrength = Clamp(cleanLayer.WindStrength, 0.0, 1.0);
                cleanLayer.GravityStrength = Clamp(cleanLayer.GravityStrength, -1.0, 1.0);
                cleanLayer.TurbulenceStrength = Clamp(cleanLayer.TurbulenceStrength, 0.0, 1.0);
                cleanLayer.SpinRate = Clamp(cleanLayer.SpinRate, -360.0, 360.0);
                cleanLayer.SpeedVariation = Clamp(cleanLayer.SpeedVariation, 0.0, 0.9);
                cleanLayer.SizeVariation = Clamp(cleanLayer.SizeVariation, 0.0, 0.9);
                // For these multipliers, zero or negative means the default of 1.0 before
                // clamping. Gravity, wind, spin and variation are only clamped, so zero stays
                // zero.
                cleanLayer.LifetimeMultiplier = Clamp(cleanLayer.LifetimeMultiplier <= 0.0 ? 1.0 : cleanLayer.LifetimeMultiplier, 0.4, 3.0);
                cleanLayer.AmountLimit = Math.Max(3, Math.Min(150, cleanLayer.AmountLimit <= 0 ? 80 : cleanLayer.AmountLimit));
                cleanLayer.DensityMultiplier = Clamp(cleanLayer.DensityMultiplier <= 0.0 ? 1.0 : cleanLayer.DensityMultiplier, 0.25, 2.5);
                cleanLayer.SpeedMultiplier = Clamp(cleanLayer.SpeedMultiplier <= 0.0 ? 1.0 : cleanLayer.SpeedMultiplier, 0.25, 2.5);
                cleanLayer.OpacityMultiplier = Clamp(cleanLayer.OpacityMultiplier <= 0.0 ? 1.0 : cleanLayer.OpacityMultiplier, 0.15, 1.5);
                cleanLayer.SizeMultiplier = Clamp(cleanLayer.SizeMultiplier <= 0.0 ? 1.0 : cleanLayer.SizeMultiplier, 0.35, 2.5);
                cleanLayer.TintHex = NormalizeColorHex(cleanLayer.TintHex);
                // A blank secondary tint gets the same default as the constructor.
                cleanLayer.SecondaryTintHex = NormalizeColorHex(string.IsNullOrWhiteSpace(cleanLayer.SecondaryTintHex) ? "#FFB57CFF" : cleanLayer.SecondaryTintHex);
                cleanLayer.ImagePath = cleanLayer.ImagePath ?? string.Empty;
                cleanLayers[cleanCount++] = cleanLayer;
            }

            // The array is returned as is when no entries were dropped.
            if (cleanCount == cleanLayers.Length)
            {
                return cleanLayers;
            }

            CustomParticleLayerConfiguration[] trimmed = new CustomParticleLayerConfiguration[cleanCount];
            Array.Copy(cleanLayers, trimmed, cleanCount);
            return trimmed;
        }

        /// <summary>
        /// Rounds the rate up to the next supported step: 30 or less becomes 30, up to 60 becomes
        /// 60, up to 90 becomes 90, and anything higher becomes 120. For example, 75 becomes 90 and
        /// 144 becomes 120.
        /// </summary>
        private static int NormalizeTargetFrameRate(int value)
        {
            if (value <= 30)
            {
                return 30;
            }

            if (value <= 60)
            {
                return 60;
            }

            if (value <= 90)
            {
                return 90;
            }

            return 120;
        }


        /// <summary>
        /// Public and static, so callers outside this class can check a preset name the same way.
        /// Blank or unknown names become OFF.
        /// </summary>
        public static string NormalizeBackgroundScene(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "OFF";
            }

            string normalized = value.Trim().ToUpperInvariant();
            if (normalized == "NEON ATMOSPHERE") return "NEON ATMOSPHERE";
            if (normalized == "PHANTOM MIST") return "PHANTOM MIST";
            if (normalized == "INFERNO HORIZON") return "INFERNO HORIZON";
            if (normalized == "CUSTOM IMAGE") return "CUSTOM IMAGE";
            return "OFF";
        }

        /// <summary>
        /// The default fade: it fades in over the first 14% of the lifetime, holds, and fades out
        /// over the last 24%. For example, age 0.07 gives 0.5, and age 0.88 gives 0.5.
        /// </summary>
        private static double CalculateParticleFade(double normalizedAge)
        {
            normalizedAge = Clamp(normalizedAge, 0.0, 1.0);
            if (normalizedAge < 0.14)
            {
                return normalizedAge / 0.14;
            }

            if (normalizedAge > 0.76)
            {
                return Math.Max(0.0, (1.0 - normalizedAge) / 0.24);
            }

            return 1.0;
        }

        /// <summary>
        /// Selects the fade curve for a custom particle by its fade code; unknown codes use the
        /// default curve.
        /// </summary>
        private static double CalculateCustomParticleFade(double normalizedAge, int fadeCode)
        {
            normalizedAge = Clamp(normalizedAge, 0.0, 1.0);
            // NONE keeps full opacity for the whole lifetime, up to the moment the particle
            // expires.
            if (fadeCode == 4)
            {
                return 1.0;
            }

            if (fadeCode == 3)
            {
                double baseFade = CalculateParticleFade(normalizedAge);
                // The pulse factor swings between 0.36 and 0.80 through four full cycles per
                // lifetime, multiplied onto the default curve.
                double pulse = 0.58 + Math.Sin(normalizedAge * Math.PI * 8.0) * 0.22;
                return Clamp(baseFade * pulse, 0.0, 1.0);
            }

            // QUICK fades in over 6% of the lifetime and out over the last 38%.
            if (fadeCode == 2)
            {
                if (normalizedAge < 0.06)
                {
                    return normalizedAge / 0.06;
                }

                if (normalizedAge > 0.62)
                {
                    return Math.Max(0.0, (1.0 - normalizedAge) / 0.38);
                }

                return 1.0;
            }

            // SOFT fades in over 24% of the lifetime and out over the last 36%.
            if (fadeCode == 1)
            {
                if (normalizedAge < 0.24)
                {
                    return normalizedAge / 0.24;
                }

                if (normalizedAge > 0.64)
                {
                    return Math.Max(0.0, (1.0 - normalizedAge) / 0.36);
                }

                return 1.0;
            }

            return CalculateParticleFade(normalizedAge);
        }

        /// <summary>
        /// A three-stop radial fill from the centre through the middle stop at 0.42 to the edge,
        /// frozen after it is built.
        /// </summary>
        private static RadialGradientBrush CreateRadialBrush(Color center, Color middle, Color edge)
        {
            RadialGradientBrush brush = new RadialGradientBrush();
            // The highlight origin is offset up and to the left of the centre.
            brush.GradientOrigin = new Point(0.42, 0.40);
            brush.Center = new Point(0.5, 0.5);
            // The radius is 0.72 of the bounding box, larger than the 0.5 distance to the ellipse
            // rim, so the fully transparent outer stop falls outside the drawn shape.
            brush.RadiusX = 0.72;
            brush.RadiusY = 0.72;
            brush.GradientStops.Add(new GradientStop(center, 0.0));
            brush.GradientStops.Add(new GradientStop(middle, 0.42));
            brush.GradientStops.Add(new GradientStop(edge, 1.0));
            FreezeIfPossible(brush);
            return brush;
        }

        /// <summary>
        /// A horizontal gradient with five stops at 0, 0.28, 0.5, 0.72 and 1. The sweeps use it as
        /// a band whose bright part lies between the transparent ends.
        /// </summary>
        private static LinearGradientBrush CreateLinearBrush(
            Color c0,
            Color c1,
            Color c2,
            Color c3,
            Color c4)
        {
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0.0, 0.0);
            brush.EndPoint = new Point(1.0, 0.0);
            brush.GradientStops.Add(new GradientStop(c0, 0.0));
            brush.GradientStops.Add(new GradientStop(c1, 0.28));
            brush.GradientStops.Add(new GradientStop(c2, 0.50));
            brush.GradientStops.Add(new GradientStop(c3, 0.72));
            brush.GradientStops.Add(new GradientStop(c4, 1.0));
            FreezeIfPossible(brush);
            return brush;
        }

        /// <summary>
        /// Freezes only when WPF allows it. Frozen objects cannot change and are cheaper to render.
        /// </summary>
        private static void FreezeIfPossible(Freezable freezable)
        {
            if (freezable != null && freezable.CanFreeze)
            {
                freezable.Freeze();
            }
        }

        /// <summary>
        /// A NaN value fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }
    }
}

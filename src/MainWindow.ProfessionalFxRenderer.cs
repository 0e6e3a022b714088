/*
 * Maps the window's FX setting fields onto two render surfaces, a foreground and a background, and
 * keeps those surfaces configured, visible and fed with cursor input.
 * CreateProfessionalRendererConfiguration builds one configuration per layer from the shared fx*,
 * particleControl* and customParticle* fields. ConfigureProfessionalFxRenderer pushes both
 * configurations and sets visibility. The image import and clear methods change those fields, then
 * call it and SaveSettings, so the surfaces and stored settings stay in step with the fields.
 * Preset application only writes fields. The status and stats helpers turn the same fields and
 * surface snapshots into display text, with fallbacks when the foreground surface is null.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Trims the input and matches it case-insensitively against three names, returning the
        /// canonical spelling. Null, blank or unknown input falls back to "Balanced": " cinematic "
        /// gives "Cinematic", while "Ultra" gives "Balanced".
        /// </summary>
        private string NormalizeFxRendererQuality(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Balanced";
            var normalized = value.Trim();
            if (string.Equals(normalized, "Performance", StringComparison.OrdinalIgnoreCase)) return "Performance";
            if (string.Equals(normalized, "Quality", StringComparison.OrdinalIgnoreCase)) return "Quality";
            if (string.Equals(normalized, "Cinematic", StringComparison.OrdinalIgnoreCase)) return "Cinematic";
            return "Balanced";
        }

        /// <summary>
        /// Rounds a requested rate up to the next supported step of 30, 60, 90 or 120. For example,
        /// 45 becomes 60, zero or any negative value becomes 30, and anything above 90, such as
        /// 144, becomes 120.
        /// </summary>
        private int NormalizeFxTargetFrameRate(int value)
        {
            if (value <= 30) return 30;
            if (value <= 60) return 60;
            if (value <= 90) return 90;
            return 120;
        }

        /// <summary>
        /// Reads the stored quality string as it is, without normalizing it. Any value other than
        /// the three named modes, null included, yields Balanced, which matches the fallback of
        /// NormalizeFxRendererQuality.
        /// </summary>
        private MainFxQualityMode GetFxRendererQualityMode()
        {
            var mode = fxRendererQualityMode;
            if (string.Equals(mode, "Performance", StringComparison.OrdinalIgnoreCase)) return MainFxQualityMode.Performance;
            if (string.Equals(mode, "Quality", StringComparison.OrdinalIgnoreCase)) return MainFxQualityMode.Quality;
            if (string.Equals(mode, "Cinematic", StringComparison.OrdinalIgnoreCase)) return MainFxQualityMode.Cinematic;
            return MainFxQualityMode.Balanced;
        }

        /// <summary>
        /// True only when the master switch is on and at least one effect is on. It differs from
        /// AnyForegroundRenderFxEnabled only in also counting the animated background.
        /// </summary>
        private bool AnyProfessionalRenderFxEnabled()
        {
            return fxMasterEnabled &&
                   (fxEmberWindEnabled || fxGhostParticlesEnabled || fxFloatingSparksEnabled ||
                    AnyCustomParticleLayerEnabled() ||
                    fxMainShineEnabled || fxScanLineEnabled || fxEnergySweepEnabled ||
                    fxCursorTrailEnabled || fxClickBurstEnabled || fxCursorGlowEnabled || fxAnimatedBackgroundEnabled);
        }

        /// <summary>
        /// Same test as AnyProfessionalRenderFxEnabled without the animated background. It drives
        /// the Enabled flag of the foreground configuration and the visibility of both the
        /// foreground surface and the effects canvas.
        /// </summary>
        private bool AnyForegroundRenderFxEnabled()
        {
            return fxMasterEnabled &&
                   (fxEmberWindEnabled || fxGhostParticlesEnabled || fxFloatingSparksEnabled ||
                    AnyCustomParticleLayerEnabled() ||
                    fxMainShineEnabled || fxScanLineEnabled || fxEnergySweepEnabled ||
                    fxCursorTrailEnabled || fxClickBurstEnabled || fxCursorGlowEnabled);
        }

        /// <summary>
        /// Builds the snapshot for one layer. Each foreground effect flag is ANDed with the
        /// foreground test, so the background configuration has every one of them off. The animated
        /// background is ANDed with its negation, so only the background layer draws it.
        /// Multipliers, modes and paths are copied to both layers unchanged. The background frame
        /// rate is capped at 30: a target of 120 gives the foreground 120 and the background 30.
        /// </summary>
        private MainFxRenderConfiguration CreateProfessionalRendererConfiguration(MainFxRenderLayer layer)
        {
            bool foreground = layer == MainFxRenderLayer.Foreground;
            return new MainFxRenderConfiguration
            {
                Enabled = fxMasterEnabled && (foreground ? AnyForegroundRenderFxEnabled() : fxAnimatedBackgroundEnabled),
                Layer = layer,
                QualityMode = GetFxRendererQualityMode(),
                AdaptiveQualityEnabled = fxAdaptiveRendererEnabled,
                TargetFrameRate = foreground ? fxTargetFrameRate : Math.Min(fxTargetFrameRate, 30),
                EmbersEnabled = foreground && fxEmberWindEnabled,
                GhostParticlesEnabled = foreground && fxGhostParticlesEnabled,
                FloatingSparksEnabled = foreground && fxFloatingSparksEnabled,
                MainShineEnabled = foreground && fxMainShineEnabled,
                ScanLineEnabled = foreground && fxScanLineEnabled,
                EnergySweepEnabled = foreground && fxEnergySweepEnabled,
                CursorTrailEnabled = foreground && fxCursorTrailEnabled,
                ClickBurstEnabled = foreground && fxClickBurstEnabled,
                CursorGlowEnabled = foreground && fxCursorGlowEnabled,
                ParticleSpeedMultiplier = particleControlSpeedMultiplier,
                ParticleAmountMultiplier = particleControlAmountMultiplier,
                ParticleWindDirection = particleControlWindDirection,
                ParticleOpacityMultiplier = particleControlOpacityMultiplier,
                ParticleSizeMultiplier = particleControlSizeMultiplier,
                ParticleImageEnabled = foreground && fxParticleImageEnabled,
                ParticleImagePath = fxParticleImagePath,
                CustomParticleSystemEnabled = foreground && customParticleSystemEnabled,
                CustomParticleFlowMode = customParticleFlowMode,
                CustomParticleDriftMode = customParticleDriftMode,
                CustomParticleWindStrength = customParticleWindStrength,
                CustomParticleAmountLimit = customParticleAmountLimit,
                CustomParticleDensityMultiplier = customParticleDensityMultiplier,
                CustomParticleSpeedMultiplier = customParticleSpeedMultiplier,
                CustomParticleOpacityMultiplier = customParticleOpacityMultiplier,
                CustomParticleSizeMultiplier = customParticleSizeMultiplier,
                CustomParticleTintHex = customParticleTintHex,
                CustomParticleImageEnabled = foreground && customParticleImageEnabled,
                CustomParticleImagePath = customParticleImagePath,
                CustomParticleLayers = BuildCustomParticleRenderLayers(foreground),
                AnimatedBackgroundEnabled = !foreground && fxAnimatedBackgroundEnabled,
                BackgroundScenePreset = fxBackgroundScenePreset,
                BackgroundImagePath = fxBackgroundImagePath
            };
        }

        /// <summary>
        /// Pushes fresh configurations to both surfaces and shows each only when it has something
        /// to draw. The background is visible only when the master switch and the animated
        /// background are both on. A null surface or canvas is skipped. Any exception is logged
        /// rather than propagated, so callers such as the import and clear methods continue to
        /// SaveSettings afterwards.
        /// </summary>
        private void ConfigureProfessionalFxRenderer()
        {
            try
            {
                if (MainFxForegroundSurface != null)
                {
                    MainFxForegroundSurface.Configure(CreateProfessionalRendererConfiguration(MainFxRenderLayer.Foreground));
                    // Uses the same test as the configuration's Enabled flag, so a foreground with
                    // nothing enabled is also collapsed.
                    MainFxForegroundSurface.Visibility = AnyForegroundRenderFxEnabled() ? Visibility.Visible : Visibility.Collapsed;
                }
                if (MainFxBackgroundSurface != null)
                {
                    MainFxBackgroundSurface.Configure(CreateProfessionalRendererConfiguration(MainFxRenderLayer.Background));
                    MainFxBackgroundSurface.Visibility = fxMasterEnabled && fxAnimatedBackgroundEnabled ? Visibility.Visible : Visibility.Collapsed;
                }
                // The effects canvas follows the foreground test, so it is hidden whenever no
                // foreground effect is active.
                if (MainEffectsCanvas != null)
                {
                    MainEffectsCanvas.Visibility = AnyForegroundRenderFxEnabled() ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ConfigureProfessionalFxRenderer failed.", ex);
            }
        }

        /// <summary>
        /// Stops both surfaces and collapses them along with the canvas, logging any failure. No
        /// setting is changed here, so a later ConfigureProfessionalFxRenderer call sets visibility
        /// again from the current fields.
        /// </summary>
        private void ShutdownProfessionalFxRenderer()
        {
            try
            {
                if (MainFxForegroundSurface != null) { MainFxForegroundSurface.Shutdown(); MainFxForegroundSurface.Visibility = Visibility.Collapsed; }
                if (MainFxBackgroundSurface != null) { MainFxBackgroundSurface.Shutdown(); MainFxBackgroundSurface.Visibility = Visibility.Collapsed; }
                if (MainEffectsCanvas != null) { MainEffectsCanvas.Visibility = Visibility.Collapsed; }
            }
            catch (Exception ex) { AppLogger.Error("ShutdownProfessionalFxRenderer failed.", ex); }
        }

        /// <summary>
        /// Only the foreground surface is asked to clear particles. A null surface makes this a
        /// no-op, and errors are logged.
        /// </summary>
        private void ClearProfessionalFxParticles()
        {
            try { if (MainFxForegroundSurface != null) MainFxForegroundSurface.ClearParticles(); }
            catch (Exception ex) { AppLogger.Error("ClearProfessionalFxParticles failed.", ex); }
        }

        /// <summary>
        /// With no foreground surface, this returns an all-zero snapshot with an adaptive scale of
        /// 1.0, shown as 100%, and the raw quality string. WPF keeps the rendering tier in the high
        /// 16 bits of RenderCapability.Tier, so the shift yields the plain tier number.
        /// </summary>
        private MainFxRenderStats GetProfessionalFxStats()
        {
            if (MainFxForegroundSurface == null)
            {
                return new MainFxRenderStats { FramesPerSecond = 0, FrameTimeMilliseconds = 0, ActiveParticles = 0, ParticleBudget = 0, AdaptiveQualityScale = 1.0, RenderTier = RenderCapability.Tier >> 16, QualityMode = fxRendererQualityMode };
            }
            return MainFxForegroundSurface.GetStatsSnapshot();
        }

        /// <summary>
        /// Returns the surface's capacity when the surface exists, otherwise a fixed 320.
        /// </summary>
        private int GetProfessionalParticleCapacity()
        {
            return MainFxForegroundSurface != null ? MainFxForegroundSurface.ParticleCapacity : 320;
        }

        /// <summary>
        /// This call and the trail and burst emitters below all forward to the foreground surface
        /// and do nothing when it is null.
        /// </summary>
        private void SetProfessionalCursorPoint(System.Windows.Point point)
        {
            if (MainFxForegroundSurface != null) MainFxForegroundSurface.SetCursorPoint(point);
        }

        private void EmitProfessionalCursorTrail(System.Windows.Point point)
        {
            if (MainFxForegroundSurface != null) MainFxForegroundSurface.EmitCursorTrail(point);
        }

        private void EmitProfessionalClickBurst(System.Windows.Point point)
        {
            if (MainFxForegroundSurface != null) MainFxForegroundSurface.EmitClickBurst(point);
        }

        /// <summary>
        /// Normalizes the name through FxManager.NormalizePreset, then writes settings for one of
        /// four named presets. Adaptive rendering and a 60 FPS target are set for every input,
        /// while an unmatched name leaves quality, background and particle fields unchanged.
        /// Nothing is reconfigured or saved here, so a caller must follow with
        /// ConfigureProfessionalFxRenderer and SaveSettings for the change to show and persist.
        /// </summary>
        private void ApplyProfessionalRendererPreset(string preset)
        {
            var normalizedProfessionalPreset = FxManager.NormalizePreset(preset);
            fxAdaptiveRendererEnabled = true;
            fxTargetFrameRate = 60;

            // Lightest bundle: Performance mode, no animated background, and 0.6 of the particle
            // amount at 0.78 opacity with no wind.
            if (string.Equals(normalizedProfessionalPreset, "Minimal Pro", StringComparison.OrdinalIgnoreCase))
            {
                fxRendererQualityMode = "Performance";
                fxAnimatedBackgroundEnabled = false;
                fxBackgroundScenePreset = "OFF";
                particleControlSpeedMultiplier = 0.85;
                particleControlAmountMultiplier = 0.6;
                particleControlWindDirection = 0;
                particleControlOpacityMultiplier = 0.78;
                particleControlSizeMultiplier = 0.9;
            }
            else if (string.Equals(normalizedProfessionalPreset, "Cyber Neon", StringComparison.OrdinalIgnoreCase))
            {
                fxRendererQualityMode = "Balanced";
                fxAnimatedBackgroundEnabled = true;
                fxBackgroundScenePreset = "NEON ATMOSPHERE";
                particleControlSpeedMultiplier = 0.95;
                particleControlAmountMultiplier = 0.82;
                particleControlWindDirection = 0;
                particleControlOpacityMultiplier = 0.9;
                particleControlSizeMultiplier = 0.9;
            }
            else if (string.Equals(normalizedProfessionalPreset, "Phantom Drift", StringComparison.OrdinalIgnoreCase))
            {
                fxRendererQualityMode = "Quality";
                fxAnimatedBackgroundEnabled = true;
                fxBackgroundScenePreset = "PHANTOM MIST";
                particleControlSpeedMultiplier = 0.68;
                particleControlAmountMultiplier = 0.86;
                particleControlWindDirection = -0.08;
                particleControlOpacityMultiplier = 0.76;
                particleControlSizeMultiplier = 1.12;
            }
            else if (string.Equals(normalizedProfessionalPreset, "Reaper Inferno", StringComparison.OrdinalIgnoreCase))
            {
                fxRendererQualityMode = "Quality";
                fxAnimatedBackgroundEnabled = true;
                fxBackgroundScenePreset = "INFERNO HORIZON";
                particleControlSpeedMultiplier = 0.72;
                particleControlAmountMultiplier = 0.96;
                particleControlWindDirection = 0.1;
                particleControlOpacityMultiplier = 0.86;
                particleControlSizeMultiplier = 1.02;
            }
        }

        /// <summary>
        /// Returns the FxAssets folder under the user data folder, creating it when needed.
        /// CreateDirectory does nothing when the folder already exists, so every call can rely on
        /// the folder being present.
        /// </summary>
        private string GetFxAssetFolder()
        {
            string folder = Path.Combine(GetUserDataFolder(), "FxAssets");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Sprites are stored under the fixed stem particle-sprite, so each import replaces the
        /// previous sprite.
        /// </summary>
        private bool ImportFxParticleImage(string sourcePath, out string status)
        {
            return ImportFxImageAsset(sourcePath, "particle-sprite", true, out status);
        }

        /// <summary>
        /// Backgrounds use their own stem, so importing a background never removes the particle
        /// sprite, and the reverse also holds.
        /// </summary>
        private bool ImportFxBackgroundImage(string sourcePath, out string status)
        {
            return ImportFxImageAsset(sourcePath, "background-scene", false, out status);
        }

        /// <summary>
        /// Validates the source, copies it into the asset folder as targetStem plus the source
        /// extension, then points the matching setting at the copy, reconfigures and saves. It
        /// returns false with a user message for a missing file, an empty or oversized file, or an
        /// unsupported extension. The size limit is 24 MiB, that is 25,165,824 bytes. Any exception
        /// is logged and reported as a generic failure.
        /// </summary>
        private bool ImportFxImageAsset(string sourcePath, string targetStem, bool particleAsset, out string status)
        {
            status = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    status = "The selected image does not exist.";
                    return false;
                }
                FileInfo source = new FileInfo(sourcePath);
                if (source.Length <= 0 || source.Length > 24L * 1024L * 1024L)
                {
                    status = "Choose an image smaller than 24 MB.";
                    return false;
                }
                // The extension is lower-cased for the check and for the stored name, so Photo.PNG
                // is stored as particle-sprite.png.
                string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                if (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".bmp" && extension != ".tif" && extension != ".tiff")
                {
                    status = "Supported formats: PNG, JPG, BMP, TIFF. Transparent PNG is recommended for particle sprites.";
                    return false;
                }
                string folder = GetFxAssetFolder();
                string destination = Path.Combine(folder, targetStem + extension);
                // Comparing full paths detects a re-import of the stored copy itself. The cleanup
                // loop below would delete that file before the copy, so this branch skips the copy
                // and only re-applies the settings.
                string normalizedSource = Path.GetFullPath(sourcePath);
                string normalizedDestination = Path.GetFullPath(destination);
                if (string.Equals(normalizedSource, normalizedDestination, StringComparison.OrdinalIgnoreCase))
                {
                    if (particleAsset)
                    {
                        fxParticleImagePath = normalizedDestination;
                        fxParticleImageEnabled = true;
                        status = "Custom particle sprite is already imported.";
                    }
                    else
                    {
                        fxBackgroundImagePath = normalizedDestination;
                        fxBackgroundScenePreset = "CUSTOM IMAGE";
                        fxAnimatedBackgroundEnabled = true;
                        status = "Custom background scene image is already imported.";
                    }
                    ConfigureProfessionalFxRenderer();
                    SaveSettings();
                    return true;
                }
                // Deletes every file with this stem, whatever its extension, so switching from
                // .jpg to .png leaves no stale copy. A file that cannot be deleted is skipped; the
                // overwriting copy below still replaces a file with the same name.
                foreach (string old in Directory.GetFiles(folder, targetStem + ".*"))
                {
                    try { File.Delete(old); } catch { }
                }
                File.Copy(sourcePath, destination, true);
                if (particleAsset)
                {
                    fxParticleImagePath = destination;
                    fxParticleImageEnabled = true;
                    status = "Custom particle sprite imported.";
                }
                else
                {
                    fxBackgroundImagePath = destination;
                    fxBackgroundScenePreset = "CUSTOM IMAGE";
                    fxAnimatedBackgroundEnabled = true;
                    status = "Custom background scene image imported with low-cost parallax motion.";
                }
                ConfigureProfessionalFxRenderer();
                SaveSettings();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("FX image asset import failed.", ex);
                status = "The image could not be imported.";
                return false;
            }
        }

        /// <summary>
        /// Turns the sprite off and forgets its path, but leaves the copied file in the asset
        /// folder. The next sprite import deletes that file.
        /// </summary>
        private void ClearFxParticleImage()
        {
            fxParticleImageEnabled = false;
            fxParticleImagePath = string.Empty;
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Forgets the background path. The scene preset and animation are switched off only when
        /// the custom image was the active scene, so a built-in scene keeps running.
        /// </summary>
        private void ClearFxBackgroundImage()
        {
            fxBackgroundImagePath = string.Empty;
            if (string.Equals(fxBackgroundScenePreset, "CUSTOM IMAGE", StringComparison.OrdinalIgnoreCase))
            {
                fxBackgroundScenePreset = "OFF";
                fxAnimatedBackgroundEnabled = false;
            }
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Reports one of three states: sprite off or no path set, path set but file gone, or the
        /// sprite's file name without its folder.
        /// </summary>
        private string GetFxParticleImageStatus()
        {
            if (!fxParticleImageEnabled || string.IsNullOrWhiteSpace(fxParticleImagePath))
            {
                return "Procedural particles";
            }
            if (!File.Exists(fxParticleImagePath))
            {
                return "Custom sprite missing - procedural fallback active";
            }
            return "Custom sprite: " + Path.GetFileName(fxParticleImagePath);
        }

        /// <summary>
        /// Returns "Off" when the animation is disabled. For the CUSTOM IMAGE preset it reports the
        /// image as missing or gives its file name. For any other preset it returns the preset name
        /// as stored.
        /// </summary>
        private string GetFxBackgroundSceneStatus()
        {
            if (!fxAnimatedBackgroundEnabled) return "Off";
            if (string.Equals(fxBackgroundScenePreset, "CUSTOM IMAGE", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(fxBackgroundImagePath)) return "Custom image missing";
                return "Custom image parallax: " + Path.GetFileName(fxBackgroundImagePath);
            }
            return fxBackgroundScenePreset;
        }


        /// <summary>
        /// Builds one status line from the current snapshot. A rate of 0.1 or less shows as idle,
        /// numbers use the invariant culture, and the adaptive scale becomes a percentage. For
        /// example: "58 FPS  •  120/320 particles  •  3.4 ms render work  •  GPU tier 2  •
        /// adaptive 75%".
        /// </summary>
        private string FormatFxRendererStats()
        {
            MainFxRenderStats stats = GetProfessionalFxStats();
            string fps = stats.FramesPerSecond <= 0.1 ? "idle" : stats.FramesPerSecond.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " FPS";
            return fps +
                   "  •  " + stats.ActiveParticles.ToString() + "/" + stats.ParticleBudget.ToString() + " particles" +
                   "  •  " + stats.FrameTimeMilliseconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ms render work" +
                   "  •  GPU tier " + stats.RenderTier.ToString() +
                   "  •  adaptive " + (stats.AdaptiveQualityScale * 100.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
    }
}

/*
 * Keeps five favorite slots of particle-effect settings and moves settings between them and the
 * live layers. A slot can be filled from the Regular layer's live fields, from a cloud preset,
 * from an imported image file, or from the Custom Image Layer. Loading sends a slot back to one of
 * those two live layers. Image favorites get their own copy of the picture in the FX asset folder,
 * named after the slot. Most methods that change state end the same way: they update the favorite
 * object, clear the particles of the affected layer, call ConfigureProfessionalFxRenderer and then
 * SaveSettings. AppendCustomParticleFavoriteSettings writes every slot out as key=value lines.
 */
using System;
using System.IO;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the renderer layer for one slot. LayerId is slotIndex + 1, so slot 0 becomes
        /// layer 1. Layer 0 is left for the Regular layer, which LoadCustomParticleFavorite clears
        /// with id 0. A null favorite still gives a layer, but a disabled one that holds the
        /// defaults below.
        /// </summary>
        private CustomParticleLayerConfiguration CreateFavoriteCustomParticleLayerConfiguration(int slotIndex, CustomParticleFavorite favorite)
        {
            // Each number is clamped with Max(low, Min(high, value)). For example, AmountLimit 200
            // becomes 150 and 0 becomes 3. The layer is Enabled only when the slot is both Saved
            // and Active. ImageEnabled also needs the image source to be available, so a missing
            // file makes the layer drop its image while ImagePath is kept.
            return new CustomParticleLayerConfiguration
            {
                LayerId = slotIndex + 1,
                Enabled = favorite != null && favorite.Saved && favorite.Active,
                FlowMode = NormalizeCustomParticleFlow(favorite == null ? null : favorite.FlowMode),
                DriftMode = NormalizeCustomParticleDrift(favorite == null ? null : favorite.DriftMode),
                SpawnPattern = NormalizeCustomParticleSpawnPattern(favorite == null ? null : favorite.SpawnPattern),
                Shape = NormalizeCustomParticleShape(favorite == null ? null : favorite.Shape),
                ColorMode = NormalizeCustomParticleColorMode(favorite == null ? null : favorite.ColorMode),
                FadeMode = NormalizeCustomParticleFadeMode(favorite == null ? null : favorite.FadeMode),
                WindStrength = Math.Max(0.0, Math.Min(1.0, favorite == null ? 0.35 : favorite.WindStrength)),
                GravityStrength = Math.Max(-1.0, Math.Min(1.0, favorite == null ? 0.0 : favorite.GravityStrength)),
                TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, favorite == null ? 0.25 : favorite.TurbulenceStrength)),
                SpinRate = Math.Max(-360.0, Math.Min(360.0, favorite == null ? 0.0 : favorite.SpinRate)),
                SpeedVariation = Math.Max(0.0, Math.Min(0.9, favorite == null ? 0.2 : favorite.SpeedVariation)),
                SizeVariation = Math.Max(0.0, Math.Min(0.9, favorite == null ? 0.25 : favorite.SizeVariation)),
                LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, favorite == null ? 1.0 : favorite.LifetimeMultiplier)),
                AmountLimit = Math.Max(3, Math.Min(150, favorite == null ? 80 : favorite.AmountLimit)),
                DensityMultiplier = Math.Max(0.25, Math.Min(2.5, favorite == null ? 1.0 : favorite.DensityMultiplier)),
                SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, favorite == null ? 1.0 : favorite.SpeedMultiplier)),
                OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, favorite == null ? 1.0 : favorite.OpacityMultiplier)),
                SizeMultiplier = Math.Max(0.35, Math.Min(2.5, favorite == null ? 1.0 : favorite.SizeMultiplier)),
                TintHex = NormalizeCustomParticleTintHex(favorite == null ? null : favorite.TintHex),
                SecondaryTintHex = NormalizeCustomParticleTintHex(favorite == null ? null : favorite.SecondaryTintHex),
                ImageEnabled = favorite != null && favorite.ImageEnabled && IsCustomParticleImageSourceAvailable(favorite.ImagePath),
                ImagePath = favorite == null ? string.Empty : (favorite.ImagePath ?? string.Empty)
            };
        }

        /// <summary>
        /// Gives a display name that fits on one settings line. Null or blank input becomes
        /// "Favorite N", where N is slotIndex + 1.
        /// </summary>
        private string NormalizeCustomParticleFavoriteName(string value, int slotIndex)
        {
            string fallback = "Favorite " + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }
            // CR and LF become spaces and '=' becomes '-'. This keeps a name from starting a new
            // line or adding a second '=' to the key=value lines written by
            // AppendCustomParticleFavoriteSettings.
            string cleaned = value.Replace("\r", " ").Replace("\n", " ").Replace("=", "-").Trim();
            // Repeats until no double space is left. For example, "A\r\nB" first becomes "A  B"
            // and then "A B".
            while (cleaned.Contains("  "))
            {
                cleaned = cleaned.Replace("  ", " ");
            }
            // Cuts to 32 characters, then trims again, so a space left at the cut is dropped and
            // the result can be shorter than 32.
            if (cleaned.Length > 32)
            {
                cleaned = cleaned.Substring(0, 32).Trim();
            }
            // Falls back to the default name if cleaning left nothing.
            return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
        }

        /// <summary>
        /// Snapshots the Regular layer's current image path, customParticleImagePath, into the
        /// slot.
        /// </summary>
        private string SnapshotCustomParticleFavoriteImage(int slotIndex)
        {
            return SnapshotCustomParticleFavoriteImage(slotIndex, customParticleImagePath);
        }

        /// <summary>
        /// Copies an image into the asset folder under a name tied to the slot. Returns the full
        /// destination path, or an empty string when the source is missing, has an unsupported
        /// extension, or any step throws.
        /// </summary>
        private string SnapshotCustomParticleFavoriteImage(int slotIndex, string sourcePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    return string.Empty;
                }

                // The extension is lowercased before the check, so ".PNG" is accepted. The copy
                // keeps the lowercased extension: "photo.JPG" for slot 1 becomes
                // "custom-particle-favorite-2.jpg".
                string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                if (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".bmp" && extension != ".tif" && extension != ".tiff")
                {
                    return string.Empty;
                }

                string assetFolder = GetFxAssetFolder();
                string stem = "custom-particle-favorite-" + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                string destination = Path.Combine(assetFolder, stem + extension);
                string fullSource = Path.GetFullPath(sourcePath);
                string fullDestination = Path.GetFullPath(destination);
                // Skips the copy when the source already is the destination, for example when a
                // favorite's own snapshot is snapshotted again. Paths are compared
                // case-insensitively.
                if (!string.Equals(fullSource, fullDestination, StringComparison.OrdinalIgnoreCase))
                {
                    CopyCustomParticleFileTransactionally(fullSource, fullDestination);
                }

                // Hands the slot's stem pattern to the sibling cleanup together with the file to
                // keep. Images the slot stored under other extensions are therefore targeted.
                CleanupCustomParticleSiblingAssets(assetFolder, stem + ".*", fullDestination);
                return fullDestination;
            }
            catch (Exception ex)
            {
                // The error is logged and becomes an empty string. Callers detect the failure by
                // passing the result to IsCustomParticleImageSourceAvailable.
                AppLogger.Error("Custom particle favorite image snapshot failed.", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Stores the Regular layer's live settings in a slot. Each value is normalized or clamped
        /// to the same ranges that CreateFavoriteCustomParticleLayerConfiguration uses.
        /// </summary>
        private bool SaveCustomParticleFavorite(int slotIndex, string requestedName, out string status)
        {
            status = string.Empty;
            CustomParticleFavorite favorite = GetCustomParticleFavorite(slotIndex);
            if (favorite == null)
            {
                status = "That favorite slot is unavailable.";
                return false;
            }

            // The slot's on/off state is read before the update and written back, so saving never
            // turns a slot on or off.
            bool wasActive = favorite.Active;
            favorite.Saved = true;
            favorite.Active = wasActive;
            favorite.Name = NormalizeCustomParticleFavoriteName(requestedName, slotIndex);
            favorite.FlowMode = NormalizeCustomParticleFlow(customParticleFlowMode);
            favorite.DriftMode = NormalizeCustomParticleDrift(customParticleDriftMode);
            favorite.SpawnPattern = NormalizeCustomParticleSpawnPattern(customParticleSpawnPattern);
            favorite.Shape = NormalizeCustomParticleShape(customParticleShape);
            favorite.ColorMode = NormalizeCustomParticleColorMode(customParticleColorMode);
            favorite.FadeMode = NormalizeCustomParticleFadeMode(customParticleFadeMode);
            favorite.WindStrength = Math.Max(0.0, Math.Min(1.0, customParticleWindStrength));
            favorite.GravityStrength = Math.Max(-1.0, Math.Min(1.0, customParticleGravityStrength));
            favorite.TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, customParticleTurbulenceStrength));
            favorite.SpinRate = Math.Max(-360.0, Math.Min(360.0, customParticleSpinRate));
            favorite.SpeedVariation = Math.Max(0.0, Math.Min(0.9, customParticleSpeedVariation));
            favorite.SizeVariation = Math.Max(0.0, Math.Min(0.9, customParticleSizeVariation));
            favorite.LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, customParticleLifetimeMultiplier));
            favorite.AmountLimit = Math.Max(3, Math.Min(150, customParticleAmountLimit));
            favorite.DensityMultiplier = Math.Max(0.25, Math.Min(2.5, customParticleDensityMultiplier));
            favorite.SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, customParticleSpeedMultiplier));
            favorite.OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, customParticleOpacityMultiplier));
            favorite.SizeMultiplier = Math.Max(0.35, Math.Min(2.5, customParticleSizeMultiplier));
            favorite.TintHex = NormalizeCustomParticleTintHex(customParticleTintHex);
            favorite.SecondaryTintHex = NormalizeCustomParticleTintHex(customParticleSecondaryTintHex);
            // This path always stores a shape-only favorite. Any image reference the slot had is
            // dropped, even when the Regular layer is showing an image.
            favorite.ImagePath = string.Empty;
            favorite.ImageEnabled = false;

            // Editing a live favorite starts a fresh visual simulation for that layer only.
            if (favorite.Active)
            {
                ClearCustomParticleLayerParticles(slotIndex + 1);
            }
            // The renderer is reconfigured from the updated slots before the settings are written
            // to disk. The other save paths here keep the same order.
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            // Example: a slot named "Dust" at index 2 that is active gives "Dust saved to slot 3
            // and refreshed live.".
            status = favorite.Name + " saved to slot " + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + (favorite.Active ? " and refreshed live." : ".");
            return true;
        }


        /// <summary>
        /// Fills a slot from a cloud preset. The preset and its cached image are checked before the
        /// slot is checked.
        /// </summary>
        private bool SaveCustomParticleCloudPresetToFavorite(int presetIndex, int slotIndex, string requestedName, out string status)
        {
            status = string.Empty;
            CustomParticlePresetDefinition preset = GetCustomParticlePreset(presetIndex);
            CustomParticleFavorite favorite = GetCustomParticleFavorite(slotIndex);
            if (preset == null || !IsCustomParticleImageSourceAvailable(preset.CachedImagePath))
            {
                status = "That cloud preset image is unavailable.";
                return false;
            }
            if (favorite == null)
            {
                status = "That favorite slot is unavailable.";
                return false;
            }

            // The image is copied before any field is touched. If the copy fails, the method
            // returns with the favorite's settings unchanged.
            string snapshotPath = SnapshotCustomParticleFavoriteImage(slotIndex, preset.CachedImagePath);
            if (!IsCustomParticleImageSourceAvailable(snapshotPath))
            {
                status = "The cloud preset could not be safely copied into that Favorite; the existing Favorite was preserved.";
                return false;
            }

            // Tuning values come from GetCustomParticlePresetRuntimeSettings and are stored as
            // given. Only the mode strings and tints pass through the normalizers.
            CustomParticlePresetRuntimeSettings settings = GetCustomParticlePresetRuntimeSettings(preset);
            bool wasActive = favorite.Active;
            favorite.Saved = true;
            favorite.Active = wasActive;
            favorite.Name = NormalizeCustomParticleFavoriteName(requestedName, slotIndex);
            favorite.FlowMode = NormalizeCustomParticleFlow(settings.FlowMode);
            favorite.DriftMode = NormalizeCustomParticleDrift(settings.DriftMode);
            favorite.SpawnPattern = NormalizeCustomParticleSpawnPattern(settings.SpawnPattern);
            // Image favorites always store SOFT DOT and SOLID. SaveCustomParticleImageFavorite and
            // the image branch of LoadCustomParticleFavorite set the same pair.
            favorite.Shape = "SOFT DOT";
            favorite.ColorMode = "SOLID";
            favorite.FadeMode = NormalizeCustomParticleFadeMode(preset.FadeMode);
            favorite.WindStrength = settings.WindStrength;
            favorite.GravityStrength = settings.GravityStrength;
            favorite.TurbulenceStrength = settings.TurbulenceStrength;
            favorite.SpinRate = settings.SpinRate;
            favorite.SpeedVariation = settings.SpeedVariation;
            favorite.SizeVariation = settings.SizeVariation;
            favorite.LifetimeMultiplier = settings.LifetimeMultiplier;
            favorite.AmountLimit = settings.AmountLimit;
            favorite.DensityMultiplier = settings.DensityMultiplier;
            favorite.SpeedMultiplier = settings.SpeedMultiplier;
            favorite.OpacityMultiplier = settings.OpacityMultiplier;
            favorite.SizeMultiplier = settings.SizeMultiplier;
            favorite.TintHex = NormalizeCustomParticleTintHex(preset.TintHex);
            favorite.SecondaryTintHex = NormalizeCustomParticleTintHex(preset.SecondaryTintHex);
            favorite.ImageEnabled = true;
            favorite.ImagePath = snapshotPath;

            // For a live slot, the master FX switch is made sure to be on, and the layer's
            // existing particles are cleared so they restart with the new image.
            if (favorite.Active)
            {
                EnsureCustomParticleFxMasterEnabled();
                ClearCustomParticleLayerParticles(slotIndex + 1);
            }
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            // The status names the preset rather than the favorite name that was stored.
            status = preset.Name + " saved directly to Favorite " + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " with its current independent cloud behavior and tuning.";
            return true;
        }

        /// <summary>
        /// Imports an image file from outside straight into a slot. If the slot already held a
        /// setup, its tuning is kept and only the image and name change.
        /// </summary>
        private bool ImportCustomParticleImageToFavorite(int slotIndex, string sourcePath, string requestedName, out string status)
        {
            status = string.Empty;
            CustomParticleFavorite favorite = GetCustomParticleFavorite(slotIndex);
            if (favorite == null)
            {
                status = "That favorite slot is unavailable.";
                return false;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    status = "The selected favorite image does not exist.";
                    return false;
                }

                FileInfo info = new FileInfo(sourcePath);
                // Accepts 1 byte up to 25165824 bytes (24 × 1024 × 1024, matching the 24 MB
                // message). Empty files are refused.
                if (info.Length <= 0 || info.Length > 25165824L)
                {
                    status = "Choose a favorite image smaller than 24 MB.";
                    return false;
                }

                string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                // Uses the same extension list as SnapshotCustomParticleFavoriteImage, compared
                // after lowercasing.
                if (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".bmp" && extension != ".tif" && extension != ".tiff")
                {
                    status = "Supported formats: PNG, JPG, BMP, TIFF. Transparent PNG is recommended.";
                    return false;
                }

                string assetFolder = GetFxAssetFolder();
                string stem = "custom-particle-favorite-" + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                string destination = Path.Combine(assetFolder, stem + extension);
                string fullSource = Path.GetFullPath(sourcePath);
                string fullDestination = Path.GetFullPath(destination);
                // The copy is skipped when the chosen file already is this slot's stored image.
                // The sibling cleanup then targets the slot's images under other extensions.
                if (!string.Equals(fullSource, fullDestination, StringComparison.OrdinalIgnoreCase))
                {
                    CopyCustomParticleFileTransactionally(fullSource, fullDestination);
                }
                CleanupCustomParticleSiblingAssets(assetFolder, stem + ".*", fullDestination);

                // Both flags are read before anything is written. The defaults below apply only to
                // a slot that was never saved, for example a fresh slot that gets FLOAT, 45
                // particles and a 20 degree spin.
                bool wasSaved = favorite.Saved;
                bool wasActive = favorite.Active;
                if (!wasSaved)
                {
                    favorite.FlowMode = "FLOAT";
                    favorite.DriftMode = "NO WIND";
                    favorite.SpawnPattern = "RANDOM FIELD";
                    favorite.Shape = "SOFT DOT";
                    favorite.ColorMode = "SOLID";
                    favorite.FadeMode = "SMOOTH";
                    favorite.WindStrength = 0.2;
                    favorite.GravityStrength = 0.0;
                    favorite.TurbulenceStrength = 0.25;
                    favorite.SpinRate = 20.0;
                    favorite.SpeedVariation = 0.18;
                    favorite.SizeVariation = 0.2;
                    favorite.LifetimeMultiplier = 1.0;
                    favorite.AmountLimit = 45;
                    favorite.DensityMultiplier = 0.8;
                    favorite.SpeedMultiplier = 0.8;
                    favorite.OpacityMultiplier = 0.9;
                    favorite.SizeMultiplier = 1.0;
                    favorite.TintHex = "#FFFFFFFF";
                    favorite.SecondaryTintHex = "#FFB57CFF";
                }
                favorite.Saved = true;
                // Active is written back unchanged, so an import neither starts nor stops the
                // slot.
                favorite.Active = wasActive;
                favorite.Name = NormalizeCustomParticleFavoriteName(requestedName, slotIndex);
                favorite.ImageEnabled = true;
                // The full destination path is stored, not the user's original path, so the
                // favorite keeps working if the original file is moved.
                favorite.ImagePath = fullDestination;

                // A running slot is restarted: the master FX is made sure to be on and the old
                // particles are cleared, so the new image shows at once.
                if (favorite.Active)
                {
                    EnsureCustomParticleFxMasterEnabled();
                    ClearCustomParticleLayerParticles(slotIndex + 1);
                }

                ConfigureProfessionalFxRenderer();
                SaveSettings();
                status = favorite.Name + " favorite image uploaded. Its behavior and tuning stay independent from Regular, Custom Image and Cloud layers.";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the file checks or the copy is logged and reported with a
                // general message. No favorite field has been changed at that point.
                AppLogger.Error("Favorite particle image import failed.", ex);
                status = "The favorite image could not be imported.";
                return false;
            }
        }

        /// <summary>
        /// Copies the Custom Image Layer, with its image, into a slot.
        /// EnsureCustomParticleDualLaneState runs before customParticleImageCreatorLayer is read,
        /// as it does in LoadCustomParticleFavorite and ClearCustomParticleFavorite.
        /// </summary>
        private bool SaveCustomParticleImageFavorite(int slotIndex, string requestedName, out string status)
        {
            status = string.Empty;
            EnsureCustomParticleDualLaneState();
            if (!customParticleImageCreatorLayer.Saved || !IsCustomParticleImageSourceAvailable(customParticleImageCreatorLayer.ImagePath))
            {
                status = "Upload or copy an image into the Custom Image Layer first.";
                return false;
            }

            CustomParticleFavorite favorite = GetCustomParticleFavorite(slotIndex);
            if (favorite == null)
            {
                status = "That favorite slot is unavailable.";
                return false;
            }

            // As with cloud presets, the snapshot comes first. On failure, the slot's settings
            // stay as they were.
            string snapshotPath = SnapshotCustomParticleFavoriteImage(slotIndex, customParticleImageCreatorLayer.ImagePath);
            if (!IsCustomParticleImageSourceAvailable(snapshotPath))
            {
                status = "The Custom Image Layer could not be safely copied into that Favorite; the existing Favorite was preserved.";
                return false;
            }

            bool wasActive = favorite.Active;
            // The live layer is a CustomParticleFavorite too. Its values are clamped here to the
            // same ranges as a regular save.
            CustomParticleFavorite liveLayer = customParticleImageCreatorLayer;
            favorite.Saved = true;
            favorite.Active = wasActive;
            favorite.Name = NormalizeCustomParticleFavoriteName(requestedName, slotIndex);
            favorite.FlowMode = NormalizeCustomParticleFlow(liveLayer.FlowMode);
            favorite.DriftMode = NormalizeCustomParticleDrift(liveLayer.DriftMode);
            favorite.SpawnPattern = NormalizeCustomParticleSpawnPattern(liveLayer.SpawnPattern);
            favorite.Shape = "SOFT DOT";
            favorite.ColorMode = "SOLID";
            favorite.FadeMode = NormalizeCustomParticleFadeMode(liveLayer.FadeMode);
            favorite.WindStrength = Math.Max(0.0, Math.Min(1.0, liveLayer.WindStrength));
            favorite.GravityStrength = Math.Max(-1.0, Math.Min(1.0, liveLayer.GravityStrength));
            favorite.TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, liveLayer.TurbulenceStrength));
            favorite.SpinRate = Math.Max(-360.0, Math.Min(360.0, liveLayer.SpinRate));
            favorite.SpeedVariation = Math.Max(0.0, Math.Min(0.9, liveLayer.SpeedVariation));
            favorite.SizeVariation = Math.Max(0.0, Math.Min(0.9, liveLayer.SizeVariation));
            favorite.LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, liveLayer.LifetimeMultiplier));
            favorite.AmountLimit = Math.Max(3, Math.Min(150, liveLayer.AmountLimit));
            favorite.DensityMultiplier = Math.Max(0.25, Math.Min(2.5, liveLayer.DensityMultiplier));
            favorite.SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, liveLayer.SpeedMultiplier));
            favorite.OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, liveLayer.OpacityMultiplier));
            favorite.SizeMultiplier = Math.Max(0.35, Math.Min(2.5, liveLayer.SizeMultiplier));
            favorite.TintHex = NormalizeCustomParticleTintHex(liveLayer.TintHex);
            favorite.SecondaryTintHex = NormalizeCustomParticleTintHex(liveLayer.SecondaryTintHex);
            favorite.ImagePath = snapshotPath;
            favorite.ImageEnabled = true;

            // Only a running slot has its particles cleared. An inactive slot just gets new
            // settings, which take effect when it is turned on.
            if (favorite.Active)
            {
                ClearCustomParticleLayerParticles(slotIndex + 1);
            }

            ConfigureProfessionalFxRenderer();
            SaveSettings();
            status = favorite.Name + " saved from the Custom Image Layer to Favorite " + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + (favorite.Active ? " and refreshed live." : ".");
            return true;
        }
        /// <summary>
        /// Sends a saved slot back to exactly one live layer. Image favorites with an available
        /// file go to the Custom Image Layer, and all others go to the Regular layer.
        /// </summary>
        private bool LoadCustomParticleFavorite(int slotIndex, out string status)
        {
            status = string.Empty;
            CustomParticleFavorite favorite = GetCustomParticleFavorite(slotIndex);
            if (favorite == null || !favorite.Saved)
            {
                status = "Favorite slot " + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " is empty.";
                return false;
            }

            // A favorite whose image file is gone fails this test. It falls through to the Regular
            // branch, which loads its tuning with the image turned off.
            if (favorite.ImageEnabled && IsCustomParticleImageSourceAvailable(favorite.ImagePath))
            {
                EnsureCustomParticleDualLaneState();
                CustomParticleFavorite liveLayer = customParticleImageCreatorLayer;
                liveLayer.Saved = true;
                // Loading into the Custom Image Layer always marks it as saved and running,
                // whatever its earlier state.
                liveLayer.Active = true;
                liveLayer.Name = NormalizeCustomParticleFavoriteName(favorite.Name, slotIndex);
                liveLayer.FlowMode = NormalizeCustomParticleFlow(favorite.FlowMode);
                liveLayer.DriftMode = NormalizeCustomParticleDrift(favorite.DriftMode);
                liveLayer.SpawnPattern = NormalizeCustomParticleSpawnPattern(favorite.SpawnPattern);
                liveLayer.Shape = "SOFT DOT";
                liveLayer.ColorMode = "SOLID";
                liveLayer.FadeMode = NormalizeCustomParticleFadeMode(favorite.FadeMode);
                liveLayer.WindStrength = favorite.WindStrength;
                liveLayer.GravityStrength = favorite.GravityStrength;
                liveLayer.TurbulenceStrength = favorite.TurbulenceStrength;
                liveLayer.SpinRate = favorite.SpinRate;
                liveLayer.SpeedVariation = favorite.SpeedVariation;
                liveLayer.SizeVariation = favorite.SizeVariation;
                liveLayer.LifetimeMultiplier = favorite.LifetimeMultiplier;
                liveLayer.AmountLimit = favorite.AmountLimit;
                liveLayer.DensityMultiplier = favorite.DensityMultiplier;
                liveLayer.SpeedMultiplier = favorite.SpeedMultiplier;
                liveLayer.OpacityMultiplier = favorite.OpacityMultiplier;
                liveLayer.SizeMultiplier = favorite.SizeMultiplier;
                liveLayer.TintHex = NormalizeCustomParticleTintHex(favorite.TintHex);
                liveLayer.SecondaryTintHex = NormalizeCustomParticleTintHex(favorite.SecondaryTintHex);
                liveLayer.ImageEnabled = true;
                // The live layer points at the favorite's own snapshot file, not a fresh copy.
                // That is why ClearCustomParticleFavorite checks this path and shuts the layer
                // down when it deletes that file.
                liveLayer.ImagePath = favorite.ImagePath;
                EnsureCustomParticleFxMasterEnabled();
                // Only the Custom Image Layer's particles are cleared. The Regular layer and the
                // slot's own layer keep theirs.
                ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);
                ConfigureProfessionalFxRenderer();
                SaveSettings();
                status = NormalizeCustomParticleFavoriteName(favorite.Name, slotIndex) + " loaded into the Custom Image Layer. Regular particles were left unchanged.";
                return true;
            }

            // The Regular branch turns the custom particle system on and clamps every value again
            // on the way in, in case the stored settings are out of range.
            customParticleSystemEnabled = true;
            customParticleFlowMode = NormalizeCustomParticleFlow(favorite.FlowMode);
            customParticleDriftMode = NormalizeCustomParticleDrift(favorite.DriftMode);
            customParticleSpawnPattern = NormalizeCustomParticleSpawnPattern(favorite.SpawnPattern);
            customParticleShape = NormalizeCustomParticleShape(favorite.Shape);
            customParticleColorMode = NormalizeCustomParticleColorMode(favorite.ColorMode);
            customParticleFadeMode = NormalizeCustomParticleFadeMode(favorite.FadeMode);
            customParticleWindStrength = Math.Max(0.0, Math.Min(1.0, favorite.WindStrength));
            customParticleGravityStrength = Math.Max(-1.0, Math.Min(1.0, favorite.GravityStrength));
            customParticleTurbulenceStrength = Math.Max(0.0, Math.Min(1.0, favorite.TurbulenceStrength));
            customParticleSpinRate = Math.Max(-360.0, Math.Min(360.0, favorite.SpinRate));
            customParticleSpeedVariation = Math.Max(0.0, Math.Min(0.9, favorite.SpeedVariation));
            customParticleSizeVariation = Math.Max(0.0, Math.Min(0.9, favorite.SizeVariation));
            customParticleLifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, favorite.LifetimeMultiplier));
            customParticleAmountLimit = Math.Max(3, Math.Min(150, favorite.AmountLimit));
            customParticleDensityMultiplier = Math.Max(0.25, Math.Min(2.5, favorite.DensityMultiplier));
            customParticleSpeedMultiplier = Math.Max(0.25, Math.Min(2.5, favorite.SpeedMultiplier));
            customParticleOpacityMultiplier = Math.Max(0.15, Math.Min(1.5, favorite.OpacityMultiplier));
            customParticleSizeMultiplier = Math.Max(0.35, Math.Min(2.5, favorite.SizeMultiplier));
            customParticleTintHex = NormalizeCustomParticleTintHex(favorite.TintHex);
            customParticleSecondaryTintHex = NormalizeCustomParticleTintHex(favorite.SecondaryTintHex);
            // Only the image flag is cleared. customParticleImagePath is left as it was, so
            // turning the image back on later finds the earlier file.
            customParticleImageEnabled = false;

            // Loading a regular layer always restarts that layer cleanly.
            EnsureCustomParticleFxMasterEnabled();
            // Layer 0 is the Regular layer. Clearing it makes the loaded settings start from an
            // empty field.
            ClearCustomParticleLayerParticles(0);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            status = NormalizeCustomParticleFavoriteName(favorite.Name, slotIndex) + " loaded into the Regular Particle Layer. Custom Image Layer was left unchanged.";
            return true;
        }



        /// <summary>
        /// Turns one saved slot's layer on or off. Unsaved slots are refused with a status asking
        /// the user to save first.
        /// </summary>
        private bool SetCustomParticleFavoriteActive(int slotIndex, bool active, out string status)
        {
            status = string.Empty;
            CustomParticleFavorite favorite = GetCustomParticleFavorite(slotIndex);
            if (favorite == null || !favorite.Saved)
            {
                status = "Save a setup in slot " + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " before turning it on.";
                return false;
            }

            favorite.Active = active;
            // Turning a slot on makes sure the master FX is on but keeps the slot's existing
            // particles. Turning it off clears them, so nothing stays frozen on screen.
            if (active)
            {
                EnsureCustomParticleFxMasterEnabled();
            }
            if (!active)
            {
                ClearCustomParticleLayerParticles(slotIndex + 1);
            }
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            status = NormalizeCustomParticleFavoriteName(favorite.Name, slotIndex) + (active ? " is now running as its own layer." : " turned off.");
            return true;
        }

        private void StopAllCustomParticleFavorites()
        {
            // Walks slots 0 to 4 and clears layers 1 to 5. The particles are cleared even when a
            // slot comes back null.
            for (int index = 0; index < 5; index++)
            {
                CustomParticleFavorite favorite = GetCustomParticleFavorite(index);
                if (favorite != null)
                {
                    favorite.Active = false;
                }
                ClearCustomParticleLayerParticles(index + 1);
            }
            // The renderer is reconfigured and the settings are saved once, after the whole loop
            // rather than for each slot.
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Empties a slot. It turns the slot off, deletes every image file stored under the slot's
        /// stem, detaches any live layer that uses one of those files, and then replaces the
        /// favorite with a new one.
        /// </summary>
        private void ClearCustomParticleFavorite(int slotIndex)
        {
            CustomParticleFavorite favorite = GetCustomParticleFavorite(slotIndex);
            if (favorite == null)
            {
                return;
            }

            favorite.Active = false;
            ClearCustomParticleLayerParticles(slotIndex + 1);

            string stem = "custom-particle-favorite-" + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                string folder = GetFxAssetFolder();
                // The pattern stem + ".*" matches the slot's image under any extension, for
                // example both custom-particle-favorite-2.png and custom-particle-favorite-2.jpg.
                foreach (string file in Directory.GetFiles(folder, stem + ".*"))
                {
                    try
                    {
                        // If the removed saved image is also the loaded custom image, clear that too.
                        if (!string.IsNullOrWhiteSpace(customParticleImagePath) && string.Equals(Path.GetFullPath(customParticleImagePath), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
                        {
                            customParticleImageEnabled = false;
                            customParticleImagePath = string.Empty;
                            ClearCustomParticleLayerParticles(0);
                        }
                        // Called before each check, so customParticleImageCreatorLayer is ready
                        // even on the first file.
                        EnsureCustomParticleDualLaneState();
                        // The Custom Image Layer is marked unsaved as well as inactive, because
                        // its only image was this file. This is the link
                        // LoadCustomParticleFavorite creates by pointing the layer at a favorite's
                        // snapshot.
                        if (!string.IsNullOrWhiteSpace(customParticleImageCreatorLayer.ImagePath) && string.Equals(Path.GetFullPath(customParticleImageCreatorLayer.ImagePath), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
                        {
                            customParticleImageCreatorLayer.Active = false;
                            customParticleImageCreatorLayer.Saved = false;
                            customParticleImageCreatorLayer.ImageEnabled = false;
                            customParticleImageCreatorLayer.ImagePath = string.Empty;
                            ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);
                        }
                        // The delete runs only after the live references are cleared. If it
                        // throws, the layers already no longer point at the file.
                        File.Delete(file);
                    }
                    catch
                    {
                        // Leave any locked stale image for the next cleanup attempt.
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to find or list the folder is logged, and the slot is still reset
                // below.
                AppLogger.Error("Custom particle favorite image cleanup failed.", ex);
            }

            // A new object replaces the old one instead of having its fields reset, so every
            // setting is discarded. The name matches the fallback used by
            // NormalizeCustomParticleFavoriteName.
            customParticleFavorites[slotIndex] = new CustomParticleFavorite
            {
                Name = "Favorite " + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            // The reconfigure runs after the slot is replaced, so the renderer sees the empty
            // slot.
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }
        /// <summary>
        /// Builds a one-line summary for a slot, such as "ACTIVE - FLOAT - 45 max - CLOUD name".
        /// Unsaved or null slots give "Empty slot".
        /// </summary>
        private string DescribeCustomParticleFavorite(CustomParticleFavorite favorite)
        {
            if (favorite == null || !favorite.Saved)
            {
                return "Empty slot";
            }
            string shape = NormalizeCustomParticleShape(favorite.Shape);
            // For an image favorite, the shape text is replaced. A path that matches a known cloud
            // preset shows "CLOUD " plus the preset name, and any other path shows its file name.
            if (favorite.ImageEnabled && IsCustomParticleImageSourceAvailable(favorite.ImagePath))
            {
                CustomParticlePresetDefinition preset = GetCustomParticleCloudPresetFromSource(favorite.ImagePath);
                shape = preset != null ? "CLOUD " + preset.Name : System.IO.Path.GetFileName(favorite.ImagePath);
            }
            // AmountLimit is clamped to 3 to 150 for display only. The stored value is not
            // changed.
            return (favorite.Active ? "ACTIVE - " : "OFF - ") + NormalizeCustomParticleFlow(favorite.FlowMode) + " - " + Math.Max(3, Math.Min(150, favorite.AmountLimit)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " max - " + shape;
        }

        /// <summary>
        /// Writes 25 key=value lines for each of the five slots, 125 lines in all. A null builder
        /// writes nothing.
        /// </summary>
        private void AppendCustomParticleFavoriteSettings(System.Text.StringBuilder sb)
        {
            if (sb == null)
            {
                return;
            }
            for (int index = 0; index < 5; index++)
            {
                CustomParticleFavorite favorite = GetCustomParticleFavorite(index);
                // Keys join the slot number and the field name, for example
                // "CustomParticleFavorite3SpinRate=20".
                string prefix = "CustomParticleFavorite" + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Booleans are written lowercased, as "true" or "false".
                sb.AppendLine(prefix + "Saved=" + favorite.Saved.ToString().ToLowerInvariant());
                sb.AppendLine(prefix + "Active=" + favorite.Active.ToString().ToLowerInvariant());
                // The name is normalized before it is written, so a blank stored name is saved as
                // "Favorite N".
                sb.AppendLine(prefix + "Name=" + CleanSettingsValue(NormalizeCustomParticleFavoriteName(favorite.Name, index)));
                sb.AppendLine(prefix + "FlowMode=" + CleanSettingsValue(NormalizeCustomParticleFlow(favorite.FlowMode)));
                sb.AppendLine(prefix + "DriftMode=" + CleanSettingsValue(NormalizeCustomParticleDrift(favorite.DriftMode)));
                sb.AppendLine(prefix + "SpawnPattern=" + CleanSettingsValue(NormalizeCustomParticleSpawnPattern(favorite.SpawnPattern)));
                sb.AppendLine(prefix + "Shape=" + CleanSettingsValue(NormalizeCustomParticleShape(favorite.Shape)));
                sb.AppendLine(prefix + "ColorMode=" + CleanSettingsValue(NormalizeCustomParticleColorMode(favorite.ColorMode)));
                sb.AppendLine(prefix + "FadeMode=" + CleanSettingsValue(NormalizeCustomParticleFadeMode(favorite.FadeMode)));
                // "0.###" with the invariant culture keeps at most three decimals and always uses
                // '.' as the decimal point. For example, 0.35 gives "0.35", 0.1234 gives "0.123"
                // and 20 gives "20".
                sb.AppendLine(prefix + "WindStrength=" + favorite.WindStrength.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "GravityStrength=" + favorite.GravityStrength.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "TurbulenceStrength=" + favorite.TurbulenceStrength.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "SpinRate=" + favorite.SpinRate.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "SpeedVariation=" + favorite.SpeedVariation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "SizeVariation=" + favorite.SizeVariation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "LifetimeMultiplier=" + favorite.LifetimeMultiplier.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                // Numbers are written as stored, without clamping. Ranges are applied when the
                // values are loaded or used.
                sb.AppendLine(prefix + "AmountLimit=" + favorite.AmountLimit.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "DensityMultiplier=" + favorite.DensityMultiplier.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "SpeedMultiplier=" + favorite.SpeedMultiplier.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "OpacityMultiplier=" + favorite.OpacityMultiplier.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "SizeMultiplier=" + favorite.SizeMultiplier.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(prefix + "TintHex=" + CleanSettingsValue(NormalizeCustomParticleTintHex(favorite.TintHex)));
                sb.AppendLine(prefix + "SecondaryTintHex=" + CleanSettingsValue(NormalizeCustomParticleTintHex(favorite.SecondaryTintHex)));
                sb.AppendLine(prefix + "ImageEnabled=" + favorite.ImageEnabled.ToString().ToLowerInvariant());
                // ImagePath goes through CleanSettingsValue only, with no normalizing. An empty
                // path is written as an empty value.
                sb.AppendLine(prefix + "ImagePath=" + CleanSettingsValue(favorite.ImagePath));
            }
        }
    }
}

/*
 * Assembles the list of foreground particle layer configurations that the FX renderer consumes,
 * and manages the second "image" lane that sits beside the regular live lane. The list is built
 * from the live lane (layer id 0), the image-creator lane, five favorite slots and any active
 * built-in cloud presets, with every numeric setting clamped into a fixed range on the way out.
 * The image lane is held in the shared customParticleImageCreatorLayer object and changed through
 * import, toggle, clear and behavior-recipe methods. Each of these changes state, clears that
 * lane's particles, reconfigures the renderer and saves settings. A one-shot migration guarded by
 * customParticleDualLaneMigrationChecked moves an older single-image setup out of the live lane;
 * it runs before the image lane is read, unless loaded settings have already marked it done.
 * Image-lane settings round-trip through prefixed key=value lines written by one method and parsed
 * by another.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Net.Http;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Utils;
using System.Windows.Shapes;
using SIPSorcery.Net;
using Ellipse = System.Windows.Shapes.Ellipse;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using SystemFonts = System.Windows.SystemFonts;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Security.Cryptography;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpusDecoder = Concentus.Structs.OpusDecoder;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the configurations in a fixed order: the live lane first, then the image lane,
        /// then favorite slots 0 to 4, then active presets in index order. Callers get a new array
        /// each time, so the result can be kept without seeing later changes to the list.
        /// </summary>
        private CustomParticleLayerConfiguration[] BuildCustomParticleRenderLayers(bool isForeground)
        {
            // Background requests get an empty array, so every custom layer is foreground-only.
            if (!isForeground)
                return new CustomParticleLayerConfiguration[0];

            // Must run before the live-lane check below, because the migration can switch
            // customParticleSystemEnabled off when it moves a legacy image into the image lane.
            EnsureCustomParticleDualLaneState();

            // Capacity is only a hint: 7 covers the live lane, the image lane and five favorites,
            // plus presets up to the cloud cap. For example, a cap of 8 with 12 presets reserves
            // 15 slots, and the list still grows if more presets are active than that.
            var layers = new List<CustomParticleLayerConfiguration>(7 + Math.Min(CustomParticleCloudMaxPresets, CustomParticlePresetCount));

            if (customParticleSystemEnabled)
                layers.Add(CreateLiveCustomParticleLayerConfiguration());

            // These are the same four conditions as IsCustomParticleImageCreatorActive, written
            // inline here, so a change to one check needs the same change in the other.
            if (customParticleImageCreatorLayer.Active && customParticleImageCreatorLayer.Saved
                && customParticleImageCreatorLayer.ImageEnabled && IsCustomParticleImageSourceAvailable(customParticleImageCreatorLayer.ImagePath))
            {
                layers.Add(CreateImageCreatorLayerConfiguration());
            }

            // The five favorite slots are fixed. Empty (null), unsaved or inactive slots are
            // skipped without leaving a gap in the list.
            for (int i = 0; i < 5; i++)
            {
                CustomParticleFavorite favorite = GetCustomParticleFavorite(i);
                if (favorite == null || !favorite.Saved || !favorite.Active) continue;
                layers.Add(CreateFavoriteCustomParticleLayerConfiguration(i, favorite));
            }

            // Preset state is prepared before the active checks and lookups in the loop read it.
            EnsureCustomParticlePresetState();

            for (int presetIndex = 0; presetIndex < CustomParticlePresetCount; presetIndex++)
            {
                if (!IsCustomParticlePresetActive(presetIndex)) continue;

                CustomParticlePresetDefinition preset = GetCustomParticlePreset(presetIndex);
                // An active index with no preset definition is skipped instead of adding an empty
                // layer.
                if (preset == null) continue;

                layers.Add(CreateBuiltInPresetParticleLayerConfiguration(presetIndex, preset));
            }

            return layers.ToArray();
        }

        /// <summary>
        /// Snapshots the regular live lane as layer 0. Every numeric field is clamped to the same
        /// ranges that the image-lane builder and the settings loader use. For example, a stored
        /// AmountLimit of 500 becomes 150 and 0 becomes 3, and a GravityStrength of -2 becomes -1.
        /// Image fields are forced off, so this lane never carries an image.
        /// </summary>
        private CustomParticleLayerConfiguration CreateLiveCustomParticleLayerConfiguration()
        {
            return new CustomParticleLayerConfiguration
            {
                LayerId = 0,
                Enabled = customParticleSystemEnabled,
                FlowMode = NormalizeCustomParticleFlow(customParticleFlowMode),
                DriftMode = NormalizeCustomParticleDrift(customParticleDriftMode),
                SpawnPattern = NormalizeCustomParticleSpawnPattern(customParticleSpawnPattern),
                Shape = NormalizeCustomParticleShape(customParticleShape),
                ColorMode = NormalizeCustomParticleColorMode(customParticleColorMode),
                FadeMode = NormalizeCustomParticleFadeMode(customParticleFadeMode),
                WindStrength = Math.Max(0.0, Math.Min(1.0, customParticleWindStrength)),
                GravityStrength = Math.Max(-1.0, Math.Min(1.0, customParticleGravityStrength)),
                TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, customParticleTurbulenceStrength)),
                SpinRate = Math.Max(-360.0, Math.Min(360.0, customParticleSpinRate)),
                SpeedVariation = Math.Max(0.0, Math.Min(0.9, customParticleSpeedVariation)),
                SizeVariation = Math.Max(0.0, Math.Min(0.9, customParticleSizeVariation)),
                LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, customParticleLifetimeMultiplier)),
                AmountLimit = Math.Max(3, Math.Min(150, customParticleAmountLimit)),
                DensityMultiplier = Math.Max(0.25, Math.Min(2.5, customParticleDensityMultiplier)),
                SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, customParticleSpeedMultiplier)),
                OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, customParticleOpacityMultiplier)),
                SizeMultiplier = Math.Max(0.35, Math.Min(2.5, customParticleSizeMultiplier)),
                TintHex = NormalizeCustomParticleTintHex(customParticleTintHex),
                SecondaryTintHex = NormalizeCustomParticleTintHex(customParticleSecondaryTintHex),
                ImageEnabled = false,
                ImagePath = string.Empty
            };
        }

        /// <summary>
        /// Builds the image lane's configuration under CustomParticleImageCreatorLayerId. It runs
        /// the migration itself, so it is usable outside BuildCustomParticleRenderLayers. Shape and
        /// ColorMode are fixed to "SOFT DOT" and "SOLID" whatever the stored layer holds, and
        /// Enabled and ImageEnabled are recomputed from the saved, active and image-available
        /// checks instead of being taken from the stored flags. A null ImagePath becomes an empty
        /// string.
        /// </summary>
        private CustomParticleLayerConfiguration CreateImageCreatorLayerConfiguration()
        {
            EnsureCustomParticleDualLaneState();

            var layer = customParticleImageCreatorLayer;
            return new CustomParticleLayerConfiguration
            {
                LayerId = CustomParticleImageCreatorLayerId,
                Enabled = layer.Saved && layer.Active && layer.ImageEnabled && IsCustomParticleImageSourceAvailable(layer.ImagePath),
                FlowMode = NormalizeCustomParticleFlow(layer.FlowMode),
                DriftMode = NormalizeCustomParticleDrift(layer.DriftMode),
                SpawnPattern = NormalizeCustomParticleSpawnPattern(layer.SpawnPattern),
                Shape = "SOFT DOT",
                ColorMode = "SOLID",
                FadeMode = NormalizeCustomParticleFadeMode(layer.FadeMode),
                WindStrength = Math.Max(0.0, Math.Min(1.0, layer.WindStrength)),
                GravityStrength = Math.Max(-1.0, Math.Min(1.0, layer.GravityStrength)),
                TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, layer.TurbulenceStrength)),
                SpinRate = Math.Max(-360.0, Math.Min(360.0, layer.SpinRate)),
                SpeedVariation = Math.Max(0.0, Math.Min(0.9, layer.SpeedVariation)),
                SizeVariation = Math.Max(0.0, Math.Min(0.9, layer.SizeVariation)),
                LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, layer.LifetimeMultiplier)),
                AmountLimit = Math.Max(3, Math.Min(150, layer.AmountLimit)),
                DensityMultiplier = Math.Max(0.25, Math.Min(2.5, layer.DensityMultiplier)),
                SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, layer.SpeedMultiplier)),
                OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, layer.OpacityMultiplier)),
                SizeMultiplier = Math.Max(0.35, Math.Min(2.5, layer.SizeMultiplier)),
                TintHex = NormalizeCustomParticleTintHex(layer.TintHex),
                SecondaryTintHex = NormalizeCustomParticleTintHex(layer.SecondaryTintHex),
                ImageEnabled = layer.ImageEnabled && IsCustomParticleImageSourceAvailable(layer.ImagePath),
                ImagePath = layer.ImagePath ?? string.Empty
            };
        }

        /// <summary>
        /// Runs at most once, because the flag is set before any work is done. If the image lane is
        /// still unsaved and a legacy image path resolves, it copies the live lane's motion, size
        /// and tint settings into the image lane. Numbers are copied raw and only clamped later,
        /// when the configurations are built. It then switches off the live lane if the legacy
        /// image was showing, and clears the legacy image flag in every case.
        /// </summary>
        private void EnsureCustomParticleDualLaneState()
        {
            if (customParticleDualLaneMigrationChecked) return;
            customParticleDualLaneMigrationChecked = true;

            // The legacy image counts as showing only when its flag, the live lane and an
            // available image file are all true together.
            bool oldImageWasActive = customParticleImageEnabled && customParticleSystemEnabled && IsCustomParticleImageSourceAvailable(customParticleImagePath);

            // A lane that is already saved is never overwritten. In that case nothing is copied,
            // but the live lane can still be switched off below if the legacy image was showing.
            if (!customParticleImageCreatorLayer.Saved && IsCustomParticleImageSourceAvailable(customParticleImagePath))
            {
                customParticleImageCreatorLayer.Saved = true;
                // The lane comes over active only if the legacy image was actually visible, so a
                // legacy image that had been turned off is migrated switched off.
                customParticleImageCreatorLayer.Active = oldImageWasActive;
                customParticleImageCreatorLayer.Name = "Migrated Custom Image";
                customParticleImageCreatorLayer.FlowMode = NormalizeCustomParticleFlow(customParticleFlowMode);
                customParticleImageCreatorLayer.DriftMode = NormalizeCustomParticleDrift(customParticleDriftMode);
                customParticleImageCreatorLayer.SpawnPattern = NormalizeCustomParticleSpawnPattern(customParticleSpawnPattern);
                // The fixed shape and color mode match what CreateImageCreatorLayerConfiguration
                // forces for this lane.
                customParticleImageCreatorLayer.Shape = "SOFT DOT";
                customParticleImageCreatorLayer.ColorMode = "SOLID";
                customParticleImageCreatorLayer.FadeMode = NormalizeCustomParticleFadeMode(customParticleFadeMode);
                customParticleImageCreatorLayer.WindStrength = customParticleWindStrength;
                customParticleImageCreatorLayer.GravityStrength = customParticleGravityStrength;
                customParticleImageCreatorLayer.TurbulenceStrength = customParticleTurbulenceStrength;
                customParticleImageCreatorLayer.SpinRate = customParticleSpinRate;
                customParticleImageCreatorLayer.SpeedVariation = customParticleSpeedVariation;
                customParticleImageCreatorLayer.SizeVariation = customParticleSizeVariation;
                customParticleImageCreatorLayer.LifetimeMultiplier = customParticleLifetimeMultiplier;
                customParticleImageCreatorLayer.AmountLimit = customParticleAmountLimit;
                customParticleImageCreatorLayer.DensityMultiplier = customParticleDensityMultiplier;
                customParticleImageCreatorLayer.SpeedMultiplier = customParticleSpeedMultiplier;
                customParticleImageCreatorLayer.OpacityMultiplier = customParticleOpacityMultiplier;
                customParticleImageCreatorLayer.SizeMultiplier = customParticleSizeMultiplier;
                customParticleImageCreatorLayer.TintHex = NormalizeCustomParticleTintHex(customParticleTintHex);
                customParticleImageCreatorLayer.SecondaryTintHex = NormalizeCustomParticleTintHex(customParticleSecondaryTintHex);
                customParticleImageCreatorLayer.ImageEnabled = true;
                customParticleImageCreatorLayer.ImagePath = customParticleImagePath;
            }

            if (oldImageWasActive)
            {
                // The old single-image behavior allowed a normal image through the live lane.
                // Move it into the second lane and keep the regular lane clean going forward.
                customParticleSystemEnabled = false;
            }

            // After the first call, the legacy flag stays false, so later reads of the old
            // single-image setting always see it switched off.
            customParticleImageEnabled = false;
        }

        /// <summary>
        /// Reports whether the image lane will render. All four conditions must hold, and a saved
        /// lane whose file has gone missing counts as inactive.
        /// </summary>
        private bool IsCustomParticleImageCreatorActive()
        {
            EnsureCustomParticleDualLaneState();
            return customParticleImageCreatorLayer.Saved
                && customParticleImageCreatorLayer.Active
                && customParticleImageCreatorLayer.ImageEnabled
                && IsCustomParticleImageSourceAvailable(customParticleImageCreatorLayer.ImagePath);
        }

        /// <summary>
        /// Produces a one-line status, for example "ON - snow.png - FLOAT - 40 max". The flow name
        /// is normalized and the amount is clamped for display, so a stored 200 shows as 150. This
        /// status does not check ImageEnabled.
        /// </summary>
        private string GetCustomParticleImageCreatorStatus()
        {
            EnsureCustomParticleDualLaneState();
            if (!customParticleImageCreatorLayer.Saved || !IsCustomParticleImageSourceAvailable(customParticleImageCreatorLayer.ImagePath))
                return "No custom image loaded.";

            return (customParticleImageCreatorLayer.Active ? "ON - " : "OFF - ")
                + Path.GetFileName(customParticleImageCreatorLayer.ImagePath)
                + " - " + NormalizeCustomParticleFlow(customParticleImageCreatorLayer.FlowMode)
                + " - " + Math.Max(3, Math.Min(150, customParticleImageCreatorLayer.AmountLimit)).ToString(CultureInfo.InvariantCulture) + " max";
        }

        /// <summary>
        /// Turning the lane on is refused unless it is saved and its image is available; turning it
        /// off always succeeds. On, the FX master is switched on so the lane can show. Off, the
        /// lane's existing particles are cleared at once.
        /// </summary>
        private bool SetCustomParticleImageCreatorActive(bool active, out string status)
        {
            EnsureCustomParticleDualLaneState();

            if (active && (!customParticleImageCreatorLayer.Saved || !IsCustomParticleImageSourceAvailable(customParticleImageCreatorLayer.ImagePath)))
            {
                status = "Upload or copy an image into the Custom Image Layer first.";
                return false;
            }

            customParticleImageCreatorLayer.Active = active;
            if (active)
                EnsureCustomParticleFxMasterEnabled();
            else
                ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);

            // The renderer is reconfigured and settings are saved on both paths, so the new state
            // takes effect and survives a restart.
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            status = active ? "Custom Image Layer is ON." : "Custom Image Layer is OFF.";
            return true;
        }

        /// <summary>
        /// Validates the source file, copies it to a fixed name in the FX asset folder, removes
        /// sibling assets that share that name, then points the image lane at the copy and switches
        /// the lane on. It returns false with a user-facing status for every rejection or
        /// exception.
        /// </summary>
        private bool ImportCustomParticleImageToCreatorLayer(string sourcePath, out string status)
        {
            status = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    status = "The selected particle image does not exist.";
                    return false;
                }

                var info = new FileInfo(sourcePath);
                // The limit is 24 MiB, which is 25,165,824 bytes. Empty files are rejected as
                // well.
                const long maxImageBytes = 24L * 1024L * 1024L;
                if (info.Length <= 0 || info.Length > maxImageBytes)
                {
                    status = "Choose a particle image smaller than 24 MB.";
                    return false;
                }

                // Only the extension is checked, case-insensitively, so "photo.PNG" passes. The
                // file's contents are not inspected here.
                string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp" && ext != ".tif" && ext != ".tiff")
                {
                    status = "Supported formats: PNG, JPG, BMP, TIFF. Transparent PNG is recommended.";
                    return false;
                }

                string assetDir = GetFxAssetFolder();
                // The destination name is fixed and only the extension varies. For example,
                // importing a .jpg after a .png writes custom-particle-image-layer.jpg next to the
                // older .png.
                string destinationPath = Path.Combine(assetDir, "custom-particle-image-layer" + ext);
                string src = Path.GetFullPath(sourcePath);
                string dst = Path.GetFullPath(destinationPath);
                // The copy is skipped when the chosen file already is the destination, such as on
                // a re-import of the current asset. The paths are compared as full paths, ignoring
                // case.
                if (!string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                    CopyCustomParticleFileTransactionally(src, dst);
                // Cleanup is given the sibling pattern and the path to keep, so the file just
                // written is excluded from removal.
                CleanupCustomParticleSiblingAssets(assetDir, "custom-particle-image-layer.*", dst);

                // Running the one-time migration before setting the fields means any legacy
                // settings it copies in are overridden by the imported path and name, not the
                // other way round.
                EnsureCustomParticleDualLaneState();
                // These fields are set only after the copy, so an exception during the copy leaves
                // the lane's path and flags as they were.
                customParticleImageCreatorLayer.Saved = true;
                customParticleImageCreatorLayer.Active = true;
                customParticleImageCreatorLayer.ImageEnabled = true;
                customParticleImageCreatorLayer.ImagePath = dst;
                customParticleImageCreatorLayer.Name = Path.GetFileNameWithoutExtension(dst);

                EnsureCustomParticleFxMasterEnabled();
                // Clears the previous image's particles so the old picture does not linger beside
                // the new one.
                ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);
                ConfigureProfessionalFxRenderer();
                SaveSettings();

                // Only the image lane changes on this path; the live lane's settings and enabled
                // flag are not touched.
                status = "Custom Image Layer loaded and turned ON. Regular particles were left unchanged.";
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged, and the user sees a generic message instead of the
                // exception text.
                AppLogger.Error("Custom image layer import failed.", ex);
                status = "The custom image could not be loaded into the Image Layer.";
                return false;
            }
        }

        /// <summary>
        /// Resets the image lane to empty, with the default name and no path, and clears its
        /// particles. Motion and tint settings are left as they were, and no file is removed here.
        /// </summary>
        private void ClearCustomParticleImageCreatorLayer()
        {
            EnsureCustomParticleDualLaneState();
            customParticleImageCreatorLayer.Active = false;
            customParticleImageCreatorLayer.Saved = false;
            customParticleImageCreatorLayer.ImageEnabled = false;
            customParticleImageCreatorLayer.ImagePath = string.Empty;
            customParticleImageCreatorLayer.Name = "Custom Image Layer";
            ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Writes the image lane as lines of the form
        /// CustomParticleImageLayer&lt;Field&gt;=&lt;value&gt;. Null builders are ignored. Shape
        /// and ColorMode are not written, because the loader has no keys for them and the
        /// configuration fixes them anyway.
        /// </summary>
        private void AppendCustomParticleImageLayerSettings(StringBuilder sb)
        {
            if (sb == null) return;
            EnsureCustomParticleDualLaneState();
            var layer = customParticleImageCreatorLayer;
            var ic = CultureInfo.InvariantCulture;
            string p = "CustomParticleImageLayer";
            // bool.ToString gives "True" or "False", which is lowered here. The loader compares
            // with "true" ignoring case, so both forms read back.
            sb.AppendLine(p + "Saved=" + layer.Saved.ToString().ToLowerInvariant());
            sb.AppendLine(p + "Active=" + layer.Active.ToString().ToLowerInvariant());
            // Text values pass through CleanSettingsValue, presumably so they survive the
            // line-based key=value format.
            sb.AppendLine(p + "Name=" + CleanSettingsValue(layer.Name));
            sb.AppendLine(p + "FlowMode=" + CleanSettingsValue(NormalizeCustomParticleFlow(layer.FlowMode)));
            sb.AppendLine(p + "DriftMode=" + CleanSettingsValue(NormalizeCustomParticleDrift(layer.DriftMode)));
            sb.AppendLine(p + "SpawnPattern=" + CleanSettingsValue(NormalizeCustomParticleSpawnPattern(layer.SpawnPattern)));
            sb.AppendLine(p + "FadeMode=" + CleanSettingsValue(NormalizeCustomParticleFadeMode(layer.FadeMode)));
            // The "R" format with the invariant culture writes doubles so they parse back to the
            // same value, for example 0.1 stays 0.1, with a dot separator regardless of the system
            // locale.
            sb.AppendLine(p + "WindStrength=" + layer.WindStrength.ToString("R", ic));
            sb.AppendLine(p + "GravityStrength=" + layer.GravityStrength.ToString("R", ic));
            sb.AppendLine(p + "TurbulenceStrength=" + layer.TurbulenceStrength.ToString("R", ic));
            sb.AppendLine(p + "SpinRate=" + layer.SpinRate.ToString("R", ic));
            sb.AppendLine(p + "SpeedVariation=" + layer.SpeedVariation.ToString("R", ic));
            sb.AppendLine(p + "SizeVariation=" + layer.SizeVariation.ToString("R", ic));
            sb.AppendLine(p + "LifetimeMultiplier=" + layer.LifetimeMultiplier.ToString("R", ic));
            sb.AppendLine(p + "AmountLimit=" + layer.AmountLimit.ToString(ic));
            sb.AppendLine(p + "DensityMultiplier=" + layer.DensityMultiplier.ToString("R", ic));
            sb.AppendLine(p + "SpeedMultiplier=" + layer.SpeedMultiplier.ToString("R", ic));
            sb.AppendLine(p + "OpacityMultiplier=" + layer.OpacityMultiplier.ToString("R", ic));
            sb.AppendLine(p + "SizeMultiplier=" + layer.SizeMultiplier.ToString("R", ic));
            sb.AppendLine(p + "TintHex=" + CleanSettingsValue(NormalizeCustomParticleTintHex(layer.TintHex)));
            sb.AppendLine(p + "SecondaryTintHex=" + CleanSettingsValue(NormalizeCustomParticleTintHex(layer.SecondaryTintHex)));
            sb.AppendLine(p + "ImageEnabled=" + layer.ImageEnabled.ToString().ToLowerInvariant());
            sb.AppendLine(p + "ImagePath=" + CleanSettingsValue(layer.ImagePath));
        }

        /// <summary>
        /// Returns false only for keys without the image-layer prefix, so the caller can route
        /// those elsewhere. Any prefixed key returns true, even with an unknown suffix or an
        /// unparseable number; in that case the field keeps its previous value. For example,
        /// "AmountLimit=abc" changes nothing, while "SpinRate=720" stores 360. Numbers are clamped
        /// to the same ranges as the builders.
        /// </summary>
        private bool TryLoadCustomParticleImageLayerSetting(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key) || !key.StartsWith("CustomParticleImageLayer", StringComparison.OrdinalIgnoreCase))
                return false;
            // The prefix match ignores case, and so do the suffix comparisons below, so
            // "customparticleimagelayeractive" is accepted.
            string suffix = key.Substring("CustomParticleImageLayer".Length);
            var layer = customParticleImageCreatorLayer;
            if (string.Equals(suffix, "Saved", StringComparison.OrdinalIgnoreCase)) layer.Saved = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            else if (string.Equals(suffix, "Active", StringComparison.OrdinalIgnoreCase)) layer.Active = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            else if (string.Equals(suffix, "Name", StringComparison.OrdinalIgnoreCase)) layer.Name = string.IsNullOrWhiteSpace(value) ? "Custom Image Layer" : value.Trim();
            else if (string.Equals(suffix, "FlowMode", StringComparison.OrdinalIgnoreCase)) layer.FlowMode = NormalizeCustomParticleFlow(value);
            else if (string.Equals(suffix, "DriftMode", StringComparison.OrdinalIgnoreCase)) layer.DriftMode = NormalizeCustomParticleDrift(value);
            else if (string.Equals(suffix, "SpawnPattern", StringComparison.OrdinalIgnoreCase)) layer.SpawnPattern = NormalizeCustomParticleSpawnPattern(value);
            else if (string.Equals(suffix, "FadeMode", StringComparison.OrdinalIgnoreCase)) layer.FadeMode = NormalizeCustomParticleFadeMode(value);
            else if (string.Equals(suffix, "WindStrength", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d0)) layer.WindStrength = Math.Max(0.0, Math.Min(1.0, d0));
            else if (string.Equals(suffix, "GravityStrength", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d1)) layer.GravityStrength = Math.Max(-1.0, Math.Min(1.0, d1));
            else if (string.Equals(suffix, "TurbulenceStrength", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d2)) layer.TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, d2));
            else if (string.Equals(suffix, "SpinRate", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d3)) layer.SpinRate = Math.Max(-360.0, Math.Min(360.0, d3));
            else if (string.Equals(suffix, "SpeedVariation", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d4)) layer.SpeedVariation = Math.Max(0.0, Math.Min(0.9, d4));
            else if (string.Equals(suffix, "SizeVariation", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d5)) layer.SizeVariation = Math.Max(0.0, Math.Min(0.9, d5));
            else if (string.Equals(suffix, "LifetimeMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d6)) layer.LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, d6));
            else if (string.Equals(suffix, "AmountLimit", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i0)) layer.AmountLimit = Math.Max(3, Math.Min(150, i0));
            else if (string.Equals(suffix, "DensityMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d7)) layer.DensityMultiplier = Math.Max(0.25, Math.Min(2.5, d7));
            else if (string.Equals(suffix, "SpeedMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d8)) layer.SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, d8));
            else if (string.Equals(suffix, "OpacityMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d9)) layer.OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, d9));
            else if (string.Equals(suffix, "SizeMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d10)) layer.SizeMultiplier = Math.Max(0.35, Math.Min(2.5, d10));
            else if (string.Equals(suffix, "TintHex", StringComparison.OrdinalIgnoreCase)) layer.TintHex = NormalizeCustomParticleTintHex(value);
            else if (string.Equals(suffix, "SecondaryTintHex", StringComparison.OrdinalIgnoreCase)) layer.SecondaryTintHex = NormalizeCustomParticleTintHex(value);
            else if (string.Equals(suffix, "ImageEnabled", StringComparison.OrdinalIgnoreCase)) layer.ImageEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            else if (string.Equals(suffix, "ImagePath", StringComparison.OrdinalIgnoreCase)) layer.ImagePath = value ?? string.Empty;
            // Loading any image-layer key marks the migration as done. From then on,
            // EnsureCustomParticleDualLaneState neither copies legacy settings nor switches off
            // the live lane or the legacy image flag.
            customParticleDualLaneMigrationChecked = true;
            return true;
        }

        /// <summary>
        /// Maps a behavior name to motion-only settings; amount, size, opacity and tint are not
        /// part of a recipe. Names are trimmed and upper-cased, and an unrecognised or null name
        /// returns the defaults below, which are the same as "FLOAT" drift-free motion with light
        /// turbulence.
        /// </summary>
        private CustomParticleBehaviorRecipe GetCustomParticleBehaviorRecipe(string behavior)
        {
            // The arrow character is rewritten to "->", so both "Wind sweep left → right" and
            // "WIND SWEEP LEFT -> RIGHT" match the same branch.
            string b = (behavior ?? string.Empty).Trim().ToUpperInvariant().Replace("→", "->");
            // Branches that set only some fields keep these defaults for the rest.
            var r = new CustomParticleBehaviorRecipe
            {
                FlowMode = "FLOAT",
                DriftMode = "NO WIND",
                SpawnPattern = "RANDOM FIELD",
                WindStrength = 0.05,
                GravityStrength = 0.00,
                TurbulenceStrength = 0.18,
                SpinRate = 10.0
            };

            if (b == "RAINING")
            {
                r.FlowMode = "RAIN DOWN"; r.DriftMode = "NO WIND"; r.SpawnPattern = "FLOW EDGE";
                r.WindStrength = 0.00; r.GravityStrength = 0.20; r.TurbulenceStrength = 0.00; r.SpinRate = 0.0;
            }
            else if (b == "GENTLE FLOAT")
            {
                r.FlowMode = "FLOAT"; r.DriftMode = "NO WIND"; r.SpawnPattern = "RANDOM FIELD";
                r.WindStrength = 0.03; r.GravityStrength = 0.00; r.TurbulenceStrength = 0.12; r.SpinRate = 6.0;
            }
            else if (b == "RISE UP")
            {
                // Only some fields change here, so "RISE UP" keeps DriftMode "NO WIND" and
                // WindStrength 0.05 from the defaults.
                r.FlowMode = "RISE FROM BOTTOM"; r.SpawnPattern = "FLOW EDGE";
                r.GravityStrength = -0.12; r.TurbulenceStrength = 0.16; r.SpinRate = 15.0;
            }
            else if (b == "WIND SWEEP LEFT -> RIGHT")
            {
                r.FlowMode = "WIND LEFT TO RIGHT"; r.DriftMode = "WIND FROM LEFT"; r.SpawnPattern = "FLOW EDGE";
                r.WindStrength = 0.68; r.TurbulenceStrength = 0.22; r.SpinRate = 25.0;
            }
            else if (b == "WIND SWEEP RIGHT -> LEFT")
            {
                r.FlowMode = "WIND RIGHT TO LEFT"; r.DriftMode = "WIND FROM RIGHT"; r.SpawnPattern = "FLOW EDGE";
                // The right-to-left sweep mirrors the left-to-right one, including the sign of the
                // spin, -25 against 25.
                r.WindStrength = 0.68; r.TurbulenceStrength = 0.22; r.SpinRate = -25.0;
            }
            else if (b == "SOFT VORTEX")
            {
                r.FlowMode = "VORTEX"; r.SpawnPattern = "RANDOM FIELD";
                r.WindStrength = 0.10; r.TurbulenceStrength = 0.30; r.SpinRate = 90.0;
            }
            else if (b == "WINDY VORTEX")
            {
                r.FlowMode = "VORTEX"; r.DriftMode = "WIND FROM LEFT"; r.SpawnPattern = "RANDOM FIELD";
                r.WindStrength = 0.72; r.TurbulenceStrength = 0.62; r.SpinRate = 185.0;
            }
            else if (b == "CENTER BURST")
            {
                // The burst comes from the spawn pattern, while the flow stays "FLOAT".
                r.FlowMode = "FLOAT"; r.SpawnPattern = "CENTER BURST";
                r.WindStrength = 0.00; r.TurbulenceStrength = 0.14; r.SpinRate = 125.0;
            }
            else if (b == "RANDOM FIELD")
            {
                r.FlowMode = "FLOAT"; r.DriftMode = "NO WIND"; r.SpawnPattern = "RANDOM FIELD";
                r.WindStrength = 0.00; r.GravityStrength = 0.00; r.TurbulenceStrength = 0.34; r.SpinRate = 18.0;
            }
            else if (b == "STORM SWIRL")
            {
                r.FlowMode = "VORTEX"; r.DriftMode = "WIND FROM RIGHT"; r.SpawnPattern = "RANDOM FIELD";
                r.WindStrength = 0.90; r.GravityStrength = 0.08; r.TurbulenceStrength = 0.90; r.SpinRate = 275.0;
            }

            return r;
        }

        /// <summary>
        /// Writes the recipe into the live lane's fields and switches the live lane on. Values are
        /// stored unclamped and are clamped when the layer configuration is built. Clearing layer 0
        /// drops particles that were moving under the old recipe.
        /// </summary>
        private void ApplyCustomParticleBehaviorToRegularLayer(string behavior)
        {
            var r = GetCustomParticleBehaviorRecipe(behavior);
            customParticleFlowMode = r.FlowMode;
            customParticleDriftMode = r.DriftMode;
            customParticleSpawnPattern = r.SpawnPattern;
            customParticleWindStrength = r.WindStrength;
            customParticleGravityStrength = r.GravityStrength;
            customParticleTurbulenceStrength = r.TurbulenceStrength;
            customParticleSpinRate = r.SpinRate;
            customParticleSystemEnabled = true;
            EnsureCustomParticleFxMasterEnabled();
            ClearCustomParticleLayerParticles(0);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Stores the recipe on the image lane even when it has no image. The lane is switched on
        /// only if it is saved with an available file, and the FX master is ensured only when the
        /// lane ends up active.
        /// </summary>
        private void ApplyCustomParticleBehaviorToImageLayer(string behavior)
        {
            EnsureCustomParticleDualLaneState();
            var r = GetCustomParticleBehaviorRecipe(behavior);
            customParticleImageCreatorLayer.FlowMode = r.FlowMode;
            customParticleImageCreatorLayer.DriftMode = r.DriftMode;
            customParticleImageCreatorLayer.SpawnPattern = r.SpawnPattern;
            customParticleImageCreatorLayer.WindStrength = r.WindStrength;
            customParticleImageCreatorLayer.GravityStrength = r.GravityStrength;
            customParticleImageCreatorLayer.TurbulenceStrength = r.TurbulenceStrength;
            customParticleImageCreatorLayer.SpinRate = r.SpinRate;
            if (customParticleImageCreatorLayer.Saved && IsCustomParticleImageSourceAvailable(customParticleImageCreatorLayer.ImagePath))
                customParticleImageCreatorLayer.Active = true;
            if (customParticleImageCreatorLayer.Active)
                EnsureCustomParticleFxMasterEnabled();
            // The lane's particles are cleared even when it is inactive, so stale ones do not
            // reappear when it is turned on.
            ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// An unknown preset index returns without any change. The recipe is written onto the
        /// preset's runtime settings object and then applied by index through
        /// ApplyCustomParticlePresetRuntimeChange; this method itself does not clear particles or
        /// save settings.
        /// </summary>
        private void ApplyCustomParticleBehaviorToCloudPreset(int presetIndex, string behavior)
        {
            var preset = GetCustomParticlePreset(presetIndex);
            if (preset == null) return;
            var settings = GetCustomParticlePresetRuntimeSettings(preset);
            var r = GetCustomParticleBehaviorRecipe(behavior);

            settings.FlowMode = r.FlowMode;
            settings.DriftMode = r.DriftMode;
            settings.SpawnPattern = r.SpawnPattern;
            settings.WindStrength = r.WindStrength;
            settings.GravityStrength = r.GravityStrength;
            settings.TurbulenceStrength = r.TurbulenceStrength;
            settings.SpinRate = r.SpinRate;

            ApplyCustomParticlePresetRuntimeChange(presetIndex);
        }
    }
}

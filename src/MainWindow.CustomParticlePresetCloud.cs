/*
 * Manages the cloud particle presets and the five favorite slots, and ties them into the particle
 * renderer and the settings file. Preset definitions are read by index or id from
 * customParticlePresetDefinitions, and each preset's local tuning is cached by preset id in
 * customParticlePresetRuntimeSettings. The set customParticlePresetActiveIds records which presets
 * emit; the layer id of preset index i is 6 + i. Most commands change that state, clear the
 * affected layer's particles, call ConfigureProfessionalFxRenderer and then SaveSettings.
 * AppendCustomParticlePresetSettings writes key=value lines that
 * TryLoadCustomParticlePresetSetting reads back, and the file helpers install image assets through
 * a staged temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the favorite object for a slot, creating it if needed, so callers can read and
        /// write it in place; returns null for any index outside 0..4.
        /// </summary>
        private CustomParticleFavorite GetCustomParticleFavorite(int slotIndex)
        {
            // A missing array or one whose length is not 5 is replaced as a whole by
            // CreateDefaultCustomParticleFavorites, so any favorites it held are dropped.
            if (customParticleFavorites == null ||
                customParticleFavorites.Length != 5)
            {
                customParticleFavorites = CreateDefaultCustomParticleFavorites();
            }

            // This check runs after the repair, so it tests against the rebuilt array's length.
            if (slotIndex < 0 || slotIndex >= customParticleFavorites.Length)
            {
                return null;
            }

            // An empty slot gets a new favorite named by its one-based position; for example, slot
            // index 2 becomes "Favorite 3".
            if (customParticleFavorites[slotIndex] == null)
            {
                customParticleFavorites[slotIndex] = new CustomParticleFavorite
                {
                    Name = "Favorite " + (slotIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                };
            }

            return customParticleFavorites[slotIndex];
        }

        /// <summary>
        /// Builds tuning from a preset's own values, or from fixed defaults when preset is null,
        /// and clamps each number into the range the rest of this file uses.
        /// </summary>
        private CustomParticlePresetRuntimeSettings CreateDefaultCustomParticlePresetRuntimeSettings(
            CustomParticlePresetDefinition preset)
        {
            // Each value is clamped with Max(low, Min(high, v)). For example, a preset AmountLimit
            // of 200 becomes 150 and a SpinRate of -500 becomes -360. With a null preset the
            // defaults are amount 45, density and speed 0.8, and opacity 0.9.
            return new CustomParticlePresetRuntimeSettings
            {
                FlowMode = NormalizeCustomParticleFlow(preset == null ? null : preset.FlowMode),
                SpawnPattern = NormalizeCustomParticleSpawnPattern(preset == null ? null : preset.SpawnPattern),
                AmountLimit = Math.Max(3, Math.Min(150, preset == null ? 45 : preset.AmountLimit)),
                DensityMultiplier = Math.Max(0.25, Math.Min(2.5, preset == null ? 0.8 : preset.DensityMultiplier)),
                SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, preset == null ? 0.8 : preset.SpeedMultiplier)),
                OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, preset == null ? 0.9 : preset.OpacityMultiplier)),
                SizeMultiplier = Math.Max(0.35, Math.Min(2.5, preset == null ? 1.0 : preset.SizeMultiplier)),
                LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, preset == null ? 1.0 : preset.LifetimeMultiplier)),
                DriftMode = NormalizeCustomParticleDrift(preset == null ? null : preset.DriftMode),
                WindStrength = Math.Max(0.0, Math.Min(1.0, preset == null ? 0.2 : preset.WindStrength)),
                GravityStrength = Math.Max(-1.0, Math.Min(1.0, preset == null ? 0.0 : preset.GravityStrength)),
                TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, preset == null ? 0.25 : preset.TurbulenceStrength)),
                SpinRate = Math.Max(-360.0, Math.Min(360.0, preset == null ? 20.0 : preset.SpinRate)),
                SpeedVariation = Math.Max(0.0, Math.Min(0.9, preset == null ? 0.18 : preset.SpeedVariation)),
                SizeVariation = Math.Max(0.0, Math.Min(0.9, preset == null ? 0.2 : preset.SizeVariation))
            };
        }

        /// <summary>
        /// Returns the tuning object that renderer configuration, the editor copy and the amount
        /// budget all read. Presets with an id share one cached object, so edits to it persist
        /// until Reset replaces it.
        /// </summary>
        private CustomParticlePresetRuntimeSettings GetCustomParticlePresetRuntimeSettings(
            CustomParticlePresetDefinition preset)
        {
            // Without an id there is no cache key, so a fresh default object is built on every
            // call and changes made to it are not kept.
            if (preset == null || string.IsNullOrWhiteSpace(preset.Id))
            {
                return CreateDefaultCustomParticlePresetRuntimeSettings(preset);
            }

            CustomParticlePresetRuntimeSettings settings;
            // A cache miss, or a null stored under the id, seeds the cache with the preset's
            // clamped defaults.
            if (!customParticlePresetRuntimeSettings.TryGetValue(preset.Id, out settings) || settings == null)
            {
                settings = CreateDefaultCustomParticlePresetRuntimeSettings(preset);
                customParticlePresetRuntimeSettings[preset.Id] = settings;
            }
            else
            {
                // Cloud catalogs can be updated after the user has selected a preset and saved
                // local tuning. Keep user-selected values authoritative, but let a genuinely
                // missing field inherit the current cloud/default value instead of silently
                // forcing every member of an effect family onto one shared behavior.
                if (string.IsNullOrWhiteSpace(settings.DriftMode))
                {
                    // Empty mode strings come from saved tune lines with 12 or 13 fields, which
                    // carry no drift, or no flow and spawn pattern. Numeric values already stored
                    // are left unchanged.
                    settings.DriftMode = NormalizeCustomParticleDrift(preset.DriftMode);
                }

                if (string.IsNullOrWhiteSpace(settings.FlowMode))
                {
                    settings.FlowMode = NormalizeCustomParticleFlow(preset.FlowMode);
                }

                if (string.IsNullOrWhiteSpace(settings.SpawnPattern))
                {
                    settings.SpawnPattern = NormalizeCustomParticleSpawnPattern(preset.SpawnPattern);
                }
            }
            return settings;
        }

        /// <summary>
        /// An index outside the catalog yields a null preset, which gives uncached defaults.
        /// </summary>
        private CustomParticlePresetRuntimeSettings GetCustomParticlePresetRuntimeSettings(int presetIndex)
        {
            return GetCustomParticlePresetRuntimeSettings(GetCustomParticlePreset(presetIndex));
        }

        // These helpers intentionally adapt the immutable multi-preset foundation into
        // the existing dedicated custom-particle command/options interface. The current
        // UI can continue to address one selected preset while internally nothing limits
        // the JSON catalog, cached images, or independent renderer layers to one item.
        private int GetCustomParticlePresetIndexById(string presetId)
        {
            // An empty id returns -1 before the catalog is loaded.
            if (string.IsNullOrWhiteSpace(presetId))
            {
                return -1;
            }

            EnsureCustomParticleCloudLoaded();
            // Ids are compared case-insensitively, and the first matching preset wins.
            for (int i = 0; i < customParticlePresetDefinitions.Count; i++)
            {
                var preset = customParticlePresetDefinitions[i];
                if (preset != null &&
                    string.Equals(preset.Id, presetId, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Resolves the stored selection to an index. If no preset matches it, the first preset is
        /// chosen and its id is written back to customParticleCloudSelectedId. The file is updated
        /// only when SaveSettings runs later.
        /// </summary>
        private int GetSelectedCustomParticleCloudPresetIndex()
        {
            int selectedIndex = GetCustomParticlePresetIndexById(customParticleCloudSelectedId);
            if (selectedIndex >= 0)
            {
                return selectedIndex;
            }

            // There is always a practical fallback once the cloud manifest has loaded.
            // Persisting the resolved identifier prevents "invisible" selections after
            // a downloaded pack is removed, renamed, or disabled on a later launch.
            if (CustomParticlePresetCount <= 0)
            {
                return -1;
            }

            // If preset 0 is null, the selection becomes empty and -1 is returned, even though the
            // count is positive.
            var fallback = GetCustomParticlePreset(0);
            customParticleCloudSelectedId = fallback == null ? string.Empty : fallback.Id;
            return fallback == null ? -1 : 0;
        }

        /// <summary>
        /// An invalid index clears the selection to an empty string instead of leaving the old id.
        /// </summary>
        private void SelectCustomParticleCloudPreset(int presetIndex)
        {
            var preset = GetCustomParticlePreset(presetIndex);
            customParticleCloudSelectedId = preset == null ? string.Empty : preset.Id;
        }

        /// <summary>
        /// Schedules a throttled re-render while a tuning control changes. Nothing is saved, and no
        /// layer is cleared.
        /// </summary>
        private void PreviewCustomParticlePresetRuntimeChange(int presetIndex)
        {
            if (presetIndex < 0)
            {
                return;
            }

            // Only the latest index is kept. The tick handler checks that it is still
            // non-negative, which lets Apply cancel a pending preview by setting it to -1.
            customParticlePresetPreviewIndex = presetIndex;
            // The timer and its handler are created once, so the handler is subscribed only once
            // however often previews are requested.
            if (customParticlePresetPreviewTimer == null)
            {
                customParticlePresetPreviewTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(33)
                };
                customParticlePresetPreviewTimer.Tick += (sender, args) =>
                {
                    // Stopping inside Tick makes each Start fire a single render.
                    customParticlePresetPreviewTimer.Stop();
                    if (customParticlePresetPreviewIndex < 0)
                    {
                        return;
                    }

                    // This intentionally renders local tuning into the already-loaded
                    // cached particle image. It never stages, writes, uploads, or
                    // otherwise mutates the shared remote manifest/assets.
                    ConfigureProfessionalFxRenderer();
                };
            }

            // A short trailing timer preserves slider responsiveness while still
            // borrowing the existing renderer backpressure and cached image path.
            customParticlePresetPreviewTimer.Stop();
            // Stop followed by Start restarts the 33 ms interval. For example, calls at 0, 20 and
            // 40 ms produce one render at about 73 ms.
            customParticlePresetPreviewTimer.Start();
        }

        /// <summary>
        /// Commits tuning for one preset: it cancels any pending preview, drops that preset's live
        /// particles, reconfigures the renderer and writes settings.
        /// </summary>
        private void ApplyCustomParticlePresetRuntimeChange(int presetIndex)
        {
            if (presetIndex < 0)
            {
                return;
            }

            // A final Apply commits immediately and supersedes any pending drag preview.
            customParticlePresetPreviewIndex = -1;
            if (customParticlePresetPreviewTimer != null)
            {
                customParticlePresetPreviewTimer.Stop();
            }

            // Layer ids for presets are offset by 6; preset index 2 clears layer 8.
            ClearCustomParticleLayerParticles(6 + presetIndex);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Discards local tuning for one preset. An index with no preset does nothing.
        /// </summary>
        private void ResetCustomParticlePresetRuntimeSettings(int presetIndex)
        {
            var preset = GetCustomParticlePreset(presetIndex);
            if (preset == null)
            {
                return;
            }

            // The cached entry is replaced, numbers included, with the preset's current clamped
            // values. The usual apply path then clears, re-renders and saves.
            customParticlePresetRuntimeSettings[preset.Id] =
                CreateDefaultCustomParticlePresetRuntimeSettings(preset);
            ApplyCustomParticlePresetRuntimeChange(presetIndex);
        }

        /// <summary>
        /// Makes one preset the only active preset. It does nothing, silently, when the preset or
        /// its cached image file is missing.
        /// </summary>
        private void SoloCustomParticleCloudPreset(int presetIndex)
        {
            var preset = GetCustomParticlePreset(presetIndex);
            if (preset == null || !File.Exists(preset.CachedImagePath))
            {
                return;
            }

            // Particles on every other preset layer are cleared, so no leftovers from previously
            // active presets stay on screen.
            for (int i = 0; i < CustomParticlePresetCount; i++)
            {
                if (i != presetIndex)
                {
                    ClearCustomParticleLayerParticles(6 + i);
                }
            }

            // After this the active set holds exactly one id.
            customParticlePresetActiveIds.Clear();
            customParticlePresetActiveIds.Add(preset.Id);
            EnsureCustomParticleFxMasterEnabled();
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Kept as a named entry point for preset state; it only runs
        /// EnsureCustomParticleCloudLoaded.
        /// </summary>
        private void EnsureCustomParticlePresetState()
        {
            EnsureCustomParticleCloudLoaded();
        }

        /// <summary>
        /// Bounds-checked lookup that loads the catalog first; an index below 0 or past the end
        /// returns null.
        /// </summary>
        private CustomParticlePresetDefinition GetCustomParticlePreset(int presetIndex)
        {
            EnsureCustomParticleCloudLoaded();
            if (presetIndex < 0 || presetIndex >= customParticlePresetDefinitions.Count)
            {
                return null;
            }
            return customParticlePresetDefinitions[presetIndex];
        }

        private CustomParticlePresetDefinition GetCustomParticleCloudPresetFromSource(string sourcePath)
        {
            EnsureCustomParticleCloudLoaded();
            // The catalog is loaded before the empty-path check here, unlike the lookup by id.
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return null;
            }
            for (int i = 0; i < customParticlePresetDefinitions.Count; i++)
            {
                var preset = customParticlePresetDefinitions[i];
                // Paths are compared as exact strings, ignoring case; they are not converted to
                // full paths. A relative path therefore does not match the same file written
                // absolutely.
                if (preset != null &&
                    string.Equals(preset.CachedImagePath, sourcePath, StringComparison.OrdinalIgnoreCase))
                {
                    return preset;
                }
            }
            return null;
        }

        /// <summary>
        /// True only for a non-blank path that exists as a file when checked.
        /// </summary>
        private bool IsCustomParticleImageSourceAvailable(string sourcePath)
        {
            return !string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath);
        }

        // A two-phase file promotion keeps the final image path on either the complete
        // previous asset or the complete new one. The staged temporary file is always
        // in the same asset directory, so File.Replace is an atomic volume operation;
        // only a first-time installation uses a same-directory move.
        private static void CommitCustomParticleFileTransactionally(string stagedPath, string targetPath)
        {
            // Blank paths are rejected with ArgumentException before any file is touched.
            if (string.IsNullOrWhiteSpace(stagedPath) || string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentException("Particle asset commit paths cannot be empty.");
            }

            string fullStaged = Path.GetFullPath(stagedPath);
            string fullTarget = Path.GetFullPath(targetPath);
            // When both paths resolve to the same full path, nothing is done; moving a file onto
            // itself would otherwise fail.
            if (string.Equals(fullStaged, fullTarget, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (File.Exists(fullTarget))
            {
                // File.Replace is called with no backup file and with metadata errors ignored. The
                // staged file is consumed and takes the target's place.
                File.Replace(fullStaged, fullTarget, null, true);
            }
            else
            {
                // This branch is used only when the target does not exist yet.
                File.Move(fullStaged, fullTarget);
            }
        }

        // Copying into the final location would expose a half-written image if the
        // verifier or a preview opens the destination. Commit only after the source
        // copy has completed and closed without an exception.
        private static void CopyCustomParticleFileTransactionally(string sourcePath, string targetPath)
        {
            // Both paths are made full paths so that different spellings of one file compare equal
            // and the copy is skipped.
            string fullSource = Path.GetFullPath(sourcePath);
            string fullTarget = Path.GetFullPath(targetPath);
            if (string.Equals(fullSource, fullTarget, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The temporary name is the target path plus ".new-" and 32 hex digits, which keeps it
            // in the target's folder and unique per call.
            string temporaryPath = fullTarget + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                // Overwrite is false, so an existing temporary file with that name makes the copy
                // throw instead of being clobbered.
                File.Copy(fullSource, temporaryPath, false);
                CommitCustomParticleFileTransactionally(temporaryPath, fullTarget);
            }
            finally
            {
                // After a successful commit the temporary file no longer exists. If the copy or
                // commit threw, the leftover is removed here and the exception still reaches the
                // caller.
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                    // Best effort only; the verified extension discovery ignores temporaries.
                }
            }
        }

        // Delete selected superseded assets only after the canonical file is present and
        // committed. The kept file is deliberately excluded by full path.
        private static void CleanupCustomParticleSiblingAssets(
            string assetFolder,
            string pattern,
            string keepPath)
        {
            // With a blank keepPath, fullKeep is empty, so no listed file matches it and every
            // file matching the pattern is deleted.
            string fullKeep = string.IsNullOrWhiteSpace(keepPath)
                ? string.Empty
                : Path.GetFullPath(keepPath);
            // Only per-file deletion errors are swallowed. An error from listing the folder itself
            // is not caught here and reaches the caller.
            foreach (string file in Directory.GetFiles(assetFolder, pattern))
            {
                try
                {
                    if (string.Equals(
                        Path.GetFullPath(file),
                        fullKeep,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    File.Delete(file);
                }
                catch
                {
                    // Cleanup must not break installation; a later selected import retries.
                }
            }
        }

        /// <summary>
        /// True when the index resolves to a preset and that preset's id is in the active set.
        /// </summary>
        private bool IsCustomParticlePresetActive(int presetIndex)
        {
            var preset = GetCustomParticlePreset(presetIndex);
            return preset != null && customParticlePresetActiveIds.Contains(preset.Id);
        }

        /// <summary>
        /// Counts stored ids, whether or not each one matches a preset in the loaded catalog.
        /// </summary>
        private int GetActiveCustomParticlePresetCount()
        {
            return customParticlePresetActiveIds.Count;
        }

        /// <summary>
        /// Turns one preset on or off and reports a user-facing message through status. It returns
        /// false, changing nothing, when the preset or its cached image is missing.
        /// </summary>
        private bool SetCustomParticlePresetActive(int presetIndex, bool active, out string status)
        {
            status = string.Empty;
            var preset = GetCustomParticlePreset(presetIndex);
            if (preset == null || !File.Exists(preset.CachedImagePath))
            {
                status = "That cloud particle preset is unavailable in the verified cache.";
                return false;
            }

            // Activation is exclusive: other preset layers are cleared and the set is reduced to
            // this id, as Solo does.
            if (active)
            {
                for (int i = 0; i < CustomParticlePresetCount; i++)
                {
                    if (i != presetIndex)
                    {
                        ClearCustomParticleLayerParticles(6 + i);
                    }
                }

                customParticlePresetActiveIds.Clear();
                customParticlePresetActiveIds.Add(preset.Id);
                EnsureCustomParticleFxMasterEnabled();
            }
            else
            {
                // Deactivation removes only this id and clears only this preset's layer; other
                // active ids stay.
                customParticlePresetActiveIds.Remove(preset.Id);
                ClearCustomParticleLayerParticles(6 + presetIndex);
            }

            ConfigureProfessionalFxRenderer();
            SaveSettings();
            // The message uses the preset's display name, for example "X is now the active Preset
            // Image." or "X Preset Image stopped."
            status = preset.Name + (active
                ? " is now the active Preset Image."
                : " Preset Image stopped.");
            return true;
        }

        /// <summary>
        /// Clears every preset layer from 6 up to 6 + count - 1 and empties the active set. The
        /// regular lane, the image layer and the favorites are left alone.
        /// </summary>
        private void StopAllCustomParticlePresets()
        {
            EnsureCustomParticleCloudLoaded();
            for (int i = 0; i < CustomParticlePresetCount; i++)
            {
                ClearCustomParticleLayerParticles(6 + i);
            }
            customParticlePresetActiveIds.Clear();
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Switches every particle source off: the regular lane, the Custom Image layer, all five
        /// favorites and every preset. It then clears all studio particles, reconfigures the
        /// renderer and saves.
        /// </summary>
        private void StopAllCustomParticleStudioLayers()
        {
            customParticleSystemEnabled = false;
            EnsureCustomParticleDualLaneState();
            customParticleImageCreatorLayer.Active = false;
            // GetCustomParticleFavorite creates missing favorite objects, so after this loop all
            // five slots exist and are inactive.
            for (int i = 0; i < 5; i++)
            {
                var favorite = GetCustomParticleFavorite(i);
                if (favorite != null)
                {
                    favorite.Active = false;
                }
            }
            customParticlePresetActiveIds.Clear();
            ClearCustomParticleStudioParticles();
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Copies a preset, with its current local tuning, into the Custom Image layer, which then
        /// keeps its own values apart from the preset. It fails with a status message when the
        /// cached image is missing.
        /// </summary>
        private bool LoadCustomParticlePresetIntoEditor(int presetIndex, out string status)
        {
            status = string.Empty;
            var preset = GetCustomParticlePreset(presetIndex);
            if (preset == null || !File.Exists(preset.CachedImagePath))
            {
                status = "That cloud particle preset is unavailable in the verified cache.";
                return false;
            }

            EnsureCustomParticleDualLaneState();
            var runtime = GetCustomParticlePresetRuntimeSettings(preset);
            // Saved, Active and ImageEnabled are all set, and the image file was checked above.
            // That meets every condition AnyCustomParticleLayerEnabled and the amount budget test
            // for this layer.
            customParticleImageCreatorLayer.Saved = true;
            customParticleImageCreatorLayer.Active = true;
            customParticleImageCreatorLayer.Name = preset.Name;
            customParticleImageCreatorLayer.FlowMode = NormalizeCustomParticleFlow(runtime.FlowMode);
            customParticleImageCreatorLayer.DriftMode = NormalizeCustomParticleDrift(runtime.DriftMode);
            customParticleImageCreatorLayer.SpawnPattern = NormalizeCustomParticleSpawnPattern(runtime.SpawnPattern);
            // Shape and color mode are fixed values for preset images. Fade mode and tints come
            // from the preset definition; they are not part of the runtime tuning.
            customParticleImageCreatorLayer.Shape = "SOFT DOT";
            customParticleImageCreatorLayer.ColorMode = "SOLID";
            customParticleImageCreatorLayer.FadeMode = NormalizeCustomParticleFadeMode(preset.FadeMode);
            customParticleImageCreatorLayer.WindStrength = Math.Max(0.0, Math.Min(1.0, runtime.WindStrength));
            customParticleImageCreatorLayer.GravityStrength = Math.Max(-1.0, Math.Min(1.0, runtime.GravityStrength));
            customParticleImageCreatorLayer.TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, runtime.TurbulenceStrength));
            customParticleImageCreatorLayer.SpinRate = Math.Max(-360.0, Math.Min(360.0, runtime.SpinRate));
            customParticleImageCreatorLayer.SpeedVariation = Math.Max(0.0, Math.Min(0.9, runtime.SpeedVariation));
            customParticleImageCreatorLayer.SizeVariation = Math.Max(0.0, Math.Min(0.9, runtime.SizeVariation));
            customParticleImageCreatorLayer.LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, runtime.LifetimeMultiplier));
            customParticleImageCreatorLayer.AmountLimit = Math.Max(3, Math.Min(150, runtime.AmountLimit));
            customParticleImageCreatorLayer.DensityMultiplier = Math.Max(0.25, Math.Min(2.5, runtime.DensityMultiplier));
            customParticleImageCreatorLayer.SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, runtime.SpeedMultiplier));
            customParticleImageCreatorLayer.OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, runtime.OpacityMultiplier));
            customParticleImageCreatorLayer.SizeMultiplier = Math.Max(0.35, Math.Min(2.5, runtime.SizeMultiplier));
            customParticleImageCreatorLayer.TintHex = NormalizeCustomParticleTintHex(preset.TintHex);
            customParticleImageCreatorLayer.SecondaryTintHex = NormalizeCustomParticleTintHex(preset.SecondaryTintHex);
            customParticleImageCreatorLayer.ImagePath = preset.CachedImagePath;
            customParticleImageCreatorLayer.ImageEnabled = true;
            EnsureCustomParticleFxMasterEnabled();
            // Only the image layer's particles are cleared, so the preset's own layer keeps
            // emitting if it is active.
            ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
            status = preset.Name + " copied to the independent Custom Image Layer with your tuned cloud values.";
            return true;
        }

        /// <summary>
        /// Builds the renderer configuration for one preset layer. With a null preset, runtime is
        /// uncached defaults, and the layer is disabled with no image.
        /// </summary>
        private CustomParticleLayerConfiguration CreateBuiltInPresetParticleLayerConfiguration(
            int presetIndex,
            CustomParticlePresetDefinition p)
        {
            var runtime = GetCustomParticlePresetRuntimeSettings(p);
            // Tuning values are passed through without re-clamping here; they were clamped when
            // the runtime object was created or loaded.
            return new CustomParticleLayerConfiguration
            {
                LayerId = 6 + presetIndex,
                Enabled = p != null && IsCustomParticlePresetActive(presetIndex),
                FlowMode = NormalizeCustomParticleFlow(runtime.FlowMode),
                DriftMode = NormalizeCustomParticleDrift(runtime.DriftMode),
                SpawnPattern = NormalizeCustomParticleSpawnPattern(runtime.SpawnPattern),
                Shape = "SOFT DOT", ColorMode = "SOLID", FadeMode = NormalizeCustomParticleFadeMode(p == null ? null : p.FadeMode),
                WindStrength = runtime.WindStrength,
                GravityStrength = runtime.GravityStrength,
                TurbulenceStrength = runtime.TurbulenceStrength,
                SpinRate = runtime.SpinRate,
                SpeedVariation = runtime.SpeedVariation,
                SizeVariation = runtime.SizeVariation,
                LifetimeMultiplier = runtime.LifetimeMultiplier,
                AmountLimit = runtime.AmountLimit,
                DensityMultiplier = runtime.DensityMultiplier,
                SpeedMultiplier = runtime.SpeedMultiplier,
                OpacityMultiplier = runtime.OpacityMultiplier,
                SizeMultiplier = runtime.SizeMultiplier,
                TintHex = NormalizeCustomParticleTintHex(p == null ? null : p.TintHex),
                SecondaryTintHex = NormalizeCustomParticleTintHex(p == null ? null : p.SecondaryTintHex),
                ImageEnabled = p != null && File.Exists(p.CachedImagePath),
                ImagePath = p == null ? string.Empty : p.CachedImagePath
            };
        }

        /// <summary>
        /// Writes the preset and studio keys that TryLoadCustomParticlePresetSetting reads back; a
        /// null builder writes nothing.
        /// </summary>
        private void AppendCustomParticlePresetSettings(StringBuilder sb)
        {
            if (sb == null)
            {
                return;
            }

            EnsureCustomParticleCloudLoaded();
            // Active ids are written comma-separated, which is the separator the loader splits on.
            sb.AppendLine("CustomParticleCloudActiveIds=" +
                string.Join(",", customParticlePresetActiveIds));
            sb.AppendLine("CustomParticleStudioWorkspace=" +
                CleanSettingsValue(customParticleStudioWorkspace));
            sb.AppendLine("CustomParticleCloudSelectedId=" +
                CleanSettingsValue(customParticleCloudSelectedId));
            sb.AppendLine("CustomParticleCreatorTuningTarget=" +
                CleanSettingsValue(NormalizeCustomParticleCreatorTuningTarget(customParticleCreatorTuningTarget)));
            // The slot is clamped on write as well as on read; for example, 7 is saved as 4.
            sb.AppendLine("CustomParticleCreatorFavoriteEditSlot=" +
                Math.Max(0, Math.Min(4, customParticleCreatorFavoriteEditSlot))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendCustomParticleImageLayerSettings(sb);
            // Each cached tuning entry becomes one line. Entries whose id fails
            // IsSafeCustomParticleCloudToken, or whose value is null, are skipped.
            foreach (var pair in customParticlePresetRuntimeSettings)
            {
                if (!IsSafeCustomParticleCloudToken(pair.Key) || pair.Value == null)
                {
                    continue;
                }
                var s = pair.Value;
                // Writes 15 pipe-separated fields in a fixed order: amount, then eleven doubles in
                // "R" round-trip form, then the drift, flow and spawn names. Defaults begin
                // 45|0.8|0.8|0.9|1|1|0.2|0|0.25|20|0.18|0.2. The loader reads the fields back by
                // position.
                var value =
                    s.AmountLimit.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.DensityMultiplier.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.SpeedMultiplier.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.OpacityMultiplier.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.SizeMultiplier.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.LifetimeMultiplier.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.WindStrength.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.GravityStrength.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.TurbulenceStrength.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.SpinRate.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.SpeedVariation.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    s.SizeVariation.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                    NormalizeCustomParticleDrift(s.DriftMode) + "|" +
                    NormalizeCustomParticleFlow(s.FlowMode) + "|" +
                    NormalizeCustomParticleSpawnPattern(s.SpawnPattern);
                sb.AppendLine("CustomParticleCloudTune." + pair.Key + "=" + value);
            }
        }

        /// <summary>
        /// Maps any input to one of four fixed targets; for example, " favorite" becomes
        /// "FAVORITE". Null, empty or unknown values become "REGULAR PARTICLES".
        /// </summary>
        private static string NormalizeCustomParticleCreatorTuningTarget(string value)
        {
            string parsed = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (parsed == "CUSTOM IMAGE")
            {
                return "CUSTOM IMAGE";
            }
            if (parsed == "PRESET IMAGE")
            {
                return "PRESET IMAGE";
            }
            if (parsed == "FAVORITE")
            {
                return "FAVORITE";
            }
            return "REGULAR PARTICLES";
        }

        /// <summary>
        /// Returns true when the key belongs to this file or to the image-layer settings, even if
        /// the value was rejected. False tells the caller the key is someone else's.
        /// </summary>
        private bool TryLoadCustomParticlePresetSetting(string key, string value)
        {
            // Key names match case-insensitively. The active set is cleared first, so the saved
            // list replaces it and an empty value leaves no preset active.
            if (string.Equals(key, "CustomParticleCloudActiveIds", StringComparison.OrdinalIgnoreCase))
            {
                customParticlePresetActiveIds.Clear();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    var ids = value.Split(',');
                    foreach (var rawId in ids)
                    {
                        string id = rawId.Trim();
                        if (IsSafeCustomParticleCloudToken(id))
                        {
                            customParticlePresetActiveIds.Add(id);
                        }
                    }
                }
                return true;
            }

            // Values are stored upper-cased; for example, " preset cloud " becomes "PRESET CLOUD".
            // Anything else falls back to "CUSTOM".
            if (string.Equals(key, "CustomParticleStudioWorkspace", StringComparison.OrdinalIgnoreCase))
            {
                string parsed = (value ?? string.Empty).Trim().ToUpperInvariant();
                customParticleStudioWorkspace =
                    parsed == "PRESET CLOUD" || parsed == "ACTIVE LAYERS"
                        ? parsed
                        : "CUSTOM";
                return true;
            }

            // An id that fails the token check clears the selection.
            // GetSelectedCustomParticleCloudPresetIndex then falls back to the first preset.
            if (string.Equals(key, "CustomParticleCloudSelectedId", StringComparison.OrdinalIgnoreCase))
            {
                string id = (value ?? string.Empty).Trim();
                customParticleCloudSelectedId =
                    IsSafeCustomParticleCloudToken(id) ? id : string.Empty;
                return true;
            }

            if (string.Equals(key, "CustomParticleCreatorTuningTarget", StringComparison.OrdinalIgnoreCase))
            {
                customParticleCreatorTuningTarget =
                    NormalizeCustomParticleCreatorTuningTarget(value);
                return true;
            }

            // A value that does not parse leaves the current slot unchanged; parsed values are
            // clamped, so -2 becomes 0 and 9 becomes 4.
            if (string.Equals(key, "CustomParticleCreatorFavoriteEditSlot", StringComparison.OrdinalIgnoreCase))
            {
                int parsed;
                if (int.TryParse(
                    value,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out parsed))
                {
                    customParticleCreatorFavoriteEditSlot =
                        Math.Max(0, Math.Min(4, parsed));
                }
                return true;
            }

            // Image-layer keys are tried before the tune prefix, so that handler gets the first
            // chance at any key it recognizes.
            if (TryLoadCustomParticleImageLayerSetting(key, value))
            {
                return true;
            }

            const string prefix = "CustomParticleCloudTune.";
            if (!string.IsNullOrWhiteSpace(key) &&
                key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // The id is whatever follows "CustomParticleCloudTune.", trimmed. A bad id
                // consumes the line without storing anything.
                string presetId = key.Substring(prefix.Length).Trim();
                if (!IsSafeCustomParticleCloudToken(presetId))
                {
                    return true;
                }

                var parts = (value ?? string.Empty).Split('|');
                // Only 12, 13 or 15 fields are accepted. 12 carries no modes, 13 adds drift, and
                // 15 adds flow and spawn pattern; any other count is ignored.
                if (parts.Length != 12 && parts.Length != 13 && parts.Length != 15)
                {
                    return true;
                }

                int amount;
                double density, speed, opacity, size, lifetime, wind, gravity, turbulence, spin, speedVariation, sizeVariation;
                // All twelve numeric fields must parse with invariant culture, or the whole line
                // is dropped and any cached entry for this id is kept.
                if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out amount) ||
                    !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out density) ||
                    !double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out speed) ||
                    !double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out opacity) ||
                    !double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out size) ||
                    !double.TryParse(parts[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lifetime) ||
                    !double.TryParse(parts[6], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out wind) ||
                    !double.TryParse(parts[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out gravity) ||
                    !double.TryParse(parts[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out turbulence) ||
                    !double.TryParse(parts[9], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out spin) ||
                    !double.TryParse(parts[10], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out speedVariation) ||
                    !double.TryParse(parts[11], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out sizeVariation))
                {
                    return true;
                }

                // A parsed line replaces the cached entry and uses the same ranges as the
                // defaults; for example, an amount of 1 becomes 3. Modes missing from shorter
                // lines stay empty and are later filled from the preset.
                customParticlePresetRuntimeSettings[presetId] =
                    new CustomParticlePresetRuntimeSettings
                    {
                        AmountLimit = Math.Max(3, Math.Min(150, amount)),
                        DensityMultiplier = Math.Max(0.25, Math.Min(2.5, density)),
                        SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, speed)),
                        OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, opacity)),
                        SizeMultiplier = Math.Max(0.35, Math.Min(2.5, size)),
                        LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, lifetime)),
                        DriftMode = parts.Length >= 13 ? NormalizeCustomParticleDrift(parts[12]) : string.Empty,
                        FlowMode = parts.Length >= 15 ? NormalizeCustomParticleFlow(parts[13]) : string.Empty,
                        SpawnPattern = parts.Length >= 15 ? NormalizeCustomParticleSpawnPattern(parts[14]) : string.Empty,
                        WindStrength = Math.Max(0.0, Math.Min(1.0, wind)),
                        GravityStrength = Math.Max(-1.0, Math.Min(1.0, gravity)),
                        TurbulenceStrength = Math.Max(0.0, Math.Min(1.0, turbulence)),
                        SpinRate = Math.Max(-360.0, Math.Min(360.0, spin)),
                        SpeedVariation = Math.Max(0.0, Math.Min(0.9, speedVariation)),
                        SizeVariation = Math.Max(0.0, Math.Min(0.9, sizeVariation))
                    };
                return true;
            }

            // The key was not one of this file's, so the caller can try other handlers.
            return false;
        }

        /// <summary>
        /// Reports whether any particle source is on, checking the regular lane, the Custom Image
        /// layer, the favorite slots and then the active preset ids, and stopping at the first that
        /// is on.
        /// </summary>
        private bool AnyCustomParticleLayerEnabled()
        {
            // The regular custom lane is not a saved library slot. The Custom Image
            // layer always has its own Enabled flag and, when active, emits immediately;
            // a cached image activates its dedicated image layer. Completely disabling
            // every source makes the renderer clear its registered dynamic layer.
            if (customParticleSystemEnabled)
            {
                return true;
            }

            // EnsureCustomParticleDualLaneState is called before the image layer's fields are read
            // here, as it is before those fields are used elsewhere in this file.
            EnsureCustomParticleDualLaneState();
            if (customParticleImageCreatorLayer.Active &&
                customParticleImageCreatorLayer.Saved &&
                customParticleImageCreatorLayer.ImageEnabled &&
                IsCustomParticleImageSourceAvailable(customParticleImageCreatorLayer.ImagePath))
            {
                return true;
            }

            // A favorite counts only when it is both Saved and Active; an active but unsaved slot
            // does not enable rendering.
            for (int i = 0; i < 5; i++)
            {
                CustomParticleFavorite favorite = GetCustomParticleFavorite(i);
                if (favorite != null && favorite.Saved && favorite.Active)
                {
                    return true;
                }
            }

            // Any stored active id counts, even one no loaded preset matches.
            if (GetActiveCustomParticlePresetCount() > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same Saved-and-Active rule as AnyCustomParticleLayerEnabled across the five
        /// slots.
        /// </summary>
        private int GetActiveCustomParticleFavoriteCount()
        {
            int count = 0;
            for (int i = 0; i < 5; i++)
            {
                CustomParticleFavorite favorite = GetCustomParticleFavorite(i);
                if (favorite != null && favorite.Saved && favorite.Active)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Sums the particle amount limits of every enabled source, applying the same enable rules
        /// as AnyCustomParticleLayerEnabled, and clamps each lane and favorite to 3..150.
        /// </summary>
        private int GetRequestedCustomParticleLayerAmount()
        {
            // Budget only enabled sources. The regular lane has no save prerequisite;
            // the Creator image is separate from library favorites.
            int total = customParticleSystemEnabled
                ? Math.Max(3, Math.Min(150, customParticleAmountLimit))
                : 0;
            this.EnsureCustomParticleDualLaneState();
            if (customParticleImageCreatorLayer.Active &&
                customParticleImageCreatorLayer.Saved &&
                customParticleImageCreatorLayer.ImageEnabled &&
                IsCustomParticleImageSourceAvailable(customParticleImageCreatorLayer.ImagePath))
            {
                // A saved image layer contributes even a limit of 1, raised to the minimum of 3.
                total += Math.Max(3, Math.Min(150, customParticleImageCreatorLayer.AmountLimit));
            }
            for (int i = 0; i < 5; i++)
            {
                CustomParticleFavorite favorite = GetCustomParticleFavorite(i);
                if (favorite != null && favorite.Saved && favorite.Active)
                {
                    total += Math.Max(3, Math.Min(150, favorite.AmountLimit));
                }
            }
            // Presets are walked by index, so active ids with no matching preset add nothing here
            // even though they count as enabled above.
            this.EnsureCustomParticlePresetState();
            for (int i = 0; i < this.CustomParticlePresetCount; i++)
            {
                if (this.IsCustomParticlePresetActive(i))
                {
                    var preset = this.GetCustomParticlePreset(i);
                    if (preset != null)
                    {
                        // The runtime AmountLimit is used without clamping here. Defaults and
                        // loaded values are clamped to 3..150 when they are built.
                        total += GetCustomParticlePresetRuntimeSettings(preset).AmountLimit;
                    }
                }
            }
            // For example, a regular lane limit of 200 adds 150, a saved image layer limit of 1
            // adds 3, two active favorites at 40 add 80, and one active preset at 45 adds 45,
            // giving 278.
            return total;
        }

    }
}

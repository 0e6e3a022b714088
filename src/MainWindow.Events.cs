/*
 * Loads, normalizes and resets custom particle settings, wraps the effects renderer's start, stop
 * and clear calls, and runs a 30-minute push-to-talk stress certification. The settings half sorts
 * per-slot favorite keys into fields: text values are reduced to a fixed set of upper-case names,
 * and numbers are clamped into set ranges. The certification half shares a group of
 * pttCertification fields. TogglePttStressCertification resets them and starts a one-second timer,
 * which adds up time only while voice is ready. ReportPttCertificationPress and
 * ReportPttCertificationRelease sort each press into one of four counters, and
 * FinishPttStressCertification force-releases the gate and turns counters, time and cold state
 * into PASS, FAILED or INCOMPLETE.
 */
using System;
using System.Globalization;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using NAudio.Wave;
using ObneBex.Services.Voice;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Point = System.Windows.Point;
using SD_Color = System.Drawing.Color;
using SD_Point = System.Drawing.Point;
using SD_Rectangle = System.Drawing.Rectangle;
using SE_Keys = System.Windows.Forms.Keys;
using SE_Screen = System.Windows.Forms.Screen;
using WF_Clipboard = System.Windows.Forms.Clipboard;
using WF_Keys = System.Windows.Forms.Keys;
using WPF_Clipboard = System.Windows.Clipboard;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true when the key belongs to favorite slot 1 to 5, even if nothing is stored.
        /// Returns false for keys without the CustomParticleFavorite prefix, and for prefixed keys
        /// whose slot number matches none of the five.
        /// </summary>
        private bool TryLoadCustomParticleFavoriteSetting(string key, string value)
        {
            // A key with no CustomParticleFavorite prefix returns false at once, so it never
            // reaches the slot loop.
            if (string.IsNullOrWhiteSpace(key) || !key.StartsWith("CustomParticleFavorite", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            for (int i = 0; i < 5; i++)
            {
                // Slots are stored 1-based in keys but indexed 0-based here. The invariant culture
                // keeps the digit in the prefix the same on every locale.
                string prefix = "CustomParticleFavorite" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The field is whatever follows the slot prefix. For example,
                // "CustomParticleFavorite3WindStrength" matches at i = 2 and leaves the field
                // "WindStrength".
                string field = key.Substring(prefix.Length);
                MainWindow.CustomParticleFavorite favorite = GetCustomParticleFavorite(i);
                // When no favorite object exists for the slot, the key still counts as handled,
                // and its value is dropped.
                if (favorite == null)
                {
                    return true;
                }

                // Only "true", in any case, sets a flag. Any other text, including null or "1",
                // sets it to false.
                if (string.Equals(field, "Saved", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.Saved = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                }
                else if (string.Equals(field, "Active", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.Active = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                }
                else if (string.Equals(field, "Name", StringComparison.OrdinalIgnoreCase))
                {
                    // The slot index is passed so that name normalization can depend on which slot
                    // the name belongs to.
                    favorite.Name = NormalizeCustomParticleFavoriteName(value, i);
                }
                else if (string.Equals(field, "FlowMode", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.FlowMode = NormalizeCustomParticleFlow(value);
                }
                else if (string.Equals(field, "DriftMode", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.DriftMode = NormalizeCustomParticleDrift(value);
                }
                else if (string.Equals(field, "SpawnPattern", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.SpawnPattern = NormalizeCustomParticleSpawnPattern(value);
                }
                else if (string.Equals(field, "Shape", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.Shape = NormalizeCustomParticleShape(value);
                }
                else if (string.Equals(field, "ColorMode", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.ColorMode = NormalizeCustomParticleColorMode(value);
                }
                else if (string.Equals(field, "FadeMode", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.FadeMode = NormalizeCustomParticleFadeMode(value);
                }
                else if (string.Equals(field, "WindStrength", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double wind))
                {
                    favorite.WindStrength = Math.Max(0, Math.Min(1, wind));
                }
                else if (string.Equals(field, "GravityStrength", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double gravity))
                {
                    // Gravity is the only strength allowed to go negative, from -1 to 1, so it can
                    // push either way.
                    favorite.GravityStrength = Math.Max(-1, Math.Min(1, gravity));
                }
                else if (string.Equals(field, "TurbulenceStrength", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double turbulence))
                {
                    favorite.TurbulenceStrength = Math.Max(0, Math.Min(1, turbulence));
                }
                else if (string.Equals(field, "SpinRate", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double spin))
                {
                    // Spin is limited to plus or minus 360. For example, "-500" is stored as -360.
                    favorite.SpinRate = Math.Max(-360, Math.Min(360, spin));
                }
                else if (string.Equals(field, "SpeedVariation", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double speedVariation))
                {
                    // Both variation fractions stop at 0.9 rather than 1.
                    favorite.SpeedVariation = Math.Max(0, Math.Min(0.9, speedVariation));
                }
                else if (string.Equals(field, "SizeVariation", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double sizeVariation))
                {
                    favorite.SizeVariation = Math.Max(0, Math.Min(0.9, sizeVariation));
                }
                else if (string.Equals(field, "LifetimeMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lifetime))
                {
                    // Lifetime is kept between 0.4x and 3.0x. For example, "0.1" loads as 0.4.
                    favorite.LifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, lifetime));
                }
                else if (string.Equals(field, "AmountLimit", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount))
                {
                    // AmountLimit parses as an integer only, so a value such as "12.5" fails to
                    // parse and leaves the old count. Parsed values are clamped to 3 through 150.
                    favorite.AmountLimit = Math.Max(3, Math.Min(150, amount));
                }
                else if (string.Equals(field, "DensityMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double density))
                {
                    favorite.DensityMultiplier = Math.Max(0.25, Math.Min(2.5, density));
                }
                else if (string.Equals(field, "SpeedMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double speed))
                {
                    favorite.SpeedMultiplier = Math.Max(0.25, Math.Min(2.5, speed));
                }
                else if (string.Equals(field, "OpacityMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double opacity))
                {
                    // Opacity may go above 1, up to 1.5, and down to 0.15.
                    favorite.OpacityMultiplier = Math.Max(0.15, Math.Min(1.5, opacity));
                }
                else if (string.Equals(field, "SizeMultiplier", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size))
                {
                    favorite.SizeMultiplier = Math.Max(0.35, Math.Min(2.5, size));
                }
                else if (string.Equals(field, "TintHex", StringComparison.OrdinalIgnoreCase))
                {
                    // Both tint fields go through the same normalizer, so bad text falls back to
                    // opaque white in either slot.
                    favorite.TintHex = NormalizeCustomParticleTintHex(value);
                }
                else if (string.Equals(field, "SecondaryTintHex", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.SecondaryTintHex = NormalizeCustomParticleTintHex(value);
                }
                else if (string.Equals(field, "ImageEnabled", StringComparison.OrdinalIgnoreCase))
                {
                    favorite.ImageEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                }
                else if (string.Equals(field, "ImagePath", StringComparison.OrdinalIgnoreCase))
                {
                    // A null path is stored as an empty string, so the field is never null after
                    // loading.
                    favorite.ImagePath = value ?? string.Empty;
                }

                // This runs after each key. If an Active key is read while Saved is still false,
                // it is cleared straight away, so Active only sticks when Saved is already true.
                if (!favorite.Saved)
                {
                    favorite.Active = false;
                }
                return true;
            }

            // Reached for keys like "CustomParticleFavorite6Name", which have the base prefix but
            // no slot from 1 to 5.
            return false;
        }

        /// <summary>
        /// Trims and upper-cases the input, then returns the matching name. Blank or unknown input
        /// gives "RAIN DOWN". For example, " float " becomes "FLOAT".
        /// </summary>
        private string NormalizeCustomParticleFlow(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "RAIN DOWN";
            string normalized = value.Trim().ToUpperInvariant();
            if (normalized == "WIND LEFT TO RIGHT") return "WIND LEFT TO RIGHT";
            if (normalized == "WIND RIGHT TO LEFT") return "WIND RIGHT TO LEFT";
            if (normalized == "RISE FROM BOTTOM") return "RISE FROM BOTTOM";
            if (normalized == "FLOAT") return "FLOAT";
            if (normalized == "VORTEX") return "VORTEX";
            return "RAIN DOWN";
        }

        /// <summary>
        /// Only the two wind directions are kept. Anything else, including blank, becomes "NO
        /// WIND".
        /// </summary>
        private string NormalizeCustomParticleDrift(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "NO WIND";
            string normalized = value.Trim().ToUpperInvariant();
            if (normalized == "WIND FROM LEFT") return "WIND FROM LEFT";
            if (normalized == "WIND FROM RIGHT") return "WIND FROM RIGHT";
            return "NO WIND";
        }

        /// <summary>
        /// Accepts "RANDOM FIELD" or "CENTER BURST" after trimming and upper-casing. Every other
        /// value becomes "FLOW EDGE".
        /// </summary>
        private string NormalizeCustomParticleSpawnPattern(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "FLOW EDGE";
            string normalized = value.Trim().ToUpperInvariant();
            if (normalized == "RANDOM FIELD") return "RANDOM FIELD";
            if (normalized == "CENTER BURST") return "CENTER BURST";
            return "FLOW EDGE";
        }

        /// <summary>
        /// Six named shapes are accepted. Blank or unknown input falls back to "SOFT DOT".
        /// </summary>
        private string NormalizeCustomParticleShape(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "SOFT DOT";
            string normalized = value.Trim().ToUpperInvariant();
            if (normalized == "SOLID DOT") return "SOLID DOT";
            if (normalized == "RING") return "RING";
            if (normalized == "DIAMOND") return "DIAMOND";
            if (normalized == "STAR") return "STAR";
            if (normalized == "SPARK") return "SPARK";
            if (normalized == "SHARD") return "SHARD";
            return "SOFT DOT";
        }

        /// <summary>
        /// Accepts the two two-colour modes. Everything else becomes "SOLID".
        /// </summary>
        private string NormalizeCustomParticleColorMode(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "SOLID";
            string normalized = value.Trim().ToUpperInvariant();
            if (normalized == "DUAL GLOW") return "DUAL GLOW";
            if (normalized == "RANDOM TWO COLOR") return "RANDOM TWO COLOR";
            return "SOLID";
        }

        /// <summary>
        /// Accepts the four other fade names. Blank or unknown input becomes "SMOOTH".
        /// </summary>
        private string NormalizeCustomParticleFadeMode(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "SMOOTH";
            string normalized = value.Trim().ToUpperInvariant();
            if (normalized == "SOFT") return "SOFT";
            if (normalized == "QUICK") return "QUICK";
            if (normalized == "PULSE") return "PULSE";
            if (normalized == "NONE") return "NONE";
            return "SMOOTH";
        }

        /// <summary>
        /// Parses with WPF's ColorConverter, which accepts colour names and hex forms, then
        /// rewrites the result as eight upper-case hex digits with alpha first. For example, "Red"
        /// or "#F00" both give "#FFFF0000". Blank input or a parse exception gives opaque white.
        /// </summary>
        private string NormalizeCustomParticleTintHex(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value)) return "#FFFFFFFF";
                string candidate = value.Trim();
                Color color = (Color)ColorConverter.ConvertFromString(candidate);
                // The invariant culture and X2 give a fixed-width form, so saved values compare
                // and round-trip the same way.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
            }
            catch
            {
                return "#FFFFFFFF";
            }
        }

        /// <summary>
        /// Normalizes the stored primary tint before parsing, so a bad stored string resolves to
        /// white rather than throwing. The catch returns white as well.
        /// </summary>
        private Color GetCustomParticleTintColor()
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(NormalizeCustomParticleTintHex(customParticleTintHex));
            }
            catch
            {
                return Colors.White;
            }
        }

        /// <summary>
        /// The catch returns the same colour as the "#FFB57CFF" default used by both reset methods.
        /// </summary>
        private Color GetCustomParticleSecondaryTintColor()
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(NormalizeCustomParticleTintHex(customParticleSecondaryTintHex));
            }
            catch
            {
                return Color.FromRgb(0xB5, 0x7C, 0xFF);
            }
        }

        /// <summary>
        /// Turning the master switch on also clears lowFxMode. If the master switch is already on,
        /// the method returns early and leaves lowFxMode as it is.
        /// </summary>
        private void EnsureCustomParticleFxMasterEnabled()
        {
            if (fxMasterEnabled)
            {
                return;
            }

            fxMasterEnabled = true;
            lowFxMode = false;
            // Shared settings are synced before the panel is refreshed, so the panel shows the new
            // master and low-FX values.
            SyncSharedFxSettings();
            ApplyFxControlPanelState();
        }

        /// <summary>
        /// Forwards to the image creator layer, which fills in the status text.
        /// </summary>
        private bool ImportCustomParticleImage(string sourcePath, out string status)
        {
            return ImportCustomParticleImageToCreatorLayer(sourcePath, out status);
        }

        private void ClearCustomParticleImage()
        {
            ClearCustomParticleImageCreatorLayer();
        }

        private string GetCustomParticleImageStatus()
        {
            // Dual-lane state is ensured first, so the status read that follows has a layer to
            // describe.
            EnsureCustomParticleDualLaneState();
            return GetCustomParticleImageCreatorStatus();
        }

        /// <summary>
        /// Does nothing when there is no foreground surface. Failures are logged and never
        /// rethrown, so callers carry on after a failed clear.
        /// </summary>
        private void ClearCustomParticleStudioParticles()
        {
            try
            {
                if (MainFxForegroundSurface != null)
                {
                    MainFxForegroundSurface.ClearCustomParticles();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Clear custom particle studio particles failed.", ex);
            }
        }

        /// <summary>
        /// The layer id picks which particles to drop. The studio reset passes 0, and the image
        /// creator reset passes CustomParticleImageCreatorLayerId.
        /// </summary>
        private void ClearCustomParticleLayerParticles(int layerId)
        {
            try
            {
                if (MainFxForegroundSurface != null)
                {
                    MainFxForegroundSurface.ClearCustomParticleLayer(layerId);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Clear custom particle layer failed.", ex);
            }
        }

        /// <summary>
        /// Resets only motion, fade, amount, size, opacity and tint on the image creator layer.
        /// Shape, colour mode, image path and the Saved and Active flags are left alone.
        /// </summary>
        private void ResetCustomParticleImageCreatorTuning()
        {
            EnsureCustomParticleDualLaneState();
            MainWindow.CustomParticleFavorite layer = customParticleImageCreatorLayer;
            layer.FlowMode = "FLOAT";
            layer.DriftMode = "NO WIND";
            layer.SpawnPattern = "RANDOM FIELD";
            layer.FadeMode = "SMOOTH";
            layer.WindStrength = 0.2;
            layer.GravityStrength = 0;
            layer.TurbulenceStrength = 0.25;
            layer.SpinRate = 20;
            layer.SpeedVariation = 0.18;
            layer.SizeVariation = 0.2;
            layer.LifetimeMultiplier = 1.0;
            layer.AmountLimit = 45;
            layer.DensityMultiplier = 0.8;
            layer.SpeedMultiplier = 0.8;
            layer.OpacityMultiplier = 0.9;
            layer.SizeMultiplier = 1.0;
            layer.TintHex = "#FFFFFFFF";
            layer.SecondaryTintHex = "#FFB57CFF";
            // The values are set before the particles are cleared and the renderer is
            // reconfigured, so new particles use the reset tuning. SaveSettings then writes the
            // values to storage.
            ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Restores every main studio field to its default and switches the studio off. Its layer-0
        /// particles are then cleared, the renderer is reconfigured and the settings are saved.
        /// </summary>
        private void ResetCustomParticleStudio()
        {
            customParticleSystemEnabled = false;
            customParticleFlowMode = "RAIN DOWN";
            customParticleDriftMode = "NO WIND";
            customParticleSpawnPattern = "FLOW EDGE";
            customParticleShape = "SOFT DOT";
            customParticleColorMode = "SOLID";
            customParticleFadeMode = "SMOOTH";
            customParticleWindStrength = 0.35;
            customParticleGravityStrength = 0;
            customParticleTurbulenceStrength = 0.25;
            customParticleSpinRate = 0;
            customParticleSpeedVariation = 0.2;
            customParticleSizeVariation = 0.25;
            customParticleLifetimeMultiplier = 1.0;
            customParticleAmountLimit = 80;
            customParticleDensityMultiplier = 1.0;
            customParticleSpeedMultiplier = 1.0;
            customParticleOpacityMultiplier = 1.0;
            customParticleSizeMultiplier = 1.0;
            // These are the same tint defaults used by the image creator reset.
            customParticleTintHex = "#FFFFFFFF";
            customParticleSecondaryTintHex = "#FFB57CFF";
            customParticleImageEnabled = false;
            customParticleImagePath = string.Empty;
            ClearCustomParticleLayerParticles(0);
            ConfigureProfessionalFxRenderer();
            SaveSettings();
        }

        /// <summary>
        /// Particle effects count as running only under the master switch. A built-in effect or any
        /// enabled custom layer is also needed.
        /// </summary>
        private bool AnyMainRuntimeParticleFxEnabled()
        {
            return fxMasterEnabled && (fxEmberWindEnabled || fxGhostParticlesEnabled || fxFloatingSparksEnabled || AnyCustomParticleLayerEnabled());
        }

        /// <summary>
        /// Does nothing unless the master switch is on and at least one render effect is enabled.
        /// Exceptions are logged instead of thrown.
        /// </summary>
        private void EnsureMainFxInfrastructure()
        {
            try
            {
                if (!fxMasterEnabled || !AnyProfessionalRenderFxEnabled())
                {
                    return;
                }

                if (MainEffectsCanvas != null)
                {
                    // The effects canvas is made hit-test invisible and unfocusable, so clicks and
                    // keyboard focus pass through the overlay to the controls underneath.
                    MainEffectsCanvas.IsHitTestVisible = false;
                    MainEffectsCanvas.Focusable = false;
                }

                ConfigureProfessionalFxRenderer();
            }
            catch (Exception ex)
            {
                AppLogger.Error("EnsureMainFxInfrastructure failed.", ex);
            }
        }

        /// <summary>
        /// Renderer shutdown failures are logged and swallowed.
        /// </summary>
        private void ReleaseMainFxInfrastructure()
        {
            try
            {
                ShutdownProfessionalFxRenderer();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ReleaseMainFxInfrastructure failed.", ex);
            }
        }

        /// <summary>
        /// Startup for these effects only makes sure the main effects setup is in place.
        /// </summary>
        private void InitReaperFx()
        {
            EnsureMainFxInfrastructure();
        }

        /// <summary>
        /// Routes clearing of the main ember particles to the renderer.
        /// </summary>
        private void ClearMainEmberParticles()
        {
            ClearProfessionalFxParticles();
        }

        private void ReaperParticleTimer_Tick(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Acts as a toggle. While a run is active, it finishes the run with durationComplete
        /// false, so the result can only be FAILED or INCOMPLETE.
        /// </summary>
        private void TogglePttStressCertification()
        {
            if (pttCertificationActive)
            {
                FinishPttStressCertification(false, "stopped manually");
                return;
            }

            // Refuses to start unless IsPttCertificationReady holds. The snapshot is logged so the
            // blocking state can be seen.
            if (!IsPttCertificationReady())
            {
                AddSystemMessage("PTT certification was not started. Turn Room Voice On, turn Open Mic Off, join a room, and make sure the PTT button is enabled.");
                AppLogger.Warn("PTT CERTIFICATION START REFUSED state=" + GetRoomPushToTalkCertificationSnapshot());
                return;
            }

            // Every counter and per-press flag is reset, so no count from an earlier run carries
            // over. The last-tick time starts now, so the first tick measures about one second.
            pttCertificationActive = true;
            pttCertificationStartedUtc = DateTime.UtcNow;
            pttCertificationActiveElapsed = TimeSpan.Zero;
            pttCertificationLastTickUtc = DateTime.UtcNow;
            pttCertificationPauseNoticeShown = false;
            pttCertificationRapidMouseReleases = 0;
            pttCertificationSpaceReleases = 0;
            pttCertificationDragOffReleases = 0;
            pttCertificationDeactivateReleases = 0;
            pttCertificationColdFailures = 0;
            pttCertificationPointerLeftWhileHeld = false;
            pttCertificationMousePressObserved = false;
            pttCertificationKeyboardPressObserved = false;
            pttCertificationInputPath = PttCertificationInputPath.None;
            pttCertificationDragObservedForCurrentPress = false;

            // The timer is created once, at Background priority with a one-second interval. The
            // Tick handler is attached only here, so restarting never adds a second handler.
            if (pttCertificationTimer == null)
            {
                pttCertificationTimer = new DispatcherTimer(DispatcherPriority.Background);
                pttCertificationTimer.Interval = TimeSpan.FromSeconds(1);
                pttCertificationTimer.Tick += PttCertificationTimer_Tick;
            }

            pttCertificationTimer.Start();
            AppLogger.Info("PTT CERTIFICATION START duration=30m required=rapid-click(50),drag-off(5),deactivate/Alt-Tab(5),space(20)");
            AddSystemMessage("PTT certification started. For 30 minutes: rapid-click 50 times, drag off while held 5 times, Alt-Tab while held 5 times, and hold/release Space 20 times. Press Ctrl+Shift+F12 to stop and view status.");
        }

        /// <summary>
        /// Time is added only while the run is ready. Each tick measures the gap since the last one
        /// and adds it to the active total.
        /// </summary>
        private void PttCertificationTimer_Tick(object sender, EventArgs e)
        {
            if (!pttCertificationActive)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            TimeSpan tickDelta = now - pttCertificationLastTickUtc;
            // The last-tick time is updated before the readiness check. Time spent paused is
            // therefore thrown away and never added on the first tick after resuming.
            pttCertificationLastTickUtc = now;
            if (!IsPttCertificationReady())
            {
                // The pause message is shown once per pause. The flag is cleared when readiness
                // comes back, which also triggers a single resume message.
                if (!pttCertificationPauseNoticeShown)
                {
                    pttCertificationPauseNoticeShown = true;
                    AddSystemMessage("PTT certification paused. Turn Room Voice On, turn Open Mic Off, and return to the room. The 30-minute timer is not advancing.");
                    AppLogger.Warn("PTT CERTIFICATION PAUSED state=" + GetRoomPushToTalkCertificationSnapshot());
                }
                return;
            }

            if (pttCertificationPauseNoticeShown)
            {
                pttCertificationPauseNoticeShown = false;
                AddSystemMessage("PTT certification resumed.");
                AppLogger.Info("PTT CERTIFICATION RESUMED state=" + GetRoomPushToTalkCertificationSnapshot());
            }

            // Only gaps between 0 and 5 seconds count. A stalled dispatcher producing a 12-second
            // gap adds nothing, and a clock moving backwards adds nothing either.
            if (tickDelta > TimeSpan.Zero && tickDelta < TimeSpan.FromSeconds(5))
            {
                pttCertificationActiveElapsed += tickDelta;
            }

            // Reaching 30 active minutes finishes the run with durationComplete true. The action
            // counters then decide whether it passes.
            if (pttCertificationActiveElapsed >= TimeSpan.FromMinutes(30))
            {
                FinishPttStressCertification(true, "30 active minutes complete");
            }
        }

        /// <summary>
        /// Ready means voice is on and open mic is off. There must also be a UDP client, the
        /// push-to-talk button must exist and be enabled, and transmit state must not be Off.
        /// </summary>
        private bool IsPttCertificationReady()
        {
            return voiceEnabled &&
                   !RoomOpenMicPreference &&
                   voiceUdpClient != null &&
                   PushToTalkButton != null &&
                   PushToTalkButton.IsEnabled &&
                   CurrentVoiceTransmitState != VoiceTransmitState.Off;
        }

        /// <summary>
        /// Records which input started the current press and resets the drag flags for it. A None
        /// path or an inactive run is ignored.
        /// </summary>
        private void BeginPttCertificationInput(PttCertificationInputPath inputPath, string reason)
        {
            if (!pttCertificationActive || inputPath == PttCertificationInputPath.None)
            {
                return;
            }

            pttCertificationInputPath = inputPath;
            pttCertificationMousePressObserved = inputPath == PttCertificationInputPath.Mouse;
            pttCertificationKeyboardPressObserved = inputPath == PttCertificationInputPath.Keyboard;
            pttCertificationPointerLeftWhileHeld = false;
            pttCertificationDragObservedForCurrentPress = false;
            AppLogger.Info("PTT CERTIFICATION input accepted path=" + (reason ?? "unspecified") + " input=" + pttCertificationInputPath.ToString());
        }

        /// <summary>
        /// Only the first press after a release chooses the input path. The path stays fixed until
        /// the release resets it.
        /// </summary>
        private void ReportPttCertificationPress(string reason)
        {
            if (!pttCertificationActive)
            {
                return;
            }

            string safeReason = (reason ?? string.Empty).ToLowerInvariant();
            if (pttCertificationInputPath == PttCertificationInputPath.None)
            {
                // The path is guessed from the reason text. "mouse" means Mouse, and "space" or
                // "key" means Keyboard. Other text leaves the path as None, and that press counts
                // toward nothing.
                if (safeReason.Contains("mouse"))
                {
                    BeginPttCertificationInput(PttCertificationInputPath.Mouse, reason);
                }
                else if (safeReason.Contains("space") || safeReason.Contains("key"))
                {
                    BeginPttCertificationInput(PttCertificationInputPath.Keyboard, reason);
                }
            }
            AppLogger.Info("PTT CERTIFICATION transmit armed path=" + (reason ?? "unspecified") + " input=" + pttCertificationInputPath.ToString());
        }

        /// <summary>
        /// Sorts the release into a single counter, in a fixed order. Deactivation wins first, then
        /// mouse drag-off or rapid click, then a keyboard key-up. Each counter is capped at its
        /// target.
        /// </summary>
        private void ReportPttCertificationRelease(string reason, bool cold)
        {
            if (!pttCertificationActive)
            {
                return;
            }

            string safeReason = (reason ?? string.Empty).ToLowerInvariant();
            PttCertificationInputPath inputPath = pttCertificationInputPath;
            // The observed flags let a release be credited to its input even if the stored path
            // has changed.
            bool mouseInput = inputPath == PttCertificationInputPath.Mouse || pttCertificationMousePressObserved;
            bool keyboardInput = inputPath == PttCertificationInputPath.Keyboard || pttCertificationKeyboardPressObserved;
            bool deactivationRelease = safeReason.Contains("deactivated") ||
                                       safeReason.Contains("keyboard focus changed") ||
                                       safeReason.Contains("lost keyboard focus") ||
                                       safeReason.Contains("window minimized");
            bool keyUpRelease = safeReason.Contains("key up") || safeReason.Contains("space released");
            bool dragOffRelease = pttCertificationDragObservedForCurrentPress ||
                                  pttCertificationPointerLeftWhileHeld ||
                                  safeReason.Contains("drag off");

            // For example, a mouse press released with "window deactivated" counts only as a
            // deactivation, even if the pointer was dragged off.
            if (deactivationRelease && (mouseInput || keyboardInput))
            {
                pttCertificationDeactivateReleases = Math.Min(5, pttCertificationDeactivateReleases + 1);
            }
            else if (mouseInput)
            {
                if (dragOffRelease)
                {
                    pttCertificationDragOffReleases = Math.Min(5, pttCertificationDragOffReleases + 1);
                }
                else
                {
                    pttCertificationRapidMouseReleases = Math.Min(50, pttCertificationRapidMouseReleases + 1);
                }
            }
            else if (keyboardInput && keyUpRelease)
            {
                pttCertificationSpaceReleases = Math.Min(20, pttCertificationSpaceReleases + 1);
            }

            // All per-press state is cleared on every release, whether or not it was counted. The
            // next press then picks a fresh path.
            pttCertificationMousePressObserved = false;
            pttCertificationKeyboardPressObserved = false;
            pttCertificationPointerLeftWhileHeld = false;
            pttCertificationDragObservedForCurrentPress = false;
            pttCertificationInputPath = PttCertificationInputPath.None;

            // A release that is not cold still has its counter updated above. It then adds a
            // failure, is logged as an error and is shown to the user, and it skips the PASS log.
            if (!cold)
            {
                pttCertificationColdFailures++;
                AppLogger.Error("PTT CERTIFICATION IMMEDIATE FAILURE path=" + reason + " state=" + GetRoomPushToTalkCertificationSnapshot());
                AddSystemMessage("PTT certification failure: the microphone did not reach a cold state after " + reason + ".");
                return;
            }

            AppLogger.Info("PTT CERTIFICATION release PASS path=" + reason + " completedInput=" + inputPath.ToString() +
                " rapid=" + pttCertificationRapidMouseReleases.ToString() + "/50" +
                " dragOff=" + pttCertificationDragOffReleases.ToString() + "/5" +
                " deactivate=" + pttCertificationDeactivateReleases.ToString() + "/5" +
                " space=" + pttCertificationSpaceReleases.ToString() + "/20" +
                " state=" + GetRoomPushToTalkCertificationSnapshot());
        }

        /// <summary>
        /// A drag is only noted while the current press came from the mouse, and both drag flags
        /// are set together.
        /// </summary>
        private void MarkPttCertificationDragObserved()
        {
            if (pttCertificationActive && pttCertificationInputPath == PttCertificationInputPath.Mouse)
            {
                pttCertificationPointerLeftWhileHeld = true;
                pttCertificationDragObservedForCurrentPress = true;
            }
        }

        /// <summary>
        /// Cold means nothing can still be sending. The gate must be closed and nothing held or in
        /// a session. The button must not hold mouse capture, transmit state must not be
        /// transmitting, and the safety timer must not be running.
        /// </summary>
        private bool IsRoomPushToTalkCertificationCold()
        {
            return !RoomPushToTalkTransmitGateOpen &&
                   !pushToTalkHeld &&
                   !roomPushToTalkState.IsMouseSessionActive &&
                   !roomPushToTalkState.IsKeyboardSessionActive &&
                   (PushToTalkButton == null || !PushToTalkButton.IsMouseCaptured) &&
                   CurrentVoiceTransmitState != VoiceTransmitState.RoomPushToTalkTransmitting &&
                   (roomPushToTalkSafetyTimer == null || !roomPushToTalkSafetyTimer.IsEnabled);
        }

        /// <summary>
        /// Builds the log line for the same values the cold check looks at, so refusals, pauses and
        /// failures can be compared with the checked state.
        /// </summary>
        private string GetRoomPushToTalkCertificationSnapshot()
        {
            return "gate=" + RoomPushToTalkTransmitGateOpen +
                " pressed=" + pushToTalkHeld +
                " mouse=" + roomPushToTalkState.IsMouseSessionActive +
                " key=" + roomPushToTalkState.IsKeyboardSessionActive +
                " captured=" + (PushToTalkButton != null && PushToTalkButton.IsMouseCaptured) +
                " safetyTimer=" + (roomPushToTalkSafetyTimer != null && roomPushToTalkSafetyTimer.IsEnabled) +
                " state=" + CurrentVoiceTransmitState;
        }

        private void FinishPttStressCertification(bool durationComplete, string reason)
        {
            // The early return makes a second finish call, from the timer or a manual stop, do
            // nothing.
            if (!pttCertificationActive)
            {
                return;
            }

            pttCertificationActive = false;
            if (pttCertificationTimer != null)
            {
                pttCertificationTimer.Stop();
            }

            // Push-to-talk is force-released before the cold check, so the final verdict reflects
            // the state after a full release.
            ForceReleaseRoomPushToTalk("PTT certification final release");
            bool cold = IsRoomPushToTalkCertificationCold();
            bool actionsComplete = pttCertificationRapidMouseReleases >= 50 &&
                                   pttCertificationDragOffReleases >= 5 &&
                                   pttCertificationDeactivateReleases >= 5 &&
                                   pttCertificationSpaceReleases >= 20;
            // PASS needs all of these: full duration, all four action targets, a cold final state
            // and zero cold failures.
            bool pass = durationComplete && actionsComplete && cold && pttCertificationColdFailures == 0;
            // FAILED covers a final state that is not cold, any cold failure, or full duration
            // without the action targets. Anything else, such as a manual stop at 10 minutes with
            // no failures, is INCOMPLETE.
            bool failed = !cold || pttCertificationColdFailures > 0 || (durationComplete && !actionsComplete);
            string verdict = pass ? "PASS" : failed ? "FAILED" : "INCOMPLETE";
            string message = "PTT CERTIFICATION " + verdict +
                " reason=" + reason +
                " durationComplete=" + durationComplete +
                " activeMinutes=" + pttCertificationActiveElapsed.TotalMinutes.ToString("0.0") + "/30" +
                " rapid=" + pttCertificationRapidMouseReleases.ToString() + "/50" +
                " dragOff=" + pttCertificationDragOffReleases.ToString() + "/5" +
                " deactivate=" + pttCertificationDeactivateReleases.ToString() + "/5" +
                " space=" + pttCertificationSpaceReleases.ToString() + "/20" +
                " coldFailures=" + pttCertificationColdFailures.ToString() +
                " finalCold=" + cold +
                " " + GetRoomPushToTalkCertificationSnapshot();

            // The log level follows the verdict: Info for PASS, Error for FAILED and Warn for
            // INCOMPLETE. The same line is then shown as a system message.
            if (pass)
            {
                AppLogger.Info(message);
            }
            else if (failed)
            {
                AppLogger.Error(message);
            }
            else
            {
                AppLogger.Warn(message);
            }

            AddSystemMessage(message);
        }

    }
}

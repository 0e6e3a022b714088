/*
 * Holds part of the main window's code: static builders for dashboard layout pieces, click
 * handlers for the sound, friend and account buttons, and the setters behind the visual-effects
 * and custom-particle controls. The particle controls work in two steps. A Set method clamps or
 * normalizes one value into a field. The matching Commit or On…Changed method then runs one of the
 * Apply…Change helpers, which may clear a layer's live particles, rebuilds the renderer through
 * ConfigureProfessionalFxRenderer and finally saves settings. The nested classes at the end are
 * plain data holders for particle favorites and presets, moderation and message bookkeeping,
 * screen profiles and chat lines.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace ObneBex
{
  public partial class MainWindow : Window, IComponentConnector, IStyleConnector
  {
    /// <summary>
    /// Builds a grid with three columns: two equal star columns split the spare width, with a fixed
    /// 18-unit column between them as a gutter. The 4-unit top margin spaces it from whatever sits
    /// above it.
    /// </summary>
    internal static Grid CreateTwoColumnGrid()
    {
      Grid grid = new Grid();
      grid.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
      grid.ColumnDefinitions.Add(new ColumnDefinition()
      {
        Width = new GridLength(1.0, GridUnitType.Star)
      });
      grid.ColumnDefinitions.Add(new ColumnDefinition()
      {
        Width = new GridLength(18.0)
      });
      grid.ColumnDefinitions.Add(new ColumnDefinition()
      {
        Width = new GridLength(1.0, GridUnitType.Star)
      });
      return grid;
    }

    /// <summary>
    /// Only plays the click sound and posts a status line; no audio device is touched here.
    /// </summary>
    private void MicTestButton_Click(object sender, RoutedEventArgs args)
    {
      this.PlayButtonClickSound();
      this.AddClientStatusMessage("Mic test ready.");
    }

    private void SpeakerTestButton_Click(object sender, RoutedEventArgs args)
    {
      this.PlayButtonClickSound();
      this.AddSystemMessage("Speaker test played.");
    }

    private void StopVoiceEngineButton_Click(object sender, RoutedEventArgs args)
    {
      // The order matters: voice is stopped before the room flags are cleared, open mic is cleared
      // before push-to-talk is force-released, and the buttons are refreshed only after all of
      // that so they show the final state.
      this.PlayButtonClickSound();
      this.StopVoice();
      this.SetRoomVoiceEnabled(false, "room voice stopped");
      this.SetRoomOpenMic(false, "open mic unchecked");
      this.ForceReleaseRoomPushToTalk("room PTT released/reset");
      this.UpdateVoiceButtons();
      this.AddSystemMessage("Voice engine stopped from sound dashboard.");
    }

    /// <summary>
    /// Each plain Fx setter stores its flag and nothing else; none of them reconfigures the
    /// renderer or saves settings.
    /// </summary>
    private void SetFxReaperPulse(bool value)
    {
      this.fxReaperPulseEnabled = value;
    }

    private void SetFxScanLine(bool value)
    {
      this.fxScanLineEnabled = value;
    }

    private void SetFxEnergySweep(bool value)
    {
      this.fxEnergySweepEnabled = value;
    }

    private void SetFxMainShine(bool value)
    {
      this.fxMainShineEnabled = value;
    }

    private void SetFxEmberWind(bool value)
    {
      this.fxEmberWindEnabled = value;
    }

    private void SetFxGhostParticles(bool value)
    {
      this.fxGhostParticlesEnabled = value;
    }

    private void SetFxFloatingSparks(bool value)
    {
      this.fxFloatingSparksEnabled = value;
    }

    private void SetFxHeaderGlow(bool value)
    {
      this.fxHeaderGlowEnabled = value;
    }

    private void SetFxFrameGlow(bool value)
    {
      this.fxFrameGlowEnabled = value;
    }

    private void SetFxWindowBorderPulse(bool value)
    {
      this.fxWindowBorderPulseEnabled = value;
    }

    private void SetFxCursorTrail(bool value)
    {
      this.fxCursorTrailEnabled = value;
      // fxMouseMagicEnabled is derived as the OR of the three mouse flags and is recomputed in
      // each of their setters, so it stays consistent whichever one changes. Example: trail off,
      // burst on, glow off gives true; turning burst off then gives false.
      this.fxMouseMagicEnabled = this.fxCursorTrailEnabled || this.fxClickBurstEnabled || this.fxCursorGlowEnabled;
    }

    private void SetFxClickBurst(bool value)
    {
      this.fxClickBurstEnabled = value;
      this.fxMouseMagicEnabled = this.fxCursorTrailEnabled || this.fxClickBurstEnabled || this.fxCursorGlowEnabled;
    }

    private void SetFxCursorGlow(bool value)
    {
      this.fxCursorGlowEnabled = value;
      this.fxMouseMagicEnabled = this.fxCursorTrailEnabled || this.fxClickBurstEnabled || this.fxCursorGlowEnabled;
    }

    private void AdaptiveRendererOnButton_Click(object sender, RoutedEventArgs args)
    {
      // The flag is set before ConfigureProfessionalFxRenderer so the rebuild sees the new value,
      // and settings are saved last so the stored state matches what is now running.
      this.fxAdaptiveRendererEnabled = true;
      this.ConfigureProfessionalFxRenderer();
      this.SaveSettings();
    }

    private void AdaptiveRendererOffButton_Click(object sender, RoutedEventArgs args)
    {
      this.fxAdaptiveRendererEnabled = false;
      this.ConfigureProfessionalFxRenderer();
      this.SaveSettings();
    }

    private void ParticleImageOnButton_Click(object sender, RoutedEventArgs args)
    {
      this.fxParticleImageEnabled = true;
      this.ConfigureProfessionalFxRenderer();
      this.SaveSettings();
    }

    private void ParticleImageOffButton_Click(object sender, RoutedEventArgs args)
    {
      this.fxParticleImageEnabled = false;
      this.ConfigureProfessionalFxRenderer();
      this.SaveSettings();
    }

    /// <summary>
    /// Builds a card: a rounded, accent-bordered Border around a StackPanel. The heading always
    /// appears in the accent colour. The body note is added only when it has non-whitespace text,
    /// so a null or blank body gives a heading-only card. The background colour goes through
    /// RczSkinManager.AdaptColor, so it follows the active skin and is not fixed.
    /// </summary>
    internal static Border CreateDashboardCard(string heading, string body, Brush accent)
    {
      Border border = new Border()
      {
        Margin = new Thickness(0.0, 0.0, 0.0, 11.0),
        Padding = new Thickness(14.0, 12.0, 14.0, 12.0),
        Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(238, 4, 13, 19))),
        BorderBrush = accent,
        BorderThickness = new Thickness(1.35),
        CornerRadius = new CornerRadius(10.0)
      };
      StackPanel stackPanel = new StackPanel();
      stackPanel.Children.Add(new TextBlock()
      {
        Text = heading,
        Foreground = accent,
        FontSize = 14.0,
        FontWeight = FontWeights.ExtraBold,
        Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
      });
      if (!string.IsNullOrWhiteSpace(body))
      {
        TextBlock textBlock = MainWindow.CreateNoteText(body);
        textBlock.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
        stackPanel.Children.Add(textBlock);
      }
      border.Child = stackPanel;
      return border;
    }

    internal static bool NearlyEqual(double left, double right)
    {
      // This is an absolute tolerance and it is inclusive: 1.0 and 1.0005 count as equal, while
      // 1.0 and 1.0006 do not. It does not scale with the size of the values.
      return Math.Abs(left - right) <= 5E-4;
    }

    internal static string GetCustomParticleBehaviorDescription(string behaviorName)
    {
      // Matching is null-safe and ignores case and surrounding spaces, so " soft vortex " finds
      // the SOFT VORTEX text. Any unmatched name, including null, gets the Manual description.
      switch ((behaviorName ?? string.Empty).Trim().ToUpperInvariant())
      {
        case "RAINING":
          return "Falls straight down from the top by default. Add wind or turbulence only when you want angled or drifting rain.";
        case "GENTLE FLOAT":
          return "Soft random floating for sparkles, dust, hearts, flowers and ambient images.";
        case "RISE UP":
          return "Moves upward from the bottom for embers, smoke, magic and energy.";
        case "WIND SWEEP LEFT -> RIGHT":
          return "Sweeps across the scene from left to right.";
        case "WIND SWEEP RIGHT -> LEFT":
          return "Sweeps across the scene from right to left.";
        case "SOFT VORTEX":
          return "Smooth center orbit with moderate turbulence and spin.";
        case "WINDY VORTEX":
          return "Faster vortex with wind, turbulence and stronger rotation.";
        case "CENTER BURST":
          return "Spawns from the center and bursts outward.";
        case "RANDOM FIELD":
          return "Spawns throughout the scene instead of from an edge.";
        case "STORM SWIRL":
          return "Aggressive high-energy vortex with strong wind and turbulence.";
        default:
          return "Manual leaves the detailed movement controls below in charge.";
      }
    }

    private Color ParseCustomParticleTintColor(string value, Color fallback)
    {
      // Any exception from normalizing, from parsing, or from casting a null conversion result
      // ends in the fallback colour, so a bad hex string never reaches the caller as an error.
      try
      {
        return (Color)ColorConverter.ConvertFromString(this.NormalizeCustomParticleTintHex(value));
      }
      catch
      {
        return fallback;
      }
    }

    /// <summary>
    /// Returns six values, in the order ApplyCustomParticleQualityPresetValues reads them: amount
    /// limit, density, speed, opacity, size and lifetime. SUBTLE, INTENSE and CINEMATIC are matched
    /// after trimming and upper-casing. Any other name, including null or empty, gets the last
    /// array.
    /// </summary>
    internal static double[] GetCustomParticleQualityPresetValues(string name)
    {
      string str = (name ?? string.Empty).Trim().ToUpperInvariant();
      if (str == "SUBTLE")
        return new double[6] { 28.0, 0.45, 0.48, 0.68, 0.7, 1.55 };
      if (str == "INTENSE")
        return new double[6] { 110.0, 1.45, 1.4, 1.05, 1.2, 0.95 };
      return str == "CINEMATIC" ? new double[6] { 82.0, 1.0, 0.72, 0.96, 1.45, 2.05 } : new double[6] { 60.0, 0.85, 0.85, 0.92, 1.0, 1.25 };
    }

    private void ApplyCustomParticleRegularLayerChange(bool reseed)
    {
      // The regular-layer path always clears customParticleImageEnabled before the rebuild. With
      // reseed true, the particles of layer 0 are cleared first, so the rebuilt renderer starts
      // from fresh particles rather than carrying old ones under new settings.
      this.customParticleImageEnabled = false;
      if (reseed)
        this.ClearCustomParticleLayerParticles(0);
      this.ConfigureProfessionalFxRenderer();
      this.SaveSettings();
    }

    private void RefreshCustomParticleRegularLayer()
    {
      this.customParticleImageEnabled = false;
      this.ConfigureProfessionalFxRenderer();
    }

    private void ApplyCustomParticleImageLayerChange(bool reseed)
    {
      // Unlike the regular-layer path, the image-layer path leaves the image flag alone and first
      // runs EnsureCustomParticleDualLaneState. A reseed clears the layer identified by
      // CustomParticleImageCreatorLayerId.
      this.EnsureCustomParticleDualLaneState();
      if (reseed)
        this.ClearCustomParticleLayerParticles(CustomParticleImageCreatorLayerId);
      this.ConfigureProfessionalFxRenderer();
      this.SaveSettings();
    }

    private void RefreshCustomParticleImageLayer()
    {
      this.EnsureCustomParticleDualLaneState();
      this.ConfigureProfessionalFxRenderer();
    }

    private void ApplyCustomParticleSlotChange(int slot, bool reseed)
    {
      // Slots map to layer ids offset by one, so slot 0 clears layer 1 and slot 2 clears layer 3.
      // Layer 0 stays for the regular layer.
      if (reseed)
        this.ClearCustomParticleLayerParticles(slot + 1);
      this.ConfigureProfessionalFxRenderer();
      this.SaveSettings();
    }

    /// <summary>
    /// Rebuilds the renderer only; nothing is reseeded or saved.
    /// </summary>
    private void RefreshCustomParticleRenderer()
    {
      this.ConfigureProfessionalFxRenderer();
    }

    private void ApplyRegularLayerBehavior(string value)
    {
      this.ApplyCustomParticleBehaviorToRegularLayer(value);
    }

    private void OnRegularLayerBehaviorApplied()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void ResetCustomParticleStudioKeepingEnabled()
    {
      // ResetCustomParticleStudio may change customParticleSystemEnabled, so the flag is captured
      // first and restored afterwards. When it was on, the master FX switch is also forced on
      // before the renderer is rebuilt and the reset state is saved.
      bool particleSystemEnabled = this.customParticleSystemEnabled;
      this.ResetCustomParticleStudio();
      this.customParticleSystemEnabled = particleSystemEnabled;
      if (particleSystemEnabled)
        this.EnsureCustomParticleFxMasterEnabled();
      this.ConfigureProfessionalFxRenderer();
      this.SaveSettings();
    }

    private void ApplyImageLayerBehavior(string value)
    {
      this.ApplyCustomParticleBehaviorToImageLayer(value);
    }

    private void OnImageLayerBehaviorApplied()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void ApplyCustomParticleQualityPresetValues(double[] values)
    {
      // Expects at least six entries and throws IndexOutOfRangeException on a shorter array.
      // Values are copied without clamping. The amount is truncated, not rounded, so 82.9 would
      // give 82.
      this.customParticleAmountLimit = (int) values[0];
      this.customParticleDensityMultiplier = values[1];
      this.customParticleSpeedMultiplier = values[2];
      this.customParticleOpacityMultiplier = values[3];
      this.customParticleSizeMultiplier = values[4];
      this.customParticleLifetimeMultiplier = values[5];
    }

    private void OnQualityPresetApplied()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleAmountLimit(double v)
    {
      // Rounds the slider value and clamps it to 3..150. Example: 2.4 rounds to 2 and is raised to
      // 3. Math.Round uses banker's rounding, so 74.5 becomes 74.
      this.customParticleAmountLimit = Math.Max(3, Math.Min(150, (int) Math.Round(v)));
    }

    private void CommitCustomParticleAmountLimit()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleDensity(double v)
    {
      // Slider values are percentages: 150 gives 1.5 and 300 is capped at 2.5.
      this.customParticleDensityMultiplier = Math.Max(0.25, Math.Min(2.5, v / 100.0));
    }

    private void CommitCustomParticleDensity()
    {
      // Density, opacity, colour mode and tint commits pass reseed false, so particles already on
      // screen are kept. The other regular-layer commits reseed.
      this.ApplyCustomParticleRegularLayerChange(false);
    }

    private void SetCustomParticleSpeed(double v)
    {
      this.customParticleSpeedMultiplier = Math.Max(0.25, Math.Min(2.5, v / 100.0));
    }

    private void CommitCustomParticleSpeed()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleSize(double v)
    {
      // The size multiplier has a higher floor than speed or density: 20 clamps to 0.35, not 0.2.
      this.customParticleSizeMultiplier = Math.Max(0.35, Math.Min(2.5, v / 100.0));
    }

    private void CommitCustomParticleSize()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleOpacity(double v)
    {
      // The opacity range is 0.15..1.5, so 10 on the slider becomes 0.15 and 200 becomes 1.5.
      this.customParticleOpacityMultiplier = Math.Max(0.15, Math.Min(1.5, v / 100.0));
    }

    private void CommitCustomParticleOpacity()
    {
      this.ApplyCustomParticleRegularLayerChange(false);
    }

    private void SetCustomParticleLifetime(double v)
    {
      // Example: a lifetime slider value of 50 gives 0.5, and 30 is raised to the 0.4 floor.
      this.customParticleLifetimeMultiplier = Math.Max(0.4, Math.Min(3.0, v / 100.0));
    }

    private void CommitCustomParticleLifetime()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleWind(double v)
    {
      this.customParticleWindStrength = Math.Max(0.0, Math.Min(1.0, v / 100.0));
    }

    private void CommitCustomParticleWindStrength()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleGravity(double v)
    {
      // Gravity is the only strength here that may go negative: -50 gives -0.5, and -150 clamps to
      // -1.0.
      this.customParticleGravityStrength = Math.Max(-1.0, Math.Min(1.0, v / 100.0));
    }

    private void CommitCustomParticleGravity()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleTurbulence(double v)
    {
      this.customParticleTurbulenceStrength = Math.Max(0.0, Math.Min(1.0, v / 100.0));
    }

    private void CommitCustomParticleTurbulence()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleSpin(double v)
    {
      // Spin is taken in slider units directly, with no division by 100, and clamped to ±360. 400
      // becomes 360.
      this.customParticleSpinRate = Math.Max(-360.0, Math.Min(360.0, v));
    }

    private void CommitCustomParticleSpin()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleSpeedVariation(double v)
    {
      // Both variation values are capped at 0.9, so 100 on the slider gives 0.9, not 1.0.
      this.customParticleSpeedVariation = Math.Max(0.0, Math.Min(0.9, v / 100.0));
    }

    private void CommitCustomParticleSpeedVariation()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleSizeVariation(double v)
    {
      this.customParticleSizeVariation = Math.Max(0.0, Math.Min(0.9, v / 100.0));
    }

    private void CommitCustomParticleSizeVariation()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    /// <summary>
    /// The image-layer commits follow the regular-layer pattern: density, opacity and tint changes
    /// keep the current particles, and the rest reseed.
    /// </summary>
    private void OnImageLayerQualityPresetApplied()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageAmountLimit()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageDensity()
    {
      this.ApplyCustomParticleImageLayerChange(false);
    }

    private void CommitCustomParticleImageSpeed()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageSize()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageOpacity()
    {
      this.ApplyCustomParticleImageLayerChange(false);
    }

    private void CommitCustomParticleImageLifetime()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageWindStrength()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageGravity()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageTurbulence()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageSpin()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageSpeedVariation()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void CommitCustomParticleImageSizeVariation()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void SetCustomParticleFlowMode(string v)
    {
      // Each mode setter passes its text through the matching Normalize method before storing it,
      // so the fields only hold values those methods return.
      this.customParticleFlowMode = this.NormalizeCustomParticleFlow(v);
    }

    private void OnFlowModeChanged()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleSpawnPattern(string v)
    {
      this.customParticleSpawnPattern = this.NormalizeCustomParticleSpawnPattern(v);
    }

    private void OnSpawnPatternChanged()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleDriftMode(string v)
    {
      this.customParticleDriftMode = this.NormalizeCustomParticleDrift(v);
    }

    private void OnDriftModeChanged()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleFadeMode(string v)
    {
      this.customParticleFadeMode = this.NormalizeCustomParticleFadeMode(v);
    }

    private void OnFadeModeChanged()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleShape(string v)
    {
      this.customParticleShape = this.NormalizeCustomParticleShape(v);
    }

    private void OnShapeChanged()
    {
      this.ApplyCustomParticleRegularLayerChange(true);
    }

    private void SetCustomParticleColorMode(string v)
    {
      this.customParticleColorMode = this.NormalizeCustomParticleColorMode(v);
    }

    private void OnColorModeChanged()
    {
      this.ApplyCustomParticleRegularLayerChange(false);
    }

    private void SetCustomParticleTint(string v)
    {
      // Both tint strings are stored as given, with no normalization, unlike the mode setters
      // above. A malformed value therefore stays in the field until something parses it.
      this.customParticleTintHex = v;
    }

    private void OnTintChanged()
    {
      this.ApplyCustomParticleRegularLayerChange(false);
    }

    private void SetCustomParticleSecondaryTint(string v)
    {
      this.customParticleSecondaryTintHex = v;
    }

    private void OnSecondaryTintChanged()
    {
      this.ApplyCustomParticleRegularLayerChange(false);
    }

    private void OnImageLayerFlowModeChanged()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void OnImageLayerSpawnPatternChanged()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void OnImageLayerDriftModeChanged()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void OnImageLayerFadeModeChanged()
    {
      this.ApplyCustomParticleImageLayerChange(true);
    }

    private void OnImageLayerTintChanged()
    {
      this.ApplyCustomParticleImageLayerChange(false);
    }

    private void OnImageLayerSecondaryTintChanged()
    {
      this.ApplyCustomParticleImageLayerChange(false);
    }

    private async void AddFriendButton_Click(object sender, RoutedEventArgs args)
    {
      this.PlayButtonClickSound();
      // The click sound plays before the await, so it is heard even while the friend request is
      // still pending.
      await this.SendFriendCommand("REQUEST", this.addFriendTextBox.Text);
    }

    private async void RefreshFriendsButton_Click(object sender, RoutedEventArgs args)
    {
      this.PlayButtonClickSound();
      // The refresh message is posted only after the refresh request has finished awaiting.
      await this.RequestFriendListRefresh();
      this.AddSystemMessage("Friend dashboard refreshed.");
    }

    private async void OpenFriendsWindowButton_Click(object sender, RoutedEventArgs args)
    {
      this.PlayButtonClickSound();
      await this.ShowFriendsWindow(ObneBex.Windows.DesignerEditable.FriendsListSection.Friends);
    }

    private async void DeleteAccountButton_Click(object sender, RoutedEventArgs args)
    {
      this.PlayButtonClickSound();
      await this.ShowDeleteAccountWindow();
    }

    /// <summary>
    /// Wraps a raw window handle in WinForms' IWin32Window so it can be passed where a WinForms
    /// dialog expects an owner window.
    /// </summary>
    private sealed class CustomParticleColorDialogOwner : WinForms.IWin32Window
    {
      public CustomParticleColorDialogOwner(IntPtr handle)
      {
        this.Handle = handle;
      }

      public IntPtr Handle { get; private set; }
    }

    /// <summary>
    /// Holds a saved copy of the particle studio settings. The constructor gives a complete default
    /// set: edge-spawned rain with no wind drift, white primary tint, an 80-particle limit and
    /// neutral 1.0 multipliers. A new instance never has null strings except when a caller assigns
    /// one.
    /// </summary>
    private sealed class CustomParticleFavorite
    {
      public bool Saved { get; set; }

      public bool Active { get; set; }

      public string Name { get; set; }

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

      public CustomParticleFavorite()
      {
        this.Name = string.Empty;
        this.FlowMode = "RAIN DOWN";
        this.DriftMode = "NO WIND";
        this.SpawnPattern = "FLOW EDGE";
        this.Shape = "SOFT DOT";
        this.ColorMode = "SOLID";
        this.FadeMode = "SMOOTH";
        this.WindStrength = 0.35;
        this.GravityStrength = 0.0;
        this.TurbulenceStrength = 0.25;
        this.SpinRate = 0.0;
        this.SpeedVariation = 0.2;
        this.SizeVariation = 0.25;
        this.LifetimeMultiplier = 1.0;
        this.AmountLimit = 80;
        this.DensityMultiplier = 1.0;
        this.SpeedMultiplier = 1.0;
        this.OpacityMultiplier = 1.0;
        this.SizeMultiplier = 1.0;
        this.TintHex = "#FFFFFFFF";
        this.SecondaryTintHex = "#FFB57CFF";
        this.ImagePath = string.Empty;
      }
    }

    /// <summary>
    /// Describes a downloadable particle preset together with its motion settings. FileName, Sha256
    /// and CachedImagePath start empty rather than null. Its default motion values are the same as
    /// those in CustomParticlePresetRuntimeSettings, but the two are defined separately, so
    /// changing one set leaves the other unchanged.
    /// </summary>
    private sealed class CustomParticlePresetDefinition
    {
      public string Id { get; set; }

      public string Name { get; set; }

      public string Category { get; set; }

      public string Description { get; set; }

      public string FileName { get; set; }

      public string Sha256 { get; set; }

      public string FlowMode { get; set; }

      public string DriftMode { get; set; }

      public string SpawnPattern { get; set; }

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

      public string CachedImagePath { get; set; }

      public CustomParticlePresetDefinition()
      {
        this.Id = string.Empty;
        this.Name = string.Empty;
        this.Category = "RCZ CLOUD";
        this.Description = string.Empty;
        this.FileName = string.Empty;
        this.Sha256 = string.Empty;
        this.FlowMode = "FLOAT";
        this.DriftMode = "NO WIND";
        this.SpawnPattern = "RANDOM FIELD";
        this.FadeMode = "SMOOTH";
        this.WindStrength = 0.2;
        this.GravityStrength = 0.0;
        this.TurbulenceStrength = 0.25;
        this.SpinRate = 20.0;
        this.SpeedVariation = 0.18;
        this.SizeVariation = 0.2;
        this.LifetimeMultiplier = 1.0;
        this.AmountLimit = 45;
        this.DensityMultiplier = 0.8;
        this.SpeedMultiplier = 0.8;
        this.OpacityMultiplier = 0.9;
        this.SizeMultiplier = 1.0;
        this.TintHex = "#FFFFFFFF";
        this.SecondaryTintHex = "#FFB57CFF";
        this.CachedImagePath = string.Empty;
      }
    }

    /// <summary>
    /// Carries the motion and amount settings of a preset without its identity, file or tint
    /// fields.
    /// </summary>
    private sealed class CustomParticlePresetRuntimeSettings
    {
      public string FlowMode { get; set; }

      public string SpawnPattern { get; set; }

      public int AmountLimit { get; set; }

      public double DensityMultiplier { get; set; }

      public double SpeedMultiplier { get; set; }

      public double OpacityMultiplier { get; set; }

      public double SizeMultiplier { get; set; }

      public double LifetimeMultiplier { get; set; }

      public string DriftMode { get; set; }

      public double WindStrength { get; set; }

      public double GravityStrength { get; set; }

      public double TurbulenceStrength { get; set; }

      public double SpinRate { get; set; }

      public double SpeedVariation { get; set; }

      public double SizeVariation { get; set; }

      public CustomParticlePresetRuntimeSettings()
      {
        this.FlowMode = "FLOAT";
        this.SpawnPattern = "RANDOM FIELD";
        this.AmountLimit = 45;
        this.DensityMultiplier = 0.8;
        this.SpeedMultiplier = 0.8;
        this.OpacityMultiplier = 0.9;
        this.SizeMultiplier = 1.0;
        this.LifetimeMultiplier = 1.0;
        this.DriftMode = "NO WIND";
        this.WindStrength = 0.2;
        this.GravityStrength = 0.0;
        this.TurbulenceStrength = 0.25;
        this.SpinRate = 20.0;
        this.SpeedVariation = 0.18;
        this.SizeVariation = 0.2;
      }
    }

    /// <summary>
    /// Uses public fields with no defaults, so unset strings are null and unset numbers are 0.
    /// </summary>
    private sealed class CustomParticleBehaviorRecipe
    {
      public string FlowMode;
      public string DriftMode;
      public string SpawnPattern;
      public double WindStrength;
      public double GravityStrength;
      public double TurbulenceStrength;
      public double SpinRate;
    }

    /// <summary>
    /// Records when a system message was last shown and how many repeats were held back since then.
    /// </summary>
    private sealed class SystemMessageThrottleEntry
    {
      public DateTime LastShownUtc;
      public int SuppressedCount;
    }

    private sealed class PendingModerationOperation
    {
      /// <summary>
      /// The string fields start as empty strings, not null.
      /// </summary>
      internal string Action = string.Empty;
      internal string Room = string.Empty;
      internal string Target = string.Empty;
      internal string Argument = string.Empty;
      internal int Generation;
      internal ObneBex.Services.Lifetime.ConnectionSessionWorkTicket SessionTicket;
      internal DateTime ArmedUtc;
      internal System.Threading.Timer TimeoutTimer;
    }

    private sealed class GlobalPrivateChatDirectoryEntry
    {
      internal string Username { get; set; }

      internal bool IsFriend { get; set; }
    }

    /// <summary>
    /// Describes one screen-size choice: its dimensions, flags for framed and taskbar-safe
    /// fullscreen, and an inset value.
    /// </summary>
    private class ScreenSizeItem
    {
      public string Name { get; set; }

      public double Width { get; set; }

      public double Height { get; set; }

      public bool IsFramedFullscreen { get; set; }

      public bool IsTaskbarSafeFullscreen { get; set; }

      public double Inset { get; set; }

      public ScreenSizeItem(
        string name,
        double width,
        double height,
        bool isFramedFullscreen,
        bool isTaskbarSafeFullscreen,
        double inset)
      {
        this.Name = name;
        this.Width = width;
        this.Height = height;
        this.IsFramedFullscreen = isFramedFullscreen;
        this.IsTaskbarSafeFullscreen = isTaskbarSafeFullscreen;
        this.Inset = inset;
      }

      public override string ToString()
      {
        // A null or blank name shows as "Default Screen Profile", so the item's text is never
        // empty.
        return !string.IsNullOrWhiteSpace(this.Name) ? this.Name : "Default Screen Profile";
      }
    }

    public partial class ChatLineItem : INotifyPropertyChanged
    {
      private bool isFresh;
      private ImageSource imageSource;
      private Visibility textVisibility;
      private ImageSource avatarImageSource;

      public event PropertyChangedEventHandler PropertyChanged;

      public string DisplayText
      {
        get => this.displayText;
        // DisplayText and LinkText turn null into an empty string before storing, so bindings
        // never receive null for them.
        set => this.SetChatProperty<string>(ref this.displayText, value ?? "", nameof (DisplayText));
      }

      /// <summary>
      /// TimestampOpacity and HeaderVisibility are plain auto-properties that raise no
      /// PropertyChanged, so a bound view only picks up the value it reads when the binding first
      /// evaluates.
      /// </summary>
      public double TimestampOpacity { get; set; }

      public ImageSource AvatarImageSource
      {
        get => this.avatarImageSource;
        set => this.SetChatProperty<ImageSource>(ref this.avatarImageSource, value, nameof (AvatarImageSource));
      }

      public Visibility AvatarVisibility
      {
        get => this.avatarVisibility;
        set => this.SetChatProperty<Visibility>(ref this.avatarVisibility, value, nameof (AvatarVisibility));
      }

      public Visibility HeaderVisibility { get; set; }

      public Thickness ItemMargin
      {
        get => this.itemMargin;
        set => this.SetChatProperty<Thickness>(ref this.itemMargin, value, nameof (ItemMargin));
      }

      public string LinkText
      {
        get => this.linkText;
        set => this.SetChatProperty<string>(ref this.linkText, value ?? "", nameof (LinkText));
      }

      public ImageSource ImageSource
      {
        get => this.imageSource;
        set => this.SetChatProperty<ImageSource>(ref this.imageSource, value, nameof (ImageSource));
      }

      public Visibility LinkVisibility
      {
        get => this.linkVisibility;
        set => this.SetChatProperty<Visibility>(ref this.linkVisibility, value, nameof (LinkVisibility));
      }

      public Visibility ImageVisibility
      {
        get => this.imageVisibility;
        set => this.SetChatProperty<Visibility>(ref this.imageVisibility, value, nameof (ImageVisibility));
      }

      public Visibility TextVisibility
      {
        get => this.textVisibility;
        set => this.SetChatProperty<Visibility>(ref this.textVisibility, value, nameof (TextVisibility));
      }

      public string ReactionsText
      {
        get => this.reactionsText;
        set
        {
          // The equality check compares against the incoming value before null is turned into an
          // empty string. So assigning null while the text is already empty still stores the empty
          // string and raises the notification.
          if (this.reactionsText == value)
            return;
          this.reactionsText = value ?? "";
          // The handler is copied to a local first, so a subscriber removed between the null check
          // and the call cannot cause a null invocation.
          PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
          if (propertyChanged == null)
            return;
          propertyChanged(this, new PropertyChangedEventArgs(nameof (ReactionsText)));
        }
      }
    }
  }
}

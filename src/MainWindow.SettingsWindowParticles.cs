/*
 * Builds the particle page of the settings window and ties each control to renderer state on the
 * owning MainWindow. BuildContent stacks four accent cards: render quality and frame rate, a
 * sprite override, a background scene, and five live sliders, followed by summary status rows.
 * Most handlers follow one pattern: write an owner field, call ConfigureProfessionalFxRenderer,
 * then call SaveSettings. The image, background and reset actions instead swap a freshly built
 * page into contentHost. That rebuild is the only way the status rows and controls pick up new
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfCursors = System.Windows.Input.Cursors;
using WpfCursor = System.Windows.Input.Cursor;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfPoint = System.Windows.Point;
using System.Windows.Media.Imaging;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfImageFormat = System.Windows.Media.Imaging.BitmapEncoder;
using NAudio.Wave;
using System.Windows.Interop;
using Concentus.Enums;
using Concentus.Structs;
using Newtonsoft.Json;
using WpfKeyboardEventArgs = System.Windows.Input.KeyboardEventArgs;
using SIPSorcery.Net;
using SIPSorcery.Media;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using Image = System.Windows.Controls.Image;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyboardEventArgs = System.Windows.Input.KeyboardEventArgs;
using Application = System.Windows.Application;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        #region Professional Effects 2.7 - Particle Control Center

        private sealed partial class SettingsWindowContext
        {
            /// <summary>
            /// Each call creates a brand-new control tree and reassigns the five slider fields, so
            /// the previous page's controls and handlers are simply dropped. Status rows are
            /// snapshots taken at build time, which is why actions that change state rebuild the
            /// page by calling this method again.
            /// </summary>
            internal UIElement BuildContent()
            {
                StackPanel page = new StackPanel { Margin = new Thickness(5) };
                page.Children.Add(CreateHeading("PARTICLE CONTROL CENTER"));
                page.Children.Add(MainWindow.CreateNoteText("Tune the Main Chat animation dashboard live. These sliders control the allocation-free DrawingVisual particle pool used by embers, ghost particles, sparks, cursor effects, and Reaper Inferno on Main Chat only."));

                Border rendererCard = AccentCard("PRO RENDER PIPELINE", "Frame-synchronized DrawingVisual renderer with delta-time motion, pooled particles, adaptive load protection, hardware-tier budgeting, and no per-particle WPF controls.");
                // The cast relies on AccentCard always setting Child to a StackPanel. If that
                // changed, the cast would yield null and the Children.Add calls below would throw.
                StackPanel rendererPanel = rendererCard.Child as StackPanel;
                rendererPanel.Children.Add(CreateStatusRow("Live renderer", owner.FormatFxRendererStats()));

                TextBlock rendererQualityLabel = new TextBlock { Text = "RENDER QUALITY", Foreground = whiteBrush, FontSize = 11.5, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0, 4, 0, 3) };
                rendererPanel.Children.Add(rendererQualityLabel);
                ComboBox rendererQualityCombo = CreateSettingsComboBox();
                rendererQualityCombo.Items.Add("Performance");
                rendererQualityCombo.Items.Add("Balanced");
                rendererQualityCombo.Items.Add("Quality");
                rendererQualityCombo.Items.Add("Cinematic");
                // This matches by string equality against the four items just added. A stored mode
                // outside that list leaves the combo with no selection. It is set before the
                // SelectionChanged handler is attached, so building the page never marks the
                // preset Custom and never saves.
                rendererQualityCombo.SelectedItem = owner.fxRendererQualityMode;
                rendererQualityCombo.Margin = new Thickness(0, 0, 0, 6);
                rendererPanel.Children.Add(rendererQualityCombo);

                CheckBox adaptiveRendererCheck = CreateSettingsCheckBox("Adaptive frame protection - preserve motion speed while reducing density under load", owner.fxAdaptiveRendererEnabled, true);
                rendererPanel.Children.Add(adaptiveRendererCheck);

                TextBlock targetFpsLabel = new TextBlock { Text = "TARGET FRAME RATE", Foreground = whiteBrush, FontSize = 11.5, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0, 6, 0, 3) };
                rendererPanel.Children.Add(targetFpsLabel);
                ComboBox targetFpsCombo = CreateSettingsComboBox();
                targetFpsCombo.Items.Add("30 FPS");
                targetFpsCombo.Items.Add("60 FPS");
                targetFpsCombo.Items.Add("90 FPS");
                targetFpsCombo.Items.Add("120 FPS");
                // Rebuilds the item text from the stored number, for example 60 becomes "60 FPS".
                // A stored rate other than 30, 60, 90 or 120 matches no item, and the combo starts
                // empty.
                targetFpsCombo.SelectedItem = owner.fxTargetFrameRate.ToString() + " FPS";
                targetFpsCombo.Margin = new Thickness(0, 0, 0, 4);
                rendererPanel.Children.Add(targetFpsCombo);

                rendererPanel.Children.Add(MainWindow.CreateNoteText("60 FPS is the recommended default. Higher targets are honored when WPF and the display can present them. Full-rate preview remains active while RCZ Settings is open; the renderer throttles only when the entire app is in the background."));

                // Any quality change moves selectedFxPreset to "Custom", because a hand-picked
                // quality no longer matches a named preset. The renderer is reconfigured before
                // saving, so the live view updates even if saving fails afterwards.
                rendererQualityCombo.SelectionChanged += delegate
                {
                    string selectedQuality = rendererQualityCombo.SelectedItem as string;
                    // SelectedItem can be null when the selection is cleared. The handler then
                    // returns without touching owner state.
                    if (string.IsNullOrWhiteSpace(selectedQuality)) return;
                    owner.fxRendererQualityMode = selectedQuality;
                    owner.selectedFxPreset = "Custom";
                    owner.ConfigureProfessionalFxRenderer();
                    owner.SaveSettings();
                    footerHintText.Text = "Main Chat renderer quality: " + owner.fxRendererQualityMode + ".";
                };

                // The checkbox was created already holding the stored value, and this handler is
                // attached afterwards, so only user clicks reach it. Checked and Unchecked each
                // write the flag explicitly rather than toggling it.
                adaptiveRendererCheck.Checked += delegate
                {
                    owner.fxAdaptiveRendererEnabled = true;
                    owner.ConfigureProfessionalFxRenderer();
                    owner.SaveSettings();
                };
                adaptiveRendererCheck.Unchecked += delegate
                {
                    owner.fxAdaptiveRendererEnabled = false;
                    owner.ConfigureProfessionalFxRenderer();
                    owner.SaveSettings();
                };

                targetFpsCombo.SelectionChanged += delegate
                {
                    // Strips the suffix before parsing: "120 FPS" becomes "120 " after Replace,
                    // then "120" after Trim, then 120. A null item or a failed parse leaves the
                    // rate untouched and nothing is saved. Unlike the quality combo,
                    // selectedFxPreset is not changed here.
                    string rawFps = targetFpsCombo.SelectedItem as string;
                    int parsedFps;
                    if (!string.IsNullOrWhiteSpace(rawFps) && int.TryParse(rawFps.Replace("FPS", "").Trim(), out parsedFps))
                    {
                        owner.fxTargetFrameRate = parsedFps;
                        owner.ConfigureProfessionalFxRenderer();
                        owner.SaveSettings();
                    }
                };

                page.Children.Add(rendererCard);

                Border spriteCard = AccentCard("STANDARD FX SPRITE OVERRIDE", "Optional image override for the cloud preset particle stream. Transparent PNG is recommended. For an independent leaf, snow, logo, petal, or rain system with its own direction and color controls, use Custom Particle Studio.");
                StackPanel spritePanel = spriteCard.Child as StackPanel;
                // The source status is read once here. After a select or clear, the page is
                // rebuilt so this row shows the new source.
                spritePanel.Children.Add(CreateStatusRow("Current source", owner.GetFxParticleImageStatus()));

                CheckBox spriteEnabled = CreateSettingsCheckBox("Use custom image for particles", owner.fxParticleImageEnabled, true);
                spritePanel.Children.Add(spriteEnabled);

                StackPanel spriteActions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };
                WpfButton selectImage = MainWindow.CreateActionButton("SELECT IMAGE", false, 125, 30);
                selectImage.Margin = new Thickness(0, 0, 7, 0);
                WpfButton clearImage = MainWindow.CreateActionButton("CLEAR SPRITE", true, 125, 30);
                spriteActions.Children.Add(selectImage);
                spriteActions.Children.Add(clearImage);
                spritePanel.Children.Add(spriteActions);

                // Toggling only switches whether the imported sprite is used. The imported file
                // itself is changed solely through the select and clear buttons below.
                spriteEnabled.Checked += delegate
                {
                    owner.fxParticleImageEnabled = true;
                    owner.ConfigureProfessionalFxRenderer();
                    owner.SaveSettings();
                };

                spriteEnabled.Unchecked += delegate
                {
                    owner.fxParticleImageEnabled = false;
                    owner.ConfigureProfessionalFxRenderer();
                    owner.SaveSettings();
                };

                // These are named methods rather than inline delegates because each one ends by
                // rebuilding this whole page.
                selectImage.Click += SelectImage_Click;
                clearImage.Click += ClearImage_Click;

                page.Children.Add(spriteCard);

                Border backgroundCard = AccentCard("ANIMATED BACKGROUND SCENE", "A dedicated low-overdraw layer renders behind Main Chat content only. Built-in scenes are procedural; a custom image can use subtle parallax without running a video or creating extra windows.");
                StackPanel backgroundPanel = backgroundCard.Child as StackPanel;
                backgroundPanel.Children.Add(CreateStatusRow("Scene", owner.GetFxBackgroundSceneStatus()));

                ComboBox backgroundSceneCombo = CreateSettingsComboBox();
                backgroundSceneCombo.Items.Add("OFF");
                backgroundSceneCombo.Items.Add("NEON ATMOSPHERE");
                backgroundSceneCombo.Items.Add("PHANTOM MIST");
                backgroundSceneCombo.Items.Add("INFERNO HORIZON");
                backgroundSceneCombo.Items.Add("CUSTOM IMAGE");
                // While the background is disabled the combo shows "OFF" whatever preset is
                // stored, and the stored preset string is left as it was until the user picks
                // again.
                backgroundSceneCombo.SelectedItem = owner.fxAnimatedBackgroundEnabled ? owner.fxBackgroundScenePreset : "OFF";
                backgroundSceneCombo.Margin = new Thickness(0, 4, 0, 7);
                backgroundPanel.Children.Add(backgroundSceneCombo);

                StackPanel backgroundActions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                WpfButton selectBackground = MainWindow.CreateActionButton("SELECT BACKGROUND", false, 155, 30);
                selectBackground.Margin = new Thickness(0, 0, 7, 0);
                WpfButton clearBackground = MainWindow.CreateActionButton("CLEAR IMAGE", true, 120, 30);
                backgroundActions.Children.Add(selectBackground);
                backgroundActions.Children.Add(clearBackground);
                backgroundPanel.Children.Add(backgroundActions);

                backgroundSceneCombo.SelectionChanged += delegate
                {
                    string selectedScene = backgroundSceneCombo.SelectedItem as string;
                    if (string.IsNullOrWhiteSpace(selectedScene)) return;
                    owner.fxBackgroundScenePreset = selectedScene;
                    // The enabled flag is derived from the scene name, compared case-insensitively
                    // against "OFF". For example "PHANTOM MIST" enables the layer and "off"
                    // disables it. The chosen name is stored even when it is "OFF".
                    owner.fxAnimatedBackgroundEnabled = !string.Equals(owner.fxBackgroundScenePreset, "OFF", StringComparison.OrdinalIgnoreCase);
                    owner.selectedFxPreset = "Custom";
                    owner.ConfigureProfessionalFxRenderer();
                    owner.SaveSettings();
                };

                selectBackground.Click += SelectBackground_Click;
                clearBackground.Click += ClearBackground_Click;

                page.Children.Add(backgroundCard);

                Border particleCard = AccentCard("Live particle tuning", "Control speed, amount, wind direction, opacity, and size. Set FX preset to Reaper Inferno or enable embers/ghost/sparks to see it live.");
                StackPanel particleControls = particleCard.Child as StackPanel;

                // Multipliers map to slider positions by multiplying by 100, so 1.5x speed sits at
                // 150. Wind is shifted by 100, so a direction of -0.5 sits at 50 and 0 sits at the
                // centre, 100.
                particleSpeedSlider = CreatePercentSlider(owner.particleControlSpeedMultiplier * 100.0);
                particleAmountSlider = CreatePercentSlider(owner.particleControlAmountMultiplier * 100.0);
                particleWindSlider = CreatePercentSlider((owner.particleControlWindDirection * 100.0) + 100.0);
                particleOpacitySlider = CreatePercentSlider(owner.particleControlOpacityMultiplier * 100.0);
                particleSizeSlider = CreatePercentSlider(owner.particleControlSizeMultiplier * 100.0);

                // With the divisor of 100 these ranges allow speed 0.25–2.0x, amount 0.25–2.2x,
                // wind -1 to +1, opacity 0.25–1.6x and size 0.5–2.0x. No ValueChanged handler
                // exists yet, so any clamping of the initial values here triggers no relabel and
                // no save.
                particleSpeedSlider.Minimum = 25;
                particleSpeedSlider.Maximum = 200;
                particleAmountSlider.Minimum = 25;
                particleAmountSlider.Maximum = 220;
                particleWindSlider.Minimum = 0;
                particleWindSlider.Maximum = 200;
                particleOpacitySlider.Minimum = 25;
                particleOpacitySlider.Maximum = 160;
                particleSizeSlider.Minimum = 50;
                particleSizeSlider.Maximum = 200;

                // Initial labels come straight from the owner fields with "0.##" formatting: 1.0
                // shows as "1x" and 1.25 as "1.25x". Wind is shown as the signed stored direction,
                // for example -0.5.
                TextBlock particleSpeedText = MainWindow.CreateNoteText("Speed: " + owner.particleControlSpeedMultiplier.ToString("0.##") + "x");
                TextBlock particleAmountText = MainWindow.CreateNoteText("Amount: " + owner.particleControlAmountMultiplier.ToString("0.##") + "x");
                TextBlock particleWindText = MainWindow.CreateNoteText("Wind direction: " + owner.particleControlWindDirection.ToString("0.##"));
                TextBlock particleOpacityText = MainWindow.CreateNoteText("Opacity: " + owner.particleControlOpacityMultiplier.ToString("0.##") + "x");
                TextBlock particleSizeText = MainWindow.CreateNoteText("Size: " + owner.particleControlSizeMultiplier.ToString("0.##") + "x");

                // AddSliderRow subscribes its relabel handler first, so for each slider that
                // handler runs before the owner handler attached below, which can overwrite the
                // text.
                AddSliderRow(particleControls, "Speed", particleSpeedSlider, particleSpeedText, 100.0, "x");
                AddSliderRow(particleControls, "Amount", particleAmountSlider, particleAmountText, 100.0, "x");
                AddSliderRow(particleControls, "Wind direction", particleWindSlider, particleWindText, 100.0, "");
                AddSliderRow(particleControls, "Opacity", particleOpacitySlider, particleOpacityText, 100.0, "x");
                AddSliderRow(particleControls, "Particle size", particleSizeSlider, particleSizeText, 100.0, "x");
                // The live handler runs after the row's relabel: it applies the five multipliers,
                // reconfigures the renderer and saves, and shows wind as the signed direction.
                owner.AttachParticleSliderHandler("Speed", particleSpeedText, particleSpeedSlider, 100.0, "x");
                owner.AttachParticleSliderHandler("Amount", particleAmountText, particleAmountSlider, 100.0, "x");
                owner.AttachParticleSliderHandler("Wind direction", particleWindText, particleWindSlider, 100.0, "");
                owner.AttachParticleSliderHandler("Opacity", particleOpacityText, particleOpacitySlider, 100.0, "x");
                owner.AttachParticleSliderHandler("Particle size", particleSizeText, particleSizeSlider, 100.0, "x");

                // Reset goes through ResetParticles_Click, which rebuilds the page instead of
                // moving these sliders.
                WpfButton resetParticles = MainWindow.CreateActionButton("RESET PARTICLES", false, 150, 30);
                resetParticles.Margin = new Thickness(0, 8, 0, 0);
                resetParticles.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                resetParticles.Click += ResetParticles_Click;

                particleControls.Children.Add(resetParticles);
                page.Children.Add(particleCard);

                page.Children.Add(CreateStatusRow("Wired effects", "Embers, Ghost Particles, Floating Sparks, Reaper Inferno"));
                // Capacity and runtime text are read once per build. The runtime row shows live
                // stats only if some render FX is enabled at the moment the page is built.
                page.Children.Add(CreateStatusRow("Pool", owner.GetProfessionalParticleCapacity() + " reusable particle slots"));
                page.Children.Add(CreateStatusRow("Runtime", owner.AnyProfessionalRenderFxEnabled() ? owner.FormatFxRendererStats() : "Waiting for enabled Main Chat FX layer"));

                return page;
            }

            /// <summary>
            /// Builds a rounded, accent-bordered card whose Child is a StackPanel holding the title
            /// and body note. Callers cast Child back to that StackPanel and append their own
            /// controls below the body. Background and shadow colours are resolved through
            /// RczSkinManager when the card is built, so a skin change only shows after the page is
            /// rebuilt.
            /// </summary>
            internal Border AccentCard(string title, string body)
            {
                Border card = new Border
                {
                    Margin = new Thickness(0, 0, 0, 9),
                    Padding = new Thickness(12, 10, 12, 10),
                    Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(190, 4, 14, 20))),
                    BorderBrush = cyanBrush,
                    BorderThickness = new Thickness(1.35),
                    CornerRadius = new CornerRadius(10),
                    Effect = new DropShadowEffect
                    {
                        Color = RczSkinManager.CurrentUiAccentColor,
                        BlurRadius = 12,
                        ShadowDepth = 0,
                        Opacity = 0.32
                    }
                };

                StackPanel panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = cyanBrush,
                    FontSize = 13,
                    FontWeight = FontWeights.ExtraBold,
                    Margin = new Thickness(0, 0, 0, 5)
                });
                TextBlock bodyText = MainWindow.CreateNoteText(body);
                bodyText.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(bodyText);
                card.Child = panel;
                return card;
            }

            /// <summary>
            /// Adds label, slider and value text to parent in that order, then keeps the text in
            /// step with the slider. Value 150 with divisor 100 and suffix "x" gives "Speed: 1.5x".
            /// For wind, with an empty suffix, 50 gives "Wind direction: 0.5" until a later handler
            /// replaces it.
            /// </summary>
            internal void AddSliderRow(StackPanel parent, string label, Slider slider, TextBlock valueText, double divisor, string suffix)
            {
                TextBlock labelText = new TextBlock
                {
                    Text = label,
                    Foreground = whiteBrush,
                    FontSize = 12,
                    FontWeight = FontWeights.ExtraBold,
                    Margin = new Thickness(0, 4, 0, 2)
                };

                parent.Children.Add(labelText);
                parent.Children.Add(slider);
                parent.Children.Add(valueText);

                slider.ValueChanged += delegate
                {
                    valueText.Text = label + ": " + ((slider.Value / divisor)).ToString("0.##") + suffix;
                };
            }

            /// <summary>
            /// Lets the user pick one image and passes the path to ImportFxParticleImage, which
            /// reports success and a message through result. Success posts that message to chat and
            /// rebuilds the page so the source status refreshes. Failure plays the error sound and
            /// shows the same message as a warning. Exceptions are logged and go no further than
            /// this click.
            /// </summary>
            internal void SelectImage_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    WpfOpenFileDialog dialog = new WpfOpenFileDialog();
                    dialog.Title = "Select Main Chat Particle Image";
                    dialog.Filter = "Particle images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|PNG files|*.png|All supported images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff";
                    dialog.Multiselect = false;

                    // ShowDialog returns a nullable bool, so comparing with true treats cancel and
                    // null alike and does nothing.
                    if (dialog.ShowDialog(settingsWindow) == true)
                    {
                        string result;
                        bool imported = owner.ImportFxParticleImage(dialog.FileName, out result);
                        if (imported)
                        {
                            owner.AddSystemMessage(result);
                            contentHost.Content = BuildContent();
                        }
                        else
                        {
                            owner.PlayErrorSound();
                            RczMessageBox.Show(result, "Particle Image", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Particle image selection failed.", ex);
                }
            }

            /// <summary>
            /// Clears the sprite through the owner, then rebuilds so the current-source row and
            /// checkbox show the cleared state.
            /// </summary>
            internal void ClearImage_Click(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound();
                owner.ClearFxParticleImage();
                contentHost.Content = BuildContent();
            }

            /// <summary>
            /// Same flow as SelectImage_Click, but it passes the path to ImportFxBackgroundImage
            /// and uses its own log text and warning caption.
            /// </summary>
            internal void SelectBackground_Click(object sender, RoutedEventArgs args)
            {
                try
                {
                    owner.PlayButtonClickSound();
                    WpfOpenFileDialog dialog = new WpfOpenFileDialog();
                    dialog.Title = "Select Main Chat Background Scene Image";
                    dialog.Filter = "Background images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All supported images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff";
                    dialog.Multiselect = false;

                    if (dialog.ShowDialog(settingsWindow) == true)
                    {
                        string result;
                        // Importing does not change the scene combo or fxBackgroundScenePreset.
                        // The chosen scene stays whatever the combo last set.
                        bool imported = owner.ImportFxBackgroundImage(dialog.FileName, out result);
                        if (imported)
                        {
                            owner.AddSystemMessage(result);
                            contentHost.Content = BuildContent();
                        }
                        else
                        {
                            owner.PlayErrorSound();
                            RczMessageBox.Show(result, "Background Scene", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Background image selection failed.", ex);
                }
            }

            /// <summary>
            /// Clears the background image through the owner and rebuilds so the scene status row
            /// refreshes.
            /// </summary>
            internal void ClearBackground_Click(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound();
                owner.ClearFxBackgroundImage();
                contentHost.Content = BuildContent();
            }

            /// <summary>
            /// Resets all five multipliers to neutral, which are slider positions 100, with wind
            /// also at 100, its centre. Existing ember particles are cleared before the renderer is
            /// reconfigured, so none keep the old motion. The page is then rebuilt instead of
            /// moving the old sliders. The new sliders start at these values with no handlers
            /// attached yet, so the reset saves once rather than once per slider.
            /// </summary>
            internal void ResetParticles_Click(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound();
                owner.particleControlSpeedMultiplier = 1.0;
                owner.particleControlAmountMultiplier = 1.0;
                owner.particleControlWindDirection = 0.0;
                owner.particleControlOpacityMultiplier = 1.0;
                owner.particleControlSizeMultiplier = 1.0;
                owner.ClearMainEmberParticles();
                owner.ConfigureProfessionalFxRenderer();
                owner.SaveSettings();
                contentHost.Content = BuildContent();
                // The chat confirmation is posted only after the fields are reset, the settings
                // saved and the page rebuilt.
                owner.AddSystemMessage("Particle Control Center reset.");
            }
        }

        #endregion
    }
}

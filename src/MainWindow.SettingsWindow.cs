using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;

namespace ObneBex
{
    public partial class MainWindow : Window
        {
        /// <summary>
        /// Builds and shows the settings dialog modally. Every opening builds a new window and a
        /// new visual tree. Any exception during setup is logged and reported as a chat message,
        /// and the window is then not shown.
        /// </summary>
        private void ShowAudioSettingsWindow()
        {
            try
            {
                originalScreenSizeProfileForSettings = selectedScreenSizeProfile;
                settingsWindow = new Window();
                // The skin is applied before any property is set, and again after the content is
                // attached, so the second pass runs over the finished tree.
                RczSkinManager.PrepareWindow(settingsWindow);
                settingsWindow.Title = "Reapers Chat Zone Settings";
                settingsWindow.Width = 1000;
                settingsWindow.Height = 720;
                settingsWindow.MinWidth = 940;
                settingsWindow.MinHeight = 680;
                // CenterOwner needs an Owner; the Owner assignment right after satisfies that
                // before the window is shown.
                settingsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                settingsWindow.Owner = this;
                // The window cannot be resized, so it always keeps its 1000×720 size. The minimum
                // sizes do not change that.
                settingsWindow.ResizeMode = ResizeMode.NoResize;

                // AllowsTransparency = true only works with WindowStyle.None, and it must be set
                // before the window is shown, or WPF throws InvalidOperationException. With the
                // transparent background, only the rounded outerGlow border is drawn.
                settingsWindow.WindowStyle = WindowStyle.None;
                settingsWindow.AllowsTransparency = true;
                settingsWindow.Background = Brushes.Transparent;
                settingsWindow.FontFamily = new FontFamily("Segoe UI");
                // The dialog stays off the taskbar. Its owner represents it there.
                settingsWindow.ShowInTaskbar = false;

                var activeSkin = RczSkinManager.CurrentSkin;
                // The primary and secondary neon colours are the same accent. Any brush built from
                // either one looks identical.
                System.Windows.Media.Color neonPrimaryColor = RczSkinManager.CurrentUiAccentColor;
                System.Windows.Media.Color neonSecondaryColor = RczSkinManager.CurrentUiAccentColor;
                System.Windows.Media.Color hotPinkColor = RczSkinManager.CurrentAccentSecondaryColor;
                // Without an active skin, the text colours fall back to fixed values. Only the
                // secondary colour goes through AdaptColor.
                System.Windows.Media.Color softTextColor = activeSkin != null ? activeSkin.TextSecondary : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(168, 205, 220));
                System.Windows.Media.Color lightTextColor = activeSkin != null ? activeSkin.TextPrimary : System.Windows.Media.Color.FromRgb(235, 250, 255);

                // These are window-level fields, so they are replaced with the current skin
                // colours on every opening.
                cyanBrush = new SolidColorBrush(neonPrimaryColor);
                cyanSoftBrush = new SolidColorBrush(neonSecondaryColor);
                greenBrush = new SolidColorBrush(neonPrimaryColor);
                whiteBrush = new SolidColorBrush(lightTextColor);
                softTextBrush = new SolidColorBrush(softTextColor);
                pinkBrush = new SolidColorBrush(hotPinkColor);
                // The input surface uses the skin's fallback RGB, or the adapted default when no
                // skin is active, under a fixed alpha. For example, a fallback of (3,10,15) gives
                // ARGB(222,3,10,15). The hot and disabled brushes below differ only in alpha: 230
                // and 198.
                var inputBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(222, activeSkin != null ? activeSkin.InputFallbackColor.R : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).R, activeSkin != null ? activeSkin.InputFallbackColor.G : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).G, activeSkin != null ? activeSkin.InputFallbackColor.B : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).B));
                var inputBrushHot = new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, activeSkin != null ? activeSkin.InputFallbackColor.R : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).R, activeSkin != null ? activeSkin.InputFallbackColor.G : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).G, activeSkin != null ? activeSkin.InputFallbackColor.B : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).B));
                var inputBrushDisabled = new SolidColorBrush(System.Windows.Media.Color.FromArgb(198, activeSkin != null ? activeSkin.InputFallbackColor.R : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).R, activeSkin != null ? activeSkin.InputFallbackColor.G : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).G, activeSkin != null ? activeSkin.InputFallbackColor.B : RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(3, 10, 15)).B));

                // XamlReader.Parse throws XamlParseException on malformed markup, which lands in
                // the outer catch. DynamicResource keys are looked up at runtime from the element
                // tree. If a key is not found, the property keeps its default instead of failing
                // the parse.
                var comboStyle = (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='{x:Type ComboBox}'>
    <Setter Property='Foreground' Value='{DynamicResource RczTextPrimary}'/>
    <Setter Property='Background' Value='{DynamicResource RczInputSurface}'/>
    <Setter Property='BorderBrush' Value='{DynamicResource RczAccentPrimary}'/>
    <Setter Property='BorderThickness' Value='1.5'/>
    <Setter Property='FontSize' Value='12.5'/>
    <Setter Property='Padding' Value='10,4,30,4'/>
    <Setter Property='Height' Value='34'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='{x:Type ComboBox}'>
                <Grid>
                    <Border x:Name='Bd'
                            Background='{DynamicResource RczInputSurface}'
                            BorderBrush='{TemplateBinding BorderBrush}'
                            BorderThickness='{TemplateBinding BorderThickness}'
                            CornerRadius='4'>
                        <Grid>
                            <ContentPresenter Margin='8,0,28,0'
                                              VerticalAlignment='Center'
                                              HorizontalAlignment='Left'
                                              Content='{TemplateBinding SelectionBoxItem}'
                                              ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/>
                            <TextBlock Text='▼'
                                       Foreground='{DynamicResource RczAccentPrimary}'
                                       FontWeight='Bold'
                                       FontSize='12'
                                       HorizontalAlignment='Right'
                                       VerticalAlignment='Center'
                                       Margin='0,0,9,0'/>
                        </Grid>
                    </Border>
                    <Popup Name='Popup'
                           Placement='Bottom'
                           IsOpen='{TemplateBinding IsDropDownOpen}'
                           AllowsTransparency='True'
                           Focusable='False'
                           PopupAnimation='None'>
                        <Border Background='{DynamicResource RczWindowSurface}'
                                BorderBrush='{DynamicResource RczAccentPrimary}'
                                Padding='6'
                                MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}'
                                Opacity='1'
                                BorderThickness='1.5'
                                Margin='0,4,0,0'
                                CornerRadius='4'>
                            <ScrollViewer MaxHeight='260' Background='{DynamicResource RczWindowSurface}' VerticalScrollBarVisibility='Auto'>
                                <ItemsPresenter/>
                            </ScrollViewer>
                        </Border>
                    </Popup>
                </Grid>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='Bd' Property='BorderBrush' Value='{DynamicResource RczBorderHot}'/>
                    </Trigger>
                    <Trigger Property='IsEnabled' Value='False'>
                        <Setter Property='Opacity' Value='0.55'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
    <Setter Property='ItemContainerStyle'>
        <Setter.Value>
            <Style TargetType='{x:Type ComboBoxItem}'>
                <Setter Property='Foreground' Value='{DynamicResource RczTextPrimary}'/>
                <Setter Property='Background' Value='{DynamicResource RczInputSurface}'/>
                <Setter Property='Padding' Value='8,4'/>
                <Setter Property='Template'>
                    <Setter.Value>
                        <ControlTemplate TargetType='{x:Type ComboBoxItem}'>
                            <Border x:Name='ItemBorder' Background='{TemplateBinding Background}'>
                                <ContentPresenter/>
                            </Border>
                            <ControlTemplate.Triggers>
                                <Trigger Property='IsHighlighted' Value='True'>
                                    <Setter TargetName='ItemBorder' Property='Background' Value='{DynamicResource RczAccentPrimarySoft}'/>
                                </Trigger>
                                <Trigger Property='IsSelected' Value='True'>
                                    <Setter TargetName='ItemBorder' Property='Background' Value='{DynamicResource RczAccentSecondarySoft}'/>
                                </Trigger>
                            </ControlTemplate.Triggers>
                        </ControlTemplate>
                    </Setter.Value>
                </Setter>
            </Style>
        </Setter.Value>
    </Setter>
</Style>");

                // Slider looks up the track by the name PART_Track, so the name must not change.
                // Both repeat buttons are disabled, so clicking the bar does not jump by
                // LargeChange, and only dragging the thumb changes the value.
                sliderStyle = (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='{x:Type Slider}'>
    <Setter Property='Height' Value='42'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='{x:Type Slider}'>
                <Grid Margin='0,8,0,8' ClipToBounds='False'>
                    <Border Height='8'
                            CornerRadius='3'
                            Background='{DynamicResource RczMutedSurface}'
                            BorderBrush='{DynamicResource RczAccentPrimary}'
                            BorderThickness='1'
                            VerticalAlignment='Center'/>
                    <Track x:Name='PART_Track' VerticalAlignment='Center'>
                        <Track.DecreaseRepeatButton>
                            <RepeatButton Command='Slider.DecreaseLarge' IsEnabled='False'>
                                <RepeatButton.Template>
                                    <ControlTemplate TargetType='RepeatButton'>
                                        <Border Height='8' CornerRadius='3' Background='{DynamicResource RczAccentPrimary}'/>
                                    </ControlTemplate>
                                </RepeatButton.Template>
                            </RepeatButton>
                        </Track.DecreaseRepeatButton>
                        <Track.Thumb>
                            <Thumb Width='24' Height='24'>
                                <Thumb.Template>
                                    <ControlTemplate TargetType='Thumb'>
                                        <Grid>
                                            <Ellipse Fill='{DynamicResource RczCardSurface}' Stroke='{DynamicResource RczAccentPrimary}' StrokeThickness='1.6'/>
                                            <Ellipse Width='8' Height='8' Fill='{DynamicResource RczAccentPrimary}'/>
                                        </Grid>
                                    </ControlTemplate>
                                </Thumb.Template>
                            </Thumb>
                        </Track.Thumb>
                        <Track.IncreaseRepeatButton>
                            <RepeatButton Command='Slider.IncreaseLarge' IsEnabled='False'>
                                <RepeatButton.Template>
                                    <ControlTemplate TargetType='RepeatButton'>
                                        <Border Height='8' CornerRadius='3' Background='{DynamicResource RczMutedSurface}'/>
                                    </ControlTemplate>
                                </RepeatButton.Template>
                            </RepeatButton>
                        </Track.IncreaseRepeatButton>
                    </Track>
                </Grid>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>");

                // Starts as an empty action so the button handlers can always call it. The
                // handlers capture the variable, so assigning a new action later is what they will
                // run.
                closeSettingsFxOverlay = () => { };

                soundDashboardMeterTimer = null;

                // This handler runs on every close path: the × button, CLOSE, a successful save,
                // and a system close. Each step has its own try so a failure in one still lets the
                // other run, and no exception escapes from Close.
                settingsWindow.Closed += delegate
                {
                    try { closeSettingsFxOverlay(); } catch { }
                    // The closure reads the variable when the window closes, not when the handler
                    // is attached. A timer assigned later in this method is therefore still
                    // stopped, and while the variable is null the ?. makes this a no-op.
                    try { soundDashboardMeterTimer?.Stop(); } catch { }
                };

                Grid root = new Grid();
                // Clipping keeps the outer drop shadow and the rounded children inside the root
                // grid's bounds.
                root.ClipToBounds = true;
                root.Background = new LinearGradientBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(2, 8, 12)), RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(4, 18, 26)), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));

                outerGlow = new Border();
                outerGlow.CornerRadius = new CornerRadius(16);
                outerGlow.BorderThickness = new Thickness(1.5);
                // Low-FX mode switches the frame to the secondary accent and softens the glow:
                // blur goes from 28 to 18 and opacity from 0.7 to 0.32.
                outerGlow.BorderBrush = lowFxMode ? pinkBrush : cyanBrush;
                outerGlow.Background = new LinearGradientBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(2, 7, 12)), RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(0, 20, 28)), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                var outerShadow = new DropShadowEffect();
                outerShadow.Color = lowFxMode ? RczSkinManager.CurrentAccentSecondaryColor : RczSkinManager.CurrentUiAccentColor;
                outerShadow.BlurRadius = lowFxMode ? 18 : 28;
                outerShadow.ShadowDepth = 0;
                outerShadow.Opacity = lowFxMode ? 0.32 : 0.7;
                outerGlow.Effect = outerShadow;
                outerGlow.Margin = new Thickness(8);
                root.Children.Add(outerGlow);

                Grid mainGrid = new Grid();
                mainGrid.Margin = new Thickness(8);
                // The header row is fixed at 142 px, the module area takes the remaining height,
                // and the button bar sizes to its content.
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(142) });
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                outerGlow.Child = mainGrid;

                Border smokeBg = new Border();
                smokeBg.CornerRadius = new CornerRadius(12);
                smokeBg.Background = inputBrush;
                mainGrid.Children.Add(smokeBg);
                // The background spans all three rows so it sits behind the header, the content
                // and the footer alike.
                Grid.SetRowSpan(smokeBg, 3);

                Grid header = new Grid();
                header.Margin = new Thickness(10, 8, 10, 8);
                Grid.SetRow(header, 0);
                mainGrid.Children.Add(header);

                Border headerGlow = new Border();
                headerGlow.CornerRadius = new CornerRadius(12);
                headerGlow.Margin = new Thickness(16, 12, 16, 12);
                headerGlow.BorderBrush = cyanBrush;
                headerGlow.BorderThickness = new Thickness(1.4);
                headerGlow.Background = new LinearGradientBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(238, 2, 10, 16)), RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(238, 7, 24, 34)), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                var headerShadow = new DropShadowEffect();
                headerShadow.Color = RczSkinManager.CurrentUiAccentColor;
                headerShadow.BlurRadius = 16;
                headerShadow.ShadowDepth = 0;
                headerShadow.Opacity = 0.38;
                headerGlow.Effect = headerShadow;
                header.Children.Add(headerGlow);

                Image settingsLogoBackdrop = new Image();
                settingsLogoBackdrop.Source = ObneBex.Services.ReaperVisualIdentity.ProfessionalMarkImage;
                settingsLogoBackdrop.Width = 104;
                settingsLogoBackdrop.Height = 104;
                settingsLogoBackdrop.Stretch = System.Windows.Media.Stretch.Uniform;
                settingsLogoBackdrop.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                settingsLogoBackdrop.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                settingsLogoBackdrop.Opacity = 0.09;
                // Hit testing is off so clicks on the faint backdrop logo fall through to the
                // header, which keeps drag-to-move working over the logo.
                settingsLogoBackdrop.IsHitTestVisible = false;
                header.Children.Add(settingsLogoBackdrop);

                Border inner = new Border();
                inner.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(80, 0, 12, 18)));
                    inner.BorderBrush = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(75));
                inner.BorderThickness = new Thickness(1);
                inner.CornerRadius = new CornerRadius(10);
                inner.Margin = new Thickness(26, 22, 26, 22);
                header.Children.Add(inner);

                Grid headerTextGrid = new Grid();
                headerTextGrid.Margin = new Thickness(24, 12, 24, 12);
                headerTextGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerTextGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerTextGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                header.Children.Add(headerTextGrid);

                Border settingsMarkRing = new Border();
                settingsMarkRing.Width = 62;
                settingsMarkRing.Height = 62;
                settingsMarkRing.CornerRadius = new CornerRadius(31);
                settingsMarkRing.BorderBrush = cyanBrush;
                settingsMarkRing.BorderThickness = new Thickness(1.2);
                settingsMarkRing.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(120, 0, 14, 22)));
                settingsMarkRing.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                var ringShadow = new DropShadowEffect();
                ringShadow.Color = RczSkinManager.CurrentUiAccentColor;
                ringShadow.BlurRadius = 14;
                ringShadow.ShadowDepth = 0;
                ringShadow.Opacity = 0.48;
                settingsMarkRing.Effect = ringShadow;
                Grid.SetColumn(settingsMarkRing, 0);
                headerTextGrid.Children.Add(settingsMarkRing);

                Image settingsMarkImage = new Image();
                settingsMarkImage.Source = ObneBex.Services.ReaperVisualIdentity.ProfessionalMarkImage;
                settingsMarkImage.Stretch = System.Windows.Media.Stretch.Uniform;
                settingsMarkImage.Margin = new Thickness(7);
                settingsMarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                settingsMarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                settingsMarkRing.Child = settingsMarkImage;

                StackPanel headerTextStack = new StackPanel();
                headerTextStack.Orientation = Orientation.Vertical;
                headerTextStack.Margin = new Thickness(16, 2, 16, 2);
                headerTextStack.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                Grid.SetColumn(headerTextStack, 1);
                TextBlock title = new TextBlock();
                title.Text = "REAPERS SETTINGS";
                title.FontSize = 24;
                title.FontWeight = FontWeights.ExtraBold;
                            title.Foreground = cyanBrush;
                var titleGlow = new DropShadowEffect();
                titleGlow.Color = RczSkinManager.CurrentUiAccentColor;
                // Low-FX mode uses a blur of 6 instead of 16 and an opacity of 0.30 instead of
                // 0.85.
                titleGlow.BlurRadius = lowFxMode ? 6 : 16;
                titleGlow.ShadowDepth = 0;
                titleGlow.Opacity = lowFxMode ? 0.30 : 0.85;
                title.Effect = titleGlow;
                headerTextStack.Children.Add(title);

                subtitleText = new TextBlock();
                // The subtitle reflects fxMasterEnabled at the moment the window opens. The colour
                // below follows the same flag.
                subtitleText.Text = fxMasterEnabled ? "CONTROL SUITE  •  MAIN CHAT FX ON  •  ORGANIZED MODULES" : "CONTROL SUITE  •  MAIN CHAT FX OFF  •  STATIC UTILITY WINDOWS";
                subtitleText.FontSize = 12;
                subtitleText.FontWeight = FontWeights.Bold;
                 subtitleText.TextWrapping = TextWrapping.Wrap;
                 subtitleText.TextTrimming = TextTrimming.None;
                subtitleText.Foreground = fxMasterEnabled ? greenBrush : softTextBrush;
                subtitleText.Margin = new Thickness(2, 5, 0, 0);
                headerTextStack.Children.Add(subtitleText);

                TextBlock subtitle2 = new TextBlock();
                subtitle2.Text = "Sound, graphics, friends, and account controls in one clean command center. Decorative FX apply to Main Chat only.";
                subtitle2.FontSize = 11.5;
                subtitle2.FontWeight = FontWeights.SemiBold;
                 subtitle2.TextWrapping = TextWrapping.Wrap;
                 subtitle2.TextTrimming = TextTrimming.None;
                subtitle2.LineHeight = 15;
                subtitle2.Foreground = softTextBrush;
                subtitle2.Margin = new Thickness(2, 6, 0, 0);
                headerTextStack.Children.Add(subtitle2);
                headerTextGrid.Children.Add(headerTextStack);

                Button closeBtn = new Button();
                closeBtn.Content = "×";
                closeBtn.Width = 54;
                closeBtn.Height = 40;
                closeBtn.Cursor = System.Windows.Input.Cursors.Hand;
                closeBtn.FontSize = 20;
                closeBtn.FontWeight = FontWeights.ExtraBold;
                closeBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                // The style is a resource reference, so it resolves from the application or skin
                // resources and updates if those resources change.
                closeBtn.SetResourceReference(FrameworkElement.StyleProperty, "RczWindowCloseButtonStyle");
                closeBtn.Click += delegate
                {
                    closeSettingsFxOverlay();
                    // DialogResult can only be set on a window opened with ShowDialog. Setting it
                    // already closes the window, and the Close call that follows is then harmless.
                    settingsWindow.DialogResult = false;
                    settingsWindow.Close();
                };
                Grid.SetColumn(closeBtn, 2);
                headerTextGrid.Children.Add(closeBtn);

                header.MouseLeftButtonDown += delegate
                {
                    try
                    {
                        // A window without a title bar has to be moved by hand. DragMove throws
                        // InvalidOperationException when the left mouse button is no longer down,
                        // and that exception is deliberately swallowed.
                        settingsWindow.DragMove();
                    }
                    catch { }
                };

                Grid contentRow = new Grid();
                contentRow.Margin = new Thickness(10, 0, 10, 8);
                // The menu column is fixed at 270 px, the gap is 20 px, and the module panel takes
                // the remaining width.
                contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
                contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(contentRow, 1);
                mainGrid.Children.Add(contentRow);

                Border leftPanel = new Border();
                leftPanel.CornerRadius = new CornerRadius(10);
                leftPanel.BorderBrush = cyanBrush;
                leftPanel.BorderThickness = new Thickness(1.2);
                leftPanel.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(255, 3, 13, 20)));
                var leftGlow = new DropShadowEffect();
                leftGlow.Color = RczSkinManager.CurrentUiAccentColor;
                leftGlow.BlurRadius = 12;
                leftGlow.ShadowDepth = 0;
                leftGlow.Opacity = 0.25;
                leftPanel.Effect = leftGlow;
                Grid.SetColumn(leftPanel, 0);
                contentRow.Children.Add(leftPanel);

                Border leftInner = new Border();
                leftInner.Margin = new Thickness(12);
                leftInner.Padding = new Thickness(12);
                leftInner.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(196, 2, 10, 16)));
                leftInner.BorderBrush = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(95));
                leftInner.BorderThickness = new Thickness(1);
                leftInner.CornerRadius = new CornerRadius(10);
                leftPanel.Child = leftInner;

                StackPanel leftStack = new StackPanel();
                leftInner.Child = leftStack;

                TextBlock menuLabel = new TextBlock();
                menuLabel.Text = "SETTINGS MENU";
                menuLabel.Foreground = cyanSoftBrush;
                menuLabel.FontSize = 19;
                menuLabel.FontWeight = FontWeights.ExtraBold;
                menuLabel.Margin = new Thickness(0, 0, 0, 3);
                leftStack.Children.Add(menuLabel);

                TextBlock menuSub = new TextBlock();
                menuSub.Text = "Choose a module below. The right side updates live with the themed dashboard for that section.";
                menuSub.Foreground = softTextBrush;
                menuSub.FontSize = 12.5;
                 menuSub.TextWrapping = TextWrapping.Wrap;
                menuSub.Margin = new Thickness(0, 0, 0, 10);
                leftStack.Children.Add(menuSub);

                Border leftLogoCard = new Border();
                leftLogoCard.Height = 72;
                leftLogoCard.Margin = new Thickness(0, 0, 0, 12);
                leftLogoCard.CornerRadius = new CornerRadius(12);
                leftLogoCard.BorderBrush = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(100));
                leftLogoCard.BorderThickness = new Thickness(1);
                leftLogoCard.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(85, 5, 15, 22)));
                Image leftLogo = new Image();
                leftLogo.Source = ObneBex.Services.ReaperVisualIdentity.ProfessionalMarkImage;
                leftLogo.Stretch = System.Windows.Media.Stretch.Uniform;
                leftLogo.Margin = new Thickness(8);
                leftLogo.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                leftLogo.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                leftLogoCard.Child = leftLogo;
                leftStack.Children.Add(leftLogoCard);

                StackPanel col = new StackPanel();
                col.Orientation = Orientation.Vertical;
                leftStack.Children.Add(col);

                Border themeStatusCard = new Border();
                themeStatusCard.Margin = new Thickness(0, 12, 0, 0);
                themeStatusCard.Padding = new Thickness(10, 8, 10, 8);
                themeStatusCard.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(168, 6, 18, 24)));
                themeStatusCard.BorderBrush = new SolidColorBrush(RczSkinManager.AccentSecondaryWithAlpha(90));
                themeStatusCard.BorderThickness = new Thickness(1);
                themeStatusCard.CornerRadius = new CornerRadius(8);
                leftStack.Children.Add(themeStatusCard);

                StackPanel themeStatusStack = new StackPanel();
                themeStatusCard.Child = themeStatusStack;
                TextBlock themeStatusTitle = new TextBlock();
                themeStatusTitle.Text = "THEME STATUS";
                themeStatusTitle.Foreground = pinkBrush;
                themeStatusTitle.FontSize = 11.5;
                themeStatusTitle.FontWeight = FontWeights.ExtraBold;
                themeStatusStack.Children.Add(themeStatusTitle);
                TextBlock themeStatusBody = new TextBlock();
                themeStatusBody.Text = "Integrated vector shell active. Tabs and cards are grouped into a clean themed command panel.";
                themeStatusBody.Foreground = softTextBrush;
                themeStatusBody.FontSize = 9.8;
                themeStatusBody.TextWrapping = TextWrapping.Wrap;
                themeStatusBody.Margin = new Thickness(0, 4, 0, 0);
                themeStatusStack.Children.Add(themeStatusBody);

                // The module area is one shared ContentControl. Switching modules replaces its
                // content, and the scroll viewer wrapping it stays the same.
                contentHost = new ContentControl();

                Grid rightPanel = new Grid();
                Grid.SetColumn(rightPanel, 2);
                contentRow.Children.Add(rightPanel);

                Border rightGlass = new Border();
                rightGlass.Margin = new Thickness(0);
                rightGlass.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(214, 2, 10, 16)));
                rightGlass.BorderBrush = lowFxMode ? pinkBrush : cyanBrush;
                rightGlass.BorderThickness = new Thickness(1.4);
                rightGlass.CornerRadius = new CornerRadius(10);
                rightPanel.Children.Add(rightGlass);

                Grid rightGrid = new Grid();
                rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                rightGlass.Child = rightGrid;

                Border rightTopBar = new Border();
                rightTopBar.Margin = new Thickness(10, 10, 10, 6);
                rightTopBar.Padding = new Thickness(10, 7, 10, 7);
                rightTopBar.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(180, 4, 14, 20)));
                rightTopBar.BorderBrush = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(96));
                rightTopBar.BorderThickness = new Thickness(1);
                rightTopBar.CornerRadius = new CornerRadius(8);
                Grid.SetRow(rightTopBar, 0);
                rightGrid.Children.Add(rightTopBar);

                DockPanel rightTopDock = new DockPanel();
                rightTopBar.Child = rightTopDock;

                TextBlock activeModuleLabel = new TextBlock();
                activeModuleLabel.Text = "SETTINGS PANEL";
                activeModuleLabel.Foreground = cyanBrush;
                activeModuleLabel.FontSize = 18;
                activeModuleLabel.FontWeight = FontWeights.ExtraBold;
                activeModuleLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                DockPanel.SetDock(activeModuleLabel, System.Windows.Controls.Dock.Left);
                rightTopDock.Children.Add(activeModuleLabel);

                TextBlock activeModuleSub = new TextBlock();
                activeModuleSub.Text = "Choose and adjust the options below.";
                activeModuleSub.Foreground = softTextBrush;
                activeModuleSub.FontSize = 12.5;
                activeModuleSub.Margin = new Thickness(12, 1, 0, 0);
                activeModuleSub.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                rightTopDock.Children.Add(activeModuleSub);

                ScrollViewer contentScroll = new ScrollViewer();
                contentScroll.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                // With horizontal scrolling disabled, module content is measured at the panel
                // width, so wrapping text wraps instead of widening the panel.
                contentScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                contentScroll.Padding = new Thickness(18, 8, 18, 18);
                Grid.SetRow(contentScroll, 1);
                rightGrid.Children.Add(contentScroll);

                contentScroll.Content = contentHost;

                Grid bottomButtons = new Grid();
                bottomButtons.Margin = new Thickness(10, 0, 10, 8);
                bottomButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Each button column is 126 px and each button is 118 px, which leaves 8 px of
                // slack around the button. The 10 px column separates SAVE from CLOSE.
                bottomButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(126) });
                bottomButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                bottomButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(126) });
                Grid.SetRow(bottomButtons, 2);
                mainGrid.Children.Add(bottomButtons);

                Border bottomBar = new Border();
                bottomBar.Background = new SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(210, 2, 10, 16)));
                bottomBar.CornerRadius = new CornerRadius(10);
                bottomBar.BorderBrush = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(125));
                bottomBar.BorderThickness = new Thickness(1.2);
                bottomBar.Padding = new Thickness(14, 10, 14, 10);
                bottomButtons.Children.Add(bottomBar);
                // The bar spans all four columns so the hint and both buttons sit on one shared
                // background.
                Grid.SetColumnSpan(bottomBar, 4);

                footerHintText = new TextBlock();
                footerHintText.Text = "Use SAVE SETTINGS to apply your changes. Use CLOSE to exit without applying new edits.";
                footerHintText.Foreground = softTextBrush;
                footerHintText.FontSize = 10.5;
                footerHintText.FontWeight = FontWeights.Bold;
                footerHintText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                footerHintText.Margin = new Thickness(12, 0, 12, 0);
                Grid.SetColumn(footerHintText, 0);
                bottomButtons.Children.Add(footerHintText);

                Button saveButton = new Button();
                saveButton.Content = "SAVE SETTINGS";
                saveButton.Width = 118;
                saveButton.Height = 32;
                saveButton.Cursor = System.Windows.Input.Cursors.Hand;
                saveButton.FontSize = 12;
                saveButton.FontWeight = FontWeights.ExtraBold;
                saveButton.SetResourceReference(FrameworkElement.StyleProperty, "RczPrimaryButtonStyle");
                Grid.SetColumn(saveButton, 1);
                bottomButtons.Children.Add(saveButton);

                Button topCancelButton = new Button();
                topCancelButton.Content = "CLOSE";
                topCancelButton.Width = 118;
                topCancelButton.Height = 32;
                topCancelButton.Cursor = System.Windows.Input.Cursors.Hand;
                topCancelButton.FontSize = 12;
                topCancelButton.FontWeight = FontWeights.ExtraBold;
                topCancelButton.SetResourceReference(FrameworkElement.StyleProperty, "RczSecondaryButtonStyle");
                Grid.SetColumn(topCancelButton, 3);
                bottomButtons.Children.Add(topCancelButton);

                // These fields belong to the window and are reset on every opening. References to
                // controls from an earlier settings window cannot leak into this one, and each
                // module sets again the ones it builds. The FX page controls and the particle
                // sliders are cleared by SelectSettingsTab on every switch, this opening included.
                inputComboBox = null;
                outputComboBox = null;
                screenSizeComboBox = null;

                micVolumeSettingSlider = null;
                speakerVolumeSettingSlider = null;
                micVolumeLabel = null;
                speakerVolumeLabel = null;
                soundEffectsCheckBox = null;
                notificationSoundsCheckBox = null;
                friendNotificationComboBox = null;
                friendInviteActionComboBox = null;
                friendFilterComboBox = null;

                // Keys are compared ordinal and case-insensitive, so "sound" and "SOUND" find the
                // same button.
                tabButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
                Button soundBtn = new Button { Content = "SOUND COMMAND" };
                Button fxBtn = new Button { Content = "FX SETTINGS" };
                Button friendsBtn = new Button { Content = "FRIENDS HUB" };
                Button accountBtn = new Button { Content = "ACCOUNT" };
                tabButtons["SOUND"] = soundBtn;
                tabButtons["FXSETTINGS"] = fxBtn;
                tabButtons["FRIENDS"] = friendsBtn;
                tabButtons["ACCOUNT"] = accountBtn;

                // The tab buttons are never visible. They stay in the tree and in tabButtons so
                // SelectMenu can still find and use them by key.
                soundBtn.Visibility = Visibility.Collapsed;
                fxBtn.Visibility = Visibility.Collapsed;
                friendsBtn.Visibility = Visibility.Collapsed;
                accountBtn.Visibility = Visibility.Collapsed;

                // The menu combo is built by a helper instead of the parsed style above. Only its
                // margin and items are set here.
                moduleMenuComboBox = CreateSettingsMenuCombo();
                moduleMenuComboBox.Margin = new Thickness(0, 2, 0, 14);
                moduleMenuComboBox.Items.Add("Sound Command");
                moduleMenuComboBox.Items.Add("FX Settings");
                moduleMenuComboBox.Items.Add("Particle Control Center");
                moduleMenuComboBox.Items.Add("Custom Particle Studio");
                moduleMenuComboBox.Items.Add("Friends Hub");
                moduleMenuComboBox.Items.Add("Account");
                // The first item is selected before the SelectionChanged handler is attached, so
                // no module switch runs during construction. The first module is loaded by
                // SelectMenu("SOUND") near the end of setup.
                moduleMenuComboBox.SelectedIndex = 0;
                col.Children.Add(moduleMenuComboBox);
                TextBlock menuHint = MakeSmallText("Professional module dropdown. Pick a command center and tune it on the right.");
                menuHint.Margin = new Thickness(0, 0, 0, 10);
                col.Children.Add(menuHint);

                col.Children.Add(soundBtn);
                col.Children.Add(fxBtn);
                col.Children.Add(friendsBtn);
                col.Children.Add(accountBtn);

                // The dropdown is the real navigation. The order of its six items must match
                // whatever GetSelectedSettingsModuleName maps them to.
                moduleMenuComboBox.SelectionChanged += delegate
                {
                    SwitchSettingsModule(GetSelectedSettingsModuleName());
                };

                soundBtn.Click += delegate
                {
                    SelectMenu("SOUND");
                };
                fxBtn.Click += delegate
                {
                    SelectMenu("FXSETTINGS");
                };
                friendsBtn.Click += delegate
                {
                    SelectMenu("FRIENDS");
                };
                accountBtn.Click += delegate
                {
                    SelectMenu("ACCOUNT");
                };

                // The window stays open when the save reports failure, so the user's pending edits
                // are kept and can be corrected.
                saveButton.Click += delegate
                {
                    bool saved = SaveAudioSettingsFromWindow();

                    if (saved)
                    {
                        closeSettingsFxOverlay();
                        settingsWindow.DialogResult = true;
                        settingsWindow.Close();
                    }
                };

                topCancelButton.Click += delegate
                {
                    closeSettingsFxOverlay();
                    settingsWindow.DialogResult = false;
                    settingsWindow.Close();
                };

                settingsWindow.Content = root;

                // This loads the default module. It also has to run after the Save and Close
                // handlers are wired, so the module loads into a working window.
                SelectMenu("SOUND");

                // This runs once over the completed tree before the window opens. Modules built
                // later by switching are not part of this pass.
                ApplyGlobalInteractionSafetyFixToTree(settingsWindow);
                // This runs after the interaction pass and before ShowDialog, so the skin pass
                // sees the full tree as it will be shown.
                RczSkinManager.PrepareWindow(settingsWindow);
                settingsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures never propagate to the main window. The error is logged with its stack
                // trace, and a short message is posted to chat.
                AppLogger.Error("ShowAudioSettingsWindow failed.", ex);
                AddSystemMessage("Settings failed: " + ex.Message);
            }
        }
    }
}

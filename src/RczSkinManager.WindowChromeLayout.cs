/*
 * Applies the current skin to WPF windows: it recolours colours by hue for several themes, sets
 * native title-bar and border colours through DWM, and lays image-pack artwork behind window
 * content. The RemapColorFor*Theme methods each convert RGB to hue, saturation and value, then
 * either swap bright saturated tones for CurrentUiAccentColor or CurrentAccentSecondaryColor, or
 * rebuild a dimmer tone at a fixed hue through ColorFromHsv. Windows go through
 * ApplyToWindowAndChildren. It always applies native chrome first, then either just the palette
 * overlay for designer-authored windows, or background, shared resources, visual-tree skinning and
 * image-pack layout. It then records the skin key per window, so the full pass is skipped until
 * the skin changes or a forced pass is requested. Native chrome needs a window handle, so a window
 * without one is retried from its SourceInitialized event.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Recolours one colour for the Event Horizon theme. Transparent, near-black and near-grey
        /// colours pass through unchanged, and every result keeps the input alpha.
        /// </summary>
        private static Color RemapColorForEventHorizonTheme(Color color)
        {
            if (color.A == 0)
                return color;

            // Channels are scaled to 0..1 so max is the HSV value and delta is the chroma used by
            // the hue formula below.
            var red = color.R / 255.0;
            var green = color.G / 255.0;
            var blue = color.B / 255.0;
            var max = Math.Max(red, Math.Max(green, blue));
            var min = Math.Min(red, Math.Min(green, blue));
            var delta = max - min;
            // Colours darker than 0.10 or with a chroma below 0.025 are treated as neutral.
            // Returning them here also keeps delta from being zero in the hue divisions.
            if (max < 0.10 || delta < 0.025)
                return color;

            double hue;
            // The tolerance comparisons pick the channel that equals max. On ties red wins, then
            // green, which gives the same hue as the blue formula would for grey-free inputs.
            if (Math.Abs(max - red) < 0.0001)
                hue = 60.0 * (((green - blue) / delta) % 6.0);
            else if (Math.Abs(max - green) < 0.0001)
                hue = 60.0 * (((blue - red) / delta) + 2.0);
            else
                hue = 60.0 * (((red - green) / delta) + 4.0);
            // C# % keeps the sign of the dividend, so a red-max colour with blue above green gives
            // a negative hue. For example, (255, 0, 128) gives about -30, which becomes 330.
            if (hue < 0.0)
                hue += 360.0;

            var saturation = max <= 0.0 ? 0.0 : delta / max;

            // EVENT HORIZON: existing blues collapse to cyan; purple family
            // controls collapse to violet. Bright saturated tones take the
            // theme accents while keeping their original alpha.
            if (hue >= 155.0 && hue <= 225.0 && saturation >= 0.08)
            {
                // Only tones that are both bright and saturated take the exact accent RGB. For
                // example, (40, 80, 160) has hue 220, saturation 0.75 and value 0.627, so it falls
                // through to the rebuild below.
                if (max >= 0.64 && saturation >= 0.24)
                {
                    var accent = CurrentUiAccentColor;
                    return Color.FromArgb(color.A, accent.R, accent.G, accent.B);
                }

                // Continuing the example, saturation becomes min(0.78, 0.85) = 0.78 and value
                // stays 0.627, giving roughly (35, 139, 160) at hue 190.
                return ColorFromHsv(
                    color.A,
                    190.0,
                    Math.Min(0.78, Math.Max(0.24, saturation + 0.10)),
                    Math.Min(0.88, Math.Max(0.15, max)));
            }

            // The band starts just above 225, so it never overlaps the cyan band, and it runs to
            // 310 for the purple family.
            if (hue > 225.0 && hue <= 310.0 && saturation >= 0.08)
            {
                if (max >= 0.60 && saturation >= 0.22)
                {
                    var secondary = CurrentAccentSecondaryColor;
                    return Color.FromArgb(color.A, secondary.R, secondary.G, secondary.B);
                }

                return ColorFromHsv(
                    color.A,
                    265.0,
                    Math.Min(0.74, Math.Max(0.24, saturation + 0.08)),
                    Math.Min(0.84, Math.Max(0.14, max)));
            }

            // Magenta/pink highlights become the secondary accent when bright
            // and a dim violet otherwise.
            if (hue > 310.0 && hue <= 345.0 && saturation >= 0.12)
            {
                if (max >= 0.52)
                {
                    var secondary = CurrentAccentSecondaryColor;
                    return Color.FromArgb(color.A, secondary.R, secondary.G, secondary.B);
                }

                return ColorFromHsv(
                    color.A,
                    286.0,
                    Math.Min(0.70, Math.Max(0.24, saturation + 0.06)),
                    Math.Min(0.74, Math.Max(0.14, max)));
            }

            // Hues outside the three bands (reds, oranges, yellows, greens) and weakly saturated
            // tones keep their original colour.
            return color;
        }


        /// <summary>
        /// Recolours one colour for the Imperial Luxe theme using the same HSV conversion and
        /// neutral cut-offs as the Event Horizon remap, but with only two bands.
        /// </summary>
        private static Color RemapColorForImperialLuxeTheme(Color color)
        {
            if (color.A == 0)
                return color;

            var red = color.R / 255.0;
            var green = color.G / 255.0;
            var blue = color.B / 255.0;
            var max = Math.Max(red, Math.Max(green, blue));
            var min = Math.Min(red, Math.Min(green, blue));
            var delta = max - min;
            if (max < 0.10 || delta < 0.025)
                return color;

            double hue;
            if (Math.Abs(max - red) < 0.0001)
                hue = 60.0 * (((green - blue) / delta) % 6.0);
            else if (Math.Abs(max - green) < 0.0001)
                hue = 60.0 * (((blue - red) / delta) + 2.0);
            else
                hue = 60.0 * (((red - green) / delta) + 4.0);
            if (hue < 0.0)
                hue += 360.0;

            var saturation = max <= 0.0 ? 0.0 : delta / max;

            // Imperial keeps rich gold as the primary selected/button family
            // and uses sangria crimson for secondary red/magenta highlights.
            // Bright saturated non-reference colors are collapsed into one of
            // those two tokens while neutrals and dull input fallbacks remain.
            if (hue >= 155.0 && hue <= 300.0 && saturation >= 0.08)
            {
                // The single 155–300 band folds blues and purples together. Bright saturated ones
                // take the UI accent and the rest are rebuilt at hue 42, with saturation capped at
                // 0.54 and value capped at 0.76.
                if (max >= 0.68 && saturation >= 0.28)
                {
                    var accent = CurrentUiAccentColor;
                    return Color.FromArgb(color.A, accent.R, accent.G, accent.B);
                }

                return ColorFromHsv(
                    color.A,
                    42.0,
                    Math.Min(0.54, Math.Max(0.18, saturation + 0.06)),
                    Math.Min(0.76, Math.Max(0.15, max)));
            }

            // Magenta-to-crimson hues need only brightness (max ≥ 0.68) to take the secondary
            // accent. Dimmer ones are rebuilt at hue 340 with value capped at 0.58.
            if (hue > 300.0 && hue <= 345.0 && saturation >= 0.12)
            {
                if (max >= 0.68)
                {
                    var secondary = CurrentAccentSecondaryColor;
                    return Color.FromArgb(color.A, secondary.R, secondary.G, secondary.B);
                }

                return ColorFromHsv(
                    color.A,
                    340.0,
                    Math.Min(0.64, Math.Max(0.24, saturation + 0.04)),
                    Math.Min(0.58, Math.Max(0.12, max)));
            }

            // Reds below 300, oranges, yellows, greens and anything under the saturation floors
            // pass through unchanged.
            return color;
        }

        /// <summary>
        /// Recolours one colour for the Sunset theme. The banding and thresholds match the Imperial
        /// Luxe remap; only the target hues (34 and 24) and the clamps differ.
        /// </summary>
        private static Color RemapColorForSunsetTheme(Color color)
        {
            if (color.A == 0)
                return color;

            var red = color.R / 255.0;
            var green = color.G / 255.0;
            var blue = color.B / 255.0;
            var max = Math.Max(red, Math.Max(green, blue));
            var min = Math.Min(red, Math.Min(green, blue));
            var delta = max - min;
            if (max < 0.10 || delta < 0.025)
                return color;

            double hue;
            if (Math.Abs(max - red) < 0.0001)
                hue = 60.0 * (((green - blue) / delta) % 6.0);
            else if (Math.Abs(max - green) < 0.0001)
                hue = 60.0 * (((blue - red) / delta) + 2.0);
            else
                hue = 60.0 * (((red - green) / delta) + 4.0);
            if (hue < 0.0)
                hue += 360.0;

            var saturation = max <= 0.0 ? 0.0 : delta / max;

            // Sunset uses sunshine-orange as its primary highlight and ember
            // tones for secondary accents.
            if (hue >= 155.0 && hue <= 300.0 && saturation >= 0.08)
            {
                // Reaching the accent needs value ≥ 0.68 and saturation ≥ 0.28. For example, pure
                // blue (0, 0, 255) has hue 240, saturation 1 and value 1, so it becomes the UI
                // accent.
                if (max >= 0.68 && saturation >= 0.28)
                {
                    var accent = CurrentUiAccentColor;
                    return Color.FromArgb(color.A, accent.R, accent.G, accent.B);
                }

                // Here the saturation floor is 0.24 and the value is kept between 0.15 and 0.78,
                // so even a faint blue becomes a visibly tinted orange.
                return ColorFromHsv(
                    color.A,
                    34.0,
                    Math.Min(0.72, Math.Max(0.24, saturation + 0.10)),
                    Math.Min(0.78, Math.Max(0.15, max)));
            }

            if (hue > 300.0 && hue <= 345.0 && saturation >= 0.12)
            {
                if (max >= 0.68)
                {
                    var secondary = CurrentAccentSecondaryColor;
                    return Color.FromArgb(color.A, secondary.R, secondary.G, secondary.B);
                }

                // Dim magentas become hue 24 with saturation at least 0.28 and value at most 0.72.
                return ColorFromHsv(
                    color.A,
                    24.0,
                    Math.Min(0.78, Math.Max(0.28, saturation + 0.08)),
                    Math.Min(0.72, Math.Max(0.14, max)));
            }

            return color;
        }

        /// <summary>
        /// Recolours one colour for the Cannabis Heaven theme. Its neutral cut-offs are stricter
        /// (chroma 0.035, value 0.12) and its rebuilt tones keep the input value unclamped.
        /// </summary>
        private static Color RemapColorForCannabisTheme(Color color)
        {
            if (color.A == 0)
                return color;

            var red = color.R / 255.0;
            var green = color.G / 255.0;
            var blue = color.B / 255.0;
            var max = Math.Max(red, Math.Max(green, blue));
            var min = Math.Min(red, Math.Min(green, blue));
            var delta = max - min;
            // The order of the two tests does not matter; either one marks the colour as neutral
            // and also rules out a zero delta.
            if (delta < 0.035 || max < 0.12)
                return color;

            double hue;
            if (Math.Abs(max - red) < 0.0001)
                hue = 60.0 * (((green - blue) / delta) % 6.0);
            else if (Math.Abs(max - green) < 0.0001)
                hue = 60.0 * (((blue - red) / delta) + 2.0);
            else
                hue = 60.0 * (((red - green) / delta) + 4.0);
            if (hue < 0.0)
                hue += 360.0;

            var saturation = max <= 0.0 ? 0.0 : delta / max;

            // CANNABIS_HEAVEN: existing blue-ish tokens become green, and
            // purple/magenta tokens become lime; the strongest of each take
            // the theme accents. Neutrals and dark input fallback colors are
            // deliberately preserved.
            if (hue >= 165.0 && hue <= 250.0 && saturation >= 0.16)
            {
                // The green band starts at 165 and needs saturation ≥ 0.16. The accent swap needs
                // value ≥ 0.72 and saturation ≥ 0.42, which is higher than in the other themes.
                if (max >= 0.72 && saturation >= 0.42)
                {
                    var accent = CurrentUiAccentColor;
                    return Color.FromArgb(color.A, accent.R, accent.G, accent.B);
                }

                // Passing max directly keeps the original brightness, so a dark blue becomes an
                // equally dark green at hue 126.
                return ColorFromHsv(
                    color.A,
                    126.0,
                    Math.Min(0.78, Math.Max(0.30, saturation + 0.08)),
                    max);
            }

            // The upper bound is exclusive here, so a hue of exactly 345 stays unchanged in this
            // theme, unlike in the others.
            if (hue > 250.0 && hue < 345.0 && saturation >= 0.22)
            {
                if (max >= 0.70 && saturation >= 0.40)
                {
                    var secondary = CurrentAccentSecondaryColor;
                    return Color.FromArgb(color.A, secondary.R, secondary.G, secondary.B);
                }

                return ColorFromHsv(
                    color.A,
                    82.0,
                    Math.Min(0.74, Math.Max(0.28, saturation + 0.06)),
                    max);
            }

            return color;
        }

        /// <summary>
        /// Converts hue in degrees plus saturation and value in 0..1 into an ARGB colour with the
        /// given alpha, using the standard six-sector HSV formula.
        /// </summary>
        private static Color ColorFromHsv(byte alpha, double hue, double saturation, double value)
        {
            // Wraps any hue into 0..360. For example, -30 becomes 330 and 400 becomes 40.
            hue = hue % 360.0;
            if (hue < 0)
                hue += 360.0;

            // Out-of-range saturation and value are clamped rather than rejected, so callers can
            // pass loosely computed values.
            saturation = Math.Max(0.0, Math.Min(1.0, saturation));
            value = Math.Max(0.0, Math.Min(1.0, value));

            var chroma = value * saturation;
            // secondary is the second-largest channel before the offset. It rises and falls
            // linearly inside each 60-degree sector.
            var secondary = chroma * (1.0 - Math.Abs(((hue / 60.0) % 2.0) - 1.0));
            // match lifts all three channels so the largest one equals value.
            var match = value - chroma;

            double red, green, blue;
            // Each branch places chroma and secondary on the two channels of that sector; the
            // third channel is zero before match is added.
            if (hue < 60)
            {
                red = chroma;
                green = secondary;
                blue = 0;
            }
            else if (hue < 120)
            {
                red = secondary;
                green = chroma;
                blue = 0;
            }
            else if (hue < 180)
            {
                red = 0;
                green = chroma;
                blue = secondary;
            }
            else if (hue < 240)
            {
                red = 0;
                green = secondary;
                blue = chroma;
            }
            else if (hue < 300)
            {
                red = secondary;
                green = 0;
                blue = chroma;
            }
            else
            {
                red = chroma;
                green = 0;
                blue = secondary;
            }

            // Channels are rounded, not truncated. Because saturation and value were clamped, each
            // sum stays within 0..1 and the byte casts cannot overflow.
            return Color.FromArgb(
                alpha,
                (byte)Math.Round((red + match) * 255.0),
                (byte)Math.Round((green + match) * 255.0),
                (byte)Math.Round((blue + match) * 255.0));
        }
        /// <summary>
        /// One-shot handler for windows that had no handle when chrome was first applied. It only
        /// reacts when the sender is a Window.
        /// </summary>
        private static void ThemeWindow_SourceInitialized(object sender, EventArgs e)
        {
            var window = sender as Window;
            if (window == null)
                return;

            // The handler unsubscribes before applying chrome, so it runs once per registration.
            window.SourceInitialized -= ThemeWindow_SourceInitialized;
            ApplyNativeWindowChrome(window);
        }

        /// <summary>
        /// Sets the first-paint background and, for windows with a standard frame, DWM dark mode
        /// plus the caption, border and text colours. Transparent windows are left alone.
        /// </summary>
        private static void ApplyNativeWindowChrome(Window window)
        {
            if (window == null)
                return;

            // Native chrome is skipped for transparent windows so their
            // alpha corners and custom chrome keep their transparency.
            if (window.AllowsTransparency)
                return;

            try
            {
                // Before the window's source is initialized the handle is IntPtr.Zero, and every
                // native call below would be meaningless.
                var windowHandle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                if (windowHandle == IntPtr.Zero)
                {
                    // Removing the handler before adding it keeps repeated calls from stacking
                    // duplicate handlers. The chrome is applied once the handle exists.
                    window.SourceInitialized -= ThemeWindow_SourceInitialized;
                    window.SourceInitialized += ThemeWindow_SourceInitialized;
                    return;
                }

                // The first-paint background is set even for borderless windows, which then return
                // before any title-bar work.
                ApplyNativeFirstPaintBackground(window, windowHandle);

                // Borderless windows have no system caption, so the dark-mode and colour
                // attributes are skipped.
                if (window.WindowStyle == WindowStyle.None)
                    return;

                var enabled = 1;
                // A non-zero HRESULT from the current dark-mode attribute triggers one retry with
                // the legacy attribute id. The result of that retry is not checked.
                var hr = DwmSetWindowAttribute(windowHandle, DwmUseImmersiveDarkMode, ref enabled, sizeof(int));
                if (hr != 0)
                {
                    DwmSetWindowAttribute(windowHandle, DwmUseImmersiveDarkModeLegacy, ref enabled, sizeof(int));
                }

                var skin = CurrentSkin;
                if (skin == null)
                    return;

                // The caption colour is a fixed dark RGB chosen by the first theme test that
                // matches, in order. Carbon Fibre and Midnight share pure black, and any other
                // theme gets (4, 12, 18).
                var caption = IsCannabisHeavenThemeActive()
                    ? Color.FromRgb(4, 20, 8)
                    : IsSilverBulletThemeActive()
                    ? Color.FromRgb(20, 22, 25)
                    : IsSunsetThemeActive()
                        ? Color.FromRgb(34, 15, 5)
                        : IsImperialLuxeThemeActive()
                            ? Color.FromRgb(12, 8, 10)
                            : IsNeonCathedralThemeActive()
                                ? Color.FromRgb(7, 3, 10)
                                : IsEventHorizonThemeActive()
                                    ? Color.FromRgb(3, 8, 16)
                                    : IsReaperAscendantThemeActive()
                                        ? Color.FromRgb(8, 9, 10)
                                        : IsSunshineThemeActive()
                            ? Color.FromRgb(20, 17, 3)
                            : IsCarbonFibreThemeActive() || IsMidnightThemeActive()
                                ? Color.FromRgb(0, 0, 0)
                                : Color.FromRgb(4, 12, 18);

                // DWM colours are COLORREF values, so the skin's border and text colours pass
                // through ToDwmColorRef and lose their alpha.
                var captionColor = ToDwmColorRef(caption);
                var borderColor = ToDwmColorRef(skin.BorderHotColor);
                var textColor = ToDwmColorRef(skin.TextPrimary);

                DwmSetWindowAttribute(windowHandle, DwmCaptionColor, ref captionColor, sizeof(int));
                DwmSetWindowAttribute(windowHandle, DwmBorderColor, ref borderColor, sizeof(int));
                DwmSetWindowAttribute(windowHandle, DwmTextColor, ref textColor, sizeof(int));
            }
            catch (DllNotFoundException)
            {
                // Server/tests without DWM.
            }
            catch (EntryPointNotFoundException)
            {
                // Server/tests without DWM.
            }
            catch (Exception ex)
            {
                AppLogger.Error($"{nameof(ApplyNativeWindowChrome)} failed.", ex);
            }
        }

        /// <summary>
        /// Sets the HWND composition target's background so the native surface already shows a
        /// themed colour before WPF renders the window's content.
        /// </summary>
        private static void ApplyNativeFirstPaintBackground(Window window, IntPtr handle)
        {
            if (window == null || handle == IntPtr.Zero)
                return;

            try
            {
                var source = System.Windows.Interop.HwndSource.FromHwnd(handle);
                if (source == null || source.CompositionTarget == null)
                    return;

                var skin = CurrentSkin;
                if (skin == null)
                    return;

                // Fully dynamic theme windows use their theme-specific dynamic
                // surface resource, for example Cannabis Heaven's dark-green
                // window fill. A plain black first-paint color could otherwise
                // show through for a few frames before the WPF layer is ready.
                var backgroundColor = Color.FromRgb(skin.InputFallbackColor.R, skin.InputFallbackColor.G, skin.InputFallbackColor.B);

                // The starting colour is the skin's InputFallbackColor with alpha forced to 255. A
                // RczWindowSurface solid brush in application resources replaces it when present.
                var application = Application.Current;
                if (application != null)
                {
                    var dynamicSurface = application.TryFindResource("RczWindowSurface") as System.Windows.Media.SolidColorBrush;
                    if (dynamicSurface != null)
                        backgroundColor = dynamicSurface.Color;
                }

                // CompositionTarget.BackgroundColor is set to the colour chosen above; when the
                // checks at the start of the method fail, it is never touched.
                source.CompositionTarget.BackgroundColor = backgroundColor;
            }
            catch (Exception ex)
            {
                // Composition target background is best-effort only.
                AppLogger.Error($"{nameof(ApplyNativeFirstPaintBackground)} failed.", ex);
            }
        }

        /// <summary>
        /// Packs the colour as 0x00BBGGRR with red in the low byte and alpha dropped. For example,
        /// (4, 12, 18) gives 4 + 12·256 + 18·65536 = 1182724.
        /// </summary>
        private static int ToDwmColorRef(Color color)
        {
            return color.R | (color.G << 8) | (color.B << 16);
        }

        public static void ApplyToWindowAndChildren(Window window)
        {
            ApplyToWindowAndChildren(window, false);
        }

        /// <summary>
        /// Full skinning pass for one window. It is skipped when the recorded skin key already
        /// matches, unless force is true.
        /// </summary>
        private static void ApplyToWindowAndChildren(Window window, bool force)
        {
            if (window == null)
                return;

            // Per-window state is created on first lookup and holds the skin key last applied to
            // that window.
            var applicationState = windowThemeApplicationStates.GetValue(
                window,
                _ => new WindowThemeApplicationState());
            // Null keys compare as empty, and the comparison ignores case, so a key that differs
            // only in letter case is treated as already applied.
            var currentSkinKey = CurrentSkinKey ?? string.Empty;
            if (!force && string.Equals(applicationState.SkinKey ?? string.Empty, currentSkinKey, StringComparison.OrdinalIgnoreCase))
            {
                // Native chrome is reapplied even on the skip path, so a window that has since
                // gained a handle still gets its title-bar colours.
                ApplyNativeWindowChrome(window);
                return;
            }

            // Chrome is applied before any content work, so the DWM colours and first-paint fill
            // are set whichever branch follows.
            ApplyNativeWindowChrome(window);

            // SUPER IMPORTANT:
            // Main.xaml and FriendsList.xaml already contain the correct designer
            // artwork/overlay for the active skin. Do NOT rewrite, align, center,
            // or paint over those roots from code.
            if (window is MainWindow || IsDesignerAuthoredFriendsList(window))
            {
                ApplyThemePaletteOverlay(window);
                applicationState.SkinKey = currentSkinKey;
                return;
            }

            // Ordinary windows get their background, foreground and shared resources first, then
            // tree-level skinning and layout fixes.
            ApplyToWindow(window);

            // Under a full-dictionary theme, per-control skinning is left to that theme's
            // resources.
            if (!IsFullDictionaryThemeActive())
                ApplyToVisualTree(window, CurrentSkin);

            EnforceDarkNeonMainRoomSingleLayer(window, CurrentSkin);
            AlignImagePackWindowLayout(window, CurrentSkin);
            ApplyThemePaletteOverlay(window);
            // The key is recorded only after the whole pass has run, so an exception part-way
            // through leaves the window eligible for another full pass.
            applicationState.SkinKey = currentSkinKey;
        }


        /// <summary>
        /// Sets the window background, foreground and, when no full-dictionary theme is active, the
        /// shared skin resources. MainWindow and the designer-authored friends list are skipped.
        /// </summary>
        public static void ApplyToWindow(Window window)
        {
            if (window == null || window is MainWindow || IsDesignerAuthoredFriendsList(window))
                return;

            var skin = CurrentSkin;
            if (skin == null)
                return;

            // Windows with a named designer or theme image get black behind them and transparent
            // roots, so the artwork is not covered by a generated brush.
            var hasAuthoritativeArtwork = HasAuthoritativeWindowArtwork(window);
            var backgroundBrush = hasAuthoritativeArtwork ? Brushes.Black : CreateWindowBrushForWindow(window, skin);
            // The test compares the brush by reference, so only the shared Brushes.Transparent
            // instance on a borderless transparent window preserves its custom chrome.
            var hasCustomChromeTransparency = window.AllowsTransparency && window.WindowStyle == WindowStyle.None && window.Background == Brushes.Transparent;
            if (!hasCustomChromeTransparency)
                window.Background = backgroundBrush;

            // Root Border or Grid backgrounds are only overwritten for image-pack skins. For other
            // skins the root keeps whatever the XAML set.
            var rootBorder = window.Content as Border;
            if (skin.IsImagePack && rootBorder != null)
            {
                rootBorder.Background = hasAuthoritativeArtwork ? Brushes.Transparent : backgroundBrush;
            }

            var rootGrid = window.Content as Grid;
            if (skin.IsImagePack && rootGrid != null)
            {
                rootGrid.Background = hasAuthoritativeArtwork ? Brushes.Transparent : backgroundBrush;
            }

            // A new foreground brush is created on each call from the skin's primary text colour.
            window.Foreground = new SolidColorBrush(skin.TextPrimary);

            if (!IsFullDictionaryThemeActive())
                SetSharedResources(window.Resources, skin);
        }

        /// <summary>
        /// Returns true when the window defines a DesignerBackgroundImage or ActiveThemeWindowImage
        /// name. Lookup failures are logged and count as no artwork.
        /// </summary>
        private static bool HasAuthoritativeWindowArtwork(Window window)
        {
            if (window == null)
                return false;

            try
            {
                // FindName searches the window's name scope, so only elements named in that scope
                // are found.
                var designerBackground = window.FindName("DesignerBackgroundImage") as FrameworkElement;
                if (designerBackground != null)
                    return true;

                var activeThemeImage = window.FindName("ActiveThemeWindowImage") as FrameworkElement;
                return activeThemeImage != null;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"{nameof(HasAuthoritativeWindowArtwork)} failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Image-pack layout pass. Non-main windows are resized to the image aspect and may be
        /// wrapped in a background host, then every window's tree is cleaned.
        /// </summary>
        private static void AlignImagePackWindowLayout(Window window, RczSkinDefinition skin)
        {
            if (window == null || skin == null || !skin.IsImagePack)
                return;

            // Main.xaml is an authored designer root, but legacy root inset
            // cleanup is still required here because older compiled projects
            // can retain the historical 42,96,42,40 margin and permanent dark
            // theme scrim until Main.xaml has been rebuilt. Non-main windows
            // still receive the dedicated image host layer below.
            var isMainWindow = IsMainRoomWindow(window);

            // Resizing runs before wrapping, so the host grid is created after the window's width
            // is already set for the image's aspect ratio.
            if (!isMainWindow)
            {
                // Match the host window's aspect ratio to the image at startup.
                // This is required for transformation_series.png/ChatTV.png;
                // those pickers are not skinned layouts and were otherwise
                // scaled to a different aspect ratio by the static 1280x720 default.
                EnsureWindowSizedForTheme(window, skin);

                if (!HasAuthoritativeWindowArtwork(window))
                    EnsureDedicatedImagePackLayer(window, skin);
            }

            // Cleanup runs for the main room window too, with isMainWindow telling it which rules
            // to use.
            CleanImagePackWindowTree(window, skin, isMainWindow);
        }

        /// <summary>
        /// Adjusts the window width once so width ÷ height matches the theme image. A boolean
        /// marker in the window's resources prevents later adjustments.
        /// </summary>
        private static void EnsureWindowSizedForTheme(Window window, RczSkinDefinition skin)
        {
            if (window == null || skin == null)
                return;

            // A resource lookup failure is logged and treated as no marker, so sizing still
            // proceeds.
            object markerValue = null;
            try
            {
                if (window.Resources.Contains(WindowAlignedMarkerKey))
                    markerValue = window.Resources[WindowAlignedMarkerKey];
            }
            catch (Exception ex)
            {
                AppLogger.Error($"{nameof(EnsureWindowSizedForTheme)} failed.", ex);
                markerValue = null;
            }

            // Only a boxed true stops the resize; any other stored value is ignored.
            if (markerValue is bool && (bool)markerValue)
                return;

            var pixels = GetThemeWindowPixelSize(window, skin);
            // A missing or unreadable image yields zero size and returns before the marker is
            // written, so a later call will try again.
            if (pixels.Width <= 0 || pixels.Height <= 0)
                return;

            var aspect = pixels.Width / pixels.Height;
            if (aspect <= 0)
                return;

            // An unset Width is NaN, and NaN > 0 is false, so the rendered ActualWidth is used
            // instead. If both are zero, the image's pixel size is used.
            var currentWidth = window.Width > 0 ? window.Width : window.ActualWidth;
            var currentHeight = window.Height > 0 ? window.Height : window.ActualHeight;
            if (currentHeight <= 0)
                currentHeight = pixels.Height;
            if (currentWidth <= 0)
                currentWidth = pixels.Width;

            // Only width changes; height is kept. For example, a 1920×1080 image and a height of
            // 600 give 1066.67, which is rounded to 1067. The result is then clamped to MinWidth
            // and to a finite MaxWidth.
            var newWidth = currentHeight * aspect;
            if (newWidth < window.MinWidth)
                newWidth = window.MinWidth;
            if (window.MaxWidth > 0 && !double.IsInfinity(window.MaxWidth) && newWidth > window.MaxWidth)
                newWidth = window.MaxWidth;

            // Differences of 2 pixels or less are ignored, so rounding alone never causes a
            // resize.
            if (Math.Abs(currentWidth - newWidth) > 2)
                window.Width = Math.Round(newWidth);

            try
            {
                // The marker is written even when the width was left unchanged, so the check runs
                // only once per window.
                window.Resources[WindowAlignedMarkerKey] = true;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"{nameof(EnsureWindowSizedForTheme)} failed.", ex);
            }
        }

        /// <summary>
        /// Returns the pixel size of the first frame of the window's selected theme image, or 0×0
        /// when the path is missing or decoding fails.
        /// </summary>
        private static Size GetThemeWindowPixelSize(Window window, RczSkinDefinition skin)
        {
            var selectedPath = SelectWindowImagePath(window, skin);
            var resolvedPath = ResolveAssetPath(selectedPath);
            if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath))
                return new Size(0, 0);

            try
            {
                // OnLoad reads the file during creation, so the file is not held open afterwards.
                // Colour profiles are ignored because only the dimensions are read.
                var decoder = BitmapDecoder.Create(
                    new Uri(resolvedPath, UriKind.Absolute),
                    BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad);

                if (decoder != null && decoder.Frames != null && decoder.Frames.Count > 0)
                {
                    // PixelWidth and PixelHeight are used rather than DPI-scaled sizes, because
                    // only the ratio matters to the caller.
                    var frame = decoder.Frames[0];
                    return new Size(frame.PixelWidth, frame.PixelHeight);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"{nameof(GetThemeWindowPixelSize)} failed.", ex);
            }

            return new Size(0, 0);
        }

        /// <summary>
        /// Wraps the window's content in a black host grid with the theme image stretched behind
        /// it. The content is inset and made transparent so the artwork shows through.
        /// </summary>
        private static void EnsureDedicatedImagePackLayer(Window window, RczSkinDefinition skin)
        {
            if (window == null || skin == null || window.Content == null)
                return;

            var existingHostGrid = window.Content as Grid;
            // The host's Tag marks windows that are already wrapped, which makes repeated calls do
            // nothing.
            if (existingHostGrid != null && string.Equals(Convert.ToString(existingHostGrid.Tag), "RCZ_DARK_NEON_WINDOW_HOST", StringComparison.Ordinal))
                return;

            var originalContent = window.Content as UIElement;
            if (originalContent == null)
                return;

            // The content is detached first because a WPF element can have only one logical parent
            // and could not otherwise be added to the host grid.
            window.Content = null;

            BitmapImage image = null;
            var selectedPath = SelectWindowImagePath(window, skin);
            var resolvedPath = ResolveAssetPath(selectedPath);
            if (!string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath))
            {
                try
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole image in EndInit, which lets it be frozen and keeps
                    // the file unlocked.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(resolvedPath, UriKind.Absolute);
                    image.EndInit();
                    image.Freeze();
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"{nameof(EnsureDedicatedImagePackLayer)} failed.", ex);
                    image = null;
                }
            }

            // If the image cannot be loaded, the original content is put back so the window is
            // never left empty.
            if (image == null)
            {
                window.Content = originalContent;
                return;
            }

            // ClipToBounds keeps the stretched image and the inset content inside the window area.
            var host = new Grid();
            host.Tag = "RCZ_DARK_NEON_WINDOW_HOST";
            host.Background = Brushes.Black;
            host.ClipToBounds = true;

            // Stretch.Fill distorts the image whenever the window aspect differs; this is why
            // EnsureWindowSizedForTheme runs before this method.
            var bg = new Image();
            bg.Source = image;
            bg.Stretch = Stretch.Fill;
            bg.HorizontalAlignment = HorizontalAlignment.Stretch;
            bg.VerticalAlignment = VerticalAlignment.Stretch;
            // The background ignores hit testing, so clicks reach the content layered above it.
            bg.IsHitTestVisible = false;
            Panel.SetZIndex(bg, 0);
            host.Children.Add(bg);

            var innerFrameworkElement = originalContent as FrameworkElement;
            if (innerFrameworkElement != null)
            {
                // The inset keeps content clear of the frame painted in the artwork. Root borders
                // lose their fill, border, corners and effect so they do not hide the image.
                innerFrameworkElement.Margin = GetSuggestedWindowInset(window, skin);
                innerFrameworkElement.HorizontalAlignment = HorizontalAlignment.Stretch;
                innerFrameworkElement.VerticalAlignment = VerticalAlignment.Stretch;

                var innerBorder = innerFrameworkElement as Border;
                if (innerBorder != null)
                {
                    innerBorder.Background = Brushes.Transparent;
                    innerBorder.BorderBrush = Brushes.Transparent;
                    innerBorder.BorderThickness = new Thickness(0);
                    innerBorder.CornerRadius = new CornerRadius(0);
                    innerBorder.Effect = null;
                }

                var innerPanel = innerFrameworkElement as Panel;
                if (innerPanel != null)
                {
                    innerPanel.Background = Brushes.Transparent;
                }
            }

            // The Z-index of 1 draws the original content above the background image at 0.
            Panel.SetZIndex(originalContent, 1);
            host.Children.Add(originalContent);
            window.Content = host;
            // The window fill is set to black so any area the image does not cover matches the
            // host.
            window.Background = Brushes.Black;
        }

        /// <summary>
        /// Applies the suggested inset to the root element and clears its fill. Only the first
        /// matching root type among Border, Grid, DockPanel and StackPanel is changed.
        /// </summary>
        private static void ApplySuggestedRootInset(Window window, RczSkinDefinition skin)
        {
            if (window == null || skin == null)
                return;

            var inset = GetSuggestedWindowInset(window, skin);

            // A Border root also loses its border and corner radius so that only the artwork frame
            // is visible.
            var border = window.Content as Border;
            if (border != null)
            {
                border.Margin = inset;
                border.Background = Brushes.Transparent;
                border.BorderBrush = Brushes.Transparent;
                border.BorderThickness = new Thickness(0);
                border.CornerRadius = new CornerRadius(0);
                return;
            }

            var grid = window.Content as Grid;
            if (grid != null)
            {
                grid.Margin = inset;
                grid.Background = Brushes.Transparent;
                return;
            }

            var dock = window.Content as DockPanel;
            if (dock != null)
            {
                dock.Margin = inset;
                dock.Background = Brushes.Transparent;
                return;
            }

            // For a StackPanel root only the margin is set.
            var stack = window.Content as StackPanel;
            if (stack != null)
            {
                stack.Margin = inset;
            }
        }

        /// <summary>
        /// Picks a content inset from the lower-cased window title and type name. The first
        /// matching rule wins, so for example a title containing both "friend" and "settings" gets
        /// the friend inset (48, 104, 48, 44).
        /// </summary>
        private static Thickness GetSuggestedWindowInset(Window window, RczSkinDefinition skin)
        {
            // A null window or null title becomes an empty string, so every test fails and the
            // default inset is returned.
            var title = window == null ? "" : (window.Title ?? "").ToLowerInvariant();
            var typeName = window == null ? "" : window.GetType().Name.ToLowerInvariant();

            // Conference windows are checked first, so a title such as "private room conference"
            // gets the conference inset, not the room inset.
            if (typeName.Contains("videoconference") || typeName.Contains("conference") || title.Contains("conference"))
                return new Thickness(42, 100, 42, 42);

            if (title.Contains("public room") || title.Contains("private room") || title.Contains("room login"))
                return new Thickness(44, 104, 44, 44);

            if (typeName.Contains("privatechatwindow") || title.Contains("private chat"))
                return new Thickness(40, 100, 40, 40);

            if (title.Contains("friend") || title.Contains("invite center"))
                return new Thickness(48, 104, 48, 44);

            if (title.Contains("settings") || title.Contains("audio") || title.Contains("fx") || title.Contains("account") || title.Contains("sign in") || title.Contains("register") || title.Contains("create account") || title.Contains("skin"))
                return new Thickness(48, 108, 48, 46);

            // The fallback is 42 on the left and right, 96 at the top for the artwork title band,
            // and 40 at the bottom.
            return new Thickness(42, 96, 42, 40);
        }
        /// <summary>
        /// Raises each side independently to at least minimum. For example, (2, 10, 0, 5) with a
        /// minimum of 4 gives (4, 10, 4, 5).
        /// </summary>
        private static Thickness NormalizePadding(Thickness value, double minimum)
        {
            return new Thickness(
                Math.Max(minimum, value.Left),
                Math.Max(minimum, value.Top),
                Math.Max(minimum, value.Right),
                Math.Max(minimum, value.Bottom));
        }
    }
}

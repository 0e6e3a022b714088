/*
 * Recolors brushes and drop-shadow effects on WPF elements so hard-coded colors follow the active
 * skin, and puts them back when the compatibility palette is off. ApplyThemePaletteOverlay walks a
 * window's logical tree breadth-first in small Background-priority slices, while
 * ApplyThemePaletteToElement handles one element at once; both feed
 * ApplyThemePaletteToDependencyObject, which picks brush properties by element type. The first
 * remap of a property stores its original local value in themePaletteOriginalValues, and later
 * passes remap from that stored value, so repeated passes never compound and a pass with the flag
 * off can restore it. Colors go through RemapColorForActiveCompatibilityTheme, which picks a
 * per-skin HSV rule set from the current skin key and falls back to the skin's semantic palette.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ObneBex {
    public static partial class RczSkinManager {
        /// <summary>
        /// Skin-key predicates compare CurrentSkinKey ignoring case, so a key differing only in
        /// letter case still matches.
        /// </summary>
        private static bool IsEventHorizonThemeActive()
        {
            return string.Equals(CurrentSkinKey, "rcz-event-horizon", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNeonCathedralThemeActive()
        {
            return string.Equals(CurrentSkinKey, "rcz-neon-cathedral", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsReaperAscendantThemeActive()
        {
            return string.Equals(CurrentSkinKey, "rcz-reaper-ascendant", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSunshineThemeActive()
        {
            return string.Equals(CurrentSkinKey, "rcz-sunshine", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Carbon Fibre test uses "rcz-midnight" and the Midnight test "rcz-midnight-flat";
        /// both are exact comparisons, so neither matches the other's key, and both lead to
        /// RemapColorForMidnightTheme.
        /// </summary>
        private static bool IsCarbonFibreThemeActive()
        {
            return string.Equals(CurrentSkinKey, "rcz-midnight", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMidnightThemeActive()
        {
            return string.Equals(CurrentSkinKey, "rcz-midnight-flat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Delegates entirely to IsFullDictionaryThemeActive; its result is the flag passed as
        /// cannabisTheme throughout this file, where true remaps colors and false restores stored
        /// originals.
        /// </summary>
        private static bool IsCompatibilityPaletteThemeActive()
        {
            return IsFullDictionaryThemeActive();
        }

        /// <summary>
        /// Queues an asynchronous pass and returns at once; the window is recolored over later
        /// dispatcher turns, not by the time this call returns.
        /// </summary>
        public static void ApplyThemePaletteOverlay(Window window)
        {
            if (window == null)
            {
                return;
            }

            ScheduleThemePaletteOverlay(window, IsCompatibilityPaletteThemeActive());
        }

        /// <summary>
        /// Recolors a single element synchronously without visiting its children. Unlike the window
        /// pass, nothing happens when the compatibility palette is off, so values remapped earlier
        /// on this element are not restored here; exceptions are logged, not thrown.
        /// </summary>
        public static void ApplyThemePaletteToElement(DependencyObject element)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                bool cannabisTheme = IsCompatibilityPaletteThemeActive();
                if (!cannabisTheme)
                {
                    return;
                }

                ApplyThemePaletteToDependencyObject(element, cannabisTheme, true);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyThemePaletteToElement failed.", ex);
            }
        }

        /// <summary>
        /// Refreshes each open window of the application through ApplyToWindowAndChildren. Windows
        /// whose dispatcher is not the calling thread's are skipped rather than marshalled, and
        /// each window has its own try block so one failure is logged and the loop moves on.
        /// </summary>
        private static void ReapplySkinToOpenWindows()
        {
            Application application = Application.Current;
            if (application == null)
            {
                return;
            }

            // The outer catch covers failures in enumerating application.Windows itself; failures
            // for a single window are caught inside the loop.
            try
            {
                foreach (Window window in application.Windows)
                {
                    if (window == null)
                    {
                        continue;
                    }

                    try
                    {
                        if (!window.Dispatcher.CheckAccess())
                        {
                            continue;
                        }

                        ApplyToWindowAndChildren(window, true);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("Theme refresh failed for open window " + (window.GetType().FullName ?? window.GetType().Name) + ".", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ReapplySkinToOpenWindows failed.", ex);
            }
        }

        /// <summary>
        /// Starts a new generation of the breadth-first pass for this window. Bumping
        /// PalettePassGeneration makes any slice still queued from an older pass return on its next
        /// run, so only the latest pass, with its latest flag, keeps working. The queue and visited
        /// set live in the closure and are shared by the slices of this pass alone.
        /// </summary>
        private static void ScheduleThemePaletteOverlay(Window window, bool cannabisTheme)
        {
            if (window == null || window.Dispatcher == null || window.Dispatcher.HasShutdownStarted)
            {
                return;
            }

            WindowThemeApplicationState state = windowThemeApplicationStates.GetValue(window, ignored => new WindowThemeApplicationState());
            int generation = ++state.PalettePassGeneration;
            Queue<DependencyObject> pending = new Queue<DependencyObject>();
            HashSet<DependencyObject> visited = new HashSet<DependencyObject>();
            pending.Enqueue(window);

            // Run strictly time-sliced continuation passes at low priority.
            Action processSlice = null;
            // The delegate is assigned after its declaration so its body can post itself again as
            // the continuation.
            processSlice = delegate
            {
                // Also stops when the window is unloaded; a window that is not yet loaded when the
                // first slice runs gets no pass from this call.
                if (generation != state.PalettePassGeneration || window.Dispatcher.HasShutdownStarted || !window.IsLoaded)
                {
                    return;
                }

                Stopwatch sliceTimer = Stopwatch.StartNew();
                int processed = 0;
                // Each slice stops after 48 nodes or once 3 ms have passed, whichever comes first,
                // so the UI thread stays responsive; a tree of 200 nodes needs at least five
                // slices. The timer is only checked between nodes, so one slow node can overrun
                // the 3 ms.
                while (pending.Count > 0 && processed < 48 && sliceTimer.ElapsedMilliseconds < 3)
                {
                    DependencyObject visual = pending.Dequeue();
                    // Nulls and already-visited nodes are skipped without counting toward the
                    // 48-node budget; visited.Add both tests and marks the node in one step.
                    if (visual == null || !visited.Add(visual))
                    {
                        continue;
                    }

                    // localOnly is false here; the flag captured when the pass started decides
                    // between remap and restore for every node.
                    ApplyThemePaletteToDependencyObject(visual, cannabisTheme, false);
                    // Failures while listing children are swallowed so one node cannot end the
                    // whole pass; that node's children are then simply not queued.
                    try
                    {
                        // Only logical children are followed, so elements that exist solely inside
                        // control templates are not reached by this walk.
                        foreach (object childObject in LogicalTreeHelper.GetChildren(visual))
                        {
                            DependencyObject child = childObject as DependencyObject;
                            if (child != null && !visited.Contains(child))
                            {
                                pending.Enqueue(child);
                            }
                        }
                    }
                    catch
                    {
                    }
                    processed++;
                }

                // An empty queue ends the pass; no further slice is posted.
                if (pending.Count == 0)
                {
                    return;
                }

                try
                {
                    // Posting at Background priority lets input and rendering work run between
                    // slices.
                    window.Dispatcher.BeginInvoke(processSlice, DispatcherPriority.Background);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Theme palette continuation scheduling failed.", ex);
                }
            };

            try
            {
                // Even the first slice is posted rather than run inline, so the caller returns
                // before any recoloring happens.
                window.Dispatcher.BeginInvoke(processSlice, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Theme palette scheduling failed.", ex);
            }
        }

        /// <summary>
        /// Chooses which brush properties to touch from the element's runtime type. The checks are
        /// independent ifs, so an element matching several types, such as a TextBox being both a
        /// Control and a TextBoxBase, gets every matching set.
        /// </summary>
        private static void ApplyThemePaletteToDependencyObject(
            DependencyObject element,
            bool cannabisTheme,
            bool localOnly)
        {
            if (element == null)
            {
                return;
            }

            if (element is Control)
            {
                ApplyThemeBrushProperty(element, Control.ForegroundProperty, cannabisTheme, localOnly);
                ApplyThemeBrushProperty(element, Control.BackgroundProperty, cannabisTheme, localOnly);
                ApplyThemeBrushProperty(element, Control.BorderBrushProperty, cannabisTheme, localOnly);
            }

            if (element is TextBlock)
            {
                ApplyThemeBrushProperty(element, TextBlock.ForegroundProperty, cannabisTheme, localOnly);
                ApplyThemeBrushProperty(element, TextBlock.BackgroundProperty, cannabisTheme, localOnly);
            }

            if (element is Border)
            {
                ApplyThemeBrushProperty(element, Border.BackgroundProperty, cannabisTheme, localOnly);
                ApplyThemeBrushProperty(element, Border.BorderBrushProperty, cannabisTheme, localOnly);
            }

            if (element is Panel)
            {
                ApplyThemeBrushProperty(element, Panel.BackgroundProperty, cannabisTheme, localOnly);
            }

            if (element is Shape)
            {
                ApplyThemeBrushProperty(element, Shape.FillProperty, cannabisTheme, localOnly);
                ApplyThemeBrushProperty(element, Shape.StrokeProperty, cannabisTheme, localOnly);
            }

            if (element is TextBoxBase)
            {
                ApplyThemeBrushProperty(element, TextBoxBase.SelectionBrushProperty, cannabisTheme, localOnly);
                ApplyThemeBrushProperty(element, TextBoxBase.CaretBrushProperty, cannabisTheme, localOnly);
            }

            // Input controls other than the main chat box get dynamic resource references to the
            // Rcz keys whatever the flag. This runs after the brush remaps above, so the
            // references win; on later remap passes ReadLocalValue returns the reference
            // expression and ApplyThemeBrushProperty leaves these properties alone.
            if (element is TextBox textBox && !IsMainChatTextBox(textBox))
            {
                textBox.SetResourceReference(Control.BackgroundProperty, "RczInputSurface");
                textBox.SetResourceReference(Control.ForegroundProperty, "RczTextPrimary");
                textBox.SetResourceReference(Control.BorderBrushProperty, "RczInputBorder");
                textBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "RczInputCaret");
                textBox.SetResourceReference(TextBoxBase.SelectionBrushProperty, "RczInputSelection");
            }

            if (element is PasswordBox passwordBox)
            {
                passwordBox.SetResourceReference(Control.BackgroundProperty, "RczInputSurface");
                passwordBox.SetResourceReference(Control.ForegroundProperty, "RczTextPrimary");
                passwordBox.SetResourceReference(Control.BorderBrushProperty, "RczInputBorder");
                passwordBox.SetResourceReference(PasswordBox.CaretBrushProperty, "RczInputCaret");
            }

            if (element is ComboBox comboBox)
            {
                comboBox.SetResourceReference(Control.BackgroundProperty, "RczInputSurface");
                comboBox.SetResourceReference(Control.ForegroundProperty, "RczTextPrimary");
                comboBox.SetResourceReference(Control.BorderBrushProperty, "RczInputBorder");
            }

            // Every UIElement is offered to the effect remap, which itself acts only on a local
            // DropShadowEffect.
            if (element is UIElement)
            {
                ApplyThemeEffectProperty((UIElement)element, cannabisTheme, localOnly);
            }
        }

        /// <summary>
        /// Remaps or restores one brush property. With the flag on it acts only when the local
        /// value is a plain Brush, so values from styles, inheritance, bindings or resource
        /// references are left as they are; the first call records that brush as the original. With
        /// the flag off it writes the recorded original back and drops the record, so a later remap
        /// starts afresh from the then-current brush.
        /// </summary>
        private static void ApplyThemeBrushProperty(
            DependencyObject element,
            DependencyProperty property,
            bool cannabisTheme,
            bool localOnly)
        {
            if (element == null || property == null)
            {
                return;
            }

            if (cannabisTheme)
            {
                object originalValue = element.ReadLocalValue(property);
                if (originalValue == DependencyProperty.UnsetValue)
                {
                    return;
                }

                if (IsResourceReferenceExpression(originalValue))
                {
                    return;
                }

                if (!(originalValue is Brush))
                {
                    return;
                }
            }

            if (!cannabisTheme)
            {
                ThemePaletteOriginalState state;
                if (themePaletteOriginalValues.TryGetValue(element, out state) && state.Values.ContainsKey(property))
                {
                    object originalValue = state.Values[property];
                    if (originalValue == DependencyProperty.UnsetValue)
                    {
                        element.ClearValue(property);
                    }
                    else
                    {
                        element.SetValue(property, originalValue);
                    }

                    state.Values.Remove(property);
                }

                return;
            }

            object currentValue = element.ReadLocalValue(property);
            if (IsResourceReferenceExpression(currentValue))
            {
                return;
            }

            ThemePaletteOriginalState originalState = themePaletteOriginalValues.GetValue(element, ignored => new ThemePaletteOriginalState());
            object sourceValue = currentValue;
            // Reusing the stored original keeps remaps from stacking: a white brush remapped to
            // the accent on pass one reads as accent on pass two, yet white, not accent, is what
            // gets remapped again.
            if (originalState.Values.ContainsKey(property))
            {
                sourceValue = originalState.Values[property];
            }
            else
            {
                originalState.Values[property] = currentValue;
            }

            Brush sourceBrush = sourceValue as Brush;
            if (sourceBrush == null)
            {
                return;
            }

            Brush remappedBrush = CreateActiveCompatibilityThemeBrush(sourceBrush);
            // When the remap gives no visible change, the original brush is written back, which
            // also undoes an earlier remap if the now-active rule set leaves this color alone.
            if (remappedBrush == null || BrushesAreVisuallyEquivalent(sourceBrush, remappedBrush))
            {
                element.SetValue(property, sourceBrush);
                return;
            }

            element.SetValue(property, remappedBrush);
        }

        /// <summary>
        /// Same record-and-remap scheme as ApplyThemeBrushProperty, applied to UIElement.Effect.
        /// Only a local DropShadowEffect is touched; its color is remapped on a copy, and the copy
        /// is assigned even when the color comes back unchanged.
        /// </summary>
        private static void ApplyThemeEffectProperty(
            UIElement element,
            bool cannabisTheme,
            bool localOnly)
        {
            if (element == null)
            {
                return;
            }

            DependencyProperty property = UIElement.EffectProperty;
            if (cannabisTheme)
            {
                object originalValue = element.ReadLocalValue(property);
                if (!(originalValue is DropShadowEffect))
                {
                    return;
                }
            }

            if (!cannabisTheme)
            {
                ThemePaletteOriginalState state;
                if (themePaletteOriginalValues.TryGetValue(element, out state) && state.Values.ContainsKey(property))
                {
                    object originalValue = state.Values[property];
                    if (originalValue == DependencyProperty.UnsetValue)
                    {
                        element.ClearValue(property);
                    }
                    else
                    {
                        element.SetValue(property, originalValue);
                    }

                    state.Values.Remove(property);
                }

                return;
            }

            object currentValue = element.ReadLocalValue(property);
            if (IsResourceReferenceExpression(currentValue))
            {
                return;
            }

            ThemePaletteOriginalState originalState = themePaletteOriginalValues.GetValue(element, ignored => new ThemePaletteOriginalState());
            object sourceValue = currentValue;
            if (originalState.Values.ContainsKey(property))
            {
                sourceValue = originalState.Values[property];
            }
            else
            {
                originalState.Values[property] = currentValue;
            }

            DropShadowEffect sourceEffect = sourceValue as DropShadowEffect;
            if (sourceEffect == null)
            {
                return;
            }

            Color remappedColor = RemapColorForActiveCompatibilityTheme(sourceEffect.Color);
            // CloneCurrentValue gives a separate object, so the recorded original effect is never
            // modified and stays available for restore and for later remaps.
            DropShadowEffect clonedEffect = sourceEffect.CloneCurrentValue();
            clonedEffect.Color = remappedColor;
            element.Effect = clonedEffect;
        }

        /// <summary>
        /// Matches values whose type name contains ResourceReferenceExpression or
        /// BindingExpression, the latter also catching names such as MultiBindingExpression, so
        /// dynamic resources and bindings are never replaced with fixed brushes. Null and
        /// UnsetValue return false.
        /// </summary>
        private static bool IsResourceReferenceExpression(object value)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return false;
            }

            string typeName = value.GetType().FullName ?? value.GetType().Name ?? string.Empty;
            return typeName.IndexOf("ResourceReferenceExpression", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   typeName.IndexOf("BindingExpression", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds a recolored brush, returning the same instance whenever nothing changes so
        /// BrushesAreVisuallyEquivalent can detect that by reference. Solid brushes become a new
        /// brush carrying only the remapped color and the original opacity; linear and radial
        /// gradients are cloned and each stop remapped; any other brush type comes back unchanged.
        /// </summary>
        private static Brush CreateActiveCompatibilityThemeBrush(Brush source)
        {
            SolidColorBrush solid = source as SolidColorBrush;
            if (solid != null)
            {
                Color remappedColor = RemapColorForActiveCompatibilityTheme(solid.Color);
                if (remappedColor == solid.Color)
                {
                    return source;
                }

                SolidColorBrush copy = new SolidColorBrush(remappedColor);
                copy.Opacity = solid.Opacity;
                return copy;
            }

            LinearGradientBrush linear = source as LinearGradientBrush;
            if (linear != null)
            {
                // The clone is a separate copy, so editing its stops leaves the source brush,
                // which is the recorded original, untouched.
                LinearGradientBrush copy = linear.CloneCurrentValue();
                bool changed = false;
                for (int index = 0; index < copy.GradientStops.Count; index++)
                {
                    GradientStop stop = copy.GradientStops[index];
                    Color remappedColor = RemapColorForActiveCompatibilityTheme(stop.Color);
                    if (remappedColor != stop.Color)
                    {
                        stop.Color = remappedColor;
                        changed = true;
                    }
                }

                return changed ? copy : source;
            }

            RadialGradientBrush radial = source as RadialGradientBrush;
            if (radial != null)
            {
                RadialGradientBrush copy = radial.CloneCurrentValue();
                bool changed = false;
                for (int index = 0; index < copy.GradientStops.Count; index++)
                {
                    GradientStop stop = copy.GradientStops[index];
                    Color remappedColor = RemapColorForActiveCompatibilityTheme(stop.Color);
                    if (remappedColor != stop.Color)
                    {
                        stop.Color = remappedColor;
                        changed = true;
                    }
                }

                return changed ? copy : source;
            }

            return source;
        }

        /// <summary>
        /// Brushes count as equal when they are the same object, or both solid with equal colors
        /// and opacities within 0.0001; two distinct gradient brushes always count as different.
        /// </summary>
        private static bool BrushesAreVisuallyEquivalent(Brush first, Brush second)
        {
            if (ReferenceEquals(first, second)) return true;
            SolidColorBrush firstSolid = first as SolidColorBrush;
            SolidColorBrush secondSolid = second as SolidColorBrush;
            return firstSolid != null && secondSolid != null && firstSolid.Color == secondSolid.Color && Math.Abs(firstSolid.Opacity - secondSolid.Opacity) < 0.0001;
        }

        /// <summary>
        /// Keeps the source alpha so remapped colors stay as transparent as before: a white at A =
        /// 128 mapped to TextPrimary keeps A = 128.
        /// </summary>
        private static Color ColorWithSourceAlpha(Color target, byte alpha)
        {
            return Color.FromArgb(alpha, target.R, target.G, target.B);
        }

        /// <summary>
        /// Fallback for skins without their own rule set, working on 0–255 integer channels. Strong
        /// ruby, orange and cyan colors are kept; near-white greys go to TextPrimary, then purples
        /// to AccentSecondary, blues to the UI accent, dark slightly tinted neutrals to
        /// InputFallbackColor and mid blue-greys to TextSecondary. The tests overlap, so the first
        /// match wins; fully transparent colors or a null skin return the input.
        /// </summary>
        private static Color RemapColorForCurrentSkinSemanticPalette(Color color)
        {
            RczSkinDefinition skin = CurrentSkin;
            if (skin == null || color.A == 0)
            {
                return color;
            }

            int red = color.R;
            int green = color.G;
            int blue = color.B;
            int max = Math.Max(red, Math.Max(green, blue));
            int min = Math.Min(red, Math.Min(green, blue));

            bool isRuby = red >= 170 && red >= green + 45 && red >= blue + 30;
            bool isOrange = red >= 185 && green >= 115 && blue <= 115;
            bool isCyan = green >= 145 && green >= red + 55 && green >= blue + 35;
            if (isRuby || isOrange || isCyan)
            {
                return color;
            }

            // Example: (240,240,240) fails the ruby, orange and cyan tests (orange needs blue ≤
            // 115); then min 240 ≥ 205 and spread 0 ≤ 50, so it becomes TextPrimary.
            if (min >= 205 && max - min <= 50)
            {
                return ColorWithSourceAlpha(skin.TextPrimary, color.A);
            }

            // Example: (100,60,160) has red 100 ≥ 90, blue 160 ≥ 115 and 60 + 28 = 88 <
            // min(100,160) = 100, so it maps to AccentSecondary.
            bool isPurple = (red >= 90 && blue >= 115 && green + 28 < Math.Min(red, blue)) ||
                            (red >= 165 && blue >= 100 && green <= 135);
            if (isPurple)
            {
                return ColorWithSourceAlpha(skin.AccentSecondary, color.A);
            }

            // Example: (40,120,220) has blue 220 ≥ 115, green 120 ≥ 95 and 40 + 28 = 68 < (120 +
            // 220) / 2 = 170, so it takes the UI accent.
            bool isBlue = blue >= 115 && ((green >= 95 && red + 28 < (green + blue) / 2) || blue >= red + 55);
            if (isBlue)
            {
                return ColorWithSourceAlpha(CurrentUiAccentColor, color.A);
            }

            // Example: (50,40,60) has max 60 ≤ 110, no warm bias (50 < 40 + 20), no green bias and
            // spread 20 ≥ 8, so it becomes InputFallbackColor; pure greys, with a spread under 8,
            // are kept.
            if (max <= 110)
            {
                bool hasWarmBias = red >= green + 20 && red >= blue + 12;
                bool hasGreenOrBlueBias = green >= red + 22 && green >= blue + 18;
                bool hasColor = max - min >= 8;
                if (hasColor && !hasWarmBias && !hasGreenOrBlueBias)
                {
                    return ColorWithSourceAlpha(skin.InputFallbackColor, color.A);
                }
            }

            // Example: (100,115,120) is not blue (100 + 28 = 128 is not below 117, and 120 < 155)
            // and has max 120 above 110; since 120 ≥ 112 and 115 ≥ 106, it maps to TextSecondary.
            if (max >= 100 && blue >= red + 12 && green >= red + 6)
            {
                return ColorWithSourceAlpha(skin.TextSecondary, color.A);
            }

            return color;
        }

        /// <summary>
        /// Dispatches to one rule set by the current skin; the checks run in this order, the first
        /// match wins, and the semantic palette is the fallback.
        /// </summary>
        private static Color RemapColorForActiveCompatibilityTheme(Color color)
        {
            if (IsSilverBulletThemeActive())
            {
                return RemapColorForSilverBulletTheme(color);
            }

            if (IsSunsetThemeActive())
            {
                return RemapColorForSunsetTheme(color);
            }

            if (IsImperialLuxeThemeActive())
            {
                return RemapColorForImperialLuxeTheme(color);
            }

            if (IsNeonCathedralThemeActive())
            {
                return RemapColorForNeonCathedralTheme(color);
            }

            if (IsEventHorizonThemeActive())
            {
                return RemapColorForEventHorizonTheme(color);
            }

            if (IsReaperAscendantThemeActive())
            {
                return RemapColorForReaperAscendantTheme(color);
            }

            if (IsSunshineThemeActive())
            {
                return RemapColorForSunshineTheme(color);
            }

            if (IsCarbonFibreThemeActive() || IsMidnightThemeActive())
            {
                return RemapColorForMidnightTheme(color);
            }

            if (IsCannabisHeavenThemeActive())
            {
                return RemapColorForCannabisTheme(color);
            }

            return RemapColorForCurrentSkinSemanticPalette(color);
        }

        /// <summary>
        /// Converts to HSV (hue in degrees, saturation and value 0–1) and leaves near-black colors
        /// (value under 0.10) and near-greys (spread under 0.025) alone. Saturated hues 155–300
        /// become a near-grey at hue 215 unless bright and saturated, which take the UI accent;
        /// pinks 300–345 do the same with AccentSecondary. Other hues are kept, and the source
        /// alpha is passed to every result.
        /// </summary>
        private static Color RemapColorForSilverBulletTheme(Color color)
        {
            if (color.A == 0)
            {
                return color;
            }

            double redComponent = color.R / 255d;
            double greenComponent = color.G / 255d;
            double blueComponent = color.B / 255d;

            double max = Math.Max(redComponent, Math.Max(greenComponent, blueComponent));
            double min = Math.Min(redComponent, Math.Min(greenComponent, blueComponent));
            double delta = max - min;

            if (max < 0.10 || delta < 0.025)
            {
                return color;
            }

            double hue;
            if (Math.Abs(max - redComponent) < 0.0001)
            {
                // C#'s % keeps the sign, so red-dominant colors with blue above green give a
                // negative hue that is wrapped below: (200,50,100) gives (0.196 − 0.392) / 0.588 ≈
                // −0.333, hue −20, then 340.
                hue = 60.0 * (((greenComponent - blueComponent) / delta) % 6.0);
            }
            else if (Math.Abs(max - greenComponent) < 0.0001)
            {
                hue = 60.0 * (((blueComponent - redComponent) / delta) + 2.0);
            }
            else
            {
                hue = 60.0 * (((redComponent - greenComponent) / delta) + 4.0);
            }

            if (hue < 0)
            {
                hue += 360.0;
            }

            double saturation = max <= 0 ? 0 : delta / max;

            bool isSilverBlueSurface = hue >= 155.0 && hue <= 300.0 && saturation >= 0.08;
            bool isPinkAccent = hue > 300.0 && hue <= 345.0 && saturation >= 0.12;

            if (isSilverBlueSurface)
            {
                // Example: (60,120,200) has value 0.784, hue ≈ 214 and saturation ≈ 0.70, so it
                // takes the UI accent; (40,60,90) has hue ≈ 216 but value 0.353 < 0.68, so it
                // becomes HSV(215, 0.055, 0.353).
                if (max >= 0.68 && saturation >= 0.28)
                {
                    return Color.FromArgb(color.A, CurrentUiAccentColor.R, CurrentUiAccentColor.G, CurrentUiAccentColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    215.0,
                    0.055,
                    Math.Min(0.82, Math.Max(0.16, max)));
            }

            if (isPinkAccent)
            {
                if (max >= 0.68)
                {
                    return Color.FromArgb(color.A, CurrentAccentSecondaryColor.R, CurrentAccentSecondaryColor.G, CurrentAccentSecondaryColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    215.0,
                    0.045,
                    Math.Min(0.70, Math.Max(0.15, max)));
            }

            return color;
        }


        /// <summary>
        /// Same classifier and thresholds as the silver rule set, but non-accent blues and pinks
        /// drop to an almost colorless hue 220 (saturation 0.025 and 0.020) with value clamped to
        /// 0.12–0.72 and 0.12–0.58, so those surfaces become near-neutral greys.
        /// </summary>
        private static Color RemapColorForMidnightTheme(Color color)
        {
            if (color.A == 0)
            {
                return color;
            }

            double redComponent = color.R / 255d;
            double greenComponent = color.G / 255d;
            double blueComponent = color.B / 255d;

            double max = Math.Max(redComponent, Math.Max(greenComponent, blueComponent));
            double min = Math.Min(redComponent, Math.Min(greenComponent, blueComponent));
            double delta = max - min;

            if (max < 0.10 || delta < 0.025)
            {
                return color;
            }

            double hue;
            if (Math.Abs(max - redComponent) < 0.0001)
            {
                hue = 60.0 * (((greenComponent - blueComponent) / delta) % 6.0);
            }
            else if (Math.Abs(max - greenComponent) < 0.0001)
            {
                hue = 60.0 * (((blueComponent - redComponent) / delta) + 2.0);
            }
            else
            {
                hue = 60.0 * (((redComponent - greenComponent) / delta) + 4.0);
            }

            if (hue < 0)
            {
                hue += 360.0;
            }

            double saturation = max <= 0 ? 0 : delta / max;

            bool isBlueSurface = hue >= 155.0 && hue <= 300.0 && saturation >= 0.08;
            bool isPinkAccent = hue > 300.0 && hue <= 345.0 && saturation >= 0.12;

            if (isBlueSurface)
            {
                if (max >= 0.68 && saturation >= 0.28)
                {
                    return Color.FromArgb(color.A, CurrentUiAccentColor.R, CurrentUiAccentColor.G, CurrentUiAccentColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    220.0,
                    0.025,
                    Math.Min(0.72, Math.Max(0.12, max)));
            }

            if (isPinkAccent)
            {
                if (max >= 0.68)
                {
                    return Color.FromArgb(color.A, CurrentAccentSecondaryColor.R, CurrentAccentSecondaryColor.G, CurrentAccentSecondaryColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    220.0,
                    0.020,
                    Math.Min(0.58, Math.Max(0.12, max)));
            }

            return color;
        }

        /// <summary>
        /// Same classifier with looser accent thresholds (value ≥ 0.64, saturation ≥ 0.24). Blues
        /// that miss them move to hue 49 with saturation raised by 0.10 and clamped to 0.28–0.72,
        /// pinks to hue 39 raised by 0.08 and clamped to 0.30–0.76; a blue of saturation 0.10
        /// becomes 0.28, one of 0.50 becomes 0.60.
        /// </summary>
        private static Color RemapColorForSunshineTheme(Color color)
        {
            if (color.A == 0)
            {
                return color;
            }

            double redComponent = color.R / 255d;
            double greenComponent = color.G / 255d;
            double blueComponent = color.B / 255d;

            double max = Math.Max(redComponent, Math.Max(greenComponent, blueComponent));
            double min = Math.Min(redComponent, Math.Min(greenComponent, blueComponent));
            double delta = max - min;

            if (max < 0.10 || delta < 0.025)
            {
                return color;
            }

            double hue;
            if (Math.Abs(max - redComponent) < 0.0001)
            {
                hue = 60.0 * (((greenComponent - blueComponent) / delta) % 6.0);
            }
            else if (Math.Abs(max - greenComponent) < 0.0001)
            {
                hue = 60.0 * (((blueComponent - redComponent) / delta) + 2.0);
            }
            else
            {
                hue = 60.0 * (((redComponent - greenComponent) / delta) + 4.0);
            }

            if (hue < 0)
            {
                hue += 360.0;
            }

            double saturation = max <= 0 ? 0 : delta / max;

            bool isBlueSurface = hue >= 155.0 && hue <= 300.0 && saturation >= 0.08;
            bool isPinkAccent = hue > 300.0 && hue <= 345.0 && saturation >= 0.12;

            if (isBlueSurface)
            {
                if (max >= 0.64 && saturation >= 0.24)
                {
                    return Color.FromArgb(color.A, CurrentUiAccentColor.R, CurrentUiAccentColor.G, CurrentUiAccentColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    49.0,
                    Math.Min(0.72, Math.Max(0.28, saturation + 0.10)),
                    Math.Min(0.92, Math.Max(0.18, max)));
            }

            if (isPinkAccent)
            {
                if (max >= 0.64)
                {
                    return Color.FromArgb(color.A, CurrentAccentSecondaryColor.R, CurrentAccentSecondaryColor.G, CurrentAccentSecondaryColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    39.0,
                    Math.Min(0.76, Math.Max(0.30, saturation + 0.08)),
                    Math.Min(0.82, Math.Max(0.16, max)));
            }

            return color;
        }


        /// <summary>
        /// Skips only near-greys (spread under 0.018), so dark colors are classified too. Tests run
        /// in a fixed order and the first hit wins: dark tinted surfaces, light greyish chrome in
        /// hues 105–235, other colors in that hue band, pinks 235–345, then golds 28–82.
        /// </summary>
        private static Color RemapColorForNeonCathedralTheme(Color color)
        {
            if (color.A == 0)
            {
                return color;
            }

            double redComponent = color.R / 255d;
            double greenComponent = color.G / 255d;
            double blueComponent = color.B / 255d;

            double max = Math.Max(redComponent, Math.Max(greenComponent, blueComponent));
            double min = Math.Min(redComponent, Math.Min(greenComponent, blueComponent));
            double delta = max - min;

            if (delta < 0.018)
            {
                return color;
            }

            double hue;
            if (Math.Abs(max - redComponent) < 0.0001)
            {
                hue = 60.0 * (((greenComponent - blueComponent) / delta) % 6.0);
            }
            else if (Math.Abs(max - greenComponent) < 0.0001)
            {
                hue = 60.0 * (((blueComponent - redComponent) / delta) + 2.0);
            }
            else
            {
                hue = 60.0 * (((redComponent - greenComponent) / delta) + 4.0);
            }

            if (hue < 0)
            {
                hue += 360.0;
            }

            double saturation = max <= 0 ? 0 : delta / max;

            bool isDarkSurface = max < 0.36 && saturation >= 0.07;
            // Light grey chrome shares the 105–235 hue band with blue chrome and is tested first,
            // so bright low-saturation colors there go to TextSecondary before the blue rule sees
            // them; without a current skin a fixed fallback color is used.
            bool isLightGreyChrome = hue >= 105.0 && hue <= 235.0 && max >= 0.54 && saturation >= 0.06 && saturation < 0.34;
            bool isBlueChrome = hue >= 105.0 && hue <= 235.0 && saturation >= 0.08;
            bool isPinkAccent = hue > 235.0 && hue <= 345.0 && saturation >= 0.08;
            bool isGoldChrome = hue >= 28.0 && hue <= 82.0 && saturation >= 0.10;

            // Example: value 0.20 and saturation 0.50 give darkValue 0.018 + 0.20 × 0.46 = 0.110
            // and darkSaturation 0.50 × 0.62 = 0.31, both inside their clamps, so the result is
            // HSV(304, 0.31, 0.110).
            if (isDarkSurface)
            {
                double darkValue = Math.Min(0.19, Math.Max(0.025, 0.018 + max * 0.46));
                double darkSaturation = Math.Min(0.58, Math.Max(0.28, saturation * 0.62));
                return ColorFromHsv(
                    color.A,
                    304.0,
                    darkSaturation,
                    darkValue);
            }

            if (isLightGreyChrome)
            {
                RczSkinDefinition skin = CurrentSkin;
                Color textSecondary = skin != null ? skin.TextSecondary : Color.FromRgb(200, 187, 203);
                return Color.FromArgb(
                    color.A,
                    textSecondary.R,
                    textSecondary.G,
                    textSecondary.B);
            }

            // Bright saturated colors in this band (value ≥ 0.50, saturation ≥ 0.20) take the UI
            // accent; the rest move to hue 43 with saturation raised by 0.06.
            if (isBlueChrome)
            {
                if (max >= 0.50 && saturation >= 0.20)
                {
                    return Color.FromArgb(
                        color.A,
                        CurrentUiAccentColor.R,
                        CurrentUiAccentColor.G,
                        CurrentUiAccentColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    43.0,
                    Math.Min(0.70, Math.Max(0.24, saturation + 0.06)),
                    Math.Min(0.86, Math.Max(0.14, max)));
            }

            if (isPinkAccent)
            {
                if (max >= 0.48 && saturation >= 0.18)
                {
                    return Color.FromArgb(
                        color.A,
                        CurrentAccentSecondaryColor.R,
                        CurrentAccentSecondaryColor.G,
                        CurrentAccentSecondaryColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    326.0,
                    Math.Min(0.72, Math.Max(0.22, saturation + 0.06)),
                    Math.Min(0.86, Math.Max(0.14, max)));
            }

            // Bright golds (value ≥ 0.42) are replaced by the fixed color held in palePink; dimmer
            // ones keep their saturation, clamped to 0.20–0.68, at hue 43.
            if (isGoldChrome)
            {
                Color palePink = Color.FromRgb(255, 209, 102);
                if (max >= 0.42)
                {
                    return Color.FromArgb(
                        color.A,
                        palePink.R,
                        palePink.G,
                        palePink.B);
                }

                return ColorFromHsv(
                    color.A,
                    43.0,
                    Math.Min(0.68, Math.Max(0.20, saturation)),
                    Math.Min(0.80, Math.Max(0.14, max)));
            }

            return color;
        }


        /// <summary>
        /// Same HSV classifier, skipping only near-greys, with tests in the order dark surface,
        /// light grey chrome, metallic blue, purple accent, warm accent. Metallic blue spans hues
        /// 90–310 but comes after light grey chrome (105–245), so only colors that miss the chrome
        /// test reach it.
        /// </summary>
        private static Color RemapColorForReaperAscendantTheme(Color color)
        {
            if (color.A == 0)
            {
                return color;
            }

            double redComponent = color.R / 255d;
            double greenComponent = color.G / 255d;
            double blueComponent = color.B / 255d;

            double max = Math.Max(redComponent, Math.Max(greenComponent, blueComponent));
            double min = Math.Min(redComponent, Math.Min(greenComponent, blueComponent));
            double delta = max - min;

            if (delta < 0.018)
            {
                return color;
            }

            double hue;
            if (Math.Abs(max - redComponent) < 0.0001)
            {
                hue = 60.0 * (((greenComponent - blueComponent) / delta) % 6.0);
            }
            else if (Math.Abs(max - greenComponent) < 0.0001)
            {
                hue = 60.0 * (((blueComponent - redComponent) / delta) + 2.0);
            }
            else
            {
                hue = 60.0 * (((redComponent - greenComponent) / delta) + 4.0);
            }

            if (hue < 0)
            {
                hue += 360.0;
            }

            double saturation = max <= 0 ? 0 : delta / max;

            bool isDarkSurface = max < 0.34 && saturation >= 0.07;
            bool isMetallicBlue = hue >= 90.0 && hue <= 310.0 && saturation >= 0.08;
            bool isLightGreyChrome = hue >= 105.0 && hue <= 245.0 && max >= 0.54 && saturation >= 0.05 && saturation < 0.34;
            bool isPurpleAccent = hue > 310.0 && hue <= 345.0 && saturation >= 0.10;
            bool isWarmAccent = hue >= 24.0 && hue <= 82.0 && saturation >= 0.10;

            // Example: value 0.30 and saturation 0.40 give saturation 0.40 × 0.20 = 0.08 and value
            // 0.020 + 0.30 × 0.42 = 0.146, so the result is HSV(215, 0.08, 0.146).
            if (isDarkSurface)
            {
                return ColorFromHsv(
                    color.A,
                    215.0,
                    Math.Min(0.16, Math.Max(0.035, saturation * 0.20)),
                    Math.Min(0.17, Math.Max(0.025, 0.020 + max * 0.42)));
            }

            if (isLightGreyChrome)
            {
                RczSkinDefinition skin = CurrentSkin;
                Color textSecondary = skin != null ? skin.TextSecondary : Color.FromRgb(170, 178, 184);
                return Color.FromArgb(
                    color.A,
                    textSecondary.R,
                    textSecondary.G,
                    textSecondary.B);
            }

            if (isMetallicBlue)
            {
                if (max >= 0.48 && saturation >= 0.18)
                {
                    return Color.FromArgb(
                        color.A,
                        CurrentUiAccentColor.R,
                        CurrentUiAccentColor.G,
                        CurrentUiAccentColor.B);
                }

                return ColorFromHsv(
                    color.A,
                    210.0,
                    0.070,
                    Math.Min(0.76, Math.Max(0.14, max)));
            }

            // Purples in 310–345 always take AccentSecondary, with no brightness or saturation
            // threshold.
            if (isPurpleAccent)
            {
                return Color.FromArgb(
                    color.A,
                    CurrentAccentSecondaryColor.R,
                    CurrentAccentSecondaryColor.G,
                    CurrentAccentSecondaryColor.B);
            }

            // Bright warm colors (value ≥ 0.42) become the fixed warmIvory color; dimmer ones
            // become a low-saturation hue 38 with value clamped to 0.14–0.72.
            if (isWarmAccent)
            {
                Color warmIvory = Color.FromRgb(244, 235, 221);
                if (max >= 0.42)
                {
                    return Color.FromArgb(
                        color.A,
                        warmIvory.R,
                        warmIvory.G,
                        warmIvory.B);
                }

                return ColorFromHsv(
                    color.A,
                    38.0,
                    0.120,
                    Math.Min(0.72, Math.Max(0.14, max)));
            }

            return color;
        }
    }
}

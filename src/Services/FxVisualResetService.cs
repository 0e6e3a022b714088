/*
 * Strips running animations from the main window's visual tree so animated opacity, size, brushes,
 * drop shadows and render transforms fall back to their non-animated values. ResetWindow clears
 * the window's own opacity animation, then ResetElement walks every visual descendant depth-first
 * and clears animations by element type. Frozen effects and transforms are replaced by editable
 * copies first. Errors are logged at window level and swallowed per element, so the walk goes on
 * past a failing element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ObneBex.Services
{
    internal static class FxVisualResetService
    {
        /// <summary>
        /// Only Application.Current.MainWindow is visited; other open windows are not reset, and
        /// nothing happens without a running Application.
        /// </summary>
        public static void ResetAllOpenWindows()
        {
            if (Application.Current == null)
            {
                return;
            }

            var mainWindow = Application.Current.MainWindow;
            if (mainWindow != null)
            {
                ResetWindow(mainWindow);
            }
        }

        public static void ResetWindow(Window window)
        {
            if (window == null)
            {
                return;
            }

            try
            {
                window.BeginAnimation(UIElement.OpacityProperty, null);
                ResetElement(window);
            }
            catch (Exception ex)
            {
                AppLogger.Error("FxVisualResetService.ResetWindow failed.", ex);
            }
        }

        /// <summary>
        /// BeginAnimation with a null timeline removes the property's animations, so its base value
        /// shows again. An exception skips the remaining steps for this element only, and its
        /// children are still visited.
        /// </summary>
        private static void ResetElement(DependencyObject element)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                var ui = element as UIElement;
                if (ui != null)
                {
                    ui.BeginAnimation(UIElement.OpacityProperty, null);
                }
                var fe = element as FrameworkElement;
                if (fe != null)
                {
                    fe.BeginAnimation(FrameworkElement.WidthProperty, null);
                    fe.BeginAnimation(FrameworkElement.HeightProperty, null);
                }
                if (element is Border border)
                {
                    border.BeginAnimation(Border.BorderBrushProperty, null);
                    border.BeginAnimation(Border.BackgroundProperty, null);
                }
                if (element is Button button)
                {
                    button.BeginAnimation(Button.BackgroundProperty, null);
                    button.BeginAnimation(Button.BorderBrushProperty, null);
                    button.BeginAnimation(Button.ForegroundProperty, null);
                    // Any effect on a button is removed, not only drop shadows, so the drop-shadow
                    // step below finds nothing on buttons.
                    button.Effect = null;
                }
                ResetWritableDropShadow(ui);
                // Voice-meter fill rectangles keep their transforms.
                if (!IsProtectedVoiceMeterFill(fe))
                {
                    ResetWritableTransform(ui);
                }
            }
            catch (InvalidOperationException)
            {
                // Frozen resource (static brush) – cannot BeginAnimation; skip
            }
            catch (Exception)
            {
                // Defensive: never let FX reset crash the app
            }

            int count;
            // If the children cannot be counted, the walk stops below this element.
            try { count = VisualTreeHelper.GetChildrenCount(element); }
            catch { return; }
            for (int i = 0; i < count; i++)
            {
                DependencyObject child;
                try { child = VisualTreeHelper.GetChild(element, i); }
                catch { continue; }
                ResetElement(child);
            }
        }

        /// <summary>
        /// Case-insensitive match of Name against three fixed names, and an unnamed element never
        /// matches. Only the transform reset is skipped for these; their opacity and size
        /// animations are still cleared.
        /// </summary>
        private static bool IsProtectedVoiceMeterFill(FrameworkElement element)
        {
            if (element == null)
            {
                return false;
            }

            var name = element.Name ?? string.Empty;
            return string.Equals(name, "VoiceLevelFill", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "IncomingVoiceLevelFill", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "RuntimeMicMeterFill", StringComparison.OrdinalIgnoreCase);
        }

        private static void ResetWritableDropShadow(UIElement ui)
        {
            if (ui == null)
            {
                return;
            }

            var shadow = ui.Effect as DropShadowEffect;
            if (shadow == null)
            {
                return;
            }

            // A frozen effect cannot be animated, so a modifiable copy of its current values
            // replaces it on this element first; the element then no longer shares the original.
            if (shadow.IsFrozen)
            {
                shadow = shadow.CloneCurrentValue();
                ui.Effect = shadow;
            }

            shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
            shadow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            shadow.BeginAnimation(DropShadowEffect.ShadowDepthProperty, null);
            shadow.BeginAnimation(DropShadowEffect.ColorProperty, null);
        }

        private static void ResetWritableTransform(UIElement ui)
        {
            if (ui == null)
            {
                return;
            }

            var transform = ui.RenderTransform;
            if (transform == null)
            {
                return;
            }

            // A frozen transform is likewise swapped for an editable copy before its animations
            // are cleared.
            if (transform.IsFrozen)
            {
                transform = transform.CloneCurrentValue();
                ui.RenderTransform = transform;
            }

            ResetTransform(transform);
        }

        /// <summary>
        /// Translate and rotate transforms return to their base values, while a scale transform is
        /// also forced to 1 by 1, replacing any local scale. Groups are walked recursively, and
        /// other transform kinds are left as they are.
        /// </summary>
        private static void ResetTransform(Transform transform)
        {
            if (transform == null)
            {
                return;
            }

            if (transform is TranslateTransform translate)
            {
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                translate.BeginAnimation(TranslateTransform.YProperty, null);
                return;
            }

            if (transform is ScaleTransform scale)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                scale.ScaleX = 1;
                scale.ScaleY = 1;
                return;
            }

            if (transform is RotateTransform rotate)
            {
                rotate.BeginAnimation(RotateTransform.AngleProperty, null);
                return;
            }

            if (transform is TransformGroup group)
            {
                foreach (var child in group.Children)
                {
                    ResetTransform(child);
                }
            }
        }
    }
}

/*
 * Draws short-lived glow and glitter particles in a borderless, transparent, click-through window
 * laid over another window. Callers first place it with PositionOver, then feed pointer positions
 * to ClickBurst, TrailAt or ShowMagicBurst. Each of those adds MagicPiece records to a shared list
 * and shapes to the canvas, then starts a 33 ms DispatcherTimer. Every tick moves, slows, fades
 * and scales each piece and removes expired ones. Once the list is empty the timer stops and the
 * window hides, and ClearAndHide empties everything at once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ObneBex
{
    /// <summary>
    /// Фирменный overlay-слой свечения/блёсток над окном приложения.</summary>
    internal sealed class ProfessionalMagicOverlayWindow : Window
    {
        /// <summary>
        /// Holds every visible particle shape; the canvas clips to its own size, which PositionOver
        /// keeps equal to the target window's client size.
        /// </summary>
        private readonly Canvas overlayCanvas;
        /// <summary>
        /// Drives all particle motion; it is created stopped and is started only when particles are
        /// added.
        /// </summary>
        private readonly DispatcherTimer timer;
        private readonly Random random = new Random();
        /// <summary>
        /// Particles in insertion order, so index 0 is always the oldest; Timer_Tick relies on this
        /// when it trims the list to 90 pieces.
        /// </summary>
        private readonly List<MagicPiece> pieces = new List<MagicPiece>();

        /// <summary>
        /// Win32 index and extended-style bits applied to the native window in SourceInitialized.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// GetWindowLongPtr and SetWindowLongPtr are exported only by 64-bit user32, so 32-bit
        /// processes must use the GetWindowLong and SetWindowLong entry points instead.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLongPtr32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLong")]
        private static extern IntPtr SetWindowLongPtr32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// Picks the 64-bit or 32-bit export by pointer size, which is 8 bytes only in a 64-bit
        /// process.
        /// </summary>
        private static IntPtr GetWindowLongPtrSafe(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size == 8) return GetWindowLongPtr64(hWnd, nIndex);
            return GetWindowLongPtr32(hWnd, nIndex);
        }

        private static void SetWindowLongPtrSafe(IntPtr hWnd, int nIndex, IntPtr value)
        {
            if (IntPtr.Size == 8) SetWindowLongPtr64(hWnd, nIndex, value);
            else SetWindowLongPtr32(hWnd, nIndex, value);
        }

        /// <summary>
        /// The window is only ever an overlay: no chrome, no taskbar entry, no activation, no hit
        /// testing and no focus, so input and focus stay with the window underneath.
        /// </summary>
        public ProfessionalMagicOverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            // AllowsTransparency makes this a layered window with per-pixel alpha, which the
            // WS_EX_TRANSPARENT bit needs in order to pass mouse input through.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = false;
            ResizeMode = ResizeMode.NoResize;
            IsHitTestVisible = false;
            Focusable = false;
            FocusManager.SetIsFocusScope(this, false);

            overlayCanvas = new Canvas
            {
                Background = Brushes.Transparent,
                IsHitTestVisible = false,
                Focusable = false,
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                CacheMode = new BitmapCache()
            };
            Panel.SetZIndex(overlayCanvas, 32000);
            Content = overlayCanvas;

            // The native handle exists only from SourceInitialized onward, so the extended styles
            // are OR-ed in here; existing bits are kept and only the three flags are added.
            SourceInitialized += delegate
            {
                try
                {
                    IntPtr handle = new WindowInteropHelper(this).Handle;
                    IntPtr extendedStyle = GetWindowLongPtrSafe(handle, GWL_EXSTYLE);
                    // TRANSPARENT lets clicks fall through to the windows below, NOACTIVATE stops
                    // the overlay from taking activation, and TOOLWINDOW keeps it out of the
                    // Alt+Tab list.
                    long styleValue = extendedStyle.ToInt64() | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                    SetWindowLongPtrSafe(handle, GWL_EXSTYLE, new IntPtr(styleValue));
                }
                catch (Exception ex) { AppLogger.Error("ProfessionalMagicOverlayWindow failed.", ex); }
            };

            // Background priority keeps animation ticks behind input and rendering work on the
            // dispatcher; 33 ms gives roughly 30 ticks a second, so a Life of 12 lasts about 0.4
            // s.
            timer = new DispatcherTimer(DispatcherPriority.Background);
            timer.Interval = TimeSpan.FromMilliseconds(33);
            timer.Tick += Timer_Tick;
            Closed += ProfessionalMagicOverlayWindow_Closed;
        }

        /// <summary>
        /// Stops the timer and detaches both handlers so a closed window receives no further ticks.
        /// </summary>
        private void ProfessionalMagicOverlayWindow_Closed(object sender, EventArgs e)
        {
            timer.Stop();
            timer.Tick -= Timer_Tick;
            Closed -= ProfessionalMagicOverlayWindow_Closed;
        }

        /// <summary>
        /// Hides the overlay while the target is missing, hidden or minimized. Otherwise it makes
        /// the target the owner, which keeps an owned window above its owner, and copies the
        /// target's client position and size.
        /// </summary>
        public void PositionOver(Window target)
        {
            try
            {
                if (target == null || !target.IsVisible || target.WindowState == WindowState.Minimized)
                {
                    Hide();
                    return;
                }

                if (!ReferenceEquals(Owner, target)) Owner = target;
                // PointToScreen returns device pixels while Left and Top are in device-independent
                // units, so the point is mapped back through TransformFromDevice; at 150% scaling,
                // a screen point of (300, 150) becomes (200, 100).
                Point topLeft = target.PointToScreen(new Point(0, 0));
                PresentationSource source = PresentationSource.FromVisual(target);
                if (source != null && source.CompositionTarget != null)
                    topLeft = source.CompositionTarget.TransformFromDevice.Transform(topLeft);

                // Clamped to at least 1 so a target that has not been laid out yet, with an
                // ActualWidth of 0, never gives the overlay a zero size.
                double width = Math.Max(1, target.ActualWidth);
                double height = Math.Max(1, target.ActualHeight);
                Left = topLeft.X;
                Top = topLeft.Y;
                Width = width;
                Height = height;
                overlayCanvas.Width = width;
                overlayCanvas.Height = height;
                if (!IsVisible) Show();
            }
            catch (Exception ex) { AppLogger.Error("PositionOver failed.", ex); }
        }

        /// <summary>
        /// Next(0, 10) gives 0 to 9, so values 0 to 3 (40%) give the fixed pale tone, 4 to 7 (40%)
        /// the adapted light blue, and 8 to 9 (20%) the adapted deeper blue.
        /// </summary>
        private Color PickMagicColor()
        {
            int p = random.Next(0, 10);
            if (p <= 3) return Color.FromRgb(220, 230, 245);
            if (p <= 7) return RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255));
            return RczSkinManager.AdaptColor(Color.FromRgb(45, 110, 220));
        }

        /// <summary>
        /// The off-centre GradientOrigin places the bright accent core up and to the left, and the
        /// picked colour then fades to fully transparent at the rim.
        /// </summary>
        private RadialGradientBrush CreateGlowBrush(Color core)
        {
            RadialGradientBrush b = new RadialGradientBrush();
            b.GradientOrigin = new Point(0.36, 0.34);
            b.Center = new Point(0.5, 0.5);
            b.RadiusX = 0.76;
            b.RadiusY = 0.76;
            b.GradientStops.Add(new GradientStop(RczSkinManager.AccentPrimaryWithAlpha(255), 0.0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(230, core.R, core.G, core.B), 0.25));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(115, core.R, core.G, core.B), 0.62));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0, core.R, core.G, core.B), 1.0));
            return b;
        }

        /// <summary>
        /// The point is the orb's centre; half the size is subtracted because Canvas.Left and
        /// Canvas.Top position the top-left corner. Velocity is in pixels per tick and life is in
        /// ticks.
        /// </summary>
        private void AddGlowOrb(Point point, double size, double vx, double vy, double life)
        {
            try
            {
                Color color = PickMagicColor();
                Ellipse orb = new Ellipse();
                orb.Width = size;
                orb.Height = size;
                orb.IsHitTestVisible = false;
                orb.Opacity = 1.0;
                // The radial gradient fill also matters to Timer_Tick, which treats only Ellipses
                // whose Fill is Brushes.Transparent as rings.
                orb.Fill = CreateGlowBrush(color);
                orb.Effect = new DropShadowEffect { Color = color, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.55 };

                MagicPiece piece = new MagicPiece();
                piece.Shape = orb;
                piece.X = point.X - size * 0.5;
                piece.Y = point.Y - size * 0.5;
                piece.VX = vx;
                piece.VY = vy;
                piece.Life = life;
                piece.MaxLife = life;
                Canvas.SetLeft(orb, piece.X);
                Canvas.SetTop(orb, piece.Y);
                overlayCanvas.Children.Add(orb);
                pieces.Add(piece);
            }
            catch (Exception ex) { AppLogger.Error("AddGlowOrb failed.", ex); }
        }

        /// <summary>
        /// Angle is in radians and is used both for the direction of travel and, converted to
        /// degrees, for the bar's orientation, so the bar points the way it moves.
        /// </summary>
        private void AddSparkLine(Point point, double angle, double speed, double life)
        {
            try
            {
                Color color = PickMagicColor();
                Rectangle spark = new Rectangle();
                spark.Width = 22 + random.NextDouble() * 28;
                spark.Height = 2.6 + random.NextDouble() * 2.4;
                spark.RadiusX = 2;
                spark.RadiusY = 2;
                spark.IsHitTestVisible = false;
                spark.Opacity = 1.0;
                LinearGradientBrush sparkBrush = new LinearGradientBrush();
                sparkBrush.StartPoint = new Point(0, 0.5);
                sparkBrush.EndPoint = new Point(1, 0.5);
                sparkBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 0.0));
                sparkBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, color.R, color.G, color.B), 0.5));
                sparkBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1.0));
                spark.Fill = sparkBrush;
                spark.Effect = new DropShadowEffect { Color = color, BlurRadius = 9, ShadowDepth = 0, Opacity = 0.65 };
                RotateTransform rotate = new RotateTransform(angle * 180.0 / Math.PI);
                spark.RenderTransform = rotate;
                spark.RenderTransformOrigin = new Point(0.5, 0.5);

                MagicPiece piece = new MagicPiece();
                piece.Shape = spark;
                piece.X = point.X - spark.Width * 0.5;
                piece.Y = point.Y - spark.Height * 0.5;
                // Splits speed into per-tick components; an angle of 0 moves right and π/2 moves
                // down, because canvas Y grows downward.
                piece.VX = Math.Cos(angle) * speed;
                piece.VY = Math.Sin(angle) * speed;
                piece.Life = life;
                piece.MaxLife = life;
                // Spin is added to the rotation angle on each tick, here between -1 and +1 degrees
                // per tick.
                piece.Spin = random.NextDouble() * 2.0 - 1.0;
                piece.Rotate = rotate;
                Canvas.SetLeft(spark, piece.X);
                Canvas.SetTop(spark, piece.Y);
                overlayCanvas.Children.Add(spark);
                pieces.Add(piece);
            }
            catch (Exception ex) { AppLogger.Error("AddSparkLine failed.", ex); }
        }

        /// <summary>
        /// A fixed 12 by 12 ring centred on the point (hence the offset of 6) that stays still for
        /// 12 ticks while Timer_Tick expands and fades it.
        /// </summary>
        private void AddRing(Point point)
        {
            try
            {
                Color color = Color.FromRgb(220, 230, 245);
                Ellipse ring = new Ellipse();
                ring.Width = 12;
                ring.Height = 12;
                ring.IsHitTestVisible = false;
                ring.Opacity = 0.65;
                // The transparent fill is what marks this Ellipse as a ring for the
                // expanding-scale branch in Timer_Tick, so changing it also changes how the ring
                // animates.
                ring.Fill = Brushes.Transparent;
                ring.StrokeThickness = 1.5;
                LinearGradientBrush ringBrush = new LinearGradientBrush();
                ringBrush.StartPoint = new Point(0, 0);
                ringBrush.EndPoint = new Point(1, 1);
                ringBrush.GradientStops.Add(new GradientStop(Color.FromRgb(220, 230, 245), 0.0));
                ringBrush.GradientStops.Add(new GradientStop(RczSkinManager.AdaptColor(Color.FromRgb(120, 190, 255)), 0.55));
                ringBrush.GradientStops.Add(new GradientStop(RczSkinManager.AdaptColor(Color.FromRgb(45, 110, 220)), 1.0));
                ring.Stroke = ringBrush;
                ring.Effect = new DropShadowEffect { Color = color, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.85 };

                MagicPiece piece = new MagicPiece();
                piece.Shape = ring;
                piece.X = point.X - 6;
                piece.Y = point.Y - 6;
                piece.VX = 0;
                piece.VY = 0;
                piece.Life = 12;
                piece.MaxLife = 12;
                Canvas.SetLeft(ring, piece.X);
                Canvas.SetTop(ring, piece.Y);
                overlayCanvas.Children.Add(ring);
                pieces.Add(piece);
            }
            catch (Exception ex) { AppLogger.Error("AddRing failed.", ex); }
        }

        /// <summary>
        /// Builds a four-pointed star in a square Grid between 10 and 15 units wide. It starts at a
        /// random angle, drifts along the given angle and speed, and spins between -2.5 and +2.5
        /// degrees per tick.
        /// </summary>
        private void AddGlitterSparkle(Point point, double angle, double speed, double life)
        {
            try
            {
                Color color = PickMagicColor();
                Grid sparkle = new Grid();
                sparkle.Width = 10 + random.NextDouble() * 5;
                sparkle.Height = sparkle.Width;
                sparkle.IsHitTestVisible = false;
                sparkle.Opacity = 0.65;

                Polygon star = new Polygon();
                // Eight points alternate between the tips at the edge midpoints and inner corners
                // at 38% and 62% of the size, which gives the pinched star outline.
                star.Points = new PointCollection
                {
                    new Point(sparkle.Width * 0.5, 0),
                    new Point(sparkle.Width * 0.62, sparkle.Height * 0.38),
                    new Point(sparkle.Width, sparkle.Height * 0.5),
                    new Point(sparkle.Width * 0.62, sparkle.Height * 0.62),
                    new Point(sparkle.Width * 0.5, sparkle.Height),
                    new Point(sparkle.Width * 0.38, sparkle.Height * 0.62),
                    new Point(0, sparkle.Height * 0.5),
                    new Point(sparkle.Width * 0.38, sparkle.Height * 0.38)
                };
                LinearGradientBrush brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 1);
                brush.GradientStops.Add(new GradientStop(RczSkinManager.CurrentAccentPrimaryColor, 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(230, 238, 248), 0.22));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(245, color.R, color.G, color.B), 0.52));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(30, color.R, color.G, color.B), 0.82));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1.0));
                star.Fill = brush;
                sparkle.Children.Add(star);
                sparkle.Effect = new DropShadowEffect { Color = color, BlurRadius = 9, ShadowDepth = 0, Opacity = 0.82 };

                RotateTransform rotate = new RotateTransform(random.NextDouble() * 360.0);
                sparkle.RenderTransform = rotate;
                sparkle.RenderTransformOrigin = new Point(0.5, 0.5);

                MagicPiece piece = new MagicPiece();
                piece.Shape = sparkle;
                piece.X = point.X - sparkle.Width * 0.5;
                piece.Y = point.Y - sparkle.Height * 0.5;
                piece.VX = Math.Cos(angle) * speed;
                piece.VY = Math.Sin(angle) * speed;
                piece.Life = life;
                piece.MaxLife = life;
                piece.Spin = random.NextDouble() * 5.0 - 2.5;
                piece.Rotate = rotate;
                Canvas.SetLeft(sparkle, piece.X);
                Canvas.SetTop(sparkle, piece.Y);
                overlayCanvas.Children.Add(sparkle);
                pieces.Add(piece);
            }
            catch (Exception ex) { AppLogger.Error("AddGlitterSparkle failed.", ex); }
        }

        /// <summary>
        /// Starting only when disabled keeps an already-running timer from restarting its interval
        /// on every pointer event.
        /// </summary>
        private void EnsureAnimationTimerRunning()
        {
            if (!timer.IsEnabled) timer.Start();
        }

        /// <summary>
        /// One burst adds a ring, 18 evenly spread fast sparkles, a glow orb at i = 0, 6 and 12,
        /// and 5 slow sparkles, so 27 pieces in all; the 90-piece cap in Timer_Tick therefore holds
        /// about three overlapping bursts.
        /// </summary>
        public void ClickBurst(Point point)
        {
            try
            {
                if (!IsVisible) Show();
                EnsureAnimationTimerRunning();

                AddRing(point);
                for (int i = 0; i < 18; i++)
                {
                    // Spreads the 18 sparkles 20 degrees apart, with about ±0.175 rad of jitter so
                    // the ring of sparkles does not look regular.
                    double angle = Math.PI * 2 * i / 18.0 + (random.NextDouble() * 0.35 - 0.175);
                    double speed = 2.4 + random.NextDouble() * 4.2;
                    AddGlitterSparkle(point, angle, speed, 14 + random.NextDouble() * 8);

                    // The orbs move at 35% of the matching sparkle's speed, so they linger near
                    // the centre while the sparkles fly outward.
                    if (i % 6 == 0)
                        AddGlowOrb(new Point(point.X + random.NextDouble() * 8 - 4, point.Y + random.NextDouble() * 8 - 4),
                            5 + random.NextDouble() * 5, Math.Cos(angle) * speed * 0.35, Math.Sin(angle) * speed * 0.35,
                            12 + random.NextDouble() * 5);
                }
                for (int i = 0; i < 5; i++)
                {
                    double ua = random.NextDouble() * Math.PI * 2.0;
                    AddGlitterSparkle(new Point(point.X + random.NextDouble() * 10 - 5, point.Y + random.NextDouble() * 10 - 5),
                        ua, 0.8 + random.NextDouble() * 1.8, 16 + random.NextDouble() * 8);
                }
            }
            catch (Exception ex) { AppLogger.Error("ClickBurst failed.", ex); }
        }

        /// <summary>
        /// Emits one sparkle per call, plus a glow orb with a one-in-five chance, heading leftward:
        /// angle π ±0.45 rad at 0.45 to 1.35 px per tick.
        /// </summary>
        public void TrailAt(Point point)
        {
            try
            {
                if (!IsVisible) Show();
                EnsureAnimationTimerRunning();

                double angle = Math.PI + (random.NextDouble() * 0.9 - 0.45);
                double speed = 0.45 + random.NextDouble() * 0.9;
                AddGlitterSparkle(new Point(point.X + random.NextDouble() * 8 - 4, point.Y + random.NextDouble() * 8 - 4),
                    angle, speed, 10 + random.NextDouble() * 6);
                if (random.Next(0, 5) == 0)
                    AddGlowOrb(new Point(point.X + random.NextDouble() * 8 - 4, point.Y + random.NextDouble() * 8 - 4),
                        4 + random.NextDouble() * 4, Math.Cos(angle) * speed, Math.Sin(angle) * speed, 8 + random.NextDouble() * 5);
            }
            catch (Exception ex) { AppLogger.Error("TrailAt failed.", ex); }
        }

        /// <summary>
        /// Chooses between a full click burst and a single trail particle at the same point.
        /// </summary>
        public void ShowMagicBurst(Point point, bool burst)
        {
            try
            {
                if (burst) ClickBurst(point);
                else TrailAt(point);
            }
            catch (Exception ex) { AppLogger.Error("ShowMagicBurst failed.", ex); }
        }

        /// <summary>
        /// Drops every shape and record at once and stops the timer, so nothing remains to animate
        /// when the overlay is shown again.
        /// </summary>
        public void ClearAndHide()
        {
            try
            {
                overlayCanvas.Children.Clear();
                pieces.Clear();
                timer.Stop();
                Hide();
            }
            catch (Exception ex) { AppLogger.Error("ClearAndHide failed.", ex); }
        }

        /// <summary>
        /// Each tick first trims the list to 90 pieces, then advances, fades or removes every
        /// piece, and stops and hides once no pieces remain.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Removes from the front, the oldest pieces, until at most 90 remain, taking each
                // shape off the canvas along with its record.
                while (pieces.Count > 90)
                {
                    MagicPiece first = pieces[0];
                    if (first != null && first.Shape != null) overlayCanvas.Children.Remove(first.Shape);
                    pieces.RemoveAt(0);
                }

                // Walks backward so RemoveAt(i) does not shift the indexes still to be visited.
                for (int i = pieces.Count - 1; i >= 0; i--)
                {
                    MagicPiece piece = pieces[i];
                    if (piece == null || piece.Shape == null)
                    {
                        pieces.RemoveAt(i);
                        continue;
                    }

                    piece.Life -= 1.0;
                    piece.X += piece.VX;
                    piece.Y += piece.VY;
                    // Velocity decays by 4% per tick; after 12 ticks about 61% of the start speed
                    // remains (0.96^12 ≈ 0.61).
                    piece.VX *= 0.96;
                    piece.VY *= 0.96;
                    if (piece.Rotate != null) piece.Rotate.Angle += piece.Spin;

                    // Fade is the fraction of life left after this tick's decrement; a 12-tick
                    // piece reads 11/12 ≈ 0.92 on its first tick and reaches 0 on its last, where
                    // it is removed instead of drawn.
                    double fade = piece.MaxLife <= 0 ? 0 : piece.Life / piece.MaxLife;
                    if (piece.Life <= 0)
                    {
                        overlayCanvas.Children.Remove(piece.Shape);
                        pieces.RemoveAt(i);
                    }
                    else
                    {
                        Canvas.SetLeft(piece.Shape, piece.X);
                        Canvas.SetTop(piece.Shape, piece.Y);
                        piece.Shape.Opacity = Math.Max(0, Math.Min(1, fade));
                        Ellipse ring = piece.Shape as Ellipse;
                        if (ring != null && ring.Fill == Brushes.Transparent)
                        {
                            // Rings grow as they fade, from 1× to 6×: at half life the fade is 0.5
                            // and the scale is 3.5.
                            double scale = 1.0 + (1.0 - fade) * 5.0;
                            piece.Shape.RenderTransform = new ScaleTransform(scale, scale);
                        }
                        else
                        {
                            // Pieces with a RotateTransform keep it, so only glow orbs get this
                            // shrink from about 1.45× down toward 0.45×.
                            double scale = 0.45 + fade;
                            if (piece.Rotate == null) piece.Shape.RenderTransform = new ScaleTransform(scale, scale);
                        }
                    }
                }

                if (pieces.Count == 0)
                {
                    timer.Stop();
                    if (IsVisible) Hide();
                }
            }
            catch (Exception ex) { AppLogger.Error("Timer_Tick failed.", ex); }
        }

        /// <summary>
        /// Per-particle state: X and Y are the shape's top-left canvas position, VX and VY are in
        /// pixels per tick, Life and MaxLife count ticks, and Spin is in degrees per tick.
        /// </summary>
        private class MagicPiece
        {
            public FrameworkElement Shape;
            public double X;
            public double Y;
            public double VX;
            public double VY;
            public double Life;
            public double MaxLife;
            public double Spin;
            /// <summary>
            /// The same transform object set as the shape's RenderTransform, so changing its Angle
            /// rotates the shape directly.
            /// </summary>
            public RotateTransform Rotate;
        }
    }
}

/*
 * Builds frozen WPF brushes for a skin's window background, panels and buttons, choosing how by an
 * ordinal, case-insensitive match on the skin's Key. Each public method returns
 * Brushes.Transparent for a null skin and sends the "classic" key to CreateImageBrush with an
 * image path from the skin. Other keys either get a fixed gradient or drawing, or a gradient
 * derived from skin.InputFallbackColor. CreateWindowBrush hands several keys to separate builder
 * methods, one of which is CreateSunshineWindowBrush, which layers vector art in a 1200 by 800
 * space. The methods shown read no shared fields, and every brush built here is frozen before it
 * is returned.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Composes the sunshine window art as a DrawingGroup in a fixed 1200x800 coordinate space.
        /// Children are painted in the order they are added, so each later layer covers the earlier
        /// ones, and moving an Add call changes what sits on top.
        /// </summary>
        private static Brush CreateSunshineWindowBrush()
        {
            DrawingGroup drawing = new DrawingGroup();

            // Opaque base layer: a diagonal gradient from the top-left to the bottom-right corner
            // of the full 1200x800 rectangle, since StartPoint and EndPoint are relative to the
            // geometry's bounding box. It spans the whole Viewbox, so the semi-transparent layers
            // above always have a solid colour beneath them.
            LinearGradientBrush backgroundBrush = new LinearGradientBrush();
            backgroundBrush.StartPoint = new Point(0, 0);
            backgroundBrush.EndPoint = new Point(1, 1);
            backgroundBrush.GradientStops.Add(new GradientStop(Color.FromRgb(4, 4, 0), 0.0));
            backgroundBrush.GradientStops.Add(new GradientStop(Color.FromRgb(23, 18, 4), 0.34));
            backgroundBrush.GradientStops.Add(new GradientStop(Color.FromRgb(10, 8, 1), 0.68));
            backgroundBrush.GradientStops.Add(new GradientStop(Color.FromRgb(2, 2, 0), 1.0));
            drawing.Children.Add(new GeometryDrawing(backgroundBrush, null, Geometry.Parse("M0,0 H1200 V800 H0 Z")));

            // The radial brush maps to the 840x720 rectangle drawn below (x 180..1020, y 40..760).
            // Center (0.5, 0.48) therefore lands at x = 180 + 0.5*840 = 600 and y = 40 + 0.48*720
            // = 385.6, near the ring centre (600, 390). RadiusX 0.62 gives about 521 units, wider
            // than the 420 half-width, so the glow has not fully reached its transparent stop at
            // the left and right edges.
            RadialGradientBrush sunBrush = new RadialGradientBrush();
            sunBrush.Center = new Point(0.5, 0.48);
            sunBrush.GradientOrigin = new Point(0.5, 0.48);
            sunBrush.RadiusX = 0.62;
            sunBrush.RadiusY = 0.62;
            // An alpha of 42 out of 255 is about 16% opacity. It falls to 18 at the middle stop
            // and to 0 at the rim, and the overlays below likewise use low alphas so the dark base
            // shows through.
            sunBrush.GradientStops.Add(new GradientStop(Color.FromArgb(42, 255, 216, 74), 0.0));
            sunBrush.GradientStops.Add(new GradientStop(Color.FromArgb(18, 255, 176, 0), 0.48));
            sunBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1.0));
            drawing.Children.Add(new GeometryDrawing(sunBrush, null, Geometry.Parse("M180,40 H1020 V760 H180 Z")));

            // Two concentric rings around (600, 390). The outer one, radius 230, also gets a faint
            // fill with alpha 8, while the inner one, radius 188, is stroke only.
            Pen outerHalo = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 216, 74)), 2);
            Pen innerHalo = new Pen(new SolidColorBrush(Color.FromArgb(50, 255, 246, 199)), 1.3);
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(8, 255, 216, 74)),
                outerHalo,
                new EllipseGeometry(new Point(600, 390), 230, 230)));
            drawing.Children.Add(new GeometryDrawing(
                null,
                innerHalo,
                new EllipseGeometry(new Point(600, 390), 188, 188)));

            // Twelve separate segments, paired so that each is mirrored through (600, 390). Each
            // runs from about 235 to 292 units out from that centre: the top one spans y 155 to
            // 98, which is 390-155 = 235 and 390-98 = 292 away. The diagonal endpoint (435, 225)
            // is √(165²+165²) ≈ 233 away, so every segment starts just outside the 230-radius
            // outer ring.
            Pen rayPen = new Pen(new SolidColorBrush(Color.FromArgb(36, 255, 216, 74)), 2);
            drawing.Children.Add(new GeometryDrawing(
                null,
                rayPen,
                Geometry.Parse("M600,98 V155 M600,625 V682 M308,390 H365 M835,390 H892 M393,183 L435,225 M765,555 L807,597 M807,183 L765,225 M435,555 L393,597 M470,120 L492,172 M708,608 L730,660 M730,120 L708,172 M492,608 L470,660")));

            // Central outline: a closed path symmetric about x = 600, spanning y 205 to 513 and x
            // 479 to 721, with a narrower base between x 548 and 652. Its 3-unit stroke at alpha
            // 104 is the strongest outline in the drawing.
            Pen bulbOutline = new Pen(new SolidColorBrush(Color.FromArgb(104, 255, 216, 74)), 3);
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(12, 255, 216, 74)),
                bulbOutline,
                Geometry.Parse("M600,205 C527,205 479,257 479,329 C479,388 506,425 548,447 L548,486 C548,501 560,513 575,513 H625 C640,513 652,501 652,486 L652,447 C694,425 721,388 721,329 C721,257 673,205 600,205 Z")));
            // Two filled lens shapes mirrored about x = 600 (x 518..580 and 620..682). Both sit in
            // one path, so one GeometryDrawing paints the pair.
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(84, 255, 216, 74)),
                null,
                Geometry.Parse("M518,330 C531,303 567,301 580,326 C566,358 531,360 518,330 Z M620,326 C633,301 669,303 682,330 C669,360 634,358 620,326 Z")));
            // A small filled four-point shape on the x = 600 axis, from y 354 down to 390, in the
            // paler colour also used by the next layer.
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(112, 255, 246, 199)),
                null,
                Geometry.Parse("M600,354 L582,390 L600,384 L618,390 Z")));
            // Stroke-only details in the lower part of the outline: one curve from x 540 to 660,
            // plus four vertical lines at x 565, 588, 612 and 635 between y 456 and 510. Each M
            // starts a separate open figure.
            drawing.Children.Add(new GeometryDrawing(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(112, 255, 246, 199)), 2),
                Geometry.Parse("M540,428 C570,448 630,448 660,428 M565,456 V500 M588,463 V510 M612,463 V510 M635,456 V500")));

            // Two smaller copies of the outline, centred at x 260 and x 940, each 340 units from
            // the x = 600 axis so the layout stays symmetric. Their fill (alpha 4) and stroke
            // (alpha 32) are fainter than the central shape's.
            Pen lampOutline = new Pen(new SolidColorBrush(Color.FromArgb(32, 255, 216, 74)), 1.5);
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(4, 255, 216, 74)),
                lampOutline,
                Geometry.Parse("M260,280 C214,280 185,315 185,362 C185,400 204,424 230,438 L230,463 H290 V438 C316,424 335,400 335,362 C335,315 306,280 260,280 Z M940,280 C894,280 865,315 865,362 C865,400 884,424 910,438 L910,463 H970 V438 C996,424 1015,400 1015,362 C1015,315 986,280 940,280 Z")));
            // Two lens shapes inside each side copy, four figures in one path, again mirrored
            // about x = 600 (214 pairs with 986, 266 with 934).
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(34, 255, 216, 74)),
                null,
                Geometry.Parse("M214,357 C222,340 246,340 254,356 C245,376 222,376 214,357 Z M266,356 C274,340 298,340 306,357 C298,376 275,376 266,356 Z M894,357 C902,340 926,340 934,356 C925,376 902,376 894,357 Z M946,356 C954,340 978,340 986,357 C978,376 955,376 946,356 Z")));

            // Frame lines: horizontals at y 88 and 712 and verticals at x 145 and 1055, each pair
            // symmetric within the 1200x800 space (800-88 = 712, 1200-145 = 1055). The null brush
            // means only the pen draws.
            drawing.Children.Add(new GeometryDrawing(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(36, 255, 216, 74)), 1),
                Geometry.Parse("M82,88 H1118 M82,712 H1118 M145,50 V750 M1055,50 V750")));
            // A second pair of horizontals at y 110 and 690, inset from the outer pair and shorter
            // (x 178 to 1022).
            drawing.Children.Add(new GeometryDrawing(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(32, 255, 246, 199)), 1),
                Geometry.Parse("M178,110 H1022 M178,690 H1022")));
            // Six filled diamonds. Four sit near the corners, with a half-diagonal of 12, centred
            // at (70, 82), (1130, 82), (70, 718) and (1130, 718). Two sit on the x = 600 axis at y
            // 123 and 657, with a half-diagonal of 11.
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(56, 255, 216, 74)),
                null,
                Geometry.Parse("M70,70 L82,82 L70,94 L58,82 Z M1130,70 L1142,82 L1130,94 L1118,82 Z M70,706 L82,718 L70,730 L58,718 Z M1130,706 L1142,718 L1130,730 L1118,718 Z M600,112 L611,123 L600,134 L589,123 Z M600,646 L611,657 L600,668 L589,657 Z")));

            // An absolute Viewbox selects exactly the 1200x800 space the geometry was drawn in.
            // UniformToFill scales by the larger of the two axis ratios and crops the overflow.
            // For a 1600x800 target the ratios are 1.33 and 1.0, so the art is drawn at 1600x1067
            // and, with the default centred alignment, about 133 units are cut from both top and
            // bottom.
            DrawingBrush brush = new DrawingBrush(drawing);
            brush.Viewbox = new Rect(0, 0, 1200, 800);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Stretch = Stretch.UniformToFill;
            // Freezing makes the brush and its drawing tree read-only, so one instance can be
            // shared across elements and threads. Any later attempt to modify it throws.
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// Six keys return early: classic through CreateImageBrush and five through builder
        /// methods. rcz-midnight and rcz-midnight-flat build and return their own brushes. Every
        /// other key fills the shared brush variable, which is frozen at the end. A null Key
        /// matches no literal under string.Equals and so reaches the fallback.
        /// </summary>
        public static Brush CreateWindowBrush(RczSkinDefinition skin)
        {
            // A null skin gets the shared, already frozen Brushes.Transparent instead of an
            // exception.
            if (skin == null)
            {
                return Brushes.Transparent;
            }

            if (string.Equals(skin.Key, "classic", StringComparison.OrdinalIgnoreCase))
            {
                // The classic skin gets CreateImageBrush with the skin's window image path,
                // UniformToFill scaling, a fixed dark colour and the skin's AccentSecondary.
                return CreateImageBrush(skin.WindowImageRelativePath, Stretch.UniformToFill, Color.FromRgb(8, 12, 18), skin.AccentSecondary);
            }

            if (string.Equals(skin.Key, "rcz-neon-cathedral", StringComparison.OrdinalIgnoreCase))
            {
                return CreateNeonCathedralWindowBrush();
            }

            if (string.Equals(skin.Key, "rcz-event-horizon", StringComparison.OrdinalIgnoreCase))
            {
                return CreateEventHorizonWindowBrush();
            }

            if (string.Equals(skin.Key, "rcz-reaper-ascendant", StringComparison.OrdinalIgnoreCase))
            {
                return CreateReaperAscendantWindowBrush();
            }

            if (string.Equals(skin.Key, "rcz-imperial-luxe", StringComparison.OrdinalIgnoreCase))
            {
                return CreateImperialLuxeWindowBrush();
            }

            if (string.Equals(skin.Key, "rcz-sunshine", StringComparison.OrdinalIgnoreCase))
            {
                return CreateSunshineWindowBrush();
            }

            // Assigned only on the gradient branches below. The two midnight branches return
            // before reaching it, and the final else ensures it is set before Opacity and Freeze.
            LinearGradientBrush brush;
            if (string.Equals(skin.Key, "rcz-midnight", StringComparison.OrdinalIgnoreCase))
            {
                // Builds a 16x16 tile: an opaque black square with four 8x8 quadrants in slightly
                // different near-black shades that exactly cover it, which gives a faint checker
                // texture.
                DrawingGroup drawing = new DrawingGroup();
                drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0, 0, 0)), null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
                drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(10, 11, 13)), null, new RectangleGeometry(new Rect(0, 0, 8, 8))));
                drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(4, 5, 6)), null, new RectangleGeometry(new Rect(8, 8, 8, 8))));
                drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(16, 17, 20)), null, new RectangleGeometry(new Rect(8, 0, 8, 8))));
                drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(2, 2, 3)), null, new RectangleGeometry(new Rect(0, 8, 8, 8))));
                DrawingBrush textured = new DrawingBrush(drawing);
                // Viewport and Viewbox are both 16x16 in absolute units with Stretch.Fill. The
                // tile is therefore drawn at 1:1 and repeats every 16 device-independent units,
                // whatever the window size.
                textured.TileMode = TileMode.Tile;
                textured.Viewport = new Rect(0, 0, 16, 16);
                textured.ViewportUnits = BrushMappingMode.Absolute;
                textured.Viewbox = new Rect(0, 0, 16, 16);
                textured.ViewboxUnits = BrushMappingMode.Absolute;
                textured.Stretch = Stretch.Fill;
                textured.Freeze();
                return textured;
            }

            if (string.Equals(skin.Key, "rcz-midnight-flat", StringComparison.OrdinalIgnoreCase))
            {
                // Vertical gradient (EndPoint 0,1): black at top and bottom, with a barely lighter
                // band at 48%.
                LinearGradientBrush flatBrush = new LinearGradientBrush();
                flatBrush.StartPoint = new Point(0, 0);
                flatBrush.EndPoint = new Point(0, 1);
                flatBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 0, 0), 0.0));
                flatBrush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 5, 6), 0.48));
                flatBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 0, 0), 1.0));
                flatBrush.Freeze();
                return flatBrush;
            }

            if (string.Equals(skin.Key, "rcz-herbal-dream-420", StringComparison.OrdinalIgnoreCase))
            {
                // Three keys get four-stop diagonal gradients here, and all three share the
                // Opacity and Freeze steps after the chain.
                brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(1, 5, 2), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 22, 8), 0.38));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(10, 31, 11), 0.72));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(15, 20, 5), 1.0));
            }
            else if (string.Equals(skin.Key, "rcz-silver-bullet", StringComparison.OrdinalIgnoreCase))
            {
                brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(8, 9, 11), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(24, 27, 31), 0.40));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(31, 35, 40), 0.70));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(10, 11, 13), 1.0));
            }
            else if (string.Equals(skin.Key, "rcz-sunset", StringComparison.OrdinalIgnoreCase))
            {
                brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(13, 8, 4), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(42, 18, 5), 0.40));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(74, 29, 5), 0.70));
                brush.GradientStops.Add(new GradientStop(Color.FromRgb(16, 8, 3), 1.0));
            }
            else
            {
                // Fallback for any other key, including a null Key: a two-stop diagonal gradient
                // from a fixed dark colour at the top-left to skin.InputFallbackColor, whose alpha
                // is kept as given.
                brush = new LinearGradientBrush(Color.FromRgb(7, 12, 18), skin.InputFallbackColor, new Point(0, 0), new Point(1, 1));
            }

            brush.Opacity = 1.0;
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Panel background: transparent for a null skin or any image pack, an image brush for
        /// classic, and CreateCleanPanelBrush for every other skin. That includes keys with custom
        /// window and button brushes.
        /// </summary>
        public static Brush CreatePanelBrush(RczSkinDefinition skin)
        {
            if (skin == null)
            {
                return Brushes.Transparent;
            }

            // Checked before the key, so an image-pack skin whose key is classic still gets a
            // transparent panel rather than the image brush.
            if (skin.IsImagePack)
            {
                return Brushes.Transparent;
            }

            if (string.Equals(skin.Key, "classic", StringComparison.OrdinalIgnoreCase))
            {
                // Stretch.Fill stretches the panel image to the panel's size without keeping its
                // aspect ratio, unlike the UniformToFill used for the window.
                return CreateImageBrush(skin.PanelImageRelativePath, Stretch.Fill, Color.FromRgb(12, 18, 26), skin.AccentPrimary);
            }

            return CreateCleanPanelBrush(skin);
        }

        /// <summary>
        /// Button background: classic uses an image, ten named keys each get a fixed gradient of
        /// three to five stops, and any other key derives a two-stop gradient from
        /// skin.InputFallbackColor.
        /// </summary>
        public static Brush CreateButtonBrush(RczSkinDefinition skin)
        {
            if (skin == null)
            {
                return Brushes.Transparent;
            }

            if (string.Equals(skin.Key, "classic", StringComparison.OrdinalIgnoreCase))
            {
                // Stretch.Fill, as for panels, so the button image takes the button's exact shape.
                return CreateImageBrush(skin.ButtonImageRelativePath, Stretch.Fill, Color.FromRgb(18, 22, 28), skin.AccentSecondary);
            }

            if (string.Equals(skin.Key, "rcz-herbal-dream-420", StringComparison.OrdinalIgnoreCase))
            {
                // Diagonal gradient, lighter at the first stop and darker at the last.
                LinearGradientBrush greenBrush = new LinearGradientBrush();
                greenBrush.StartPoint = new Point(0, 0);
                greenBrush.EndPoint = new Point(1, 1);
                greenBrush.GradientStops.Add(new GradientStop(Color.FromRgb(12, 42, 15), 0.0));
                greenBrush.GradientStops.Add(new GradientStop(Color.FromRgb(7, 27, 10), 0.48));
                greenBrush.GradientStops.Add(new GradientStop(Color.FromRgb(3, 15, 5), 1.0));
                greenBrush.Freeze();
                return greenBrush;
            }

            if (string.Equals(skin.Key, "rcz-silver-bullet", StringComparison.OrdinalIgnoreCase))
            {
                LinearGradientBrush silverBrush = new LinearGradientBrush();
                silverBrush.StartPoint = new Point(0, 0);
                silverBrush.EndPoint = new Point(1, 1);
                silverBrush.GradientStops.Add(new GradientStop(Color.FromRgb(39, 43, 48), 0.0));
                silverBrush.GradientStops.Add(new GradientStop(Color.FromRgb(24, 27, 31), 0.48));
                silverBrush.GradientStops.Add(new GradientStop(Color.FromRgb(14, 16, 19), 1.0));
                silverBrush.Freeze();
                return silverBrush;
            }

            if (string.Equals(skin.Key, "rcz-neon-cathedral", StringComparison.OrdinalIgnoreCase))
            {
                // Five stops that shift hue back and forth rather than darkening steadily, laid
                // out diagonally.
                LinearGradientBrush cathedralButtonBrush = new LinearGradientBrush();
                cathedralButtonBrush.StartPoint = new Point(0d, 0d);
                cathedralButtonBrush.EndPoint = new Point(1d, 1d);
                cathedralButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(31, 26, 35), 0.0));
                cathedralButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(13, 24, 29), 0.26));
                cathedralButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(28, 9, 25), 0.55));
                cathedralButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(30, 21, 7), 0.78));
                cathedralButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 3, 7), 1.0));
                cathedralButtonBrush.Freeze();
                return cathedralButtonBrush;
            }

            if (string.Equals(skin.Key, "rcz-reaper-ascendant", StringComparison.OrdinalIgnoreCase))
            {
                // Vertical gradient (EndPoint 0,1) that puts the lighter colour along the top
                // edge. The imperial, sunshine and midnight-flat buttons run in the same
                // direction.
                LinearGradientBrush graphiteButtonBrush = new LinearGradientBrush();
                graphiteButtonBrush.StartPoint = new Point(0d, 0d);
                graphiteButtonBrush.EndPoint = new Point(0d, 1d);
                graphiteButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(45, 51, 56), 0.0));
                graphiteButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(20, 23, 26), 0.25));
                graphiteButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(9, 11, 13), 0.62));
                graphiteButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(3, 4, 5), 1.0));
                graphiteButtonBrush.Freeze();
                return graphiteButtonBrush;
            }

            if (string.Equals(skin.Key, "rcz-event-horizon", StringComparison.OrdinalIgnoreCase))
            {
                LinearGradientBrush horizonButtonBrush = new LinearGradientBrush();
                horizonButtonBrush.StartPoint = new Point(0d, 0d);
                horizonButtonBrush.EndPoint = new Point(1d, 1d);
                horizonButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(13, 31, 47), 0.0));
                horizonButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(8, 19, 32), 0.30));
                horizonButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(15, 10, 31), 0.68));
                horizonButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(2, 5, 11), 1.0));
                horizonButtonBrush.Freeze();
                return horizonButtonBrush;
            }

            if (string.Equals(skin.Key, "rcz-imperial-luxe", StringComparison.OrdinalIgnoreCase))
            {
                LinearGradientBrush imperialButtonBrush = new LinearGradientBrush();
                imperialButtonBrush.StartPoint = new Point(0d, 0d);
                imperialButtonBrush.EndPoint = new Point(0d, 1d);
                imperialButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(54, 38, 43), 0.0));
                imperialButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(27, 18, 22), 0.24));
                imperialButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(12, 9, 10), 0.60));
                imperialButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(4, 3, 4), 1.0));
                imperialButtonBrush.Freeze();
                return imperialButtonBrush;
            }

            if (string.Equals(skin.Key, "rcz-sunshine", StringComparison.OrdinalIgnoreCase))
            {
                LinearGradientBrush sunshineButtonBrush = new LinearGradientBrush();
                sunshineButtonBrush.StartPoint = new Point(0d, 0d);
                sunshineButtonBrush.EndPoint = new Point(0d, 1d);
                sunshineButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(62, 53, 10), 0.0));
                sunshineButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(34, 29, 6), 0.22));
                sunshineButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(14, 12, 2), 0.58));
                sunshineButtonBrush.GradientStops.Add(new GradientStop(Color.FromRgb(4, 4, 0), 1.0));
                sunshineButtonBrush.Freeze();
                return sunshineButtonBrush;
            }

            if (string.Equals(skin.Key, "rcz-sunset", StringComparison.OrdinalIgnoreCase))
            {
                LinearGradientBrush orangeBrush = new LinearGradientBrush();
                orangeBrush.StartPoint = new Point(0, 0);
                orangeBrush.EndPoint = new Point(1, 1);
                orangeBrush.GradientStops.Add(new GradientStop(Color.FromRgb(86, 39, 8), 0.0));
                orangeBrush.GradientStops.Add(new GradientStop(Color.FromRgb(52, 22, 5), 0.48));
                orangeBrush.GradientStops.Add(new GradientStop(Color.FromRgb(25, 11, 4), 1.0));
                orangeBrush.Freeze();
                return orangeBrush;
            }

            // For this key the button is a plain diagonal gradient, while the window brush for the
            // same key is the tiled texture.
            if (string.Equals(skin.Key, "rcz-midnight", StringComparison.OrdinalIgnoreCase))
            {
                LinearGradientBrush blackBrush = new LinearGradientBrush();
                blackBrush.StartPoint = new Point(0, 0);
                blackBrush.EndPoint = new Point(1, 1);
                blackBrush.GradientStops.Add(new GradientStop(Color.FromRgb(31, 33, 36), 0.0));
                blackBrush.GradientStops.Add(new GradientStop(Color.FromRgb(15, 16, 18), 0.48));
                blackBrush.GradientStops.Add(new GradientStop(Color.FromRgb(3, 4, 5), 1.0));
                blackBrush.Freeze();
                return blackBrush;
            }

            if (string.Equals(skin.Key, "rcz-midnight-flat", StringComparison.OrdinalIgnoreCase))
            {
                LinearGradientBrush flatBrush = new LinearGradientBrush();
                flatBrush.StartPoint = new Point(0, 0);
                flatBrush.EndPoint = new Point(0, 1);
                flatBrush.GradientStops.Add(new GradientStop(Color.FromRgb(35, 35, 38), 0.0));
                flatBrush.GradientStops.Add(new GradientStop(Color.FromRgb(18, 18, 20), 0.24));
                flatBrush.GradientStops.Add(new GradientStop(Color.FromRgb(8, 8, 9), 0.58));
                flatBrush.GradientStops.Add(new GradientStop(Color.FromRgb(2, 2, 3), 1.0));
                flatBrush.Freeze();
                return flatBrush;
            }

            // Fallback for unlisted keys. The top colour is InputFallbackColor with its alpha
            // forced to 255, so a translucent fallback colour still gives an opaque start. The
            // bottom colour passes each channel through Darken with 16 and is also fully opaque.
            Color top = Color.FromArgb(255, skin.InputFallbackColor.R, skin.InputFallbackColor.G, skin.InputFallbackColor.B);
            Color bottom = Color.FromArgb(255, Darken(skin.InputFallbackColor.R, 16), Darken(skin.InputFallbackColor.G, 16), Darken(skin.InputFallbackColor.B, 16));
            // Runs from the top-left to the bottom-right corner and is frozen like the keyed
            // brushes.
            LinearGradientBrush brush = new LinearGradientBrush(top, bottom, new Point(0, 0), new Point(1, 1));
            brush.Freeze();
            return brush;
        }
    }
}

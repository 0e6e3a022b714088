/*
 * Builds two window backdrop brushes, each painting layered vector art on a fixed 1200 by 800
 * canvas. Each method adds GeometryDrawings to a DrawingGroup in paint order, so later children
 * cover earlier ones. The stack starts with an opaque full-canvas gradient, then adds translucent
 * washes, rings, arcs, frame lines and small diamond marks. The group is wrapped in a DrawingBrush
 * with an absolute viewbox, stretched to cover its target, and frozen before return. The two
 * methods share no state, and each call builds a new object graph.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Produces the cyan and violet backdrop: a dark gradient, two soft radial washes,
        /// concentric rings around a shaded sphere at (600,398), two gradient arcs around it, a
        /// stroked emblem, and corner frame lines.
        /// </summary>
        private static Brush CreateEventHorizonWindowBrush()
        {
            DrawingGroup group = new DrawingGroup();
            LinearGradientBrush baseBrush = new LinearGradientBrush();
            baseBrush.StartPoint = new Point(0.0, 0.0);
            baseBrush.EndPoint = new Point(1.0, 1.0);
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(1, 2, 8), 0.0));
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(4, 16, 28), 0.30));
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(9, 6, 26), 0.57));
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(2, 4, 10), 0.80));
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 1, 6), 1.0));
            // This opaque rectangle fills the whole viewbox, so every translucent layer above it
            // blends over a known color instead of whatever sits behind the window.
            group.Children.Add(new GeometryDrawing(baseBrush, null, Geometry.Parse("M0,0 H1200 V800 H0 Z")));

            // Radial brushes use the default relative mapping, so their numbers are fractions of
            // the painted rectangle. For the 1020 by 744 rectangle below, the center lands at
            // 90+0.48*1020=579.6, 28+0.5*744=400. The radii become about 673 by 491 units, so the
            // wash is an ellipse.
            RadialGradientBrush diskShadeBrush = new RadialGradientBrush();
            diskShadeBrush.Center = new Point(0.48, 0.50);
            diskShadeBrush.GradientOrigin = new Point(0.48, 0.50);
            diskShadeBrush.RadiusX = 0.66;
            diskShadeBrush.RadiusY = 0.66;
            diskShadeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(42, 38, 216, 255), 0.0));
            diskShadeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(23, 17, 92, 168), 0.42));
            diskShadeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(16, 13, 5, 48), 0.72));
            diskShadeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1.0));
            // Most of this rectangle lies inside the gradient radius, so its edges are already
            // faint, which softens the boundary where the wash stops.
            group.Children.Add(new GeometryDrawing(diskShadeBrush, null, Geometry.Parse("M90,28 H1110 V772 H90 Z")));

            RadialGradientBrush violetShadeBrush = new RadialGradientBrush();
            violetShadeBrush.Center = new Point(0.56, 0.47);
            violetShadeBrush.GradientOrigin = new Point(0.56, 0.47);
            violetShadeBrush.RadiusX = 0.54;
            violetShadeBrush.RadiusY = 0.54;
            violetShadeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(31, 169, 108, 255), 0.0));
            violetShadeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(17, 107, 231, 255), 0.48));
            violetShadeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1.0));
            // The violet wash is centered right of and above the cyan one. On this 760 by 610
            // rectangle it lands near (645.6, 381.7), which tints the right side of the ring area.
            group.Children.Add(new GeometryDrawing(violetShadeBrush, null, Geometry.Parse("M220,95 H980 V705 H220 Z")));

            Pen haloPen = new Pen(new SolidColorBrush(Color.FromArgb(72, 107, 231, 255)), 2.2);
            Pen accretionGuidePen = new Pen(new SolidColorBrush(Color.FromArgb(61, 169, 108, 255)), 1.4);
            Pen lensingRingsPen = new Pen(new SolidColorBrush(Color.FromArgb(84, 232, 251, 255)), 1.0);
            // All three rings and the sphere share the center (600,398), with radii 226, 186 and
            // 145. The sphere is drawn later with radius 102, so it covers the middle of every
            // ring.
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(8, 0, 0, 0)), haloPen, new EllipseGeometry(new Point(600, 398), 226, 226)));
            group.Children.Add(new GeometryDrawing(null, accretionGuidePen, new EllipseGeometry(new Point(600, 398), 186, 186)));
            group.Children.Add(new GeometryDrawing(null, lensingRingsPen, new EllipseGeometry(new Point(600, 398), 145, 145)));

            RadialGradientBrush eventSphereBrush = new RadialGradientBrush();
            eventSphereBrush.Center = new Point(0.46, 0.44);
            // The gradient origin sits up and left of the center. This pushes the darkest point
            // toward the upper left of the sphere, so the lighter rim colors gather on the lower
            // right.
            eventSphereBrush.GradientOrigin = new Point(0.42, 0.40);
            eventSphereBrush.RadiusX = 0.68;
            eventSphereBrush.RadiusY = 0.68;
            // The radius 0.68 is larger than the sphere's half-width of 0.5. The rim is at most
            // 0.54/0.68, about 0.79, from the center, so the 0.82 and 1.0 stops are never fully
            // reached inside the circle. They only shape the blend toward the rim.
            eventSphereBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 0, 0), 0.0));
            eventSphereBrush.GradientStops.Add(new GradientStop(Color.FromRgb(1, 3, 11), 0.58));
            eventSphereBrush.GradientStops.Add(new GradientStop(Color.FromRgb(17, 16, 43), 0.82));
            eventSphereBrush.GradientStops.Add(new GradientStop(Color.FromRgb(21, 44, 66), 1.0));
            group.Children.Add(new GeometryDrawing(eventSphereBrush, new Pen(new SolidColorBrush(Color.FromArgb(120, 205, 246, 255)), 2.6), new EllipseGeometry(new Point(600, 398), 102, 102)));

            LinearGradientBrush accretionBrush = new LinearGradientBrush();
            accretionBrush.StartPoint = new Point(0.0, 0.0);
            // A horizontal gradient runs across the arc's bounding box. With alpha 16 at both ends
            // and over 200 in the middle, the arc fades out at its tips.
            accretionBrush.EndPoint = new Point(1.0, 0.0);
            accretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(16, 107, 231, 255), 0.0));
            accretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(216, 107, 231, 255), 0.33));
            accretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(242, 232, 251, 255), 0.52));
            accretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(216, 169, 108, 255), 0.72));
            accretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(16, 169, 108, 255), 1.0));
            // Round caps keep the faded ends of the thick stroke from stopping with square edges.
            Pen accretionArcPen = new Pen(accretionBrush, 5.2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            // The upper arc runs from about (389,401) over the sphere to (818,397), peaking near y
            // 239, above the outer ring.
            group.Children.Add(new GeometryDrawing(null, accretionArcPen, Geometry.Parse("M389,401 C425,305 508,241 601,239 C702,238 789,303 818,397")));

            LinearGradientBrush lowerAccretionBrush = new LinearGradientBrush();
            lowerAccretionBrush.StartPoint = new Point(0.0, 0.0);
            lowerAccretionBrush.EndPoint = new Point(1.0, 0.0);
            lowerAccretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(24, 169, 108, 255), 0.0));
            lowerAccretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(184, 169, 108, 255), 0.25));
            lowerAccretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(200, 107, 231, 255), 0.72));
            lowerAccretionBrush.GradientStops.Add(new GradientStop(Color.FromArgb(24, 107, 231, 255), 1.0));
            Pen lowerAccretionArcPen = new Pen(lowerAccretionBrush, 3.2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            // The lower arc mirrors the upper one under the sphere. It is thinner and its color
            // order is reversed, violet on the left and cyan on the right.
            group.Children.Add(new GeometryDrawing(null, lowerAccretionArcPen, Geometry.Parse("M414,472 C466,545 537,580 611,575 C695,569 760,528 799,463")));

            // This geometry holds an outer figure and an inner closed figure. Path markup defaults
            // to the even-odd fill rule, so the inner figure is left unfilled as a hole while both
            // outlines are stroked.
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(12, 107, 231, 255)),
                new Pen(new SolidColorBrush(Color.FromArgb(128, 107, 231, 255)), 1.8),
                Geometry.Parse("M535,333 H591 C619,333 638,350 638,374 C638,394 625,408 604,413 L641,462 H608 L574,417 H562 V462 H535 Z M562,357 V394 H589 C602,394 610,387 610,375 C610,363 602,357 589,357 Z")));
            // There is no fill here: the separate M segments form one open stroked curve built
            // from four Bezier pieces.
            group.Children.Add(new GeometryDrawing(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(138, 232, 251, 255)), 4),
                Geometry.Parse("M686,348 C671,336 653,331 636,334 M636,334 C612,338 596,359 596,383 M596,383 C596,410 617,431 646,431 M646,431 C661,431 675,426 686,417")));
            group.Children.Add(new GeometryDrawing(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(144, 169, 108, 255)), 4),
                Geometry.Parse("M664,446 H717 L670,489 H719")));

            Pen subtleFramePen = new Pen(new SolidColorBrush(Color.FromArgb(50, 107, 231, 255)), 1.3);
            // These are four bracket strokes, one per corner. Each runs horizontally toward the
            // center line and then bends diagonally inward.
            group.Children.Add(new GeometryDrawing(null, subtleFramePen, Geometry.Parse("M72,102 H330 L404,176 M1128,102 H870 L796,176 M72,698 H330 L404,624 M1128,698 H870 L796,624")));

            Pen tokyoFramePen = new Pen(new SolidColorBrush(Color.FromArgb(36, 169, 108, 255)), 1.0);
            Pen tokyoCyanPen = new Pen(new SolidColorBrush(Color.FromArgb(40, 232, 251, 255)), 1.0);
            group.Children.Add(new GeometryDrawing(null, tokyoFramePen, Geometry.Parse("M112,132 H310 L370,192 M1088,132 H890 L830,192 M112,668 H310 L370,608 M1088,668 H890 L830,608")));
            // Each corner gets an L of two 170-unit strokes meeting at points inset 48
            // horizontally and 66 vertically.
            group.Children.Add(new GeometryDrawing(null, tokyoCyanPen, Geometry.Parse("M48,66 H218 M48,66 V236 M1152,66 H982 M1152,66 V236 M48,734 H218 M48,734 V564 M1152,734 H982 M1152,734 V564")));

            // The corner wedges touch the canvas edges, so half of their stroke falls outside
            // 0..1200 and 0..800. That part is cut off by the viewbox or the stretch crop.
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(16, 38, 216, 255)),
                new Pen(new SolidColorBrush(Color.FromArgb(36, 107, 231, 255)), 1.0),
                Geometry.Parse("M0,0 L205,0 L118,74 L0,162 Z M1200,0 L995,0 L1082,74 L1200,162 Z M0,800 L205,800 L118,726 L0,638 Z M1200,800 L995,800 L1082,726 L1200,638 Z")));
            // This draws four small filled diamonds, each about 10 units across, as separate
            // figures in one geometry. The next drawing adds four more in cyan.
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(128, 169, 108, 255)),
                null,
                Geometry.Parse("M293,148 L298,153 L293,158 L288,153 Z M974,540 L980,546 L974,552 L968,546 Z M866,156 L870,160 L866,164 L862,160 Z M188,521 L193,526 L188,531 L183,526 Z")));
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(120, 107, 231, 255)),
                null,
                Geometry.Parse("M382,648 L387,653 L382,658 L377,653 Z M1042,388 L1047,393 L1042,398 L1037,393 Z M157,362 L162,367 L157,372 L152,367 Z M815,678 L820,683 L815,688 L810,683 Z")));

            Pen mapFramePen = new Pen(new SolidColorBrush(Color.FromArgb(30, 107, 231, 255)), 1.0);
            // These are four faint straight guides: two horizontal at y 91 and 709, and two
            // vertical at x 128 and 1072.
            group.Children.Add(new GeometryDrawing(null, mapFramePen, Geometry.Parse("M160,91 H1040 M160,709 H1040 M128,160 V640 M1072,160 V640")));

            DrawingBrush brush = new DrawingBrush(group);
            // An absolute viewbox pins the brush to the 0..1200 by 0..800 canvas. Without it, the
            // default relative viewbox would follow the drawing's bounds, which grow with stroke
            // thickness at the edges.
            brush.Viewbox = new Rect(0, 0, 1200, 800);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            // UniformToFill scales by the larger ratio and crops the overflow. For a 1600 by 800
            // area the scale is max(1600/1200, 800/800)=1.333, so the canvas becomes about 1067
            // tall and roughly 133 units are cropped at the top and at the bottom.
            brush.Stretch = Stretch.UniformToFill;
            // Freezing locks the brush and all the drawings, brushes and pens inside it. Later
            // changes throw, but the brush can then be shared and used across threads.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Produces the crimson and gold backdrop from the same canvas, viewbox and stretch
        /// settings as the other method.
        /// </summary>
        private static Brush CreateImperialLuxeWindowBrush()
        {
            // Deep obsidian base for the top-level shell.
            DrawingGroup group = new DrawingGroup();

            LinearGradientBrush baseBrush = new LinearGradientBrush();
            baseBrush.StartPoint = new Point(0.0, 0.0);
            baseBrush.EndPoint = new Point(1.0, 1.0);
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(5, 4, 5), 0.0));
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(17, 9, 12), 0.36));
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(8, 6, 7), 0.68));
            baseBrush.GradientStops.Add(new GradientStop(Color.FromRgb(2, 2, 3), 1.0));
            group.Children.Add(new GeometryDrawing(baseBrush, null, Geometry.Parse("M0,0 H1200 V800 H0 Z")));

            // Crimson washes stay deep and low-key so the surface reads as expensive instead of loud.
            RadialGradientBrush crimsonGlowBrush = new RadialGradientBrush();
            // On the 740 by 640 rectangle the glow centers at (600, 387.2), with radii of about
            // 429 by 371.
            crimsonGlowBrush.Center = new Point(0.50, 0.48);
            crimsonGlowBrush.GradientOrigin = new Point(0.50, 0.48);
            crimsonGlowBrush.RadiusX = 0.58;
            crimsonGlowBrush.RadiusY = 0.58;
            crimsonGlowBrush.GradientStops.Add(new GradientStop(Color.FromArgb(36, 90, 20, 39), 0.0));
            crimsonGlowBrush.GradientStops.Add(new GradientStop(Color.FromArgb(18, 54, 27, 36), 0.50));
            crimsonGlowBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1.0));
            group.Children.Add(new GeometryDrawing(crimsonGlowBrush, null, Geometry.Parse("M230,80 H970 V720 H230 Z")));

            // Gold is reserved for the symbol itself and the thin luxury keyline around the panel.
            SolidColorBrush goldBrush = new SolidColorBrush(Color.FromArgb(20, 215, 181, 109));
            // Despite its name, this fill is a translucent crimson. It is used only for the
            // innermost diamond.
            SolidColorBrush champagneFillBrush = new SolidColorBrush(Color.FromArgb(24, 139, 40, 71));
            SolidColorBrush goldWashBrush = new SolidColorBrush(Color.FromArgb(82, 215, 181, 109));
            Pen ringPen = new Pen(new SolidColorBrush(Color.FromArgb(86, 215, 181, 109)), 2.0);
            Pen cutLinePen = new Pen(new SolidColorBrush(Color.FromArgb(112, 255, 241, 193)), 2.0);
            Pen engravedPen = new Pen(new SolidColorBrush(Color.FromArgb(48, 215, 181, 109)), 2.0);
            Pen keylinePen = new Pen(new SolidColorBrush(Color.FromArgb(34, 255, 241, 193)), 1.25);
            Pen outerFramePen = new Pen(new SolidColorBrush(Color.FromArgb(88, 215, 181, 109)), 1.5);
            Pen subtleFramePen = new Pen(new SolidColorBrush(Color.FromArgb(30, 215, 181, 109)), 1.0);
            Pen whiteGoldFramePen = new Pen(new SolidColorBrush(Color.FromArgb(22, 255, 241, 193)), 1.0);
            Pen cornerAccentPen = new Pen(new SolidColorBrush(Color.FromArgb(36, 215, 181, 109)), 1.5);
            Pen cornerGuidePen = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 241, 193)), 1.0);

            // Emblem: a crown with a white-gold cut line above nested diamonds.
            group.Children.Add(new GeometryDrawing(goldBrush, ringPen,
                Geometry.Parse("M520,138 L555,196 L600,132 L645,196 L680,138 L664,232 L536,232 Z")));
            // The cut line runs across the crown just above its 232 base, from x 542 to 658.
            group.Children.Add(new GeometryDrawing(null, cutLinePen,
                Geometry.Parse("M542,220 H658")));
            // These diamonds are all centered at (600,400). This outer one spans 414..786 by
            // 246..554, and the ones drawn after it get smaller so each sits on top.
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(7, 0, 0, 0)), engravedPen,
                Geometry.Parse("M600,246 L786,400 L600,554 L414,400 Z")));
            // Two nested diamond outlines in one stroke-only geometry sit between the engraved
            // outer diamond and the filled inner one.
            group.Children.Add(new GeometryDrawing(null, keylinePen,
                Geometry.Parse("M600,282 L744,400 L600,518 L456,400 Z M600,322 L696,400 L600,478 L504,400 Z")));
            // The innermost diamond, 124 by 100, is the only one with a colored fill and the
            // strongest gold outline.
            group.Children.Add(new GeometryDrawing(champagneFillBrush, outerFramePen,
                Geometry.Parse("M600,350 L662,400 L600,450 L538,400 Z")));

            // A restrained luxury grid and corner frame elevate the window without turning it into a patterned texture.
            group.Children.Add(new GeometryDrawing(null, subtleFramePen,
                Geometry.Parse("M90,92 H1110 M90,708 H1110 M154,54 V746 M1046,54 V746")));
            group.Children.Add(new GeometryDrawing(null, whiteGoldFramePen,
                Geometry.Parse("M190,112 H1010 M190,688 H1010")));
            group.Children.Add(new GeometryDrawing(null, cornerAccentPen,
                Geometry.Parse("M0,0 L210,0 L0,210 Z M1200,0 L990,0 L1200,210 Z M0,800 L210,800 L0,590 Z M1200,800 L990,800 L1200,590 Z")));
            // Each corner gets two nested L shapes, inset 24 and 48 from the edges.
            group.Children.Add(new GeometryDrawing(null, cornerGuidePen,
                Geometry.Parse("M24,24 L182,24 M24,24 L24,182 M48,48 L158,48 M48,48 L48,158 M1176,24 L1018,24 M1176,24 L1176,182 M1152,48 L1042,48 M1152,48 L1152,158 M24,776 L182,776 M24,776 L24,618 M48,752 L158,752 M48,752 L48,642 M1176,776 L1018,776 M1176,776 L1176,618 M1152,752 L1042,752 M1152,752 L1152,642")));
            // This draws four 20-unit diamonds: above and below the emblem at x 600, and left and
            // right at y 410.
            group.Children.Add(new GeometryDrawing(goldWashBrush, null,
                Geometry.Parse("M600,105 L610,115 L600,125 L590,115 Z M600,675 L610,685 L600,695 L590,685 Z M285,400 L295,410 L285,420 L275,410 Z M915,400 L925,410 L915,420 L905,410 Z")));

            DrawingBrush brush = new DrawingBrush(group);
            brush.Viewbox = new Rect(0, 0, 1200, 800);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Stretch = Stretch.UniformToFill;
            // As with the first brush, freezing here makes the whole drawing read-only and
            // shareable.
            brush.Freeze();
            return brush;
        }
    }
}

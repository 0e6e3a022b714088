/*
 * Two private factories in the partial RczSkinManager class build full-window backdrop brushes.
 * Each one stacks vector GeometryDrawings in a DrawingGroup on a 1200x800 canvas. Children paint
 * in the order they are added, so each design lays down a linear gradient base, then translucent
 * radial glows, then stroked outlines. Each call builds new objects and freezes the group and the
 * brush when possible. A fixed Viewbox with UniformToFill scales the canvas to cover any target.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Builds a design that is mirror-symmetric about x=600: a double pointed arch, three
        /// rings, eight petals and spokes around (600,316), a small central disk, two side arches,
        /// converging floor lines and an inset frame.
        /// </summary>
        private static Brush CreateNeonCathedralWindowBrush()
        {
            var drawing = new DrawingGroup();

            var voidBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x01, 0x01, 0x02), 0.0));
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x08, 0x04, 0x0B), 0.28));
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x12, 0x07, 0x16), 0.52));
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x05, 0x07, 0x0B), 0.76));
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x00, 0x01, 0x02), 1.0));
            // The base rectangle spans the whole Viewbox, so no uncovered edge shows. Its gradient
            // runs diagonally because StartPoint and EndPoint are relative to that rectangle's
            // bounds.
            drawing.Children.Add(new GeometryDrawing(voidBrush, null, Geometry.Parse("M0,0 H1200 V800 H0 Z")));

            // Radial brushes map relative to the filled geometry's bounds. For the 90..1110 by
            // 30..770 rectangle, the center lands at (600,326) and the radii are 714 by 518 px, so
            // the glow is elliptical.
            var bloomBrush = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.40),
                GradientOrigin = new Point(0.5, 0.38),
                RadiusX = 0.70,
                RadiusY = 0.70
            };
            bloomBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x1C, 0xFF, 0x4F, 0xA3), 0.0));
            bloomBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x08, 0x56, 0xE6, 0xE1), 0.40));
            bloomBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x0A, 0xFF, 0xD1, 0x66), 0.68));
            bloomBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x00, 0x00, 0x00), 1.0));
            drawing.Children.Add(new GeometryDrawing(bloomBrush, null, Geometry.Parse("M90,30 H1110 V770 H90 Z")));

            // Three translucent pens are reused by several children. For example, the 0x50 alpha
            // is about 31% and 0x24 is about 14%.
            var windowGlowPen = new Pen(new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xD1, 0x66)), 2.7);
            var windowPen = new Pen(new SolidColorBrush(Color.FromArgb(0x24, 0x56, 0xE6, 0xE1)), 1.4);
            var windowReflectionPen = new Pen(new SolidColorBrush(Color.FromArgb(0x42, 0xFF, 0x4F, 0xA3)), 1.2);
            // Both arch paths are open figures with no Z and are stroked only. The inner arch sits
            // 24 px inside the outer one on each side (390 to 414, 810 to 786), and its apex is
            // lower (48 to 82).
            drawing.Children.Add(new GeometryDrawing(null, windowGlowPen,
                Geometry.Parse("M390,688 L390,362 C390,220 476,104 600,48 C724,104 810,220 810,362 L810,688")));
            drawing.Children.Add(new GeometryDrawing(null, windowPen,
                Geometry.Parse("M414,674 L414,366 C414,238 491,133 600,82 C709,133 786,238 786,366 L786,674")));
            // All three rings share center (600,316) with radii 188, 150 and 111. Only the outer
            // ring gets a nearly transparent black fill, which slightly darkens its interior.
            drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(0x08, 0x00, 0x00, 0x00)), windowGlowPen,
                new EllipseGeometry(new Point(600, 316), 188, 188)));
            drawing.Children.Add(new GeometryDrawing(null, windowPen,
                new EllipseGeometry(new Point(600, 316), 150, 150)));
            drawing.Children.Add(new GeometryDrawing(null, windowReflectionPen,
                new EllipseGeometry(new Point(600, 316), 111, 111)));
            // This path holds three closed petals: one above the center and one on each side along
            // y=316. The next two paths add the lower petal and the four diagonal ones.
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(0x12, 0x56, 0xE6, 0xE1)),
                null,
                Geometry.Parse("M600,154 C624,181 638,218 600,272 C562,218 576,181 600,154 Z M438,316 C465,292 502,278 556,316 C502,354 465,340 438,316 Z M762,316 C735,340 698,354 644,316 C698,278 735,292 762,316 Z")));
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0x4F, 0xA3)),
                null,
                Geometry.Parse("M600,478 C576,451 562,414 600,360 C638,414 624,451 600,478 Z M486,202 C522,203 555,219 569,284 C504,270 488,238 486,202 Z M714,430 C678,429 645,413 631,348 C696,362 712,394 714,430 Z")));
            drawing.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(0x1E, 0xFF, 0xD1, 0x66)),
                null,
                Geometry.Parse("M714,202 C712,238 696,270 631,284 C645,219 678,203 714,202 Z M486,430 C488,394 504,362 569,348 C555,413 522,429 486,430 Z")));
            // The vertical and horizontal spokes end 188 px from (600,316), matching the outer
            // ring: 316-188=128 and 316+188=504. The diagonal spokes offset 132 px on each axis,
            // which is about 187 px long.
            drawing.Children.Add(new GeometryDrawing(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(0x4E, 0xB7, 0x9B, 0xB6)), 1.1),
                Geometry.Parse("M600,128 V504 M412,316 H788 M468,184 L732,448 M732,184 L468,448")));

            // With default mapping, this gradient centers on the radius-39 disk, running from pale
            // at the middle to pink at its rim.
            var auraBrush = new RadialGradientBrush();
            auraBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0xF0, 0xB5), 0.0));
            auraBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0xD1, 0x66), 0.35));
            auraBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x56, 0xE6, 0xE1), 0.72));
            auraBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0x4F, 0xA3), 1.0));
            drawing.Children.Add(new GeometryDrawing(auraBrush,
                new Pen(new SolidColorBrush(Color.FromArgb(0xD2, 0xFF, 0xF8, 0xF0)), 1.6),
                new EllipseGeometry(new Point(600, 316), 39, 39)));

            // Two mirrored open side arches, each 252 px wide, with apexes at (220,166) and
            // (980,166).
            drawing.Children.Add(new GeometryDrawing(null, windowPen,
                Geometry.Parse("M94,664 V348 C94,272 146,207 220,166 C294,207 346,272 346,348 V664 M854,664 V348 C854,272 906,207 980,166 C1054,207 1106,272 1106,348 V664")));
            // Every segment meets at (600,526), giving lines that fan out from one point down to
            // the bottom edge.
            drawing.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromArgb(0x0C, 0x56, 0xE6, 0xE1)), 1.0),
                Geometry.Parse("M0,800 L600,526 L1200,800 M170,800 L600,526 L1030,800 M350,800 L600,526 L850,800 M600,526 V800")));
            // The frame is inset 44 px from the left and right edges (1200-1156) and 58 px from
            // the top and bottom (800-742).
            drawing.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xF0, 0xB5)), 1.0),
                Geometry.Parse("M44,58 H1156 M44,742 H1156 M44,58 V742 M1156,58 V742")));

            // Freezing makes the drawing immutable, so every child must be added before this
            // point. The CanFreeze check avoids the exception Freeze throws when freezing is not
            // possible.
            if (drawing.CanFreeze)
            {
                drawing.Freeze();
            }

            // The absolute Viewbox matches the path coordinates. With UniformToFill on a 1920x1080
            // target, the scale is max(1.6, 1.35)=1.6, giving a 1920x1280 image. The default
            // centered alignment crops about 100 px from the top and 100 px from the bottom.
            var brush = new DrawingBrush(drawing)
            {
                Viewbox = new Rect(0, 0, 1200, 800),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.UniformToFill
            };

            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }

        /// <summary>
        /// Builds an asymmetric design: a dark diagonal base, a red glow left of center, a gray
        /// glow upper right, two sweeping stroked curves near opposite sides, and thin rules near
        /// the top and bottom edges.
        /// </summary>
        private static Brush CreateReaperAscendantWindowBrush()
        {
            var drawing = new DrawingGroup();

            var voidBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x01, 0x02, 0x03), 0.0));
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x08, 0x0B, 0x0E), 0.30));
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x13, 0x07, 0x0A), 0.54));
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x06, 0x08, 0x0A), 0.79));
            voidBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0x00, 0x01, 0x01), 1.0));
            drawing.Children.Add(new GeometryDrawing(voidBrush, null, Geometry.Parse("M0,0 H1200 V800 H0 Z")));

            // Mapped to the full 1200x800 rectangle, the center is (288,384) and the radii are 696
            // by 576 px. The origin sits slightly up and left of the center, which skews the
            // highlight.
            var bloodBrush = new RadialGradientBrush
            {
                Center = new Point(0.24, 0.48),
                GradientOrigin = new Point(0.22, 0.46),
                RadiusX = 0.58,
                RadiusY = 0.72
            };
            bloodBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x22, 0xD5, 0x2F, 0x46), 0.0));
            bloodBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x0F, 0x18, 0x1E, 0x22), 0.48));
            bloodBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x00, 0x00, 0x00), 1.0));
            drawing.Children.Add(new GeometryDrawing(bloodBrush, null, Geometry.Parse("M0,0 H1200 V800 H0 Z")));

            // The origin equals the center (960,272), so the falloff is even across radii of 600
            // by 480 px.
            var steelBrush = new RadialGradientBrush
            {
                Center = new Point(0.80, 0.34),
                GradientOrigin = new Point(0.80, 0.34),
                RadiusX = 0.50,
                RadiusY = 0.60
            };
            steelBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x14, 0xC4, 0xD0, 0xD6), 0.0));
            steelBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x00, 0x00, 0x00), 1.0));
            drawing.Children.Add(new GeometryDrawing(steelBrush, null, Geometry.Parse("M0,0 H1200 V800 H0 Z")));

            // Round caps soften the ends of the open curves that these pens stroke.
            var edgePen = new Pen(new SolidColorBrush(Color.FromArgb(0x21, 0x98, 0xA5, 0xAC)), 2.2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            var bloodEdgePen = new Pen(new SolidColorBrush(Color.FromArgb(0x1F, 0xD5, 0x2F, 0x46)), 2.0)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };

            // The left curve rises from (44,664) to a point at (560,267), then turns back down to
            // (309,736). The right curve follows a similar form from (1150,594) through (799,256)
            // to (975,685).
            drawing.Children.Add(new GeometryDrawing(null, edgePen, Geometry.Parse("M44,664 C190,600 278,534 308,449 C339,361 427,299 560,267 C454,327 415,407 446,501 C477,594 430,670 309,736")));
            drawing.Children.Add(new GeometryDrawing(null, bloodEdgePen, Geometry.Parse("M1150,594 C1034,548 970,490 960,420 C949,346 896,291 799,256 C884,320 906,390 871,464 C837,537 870,612 975,685")));

            // Two 1 px rules run the full width, 18 px in from the bottom and top edges.
            drawing.Children.Add(new GeometryDrawing(null,
                new Pen(new SolidColorBrush(Color.FromArgb(0x24, 0x5E, 0x68, 0x70)), 1.0),
                Geometry.Parse("M0,782 H1200 M0,18 H1200")));

            // All children are added by this point, so freezing here cannot block a later
            // addition.
            if (drawing.CanFreeze)
            {
                drawing.Freeze();
            }

            var brush = new DrawingBrush(drawing)
            {
                Viewbox = new Rect(0, 0, 1200, 800),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.UniformToFill
            };

            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }
    }
}

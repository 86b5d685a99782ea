// Stand-in for the CAD host's geometry kernel (RhinoCommon): TextEntity and TextJustification.
using System;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    [Flags]
    public enum TextJustification
    {
        None = 0, Left = 1, Center = 2, Right = 4,
        Bottom = 65536, Middle = 131072, Top = 262144,
        BottomLeft = Bottom | Left, BottomCenter = Bottom | Center, BottomRight = Bottom | Right,
        MiddleLeft = Middle | Left, MiddleCenter = Middle | Center, MiddleRight = Middle | Right,
        TopLeft = Top | Left, TopCenter = Top | Center, TopRight = Top | Right
    }

    // Text on a plane; its box is estimated: 0.6 * height per character along X, lines along Y.
    public class TextEntity : GeometryBase
    {
        public const double CharWidthFactor = 0.6, LineSpacingFactor = 1.6;

        public TextEntity() { }
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = "";
        public string Text { get => PlainText; set => PlainText = value; }
        public double TextHeight { get; set; } = 1.0;
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        public int DimensionStyleIndex { get; set; }
        public Guid DimensionStyleId { get; set; }
        public bool TextIsWrapped { get; set; }
        public double FormatWidth { get; set; }

        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            if (rotationRadians != 0) plane.Rotate(rotationRadians, plane.ZAxis);
            return new TextEntity
            {
                PlainText = text ?? "", Plane = plane, TextHeight = style != null && style.TextHeight > 0 ? style.TextHeight : 1.0,
                DimensionStyleIndex = style?.Index ?? 0, DimensionStyleId = style?.Id ?? Guid.Empty, TextIsWrapped = wrapped, FormatWidth = rectWidth
            };
        }

        // Width and height of the text block in plane units.
        public void GetTextSize(out double width, out double height)
        {
            var lines = (PlainText ?? "").Replace("\r\n", "\n").Split('\n');
            int chars = 0; foreach (var l in lines) chars = Math.Max(chars, l.Length);
            width = CharWidthFactor * TextHeight * chars;
            if (TextIsWrapped && FormatWidth > 0) width = Math.Min(width, FormatWidth);
            height = TextHeight * (1 + LineSpacingFactor * (lines.Length - 1));
        }

        // The four corners of the text block: lower left, lower right, upper right, upper left.
        public Point3d[] GetCorners()
        {
            GetTextSize(out var w, out var h);
            var j = Justification;
            double x0 = (j & TextJustification.Right) != 0 ? -w : (j & TextJustification.Center) != 0 ? -w / 2 : 0;
            double y0 = (j & TextJustification.Top) != 0 ? -h : (j & TextJustification.Middle) != 0 ? -h / 2 : 0;
            var p = Plane;
            return new[] { p.PointAt(x0, y0), p.PointAt(x0 + w, y0), p.PointAt(x0 + w, y0 + h), p.PointAt(x0, y0 + h) };
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(GetCorners());

        // Moves the plane; a uniform scale also scales the text height.
        public override bool Transform(Transform xform)
        {
            var p = Plane;
            double s = (xform * p.XAxis).Length;
            if (!p.Transform(xform)) return false;
            Plane = p;
            if (s > 0 && Math.Abs(s - 1) > 1e-12) TextHeight *= s;
            return true;
        }
        public override GeometryBase Duplicate() => CloneBase();
        public override bool IsValid => PlainText != null && TextHeight > 0;
    }
}

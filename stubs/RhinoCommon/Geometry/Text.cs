// Stand-in for the CAD host's geometry kernel (RhinoCommon): TextEntity and TextJustification.
using System;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    [Flags]
    public enum TextJustification
    {
        Left = 1, Center = 2, Right = 4,
        Bottom = 65536, Middle = 131072, Top = 262144,
        BottomLeft = Bottom | Left
    }

    // Text on a plane; its box is estimated: 0.6 * height per character along X, lines along Y.
    public class TextEntity : GeometryBase
    {
        public const double CharWidthFactor = 0.6, LineSpacingFactor = 1.6;

        public TextEntity() { }
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = "";
        public double TextHeight { get; set; } = 1.0;
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;

        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians) =>
            new TextEntity { PlainText = text ?? "", Plane = plane, TextHeight = style?.TextHeight ?? 1.0 };

        // Width and height of the text block in plane units.
        public void GetTextSize(out double width, out double height)
        {
            var lines = (PlainText ?? "").Replace("\r\n", "\n").Split('\n');
            int chars = 0; foreach (var l in lines) chars = Math.Max(chars, l.Length);
            width = CharWidthFactor * TextHeight * chars;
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
    }
}

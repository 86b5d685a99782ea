// Stand-in for the CAD host's geometry kernel (RhinoCommon): Plane, Transform and BoundingBox.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Plane
    {
        Point3d o; Vector3d x, y, z;

        // X along xDirection, Y the part of yDirection perpendicular to it, Z = X x Y.
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            o = origin;
            x = xDirection; x.Unitize();
            y = yDirection - x * (yDirection * x); y.Unitize();
            z = Vector3d.CrossProduct(x, y); z.Unitize();
        }

        /// <summary>
        /// The X axis is world X, or world Y when the normal is within about 25 degrees of X, with
        /// its normal component removed, and Y is Z x X. RhinoCommon picks its own perpendicular to
        /// the normal, so X and Y can differ from the host's plane while the origin and Z agree.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            o = origin;
            z = normal; z.Unitize();
            var a = Math.Abs(z.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
            x = a - z * (a * z); x.Unitize();
            y = Vector3d.CrossProduct(z, x); y.Unitize();
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        public Point3d Origin { get => o; set => o = value; }
        /// <summary>
        /// Only a setter here, unlike RhinoCommon, where OriginZ can also be read. Setting it moves
        /// the origin along world Z and leaves all three axes unchanged.
        /// </summary>
        public double OriginZ { set => o.Z = value; }
        public Vector3d XAxis => x;
        public Vector3d YAxis => y;
        public Vector3d ZAxis => z;

        public Point3d PointAt(double u, double v) => o + x * u + y * v;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - o; s = d * x; t = d * y; return true;
        }
        public double DistanceTo(Point3d p) => (p - o) * z; // signed

        public bool Transform(Transform xform)
        {
            var no = xform * o;
            var nx = xform * (o + x) - no;
            var ny = xform * (o + y) - no;
            if (Vector3d.CrossProduct(nx, ny).Length < 1e-12) return false;
            this = new Plane(no, nx, ny);
            return true;
        }
    }

    [System.Runtime.CompilerServices.InlineArray(16)]
    internal struct Mat16 { double e0; }

    // 4x4 row-major matrix acting on column vectors; a * b applies b first. default(Transform) is all zero.
    public struct Transform
    {
        Mat16 m;

        public Transform(double diagonal) { m = default; m[0] = m[5] = m[10] = diagonal; m[15] = 1; }

        public double this[int row, int col] => m[row * 4 + col];
        public double M13 => m[7];

        public static Transform Identity => new Transform(1.0);

        public static Transform Translation(Vector3d v) => Translation(v.X, v.Y, v.Z);
        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity; t.m[3] = dx; t.m[7] = dy; t.m[11] = dz; return t;
        }

        public static Transform Scale(Point3d anchor, double s)
        {
            var t = Identity;
            t.m[0] = t.m[5] = t.m[10] = s;
            t.m[3] = anchor.X * (1 - s); t.m[7] = anchor.Y * (1 - s); t.m[11] = anchor.Z * (1 - s);
            return t;
        }

        // Right-handed rotation about axis through center (Rodrigues).
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            if (!axis.Unitize()) return Identity;
            double c = Math.Cos(angle), s = Math.Sin(angle), C = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r.m[0] = c + x * x * C; r.m[1] = x * y * C - z * s; r.m[2] = x * z * C + y * s;
            r.m[4] = y * x * C + z * s; r.m[5] = c + y * y * C; r.m[6] = y * z * C - x * s;
            r.m[8] = z * x * C - y * s; r.m[9] = z * y * C + x * s; r.m[10] = c + z * z * C;
            return Translation(center - Point3d.Origin) * r * Translation(Point3d.Origin - center);
        }

        // Maps plane0's frame onto plane1's: origin to origin, axes to axes.
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Vector3d[] a = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, b = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            var r = Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    double v = 0;
                    for (int k = 0; k < 3; k++) v += Comp(b[k], i) * Comp(a[k], j);
                    r.m[i * 4 + j] = v;
                }
            return Translation(plane1.Origin - Point3d.Origin) * r * Translation(Point3d.Origin - plane0.Origin);
        }

        // Orthogonal projection onto the plane.
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.ZAxis; n.Unitize();
            var t = Identity;
            double d = (plane.Origin - Point3d.Origin) * n;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) t.m[i * 4 + j] = (i == j ? 1 : 0) - Comp(n, i) * Comp(n, j);
                t.m[i * 4 + 3] = d * Comp(n, i);
            }
            return t;
        }

        static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

        public static Transform operator *(Transform a, Transform b)
        {
            var r = default(Transform);
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double v = 0;
                    for (int k = 0; k < 4; k++) v += a[i, k] * b[k, j];
                    r.m[i * 4 + j] = v;
                }
            return r;
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            var m = t.m;
            double x = m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3];
            double y = m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7];
            double z = m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11];
            double w = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
            if (w != 1 && w != 0) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        public static Vector3d operator *(Transform t, Vector3d v)
        {
            var m = t.m;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }
    }

    public struct BoundingBox
    {
        Point3d min, max;
        public BoundingBox(Point3d min, Point3d max) { this.min = min; this.max = max; }
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            if (points != null) foreach (var p in points) Union(p);
        }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public Point3d Min => min;
        public Point3d Max => max;
        public bool IsValid => min.IsValid && max.IsValid && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;
        public Point3d Center => new Point3d(0.5 * (min.X + max.X), 0.5 * (min.Y + max.Y), 0.5 * (min.Z + max.Z));

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            min = new Point3d(Math.Min(min.X, other.min.X), Math.Min(min.Y, other.min.Y), Math.Min(min.Z, other.min.Z));
            max = new Point3d(Math.Max(max.X, other.max.X), Math.Max(max.Y, other.max.Y), Math.Max(max.Z, other.max.Z));
        }
        public void Union(Point3d p) { if (p.IsValid) Union(new BoundingBox(p, p)); }

        // Bottom face counter-clockwise from Min, then the top face.
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            double x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
            return new[] {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1) };
        }

        public void Inflate(double d) { if (IsValid) { min -= new Vector3d(d, d, d); max += new Vector3d(d, d, d); } }
    }
}

// Stand-in for the CAD host's geometry kernel (RhinoCommon): Point3d, Point2d, Vector3d, Ray3d and Interval.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        double x, y, z;
        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// X has only a getter in this stub, while RhinoCommon's Point3d lets X be set like Y and
        /// Z.
        /// </summary>
        public double X => x;
        public double Y { get => y; set => y = value; }
        public double Z { get => z; set => z = value; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(x) && RhinoMath.IsValidDouble(y) && RhinoMath.IsValidDouble(z);
        public double DistanceTo(Point3d o) => Math.Sqrt(DistanceToSquared(o));
        public double DistanceToSquared(Point3d o) { double dx = x - o.x, dy = y - o.y, dz = z - o.z; return dx * dx + dy * dy + dz * dz; }
        public void Transform(Transform xform) { this = xform * this; }

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.x + v.X, p.y + v.Y, p.z + v.Z);
        public static Point3d operator +(Point3d p, Point3d q) => new Point3d(p.x + q.x, p.y + q.y, p.z + q.z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.x - v.X, p.y - v.Y, p.z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.x - q.x, p.y - q.y, p.z - q.z);
        public static Point3d operator /(Point3d p, double s) => new Point3d(p.x / s, p.y / s, p.z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", x, y, z);
    }

    /// <summary>
    /// This Point2d has no X or Y accessors and only measures distance, unlike RhinoCommon's
    /// Point2d, whose coordinates can be read and set.
    /// </summary>
    public struct Point2d
    {
        double x, y;
        public Point2d(double x, double y) { this.x = x; this.y = y; }
        public double DistanceTo(Point2d o) { double dx = x - o.x, dy = y - o.y; return Math.Sqrt(dx * dx + dy * dy); }
    }

    public struct Vector3d
    {
        double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// X and Y of this Vector3d are read-only, unlike RhinoCommon's Vector3d, where all three
        /// components have setters.
        /// </summary>
        public double X => x;
        public double Y => y;
        public double Z { get => z; set => z = value; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public bool IsValid => RhinoMath.IsValidDouble(x) && RhinoMath.IsValidDouble(y) && RhinoMath.IsValidDouble(z);
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public double SquareLength => x * x + y * y + z * z;
        public bool IsZero => x == 0 && y == 0 && z == 0;

        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || double.IsInfinity(l) || !IsValid) return false;
            x /= l; y /= l; z /= l;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        // Signed angle from a to b measured counter-clockwise about the plane's normal, 0..2pi.
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            var n = plane.ZAxis;
            a -= n * (a * n);
            b -= n * (b * n);
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            double ang = Math.Atan2(CrossProduct(a, b) * n, a * b);
            if (ang < 0) ang += 2 * Math.PI;
            return ang;
        }

        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.x * s, a.y * s, a.z * s);
        public static double operator *(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
    }

    public struct Interval
    {
        double t0, t1;
        public Interval(double t0, double t1) { this.t0 = t0; this.t1 = t1; }
        public double Min => Math.Min(t0, t1);
        public double Max => Math.Max(t0, t1);
    }
}

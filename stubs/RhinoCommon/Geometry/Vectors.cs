// Stand-in for the CAD host's geometry kernel (RhinoCommon): Point3d, Point2d, Vector3d, Ray3d and Interval.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        double x, y, z;
        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public Point3d(Point3d p) : this(p.x, p.y, p.z) { }
        public double X { get => x; set => x = value; }
        public double Y { get => y; set => y = value; }
        public double Z { get => z; set => z = value; }
        public double this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : i == 2 ? z : throw new IndexOutOfRangeException();
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else throw new IndexOutOfRangeException(); }
        }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(x) && RhinoMath.IsValidDouble(y) && RhinoMath.IsValidDouble(z);
        public double DistanceTo(Point3d o) => Math.Sqrt(DistanceToSquared(o));
        public double DistanceToSquared(Point3d o) { double dx = x - o.x, dy = y - o.y, dz = z - o.z; return dx * dx + dy * dy + dz * dz; }
        public void Transform(Transform xform) { this = xform * this; }
        public bool EpsilonEquals(Point3d o, double eps) => Math.Abs(x - o.x) <= eps && Math.Abs(y - o.y) <= eps && Math.Abs(z - o.z) <= eps;

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.x + v.X, p.y + v.Y, p.z + v.Z);
        public static Point3d operator +(Point3d p, Point3d q) => new Point3d(p.x + q.x, p.y + q.y, p.z + q.z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.x - v.X, p.y - v.Y, p.z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.x - q.x, p.y - q.y, p.z - q.z);
        public static Point3d operator -(Point3d p) => new Point3d(-p.x, -p.y, -p.z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.x * s, p.y * s, p.z * s);
        public static Point3d operator *(double s, Point3d p) => new Point3d(p.x * s, p.y * s, p.z * s);
        public static Point3d operator /(Point3d p, double s) => new Point3d(p.x / s, p.y / s, p.z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.x, p.y, p.z);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", x, y, z);
    }

    public struct Point2d : IEquatable<Point2d>
    {
        double x, y;
        public Point2d(double x, double y) { this.x = x; this.y = y; }
        public Point2d(Point3d p) : this(p.X, p.Y) { }
        public double X { get => x; set => x = value; }
        public double Y { get => y; set => y = value; }
        public static Point2d Origin => new Point2d(0, 0);
        public bool IsValid => RhinoMath.IsValidDouble(x) && RhinoMath.IsValidDouble(y);
        public double DistanceTo(Point2d o) { double dx = x - o.x, dy = y - o.y; return Math.Sqrt(dx * dx + dy * dy); }
        public static bool operator ==(Point2d a, Point2d b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public bool Equals(Point2d o) => this == o;
        public override bool Equals(object obj) => obj is Point2d p && this == p;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", x, y);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public Vector3d(Vector3d v) : this(v.x, v.y, v.z) { }
        public double X { get => x; set => x = value; }
        public double Y { get => y; set => y = value; }
        public double Z { get => z; set => z = value; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(x) && RhinoMath.IsValidDouble(y) && RhinoMath.IsValidDouble(z);
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public double SquareLength => x * x + y * y + z * z;
        public bool IsZero => x == 0 && y == 0 && z == 0;
        public bool IsTiny(double tol = RhinoMath.ZeroTolerance) => Math.Abs(x) <= tol && Math.Abs(y) <= tol && Math.Abs(z) <= tol;

        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || double.IsInfinity(l) || !IsValid) return false;
            x /= l; y /= l; z /= l;
            return true;
        }
        public bool Reverse() { x = -x; y = -y; z = -z; return true; }
        public void Transform(Transform xform) { this = xform * this; }
        public bool IsParallelTo(Vector3d o, double angleTol = RhinoMath.DefaultAngleTolerance)
        {
            double a = VectorAngle(this, o);
            return a <= angleTol || a >= Math.PI - angleTol;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static double Multiply(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;

        // Unsigned angle 0..pi.
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            return Math.Acos(RhinoMath.Clamp(a * b, -1.0, 1.0));
        }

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

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Point3d operator +(Vector3d v, Point3d p) => new Point3d(p.X + v.x, p.Y + v.y, p.Z + v.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.x * s, a.y * s, a.z * s);
        public static Vector3d operator *(double s, Vector3d a) => new Vector3d(a.x * s, a.y * s, a.z * s);
        public static double operator *(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.x / s, a.y / s, a.z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.x, v.y, v.z);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", x, y, z);
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; set; }
        public Vector3d Direction { get; set; }
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Interval : IEquatable<Interval>
    {
        double t0, t1;
        public Interval(double t0, double t1) { this.t0 = t0; this.t1 = t1; }
        public double T0 { get => t0; set => t0 = value; }
        public double T1 { get => t1; set => t1 = value; }
        public double this[int i] => i == 0 ? t0 : t1;
        public double Min => Math.Min(t0, t1);
        public double Max => Math.Max(t0, t1);
        public double Length => t1 - t0;
        public double Mid => 0.5 * (t0 + t1);
        public bool IsValid => RhinoMath.IsValidDouble(t0) && RhinoMath.IsValidDouble(t1);
        public bool IsIncreasing => t0 < t1;
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double ParameterAt(double normalized) => t0 + normalized * (t1 - t0);
        public double NormalizedParameterAt(double t) => t1 == t0 ? 0.0 : (t - t0) / (t1 - t0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public void Swap() { var s = t0; t0 = t1; t1 = s; }
        public static bool operator ==(Interval a, Interval b) => a.t0 == b.t0 && a.t1 == b.t1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public bool Equals(Interval o) => this == o;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => HashCode.Combine(t0, t1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", t0, t1);
    }
}

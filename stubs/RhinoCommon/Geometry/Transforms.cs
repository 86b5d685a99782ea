// Stand-in for the CAD host's geometry kernel (RhinoCommon): Plane, Transform and BoundingBox.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Plane : IEquatable<Plane>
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

        public Plane(Point3d origin, Vector3d normal)
        {
            o = origin;
            z = normal; z.Unitize();
            var a = Math.Abs(z.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
            x = a - z * (a * z); x.Unitize();
            y = Vector3d.CrossProduct(z, x); y.Unitize();
        }

        public Plane(Plane other) { this = other; }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane Unset => new Plane { o = Point3d.Unset, x = Vector3d.Unset, y = Vector3d.Unset, z = Vector3d.Unset };

        public Point3d Origin { get => o; set => o = value; }
        public double OriginX { get => o.X; set => o.X = value; }
        public double OriginY { get => o.Y; set => o.Y = value; }
        public double OriginZ { get => o.Z; set => o.Z = value; }
        public Vector3d XAxis { get => x; set => x = value; }
        public Vector3d YAxis { get => y; set => y = value; }
        public Vector3d ZAxis { get => z; set => z = value; }
        public Vector3d Normal => z;
        public bool IsValid => o.IsValid && Math.Abs(x.Length - 1) < 1e-6 && Math.Abs(y.Length - 1) < 1e-6 && Math.Abs(z.Length - 1) < 1e-6;

        public Point3d PointAt(double u, double v) => o + x * u + y * v;
        public Point3d PointAt(double u, double v, double w) => o + x * u + y * v + z * w;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - o; s = d * x; t = d * y; return true;
        }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out var s, out var t); return PointAt(s, t); }
        public double DistanceTo(Point3d p) => (p - o) * z; // signed
        public void Flip() { var t = x; x = y; y = t; z = -z; }

        public bool Transform(Transform xform)
        {
            var no = xform * o;
            var nx = xform * (o + x) - no;
            var ny = xform * (o + y) - no;
            if (Vector3d.CrossProduct(nx, ny).Length < 1e-12) return false;
            this = new Plane(no, nx, ny);
            return true;
        }
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, o));

        public static bool operator ==(Plane a, Plane b) => a.o == b.o && a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane p) => this == p;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => HashCode.Combine(o, x, y);
        public override string ToString() => $"Origin={o} XAxis={x}, YAxis={y}, ZAxis={z}";
    }

    [System.Runtime.CompilerServices.InlineArray(16)]
    internal struct Mat16 { double e0; }

    // 4x4 row-major matrix acting on column vectors; a * b applies b first. default(Transform) is all zero.
    public struct Transform : IEquatable<Transform>
    {
        Mat16 m;

        public Transform(double diagonal) { m = default; m[0] = m[5] = m[10] = diagonal; m[15] = 1; }

        public double this[int row, int col] { get => m[row * 4 + col]; set => m[row * 4 + col] = value; }
        public double M00 { get => m[0]; set => m[0] = value; }
        public double M01 { get => m[1]; set => m[1] = value; }
        public double M02 { get => m[2]; set => m[2] = value; }
        public double M03 { get => m[3]; set => m[3] = value; }
        public double M10 { get => m[4]; set => m[4] = value; }
        public double M11 { get => m[5]; set => m[5] = value; }
        public double M12 { get => m[6]; set => m[6] = value; }
        public double M13 { get => m[7]; set => m[7] = value; }
        public double M20 { get => m[8]; set => m[8] = value; }
        public double M21 { get => m[9]; set => m[9] = value; }
        public double M22 { get => m[10]; set => m[10] = value; }
        public double M23 { get => m[11]; set => m[11] = value; }
        public double M30 { get => m[12]; set => m[12] = value; }
        public double M31 { get => m[13]; set => m[13] = value; }
        public double M32 { get => m[14]; set => m[14] = value; }
        public double M33 { get => m[15]; set => m[15] = value; }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => default;
        public bool IsIdentity { get { for (int i = 0; i < 16; i++) if (m[i] != (i % 5 == 0 ? 1 : 0)) return false; return true; } }
        public bool IsValid { get { for (int i = 0; i < 16; i++) if (!RhinoMath.IsValidDouble(m[i])) return false; return true; } }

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
        public static Transform Scale(Plane plane, double sx, double sy, double sz)
        {
            var d = Identity; d.m[0] = sx; d.m[5] = sy; d.m[10] = sz;
            return PlaneToPlane(Plane.WorldXY, plane) * d * PlaneToPlane(plane, Plane.WorldXY);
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
        public static Transform Rotation(double angle, Point3d center) => Rotation(angle, Vector3d.ZAxis, center);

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

        public static Transform Mirror(Plane plane)
        {
            var n = plane.ZAxis; n.Unitize();
            var t = Identity;
            double d = (plane.Origin - Point3d.Origin) * n;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) t.m[i * 4 + j] = (i == j ? 1 : 0) - 2 * Comp(n, i) * Comp(n, j);
                t.m[i * 4 + 3] = 2 * d * Comp(n, i);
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

        // Gauss-Jordan with partial pivoting.
        public bool TryGetInverse(out Transform inverse)
        {
            var a = m;
            var b = Identity.m;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) { inverse = Identity; return false; }
                for (int k = 0; k < 4; k++)
                {
                    (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                    (b[c * 4 + k], b[p * 4 + k]) = (b[p * 4 + k], b[c * 4 + k]);
                }
                double f = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= f; b[c * 4 + k] /= f; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double g = a[r * 4 + c];
                    if (g == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= g * a[c * 4 + k]; b[r * 4 + k] -= g * b[c * 4 + k]; }
                }
            }
            inverse = default; inverse.m = b;
            return true;
        }

        public bool Equals(Transform o) { for (int i = 0; i < 16; i++) if (m[i] != o.m[i]) return false; return true; }
        public override bool Equals(object obj) => obj is Transform t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(m[0], m[3], m[7], m[11]);
        public static bool operator ==(Transform a, Transform b) => a.Equals(b);
        public static bool operator !=(Transform a, Transform b) => !a.Equals(b);
        public override string ToString()
        {
            var s = new string[4];
            for (int r = 0; r < 4; r++) s[r] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", this[r, 0], this[r, 1], this[r, 2], this[r, 3]);
            return string.Join(" / ", s);
        }
    }

    public struct BoundingBox
    {
        Point3d min, max;
        public BoundingBox(Point3d min, Point3d max) { this.min = min; this.max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            if (points != null) foreach (var p in points) Union(p);
        }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public Point3d Min { get => min; set => min = value; }
        public Point3d Max { get => max; set => max = value; }
        public bool IsValid => min.IsValid && max.IsValid && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;
        public Point3d Center => new Point3d(0.5 * (min.X + max.X), 0.5 * (min.Y + max.Y), 0.5 * (min.Z + max.Z));
        public Vector3d Diagonal => max - min;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            min = new Point3d(Math.Min(min.X, other.min.X), Math.Min(min.Y, other.min.Y), Math.Min(min.Z, other.min.Z));
            max = new Point3d(Math.Max(max.X, other.max.X), Math.Max(max.Y, other.max.Y), Math.Max(max.Z, other.max.Z));
        }
        public void Union(Point3d p) { if (p.IsValid) Union(new BoundingBox(p, p)); }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public static BoundingBox Union(BoundingBox a, Point3d p) { a.Union(p); return a; }

        // Bottom face counter-clockwise from Min, then the top face.
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            double x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
            return new[] {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1) };
        }

        public bool Contains(Point3d p) => IsValid && p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y && p.Z >= min.Z && p.Z <= max.Z;
        public void Inflate(double d) { if (IsValid) { min -= new Vector3d(d, d, d); max += new Vector3d(d, d, d); } }

        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            var c = GetCorners();
            for (int i = 0; i < 8; i++) c[i] = xform * c[i];
            this = new BoundingBox(c);
            return true;
        }

        public override string ToString() => $"{min} - {max}";
    }
}

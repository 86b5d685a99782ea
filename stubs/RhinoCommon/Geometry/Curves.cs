// Stand-in for the CAD host's geometry kernel (RhinoCommon): GeometryBase, Line, Polyline and the polyline-held curves.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        Dictionary<string, string> userStrings = new Dictionary<string, string>();

        public abstract bool Transform(Transform xform);
        public abstract GeometryBase Duplicate();
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public virtual bool IsValid => true;
        public BoundingBox GetBoundingBox(Transform xform) { var b = GetBoundingBox(true); b.Transform(xform); return b; }

        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(x, y, z));
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public bool Scale(double factor) => Transform(Geometry.Transform.Scale(Point3d.Origin, factor));

        // A null value removes the key.
        public bool SetUserString(string key, string value)
        {
            if (key == null) return false;
            if (value == null) userStrings.Remove(key); else userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => key != null && userStrings.TryGetValue(key, out var v) ? v : null;
        public int UserStringCount => userStrings.Count;
        public NameValueCollection GetUserStrings()
        {
            var c = new NameValueCollection();
            foreach (var kv in userStrings) c.Add(kv.Key, kv.Value);
            return c;
        }

        // Shallow clone with its own copy of the user strings; subclasses deep-copy their own data.
        protected GeometryBase CloneBase()
        {
            var g = (GeometryBase)MemberwiseClone();
            g.userStrings = new Dictionary<string, string>(userStrings);
            return g;
        }

        public void Dispose() { }
    }

    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d from, Vector3d direction, double length) { From = from; direction.Unitize(); To = from + direction * length; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction; double l2 = d.SquareLength;
            return l2 > 0 ? ((p - From) * d) / l2 : 0.0;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = RhinoMath.Clamp(t, 0, 1);
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => p.DistanceTo(ClosestPoint(p, limitToFiniteSegment));
        public void Flip() { var t = From; From = To; To = t; }
        public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To });
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line o) => this == o;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => HashCode.Combine(From, To);
        public override string ToString() => $"{From},{To}";
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsValid => Count >= 2 && this.All(p => p.IsValid) && Length > 0;
        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= Curve.ClosedTolerance;
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public int SegmentCount => Math.Max(0, Count - 1);
        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public Line SegmentAt(int i) => new Line(this[i], this[i + 1]);
        public Line[] GetSegments() => Enumerable.Range(0, SegmentCount).Select(SegmentAt).ToArray();
        public BoundingBox BoundingBox => new BoundingBox(this);
        public Polyline Duplicate() => new Polyline(this);
        public void Transform(Transform xform) { for (int i = 0; i < Count; i++) this[i] = xform * this[i]; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    }

    // Every curve is held as a polyline. Parameter t = arc length from the start; Domain = [0, length].
    public abstract partial class Curve : GeometryBase
    {
        internal const double ClosedTolerance = 1e-8;
        internal List<Point3d> P = new List<Point3d>();

        protected Curve() { }
        internal Curve(IEnumerable<Point3d> points) { if (points != null) P.AddRange(points); }

        public override GeometryBase Duplicate() { var c = (Curve)CloneBase(); c.P = new List<Point3d>(P); return c; }
        public Curve DuplicateCurve() => (Curve)Duplicate();
        public override bool Transform(Transform xform) { for (int i = 0; i < P.Count; i++) P[i] = xform * P[i]; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(P);
        public override bool IsValid
        {
            get
            {
                if (P.Count < 2 || P.Any(p => !p.IsValid)) return false;
                for (int i = 1; i < P.Count; i++) if (P[i] != P[0]) return true;
                return false;
            }
        }

        public bool IsClosed => P.Count >= 4 && P[0].DistanceTo(P[P.Count - 1]) <= ClosedTolerance;
        public Point3d PointAtStart => P.Count > 0 ? P[0] : Point3d.Unset;
        public Point3d PointAtEnd => P.Count > 0 ? P[P.Count - 1] : Point3d.Unset;
        public Interval Domain => new Interval(0, GetLength());
        public int PointCount => P.Count;
        public int SpanCount => Math.Max(0, P.Count - 1);
        public int Degree => 1;

        public double GetLength() { double l = 0; for (int i = 1; i < P.Count; i++) l += P[i - 1].DistanceTo(P[i]); return l; }

        public Point3d PointAt(double t)
        {
            if (P.Count == 0) return Point3d.Unset;
            if (t <= 0) return P[0];
            double acc = 0;
            for (int i = 1; i < P.Count; i++)
            {
                double l = P[i - 1].DistanceTo(P[i]);
                if (l > 0 && t <= acc + l) return P[i - 1] + (P[i] - P[i - 1]) * ((t - acc) / l);
                acc += l;
            }
            return P[P.Count - 1];
        }
        public Point3d PointAtLength(double length) => PointAt(length);
        public Point3d PointAtNormalizedLength(double s) => PointAt(RhinoMath.Clamp(s, 0, 1) * GetLength());
        public bool NormalizedLengthParameter(double s, out double t) { t = s * GetLength(); return true; }
        public bool LengthParameter(double length, out double t) { t = length; return length >= 0 && length <= GetLength(); }

        public Vector3d TangentAt(double t)
        {
            double acc = 0; Vector3d last = Vector3d.Zero;
            for (int i = 1; i < P.Count; i++)
            {
                double l = P[i - 1].DistanceTo(P[i]);
                if (l <= 0) continue;
                last = (P[i] - P[i - 1]) / l;
                if (t <= acc + l) return last;
                acc += l;
            }
            return last;
        }

        // Closest point over all segments; t is its arc-length parameter.
        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            if (P.Count == 0 || !testPoint.IsValid) return false;
            double best = double.MaxValue, acc = 0;
            if (P.Count == 1) return true;
            for (int i = 1; i < P.Count; i++)
            {
                var seg = new Line(P[i - 1], P[i]);
                double l = seg.Length, s = RhinoMath.Clamp(seg.ClosestParameter(testPoint), 0, 1);
                double d = testPoint.DistanceToSquared(seg.PointAt(s));
                if (d < best) { best = d; t = acc + s * l; }
                acc += l;
            }
            return true;
        }
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            if (!ClosestPoint(testPoint, out t)) return false;
            return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }

        public bool Reverse() { P.Reverse(); return true; }

        // Polyline vertices without repeats; a positive maximumLength subdivides longer edges.
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            if (!IsValid) return null;
            var r = new List<Point3d> { P[0] };
            for (int i = 1; i < P.Count; i++)
            {
                var a = r[r.Count - 1]; var b = P[i];
                double l = a.DistanceTo(b);
                if (l <= 1e-12) continue;
                int n = maximumLength > 0 ? (int)Math.Ceiling(l / maximumLength) : 1;
                for (int k = 1; k < n; k++) r.Add(a + (b - a) * ((double)k / n));
                r.Add(b);
            }
            return new PolylineCurve(r);
        }
        public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(P); return IsValid; }
        public bool IsPolyline() => true;
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(P);

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, 1e-6);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.WorldXY;
            if (!IsValid) return false;
            var n = Geom.Newell(P);
            if (!n.Unitize())
            {
                // Collinear points: any plane holding the line.
                var d = P[P.Count - 1] - P[0];
                if (!d.Unitize()) return false;
                var w = Math.Abs(d.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
                plane = new Plane(P[0], d, Vector3d.CrossProduct(w, d));
                return true;
            }
            if (n.Z < 0 || (n.Z == 0 && (n.Y < 0 || (n.Y == 0 && n.X < 0)))) n = -n;
            plane = new Plane(P[0], n);
            foreach (var p in P) if (Math.Abs(plane.DistanceTo(p)) > Math.Max(tolerance, 1e-9)) return false;
            return true;
        }
        public bool IsPlanar() => TryGetPlane(out _);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        // Closes the curve: snaps the end within tolerance, otherwise adds a closing segment.
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (P.Count < 3) return false;
            if (P[0].DistanceTo(P[P.Count - 1]) <= tolerance) P[P.Count - 1] = P[0];
            else P.Add(P[0]);
            return IsClosed;
        }

        public bool SetStartPoint(Point3d p) { if (P.Count == 0) return false; P[0] = p; return true; }
        public bool SetEndPoint(Point3d p) { if (P.Count == 0) return false; P[P.Count - 1] = p; return true; }

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null) return null;
            var c = curve.DuplicateCurve();
            c.Transform(Geometry.Transform.PlanarProjection(plane));
            return c;
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 2.0 * RhinoMath.SqrtEpsilon, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        // Greedy end-to-end chaining within tolerance; pieces are reversed as needed unless preserveDirection.
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            if (inputCurves == null) return new Curve[0];
            var list = inputCurves.Where(c => c != null && c.P.Count >= 2).ToList();
            var chains = Geom.Chain(list.Select(c => c.P).ToList(), Math.Max(joinTolerance, 1e-12), !preserveDirection, out var members);
            var result = new Curve[chains.Count];
            for (int i = 0; i < chains.Count; i++)
                result[i] = members[i].Count == 1 && chains[i].SequenceEqual(list[members[i][0]].P)
                    ? list[members[i][0]].DuplicateCurve() : new PolylineCurve(chains[i]);
            return result;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve() { }
        public LineCurve(Line line) : base(new[] { line.From, line.To }) { }
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
        public Line Line { get => new Line(PointAtStart, PointAtEnd); set { P.Clear(); P.Add(value.From); P.Add(value.To); } }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
        public Polyline ToPolyline() => new Polyline(P);
        public Point3d Point(int index) => P[index];
        public void SetPoint(int index, Point3d p) => P[index] = p;
    }

    // A degree-1 NURBS curve, i.e. the polyline through its control points.
    public class NurbsCurve : Curve
    {
        public NurbsCurve() { }
        public NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var c = new NurbsCurve(points);
            if (periodic && c.P.Count > 2 && !c.IsClosed) c.P.Add(c.P[0]);
            return c.IsValid ? c : null;
        }
    }

    // Segments appended end to end; a gap to the next segment's start is bridged by a straight segment.
    public class PolyCurve : Curve
    {
        int segments;
        public PolyCurve() { }
        public int SegmentCount => segments;
        public bool Append(Line line) => AppendPoints(new[] { line.From, line.To });
        public bool Append(Curve curve) => curve != null && AppendPoints(curve.P);
        bool AppendPoints(IList<Point3d> pts)
        {
            if (pts.Count < 2) return false;
            int start = P.Count > 0 && P[P.Count - 1].DistanceTo(pts[0]) <= ClosedTolerance ? 1 : 0;
            for (int i = start; i < pts.Count; i++) P.Add(pts[i]);
            segments++;
            return true;
        }
    }
}

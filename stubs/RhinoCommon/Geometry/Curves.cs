// Stand-in for the CAD host's geometry kernel (RhinoCommon): GeometryBase, Line, Polyline and the polyline-held curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        Dictionary<string, string> userStrings = new Dictionary<string, string>();

        public abstract bool Transform(Transform xform);
        public abstract GeometryBase Duplicate();
        public abstract BoundingBox GetBoundingBox(bool accurate);

        // A null value removes the key.
        public bool SetUserString(string key, string value)
        {
            if (key == null) return false;
            if (value == null) userStrings.Remove(key); else userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => key != null && userStrings.TryGetValue(key, out var v) ? v : null;

        // Shallow clone with its own copy of the user strings; subclasses deep-copy their own data.
        protected GeometryBase CloneBase()
        {
            var g = (GeometryBase)MemberwiseClone();
            g.userStrings = new Dictionary<string, string>(userStrings);
            return g;
        }

        /// <summary>
        /// Releases nothing in this stub; RhinoCommon's GeometryBase frees its underlying native
        /// geometry when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; }
        public Point3d To { get; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction; double l2 = d.SquareLength;
            return l2 > 0 ? ((p - From) * d) / l2 : 0.0;
        }
        // Distance to the infinite line (only ever asked with limitToFiniteSegment false).
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => p.DistanceTo(PointAt(ClosestParameter(p)));
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To });
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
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
        public bool IsValid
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
        public Point3d PointAtNormalizedLength(double s) => PointAt(RhinoMath.Clamp(s, 0, 1) * GetLength());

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

        public bool Reverse() { P.Reverse(); return true; }

        // Polyline vertices without repeats.
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            // The tolerance, angle and length arguments are ignored in this stub, which returns
            // its own vertices with repeats dropped; RhinoCommon uses them to bound how closely
            // and how finely the polyline follows the curve.
            if (!IsValid) return null;
            var r = new List<Point3d> { P[0] };
            for (int i = 1; i < P.Count; i++)
                if (r[r.Count - 1].DistanceTo(P[i]) > 1e-12) r.Add(P[i]);
            return new PolylineCurve(r);
        }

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

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null) return null;
            var c = curve.DuplicateCurve();
            c.Transform(Geometry.Transform.PlanarProjection(plane));
            return c;
        }

        // Greedy end-to-end chaining within tolerance; pieces are reversed as needed.
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            if (inputCurves == null) return new Curve[0];
            var list = inputCurves.Where(c => c != null && c.P.Count >= 2).ToList();
            var chains = Geom.Chain(list.Select(c => c.P).ToList(), Math.Max(joinTolerance, 1e-12), out var members);
            var result = new Curve[chains.Count];
            for (int i = 0; i < chains.Count; i++)
                result[i] = members[i].Count == 1 && chains[i].SequenceEqual(list[members[i][0]].P)
                    ? list[members[i][0]].DuplicateCurve() : new PolylineCurve(chains[i]);
            return result;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
        public Polyline ToPolyline() => new Polyline(P);
    }

    // A degree-1 NURBS curve, i.e. the polyline through its control points.
    public class NurbsCurve : Curve
    {
        public NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    // Segments appended end to end; a gap to the next segment's start is bridged by a straight segment.
    public class PolyCurve : Curve
    {
        public PolyCurve() { }
        public bool Append(Line line) => AppendPoints(new[] { line.From, line.To });
        public bool Append(Curve curve) => curve != null && AppendPoints(curve.P);
        bool AppendPoints(IList<Point3d> pts)
        {
            if (pts.Count < 2) return false;
            int start = P.Count > 0 && P[P.Count - 1].DistanceTo(pts[0]) <= ClosedTolerance ? 1 : 0;
            for (int i = start; i < pts.Count; i++) P.Add(pts[i]);
            return true;
        }
    }
}

// Stand-in for the CAD host's geometry kernel (RhinoCommon): Intersection (BrepBrep, CurveCurve, RayShoot) and its results.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public double ParameterA { get; internal set; }
    }

    public class CurveIntersections
    {
        readonly List<IntersectionEvent> events;
        internal CurveIntersections(List<IntersectionEvent> e) { events = e; }
        public int Count => events.Count;
        public IEnumerator<IntersectionEvent> GetEnumerator() => events.GetEnumerator();
    }

    public static class Intersection
    {
        // Triangle/triangle segments of every pair, deduplicated and chained into polylines.
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            // Intersection points stay an empty array in this stub, so touching breps yield no
            // points; RhinoCommon's BrepBrep can report such isolated points.
            intersectionCurves = new Curve[0]; intersectionPoints = new Point3d[0];
            if (brepA == null || brepB == null) return false;
            if (!(tolerance > 0)) tolerance = 1e-6;
            var segs = new List<(Point3d, Point3d)>();
            var ta = brepA.T; var tb = brepB.T;
            var bb = tb.Select(t => t.Box).ToArray();
            var box = Geom.BoxOf(ta); box.Union(Geom.BoxOf(tb));
            double eps = 1e-10 * (1 + Math.Max(box.Min.DistanceTo(Point3d.Origin), box.Max.DistanceTo(Point3d.Origin)));
            foreach (var a in ta)
            {
                var ab = a.Box; ab.Inflate(eps);
                for (int j = 0; j < tb.Count; j++)
                {
                    var b = bb[j];
                    if (b.Min.X > ab.Max.X || b.Max.X < ab.Min.X || b.Min.Y > ab.Max.Y || b.Max.Y < ab.Min.Y || b.Min.Z > ab.Max.Z || b.Max.Z < ab.Min.Z) continue;
                    if (Geom.TriTri(a, tb[j], eps, out var p, out var q)) segs.Add((p, q));
                }
            }
            // The results are polylines chained from triangle-by-triangle crossings, whereas
            // RhinoCommon computes curves on the real surfaces.
            intersectionCurves = Geom.Soup(segs, tolerance).Select(c => (Curve)new PolylineCurve(c)).ToArray();
            return true;
        }

        // Crossings of the two polylines within tolerance; PointA lies on curveA.
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            // overlapTolerance is ignored here, and overlaps are judged against tolerance instead;
            // RhinoCommon uses overlapTolerance for overlap events.
            var ev = new List<IntersectionEvent>();
            if (curveA == null || curveB == null) return new CurveIntersections(ev);
            if (!(tolerance > 0)) tolerance = 1e-6;
            var A = curveA.P; var B = curveB.P;
            double la = 0;
            for (int i = 1; i < A.Count; i++)
            {
                double lenA = A[i - 1].DistanceTo(A[i]);
                for (int j = 1; j < B.Count; j++)
                {
                    if (SegSeg(A[i - 1], A[i], B[j - 1], B[j], tolerance, out var s0, out var s1))
                    {
                        // ParameterA here is the arc length along curveA's points, not the curve's
                        // own parameter that RhinoCommon reports.
                        var e = new IntersectionEvent { PointA = A[i - 1] + (A[i] - A[i - 1]) * s0, ParameterA = la + s0 * lenA };
                        if ((s1 - s0) * lenA > tolerance) e.IsOverlap = true;
                        if (!ev.Any(x => !x.IsOverlap && !e.IsOverlap && x.PointA.DistanceTo(e.PointA) <= tolerance)) ev.Add(e);
                    }
                }
                la += lenA;
            }
            return new CurveIntersections(ev.OrderBy(x => x.ParameterA).ToList());
        }

        // Closest approach of segments p0p1 and q0q1; overlaps of parallel segments give s0 < s1.
        static bool SegSeg(Point3d p0, Point3d p1, Point3d q0, Point3d q1, double tol, out double s0, out double s1)
        {
            s0 = s1 = 0;
            Vector3d u = p1 - p0, v = q1 - q0, w = p0 - q0;
            double a = u * u, b = u * v, c = v * v, d = u * w, e = v * w, den = a * c - b * b;
            if (a <= 0 || c <= 0) return false;
            if (den <= 1e-12 * a * c)
            {
                // Parallel: overlap of q's projection onto p.
                var la = new Line(p0, p1);
                if (la.DistanceTo(q0, false) > tol) return false;
                double qa = la.ClosestParameter(q0), qb = la.ClosestParameter(q1);
                double lo = Math.Max(0, Math.Min(qa, qb)), hi = Math.Min(1, Math.Max(qa, qb));
                double ext = tol / Math.Sqrt(a);
                if (lo > hi + ext) return false;
                if (lo > hi) lo = hi = (lo + hi) / 2;
                s0 = lo; s1 = hi;
                return true;
            }
            double s = RhinoMath.Clamp((b * e - c * d) / den, 0, 1);
            double t = RhinoMath.Clamp((b * s + e) / c, 0, 1);
            s = RhinoMath.Clamp((b * t - d) / a, 0, 1);
            var pa = p0 + u * s; var pb = q0 + v * t;
            if (pa.DistanceTo(pb) > tol) return false;
            s0 = s1 = s;
            return true;
        }

        // First hit on the triangles of breps and meshes (hits closer than 1e-9 ignored); null when nothing is hit.
        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections)
        {
            // Values of maxReflections above 1 change nothing here, because only the first hit is
            // returned; RhinoCommon reflects the ray and returns a point for each bounce.
            if (geometry == null || maxReflections < 1) return null;
            // Only breps and meshes yield triangles, so surfaces and extrusions are never hit
            // here; RhinoCommon's RayShoot accepts surfaces.
            var tris = geometry.Where(g => g != null).SelectMany(Geom.TrianglesOf);
            var o = ray.Position; var d = ray.Direction;
            if (!d.Unitize()) return null;
            double best = double.MaxValue;
            foreach (var t in tris)
            {
                Vector3d e1 = t.B - t.A, e2 = t.C - t.A, pv = Vector3d.CrossProduct(d, e2);
                double det = e1 * pv;
                if (Math.Abs(det) < 1e-14) continue;
                var tv = o - t.A;
                double u = (tv * pv) / det;
                if (u < -1e-12 || u > 1 + 1e-12) continue;
                var qv = Vector3d.CrossProduct(tv, e1);
                double v = (d * qv) / det;
                if (v < -1e-12 || u + v > 1 + 1e-12) continue;
                double dist = (e2 * qv) / det;
                if (dist > 1e-9 && dist < best) best = dist;
            }
            return best == double.MaxValue ? null : new[] { o + d * best };
        }
    }
}

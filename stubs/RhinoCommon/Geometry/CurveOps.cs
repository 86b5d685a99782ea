// Stand-in for the CAD host's geometry kernel (RhinoCommon): curve projection onto meshes, planar curve booleans (Clipper2), areas and hatches.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        // The mesh cut by the curtain the curve sweeps along +/-direction, as polylines ordered along the curve.
        public static Curve[] ProjectToMesh(Curve curve, Mesh mesh, Vector3d direction, double tolerance) =>
            mesh == null ? new Curve[0] : Curtain(curve, mesh.Triangles(), direction, tolerance);

        static Curve[] Curtain(Curve curve, List<Tri> tris, Vector3d d, double tol)
        {
            if (curve == null || tris.Count == 0 || !curve.IsValid || !d.Unitize()) return new Curve[0];
            if (!(tol > 0)) tol = 1e-6;
            var box = Geom.BoxOf(tris); box.Union(curve.GetBoundingBox(true));
            double scale = Math.Max(Math.Max(Math.Abs(box.Min.X), Math.Abs(box.Max.X)), Math.Max(Math.Max(Math.Abs(box.Min.Y), Math.Abs(box.Max.Y)), Math.Max(Math.Abs(box.Min.Z), Math.Abs(box.Max.Z))));
            double eps = 1e-10 * (1 + scale);
            var segs = new List<(Point3d, Point3d)>();
            var P = curve.P;
            for (int i = 1; i < P.Count; i++)
            {
                Point3d a = P[i - 1];
                var e = (P[i] - a) - d * ((P[i] - a) * d);
                double ee = e * e;
                if (ee <= eps * eps) continue;
                var n = Vector3d.CrossProduct(e, d); n.Unitize();
                foreach (var t in tris)
                {
                    if (!Geom.TriPlane(t, a, n, eps, out var p, out var q)) continue;
                    double sp = ((p - a) * e) / ee, sq = ((q - a) * e) / ee;
                    if ((sp < 0 && sq < 0) || (sp > 1 && sq > 1)) continue;
                    if (sp != sq)
                    {
                        var dq = q - p;
                        q = p + dq * ((RhinoMath.Clamp(sq, 0, 1) - sp) / (sq - sp));
                        p = p + dq * ((RhinoMath.Clamp(sp, 0, 1) - sp) / (sq - sp));
                    }
                    segs.Add((p, q));
                }
            }
            var chains = Geom.Soup(segs, tol);
            var flat = new PolylineCurve(P.Select(x => x - d * ((x - P[0]) * d)));
            double Key(Point3d x) { flat.ClosestPoint(x - d * ((x - P[0]) * d), out var k); return k; }
            foreach (var c in chains)
                if (!(c.Count >= 4 && c[0] == c[c.Count - 1]) && Key(c[0]) > Key(c[c.Count - 1])) c.Reverse();
            return chains.OrderBy(c => Key(c[0])).Select(c => (Curve)new PolylineCurve(c)).ToArray();
        }

        // Planar booleans of closed curves, computed in the plane of the first curve through Clipper2.
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) =>
            Boolean(ClipType.Difference, new[] { curveA }, new[] { curveB }, tolerance);
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance) =>
            Boolean(ClipType.Intersection, new[] { curveA }, new[] { curveB }, tolerance);

        static Curve[] Boolean(ClipType op, Curve[] subj, Curve[] clip, double tol)
        {
            var none = new Curve[0];
            if (subj.Concat(clip).Any(c => c == null || !c.IsClosed)) return none;
            if (!subj[0].TryGetPlane(out var pl, 1e9)) return none;
            var toXY = Geometry.Transform.PlaneToPlane(pl, Plane.WorldXY);
            var back = Geometry.Transform.PlaneToPlane(Plane.WorldXY, pl);
            double scale = 1;
            PathsD Paths(IEnumerable<Curve> cs)
            {
                var r = new PathsD();
                foreach (var c in cs)
                {
                    var path = new PathD();
                    for (int i = 0; i < c.P.Count - 1; i++)
                    {
                        var q = toXY * c.P[i];
                        scale = Math.Max(scale, Math.Max(Math.Abs(q.X), Math.Abs(q.Y)));
                        path.Add(new PointD(q.X, q.Y));
                    }
                    r.Add(path);
                }
                return r;
            }
            PathsD s = Paths(subj), k = Paths(clip);
            int prec = (int)RhinoMath.Clamp(Math.Floor(14 - Math.Log10(scale)), 0, 8);
            var res = op == ClipType.Difference ? Clipper.Difference(s, k, FillRule.NonZero, prec)
                    : Clipper.Intersect(s, k, FillRule.NonZero, prec);
            var outp = new List<Curve>();
            foreach (var path in res)
            {
                if (path.Count < 3 || Math.Abs(Clipper.Area(path)) <= Math.Max(tol * tol, 1e-16)) continue;
                var pts = path.Select(q => back * new Point3d(q.x, q.y, 0)).ToList();
                pts.Add(pts[0]);
                outp.Add(new PolylineCurve(pts));
            }
            return outp.ToArray();
        }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }

        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, 1e-6);

        // Polygon area in its own plane (Newell normal), so vertical curves work too; null when open.
        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            // The planar tolerance goes unused in this stub and only Area is filled in, while
            // RhinoCommon's AreaMassProperties also gives the centroid and moments of the region.
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var pts = closedPlanarCurve.P;
            var n = Geom.Newell(pts);
            double area = 0.5 * n.Length;
            return n.Unitize() ? new AreaMassProperties { Area = area } : null;
        }
    }

    // A hatch is the region of one closed planar boundary curve.
    public class Hatch : GeometryBase
    {
        public Curve Boundary { get; private set; }

        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            // The pattern index, rotation and scale are ignored in this stub, and the hatch holds
            // only its boundary; RhinoCommon's Hatch keeps the pattern index, rotation and scale
            // it was created with.
            if (curve == null || !curve.IsClosed || !curve.IsPlanar(Math.Max(tolerance, 1e-6) * 10)) return new Hatch[0];
            return new[] { new Hatch { Boundary = curve.DuplicateCurve() } };
        }

        public override bool Transform(Transform xform) { Boundary?.Transform(xform); return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => Boundary?.GetBoundingBox(accurate) ?? BoundingBox.Empty;
        public override GeometryBase Duplicate() { var h = (Hatch)CloneBase(); h.Boundary = Boundary?.DuplicateCurve(); return h; }
    }
}

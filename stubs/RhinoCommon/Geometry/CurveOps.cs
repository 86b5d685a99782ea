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
        public static Curve[] ProjectToMesh(Curve curve, IEnumerable<Mesh> meshes, Vector3d direction, double tolerance) =>
            Curtain(curve, meshes?.Where(m => m != null).SelectMany(m => m.Triangles()).ToList(), direction, tolerance);
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance) =>
            brep == null ? new Curve[0] : Curtain(curve, brep.T, direction, tolerance);

        static Curve[] Curtain(Curve curve, List<Tri> tris, Vector3d d, double tol)
        {
            if (curve == null || tris == null || tris.Count == 0 || !curve.IsValid || !d.Unitize()) return new Curve[0];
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
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance) =>
            Boolean(ClipType.Difference, new[] { curveA }, subtractors?.ToArray(), tolerance);
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance) =>
            Boolean(ClipType.Intersection, new[] { curveA }, new[] { curveB }, tolerance);
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance) =>
            Boolean(ClipType.Union, curves?.ToArray(), new Curve[0], tolerance);

        static Curve[] Boolean(ClipType op, Curve[] subj, Curve[] clip, double tol)
        {
            var none = new Curve[0];
            if (subj == null || clip == null || subj.Length == 0 || subj.Concat(clip).Any(c => c == null || !c.IsClosed)) return none;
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
                    : op == ClipType.Intersection ? Clipper.Intersect(s, k, FillRule.NonZero, prec)
                    : Clipper.Union(s, k, FillRule.NonZero, prec);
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

    public class AreaMassProperties : IDisposable
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public double AreaError => 0.0;
        public double CentroidError => 0.0;

        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, 1e-6);

        // Polygon area in its own plane (Newell normal), so vertical curves work too; null when open.
        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var pts = closedPlanarCurve.P;
            var n = Geom.Newell(pts);
            double area = 0.5 * n.Length;
            if (!n.Unitize()) return null;
            var pl = new Plane(pts[0], n);
            double cx = 0, cy = 0, a2 = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                pl.ClosestParameter(pts[i], out var x0, out var y0);
                pl.ClosestParameter(pts[i + 1], out var x1, out var y1);
                double c = x0 * y1 - x1 * y0;
                a2 += c; cx += (x0 + x1) * c; cy += (y0 + y1) * c;
            }
            var cen = Math.Abs(a2) > 0 ? pl.PointAt(cx / (3 * a2), cy / (3 * a2)) : pts[0];
            return new AreaMassProperties { Area = area, Centroid = cen };
        }
        public static AreaMassProperties Compute(Hatch hatch) => hatch == null ? null : Compute(hatch.Boundary);
        public static AreaMassProperties Compute(Mesh mesh) => mesh == null ? null : FromTris(mesh.Triangles());
        public static AreaMassProperties Compute(Brep brep) => brep == null ? null : FromTris(brep.T);

        static AreaMassProperties FromTris(List<Tri> tris)
        {
            double a = 0; var c = new Vector3d();
            foreach (var t in tris)
            {
                double ta = 0.5 * t.Normal.Length; a += ta;
                c += (Vector3d)(t.A + t.B + t.C) * (ta / 3.0);
            }
            return a > 0 ? new AreaMassProperties { Area = a, Centroid = (Point3d)(c / a) } : null;
        }
        public void Dispose() { }
    }

    // A hatch is the region of one closed planar boundary curve.
    public class Hatch : GeometryBase
    {
        public Curve Boundary { get; private set; }
        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; } = 1.0;
        public Point3d BasePoint { get; set; }

        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            if (curve == null || !curve.IsClosed || !curve.IsPlanar(Math.Max(tolerance, 1e-6) * 10)) return new Hatch[0];
            return new[] { new Hatch { Boundary = curve.DuplicateCurve(), PatternIndex = hatchPatternIndex, PatternRotation = rotationRadians, PatternScale = scale } };
        }
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance) =>
            curves == null ? new Hatch[0] : curves.SelectMany(c => Create(c, hatchPatternIndex, rotationRadians, scale, tolerance)).ToArray();

        public Curve[] Get3dCurves(bool outer) => outer && Boundary != null ? new[] { Boundary.DuplicateCurve() } : new Curve[0];
        public override bool IsValid => Boundary != null && Boundary.IsClosed;
        public override bool Transform(Transform xform) { Boundary?.Transform(xform); BasePoint = xform * BasePoint; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => Boundary?.GetBoundingBox(accurate) ?? BoundingBox.Empty;
        public override GeometryBase Duplicate() { var h = (Hatch)CloneBase(); h.Boundary = Boundary?.DuplicateCurve(); return h; }
    }
}

// Stand-in for the CAD host's geometry kernel (RhinoCommon): internal helpers (triangles, chaining, triangulation, planar cuts).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal struct Tri
    {
        public Point3d A, B, C;
        public Tri(Point3d a, Point3d b, Point3d c) { A = a; B = b; C = c; }
        public Vector3d Normal => Vector3d.CrossProduct(B - A, C - A);
        public BoundingBox Box => new BoundingBox(new[] { A, B, C });
        public Tri Map(Transform x) => new Tri(x * A, x * B, x * C);
        public Point3d this[int i] => i == 0 ? A : i == 1 ? B : C;
    }

    internal static class Geom
    {
        // Newell's normal; its length is twice the area of a planar polygon.
        public static Vector3d Newell(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            if (pts.Count < 3) return Vector3d.Zero;
            var o = pts[0];
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i] - o; var b = pts[(i + 1) % pts.Count] - o;
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        public static List<Tri> TrianglesOf(GeometryBase g)
        {
            if (g is Brep b) return b.T;
            if (g is Mesh m) return m.Triangles();
            return new List<Tri>();
        }

        public static BoundingBox BoxOf(List<Tri> tris)
        {
            var b = BoundingBox.Empty;
            foreach (var t in tris) { b.Union(t.A); b.Union(t.B); b.Union(t.C); }
            return b;
        }

        // Greedy end-to-end chaining of point lists within tol, reversing pieces as needed; members lists the pieces of each chain.
        public static List<List<Point3d>> Chain(List<List<Point3d>> pieces, double tol, out List<List<int>> members)
        {
            int n = pieces.Count; var used = new bool[n];
            var chains = new List<List<Point3d>>(); members = new List<List<int>>();
            for (int s = 0; s < n; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var ch = new List<Point3d>(pieces[s]); var mem = new List<int> { s };
                bool grew = true;
                while (grew && !(ch.Count >= 3 && ch[0].DistanceTo(ch[ch.Count - 1]) <= tol))
                {
                    grew = false;
                    for (int side = 0; side < 2 && !grew; side++)
                    {
                        var end = side == 0 ? ch[ch.Count - 1] : ch[0];
                        int best = -1; bool rev = false; double bd = tol;
                        for (int j = 0; j < n; j++)
                        {
                            if (used[j]) continue;
                            var pj = pieces[j];
                            // side 0 wants a piece starting at the chain end, side 1 one ending at the chain start.
                            double d1 = end.DistanceTo(side == 0 ? pj[0] : pj[pj.Count - 1]);
                            if (d1 <= bd) { bd = d1; best = j; rev = false; }
                            double d2 = end.DistanceTo(side == 0 ? pj[pj.Count - 1] : pj[0]);
                            if (d2 < bd) { bd = d2; best = j; rev = true; }
                        }
                        if (best < 0) continue;
                        used[best] = true; mem.Add(best); grew = true;
                        var add = new List<Point3d>(pieces[best]);
                        if (rev) add.Reverse();
                        if (side == 0) ch.AddRange(add.Skip(1));
                        else { add.RemoveAt(add.Count - 1); ch.InsertRange(0, add); }
                    }
                }
                if (ch.Count >= 3 && ch[0].DistanceTo(ch[ch.Count - 1]) <= tol) ch[ch.Count - 1] = ch[0];
                chains.Add(ch); members.Add(mem);
            }
            return chains;
        }

        // Drops tiny and repeated segments, then chains the rest into polylines.
        public static List<List<Point3d>> Soup(List<(Point3d a, Point3d b)> segs, double tol)
        {
            var keep = new List<List<Point3d>>();
            double tiny = tol * 1e-3;
            foreach (var s in segs)
            {
                if (s.a.DistanceTo(s.b) <= tiny) continue;
                bool dup = false;
                foreach (var k in keep)
                    if ((k[0].DistanceTo(s.a) <= tol && k[1].DistanceTo(s.b) <= tol) || (k[0].DistanceTo(s.b) <= tol && k[1].DistanceTo(s.a) <= tol)) { dup = true; break; }
                if (!dup) keep.Add(new List<Point3d> { s.a, s.b });
            }
            var chains = Chain(keep, tol, out _);
            foreach (var c in chains)
                for (int i = c.Count - 2; i >= 1; i--) if (c[i].DistanceTo(c[i - 1]) <= tiny) c.RemoveAt(i);
            return chains;
        }

        // Segment where a triangle crosses the plane (origin, unit normal n); false when it only touches or lies in it.
        public static bool TriPlane(Tri t, Point3d origin, Vector3d n, double eps, out Point3d p, out Point3d q)
        {
            p = q = Point3d.Unset;
            var pts = new List<Point3d>(3);
            double[] d = { (t.A - origin) * n, (t.B - origin) * n, (t.C - origin) * n };
            if ((d[0] > eps && d[1] > eps && d[2] > eps) || (d[0] < -eps && d[1] < -eps && d[2] < -eps)) return false;
            for (int i = 0; i < 3; i++) if (Math.Abs(d[i]) <= eps) pts.Add(t[i]);
            if (pts.Count == 3) return false;
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if ((d[i] > eps && d[j] < -eps) || (d[i] < -eps && d[j] > eps))
                    pts.Add(t[i] + (t[j] - t[i]) * (d[i] / (d[i] - d[j])));
            }
            if (pts.Count != 2 || pts[0].DistanceTo(pts[1]) <= eps) return false;
            p = pts[0]; q = pts[1];
            return true;
        }

        // Intersection segment of two triangles (coplanar pairs give none).
        public static bool TriTri(Tri a, Tri b, double eps, out Point3d p, out Point3d q)
        {
            p = q = Point3d.Unset;
            var na = a.Normal; var nb = b.Normal;
            if (!na.Unitize() || !nb.Unitize()) return false;
            var dir = Vector3d.CrossProduct(na, nb);
            if (dir.Length < 1e-12) return false;
            if (!TriPlane(a, b.A, nb, eps, out var a0, out var a1)) return false;
            if (!TriPlane(b, a.A, na, eps, out var b0, out var b1)) return false;
            double ta0 = (a0 - Point3d.Origin) * dir, ta1 = (a1 - Point3d.Origin) * dir;
            double tb0 = (b0 - Point3d.Origin) * dir, tb1 = (b1 - Point3d.Origin) * dir;
            if (ta0 > ta1) { (ta0, ta1) = (ta1, ta0); (a0, a1) = (a1, a0); }
            double lo = Math.Max(ta0, Math.Min(tb0, tb1)), hi = Math.Min(ta1, Math.Max(tb0, tb1));
            if (hi - lo <= 0 || ta1 - ta0 <= 0) return false;
            p = a0 + (a1 - a0) * ((lo - ta0) / (ta1 - ta0));
            q = a0 + (a1 - a0) * ((hi - ta0) / (ta1 - ta0));
            return p.DistanceTo(q) > eps;
        }

        // Ear clipping of a simple planar polygon (closing repeat allowed); falls back to a fan.
        public static List<Tri> Triangulate(IList<Point3d> loop)
        {
            var res = new List<Tri>();
            var pts = new List<Point3d>();
            foreach (var p in loop) if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-12) pts.Add(p);
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-12) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return res;
            var n = Newell(pts);
            if (!n.Unitize()) return res;
            var pl = new Plane(pts[0], n);
            var uv = pts.Select(p => { pl.ClosestParameter(p, out var u, out var v); return (u, v); }).ToList();
            var idx = Enumerable.Range(0, pts.Count).ToList();
            double Cross((double u, double v) o, (double u, double v) a, (double u, double v) b) => (a.u - o.u) * (b.v - o.v) - (a.v - o.v) * (b.u - o.u);
            while (idx.Count > 3)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count && !cut; k++)
                {
                    int i0 = idx[(k + idx.Count - 1) % idx.Count], i1 = idx[k], i2 = idx[(k + 1) % idx.Count];
                    if (Cross(uv[i0], uv[i1], uv[i2]) <= 1e-14) continue;
                    bool inside = false;
                    foreach (int j in idx)
                    {
                        if (j == i0 || j == i1 || j == i2) continue;
                        if (Cross(uv[i0], uv[i1], uv[j]) >= 0 && Cross(uv[i1], uv[i2], uv[j]) >= 0 && Cross(uv[i2], uv[i0], uv[j]) >= 0) { inside = true; break; }
                    }
                    if (inside) continue;
                    res.Add(new Tri(pts[i0], pts[i1], pts[i2]));
                    idx.RemoveAt(k);
                    cut = true;
                }
                if (!cut) break;
            }
            for (int k = 1; k + 1 < idx.Count; k++) res.Add(new Tri(pts[idx[0]], pts[idx[k]], pts[idx[k + 1]]));
            return res;
        }
    }
}

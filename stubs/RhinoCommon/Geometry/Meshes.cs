// Stand-in for the CAD host's geometry kernel (RhinoCommon): Mesh, Brep, Surface and Extrusion, held as planar triangles.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public bool IsQuad => C != D;
    }

    public class MeshVertexList
    {
        internal List<Point3d> L = new List<Point3d>();
        public int Count => L.Count;
        public int Add(double x, double y, double z) { L.Add(new Point3d(x, y, z)); return L.Count - 1; }
    }

    public class MeshFaceList
    {
        internal List<MeshFace> L = new List<MeshFace>();
        public int Count => L.Count;
        public int AddFace(int a, int b, int c, int d) { L.Add(new MeshFace(a, b, c, d)); return L.Count - 1; }
    }

    public class Mesh : GeometryBase
    {
        public Mesh() { }
        public MeshVertexList Vertices { get; private set; } = new MeshVertexList();
        public MeshFaceList Faces { get; private set; } = new MeshFaceList();

        public override bool Transform(Transform xform) { for (int i = 0; i < Vertices.Count; i++) Vertices.L[i] = xform * Vertices.L[i]; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.L);
        public override GeometryBase Duplicate()
        {
            var m = (Mesh)CloneBase();
            m.Vertices = new MeshVertexList(); m.Vertices.L.AddRange(Vertices.L);
            m.Faces = new MeshFaceList(); m.Faces.L.AddRange(Faces.L);
            return m;
        }

        // Quads split along A-C.
        internal List<Tri> Triangles()
        {
            var r = new List<Tri>(Faces.Count * 2); var v = Vertices.L; int n = v.Count;
            foreach (var f in Faces.L)
            {
                if (f.A >= n || f.B >= n || f.C >= n || f.D >= n || f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0) continue;
                r.Add(new Tri(v[f.A], v[f.B], v[f.C]));
                if (f.IsQuad) r.Add(new Tri(v[f.A], v[f.C], v[f.D]));
            }
            return r;
        }
    }

    public class Brep : GeometryBase
    {
        internal List<Tri> T = new List<Tri>();
        public Brep() { }
        internal Brep(IEnumerable<Tri> tris) { T.AddRange(tris); }

        public override bool Transform(Transform xform) { for (int i = 0; i < T.Count; i++) T[i] = T[i].Map(xform); return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => Geom.BoxOf(T);
        public override GeometryBase Duplicate() { var b = (Brep)CloneBase(); b.T = new List<Tri>(T); return b; }

        // Corners as BoundingBox.GetCorners orders them: bottom 0-3 counter-clockwise, top 4-7.
        public static Brep CreateFromBox(BoundingBox box)
        {
            if (!box.IsValid) return null;
            var c = box.GetCorners();
            int[][] quads = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            var b = new Brep();
            // Each box side becomes two triangles here, where RhinoCommon builds one planar face
            // per side.
            foreach (var q in quads) { b.T.Add(new Tri(c[q[0]], c[q[1]], c[q[2]])); b.T.Add(new Tri(c[q[0]], c[q[2]], c[q[3]])); }
            return b;
        }

        /// <summary>
        /// trimmedTriangles is ignored and every mesh face becomes plain triangles; RhinoCommon
        /// uses it to choose how triangular mesh faces become brep faces.
        /// </summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles) => mesh == null ? null : new Brep(mesh.Triangles());
        public static Brep CreateFromSurface(Surface surface) => surface == null ? null : new Brep(surface.T);
    }

    public class Surface : GeometryBase
    {
        internal List<Tri> T = new List<Tri>();
        internal Surface() { }

        public override bool Transform(Transform xform) { for (int i = 0; i < T.Count; i++) T[i] = T[i].Map(xform); return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => Geom.BoxOf(T);
        public override GeometryBase Duplicate() { var s = (Surface)CloneBase(); s.T = new List<Tri>(T); return s; }

        // The quads swept by each segment of the profile along the direction.
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || !profile.IsValid || direction.IsZero) return null;
            var s = new Surface();
            s.T.AddRange(Sweep(profile.P, direction));
            return s;
        }

        internal static IEnumerable<Tri> Sweep(IList<Point3d> p, Vector3d d)
        {
            for (int i = 1; i < p.Count; i++)
            {
                if (p[i - 1].DistanceTo(p[i]) <= 1e-12) continue;
                Point3d a = p[i - 1], b = p[i], c = p[i] + d, e = p[i - 1] + d;
                yield return new Tri(a, b, c);
                yield return new Tri(a, c, e);
            }
        }
    }

    // A planar profile swept along a straight path; its triangles are computed from the profile.
    public class Extrusion : Surface
    {
        Curve profile; Vector3d path; bool capped;
        public Extrusion() { }

        // Extrudes along the profile plane's normal (upward for curves in a horizontal plane).
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPlane(out var pl, 1e-6) || height == 0) return null;
            var e = new Extrusion { profile = planarCurve.DuplicateCurve(), path = pl.ZAxis * height, capped = cap && planarCurve.IsClosed };
            e.T = new List<Tri>(Sweep(e.profile.P, e.path));
            return e;
        }

        public override bool Transform(Transform xform)
        {
            var o = profile.PointAtStart;
            var tip = xform * (o + path);
            profile.Transform(xform);
            path = tip - profile.PointAtStart;
            T = new List<Tri>(Sweep(profile.P, path));
            return true;
        }
        public override GeometryBase Duplicate()
        {
            var e = (Extrusion)CloneBase();
            e.profile = profile.DuplicateCurve(); e.T = new List<Tri>(T);
            return e;
        }

        // Sides, plus both caps when the profile is closed and capped.
        public Brep ToBrep(bool splitKinkyFaces)
        {
            // splitKinkyFaces is ignored here, while RhinoCommon splits side faces at kinks in the
            // profile when it is true.
            var b = new Brep(Sweep(profile.P, path));
            if (capped)
            {
                var bottom = Geom.Triangulate(profile.P);
                var up = Geometry.Transform.Translation(path);
                foreach (var t in bottom)
                {
                    // Bottom faces away from the path, top along it.
                    bool alongPath = t.Normal * path > 0;
                    b.T.Add(alongPath ? new Tri(t.A, t.C, t.B) : t);
                    var tt = t.Map(up);
                    b.T.Add(alongPath ? tt : new Tri(tt.A, tt.C, tt.B));
                }
            }
            return b;
        }
    }
}

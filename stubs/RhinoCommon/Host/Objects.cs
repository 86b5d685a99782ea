// Stand-in for the CAD host (RhinoCommon): document objects, references to them and their
// attributes, and the object table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Annotation = 0x200,
        InstanceReference = 0x1000, Hatch = 0x10000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF
    }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
    public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }

    public class ObjectAttributes
    {
        Dictionary<string, string> userStrings = new Dictionary<string, string>();
        public int LayerIndex { get; set; }
        public System.Drawing.Color ObjectColor { get; set; } = System.Drawing.Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public double PlotWeight { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public ObjectLinetypeSource LinetypeSource { get; set; }
        /// <summary>
        /// A null value is stored under the key here, while RhinoCommon removes the key when the
        /// value is null.
        /// </summary>
        public bool SetUserString(string key, string value) { userStrings[key] = value; return true; }
        public string GetUserString(string key) => userStrings.TryGetValue(key, out var v) ? v : null;

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.userStrings = new Dictionary<string, string>(userStrings);
            return copy;
        }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes?.Duplicate() ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        /// <summary>
        /// This object is the document's own copy, so edits take effect at once without
        /// CommitChanges, which RhinoCommon needs before attribute changes reach the document.
        /// </summary>
        public ObjectAttributes Attributes { get; }
        public bool IsDeleted { get; internal set; }
        /// <summary>
        /// In RhinoCommon IsSelected is a method that takes checkSubObjects and returns an int, not
        /// a bool property.
        /// </summary>
        public bool IsSelected { get; internal set; }

        public ObjectType ObjectType => Geometry switch
        {
            Curve _ => ObjectType.Curve,
            Extrusion _ => ObjectType.Extrusion,
            Brep _ => ObjectType.Brep,
            Surface _ => ObjectType.Surface,
            Mesh _ => ObjectType.Mesh,
            TextEntity _ => ObjectType.Annotation,
            Hatch _ => ObjectType.Hatch,
            InstanceReferenceGeometry _ => ObjectType.InstanceReference,
            _ => ObjectType.None
        };
    }

    public class ObjRef
    {
        readonly RhinoDoc doc;

        public ObjRef(RhinoObject rhinoObject) { doc = rhinoObject.Document; ObjectId = rhinoObject.Id; }
        public ObjRef(RhinoDoc doc, Guid id) { this.doc = doc; ObjectId = id; }

        public Guid ObjectId { get; }
        public RhinoObject Object() => doc.Objects.FindId(ObjectId);
        public GeometryBase Geometry() => Object()?.Geometry;
        public Curve Curve() => Geometry() as Curve;
    }

    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => objects.Count;

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes = null)
        {
            if (geometry == null) return Guid.Empty;
            var obj = new RhinoObject(doc, geometry.Duplicate(), attributes);
            objects.Add(obj);
            return obj.Id;
        }

        public Guid AddCurve(Curve curve, ObjectAttributes attributes = null) => Add(curve, attributes);
        public Guid AddLine(Line line, ObjectAttributes attributes = null) => Add(new LineCurve(line.From, line.To), attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes = null) => Add(text, attributes);
        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes = null) => Add(hatch, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(mesh, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes = null) => Add(brep, attributes);
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes = null) => Add(extrusion, attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
        {
            var def = doc.InstanceDefinitions[instanceDefinitionIndex];
            return def == null ? Guid.Empty : Add(new InstanceReferenceGeometry(def, instanceXform), attributes);
        }

        /// <summary>Live objects only: a deleted object is not found.</summary>
        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            obj.IsDeleted = true;
            obj.IsSelected = false;
            return objects.Remove(obj);
        }

        /// <summary>Transforms in place and keeps the id.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            // deleteOriginal is ignored and the object itself is always moved; in Rhino, false
            // leaves the original and returns the id of a new transformed copy.
            var obj = FindId(objectId);
            if (obj == null || !obj.Geometry.Transform(xform)) return Guid.Empty;
            return objectId;
        }

        public bool Select(Guid objectId)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            obj.IsSelected = true;
            return true;
        }

        public int UnselectAll()
        {
            int n = objects.Count(o => o.IsSelected);
            foreach (var o in objects) o.IsSelected = false;
            return n;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => objects.Where(o => o.IsSelected).ToList();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            objects.Where(o => (o.ObjectType & settings.ObjectTypeFilter) != 0).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

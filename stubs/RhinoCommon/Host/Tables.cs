// Stand-in for the CAD host (RhinoCommon): layers, linetypes, hatch patterns, dimension styles,
// block definitions and instances, and the views.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class Layer
    {
        public string Name { get; set; }
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
        public int Index { get; internal set; } = -1;
    }

    public class Linetype
    {
        public string Name { get; internal set; }
        public int Index { get; internal set; }
    }

    public class HatchPattern
    {
        public string Name { get; internal set; }
        public int Index { get; internal set; }
    }

    public class InstanceDefinition
    {
        internal InstanceDefinition(string name, List<GeometryBase> geometry)
        {
            Name = name; Geometry = geometry;
        }

        public string Name { get; }
        public int Index { get; internal set; }
        internal List<GeometryBase> Geometry { get; }
    }
}

namespace Rhino.Geometry
{
    /// <summary>A block instance: its definition placed by a transform.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        readonly DocObjects.InstanceDefinition definition;

        internal InstanceReferenceGeometry(DocObjects.InstanceDefinition definition, Transform xform)
        {
            this.definition = definition;
            Xform = xform;
        }

        public Transform Xform { get; private set; }

        public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(definition, Xform);

        /// <summary>The definition's geometry placed by the transform; invalid for an empty block.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var g in definition.Geometry)
            {
                var copy = g.Duplicate();
                copy.Transform(Xform);
                box.Union(copy.GetBoundingBox(accurate));
            }
            return box;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> layers = new List<Layer>();

        internal LayerTable() { Add(new Layer { Name = "Default" }); }

        public int Count => layers.Count;
        public Layer this[int index] => index >= 0 && index < layers.Count ? layers[index] : null;

        /// <summary>
        /// Only the layer's own name is compared, so a nested path joined by "::" never matches
        /// here, whereas Rhino builds the full path from the parent layers' names.
        /// </summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            layers.FirstOrDefault(l => string.Equals(l.Name, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;

        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer?.Name) || FindByFullPath(layer.Name, -1) >= 0) return -1;
            layer.Index = layers.Count;
            layers.Add(layer);
            return layer.Index;
        }

        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LinetypeTable
    {
        readonly List<Linetype> linetypes = new List<Linetype> { new Linetype { Name = "Continuous", Index = 0 }, new Linetype { Name = "Dashed", Index = 1 } };
        public Linetype FindName(string name) => linetypes.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class HatchPatternTable
    {
        readonly List<HatchPattern> patterns = new List<HatchPattern> { new HatchPattern { Name = "Solid", Index = 0 } };
        /// <summary>
        /// This is fixed at 0, the Solid pattern, while in Rhino it follows the document's current
        /// hatch pattern and can be set.
        /// </summary>
        public int CurrentHatchPatternIndex => 0;
        public HatchPattern FindName(string name) => patterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class DimStyleTable
    {
        public DimensionStyle Current { get; } = new DimensionStyle();
    }

    public class InstanceDefinitionTable
    {
        readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();

        public InstanceDefinition this[int index] => index >= 0 && index < definitions.Count ? definitions[index] : null;

        /// <summary>
        /// The description and the per-object attributes are ignored here, while Rhino keeps them
        /// with the block definition.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || Find(name) != null) return -1;
            var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
            var geoms = geometry.Select(g => { var c = g.Duplicate(); c.Transform(toOrigin); return c; }).ToList();
            var def = new InstanceDefinition(name, geoms);
            def.Index = definitions.Count;
            definitions.Add(def);
            return def.Index;
        }

        public InstanceDefinition Find(string instanceDefinitionName) =>
            definitions.FirstOrDefault(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
    }

    public class ViewTable
    {
        internal ViewTable(RhinoDoc doc) { ActiveView = new RhinoView(doc); }
        public RhinoView ActiveView { get; set; }
        /// <summary>
        /// Nothing is drawn, so this does nothing, while Rhino redraws every view.
        /// </summary>
        public void Redraw() { }
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc) { ActiveViewport = new RhinoViewport(doc); }
        public RhinoViewport ActiveViewport { get; }
        public void Redraw() { }
    }

    public class RhinoViewport
    {
        readonly RhinoDoc doc;
        internal RhinoViewport(RhinoDoc doc) { this.doc = doc; }

        /// <summary>The box the view was last zoomed to.</summary>
        public BoundingBox ZoomedBox { get; private set; } = BoundingBox.Empty;

        /// <summary>Zooms to the selected objects' box and writes that box to the command line.</summary>
        public bool ZoomExtentsSelected()
        {
            var box = BoundingBox.Empty;
            foreach (var o in doc.Objects.GetSelectedObjects(false, false)) box.Union(o.Geometry.GetBoundingBox(true));
            if (!box.IsValid) return false;
            ZoomedBox = box;
            RhinoApp.WriteLine($"Zoomed to selected: {box.Min} - {box.Max}");
            return true;
        }
    }
}

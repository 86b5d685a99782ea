// Stand-in for the CAD host (RhinoCommon): the document with its object, layer, linetype,
// hatch-pattern, dimension-style, block and view tables, and undo records.
using System;
using System.Collections.Generic;
using System.IO;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc : IDisposable
    {
        uint undoSerial;
        readonly List<string> undoRecords = new List<string>();

        RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
        }

        public static RhinoDoc ActiveDoc { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public LinetypeTable Linetypes { get; } = new LinetypeTable();
        public HatchPatternTable HatchPatterns { get; } = new HatchPatternTable();
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public InstanceDefinitionTable InstanceDefinitions { get; } = new InstanceDefinitionTable();
        public ViewTable Views { get; }
        /// <summary>Names of the undo records begun so far, in order (driver's use).</summary>
        public IReadOnlyList<string> UndoRecordNames => undoRecords;

        public static RhinoDoc CreateHeadless(string templateFileName) => new RhinoDoc();

        /// <summary>No 3dm reader here: an existing file opens as an empty model in metres.</summary>
        public static RhinoDoc OpenHeadless(string path) => File.Exists(path) ? new RhinoDoc() : null;

        public uint BeginUndoRecord(string description)
        {
            undoRecords.Add(description);
            return ++undoSerial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber != 0 && undoRecordSerialNumber <= undoSerial;

        public void Dispose() { }
    }
}

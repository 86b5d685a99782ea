/*
 * Turns plan cutting curves into flat section drawings of terrain and site objects inside a Rhino
 * document. Callers first fill the selection lists and option flags through the Select methods and
 * properties, then call GenerateSection. For each cutting curve it intersects every selected
 * object, adds styled profile curves, labels, hatches, tables, grids and placed figures, then
 * turns that pass into the world XY plane and stacks it after the previous one. Every object added
 * is recorded in GeneratedCurveIds, the shared state that lets one pass be isolated for layout and
 * lets the next run delete earlier output. Sizes everywhere go through GetSmartTextHeight, so they
 * follow the model unit system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;

namespace AutoSection {
    /// <summary>
    /// SectionLogic.cs - The "Brain" of the AutoSection tool.
    /// Handles geometric intersection, clean annotations, smart styling,
    /// and automatic elevation helper grid generation.
    /// </summary>
    public class SectionLogic {
        /// <summary>
        /// Each topography reference is optional on its own, but GenerateSection needs at least one
        /// of the two. Only when both are set can cut and fill hatching and the earthwork table be
        /// produced.
        /// </summary>
        public ObjRef ExistingTopo { get; set; } = null;
        public ObjRef PlannedTopo { get; set; } = null;
        /// <summary>
        /// Filled by SelectAdditionalElements. Each entry is cut and drawn in black with only a
        /// highest-point elevation label, plus a white mask hatch where its profile is closed.
        /// </summary>
        public List<ObjRef> AdditionalElements { get; private set; } = new List<ObjRef>();
        /// <summary>
        /// Replaced by SelectCuttingCurve, at most ten at a time. Each curve produces its own
        /// stacked section, numbered A1-B1, A2-B2 and so on in list order.
        /// </summary>
        public List<ObjRef> CuttingCurves { get; private set; } = new List<ObjRef>();
        /// <summary>
        /// IDs of every document object this class adds: texts, hatches, lines and block instances
        /// as well as curves. GenerateSection notes the count before each pass so that the slice
        /// added since then can be moved as one section. ClearGeneratedCurves deletes the whole
        /// list.
        /// </summary>
        public List<Guid> GeneratedCurveIds { get; private set; } = new List<Guid>();
        /// <summary>
        /// Each boundary is intersected in plan with every cutting curve and drawn as a vertical
        /// orange marker labelled with PropertyLineText.
        /// </summary>
        public List<ObjRef> PropertyLines { get; private set; } = new List<ObjRef>();
        public string PropertyLineText { get; set; } = "Property Line";
        /// <summary>
        /// Multiplied into every result of GetSmartTextHeight, so it scales offsets, gaps, arrow
        /// sizes and the spacing between stacked sections as well as text.
        /// </summary>
        public double TextScaleFactor { get; set; } = 0.8; // Scales all texts uniformly

        public bool IncludeElevations { get; set; } = true;
        public bool IncludeSlopes { get; set; } = true;
        public bool IncludeHatch { get; set; } = true;
        public bool ShowSlopeRatio { get; set; } = true;
        public bool ShowSlopeArrow { get; set; } = true;
        public bool WarnSteepSlope { get; set; } = false;
        /// <summary>
        /// Compared with the slope in percent after rounding to the nearest half, and only when
        /// WarnSteepSlope is set. Labels and arrows above it are tagged Steep and drawn red.
        /// </summary>
        public double SlopeWarningThreshold { get; set; } = 33.0; // 1:3 is approx 33.33%
        public bool IncludeGrid { get; set; } = true;

        /// <summary>
        /// Used in CreateSmartSlopeTexts. A profile segment joins the current run while its slope
        /// differs from the run's overall slope by at most this many points, so larger values give
        /// fewer, longer runs.
        /// </summary>
        public double SlopeTolerance { get; set; } = 1.5; // Merges slopes deviating up to 1.5 percentage points
        /// <summary>
        /// Zero or below gives no elevation labels, one gives a single label at mid-length, and
        /// larger counts spread labels from 10% to 90% of the cut length.
        /// </summary>
        public int ElevationPointCount { get; set; } = 4; // 4 evenly distributed elevation points
        
        /// <summary>
        /// Water bodies are cut and hatched by level, but only when a closed terrain box can be
        /// built for the section.
        /// </summary>
        public List<ObjRef> WaterElements { get; private set; } = new List<ObjRef>();
        public bool IncludeEarthworkTable { get; set; } = true;
        public bool ShowMaxCutDepth { get; set; } = true;
        /// <summary>
        /// Cut curves of these objects are added on the SEC-TREES layer without labels, when
        /// IncludeTrees is set.
        /// </summary>
        public List<ObjRef> TreeElements { get; set; } = new List<ObjRef>();
        public bool IncludeTrees { get; set; } = true;
        /// <summary>
        /// Drawn in their own layer colour with masks. They also serve as ground for people figures
        /// when IncludePeople is set.
        /// </summary>
        public List<ObjRef> WalkingSurfaces { get; set; } = new List<ObjRef>();

        public bool IncludePeople { get; set; } = false;
        /// <summary>
        /// Cut and masked exactly like walking surfaces, and used as ground for cyclist blocks when
        /// IncludeCyclists is set.
        /// </summary>
        public List<ObjRef> BicycleSurfaces { get; set; } = new List<ObjRef>();

        public bool IncludeCyclists { get; set; } = false;

        /// <summary>
        /// Builds a text entity at the given point. With a direction, the text stands vertically
        /// and runs along the horizontal part of that direction. Without one, it lies flat in a
        /// plane parallel to world XY. textHeight is a metre baseline that is passed through
        /// GetSmartTextHeight.
        /// </summary>
        private TextEntity CreateTextEntity(string text, Point3d location, RhinoDoc doc, double textHeight = 2.0, Vector3d? textDir = null)
        {
            Plane plane;
            if (textDir.HasValue)
            {
                var dir = textDir.Value;
                // Dropping Z keeps the text upright even when the given direction climbs or falls.
                dir.Z = 0;
                dir.Unitize();
                // The second axis is world Z, so the baseline follows dir and the text's up
                // direction points up.
                plane = new Plane(location, dir, Vector3d.ZAxis);
            }
            else
            {
                plane = Plane.WorldXY;
                plane.Origin = location;
            }

            var entity = TextEntity.Create(
                text, 
                plane, 
                doc.DimStyles.Current, 
                false, 
                0, 
                0);

            // NORMALIZED TEXT SCALING: Fixes massive fonts in cm/mm models
            entity.TextHeight = GetSmartTextHeight(doc, textHeight);
            // Center-bottom justification puts the insertion point under the middle of the text,
            // so the text sits on the point it labels.
            entity.Justification = TextJustification.Center | TextJustification.Bottom;
            return entity;
        }

        /// <summary>
        /// Deletes every annotation whose parent-curve user string matches this cutting curve,
        /// removing plan labels from an earlier run of the same curve before new ones are added. It
        /// scans all annotations in the document.
        /// </summary>
        private void ClearOldLabels(RhinoDoc doc, Guid parentCurveId) {
            var settings = new ObjectEnumeratorSettings { ObjectTypeFilter = ObjectType.Annotation };
            foreach(var rObj in doc.Objects.GetObjectList(settings)) {
                if (rObj.Attributes.GetUserString("AutoSection_ParentCurve") == parentCurveId.ToString()) {
                    // The second argument makes the delete quiet, without prompts or warnings.
                    doc.Objects.Delete(rObj.Id, true);
                }
            }
        }

        /// <summary>
        /// Places flat plan labels at the start and end of the cutting curve itself, tagged with
        /// the curve's ID for ClearOldLabels. GenerateSection calls it before recording the
        /// generated-ID count, so these labels stay in plan and are not moved into the layout.
        /// ClearGeneratedCurves still deletes them because they are recorded.
        /// </summary>
        private void LabelCuttingCurve(Guid parentCurveId, Curve cutCurve, RhinoDoc doc, string startLabel, string endLabel) {
            if (cutCurve == null) return;
            var startTextPt = cutCurve.PointAtStart;
            var endTextPt = cutCurve.PointAtEnd;

            var textStart = CreateTextEntity(startLabel, startTextPt, doc, 5.0);
            var textEnd = CreateTextEntity(endLabel, endTextPt, doc, 5.0);

            var attr = new ObjectAttributes();
            attr.SetUserString("AutoSection_ParentCurve", parentCurveId.ToString());
            
            int layerIdx = GetOrCreateLayer(doc, "SEC-Annotations", System.Drawing.Color.Black);
            attr.LayerIndex = layerIdx;
            attr.ObjectColor = System.Drawing.Color.Black;
            attr.ColorSource = ObjectColorSource.ColorFromObject;

            Guid tStart = doc.Objects.AddText(textStart, attr);
            Guid tEnd = doc.Objects.AddText(textEnd, attr);
            GeneratedCurveIds.Add(tStart);
            GeneratedCurveIds.Add(tEnd);
        }

        /// <summary>
        /// Builds the A and B labels shown inside the section drawing. For each end of the cutting
        /// curve it picks the section curve end point closest in plan, ignoring height. It then
        /// raises that point by one scaled unit and stands the text along the cut direction. It
        /// returns no labels if either end finds no point.
        /// </summary>
        private List<TextEntity> CreateSectionLabels(List<Curve> sectionCurves, Curve cutCurve, RhinoDoc doc, string startLabel, string endLabel) {
            var labels = new List<TextEntity>();
            if (sectionCurves.Count == 0 || cutCurve == null) return labels;

            var cutDir = cutCurve.PointAtEnd - cutCurve.PointAtStart;

            // Compares only X and Y, since the cut curve and the section curves usually lie at
            // different heights. Returns Point3d.Unset when there is no section curve.
            Point3d FindClosestPoint(Point3d targetPt) {
                Point3d closestPt = Point3d.Unset;
                double minDist = double.MaxValue;
                var target2d = new Point2d(targetPt.X, targetPt.Y);
                foreach (var sec in sectionCurves) {
                    var ends = new[] { sec.PointAtStart, sec.PointAtEnd };
                    foreach (var pt in ends) {
                        double dist = target2d.DistanceTo(new Point2d(pt.X, pt.Y));
                        if (dist < minDist) {
                            minDist = dist;
                            closestPt = pt;
                        }
                    }
                }
                return closestPt;
            }

            var startPt = FindClosestPoint(cutCurve.PointAtStart);
            var endPt = FindClosestPoint(cutCurve.PointAtEnd);

            // Unset points are invalid, so labels appear only when both ends found a candidate. If
            // one curve end is nearest to both cut ends, both labels land on the same point.
            if (startPt.IsValid && endPt.IsValid) {
                double offsetZ = GetSmartTextHeight(doc, 1.0); // Small vertical offset above ground
                startPt.Z += offsetZ; // Straight letter up
                labels.Add(CreateTextEntity(startLabel, startPt, doc, 2.5, cutDir));
                
                endPt.Z += offsetZ; // Straight letter up
                labels.Add(CreateTextEntity(endLabel, endPt, doc, 2.5, cutDir));
            }
            return labels;
        }

        /// <summary>
        /// Shared picker for single topography objects: surfaces, polysurfaces and meshes only.
        /// Objects selected before the command are ignored, and any selection is cleared before
        /// picking.
        /// </summary>
        private GetObject CreateGeoSelector(string prompt) {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh;
            go.EnablePreSelect(false, true);
            go.DeselectAllBeforePostSelect = true;
            return go;
        }

        /// <summary>
        /// Stores the picked object only on success, so cancelling keeps the previous existing
        /// topography.
        /// </summary>
        public Rhino.Commands.Result SelectExistingTopo(RhinoDoc doc) {
            var go = CreateGeoSelector("Select ONE EXISTING topography");
            go.Get();
            if (go.CommandResult() == Rhino.Commands.Result.Success) ExistingTopo = go.Object(0);
            return go.CommandResult();
        }

        /// <summary>
        /// Same as SelectExistingTopo but for the planned surface, which is the only topography
        /// given A/B labels in the section and which GenerateSection draws with the thicker plot
        /// weight.
        /// </summary>
        public Rhino.Commands.Result SelectPlannedTopo(RhinoDoc doc) {
            var go = CreateGeoSelector("Select ONE PLANNED topography");
            go.Get();
            if (go.CommandResult() == Rhino.Commands.Result.Success) PlannedTopo = go.Object(0);
            return go.CommandResult();
        }

        /// <summary>
        /// Picks any number of surfaces, polysurfaces or meshes. With append false, a successful
        /// pick replaces the list; with append true, it adds to it. Enter with nothing picked is
        /// allowed. On any non-success result the list is left unchanged. The message reports the
        /// list total, not just the new picks.
        /// </summary>
        public Rhino.Commands.Result SelectAdditionalElements(RhinoDoc doc, bool append = false) {
            var go = new GetObject();
            go.SetCommandPrompt(append ? "Select additional elements to ADD" : "Select additional elements to cut (Walls, Stairs, etc.)");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh;
            go.EnablePreSelect(false, true);
            go.AcceptNothing(true);
            // Minimum 1 and maximum 0, where 0 means no upper limit.
            go.GetMultiple(1, 0);
            
            if (go.CommandResult() == Rhino.Commands.Result.Success) {
                if (!append) AdditionalElements.Clear();
                for (int i = 0; i < go.ObjectCount; i++) {
                     AdditionalElements.Add(go.Object(i));
                }
                Rhino.RhinoApp.WriteLine($"Successfully selected {AdditionalElements.Count} additional elements.");
            }
            return go.CommandResult();
        }

        /// <summary>
        /// Replaces the whole cutting-curve list on success with one to ten curves, each of which
        /// becomes one section.
        /// </summary>
        public Rhino.Commands.Result SelectCuttingCurve(RhinoDoc doc) {
            var go = new GetObject();
            go.SetCommandPrompt("Select cutting Curves (Max 10)");
            go.GeometryFilter = ObjectType.Curve;
            go.GetMultiple(1, 10);
            
            if (go.CommandResult() == Rhino.Commands.Result.Success) {
                CuttingCurves.Clear();
                for(int i=0; i<go.ObjectCount; i++) {
                    CuttingCurves.Add(go.Object(i));
                }
            }
            return go.CommandResult();
        }

        /// <summary>
        /// Replaces the boundary list on success with one to five curves. ClearPropertyLine empties
        /// it.
        /// </summary>
        public Rhino.Commands.Result SelectPropertyLine(RhinoDoc doc) {
            var go = new GetObject();
            go.SetCommandPrompt("Select Property Lines / Boundaries (Max 5)");
            go.GeometryFilter = ObjectType.Curve;
            go.GetMultiple(1, 5);
            if (go.CommandResult() == Rhino.Commands.Result.Success) {
                PropertyLines.Clear();
                for (int i = 0; i < go.ObjectCount; i++) {
                    PropertyLines.Add(go.Object(i));
                }
                Rhino.RhinoApp.WriteLine($"Successfully selected {PropertyLines.Count} boundaries.");
            }
            return go.CommandResult();
        }

        public void ClearPropertyLine() {
            PropertyLines.Clear();
        }

        /// <summary>
        /// Walking-surface picker. SubObjectSelect false makes clicks pick whole objects rather
        /// than single faces. Append works as in SelectAdditionalElements.
        /// </summary>
        public Rhino.Commands.Result SelectWalkingSurfaces(RhinoDoc doc, bool append = false) {
            var go = new GetObject();
            go.SetCommandPrompt(append ? "Select ADDITIONAL walking surfaces" : "Select walking surfaces (Slabs, Paths, Stairs). Press Enter when done");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh;
            go.EnablePreSelect(false, true);
            go.AcceptNothing(true);
            go.SubObjectSelect = false;
            go.GetMultiple(1, 0);
            if (go.CommandResult() == Rhino.Commands.Result.Success) {
                if (!append) WalkingSurfaces.Clear();
                for (int i = 0; i < go.ObjectCount; i++) {
                    WalkingSurfaces.Add(go.Object(i));
                }
                Rhino.RhinoApp.WriteLine($"Successfully selected {WalkingSurfaces.Count} walking surfaces.");
            }
            return go.CommandResult();
        }

        /// <summary>
        /// Bicycle-surface picker, following the same rules as SelectWalkingSurfaces.
        /// </summary>
        public Rhino.Commands.Result SelectBicycleSurfaces(RhinoDoc doc, bool append = false) {
            var go = new GetObject();
            go.SetCommandPrompt(append ? "Select ADDITIONAL BICYCLE paths" : "Select BICYCLE paths/surfaces. Press Enter when done");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh;
            go.EnablePreSelect(false, true);
            go.AcceptNothing(true);
            go.SubObjectSelect = false;
            go.GetMultiple(1, 0);
            if (go.CommandResult() == Rhino.Commands.Result.Success) {
                if (!append) BicycleSurfaces.Clear();
                for (int i = 0; i < go.ObjectCount; i++) {
                    BicycleSurfaces.Add(go.Object(i));
                }
                Rhino.RhinoApp.WriteLine($"Successfully selected {BicycleSurfaces.Count} bicycle surfaces.");
            }
            return go.CommandResult();
        }

        /// <summary>
        /// Water-element picker, appending or replacing like the other multi-object pickers.
        /// </summary>
        public Rhino.Commands.Result SelectWaterElements(RhinoDoc doc, bool append = false) {
            var go = new GetObject();
            go.SetCommandPrompt(append ? "Select ADDITIONAL Water elements" : "Select Water elements (Surfaces, Polysurfaces, Meshes)");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh;
            go.EnablePreSelect(false, true);
            go.AcceptNothing(true);
            go.GetMultiple(1, 0);
            if (go.CommandResult() == Rhino.Commands.Result.Success) {
                if (!append) WaterElements.Clear();
                for (int i = 0; i < go.ObjectCount; i++) {
                    WaterElements.Add(go.Object(i));
                }
                Rhino.RhinoApp.WriteLine($"Successfully selected {WaterElements.Count} water elements.");
            }
            return go.CommandResult();
        }

        /// <summary>
        /// Converts a size given in metres into model units and applies TextScaleFactor. For
        /// example, in a centimetre model with the default factor 0.8, a baseline of 2.0 gives 2.0
        /// × 100 × 0.8 = 160. Unit systems not listed keep scale 1, as if the model were in metres.
        /// </summary>
        private double GetSmartTextHeight(RhinoDoc doc, double baseline) {
            var sys = doc.ModelUnitSystem;
            double scale = 1.0;
            if (sys == Rhino.UnitSystem.Meters) scale = 1.0;
            else if (sys == Rhino.UnitSystem.Centimeters) scale = 100.0;
            else if (sys == Rhino.UnitSystem.Millimeters) scale = 1000.0;
            else if (sys == Rhino.UnitSystem.Inches) scale = 39.370;
            else if (sys == Rhino.UnitSystem.Feet) scale = 3.280;
            return baseline * scale * TextScaleFactor;
        }

        /// <summary>
        /// Main entry point. It returns without output when there are no cutting curves or no
        /// topography. Otherwise it removes everything generated earlier, draws one section per
        /// curve in world coordinates, adds the optional extras, and lays that pass out in the XY
        /// plane. progressCallback receives the one-based curve number and the total before each
        /// curve is processed.
        /// </summary>
        public void GenerateSection(RhinoDoc doc, Action<int, int> progressCallback = null) {
            Rhino.RhinoApp.WriteLine("LOGIC: GenerateSection started...");
            if (CuttingCurves == null || CuttingCurves.Count == 0) return;
            // Either topography is enough; with neither, there is nothing to cut.
            if (ExistingTopo == null && PlannedTopo == null) return;

            try {
                // Initial Cleanup: Ensure we have a clean slate
                doc.Objects.UnselectAll();
                // Deletes every object from the previous run, including earlier sections and plan
                // labels, so each run rebuilds all sections from scratch.
                ClearGeneratedCurves(doc);

                // Track where to place the next section
                var currentPos = new Point3d(0, 0, 0);

                var processedSectionIds = new List<Guid>();

                for (int i = 0; i < CuttingCurves.Count; i++) {
                    progressCallback?.Invoke(i + 1, CuttingCurves.Count);
                    // The curve is read from the document every time, so a cutting curve deleted
                    // after selection is skipped without a message.
                    var rhinoObj = doc.Objects.FindId(CuttingCurves[i].ObjectId);
                    Curve cc = rhinoObj?.Geometry as Curve;
                    if (cc == null) continue;

                    ClearOldLabels(doc, CuttingCurves[i].ObjectId);
                    LabelCuttingCurve(CuttingCurves[i].ObjectId, cc, doc, $"A{i + 1}", $"B{i + 1}");

                    // Everything added from here on belongs to this section. The grid and the
                    // layout step both work on the IDs from this index onward.
                    int preGenCount = GeneratedCurveIds.Count;
                    // The existing and planned passes share these two lists, so the second pass
                    // skips elevation and slope labels too close to those from the first. Other
                    // objects get fresh lists and never suppress each other's labels.
                    var sectionElevPoints = new List<Point3d>();
                    var sectionSlopePoints = new List<Point3d>();


                    // Only the planned pass asks for A/B labels (addLabels true).
                    // ProcessSingleSection uses the colour argument only for prefixes other than
                    // Exist and Plan.
                    if (ExistingTopo != null)
                        ProcessSingleSection(doc, ExistingTopo, System.Drawing.Color.Green, "Exist", cc, false, i + 1, sectionElevPoints, sectionSlopePoints);
                    if (PlannedTopo != null)
                        ProcessSingleSection(doc, PlannedTopo, System.Drawing.Color.Red, "Plan", cc, true, i + 1, sectionElevPoints, sectionSlopePoints);

                    if (AdditionalElements != null && AdditionalElements.Count > 0) {
                        foreach (var elem in AdditionalElements)
                            ProcessSingleSection(doc, elem, System.Drawing.Color.Black, "Obj", cc, false, i + 1, new List<Point3d>(), new List<Point3d>());
                    }

                    // Walking surfaces take their own layer colour, and the "Walking" prefix gives
                    // their closed profiles mask hatches.
                    if (WalkingSurfaces != null && WalkingSurfaces.Count > 0) {
                        foreach (var ws in WalkingSurfaces) {
                            var surfaceObj = ws.Object(); if (surfaceObj == null) continue;
                            var layerColor = doc.Layers[surfaceObj.Attributes.LayerIndex].Color;
                            ProcessSingleSection(doc, ws, layerColor, "Walking", cc, false, i + 1, new List<Point3d>(), new List<Point3d>());
                        }
                    }

                    // Bicycle surfaces also pass the "Walking" prefix, so they are styled and
                    // masked exactly like walking surfaces.
                    if (BicycleSurfaces != null && BicycleSurfaces.Count > 0) {
                        foreach (var bm in BicycleSurfaces) {
                            var surfaceObj = bm.Object(); if (surfaceObj == null) continue;
                            var layerColor = doc.Layers[surfaceObj.Attributes.LayerIndex].Color;
                            ProcessSingleSection(doc, bm, layerColor, "Walking", cc, false, i + 1, new List<Point3d>(), new List<Point3d>());
                        }
                    }

                    if (PropertyLines != null && PropertyLines.Count > 0) {
                        foreach (var pl in PropertyLines) {
                            var plCurve = pl.Curve();
                            if (plCurve != null) DrawPropertyLineInSection(doc, cc, plCurve);
                        }
                    }

                    // The topographies are intersected again here, unjoined, because
                    // ProcessSingleSection does not return its curves. These copies feed the floor
                    // estimate, the cut and fill profiles and the water terrain box.
                    var existCrv = ExistingTopo != null ? RunIntersection(ExistingTopo, cc, doc) : new List<Curve>();
                    var planCrv = PlannedTopo != null ? RunIntersection(PlannedTopo, cc, doc) : new List<Curve>();

                    var bbox = BoundingBox.Empty;
                    foreach (var c in existCrv) bbox.Union(c.GetBoundingBox(true));
                    foreach (var c in planCrv) bbox.Union(c.GetBoundingBox(true));

                    // bottomZ is the floor for the earth box and the cut and fill areas. By
                    // default it is 10 units below the cut start. With any topography curve it
                    // sits below the lowest profile point by 10 scaled units plus 5% of the cut
                    // chord; for example, in metres with factor 0.8 and a 200 m chord, 8 + 10 = 18
                    // below.
                    double bottomZ = cc.PointAtStart.Z - 10.0;
                    if (bbox.IsValid) {
                        double extra = GetSmartTextHeight(doc, 10.0) + (cc.PointAtStart.DistanceTo(cc.PointAtEnd) * 0.05);
                        bottomZ = bbox.Min.Z - extra;
                    }

                    // Cut and fill needs both surfaces, each reduced to one open profile spanning
                    // the cut. The table is drawn only when both profiles could be built.
                    if (IncludeHatch && ExistingTopo != null && PlannedTopo != null) {
                        var existProfile = BuildOpenProfile(existCrv, cc, doc);
                        var planProfile = BuildOpenProfile(planCrv, cc, doc);

                        if (existProfile != null && planProfile != null) {
                            double totalCutArea, totalFillArea;
                            CreateCutAndFillHatches(existProfile, planProfile, cc, bottomZ, doc, out totalCutArea, out totalFillArea);
                            
                            if (IncludeEarthworkTable) {
                                var dir = cc.PointAtEnd - cc.PointAtStart;
                                dir.Z = 0; dir.Unitize();
                                // The table starts beyond the cut end, 15 scaled units further
                                // along the cut and 10 scaled units higher than that end point.
                                var tableLocation = cc.PointAtEnd + (dir * GetSmartTextHeight(doc, 15.0));
                                tableLocation.Z += GetSmartTextHeight(doc, 10.0);
                                DrawEarthworkTable(doc, tableLocation, dir, cc, totalCutArea, totalFillArea, i + 1);
                            }
                        }
                    }

                    // Water is clipped against the planned terrain when there is one, otherwise
                    // against the existing terrain. A null terrain box makes ProcessWaterElements
                    // draw nothing.
                    if (WaterElements != null && WaterElements.Count > 0) {
                        Curve terrainProfile = null;
                        if (PlannedTopo != null) terrainProfile = BuildSolidEarthBox(planCrv, cc, doc, bottomZ);
                        else if (ExistingTopo != null) terrainProfile = BuildSolidEarthBox(existCrv, cc, doc, bottomZ);
                        ProcessWaterElements(doc, cc, terrainProfile);
                    }

                    if (IncludeTrees && TreeElements != null && TreeElements.Count > 0) {
                        ProcessTreeElements(doc, cc);
                    }

                    if (IncludePeople && WalkingSurfaces != null && WalkingSurfaces.Count > 0) {
                        PlacePeopleOnSurfaces(doc, cc);
                    }

                    if (IncludeCyclists && BicycleSurfaces != null && BicycleSurfaces.Count > 0) {
                        PlaceCyclistsOnSurfaces(doc, cc);
                    }

                    // The grid is sized from all objects of this pass, measured before the layout
                    // transform while Z still means elevation.
                    if (IncludeGrid) {
                        var sectionBBox = BoundingBox.Empty;
                        for (int gIdx = preGenCount; gIdx < GeneratedCurveIds.Count; gIdx++) {
                            var gObj = doc.Objects.FindId(GeneratedCurveIds[gIdx]);
                            if (gObj != null) sectionBBox.Union(gObj.Geometry.GetBoundingBox(true));
                        }
                        if (sectionBBox.IsValid) {
                            CreateElevationGrid(cc, sectionBBox, doc);
                        }
                    }

                    // Move all objects from this pass to the AutoSection Layout Plane
                    var sectionIds = new List<Guid>();
                    for (int gIdx = preGenCount; gIdx < GeneratedCurveIds.Count; gIdx++) {
                        sectionIds.Add(GeneratedCurveIds[gIdx]);
                    }

                    // Create a local plane aligned with the cut curve
                    var direction = cc.PointAtEnd - cc.PointAtStart;
                    direction.Z = 0;
                    direction.Unitize();
                    
                    // PlaneToPlane maps the cut start to the world origin, the horizontal cut
                    // direction to world X and world Z to world Y. The vertical section thus
                    // becomes a flat drawing in Top view, with elevation pointing up the sheet.
                    var localPlane = new Plane(cc.PointAtStart, direction, Vector3d.ZAxis);
                    var worldPlane = Plane.WorldXY;

                    // Transform from local cutting plane to world Rhino axes
                    var flipTransform = Transform.PlaneToPlane(localPlane, worldPlane);
                    
                    foreach (var id in sectionIds) {
                        doc.Objects.Transform(id, flipTransform, true);
                    }

                    // Bounding box of the flattened pass; its Y extent is the drawn height of this
                    // section.
                    var layoutBox = BoundingBox.Empty;
                    foreach (var id in sectionIds) {
                        var obj = doc.Objects.FindId(id);
                        if (obj != null) layoutBox.Union(obj.Geometry.GetBoundingBox(true));
                    }
                    if (layoutBox.IsValid) {
                        // Shifts the pass so that its lowest Y sits at currentPos.Y, lining the
                        // sections up one after another along Y.
                        double dy = currentPos.Y - layoutBox.Min.Y;
                        var stackShift = Transform.Translation(0, dy, 0);
                        foreach (var id in sectionIds) doc.Objects.Transform(id, stackShift, true);

                        foreach (var id in sectionIds) {
                            var obj = doc.Objects.FindId(id);
                            if (obj == null) continue;
                            // People blocks are moved 0.09 units along world Z. After the flip
                            // this axis is perpendicular to the drawing, so their place in the
                            // drawing does not change.
                            if (doc.Layers[obj.Attributes.LayerIndex].Name == "SEC-PEOPLE") {
                                var peopleShift = Transform.Translation(0, 0, 0.09);
                                doc.Objects.Transform(id, peopleShift, true);
                            }
                        }

                        // The next section starts after this one by its height plus a gap of 120
                        // scaled units, for example 96 in a metre model with factor 0.8.
                        double stackGap = GetSmartTextHeight(doc, 120.0);
                        double sectionHeight = layoutBox.Max.Y - layoutBox.Min.Y;
                        currentPos.Y += sectionHeight + stackGap;
                    } else {
                        // A pass with no measurable objects still advances by 100 metres in model
                        // units, using GetUnitScale, which ignores TextScaleFactor.
                        currentPos.Y += 100.0 * GetUnitScale(doc);
                    }
                    processedSectionIds.AddRange(sectionIds);
                    doc.Views.Redraw();
                }
            }
            catch (Exception ex) { Rhino.RhinoApp.WriteLine("Error: " + ex.Message); throw; }
            Rhino.RhinoApp.WriteLine("LOGIC SUCCESS: Sections generated.");
        }

        /// <summary>
        /// Returns the curves where an object meets the vertical surface standing on the cut curve.
        /// Meshes are checked first, and extrusions are converted to breps. A missing object or
        /// null cut curve gives an empty list. Every result passes through FilterDuplicateCurves.
        /// </summary>
        private List<Curve> RunIntersection(ObjRef topoRef, Curve cutCurve, RhinoDoc doc)
        {
            var results = new List<Curve>();
            var rhinoObj = doc.Objects.FindId(topoRef.ObjectId);
            if (rhinoObj == null) return results;
            
            var mesh = rhinoObj.Geometry as Mesh;
            var brep = rhinoObj.Geometry as Brep;
            if (brep == null && rhinoObj.Geometry is Extrusion extr) brep = extr.ToBrep(false);

            if (cutCurve == null) return results;

            if (mesh != null) {
                // For meshes, the cut curve is projected onto the mesh both downward and upward,
                // so it finds the mesh whether the curve lies above or below it.
                Curve[] p1 = Curve.ProjectToMesh(cutCurve, mesh, -Vector3d.ZAxis, doc.ModelAbsoluteTolerance);
                if (p1 != null) results.AddRange(p1);
                Curve[] p2 = Curve.ProjectToMesh(cutCurve, mesh, Vector3d.ZAxis, doc.ModelAbsoluteTolerance);
                if (p2 != null) results.AddRange(p2);
            }
            else if (brep != null) {
                // For breps, the cut curve is flattened onto a plane 500 units below the brep's
                // lowest point and extruded upward by the brep height plus 1000. The resulting
                // vertical cutting surface reaches 500 units past both the bottom and the top of
                // the brep, and BrepBrep returns the section curves.
                var brepBBox = brep.GetBoundingBox(true);
                double extent = brepBBox.Max.Z - brepBBox.Min.Z + 1000; 
                var cutPlane = Plane.WorldXY;
                cutPlane.OriginZ = brepBBox.Min.Z - 500;
                
                var cutCurveXY = cutCurve.DuplicateCurve();
                cutCurveXY.Transform(Transform.PlanarProjection(cutPlane));
                
                var cuttingBrep = Brep.CreateFromSurface(Surface.CreateExtrusion(cutCurveXY, new Vector3d(0, 0, extent)));
                Curve[] curves; Point3d[] points;
                Rhino.Geometry.Intersect.Intersection.BrepBrep(cuttingBrep, brep, doc.ModelAbsoluteTolerance, out curves, out points);
                if (curves != null) results.AddRange(curves);
            }
            
            results = FilterDuplicateCurves(results, doc.ModelAbsoluteTolerance);
            return results;
        }

        /// <summary>
        /// Deletes every recorded object still present in the document and empties the list. It
        /// does nothing, not even a redraw, when the list is already empty.
        /// </summary>
        public void ClearGeneratedCurves(RhinoDoc doc)
        {
            if (GeneratedCurveIds.Count > 0) {
                foreach (var id in GeneratedCurveIds) {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null) {
                        doc.Objects.Delete(id, true);
                    }
                }
                GeneratedCurveIds.Clear();
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Places elevation labels at evenly spaced fractions of the cut length. For each fraction
        /// it takes the section-curve point nearest, in plan, to the matching cut point and labels
        /// its Z. placedPoints is shared with the caller, so a label is skipped when another pass
        /// already labelled a point within the unit-dependent tolerance.
        /// </summary>
        private List<TextEntity> CreateElevationTexts(List<Curve> sectionCurves, Curve cutCurve, RhinoDoc doc, List<Point3d> placedPoints) {
            var labels = new List<TextEntity>();
            if (sectionCurves.Count == 0 || cutCurve == null) return labels;
            
            var dir = cutCurve.PointAtEnd - cutCurve.PointAtStart;
            dir.Z = 0; dir.Unitize();

            // Formats 12.3 as "+12.30" and -0.5 as "-0.50"; zero counts as positive.
            Func<double, string> fmt = (z) => z >= 0 ? "+" + z.ToString("F2") : z.ToString("F2");

            // Distribute evenly across the middle section of the cut (e.g., from 10% to 90% of the length)
            var tValues = new List<double>();
            if (ElevationPointCount > 0) {
                double startT = 0.1;
                double endT = 0.9;
                if (ElevationPointCount == 1) {
                    tValues.Add(0.5);
                } else {
                    // For example, four points give a step of 0.8 / 3 ≈ 0.267, so the fractions
                    // are 0.1, 0.367, 0.633 and 0.9.
                    double step = (endT - startT) / (ElevationPointCount - 1);
                    for (int i = 0; i < ElevationPointCount; i++) {
                        tValues.Add(startT + i * step);
                    }
                }
            }

            double textHeight = GetSmartTextHeight(doc, 1.5);
            double tinyOffset = GetSmartTextHeight(doc, 0.6); // Increased offset to look clean and standard
            
            foreach (var t in tValues) {
                var ptOnLine = cutCurve.PointAtNormalizedLength(t);
                var closestPt = Point3d.Unset;
                double minDist = double.MaxValue;

                foreach (var sec in sectionCurves) {
                    double sectT;
                    // ClosestPoint is measured in 3D on each curve, but the best candidate across
                    // curves is chosen by plan distance to the cut point.
                    if (sec.ClosestPoint(ptOnLine, out sectT)) {
                        var pt = sec.PointAt(sectT);
                        double planarDist = new Point2d(pt.X, pt.Y).DistanceTo(new Point2d(ptOnLine.X, ptOnLine.Y));
                        if (planarDist < minDist) {
                            minDist = planarDist;
                            closestPt = pt;
                        }
                    }
                }

                if (closestPt.IsValid) {
                    // The tolerance is 0.015 model units in metres, 1.5 in centimetres and 15 in
                    // millimetres, which is 15 mm in each case. Other units keep 0.015.
                    double tolerance = 0.015;
                    if (doc.ModelUnitSystem == Rhino.UnitSystem.Centimeters) tolerance = 1.5;
                    else if (doc.ModelUnitSystem == Rhino.UnitSystem.Millimeters) tolerance = 15.0;
                    
                    // The duplicate check uses the raw profile point, not the raised text
                    // location. The point is added to the shared list only when a label is
                    // created.
                    bool alreadyExists = placedPoints.Exists(existingPt => existingPt.DistanceTo(closestPt) <= tolerance);
                    if (!alreadyExists) {
                        var location = new Point3d(closestPt.X, closestPt.Y, closestPt.Z + tinyOffset);
                        var plane = new Plane(location, dir, Vector3d.ZAxis);
                        var te = TextEntity.Create(fmt(closestPt.Z), plane, doc.DimStyles.Current, false, 0, 0);
                        te.TextHeight = textHeight;
                        te.Justification = TextJustification.Center | TextJustification.Bottom;
                        labels.Add(te);
                        placedPoints.Add(closestPt);
                    }
                }
            }
            return labels;
        }

        /// <summary>
        /// Cuts one object with the cut curve and adds its styled profile curves, labels and slope
        /// arrows. labelPrefix selects the behaviour. "Obj" gets only a highest-point label.
        /// "Exist", "Plan" and "Walking" get optional A/B labels, elevations and slopes. Closed
        /// "Obj" and "Walking" profiles get mask hatches. Every added curve, text and arrow is
        /// recorded and selected.
        /// </summary>
        private void ProcessSingleSection(RhinoDoc doc, ObjRef topoRef, System.Drawing.Color color, string labelPrefix, Curve cc, bool addLabels, int sectionIndex, List<Point3d> globalElevPoints, List<Point3d> globalSlopePoints) {
            if (topoRef == null || cc == null) return;
            var curves = RunIntersection(topoRef, cc, doc);
            if (curves.Count == 0) return;
            
            // Joining with ten times the model tolerance merges touching pieces. If joining
            // returns nothing, the raw intersection curves are used.
            var joined = Curve.JoinCurves(curves, doc.ModelAbsoluteTolerance * 10.0);
            if (joined != null && joined.Length > 0) {
                curves = new List<Curve>(joined);
            }

            var labels = new List<TextEntity>();
            var arrowCurves = new List<Curve>();
            
            if (labelPrefix == "Obj") {
                labels.AddRange(CreateMaxElevationText(curves, cc, doc));
            } else {
                if (addLabels) {
                    labels.AddRange(CreateSectionLabels(curves, cc, doc, $"A{sectionIndex}", $"B{sectionIndex}"));
                }
                if (IncludeElevations) {
                    labels.AddRange(CreateElevationTexts(curves, cc, doc, globalElevPoints));
                }
                if (IncludeSlopes) {
                    labels.AddRange(CreateSmartSlopeTexts(curves, cc, doc, labelPrefix, globalSlopePoints, out var arrows));
                    if (arrows != null && arrows.Count > 0) {
                        arrowCurves.AddRange(arrows);
                    }
                }
            }

            // "Plan" curves get cyan and plot weight 0.8. "Exist" curves get red, plot weight 0.18
            // and the Dashed linetype when the document has one. Any other prefix uses the passed
            // colour.
            var attr = new ObjectAttributes();
            if (labelPrefix == "Plan") {
                attr.ObjectColor = System.Drawing.Color.Cyan;
                attr.PlotWeight = 0.8;
                attr.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
            } else if (labelPrefix == "Exist") {
                attr.ObjectColor = System.Drawing.Color.Red;
                attr.PlotWeight = 0.18;
                attr.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
                var existingLine = doc.Linetypes.FindName("Dashed");
                int existingLineIndex = existingLine?.Index ?? -1;
                if (existingLineIndex >= 0) {
                    attr.LinetypeIndex = existingLineIndex;
                    attr.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
                }
            } else {
                attr.ObjectColor = color;
            }
            attr.ColorSource = ObjectColorSource.ColorFromObject;

            foreach (var c in curves) {
                if (c != null && c.IsValid) {
                    // Existing and planned profiles go to their own topography layers. Everything
                    // else, including walking and bicycle surfaces, goes to SEC-Objects, whose
                    // layer colour is set by whichever call creates it first.
                    string layerName = labelPrefix == "Exist" ? "SEC-TOPO-Existing" : (labelPrefix == "Plan" ? "SEC-TOPO-Planned" : "SEC-Objects");
                    var layerCol = labelPrefix == "Exist" ? System.Drawing.Color.Red : (labelPrefix == "Plan" ? System.Drawing.Color.Cyan : color);
                    int layerIdx = GetOrCreateLayer(doc, layerName, layerCol);
                    attr.LayerIndex = layerIdx;

                    Guid newCurveId = doc.Objects.AddCurve(c, attr);
                    GeneratedCurveIds.Add(newCurveId);
                    doc.Objects.Select(newCurveId);

                    // Generate a white closed hatch mask for elements (Additional Objects and Walking Surfaces)
                    // so that elements positioned behind/in front do not overlap or erase other lines (e.g. terrain lines).
                    if ((labelPrefix == "Obj" || labelPrefix == "Walking") && c.IsClosed) {
                        // A near-white solid hatch on SEC-Masks, built from the closed profile
                        // itself, so it covers only the area that profile encloses.
                        var whiteColor = System.Drawing.Color.FromArgb(255, 254, 254, 254);
                        int whiteLayerIdx = GetOrCreateLayer(doc, "SEC-Masks", whiteColor);
                        var maskAttr = new ObjectAttributes();
                        maskAttr.LayerIndex = whiteLayerIdx;
                        maskAttr.ObjectColor = whiteColor;
                        maskAttr.ColorSource = ObjectColorSource.ColorFromObject;

                        // Falls back to hatch pattern index 0 when no pattern named Solid exists.
                        int hatchPatternIdx = doc.HatchPatterns.FindName("Solid")?.Index ?? 0;
                        var hatches = Hatch.Create(c, hatchPatternIdx, 0.0, 1.0, doc.ModelAbsoluteTolerance);
                        if (hatches != null && hatches.Length > 0) {
                            Guid hatchId = doc.Objects.AddHatch(hatches[0], maskAttr);
                            GeneratedCurveIds.Add(hatchId);
                        }
                    }
                }
            }

            // Labels and arrows go to SEC-Annotations in layer colour, except those tagged Steep
            // by CreateSmartSlopeTexts, which are overridden to red per object.
            int annIdx = GetOrCreateLayer(doc, "SEC-Annotations", System.Drawing.Color.Black);
            var anAttr = new ObjectAttributes();
            anAttr.LayerIndex = annIdx;
            anAttr.ColorSource = ObjectColorSource.ColorFromLayer;

            foreach (var t in labels) {
                var specificAttr = anAttr.Duplicate();
                if (t.GetUserString("Steep") == "Yes") {
                    specificAttr.ObjectColor = System.Drawing.Color.Red;
                    specificAttr.ColorSource = ObjectColorSource.ColorFromObject;
                }
                Guid newTextId = doc.Objects.AddText(t, specificAttr);
                GeneratedCurveIds.Add(newTextId);
                doc.Objects.Select(newTextId);
            }

            foreach (var a in arrowCurves) {
                var specificAttr = anAttr.Duplicate();
                if (a.GetUserString("Steep") == "Yes") {
                    specificAttr.ObjectColor = System.Drawing.Color.Red;
                    specificAttr.ColorSource = ObjectColorSource.ColorFromObject;
                }
                Guid arrowId = doc.Objects.AddCurve(a, specificAttr);
                GeneratedCurveIds.Add(arrowId);
                doc.Objects.Select(arrowId);
            }
        }

        /// <summary>
        /// Writes the earthwork summary as rows of vertical text, each row one scaled row height
        /// below the last. Headers are left-aligned at the row point. Values are right-aligned 65
        /// scaled units further along the cut, so they line up on their right edge. The length is
        /// the straight distance between the cut ends. The net balance is fill minus cut; for
        /// example, cut 12.5 and fill 20.0 give 7.50.
        /// </summary>
        private void DrawEarthworkTable(RhinoDoc doc, Point3d location, Vector3d dir, Curve cutCurve, double cutArea, double fillArea, int sectionIndex) {
            double length = cutCurve.PointAtStart.DistanceTo(cutCurve.PointAtEnd);
            double textHeight = GetSmartTextHeight(doc, 4.5);
            double colOffset = GetSmartTextHeight(doc, 65.0);
            double textSize = GetSmartTextHeight(doc, 1.8);
            
            int layerIdx = GetOrCreateLayer(doc, "SEC-TABLE", System.Drawing.Color.Black);
            var attr = new ObjectAttributes { LayerIndex = layerIdx, ColorSource = ObjectColorSource.ColorFromLayer };
            dir.Unitize();

            // Headers and values are parallel arrays. The title row has an empty value, so no
            // value text is written for it, and its header is 1.3 times the row text size.
            string[] headers = { $"SECTION A{sectionIndex}-B{sectionIndex}", "Section Length (m):", "Total Cut Area (sqm):", "Total Fill Area (sqm):", "Net Earthwork Balance:" };
            string[] values = { "", $"{length:F2}", $"{cutArea:F2}", $"{fillArea:F2}", $"{(fillArea - cutArea):F2}" };
            
            for (int i = 0; i < headers.Length; i++) {
                var pt = location - (Vector3d.ZAxis * (i * textHeight));
                var headerPlane = new Plane(pt, dir, Vector3d.ZAxis);
                var headerText = TextEntity.Create(headers[i], headerPlane, doc.DimStyles.Current, false, 0, 0);
                headerText.TextHeight = i == 0 ? (textSize * 1.3) : textSize;
                headerText.Justification = TextJustification.Left | TextJustification.Middle;
                GeneratedCurveIds.Add(doc.Objects.AddText(headerText, attr));
                
                if (!string.IsNullOrEmpty(values[i])) {
                    var valPt = pt + (dir * colOffset);
                    var valPlane = new Plane(valPt, dir, Vector3d.ZAxis);
                    var valText = TextEntity.Create(values[i], valPlane, doc.DimStyles.Current, false, 0, 0);
                    valText.TextHeight = textSize;
                    valText.Justification = TextJustification.Right | TextJustification.Middle;
                    GeneratedCurveIds.Add(doc.Objects.AddText(valText, attr));
                }
            }
        }

        /// <summary>
        /// Finds where a boundary crosses the cut in plan and draws an orange vertical marker with
        /// a label at each crossing. Both curves are first flattened onto world XY, so crossings
        /// are found regardless of height and each crossing point has Z zero. The marker therefore
        /// spans from 5 text heights below to 20 above zero elevation, for example −20 to +80 in
        /// metres with factor 0.8.
        /// </summary>
        private void DrawPropertyLineInSection(RhinoDoc doc, Curve cutCurve, Curve propCurve) {
            var c1 = Curve.ProjectToPlane(cutCurve, Plane.WorldXY); 
            var c2 = Curve.ProjectToPlane(propCurve, Plane.WorldXY);
            var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(c1, c2, doc.ModelAbsoluteTolerance, 0.0);
            if (intersections != null && intersections.Count > 0) {
                double textHeight = GetSmartTextHeight(doc, 5.0);
                double labelHeight = GetSmartTextHeight(doc, 3.5);
                double lineOffset = GetSmartTextHeight(doc, 1.5);
                double textOffset = GetSmartTextHeight(doc, 1.5);
                foreach (var ix in intersections) {
                    var pX = ix.PointA;
                    var lineTop = new Point3d(pX.X, pX.Y, pX.Z + textHeight * 20.0);
                    var lineBottom = new Point3d(pX.X, pX.Y, pX.Z - textHeight * 5.0);
                    var line = new Line(lineBottom, lineTop);
                    var attr = new ObjectAttributes();
                    attr.LayerIndex = GetOrCreateLayer(doc, "SEC-PropertyLine", System.Drawing.Color.Orange);
                    attr.ObjectColor = System.Drawing.Color.Orange;
                    attr.ColorSource = ObjectColorSource.ColorFromObject;
                    Guid id1 = doc.Objects.AddLine(line, attr);
                    GeneratedCurveIds.Add(id1);
                    var alongDir = cutCurve.PointAtEnd - cutCurve.PointAtStart; alongDir.Z = 0; alongDir.Unitize();
                    var location = new Point3d(pX.X, pX.Y, pX.Z + lineOffset);
                    // With world Z as the X axis and the cut direction as the Y axis, the label
                    // runs upward along the marker, shifted sideways along the cut by textOffset.
                    var textPlane = new Plane(location, Vector3d.ZAxis, alongDir);
                    textPlane.Origin = textPlane.Origin + (alongDir * textOffset); 
                    var te = TextEntity.Create(PropertyLineText, textPlane, doc.DimStyles.Current, false, 0, 0);
                    te.TextHeight = labelHeight;
                    te.Justification = TextJustification.Left | TextJustification.Bottom;
                    Guid id2 = doc.Objects.AddText(te, attr);
                    GeneratedCurveIds.Add(id2);
                }
            }
        }

        /// <summary>
        /// Labels the highest point of an object's section. It picks the curve whose bounding box
        /// reaches highest and places the label at the top of that box, above the box centre in
        /// plan, which need not lie on the curve.
        /// </summary>
        private List<TextEntity> CreateMaxElevationText(List<Curve> sectionCurves, Curve cutCurve, RhinoDoc doc) {
            var labels = new List<TextEntity>();
            if (sectionCurves.Count == 0 || cutCurve == null) return labels;
            
            var maxPt = new Point3d(0, 0, double.MinValue);
            foreach(var sec in sectionCurves) {
                var bbox = sec.GetBoundingBox(true);
                if (bbox.Max.Z > maxPt.Z) {
                    maxPt = new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Max.Z);
                }
            }
            
            // Guards against the sentinel starting height being left unchanged.
            if (maxPt.Z == double.MinValue) return labels;
            
            var dir = cutCurve.PointAtEnd - cutCurve.PointAtStart;
            dir.Z = 0; dir.Unitize();

            Func<double, string> fmt = (z) => z >= 0 ? "+" + z.ToString("F2") : z.ToString("F2");
            double textHeight = GetSmartTextHeight(doc, 1.5);
            double tinyOffset = GetSmartTextHeight(doc, 0.6);
            
            var location = new Point3d(maxPt.X, maxPt.Y, maxPt.Z + tinyOffset);
            var plane = new Plane(location, dir, Vector3d.ZAxis);
            var te = TextEntity.Create(fmt(maxPt.Z), plane, doc.DimStyles.Current, false, 0, 0);
            te.TextHeight = textHeight;
            te.Justification = TextJustification.Center | TextJustification.Bottom;
            labels.Add(te);
            
            return labels;
        }

        /// <summary>
        /// Finds runs of nearly constant slope along each profile and labels at most one run per
        /// call, optionally with a downhill arrow. It returns the texts, and the matching arrow
        /// polylines through arrowCurves. globalUsedTextLocations is shared with the other
        /// topography pass of the same section, so labels do not pile up on each other.
        /// </summary>
        private List<TextEntity> CreateSmartSlopeTexts(List<Curve> sectionCurves, Curve cutCurve, RhinoDoc doc, string labelPrefix, List<Point3d> globalUsedTextLocations, out List<Curve> arrowCurves) {
            var labels = new List<TextEntity>();
            arrowCurves = new List<Curve>();
            // The minimum plan length a run needs to get a label; the 3.2 baseline gives 2.56 in a
            // metre model with factor 0.8.
            double textHeight = GetSmartTextHeight(doc, 3.2);
            double tol = SlopeTolerance; 
            // chunk and angleTol are the chordal and angle tolerances passed to ToPolyline, so
            // curved profiles become straight segments.
            double chunk = 0.1;
            double angleTol = RhinoMath.ToRadians(1.0);

            var cutDir = cutCurve.PointAtEnd - cutCurve.PointAtStart;
            cutDir.Z = 0; cutDir.Unitize();
            // Horizontal normal of the section plane. Crossing it with a direction lying in that
            // plane gives a perpendicular direction that also lies in the plane.
            var normal = Vector3d.CrossProduct(cutDir, Vector3d.ZAxis);

            var processedMidpoints = new List<Point3d>();
            int labelCount = 0;

            foreach (var curve in sectionCurves) {
                var mid = curve.PointAtNormalizedLength(0.5);
                // A curve whose midpoint lies within 0.5 units of an already handled curve's
                // midpoint is treated as a repeat and skipped.
                if (processedMidpoints.Exists(p => p.DistanceTo(mid) < 0.5)) continue;
                processedMidpoints.Add(mid);

                var poly = curve.ToPolyline(chunk, angleTol, 0.0, 0.0);
                if (poly == null) continue;
                
                var pl = poly.ToPolyline();
                if (pl.Count < 2) continue;

                var p1 = pl[0];
                var p2 = pl[1];
                // The first run begins with the first segment. Slopes are in percent and never
                // negative.
                double slope = GetSlope(p1, p2);

                // One pass past the last segment (with an infinite slope) closes the run still
                // open, so it is evaluated like any other.
                for (int i = 1; i < pl.Count; i++)
                {
                    var nextP1 = pl[i];
                    var nextP2 = pl[Math.Min(i + 1, pl.Count - 1)];
                    double nextSlope = i < pl.Count - 1 ? GetSlope(nextP1, nextP2) : double.PositiveInfinity;
                    
                    // The comparison is against the slope of the whole run so far, not the
                    // previous segment. With tolerance 1.5, a run at 5.0% absorbs a next segment
                    // at 6.2% but closes on one at 6.6%. After absorbing, the run slope is
                    // recomputed from the run's first point to its new end.
                    if (Math.Abs(nextSlope - slope) <= tol) {
                        p2 = nextP2; 
                        slope = GetSlope(p1, p2); 
                    } else {
                        var dist = new Point2d(p1.X, p1.Y).DistanceTo(new Point2d(p2.X, p2.Y));
                        // A run is labelled only if its plan length is at least the text height
                        // and its slope is at least 0.1%, so short and near-flat pieces get no
                        // label.
                        if (dist >= textHeight && slope >= 0.1)
                        {
                            var localMid = (p1 + p2) / 2.0;
                            bool tooClose = false;
                            foreach (var usedPt in globalUsedTextLocations) {
                                if (localMid.DistanceTo(usedPt) < GetSmartTextHeight(doc, 4.0)) {
                                    tooClose = true; break;
                                }
                            }
                            
                            if (!tooClose) {
                                // Rounds to the nearest half percent; for example, 7.3% becomes
                                // 7.5%.
                                double roundedSlope = Math.Round((slope * 2.0), MidpointRounding.AwayFromZero) / 2.0;
                                var edgeDir = p2 - p1; edgeDir.Unitize();
                                var textDir = edgeDir;
                                // Flipping to agree with cutDir keeps the text reading in the cut
                                // direction. perpDir is then turned to point upward, so the text
                                // stands above the profile.
                                if (textDir * cutDir < 0) textDir = -textDir;
                                var perpDir = Vector3d.CrossProduct(normal, textDir);
                                if (perpDir.Z < 0) perpDir = -perpDir;

                                var locOffset = localMid + (perpDir * GetSmartTextHeight(doc, 1.8));
                                var textPlane = new Plane(locOffset, textDir, perpDir);

                                string text;
                                if (ShowSlopeRatio && slope > 0) {
                                    // The ratio is horizontal run per unit of rise. For example,
                                    // 33% gives 100 / 33 ≈ 3.03, rounded to the nearest half as 3
                                    // and shown as "1:3"; 40% gives "1:2.5".
                                    double ratio = 100.0 / slope;
                                    double roundedRatio = Math.Round(ratio * 2.0, MidpointRounding.AwayFromZero) / 2.0;
                                    text = roundedRatio % 1 == 0 ? $"1:{roundedRatio:F0}" : $"1:{roundedRatio:F1}";
                                } else {
                                    text = $"{roundedSlope:F1}%";
                                }

                                var te = TextEntity.Create(text, textPlane, doc.DimStyles.Current, false, 0, 0);
                                te.TextHeight = GetSmartTextHeight(doc, 1.5);
                                te.Justification = TextJustification.Center | TextJustification.Bottom;
                                
                                if (WarnSteepSlope && roundedSlope > SlopeWarningThreshold) te.SetUserString("Steep", "Yes");
                                
                                // Only the first qualifying run in this call gets a label and an
                                // arrow. Later runs are still scanned but produce nothing.
                                if (labelCount < 1) {
                                    labels.Add(te);
                                    labelCount++;
                                    globalUsedTextLocations.Add(localMid);

                                    // Align arrow and text to run in parallel to the cutting section line
                                    if (ShowSlopeArrow) {
                                        var edgeDir2 = p2 - p1;
                                        if (edgeDir2.Z > 0) edgeDir2 = -edgeDir2; // Ensure pointing downslope down
                                        edgeDir2.Unitize();
                                        // arrowTangent lies in the section plane at right angles
                                        // to the arrow and spreads the two barbs of the head.
                                        var arrowTangent = Vector3d.CrossProduct(normal, edgeDir2);
                                        arrowTangent.Unitize();
                                        double arrowLength = GetSmartTextHeight(doc, 2.0);
                                        double arrowWidth = GetSmartTextHeight(doc, 0.6);
                                        double arrowHeight = GetSmartTextHeight(doc, 0.4);
                                        
                                        // Arrow shaft centre (Point C) sits between the profile and the text
                                        var C = localMid + (perpDir * GetSmartTextHeight(doc, 0.7));
                                        var A = C - edgeDir2 * (arrowLength * 0.5);  // Tail
                                        var B = C + edgeDir2 * (arrowLength * 0.5);  // Head tip
                                        var D = B - edgeDir2 * arrowWidth;
                                        var E = D + arrowTangent * (arrowHeight * 0.5);
                                        var F = D - arrowTangent * (arrowHeight * 0.5);

                                        // The point order A-D-E-B-F-D draws the shaft to the head
                                        // base, then the triangular head around the tip, ending
                                        // back at the head base.
                                        var arrowPts = new Point3d[] { A, D, E, B, F, D };
                                        var arrowCrv = new PolylineCurve(arrowPts);
                                        if (WarnSteepSlope && roundedSlope > SlopeWarningThreshold) arrowCrv.SetUserString("Steep", "Yes");
                                        arrowCurves.Add(arrowCrv);
                                    }
                                }
                            }
                        }
                        // After a run is closed, the next run starts at the segment that broke it.
                        p1 = nextP1;
                        p2 = nextP2;
                        slope = nextSlope;
                    }
                }
            }
            return labels;
        }

        /// <summary>
        /// Cuts each water element and sorts the resulting lines from highest to lowest start
        /// height. Each line is drawn as a hatched body: a box from the line down to a floor,
        /// flattened into section coordinates, with the terrain box subtracted by a 2D boolean
        /// difference. What remains is mapped back and hatched. Each level index gets its own
        /// SEC-WATER-LevelN layer and colour, and levels past the third reuse the last colour.
        /// </summary>
        private void ProcessWaterElements(RhinoDoc doc, Curve cutCurve, Curve terrainProfile) {
            if (WaterElements == null || WaterElements.Count == 0 || terrainProfile == null) return;

            var waterCurves = new List<Curve>();
            foreach (var waterRef in WaterElements) {
                var curves = RunIntersection(waterRef, cutCurve, doc);
                if (curves != null && curves.Count > 0) {
                    waterCurves.AddRange(curves);
                }
            }
            if (waterCurves.Count == 0) return;

            // Highest water level first
            waterCurves.Sort((c1, c2) => c2.PointAtStart.Z.CompareTo(c1.PointAtStart.Z));

            var levelColors = new[] {
                System.Drawing.Color.FromArgb(80, 180, 220, 255),
                System.Drawing.Color.FromArgb(130, 100, 160, 255),
                System.Drawing.Color.FromArgb(180, 40, 90, 180)
            };
            double terrainMinZ = terrainProfile.GetBoundingBox(true).Min.Z;
            // Without a lower level, the body reaches 0.1 units above the lowest point of the
            // terrain box, which is the box floor at bottomZ.
            double defaultBottomZ = terrainMinZ + 0.1;

            for (int i = 0; i < waterCurves.Count; i++) {
                var waterLine = waterCurves[i];
                double bottomZ = defaultBottomZ;

                // A lower water level limits this one's depth only where it lies under it: its
                // closest point falls inside this level, not at one of its ends.
                for (int j = i + 1; j < waterCurves.Count; j++) {
                    var lower = waterCurves[j];
                    // The lower level's parameter midpoint is projected onto this level. Only a
                    // parameter strictly between this line's two ends counts as lying under it.
                    waterLine.ClosestPoint(lower.PointAt(0.5), out double t);
                    if (t > waterLine.Domain.Min && t < waterLine.Domain.Max) {
                        bottomZ = lower.PointAtStart.Z;
                        break;
                    }
                }

                var topStart = waterLine.PointAtStart;
                var topEnd = waterLine.PointAtEnd;
                var bottomStart = new Point3d(topStart.X, topStart.Y, bottomZ);
                var bottomEnd = new Point3d(topEnd.X, topEnd.Y, bottomZ);
                // Only the end points of the water line are used, so the top of the box is the
                // straight chord between them.
                var boxPolyline = new Polyline(new[] { bottomStart, bottomEnd, topEnd, topStart, bottomStart });
                Curve waterBox = boxPolyline.ToNurbsCurve();

                var dir = cutCurve.PointAtEnd - cutCurve.PointAtStart;
                dir.Z = 0; dir.Unitize();
                var localPlane = new Plane(cutCurve.PointAtStart, dir, Vector3d.ZAxis);

                // Same mapping into section coordinates as in CreateCutAndFillHatches: distance
                // along the cut becomes X and height becomes Y. The planar projection then drops
                // any offset from the section plane, so the boolean works in a single plane.
                var to2D = Transform.PlaneToPlane(localPlane, Plane.WorldXY);
                var to3D = Transform.PlaneToPlane(Plane.WorldXY, localPlane);
                var projXY = Transform.PlanarProjection(Plane.WorldXY);

                var terrainFlat = terrainProfile.DuplicateCurve();
                terrainFlat.Transform(to2D);
                terrainFlat.Transform(projXY);

                var waterFlat = waterBox.DuplicateCurve();
                waterFlat.Transform(to2D);
                waterFlat.Transform(projXY);

                // Subtracting the terrain from the water box leaves only the parts above ground.
                // An empty or null result draws nothing for this level.
                var waterRegions = Curve.CreateBooleanDifference(waterFlat, terrainFlat, doc.ModelAbsoluteTolerance);
                if (waterRegions != null && waterRegions.Length > 0) {
                    var levelColor = levelColors[Math.Min(i, levelColors.Length - 1)];
                    int layerIdx = GetOrCreateLayer(doc, $"SEC-WATER-Level{i + 1}", levelColor);
                    int hatchPatternIdx = doc.HatchPatterns.FindName("Solid")?.Index ?? doc.HatchPatterns.CurrentHatchPatternIndex;
                    if (hatchPatternIdx < 0) hatchPatternIdx = 0;

                    foreach (var region in waterRegions) {
                        // Regions are mapped back to world coordinates before hatching, so the
                        // hatch lies in the vertical plane of the cut.
                        region.Transform(to3D);
                        if (region != null && region.IsClosed) {
                            var hatches = Hatch.Create(region, hatchPatternIdx, 0.0, 1.0, doc.ModelAbsoluteTolerance);
                            if (hatches != null && hatches.Length > 0) {
                                var wAttr = new ObjectAttributes();
                                wAttr.LayerIndex = layerIdx;
                                wAttr.ColorSource = ObjectColorSource.ColorFromObject;
                                wAttr.ObjectColor = levelColor;
                                Guid hatchId = doc.Objects.AddHatch(hatches[0], wAttr);
                                GeneratedCurveIds.Add(hatchId);
                            }
                        }
                    }
                }

                // Cleanup
                waterBox?.Dispose();
                terrainFlat?.Dispose();
                waterFlat?.Dispose();
                if (waterRegions != null) foreach (var c in waterRegions) c?.Dispose();
            }
        }

        /// <summary>
        /// Slope in percent from horizontal run and absolute rise; for example, a rise of 0.5 over
        /// a run of 10 gives 5. Plan runs shorter than 0.001 count as flat, which avoids dividing
        /// by zero on vertical segments.
        /// </summary>
        private double GetSlope(Point3d p1, Point3d p2) {
            double lengthH = new Point2d(p1.X, p1.Y).DistanceTo(new Point2d(p2.X, p2.Y));
            if (lengthH < 0.001) return 0.0;
            return Math.Abs(((p2.Z - p1.Z) / lengthH) * 100.0);
        }

        /// <summary>
        /// Merges a section's pieces into one open profile running from cut start to cut end.
        /// Pieces are turned to follow the cut direction, sorted by where they start along the cut,
        /// and gaps wider than five tolerances are bridged with straight lines. The longest joined
        /// result is kept, and level stubs are added out to the plan position of each cut end.
        /// Returns null on empty input or a failed join.
        /// </summary>
        private Curve BuildOpenProfile(List<Curve> sectionCurves, Curve cutCurve, RhinoDoc doc) {
            if (sectionCurves == null || sectionCurves.Count == 0 || cutCurve == null) return null;
            
            double tol = doc.ModelAbsoluteTolerance;
            var orientedCurves = new List<Curve>();
            
            foreach (var c in sectionCurves) {
                if (c == null || !c.IsValid) continue;
                var temp = c.DuplicateCurve();
                // The parameters of the nearest cut-curve points show which end of the piece comes
                // first along the cut.
                cutCurve.ClosestPoint(temp.PointAtStart, out double t0);
                cutCurve.ClosestPoint(temp.PointAtEnd, out double t1);
                if (t0 > t1) temp.Reverse();
                orientedCurves.Add(temp);
            }
            
            orientedCurves.Sort((c1, c2) => {
                cutCurve.ClosestPoint(c1.PointAtStart, out double t0);
                cutCurve.ClosestPoint(c2.PointAtStart, out double t1);
                return t0.CompareTo(t1);
            });
            
            var connected = new List<Curve>();
            connected.Add(orientedCurves[0]);
            for (int i = 1; i < orientedCurves.Count; i++) {
                var prev = connected[connected.Count - 1];
                var curr = orientedCurves[i];
                if (prev.PointAtEnd.DistanceTo(curr.PointAtStart) > tol * 5.0) {
                    connected.Add(new Line(prev.PointAtEnd, curr.PointAtStart).ToNurbsCurve());
                }
                connected.Add(curr);
            }
            
            var joined = Curve.JoinCurves(connected, tol * 5.0);
            if (joined == null || joined.Length == 0) return null;
            
            // If the pieces cannot all be joined into one curve, only the longest result is used
            // and shorter fragments are dropped.
            var terrain = joined[0];
            foreach (var j in joined) {
                if (j.GetLength() > terrain.GetLength()) terrain = j;
            }
            
            // These points take the cut end's plan position and the terrain end's height, so any
            // stub added between them is level.
            var bottomStart = new Point3d(cutCurve.PointAtStart.X, cutCurve.PointAtStart.Y, terrain.PointAtStart.Z);
            var bottomEnd = new Point3d(cutCurve.PointAtEnd.X, cutCurve.PointAtEnd.Y, terrain.PointAtEnd.Z);

            var finalCurves = new List<Curve>();
            if (bottomStart.DistanceTo(terrain.PointAtStart) > tol) finalCurves.Add(new Line(bottomStart, terrain.PointAtStart).ToNurbsCurve());
            finalCurves.Add(terrain);
            if (bottomEnd.DistanceTo(terrain.PointAtEnd) > tol) finalCurves.Add(new Line(terrain.PointAtEnd, bottomEnd).ToNurbsCurve());

            var joined2 = Curve.JoinCurves(finalCurves, tol * 10.0);
            // Falls back to the unextended terrain if the final join fails.
            return (joined2 != null && joined2.Length > 0) ? joined2[0] : terrain;
        }

        /// <summary>
        /// Uses the same ordering, bridging and longest-piece choice as BuildOpenProfile, but
        /// closes the profile into a polygon. It drops to bottomZ at both cut ends and runs a floor
        /// between them. Returns null with a warning if the result is not closed.
        /// ProcessWaterElements uses it as the ground that water is clipped against.
        /// </summary>
        private Curve BuildSolidEarthBox(List<Curve> sectionCurves, Curve cutCurve, RhinoDoc doc, double bottomZ) {
            if (sectionCurves == null || sectionCurves.Count == 0 || cutCurve == null) return null;
            
            double tol = doc.ModelAbsoluteTolerance;
            var orientedCurves = new List<Curve>();
            
            foreach (var c in sectionCurves) {
                if (c == null || !c.IsValid) continue;
                var temp = c.DuplicateCurve();
                cutCurve.ClosestPoint(temp.PointAtStart, out double t0);
                cutCurve.ClosestPoint(temp.PointAtEnd, out double t1);
                if (t0 > t1) temp.Reverse();
                orientedCurves.Add(temp);
            }
            
            orientedCurves.Sort((c1, c2) => {
                cutCurve.ClosestPoint(c1.PointAtStart, out double t0);
                cutCurve.ClosestPoint(c2.PointAtStart, out double t1);
                return t0.CompareTo(t1);
            });
            
            var connected = new List<Curve>();
            connected.Add(orientedCurves[0]);
            for (int i = 1; i < orientedCurves.Count; i++) {
                var prev = connected[connected.Count - 1];
                var curr = orientedCurves[i];
                if (prev.PointAtEnd.DistanceTo(curr.PointAtStart) > tol * 5.0) {
                    connected.Add(new Line(prev.PointAtEnd, curr.PointAtStart).ToNurbsCurve());
                }
                connected.Add(curr);
            }
            
            var joined = Curve.JoinCurves(connected, tol * 5.0);
            if (joined == null || joined.Length == 0) return null;
            
            var terrain = joined[0];
            foreach (var j in joined) {
                if (j.GetLength() > terrain.GetLength()) terrain = j;
            }

            var LeftTop = new Point3d(cutCurve.PointAtStart.X, cutCurve.PointAtStart.Y, terrain.PointAtStart.Z);
            var RightTop = new Point3d(cutCurve.PointAtEnd.X, cutCurve.PointAtEnd.Y, terrain.PointAtEnd.Z);
            var LeftBottom = new Point3d(LeftTop.X, LeftTop.Y, bottomZ);
            var RightBottom = new Point3d(RightTop.X, RightTop.Y, bottomZ);
            
            var pc = new PolyCurve();
            
            pc.Append(new Line(LeftBottom, LeftTop));
            
            if (LeftTop.DistanceTo(terrain.PointAtStart) > tol)
                pc.Append(new Line(LeftTop, terrain.PointAtStart));
            
            pc.Append(terrain.DuplicateCurve());
            
            if (RightTop.DistanceTo(terrain.PointAtEnd) > tol)
                pc.Append(new Line(terrain.PointAtEnd, RightTop));

            pc.Append(new Line(RightTop, RightBottom));
            
            // Bottom edge back to left
            pc.Append(new Line(RightBottom, LeftBottom));

            // The join tolerance is 100 model tolerances, capped at the equivalent of 0.1 m for
            // metres, centimetres and millimetres. For example, tolerance 0.001 in metres gives
            // 0.1, and tolerance 0.01 in millimetres gives 1.0, below the cap of 100. Other units
            // use a cap of 0.1.
            double maxJoinTol = 0.1;
            if (doc.ModelUnitSystem == Rhino.UnitSystem.Millimeters) maxJoinTol = 100.0;
            else if (doc.ModelUnitSystem == Rhino.UnitSystem.Centimeters) maxJoinTol = 10.0;
            
            double joinTol = Math.Min(tol * 100.0, maxJoinTol);
            
            var joinedPC = Curve.JoinCurves(new List<Curve> { pc }, joinTol);
            if (joinedPC != null && joinedPC.Length > 0 && joinedPC[0].IsClosed) {
                return joinedPC[0];
            } else {
                RhinoApp.WriteLine("WARNING: BuildSolidEarthBox failed to close the profile curve even with safe box!");
                return null;
            }
        }

        /// <summary>
        /// Builds cut, fill and earth hatches between the existing and planned profiles and sums
        /// the cut and fill areas in square model units. Both profiles are mapped into section
        /// coordinates (X along the cut, Y up), closed down past the shared floor and compared with
        /// 2D booleans. Results are mapped back to world coordinates before hatching. Both outputs
        /// stay zero when either profile is null or no region results.
        /// </summary>
        private void CreateCutAndFillHatches(Curve existProfile, Curve planProfile, Curve cutCurve, double sharedBottomZ, RhinoDoc doc, out double totalCutArea, out double totalFillArea) {
            totalCutArea = 0.0;
            totalFillArea = 0.0;
            
            if (existProfile == null || planProfile == null) return;
            
            var tol = doc.ModelAbsoluteTolerance;
            
            var dir = cutCurve.PointAtEnd - cutCurve.PointAtStart;
            dir.Z = 0; dir.Unitize();
            var localPlane = new Plane(cutCurve.PointAtStart, dir, Vector3d.ZAxis);
            
            var to2D = Transform.PlaneToPlane(localPlane, Plane.WorldXY);
            var to3D = Transform.PlaneToPlane(Plane.WorldXY, localPlane);
            var projXY = Transform.PlanarProjection(Plane.WorldXY);
            
            var existFlat = existProfile.DuplicateCurve();
            existFlat.Transform(to2D);
            existFlat.Transform(projXY);
            
            var planFlat = planProfile.DuplicateCurve();
            planFlat.Transform(to2D);
            planFlat.Transform(projXY);

            var bottomPt = new Point3d(0, 0, sharedBottomZ);
            bottomPt.Transform(to2D);
            // The floor height relative to the cut start: with the cut start at Z 12 and the floor
            // at Z −6, botY is −18.
            double botY = bottomPt.Y;

            // Closes a flattened profile into an area reaching down to the floor. With extension
            // 0, the sides drop straight from the profile ends to botY. With a positive extension,
            // the profile is first stretched outward horizontally at its end heights and the floor
            // is lowered by the same amount.
            Curve BuildOpenArea(Curve profile, double extension) {
                var start = profile.PointAtStart;
                var end = profile.PointAtEnd;
                var outerStart = new Point3d(start.X - extension, start.Y, 0);
                var outerEnd = new Point3d(end.X + extension, end.Y, 0);
                var bottomStart = new Point3d(outerStart.X, botY - extension, 0);
                var bottomEnd = new Point3d(outerEnd.X, botY - extension, 0);

                var pc = new PolyCurve();
                if (extension > 0) pc.Append(new Line(bottomStart, outerStart)); else pc.Append(new Line(bottomStart, start));
                if (extension > 0) pc.Append(new Line(outerStart, start));
                pc.Append(profile.DuplicateCurve());
                if (extension > 0) pc.Append(new Line(end, outerEnd));
                if (extension > 0) pc.Append(new Line(outerEnd, bottomEnd)); else pc.Append(new Line(end, bottomEnd));
                pc.Append(new Line(bottomEnd, bottomStart));
                pc.MakeClosed(tol);
                return pc;
            }

            // Build OPEN half-restricted boundaries to prevent duplicate overlapping hatches on earth terrain!
            var existOpen = BuildOpenArea(existFlat, 0.0);
            var planOpen = BuildOpenArea(planFlat, 0.0);
            
            // These variants are 100 units wider on each side and 100 units deeper, so the narrow
            // variants' side and floor edges fall inside them during the booleans.
            var existClosed = BuildOpenArea(existFlat, 100.0);
            var planClosed = BuildOpenArea(planFlat, 100.0);

            var cutCurves = Curve.CreateBooleanDifference(existOpen, planClosed, tol); // Exist higher -> CUT
            var fillCurves = Curve.CreateBooleanDifference(planOpen, existClosed, tol); // Plan higher -> FILL
            var earthCurves = Curve.CreateBooleanIntersection(planOpen, existClosed, tol); // Earth below both profiles

            // Hatches every closed region on its layer and adds its area to the accumulator.
            // Regions that are not closed are neither hatched nor counted.
            void AddHatchCurve(Curve[] curves, ref double areaAccumulator, System.Drawing.Color color, string layerName) {
                if (curves == null || curves.Length == 0) return;
                int layerIdx = GetOrCreateLayer(doc, layerName, color);
                int hatchPatternIdx = doc.HatchPatterns.FindName("Solid")?.Index ?? doc.HatchPatterns.CurrentHatchPatternIndex;
                if (hatchPatternIdx < 0) hatchPatternIdx = 0;
                
                foreach (var curve in curves) {
                    curve.Transform(to3D);
                    if (curve != null && curve.IsClosed) {
                        // The area is measured after mapping back to 3D. PlaneToPlane does not
                        // scale, so it equals the area in section coordinates.
                        var areaProp = AreaMassProperties.Compute(curve, tol);
                        if (areaProp != null) areaAccumulator += areaProp.Area;
                        
                        var hatches = Hatch.Create(curve, hatchPatternIdx, 0.0, 1.0, tol);
                        if (hatches != null && hatches.Length > 0) {
                            var hAttr = new ObjectAttributes { LayerIndex = layerIdx, ColorSource = ObjectColorSource.ColorFromLayer };
                            Guid hatchId = doc.Objects.AddHatch(hatches[0], hAttr);
                            GeneratedCurveIds.Add(hatchId);
                        }
                    }
                }
            }

            AddHatchCurve(cutCurves, ref totalCutArea, System.Drawing.Color.FromArgb(255, 150, 150), "SEC-HATCH-Cut");
            AddHatchCurve(fillCurves, ref totalFillArea, System.Drawing.Color.FromArgb(255, 235, 175), "SEC-HATCH-Fill");

            // Earth regions are hatched, but their area is not reported.
            double tempArea = 0.0;
            AddHatchCurve(earthCurves, ref tempArea, System.Drawing.Color.FromArgb(210, 230, 210), "SEC-HATCH-Earth");

            // Cleanup
            existFlat?.Dispose();
            planFlat?.Dispose();
            
            existOpen?.Dispose();
            planOpen?.Dispose();
            existClosed?.Dispose();
            planClosed?.Dispose();
            
            if (cutCurves != null) foreach(var c in cutCurves) c?.Dispose();
            if (fillCurves != null) foreach(var c in fillCurves) c?.Dispose();
            if (earthCurves != null) foreach(var c in earthCurves) c?.Dispose();
        }

        /// <summary>
        /// Draws horizontal elevation lines across the section, each with a whole-number label at
        /// its left end. Spacing grows with the section height: 1000 above 5000 units, 100 above
        /// 500, 10 above 50, 5 above 10, otherwise 1. For example, a box from 3.2 to 123.2 (height
        /// 120) uses 10, rounds out to 0 and 130, and draws 14 lines.
        /// </summary>
        private void CreateElevationGrid(Curve cutCurve, BoundingBox sectionBox, RhinoDoc doc) {
            if (cutCurve == null || !sectionBox.IsValid) return;
            
            // Dynamically decide grid spacing
            double height = sectionBox.Max.Z - sectionBox.Min.Z;
            double spacing = 1.0;
            if (height > 5000) spacing = 1000;
            else if (height > 500) spacing = 100;
            else if (height > 50) spacing = 10;
            else if (height > 10) spacing = 5;

            double startZ = Math.Floor(sectionBox.Min.Z / spacing) * spacing;
            double endZ = Math.Ceiling(sectionBox.Max.Z / spacing) * spacing;

            Vector3d dir = cutCurve.PointAtEnd - cutCurve.PointAtStart;
            dir.Z = 0; dir.Unitize();
            Vector3d normal = Vector3d.ZAxis;

            var attr = new ObjectAttributes {
                LayerIndex = GetOrCreateLayer(doc, "SEC-GRID", System.Drawing.Color.LightGray),
                ColorSource = ObjectColorSource.ColorFromLayer
            };

            double labelHeight = GetSmartTextHeight(doc, 1.5);
            double lineExtension = GetSmartTextHeight(doc, 8.0);
            double labelOffset = GetSmartTextHeight(doc, 2.5);

            for (double z = startZ; z <= endZ; z += spacing) {
                // Lines pass through the plan positions of the cut ends and extend 8 scaled units
                // past each end.
                Point3d startPt = new Point3d(cutCurve.PointAtStart.X, cutCurve.PointAtStart.Y, z) - (dir * lineExtension);
                Point3d endPt = new Point3d(cutCurve.PointAtEnd.X, cutCurve.PointAtEnd.Y, z) + (dir * lineExtension);
                Line gridLine = new Line(startPt, endPt);
                var gridLineId = doc.Objects.AddLine(gridLine, attr);
                GeneratedCurveIds.Add(gridLineId);

                // To the Left side
                Plane leftPlane = new Plane(startPt, dir, normal);
                // The label sits 2.5 scaled units beyond the left end and is right-justified, so
                // its right edge faces the line.
                leftPlane.Origin = startPt - (dir * labelOffset);
                TextEntity leftText = TextEntity.Create($"{z:F0}", leftPlane, doc.DimStyles.Current, false, 0, 0);
                leftText.TextHeight = labelHeight;
                leftText.Justification = TextJustification.Right | TextJustification.Middle;
                var leftTextId = doc.Objects.AddText(leftText, attr);
                GeneratedCurveIds.Add(leftTextId);
            }
        }

        /// <summary>
        /// Model units per metre for the listed unit systems, and 1 for any other. These are the
        /// same factors as in GetSmartTextHeight, but without TextScaleFactor.
        /// </summary>
        public double GetUnitScale(RhinoDoc doc) {
            var sys = doc.ModelUnitSystem;
            switch (sys) {
                case Rhino.UnitSystem.Meters: return 1.0;
                case Rhino.UnitSystem.Centimeters: return 100.0;
                case Rhino.UnitSystem.Millimeters: return 1000.0;
                case Rhino.UnitSystem.Inches: return 39.370;
                case Rhino.UnitSystem.Feet: return 3.280;
                default: return 1.0;
            }
        }
        
        /// <summary>
        /// Looks up a layer by full path and creates it as a top-level layer only when missing. The
        /// colour argument therefore applies only on creation, and later callers inherit the first
        /// caller's colour.
        /// </summary>
        private int GetOrCreateLayer(RhinoDoc doc, string layerName, System.Drawing.Color color) {
            int index = doc.Layers.FindByFullPath(layerName, -1);
            if (index < 0)
            {
                Layer layer = new Layer();
                layer.Name = layerName;
                layer.Color = color;
                index = doc.Layers.Add(layer);
            }
            return index;
        }

        /// <summary>
        /// Keeps the first of any curves that share the same length and matching end points within
        /// tolerance, in either direction. Invalid and null curves are dropped from longer lists.
        /// Lists of zero or one curve are returned as given. The tolerance is at least 0.001.
        /// </summary>
        private List<Curve> FilterDuplicateCurves(List<Curve> curves, double tolerance) {
            if (curves.Count <= 1) return curves;
            var result = new List<Curve>();
            double tol = Math.Max(tolerance, 0.001);
            foreach (var crv in curves) {
                if (crv == null || !crv.IsValid) continue;
                bool isDuplicate = false;
                var sp = crv.PointAtStart; var ep = crv.PointAtEnd; var len = crv.GetLength();
                foreach (var existing in result) {
                    var esp = existing.PointAtStart; var eep = existing.PointAtEnd; var elen = existing.GetLength();
                    if (Math.Abs(len - elen) > tol) continue;
                    bool match1 = sp.DistanceTo(esp) < tol && ep.DistanceTo(eep) < tol;
                    bool match2 = sp.DistanceTo(eep) < tol && ep.DistanceTo(esp) < tol;
                    if (match1 || match2) { isDuplicate = true; break; }
                }
                if (!isDuplicate) {
                    result.Add(crv);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the section curves of every tree element on SEC-TREES, with no labels or masks.
        /// </summary>
        private void ProcessTreeElements(RhinoDoc doc, Curve cutCurve) {
            if (TreeElements == null || TreeElements.Count == 0 || !IncludeTrees) return;
            int treeLayer = GetOrCreateLayer(doc, "SEC-TREES", System.Drawing.Color.ForestGreen);
            var attr = new ObjectAttributes { LayerIndex = treeLayer, ColorSource = ObjectColorSource.ColorFromLayer };
            
            foreach (var objRef in TreeElements) {
                var treeCurves = RunIntersection(objRef, cutCurve, doc);
                foreach (var crv in treeCurves) {
                    if (crv != null && crv.IsValid) {
                        Guid newId = doc.Objects.AddCurve(crv, attr);
                        GeneratedCurveIds.Add(newId);
                    }
                }
            }
        }

        /// <summary>
        /// Finds flat, open-topped spots on bicycle surfaces along the cut and places a randomly
        /// chosen bicycle block at each. A segment qualifies when its 3D length is at least 2.5
        /// scaled units, its rise is at most 15% of that length, and an upward ray from just above
        /// its midpoint hits nothing of the same object. A spot closer than that length to an
        /// accepted one is dropped.
        /// </summary>
        private void PlaceCyclistsOnSurfaces(RhinoDoc doc, Curve cutCurve) {
            if (BicycleSurfaces == null || BicycleSurfaces.Count == 0 || !IncludeCyclists) return;
            var random = new Random();
            var placedPoints = new List<Point3d>();
            double tol = GetSmartTextHeight(doc, 2.5);

            foreach (var surfRef in BicycleSurfaces) {
                var surfaceObj = surfRef.Object(); if (surfaceObj == null) continue;
                
                var intersections = RunIntersection(surfRef, cutCurve, doc);
                if (intersections == null || intersections.Count == 0) continue;

                foreach (var isec in intersections) {
                    var poly = isec.ToPolyline(doc.ModelAbsoluteTolerance, 0.1, 0.0, 0.0);
                    if (poly == null) continue;
                    
                    var pl = poly.ToPolyline();
                    for (int i = 0; i < pl.Count - 1; i++) {
                        var pStart = pl[i];
                        var pEnd = pl[i + 1];
                        var len = pStart.DistanceTo(pEnd);
                        if (len < tol) continue;
                        
                        double slope = Math.Abs(pStart.Z - pEnd.Z) / len;
                        // Uses rise over 3D segment length; for example, a rise of 0.3 over 2.0
                        // gives 0.15, which is still accepted.
                        if (slope > 0.15) continue; // Flat/walkable only
                        
                        var mid = (pStart + pEnd) / 2.0;
                        
                        // VERIFY IF THE SURFACE IS AT WALKABLE BICYCLE ZONE (only slightly above intersection)
                        var ray = new Ray3d(mid + new Vector3d(0, 0, 0.05), Vector3d.ZAxis);
                        Point3d[] hits = null;
                        if (surfaceObj.Geometry is Brep brep) {
                            hits = Rhino.Geometry.Intersect.Intersection.RayShoot(ray, new[] { brep }, 1);
                        } else if (surfaceObj.Geometry is Mesh mesh) {
                            hits = Rhino.Geometry.Intersect.Intersection.RayShoot(ray, new[] { mesh }, 1);
                        }
                        
                        if (hits != null && hits.Length > 0) continue; // Skip if ceiling
                        
                        bool tooClose = false;
                        foreach (var p in placedPoints) {
                            if (mid.DistanceTo(p) < tol) { tooClose = true; break; }
                        }
                        if (!tooClose) {
                            placedPoints.Add(mid);
                        }
                    }
                }
            }
            
            // Assets are looked up in assets/Bicycles next to the plug-in assembly, or under the
            // application base directory when the assembly has no location.
            string assemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string trueAssemblyDir = System.IO.Path.GetDirectoryName(assemblyLocation);
            if (string.IsNullOrEmpty(trueAssemblyDir)) {
                trueAssemblyDir = System.AppContext.BaseDirectory;
            }
            string bicyclesDir = System.IO.Path.Combine(trueAssemblyDir, "assets", "Bicycles");
            
            // A missing folder shows a warning dialog and places nothing.
            if (!System.IO.Directory.Exists(bicyclesDir)) {
                Eto.Forms.MessageBox.Show(
                    "AutoSection could not find the 'assets/Bicycles' folder.\n" +
                    "Please make sure you extracted all files from the downloaded ZIP.",
                    "Missing Assets", Eto.Forms.MessageBoxType.Warning);
                return;
            }

            string[] bicycleFiles = System.IO.Directory.GetFiles(bicyclesDir, "*.3dm");
            // An empty folder returns without a message.
            if (bicycleFiles.Length == 0) return;
            
            int bicycleLayerIndex = GetOrCreateLayer(doc, "SEC-BICYCLES", System.Drawing.Color.Black);
            ObjectAttributes bAttr = new ObjectAttributes { LayerIndex = bicycleLayerIndex };
            
            foreach (var pt in placedPoints) {
                // Each spot picks a file at random, so placements differ from run to run.
                string randomBicyclePath = bicycleFiles[random.Next(bicycleFiles.Length)];
                // Block definitions are named "AS_" plus the file name and reused when already in
                // the document, so each asset file is imported at most once per document.
                string defName = "AS_" + System.IO.Path.GetFileNameWithoutExtension(randomBicyclePath);
                var def = doc.InstanceDefinitions.Find(defName);
                
                if (def == null) {
                    // The asset file is opened without a window. Its objects are scaled from its
                    // unit system to the model's and moved onto SEC-BICYCLES, and only curves and
                    // hatches are kept for the block.
                    var assetDoc = RhinoDoc.OpenHeadless(randomBicyclePath);
                    if (assetDoc != null) {
                        var geoms = new List<GeometryBase>();
                        var attrs = new List<ObjectAttributes>();
                        
                        int defBicycleLayerIndex = GetOrCreateLayer(doc, "SEC-BICYCLES", System.Drawing.Color.Black);
                        
                        double bScale = RhinoMath.UnitScale(assetDoc.ModelUnitSystem, doc.ModelUnitSystem);
                        var bScaleXform = Transform.Scale(Point3d.Origin, bScale);
                        
                        foreach (var ro in assetDoc.Objects) {
                            var a = ro.Attributes.Duplicate();
                            a.LayerIndex = defBicycleLayerIndex;
                            var g = ro.Geometry.Duplicate();
                            
                            // Scaling is skipped when the asset and the model use the same units.
                            if (bScale != 1.0) {
                                g.Transform(bScaleXform);
                            }
                            
                            if (g is Curve crv) {
                                geoms.Add(crv);
                                attrs.Add(a);
                            } else if (g is Hatch h) {
                                geoms.Add(h);
                                attrs.Add(a);
                            }
                        }
                        // The definition's base point is the world origin, so the asset's origin
                        // becomes the insertion point.
                        doc.InstanceDefinitions.Add(defName, "", Point3d.Origin, geoms, attrs);
                        def = doc.InstanceDefinitions.Find(defName);
                        assetDoc.Dispose();
                    }
                }
                
                if (def != null) {
                    var cutDir = cutCurve.PointAtEnd - cutCurve.PointAtStart;
                    cutDir.Z = 0; cutDir.Unitize();
                    
                    bool directionPositive = random.NextDouble() > 0.5;
                    var dir = directionPositive ? cutDir : -cutDir;
                    // Signed angle from world X to the chosen direction, measured in world XY, so
                    // the block faces either along or against the cut at random.
                    double angle = Vector3d.VectorAngle(Vector3d.XAxis, dir, Plane.WorldXY);
                    var rot = Transform.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
                    var trans = Transform.Translation(pt - Point3d.Origin);
                    // trans * rot applies the rotation about the origin first, then moves the
                    // block to the spot.
                    var xform = trans * rot;
                    
                    var up = Transform.Translation(0, 0, 0.09);
                    // Adds a 0.09 upward move after placement. GenerateSection applies its own
                    // 0.09 shift only to SEC-PEOPLE objects, not to bicycles.
                    xform = up * xform;
                    
                    Guid iid = doc.Objects.AddInstanceObject(def.Index, xform, bAttr);
                    GeneratedCurveIds.Add(iid);
                }
            }
        }

        /// <summary>
        /// Works like PlaceCyclistsOnSurfaces, but for walking surfaces and people blocks, and each
        /// qualifying segment can hold up to two figures. The count is the segment length divided
        /// by 45 scaled units, clamped to 1 to 2, spread at equal intervals. For example, in metres
        /// with factor 0.8, an 80-unit segment gives int(80 / 36) = 2 figures, at one third and two
        /// thirds of its length.
        /// </summary>
        private void PlacePeopleOnSurfaces(RhinoDoc doc, Curve cutCurve) {
            if (WalkingSurfaces == null || WalkingSurfaces.Count == 0 || !IncludePeople) return;
            var random = new Random();
            var placedPoints = new List<Point3d>();
            double tol = GetSmartTextHeight(doc, 2.5);
            double maxDist = GetSmartTextHeight(doc, 45.0);

            foreach (var surfRef in WalkingSurfaces) {
                var surfaceObj = surfRef.Object(); if (surfaceObj == null) continue;
                
                var intersections = RunIntersection(surfRef, cutCurve, doc);
                // Unlike the cyclist version, an empty intersection list is not skipped here; the
                // loop below simply runs zero times.
                if (intersections == null) continue;
                
                foreach (var isec in intersections) {
                    var poly = isec.ToPolyline(doc.ModelAbsoluteTolerance, 0.1, 0.0, 0.0);
                    if (poly == null) continue;
                    
                    var pl = poly.ToPolyline();
                    for (int i = 0; i < pl.Count - 1; i++) {
                        var pStart = pl[i];
                        var pEnd = pl[i + 1];
                        var len = pStart.DistanceTo(pEnd);
                        if (len < tol) continue;
                        
                        double slope = Math.Abs(pStart.Z - pEnd.Z) / len;
                        if (slope > 0.15) continue; // Flat/walkable only
                        
                        var mid = (pStart + pEnd) / 2.0;
                        
                        // VERIFY IF THE SURFACE IS AT WALKABLE LEVEL (only slightly above intersection)
                        var ray = new Ray3d(mid + new Vector3d(0, 0, 0.05), Vector3d.ZAxis);
                        Point3d[] hits = null;
                        if (surfaceObj.Geometry is Brep brep) {
                            hits = Rhino.Geometry.Intersect.Intersection.RayShoot(ray, new[] { brep }, 1);
                        } else if (surfaceObj.Geometry is Mesh mesh) {
                            hits = Rhino.Geometry.Intersect.Intersection.RayShoot(ray, new[] { mesh }, 1);
                        }
                        
                        if (hits != null && hits.Length > 0) continue; // Ceiling / roof above passing path!
                        
                        if (len < tol) {
                            bool tooClose = false;
                            foreach (var p in placedPoints) {
                                if (mid.DistanceTo(p) < tol) { tooClose = true; break; }
                            }
                            if (!tooClose) {
                                placedPoints.Add(mid);
                            }
                        } else {
                            int numPeople = (int)(len / maxDist);
                            if (numPeople > 2) numPeople = 2; // Limit maximum of 2 people per path
                            if (numPeople < 1) numPeople = 1;
                            
                            // Dividing the segment into count + 1 parts keeps the figures away
                            // from its ends.
                            double segmentLen = len / (numPeople + 1);
                            var dir = pEnd - pStart; dir.Unitize();
                            
                            for (int n = 1; n <= numPeople; n++) {
                                var pt = pStart + (pEnd - pStart) * ((n * segmentLen) / len);
                                bool tooClose = false;
                                foreach (var p in placedPoints) { if (pt.DistanceTo(p) < tol) { tooClose = true; break; } }
                                if (!tooClose) placedPoints.Add(pt);
                            }
                        }
                    }
                }
            }
            
            string assemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string trueAssemblyDir = System.IO.Path.GetDirectoryName(assemblyLocation);
            if (string.IsNullOrEmpty(trueAssemblyDir)) {
                trueAssemblyDir = System.AppContext.BaseDirectory;
            }
            // Same folder lookup as for bicycles, using assets/People.
            string peopleDir = System.IO.Path.Combine(trueAssemblyDir, "assets", "People");
            
            if (!System.IO.Directory.Exists(peopleDir)) {
                Eto.Forms.MessageBox.Show(
                    "AutoSection could not find the 'assets/People' folder.\n" +
                    "Please make sure you extracted all files from the downloaded ZIP.",
                    "Missing Assets", Eto.Forms.MessageBoxType.Warning);
                return;
            }

            string[] peopleFiles = System.IO.Directory.GetFiles(peopleDir, "*.3dm");
            if (peopleFiles.Length == 0) return;
            
            // People go on SEC-PEOPLE, the layer GenerateSection looks for when it shifts people
            // off the drawing plane after layout.
            int peopleLayerIndex = GetOrCreateLayer(doc, "SEC-PEOPLE", System.Drawing.Color.Black);
            ObjectAttributes pAttr = new ObjectAttributes { LayerIndex = peopleLayerIndex };
            
            foreach (var pt in placedPoints) {
                string randomPersonPath = peopleFiles[random.Next(peopleFiles.Length)];
                string defName = "AS_" + System.IO.Path.GetFileNameWithoutExtension(randomPersonPath);
                var def = doc.InstanceDefinitions.Find(defName);
                
                if (def == null) {
                    var assetDoc = RhinoDoc.OpenHeadless(randomPersonPath);
                    if (assetDoc != null) {
                        var geoms = new List<GeometryBase>();
                        var attrs = new List<ObjectAttributes>();
                        
                        int defPeopleLayerIndex = GetOrCreateLayer(doc, "SEC-PEOPLE", System.Drawing.Color.Black);
                        
                        double pScale = RhinoMath.UnitScale(assetDoc.ModelUnitSystem, doc.ModelUnitSystem);
                        var pScaleXform = Transform.Scale(Point3d.Origin, pScale);
                        
                        foreach (var ro in assetDoc.Objects) {
                            var a = ro.Attributes.Duplicate();
                            a.LayerIndex = defPeopleLayerIndex;
                            var g = ro.Geometry.Duplicate();
                            
                            if (pScale != 1.0) {
                                g.Transform(pScaleXform);
                            }
                            
                            if (g is Curve crv) {
                                geoms.Add(crv);
                                attrs.Add(a);
                            } else if (g is Hatch h) {
                                geoms.Add(h);
                                attrs.Add(a);
                            }
                        }
                        doc.InstanceDefinitions.Add(defName, "", Point3d.Origin, geoms, attrs);
                        def = doc.InstanceDefinitions.Find(defName);
                        assetDoc.Dispose();
                    }
                }
                
                if (def != null) {
                    var cutDir = cutCurve.PointAtEnd - cutCurve.PointAtStart;
                    cutDir.Z = 0; cutDir.Unitize();
                    
                    bool directionPositive = random.NextDouble() > 0.5;
                    var dir = directionPositive ? cutDir : -cutDir;
                    double angle = Vector3d.VectorAngle(Vector3d.XAxis, dir, Plane.WorldXY);
                    var rot = Transform.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
                    var trans = Transform.Translation(pt - Point3d.Origin);
                    // No lift is added here; people get their 0.09 shift in GenerateSection after
                    // layout.
                    var xform = trans * rot;
                    
                    Guid iid = doc.Objects.AddInstanceObject(def.Index, xform, pAttr);
                    GeneratedCurveIds.Add(iid);
                }
            }
        }
    }
}

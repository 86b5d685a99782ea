/*
 * Exercises section generation directly on SectionLogic as well as through the form and the hidden
 * command, then inspects the document layer by layer. Most tests build a cutting line and terrain
 * meshes by hand, fill a logic through NewLogic, call GenerateSection and read back the texts,
 * hatches, curves and block instances on the SEC- layers. The terrain heights are chosen so that
 * hatch areas, slope labels and grid spacings can be worked out by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace AutoSection.Tests
{
    public class SectionTests : HostTest
    {
        /// <summary>
        /// Axis-aligned solid box between the given x, y and z bounds, used for walls, trees and
        /// slabs.
        /// </summary>
        static Brep Box(double x0, double x1, double y0, double y1, double z0, double z1) =>
            Brep.CreateFromBox(new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)));

        ObjRef Ref(Guid id) => new ObjRef(Doc, id);

        /// <summary>A logic with the site's cutting line and the given terrains.</summary>
        SectionLogic NewLogic(Guid? existing, Guid? planned, params Guid[] curves)
        {
            var logic = new SectionLogic();
            // With no curves passed, DefaultIfEmpty falls back to the site's cutting curve;
            // otherwise only the given curves are used.
            foreach (var c in curves.DefaultIfEmpty(CurveId)) logic.CuttingCurves.Add(Ref(c));
            if (existing != null) logic.ExistingTopo = Ref(existing.Value);
            if (planned != null) logic.PlannedTopo = Ref(planned.Value);
            return logic;
        }

        /// <summary>Slope labels drawn for one planned profile z(x) over the cutting line.</summary>
        List<RhinoObject> SlopeLabels(Func<double, double> z, Action<SectionLogic> options = null)
        {
            // Replaces the site curve with a 100-long line on the X axis, so x along the section
            // equals x in the model.
            CurveId = Doc.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));
            var logic = NewLogic(null, Doc.Objects.AddMesh(Grid(0, 100, -20, 20, 10, z)));
            logic.IncludeElevations = false;
            // Elevations and ratios are off, and the filter below drops the A/B cut markers, so
            // only percentage slope labels remain.
            logic.ShowSlopeRatio = false;
            options?.Invoke(logic);
            logic.GenerateSection(Doc);
            return OnLayer("SEC-Annotations").Where(o => logic.GeneratedCurveIds.Contains(o.Id) && o.Geometry is TextEntity t && !t.PlainText.StartsWith("A") && !t.PlainText.StartsWith("B")).ToList();
        }

        static string Text(RhinoObject o) => ((TextEntity)o.Geometry).PlainText;

        [Fact]
        public void UpdateDrawsTheSectionOfTheSite()
        {
            var form = FormWithSite();
            var progress = new List<string>();
            // Every change of the progress label is recorded: one status message while generating,
            // then empty when finished.
            form.lblProgress.TextChanged += (s, e) => progress.Add(form.lblProgress.Text);
            form.chkSlopeArrow.Checked = true;
            form.btnUpdate.PerformClick();

            Assert.Equal(new[] { "Generating Section 1 out of 1...", "" }, progress);
            Assert.Single(OnLayer("SEC-TOPO-Existing"));
            var planned = Assert.Single(OnLayer("SEC-TOPO-Planned")).Geometry.GetBoundingBox(true);
            Assert.Equal(100, planned.Max.X - planned.Min.X, 6);
            // A 4.0% fall over the 100-long section gives a height of 4 units.
            Assert.Equal(4, planned.Max.Y - planned.Min.Y, 6); // height along world Y
            var annotations = TextsOn("SEC-Annotations").ToList();
            Assert.Equal(2, annotations.Count(t => t == "A1"));
            Assert.Equal(2, annotations.Count(t => t == "B1"));
            Assert.Equal(4, annotations.Count(t => t.StartsWith("+")));
            Assert.Equal("4.0%", Assert.Single(annotations, t => t.EndsWith("%")));
            Assert.Single(OnLayer("SEC-Annotations"), o => o.Geometry is PolylineCurve);
            Assert.Single(OnLayer("SEC-HATCH-Cut"));
            Assert.Single(OnLayer("SEC-HATCH-Fill"));
            Assert.NotEmpty(OnLayer("SEC-HATCH-Earth"));
            // The first value is a length and grows by 1000 in the millimetre test below; the next
            // two grow by 1000², as areas do.
            Assert.Equal(new[] { "100.00", "50.00", "50.00", "0.00" }, TextsOn("SEC-TABLE").Where(t => char.IsDigit(t[0])));
            var grid = TextsOn("SEC-GRID").Select(double.Parse).ToList();
            // Grid labels are 5 apart for this section, 4 units high; the 100-high section in the
            // grid-spacing test gets 10.
            Assert.All(grid.Zip(grid.Skip(1)), p => Assert.Equal(5, p.Second - p.First));
            Assert.Equal(grid.Count, OnLayer("SEC-GRID").Count(o => o.Geometry is Curve));

            // Laid flat on world XY, but for the plan labels at the cut line.
            foreach (var o in Logic.GeneratedCurveIds.Select(Doc.Objects.FindId))
            {
                var box = o.Geometry.GetBoundingBox(true);
                // The object type is the failure message, so a failing object can be identified.
                Assert.True(Math.Abs(box.Min.Z) < 1e-6 && Math.Abs(box.Max.Z) < 1e-6, o.ObjectType.ToString());
            }
            Assert.Single(Doc.UndoRecordNames, n => n == "Update AutoSection");
            Assert.True(form.btnZoomToSection.Enabled);

            // A second Update replaces the earlier drawing instead of adding to it: the object
            // count is unchanged.
            int count = Doc.Objects.Count;
            form.btnUpdate.PerformClick();
            Assert.Equal(count, Doc.Objects.Count);
        }

        [Fact]
        public void BrepTerrainGivesTheSameProfileAsTheMesh()
        {
            AddSite();
            // A brep built from the same planned mesh must give a profile of the same size.
            var brepId = Doc.Objects.AddBrep(Brep.CreateFromMesh(PlannedTerrain(), true));
            NewLogic(null, PlannedId).GenerateSection(Doc);
            var fromMesh = Assert.Single(OnLayer("SEC-TOPO-Planned")).Geometry.GetBoundingBox(true);
            NewLogic(null, brepId).GenerateSection(Doc);
            // The mesh profile is not cleared between runs, so the brep's profile is the second
            // object on the layer.
            var fromBrep = Assert.Single(OnLayer("SEC-TOPO-Planned").Skip(1)).Geometry.GetBoundingBox(true);
            Assert.Equal(fromMesh.Max.X - fromMesh.Min.X, fromBrep.Max.X - fromBrep.Min.X, 6);
            Assert.Equal(fromMesh.Max.Y - fromMesh.Min.Y, fromBrep.Max.Y - fromBrep.Min.Y, 6);
        }

        [Fact]
        public void SlopeRunsMergeWithinTheTolerance()
        {
            // Each planned profile breaks at x = 50 and starts with a 4% run, so the cases differ
            // only in the second run.
            Assert.Equal("4.5%", Text(Assert.Single(SlopeLabels(x => x < 50 ? 12 - 0.04 * x : 10 - 0.054 * (x - 50)))));
            Assert.Equal("4.0%", Text(Assert.Single(SlopeLabels(x => x < 50 ? 12 - 0.04 * x : 10 - 0.08 * (x - 50)))));
            // The only sloped run is the last one.
            Assert.Equal("4.0%", Text(Assert.Single(SlopeLabels(x => x < 50 ? 12 : 12 - 0.04 * (x - 50)))));
            // A flat profile gets no slope label at all.
            Assert.Empty(SlopeLabels(x => 10));
        }

        [Fact]
        public void SlopeRatioTextAndSteepWarning()
        {
            // A fall of 0.25 per unit is printed as 1:4 (1 / 0.25).
            Assert.Equal("1:4", Text(Assert.Single(SlopeLabels(x => 30 - 0.25 * x, l => l.ShowSlopeRatio = true))));
            // 1 / 0.3 ≈ 3.33, printed as 1:3.5.
            Assert.Equal("1:3.5", Text(SlopeLabels(x => 40 - 0.3 * x, l => l.ShowSlopeRatio = true).Last()));

            // A 25% slope exceeds the threshold of 20, so both the label and the arrow are drawn
            // in red, with the colour taken from the object.
            var steep = SlopeLabels(x => 40 - 0.25 * x, l => { l.WarnSteepSlope = true; l.SlopeWarningThreshold = 20; l.ShowSlopeArrow = true; }).Last();
            Assert.Equal(System.Drawing.Color.Red, steep.Attributes.ObjectColor);
            Assert.Equal(ObjectColorSource.ColorFromObject, steep.Attributes.ColorSource);
            var arrow = OnLayer("SEC-Annotations").Last(o => o.Geometry is PolylineCurve);
            Assert.Equal(System.Drawing.Color.Red, arrow.Attributes.ObjectColor);
        }

        [Fact]
        public void ElevationStationsAndTheirDedupe()
        {
            AddSite();
            var logic = NewLogic(null, PlannedId);
            logic.IncludeSlopes = false;
            logic.GenerateSection(Doc);
            // With slopes off, the site gives four "+" elevation labels.
            Assert.Equal(4, TextsOn("SEC-Annotations").Count(t => t.StartsWith("+")));

            // One station at mid-length, where both profiles stand at 10: printed once.
            logic.ClearGeneratedCurves(Doc);
            logic = NewLogic(ExistingId, Doc.Objects.AddMesh(Grid(0, 100, -20, 20, 2, x => 10)));
            logic.ElevationPointCount = 1;
            logic.GenerateSection(Doc);
            Assert.Equal("+10.00", Assert.Single(TextsOn("SEC-Annotations"), t => t.StartsWith("+")));
        }

        [Fact]
        public void GridSpacingFollowsTheSectionHeightAndOneTerrainHasNoHatch()
        {
            CurveId = Doc.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));
            // Only an existing terrain, falling from 100 to 0: the section is 100 high, so the
            // grid steps by 10.
            NewLogic(Doc.Objects.AddMesh(Grid(0, 100, -20, 20, 4, x => 100 - x)), null).GenerateSection(Doc);
            var grid = TextsOn("SEC-GRID").Select(double.Parse).ToList();
            Assert.All(grid.Zip(grid.Skip(1)), p => Assert.Equal(10, p.Second - p.First));
            Assert.Empty(OnLayer("SEC-HATCH-Cut"));
            // Without a planned terrain there is no cut hatch and no table.
            Assert.Empty(OnLayer("SEC-TABLE"));
        }

        [Fact]
        public void MillimetreModelScalesTextsAndReportsModelUnits()
        {
            Doc.ModelUnitSystem = UnitSystem.Millimeters;
            // Millimetre model: the 100 m section is written as 100000.
            CurveId = Doc.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(100000, 0, 0)));
            var existing = Doc.Objects.AddMesh(Grid(0, 100000, -20000, 20000, 1, x => 10000));
            var planned = Doc.Objects.AddMesh(Grid(0, 100000, -20000, 20000, 5, x => 12000 - 0.04 * x));
            NewLogic(existing, planned).GenerateSection(Doc);
            Assert.Equal(new[] { "100000.00", "50000000.00", "50000000.00", "0.00" }, TextsOn("SEC-TABLE").Where(t => char.IsDigit(t[0])));
            var elevation = OnLayer("SEC-Annotations").Select(o => o.Geometry).OfType<TextEntity>().First(t => t.PlainText.StartsWith("+"));
            // A text height of 1.5 scaled by 1000 for millimetres and by the 0.8 factor.
            Assert.Equal(1.5 * 1000 * 0.8, elevation.TextHeight, 6);
        }

        [Fact]
        public void HiddenCommandStacksSectionsInOneUndoRecord()
        {
            AddSite();
            var second = Doc.Objects.AddLine(new Line(new Point3d(0, 10, 0), new Point3d(100, 10, 0)));
            var progress = new List<(int, int)>();
            int completed = 0;
            // The hidden command takes its job from these static fields, so they are set before
            // the script runs.
            AutoSectionHiddenCommand.PendingLogic = NewLogic(ExistingId, PlannedId, CurveId, second);
            AutoSectionHiddenCommand.ProgressCallback = (i, n) => progress.Add((i, n));
            AutoSectionHiddenCommand.OnComplete = () => completed++;
            RhinoApp.RunScript("_AutoSectionHidden", false);

            Assert.Equal(Result.Success, RhinoApp.LastCommandResult);
            // One progress call per cutting curve, counted from 1 out of 2.
            Assert.Equal(new[] { (1, 2), (2, 2) }, progress);
            Assert.Equal(new[] { "AutoSection" }, Doc.UndoRecordNames);
            Assert.Equal(1, completed);
            // After the run, all three fields are back to null, so a later run without a new job
            // does nothing.
            Assert.Null(AutoSectionHiddenCommand.PendingLogic);
            Assert.Null(AutoSectionHiddenCommand.ProgressCallback);
            Assert.Null(AutoSectionHiddenCommand.OnComplete);
            var profiles = OnLayer("SEC-TOPO-Existing").Select(o => o.Geometry.GetBoundingBox(true)).ToList();
            Assert.Equal(2, profiles.Count);
            // The second section is laid out above the first along Y, not on top of it.
            Assert.True(profiles[1].Min.Y > profiles[0].Max.Y);

            // No pending job: success, nothing changes.
            int count = Doc.Objects.Count;
            // Run without the underscore prefix as well; with no pending job it still returns
            // Success.
            RhinoApp.RunScript("AutoSectionHidden", false);
            Assert.Equal(Result.Success, RhinoApp.LastCommandResult);
            Assert.Equal(count, Doc.Objects.Count);
            Assert.Single(Doc.UndoRecordNames);

            // A completion handler may queue a follow-up job with a handler of its own.
            bool followUpCompleted = false;
            AutoSectionHiddenCommand.PendingLogic = NewLogic(ExistingId, PlannedId);
            // The handler sets up a new job; the next run finds it only if the command's reset of
            // its fields does not wipe values set inside OnComplete.
            AutoSectionHiddenCommand.OnComplete = () =>
            {
                AutoSectionHiddenCommand.PendingLogic = NewLogic(ExistingId, PlannedId);
                AutoSectionHiddenCommand.OnComplete = () => followUpCompleted = true;
            };
            RhinoApp.RunScript("AutoSectionHidden", false);
            RhinoApp.RunScript("AutoSectionHidden", false);
            Assert.True(followUpCompleted);
        }

        [Fact]
        public void UpdateCutsElementsTreesWaterAndPlacesPeople()
        {
            var form = FormWithSite();
            // The wall's top at z = 15 shows up as a "+15.00" label.
            var wall = Doc.Objects.AddBrep(Box(45, 46, -5, 5, 8, 15));
            var tree = Doc.Objects.AddBrep(Box(60, 62, -1, 1, 10, 20));
            var water = Doc.Objects.AddMesh(Grid(60, 100, -20, 20, 1, x => 9));
            Doc.Layers.Add(new Layer { Name = "Slabs", Color = System.Drawing.Color.Blue });
            // The slab sits on a blue layer, and its section is found below by that colour.
            var slab = Doc.Objects.AddBrep(Box(20, 40, -5, 5, 12, 12.5), new ObjectAttributes { LayerIndex = Doc.Layers.FindByFullPath("Slabs", -1) });
            form.chkIncludeAddElements.Checked = true;
            Pick(form, 3, wall);
            form.chkIncludeWater.Checked = true;
            Pick(form, 4, water);
            form.chkIncludeTrees.Checked = true;
            Pick(form, 5, tree);
            form.chkIncludePeople.Checked = true;
            Pick(form, 6, slab);
            form.btnUpdate.PerformClick();

            var sections = OnLayer("SEC-Objects").ToList();
            // The picked wall's section is the only black closed curve.
            var wallSection = Assert.Single(sections, o => o.Attributes.ObjectColor == System.Drawing.Color.Black);
            Assert.True(((Curve)wallSection.Geometry).IsClosed);
            Assert.Contains("+15.00", TextsOn("SEC-Annotations"));
            Assert.Equal(2, OnLayer("SEC-Masks").Count());
            Assert.NotEmpty(OnLayer("SEC-TREES"));
            var waterHatch = (Hatch)Assert.Single(OnLayer("SEC-WATER-Level1")).Geometry;
            // Water at level 9 over ground falling to 8 at x = 100 starts at x = 75: ½ × 25 × 1 =
            // 12.5.
            Assert.Equal(12.5, AreaMassProperties.Compute(waterHatch.Boundary).Area, 3);

            // Figures stand on the slab's top, none on its underside.
            var slabBox = Assert.Single(sections, o => o.Attributes.ObjectColor == System.Drawing.Color.Blue).Geometry.GetBoundingBox(true);
            var people = OnLayer("SEC-PEOPLE").Select(o => (InstanceReferenceGeometry)o.Geometry).ToList();
            Assert.NotEmpty(people);
            // M13 is the Y translation of the block transform; the section's height runs along
            // world Y, so every figure stands at the slab top.
            Assert.All(people, p => Assert.Equal(slabBox.Max.Y, p.Xform.M13, 6));
            Assert.NotNull(Doc.InstanceDefinitions.Find("AS_Person01"));
        }

        [Fact]
        public void ExtrudedWallAndTwoWaterLevels()
        {
            AddSite();
            var rectangle = new PolylineCurve(new[] { new Point3d(45, -5, 8), new Point3d(46, -5, 8), new Point3d(46, 5, 8), new Point3d(45, 5, 8), new Point3d(45, -5, 8) });
            // The same wall as an extrusion instead of a brep must also give one closed section
            // curve.
            var wall = Doc.Objects.AddExtrusion(Extrusion.Create(rectangle, 7, true));
            var logic = NewLogic(ExistingId, PlannedId);
            logic.AdditionalElements.Add(Ref(wall));
            logic.WaterElements.Add(Ref(Doc.Objects.AddMesh(Grid(60, 100, -20, 20, 1, x => 9))));
            logic.WaterElements.Add(Ref(Doc.Objects.AddMesh(Grid(80, 100, -20, 20, 1, x => 8.5))));
            logic.GenerateSection(Doc);

            Assert.True(((Curve)Assert.Single(OnLayer("SEC-Objects")).Geometry).IsClosed);
            Assert.Contains("+15.00", TextsOn("SEC-Annotations"));
            Assert.Single(OnLayer("SEC-Masks"));
            // The upper level stops at the lower one.
            Assert.Equal(9.375, AreaMassProperties.Compute(((Hatch)Assert.Single(OnLayer("SEC-WATER-Level1")).Geometry).Boundary).Area, 3);
            var lower = (Hatch)Assert.Single(OnLayer("SEC-WATER-Level2")).Geometry;
            // The lower level 8.5 starts at x = 87.5: ½ × 12.5 × 0.5 = 3.125, and the upper level
            // keeps 12.5 − 3.125 = 9.375.
            Assert.Equal(3.125, AreaMassProperties.Compute(lower.Boundary).Area, 3);
        }

        [Fact]
        public void ASeparateLowerPondLeavesTheHigherOneAsItIs()
        {
            CurveId = Doc.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));
            var ground = Doc.Objects.AddMesh(Grid(0, 100, -20, 20, 1, x => 5));
            var higher = Doc.Objects.AddMesh(Grid(10, 30, -20, 20, 1, x => 6.5));
            var lower = Doc.Objects.AddMesh(Grid(35, 44, -20, 20, 1, x => 5.6));
            double HigherPondArea(params Guid[] ponds)
            {
                var logic = NewLogic(ground, null);
                foreach (var pond in ponds) logic.WaterElements.Add(Ref(pond));
                logic.GenerateSection(Doc);
                var hatch = (Hatch)Assert.Single(OnLayer("SEC-WATER-Level1")).Geometry;
                logic.ClearGeneratedCurves(Doc);
                return AreaMassProperties.Compute(hatch.Boundary).Area;
            }
            double alone = HigherPondArea(higher);
            // The pond at 6.5 over ground at 5 from x = 10 to 30: 20 × 1.5 = 30.
            Assert.Equal(30, alone, 3);
            // The lower pond lies apart from x = 35 to 44, so adding it leaves the higher pond's
            // area unchanged.
            Assert.Equal(alone, HigherPondArea(higher, lower), 6);
        }

        [Fact]
        public void PropertyLineAndCyclistsThroughThePendingJob()
        {
            AddSite();
            var slab = Doc.Objects.AddBrep(Box(20, 40, -5, 5, 12, 12.5));
            var logic = NewLogic(ExistingId, PlannedId);
            // Two lines across the cut at x = 30 and 70 are queued, and SelectPropertyLine takes
            // them as the property line picks.
            Rhino.Input.Custom.GetObject.PickQueue.Enqueue(new[] { 30, 70 }.Select(x => Doc.Objects.AddLine(new Line(new Point3d(x, -10, 0), new Point3d(x, 10, 0)))).ToArray());
            Assert.Equal(Result.Success, logic.SelectPropertyLine(Doc));
            logic.PropertyLineText = "Lot 7";
            logic.BicycleSurfaces.Add(Ref(slab));
            logic.IncludeCyclists = true;
            AutoSectionHiddenCommand.PendingLogic = logic;
            // The job is run through the hidden command, the same route the form uses.
            RhinoApp.RunScript("AutoSectionHidden", false);

            var lines = OnLayer("SEC-PropertyLine").Where(o => o.Geometry is Curve).ToList();
            Assert.Equal(2, lines.Count);
            Assert.All(lines, line => Assert.Equal(System.Drawing.Color.Orange, line.Attributes.ObjectColor));
            Assert.Equal(new[] { "Lot 7", "Lot 7" }, TextsOn("SEC-PropertyLine"));
            Assert.NotEmpty(OnLayer("SEC-BICYCLES"));
        }

        [Fact]
        public void MissingPeopleAssetsWarnAndPlaceNobody()
        {
            AddSite();
            var logic = NewLogic(ExistingId, PlannedId);
            logic.WalkingSurfaces.Add(Ref(Doc.Objects.AddBrep(Box(20, 40, -5, 5, 12, 12.5))));
            logic.IncludePeople = true;
            string folder = Path.Combine(AppContext.BaseDirectory, "assets", "People");
            // The People folder is renamed away and restored in finally, so other tests keep their
            // assets even if generation throws.
            Directory.Move(folder, folder + ".off");
            try { logic.GenerateSection(Doc); }
            finally { Directory.Move(folder + ".off", folder); }
            Assert.Contains("MessageBox [Missing Assets]", History);
            Assert.Empty(OnLayer("SEC-PEOPLE"));
        }
    }
}

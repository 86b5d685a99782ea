/*
 * Drives the section form through the headless host: picks are fed in with Pick, buttons are
 * clicked in code, and each test then reads the form's labels and enabled states, the logic's pick
 * lists, the command history and the usage lines that LicenseServer receives. Preferences pass
 * from one form to the next only through the file at PrefsPath, which exists once the form has
 * been closed. Most tests follow one path: open a form, pick or change settings, press Update,
 * then check what Update, Export, Cancel or Done left behind.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI.Headless;
using Xunit;

namespace AutoSection.Tests
{
    public class FormTests : HostTest
    {
        /// <summary>
        /// Key=value lines, one per setting; the settings test below expects 14 of them and a line
        /// such as TextSize=3.
        /// </summary>
        string PrefsPath => Path.Combine(UserFolder, "AutoSection_Prefs.txt");

        [Fact]
        public void PicksUpdateLabelsAndTheUpdateButton()
        {
            AddSite();
            var form = OpenSectionForm();
            Assert.False(form.btnUpdate.Enabled);
            // The second argument follows the order of the form's Select... buttons: 0 is the
            // cutting curves, 1 the existing terrain, and the Escape step below clicks index 2
            // directly for the planned terrain.
            Pick(form, 0, CurveId);
            Assert.Equal("1 Curve(s) Selected", form.lblCurveStatus.Text);
            Assert.True(form.Visible);
            // Curves alone are not enough: Update is enabled only once the existing terrain has
            // also been picked.
            Assert.False(form.btnUpdate.Enabled);
            Pick(form, 1, ExistingId);
            Assert.Equal("1 Object Selected", form.lblExistTopoStatus.Text);
            Assert.True(form.btnUpdate.Enabled);

            // Several cutting curves in one pick.
            Pick(form, 0, CurveId, Doc.Objects.AddLine(new Line(new Point3d(0, 10, 0), new Point3d(100, 10, 0))));
            Assert.Equal("2 Curve(s) Selected", form.lblCurveStatus.Text);
            Assert.Equal(2, Logic.CuttingCurves.Count);

            // Escape: no pick.
            form.Children.OfType<Button>().Where(b => b.Text == "Select...").ElementAt(2).PerformClick();
            Assert.Equal("None", form.lblPlanTopoStatus.Text);

            // Trees: three picked, two kept.
            form.chkIncludeTrees.Checked = true;
            // Three ids go in for the trees row, index 5; the LITE cap of two keeps the first two,
            // turns the label orange and writes the limit message to the history.
            Pick(form, 5, CurveId, ExistingId, PlannedId);
            Assert.Equal("2 Tree(s) Selected (Max Limit)", form.lblTreeStatus.Text);
            Assert.Equal(Eto.Drawing.Colors.Orange, form.lblTreeStatus.TextColor);
            Assert.Contains("LITE version is limited to 2 trees only.", History);
            Assert.Equal(2, Logic.TreeElements.Count);

            // Unchecking a category clears its picks.
            form.chkIncludeWater.Checked = true;
            Pick(form, 4, PlannedId);
            Assert.Equal("1 Object(s) Selected", form.lblWaterStatus.Text);
            // Only the water list is checked, which shows that unchecking a row empties that row's
            // picks rather than just hiding them.
            form.chkIncludeWater.Checked = false;
            Assert.Empty(Logic.WaterElements);

            // PRO rows stay locked.
            Assert.False(form.chkIncludeBicycles.Enabled);
            Assert.False(form.chkIncludePropertyLine.Enabled);
            Assert.Equal("PRO ONLY", form.lblBicycleStatus.Text);
            Assert.Equal("PRO ONLY", form.lblPropertyLineStatus.Text);
        }

        [Fact]
        public void MoreThanTwoThousandElementsAreCapped()
        {
            // 2001 flat one-unit strips, strip i spanning x = i to i + 1, so that each one is a
            // distinct object; one more than the cap of 2000.
            var ids = Enumerable.Range(0, 2001).Select(i => Doc.Objects.AddMesh(Grid(i, i + 1, 0, 1, 1, x => 0))).ToArray();
            var form = OpenSectionForm();
            form.chkIncludeAddElements.Checked = true;
            Pick(form, 3, ids);
            Assert.Equal("2000 Object(s) Selected (Max Limit)", form.lblAddElementsStatus.Text);
            Assert.Equal(2000, Logic.AdditionalElements.Count);
        }

        [Fact]
        public void FindSelectsTheSectionZoomsAndRestoresTheSelection()
        {
            var form = FormWithSite();
            Doc.Objects.Select(CurveId);
            // The button is enabled by hand so that its handler runs before any section exists;
            // that click must not zoom.
            form.btnZoomToSection.Enabled = true;
            form.btnZoomToSection.PerformClick(); // nothing generated yet
            Assert.DoesNotContain("Zoomed to selected", History);

            form.btnUpdate.PerformClick();
            Assert.True(form.btnZoomToSection.Enabled);
            Doc.Objects.UnselectAll();
            Doc.Objects.Select(CurveId);
            form.btnZoomToSection.PerformClick();
            Assert.Contains("Zoomed to selected", History);
            var expected = BoundingBox.Empty;
            // Objects tagged with AutoSection_ParentCurve are left out, so the zoom box is the
            // union of the other generated objects only.
            foreach (var o in Logic.GeneratedCurveIds.Select(Doc.Objects.FindId).Where(o => o.Attributes.GetUserString("AutoSection_ParentCurve") == null))
                expected.Union(o.Geometry.GetBoundingBox(true));
            var zoomed = Doc.Views.ActiveView.ActiveViewport.ZoomedBox;
            Assert.Equal(expected.Min, zoomed.Min);
            Assert.Equal(expected.Max, zoomed.Max);
            // After zooming, the selection is back to what it was before the click: only the
            // cutting curve.
            Assert.Equal(new[] { CurveId }, Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
        }

        [Fact]
        public void ExportSelectsTheGeneratedObjectsClosesAndRunsExport()
        {
            var form = FormWithSite();
            form.btnUpdate.PerformClick();
            form.btnExport.PerformClick();
            // Both sides are sorted because the order of the selection is not part of the
            // contract.
            Assert.Equal(Logic.GeneratedCurveIds.OrderBy(g => g), Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(g => g));
            // Export closes the form, and the close writes the preferences file; the export itself
            // is sent as the "! _Export" script.
            Assert.Null(OpenForm);
            Assert.True(File.Exists(PrefsPath));
            Assert.Contains("! _Export", History);
            // WaitFor returns the server line that contains the given text; it returns null when
            // no such line arrives.
            Assert.NotNull(LicenseServer.WaitFor("\"actionType\":\"Export\""));
        }

        [Fact]
        public void CancelRemovesTheSectionInOneUndoRecord()
        {
            var form = FormWithSite();
            form.btnUpdate.PerformClick();
            var ids = Logic.GeneratedCurveIds.ToList();
            Assert.NotEmpty(ids);
            Click(form, "Cancel");
            Assert.All(ids, id => Assert.Null(Doc.Objects.FindId(id)));
            // Deleting the generated objects is wrapped in a single undo record, and that record
            // is the last one in the document.
            Assert.Equal("Cancel AutoSection", Doc.UndoRecordNames.Last());
            Assert.Null(OpenForm);
            Assert.NotNull(LicenseServer.WaitFor("\"actionType\":\"Cancel\""));
        }

        [Fact]
        public void DoneKeepsTheDrawingAndForgetsItsIds()
        {
            var form = FormWithSite();
            form.btnUpdate.PerformClick();
            var ids = Logic.GeneratedCurveIds.ToList();
            Click(form, "Done");
            Assert.All(ids, id => Assert.NotNull(Doc.Objects.FindId(id)));
            // The objects stay in the document, but the logic's id list is emptied, so they no
            // longer count as generated by the form.
            Assert.Empty(Logic.GeneratedCurveIds);
            Assert.Null(OpenForm);
            Assert.NotNull(LicenseServer.WaitFor("\"actionType\":\"Done_Ok\""));
        }

        [Fact]
        public void SettingsAreSavedOnCloseAndReadByTheNextForm()
        {
            var form = OpenSectionForm();
            form.dropTextSize.SelectedIndex = 3;
            form.chkSlopes.Checked = false;
            form.Close();
            var lines = File.ReadAllLines(PrefsPath);
            // Every setting is written, not only the two changed above.
            Assert.Equal(14, lines.Length);
            Assert.Contains("TextSize=3", lines);

            form = OpenSectionForm();
            Assert.Equal(3, form.dropTextSize.SelectedIndex);
            Assert.False(form.chkSlopes.Checked);
            form.Close();

            // A bad value keeps the defaults from that line on.
            File.WriteAllLines(PrefsPath, new[] { "TextSize=0", "ElevCount=abc", "Slopes=False" });
            form = OpenSectionForm();
            Assert.Equal(0, form.dropTextSize.SelectedIndex);
            // The Slopes=False line came after the bad value, so the checkbox keeps its default of
            // checked.
            Assert.True(form.chkSlopes.Checked);
        }

        [Fact]
        public void SavedElevationCountDoesNotLiftTheLiteLimit()
        {
            File.WriteAllLines(PrefsPath, new[] { "TextSize=3", "ElevCount=4", "Slopes=False" });
            var form = FormWithSite();
            // The saved count of 4 is clamped to the LITE maximum of 2, while the other saved
            // values on that line and after it still load.
            Assert.Equal(2, form.numElevationCount.Value);
            Assert.Equal(3, form.dropTextSize.SelectedIndex);
            Assert.False(form.chkSlopes.Checked);
            form.btnUpdate.PerformClick();
            // Four elevation labels, the same count that two stations give on the two terrain
            // profiles in the section tests.
            Assert.Equal(4, TextsOn("SEC-Annotations").Count(t => t.StartsWith("+")));
        }

        [Fact]
        public void PurchaseLinkOpensTheStoreWithTheSavedEmail()
        {
            var form = OpenSectionForm();
            // The e-mail is set after the form opened, so the link must read the setting at click
            // time, not at form load.
            AutoSectionCommand.Instance.Settings.SetString("Trial_UserEmail", "a+b@x.example");
            Find<LinkButton>(form, "• Purchase PRO").PerformClick();
            // The e-mail is URL-encoded in the query: '+' becomes %2B and '@' becomes %40.
            Assert.Contains("Open: https://store.example/checkout/buy/PRODUCT_ID_PLACEHOLDER?checkout[email]=a%2Bb%40x.example", History);
            Assert.NotNull(LicenseServer.WaitFor("Click_Upgrade_From_MainForm"));
        }

        [Fact]
        public void UpdateMapsTheTextSize()
        {
            var form = FormWithSite();
            // The Select is lazy; ToArray below runs it in order, and each step sets the index,
            // runs Update and reads the scale factor back.
            var scales = new[] { 0, 1, 2, 3, -1 }.Select(i => { form.dropTextSize.SelectedIndex = i; form.btnUpdate.PerformClick(); return Logic.TextScaleFactor; });
            // Index 0 → 0.15, 1 → 0.30, 2 → 0.8, 3 → 2.0; -1 (nothing selected) falls back to
            // 0.30, the same as index 1.
            Assert.Equal(new[] { 0.15, 0.30, 0.8, 2.0, 0.30 }, scales.ToArray());
        }

        [Fact]
        public void UsageRecordParsesWithMetresUnderACommaCulture()
        {
            // Millimetre model: the 25000-long line below is 25 m, so the record must convert to
            // sectionLengthM = 25.00.
            Doc.ModelUnitSystem = UnitSystem.Millimeters;
            var form = OpenSectionForm();
            var curve = Doc.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(25000, 0, 0)));
            var terrain = Doc.Objects.AddMesh(Grid(0, 25000, -1000, 1000, 1, x => 0));
            Pick(form, 0, curve);
            Pick(form, 1, terrain);
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so the update runs under that culture to check
            // that the record's numbers still parse as JSON; the finally block restores the
            // culture even if Update throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { form.btnUpdate.PerformClick(); }
            finally { CultureInfo.CurrentCulture = culture; }

            var line = LicenseServer.WaitFor("\"modelUnits\":\"Millimeters\"");
            // The logged line carries a request prefix before the JSON body, so parsing starts at
            // the first '{'.
            var record = JsonDocument.Parse(line.Substring(line.IndexOf('{'))).RootElement;
            Assert.Equal(LicenseManager.GetMachineId(), record.GetProperty("machineId").GetString());
            Assert.Equal("Success", record.GetProperty("status").GetString());
            Assert.Equal("Millimeters", record.GetProperty("modelUnits").GetString());
            Assert.Equal(25.00, record.GetProperty("sectionLengthM").GetDouble());
            // The untouched text size gives a factor of 0.3, matching the mapping checked in
            // UpdateMapsTheTextSize.
            Assert.Equal(0.3, record.GetProperty("preferences").GetProperty("textSize").GetDouble());
            Assert.Equal(1, record.GetProperty("geometryStats").GetProperty("cuttingCurvesCount").GetInt32());
            Assert.False(record.GetProperty("featuresUsed").GetProperty("water").GetBoolean());
            // Seven days, the figure the first-run gate test also shows for a newly started trial.
            Assert.Equal(7, record.GetProperty("trialDaysLeft").GetInt32());
        }
    }
}

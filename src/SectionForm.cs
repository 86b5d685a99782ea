/*
 * Builds and runs the Rhino window that gathers the inputs for section generation and drives it.
 * The inputs are cutting curves, existing and planned topography, optional element sets and
 * display options. Every selection lives in one SectionLogic object shared by all form instances,
 * so a reopened form shows earlier picks once RefreshUIStatus prunes deleted objects. Each pick
 * handler hides the form, runs a selection, shows the form again, then rewrites its status label
 * and the Update button state. Update copies the option controls into the logic, clears the last
 * generated geometry and generates again inside one undo record, reporting progress and logging
 * analytics. Options are written to a text file on close and read back in the constructor before
 * the LITE locks are applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace AutoSection
{
    /// <summary>
    /// Eto window that stays on top of Rhino; all of its state apart from the controls lives in the
    /// shared logic object.
    /// </summary>
    public class SectionForm : Form
    {
        /// <summary>
        /// Created once per process and reused by every new form, so picks and GeneratedCurveIds
        /// survive closing and reopening the window.
        /// </summary>
        private static SectionLogic _sharedLogic = new SectionLogic();
        /// <summary>
        /// Every handler reads and writes through this field, which points at the shared instance.
        /// </summary>
        private SectionLogic _logic = _sharedLogic;

        // UI Controls
        public Label lblCurveStatus;
        /// <summary>
        /// This and the other status labels below are written both by the pick handlers and by
        /// RefreshUIStatus, which rebuilds them from the logic.
        /// </summary>
        public Label lblExistTopoStatus;
        public Label lblPlanTopoStatus;
        public Label lblAddElementsStatus;
        public Label lblPropertyLineStatus;
        public Label lblSlopeLimit;
        public Label lblWaterStatus;
        public Label lblTreeStatus;
        public Label lblPeopleStatus;
        public Label lblBicycleStatus;

        /// <summary>
        /// Checkbox states are copied into the logic only when Update is clicked. Changing them has
        /// no effect on geometry that already exists until the next Update.
        /// </summary>
        public CheckBox chkIncludeBicycles;
        public CheckBox chkIncludePeople;
        public CheckBox chkIncludeTrees;
        public CheckBox chkElevations;
        public CheckBox chkSlopes;
        public CheckBox chkIncludePropertyLine;
        public CheckBox chkIncludeHatch;
        public CheckBox chkSlopeRatio;
        public CheckBox chkSlopeArrow;
        public CheckBox chkSlopeWarning;
        public CheckBox chkIncludeGrid;
        public CheckBox chkIncludeWater;
        public CheckBox chkIncludeTable;
        public CheckBox chkIncludeAddElements;

        /// <summary>
        /// Starts disabled; UpdateButtonState enables it once at least one cutting curve and at
        /// least one topography are set.
        /// </summary>
        public Button btnUpdate;
        public Button btnExport; 
        /// <summary>
        /// Starts disabled and is enabled only after an Update call that finishes without an
        /// exception.
        /// </summary>
        public Button btnZoomToSection;
        /// <summary>
        /// Hidden unless both slopes and the steep-slope warning are checked; see
        /// UpdateSlopeWarningUI.
        /// </summary>
        public NumericStepper numSlopeThreshold;
        public NumericStepper numSlopeTolerance;
        /// <summary>
        /// Its value is cast to int for the logic. The LITE block later forces it to 2 and locks
        /// it.
        /// </summary>
        public NumericStepper numElevationCount;
        public TextBox txtPropertyLineName;

        /// <summary>
        /// Its selected index, not its text, is mapped to a text scale factor in OnUpdateClick and
        /// is saved to the prefs file.
        /// </summary>
        public DropDown dropTextSize;
        /// <summary>
        /// Written by the generation progress callback and blanked when generation ends or Done is
        /// clicked.
        /// </summary>
        public Label lblProgress;


        /// <summary>
        /// daysRemaining is used only for the trial banner text. Its default of 0 shows "0 days
        /// left in trial".
        /// </summary>
        public SectionForm(int daysRemaining = 0)
        {
            Title = "AutoSection LITE";

            ClientSize = new Size(520, 750); 

            Padding = 0;
            Resizable = true;
            // Keeps the form above the Rhino main window while the user works in the viewports.
            Topmost = true;

            // --- STYLING: Modern Aesthetic ---
            var accentColor = Colors.DodgerBlue;
            // Grey used for the section headers and for empty status labels. The pick handlers use
            // a fixed grey instead when a pick leaves a list empty.
            var disabledColor = SystemColors.DisabledText;
            // Mid grey at 0.3 alpha, used for the 1-pixel divider panels between sections.
            var borderColor = new Eto.Drawing.Color(0.5f, 0.5f, 0.5f, 0.3f);

            var headerFont = SystemFonts.Bold(9);
            var normalFont = SystemFonts.Default(10);
            var boldFont = SystemFonts.Bold(10);
            // Italic at size 10 in the default system family, used for every status label and for
            // the progress text.
            var italicFont = new Eto.Drawing.Font(SystemFonts.Default().Family, 10, Eto.Drawing.FontStyle.Italic);

            // COMPONENTS

            var lblCurveHeader = new Label
            {
                Text = "CUTTING CURVES",
                Font = headerFont,
                TextColor = disabledColor
            };

            // Each Select button has the same fixed 80 by 28 size, so the buttons line up at the
            // right edge of their rows.
            var btnSelectCurve = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };

            // "None" is only the starting text; RefreshUIStatus at the end of the constructor
            // replaces it if the shared logic already holds curves.
            lblCurveStatus = new Label
            {
                Text = "None",
                Font = italicFont,
                TextColor = disabledColor,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center
            };

            var lblExistTopoHeader = new Label
            {
                Text = "EXISTING TOPOGRAPHY",
                Font = headerFont,
                TextColor = disabledColor
            };
            var btnSelectExistTopo = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };
            lblExistTopoStatus = new Label
            {
                Text = "None",
                Font = italicFont,
                TextColor = disabledColor,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center
            };

            

            var lblPlanTopoHeader = new Label
            {
                Text = "PLANNED TOPOGRAPHY",
                Font = headerFont,
                TextColor = disabledColor
            };
            var btnSelectPlanTopo = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };
            lblPlanTopoStatus = new Label
            {
                Text = "None",
                Font = italicFont,
                TextColor = disabledColor,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center
            };


            // Include Additional Elements Checkbox & Selection
            chkIncludeAddElements = new CheckBox 
            { 
                Text = "Include Additional Elements", 
                Checked = false, 
                Font = normalFont, 
                ToolTip = "Select architectural elements like walls, floors, or stairs." 
            };
            var lblAddElementsHeader = new Label { Text = "ADDITIONAL ELEMENTS SETTINGS", Font = headerFont, TextColor = disabledColor };
            var btnSelectAddElements = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };
            lblAddElementsStatus = new Label { Text = "None", Font = italicFont, TextColor = disabledColor, VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

            // Hidden until its checkbox is checked. It holds a header, a status and select row,
            // and a divider, spaced 15 pixels apart vertically.
            var addElementsContainer = new DynamicLayout
            {
                Visible = false,
                Spacing = new Size(0, 15),
                Padding = Padding.Empty
            };
            addElementsContainer.Add(lblAddElementsHeader);
            addElementsContainer.BeginHorizontal();
            addElementsContainer.Add(lblAddElementsStatus);
            // A null control with xscale set is a stretching spacer, which pushes the Select
            // button to the right edge of the row.
            addElementsContainer.Add(null, xscale: true);
            addElementsContainer.Add(btnSelectAddElements);
            addElementsContainer.EndHorizontal();
            addElementsContainer.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // Unchecking empties the logic's additional-element list, so checking the box again
            // needs a new pick before those elements are sent to generation.
            chkIncludeAddElements.CheckedChanged += (s, e) => {
                bool isChecked = chkIncludeAddElements.Checked ?? false;
                addElementsContainer.Visible = isChecked;
                if (!isChecked) _logic.AdditionalElements.Clear();
            };

            // Include Water Checkbox & Selection
            chkIncludeWater = new CheckBox 
            { 
                Text = "Add Water Elements", 
                Checked = false, 
                Font = normalFont, 
                ToolTip = "Select surfaces or solid meshes. Will calculate the water level and create transparent gradient water hatches." 
            };
            var lblWaterHeader = new Label { Text = "WATER SETTINGS", Font = headerFont, TextColor = disabledColor };
            var btnSelectWater = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };
            lblWaterStatus = new Label { Text = "None", Font = italicFont, TextColor = disabledColor, VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

            // Same layout as the additional-elements block; hidden until "Add Water Elements" is
            // checked.
            var waterContainer = new DynamicLayout
            {
                Visible = false,
                Spacing = new Size(0, 15),
                Padding = Padding.Empty
            };
            waterContainer.Add(lblWaterHeader);
            waterContainer.BeginHorizontal();
            waterContainer.Add(lblWaterStatus);
            waterContainer.Add(null, xscale: true);
            waterContainer.Add(btnSelectWater);
            waterContainer.EndHorizontal();
            waterContainer.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // Unchecking drops every picked water object from the logic.
            chkIncludeWater.CheckedChanged += (s, e) => {
                bool isChecked = chkIncludeWater.Checked ?? false;
                waterContainer.Visible = isChecked;
                if (!isChecked) _logic.WaterElements.Clear();
            };

            // Include Trees Checkbox & Selection
            chkIncludeTrees = new CheckBox 
            { 
                Text = "Add Trees", 
                Checked = false, 
                Font = normalFont
            };
            var lblTreeHeader = new Label { Text = "TREES SETTINGS", Font = headerFont, TextColor = disabledColor };
            var btnSelectTrees = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };
            lblTreeStatus = new Label { Text = "None", Font = italicFont, TextColor = disabledColor, VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

            // Tree settings block, shown only while the tree checkbox is checked.
            var treeContainer = new DynamicLayout
            {
                Visible = false,
                Spacing = new Size(0, 15),
                Padding = Padding.Empty
            };
            treeContainer.Add(lblTreeHeader);
            treeContainer.BeginHorizontal();
            treeContainer.Add(lblTreeStatus);
            treeContainer.Add(null, xscale: true);
            treeContainer.Add(btnSelectTrees);
            treeContainer.EndHorizontal();
            treeContainer.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // Unchecking discards the picked trees. OnUpdateClick also sends the checkbox state to
            // the logic as IncludeTrees.
            chkIncludeTrees.CheckedChanged += (s, e) => {
                bool isChecked = chkIncludeTrees.Checked ?? false;
                treeContainer.Visible = isChecked;
                if (!isChecked) _logic.TreeElements.Clear();
            };

            // Include People Checkbox & Selection
            chkIncludePeople = new CheckBox 
            { 
                Text = "Add People on Paths", 
                Checked = false, 
                Font = normalFont
            };
            var lblPeopleHeader = new Label { Text = "PATHS AND WALKING SURFACES", Font = headerFont, TextColor = disabledColor };
            var btnSelectPeople = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };
            lblPeopleStatus = new Label { Text = "None", Font = italicFont, TextColor = disabledColor, VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

            // Walking-surface block for the people option, hidden by default.
            var peopleContainer = new DynamicLayout
            {
                Visible = false,
                Spacing = new Size(0, 15),
                Padding = Padding.Empty
            };
            peopleContainer.Add(lblPeopleHeader);
            peopleContainer.BeginHorizontal();
            peopleContainer.Add(lblPeopleStatus);
            peopleContainer.Add(null, xscale: true);
            peopleContainer.Add(btnSelectPeople);
            peopleContainer.EndHorizontal();
            peopleContainer.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // Unchecking empties WalkingSurfaces; the checkbox state itself is sent as
            // IncludePeople on Update.
            chkIncludePeople.CheckedChanged += (s, e) => {
                bool isChecked = chkIncludePeople.Checked ?? false;
                peopleContainer.Visible = isChecked;
                if (!isChecked) _logic.WalkingSurfaces.Clear();
            };

            // Include Bicycles Checkbox & Selection
            chkIncludeBicycles = new CheckBox 
            { 
                Text = "Add Bicycle Paths", 
                Checked = false, 
                Font = normalFont
            };
            var lblBicycleHeader = new Label { Text = "BICYCLE PATHS AND SETTINGS", Font = headerFont, TextColor = disabledColor };
            var btnSelectBicycles = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };
            lblBicycleStatus = new Label { Text = "None", Font = italicFont, TextColor = disabledColor, VerticalAlignment = Eto.Forms.VerticalAlignment.Center };

            // Bicycle block. In this build its checkbox and select button are disabled further
            // down, so users cannot open or fill it.
            var bicycleContainer = new DynamicLayout
            {
                Visible = false,
                Spacing = new Size(0, 15),
                Padding = Padding.Empty
            };
            bicycleContainer.Add(lblBicycleHeader);
            bicycleContainer.BeginHorizontal();
            bicycleContainer.Add(lblBicycleStatus);
            bicycleContainer.Add(null, xscale: true);
            bicycleContainer.Add(btnSelectBicycles);
            bicycleContainer.EndHorizontal();
            bicycleContainer.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // Unchecking empties BicycleSurfaces; the state is sent as IncludeCyclists on Update.
            chkIncludeBicycles.CheckedChanged += (s, e) => {
                bool isChecked = chkIncludeBicycles.Checked ?? false;
                bicycleContainer.Visible = isChecked;
                if (!isChecked) _logic.BicycleSurfaces.Clear();
            };

            // Property Line Section (Opt-in Boundary)
            chkIncludePropertyLine = new CheckBox
            {
                Text = "Add Property Boundary",
                Checked = false,
                Font = normalFont
            };
            var lblPropertyLineHeader = new Label { Text = "PROPERTY LINE SETTINGS", Font = headerFont, TextColor = disabledColor };
            var btnSelectProperty = new Button { Text = "Select...", Font = normalFont, Size = new Size(80, 28) };
            lblPropertyLineStatus = new Label 
            { 
                Text = "None", 
                Font = italicFont, 
                TextColor = disabledColor, 
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center 
            };

            // The default text "Property Line" is what OnUpdateClick copies into PropertyLineText
            // unless the user edits it.
            txtPropertyLineName = new TextBox 
            { 
                Text = "Property Line", 
                PlaceholderText = "Name of boundary...", 
                Height = 25 
            };

            // Unlike the other containers, this one also holds the name text box between the
            // select row and the divider.
            var propertyLineContainer = new DynamicLayout
            {
                Visible = false,
                Spacing = new Size(0, 15),
                Padding = Padding.Empty
            };
            propertyLineContainer.Add(lblPropertyLineHeader);
            propertyLineContainer.BeginHorizontal();
            propertyLineContainer.Add(lblPropertyLineStatus);
            propertyLineContainer.Add(null, xscale: true);
            propertyLineContainer.Add(btnSelectProperty);
            propertyLineContainer.EndHorizontal();
            propertyLineContainer.Add(txtPropertyLineName);
            propertyLineContainer.Add(new Panel { BackgroundColor = borderColor, Height = 1 });
            

            // Property lines are cleared through a logic method rather than by clearing the list
            // directly.
            chkIncludePropertyLine.CheckedChanged += (s, e) => {
                bool isChecked = chkIncludePropertyLine.Checked ?? false;
                propertyLineContainer.Visible = isChecked;
                if (!isChecked) _logic.ClearPropertyLine();
            };

            // Options
            dropTextSize = new DropDown { Font = normalFont };
            // The order of these four items matters: OnUpdateClick maps index 0 to 3 onto scale
            // factors 0.15, 0.30, 0.8 and 2.0.
            dropTextSize.Items.Add("Tiny");
            dropTextSize.Items.Add("Small");
            dropTextSize.Items.Add("Medium");
            dropTextSize.Items.Add("Large");
            // Index 1, Small, is the default and matches the 0.30 fallback used for an unknown
            // index.
            dropTextSize.SelectedIndex = 1;

            // Whole numbers from 0 to 20, default 4. The value is overridden to 2 and locked after
            // settings are loaded.
            numElevationCount = new NumericStepper 
            { 
                Value = 4, 
                Width = 50, 
                MinValue = 0, 
                MaxValue = 20, 
                DecimalPlaces = 0, 
                ToolTip = "The number of dynamic height labels (Z-levels) to distribute evenly along the topography profile." 
            };

            chkElevations = new CheckBox 
            { 
                Text = "Include Elevations", 
                Checked = true, 
                Font = normalFont
            };

            chkSlopes = new CheckBox 
            { 
                Text = "Include Slopes (%)", 
                Checked = true, 
                Font = normalFont
            };

            // The ratio, arrow and warning options start visible because chkSlopes starts checked.
            // The chkSlopes handler below hides them when slopes are turned off.
            chkSlopeRatio = new CheckBox
            {
                Text = "Show as Ratio (1:X)",
                Visible = true
            };
            chkSlopeArrow = new CheckBox
            {
                Text = "Show Direction Arrow",
                Visible = true
            };
            chkSlopeWarning = new CheckBox
            {
                Text = "Warn on steep slope",
                Visible = true,
                ToolTip = "Highlights text in red if the slope exceeds your limit."
            };
            // Label and threshold start hidden because the warning checkbox starts unchecked.
            lblSlopeLimit = new Label { Text = "Warning at %:", VerticalAlignment = Eto.Forms.VerticalAlignment.Center, Visible = false };
            // Percentage threshold from 0 to 100 with one decimal, default 33, copied to
            // SlopeWarningThreshold on Update.
            numSlopeThreshold = new NumericStepper { Value = 33, Width = 55, Visible = false, MinValue = 0, MaxValue = 100, DecimalPlaces = 1 };
            // Default 7, with the same 0 to 100 range; it is disabled in the LITE block, so only a
            // value loaded from the prefs file can differ from 7.
            numSlopeTolerance = new NumericStepper { Value = 7, Width = 55, MinValue = 0, MaxValue = 100, DecimalPlaces = 1 };

            chkIncludeTable = new CheckBox 
            { 
                Text = "Include Earthwork Table", 
                Checked = true, 
                Font = normalFont
            };

            chkIncludeHatch = new CheckBox 
            { 
                Text = "Include Ground Hatch", 
                Checked = true
            };

            chkIncludeGrid = new CheckBox 
            { 
                Text = "Include Elevation Grid", 
                Checked = true, 
                Font = normalFont
            };

            // Here an indeterminate Checked counts as checked, so the three slope sub-options stay
            // visible. The threshold row still follows UpdateSlopeWarningUI, which counts it as
            // unchecked.
            chkSlopes.CheckedChanged += (s, e) => { 
                bool c = chkSlopes.Checked ?? true;
                chkSlopeRatio.Visible = c; 
                chkSlopeArrow.Visible = c; 
                chkSlopeWarning.Visible = c; 
                UpdateSlopeWarningUI();
            };
            // Toggling the warning shows or hides the threshold row.
            chkSlopeWarning.CheckedChanged += (s, e) => UpdateSlopeWarningUI();

            // --- Knapp för att zooma på Section ---
            btnZoomToSection = new Button { Text = "🔍 Find", Font = normalFont, Enabled = false, Height = 30 };

            // Cancel removes the generated geometry and closes the form; see OnCancelClick.
            var btnCancel = new Button { Text = "Cancel", Font = normalFont, Height = 30 };
            // Disabled until UpdateButtonState finds both a cutting curve and a topography.
            btnUpdate = new Button { Text = "Update", Font = normalFont, Enabled = false, Height = 30 };
            btnExport = new Button { Text = "Export", Font = normalFont, Height = 30 }; 
            // Done keeps the generated geometry in the document and closes the form.
            var btnOk = new Button { Text = "Done", Font = boldFont, BackgroundColor = accentColor, TextColor = Colors.White, Height = 30 };

            // DYNAMIC LAYOUTS

            var leftColLayout = new StackLayout { Spacing = 15 };

            // A one-row layout: label, dropdown, then a stretching spacer so both stay
            // left-aligned.
            var textSizeLayout = new DynamicLayout { Spacing = new Size(10, 0) };
            textSizeLayout.BeginHorizontal();
            textSizeLayout.Add(new Label { Text = "Text Size:", VerticalAlignment = Eto.Forms.VerticalAlignment.Center });
            textSizeLayout.Add(dropTextSize);
            textSizeLayout.Add(null, xscale: true);
            textSizeLayout.EndHorizontal();
            leftColLayout.Items.Add(textSizeLayout);

            // Row for the elevation-point count, laid out the same way as the text-size row.
            var elevCountLayout = new DynamicLayout { Spacing = new Size(10, 0) };
            elevCountLayout.BeginHorizontal();
            elevCountLayout.Add(new Label { Text = "Elevation Points:", VerticalAlignment = Eto.Forms.VerticalAlignment.Center });
            elevCountLayout.Add(numElevationCount);
            elevCountLayout.Add(null, xscale: true);
            elevCountLayout.EndHorizontal();
            leftColLayout.Items.Add(elevCountLayout);

            // Left column order is elevations, ratio, warning, table, then the threshold row. The
            // right column holds tolerance, slopes, arrow, hatch and grid.
            leftColLayout.Items.Add(chkElevations);
            leftColLayout.Items.Add(chkSlopeRatio);
            leftColLayout.Items.Add(chkSlopeWarning);
            leftColLayout.Items.Add(chkIncludeTable);

            // The threshold row sits at the bottom of the left column. Both of its controls are
            // hidden until warnings are enabled.
            var thresholdLayout = new DynamicLayout { Spacing = new Size(10, 0) };
            thresholdLayout.BeginHorizontal();
            thresholdLayout.Add(lblSlopeLimit);
            thresholdLayout.Add(numSlopeThreshold);
            thresholdLayout.Add(null, xscale: true);
            thresholdLayout.EndHorizontal();
            leftColLayout.Items.Add(thresholdLayout);

            // Right column of the advanced options, spaced 15 pixels apart like the left one.
            var rightColLayout = new StackLayout { Spacing = 15 };
            var tolLayout = new DynamicLayout { Spacing = new Size(10, 0) };
            tolLayout.BeginHorizontal();
            tolLayout.Add(new Label { Text = "Slope Tolerance %:", VerticalAlignment = Eto.Forms.VerticalAlignment.Center });
            tolLayout.Add(numSlopeTolerance);
            tolLayout.Add(null, xscale: true);
            tolLayout.EndHorizontal();
            rightColLayout.Items.Add(tolLayout);
            rightColLayout.Items.Add(chkSlopes);
            rightColLayout.Items.Add(chkSlopeArrow);
            rightColLayout.Items.Add(chkIncludeHatch);
            rightColLayout.Items.Add(chkIncludeGrid);

            // Both columns get xscale, so they split the expander's width equally with 15 pixels
            // between them.
            var optionsSplit = new DynamicLayout
            {
                Spacing = new Size(15, 0)
            };
            optionsSplit.BeginHorizontal();
            optionsSplit.Add(leftColLayout, xscale: true);
            optionsSplit.Add(rightColLayout, xscale: true);
            optionsSplit.EndHorizontal();

            // --- Gör Advanced Settings sammanfällbart (Default stängt) ---
            var advancedExpander = new Expander
            {
                Header = new Label { Text = "⚙\uFE0F Advanced Settings", Font = SystemFonts.Bold(11), TextColor = Colors.DodgerBlue },
                Content = new Panel
                {
                    Padding = new Padding(0, 10, 0, 0),
                    Content = optionsSplit
                },
                Expanded = false // Startar ihopfälld för att hålla Main UI rent
            };

            // MASTER LAYOUT
            var mainLayout = new DynamicLayout
            {
                Spacing = new Size(0, 15),
                Padding = new Padding(20, 15, 20, 10), 
                Width = -1 
            };

            // --- LITE HEADER ---
            mainLayout.Add(new Label { Text = "AutoSection LITE", Font = SystemFonts.Bold(16), TextColor = Colors.Black });
            // --- TRIAL BANNER ---
            var topBar = new DynamicLayout
            {
                Spacing = new Size(5, 0)
            };
            // Single horizontal row: trial text, upgrade link, and a trailing spacer.
            topBar.BeginHorizontal();
            
            // Shows the constructor argument as given. It does not recompute the trial days the
            // way OnUpdateClick does.
            var lblTrial = new Label 
            { 
                Text = $"{daysRemaining} days left in trial", 
                TextColor = new Eto.Drawing.Color(0.5f, 0.5f, 0.5f, 1), 
                Font = SystemFonts.Default(9) 
            };
            
            // The Premium Upsell Button
            var btnUpgradePro = new LinkButton 
            { 
                Text = "• Purchase PRO", 
                Font = SystemFonts.Bold(9), 
                TextColor = Colors.DodgerBlue 
            };
            
            // Logs the click, then builds the checkout address. If the stored trial email is
            // non-empty and contains '@', it is appended as a query parameter, and the address is
            // opened in the system browser. Any exception is reported on the Rhino command line
            // instead of escaping the handler.
            btnUpgradePro.Click += (s, e) => {
                AnalyticsManager.LogAction("Click_Upgrade_From_MainForm", _logic, 0, true, "", 0);
                try {
                    string email = AutoSection.AutoSectionCommand.Instance.Settings.GetString("Trial_UserEmail", "");
                    string upgradeUrl = "https://store.example/checkout/buy/PRODUCT_ID_PLACEHOLDER";
                    
                    if (!string.IsNullOrEmpty(email) && email.Contains("@"))
                    {
                        // EscapeDataString percent-encodes the email, for example '@' becomes %40
                        // and '+' becomes %2B, so it cannot break the query string.
                        upgradeUrl += "?checkout[email]=" + Uri.EscapeDataString(email);
                    }
                    
                    // Hands the address to the operating system, which opens it in the default
                    // browser.
                    Eto.Forms.Application.Instance.Open(upgradeUrl);
                }
                catch (Exception ex) { 
                    RhinoApp.WriteLine("Could not open browser: " + ex.Message); 
                }
            };

            topBar.Add(lblTrial);
            topBar.Add(btnUpgradePro);
            topBar.Add(null, xscale: true); 
            topBar.EndHorizontal();
            // The trial row and a divider sit directly under the title and above the first input
            // section.
            mainLayout.Add(topBar);
            mainLayout.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // 1. Curve
            mainLayout.Add(lblCurveHeader);
            // Each input row is a horizontal group: status on the left, a spacer, and the Select
            // button on the right.
            mainLayout.BeginHorizontal();
            mainLayout.Add(lblCurveStatus);
            mainLayout.Add(null, xscale: true);
            mainLayout.Add(btnSelectCurve);
            mainLayout.EndHorizontal();
            mainLayout.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // 2. Existing Topo
            mainLayout.Add(lblExistTopoHeader);
            // Existing-topography row, built the same way as the curve row.
            mainLayout.BeginHorizontal();
            mainLayout.Add(lblExistTopoStatus);
            mainLayout.Add(null, xscale: true);
            mainLayout.Add(btnSelectExistTopo);
            mainLayout.EndHorizontal();
            mainLayout.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // 3. Planned Topo
            mainLayout.Add(lblPlanTopoHeader);
            // Planned-topography row. Either this or the existing topography is enough to enable
            // Update.
            mainLayout.BeginHorizontal();
            mainLayout.Add(lblPlanTopoStatus);
            mainLayout.Add(null, xscale: true);
            mainLayout.Add(btnSelectPlanTopo);
            mainLayout.EndHorizontal();
            mainLayout.Add(new Panel { BackgroundColor = borderColor, Height = 1 });

            // 4. Additional Elements
            mainLayout.Add(chkIncludeAddElements);
            // Each optional container is added right after its checkbox, so when the box is
            // checked the container opens directly below it.
            mainLayout.Add(addElementsContainer);

            // 5. Water Elements
            mainLayout.Add(chkIncludeWater);
            // Water container; its visibility follows chkIncludeWater.
            mainLayout.Add(waterContainer);

            // 6. Trees
            mainLayout.Add(chkIncludeTrees);
            // Tree container under its checkbox.
            mainLayout.Add(treeContainer);

            // 7. People
            mainLayout.Add(chkIncludePeople);
            // Walking-surface container under the people checkbox.
            mainLayout.Add(peopleContainer);

            // 8. Bicycles
            mainLayout.Add(chkIncludeBicycles);
            // Bicycle container. It stays hidden because its checkbox is disabled in this build.
            mainLayout.Add(bicycleContainer);

            // 9. Property Lines
            mainLayout.Add(chkIncludePropertyLine);
            // Property-line container; it is also disabled as a whole in the LITE block.
            mainLayout.Add(propertyLineContainer);

            // 10. Options (i en expander)
            mainLayout.Add(advancedExpander);

            // 11. Spacer
            mainLayout.Add(null);

            // Only the inputs and the options scroll. The progress label and buttons sit outside,
            // so they stay visible at the bottom.
            var scrollable = new Scrollable
            {
                Content = mainLayout,
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = true
            };
            // Recomputes the scroll extents when the expander opens or closes, so the revealed
            // options can be scrolled into view.
            advancedExpander.ExpandedChanged += (s, e) => scrollable.UpdateScrollSizes();

            // BOTTOM BAR (Progress + Action Buttons)
            lblProgress = new Label
            {
                Text = "",
                Font = italicFont,
                TextColor = Colors.DodgerBlue,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center
            };
            
            // Holds only the progress label, padded to line up with the main layout's 20-pixel
            // side margins.
            var bottomSectionLayout = new StackLayout
            {
                Padding = new Padding(20, 5, 20, 0),
                Items = { lblProgress }
            };

            // Horizontal button bar with 8-pixel gaps, with its buttons centred vertically.
            var buttonsLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8, 
                Padding = new Padding(20, 5, 20, 8),
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center
            };
            
            // Sprider ut knapparna, med "Find" knappen mindre i mitten
            buttonsLayout.Items.Add(new StackLayoutItem(btnCancel, true));
            // The expand flag lets Cancel, Update, Export and Done share the spare width, while
            // Find keeps its natural width between them.
            buttonsLayout.Items.Add(new StackLayoutItem(btnUpdate, true));
            buttonsLayout.Items.Add(new StackLayoutItem(btnZoomToSection, false));
            buttonsLayout.Items.Add(new StackLayoutItem(btnExport, true));
            buttonsLayout.Items.Add(new StackLayoutItem(btnOk, true));

            // Assembly with Element divider line and bottom bar
            var finalLayout = new TableLayout
            {
                Rows =
                {
                    new TableRow { Cells = { scrollable }, ScaleHeight = true },
                    new TableRow { Cells = { new Panel { BackgroundColor = borderColor, Height = 1 } } },
                    new TableRow { Cells = { bottomSectionLayout } }, 
                    new TableRow { Cells = { buttonsLayout } }
                }
            };

            // The scrolling area's row takes all spare height; the divider, progress and button
            // rows keep their natural height.
            Content = finalLayout;

            // Runs before the LITE restrictions, so no saved value can lift the forced elevation
            // count of 2.
            LoadSettings();

            // --- APPLY LITE RESTRICTIONS ---

            // Make Bicycles paths locked for LITE version
            chkIncludeBicycles.Enabled = false; 
            // Disabling the button only stops the click in the UI. The handler is still wired
            // below.
            btnSelectBicycles.Enabled = false;
            // Because chkIncludeBicycles is disabled, RefreshUIStatus leaves this "PRO ONLY" text
            // in place while no bicycle paths are picked.
            lblBicycleStatus.Text = "PRO ONLY";
            lblBicycleStatus.TextColor = Colors.Red;
            // ---------------------------------

            numSlopeTolerance.Enabled = false;
            // OnUpdateClick casts this to int, so the logic always receives 2 elevation points
            // here.
            this.numElevationCount.Value = 2; 
            this.numElevationCount.Enabled = false; 
            // Disabling the grid and table boxes keeps their checked state, including any loaded
            // from settings, and OnUpdateClick still reads both.
            this.chkIncludeGrid.Enabled = false;
            this.chkIncludeTable.Enabled = false;
            this.chkIncludePropertyLine.Enabled = false; 
            // Disabling the whole container also blocks the property select button and the name
            // box.
            propertyLineContainer.Enabled = false;
            this.lblPropertyLineStatus.Text = "PRO ONLY";
            this.lblPropertyLineStatus.TextColor = Colors.Red;

            // --- EVENT HANDLERS ---
            btnSelectCurve.Click += OnSelectCurveClick;
            // The handlers are attached after the LITE locks, but the locks affect only Enabled
            // and label text, not which handlers run.
            btnSelectExistTopo.Click += OnSelectExistTopoClick;
            btnSelectPlanTopo.Click += OnSelectPlanTopoClick;
            btnSelectAddElements.Click += OnSelectAddElementsClick;
            btnSelectWater.Click += OnSelectWaterClick;
            btnSelectProperty.Click += OnSelectPropertyClick;
            btnSelectTrees.Click += OnSelectTreesClick;
            btnSelectPeople.Click += OnSelectPeopleClick;
            btnSelectBicycles.Click += OnSelectBicyclesClick;

            // Close, Cancel, Done and Export all end in OnClosed, which saves the options.
            btnCancel.Click += OnCancelClick;
            btnUpdate.Click += OnUpdateClick;
            btnOk.Click += OnOkClick;

            // --- ZOOM KLICK ---
            btnZoomToSection.Click += (s, e) =>
            {
                // Selects only the top-level generated curves, zooms to them, then puts back the
                // user's earlier selection.
                var doc = RhinoDoc.ActiveDoc;
                // Nothing is zoomed before the first successful Update or after Done clears the id
                // list.
                if (_logic.GeneratedCurveIds == null || _logic.GeneratedCurveIds.Count == 0) return;

                // Spara användarens nuvarande val
                var previouslySelected = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList();

                // Avmarkera allt
                doc.Objects.UnselectAll();

                bool foundAny = false;
                foreach (Guid id in _logic.GeneratedCurveIds)
                {
                    // Ids whose objects have since been deleted come back null and are skipped.
                    RhinoObject ro = doc.Objects.FindId(id);
                    if (ro != null)
                    {
                        // Zooma ENDAST på huvudkurvorna som står i listan, inte på namn/kotor.
                        if (!string.IsNullOrEmpty(ro.Attributes.GetUserString("AutoSection_ParentCurve"))) continue;
                        
                        doc.Objects.Select(id);
                        foundAny = true;
                    }
                }

                var view = doc.Views.ActiveView;
                // If none of the listed objects still exist, the view is left unchanged instead of
                // zooming to an empty selection.
                if (view != null && foundAny)
                {
                    view.ActiveViewport.ZoomExtentsSelected();
                }

                // Återställ användarens val
                doc.Objects.UnselectAll();
                // Restores exactly the ids that were selected before. Objects selected only for
                // zooming are deselected by the UnselectAll above.
                foreach (Guid id in previouslySelected)
                {
                    doc.Objects.Select(id);
                }

                // Redraws so the restored selection highlighting appears without waiting for the
                // next viewport update.
                if (view != null) view.Redraw();
            };

            // --- EXPORT KLICK ---
            btnExport.Click += (s, e) => {
                // Logs the export, selects every generated object, closes the form and starts
                // Rhino's Export command, which works on the current selection.
                AnalyticsManager.LogAction("Export", _logic, 0, true, "", 0);
                
                // Avmarkera allt i Rhino för att skydda originalgeometrin
                Rhino.RhinoDoc.ActiveDoc.Objects.UnselectAll();
                
                // Markera endast det som skapats av Autosection
                foreach (Guid id in _logic.GeneratedCurveIds)
                {
                    // Unlike Find, this loop does not skip child objects, so labels and other
                    // parented geometry are exported along with the main curves.
                    Rhino.RhinoDoc.ActiveDoc.Objects.Select(id);
                }

                // Stäng form
                this.Close();

                // Anropa Rhinos Export-kommando
                Rhino.RhinoApp.RunScript("! _Export", true);
            };

            // Syncs every label and the Update button with the shared logic, which may still hold
            // picks from an earlier session of the form.
            RefreshUIStatus();
        }
        

        // --- EVENTS ---


        private void OnSelectCurveClick(object sender, EventArgs e)
        {
            // Hides the form so the user can pick in the viewports. SelectCuttingCurve returns
            // when picking ends, and the form is shown again.
            Visible = false;
            RhinoApp.SetFocusToMainWindow();
            Result rc = _logic.SelectCuttingCurve(RhinoDoc.ActiveDoc);
            Visible = true;
            UpdateButtonState();
            // On success with curves, shows the count in green. After a cancelled pick with curves
            // already held, neither branch runs and the old label stays.
            if (rc == Result.Success && _logic.CuttingCurves.Count > 0)
            {
                lblCurveStatus.Text = $"{_logic.CuttingCurves.Count} Curve(s) Selected";
                lblCurveStatus.TextColor = Colors.Green;
            }
            else if (_logic.CuttingCurves.Count == 0) { lblCurveStatus.Text = "None"; lblCurveStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }
        }

        /// <summary>
        /// Picks the single existing topography object through the logic. The label can only read
        /// "1 Object Selected" or "None".
        /// </summary>
        private void OnSelectExistTopoClick(object sender, EventArgs e)
        {
            Visible = false;
            RhinoApp.SetFocusToMainWindow();
            Result rc = _logic.SelectExistingTopo(RhinoDoc.ActiveDoc);
            Visible = true;
            UpdateButtonState();
            // A failed pick resets the label only if no existing topography remains from before.
            if (rc == Result.Success && _logic.ExistingTopo != null)
            {
                lblExistTopoStatus.Text = "1 Object Selected";
                lblExistTopoStatus.TextColor = Colors.Green;
            }
            else if (_logic.ExistingTopo == null) { lblExistTopoStatus.Text = "None"; lblExistTopoStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }
        }

        /// <summary>
        /// Planned-topography pick, following the same hide, select, show and label steps as the
        /// existing one.
        /// </summary>
        private void OnSelectPlanTopoClick(object sender, EventArgs e)
        {
            Visible = false;
            RhinoApp.SetFocusToMainWindow();
            Result rc = _logic.SelectPlannedTopo(RhinoDoc.ActiveDoc);
            Visible = true;
            UpdateButtonState();
            if (rc == Result.Success && _logic.PlannedTopo != null)
            {
                lblPlanTopoStatus.Text = "1 Object Selected";
                lblPlanTopoStatus.TextColor = Colors.Green;
            }
            else if (_logic.PlannedTopo == null) { lblPlanTopoStatus.Text = "None"; lblPlanTopoStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }
        }

        /// <summary>
        /// Picks additional elements and caps the list at 2000.
        /// </summary>
        private void OnSelectAddElementsClick(object sender, EventArgs e)
        {
            Visible = false;
            RhinoApp.SetFocusToMainWindow();
            Result rc = _logic.SelectAdditionalElements(RhinoDoc.ActiveDoc);
            Visible = true;
            UpdateButtonState();
            if (rc == Result.Success && _logic.AdditionalElements.Count > 0)
            {
                // Keeps the first 2000 in pick order, for example 2500 picked gives 2000 kept and
                // an orange label. The list is cleared and refilled in place, so the logic keeps
                // the same list object.
                if (_logic.AdditionalElements.Count > 2000)
                {
                    var keep = _logic.AdditionalElements.Take(2000).ToList();
                    _logic.AdditionalElements.Clear();
                    _logic.AdditionalElements.AddRange(keep);
                    lblAddElementsStatus.Text = "2000 Object(s) Selected (Max Limit)";
                    lblAddElementsStatus.TextColor = Colors.Orange;
                }
                else
                {
                    lblAddElementsStatus.Text = $"{_logic.AdditionalElements.Count} Object(s) Selected";
                    lblAddElementsStatus.TextColor = Colors.Green;
                }
            }
            else if (_logic.AdditionalElements.Count == 0) { lblAddElementsStatus.Text = "None"; lblAddElementsStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }
        }

        /// <summary>
        /// Property lines do not affect whether Update is enabled, so UpdateButtonState is not
        /// called here.
        /// </summary>
        private void OnSelectPropertyClick(object sender, EventArgs e)
        {
            Visible = false;
            RhinoApp.SetFocusToMainWindow();
            Result rc = _logic.SelectPropertyLine(RhinoDoc.ActiveDoc);
            Visible = true;
            if (rc == Result.Success && _logic.PropertyLines != null)
            {
                lblPropertyLineStatus.Text = "Boundary Selected";
                lblPropertyLineStatus.TextColor = Colors.Green;
            }
            else if (_logic.PropertyLines.Count == 0) { lblPropertyLineStatus.Text = "None"; lblPropertyLineStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }
        }


        /// <summary>
        /// Picks walking surfaces for the people option, with the same 2000 cap as the other
        /// element lists.
        /// </summary>
        private void OnSelectPeopleClick(object sender, EventArgs e)
        {
            Visible = false;
            RhinoApp.SetFocusToMainWindow();
            Result rc = _logic.SelectWalkingSurfaces(RhinoDoc.ActiveDoc);
            Visible = true;
            UpdateButtonState();
            if (rc == Result.Success && _logic.WalkingSurfaces.Count > 0)
            {
                // For example, 2300 surfaces picked leaves the first 2000, with an orange "(Max
                // Limit)" label.
                if (_logic.WalkingSurfaces.Count > 2000)
                {
                    var keep = _logic.WalkingSurfaces.Take(2000).ToList();
                    _logic.WalkingSurfaces.Clear();
                    _logic.WalkingSurfaces.AddRange(keep);
                    lblPeopleStatus.Text = "2000 Surface(s) Selected (Max Limit)";
                    lblPeopleStatus.TextColor = Colors.Orange;
                }
                else
                {
                    lblPeopleStatus.Text = $"{_logic.WalkingSurfaces.Count} Surface(s) Selected";
                    lblPeopleStatus.TextColor = Colors.Green;
                }
            }
            else if (_logic.WalkingSurfaces.Count == 0) { lblPeopleStatus.Text = "None"; lblPeopleStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }
        }

        /// <summary>
        /// Bicycle-path pick with the 2000 cap. It is reachable only if the disabled select button
        /// is enabled again.
        /// </summary>
        private void OnSelectBicyclesClick(object sender, EventArgs e)
        {
            Visible = false;
            RhinoApp.SetFocusToMainWindow();
            Result rc = _logic.SelectBicycleSurfaces(RhinoDoc.ActiveDoc);
            Visible = true;
            UpdateButtonState();
            if (rc == Result.Success && _logic.BicycleSurfaces.Count > 0)
            {
                if (_logic.BicycleSurfaces.Count > 2000)
                {
                    var keep = _logic.BicycleSurfaces.Take(2000).ToList();
                    _logic.BicycleSurfaces.Clear();
                    _logic.BicycleSurfaces.AddRange(keep);
                    lblBicycleStatus.Text = "2000 Path(s) Selected (Max Limit)";
                    lblBicycleStatus.TextColor = Colors.Orange;
                }
                else
                {
                    lblBicycleStatus.Text = $"{_logic.BicycleSurfaces.Count} Path(s) Selected";
                    lblBicycleStatus.TextColor = Colors.Green;
                }
            }
            else if (_logic.BicycleSurfaces.Count == 0) { lblBicycleStatus.Text = "None"; lblBicycleStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }
        }

        /// <summary>
        /// Picks water objects through the logic and caps the list at 2000 entries.
        /// </summary>
        private void OnSelectWaterClick(object sender, EventArgs e)
        {
            Visible = false;
            RhinoApp.SetFocusToMainWindow();
            Result rc = _logic.SelectWaterElements(RhinoDoc.ActiveDoc);
            Visible = true;
            UpdateButtonState();
            if (rc == Result.Success && _logic.WaterElements.Count > 0)
            {
                // The cap rewrites the logic's own list, so generation never sees more than 2000
                // water objects.
                if (_logic.WaterElements.Count > 2000)
                {
                    var keep = _logic.WaterElements.Take(2000).ToList();
                    _logic.WaterElements.Clear();
                    _logic.WaterElements.AddRange(keep);
                    lblWaterStatus.Text = "2000 Object(s) Selected (Max Limit)";
                    lblWaterStatus.TextColor = Colors.Orange;
                }
                else
                {
                    lblWaterStatus.Text = $"{_logic.WaterElements.Count} Object(s) Selected";
                    lblWaterStatus.TextColor = Colors.Green;
                }
            }
            else if (_logic.WaterElements.Count == 0) { lblWaterStatus.Text = "None"; lblWaterStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }
        }

        /// <summary>
        /// Trees are picked with a local GetObject instead of a logic method, so the LITE limit of
        /// 2 can be applied.
        /// </summary>
        private void OnSelectTreesClick(object sender, EventArgs e)
        {
            Visible = false;
            RhinoApp.SetFocusToMainWindow();

            // LITE: egen GetObject som begränsar urvalet till 2 träd
            Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("Select trees for the section");
            // With GroupSelect on, picking one member of a group selects the whole group, and each
            // member counts toward the limit.
            go.GroupSelect = true; 
            // At least one object, with no upper bound at pick time; the cap is applied
            // afterwards.
            go.GetMultiple(1, 0);

            if (go.CommandResult() == Result.Success)
            {
                var objs = go.Objects().ToList();
                // A successful pick replaces the previous trees instead of adding to them.
                // Cancelling leaves the old list and its label in place.
                _logic.TreeElements.Clear();
                
                // For example, 5 objects picked keeps the first 2, shows an orange label, and
                // explains the limit in a message box while the form is still hidden.
                int maxAllowed = 2;
                if (objs.Count > maxAllowed)
                {
                    _logic.TreeElements.AddRange(objs.Take(maxAllowed));
                    lblTreeStatus.Text = $"{maxAllowed} Tree(s) Selected (Max Limit)";
                    lblTreeStatus.TextColor = Colors.Orange;
                    Eto.Forms.MessageBox.Show("LITE version is limited to 2 trees only.\nUpgrade to PRO for up to 4,000 trees!", "Limit Reached", Eto.Forms.MessageBoxType.Information);
                }
                else
                {
                    _logic.TreeElements.AddRange(objs);
                    lblTreeStatus.Text = $"{_logic.TreeElements.Count} Tree(s) Selected";
                    lblTreeStatus.TextColor = Colors.Green;
                }
            }
            else if (_logic.TreeElements.Count == 0) { lblTreeStatus.Text = "None"; lblTreeStatus.TextColor = new Eto.Drawing.Color(0.6f, 0.6f, 0.6f, 1); }

            // The form reappears only after any limit message box has been dismissed.
            Visible = true;
            UpdateButtonState();
        }

        /// <summary>
        /// Sends every option to the logic and rebuilds the section as one undoable step, then logs
        /// timing and outcome.
        /// </summary>
        private void OnUpdateClick(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;

            Stopwatch sw = Stopwatch.StartNew();
            bool success = false;
            string errMsg = "";

            // The undo record is closed in the finally block, so a failed generation still ends
            // the record it opened.
            uint undoRecord = doc.BeginUndoRecord("Update AutoSection");
            try
            {
                // Maps the dropdown index to the scale factor sent to the logic. Any index outside
                // 0 to 3, including -1 for no selection, falls back to 0.30. Medium is the logic's
                // own default of 0.8.
                if (dropTextSize.SelectedIndex == 0) _logic.TextScaleFactor = 0.15;
                else if (dropTextSize.SelectedIndex == 1) _logic.TextScaleFactor = 0.30;
                else if (dropTextSize.SelectedIndex == 2) _logic.TextScaleFactor = 0.8;
                else if (dropTextSize.SelectedIndex == 3) _logic.TextScaleFactor = 2.0;
                else _logic.TextScaleFactor = 0.30; // Default fallback
                
                _logic.IncludeElevations = chkElevations.Checked ?? false;
                _logic.IncludeSlopes = chkSlopes.Checked ?? false;
                _logic.IncludeHatch = chkIncludeHatch.Checked ?? false;
                _logic.ShowSlopeRatio = chkSlopeRatio.Checked ?? false;
                _logic.ShowSlopeArrow = chkSlopeArrow.Checked ?? false;
                _logic.WarnSteepSlope = chkSlopeWarning.Checked ?? false;
                _logic.IncludeGrid = chkIncludeGrid.Checked ?? false;
                _logic.IncludeTrees = chkIncludeTrees.Checked ?? false;
                _logic.IncludePeople = chkIncludePeople.Checked ?? false; 
                _logic.IncludeCyclists = chkIncludeBicycles.Checked ?? false;
                _logic.IncludeEarthworkTable = chkIncludeTable.Checked ?? false;
                _logic.PropertyLineText = txtPropertyLineName.Text;

                // Stepper values are doubles and are passed through unchanged.
                _logic.SlopeTolerance = numSlopeTolerance.Value;
                _logic.SlopeWarningThreshold = numSlopeThreshold.Value;
                // The cast truncates, but the stepper has zero decimal places, so the value is
                // already whole.
                _logic.ElevationPointCount = (int)numElevationCount.Value;

                // Removing the previous output first means repeated Updates replace the section
                // instead of stacking copies.
                _logic.ClearGeneratedCurves(doc);
                
                _logic.GenerateSection(doc, (current, total) => {
                    lblProgress.Text = $"Generating Section {current} out of {total}...";
                    // Processing pending UI events lets the progress label repaint between
                    // sections. Otherwise the form would look frozen until generation finished.
                    Eto.Forms.Application.Instance.RunIteration();
                });
                
                lblProgress.Text = "";
                success = true;
                // Find is enabled only after a generation that completes without throwing.
                btnZoomToSection.Enabled = true;
            }
            catch (Exception ex)
            {
                // The exception is reported and kept for analytics rather than rethrown. The
                // progress label keeps its last text on failure.
                RhinoApp.WriteLine($"Error: {ex.Message}");
                errMsg = ex.Message;
            }
            finally
            {
                sw.Stop();
                doc.EndUndoRecord(undoRecord);

                // Hämta antal återstående dagar för loggen
                int trialDaysLeft = 0;
                bool isReg = AutoSection.AutoSectionCommand.Instance.Settings.GetBool("Trial_Registered", false);
                // The trial length depends on whether the trial was registered.
                int trialDays = isReg ? 14 : 7;
                
                var installDateText = AutoSection.AutoSectionCommand.Instance.Settings.GetString("Trial_InstallDate", "");
                if (DateTime.TryParse(installDateText, out DateTime installDate))
                {
                    // Days left is the trial length (14 if registered, 7 otherwise) minus whole days
                    // since install, floored at 0. For example, a registered install 5 days ago
                    // gives 14 - 5 = 9, and an unregistered install 10 days ago gives max(0, 7 -
                    // 10) = 0. An unparsable or missing install date leaves the value at 0.
                    trialDaysLeft = Math.Max(0, trialDays - (LicenseManager.GetNetworkTime() - installDate).Days);
                }

                // The returned value is discarded; the log call is not awaited here.
                var _ = AnalyticsManager.LogAction("Update", _logic, sw.ElapsedMilliseconds, success, errMsg, trialDaysLeft);
                // Returns keyboard focus to Rhino so the viewport responds right after the update.
                RhinoApp.SetFocusToMainWindow(); // Return focus to main window
            }
        }

        /// <summary>
        /// Deletes the generated geometry inside its own undo record, logs the cancel and closes.
        /// Close sits in finally, so the form closes even if clearing throws.
        /// </summary>
        private void OnCancelClick(object sender, EventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            uint undoRecord = doc.BeginUndoRecord("Cancel AutoSection");
            try
            {
                _logic.ClearGeneratedCurves(doc);
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
                // Log that user cancelled
                var _ = AnalyticsManager.LogAction("Cancel", _logic, 0, true, "", 0);
                Close();
            }
        }

        /// <summary>
        /// Keeps the generated geometry in the document but empties GeneratedCurveIds in the shared
        /// logic. Find and Export read that list, so they no longer see these objects.
        /// </summary>
        private void OnOkClick(object sender, EventArgs e)
        {
            try 
            {
                // Uses the log method's default arguments for duration, success, error and trial
                // days.
                var _ = AnalyticsManager.LogAction("Done_Ok", _logic);
                _logic.GeneratedCurveIds.Clear();
                lblProgress.Text = ""; 
                Close();
            }
            catch (Exception ex)
            {
                // Records the failure with its message and still closes the form.
                var _ = AnalyticsManager.LogAction("Done_Ok", _logic, 0, false, ex.Message, 0);
                RhinoApp.WriteLine($"Error on closing: {ex.Message}");
                Close(); 
            }
        }

        // --- Inställningsfunktioner ---

        private string GetSettingsPath()
        {
            // The prefs file sits in the user's roaming application-data folder under a fixed
            // name.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoSection_Prefs.txt");
        }

        /// <summary>
        /// Writes one key=value line per option, overwriting the file. Picks, the people option,
        /// bicycles and property lines are not saved.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                // A nullable Checked prints as "True", "False", or an empty string when
                // indeterminate. Numbers use the current culture's format.
                var lines = new List<string>
                {
                    "TextSize=" + dropTextSize.SelectedIndex,
                    "ElevCount=" + numElevationCount.Value,
                    "Elevations=" + chkElevations.Checked,
                    "Slopes=" + chkSlopes.Checked,
                    "SlopeRatio=" + chkSlopeRatio.Checked,
                    "SlopeArrow=" + chkSlopeArrow.Checked,
                    "SlopeWarning=" + chkSlopeWarning.Checked,
                    "SlopeLimit=" + numSlopeThreshold.Value,
                    "SlopeTol=" + numSlopeTolerance.Value,
                    "Grid=" + chkIncludeGrid.Checked,
                    "Table=" + chkIncludeTable.Checked,
                    "Hatch=" + chkIncludeHatch.Checked,
                    "Trees=" + chkIncludeTrees.Checked,
                    "Water=" + chkIncludeWater.Checked
                };
                // WriteAllLines replaces any existing file completely.
                System.IO.File.WriteAllLines(GetSettingsPath(), lines);
            }
            catch { /* Ignorera om systemet nekar skrivrättighet */ }
        }

        /// <summary>
        /// Reads the prefs file back into the controls. A missing file leaves every default in
        /// place. Lines without exactly one '=' and unknown keys are skipped.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string path = GetSettingsPath();
                if (!System.IO.File.Exists(path)) return;

                var lines = System.IO.File.ReadAllLines(path);
                foreach (var line in lines)
                {
                    // Splitting on '=' means a value that itself contains '=' yields more than two
                    // parts, and that line is ignored.
                    var parts = line.Split('=');
                    if (parts.Length != 2) continue;
                    string key = parts[0];
                    string value = parts[1];

                    // The first parse error ends the loop through the catch. Keys before it stay
                    // applied and keys after it keep their defaults; for example an empty
                    // "Slopes=" stops reading there. The checkbox handlers are already wired when
                    // this runs.
                    if (key == "TextSize") dropTextSize.SelectedIndex = int.Parse(value);
                    else if (key == "ElevCount") numElevationCount.Value = double.Parse(value);
                    else if (key == "Elevations") chkElevations.Checked = bool.Parse(value);
                    else if (key == "Slopes") chkSlopes.Checked = bool.Parse(value);
                    else if (key == "SlopeRatio") chkSlopeRatio.Checked = bool.Parse(value);
                    else if (key == "SlopeArrow") chkSlopeArrow.Checked = bool.Parse(value);
                    else if (key == "SlopeWarning") chkSlopeWarning.Checked = bool.Parse(value);
                    else if (key == "SlopeLimit") numSlopeThreshold.Value = double.Parse(value);
                    else if (key == "SlopeTol") numSlopeTolerance.Value = double.Parse(value);
                    else if (key == "Grid") chkIncludeGrid.Checked = bool.Parse(value);
                    else if (key == "Table") chkIncludeTable.Checked = bool.Parse(value);
                    else if (key == "Hatch") chkIncludeHatch.Checked = bool.Parse(value);
                    else if (key == "Trees") chkIncludeTrees.Checked = bool.Parse(value);
                    else if (key == "Water") chkIncludeWater.Checked = bool.Parse(value);
                }
            }
            catch { /* Om filen är korrupt, ignorera och kör default */ }
        }

        /// <summary>
        /// Adds nothing to the base behavior.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }

        /// <summary>
        /// Every way of closing the form reaches here, so the options are saved whether the user
        /// chose Done, Cancel, Export or the window's close box.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            SaveSettings(); // Spara inställningarna när användaren stänger dialogen
            RhinoApp.SetFocusToMainWindow(); // Återfokusera scenen så kameran kan röra sig på nytt
            base.OnClosed(e);
        }
        
        /// <summary>
        /// Drops references to objects that were deleted from the active document, for example a
        /// topography surface removed while the form was closed.
        /// </summary>
        private void CleanDeletedObjects()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || _logic == null) return;
            
            // A null reference counts as deleted, so empty topography fields stay null.
            bool IsDeleted(ObjRef o) 
            {
                if (o == null) return true;
                var rhObj = doc.Objects.FindId(o.ObjectId);
                return rhObj == null || rhObj.IsDeleted;
            }
            
            // Each list is filtered in place, so the logic keeps its own list objects.
            if (_logic.CuttingCurves != null) _logic.CuttingCurves.RemoveAll(o => IsDeleted(o));
            if (_logic.AdditionalElements != null) _logic.AdditionalElements.RemoveAll(o => IsDeleted(o));
            if (_logic.WaterElements != null) _logic.WaterElements.RemoveAll(o => IsDeleted(o));
            if (_logic.TreeElements != null) _logic.TreeElements.RemoveAll(o => IsDeleted(o));
            if (_logic.WalkingSurfaces != null) _logic.WalkingSurfaces.RemoveAll(o => IsDeleted(o));
            if (_logic.BicycleSurfaces != null) _logic.BicycleSurfaces.RemoveAll(o => IsDeleted(o));
            // Topography is a single reference, so it is set to null instead of being filtered.
            if (IsDeleted(_logic.ExistingTopo)) _logic.ExistingTopo = null;
            if (IsDeleted(_logic.PlannedTopo)) _logic.PlannedTopo = null;
            if (_logic.PropertyLines != null) _logic.PropertyLines.RemoveAll(o => IsDeleted(o));
        }

        /// <summary>
        /// Rebuilds every status label from the shared logic. Status labels use the system disabled
        /// color when empty, while the pick handlers use a fixed grey; a locked PRO row keeps its
        /// "PRO ONLY" label when empty.
        /// </summary>
        public void RefreshUIStatus()
        {
            // Pruning runs first, so the counts below and the Update button reflect only objects
            // still in the document.
            CleanDeletedObjects();
            
            var disabledColor = SystemColors.DisabledText;

            // Nothing here reads the pick results. The labels come only from the logic's current
            // lists and fields.
            if (_logic.CuttingCurves != null && _logic.CuttingCurves.Count > 0)
            {
                lblCurveStatus.Text = $"{_logic.CuttingCurves.Count} Curve(s) Selected";
                lblCurveStatus.TextColor = Colors.Green;
            }
            else { lblCurveStatus.Text = "None"; lblCurveStatus.TextColor = disabledColor; }

            if (_logic.ExistingTopo != null)
            {
                lblExistTopoStatus.Text = "1 Object Selected";
                lblExistTopoStatus.TextColor = Colors.Green;
            }
            else { lblExistTopoStatus.Text = "None"; lblExistTopoStatus.TextColor = disabledColor; }

            if (_logic.PlannedTopo != null)
            {
                lblPlanTopoStatus.Text = "1 Object Selected";
                lblPlanTopoStatus.TextColor = Colors.Green;
            }
            else { lblPlanTopoStatus.Text = "None"; lblPlanTopoStatus.TextColor = disabledColor; }

            if (_logic.AdditionalElements != null && _logic.AdditionalElements.Count > 0)
            {
                // The limit tag shows only when the count equals exactly 2000, which is the count
                // the pick handlers leave after capping.
                lblAddElementsStatus.Text = $"{_logic.AdditionalElements.Count} Object(s) Selected" + (_logic.AdditionalElements.Count == 2000 ? " (Max Limit)" : "");
                lblAddElementsStatus.TextColor = _logic.AdditionalElements.Count == 2000 ? Colors.Orange : Colors.Green;
            }
            else { lblAddElementsStatus.Text = "None"; lblAddElementsStatus.TextColor = disabledColor; }

            if (_logic.WaterElements != null && _logic.WaterElements.Count > 0)
            {
                lblWaterStatus.Text = $"{_logic.WaterElements.Count} Object(s) Selected" + (_logic.WaterElements.Count == 2000 ? " (Max Limit)" : "");
                lblWaterStatus.TextColor = _logic.WaterElements.Count == 2000 ? Colors.Orange : Colors.Green;
            }
            else { lblWaterStatus.Text = "None"; lblWaterStatus.TextColor = disabledColor; }

            if (_logic.TreeElements != null && _logic.TreeElements.Count > 0)
            {
                // The tree row uses the same 2000 check as the other lists, although the LITE tree
                // picker keeps at most 2.
                lblTreeStatus.Text = $"{_logic.TreeElements.Count} Tree(s) Selected" + (_logic.TreeElements.Count == 2000 ? " (Max Limit)" : "");
                lblTreeStatus.TextColor = _logic.TreeElements.Count == 2000 ? Colors.Orange : Colors.Green;
            }
            else { lblTreeStatus.Text = "None"; lblTreeStatus.TextColor = disabledColor; }

            if (_logic.WalkingSurfaces != null && _logic.WalkingSurfaces.Count > 0)
            {
                lblPeopleStatus.Text = $"{_logic.WalkingSurfaces.Count} Surface(s) Selected" + (_logic.WalkingSurfaces.Count == 2000 ? " (Max Limit)" : "");
                lblPeopleStatus.TextColor = _logic.WalkingSurfaces.Count == 2000 ? Colors.Orange : Colors.Green;
            }
            else { lblPeopleStatus.Text = "None"; lblPeopleStatus.TextColor = disabledColor; }

            if (_logic.BicycleSurfaces != null && _logic.BicycleSurfaces.Count > 0)
            {
                lblBicycleStatus.Text = $"{_logic.BicycleSurfaces.Count} Path(s) Selected" + (_logic.BicycleSurfaces.Count == 2000 ? " (Max Limit)" : "");
                lblBicycleStatus.TextColor = _logic.BicycleSurfaces.Count == 2000 ? Colors.Orange : Colors.Green;
            }
            else if (chkIncludeBicycles.Enabled) { lblBicycleStatus.Text = "None"; lblBicycleStatus.TextColor = disabledColor; }

            if (_logic.PropertyLines != null && _logic.PropertyLines.Count > 0)
            {
                lblPropertyLineStatus.Text = $"{_logic.PropertyLines.Count} Boundary(s) Selected";
                lblPropertyLineStatus.TextColor = Colors.Green;
            }
            else if (chkIncludePropertyLine.Enabled) { lblPropertyLineStatus.Text = "None"; lblPropertyLineStatus.TextColor = disabledColor; }

            UpdateButtonState();
        }

        private void UpdateButtonState()
        {
            // Update needs at least one cutting curve and either topography. For example, curves
            // plus only a planned surface enable it.
            bool hasCurves = _logic.CuttingCurves.Count > 0;
            bool hasTopo = _logic.ExistingTopo != null || _logic.PlannedTopo != null;
            btnUpdate.Enabled = hasCurves && hasTopo;
        }

        /// <summary>
        /// Shows the threshold row only while both slopes and warnings are checked. Here an
        /// indeterminate state counts as unchecked.
        /// </summary>
        private void UpdateSlopeWarningUI()
        {
            bool show = (chkSlopes.Checked ?? false) && (chkSlopeWarning.Checked ?? false);
            lblSlopeLimit.Visible = show;
            numSlopeThreshold.Visible = show;
        }
    }
}

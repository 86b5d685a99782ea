// The start: plays the host's part and a first-time user's clicks. It starts the host stand-in
// with a small site made in code, loads the plug-in from its build output, runs AutoSection and
// prints the command line and the drawing's layers with their object counts and texts.
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI.Headless;

// A fresh user folder: every run is a first install.
var userFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "autosection-example-" + Guid.NewGuid().ToString("N")));
Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userFolder.FullName);
if (Environment.GetEnvironmentVariable("AUTOSECTION_SERVER_URL") == null)
    Console.WriteLine("AUTOSECTION_SERVER_URL is not set: the licence server is the vendor's (offline here).");

var doc = RhinoDoc.CreateHeadless(null);
RhinoDoc.ActiveDoc = doc;

// The site (metres): existing terrain flat at z = 10, planned terrain falling from 12 to 8 along x,
// both over x 0..100, y -20..20; the cutting line along the x axis.
Mesh Terrain(int columns, Func<double, double> z)
{
    var mesh = new Mesh();
    for (int i = 0; i <= columns; i++)
    {
        double x = 100.0 * i / columns;
        mesh.Vertices.Add(x, -20, z(x));
        mesh.Vertices.Add(x, 20, z(x));
    }
    for (int i = 0; i < columns; i++) mesh.Faces.AddFace(2 * i, 2 * i + 2, 2 * i + 3, 2 * i + 1);
    return mesh;
}
var existing = doc.Objects.AddMesh(Terrain(1, x => 10));
var planned = doc.Objects.AddMesh(Terrain(5, x => 12 - 0.04 * x));
var cut = doc.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));

RhinoApp.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "AutoSection.dll"));

// The user's part in the agreement and trial dialogs.
T Find<T>(Container root, Func<T, bool> match) where T : Control => root.Children.OfType<T>().First(match);
HeadlessEto.ModalHook = dialog =>
{
    if (dialog.Title.Contains("License Agreement"))
    {
        Find<CheckBox>(dialog, c => true).Checked = true;
        Find<Button>(dialog, b => b.Text == "Accept").PerformClick();
    }
    else Find<Button>(dialog, b => b.Text == "Start Without Email").PerformClick();
};

RhinoApp.RunScript("AutoSection", true);
var form = HeadlessEto.ShownWindows.OfType<Form>().FirstOrDefault(w => w.Title.StartsWith("AutoSection"));
if (form == null)
{
    Console.WriteLine("The section form did not open.");
    return;
}

// Curve, existing terrain, planned terrain: the first three Select... buttons.
var selects = form.Children.OfType<Button>().Where(b => b.Text == "Select...").ToList();
foreach (var (button, id) in new[] { (selects[0], cut), (selects[1], existing), (selects[2], planned) })
{
    GetObject.PickQueue.Enqueue(new[] { id });
    button.PerformClick();
}
Find<Button>(form, b => b.Text == "Update").PerformClick();
Find<Button>(form, b => b.Text == "Done").PerformClick();

Console.WriteLine();
Console.WriteLine("Layers of the drawing:");
foreach (var layer in doc.Layers)
{
    var objects = doc.Objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToList();
    if (objects.Count == 0) continue;
    var texts = objects.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText).ToList();
    Console.WriteLine($"  {layer.Name}: {objects.Count} object(s)" + (texts.Count > 0 ? ": " + string.Join(" | ", texts) : ""));
}
// Let the background usage records reach the server before the program ends.
System.Threading.Thread.Sleep(1000);

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI.Headless;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoSection.Tests
{
    /// <summary>The licence-server stand-in, started once for the test run on a free port.</summary>
    public static class LicenseServer
    {
        static readonly List<string> lines = new List<string>();
        static Process process;

        public static string Url { get; private set; }

        public static void EnsureStarted()
        {
            if (process != null) return;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var output = Path.GetDirectoryName(typeof(LicenseServer).Assembly.Location);
            var dll = Path.Combine(FindRoot(), "stubs", "LicenseServer", "bin", new DirectoryInfo(output).Parent.Name, new DirectoryInfo(output).Name, "LicenseServer.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { RedirectStandardOutput = true, UseShellExecute = false });
            var ready = new ManualResetEventSlim();
            process.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (lines) lines.Add(e.Data); if (e.Data.Contains("listening")) ready.Set(); };
            process.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(); } catch { } };
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "licence server did not start");
            Url = $"http://127.0.0.1:{port}";
        }

        public static void Clear() { lock (lines) lines.Clear(); }

        /// <summary>Waits for a received body whose line contains the text.</summary>
        public static string WaitFor(string text, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                lock (lines) { var hit = lines.FirstOrDefault(l => l.Contains(text)); if (hit != null) return hit; }
                Thread.Sleep(20);
            }
            return null;
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "AutoSection.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// Each test: a fresh user folder (settings, prefs), a fresh document, the plug-in loaded in the
    /// host stand-in, the server stand-in as the licence server. Disposing closes what is open.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly RhinoDoc Doc;
        protected readonly string UserFolder;

        protected HostTest()
        {
            LicenseServer.EnsureStarted();
            LicenseServer.Clear();
            Environment.SetEnvironmentVariable("AUTOSECTION_SERVER_URL", LicenseServer.Url);
            UserFolder = Path.Combine(Path.GetTempPath(), "autosection-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(UserFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", UserFolder);
            Doc = RhinoDoc.CreateHeadless(null);
            RhinoDoc.ActiveDoc = Doc;
            RhinoApp.ClearCommandHistoryWindow();
            GetObject.PickQueue.Clear();
            HeadlessEto.ModalHook = null;
            RhinoApp.LoadPlugIn(typeof(AutoSectionPlugin).Assembly);
            // A fresh process would start with empty shared picks.
            SharedLogicField.SetValue(null, new SectionLogic());
        }

        static readonly FieldInfo SharedLogicField = typeof(SectionForm).GetField("_sharedLogic", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>The picks and generated ids the form keeps.</summary>
        protected static SectionLogic Logic => (SectionLogic)SharedLogicField.GetValue(null);

        public virtual void Dispose()
        {
            HeadlessEto.ModalHook = null;
            OpenForm?.Close();
        }

        protected static string History => RhinoApp.CommandHistoryWindowText;

        /// <summary>The section form the command keeps open, or null.</summary>
        protected static SectionForm OpenForm => HeadlessEto.ShownWindows.OfType<SectionForm>().SingleOrDefault();

        protected static T Find<T>(Container root, string text = null) where T : Control =>
            root.Children.OfType<T>().FirstOrDefault(c => text == null || (c as TextControl)?.Text == text);

        protected static void Click(Container root, string text) => Find<Button>(root, text).PerformClick();

        /// <summary>The user's part in the agreement and trial dialogs: accept, then start without e-mail.</summary>
        protected static void AcceptAndStartTrial(Dialog d)
        {
            if (d is EulaDialog) { Find<CheckBox>(d).Checked = true; Click(d, "Accept"); }
            else Click(d, "Start Without Email");
        }

        /// <summary>Runs AutoSection as a first-time user and returns the open form.</summary>
        protected SectionForm OpenSectionForm()
        {
            HeadlessEto.ModalHook = AcceptAndStartTrial;
            RhinoApp.RunScript("AutoSection", false);
            return OpenForm;
        }

        /// <summary>Clicks the n-th "Select..." button (0 curve, 1 existing, 2 planned, 3 additional,
        /// 4 water, 5 trees, 6 people, 7 bicycles, 8 property line) with the given picks queued.</summary>
        protected static void Pick(SectionForm form, int selectButton, params Guid[] ids)
        {
            GetObject.PickQueue.Enqueue(ids);
            form.Children.OfType<Button>().Where(b => b.Text == "Select...").ElementAt(selectButton).PerformClick();
        }

        // --- The site (metres): flat existing ground at 10, planned ground falling 4% from 12, cut along x from 0 to 100 ---

        protected static Mesh Grid(double x0, double x1, double y0, double y1, int columns, Func<double, double> z)
        {
            var mesh = new Mesh();
            for (int i = 0; i <= columns; i++)
            {
                double x = x0 + (x1 - x0) * i / columns;
                mesh.Vertices.Add(x, y0, z(x));
                mesh.Vertices.Add(x, y1, z(x));
            }
            for (int i = 0; i < columns; i++) mesh.Faces.AddFace(2 * i, 2 * i + 2, 2 * i + 3, 2 * i + 1);
            return mesh;
        }

        protected static Mesh ExistingTerrain() => Grid(0, 100, -20, 20, 1, x => 10);
        protected static Mesh PlannedTerrain() => Grid(0, 100, -20, 20, 5, x => 12 - 0.04 * x);

        protected Guid ExistingId, PlannedId, CurveId;

        protected void AddSite()
        {
            ExistingId = Doc.Objects.AddMesh(ExistingTerrain());
            PlannedId = Doc.Objects.AddMesh(PlannedTerrain());
            CurveId = Doc.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));
        }

        /// <summary>Opens the form and picks the curve and both terrains.</summary>
        protected SectionForm FormWithSite()
        {
            AddSite();
            var form = OpenSectionForm();
            Pick(form, 0, CurveId);
            Pick(form, 1, ExistingId);
            Pick(form, 2, PlannedId);
            return form;
        }

        protected IEnumerable<RhinoObject> OnLayer(string name) =>
            Doc.Objects.Where(o => Doc.Layers[o.Attributes.LayerIndex].Name == name);

        protected IEnumerable<string> TextsOn(string name) =>
            OnLayer(name).Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText);
    }
}

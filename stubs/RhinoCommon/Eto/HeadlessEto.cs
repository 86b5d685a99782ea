// Stand-in for the CAD host's Eto.Forms platform: a headless platform (no UI drawn) whose handlers keep state and raise events.
namespace Rhino.UI.Headless;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;

/// <summary>Starts the headless platform; the driver plays the user's part through ModalHook.</summary>
public static class HeadlessEto
{
    static readonly object Gate = new object();
    static Platform platform;
    static Form mainWindow;

    /// <summary>The user's part in Dialog.ShowModal: gets the shown dialog, clicks its buttons. Unset: the user closes it.</summary>
    public static Action<Dialog> ModalHook { get; set; }

    /// <summary>The host's main window (shown), created by Start.</summary>
    public static Form MainWindow => mainWindow;

    /// <summary>The windows open now (main window, shown forms, a dialog during ShowModal), oldest first.</summary>
    public static IEnumerable<Window> ShownWindows => Application.Instance?.Windows.Where(w => w.Visible).ToList() ?? new List<Window>();

    /// <summary>Eto's LinkButton has no PerformClick: clicks it as the user would (only when enabled and visible).</summary>
    public static void PerformClick(this LinkButton link)
    {
        if (link.Enabled && link.Visible) ((LinkButton.ICallback)((ICallbackSource)link).Callback).OnClick(link, EventArgs.Empty);
    }

    /// <summary>Registers the platform and creates the one Application; idempotent, callable from any thread.</summary>
    public static void Start()
    {
        lock (Gate)
        {
            if (platform != null) { Platform.Initialize(platform); return; }
            var p = new HeadlessPlatform();
            new Application(p) { UIThreadCheckMode = UIThreadCheckMode.None };
            platform = p;
            mainWindow = new Form { Title = "Rhino" };
            mainWindow.Show();
        }
    }
}

class HeadlessPlatform : Platform
{
    public override string ID => "Headless";

    public HeadlessPlatform()
    {
        foreach (var t in new[] { typeof(Application.IHandler), typeof(Form.IHandler), typeof(Dialog.IHandler), typeof(Panel.IHandler),
            typeof(TableLayout.IHandler), typeof(Scrollable.IHandler), typeof(Expander.IHandler), typeof(Label.IHandler),
            typeof(Button.IHandler), typeof(LinkButton.IHandler), typeof(CheckBox.IHandler), typeof(TextBox.IHandler),
            typeof(TextArea.IHandler), typeof(NumericStepper.IHandler), typeof(DropDown.IHandler), typeof(MessageBox.IHandler),
            typeof(Font.IHandler), typeof(FontFamily.IHandler), typeof(SystemColors.IHandler) })
            Add(t, () => DispatchProxy.Create(t, typeof(Bag)));
    }
}

/// <summary>One handler for every interface: a property bag whose setters raise the widget's On[Property]Changed.</summary>
class Bag : DispatchProxy
{
    static readonly Dictionary<string, object> Defaults = new Dictionary<string, object> {
        ["Visible"] = true, ["RecurseToChildren"] = true, ["MinValue"] = double.MinValue,
        ["MaxValue"] = double.MaxValue, ["Increment"] = 1.0, ["SelectedIndex"] = -1, ["ShowActivated"] = true, ["CanFocus"] = true, ["Closeable"] = true,
        ["Size"] = new Size(-1, -1), ["Width"] = -1, ["Height"] = -1, ["DisabledText"] = Colors.Gray, ["ControlText"] = Colors.Black };
    readonly Dictionary<string, object> bag = new Dictionary<string, object>();

    Widget W => Get("Widget", typeof(Widget)) as Widget;

    object Get(string k, Type t)
    {
        bool has = bag.TryGetValue(k, out var v);
        if (k == "Enabled") return !Equals(v, false) && ((W as Control)?.Parent?.Enabled ?? true); // a disabled container disables its children
        if (v != null || has && Nullable.GetUnderlyingType(t) != null) return v; // a stored null stays null only where it may
        if (k == "Visible" && W is Window) return false; // a window shows only once Show/ShowModal is called
        if (k == "VisualControls") return (W as Container)?.Controls ?? Enumerable.Empty<Control>();
        if (k == "Family" && t == typeof(FontFamily)) return bag[k] = new FontFamily(FontFamilies.SansFamilyName);
        if (Defaults.TryGetValue(k, out v) && t.IsInstanceOfType(v)) return v;
        t = Nullable.GetUnderlyingType(t) ?? t; // CheckBox.Checked starts false, not null
        return t == typeof(string) && k != "ID" ? "" : t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
    }

    void Set(string k, object v, Type t)
    {
        var old = Get(k, t);
        if (k == "Value" && v is double d) v = Math.Max((double)Get("MinValue", typeof(double)), Math.Min((double)Get("MaxValue", typeof(double)), d));
        bag[k] = v;
        if (k == "MinValue" || k == "MaxValue") Set("Value", Get("Value", typeof(double)), typeof(double));
        else if (!Equals(old, v)) Raise("On" + k + "Changed", EventArgs.Empty);
    }

    /// <summary>Calls the widget's callback (e.g. OnCheckedChanged(widget, e)), which raises its event.</summary>
    void Raise(string name, EventArgs e)
    {
        if ((W as ICallbackSource)?.Callback is object cb)
            cb.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 2)?.Invoke(cb, BindingFlags.DoNotWrapExceptions, null, new object[] { W, e }, null);
    }

    void Close()
    {
        if (bag.ContainsKey("closed")) return; // closing a closed window does nothing
        var e = new System.ComponentModel.CancelEventArgs();
        Raise("OnClosing", e);
        if (e.Cancel) return;
        bag["Visible"] = false;
        bag["closed"] = true;
        Raise("OnClosed", EventArgs.Empty);
    }

    protected override object Invoke(MethodInfo m, object[] a)
    {
        string n = m.Name, k = n.Length > 4 ? n.Substring(4) : n;
        if (n.StartsWith("get_")) return Get(k, m.ReturnType);
        if (n.StartsWith("set_")) { Set(k, a[0], m.GetParameters()[0].ParameterType); return null; }
        switch (n)
        {
            case "Create": // Font, FontFamily: keep what they were made from
                foreach (var (pi, v) in m.GetParameters().Zip(a))
                    bag[pi.Name switch { "style" => "FontStyle", "decoration" => "FontDecoration", "familyName" => "Name", _ => char.ToUpper(pi.Name[0]) + pi.Name.Substring(1) }] = v;
                if (a.Length > 1 && a[0] is SystemFont sf) { bag["Size"] = a[1] ?? 9f; bag["FontStyle"] = sf == SystemFont.Bold ? FontStyle.Bold : FontStyle.None; }
                return null;
            case "Show": bag.Remove("closed"); bag["Visible"] = true; Raise("OnShown", EventArgs.Empty); return null;
            case "ShowModal":
            case "ShowModalAsync":
                bag.Remove("closed");
                bag["Visible"] = true;
                Raise("OnShown", EventArgs.Empty);
                HeadlessEto.ModalHook?.Invoke((Dialog)W);
                if ((bool)Get("Visible", typeof(bool))) Close(); // the user closed it
                return n == "ShowModal" ? null : Task.CompletedTask;
            case "Close": Close(); return null;
            case "Focus": bag["HasFocus"] = true; Raise("OnGotFocus", EventArgs.Empty); return null;
            case "Open": RhinoApp.WriteLine("Open: " + a[0]); return null;
            case "ShowDialog":
                RhinoApp.WriteLine($"MessageBox [{Get("Caption", typeof(string))}]: {Get("Text", typeof(string))}");
                return DialogResult.Ok;
            case "Invoke":
            case "AsyncInvoke": ((Action)a[0])(); return null;
        }
        return Get("", m.ReturnType); // other methods: nothing happens, default result
    }
}

// Stand-in for the CAD host (RhinoCommon): toolbar (.rui) files and the main Eto window.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow => Headless.HeadlessEto.MainWindow;
    }

    public class ToolbarFileCollection : IEnumerable<ToolbarFile>
    {
        readonly List<ToolbarFile> files = new List<ToolbarFile>();

        /// <summary>Reads the .rui XML: one group per tool_bar_group element, each opened hidden.</summary>
        public ToolbarFile Open(string path)
        {
            var xml = XDocument.Load(path);
            var file = new ToolbarFile(Path.GetFileNameWithoutExtension(path), path);
            foreach (var g in xml.Descendants("tool_bar_group"))
                file.Groups.Add(new ToolbarGroup(g.Element("text")?.Elements().FirstOrDefault()?.Value ?? (string)g.Attribute("name") ?? file.Name));
            files.RemoveAll(f => f.Path == file.Path);
            files.Add(file);
            RhinoApp.WriteLine($"Toolbar file {file.Name} opened from {path} ({file.GroupCount} group(s)).");
            return file;
        }

        public IEnumerator<ToolbarFile> GetEnumerator() => files.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ToolbarFile
    {
        internal ToolbarFile(string name, string path) { Name = name; Path = path; }
        internal readonly List<ToolbarGroup> Groups = new List<ToolbarGroup>();
        public string Name { get; }
        public string Path { get; }
        public int GroupCount => Groups.Count;
        public ToolbarGroup GetGroup(int index) => index >= 0 && index < Groups.Count ? Groups[index] : null;
    }

    public class ToolbarGroup
    {
        bool visible;
        internal ToolbarGroup(string name) { Name = name; }
        public string Name { get; }
        public bool Visible
        {
            get => visible;
            // Setting this only stores the flag and writes a line when the value changes; in
            // RhinoCommon the same property shows or hides the toolbar group in the host window.
            set { if (value != visible) RhinoApp.WriteLine($"Toolbar group {Name} {(value ? "shown" : "hidden")}."); visible = value; }
        }
    }
}

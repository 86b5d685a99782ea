// Stand-in for the CAD host (RhinoCommon): the application, its command line, idle event,
// toolbar files, script runner and plug-in loading. No UI is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly StringBuilder history = new StringBuilder();
        static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public static event EventHandler Idle;
        public static ToolbarFileCollection ToolbarFiles { get; } = new ToolbarFileCollection();
        public static Version Version { get; } = new Version(8, 0);
        /// <summary>Everything written to the command line since the last clear.</summary>
        public static string CommandHistoryWindowText { get { lock (history) return history.ToString(); } }
        /// <summary>Result of the last plug-in command that RunScript ran (driver's use).</summary>
        public static Result LastCommandResult { get; private set; } = Result.Nothing;

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
            lock (history) history.Append(message).Append('\n');
        }

        public static void ClearCommandHistoryWindow() { lock (history) history.Clear(); }

        public static void SetFocusToMainWindow() { }

        /// <summary>Raises Idle, as the host does when it has nothing else to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>
        /// Echoes the script; runs a loaded plug-in command named in it (prefixes "!", "_", "-" are
        /// ignored); a host command such as _Export is only echoed.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine(script);
            string name = (script ?? "").Trim().TrimStart('!').Trim().TrimStart('_', '-').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (!commands.TryGetValue(name, out var command)) return true;
            LastCommandResult = command.Execute(RhinoDoc.ActiveDoc, RunMode.Interactive);
            RaiseIdle();
            return true;
        }

        /// <summary>Starts the host: the Eto platform and, when none is active, an empty document.</summary>
        public static void Start()
        {
            Rhino.UI.Headless.HeadlessEto.Start();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
        }

        public static PlugIn LoadPlugIn(string assemblyPath) => LoadPlugIn(Assembly.LoadFrom(Path.GetFullPath(assemblyPath)));

        /// <summary>
        /// The host's part of loading: creates the assembly's PlugIn subclass and every Command
        /// subclass, calls OnLoad, registers the commands by EnglishName, then raises Idle.
        /// </summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            Start();
            var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
            var created = types.Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)).ToList();
            string error = "";
            var rc = plugIn.Load(ref error);
            if (rc != LoadReturnCode.Success) { WriteLine("Plug-in failed to load: " + error); return null; }
            foreach (var command in created) commands[command.EnglishName] = command;
            WriteLine($"Plug-in {assembly.GetName().Name} loaded.");
            RaiseIdle();
            return plugIn;
        }
    }
}
